namespace DeviceBattery;

/// 江湾限时效果的逐帧函数。x / y 取 0..1,x 乘 A 换成与 y 同一尺度。
internal static class JiangwanCore
{
    const double A = 2.7291666666666665;

    /// <summary>
    /// Gives a fixed value in 0..1 for each (a, b). The multiplications rely on int overflow
    /// wrapping.
    /// </summary>
    static double Hash(int a, int b) { int h = a * 374761393 + b * 668265263; int y = (h ^ (int)((uint)h >> 13)) * 1274126177; return (uint)(y ^ (int)((uint)y >> 16)) / 4294967295.0; }

    static RGB Hue(double h, double v = 1, double s = 1)
    {
        // HSV to RGB. h wraps, so any real hue works.
        double x = (h - Math.Floor(h)) * 6, f = x - Math.Floor(x); int i = (int)x % 6;
        double p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        return i switch { 0 => new RGB(v, t, p), 1 => new RGB(q, v, p), 2 => new RGB(p, v, t),
            3 => new RGB(p, q, v), 4 => new RGB(t, p, v), _ => new RGB(v, p, q) };
    }

    /// <summary>
    /// Smoothstep. With a &gt; b it becomes a falling edge, as Panes and Phantom use it.
    /// </summary>
    static double Sm(double a, double b, double x) { double t = Math.Max(0, Math.Min(1, (x - a) / (b - a))); return t * t * (3 - 2 * t); }
    static RGB Clip(double r, double g, double b) => new(Math.Min(1, Math.Max(0, r)), Math.Min(1, Math.Max(0, g)), Math.Min(1, Math.Max(0, b)));

    /// 潮水。
    public static RGB Tide(double t, double x, double y)
    {
        // The water line swings between 0.06 and 0.94.
        double edge = .5 + .44 * Math.Sin(t * .8);
        double surface = 1 - edge + .07 * Math.Sin(x * A * 3.1 + t * 2) + .035 * Math.Sin(x * A * 6.7 - t * 3.3);
        double w = y - surface;
        // Points more than 0.06 above the surface are black. The fill ramps in over -0.06..0.03.
        if (w <= -.06) return RGB.Black;
        double fill = Sm(-.06, .03, w);
        var c = Hue(.53 + .09 * Math.Sin(x * A * 1.3 - t * .6) + .12 * Math.Min(1, Math.Max(0, w) * 1.6), .35 + .65 * fill, .9);
        double crest = Math.Exp(-Math.Pow(w / .05, 2)) * .75;
        return Clip(c.R + .9 * crest, c.G + .97 * crest, c.B + crest);
    }

    /// 色块窗:3 排,相邻排反向滚动。
    public static RGB Panes(double t, double x, double y)
    {
        // y = 1 is clamped into row 2.
        int row = Math.Min(2, (int)(y * 3)); double dir = row % 2 == 0 ? 1 : -1;
        double g = x * A / 0.62 + dir * t * 0.55 + row * 0.37; int pane = (int)Math.Floor(g); double u = g - Math.Floor(g);
        // Each pane darkens over 0.08 at both edges, which leaves seams.
        double v = Sm(0, .08, u) * Sm(1, .92, u);
        return Hue(pane * .19 + row * .33, .25 + .75 * v, 1);
    }

    /// 正弦线。
    public static RGB Sine(double t, double x, double y)
    {
        double a = .3 + .1 * Math.Sin(t * .37), ph = 2 * Math.PI * (x * A * .36 - t * .45);
        double cy = .5 + a * Math.Sin(ph), slope = a * 2 * Math.PI * A * .36 * Math.Cos(ph);
        // Dividing by the slope term gives roughly perpendicular distance, so the line keeps its
        // thickness where it is steep.
        double d = Math.Abs(y - cy) / Math.Sqrt(1 + slope * slope);
        return Hue(x * .8 - t * .12, Math.Exp(-Math.Pow(d / .11, 2)), 1);
    }

    /// 马赛克:每格按自己的周期换色,色相走短弧过渡。
    public static RGB Mosaic(double t, int slot)
    {
        // Each slot changes colour every 1.8..3.2 s and has its own phase.
        double period = 1.8 + 1.4 * Hash(slot, 51), u = t / period + Hash(slot, 52) * 9;
        double s = Math.Floor(u), f = u - s; int k = (int)s;
        double h0 = Hash(slot, k * 7 + 3), h1 = Hash(slot, (k + 1) * 7 + 3), ch = Sm(.7, 1, f);
        // Wrapping df into -0.5..0.5 makes the hue take the short arc.
        double df = h1 - h0; if (df > .5) df -= 1; if (df < -.5) df += 1;
        return Hue(h0 + df * ch, .92, .95);
    }

    /// 花开:每 0.35 秒开一朵,每朵活 2.8 秒,最多叠 9 朵。
    public static RGB Flowers(double t, double x, double y)
    {
        double r = 0, gg = 0, b = 0, dur = .35, life = 2.8, reach = .9;
        int k0 = (int)Math.Floor(t / dur);
        // 9 × 0.35 = 3.15 s is at least the 2.8 s life, so every live flower is visited.
        for (int j = 0; j < 9; j++)
        {
            int k = k0 - j; double age = t - k * dur;
            if (age < 0 || age >= life) continue;
            double cx = .04 + (.92 * Hash(k, 61)), cy = .08 + (.84 * Hash(k, 62));
            double dxw = (x - cx) * A, dy = y - cy, dist = Math.Sqrt(dxw * dxw + dy * dy);
            double grow = Sm(0, reach, age), rad = .36 * grow, frc = 1 - Sm(life - 1.26, life, age), pb = Hash(k, 63) * 6.283 + age * .5;
            double pet = rad * (.72 + .28 * Math.Cos(5 * (Math.Atan2(dy, dxw) - pb)));
            if (pet <= .01 || dist >= pet * 1.25) continue;
            double core = Math.Exp(-Math.Pow(dist / (.07 + .04 * grow), 2));
            double vis = Sm(pet * 1.15, pet * .8, dist) * frc * (1 - core * .6), cc = core * frc * .85;
            var col = Hue(Hash(k, 64), 1, .95);
            r += col.R * vis + 1 * cc; gg += col.G * vis + .92 * cc; b += col.B * vis + .6 * cc;
        }
        return Clip(r, gg, b);
    }

    /// 幻觉:6 层拖影,最新一层白色,越老越暗。
    public static RGB Phantom(double t, double x, double y)
    {
        double r = 0, gg = 0, b = 0, dt = .16, rad = .23;
        for (int j = 5; j >= 0; j--)
        {
            double a = t - j * dt;
            double sx = .5 + .42 * Math.Sin(a * .9), sy = .5 + .36 * Math.Sin(a * 1.53 + .8);
            double dxw = Math.Abs(x - sx) * A, dyw = Math.Abs(y - sy);
            // Full strength within 0.16 and none beyond 0.23, measured as a square.
            double cov = Sm(rad, .16, Math.Max(dxw, dyw));
            if (cov <= 0) continue;
            var c = j == 0 ? new RGB(1, 1, 1) : Hue(t * .1 + j * dt, 1, 1);
            double amp = j == 0 ? 1 : .85 * Math.Pow(.68, j - 1);
            // Taking the max instead of the sum keeps overlapping trail layers from brightening.
            r = Math.Max(r, c.R * cov * amp); gg = Math.Max(gg, c.G * cov * amp); b = Math.Max(b, c.B * cov * amp);
        }
        return new RGB(r, gg, b);
    }
}
