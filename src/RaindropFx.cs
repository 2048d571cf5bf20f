namespace DeviceBattery;

public static class RaindropFx
{
    public const string Name = "\u5927\u96e8\u70b9";
    public const string OrigName = "\u5927\u96e8\u70b9\u00b7\u539f\u7248";
    public const string DefColor = "#64FF64";
    const double TAU = 2.0 * System.Math.PI;
    const double SPLASH = 0.42, HOLD = 0.07, REPOCH = 3.5;

    static double Clamp(double x, double a = 0, double b = 1) => System.Math.Min(b, System.Math.Max(a, x));
    static double Sm(double a, double b, double x) { double c = Clamp((x - a) / (b - a)); return c * c * (3 - 2 * c); }
    static double Sq(double x) => x * x;
    static double Fract(double x) => x - System.Math.Floor(x);
    /// <summary>
    /// Deterministic hash of (a, b, c) into [0, 1), so a drop gets the same random values on every
    /// frame for the same cycle.
    /// </summary>
    public static double H(long a, long b = 0, long c = 0)
    {
        uint x = (uint)a * 2654435761u ^ (uint)b * 2246822519u ^ (uint)c * 3266489917u;
        x = (x ^ (x >> 16)) * 2146121005u; x = (x ^ (x >> 15)) * 2221713035u; x ^= x >> 16;
        return x / 4294967296.0;
    }

    static (double r, double g, double b) Hsv(double h0, double s, double v)
    {
        double fl = h0 - System.Math.Floor(h0); double h = fl * 6.0;
        // Min(5) guards against fl * 6 rounding up to 6.
        int i = System.Math.Min(5, (int)h); double f = h - i;
        double p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        return i switch { 0 => (v, t, p), 1 => (q, v, p), 2 => (p, v, t), 3 => (p, q, v), 4 => (t, p, v), _ => (v, p, q) };
    }

    /// <summary>
    /// Full strength out to w - 0.35 and zero beyond w + 0.55.
    /// </summary>
    static double Feather(double dx, double w) => 1 - Sm(w - 0.35, w + 0.55, dx);

    /// <summary>
    /// Clamping to ±1e15 and mapping NaN or infinity to 0 keeps the long cast in range.
    /// </summary>
    static long Fl(double x) => double.IsFinite(x) ? (long)System.Math.Floor(System.Math.Max(-1e15, System.Math.Min(1e15, x))) : 0;
    static long Rnd(double x) => Fl(x + 0.5);

    public readonly record struct Tune(double fall, double lane, double sig);
    public static readonly Tune TuneOrig = new(0.5, 5.2, 0.42), TuneNew = new(1.15, 3.1, 0.6);
    public readonly record struct Geo(double x0, double x1, double y0, double y1, double W, double H);
    public struct Opt { public double dens, size, slant; public bool mono; public (double r, double g, double b) col; public FxCMode.Cfg cm; public Tune? tune; }

    public static System.Func<double, double, (double r, double g, double b)> Px(double t, Geo g, Opt o)
    {
        Tune tu = o.tune ?? TuneOrig;
        double top = g.y0 - 0.4, ground = g.y1 - 0.5;
        double c = System.Math.Max(1, ground - top) / tu.fall;
        // At least one drop; e.g. dens 1, W 26, TuneOrig lane 5.2 gives 5.
        long cnt = System.Math.Max(1, Rnd(o.dens * g.W / tu.lane));
        var drops = new System.Collections.Generic.List<Drop>();
        for (long i = 0; i < cnt; i++)
        {
            double gap = tu.fall + SPLASH + 0.08;
            double P = gap * (1.2 + 0.8 * H(i, 1)), tt = t + H(i, 2) * P;
            // ku counts cycles and reseeds position and colour for each fall. A random offset
            // inside the idle slack P - gap staggers the drops, and a drop is drawn only while 0 ≤
            // lf ≤ gap.
            double cycle = System.Math.Floor(tt / P); long ku = Fl(cycle); double lf = tt - cycle * P - H(i, ku, 3) * (P - gap);
            if (lf < 0 || lf > gap) continue;
            double age = t - lf;
            double drift = 0.5 * System.Math.Sin(TAU * age / 23.0) + 0.25 * System.Math.Sin(TAU * age / 9.7 + 1.0);
            double u = Fract((i + 0.15 + 0.7 * H(i, ku, 4)) / cnt + drift);
            // Shifting left by half the slant travel centres the slanted path.
            double xTop = g.x0 + 1 + u * System.Math.Max(0, g.W - 2) - o.slant * (ground - top) / 2.0;
            double wh = o.size * (1.4 + 0.8 * H(i, ku, 5)), wake = 3.0 + 1.2 * H(i, ku, 6);
            double ty = top + c * System.Math.Min(lf, tu.fall);
            double hy = top + c * System.Math.Max(0, lf - wake / c);
            var col = o.cm.mode == 3 ? FxCMode.Grad(o.col, o.cm.b, u)
                    : o.cm.mode == 2 ? FxCMode.At(o.cm, age, REPOCH, 81)
                    : o.cm.mode == 4 ? FxCMode.Pal(o.cm, ku * 7 + i)
                    : o.mono ? o.col : Hsv(H(i, ku, 7), 1, 1);
            // Age is negative while falling and from 0 to about SPLASH + 0.08 during the splash.
            drops.Add(new Drop(xTop, ty, hy, wh, lf - tu.fall, col));
        }
        return (u, v) =>
        {
            var m = (r: 0.0, g: 0.0, b: 0.0);
            foreach (var d in drops)
            {
                double dx = System.Math.Abs(u - d.x - o.slant * (v - top));
                // The splash is at most 1.55 × wh wide and fades by +0.55, so this cull never
                // drops lit pixels.
                if (dx > d.wh * 1.7 + 1) continue;
                double e = 0, rz = 1;
                if (d.age < 0) { if (v >= d.hy) e = System.Math.Exp(-Sq(v - d.hy) / (2 * tu.sig * tu.sig)) * Feather(dx, d.wh); }
                else
                {
                    double a = d.age;
                    // Held for HOLD, then fading to 0 at age 0.42, matching SPLASH.
                    rz = a < HOLD ? 1 : System.Math.Pow(Clamp(1 - (a - HOLD) / 0.35), 1.6);
                    double wz = d.wh * (1 + 0.55 * Sm(0, 0.3, a));
                    e = rz * System.Math.Exp(-Sq(v - ground) / (2 * 0.4 * 0.4)) * Feather(dx, wz);
                }
                if (v < d.hy && d.hy - d.ty > 0.05 && v > d.ty - 0.6)
                {
                    double f = Clamp((d.hy - v) / (d.hy - d.ty)), inv = 1 - f;
                    double wk = 0.35 + (d.wh - 0.35) * System.Math.Pow(inv, 1.2);
                    double tr = (0.18 + 0.82 * System.Math.Pow(inv, 1.3)) * Sm(d.ty - 0.6, d.ty + 0.3, v) * Feather(dx, wk) * (d.age < 0 ? 1.0 : System.Math.Sqrt(rz));
                    e = System.Math.Max(e, tr);
                }
                // Taking the per-channel max rather than summing keeps overlapping drops from
                // exceeding the brightest one.
                if (e > 0) m = (System.Math.Max(m.r, d.col.r * e), System.Math.Max(m.g, d.col.g * e), System.Math.Max(m.b, d.col.b * e));
            }
            return m;
        };
    }
    readonly record struct Drop(double x, double hy, double ty, double wh, double age, (double r, double g, double b) col);
}
