/*
 * Checks what the mod's data classes leave in the shared prototype database after the game's
 * registration: products, machines, recipes, research, toolbar categories, vehicles, fuel stations
 * and village contracts. Each fact reads prototypes through TestGame's statically imported Get and
 * Db and compares ids, names, numbers and list order with fixed values. Inputs and Outputs flatten
 * a recipe so that one string comparison covers each entry's quantity, product and port in order.
 * One fact also builds a Machine with NextId and steps SimUpdate to watch its recipe run.
 */
using System.Linq;
using Mafi;
using Mafi.Base;
using Mafi.Core.Buildings.FuelStations;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;
using Mafi.Core.Vehicles;
using Mafi.Core.Vehicles.Excavators;
using Mafi.Core.Vehicles.Trucks;
using Mafi.Core.World.Contracts;
using Mafi.Core.World.Entities;
using Xunit;
using static RecipesPP.Tests.TestGame;

namespace RecipesPP.Tests
{
    /// <summary>What each data class leaves in the prototype database after the game's registration.</summary>
    public class DataTests
    {
        /// <summary>
        /// Each entry becomes its quantity, x, its product id, @ and whatever its Ports prints,
        /// joined by spaces in list order, for example 4xProduct_RefinedLithium@A; the expected
        /// strings show Ports as a letter or as *.
        /// </summary>
        private static string Inputs(RecipeProto r) => string.Join(" ", r.AllInputs.Select(p => $"{p.Quantity.Value}x{p.Product.Id.Value}@{p.Ports}"));
        private static string Outputs(RecipeProto r) => string.Join(" ", r.AllOutputs.Select(p => $"{p.Quantity.Value}x{p.Product.Id.Value}@{p.Ports}"));

        [Fact]
        public void LithiumProductsAreLooseWithTheirIconsAndABorrowedPileMesh()
        {
            var raw = Get<LooseProductProto>(LithiumData.LithiumId);
            var refined = Get<LooseProductProto>(LithiumData.RefinedLithiumId);
            Assert.Equal(("Raw Lithium", "Lithium"), (raw.Strings.Name, refined.Strings.Name));
            Assert.Equal((LithiumData.LITHIUM_ICON_KEY, LithiumData.REFINED_LITHIUM_ICON_KEY), (raw.IconPath, refined.IconPath));
            Assert.False(raw.IsTradable);
            Assert.Equal(new ColorRgba(0xC8CCD0, 255), refined.Graphics.ResourcesVizColor);
            // The raw product has no pile assets of its own: it takes the quartz pile material and
            // iron scrap's mesh family, read from the live iron scrap prototype rather than a
            // fixed value.
            Assert.Equal("Assets/Base/Products/Loose/Quartz.mat", raw.Graphics.PileMaterialAssetPath);
            Assert.Equal(Get<LooseProductProto>(Ids.Products.IronScrap).Graphics.MeshFamily, raw.Graphics.MeshFamily);
        }

        [Fact]
        public void BatteryLineRegistersCellsPlantRecipesResearchAndToolbarCategoryOnce()
        {
            var empty = Get<CountableProductProto>(BatteryData.EmptyBatteryId);
            Assert.Equal("18650 Battery (Empty)", empty.Strings.Name);
            Assert.Equal(("A depleted 18650 lithium cell. Charge it in the Battery Plant to store energy, then run trucks on it.",
                "A charged 18650 lithium cell holding stored energy. Used as clean fuel for battery trucks."),
                (empty.Strings.DescShort, Get<CountableProductProto>(BatteryData.ChargedBatteryId).Strings.DescShort));
            // The empty cell uses a prefab under RecipesPP, BatteryData's icon key and a
            // MaxQuantityPerTransportedProduct of 1.
            Assert.Equal(("RecipesPP/BatteryCellModel", BatteryData.BATTERY_ICON_KEY, 1), (empty.Graphics.PrefabPath, empty.IconPath, empty.MaxQuantityPerTransportedProduct.Value));

            var plant = Get<MachineProto>(BatteryData.BatteryPlantId);
            Assert.Equal(Computing.FromTFlops(8), plant.ComputingConsumed);
            Assert.Equal(480, plant.ElectricityConsumed.Kw);
            // Build costs are compared as an ordered array, so both the amounts and the order of
            // the four products matter.
            Assert.Equal(new[] { (Ids.Products.ConstructionParts, 60), (Ids.Products.ConstructionParts2, 80), (Ids.Products.ConstructionParts3, 40), (Ids.Products.Steel, 80) },
                plant.Costs.Products.ToArray());
            Assert.Equal((8, (Ids.Products.MaintenanceT2, 12)), (plant.Costs.Workers, plant.Costs.Maintenance));
            Assert.Equal(new[] { BradelinCategoryHelper.MachinesSubId }, plant.Categories.ToArray());
            // Input port names are joined in InputPorts order, and ABCEGHIDF pins that order,
            // which is not alphabetical.
            Assert.Equal("ABCEGHIDF", new string(plant.InputPorts.Select(p => p.Spec.Name).ToArray()));
            Assert.Equal(new[] { Get<RecipeProto>(BatteryData.BatteryAssembleRecipeId), Get<RecipeProto>(BatteryData.BatteryChargeRecipeId) }, plant.Recipes.ToArray());

            var assemble = Get<RecipeProto>(BatteryData.BatteryAssembleRecipeId);
            // Assembly takes 4 refined lithium on A, 2 steel on B and 2 Electronics2 on C, and
            // gives 4 empty cells on Y.
            Assert.Equal("4xProduct_RefinedLithium@A 2xProduct_Steel@B 2xProduct_Electronics2@C", Inputs(assemble));
            Assert.Equal("4xProduct_Battery18650Empty@Y", Outputs(assemble));
            Assert.Equal((30.Seconds(), 300.Percent()), (assemble.Duration, assemble.PowerMultiplier));
            var charge = Get<RecipeProto>(BatteryData.BatteryChargeRecipeId);
            // Charging is one for one: 6 empty cells go in on port E and 6 charged cells come out
            // on W, apart from the assembly ports.
            Assert.Equal("6xProduct_Battery18650Empty@E", Inputs(charge));
            Assert.Equal("6xProduct_Battery18650Charged@W", Outputs(charge));
            Assert.Equal((60.Seconds(), 600.Percent()), (charge.Duration, charge.PowerMultiplier));

            var tech = Get<ResearchNodeProto>(BatteryData.BatteryTechResearchId);
            // Assert.Single fails on zero or several parents, so the battery research hangs under
            // the lithium research only.
            Assert.Equal(Get<ResearchNodeProto>(LithiumEvaporationData.LithiumResearchId), Assert.Single(tech.Parents));
            Assert.Equal(new Proto.ID[] { BatteryData.BatteryPlantId, BatteryData.BatteryAssembleRecipeId, BatteryData.BatteryChargeRecipeId }, tech.Units.ToArray());
            Assert.Equal((new Vector2i(140, -3), 40), (tech.GridPosition, tech.Difficulty));

            // The category exists once however many registrations asked for it.
            var categories = Db.All<ToolbarCategoryProto>().ToList();
            // Six is the main category plus the five children named below, so Db holds no other
            // toolbar category.
            Assert.Equal(6, categories.Count);
            var main = Get<ToolbarCategoryProto>(BradelinCategoryHelper.BradelinCategoryId);
            // The cast gives null a type so the tuples match; a null ParentCategory means the main
            // category has no parent.
            Assert.Equal((125f, AllSubcategoryPolicy.EnabledAndDefault, (ToolbarCategoryProto)null), (main.Order, main.AllSubcategoryPolicy.Value, main.ParentCategory));
            // Children are sorted by Order before their names are compared, so the names also pin
            // their relative order.
            Assert.Equal(new[] { "Power", "Storage", "Machines", "Transport", "Other" },
                categories.Where(c => c.ParentCategory == main).OrderBy(c => c.Order).Select(c => c.Strings.Name));
            // A fresh ProtoRegistrator over the same Db returns the existing subcategory's id, and
            // the count check after it shows that no seventh category was added.
            Assert.Equal(BradelinCategoryHelper.OtherSubId, BradelinCategoryHelper.GetSubCategory(new Mafi.Core.Mods.ProtoRegistrator(Db), BradelinCategoryHelper.OtherSubId));
            Assert.Equal(6, Db.All<ToolbarCategoryProto>().Count());
        }

        [Fact]
        public void ShredderGetsFiveShreddingRecipesWithoutConversionLoss()
        {
            var shredder = Get<MachineProto>(Ids.Machines.Shredder);
            var recipes = new[] { ScrapperData.ShredIronId, ScrapperData.ShredCopperId, ScrapperData.ShredAluminumId, ScrapperData.ShredGoldId, ScrapperData.ShredGlassId }
                .Select(id => Get<RecipeProto>(id)).ToList();
            // The lists are compared element by element, so the shredder has exactly these five
            // recipes in this order.
            Assert.Equal(recipes, shredder.Recipes.ToArray());
            // Each recipe turns 4 units of a product into 4 of its scrap, and glass into broken
            // glass, with * as the port text on both sides.
            Assert.Equal(new[] { "4xProduct_Iron@* -> 4xProduct_IronScrap@*", "4xProduct_Copper@* -> 4xProduct_CopperScrap@*", "4xProduct_Aluminum@* -> 4xProduct_AluminumScrap@*",
                "4xProduct_Gold@* -> 4xProduct_GoldScrap@*", "4xProduct_Glass@* -> 4xProduct_BrokenGlass@*" }, recipes.Select(r => Inputs(r) + " -> " + Outputs(r)));
            // Assert.All checks every recipe and reports each one that fails: all take 10 seconds
            // and have no source conversion loss.
            Assert.All(recipes, r => Assert.Equal((10.Seconds(), false), (r.Duration, r.HasSourceProductsConversionLoss)));
        }

        [Fact]
        public void BothElectrolyzersSplitOneWaterIntoOneOxygenAndTwoHydrogen()
        {
            var t1 = Get<RecipeProto>(WaterElectrolysisData.RealisticElectrolysisT1Id);
            var t2 = Get<RecipeProto>(WaterElectrolysisData.RealisticElectrolysisT2Id);
            Assert.Equal((Ids.Machines.Electrolyzer, Ids.Machines.ElectrolyzerT2), (t1.Machine.Id, t2.Machine.Id));
            Assert.All(new[] { t1, t2 }, r => Assert.Equal("1xProduct_Water@* -> 1xProduct_Oxygen@X 2xProduct_Hydrogen@Y", Inputs(r) + " -> " + Outputs(r)));
            // T1's duration is checked as 30 seconds but T2's in ticks, 75, together with T2's
            // power multiplier of 420 percent.
            Assert.Equal((30.Seconds(), 75, 420.Percent()), (t1.Duration, t2.Duration.Ticks, t2.PowerMultiplier));
        }

        [Fact]
        public void LithiumEvaporationPondRefinesRawLithiumWithBrineIsUnlockedByItsResearchAndNoOtherIdContainsIt()
        {
            var pond = Get<MachineProto>(LithiumEvaporationData.LithiumEvaporationId);
            Assert.Equal(BradelinCategoryHelper.MachinesSubId, Assert.Single(pond.Categories));
            // Each port prints its name and its layout shape character, in Layout.Ports order.
            Assert.Equal("A~ X~ B@", string.Join(" ", pond.Layout.Ports.Select(p => $"{p.Spec.Name}{p.Spec.Shape.LayoutChar}")));
            var research = Get<ResearchNodeProto>(LithiumEvaporationData.LithiumResearchId);
            Assert.Equal(new Proto.ID[] { pond.Id, LithiumEvaporationData.LithiumRefiningRecipeId }, research.Units.ToArray());
            // Exactly one prototype id in the whole Db contains the pond's id text, the pond
            // itself, so no recipe or research id embeds it.
            Assert.Single(Db.All<Proto>(), p => p.Id.Value.Contains(LithiumEvaporationData.LithiumEvaporationId.Value));

            ProductProto brine = Get<ProductProto>(Ids.Products.Brine);
            var machine = new Machine(NextId(), pond);
            // 4 raw lithium go in on port A and 8 brine on port B.
            machine.ReceiveAsMuchAsFromPort(Get<ProductProto>(LithiumData.LithiumId).WithQuantity(4), new IoPortToken('A'));
            machine.ReceiveAsMuchAsFromPort(brine.WithQuantity(8), new IoPortToken('B'));
            // The bound is inclusive, so this makes Duration.Ticks + 1 SimUpdate calls, for
            // example 11 for a 10-tick recipe.
            for (int tick = 0; tick <= Get<RecipeProto>(LithiumEvaporationData.LithiumRefiningRecipeId).Duration.Ticks; tick++) machine.SimUpdate();
            // After those updates exactly 4 refined lithium wait in the output and IsWorking is
            // false.
            Assert.Equal((4, false), (machine.GetOutputQuantity(Get<ProductProto>(LithiumData.RefinedLithiumId)).Value, machine.IsWorking));

            var brineOnly = new Machine(NextId(), pond);
            brineOnly.ReceiveAsMuchAsFromPort(brine.WithQuantity(8), new IoPortToken('B'));
            brineOnly.SimUpdate();
            // With brine but no raw lithium, the machine does not start, as checked after one
            // update.
            Assert.False(brineOnly.IsWorking);
        }

        [Fact]
        public void BioProcessorRegistersLooseGmoFluidPesticideAndTheMachine()
        {
            var gmo = Get<LooseProductProto>(BioProcessorData.GmoProductId);
            var pesticide = Get<FluidProductProto>(BioProcessorData.PesticideProductId);
            Assert.Equal((GreenhouseBoostPatch.GMO_ICON_KEY, GreenhouseBoostPatch.PEST_ICON_KEY), (gmo.IconPath, pesticide.IconPath));
            Assert.Equal("Bio Processor", Get<MachineProto>(BioProcessorData.BioProcessorId).Strings.Name);
        }

        [Fact]
        public void SyntheticDieselAndLiquifiedCoalRegisterFluidsMachinesTheSyntStationAndTheHeavyTankerS()
        {
            Assert.IsType<FluidProductProto>(Get<ProductProto>(SyntheticDieselData.SyntheticDieselId));
            Assert.IsType<FluidProductProto>(Get<ProductProto>(LiquifiedCoalData.LiquifiedCoalId));
            Assert.Equal(new[] { "Synt Generator", "Liquifier", "Liquid Coal Generator" },
                new[] { SyntheticDieselData.SyntGeneratorId, LiquifiedCoalData.LiquifierId, LiquifiedCoalData.LiquidCoalGeneratorId }.Select(id => Get<MachineProto>(id).Strings.Name));
            var station = Get<FuelStationProto>(SyntheticDieselData.SyntStationId);
            Assert.Equal(SyntheticDieselData.SyntheticDieselId, station.FuelProduct.Id);
            Assert.Equal(Get<FuelStationProto>(new Mafi.Core.Entities.Static.StaticEntityProto.ID("FuelStation")).PrefabPath, station.PrefabPath);

            var tanker = Get<TruckProto>(SyntheticDieselData.HeavyTankerSyntheticId);
            FuelTankProto baseTank = Get<TruckProto>(new DynamicEntityProto.ID("TruckT3Fluid")).FuelTankProto.Value;
            FuelTankProto tank = tanker.FuelTankProto.Value;
            // The heavy tanker burns synthetic diesel but keeps TruckT3Fluid's tank capacity and
            // duration.
            Assert.Equal((SyntheticDieselData.SyntheticDieselId, baseTank.Capacity, baseTank.Duration), (tank.Product.Id, tank.Capacity, tank.Duration));
            // Assert.Same checks reference identity: the group holds one vehicle, this very
            // prototype.
            Assert.Same(tanker, Assert.Single(Get<VehicleGroupProto>(SyntheticDieselData.SyntGroupId).Vehicles));
        }

        [Fact]
        public void BatteryVehiclesDeriveFromTheirBaseVehiclesAndBurnChargedCells()
        {
            var station = Get<FuelStationProto>(BatteryVehiclesData.BatteryStationId);
            Assert.Equal((BatteryData.ChargedBatteryId, "Assets/Unity/Generated/Icons/LayoutEntity/FuelStationT2.png"), (station.FuelProduct.Id, station.IconPath));
            Assert.Equal("A", new string(station.InputPorts.Select(p => p.Spec.Name).ToArray()));
            Assert.Equal(3, station.Layout.Ports.Length);

            var t2 = Get<TruckProto>(new DynamicEntityProto.ID("TruckT2"));
            var t2b = Get<TruckProto>(BatteryVehiclesData.TruckT2BatteryId);
            Assert.Equal(t2.DrivingData, t2b.DrivingData);
            // Every product offset sits 0.55 higher in Y than TruckT2's, element by element, so an
            // offset at Y 1.0 on TruckT2 must be at 1.55.
            Assert.Equal(t2.ProductOffsets.Select(o => o.Y + 0.55f), t2b.ProductOffsets.Select(o => o.Y));
            Assert.Equal("Assets/Unity/Generated/Icons/Vehicle/TruckT2.png", t2b.IconPath);
            FuelTankProto tank = t2b.FuelTankProto.Value;
            // Capacity and duration come from TruckT2's tank, the fuel is the charged cell, and
            // the reserve lasts 2 minutes.
            Assert.Equal((BatteryData.ChargedBatteryId, t2.FuelTankProto.Value.Capacity, t2.FuelTankProto.Value.Duration, 2.Minutes()),
                (tank.Product.Id, tank.Capacity, tank.Duration, tank.ReserveDuration));

            float t3Speed = Get<TruckProto>(new DynamicEntityProto.ID("TruckT3Loose")).DrivingData.MaxForwardsSpeed.Value;
            // Compared to 3 decimal places: with a TruckT3Loose top speed of 10, the Terex battery
            // truck needs 6.5 and the heavy tanker below needs 10 × 0.58 × 1.1 = 6.38.
            Assert.Equal(t3Speed * 0.65f, Get<TruckProto>(BatteryVehiclesData.TerexBatteryId).DrivingData.MaxForwardsSpeed.Value, 3);
            Assert.Equal(t3Speed * 0.58f * 1.1f, Get<TruckProto>(BatteryVehiclesData.HeavyTankerBatteryId).DrivingData.MaxForwardsSpeed.Value, 3);
            Assert.Equal("GameplayPP/Icons/HeavyTanker.png", Get<TruckProto>(BatteryVehiclesData.HeavyTankerBatteryId).IconPath);

            var huge = Get<ExcavatorProto>(new DynamicEntityProto.ID("ExcavatorHuge"));
            var hugeB = Get<ExcavatorProto>(BatteryVehiclesData.ExcavatorHugeBatteryId);
            // Capacity 85, a custom icon, and the same prefab as the huge excavator.
            Assert.Equal((85, "GameplayPP/Icons/HugeExcavatorDarkOrange.png", huge.Graphics.PrefabPath), (hugeB.Capacity.Value, hugeB.Graphics.CustomIconPath.Value, hugeB.Graphics.PrefabPath));
            // Fuel capacity is 15 more, and duration is three quarters in ticks with integer
            // division: 1000 ticks give 750, and 1001 give 3003 / 4 = 750 as well.
            Assert.Equal((huge.FuelTankProto.Value.Capacity.Value + 15, huge.FuelTankProto.Value.Duration.Ticks * 3 / 4), (hugeB.FuelTankProto.Value.Capacity.Value, hugeB.FuelTankProto.Value.Duration.Ticks));
            Assert.True(hugeB.IsTruckSupported(Get<TruckProto>(BatteryVehiclesData.TruckT3LooseBatteryId)));

            var vehicleIds = new[] { BatteryVehiclesData.TruckT2BatteryId, BatteryVehiclesData.TruckT3LooseBatteryId, BatteryVehiclesData.TruckT3FluidBatteryId,
                BatteryVehiclesData.HeavyHaulerBatteryId, BatteryVehiclesData.TerexBatteryId, BatteryVehiclesData.HeavyTankerBatteryId, BatteryVehiclesData.ExcavatorHugeBatteryId };
            Assert.Equal(vehicleIds, Get<VehicleGroupProto>(BatteryVehiclesData.BatteryGroupId).Vehicles.Select(v => v.Id));
            var research = Get<ResearchNodeProto>(BatteryVehiclesData.BatteryVehiclesResearchId);
            Assert.Equal(BatteryData.BatteryTechResearchId, Assert.Single(research.Parents).Id);
            // Units are the station first and then the seven vehicles; each vehicle id is cast to
            // Proto.ID so both sequences have one element type.
            Assert.Equal(new Proto.ID[] { BatteryVehiclesData.BatteryStationId }.Concat(vehicleIds.Select(id => (Proto.ID)id)), research.Units);
        }

        [Fact]
        public void ContractsBuyTheModProductsOnTheirVillagesWithUpointsInTheRightOrder()
        {
            // Lists a village's contracts as id:bought quantity/paid quantity, joined by spaces,
            // so each expected string with one entry means the village has exactly one contract.
            string Describe(Mafi.Core.Entities.EntityProto.ID village) => string.Join(" ", Get<WorldMapVillageProto>(village).Contracts.Select(c =>
                $"{c.Id.Value}:{c.ProductToBuy.Quantity.Value}/{c.ProductToPayWith.Quantity.Value}"));
            Assert.Equal("Contract_Product_Lithium_For_Product_CrudeOil:40/60", Describe(Ids.World.Settlement3));
            Assert.Equal("Contract_Product_Lithium_For_Product_Diesel:40/30", Describe(Ids.World.Settlement4));
            Assert.Equal("Contract_Product_SyntheticDiesel_For_Product_Sulfur:50/50", Describe(Ids.World.SettlementForFuel));
            Assert.Equal("Contract_Product_LiquifiedCoal_For_Product_FuelGas:35/65", Describe(Ids.World.Settlement2));
            Assert.Equal("Contract_Product_Battery18650Empty_For_Product_Hydrogen:20/40", Describe(Ids.World.Settlement5));
            var contract = Get<ContractProto>(new Proto.ID("Contract_Product_Lithium_For_Product_CrudeOil"));
            // Upoints are compared as doubles through Value, 0.2 per month and 0.1 per hundred
            // products bought, and reputation 2 is the minimum required.
            Assert.Equal((0.2, 0.1, 2), (contract.UpointsPerMonth.Value, contract.UpointsPer100ProductsBought.Value, contract.MinReputationRequired));
        }
    }
}
