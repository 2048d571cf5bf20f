/*
 * Lists seven keyboard variants as records with IDs, a display title and a map file, and several
 * variants share one map. Find looks up the HID device for a variant and returns null on any
 * exception. MakeBoard loads that variant's map and builds a Board whose link factory and presence
 * check close over the same record.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 腹灵 FLY75 系列：
///   39C6:51DA  FLY75 TM   fly75a_map.json
///   39C6:51DE  FLY75      fly75a_map.json
///   39C6:51D7  BK75       fly75a_map.json
///   5590:1677  FLY75      fly75b_map.json
///   457B:1645  FLY75 V2   fly75b_map.json
///   457B:166A  BK75C      fly75b_map.json
///   457B:1762  FLY75 V2   fly75c_map.json
/// </summary>
internal static class Fly75
{
    public sealed record Model(int Vid, int Pid, string Id, string Title, string Map);
    public static readonly Model[] Models =
    {
        new(0x39C6, 0x51DA, "fly75tm",   "FLY75 TM", "fly75a_map.json"),
        new(0x39C6, 0x51DE, "fly75",     "FLY75", "fly75a_map.json"),
        new(0x39C6, 0x51D7, "bk75",      "BK75", "fly75a_map.json"),
        new(0x5590, 0x1677, "fly75b",    "FLY75", "fly75b_map.json"),
        new(0x457B, 0x1645, "fly75v2",   "FLY75 V2", "fly75b_map.json"),
        new(0x457B, 0x166A, "bk75c",     "BK75C", "fly75b_map.json"),
        new(0x457B, 0x1762, "fly75v2b",  "FLY75 V2", "fly75c_map.json"),
    };
    public const int Cols = 17;

    public static HidDevice? Find(Model m)
    {
        try { return HidFind.Find(m.Vid, m.Pid, 0xFF000001, null, null, null); } catch { return null; }
    }

    public static Board MakeBoard(Model m)
    {
        // The map file is read on every MakeBoard call, and the board takes its LED count from the
        // map.
        var (keys, leds, xy) = UnitMap.Load(m.Map);
        // DeviceTag prints the IDs as four uppercase hex digits, so 0x39C6 and 0x51DA give
        // "VID_39C6&PID_51DA".
        return new Board
        {
            Id = m.Id, Title = m.Title, P = "lights." + m.Id + ".",
            DeviceTag = $"VID_{m.Vid:X4}&PID_{m.Pid:X4}",
            Keys = keys, Leds = leds,
            MakeLink = () => new Fly75Link(m, keys, xy),
            Present = () => Find(m) != null,
        };
    }
}
