/*
 * Recolors the meshes under the GameObject it is attached to, in each material's _Color and in its
 * main texture. Reddish colors become green, near-black becomes near-white, and bluish colors
 * become a muted red. LateUpdate repeats the pass every 31st frame until three passes have changed
 * something, which catches materials that show up late. Changed materials get a name suffix so
 * later passes skip them. Recolored textures are readable copies, kept in a static cache shared by
 * all instances.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RecipesPP
{
    public class SyntGeneratorTinter : MonoBehaviour
    {
        /// <summary>
        /// Keyed by the source texture's instance id. It holds only copies in which at least one
        /// pixel changed.
        /// </summary>
        static readonly Dictionary<int, Texture2D> s_tintedTextureCache = new Dictionary<int, Texture2D>();
        int _skipFrames;
        int _successCount;

        void LateUpdate()
        {
            // After three passes that changed something, no further work is done.
            if (_successCount >= 3) return;
            if (_skipFrames > 0) { _skipFrames--; return; }
            // The counter starts at 0, so the first pass runs on the first LateUpdate. Resetting
            // it to 30 puts the next pass 31 frames later.
            _skipFrames = 30;

            if (TintRenderers(gameObject))
                _successCount++;
        }

        // Reading renderer.materials made instances that belong to this object, so they are
        // destroyed with it.
        void OnDestroy()
        {
            // Passing true also reaches inactive children, which TintRenderers does not scan.
            foreach (var rend in gameObject.GetComponentsInChildren<MeshRenderer>(true))
                foreach (Material mat in rend.materials)
                    Destroy(mat);
        }

        static bool TintRenderers(GameObject go)
        {
            bool anyTinted = false;
            var renderers = go.GetComponentsInChildren<MeshRenderer>();

            foreach (var rend in renderers)
            {
                // Reading materials gives this renderer its own copies, so the edits below do not
                // touch shared materials.
                Material[] mats = rend.materials;
                bool rendererTinted = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null || mats[i].name.Contains("_tinted")) continue;
                    if (TintMaterial(mats[i]))
                    {
                        // The suffix marks the material as done, so the check above skips it on
                        // later passes.
                        mats[i].name = mats[i].name + "_tinted";
                        rendererTinted = true;
                    }
                }
                if (rendererTinted)
                    anyTinted = true;
            }

            return anyTinted;
        }

        static bool TintMaterial(Material mat)
        {
            bool changed = false;

            if (mat.HasProperty("_Color"))
            {
                Color c = mat.GetColor("_Color");
                float r = c.r, g = c.g, b = c.b;

                // Red-dominant colors, e.g. (0.8, 0.3, 0.2), turn green: (0.15, 0.72, 0.15).
                bool isRed = r > 0.4f && r > g * 1.5f && r > b * 1.5f;
                // Blue needs only a 10 percent lead over red, and none over green.
                bool isBlue  = b > 0.25f && b > r * 1.1f && !isRed;
                bool isBlack = r < 0.15f && g < 0.15f && b < 0.15f;

                // The checks are ordered red, black, blue, so a color matching more than one
                // rule takes the first.
                if (isRed)
                {
                    mat.SetColor("_Color", new Color(0.15f, r * 0.9f, 0.15f, c.a));
                    changed = true;
                }
                else if (isBlack)
                {
                    mat.SetColor("_Color", new Color(0.85f, 0.87f, 0.85f, c.a));
                    changed = true;
                }
                else if (isBlue)
                {
                    // Blue keeps its brightness as a reddish tone. For example, (0.2, 0.3, 0.7)
                    // has lum 0.314 and becomes about (0.53, 0.18, 0.18).
                    float lum = r * 0.30f + g * 0.59f + b * 0.11f;
                    mat.SetColor("_Color", new Color(
                        Mathf.Clamp01(lum * 1.2f + 0.15f),
                        Mathf.Clamp01(lum * 0.40f + 0.05f),
                        Mathf.Clamp01(lum * 0.40f + 0.05f), c.a));
                    changed = true;
                }
            }

            if (mat.mainTexture is Texture2D tex)
            {
                int texId = tex.GetInstanceID();
                // A cached copy means this texture was already recolored. The copy is reused and
                // the material counts as changed.
                if (s_tintedTextureCache.TryGetValue(texId, out Texture2D cached))
                {
                    mat.mainTexture = cached;
                    return true;
                }

                // The source may not be readable on the CPU, so it is drawn into a temporary
                // render target and read back into a new texture. The previously active target is
                // restored before the temporary one is released.
                RenderTexture tmp = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(tex, tmp);
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = tmp;
                Texture2D readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
                readable.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(tmp);

                Color[] pixels = readable.GetPixels();
                bool pixelsChanged = false;

                for (int i = 0; i < pixels.Length; i++)
                {
                    Color px = pixels[i];
                    if (px.a < 0.01f) continue;

                    float lum = px.r * 0.30f + px.g * 0.59f + px.b * 0.11f;
                    bool isRed = px.r > 0.4f && px.r > px.g * 1.5f && px.r > px.b * 1.5f;
                    bool isBlue  = px.b > 0.25f && px.b > px.r * 1.1f && !isRed;
                    // Pixels use a stricter black threshold than material colors, 0.12 instead of
                    // 0.15, and must be mostly opaque.
                    bool isBlack = px.r < 0.12f && px.g < 0.12f && px.b < 0.12f && px.a > 0.5f;

                    if (isRed)
                    {
                        // Red pixels become a green of similar brightness. For example, (0.8, 0.2,
                        // 0.1) has lum about 0.369 and becomes about (0.09, 0.36, 0.09).
                        pixels[i] = new Color(
                            Mathf.Clamp01(lum * 0.25f),
                            Mathf.Clamp01(lum * 0.85f + 0.05f),
                            Mathf.Clamp01(lum * 0.25f), px.a);
                        pixelsChanged = true;
                    }
                    else if (isBlack)
                    {
                        pixels[i] = new Color(
                            Mathf.Clamp01(0.80f + lum * 0.15f),
                            Mathf.Clamp01(0.82f + lum * 0.15f),
                            Mathf.Clamp01(0.80f + lum * 0.15f), px.a);
                        pixelsChanged = true;
                    }
                    else if (isBlue)
                    {
                        pixels[i] = new Color(
                            Mathf.Clamp01(lum * 1.2f + 0.15f),
                            Mathf.Clamp01(lum * 0.40f + 0.05f),
                            Mathf.Clamp01(lum * 0.40f + 0.05f), px.a);
                        pixelsChanged = true;
                    }
                }

                if (pixelsChanged)
                {
                    readable.SetPixels(pixels);
                    readable.Apply();
                    s_tintedTextureCache[texId] = readable;
                    mat.mainTexture = readable;
                    changed = true;
                }
                else
                {
                    // An unchanged copy is discarded and not cached, so a later pass reads the
                    // texture again.
                    Destroy(readable);
                }
            }

            return changed;
        }
    }
}
