using UnityEngine;
using System.Collections.Generic;

namespace RecipesPP
{
    /// <summary>
    /// Attaches to Liquifier GameObjects at runtime and recolors warm brown/rust
    /// tinted materials and textures. Runs in LateUpdate, retrying every 30 frames,
    /// and stops doing work once three passes have tinted something.
    ///
    /// Works with any mesh renderers in the hierarchy regardless of which LOD is active.
    /// </summary>
    public class LiquifierTinter : MonoBehaviour
    {
        // Cache tinted textures to avoid repeated GPU readbacks.
        private static readonly Dictionary<int, Texture2D> s_tintedTextureCache = new Dictionary<int, Texture2D>();

        private int _skipFrames = 0;
        private int _successCount = 0; // stop once three passes have tinted something

        private void LateUpdate()
        {
            // Three successful passes are the cap. After that this component costs only one
            // comparison per frame.
            if (_successCount >= 3) return;

            // Throttle retries between passes.
            if (_skipFrames > 0) { _skipFrames--; return; }
            // Reset before tinting, so a pass that finds nothing still waits 30 frames before the
            // next try.
            _skipFrames = 30; // retry every 30 frames

            if (TintRenderers(gameObject))
                _successCount++;
        }

        // Reading renderer.materials made instances that belong to this object, so they are
        // destroyed with it.
        private void OnDestroy()
        {
            foreach (var renderer in gameObject.GetComponentsInChildren<MeshRenderer>(true))
                foreach (var mat in renderer.materials)
                    Object.Destroy(mat);
        }

        /// <summary>
        /// Returns true if any material on any child MeshRenderer changed in this pass. Renderers
        /// added later are picked up on the next retry.
        /// </summary>
        private static bool TintRenderers(GameObject go)
        {
            bool tintedAny = false;
            foreach (var renderer in go.GetComponentsInChildren<MeshRenderer>())
            {
                // renderer.materials returns per-renderer material instances.
                var mats = renderer.materials;
                bool modified = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] == null) continue;
                    // The "_tinted" suffix marks instances already processed, so repeated passes
                    // never tint the same colour twice.
                    if (mats[i].name.Contains("_tinted")) continue;
                    if (TintMaterial(mats[i]))
                    {
                        // The material was changed in place. The name suffix is what stops the
                        // next pass from tinting it again.
                        mats[i].name += "_tinted";
                        modified = true;
                    }
                }
                if (modified)
                    tintedAny = true;
            }
            return tintedAny;
        }

        private static bool TintMaterial(Material mat)
        {
            bool changed = false;

            // Flat color tint
            if (mat.HasProperty("_Color") && ClassifyColor(mat.GetColor("_Color"), out Color newColor))
            {
                mat.SetColor("_Color", newColor);
                changed = true;
            }

            // Texture tint.
            // Result is cached so we only pay the cost once per unique texture asset.
            var srcTex = mat.mainTexture as Texture2D;
            if (srcTex != null)
            {
                int key = srcTex.GetInstanceID();
                if (s_tintedTextureCache.TryGetValue(key, out var cached))
                {
                    mat.mainTexture = cached;
                    // A cache hit counts as a change, so the material gets the "_tinted" mark. The
                    // key is the source texture, so many materials that share one asset reuse a
                    // single tinted copy.
                    return true; // already tinted — don't run again
                }

                // Blit to a temporary RenderTexture so the pixels can be read back.
                var tempRT = RenderTexture.GetTemporary(srcTex.width, srcTex.height, 0, RenderTextureFormat.ARGB32);
                Graphics.Blit(srcTex, tempRT);
                // ReadPixels reads from RenderTexture.active. The previous target is restored
                // afterwards so other rendering is not disturbed.
                var prev = RenderTexture.active;
                RenderTexture.active = tempRT;

                var rw = new Texture2D(srcTex.width, srcTex.height, TextureFormat.RGBA32, false);
                rw.ReadPixels(new Rect(0, 0, srcTex.width, srcTex.height), 0, 0);
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(tempRT);

                var pixels = rw.GetPixels();
                bool pixChanged = false;
                for (int i = 0; i < pixels.Length; i++)
                {
                    var c = pixels[i];
                    // Pixels that are almost fully transparent are skipped, because recolouring
                    // them would have no visible effect.
                    if (c.a < 0.01f) continue;
                    if (ClassifyColor(c, out Color nc))
                    {
                        pixels[i] = nc;
                        pixChanged = true;
                    }
                }
                if (pixChanged)
                {
                    rw.SetPixels(pixels);
                    rw.Apply();
                    // Only textures that were actually changed are cached and kept. When nothing
                    // changed, the readback copy is destroyed so it does not leak.
                    s_tintedTextureCache[key] = rw;
                    mat.mainTexture = rw;
                    changed = true;
                }
                else
                {
                    Object.Destroy(rw);
                }
            }

            return changed;
        }

        /// <summary>
        /// Returns true and an output colour if c is a warm (non-cyan) pixel.
        /// Near-black pixels and cyan/teal/neutral pixels are left unchanged.
        /// Saturated rust pixels require:
        ///   - R meaningfully above B
        ///   - Significant saturation (not washed-out grey)
        ///   - R above 0.5 and at least 25% above B
        /// Other warm pixels are shifted toward a cool blue tone.
        /// </summary>
        public static bool ClassifyColor(Color c, out Color result)
        {
            result = c;

            // Weighted luminance: for example, (0.6, 0.3, 0.2) gives 0.18 + 0.177 + 0.022 = 0.379.
            float lum = c.r * 0.30f + c.g * 0.59f + c.b * 0.11f;
            if (lum < 0.05f) return false; // near-black — leave alone

            // R must be meaningfully above B to indicate a non-cyan hue
            float rb = c.r - c.b;
            if (rb <= 0.06f) return false; // cyan/teal/neutral — leave alone

            // The 0.001 floor keeps max above zero, so the min/max division cannot divide by zero
            // on black input.
            float max = Mathf.Max(new[] { c.r, c.g, c.b, 0.001f });
            float min = Mathf.Min(new[] { c.r, c.g, c.b });
            float sat = 1f - min / max;

            // ── Selective rust: only saturated, bright, warm-dominant pixels
            bool isRust = rb > 0.12f
                       && sat > 0.18f
                       && c.r > 0.50f
                       && c.r > c.b * 1.25f;  // warm-dominant: R > 1.25×B

            if (isRust)
            {
                // Push toward a bright red tone scaled by luminance.
                float blend = Mathf.Clamp01(rb * 3.0f);
                // Alpha is always kept. Every channel is clamped to 0..1 because the targets
                // scaled from luminance can go past 1.
                result = new Color(
                    Mathf.Clamp01(Mathf.Lerp(c.r, lum * 1.30f + 0.10f, blend)),
                    Mathf.Clamp01(Mathf.Lerp(c.g, lum * 0.15f + 0.02f, blend)),
                    Mathf.Clamp01(Mathf.Lerp(c.b, lum * 0.15f + 0.02f, blend)),
                    c.a);
                return true;
            }

            // Other warm pixels: shift toward a cool blue tone.
            float shift = Mathf.Clamp01(rb * 2.5f);
            result = new Color(
                Mathf.Clamp01(Mathf.Lerp(c.r, lum * 0.30f + 0.05f, shift)),
                Mathf.Clamp01(Mathf.Lerp(c.g, lum * 0.38f + 0.08f, shift)),
                Mathf.Clamp01(Mathf.Lerp(c.b, lum * 0.78f + 0.12f, shift)),
                c.a);
            return true;
        }
    }
}
