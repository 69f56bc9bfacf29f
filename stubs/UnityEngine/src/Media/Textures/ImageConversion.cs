// Stand-in for UnityEngine's ImageConversion (PNG/JPG decode through StbImageSharp, PNG encode through StbImageWriteSharp).
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            ImageResult img;
            // Stb also decodes formats such as BMP, TGA and GIF, which this accepts, while Unity's
            // LoadImage takes only PNG and JPG data.
            try { img = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch { return false; }
            if (img == null || img.Data == null) return false;
            int w = img.Width, h = img.Height;
            var px = new Color[w * h];
            // Stb gives the top row first; Unity keeps the bottom row first.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    px[y * w + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            tex.Replace(w, h, px, markNonReadable);
            return true;
        }

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            Color32[] px = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var raw = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color32 c = px[(h - 1 - y) * w + x];
                    int i = (y * w + x) * 4;
                    raw[i] = c.r; raw[i + 1] = c.g; raw[i + 2] = c.b; raw[i + 3] = c.a;
                }
            using (var stream = new MemoryStream())
            {
                new ImageWriter().WritePng(raw, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
                return stream.ToArray();
            }
        }
    }
}
