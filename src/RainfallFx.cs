using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeviceBattery
{
    /// <summary>静态类型"落雨 Falling Rain"：每列按周期（相位随机）触发若干雨滴，雨滴加速下落并拖尾，落地后有短暂水花；dens 调列数，trail 调尾长；各滴颜色逐像素按屏幕混合叠加。</summary>
    public static class RainfallFx
    {
        public const string Name = "落雨";
        public const string DefColor = "#38C8FF";
        const double FALL = 1.05, SPLASH = 0.7, HOLD = 0.10, LAND = 0.15, CYC = 2.3, REPOCH = 4;

        static double Clamp(double x, double a = 0, double b = 1) => Math.Min(b, Math.Max(a, x));
        static double Sm(double a, double b, double x) { double t = Clamp((x - a) / (b - a)); return t * t * (3 - 2 * t); }
        static double Sq(double x) => x * x;
        /// <summary>
        /// Clamping to ±1e15 keeps the cast to long in range; NaN and infinity give 0.
        /// </summary>
        static long Fl(double x) => double.IsFinite(x) ? (long)Math.Floor(Math.Max(-1e15, Math.Min(1e15, x))) : 0;
        static long Rnd(double x) => Fl(x + 0.5);
        static double H(long a, long b = 0, long c = 0) => RaindropFx.H(a, b, c);
        /// <summary>
        /// Rounds to the nearest 1/64, e.g. 0.3 becomes 19/64 = 0.296875, so tiny float differences
        /// give the same result.
        /// </summary>
        static double Q(double x) => Math.Floor(x * 64 + 0.5) / 64;

        public readonly record struct Geo(double x0, double x1, double y0, double y1, double W, double H);
        readonly record struct Drop(double x, double hy, double len, double age, double br, (double, double, double) col);
        public struct Opt { public double dens; public double trail; public bool mono; public (double, double, double) col; public FxCMode.Cfg cm; }
        static readonly (double, double, double)[] Palette = {
            (0.1803921568627451, 0.8470588235294118, 1.0), (0.23921568627450981, 0.5450980392156862, 1.0), (0.5607843137254902, 0.3568627450980392, 1.0),
            (0.8470588235294118, 0.3607843137254902, 1.0), (1.0, 0.3607843137254902, 0.6196078431372549), (0.23921568627450981, 1.0, 0.7843137254901961) };

        public static Func<double, double, (double, double, double)> Px(double t, RainfallFx.Geo g0, RainfallFx.Opt o)
        {
            var g = new Geo(Q(g0.x0), Q(g0.x1), Q(g0.y0), Q(g0.y1), Q(g0.W), Q(g0.H));
            double ys = g.y0 - 0.6, ground = g.y1 - 0.5, L = Math.Max(1, ground - ys);
            // At least two columns; e.g. dens 1 and W 26 give 10 columns.
            long cols = Math.Max(2, Rnd(o.dens * g.W / 2.6));
            var drops = new List<Drop>();
            for (long c = 0; c < cols; c++)
            { double period = CYC * (1 + 0.6 * H(c, 1)), off = H(c, 2) * period; long kHigh = Fl(Math.Floor((t + off) / period));
              // Only the three most recent cycles of each column are checked, so a drop is drawn
              // only while its start lies within them.
              for (long j = kHigh - 2; j <= kHigh; j++)
              { double fell = FALL * (0.85 + 0.35 * H(c, j, 3)), hy = (t + off - (j + 0.6 * H(c, j, 4)) * period), trailMul = o.trail *
                   (2.2 + 1.2 * H(c, j, 5)), L0 = L / fell; if (hy < 0 || hy > fell + Math.Max(SPLASH, (trailMul + 1) / (1.25 * L0)) + 0.05) continue;
                // Each drop sits in its column slot between 8% and 92% of the slot width, spread
                // over W−1.
                double xf = g.x0 + 0.5 + (c + 0.08 + 0.84 * H(c, j, 6)) / cols * Math.Max(0, g.W - 1), frac = hy / fell,
                       hyg = frac <= 1 ? ys + L * (0.75 * frac + 0.25 * frac * frac) : ground + 1.25 * L0 * (hy - fell);
                (double, double, double) col = o.cm.mode == 3 ? FxCMode.Grad(o.col, o.cm.b, (c + 0.08 + 0.84 * H(c, j, 6)) / cols) :
                    o.cm.mode == 2 ? FxCMode.At(o.cm, t - hy, 4, 91) : o.cm.mode == 4 ? FxCMode.Pal(o.cm, j * 5 + c) :
                    o.mono ? o.col : Palette[Math.Min(Palette.Length - 1, (int)(H(c, j, 7) * Palette.Length))];
                // Age is negative while falling and zero at the moment of landing.
                drops.Add(new Drop(xf, hyg, trailMul, hy - fell, 0.78 + 0.22 * H(c, j, 9), col));
              }
            }
            return (u0, v0) =>
            {
                double u = Q(u0), v = Q(v0);
                double br0 = 0, br1 = 0, br2 = 0;
                foreach (var dr in drops)
                {
                    double dx = u - dr.x, tau = 0, mg = 0, keep;
                    if (Math.Abs(dx) < 1.6)
                    {
                        double across = Math.Exp(-Sq(dx) / (2 * 0.36 * 0.36));
                        // The head is held at the ground and fades over LAND seconds after
                        // landing.
                        if (dr.age < LAND) { double dy = v - Math.Min(dr.hy, ground), fad = dr.age < 0 ? 1 : 1 - Sm(0, LAND, dr.age);
                            tau = fad * Math.Exp(-Sq(dy) / (2 * 0.40 * 0.40)) * across;
                            mg = fad * 0.4 * Math.Exp(-Sq(dy) / (2 * 0.24 * 0.24)) * across; }
                        // The trail decays with length scale 0.42·len and is cut off smoothly
                        // between 0.55·len and len.
                        double dyh = dr.hy - v; if (dyh > 0 && v < ground + 0.6) { double k = 0.85 * Math.Exp(-dyh / (0.42 * dr.len)) * (1 - Sm(0.55 * dr.len, dr.len, dyh)) * across; tau = Math.Max(tau, k); }
                    }
                    // The splash rises over HOLD, then decays over 0.6 s, while its width grows
                    // from 0.5 to 2.1 over 0.45 s.
                    if (dr.age >= 0) { double lt = dr.age < HOLD ? Sm(0, HOLD, dr.age) : Math.Pow(Clamp(1 - (dr.age - HOLD) / 0.6), 1.8), w = 0.5 + 1.6 * Sm(0, 0.45, dr.age);
                      if (lt > 0 && Math.Abs(dx) < 3 * w) tau = Math.Max(tau, 0.9 * lt * Math.Exp(-Sq(dx) / (2 * w * w)) * Math.Exp(-Sq(v - ground) / (2 * 0.45 * 0.45))); }
                    // Screen blending, 1−(1−a)(1−b), does not depend on drop order and stays
                    // within [0, 1]. mg pulls the core toward white.
                    if ((keep = tau) <= 0.002) continue; keep *= dr.br; double mgc = Clamp(mg); br0 = 1 - (1 - br0) * (1 - Clamp((dr.col.Item1 + (1 - dr.col.Item1) * mgc) * keep));
                    br1 = 1 - (1 - br1) * (1 - Clamp((dr.col.Item2 + (1 - dr.col.Item2) * mgc) * keep)); br2 = 1 - (1 - br2) * (1 - Clamp((dr.col.Item3 + (1 - dr.col.Item3) * mgc) * keep));
                }
                return (br0, br1, br2);
            };
        }
    }

    /// <summary>静态类型"雨幕 Rain Curtain"：每列按周期（相位随机）触发窄光带，光带前沿加速下落（s=½g·τ²），每行被扫到后淡入、保持、再淡出，并在起始处叠加 0.5 的余光（0.15 秒指数衰减）；dens 调列数，trail 调保持与淡出时长；各带颜色逐像素按屏幕混合叠加。</summary>
    public static class RainCurtainFx
    {
        public const string Name = "雨幕";
        public const string DefColor = "#C77DFF";
        const double ACC = 16, FADEIN = 0.10, HOLD = 1.10, FADE = 1.20, CYC = 5, HUEP = 24, REPOCH = 6;

        static double Clamp(double x, double a = 0, double b = 1) => Math.Min(b, Math.Max(a, x));
        static double Sm(double a, double b, double x) { double t = Clamp((x - a) / (b - a)); return t * t * (3 - 2 * t); }
        static long Fl(double x) => double.IsFinite(x) ? (long)Math.Floor(Math.Max(-1e15, Math.Min(1e15, x))) : 0;
        static long Rnd(double x) => Fl(x + 0.5);
        static double H(long a, long b = 0, long c = 0) => RaindropFx.H(a, b, c);
        static double Q(double x) => Math.Floor(x * 64 + 0.5) / 64;

        readonly record struct Drop(double x, double ys, double tau, double br, (double, double, double) col);
        public struct Opt { public double dens; public double trail; public bool mono; public (double, double, double) col; public FxCMode.Cfg cm; }

        public static Func<double, double, (double, double, double)> Px(double t, RainfallFx.Geo g0, RainCurtainFx.Opt o)
        {
            var g = new RainfallFx.Geo(Q(g0.x0), Q(g0.x1), Q(g0.y0), Q(g0.y1), Q(g0.W), Q(g0.H));
            double ys = g.y0 + 0.5, hold = HOLD * o.trail, fade = FADE * o.trail,
                   D = Math.Sqrt(2 * Math.Max(0.5, g.y1 - 0.5 - ys) / ACC) + hold + fade + FADEIN;
            long cols = Math.Max(2, Rnd(o.dens * g.W / 2.2));
            var drops = new List<Drop>();
            for (long c = 0; c < cols; c++)
            { double period = CYC * (1 + 0.5 * H(c, 11)), off = H(c, 12) * period;
              long kHigh = Fl(Math.Floor((t + off) / period));
              for (long j = kHigh - 2; j <= kHigh; j++)
              { double egHigh = (j + 0.7 * H(c, j, 13)) * period, age = t + off - egHigh; if (age < 0 || age > D) continue;
                double xf = g.x0 + 0.5 + (c + FADEIN + 0.8 * H(c, j, 14)) / cols * Math.Max(0, g.W - 1);
                (double, double, double) col = o.cm.mode == 3 ? FxCMode.Grad(o.col, o.cm.b, (c + FADEIN + 0.8 * H(c, j, 14)) / cols) :
                    o.cm.mode == 2 ? FxCMode.At(o.cm, t - age, 6, 101) : o.cm.mode == 4 ? FxCMode.Pal(o.cm, j * 5 + c) :
                    o.mono ? o.col : RainyFx.Hsv((egHigh - H(c, 12) * period) / HUEP + (H(c, j, 15) - 0.5) * 0.4, 0.55 + 0.35 * H(c, j, 16), 1);
                drops.Add(new Drop(xf, ys, age, 0.85 + 0.15 * H(c, j, 17), col)); }
            }
            return (u0, v0) =>
            {
                double u = Q(u0), v = Q(v0), br0 = 0, br1 = 0, br2 = 0;
                foreach (var dr in drops)
                {
                    double dx = Math.Abs(u - dr.x); if (dx >= 0.6) continue;
                    double xfade = 1 - Sm(0.4, 0.6, dx); double ext = v - dr.ys;
                    // This is the time the front reaches row v. Rows at or above ys get 0.
                    double tauF = ext <= 0 ? 0 : Math.Sqrt(2 * ext / ACC);
                    // A row fades in as the front passes it.
                    double env = Sm(Math.Max(0, tauF - 0.05), tauF + FADEIN, dr.tau); if (env <= 0) continue;
                    // After the front passes, the row dims by 25% over hold, then fades out over
                    // fade.
                    double tau = dr.tau - tauF; double k = env * (1 - 0.25 * Sm(0, hold, tau)) * (1 - Sm(hold, hold + fade, tau)) * xfade * dr.br;
                    if (k <= 0.002) continue;
                    // The afterglow whitens the colour by 0.5, decaying with a 0.15 s time
                    // constant.
                    double dep = 0.5 * Math.Exp(-Math.Max(0, tau) / 0.15), c0 = (dr.col.Item1 + (1 - dr.col.Item1) * dep) * k, c1 = (dr.col.Item2 + (1 - dr.col.Item2) * dep) * k, c2 = (dr.col.Item3 + (1 - dr.col.Item3) * dep) * k;
                    br0 = 1 - (1 - br0) * (1 - Math.Min(1, c0)); br1 = 1 - (1 - br1) * (1 - Math.Min(1, c1)); br2 = 1 - (1 - br2) * (1 - Math.Min(1, c2));
                }
                return (br0, br1, br2);
            };
        }
    }
}
