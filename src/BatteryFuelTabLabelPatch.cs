using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Library;

namespace RecipesPP {
    /// <summary>
    /// Renames the battery vehicle tab to read "Battery". It intercepts the tab
    /// title on TabContainer.AddTab and swaps it for a translated one. The tab is
    /// recognised by its icon, which is the charged battery's icon.
    /// </summary>
    public static class BatteryFuelTabLabelPatch {
        static string s_batteryIconPath;          // charged battery's icon asset path
        static LocStrFormatted s_label;           // translated "Battery" label
        static bool s_labelReady;

        public static void SetProtosDb(ProtosDb protosDb) {
            try {
                ProductProto p;
                // A missing proto leaves the icon path null, which turns the prefix into a no-op.
                if (protosDb != null && protosDb.TryGetProto(BatteryData.ChargedBatteryId, out p)) {
                    s_batteryIconPath = p.IconPath;
                }
            } catch (Exception) { }
        }

        public static void Apply(Harmony harmony) {
            try {
                var m = AccessTools.Method(typeof(TabContainer), "AddTab");
                if (m == null) {
                    return;
                }
                // Only a prefix is needed: it rewrites the title argument before AddTab uses it.
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(BatteryFuelTabLabelPatch)
                    .GetMethod(nameof(AddTabPrefix), BindingFlags.NonPublic | BindingFlags.Static)));
            } catch (Exception) {
            }
        }

        // The label is built lazily on first use.
        static void AddTabPrefix(ref LocStrFormatted title, string iconAssetPath) {
            // Until SetProtosDb has found the charged battery proto, every tab keeps its own
            // title.
            if (s_batteryIconPath == null || string.IsNullOrEmpty(iconAssetPath)) return;
            if (iconAssetPath != s_batteryIconPath) return; // not the battery tab
            // The translation is fetched once and cached, so later battery tabs reuse the same
            // label.
            if (!s_labelReady) {
                s_label = ModTranslation.Get("Battery").AsLoc();
                s_labelReady = true;
            }
            title = s_label;
        }
    }
}
