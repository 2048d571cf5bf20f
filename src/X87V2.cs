using System.Linq;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

/// <summary>
/// X87 V2 有线键盘 0C45:80BB:按产品名和厂商用途 FF68:0061 找灯光接口。
/// </summary>
internal static class X87V2
{
    public const int Vid = 0x0C45, Pid = 0x80BB;
    public const string Product = "X87 V2";

    public static HidDevice? Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
        {
            try
            {
                // Spaces are kept here, so the product name must contain "X87 V2" with its space
                // after uppercasing.
                if ((d.GetProductName() ?? "").ToUpperInvariant().Contains(Product)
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
        UnitMap.Load("x87v2_map.json");
}
