#nullable disable
using System.Text.Json;

namespace DeviceBattery;

static class MultiLEDPreview
{
    public sealed record Cell(int slot, double x, double y, double w, double h);
    static readonly Dictionary<string, JsonElement> tables = new();

    public static string Resource(string id) => id switch
    {
        "mad60q" => "mad60q_map.json",
        "mad68v2-3257" => "titan68dual_map.json",
        "mad68v2-3265" or "mad68v2-32ed" => "mad68v2dual_map.json",
        _ when id.StartsWith("mad75dual") => "mad75dual_map.json",
        "ex60" => "ex60_map.json",
        "meetkb-locus61pro" => "meetkb_locus61pro_map.json",
        "imk60" => "imk60_map.json",
        "titan75turbo-dual" => "titan75turbodual_map.json",
        _ when id.StartsWith("gts68") => "gts68_map.json",
        _ when id.StartsWith("fuzzy60v2") => "fuzzy60v2_map.json",
        _ when id.StartsWith("atk-fuzzy63v2") => "atk_fuzzy63v2_map.json",
        _ when id.StartsWith("atk-rs6v2") => "atk_rs6v2_map.json",
        _ => null
    };

    static JsonElement Table(string id)
    {
        var resource = Resource(id);
        if (resource is null) return default;
        lock (tables)
        {
            if (tables.TryGetValue(resource, out var t)) return t;
            using var s = typeof(Board).Assembly.GetManifestResourceStream(resource);
            if (s is null) return default;
            using var doc = JsonDocument.Parse(s);
            return tables[resource] = doc.RootElement.Clone();
        }
    }
    static int[] Ints(JsonElement t, string key) => t.ValueKind == JsonValueKind.Object && t.TryGetProperty(key, out var a) ? [.. a.EnumerateArray().Select(v => v.GetInt32())] : [];
    static int[][] Extras(JsonElement t) => t.ValueKind == JsonValueKind.Object && t.TryGetProperty("extra", out var a) ? [.. a.EnumerateArray().Select(v => v.EnumerateArray().Select(n => n.GetInt32()).ToArray())] : [];
    static bool Dual(string id) => id is "ex60" or "meetkb-locus61pro" || id.StartsWith("gts68") || id.StartsWith("fuzzy60v2") || id.StartsWith("atk-fuzzy63v2") || id.StartsWith("atk-rs6v2");
    /// <summary>
    /// Other ids alternate bands of 14, 16 or 15 slots, and odd bands are alt; for fuzzy60v2, slot
    /// 20 is in band 1, so it is alt.
    /// </summary>
    static bool IsAlt(string id, int slot) => id is "ex60" or "meetkb-locus61pro" ? slot >= 65 : id.StartsWith("gts68") ? slot >= 72 : (slot / (id.StartsWith("fuzzy60v2") ? 14 : id.StartsWith("atk-rs6v2") ? 16 : 15)) % 2 == 1;

    static readonly Dictionary<string, Cell[]> cellCache = new();
    public static Cell[] Cells(string id, KeySlot key)
    {
        // The key code is part of the cache key because the ex60 space LEDs depend on code 44, not
        // only on the slot.
        var k = $"{id}:{key.Slot}:{key.Code}";
        lock (cellCache) return cellCache.TryGetValue(k, out var c) ? c : cellCache[k] = MakeCells(id, key);
    }
    public static bool IsDual(string id) => Dual(id) || Ints(Table(id), "entries").Length > 0;
    static Cell[] MakeCells(string id, KeySlot key)
    {
        var table = Table(id);
        var entries = Ints(table, "entries");
        if (entries.Length > 0)
        {
            bool[] lower = Mad60Q.LoadLower(Resource(id));
            return [.. Enumerable.Range(0, 2).SelectMany(row =>
            {
                // Row 0 is upper and row 1 is lower. An entry past the end of lower counts as
                // upper.
                int[] ns = [.. Enumerable.Range(0, entries.Length).Where(n => entries[n] == key.Slot && (n < lower.Length && lower[n] ? 1 : 0) == row)];
                return ns.Select((n, i) => new Cell(256 + n, i / (double)ns.Length, row * .5, 1.0 / ns.Length, .5));
            })];
        }
        var space = SpaceSegments.For(id);
        int[] alts = space is not null && key.Slot == space.Primary ? space.Slots : id == "ex60" && key.Code == 44 ? Ex60.SpaceLeds : [];
        int[] main = alts.Length > 1 ? space?.WireSlots ?? alts : [key.Slot];
        int[] m = Ints(table, "wire");
        if (id.StartsWith("atk-fuzzy63v2")) m = [.. table.GetProperty("keys").EnumerateArray().Select(k => k.GetProperty("slot").GetInt32()).OrderBy(n => n)];
        // Indices past the wire map pass through unchanged.
        main = [.. main.Select(n => n < m.Length ? m[n] : n)];
        int[][] extra = Extras(table);
        if (Dual(id))
        {
            int[]? sp = key.Code == 44 && space is not null ? space.Pairs.Select(e => e.Item1).ToArray() : null;
            int[] second = sp is { Length: > 0 } ? sp : [.. main.Select(n => extra.FirstOrDefault(e => e[1] == n && IsAlt(id, e[0]))).Where(e => e is not null).Select(e => e[0])];
            // gts68 draws the alt row above the main row.
            return [.. (id.StartsWith("gts68") ? new[] { second, main } : new[] { main, second }).SelectMany((lamps, row) => lamps.Select((n, i) => new Cell(n, i / (double)lamps.Length, row * .5, 1.0 / lamps.Length, .5)))];
        }
        if (id == "imk60")
        {
            int[] all = [.. main.Concat(extra.Where(e => e[1] == key.Slot && e[0] >= 65).Select(e => e[0]))];
            if (all.Length > main.Length)
            {
                int[][] points = [.. table.GetProperty("points").EnumerateArray().Select(p => p.EnumerateArray().Select(n => n.GetInt32()).ToArray())];
                var rows = new List<List<int>>();
                foreach (int n in all.OrderBy(n => points[n][1]))
                {
                    // LEDs whose y values are within 4 of a row's first LED share that row.
                    var r = rows.FirstOrDefault(r => Math.Abs(points[r[0]][1] - points[n][1]) < 4);
                    if (r is not null) r.Add(n);
                    else rows.Add([n]);
                }
                return [.. rows.SelectMany((ns, row) => ns.OrderBy(n => points[n][0]).Select((n, i) => new Cell(n, i / (double)ns.Count, row / (double)rows.Count, 1.0 / ns.Count, 1.0 / rows.Count)))];
            }
        }
        // A key with a single LED returns no cells, so it is not split.
        return main.Length > 1 ? [.. main.Select((n, i) => new Cell(n, i / (double)main.Length, 0, 1.0 / main.Length, 1))] : [];
    }
    public static byte[] Frame(string id, byte[] main, byte[]? alt, byte[]? physical = null, int[]? order = null)
    {
        if (physical is not null)
        {
            if (order is null) return physical;
            // Each entry in order picks one 3-byte RGB triple from physical; an index whose triple
            // would run past the end yields three zero bytes, so the output always has
            // order.Length * 3 bytes.
            physical = [.. order.SelectMany(n => n * 3 + 2 >= physical.Length ? new byte[3] : physical.Skip(n * 3).Take(3))];
            // The remapped LEDs start at byte 768, which is slot 256 at 3 bytes per slot; this
            // matches the 256 + n slots given to Cells in MakeCells.
            var combined = new byte[Math.Max(main.Length, 768 + physical.Length)];
            main.CopyTo(combined, 0);
            physical.CopyTo(combined, 768);
            return combined;
        }
        var table = Table(id);
        var entries = Ints(table, "entries");
        if (entries.Length > 0)
        {
            var model = id == "mad60q" ? Fgg2Model.Quattro : id.StartsWith("mad75dual") ? Fgg2Model.Mad75Dual : id == "mad68v2-3257" ? Fgg2Model.Mad68V2(12887) : id == "titan75turbo-dual" ? Fgg2Model.Titan75TurboDual : Fgg2Model.Mad68V2(12901);
            var blend = model.Blend.Select((v, i) => Mad60QBlend.Make(i, v)).Where(v => v.HasValue).Select(v => v.Value).ToArray();
            byte[] targets = new byte[entries.Length * 3];
            Mad60QBlend.Apply(main, blend, model.Tuned && Mad60Q.BlendOn, targets, model.Tuned && !Mad60Q.Linear);
            // The alt colours are blended only into LEDs that the model marks as lower-row, after
            // main has been applied.
            if (alt is not null) Mad60QBlend.Apply(alt, blend.Where(v => v.Led < model.Lower.Length && model.Lower[v.Led]).ToArray(), model.Tuned && Mad60Q.BlendOn, targets, model.Tuned && !Mad60Q.Linear);
            // Identity order over every entry, so the result is main followed by targets at byte
            // 768.
            return Frame(id, main, alt, targets, Enumerable.Range(0, entries.Length).ToArray());
        }
        var extras = Extras(table);
        if (extras.Length == 0) return main;
        // Sized to hold the highest extra LED; a largest e[0] of 70 gives 71 * 3 = 213 bytes, or
        // main's length if that is longer.
        var frame = new byte[Math.Max(main.Length, (extras.Max(e => e[0]) + 1) * 3)];
        main.CopyTo(frame, 0);
        int[] wireBackup = Ints(table, "wire");
        if (id.StartsWith("atk-fuzzy63v2")) wireBackup = [.. table.GetProperty("keys").EnumerateArray().Select(k => k.GetProperty("slot").GetInt32()).OrderBy(n => n)];
        if (wireBackup.Length > 0)
        {
            // With a wire map, main is logical order, so the frame is cleared and each logical key
            // n is copied to physical slot wireBackup[n].
            Array.Clear(frame);
            for (int n = 0; n < wireBackup.Length && n * 3 + 2 < main.Length; n++) Array.Copy(main, n * 3, frame, wireBackup[n] * 3, 3);
        }
        foreach (int[] e in extras)
        {
            // Space segment LEDs are skipped here because Fill writes them afterwards.
            if (SpaceSegments.For(id)?.Slots.Contains(e[0]) == true) continue;
            byte[] source = Dual(id) && IsAlt(id, e[0]) ? alt ?? main : main;
            // An extra names a wire slot in e[1], so the wire map is searched backwards to find
            // the logical index into source; -1 means no match, and that extra is left unset.
            int wire = wireBackup.Length > 0 ? Array.IndexOf(wireBackup, e[1]) : e[1];
            if (wire >= 0 && wire * 3 + 2 < source.Length) Array.Copy(source, wire * 3, frame, e[0] * 3, 3);
        }
        SpaceSegments.For(id)?.Fill(frame, main, alt);
        return frame;
    }
}
