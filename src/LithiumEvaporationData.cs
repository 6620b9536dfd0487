using Mafi;
using Mafi.Base;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;
using Mafi.Core.Research;

namespace RecipesPP
{
    /// <summary>
    /// Registers the evaporation machine of the lithium brine pools and the Lithium Extraction
    /// research node that unlocks it.
    /// </summary>
    internal class LithiumEvaporationData : IModData
    {
        /// <summary>
        /// EvapoModelPatch finds the machine by this value and by substring, so no other id may
        /// contain it.
        /// </summary>
        public static readonly MachineProto.ID LithiumEvaporationId = new MachineProto.ID("LithiumEvaporationPond");
        public static readonly ResearchNodeProto.ID LithiumResearchId = new ResearchNodeProto.ID("RecipesPP_LithiumExtraction");

        public void RegisterData(ProtoRegistrator registrator)
        {
            Proto.ID machinesSub = BradelinCategoryHelper.GetSubCategory(registrator, BradelinCategoryHelper.MachinesSubId);

            // Brine comes in on the pipe port A; the raw lithium left behind goes out on the loose
            // port X.
            registrator.MachineProtoBuilder
                .Start(ModTranslation.Get("Lithium Evaporation Pond"), LithiumEvaporationId, "name of a machine")
                .Description(ModTranslation.Get("Evaporates lithium brine in shallow pools and collects the raw lithium left behind."), "short description of a machine")
                .SetCost(Costs.Build.CP2(40).Steel(20).Workers(4))
                .SetElectricityConsumption(60.Kw())
                .SetCategories(machinesSub)
                .SetLayout(
                    "A@>[2][2][2][2]>~X",
                    "   [2][2][2][2]   ",
                    "   [2][2][2][2]   ")
                .SetPrefabPath("Assets/Base/Machines/Water/EvaporationPond.prefab")
                .BuildAndAdd();

            // Battery Technology is the next node, so this one sits just left of it.
            registrator.ResearchNodeProtoBuilder
                .Start(ModTranslation.Get("Lithium Extraction"), LithiumResearchId, 30, "title of a research node in the research tree")
                .Description(ModTranslation.Get("Unlocks the Lithium Evaporation Pond, which recovers raw lithium from brine."), "description of a research node")
                .SetGridPosition(new Vector2i(128, -3))
                .AddMachineToUnlock(LithiumEvaporationId)
                .AddProductIcon(LithiumData.LithiumId)
                .BuildAndAdd();
        }
    }
}
