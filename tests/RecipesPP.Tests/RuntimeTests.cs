/*
 * Tests run against the game booted by the shared TestGame fixture, calling the game's own methods
 * and checking that the mod's Harmony patches change their results. Those methods are machine and
 * fuel-station updates, refuel requests, prefab and model factories, settlement creation and
 * research completion. The first test checks that each patched method lists the mod's Harmony id
 * among its owners. Later tests exercise the patches one by one: battery plant computing,
 * empty-cell return from battery stations, the fuel tab, the battery cell model, pond materials,
 * settlement foods, the wrapping truck row and locked vehicle groups. Protos added here with
 * Db.Add, such as test foods and a test vehicle group, go into the shared database that every test
 * reads.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Buildings.FuelStations;
using Mafi.Core.Buildings.Settlements;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Core.Factory.ComputingPower;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Population;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Unity;
using Mafi.Unity.Entities;
using Mafi.Unity.Entities.Static;
using Mafi.Unity.Ui.ProtoPopups;
using Mafi.Unity.Ui.Vehicles;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using Xunit;
using static RecipesPP.Tests.TestGame;

namespace RecipesPP.Tests
{
    /// <summary>The mod's runtime jobs, driven from the game's own events on the game booted once.</summary>
    public class RuntimeTests
    {
        private static ProductProto Product(ProductProto.ID id) => Get<ProductProto>(id);

        [Fact]
        public void StartRegistersEveryDataClassAndAppliesEveryPatch()
        {
            // Checks that the contract proto named by LastContractId was registered.
            Assert.NotNull(Get<Proto>(LastContractId));
            // Index 5 is EntityMb.Initialize, which the assertion below expects to carry exactly
            // two postfixes.
            MethodBase[] targets = {
                AccessTools.Method(typeof(AssetsDb), nameof(AssetsDb.TryGetSharedPrefab)),
                AccessTools.Method(typeof(Mafi.Unity.UiToolkit.Library.TabContainer), "AddTab"),
                AccessTools.PropertyGetter(typeof(Machine), nameof(Machine.ComputingRequired)),
                AccessTools.Method(typeof(FuelStation), nameof(FuelStation.SimUpdate)),
                AccessTools.Method(typeof(FuelStation), "OnDestroy"),
                AccessTools.Method(typeof(EntityMb), "Initialize"),
                AccessTools.Method(typeof(MachineMbFactory), "Create"),
                AccessTools.Method(typeof(LayoutEntityModelFactory), "Create"),
                AccessTools.Method(typeof(Farm), "onNewDay"),
                AccessTools.Method(typeof(Settlement), "initNeeds"),
                AccessTools.Method(typeof(Proto), nameof(Proto.SetUnlockedState)),
            };
            // Contains is used instead of Equal, so the test passes if other Harmony ids have also
            // patched a method.
            Assert.All(targets, m => Assert.Contains(RecipesPPMod.HARMONY_ID, Harmony.GetPatchInfo(m).Owners));
            Assert.Equal(2, Harmony.GetPatchInfo(targets[5]).Postfixes.Count);
        }

        /// <summary>
        /// A static readonly field is initialized before any test method runs, so declaring it
        /// below its first use is fine.
        /// </summary>
        private static readonly Proto.ID LastContractId = new Proto.ID("Contract_Product_Battery18650Empty_For_Product_Hydrogen");

        [Fact]
        public void BatteryPlantNeedsNoComputingWhileCharging()
        {
            // The charging plant gets 6 empty cells on port E. The assembling plant gets lithium,
            // steel and electronics on A, B and C. One SimUpdate starts a recipe in each.
            var proto = Get<MachineProto>(BatteryData.BatteryPlantId);
            var charging = new Machine(NextId(), proto);
            charging.ReceiveAsMuchAsFromPort(Product(BatteryData.EmptyBatteryId).WithQuantity(6), new IoPortToken('E'));
            charging.SimUpdate();
            var assembling = new Machine(NextId(), proto);
            assembling.ReceiveAsMuchAsFromPort(Product(LithiumData.RefinedLithiumId).WithQuantity(4), new IoPortToken('A'));
            assembling.ReceiveAsMuchAsFromPort(Product(Mafi.Base.Ids.Products.Steel).WithQuantity(2), new IoPortToken('B'));
            assembling.ReceiveAsMuchAsFromPort(Product(Mafi.Base.Ids.Products.Electronics2).WithQuantity(2), new IoPortToken('C'));
            assembling.SimUpdate();

            // Confirming the chosen recipe first makes sure the zero-computing result below comes
            // from the charge recipe and not from an idle machine.
            Assert.Equal(BatteryData.BatteryChargeRecipeId, charging.LastRecipeInProgress.Value.Id);
            Assert.Equal(Computing.Zero, ((IComputingConsumingEntity)charging).ComputingRequired);
            Assert.Equal(Computing.FromTFlops(8), ((IComputingConsumingEntity)assembling).ComputingRequired);
        }

        /// <summary>A battery station holding the given charged cells, after its first update, with plants on X and Y.</summary>
        private static (FuelStation, Machine, Machine) StationWithPlants(int storedCells)
        {
            // Plants hang on the station's X and Y ports, connected to each plant's port E. Stock
            // is fed on A, and one SimUpdate lets the station take it in before any refuel.
            var station = new FuelStation(NextId(), Get<FuelStationProto>(BatteryVehiclesData.BatteryStationId));
            var first = new Machine(NextId(), Get<MachineProto>(BatteryData.BatteryPlantId));
            var second = new Machine(NextId(), Get<MachineProto>(BatteryData.BatteryPlantId));
            station.GetPort('X').Connect(first.GetPort('E'));
            station.GetPort('Y').Connect(second.GetPort('E'));
            station.ReceiveAsMuchAsFromPort(Product(BatteryData.ChargedBatteryId).WithQuantity(storedCells), new IoPortToken('A'));
            station.SimUpdate();
            return (station, first, second);
        }

        private static void Refuel(FuelStation station)
        {
            // Each refuel uses a new battery truck, and the station is updated once so the draw
            // happens before the caller checks.
            station.RequestRefuel(new Truck(NextId(), Get<TruckProto>(BatteryVehiclesData.TruckT2BatteryId)));
            station.SimUpdate();
        }

        [Fact]
        public void BatteryStationReturnsEmptyCellsThroughItsOutputPortsOnce()
        {
            ProductProto empty = Product(BatteryData.EmptyBatteryId);
            // A truck draws 10 cells: 6 come back, and the first plant takes them all.
            (FuelStation station, Machine first, Machine second) = StationWithPlants(10);
            Refuel(station);
            Assert.Equal(6, first.GetInputQuantity(empty).Value);
            // A second update leaves the first plant at 6, so the return happens once per refuel.
            station.SimUpdate();
            Assert.Equal((6, 0), (first.GetInputQuantity(empty).Value, second.GetInputQuantity(empty).Value));

            // 30 cells drawn give 18 back: the first plant holds 12 at most, the rest goes to the second.
            (station, first, second) = StationWithPlants(40);
            Refuel(station);
            station.SimUpdate();
            Assert.Equal((12, 6), (first.GetInputQuantity(empty).Value, second.GetInputQuantity(empty).Value));
        }

        [Fact]
        public void BatteryFuelTabReadsBattery()
        {
            // The window is built from every driving-entity proto. Tabs appear in this order, and
            // the battery tab sits at index 1.
            var window = new VehiclesWindow(Db.All<DrivingEntityProto>());
            Assert.Equal(new[] { "Diesel", "Battery", "Synthetic Diesel" }, window.FuelTabs.Tabs.Select(t => t.Title.Value));
            Assert.Equal(BatteryData.BATTERY_ICON_KEY, window.FuelTabs.Tabs[1].IconAssetPath);
        }

        [Fact]
        public void BatteryCellModelIsBuiltFromTheEmbeddedGlb()
        {
            var cell = Get<CountableProductProto>(BatteryData.ChargedBatteryId);
            // The patched lookup resolves the battery cell's prefab path and returns an inactive
            // model.
            Assert.True(Assets.TryGetSharedPrefab(cell.Graphics.PrefabPath, out GameObject model, false));
            Assert.False(model.activeSelf);
            Mesh mesh = model.GetComponent<MeshFilter>().sharedMesh;
            // The placeholder triangle spans 1 x 1: scaled to 1.2 and resting on the ground.
            Assert.Equal(1.2f, mesh.vertices.Max(v => v.x) - mesh.vertices.Min(v => v.x), 3);
            // A minimum y of 0 means the mesh was shifted to rest on the ground after scaling.
            Assert.Equal(0f, mesh.vertices.Min(v => v.y), 3);
            Assert.Equal(3, mesh.triangles.Length);
            var palette = (Texture2D)model.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
            // The material's texture is a one-pixel white palette.
            Assert.Equal((1, Color.white), (palette.width, palette.GetPixels()[0]));
            // An unknown path still returns false, so the patch answers only for paths it built.
            Assert.False(Assets.TryGetSharedPrefab("Assets/Missing.prefab", out _, false));
        }

        [Fact]
        public void EvaporationPondTakesTheGlbMaterialsExceptOnItsPile()
        {
            var own = new Material(Shader.Find("Standard")) { name = "Pond" };
            var pile = new Material(Shader.Find("Standard")) { name = "PileMat" };
            // Registers the pond prefab with a child named Pile using PileMat and a child named
            // Pool using the pond's own material.
            RegisterPrefab("Assets/Base/Machines/Water/EvaporationPond.prefab", ("Pile", pile), ("Pool", own));
            var factory = new MachineMbFactory(new LayoutEntityModelFactory(Assets));

            var view = factory.Create(new Machine(NextId(), Get<MachineProto>(LithiumEvaporationData.LithiumEvaporationId)));
            MeshRenderer[] renderers = view.GetComponentsInChildren<MeshRenderer>();
            // The renderer under Pile keeps PileMat, while the other renderer takes the GLB
            // material.
            Assert.Equal(new[] { "PileMat", "GLB_Mat_0" }, renderers.Select(r => r.sharedMaterial.name));

            // The Shredder gets the same own material, and it stays, so the replacement applies
            // only to the lithium evaporation pond.
            RegisterPrefab("Assets/Base/Machines/Shredder.prefab", ("Body", own));
            var other = factory.Create(new Machine(NextId(), Get<MachineProto>(Mafi.Base.Ids.Machines.Shredder)));
            Assert.Equal("Pond", other.GetComponentsInChildren<MeshRenderer>().Single().sharedMaterial.name);
        }
        [Fact]
        public void SettlementsTakeFoodsRegisteredAfterThemIntoTheirOwnCategories()
        {
            var settlementProto = Get<SettlementProto>(new Proto.ID("Settlement"));
            var carbs = Get<FoodCategoryProto>(new Proto.ID("FoodCategory_Carbs"));
            // Registers a fluid product plus a food proto in the given category, added after the
            // base game data.
            ProductProto Food(string name, FoodCategoryProto category)
            {
                var id = new ProductProto.ID("Product_Test" + name);
                var product = Db.Add(new FluidProductProto(id, Proto.CreateStr(id, name), new ColorRgba(0, 255), null));
                Db.Add(new FoodProto(new Proto.ID("Food_Test" + name), Proto.CreateStr(id, name), product, category));
                return product;
            }
            ProductProto soup = Food("Soup", carbs);
            // Candy goes into a new category that the settlement proto does not list.
            Food("Candy", Db.Add(new FoodCategoryProto(new Proto.ID("FoodCategory_TestSweets"), Proto.CreateStr(new Proto.ID("FoodCategory_TestSweets"), "Sweets"))));

            // The settlement is created after both foods exist, so its patched need setup sees
            // them.
            var settlement = new Settlement(NextId(), settlementProto);
            Settlement.FoodCategoryData carbsData = settlement.FoodCategories.Single(c => c.Prototype == carbs);
            // New foods are appended after the existing ones, which is why soup follows potato.
            Assert.Equal(new[] { "Product_Potato", soup.Id.Value }, carbsData.FoodTypes.Select(f => f.Food.Product.Id.Value));
            // The added food type's Category points back to the same category data object.
            Assert.Same(carbsData, carbsData.FoodTypes[1].Category);
            Assert.Equal(2, settlement.FoodCategories.Length);
            // Candy's category is not among the settlement's, so it is left out.
            Assert.Equal(3, settlement.FoodCategories.Sum(c => c.FoodTypes.Length));
        }

        [Fact]
        public void SupportedTrucksRowWrapsWithOnePostfixPerSharedId()
        {
            // Apply runs again here, and the single postfix shows that repeated application does
            // not stack.
            SupportedTrucksWrapPatch.Apply();
            var info = Harmony.GetPatchInfo(AccessTools.Method(typeof(ProtoPopup), nameof(ProtoPopup.SetSupportedTrucks)));
            Assert.Single(info.Postfixes);
            var popup = new ProtoPopup();
            popup.SetSupportedTrucks(Db.All<TruckProto>());
            // The popup's first child is the truck row. It wraps and holds one child per truck
            // proto.
            var row = (Row)popup.Children[0];
            Assert.True(row.IsWrapping);
            Assert.Equal(Db.All<TruckProto>().Count(), row.Children.Count);
        }

        [Fact]
        public void BatteryAndSyntheticVehicleGroupsStayLockedWhenAskedToUnlock()
        {
            var group = Get<VehicleGroupProto>(BatteryVehiclesData.BatteryGroupId);
            // Finishing the research unlocks each vehicle and the battery station, yet the group
            // itself stays locked.
            new ResearchManager(Db).FinishResearch(Get<ResearchNodeProto>(BatteryVehiclesData.BatteryVehiclesResearchId));
            Assert.All(group.Vehicles, v => Assert.True(v.IsUnlocked));
            Assert.True(Get<Proto>(BatteryVehiclesData.BatteryStationId).IsUnlocked);
            Assert.False(group.IsUnlocked);
            var synt = Get<VehicleGroupProto>(SyntheticDieselData.SyntGroupId);
            // A direct SetUnlockedState(true) call is refused for the synthetic diesel group as
            // well.
            synt.SetUnlockedState(true);
            Assert.False(synt.IsUnlocked);
            // Other protos still unlock through the same setter.
            var other = Db.Add(new VehicleGroupProto(new Proto.ID("TestGroup"), Proto.CreateStr(new Proto.ID("TestGroup"), "Test"), group.Vehicles));
            other.SetUnlockedState(true);
            Assert.True(other.IsUnlocked);
        }
    }
}
