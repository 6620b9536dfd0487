/*
 * Adds two products and one machine to the protos database during mod registration. GMO seeds are
 * added as a loose product and pesticide as a fluid product, and the Bio Processor machine is
 * meant to make both. Both product icons use the icon keys held by GreenhouseBoostPatch, so the
 * key constants there and these registrations must stay in step. The machine's output ports match
 * the product kinds: X is a loose port for the seeds and Y a pipe port for the pesticide.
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
    /// Registers the two greenhouse consumables and the Bio Processor:
    ///   Product_GMO        — loose GMO seeds, fed to greenhouse port C
    ///   Product_Pesticide  — fluid pesticide, fed to greenhouse port D
    /// </summary>
    internal class BioProcessorData : IModData
    {
        /// <summary>
        /// Public so that other classes can find these protos by id. Changing a string value makes
        /// it a different proto, and every lookup by the old value then misses.
        /// </summary>
        public static readonly MachineProto.ID BioProcessorId = new MachineProto.ID("BioProcessor");
        public static readonly ProductProto.ID GmoProductId = new ProductProto.ID("Product_GMO");
        public static readonly ProductProto.ID PesticideProductId = new ProductProto.ID("Product_Pesticide");

        public void RegisterData(ProtoRegistrator registrator)
        {
            // Used for both product registrations, and passed to ProductCompat.CreateLooseGfx when
            // building the seeds' graphics.
            ProtosDb protosDb = registrator.PrototypesDb;

            // GMO travels on loose conveyors, so it is a loose product built like the lithium ones.
            protosDb.Add(new LooseProductProto(
                GmoProductId,
                Proto.CreateStr(GmoProductId, ModTranslation.Get("GMO Seeds"),
                    ModTranslation.Get("Genetically modified seeds. A greenhouse that uses them yields 18% more.")),
                isTradable: false,
                isVisibleToPlayer: true,
                gfx: (LooseProductProto.Gfx)ProductCompat.CreateLooseGfx(protosDb,
                    "Assets/Base/Transports/ConveyorLoose/PileSmooth.prefab",
                    "Assets/Base/Products/Loose/Quartz.mat",
                    useRoughPileMeshes: false, new ColorRgba(0x6DBE45, 255), null,
                    customIconPath: Option<string>.Create(GreenhouseBoostPatch.GMO_ICON_KEY))));

            // Pesticide arrives through a pipe, so it is a fluid.
            protosDb.Add(new FluidProductProto(
                PesticideProductId,
                Proto.CreateStr(PesticideProductId, ModTranslation.Get("Pesticide"),
                    ModTranslation.Get("Protects crops from pests. A greenhouse that uses it harvests 25% faster.")),
                new ColorRgba(0xB5C334, 255),
                GreenhouseBoostPatch.PEST_ICON_KEY));

            // This is the same machines sub-category that the Liquifier and the Lithium
            // Evaporation Pond use.
            Proto.ID machinesSub = BradelinCategoryHelper.GetSubCategory(registrator, BradelinCategoryHelper.MachinesSubId);
            // Inputs come in on the left: A on a '#' port and B on a pipe '@'. Outputs leave on
            // the right: X on a loose '~' port for the seeds and Y on a pipe for the pesticide.
            // The third row has no ports. The machine draws 300 kW.
            registrator.MachineProtoBuilder
                .Start(ModTranslation.Get("Bio Processor"), BioProcessorId, "name of a machine")
                .Description(ModTranslation.Get("Breeds GMO seeds and brews pesticide for greenhouses."), "short description of a machine")
                .SetCost(Costs.Build.CP2(60).Steel(40).Workers(6))
                .SetElectricityConsumption(300.Kw())
                .SetCategories(machinesSub)
                .SetLayout(
                    "A#>[3][3][3][3]>~X",
                    "B@>[3][3][3][3]>@Y",
                    "   [3][3][3][3]   ")
                .SetPrefabPath("Assets/Base/Machines/Food/FoodProcessor.prefab")
                .BuildAndAdd();
        }
    }
}
