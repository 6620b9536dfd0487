using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
#pragma warning disable CS0618

namespace RecipesPP {
    /// <summary>
    /// Supplies the battery-cell model built from an embedded GLB.
    ///
    /// AssetsDb.TryGetSharedPrefab is prefixed so that a request for MODEL_KEY
    /// is answered with a GameObject built at runtime from the GLB via GlbLoader.
    /// Every other key goes to the real call.
    ///
    /// The GLB's meshes are merged into one mesh. Each distinct material colour
    /// becomes one texel in a 1xN palette texture, and every vertex's uv points
    /// at its material's texel, so one Standard material renders all parts.
    /// </summary>
    public static class BatteryModelPatch {
        public const string MODEL_KEY = "RecipesPP/BatteryCellModel";
        const float TARGET_SIZE = 1.2f;
        // Rotation applied to the model before it is centred and scaled.
        static readonly Vector3 LAY_FLAT_EULER = new Vector3(0f, 0f, 0f);

        static string s_modRootPath;
        static GameObject s_modelGo;
        static bool s_tried;

        public static void Apply(Harmony harmony, string modRootPath) {
            s_modRootPath = modRootPath;
            // The GLB is only loaded on the first request for MODEL_KEY.
            var m = typeof(Mafi.Unity.AssetsDb).GetMethod("TryGetSharedPrefab",
                new[] { typeof(string), typeof(GameObject).MakeByRefType(), typeof(bool) });
            if (m != null) {
                harmony.Patch(m, prefix: new HarmonyMethod(typeof(BatteryModelPatch)
                    .GetMethod(nameof(TryGetSharedPrefabPrefix), BindingFlags.NonPublic | BindingFlags.Static)));
            }
        }

        // Intercept the battery icon's model request only - every other key flows to the real call.
        static bool TryGetSharedPrefabPrefix(string prefabPath, ref GameObject prefab, ref bool __result) {
            // The exact compare short-circuits the common case; the lower-cased compare also
            // accepts a request that differs only in letter case.
            if (prefabPath == MODEL_KEY || prefabPath.ToLowerInvariant() == MODEL_KEY.ToLowerInvariant()) {
                EnsureModel();
                if (s_modelGo != null) {
                    prefab = s_modelGo;
                    __result = true;
                    // Returning false skips the real lookup, so the game never searches its own
                    // assets for this key.
                    return false;
                }
            }
            return true;
        }

        // The material's _BaseColor, else its _Color, else white.
        static Color MaterialColor(Material m) {
            if (m == null) return Color.white;
            return m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : (m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white);
        }

        static void EnsureModel() {
            // s_tried makes a failed build final: after one attempt that yields no model, every
            // later request falls through to the real call without reloading the GLB.
            if (s_modelGo != null || s_tried) return;
            s_tried = true;
            try {
                byte[] glb = null;
                using (var st = Assembly.GetExecutingAssembly().GetManifestResourceStream("RecipesPP.Assets.BatteryCell.glb")) {
                    // A single Read call is trusted to fill the buffer; a manifest stream of the
                    // assembly is expected to return its whole length at once.
                    if (st != null) { glb = new byte[st.Length]; st.Read(glb, 0, glb.Length); }
                }
                if (glb == null) {
                    return;
                }
                var loaded = GameplayPP.GlbLoader.LoadFromBytes(glb, false);
                if (loaded == null) return;
                // The loaded GLB is only a source of meshes and materials; it is kept inactive so
                // it never shows in the scene.
                loaded.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(loaded);
                var renderers = loaded.GetComponentsInChildren<MeshRenderer>(true);
                if (renderers.Length == 0) return;

                // One palette texel per distinct material colour.
                var palette = new List<Color>();
                var allVerts = new List<Vector3>();
                var allNormals = new List<Vector3>();
                var allMat = new List<int>();
                var allTris = new List<int>();
                foreach (var r in renderers) {
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf == null || mf.sharedMesh == null) continue;
                    var mesh = mf.sharedMesh;
                    var mats = r.sharedMaterials;
                    var xf = r.transform.localToWorldMatrix;
                    var vertsLocal = mesh.vertices;
                    var normLocal = mesh.normals;
                    bool hasNormals = normLocal != null && normLocal.Length == vertsLocal.Length;
                    int subMeshes = mesh.subMeshCount;
                    for (int s = 0; s < subMeshes; s++) {
                        // A submesh beyond the renderer's material list gets white, so extra
                        // submeshes still get a palette entry.
                        Color c = MaterialColor(s < mats.Length ? mats[s] : null);
                        // Colours are matched by exact value, so two materials with slightly
                        // different colours get separate texels.
                        int entry = palette.IndexOf(c);
                        if (entry < 0) { entry = palette.Count; palette.Add(c); }
                        int[] tris = mesh.GetTriangles(s); // per-submesh indices
                        // Duplicate vertices so each material keeps its uv.
                        var newIndex = new Dictionary<int, int>();
                        for (int t = 0; t < tris.Length; t++) {
                            int src = tris[t];
                            int idx;
                            if (!newIndex.TryGetValue(src, out idx)) {
                                idx = allVerts.Count;
                                newIndex[src] = idx;
                                // Positions and normals are baked into the GLB root's space
                                // through the renderer's localToWorldMatrix, since all parts end
                                // up in one mesh without a transform hierarchy.
                                allVerts.Add(xf.MultiplyPoint3x4(vertsLocal[src]));
                                allNormals.Add(hasNormals ? xf.MultiplyVector(normLocal[src]) : Vector3.up);
                                allMat.Add(entry);
                            }
                            allTris.Add(idx);
                        }
                    }
                }
                if (allVerts.Count == 0) return;

                // Lay flat, then bottom-centre on the pivot and scale so the longest side is TARGET_SIZE.
                var lay = Quaternion.Euler(LAY_FLAT_EULER);
                var verts = allVerts.ToArray();
                for (int i = 0; i < verts.Length; i++) verts[i] = lay * verts[i];
                Vector3 min = verts[0], max = verts[0];
                for (int i = 1; i < verts.Length; i++) { min = Vector3.Min(min, verts[i]); max = Vector3.Max(max, verts[i]); }
                var ext = max - min;
                float largest = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z));
                // A degenerate model with no extent is left unscaled instead of dividing by zero.
                float scale = largest > 0.0001f ? TARGET_SIZE / largest : 1f;
                // The pivot is the centre in x and z but the lowest point in y, so the model rests
                // on the ground. For example, y from 2 to 5 and largest side 3 gives scale 0.4 and
                // y from 0 to 1.2.
                var centre = new Vector3((min.x + max.x) * 0.5f, min.y, (min.z + max.z) * 0.5f);
                for (int i = 0; i < verts.Length; i++) verts[i] = (verts[i] - centre) * scale;
                var normals = allNormals.ToArray();
                // The scale is uniform, so rotating and re-normalising the normals is enough; they
                // need no inverse scaling.
                for (int i = 0; i < normals.Length; i++) normals[i] = (lay * normals[i]).normalized;

                // At least one texel is kept so the texture and the uv division are never
                // zero-sized.
                int paletteSize = Mathf.Max(1, palette.Count);
                var tex = new Texture2D(paletteSize, 1, TextureFormat.RGBA32, false);
                // Point filtering and clamping keep neighbouring palette colours from blending
                // into each other.
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                for (int i = 0; i < paletteSize; i++) tex.SetPixel(i, 0, i < palette.Count ? palette[i] : Color.white);
                tex.Apply();
                UnityEngine.Object.DontDestroyOnLoad(tex);
                var uvs = new Vector2[verts.Length];
                // Each uv sits at a texel's centre: with 4 colours, entry 2 maps to u = 2.5 / 4 =
                // 0.625.
                for (int i = 0; i < uvs.Length; i++) uvs[i] = new Vector2((allMat[i] + 0.5f) / paletteSize, 0.5f);
                var unityMesh = new Mesh();
                // 32-bit indices lift the 65535-vertex limit, which matters because vertices are
                // copied per submesh.
                unityMesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                unityMesh.vertices = verts;
                unityMesh.normals = normals;
                unityMesh.uv = uvs;
                unityMesh.triangles = allTris.ToArray();
                unityMesh.RecalculateBounds();
                UnityEngine.Object.DontDestroyOnLoad(unityMesh);
                var mat = new Material(Shader.Find("Standard"));
                mat.SetTexture("_MainTex", tex);
                mat.SetColor("_Color", Color.white); // keep the palette texel unmodified
                mat.SetFloat("_Metallic", 0f);
                mat.SetFloat("_Glossiness", 0.2f);
                UnityEngine.Object.DontDestroyOnLoad(mat);

                var root = new GameObject("BatteryCellModel");
                var mf2 = root.AddComponent<MeshFilter>();
                mf2.sharedMesh = unityMesh;
                var mr = root.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                // The prefab stays inactive and survives scene loads; callers are expected to
                // instantiate it.
                root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(root);
                s_modelGo = root;
            } catch (Exception) {
            }
        }
    }
}
