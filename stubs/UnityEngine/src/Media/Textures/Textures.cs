// Stand-in for UnityEngine's textures (Texture, Texture2D, RenderTexture, Sprite, formats): pixels are kept in memory, nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1Crunched = 28, DXT5Crunched = 29, ETC_RGB4Crunched = 64, ETC2_RGBA8Crunched = 65 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    public class Texture : Object
    {
        // Mip levels of pixels, bottom row first, as Unity orders them.
        internal Color[][] Levels = { new Color[0] };
        internal int W, H;
        internal static int AnisoMin = -1, AnisoMax = -1;

        public int width { get { return W; } }
        public int height { get { return H; } }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get { return wrapModeU; } set { wrapModeU = wrapModeV = value; } }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public int mipmapCount { get { return Levels.Length; } }
        public virtual GraphicsFormat graphicsFormat { get { return GraphicsFormat.R8G8B8A8_SRGB; } }
        public virtual bool isReadable { get { return false; } }

        public static void SetGlobalAnisotropicFilteringLimits(int forcedMin, int globalMax) { AnisoMin = forcedMin; AnisoMax = globalMax; }

        internal void Allocate(int w, int h, int mips)
        {
            W = w; H = h;
            int most = 1;
            for (int s = Math.Max(w, h); s > 1; s >>= 1) most++;
            Levels = new Color[Math.Max(1, Math.Min(mips, most))][];
            for (int i = 0; i < Levels.Length; i++) Levels[i] = new Color[Math.Max(1, w >> i) * Math.Max(1, h >> i)];
        }

        internal Color Texel(int x, int y)
        {
            x = Math.Clamp(x, 0, Math.Max(0, W - 1)); y = Math.Clamp(y, 0, Math.Max(0, H - 1));
            return W == 0 || H == 0 ? default : Levels[0][y * W + x];
        }

        // Box-filters each level from the one above.
        internal void BuildMips()
        {
            for (int i = 1; i < Levels.Length; i++)
            {
                int pw = Math.Max(1, W >> (i - 1)), ph = Math.Max(1, H >> (i - 1)), w = Math.Max(1, W >> i), h = Math.Max(1, H >> i);
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        Color sum = new Color(0, 0, 0, 0); int n = 0;
                        for (int dy = 0; dy < 2; dy++)
                            for (int dx = 0; dx < 2; dx++)
                            {
                                int sx = x * 2 + dx, sy = y * 2 + dy;
                                if (sx < pw && sy < ph) { sum = sum + Levels[i - 1][sy * pw + sx]; n++; }
                            }
                        Levels[i][y * w + x] = sum / Math.Max(1, n);
                    }
            }
        }
    }

    public class Texture2D : Texture
    {
        private bool _readable = true;
        private static Texture2D _white;
        private readonly GraphicsFormat _graphicsFormat;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            // Every TextureFormat gets this same graphics format here, and pixels are always kept
            // as Color values; in Unity the graphics format follows the texture format, so RGB24,
            // for one, has no alpha channel.
            _graphicsFormat = GraphicsFormat.R8G8B8A8_SRGB;
            Allocate(width, height, mipChain ? int.MaxValue : 1);
        }

        public Texture2D(int width, int height, GraphicsFormat format, int mipCount, TextureCreationFlags flags)
        {
            this.format = TextureFormat.RGBA32;
            _graphicsFormat = format;
            Allocate(width, height, (flags & TextureCreationFlags.MipChain) != 0 ? Math.Max(1, mipCount) : 1);
        }

        public TextureFormat format { get; private set; }
        public override GraphicsFormat graphicsFormat { get { return _graphicsFormat; } }
        public override bool isReadable { get { return _readable; } }
        public bool ignoreMipmapLimit { get; set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white == null)
                {
                    _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    for (int i = 0; i < 16; i++) _white.Levels[0][i] = Color.white;
                    _white.Apply(false, true);
                }
                return _white;
            }
        }

        private void Readable()
        {
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
        }

        public void SetPixel(int x, int y, Color color)
        {
            Readable();
            // Coordinates outside the texture are ignored here; Unity clamps or repeats them by
            // the wrap mode.
            if (x >= 0 && y >= 0 && x < W && y < H) Levels[0][y * W + x] = color;
        }

        /// <summary>
        /// Texel always clamps, so a Repeat wrap mode is not honoured here as it is in Unity's
        /// GetPixel.
        /// </summary>
        public Color GetPixel(int x, int y) { Readable(); return Texel(x, y); }

        public Color[] GetPixels() { return GetPixels(0, 0, W, H); }

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            Readable();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > W || y + blockHeight > H)
                throw new ArgumentException("Texture rectangle is out of bounds");
            var px = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++) Array.Copy(Levels[0], (y + j) * W + x, px, j * blockWidth, blockWidth);
            return px;
        }

        public Color32[] GetPixels32()
        {
            Readable();
            var px = new Color32[Levels[0].Length];
            for (int i = 0; i < px.Length; i++) px[i] = Levels[0][i];
            return px;
        }

        public void SetPixels32(Color32[] colors)
        {
            Readable();
            if (colors == null || colors.Length != Levels[0].Length) throw new ArgumentException("Array size must be at least width*height");
            for (int i = 0; i < colors.Length; i++) Levels[0][i] = colors[i];
        }

        // Copies a rectangle of the active render target into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            Readable();
            RenderTexture from = RenderTexture.active;
            int sx = (int)source.x, sy = (int)source.y;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int dx = destX + i, dy = destY + j;
                    // With no active render texture this writes black; Unity reads from the screen
                    // instead.
                    if (dx < W && dy < H) Levels[0][dy * W + dx] = from != null ? from.Texel(sx + i, sy + j) : Color.black;
                }
        }

        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            Readable();
            if (updateMipmaps) BuildMips();
            if (makeNoLongerReadable) _readable = false;
        }

        // Used by ImageConversion.LoadImage: new size and pixels, mips rebuilt.
        internal void Replace(int w, int h, Color[] px, bool markNonReadable)
        {
            Allocate(w, h, Levels.Length > 1 ? int.MaxValue : 1);
            Array.Copy(px, Levels[0], px.Length);
            BuildMips();
            _readable = !markNonReadable;
        }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Pool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth)
        {
            Allocate(width, height, 1);
            this.depth = depth;
        }

        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; } = RenderTextureFormat.ARGB32;
        private bool _created;

        public bool Create() { _created = true; return true; }
        public void Release() { _created = false; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0,
            RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            // The readWrite argument is ignored here, while Unity uses it to pick linear or sRGB
            // storage for the texture.
            RenderTexture rt = Pool.Find(t => t != null && t.W == width && t.H == height && t.depth == depthBuffer);
            if (rt != null) Pool.Remove(rt);
            else rt = new RenderTexture(width, height, depthBuffer);
            rt.format = format == RenderTextureFormat.Default ? RenderTextureFormat.ARGB32 : format;
            rt.Create();
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null && !Pool.Contains(temp)) Pool.Add(temp);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect { get { return rect; } }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null) return null;
            return new Sprite { texture = texture, rect = rect, pixelsPerUnit = pixelsPerUnit,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height) };
        }
    }

    public static class Graphics
    {
        // Copies source into dest, each target pixel taking the source pixel nearest to
        // uv * scale + offset; the target becomes the active one, as in Unity.
        public static void Blit(Texture source, RenderTexture dest) { Blit(source, dest, new Vector2(1f, 1f), new Vector2(0f, 0f)); }

        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            // A null dest does nothing here; Unity then draws to the screen. Sampling is
            // nearest-point whatever the filterMode, where Unity filters by it.
            if (source == null || dest == null) return;
            for (int y = 0; y < dest.H; y++)
                for (int x = 0; x < dest.W; x++)
                {
                    float u = (x + 0.5f) / dest.W * scale.x + offset.x, v = (y + 0.5f) / dest.H * scale.y + offset.y;
                    dest.Levels[0][y * dest.W + x] = source.Texel((int)Math.Floor(u * source.W), (int)Math.Floor(v * source.H));
                }
            RenderTexture.active = dest;
        }

        public static void CopyTexture(Texture src, int srcElement, int srcMip, Texture dst, int dstElement, int dstMip)
        {
            if (src == null || dst == null || srcMip >= src.Levels.Length || dstMip >= dst.Levels.Length
                || src.Levels[srcMip].Length != dst.Levels[dstMip].Length)
                throw new ArgumentException("Graphics.CopyTexture called with mismatching texture sizes or mip levels");
            // srcElement and dstElement are ignored here, and only the texel counts must match;
            // Unity uses the elements to pick array slices or cube faces and checks the region
            // sizes.
            Array.Copy(src.Levels[srcMip], dst.Levels[dstMip], src.Levels[srcMip].Length);
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { None = 0, R8G8B8A8_UNorm = 4, R8G8B8A8_SRGB = 8, R16G16B16A16_SFloat = 48, R32G32B32A32_SFloat = 52 }
    public enum FormatUsage { Sample = 0, Linear = 1, Render = 3, Blend = 4 }
    [Flags] public enum TextureCreationFlags { None = 0, MipChain = 1 }
}
