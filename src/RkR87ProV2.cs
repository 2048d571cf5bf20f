/*
 * Registers one board on the shared protocol. It is found through FlAlpha.Find and is present only
 * when HidFind.Present and that lookup both succeed; its link comes from FlAlphaLink.R87 and its
 * keys from its own JSON map.
 */
namespace DeviceBattery;

/// RK R87 Pro V2:灯光包走腹灵协议单元
internal static class RkR87ProV2 {
    public const int Vid = 0x19F5, Pid = 0xA021;
    public const string Tag = "rk-r87prov2";
    public static HidSharp.HidDevice? Find() => FlAlpha.Find(Pid, Vid);
    public static bool Present() {
        try { return HidFind.Present(Vid, Pid) && Find() != null; } catch { return false; }
    }
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Unmapped) Map
        = UnitMap.Load("rk_r87prov2_map.json");
    public static readonly Board Board = new() {
        Id = Tag, Title = "RK R87 Pro V2 · 测试", P = $"lights.{Tag}.", DeviceTag = $"VID_19F5&PID_{Pid:X4}",
        Keys = Map.Keys, Leds = 128, MakeLink = () => FlAlphaLink.R87(), Present = Present,
    };
}
