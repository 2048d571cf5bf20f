/*
 * Describes one keyboard by fixed vendor and product IDs. Find picks a matching HID device whose
 * product name, with spaces removed, contains AGX60 in any letter case. Board combines the key
 * map, loaded once, with factories for the link and the presence check.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>腹灵 AGX60（VID 65261 PID 24292）。</summary>
internal static class Agx60
{
    public const int Vid = 65261, Pid = 24292;

    public static HidDevice? Find() =>
        HidFind.Find(Vid, Pid, 0x10000, 65, 0, d => (d.GetProductName() ?? "").Replace(" ", "").Contains("AGX60", StringComparison.OrdinalIgnoreCase));

    public static bool Present()
    {
        // Any exception thrown while searching counts as absent, so callers polling presence never
        // see a throw.
        try { return Find() != null; } catch { return false; }
    }

    public static readonly (KeySlot[] Keys, int Leds, (int x, int y)[] XY) Map = UnitMap.Load("agx60_map.json");

    /// <summary>
    /// MakeLink builds a fresh link on each call and hands it Find, so the link can find the device
    /// again on its own.
    /// </summary>
    public static readonly Board Board = new()
    {
        Id = "agx60", Title = "CNCLVTT AGX60", P = "lights.agx60.", DeviceTag = "VID_FEED&PID_5EE4",
        Keys = Map.Keys, Leds = 128,
        MakeLink = () => new FlAlphaLink("agx60", Map.Keys, Find),
        Present = Present,
    };
}
