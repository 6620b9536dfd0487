// Stand-in for the game's base mod (Mafi.Base): the base protos that the mod looks up, for running the mod here.
using System.Numerics;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Buildings.FuelStations;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Mods;
using Mafi.Core.Population;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Core.World.Entities;

namespace Mafi.Base
{
    public static class Ids
    {
        public static class Products
        {
            public static readonly ProductProto.ID ConstructionParts = new ProductProto.ID("Product_ConstructionParts");
            public static readonly ProductProto.ID ConstructionParts2 = new ProductProto.ID("Product_ConstructionParts2");
            public static readonly ProductProto.ID ConstructionParts3 = new ProductProto.ID("Product_ConstructionParts3");
            public static readonly ProductProto.ID MaintenanceT2 = new ProductProto.ID("Product_Virtual_MaintenanceT2");
            public static readonly ProductProto.ID Steel = new ProductProto.ID("Product_Steel");
            public static readonly ProductProto.ID Electronics2 = new ProductProto.ID("Product_Electronics2");
            public static readonly ProductProto.ID Iron = new ProductProto.ID("Product_Iron");
            public static readonly ProductProto.ID Copper = new ProductProto.ID("Product_Copper");
            public static readonly ProductProto.ID Aluminum = new ProductProto.ID("Product_Aluminum");
            public static readonly ProductProto.ID Gold = new ProductProto.ID("Product_Gold");
            public static readonly ProductProto.ID Glass = new ProductProto.ID("Product_Glass");
            public static readonly ProductProto.ID IronScrap = new ProductProto.ID("Product_IronScrap");
            public static readonly ProductProto.ID CopperScrap = new ProductProto.ID("Product_CopperScrap");
            public static readonly ProductProto.ID AluminumScrap = new ProductProto.ID("Product_AluminumScrap");
            public static readonly ProductProto.ID GoldScrap = new ProductProto.ID("Product_GoldScrap");
            public static readonly ProductProto.ID BrokenGlass = new ProductProto.ID("Product_BrokenGlass");
            public static readonly ProductProto.ID Sulfur = new ProductProto.ID("Product_Sulfur");
            public static readonly ProductProto.ID Water = new ProductProto.ID("Product_Water");
            public static readonly ProductProto.ID Oxygen = new ProductProto.ID("Product_Oxygen");
            public static readonly ProductProto.ID Hydrogen = new ProductProto.ID("Product_Hydrogen");
            public static readonly ProductProto.ID CrudeOil = new ProductProto.ID("Product_CrudeOil");
            public static readonly ProductProto.ID Diesel = new ProductProto.ID("Product_Diesel");
            public static readonly ProductProto.ID FuelGas = new ProductProto.ID("Product_FuelGas");
            public static readonly ProductProto.ID Brine = new ProductProto.ID("Product_Brine");
        }

        public static class Machines
        {
            public static readonly Mafi.Core.Factory.Machines.MachineProto.ID Shredder = new Mafi.Core.Factory.Machines.MachineProto.ID("Shredder");
            public static readonly Mafi.Core.Factory.Machines.MachineProto.ID Electrolyzer = new Mafi.Core.Factory.Machines.MachineProto.ID("Electrolyzer");
            public static readonly Mafi.Core.Factory.Machines.MachineProto.ID ElectrolyzerT2 = new Mafi.Core.Factory.Machines.MachineProto.ID("ElectrolyzerT2");
        }

        public static class World
        {
            public static readonly EntityProto.ID Settlement2 = new EntityProto.ID("WorldSettlement2");
            public static readonly EntityProto.ID Settlement3 = new EntityProto.ID("WorldSettlement3");
            public static readonly EntityProto.ID Settlement4 = new EntityProto.ID("WorldSettlement4");
            public static readonly EntityProto.ID Settlement5 = new EntityProto.ID("WorldSettlement5");
            public static readonly EntityProto.ID SettlementForFuel = new EntityProto.ID("WorldSettlementForFuel");
        }
    }

    public static class Costs
    {
        public static EntityCostsTpl.Builder Build => new EntityCostsTpl.Builder();
    }

    public static class EntityCostsBuilderExtensions
    {
        public static EntityCostsTpl.Builder CP(this EntityCostsTpl.Builder builder, int quantity) => builder.AddProduct(Ids.Products.ConstructionParts, quantity);
        public static EntityCostsTpl.Builder CP2(this EntityCostsTpl.Builder builder, int quantity) => builder.AddProduct(Ids.Products.ConstructionParts2, quantity);
        public static EntityCostsTpl.Builder CP3(this EntityCostsTpl.Builder builder, int quantity) => builder.AddProduct(Ids.Products.ConstructionParts3, quantity);
        public static EntityCostsTpl.Builder Steel(this EntityCostsTpl.Builder builder, int quantity) => builder.AddProduct(Ids.Products.Steel, quantity);
        public static EntityCostsTpl.Builder MaintenanceT2(this EntityCostsTpl.Builder builder, int quantity) => builder.SetMaintenance(Ids.Products.MaintenanceT2, quantity);
    }

    /// <summary>The game's base mod: registers the base protos before any other mod.</summary>
    public class BaseMod : IMod
    {
        public const string PILE_SMOOTH = "Assets/Base/Transports/ConveyorLoose/PileSmooth.prefab";

        public void RegisterPrototypes(ProtoRegistrator registrator)
        {
            ProtosDb db = registrator.PrototypesDb;
            db.Add(new IoPortShapeProto(new Proto.ID("FlatConveyor"), Proto.CreateStr(new Proto.ID("FlatConveyor"), "Flat conveyor"), '#'));
            db.Add(new IoPortShapeProto(new Proto.ID("LooseMaterialConveyor"), Proto.CreateStr(new Proto.ID("LooseMaterialConveyor"), "Loose conveyor"), '~'));
            db.Add(new IoPortShapeProto(new Proto.ID("Pipe"), Proto.CreateStr(new Proto.ID("Pipe"), "Pipe"), '@'));

            var potatoId = new ProductProto.ID("Product_Potato");
            var vegetablesId = new ProductProto.ID("Product_Vegetables");
            foreach (ProductProto.ID id in new[] { Ids.Products.Steel, Ids.Products.Electronics2, Ids.Products.Iron, Ids.Products.Copper,
                Ids.Products.Aluminum, Ids.Products.Gold, Ids.Products.Glass, vegetablesId })
            {
                db.Add(new CountableProductProto(id, Proto.CreateStr(id, id.Value.Replace("Product_", "")),
                    new CountableProductProto.Gfx("Assets/Base/Products/Countable/" + id.Value + ".prefab", Option<string>.None,
                        CountableProductStackingMode.Auto), new Quantity(1), true));
            }
            foreach (ProductProto.ID id in new[] { Ids.Products.IronScrap, Ids.Products.CopperScrap, Ids.Products.AluminumScrap,
                Ids.Products.GoldScrap, Ids.Products.BrokenGlass, Ids.Products.Sulfur, potatoId })
            {
                db.Add(new LooseProductProto(id, Proto.CreateStr(id, id.Value.Replace("Product_", "")), true, true,
                    new LooseProductProto.Gfx("Assets/Base/Products/Loose/" + id.Value + ".mat", new ColorRgba(0x808080, 255), PILE_SMOOTH,
                        null, Option<string>.None)));
            }
            foreach (ProductProto.ID id in new[] { Ids.Products.Water, Ids.Products.Oxygen, Ids.Products.Hydrogen, Ids.Products.CrudeOil,
                Ids.Products.Diesel, Ids.Products.FuelGas, Ids.Products.Brine })
            {
                db.Add(new FluidProductProto(id, Proto.CreateStr(id, id.Value.Replace("Product_", "")), new ColorRgba(0x3060A0, 255),
                    "Assets/Base/Products/Icons/" + id.Value + ".svg"));
            }

            registrator.MachineProtoBuilder.Start("Shredder", Ids.Machines.Shredder, "name of a machine")
                .SetLayout("A#>[2][2][2]>~X").SetPrefabPath("Assets/Base/Machines/Shredder.prefab").BuildAndAdd();
            registrator.MachineProtoBuilder.Start("Electrolyzer", Ids.Machines.Electrolyzer, "name of a machine")
                .SetLayout("A@>[3][3][3]>@X", "   [3][3][3]>@Y").SetPrefabPath("Assets/Base/Machines/Electrolyzer.prefab").BuildAndAdd();
            registrator.MachineProtoBuilder.Start("Electrolyzer II", Ids.Machines.ElectrolyzerT2, "name of a machine")
                .SetLayout("A@>[3][3][3]>@X", "   [3][3][3]>@Y").SetPrefabPath("Assets/Base/Machines/ElectrolyzerT2.prefab").BuildAndAdd();

            foreach (EntityProto.ID id in new[] { Ids.World.Settlement2, Ids.World.Settlement3, Ids.World.Settlement4,
                Ids.World.Settlement5, Ids.World.SettlementForFuel })
            {
                db.Add(new WorldMapVillageProto(id, Proto.CreateStr(id, id.Value)));
            }

            EntityCostsTpl vehicleCosts = Costs.Build.CP2(20).Build();
            registerTruck(registrator, "TruckT2", new Quantity(20), 10f, FlatBedAttachmentProto.Gfx.ProductOffsetsTruckT2(), 30, 6);
            registerTruck(registrator, "TruckT3Loose", new Quantity(45), 8f, ImmutableArray<Vector3>.Empty, 60, 8);
            registerTruck(registrator, "TruckT3Fluid", new Quantity(45), 8f, ImmutableArray<Vector3>.Empty, 60, 8);
            var excavatorId = new DynamicEntityProto.ID("ExcavatorHuge");
            db.Add(new ExcavatorProto(excavatorId, Proto.CreateStr(excavatorId, "Huge excavator"), new RelTile3i(6, 4, 5), vehicleCosts,
                drivingData(5f), new AngleDegrees1f(30f), new Quantity(60), new RelTile1f(2f), new RelTile1f(10f),
                ImmutableArray.Create(new RelTile1f(1f)), ImmutableArray.Create("Mine"), ImmutableArray.Create("Dump"),
                Option.Some(dieselTank(registrator, excavatorId, 80, 10)), new RelTile1f(1f), ImmutableArray.Create(new RelTile1f(0.5f)),
                10.Seconds(), truck => truck.Capacity.Value >= 45,
                new ExcavatorProto.Gfx("Assets/Base/Vehicles/ExcavatorHuge.prefab", new RelTile1f(2f), new RelTile1f(-2f), "Dust",
                    "Exhaust", "EngineSound", "MovementSound", "Cabin", "LeftTrack", "RightTrack", 3f, 2f, "Idle", "Pile", "PileModel",
                    ImmutableArray.Create("Dig"), ImmutableArray.Create("Dump"), Option<string>.None, 0f),
                Option<DrivingEntityProto>.None, 4, new RelTile1f(1f)));

            var stationId = new StaticEntityProto.ID("FuelStation");
            db.Add(new FuelStationProto(stationId, Proto.CreateStr(stationId, "Fuel station"), new EntityLayout(db, "A@>[3][3][3]", "   [3][3][3]"),
                Costs.Build.CP(30).Build(), "Assets/Base/Buildings/FuelStation.prefab", db.GetOrThrow<ProductProto>(Ids.Products.Diesel),
                new Quantity(500), "Assets/Unity/Generated/Icons/LayoutEntity/FuelStation.png"));

            var greenhouseId = new StaticEntityProto.ID("FarmGreenhouse");
            db.Add(new FarmProto(greenhouseId, Proto.CreateStr(greenhouseId, "Greenhouse"), new EntityLayout(db, "A@>[2][2][2]>~X", "   [2][2][2]   "),
                Costs.Build.CP2(40).Build(), "Assets/Base/Buildings/Greenhouse.prefab", true));
            var fieldId = new StaticEntityProto.ID("FarmField");
            db.Add(new FarmProto(fieldId, Proto.CreateStr(fieldId, "Farm"), new EntityLayout(db, "[1][1][1]>~X", "[1][1][1]   "),
                Costs.Build.CP(20).Build(), "Assets/Base/Buildings/Farm.prefab", false));
            var cropId = new Proto.ID("Crop_Potato");
            db.Add(new CropProto(cropId, Proto.CreateStr(cropId, "Potato"), db.GetOrThrow<ProductProto>(potatoId).WithQuantity(100), 10));

            var carbs = db.Add(new FoodCategoryProto(new Proto.ID("FoodCategory_Carbs"), Proto.CreateStr(new Proto.ID("FoodCategory_Carbs"), "Carbs")));
            var vitamins = db.Add(new FoodCategoryProto(new Proto.ID("FoodCategory_Vitamins"), Proto.CreateStr(new Proto.ID("FoodCategory_Vitamins"), "Vitamins")));
            FoodProto potato = db.Add(new FoodProto(new Proto.ID("Food_Potato"), Proto.CreateStr(new Proto.ID("Food_Potato"), "Potato"),
                db.GetOrThrow<ProductProto>(potatoId), carbs));
            FoodProto vegetables = db.Add(new FoodProto(new Proto.ID("Food_Vegetables"), Proto.CreateStr(new Proto.ID("Food_Vegetables"), "Vegetables"),
                db.GetOrThrow<ProductProto>(vegetablesId), vitamins));
            var settlementId = new EntityProto.ID("Settlement");
            db.Add(new SettlementProto(settlementId, Proto.CreateStr(settlementId, "Settlement"), Costs.Build.Build(),
                "Assets/Base/Buildings/Settlement.prefab", ImmutableArray.Create(potato, vegetables)));
        }

        private static void registerTruck(ProtoRegistrator registrator, string id, Quantity capacity, float speed,
            ImmutableArray<Vector3> productOffsets, int tankCapacity, int tankMinutes)
        {
            var truckId = new DynamicEntityProto.ID(id);
            registrator.PrototypesDb.Add(new TruckProto(truckId, Proto.CreateStr(truckId, id), Costs.Build.CP2(10).Build(),
                "Assets/Base/Vehicles/" + id + ".prefab", drivingData(speed), Option.Some(dieselTank(registrator, truckId, tankCapacity, tankMinutes)),
                capacity, productOffsets, "Assets/Unity/Generated/Icons/Vehicle/" + id + ".png"));
        }

        private static FuelTankProto dieselTank(ProtoRegistrator registrator, DynamicEntityProto.ID vehicleId, int capacity, int minutes)
        {
            return registrator.FuelTankProtoBuilder.Start(vehicleId).SetReserve(1.Minutes())
                .SetProduct(Ids.Products.Diesel, new Quantity(capacity), minutes.Minutes()).BuildTank();
        }

        private static DrivingData drivingData(float speed)
        {
            return new DrivingData(new RelTile1f(speed), new RelTile1f(speed / 2), 100.Percent(), new RelTile1f(0.5f), new RelTile1f(1f),
                new AngleDegrees1f(40f), new AngleDegrees1f(5f), Fix32.One, new RelTile1f(1f), new RelTile1f(-1f), Fix32.One, new RelTile1f(0.2f));
        }

        public void Initialize(GameSession session)
        {
        }
    }
}
