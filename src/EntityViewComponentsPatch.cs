using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Entities;
using Mafi.Unity.Entities;

namespace RecipesPP
{
    /// <summary>
    /// Attaches the tinters and the heavy tanker scaler to the views of their entities: a postfix on
    /// EntityMb.Initialize adds the component that the entity's proto id maps to.
    /// </summary>
    public static class EntityViewComponentsPatch
    {
        static readonly Dictionary<string, Type> s_componentByProtoId = new Dictionary<string, Type>
        {
            { LiquifiedCoalData.LiquifierId.Value, typeof(LiquifierTinter) },
            { LiquifiedCoalData.LiquidCoalGeneratorId.Value, typeof(LiquidCoalGeneratorTinter) },
            { SyntheticDieselData.SyntGeneratorId.Value, typeof(SyntGeneratorTinter) },
            { SyntheticDieselData.SyntStationId.Value, typeof(SyntStationTinter) },
            { SyntheticDieselData.HeavyTankerSyntheticId.Value, typeof(HeavyTankerSScaler) },
        };

        public static void Apply(Harmony harmony)
        {
            var initMethod = typeof(EntityMb).GetMethod("Initialize", BindingFlags.NonPublic | BindingFlags.Instance);
            if (initMethod != null)
            {
                harmony.Patch(initMethod, postfix: new HarmonyMethod(typeof(EntityViewComponentsPatch).GetMethod(nameof(InitializePostfix))));
            }
        }

        public static void InitializePostfix(EntityMb __instance, IEntity entity)
        {
            if (entity?.Prototype == null || __instance == null)
                return;
            if (!s_componentByProtoId.TryGetValue(entity.Prototype.Id.Value, out Type componentType))
                return;
            // One component a view, even if Initialize runs again on the same object.
            if (__instance.gameObject.GetComponent(componentType) == null)
                __instance.gameObject.AddComponent(componentType);
        }
    }
}
