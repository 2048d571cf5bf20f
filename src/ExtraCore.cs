/*
 * Time-driven colour fields for a grid of R rows by C columns. Hyper, Meta and Puddles each map a
 * time and a normalised position to a colour. Columns turns text into per-column bitmasks, which
 * Text then scrolls into a grid. Hash, Hue, Sm and FmodP are the shared helpers. Hash is
 * deterministic, so the same inputs pick the same streaks, ripples and sparkles on every frame,
 * and nothing random has to be stored between calls.
 */
namespace DeviceBattery;

using Extra = ExtraCore;

internal static partial class ExtraCore
{
    public const int C = 19;
    public const int R = 6;
    /// <summary>
    /// Multiplies x in Hyper and Meta, so horizontal distances are weighted differently from
    /// vertical ones.
    /// </summary>
    public const double A = 2.7291666666666665;
    public const string TextDefault = "I <3 PELDERA";
    private const double TAU = 2 * Math.PI;

    private static readonly RGB[] BlobCols = [new(1, .18, .58), new(0, .9, 1), new(1, .69, 0), new(.54, .24, 1), new(.24, 1, .48)];

    /// <summary>
    /// Mixes two ints with multiplications and unsigned xor-shifts (&gt;&gt;&gt;), wrapping on
    /// overflow in an unchecked context. The result cast to uint and divided by 2^32-1 lies in
    /// [0,1].
    /// </summary>
    public static double Hash(int a, int b)
    {
        int h = a * 374761393 + b * 668265263;
        h = (h ^ h >>> 13) * 1274126177;
        return (uint)(h ^ h >>> 16) / 4294967295.0;
    }

    /// <summary>
    /// HSV to RGB that keeps only the fractional part of h, so any h works: h=-0.25 becomes 0.75,
    /// hh=4.5, sector 4, f=0.5, giving (0.5,0,1) with s=v=1.
    /// </summary>
    public static RGB Hue(double h, double s = 1, double v = 1)
    {
        double hh = (h - Math.Floor(h)) * 6;
        int sector = (int)hh % 6; double f = hh - Math.Floor(hh);
        s = Math.Clamp(s, 0, 1); v = Math.Clamp(v, 0, 1);
        double p = v * (1 - s), q = v * (1 - s * f), u = v * (1 - s * (1 - f));
        return sector switch
        {
            0 => new RGB(v, u, p),
            1 => new RGB(q, v, p),
            2 => new RGB(p, v, u),
            3 => new RGB(p, q, v),
            4 => new RGB(u, p, v),
            _ => new RGB(v, p, q),
        };
    }

    /// <summary>
    /// Smoothstep: clamps the position of x in [a,b] to 0..1, then eases it with 3k²-2k³. For
    /// example a=0, b=0.15, x=0.075 gives k=0.5 and a result of 0.5.
    /// </summary>
    public static double Sm(double a, double b, double x)
    {
        double k = Math.Clamp((x - a) / (b - a), 0, 1);
        return k * k * (3 - 2 * k);
    }

    /// <summary>
    /// C# % keeps the dividend's sign, so -1 % 5 is -1; adding b turns it into 4.
    /// </summary>
    public static double FmodP(double a, double b)
    {
        double m = a % b;
        return m < 0 ? m + b : m;
    }

    private static RGB Clip(RGB c) => new(Math.Clamp(c.R, 0, 1), Math.Clamp(c.G, 0, 1), Math.Clamp(c.B, 0, 1));

    private static RGB Add(RGB a, RGB b, double k) => new(a.R + b.R * k, a.G + b.G * k, a.B + b.B * k);

    /// <summary>
    /// A dim pulsing core plus 40 streaks shooting out from the centre. Each streak's period is 1.5
    /// to 2.9 s. f is the progress through the current cycle, and cyc re-hashes the direction every
    /// cycle.
    /// </summary>
    public static RGB Hyper(double t, double x, double y)
    {
        double X = (x - 0.5) * A, Y = y - 0.5;
        double dist = Math.Sqrt(X * X + Y * Y);
        var col = new RGB(0, 0, 0);
        double core = Math.Exp(-dist * dist / 0.02) * (0.14 + 0.05 * Math.Sin(t * 2.1));
        col = new(col.R + 0.25 * core, col.G + 0.45 * core, col.B + core);
        for (int i = 0; i < 40; i++)
        {
            double period = 1.5 + Hash(i, 1) * 1.4;
            double ph = t / period + Hash(i, 2) * 7;
            double f = ph - Math.Floor(ph); int cyc = (int)Math.Floor(ph);
            double ang = Hash(i * 977 + cyc, 3) * TAU;
            double ca = Math.Cos(ang), sa = Math.Sin(ang);
            double along = X * ca + Y * sa;
            // Only points ahead of the centre along the streak direction are considered. At
            // across=0.2 the width falloff w is already about exp(-4.9), so farther points are
            // skipped.
            if (along <= 0) continue;
            double across = Math.Abs(-X * sa + Y * ca);
            if (across >= 0.2) continue;
            double head = 0.05 + 1.6 * Math.Pow(f, 1.6);
            double len = 0.04 + 0.6 * Math.Pow(f, 1.3);
            double tail = Math.Max(0.02, head - len);
            double w = Math.Exp(-across * across / 0.0081);
            double fade = Sm(0, 0.15, f);
            double b = 0, u = 0;
            // Inside the streak segment, brightness ramps from tail to head. A Gaussian glow sits
            // at the head. u stays 0 outside the segment, which gives saturation 0.68 there and
            // only 0.08 (near white) at the head.
            if (along >= tail && along <= head) { u = (along - tail) / Math.Max(0.001, head - tail); b = Math.Pow(u, 1.4); }
            b = Math.Max(b, Math.Exp(-Math.Pow(along - head, 2) / 0.006));
            b *= w * fade;
            if (b <= 0.002) continue;
            col = Add(col, Hue(0.55 + 0.15 * Hash(i, 4), 0.6 * (1 - u) + 0.08), b);
        }
        return Clip(col);
    }

    /// <summary>
    /// Five blobs on sine paths, each adding a field of 0.0484/(d²+0.004). The colour is the
    /// field-weighted mean of BlobCols. At d=0.22 from one blob, c≈0.92, so
    /// fill=Sm(0.7,1.25,0.92)≈0.35.
    /// </summary>
    public static RGB Meta(double t, double x, double y)
    {
        double X = x * A, Y = y;
        double s = 0;
        var glow = new RGB(0, 0, 0);
        for (int i = 0; i < 5; i++)
        {
            double cx = A * (0.5 + 0.4 * Math.Sin(t * (0.23 + 0.07 * i) + i * 1.7));
            double cy = 0.5 + 0.42 * Math.Sin(t * (0.31 + 0.05 * i) + i * 2.9);
            double c = 0.0484 / (Math.Pow(X - cx, 2) + Math.Pow(Y - cy, 2) + 0.004);
            s += c; glow = Add(glow, BlobCols[i], c);
        }
        var rgb = glow.Scale(1 / Math.Max(1e-6, s));
        double fill = Math.Max(Sm(0.7, 1.25, s), 0.22 * Sm(0.22, 0.7, s));
        // Adds a white highlight that grows as the summed field rises from 2.5 to 6, near blob
        // centres.
        double rim = 0.25 * Sm(2.5, 6, s);
        return Clip(new(rgb.R * fill + rim, rgb.G * fill + rim, rgb.B * fill + rim));
    }

    /// <summary>
    /// Normalises hearts, drops the variation selector, upper-cases the text, keeps 40 runes, trims
    /// spaces and uses "?" if empty. Each glyph row is a string, and '#' sets bit y of that column.
    /// Unknown or non-BMP runes use Font['?'], so Font must contain '?'.
    /// </summary>
    public static int[] Columns(string text)
    {
        var s = (text ?? "").Replace("<3", "♥").Replace("❤", "♥").Replace("\uFE0F", "").ToUpperInvariant();
        // SelectMany flattens runes back to chars, so surrogate pairs stay whole.
        s = new(s.EnumerateRunes().Take(40).SelectMany(r => r.ToString()).ToArray());
        s = s.Trim(' '); if (s.Length == 0) s = "?";
        var cols = new List<int>();
        foreach (var r in s.EnumerateRunes())
        {
            var g = r.Value < 65536 && Font.TryGetValue((char)r.Value, out var gg) ? gg : Font['?'];
            for (int x = 0; x < g[0].Length; x++)
            {
                int c = 0; for (int y = 0; y < 5; y++) if (g[y][x] == '#') c |= 1 << y;
                cols.Add(c);
            }
            // A blank column separates glyphs. R trailing blank columns leave a gap before the
            // scroll wraps around.
            cols.Add(0);
        }
        cols.AddRange(Enumerable.Repeat(0, R));
        return cols.ToArray();
    }

    /// <summary>
    /// Scrolls at 5 columns per second, wrapping with FmodP and k % n. The fractional part f blends
    /// neighbouring columns: t=0.3 with n=20 gives off=1.5, so x=0 mixes columns 1 and 2 half each.
    /// Glyph rows land in grid rows 1 to 5, and unlit cells stay unset.
    /// </summary>
    public static RGB[,] Text(double t, int[] cols, int mode, RGB mono)
    {
        var g = new RGB[R, C];
        int n = cols.Length;
        double Bit(int k, int y) => ((cols[k % n] >> y) & 1) == 1 ? 1 : 0;
        double off = FmodP(t * 5, n);
        for (int x = 0; x < C; x++)
        {
            double lx = x + off; double f = lx - Math.Floor(lx); int k = (int)Math.Floor(lx);
            var c = mode == 1 ? mono : Extra.Hue(x * 0.035 - t * 0.12, 0.9, 1);
            for (int y = 0; y < 5; y++)
            {
                double v = Bit(k, y) * (1 - f) + Bit(k + 1, y) * f;
                if (v > 0) g[y + 1, x] = c.Scale(v);
            }
        }
        return g;
    }

    /// <summary>
    /// Beats younger than 1.6 s draw 2 delayed rings, or 3 when the beat level exceeds 0.85. Ring
    /// centres come from Hash of id*7+rr. Radius grows as 1-exp(-14·et) and brightness decays as
    /// exp(-1.4·et). x distance is stretched by 3.2.
    /// </summary>
    public static RGB Puddles((double Age, int Id, double Lvl)[] beats, double treble, double level, double t, double nx, double ny, double sp)
    {
        var bg = new RGB(0.01 * level, 0.015 * level, 0.04 * level);
        int repL = (int)Math.Floor(t * 7); double tv = Math.Min(1, treble * 1.4);
        foreach (var (age, idd, heavy) in beats)
        {
            if (age >= 1.6) continue;
            int rp = heavy > 0.85 ? 3 : 2;
            for (int rr = 0; rr < rp; rr++)
            {
                double et = age - rr * 0.07; if (et < 0) continue;
                int sid = idd * 7 + rr;
                double cx = 0.06 + Hash(sid, 1) * 0.88, cy = 0.1 + Hash(sid, 2) * 0.8;
                double d = Math.Sqrt(Math.Pow((nx - cx) * 3.2, 2) + Math.Pow(ny - cy, 2));
                double rad = (0.16 + 0.14 * Hash(sid, 4)) * (0.6 + 0.6 * heavy) * sp * (1 - Math.Exp(-et * 14));
                // Skips points beyond the radius plus the glow margin, where the ring adds
                // nothing.
                if (d >= rad + 0.15 * sp) continue;
                double ring = 1 - Sm(rad * 0.55, rad + 0.02, d);
                double gl = Math.Exp(-Math.Pow((d - rad) / (0.05 * sp), 2)) * 0.5;
                double b = (ring + gl) * Math.Exp(-et * 1.4) * 1.25;
                bg = Add(bg, Hue(Hash(sid, 3), 0.9), b);
            }
        }
        // Treble sparkles get seven slots per second, each lasting 0.45 s. Slot repL-4 started at
        // least 4/7-0.1≈0.47 s ago, so only the last four slots can still be lit.
        if (tv > 0.02) for (int rr = repL - 3; rr <= repL; rr++)
        {
            double et = t - rr / 7.0 - Hash(rr, 5) * 0.1; if (et < 0 || et >= 0.45) continue;
            double cx = 0.04 + Hash(rr, 6) * 0.92, cy = 0.08 + Hash(rr, 7) * 0.84;
            double d = Math.Sqrt(Math.Pow((nx - cx) * 3.2, 2) + Math.Pow(ny - cy, 2));
            double b = (1 - Sm(0.03 * sp, 0.08 * sp, d)) * Math.Exp(-et * 6) * tv * 0.55;
            if (b > 0.002) bg = Add(bg, Hue(Hash(rr, 8), 0.6), b);
        }
        return Clip(bg);
    }
}
