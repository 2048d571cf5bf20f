/*
 * Registers one board on the shared protocol. It is found through FlAlpha.Find, counts as present
 * only when HidFind.Present and that lookup both succeed, and gets its link from
 * FlAlphaLink.Hacker.
 */
namespace DeviceBattery;

/// <summary>RK Hacker75 M:灯光包走腹灵协议单元。</summary>
internal static class Hacker75M {
    public const int Vid = 0x19F5, Pid = 0xFC20;
    public static HidSharp.HidDevice? Find() => FlAlpha.Find(Pid, Vid);
    public static bool Present() {
        try { return HidFind.Present(Vid, Pid) && Find() != null; } catch { return false; }
    }
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Unmapped) Map
        = UnitMap.Load("hacker75m_map.json");
    public static readonly Board Board = new() {
        Id = "hacker75m", Title = "Hacker75M", P = "lights.hacker75m.", DeviceTag = $"VID_19F5&PID_{Pid:X4}",
        Keys = Map.Keys, Leds = 128, MakeLink = () => FlAlphaLink.Hacker(), Present = Present,
    };
}
