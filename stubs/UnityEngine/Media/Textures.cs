// Part of the Unity stand-in (stubs/UnityEngine): textures. A Texture2D keeps its pixels (8 bits a channel, row 0 at the
// bottom as in Unity); a RenderTexture holds only its size and state: nothing renders into it, so its image is blank.
using System;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public virtual int width => 0;
        public virtual int height => 0;
    }

    public sealed class Texture2D : Texture
    {
        int w, h;
        TextureFormat format;
        byte[] rgba; // 4 bytes a pixel, row by row from the bottom

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Resize(width, height);
        }

        void Resize(int width, int height)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture2D size must not be negative");
            w = width; h = height; rgba = new byte[w * h * 4];
            if (!HasAlpha) for (int i = 3; i < rgba.Length; i += 4) rgba[i] = 255;
        }

        internal bool HasAlpha => format != TextureFormat.RGB24;
        internal void Replace(int width, int height, TextureFormat f, byte[] pixels) { w = width; h = height; format = f; rgba = pixels; }
        internal byte[] Bytes => rgba;

        public override int width => w;
        public override int height => h;

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < white.rgba.Length; i++) white.rgba[i] = 255;
                }
                return white;
            }
        }

        static byte Byte(float v) => (byte)Math.Round((v < 0 ? 0 : v > 1 ? 1 : v) * 255f);

        void Put(int i, Color c)
        {
            rgba[i] = Byte(c.r); rgba[i + 1] = Byte(c.g); rgba[i + 2] = Byte(c.b);
            rgba[i + 3] = HasAlpha ? Byte(c.a) : (byte)255;
        }

        Color Get(int i) => new Color(rgba[i] / 255f, rgba[i + 1] / 255f, rgba[i + 2] / 255f, rgba[i + 3] / 255f);

        // Out-of-range coordinates clamp or repeat by the wrap mode, as Unity's reads do; writes outside are ignored.
        public Color GetPixel(int x, int y)
        {
            if (w == 0 || h == 0) return new Color(0f, 0f, 0f, 0f);
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % w) + w) % w; y = ((y % h) + h) % h; }
            else { x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1); }
            return Get((y * w + x) * 4);
        }

        public Color[] GetPixels()
        {
            var result = new Color[w * h];
            for (int i = 0; i < result.Length; i++) result[i] = Get(i * 4);
            return result;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            Put((y * w + x) * 4, color);
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length < w * h) throw new ArgumentException("SetPixels: the array must hold width*height colours");
            for (int i = 0; i < w * h; i++) Put(i * 4, colors[i]);
        }

        // Pixels are kept on the CPU only, so there is nothing to upload.
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        // Copies the source rectangle of the active render texture (or of the screen when none is active) to (destX, destY).
        // Nothing renders, so the source holds its blank image: the colour it was last cleared to.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Color blank = RenderTexture.active != null ? RenderTexture.active.image : new Color(0f, 0f, 0f, 1f);
            int sw = (int)source.width, sh = (int)source.height;
            for (int y = 0; y < sh; y++)
                for (int x = 0; x < sw; x++) SetPixel(destX + x, destY + y, blank);
        }
    }

    public class RenderTexture : Texture
    {
        readonly int w, h;
        bool created;
        internal Color image = new Color(0f, 0f, 0f, 0f);

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { w = width; h = height; }

        public int antiAliasing { get; set; } = 1;
        public override int width => w;
        public override int height => h;

        static RenderTexture current;
        // Making a render texture active creates it, as Unity does on first use.
        public static RenderTexture active { get => current; set { current = value; value?.Create(); } }

        public bool Create() { created = true; return true; }
        public bool IsCreated() => created;
        public void Release() { created = false; image = new Color(0f, 0f, 0f, 0f); }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { temp?.Release(); }
    }
}
