namespace DeviceBattery;

/// <summary>Japanese (JIS) physical layout for the legacy keyboards: relabels and reshapes keys and adds the
/// JIS-only keys.</summary>
internal static class G813Jis
{
    /// <summary>Codes that are sent in a message of their own rather than batched with the other keys.</summary>
    public static readonly HashSet<int> Only = new() { 0x87, 0x88, 0x89, 0x8A, 0x8B, 0x32 };

    public static G813.Key[] Apply(G813.Key[] b, bool legacy)
    {
        // Legacy boards use the code as the zone. Others use code minus 3, e.g. 0x89 becomes 0x86.
        byte Zone(int c) => (byte)(legacy ? c : c - 3);

        G813.Key Find(int c) => b.FirstOrDefault(k => k.Code == c);

        var escape = Find(41);
        var tab = Find(43);
        var caps = Find(57);
        var blank = Find(42);  // backspace
        var extraA = Find(229);  // right shift
        var extraB = Find(44);  // space bar
        // If any anchor key is missing, the layout is returned unchanged.
        if (escape is null || tab is null || caps is null || blank is null || extraA is null || extraB is null) return b;

        const double unit = 1;
        const double gap = 0.25;
        // New X positions are in key units measured from Escape's X.
        double x0 = escape.X;

        // Code 49 is re-coded to 0x32 and moved to the Caps row. Code 40 becomes a tall key
        // spanning from the Tab row to the bottom of the Caps row.
        var ks = b.Select(k => k.Code switch
        {
            53 => k with { Name = "半角/全角" },
            46 => k with { Name = "^ ~" },
            42 => k with { X = x0 + 14, W = unit },  // backspace narrows to make room for the ¥ key
            47 => k with { Name = "@ `" },
            48 => k with { Name = "[ {" },
            49 => k with { Name = "] }", Code = 0x32, Zone = Zone(0x32), X = x0 + 12.75, Y = caps.Y, W = unit },
            51 => k with { Name = "; +" },
            52 => k with { Name = ": *" },
            40 => k with { X = x0 + 13.75, Y = tab.Y, W = 1.25, H = caps.Y + caps.H - tab.Y },
            57 => k with { Name = "英数" },
            229 => k with { X = x0 + 13.25, W = 1.75 },
            44 => k with { X = x0 + 4.75, W = 3.25 },
            _ => k,
        }).ToList();

        // The five added keys are one unit square and placed relative to Escape.
        foreach (var (name, code, x, y) in new (string, int, double, double)[]
        {
            ("¥ |", 0x89, 13, blank.Y),
            ("ろ", 0x87, 12 + gap, extraA.Y),
            ("無変換", 0x8B, 3 + 0.75, extraB.Y),
            ("変換", 0x8A, 8, extraB.Y),
            ("かな", 0x88, 9, extraB.Y),
        })
            ks.Add(new G813.Key(name, code, Zone(code), x0 + x, y, unit, unit));
        return ks.ToArray();
    }
}
