/*
 * Simulates keyboard lighting for a set of keys laid out from panel rectangles, producing one
 * color per key on each frame. MakeGrid turns the key rectangles into rows, rounded columns and
 * points on an 800×500 canvas. A Sim subclass built on that Grid writes one RGB per key into Out
 * on every Tick. Frame keeps a per-thread Run for each caller key, rebuilds it when the grid Tag
 * changes or time jumps, and advances it in fixed 16 ms ticks fed by either the live 64-band
 * spectrum or DemoRaw. MusicSim lights grid cells from beat confidences computed by Beat, while
 * PlasmaSim, HeartSim and AuroraSim draw shapes on the canvas and sample them at each key point.
 */
namespace DeviceBattery;

// 键盘灯效模拟：面板键位 → 设备网格，音乐律动与动态灯效逐帧渲染

static class FggCore
{
    /// <summary>
    /// Unpacks a 0xRRGGBB integer into channels in 0..1, e.g. 0xFF8000 gives (1, 128/255 ≈ 0.502,
    /// 0); Warm and AuroraPal below use 0–255 channels instead.
    /// </summary>
    static RGB C(int v) => new((v >> 16 & 255) / 255.0, (v >> 8 & 255) / 255.0, (v & 255) / 255.0);

    /// <summary>
    /// Each theme has exactly three colors in 0..1, which ThemeColor needs because it reads indexes
    /// 0 to 2; MusicSim's Tc scales the result to 0–255.
    /// </summary>
    public static readonly (string Name, RGB[] Colors)[] Themes =
    [
        ("霓虹青", new[] { C(0x00FFFF), C(0x00FF80), C(0x0080FF) }),
        ("霓虹紫", new[] { C(0x8000FF), C(0xFF00FF), C(0xFF0080) }),
        ("霓虹绿", new[] { C(0x00FF00), C(0x80FF00), C(0xFFFF00) }),
        ("霓虹橙", new[] { C(0xFF8000), C(0xFF4000), C(0xFF0000) }),
        ("霓虹蓝", new[] { C(0x0080FF), C(0x0040FF), C(0x8000FF) }),
        ("霓虹粉", new[] { C(0xFF0080), C(0xFF00FF), C(0x8000FF) }),
        ("霓虹黄", new[] { C(0xFFFF00), C(0xFF8000), C(0xFF0000) }),
        ("霓虹彩虹", new[] { C(0xFF0000), C(0x00FF00), C(0x0000FF) }),
        ("电光蓝", new[] { C(0x00FFFF), C(0xFFFFFF), C(0x0080FF) }),
        ("火焰红", new[] { C(0xFF0000), C(0xFF8000), C(0xFFFF00) }),
    ];
    /// <summary>
    /// Index order matches the mode switch in MusicSim.Tick: 0–3 pick one effect each, 4 runs Heart
    /// then SLine, and any other index (5 here) falls to SLine.
    /// </summary>
    public static readonly string[] Modes = ["波形跳动", "中央律动", "行音柱", "音波扩散", "万键穿心", "S线律动"];
    static readonly RGB HeartColor = C(0xFF2D55);
    public static readonly HashSet<int> HeartCodes = [37, 38, 45, 46, 24, 12, 18, 19, 47, 48, 13, 14, 15, 51, 52, 16, 54, 55, 56, 230];

    // 主题色条：u∈[0,1] 沿 3 色渐变
    public static RGB ThemeColor(RGB[] c, double u)
    {
        // u is clamped to [0,1] and doubled; a picks the segment (0 or 1, capped so u = 1 stays on
        // segment 1) and f is the position inside it. For u = 0.75, p = 1.5, a = 1 and f = 0.5,
        // the midpoint of c[1] and c[2]; u = 1 gives a = 1, f = 1, exactly c[2].
        double p = Math.Max(0, Math.Min(1, u)) * 2, a = Math.Min(1, (int)p), f = p - a;
        return RGB.Lerp(c[(int)a], c[(int)a + 1], f);
    }

    /// <summary>
    /// Result of MakeGrid: N is the key count, Cols the column count, HCol the column Central uses
    /// as horizontal center, Heart the indexes of keys flagged F2, Pts one canvas point per key
    /// index, and Tag the identity Frame compares to decide whether a cached simulation still fits.
    /// </summary>
    public sealed class Grid
    {
        public int Cols, N, HCol;
        /// <summary>
        /// One array per row, sorted by X; Id is the index into the keys array (and so into Out and
        /// Pts), Col the rounded column, and Hue holds the key's Code.
        /// </summary>
        public List<(int Id, int Col, int Hue)[]> Rows = new();
        public HashSet<int> Heart = new();
        public (double X, double Y)[] Pts = Array.Empty<(double, double)>();
        public string Tag = "";
    }

    // 面板键组（像素矩形）→ 设备网格：按 y 分行，x 列 = (x-x0)/间距 四舍五入
    public static Grid MakeGrid((double X, double Y, double W, double H, int Code, bool F2)[] keys, string tag)
    {
        var grid = new Grid { N = keys.Length, Tag = tag };
        // With no keys the grid keeps N = 0, no rows, Cols = 0 and empty Pts, so every simulation
        // loop over keys does nothing.
        if (keys.Length == 0) return grid;
        // Median key height (the upper median for even counts), used both as the row-break
        // threshold and to reject key pairs that are too close to give a pitch.
        double kh = keys.Select(k => k.H).OrderBy(v => v).ToArray()[keys.Length / 2];
        // 间距：优先取指定键对的列中心差，否则取键宽中位数 ×1.05
        double Est()
        {
            // The pairs are tried in order and the first one whose keys both exist and lie more
            // than half a key height apart horizontally gives the column pitch directly.
            foreach (var (a, b) in new[] { (20, 26), (4, 22), (29, 27), (30, 31) })
            {
                int ia = Array.FindIndex(keys, k => k.Code == a), ib = Array.FindIndex(keys, k => k.Code == b);
                if (ia >= 0 && ib >= 0 && Math.Abs(keys[ib].X - keys[ia].X) > kh * 0.5)
                    return Math.Abs(keys[ib].X - keys[ia].X);
            }
            // Fallback pitch: median key width times 1.05, never below 1 so the column division
            // further down cannot divide by zero.
            var ws = keys.Select(k => k.W).OrderBy(v => v).ToArray();
            return Math.Max(1, ws[ws.Length / 2] * 1.05);
        }
        double pu = Est();
        double x0 = keys.Min(k => k.X);
        int maxCol = 0;
        // Keys are visited top to bottom; a new row starts when a key lies more than kh/2 below
        // the first key of the current row, because ly is updated only when a row opens. With kh =
        // 40, Y values 0, 10 and 18 share a row, and 25 starts the next (25 − 0 > 20).
        var bg = Enumerable.Range(0, keys.Length).OrderBy(i => keys[i].Y).ToArray();
        var groups = new List<List<int>>();
        double ly = -1e9;
        foreach (var i in bg)
        {
            if (groups.Count == 0 || keys[i].Y - ly > kh * 0.5) { groups.Add(new() { i }); ly = keys[i].Y; }
            else groups[^1].Add(i);
        }
        foreach (var g in groups)
            grid.Rows.Add(g.OrderBy(i => keys[i].X).Select(i =>
            {
                // Column = round((X − x0) / pitch) with halves away from zero; for pitch 40, x0 =
                // 10 and X = 70 the ratio 1.5 becomes column 2. Several keys can land in the same
                // column.
                int c = (int)Math.Round((keys[i].X - x0) / pu, MidpointRounding.AwayFromZero);
                maxCol = Math.Max(maxCol, c);
                return (i, c, keys[i].Code);
            }).ToArray());
        grid.Cols = maxCol + 1;
        // HCol is the column of the first key with code 11 in row order, otherwise the middle
        // column by integer division.
        var spc = grid.Rows.SelectMany(r => r).Where(k => k.Hue == 11).ToArray();
        grid.HCol = spc.Length > 0 ? spc[0].Col : grid.Cols / 2;
        for (int i = 0; i < keys.Length; i++) if (keys[i].F2) grid.Heart.Add(i);
        // 缩放到 800×500 画布并居中
        double s = 38.0 / pu, mx = (x0 + keys.Max(k => k.X)) / 2, my = (keys.Min(k => k.Y) + keys.Max(k => k.Y)) / 2;
        // Canvas scale makes one pitch 38 units and centers the midpoint of the key X and Y
        // extents at (400, 250); each coordinate is rounded, clamped to 0–799 or 0–499, then
        // offset by 0.5 to a pixel center. With pitch 50 (s = 0.76), a key 100 units right of the
        // middle lands at x = 476.5.
        grid.Pts = keys.Select(k => (
            Math.Max(0, Math.Min(799, Math.Round(400 + (k.X - mx) * s, MidpointRounding.AwayFromZero))) + 0.5,
            Math.Max(0, Math.Min(499, Math.Round(250 + (k.Y - my) * s, MidpointRounding.AwayFromZero))) + 0.5)).ToArray();
        return grid;
    }

    // 非对称跟踪（默认升 0.3 / 降 0.15）
    static double Asym(double cur, double tgt, double up = 0.3, double down = 0.15)
        => cur + (tgt - cur) * (tgt > cur ? up : down);

    /// <summary>
    /// Bar height for column position r in [0,1] from the three band confidences c (values in 0..1
    /// from Beat). It blends the bands into nine values running from c[0] through c[1] to c[2],
    /// picks weights for the segment r falls in, and returns the weighted value times rows, so
    /// Waveform gets a height measured in rows.
    /// </summary>
    static double SpectrumHeight(double r, double[] c, int rows)
    {
        // Quintic smoothstep 6t⁵ − 15t⁴ + 10t³: maps 0→0, 0.5→0.5, 1→1 with flat ends, so weights
        // change smoothly across segment borders.
        double Ss(double t) => t * t * t * (t * (t * 6 - 15) + 10);
        double a = c[0], b = c[1], d = c[2];
        if (a == 0 && b == 0 && d == 0) return 0;
        double[] col = [a, a * 0.9 + b * 0.1, a * 0.6 + b * 0.4, a * 0.3 + b * 0.7,
            b, b * 0.7 + d * 0.3, b * 0.4 + d * 0.6, b * 0.1 + d * 0.9, d];
        double mx = Math.Max(a, Math.Max(b, d));
        double sum = a + b + d;
        // balance is the mean over the maximum: 1 when all three are equal, 1/3 when only one is
        // nonzero. For a = 0.9, b = 0.3, d = 0 it is 1.2 / 2.7 ≈ 0.44.
        double balance = mx > 0 ? sum / (3 * mx) : 0;
        // Each difference is positive only when that one input exceeds both others; these margins
        // then nudge the segment borders.
        double maxDiff = a - Math.Max(b, d), midDiff = d - Math.Max(a, b), bassDiff = b - Math.Max(a, d);
        double pa = Math.Max(0, maxDiff) * 0.08, pm = Math.Max(0, midDiff) * 0.08, pb = Math.Max(0, bassDiff) * 0.05;
        // Every border is clamped to its own range and the ranges do not overlap (0.06–0.12,
        // 0.14–0.24, … 0.88–0.94), so the borders stay strictly increasing and each segment
        // divides by a positive width.
        double[] bd = [
            Math.Max(0.06, Math.Min(0.12, 0.08 - pa * 0.5)),
            Math.Max(0.14, Math.Min(0.24, 0.18 - pa * 0.7)),
            Math.Max(0.26, Math.Min(0.36, 0.30 - pa + pb * 0.5)),
            Math.Max(0.38, Math.Min(0.48, 0.42 + pb * 0.6)),
            Math.Max(0.50, Math.Min(0.60, 0.55 + pb * 0.7)),
            Math.Max(0.62, Math.Min(0.74, 0.68 - pb * 0.5 + pm)),
            Math.Max(0.76, Math.Min(0.86, 0.80 + pm * 0.7)),
            Math.Max(0.88, Math.Min(0.94, 0.90 + pm * 0.5))];
        double[] w = new double[9];
        // The first border at or above r selects the segment; inside it, t is the smoothed
        // position, the matching band gets most of the weight and its neighbors share the rest.
        if (r <= bd[0])
        {
            double t = Ss(r / bd[0]);
            w[0] = 1 - t * 0.4; w[1] = t * 0.7; w[2] = t * t * 0.2;
        }
        else if (r <= bd[1])
        {
            double t = Ss((r - bd[0]) / (bd[1] - bd[0]));
            w[0] = (1 - t) * 0.3; w[1] = 0.95 - Math.Abs(t - 0.5) * 0.2; w[2] = t * 0.5;
        }
        else if (r <= bd[2])
        {
            double t = Ss((r - bd[1]) / (bd[2] - bd[1]));
            w[1] = (1 - t) * 0.4; w[2] = 0.95 - Math.Abs(t - 0.5) * 0.25; w[3] = t * 0.5;
        }
        else if (r <= bd[3])
        {
            double t = Ss((r - bd[2]) / (bd[3] - bd[2]));
            w[2] = (1 - t) * 0.35; w[3] = 0.92 - Math.Abs(t - 0.5) * 0.2; w[4] = t * 0.55;
        }
        else if (r <= bd[4])
        {
            double t = Ss((r - bd[3]) / (bd[4] - bd[3]));
            w[3] = (1 - t) * 0.3; w[4] = 0.98 - Math.Abs(t - 0.5) * 0.15; w[5] = t * 0.55;
            // When c[1] is the largest input, the middle band gets up to 0.25 of extra weight.
            if (bassDiff > 0) w[4] += Math.Min(0.25, bassDiff * 0.4);
        }
        else if (r <= bd[5])
        {
            double t = Ss((r - bd[4]) / (bd[5] - bd[4]));
            w[4] = (1 - t) * 0.55; w[5] = 0.92 - Math.Abs(t - 0.5) * 0.2; w[6] = t * 0.35;
        }
        else if (r <= bd[6])
        {
            double t = Ss((r - bd[5]) / (bd[6] - bd[5]));
            w[5] = (1 - t) * 0.5; w[6] = 0.95 - Math.Abs(t - 0.5) * 0.25; w[7] = t * 0.4;
        }
        else if (r <= bd[7])
        {
            double t = Ss((r - bd[6]) / (bd[7] - bd[6]));
            w[6] = (1 - t) * 0.5; w[7] = 0.95 - Math.Abs(t - 0.5) * 0.2; w[8] = t * 0.7;
        }
        else
        {
            double t = Ss((r - bd[7]) / (1 - bd[7]));
            w[7] = (1 - t) * 0.4; w[8] = 1 - (1 - t) * 0.3; w[6] = (1 - t) * (1 - t) * 0.15;
        }
        double ws = w.Sum();
        // Normalizes weights to sum to 1; every branch leaves at least one weight positive, so ws
        // is never zero here.
        if (ws > 0) for (int i = 0; i < 9; i++) w[i] /= ws;
        double[] mul = [
            1.35 + Math.Min(0.4, col[0] * 0.5),
            1.28 + Math.Min(0.38, col[1] * 0.48),
            1.22 + Math.Min(0.35, col[2] * 0.45),
            1.18 + Math.Min(0.30, col[3] * 0.40),
            1.15 + Math.Min(0.28, col[4] * 0.38),
            1.10 + Math.Min(0.25, col[5] * 0.35),
            1.05 + Math.Min(0.22, col[6] * 0.32),
            0.98 + Math.Min(0.18, col[7] * 0.28),
            0.92 + Math.Min(0.15, col[8] * 0.25)];
        // When one input dominates (balance under 0.4), bands equal to the smallest blended value
        // get extra weight of up to 0.1; balance 1/3 gives a boost of about 0.017.
        if (balance < 0.4)
        {
            double boost = (0.4 - balance) * 0.25, minC = col.Min();
            for (int i = 0; i < 9; i++) if (col[i] == minC) w[i] = Math.Min(1, w[i] + boost);
        }
        // Values read out use blends slightly different from col, which only sets the per-band
        // multipliers above.
        double[] ci = [a, a * 0.95 + b * 0.05, a * 0.7 + b * 0.3, a * 0.4 + b * 0.6,
            b, b * 0.6 + d * 0.4, b * 0.3 + d * 0.7, b * 0.05 + d * 0.95, d];
        double v = 0;
        for (int i = 0; i < 9; i++) v += ci[i] * w[i] * mul[i];
        return v * rows;
    }

    // ---------------- 基础工具 ----------------
    static RGB Hsl(double h, double s, double l)
    {
        // s and l are percentages clamped to 0–100, h is in degrees and may be any value since k
        // wraps into [0,12); channels come out in 0–255. Hue 0, saturation 100, lightness 50 gives
        // (255, 0, 0).
        double sa = Math.Min(100, Math.Max(0, s)) / 100, ll = Math.Min(100, Math.Max(0, l)) / 100;
        double a = sa * Math.Min(ll, 1 - ll);
        double f(double n) { double k = ((n + h / 30) % 12 + 12) % 12; return (ll - a * Math.Max(-1, Math.Min(Math.Min(k - 3, 9 - k), 1))) * 255; }
        return new RGB(f(0), f(8), f(4));
    }
    /// <summary>
    /// Antialiased coverage of a line of width w at distance d: 1 up to w/2 − 0.5, 0 from w/2 +
    /// 0.5, linear between. For w = 3, d = 1 gives 1, d = 1.5 gives 0.5, d = 2 gives 0.
    /// </summary>
    static double Cov(double d, double w) => Math.Max(0, Math.Min(1, w / 2 + 0.5 - d));
    static double Erf(double x)
    {
        // Polynomial approximation of the error function for |x|, mirrored for negative x because
        // erf is odd.
        double t = 1 / (1 + 0.3275911 * Math.Abs(x));
        double y = 1 - (((((1.061405429 * t - 1.453152027) * t) + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x);
        return x >= 0 ? y : -y;
    }
    // 面积式覆盖：像素与 |d|≤w/2 的面积比 = ½[erf((d+w/2)/σ)−erf((d−w/2)/σ)]，σ = max(0.5, blur/2)×√2
    static double BlurCov(double d, double w, double blur)
    {
        // The floor on sigma keeps a minimum half-pixel softness when blur is small; the outer Max
        // drops tiny negative results from the approximation.
        double sd = Math.Max(0.5, blur / 2) * Math.Sqrt(2);
        return Math.Max(0, 0.5 * (Erf((d + w / 2) / sd) - Erf((d - w / 2) / sd)));
    }
    // 点到线段距离
    static double SegDist(double px, double py, double ax, double ay, double bx, double by)
    {
        double vx = bx - ax, vy = by - ay, den = vx * vx + vy * vy;
        // Projects the point onto the segment and clamps t to [0,1] so the nearest point stays
        // between the ends; a zero-length segment measures to its start.
        double t = den > 0 ? Math.Max(0, Math.Min(1, ((px - ax) * vx + (py - ay) * vy) / den)) : 0;
        double dx = px - ax - t * vx, dy = py - ay - t * vy; return Math.Sqrt(dx * dx + dy * dy);
    }
    // 点到圆弧的近似距离（角度在范围内：径向距离；否则端点距离）
    static double ArcDist(double d, double th, double r, double a0, double a1,
        double px, double py, double cx, double cy)
    {
        double span = a1 - a0;
        // rel is the angle th measured from a0, wrapped into [0, 2π), so arcs crossing angle zero
        // still match; a0 = 6.2 and th = 0.1 give rel ≈ 0.18. d must be the point's distance from
        // the center (cx, cy).
        double rel = ((th - a0) % (Math.PI * 2) + Math.PI * 2) % (Math.PI * 2);
        if (rel <= span) return Math.Abs(d - r);
        double dx0 = px - cx - Math.Cos(a0) * r, dy0 = py - cy - Math.Sin(a0) * r;
        double dx1 = px - cx - Math.Cos(a1) * r, dy1 = py - cy - Math.Sin(a1) * r;
        return Math.Min(Math.Sqrt(dx0 * dx0 + dy0 * dy0), Math.Sqrt(dx1 * dx1 + dy1 * dy1));
    }
    // 加色叠加 / 覆盖混合 / 线性插值
    static RGB AddC(RGB a, RGB c, double k) => new(Math.Min(255, a.R + c.R * k), Math.Min(255, a.G + c.G * k), Math.Min(255, a.B + c.B * k));
    /// <summary>
    /// Over moves a toward c by fraction k without clamping, whereas AddC adds and caps each
    /// channel at 255.
    /// </summary>
    static RGB Over(RGB a, RGB c, double k) => new(a.R + (c.R - a.R) * k, a.G + (c.G - a.G) * k, a.B + (c.B - a.B) * k);
    static RGB Lerp3(RGB a, RGB b, double f) => RGB.Lerp(a, b, f);

    // 爱心轮廓：4 段三次贝塞尔，每段 16 步采样
    static readonly (double X, double Y)[] HeartPoly = MakeHeart();
    static (double X, double Y)[] MakeHeart()
    {
        (double X, double Y)[][] segs =
        [
            [(0, -30), (-15, -45), (-40, -45), (-40, -25)], [(-40, -25), (-40, -10), (-30, 0), (0, 20)],
            [(0, 20), (30, 0), (40, -10), (40, -25)], [(40, -25), (40, -45), (15, -45), (0, -30)],
        ];
        var list = new List<(double X, double Y)>();
        foreach (var s in segs)
            for (int k = 0; k < 16; k++)
            {
                // Bernstein form of the cubic Bézier: (1−t)³P0 + 3(1−t)²tP1 + 3(1−t)t²P2 + t³P3.
                double t = k / 16.0, u = 1 - t;
                list.Add((u * u * u * s[0].X + 3 * u * u * t * s[1].X + 3 * u * t * t * s[2].X + t * t * t * s[3].X,
                          u * u * u * s[0].Y + 3 * u * u * t * s[1].Y + 3 * u * t * t * s[2].Y + t * t * t * s[3].Y));
            }
        return list.ToArray();
    }
    static bool InHeart(double x, double y)
    {
        bool inn = false;
        // Even-odd test: a horizontal ray to the right toggles inn at every edge it crosses; j
        // starts at the last point so the closing edge is included.
        for (int i = 0, j = HeartPoly.Length - 1; i < HeartPoly.Length; j = i++)
        {
            double xi = HeartPoly[i].X, yi = HeartPoly[i].Y, xj = HeartPoly[j].X, yj = HeartPoly[j].Y;
            // The division runs only when the edge straddles y, so yj − yi is never zero there.
            if (yi > y != yj > y && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inn = !inn;
        }
        return inn;
    }

    // 每个调用线程各自保存模拟状态；按 16 ms 固定步长推进，与调用帧率无关
    sealed class Run
    {
        /// <summary>
        /// Now is the last wall time passed in, SimT the speed-scaled simulated time, and TickT the
        /// simulated time of the last executed tick; all are in seconds.
        /// </summary>
        public Sim Sim = null!;
        public double Now, SimT, TickT;
    }
    /// <summary>
    /// Per-thread cache of running simulations by caller key; it is created lazily on each thread
    /// because a ThreadStatic initializer would run on one thread only.
    /// </summary>
    [ThreadStatic]
    static Dictionary<string, Run>? runs;          // 线程独占
    // 按模拟时钟补足步数（单次最多 120 步，超出则放弃追赶）
    public static RGB[] Frame(string key, double now, double speed, Grid grid, Func<double[]> raw, Func<Grid, Sim> make)
    {
        // live selects the source once per call; the cached run is dropped when the key is new,
        // the grid Tag differs, time went backwards, or more than 0.5 s passed since the last
        // call.
        bool live = AudioMeter.LiveThread; // 无实时音频时改用演示数据
        runs ??= new Dictionary<string, Run>();
        if (!runs.TryGetValue(key, out var run) || run.Sim.G.Tag != grid.Tag
            || now < run.Now || now - run.Now > 0.5) run = null;  // 网格变化/时间跨度异常 → 重建从零播放
        // A demo run starts with TickT 1.5 s behind, so the first call runs 93 ticks (1.5 / 0.016
        // = 93.75) before returning; a live run starts with no backlog.
        run ??= new Run { Sim = make(grid), Now = now, SimT = now, TickT = live ? now : now - 1.5 };
        runs[key] = run;
        // Speed scales simulated time and is floored at 0.05 so the effect never stops; 0.1 s of
        // wall time at speed 2 adds 0.2 s, which runs 12 ticks and carries 0.008 s over.
        run.SimT += (now - run.Now) * Math.Max(0.05, speed);
        run.Now = now;
        // The live spectrum is read once per call and reused by every catch-up tick, while the
        // demo source is sampled fresh at each tick's time; ticks receive time in milliseconds.
        double[]? f = live ? raw() : null;
        int steps = 0;
        while (run.TickT + 0.016 <= run.SimT && steps < 120)
        {
            run.TickT += 0.016;
            steps++;
            run.Sim.Tick(live ? f! : DemoRaw(run.TickT), run.TickT * 1000);
        }
        // After 120 ticks (about 1.92 s of simulated time) the remaining backlog is discarded by
        // moving TickT up to SimT.
        if (steps == 120) run.TickT = run.SimT;  // 落后过多时放弃补进度
        // Returns the simulation's own Out array rather than a copy.
        return run.Sim.Out;
    }

    // 音频帧：64 段 dB → 1024 bin（16 kHz 以上按倍频程衰减外推），再映射为 0–255 字节；无信号 → null（静音）
    const int NBins = 1024;
    /// <summary>
    /// 1024 bins cover 0–24000 Hz, 23.4375 Hz each.
    /// </summary>
    const double BinHz = 24000.0 / NBins;
    /// <summary>
    /// Maps each bin to one of the 64 log-spaced input bands spanning 25 Hz to 25 × 640 = 16000 Hz;
    /// bins below 25 Hz use band 0 and bins from 16 kHz up are marked −1. Bin 100 (2343.75 Hz)
    /// gives ln(93.75)/ln(640) × 64 ≈ 44.97, band 44.
    /// </summary>
    static readonly int[] BinRaw = Enumerable.Range(0, NBins).Select(k =>
    {
        double hz = k * BinHz; if (hz >= 16000) return -1;
        return hz < 25 ? 0 : Math.Min(63, (int)(Math.Log(hz / 25) / Math.Log(640) * 64));
    }).ToArray();
    /// <summary>
    /// Octaves above 16 kHz per bin, 0 below (bin 0's log of zero is also clamped to 0); bin 1023
    /// is about 0.58 octave up.
    /// </summary>
    static readonly double[] BinOct = Enumerable.Range(0, NBins).Select(k => Math.Max(0, Math.Log2(k * BinHz / 16000))).ToArray();
    static readonly RGB[] Warm = new[] { 0xFF0000, 0xFF4D4D, 0xFF80AB, 0xEA80FC, 0xE040FB, 0xFF1744, 0xD500F9, 0xF50057 }
        .Select(v => new RGB(v >> 16 & 255, v >> 8 & 255, v & 255)).ToArray();
    /// <summary>
    /// Five stroke/glow pairs, one per aurora wave by index.
    /// </summary>
    static readonly (RGB Rgb, RGB Glow)[] AuroraPal =
    [
        (new RGB(0, 255, 200), new RGB(0, 200, 160)), (new RGB(130, 0, 255), new RGB(100, 0, 200)),
        (new RGB(255, 0, 150), new RGB(200, 0, 120)), (new RGB(0, 160, 255), new RGB(0, 120, 200)),
        (new RGB(255, 200, 0), new RGB(200, 160, 0)),
    ];
    const double DbOffset = 79.9;           // dB 偏移
    /// <summary>
    /// Expects at least 64 input bands; returns null when all are at or below −119 dB.
    /// </summary>
    static double[]? WaDb(double[] raw) // 全部 ≤ -119 dB → null（静音）
    {
        if (raw.Max() <= -119) return null;
        double sb = raw[63];
        double[] bins = new double[NBins];
        // Bins above 16 kHz fall 40 dB per octave from the last input band; every bin is then
        // shifted down by DbOffset. Bin 1023 ends near raw[63] − 103.2.
        for (int k = 0; k < NBins; k++)
            bins[k] = (BinRaw[k] >= 0 ? raw[BinRaw[k]] : sb - 40 * BinOct[k]) - DbOffset;
        return bins;
    }
    /// <summary>
    /// Linear dB-to-byte scale: −100 dB maps to 0, −30 dB to 255, floored and clamped. −65 dB gives
    /// 35 × 255 / 70 = 127.5, floored to 127.
    /// </summary>
    static double ByteOf(double db) => Math.Max(0, Math.Min(255, Math.Floor((db + 100) * 255 / 70.0)));
    /// <summary>
    /// Builds a 64-band dB frame from the demo music so it passes through the same WaDb and ByteOf
    /// path as live input.
    /// </summary>
    static double[] DemoRaw(double t)
    {
        var music = AudioMeter.Demo(t);
        double[] r = new double[64];
        for (int k = 0; k < 64; k++)
        {
            // Center frequency of band k on the same 25 Hz × 640 log scale that BinRaw uses.
            double log = 25 * Math.Pow(640, (k + 0.5) / 64);
            // u is the band's log position from 40 Hz over a 350× range; frequencies below 40 Hz
            // clamp to u = 0.
            double u = Math.Log(Math.Max(40, log) / 40) / Math.Log(350);
            // Band value 0.5 gives 21.9, which WaDb turns into −58 dB and ByteOf into 153.
            r[k] = -4.1 + 52 * music.Band(u);
        }
        return r;
    }

    // xorshift64 伪随机，返回 [0,1)
    sealed class Rng(ulong seed)
    {
        /// <summary>
        /// A zero state would stay zero and make Next return 0 forever; all seeds used below are
        /// nonzero.
        /// </summary>
        ulong s = seed;
        public double Next()
        {
            s ^= s << 13;
            s ^= s >> 7;
            s ^= s << 17;
            // Keeps the top 53 bits and divides by 2⁵³, giving a double in [0,1).
            return (s >> 11) / 9007199254740992.0;
        }
    }

    // 三频段（低/中/高）节拍检测与 BPM 估计
    sealed class Beat
    {
        /// <summary>
        /// Per band, the last 50 energies; only the count is used as a warm-up gate.
        /// </summary>
        readonly List<double>[] hist = [new(), new(), new()];
        /// <summary>
        /// Times of the last beat per band in ms, far in the past so the first beat is not held
        /// back by the 80 ms gap.
        /// </summary>
        readonly double[] lastBeat = [-1e12, -1e12, -1e12];
        /// <summary>
        /// mean and vari are exponential averages with weight 0.15 on the new frame; lastE is each
        /// band's energy from the previous call.
        /// </summary>
        readonly double[] mean = new double[3], vari = new double[3], lastE = new double[3];
        /// <summary>
        /// Up to 30 recent beat times per band, read by Bpm.
        /// </summary>
        public readonly List<double>[] BeatT = [new(), new(), new()];

        /// <summary>
        /// RMS over the inclusive index range; with 23.4375 Hz bins the three bands used by Detect
        /// are about 0–2.3 kHz, 2.6–11.7 kHz and 11.7–24 kHz.
        /// </summary>
        public static double Energy(double[] b, int lo, int hi)
        {
            double s = 0;
            for (int i = lo; i <= hi; i++) s += b[i] * b[i];
            return Math.Sqrt(s / (hi - lo + 1));
        }

        public (bool[], double[]) Detect(double[] bytes, double now)
        {
            double[] e = [Energy(bytes, 0, 100), Energy(bytes, 111, 500), Energy(bytes, 501, 1023)];
            for (int i = 0; i < 3; i++)
            {
                hist[i].Add(e[i]);
                if (hist[i].Count > 50) hist[i].RemoveAt(0);
                mean[i] = 0.15 * e[i] + 0.85 * mean[i];
                double dv = e[i] - mean[i];
                vari[i] = 0.15 * dv * dv + 0.85 * vari[i];
            }
            var st = new (double Ratio, double Accel, double Thr)?[3];
            for (int i = 0; i < 3; i++)
            {
                var h = hist[i];
                // A band gives no result until it has 10 frames of history and a positive mean, so
                // it can neither beat nor gain confidence before then.
                if (h.Count < 10 || mean[i] <= 0) continue;
                int k = h.Count;
                double last = lastE[i];
                double prev = k >= 2 ? h[k - 2] : last;
                double prev2 = k >= 3 ? h[k - 3] : prev;
                // Second difference of energy (current − 2 × previous + the one before), positive
                // when energy is rising faster.
                double accel = e[i] - last - (last - prev2);
                double thr = 1.25;
                if (vari[i] > 0)
                {
                    double cv = Math.Sqrt(vari[i]) / mean[i];
                    // The 1.25 threshold is scaled by 1 − 0.3 × the coefficient of variation,
                    // clamped to [0.9, 1.1], so it lies in [1.125, 1.375]; cv = 0.5 gives 1.125.
                    thr = 1.25 * Math.Max(0.9, Math.Min(1.1, 1 - cv * 0.3));
                }
                st[i] = (e[i] / mean[i], accel, thr);
            }
            for (int i = 0; i < 3; i++) lastE[i] = e[i];
            // When two or more bands are above 1.1× their mean, every band's score is raised 15%
            // and beat confidences get 0.15 more.
            int strong = st.Count(m => m.HasValue && m.Value.Ratio > 1.1);
            double multi = strong >= 2 ? 1.15 : 1;
            var isBeat = new bool[3];
            var conf = new double[3];
            for (int i = 0; i < 3; i++)
            {
                if (st[i] is not { } s) continue;
                double boost = s.Accel > 0 ? Math.Min(1.2, 1 + s.Accel * 0.1) : 1;
                double score = s.Ratio * boost * multi;
                // A beat needs the score to reach the threshold and at least 80 ms since that
                // band's last beat.
                if (score >= s.Thr && now - lastBeat[i] >= 80)
                {
                    isBeat[i] = true;
                    // Confidence grows with the excess over the threshold: threshold 1.25 and
                    // score 1.5 give 0.25 / 0.625 = 0.4, plus min(0.3, accel × 0.05) when
                    // accelerating, capped at 1.
                    double x = Math.Min(1, (score - s.Thr) / (s.Thr * 0.5));
                    conf[i] = Math.Min(1, x + (s.Accel > 0 ? Math.Min(0.3, s.Accel * 0.05) : 0) + (strong >= 2 ? 0.15 : 0));
                    lastBeat[i] = now;
                    BeatT[i].Add(now);
                    if (BeatT[i].Count > 30) BeatT[i].RemoveAt(0);
                }
                else if (s.Ratio > 1.05) conf[i] = Math.Min(0.4, (s.Ratio - 1.05) / 0.2);
            }
            return (isBeat, conf);
        }

        /// <summary>
        /// Middle value, or the mean of the two middle values for an even count; the list must not
        /// be empty.
        /// </summary>
        static double Median(List<double> a)
        {
            var s = a.OrderBy(v => v).ToArray();
            int m = s.Length / 2;
            return s.Length % 2 != 0 ? s[m] : (s[m - 1] + s[m]) / 2;
        }

        /// <summary>
        /// Tempo in BPM from beat times in ms; returns 0 with fewer than two times or when no
        /// interval qualifies.
        /// </summary>
        public static double Bpm(List<double> times)
        {
            if (times.Count < 2) return 0;
            var t = times.Skip(Math.Max(0, times.Count - 30)).ToList();
            var iv = new List<double>();
            for (int i = 1; i < t.Count; i++)
            {
                double d = t[i] - t[i - 1];
                // Only intervals between 300 and 1500 ms (40–200 BPM) count.
                if (d > 300 && d < 1500) iv.Add(d);
            }
            if (iv.Count == 0) return 0;
            var use = iv;
            if (iv.Count >= 6)
            {
                var s = iv.OrderBy(v => v).ToArray();
                // Quartiles by truncated index; intervals outside 1.5 × IQR are dropped, but the
                // filter is undone if fewer than 3 intervals remain.
                double q1 = s[(int)(s.Length * 0.25)], q3 = s[(int)(s.Length * 0.75)], iqr = q3 - q1;
                use = iv.Where(v => v >= q1 - 1.5 * iqr && v <= q3 + 1.5 * iqr).ToList();
                if (use.Count < 3) use = iv;
            }
            // Median 500 ms gives 120 BPM.
            double bpm = 60000 / Median(use);
            if (use.Count >= 4)
            {
                var s = use.OrderBy(v => v).ToArray();
                double ratio = s[^1] / s[0];
                // When the longest kept interval is about twice the shortest, the shortest sets
                // the tempo; intervals of 500 and 1000 ms give 120 BPM rather than the median's
                // value.
                if (ratio > 1.8 && ratio < 2.2) bpm = 60000 / s[0];
                else if (ratio > 0.45 && ratio < 0.55) bpm = 60000 / s[^1];
            }
            // Rounded half away from zero and clamped to 40–200.
            return Math.Max(40, Math.Min(200, Math.Round(bpm, MidpointRounding.AwayFromZero)));
        }
    }

    /// <summary>
    /// X runs along the column axis and Y along the row axis, as SoundWave reads them; Start is in
    /// ms, Speed in grid cells per ms, Phase in radians.
    /// </summary>
    readonly record struct Wave(double X, double Y, double Start, double Inten, RGB Color, double MaxR, double Speed, double Phase);
    /// <summary>
    /// Arc of radius R from angle A0 to A1 (radians), stroke width W, color C in 0–255 and opacity
    /// Al.
    /// </summary>
    readonly record struct Arc(double R, double A0, double A1, double W, RGB C, double Al);
    /// <summary>
    /// One aurora band: base height Y as a fraction of the 500-unit canvas, amplitude, two harmonic
    /// weights, phase, drift speed, line width and two colors.
    /// </summary>
    readonly record struct AWave(double Y, double Amp, double H0, double H1, double Ph, double Speed, double Lw, RGB Rgb, RGB Glow);

    /// <summary>
    /// Out holds one color per key index with channels in 0..1; Tick receives a 64-band dB frame
    /// and the time in ms.
    /// </summary>
    public abstract class Sim
    {
        public readonly Grid G;
        public RGB[] Out;
        protected Sim(Grid g) { G = g; Out = new RGB[g.N]; }
        public abstract void Tick(double[] raw, double ms);
    }

    /// <summary>
    /// mode is an index into Modes and theme a three-color entry from Themes.
    /// </summary>
    public sealed class MusicSim(Grid g, int mode, RGB[] theme) : Sim(g) // 音乐律动灯效
    {
        readonly Beat det = new();
        double[] conf = new double[3], bpm = new double[3];
        bool[] isBeat = new bool[3];
        /// <summary>
        /// Fixed seed, so wave placement repeats for the same input sequence.
        /// </summary>
        readonly Rng rng = new(11400714819323198485);
        readonly List<Wave> waves = new();
        readonly Dictionary<int, double> specHist = new();
        /// <summary>
        /// avgBPM averages the three band tempos including zeros; expansion is shared by Central
        /// and RowBeat; inBeat and transStart mark when average confidence last rose above 0.7.
        /// </summary>
        double avgBPM, expansion;
        bool inBeat;
        double transStart;
        double? seqStart, silenceStart;
        RGB? beatColor;
        double lastColorT;
        readonly List<double> sBuf = new();
        double center;

        void Set(int id, double v, RGB c)
        {
            // Keeps the brightest request per key this tick; an equal value does not replace the
            // earlier color.
            if (lit.TryGetValue(id, out var cur) && cur.Item1 >= v) return;   // 取较亮者
            lit[id] = (v, c);
        }
        RGB Tc(double u) => ThemeColor(theme, u).Scale(255);
        /// <summary>
        /// Column position in [0,1]; a single-column grid gives 0.
        /// </summary>
        double ColRatio(int c) => G.Cols > 1 ? Math.Min(1, Math.Max(0, (double)c / (G.Cols - 1))) : 0;
        double Avg => (conf[0] + conf[1] + conf[2]) / 3;

        /// <summary>
        /// Lit keys for the current tick, with intensity and a 0–255 color that may exceed 255
        /// before output clamps it.
        /// </summary>
        readonly Dictionary<int, (double, RGB)> lit = new(); // 本帧点亮键：强度 + 颜色（0–255）

        public override void Tick(double[] raw, double now)
        {
            // With no signal, c stays all zero but beat detection still runs on it, so the means
            // and confidences decay instead of freezing.
            double[]? bytes = WaDb(raw);
            var c = new double[NBins];
            if (bytes != null) for (int i = 0; i < NBins; i++) c[i] = ByteOf(bytes[i]);
            (isBeat, conf) = det.Detect(c, now);
            // Tempo per band, 0 until that band has two beats.
            for (int i = 0; i < 3; i++) bpm[i] = det.BeatT[i].Count >= 2 ? Beat.Bpm(det.BeatT[i]) : 0;

            bool silence = false;
            // Only 5000 ms of continuous zero input sets silence; until then effects keep drawing
            // from the decaying confidences, and any nonzero input restarts the count.
            if (bytes == null || c.All(v => v == 0)) { if (silenceStart is { } s) silence = now - s >= 5000; else silenceStart = now; }
            else silenceStart = null;
            avgBPM = (bpm[0] + bpm[1] + bpm[2]) / 3;
            // inBeat is updated only while some tempo is known; transStart is set once, when
            // average confidence first goes above 0.7.
            if (avgBPM > 0) { if (Avg > 0.7) { if (!inBeat) { inBeat = true; transStart = now; } } else inBeat = false; }
            // Ripples older than 2500 ms are removed before drawing, matching the progress cutoff
            // in SoundWave.
            waves.RemoveAll(w => now - w.Start > 2500);
            lit.Clear();
            seqStart = null;
            if (!silence)
            {
                switch (mode)
                {
                    case 0: Waveform(); break;
                    case 1: Central(); break;
                    case 2: RowBeat(); break;
                    case 3: SoundWave(now); break;
                    // Heart writes its keys at intensity 1 without Set, so SLine's requests
                    // (intensity Avg, at most 1) cannot override them.
                    case 4: Heart(); SLine(); break;
                    default: SLine(); break;
                }
            }
            // 输出：截断到 255 后归一
            Out = new RGB[G.N];
            // Out is a new array each tick, so unlit keys keep the default color and an array
            // returned earlier by Frame is not updated; channels are capped at 255 and then scaled
            // to 0..1.
            foreach (var (id, (v, rgb)) in lit)
                Out[id] = new RGB(Math.Min(255, rgb.R) / 255, Math.Min(255, rgb.G) / 255, Math.Min(255, rgb.B) / 255);
        }

        // 波形跳动
        void Waveform()
        {
            int rowsN = G.Rows.Count;
            // Target height per column in rows, 1.2× SpectrumHeight, then smoothed with
            // 0.2/0.6/0.2 weights, repeating the edge value at both ends.
            var spec = Enumerable.Range(0, G.Cols).Select(c => SpectrumHeight(ColRatio(c), conf, rowsN) * 1.2).ToArray();
            double[] sm = new double[spec.Length];
            for (int i = 0; i < spec.Length; i++)
                sm[i] = (i > 0 ? spec[i - 1] : spec[i]) * 0.2 + spec[i] * 0.6 + (i < spec.Length - 1 ? spec[i + 1] : spec[i]) * 0.2;
            for (int r = 0; r < rowsN; r++)
            {
                // Rows are listed top to bottom, so the last row has level 0 and is lit first as
                // the bar grows.
                double lvl = rowsN - 1 - r;   // 下行最亮
                foreach (var k in G.Rows[r])
                {
                    int c = Math.Max(0, Math.Min(k.Col, G.Cols - 1));
                    double tgt = sm[c];
                    // A stored 0 counts as no history and snaps to the target; otherwise the
                    // height rises 10% of the gap per update and falls only 1%, so bars drop
                    // slowly.
                    double cur = specHist.TryGetValue(c, out var h) && h != 0 ? h : tgt;
                    double nh = Asym(cur, tgt, 0.1, 0.01);   // 升 0.1 / 降 0.01
                    specHist[c] = nh;
                    double v;
                    // With several rows, each level takes 0.85 off the height: height 2 gives v =
                    // 2 on the bottom row, 1.15 one up, 0.3 two up, and nothing above. A lone row
                    // instead uses the squared height clamped to [0,1] and skips values under
                    // 0.08.
                    if (rowsN <= 1) { double vv = Math.Min(1, Math.Max(0, nh)); if (vv < 0.08) continue; v = vv * vv; }
                    else { v = nh - lvl * 0.85; if (v <= 0) continue; }
                    Set(k.Id, v, Tc(ColRatio(c)).Scale(v));
                }
            }
        }

        // 中央律动（expansion 非对称缓动：升 0.25 / 降 0.15）
        void Central()
        {
            // cy uses integer division of the row count; expansion eases toward Avg × Cols × 1.15
            // in columns, rising 25% of the gap per tick and falling 15%.
            double cy = G.Rows.Count / 2, cx = G.HCol;
            expansion = Asym(expansion, Math.Max(0, Avg * G.Cols * 1.15), 0.25, 0.15);
            if (expansion <= 0) return;
            for (int r = 0; r < G.Rows.Count; r++)
                foreach (var k in G.Rows[r])
                {
                    double d = Math.Sqrt((k.Col - cx) * (k.Col - cx) + (r - cy) * (r - cy));
                    if (d > expansion) continue;
                    // Quadratic falloff from the center: with expansion 4, a key 2 cells away gets
                    // 0.75.
                    double v = 1 - Math.Pow(d / expansion, 2);
                    Set(k.Id, v, Tc(ColRatio(k.Col)).Scale(v));
                }
        }

        // 行音柱
        void RowBeat()
        {
            // Bars grow inward from both ends of each row; expansion is measured in columns from
            // the nearer row end.
            expansion = Asym(expansion, Math.Max(0, Avg * G.Cols), 0.25, 0.15);
            if (expansion <= 0) return;
            foreach (var row in G.Rows)
            {
                if (row.Length == 0) continue;
                int l = row.Min(k => k.Col), rt = row.Max(k => k.Col);
                foreach (var k in row)
                {
                    double dist = Math.Min(k.Col - l, rt - k.Col);
                    if (dist >= expansion) continue;
                    // With expansion 3, a key one column from the end gets 1 − (1/3)^1.2 ≈ 0.73.
                    double v = 1 - Math.Pow(dist / expansion, 1.2);
                    Set(k.Id, v, Tc((double)k.Col / (double)(rt == 0 ? 1 : rt)).Scale(v));
                }
            }
        }

        // 音波扩散
        void SoundWave(double now)
        {
            double ab = Avg;
            // Spawn interval is two beats (at least 400 ms), or 800 ms with no tempo, divided by 1
            // + 2 × Avg clamped to [0.5, 3]; 120 BPM and Avg 0.5 give 1000 / 2 = 500 ms.
            double interval = (avgBPM > 0 ? Math.Max(400, 120000.0 / avgBPM) : 800) / Math.Min(3, Math.Max(0.5, 1 + ab * 2));
            // With no ripples the last start counts as 0, so the first ripple spawns once now
            // exceeds the interval.
            if (now - (waves.Count > 0 ? waves[^1].Start : 0) > interval)
            {
                AddWave(now);
                if (ab > 0.7) AddWave(now); // ab>0.7 时双圈
            }
            int rowsN = G.Rows.Count;
            foreach (var w in waves)
            {
                double t = now - w.Start;
                double prog = t / 2500;
                if (prog > 1) continue;
                // Radius in cells grows linearly with age; a ripple stops drawing once it passes
                // MaxR.
                double r = w.Speed * t;
                if (r > w.MaxR) continue;
                double att = (1 - prog) * (1 - prog);
                double beatBoost = 1, durBoost = 1;
                // Right after the confidence rises past 0.7, brightness gets up to +50% and pulse
                // width up to +30%, both fading out over 100 ms.
                if (inBeat) { double e = Math.Min(1, (now - transStart) / 100.0); beatBoost = 1 + (1 - e) * 0.5; durBoost = 1 + (1 - e) * 0.3; }
                double baseV = w.Inten + att + beatBoost;
                // The loop variable row walks columns and c walks grid rows, clipped to the grid.
                int r0 = Math.Max(0, (int)Math.Floor(w.X - r)), r1 = Math.Min(G.Cols - 1, (int)Math.Ceiling(w.X + r));
                int c0 = Math.Max(0, (int)Math.Floor(w.Y - r)), c1 = Math.Min(rowsN - 1, (int)Math.Ceiling(w.Y + r));
                for (int c = c0; c <= c1; c++)
                    for (int row = r0; row <= r1; row++)
                    {
                        double d = Math.Sqrt((row - w.X) * (row - w.X) + (c - w.Y) * (c - w.Y));
                        if (d > r) continue;
                        // Three sine rings across the current radius, offset by the ripple's
                        // phase; brightness also falls by 8% per cell of distance.
                        double ang = (d / r) * 3 * 2 * Math.PI + w.Phase;
                        double v = baseV * ((Math.Abs(Math.Sin(ang)) * 0.5 + 0.5) * durBoost) * Math.Pow(0.92, d);
                        if (v <= 0.2) continue;
                        // 网格点 → 对应行中列号最近的键
                        var targetRow = G.Rows[rowsN - 1 - c];
                        // Grid row c counts from the bottom; the key in that row nearest to the
                        // column is used, only if it is less than 2 columns away.
                        int id = -1; double best = double.PositiveInfinity;
                        foreach (var k in targetRow) { double dd = Math.Abs(k.Col - row); if (dd < best) { best = dd; id = k.Id; } }
                        if (id < 0 || best >= 2) continue;
                        Set(id, v, w.Color.Scale(v));
                    }
            }
        }
        void AddWave(double now)
        {
            double rw = G.Rows.Count, cols = G.Cols;
            // Picks one third of the column range at random, then a column inside it, which also
            // sets the color position.
            int seg = (int)(rng.Next() * 3);
            double third = cols / 3;
            double y = Math.Floor(seg * third + rng.Next() * third);
            var color = Tc(y / cols);
            double x = Math.Floor(rng.Next() * rw);
            // Speed scales with tempo / 120, clamped to 0.5–2.5; at 120 BPM a ripple moves 0.012
            // cells per ms, so with 10 rows and 21 columns it reaches MaxR = 12.6 after 1050 ms.
            double beatFactor = avgBPM > 0 ? Math.Min(2.5, Math.Max(0.5, avgBPM / 120)) : 1;
            double inten = 1.4 * Math.Min(2, Math.Max(0.8, 1 + Avg));   // 增益 1.4×（1+ab）
            waves.Add(new Wave(y, x, now, inten, color, Math.Max(rw, cols) * 0.6, 0.012 * beatFactor, rng.Next() * 2 * Math.PI));
            // At most 6 ripples are kept; the oldest is dropped.
            if (waves.Count > 6) waves.RemoveAt(0);
        }

        // 万键穿心（心形键全亮）
        void Heart()
        {
            foreach (int id in G.Heart) lit[id] = (1, HeartColor.Scale(255));
        }

        // S线律动：中心值逐帧推入 sBuf，按列取相邻两值区间判断是否点亮
        void SLine()
        {
            double ab = Avg;
            int rows = G.Rows.Count;
            // Center eases toward (Avg − 0.4) × 2.8, in [−1.12, 1.68]; Avg 0.4 targets 0.
            center = Asym(center, (ab - 0.4) * 2.8, 0.3, 0.15);   // 非对称：上升 0.3 / 下降 0.15
            // Newest value goes to index 0, so each tick the line shifts one column to the right;
            // Cols + 2 values are kept.
            sBuf.Insert(0, center);
            if (sBuf.Count > G.Cols + 2) sBuf.RemoveAt(sBuf.Count - 1);
            for (int r = 0; r < rows; r++)
            {
                // Vertical position runs 0 on the top row to 1 on the bottom, 0.5 for a single
                // row.
                double y = rows > 1 ? (double)r / (rows - 1) : 0.5;
                foreach (var k in G.Rows[r])
                {
                    double s0 = k.Col < sBuf.Count ? sBuf[k.Col] : 0;   // 越界列=0
                    double s1 = k.Col + 1 < sBuf.Count ? sBuf[k.Col + 1] : s0;
                    double a = 1 + s0, b = 1 + s1;
                    double lo = Math.Min(a, b), hi = Math.Max(a, b);
                    // A key lights when its vertical position is within 0.1 of the span between 1
                    // + the two adjacent buffer values; with a center of 0 the span is exactly 1,
                    // so only rows at 0.9 or below 1.1 light, the bottom row.
                    if (Math.Max(lo - y, y > hi ? y - hi : 0) > 0.1) continue;
                    // Intensity is Avg itself and the color is the unscaled theme color.
                    Set(k.Id, ab, Tc((double)k.Col / G.Cols));
                }
            }
        }
        // 逐键依次点亮（每 150 ms 一键），节拍时换色
        void Sequential(double t, double now)
        {
            // Seven colors sampled evenly along the theme, in 0..1 channels.
            var themeC = Enumerable.Range(0, 7).Select(i => ThemeColor(theme, i / 6.0)).ToArray();
            // On a beat or while inBeat, the color changes at most once per 100 ms; otherwise the
            // previous color is kept.
            if (isBeat.Contains(true) || inBeat)
                if (now - lastColorT > 100) { beatColor = themeC[(int)(rng.Next() * themeC.Length) % themeC.Length]; lastColorT = now; }
            var c = beatColor ?? themeC[(int)(rng.Next() * themeC.Length) % themeC.Length]; beatColor = c;
            int total = G.Rows.Sum(r => r.Length);
            if (total == 0) return;
            // One key at a time, advancing every 150 ms through all keys in row order and wrapping
            // after the last.
            int idx = (int)Math.Floor(t / 150) % total;
            foreach (var row in G.Rows)
            {
                // Any channel above 0 is pushed to full 255, so the key shows a saturated color.
                if (idx < row.Length) { lit[row[idx].Id] = (1, new RGB((c.R > 0 ? 255 : 0), (c.G > 0 ? 255 : 0), (c.B > 0 ? 255 : 0))); return; }
                idx -= row.Length;
            }
        }

    }

    // 等离子环动态灯效
    public sealed class PlasmaSim(Grid g) : Sim(g)
    {
        /// <summary>
        /// Persistent 0–255 color per key, faded each tick before new layers are added, which
        /// leaves trails.
        /// </summary>
        readonly RGB[] buf = new RGB[g.N];                       // 持久色
        double smoothBass, time, elapsed;
        double[]? anSm;
        readonly Rng rng = new(15111065706836454659);
        readonly double[] smoothed = new double[48];             // 平滑频谱

        public override void Tick(double[] raw, double ms)
        {
            // Keeps its own clocks in 16 ms steps: time in seconds for animation, elapsed in ms
            // for the laser rotation.
            time += 0.016; elapsed += 16;
            // 平滑幅度 → dB → 0–255 字节
            var bytes = new double[NBins];
            // Mean byte over bins [a, fl), scaled to 0..1.
            double AvgB(int a, int fl) { double s = 0; for (int i = a; i < fl; i++) s += bytes[i]; return s / (fl - a) / 255; }
            double[]? bins = WaDb(raw);
            if (bins != null)
            {
                // Linear amplitude smoothed 80/20 across ticks, starting from the first non-silent
                // frame; with no signal it decays by 0.8 per tick, and before any signal all bytes
                // stay 0.
                if (anSm == null)
                {
                    anSm = new double[NBins];
                    for (int k = 0; k < NBins; k++) anSm[k] = Math.Pow(10, bins[k] / 20);
                }
                else for (int k = 0; k < NBins; k++) anSm[k] = 0.8 * anSm[k] + 0.2 * Math.Pow(10, bins[k] / 20);
            }
            else if (anSm != null) for (int k = 0; k < NBins; k++) anSm[k] *= 0.8; // 无信号时衰减
            if (anSm != null)
                for (int k = 0; k < NBins; k++)
                    bytes[k] = anSm[k] > 0 ? ByteOf(20 * Math.Log10(anSm[k])) : 0;
            double bass = AvgB(0, 10), mid = AvgB(10, 85), high = AvgB(85, 853);     // 0–200 / 200–2000 / 2000–20000 Hz
            // Hue drifts 20° per second starting at 270°.
            double hue = (270 + time * 20) % 360, sat = 67, lig = 45;
            var main = Hsl(hue, sat, lig);
            // smoothBass moves 25% toward 1.2 × bass each tick.
            smoothBass += (bass * 1.2 - smoothBass) * 0.25;
            // When the average level is under 0.1 the persistent layer halves each tick; otherwise
            // it keeps 85%.
            double bgL = (bass + mid + high) / 3 < 0.1 ? 0.5 : 0.15;
            // Main ring radius is 80 plus up to 40 with bass; the inner area is 54% of it.
            double R = 80 + smoothBass * 40, innerR = R * 0.54;
            double burst = Math.Min(1.2, (bass * 0.9 + mid * 0.5) * 1.2), streamerAlpha = Math.Min(0.5, 0.12 + burst * 0.22);
            double rotScale = time * (1.6 + smoothBass * 2.2);
            var arcs = new List<Arc>();
            // 28 short arcs inside the ring, rotating with time and bass; radius, width and
            // opacity wobble per arc, and arcs with opacity at or below 0.02 are skipped.
            for (int i = 0; i < 28; i++)
            {
                double th = i / 28.0 * Math.PI * 2 + rotScale;
                double rj = Math.Sin(time * 2.4 + i * 1.7) * 0.12 + Math.Sin(time * 3.3 + i * 0.9) * 0.06;
                double rr = innerR * (0.28 + 0.55 * (0.5 + 0.5 * Math.Sin(time * 1.1 + i * 0.65)) + rj);
                double wd = 0.06 + burst * 0.1;
                double alpha = Math.Min(0.42, 0.06 + burst * 0.22) * (0.6 + 0.4 * Math.Sin(i * 3.2 + time * 1.4));
                if (alpha <= 0.02) continue;
                arcs.Add(new Arc(rr, th - wd, th + wd, 0.7 + burst * 1.6,
                    Hsl(hue + 55 + i * 2.2, sat + 10, lig + 14), alpha));
            }
            double outerR0 = R * 0.62, outerR1 = R * 0.98, outerA = Math.Min(0.36, 0.1 + smoothBass * 0.32);
            double radF = (outerR0 + outerR1) / 2, radJ = Math.Max(1, (outerR1 - outerR0) * 0.5);
            double rotS2 = time * (0.9 + smoothBass * 1.2);
            var arcs2 = new List<Arc>();
            // 72 outer arcs sampled from bins at i × 1024 / 72 (integer division), skipped below
            // 0.08; they sit around the middle of the outer band and jitter by up to 0.4 × its
            // half-width.
            for (int i = 0; i < 72; i++)
            {
                double ai = Math.Min(1.2, bytes[i * NBins / 72] / 255 * 1.2);
                if (ai < 0.08) continue;
                double th = i / 72.0 * Math.PI * 2 + rotS2;
                double wd = 0.04 + ai * 0.18;
                double rr = radF + (Math.Sin(time * 2.2 + i * 1.35) * 0.28 + Math.Sin(time * 3.7 + i * 2.1) * 0.12) * radJ;
                arcs2.Add(new Arc(rr, th - wd, th + wd, 0.8 + ai * 2.2,
                    Hsl(hue + 34 + i * 0.8, sat + 10, lig + 18), Math.Min(0.45, 0.08 + ai * 0.32)));
            }
            var fbls = new List<(ValueTuple<double, double>[] Shape, double Str)>();
            // 48 laser lines from the ring outward along their angle; bins at i × 1024 / 48 are
            // smoothed per line and lines at or below 0.15 are skipped.
            for (int i = 0; i < 48; i++)
            {
                double ai = bytes[i * NBins / 48] / 255 * 1.2;
                smoothed[i] += (ai - smoothed[i]) * 0.25;            // 平滑
                double str = smoothed[i];
                if (str <= 0.15) continue;
                // 长度 = smoothed × 225
                double th = i / 48.0 * Math.PI * 2 + elapsed * 0.0002, da = str * 500 * 0.45;
                double stx = 400 + Math.Cos(th) * R, sty = 250 + Math.Sin(th) * R;
                double enx = stx + Math.Cos(th) * da, eny = sty + Math.Sin(th) * da;
                var shape = new (double, double)[6];
                shape[0] = (stx, sty);
                for (int k = 1; k <= 5; k++)
                {
                    double tt = k / 5.0, x = stx + (enx - stx) * tt, y = sty + (eny - sty) * tt;
                    if (k == 5) { shape[k] = (x, y); continue; }            // 末端顶点不抖动
                    // Sideways jitter is perpendicular to the line, scaled by strength and by
                    // sin(tt·π), largest mid-line; the start vertex is fixed at the ring.
                    double jit = (rng.Next() - 0.5) * str * 40 * Math.Sin(tt * Math.PI);
                    shape[k] = (x - Math.Sin(th) * jit, y + Math.Cos(th) * jit);
                }
                fbls.Add((shape, str));
            }
            var cMain = Hsl(hue + 25, sat, Math.Min(100, lig + 18));
            var cAlt = Hsl(hue + 210, sat + 10, lig - 10);
            var cA = Hsl(hue + 10, sat + 12, lig + 10);
            var cB = Hsl(hue + 20, sat, lig + 6);
            var cC = Hsl(hue + 10, sat + 6, lig + 18);
            var cD = Hsl(hue + 6, sat + 10, lig + 14);
            var cE = Hsl(hue + 2, sat, lig + 10);
            var white = new RGB(255, 255, 255);
            // Each key's color is the faded persistent color plus the main ring, a thin ring at
            // 0.6 R, the inner gradient, inner arcs, outer band and arcs, and laser lines, then
            // darkened by distance.
            for (int n = 0; n < G.N; n++)
            {
                var (x, y) = G.Pts[n];
                var c = buf[n].Scale(1 - bgL);                            // 持久层 * (1 - bgLevel)
                double d = Math.Sqrt((x - 400) * (x - 400) + (y - 250) * (y - 250)), th = Math.Atan2(y - 250, x - 400);
                // Main ring width grows from 3 to 7 with bass, and its strength from 0.6 to 1.
                c = AddC(c, main, (0.6 + smoothBass * 0.4) * Cov(Math.Abs(d - R), 3 + smoothBass * 4));
                c = AddC(c, cMain, (0.22 + smoothBass * 0.28) * Cov(Math.Abs(d - R * 0.6), 1.5));
                if (d <= innerR) // 内部径向渐变
                {
                    double tt = Math.Max(0, Math.Min(1, (d - innerR * 0.08) / (innerR * 0.92)));
                    // Inner gradient: from center to 55% of the radius it blends cAlt toward cA
                    // with strength rising from 0.35 to 1 times streamerAlpha; beyond that it
                    // blends cA toward cB with strength falling to 0 at the edge.
                    c = tt < 0.55 ? AddC(c, Lerp3(cAlt, cA, tt / 0.55), streamerAlpha * 0.35 + (streamerAlpha - streamerAlpha * 0.35) * (tt / 0.55))
                                  : AddC(c, Lerp3(cA, cB, (tt - 0.55) / 0.45), streamerAlpha * (1 - (tt - 0.55) / 0.45));
                }
                foreach (var a in arcs) c = AddC(c, a.C, a.Al * Cov(ArcDist(d, th, a.R, a.A0, a.A1, x, y, 400, 250), a.W));
                if (outerR1 > outerR0 + 2)   // 外环三色渐变 + 外圈弧
                {
                    if (d >= outerR0 && d <= outerR1)
                    {
                        // Across the outer band the color runs cC to cD to cE, with strength
                        // peaking at the band's middle.
                        double f = (d - outerR0) / (outerR1 - outerR0);
                        c = f < 0.5 ? AddC(c, Lerp3(cC, cD, f * 2), outerA * f * 2)
                                    : AddC(c, Lerp3(cD, cE, (f - 0.5) * 2), outerA * (1 - f) * 2);
                    }
                    foreach (var a in arcs2)
                        c = AddC(c, a.C, a.Al * Cov(ArcDist(d, th, a.R, a.A0, a.A1, x, y, 400, 250), a.W));
                }
                foreach (var (shape, str) in fbls)   // 激光线
                {
                    double minD2 = double.PositiveInfinity;
                    for (int k = 0; k < shape.Length - 1; k++)
                        minD2 = Math.Min(minD2, SegDist(x, y, shape[k].Item1, shape[k].Item2, shape[k + 1].Item1, shape[k + 1].Item2));
                    // Keys 8 or more units from the line are skipped; closer ones get a wide glow
                    // in the main color and a 1.5-unit white core.
                    if (minD2 >= 8) continue;
                    double a = Math.Min(1, str + 0.2);
                    c = AddC(c, main, a * 0.3 * Cov(minD2, 4 + str * 2));
                    c = AddC(c, white, a * 0.8 * Cov(minD2, 1.5));
                }
                // Darkening starts 150 units from the center and reaches 55% at 350 units.
                double dt2 = 0.55 * Math.Max(0, Math.Min(1, (d - 150) / 200.0));
                c = c.Scale(1 - dt2);
                // The darkened 0–255 color is kept for the next tick's trail, and Out gets the
                // 0..1 version.
                buf[n] = c;
                Out[n] = c.Scale(1.0 / 255);
            }
        }
    }

    // 心形粒子动态灯效
    public sealed class HeartSim(Grid g) : Sim(g)
    {
        /// <summary>
        /// Position and velocity in canvas units per tick, age and lifetime in ms, rotation and
        /// spin in degrees, Sc a size factor and C a 0–255 color.
        /// </summary>
        sealed class Hrt { public double X, Y, Vx, Vy, Age, MaxAge, Rot, Rs, Sc; public RGB C; }
        readonly List<Hrt> hearts = new();
        /// <summary>
        /// last starts far in the past so the first tick bursts.
        /// </summary>
        double last = -10000, elapsed;
        readonly Rng rng = new(2685821657736338717);

        public override void Tick(double[] raw, double ms)
        {
            // The gap is redrawn every tick as 1250–3750 ms, so each tick is a new chance to
            // burst.
            if (elapsed - last >= 2500 * (0.5 + rng.Next()))
            {
                last = elapsed;
                for (int i = 0; i < 12; i++)   // 每次爆发 12 颗
                {
                    // 12 hearts spread evenly around the circle with ±0.25 rad jitter and 2.1–3.9
                    // units per tick; Warm indexes go 0,0,1,2,2,3,4,4,5,6,6,7.
                    double ang = i / 12.0 * Math.PI * 2 + (rng.Next() - 0.5) * 0.5, spd = 3 * (0.7 + rng.Next() * 0.6);
                    hearts.Add(new Hrt { X = 400, Y = 250, Vx = Math.Cos(ang) * spd, Vy = Math.Sin(ang) * spd,
                        MaxAge = 3000 * (0.8 + rng.Next() * 0.4), Rot = rng.Next() * 360, Rs = (rng.Next() - 0.5) * 4,
                        Sc = 0.7 + rng.Next() * 0.6, C = Warm[i * 8 / 12 % 8] });
                }
            }
            elapsed += 16;
            foreach (var p in hearts)
            {
                // Each 16 ms tick adds 0.15 of downward speed, then damps both velocity components
                // by 2%.
                p.Vy += 0.15;             // 重力
                p.Vx *= 0.98; p.Vy *= 0.98;  // 阻尼
                p.X += p.Vx; p.Y += p.Vy; p.Rot += p.Rs; p.Age += 16;
            }
            hearts.RemoveAll(h => h.Age >= h.MaxAge);
            // At most 80 hearts; the oldest are removed first.
            if (hearts.Count > 80) hearts.RemoveRange(0, hearts.Count - 80);
            for (int n = 0; n < G.N; n++)
            {
                var (x, y) = G.Pts[n];
                // Hearts are layered in list order, later ones on top; c accumulates color
                // weighted by alpha and a the combined coverage.
                var c = RGB.Black; double a = 0;
                foreach (var p in hearts)
                {
                    double prog = p.Age / p.MaxAge;
                    double al = prog > 0.7 ? 1 - (prog - 0.7) / 0.3 : 1;    // 末 30% 淡出
                    // Size pulses by ±15% once over the heart's lifetime.
                    double sc = p.Sc * (1 + Math.Sin(prog * Math.PI * 2) * 0.15);
                    double rad = p.Rot * Math.PI / 180;
                    // Maps the key point into the heart's unscaled, unrotated frame by dividing by
                    // the scale and rotating by −Rot.
                    double dx = (x - p.X) / sc, dy = (y - p.Y) / sc;
                    // The outline lies inside its control points' hull (|x| ≤ 40, |y| ≤ 45, so r²
                    // ≤ 3625), so a point at r² ≥ 3700 cannot be inside.
                    if (dx * dx + dy * dy >= 3700) continue;            // 快速半径裁剪
                    double tx = dx * Math.Cos(rad) + dy * Math.Sin(rad), ty = -dx * Math.Sin(rad) + dy * Math.Cos(rad);
                    if (!InHeart(tx, ty)) continue;
                    c = new RGB(p.C.R * al + c.R * (1 - al), p.C.G * al + c.G * (1 - al), p.C.B * al + c.B * (1 - al));
                    a = al + a * (1 - al);
                }
                // Dividing by a removes the coverage weighting, so a lone heart shows its full
                // color until its alpha falls to 10/255 or below, then the key turns black.
                Out[n] = a * 255 > 10 ? c.Scale(1 / a / 255) : RGB.Black;
            }
        }
    }

    // 极光动态灯效（5 条流动波带）
    public sealed class AuroraSim(Grid g) : Sim(g)
    {
        /// <summary>
        /// Persistent 0–255 color per key, kept at 82% each tick so strokes leave trails.
        /// </summary>
        readonly RGB[] buf = new RGB[g.N];                        // 持久色
        double time;
        /// <summary>
        /// Wave shapes are fixed at construction from a seeded generator; only time moves them.
        /// </summary>
        readonly AWave[] waves = InitWaves(new Rng(6364136223846793005));

        static AWave[] InitWaves(Rng rng)
        {
            // Base heights 0.2–0.8 of the canvas (100 to 400 units), phases spread evenly, each
            // wave taking its palette entry by index.
            return Enumerable.Range(0, 5).Select(i => new AWave(
                Y: 0.2 + 0.15 * i, Amp: 28 + rng.Next() * 32, H0: 0.35 + rng.Next() * 0.2, H1: 0.18 + rng.Next() * 0.12,
                Ph: i / 5.0 * Math.PI * 2, Speed: 0.5 + rng.Next() * 0.6, Lw: 1.5 + rng.Next() * 2.5,
                AuroraPal[i].Rgb, AuroraPal[i].Glow)).ToArray();
        }

        public override void Tick(double[] raw, double ms)
        {
            time += 0.016;
            // breathe and mid are slow sine cycles in 0..1; pulse sets overall opacity between 0.5
            // and 1.
            double breathe = (Math.Sin(time * 0.8) + 1) / 2, mid = (Math.Sin(time * 2.1 + 1.3) + 1) / 2;
            double pulse = Math.Min(1, 0.5 + breathe * 0.35 + mid * 0.15);
            double blur = 14 + breathe * 18;
            // 81 samples every 10 units across the 800-unit width; height is a three-harmonic
            // curve around the base, its amplitude raised up to 50% by breathe.
            var pathP = waves.Select(w => Enumerable.Range(0, 81).Select(s =>
            {
                double x = s / 80.0 * 800, u = x / 800 * Math.PI * 4 + time * w.Speed + w.Ph;
                return (x, 500 * w.Y + (w.Amp * Math.Sin(u) + w.Amp * w.H0 * Math.Sin(u * 2.3 + 1.1)
                    + w.Amp * w.H1 * Math.Cos(u * 0.7 + 2.6)) * (1 + breathe * 0.5));   // × (1 + breathe*0.5)
            }).ToArray()).ToArray();
            // Horizontal opacity envelope: 0 to 0.7 over the first 10% of the width, up to 1 by
            // 40%, flat to 60%, down to 0.7 by 90%, to 0 at the edge; x = 40 gives 0.35.
            static double GA(double x) { double t = x / 800; return t < 0.1 ? t / 0.1 * 0.7 : t < 0.4 ? 0.7 + (t - 0.1) / 0.3 * 0.3 : t <= 0.6 ? 1 : t < 0.9 ? 1 - (t - 0.6) / 0.3 * 0.3 : Math.Max(0, (1 - t) / 0.1 * 0.7); }
            var wh = new RGB(255, 255, 255);
            for (int n = 0; n < G.N; n++)
            {
                var (x, y) = G.Pts[n];
                var c = buf[n].Scale(0.82);                        // 持久层 * 0.82
                double a = GA(x);
                for (int i = 0; i < waves.Length; i++)
                {
                    var w = waves[i]; var pth = pathP[i];
                    // Only the 13 segments around the key's own sample index are checked; s1 ≤ 79
                    // keeps s + 1 inside the 81 points.
                    int s0 = Math.Max(0, (int)(x / 800 * 80) - 6), s1 = Math.Min(79, (int)(x / 800 * 80) + 6);
                    double dist = double.PositiveInfinity;
                    for (int s = s0; s <= s1; s++) dist = Math.Min(dist, SegDist(x, y, pth[s].Item1, pth[s].Item2, pth[s + 1].Item1, pth[s + 1].Item2));
                    double lw = w.Lw * (1 + mid * 0.4);             // lineWidth = ... * (1 + mid*0.4)
                    // Three layers per wave: a blurred glow, the colored stroke, and a thin white
                    // core a quarter of the stroke width.
                    c = Over(c, w.Glow, 0.9 * pulse * a * BlurCov(dist, lw, blur));   // 辉光
                    c = Over(c, w.Rgb, pulse * a * Cov(dist, lw));               // 描边
                    c = Over(c, wh, pulse * 0.35 * Cov(dist, Math.Max(0.5, lw * 0.25)));  // lineWidth*0.25 白线
                }
                // Keys within 75 units of the top or bottom edge lose up to 70% of their color
                // toward the edge.
                double fade = y < 75 ? 0.7 * (1 - y / 75) : y > 425 ? 0.7 * (y - 425) / 75 : 0;  // 上下边缘淡出
                c = c.Scale(1 - fade);
                buf[n] = c;
                Out[n] = c.Scale(1.0 / 255);
            }
        }
    }
}
