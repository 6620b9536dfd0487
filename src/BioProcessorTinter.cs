using System.Collections.Generic;
using UnityEngine;

namespace RecipesPP;

/// <summary>
/// Tints the textures of the child mesh renderers at render time so that the
/// Bio Processor showcase displays its contents in distinct colours.
///
/// Two tinting steps are combined:
///   1. Blue/cyan pixels are shifted towards green.
///   2. Flat-colour faces (low saturation, mid brightness) are shifted towards red.
///
/// The component polls every 30 frames for up to 3 successful tint passes,
/// which covers textures that finish loading later.
/// </summary>
public class BioProcessorTinter : MonoBehaviour
{
    private int _skipFrames;
    private int _successCount;
    private static readonly Dictionary<int, Texture2D> s_tintedTextureCache = new Dictionary<int, Texture2D>();

    private void LateUpdate()
    {
        // Stops after three passes that tinted something; a pass that finds nothing does not
        // count, so polling continues until three do.
        if (_successCount >= 3) { return; }
        if (_skipFrames > 0) { _skipFrames--; return; }
        // Waits 30 frames before the next pass, giving late-loading textures time to arrive.
        _skipFrames = 30;
        if (TintRenderers(base.gameObject)) { _successCount++; }
    }

    // Reading renderer.materials made instances that belong to this object, so they are
    // destroyed with it.
    private void OnDestroy()
    {
        foreach (MeshRenderer r in gameObject.GetComponentsInChildren<MeshRenderer>(true))
        {
            foreach (Material mat in r.materials) { Object.Destroy(mat); }
        }
    }

    private static bool TintRenderers(GameObject go)
    {
        bool any = false;
        foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>())
        {
            // Reading r.materials gives per-renderer material instances, so renaming or
            // retexturing them does not touch the shared materials.
            Material[] mats = r.materials;
            bool dirty = false;
            for (int i = 0; i < mats.Length; i++)
            {
                // The "_tinted" suffix keeps a later pass from tinting an already tinted material
                // a second time.
                if (mats[i] == null || mats[i].name.Contains("_tinted")) { continue; }
                if (TintMaterial(mats[i]))
                {
                    mats[i].name += "_tinted";   // marks it as done
                    dirty = true;
                }
            }
            if (dirty) { any = true; }
        }
        return any;
    }

    private static bool TintMaterial(Material mat)
    {
        Texture src = mat.mainTexture;
        Texture2D tex2d = src as Texture2D;
        if (tex2d == null) { return false; }
        int instanceId = tex2d.GetInstanceID();

        // The cache is keyed by source texture instance id, so materials sharing a texture reuse
        // one tinted copy instead of tinting it again.
        if (s_tintedTextureCache.TryGetValue(instanceId, out Texture2D cached))
        {
            mat.mainTexture = cached;
            return true;
        }

        // Blit into a temporary render texture so ReadPixels can copy the pixels even when the
        // source texture is not CPU-readable.
        RenderTexture rt = RenderTexture.GetTemporary(tex2d.width, tex2d.height, 0, RenderTextureFormat.ARGB32);
        Graphics.Blit(src, rt);
        // ReadPixels reads from the active render texture, so the previous one is saved and
        // restored afterwards to leave other rendering unaffected.
        RenderTexture prev = RenderTexture.active;
        RenderTexture.active = rt;
        Texture2D readable = new Texture2D(tex2d.width, tex2d.height, TextureFormat.RGBA32, mipChain: false);
        readable.ReadPixels(new Rect(0, 0, tex2d.width, tex2d.height), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(rt);

        Color[] pixels = readable.GetPixels();
        bool changed = false;
        for (int i = 0; i < pixels.Length; i++)
        {
            Color c = pixels[i];
            if (c.a < 0.01f) { continue; }
            if (ClassifyColor(c, out Color result)) { pixels[i] = result; changed = true; }
        }
        if (changed)
        {
            readable.SetPixels(pixels);
            readable.Apply();
            s_tintedTextureCache[instanceId] = readable;
            mat.mainTexture = readable;
            return true;
        }
        // Nothing changed, so the readable copy is neither cached nor used and is destroyed.
        Object.Destroy(readable);
        return false;
    }

    public static bool ClassifyColor(Color c, out Color result)
    {
        result = c;
        // Weighted luminance; for example, pure blue gives 0.11 and white gives 1.0.
        float L = c.r * 0.30f + c.g * 0.59f + c.b * 0.11f;
        if (L < 0.05f) { return false; }   // near-black: leave alone

        // Step 1 — blue/cyan: shift towards green.
        if (c.b > 0.35f && c.b > c.r * 1.15f)
        {
            // The further blue exceeds red, the stronger the shift; a gap of 0.4 or more gives the
            // full shift.
            float t = Mathf.Clamp01((c.b - c.r) * 2.5f);
            result = new Color(
                Mathf.Clamp01(Mathf.Lerp(c.r, L * 0.15f, t)),
                Mathf.Clamp01(Mathf.Lerp(c.g, L * 0.55f + 0.08f, t)),
                Mathf.Clamp01(Mathf.Lerp(c.b, L * 0.15f, t)),
                c.a);
            return true;
        }

        // Step 2 — flat-colour detection: low saturation + mid brightness
        // gets shifted towards red so it's visually distinct.
        float saturation = 1f - Mathf.Min(c.r, Mathf.Min(c.g, c.b))
                                 / Mathf.Max(c.r, Mathf.Max(c.g, c.b, 0.001f));
        if (L > 0.25f && L < 0.70f && saturation < 0.20f)
        {
            // Darker greys shift more: L 0.3 gives t 0.8, while L 0.65 gives t 0.1.
            float t = Mathf.Clamp01((0.70f - L) * 2f);
            result = new Color(
                Mathf.Clamp01(Mathf.Lerp(c.r, L * 0.80f + 0.12f, t)),
                Mathf.Clamp01(Mathf.Lerp(c.g, L * 0.15f, t)),
                Mathf.Clamp01(Mathf.Lerp(c.b, L * 0.12f, t)),
                c.a);
            return true;
        }

        return false;   // otherwise leave unchanged
    }
}
