using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>MSI FORGE GK600 有线灯控实验板。83 个主键灯。</summary>
static class MsiGk600
{
    public const string Id = "msi-forge-gk600";
    public const string Hint = "GK600 有线实验适配，83 个主键灯；先退出微星驱动和网页测试页。屏幕、接收器及联名版未接入，停止恢复与断电结果仍需实机验证。";
    public static readonly (KeySlot[] Slots, int Leds, (int, int)[] Cells) Map =
        UnitMap.Load("msi_gk600_map.json");

    public static HidDevice? Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(vendorID: 0x0DB0, productID: 0xEA47))
        {
            // A device that throws while being probed is skipped, and the search goes on.
            try
            {
                // 65 is the report ID byte plus a 64-byte body.
                if (d.GetMaxFeatureReportLength() != 65) continue;
                var r = d.GetReportDescriptor();
                // 鼠标/接收器/屏幕同 VID/PID 但不同集合。
                if (r.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF68_0061))) continue;
                if (r.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF13_0001) &&
                    i.FeatureReports.Any(x => x.ReportID == 0 && x.Length == 65))) return d;
            }
            catch { }
        }
        return null;
    }

    public static bool Present()
    {
        try { return Find() != null; }
        catch { return false; }
    }

    /// <summary>
    /// 128 LEDs × 3 gives 384 bytes, the minimum MsiGk600Protocol.Send accepts.
    /// </summary>
    public static readonly Board Board = new()
    {
        Id = Id,
        Title = "MSI FORGE GK600 · 有线测试",
        P = "lights.msigk600.",
        DeviceTag = "VID_0DB0&PID_EA47",
        Keys = Map.Slots,
        Leds = 128,
        Present = Present,
        MakeLink = () => new MsiGk600Link()
    };
}
