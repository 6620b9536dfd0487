/*
 * Replaces the materials on the Lithium Evaporation machine's rendered model with those from a GLB
 * model embedded in the assembly. Apply looks up two factory methods by name and attaches a
 * Harmony postfix to each one it finds. Each postfix checks the prototype id and then calls
 * SwapToCustomGlb. SwapToCustomGlb loads the GLB once through LoadCachedModel and copies its
 * renderer materials onto the host's renderers by index, skipping any under a "Pile" ancestor.
 * Every step catches and discards its own exceptions, so a failure leaves the stock visuals in
 * place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Factory.Machines;
using Mafi.Unity.Entities;
using UnityEngine;

namespace RecipesPP {
    // Substitui os materiais da maquina Evaporation dos Lithium Brine Pools
    // pelos materiais de um GLB customizado embutido (EvapoLithium.glb).
    public static class EvapoModelPatch {
        /// <summary>
        /// Must match the manifest resource name the build gives the embedded file; if it doesn't,
        /// GetManifestResourceStream returns null and no swap ever happens.
        /// </summary>
        private const string GLB_RESOURCE = "RecipesPP.Assets.EvapoLithium.glb";
        /// <summary>
        /// Shared template model that every swap reads materials from; it is never placed in the
        /// scene.
        /// </summary>
        private static GameObject s_cachedModel;
        /// <summary>
        /// Set on the first load attempt, so a missing or unreadable resource is not loaded again
        /// on later calls.
        /// </summary>
        private static bool s_tried;

        public static void Apply(Harmony harmony) {
            try {
                // The factory types are found by full name inside the assembly that defines
                // EntityMb; if either name is absent, that patch is skipped.
                Assembly unityAssembly = typeof(EntityMb).Assembly;

                // Patch alvo primario: MachineMbFactory.Create(Machine).
                Type factoryType = unityAssembly.GetType("Mafi.Unity.Entities.Static.MachineMbFactory");
                if (factoryType != null) {
                    // Only an overload taking exactly one Machine argument matches, which is what
                    // lets the postfix declare a Machine parameter.
                    MethodInfo createMethod = factoryType.GetMethod("Create",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                        null, new[] { typeof(Machine) }, null);
                    if (createMethod != null) {
                        harmony.Patch(createMethod, null, new HarmonyMethod(typeof(EvapoModelPatch)
                            .GetMethod(nameof(MachineMbFactoryCreatePostfix), BindingFlags.Static | BindingFlags.NonPublic)));
                    }
                }

                // Fallback: LayoutEntityModelFactory.Create
                Type modelFactoryType = unityAssembly.GetType("Mafi.Unity.Entities.Static.LayoutEntityModelFactory");
                if (modelFactoryType != null) {
                    // The lookup uses the name alone, with no parameter types; the postfix relies
                    // on Harmony filling proto from an argument of that name.
                    MethodInfo createMethod = modelFactoryType.GetMethod("Create",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (createMethod != null) {
                        harmony.Patch(createMethod, null, new HarmonyMethod(typeof(EvapoModelPatch)
                            .GetMethod(nameof(ModelCreatePostfix), BindingFlags.Static | BindingFlags.NonPublic)));
                    }
                }
            } catch (Exception) {
            }
        }

        private static GameObject LoadCachedModel() {
            if (s_cachedModel != null) { return s_cachedModel; }
            if (s_tried) { return null; }
            // Flagged before loading, so if the stream is null, the parse fails or an exception is
            // caught, later calls return null straight away.
            s_tried = true;
            try {
                Assembly asm = Assembly.GetExecutingAssembly();
                byte[] bytes;
                using (Stream stream = asm.GetManifestResourceStream(GLB_RESOURCE)) {
                    if (stream == null) { return null; }
                    bytes = new byte[stream.Length];
                    stream.Read(bytes, 0, bytes.Length);
                }
                s_cachedModel = GameplayPP.GlbLoader.LoadFromBytes(bytes, false);
                if (s_cachedModel == null) { return null; }
                // Kept inactive so the template is not drawn; DontDestroyOnLoad keeps the cached
                // reference alive across scene loads.
                s_cachedModel.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(s_cachedModel);
                return s_cachedModel;
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Checks the transform itself and then each ancestor up to the root.
        /// </summary>
        private static bool IsPartOfPile(Transform t) {
            // Sobe a hierarquia procurando um ancestral nomeado "Pile" (o stockpile camada).
            while (t != null) {
                if (t.name == "Pile") return true;
                t = t.parent;
            }
            return false;
        }

        private static void SwapToCustomGlb(GameObject host) {
            try {
                if (host == null) { return; }
                GameObject customModel = LoadCachedModel();
                if (customModel == null) { return; }

                // Passing true also collects renderers on inactive children, on both the template
                // and the host.
                MeshRenderer[] customRenderers = customModel.GetComponentsInChildren<MeshRenderer>(true);
                if (customRenderers == null || customRenderers.Length == 0) { return; }

                List<MeshRenderer> existing = new List<MeshRenderer>();
                foreach (MeshRenderer r in host.GetComponentsInChildren<MeshRenderer>(true)) {
                    if (r != null && !IsPartOfPile(r.transform)) {
                        existing.Add(r);
                    }
                }
                if (existing.Count == 0) { return; }

                // Renderers are paired by hierarchy order. With 3 custom and 5 host renderers, the
                // first 3 host renderers get new materials and the last 2 keep theirs. A custom
                // renderer with no materials leaves its partner unchanged.
                int n = Math.Min(customRenderers.Length, existing.Count);
                for (int i = 0; i < n; i++) {
                    Material[] materials = customRenderers[i].sharedMaterials;
                    if (materials != null && materials.Length > 0) {
                        // Assigns the template's shared Material instances, so every patched
                        // machine shares the same materials.
                        existing[i].sharedMaterials = materials;
                    }
                }
            } catch (Exception) {
            }
        }

        private static void MachineMbFactoryCreatePostfix(Machine entity, object __result) {
            try {
                if (entity == null || __result == null) { return; }
                // Requires an exact id match, unlike ModelCreatePostfix, which matches a
                // substring.
                if (entity.Prototype == null || entity.Prototype.Id.Value != LithiumEvaporationData.LithiumEvaporationId.Value) {
                    return;
                }
                // The return value is typed as object, so only a Component result can supply a
                // GameObject.
                Component component = __result as Component;
                if (component == null) { return; }
                SwapToCustomGlb(component.gameObject);
            } catch (Exception) {
            }
        }

        private static void ModelCreatePostfix(ref GameObject __result, object proto) {
            try {
                if (__result == null || proto == null) { return; }
                string protoId = null;
                // Reads the first public instance property named Id and uses its ToString text. If
                // there is none, protoId stays null and the method returns.
                foreach (PropertyInfo pi in proto.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
                    if (pi.Name != "Id") { continue; }
                    object idProxy = pi.GetValue(proto);
                    protoId = idProxy?.ToString();
                    break;
                }
                if (protoId == null || !protoId.Contains(LithiumEvaporationData.LithiumEvaporationId.Value)) {
                    return;
                }
                SwapToCustomGlb(__result);
            } catch (Exception) {
            }
        }
    }
}
