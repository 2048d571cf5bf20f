/*
 * Defines three ATK models, RS6 Plus, FUZZY 63 V2 and RS6 V2, each with an id, a display title, an
 * LED grid, a pid list and a key map loaded from json. All three locate their device through
 * HidFind with Edge63's vendor id and usage. The two V2 models use colour command 0x20 with row
 * lengths and the boost table.
 */
using HidSharp;

namespace DeviceBattery;

// ATK RS6 Plus 系:15 列,75 格灯
internal static class AtkRs6Plus
{
    public const string Id = "atk-rs6plus", Title = "ATK RS6 Plus · 测试";
    public const int Leds = 75, Cols = 15;
    /// <summary>
    /// Passed to AtkModel as MinVersion; RS6 V2 sets none, so it gets the record default of 0.
    /// </summary>
    public const int MinVersion = 100;
    public static readonly int[] Pids = { 0x120F };

    /// <summary>
    /// Must stay above Model: static initializers run in textual order, so Model reads Map.Extra
    /// only after the json is loaded.
    /// </summary>
    public static readonly (KeySlot[] Map, int Ignore, (int, int)[] Extra) Map = UnitMap.Load("atk_rs6plus_map.json");

    public static readonly AtkModel Model = new(Id, Cols, Leds, Find, Map.Extra, MinVersion: MinVersion);

    public static HidDevice Find()
    {
        foreach (var pid in Pids)
        {
            var d = HidFind.Find(Edge63.Vid, pid, Edge63.Usage);
            if (d != null) return d;
        }
        return null;
    }

    /// <summary>
    /// Any exception from the HID lookup is reported as not present rather than thrown.
    /// </summary>
    public static bool Present()
    {
        try { return Find() != null; }
        catch { return false; }
    }
}

internal static class AtkFuzzy63V2
{
    public const string Id = "atk-fuzzy63v2", Title = "梵塔 FUZZY 63 V2 · 测试";
    public const int Leds = 150, Cols = 15;
    public const int MinVersion = 100;
    public static readonly int[] Pids = { 0x12A6 };
    public static readonly int[] RowLens = { 14, 14, 14, 14, 13, 13, 14, 14, 15, 15 };

    public static readonly (KeySlot[] Map, int Ignore, (int, int)[] Extra) Map = UnitMap.Load("atk_fuzzy63v2_map.json");

    /// <summary>
    /// Combines the V2 colour command, row lengths and boost with the same firmware floor of 100 as
    /// RS6 Plus.
    /// </summary>
    public static readonly AtkModel Model =
        new(Id, Cols, Leds, Find, Map.Extra, Cmd: 0x20, RowLens: RowLens, Boost: true, MinVersion: MinVersion);
    public static HidDevice Find()
    {
        foreach (var pid in Pids)
        {
            // Single pid, so this returns that device or null.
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

// ATK RS6 V2 系:16 列,160 格灯,各行长度见 RowLens
internal static class AtkRs6V2
{
    public const string Id = "atk-rs6v2", Title = "ATK RS6 V2 · 测试";
    public const int Leds = 160, Cols = 16;
    public static readonly int[] Pids = { 0x1330 };
    public static readonly int[] RowLens = { 15, 15, 15, 15, 14, 14, 14, 14, 16, 16 };

    public static readonly (KeySlot[] Map, int Ignore, (int, int)[] Extra) Map = UnitMap.Load("atk_rs6v2_map.json");

    /// <summary>
    /// No MinVersion is given, so the default of 0 applies.
    /// </summary>
    public static readonly AtkModel Model = new(Id, Cols, Leds, Find, Map.Extra, Cmd: 0x20, RowLens: RowLens, Boost: true);
    public static HidDevice Find()
    {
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
