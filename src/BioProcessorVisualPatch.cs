/*
 * Attaches a BioProcessorTinter component to the visual object of every bio processor machine by
 * adding a Harmony postfix to EntityMb's non-public instance Initialize method. Apply must be
 * called with a Harmony instance, and if reflection does not find Initialize, nothing is patched.
 */
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Entities;
using Mafi.Core.Factory.Machines;
using Mafi.Unity.Entities;
using Mafi.Unity;
using UnityEngine;

namespace RecipesPP
{
    public static class BioProcessorVisualPatch
    {
        public static void Apply(Harmony harmony)
        {
            var initMethod = typeof(EntityMb).GetMethod("Initialize", BindingFlags.NonPublic | BindingFlags.Instance);
            if (initMethod != null)
            {
                harmony.Patch(initMethod, postfix: new HarmonyMethod(typeof(BioProcessorVisualPatch).GetMethod(nameof(InitializePostfix))));
            }
        }

        public static void InitializePostfix(EntityMb __instance, IEntity entity)
        {
            if (entity == null || __instance == null)
                return;

            var machine = entity as Machine;
            if (machine == null)
                return;

            if (machine.Prototype.Id.Value != BioProcessorData.BioProcessorId.Value)
                return;

            var gameObject = __instance.gameObject;
            if (gameObject == null)
                return;
            
            // The existing-component check means a repeated Initialize on the same object still
            // leaves only one tinter.
            if (gameObject.GetComponent<BioProcessorTinter>() == null)
            {
                gameObject.AddComponent<BioProcessorTinter>();
            }
        }
    }
}
