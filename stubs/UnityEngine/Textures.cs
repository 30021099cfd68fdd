// Stand-in for UnityEngine (no registry serves it): Texture, Texture2D, RenderTexture, Sprite, ImageConversion, ScreenCapture and texture enums. Pixels are real arrays; no GPU.
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, ARGBFloat = 11 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public partial class Texture : Object
    {
        internal int w, h;
        public int width => w;
        public int height => h;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }

    public partial class Texture2D : Texture
    {
        internal Color[] px;
        bool mips;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            mips = mipChain;
            Reinitialize(width, height);
        }

        public bool Reinitialize(int width, int height)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive: " + width + "x" + height);
            w = width; h = height;
            px = new Color[w * h];
            Array.Fill(px, Store(new Color(0, 0, 0, 0)));
            return true;
        }
        internal void Reinitialize(int width, int height, TextureFormat textureFormat) { format = textureFormat; Reinitialize(width, height); }

        // Values as the format keeps them: 8-bit formats round to 1/255 steps, formats without alpha read back alpha 1.
        internal Color Store(Color c)
        {
            bool eightBit = format == TextureFormat.RGB24 || format == TextureFormat.RGBA32 || format == TextureFormat.ARGB32 || format == TextureFormat.BGRA32 || format == TextureFormat.Alpha8;
            if (eightBit) c = (Color)(Color32)c;
            if (format == TextureFormat.RGB24 || format == TextureFormat.RGB565 || format == TextureFormat.DXT1) c.a = 1f;
            if (format == TextureFormat.Alpha8) { c.r = c.g = c.b = 1f; }
            return c;
        }

        static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < white.px.Length; i++) white.px[i] = Color.white;
                }
                return white;
            }
        }

        public Color[] GetPixels() => (Color[])px.Clone();
        public void SetPixels(Color[] colors)
        {
            if (colors.Length < px.Length) throw new ArgumentException("SetPixels: array size " + colors.Length + " is smaller than the texture (" + w + "x" + h + ")");
            for (int i = 0; i < px.Length; i++) px[i] = Store(colors[i]);
        }
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            if (x < 0 || y < 0 || x + blockWidth > w || y + blockHeight > h) throw new ArgumentException("SetPixels: rectangle is out of the texture's bounds");
            if (colors.Length < blockWidth * blockHeight) throw new ArgumentException("SetPixels: array is smaller than the rectangle");
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) px[(y + j) * w + x + i] = Store(colors[j * blockWidth + i]);
        }
        // Uploading has nothing to do without a GPU: the pixel array is the texture.
        public void Apply() { }

        // Copies from RenderTexture.active (or the screen, which nothing draws to and so stays black) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        /// <summary>
        /// recalculateMipMaps is ignored because this stub keeps no mip levels, whereas in Unity it
        /// makes the texture's mipmaps update as well.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            RenderTexture rt = RenderTexture.active;
            int sw = rt ? rt.width : Screen.width, sh = rt ? rt.height : Screen.height;
            int x0 = (int)source.x, y0 = (int)source.y, rw = (int)source.width, rh = (int)source.height;
            bool fromRt = rt;
            Color last = Color.black, stored = Store(last);
            for (int j = 0; j < rh; j++)
                for (int i = 0; i < rw; i++)
                {
                    int sx = x0 + i, sy = y0 + j, dx = destX + i, dy = destY + j;
                    if (sx < 0 || sy < 0 || sx >= sw || sy >= sh || dx < 0 || dy < 0 || dx >= w || dy >= h) continue;
                    Color c = fromRt ? rt.Pixel(sx, sy) : Color.black;
                    // Runs of one colour are stored once.
                    if (!c.Equals(last)) { last = c; stored = Store(c); }
                    px[dy * w + dx] = stored;
                }
        }
    }

    public partial class RenderTexture : Texture
    {
        Color[] px;
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            w = width; h = height; this.depth = depth; this.format = format;
        }

        public bool Create() { if (px == null) px = new Color[w * h]; return true; }
        internal Color Pixel(int x, int y) => px == null ? Color.clear : px[y * w + x];
        internal void Fill(Color c) { Create(); Array.Fill(px, c); }
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        // pivot is given relative to the rect (0..1); the sprite keeps it in pixels, as Unity does.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError("Could not create sprite (" + rect.x + ", " + rect.y + ", " + rect.width + ", " + rect.height + ") from a " + texture.width + "x" + texture.height + " texture.");
                return null;
            }
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public static partial class ImageConversion
    {
        /// <summary>
        /// These calls give a blank image of the texture's size rather than its pixels, unlike
        /// Unity, which encodes the texture's contents, and the JPEG quality argument is ignored.
        /// </summary>
        public static byte[] EncodeToPNG(this Texture2D tex) => StandIn.ImageCodec.BlankPng(tex.width, tex.height);
        public static byte[] EncodeToJPG(this Texture2D tex, int quality) => StandIn.ImageCodec.BlankJpeg(tex.width, tex.height);

        // The texture takes the PNG's size, blank; false when the data is not a PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        /// <summary>
        /// markNonReadable is ignored and JPEG data gives false, unlike Unity, which also decodes
        /// JPEG and can make the texture non-readable; only the image size is taken, not its
        /// pixels.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (!StandIn.ImageCodec.ReadPngSize(data, out int w, out int h)) return false;
            tex.Reinitialize(w, h, TextureFormat.RGBA32);
            return true;
        }
    }

    public static partial class ScreenCapture
    {
        // Nothing draws to the screen here, so a capture is a black Screen.width x Screen.height image.
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            Array.Fill(t.px, Color.black);
            return t;
        }
        public static void CaptureScreenshot(string filename) => CaptureScreenshot(filename, 1);
        public static void CaptureScreenshot(string filename, int superSize)
        {
            int s = Math.Max(1, superSize);
            // The file is written at once and is blank, whereas Unity captures the rendered screen
            // and writes it at the end of the frame.
            File.WriteAllBytes(filename, StandIn.ImageCodec.BlankPng(Screen.width * s, Screen.height * s));
        }
    }
}
