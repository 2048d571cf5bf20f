using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
namespace DeviceBattery;

// v3 特效：原版 / 增强二选一
public static class DualFx3
{
    const double Tau = 2 * Math.PI;
    /// <summary>
    /// Invariant culture keeps "0.18" parsing the same under any system locale.
    /// </summary>
    static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    static double Cl(double x) => Math.Min(1, Math.Max(0, x));
    /// <summary>
    /// Smoothstep from a to b. It needs a ≠ b, and x outside the range clamps to 0 or 1.
    /// </summary>
    static double Sm(double a, double b, double x)
    {
        var u = Cl((x - a) / (b - a));
        return u * u * (3 - 2 * u);
    }
    static DualFx.C Mix(DualFx.C a, DualFx.C b, double t)
        => new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
    static DualFx.C Sc(DualFx.C a, double k) => new(a.R * k, a.G * k, a.B * k);
    static double Fr(double x) => x - Math.Floor(x);
    /// <summary>
    /// Deterministic in its inputs and always in [0,1).
    /// </summary>
    static double Hash(double a, double b)
    {
        var v = Math.Sin(a * 127.1 + b * 311.7) * 43758.5453;
        return v - Math.Floor(v);
    }
    static readonly DualFx.C White = new(1, 1, 1);

    // 预设
    public static readonly string[] AmbNames = { "熔岩浮光", "极光帷幕", "潮汐回声", "霓虹描边", "双层星河" };
    public static readonly string[] KeyNames = { "余烬", "双层回声", "萤火" };
    public static readonly string[] MusNames = { "双层心跳", "倒影频谱" };
    public static readonly string[] AmbDefA = { "#FFC23D", "#3CF2A6", "#8BEFFF", "#FF3D9E", "#FFF1D0" };
    public static readonly string[] AmbDefB = { "#FF5A14", "#3A2BD1", "#2F6BFF", "#7B2FE0", "#3C4BFF" };
    public static readonly string[] AmbDefC = { "#B8200E", "#38C8FF", "", "", "#8A3CFF" };
    public static readonly string[] KeyDefA = { "#FFE7B8", "#C9A2FF", "#E4FF7A" };
    public static readonly string[] KeyDefB = { "#E01A0A", "#7A5CFF", "#1FBF7A" };
    public static readonly string[] KeyDefC = { "#FF9A2E", "", "" };
    public static readonly string[] MusDefA = { "#FF6F91", "#5CE1FF" };
    public static readonly string[] MusDefB = { "#D8143C", "#4433E8" };
    public static readonly string[] MusDefC = { "", "#9A7CFF" };
    public static readonly string[] AmbDefP = { "1", "1", "0.18", "1", "0.45" };
    public static readonly string[] AmbDefQ = { "1", "1", "1", "1", "1" };
    public static readonly string[] KeyDefP = { "1.6", "1", "3" };
    public static readonly string[] KeyDefQ = { "0.05", "0.1", "2.2" };
    public static readonly string[] MusDefP = { "90", "1" };
    public static readonly string[] MusDefQ = { "1", "1" };

    public static readonly Tune TuneOrig = new(false);
    public static readonly Tune TuneNew = new(true);
    public static readonly double[] Script = { 0.2, 0.38, 0.52, 0.7, 0.83, 1, 1.15, 1.3,
        2.4, 3.1, 3.25, 3.4, 4.6, 5.0, 5.12, 5.3, 5.45, 5.6, 5.8, 6.9, 7.6, 7.75, 8.6, 9.2 };

    /// <summary>
    /// default(Tune) is the original variant, which Frames and Dump pass to Ease.
    /// </summary>
    public readonly record struct Tune(bool Enhanced);

    public static string[] MusOrigNames => MusNames.Select(n => n + "·原版").ToArray();
    public static string[] MusAllNames => MusNames.Concat(MusOrigNames).ToArray();

    public sealed class Opt
    {
        public DualFx.C A = new(1, 1, 1), B = new(1, 1, 1), C = new(1, 1, 1);
        public double P = 1, Q = 1;
        public bool Glow = true;
        public Tune Tune = TuneOrig;
    }
    public sealed class MusState
    {
        /// <summary>
        /// NaN forces the first Ease call to copy the target bands directly.
        /// </summary>
        public double T = double.NaN;
        public double[] B = new double[18];
    }

    public static double[] Ease(MusState st, DualFx2.Aud a, double now, Tune tune = default)
    {
        // A NaN in T makes the comparison false, so the first call also lands here. Gaps over 0.5
        // s and time going backwards also jump straight to the target.
        if (!(now - st.T <= 0.5) || now < st.T)
        {
            // 首帧/卡顿/时间回退：直接跳到目标
            for (var i = 0; i < 18; i++) st.B[i] = a.Bands[i];
            st.T = now;
            return st.B;
        }
        // Gaps between 0.1 and 0.5 s advance only 0.1 s of easing. A repeated timestamp (h = 0)
        // leaves both bands and T untouched.
        var h = Math.Min(0.1, now - st.T);
        if (h > 0)
        {
            for (var i = 0; i < 18; i++)
            {
                var tgt = a.Bands[i];
                var cur = st.B[i];
                // Rises ease faster than falls. With the original constants and h = 0.05, a rise
                // covers 1 − e^−1 ≈ 63% of the gap, and a fall covers about 20%. The cap on the
                // next line allows at most 2.2·h per step (8·h when enhanced), so h = 0.1 lifts a
                // band by at most 0.22.
                var v = cur + (tgt - cur) * (1 - Math.Exp(-h / (tune.Enhanced ? tgt > cur ? 0.02 : 0.09 : tgt > cur ? 0.05 : 0.22)));
                // 封顶每次升高幅度
                st.B[i] = Math.Min(v, cur + (tune.Enhanced ? 8 : 2.2) * h);
            }
            st.T = now;
        }
        // Returns the state's own array, which the next call overwrites in place.
        return st.B;
    }
    static double BandOf(double[] bs, double u)
    {
        // Maps u in [0,1] onto the 17 gaps between 18 bands. For example, u = 0.5 gives f = 8.5,
        // an even mix of bands 8 and 9. At u = 1, lo = 17 takes bs[17] directly instead of reading
        // past the end.
        var f = Math.Max(0, Math.Min(1, u)) * 17;
        var lo = (int)f;
        var fr = f - lo;
        return lo < 17 ? bs[lo] * (1 - fr) + bs[lo + 1] * fr : bs[17];
    }

    public static DualFx.C Amb(int kind, double t, DualFx.Geo g, int i, double dy, Opt o, bool flipH = false, bool flipV = false)
    {
        // Only the sign of dy picks the layer. Its size shifts the sample vertically by dy·Hk[i].
        var bot = dy < 0;
        // 内容区域内的归一化坐标
        double lx = (g.U[i] - g.X0) / g.W, ly = (g.V[i] + dy * g.Hk[i] - g.Y0) / g.H;
        // Flips are applied after normalising, so mirrored coordinates stay in 0..1 of the content
        // area.
        if (flipH) lx = 1 - lx; if (flipV) ly = 1 - ly;
        var px = lx * g.W; var py = ly * g.H;
        switch (kind)
        {
            case 0: // 熔岩浮光
            {
                const int n = 5;
                double f = 0;
                for (var k = 0; k < n; k++)
                {
                    var r0 = Hash(k, 41);
                    var sp = 0.028 + 0.022 * Hash(k, 43);
                    var q = Fr(t * sp + r0);
                    // q sweeps each blob from 2.6 beyond one edge to 2.6 beyond the other. The
                    // sin(πq) weight below is zero at both ends, so the wrap of q is never
                    // visible.
                    var bcy = (g.H + 2.6) - q * (g.H + 5.2);
                    var bcx = g.W * (0.08 + 0.84 * Fr(r0 * 3.7 + k * 0.61)) + 1.4 * Math.Sin(t * 0.11 * (1 + 0.35 * k) + k * 1.7);
                    // P scales blob size and must be positive, or the Gaussian below divides by
                    // zero.
                    var rad = (1.2 + 0.6 * Hash(k, 47)) * o.P;
                    var dx = px - bcx; var dyy = (py - bcy) * 1.15;
                    f += Math.Sin(Math.PI * q) * Math.Exp(-(dx * dx + dyy * dyy) / (rad * rad));
                }
                if (bot)
                {
                    var v = Sm(0.30, 0.95, f);
                    // v below 0.5 blends C→B and above it B→A. For example, v = 0.25 is halfway
                    // from C to B.
                    var c = v < 0.5 ? Mix(o.C, o.B, v * 2) : Mix(o.B, o.A, v * 2 - 1);
                    return Sc(Mix(c, White, 0.22 * Sm(0.90, 1.60, f)), 0.08 + 0.92 * v);
                }
                var s = 0.5 + 0.25 * Math.Sin(0.55 * px + 0.37 * t + 1.3 * Math.Sin(0.42 * py - 0.21 * t))
                          + 0.25 * Math.Sin(0.31 * px - 0.26 * t + 0.9 * py + 0.8 * Math.Sin(0.2 * px + 0.17 * t));
                var m = Sm(0.45, 0.95, s);
                return Sc(Mix(o.C, o.B, m), Cl((0.15 + 0.50 * m + 0.15 * Math.Min(1, f)) * o.Q));
            }
            case 1: // 极光帷幕
            {
                var center = 0.42 + 0.16 * Math.Sin(Tau * (0.55 * lx - 0.045 * t)) + 0.07 * Math.Sin(Tau * (1.25 * lx + 0.07 * t) + 1.3);
                var dyc = ly - center;
                // For dyc > 0 the curtain falls off as a Gaussian of width 0.13. Otherwise it
                // fades as an exponential tail of length 0.42·P.
                var curtain = dyc > 0 ? Math.Exp(-(dyc / 0.13) * (dyc / 0.13)) : Math.Exp(dyc / (0.42 * o.P));
                var ruffle = 0.62 + 0.38 * (0.5 + 0.5 * Math.Sin(Tau * (lx * 6.5 + 0.35 * Math.Sin(Tau * (0.3 * lx + 0.05 * t)) - 0.11 * t)));
                var v = curtain * ruffle * (0.85 + 0.15 * Math.Sin(Tau * (0.07 * t + lx * 0.5)));
                if (bot) return Sc(Mix(o.B, Mix(o.A, o.C, Sm(0, 0.35, -dyc)), Sm(0.05, 0.6, v)), 0.14 + 0.86 * v);
                var back = 0.32 + 0.10 * Math.Sin(Tau * (0.35 * lx + 0.03 * t + 0.25 * ly));
                return Sc(Mix(o.B, o.C, 0.35 * v), Cl((back + 0.30 * v) * o.Q));
            }
            case 2: // 潮汐回声
            {
                // A phase of Tau·P is a whole cycle when P = 1, so only fractional P shifts this
                // layer. The default 0.18 shifts it by 0.18 of a wave.
                var phz = bot ? 0 : Tau * o.P;
                // Q is floored at 0.3 so the lx / sc stretch stays bounded.
                var sc = Math.Max(0.3, o.Q);
                var s1 = Tau * (1.05 * lx / sc + 0.22 * ly - t / 5.5);
                var s2 = Tau * (0.45 * lx / sc - 0.30 * ly - t / 8.7) + 1.1;
                var f = 0.5 + 0.5 * (0.72 * Math.Cos(s1 + phz) + 0.28 * Math.Cos(s2 + phz));
                if (bot) return Mix(Sc(Mix(o.B, o.A, Sm(0.15, 0.9, f)), 0.14 + 0.86 * Math.Pow(f, 1.8)),
                    White, 0.30 * Math.Pow(f, 9));
                return Sc(Mix(o.B, o.A, 0.22 * f), 0.30 + 0.40 * f);
            }
            case 3: // 霓虹描边
            {
                // Uses raw coordinates, so dy and flipV do not move the edge mask or the sweep.
                var dx = g.U[i] - g.X0; var dy2 = g.V[i] - g.Y0;
                var dEdge = Math.Min(Math.Min(dx, g.W - dx), Math.Min(dy2, g.H - dy2));
                var mask = 1 - Sm(0.5 * o.P + 0.1, 0.5 * o.P + 0.9, dEdge);
                // Angle around the centre in turns, −0.5..0.5. The two sweeps sit half a turn
                // apart and move 0.09 turns/s, one lap every ≈ 11.1 s.
                var bandPos = Math.Atan2((dy2 - g.H / 2) / g.H, (dx - g.W / 2) / g.W) / Tau;
                if (flipH) bandPos = -bandPos;
                // Fr(x) − 0.5 is a wrapped distance in [−0.5, 0.5), so the Gaussian does not jump
                // at the atan2 seam.
                var w1 = Fr(bandPos - 0.09 * t + 0.5) - 0.5;
                var w2 = Fr(bandPos - 0.09 * t) - 0.5;
                var sweep = Math.Max(Math.Exp(-(w1 / 0.07) * (w1 / 0.07)), Math.Exp(-(w2 / 0.07) * (w2 / 0.07))) * mask * o.Q;
                var corner = 0.92 + 0.08 * Math.Sin(1.319468914507713 * t + dx * 0.3);
                if (bot) return Mix(Sc(o.B, 0.09), Sc(Mix(o.A, White, 0.4 * sweep), Cl(0.72 * corner + 0.28 * sweep)), mask);
                var bloom = 0.32 + 0.14 * mask + 0.06 * Math.Sin(0.5026548245743669 * t + dy2 * 0.5) + 0.20 * sweep;
                return Sc(Mix(o.B, o.A, 0.22 * mask + 0.25 * sweep), Cl(bloom));
            }
            default: // 双层星河
            {
                var curv = py - g.H / 2 + 0.38 * (px - g.W / 2) + 0.9 * Math.Sin(0.23 * px + 0.05 * t);
                var band = Math.Exp(-(curv / 1.5) * (curv / 1.5));
                var haze = 0.5 + 0.5 * Math.Sin(Tau * (lx * 0.9 - 0.025 * t) + 0.6 * Math.Sin(0.5 * py));
                var baseCol = Mix(Mix(o.B, o.C, haze), o.B, 1 - band);
                if (!bot) return Sc(baseCol, Cl((0.28 + 0.40 * band * (0.8 + 0.2 * Math.Sin(1.7 * px - 0.9 * py + 0.3 * t))) * o.Q));
                var slot = g.Slot[i];
                var twRate = 0.09 + 0.16 * Hash(slot, 62);
                var twPh = Hash(slot, 63);
                // Each slot's hash lies in [0,1), so P acts as a threshold. P ≥ 1 lets every slot
                // twinkle and P ≤ 0 none. −1 marks a slot that does not twinkle.
                var twinkle = Hash(slot, 61) < o.P
                    ? Math.Pow(0.5 + 0.5 * Math.Sin(Tau * (t * twRate + twPh)), 10) : -1;
                var baseVec = Sc(baseCol, 0.05 + 0.10 * band);
                if (twinkle < 0) return baseVec;
                var starVec = Sc(Mix(baseCol, o.A, Sm(0.35, 0.95, twinkle)), 0.10 + 0.90 * twinkle);
                // Base and star are added, so the sum is clamped.
                return Clamp(new DualFx.C(baseVec.R + starVec.R, baseVec.G + starVec.G, baseVec.B + starVec.B));
            }
        }
    }

    static DualFx.C Clamp(DualFx.C c) => new(Cl(c.R), Cl(c.G), Cl(c.B));
    /// <summary>
    /// Screen-like blend where b counts at 60%, so argument order matters. For example, a = 0.5, b
    /// = 1 gives 1 − 0.5·0.4 = 0.8. Inputs are clamped first, so the result stays in [0,1].
    /// </summary>
    public static DualFx.C Merge(DualFx.C a, DualFx.C b) => new(
        1 - (1 - Cl(a.R)) * (1 - 0.6 * Cl(b.R)),
        1 - (1 - Cl(a.G)) * (1 - 0.6 * Cl(b.G)),
        1 - (1 - Cl(a.B)) * (1 - 0.6 * Cl(b.B)));
    public static DualFx.C AmbSingle(int kind, double t, DualFx.Geo g, int i, Opt o, bool flipH = false, bool flipV = false)
        => Merge(Amb(kind, t, g, i, -0.25, o, flipH, flipV), Amb(kind, t, g, i, 0.25, o, flipH, flipV));

    /// <summary>
    /// Zero for non-positive elapsed time, rising smoothly to 1 at T.
    /// </summary>
    static double Att(double a, double T) => a <= 0 ? 0 : Sm(0, T, a);

    /// <summary>
    /// Offsets become absolute times from bse, and only presses at or before now are kept. Keys
    /// step by 11 modulo n; with n = 20 they run 5, 16, 7, … n = 0 yields key 0, which Key skips
    /// when the geometry has no LEDs.
    /// </summary>
    public static (double T, int Key)[] ScriptPresses(int n, double now, double bse)
        => Script.Select((s, j) => (bse + s, n > 0 ? (j * 11 + 5) % n : 0)).Where(p => p.Item1 <= now).ToArray();

    public static DualFx.C[] Key(int kind, DualFx.Geo g, IReadOnlyList<(double T, int Key)> ps, double now, double sp, double dy, Opt o)
    {
        // Speed is floored at 0.3 and multiplies elapsed time.
        var s = Math.Max(0.3, sp);
        var bot = dy < 0;
        var a = new double[g.N]; var bt = new double[g.N];
        // Presses older than lim (in speed-scaled seconds) are skipped. With the defaults that is
        // max(2.4, 8) = 8 for kind 0 and 2.2 + 0.8 = 3 for kind 2.
        var lim = kind == 0 ? Math.Max(2.4, o.P * 5) : kind == 1 ? 4.5 : o.Q + 0.8;
        // Mote count is P rounded and clamped to 1..6; the default P = 3 gives 3.
        var nR = (int)Math.Max(1, Math.Min(6, Math.Floor(o.P + 0.5)));
        foreach (var (T, key) in ps)
        {
            var el = (now - T) * s;
            if (el < 0 || el > lim) continue;
            // Key indices outside the geometry are ignored.
            if (key < 0 || key >= g.N) continue;
            // The seed depends only on the press time, so a press keeps the same mote directions
            // every frame.
            var kx = g.U[key]; var ky = g.V[key]; var seed = T % 1000;
            for (var k = 0; k < g.N; k++)
            {
                var ex = g.U[k] - kx; var ey = g.V[k] + dy * g.Hk[k] - ky;
                var d2 = ex * ex + ey * ey;
                switch (kind)
                {
                    case 0: // 余烬
                        // This layer takes the strongest press instead of stacking.
                        if (bot) bt[k] = Math.Max(bt[k], Cl(Att(el, 0.22) * Math.Exp(-Math.Max(0, el - 0.16) / 0.6) * (Math.Exp(-d2 / 0.30) + 0.4 * Math.Exp(-d2))));
                        else
                        {
                            var bv = 0.85 * Att(el - 0.05, 0.22) * Math.Exp(-el / o.P) * Math.Exp(-d2 / 0.9)
                                     * (0.88 + 0.12 * Math.Sin(el * 5.5 + g.Slot[k] * 1.7));
                            // 1 − (1−a)(1−b) stacks overlapping presses independent of order and
                            // stays ≤ 1 for inputs in [0,1].
                            a[k] = 1 - (1 - a[k]) * (1 - bv);
                        }
                        break;
                    case 1: // 双层回声
                    {
                        var d = Math.Sqrt(d2);
                        if (bot)
                        {
                            var att = Att(el, 0.16);
                            var rr = el * 6.5 * o.P;
                            var wv = (d - rr) / 0.9;
                            var ripple = Math.Exp(-wv * wv) * Math.Exp(-el / 0.55) * att;
                            var glow = Math.Exp(-d2 / 0.45) * Math.Exp(-Math.Max(0, el - 0.1) / 0.2) * att;
                            a[k] = 1 - (1 - a[k]) * (1 - Math.Max(ripple, glow));
                            bt[k] = 1 - (1 - bt[k]) * (1 - glow);
                        }
                        else
                        {
                            var z = el - 0.12;
                            var att = Att(z, 0.20);
                            var rr = Math.Max(0, z) * 4.2 * o.P;
                            var wv = (d - rr) / 1.3;
                            var wave = Math.Max(Math.Exp(-wv * wv) * Math.Exp(-Math.Max(0, z) / 1.0),
                                               0.5 * Math.Exp(-d2 / 1.2) * Math.Exp(-Math.Max(0, z) / 0.6)) * att;
                            a[k] = 1 - (1 - a[k]) * (1 - wave);
                        }
                        break;
                    }
                    default: // 萤火
                    {
                        // The second smoothstep fades motes out between 0.55·Q and Q. It needs Q ≠
                        // 0, or both edges coincide.
                        var attack = Att(el, 0.24) * (1 - Sm(0.55 * o.Q, o.Q, el));
                        var motes = 0.0;
                        for (var r = 0; r < nR; r++)
                        {
                            var ang = Tau * Hash(seed, r + 71);
                            var mx = kx + Math.Cos(ang) * el * 1.1 + 0.35 * Math.Sin(el * 2.3 + r * 2);
                            var my = ky + Math.Sin(ang) * el * 0.7 - el * 0.35 + 0.25 * Math.Sin(el * 3.1 + r);
                            var mdx = g.U[k] - mx; var mdy = g.V[k] + dy * g.Hk[k] - my;
                            var mote = attack * (0.55 + 0.45 * Math.Sin(el * 7.5 + r * 2.1)) * Math.Exp(-(mdx * mdx + mdy * mdy) / 0.38);
                            motes = 1 - (1 - motes) * (1 - mote);
                        }
                        if (bot) a[k] = 1 - (1 - a[k]) * (1 - motes);
                        else
                        {
                            var wave = Att(el, 0.2) * Math.Exp(-el / (0.45 * o.Q)) * Math.Exp(-d2 / 1.4);
                            a[k] = 1 - (1 - a[k]) * (1 - wave);
                            bt[k] = 1 - (1 - bt[k]) * (1 - 0.35 * motes);
                        }
                        break;
                    }
                }
            }
        }
        var res = new DualFx.C[g.N];
        for (var k = 0; k < g.N; k++)
        {
            switch (kind)
            {
                case 0:
                    // With Glow on, brightness runs from Q at v = 0 to 0.78 at v = 1, so idle keys
                    // sit at Q (default 0.05). With Glow off, idle keys are dark.
                    if (bot) { var v = bt[k]; res[k] = Sc(v > 0.55 ? Mix(o.C, o.A, (v - 0.55) / 0.45) : Mix(o.B, o.C, v / 0.55), Math.Pow(v, 0.85)); break; }
                    { var v = a[k]; res[k] = Sc(Mix(o.B, o.C, 0.8 * Sm(0.35, 1, v)), o.Glow ? o.Q + (0.78 - o.Q) * v : 0.78 * v); break; }
                case 1:
                    if (bot) res[k] = Sc(Mix(Mix(o.B, o.A, Sm(0.1, 0.7, a[k])), White, 0.4 * bt[k]), a[k]);
                    else res[k] = Sc(Mix(o.B, o.A, 0.25 * a[k]), o.Glow ? o.Q + (0.75 - o.Q) * a[k] : 0.75 * a[k]);
                    break;
                default:
                    if (bot) res[k] = Sc(Mix(Mix(o.B, o.A, Sm(0.15, 0.8, a[k])), White, 0.2 * Sm(0.7, 1, a[k])), a[k]);
                    else { var cmb = 1 - (1 - a[k]) * (1 - bt[k]); res[k] = Sc(Mix(o.B, o.A, 0.3 * bt[k]), o.Glow ? 0.08 + 0.64 * cmb : 0.72 * cmb); }
                    break;
            }
            res[k] = Clamp(res[k]);
        }
        return res;
    }
    public static DualFx.C[] KeySingle(int kind, DualFx.Geo g, IReadOnlyList<(double T, int Key)> ps, double now, double sp, Opt o)
    {
        var top = Key(kind, g, ps, now, sp, -0.25, o);
        var bot = Key(kind, g, ps, now, sp, 0.25, o);
        var merged = new DualFx.C[g.N];
        for (var k = 0; k < g.N; k++) merged[k] = Merge(top[k], bot[k]);
        return merged;
    }

    /// <summary>
    /// k must index the chosen group's default arrays; any group other than 0 or 1 is music.
    /// </summary>
    public static Opt DefOpt(int group, int k) => group switch
    {
        0 => new Opt { A = HexOr(AmbDefA[k]), B = HexOr(AmbDefB[k]), C = HexOr(AmbDefC[k]), P = D(AmbDefP[k]), Q = D(AmbDefQ[k]) },
        1 => new Opt { A = HexOr(KeyDefA[k]), B = HexOr(KeyDefB[k]), C = HexOr(KeyDefC[k]), P = D(KeyDefP[k]), Q = D(KeyDefQ[k]) },
        _ => new Opt { A = HexOr(MusDefA[k]), B = HexOr(MusDefB[k]), C = HexOr(MusDefC[k]), P = D(MusDefP[k]), Q = D(MusDefQ[k]) },
    };
    /// <summary>
    /// Default slots left blank fall back to white.
    /// </summary>
    static DualFx.C HexOr(string s) => s.Length > 0 ? DualFx.Hex(s) : new DualFx.C(1, 1, 1);
    public static DualFx.C Mus(int kind, double t, DualFx2.Aud a, double[] bs, DualFx.Geo g, int i, double dy, Opt o, bool flipH = false, bool flipV = false)
    {
        var bot = dy < 0;
        double lx = (g.U[i] - g.X0) / g.W, ly = (g.V[i] + dy * g.Hk[i] - g.Y0) / g.H;
        if (flipH) lx = 1 - lx; if (flipV) ly = 1 - ly;
        switch (kind)
        {
            case 0: // 双层心跳
                {
                    var px = lx * g.W; var py = ly * g.H;
                    var ex = px - g.W / 2; var ey = (py - g.H / 2) * 1.25;
                    var dist = Math.Sqrt(ex * ex + ey * ey);
                    // P is a delay in milliseconds for this layer's rings; the default 90 lags
                    // them by 0.09 s.
                    var t0 = bot ? o.P / 1000 : 0;
                    double v = 0;
                    // Only the first four beats are drawn, and beats not yet started (el ≤ 0) are
                    // skipped.
                    var beats = Math.Min(4, a.Beats.Length);
                    for (var b = 0; b < beats; b++)
                    {
                        var el = a.Beats[b].T - t0;
                        if (el <= 0) continue;
                        var rr = el * (o.Tune.Enhanced ? 24 : 15) * o.Q;
                        var sw = bot ? 1.5 : 2.2;
                        var wv = (dist - rr) / sw;
                        var ring = Math.Exp(-wv * wv) * Math.Exp(-el * (o.Tune.Enhanced ? (bot ? 3.8 : 3) : (bot ? 3 : 2.2)));
                        var core = Math.Exp(-dist * dist / (bot ? 3 : 7)) * Math.Exp(-el * (bot ? 5 : 3.5));
                        v = 1 - (1 - v) * (1 - Math.Max(ring, core) * Att(el, o.Tune.Enhanced ? 0.025 : 0.16) * (0.55 + 0.45 * a.Beats[b].Strength));
                    }
                    if (bot) return Sc(Mix(Mix(o.B, o.A, Sm(0.1, 0.7, v)), White, 0.18 * v * v), o.Glow ? 0.03 + 0.97 * v : v);
                    return Sc(Mix(o.B, o.A, 0.2 * v), Cl(o.Glow ? 0.06 + 0.84 * v : 0.9 * v));
                }
            default: // 倒影频谱
                {
                    // The lead fades with the age of the newest beat; after 0.1 s it is e^−0.6 ≈
                    // 0.55 of the beat strength. Enhanced mode keeps a 0.25 floor, and the
                    // original ignores it.
                    var lead = a.Beats.Length > 0 ? Math.Exp(-a.Beats[0].T * 6) * (0.55 + 0.45 * a.Beats[0].Strength) : 0;
                    var lead1 = o.Tune.Enhanced ? 0.25 + 0.75 * lead : 1;
                    var m = Cl(BandOf(bs, lx) * o.P * 1.05);
                    if (bot)
                    {
                        var d = 1 - ly;
                        // Fills where the band level m exceeds the depth d = 1 − ly, with a soft
                        // edge 0.4 wide.
                        var h = Cl((m - d + 0.14) / 0.4);
                        var glint = Math.Exp(-((m - d) / 0.1) * ((m - d) / 0.1)) * Sm(0.03, 0.12, m);
                        var cc = Mix(Mix(o.A, o.C, Sm(0.15, 0.85, d)), White, 0.3 * glint * h);
                        return Sc(Mix(o.B, cc, Sm(0.30, 1, h)), (o.Glow ? 0.07 + 0.93 * h : h) * lead1);
                    }
                    {
                        var h = Cl((m * 0.85 - ly + 0.12) / 0.32);
                        return Sc(Mix(o.B, o.A, 0.25 * h), Cl((o.Glow ? 0.28 + 0.42 * h : 0.7 * h) * o.Q) * lead1);
                    }
                }
        }
    }
    public static DualFx.C MusSingle(int kind, double t, DualFx2.Aud a, double[] bs, DualFx.Geo g, int i, Opt o, bool flipH = false, bool flipV = false)
        => Merge(Mus(kind, t, a, bs, g, i, -0.25, o, flipH, flipV), Mus(kind, t, a, bs, g, i, 0.25, o, flipH, flipV));

    // 离线抽帧
    public static IEnumerable<string> Frames(DualFx.Geo g, double fps, double secs)
    {
        var nfr = (int)Math.Round(fps * secs);
        for (var kind = 0; kind < AmbNames.Length; kind++)
        {
            var o = DefOpt(0, kind);
            for (var f = 0; f < nfr; f++)
            {
                // Times start at 1000 to match the press base passed to ScriptPresses.
                var t = 1000 + f / fps;
                yield return $"{AmbNames[kind]} {f} " + Bytes(Enumerable.Range(0, g.N).Select(i => Amb(kind, t, g, i, -0.25, o)))
                    + " | " + Bytes(Enumerable.Range(0, g.N).Select(i => Amb(kind, t, g, i, 0.25, o)))
                    + " | " + Bytes(Enumerable.Range(0, g.N).Select(i => AmbSingle(kind, t, g, i, o)));
            }
        }
        for (var kind = 0; kind < KeyNames.Length; kind++)
        {
            var o = DefOpt(1, kind);
            for (var f = 0; f < nfr; f++)
            {
                var t = 1000 + f / fps;
                var presses = ScriptPresses(g.N, t, 1000);
                yield return $"{KeyNames[kind]} {f} " + Bytes(Key(kind, g, presses, t, 1.0, -0.25, o))
                    + " | " + Bytes(Key(kind, g, presses, t, 1.0, 0.25, o))
                    + " | " + Bytes(KeySingle(kind, g, presses, t, 1.0, o));
            }
        }
        for (var kind = 0; kind < MusNames.Length; kind++)
        {
            var o = DefOpt(2, kind);
            var st = new MusState();
            for (var f = 0; f < nfr; f++)
            {
                var t = 1000 + f / fps;
                var a = DualFx2.Synth(t);
                var bs = Ease(st, a, t, default);
                yield return $"{MusNames[kind]} {f} " + Bytes(Enumerable.Range(0, g.N).Select(i => Mus(kind, t, a, bs, g, i, -0.25, o)))
                    + " | " + Bytes(Enumerable.Range(0, g.N).Select(i => Mus(kind, t, a, bs, g, i, 0.25, o)))
                    + " | " + Bytes(Enumerable.Range(0, g.N).Select(i => MusSingle(kind, t, a, bs, g, i, o)));
            }
        }
    }

    // 快照：上层 / 下层 / 合并
    public static IEnumerable<string> Dump(DualFx.Geo g)
    {
        var times = new[] { 1000, 1001.37, 1003.7, 1007.25, 1011.9, 1042.6 };
        for (var kind = 0; kind < AmbNames.Length; kind++)
        {
            var o = DefOpt(0, kind);
            for (var j = 0; j < times.Length; j++)
            {
                // Only the last sample uses the altered P and Q, since o is rebuilt for each kind.
                if (j == 5) { o.P *= 1.3; o.Q *= 0.8; }
                var t = times[j] % 100000;
                yield return $"amb{kind} top " + Bytes(Enumerable.Range(0, g.N).Select(i => Amb(kind, t, g, i, -0.25, o)));
                yield return $"amb{kind} bottom " + Bytes(Enumerable.Range(0, g.N).Select(i => Amb(kind, -t, g, i, 0.25, o, true, true)));
                yield return $"amb{kind} single " + Bytes(Enumerable.Range(0, g.N).Select(i => AmbSingle(kind, t, g, i, o)));
            }
        }
        for (var kind = 0; kind < KeyNames.Length; kind++)
        {
            for (var v = 0; v < 2; v++)
            {
                var o = DefOpt(1, kind);
                if (v == 1) { o.P *= 0.7; o.Q *= 1.3; }
                // Steps of 0.25 are exact in binary, so the loop gives exactly 24 samples.
                for (var dt = 0.0; dt < 6.0; dt += 0.25)
                {
                    var now = 1000 + dt;
                    var sp = v == 1 ? 1.4 : 1;
                    var presses = ScriptPresses(g.N, now, 1000);
                    yield return $"key{kind}v{v} top " + Bytes(Key(kind, g, presses, now, sp, -0.25, o));
                    yield return $"key{kind}v{v} bottom " + Bytes(Key(kind, g, presses, now, sp, 0.25, o));
                    yield return $"key{kind}v{v} single " + Bytes(KeySingle(kind, g, presses, now, sp, o));
                }
            }
        }
        for (var kind = 0; kind < MusNames.Length; kind++)
        {
            var o = DefOpt(2, kind);
            var st = new MusState();
            for (var f = 0; f < 60; f++)
            {
                if (f == 45) { o.P *= 1.4; o.Q *= 0.8; }
                var t = (1000 + f / 30.0) % 100000;
                var a = DualFx2.Synth(t);
                var bs = Ease(st, a, t, default);
                yield return $"mus{kind} top " + Bytes(Enumerable.Range(0, g.N).Select(i => Mus(kind, t, a, bs, g, i, -0.25, o)));
                yield return $"mus{kind} bottom " + Bytes(Enumerable.Range(0, g.N).Select(i => Mus(kind, t, a, bs, g, i, 0.25, o, true, true)));
                yield return $"mus{kind} single " + Bytes(Enumerable.Range(0, g.N).Select(i => MusSingle(kind, t, a, bs, g, i, o)));
            }
        }
        // 无底光
        for (var kind = 0; kind < KeyNames.Length; kind++)
        {
            var o = DefOpt(1, kind);
            o.Glow = false;
            for (var dt = 0.0; dt < 6.0; dt += 0.5)
            {
                var now = 1000 + dt;
                var presses = ScriptPresses(g.N, now, 1000);
                yield return $"key{kind}ng top " + Bytes(Key(kind, g, presses, now, 1, -0.25, o));
                yield return $"key{kind}ng bottom " + Bytes(Key(kind, g, presses, now, 1, 0.25, o));
                yield return $"key{kind}ng single " + Bytes(KeySingle(kind, g, presses, now, 1, o));
            }
        }
        for (var kind = 0; kind < MusNames.Length; kind++)
        {
            var o = DefOpt(2, kind);
            o.Glow = false;
            var st = new MusState();
            for (var f = 0; f < 60; f++)
            {
                var t = (1000 + f / 30.0) % 100000;
                var a = DualFx2.Synth(t);
                var bs = Ease(st, a, t, default);
                // Ease runs before the skip, so the band state still advances every 1/30 s.
                // Skipping it would feed 0.1 s gaps and change the eased values.
                if (f % 3 != 0) continue;
                yield return $"mus{kind}ng top " + Bytes(Enumerable.Range(0, g.N).Select(i => Mus(kind, t, a, bs, g, i, -0.25, o)));
                yield return $"mus{kind}ng bottom " + Bytes(Enumerable.Range(0, g.N).Select(i => Mus(kind, t, a, bs, g, i, 0.25, o, true, true)));
                yield return $"mus{kind}ng single " + Bytes(Enumerable.Range(0, g.N).Select(i => MusSingle(kind, t, a, bs, g, i, o)));
            }
        }
    }
    /// <summary>
    /// Three channel bytes per LED, all separated by single spaces.
    /// </summary>
    static string Bytes(IEnumerable<DualFx.C> cs) => string.Join(" ", cs.Select(c => $"{DualFx.Byte(c.R)} {DualFx.Byte(c.G)} {DualFx.Byte(c.B)}"));
}
