// Stand-in for Unity's textures: Texture, Texture2D, RenderTexture, Graphics.Blit, Sprite and ImageConversion (real PNG/JPEG via StbImageSharp/StbImageWriteSharp).
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, BGRA32 = 14, R8 = 63 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11, R8 = 16, BGRA32 = 20, RGB565 = 4 }
    public enum SpriteMeshType { FullRect, Tight }

    /// <summary>Base of all textures; pixels are kept as Color32 rows, row 0 at the bottom as in Unity.</summary>
    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] pixels;
        public virtual int width { get => w; set => w = value; }
        public virtual int height { get => h; set => h = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public Vector2 texelSize => new Vector2(1f / Math.Max(1, w), 1f / Math.Max(1, h));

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
        static Texture2D white, black;
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;
        public int mipmapCount => 1;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Reset(width, height, textureFormat); }

        public static Texture2D whiteTexture => white ??= Filled(Color.white);
        public static Texture2D blackTexture => black ??= Filled(Color.black);
        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); Array.Fill(t.Pixels, (Color32)c); return t; }

        internal void Reset(int width, int height, TextureFormat textureFormat)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must not be negative.");
            w = width; h = height; format = textureFormat; pixels = new Color32[w * h];
            if (!HasAlpha(format)) Array.Fill(pixels, new Color32(0, 0, 0, 255));
        }

        static bool HasAlpha(TextureFormat f) => f != TextureFormat.RGB24 && f != TextureFormat.RGB565 && f != TextureFormat.R8 && f != TextureFormat.R16;
        Color32 Store(Color32 c) { if (!HasAlpha(format)) c.a = 255; return c; }

        public Color GetPixel(int x, int y) => Pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) Pixels[y * w + x] = Store(color); }
        public Color GetPixelBilinear(float u, float v) => Sample(u, v);
        public Color[] GetPixels() => Array.ConvertAll(Pixels, c => (Color)c);
        public Color32[] GetPixels32() => (Color32[])Pixels.Clone();
        public void SetPixels(Color[] colors) { if (colors.Length != w * h) throw new ArgumentException("Array size does not match the texture."); for (int i = 0; i < colors.Length; i++) Pixels[i] = Store(colors[i]); }
        public void SetPixels32(Color32[] colors) { if (colors.Length != w * h) throw new ArgumentException("Array size does not match the texture."); for (int i = 0; i < colors.Length; i++) Pixels[i] = Store(colors[i]); }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        internal void MarkNonReadable() => isReadable = false;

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

        static int Bytes(TextureFormat f) => f switch { TextureFormat.Alpha8 or TextureFormat.R8 => 1, TextureFormat.RGB24 => 3, TextureFormat.ARGB4444 or TextureFormat.RGB565 or TextureFormat.R16 => 2, _ => 4 };

        /// <summary>Raw bytes in the texture's format, rows bottom-up (RGBA32, ARGB32, BGRA32, RGB24, Alpha8/R8).</summary>
        public void LoadRawTextureData(byte[] data)
        {
            int n = Bytes(format);
            if (data == null || data.Length < w * h * n) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
            var p = Pixels;
            for (int i = 0, o = 0; i < p.Length; i++, o += n)
                p[i] = format switch
                {
                    TextureFormat.RGB24 => new Color32(data[o], data[o + 1], data[o + 2], 255),
                    TextureFormat.ARGB32 => new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]),
                    TextureFormat.BGRA32 => new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]),
                    TextureFormat.Alpha8 => new Color32(255, 255, 255, data[o]),
                    TextureFormat.R8 => new Color32(data[o], 0, 0, 255),
                    _ => new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]),
                };
        }

        public byte[] GetRawTextureData()
        {
            int n = Bytes(format); var p = Pixels; var data = new byte[p.Length * n];
            for (int i = 0, o = 0; i < p.Length; i++, o += n)
            {
                var c = p[i];
                switch (format)
                {
                    case TextureFormat.RGB24: data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; break;
                    case TextureFormat.ARGB32: data[o] = c.a; data[o + 1] = c.r; data[o + 2] = c.g; data[o + 3] = c.b; break;
                    case TextureFormat.BGRA32: data[o] = c.b; data[o + 1] = c.g; data[o + 2] = c.r; data[o + 3] = c.a; break;
                    case TextureFormat.Alpha8: data[o] = c.a; break;
                    case TextureFormat.R8: data[o] = c.r; break;
                    default: if (n == 4) { data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a; } break;
                }
            }
            return data;
        }
    }

    /// <summary>PNG/JPEG decoding into a Texture2D and encoding from one, as Unity's ImageConversion extension methods.</summary>
    public static class ImageConversion
    {
        /// <summary>Decodes PNG or JPEG data, resizing the texture; returns false (texture untouched) for anything else.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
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
            if (markNonReadable) tex.MarkNonReadable();
            return true;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static byte[] EncodeToPNG(this Texture2D tex) => Encode(tex, false, 0);
        public static byte[] EncodeToJPG(this Texture2D tex) => Encode(tex, true, 75);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => Encode(tex, true, Mathf.Clamp(quality, 1, 100));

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
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        bool created;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; this.depth = depth; this.format = format; }

        public bool Create() { created = true; _ = Pixels; return true; }
        public bool IsCreated() => created;
        public void Release() { created = false; pixels = null; if (active == this) active = null; }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) => GetTemporary(width, height, depthBuffer, RenderTextureFormat.Default);
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) { var t = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" }; t.Create(); return t; }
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
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public bool packed => false;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        /// <summary>pivot is normalised (0..1) as in Unity; Sprite.pivot reports it in pixels.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border, name = texture.name };
        }
    }
}
