// Stand-in for Unity's textures: Texture, Texture2D, RenderTexture, Graphics.Blit, Sprite and ImageConversion (real PNG/JPEG via StbImageSharp/StbImageWriteSharp).
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { RGB24, RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Bilinear }
    public enum SpriteMeshType { FullRect }

    /// <summary>Base of all textures; pixels are kept as Color32 rows, row 0 at the bottom as in Unity.</summary>
    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] pixels;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;

        internal Color32[] Pixels => pixels ??= new Color32[w * h];

        /// <summary>Bilinear sample at normalised (u, v), v = 0 at the bottom; clamped at the edges.</summary>
        internal Color Sample(float u, float v)
        {
            var p = Pixels;
            if (w == 0 || h == 0) return Color.clear;
            float fx = Mathf.Clamp(u * w - .5f, 0, w - 1), fy = Mathf.Clamp(v * h - .5f, 0, h - 1);
            int x0 = (int)fx, y0 = (int)fy, x1 = Math.Min(x0 + 1, w - 1), y1 = Math.Min(y0 + 1, h - 1);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.LerpUnclamped(p[y0 * w + x0], p[y0 * w + x1], tx), b = Color.LerpUnclamped(p[y1 * w + x0], p[y1 * w + x1], tx);
            return Color.LerpUnclamped(a, b, ty);
        }
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored and no mip levels are kept, unlike Unity, which allocates a mip
        /// chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { Reset(width, height, textureFormat); }

        internal void Reset(int width, int height, TextureFormat textureFormat)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must not be negative.");
            w = width; h = height; format = textureFormat; pixels = new Color32[w * h];
            if (!HasAlpha(format)) Array.Fill(pixels, new Color32(0, 0, 0, 255));
        }

        static bool HasAlpha(TextureFormat f) => f != TextureFormat.RGB24;
        Color32 Store(Color32 c) { if (!HasAlpha(format)) c.a = 255; return c; }

        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) Pixels[y * w + x] = Store(color); }
        public void Apply() => Apply(true, false);
        /// <summary>
        /// Apply does nothing here, because the encoders, Sample and Blit read the pixel array
        /// directly, whereas Unity only uploads pixels to the GPU on Apply and drops the CPU copy
        /// when makeNoLongerReadable is true.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>Copies a rectangle of RenderTexture.active (bottom-left origin) into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            if (from == null) return; // the screen keeps no pixels here
            var src = from.Pixels;
            int sx = (int)source.x, sy = (int)source.y, sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= from.w || fy >= from.h || tx < 0 || ty < 0 || tx >= w || ty >= h) continue;
                    Pixels[ty * w + tx] = Store(src[fy * from.w + fx]);
                }
        }

        static int Bytes(TextureFormat f) => f switch { TextureFormat.RGB24 => 3, _ => 4 };

        /// <summary>Raw bytes in the texture's format, rows bottom-up (RGBA32, RGB24).</summary>
        public void LoadRawTextureData(byte[] data)
        {
            int n = Bytes(format);
            if (data == null || data.Length < w * h * n) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            var p = Pixels;
            for (int i = 0, o = 0; i < p.Length; i++, o += n)
                p[i] = format switch
                {
                    TextureFormat.RGB24 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                    _ => new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]),
                };
        }
    }

    /// <summary>PNG/JPEG decoding into a Texture2D and encoding from one, as Unity's ImageConversion extension methods.</summary>
    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG data, resizing the texture; returns false (texture untouched) for anything else.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            // markNonReadable is ignored and the texture stays readable, unlike Unity, which frees
            // the pixel copy when it is true.
            if (tex == null) throw new ArgumentNullException(nameof(tex));
            if (data == null || data.Length < 4) return false;
            bool png = data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47, jpeg = data[0] == 0xFF && data[1] == 0xD8;
            if (!png && !jpeg) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (image?.Data == null || image.Width <= 0 || image.Height <= 0) return false;
            tex.Reset(image.Width, image.Height, jpeg ? TextureFormat.RGB24 : TextureFormat.RGBA32);
            var p = tex.Pixels; var d = image.Data; int w = image.Width, hgt = image.Height;
            for (int y = 0; y < hgt; y++)
            {
                int row = (hgt - 1 - y) * w * 4; // stb rows run top-down
                for (int x = 0; x < w; x++, row += 4) p[y * w + x] = new Color32(d[row], d[row + 1], d[row + 2], d[row + 3]);
            }
            return true;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex, false, 0);
        public static byte[] EncodeToJPG(this Texture2D tex) => Encode(tex, true, 75);

        static byte[] Encode(Texture2D tex, bool jpeg, int quality)
        {
            bool alpha = !jpeg && tex.format != TextureFormat.RGB24;
            int n = alpha ? 4 : 3, w = tex.width, h = tex.height;
            var p = tex.Pixels; var d = new byte[w * h * n];
            for (int y = 0; y < h; y++)
            {
                int o = (h - 1 - y) * w * n; // encoders want top-down rows
                for (int x = 0; x < w; x++, o += n)
                {
                    var c = p[y * w + x]; d[o] = c.r; d[o + 1] = c.g; d[o + 2] = c.b; if (alpha) d[o + 3] = c.a;
                }
            }
            using var output = new MemoryStream();
            var components = alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue;
            var writer = new StbImageWriteSharp.ImageWriter();
            if (jpeg) writer.WriteJpg(d, w, h, components, output, quality); else writer.WritePng(d, w, h, components, output);
            return output.ToArray();
        }
    }

    /// <summary>A render target that keeps its pixels, so ReadPixels and Graphics.Blit work on plain memory.</summary>
    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;

        /// <summary>
        /// depth is ignored and no depth buffer is kept, unlike Unity.
        /// </summary>
        public RenderTexture(int width, int height, int depth) { w = width; h = height; }

        public bool Create() { _ = Pixels; return true; }
        public void Release() { pixels = null; if (active == this) active = null; }
        /// <summary>
        /// Each call makes a new texture, whereas Unity hands back a pooled one of matching size
        /// when one is free.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) { var t = new RenderTexture(width, height, depthBuffer) { name = "TempBuffer" }; t.Create(); return t; }
        public static void ReleaseTemporary(RenderTexture temp) { if (temp != null) { temp.Release(); Destroy(temp); } }
        internal void Fill(Color c) => Array.Fill(Pixels, (Color32)c);
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest, scaled bilinearly to dest's size; a null dest (the screen) is ignored.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source == null || dest == null) return;
            var p = dest.Pixels; int w = dest.w, h = dest.h;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    p[y * w + x] = source.Sample((x + .5f) / w, (y + .5f) / h);
        }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            // Only the name is kept; rect, pivot, pixelsPerUnit and border are ignored, whereas a
            // Unity sprite keeps its texture and these values.
            return new Sprite { name = texture.name };
        }
    }
}
