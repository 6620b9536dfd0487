using Mafi;
using Mafi.Base;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core.Buildings.FuelStations;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;

namespace RecipesPP
{
    /// <summary>
    /// Synthetic diesel: the fluid product, the Synt Generator that burns it for power, the Synt
    /// Station that fuels vehicles with it, and the Heavy Tanker S that burns it, in the synthetic
    /// vehicle group.
    /// </summary>
    internal class SyntheticDieselData : IModData
    {
        public static readonly ProductProto.ID SyntheticDieselId = new ProductProto.ID("Product_SyntheticDiesel");
        public static readonly MachineProto.ID SyntGeneratorId = new MachineProto.ID("SyntGenerator");
        public static readonly StaticEntityProto.ID SyntStationId = new StaticEntityProto.ID("FuelStationSynthetic");
        public static readonly DynamicEntityProto.ID HeavyTankerSyntheticId = new DynamicEntityProto.ID("TruckHeavyTankerSynthetic");
        public static readonly Proto.ID SyntGroupId = new Proto.ID("RecipesPP_SyntGroup");

        public void RegisterData(ProtoRegistrator registrator)
        {
            ProtosDb protosDb = registrator.PrototypesDb;
            protosDb.Add(new FluidProductProto(
                SyntheticDieselId,
                Proto.CreateStr(SyntheticDieselId, ModTranslation.Get("Synthetic Diesel"),
                    ModTranslation.Get("Diesel made from synthesis gas. Burns like diesel.")),
                new ColorRgba(0x3FA34D, 255),
                "RecipesPP/SyntheticDiesel.png"));

            Proto.ID powerSub = BradelinCategoryHelper.GetSubCategory(registrator, BradelinCategoryHelper.PowerSubId);
            registrator.MachineProtoBuilder
                .Start(ModTranslation.Get("Synt Generator"), SyntGeneratorId, "name of a machine")
                .Description(ModTranslation.Get("Burns synthetic diesel to generate electricity."), "short description of a machine")
                .SetCost(Costs.Build.CP2(50).Steel(30).Workers(4))
                .SetCategories(powerSub)
                .SetLayout(
                    "A@>[3][3][3][3]",
                    "   [3][3][3][3]")
                .SetPrefabPath("Assets/Base/Machines/PowerPlant/DieselGenerator.prefab")
                .BuildAndAdd();

            // Derived from the base game's fuel station like the Battery Station, with synthetic
            // diesel as its fuel.
            registrator.FuelStationProtoBuilder
                .Start(ModTranslation.Get("Synt Station"), SyntStationId, protosDb.GetOrThrow<FuelStationProto>(new StaticEntityProto.ID("FuelStation")))
                .Description(ModTranslation.Get("Refuels vehicles with synthetic diesel."))
                .SetFuel(SyntheticDieselId)
                .BuildAndAdd();

            // The base tank truck with a tank of synthetic diesel as large and lasting as long as
            // the base tank.
            TruckProto baseTruck = protosDb.GetOrThrow<TruckProto>(new DynamicEntityProto.ID("TruckT3Fluid"));
            FuelTankProto baseTank = baseTruck.FuelTankProto.Value;
            TruckProto tanker = registrator.TruckProtoBuilder
                .Start(ModTranslation.Get("Heavy Tanker S"), HeavyTankerSyntheticId, baseTruck)
                .Description(ModTranslation.Get("Heavy tanker that runs on synthetic diesel."))
                .SetFuelTank(tanks => tanks.Start(HeavyTankerSyntheticId).SetReserve(baseTank.ReserveDuration)
                    .SetProduct(SyntheticDieselId, baseTank.Capacity, baseTank.Duration).BuildTank())
                .BuildAndAdd();
            protosDb.Add(new VehicleGroupProto(SyntGroupId, Proto.CreateStr(SyntGroupId, ModTranslation.Get("Synthetic vehicles")),
                ImmutableArray.Create<DynamicEntityProto>(tanker)));
        }
    }
}
