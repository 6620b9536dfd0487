using System.Collections.Generic;
using UnityEngine;

namespace RecipesPP;

/// <summary>
/// Tints a model's renderers green at runtime. Each MeshRenderer's materials are
/// recolored independently. Retries every 30 frames until a few tints have succeeded,
/// since the model may not be loaded yet when the component starts.
/// </summary>
public class SyntStationTinter : MonoBehaviour
{
    private const int MaxSuccessTints = 3; // tint only a few times in case of material reloads

    private int _skipFrames;
    private int _successCount;

    private void LateUpdate()
    {
        // After three successful passes the component stops working entirely, even if materials
        // are later replaced.
        if (_successCount >= MaxSuccessTints)
            return;

        if (_skipFrames > 0)
        {
            _skipFrames--;
            return;
        }
        // Reset before tinting, so a failed attempt also waits 30 frames instead of retrying every
        // frame.
        _skipFrames = 30; // every 30 frames until we've tinted the max times

        if (TintRenderers(gameObject))
            _successCount++;
    }

    // Reading renderer.materials made instances that belong to this object, so they are
    // destroyed with it.
    private void OnDestroy()
    {
        foreach (MeshRenderer renderer in gameObject.GetComponentsInChildren<MeshRenderer>(true))
            foreach (Material material in renderer.materials)
                Object.Destroy(material);
    }

    private static readonly Dictionary<int, Texture2D> s_tintedTextureCache = new Dictionary<int, Texture2D>();

    private static bool TintRenderers(GameObject go)
    {
        bool tinted = false;

        MeshRenderer[] renderers = go.GetComponentsInChildren<MeshRenderer>();
        foreach (var renderer in renderers)
        {
            // .materials gives us a copy of each material, so we can modify without affecting other instances
            Material[] materials = renderer.materials;
            bool anyChanged = false;
            for (int i = 0; i < materials.Length; i++)
            {
                // The "_tinted" suffix makes repeated passes skip materials already recolored, so
                // colors are not shifted twice.
                if (materials[i] == null || materials[i].name.Contains("_tinted"))
                    continue;
                if (TintMaterial(materials[i]))
                {
                    materials[i].name += "_tinted"; // mark so we don't re-tint the same instance
                    anyChanged = true;
                }
            }

            if (anyChanged)
            {
                tinted = true;
            }
        }

        return tinted;
    }

    private static bool TintMaterial(Material mat)
    {
        bool changed = false;

        // _Color: body-colored tints become green, near-white tints become light gray.
        if (mat.HasProperty("_Color"))
        {
            Color c = mat.GetColor("_Color");
            // Body color means a reddish tone: red above 0.5, at least 1.5 times blue, and above
            // green. Example (0.8, 0.4, 0.3) qualifies; (0.6, 0.7, 0.2) does not.
            bool isBodyColor = c.r > 0.5f && c.r > c.b * 1.5f && c.g < c.r;
            bool isWhiteColor = c.r > 0.7f && c.g > 0.7f && c.b > 0.7f
                && Mathf.Abs(c.r - c.g) < 0.15f && Mathf.Abs(c.r - c.b) < 0.15f;
            if (isBodyColor)
            {
                mat.SetColor("_Color", new Color(0.17f, 0.63f, 0.23f, c.a));
                changed = true;
            }
            else if (isWhiteColor)
            {
                mat.SetColor("_Color", new Color(0.82f, 0.84f, 0.82f, c.a));
                changed = true;
            }
        }

        // Main texture: remap per pixel, keeping each pixel's luminance.
        Texture2D tex = mat.mainTexture as Texture2D;
        if (tex != null)
        {
            int instanceId = tex.GetInstanceID();
            // Keyed by the source texture's instance ID, so every material sharing that texture
            // reuses one tinted copy; the cache is static and never cleared.
            if (s_tintedTextureCache.TryGetValue(instanceId, out Texture2D cached))
            {
                mat.mainTexture = cached;
                return true;
            }

            // Blitting through a RenderTexture copies the texture even when it is not
            // CPU-readable, which GetPixels on the original would require.
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt);
            RenderTexture prev = RenderTexture.active;
            RenderTexture.active = rt;

            Texture2D readable = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0);
            // The previous active target is restored before release so later rendering is
            // unaffected.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            Color[] pixels = readable.GetPixels();
            bool texChanged = false;
            for (int i = 0; i < pixels.Length; i++)
            {
                Color p = pixels[i];
                // Nearly transparent pixels are left as they are.
                if (p.a < 0.01f) continue;

                // Weighted luminance; pixel (0.8, 0.4, 0.2) gives 0.24 + 0.236 + 0.022 = 0.498.
                float luma = p.r * 0.3f + p.g * 0.59f + p.b * 0.11f;
                // Max is floored at 0.001 to avoid dividing by zero on black pixels.
                float saturation = 1f - Mathf.Min(p.r, p.g, p.b) / Mathf.Max(p.r, p.g, p.b, 0.001f);
                bool isBodyPixel = p.r > 0.4f && p.r > p.b * 1.5f && luma > 0.2f && saturation > 0.15f;
                bool isWhitePixel = p.r > 0.7f && p.g > 0.7f && p.b > 0.7f && saturation < 0.12f;
                if (isBodyPixel)
                {
                    pixels[i] = new Color(
                        Mathf.Clamp01(luma * 0.23f),
                        Mathf.Clamp01(luma * 0.8f + 0.06f),
                        Mathf.Clamp01(luma * 0.29f),
                        p.a);
                    texChanged = true;
                }
                else if (isWhitePixel)
                {
                    pixels[i] = new Color(
                        Mathf.Clamp01(luma * 0.88f),
                        Mathf.Clamp01(luma * 0.9f),
                        Mathf.Clamp01(luma * 0.88f),
                        p.a);
                    texChanged = true;
                }
            }

            if (texChanged)
            {
                // Include alpha: cutout decal textures rely on it.
                readable.SetPixels(pixels);
                readable.Apply();
                s_tintedTextureCache[instanceId] = readable;
                mat.mainTexture = readable;
                changed = true;
            }
            else
            {
                // Unchanged copies are destroyed, so only tinted textures stay alive in the cache.
                Object.Destroy(readable);
            }
        }

        return changed;
    }
}
