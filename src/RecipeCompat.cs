using System;
using System.Reflection;
using Mafi;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Mods;
using Mafi.Core.Prototypes;

namespace RecipesPP
{
    /// <summary>
    /// Mirrors <see cref="ProductCompat"/> for recipe registration. The
    /// fluent-builder API (Start/BuildAndAdd/BindTo) has shifted between
    /// builds, so this drives it via reflection.
    /// </summary>
    public static class RecipeCompat
    {
        private static bool s_init;
        private static bool s_isNew;        // via PrototypesRegistrator.RecipeProtoBuilder
        private static MethodInfo s_startNew;
        private static MethodInfo s_startOld;
        private static MethodInfo s_buildAndAdd;
        private static MethodInfo s_setDuration;
        private static MethodInfo s_bindTo;
        private static MethodInfo s_enablePartial;

        private static void Init()
        {
            if (s_init) return;

            Type t = typeof(RecipeProtoBuilder);

            // Start(): two very different shapes across builds.
            s_startNew = t.GetMethod("Start", new[] { typeof(RecipeProto.ID) });
            s_startOld = t.GetMethod("Start", new[] { typeof(string), typeof(RecipeProto.ID), typeof(MachineProto) });
            // The one-argument Start decides the API shape; every later branch keys off this flag.
            s_isNew = s_startNew != null;

            // The fluent State returned by Start(): the parameterless public
            // instance BuildAndAdd method.
            Type state = typeof(RecipeProtoBuilder.State);
            // Looked up on State for both shapes; a build lacking it leaves this null and Finish
            // then fails on Invoke.
            s_buildAndAdd = state.GetMethod("BuildAndAdd",
                BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);

            // Optional helper: lower the partial-execution threshold so a recipe
            // still executes when it lacks a byproduct. Missing on some builds,
            // in which case it is simply skipped.
            s_enablePartial = state.GetMethod("EnablePartialExecution", new[] { typeof(Percent) });

            // Only the newer shape needs BindTo; the older one sets duration on State before
            // BuildAndAdd.
            if (s_isNew)
            {
                // Line build: binding is (MachineProto, Duration, ...) with the
                // extra parameters optional. Locate BindTo on the type returned by
                // BuildAndAdd, then fill each extra parameter by type so a rename
                // of partialExecutionThreshold (now Percent?) cannot throw.
                foreach (MethodInfo m in s_buildAndAdd.ReturnType.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (m.Name != "BindTo") continue;
                    ParameterInfo[] ps = m.GetParameters();
                    // The first BindTo whose leading params are (MachineProto, Duration) is taken;
                    // if none match, s_bindTo stays null.
                    if (ps.Length >= 2 && ps[0].ParameterType == typeof(MachineProto) && ps[1].ParameterType == typeof(Duration))
                    {
                        s_bindTo = m;
                        break;
                    }
                }
            }
            else
            {
                s_setDuration = state.GetMethod("SetDuration", new[] { typeof(Duration) });
            }

            // Set last, so a failure earlier leaves the cache unset and Init runs again next time.
            s_init = true;
        }

        public static RecipeProtoBuilder.State Start(ProtoRegistrator registrator, RecipeProto.ID recipeId,
            string title, MachineProto machine)
        {
            Init();
            var builder = registrator.RecipeProtoBuilder;
            // The newer Start ignores title and machine here; the machine is supplied later in
            // Finish via BindTo.
            return (RecipeProtoBuilder.State)(s_isNew
                ? s_startNew.Invoke(builder, new object[] { recipeId })
                : s_startOld.Invoke(builder, new object[] { title, recipeId, machine }));
        }

        public static void Finish(RecipeProtoBuilder.State state, MachineProto machine, Duration duration,
            Percent? minPartialUtilization = null)
        {
            Init();
            if (s_isNew)
            {
                // The newer shape builds first and binds afterwards, on the object BuildAndAdd
                // returns, not on state.
                object built = s_buildAndAdd.Invoke(state, null);
                ParameterInfo[] ps = s_bindTo.GetParameters();
                var args = new object[ps.Length];
                args[0] = machine;
                args[1] = duration;
                // Remaining params are optional. Fill by declared type;
                // Nullable<Percent> takes our requested value.
                for (int i = 2; i < ps.Length; i++)
                {
                    Type pt = ps[i].ParameterType;
                    // Every extra int parameter gets 1, not the type's zero.
                    if (pt == typeof(int)) args[i] = 1;
                    else if (Nullable.GetUnderlyingType(pt) == typeof(Percent)) args[i] = minPartialUtilization;
                    else if (Nullable.GetUnderlyingType(pt) != null) args[i] = null;
                    else if (pt.IsValueType) args[i] = Activator.CreateInstance(pt);
                    else args[i] = null;
                }
                s_bindTo.Invoke(built, args);
            }
            else
            {
                // On the older shape the threshold is applied only if requested and the method
                // exists; otherwise it is silently dropped.
                if (minPartialUtilization.HasValue && s_enablePartial != null)
                    s_enablePartial.Invoke(state, new object[] { minPartialUtilization.Value });
                // Duration must be set before BuildAndAdd, which builds and registers the recipe.
                s_setDuration.Invoke(state, new object[] { duration });
                s_buildAndAdd.Invoke(state, null);
            }
        }
    }
}
