/*
 * Registers a battery production chain in the prototype database: two countable cell products, a
 * machine that makes and charges them, two recipes on that machine, and a research node that
 * unlocks the machine and recipes. All of it is built inside RegisterData in dependency order, so
 * each prototype is added before anything names it by id. The public static ids are the handles
 * shared by the recipes, the research node and other classes. The research node looks up the
 * lithium research node from LithiumEvaporationData, so that node must already be in the database.
 */
using System;
using Mafi;
using Mafi.Base;
using Mafi.Core.Entities.Animations;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;

namespace RecipesPP {
    /// <summary>
    /// BATTERIES — the "charged energy storage" line:
    ///   Refined lithium + steel + electronics -> Recipe_BatteryAssemble
    ///     (Battery Plant) -> EMPTY 18650 battery.
    ///   EMPTY cell + electricity -> Recipe_BatteryCharge (Battery Plant) -> CHARGED 18650.
    ///   Battery Technology research unlocks the plant and both recipes.
    /// </summary>
    internal class BatteryData : IModData {
        /// <summary>
        /// Icon key for both battery cells.
        /// </summary>
        public const string BATTERY_ICON_KEY = "RecipesPP/Battery18650.png";

        /// <summary>
        /// Model path shared by the empty and the charged cell.
        /// </summary>
        private const string EMPTY_MODEL = BatteryModelPatch.MODEL_KEY;
        private const string CHARGED_MODEL = BatteryModelPatch.MODEL_KEY;

        /// <summary>
        /// Unity-generated plant icon.
        /// </summary>
        private const string PLANT_ICON = "Assets/Unity/Generated/Icons/LayoutEntity/AssemblyElectrified.png";

        public static readonly Boolean BatteryEnabled = true;

        /// <summary>
        /// The same id objects go to the product factory, the machine builder, the recipe inputs
        /// and outputs, the research unlocks and GetOrThrow, and that shared id is what ties those
        /// pieces together.
        /// </summary>
        public static readonly ProductProto.ID EmptyBatteryId       = new ProductProto.ID("Product_Battery18650Empty");
        public static readonly ProductProto.ID ChargedBatteryId     = new ProductProto.ID("Product_Battery18650Charged");
        public static readonly MachineProto.ID BatteryPlantId       = new MachineProto.ID("BatteryPlant");
        public static readonly RecipeProto.ID  BatteryAssembleRecipeId = new RecipeProto.ID("Recipe_BatteryAssemble");
        public static readonly RecipeProto.ID  BatteryChargeRecipeId   = new RecipeProto.ID("Recipe_BatteryCharge");
        public static readonly ResearchNodeProto.ID BatteryTechResearchId = new ResearchNodeProto.ID("RecipesPP_BatteryTech");

        /// <summary>
        /// The order of the steps matters: products first, then the machine, then the recipes that
        /// take both, and the research node last because it unlocks all of them and needs its
        /// parent node to exist.
        /// </summary>
        public void RegisterData(ProtoRegistrator registrator) {
            // The one database that every step below adds to or reads from.
            var protosDb = registrator.PrototypesDb;

            // --- 1. Cell items (countable, stack 1) ----------------------------------------
            var emptyProto = ProductCompat.CreateCountable(
                id: EmptyBatteryId,
                strings: Proto.CreateStr(EmptyBatteryId,
                    ModTranslation.Get("18650 Battery (Empty)"),
                    ModTranslation.Get("A depleted 18650 lithium cell. Charge it in the Battery Plant to store energy, then run trucks on it.")),
                prefabPath: EMPTY_MODEL,
                iconPath: Option<string>.Create(BATTERY_ICON_KEY),
                packingMode: CountableProductStackingMode.Auto, maxPerTransportedProduct: new Quantity(1), isStorable: true);
            // Registered before the assembly recipe, which names EmptyBatteryId as its output.
            protosDb.Add(emptyProto, false);

            // Built the same way as the empty cell. It differs only in id and text, because
            // CHARGED_MODEL holds the same key as EMPTY_MODEL and the icon key is shared.
            var chargedProto = ProductCompat.CreateCountable(
                id: ChargedBatteryId,
                strings: Proto.CreateStr(ChargedBatteryId,
                    ModTranslation.Get("18650 Battery (Charged)"),
                    ModTranslation.Get("A charged 18650 lithium cell holding stored energy. Used as clean fuel for battery trucks.")),
                prefabPath: CHARGED_MODEL,
                iconPath: Option<string>.Create(BATTERY_ICON_KEY),
                packingMode: CountableProductStackingMode.Auto, maxPerTransportedProduct: new Quantity(1), isStorable: true);
            // Must be in the database before the charging recipe names ChargedBatteryId as its
            // output.
            protosDb.Add(chargedProto, false);

            // --- 2. Battery Plant building --------------------------------------------------
            Proto.ID machinesSub = BradelinCategoryHelper.GetSubCategory(registrator, BradelinCategoryHelper.MachinesSubId);

            // The letters in the layout rows are port names that the recipes bind by string.
            // Assembly reads A, B and C and writes Y. Charging reads E and writes W. Renaming a
            // port letter here means changing the matching AddInput or AddOutput call too. If the
            // recipe power multipliers scale the 480 kW base, assembly draws 480 × 3 = 1440 kW and
            // charging draws 480 × 6 = 2880 kW.
            MachineProto batteryPlant = registrator.MachineProtoBuilder
                .Start(ModTranslation.Get("Battery Plant"), BatteryPlantId, "name of a machine")
                .Description(ModTranslation.Get("Assembles empty 18650 lithium cells from refined lithium, steel and electronics, and charges them into energy-storing cells using electricity. Charged cells run battery trucks."), "short description of a machine")
                .SetCost(Costs.Build.CP(60).CP2(80).CP3(40).Steel(80).Workers(8).MaintenanceT2(12))
                .SetElectricityConsumption(480.Kw())
                .SetComputingConsumption(Computing.FromTFlops(8))
                .SetCategories(machinesSub)
                .SetLayout(
                    "   A~v[4][4][4][4][4]^~X   ",
                    "B#>[4][4][4][4][4][4][4]>#Y",
                    "C#>[4][4][4][4][4][4][4]>#W",
                    "E#>[4][4][4][4][4][4][4]>@Z",
                    "G#>[4][4][4][4][4][4][4]   ",
                    "H#>[4][4][4][4][4][4][4]   ",
                    "I#>[4][4]D@^F@^[4][4][4]   ")
                .SetPrefabPath("Assets/Base/Machines/Food/FoodProcessor.prefab")
                .SetAnimationParams(AnimationParams.Loop(120.Percent()))
                .SetMachineSound("Assets/Base/Machines/Food/FoodProcessor/FoodProcessorSound.prefab")
                .SetCustomIconPath(PLANT_ICON)
                .BuildAndAdd();

            // --- 3. Recipes ----------------------------------------------------------------
            RecipeCompat.Finish(
                RecipeCompat
                    .Start(registrator, BatteryAssembleRecipeId, ModTranslation.Get("Battery assembly"), batteryPlant)
                    .AddInput(4, LithiumData.RefinedLithiumId, "A")   // active material
                    .AddInput(2, Mafi.Base.Ids.Products.Steel, "B")        // case
                    .AddInput(2, Mafi.Base.Ids.Products.Electronics2, "C") // BMS
                    .AddOutput(4, EmptyBatteryId, "Y")
                    .SetPowerMultiplier(300.Percent()),
                batteryPlant,
                duration: 30.Seconds());

            // Charging keeps the cell count unchanged, turning 6 empty cells into 6 charged ones
            // every 60 s, which is 6 cells a minute. Assembly yields 4 cells every 30 s, which is
            // 8 a minute and one cell per unit of refined lithium. At these rates, a plant that
            // only charges takes in fewer cells than a plant that only assembles puts out.
            RecipeCompat.Finish(
                RecipeCompat
                    .Start(registrator, BatteryChargeRecipeId, ModTranslation.Get("Battery charging"), batteryPlant)
                    .AddInput(6, EmptyBatteryId, "E")
                    .AddOutput(6, ChargedBatteryId, "W")
                    .SetPowerMultiplier(600.Percent()),
                batteryPlant,
                duration: 60.Seconds());

            // --- 4. Research node -----------------------------------------------------------
            registrator.ResearchNodeProtoBuilder
                .Start(ModTranslation.Get("Battery Technology"), BatteryTechResearchId,
                       40, "title of a research node in the research tree")
                .Description(ModTranslation.Get("Unlocks the Battery Plant, which assembles and charges 18650 lithium cells into clean fuel for battery trucks."), "description of a research node")
                .SetGridPosition(new Vector2i(140, -3))
                .AddParents(protosDb.GetOrThrow<ResearchNodeProto>(LithiumEvaporationData.LithiumResearchId))
                .AddMachineToUnlock(BatteryPlantId)
                .AddRecipeToUnlock(BatteryAssembleRecipeId)
                .AddRecipeToUnlock(BatteryChargeRecipeId)
                .AddProductIcon(ChargedBatteryId)
                .BuildAndAdd();

            // Writes the same (140, -3) already passed to SetGridPosition straight onto the
            // registered node, so both values need changing together when the node is moved.
            // GetOrThrow here also relies on BuildAndAdd having added the node under
            // BatteryTechResearchId.
            protosDb.GetOrThrow<ResearchNodeProto>(BatteryTechResearchId).GridPosition = new Vector2i(140, -3);
        }
    }
}
