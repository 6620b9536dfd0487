using Mafi;
using Mafi.Base;
using Mafi.Core.Entities;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Research;
using Mafi.Core.Vehicles;
using HarmonyLib;

namespace RecipesPP;

/// <summary>
/// Keeps our vehicle groups from becoming unlocked: a Harmony prefix forces any
/// unlock request for our vehicle group protos to stay locked.
/// </summary>
public static class VehicleGroupVisibilityPatch
{
    private static string s_syntGroupId;
    private static string s_batteryGroupId;

    /// <summary>
    /// Takes the synthetic and battery groups' ids and patches the proto lock-state setter with
    /// SetUnlockedStatePrefix.
    /// </summary>
    public static void Apply(Harmony harmony)
    {
        s_syntGroupId = SyntheticDieselData.SyntGroupId.Value;
        s_batteryGroupId = BatteryVehiclesData.BatteryGroupId.Value;
        harmony.Patch(AccessTools.Method(typeof(Proto), nameof(Proto.SetUnlockedState)),
            prefix: new HarmonyMethod(typeof(VehicleGroupVisibilityPatch), nameof(SetUnlockedStatePrefix)));
    }

    /// <summary>
    /// Prefix for the proto lock-state setter: any unlock request for our vehicle
    /// group protos gets isUnlocked=false forced.
    /// </summary>
    private static void SetUnlockedStatePrefix(Proto __instance, ref bool isUnlocked)
    {
        // Lock requests pass through untouched; only unlocks are rewritten.
        if (!isUnlocked)
            return;

        string protoId = __instance.Id.Value;
        // Both IDs are compared as strings; while they are still null, no real proto ID matches
        // them and nothing is forced.
        if (protoId == s_syntGroupId || protoId == s_batteryGroupId)
            isUnlocked = false;
    }
}
