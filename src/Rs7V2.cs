/*
 * Defines the RS7 V2 lighting model, covering 21 product ids under Edge63's vendor id and usage.
 * It uses the default command, with no row lengths, boost or firmware floor.
 */
using HidSharp;

namespace DeviceBattery;

// ATK RS7 V2 系:15 列,90 格灯
internal static class Rs7V2
{
    public const int Leds = 90, Cols = 15;
    public static readonly int[] Pids = {
        0x1174, 0x11AD, 0x11AF, 0x11DF, 0x11DA, 0x11BA, 0x11A8, 0x1220,
        0x1339, 0x1257, 0x1336, 0x1258, 0x1318, 0x1221, 0x122B, 0x1295,
        0x1335, 0x1197, 0x1198, 0x11AE, 0x11B0
    };

    public static readonly (KeySlot[] Map, int Ignore, (int, int)[] Extra) Map = UnitMap.Load("rs7v2_map.json");

    public static readonly AtkModel Model = new("rs7v2", Cols, Leds, Find, Map.Extra);
    public static HidDevice Find()
    {
        foreach (var pid in Pids)
        {
            // Lookups go in listed order, so an earlier pid is preferred when several are
            // attached.
            var d = HidFind.Find(Edge63.Vid, pid, Edge63.Usage);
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
