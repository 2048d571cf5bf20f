using HidSharp;

namespace DeviceBattery;

/// <summary>
/// VK99 Max V2 / VK99 V2 through their 2.4G receiver (VkRxLink). The receiver is the Valkyrie
/// (374A) interface with usage FFFF/0002 and 65-byte feature reports that is not one of the wired
/// boards' PIDs; which keyboard answers is told by its model number (VkRxCore.Dids) on open.
/// </summary>
internal static class VkRx
{
    public sealed record Model(string Tag, string Title, string Map);

    static readonly int[] WiredPids = { 0xA277, 0xA280 };

    public static readonly Model Max = new("valkyrie-vk99maxv2-24g", "瓦尔基里 VK99 Max V2 · 2.4G 接收器（测试）", "vk99v2_map.json");
    public static readonly Model Std = new("valkyrie-vk99v2-24g", "瓦尔基里 VK99 V2 · 2.4G 接收器（测试）", "vk99v2_map.json");

    public static HidDevice? Find(Model m)
    {
        try
        {
            return DeviceList.Local.GetHidDevices(VK99V2.Vid).FirstOrDefault(d =>
            {
                if (WiredPids.Contains(d.ProductID)) return false;
                try { return d.GetMaxFeatureReportLength() >= 65 && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFFFF0002u)); }
                catch { return false; }
            });
        }
        catch { return null; }
    }

    static Board MakeBoard(Model m)
    {
        var map = UnitMap.Load(m.Map);
        return new Board
        {
            Id = m.Tag, Title = m.Title, P = "lights." + m.Tag + ".", DeviceTag = $"VID_{VK99V2.Vid:X4}",
            Keys = map.Keys, Leds = map.LedCount,
            FeedbackDevice = () => Find(m), MakeLink = () => new VkRxLink(m), Present = () => Find(m) != null,
        };
    }

    public static readonly Board MaxBoard = MakeBoard(Max);
    public static readonly Board StdBoard = MakeBoard(Std);
}
