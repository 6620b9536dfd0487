using Mafi;
using Mafi.Base;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;

namespace RecipesPP
{
    /// <summary>
    /// Registers the evaporation machine of the lithium brine pools, its recipe that refines raw
    /// lithium with brine, and the Lithium Extraction research node that unlocks both.
    /// </summary>
    internal class LithiumEvaporationData : IModData
    {
        /// <summary>
        /// EvapoModelPatch finds the machine by this value and by substring, so no other id may
        /// contain it.
        /// </summary>
        public static readonly MachineProto.ID LithiumEvaporationId = new MachineProto.ID("LithiumEvaporationPond");
        public static readonly RecipeProto.ID LithiumRefiningRecipeId = new RecipeProto.ID("Recipe_LithiumRefining");
        public static readonly ResearchNodeProto.ID LithiumResearchId = new ResearchNodeProto.ID("RecipesPP_LithiumExtraction");

        public void RegisterData(ProtoRegistrator registrator)
        {
            Proto.ID machinesSub = BradelinCategoryHelper.GetSubCategory(registrator, BradelinCategoryHelper.MachinesSubId);

            // Raw lithium comes in on the loose port A and brine on the pipe port B; the refined
            // lithium goes out on the loose port X.
            MachineProto pond = registrator.MachineProtoBuilder
                .Start(ModTranslation.Get("Lithium Evaporation Pond"), LithiumEvaporationId, "name of a machine")
                .Description(ModTranslation.Get("Refines raw lithium with brine in shallow evaporation pools."), "short description of a machine")
                .SetCost(Costs.Build.CP2(40).Steel(20).Workers(4))
                .SetElectricityConsumption(60.Kw())
                .SetCategories(machinesSub)
                .SetLayout(
                    "A~>[2][2][2][2]>~X",
                    "B@>[2][2][2][2]   ",
                    "   [2][2][2][2]   ")
                .SetPrefabPath("Assets/Base/Machines/Water/EvaporationPond.prefab")
                .BuildAndAdd();

            RecipeCompat.Finish(
                RecipeCompat
                    .Start(registrator, LithiumRefiningRecipeId, ModTranslation.Get("Lithium refining"), pond)
                    .AddInput(4, LithiumData.LithiumId, "A")
                    .AddInput(8, Ids.Products.Brine, "B")
                    .AddOutput(4, LithiumData.RefinedLithiumId, "X"),
                pond,
                duration: 30.Seconds());

            // Battery Technology is the next node, so this one sits just left of it.
            registrator.ResearchNodeProtoBuilder
                .Start(ModTranslation.Get("Lithium Extraction"), LithiumResearchId, 30, "title of a research node in the research tree")
                .Description(ModTranslation.Get("Unlocks the Lithium Evaporation Pond, which refines raw lithium with brine."), "description of a research node")
                .SetGridPosition(new Vector2i(128, -3))
                .AddMachineToUnlock(LithiumEvaporationId)
                .AddRecipeToUnlock(LithiumRefiningRecipeId)
                .AddProductIcon(LithiumData.LithiumId)
                .BuildAndAdd();
        }
    }
}
