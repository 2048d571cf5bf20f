/*
 * Colour helpers: an RGB record with component maths and conversion to System.Drawing.Color, plus
 * HSV conversion both ways, palette sampling, hex parsing, a non-negative modulo and a pair hash
 * scaled to [0, 1]. Sample wraps its position with FmodP and builds each colour with Hsv.
 */
using System.Drawing;

namespace DeviceBattery;

// Color math. Colors are RGB structs with 0..1 doubles.
public readonly record struct RGB(double R, double G, double B)
{
    public RGB Scale(double v) => new(R * v, G * v, B * v);

    public static RGB Max(RGB a, RGB b) =>
        new(Math.Max(a.R, b.R), Math.Max(a.G, b.G), Math.Max(a.B, b.B));

    public static RGB Lerp(RGB a, RGB b, double u) =>
        new(a.R + (b.R - a.R) * u, a.G + (b.G - a.G) * u, a.B + (b.B - a.B) * u);

    public Color ToColor() => Color.FromArgb(C(R), C(G), C(B));

    /// <summary>
    /// Values outside 0..1, for example from Scale or Lerp with u beyond 0..1, are only clipped
    /// here, at conversion.
    /// </summary>
    private static int C(double v) => (int)Math.Clamp(Math.Round(v * 255), 0, 255);

    public static readonly RGB Black = new(0, 0, 0);
}

internal static class ColorMath
{
    /// <summary>
    /// Colour at position u of a cyclic palette: the user's HSV stops (hue, sat, val), blended linearly
    /// with the hue taking the short way round, or, with none, the rainbow. u wraps into [0, 1).
    /// </summary>
    public static RGB Sample((double, double, double)[] stops, double u)
    {
        if (stops is not { Length: >= 2 }) return Hsv(u, 1, 1);
        // With 3 stops and u = 0.75, f = 1.5, so i = 1 and w = 0.5. u = 1 wraps to 0, and the
        // Math.Min keeps i + 1 within the array.
        double f = FmodP(u, 1) * (stops.Length - 1);
        int i = Math.Min(stops.Length - 2, (int)f);
        double w = f - i;
        var (h0, s0, v0) = stops[i]; var (h1, s1, v1) = stops[i + 1];
        // Picks the signed hue step of at most half a turn; h0 = 0.9 and h1 = 0.1 give dh = 0.2,
        // so the hue passes 1.0, and Hsv wraps it.
        double dh = FmodP(h1 - h0 + .5, 1) - .5;
        return Hsv(h0 + dh * w, s0 + (s1 - s0) * w, v0 + (v1 - v0) * w);
    }

    public static RGB Hsv(double h, double s, double v)
    {
        h -= Math.Floor(h);
        s = Math.Clamp(s, 0, 1);
        v = Math.Clamp(v, 0, 1);
        double x = h * 6;
        int i = (int)Math.Floor(x) % 6;
        double f = x - Math.Floor(x);
        double p = v * (1 - s);
        double q = v * (1 - s * f);
        double t = v * (1 - s * (1 - f));
        return i switch
        {
            0 => new RGB(v, t, p),
            1 => new RGB(q, v, p),
            2 => new RGB(p, v, t),
            3 => new RGB(p, q, v),
            4 => new RGB(t, p, v),
            _ => new RGB(v, p, q),
        };
    }

    public static (double h, double s, double v) ToHsv(RGB c)
    {
        double max = Math.Max(c.R, Math.Max(c.G, c.B));
        double min = Math.Min(c.R, Math.Min(c.G, c.B));
        double d = max - min;
        double h = 0;
        if (d > 0)
        {
            if (max == c.R)
                h = (c.G - c.B) / d % 6;
            else if (max == c.G)
                h = (c.B - c.R) / d + 2;
            else
                h = (c.R - c.G) / d + 4;
            h /= 6;
            if (h < 0)
                h++;
        }
        return (h, max == 0 ? 0 : d / max, max);
    }

    public static RGB Hex(string h)
    {
        // Parses the text as hexadecimal RRGGBB, with a leading '#' optional; non-hex text makes
        // Convert throw.
        int n = Convert.ToInt32(h.TrimStart('#'), 16);
        return new RGB(
            ((n >> 16) & 255) / 255.0,
            ((n >> 8) & 255) / 255.0,
            (n & 255) / 255.0
        );
    }

    public static double FmodP(double a, double b)
    {
        double r = a % b;
        return r < 0 ? r + b : r;
    }

    public static double Hash(long a, long b)
    {
        // Deterministic for a given (a, b); the final division maps the 32-bit result onto [0, 1]
        // inclusive.
        uint h = (uint)(a * 374761393L + b * 668265263L);
        h = (h ^ (h >> 13)) * 1274126177u;
        return (h ^ (h >> 16)) / 4294967295.0;
    }
}
