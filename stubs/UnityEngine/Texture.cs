// Stand-in for the Unity engine's API, for running the mod outside the game.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point,
        Bilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public enum RenderTextureFormat
    {
        ARGB32
    }

    /// Holds the pixels on the CPU, row 0 at the bottom: pixel (x, y) is pixels[y * width + x].
    public class Texture : Object
    {
        internal int w;
        internal int h;
        internal Color[] pixels = new Color[0];

        internal Texture()
        {
        }

        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal void Resize(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Texture size must be positive");
            w = width;
            h = height;
            pixels = new Color[width * height];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public Color[] GetPixels()
        {
            return (Color[])pixels.Clone();
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null) throw new ArgumentNullException(nameof(colors));
            if (colors.Length != pixels.Length) throw new ArgumentException("SetPixels needs width * height colours", nameof(colors));
            Array.Copy(colors, pixels, pixels.Length);
        }

        // A pixel outside the texture is ignored.
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            pixels[y * w + x] = color;
        }

        // Everything here reads the CPU pixels directly, so there is nothing to upload.
        public void Apply()
        {
        }

        // Copies the source rectangle of RenderTexture.active to (destX, destY); parts outside
        // either texture are skipped.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            if (IsDead(src)) throw new InvalidOperationException("ReadPixels needs RenderTexture.active to be set");
            int sx0 = (int)source.x, sy0 = (int)source.y, rw = (int)source.width, rh = (int)source.height;
            for (int j = 0; j < rh; j++)
            {
                int sy = sy0 + j, dy = destY + j;
                if (sy < 0 || sy >= src.h || dy < 0 || dy >= h) continue;
                for (int i = 0; i < rw; i++)
                {
                    int sx = sx0 + i, dx = destX + i;
                    if (sx < 0 || sx >= src.w || dx < 0 || dx >= w) continue;
                    pixels[dy * w + dx] = src.pixels[sy * src.w + sx];
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        internal RenderTexture(int width, int height)
        {
            Resize(width, height);
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            Destroy(temp);
        }
    }

    public static class Graphics
    {
        // Copies source into dest, nearest-neighbour when the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source is null) throw new ArgumentNullException(nameof(source));
            if (dest is null) throw new ArgumentNullException(nameof(dest));
            var sp = (Color[])source.pixels.Clone();
            int sw = source.w, sh = source.h;
            if (sw == 0 || sh == 0) return;
            for (int y = 0; y < dest.h; y++)
            {
                int sy = (int)((long)y * sh / dest.h);
                for (int x = 0; x < dest.w; x++)
                {
                    int sx = (int)((long)x * sw / dest.w);
                    dest.pixels[y * dest.w + x] = sp[sy * sw + sx];
                }
            }
        }
    }

    public static class ImageConversion
    {
        // Decodes image data (PNG, JPEG) into tex, resizing it; false (tex unchanged) for data that
        // StbImageSharp cannot decode.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (tex is null) throw new ArgumentNullException(nameof(tex));
            ImageResult img;
            try
            {
                img = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            int iw = img.Width, ih = img.Height;
            tex.Resize(iw, ih);
            // The decoded rows run top to bottom; the texture's row 0 is the bottom one.
            for (int y = 0; y < ih; y++)
            {
                int srcRow = ih - 1 - y;
                for (int x = 0; x < iw; x++)
                {
                    int o = (srcRow * iw + x) * 4;
                    tex.pixels[y * iw + x] = new Color(img.Data[o] / 255f, img.Data[o + 1] / 255f, img.Data[o + 2] / 255f, img.Data[o + 3] / 255f);
                }
            }
            return true;
        }
    }
}
