/*
 * Identifies keyboards by reading a comma-separated data string from each listed VID/PID and
 * taking its fifth field as the model id. That id is looked up in model and layout tables that the
 * static constructor loads once from an embedded JSON resource. Boards turns each detected device
 * into a Board: key rectangles scaled into KeyMap.K99's overall bounds, plus extra LED slots that
 * wide keys carry along with their main slot. An unknown model falls back to the "Full" layout,
 * and failures during detection, loading or logging are swallowed rather than thrown.
 */
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

/// <summary>新唐方案键盘。按设备数据区第 5 段认型号,在 nuvoton_models.json 里查键名和配列。</summary>
static class Nuvoton
{
    /// <summary>
    /// Probed in this order by Boards, and each pair yields at most one board.
    /// </summary>
    public static readonly (int vid, int pid)[] Ids =
        { (0x0416, 0xC345), (0x0416, 0xB23C), (0x0416, 0x7372), (0x05AC, 0x024F) };

    /// <summary>
    /// Name is null when the id is not in the models table, and Layout is then "Full".
    /// </summary>
    public sealed record Model(string Id, string? Name, string Layout);

    /// <summary>
    /// Filled only by the static constructor and keyed by the model id read from the device.
    /// </summary>
    static readonly Dictionary<string, (string name, string layout)> Models = new();
    /// <summary>
    /// Per layout: key name, LED slot, grid x and y in key units, and key code (0 when the JSON
    /// entry has only four elements).
    /// </summary>
    static readonly Dictionary<string, List<(string name, int slot, double x, double y, int code)>> Layouts = new();

    /// <summary>数据区按逗号分段,第 5 段是型号;没有就返回 null。</summary>
    public static string? ModelId(HidDevice d)
    {
        var f = FLModel.Of(d);
        if (f == null) return null;
        var p = f.Split(',');
        // For example, "a,b,c,d, X1 ,e" gives " X1 ", trimmed to "X1"; fewer than five fields, or
        // a blank fifth field, gives null.
        return p.Length > 4 && p[4].Trim().Length > 0 ? p[4].Trim() : null;
    }

    /// <summary>Feiling 家族(型号 K217/K220):新唐方案但键位编码不一样,不归这里。</summary>
    public static bool IsFeiling(string id) => id.Contains("K217") || id.Contains("K220");

    /// <summary>
    /// Returns null when no device is found, it has no model id, IsFeiling matches the id, or
    /// anything throws.
    /// </summary>
    public static Model? Other(int vid, int pid)
    {
        try
        {
            var d = CMK87.Find(vid, pid);
            var id = d != null ? ModelId(d) : null;
            if (id == null || IsFeiling(id)) return null;
            // An id missing from the table still counts as a keyboard, so detection does not
            // depend on the table being complete.
            return Models.TryGetValue(id, out var n)
                ? new Model(id, n.name, n.layout)
                : new Model(id, null, "Full");               // 没命中就用全尺寸通用配列
        }
        catch { return null; }
    }

    /// <summary>
    /// The substring "RGB" is removed from the id only when no table name exists.
    /// </summary>
    public static string Title(Model m) =>
          m.Name != null ? "新唐方案键盘（" + m.Name + "）"
        : "新唐方案键盘（型号 " + m.Id.Replace("RGB", "") + "）";

    /// <summary>
    /// Runs once before first use. A missing resource leaves both tables empty, and a malformed
    /// entry stops loading while keeping the entries already added.
    /// </summary>
    static Nuvoton()
    {
        try
        {
            using var st = KeyMap.Resource("nuvoton_models.json");
            if (st == null) return;
            var root = JsonNode.Parse(st)!;
            foreach (var (k, v) in root["models"]!.AsObject())
                Models[k] = (v!["name"]!.GetValue<string>(), v["layout"]!.GetValue<string>());
            foreach (var (id, v) in root["layouts"]!.AsObject())
                Layouts[id] = v!["keys"]!.AsArray()
                    .Select(k => (k![0]!.GetValue<string>(), k[1]!.GetValue<int>(),
                        k[2]!.GetValue<double>(), k[3]!.GetValue<double>(),
                        k.AsArray().Count > 4 ? k[4]!.GetValue<int>() : 0)).ToList();
        }
        catch { }
    }

    // 按 K99 的外框缩放,键间留一道缝——只取显示,灯位还是槽序号
    public static KeySlot[] Keys(string layout)
    {
        // && binds tighter than ||, so this returns empty when neither the layout nor "Full"
        // exists, the list is empty, or K99 is empty; an unknown layout name silently uses "Full".
        if (!Layouts.TryGetValue(layout, out var l) && !Layouts.TryGetValue("Full", out l) || l.Count == 0 || KeyMap.K99.Length == 0)
            return Array.Empty<KeySlot>();
        // The union of every K99 rectangle gives the drawing area that this layout is stretched to
        // fill.
        var db = KeyMap.K99.Select(k => k.Rect).Aggregate(RectangleF.Union);
        // The grid spans the largest coordinate plus one key; a largest x of 21 gives a width of
        // 22 units.
        double w = l.Max(k => k.x) + 1, h = l.Max(k => k.y) + 1;
        // Each key gets 0.9 of its cell and is inset by 0.05 on each side. With a width of 880
        // over 22 units, sx is 40, so a key at x 3 starts 122 from the left and is 36 wide.
        double sx = db.Width / w, sy = db.Height / h, gap = 0.10;
        var seen = new HashSet<int>();
        // seen.Add filters out repeated slots, keeping only the first entry for each.
        return l.Where(k => seen.Add(k.slot)).Select(k => new KeySlot(k.slot, k.name, k.code,
            new RectangleF(
                (float)(db.X + (k.x + gap / 2) * sx),
                (float)(db.Y + (k.y + gap / 2) * sy),
                (float)((1 - gap) * sx), (float)((1 - gap) * sy)))).ToArray();
    }

    // 大键占多个槽:主槽以外、配列里没有的槽跟着主槽走。
    static readonly (string name, int[] slots)[] ExtraGroups =
    {
        ("Backspace", new[] { 35, 36 }),
        (@"\",        new[] { 57, 58 }),
        ("CapsLock",  new[] { 66, 67 }),
        ("Enter",     new[] { 79, 80 }),
        ("Left Shift",new[] { 88, 89 }),
        ("Right Shift",new[]{ 100, 101, 102 }),
        ("Space",     Enumerable.Range(113, 7).ToArray()),
    };

    /// <summary>
    /// For every group whose named key is present and sits on one of the group's slots, each other
    /// slot of that group missing from the layout is mapped to that key's slot. For example, Enter
    /// on 79 with 80 absent gives (80, 79), and Enter on 80 gives (79, 80).
    /// </summary>
    public static (int slot, int from)[] Extras(KeySlot[] keys)
    {
        var have = keys.Select(k => k.Slot).ToHashSet();
        var outp = new List<(int, int)>();
        foreach (var (name, slots) in ExtraGroups)
        {
            var primary = keys.FirstOrDefault(k => k.Name == name);
            // Skipped when the key is absent or its slot lies outside the group, so no slot is
            // borrowed from the wrong key.
            if (primary == null || !slots.Contains(primary.Slot)) continue;
            foreach (var s in slots)
                if (s != primary.Slot && !have.Contains(s))
                    outp.Add((s, primary.Slot));
        }
        return outp.ToArray();
    }

    /// <summary>
    /// Lazy iterator, so every enumeration probes the devices again and writes a new log line.
    /// </summary>
    public static IEnumerable<Board> Boards()
    {
        foreach (var (v, p) in Ids)
        {
            var m = Other(v, p);
            if (m == null) continue;
            // These locals are the values captured by the MakeLink and Present closures below.
            int vid = v, pid = p;
            // The Id uses lowercase hex and DeviceTag uses uppercase; PID 0xC345 gives
            // "nuvoton-c345" and "PID_C345".
            var dtag = $"nuvoton-{p:x4}";
            var layoutKeys = Keys(m.Layout);
            // Computed once here and shared by every link that MakeLink creates.
            var extraSlots = Extras(layoutKeys);
            Log($"{v:X4}:{p:X4} 型号 {m.Id} → {m.Name ?? "表里没有,用全尺寸通用键位"} / 配列 {m.Layout}");
            yield return new Board
            {
                Id = dtag, Title = Title(m), P = "lights.nuvoton.",
                DeviceTag = $"VID_{vid:X4}&PID_{pid:X4}",
                Keys = layoutKeys,
                Leds = 132,
                MakeLink = () => new Cmk87Link(vid, pid, extraSlots),
                Present = () => Other(vid, pid) != null,
            };
        }
    }

    /// <summary>
    /// Appends a timestamped line to lights.log under the local application data folder, creating
    /// the folder if needed; any I/O error is ignored.
    /// </summary>
    static void Log(string s)
    {
        try
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [新唐] {s}\n");
        }
        catch { }
    }
}
