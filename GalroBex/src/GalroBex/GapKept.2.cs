using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace GalroBex
{
    /// <summary>
    /// The one way the mod changes the size of a hitmarker.
    ///
    /// The hitmarker picture holds four spokes, one in each quarter around its middle.
    /// Each spoke is measured once (where it starts and ends, which way it runs, how
    /// wide it is and what colour it is), and a new picture is drawn with every spoke
    /// moved out by Gap, stretched by Length and widened by Width, so the mark stays
    /// one shape however far it is spread.
    /// </summary>
    internal static class GapKept
    {
        /// <summary>How many times finer than the target size a picture is drawn.</summary>
        private const int Fine = 2;

        /// <summary>Pictures already made, per sprite, newest last.</summary>
        private static readonly Dictionary<Sprite, List<Made>> Cache =
            new Dictionary<Sprite, List<Made>>();

        /// <summary>Pictures no longer wanted - kept until their time is up, then destroyed.</summary>
        private static readonly List<KeyValuePair<float, Made>> Doomed =
            new List<KeyValuePair<float, Made>>();

        /// <summary>Pictures that cannot be read at all - not asked again.</summary>
        private static readonly HashSet<Sprite> Failed = new HashSet<Sprite>();

        /// <summary>Where, in the picture, the four spokes each sit.</summary>
        private static readonly Dictionary<Sprite, Measured> Measures =
            new Dictionary<Sprite, Measured>();

        /// <summary>What colour the lines are, per picture.</summary>
        private static readonly Dictionary<Sprite, Color> Tints =
            new Dictionary<Sprite, Color>();

        /// <summary>Every picture's pixels, read once when it is asked for.</summary>
        private static readonly Dictionary<Sprite, Color[]> Pixels =
            new Dictionary<Sprite, Color[]>();

        /// <summary>Asked for, not answered yet.</summary>
        private static readonly HashSet<Sprite> Asked = new HashSet<Sprite>();

        /// <summary>
        /// How the graphics card hands rows back: -1 until the probe has answered,
        /// 1 when they come back the other way round, 0 otherwise.
        /// </summary>
        private static int _rows = -1;

        /// <summary>
        /// How the graphics card hands colours back: 0 as they are, 1 to be put into
        /// gamma space, 2 to be put into linear space.
        /// </summary>
        private static int _curve;

        /// <summary>Pictures that came back before the probe had answered.</summary>
        private static readonly List<Got> Waiting = new List<Got>();

        /// <summary>Whether the probe of how the graphics card answers was sent.</summary>
        private static bool _probeAsked;

        /// <summary>
        /// A picture read back before the probe answered, kept until its rows and colours can be
        /// put right.
        /// </summary>
        private struct Got
        {
            public Sprite Sprite;
            public Color32[] Data;
            public int W, H;
        }

        private struct Line
        {
            /// <summary>
            /// U points from the middle out along the spoke, and V lies across it.
            /// </summary>
            public Vector2 U, V;
            /// <summary>
            /// Inner and Outer are distances from the middle along U, and Half is half the
            /// thickness. Off is the centre line's offset from the middle along V, all in original
            /// pixels.
            /// </summary>
            public float Inner, Outer, Half, Off;
        }

        private sealed class Measured
        {
            public int W, H;
            public Line[] Lines;
            public Color Fill;
            public float Alpha;
        }

        internal sealed class Made
        {
            /// <summary>What it was made for - a change of any of these makes a new picture.</summary>
            public float Width, Gap, Length, Px;
            public GalroBexPlugin.LineEnds Ends;
            public Sprite Sprite;

            /// <summary>How much larger than the original picture's area the new one is drawn.</summary>
            public float GrowX, GrowY;

            /// <summary>How much the spread moves the spokes compared to the original picture.</summary>
            public float Pop = 1f;
        }

        /// <summary>
        /// Puts the picture on an image and grows the image's own size by GrowX/GrowY,
        /// so the spokes keep their size on screen.
        /// </summary>
        internal static Made Apply(Image image, float width, float gap, float length,
            float px)
        {
            Made made = Get(image.sprite, width, gap, length, px);
            if (made == null) return null;
            image.sprite = made.Sprite;
            Vector2 size = image.rectTransform.sizeDelta;
            // The current size is multiplied, not set from a stored original.
            image.rectTransform.sizeDelta = new Vector2(size.x * made.GrowX,
                size.y * made.GrowY);
            return made;
        }

        /// <summary>
        /// A made picture, or null when there cannot be one for this picture (no
        /// picture, its pixels are not on hand yet, or it cannot be read).
        /// </summary>
        internal static Made Get(Sprite src, float width, float gap, float length, float px)
        {
            if (src == null || Failed.Contains(src)) return null;
            if (!Ready(src)) return null;

            List<Made> mine;
            if (!Cache.TryGetValue(src, out mine)) Cache[src] = mine = new List<Made>();
            GalroBexPlugin.LineEnds ends = GalroBexPlugin.HitmarkerEnds.Value;

            // Pictures made for other settings go; the game may still draw them for a
            // moment, so Doomed keeps them a second before they are destroyed.
            Made made = null;
            for (int i = mine.Count - 1; i >= 0; i--)
            {
                Made m = mine[i];
                // A destroyed sprite compares equal to null and is dropped. Any change of width,
                // gap, length or ends retires the entry.
                if (m.Sprite != null && Mathf.Abs(m.Width - width) < 0.0001f
                    && Mathf.Abs(m.Gap - gap) < 0.0001f && Mathf.Abs(m.Length - length) < 0.0001f
                    && m.Ends == ends)
                {
                    // Entries that differ only in px are kept, and the newest one within half a
                    // pixel is reused. The loop runs newest first.
                    if (Mathf.Abs(m.Px - px) <= 0.5f) made = m;
                    continue;
                }
                mine.RemoveAt(i);
                // Unscaled time is used, so the one-second grace also runs while the game is
                // paused or slowed.
                Doomed.Add(new KeyValuePair<float, Made>(Time.unscaledTime + 1f, m));
            }
            if (made != null) return made;

            try
            {
                made = Make(src, width, gap, length, px);
            }
            catch (Exception e)
            {
                // A sprite that fails once is never drawn again. Get returns null for it from then
                // on, and the image keeps the game's own picture.
                Failed.Add(src);
                GalroBexPlugin.Log.LogWarning("Couldn't resize the hitmarker picture, it keeps its size. ("
                    + e.Message + ")");
                return null;
            }
            mine.Add(made);
            // Only the newest four are kept.
            if (mine.Count > 4)
            {
                // The oldest entry is retired, since new ones are added at the end.
                Doomed.Add(new KeyValuePair<float, Made>(Time.unscaledTime + 1f, mine[0]));
                mine.RemoveAt(0);
            }
            return made;
        }

        private static Made Make(Sprite src, float width, float gap, float length, float px)
        {
            Measured measured;
            if (!Measures.TryGetValue(src, out measured)) Measures[src] = measured = Measure(src);
            return Draw(src, measured, width, gap, length, px);
        }

        /// <summary>
        /// Where each of the four spokes sits in the picture - where it starts and ends,
        /// which way it runs and how wide it is - and what colour it is.
        /// </summary>
        private static Measured Measure(Sprite src)
        {
            Rect rf = src.textureRect;
            int w = Mathf.RoundToInt(rf.width), h = Mathf.RoundToInt(rf.height);
            // Get only reaches Measure after Ready, so the pixels are on hand here.
            Color[] px = Read(src);

            float cx = w / 2f, cy = h / 2f;
            float[] area = new float[4];
            float[] sx = new float[4], sy = new float[4];
            float alpha = 0f;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c = px[y * w + x];
                    if (c.a < 0.5f) continue;
                    float px0 = x + 0.5f, py0 = y + 0.5f;
                    int q = Quarter(px0, py0, cx, cy);
                    area[q] += c.a;
                    sx[q] += px0 * c.a;
                    sy[q] += py0 * c.a;
                    alpha = Mathf.Max(alpha, c.a);
                }

            Line[] lines = new Line[4];
            Color fill = Color.clear;
            for (int low = 0; low < 4; low++)
            {
                // An empty quarter cannot give a spoke. The exception reaches Get, which marks the
                // sprite Failed for good.
                if (area[low] <= 0f) throw new Exception("a quarter of the hitmarker is empty");
                float ax = sx[low] / area[low], ay = sy[low] / area[low];

                float pxx = 0, pyy = 0, pxy = 0;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        Color c = px[y * w + x];
                        if (c.a < 0.5f) continue;
                        float px0 = x + 0.5f, py0 = y + 0.5f;
                        if (Quarter(px0, py0, cx, cy) != low) continue;
                        pxx += (px0 - ax) * (px0 - ax) * c.a;
                        pyy += (py0 - ay) * (py0 - ay) * c.a;
                        pxy += (px0 - ax) * (py0 - ay) * c.a;
                    }
                // This is the main axis of the spoke's alpha-weighted spread of pixels, from its
                // second moments. It runs along the spoke whichever way the spoke is tilted.
                float angle = 0.5f * Mathf.Atan2(2f * pxy, pxx - pyy);
                Vector2 u = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                // The axis from atan2 may point either way, so it is turned to point from the
                // middle out towards the spoke's centre. Inner and Outer then grow outward.
                if ((ax - cx) * u.x + (ay - cy) * u.y < 0f) u = -u;
                Vector2 v = new Vector2(-u.y, u.x);

                float t0 = float.MaxValue, t1 = float.MinValue, d0 = float.MaxValue, d1 = float.MinValue;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        if (px[y * w + x].a < 0.5f) continue;
                        float px0 = x + 0.5f, py0 = y + 0.5f;
                        if (Quarter(px0, py0, cx, cy) != low) continue;
                        // Along is measured from the picture's middle, so Inner and Outer are
                        // distances from it. Across is measured from the spoke's own centre, and
                        // Off places that centre line relative to the middle.
                        float t = (px0 - cx) * u.x + (py0 - cy) * u.y;
                        float d = (px0 - ax) * v.x + (py0 - ay) * v.y;
                        t0 = Mathf.Min(t0, t);
                        t1 = Mathf.Max(t1, t);
                        d0 = Mathf.Min(d0, d);
                        d1 = Mathf.Max(d1, d);
                    }
                // Half a pixel on each edge, so the measured spoke covers the whole
                // of its outermost pixels.
                lines[low] = new Line
                {
                    U = u, V = v,
                    Inner = t0 - 0.5f, Outer = t1 + 0.5f,
                    Half = (d1 - d0 + 1f) / 2f,
                    Off = (ax - cx) * v.x + (ay - cy) * v.y,
                };

                // Its colour, from the pixels nearest its centre line and away from
                // its ends.
                float half = lines[low].Half;
                Color[] bins = new Color[16];
                float[] wts = new float[16];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        Color c = px[y * w + x];
                        if (c.a < 0.5f) continue;
                        float px0 = x + 0.5f, py0 = y + 0.5f;
                        if (Quarter(px0, py0, cx, cy) != low) continue;
                        float t = (px0 - cx) * u.x + (py0 - cy) * u.y;
                        float across = (px0 - ax) * v.x + (py0 - ay) * v.y;
                        // Pixels within a half-width plus one of either end are skipped. A spoke
                        // too short to have any left adds nothing to fill.
                        if (t < t0 + half + 1f || t > t1 - half - 1f)
                            continue;
                        // The bin is the distance from the centre line, rounded, with everything
                        // 15 or more pixels out sharing the last bin. Only the nearest bin that
                        // has any pixels gives the colour, so soft edges do not dull it.
                        int k = Mathf.Min(15, (int)(Mathf.Abs(across) + 0.5f));
                        bins[k] += c * c.a;
                        wts[k] += c.a;
                    }
                for (int k = 0; k < 16; k++)
                    if (wts[k] > 0f) { fill += bins[k] / wts[k]; break; }
            }
            // The sum of the four spokes' colours over four. The alpha is the most opaque pixel
            // seen in any quarter.
            Color finish = fill / 4f;
            finish.a = alpha;
            return new Measured { W = w, H = h, Lines = lines, Fill = finish, Alpha = alpha };
        }

        private static Made Draw(Sprite src, Measured m, float width, float gap, float length,
            float px)
        {
            int w = m.W, h = m.H;
            Line[] lines = m.Lines;
            Color finish = m.Fill;
            float alpha = m.Alpha;

            // Average start and length of the spokes.
            float innerSum = 0f, len = 0f;
            foreach (Line l in lines)
            {
                innerSum += l.Inner / 4f;
                len += (l.Outer - l.Inner) / 4f;
            }
            float radius = innerSum + len / 2f;
            // This is where the average spoke's middle lands after the move and stretch. For
            // example, innerSum 10 and len 20 give a radius of 20. A gap of 2 and a length of 1
            // give 20 + 10 = 30, so pop is 20 / 30, about 0.67.
            float forGap = innerSum * gap + len * length / 2f;
            // How far the spokes' middles move compared to the original picture.
            float pop = forGap > 0.01f ? Mathf.Clamp(radius / forGap, 0.2f, 5f) : 1f;

            GalroBexPlugin.LineEnds ends = GalroBexPlugin.HitmarkerEnds.Value;

            // How much larger than the original the new picture has to be to hold the
            // moved, stretched and widened spokes.
            float wanted = Mathf.Max(1f, Mathf.Max(length, gap))
                * (1f + 0.15f * Mathf.Max(0f, width - 1f));
            float scale = Mathf.Clamp(px / w, 0.05f, 8f);
            // At most 500 pixels across before the finer drawing.
            scale = Mathf.Min(scale, 500f / (Mathf.Max(w, h) * wanted));
            // Sizes are rounded up to an even number so the middle falls on a pixel edge. For
            // example, w 64, wanted 2.6 and scale 1 give 2 × ceil(83.2) = 168.
            int W = 2 * Mathf.CeilToInt(w * wanted * scale / 2f);
            int H = 2 * Mathf.CeilToInt(h * wanted * scale / 2f);
            int W2 = W * Fine, H2 = H * Fine;
            float scale2 = scale * Fine;
            // Half the new picture measured in original pixels, so a spot minus ox or oy is its
            // offset from the middle in the original's units.
            float ox = W2 / (2f * scale2), oy = H2 / (2f * scale2);

            // Plain ends keep the original pixels, moved along each spoke.
            if (ends == GalroBexPlugin.LineEnds.None)
            {
                Color32[] outPx = Warp(src, m, width, gap, length, W2, H2, scale2, ox, oy);
                return Finish(src, outPx, W2, H2, scale2, width, gap, length, px, ends,
                    W / (w * scale), H / (h * scale), pop);
            }

            // Rounded and spiked ends are drawn from the measured shape in the spokes'
            // own colour.
            Color32 inkWhite = new Color(finish.r, finish.g, finish.b, 1f);
            Color32[] outPxR = new Color32[W2 * H2];
            for (int y = 0; y < H2; y++)
                for (int x = 0; x < W2; x++)
                {
                    float ox0 = (x + 0.5f) / scale2 - ox;
                    float oy0 = (y + 0.5f) / scale2 - oy;

                    // How far inside the nearest spoke the spot is.
                    float inside = -1e9f;
                    foreach (Line l in lines)
                    {
                        float rt = ox0 * l.U.x + oy0 * l.U.y;
                        float rd = ox0 * l.V.x + oy0 * l.V.y - l.Off;
                        float a0 = l.Inner * gap;
                        float a1 = a0 + (l.Outer - l.Inner) * length;
                        float half = l.Half * width;
                        inside = Mathf.Max(inside, Inside(ends, rt, rd, a0, a1, half));
                    }

                    // A soft edge one pixel wide.
                    float alphaOut = Mathf.Clamp01(inside * scale2 + 0.5f);
                    inkWhite.a = (byte)Mathf.RoundToInt(alphaOut * alpha * 255f);
                    outPxR[y * W2 + x] = inkWhite;
                }
            return Finish(src, outPxR, W2, H2, scale2, width, gap, length, px, ends,
                W / (w * scale), H / (h * scale), pop);
        }

        private static Made Finish(Sprite src, Color32[] outPx, int W, int H, float scale,
            float width, float gap, float length, float px, GalroBexPlugin.LineEnds ends,
            float growX, float growY, float pop)
        {
            Texture2D two = new Texture2D(W, H, TextureFormat.RGBA32, false);
            two.filterMode = FilterMode.Bilinear;
            two.wrapMode = TextureWrapMode.Clamp;
            two.name = src.name + " (GalroBex)";
            try { two.ignoreMipmapLimit = true; } catch { }
            two.SetPixels32(outPx);
            two.Apply(false, true);

            Sprite s = Sprite.Create(two, new Rect(0f, 0f, W, H), new Vector2(0.5f, 0.5f),
                src.pixelsPerUnit * scale);
            s.name = two.name;
            return new Made { Width = width, Gap = gap, Length = length, Px = px,
                              Ends = ends, Sprite = s,
                              GrowX = growX, GrowY = growY, Pop = pop };
        }

        /// <summary>
        /// Draws the new picture from the original pixels: every spot is taken back
        /// along each spoke to where it came from in the original, sampled a few times
        /// when the picture is made smaller, and gets the most opaque of the spokes
        /// that own that spot.
        /// </summary>
        private static Color32[] Warp(Sprite src, Measured m, float width, float gap, float length,
            int W, int H, float scale, float ox, float oy)
        {
            int w = m.W, h = m.H;
            Color[] px = Read(src);
            float cx = w / 2f, cy = h / 2f;
            // When the new picture is smaller than the original, each output pixel takes up to 4 ×
            // 4 samples. Colours are averaged by their alpha, and alpha is averaged over all the
            // samples, clear ones included.
            int sub = Mathf.Clamp(Mathf.CeilToInt(1f / scale), 1, 4);
            Color32[] outPx = new Color32[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float sr = 0f, sg = 0f, sb = 0f, sa = 0f;
                    for (int j = 0; j < sub; j++)
                        for (int i = 0; i < sub; i++)
                        {
                            float ox0 = (x + (i + 0.5f) / sub) / scale - ox;
                            float oy0 = (y + (j + 0.5f) / sub) / scale - oy;
                            Color best = Color.clear;
                            for (int q = 0; q < 4; q++)
                            {
                                Line l = m.Lines[q];
                                float rt = ox0 * l.U.x + oy0 * l.U.y;
                                float rd = ox0 * l.V.x + oy0 * l.V.y - l.Off;
                                // This maps a new spot back to the original spoke. The start moved
                                // to Inner * gap is undone, then the stretch by length, so a new
                                // start lands on the old Inner. Across, the widening by width is
                                // undone. Length and width are divisors here.
                                float t = l.Inner + (rt - l.Inner * gap) / length;
                                float d = rd / width;
                                float fx = l.U.x * t + l.V.x * (d + l.Off) + cx;
                                float fy = l.U.y * t + l.V.y * (d + l.Off) + cy;
                                // The original is only sampled inside the spoke's own quarter. A
                                // spot taken back past the middle therefore does not pick up a
                                // neighbouring spoke's pixels.
                                if (Quarter(fx, fy, cx, cy) != q) continue;
                                Color c = Bilinear(px, w, h, fx, fy);
                                if (c.a > best.a) best = c;
                            }
                            sr += best.r * best.a;
                            sg += best.g * best.a;
                            sb += best.b * best.a;
                            sa += best.a;
                        }
                    float n = sub * sub;
                    outPx[y * W + x] = sa > 0f
                        ? new Color(sr / sa, sg / sa, sb / sa, sa / n)
                        : new Color(0f, 0f, 0f, 0f);
                }
            return outPx;
        }

        /// <summary>
        /// A bilinear sample of the picture, with the colours weighted by their alpha;
        /// spots outside the picture count as clear.
        /// </summary>
        private static Color Bilinear(Color[] px, int w, int h, float x, float y)
        {
            // Pixel centres sit at +0.5, so they are shifted to whole numbers before the four
            // neighbours are weighted.
            x -= 0.5f;
            y -= 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            float r = 0f, g = 0f, b = 0f, a = 0f;
            for (int j = 0; j < 2; j++)
                for (int i = 0; i < 2; i++)
                {
                    int xi = x0 + i, yj = y0 + j;
                    if (xi < 0 || yj < 0 || xi >= w || yj >= h) continue;
                    float wt = (i == 0 ? 1f - fx : fx) * (j == 0 ? 1f - fy : fy);
                    Color c = px[yj * w + xi];
                    float k = c.a * wt;
                    r += c.r * k;
                    g += c.g * k;
                    b += c.b * k;
                    a += k;
                }
            // The result is divided back by the weight that fell on opaque pixels. Its alpha is
            // that weight, so spots near the border fade.
            if (!(a > 0.0001f)) return Color.clear;
            return new Color(r / a, g / a, b / a, a);
        }

        /// <summary>
        /// How far inside one spoke a spot is (negative outside it): a bar from start
        /// to end, half wide on each side of its centre line, with round caps
        /// (Rounded), a point at its outer end (Spiked) or flat ends.
        /// </summary>
        private static float Inside(GalroBexPlugin.LineEnds ends, float along, float across,
            float start, float end, float half)
        {
            across = Mathf.Abs(across);
            float length = end - start;
            if (ends == GalroBexPlugin.LineEnds.Rounded)
            {
                // Distance to the bar's centre segment, shortened by the cap radius.
                float w1 = Mathf.Min(half, length / 2f);
                float tMin = start + w1, tMax = end - w1;
                float tClamp = Mathf.Clamp(along, tMin, tMax);
                return w1 - Mathf.Sqrt((along - tClamp) * (along - tClamp) + across * across);
            }
            if (ends == GalroBexPlugin.LineEnds.Spiked)
            {
                // A flat inner end and two edges narrowing to a point at the outer end.
                if (length <= 0.01f) return -1f;
                // The flat inner end is 1.4 times as wide as the half-width each side and narrows
                // evenly to nothing at the outer end.
                float wC = half * 1.4f;
                float wx = wC / length;
                float yE = wC * (end - along) / length;
                float mC = float.MaxValue;
                mC = Mathf.Min(mC, along - start);
                // This is the perpendicular distance to the slanted edge, whose slope is wx.
                // Beyond the outer end yE turns negative, so the spot counts as outside.
                mC = Mathf.Min(mC, (yE - across) / Mathf.Sqrt(1f + wx * wx));
                return mC;
            }
            // Flat ends: the nearest of the two sides and the two ends.
            return Mathf.Min(half - across,
                Mathf.Min(along - start, end - along));
        }

        /// <summary>Which quarter of the picture around its middle a spot is in.</summary>
        private static int Quarter(float x, float y, float cx, float cy)
        {
            // 0 is left-bottom, 1 right-bottom, 2 left-top, 3 right-top. A spot exactly on the
            // middle line counts as right or top.
            return (x >= cx ? 1 : 0) + (y >= cy ? 2 : 0);
        }

        /// <summary>
        /// The colour of a hitmarker's lines: the average of its opaque pixels, white
        /// when it cannot be read.
        /// </summary>
        internal static Color LineColor(Sprite sprite)
        {
            if (sprite == null) return Color.white;
            Color known;
            if (Tints.TryGetValue(sprite, out known)) return known;

            Color v = Color.white;
            try
            {
                Rect r = sprite.textureRect;
                int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
                Color[] px = Read(sprite);
                // Read returns null both while waiting and after a failure. Only the failed case
                // is cached, so a pending picture is asked again next time.
                if (px == null)
                {
                    // Not back yet - white for now, asked again next time; a picture
                    // that cannot be read stays white.
                    if (!Failed.Contains(sprite)) return v;
                    Tints[sprite] = v;
                    return v;
                }
                // This is a plain average of the pixels at least half opaque, unlike Measure's
                // centre-line colour. None such leaves white.
                float sr = 0, sg = 0, sb = 0, n = 0;
                foreach (Color c in px)
                {
                    if (c.a < 0.5f) continue;
                    sr += c.r; sg += c.g; sb += c.b; n++;
                }
                if (n > 0) v = new Color(sr / n, sg / n, sb / n, 1f);
            }
            catch (Exception e)
            {
                GalroBexPlugin.Log.LogWarning("Couldn't read a hitmarker's color: " + e.Message);
            }
            Tints[sprite] = v;
            return v;
        }

        internal static bool AnyDoomed { get { return Doomed.Count > 0; } }

        internal static void DropOld()
        {
            // The loop runs backward so RemoveAt does not skip entries.
            for (int i = Doomed.Count - 1; i >= 0; i--)
            {
                if (Time.unscaledTime < Doomed[i].Key) continue;
                Made m = Doomed[i].Value;
                Doomed.RemoveAt(i);
                if (m.Sprite != null)
                {
                    // Both the texture and the sprite were made in Finish, so both are destroyed
                    // here.
                    UnityEngine.Object.Destroy(m.Sprite.texture);
                    UnityEngine.Object.Destroy(m.Sprite);
                }
            }
        }

        /// <summary>
        /// Whether a picture's pixels are on hand already - asking for them once, so the
        /// caller can try again when they come back.
        /// </summary>
        internal static bool Ready(Sprite sprite)
        {
            if (sprite == null) return false;
            if (Pixels.ContainsKey(sprite)) return true;
            Request(sprite);
            // Request may fill Pixels at once (a readable texture or ReadNow), so the check is
            // made again.
            return Pixels.ContainsKey(sprite);
        }

        /// <summary>A picture's own pixels, or null while they are not back yet.</summary>
        private static Color[] Read(Sprite sprite)
        {
            Color[] got;
            if (Pixels.TryGetValue(sprite, out got)) return got;
            Request(sprite);
            if (!Pixels.TryGetValue(sprite, out got)) return null;
            return got;
        }

        /// <summary>
        /// Asks for a picture's pixels: straight from the texture when it is readable,
        /// read back at once when the graphics card cannot read back asynchronously,
        /// and otherwise from the graphics card in the background.
        /// </summary>
        internal static void Request(Sprite sprite)
        {
            // Each sprite is asked at most once. After that it is waited on, kept or failed.
            if (sprite == null || Pixels.ContainsKey(sprite) || Asked.Contains(sprite)
                || Failed.Contains(sprite)) return;

            // Blit and ReadNow can change the active render texture. The finally puts the caller's
            // back on every path.
            RenderTexture previous = RenderTexture.active;
            try
            {
                Texture2D tex = sprite.texture;
                Rect r = sprite.textureRect;
                int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
                if (tex == null || w <= 0 || h <= 0) { Failed.Add(sprite); return; }

                if (tex.isReadable)
                {
                    Pixels[sprite] = tex.GetPixels(Mathf.RoundToInt(r.x), Mathf.RoundToInt(r.y), w, h);
                    return;
                }

                if (!SystemInfo.supportsAsyncGPUReadback)
                {
                    Pixels[sprite] = ReadNow(tex, r, w, h);
                    return;
                }

                // The probe is sent before the first background read. Answers that arrive before
                // it are parked in Waiting.
                AskRows();
                RenderTexture back = RenderTexture.GetTemporary(w, h, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // Scale and offset copy just the sprite's rectangle out of a possibly larger
                // texture into a w × h target.
                Graphics.Blit(tex, back,
                    new Vector2(r.width / tex.width, r.height / tex.height),
                    new Vector2(r.x / tex.width, r.y / tex.height));
                // This is added before the request, and the callback removes it on success and on
                // failure.
                Asked.Add(sprite);
                AsyncGPUReadback.Request(back, 0, TextureFormat.RGBA32, answer =>
                {
                    try
                    {
                        Color32[] data = null;
                        if (!answer.hasError)
                        {
                            var got = answer.GetData<Color32>(0);
                            // A buffer of any other size is treated as a failure.
                            if (got.Length == w * h) data = got.ToArray();
                        }
                        RenderTexture.ReleaseTemporary(back);
                        if (data == null)
                        {
                            Asked.Remove(sprite);
                            Failed.Add(sprite);
                            GalroBexPlugin.Log.LogWarning(
                                "Couldn't read a hitmarker picture, it stays the game's own.");
                        }
                        else if (_rows < 0)
                            // The probe has not answered yet; these wait for it.
                            Waiting.Add(new Got { Sprite = sprite, Data = data, W = w, H = h });
                        else Take(sprite, data, w, h);
                    }
                    catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "Request"); }
                });
            }
            catch (Exception e)
            {
                Asked.Remove(sprite);
                Failed.Add(sprite);
                GalroBexPlugin.Log.LogWarning("Couldn't read a hitmarker picture, it stays the game's own. ("
                    + e.Message + ")");
            }
            finally
            {
                RenderTexture.active = previous;
            }
        }

        /// <summary>
        /// Finds out once how the graphics card hands pictures back: a picture of two
        /// rows with known colours is read back, which says whether the rows come back
        /// the other way round and whether the colours need putting into gamma or
        /// linear space.
        /// </summary>
        private static void AskRows()
        {
            if (_probeAsked) return;
            _probeAsked = true;

            Texture2D two = new Texture2D(1, 2, TextureFormat.RGBA32, false);
            two.filterMode = FilterMode.Point;
            two.hideFlags = HideFlags.HideAndDontSave;
            two.SetPixels32(new[] { new Color32(128, 0, 0, 255), new Color32(0, 128, 0, 255) });
            two.Apply(false, false);
            RenderTexture back = RenderTexture.GetTemporary(1, 2, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB);
            Graphics.Blit(two, back, new Vector2(1f, 1f), new Vector2(0f, 0f));
            AsyncGPUReadback.Request(back, 0, TextureFormat.RGBA32, answer =>
            {
                try
                {
                    int rows = 0, curve = 0;
                    if (!answer.hasError)
                    {
                        var got = answer.GetData<Color32>(0);
                        if (got.Length == 2)
                        {
                            // The probe's first row is red and its second green, so a first value
                            // coming back greener than it is red means the rows arrive the other
                            // way round.
                            if (got[0].g > got[0].r) rows = 1;
                            int v = Mathf.Max(Mathf.Max(got[0].r, got[0].g), Mathf.Max(got[1].r, got[1].g));
                            // A channel written as 128 that comes back near 55 was darkened on the
                            // way, so it is put back with LinearToGammaSpace (1); near 188 it was
                            // lightened, so it is put back with GammaToLinearSpace (2); anything
                            // else is left alone.
                            if (v > 30 && v < 92) curve = 1;
                            else if (v > 160 && v < 215) curve = 2;
                            if (rows != 0 || curve != 0)
                                GalroBexPlugin.Note("Hitmarker pictures come back from the graphics card "
                                    + (rows != 0 ? "top row first" : "bottom row first")
                                    + (curve == 2 ? ", lighter (put right)"
                                       : (curve == 1 ? ", darker (put right)" : "")) + ".");
                        }
                    }
                    RenderTexture.ReleaseTemporary(back);
                    UnityEngine.Object.Destroy(two);
                    _curve = curve;
                    // _rows is set after _curve because _rows no longer being negative is what
                    // lets later answers go straight to Take. A failed probe still sets 0 and 0,
                    // so waiting pictures are never stuck.
                    _rows = rows;
                    Got[] ready = Waiting.ToArray();
                    Waiting.Clear();
                    foreach (Got g in ready) Take(g.Sprite, g.Data, g.W, g.H);
                }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "AskRows"); }
            });
        }

        /// <summary>
        /// Keeps a picture read back from the graphics card, with its rows and colours
        /// put right the way the probe found.
        /// </summary>
        private static void Take(Sprite sprite, Color32[] data, int w, int h)
        {
            Color[] px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                // Rows are turned over only when the probe found them coming back the other way.
                int from = (_rows == 1 ? h - 1 - y : y) * w;
                int to = y * w;
                for (int x = 0; x < w; x++) px[to + x] = data[from + x];
            }
            if (_curve != 0)
                for (int i = 0; i < px.Length; i++)
                {
                    Color c = px[i];
                    px[i] = _curve == 1
                        ? new Color(Mathf.LinearToGammaSpace(c.r), Mathf.LinearToGammaSpace(c.g),
                            Mathf.LinearToGammaSpace(c.b), c.a)
                        : new Color(Mathf.GammaToLinearSpace(c.r), Mathf.GammaToLinearSpace(c.g),
                            Mathf.GammaToLinearSpace(c.b), c.a);
                }
            // This is removed before the null check, so a sprite destroyed while waiting does not
            // keep Asked from emptying.
            Asked.Remove(sprite);
            if (sprite == null) return;
            Pixels[sprite] = px;

            // Only once every picture asked for is back.
            if (Asked.Count == 0) Hitmarkers.PrepareSoon();
        }

        /// <summary>
        /// Reads a picture at once through a render texture, for a graphics card that
        /// cannot read back asynchronously.
        /// </summary>
        private static Color[] ReadNow(Texture2D tex, Rect r, int w, int h)
        {
            RenderTexture back = RenderTexture.GetTemporary(tex.width, tex.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(tex, back);
                RenderTexture.active = back;
                Texture2D sub = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // ReadPixels reads from the active render texture, which is why back is made
                // active first.
                sub.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                sub.Apply();
                Color[] px = sub.GetPixels();
                UnityEngine.Object.Destroy(sub);
                return px;
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(back);
            }
        }
    }
}
