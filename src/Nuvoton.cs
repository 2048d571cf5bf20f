using System.IO;
using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

// 新唐方案:已知型号与全尺寸键盘键位。
internal static class Nuvoton
{
    /// <summary>
    /// Boards() probes each of these vid:pid pairs in this order.
    /// </summary>
    public static readonly (int vid, int pid)[] Ids = { (0x0416, 0xC345), (0x0416, 0xB23C), (0x0416, 0x7372), (0x05AC, 0x024F), (0x1FC9, 0xE8C7), (0x2E88, 0xB30A), (0x0C45, 0x7043), (0x0C45, 0xB12B) };

    // 型号 id → (官方名, 键位布局)
    static readonly Dictionary<string, (string name, string layout)> Models = new();
    /// <summary>
    /// Each entry is (name, slot, x, y, size), with x and y in grid units and size 0 when the JSON
    /// omits it.
    /// </summary>
    static readonly Dictionary<string, List<(string name, int slot, double x, double y, int size)>> Layouts = new();
    /// <summary>
    /// Extra LED slots for a layout, taken from its optional "bank1" array.
    /// </summary>
    static readonly Dictionary<string, int[]> SecondBank = new();
    /// <summary>
    /// Keys that span several slots. Extras() folds the unused slots of each group into the slot
    /// the layout actually gives that key.
    /// </summary>
    static readonly (string name, int[] slots)[] ExtraGroups = {
        ("Backspace", new[] { 35, 36 }), ("\\", new[] { 57, 58 }), ("CapsLock", new[] { 66, 67 }),
        ("Enter", new[] { 79, 80 }), ("Left Shift", new[] { 88, 89 }),
        ("Right Shift", new[] { 100, 101, 102 }), ("Space", Enumerable.Range(113, 7).ToArray()),
    };

    static Nuvoton()
    {
        // A missing resource or bad JSON is swallowed and leaves the tables empty or half filled.
        // Other() then falls back to the "Full" layout with no name.
        try
        {
            using var s = KeyMap.Resource("nuvoton_models.json");
            if (s is null) return;
            var doc = JsonNode.Parse(s)!;
            foreach (var (id, m) in doc["models"]!.AsObject())
                Models[id] = (m!["name"]!.GetValue<string>(), m["layout"]!.GetValue<string>());
            foreach (var (lay, j) in doc["layouts"]!.AsObject())
            {
                if (j!["bank1"] is JsonArray b) SecondBank[lay] = b.Select(n => n!.GetValue<int>()).ToArray();
                Layouts[lay] = j["keys"]!.AsArray().Select(k =>
                {
                    var a = k!.AsArray();
                    return (name: a[0]!.GetValue<string>(), slot: a[1]!.GetValue<int>(),
                            x: a[2]!.GetValue<double>(), y: a[3]!.GetValue<double>(),
                            size: a.Count > 4 ? a[4]!.GetValue<int>() : 0);
                }).ToList();
            }
        }
        catch { }
    }

    public sealed record Model(string Id, string? Name, string Layout);

    // 型号串按逗号分的第 5 段
    public static string? ModelId(HidDevice d)
    {
        var model = FLModel.Of(d); if (model is null) return null;
        var parts = model.Split(',');
        // Takes the fifth comma field, trimmed. "a,b,c,d, K210RGB " gives "K210RGB". Fewer fields
        // or a blank field gives null.
        return parts.Length > 4 && parts[4].Trim().Length > 0 ? parts[4].Trim() : null;
    }

    public static bool IsFeiling(string id) => id.Contains("K217") || id.Contains("K220");

    public static Model? Other(int vid, int pid)
    {
        try
        {
            var d = CMK87.Find(vid, pid); if (d is null) return null;
            // These ids are never claimed by this driver.
            var id = ModelId(d); if (id is null || id == "TL12028-Controller" || IsFeiling(id)) return null;
            // 1FC9:E8C7 is always CMK99, whatever the model table says.
            if (vid == 0x1FC9 && pid == 0xE8C7) return new Model(id, "腹灵 CMK99", "CMK99");
            // On these three vid:pid pairs only "K210RGB" is accepted.
            if (((vid == 0x0C45 && (pid == 0x7043 || pid == 0xB12B)) || (vid == 0x2E88 && pid == 0xB30A)) && id != "K210RGB") return null;
            // Ids missing from the table still get a board, with no name and the "Full" layout.
            return Models.TryGetValue(id, out var m) ? new Model(id, m.name, m.layout) : new Model(id, null, "Full");
        }
        catch { return null; }
    }

    /// <summary>
    /// Without a name the id shows with "RGB" removed, so "K210RGB" shows as "K210".
    /// </summary>
    public static string Title(Model m) => m.Name is null
        ? "新唐方案键盘（型号 " + m.Id.Replace("RGB", "") + "）"
        : "新唐方案键盘（" + m.Name + "）";

    public static KeySlot[] Keys(string layout)
    {
        // An unknown layout falls back to "Full". If "Full" is missing too, the board has no keys.
        if (!Layouts.TryGetValue(layout, out var layoutKeys) && !Layouts.TryGetValue("Full", out layoutKeys)) return Array.Empty<KeySlot>();
        if (layoutKeys.Count == 0 || KeyMap.K99.Length == 0) return Array.Empty<KeySlot>();
        // The layout grid is scaled onto the K99 bounding box. With max x 21 and a width of 440,
        // cols is 22 and sx is 20. Each key is then 18 wide, inset by 1.
        var bounds = KeyMap.K99.Select(k => k.Rect).Aggregate(RectangleF.Union);
        double cols = layoutKeys.Max(k => k.x) + 1, rows = layoutKeys.Max(k => k.y) + 1;
        double sx = bounds.Width / cols, sy = bounds.Height / rows, gap = 0.1;
        // Only the first key on a duplicate slot is kept.
        var seen = new HashSet<int>();
        return layoutKeys.Where(k => seen.Add(k.slot)).Select(k => new KeySlot(k.slot, k.name, k.size,
            new RectangleF((float)(bounds.X + (k.x + gap / 2) * sx), (float)(bounds.Y + (k.y + gap / 2) * sy),
                           (float)((1 - gap) * sx), (float)((1 - gap) * sy)))).ToArray();
    }

    // 编号 ≥128 的键挪到 0–127 里没用上的编号
    public static Dictionary<int, int> CompactSlots(KeySlot[] keys)
    {
        var used = keys.Select(k => k.Slot).ToHashSet();
        // Numbers of 128 and above get the lowest free slots in ascending order. With 0–126 used,
        // 130 maps to 127 and 131 throws.
        var free = Enumerable.Range(0, 128).Where(s => !used.Contains(s)).GetEnumerator();
        var map = new Dictionary<int, int>();
        foreach (var n in used.Where(n => n >= 128).OrderBy(n => n))
        {
            if (!free.MoveNext()) throw new InvalidDataException("Nuvoton layout exceeds engine capacity");
            map.Add(n, free.Current);
        }
        return map;
    }

    // 返回 (被合并的编号, 真正收它的编号)
    public static (int drop, int keep)[] Extras(KeySlot[] keys)
    {
        var used = keys.Select(k => k.Slot).ToHashSet();
        var pairs = new List<(int drop, int keep)>();
        foreach (var (name, slots) in ExtraGroups)
        {
            // A group applies only when the key with that name sits on one of the group's own
            // slots.
            var have = keys.FirstOrDefault(k => k.Name == name);
            if (have is null || !slots.Contains(have.Slot)) continue;
            // Slots that other keys use are never dropped. Backspace on 35 with 36 unused gives
            // (36, 35).
            foreach (var n in slots) if (n != have.Slot && !used.Contains(n)) pairs.Add((n, have.Slot));
        }
        return pairs.ToArray();
    }

    public static IEnumerable<Board> Boards()
    {
        foreach (var (vid, pid) in Ids) if (Other(vid, pid) is { } m)
        {
            var id = $"nuvoton-{pid:x4}";
            var keys = Keys(m.Layout);
            // Extras are worked out on the original slot numbers, before the remap below.
            var extras = m.Layout == "CMK99" ? Array.Empty<(int, int)>() : Extras(keys);
            var bank = SecondBank.GetValueOrDefault(m.Layout, Array.Empty<int>());
            var remap = CompactSlots(keys);
            keys = keys.Select(k => remap.TryGetValue(k.Slot, out var n) ? k with { Slot = n } : k).ToArray();
            Log($"{vid:X4}:{pid:X4} 型号 {m.Id} → {m.Name ?? "表里没有,用全尺寸通用键位"} / 配列 {m.Layout}");
            // Present re-probes and compares the model id, so another model on the same vid:pid
            // counts as absent.
            yield return new Board { Id = id, Title = Title(m), P = "lights.nuvoton.",
                DeviceTag = $"VID_{vid:X4}&PID_{pid:X4}",
                Keys = keys, Leds = 132 + bank.Length,
                MakeLink = () => new Cmk87Link(vid, pid, extras, bank, m.Id, remap, 0), Present = () => Other(vid, pid)?.Id == m.Id };
        }
    }
    static void Log(string s)
    {
        // Logging failures are ignored so they never stop detection.
        try { var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [新唐] {s}\n"); } catch { }
    }
}
