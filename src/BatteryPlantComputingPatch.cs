using System;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;

namespace RecipesPP {
    /// <summary>
    /// Makes the Battery Plant require no computing while its last recipe in
    /// progress is the battery charging recipe.
    /// </summary>
    public static class BatteryPlantComputingPatch {
        public static void Apply(Harmony harmony) {
            try {
                var iface = AccessTools.TypeByName("Mafi.Core.Factory.ComputingPower.IComputingConsumingEntity");
                if (iface == null) {
                    return;
                }
                // Resolve the interface member to its concrete implementation and patch that
                // directly - patching the interface declaration does not reach the class's code.
                var map = typeof(Machine).GetInterfaceMap(iface);
                MethodInfo target = null;
                for (int i = 0; i < map.InterfaceMethods.Length; i++) {
                    if (map.InterfaceMethods[i].Name == "get_ComputingRequired") { target = map.TargetMethods[i]; break; }
                }
                if (target != null) {
                    harmony.Patch(target, postfix: new HarmonyMethod(typeof(BatteryPlantComputingPatch)
                        .GetMethod(nameof(ComputingRequiredPostfix), BindingFlags.NonPublic | BindingFlags.Static)));
                }
            } catch (Exception) {
            }
        }

        static void ComputingRequiredPostfix(Machine __instance, ref Computing __result) {
            try {
                // Every machine runs through this postfix, so all prototypes except the Battery
                // Plant are left with the game's value.
                if (__instance.Prototype.Id != BatteryData.BatteryPlantId) return;
                var recipe = __instance.LastRecipeInProgress;
                // Only the last recipe in progress is checked: while it is the charging recipe the
                // plant needs zero computing, and any other recipe keeps the original requirement.
                if (recipe.HasValue && recipe.Value.Id == BatteryData.BatteryChargeRecipeId) __result = Computing.Zero;
            } catch (Exception) { }
        }
    }
}
