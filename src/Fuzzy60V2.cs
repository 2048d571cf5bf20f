/*
 * Defines the FUZZY 60 V2 lighting model, located through Edge63's vendor id and usage. It uses
 * colour command 0x20, per-row lengths and the brightness boost table, and Present turns any
 * lookup exception into false.
 */
using HidSharp;

namespace DeviceBattery;

// ATK FUZZY 60 V2 系:14 列,140 格灯,各行长度见 RowLens,写色命令 0x20,亮度查表提亮
internal static class Fuzzy60V2
{
    public const int Leds = 140, Cols = 14;
    public static readonly int[] Pids = { 0x1267, 0x125D };
    public static readonly int[] RowLens = { 14, 14, 14, 14, 13, 13, 12, 12, 14, 14 };

    public static readonly (KeySlot[] Map, int Ignore, (int, int)[] Extra) Map = UnitMap.Load("fuzzy60v2_map.json");

    public static readonly AtkModel Model = new("fuzzy60v2", Cols, Leds, Find, Map.Extra, Cmd: 0x20, RowLens: RowLens, Boost: true);
    public static HidDevice Find()
    {
        foreach (var pid in Pids)
        {
            // Tries both pids in order and returns the first device found, or null.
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
