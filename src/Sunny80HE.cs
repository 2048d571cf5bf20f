using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

/// <summary>
/// SUNNY 80 HE 磁轴有线键盘 0C45:8063,与 <see cref="Sunny75"/> 同 VID/PID,靠产品名 "SUNNY80" 区分。
/// </summary>
internal static class Sunny80HE
{
    /// <summary>
    /// Same VID/PID as Sunny75. Only the product name tells them apart, and "SUNNY80" never
    /// contains "SUNNY75".
    /// </summary>
    public const int Vid = 0x0C45, Pid = 0x8063;
    public const string Product = "SUNNY80";

    /// <summary>在线的有线实例(与 SUNNY75 同 PID,靠 "SUNNY80" 区分)。</summary>
    public static HidDevice? Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
        {
            try
            {
                // Also requires vendor usage FF68:0061, so other interfaces of the same board are
                // passed over.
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
    /// 单元格表。
    /// </summary>
    public static readonly (KeySlot[] Slots, int Baseline, (int R, int C)[] Corrections) Map =
        UnitMap.Load("sunny80he_map.json");
}
