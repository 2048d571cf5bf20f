using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// 灯光运行时算法：音乐律动特效与等离子/极光；Frame 按 key 缓存模拟并以固定步长推进。
static class FggCore {
    public static readonly (string, RGB[])[] Themes = {
        ("霓虹青",new[]{Hex(0x00FFFF),Hex(0x00FF80),Hex(0x0080FF)}),
        ("霓虹紫",new[]{Hex(0x8000FF),Hex(0xFF00FF),Hex(0xFF0080)}),
        ("霓虹绿",new[]{Hex(0x00FF00),Hex(0x80FF00),Hex(0xFFFF00)}),
        ("霓虹橙",new[]{Hex(0xFF8000),Hex(0xFF4000),Hex(0xFF0000)}),
        ("霓虹蓝",new[]{Hex(0x0080FF),Hex(0x0040FF),Hex(0x8000FF)}),
        ("霓虹粉",new[]{Hex(0xFF0080),Hex(0xFF00FF),Hex(0x8000FF)}),
        ("霓虹黄",new[]{Hex(0xFFFF00),Hex(0xFF8000),Hex(0xFF0000)}),
        ("霓虹彩虹",new[]{Hex(0xFF0000),Hex(0x00FF00),Hex(0x0000FF)}),
        ("电光蓝",new[]{Hex(0x00FFFF),Hex(0xFFFFFF),Hex(0x0080FF)}),
        ("火焰红",new[]{Hex(0xFF0000),Hex(0xFF8000),Hex(0xFFFF00)}),
    };

    static RGB Hex(int v) => new RGB(((v >> 16) & 255) / 255.0, ((v >> 8) & 255) / 255.0, (v & 255) / 255.0);

    // ===== 色带插值（三色主题）=====
    public static RGB ThemeColor(RGB[] c, double u)
    {
        // Expects three colours. For example, u = 0.75 gives s = 1.5, k = 1, f = 0.5, which is
        // halfway between c[1] and c[2]. u = 1 gives c[2] exactly.
        double s = Math.Max(0, Math.Min(1, u)) * 2;
        int k = s >= 1 ? 1 : 0;
        double f = s - k;
        return Mix(c[k], c[k + 1], f);
    }

    public static readonly string[] Modes =
        { "波形跳动", "中央律动", "行音柱", "音波扩散", "万键穿心", "S线律动" };

    // ===== 自定义多色段 =====
    // 配置串规格：逗号分隔的 16 进制颜色，如 "#FF0000,#00FF00,#0000FF"；至少 2 段，否则回落到首个主题。
    public const string MultiPalette = "自定义多色";

    public static RGB[] ParseList(string s)
    {
        var l = new List<RGB>();
        foreach (var t in (s ?? "").Split(','))
        {
            string h = t.Trim(' ', '#');
            if (h.Length == 6 && h.All(Uri.IsHexDigit))
                l.Add(Hex(Convert.ToInt32(h, 16)));
        }
        // Entries that are not exactly six hex digits after trimming spaces and '#' are skipped.
        // With fewer than two valid entries the first theme is used.
        return l.Count < 2 ? Themes[0].Item2 : l.ToArray();
    }
    public static RGB ListColor(RGB[] c, double u)
    {
        int n = c.Length;
        if (n == 1) return c[0];
        double s = Math.Max(0, Math.Min(1, u)) * (n - 1);
        // k is capped at n - 2, so u = 1 yields the last colour. For example, with n = 4 and u =
        // 0.5: s = 1.5, k = 1, f = 0.5.
        int k = Math.Min(n - 2, (int)s);
        double f = s - k;
        return Mix(c[k], c[k + 1], f);
    }
    public static string ThemeHexes(RGB[] c) =>
        String.Join(",", c.Select(x => $"#{(int)Rnd(x.R * 255):X2}{(int)Rnd(x.G * 255):X2}{(int)Rnd(x.B * 255):X2}"));
    static double Len(double x, double y) => Math.Sqrt(x * x + y * y);
    static double Clamp(double x) => Math.Max(0, Math.Min(1, x));
    static RGB Mix(RGB a, RGB b, double f) => new RGB(a.R + (b.R - a.R) * f, a.G + (b.G - a.G) * f, a.B + (b.B - a.B) * f);
    static RGB Scale(RGB a, double k) => new RGB(a.R * k, a.G * k, a.B * k);
    static double Rnd(double x) => Math.Round(x, MidpointRounding.AwayFromZero);
    static RGB Hue(double h)
    {
        double x = h % 360; if (x < 0) x += 360;
        double f = x / 60; int i = (int)f; double t = f - i;
        return i switch
        {
            0 => new RGB(1, t, 0),
            1 => new RGB(1 - t, 1, 0),
            2 => new RGB(0, 1, t),
            3 => new RGB(0, 1 - t, 1),
            4 => new RGB(t, 0, 1),
            _ => new RGB(1, 0, 1 - t),
        };
    }

    // ===== 音频输入（模拟所需结构）=====
    public sealed class In
    {
        public double Level, Bass, Mid, Treble, Hit;
        public int BeatN;
        public readonly double[] Spec = new double[24];
        public double At(double u)
        {
            double s = Math.Max(0, Math.Min(1, u)) * 23;
            // Capping k at 22 keeps k + 1 inside the 24 bins when u = 1.
            int k = Math.Min(22, (int)s); double f = s - k;
            return Spec[k] + (Spec[k + 1] - Spec[k]) * f;
        }
    }

    // ===== 确定性随机：序号 → [0,1) =====
    static double Hash(int a, int b)
    {
        unchecked
        {
            // Same (a, b) always gives the same value, so per-beat or per-frame jitter repeats
            // exactly.
            int x = a * 73856093 ^ b * 19349663;
            int y = ((x ^ (int)((uint)x >> 15)) * 739982445);
            int z = ((y ^ (int)((uint)y >> 12)) * 695872825);
            // Dividing by 2^32 keeps the result in [0, 1).
            return (uint)(z ^ (int)((uint)z >> 15)) / 4294967296.0;
        }
    }

    // ===== 音频快照 → 算法 In =====
    public static In InFrom(Music m)
    {
        var input = new In
        {
            Level = m.Level,
            Bass = m.Bass,
            Treble = m.Treble,
            BeatN = m.BeatN,
            Hit = m.BeatHit,
            Mid = (m.Band(0.35) + m.Band(0.45) + m.Band(0.55) + m.Band(0.65)) / 4.0
        };
        for (int k = 0; k < 24; k++) input.Spec[k] = m.Col(k / 23.0);
        return input;
    }

    // 演示源
    public static In DemoIn(double t) => InFrom(AudioMeter.Demo(t));

    // 合成频谱 dB 向量（64 点）
    public static double[] DemoRaw(double t) => RawFromBands(AudioMeter.Demo(t).Bands);
    public static double[] RawFromBands(double[] bands, int n = 64)
    {
        var raw = new double[n];
        for (int k = 0; k < n; k++)
        {
            double u = k / (double)(n - 1);
            double f = u * 17;
            // Reads bands[i + 1] with i up to 16, so bands needs at least 18 entries.
            int i = Math.Min(16, (int)f);
            double t = f - i;
            double bd = bands[i] + (bands[i + 1] - bands[i]) * t;
            // For example, bd 0 at u 0 gives -78 dB, and bd 1 at u 1 gives -34 dB.
            raw[k] = -78 + 58 * bd - 14 * u;
        }
        return raw;
    }

    // ===== 物理布局几何 =====
    public sealed class Geo
    {
        public int N, Cols = 1, Rows = 1; public double[] X = Array.Empty<double>(), Y = Array.Empty<double>();
        public int[] Col = Array.Empty<int>(), Row = Array.Empty<int>(); public bool[] Heart = Array.Empty<bool>();
        public double Cx, Cy, W = 1, H = 1; public int CRow; public string Tag = ""; public int[] RowLo = Array.Empty<int>(), RowHi = Array.Empty<int>();
    }

    public static Geo MakeGeo((double x, double y, double phys, int vk, bool heart)[] keys, string tag)
    {
        var g = new Geo { N = keys.Length, Tag = tag };
        // With no keys, the geometry keeps N = 0 and its default sizes.
        if (keys.Length == 0) return g;
        double[] ph = keys.Select(k => k.phys).OrderBy(v => v).ToArray();
        // One unit is 1.03 times the median key size (at least 1), so X and Y are measured in
        // keys.
        double unit = Math.Max(1, ph[ph.Length / 2] * 1.03);
        double x0 = keys.Min(k => k.x), y0 = keys.Min(k => k.y);
        g.X = keys.Select(k => (k.x - x0) / unit).ToArray();
        g.Y = keys.Select(k => (k.y - y0) / unit).ToArray();
        g.Col = g.X.Select(v => (int)Rnd(v)).ToArray();
        g.Heart = keys.Select(k => k.heart).ToArray();
        int[] ix = Enumerable.Range(0, keys.Length).OrderBy(i => g.Y[i]).ToArray();
        g.Row = new int[keys.Length];
        int r = 0; double last = g.Y[ix[0]];
        // Keys sorted by Y start a new row when they sit more than 0.5 units below the first key
        // of the current row.
        foreach (int i in ix) { if (g.Y[i] - last > 0.5) { r++; last = g.Y[i]; } g.Row[i] = r; }
        // W and H are at least 1, so dividing by them is always defined.
        g.Rows = r + 1; g.Cols = g.Col.Max() + 1; g.W = Math.Max(1, g.X.Max()); g.H = Math.Max(1, g.Y.Max());
        // Every row index comes from an actual key, so each RowLo is overwritten in the loop
        // below.
        g.RowLo = Enumerable.Repeat(int.MaxValue, g.Rows).ToArray();
        g.RowHi = new int[g.Rows];
        for (int i = 0; i < g.N; i++) { g.RowLo[g.Row[i]] = Math.Min(g.RowLo[g.Row[i]], g.Col[i]); g.RowHi[g.Row[i]] = Math.Max(g.RowHi[g.Row[i]], g.Col[i]); }
        // The key with vk 11 becomes the centre when present. Otherwise the middle of the layout
        // is used.
        int cq = Array.FindIndex(keys, k => k.vk == 11);
        if (cq >= 0) { g.Cx = g.X[cq]; g.CRow = g.Row[cq]; }
        else { g.Cx = g.W / 2; g.CRow = g.Rows / 2; }
        return g;
    }

    // ===== 帧调度：按 key 缓存模拟；几何变化或时钟跳变时重建 =====
    [ThreadStatic] static Dictionary<string, Run> runs;

    public static RGB[] Frame(string key, bool live, double now, double speed, Geo geo, Func<In> input, Func<double, In> demo, Func<Geo, Sim> make)
    {
        runs ??= new Dictionary<string, Run>();
        // A cached run is thrown away when the geometry tag changes, the clock goes backwards, or
        // more than 0.5 s has passed since the last frame, so a stale simulation never has to
        // catch up a long gap.
        if (runs.TryGetValue(key, out var run) && (run.Sim.G.Tag != geo.Tag || now < run.Now || now - run.Now > 0.5)) run = null;
        if (run == null)
        {
            // Demo runs start their tick clock 1.5 s behind, so the first frame runs 360 steps
            // (1.5 / Dt) and the effect is already warmed up. Live runs start empty.
            run = new Run { Sim = make(geo), Now = now, SimT = now, TickT = live ? now : now - 1.5 };
            runs[key] = run;
        }
        // Speed is floored at 0.05. For example, 0.1 s of wall time at speed 2 adds 0.2 s of
        // simulated time, which is 48 ticks.
        run.SimT += (now - run.Now) * Math.Max(0.05, speed);
        run.Now = now;
        // Live input is read once per frame and reused for every tick of that frame. Demo input is
        // sampled at each tick's own time.
        In m = live ? input() : null;
        int steps = 0;
        // At most 450 ticks (1.875 s of simulated time) are run per frame.
        while (run.TickT + Dt <= run.SimT && steps < 450)
        {
            run.TickT += Dt; steps++;
            run.Sim.Step(live ? m : demo(run.TickT), Dt);
        }
        // When the cap is hit, the remaining backlog is dropped instead of being carried into
        // later frames.
        if (steps == 450) run.TickT = run.SimT;
        run.Sim.Paint();
        return run.Sim.Out;
    }

    // ===== 算法 =====
    sealed class Punch
    {
        double a0, a1, a2, lastT = -9; int beatN = int.MinValue;
        public double E;
        public void Step(In m, double t, double dt)
        {
            double a = 1 - Math.Exp(-dt / 0.45);
            // Raw is the largest rise of any band above its own running average.
            double raw = Math.Max(Math.Max(m.Bass - a0, m.Mid - a1), m.Treble - a2);
            a0 += (m.Bass - a0) * a; a1 += (m.Mid - a1) * a; a2 += (m.Treble - a2) * a;
            // Maps raw 0.05 to 0 and 0.27 to 1.
            double ev = Clamp((raw - 0.05) / 0.22);
            // The first step only records BeatN. After that, any change of the counter forces an
            // event of at least 0.55.
            if (beatN != int.MinValue && m.BeatN != beatN) ev = Math.Max(ev, 0.55 + 0.45 * m.Hit);
            beatN = m.BeatN;
            E *= Math.Exp(-dt / 0.16);
            // A new punch needs ev above 0.18 and more than 0.1 s since the last one. Between
            // punches E decays with a 0.16 s time constant.
            if (ev > 0.18 && t - lastT > 0.1) { E = Math.Max(E, ev); lastT = t; }
        }
    }

    // 固定模拟步长；Frame 按 speed 推进模拟时钟，不同帧率结果一致。
    public const double Dt = 1.0 / 240;

    public abstract class Sim
    {
        public readonly Geo G;
        public readonly RGB[] Out;   // 结果缓冲，Paint 填，Frame 返回
        protected double T;
        protected Sim(Geo g) { G = g; Out = new RGB[g.N]; }
        public abstract void Step(In m, double dt);
        public abstract void Paint();
    }

    sealed class Run
    {
        public Sim Sim;
        public double Now, SimT, TickT;
    }

    sealed class Rng
    {
        ulong s;
        public Rng(ulong seed) { s = seed; }
        public double Next()
        {
            s ^= s >> 12; s ^= s << 25; s ^= s >> 27;
            // The top 53 bits divided by 2^53 give a double in [0, 1).
            return ((s * 2685821657736338717UL) >> 11) / 9007199254740992.0;
        }
    }

    static readonly RGB Rose = new RGB(1.0, 0.08, 0.32);

    public sealed class MusicSim : Sim
    {                          // 波形跳动/中央律动/行音柱/音波扩散/万键穿心/S线律动
        readonly int mode; readonly RGB[] pal; readonly Punch p = new Punch();
        readonly double[] hgt;                         // per-column 动态高度（mode0）
        readonly double[] line; int head; double lineAcc, phase, nextY = .5;   // 线缓冲，mode4/5
        In m = new In();
        // 波纹池（mode3）：4 槽；新波纹出现时上一道淡出，其余清除
        readonly double[] wx = new double[4], wy = new double[4], wt = { -99, -99, -99, -99 }, wv = new double[4], wEnd = { 1e9, 1e9, 1e9, 1e9 };
        readonly RGB[] wc = new RGB[4]; int wNext; int waveBeat = int.MinValue; double lastSpawn = -9;
        readonly Rng rng = new Rng(7640891576956012809UL);
        readonly Func<(string, int)> multi;            // 自定义多色：段串 + 着色序（0 渐变 1 分段 2 按节拍随机）
        /// <summary>
        /// Starting with "\0" makes the first SyncMulti parse whatever string the config supplies.
        /// </summary>
        int mOrd; string mRaw = "\0"; RGB[] mCs = Array.Empty<RGB>();
        public MusicSim(Geo g, int mode, RGB[] theme, Func<(string, int)> multi = null) : base(g)
        {
            this.mode = mode; pal = theme; this.multi = multi;
            hgt = new double[g.Cols];
            // LY reads offsets up to cols + 1, so the buffer holds cols + 2 samples.
            line = Enumerable.Repeat(0.5, g.Cols + 2).ToArray();   // 渲染最多读 cols+1
        }
        double U(int c) => G.Cols > 1 ? c / (double)(G.Cols - 1) : 0.5;
        /// <summary>
        /// Interpolates between buffer entry j and the next-newer one. For j = 0 it blends toward
        /// nextY, the value the next pushed sample will take.
        /// </summary>
        double LY(int j, double f) => line[(head + j) % line.Length] + ((j == 0 ? nextY : line[(head + j - 1) % line.Length]) - line[(head + j) % line.Length]) * f;
        void SyncMulti()
        {
            if (multi == null) return;
            var raw = multi();
            mOrd = raw.Item2;
            if (raw.Item1 != mRaw) { mRaw = raw.Item1; mCs = ParseList(raw.Item1); }
        }
        RGB Pc(double u)                                          // 多段时按配置序取色
        {
            if (multi == null) return ThemeColor(pal, u);
            var cs = mCs; int n = cs.Length;
            double x = Math.Max(0, Math.Min(1, u));
            switch (mOrd)
            {
                // At x = 1 the index would be n, so it is capped to the last colour.
                case 1: return cs[Math.Min(n - 1, (int)(x * n))];
                case 2:
                    // The colour is stable per column within one beat and reshuffles when BeatN
                    // changes.
                    int k = (int)Rnd(x * Math.Max(1, G.Cols - 1));
                    return cs[Math.Min(n - 1, (int)(Hash(k, m.BeatN) * n))];
                default: return ListColor(cs, u);
            }
        }

        public override void Step(In m, double dt)
        {
            T += dt; this.m = m;
            p.Step(m, T, dt);
            switch (mode)
            {
                case 0:
                    for (int c = 0; c < G.Cols; c++)
                    {
                        double u = U(c);
                        double comp = u < 0.5 ? m.Bass + (m.Mid - m.Bass) * u * 2 : m.Mid + (m.Treble - m.Mid) * (u - 0.5) * 2;
                        double target = Clamp((0.35 * m.At(u) + 0.65 * comp) * (0.5 + 1.0 * u + 2.0 * u * u) + 0.3 * p.E);
                        // Bars rise with a 0.04 s time constant and fall with 0.12 s.
                        hgt[c] += (target - hgt[c]) * (1 - Math.Exp(-dt / (target > hgt[c] ? 0.04 : 0.12)));
                    }
                    break;
                case 3: StepWaves(); break;
                case 4:
                case 5:   // S 型折线：上下交替 + 弧形正弦扰动；cols+1 缓冲支撑末列
                    phase += dt * (2 * Math.PI) * (0.9 + 2.2 * m.Level + 2.5 * p.E);
                    double dev = 0.18 + 0.32 * Clamp(m.Level * 1.2 + p.E * 0.6);
                    lineAcc += dt;
                    // A sample is pushed every 1/30 s. Head moves backwards, so older samples sit
                    // at higher offsets and scroll toward higher columns.
                    while (lineAcc >= 1.0 / 30) { lineAcc -= 1.0 / 30; head = (head + line.Length - 1) % line.Length; line[head] = Clamp(0.5 + dev * Math.Sin(phase) + 0.10 * Math.Sin(phase * 2.7 + 1)); }
                    nextY = Clamp(0.5 + dev * Math.Sin(phase) + 0.10 * Math.Sin(phase * 2.7 + 1));
                    break;
            }
        }

        void StepWaves()
        {
            bool beat = waveBeat != int.MinValue && m.BeatN != waveBeat;
            waveBeat = m.BeatN;
            // A wave spawns on a beat-counter change, or at least every 0.6 s while Level exceeds
            // 0.04.
            if (!beat && !(T - lastSpawn > 0.6 && m.Level > 0.04)) return;
            // (wNext + 3) % 4 is the slot spawned last. It gets an end time so it fades over 0.25
            // s, and the other slots are cleared at once.
            int oldest = (wNext + 3) % 4;
            for (int k = 0; k < 4; k++) if (k != oldest) wt[k] = -99;
            wEnd[oldest] = T;
            SyncMulti();
            // X picks one of three equal thirds of the width, then a random offset inside it.
            // Math.Min keeps the third index within 0..2.
            double x = (Math.Min(2, (int)(rng.Next() * 3)) + rng.Next()) / 3 * G.W, y = rng.Next() * G.H;
            wx[wNext] = x; wy[wNext] = y; wt[wNext] = T; wEnd[wNext] = 1e9;
            wv[wNext] = 30 * (0.8 + 0.6 * m.Level); wc[wNext] = Pc(x / G.W);
            wNext = (wNext + 1) % 4; lastSpawn = T;
        }

        public override void Paint()
        {
            SyncMulti();
            switch (mode)
            {
                case 0:
                    double rows = G.Rows;
                    for (int k = 0; k < G.N; k++)
                    {
                        int c = G.Col[k];
                        double hh = hgt[Math.Min(c, G.Cols - 1)] * rows;
                        double bh = G.Rows - 1 - G.Row[k];
                        // Rows below the bar top are fully lit, and the partial row fades with
                        // power 1.5. For example, hh 2.5 over bh 2 gives 0.5^1.5 ≈ 0.35.
                        double b = hh >= bh + 1 ? 1 : (hh > bh ? Math.Pow(hh - bh, 1.5) : 0);
                        RGB base1 = Pc(U(c));
                        Out[k] = new RGB(Math.Min(1, base1.R * 2) * b, Math.Min(1, base1.G * 2) * b, Math.Min(1, base1.B * 2) * b);
                    }
                    break;
                case 1:
                {
                    // The pulse radius runs from 0.8 to 7.8 as E goes from 0 to 1.
                    double R = 0.8 + 7 * p.E;
                    for (int k = 0; k < G.N; k++)
                    {
                        double d = Len(G.X[k] - G.Cx, G.Row[k] - G.CRow);
                        double b = d < R ? 1 - (d / R) * (d / R) : 0;
                        Out[k] = Scale(Pc(U(G.Col[k])), b);
                    }
                    break;
                }
                case 2:
                {
                    for (int k = 0; k < G.N; k++)
                    {
                        int lo = G.RowLo[G.Row[k]], hi = G.RowHi[G.Row[k]];
                        // The band spreads from each row end by up to 42% of the row's width each.
                        double half = 0.5 + p.E * 0.42 * (hi - lo);
                        double edge = Math.Min(G.Col[k] - lo, hi - G.Col[k]);
                        double b = edge < half ? 1 - Math.Pow(edge / half, 1.2) : 0;
                        Out[k] = Scale(Pc(hi > lo ? (G.Col[k] - lo) / (double)(hi - lo) : 0.5), b);
                    }
                    break;
                }
                case 3: PaintWaves(); break;
                default:
                {                                                        // mode4/5 共享：同行渐变带
                    double rowTop = Math.Max(1, G.Rows - 1);
                    // Fraction of the way to the next push, used to scroll the line smoothly
                    // between samples.
                    double f = Clamp(lineAcc * 30);
                    for (int k = 0; k < G.N; k++)
                    {
                        int c = G.Col[k];
                        double fy = G.Rows > 1 ? G.Row[k] / rowTop : 0.5;
                        double ya = LY(c, f), yb = LY(c + 1, f);
                        double lo = Math.Min(ya, yb), hi = Math.Max(ya, yb);
                        double dist = (fy < lo ? lo - fy : fy > hi ? fy - hi : 0) * rowTop;
                        double b = dist < 0.35 ? 1 : Clamp(1 - (dist - 0.35) * 3);
                        RGB baseC = Pc(U(c));
                        Out[k] = mode == 4 && G.Heart[k] ? Mix(Rose, baseC, 0.35 * b) : Scale(baseC, b);
                    }
                    break;
                }
            }
        }

        void PaintWaves()
        {
            int slots = 4;
            for (int key = 0; key < G.N; key++)
            {
                Out[key] = new RGB(0, 0, 0);
                for (int k = 0; k < slots; k++)
                {
                    // Slots are visited newest first, and the first wave whose front covers the
                    // key sets its colour.
                    int slot = (wNext + slots - 1 - k) % slots;
                    double age = T - wt[slot];
                    if (age < 0 || age > 1.8) continue;
                    double r = wv[slot] * age;
                    double d = Len(G.X[key] - wx[slot], G.Y[key] - wy[slot]);
                    if (d > r) continue;
                    double phase = 0.5 + 0.5 * Math.Cos(2 * Math.PI * (r - d) / 2.4);
                    double fb = Clamp((r - d) / 0.6);
                    double fade = (1 - Math.Pow(age / 1.8, 4)) * Clamp(1 - (T - wEnd[slot]) / 0.25);
                    double b = Math.Min(1, 1.6 * fb * fade * (0.8 + 0.2 * phase));
                    RGB hue = Mix(wc[slot], Pc(G.X[key] / G.W), 0.25 * (1 - phase) * (1 - phase));
                    Out[key] = Scale(hue, b);
                    break;
                }
            }
        }
    }

    // 等离子：中心脉动核 + 放射射线（低音驱动核大小，频谱驱动射线长度）
    public sealed class PlasmaSim : Sim
    {
        double bassS, lvlS; const int R = 14; readonly double[] ray = new double[R];
        public PlasmaSim(Geo g) : base(g) { }
        public override void Step(In m, double dt)
        {
            T += dt;
            double a = 1 - Math.Exp(-dt / 0.12); bassS += (m.Bass - bassS) * a; lvlS += (m.Level - lvlS) * a;
            for (int k = 0; k < R; k++)
            {
                double t = m.At(k / (double)(R - 1)) * Math.Min(1, 0.4 + m.Level);
                ray[k] += (t - ray[k]) * (1 - Math.Exp(-dt / 0.08));
            }
        }
        public override void Paint()
        {
            double cx = G.W / 2, cy = G.H / 2;
            double rx = 3.8 + 0.8 * bassS, ry = 2.8 + 0.5 * bassS;
            double hue = 285 + 19 * T;
            RGB CORE = Hue(hue), RAY = Hue(hue + 25);
            int frame = (int)(T * 12);
            for (int k = 0; k < G.N; k++)
            {
                double x = G.X[k] - cx, y = G.Y[k] - cy;
                double r = Len(x / rx, y / ry), ang = Math.Atan2(y, x);
                if (r < 1)
                {
                    double heat = 0.5 + 0.5 * Math.Sin(5 * ang + T * 1.7) * Math.Sin(7.3 * r - 3.1 * T);
                    // Over r 0.85 to 1 the core edge dims from full to 0.4.
                    double b = (0.2 + 0.8 * Clamp((heat - 0.25) / 0.3)) * (r > 0.85 ? (1 - r) / 0.15 * 0.6 + 0.4 : 1);
                    Out[k] = Scale(Mix(CORE, new RGB(1, 1, 1), 0.1 + 0.6 * heat * heat), b);
                }
                else
                {
                    double u = ang / (2 * Math.PI) * R - T * 0.35;
                    // wu is wrapped into [0, R). Rounding can reach R, and % R maps that to ray 0.
                    double wu = u - Math.Floor(u / R) * R; int i = (int)Rnd(wu) % R;
                    double beam = Math.Abs(wu - Rnd(wu)) * 2 * Math.PI / R * Len(x, y);
                    double v = ray[i]; double len = 0.5 + 3.5 * v;
                    double dist = Len(x, y) - Math.Min(rx, ry);
                    double jit = (Hash(i, frame) - 0.5) * 0.6 * v;
                    double align = Clamp(1 - Math.Abs(beam - jit) / 0.55);
                    double b = dist < len ? 0.6 * v * align * (1 - (dist / Math.Max(0.01, len)) * 0.5) : 0;
                    Out[k] = Scale(Mix(RAY, new RGB(0.6, 0.6, 0.6), 0.4), b);
                }
            }
        }
    }

    // 极光：按时间呼吸的彩色光带（不读音频）
    public sealed class AuroraSim : Sim
    {
        static readonly (RGB col, double a0, double spd, double ph)[] BAND =
        {
            (new RGB(0.0, 1.0, 0.75), 0.08, 0.55, 0.0), (new RGB(0.55, 0.0, 1.0), 0.30, 0.72, 1.9),
            (new RGB(1.0, 0.0, 0.6), 0.50, 0.63, 3.7),  (new RGB(0.0, 0.60, 1.0), 0.70, 0.81, 5.2),
            (new RGB(1.0, 0.76, 0.0), 0.92, 0.50, 2.6),
        };
        public AuroraSim(Geo g) : base(g) { }
        public override void Step(In m, double dt) => T += dt;
        public override void Paint()
        {
            double breath = 0.5 + 0.5 * Math.Sin(T * 0.8), pulse = 0.5 + 0.5 * Math.Sin(T * 2.1 + 1.3);
            double bright = 0.55 + 0.45 * breath;
            double thick = 0.07 * (1 + 0.4 * pulse);
            for (int k = 0; k < G.N; k++)
            {
                double u = G.X[k] / G.W;
                // The outer 12% on each side fades down to 0.4 at the edges.
                double edge = u < 0.12 ? 0.4 + 0.6 * (u / 0.12) : u > 0.88 ? 0.4 + 0.6 * ((1 - u) / 0.12) : 1.0;
                double nr = 0, ng = 0, nb = 0;
                foreach (var b in BAND)
                {
                    double center = b.a0 * G.H + 0.6 * Math.Sin(u * 4 * Math.PI + T * b.spd + b.ph) + 0.25 * Math.Sin(u * 9 + T * b.spd * 1.7);
                    double d = Math.Abs(G.Y[k] - center);
                    // Inside the band thickness the weight is full. Outside, a 0.25 glow decays
                    // exponentially.
                    double w = d < thick ? 1.0 : 0.25 * Math.Exp(-(d - thick) * 1.4);
                    nr = Math.Max(nr, b.col.R * w); ng = Math.Max(ng, b.col.G * w); nb = Math.Max(nb, b.col.B * w);
                }
                Out[k] = Scale(new RGB(nr, ng, nb), bright * edge);
            }
        }
    }
}
