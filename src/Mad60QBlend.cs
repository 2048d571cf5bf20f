using System.Text.Json;
using System.Windows.Forms;
using HidSharp;

namespace DeviceBattery;

// SPI 小灯是一行串起来的，汇编输出在不同上下文中低亮像素漏着幽灵光，输出端统一消去
static class NearBlack
{
    /// <summary>
    /// A pixel counts as off only when all three channels are at or below this value.
    /// </summary>
    public const byte Limit = 4;
    public static void Clean(byte[] f)
    {
        // Only whole RGB triples are visited, so a trailing partial triple is left unchanged.
        for (int i = 0; i + 2 < f.Length; i += 3)
            if (f[i] <= Limit && f[i + 1] <= Limit && f[i + 2] <= Limit)
                f[i] = f[i + 1] = f[i + 2] = 0;
    }
}

static class Mad60QLow
{
    public const double Knee = 80;
    public const double Gamma = 2.2;
    /// <summary>
    /// Below the knee a 2.2 power curve is scaled so that the knee maps to itself, and values at or
    /// above it pass through unchanged. For example, 40 becomes round(80 × 0.5^2.2) = 17.
    /// </summary>
    public static readonly byte[] Table = Enumerable.Range(0, 256).Select(v =>
        (byte)(v >= Knee ? v : Math.Round(Knee * Math.Pow(v / Knee, Gamma), MidpointRounding.AwayFromZero))).ToArray();
}

readonly record struct Mad60QLed(int Led, int Own, double OwnW, (int, double)[] Nbrs);

static class Mad60QBlend
{
    public const double Dark = 8;
    public const double OwnMin = 0.75;
    static double Lum(byte r, byte g, byte b) => 0.2126 * r + 0.7152 * g + 0.0722 * b;
    public static Mad60QLed? Make(int led, (int, double)[] src) =>
        src.Length > 0 ? new Mad60QLed(led, src[0].Item1, Math.Max(src[0].Item2, 1e-4), src[1..]) : null;
    public static void Spread(byte[] rgb, Mad60QLed[] map, byte[] f)
    {
        foreach (var k in map)
        {
            // LEDs without neighbours keep whatever Apply wrote, and target LEDs past the end of f
            // are skipped.
            if (k.Nbrs.Length == 0 || (k.Led + 1) * 3 > f.Length) continue;
            double r = 0, g = 0, b = 0, wt = 0;
            (int i, double w) Add(int src, double w)
            {
                // Sources beyond rgb add no weight, so they don't dilute the average.
                if ((src + 1) * 3 > rgb.Length) return (0, 0);
                r += rgb[src * 3] * w; g += rgb[src * 3 + 1] * w; b += rgb[src * 3 + 2] * w; wt += w;
                return (0, 0);
            }
            Add(k.Own, k.OwnW);
            foreach (var (led, w) in k.Nbrs) Add(led, w);
            if (wt <= 0) continue;
            byte r8 = (byte)Math.Min(255, Math.Round(r / wt, MidpointRounding.AwayFromZero));
            byte g8 = (byte)Math.Min(255, Math.Round(g / wt, MidpointRounding.AwayFromZero));
            byte b8 = (byte)Math.Min(255, Math.Round(b / wt, MidpointRounding.AwayFromZero));
            if (r8 <= NearBlack.Limit && g8 <= NearBlack.Limit && b8 <= NearBlack.Limit) r8 = g8 = b8 = 0;
            f[k.Led * 3] = r8; f[k.Led * 3 + 1] = g8; f[k.Led * 3 + 2] = b8;
        }
    }
    public static void Apply(byte[] rgb, Mad60QLed[] map, bool on, byte[] f, bool low = false)
    {
        // At most 8 neighbours per LED are blended, and any further ones are ignored.
        Span<(double w, int src)> tmp = stackalloc (double, int)[8];
        foreach (var k in map)
        {
            if ((k.Led + 1) * 3 > f.Length) continue;
            byte or = 0, og = 0, ob = 0;
            if ((k.Own + 1) * 3 <= rgb.Length) { or = rgb[k.Own * 3]; og = rgb[k.Own * 3 + 1]; ob = rgb[k.Own * 3 + 2]; }
            // Near-black is cleared before the luminance test so that faint noise can't pass Dark.
            if (or <= NearBlack.Limit && og <= NearBlack.Limit && ob <= NearBlack.Limit) { or = 0; og = 0; ob = 0; }
            double lo = Lum(or, og, ob);
            double r = or, g = og, b = ob;
            // Only a lit key borrows neighbour colour, so dark keys stay dark.
            if (on && lo >= Dark)
            {
                int n = 0;
                double tw = 0;
                foreach (var (src, w0) in k.Nbrs)
                {
                    if ((src + 1) * 3 > rgb.Length || n == tmp.Length) continue;
                    double ln = Lum(rgb[src * 3], rgb[src * 3 + 1], rgb[src * 3 + 2]);
                    if (ln < Dark) continue;
                    // The neighbour weight is scaled by the min/max luminance ratio. For example,
                    // with lo 100, ln 200 and w0 0.5, the weight becomes 0.25.
                    double w = w0 * Math.Min(lo, ln) / Math.Max(lo, ln);
                    if (w <= 0) continue;
                    tmp[n++] = (w, src); tw += w;
                }
                if (tw > 0)
                {
                    double wScale = k.OwnW * 0.25 / OwnMin;
                    // Neighbour weight is capped at OwnW/3, which keeps the own colour at 75% or
                    // more. For example, with OwnW 0.6 the cap is 0.2, and tw 0.5 gives k2 0.4.
                    double k2 = tw > wScale ? wScale / tw : 1;
                    double ow = k.OwnW + tw * k2;
                    r = r * k.OwnW; g = g * k.OwnW; b = b * k.OwnW;
                    for (int i = 0; i < n; i++)
                    {
                        var (w, src) = tmp[i];
                        r += rgb[src * 3] * w * k2; g += rgb[src * 3 + 1] * w * k2; b += rgb[src * 3 + 2] * w * k2;
                    }
                    r /= ow; g /= ow; b /= ow;
                }
            }
            byte r8 = (byte)Math.Min(255, Math.Round(r, MidpointRounding.AwayFromZero));
            byte g8 = (byte)Math.Min(255, Math.Round(g, MidpointRounding.AwayFromZero));
            byte b8 = (byte)Math.Min(255, Math.Round(b, MidpointRounding.AwayFromZero));
            if (low)
            {
                r8 = Mad60QLow.Table[r8]; g8 = Mad60QLow.Table[g8]; b8 = Mad60QLow.Table[b8];
                // The curve can pull values down to 4 or below, so near-black is cleared again.
                if (r8 <= NearBlack.Limit && g8 <= NearBlack.Limit && b8 <= NearBlack.Limit) r8 = g8 = b8 = 0;
            }
            f[k.Led * 3] = r8; f[k.Led * 3 + 1] = g8; f[k.Led * 3 + 2] = b8;
        }
    }
}
