/*
 * Computes a looping keyboard light show as a pure function of time. Build matches each key
 * against the LED position table and stores a per-key Plan: ring-on time, scan coordinates, row
 * span, love flag, heart row and ECG step. PlanOf caches plans per key array and per flip
 * combination. Color picks the phase by comparing t with the timeline constants and blends colours
 * inside it. Render wraps the clock, applies brightness and fills the output array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DeviceBattery
{
    /// <summary>
    /// 心电图三色：离心环点亮白色，白/洋红向两侧扫开，黄色从中线展开，洋红与爱心色自右向左推移，
    /// 最后心电图各键依次亮起洋红/青、再转黄/白、再转红/蓝。
    /// </summary>
    internal static class EcgTrio
    {
        public const string Name = "三色心电图";
        /// <summary>
        /// Loop length in seconds. Wrap folds every time into [0, LOOP), so OFF at 16.9 leaves a
        /// short black gap before the loop restarts.
        /// </summary>
        public const double LOOP = 16.93;

        // ---- 色值 ----
        public static readonly RGB WHITE = new RGB(1, 1, 1), BLACK = new RGB(0, 0, 0);
        static readonly RGB MAGENTA = new RGB(0.9019607843137255, 0.03137254901960784, 0.9686274509803922);
        static readonly RGB YELLOW = new RGB(0.9607843137254902, 0.8, 0.0392156862745098);
        static readonly RGB LOVE_TOP = new RGB(0.9803921568627451, 0.00784313725490196, 0.3215686274509804);
        static readonly RGB CYAN = new RGB(0.16862745098039217, 0.9098039215686274, 0.8784313725490196);
        static readonly RGB BLUE = new RGB(0.050980392156862744, 0.16862745098039217, 0.9411764705882353);
        static readonly RGB RED = new RGB(1, 0, 0);

        /// <summary>按爱心色显示的键码。</summary>
        static readonly System.Collections.Generic.HashSet<int> LoveCodes = new System.Collections.Generic.HashSet<int>
        {
            41, 33, 34, 36, 39, 46, 42, 73, 43, 8, 23, 24, 18, 47, 57, 7, 10, 13, 14, 52, 40, 75, 225, 6, 25, 16,
            56, 224, 227, 226, 1000, 255, 228, 80, 81, 79
        };

        // ---- 心电图依次点亮的键码；HeartRows 为心形各排，EcgTail 排在心形之后 ----
        static readonly int[] EcgCodes = { 57, 29, 27, 226, 7, 21, 23, 34, 10, 11 };
        /// <summary>
        /// Tail codes take steps after the heart rows, so 40 gets step 15 and 75 gets step 16.
        /// </summary>
        static readonly int[] EcgTail = { 40, 75 };
        static readonly int[][] HeartRows = { new[] { 230 }, new[] { 16, 54, 55, 56 }, new[] { 13, 14, 15, 51, 52 }, new[] { 24, 12, 18, 19, 47, 48 }, new[] { 37, 38, 45, 46 } };

        // ---- 时间线（秒）----
        const double RING_T0 = 0, RING_T1 = 1.47, WHITE_T1 = 3.07;
        /// <summary>
        /// Every key fades in over this time after its ring-on moment.
        /// </summary>
        const double KEY_FADE = 0.1;
        const double X_T0 = 3.46, X_IN = 0.1, X_SPLIT = 3.56, X_OUT = 4.6, X_C = 9, X_SLANT = 0.5, X_HALF = 1, X_EDGE = 0.3, X_TAIL = 1;
        const double Y_T0 = 4.8, Y_T1 = 5.18, Y_MID = 2.5;
        const double P_T0 = 5.25, P_T1 = 6.58, P_EDGE = 1;
        const double L_T0 = 6.7, L_T1 = 7.95, L_EDGE = 0.6, L_OFF = 9.27, L_OFF_FADE = 0.03;
        /// <summary>
        /// First ECG stage: step s starts at E1_T0 + s*E1_STEP, so step 0 starts at 9.3 s and step
        /// 9 at about 10.1 s.
        /// </summary>
        const double E1_T0 = 9.3, E1_STEP = 0.089, E_FADE = 0.08;
        /// <summary>
        /// Heart rows start in the first stage as if they were steps 10 to 14.
        /// </summary>
        const int HEART_STEP0 = 10;
        const double E2_T0 = 13.08, E3_T0 = 14.9, E23_STEP = 0.1;
        const double OFF = 16.9;

        /// <summary>
        /// Start times of the yellow and red stages for each heart row, indexed by Plan.Heart. Both
        /// arrays need one entry per HeartRows row.
        /// </summary>
        static readonly double[] H2 = { 13.08, 13.24, 13.35, 13.48, 13.64 };
        static readonly double[] H3 = { 14.9, 15.12, 15.28, 15.45, 15.62 };

        // ---- 灯珠位置：灯表位置去掉 44，底排另补 5 颗 1000 起的灯，按行、横坐标排好并缓存 ----
        public static (int code, double px, int row)[] Leds()
        {
            if (leds != null) return leds;
            var L = LoveShow.Pos().Where(kv => kv.Key != 44).Select(kv => (code: kv.Key, px: kv.Value.Item1, row: kv.Value.Item2)).ToList();
            // Five extra bottom-row LEDs, codes 1000 to 1004, are spaced evenly across x 3.783 to
            // 9.834. For example, s = 0 sits at 3.783 + 0.6051 = 4.388.
            for (int s = 0; s < 5; s++) L.Add((1000 + s, 3.783 + 6.051 * (s + 0.5) / 5, 4));
            return leds = L.OrderBy(l => l.row).ThenBy(l => l.px).ToArray();
        }
        static (int code, double px, int row)[] leds;
        /// <summary>
        /// Maps an ECG code to its index 0 to 9 and a tail code to 15 or 16. Any other code gives
        /// -1.
        /// </summary>
        static int LedStep(int c) { int s = Array.IndexOf(EcgCodes, c); if (s >= 0) return s; s = Array.IndexOf(EcgTail, c); return s < 0 ? -1 : HEART_STEP0 + HeartRows.Length + s; }
        /// <summary>
        /// Returns the first heart row containing the code, or -1.
        /// </summary>
        static int LedHeart(int c) { for (int h = 0; h < HeartRows.Length; h++) if (Array.IndexOf(HeartRows[h], c) >= 0) return h; return -1; }

        static RGB LoveColor(Plan p, int i, int mode, double? dy = null)
        {
            if (!p.Love[i]) return BLACK;
            switch (mode)
            {
                case 2: return LOVE_TOP;                       // 全红
                case 1: return CYAN;                           // 青色为主
                // With mode 0, a missing dy counts as negative and gives the red love colour.
                default: return dy is { } d && !(d < 0) ? CYAN : LOVE_TOP;   // dy 非负时青色，负值或未给时红色
            }
        }

        // ---- 纯函数：任意时刻的灯效 ----
        static double Cl(double x) => Math.Min(1, Math.Max(0, x));
        /// <summary>
        /// Returns 1 inside the core of width X_HALF. It ramps to 0 over X_TAIL on the positive
        /// side and over X_EDGE on the negative side. For example, s = 1.5 gives 0.5 and s = -1.15
        /// gives 0.5.
        /// </summary>
        static double Band(double s) => s >= 0 ? Cl((X_HALF + X_TAIL - s) / X_TAIL) : Cl((X_HALF + X_EDGE + s) / X_EDGE);
        static RGB Mix(RGB a, RGB b, double t) => new RGB(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

        /// <summary>
        /// All arrays are indexed like the key list, and -1 in Step, Heart or Prow means
        /// unassigned. X0 to Y1 are the key extents in grid units.
        /// </summary>
        public sealed class Plan
        {
            public int N;
            public double[] On, Px, Py0, Py1;
            public int[] Prow, Step, Heart;
            public bool[] Love;
            public double X0, Y0;
            public double X1 = 1, Y1 = 5;
        }

        /// <summary>按键位表算出每颗键的扫描坐标、行范围、心形排号和心电图步号。</summary>
        public static Plan Build(IReadOnlyList<LoveShow.Key> K, bool flipH = false, bool flipV = false)
        {
            int N = K.Count; var p = new Plan { N = N, On = new double[N], Px = new double[N], Py0 = new double[N], Py1 = new double[N], Prow = new int[N], Step = new int[N], Heart = new int[N], Love = new bool[N] };
            for (int i = 0; i < N; i++) { p.Step[i] = -1; p.Heart[i] = -1; p.Prow[i] = -1; p.Py1[i] = 1; }
            // With no keys, the bounds keep their defaults X0 = 0, X1 = 1, Y0 = 0, Y1 = 5.
            if (N == 0) return p;
            p.On = LoveShow.RingOn(K, flipH, flipV, RING_T0, RING_T1, WHITE_T1);   // 离心环各键的点亮时刻
            var pic = new LoveShow.Pic(K);
            var pos = LoveShow.Pos();
            var L = Leds();
            // Falls back to 1 when pic.A is near zero, so the divisions below stay finite.
            double sc = Math.Abs(pic.A) > 1e-6 ? pic.A : 1;   // 网格边长
            var left = new double[N]; var right = new double[N];
            double x0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y0 = double.PositiveInfinity, y1 = double.NegativeInfinity;
            for (int i = 0; i < N; i++)
            {
                double xa = (K[i].X - pic.B) / sc, xb = (K[i].X + K[i].W - pic.B) / sc;
                left[i] = Math.Min(xa, xb); right[i] = Math.Max(xa, xb);
                // A key whose code is directly mapped (except 44) takes the LED table's x. Any
                // other key uses its centre in grid units.
                p.Px[i] = pic.Code[i] != 44 && pic.Direct.ContainsKey(pic.Code[i]) ? pos[pic.Code[i]].Item1 : (left[i] + right[i]) / 2;
                p.Prow[i] = pic.Row[i] - pic.R0;
                // Keys taller than 1.5 cover two rows.
                p.Py0[i] = pic.Row[i] - pic.R0; p.Py1[i] = pic.Row[i] - pic.R0 + (K[i].H > 1.5 ? 2 : 1);
                x0 = Math.Min(x0, left[i]); x1 = Math.Max(x1, right[i]); y0 = Math.Min(y0, p.Py0[i]); y1 = Math.Max(y1, p.Py1[i]);
            }
            p.X0 = x0; p.X1 = x1; p.Y0 = y0; p.Y1 = y1;
            var M = new List<int>();
            for (int i = 0; i < N; i++) if (pic.InPic(i))
            {
                // Only keys on relative rows 0 to 4 can match LEDs.
                int lr = pic.Row[i] - pic.R0; if (lr < 0 || lr >= 5) continue;
                int code = pic.Code[i];
                M.Clear();
                int p_exact = code != 44 && pic.Direct.ContainsKey(code) ? Array.FindIndex(L, li => li.code == code && (int)li.row == lr) : -1;
                if (p_exact >= 0) M.Add(p_exact);
                else
                {   // 没有直接对位的灯珠：取同一行横向落在键内的，一颗都没有就取 0.6 以内最近的一颗。
                    // Candidates are LEDs on the same row that have no direct key, including the
                    // 1000-series bottom LEDs. The fallback distance is measured to the nearer key
                    // edge and must be under 0.6.
                    int near = -1; double ndist = 0.6 + 1e-9;
                    for (int k = 0; k < L.Length; k++) if ((int)L[k].row == lr && (L[k].code >= 1000 || !pic.Direct.ContainsKey(L[k].code)))
                    {
                        double lx = L[k].px; if (lx >= left[i] - 1e-9 && lx <= right[i] + 1e-9) M.Add(k);
                        double dd = lx < left[i] ? left[i] - lx : lx - right[i]; if (dd < ndist) { ndist = dd; near = k; }
                    }
                    if (M.Count == 0 && near >= 0) M.Add(near);
                }
                if (M.Count == 0) continue;
                // With 3 matched LEDs, 2 love LEDs meet the 1.5 quorum. With one LED, that LED
                // alone decides.
                double quorum = M.Count / 2.0;   // 对上的灯珠不止一颗时按半数过闸
                if (M.Count(li => LoveCodes.Contains(L[li].code)) >= quorum) p.Love[i] = true;
                var heart = M.Select(li => LedHeart(L[li].code)).Where(h => h >= 0).ToList();
                // A heart row takes precedence over an ECG step. When several qualify, the lowest
                // row or step wins.
                if (heart.Count >= quorum && heart.Count > 0) p.Heart[i] = heart.Min();
                else { var step = M.Select(li => LedStep(L[li].code)).Where(s => s >= 0).ToList(); if (step.Count >= quorum && step.Count > 0) p.Step[i] = step.Min(); }
            }
            var baseL = pic.Baseline();
            // Centre x values of baseline keys that got an ECG step but no heart row.
            var atShift = baseL.Where(k => p.Step[k] >= 0 && p.Heart[k] < 0).Select(k => pic.Cx[k]).ToList();
            if (atShift.Count > 0)
            {
                double mn = atShift.Min(), mx = atShift.Max();
                var rightKeys = baseL.Where(k => p.Step[k] < 0 && p.Heart[k] < 0 && pic.Cx[k] > mx).OrderBy(k => pic.Cx[k]).ToList();
                // Baseline keys to the right of the rightmost step key get steps 17, 18 and so on,
                // in x order, continuing after the tail steps 15 and 16. Unassigned ones to the
                // left of the leftmost step key all get step 0.
                const int tail = HEART_STEP0 + 5 + 2;
                for (int r = 0; r < rightKeys.Count; r++) p.Step[rightKeys[r]] = tail + r;
                foreach (var k in baseL) if (p.Step[k] < 0 && p.Heart[k] < 0 && pic.Cx[k] < mn) p.Step[k] = 0;   // 静态序列无对位码的最左侧灯珠
            }
            return p;
        }

        // ---- Plan 按键位数组引用缓存，签名(含键数)变了就重建；四种翻转各存一份 ----
        sealed class Cached { public double Sig; public Plan[] P = new Plan[4]; }   // 0..3 = 非翻/横/倒/横倒。
        static readonly ConditionalWeakTable<LoveShow.Key[], Cached> cache = new ConditionalWeakTable<LoveShow.Key[], Cached>();
        /// <summary>
        /// Folds the key count and every key's code and geometry into one double. This detects
        /// edits to an array that is reused by the same reference.
        /// </summary>
        static double Sig(LoveShow.Key[] K) { double s = K.Length; foreach (var k in K) s = s * 1.000001 + k.Code * 0.37 + k.X * 1.3 + k.Y * 2.1 + k.W * 0.7 + k.H * 0.9; return s; }

        /// <summary>复用缓存的 Plan。签名不变则结果不变；引用相同但签名变了视作换页，重建并缓存。</summary>
        public static Plan PlanOf(LoveShow.Key[] K, bool flipH = false, bool flipV = false)
        {
            // A changed signature replaces the whole entry, which drops all four cached flip
            // plans.
            double s = Sig(K); if (!cache.TryGetValue(K, out var c) || c.Sig != s) { c = new Cached { Sig = s }; cache.AddOrUpdate(K, c); }
            // Index 0 to 3. For example, flipH only gives 1 and both flips give 3.
            int f = (flipH ? 1 : 0) + (flipV ? 2 : 0);
            // Locking the entry keeps concurrent callers from building the same flip plan twice.
            lock (c) return c.P[f] ??= Build(K, flipH, flipV);
        }

        public static RGB Color(double t, Plan p, int i, int loveMode = 0, bool flipH = false, double? dy = null)
        {
            if (t >= OFF) return BLACK;
            // Ring phase: each key rises from black to white over KEY_FADE, starting at its own On
            // time.
            if (t < X_T0) return Mix(BLACK, WHITE, Cl((t - p.On[i]) / KEY_FADE));
            double px = flipH ? p.X0 + p.X1 - p.Px[i] : p.Px[i];
            // Two white-to-magenta bands spread from X_C outward. The row offset from Y_MID slants
            // the bands and dy nudges that offset. After X_SPLIT their distance grows at XSpeed.
            if (t < Y_T0) { var shift = (p.Py0[i] + p.Py1[i]) / 2 + (dy ?? 0) * (p.Py1[i] - p.Py0[i]) - Y_MID; var tail = Math.Max(0, t - X_SPLIT) * XSpeed(p); return Mix(WHITE, MAGENTA, Math.Max(Band(px - (X_C - tail - X_SLANT * shift)), Band(X_C + tail + X_SLANT * shift - px)) * Cl((t - X_T0) / KEY_FADE)); }
            // Yellow fills the part of the key's row span inside Y_MID ± e, where e grows to the
            // farthest bound over 0.38 s. A positive dy keeps only the Py1 half of the span and a
            // negative dy only the Py0 half. For example, with span 2 to 3 and e = 0.25, the key
            // is half yellow.
            if (t < P_T0) { var e = Math.Max(Y_MID - p.Y0, p.Y1 - Y_MID) * Cl((t - Y_T0) / (Y_T1 - Y_T0)); var pm = ((p.Py0[i] + p.Py1[i]) / 2); var pb = dy is { } dv && dv > 0 ? pm : p.Py0[i]; var pt = dy is { } dw && dw < 0 ? pm : p.Py1[i]; var hi = Math.Max(pb, Y_MID - e); return Mix(WHITE, YELLOW, Cl(Math.Max(0, Math.Min(pt, Y_MID + e) - hi) / Math.Max(1e-9, pt - pb))); }
            // A magenta edge sweeps from X1+1 to X0-1 over 1.33 s and turns keys right of it
            // magenta.
            if (t < L_T0) { double x1 = p.X1 + P_EDGE - (p.X1 - p.X0 + 2) * Cl((t - P_T0) / (P_T1 - P_T0)); return Mix(YELLOW, MAGENTA, Cl((px - x1) / P_EDGE + 0.5)); }
            if (t < E1_T0)
            {
                var c = LoveColor(p, i, loveMode, dy);
                // From L_OFF the love colour drops to black within 0.03 s, leaving keys dark until
                // the ECG stages.
                if (t >= L_OFF) return Mix(c, BLACK, Cl((t - L_OFF) / L_OFF_FADE));
                // The edge moves from X1+0.6 to X0-0.6. Keys right of it show the love colour.
                double x1 = p.X1 + L_EDGE - (p.X1 - p.X0 + 1.2) * Cl((t - L_T0) / (L_T1 - L_T0));
                return Mix(MAGENTA, c, Cl((px - x1) / L_EDGE + 0.5));
            }
            var col = BLACK;
            // Heart keys go magenta, then yellow at H2[h], then red at H3[h]. Each change is a
            // fade of E_FADE.
            if (p.Heart[i] >= 0) { var h = p.Heart[i]; col = Mix(col, MAGENTA, Cl((t - (E1_T0 + (HEART_STEP0 + h) * E1_STEP)) / E_FADE)); col = Mix(col, YELLOW, Cl((t - H2[h]) / E_FADE)); col = Mix(col, RED, Cl((t - H3[h]) / E_FADE)); }
            else if (p.Step[i] >= 0) { var s = p.Step[i]; col = Mix(col, CYAN, Cl((t - (E1_T0 + s * E1_STEP)) / E_FADE)); col = Mix(col, WHITE, Cl((t - (E2_T0 + s * E23_STEP)) / E_FADE)); col = Mix(col, BLUE, Cl((t - (E3_T0 + s * E23_STEP)) / E_FADE)); }
            return col;
        }

        public static void Render(double now, double sp, LoveShow.Key[] K, bool flipH, bool flipV, bool reverse, RGB[] o, int loveMode = 0, double bright = 1, double? dy = null)
        {
            // The modulo bounds the clock before scaling. reverse runs the timeline backwards, and
            // Wrap keeps the result in range.
            double t = Wrap(now % 100000 * sp * (reverse ? -1 : 1));
            // A non-finite brightness means full brightness, and any other value is clamped to [0,
            // 1].
            double b = double.IsFinite(bright) ? Cl(bright) : 1;
            var p = PlanOf(K, flipH, flipV);
            // Output slots beyond the keys or the plan are set to black by the next loop.
            int N = Math.Min(Math.Min(K.Length, p.N), o.Length);
            for (int i = 0; i < N; i++) { var c = Color(t, p, i, loveMode, flipH, dy); o[i] = new RGB(double.IsFinite(c.R) ? Cl(c.R * b) : 0, double.IsFinite(c.G) ? Cl(c.G * b) : 0, double.IsFinite(c.B) ? Cl(c.B * b) : 0); }
            for (int i = N; i < o.Length; i++) o[i] = BLACK;
        }
        /// <summary>
        /// For example, -1 wraps to 15.93.
        /// </summary>
        public static double Wrap(double t) { if (double.IsNaN(t) || double.IsInfinity(t)) return 0; double r = t % LOOP; if (r < 0) r += LOOP; return r >= LOOP ? 0 : r; }   // [0,LOOP) 半开；NaN/±Inf 归零
        /// <summary>白/洋红波从中线扫到两侧最远键所需的速度：最远距离除以扫开时长。</summary>
        static double XSpeed(Plan p) { double r = 0.5 * Math.Max(Math.Abs(p.Y0 - Y_MID), Math.Abs(p.Y1 - Y_MID)) + X_HALF + X_TAIL; double d = Math.Max(Math.Max(X_C - p.X0, p.X1 - X_C), 0) + r; return d > 0 ? d / (X_OUT - X_SPLIT) : 1; }
    }
    public sealed class Press { public int Slot; public double X, Y, T; public double Hue; public double? Up; }
}
