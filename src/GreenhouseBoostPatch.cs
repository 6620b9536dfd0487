/*
 * Adds two per-greenhouse boosts to farms through Harmony patches: GMO seeds raise crop yield by
 * 18% and pesticide advances crop growth by one extra day every four days. Each greenhouse gets
 * two extra input ports, C and D. A receive prefix fills a buffer per boost from those ports,
 * capped by a slider step, and the new-day postfix drains each enabled buffer by a tenth of a unit
 * per day. The harvest and estimate postfixes read the same toggle and buffer dictionaries, which
 * are keyed by farm id and saved to and loaded from a per-save text file. PatchGreenhousePorts
 * must run before the port patches can act, because it sets the two product fields they check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mafi;
using Mafi.Collections.ImmutableCollections;
using Mafi.Core;
using Mafi.Core.Buildings.Farms;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Ports;
using Mafi.Core.Ports.Io;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Localization;
using Mafi.Unity.Ui.Inspectors;
using Mafi.Unity.Ui.Library.Inspectors;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;

namespace RecipesPP {
    // Greenhouse boost: two per-greenhouse consumable buffers (GMO seeds → +18% crop yield, pesticide → +25% harvest speed).
    // Each greenhouse gets two extra input ports: port 'C' = GMO seeds, port 'D' = pesticide.
    // Harvest speed boost: crops advance 25% faster while pesticide is in the buffer
    public static class GreenhouseBoostPatch {
        /// <summary>
        /// Asset keys shared by the toggle buttons and the slider icons in the inspector.
        /// </summary>
        public const string GMO_ICON_KEY = "RecipesPP/GMO.png";
        public const string PEST_ICON_KEY = "RecipesPP/Pesticide.png";

        /// <summary>
        /// Null until PatchGreenhousePorts resolves them; while null, the receive and port-product
        /// patches reject or ignore ports C and D.
        /// </summary>
        public static ProductProto s_gmoProduct;
        public static ProductProto s_pestProduct;

        /// <summary>
        /// Full buffer size; the effective cap is this value scaled by the slider step out of 14.
        /// </summary>
        private const int GMO_BUFFER_MAX = 40;
        private const int PEST_BUFFER_MAX = 40;

        // Flag set by HarvestCropPrefix, read by CropHarvestPostfix (the prefix records whether the greenhouse
        // has GMO ready and the postfix applies the bonus to the returned quantity)
        private static bool s_applyGmoYieldBonus;

        // Folder holding the per-save settings file
        private static string s_configDir;

        /// <summary>
        /// Every dictionary here is keyed by the farm's Id.Value, and a missing key reads as false,
        /// 0 or zero via TryGetValue, so greenhouses never touched by the player need no entry.
        /// </summary>
        private static readonly Dictionary<int, bool> s_gmoStates = new Dictionary<int, bool>();
        private static readonly Dictionary<int, bool> s_pestStates = new Dictionary<int, bool>();
        /// <summary>
        /// Whole units held per greenhouse, filled by ReceivePrefix and drained by OnNewDayPostfix.
        /// </summary>
        private static readonly Dictionary<int, int> s_gmoBuffer = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> s_pestBuffer = new Dictionary<int, int>();
        /// <summary>
        /// Slider step per greenhouse from 0 to 14; step 0 or a missing entry means a cap of 0, so
        /// nothing is accepted.
        /// </summary>
        private static readonly Dictionary<int, int> s_gmoSliderStep = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> s_pestSliderStep = new Dictionary<int, int>();
        /// <summary>
        /// Per-greenhouse fractional GMO consumption carried between days, so the tenth-per-day
        /// rate becomes one whole unit every ten days.
        /// </summary>
        private static readonly Dictionary<int, Fix32> s_gmoPartialAccum = new Dictionary<int, Fix32>();
        // Per-greenhouse accumulator for pesticide consumption
        private static readonly Dictionary<int, Fix32> s_pestPartialAccum = new Dictionary<int, Fix32>();
        // Per-greenhouse accumulator for gradual pesticide speed (25% per game-day)
        private static readonly Dictionary<int, Fix32> s_pestSpeedAccum = new Dictionary<int, Fix32>();

        /// <summary>
        /// Apply Harmony patches for greenhouse boost features.
        /// </summary>
        public static void Apply(Harmony harmony) {
            // Constructor patch: add GMO toggle button to FarmInspector (top-right corner)
            ConstructorInfo farmInspectorConstructor = typeof(FarmInspector).GetConstructors(BindingFlags.Public | BindingFlags.Instance)[0];
            // Only the first public constructor is patched, so the postfix runs once for each
            // inspector instance built.
            if (farmInspectorConstructor != null) {
                harmony.Patch(farmInspectorConstructor,
                    postfix: new HarmonyMethod(typeof(GreenhouseBoostPatch), nameof(CtorPostfix)));
            }
            // IEntityWithPorts.ReceiveAsMuchAsFromPort prefix: re-route port 'C' GMO input
            InterfaceMapping farmInterfaceMap = typeof(Farm).GetInterfaceMap(typeof(IEntityWithPorts));
            // The interface map is used because Farm may implement ReceiveAsMuchAsFromPort
            // explicitly, and then a plain GetMethod by that name would not find it.
            MethodInfo receiveMethod = null;
            for (int i = 0; i < farmInterfaceMap.InterfaceMethods.Length; i++) {
                if (farmInterfaceMap.InterfaceMethods[i].Name == "ReceiveAsMuchAsFromPort") {
                    receiveMethod = farmInterfaceMap.TargetMethods[i];
                    break;
                }
            }
            if (receiveMethod != null) {
                harmony.Patch(receiveMethod,
                    prefix: new HarmonyMethod(typeof(GreenhouseBoostPatch), nameof(ReceivePrefix)));
            }
            // onNewDay postfix: per-game-day buffer consumption and pesticide growth boost
            MethodInfo onNewDayMethod = typeof(Farm).GetMethod("onNewDay", BindingFlags.NonPublic | BindingFlags.Instance);
            // Each patch below is applied only if its target is found, so a missing member
            // silently disables just that feature.
            if (onNewDayMethod != null) {
                harmony.Patch(onNewDayMethod,
                    postfix: new HarmonyMethod(typeof(GreenhouseBoostPatch), nameof(OnNewDayPostfix)));
            }
            // harvestCropNow prefix: record active greenhouse state so CropHarvestPostfix knows whether to boost the harvest
            MethodInfo harvestNowMethod = typeof(Farm).GetMethod("harvestCropNow", BindingFlags.NonPublic | BindingFlags.Instance);
            // This prefix only sets a static flag; the bonus itself is applied by the Crop.Harvest
            // postfix patched next.
            if (harvestNowMethod != null) {
                harmony.Patch(harvestNowMethod,
                    prefix: new HarmonyMethod(typeof(GreenhouseBoostPatch), nameof(HarvestCropPrefix)));
            }
            // Crop.Harvest postfix: apply the GMO yield bonus to the harvested quantity
            MethodInfo cropHarvestMethod = typeof(Crop).GetMethod("Harvest", BindingFlags.Public | BindingFlags.Instance);
            if (cropHarvestMethod != null) {
                harmony.Patch(cropHarvestMethod,
                    postfix: new HarmonyMethod(typeof(GreenhouseBoostPatch), nameof(CropHarvestPostfix)));
            }
            // GetCurrentYieldEstimate postfix: add GMO yield bonus so the round bar shows correct +X%
            MethodInfo estimateMethod = typeof(Farm).GetMethod("GetCurrentYieldEstimate", BindingFlags.Public | BindingFlags.Instance);
            if (estimateMethod != null) {
                harmony.Patch(estimateMethod,
                    postfix: new HarmonyMethod(typeof(GreenhouseBoostPatch), nameof(YieldEstimatePostfix)));
            }
            // Fallback postfix: also boost the cached yield display (m_avgYieldPerYear)
            MethodInfo recomputeMethod = typeof(Farm).GetMethod("recomputeYieldEstimates", BindingFlags.NonPublic | BindingFlags.Instance);
            // This patch adjusts the cached per-year yield array, while the estimate patch above
            // adjusts a returned value.
            if (recomputeMethod != null) {
                harmony.Patch(recomputeMethod,
                    postfix: new HarmonyMethod(typeof(GreenhouseBoostPatch), nameof(RecomputeYieldPostfix)));
            }
            // FarmPortProductResolver.getOutputPortProduct prefix: return the buffer product for ports C and D
            Type resolverType = RecipesReflection.GetTypeOrWarn("Mafi.Core.Buildings.Farms.FarmPortProductResolver, Mafi.Core", "Recipes++ greenhouse boost (port resolver)");
            // The resolver type is looked up by assembly-qualified name through a helper that
            // takes a label for its warning.
            if (resolverType != null) {
                MethodInfo getOutputMethod = resolverType.GetMethod("getOutputPortProduct", BindingFlags.NonPublic | BindingFlags.Instance);
                if (getOutputMethod != null) {
                    harmony.Patch(getOutputMethod,
                        prefix: new HarmonyMethod(typeof(GreenhouseBoostPatch), nameof(GetOutputPrefix)));
                }
            }
        }

        /// <summary>
        /// The inspector is reused for different farms, so every callback reads
        /// farmInspector.Entity when it runs instead of capturing a farm, and the UI always
        /// reflects the farm currently shown.
        /// </summary>
        private static void CtorPostfix(FarmInspector __instance) {
            BaseInspector<Farm> farmInspector = __instance;

            // GMO toggle button
            ButtonIconText gmoButton = new ButtonIconText(GMO_ICON_KEY, new LocStrFormatted(ModTranslation.Get("GMO"))).Toggleable(true).Tooltip(new LocStrFormatted(ModTranslation.Get("When enabled, this greenhouse consumes GMO seeds to increase crop yield by 18%.")), true, false, false)
                .OnClick(delegate() {
                    // Toggling flips the stored flag; a greenhouse with no entry starts as off, so
                    // the first click turns it on.
                    var farm = farmInspector.Entity;
                    if (farm == null) { return; }
                    int id = farm.Id.Value;
                    bool value; s_gmoStates.TryGetValue(id, out value);
                    s_gmoStates[id] = !value;
                }, false)
                .ObserveSelected(() => {
                    var farm = farmInspector.Entity;
                    if (farm == null) { return false; }
                    bool value; s_gmoStates.TryGetValue(farm.Id.Value, out value); return value;
                });
            // Hidden by default, then shown only while the inspected farm is a greenhouse.
            gmoButton.Visible(false);
            gmoButton.ObserveVisible(farmInspector.TopRightButtons, () => {
                var farm = farmInspector.Entity;
                return farm != null && farm.Prototype.IsGreenhouse;
            });
            farmInspector.TopRightButtons.Add(gmoButton);

            // Pesticide toggle button
            ButtonIconText pestButton = new ButtonIconText(PEST_ICON_KEY, new LocStrFormatted(ModTranslation.Get("Pesticide"))).Toggleable(true).Tooltip(new LocStrFormatted(ModTranslation.Get("When enabled, this greenhouse consumes pesticide to increase harvesting speed by 25%.")), true, false, false)
                .OnClick(delegate() {
                    var farm = farmInspector.Entity;
                    if (farm == null) { return; }
                    int id = farm.Id.Value;
                    bool value; s_pestStates.TryGetValue(id, out value);
                    s_pestStates[id] = !value;
                }, false)
                .ObserveSelected(() => {
                    var farm = farmInspector.Entity;
                    if (farm == null) { return false; }
                    bool value; s_pestStates.TryGetValue(farm.Id.Value, out value); return value;
                });
            pestButton.Visible(false);
            pestButton.ObserveVisible(farmInspector.TopRightButtons, () => {
                var farm = farmInspector.Entity;
                return farm != null && farm.Prototype.IsGreenhouse;
            });
            farmInspector.TopRightButtons.Add(pestButton);

            // GMO buffer with capacity slider
            BufferWithSlider gmoBufferUi = new BufferWithSlider(updateBufferContentsWhenChanged: false, displayCaption: false);
            gmoBufferUi.ProductName(new LocStrFormatted(ModTranslation.Get("Stored GMO")), null);
            // Moving the slider stores the step for the current farm; ReceivePrefix reads it on
            // the next delivery to compute that greenhouse's cap.
            BufferSlider gmoSlider = gmoBufferUi.AddFertilityTargetSlider().ProductIcon(GMO_ICON_KEY)
                .OnValueChanged((int newStep) => {
                    var farm = farmInspector.Entity;
                    if (farm != null) s_gmoSliderStep[farm.Id.Value] = newStep;
                });

            // Pesticide buffer with capacity slider
            BufferWithSlider pestBufferUi = new BufferWithSlider(updateBufferContentsWhenChanged: false, displayCaption: false);
            pestBufferUi.ProductName(new LocStrFormatted(ModTranslation.Get("Stored Pesticide")), null);
            BufferSlider pestSlider = pestBufferUi.AddFertilityTargetSlider().ProductIcon(PEST_ICON_KEY)
                .OnValueChanged((int newStep) => {
                    var farm = farmInspector.Entity;
                    if (farm != null) s_pestSliderStep[farm.Id.Value] = newStep;
                });

            // Row container — two BufferWithSlider columns side by side
            Row buffersRow = new Row();
            // Each buffer column takes half of the row's width.
            buffersRow.AlignItemsStretch();
            gmoBufferUi.FlexBasis(Percent.Fifty);
            pestBufferUi.FlexBasis(Percent.Fifty);
            buffersRow.Add(gmoBufferUi);
            buffersRow.Add(pestBufferUi);

            // Shared panel added to the inspector, visible only for greenhouses.
            Panel buffersPanel = farmInspector.AddPanel(buffersRow);
            // The panel starts hidden and becomes visible only for greenhouses, like the toggle
            // buttons.
            buffersPanel.Visible(false);
            buffersPanel.ObserveVisible(farmInspector.MainBody, () => {
                var farm = farmInspector.Entity;
                return farm != null && farm.Prototype.IsGreenhouse;
            });

            // Buffer contents are polled from the dictionaries and pushed to both bars, each drawn
            // against the fixed 40-unit maximum rather than the slider cap.
            buffersPanel.Observe<int>(() => {
                var farm = farmInspector.Entity;
                if (farm == null) return 0;
                int val; s_gmoBuffer.TryGetValue(farm.Id.Value, out val); return val;
            }).Observe<int>(() => {
                var farm = farmInspector.Entity;
                if (farm == null) return 0;
                int val; s_pestBuffer.TryGetValue(farm.Id.Value, out val); return val;
            }).Do(delegate(int gmoQty, int pestQty) {
                gmoBufferUi.Values(gmoQty, GMO_BUFFER_MAX);
                pestBufferUi.Values(pestQty, PEST_BUFFER_MAX);
            });

            // Sync slider step from state — greenhouses without a stored step show 0
            buffersPanel.Observe<int>(() => {
                var farm = farmInspector.Entity;
                if (farm == null) return 0;
                int val; s_gmoSliderStep.TryGetValue(farm.Id.Value, out val); return val;
            }).Observe<int>(() => {
                var farm = farmInspector.Entity;
                if (farm == null) return 0;
                int val; s_pestSliderStep.TryGetValue(farm.Id.Value, out val); return val;
            }).Do(delegate(int gmoStep, int pestStep) {
                // Pushing the stored step back into each slider keeps it in step with the farm
                // being viewed when the inspector switches entities.
                gmoSlider.Value(gmoStep, new Quantity(GMO_BUFFER_MAX));
                pestSlider.Value(pestStep, new Quantity(PEST_BUFFER_MAX));
            });
        }

        /// <summary>
        /// Returning false skips the game's own receive logic; __result is the quantity left over
        /// and handed back to the source, so returning the full amount means nothing was taken.
        /// </summary>
        private static bool ReceivePrefix(Farm __instance, ProductQuantity pq, IoPortToken sourcePort, ref Quantity __result) {
            if (!__instance.Prototype.IsGreenhouse) {
                return true;
            }
            // Port C accepts only the GMO product; any other product, or GMO before it has been
            // resolved, is handed back whole.
            if (sourcePort.Name == 'C') {
                if (s_gmoProduct == null || pq.Product != s_gmoProduct) {
                    __result = pq.Quantity;
                    return false;
                }
                int id = __instance.Id.Value;
                s_gmoBuffer.TryGetValue(id, out int current);
                // Per-greenhouse step cap: scales the buffer maximum by the chosen slider step (out of 14)
                s_gmoSliderStep.TryGetValue(id, out int gmoStep);
                // Integer division floors the cap: step 14 gives 40, step 7 gives 20, step 1 gives
                // 40*1/14 = 2. With cap 20, 15 stored and 10 offered, headroom is 5, so 5 are
                // taken and 5 returned.
                int cap = GMO_BUFFER_MAX * gmoStep / 14;
                // Clamping at zero keeps headroom non-negative when the slider is lowered below
                // the amount already stored.
                int headroom = Math.Max(0, cap - current);
                int accepted = Math.Min(pq.Quantity.Value, headroom);
                s_gmoBuffer[id] = current + accepted;
                __result = new Quantity(pq.Quantity.Value - accepted);
                return false;
            }
            // Port D mirrors port C, using the pesticide product, buffer and slider step.
            if (sourcePort.Name == 'D') {
                if (s_pestProduct == null || pq.Product != s_pestProduct) {
                    __result = pq.Quantity;
                    return false;
                }
                int id = __instance.Id.Value;
                s_pestBuffer.TryGetValue(id, out int current);
                s_pestSliderStep.TryGetValue(id, out int pestStep);
                int cap = PEST_BUFFER_MAX * pestStep / 14;
                int headroom = Math.Max(0, cap - current);
                int accepted = Math.Min(pq.Quantity.Value, headroom);
                s_pestBuffer[id] = current + accepted;
                __result = new Quantity(pq.Quantity.Value - accepted);
                return false;
            }
            // Ports other than C and D fall through to the game's normal handling.
            return true;
        }

        /// <summary>
        /// For greenhouse ports C and D this returns the single product each port carries, so the
        /// port reports GMO or pesticide; every other case runs the original resolver.
        /// </summary>
        private static bool GetOutputPrefix(FarmProto proto, char portName, ref ImmutableArray<ProductProto> __result) {
            if (!proto.IsGreenhouse) {
                return true;
            }
            if (portName == 'C' && s_gmoProduct != null) {
                __result = ImmutableArray.Create(s_gmoProduct);
                return false;
            }
            if (portName == 'D' && s_pestProduct != null) {
                __result = ImmutableArray.Create(s_pestProduct);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs after each game day for every farm; non-greenhouses are left alone.
        /// </summary>
        private static void OnNewDayPostfix(Farm __instance) {
            if (!__instance.Prototype.IsGreenhouse) {
                return;
            }
            int id = __instance.Id.Value;
            // GMO consumption: a tenth of a unit per day, taken from the buffer in whole units
            bool gmoOn; s_gmoStates.TryGetValue(id, out gmoOn);
            if (gmoOn) {
                int gmoQty; s_gmoBuffer.TryGetValue(id, out gmoQty);
                if (gmoQty > 0) {
                    // The accumulator gains 0.1 each day only while the toggle is on and the
                    // buffer is non-empty; after ten such days it reaches 1.0, one unit is removed
                    // and the accumulator drops back to 0.
                    s_gmoPartialAccum.TryGetValue(id, out Fix32 partialAccum); partialAccum = partialAccum + Fix32.FromFraction(1, 10);
                    // The floored amount is clamped to the buffer so it can never go negative.
                    int daily = partialAccum.ToIntFloored(); daily = Math.Min(daily, gmoQty);
                    s_gmoBuffer[id] = gmoQty - daily;
                    s_gmoPartialAccum[id] = partialAccum - Fix32.FromInt(daily);
                }
            }
            // Pesticide consumption and speed boost
            bool pestOn; s_pestStates.TryGetValue(id, out pestOn);
            // Pesticide consumption works like GMO consumption above, and the speed boost is
            // applied only on days when the buffer is non-empty.
            if (pestOn) {
                int pestQty; s_pestBuffer.TryGetValue(id, out pestQty);
                if (pestQty > 0) {
                    s_pestPartialAccum.TryGetValue(id, out Fix32 partialAccum); partialAccum = partialAccum + Fix32.FromFraction(1, 10);
                    int daily = partialAccum.ToIntFloored(); daily = Math.Min(daily, pestQty);
                    s_pestBuffer[id] = pestQty - daily;
                    s_pestPartialAccum[id] = partialAccum - Fix32.FromInt(daily);
                    // Apply the speed boost: grow the active crop one extra day every 4 game days (25%).
                    // Skipped when the crop has at most one day remaining.
                    if (__instance.CurrentCrop.HasValue) {
                        Crop crop = __instance.CurrentCrop.Value;
                        // Crops that are not started or have at most one day left get no extra
                        // growth day and do not advance the speed accumulator.
                        if (crop.DaysRemaining > 1 && crop.IsStarted) {
                            s_pestSpeedAccum.TryGetValue(id, out Fix32 speedAccum);
                            // Adding 0.25 per eligible day reaches 1.0 on the fourth day, which
                            // records one extra growth day using the farm's current fertility and
                            // subtracts 1, so the cycle repeats every four eligible days.
                            speedAccum = speedAccum + Fix32.FromFraction(25, 100);
                            if (speedAccum >= Fix32.One) {
                                speedAccum = speedAccum - Fix32.One;
                                crop.RecordGrowthDay(__instance.Fertility);
                            }
                            s_pestSpeedAccum[id] = speedAccum;
                        }
                    }
                }
            }
        }

        // ---- Yield-bonus postfixes ------------------------------------

        // Record whether this greenhouse has GMO ready; the harvest quantity is multiplied by +18% in
        // CropHarvestPostfix (after Crop.Harvest returns).
        private static void HarvestCropPrefix(Farm __instance) {
            // The flag is cleared first so a previous farm's state never carries over into this
            // harvest.
            s_applyGmoYieldBonus = false;
            if (!__instance.Prototype.IsGreenhouse) {
                return;
            }
            int id = __instance.Id.Value;
            bool gmoOn; s_gmoStates.TryGetValue(id, out gmoOn);
            if (!gmoOn) {
                return;
            }
            // The bonus needs only a non-empty buffer; harvesting consumes no GMO, which is
            // drained solely by the daily postfix.
            int gmoQty; s_gmoBuffer.TryGetValue(id, out gmoQty);
            if (gmoQty > 0) {
                s_applyGmoYieldBonus = true;
            }
        }

        // Boost the ProductQuantity returned by Crop.Harvest when the prefix flagged the greenhouse.
        private static void CropHarvestPostfix(ref ProductQuantity __result) {
            // Any Crop.Harvest result while the flag is set gets 18% added; for example, 100
            // harvested becomes 118.
            if (s_applyGmoYieldBonus && __result.IsNotEmpty) {
                Quantity bonus = __result.Quantity.ScaledBy(18.Percent());
                __result = __result.Product.WithQuantity(__result.Quantity + bonus);
            }
            // Cleared after every call so later Crop.Harvest calls get no bonus unless the prefix
            // sets the flag again.
            s_applyGmoYieldBonus = false;
        }

        // Yield bonus for the displayed estimate (reads live state).
        private static void YieldEstimatePostfix(Farm __instance, ref ProductQuantity __result) {
            // Applies the same 18% rule as the harvest to the returned estimate, based on the live
            // toggle and buffer at the time of the call.
            if (!__instance.Prototype.IsGreenhouse || __result.IsEmpty) {
                return;
            }
            int id = __instance.Id.Value;
            bool gmoOn; s_gmoStates.TryGetValue(id, out gmoOn);
            if (!gmoOn) {
                return;
            }
            int qty; s_gmoBuffer.TryGetValue(id, out qty);
            if (qty > 0) {
                Quantity bonus = __result.Quantity.ScaledBy(18.Percent());
                __result = __result.Product.WithQuantity(__result.Quantity + bonus);
            }
        }

        // Fallback: also boost the cached value in recomputeYieldEstimates (m_avgYieldPerYear)
        private static void RecomputeYieldPostfix(Farm __instance) {
            if (!__instance.Prototype.IsGreenhouse) {
                return;
            }
            int id = __instance.Id.Value;
            bool gmoOn; s_gmoStates.TryGetValue(id, out gmoOn);
            if (!gmoOn) {
                return;
            }
            int qty; s_gmoBuffer.TryGetValue(id, out qty);
            if (qty <= 0) {
                return;
            }
            // The field is looked up on every call; if it is absent, the cached estimates are left
            // unboosted.
            FieldInfo avgYieldField = typeof(Farm).GetField("m_avgYieldPerYear", BindingFlags.NonPublic | BindingFlags.Instance);
            if (avgYieldField == null) {
                return;
            }
            // Entries are replaced inside the array object held by the farm, so the boosted values
            // become the cached ones; empty entries are skipped.
            ProductQuantity[] estimates = (ProductQuantity[])avgYieldField.GetValue(__instance);
            for (int i = 0; i < estimates.Length; i++) {
                if (estimates[i].IsNotEmpty) {
                    Quantity bonus = estimates[i].Quantity.ScaledBy(18.Percent());
                    estimates[i] = estimates[i].Product.WithQuantity(estimates[i].Quantity + bonus);
                }
            }
        }


        // ==================================================================
        // Greenhouse port injection
        // ==================================================================

        public static void PatchGreenhousePorts(ProtosDb protosDb) {
            // Discover the ProductProto objects for GMO and Pesticide
            s_gmoProduct = protosDb.GetOrThrow<ProductProto>(BioProcessorData.GmoProductId);
            // GetOrThrow throws if either product is not registered, so this must run after the
            // products exist.
            s_pestProduct = protosDb.GetOrThrow<ProductProto>(BioProcessorData.PesticideProductId);
            // Discover the port shape prototypes used for the GMO and pesticide ports
            IoPortShapeProto gmoPortShape = null;
            IoPortShapeProto pestPortShape = null;
            // Each port shape is chosen by its layout character; if several match, the last one
            // found wins.
            foreach (IoPortShapeProto item in protosDb.All<IoPortShapeProto>()) {
                if (item.LayoutChar == '~') {
                    gmoPortShape = item;
                }
                if (item.LayoutChar == '@') {
                    pestPortShape = item;
                }
            }
            // Without both shapes no ports are added, but the two product fields stay set.
            if (gmoPortShape == null || pestPortShape == null) {
                return;
            }
            // The layout and input-port arrays are readonly fields, so they are replaced through reflection.
            FieldInfo layoutPortsField = typeof(EntityLayout).GetField("Ports", BindingFlags.Public | BindingFlags.Instance);
            FieldInfo inputPortsField = typeof(LayoutEntityProto).GetField("InputPorts", BindingFlags.Public | BindingFlags.Instance);
            // Both arrays are readonly, so they can only be replaced through reflection; if either
            // field is missing, no ports are added.
            if (layoutPortsField == null || inputPortsField == null) {
                return;
            }
            // Only greenhouse prototypes get the extra ports; other farms keep their layout.
            foreach (FarmProto proto in protosDb.All<FarmProto>()) {
                if (!proto.IsGreenhouse) {
                    continue; // skip non-greenhouse farms
                }
                ImmutableArray<IoPortTemplate> ports = proto.Layout.Ports;
                RelTile3i aPos = default;
                Direction90 aDir = default;
                bool aOnlyTransports = false;
                bool found = false;
                // Ports C and D copy position, facing and transport-only setting from port A; if A
                // appears more than once, the last match is used, and greenhouses without A are
                // skipped.
                foreach (IoPortTemplate p in ports) {
                    if (p.Spec.Name == 'A') {
                        aPos = p.RelativePosition;
                        aDir = p.RelativeDirection;
                        aOnlyTransports = p.Spec.CanOnlyConnectToTransports;
                        found = true;
                    }
                }
                if (!found) {
                    continue;
                }
                // Ports C and D are stacked above port A, facing the same way
                RelTile3i cPos = new RelTile3i(aPos.X, aPos.Y + 1, aPos.Z);
                RelTile3i dPos = new RelTile3i(aPos.X, aPos.Y + 2, aPos.Z);
                // Both new ports are inputs using the discovered shapes, so ReceivePrefix sees
                // deliveries on them by port name.
                IoPortTemplate cPort = new IoPortTemplate(new PortSpec('C', IoPortType.Input, gmoPortShape, aOnlyTransports), cPos, aDir);
                IoPortTemplate dPort = new IoPortTemplate(new PortSpec('D', IoPortType.Input, pestPortShape, aOnlyTransports), dPos, aDir);
                ImmutableArray<IoPortTemplate> newPorts = ports.AddRange(new IoPortTemplate[] { cPort, dPort });
                // The same two templates are added both to the layout's ports and to the
                // prototype's input ports, so the layout and the input list agree.
                layoutPortsField.SetValue(proto.Layout, newPorts);
                ImmutableArray<IoPortTemplate> newInputPorts = proto.InputPorts.AddRange(new IoPortTemplate[] { cPort, dPort });
                inputPortsField.SetValue(proto, newInputPorts);
            }
        }

        // ==================================================================
        // Per-save settings
        // ==================================================================

        public static void SetSaveName(string gameName) {
            // Invalid file-name characters in the save name are replaced before it becomes a
            // folder name under the user's application-data folder.
            string folderName = SanitizeFolderName(gameName);
            s_configDir = Path.Combine(new string[] {
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Captain of Industry", "Bradelin++ Saved settings", "Recipes++ Saved settings", folderName });
            // Loading right away replaces all in-memory state with what was stored for this save.
            LoadAll();
        }

        /// <summary>
        /// Public entry point for saving; SaveAll does the work.
        /// </summary>
        public static void SaveNow() {
            SaveAll();
        }

        /// <summary>
        /// Nothing is written until SetSaveName has set the folder.
        /// </summary>
        private static void SaveAll() {
            if (string.IsNullOrEmpty(s_configDir)) {
                return;
            }
            try {
                Directory.CreateDirectory(s_configDir);
                // Ids are gathered from all six persisted dictionaries, so a greenhouse with any
                // stored value gets one line; the daily accumulators are not saved and restart at
                // zero after loading.
                HashSet<int> ids = new HashSet<int>();
                ids.UnionWith(s_gmoStates.Keys);
                ids.UnionWith(s_pestStates.Keys);
                ids.UnionWith(s_gmoBuffer.Keys);
                ids.UnionWith(s_pestBuffer.Keys);
                ids.UnionWith(s_gmoSliderStep.Keys);
                ids.UnionWith(s_pestSliderStep.Keys);
                List<string> lines = new List<string>();
                foreach (int id in ids) {
                    s_gmoStates.TryGetValue(id, out bool gmoOn);
                    s_pestStates.TryGetValue(id, out bool pestOn);
                    s_gmoBuffer.TryGetValue(id, out int gmoQty);
                    s_pestBuffer.TryGetValue(id, out int pestQty);
                    s_gmoSliderStep.TryGetValue(id, out int gmoStep);
                    s_pestSliderStep.TryGetValue(id, out int pestStep);
                    // Each line reads id=gmoOn,pestOn,gmoQty,pestQty,gmoStep,pestStep; for
                    // example, id 12 with GMO on, 5 stored and step 14 gives "12=1,0,5,0,14,0".
                    lines.Add($"{id}={(gmoOn ? 1 : 0)},{(pestOn ? 1 : 0)},{gmoQty},{pestQty},{gmoStep},{pestStep}");
                }
                File.WriteAllLines(Path.Combine(s_configDir, "greenhouse_boost.txt"), lines);
            } catch (Exception e) {
                // A failed write is logged and the game continues with its in-memory state intact.
                Log.Warning($"Recipes++ greenhouse boost: the settings could not be saved: {e.Message}");
            }
        }

        /// <summary>
        /// All nine dictionaries are cleared first, including the accumulators, so state from
        /// another save never leaks in, even when no file or folder exists.
        /// </summary>
        private static void LoadAll() {
            s_gmoStates.Clear();
            s_pestStates.Clear();
            s_gmoBuffer.Clear();
            s_pestBuffer.Clear();
            s_gmoSliderStep.Clear();
            s_pestSliderStep.Clear();
            s_gmoPartialAccum.Clear();
            s_pestPartialAccum.Clear();
            s_pestSpeedAccum.Clear();
            if (string.IsNullOrEmpty(s_configDir)) {
                return;
            }
            try {
                string path = Path.Combine(s_configDir, "greenhouse_boost.txt");
                if (!File.Exists(path)) {
                    return;
                }
                foreach (string line in File.ReadAllLines(path)) {
                    string[] keyValue = line.Split('=', StringSplitOptions.None);
                    // Lines without exactly one '=' or with a non-numeric id are skipped.
                    if (keyValue.Length != 2 || !int.TryParse(keyValue[0], out int id)) {
                        continue;
                    }
                    string[] fields = keyValue[1].Split(',', StringSplitOptions.None);
                    // Lines with fewer than six fields are skipped; extra fields are ignored.
                    if (fields.Length < 6) {
                        continue;
                    }
                    // A field that fails to parse reads as 0, which the checks below treat as off
                    // or empty.
                    int.TryParse(fields[0], out int gmoOn);
                    int.TryParse(fields[1], out int pestOn);
                    int.TryParse(fields[2], out int gmoQty);
                    int.TryParse(fields[3], out int pestQty);
                    int.TryParse(fields[4], out int gmoStep);
                    int.TryParse(fields[5], out int pestStep);
                    // Zero values are not stored, matching the defaults that TryGetValue returns
                    // for missing keys.
                    if (gmoOn != 0) s_gmoStates[id] = true;
                    if (pestOn != 0) s_pestStates[id] = true;
                    if (gmoQty != 0) s_gmoBuffer[id] = gmoQty;
                    if (pestQty != 0) s_pestBuffer[id] = pestQty;
                    if (gmoStep != 0) s_gmoSliderStep[id] = gmoStep;
                    if (pestStep != 0) s_pestSliderStep[id] = pestStep;
                }
            } catch (Exception e) {
                // A failed read is logged; entries parsed before the failure stay loaded.
                Log.Warning($"Recipes++ greenhouse boost: the settings could not be read: {e.Message}");
            }
        }

        /// <summary>
        /// Each character that is invalid in a file name becomes '_', and the result is trimmed of
        /// surrounding whitespace.
        /// </summary>
        private static string SanitizeFolderName(string name) {
            foreach (char c in Path.GetInvalidFileNameChars()) {
                name = name.Replace(c, '_');
            }
            return name.Trim();
        }
    }
}
