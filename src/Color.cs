using System;

namespace DeviceBattery;

/// <summary>Normalised 0..1 RGB colour — a value type so the renderer hot path
/// does no allocation.</summary>
public readonly record struct RGB(double R, double G, double B)
{
    /// <summary>Black.</summary>
    public static readonly RGB Black = new(0, 0, 0);

    /// <summary>Scales this colour by the given amount.</summary>
    public RGB Scale(double v)
    {
        // No clamping; channels can go above 1 or below 0 and are only clamped in ToColor.
        return new RGB(this.R * v, this.G * v, this.B * v);
    }

    /// <summary>Returns the channel-wise maximum of two colours.</summary>
    public static RGB Max(RGB a, RGB b)
    {
        return new RGB(Math.Max(a.R, b.R), Math.Max(a.G, b.G), Math.Max(a.B, b.B));
    }

    /// <summary>Linearly interpolates between two colours.</summary>
    public static RGB Lerp(RGB a, RGB b, double u)
    {
        return new RGB(a.R + ((b.R - a.R) * u), a.G + ((b.G - a.G) * u), a.B + ((b.B - a.B) * u));
    }

    /// <summary>GDI colour (0..255).</summary>
    public System.Drawing.Color ToColor()
    {
        int C(double v)
        {
            // Out-of-range channels saturate. 0.5 gives 127.5, which Math.Round turns into 128
            // (ties go to the even number).
            return (int)Math.Clamp(Math.Round(v * 255), 0, 255);
        }

        return System.Drawing.Color.FromArgb(C(this.R), C(this.G), C(this.B)); 
    }
}

internal static class ColorMath
{
    /// <summary>h,s,v ∈ 0..1 → RGB.</summary>
    public static RGB Hsv(double h, double s, double v)
    {
        // Wraps hue into [0,1): 1.25 becomes 0.25 and -0.25 becomes 0.75.
        h -= Math.Floor(h);
        s = Math.Clamp(s, 0.0, 1.0);
        v = Math.Clamp(v, 0.0, 1.0);
        double hh = h * 6.0;
        // A tiny negative hue can round up to exactly 1.0 after wrapping; % 6 maps the resulting 6
        // back to sector 0.
        int i = (int)Math.Floor(hh) % 6;
        double f = hh - Math.Floor(hh);
        double p = v * (1 - s);
        double q = v * (1 - (s * f));
        double t = v * (1 - (s * (1 - f)));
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

    /// <summary>RGB → h,s,v ∈ 0..1.</summary>
    public static (double H, double S, double V) ToHsv(RGB c)
    {
        double mx = Math.Max(c.R, Math.Max(c.G, c.B)), mn = Math.Min(c.R, Math.Min(c.G, c.B));
        double delta = mx - mn, h = 0;
        if (delta > 0)
        {
            if (mx == c.R)
            
                h = (((c.G - c.B) / delta) % 6.0);
            
            else if (mx == c.G)
            
                h = ((c.B - c.R) / delta) + 2.0;
            
            else
            
                h = ((c.R - c.G) / delta) + 4.0;
            
            h /= 6.0;
            if (h < 0)
            
                h += 1.0;
            
        }

        // Black gets saturation 0, which avoids dividing by zero.
        return (h, mx == 0 ? 0 : delta / mx, mx);
    }

    /// <summary>"#RRGGBB" → RGB.</summary>
    public static RGB Hex(string h)
    {
        // A string that is not hex throws. "#FF8000" gives (1, 0.502, 0).
        int v = Convert.ToInt32(h.TrimStart('#'), 16);
        return new RGB(((v >> 16) & 255) / 255.0, ((v >> 8) & 255) / 255.0, (v & 255) / 255.0);
    }

    // Modulo that shifts a negative remainder up by b (non-negative for positive b)
    public static double FmodP(double a, double b)
    {
        double r = a % b;
        // FmodP(-1, 3) is 2, where -1 % 3 alone is -1.
        return r < 0 ? r + b : r;
    }

    /// <summary>Deterministic hash of two ints into [0,1].</summary>
    public static double Hash(long a, long b)
    {
        uint h = unchecked((uint)((a * 374761393L) + (b * 668265263L)));
        h = unchecked((h ^ (h >> 13)) * 1274126177u);
        // Dividing by 2^32 - 1 lets the largest hash map to exactly 1.0, so the range includes
        // both ends.
        return unchecked(((h ^ (h >> 16)) / 1.0) / 0xFFFFFFFFL);
    } 
}
