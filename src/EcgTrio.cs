using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DeviceBattery;

internal static class EcgTrio
{
    public const string Name = "三色心电图";
    public const double LOOP = 16.930;
    const double RING_T0 = 0.0, RING_T1 = 1.47, WHITE_T1 = 3.07, KEY_FADE = 0.10;
    const double X_T0 = 3.46, X_IN = 0.10;
    const double X_SPLIT = 3.56;
    const double X_OUT = 4.60, X_C = 9.0, X_SLANT = 0.5, X_HALF = 1.0, X_EDGE = 0.3, X_TAIL = 1.0;
    const double Y_T0 = 4.80, Y_T1 = 5.18, Y_MID = 2.5;
    const double P_T0 = 5.25, P_T1 = 6.58, P_EDGE = 1.0;
    const double L_T0 = 6.70, L_T1 = 7.95, L_EDGE = 0.6, L_OFF = 9.27, L_OFF_FADE = 0.03;
    const double E1_T0 = 9.30, E1_STEP = 0.089;
    const double E_FADE = 0.08;
    const int HEART_STEP0 = 10;
    const double E2_T0 = 13.08, E3_T0 = 14.90, E23_STEP = 0.10;
    const double OFF = 16.90;
    static readonly double[] H2 = { 13.08, 13.24, 13.35, 13.48, 13.64 }, H3 = { 14.90, 15.12, 15.28, 15.45, 15.62 };
    public static readonly RGB WHITE = new(1, 1, 1), BLACK = new(0, 0, 0);
    static readonly RGB MAGENTA = new(0xE6 / 255.0, 0x08 / 255.0, 0xF7 / 255.0);
    static readonly RGB YELLOW = new(0xF5 / 255.0, 0xCC / 255.0, 0x0A / 255.0);
    static readonly RGB LOVE_TOP = new(0xFA / 255.0, 0x02 / 255.0, 0x52 / 255.0);
    static readonly RGB CYAN = new(0x2B / 255.0, 0xE8 / 255.0, 0xE0 / 255.0);
    static readonly RGB BLUE = new(0x0D / 255.0, 0x2B / 255.0, 0xF0 / 255.0);
    static readonly RGB RED = new(1, 0, 0);
    static readonly HashSet<int> LoveCodes = new() { 41, 33, 34, 36, 39, 46, 42, 73, 43, 8, 23, 24, 18, 47, 57, 7, 10, 13, 14, 52, 40, 75, 225, 6, 25, 16, 56, 224, 227, 226, 1000, 255, 228, 80, 81, 79 };
    static readonly int[] EcgCodes = { 57, 29, 27, 226, 7, 21, 23, 34, 10, 11 }, EcgTail = { 40, 75 };
    static readonly int[][] HeartRows = {
        new[] { 230 }, new[] { 16, 54, 55, 56 }, new[] { 13, 14, 15, 51, 52 },
        new[] { 24, 12, 18, 19, 47, 48 }, new[] { 37, 38, 45, 46 } };

    public sealed class Plan
    {
        public int N;
        public double[] On;
        public double[] Px;
        public double[] Py0, Py1;
        public int[] Prow;
        public int[] Step;
        public int[] Heart;
        public bool[] Love;
        public double X0, Y0, X1 = 1, Y1 = 5;
    }

    sealed class Cached
    {
        public double Sig;
        public readonly Plan[] P = new Plan[4];
    }
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<LoveShow.Key[], Cached> cache = new();

    public static (int code, double at, int row)[] Leds()
    {
        if (leds != null) return leds;
        var L = LoveShow.Pos().Where(kv => kv.Key != 44).Select(kv => (code: kv.Key, at: kv.Value.Cy, row: kv.Value.Row)).ToList();
        // Five extra LEDs split row 4 from 3.783 to 9.834 into fifths and sit at each centre, e.g.
        // the first at 4.388.
        for (int i = 0; i < 5; i++) L.Add((1000 + i, 3.783 + 6.051 * (i + .5) / 5, 4));
        return leds = L.OrderBy(l => l.row).ThenBy(l => l.at).ToArray();
    }
    static (int code, double at, int row)[] leds;

    static int LedStep(int c)
    {
        int i = Array.IndexOf(EcgCodes, c);
        if (i >= 0) return i;
        i = Array.IndexOf(EcgTail, c);
        // Heart rows take steps 10 to 14 in Color, so the tail LEDs continue after them at 15 and
        // 16.
        return i < 0 ? -1 : HEART_STEP0 + HeartRows.Length + i;
    }

    static int LedHeart(int c)
    {
        for (int r = 0; r < HeartRows.Length; r++) if (Array.IndexOf(HeartRows[r], c) >= 0) return r;
        return -1;
    }

    public static Plan Build(IReadOnlyList<LoveShow.Key> K, bool flipH = false, bool flipV = false)
    {
        int n = K.Count;
        var p = new Plan { N = n, On = new double[n], Px = new double[n], Py0 = new double[n], Py1 = new double[n], Prow = new int[n], Step = new int[n], Heart = new int[n], Love = new bool[n] };
        for (int i = 0; i < n; i++) { p.Step[i] = -1; p.Heart[i] = -1; p.Prow[i] = -1; p.Py1[i] = 1; }
        if (n == 0) return p;
        p.On = LoveShow.RingOn(K, flipH, flipV, RING_T0, RING_T1, WHITE_T1);
        var pic = new LoveShow.Pic(K);
        var pos = LoveShow.Pos();
        var L = Leds();
        // A near-zero scale becomes 1 to avoid dividing by zero. A negative one mirrors the span,
        // hence the min and max below.
        double a = Math.Abs(pic.A) > 1e-6 ? pic.A : 1;
        var lo = new double[n];
        var hi = new double[n];
        double x0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y0 = double.PositiveInfinity, y1 = double.NegativeInfinity;
        for (int i = 0; i < n; i++)
        {
            double u0 = (K[i].X - pic.B) / a, u1 = (K[i].X + K[i].W - pic.B) / a;
            lo[i] = Math.Min(u0, u1);
            hi[i] = Math.Max(u0, u1);
            int code = pic.Code[i];
            // Direct-mapped keys use their own LED position, the others the centre of their span.
            p.Px[i] = code != 44 && pic.Direct.ContainsKey(code) ? pos[code].Item1 : (lo[i] + hi[i]) / 2;
            int row = pic.Row[i] - pic.R0;
            p.Prow[i] = row;
            p.Py0[i] = row;
            p.Py1[i] = row + (K[i].H > 1.5 ? 2 : 1);
            x0 = Math.Min(x0, lo[i]); x1 = Math.Max(x1, hi[i]);
            y0 = Math.Min(y0, p.Py0[i]); y1 = Math.Max(y1, p.Py1[i]);
        }
        p.X0 = x0; p.X1 = x1; p.Y0 = y0; p.Y1 = y1;

        var hit = new List<int>();
        for (int i = 0; i < n; i++)
        {
            if (!pic.InPic(i)) continue;
            int row = pic.Row[i] - pic.R0;
            if (row < 0 || row >= 5) continue;
            int code = pic.Code[i];
            hit.Clear();
            int exact = -1;
            if (code != 44 && pic.Direct.ContainsKey(code))
                for (int j = 0; j < L.Length; j++) if (L[j].code == code && L[j].row == row) { exact = j; break; }
            if (exact >= 0) hit.Add(exact);
            else
            {
                int best = -1;
                // The fallback takes the nearest LED within 0.6 units, and the tiny excess lets
                // exactly 0.6 count. An LED inside the span gives a negative distance, so it
                // always ranks nearest.
                double bestD = 0.600000001;
                for (int j = 0; j < L.Length; j++)
                {
                    // LEDs owned by a direct-mapped key are skipped, but codes from 1000 up never
                    // are.
                    if (L[j].row != row || L[j].code < 1000 && pic.Direct.ContainsKey(L[j].code)) continue;
                    double at = L[j].at;
                    if (at >= lo[i] - 1e-9 && at <= hi[i] + 1e-9) hit.Add(j);
                    double dist = at < lo[i] ? lo[i] - at : at - hi[i];
                    if (dist < bestD) { bestD = dist; best = j; }
                }
                if (hit.Count == 0 && best >= 0) hit.Add(best);
            }
            if (hit.Count == 0) continue;
            // A key takes a tag only when at least half of its LEDs carry it, e.g. 2 of 3. Hearts
            // win over steps, and the smallest row or step wins, so the key lights at the earliest
            // one.
            double half = hit.Count / 2.0;
            if (hit.Count(li => LoveCodes.Contains(L[li].code)) >= half) p.Love[i] = true;
            var hearts = hit.Select(li => LedHeart(L[li].code)).Where(h => h >= 0).ToList();
            if (hearts.Count >= half && hearts.Count > 0) p.Heart[i] = hearts.Min();
            else
            {
                var steps = hit.Select(li => LedStep(L[li].code)).Where(s => s >= 0).ToList();
                if (steps.Count >= half && steps.Count > 0) p.Step[i] = steps.Min();
            }
        }

        var baseRow = pic.Baseline();
        var xs = baseRow.Where(k => p.Step[k] >= 0 && p.Heart[k] < 0).Select(k => pic.Cx[k]).ToList();
        if (xs.Count > 0)
        {
            double min = xs.Min(), max = xs.Max();
            var tail = baseRow.Where(k => p.Step[k] < 0 && p.Heart[k] < 0 && pic.Cx[k] > max).OrderBy(k => pic.Cx[k]).ToList();
            // Baseline keys right of the last ECG key continue the trace from step 17 (10 + 5 +
            // 2), one step each from left to right.
            int first = HEART_STEP0 + HeartRows.Length + EcgTail.Length;
            for (int j = 0; j < tail.Count; j++) p.Step[tail[j]] = first + j;
            // Baseline keys left of the first ECG key light together with step 0.
            foreach (var k in baseRow) if (p.Step[k] < 0 && p.Heart[k] < 0 && pic.Cx[k] < min) p.Step[k] = 0;
        }
        return p;
    }

    static double Cl(double x) => Math.Min(1, Math.Max(0, x));
    static RGB Mix(RGB a, RGB b, double t) => new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
    /// <summary>
    /// A tiny negative t can round to exactly LOOP once LOOP is added, so the last check folds that
    /// back to 0. NaN and infinities also give 0.
    /// </summary>
    public static double Wrap(double t) { if (double.IsNaN(t) || double.IsInfinity(t)) return 0; double t16 = t % LOOP; if (t16 < 0) t16 += LOOP; return t16 < LOOP ? t16 : 0; }

    static double XSpeed(Plan p)
    {
        // The speed lets the band, with its slant, width and tail, travel from X_C past the
        // farthest edge between X_SPLIT and X_OUT. E.g. X0=0, X1=15, Y0=0, Y1=5: (9 + 3.25) / 1.04
        // ≈ 11.8 units per second.
        var hm = 0.5 * Math.Max(Math.Abs(p.Y0 - Y_MID), Math.Abs(p.Y1 - Y_MID)) + X_TAIL + X_HALF;
        var per = Math.Max(Math.Max(X_C - p.X0, p.X1 - X_C), 0) + hm;
        return per > 0 ? per / (X_OUT - X_SPLIT) : 1;
    }
    static RGB LoveColor(Plan p, int i, int mode, double? dy = null) => !p.Love[i] ? BLACK : mode == 2 ? LOVE_TOP : mode == 1 ? CYAN : dy == null ? LOVE_TOP : dy.Value < 0 ? LOVE_TOP : CYAN;
    /// <summary>
    /// The leading edge ramps up over X_EDGE from -1.3 to -1.0. The trailing side stays full up to
    /// 1 and fades to 0 at 2.
    /// </summary>
    static double Band(double s) => s < 0 ? Cl((1.3 + s) / X_EDGE) : Cl((2 - s) / X_HALF);
    public static RGB Color(double t, Plan p, int i, int loveMode = 0, bool flipH = false, double? dy = null)
    {
        if (t >= OFF) return BLACK;
        // Before X_T0 each key fades from black to white over 0.1 s, starting at its ring time.
        if (t < X_T0) return Mix(BLACK, WHITE, Cl((t - p.On[i]) / X_IN));
        double px = flipH ? p.X0 + p.X1 - p.Px[i] : p.Px[i];
        if (t < Y_T0)
        {
            double centre = (p.Py0[i] + p.Py1[i]) / 2 + (dy ?? 0) * (p.Py1[i] - p.Py0[i]) - Y_MID;
            double d = Math.Max(0, t - X_SPLIT) * XSpeed(p);
            double a = X_C - d - X_SLANT * centre, b = X_C + d + X_SLANT * centre;
            return Mix(WHITE, MAGENTA, Math.Max(Band(px - a), Band(b - px)) * Cl((t - X_T0) / KEY_FADE));
        }
        if (t < P_T0)
        {
            double x = Math.Max(Y_MID - p.Y0, p.Y1 - Y_MID) * Cl((t - Y_T0) / (Y_T1 - Y_T0));
            var mid = (p.Py0[i] + p.Py1[i]) / 2;
            // With dy null both comparisons are false, so the whole key height counts. Positive dy
            // takes the lower half, negative dy the upper.
            double lo = dy > 0 ? mid : p.Py0[i], hi = dy < 0 ? mid : p.Py1[i];
            double a = Math.Max(lo, Y_MID - x), b = Math.Min(hi, Y_MID + x);
            return Mix(WHITE, YELLOW, Cl(Math.Max(0, b - a) / Math.Max(1e-9, hi - lo)));
        }
        if (t < L_T0)
        {
            // The edge sweeps right to left from X1 + P_EDGE to X0 - P_EDGE. The +0.5 centres the
            // ramp on the edge.
            double s = p.X1 + P_EDGE - (p.X1 - p.X0 + 2 * P_EDGE) * Cl((t - P_T0) / (P_T1 - P_T0));
            return Mix(YELLOW, MAGENTA, Cl((px - s) / P_EDGE + 0.5));
        }
        if (t < E1_T0)
        {
            var now = LoveColor(p, i, loveMode, dy);
            if (t >= L_OFF) return Mix(now, BLACK, Cl((t - L_OFF) / L_OFF_FADE));
            double s = p.X1 + L_EDGE - (p.X1 - p.X0 + 2 * L_EDGE) * Cl((t - L_T0) / (L_T1 - L_T0));
            return Mix(MAGENTA, now, Cl((px - s) / L_EDGE + 0.5));
        }
        var c = BLACK;
        // Each later Mix takes over once its fade starts. E.g. step 3 turns cyan at 9.567, white
        // at 13.38 and blue at 15.20.
        if (p.Heart[i] >= 0) { int k = p.Heart[i]; c = Mix(c, MAGENTA, Cl((t - (E1_T0 + (HEART_STEP0 + k) * E1_STEP)) / E_FADE)); c = Mix(c, YELLOW, Cl((t - H2[k]) / E_FADE)); c = Mix(c, RED, Cl((t - H3[k]) / E_FADE)); }
        else if (p.Step[i] >= 0) { double s = p.Step[i]; c = Mix(c, CYAN, Cl((t - (E1_T0 + s * E1_STEP)) / E_FADE)); c = Mix(c, WHITE, Cl((t - (E2_T0 + s * E23_STEP)) / E_FADE)); c = Mix(c, BLUE, Cl((t - (E3_T0 + s * E23_STEP)) / E_FADE)); }
        return c;
    }

    static double Sig(LoveShow.Key[] K)
    {
        double s = K.Length;
        foreach (var k in K) s = s * 1.000001 + k.Code * .37 + k.X * 1.3 + k.Y * 2.1 + k.W * .7 + k.H * .9;
        return s;
    }
    public static Plan PlanOf(LoveShow.Key[] K, bool flipH = false, bool flipV = false, ISet<int> drop = null)
    {
        double sig = Sig(K) + (drop != null ? drop.Sum() * .013 : 0);
        // The table is keyed by array identity. The signature catches in-place edits and drop-set
        // changes, which discard all four flip plans. The drop set enters only through its sum.
        if (!cache.TryGetValue(K, out var c) || c.Sig != sig) { c = new Cached { Sig = sig }; cache.AddOrUpdate(K, c); }
        int m = (flipH ? 1 : 0) + (flipV ? 2 : 0);
        lock (c) return c.P[m] ??= Drop(Build(K, flipH, flipV), K, drop);
    }
    static Plan Drop(Plan p, LoveShow.Key[] K, ISet<int> drop)
    {
        if (drop != null) for (int i = 0; i < Math.Min(K.Length, p.N); i++) if (drop.Contains(K[i].Code))
                p.Heart[i] = -1;
        return p;
    }
    public static void Render(double now, double sp, LoveShow.Key[] K, bool flipH, bool flipV, bool reverse, RGB[] o, int loveMode = 0, double bright = 1, double? dy = null, ISet<int> drop = null)
    {
        // The modulo bounds the time before scaling. A reversed, negative time is wrapped back
        // into the loop.
        double t = Wrap(now % 100000 * sp * (reverse ? -1 : 1));
        double bri = double.IsFinite(bright) ? Cl(bright) : 1;
        var p = PlanOf(K, flipH, flipV, drop);
        int n = Math.Min(Math.Min(K.Length, p.N), o.Length);
        // Non-finite channels become 0. Brightness is clamped to 0..1, and a non-finite brightness
        // counts as 1.
        for (int i = 0; i < n; i++) { var c = Color(t, p, i, loveMode, flipH, dy); o[i] = new RGB(double.IsFinite(c.R) ? Cl(c.R * bri) : 0, double.IsFinite(c.G) ? Cl(c.G * bri) : 0, double.IsFinite(c.B) ? Cl(c.B * bri) : 0); }
        for (int i = n; i < o.Length; i++) o[i] = BLACK;
    }
}

public sealed class Press
{
    public int Slot;
    public double X, Y, T, Hue;
    public double? Up;
    public Press() { }
    /// <summary>A press at a canvas point at time t, with no key slot.</summary>
    public Press(double x, double y, double t) { X = x; Y = y; T = t; }
}
