using HidSharp;

namespace DeviceBattery;

/// <summary>GS3104T PRO。</summary>
internal static class GanssGs3104
{
    public const int Vid = 0x05AC, Pid = 0x024F;
    /// <summary>
    /// Both the space and the hyphen spelling are accepted.
    /// </summary>
    private static readonly string[] Products = { "GS3104T PRO", "GS3104T-PRO" };
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("ganss_gs3104t_pro_map.json");

    public static bool IsName(HidDevice d)
    {
        try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("GS3104T"); }
        catch { return false; }
    }

    /// <summary>识别：VID/PID 被其他设备共用，必须带产品名 + matrix usage。</summary>
    public static HidDevice Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
        {
            try
            {
                // The name is trimmed before comparing, and a null name becomes empty, which
                // matches neither entry.
                var name = (d.GetProductName() ?? "").Trim();
                if (!Products.Any(p => HidName.Same(name, p))) continue;
                var usages = d.GetReportDescriptor().DeviceItems.SelectMany(i => i.Usages.GetAllValues()).ToArray();
                // The matrix usage is required, and interfaces that also expose 0xFF130001 are
                // skipped.
                if (!usages.Contains(0xFF680061u) || usages.Contains(0xFF130001u)) continue;
                if (d.GetMaxOutputReportLength() != 65 || d.GetMaxInputReportLength() != 65) continue;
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
