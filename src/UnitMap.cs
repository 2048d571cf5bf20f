/*
 * Reads a JSON key-map resource in two independent ways, each opening and parsing it afresh. Load
 * maps the keys from grid units onto the bounding box of KeyMap.K99's rectangles and also returns
 * the LED count and extra slot pairs. Strip turns the optional strip section into a per-LED
 * horizontal position from 0 to 1.
 */
using System.Drawing;
using System.Text.Json.Nodes;

namespace DeviceBattery;

/// <summary>键位图资源(*_map.json)读成 KeySlot 表。</summary>
internal static class UnitMap
{
    /// <summary>键位图资源 → (键位表, 灯数, extra 里的槽位对)。</summary>
    public static (KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra) Load(string resource)
    {
        using var s = KeyMap.Resource(resource);
        // Aggregate below throws on an empty sequence, so an empty K99 returns the empty result.
        if (s == null || KeyMap.K99.Length == 0) return (Array.Empty<KeySlot>(), 0, Array.Empty<(int, int)>());
        var root = JsonNode.Parse(s)!;
        // slot and name are required. A missing code defaults to 0, x/y to 0 and w/h to 1.
        var raw = root["keys"]!.AsArray().Select(n =>
            (slot: n["slot"]!.GetValue<int>(), name: n["name"]!.GetValue<string>(),
             code: n["code"]?.GetValue<int>() ?? 0,
             x: n["x"]?.GetValue<double>() ?? 0, y: n["y"]?.GetValue<double>() ?? 0,
             w: n["w"]?.GetValue<double>() ?? 1, h: n["h"]?.GetValue<double>() ?? 1)).ToArray();
        var db = KeyMap.K99.Select(k => k.Rect).Aggregate(RectangleF.Union);  // 99 键的包围盒 = 画布
        double W = raw.Max(k => k.x + k.w), H = raw.Max(k => k.y + k.h);       // 单位
        // Example: a layout 20 units wide on a 1000-wide box gives sx = 50.
        double sx = db.Width / W, sy = db.Height / H;                          // 放进 99 键的坐标系
        const double gap = 0.08;                                               // 抠掉一点缝
        // Each key shrinks by gap and stays centred. x=2, w=1 gives left db.X + 2.04·sx and width
        // 0.92·sx.
        var keys = raw.Select(k => new KeySlot(k.slot, k.name, k.code,
            new RectangleF((float)(db.X + (k.x + gap / 2) * sx), (float)(db.Y + (k.y + gap / 2) * sy),
                           (float)((k.w - gap) * sx), (float)((k.h - gap) * sy)))).ToArray();
        var extras = root["extra"]?.AsArray()
            .Select(e => (e![0]!.GetValue<int>(), e[1]!.GetValue<int>())).ToArray() ?? Array.Empty<(int, int)>();
        return (keys, root["leds"]?.GetValue<int>() ?? 0, extras);
    }

    /// <summary>底灯条:起始槽位和每颗灯归一到 0-1 的 X。没有 strip 段就返回 (0, null)。</summary>
    public static (int Start, double[] X) Strip(string resource)
    {
        // Any missing field or bad JSON yields (0, null) instead of throwing.
        try
        {
            using var s = KeyMap.Resource(resource); if (s == null) return (0, null);
            var strip = JsonNode.Parse(s)?["strip"]; if (strip == null) return (0, null);
            int start = strip["start"]!.GetValue<int>(), count = strip["count"]!.GetValue<int>();
            var groups = strip["groups"]!.AsArray().Select(g => g!.AsArray().Select(v => v!.GetValue<int>()).ToArray()).ToArray();
            var x = strip["x"]!.AsArray().Select(v => v!.GetValue<double>()).ToArray();
            if (count <= 0 || groups.Length != x.Length || x.Length == 0) return (0, null);
            // d is at least 1, so equal x values give 0 rather than dividing by zero. For x =
            // [10,30,50], positions become 0, 0.5 and 1.
            double min = x.Min(), d = Math.Max(1, x.Max() - min);
            var lum = new double[count];
            // Elements 1 and 2 of a group are an inclusive slot range. Slots outside
            // start..start+count−1 are skipped, and unfilled LEDs stay 0.
            for (int i = 0; i < groups.Length; i++) if (groups[i].Length >= 3)
                for (int r = groups[i][1]; r <= groups[i][2]; r++)
                    if (r - start >= 0 && r - start < count) lum[r - start] = (x[i] - min) / d;
            return (start, lum);
        }
        catch { return (0, null); }
    }
}
