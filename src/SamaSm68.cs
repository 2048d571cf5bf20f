/*
 * Registers a board whose interface Find accepts only if the upper-cased product name contains
 * "ZXW"; a missing name counts as empty and a failing query rejects that interface. Presence needs
 * HidFind.Present and a matching interface, and the link is built with AlwaysFull set.
 */
namespace DeviceBattery;

/// <summary>
/// 先马 SM68(5566:0008):ZXW 白牌系,产品名里带 ZXW 的接口才认,每次整表重发。
/// </summary>
internal static class SamaSm68 {
    public const int Vid = 0x5566, Pid = 0x0008;
    public const string Tag = "sama-sm68";
    public static HidSharp.HidDevice? Find()
        => HidFind.Find(Vid, Pid, 0x10000u, 65, null, d => {
            try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("ZXW"); } catch { return false; }
        });
    public static bool Present() {
        try { return HidFind.Present(Vid, Pid) && Find() != null; } catch { return false; }
    }
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Unmapped) Map
        = UnitMap.Load("sama_sm68_map.json");
    public static readonly Board Board = new() {
        Id = "sama-sm68", Title = "先马 SM68 · 测试", P = $"lights.{Tag}.", DeviceTag = "VID_5566&PID_0008",
        Keys = Map.Keys, Leds = 128,
        MakeLink = () => new FlAlphaLink(Tag, Map.Keys, Find) { AlwaysFull = true },
        Present = Present,
    };
}
