/*
 * Provides a preview renderer and the static helpers that this class's effect builders share:
 * distance and angle geometry, colour blending, cyclic gradient sampling over HSV stops,
 * press-combo counting, and a family of procedural "lake" light fields. Factory helpers such as
 * Duo, LoopFlow, Ring, Gif and Shape wrap per-key colour functions in Amb effects, usually after
 * GenXY remaps canvas fractions into key-box fractions. DimBase renders an effect with no presses
 * and caches, per name under dimLock, whether enough keys stay dark. LakeLight picks a lake field
 * by style number, and LakeLitColor shades a surface normal built from LakeLitGrad.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    public DualFn? RenderDual { get; init; }

    public ReactiveEffect(string name, RenderFn render)
    {
        Name = name;
        Render = render;
    }

    /// <summary>
    /// Builds a preview frame from three keys at one third, one half and three quarters of ks, so
    /// ks must be non-empty. Presses start 0.15, 0.40 and 0.65 s before now with hues 0, 1/3 and
    /// 2/3. Only the first press is still held: its Up is null and its slot is the one passed in
    /// the held set. The other two were released 0.05 s ago.
    /// </summary>
    public byte[] DemoFrame(KeySlot[] ks)
    {
        double now = Now.Seconds;
        KeySlot[] keys = { ks[ks.Length / 3], ks[ks.Length / 2], ks[ks.Length * 3 / 4] };
        var ps = keys.Select((k, i) => new Press
        {
            Slot = k.Slot,
            X = k.Cx,
            Y = k.Cy,
            T = now - 0.15 - i * 0.25,
            Hue = i / 3.0,
            Up = i != 0 ? now - 0.05 : null,
        }).ToList();
        return Render(now, ps, new HashSet<int> { keys[0].Slot }, 1.0, ks);
    }

    static byte[] Pack(KeySlot[] L, Func<KeySlot, RGB> f) => KeyMap.Pack(L, f);

    /// <summary>
    /// Euclidean distance from the key centre to the press point, in the same units as Cx and Cy.
    /// </summary>
    static double Dist(KeySlot k, Press p) =>
        Math.Sqrt(Math.Pow(k.Cx - p.X, 2) + Math.Pow(k.Cy - p.Y, 2));

    static double Hypot(double a, double b) => Math.Sqrt(a * a + b * b);

    static RGB Mx(RGB a, RGB b) => RGB.Max(a, b);

    // 饱和度加权混合：饱和度高的颜色获得的权重大于纯亮度求和，
    // 因此红色+白色停留在鲜红色，而不是褪色至粉红色。
    static RGB MixKeep(RGB a, RGB b)
    {
        double va = Math.Max(a.R, Math.Max(a.G, a.B));
        double vb = Math.Max(b.R, Math.Max(b.G, b.B));
        // A black input (brightest channel near zero) returns the other colour unchanged, which
        // also keeps the divisions below from hitting zero.
        if (vb <= 1e-9) return a;
        if (va <= 1e-9) return b;
        double sa = (va - Math.Min(a.R, Math.Min(a.G, a.B))) / va;
        double sb = (vb - Math.Min(b.R, Math.Min(b.G, b.B))) / vb;
        // Fourth-power brightness weights let the brighter colour dominate. With va = 1 and vb =
        // 0.5, wa = 1 and wb = 0.0625, so w is about 0.06.
        double wa = Math.Pow(va, 4), wb = Math.Pow(vb, 4);
        double w = wb / (wa + wb);
        double cap = Math.Max(va, vb);
        // Each channel is divided by its colour's brightness before blending, so the blend fixes
        // only the hue. Brightness comes back through cap at the end.
        double r = a.R / va * (1 - w) + b.R / vb * w;
        double g = a.G / va * (1 - w) + b.G / vb * w;
        double bl = a.B / va * (1 - w) + b.B / vb * w;
        double m = Math.Max(r, Math.Max(g, bl));
        double s = (m - Math.Min(r, Math.Min(g, bl))) / m;
        // The target saturation is the larger of the two input saturations.
        double t = Math.Max(sa, sb);
        // A grey blend has no channel spread to rescale. Two grey inputs give grey at cap;
        // otherwise the brighter input is returned as is.
        if (s < 1e-6)
        {
            if (t < 1e-6) return new RGB(cap, cap, cap);
            return va >= vb ? a : b;
        }
        // k stretches each channel's distance from the maximum so the saturation becomes t. For
        // red (1,0,0) plus white (1,1,1), w = 0.5 gives (1,0.5,0.5) with s = 0.5, t = 1 and k = 2,
        // which yields (1,0,0).
        double k = t / s;
        return new RGB((m - (m - r) * k) / m * cap, (m - (m - g) * k) / m * cap, (m - (m - bl) * k) / m * cap);
    }

    /// <summary>
    /// Rounds halves away from zero (2.5 becomes 3) instead of using .NET's default banker's
    /// rounding.
    /// </summary>
    static double Rd(double x) => Math.Round(x, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Returns false for null and true for music effects without rendering anything. Otherwise the
    /// result depends only on Name once it is cached.
    /// </summary>
    public static bool DimBase(ReactiveEffect? r)
    {
        if (r == null) return false;
        if (r.Music) return true;
        lock (dimLock) if (dimCache.TryGetValue(r.Name, out var c)) return c;
        var ks = KeyMap.K99;
        int sum = 0, total = 0;
        var noPresses = Array.Empty<Press>();
        var heldNone = new HashSet<int>();
        // Samples 24 frames at t = 1000 to 1011.5 in 0.5 s steps on the K99 layout, with no
        // presses and no held keys, so only the effect's ambient output is measured.
        for (int i = 0; i < 24; i++)
        {
            var f = r.Render(1000 + i * 0.5, noPresses, heldNone, 1.0, ks);
            foreach (var k in ks)
            {
                // Frames hold three bytes per slot. Slots that are negative or fall past the frame
                // end are not counted. A key counts as dim when its brightest channel is below 20.
                if (k.Slot * 3 + 2 < f.Length && k.Slot >= 0) { total++; if (Math.Max(f[k.Slot * 3], Math.Max(f[k.Slot * 3 + 1], f[k.Slot * 3 + 2])) < 20) sum++; }
            }
        }
        // The effect is dark when more than 5% of key samples are dim; for 24 frames × 100 keys,
        // more than 120 of 2400. total > 0 avoids dividing by zero on an empty frame.
        bool dark = total > 0 && (double)sum / total > 0.05;
        lock (dimLock) dimCache[r.Name] = dark;
        return dark;
    }

    /// <summary>
    /// Ring-shaped falloff around a press. It peaks where distance equals 38 × Spread, has width 12
    /// × Spread, and fades as exp(-3·age), about 0.05 after one second.
    /// </summary>
    static double Halo(KeySlot k, Press p, double age)
    {
        double d = Dist(k, p);
        double sp = KeyFit.Current.Spread;
        return Math.Exp(-Math.Pow((d - 38 * sp) / (12 * sp), 2)) * Math.Exp(-age * 3);
    }

    static IReadOnlyList<Press> HaloPresses(IReadOnlyList<Press> ps)
    {
        // When the option is on, only the most recent press keeps a halo. An empty list stays
        // empty.
        if (!OptOn(OHaloLast)) return ps;
        return ps.Count > 0 ? new[] { ps.MaxBy(p => p.T)! } : Array.Empty<Press>();
    }

    /// <summary>
    /// Returns 0 for an empty list, so callers must not read that as a real press time.
    /// </summary>
    static double MaxT(IReadOnlyList<Press> ps) => ps.Count != 0 ? ps.Max(p => p.T) : 0;

    /// <summary>
    /// Deterministic value in [0, 1] from two inputs quantised to thousandths, so equal inputs
    /// always give the same result.
    /// </summary>
    static double Hash01(double a, double b)
    {
        uint h = (uint)((long)(a * 1000) * 374761393L + (long)(b * 1000) * 668265263L);
        uint m = (h ^ h >> 13) * 1274126177u;
        return (m ^ m >> 16) / 4294967295.0;
    }

    /// <summary>
    /// Returns the combo length and the time of its last press.
    /// </summary>
    static (int, double) Combo(IReadOnlyList<Press> ps)
    {
        var sorted = ps.OrderBy(p => p.T).ToList();
        // Off the live audio thread, the count is rebuilt from the list alone. It walks back from
        // the newest press while each gap is under ComboGap. If ComboGap were 0.3, times 1.0, 1.1
        // and 1.2 would give (3, 1.2).
        if (!AudioMeter.LiveThread)
        {
            if (sorted.Count == 0) return (0, 0);
            int n = 1;
            for (int i = sorted.Count - 1; i > 0 && sorted[i].T - sorted[i - 1].T < ComboGap; i--) n++;
            return (n, sorted[sorted.Count - 1].T);
        }
        // On the live thread, state persists across calls, so presses that have left the list
        // still count. Only presses newer than LastT advance it, which keeps a repeated press from
        // being counted twice.
        var st = comboSt.Value!;
        foreach (var p in sorted)
        {
            if (p.T > st.LastT + 1e-6)
            {
                // A gap longer than ComboGap restarts the run at 1.
                st.N = p.T - st.LastT > ComboGap ? 1 : st.N + 1;
                st.LastT = p.T;
            }
        }
        return (st.N, st.LastT);
    }

    static ReactiveEffect Duo(string name, RGB ca, RGB cb, double floor = 0) =>
        Amb(name, (t, _, x, _) =>
        {
            // Two sine bands run in opposite directions along x at 1.4 rad/s. Cubing them sharpens
            // their peaks.
            double a = 0.5 + 0.5 * Math.Sin(x * 7 - t * 1.4);
            double b = 0.5 + 0.5 * Math.Sin(x * 7 + t * 1.4 + 1);
            double pa = Math.Pow(a, 3), pb = Math.Pow(b, 3);
            double mix = a / (a + b + 1e-6);
            // The background fill shows only between peaks and reaches zero once either cubed band
            // reaches 2/3.
            double fill = floor * (1 - Math.Min(1, Math.Max(pa, pb) * 1.5));
            RGB bg = RGB.Lerp(cb, ca, mix);
            return new RGB(Math.Min(1, pa * ca.R + pb * cb.R + bg.R * fill),
                           Math.Min(1, pa * ca.G + pb * cb.G + bg.G * fill),
                           Math.Min(1, pa * ca.B + pb * cb.B + bg.B * fill));
        });

    static double BreathLevel(double p)
    {
        // Squared sine over a unit cycle, blended with its square root to lift the middle. At p =
        // 0.25, s = 0.5 and the level is about 0.57.
        double s = Math.Pow(Math.Sin(ColorMath.FmodP(p, 1) * Math.PI), 2);
        return 0.35 * Math.Sqrt(s) + 0.65 * s;
    }

    /// <summary>
    /// Samples a cyclic gradient: u wraps mod 1 and the last stop blends back into the first. With
    /// 3 stops and u = 0.5, sl = 1.5, so the result lies halfway between stops 1 and 2.
    /// </summary>
    static RGB HGrad(System.ValueTuple<double, double, double>[] st, double u)
    {
        double n = st.Length;
        double sl = ColorMath.FmodP(u, 1) * n;
        double fr = sl - Math.Floor(sl);
        int i = ((int)sl) % st.Length;
        var a = st[i];
        var b = st[(i + 1) % st.Length];
        // Keeps the hue step within half a turn so the hue takes the short way round; 0.9 to 0.1
        // moves +0.2 through 1.0 rather than -0.8.
        double dh = ColorMath.FmodP(b.Item1 - a.Item1 + 0.5, 1) - 0.5;
        return ColorMath.Hsv(a.Item1 + dh * fr, a.Item2 + (b.Item2 - a.Item2) * fr, a.Item3 + (b.Item3 - a.Item3) * fr);
    }

    /// <summary>
    /// RGB counterpart of HGrad with plain linear blending between neighbouring stops.
    /// </summary>
    static RGB Grad(RGB[] st, double u)
    {
        double n = st.Length;
        double sl = ColorMath.FmodP(u, 1) * n;
        int i = ((int)sl) % st.Length;
        return RGB.Lerp(st[i], st[(i + 1) % st.Length], sl - Math.Floor(sl));
    }

    static System.ValueTuple<double, double, double>[] HsvStops(params string[] hexes) =>
        hexes.Select(h => ColorMath.ToHsv(ColorMath.Hex(h))).ToArray();

    /// <summary>
    /// Nearest row index for a fraction of height, across KeyFit.Rows rows.
    /// </summary>
    static double RowY(double ny) => Rd(ny * (KeyFit.Rows - 1));

    /// <summary>
    /// Layouts with at least six rows are split into six equal bands instead of one band per row.
    /// </summary>
    internal static double RowF(double ny) => KeyFit.Rows < 6 ? RowY(ny) : Math.Floor(ny * 6);

    static System.ValueTuple<double, double> GenXY(double x, double y)
    {
        var kb = KeyMap.KeyBox; var cs = KeyMap.Canvas;
        // The key box edges map to 0 and 1; points outside the box give values beyond that range.
        return ((x * cs.Width - kb.X) / kb.Width, (y * cs.Height - kb.Y) / kb.Height);
    }

    /// <summary>
    /// Position in [0, 1) around nested rectangular loops. x is stretched by 4 about 0.38, so every
    /// loop is 1.5 wider on each side than it is tall. r picks the loop the point lies on. Travel
    /// goes along the top edge, down the right side, back along the bottom, then up the left side,
    /// divided by the perimeter 4(hw + hh).
    /// </summary>
    public static double LoopPos(double nx, double ny)
    {
        const double aspect = 4.0;
        double u = (nx - 0.38) * aspect, v = ny - 0.5;
        double hw0 = aspect / 2 - 0.5;
        // Points on the centre line give r = 0, so a 1e-6 floor keeps the perimeter non-zero.
        // Example: u = 0 and v = -0.2 give r = 0.2, hw = 1.7 and p = 1.7, so the result is 1.7 /
        // 7.6 ≈ 0.22.
        double r = Math.Max(Math.Max(Math.Abs(u) - hw0, Math.Abs(v)), 1e-6);
        double hw = hw0 + r, hh = r;
        double p;
        if (v < 0 && Math.Abs(v) >= Math.Abs(u) - hw0) p = u + hw;
        else if (u > 0 && Math.Abs(u) - hw0 > Math.Abs(v)) p = 2 * hw + v + hh;
        else if (v >= 0 && Math.Abs(v) >= Math.Abs(u) - hw0) p = 2 * hw + 2 * hh + (hw - u);
        else p = 4 * hw + 2 * hh + (hh - v);
        return p / (4 * (hw + hh));
    }

    static ReactiveEffect LoopFlow(string name, params string[] hexes)
    {
        var st = HsvStops(hexes);
        return Amb(name, (t, _, x, y) =>
        {
            var (u, v) = GenXY(x, y);
            // The gradient scrolls along the loops, one full cycle every 2.95 s.
            return HGrad(st, LoopPos(u, v) + t / 2.95);
        });
    }

    static double RingDist(double nx, double ny, string ck)
    {
        // Distance to a named centre, with x weighted by 2.2 to offset the wide key box.
        var c = Centers.Get(ck); return Hypot((nx - c.Item1) * 2.2, ny - c.Item2);
    }

    static double RowScan(double nx, double ny) => ny * 0.7 + nx * 0.13;

    static ReactiveEffect Ring(string name, string[] hexes, double twist)
    {
        // Falls back to the "旋转" centre key when the name has none.
        string ck = Centers.KeyFor(name) ?? "旋转";
        var st = HsvStops(hexes);
        return Amb(name, (t, _, x, y) =>
        {
            var (u, v) = GenXY(x, y);
            // The centre is read again on every call rather than captured once.
            var c = Centers.Get(ck);
            double dx = (u - c.Item1) * 1.6, dy = v - c.Item2;
            // One gradient cycle per revolution around the centre, rotating once every 3.6 s.
            // twist adds a distance term that bends the bands into a spiral.
            return HGrad(st, Math.Atan2(dy, dx) / Tau + t / 3.6 + Hypot(dx, dy) * twist);
        });
    }

    static ReactiveEffect Gif(string name, double period, Func<double, double, double, RGB> f) =>
        Amb(name, (t, _, x, y) => { var (u, v) = GenXY(x, y); return f(u, v, t / period); });

    /// <summary>
    /// Creates one effect per palette, named prefix·palette. The "彩虹" palette uses orig directly
    /// and the others pass their stops to f. With box set, the effect goes through Gif (key-box
    /// coordinates, time divided by period); otherwise it gets raw coordinates and raw time. The
    /// Select is deferred, so every enumeration creates new effects.
    /// </summary>
    static IEnumerable<ReactiveEffect> Shape(string prefix, Func<double, double, double, RGB> orig, ShapeFn f, bool box = false, double period = 1)
    {
        return Palettes.Select(p =>
        {
            var st = HsvStops(p.Item2);
            var g = p.Item1 == "彩虹" ? orig : (double T, double x, double y) => f(st, T, x, y);
            if (!box) return Amb(prefix + "·" + p.Item1, (t, _, x, y) => g(t, x, y));
            return Gif(prefix + "·" + p.Item1, period, (nx, ny, T) => g(T, nx, ny));
        });
    }

    static double Beacon(double T, double nx, double ny)
    {
        double Φ = Tau * T;
        double xr = (nx - 0.5) * 2.7, yr = ny - 0.5;
        // Linear ramp whose direction turns once per unit of T, plus a steady drift of half a
        // cycle per unit.
        return T * 0.5 + (xr * Math.Cos(Φ) + yr * Math.Sin(Φ)) * 0.22;
    }

    /// <summary>
    /// Returns a hue offset, a brightness and the bare ray strength.
    /// </summary>
    static (double, double, double) Beam(double T, double nx, double ny, string ck, double twist, double ell = 1.0)
    {
        var c = Centers.Get(ck);
        double aspect = KeyMap.KeyBox.Width / KeyMap.KeyBox.Height;
        var dx = (nx - c.Item1) * aspect / ell; var dy = ny - c.Item2;
        double r = Hypot(dx, dy);
        double sgn = OptNum(OBeamDir) == 1.0 ? -1 : 1;
        double core = Math.Max(0.03, OptNum(OBeamWidth));
        double trail = OptNum(OBeamTrail);
        // Untwisted beams use a period of π, which gives two opposite rays; twisted ones use a
        // full turn.
        double period = twist == 0 ? Math.PI : Tau;
        // gap is how far a point's angle lies behind the rotating front. sgn flips the rotation
        // direction when the option equals 1.
        double gap = ColorMath.FmodP(Tau * T - sgn * Math.Atan2(dy, dx) + r * twist * Tau, period);
        double kp = Math.Min(gap, period - gap);
        double light = Math.Atan2(dy, dx);
        double taper = CcHaloTaper;
        double Ε = Math.Abs(Math.Sin(light - kp)) * taper * ell + Math.Abs(Math.Cos(light - kp)) * taper;
        // Gaussian across the arc distance kp·r. Within the taper allowance Ε it stays at full
        // strength, and core sets the width, with a minimum of 0.03.
        double ray = Math.Exp(-Math.Pow(Math.Max(0, kp * r - Ε) / core, 2));
        double reach = Math.Min(period * 0.9, trail * 2);
        // The cubic tail fades to zero across reach behind the front. Reach is capped at 90% of
        // the period and disabled below 0.01.
        double tail = reach > 0.01 && gap < reach ? Math.Pow(1 - gap / reach, 3) * KgRetreat : 0;
        // Points within 0.12 of the centre get a fixed 0.7 hub glow.
        double hub = r < 0.12 ? 0.7 : 0;
        return (r * CcHaloMin - T * 0.5 + Math.Min(1.0, gap / Math.Max(reach, 0.01)) * 0.25,
                Math.Max(Math.Max(ray, tail), hub), ray);
    }

    static RGB BeamColor(RGB c, (double h, double c, double r) b)
    {
        // Whitens the colour by up to 0.28 at the ray peak (ray cubed), then scales it by the beam
        // brightness.
        double w = Math.Pow(b.r, 3) * 0.28;
        return new RGB((c.R * (1 - w) + w) * b.c, (c.G * (1 - w) + w) * b.c, (c.B * (1 - w) + w) * b.c);
    }

    static double Bloom(double T, double nx, double ny, string ck = "花开")
    {
        var c = Centers.Get(ck);
        double dx = (nx - c.Item1) * 2.7, dy = ny - c.Item2;
        // Radial distance with six petal lobes that turn over time. Subtracting T makes the
        // pattern flow outward.
        return Hypot(dx, dy) * (1 + KgNearWhite * Math.Sin(Math.Atan2(dy, dx) * 6 + Tau * T * CcFlashWhite)) * 0.7 - T;
    }

    static double LakeRippleField(double nx, double ny, double t)
    {
        double x = nx * 3.1;
        double period = 0.5, life = LakeHold;
        double influence = 0;
        long first = (long)Math.Floor(t / period);
        // Drops spawn one per 0.5 s slot. The loop goes back far enough to cover every drop still
        // within life.
        for (long k = first - (long)Math.Ceiling(life / period); k <= first; k++)
        {
            double age = t - (k + CcHaloMin * ColorMath.Hash(k, 131)) * period;
            if (age <= 0 || age >= life) continue;
            double dx = x - ColorMath.Hash(k, 132) * 3.1, dy = ny - ColorMath.Hash(k, 133);
            // Each ring's radius grows by 0.72 per second. The arc is a crest minus a trough 0.38
            // behind it.
            double d = Math.Sqrt(dx * dx + dy * dy) - 0.72 * age;
            double arc = Math.Exp(-d * d / 0.14) - RainbowSpin * Math.Exp(-(d + 0.38) * (d + 0.38) / 0.14);
            influence += Smooth(0, CcMinSpeed, age) * Math.Pow(1 - age / life, ComboGap) * arc;
        }
        // tanh keeps the sum bounded. Positive and negative values are then mapped around
        // CcFlashWhite with different gains.
        double v = Math.Tanh(1.3 * influence);
        return v > 0 ? CcFlashWhite + 0.7 * v : CcFlashWhite + CcFlashWhite * v;
    }

    static double LakeChenField(double nx, double ny, double t)
    {
        double x = nx * 3.1;
        double period = 0.1;
        double sigma = CcHaloHold, tau = KgPressT;
        double field = 0;
        long first = (long)Math.Floor(t / period);
        // Blobs spawn in 0.1 s slots, and only the 11 slots nearest t are visited. Blobs more than
        // 4·tau away in time are skipped.
        for (long k = first - 5; k <= first + 5; k++)
        {
            double age = t - (k + ColorMath.Hash(k, 161)) * period;
            if (Math.Abs(age) > 4 * tau) continue;
            double dx = x - ColorMath.Hash(k, 162) * 3.1, dy = ny - ColorMath.Hash(k, 163);
            // Roughly 30% of blobs darken by 0.45; the rest brighten. The sum is added to a base
            // of 0.62 and clamped to [0, 1].
            double amp = ColorMath.Hash(k, 164) < 0.3 ? -0.45 : CcFlashWhite * (CcMinSpeed + CcHaloMin * ColorMath.Hash(k, 165));
            field += amp * Math.Exp(-(dx * dx + dy * dy) / (2 * sigma * sigma))
                         * Math.Exp(-age * age / (2 * tau * tau));
        }
        return Math.Min(1, Math.Max(0, 0.62 + field));
    }

    static (double, double, double) LakeNorm(double x, double y, double z)
    {
        double Σ = Math.Sqrt(x * x + y * y + z * z);
        // A zero vector gives NaN components, since double division by zero does not throw.
        return (x / Σ, y / Σ, z / Σ);
    }

    static (double, double) LakeLitGrad(double X, double Y, double t, int style)
    {
        double gx = 0, gy = 0;
        // Style 7 weakens the background waves to a quarter and adds expanding ripple rings.
        double scale = style == 7 ? 0.25 : 1;
        foreach (var (kx, ky, sp, ph, w) in LakeLitWaves)
        {
            double cos = w * scale * Math.Cos(kx * X + ky * Y - sp * t + ph);
            gx += cos * kx; gy += cos * ky;
        }
        if (style == 7)
        {
            double period = 0.5, life = 3;
            long k0 = (long)Math.Floor(t / period);
            for (long k = k0 - (long)Math.Ceiling(life / period); k <= k0; k++)
            {
                // A drop slot gets a ripple only when its hash is below KgFade.
                if (ColorMath.Hash(k, 171) >= KgFade) continue;
                double age = t - (k + CcMinSpeed * ColorMath.Hash(k, 172)) * period;
                if (age <= 0 || age >= life) continue;
                double dx = X - ColorMath.Hash(k, 173) * 3.1, dy = Y - ColorMath.Hash(k, 174);
                double d = Math.Sqrt(dx * dx + dy * dy);
                // Skips points at the drop centre, where the radial direction dx/d is undefined.
                if (d < 1e-6) continue;
                double r = d - 0.72 * age;
                double a = Math.Exp(-r * r / KgSoftEdge);
                // Radial derivative of a damped, oscillating ring, applied along the direction
                // from the drop centre.
                double m = 0.045 * Math.Exp(-age / ComboGap) * Smooth(0, CcFlashWhite, age)
                         * a * (-2 * r / KgSoftEdge * Math.Cos(5.5 * r) - 5.5 * Math.Sin(5.5 * r));
                gx += m * dx / d; gy += m * dy / d;
            }
        }
        return (gx, gy);
    }

    static RGB LakeLitColor(System.ValueTuple<double, double, double>[] st, double nx, double ny, double t,
                                    int style, RGB? mono)
    {
        var grad = LakeLitGrad(nx * 3.1, ny, t, style);
        double m = Math.Sqrt(grad.Item1 * grad.Item1 + grad.Item2 * grad.Item2 + 1);
        // Surface normal (-gx, -gy, 1) normalised; a flat surface points straight up.
        double nx3 = -grad.Item1 / m, ny3 = -grad.Item2 / m, nz = 1 / m;
        double L = Math.Max(0, nx3 * LakeSunL.Item1 + ny3 * LakeSunL.Item2 + nz * LakeSunL.Item3);
        double s2 = 0.25 * Math.Pow(Math.Max(0, nx3 * LakeSunH.Item1 + ny3 * LakeSunH.Item2 + nz * LakeSunH.Item3), 16);
        // For a flat surface L equals LakeSunL.Item3, so b = 0 when that value is non-negative;
        // tilting toward or away from the light moves b up or down.
        double b = (L - LakeSunL.Item3) / 0.5;
        (double h, double s, double v) hsv;
        if (mono is RGB c3) hsv = ColorMath.ToHsv(c3);
        else
        {
            // Each stop is held for LakeHold seconds. Smooth moves to the next stop only during
            // the last 18% of each hold.
            double ph = t / LakeHold, seg = Math.Floor(ph);
            double u = (seg + Smooth(0.82, 1.0, ph - seg)) / st.Length;
            double sl = ColorMath.FmodP(u, 1) * st.Length;
            int i = ((int)sl) % st.Length; double fr = sl - Math.Floor(sl);
            var a = st[i]; var bp = st[(i + 1) % st.Length];
            double dh = ColorMath.FmodP(bp.Item1 - a.Item1 + 0.5, 1) - 0.5;
            hsv = (a.Item1 + dh * fr, a.Item2 + (bp.Item2 - a.Item2) * fr, a.Item3 + (bp.Item3 - a.Item3) * fr);
        }
        var colour = ColorMath.Hsv(hsv.h - CcMinStart * b, hsv.s * (1 - 0.12 * b), hsv.v);
        // 2.2 gamma on brightness. The specular term s2 also blends the colour toward white.
        double lit = Math.Pow(Math.Min(1, KgPressT + 0.65 * L + s2), 2.2);
        return new RGB((colour.R * (1 - s2) + s2) * lit, (colour.G * (1 - s2) + s2) * lit, (colour.B * (1 - s2) + s2) * lit);
    }

    static double LakeGerstnerField(double nx, double ny, double t)
    {
        double x = nx * 3.1, field = 0, Σ = 0;
        foreach (var (kx, ky, sp, ph, w) in LakeGerstnerW)
        {
            double u = kx * x + ky * ny - sp * t + ph, v = u;
            // Three fixed-point steps approximate the solution of v = u - 0.75·sin v, which
            // sharpens the crests.
            for (int i = 0; i < 3; i++) v = u - 0.75 * Math.Sin(v);
            field += w * Math.Cos(v); Σ += w;
        }
        // The weighted mean lies in [-1, 1]; it is mapped to [0, 1] and then given 2.2 gamma.
        return Math.Pow(Math.Min(1, Math.Max(0, (field / Σ + 1) / 2)), 2.2);
    }

    static double LakeCausticField(double nx, double ny, double t)
    {
        double x = nx * 3.1 * 2.2, y = ny * 2.2;
        long ix = (long)Math.Floor(x), iy = (long)Math.Floor(y);
        // Cellular noise over a 3×3 block of cells, each with a moving jittered point. The
        // starting value 9 is larger than any distance in that block.
        double f1 = 9, f2 = 9;
        for (long j = -1; j <= 1; j++) for (long i = -1; i <= 1; i++)
            {
                long cx = ix + j, cy = iy + i;
                long h = cx * 7 + cy * 131 + 500;
                double rate = ColorMath.Hash(h, 183);
                double px = cx + 0.5 + 0.35 * Math.Sin(t * (CcMinSpeed + 0.5 * rate) + Tau * ColorMath.Hash(h, 181));
                double py = cy + 0.5 + 0.35 * Math.Cos(t * (0.5 + 0.5 * rate) + Tau * ColorMath.Hash(h, 182));
                double dist = Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
                if (dist < f1) { f2 = f1; f1 = dist; }
                else if (dist < f2) f2 = dist;
            }
        // f2 - f1 is near zero along borders between cells, which gives thin bright lines.
        double edge = f2 - f1;
        return Math.Exp(-edge * edge / CcFade);
    }

    static double LakeSwellField(double nx, double ny, double t)
    {
        double x = nx * 3.1, s = 0;
        foreach (var (kx, ky, sp, ph) in LakeSwellW) s += Math.Sin(kx * x + ky * ny - sp * t + ph);
        // Squashes the sum of sines through tanh into (0, 1), giving 0.5 when the sum is zero.
        return 0.5 + 0.5 * Math.Tanh(RainbowEmit * s / Math.Sqrt(3));
    }

    /// <summary>
    /// Hash lattice value for one integer cell. The +64 offsets keep small negative coordinates
    /// from sharing results with positive ones.
    /// </summary>
    static double LakeVN(long a, long b, long c, long seed) =>
        ColorMath.Hash((a + 64) * 131 + (b + 64) * 977 + seed, c);

    static double LakeNoise(double x, double y, double z, long seed)
    {
        double X0 = Math.Floor(x), Y0 = Math.Floor(y), Z0 = Math.Floor(z);
        long xi = (long)X0, yi = (long)Y0, zi = (long)Z0;
        double tx = x - X0, ty = y - Y0, tz = z - Z0;
        // Smoothstep weights 3t² - 2t³ give trilinear value noise with no visible creases at cell
        // edges.
        double u = tx * tx * (3 - 2 * tx), v = ty * ty * (3 - 2 * ty), w = tz * tz * (3 - 2 * tz);
        double c00 = LakeLerp(LakeVN(xi, yi, zi, seed), LakeVN(xi + 1, yi, zi, seed), u);
        double c10 = LakeLerp(LakeVN(xi, yi + 1, zi, seed), LakeVN(xi + 1, yi + 1, zi, seed), u);
        double c01 = LakeLerp(LakeVN(xi, yi, zi + 1, seed), LakeVN(xi + 1, yi, zi + 1, seed), u);
        double c11 = LakeLerp(LakeVN(xi, yi + 1, zi + 1, seed), LakeVN(xi + 1, yi + 1, zi + 1, seed), u);
        return LakeLerp(LakeLerp(c00, c10, v), LakeLerp(c01, c11, v), w);
    }

    static double LakeLight(double nx, double ny, double t, int style)
    {
        switch (style)
        {
            case 3: return LakeRippleField(nx, ny, t);
            case 4: return LakeSwellField(nx, ny, t);
            case 5: return LakeChenField(nx, ny, t);
            case 8: return LakeGerstnerField(nx, ny, t);
            case 9: return LakeCausticField(nx, ny, t);
            // Twinkling points on a jittered grid scaled 15 by 4. Each sample blends a 4×4 block
            // of neighbours with Gaussian weights, and each point pulses as sin⁶.
            case 2:
                {
                    double nxs = nx * 15, nys = ny * 4;
                    double sum = 0, Σ = 0;
                    int jx0 = (int)Math.Floor(nxs), jy0 = (int)Math.Floor(nys);
                    for (int jx = jx0 - 1; jx <= jx0 + 2; jx++)
                        for (int jy = jy0 - 1; jy <= jy0 + 2; jy++)
                        {
                            int i = jx * 8 + jy + 40;
                            double px = jx + 0.5 * (ColorMath.Hash(i, 101) - 0.5);
                            double py = jy + 0.5 * (ColorMath.Hash(i, 102) - 0.5);
                            double kw = Math.Exp(-((nxs - px) * (nxs - px) + (nys - py) * (nys - py)) / 0.605);
                            double pk = Math.Pow(Math.Abs(Math.Sin((0.8 + 1.6 * ColorMath.Hash(i, 104)) * (t * 0.7) + ColorMath.Hash(i, 103) * Tau)), 6);
                            sum += kw * pk; Σ += kw;
                        }
                    return Math.Min(1.0, 1.5 * sum / Σ);
                }
            // Any other style, including 7, uses two octaves of value noise shaped by Smooth.
            default:
                {
                    double nxs = nx * 3.1 * 2.2, nys = ny * 2.2, ts = t * 0.7;
                    double f = 0.65 * LakeNoise(nxs, nys, ts * 1.3, 111) + 0.35 * LakeNoise(nxs * 2.1 + 5.3, nys * 2.1 + 1.7, ts * 2, 121);
                    return Smooth(CcCoreHold, 0.72, f);
                }
        }
    }

    static RGB? LakeMono()
    {
        // The option value "1" selects a single colour; any other value returns null, so
        // LakeLitColor cycles through the palette instead.
        return OptValue(OLakeCMode, null) == "1" ? OptColor(OLakeColor) : null;
    }
}
