namespace DeviceBattery;
using static PetFx;

internal static class PetFx
{
    public static double Clamp(double x, double a = 0, double b = 1) => Math.Min(b, Math.Max(a, x));
    static double Sm(double a, double b, double x) { var t = Clamp((x - a) / (b - a)); return t * t * (3 - 2 * t); }
    static (double, double, double) Mix((double, double, double) a, (double, double, double) b, double t) => (a.Item1 + (b.Item1 - a.Item1) * t, a.Item2 + (b.Item2 - a.Item2) * t, a.Item3 + (b.Item3 - a.Item3) * t);
    static (double, double, double) Sc((double, double, double) a, double k) => (a.Item1 * k, a.Item2 * k, a.Item3 * k);
    /// <summary>
    /// C# % keeps the sign of the dividend, so a negative remainder is shifted up by b. Adding b to
    /// a tiny negative m can round to exactly b, so that case returns 0 to keep the result in
    /// [0,b). Example: Fm(-1, 3) = 2.
    /// </summary>
    static double Fm(double a, double b) { var m = a % b; m = m < 0 ? m + b : m; return m >= b ? 0 : m; }     // fract 形 mod → [0,b)
    static double Hy(double a, double b) => Math.Sqrt(a * a + b * b);
    // Math.floor 形：钳住，非有限值兜底 0
    public static long Fl(double x) { if (!double.IsFinite(x)) return 0; return (long)Math.Floor(Math.Max(-1e15, Math.Min(1e15, x))); }
    // 32 位整数散列 + 随机源（结果可复现）
    static double H(long a, long b = 0, long c = 0)
    {
        // Inputs are cut to 32 bits and the products rely on uint wrap-around. Dividing by 2^32
        // keeps the result in [0,1). The same arguments give the same value every frame, so hashed
        // stars, flakes and grains stay in place.
        uint x = (uint)a * 2654435761u ^ (uint)b * 2246822519u ^ (uint)c * 3266489917u;
        uint y = (x ^ (x >> 16)) * 2146121005u, z = (y ^ (y >> 15)) * 2221713035u;
        return (z ^ (z >> 16)) / 4294967296.0;
    }
    static (double, double, double) Hex(int v) => ((v >> 16 & 255) / 255.0, (v >> 8 & 255) / 255.0, (v & 255) / 255.0);
    static double Min3(double a, double b, double c) => Math.Min(Math.Min(a, b), c);
    // ── SDF 图元（亚像素精度）────────────────────────────────────────
    static double DCircle(double x, double y, double cx, double cy, double r) => Hy(x - cx, y - cy) - r;
    /// <summary>
    /// Scaling by the smaller radius gives an approximate distance that is exact only for circles.
    /// A zero radius would divide by zero.
    /// </summary>
    static double DEll(double x, double y, double cx, double cy, double rx, double ry)
        => (Hy((x - cx) / rx, (y - cy) / ry) - 1) * Math.Min(rx, ry);
    static double DEllR(double x, double y, double cx, double cy, double rx, double ry, double a)
    { double ca = Math.Cos(a), s = Math.Sin(a), X = x - cx, Y = y - cy; return DEll(X * ca + Y * s, -X * s + Y * ca, 0, 0, rx, ry); }
    static double DSeg(double x, double y, double ax, double ay, double bx, double by, double r)
    {
        double X = x - ax, Y = y - ay, dx = bx - ax, dy = by - ay;
        // The floor keeps a zero-length segment from dividing by zero; it then draws a circle of
        // radius r.
        double t = Clamp((X * dx + Y * dy) / Math.Max(1e-9, dx * dx + dy * dy));
        return Hy(X - dx * t, Y - dy * t) - r;
    }
    static double DTri(double x, double y, double ax, double ay, double bx, double by, double cx, double cy)
    {
        double e0x = bx - ax, e0y = by - ay, e1x = cx - bx, e1y = cy - by, e2x = ax - cx, e2y = ay - cy;
        double x0 = x - ax, y0 = y - ay, x1 = x - bx, y1 = y - by, x2 = x - cx, y2 = y - cy;
        double pq0x = x0 - e0x * Clamp((x0 * e0x + y0 * e0y) / (e0x * e0x + e0y * e0y));
        double pq0y = y0 - e0y * Clamp((x0 * e0x + y0 * e0y) / (e0x * e0x + e0y * e0y));
        double pq1x = x1 - e1x * Clamp((x1 * e1x + y1 * e1y) / (e1x * e1x + e1y * e1y));
        double pq1y = y1 - e1y * Clamp((x1 * e1x + y1 * e1y) / (e1x * e1x + e1y * e1y));
        double pq2x = x2 - e2x * Clamp((x2 * e2x + y2 * e2y) / (e2x * e2x + e2y * e2y));
        double pq2y = y2 - e2y * Clamp((x2 * e2x + y2 * e2y) / (e2x * e2x + e2y * e2y));
        // The orientation sign makes the inside test hold for either vertex order. The cat's ears
        // list their vertices mirrored.
        double s = e0x * e2y - e0y * e2x > 0 ? 1 : -1;
        double d = Min3(pq0x * pq0x + pq0y * pq0y, pq1x * pq1x + pq1y * pq1y, pq2x * pq2x + pq2y * pq2y);
        double c0 = s * (x0 * e0y - y0 * e0x), c1 = s * (x1 * e1y - y1 * e1x), c2 = s * (x2 * e2y - y2 * e2x);
        return c0 >= 0 && c1 >= 0 && c2 >= 0 ? -Math.Sqrt(d) : Math.Sqrt(d);
    }
    static bool AlphaCode(int c) => (c >= 4 && c <= 57) || (c >= 224 && c <= 231);

    public static readonly string[] Names = { "甩尾橘猫", "吐舌小狗", "摇摆企鹅", "啄米小鸡", "飘飘幽灵", "跳跳青蛙", "喷水鲸鱼" };
    public static readonly string[] Ids = { "cat", "dog", "penguin", "chick", "ghost", "frog", "whale" };
    public static readonly string[][] SkinNames =
    {
        new[] { "橘猫", "蓝灰猫", "黑猫", "白猫" }, new[] { "焦糖", "奶白", "可可" }, new[] { "深海蓝", "樱花粉", "薄荷绿" },
        new[] { "嫩黄", "奶白", "樱花粉" }, new[] { "月白", "薄荷", "粉紫" }, new[] { "翠绿", "青柠", "金黄" }, new[] { "蓝鲸", "粉鲸", "黑白鲸" }
    };

    public readonly record struct Key(int Code, double X0, double Y0, double X1, double Y1);
    public sealed class Geo
    {
        public double[] U = Array.Empty<double>(), V = Array.Empty<double>();
        public double Cx, S = 1, Ux = 1, UMin = -7.5, UMax = 7.5, Fw = 0.62;
        public bool Rows6 = true;
        public double[][] RowU = Array.Empty<double[]>();
        public double Uof(double x) => (x - Cx) / Ux / S;                      // 像素→网格U（自建坐标）
        /// <summary>
        /// The result times S is always a whole row index, so Snap on the returned v finds the same
        /// row. Example with S = 0.8: Sv(3) floors 2.75 to 2, giving 2.5; Sv(4) floors 3.55 to 3,
        /// giving 3.75. With S = 1, Sv(3) = 3.
        /// </summary>
        public double Sv(double v) => Fl(v * S - 0.15 + 0.5) / S;              // 垂直窗位移对齐行心（跨行精灵不跳条）
        public double Snap(double u, double v)                                  // 水平吸附（自建行表）
        {
            long r = Fl(v * S + 0.5);                                           // 垂直窗吸附，保证按行表查行心
            // A row outside the table leaves u unchanged. Only centres within 0.75/S win, and with
            // ties the first (leftmost) wins.
            if (r < 0 || r >= RowU.Length) return u;
            double best = u, bd = 0.75 / S;
            foreach (var q in RowU[r]) if (Math.Abs(q - u) < bd) { bd = Math.Abs(q - u); best = q; }
            return best;
        }
    }
    /// <summary>按键反应：最近一次按键的水平位置（U）及距今时间（Age、Hop）。</summary>
    public struct Poke { public double U; public double Age, Hop; public Poke() { Age = 99; Hop = 99; } }
    public struct Opt { public int Skin, Bg; public bool React; public Opt() { React = true; } }

    public static Geo GeoOf(Key[] ks)
    {
        var g = new Geo(); int n = ks.Length;
        if (n == 0) return g;
        var hs = ks.Select(k => k.Y1 - k.Y0).OrderBy(x => x).ToArray();
        double hMed = Math.Max(1e-6, hs[n / 2]);
        // Keys taller than 1.35 median heights are left out so their centres cannot form a row
        // between two real rows.
        var bl = ks.Where(k => k.Y1 - k.Y0 <= hMed * 1.35).Select(k => (k.Y0 + k.Y1) / 2).OrderBy(x => x).ToArray();
        var cs = new List<double>(); double s = 0, c = 0, prevC = -1e18;
        foreach (var y in bl)
        {
            // Sorted key centres start a new row wherever the gap exceeds 0.45 median heights.
            // Each row centre is the mean of its members. Example with hMed 18: centres 10, 11,
            // 30, 31 give rows 10.5 and 30.5.
            if (c > 0 && y - prevC > hMed * 0.45) { cs.Add(s / c); s = 0; c = 0; }
            s += y; c++; prevC = y;
        }
        if (c > 0) cs.Add(s / c);
        // Keeps rc non-empty so ToG can index rc[0].
        if (cs.Count == 0) cs.Add((ks[0].Y0 + ks[0].Y1) / 2);
        double[] rc = cs.ToArray();
        int rows = rc.Length;

        // Row centres map to whole numbers, and y between them is interpolated. Outside the first
        // and last rows the edge spacing is extended. Example with rc = {10, 30, 50}: y = 40 gives
        // 1.5 and y = 0 gives -0.5. Rows are more than 0.45 hMed apart, so no divisor is zero.
        double ToG(double y)
        {                                                                      // 分段线性，边界线性外推
            if (rows == 1) return (y - rc[0]) / hMed;
            if (y <= rc[0]) return (y - rc[0]) / (rc[1] - rc[0]);
            if (y >= rc[rows - 1]) return (rows - 1) + (y - rc[rows - 1]) / (rc[rows - 1] - rc[rows - 2]);
            // i stops at rows-2 so rc[i+1] always exists.
            int i = 0; while (i < rows - 2 && y > rc[i + 1]) i++;
            return i + (y - rc[i]) / (rc[i + 1] - rc[i]);
        }
        var cnt = new int[rc.Length];
        // The row holding the most keys with codes 30–39 becomes the reference row best.
        foreach (var k in ks) if (k.Code >= 30 && k.Code <= 39)
            { long r = Fl(ToG((k.Y0 + k.Y1) / 2) + 0.5); if (r >= 0 && r < rc.Length) cnt[r]++; }
        int best = -1; int bc = 0;
        for (int i = 0; i < cnt.Length; i++) if (cnt[i] > bc) { bc = cnt[i]; best = i; }
        // With no such keys, the fifth row from the bottom is used, or row 0 on short layouts.
        if (best < 0) best = Math.Max(0, rc.Length - 5);
        // A row above best only counts if it lies within 2.4 median heights. In that case it
        // becomes V = 0 (bas = best-1).
        g.Rows6 = best >= 1 && (rc[best] - rc[best - 1] < hMed * 2.4);
        // S divides both U and V. With S = 0.8, a shape 5 units tall covers only 4 key rows.
        g.S = g.Rows6 ? 1 : 0.8;
        int bas = g.Rows6 ? best - 1 : best;
        double amin = 1e18, amax = -1e18, kxmin = 1e18, kxmax = -1e18; int acnt = 0;
        foreach (var k in ks)
        {
            kxmin = Math.Min(kxmin, k.X0); kxmax = Math.Max(kxmax, k.X1);
            long r = Fl(ToG((k.Y0 + k.Y1) / 2) + 0.5);
            if (AlphaCode(k.Code) && r >= best && r <= best + 3)
            { amin = Math.Min(amin, k.X0); amax = Math.Max(amax, k.X1); acnt++; }
        }
        // Needs at least 10 keys with AlphaCode codes in rows best..best+3. Their span is set to
        // 15 U, so at S = 1 it runs from -7.5 to 7.5, matching the defaults.
        if (acnt >= 10 && amax > amin) { g.Cx = (amin + amax) / 2; g.Ux = (amax - amin) / 15; }
        else { g.Cx = (kxmin + kxmax) / 2; g.Ux = hMed * 1.05; }
        g.U = ks.Select(k => ((k.X0 + k.X1) / 2 - g.Cx) / g.Ux / g.S).ToArray();
        g.V = ks.Select(k => (ToG((k.Y0 + k.Y1) / 2) - bas) / g.S).ToArray();
        g.UMin = (kxmin - g.Cx) / g.Ux / g.S; g.UMax = (kxmax - g.Cx) / g.Ux / g.S;
        // Fw is the antialias width. Callers use Clamp(0.5 - d/fw): at fw 0.45, d = 0 gives 0.5
        // coverage and d = 0.1 gives about 0.28. It widens as S shrinks.
        g.Fw = 0.45 / g.S;
        var rr = new List<double>[6]; for (int i = 0; i < 6; i++) rr[i] = new();
        for (int i = 0; i < n; i++)
        {
            // Only rows 0–5 are tabled, and tall keys are skipped as in row finding. Snap leaves u
            // unchanged elsewhere.
            long vr = Fl(g.V[i] * g.S + 0.5);
            if (vr >= 0 && vr < 6 && ks[i].Y1 - ks[i].Y0 <= hMed * 1.35) rr[vr].Add(g.U[i]);
        }
        g.RowU = rr.Select(l => l.OrderBy(x => x).ToArray()).ToArray();
        return g;
    }

    /// <summary>
    /// xs and ts are read as parallel arrays. Only presses from the last 8 s, and none in the
    /// future, count. With none, Age and Hop stay 99, past every reaction window, so GazeW and Bump
    /// give 0.
    /// </summary>
    public static Poke PokeOf(double[] xs, double[] ts, double now, Geo g)
    {
        double last = -1e18, hop = -1e18; var p = new Poke();
        foreach (var i in Enumerable.Range(0, ts.Length).Where(i => now - ts[i] >= 0 && now - ts[i] < 8)
                                                        .OrderBy(i => ts[i]).ToArray())
        {
            // A press restarts the hop only if it comes at least 1.1 s after the previous hop
            // start. Presses at 0, 0.5 and 1.2 s start hops at 0 and 1.2.
            if (ts[i] - hop >= 1.1) hop = ts[i];
            // With equal times, >= lets the press sorted later set U.
            if (ts[i] >= last) { last = ts[i]; p.U = g.Uof(xs[i]); }
        }
        if (last > -1e17) { p.Age = now - last; p.Hop = now - hop; }
        return p;
    }

    // ── Helpers ─────────────────────────────────────────────────────────
    private static double GazeW(Poke p) => Sm(0, (0.12), p.Age) * (1 - Sm(1.6, 2.4, p.Age));
    /// <summary>
    /// Half-sine from 0 up to 1 and back to 0 over dur, and 0 outside. Bump(0.45, 0.9) = 1.
    /// </summary>
    private static double Bump(double age, double dur) => (!(age < 0) && !(age > dur)) ? Math.Sin(Math.PI * age / dur) : 0;
    /// <summary>
    /// Time is split into 3.2 s slots with one blink per slot, centred 0.6 to 2.6 s into it,
    /// dipping linearly to 0 over ±0.11 s. A quarter of the slots add a second blink 0.36 s later.
    /// The latest possible blink ends by 3.07 s, so only slot k ever needs checking. Returns 1 when
    /// the eye is open and 0 when it is closed. Each pet passes its own seed so blinks differ
    /// between pets.
    /// </summary>
    private static double Blink(double t, long seed)
    {
        long k = Fl(t / 3.2);
        double c = k * 3.2 + 0.6 + 2.0 * H(k, seed, 0);
        double b = 1 - Math.Max(0, 1 - Math.Abs(t - c) / 0.11);
        if (H(k, seed, 1) < 0.25) b = Math.Min(b, 1 - Math.Max(0, 1 - Math.Abs(t - c - 0.36) / 0.11));
        return b;
    }

    // 巡逻：a→b 移动 v、在两端停顿 pause，±1 = 朝右/左走，带行走相位
    private static (double X, double Dir, double P) Patrol(double t, double a, double b, double v, double pause)
    {
        // Width is floored at 0.01 so travel time stays positive when b <= a. The period is two
        // walks plus two pauses. Example: a = -4.7, b = 4.7, v = 0.9, pause 1.8 gives tT ≈ 10.44 s
        // and T ≈ 24.49 s. P grows from 0 to 2w as walking distance, so step phase runs on across
        // the turn.
        double w = Math.Max(0.01, b - a), tT = w / v, T = 2 * (tT + pause);
        double ph = Fm(t, T);
        if (ph < tT) return (a + ph * v, 1, ph * v);
        if (ph < tT + pause) return (b, 1, w);
        if (ph < 2 * tT + pause) return (b - (ph - tT - pause) * v, -1, w + (ph - tT - pause) * v);
        return (a, -1, 2 * w);
    }

    /// <summary>
    /// Bg 1 gives black. Otherwise the colour runs over v 0..5.
    /// </summary>
    private static (double, double, double) BgGrad(Opt o, double v, (double, double, double) top, (double, double, double) bot)
        => o.Bg == 1 ? (0, 0, 0) : Mix(top, bot, Clamp(v / 5.0));

    /// <summary>逐帧采样器：按种类返回 (u, v) → RGB 的着色函数。</summary>
    public static Func<double, double, (double, double, double)> Frame(int kind, double t, Geo g, Opt o, Poke pk) => kind switch
    {
        0 => Cat(t, g, o, pk), 1 => Dog(t, g, o, pk), 2 => Penguin(t, g, o, pk), 3 => Chick(t, g, o, pk),
        4 => Ghost(t, g, o, pk), 5 => Frog(t, g, o, pk), 6 => Whale(t, g, o, pk), _ => (_, __) => (0, 0, 0)
    };
    /// <summary>
    /// Out-of-range skins fall back to the first or last palette.
    /// </summary>
    private static (double, double, double)[] Pick(int[][] a, int i) => a[Math.Min(a.Length - 1, Math.Max(0, i))].Select(Hex).ToArray();
    /// <summary>
    /// Cut off beyond squared distance 2.5, where the value is already about 0.00025.
    /// </summary>
    private static double Dot(double u, double v, double x, double y) { double d = (u - x) * (u - x) + (v - y) * (v - y); return d > 2.5 ? 0 : Math.Exp(-d / 0.3); }

    // ════ 甩尾橘猫 ════
    private static Func<double, double, (double, double, double)> Cat(double t, Geo g, Opt o, Poke pk)
    {
        var o2 = o;
        var pal = Pick(new[] { new[] { 0xFF6A05, 0x8C2400, 0x001004, 0xFF4070 }, new[] { 0x5A7FD8, 0x26386E, 0x000000, 0xFF5080 }, new[] { 0x281450, 0x281450, 0xB4FF00, 0xFF4C80 }, new[] { 0xF2E6D9, 0xF2E6D9, 0x0058FF, 0xFF6088 } }, o2.Skin);
        var (fur, stripe, eye, nose) = (pal[0], pal[1], pal[2], pal[3]);
        var whisk = (0.5, 0.46, 0.42);
        double fw = g.Fw, hx = -1.0;
        double gw = o2.React ? GazeW(pk) : 0, open = Blink(t, 11), perk = o2.React ? 0.35 * Bump(pk.Hop, 0.9) : 0;
        double gz = Clamp((pk.U - hx) / 5, -1, 1) * gw, sc = o2.React ? 1 - Sm(1.5, 2.5, pk.Age) : 0;
        // The ear twitches once per 7.3 s, peaking at 0.45 at 3.1 s in, over ±0.16 s.
        double wag = 0.30 * Math.Sin(t * 1.7) + 0.08 * Math.Sin(t * 0.63) + 0.22 * sc * Math.Sin(t * 5.2), pc = Math.Max(0, 1 - Math.Abs(Fm(t, 7.3) - 3.1) / 0.16) * 0.45;
        // 尾巴 SDF 架构（折线段＝长度守恒的骨骼）
        double bx = hx + 3.2, by = 4.9, jx = hx + 5.0, jy = 4.8, kx = jx + 0.90 * Math.Cos(wag) + 1.6 * Math.Sin(wag), ky = jy - 1.6 * Math.Cos(wag) + 0.9 * Math.Sin(wag), wp = wag * 1.7, tx = kx - 0.55 * Math.Cos(wp) + 1.0 * Math.Sin(wp), ty = ky - 1.0 * Math.Cos(wp) - 0.55 * Math.Sin(wp);
        // Features snap to key rows and centres so they light whole keys. Gaze is added after
        // snapping so it isn't pulled back.
        double ey = g.Sv(3), ny = g.Sv(4), exL = g.Snap(hx - 1.65, ey) + gz * 0.45, exR = g.Snap(hx + 1.65, ey) + gz * 0.45, nx = g.Snap(hx, ny) + gz * 0.2;
        double Sm666(double d) => Clamp(0.5 - d / fw);
        return (x, v) =>
        {
            var bg = BgGrad(o2, v, (0, 0.006, 0.03), (0.035, 0.018, 0.040));
            double dS = Min3(DSeg(x, v, bx, by, jx, jy, .48), DSeg(x, v, jx, jy, kx, ky, .48), DSeg(x, v, kx, ky, tx, ty, .45));
            bg = Mix(bg, fur, Sm666(dS));
            double eL = DTri(x, v, hx - 2.6, -0.5 - perk, hx - 3.9, 2.4, hx - 1.15, 2.1), eR = DTri(x, v, hx + 2.6 + pc, -0.5 - perk + pc * 0.4, hx + 1.15, 2.1, hx + 3.9, 2.4);
            double head = DEll(x, v, hx, 3.55, 3.7, 1.8), furC = Min3(head, eL, eR); bg = Mix(bg, fur, Sm666(furC));
            foreach (var dx in new[] { -0.9, 0.0, 0.9 }) bg = Mix(bg, stripe, Sm666(DSeg(x, v, hx + dx, 1.85, hx + dx * 0.85, 2.3, .22)));
            double wl = Math.Min(Math.Min(DSeg(x, v, hx - 3.9, 3.1, hx - 5.0, 2.85, .2), DSeg(x, v, hx - 3.75, 4.05, hx - 4.9, 4.35, .2)),
                                 Math.Min(DSeg(x, v, hx + 3.9, 3.1, hx + 5.0, 2.85, .2), DSeg(x, v, hx + 3.75, 4.05, hx + 4.9, 4.35, .2)));
            bg = Mix(bg, whisk, Sm666(wl));
            // Eye height is floored at 0.03 so a closed eye never gives DEll a zero radius.
            // Scaling the distance by 1.6 sharpens the edge.
            double ew = Math.Min(DEll(x, v, exL, ey, 0.72, Math.Max(0.03, .72 * open)), DEll(x, v, exR, ey, 0.72, Math.Max(0.03, .72 * open)));
            bg = Mix(bg, eye, Sm666(ew * 1.6)); bg = Mix(bg, nose, Sm666(DEll(x, v, nx, ny, .55, .42)));
            return bg;
        };
    }

    // ════ 吐舌小狗 ════
    private static Func<double, double, (double, double, double)> Dog(double t, Geo g, Opt o, Poke pk)
    {
        var o2 = o; var pal = Pick(new[] { new[] { 0xFF8A1A, 0x7A2A04, 0xFFE2B8 }, new[] { 0xF0EAE0, 0xC06A28, 0xFFFFFF }, new[] { 0x6A2A08, 0x2A0C02, 0xFFB070 } }, o2.Skin);
        var (face, ear, muz) = (pal[0], pal[1], pal[2]);
        var dark2 = (0.012, 0.004, 0d); var tongue = (1d, 0.12, 0.3);
        double fw = g.Fw, hx = -0.6, tbx = hx + 3.9, tby = 4.5;
        double gw = o2.React ? GazeW(pk) : 0, open = Blink(t, 23), pop = o2.React ? Bump(pk.Hop, 0.8) : 0, gz = Clamp((pk.U - hx) / 5, -1, 1) * gw;
        double pant = 0.5 + 0.5 * Math.Sin(t * 2 * Math.PI * 1.4), wag = 0.55 * Math.Sin(t * 2 * Math.PI * 1.1) + (o2.React ? 0.25 * (1 - Sm(1.5, 2.5, pk.Age)) * Math.Sin(t * 13) : 0);
        double ey = g.Sv(2), ny = g.Sv(3), ty = g.Sv(4);
        double ea = 0.28 - 0.06 * pant - 0.35 * pop, exL = g.Snap(hx - 1.35, ey) + gz * 0.4, exR = g.Snap(hx + 1.35, ey) + gz * 0.4, nx = g.Snap(hx, ny) + gz * 0.15;
        double tgx = g.Snap(hx, ty), ttx = tbx + 1.2 * Math.Sin(0.5 + wag), tty = tby - 1.6 * Math.Cos(0.5 + wag);
        double Sm666W(double d) => Clamp(0.5 - d / fw);
        return (x, v) =>
        {
            var bg = Mix(Mix(BgGrad(o2, v, (0.01, 0.005, 0.02), (0.05, 0.025, 0.006)), face, Sm666W(DSeg(x, v, tbx, tby, ttx, tty, .45))),
                         face, Sm666W(DEll(x, v, hx, 2.75, 3d, 1.85)));
            var earP = Math.Min(DEllR(x, v, hx - 3.15, 2.55, .9, 1.75, ea), DEllR(x, v, hx + 3.15, 2.55, .9, 1.75, -ea));
            var c = Mix(Mix(bg, ear, Sm666W(earP)), muz, Sm666W(DEll(x, v, hx, 3.55, 1.85, .95)));
            double e = Math.Max(0.03, .62 * open);
            var o3 = Mix(Mix(Mix(c, dark2, Sm666W(Math.Min(DEll(x, v, exL, ey, .62, e), DEll(x, v, exR, ey, .62, e)) * 1.6)), dark2, Sm666W(DEll(x, v, nx, ny, .62, .45) * 1.4)),
                         tongue, Sm666W(DEll(x, v, tgx, ty + 0.05 + .25 * pant, .48, .4 + .12 * pant)));
            return o3;
        };
    }

    // ════ 摇摆企鹅：左右巡逻，走动时摇摆 + 冰雪 ════
    private static Func<double, double, (double, double, double)> Penguin(double t, Geo g, Opt o, Poke pk)
    {
        var o2 = o;
        var pal = Pick(new[] { new[] { 0x0A2A9A, 0xE6F0FF, 0xFF6A00 }, new[] { 0xC0206A, 0xFFE6F0, 0xFF8A00 }, new[] { 0x00806A, 0xE6FFF6, 0xFF7A00 } }, o2.Skin);
        var (body, belly, beak) = (pal[0], Sc(pal[1], 0.6), pal[2]);
        var white = (0.85, 0.85, 0.85);
        bool snow = o2.Bg == 0;
        var (X, dir, ph) = Patrol(t, g.UMin + 2.8, g.UMax - 2.8, 0.9, 1.8);
        // walk is 1 only strictly between the ends, so sway and feet stop during pauses. One
        // half-step spans 0.55 units.
        double lo = g.UMin + 2.8, hi = g.UMax - 2.8, walk = X > lo + 1e-6 && X < hi - 1e-6 ? 1 : 0, step = ph / 0.55 * Math.PI;
        double fw = g.Fw, pop = o2.React ? Bump(pk.Hop, 0.9) : 0, hop = o2.React ? 0.7 * Bump(pk.Hop, 0.45) : 0, sway = 0.13 * Math.Sin(step) * walk, ct = Math.Cos(sway), st = Math.Sin(sway), faceSw = 0.25 + 0.9 * pop * Math.Abs(Math.Sin(t * 14)) + 0.12 * (1 - walk) * Math.Max(0, Math.Sin(t * 3));
        double lift0 = 0.3 * Math.Max(0, Math.Sin(step)) * walk, lift1 = 0.3 * Math.Max(0, -Math.Sin(step)) * walk;
        // Gaze is multiplied by dir because local x is mirrored.
        double gz0 = o2.React ? Clamp((pk.U - X) / 4, -1, 1) * GazeW(pk) * dir : 0, W = g.UMax - g.UMin;
        double Sm666(double d) => Clamp(0.5 - d / fw);
        return (x, v) =>
        {
            var bg = BgGrad(o2, v, (0, 0.008, 0.04), (0.02, 0.05, 0.09));
            if (snow)
            {
                bg = Mix(bg, (0.10, 0.14, 0.20), Sm(4.55, 4.85, v));
                double acc = 0;
                for (int i = 0; i < 6; i++)
                {
                    double x0 = g.UMin + H(i, 7) * W + 0.4 * Math.Sin(t * 0.7 + i), spd = 0.35 + 0.2 * H(i, 8), phase = H(i, 9) * 6.0;
                    // Each flake falls at a hashed speed and wraps every 6.5 units, starting at v
                    // = -1.
                    double drop = Fm(t * spd + phase, 6.5) - 1.0;
                    acc += Dot(x, v, x0, drop) * 0.35;
                }
                bg = Mix(bg, (0.75, 0.82, 1.0), Math.Min(.4, acc));
            }
            // Mirrored to face the walk and rotated by sway about foot level v = 5.2.
            double lx = (x - X) * dir, ly = v - 5.2 + hop, gx = lx * ct + ly * st, gy = -lx * st + ly * ct + 5.2;
            // 脚 → 鳍与身体 → 肚皮 → 眼 → 喙
            double dB = Math.Min(DEll(gx, gy, -.65, 5.3 - lift1, .5, .32), DEll(gx, gy, .75, 5.3 - lift0, .5, .32));
            bg = Mix(bg, beak, Sm666(dB));
            double df = Math.Min(DSeg(gx, gy, -1.9, 2.5, -1.9 - .9 * Math.Sin(faceSw), 2.5 + 1.4 * Math.Cos(faceSw), .34),
                                 DSeg(gx, gy, 1.9, 2.5, 1.9 + .9 * Math.Sin(faceSw), 2.5 + 1.4 * Math.Cos(faceSw), .34));
            bg = Mix(bg, body, Sm666(Math.Min(df, DEll(gx, gy, 0, 2.95, 2.2, 2.15))));
            bg = Mix(bg, belly, Sm666(DEll(gx, gy, .3, 3.6, 1.45, 1.45)));
            bg = Mix(bg, white, Sm666(Math.Min(DCircle(gx, gy, -.55 + gz0 * .3, 1.4, .38), DCircle(gx, gy, .85 + gz0 * .3, 1.4, .38)) * 1.4));
            bg = Mix(bg, beak, Sm666(DEll(gx, gy, 1.75, 2.2, .7, .32)));
            return bg;
        };
    }

    // ════ 啄米小鸡 ════
    private static Func<double, double, (double, double, double)> Chick(double t, Geo gm, Opt o, Poke pk)
    {
        var o2 = o;
        var pal = Pick(new[] { new[] { 0xFFC000, 0xFF7A00, 0xFF3C00 }, new[] { 0xFFF0D8, 0xE0B080, 0xFF5000 }, new[] { 0xFF6A9A, 0xD02860, 0xFF5A00 } }, o2.Skin);
        var (body, wing, beak) = (pal[0], pal[1], pal[2]);
        var dark = (0.01, 0.005, 0d);
        bool grains = o2.Bg == 0;
        // Each 4 s cycle pecks during 0–2.4 s and walks during 2.6–3.2 s.
        double fw = gm.Fw, peck = 4.0, ph = t / peck, nx = Fl(ph), p = t - nx * peck;
        double walk0 = Clamp((p - 2.6) / 0.6), lo = gm.UMin + 2.4, hi = gm.UMax - 3.0, span = Math.Max(0.01, hi - lo);
        // Each cycle advances 1.5 units along a path folded into a back-and-forth over span.
        // Example with span 10: dist 13 gives X = hi - 3 moving left.
        double dist = (nx + Sm(0, 1, walk0)) * 1.5, tri = Fm(dist, 2 * span);
        double X = tri < span ? lo + tri : hi - (tri - span), dir = tri < span ? 1 : -1;
        // The head dips in a 0.8 s rhythm, each a half-sine over 0.5 s. hopping is the neck
        // rotation in radians, at most 1.
        double hopT = Fm(p, 0.8), hopping = p < 2.4 ? 1 * Math.Max(0, Math.Sin(Math.PI * Math.Min(1, hopT / .5))) : 0;
        double jump = 0.75 * Math.Sin(Math.PI * walk0) + (o2.React ? 0.8 * Bump(pk.Hop, .5) : 0), wf = walk0 > 0 && walk0 < 1 ? 0.5 * Math.Abs(Math.Sin(t * 16)) : 0;
        // The grain ahead fades while pecking from 1.9 to 2.3 s, stays hidden until the cycle
        // ends, then reappears at the new spot.
        double gz0 = o2.React ? Clamp((pk.U - X) / 4, -1, 1) * GazeW(pk) * dir : 0, eaten = p < 2.4 ? Sm(1.9, 2.3, p) : 1;
        double ca = Math.Cos(hopping), sa = Math.Sin(hopping);
        // 头部关键点：绕颈点 (nkx, nky) 旋转（啄米）
        double nkx = .45, nky = 2.85;
        (double, double) pt(double x, double y) => (nkx + x * ca - y * sa, nky + x * sa + y * ca);
        var (hx, hy0) = pt(.45, -.95); var (ex, ey) = pt(0.8 + gz0 * .25, -1.15);
        var (b1x, b1y) = pt(1.5, -1.25); var (b2x, b2y) = pt(1.5, -.6); var (b3x, b3y) = pt(2.25, -.9);
        var (t1x, t1y) = pt(.2, -2.05); var (t2x, t2y) = pt(.55, -2.5);
        double G(double d) => Clamp(0.5 - d / fw);
        return (x, v) =>
        {
            var bg = BgGrad(o2, v, (0.006, 0.012, 0), (0.03, 0.05, 0));
            if (grains)
            {
                bg = Mix(bg, (0.04, 0.035, 0), Sm(4.55, 4.85, v));
                long k = Fl(x / 1.7);
                if (H(k, 31, 0) < .45) bg = Mix(bg, (0.30, 0.22, 0.06), .7 * Dot(x, v, (k + .5) * 1.7, 5.05));
                double tx = X + 2.1 * dir; bg = Mix(bg, (.55, .42, .12), (1 - eaten) * Dot(x, v, tx, 5.05));
            }
            double lx = (x - X) * dir, ly = v + jump;
            // 脚 → 身体（含头与冠）→ 翅膀 → 喙 → 眼
            double dB = Math.Min(DSeg(lx, ly, -.55, 4.85, -.65, 5.25, .3), DSeg(lx, ly, .35, 4.85, .45, 5.25, .3));
            bg = Mix(bg, beak, G(dB));
            double df = Min3(DCircle(lx, ly, -.25, 3.25, 1.85), DCircle(lx, ly, hx, hy0, 1.3), DSeg(lx, ly, t1x, t1y, t2x, t2y, .2));
            bg = Mix(bg, body, G(df));
            double dw = DEllR(lx, ly, -0.7, 3.45, 1.0, 0.55, -0.3 - wf);
            bg = Mix(bg, wing, G(dw));
            bg = Mix(bg, beak, G(DTri(lx, ly, b1x, b1y, b3x, b3y, b2x, b2y)));
            bg = Mix(bg, dark, G(DCircle(lx, ly, ex, ey, .36) * 1.5));
            return bg;
        };
    }

    // ════ 飘飘幽灵 ════
    private static Func<double, double, (double, double, double)> Ghost(double t, Geo gm, Opt o, Poke pk)
    {
        var o2 = o; var pal = Pick(new[] { new[] { 0xC8D0FF, 0xFF5A9A }, new[] { 0x8CFFD2, 0xFF6A9A }, new[] { 0xF09AFF, 0xFF4A8A } }, o2.Skin);
        var (body, blush) = (pal[0], pal[1]);
        var dark = (0.02, 0d, 0.06);
        double fw = gm.Fw, lo = gm.UMin + 2.4, hi = gm.UMax - 2.4, c = (lo + hi) / 2, am = Math.Max(0, (hi - lo) / 2);
        // Xx is dX/dt, with 0.6 × 0.71 = 0.426. Lean and, without React, gaze follow the drift
        // direction.
        double X = c + am * Math.Sin(t * 0.27) + .6 * Math.Sin(t * 0.71), Xx = am * .27 * Math.Cos(t * 0.27) + .426 * Math.Cos(t * 0.71);
        double Y = 0.30 * Math.Sin(t * 1.15), lean = Clamp(Xx * 0.12, -.25, .25), gz = o2.React ? Clamp((pk.U - X) / 4, -1, 1) * GazeW(pk) : Clamp(Xx * 0.4, -1, 1);
        double boo = o2.React ? Bump(pk.Hop, 1.1) : 0, alpha = 0.78 + 0.10 * Math.Sin(t * 1.6) + 0.12 * boo, open = Blink(t, 41), W = gm.UMax - gm.UMin;
        bool stars = o2.Bg == 0;
        double SmO(double d) => Clamp(0.5 - d / fw);
        return (x, v0) =>
        {
            var bg = BgGrad(o2, v0, (0.012, 0, 0.035), (0.030, 0.006, 0.050));
            if (stars)
            {
                double acc = 0;
                for (int i = 0; i < 7; i++) acc += Dot(x, v0, gm.UMin + H(i, 51) * W, H(i, 52) * 5)
                               * (0.5 + 0.5 * Math.Sin(t * (0.6 + 0.5 * H(i, 53)) + 6.0 * H(i, 54)));
                bg = Mix(bg, (0.55, 0.5, 0.75), Math.Min(.55, acc * 0.55));
            }
            var ly = v0 - Y; var lx = x - X + lean * (ly - 2.2);
            // ── SDF：圆顶 ∪（底边裁切）──
            double edge = 4.45 + 0.3 * Math.Sin(lx * 2.3 - t * 3.2);
            // A dome circle is joined with a box running from the dome centre down to a wavy hem.
            double dBody = Math.Min(DCircle(lx, ly, 0, 2.05, 1.95), Math.Max(Math.Abs(lx) - 1.95, Math.Max(2.05 - ly, ly - edge)));
            // A faint glow extends up to 1.1 units outside the body only.
            bg = Mix(bg, body, 0.22 * Clamp(1 - dBody / 1.1) * (dBody > 0 ? 1 : 0));      // 半透明渐变
            bg = Mix(bg, body, alpha * SmO(dBody));
            double e = Math.Max(0.03, (0.62 + 0.20 * boo) * open);
            double ew = Math.Min(DEll(lx, ly, -0.75 + gz * 0.35, 1.95, 0.42, e), DEll(lx, ly, 0.75 + gz * 0.35, 1.95, 0.42, e));
            bg = Mix(bg, dark, SmO(ew * 1.5));
            bg = Mix(bg, blush, 0.6 * SmO(Math.Min(DCircle(lx, ly, -1.35, 2.85, .35), DCircle(lx, ly, 1.35, 2.85, .35))));
            // 嘴：椭圆，受惊时张大
            double dM = DEll(lx, ly, gz * 0.2, 3.15, 0.25 + 0.20 * boo, 0.15 + 0.40 * boo);
            bg = Mix(bg, dark, SmO(dM));
            return bg;
        };
    }

    // ════ 跳跳青蛙 ════
    private static Func<double, double, (double, double, double)> Frog(double t, Geo gm, Opt o, Poke pk)
    {
        var o2 = o; var pal = Pick(new[] { new[] { 0x20E010, 0xB8FF60, 0x0A5A00 }, new[] { 0x8CF000, 0xEFFFA0, 0x3A6A00 }, new[] { 0xFFB000, 0xFFF0A0, 0x8A4A00 } }, o2.Skin);
        var (skin, bellyC, line) = (pal[0], pal[1], pal[2]);
        var white = (1d, 1d, 1d); var dark = (0d, .01, 0d); var pink = (1d, .3, .45);
        double fw = gm.Fw, lo = gm.UMin + 3.3, hi = gm.UMax - 3.3, width2 = Math.Max(0, hi - lo);
        // There are at least two pads, one per 5.5 units plus one. The hop index bounces over
        // 2(npad-1) steps. Example: a width of 11 gives 3 pads 5.5 apart, visited 0, 1, 2, 1, 0.
        long npad = Math.Max(2, Fl(width2 / 5.5) + 1), path = 2 * (npad - 1); double gap = width2 / (npad - 1);
        double cycle = 4.2; long n = Fl(t / cycle); double p = t - n * cycle;
        // Indices at or past npad fold back. With npad 3 and path 4, k = 3 gives pad 1.
        double xF(long k) { long m = k % path; return lo + (m < npad ? m : path - m) * gap; }
        double x0 = xF(n), x1 = xF(n + 1);
        // The leap fills 3.4 to 4.1 s of the 4.2 s cycle. X then equals x1, which is the next
        // cycle's x0, so there is no jump.
        double leap = Clamp((p - 3.4) / 0.7); double X = x0 + (x1 - x0) * Sm(0, 1, leap), dir = x1 - x0 >= 0 ? 1 : -1;
        // Squash and the ripple only start from the second cycle, since n = 0 has no landing.
        double lift = 1.3 * Math.Sin(Math.PI * leap) + (o2.React ? 0.9 * Bump(pk.Hop, .5) : 0), squash = 0.12 * Math.Max(0, 1 - p / 0.35) * (n > 0 ? 1 : 0);
        double open = Blink(t, 61), landAge = p; bool pond = o2.Bg == 0;
        double gz = o2.React ? Clamp((pk.U - X) / 4, -1, 1) * GazeW(pk) : 0.25 * dir * (leap > 0 ? 1 : 0);
        double G(double d) => Clamp(0.5 - d / fw);
        return (x, v0) =>
        {
            var bg = BgGrad(o2, v0, (0, .016, .022), (0, .04, .055));
            if (pond)
            {
                bg = Mix(bg, (0, .07, .09), 0.5 + 0.5 * Math.Sin(x * .9 + v0 * .5 - t * .8));
                double dL = 9; for (long k = 0; k < npad; k++) dL = Math.Min(dL, DEll(x, v0, lo + k * gap, 5.15, 1.7, .5));
                bg = Mix(bg, (0, .20, .03), G(dL));
                double wr = landAge * 3.2, wv = Math.Exp(-Math.Pow((Hy((x - x0) * .6, (v0 - 5) * 1.4) - wr) / .45, 2)) * Math.Max(0, 1 - landAge / 1.2) * (n > 0 ? 1 : 0);
                bg = Mix(bg, (.3, .6, .7), 0.6 * wv);
            }
            double ax = x - X, ay = v0 + lift, sx = 1 - squash, sy = 1 + squash;
            // Squash widens x and shortens y about v = 4.9, so the feet stay on the ground line.
            double lx2 = ax / sy, ly = 4.9 - (4.9 - ay) / sx;
            double dB = DEll(lx2, ly, 0, 3.75, 2.55, 1.35);
            dB = Min3(dB, DCircle(lx2, ly, -1.6, 1.75, .95), DCircle(lx2, ly, 1.6, 1.75, .95));
            dB = Min3(dB, DEll(lx2, ly, -2.2, 4.85, .85, .4), DEll(lx2, ly, 2.2, 4.85, .85, .4));
            bg = Mix(bg, skin, G(dB));
            bg = Mix(bg, bellyC, G(DEll(lx2, ly, 0, 4.4, 1.35, .6)));
            double e = Math.Max(0.03, .62 * open);
            bg = Mix(bg, white, G(Math.Min(DEll(lx2, ly, -1.6, 1.6, .62, e), DEll(lx2, ly, 1.6, 1.6, .62, e)) * 1.3));
            bg = Mix(bg, dark, G(Math.Min(DEll(lx2, ly, -1.6 + gz * .3, 1.6, .3, Math.Max(0.02, .3 * open)),
                            DEll(lx2, ly, 1.6 + gz * .3, 1.6, .3, Math.Max(0.02, .3 * open))) * 1.5));
            double mx = 3.35 + 0.18 * lx2 * lx2;
            bg = Mix(bg, line, G((Math.Abs(ly - mx) - .16) * (Math.Abs(lx2) < 1.4 ? 1 : 3))); // 细嘴线
            bg = Mix(bg, pink, .85 * G(Math.Min(DCircle(lx2, ly, -1.95, 3.25, .36), DCircle(lx2, ly, 1.95, 3.25, .36))));
            return bg;
        };
    }

    // ════ 喷水鲸鱼 ════
    private static Func<double, double, (double, double, double)> Whale(double t, Geo gm, Opt o, Poke pk)
    {
        var o2 = o; var pal = Pick(new[] { new[] { 0x0A50FF, 0x8CD8FF }, new[] { 0xFF4A8A, 0xFFD0E0 }, new[] { 0x101438, 0xF0F4FF } }, o2.Skin);
        var (body, belly) = (pal[0], pal[1]);
        var dark = (0d, .005, .02); var water = (.55, .92, 1d); var pink = (1d, .35, .55);
        double fw = gm.Fw;
        var (X, dir, _) = Patrol(t, gm.UMin + 5.2, gm.UMax - 4.6, 0.55, 2.5);
        double Y = .15 * Math.Sin(t * .9), tilt = .3 * Math.Sin(t * 1.6), ca = Math.Cos(tilt), sa = Math.Sin(tilt);
        // The spout fires every 6 s. With React, a more recent press restarts it. It lasts 1.8 s
        // (sp 0..1).
        double shot = Fm(t, 6), p = o2.React ? Math.Min(pk.Hop, shot) : shot, sp = p / 1.8;
        double open = Blink(t, 71), gz = o2.React ? Clamp((pk.U - X) / 5, -1, 1) * GazeW(pk) * dir : 0;
        bool sea = o2.Bg == 0;
        double G(double d) => Clamp(0.5 - d / fw);
        return (x, v) =>
        {
            var bg = BgGrad(o2, v, (0, .008, .035), (0, .040, .110));
            if (sea) bg = Mix(bg, (0, .10, .20), .35 * Math.Pow(0.5 + 0.5 * Math.Sin(x * 1.3 - t * .9 + 1.7 * Math.Sin(v * .8 + t * .4)), 3));
            var lx = (x - X) * dir; var ly = v - Y;
            // 尾部绕枢轴 (-3.9, 3.7) 按 tilt 摆动
            var dx = lx + 3.9; var dy = ly - 3.7;
            double rx = dx * ca + dy * sa - 3.9, ry = -dx * sa + dy * ca + 3.7;
            double fin = Min3(DSeg(rx, ry, -3.2, 3.9, -4.4, 3.4, .45), DEllR(rx, ry, -4.95, 2.75, .95, .42, -0.9), DEllR(rx, ry, -5.05, 3.85, .85, .36, 0.55));
            double body2 = Min3(DEll(lx, ly, 0.5, 3.45, 3.5, 1.65), DEll(lx, ly, -2.3, 3.85, 1.9, 1.05), fin);
            bg = Mix(bg, body, G(body2));
            // Max with body2 keeps the belly inside the body.
            bg = Mix(bg, belly, G(Math.Max(DEll(lx, ly, .9, 4.7, 3, .75), body2))); // 肚子（仅身体内）
            bg = Mix(bg, dark, G(DEll(lx, ly, 2.25 + gz * .3, 3.1, .52, Math.Max(0.03, .52 * open)) * 1.5));
            bg = Mix(bg, pink, .8 * G(DCircle(lx, ly, 2.95, 3.85, .33)));
            // 喷水：sp∈[0,1)
            if (sp < 1.0)
            {
                // The jet rises from v 1.85 to -0.05 within the first 0.3 of sp and fades out from
                // 0.45 to 0.75.
                double r = Sm(0, .3, sp), col = 1 - Sm(.6, 1.0, sp);                                  // 上升 → 下落消散
                double jetH = 1.85 - 1.9 * r;
                double cJet = G(DSeg(lx, ly, 0.7, 1.85, 0.7, jetH, .33)) * (1 - Sm(.45, .75, sp));
                if (sp > .25)
                {
                    // Droplets spread from 0.3 to 2.3 units and sink by q².
                    double q = (sp - .25) / .75, spr = .3 + 2.0 * q, spy = -.1 + 1.4 * q * q;
                    double cSp = Math.Min(DCircle(lx, ly, .7 - spr, spy, .42), Math.Min(DCircle(lx, ly, .7 + spr, spy, .42), DCircle(lx, ly, .7, -.15 + .6 * q, .4)));
                    cJet = Math.Max(cJet, G(cSp) * col);
                }
                bg = Mix(bg, water, cJet);
            }
            return bg;
        };
    }
}
