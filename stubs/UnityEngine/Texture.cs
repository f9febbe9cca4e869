// Stand-in for Unity's textures and the little of its renderer that the plug-in reads back:
// Texture, Texture2D, RenderTexture, ImageConversion (PNG/JPG through StbImageSharp and
// StbImageWriteSharp), Graphics.Blit, Screen and ScreenCapture. Written from what src/ and the host
// call. Pixels are Color32 kept bottom row first, as Unity keeps them; the screen is the image the
// host hands to Screen.SetImage (black 1920x1080 until then).
using System;
using System.IO;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum FilterMode { Point = 0, Bilinear = 1 }

    /// <summary>Base of all textures: a size, sampling settings and Color32 pixels, bottom row first.</summary>
    public class Texture : Object
    {
        internal int m_width, m_height;
        internal Color32[] m_pixels = new Color32[0];

        protected Texture() { }

        public int width => m_width;
        public int height => m_height;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        internal void Allocate(int w, int h)
        {
            if (w < 0 || h < 0) throw new ArgumentException("Texture size must not be negative");
            m_width = w; m_height = h;
            m_pixels = new Color32[w * h];
        }

        protected internal override Object Copy()
        {
            var t = (Texture)base.Copy();
            t.m_pixels = (Color32[])m_pixels.Clone();
            return t;
        }

        private int Wrap(int i, int n) =>
            wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Math.Clamp(i, 0, n - 1);

        /// <summary>The texel at (x, y) with the wrap mode applied; (0, 0) is the bottom left.</summary>
        internal Color32 Texel(int x, int y) =>
            m_width == 0 || m_height == 0 ? default : m_pixels[Wrap(y, m_height) * m_width + Wrap(x, m_width)];

        /// <summary>Samples at uv (0..1, v up) with this texture's filter: nearest for Point, else bilinear.</summary>
        internal Color32 Sample(float u, float v)
        {
            if (filterMode == FilterMode.Point)
                return Texel((int)MathF.Floor(u * m_width), (int)MathF.Floor(v * m_height));
            float fx = u * m_width - 0.5f, fy = v * m_height - 0.5f;
            int x0 = (int)MathF.Floor(fx), y0 = (int)MathF.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color32 a = Texel(x0, y0), b = Texel(x0 + 1, y0), c = Texel(x0, y0 + 1), d = Texel(x0 + 1, y0 + 1);
            byte Mix(byte p, byte q, byte r, byte s) =>
                (byte)MathF.Round((p * (1 - tx) + q * tx) * (1 - ty) + (r * (1 - tx) + s * tx) * ty);
            return new Color32(Mix(a.r, b.r, c.r, d.r), Mix(a.g, b.g, c.g, d.g), Mix(a.b, b.b, c.b, d.b), Mix(a.a, b.a, c.a, d.a));
        }
    }

    public class Texture2D : Texture
    {
        private static Texture2D s_white;

        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            Allocate(width, height);
            // A fresh texture reads as opaque white until it is filled.
            Array.Fill(m_pixels, new Color32(255, 255, 255, 255));
        }

        /// <summary>A 4x4 opaque white texture, shared.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (!s_white) s_white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                return s_white;
            }
        }

        /// <summary>Textures without alpha keep every pixel opaque.</summary>
        private Color32 Keep(Color32 c)
        {
            if (format == TextureFormat.RGB24) c.a = 255;
            return c;
        }

        public Color32[] GetPixels32() => (Color32[])m_pixels.Clone();

        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < m_pixels.Length)
                throw new ArgumentException("SetPixels32 needs " + m_pixels.Length + " pixels for " + width + "x" + height);
            for (int i = 0; i < m_pixels.Length; i++) m_pixels[i] = Keep(colors[i]);
        }

        public void SetPixels(Color[] colors) => SetPixels32(colors == null ? null : Array.ConvertAll(colors, c => (Color32)c));

        public Color GetPixel(int x, int y) => Texel(x, y);

        /// <summary>Uploads to the GPU in Unity; the pixels here are already what is drawn.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            this.format = format;
            Allocate(width, height);
            return true;
        }

        /// <summary>
        /// Copies the source rectangle (pixels, bottom-left origin) of RenderTexture.active, or of
        /// the screen when none is active, to (destX, destY) in this texture. Parts outside either
        /// image are skipped.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            RenderTexture rt = RenderTexture.active;
            Texture from = rt ? (Texture)rt : Screen.Image;
            int sx = (int)source.x, sy = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
            {
                int fy = sy + y, ty = destY + y;
                if (fy < 0 || fy >= from.height || ty < 0 || ty >= height) continue;
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, tx = destX + x;
                    if (fx < 0 || fx >= from.width || tx < 0 || tx >= width) continue;
                    m_pixels[ty * width + tx] = Keep(from.m_pixels[fy * from.width + fx]);
                }
            }
        }
    }

    /// <summary>A render target: pixels like a Texture2D that Graphics.Blit draws into.</summary>
    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) => Allocate(width, height);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0) =>
            new RenderTexture(width, height, depthBuffer) { name = "TempBuffer" };

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            if (ReferenceEquals(active, temp)) active = null;
            DestroyImmediate(temp);
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Each destination pixel (x, y) takes uv = ((x + 0.5) / w, (y + 0.5) / h) and samples the
        /// source at uv * scale + offset, with the source's filter and wrap mode.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (!source || !dest) return;
            int w = dest.width, h = dest.height;
            for (int y = 0; y < h; y++)
            {
                float v = (y + 0.5f) / h * scale.y + offset.y;
                for (int x = 0; x < w; x++)
                    dest.m_pixels[y * w + x] = source.Sample((x + 0.5f) / w * scale.x + offset.x, v);
            }
        }
    }

    /// <summary>The screen: the image the game camera sees, set by the host.</summary>
    public static class Screen
    {
        private static Texture2D s_image;

        public static int width => Image.width;
        public static int height => Image.height;

        /// <summary>The host gives the image the camera sees from now on (copied, kept opaque);
        /// null gives a black 1920x1080 screen.</summary>
        public static void SetImage(Texture2D img)
        {
            var screen = img ? new Texture2D(img.width, img.height, TextureFormat.RGB24, false)
                             : new Texture2D(1920, 1080, TextureFormat.RGB24, false);
            if (img) screen.SetPixels32(img.m_pixels);
            else Array.Fill(screen.m_pixels, new Color32(0, 0, 0, 255));
            screen.name = "screen";
            s_image = screen;
        }

        internal static Texture2D Image
        {
            get
            {
                if (!s_image) SetImage(null);
                return s_image;
            }
        }
    }

    public static class ScreenCapture
    {
        /// <summary>A new texture holding a copy of the screen.</summary>
        public static Texture2D CaptureScreenshotAsTexture(int superSize = 1)
        {
            Texture2D screen = Screen.Image;
            var t = new Texture2D(screen.width, screen.height, TextureFormat.RGBA32, false);
            t.SetPixels32(screen.m_pixels);
            return t;
        }
    }

    /// <summary>PNG/JPG decoding into textures and encoding out of them; rows are flipped between
    /// the files' top-first order and the textures' bottom-first order.</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (!tex || data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult img;
            try { img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            if (img == null || img.Data == null) return false;
            bool alpha = img.SourceComp == StbImageSharp.ColorComponents.RedGreenBlueAlpha
                         || img.SourceComp == StbImageSharp.ColorComponents.GreyAlpha;
            tex.Reinitialize(img.Width, img.Height, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, true);
            int w = img.Width, h = img.Height;
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w * 4, dst = y * w;
                for (int x = 0; x < w; x++, src += 4)
                    tex.m_pixels[dst + x] = new Color32(img.Data[src], img.Data[src + 1], img.Data[src + 2],
                        alpha ? img.Data[src + 3] : (byte)255);
            }
            return true;
        }

        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
        {
            byte[] rgb = Rows(tex, 3);
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(rgb, tex.width, tex.height,
                StbImageWriteSharp.ColorComponents.RedGreenBlue, ms, Math.Clamp(quality, 1, 100));
            return ms.ToArray();
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            byte[] data = Rows(tex, alpha ? 4 : 3);
            using var ms = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(data, tex.width, tex.height,
                alpha ? StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha : StbImageWriteSharp.ColorComponents.RedGreenBlue, ms);
            return ms.ToArray();
        }

        /// <summary>The pixels as bytes, top row first, with 3 (RGB) or 4 (RGBA) bytes a pixel.</summary>
        private static byte[] Rows(Texture2D tex, int comp)
        {
            int w = tex.width, h = tex.height;
            var bytes = new byte[w * h * comp];
            for (int y = 0; y < h; y++)
            {
                int src = (h - 1 - y) * w, dst = y * w * comp;
                for (int x = 0; x < w; x++, dst += comp)
                {
                    Color32 c = tex.m_pixels[src + x];
                    bytes[dst] = c.r; bytes[dst + 1] = c.g; bytes[dst + 2] = c.b;
                    if (comp == 4) bytes[dst + 3] = c.a;
                }
            }
            return bytes;
        }
    }
}
