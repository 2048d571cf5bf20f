/*
 * Describes one board whose interface is accepted only when its upper-cased product name contains
 * "ZXW". The link receives the tag, the loaded keys and this Find, so it can locate the device
 * itself.
 */
namespace DeviceBattery;

internal static class ReadsonHw108 {
    public const int Vid = 0x258A, Pid = 0x0049;
    public const string Tag = "readson-hw108";
    public static HidSharp.HidDevice? Find()
        => HidFind.Find(Vid, Pid, 0x10000u, 65, null, d => {
            // A null name counts as empty, and a failing name query rejects the interface instead
            // of throwing.
            try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("ZXW"); } catch { return false; }
        });
    public static bool Present() {
        try { return HidFind.Present(Vid, Pid) && Find() != null; } catch { return false; }
    }
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Unmapped) Map
        = UnitMap.Load("hw108_map.json");
    public static readonly Board Board = new() {
        Id = "readson-hw108", Title = "赤暴 HW108", P = $"lights.{Tag}.", DeviceTag = "VID_258A&PID_0049",
        Keys = Map.Keys, Leds = 128, MakeLink = () => new FlAlphaLink(Tag, Map.Keys, Find), Present = Present,
    };
}
