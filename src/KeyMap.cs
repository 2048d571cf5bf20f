/*
 * Builds the key layouts from embedded JSON resources when the class is first used, then uses them
 * to make colour thumbnails and packed colour buffers. Each buffer holds three bytes per slot, so
 * a key at slot n reads or writes bytes n*3 to n*3+2.
 */
using System.Drawing.Drawing2D;
using System.Text.Json.Nodes;

namespace DeviceBattery;

internal static class KeyMap
{
    public const int Slots = 128;

    public static readonly SizeF Canvas = new SizeF(655, 240);

    /// <summary>
    /// Static initializers run in the order they are written, so K99 must stay above KeyBox, which
    /// reads it.
    /// </summary>
    public static readonly KeySlot[] K99 = Load();

    public static readonly KeySlot[] Mix87 = LoadMix87();

    /// <summary>
    /// Pairs from the "extra" array of mix87_map.json. The array is empty if the resource or the
    /// key is missing.
    /// </summary>
    public static readonly (int From, int To)[] Mix87Extra = LoadMix87Extra();

    public static readonly RectangleF KeyBox = Box();

    public static Stream? Resource(string name)
        => System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream(name);

    private static KeySlot[] Load()
    {
        using var s = Resource("k99_map.json")!;
        return JsonNode.Parse(s)!.AsArray().Select(n =>
        {
            // The rect holds corners [x0,y0,x1,y1], so [10,20,40,50] becomes a rectangle at
            // (10,20) that is 30 wide and 30 high. A missing "code" gives 0.
            var r = n["rect"]!.AsArray().Select(x => (float)x!.GetValue<int>()).ToArray();
            return new KeySlot(n["slot"]!.GetValue<int>(), n["name"]!.GetValue<string>(),
                n["code"]?.GetValue<int>() ?? 0,
                new RectangleF(r[0], r[1], r[2] - r[0], r[3] - r[1]));
        }).ToArray();
    }

    public static KeySlot[] Mix87For(string boardId)
        => Calibration.Apply(boardId, Mix87);

    private static (int From, int To)[] LoadMix87Extra()
    {
        using var s = Resource("mix87_map.json");
        if (s == null) return Array.Empty<(int, int)>();
        var e = JsonNode.Parse(s)!["extra"];
        return (e == null ? null
            : e.AsArray().Select(e => (e![0]!.GetValue<int>(), e[1]!.GetValue<int>())).ToArray())
            ?? Array.Empty<(int, int)>();
    }

    /// <summary>mix87_map.json — US TKL 87 board, centred horizontally on the
    /// canvas using the template width (no vertical offset).</summary>
    private static KeySlot[] LoadMix87()
    {
        using var s = Resource("mix87_map.json");
        if (s == null) return Array.Empty<KeySlot>();
        var root = JsonNode.Parse(s)!;
        // Worked example: with a template width of 455 on the 655-wide canvas, dx is 100 and every
        // key shifts 100 right.
        float dx = (Canvas.Width - root["template"]![0]!.GetValue<int>()) / 2;
        return root["keys"]!.AsArray().Select(n =>
        {
            var r = n["rect"]!.AsArray().Select(x => (float)x!.GetValue<int>()).ToArray();
            return new KeySlot(n["slot"]!.GetValue<int>(), n["name"]!.GetValue<string>(),
                n["code"]?.GetValue<int>() ?? 0,
                new RectangleF(r[0] + dx, r[1], r[2] - r[0], r[3] - r[1]));
        }).ToArray();
    }

    private static RectangleF Box()
    {
        // The bounding box of the K99 Cx/Cy values. Min throws if K99 is empty.
        double x0 = K99.Min(k => k.Cx), x1 = K99.Max(k => k.Cx);
        double y0 = K99.Min(k => k.Cy), y1 = K99.Max(k => k.Cy);
        return new RectangleF((float)x0, (float)y0, (float)(x1 - x0), (float)(y1 - y0));
    }

    public static Bitmap Thumbnail(byte[] colors, KeySlot[] keys, int w = 110, int h = 40)
    {
        var bmp = new Bitmap(w, h);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var back = new SolidBrush(Color.FromArgb(26, 26, 26)))
            g.FillRectangle(back, 0, 0, w, h);
        // The default 110 px width gives a scale of about 0.168. The 0.4 inset on each side leaves
        // a 0.8 gap between neighbouring keys.
        float sx = w / Canvas.Width, sy = h / Canvas.Height;
        foreach (var k in keys)
        {
            // Keys whose RGB triple lies past the end of colors are skipped rather than read out
            // of bounds.
            if (colors.Length < (k.Slot + 1) * 3) continue;
            using var b = new SolidBrush(Color.FromArgb(
                colors[k.Slot * 3], colors[k.Slot * 3 + 1], colors[k.Slot * 3 + 2]));
            g.FillRectangle(b, k.Rect.X * sx + .4f, k.Rect.Y * sy + .4f,
                k.Rect.Width * sx - .8f, k.Rect.Height * sy - .8f);
        }
        return bmp;
    }

    public static byte[] Pack(KeySlot[] keys, Func<KeySlot, RGB> f)
    {
        KeyFit.Use(keys);
        // Scales 0..1 to bytes and clamps out-of-range values. For example, 0.5 becomes 127
        // because the cast truncates 127.5, and 1.2 becomes 255.
        static byte B(double v) => (byte)Math.Clamp(v * 255, 0, 255);
        var p = new byte[Slots * 3];
        foreach (var k in keys)
        {
            // The unsigned cast rejects negative slots and slots of 128 or more in one compare.
            // Slots with no key stay zero.
            if ((uint)k.Slot >= Slots) continue;
            var c = f(k);
            p[k.Slot * 3] = B(c.R);
            p[k.Slot * 3 + 1] = B(c.G);
            p[k.Slot * 3 + 2] = B(c.B);
        }
        return p;
    }
}
