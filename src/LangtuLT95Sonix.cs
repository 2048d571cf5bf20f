using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 狼途 LT95 PRO (Sonix 有线 · VID_0C45 PID_8009)。同一 MI0 上同时有 KB 框架与固件升级口 →
/// 必须认 KB：产品名"LT95PRO-USB" + 0xFF130001 + 输入/输出/特性各有 Report ID 0、长 65 的报告。
/// </summary>
internal static class LangtuLT95Sonix
{
    public static HidDevice? Find()
    {
        foreach (var c in DeviceList.Local.GetHidDevices(0x0C45, 0x8009))
        {
            try
            {
                // Any exception while reading the descriptor or name moves on to the next
                // interface rather than ending the search.
                var rd = c.GetReportDescriptor();
                if (!string.Equals(c.GetProductName()?.Trim(), "LT95PRO-USB", StringComparison.OrdinalIgnoreCase)) continue;
                if (!rd.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u))) continue;
                // These three report checks, with the name and usage, separate the KB interface
                // from the firmware-update port on the same MI0. Dropping one risks opening the
                // wrong interface.
                if (!rd.InputReports.Any(r => r.ReportID == 0 && r.Length == 65)) continue;
                if (!rd.OutputReports.Any(r => r.ReportID == 0 && r.Length == 65)) continue;
                if (!rd.FeatureReports.Any(r => r.ReportID == 0 && r.Length == 65)) continue;
                return c;
            }
            catch { }
        }
        return null;
    }

    public static readonly KeySlot[] Keys = CMK87.Load("langtu_lt95pro_sonix_map.json").Keys;

    public static readonly Board Board = new()
    {
        Id = "langtu-lt95pro-sonix",
        Title = "狼途 LT95 PRO · 有线 · 测试",
        P = "lights.langtu-lt95pro-sonix.",
        DeviceTag = "VID_0C45&PID_8009",
        Keys = Keys, Leds = 128,
        Present = () => Find() != null,
        MakeLink = () => new F98WiredLink(Find, Keys, "langtu-lt95pro-sonix"),
    };
}
