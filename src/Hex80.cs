/*
 * Defines the HExon 80 lighting model, found under Edge63's vendor id and usage. It has the
 * default colour command and a firmware floor of 110 passed into AtkModel.
 */
using HidSharp;

namespace DeviceBattery;

// ATK HExon 80:17 列,102 格灯,固件版本下限 MinVersion
internal static class Hex80
{
    public const int Leds = 102, Cols = 17, MinVersion = 110;
    public static readonly int[] Pids = { 0x1176, 0x1177, 0x1250 };

    public static readonly (KeySlot[] Map, int Ignore, (int, int)[] Extra) Map = UnitMap.Load("hex80_map.json");

    public static readonly AtkModel Model = new("hex80", Cols, Leds, Find, Map.Extra, MinVersion: MinVersion);
    public static HidDevice Find()
    {
        // Tries the three pids in order and returns the first device found, or null.
        foreach (var pid in Pids)
        {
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
