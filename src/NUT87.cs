using HidSharp;

namespace DeviceBattery;

/// <summary>NUT87 键盘。</summary>
internal static class NUT87
{
    public const int Vid = 0x0C45, Pid = 0x880C;
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("nut87_map.json");

    /// <summary>识别：产品名含 NUT87，且带 matrix usage 0xFF680061。</summary>
    public static HidDevice Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
        {
            // A failure reading one interface's name or descriptor skips only that interface, and
            // the search goes on.
            try
            {
                // The name matches case-insensitively as a substring.
                if (!(d.GetProductName() ?? "").ToUpperInvariant().Contains("NUT87")) continue;
                if (!d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF680061u))) continue;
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
}
