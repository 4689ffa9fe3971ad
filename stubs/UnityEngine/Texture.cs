// Stand-in for Unity's textures (Texture, Texture2D, RenderTexture and their format/filter enums): CPU pixel arrays, bottom row first.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11 }
    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        int w, h;
        public virtual int width => w;
        public virtual int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        internal void Allocate(int width, int height) { w = Math.Max(0, width); h = Math.Max(0, height); pixels = new Color[w * h]; }
        internal bool Inside(int x, int y) => x >= 0 && y >= 0 && x < w && y < h;
        internal Color Pixel(int x, int y) => w == 0 || h == 0 ? default : pixels[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];

        internal static byte Byte(float v) => (byte)Math.Clamp((int)Math.Round(v * 255f), 0, 255);
        internal static Color32 To32(Color c) => new Color32(Byte(c.r), Byte(c.g), Byte(c.b), Byte(c.a));
        internal static Color From32(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public class Texture2D : Texture
    {
        public TextureFormat format { get; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) { Allocate(width, height); format = textureFormat; }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white) return white;
                white = new Texture2D(4, 4) { name = "UnityWhite" };
                Array.Fill(white.pixels, Color.white);
                return white;
            }
        }

        void Readable() { if (!isReadable) throw new InvalidOperationException("Texture '" + name + "' is not readable."); }

        /// <summary>
        /// Coordinates outside the texture are dropped here, while Unity clamps or repeats them
        /// according to the wrap mode.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { Readable(); if (Inside(x, y)) pixels[y * width + x] = color; }
        /// <summary>
        /// Out-of-range reads are always clamped here, while Unity clamps or repeats them according
        /// to the wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) { Readable(); return Pixel(x, y); }
        /// <summary>
        /// An array of the wrong length is copied up to the shorter length, while Unity reports an
        /// error for a pixel count that does not match the texture.
        /// </summary>
        public void SetPixels(Color[] colors) { Readable(); Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length)); }
        public Color[] GetPixels() { Readable(); return (Color[])pixels.Clone(); }
        public void SetPixels32(Color32[] colors) { Readable(); for (int i = 0; i < Math.Min(colors.Length, pixels.Length); i++) pixels[i] = From32(colors[i]); }
        public Color32[] GetPixels32() { Readable(); return Array.ConvertAll(pixels, To32); }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        // Copies a block from the active render texture into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            // With no active render texture this does nothing, while Unity then reads from the
            // screen.
            if (!from) return;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (from.Inside(sx, sy) && Inside(destX + x, destY + y)) pixels[(destY + y) * width + destX + x] = from.pixels[sy * from.width + sx];
                }
        }
    }

    public class RenderTexture : Texture
    {
        static RenderTexture s_active;
        public static RenderTexture active { get => s_active ? s_active : null; set => s_active = value; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { Allocate(width, height); this.depth = depth; this.format = format; }

        /// <summary>
        /// Every call makes a new texture, while Unity reuses pooled temporaries with matching
        /// settings.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) { if (!temp) return; temp.Release(); Destroy(temp); }
        public bool Create() => true;
        public void Release() => Array.Clear(pixels);
    }
}
