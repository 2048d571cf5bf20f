using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

/// <summary>
/// SUNNY 75 有线键盘 0C45:8063:按产品名和厂商用途 FF68:0061 找灯光接口。
/// </summary>
internal static class Sunny75
{
    public const int Vid = 0x0C45, Pid = 0x8063;
    public const string Product = "SUNNY75";

    public static HidDevice? Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
        {
            try
            {
                // Spaces are removed and the name uppercased, so "Sunny 75" also matches. Devices
                // that throw while being queried are skipped.
                if ((d.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant().Contains(Product)
                    && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF680061)))
                    return d;
            }
            catch { }
        }
        return null;
    }

    public static bool Present()
    {
        try { return Find() != null; } catch { return false; }
    }

    /// <summary>
    /// Loaded once, when the class is first used.
    /// </summary>
    public static readonly (KeySlot[] Slots, int Baseline, (int R, int C)[] Corrections) Map =
        UnitMap.Load("sunny75_map.json");
}
