using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

internal static class DualLed
{
    public static void Fill(byte[] leds, byte[] rgb, (int led, int dev)[] extra, byte[] alt, Func<int, bool> isAlt, bool keepLit)
    {
        foreach (var (c, d) in extra)
        {
            // Pairs whose LED lies past the frame are skipped. With keepLit set, rgb only fills
            // LEDs that are fully off.
            if ((c + 1) * 3 > leds.Length) continue;
            // isAlt is called only when alt is given. An alt LED whose source lies past alt falls
            // back to rgb.
            if (alt != null && isAlt(c) && (d + 1) * 3 <= alt.Length) Array.Copy(alt, d * 3, leds, c * 3, 3);
            else if ((d + 1) * 3 <= rgb.Length && (!keepLit || leds[c * 3] == 0 && leds[c * 3 + 1] == 0 && leds[c * 3 + 2] == 0))
                Array.Copy(rgb, d * 3, leds, c * 3, 3);
        }
    }

    public static byte[] Merge(byte[] f, byte[] m, byte[] a)
    {
        var b = (byte[])f.Clone();
        // Where f's triple equals m's, a's triple replaces it. Triples past the end of m or a, and
        // a trailing partial triple, keep f's bytes.
        for (int c = 0; c + 2 < b.Length; c += 3)
        {
            if (c + 2 < m.Length && c + 2 < a.Length && f[c] == m[c] && f[c + 1] == m[c + 1] && f[c + 2] == m[c + 2])
            {
                b[c] = a[c];
                b[c + 1] = a[c + 1];
                b[c + 2] = a[c + 2];
            }
        }
        return b;
    }
}

public static class DualRainbow
{
    public const string Name = "对流彩虹";
    public const double Period = 6.0;
    public const string DefColors = "#FF2E88,#FF9A3C,#3CF2C8,#3C7BFF,#A23CFF";

    /// <summary>
    /// Dir 0 and 1 run the two halves in opposite directions, while 2 and 3 run both the same way.
    /// </summary>
    public static readonly double[] DirTop = { 1, -1, 1, -1 }, DirBot = { -1, 1, 1, -1 };

    public sealed class Opt
    {
        public double Speed = 1, Span = 1, Offset, Tilt;
        public int Dir;
        public DualFx.C[] Colors;
    }

    /// <summary>
    /// Only the fractional part counts, so -0.25 maps like 0.75. The i &gt; 5 check guards against
    /// rounding up to 6.
    /// </summary>
    public static DualFx.C Hsv(double h0) { double hh = (h0 - Math.Floor(h0)) * 6; int i = (int)hh; if (i > 5) i = 0; double f = hh - i; return i switch { 0 => new DualFx.C(1, f, 0), 1 => new DualFx.C(1 - f, 1, 0), 2 => new DualFx.C(0, 1, f), 3 => new DualFx.C(0, 1 - f, 1), 4 => new DualFx.C(f, 0, 1), _ => new DualFx.C(1, 0, 1 - f) }; }
    /// <summary>
    /// The gradient is cyclic, so the last colour blends back into the first. E.g. with three
    /// colours, 0.5 lies halfway between the second and third. cs must not be empty.
    /// </summary>
    public static DualFx.C Grad(DualFx.C[] cs, double h0) { int n = cs.Length; double s = (h0 - Math.Floor(h0)) * n; int i = (int)s; if (i >= n) i = 0; double f = s - i; var a = cs[i]; var b = cs[(i + 1) % n]; return new(a.R + (b.R - a.R) * f, a.G + (b.G - a.G) * f, a.B + (b.B - a.B) * f); }
    /// <summary>
    /// Entries need six hex digits after trimming spaces and '#', and others are skipped. At most
    /// eight are kept, and fewer than two valid gives null, which Color turns into the HSV wheel.
    /// </summary>
    public static DualFx.C[] ParseColors(string s) { var cs = new List<DualFx.C>(); foreach (var t in (s ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)) { string h = t.Trim(' ', '#'); if (h.Length == 6 && h.All(Uri.IsHexDigit)) { int v = Convert.ToInt32(h, 16); cs.Add(new(((v >> 16) & 255) / 255.0, ((v >> 8) & 255) / 255.0, (v & 255) / 255.0)); if (cs.Count == 8) break; } } return cs.Count < 2 ? null : cs.ToArray(); }

    static DualFx.C Color(double h, Opt o) => o.Colors == null ? Hsv(h) : Grad(o.Colors, h);

    public static int[] Rows(DualFx.Geo g)
    {
        var top = new double[g.N];
        for (int i = 0; i < g.N; i++) top[i] = g.V[i] - g.Hk[i] / 2;
        var order = Enumerable.Range(0, g.N).OrderBy(i => top[i]).ThenBy(i => i).ToArray();
        var rows = new int[g.N];
        int r = 0;
        double prev = double.NegativeInfinity;
        foreach (var k in order)
        {
            // A new row starts when a top edge lies more than 0.4 below the previous one. Ties on
            // index keep the order stable.
            if (prev > double.NegativeInfinity && top[k] - prev > 0.4) r++;
            rows[k] = r;
            prev = top[k];
        }
        return rows;
    }

    static double Hue(double t, DualFx.Geo g, int i, double dy, double sgn, double off, Opt o, double slope, bool flipH, bool flipV)
    {
        double x = g.U[i] - g.X0, y = g.V[i] + dy * g.Hk[i] - g.Y0;
        if (flipH) x = g.W - x;
        if (flipV) y = g.H - y;
        // At Speed 1 the hue shifts one full cycle per 6 s. Offset is in degrees, one cycle per
        // 360.
        return o.Span * (x + slope * y) / g.W + sgn * o.Speed * t / Period + off;
    }

    public static DualFx.C[] Frame(double t, DualFx.Geo g, double? dy, Opt o, bool flipH = false, bool flipV = false)
    {
        int dir = Math.Min(3, Math.Max(0, o.Dir));
        // Tilt is clamped to ±45°, so the slope stays within -1..1.
        double slope = Math.Tan(Math.Min(45, Math.Max(-45, o.Tilt)) * Math.PI / 180);
        double off = o.Offset / 360;
        var res = new DualFx.C[g.N];
        if (dy.HasValue)
        {
            double v = dy.Value;
            bool isTop = v < 0;
            double sgn = isTop ? DirTop[dir] : DirBot[dir];
            // Only the bottom half takes the offset.
            double shift = isTop ? 0 : off;
            for (int i = 0; i < g.N; i++) res[i] = Color(Hue(t, g, i, v, sgn, shift, o, slope, flipH, flipV), o);
            return res;
        }
        var rows = Rows(g);
        int max = rows.Length != 0 ? rows.Max() : 0;
        for (int i = 0; i < g.N; i++)
        {
            // Under flipV, parity counts from the last row, so each physical row keeps its
            // direction.
            bool odd = (flipV ? max - rows[i] : rows[i]) % 2 == 1;
            res[i] = Color(Hue(t, g, i, 0, odd ? DirBot[dir] : DirTop[dir], odd ? off : 0, o, slope, flipH, flipV), o);
        }
        return res;
    }

    public static Opt[] Variants() => new[] { new Opt(), new Opt { Speed = 3, Span = 3, Dir = 1, Offset = 90, Tilt = 30 }, new Opt { Speed = .2, Span = .5, Dir = 2, Offset = 180, Tilt = -45 }, new Opt { Speed = 1.7, Span = 2.2, Dir = 3, Offset = 35, Tilt = 12.5 }, new Opt { Speed = 1, Span = 1, Dir = 0, Colors = ParseColors(DefColors) }, new Opt { Speed = 2.4, Span = 1.6, Dir = 1, Offset = 120, Tilt = -20, Colors = ParseColors("#1EE6FF,#3264FF,#8A2EFF,#F23CE0") } };

    static string Bytes(IEnumerable<DualFx.C> cs) => string.Join(" ", cs.Select(c => $"{DualFx.Byte(c.R)} {DualFx.Byte(c.G)} {DualFx.Byte(c.B)}"));

    public static IEnumerable<string> Dump(DualFx.Geo g)
    {
        double[] ts = { 1000, 1001.37, 1003.7, 1007.25, 1011.9, 1042.6, -1003.7 };
        var vs = Variants();
        for (int i = 0; i < vs.Length; i++) { var o = vs[i]; foreach (var t0 in ts) { double t = t0 % 100000; yield return $"rb{i} top " + Bytes(Frame(t, g, -.25, o)); yield return $"rb{i} bottom " + Bytes(Frame(t, g, +.25, o)); yield return $"rb{i} single " + Bytes(Frame(t, g, null, o)); yield return $"rb{i} flip " + Bytes(Frame(t, g, -.25, o, true, true)) + " | " + Bytes(Frame(t, g, null, o, true, true)); } }
        yield return "rows " + string.Join(" ", Rows(g));
    }
}
