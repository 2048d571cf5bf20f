using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeviceBattery
{
    public sealed partial class ReactiveEffect
    {
        /// <summary>
        /// Modes 1 to 5 are fixed fractions of the screen, and anything unknown captures the whole
        /// screen. Mode 6 takes percentages: X and Y are clamped to 0–0.95, and W and H to at least
        /// 0.05 and at most the space left, so the rect stays inside the unit square. For example,
        /// x=90 and w=30 give X=.9 and W=.1.
        /// </summary>
        internal static RectangleF ScreenRect(int mode, double x, double y, double w, double h) => mode switch
        {
            1 => new RectangleF(.2F, .2F, .6F, .6F),
            2 => new RectangleF(0, 0, 1, .5F),
            3 => new RectangleF(0, .5F, 1, .5F),
            4 => new RectangleF(0, 0, .5F, 1),
            5 => new RectangleF(.5F, 0, .5F, 1),
            6 => new RectangleF((float)Math.Clamp(x / 100, 0, .95), (float)Math.Clamp(y / 100, 0, .95),
                (float)Math.Min(1 - Math.Clamp(x / 100, 0, .95), Math.Max(.05, w / 100)),
                (float)Math.Min(1 - Math.Clamp(y / 100, 0, .95), Math.Max(.05, h / 100))),
            _ => new RectangleF(0, 0, 1, 1)
        };

        // Wide capture sees the multicolour; saturated hues then decide the visible colour.
        internal static RGB ScreenMain(double[] pixels)
        {
            // Twelve hue bins of 30 degrees each, holding colour sums weighted per pixel.
            var hue = new (double R, double G, double B, double Weight)[12];
            double sr = 0, sg = 0, sb = 0, n = 0;
            for (var i = 0; i + 2 < pixels.Length; i += 3)
            {
                double r = pixels[i], g = pixels[i + 1], b = pixels[i + 2];
                var max = Math.Max(r, Math.Max(g, b));
                var min = Math.Min(r, Math.Min(g, b));
                var d = max - min;
                sr += r; sg += g; sb += b; n++;
                // Weighting by sat²·max lets grey and dark pixels count for little. A pixel with
                // d=0 has sat 0, so it is skipped before the hue division below can divide by
                // zero.
                var sat = max > 0 ? d / max : 0; var weight = sat * sat * max;
                if (weight <= .01) continue;
                var h = max == r ? (g - b) / d : max == g ? 2 + (b - r) / d : 4 + (r - g) / d;
                if (h < 0) h += 6;
                // h lies in [0,6). The Min keeps the index at 11 or below. For example, h=1
                // (yellow) goes to bin 2.
                var b12 = Math.Min(11, (int)(h / 6 * 12));
                hue[b12].R += r * weight; hue[b12].G += g * weight; hue[b12].B += b * weight; hue[b12].Weight += weight;
            }
            if (n == 0) return RGB.Black;
            // If too little saturated weight is found for the pixel count, the plain average
            // colour is returned instead of a hue.
            if (hue.Sum(a => a.Weight) <= n * CcMinStart) return new RGB(sr / n, sg / n, sb / n);
            // Each bin scores its own weight plus half of each neighbour's, wrapping 11 to 0. A
            // hue split across a bin edge can still win.
            var main = Enumerable.Range(0, 12).OrderByDescending(k => hue[k].Weight + .5 * (hue[(k + 1) % 12].Weight + hue[(k + 11) % 12].Weight)).First();
            double outR = 0, outG = 0, outB = 0, weightSum = 0;
            foreach (var k in new[] { main, (main + 1) % 12, (main + 11) % 12 })
            {
                outR += hue[k].R; outG += hue[k].G; outB += hue[k].B; weightSum += hue[k].Weight;
            }
            // weightSum is positive whenever any bin has weight, because the winning score is made
            // up of exactly these three bins.
            return new RGB(outR / weightSum, outG / weightSum, outB / weightSum);
        }

        // Keep one region instance per screen/output, then blend to current input.
        // A gap longer than two seconds is treated as resume/monitor replacement.
        internal static ScreenFrame ScreenSample(ScreenFrame src, RectangleF rect, double now, double ease, string key)
        {
            if (src.W < 1 || src.H < 1) return src;
            // The source is always resampled to a fixed 32×18 grid (576 cells), so stored frames
            // always have matching lengths for the blend below.
            const int W = 32, H = 18; var f = new ScreenFrame { W = W, H = H, Pixels = new double[W * H * 3] };
            for (var y = 0; y < H; y++)
                for (var x = 0; x < W; x++)
                {
                    var c = src.Avg(rect.X + x / (double)W * rect.Width, rect.X + (x + 1) / (double)W * rect.Width,
                                    rect.Y + y / (double)H * rect.Height, rect.Y + (y + 1) / (double)H * rect.Height, false);
                    var b = (y * W + x) * 3; f.Pixels[b] = c.R; f.Pixels[b + 1] = c.G; f.Pixels[b + 2] = c.B;
                }
            f.Main = ScreenMain(f.Pixels);
            lock (ScreenGate)
            {
                // Blend only when this key last sampled the same rect, time has not gone
                // backwards, and the gap is under 2 s. Otherwise the new frame is used as is.
                if (ScreenHistory.TryGetValue(key, out var old) && old.Rect == rect && now >= old.Time && now - old.Time < 2)
                {
                    // Exponential easing, with ease floored at .05 s. For example, dt=.1 and
                    // ease=.5 give k≈.18.
                    var k = 1 - Math.Exp(-(now - old.Time) / Math.Max(.05, ease));
                    for (var i = 0; i < f.Pixels.Length; i++) f.Pixels[i] = old.Frame.Pixels[i] + (f.Pixels[i] - old.Frame.Pixels[i]) * k;
                    f.Main = new RGB(old.Frame.Main.R + (f.Main.R - old.Frame.Main.R) * k,
                                    old.Frame.Main.G + (f.Main.G - old.Frame.Main.G) * k,
                                    old.Frame.Main.B + (f.Main.B - old.Frame.Main.B) * k);
                }
                // When the history passes 128 keys it is emptied, so the next frame for every key
                // starts unblended.
                if (ScreenHistory.Count > 128) ScreenHistory.Clear();
                ScreenHistory[key] = (now, rect, f);
            }
            f.Prepare();
            return f;
        }
        /// <summary>
        /// Scales chroma around the Rec.601 luma by k and clamps each channel to 0–1.
        /// </summary>
        static RGB ScreenVivid(RGB c, double k) { var y = .299 * c.R + .587 * c.G + .114 * c.B; return new RGB(Math.Clamp(y + (c.R - y) * k, 0, 1), Math.Clamp(y + (c.G - y) * k, 0, 1), Math.Clamp(y + (c.B - y) * k, 0, 1)); }
        internal static RGB ScreenMonet(RGB c, double x, double y)
        {
            var max = Math.Max(c.R, Math.Max(c.G, c.B)); var min = Math.Min(c.R, Math.Min(c.G, c.B)); var d = max - min;
            // Near-black becomes black, and low saturation becomes neutral grey at 55% of max.
            if (max <= .015) return RGB.Black;
            var sat = d / max; if (sat <= .08) return new RGB(max * .55, max * .55, max * .55);
            var h = (max == c.R ? (c.G - c.B) / d : max == c.G ? 2 + (c.B - c.R) / d : 4 + (c.R - c.G) / d) / 6;
            // Hue drifts with key position, by up to ±.06 across the board and ±.0175 down it.
            // Saturation is held in .28–.62. Brightness rises toward the top by CcHaloHold.
            return ColorMath.Hsv((h + 1) % 1 + (x - .5) * .12 + (y - .5) * .035, Math.Clamp(sat * .65, .28, .62), max * (.64 + CcHaloHold * (1 - y)));
        }
        /// <summary>
        /// Key positions are normalised to the surface, with height floored at 1. With no sampler
        /// the key stays black.
        /// </summary>
        private static ReactiveEffect ScreenEffect(string name, int mode)
        {
            var r = new ScreenRender { name = name, mode = mode };
            return new(name, r.RenderPlain) { Ambient = true, Screen = true, RenderT = r.Render };
        }
        private sealed class ScreenRender {
            public string name;
            public int mode;
            internal byte[] Render(double now, double speed, KeySlot[] keys, Transform tr) {
                RectangleF rect = ScreenRect((int)OptNum(OScreenRegion), OptNum(OScreenX), OptNum(OScreenY),
                    OptNum(OScreenW), OptNum(OScreenH));
                ScreenFrame frame = ScreenSample(ScreenMeter.Read(now), rect, now, OptNum(OScreenEase),
                    (OptPrefix ?? "lights.") + name);
                MusGeo geo = MusGeo.Of(keys);
                double gain = OptNum(OScreenVivid);
                return Pack(keys, k => {
                    // Spans are floored at 0.01 so a single-row or single-column layout does not
                    // divide by zero.
                    double x = (k.Cx - geo.X0) / Math.Max(0.01, geo.W);
                    double y = (k.Cy - geo.Y0) / Math.Max(0.01, geo.H);
                    if (tr.FlipH) x = 1d - x;
                    if (tr.FlipV) y = 1d - y;
                    switch (mode) {
                        case 3: return ScreenMonet(frame.Main, x, y);
                        case 2: return ScreenVivid(frame.Main, gain);
                        // Mode 1 averages a full-height strip 0.1 wide. The default samples a
                        // small patch around the key.
                        case 1: return ScreenVivid(frame.Avg(x - 0.05, x + 0.05, 0d, 1d, true), gain);
                        default:
                            return ScreenVivid(frame.Avg(x - 0.035, x + 0.035, y - CcHaloTaper, y + CcHaloTaper, false), gain);
                    }
                });
            }
            internal byte[] RenderPlain(double now, IReadOnlyList<Press> presses, ISet<int> held,
                double sp, KeySlot[] L) => Render(now, sp, L, default(Transform));
        }
        private static ReactiveEffect[] ScreenEffects => ScreenNames.Select(ScreenEffect).ToArray();
        private static HashSet<int> ArrowTailSlots(KeySlot[] keys, TransFx.G g, double unit)
        {
            // Only keys at most 1.3 units tall and 2.8 wide are candidates.
            var heavy = keys.Where(k => k.Rect.Height <= unit * 1.3 && k.Rect.Width <= unit * 2.8).ToArray();
            var centre = g.y0 + g.lineY * g.H;
            var ordered = new List<double>();
            foreach (var y in heavy.Select(k => QuarterRound(k.Cy) / unit).OrderBy(y => y)) if (ordered.Count == 0 || y - ordered[^1] > KgFade) ordered.Add(y);
            var selected = new HashSet<int>();
            foreach (var side in new[] { -1.0, 1 })
            {
                // On each side, up to two rows lying more than KgFade from the arrow line, nearest
                // first.
                var lines = ordered.Where(y => (y - centre) * side > KgFade).OrderBy(y => Math.Abs(y - centre)).Take(2).ToArray();
                for (var rank = 0; rank < lines.Length; rank++)
                {
                    // The nearest row targets x0+1.8 and the next targets x0+0.8, which staggers
                    // the tail.
                    var wantedX = g.x0 + 2.8 - (rank + 1); int? best = null; var bestDistance = double.PositiveInfinity;
                    foreach (var k in heavy.Where(k => Math.Abs(QuarterRound(k.Cy) / unit - lines[rank]) < KgFade))
                    {
                        var d = Math.Abs(QuarterRound(k.Cx) / unit - wantedX);
                        if (d < bestDistance - 1e-5) { bestDistance = d; best = k.Slot; }
                    }
                    if (best is int slot) selected.Add(slot);
                }
            }
            return selected;
        }
        private static ReactiveEffect TransAmb(string name, double period, Func<double, TransFx.K, TransFx.G, RGB> f, bool heart = false)
        {
            var clip = new TransClip { name = name, period = period, f = f, heart = heart };
            return new(name, clip.RenderKeys) { Ambient = true, RenderT = clip.Render };
        }

        private static IEnumerable<ReactiveEffect> TransAll()
        {
            yield return TransAmb("敲出爱心", 24, OriginalShows.TypeLove);
            yield return TransAmb("心之涟漪", 24, OriginalShows.FarArcs);
            yield return TransAmb("丘比特之箭", 24, OriginalShows.CupidArrow);
            yield return TransAmb("星门跃迁", 11, TransFx.Warp);
            yield return TransAmb("四季换装", 12, TransFx.Wipes);
            yield return TransAmb("雷霆蓄能", 10, TransFx.Thunder);
            yield return TransAmb("像素重组", 12, TransFx.Pixel);
            yield return TransAmb("矩阵解码", 11, TransFx.Matrix);
            yield return TransAmb("流星破晓", 12, TransFx.Dawn);
            yield return TransAmb("流光织心", 20, TransFx.WeaveHeart, true);
            yield return TransAmb("双心流转", 24, TransFx.OrbitHearts, true);
            yield return TransAmb("极光幕变", 22, TransFx.AuroraCurtain);
            yield return TransAmb("花火绽放", 18, TransFx.BloomFirework);
            yield return TransAmb("星环涟漪", 24, (t, k, g) => TransFx.StellarRipple(t, k, g, RippleWidth));
        }
        /// <summary>
        /// Index 0 leaves colours unchanged, 1 uses the single colour, and 2 and above select
        /// Palettes[index-2].
        /// </summary>
        static EffectOpt OOriginalPal => _originalPal ??= new("lights.original.pal", "配色", OptKind.Choice, "0", 0, 1, .05, "",
            new[] { "原版", MonoPalette }.Concat(Palettes.Select(p => p.Name)).ToArray());
        /// <summary>
        /// This colour option is tied to the palette choice value "1".
        /// </summary>
        static EffectOpt OOriginalColor => _originalColor ??= new("lights.original.color", "颜色", OptKind.Color, "#FF1030", 0, 1, .05, "", null, ("lights.original.pal", "1"));
        static RGB OriginalTint(RGB c, double t)
        {
            var pal = (int)OptNum(OOriginalPal); if (pal == 0) return c;
            RGB tint;
            if (pal == 1) tint = OptColor(OOriginalColor);
            else if (pal >= 2 && pal - 2 < Palettes.Length) tint = TransFx.Grad(Palettes[pal - 2].Colors.Select(ColorMath.Hex).ToArray(), t / 24);
            else return c;
            // The tint takes the original's brightest channel as its level, so shading survives
            // while the hue is replaced.
            return TransFx.Sc(tint, Math.Max(c.R, Math.Max(c.G, c.B)));
        }
        /// <summary>
        /// An order-sensitive fingerprint that notices layout edits made inside the same array
        /// instance.
        /// </summary>
        private static double TrendSig(KeySlot[] L)
        {
            double h = L.Length;
            foreach (var k in L) h = h * 1.000001 + k.Slot * .37 + k.Rect.X * 1.3 + k.Rect.Y * 2.1 + k.Rect.Width * .7 + k.Rect.Height * .9;
            return h;
        }
        private static TrendLay TrendLayOf(KeySlot[] L)
        {
            var hash = TrendSig(L);
            // The cache is reused only if the same array still has the same fingerprint and
            // length.
            if (trendLays.TryGetValue(L, out var hit) && hit.Sig == hash && hit.N == L.Length) return hit;
            var sh = L.Select(k => (double)k.Rect.Height).OrderBy(v => v).ToArray();
            // The unit is the median key height ×1.03, using 32 when there are no keys and never
            // less than 1.
            var unit = Math.Max(1, (sh.Length == 0 ? 32 : sh[sh.Length / 2]) * 1.03);
            double x0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y0 = double.PositiveInfinity, y1 = double.NegativeInfinity;
            foreach (var k in L)
            {
                x0 = Math.Min(x0, k.Rect.Left / unit); x1 = Math.Max(x1, k.Rect.Right / unit);
                y0 = Math.Min(y0, k.Rect.Top / unit); y1 = Math.Max(y1, k.Rect.Bottom / unit);
            }
            if (L.Length == 0) { x0 = y0 = 0; x1 = y1 = 1; }
            var g = new TrendFx.G(x0, x1, y0, y1, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0), (x0 + x1) / 2);
            var t = new TrendLay { Sig = hash, Unit = unit, N = L.Length };
            t.K.g = g;
            t.K.U = L.Select(k => k.Rect.Left / unit).ToArray(); t.K.V = L.Select(k => k.Rect.Bottom / unit).ToArray();
            t.K.I = L.Select(k => (double)k.Slot).ToArray(); t.KW = L.Select(k => k.Rect.Width / unit).ToArray(); t.KH = L.Select(k => k.Rect.Height / unit).ToArray();
            t.UF = t.K.U.Select(v => Math.Max(v - 1, Math.Abs(v - g.cx))).ToArray();
            t.VF = t.K.V.Select(v => Math.Max(v - .35, Math.Abs(v - g.cy))).ToArray();
            trendLays.AddOrUpdate(L, t);
            return t;
        }
        static byte[] TrendPack(KeySlot[] L, RGB[] o)
        {
            static byte B(double v) => (byte)Math.Clamp(v * 255, 0, 255);
            KeyFit.Use(L);
            // 128 slots × 3 bytes. The uint cast drops negative slots as well as slots of 128 and
            // above.
            var rgb = new byte[384];
            for (var i = 0; i < L.Length; i++)
            {
                var s = L[i].Slot;
                if ((uint)s >= 128) continue;
                var c = o[i];
                rgb[s * 3] = B(c.R); rgb[s * 3 + 1] = B(c.G); rgb[s * 3 + 2] = B(c.B);
            }
            return rgb;
        }
        private static ReactiveEffect TrendAmb(string name, double period, TrendFrame f)
        {
            var run = new TrendRun { period = period, f = f };
            return new(name, run.RenderKeys) { Ambient = true, RenderT = run.Render };
        }
        private static ReactiveEffect TrendMus(string name, double period, TrendFrame f)
        {
            var run = new TrendMusicRun { period = period, f = f };
            return new(name, run.RenderKeys) { Ambient = true, Music = true, RenderT = run.Render };
        }
        private static TrendFrame TrendPer(Func<double, double, double, TrendFx.G, TrendFx.Aud, RGB> px)
            => (t, lay, U, V, A, o) => { var gm = lay.K.g; for (var i = 0; i < o.Length; i++) o[i] = TrendFx.Clamp01(px(t, U[i], V[i], gm, A)); };
        private static ReactiveEffect CatPawEffect(string name, TrendFx.StoryColors p)
            => new(name, (now, presses, _, speed, keys) =>
            {
                // Only the most recent press drives the paw. With no press, or a slot missing from
                // the layout, every key is black.
                var press = presses.MaxBy(x => x.T);
                if (press is null) return Pack(keys, _ => RGB.Black);
                var lay = TrendLayOf(keys); var pressedIndex = Array.FindIndex(keys, k => k.Slot == press.Slot);
                if (pressedIndex < 0) return Pack(keys, _ => RGB.Black);
                // Age and release time are scaled by speed. released stays null while the key is
                // held.
                var g = lay.K.g; var unit = lay.Unit; var age = Math.Max(0, now - press.T) * speed; var released = press.Up is { } up ? Math.Max(0, now - up) * speed : (double?)null;
                var sx = lay.K.U[pressedIndex]; var sy = lay.K.V[pressedIndex];
                return Pack(keys, k => TrendFx.CatPaw(k.Cx / unit, k.Cy / unit, sx, sy, g, age, released, k.Slot == press.Slot, p));
            }){ Ambient = true };
        private static IEnumerable<ReactiveEffect> CatPawVariants()
        {
            for (var i = 0; i < TrendFx.StoryPalettes.Length; i++)
            {
                var (name, hex) = TrendFx.StoryPalettes[i];
                var rgb = hex.Select(ColorMath.Hex).ToArray();
                var colors = new TrendFx.StoryColors(rgb[0], rgb[1], rgb[2], rgb[3]);
                // The first palette keeps the bare name, and the others get a suffix.
                yield return CatPawEffect(i == 0 ? "猫爪偷键" : "猫爪偷键·" + name, colors);
            }
        }
    }
}
