using System.Collections.Generic;
using UnityEngine;

namespace RecipesPP;

/// <summary>
/// MonoBehaviour that tints the materials and textures of this object in Liquid Coal colors.
///
/// Delay/retry logic:
///  - Waits 30 frames after each attempt so renderers are fully instantiated
///  - Re-runs to catch any child objects instantiated later
///  - Stops after 3 attempts that tinted something new
/// </summary>
public class LiquidCoalGeneratorTinter : MonoBehaviour
{
	// Cache tinted textures so we don't re-blit on every retry
	private static readonly Dictionary<int, Texture2D> s_tintedTextureCache = new Dictionary<int, Texture2D>();

	private int _skipFrames = 0;
	private int _successCount = 0;

	private void LateUpdate()
	{
		// Stop permanently after 3 successful tint runs
		if (_successCount >= 3) return;

		if (_skipFrames > 0)
		{
			_skipFrames--;
			return;
		}

		// Set before the attempt, so a failed run also waits 30 frames.
		_skipFrames = 30; // wait ~0.5s between attempts at 60fps

		if (TintRenderers(gameObject))
			_successCount++;
	}

	// Reading renderer.materials made instances that belong to this object, so they are
	// destroyed with it.
	private void OnDestroy()
	{
		foreach (MeshRenderer renderer in gameObject.GetComponentsInChildren<MeshRenderer>(true))
			foreach (Material mat in renderer.materials)
				UnityEngine.Object.Destroy(mat);
	}

	private static bool TintRenderers(GameObject go)
	{
		bool anyNewlyTinted = false;

		// Iterate ALL MeshRenderers (not just direct children) so deeper hierarchies are covered
		foreach (MeshRenderer renderer in go.GetComponentsInChildren<MeshRenderer>())
		{
			// Reading materials gives per-renderer instances, so tinting never alters shared
			// assets.
			Material[] mats = renderer.materials;
			bool anyChanged = false;
			for (int i = 0; i < mats.Length; i++)
			{
				if (mats[i] == null) continue;
				// Skip if already tinted (name marker set by us)
				if (mats[i].name.Contains("_tinted")) continue;

				bool tinted = TintMaterial(mats[i]);
				if (tinted)
				{
					// The name suffix stops later retries from tinting the same material twice.
					mats[i].name = mats[i].name + "_tinted";
					anyChanged = true;
				}
			}
			if (anyChanged)
				anyNewlyTinted = true;
		}

		return anyNewlyTinted;
	}

	private static bool TintMaterial(Material mat)
	{
		bool changed = false;

		// ── 1. Tint solid color ─────────────────────────────────────────
		if (mat.HasProperty("_Color"))
		{
			Color c = mat.GetColor("_Color");
			// Weighted luminance, e.g. (0.5, 0.2, 0.1) gives 0.15 + 0.118 + 0.011 = 0.279.
			float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
			bool isRed = c.r > 0.4f && c.r > c.g * 1.5f && c.r > c.b * 1.5f;
			// Red takes precedence over blue.
			bool isBlue = c.b > 0.25f && c.b > c.r * 1.1f && !isRed;
			bool isDark = c.r < 0.15f && c.g < 0.15f && c.b < 0.15f;

			// Red is tested before dark and blue, so a colour matching several rules takes the
			// first branch.
			if (isRed)
			{
				mat.SetColor("_Color", new Color(
					Mathf.Clamp01(c.r * 0.55f + 0.18f),
					Mathf.Clamp01(c.g * 0.08f + 0.02f),
					Mathf.Clamp01(c.b * 0.08f + 0.02f),
					c.a));
				changed = true;
			}
			else if (isDark)
			{
				mat.SetColor("_Color", new Color(
					Mathf.Clamp01(0.12f + c.r * 0.2f),
					Mathf.Clamp01(0.06f + c.g * 0.1f),
					Mathf.Clamp01(0.06f + c.b * 0.1f),
					c.a));
				changed = true;
			}
			else if (isBlue)
			{
				mat.SetColor("_Color", new Color(
					Mathf.Clamp01(lum * 0.45f + 0.1f),
					Mathf.Clamp01(lum * 0.25f + 0.04f),
					Mathf.Clamp01(lum * 0.25f + 0.04f),
					c.a));
				changed = true;
			}
		}

		// ── 2. Blit + tint + readback main texture ──────────────────────
		Texture2D origTex = mat.mainTexture as Texture2D;
		if (origTex != null)
		{
			int texId = origTex.GetInstanceID();
			Texture2D cached;
			if (s_tintedTextureCache.TryGetValue(texId, out cached))
			{
				mat.mainTexture = cached;
				// A cache hit counts as a tint, so each new material sharing a texture still marks
				// progress.
				return true;
			}

			// Blit GPU texture into a readable RenderTexture then copy pixels back
			RenderTexture rt = RenderTexture.GetTemporary(origTex.width, origTex.height, 0, RenderTextureFormat.ARGB32);
			// Blitting lets ReadPixels copy textures that are not CPU-readable.
			Graphics.Blit(origTex, rt);
			RenderTexture prev = RenderTexture.active;
			RenderTexture.active = rt;

			Texture2D readable = new Texture2D(origTex.width, origTex.height, TextureFormat.RGBA32, false);
			readable.ReadPixels(new Rect(0, 0, origTex.width, origTex.height), 0, 0);
			// Restore the previous active target before releasing the temporary one.
			RenderTexture.active = prev;
			RenderTexture.ReleaseTemporary(rt);

			Color[] pixels = readable.GetPixels();
			bool anyTinted = false;
			for (int i = 0; i < pixels.Length; i++)
			{
				Color p = pixels[i];
				// Near-transparent pixels are left as is.
				if (p.a < 0.01f) continue;
				float lum = p.r * 0.3f + p.g * 0.59f + p.b * 0.11f;
				bool isRed = p.r > 0.4f && p.r > p.g * 1.5f && p.r > p.b * 1.5f;
				bool isBlue = p.b > 0.25f && p.b > p.r * 1.1f && !isRed;
				// Unlike the colour test, dark pixels need a 0.12 limit and mostly opaque alpha.
				bool isDark = p.r < 0.12f && p.g < 0.12f && p.b < 0.12f && p.a > 0.5f;

				if (isRed)
				{
					pixels[i] = new Color(
						Mathf.Clamp01(lum * 0.5f + 0.2f),
						Mathf.Clamp01(lum * 0.06f + 0.02f),
						Mathf.Clamp01(lum * 0.06f + 0.02f),
						p.a);
					anyTinted = true;
				}
				else if (isDark)
				{
					pixels[i] = new Color(
						Mathf.Clamp01(0.1f + lum * 0.2f),
						Mathf.Clamp01(0.04f + lum * 0.1f),
						Mathf.Clamp01(0.04f + lum * 0.1f),
						p.a);
					anyTinted = true;
				}
				else if (isBlue)
				{
					pixels[i] = new Color(
						Mathf.Clamp01(lum * 0.45f + 0.1f),
						Mathf.Clamp01(lum * 0.25f + 0.04f),
						Mathf.Clamp01(lum * 0.25f + 0.04f),
						p.a);
					anyTinted = true;
				}
			}

			if (anyTinted)
			{
				readable.SetPixels(pixels);
				readable.Apply(); // keep CPU copy (needed for caching & future blits)
				// Keyed by the source texture's instance id, so later materials reuse this copy
				// without a new blit.
				s_tintedTextureCache[texId] = readable;
				mat.mainTexture = readable;
				changed = true;
			}
			else
			{
				// Untinted copies are discarded and the material keeps its original texture.
				UnityEngine.Object.Destroy(readable);
			}
		}

		return changed;
	}
}
