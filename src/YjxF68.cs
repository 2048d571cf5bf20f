/*
 * Registers a board found by a single HidFind.Find call with 0xFF000001u and 65, with no
 * product-name filter. Presence needs that lookup to succeed as well, and the link is created with
 * AlwaysFull set.
 */
namespace DeviceBattery;

/// <summary>
/// 白牌 YJX 68 键(ID 5566:000A):腹灵协议单元,每次整表重发。
/// </summary>
internal static class YjxF68 {
    public const int Vid = 0x5566, Pid = 0x000A;
    public const string Tag = "yjx-f68";
    public static HidSharp.HidDevice? Find() => HidFind.Find(Vid, Pid, 0xFF000001u, 65);
    public static bool Present() {
        try { return HidFind.Present(Vid, Pid) && Find() != null; } catch { return false; }
    }
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Unmapped) Map
        = UnitMap.Load("yjx_f68_map.json");
    public static readonly Board Board = new() {
        Id = "yjx-f68", Title = "白牌 YJX 68 键 · 测试(先校准)", P = $"lights.{Tag}.", DeviceTag = "VID_5566&PID_000A",
        Keys = Map.Keys, Leds = 128,
        MakeLink = () => new FlAlphaLink(Tag, Map.Keys, Find) { AlwaysFull = true },
        Present = Present,
    };
}
