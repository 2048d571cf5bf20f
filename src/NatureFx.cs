// 「自然」与「可视化」类照明效果的纯函数核心:
//   光源 (世界坐标 x,y → 颜色 rgb,各 0..1)。无随机数发生器、无 IO,结果只取决于 (世界位置, 时间, 几何)。
using System;
using System.Collections.Generic;

namespace DeviceBattery;

/// <summary>
/// Builds animated lighting effects as pure colour functions. Each public effect method takes a
/// time, a world geometry and tuning values, and precomputes per-frame state such as particle
/// positions or flash strength. It then returns a closure that maps a world point (x, y) to an rgb
/// colour. The closure only reads the lists and values captured when it was built, so one closure
/// can be sampled for every point of a frame. Every random choice comes from the integer hash H, so
/// equal inputs always give equal colours.
/// </summary>
internal static class NatureFx
{
    private const double TAU = Math.PI * 2;
    /// <summary>
    /// Length in seconds of one snow pile cycle; Snow takes time modulo this value.
    /// </summary>
    private const double SNOW_PILE_T = 72.0;
    /// <summary>
    /// Horizontal drift per unit of fall: Rain uses it as a fixed slant, and Snow uses it as the
    /// amplitude of its slowly varying wind.
    /// </summary>
    private const double RAIN_SLANT = 0.28;

    // ---- 效果名 ----
    public const string SnowName = "夜雪";
    public const string RainName = "细雨";
    public const string ForestName = "森林";
    public const string OceanName = "蓝色海浪";
    public const string CodeName = "绿色代码雨";

    // ---- 辅助 ----
    private static double Clamp(double x, double a = 0, double b = 1)
        => Math.Min(b, Math.Max(a, x));

    /// <summary>SmoothStep:x 落在 a..b 的比例经 u²(3-2u) 平滑。</summary>
    private static double Sm(double a, double b, double x)
    {
        // Clamping first means x below a gives 0 and x above b gives 1; x at the midpoint gives
        // 0.5.
        double u = Clamp((x - a) / (b - a));
        return u * u * (3 - 2 * u);
    }

    /// <summary>五次曲线,两端速度平滑到零。</summary>
    private static double Ss(double x0)
    {
        double x = Clamp(x0);
        // Horner form of 6x⁵ − 15x⁴ + 10x³, whose first and second derivatives are zero at 0 and
        // 1. Example: Ss(0.5) = 0.125·(−6 + 10) = 0.5.
        return x * x * x * (x * (x * 6 - 15) + 10);
    }

    /// <summary>
    /// t = 0 gives a and t = 1 gives b; t is not clamped here.
    /// </summary>
    private static (double r, double g, double b) Mix((double r, double g, double b) a, (double r, double g, double b) b, double t)
        => (a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t);

    /// <summary>
    /// The effects use this for additive light, so channels can exceed 1.
    /// </summary>
    private static (double r, double g, double b) Add((double r, double g, double b) a, (double r, double g, double b) b, double k)
        => (a.r + b.r * k, a.g + b.g * k, a.b + b.b * k);

    private static (double r, double g, double b) Sc((double r, double g, double b) a, double k)
        => (a.r * k, a.g * k, a.b * k);

    private static (double r, double g, double b) Mx((double r, double g, double b) a, (double r, double g, double b) b)
        => (Math.Max(a.r, b.r), Math.Max(a.g, b.g), Math.Max(a.b, b.b));

    private static double Sq(double x)
        => x * x;

    /// <summary>Python 取模:结果落在 [0,b) 内,负被除数也成立。</summary>
    private static double Fm(double a, double b)
    {
        double x = a % b;
        double y = x < 0 ? x + b : x;
        // a % b keeps the sign of a, so a negative remainder is shifted up by b. A tiny negative
        // remainder can round to exactly b after that addition, and this line maps it to 0.
        // Example: Fm(-1, 72) = 71.
        return y >= b ? 0 : y;
    }

    /// <summary>
    /// The input is clamped to ±1e15 before the cast, so the cast cannot overflow; NaN or infinity
    /// gives 0.
    /// </summary>
    private static long Fl(double x)
        => double.IsFinite(x) ? (long)Math.Floor(Math.Max(-1e15, Math.Min(1e15, x))) : 0;

    /// <summary>
    /// Halves round upward: Rnd(2.5) = 3, Rnd(-2.5) = -2.
    /// </summary>
    private static long Rnd(double x)
        => Fl(x + 0.5);

    private static (double r, double g, double b) Ramp((double r, double g, double b)[] st, double x0)
    {
        double o = Clamp(x0) * (st.Length - 1);
        // Stops are evenly spaced over 0..1. Capping i at Length − 2 makes x = 1 land on the last
        // stop with fraction 1, so a ramp needs at least two stops. Example with four stops and x
        // = 0.5: o = 1.5, i = 1, halfway between stops 1 and 2.
        int i = Math.Min(st.Length - 2, (int)Math.Floor(o));
        return Mix(st[i], st[i + 1], o - i);
    }


    /// <summary>
    /// Bounds x0..x1 and y0..y1 plus W and H; the effects read W and H directly rather than
    /// deriving them from the bounds.
    /// </summary>
    public readonly record struct Geo(double x0, double x1, double y0, double y1, double W, double H);

    // ---- 整数哈希 ∈[0,1) ----
    public static double H(long a, long b = 0, long c = 0)
    {
        // The uint casts mean only the low 32 bits of each argument count. Callers vary one
        // argument with a small constant to get independent values for the same id. Dividing the
        // mixed result by 2³² puts it in [0, 1).
        uint h = (uint)a * 0x9E3779B1u ^ (uint)b * 0x85EBCA77u ^ (uint)c * 0xC2B2AE3Du;
        h = (h ^ (h >> 16)) * 0x7FEB352Du;
        h = (h ^ (h >> 15)) * 0x846CA68Bu;
        return (h ^ (h >> 16)) / 4294967296.0;
    }

    /// <summary>平滑值噪声。</summary>
    private static double Noise(double x, double y, long s)
    {
        double ix = Math.Floor(x), iy = Math.Floor(y), fx = x - ix, fy = y - iy;
        double u = fx * fx * (3 - 2 * fx), w = fy * fy * (3 - 2 * fy);
        long X = Fl(ix), Y = Fl(iy);
        // Hashes the four lattice corners of the cell holding (x, y) with seed s. The return line
        // is bilinear interpolation with smoothstep weights u and w, so the value is continuous
        // across cell edges and stays within the corner values.
        double a = H(X, Y, s), b = H(X + 1, Y, s), c = H(X, Y + 1, s), d = H(X + 1, Y + 1, s);
        return a + (b - a) * u + (c - a) * w + (a - b - c + d) * u * w;
    }


    // ---- 效果 ① 夜雪:深夜渐变背景,三层雪花;
    //      pile 时积雪按 72 s 周期堆积,50..68 s 段融化变暗、变蓝,并带轻微闪烁。
    public static Func<double, double, (double r, double g, double b)> Snow(
        double t, Geo g, double dens, bool pile)
    {
        // Flakes move in a band padded by off on every side, so they enter and wrap outside the
        // visible area.
        const double off = 1.5;
        // s is wind from two slow sines; it tilts each flake in proportion to how far it has
        // fallen.
        double Hh = g.H + 2 * off, Ww = g.W + 2 * off, s = RAIN_SLANT * Math.Sin(TAU * t / 53) + 0.12 * Math.Sin(TAU * t / 23 + 1.3);
        var fx = new List<double>(); var fy = new List<double>(); var fs = new List<double>(); var fb = new List<double>(); var fc = new List<(double, double, double)>();
        for (int i = 0; i < SnowLayers.Length; i++)
        {
            var L = SnowLayers[i];
            // Count scales with area, layer density and dens but never drops below 2, so dens = 0
            // still shows two flakes per layer.
            long n = Math.Max(2, Rnd(g.W * g.H * L.d * dens));
            for (long j = 0; j < n; j++)
            {
                long id = i * 1000 + j;
                double v = L.v * (0.8 + 0.4 * H(id, 1)), fr = 0.18 + 0.22 * H(id, 2), ph = TAU * H(id, 3);
                // u grows by one per fall through the padded height: its fraction ff is the
                // vertical position and its integer part w counts falls.
                double u = H(id, 4) + t * v / Hh, w = Math.Floor(u), ff = u - w;
                // Hashing with Fl(w) picks a new start x on each fall; sway and wind tilt are
                // added, and the next line wraps x into the padded width.
                double xx = g.x0 - off + H(id, 5, Fl(w)) * Ww + L.amp * Math.Sin(TAU * fr * t + ph) + s * ff * Hh * L.slant;
                fx.Add(g.x0 - off + Fm(xx - (g.x0 - off), Ww));
                fy.Add(g.y0 - off + ff * Hh);
                // Stores 2σ² as the Gaussian denominator used by the closure.
                fs.Add(2 * L.sigma * L.sigma);
                // Brightness twinkles between 0.7 and 1.0 of the layer level, with a per-flake
                // rate and phase.
                fb.Add(L.lvl * (0.85 + 0.15 * Math.Sin(TAU * (0.3 + 0.4 * H(id, 6)) * t + TAU * H(id, 7))));
                fc.Add(L.col);
            }
        }
        double f14 = Fm(t, SNOW_PILE_T), melt = Sm(50, 68, f14);
        // With pile on, thickness eases up over the first 40 s of each cycle to 0.95 and then
        // holds. It fades as melt goes from 0 to 1 between 50 and 68 s and stays zero until the
        // cycle restarts. Example: at 20 s, Ss(0.5) = 0.5, so thick = 0.475.
        double thick = pile ? 0.95 * Ss(f14 / 40) * (1 - melt) : 0.0;
        return (dx, dy) =>
        {
            double dy2 = Clamp((dy - g.y0) / g.H), k = dx - g.x0;
            var (pr, pg, pb) = Mix((0.004, 0.01, 0.055), (0.012, 0.032, 0.135), dy2);
            if (thick > 0.001)
            {
                // Pile height varies along x with two sine bumps, so its top edge is wavy.
                double sh = thick * (1 + 0.22 * Math.Sin(0.8 * k + 0.7) + 0.12 * Math.Sin(2.1 * k + 2));
                // m ramps from 0 to 1 over half a unit around where the distance from y1 equals
                // the pile height, which softens the top edge.
                double m = Sm(-0.25, 0.25, sh - (g.y1 - dy));
                if (m > 0)
                {
                    // Flicker lies in 0.8..1.0 and is chosen per half-unit column by the hash.
                    double fl = 0.9 + 0.1 * Math.Sin(2.5132741228718345 * t + TAU * H(Fl(dx * 2), 11));
                    // As melt rises, the snow colour shifts toward blue and darkens by up to 45%.
                    var (er, eg, eb) = Sc(Mix((0.62, 0.7, 0.9), (0.2, 0.36, 0.8), 0.7 * melt), (1 - 0.45 * melt) * fl);
                    (pr, pg, pb) = Mix((pr, pg, pb), (er, eg, eb), m * 0.92);
                }
            }
            for (int i = 0; i < fx.Count; i++)
            {
                double q = Sq(dx - fx[i]) + Sq(dy - fy[i]);
                // Flakes farther than 3 units are skipped, since their Gaussian is tiny there.
                if (q > 9) continue;
                (pr, pg, pb) = Add((pr, pg, pb), fc[i], fb[i] * Math.Exp(-q / fs[i]));
            }
            return (pr, pg, pb);
        };
    }

    // ---- 效果 ② 细雨:暗色背景、斜向雨丝与落地溅点;
    //      bolt 时每 26 s 周期内有 55% 概率出现一次闪电,照亮左侧或右侧。
    public static Func<double, double, (double r, double g, double b)> Rain(double t, Geo g, double dens, bool bolt)
    {
        // nrm normalises the streak direction (rs, 1) for the along and across distances measured
        // in the closure.
        double rs = RAIN_SLANT, nrm = 1 / Math.Sqrt(1 + rs * rs);
        // Drops start one unit above y0 and land half a unit inside y1; slack is that fall
        // distance.
        double y0 = g.y0 - 1, ground = g.y1 - 0.5, slack = ground - y0;
        var blx = new List<double>(); var bly = new List<double>(); var bln = new List<double>(); var blb = new List<double>();
        var drx = new List<double>(); var dra = new List<double>(); var drb = new List<double>();
        long T = Math.Max(8, Rnd(g.W * 1.5 * dens));
        for (long j = 0; j < T; j++)
        {
            double v = 9 + 4 * H(j, 21), len = 1.3 + 1.3 * H(j, 22);
            // fall is the time to reach the ground. per stretches the active time (fall plus the
            // time the tail takes to land) by 1.3 to 3, which leaves an idle gap.
            double fall = slack / v, per = (fall + len / v) * (1.3 + 1.7 * H(j, 23));
            // d is the time inside the current cycle and is phase-shifted per drop; w numbers the
            // cycle, so each cycle gets a fresh start x.
            double u = t + H(j, 24) * per, w = Math.Floor(u / per), d = u - w * per;
            long X = Fl(w);
            // Shifting left by the whole slant puts the landing point sx + rs·slack in [x0 − 0.5,
            // x0 + W + 0.5).
            double sx = g.x0 - rs * slack - 0.5 + H(j, 25, X) * (g.W + 1);
            double b = 0.45 + 0.55 * H(j, 26);
            // The streak is kept until its head is len past the ground, so the tail also lands.
            if (d <= fall + len / v) { double y = y0 + d * v; blx.Add(sx + rs * (y - y0)); bly.Add(y); bln.Add(len); blb.Add(b); }
            double drift = d - fall;
            // A splash lasts 0.7 s after landing, in cycles where the hash is below 0.6.
            if (drift >= 0 && drift < 0.7 && H(j, 27, X) < 0.6) { drx.Add(sx + rs * slack); dra.Add(drift); drb.Add(b); }
        }
        double flash = 0.0, side = 0.5;
        if (bolt)
        {
            const double iv = 26.0;
            double p = Math.Floor(t / iv);
            long X = Fl(p);
            // The strike falls 3 to 21 s into the cycle. Three pulses 0.18 and 0.42 s apart give a
            // flicker, and side picks the brighter half.
            if (H(X, 91) < 0.55) { double ft = t - (p * iv + 3 + 18 * H(X, 92)); flash = F(ft) + 0.55 * F(ft - 0.18) + 0.3 * F(ft - 0.42); side = H(X, 93); }
        }
        const double s2 = 0.13520000000000001, hd = 0.0648, rg = 0.0968, sp = 0.24499999999999997;
        return (dx, dy) =>
        {
            double v = Clamp((dy - g.y0) / g.H), hu = Clamp((dx - g.x0) / g.W);
            var (pr, pg, pb) = Mix((0.022, 0.034, 0.064), (0.03, 0.05, 0.086), v);
            (pr, pg, pb) = Sc((pr, pg, pb), 0.88 + 0.12 * Math.Sin(0.35 * dx - 0.21 * t + 0.6 * Math.Sin(0.17 * dy + 0.1 * t)));
            // The flash weakens toward y1; a side below 0.5 favours small x.
            if (flash > 0.001) (pr, pg, pb) = Add((pr, pg, pb), (0.62, 0.68, 0.86), 0.85 * flash * (1 - 0.55 * v) * (0.55 + 0.45 * (side < 0.5 ? 1 - hu : hu)));
            for (int i = 0; i < blx.Count; i++)
            {
                // al is the distance across the streak and dp the distance back from its head;
                // positive dp lies on the trail.
                double ex = dx - blx[i], ey = dy - bly[i], dp = -(ex * rs + ey) * nrm, al = (ex - ey * rs) * nrm;
                if (Math.Abs(al) > 1 || dp < -0.8 || dp > bln[i] + 0.2) continue;
                // The profile is Gaussian across the streak and Gaussian ahead of the head. Behind
                // the head it tapers as a power of the remaining length, reaching zero at len.
                double k = blb[i] * Math.Exp(-al * al / s2) * (dp < 0 ? Math.Exp(-dp * dp / hd) : Math.Pow(Math.Max(0, 1 - dp / bln[i]), 1.6));
                (pr, pg, pb) = Add((pr, pg, pb), Mix((0.4, 0.56, 0.8), (0.78, 0.86, 1.0), Math.Exp(-Math.Max(0, dp) / 0.35)), k);
            }
            for (int i = 0; i < drx.Count; i++)
            {
                // Vertical distance is scaled by 1.8, so splashes are flattened ellipses.
                double ex = dx - drx[i], ey = (dy - ground) * 1.8, er = Math.Sqrt(ex * ex + ey * ey);
                if (er > 4) continue;
                // Ring radius dr grows from 0.25 at landing to 1.93 at 0.7 s and fades as (1 −
                // di/0.7)²; a central burst decays with a 0.08 s constant.
                double di = dra[i], dr = 0.25 + 2.4 * di;
                (pr, pg, pb) = Add((pr, pg, pb), (0.6, 0.78, 1.0),
                    drb[i] * (0.6 * Math.Exp(-Sq(er - dr) / rg) * Sq(1 - di / 0.7) + 0.8 * Math.Exp(-er * er / sp) * Math.Exp(-di / 0.08)));
            }
            return (pr, pg, pb);
        };

        // 单次闪光:0.02 s 时间常数上冲,再以 0.1 s 时间常数衰减
        static double F(double u) => u >= 0 ? (1 - Math.Exp(-u / 0.02)) * Math.Exp(-u / 0.1) : 0.0;
    }

    // ---- 效果 ③ 森林:噪声生成的树冠明暗 + 飘动的萤火虫;
    //      sun 时每 20 s 周期内有 70% 概率出现一道斜向阳光,7 s 内扫过全屏。
    public static Func<double, double, (double r, double g, double b)> Forest(double t, Geo g, double dens, bool sun)
    {
        // U is a horizontal scroll offset for the noise, mostly steady with a slow sway.
        double U = 0.22 * t + 0.6 * Math.Sin(0.21 * t);
        var ffx = new List<double>(); var ffy = new List<double>(); var ffp = new List<double>();
        long nf = Math.Max(3, Rnd(g.W * g.H * 0.045 * dens));
        for (long i = 0; i < nf; i++)
        {
            double ax = TAU * (0.008 + 0.010 * H(i, 41)) * t + TAU * H(i, 42);
            double by = TAU * (0.021 + 0.017 * H(i, 43)) * t + TAU * H(i, 44);
            double cx = TAU * (0.011 + 0.012 * H(i, 45)) * t + TAU * H(i, 46);
            double dy = TAU * (0.027 + 0.020 * H(i, 47)) * t + TAU * H(i, 48);
            // Each coordinate sums two sines whose weights add to 1, keeping fireflies within
            // 3%..97% of the width and 6%..94% of the height.
            ffx.Add(g.x0 + g.W * (0.5 + 0.47 * (0.7 * Math.Sin(ax) + 0.3 * Math.Sin(by))));
            ffy.Add(g.y0 + g.H * (0.5 + 0.44 * (0.65 * Math.Sin(cx) + 0.35 * Math.Sin(dy))));
            // Only the positive half of the sine is kept, so each firefly is dark for half its
            // cycle.
            ffp.Add(Math.Pow(Math.Max(0, Math.Sin(TAU * (0.12 + 0.10 * H(i, 49)) * t + TAU * H(i, 50))), 2.5));
        }
        double beamPos = -1e9, beamK = 0.0;
        if (sun)
        {
            const double cyc = 20.0;
            double p = Math.Floor(t / cyc);
            long X = Fl(p);
            if (H(X, 71) < 0.7)
            {
                // The beam starts 2 to 10 s into the cycle and sweeps for 7 s; frac is its
                // progress.
                double frac = (t - (p * cyc + 2 + 8 * H(X, 72))) / 7.0;
                if (frac > 0 && frac < 1)
                {
                    // beamPos moves along x + 0.55·y from 3 units before the area to 3 beyond its
                    // far corner, and beamK fades in and out.
                    beamPos = -3 + frac * (g.W + 0.55 * g.H + 6);
                    beamK = Math.Pow(Math.Sin(Math.PI * frac), 1.5);
                }
            }
        }
        const double ivisr = 0.50, iviss = 2.88, gaints = 2.4200000000000004;
        return (dx, dy) =>
        {
            double v = Clamp((dy - g.y0) / g.H), blend = Noise((dx + U) * 0.38, dy * 0.55 + 0.05 * t, 1);
            double drift = Noise((dx * 0.9 + U * 1.6) * 0.7, dy * 0.9 - 0.08 * t, 2);
            double pospidx = 0.5 + 0.5 * Math.Sin(TAU * t / 9 + 0.15 * dx);
            // Two noise layers are mixed, darkened toward y1 and nudged by a slow travelling wave
            // before the ForestRamp lookup.
            var (pr, pg, pb) = Ramp(ForestRamp, Clamp((0.62 * blend + 0.38 * drift) * (1.05 - 0.4 * v) + 0.12 * (pospidx - 0.5), 0, 1));
            if (beamK > 0)
            {
                double d = dx - g.x0 + 0.55 * (dy - g.y0);
                // A third noise layer makes the beam patchy.
                double mote = Sm(0.35, 0.75, Noise((dx + U) * 0.6, dy * 0.6, 3));
                (pr, pg, pb) = Add((pr, pg, pb), (1.0, 0.82, 0.42), 0.55 * beamK * Math.Exp(-Sq(d - beamPos) / gaints) * (0.35 + 0.65 * mote));
            }
            for (int i = 0; i < ffx.Count; i++)
            {
                // Fireflies in their dark phase, or more than 4 units away, are skipped.
                if (ffp[i] <= 0.002) continue;
                double q = Sq(dx - ffx[i]) + Sq(dy - ffy[i]);
                if (q > 16.0) continue;
                (pr, pg, pb) = Add((pr, pg, pb), (0.85, 1.0, 0.25), ffp[i] * Math.Exp(-q / ivisr));
                (pr, pg, pb) = Add((pr, pg, pb), (0.35, 0.65, 0.04), 0.3 * ffp[i] * Math.Exp(-q / iviss));
            }
            return (pr, pg, pb);
        };
    }

    /// <summary>效果 ④ 蓝色海浪:三组斜向移动的正弦波叠加成水面亮度,经 OceanRamp 着色;
    ///   亮度超过 0.55..0.8 的波峰处按网格随机闪烁白沫,强度乘以 foam。</summary>
    public static Func<double, double, (double r, double g, double b)> Ocean(double t, Geo g, double foam)
    {
        double swell = 0.88 + 0.12 * Math.Sin(TAU * t / 23);   // 整体明暗起伏,周期 23 s
        return (dx, dy) =>
        {
            double X = dx - g.x0, Y = dy - g.y0;
            // Three waves with different wavelengths, directions and speeds; the first is bent by
            // a sine of Y so its crests curve.
            double w0 = 0.483321946706122 * (X + 0.45 * Y + 0.6 * Math.Sin(0.25 * Y + 0.05 * t) - 1.3 * t);
            double w1 = 0.8377580409572781 * (X - 0.2 * Y - 1.0 * t) + 1.7;
            double w2 = 1.4612058853906016 * (X + 0.6 * Y - 0.75 * t) + 4.1;
            // The weights sum to 1, so f stays within 0..swell.
            double f = (0.58 * Math.Pow(0.5 + 0.5 * Math.Sin(w0), 2.2)
                + 0.28 * Math.Pow(0.5 + 0.5 * Math.Sin(w1), 1.8)
                + 0.14 * (0.5 + 0.5 * Math.Sin(w2))) * swell;
            // Scaling by 0.86 keeps the lookup short of the last stop. Example: f = 0.8 gives
            // 0.92·0.86 ≈ 0.79, which falls between stops 3 and 4.
            var (pr, pg, pb) = Ramp(OceanRamp, Clamp(f * 1.15) * 0.86);
            // Foam starts on crests above 0.55 and is full above 0.8; foam = 0 turns it off.
            double wc = Sm(0.55, 0.8, f) * foam;
            if (wc > 0)
            {
                long gx = Fl(X * 1.5), gy = Fl(Y * 1.5);
                // Each grid cell of 1/1.5 units has its own flicker rate and phase, and the sixth
                // power turns the flicker into short glints.
                double cw = Math.Pow(0.5 + 0.5 * Math.Sin(TAU * (0.6 + 0.9 * H(gx, gy, 61)) * t + TAU * H(gx, gy, 62)), 6);
                (pr, pg, pb) = Mix((pr, pg, pb), (0.86, 0.97, 1.0), Clamp(wc * (0.25 + 0.95 * cw)));
            }
            return (pr, pg, pb);
        };
    }

    /// <summary>效果 ⑤ 绿色代码雨:每列两条下落的字符流,下落速度 [2.8,8.3)/s,
    ///   头部明亮并偶有闪光,拖尾按 CodeRamp 渐暗,字符亮度随时间随机跳变。</summary>
    public static Func<double, double, (double r, double g, double b)> Code(double t, Geo g, double dens, double trail)
    {
        // One column per unit of width, at least 4, with two streams per column stored at column·2
        // + stream.
        int nc = (int)Math.Max(4, Rnd(g.W));
        // gain is the chance a stream runs in a cycle and is capped at 0.97.
        double cw = g.W / nc, lim = g.y0 - 1, gain = Math.Min(0.97, 0.8 * dens);
        double[] hy = new double[nc * 2], ln = new double[nc * 2], hb = new double[nc * 2];
        // Streams that never run keep ln = 0, which the closure skips.
        Array.Fill(hy, -1e9);
        // ep counts ticks of 1/6 s; X seeds the per-tick head flash.
        double ab = t * 6, ep = Math.Floor(ab); long X = Fl(ep);
        for (int i = 0; i < nc; i++) for (int ch=0;ch<2;ch++)
        {
            long id = i * 8+ch; int idx = i * 2+ch;
            double v = 2.8 + 5.5 * H(id, 31);
            // len is the time for the head to cross the height plus the trail margin; per adds a
            // gap of 0.3 to 1.8 s.
            double len = (g.H + 1.5 + 10 * trail) / v, per = len + 0.3 + 1.5 * H(id, 32);
            double u = t + H(id, 33) * per, w = Math.Floor(u / per), d = u - w * per;
            long p = Fl(w);
            if (H(id, p, 34) >= gain) continue;
            // The head starts one unit above y0 and moves toward larger y. The trail length is 3
            // to 10 times trail, so trail = 0 hides every stream.
            hy[idx] = lim + d * v; ln[idx] = trail * (3 + 7 * H(id, p, 35));
            // In 15% of ticks the head gets a half-sine flash of up to 0.35.
            hb[idx] = H(id, X, 36)<0.15 ? 0.35*Math.Sin(Math.PI*(ab-ep)) : 0;
        }
        double tail = 0.18;
        return (dx, dy) =>
        {
            // The column index is clamped, so points outside the width use an edge column.
            int ci = (int)Math.Min(nc - 1, Math.Max(0, Fl((dx - g.x0) / cw)));
            var m = (0.0, 0.006, 0.002);
            for (int ch = 0; ch < 2; ch++)
            {
                int i = ci * 2+ch;
                if (ln[i] <= 0) continue;
                double dd = hy[i] - dy;
                // dd is the distance behind the head toward y0; points more than one unit past the
                // head or beyond the trail are skipped.
                if (dd < -1 || dd > ln[i] + 0.5) continue;
                var c = Sc(CodeHead, Math.Exp(-dd * dd / tail) * (0.85 + 0.15 * Math.Sin(43.982297150257104*t + ci) + hb[i]));
                if (dd > 0)
                {
                    double z = Math.Min(1, dd / ln[i]);
                    // Each cell (column, integer row) changes brightness about five times per
                    // second, with a per-cell offset.
                    long yk = Fl(dy); long sm = Fl(t * 5 + 5*H(ci,yk,37));
                    c = Add(c, Ramp(CodeRamp, z), Math.Pow(1 - z, 1.8) * (0.72+0.28*H(ci,yk,sm)));
                }
                // Taking the per-channel max stops overlapping streams from adding up.
                m = Mx(m, c);
            }
            return m;
        };
    }

    /// <summary>
    /// Columns are Gaussian radius, brightness, fall speed, density per unit area, sway amplitude,
    /// wind factor and colour; later layers are larger, brighter and faster.
    /// </summary>
    private static readonly (double sigma, double lvl, double v, double d, double amp, double slant, (double r, double g, double b) col)[] SnowLayers =
    {
        (0.42, 0.3, 0.55, 0.075, 0.22, 0.45, (0.46, 0.6, 1.0)),
        (0.56, 0.6, 0.95, 0.05, 0.34, 0.7, (0.7, 0.8, 1.0)),
        (0.76, 1.0, 1.55, 0.028, 0.5, 1.0, (0.94, 0.97, 1.0)),
    };

    private static readonly (double r, double g, double b)[] ForestRamp =
    {
        (0.003, 0.024, 0.01), (0.01, 0.09, 0.032), (0.04, 0.215, 0.055), (0.14, 0.38, 0.065),
    };

    private static readonly (double r, double g, double b)[] OceanRamp =
    {
        (0.0, 0.018, 0.1), (0.0, 0.085, 0.3), (0.0, 0.26, 0.58), (0.02, 0.56, 0.76), (0.6, 0.9, 1.0),
    };

    private static readonly (double r, double g, double b)[] CodeRamp =
    {
        (0.3, 1.0, 0.45), (0.05, 0.85, 0.22), (0.0, 0.45, 0.1), (0.0, 0.16, 0.035),
    };

    private static readonly (double r, double g, double b) CodeHead = (0.78, 1.0, 0.82);
}
