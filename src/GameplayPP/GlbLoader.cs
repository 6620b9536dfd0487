/*
 * Reads a binary glTF (GLB) file or byte array and builds a Unity GameObject with one child per
 * mesh primitive, each holding a mesh and a Standard-shader material. LoadFromBytes splits the
 * container into its JSON chunk and its binary chunk. The JSON is searched in place by
 * SimpleJsonNode offset ranges, and images, vertex attributes and indices are copied out of the
 * binary chunk by the accessor readers. Textures are decoded first, then materials look them up by
 * image index, then primitives look up materials by index, so that order has to hold. Positions
 * and normals have Z negated and triangles reversed to change handedness, and V is flipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Custom GLB loader that builds Unity GameObjects with textures intact.
    /// Negates Z and flips triangle winding to convert glTF coordinates to Unity's handedness.
    /// </summary>
    public static class GlbLoader
    {
        /// <summary>
        /// Returns null when the path does not exist; otherwise reads the whole file into memory
        /// and hands it to LoadFromBytes, so a read failure on an existing file surfaces as an
        /// exception rather than null.
        /// </summary>
        public static GameObject Load(string filePath, bool applyBuildingOverrides = true)
        {
            if (!System.IO.File.Exists(filePath)) return null;
            byte[] data = System.IO.File.ReadAllBytes(filePath);
            return LoadFromBytes(data, applyBuildingOverrides);
        }

        /// <summary>
        /// Returns null for input shorter than the 20-byte header block, a wrong magic, or a JSON
        /// length that overruns the data. Past those checks it always returns a model, possibly
        /// with no children, because each image, material and mesh is built inside its own try
        /// block and a failure only skips that entry.
        /// </summary>
        public static GameObject LoadFromBytes(byte[] data, bool applyBuildingOverrides = true)
        {
            if (data == null || data.Length < 20) return null;

            uint magic = BitConverter.ToUInt32(data, 0);
            if (magic != 0x46546C67) return null; // "glTF"

            // Bytes 0 to 11 hold magic, version and total length; bytes 12 to 19 hold the JSON
            // chunk's length and type, so the JSON text starts at byte 20. Version, total length
            // and chunk type are not checked.
            uint jsonLen = BitConverter.ToUInt32(data, 12);
            // The comparison is unsigned, so a huge length in the header cannot wrap into a
            // negative int before it is rejected.
            if (jsonLen > (uint)(data.Length - 20)) return null;
            string json = System.Text.Encoding.UTF8.GetString(data, 20, (int)jsonLen);
            // The binary chunk follows the JSON with its own 8-byte length-and-type header, which
            // is skipped. For example, 1000 bytes of JSON put the binary payload at byte 1028.
            // binOffset is not checked against data.Length here; the later reads go through
            // InRange or CheckAccessorRange.
            int binOffset = 20 + (int)jsonLen + 8;

            var root = new SimpleJson(json);
            var model = new GameObject("GLB_Model");

            // glTF nodes and their transforms are never read, so every mesh sits at the model's
            // local origin.
            var meshes = root.GetArray("meshes");
            // GetArray returns an empty list for a missing key, so a file without images,
            // materials or meshes simply skips the matching loop.
            var accessors = root.GetArray("accessors");
            var bufferViews = root.GetArray("bufferViews");
            var materials = root.GetArray("materials");
            var images = root.GetArray("images");
            var textures = root.GetArray("textures");

            // --- Load textures from buffer ---
            var loadedTextures = new Dictionary<int, Texture2D>();
            // loadedTextures is keyed by image index, not texture index; materials reach these
            // entries through a texture's "source" field. An image whose bufferView index is
            // outside the list throws and is skipped, as is one whose byte range falls outside the
            // data. An image without "bufferView" reads view 0.
            for (int i = 0; i < images.Count; i++)
            {
                try
                {
                    int bvIdx = images[i].GetInt("bufferView", 0);
                    var bv = bufferViews[bvIdx];
                    int offset = bv.GetInt("byteOffset", 0);
                    int length = bv.GetInt("byteLength", 0);
                    // Widened to long so adding the view offset to binOffset cannot overflow.
                    if (!InRange(data, (long)binOffset + offset, length)) continue;

                    // The 2x2 size is only a placeholder: LoadImage replaces size and format with
                    // those of the decoded image and leaves the texture readable. The
                    // metallic-roughness conversion below depends on that readability through
                    // GetPixels.
                    var tex = new Texture2D(2, 2);
                    byte[] imgBytes = new byte[length];
                    Buffer.BlockCopy(data, binOffset + offset, imgBytes, 0, length);
                    ImageConversion.LoadImage(tex, imgBytes);
                    tex.name = $"GLB_Texture_{i}";
                    loadedTextures[i] = tex;
                }
                catch (Exception) { }
            }

            // --- Build materials ---
            var unityMaterials = new Dictionary<int, Material>();
            // This one lookup serves every material built here and also the fallback material
            // given to primitives without a usable material index.
            Shader standardShader = Shader.Find("Standard");

            // Materials are stored under their glTF index so primitives can find them. A material
            // that throws is left out, and its primitives get a plain Standard material.
            for (int i = 0; i < materials.Count; i++)
            {
                try
                {
                    var matDef = materials[i];
                    var mat = new Material(standardShader);
                    mat.name = matDef.GetString("name", $"GLB_Mat_{i}");

                    var pbrMR = matDef.GetObject("pbrMetallicRoughness");
                    if (pbrMR != null)
                    {
                        var baseColor = pbrMR.GetFloatArray("baseColorFactor");
                        float metallic = pbrMR.GetFloat("metallicFactor", 0f);
                        // When a factor is missing, metallic defaults to 0 and roughness to 0.5,
                        // which gives a _Glossiness of 0.5 below.
                        float roughness = pbrMR.GetFloat("roughnessFactor", 0.5f);

                        // Set defaults FIRST, then override with textures
                        if (baseColor != null && baseColor.Length >= 4)
                        {
                            // Raising the linear factor to the power 1/2.2 approximates a
                            // conversion to gamma space; for example, 0.5 becomes about 0.73.
                            // Alpha is passed through unchanged.
                            float gamma = 1f / 2.2f;
                            mat.color = new Color(
                                Mathf.Pow(baseColor[0], gamma),
                                Mathf.Pow(baseColor[1], gamma),
                                Mathf.Pow(baseColor[2], gamma),
                                baseColor[3]);
                        }
                        else if (metallic > 0.5f)
                        {
                            // A metallic material without a base color gets a grey that brightens
                            // as roughness falls. Roughness 0.2 gives 0.6 + 0.8 * 0.3 = 0.84, and
                            // roughness 1 gives 0.6.
                            float tint = 0.6f + (1f - roughness) * 0.3f;
                            mat.color = new Color(tint, tint, tint, 1f);
                        }
                        else
                        {
                            mat.color = new Color(0.85f, 0.85f, 0.84f, 1f);
                        }

                        mat.SetFloat("_Metallic", metallic);
                        // The Standard shader takes smoothness, so roughness is inverted: 0.3
                        // becomes 0.7.
                        mat.SetFloat("_Glossiness", 1f - roughness);

                        // ApplyTexture does nothing when the reference is null or its texture or
                        // image was not loaded, and the color set above then stands alone.
                        ApplyTexture(pbrMR.GetObject("baseColorTexture"), textures, loadedTextures, mat, "_MainTex");

                        // Convert metallicRoughness texture to Unity metallicGlossMap
                        var mrNode = pbrMR.GetObject("metallicRoughnessTexture");
                        // glTF stores roughness in green and metalness in blue. This builds a new
                        // RGBA32 texture of the same size, with blue times the metallic factor in
                        // RGB and one minus green times the roughness factor in alpha. For
                        // example, a pixel with g 0.4 and b 0.8, under metallic 1 and roughness
                        // 0.5, becomes RGB 0.8 and alpha 0.8.
                        if (mrNode != null)
                        {
                            int texIdx = mrNode.GetInt("index", 0);
                            // This is the same two-step lookup ApplyTexture uses: texture index,
                            // then that texture's "source" image index.
                            if (texIdx >= 0 && texIdx < textures.Count)
                            {
                                int srcIdx = textures[texIdx].GetInt("source", 0);
                                if (loadedTextures.ContainsKey(srcIdx))
                                {
                                    var mrTex = loadedTextures[srcIdx];
                                    var pixels = mrTex.GetPixels();
                                    var converted = new Texture2D(mrTex.width, mrTex.height, TextureFormat.RGBA32, false);
                                    var cPixels = new Color[pixels.Length];
                                    for (int pi = 0; pi < pixels.Length; pi++)
                                    {
                                        float smoothness = pixels[pi].b * metallic;
                                        float glossMapAlpha = 1f - pixels[pi].g * roughness;
                                        cPixels[pi] = new Color(smoothness, smoothness, smoothness, glossMapAlpha);
                                    }
                                    converted.SetPixels(cPixels);
                                    // Apply uploads the pixels written by SetPixels; without it
                                    // the new texture would not show them.
                                    converted.Apply();
                                    mat.SetTexture("_MetallicGlossMap", converted);
                                    mat.EnableKeyword("_METALLICGLOSSMAP");
                                }
                            }
                        }
                    }

                    // Handle KHR_materials_pbrSpecularGlossiness extension
                    var extensions = matDef.GetObject("extensions");
                    // This runs after the metallic-roughness block, so any specular-glossiness
                    // data overrides it. diffuseFactor replaces the base color, glossiness
                    // replaces _Glossiness, and diffuseTexture, applied after baseColorTexture,
                    // wins for _MainTex when both exist.
                    if (extensions != null)
                    {
                        var specGloss = extensions.GetObject("KHR_materials_pbrSpecularGlossiness");
                        if (specGloss != null)
                        {
                            var diffuseFactor = specGloss.GetFloatArray("diffuseFactor");
                            if (diffuseFactor != null && diffuseFactor.Length >= 4)
                            {
                                // This uses the same gamma approximation as the base color, with
                                // alpha unchanged.
                                float gamma = 1f / 2.2f;
                                mat.color = new Color(
                                    Mathf.Pow(diffuseFactor[0], gamma),
                                    Mathf.Pow(diffuseFactor[1], gamma),
                                    Mathf.Pow(diffuseFactor[2], gamma),
                                    diffuseFactor[3]);
                            }

                            float glossiness = specGloss.GetFloat("glossinessFactor", 0.5f);
                            // Glossiness is scaled to 30%, so the default 0.5 gives 0.15 and a
                            // fully glossy 1 gives 0.3.
                            mat.SetFloat("_Glossiness", glossiness * 0.3f);

                            // Still load the diffuse texture for color
                            ApplyTexture(specGloss.GetObject("diffuseTexture"), textures, loadedTextures, mat, "_MainTex");
                        }
                    }

                    // Normal map
                    ApplyTexture(matDef.GetObject("normalTexture"), textures, loadedTextures, mat, "_BumpMap");
                    // The keyword is enabled whenever a normalTexture entry exists, even if its
                    // image failed to load and _BumpMap stayed unset.
                    if (matDef.GetObject("normalTexture") != null) mat.EnableKeyword("_NORMALMAP");

                    // Occlusion map
                    ApplyTexture(matDef.GetObject("occlusionTexture"), textures, loadedTextures, mat, "_OcclusionMap");

                    // Emission
                    ApplyTexture(matDef.GetObject("emissiveTexture"), textures, loadedTextures, mat, "_EmissionMap");
                    var emissiveFactor = matDef.GetFloatArray("emissiveFactor");
                    // Any emissiveFactor with at least three entries turns emission on, including
                    // an all-zero one. The emission texture above is assigned whether or not a
                    // factor is present.
                    if (emissiveFactor != null && emissiveFactor.Length >= 3)
                    {
                        mat.EnableKeyword("_EMISSION");
                        mat.SetColor("_EmissionColor", new Color(emissiveFactor[0], emissiveFactor[1], emissiveFactor[2]));
                    }

                    // Alpha mode
                    string alphaMode = matDef.GetString("alphaMode", "OPAQUE");
                    // Only "BLEND" and "MASK" change the setup; "OPAQUE" and any other value keep
                    // the shader's default mode. BLEND selects the Standard shader's transparent
                    // setup: alpha blending, no depth writes, and the Transparent render queue
                    // 3000.
                    if (alphaMode == "BLEND")
                    {
                        mat.SetFloat("_Mode", 3);
                        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                        mat.SetInt("_ZWrite", 0);
                        mat.DisableKeyword("_ALPHATEST_ON");
                        mat.EnableKeyword("_ALPHABLEND_ON");
                        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                        mat.renderQueue = 3000;
                    }
                    else if (alphaMode == "MASK")
                    {
                        // MASK selects the Standard shader's cutout setup: alpha is tested against
                        // alphaCutoff (default 0.5), with the AlphaTest render queue 2450.
                        mat.SetFloat("_Mode", 1);
                        mat.EnableKeyword("_ALPHATEST_ON");
                        mat.DisableKeyword("_ALPHABLEND_ON");
                        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                        float cutoff = matDef.GetFloat("alphaCutoff", 0.5f);
                        mat.SetFloat("_Cutoff", cutoff);
                        mat.renderQueue = 2450;
                    }

                    // Building overrides: kill specular highlights + brighter color
                    if (applyBuildingOverrides)
                    {
                        // These overrides run last, so they win over everything above. Metallic is
                        // forced to 0 and highlights and reflections are turned off. _Color, the
                        // property that mat.color writes, becomes 1.3 grey, which replaces any
                        // base or diffuse color read from the file.
                        mat.SetFloat("_Metallic", 0f);
                        mat.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                        mat.SetFloat("_SpecularHighlights", 0f);
                        mat.SetFloat("_GlossyReflections", 0f);
                        mat.SetColor("_Color", new Color(1.3f, 1.3f, 1.3f, 1f));
                    }

                    // A material is stored only when no step above threw.
                    unityMaterials[i] = mat;
                }
                catch (Exception) { }
            }

            // --- Build mesh objects ---
            // Each primitive becomes its own child named after its mesh. An exception drops the
            // remaining primitives of that mesh only.
            for (int mi = 0; mi < meshes.Count; mi++)
            {
                try
                {
                    var meshDef = meshes[mi];
                    string meshName = meshDef.GetString("name", $"Mesh_{mi}");
                    // A mesh without "primitives" yields an empty list and produces no children.
                    var primitives = meshDef.GetArray("primitives");

                    for (int pi = 0; pi < primitives.Count; pi++)
                    {
                        var prim = primitives[pi];
                        var attrs = prim.GetObject("attributes");
                        // GetIntNullable yields null for a missing key, which selects the
                        // non-indexed path below or the fallback material.
                        int? indicesIdx = prim.GetIntNullable("indices");
                        int? matIdx = prim.GetIntNullable("material");

                        // A primitive without a parsable POSITION reads accessor 0.
                        int posIdx = attrs.GetInt("POSITION", 0);
                        int? normIdx = attrs.GetIntNullable("NORMAL");
                        int? uvIdx = attrs.GetIntNullable("TEXCOORD_0");

                        // An accessor or bufferView index outside its list throws here and ends
                        // the loop over this mesh's primitives.
                        Vector3[] vertices = ReadVec3Accessor(accessors[posIdx], bufferViews, data, binOffset);

                        Vector3[] normals = null;
                        if (normIdx.HasValue)
                            normals = ReadVec3Accessor(accessors[normIdx.Value], bufferViews, data, binOffset);

                        Vector2[] uvs = null;
                        if (uvIdx.HasValue)
                            uvs = ReadVec2Accessor(accessors[uvIdx.Value], bufferViews, data, binOffset);

                        int[] indices = null;
                        if (indicesIdx.HasValue)
                            indices = ReadScalarAccessor(accessors[indicesIdx.Value], bufferViews, data, binOffset);
                        else
                        {
                            // Without indices every three vertices in order make a triangle,
                            // wound the other way as read indices are: 0, 1, 2 becomes 2, 1, 0.
                            indices = new int[vertices.Length - vertices.Length % 3];
                            // Continuing the pattern, i = 3, 4, 5 give 5, 4, 3. With 7 vertices
                            // only 6 indices are built, so the last vertex is left unused.
                            for (int i = 0; i < indices.Length; i++) indices[i] = i - i % 3 + 2 - i % 3;
                        }

                        var mesh = new Mesh();
                        mesh.name = meshName;
                        // Unity meshes default to 16-bit indices, so more than 65535 vertices need
                        // 32-bit indices. The format has to be set before triangles are assigned.
                        if (vertices.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                        // Vertices are assigned before triangles because Unity rejects triangles
                        // that reference vertices not yet present. Normals and UVs must have the
                        // same count as the vertices.
                        mesh.vertices = vertices;
                        if (normals != null) mesh.normals = normals;
                        if (uvs != null) mesh.uv = uvs;
                        if (indices != null) mesh.triangles = indices;
                        // RecalculateNormals works from the triangles, so it runs only after they
                        // are set.
                        if (normals == null) mesh.RecalculateNormals();
                        mesh.RecalculateBounds();

                        var child = new GameObject(meshName);
                        // Passing false keeps the child at the model's local origin instead of
                        // preserving a world position.
                        child.transform.SetParent(model.transform, false);
                        child.AddComponent<MeshFilter>().sharedMesh = mesh;

                        var renderer = child.AddComponent<MeshRenderer>();
                        // Primitives that use the same material index share one Material instance.
                        if (matIdx.HasValue && unityMaterials.ContainsKey(matIdx.Value))
                            renderer.sharedMaterial = unityMaterials[matIdx.Value];
                        else
                            renderer.sharedMaterial = new Material(standardShader);
                    }
                }
                catch (Exception) { }
            }

            return model;
        }

        /// <summary>
        /// Resolves a texture reference in two steps: its "index" into the textures array, then
        /// that entry's "source" into loadedTextures. If any step fails, the property is left
        /// untouched. A reference without "index" uses texture 0.
        /// </summary>
        private static void ApplyTexture(SimpleJsonNode texRef, List<SimpleJsonNode> textures,
            Dictionary<int, Texture2D> loadedTextures, Material mat, string property)
        {
            if (texRef == null) return;
            int textureIdx = texRef.GetInt("index", 0);
            if (textureIdx >= 0 && textureIdx < textures.Count)
            {
                int srcIdx = textures[textureIdx].GetInt("source", 0);
                if (loadedTextures.ContainsKey(srcIdx))
                    mat.SetTexture(property, loadedTextures[srcIdx]);
            }
        }

        /// <summary>
        /// Uses long arithmetic and is true when the range from start to start + length fits in
        /// data. For example, start 90 and length 12 on 100 bytes gives 102 &gt; 100, so it returns
        /// false.
        /// </summary>
        private static bool InRange(byte[] data, long start, long length)
        {
            return start >= 0 && length >= 0 && start + length <= data.Length;
        }

        /// <summary>
        /// Checks only the first and last element; for a non-negative stride every element in
        /// between starts between those two. Example: start 100, count 3, stride 12 and element
        /// size 12 give last = 124, so the data must reach byte 136. A count of zero passes without
        /// checks, and a negative count throws.
        /// </summary>
        private static void CheckAccessorRange(byte[] data, int start, int count, int stride, int elemSize)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            if (count == 0) return;
            long last = start + (long)(count - 1) * stride;
            if (!InRange(data, start, elemSize) || !InRange(data, last, elemSize))
                throw new ArgumentOutOfRangeException(nameof(count));
        }

        /// <summary>
        /// Reads count float triples using the bufferView's stride, which defaults to 12 for
        /// tightly packed data. Positions and normals both come through here, so both get Z
        /// negated, matching the reversed triangle winding.
        /// </summary>
        private static Vector3[] ReadVec3Accessor(SimpleJsonNode acc, List<SimpleJsonNode> bufferViews,
            byte[] data, int binStart)
        {
            int count = acc.GetInt("count", 0);
            int bvIdx = acc.GetInt("bufferView", 0);
            int accOffset = acc.GetInt("byteOffset", 0);

            var bv = bufferViews[bvIdx];
            int bvOffset = bv.GetInt("byteOffset", 0);
            int stride = bv.GetInt("byteStride", 12);

            // The absolute offset adds the view's offset within the binary chunk and the
            // accessor's offset within the view.
            int start = binStart + bvOffset + accOffset;
            CheckAccessorRange(data, start, count, stride, 12);
            var result = new Vector3[count];

            for (int i = 0; i < count; i++)
            {
                int off = start + i * stride;
                float x = BitConverter.ToSingle(data, off);
                float y = BitConverter.ToSingle(data, off + 4);
                float z = BitConverter.ToSingle(data, off + 8);
                // Negate Z to convert handedness
                result[i] = new Vector3(x, y, -z);
            }
            return result;
        }

        /// <summary>
        /// Works like ReadVec3Accessor but reads float pairs, with a stride that defaults to 8.
        /// </summary>
        private static Vector2[] ReadVec2Accessor(SimpleJsonNode acc, List<SimpleJsonNode> bufferViews,
            byte[] data, int binStart)
        {
            int count = acc.GetInt("count", 0);
            int bvIdx = acc.GetInt("bufferView", 0);
            int accOffset = acc.GetInt("byteOffset", 0);

            var bv = bufferViews[bvIdx];
            int bvOffset = bv.GetInt("byteOffset", 0);
            int stride = bv.GetInt("byteStride", 8);

            int start = binStart + bvOffset + accOffset;
            CheckAccessorRange(data, start, count, stride, 8);
            var result = new Vector2[count];

            for (int i = 0; i < count; i++)
            {
                int off = start + i * stride;
                float u = BitConverter.ToSingle(data, off);
                float v = BitConverter.ToSingle(data, off + 4);
                // V is flipped because glTF places the texture origin at the top-left and Unity at
                // the bottom-left; for example, v 0.25 becomes 0.75.
                result[i] = new Vector2(u, 1f - v);
            }
            return result;
        }

        /// <summary>
        /// Indices are read tightly packed: the stride equals the element size and byteStride is
        /// ignored. Any componentType other than the three handled is range-checked as one byte per
        /// index but leaves every index at zero.
        /// </summary>
        private static int[] ReadScalarAccessor(SimpleJsonNode acc, List<SimpleJsonNode> bufferViews,
            byte[] data, int binStart)
        {
            int count = acc.GetInt("count", 0);
            int bvIdx = acc.GetInt("bufferView", 0);
            int accOffset = acc.GetInt("byteOffset", 0);
            int compType = acc.GetInt("componentType", 0);

            var bv = bufferViews[bvIdx];
            int bvOffset = bv.GetInt("byteOffset", 0);

            int start = binStart + bvOffset + accOffset;
            int elemSize = compType == 5125 ? 4 : compType == 5123 ? 2 : 1;
            CheckAccessorRange(data, start, count, elemSize, elemSize);
            var result = new int[count];

            if (compType == 5125) // UNSIGNED_INT
            {
                for (int i = 0; i < count; i++)
                    result[i] = (int)BitConverter.ToUInt32(data, start + i * 4);
            }
            else if (compType == 5123) // UNSIGNED_SHORT
            {
                for (int i = 0; i < count; i++)
                    result[i] = BitConverter.ToUInt16(data, start + i * 2);
            }
            else if (compType == 5121) // UNSIGNED_BYTE
            {
                for (int i = 0; i < count; i++)
                    result[i] = data[start + i];
            }

            // Swaps the first and third index of each triangle to reverse winding after Z
            // negation, so 0, 1, 2 becomes 2, 1, 0. A trailing one or two indices are left in
            // place.
            for (int i = 0; i < result.Length - 2; i += 3)
            {
                int tmp = result[i];
                result[i] = result[i + 2];
                result[i + 2] = tmp;
            }

            return result;
        }
    }

    /// <summary>
    /// Ultra-lightweight JSON node — stores string + offset range instead of substrings.
    /// </summary>
    public class SimpleJsonNode
    {
        /// <summary>
        /// The full document text, shared by every node cut from it, so nodes hold offsets rather
        /// than substrings.
        /// </summary>
        private readonly string _json;
        /// <summary>
        /// _start is inclusive and _end exclusive; the scans stop at _end, keeping lookups inside
        /// this node.
        /// </summary>
        private readonly int _start;
        private readonly int _end;

        /// <summary>
        /// The root node spans the whole string.
        /// </summary>
        public SimpleJsonNode(string json) : this(json, 0, json.Length) { }
        public SimpleJsonNode(string json, int start, int end)
        {
            _json = json;
            _start = start;
            _end = end;
        }

        /// <summary>
        /// Returns the text between the opening quote and the next double quote. Returns def when
        /// the key is missing or its value is not a string.
        /// </summary>
        public string GetString(string key, string def = null)
        {
            int idx = FindKey(key);
            if (idx < 0) return def;
            idx = SkipWhitespace(idx);
            if (_json[idx] != '"') return def;
            int end = _json.IndexOf('"', idx + 1);
            return _json.Substring(idx + 1, end - idx - 1);
        }

        /// <summary>
        /// Scans only digits and minus signs, so "3.0" reads as 3, while a non-numeric value such
        /// as true falls back to def.
        /// </summary>
        public int GetInt(string key, int def = 0)
        {
            int idx = FindKey(key);
            if (idx < 0) return def;
            idx = SkipWhitespace(idx);
            int end = idx;
            while (end < _end && (char.IsDigit(_json[end]) || _json[end] == '-')) end++;
            int val;
            return int.TryParse(_json.Substring(idx, end - idx), out val) ? val : def;
        }

        /// <summary>
        /// Uses the same scan as GetInt but returns null instead of a default.
        /// </summary>
        public int? GetIntNullable(string key)
        {
            int idx = FindKey(key);
            if (idx < 0) return null;
            idx = SkipWhitespace(idx);
            int end = idx;
            while (end < _end && (char.IsDigit(_json[end]) || _json[end] == '-')) end++;
            int val;
            return int.TryParse(_json.Substring(idx, end - idx), out val) ? val : (int?)null;
        }

        /// <summary>
        /// Accepts digits, '-', '.', 'e' and 'E', and parses with the invariant culture so a
        /// comma-decimal system locale gives the same result.
        /// </summary>
        public float GetFloat(string key, float def = 0f)
        {
            int idx = FindKey(key);
            if (idx < 0) return def;
            idx = SkipWhitespace(idx);
            int end = idx;
            while (end < _end && (char.IsDigit(_json[end]) || _json[end] == '-' || _json[end] == '.' || _json[end] == 'e' || _json[end] == 'E')) end++;
            float val;
            return float.TryParse(_json.Substring(idx, end - idx),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out val) ? val : def;
        }

        /// <summary>
        /// Splits the bracket contents on commas; any entry that fails to parse becomes 0. An empty
        /// "[]" therefore yields a one-element array holding 0. Returns null when the key is
        /// missing or its value is not an array.
        /// </summary>
        public float[] GetFloatArray(string key)
        {
            int idx = FindKey(key);
            if (idx < 0) return null;
            idx = SkipWhitespace(idx);
            if (_json[idx] != '[') return null;
            int end = FindMatchingBracket(idx, '[', ']');
            var parts = _json.Substring(idx + 1, end - idx - 1).Split(',');
            var result = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                float.TryParse(parts[i].Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out result[i]);
            return result;
        }

        /// <summary>
        /// Returns a node spanning the object including both braces, or null when the key is
        /// missing or its value is not an object.
        /// </summary>
        public SimpleJsonNode GetObject(string key)
        {
            int idx = FindKey(key);
            if (idx < 0) return null;
            idx = SkipWhitespace(idx);
            if (_json[idx] != '{') return null;
            int end = FindMatchingBracket(idx, '{', '}');
            return new SimpleJsonNode(_json, idx, end + 1);
        }

        /// <summary>
        /// Returns an empty list when the key is missing, and ParseArray also returns one when the
        /// value is not an array.
        /// </summary>
        public List<SimpleJsonNode> GetArray(string key)
        {
            int idx = FindKey(key);
            if (idx < 0) return new List<SimpleJsonNode>();
            idx = SkipWhitespace(idx);
            return ParseArray(idx);
        }

        /// <summary>
        /// Each element becomes a node: objects and arrays span their brackets, and other values
        /// run up to the next comma or closing bracket. For example, [{"a":1}, 5] gives one node
        /// for the object and one for "5".
        /// </summary>
        private List<SimpleJsonNode> ParseArray(int arrStart)
        {
            var result = new List<SimpleJsonNode>();
            if (_json[arrStart] != '[') return result;

            int i = arrStart + 1;
            while (i < _end)
            {
                i = SkipWhitespace(i);
                if (i >= _end || _json[i] == ']') break;

                if (_json[i] == '{')
                {
                    int objEnd = FindMatchingBracket(i, '{', '}');
                    result.Add(new SimpleJsonNode(_json, i, objEnd + 1));
                    i = objEnd + 1;
                }
                else if (_json[i] == '[')
                {
                    int arrEnd = FindMatchingBracket(i, '[', ']');
                    result.Add(new SimpleJsonNode(_json, i, arrEnd + 1));
                    i = arrEnd + 1;
                }
                else
                {
                    int valEnd = i;
                    while (valEnd < _end && _json[valEnd] != ',' && _json[valEnd] != ']') valEnd++;
                    result.Add(new SimpleJsonNode(_json, i, valEnd));
                    i = valEnd;
                }

                i = SkipWhitespace(i);
                if (i < _end && _json[i] == ',') i++;
            }
            return result;
        }

        /// <summary>
        /// Returns the position just after the colon that follows the first occurrence of the
        /// quoted key within this node, at any nesting depth. Only that first occurrence is
        /// examined; if no colon follows it, the key counts as missing. For example, from the outer
        /// node of {"a":{"index":2}}, a lookup of "index" finds the inner key.
        /// </summary>
        private int FindKey(string key)
        {
            string search = "\"" + key + "\"";
            // IndexOf scans to the end of the whole string, so the idx >= _end test is what limits
            // the match to this node.
            int idx = _json.IndexOf(search, _start, StringComparison.Ordinal);
            if (idx < 0 || idx >= _end) return -1;
            idx += search.Length;
            idx = SkipWhitespace(idx);
            if (idx >= _end || _json[idx] != ':') return -1;
            return idx + 1;
        }

        private int SkipWhitespace(int idx)
        {
            while (idx < _end && char.IsWhiteSpace(_json[idx])) idx++;
            return idx;
        }

        /// <summary>
        /// Counts nesting from start and ignores brackets inside strings; a quote preceded by a
        /// backslash does not toggle string state. Returns the index of the matching close, or _end
        /// - 1 when none is found. Example: for {"a":[1]} starting at 0, depth rises to 1 at the
        /// first brace and returns 8 at the last brace.
        /// </summary>
        private int FindMatchingBracket(int start, char open, char close)
        {
            int depth = 0;
            bool inString = false;
            for (int i = start; i < _end; i++)
            {
                char c = _json[i];
                if (c == '"' && (i == 0 || _json[i - 1] != '\\')) inString = !inString;
                if (inString) continue;
                if (c == open) depth++;
                else if (c == close) { depth--; if (depth == 0) return i; }
            }
            return _end - 1;
        }
    }

    /// <summary>
    /// Wraps a node over the whole text and exposes only top-level array lookup, which is all
    /// LoadFromBytes needs from it.
    /// </summary>
    public class SimpleJson
    {
        private readonly SimpleJsonNode _root;
        public SimpleJson(string json) { _root = new SimpleJsonNode(json); }
        public List<SimpleJsonNode> GetArray(string key) { return _root.GetArray(key); }
    }
}
