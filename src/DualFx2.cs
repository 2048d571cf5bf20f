using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using DeviceBattery;
using C = DeviceBattery.DualFx.C;
using Geo = DeviceBattery.DualFx.Geo;

namespace DeviceBattery;

/// <summary>
/// DualSense 光效的离线自测：把每帧每灯的颜色算出来打进文本。
/// </summary>
public static class DualFx2
{
    public static string[] MusOrigNames => MusNames.Select(n => n + "·原版").ToArray();
    public static string[] MusAllNames => MusNames.Concat(MusOrigNames).ToArray();
    /// <summary>
    /// Invariant culture, so "0.35" parses the same under any locale.
    /// </summary>
    static double D(string s) => double.Parse(s, CultureInfo.InvariantCulture);
    static double Cl(double x) => Math.Min(1, Math.Max(0, x));
    static double Sm(double a, double b, double x) { var u = Cl((x - a) / (b - a)); return u * u * (3 - 2 * u); }
    static DualFx.C Mix(DualFx.C a, DualFx.C b, double t) => new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
    static DualFx.C Sc(DualFx.C a, double k) => new(a.R * k, a.G * k, a.B * k);
    static double Fr(double x) => x - Math.Floor(x);
    /// <summary>
    /// Deterministic pseudo-random value in [0,1). Repeated runs print identical text.
    /// </summary>
    static double Hash(double a, double b) { var s = Math.Sin(a * 127.1 + b * 311.7) * 43758.5453; return s - Math.Floor(s); }

    static readonly C White = new(1, 1, 1);

    // ---------------------------------------------------------------- 音乐模式
    public readonly record struct Tune(bool Enhanced); // 原版 / 改进版

    public static readonly Tune TuneOrig = new(false);
    public static readonly Tune TuneNew = new(true);

    /// <summary>光效的旋钮取值（主辅色、两个参数，另加两个开关）。</summary>
    public sealed class Opt
    {
        public C A = new(1, 1, 1);   // 主色
        public C B = new(1, 1, 1);   // 辅色
        public double P = 1;
        public double Q = 1;
        public bool On = true;       // 按键时换一种颜色（彩虹）
        public bool Glow = true;     // 很暗的底
        public Tune Tune = TuneOrig; // 原版 / 改进版（只有音乐模式用）
    }

    // 一帧的音频切片
    public sealed class Aud
    {
        public double Level, Bass, Mid, Treble;
        public double[] Bands = new double[18];
        public (double T, double Strength)[] Beats = Array.Empty<(double, double)>(); // 从新到旧、距现在的秒数
    }

    /// <summary>18 频段里某个方位（<c>u∈[0,1]</c>）的电平（线性插值）。</summary>
    public static double Band(Aud a, double u)
    {
        // U is clamped to [0,1] and spread over 17 gaps between 18 bands. For u=0.5: x=8.5, so it
        // averages Bands[8] and Bands[9]. Only u=1 gives i=17, which returns the last band instead
        // of reading index 18.
        var x = Math.Max(0, Math.Min(1, u)) * 17d; var i = (int)x; var f = x - i;
        return i < 17 ? a.Bands[i] * (1 - f) + a.Bands[i + 1] * f : a.Bands[17];
    }

    /// <summary>[lo..hi) 的均值。</summary>
    public static double Mean(double[] b, int lo, int hi) { double s = 0; for (var i = lo; i < hi; i++) s += b[i]; return s / (hi - lo); }

    /// <summary>无音频时的合成流。</summary>
    public static Aud Synth(double t)
    {
        // Synthetic beats fall every 0.5 s. Up to four most recent ones are kept, newest first, as
        // seconds since the beat. At t=1000.13 that is 0.13, 0.63, 1.13 and 1.63. Near t=0 there
        // are fewer.
        var a = new Aud(); var bi = 0.5; var k = Math.Floor(t / bi);
        var backs = new List<(double T, double Strength)>();
        for (int j = 0; j < 4; j++) { var n = k - j; if (n < 0) break; backs.Add((t - n * bi, 0.55 + 0.45 * Hash(n, 7))); }
        a.Beats = backs.ToArray();
        // Pulse decays with the newest beat: T=0.13 gives about 0.46. With no beats it is 0.
        var p = a.Beats.Length > 0 ? Math.Exp(-a.Beats[0].T * 6) : 0;
        for (int n = 0; n < 18; n++)
        {
            var w = n / 17d;
            a.Bands[n] = Cl((1 - w) * 0.75 * (0.35 + 0.65 * p) + 0.35 * (0.5 + 0.5 * Math.Sin(t * (2.3 + w * 5) + n * 0.9)) * (0.4 + 0.6 * w));
        }
        a.Bass = Mean(a.Bands, 0, 4); a.Mid = Mean(a.Bands, 6, 12); a.Treble = Mean(a.Bands, 12, 18);
        a.Level = Mean(a.Bands, 0, 18);
        return a;
    }

    /// <summary>
    /// 音乐模式某一灯的颜色（<c>dy=∓0.25</c> 取上下两层）。
    /// </summary>
    public static C Mus(int kind, double t, Aud a, Geo g, int i, double dy, Opt o,
        bool flipH = false, bool flipV = false)
    {
        var bottom = dy < 0;
        var u = (g.U[i] - g.X0) / g.W;
        var v = (g.V[i] + dy * g.Hk[i] - g.Y0) / g.H;
        if (flipH) u = 1 - u;
        if (flipV) v = 1 - v;
        // Pulse is also weighted by beat strength, 0.55 at strength 0 up to 1 at strength 1. It is
        // 0 with no beats.
        var p = a.Beats.Length > 0 ? Math.Exp(-a.Beats[0].T * 6) * (0.55 + 0.45 * a.Beats[0].Strength) : 0.0;
        switch (kind)
        {
            case 0: // 频谱双层
                if (bottom)
                {
                    // H is the band level minus the lamp's distance from the bottom. Lamps under
                    // the level get h>0.
                    var e = Cl(Band(a, u) * o.P * 1.1); var f = 1 - v; var h = e - f;
                    // Ramps from dark to lit across h = ±0.05; a lamp exactly at the level gets
                    // 0.5.
                    var cderiv = Cl(h / 0.1 + 0.5);
                    // A white crest sits at the level. Bands at or below 0.02 show no crest.
                    var cpeak = e > 0.02 ? Math.Exp(-(h / 0.07) * (h / 0.07)) : 0d;
                    var cl = Math.Max(cderiv, 0.9 * cpeak) * (o.Tune.Enhanced ? 0.25 + 0.75 * p : 1);
                    return Sc(Mix(o.A, White, 0.5 * cpeak), o.Glow ? 0.03 + 0.97 * cl : cl);
                }
                else
                {
                    var ev = Cl(a.Bass * o.P); var pulse = 0.35 + 0.65 * v;
                    var vv = Math.Pow(ev, 1.4) * (o.Tune.Enhanced ? 0.3 + 0.7 * p : 1);
                    var vf = Cl(((o.Glow ? 0.08 + 0.92 * vv : vv) * pulse + 0.5 * p) * o.Q);
                    return Mix(Sc(o.B, vf), White, 0.25 * p * o.Q);
                }
            case 1: // 星火冲击
                if (bottom)
                {
                    // Each slot gets a fixed phase and a speed of 0.6 to 2.0 cycles per second
                    // from Hash. Slots therefore spark out of step but repeat identically on every
                    // run.
                    var sl = g.Slot[i]; var ph = Hash(sl, 11); var sp0 = 0.6 + 1.4 * Hash(sl, 12);
                    var age = t * sp0 + ph; var trav = Fr(age);
                    var str = Cl(a.Treble * o.P * 1.3);
                    // Floor(age) changes each cycle, so each cycle redraws whether it fires.
                    // Higher treble raises the share of cycles that fire.
                    var tm = Hash(sl, Math.Floor(age) + 13) < str * 0.85 ? Math.Exp(-trav * 6) : 0.0;
                    // Enhanced also flashes, on the beat, the slots whose phase hash is below
                    // 0.35.
                    if (o.Tune.Enhanced) tm = Math.Max(tm, ph < 0.35 ? 0.9 * p : 0);
                    var m = o.Glow ? 0.04 + 0.96 * tm : tm;
                    return Mix(Sc(o.A, m), White, 0.5 * tm * tm * tm);
                }
                else
                {
                    var x = (u - 0.5) * g.W; var y = (v - 0.5) * g.H; var r = Math.Sqrt(x * x + y * y);
                    var sh = 0.0;
                    var n = Math.Min(4, a.Beats.Length);
                    for (int q = 0; q < n; q++)
                    {
                        var (bt, bs) = a.Beats[q];
                        // Ring radius grows 22 (32 enhanced) geometry units per second, times Q.
                        // The ring is 1.6 units wide and fades as exp(-1.8·bt).
                        var rr = bt * (o.Tune.Enhanced ? 32 : 22) * o.Q;
                        var dd = (r - rr) / 1.6;
                        sh = Math.Max(sh, Math.Exp(-dd * dd) * Math.Exp(-bt * 1.8) * (0.55 + 0.45 * bs));
                    }
                    var b = (o.Glow ? 0.06 : 0) + (o.Tune.Enhanced ? 0.04 : 0.14) * a.Level;
                    return Mix(Sc(o.B, b + (1 - b) * sh), White, 0.3 * sh * sh * sh * sh);
                }
            case 2: // 分频流光
                if (bottom)
                {
                    var (ph, ss) = HueSat(o.A); var high = Cl(a.Treble * 1.2);
                    var seam = 0.5 + 0.5 * Math.Cos(2 * Math.PI * (u * 1.2 - t * 0.25 * o.Q));
                    return DualFx.Hsv(ph + o.P * (u * 0.5 + high * 0.6) - t * 0.05 * o.Q, Math.Max(0.55, ss),
                        (o.Tune.Enhanced ? (0.04 + 0.96 * high) * (0.2 + 0.8 * p)
                            : 0.22 + 0.78 * Cl(0.3 + 0.7 * high)) * (0.7 + 0.3 * seam));
                }
                else
                {
                    var lo = Cl(a.Bass * 1.2); var seam = 0.5 + 0.5 * Math.Cos(2 * Math.PI * (u * 0.8 + t * 0.18 * o.Q));
                    return Sc(o.B, o.Tune.Enhanced ? (0.02 + 0.98 * lo * (0.55 + 0.45 * seam)) * (0.2 + 0.8 * p)
                        : 0.06 + 0.94 * lo * (0.55 + 0.45 * seam) + 0.25 * p * (1 - lo));
                }
            default: // 鼓点上涌
                {
                    // On this branch P is read as milliseconds. The default 60 delays the wave by
                    // 0.06 s.
                    var lag = bottom ? o.P / 1000 : 0;
                    var d = 1 - v; var prev = 0.0;
                    for (int q = 0; q < Math.Min(4, a.Beats.Length); q++)
                    {
                        var (bt, bs) = a.Beats[q];
                        // Skips beats that have not yet reached this layer after the delay.
                        var c = bt - lag; if (c < 0) continue;
                        // The front climbs 2.2 (3.6 enhanced) units of d per second, times Q.
                        // Lamps it has passed (w >= 0) fade slowly; lamps ahead of it rise steeply
                        // as it nears, via exp(18w).
                        var w = c * (o.Tune.Enhanced ? 3.6 : 2.2) * o.Q - d;
                        var vph = w >= 0 ? Math.Exp(-w * (o.Tune.Enhanced ? 6.0 : 3.5)) : Math.Exp(w * 18);
                        prev = Math.Max(prev, vph * Math.Exp(-c * (o.Tune.Enhanced ? 1.3 : 2.2)) * (0.55 + 0.45 * bs));
                    }
                    var b = (o.Glow ? 0.05 : 0) + (o.Tune.Enhanced ? 0.03 : 0.12) * a.Level * (1 - d);
                    return Mix(Sc(bottom ? o.A : o.B, b + (1 - b) * prev), White, (bottom ? 0.35 : 0.15) * prev * prev * prev);
                }
        }
    }

    /// <summary>音乐模式单层时每灯的颜色（上下两层混合）。</summary>
    public static C MusSingle(int kind, double t, Aud a, Geo g, int i, Opt o, bool flipH = false, bool flipV = false)
        => DualFx.Blend(Mus(kind, t, a, g, i, -0.25, o, flipH, flipV), Mus(kind, t, a, g, i, 0.25, o, flipH, flipV));
    /// <summary>
    /// RGB to hue in [0,1) and saturation. Grey, white or black give (0,0). For example, (1, 0.3,
    /// 0.6) gives d=0.7, h=(0.3-0.6)/0.7+6=5.571, hue 0.929 and saturation 0.7.
    /// </summary>
    private static (double, double) HueSat(C c)
    {
        var mx = Math.Max(c.R, Math.Max(c.G, c.B)); var mn = Math.Min(c.R, Math.Min(c.G, c.B));
        var d = mx - mn; if (d <= 0 || mx <= 0) return (0, 0);
        double h; if (mx == c.R) { h = (c.G - c.B) / d; if (h < 0) h += 6; }
        else if (mx == c.G) h = (c.B - c.R) / d + 2; else h = (c.R - c.G) / d + 4;
        return (h / 6, d / mx);
    }

    /// <summary>
    /// 按键模式每灯的颜色（<paramref name="dy"/> 同 <see cref="Mus"/>）。
    /// </summary>
    public static C[] Key(int kind, Geo g, IReadOnlyList<(double T, int Slot)> ps, double now, double sp, double dy, Opt o)
    {
        // Scaled time is floored at 0.3×, so presses still age and expire at low speeds.
        var sp2 = Math.Max(0.3, sp);
        var bottom = dy < 0;
        var sr = new double[g.N]; var sgreen = new double[g.N]; var sb = new double[g.N];
        // 连击计数（只有连击升温用）
        var h = new int[ps.Count];
        for (int i = 0; i < h.Length; i++) h[i] = 1;
        if (kind == 2 && ps.Count > 1)
            for (int j = 1; j < ps.Count; j++) h[j] = (ps[j].T - ps[j - 1].T) * sp2 < 0.6 ? h[j - 1] + 1 : 1;
        // Press lifetime in scaled seconds per kind; older presses contribute nothing. The
        // defaults give 2.0, 4.18, 2.7 and 0.85 for kinds 0 to 3.
        var life = kind switch { 2 => o.Q + 0.5, 1 => o.P + 4, 0 => 1.6 * o.Q + 0.4, _ => o.Q + 0.3 };
        for (int ki = 0; ki < ps.Count; ki++)
        {
            var age = (now - ps[ki].T) * sp2; var k = ps[ki].Slot;
            // Skips presses later than now and slots outside the geometry.
            if (age < 0 || age > life || k < 0 || k >= g.N) continue;
            var px = g.U[k]; var py = g.V[k];
            var vv = White; var heat = 0.0;
            C color; if (kind == 2)
            {
                // Heat reaches 1 once a chain has P presses beyond the first. The default P=16
                // needs the 17th press. The Max(1, P) keeps P below 1 from dividing by less than
                // one.
                heat = Cl((h[ki] - 1) / Math.Max(1, o.P));
                var vC = new C(1, 0.32, 0.08);
                // The colour goes from A to orange up to heat 0.7, then from orange toward
                // near-white up to heat 1.
                vv = heat < 0.7 ? Mix(o.A, vC, heat / 0.7) : Mix(vC, new C(1, 0.95, 0.85), (heat - 0.7) / 0.3);
            }
            color = kind == 0 && o.On ? DualFx.Hsv(Fr(ps[ki].T % 1000 * 0.618), 1, 1) : o.B;
            for (int j = 0; j < g.N; j++)
            {
                var dx = g.U[j] - px; var dyp = g.V[j] + dy * g.Hk[j] - py; var dist = dx * dx + dyp * dyp;
                var v = new C(0, 0, 0);
                switch (kind)
                {
                    case 0: // 白闪涟漪
                        if (bottom) v = Sc(o.A, Math.Exp(-age / (0.16 * o.Q)) * Math.Exp(-dist / 0.7));
                        else { var z = (Math.Sqrt(dist) - age * 10 * o.P) / 0.9;
                            var va = Math.Exp(-z * z) * Math.Exp(-age / (0.55 * o.Q));
                            var vb = 0.6 * Math.Exp(-age / 0.25) * Math.Exp(-dist / 0.5);
                            v = Sc(color, Math.Max(va, vb)); }
                        break;
                    case 1: // 水滴漫上
                        {
                            var bb = 0.7 + o.Q;
                            if (!bottom)
                            {
                                var vl = Sm(0, 0.04, age) * Math.Exp(-age / 0.7) * Math.Exp(-dist / (bb * bb * 0.45));
                                var wv = (Math.Sqrt(dist) - age * 4.5) / 0.9;
                                v = Sc(o.B, Math.Max(vl, 0.55 * Math.Exp(-wv * wv) * Math.Exp(-age * 2.6)));
                            }
                            else
                            {
                                // The bottom layer starts P scaled seconds after the press, 0.18
                                // by default.
                                var wa = age - o.P;
                                if (wa > 0)
                                {
                                    // The spread grows from 45% of bb to full at wa=0.25, since
                                    // 0.45+0.25·2.2 is 1.
                                    var g2 = bb * Math.Min(1, 0.45 + wa * 2.2);
                                    var wm = Sm(0, 0.16, wa) * Math.Exp(-wa / 0.85) * Math.Exp(-dist / (g2 * g2 * 0.45));
                                    v = Mix(Sc(o.A, wm), White, 0.35 * wm * Math.Exp(-wa / 0.2));
                                }
                            }
                            break;
                        }
                    case 2: // 连击升温
                        if (bottom) v = Sc(vv, Math.Exp(-age / 0.35) * Math.Exp(-dist / 0.45));
                        else { var st = Math.Max(0.0, 1 - age / o.Q); v = Sc(Mix(o.B, vv, 0.25 * heat), st * st * Math.Exp(-dist / 0.3)); }
                        break;
                    default: // 异色十字
                        {
                            // Full strength until Q, then a linear fade over 0.25.
                            var fresh = age < o.Q ? 1.0 : Math.Max(0, 1 - (age - o.Q) / 0.25);
                            // Arms grow 30 units per second up to P. The bottom layer draws a
                            // horizontal bar and the top a vertical one, dimming by up to 55%
                            // toward the arm ends.
                            var r2 = Math.Min(o.P, age * 30);
                            var adx = Math.Abs(g.U[j] - px); var ady = Math.Abs(g.V[j] - py);
                            var m2 = bottom
                                ? (1 - Sm(0.35, 0.6, ady)) * (1 - Sm(r2 - 0.3, r2 + 0.5, adx)) * (1 - 0.55 * Math.Min(1, adx / Math.Max(1, o.P)))
                                : (1 - Sm(0.45, 0.85, adx)) * (1 - Sm(r2 - 0.3, r2 + 0.5, ady)) * (1 - 0.55 * Math.Min(1, ady / Math.Max(1, o.P)));
                            v = Sc(bottom ? o.A : o.B, m2 * fresh);
                            // 按下瞬间在键位上的白闪
                            var fl = 0.8 * Math.Exp(-age / 0.12) * Math.Exp(-(adx * adx + ady * ady) / 0.3);
                            v = new C(v.R + fl, v.G + fl, v.B + fl);
                            break;
                        }
                }
                // Contributions from every live press add up per lamp and are clamped only at the
                // end. Overlapping presses saturate at 1 rather than averaging.
                sr[j] += v.R; sgreen[j] += v.G; sb[j] += v.B;
            }
        }
        var res = new C[g.N];
        for (var j = 0; j < g.N; j++) res[j] = new C(Cl(sr[j]), Cl(sgreen[j]), Cl(sb[j]));
        return res;
    }

    /// <summary>按键模式单层时每灯的颜色（上下两层分开算完再混合）。</summary>
    public static C[] KeySingle(int kind, Geo g, IReadOnlyList<(double T, int Slot)> ps, double now, double sp, Opt o)
    {
        var top = Key(kind, g, ps, now, sp, -0.25, o);
        var bot = Key(kind, g, ps, now, sp, 0.25, o);
        var output = new C[g.N];
        for (var j = 0; j < g.N; j++) output[j] = DualFx.Blend(top[j], bot[j]);
        return output;
    }

    // ---------------------------------------------------------------- 各模式的名字和默认值
    public static readonly string[] KeyNames = { "白闪涟漪", "水滴漫上", "连击升温", "异色十字" };
    public static readonly string[] MusNames = { "频谱双层", "星火冲击", "分频流光", "鼓点上涌" };
    public static readonly string[] MusDefA = { "#4DE8FF", "#FFE27A", "#FF4D9A", "#FF9A3D" };
    public static readonly string[] MusDefB = { "#FF3D7F", "#3D6BFF", "#2FE6C8", "#7A3DFF" };
    public static readonly string[] KeyDefA = { "#FFFFFF", "#8CF6FF", "#3DA5FF", "#FF3D8A" };
    public static readonly string[] KeyDefB = { "#38D6FF", "#1F4BFF", "#B04DFF", "#3DF0FF" };
    public static readonly string[] MusDefP = { "1", "1", "0.35", "60" }, MusDefQ = { "0.8", "1", "1", "1" };
    public static readonly string[] KeyDefP = { "1", "0.18", "16", "7" }, KeyDefQ = { "1", "1.5", "2.2", "0.55" };
    /// <summary>
    /// Builds a new Opt each call, so callers can change it freely. k must be 0 to 3.
    /// </summary>
    public static Opt DefOpt(bool music, int k) => music
        ? new Opt { A = DualFx.Hex(MusDefA[k]), B = DualFx.Hex(MusDefB[k]), P = D(MusDefP[k]), Q = D(MusDefQ[k]) }
        : new Opt { A = DualFx.Hex(KeyDefA[k]), B = DualFx.Hex(KeyDefB[k]), P = D(KeyDefP[k]), Q = D(KeyDefQ[k]) };

    // ---------------------------------------------------------------- 自测脚本与输出

    /// <summary>按键自测用的合成按键时刻（秒，相对起点）。</summary>
    public static readonly double[] Script =
    { 0.1, 0.3, 0.42, 0.55, 0.66, 0.8, 0.9, 1.0, 1.1, 1.2, 1.3, 1.42, 2.6, 2.75, 4.0 };

    /// <summary>到 <paramref name="now"/> 为止已按下的脚本按键（键位按序号错开）。</summary>
    public static (double T, int Slot)[] ScriptPresses(int n, double now, double bse) =>
        Script.Select((s, j) => (T: bse + s, Slot: n > 0 ? (j * 7 + 3) % n : 0))
              .Where(p => p.T <= now)
              .ToArray();

    /// <summary>逐帧逐灯的颜色文本：音乐模式、按键模式（两种取值）、音乐模式无底光。</summary>
    public static IEnumerable<string> Dump(Geo g)
    {
        double[] fs = { 0, 0.13, 0.31, 0.52, 0.77, 1.04, 1.5, 2.26, 3.9 };
        for (int kind = 0; kind < 4; kind++)
        {
            var o = DefOpt(true, kind);
            for (int fi = 0; fi < fs.Length; fi++)
            {
                // Only the last frame uses scaled P and Q. o is rebuilt for each kind, so the
                // change does not carry over.
                if (fi == 8) { o.P *= 1.5; o.Q *= 0.7; }
                // The 1000 s offset gives Synth a full set of four past beats. t stays below
                // 100000, so the modulo leaves it unchanged.
                var t = (1000 + fs[fi]) % 100000;
                var a = Synth(t);
                yield return $"mus{kind} single " + gqt(Enumerable.Range(0, g.N).Select(i => MusSingle(kind, t, a, g, i, o)));
                yield return $"mus{kind} top " + gqt(Enumerable.Range(0, g.N).Select(i => Mus(kind, t, a, g, i, -0.25, o)));
                yield return $"mus{kind} bottom " + gqt(Enumerable.Range(0, g.N).Select(i => Mus(kind, t, a, g, i, 0.25, o, true, true)));
            }
        }

        for (int kind = 0; kind < 4; kind++)
        {
            for (int variant = 0; variant < 2; variant++)
            {
                var o = DefOpt(false, kind);
                if (variant == 1) { o.On = false; o.P *= 0.8; o.Q *= 1.3; }
                for (double f = 0; f < 5; f += 0.25)
                {
                    var now = 1000 + f;
                    var sp = variant == 1 ? 1.4 : 1.0;
                    // Frames run to 4.75 s, so the last script press at 4.0 shows from the f=4.0
                    // frame on.
                    var ps = ScriptPresses(g.N, now, 1000);
                    yield return $"key{kind}v{variant} top " + gqt(Key(kind, g, ps, now, sp, -0.25, o));
                    yield return $"key{kind}v{variant} bottom " + gqt(Key(kind, g, ps, now, sp, 0.25, o));
                    yield return $"key{kind}v{variant} single " + gqt(KeySingle(kind, g, ps, now, sp, o));
                }
            }
        }

        // Kind 2 is not repeated without glow; its code never reads Glow.
        int[] noGlowKinds = { 0, 1, 3 };
        double[] noGlowTimes = { 0, 0.31, 1.04, 2.26, 3.9 };
        foreach (var kind in noGlowKinds)
        {
            var o = DefOpt(true, kind);
            o.Glow = false;
            foreach (var ft in noGlowTimes)
            {
                var t = (1000 + ft) % 100000;
                var a = Synth(t);
                yield return $"mus{kind}ng single " + gqt(Enumerable.Range(0, g.N).Select(i => MusSingle(kind, t, a, g, i, o)));
                yield return $"mus{kind}ng top " + gqt(Enumerable.Range(0, g.N).Select(i => Mus(kind, t, a, g, i, -0.25, o)));
                yield return $"mus{kind}ng bottom " + gqt(Enumerable.Range(0, g.N).Select(i => Mus(kind, t, a, g, i, 0.25, o, true, true)));
            }
        }
    }

    /// <summary>
    /// Three byte values per lamp, all on one space-separated line.
    /// </summary>
    internal static string gqt(IEnumerable<C> cs) => string.Join(" ", cs.Select(c => $"{DualFx.Byte(c.R)} {DualFx.Byte(c.G)} {DualFx.Byte(c.B)}"));
}
