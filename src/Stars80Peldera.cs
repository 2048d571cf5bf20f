namespace DeviceBattery;

/// <summary>Stars80 V2 · 测试 — the already-built SignalR effect set over plain HID on the raw-HID usage page
/// (33-byte reports), 105 LEDs.</summary>
internal static class Stars80Peldera
{
    public const string Id = "stars80-v2-peldera";
    /// <summary>
    /// Besides VID/PID and usage, the product name and the 33-byte input/output lengths pick the
    /// lighting interface out of the keyboard's interfaces.
    /// </summary>
    public static HidSharp.HidDevice? Find() => HidFind.Find(13357, 58369, 0xFF600061, null, null,
        d => d.GetProductName() == "Stars80" && d.GetMaxInputReportLength() == 33 && d.GetMaxOutputReportLength() == 33);
    public static bool Present()
    {
        // Any enumeration error counts as absent, so the presence check never throws.
        try { return Find() != null; } catch { return false; }
    }
    /// <summary>
    /// Static fields initialise in textual order. Map must stay above Board, or Board would read an
    /// empty Map.
    /// </summary>
    static readonly (KeySlot[] Keys, int Leds, (int Control, int LedNode)[] Links) Map = UnitMap.Load("stars80v2_srgb_map.json");
    /// <summary>
    /// Leds must match the LED count given to SignalRgbLink.
    /// </summary>
    public static readonly Board Board = new()
    {
        Id = Id, Title = "Stars80 V2 · 测试", P = "lights.stars80-v2-peldera.",
        DeviceTag = "VID_342D&PID_E401",
        Keys = Map.Keys, Leds = 105, Present = Present,
        MakeLink = () => new SignalRgbLink(Find, Map.Keys, 105, "stars80-v2-peldera", strict: true, stripStart: 115, stripGroups: 21, follow: Map.Links),
    };
}

/// <summary>MW75 R4 — same HID SignalR protocol family, 98 LEDs over 33-byte raw-HID reports.</summary>
internal static class MW75R4Peldera
{
    public const string Id = "mw75-r4-peldera";
    public static HidSharp.HidDevice? Find() => HidFind.Find(31649, 29953, 0xFF600061, null, null,
        d => d.GetProductName() == "MW75R4 Peldera" && d.GetMaxInputReportLength() == 33 && d.GetMaxOutputReportLength() == 33);
    public static bool Present()
    {
        try { return Find() != null; } catch { return false; }
    }
    static readonly (KeySlot[] Keys, int Leds, (int Control, int LedNode)[] Links) Map = UnitMap.Load("mw75r4_peldera_map.json");
    public static readonly Board Board = new()
    {
        Id = Id, Title = "MW75 R4 · 测试", P = "lights.mw75-r4-peldera.",
        DeviceTag = "VID_7BA1&PID_7501",
        Keys = Map.Keys, Leds = 98, Present = Present,
        MakeLink = () => new SignalRgbLink(Find, Map.Keys, 98, "mw75-r4-peldera", strict: true, stripStart: 115, stripGroups: 21, follow: Map.Links),
    };
}
