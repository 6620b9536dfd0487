/*
 * Installs a postfix on ProtoPopup.SetSupportedTrucks that switches the popup's m_supportedTrucks
 * row to wrapping. Apply first checks the existing postfixes for the shared owner id. This means
 * repeated calls, or another copy that uses the same id, do not stack patches.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Unity.Ui.ProtoPopups;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace RecipesPP
{
    /// <summary>
    /// Lets the supported-trucks row of proto popups wrap onto further lines.
    /// </summary>
    internal static class SupportedTrucksWrapPatch
    {
        const string SharedId = "com.cylerio.supportedtruckswrap";

        /// <summary>
        /// Looked up in Apply. If the field is missing, Postfix reads null and returns.
        /// </summary>
        static FieldInfo s_field;

        public static void Apply()
        {
            try
            {
                var t = typeof(ProtoPopup);
                MethodInfo m = AccessTools.Method(t, "SetSupportedTrucks");
                if (m == null) return;

                Patches info = Harmony.GetPatchInfo(m);
                if (info?.Postfixes != null)
                {
                    foreach (Patch p in info.Postfixes)
                    {
                        if (p.owner == SharedId)
                            return;
                    }
                }

                s_field = AccessTools.Field(t, "m_supportedTrucks");
                var harmony = new Harmony(SharedId);
                harmony.Patch(m,
                    postfix: new HarmonyMethod(typeof(SupportedTrucksWrapPatch), nameof(Postfix)));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs after every SetSupportedTrucks call. Exceptions are swallowed so they never reach
        /// the popup code.
        /// </summary>
        public static void Postfix(object __instance)
        {
            try
            {
                var row = s_field?.GetValue(__instance) as Row;
                if (row == null)
                    return;

                row.Wrap(true);
            }
            catch (Exception)
            {
            }
        }
    }
}
