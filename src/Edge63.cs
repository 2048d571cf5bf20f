/*
 * Defines the ATK Edge K63 lighting model and finds its HID interface by trying each known product
 * id under one vendor id and usage; the other ATK model classes reuse these two constants.
 */
using HidSharp;

namespace DeviceBattery;

// ATK Edge K63:14 列,70 格灯
internal static class Edge63
{
    public const int Vid = 0x373B, Leds = 70, Cols = 14;
    public const uint Usage = 0xFF60_0061;
    public static readonly int[] Pids =
    {
        0x113B, 0x113C, 0x113D,
        0x1168, 0x1169, 0x116A, 0x12B5, 0x135F
    };

    public static readonly (KeySlot[] Map, int Ignore, (int, int)[] Extra) Map = UnitMap.Load("edge63_map.json");

    public static readonly AtkModel Model = new("edge63", Cols, Leds, Find, Map.Extra);

    public static HidDevice Find()
    {
        // The first pid in array order that yields a device wins.
        foreach (var pid in Pids)
        {
            var d = HidFind.Find(Vid, pid, Usage);
            if (d != null) return d;
        }
        return null;
    }

    public static bool Present()
    {
        try { return Find() != null; }
        catch { return false; }
    }
}
