/*
 * Computes per-key colours for a looping keyboard light sequence about 16.83 s long. Keys light
 * black to white around concentric rings, selected keys fill violet in four timed letter groups,
 * then two heartbeat passes sweep red and violet from one side, and everything fades white to
 * black. Build turns a key layout into a Plan of per-key times and heartbeat kinds, using Pic to
 * map a fixed reference table of key codes and positions onto the real layout. PlanOf caches one
 * plan per key array and flip combination. Render wraps the clock, fetches the plan and fills the
 * output buffer.
 */
using System.Runtime.CompilerServices;

namespace DeviceBattery;

/// <summary>开机秀「LOVE 开机秀」：时间环、LOVE 紫充、心跳红线，末尾白→黑。</summary>
internal static class LoveShow
{
    public const string Name = "LOVE 开机秀";

    public const double LOOP = 16.83;          // 序列长（秒）
    /// <summary>
    /// ROW_T0 + RING_DUR = 2.23 s is where the outer ring ends and the inner rings begin; ROW_T1 =
    /// 3.77 s is where the last inner key lights.
    /// </summary>
    public const double ROW_T0 = 0.10;
    public const double RING_DUR = 2.13;
    public const double ROW_T1 = 3.77;
    public const double KEY_FADE = 0.10;
    private const double LOVE_T0 = 4.93;
    private const double LOVE_FADE0 = 7.87;
    private const double LOVE_FADE1 = 8.60;
    /// <summary>
    /// Pass j of a key starts at ECG_T0 + j·ECG_PERIOD + Dt. For example, a key with Dt = 2 in pass
    /// 1 starts at 14.647 s and would end at 16.597 s. The off fade from 16.43 s takes over first,
    /// because Color returns early.
    /// </summary>
    private const double ECG_T0 = 8.98;
    private const double ECG_PERIOD = 3.667;
    private const double ECG_SWEEP = 2.0;
    private const double ECG_HOLD = 1.83;      // 亮满的秒数后才开始淡出
    private const double ECG_FADE = 0.12;
    private const int ECG_PASSES = 2;
    private const double OFF0 = 16.43;
    private const double OFF1 = 16.67;
    /// <summary>
    /// Reference board width in the table's units. By default Pic maps a table position to layout x
    /// by scaling with W / MAD_W.
    /// </summary>
    public const double MAD_W = 15.937;

    // 键码 → (文字水平中心, 行)。
    public static Dictionary<int, (double Cy, int Row)> Pos()
    {
        // Built once from PosFlat and reused afterwards. A code repeated in the table keeps its
        // last entry.
        if (pos != null) return pos;
        var d = new Dictionary<int, (double Cy, int Row)>();
        // The i + 2 < Length guard ignores a trailing incomplete triple.
        for (var i = 0; i + 2 < PosFlat.Length; i += 3) d[(int)PosFlat[i]] = (PosFlat[i + 1], (int)PosFlat[i + 2]);
        return pos = d;
    }
    private static Dictionary<int, (double Cy, int Row)>? pos;

    /// <summary>
    /// Triples of (code, horizontal centre, row), with rows 0..4 counted from the top of the
    /// five-row picture block.
    /// </summary>
    private static readonly double[] PosFlat = new double[] {
        41, 0.49, 0, 30, 1.49, 0, 31, 2.49, 0, 32, 3.49, 0, 33, 4.49, 0, 34, 5.49, 0,
        35, 6.49, 0, 36, 7.49, 0, 37, 8.49, 0, 38, 9.49, 0, 39, 10.49, 0, 45, 11.49, 0,
        46, 12.49, 0, 42, 13.9585, 0, 73, 15.4470, 0, 43, .7245, 1, 20, 1.968, 1, 26, 2.968, 1,
        8, 3.968, 1, 21, 4.968, 1, 23, 5.968, 1, 28, 6.968, 1, 24, 7.969, 1, 12, 8.969, 1,
        18, 9.969, 1, 19, 10.969, 1, 47, 11.969, 1, 48, 12.969, 1, 49, 14.2035, 1, 76, 15.4470, 1, 57, .852, 2,
        4, 2.229, 2, 22, 3.229, 2, 7, 4.229, 2, 9, 5.229, 2, 10, 6.229, 2, 11, 7.229, 2,
        13, 8.229, 2, 14, 9.229, 2, 15, 10.229, 2, 51, 11.229, 2, 52, 12.229, 2, 40, 13.8265, 2, 75, 15.4470, 2, 225, 1.0865, 3,
        29, 2.707, 3, 27, 3.707, 3, 6, 4.707, 3, 25, 5.708, 3, 5, 6.708, 3, 17, 7.708, 3,
        16, 8.708, 3, 54, 9.708, 3, 55, 10.708, 3, 56, 11.708, 3, 229, 13.07, 3, 82, 14.447, 3, 78, 15.447, 3, 224, .618, 4,
        227, 1.879, 4, 226, 3.14, 4, 44, 6.8085, 4, 230, 10.447, 4, 255, 11.447, 4, 228, 12.447, 4, 80, 13.447, 4, 81, 14.447, 4, 79, 15.447, 4,
    };
    // LOVE 上色：(键码, 字母序, 相对 LOVE_T0 的时刻)
    private static readonly double[] LoveFlat = new double[] {
        41, 0, 0, 43, 0, .0388, 57, 0, .1094,
        225, 0, .18, 224, 0, .2505, 227, 0, .3358,
        226, 0, .4251,
        33, 1, .5715, 32, 1, .6072, 26, 1, .6846, 22, 1, .7613, 27, 1, .8376, 6, 1, .9148, 25, 1, .9862, 10, 1, 1.0604, 23, 1, 1.1373, 34, 1, 1.2140,
        36, 2, 1.3522, 24, 2, 1.3938, 13, 2, 1.4705, 16, 2, 1.5468, 14, 2, 1.6267, 18, 2, 1.7135, 39, 2, 1.7966,
        46, 3, 1.9348, 42, 3, 1.9741, 47, 3, 2.0836, 51, 3, 2.1667, 55, 3, 2.2535, 230, 3, 2.3307, 52, 3, 2.4043, 40, 3, 2.4778,
        255, 3, 2.5450, 228, 3, 2.6162, 80, 3, 2.6874,
    };
    /// <summary>
    /// RedCodes give heartbeat kind 1 (red). HeartCodes give kind 2 (violet) and win on shared
    /// keys, because Build assigns them after the red keys and without a check.
    /// </summary>
    public static readonly int[] RedCodes = { 57, 4, 29, 226, 27, 7, 21, 34, 23, 10, 11, 40, 75 };
    public static readonly int[] HeartCodes = { 37, 38, 45, 46, 24, 12, 18, 19, 47, 48, 13, 14, 15, 51, 52, 16, 54, 55, 56, 230 };
    private static readonly RGB WHITE = new(1, 1, 1), VIOLET = new(100 / 255.0, 0.0, 1.0), RED = new(1, 0, 0), BLACK = new(0, 0, 0);

    /// <summary>某字母（字母序 li）在 LOVE 上色里用到的键码。</summary>
    public static List<int> LetterCodes(int li)
    {
        var list = new List<int>();
        for (var i = 0; i + 2 < LoveFlat.Length; i += 3) if ((int)LoveFlat[i + 1] == li) list.Add((int)LoveFlat[i]);
        return list;
    }

    /// <summary>键码为 0 的 "Space" 键按 44 处理。</summary>
    public static int KeyCode(int c, string name) => c == 0 && name == "Space" ? 44 : c;

    // 行判据：按 cy 升序扫描，离当前行均值 >0.5 成新行。
    public static int[] RowsOf(double[] cys, out int R)
    {
        var idx = new int[cys.Length]; for (var i = 0; i < idx.Length; i++) idx[i] = i;
        // Indices are sorted by cy, with the index as tie-break, so keys at equal heights keep
        // their source order.
        Array.Sort(idx, (a, b) => cys[a] < cys[b] ? -1 : cys[a] > cys[b] ? 1 : a.CompareTo(b));
        var row = new int[cys.Length]; double sum = 0, cnt = 0; R = 0;
        foreach (var j in idx)
        {
            // A key starts a new row when its cy exceeds the running mean of the current row by
            // more than 0.5. For example, cys 0.5, 0.55 and 1.5 give mean 0.525, then 1.5 − 0.525
            // = 0.975, so 1.5 goes to row 1. The R == 0 test avoids dividing by a zero count.
            // Empty input yields R = 0.
            if (R == 0 || cys[j] - sum / cnt > 0.5) { R++; sum = cys[j]; cnt = 1; }
            else { sum += cys[j]; cnt++; }
            row[j] = R - 1;
        }
        return row;
    }

    /// <summary>每键的环深度（距上下行与左右边的最小距离）。</summary>
    public static int[] RingDepths(IReadOnlyList<Key> K)
    {
        var N = K.Count; var depth = new int[N];
        if (N == 0) return depth;
        // Height is capped at 1, so a tall key's centre falls in its top row. For example, Y = 1
        // and H = 2 gives cy = 1.5, the same as a normal key at Y = 1.
        var cy = new double[N]; for (var i = 0; i < N; i++) cy[i] = K[i].Y + Math.Min(K[i].H, 1.0) / 2;
        var row = RowsOf(cy, out var R);
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
        foreach (var k in K) { minX = Math.Min(minX, k.X); maxX = Math.Max(maxX, k.X + k.W); }
        // Depth is the smallest distance in rows to the top or bottom and in key units to the left
        // or right edge. Floor(x + 0.25) counts a gap of 0.75 or more as one unit, so a key at X =
        // 1.8 with minX = 0 gets floor(2.05) = 2.
        for (var i = 0; i < N; i++)
            depth[i] = Math.Max(0, Math.Min(Math.Min(row[i], R - 1 - row[i]),
                Math.Min((int)Math.Floor(Math.Max(0, K[i].X - minX) + 0.25), (int)Math.Floor(Math.Max(0, maxX - K[i].X - K[i].W) + 0.25))));
        return depth;
    }

    /// <summary>时间环：外环 t0→tRing、内环 tRing→t1 沿环绕行点亮；无内环则外环到 t1。</summary>
    public static double[] RingOn(IReadOnlyList<Key> K, bool flipH, bool flipV, double t0, double tRing, double t1)
    {
        var N = K.Count; var ons = new double[N]; for (var i = 0; i < N; i++) ons[i] = t0;
        if (N == 0) return ons;
        var cyA = new double[N]; for (var i = 0; i < N; i++) cyA[i] = K[i].Y + Math.Min(K[i].H, 1.0) / 2;
        var row = RowsOf(cyA, out var R);
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity;
        foreach (var k in K) { minX = Math.Min(minX, k.X); maxX = Math.Max(maxX, k.X + k.W); }
        var x0 = new double[N]; var x1 = new double[N]; var cx = new double[N]; var cy = new double[N];
        var depth = new int[N]; var side = new int[N]; var par = new double[N];
        for (var i = 0; i < N; i++)
        {
            // Flipping mirrors the row index and the x span, so the walk around the ring starts
            // from another corner.
            if (flipV) row[i] = R - 1 - row[i];
            x0[i] = flipH ? minX + maxX - (K[i].X + K[i].W) : K[i].X;
            x1[i] = flipH ? minX + maxX - K[i].X : K[i].X + K[i].W;
            cx[i] = (x0[i] + x1[i]) / 2; cy[i] = flipV ? -cyA[i] : cyA[i];
            var dR = row[i]; var dB = R - 1 - row[i];
            var dL = (int)Math.Floor(Math.Max(0, x0[i] - minX) + 0.25);
            var dRgt = (int)Math.Floor(Math.Max(0, maxX - x1[i]) + 0.25);
            var d = Math.Max(0, Math.Min(Math.Min(dR, dB), Math.Min(dL, dRgt)));
            depth[i] = d;
            // Sides are chosen in priority order top, right, bottom, left. Par grows along each
            // side so the sort walks top left to right, the right side downward, the bottom right
            // to left and the left side upward.
            if (dR == d) { side[i] = 0; par[i] = cx[i]; }
            else if (dRgt == d) { side[i] = 1; par[i] = cy[i]; }
            else if (dB == d) { side[i] = 2; par[i] = -cx[i]; }
            else { side[i] = 3; par[i] = -cy[i]; }
        }
        // 环的绕行：按深度、边、边上位置排序，累计中心间距离。
        var idx = new int[N]; for (var i = 0; i < N; i++) idx[i] = i;
        // All keys of depth 1 or more share the inner path, ordered by depth first, so deeper
        // rings follow after shallower ones.
        Array.Sort(idx, (a, b) => depth[a] != depth[b] ? depth[a].CompareTo(depth[b]) : side[a] != side[b] ? side[a].CompareTo(side[b]) : par[a] != par[b] ? par[a].CompareTo(par[b]) : a.CompareTo(b));
        var seg = new double[2]; var cum = new double[N]; var total = new double[2]; var anyInner = false;
        for (var p = 0; p < N; p++)
        {
            var i = idx[p]; var r = depth[i] == 0 ? 0 : 1;
            // Centre-to-centre distance builds up along the sorted order, separately for the outer
            // ring (r = 0) and the inner rings (r = 1).
            if (p > 0) { var q = idx[p - 1]; seg[r] += Math.Sqrt((cx[q] - cx[i]) * (cx[q] - cx[i]) + (cy[q] - cy[i]) * (cy[q] - cy[i])); }
            cum[i] = seg[r]; total[r] = seg[r]; if (r == 1) anyInner = true;
        }
        var outMid = anyInner ? tRing : t1; // 全外无内则整环到 t1
        for (var i = 0; i < N; i++)
            ons[i] = depth[i] == 0
                ? t0 + (outMid - t0) * (total[0] > 0 ? cum[i] / total[0] : 0)
                : outMid + (t1 - outMid) * (total[1] > 0 ? cum[i] / total[1] : 0);
        return ons;
    }

    /// <summary>建每键的时间环点亮时刻、LOVE 上色时刻与 ECG 时序。</summary>
    public static Plan Build(IReadOnlyList<Key> K, bool flipH = false, bool flipV = false)
    {
        var N = K.Count;
        // Love = -1 marks a key that never turns violet; Ecg = 0 marks no heartbeat.
        var plan = new Plan { N = N, On = new double[N], Love = new double[N].Select(_ => -1.0).ToArray(), Dt = new double[N], Ecg = new int[N] };
        if (N == 0) return plan;
        plan.On = RingOn(K, flipH, flipV, ROW_T0, ROW_T0 + RING_DUR, ROW_T1);
        var pic = new Pic(K);
        plan.Rows = pic.R; var cxw = pic.Cx; var flip = flipH;
        double minX = pic.MinX, maxX = pic.MaxX, w = pic.W;
        // Heartbeat delay runs from 0 to 2 s in proportion to horizontal position, measured from
        // the right edge when flipH is set. A key centred on the board gets 1.0. flipV does not
        // affect it.
        double Ddz(int k) => 2.0 * (flip ? maxX - cxw[k] : cxw[k] - minX) / w;
        // LOVE 紫充：每键取最早的上色时刻。
        for (var i = 0; i + 2 < LoveFlat.Length; i += 3) { var t = LOVE_T0 + LoveFlat[i + 2]; foreach (var k in pic.Target((int)LoveFlat[i])) if (plan.Love[k] < 0 || t < plan.Love[k]) plan.Love[k] = t; }
        // 心跳：红线键为 1，心形键为 2，延时按水平位置。
        foreach (var c in RedCodes) foreach (var k in pic.Target(c)) if (plan.Ecg[k] == 0) { plan.Ecg[k] = 1; plan.Dt[k] = Ddz(k); }
        // Heart keys overwrite red assignments, while the red loop above only claims keys that are
        // still unassigned.
        foreach (var c in HeartCodes) foreach (var k in pic.Target(c)) { plan.Ecg[k] = 2; plan.Dt[k] = Ddz(k); }
        // 基线上红线两侧之外的键续上红线。
        var baseline = pic.Baseline();
        double xMin = double.PositiveInfinity, xMax = double.NegativeInfinity;
        // The horizontal span of red keys on the baseline stays inverted (+∞ to −∞) when none lies
        // on it, so the xMax >= xMin test then skips the extension.
        foreach (var k in baseline) if (plan.Ecg[k] == 1) { xMin = Math.Min(xMin, cxw[k]); xMax = Math.Max(xMax, cxw[k]); }
        if (xMax >= xMin) foreach (var k in baseline) if (plan.Ecg[k] == 0) if (cxw[k] > xMax || cxw[k] < xMin) { plan.Ecg[k] = 1; plan.Dt[k] = Ddz(k); }
        // Sub records which layout key each code was matched to by position, or the replacement
        // for code 41.
        plan.Sub = pic.Sub;
        return plan;
    }

    /// <summary>t0 时刻第 i 键的颜色：时间环黑→白；LOVE 紫充再回白；ECG 两趟；末尾白→黑。</summary>
    public static RGB Color(double t0, Plan p, int i)
    {
        var t = Wrap(t0);
        // The final fade overrides every other effect.
        if (t >= OFF0) return Mix(WHITE, BLACK, Cl((t - OFF0) / (OFF1 - OFF0)));
        // Before On the ratio is negative and clamps to 0, so the key stays black; it reaches
        // white KEY_FADE later.
        var c = Mix(BLACK, WHITE, Cl((t - p.On[i]) / KEY_FADE));
        var lt = p.Love[i];
        // The key tints to violet over 0.1 s, then blends back to white between 7.87 and 8.60 s.
        // After LOVE_FADE1 the base colour is left white.
        if (lt >= 0 && t >= lt && t < LOVE_FADE1) c = Mix(Mix(c, VIOLET, Cl((t - lt) / KEY_FADE)), WHITE, Cl((t - LOVE_FADE0) / (LOVE_FADE1 - LOVE_FADE0)));
        if (p.Ecg[i] != 0)
        {
            int col = p.Ecg[i] == 1 ? 0 : 1, n = ECG_PASSES;
            // The envelope rises over 0.1 s, holds until dt = 1.83 and falls to 0 by 1.95. Each
            // pass mixes over the colour left by the previous one.
            for (var j = 0; j < n; j++) { var dt = t - (ECG_T0 + j * ECG_PERIOD + p.Dt[i]); if (dt >= 0 && dt < ECG_HOLD + ECG_FADE) c = Mix(c, col == 0 ? RED : VIOLET, Cl(dt / KEY_FADE) * (1 - Cl((dt - ECG_HOLD) / ECG_FADE))); }
        }
        return c;
    }

    // ───────── 缓存：按 Key[] 身份；签名不符则重建
    private static readonly ConditionalWeakTable<Key[], Cached> cache = new();

    private static double Sig(Key[] K)
    {
        double s = K.Length;
        // A rolling sum over length, code, position and size, so in-place edits to the array
        // change the value.
        foreach (var k in K) s = s * 1.000001 + k.Code * 0.37 + k.X * 1.3 + k.Y * 2.1 + k.W * 0.7 + k.H * 0.9;
        return s;
    }
    public static Plan PlanOf(Key[] K, bool flipH = false, bool flipV = false, ISet<int> drop = null)
    {
        var s = Sig(K) + (drop != null ? drop.Sum() * .013 : 0);
        // The cache is keyed by array identity. The signature catches in-place edits and drop-set
        // changes; on a mismatch all four flip variants are dropped.
        if (!cache.TryGetValue(K, out var c) || c.Sig != s) { c = new Cached { Sig = s }; cache.AddOrUpdate(K, c); }
        // Two bits select one of four cached plans, one per flip combination.
        var par = (flipH ? 1 : 0) | (flipV ? 2 : 0);
        // The lock on the entry lets ??= build each variant only once while threads share the
        // entry.
        lock (c) return c.P[par] ??= Drop(Build(K, flipH, flipV), K, drop);
    }
    /// <summary>键盘上不属心形的键（drop）不跳心形那一路心电。</summary>
    static Plan Drop(Plan p, Key[] K, ISet<int> drop)
    {
        // Only heart-kind (2) keys whose code is in drop are cleared. The cached plan keeps this
        // change.
        if (drop != null) for (var i = 0; i < Math.Min(K.Length, p.N); i++) if (drop.Contains(K[i].Code) && p.Ecg[i] == 2)
                p.Ecg[i] = 0;
        return p;
    }
    public static void Render(double now, double sp, Key[] K, bool flipH, bool flipV, bool reverse, RGB[] o, ISet<int> drop = null)
    {
        // Reducing now modulo 100000 before scaling limits precision loss. Reverse negates time,
        // and Wrap folds the result back, so -1 becomes 15.83.
        var t = Wrap(now % 100000.0 * sp * (reverse ? -1 : 1));
        var plan = PlanOf(K, flipH, flipV, drop);
        var N = Math.Min(Math.Min(K.Length, plan.N), o.Length);
        for (var i = 0; i < N; i++)
        {
            var c = Color(t, plan, i);
            // Non-finite channels become 0 and others clamp to [0, 1].
            o[i] = new RGB(double.IsFinite(c.R) ? Cl(c.R) : 0, double.IsFinite(c.G) ? Cl(c.G) : 0, double.IsFinite(c.B) ? Cl(c.B) : 0);
        }
        // Output slots beyond the planned keys are filled black.
        for (var i = N; i < o.Length; i++) o[i] = BLACK;
    }

    public readonly record struct Key(int Code, string Name, double X, double Y, double W, double H);

    public sealed class Pic
    {
        public readonly IReadOnlyList<Key> K;
        public readonly int N;
        public int[] Code, Row;
        public double[] Cx;
        public int R, R0;
        public List<int>[] Rows;
        public double A = 1, B;
        public double MinX = double.PositiveInfinity, MaxX = double.NegativeInfinity, W = 1;
        public Dictionary<int, List<int>> Direct = new();    // 直现键码 → 本图命中的键（源序）
        private readonly List<int> order = new();             // 直现键码的首现序
        private readonly Dictionary<int, List<int>> memo = new();
        public Dictionary<int, int> Sub = new();

        public Pic(IReadOnlyList<Key> K)
        {
            this.K = K; N = K.Count;
            var pos = Pos();
            Code = new int[N]; Cx = new double[N];
            var cyA = new double[N];
            // Cx is the key's horizontal centre; cyA uses the same capped-height rule as RowsOf.
            for (var i = 0; i < N; i++) { Code[i] = KeyCode(K[i].Code, K[i].Name); Cx[i] = K[i].X + K[i].W / 2; cyA[i] = K[i].Y + Math.Min(K[i].H, 1f) / 2; }
            // 没有 89..99 键码时，键码 88 按 40 处理
            var hasKeyby = false; for (var i = 0; i < N; i++) { if (Code[i] >= 89 && Code[i] <= 99) { hasKeyby = true; break; } }
            if (!hasKeyby) for (var i = 0; i < N; i++) if (Code[i] == 88) Code[i] = 40;
            Row = RowsOf(cyA, out R);
            Rows = new List<int>[R]; for (var r = 0; r < R; r++) Rows[r] = new List<int>();
            for (var i = 0; i < N; i++) Rows[Row[i]].Add(i);
            foreach (var l in Rows) l.Sort((a, b) => Cx[a] < Cx[b] ? -1 : Cx[a] > Cx[b] ? 1 : a.CompareTo(b)); // 同 x 按源序
            foreach (var k in K) { MinX = Math.Min(MinX, k.X); MaxX = Math.Max(MaxX, k.X + k.W); }
            if (N == 0) { MinX = 0; MaxX = 1; }
            W = Math.Max(1e-9, MaxX - MinX);
            // The picture block is the bottom five rows. InPic excludes rows above R0.
            R0 = Math.Max(0, R - 5);
            for (var i = 0; i < N; i++)
            {
                var v = Code[i];
                // A direct hit needs the code in the table, the key inside the picture and a row
                // offset equal to the table row.
                if (!pos.TryGetValue(v, out var hit) || !InPic(i) || Row[i] - R0 != hit.Row) continue;
                if (!Direct.TryGetValue(v, out var L)) { Direct[v] = L = new List<int>(); order.Add(v); }
                L.Add(i);
            }
            // 位置映射：默认按宽度缩放；直现点足够时用最小二乘拟合 A、B
            A = W / MAD_W; B = MinX;
            {
                var n = 0.0; var sz = 0.0; var sc = 0.0; var szz = 0.0; var szc = 0.0;
                foreach (var v in order) foreach (var k in Direct[v]) { var z = pos[v].Cy; n++; sz += z; sc += Cx[k]; szz += z * z; szc += z * Cx[k]; }
                var det = n * szz - sz * sz;
                // This fits Cx ≈ A·z + B by least squares. For example, hits z = 0.49 → 0.5 and z
                // = 1.49 → 1.5 give A = 1 and B = 0.01. The determinant threshold rejects fits
                // where all z values nearly coincide.
                if (n >= 2 && det > 1e-6 * n * n) { A = (n * szc - sz * sc) / det; B = (sc - A * sz) / n; }
            }
        }
        /// <summary>
        /// Codes 83..99 are never part of the picture.
        /// </summary>
        public bool InPic(int k) => Row[k] >= R0 && (Code[k] < 83 || Code[k] > 99);

        public List<int> Target(int c)
        {
            // Results are memoised per code, and the returned list is shared with the memo and
            // with Direct.
            if (memo.TryGetValue(c, out var memoed)) return memoed;
            var hits = new List<int>();
            if (c == 41)
            {
                // Code 41 takes the first in-picture key of the top picture row. If that key has
                // another code, it is recorded in Sub.
                if (R0 < R) foreach (var k in Rows[R0]) { if (!InPic(k)) continue; hits.Add(k); if (Code[k] == 41) break; Sub[c] = k; break; }
                memo[c] = hits; return hits;
            }
            var pos = Pos();
            if (Direct.TryGetValue(c, out var L)) hits = L;
            else if (pos.TryGetValue(c, out var mp) && R0 + mp.Row < R)
            {
                // The predicted x is A·Cy + B. The chosen key in the same row, excluding directly
                // matched codes, has the nearest span within 0.6, with ties going to the closer
                // centre.
                var y = A * mp.Cy + B; var best = -1; var bd = 0.600000001; var bx = 1e9;
                foreach (var k in Rows[R0 + mp.Row]) { if (!InPic(k) || Direct.ContainsKey(Code[k])) continue;
                    var x0 = K[k].X; var x1 = K[k].W;
                    // The distance is zero when the predicted x lies inside the key's span; the
                    // variable x1 here holds the width.
                    var d = y < x0 ? x0 - y : y > x0 + x1 ? y - x0 - x1 : 0;
                    var dx = Math.Abs(Cx[k] - y);
                    if (d < bd - 1e-9 || Math.Abs(d - bd) <= 1e-9 && dx < bx) { best = k; bd = d; bx = dx; } }
                if (best >= 0) { hits.Add(best); Sub[c] = best; }
            }
            memo[c] = hits; return hits;
        }

        public List<int> Baseline()
        {
            var list = new List<int>();
            // The baseline is the third picture row. With fewer rows it is empty.
            var r = R0 + 2;
            if (r >= R) return list;
            var ys = new List<double>();
            for (var k = 0; k < N; k++) if (Row[k] == r && K[k].H < 1.5) ys.Add(K[k].Y + K[k].H / 2);
            ys.Sort();
            if (ys.Count == 0) return list;
            // The median mid-height of keys shorter than 1.5 sets the line. With an even count the
            // upper middle value is taken.
            var med = ys[ys.Count / 2];
            // Any picture key whose vertical span contains the line joins, including tall keys
            // from other rows.
            for (var k = 0; k < N; k++) if (Row[k] >= R0 && K[k].Y - 1e-6 <= med && med <= K[k].Y + K[k].H + 1e-6) list.Add(k);
            return list;
        }
    }

    /// <summary>
    /// P holds four plan slots indexed by the flip bits.
    /// </summary>
    private sealed class Cached { public double Sig; public Plan?[] P = new Plan?[4]; }
    /// <summary>
    /// Arrays are parallel to the key index. Ecg is 0 for none, 1 for red and 2 for violet, and Dt
    /// is the heartbeat delay.
    /// </summary>
    public sealed class Plan { public int N, Rows; public Dictionary<int, int> Sub = new(); public double[] On, Love, Dt; public int[] Ecg; }
    private static double Cl(double x) => Math.Min(1.0, Math.Max(0.0, x));
    private static RGB Mix(RGB a, RGB b, double t) => new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

    /// <summary>
    /// NaN and infinities map to 0. The final % LOOP folds a rounding case where w + LOOP equals
    /// LOOP.
    /// </summary>
    public static double Wrap(double t) { if (double.IsNaN(t) || double.IsInfinity(t)) return 0; var w = t % LOOP; return (w < 0 ? w + LOOP : w) % LOOP; }
}
