/*
 * Registers one fluid product, liquified coal, and two machines built for it. The Liquifier takes
 * coal in on a loose port and puts liquid out on a pipe. The Liquid Coal Generator only takes
 * liquid in on a pipe and sits in the power sub-category.
 */
using Mafi;
using Mafi.Base;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace RecipesPP
{
    /// <summary>
    /// Liquified coal: the fluid product, the Liquifier that makes it and the Liquid Coal Generator
    /// that burns it for power.
    /// </summary>
    internal class LiquifiedCoalData : IModData
    {
        /// <summary>
        /// EntityViewComponentsPatch maps the Liquifier and generator id values to their tinter
        /// components. Renaming either id changes which views get tinted.
        /// </summary>
        public static readonly ProductProto.ID LiquifiedCoalId = new ProductProto.ID("Product_LiquifiedCoal");
        public static readonly MachineProto.ID LiquifierId = new MachineProto.ID("CoalLiquifier");
        public static readonly MachineProto.ID LiquidCoalGeneratorId = new MachineProto.ID("LiquidCoalGenerator");

        public void RegisterData(ProtoRegistrator registrator)
        {
            // Unlike the Bio Processor's products, the icon here is given as a path string, not as
            // a key constant from a patch class.
            registrator.PrototypesDb.Add(new FluidProductProto(
                LiquifiedCoalId,
                Proto.CreateStr(LiquifiedCoalId, ModTranslation.Get("Liquified Coal"),
                    ModTranslation.Get("Coal turned into a liquid fuel that flows through pipes.")),
                new ColorRgba(0x2B2B2B, 255),
                "RecipesPP/LiquifiedCoal.png"));

            // The machines sub-category for the Liquifier. The generator below uses the power
            // sub-category instead.
            Proto.ID machinesSub = BradelinCategoryHelper.GetSubCategory(registrator, BradelinCategoryHelper.MachinesSubId);
            // Coal enters on the loose port A and liquified coal leaves on the pipe port X. The
            // machine draws 400 kW.
            registrator.MachineProtoBuilder
                .Start(ModTranslation.Get("Liquifier"), LiquifierId, "name of a machine")
                .Description(ModTranslation.Get("Turns coal into liquified coal."), "short description of a machine")
                .SetCost(Costs.Build.CP2(60).Steel(40).Workers(6))
                .SetElectricityConsumption(400.Kw())
                .SetCategories(machinesSub)
                .SetLayout(
                    "A~>[3][3][3][3]>@X",
                    "   [3][3][3][3]   ")
                .SetPrefabPath("Assets/Base/Machines/Oil/Distillation.prefab")
                .BuildAndAdd();

            Proto.ID powerSub = BradelinCategoryHelper.GetSubCategory(registrator, BradelinCategoryHelper.PowerSubId);
            // No electricity consumption is set here. The only port is the pipe input A and there
            // is no output port. Its cost, layout and prefab match the Synt Generator's.
            registrator.MachineProtoBuilder
                .Start(ModTranslation.Get("Liquid Coal Generator"), LiquidCoalGeneratorId, "name of a machine")
                .Description(ModTranslation.Get("Burns liquified coal to generate electricity."), "short description of a machine")
                .SetCost(Costs.Build.CP2(50).Steel(30).Workers(4))
                .SetCategories(powerSub)
                .SetLayout(
                    "A@>[3][3][3][3]",
                    "   [3][3][3][3]")
                .SetPrefabPath("Assets/Base/Machines/PowerPlant/DieselGenerator.prefab")
                .BuildAndAdd();
        }
    }
}
