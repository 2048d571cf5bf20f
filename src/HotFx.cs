/*
 * Computes five animated keyboard lighting effects, returning one RGB colour per key. A Board
 * derives fixed geometry from the key boxes: the outer box, the bottom row, the space position,
 * the sweep row and the digit ranks. A State holds one running effect's clock and event history.
 * The caller moves time forward with Advance, reports key presses with Press and asks Frame for
 * colours, with kind choosing the effect. Advance splits time into sub-steps so orb contacts and
 * progress-bar fill are tracked finely. All randomness comes from the integer hash H, so the same
 * state, board and options always give the same frame.
 */
namespace DeviceBattery;

/// <summary>
/// 热键灯效：五种按键动效的状态推进与逐键取色（RGB 0..1）。
/// 时间按不超过 50ms 的固定步长推进，随机量全部来自整数哈希 H，同一输入逐位可复现。
/// </summary>
internal static class HotFx
{
    public const string StaffName = "金箍棒";
    public const string WheelName = "风火轮";
    public const string TacName = "战术撤离";
    public const string GachaName = "十连金光";
    public const string WorkName = "打工进度条";

    /// <summary>
    /// The order matches the kind numbers used by Frame, Advance and Press, 0 to 4. Frame also
    /// sends any kind outside 0..3 to the Work effect.
    /// </summary>
    public static readonly string[] Names = { StaffName, WheelName, TacName, GachaName, WorkName };

    public static double Clamp(double x, double a = 0.0, double b = 1.0) => Math.Min(b, Math.Max(a, x));

    /// <summary>
    /// One key box: u,v is the centre, w,h the size, and code is the number matched against the
    /// fixed codes below. v grows downward: the bottom row has the largest v, and fireworks rise
    /// from y1 toward y0.
    /// </summary>
    public readonly record struct Key(double u, double v, double w, double h, int code);

    /// <summary>键盘几何：键位框（u,v 为中心，w,h 为宽高）及由此导出的行与特殊键。</summary>
    public sealed class Board
    {
        public readonly Key[] Keys;
        public readonly int N;
        /// <summary>
        /// Edges of the union of all key boxes, the extents W and H, and the centre of that box. W
        /// and H are never below 1, so dividing by them is always defined.
        /// </summary>
        public readonly double x0, x1, y0, y1, W, H, cx, cy;
        /// <summary>
        /// True for keys whose centre lies within 0.5 of the lowest row's centre. Work draws its
        /// progress bar on these keys.
        /// </summary>
        public readonly bool[] Bottom;
        public readonly double SpaceU, SpaceV;
        /// <summary>
        /// Keys in the same row as code 21 that sit left of the main block's right edge, and the
        /// span they cover. Tac's sweep runs from Rx0 to Rx1.
        /// </summary>
        public readonly bool[] RRow; public readonly double Rx0, Rx1;
        public readonly bool[] Wasd;
        /// <summary>
        /// Left-to-right rank among the keys with codes 30 to 39, or among the top row when none
        /// exist. Every other key gets -1, and NDigit counts the ranked keys.
        /// </summary>
        public readonly int[] DigitRank; public readonly int NDigit;

        /// <summary>
        /// All fields are set once here and never change, so one Board can serve any number of
        /// States. The first loop gathers the box edges and the range of centre v values that the
        /// row tests rely on.
        /// </summary>
        public Board(Key[] ks)
        {
            Keys = ks; N = ks.Length;
            double vmax = double.NegativeInfinity, vmin = double.PositiveInfinity;
            double kx0 = double.PositiveInfinity, kx1 = double.NegativeInfinity,
                   ky0 = double.PositiveInfinity, ky1 = double.NegativeInfinity;
            foreach (var k in ks)
            {
                kx0 = Math.Min(kx0, k.u - k.w / 2); kx1 = Math.Max(kx1, k.u + k.w / 2);
                ky0 = Math.Min(ky0, k.v - k.h / 2); ky1 = Math.Max(ky1, k.v + k.h / 2);
                vmax = Math.Max(vmax, k.v); vmin = Math.Min(vmin, k.v);
            }
            // With no keys the loop leaves infinities in place, so a unit box with both row values
            // at 0.5 is substituted.
            if (ks.Length == 0) { kx0 = 0; kx1 = 1; ky0 = 0; ky1 = 1; vmax = 0.5; vmin = 0.5; }
            x0 = kx0; x1 = kx1; y0 = ky0; y1 = ky1;
            // Example: a single key 0.5 high still gives H = 1, which keeps later terms such as (v
            // - y0) / H finite.
            W = Math.Max(1, x1 - kx0); H = Math.Max(1, y1 - ky0);
            cx = (kx0 + kx1) / 2; cy = (ky0 + ky1) / 2;

            // Row tolerance is half a unit: with the lowest row at v = 5.5, every key with v > 5.0
            // counts as bottom.
            Bottom = ks.Select(k => k.v > vmax - 0.5).ToArray();
            int sp = -1;
            for (int i = 0; i < ks.Length; i++) if (ks[i].code == 44) { sp = i; break; }
            if (sp < 0)
            {
                // Fallback when no key has code 44: the widest bottom key. Because the comparison
                // is strict, the first of several equally wide keys wins.
                double bw = -1; for (int i = 0; i < ks.Length; i++) if (Bottom[i] && ks[i].w > bw) { bw = ks[i].w; sp = i; }
            }
            SpaceU = sp >= 0 ? ks[sp].u : (kx0 + kx1) / 2;
            SpaceV = sp >= 0 ? ks[sp].v : ky1 - 0.5;   // 没有空格键时退到底排中间

            // The reference row starts 45% down the box and is replaced by the v of the first key
            // with code 21, if there is one.
            double vr = y0 + (y1 - y0) * 0.45;
            foreach (var k in ks) if (k.code == 21) { vr = k.v; break; }
            // Right edge of the rightmost key with code 42, 40 or 49. When none exist the limit is
            // x1 + 1, so the x test keeps every key in the row.
            double mainR = ks.Where(k => k.code == 42 || k.code == 40 || k.code == 49).Select(k => k.u + k.w / 2).DefaultIfEmpty(x1 + 1).Max();
            RRow = ks.Select(k => Math.Abs(k.v - vr) < 0.45 && k.u < mainR).ToArray();
            double rx0 = double.PositiveInfinity, rx1 = double.NegativeInfinity;
            for (int i = 0; i < ks.Length; i++) if (RRow[i]) { rx0 = Math.Min(rx0, ks[i].u - ks[i].w / 2); rx1 = Math.Max(rx1, ks[i].u + ks[i].w / 2); }
            // An empty row leaves rx0 infinite, so the span falls back to the full board width.
            if (!double.IsFinite(rx0)) { rx0 = kx0; rx1 = kx1; }
            Rx0 = rx0; Rx1 = rx1;

            Wasd = ks.Select(k => k.code is 4 or 7 or 22 or 26).ToArray();

            var dr = Enumerable.Range(0, ks.Length)
                .Where(i => ks[i].code is >= 30 and <= 39).ToList();
            // Without any of the codes 30 to 39, the top row is ranked instead: keys whose v is
            // within 0.5 of the smallest v.
            if (dr.Count == 0) dr = Enumerable.Range(0, ks.Length).Where(i => ks[i].v < vmin + 0.5).ToList();
            // OrderBy is stable, so keys with equal u keep their array order and get consecutive
            // ranks.
            dr = dr.OrderBy(i => ks[i].u).ToList();
            var rk = Enumerable.Repeat(-1, ks.Length).ToArray();
            for (int i = 0; i < dr.Count; i++) rk[dr[i]] = i;
            DigitRank = rk; NDigit = dr.Count;
        }
    }

    // ═══ 共享几何 ═══
    const double TAU = Math.PI * 2;
    /// <summary>
    /// Gacha charge timing: each colour stage lasts CH_S, charging ends at CH_T and the burst ends
    /// at CH_END. Several constants here also serve elsewhere as plain numbers: CH_S as a 0.75
    /// gain, CD_FLASH as 0.8, STAFF_DUR as 1.5, CLOUD_T as the Wheel band speed and FIRE_T as the
    /// firework burst radius. Changing one of them changes those effects too.
    /// </summary>
    const double CH_S = 0.75, CH_T = 2.25, CH_END = 4.3;
    /// <summary>
    /// Length of the Work firework show. While it runs, Press adds no fill and the idle drain is
    /// paused.
    /// </summary>
    const double FIRE_T = 3.4;
    /// <summary>
    /// Per-pair arrays in State hold 7 * 6 / 2 = 21 entries.
    /// </summary>
    const int NORB = 7;
    const double STAFF_P = 6, STAFF_DUR = 1.5, CLOUD_T = 3.2, TAC_SPIN = 4;
    /// <summary>
    /// CD_T is also the minimum number of presses needed to fill the Work bar.
    /// </summary>
    const double CD_T = 10, CD_FLASH = 0.8;
    static readonly (double, double, double)[] FireRamp = {
        (0, 0, 0), (0.55, 0.02, 0), (1, 0.2, 0), (1, 0.55, 0.05), (1, 0.85, 0.35) };
    static readonly (double, double, double)[] CdRamp = { (0.10, 0.65, 0.12), (0.95, 0.75, 0.02), (1, 0.06, 0.02) };
    static readonly (double, double, double)[] OrbCols = {
        (1, 0.15, 0.08), (0.10, 0.45, 1), (0.65, 0.25, 1), (0.55, 0.95, 1),
        (0.25, 1, 0.75), (1, 0.75, 0.15), (0.45, 0.95, 0.15) };
    static readonly (double, double, double)[] ChCols = { (0.15, 0.4, 1), (0.7, 0.25, 1), (1, 0.75, 0.2) };
    static readonly double[] ChLv = { 0.18, 0.30, 0.42 };
    static readonly (double, double, double)[] BarRamp = { (0.1, 0.35, 1), (0.2, 0.75, 0.95), (0.95, 0.85, 0.45), (1, 0.62, 0.12) };
    static readonly (double, double, double)[] FwCols = { (1, 0.25, 0.3), (1, 0.75, 0.2), (0.30, 0.90, 1), (0.70, 0.40, 1), (0.35, 1, 0.45), (1, 0.45, 0.85) };

    /// <summary>
    /// The remainder is never negative for a positive b. The last test handles rounding: Fm(-1e-20,
    /// 1) gives m + b = 1.0 exactly, and that is returned as 0 so the result stays in [0, b).
    /// </summary>
    public static double Fm(double a, double b) { double m = a % b; double r = m < 0 ? m + b : m; return r >= b ? 0 : r; }
    /// <summary>
    /// Smoothstep from a to b. With a &gt; b the curve falls instead of rising, which Gacha's burst
    /// front relies on.
    /// </summary>
    static double Sm(double a, double b, double x) { double t = Clamp((x - a) / (b - a)); return t * t * (3 - 2 * t); }
    /// <summary>
    /// Smootherstep, 6x^5 - 15x^4 + 10x^3, on the clamped input. It is flat at both ends, so sweeps
    /// start and stop without a jolt.
    /// </summary>
    static double Ss(double x0) { double x = Clamp(x0); return x * x * x * (x * (x * 6 - 15) + 10); }

    static (double, double, double) Mix((double, double, double) a, (double, double, double) b, double t) =>
        (a.Item1 + (b.Item1 - a.Item1) * t, a.Item2 + (b.Item2 - a.Item2) * t, a.Item3 + (b.Item3 - a.Item3) * t);

    /// <summary>
    /// No channel is clamped anywhere in this file, so stacked layers can exceed 1 in the returned
    /// colours.
    /// </summary>
    static (double, double, double) Add((double, double, double) a, (double, double, double) b, double k) =>
        (a.Item1 + b.Item1 * k, a.Item2 + b.Item2 * k, a.Item3 + b.Item3 * k);

    static (double, double, double) Sc((double, double, double) a, double k) => (a.Item1 * k, a.Item2 * k, a.Item3 * k);

    static double Sq(double x) => x * x;

    /// <summary>向下取整到 long；非有限值得 0，超大值截到 ±1e15。</summary>
    static long Fl(double x)
    {
        if (!double.IsFinite(x)) return 0;
        // This is a floor, not a truncation: Fl(-0.5) is -1, where a plain cast would give 0. The
        // clamp keeps the cast inside the long range.
        return (long)Math.Floor(Math.Max(-1e15, Math.Min(1e15, x)));
    }

    /// <summary>
    /// Halves round upward: Rnd(2.5) = 3 and Rnd(-2.5) = -2.
    /// </summary>
    static long Rnd(double x) => Fl(x + 0.5);

    /// <summary>在色标数组上按 0..1 线性插值。</summary>
    static (double, double, double) Ramp((double, double, double)[] st, double x0)
    {
        // Example with five stops and x = 0.6: p = 2.4 and i = 2, so the result lies 40% of the
        // way from stop 2 to stop 3. At x = 1, p = 4 but i is capped at 3, which gives exactly the
        // last stop. The array needs at least two stops.
        double p = Clamp(x0) * (st.Length - 1);
        int i = Math.Min(st.Length - 2, (int)Math.Floor(p));
        return Mix(st[i], st[i + 1], p - i);
    }

    /// <summary>整数哈希，返回 [0,1)。</summary>
    public static double H(long a, long b = 0, long c = 0)
    {
        // Each argument is cut to its low 32 bits and multiplied by its own constant with
        // wrap-around, and the three products are xored together. Two xor-shift-multiply rounds
        // and a final xor-shift then spread the bits. Since >> binds tighter than ^, d ^ d >> 16
        // means d ^ (d >> 16). Dividing by 2^32 maps the uint into [0, 1).
        unchecked
        {
            uint d = (uint)a * 2654435761u ^ (uint)b * 2246822519u ^ (uint)c * 3266489917u;
            uint e = (d ^ d >> 16) * 2146121005u;
            uint f = (e ^ e >> 15) * 2221713035u;
            return (f ^ f >> 16) / 4294967296.0;
        }
    }

    // 值噪声：格点哈希 + smoothstep 双线性插值
    static double Noise(double x, double y, long seed)
    {
        // The four corners of the unit cell around (x, y) get hashed values and are blended with
        // smoothstep weights on both axes. The expanded form equals two nested lerps. At integer
        // points the result is exactly the corner hash, and it always stays in [0, 1).
        double fx = Math.Floor(x), fy = Math.Floor(y);
        double tx = x - fx, ty = y - fy;
        double sx = tx * tx * (3 - 2 * tx), sy = ty * ty * (3 - 2 * ty);
        long ix = Fl(fx), iy = Fl(fy);
        double h00 = H(ix, iy, seed), h10 = H(ix + 1, iy, seed);
        double h01 = H(ix, iy + 1, seed), h11 = H(ix + 1, iy + 1, seed);
        return h00 + (h10 - h00) * sx + (h01 - h00) * sy + (h00 - h10 - h01 + h11) * sx * sy;
    }

    /// <summary>把事件时刻（秒）换成毫秒整数，用作哈希种子。</summary>
    static long Eid(double t) => Fl(t * 1000);

    /// <summary>
    /// Mutable state for one running effect. Only Advance moves t; Press and Frame read it as the
    /// current time. Event times start at -1e9, so age tests such as t - FireT &lt; FIRE_T fail
    /// until the event really happens.
    /// </summary>
    public sealed class State
    {
        public double t;
        public double Fill;        // 积能
        public double Disp;        // 进度条显示值，平滑追随 Fill
        public bool Primed;
        /// <summary>
        /// Press times for Staff and Tac. They are trimmed to entries at most 6 s old and to the
        /// newest 6 and 4 entries respectively.
        /// </summary>
        public readonly List<double> Space = new();
        public readonly List<double> Rr = new();
        public double KeyT = -1e9;
        public double FireT = -1e9;
        public double ChargeT = -1e9;
        /// <summary>
        /// One slot per orb pair in loop order: (0,1) = 0 through (0,6) = 5, then (1,2) = 6, and so
        /// on. LastD starts at 9, which means far apart, until Prime or a step overwrites it.
        /// </summary>
        public readonly bool[] Inside = new bool[NORB * (NORB - 1) / 2];
        public readonly double[] LastD = Enumerable.Repeat(9.0, NORB * (NORB - 1) / 2).ToArray();
        /// <summary>
        /// Parallel lists: the flash time and the two orb indices, at the same position in all
        /// three lists.
        /// </summary>
        public readonly List<double> FlashT = new();
        public readonly List<int> FlashI = new(), FlashJ = new();
        public State(double t) => this.t = t;
    }

    /// <summary>效果的三个用户参数，原样。</summary>
    public struct Opt { public double a, b, c; public Opt(double a, double b, double c) { this.a = a; this.b = b; this.c = c; } }

    /// 首次使用时初始化状态：十连金光按当前光球距离设定每对光球的初始接触状态，不产生闪白。
    static void Prime(State s, Board b, int kind, Opt o)
    {
        // Primed is set first, so Prime runs once per State. Other kinds need no setup. Pairs
        // already closer than 2.2 start as Inside, so orbs that overlap at the start flash only
        // after separating past 2.2 and coming back within 1.3.
        s.Primed = true;
        if (kind == 3)
        {
            var (cx, cy) = Orbs(s.t, b, s.ChargeT);
            int p = 0;
            for (int i = 0; i < NORB; i++)
                for (int j = i + 1; j < NORB; j++)
                {
                    double d = Hy(cx[i] - cx[j], cy[i] - cy[j]);
                    s.Inside[p] = d < 2.2; s.LastD[p] = d;
                    p++;
                }
        }
    }

    static double Hy(double a, double b) => Math.Sqrt(a * a + b * b);

    /// <summary>按不超过 50ms 的步长推进状态；dt≤0 时只做首次初始化。</summary>
    public static void Advance(State s, Board b, int kind, double dt, Opt o)
    {
        if (dt <= 0) { if (!s.Primed) Prime(s, b, kind, o); return; }
        // Example: dt = 0.12 gives n = 3 steps of 0.04 s, while dt = 0.05 gives one step. t is
        // advanced before StepOnce, so each step sees the time at its end. A 10 s gap runs 200
        // steps.
        int n = Math.Max(1, (int)Math.Ceiling(dt / 0.05));
        double hs = dt / n;
        for (int i = 0; i < n; i++) { s.t += hs; StepOnce(s, b, kind, hs, o); }
    }

    static void StepOnce(State s, Board b, int kind, double hs, Opt o)
    {
        if (!s.Primed) Prime(s, b, kind, o);
        double t = s.t;
        // Six seconds is longer than any reader uses: Staff clouds live 3.2 s and Tac sweeps last
        // 2 s.
        s.Space.RemoveAll(x => t - x > 6);
        s.Rr.RemoveAll(x => t - x > 6);

        if (kind == 3)
        {
            // Contact has hysteresis: a pair enters below 1.3 and leaves only beyond 2.2, so orbs
            // hovering near 1.3 do not flash repeatedly.
            var (cx, cy) = Orbs(t, b, s.ChargeT);
            bool charging = t - s.ChargeT < CH_END;
            int p = 0;
            for (int i = 0; i < NORB; i++)
                for (int j = i + 1; j < NORB; j++)
                {
                    double d = Hy(cx[i] - cx[j], cy[i] - cy[j]);
                    if (!s.Inside[p] && d < 1.3)
                    {
                        s.Inside[p] = true;
                        // 在步内插值出距离恰为 1.3 的时刻
                        double off = s.LastD[p] > d ? Clamp((1.3 - d) / (s.LastD[p] - d)) * hs : 0;
                        // Inside is set even when c or charging suppresses the flash. That contact
                        // therefore never flashes later; the pair must separate first.
                        if (o.c > 0.5 && !charging) { s.FlashT.Add(t - off); s.FlashI.Add(i); s.FlashJ.Add(j); }
                    }
                    else if (s.Inside[p] && d > 2.2) s.Inside[p] = false;
                    s.LastD[p] = d; p++;
                }
            // Drops flashes older than 1 s. While more than 12 remain, it removes from the front,
            // where the earliest entries were appended.
            for (int i = 0; i < s.FlashT.Count;)
                if (t - s.FlashT[i] > 1.0 || s.FlashT.Count > 12) { s.FlashT.RemoveAt(i); s.FlashI.RemoveAt(i); s.FlashJ.RemoveAt(i); }
                else i++;
        }
        if (kind == 4)
        {   // progress
            // Resetting here as well lets a full bar empty after its show ends even if no key is
            // pressed.
            WorkReset(s);
            // Idle drain, active 2 s after the last press and outside the show. At 0.008 per
            // second, a full bar takes 125 s to empty.
            if (o.c > 0.5 && t - s.KeyT > 2 && t - s.FireT >= FIRE_T) s.Fill = Math.Max(0, s.Fill - 0.008 * hs);
            // Exponential follow with a 0.25 s time constant that does not depend on the step
            // size. After 0.25 s, Disp has covered about 63% of the gap.
            s.Disp += (s.Fill - s.Disp) * (1 - Math.Exp(-hs / 0.25));
        }
    }

    static void WorkReset(State s)
    {
        // Once a full bar's FIRE_T show has ended, Fill restarts from 0 and Disp glides down after
        // it.
        if (s.Fill >= 1 && s.t - s.FireT >= FIRE_T) s.Fill = 0;
    }

    /// 按键事件：金箍棒记录空格、战术撤离记录 R、十连金光用空格开始充能、进度条每键积能，积满即放烟花。
    public static void Press(State s, Board b, int kind, int k, Opt o)
    {
        // An out-of-range index is ignored entirely, without even updating KeyT.
        if (k < 0 || k >= b.N) return;
        int code = b.Keys[k].code;
        double t = s.t;
        // Every valid press counts as activity, whatever the kind or code, and this is what holds
        // off Work's idle drain.
        s.KeyT = t;
        if (kind == 0 && code == 44) { s.Space.Add(t); if (s.Space.Count > 6) s.Space.RemoveAt(0); return; }
        if (kind == 2 && code == 21) { s.Rr.Add(t); if (s.Rr.Count > 4) s.Rr.RemoveAt(0); return; }
        // A new charge starts only after the previous CH_END window has ended; space presses
        // during the window are ignored.
        if (kind == 3 && code == 44 && t - s.ChargeT >= CH_END) { s.ChargeT = t; return; }
        if (kind == 4)
        {
            WorkReset(s);
            if (t - s.FireT >= FIRE_T)
            {
                // Example: a = 25 gives a step of 0.04, so 25 presses fill the bar. Any a of 10 or
                // less gives 10 presses.
                double step = 1 / Math.Max(CD_T, o.a);
                s.Fill = Math.Min(1, s.Fill + step);
                // This absorbs rounding residue: ten additions of 0.1 give 0.9999999999999999,
                // which is within 1e-7 of 1 and becomes exactly 1.
                if (1 - s.Fill < step * 1e-6) s.Fill = 1;
                // Reaching 1 dates the firework show to this press.
                if (s.Fill >= 1) s.FireT = t;
            }
        }
    }

    /// <summary>按当前状态为每个键算一个颜色。</summary>
    public static (double, double, double)[] Frame(int kind, State s, Board b, Opt o)
    {
        double t = s.t;
        switch (kind)
        {
            case 0: return Staff(s, b, o);
            case 1: return Wheel(t, b, o);
            case 2: return Tac(s, b, o);
            case 3: return Gacha(s, b, o);
            default: return Work(s, b, o);
        }
    }

    // ─── 金箍棒：周期性横扫的光棒 + 火星 + 空格云团 + 偶发红光 ───
    static (double, double, double)[] Staff(State s, Board b, Opt o)
    {
        // fill comes from o.b and scales the rod, trail and sparks. ph counts 6 s cycles, and pt
        // is the time inside the current cycle.
        double t = s.t; double fill = o.b;
        double ph = Math.Floor(t / STAFF_P), pt = t - ph * STAFF_P;
        double margin = 3, span = b.W + 2 * margin;
        long gid = Fl(ph);
        double pp = pt / STAFF_DUR;
        // The rod eases from 3 units left of the board to 3 units right of it. Once pp passes 1,
        // the rod is not drawn and sw fades the trail with a 0.45 s constant.
        double px = b.x0 - margin + span * Ss(pp);
        double sw = pp <= 1 ? 1 : Math.Exp(-(pt - STAFF_DUR) / 0.45);
        // 火星：从光棒经过处生出，向左上飘散
        var prx = new List<double>(); var pry = new List<double>(); var pgl = new List<double>();
        // The spark count grows with width but is at least 6; W = 20 gives 24. Each spark's birth
        // time, height and drift are hashed from the cycle number, so every cycle differs but
        // replays identically.
        long m = Math.Max(6, Rnd(b.W * 1.2));
        for (long i = 0; i < m; i++)
        {
            double tB = H(gid, i, 1) * STAFF_DUR; double age = pt - tB; if (age < 0 || age > 1.1) continue;
            double bx = b.x0 - margin + span * Ss(tB / STAFF_DUR);
            double by = b.y0 + b.H * H(gid, i, 2);
            prx.Add(bx - (0.6 + 1.2 * H(gid, i, 3)) * age);
            pry.Add(by - (0.5 + 1.0 * H(gid, i, 4)) * age);
            pgl.Add(Sq(1 - age / 1.1) * (0.5 + 0.5 * H(gid, i, 5)) *
                    (CH_S + 0.25 * Math.Sin(TAU * 6 * age + TAU * H(gid, i, 6))));
        }
        // 空格云团：每次空格生成 7 团向上飘的光
        var spx = new List<double>(); var spy = new List<double>(); var rp = new List<double>(); var ra = new List<double>();
        // Each press yields 7 puffs. Their brightness rises with a 0.08 s constant and falls as (1
        // - age / 3.2)^1.6. They rise at 1.3 to 2.4 units per second and spread sideways, and rp,
        // the Gaussian width term, grows with age.
        foreach (var bt in s.Space)
        {
            double age = t - bt; if (age < 0 || age >= CLOUD_T) continue;
            long gi = Eid(bt);
            double aa = (1 - Math.Exp(-age / 0.08)) * Math.Pow(Math.Max(0, 1 - age / CLOUD_T), 1.6);
            for (int i = 0; i < 7; i++)
            {
                double u0 = (H(gi, i, 11) - 0.5) * CLOUD_T;
                double r = 1.3 + 1.1 * H(gi, i, 12);
                spx.Add(b.SpaceU + u0 * (0.45 + 0.5 * age) + 0.3 * Math.Sin(Math.PI * age + i));
                spy.Add(b.SpaceV - r * age);
                double sg = 0.55 + 0.45 * age;
                rp.Add(2 * sg * sg);
                ra.Add(aa * (0.6 + 0.4 * H(gi, i, 13)));
            }
        }

        // 每 11s 掷一次，选中时在顶排中间闪约 2.4s 的一对红光
        double flip = 0;
        // A slot fires with 65% probability and starts 2 to 7 s into the slot. It fades in over
        // 0.35 s and out from 1.7 s, with a brief dip to 15% near 1.05 s.
        if (o.c > 0.5)
        {
            double P = 11;
            double gi = Math.Floor(t / P); long gl = Fl(gi);
            if (H(gl, 81, 0) < 0.65)
            {
                double age = t - (gi * P + 2 + 5 * H(gl, 82, 0));
                if (age > 0 && age < 2.4)
                    flip = Sm(0, 0.35, age) * (1 - Sm(1.7, 2.4, age)) *
                           (1 - 0.85 * Math.Exp(-Sq(age - 1.05) / 0.0072));
            }
        }

        double Bw = b.y0 + 0.55, xh = 1.7;
        var outP = new (double, double, double)[b.N];
        for (int k = 0; k < b.N; k++)
        {
            double u = b.Keys[k].u, v = b.Keys[k].v;
            double frac = Clamp((v - b.y0) / b.H);
            var c = Mix((0.016, 0.008, 0.001), (0.006, 0.003, 0.001), frac);
            double du = u - px;
            // Rod body: a narrow Gaussian column around px, drawn only while sweeping, with a
            // ripple travelling along v.
            if (pp <= 1)
            {
                double bsv = 0.85 + 0.15 * Math.Sin(5 * v - 14 * t);
                c = Add(c, (1, 0.86, 0.5), fill * bsv * Math.Exp(-du * du / 0.3528));
            }
            // The trail appears only on keys the rod has passed, which lie to its left. It fades
            // over roughly 2.4 units of distance, and over time through sw.
            if (du < 0 && sw > 0.002)
            {
                c = Add(c, (1, 0.55, 0.06),
                    fill * 0.55 * sw * Math.Exp(du / 2.4) * (0.85 + 0.15 * Math.Sin(1.3 * u + 3 * t)));
            }

            for (int i = 0; i < prx.Count; i++)
            {
                double dx = u - prx[i], dy = v - pry[i];
                if (dx * dx + dy * dy > 4) continue;
                c = Add(c, (1, 0.78, 0.3), fill * pgl[i] * Math.Exp(-(dx * dx + dy * dy) / 0.2048));
            }
            double rt = 0;
            for (int i = 0; i < spx.Count; i++)
            {
                double dx = u - spx[i], dy = v - spy[i];
                rt += ra[i] * Math.Exp(-(dx * dx + dy * dy) / rp[i]);
            }
            // The cloud sum shifts from orange toward near-white as it approaches 1, and its
            // strength is capped at 1.2.
            if (rt > 0.001) c = Add(c, Mix((1, 0.76, 0.4), (1, 0.97, 0.88),
                Clamp(rt)), Math.Min(1.2, rt));

            if (flip > 0.001)
            {
                foreach (double q in new double[] { -1, 1 })
                {
                    // Dividing the vertical offset by 0.75 makes each spot slightly wider than it
                    // is tall.
                    double dy = (u - (b.cx + q * xh)), dz = (v - Bw) / CH_S;
                    var ds = dy * dy + dz * dz;
                    c = Add(c, (1, 0.06, 0.02), 1.1 * flip * Math.Exp(-ds / 0.5));
                    c = Add(c, (1, 0.55, 0.35), 0.6 * flip * Math.Exp(-ds / 0.0968));
                }
            }
            outP[k] = c;
        }
        return outP;
    }

    // ─── 风火轮：底部火焰 + 两侧旋转火轮 + 横穿的红色光带 ───
    static (double, double, double)[] Wheel(double t, Board b, Opt o)
    {
        var px = WheelPx(t, b, o);
        return b.Keys.Select(k => px(k.u, k.v)).ToArray();
    }

    /// 风火轮的逐点颜色函数。
    public static Func<double, double, (double, double, double)> WheelPx(double t, Board b, Opt o)
    {
        // The values computed here are captured by the returned closure, so each per-point call
        // repeats only the per-point work. Any (u, v) can be sampled, not only key centres.
        double fire = o.b;
        bool wheels = o.c > 0.5;
        double L = b.W * 0.85;
        double P = CLOUD_T;
        // Each band has length L and moves right at CLOUD_T units per second, and lam is the
        // seconds one pass takes. Example: W = 20 gives L = 17 and lam = 41 / 3.2, about 12.8 s.
        double lam = (b.W + L + 4) / P, A = b.H * 0.26, LAM = 9;
        double[] xh = new double[2], ph = new double[2], yc = new double[2];
        for (int w = 0; w < 2; w++)
        {
            // The head runs from 2 units left of the board until its tail is 2 units past the
            // right edge. The second band is half a pass behind the first.
            xh[w] = b.x0 - 2 + (Fm(t + w * lam * 0.5, lam)) * P;
            ph[w] = w * 2.1;
            yc[w] = b.y0 + b.H * (0.42 + 0.06 * w);
        }
        double R = Math.Min(1.55, b.H * 0.27);               // 轮半径
        double wy = b.cy - 0.2;
        // The rings sit 0.4 inside the left and right edges, slightly above the centre, and spin
        // in opposite directions through dir.
        double[] wx = { b.x0 + R + 0.4, b.x1 - R - 0.4 };
        return (u, v) =>
        {
            double frac = Clamp((v - b.y0) / b.H);
            var c = Mix((0.010, 0.002, 0.002), (0.024, 0.004, 0.002), frac);
            double key = b.y1 - v;
            double kcol = (0.7 + STAFF_DUR * Noise(u * 0.55, t * 1.3, 21)) * fire;   // 火焰高度沿横向起伏
            if (kcol > 0.01 && key < kcol)
            {
                double nn = Noise(u * 1.1, v * 0.9 + t * 2.6, 22);
                // Intensity falls toward the flame tip and is modulated by moving noise. The
                // FireRamp colour it picks is added to the background, not blended.
                double ok = Math.Pow(Clamp(1 - key / kcol), 1.2) * (0.3 + 0.9 * nn);
                var fr = Ramp(FireRamp, Clamp(ok));
                c = (c.Item1 + fr.Item1, c.Item2 + fr.Item2, c.Item3 + fr.Item3);
            }
            if (wheels) for (int w = 0; w < 2; w++)
                {
                    double dx = u - wx[w], dy = v - wy, rr = Hy(dx, dy);
                    if (rr > R + 1.6) continue;
                    double th = Math.Atan2(dy, dx), dir = w == 0 ? 1 : -1;
                    double sp = Math.Pow(0.5 + 0.5 * Math.Sin(5 * th - dir * TAU * 0.9 * t), 3);
                    // rim is a Gaussian band at radius R, brightened in segments by sp. spoke is a
                    // thinner band 0.5 outside the rim, and hub is a faint glow at the centre.
                    double rim = Math.Exp(-Sq(rr - R) / 0.2048) * (0.45 + 0.55 * sp) * (0.85 + 0.15 * Math.Sin(11 * th + 7 * t));
                    double spoke = Math.Exp(-Sq(rr - R - 0.5) / 0.18) * Math.Pow(0.5 + 0.5 * Math.Sin(7 * th + dir * TAU * 1.3 * t), 4);
                    double hub = Math.Exp(-rr * rr / 0.405) * 0.35;
                    c = Add(c, Mix((1, 0.3, 0.02), (1, 0.75, 0.25), sp), (rim + hub) * (0.6 + 0.4 * fire));
                    c = Add(c, (1, 0.18, 0.02), 0.5 * spoke * (0.6 + 0.4 * fire));
                }
            for (int w = 0; w < 2; w++)
            {
                double col = xh[w] - u;   // 光带头部在右，尾部向左拖
                // Skips points more than 0.8 ahead of the head or more than L behind it.
                if (col < -0.8 || col > L) continue;
                double by = yc[w] + A * Math.Sin(TAU * u / LAM - 2.2 * t + ph[w]) + 0.35 * A * Math.Sin(TAU * u / (LAM * 0.47) + 1.3 * t + 2 * ph[w]);
                double rad = 0.55 + 0.12 * Math.Sin(0.9 * u + 1.7 * t + ph[w]);
                double d = v - by;
                // L0 fades in across the head, decays along the tail as (1 - col / L)^1.4 and gets
                // a boost near the head. The colour whitens toward the band's centreline.
                double L0 = Math.Exp(-d * d / (2 * rad * rad)) * Sm(-0.8, 0.3, col) * Math.Pow(Math.Max(0, 1 - col / L), 1.4) * (1 + 0.6 * Math.Exp(-col * col / 0.8));
                c = Add(c, Mix((0.85, 0.03, 0.04), (1, 0.42, 0.36), Math.Exp(-d * d / (0.5 * rad * rad))), L0);
            }
            return c;
        };
    }

    // ─── 战术撤离：雷达扫描 + 红点 + 倒计时 + R 键行扫光 ───
    static (double, double, double)[] Tac(State s, Board b, Opt o)
    {
        double t = s.t;
        // The beam turns TAU/4 radians per second, one revolution every 4 s, around a centre 62%
        // down the board. smax is the distance to the top corners.
        double P = TAU / 4;
        double th = Fm(P * t, TAU);   // 扫描角
        double cx = b.cx, cy = b.y0 + b.H * 0.62;
        double smax = Hy(b.W / 2, b.H * 0.62);
        // 雷达红点：每圈最多两个，持续 3.5s
        var cpx = new List<double>(); var cpy = new List<double>(); var cpg = new List<double>();
        // For the current and previous revolution, each of two slots shows a blip with 55%
        // probability, at a hashed angle and a radius of 18% to 68% of smax. Age counts from the
        // moment the beam reaches that angle. Blips last 3.5 s, less than one turn, so these two
        // revolutions cover every live blip.
        double g0 = Math.Floor(P * t / TAU);
        foreach (double gi0 in new[] { g0 - 1, g0 })
        {
            long gi = Fl(gi0);
            for (int w = 0; w < 2; w++)
            {
                if (H(gi, w, 51) >= 0.55) continue;
                double ph = TAU * H(gi, w, 52);
                double rr = smax * (0.18 + 0.5 * H(gi, w, 53));
                double age = t - (gi0 * TAU + ph) / P;
                if (age < 0 || age >= 3.5) continue;
                cpx.Add(cx + rr * Math.Cos(ph));
                cpy.Add(cy + rr * Math.Sin(ph));
                cpg.Add(Math.Exp(-age / 1.1) * (CH_S + 0.25 * Math.Cos(TAU * 5 / 2 * age)));
            }
        }
        // 倒计时：每个周期末尾的 CD_T 秒数字行逐个熄灭，随后闪白
        bool cEv = false; double cT = 0, cA = 0, cG = 0, fire = 1;
        if (o.b > 0.5)
        {
            // The countdown fills the last 10.8 s of each max(20, c) second period; with a 20 s
            // period it starts 9.2 s in. cT runs from 0 to 1 over 10 s, and fire pulses at a rate
            // rising from 1 to 2.5 Hz. cG fades in over 0.6 s and out during the flash, while cA
            // decays with 0.22 s.
            double P2 = Math.Max(20, o.c), g2 = Fm(t, P2), gt = P2 - CD_T - CD_FLASH;
            if (g2 >= gt)
            {
                cEv = true;
                double tt = g2 - gt;
                cT = Clamp(tt / CD_T);
                fire = 0.6 + 0.4 * Sq(0.5 + 0.5 * Math.Cos(TAU * (1.0 * tt + 0.075 * tt * tt)));
                double u3 = tt - CD_T;
                cG = CH_S * Sm(0, 0.6, tt) * (u3 > 0 ? 1 - Sm(0, CD_FLASH, u3) : 1);
                cA = u3 > 0 ? Math.Exp(-u3 / 0.22) : 0;
            }
        }
        var Rr = Ramp(CdRamp, cT);
        var outP = new (double, double, double)[b.N];
        var haloR = new[] { 2.5, 5.0, 7.5 };

        for (int k = 0; k < b.N; k++)
        {
            double u = b.Keys[k].u, v = b.Keys[k].v;
            var bs = Mix((0.014, 0.03, 0.01), (0.008, 0.02, 0.006), Clamp((v - b.y0) / b.H));
            double dx = u - cx, dy = v - cy, d = Hy(dx, dy);
            // bn is how far the beam has already passed this key's angle, 0 directly under it. hot
            // is the sharp leading glow and amb the long afterglow. col fades the radar out
            // between 0.8 and 1.05 of smax.
            double bn = Fm(th - Math.Atan2(dy, dx), TAU), col = 1 - Sm(smax * CD_FLASH, smax * 1.05, d);
            double hot = Math.Exp(-bn / 0.09), amb = 0.5 * Math.Exp(-bn / 1.3);
            bs = Add(bs, Mix((0.03, 0.35, 0.08), (0.45, 1, 0.5), Clamp(hot)), (hot + amb) * col);
            double band = 0; foreach (var rc in haloR) band = Math.Max(band, Math.Exp(-Sq(d - rc) / 0.0648));
            bs = Add(bs, (0.05, 0.4, 0.1), 0.1 * band + 0.5 * Math.Exp(-d * d / 0.3));
            for (int i = 0; i < cpx.Count; i++)
            {
                // Blips light only keys within about 2.45 units, a squared distance of 6.
                double e = Sq(u - cpx[i]) + Sq(v - cpy[i]); if (e > 6) continue;
                bs = Add(bs, (1, 0.07, 0.04), cpg[i] * Math.Exp(-e / 0.405));
                bs = Add(bs, (1, 0.7, 0.6), 0.4 * cpg[i] * Math.Exp(-e / 0.0648));
            }
            if (cEv)
            {
                bs = Mix(bs, Sc(Rr, 0.35 * fire), cG);
                int rank = b.DigitRank[k];
                if (rank >= 0 && cG > 0.001)
                {
                    // Example with NDigit = 10 and cT = 0.35: 6.5 - rank leaves ranks 0 to 5 fully
                    // lit, rank 6 half lit and ranks 7 to 9 dark, so keys go out from the right.
                    // Lit keys turn near white, and dark ones are pulled toward black.
                    double pc = Sm(0, 1, b.NDigit * (1 - cT) - rank);
                    bs = Mix(bs, Mix((1, 1, 0.9), Rr, 0.35), pc * 0.9 * cG / CH_S);
                    bs = Mix(bs, (0.02, 0, 0), (1 - pc) * CD_FLASH * cG / CH_S);
                }
                if (cA > 0.001) bs = Mix(bs, (1, 0.97, 0.9), cA);
            }
            // Applied after the countdown layers, so these keys keep their tint through the
            // countdown.
            if (b.Wasd[k]) bs = Mix(bs, (0.7, 1, 0.95), 0.85);
            // Each R press from the last 2 s sweeps an edge from Rx0 to Rx1 in 1.1 s, filling the
            // keys left of it. A bright spot rides the edge while it moves, and a white burst
            // decays with 0.18 s once it arrives. Everything fades between 1.5 and 2 s.
            if (b.RRow[k])
                foreach (double wt in s.Rr)
                {
                    double age = t - wt; if (age < 0 || age >= 2.0) continue;
                    const double speed = 1.1;
                    double eu = b.Rx0 + (b.Rx1 - b.Rx0) * Ss(age / speed);
                    double head = 1 - Sm(eu - 0.35, eu + 0.35, u);
                    double fade = 1 - Sm(STAFF_DUR, 2, age);
                    double flash = age < speed ? Math.Exp(-Sq(u - eu) / 0.32) : 0, tail = age > speed ? Math.Exp(-(age - speed) / 0.18) : 0;
                    bs = Mix(bs, Mix((1, 0.45, 0.03), (1, 0.85, 0.5), flash),
                        Clamp((head * 0.9 + flash * 0.4) * fade));
                    bs = Add(bs, (1, 0.95, 0.8), 0.6 * tail * head);
                }
            outP[k] = bs;
        }
        return outP;
    }

    /// 七颗光球的位置；充能期间被拉向中心排成一圈。
    static (double[] x, double[] y) Orbs(double t, Board b, double chargeT)
    {
        double x = t - chargeT;
        // pull ramps up over 0.6 s, holds, then drops between CH_T and 2.55 s. Outside [0, CH_END)
        // it is zero.
        double pull = x >= 0 && x < CH_END ? Sm(0, 0.6, x) * (1 - Sm(CH_T, 2.55, x)) : 0;
        var ox = new double[NORB]; var oy = new double[NORB];
        for (int i = 0; i < NORB; i++)
        {
            // Frequencies and phases are hashed from the orb index alone, so positions depend only
            // on t and the charge time.
            double a1 = TAU * (0.011 + 0.012 * H(i, 61, 0)) * t + TAU * H(i, 62, 0);
            double a2 = TAU * (0.025 + 0.02 * H(i, 63, 0)) * t + TAU * H(i, 64, 0);
            double a3 = TAU * (0.013 + 0.012 * H(i, 65, 0)) * t + TAU * H(i, 66, 0);
            double a4 = TAU * (0.029 + 0.02 * H(i, 67, 0)) * t + TAU * H(i, 68, 0);
            double px = b.cx + b.W * 0.45 * (0.7 * Math.Sin(a1) + 0.3 * Math.Sin(a2));
            double py = b.cy + b.H * 0.42 * (0.65 * Math.Sin(a3) + 0.35 * Math.Sin(a4));
            // While pulled, each orb heads for its slot on a 1.1 by 0.8 ring around the centre,
            // which turns 3 radians per second.
            if (pull > 0)
            {
                double ang = TAU * i / 7 + 3 * t;
                px += (b.cx + 1.1 * Math.Cos(ang) - px) * pull;
                py += (b.cy + CD_FLASH * Math.Sin(ang) - py) * pull;
            }
            ox[i] = px; oy[i] = py;
        }
        return (ox, oy);
    }

    // ─── 十连金光：漂移光球、相遇闪白、空格充能后金光爆发 ───
    static (double, double, double)[] Gacha(State s, Board b, Opt o)
    {
        double t = s.t;

        var (cx, cy) = Orbs(t, b, s.ChargeT);
        double rad = o.b, r2 = 2 * rad * rad;

        var Eg = new double[NORB];
        for (int i = 0; i < NORB; i++)
            Eg[i] = 0.85 * (CD_FLASH + 0.2 * Math.Sin(TAU * (0.15 + 0.1 * H(i, 69)) * t + TAU * H(i, 70)));

        // 相遇闪白：两球中点处
        var eps = new List<double>(); var exx = new List<double>(); var exy = new List<double>(); var ebk = new List<(double, double, double)>();
        // Flashes older than 0.9 s are skipped here, although the list keeps them for up to 1 s.
        // The current orb positions are used, so each flash follows its pair's midpoint. eps holds
        // x, exy holds y and exx holds the age.
        for (int q = 0; q < s.FlashT.Count; q++)
        {
            double age = t - s.FlashT[q]; if (age < 0 || age >= 0.9) continue;
            int i = s.FlashI[q], j = s.FlashJ[q];
            eps.Add((cx[i] + cx[j]) / 2); exy.Add((cy[i] + cy[j]) / 2); exx.Add(age);
            ebk.Add(Mix(Mix(OrbCols[i], OrbCols[j], 0.5), (1, 1, 1), 0.4));
        }

        // 充能三段变色，之后金光环形扩散
        double x = t - s.ChargeT;
        bool ch = x >= 0 && x < CH_T, holdR = x >= CH_T && x < CH_END;
        (double, double, double) kc = (0, 0, 0); double kpK = 0, envF = 0;
        if (ch)
        {
            // Example x = 1.0: k = 1, f = 0.25 and g = 1, so kc = ChCols[1] and kpK = 0.30. During
            // the first 0.2 s of a stage, colour and level ease in from the previous stage (from 0
            // for stage 0). envF is a flash at the start of each stage that decays with 0.18 s.
            int k = (int)Math.Min(2, Fl(x / CH_S)); double f = x - k * CH_S;
            double g = Sm(0, 0.2, f);
            kc = Mix(k == 0 ? ChCols[0] : ChCols[k - 1], ChCols[k], g);
            kpK = (k == 0 ? 0 : ChLv[k - 1]) + (ChLv[k] - (k == 0 ? 0 : ChLv[k - 1])) * g;
            envF = Math.Exp(-f / 0.18);
        }
        // bur is the burst ring radius, which grows 16 units per second after CH_T. arb fades the
        // burst from 0.5 s to 2 s.
        double y = x - CH_T, bur = y * 16, arb = 1 - Sm(0.5, 2, y);

        var outP = new (double, double, double)[b.N];
        for (int k2 = 0; k2 < b.N; k2++)
        {
            double u = b.Keys[k2].u, v = b.Keys[k2].v;
            double frac = Clamp((v - b.y0) / b.H);
            var c = Mix((0.012, 0.008, 0.032), (0.004, 0.004, 0.018), frac);

            (double, double, double) orb = (0, 0, 0); double ex0 = 0, prod = 1;
            // Orbs farther than 3 * sqrt(r2) are skipped. Overlaps combine as coverage 1 - prod,
            // and the colour is the val^2-weighted average of OrbCols, so the brightest orb
            // dominates.
            for (int q = 0; q < NORB; q++)
            {
                double dist = Sq(u - cx[q]) + Sq(v - cy[q]); if (dist > 9 * r2) continue;
                double val = Eg[q] * Math.Exp(-dist / r2);
                prod *= 1 - Math.Min(1, val); ex0 += val * val; orb = Add(orb, OrbCols[q], val * val);
            }
            if (ex0 > 1e-9) c = Add(c, Sc(orb, 1 / ex0), 1 - prod);

            // Within 5 units, each flash adds a white core fading with 0.12 s and a ring expanding
            // 4 units per second from 0.3. The ring is gone by 0.9 s.
            for (int q = 0; q < eps.Count; q++)
            {
                double dist = Hy(u - eps[q], v - exy[q]);
                double age = exx[q];
                if (dist > 5) continue;
                double core = Math.Exp(-dist * dist / 0.72) * Math.Exp(-age / 0.12);
                double halo = Math.Exp(-Sq(dist - (0.3 + 4 * age)) / 0.245) * Sq(1 - age / 0.9);
                c = Add(c, (1, 1, 1), core);
                c = Add(c, ebk[q], halo);
            }

            // Scaling v by 1.2 flattens the rings slightly in v.
            double d = Hy(u - b.cx, (v - b.cy) * 1.2);
            if (ch)
            {
                // The ring pattern's phase, 0.8 d + 2.5 x, drifts inward at about 3.1 units per
                // second.
                double arm = Math.Pow(0.5 + 0.5 * Math.Sin(TAU * (d * CD_FLASH + 2.5 * x)), 3);
                c = Mix(c, Sc(kc, 0.25 + kpK), kpK);
                c = Add(c, kc, 0.15 * arm * kpK + 0.25 * envF);
            }
            if (holdR)
            {
                // wave is 1 inside the expanding front and 0 beyond it, because Sm is reversed; cr
                // is the crest on the ring. pg twinkles per half-unit cell at a hashed rate of 1.5
                // to 3.5 Hz.
                double wave = Sm(bur + 0.6, bur - 0.6, d), cr = Math.Exp(-Sq(d - bur) / 0.98);
                long gx = Fl(u * 2), gy = Fl(v * 2);
                double pg = 0.7 + 0.3 * Math.Sin(TAU * (STAFF_DUR + 2 * H(gx, gy, 71)) * t + TAU * H(gx, gy, 72));
                c = Mix(c, Sc((1, 0.78, 0.25), pg), wave * arb * 0.95);
                c = Add(c, (1, 0.95, 0.75), cr * arb);
            }
            outP[k2] = c;
        }
        return outP;
    }

    /// 打工进度条：底排是进度条，其余键暗底加扫描线；积满时放 5 发烟花。
    static (double, double, double)[] Work(State s, Board b, Opt o)
    {
        // The bar shows the smoothed Disp rather than Fill, so it glides after each press.
        double t = s.t; double fill = Clamp(s.Disp);
        double bx = b.x0 + fill * b.W;
        double scale = o.b;
        double lig = 0.75 + 0.25 * Math.Sin(TAU * t / 6);
        // The scan line moves down at 0.8 units per second and restarts 1 unit above the top after
        // covering H + 2.
        double scan = b.y0 - 1 + (Fm(t * 0.8, b.H + 2));   // 扫描线

        double age = t - s.FireT;
        bool fwEv = age >= 0 && age < FIRE_T;
        var fwx = new List<double>(); var fwy = new List<double>();
        var fwr = new List<int>(); var fwd = new List<double>(); var fwg = new List<double>();
        var fwc = new List<(double, double, double)>();
        if (fwEv)
        {
            // Seeding with the show's millisecond start makes the same show replay on every frame.
            long gi = Eid(s.FireT);
            // Shells launch 0.32 s apart at a hashed x (12% to 88% of the width) and burst height
            // (15% to 45% down). Each rises for 0.55 s, easing out, then bursts for 1.6 s while
            // sinking as 0.5 * ba^2.
            for (int i = 0; i < 5; i++)
            {
                double as0 = age - 0.32 * i; if (as0 < 0) continue;
                double cx2 = b.x0 + b.W * (0.12 + 0.76 * H(gi, i, 91));
                double cy2 = b.y0 + b.H * (0.15 + 0.3 * H(gi, i, 92));
                var fcc = FwCols[(int)Math.Min(5, Fl(H(gi, i, 93) * 6))];
                double rise = 0.55;
                double yStart = b.y1 - 0.5;
                if (as0 < rise)
                {   // 上升段
                    fwx.Add(cx2); fwy.Add(yStart + (cy2 - yStart) * (1 - Sq(1 - as0 / rise)));
                    // Rising shells use fwr = 0 and a fixed 0.9 glow in fwd. Bursts use fwr = 1,
                    // with fwd as the burst age and fwg as the ray rotation.
                    fwr.Add(0); fwd.Add(0.9); fwg.Add(0); fwc.Add(fcc);
                }
                else
                {   // 炸开段
                    double ba = as0 - rise;
                    if (ba < 1.6)
                    {
                        fwx.Add(cx2); fwy.Add(cy2 + 0.5 * ba * ba);
                        fwr.Add(1); fwd.Add(ba); fwg.Add(TAU * H(gi, i, 94)); fwc.Add(fcc);
                    }
                }
            }
        }

        var outP = new (double, double, double)[b.N];
        for (int idx = 0; idx < b.N; idx++)
        {
            double u = b.Keys[idx].u, v = b.Keys[idx].v;
            double frac = Clamp((u - b.x0) / b.W);
            (double, double, double) c;
            if (b.Bottom[idx])
            {
                var th = Ramp(BarRamp, frac);
                double deg = 1 - Sm(bx - 0.4, bx + 0.4, u);
                // The end glow fades in as fill goes from 0 to 0.02. During the show the bar
                // flickers at 3 Hz between 0.6 and 1.0.
                double head = Math.Exp(-Sq(u - bx) / 0.405) * Sm(0, 0.02, fill);
                c = Add((0.015, 0.022, 0.045), th,
                    deg * (CH_S + 0.1 * Math.Sin(1.4 * Math.PI * t - CD_FLASH * u)) * (fwEv ? CD_FLASH + 0.2 * Math.Cos(6 * Math.PI * age) : 1));
                c = Add(c, Mix(th, (1, 1, 1), 0.5), 0.6 * head);
            }
            else
            {
                // Background brightness scales with o.b, breathes over 6 s and is slightly higher
                // toward the horizontal centre.
                double shade = 0.85 + 0.15 * Math.Cos(Math.PI * (frac - 0.5));
                c = Sc((0.03, 0.055, 0.11), scale * lig * shade);
                c = Add(c, (0.02, 0.04, 0.07), scale * Math.Exp(-Sq(v - scan) / 0.5));
            }
            for (int q = 0; q < fwx.Count; q++)
            {
                double dx = u - fwx[q], dy = v - fwy[q];
                double dist = dx * dx + dy * dy;
                if (fwr[q] == 0) { if (dist < 4) c = Add(c, (1, 0.9, 0.7), fwd[q] * Math.Exp(-dist / 0.245)); continue; }
                // Bursts light keys within 5.5 units. The ring's radius approaches 3.4 with a 0.3
                // s constant, eight rays come from cos(8 * arg), and everything dims with 0.6 s. A
                // white core decays with 0.12 s.
                double age2 = fwd[q]; double mag = Math.Sqrt(dist); if (mag > 5.5) continue;
                double extent = FIRE_T * (1 - Math.Exp(-age2 / 0.3));
                double arg = Math.Atan2(dy, dx);
                double ray = 0.6 + 0.4 * Sq(0.5 + 0.5 * Math.Cos(8 * arg + fwg[q]));
                c = Add(c, fwc[q], 1.6 * Math.Exp(-Sq(mag - extent) / 0.605) * Math.Exp(-age2 / 0.6) * ray);
                c = Add(c, (1, 1, 1), Math.Exp(-dist / 0.98) * Math.Exp(-age2 / 0.12));
            }
            outP[idx] = c;
        }
        return outP;
    }
}
