using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace GalroBex
{
    // Remakes the hitmarker picture with its four lines at a chosen width, gap
    // and length. Each picture's lines are worked out the first time it is
    // needed; after that a new size is quick.
    internal static class GapKept
    {
        internal sealed class Made
        {
            public float Width, Gap, Length, Px;
            public GalroBexPlugin.LineEnds Ends;
            public Sprite Sprite;
            public float GrowX, GrowY;
            public float Pop = 1f;
        }
        private static readonly Dictionary<Sprite, List<Made>> Cache = new Dictionary<Sprite, List<Made>>();
        // Ones no longer kept; their pictures are destroyed a second later.
        private static readonly List<KeyValuePair<float, Made>> Doomed = new List<KeyValuePair<float, Made>>();
        private static readonly HashSet<Sprite> Failed = new HashSet<Sprite>();

        internal static Made Apply(Image image, float width, float gap, float length, float px)
        {
            Made made = Get(image.sprite, width, gap, length, px);
            if (made == null) return null;
            image.sprite = made.Sprite;
            Vector2 size = image.rectTransform.sizeDelta;
            image.rectTransform.sizeDelta = new Vector2(size.x * made.GrowX, size.y * made.GrowY);
            return made;
        }

        private static readonly Made[] Samples = new Made[4];
        private static Sprite _samplesOf;
        private static Sprite _sampleFailed;
        private const int Fine = 2;

        // Markers made for the settings' preview, one per kind of end, off the
        // picture the game uses.
        internal static bool CanSample(Sprite src)
        {
            return src != null && src != _sampleFailed && Ready(src);
        }

        internal static Made Sample(Sprite src, GalroBexPlugin.LineEnds ends, float width, float gap, float length, float px)
        {
            int i = (int)ends;
            if (!CanSample(src) || i < 0 || i >= Samples.Length) return null;
            // A new source picture retires all four samples.
            if (src != _samplesOf)
            {
                for (int j = 0; j < Samples.Length; j++) Retire(j);
                _samplesOf = src;
            }
            Made m = Samples[i];
            // The kind of end isn't compared, because the slot index already is that kind.
            if (m != null && m.Sprite != null && Mathf.Abs(m.Width - width) < 0.0001f && Mathf.Abs(m.Gap - gap) < 0.0001f &&
                Mathf.Abs(m.Length - length) < 0.0001f && Mathf.Abs(m.Px - px) <= 0.5f) return m;
            Retire(i);
            try
            {
                Made made = Make(src, width, gap, length, px, ends);
                Samples[i] = made;
                return made;
            }
            catch (Exception)
            {
                _sampleFailed = src;   // not this picture, ever - it gets the game's own
                return null;
            }
        }

        private static void Retire(int i)
        {
            // Unscaled time, so a paused game still lets them go.
            if (Samples[i] != null) Doomed.Add(new KeyValuePair<float, Made>(Time.unscaledTime + 1f, Samples[i]));
            Samples[i] = null;
        }

        internal static Made Get(Sprite src, float width, float gap, float length, float px)
        {
            if (src == null || Failed.Contains(src)) return null;
            // Its pixels are still on their way from the graphics card - try again later.
            if (!Ready(src)) return null;
            List<Made> kept;
            if (!Cache.TryGetValue(src, out kept)) Cache[src] = kept = new List<Made>();

            // Ones made at other settings are dropped; one within half a pixel of
            // the size asked for is used again.
            GalroBexPlugin.LineEnds ends = GalroBexPlugin.HitmarkerEnds.Value;
            Made fit = null;
            for (int i = kept.Count - 1; i >= 0; i--)
            {
                Made m = kept[i];
                // A change of width, gap, length or ends drops a kept one. A different px alone
                // keeps it.
                if (m.Sprite == null || Mathf.Abs(m.Width - width) >= 0.0001f || Mathf.Abs(m.Gap - gap) >= 0.0001f ||
                    Mathf.Abs(m.Length - length) >= 0.0001f || m.Ends != ends) { kept.RemoveAt(i); Doomed.Add(new KeyValuePair<float, Made>(Time.unscaledTime + 1f, m)); continue; }
                if (Mathf.Abs(m.Px - px) <= 0.5f) fit = m;
            }
            if (fit != null) return fit;

            // Anything that can't be measured stays the game's own forever.
            Made made;
            try { made = Make(src, width, gap, length, px, ends); }
            catch (Exception e)
            {
                Failed.Add(src);
                GalroBexPlugin.Log.LogWarning("Couldn't resize the hitmarker picture, it keeps its size. (" + e.Message + ")");
                return null;
            }
            kept.Add(made);
            // At most four sizes are kept per picture; the oldest goes first.
            if (kept.Count > 4)
            {
                Doomed.Add(new KeyValuePair<float, Made>(Time.unscaledTime + 1f, kept[0]));
                kept.RemoveAt(0);
            }
            return made;
        }

        private static Made Make(Sprite src, float width, float gap, float length, float px, GalroBexPlugin.LineEnds ends)
        {
            Measured measured;
            if (!Measures.TryGetValue(src, out measured)) Measures[src] = measured = Measure(src);
            return Draw(src, measured, width, gap, length, px, ends);
        }

        private struct Line
        {
            public Vector2 U, V;             // along the line, and across it
            public float Inner, Outer;       // its ends, along it from the middle
            public float Half;               // half its width
            public float Off;                // how far it sits from the middle, across it
        }

        // What is measured off a picture, kept once per picture, so a new number
        // is quick.
        private sealed class Measured
        {
            public int W, H;
            public Line[] Lines;
            public Color Fill;
            public float Alpha;
        }
        private static readonly Dictionary<Sprite, Measured> Measures = new Dictionary<Sprite, Measured>();

        // The average colour of a hitmarker's lines, measured once per picture.
        private static readonly Dictionary<Sprite, Color> Tints = new Dictionary<Sprite, Color>();

        internal static Color LineColor(Sprite sprite)
        {
            if (sprite == null) return Color.white;
            Color tint;
            if (Tints.TryGetValue(sprite, out tint)) return tint;
            tint = Color.white;
            try
            {
                Color[] pa = Read(sprite);
                // Not yet read: white is returned but not kept, so a later call tries again. Once
                // the picture has failed, white is kept for good.
                if (pa == null) { if (!Failed.Contains(sprite)) return tint; Tints[sprite] = tint; return tint; }
                float r = 0f, g = 0f, b = 0f, n = 0f;
                foreach (Color c in pa)
                {
                    if (c.a < 0.5f) continue;
                    r += c.r; g += c.g; b += c.b; n++;
                }
                // The average of the opaque pixels, fully opaque. With none, the colour stays
                // white.
                if (n > 0f) tint = new Color(r / n, g / n, b / n, 1f);
            }
            catch (Exception e)
            {
                GalroBexPlugin.Log.LogWarning("Couldn't read a hitmarker's color: " + e.Message);
            }
            Tints[sprite] = tint;
            return tint;
        }

        private static Measured Measure(Sprite src)
        {
            // Only the sprite's own part of its texture is read.
            Rect region = src.textureRect;
            int w = Mathf.RoundToInt(region.width), h = Mathf.RoundToInt(region.height);
            // Make is only reached after Ready has said yes, so the pixels are already kept.
            Color[] px = Read(src);

            // One quarter at a time. A marker is four lines, one in each quarter.
            float qx = w / 2f, qy = h / 2f;
            float[] mass = new float[4], wx = new float[4], wy = new float[4];
            float top = 0f;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c = px[y * w + x];
                    if (c.a < 0.5f) continue;
                    float px2 = x + 0.5f, py2 = y + 0.5f;
                    int q = Quarter(px2, py2, qx, qy);
                    mass[q] += c.a; wx[q] += px2 * c.a; wy[q] += py2 * c.a;
                    top = Mathf.Max(top, c.a);
                }

            Line[] lines = new Line[4];
            Color fill = Color.clear;
            for (int q = 0; q < 4; q++)
            {
                // This throws for a picture with no opaque pixels in some quarter. The callers
                // catch it and keep the game's own picture.
                if (mass[q] <= 0f) throw new Exception("a quarter of the hitmarker is empty");
                float cx = wx[q] / mass[q], cy = wy[q] / mass[q];

                // How the mass is spread out. Its main direction is where the line runs.
                float xx = 0f, yy = 0f, xy = 0f;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        Color c = px[y * w + x];
                        if (c.a < 0.5f) continue;
                        float px2 = x + 0.5f, py2 = y + 0.5f;
                        if (Quarter(px2, py2, qx, qy) != q) continue;
                        xx += (px2 - cx) * (px2 - cx) * c.a;
                        yy += (py2 - cy) * (py2 - cy) * c.a;
                        xy += (px2 - cx) * (py2 - cy) * c.a;
                    }
                // The angle of the main axis of the quarter's spread, from its second moments:
                // half the angle whose tangent is 2xy over (xx - yy). The line runs along that
                // axis.
                float t = 0.5f * Mathf.Atan2(2f * xy, xx - yy);
                Vector2 u = new Vector2(Mathf.Cos(t), Mathf.Sin(t));
                // Turns the direction to point out from the picture's middle, so that along the
                // line Inner is the near end and Outer the far one.
                if ((cx - qx) * u.x + (cy - qy) * u.y < 0f) u = -u;
                Vector2 v = new Vector2(-u.y, u.x);

                float inner = float.MaxValue, outer = float.MinValue;
                float edgeMin = float.MaxValue, edgeMax = float.MinValue;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        if (px[y * w + x].a < 0.5f) continue;
                        float px2 = x + 0.5f, py2 = y + 0.5f;
                        if (Quarter(px2, py2, qx, qy) != q) continue;
                        float along = (px2 - qx) * u.x + (py2 - qy) * u.y;
                        float across = (px2 - cx) * v.x + (py2 - cy) * v.y;
                        inner = Mathf.Min(inner, along); outer = Mathf.Max(outer, along);
                        edgeMin = Mathf.Min(edgeMin, across); edgeMax = Mathf.Max(edgeMax, across);
                    }

                lines[q] = new Line
                {
                    U = u, V = v,
                    Inner = inner - 0.5f, Outer = outer + 0.5f,
                    Half = (edgeMax - edgeMin + 1f) / 2f,
                    Off = (cx - qx) * v.x + (cy - qy) * v.y,
                };

                // The fill colour is taken from the middle part of the line, away
                // from its ends, nearest its centre line.
                float keep = lines[q].Half;
                Color[] ramp = new Color[16];
                float[] rampA = new float[16];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        Color c = px[y * w + x];
                        if (c.a < 0.5f) continue;
                        float px2 = x + 0.5f, py2 = y + 0.5f;
                        if (Quarter(px2, py2, qx, qy) != q) continue;
                        float along = (px2 - qx) * u.x + (py2 - qy) * u.y;
                        float across = (px2 - cx) * v.x + (py2 - cy) * v.y;
                        // Pixels within Half plus one of either end are skipped, so the shape of
                        // the ends doesn't colour the fill.
                        if (along < inner + keep + 1f || along > outer - keep - 1f) continue;
                        // Pixels are binned by their distance from the centre line, rounded.
                        // Everything 15 or more away shares the last bin.
                        int bin = Mathf.Min(15, (int)(Mathf.Abs(across) + 0.5f));
                        ramp[bin] += c * c.a; rampA[bin] += c.a;
                    }
                for (int bin = 0; bin < 16; bin++)
                    if (rampA[bin] > 0f) { fill += ramp[bin] / rampA[bin]; break; }
            }

            Color fillColor = fill / 4f;
            // The fill takes the strongest alpha found anywhere, not an average.
            fillColor.a = top;
            return new Measured { W = w, H = h, Lines = lines, Fill = fillColor, Alpha = top };
        }

        private static Made Draw(Sprite src, Measured m, float width, float gap, float length, float px, GalroBexPlugin.LineEnds ends)
        {
            int w = m.W, h = m.H;
            Line[] lines = m.Lines;
            Color fill = m.Fill;
            float top = m.Alpha;

            // How far the lines reach on average, in the game's picture and at
            // the new gap and length; their ratio is kept as the pop.
            float innerSpan = 0f, middleSpan = 0f;
            foreach (Line line in lines) { innerSpan += line.Inner / 4f; middleSpan += (line.Outer - line.Inner) / 4f; }
            float oldSpan = innerSpan + middleSpan / 2f;
            float newSpan = innerSpan * gap + middleSpan * length / 2f;
            // The pop is the ratio of where a line's middle sits before and after. For example,
            // with Inner 10 and length 8 the old middle is at 14; at gap 2 and length 1 the new
            // one is 24, so the pop is about 0.58. It is kept between 0.2 and 5, and is 1 when the
            // new span is about zero.
            float pop = newSpan > 0.01f ? Mathf.Clamp(oldSpan / newSpan, 0.2f, 5f) : 1f;

            // How much bigger than the original the new picture must be, so that no line is cut
            // off. For example, length 2, gap 1 and width 3 give 2 × 1.3 = 2.6.
            float reach = Mathf.Max(1f, Mathf.Max(length, gap)) * (1f + 0.15f * Mathf.Max(0f, width - 1f));
            // Output pixels per source pixel, aiming for px pixels across the original's width.
            float resolution = Mathf.Clamp(px / w, 0.05f, 8f);
            // This keeps the made picture's longest side at no more than about 500 pixels,
            // whatever the reach. It is then drawn at twice that.
            resolution = Mathf.Min(resolution, 500f / (Mathf.Max(w, h) * reach));
            float scale = resolution * 2f;             // drawn twice as close, so the edge is sharp
            // Rounded up to an even count, so the middle falls on a pixel edge. The width and
            // height in source pixels (W/resolution) become the grow factors passed on to Finish.
            int W = 2 * Mathf.CeilToInt(w * reach * resolution / 2f);
            int H = 2 * Mathf.CeilToInt(h * reach * resolution / 2f);
            int bigW = W * 2, bigH = H * 2;
            // Half the picture's size, in source pixels. It puts the middle of the made picture at
            // the origin.
            float hx = bigW / (2f * scale), hy = bigH / (2f * scale);

            if (ends == GalroBexPlugin.LineEnds.Default)
            {
                Color32[] outFlat = Warp(src, m, width, gap, length, bigW, bigH, scale, hx, hy);
                return Finish(src, outFlat, bigW, bigH, scale, width, gap, length, px, ends, W / (w * resolution), H / (h * resolution), pop);
            }

            // Each pixel is as bright as it lies deep inside a line. Round ones end
            // in a half disc, spiked ones go on to a point, the rest are square.
            Color32[] outPx = new Color32[bigW * bigH];
            for (int cy = 0; cy < bigH; cy++)
                for (int cx = 0; cx < bigW; cx++)
                {
                    float along = (cx + 0.5f) / scale - hx, across = (cy + 0.5f) / scale - hy;
                    float best = -1e9f;
                    foreach (Line line in lines)
                    {
                        float p = along * line.U.x + across * line.U.y;
                        // Measured across from the line's own centre line, not from the middle of
                        // the picture.
                        float q = along * line.V.x + across * line.V.y - line.Off;
                        float start = line.Inner * gap, end = start + (line.Outer - line.Inner) * length;
                        float half = line.Half * width;

                        best = Mathf.Max(best, Inside(ends, p, q, start, end, half));
                    }
                    // best is a distance in source pixels; times scale it is in drawn pixels.
                    // Adding 0.5 gives a soft edge one pixel wide, with alpha at half exactly on
                    // the line's edge.
                    float till = Mathf.Clamp01(best * scale + 0.5f) * top;
                    Color32 c = fill;
                    c.a = (byte)Mathf.RoundToInt(till * 255f);
                    outPx[cy * bigW + cx] = c;
                }

            return Finish(src, outPx, bigW, bigH, scale, width, gap, length, px, ends, W / (w * resolution), H / (h * resolution), pop);
        }

        private static Made Finish(Sprite src, Color32[] outPx, int W, int H, float scale, float width, float gap, float length, float px, GalroBexPlugin.LineEnds ends, float growX, float growY, float pop)
        {
            Texture2D t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            t.wrapMode = TextureWrapMode.Clamp;
            t.name = src.name + " (GalroBex)";
            t.ignoreMipmapLimit = true;
            t.SetPixels32(outPx);
            // Not readable afterwards, which drops the copy of its pixels kept in memory.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);

            // The pixels per unit are scaled with the drawing, so one source pixel keeps its size
            // in the world.
            Sprite made = Sprite.Create(t, new Rect(0, 0, W, H), new Vector2(0.5f, 0.5f), src.pixelsPerUnit * scale);
            made.name = t.name;

            return new Made
            {
                Width = width, Gap = gap, Length = length, Px = px, Ends = ends, Sprite = made,
                GrowX = growX, GrowY = growY,
                Pop = pop,
            };
        }

        // The game's own picture stretched to the new gap, length and width:
        // each new pixel is sampled a few times, each sample traced back into
        // every quarter's line, and the brightest that lands in its own quarter
        // is kept.
        private static Color32[] Warp(Sprite src, Measured m, float width, float gap, float length, int W, int H, float scale, float hx, float hy)
        {
            int w = m.W, h = m.H;
            Color[] px = Read(src);
            float qx = w / 2f, qy = h / 2f;
            // Samples per axis per new pixel. When a new pixel covers more than one source pixel,
            // several samples are taken, up to 4 × 4; for example, scale 0.3 gives 4.
            int reach = Mathf.Clamp(Mathf.CeilToInt(1f / scale), 1, 4);
            Color32[] outPx = new Color32[W * H];
            for (int cy = 0; cy < H; cy++)
                for (int cx = 0; cx < W; cx++)
                {
                    float r = 0f, g = 0f, b = 0f, a = 0f;
                    for (int sy = 0; sy < reach; sy++)
                        for (int sx = 0; sx < reach; sx++)
                        {
                            float along = (cx + (sx + 0.5f) / reach) / scale - hx;
                            float across = (cy + (sy + 0.5f) / reach) / scale - hy;
                            Color best = Color.clear;
                            for (int q = 0; q < 4; q++)
                            {
                                Line line = m.Lines[q];
                                float p = along * line.U.x + across * line.U.y;
                                float off = along * line.V.x + across * line.V.y - line.Off;
                                // This undoes the stretch. A new point at distance p along maps
                                // back to Inner + (p - Inner*gap)/length. Across, it is divided by
                                // the width.
                                float shifted = line.Inner + (p - line.Inner * gap) / length;
                                float squeezed = off / width;
                                float ox = line.U.x * shifted + line.V.x * (squeezed + line.Off) + qx;
                                float oy = line.U.y * shifted + line.V.y * (squeezed + line.Off) + qy;
                                // A sample only counts if it lands back in the same quarter as its
                                // line, so that no line takes pixels from its neighbour.
                                if (Quarter(ox, oy, qx, qy) != q) continue;
                                Color c = Bilinear(px, w, h, ox, oy);
                                if (c.a > best.a) best = c;
                            }
                            r += best.r * best.a; g += best.g * best.a; b += best.b * best.a; a += best.a;
                        }
                    int n = reach * reach;
                    // The colour is weighted by alpha, so clear samples add no black. Alpha is the
                    // average over all n samples.
                    outPx[cy * W + cx] = (Color32)(a > 0f
                        ? new Color(r / a, g / a, b / a, a / n)
                        : new Color(0f, 0f, 0f, 0f));
                }
            return outPx;
        }

        // A picture's colour at a place in it, blended from the four pixels
        // around it by their alpha; outside the picture counts as clear.
        private static Color Bilinear(Color[] px, int w, int h, float x, float y)
        {
            // Shifted so that pixel centres sit on whole numbers.
            x -= 0.5f; y -= 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            float r = 0f, g = 0f, b = 0f, a = 0f;
            for (int j = 0; j < 2; j++)
                for (int i = 0; i < 2; i++)
                {
                    int ix = x0 + i, iy = y0 + j;
                    if (ix < 0 || iy < 0 || ix >= w || iy >= h) continue;
                    float wgt = (i == 0 ? 1f - fx : fx) * (j == 0 ? 1f - fy : fy);
                    Color c = px[iy * w + ix];
                    float wa = c.a * wgt;
                    r += c.r * wa; g += c.g * wa; b += c.b * wa; a += wa;
                }
            // Weighted by alpha, so the colour of clear pixels doesn't bleed in. Weight that falls
            // outside the picture is simply lost.
            return a > 0.0001f ? new Color(r / a, g / a, b / a, a) : Color.clear;
        }

        // How far a point is inside a line (negative outside), for the kind of
        // end the line has.
        private static float Inside(GalroBexPlugin.LineEnds ends, float along, float across, float start, float end, float half)
        {
            across = Mathf.Abs(across);
            float length = end - start;
            if (ends == GalroBexPlugin.LineEnds.Rounded)
            {
                // The radius is at most half the length, so that both half discs fit. The distance
                // is taken to the nearest point of the core segment.
                float r = Mathf.Min(half, length / 2f);
                float from = Mathf.Clamp(along, start + r, end - r);
                return r - Mathf.Sqrt((along - from) * (along - from) + across * across);
            }
            if (ends == GalroBexPlugin.LineEnds.Spiked)
            {
                // Wide at the inner end, narrowing to a point at the outer one.
                if (length <= 0.01f) return -1f;
                float slope = half * 1.4f / length;
                float tip = half * 1.4f * (end - along) / length;
                // The width is 1.4 × Half at the inner end and falls to zero at the outer end.
                // Dividing by sqrt(1 + slope²) turns the gap across into a distance to the slanted
                // edge.
                return Mathf.Min(along - start, (tip - across) / Mathf.Sqrt(1f + slope * slope));
            }
            // A square end: the smallest of the distances to the two sides and the two ends.
            return Mathf.Min(half - across, Mathf.Min(along - start, end - along));
        }

        // Which quarter of the picture a point is in, off its middle.
        private static int Quarter(float x, float y, float cx, float cy)
        {
            // Bit 1 is the right half and bit 2 the half past the middle in y. A point exactly on
            // the middle goes to the higher side.
            return (x >= cx ? 1 : 0) + (y >= cy ? 2 : 0);
        }

        internal static bool AnyDoomed { get { return Doomed.Count > 0; } }

        internal static void DropOld()
        {
            for (int i = Doomed.Count - 1; i >= 0; i--)
            {
                if (Time.unscaledTime < Doomed[i].Key) continue;
                Made m = Doomed[i].Value;
                Doomed.RemoveAt(i);
                // Destroying a sprite leaves its texture, so both are destroyed.
                if (m.Sprite != null) { UnityEngine.Object.Destroy(m.Sprite.texture); UnityEngine.Object.Destroy(m.Sprite); }
            }
        }

        // Which way the rows come back from the graphics card: 1 is top row
        // first, 0 bottom row first, -1 until AskRows has found out.
        private static int _rows = -1;
        // How the colours come back: 0 as they are, 1 to be turned back with
        // gamma, 2 to be turned back to linear.
        private static int _curve;

        private struct Got { public Sprite Sprite; public Color32[] Data; public int W, H; }

        private static readonly Dictionary<Sprite, Color[]> Pixels = new Dictionary<Sprite, Color[]>();
        private static readonly HashSet<Sprite> Asked = new HashSet<Sprite>();
        private static readonly List<Got> Waiting = new List<Got>();
        private static bool _probeAsked;

        internal static bool Ready(Sprite sprite)
        {
            if (sprite == null) return false;
            if (Pixels.ContainsKey(sprite)) return true;
            Request(sprite);
            return Pixels.ContainsKey(sprite);
        }

        private static Color[] Read(Sprite sprite)
        {
            Color[] px;
            if (Pixels.TryGetValue(sprite, out px)) return px;
            Request(sprite);
            return Pixels.TryGetValue(sprite, out px) ? px : null;
        }

        // Gets a picture's pixels: straight away if its texture is readable or
        // the graphics card can't read back later, else asked for and kept when
        // the answer comes.
        internal static void Request(Sprite sprite)
        {
            if (sprite == null || Pixels.ContainsKey(sprite) || Asked.Contains(sprite) || Failed.Contains(sprite)) return;
            // Restored in finally, so the caller's active target is never left changed.
            RenderTexture saved = RenderTexture.active;
            try
            {
                Texture2D tex = sprite.texture;
                Rect r = sprite.textureRect;
                int w = Mathf.RoundToInt(r.width), h = Mathf.RoundToInt(r.height);
                if (tex == null || w <= 0 || h <= 0) { Failed.Add(sprite); return; }

                if (tex.isReadable)
                {
                    Pixels[sprite] = tex.GetPixels(Mathf.RoundToInt(r.x), Mathf.RoundToInt(r.y), w, h);
                }
                else if (!SystemInfo.supportsAsyncGPUReadback)
                {
                    Pixels[sprite] = ReadNow(tex, r, w, h);
                }
                else
                {
                    AskRows();
                    RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32,
                        RenderTextureReadWrite.sRGB);
                    // The scale and offset copy only the sprite's part of its texture into a w × h
                    // target.
                    Graphics.Blit(tex, rt,
                        new Vector2(r.width / tex.width, r.height / tex.height),
                        new Vector2(r.x / tex.width, r.y / tex.height));
                    // Marked before asking, so later calls don't ask again while the answer is on
                    // its way.
                    Asked.Add(sprite);
                    AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, answer =>
                    {
                        // The answer comes later, outside the try around the request.
                        try
                        {
                            Color32[] px = null;
                            if (!answer.hasError)
                            {
                                Unity.Collections.NativeArray<Color32> all = answer.GetData<Color32>();
                                // An answer of the wrong size is treated as a failure.
                                if (all.Length == w * h) px = all.ToArray();
                            }
                            // The target has to live until the answer arrives, so it is released
                            // only here.
                            RenderTexture.ReleaseTemporary(rt);
                            if (px == null)
                            {
                                Asked.Remove(sprite); Failed.Add(sprite);
                                GalroBexPlugin.Log.LogWarning("Couldn't read a hitmarker picture, it stays the game's own.");
                                return;
                            }
                            // Until the probe has answered, the row order is unknown, so the data
                            // waits.
                            if (_rows < 0) Waiting.Add(new Got { Sprite = sprite, Data = px, W = w, H = h });
                            else Take(sprite, px, w, h);
                        }
                        catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "Request", 1724); }
                    });
                }
            }
            catch (Exception e)
            {
                Asked.Remove(sprite);
                Failed.Add(sprite);
                GalroBexPlugin.Log.LogWarning("Couldn't read a hitmarker picture, it stays the game's own. (" + e.Message + ")");
            }
            finally { RenderTexture.active = saved; }
        }

        // Blits two known colours in and reads them back to find out which end
        // the rows come out on, and whether the colours come back changed.
        private static void AskRows()
        {
            if (_probeAsked) return;
            _probeAsked = true;
            Texture2D red = new Texture2D(1, 2, TextureFormat.RGBA32, false);
            red.filterMode = FilterMode.Point;
            red.hideFlags = HideFlags.HideAndDontSave;
            red.SetPixels32(new[] { new Color32(128, 0, 0, 255), new Color32(0, 128, 0, 255) });
            red.Apply(false, false);
            RenderTexture rt = RenderTexture.GetTemporary(1, 2, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(red, rt, new Vector2(1f, 1f), new Vector2(0f, 0f));
            AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, answer =>
            {
                try
                {
                    int rows = 0, curve = 0;
                    if (!answer.hasError)
                    {
                        Unity.Collections.NativeArray<Color32> all = answer.GetData<Color32>();
                        if (all.Length == 2)
                        {
                            // The red pixel is the bottom row, since SetPixels32 fills rows bottom
                            // first. If green comes back first, the rows came back top first.
                            if (all[0].g > all[0].r) rows = 1;
                            int v = Mathf.Max(Mathf.Max(all[0].r, all[0].g), Mathf.Max(all[1].r, all[1].g));
                            // 128 put through the sRGB curve lands near 55 one way and near 188
                            // the other; each window takes one of those with some slack. Anything
                            // else counts as unchanged.
                            if (v > 30 && v < 92) curve = 1;
                            else if (v > 160 && v < 215) curve = 2;
                            if (rows != 0 || curve != 0)
                                GalroBexPlugin.Note("Hitmarker pictures come back from the graphics card "
                                    + (rows != 0 ? "top row first" : "bottom row first")
                                    + (curve == 2 ? ", lighter (put right)" : curve == 1 ? ", darker (put right)" : "") + ".");
                        }
                    }
                    RenderTexture.ReleaseTemporary(rt);
                    UnityEngine.Object.Destroy(red);
                    _curve = curve;
                    // Set last: a non-negative _rows is what lets Request hand answers straight to
                    // Take.
                    _rows = rows;
                    foreach (Got g in Waiting.ToArray()) Take(g.Sprite, g.Data, g.W, g.H);
                    Waiting.Clear();
                }
                catch (Exception e) { GalroBexPlugin.LogErrorOnce(e, "AskRows", 1777); }
            });
        }

        // Turns an answer into pixels the way GetPixels gives them: bottom row
        // first, colours put right where the probe found them changed.
        private static void Take(Sprite sprite, Color32[] data, int w, int h)
        {
            Color[] px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                // Top-first answers are flipped, so the rows end up bottom first.
                int source = (_rows == 1 ? h - 1 - y : y) * w, at = y * w;
                for (int x = 0; x < w; x++) px[at + x] = data[source + x];
            }
            if (_curve != 0)
                for (int i = 0; i < px.Length; i++) px[i] = _curve == 1 ? px[i].gamma : px[i].linear;
            Asked.Remove(sprite);
            // The sprite may have been destroyed while the answer was on its way.
            if (sprite == null) return;
            Pixels[sprite] = px;

            // Once the last one asked for is in, the hitmarkers are made again.
            if (Asked.Count == 0) Hitmarkers.PrepareSoon();
        }

        // A texture that isn't readable can still be blitted and read back at once.
        private static Color[] ReadNow(Texture2D tex, Rect r, int w, int h)
        {
            RenderTexture rt = RenderTexture.GetTemporary(tex.width, tex.height, 0,
                RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            RenderTexture saved = RenderTexture.active;
            try
            {
                // The whole texture is blitted, and then only the sprite's part is read from the
                // active target.
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                Texture2D read = new Texture2D(w, h, TextureFormat.RGBA32, false);
                read.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
                read.Apply();
                Color[] px = read.GetPixels();
                UnityEngine.Object.Destroy(read);
                return px;
            }
            finally { RenderTexture.active = saved; RenderTexture.ReleaseTemporary(rt); }
        }
    }
}
