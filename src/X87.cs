using System.Linq;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

/// <summary>
/// X87 有线键盘 0C45:8006:按产品名和厂商用途 FF68:0061 找灯光接口。
/// </summary>
internal static class X87
{
    public const int Vid = 0x0C45, Pid = 0x8006;
    public const string Product = "X87";

    public static HidDevice? Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
        {
            try
            {
                // The name is compared through HidName.Same rather than a substring check. Only
                // the interface with usage FF68:0061 is accepted.
                if (HidName.Same(d.GetProductName(), Product)
                    && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF680061)))
                    return d;
            }
            catch { }
        }
        return null;
    }

    public static bool Present()
    {
        // Any enumeration error counts as not present.
        try { return Find() != null; } catch { return false; }
    }

    public static readonly (KeySlot[] Slots, int Baseline, (int R, int C)[] Corrections) Map =
        UnitMap.Load("x87_map.json");
}
