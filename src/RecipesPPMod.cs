/*
 * The mod's entry class. Registration first runs each data class in a fixed order, then gives the
 * filled protos database to the patches that read it, and then installs every patch.
 * Initialisation resets BatteryStationOutputPatch and ties the greenhouse save logic to the
 * session's name and save event.
 */
using System.IO;
using HarmonyLib;
using Mafi.Core;
using Mafi.Core.Mods;

namespace RecipesPP
{
    /// <summary>
    /// The mod's class: the game creates it, calls its registration once and its initialisation for
    /// each game started or loaded.
    /// </summary>
    public class RecipesPPMod : IMod
    {
        /// <summary>
        /// The Harmony owner id under which every patch from this mod is grouped.
        /// </summary>
        public const string HARMONY_ID = "RecipesPP";

        public void RegisterPrototypes(ProtoRegistrator registrator)
        {
            // Each data class looks up with GetOrThrow what the ones before it registered.
            IModData[] data = {
                new LithiumData(), new LithiumEvaporationData(), new BatteryData(), new BatteryVehiclesData(), new BioProcessorData(),
                new SyntheticDieselData(), new LiquifiedCoalData(), new ScrapperData(), new WaterElectrolysisData(), new ContractsData(),
            };
            foreach (IModData modData in data)
            {
                modData.RegisterData(registrator);
            }
            // These calls come after all data classes have run, so the database they receive
            // already holds every proto this mod adds.
            GreenhouseBoostPatch.PatchGreenhousePorts(registrator.PrototypesDb);
            BatteryFuelTabLabelPatch.SetProtosDb(registrator.PrototypesDb);
            BatteryStationOutputPatch.SetProtosDb(registrator.PrototypesDb);
            SettlementFoodReconcilePatch.SetProtosDb(registrator.PrototypesDb);

            var harmony = new Harmony(HARMONY_ID);
            // Passes the folder that contains the mod's DLL, taken from the assembly's location.
            BatteryModelPatch.Apply(harmony, Path.GetDirectoryName(typeof(RecipesPPMod).Assembly.Location));
            BatteryFuelTabLabelPatch.Apply(harmony);
            BatteryPlantComputingPatch.Apply(harmony);
            BatteryStationOutputPatch.Apply(harmony);
            BioProcessorVisualPatch.Apply(harmony);
            EvapoModelPatch.Apply(harmony);
            GreenhouseBoostPatch.Apply(harmony);
            SettlementFoodReconcilePatch.Apply(harmony);
            // This is the only patch that is applied without the Harmony instance.
            SupportedTrucksWrapPatch.Apply();
            VehicleGroupVisibilityPatch.Apply(harmony);
            EntityViewComponentsPatch.Apply(harmony);
        }

        public void Initialize(GameSession session)
        {
            // Runs on every initialisation, unlike SetProtosDb, which runs only once, during
            // registration.
            BatteryStationOutputPatch.Clear();
            GreenhouseBoostPatch.SetSaveName(session.GameName);
            // SaveNow runs each time this session raises GameSaved.
            session.GameSaved += GreenhouseBoostPatch.SaveNow;
        }
    }
}
