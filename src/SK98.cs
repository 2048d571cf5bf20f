using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

/// <summary>
/// AJAZZ SK98 有线键盘 0C45:800F / 0C45:800D:按产品名和厂商用途 FF68:0061 找灯光接口。
/// </summary>
internal static class SK98
{
    public const int Vid = 0x0C45;
    public static readonly int[] Pids = { 0x800F, 0x800D };
    public const string Product = "SK98";

    /// <summary>
    /// Checks one PID per call. Callers try each entry in Pids.
    /// </summary>
    public static HidDevice? Find(int pid)
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, pid))
        {
            try
            {
                // The name is normalised the same way as Sunny75: spaces removed, then uppercased
                // before the substring check.
                if ((d.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant().Contains(Product)
                    && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF680061)))
                    return d;
            }
            catch { }
        }
        return null;
    }

    public static bool Present(int pid)
    {
        try { return Find(pid) != null; } catch { return false; }
    }

    public static readonly (KeySlot[] Slots, int Baseline, (int R, int C)[] Corrections) Map =
        UnitMap.Load("ajazz_sk98_map.json");
}
