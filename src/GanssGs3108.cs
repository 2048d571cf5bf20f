using HidSharp;

namespace DeviceBattery;

/// <summary>GS3108T PRO 104-key。</summary>
internal static class GanssGs3108
{
    /// <summary>
    /// This VID/PID is also used by ZH980, GLOW75 and GS3104T, so the name check below is what
    /// tells them apart.
    /// </summary>
    public const int Vid = 0x05AC, Pid = 0x024F;
    public const string Product = "GS3108T-PRO";
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("ganss_gs3108t_pro_map.json");

    public static bool IsName(HidDevice d)
    {
        // IsName matches any name containing GS3108T, which is looser than Find.
        try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("GS3108T"); }
        catch { return false; }
    }

    /// <summary>识别：产品名相符，必须带 matrix usage，且长度为 65 的报告。</summary>
    public static HidDevice Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
        {
            try
            {
                if (!HidName.Same(d.GetProductName(), Product)) continue;
                var usages = d.GetReportDescriptor().DeviceItems.SelectMany(i => i.Usages.GetAllValues()).ToArray();
                // 要有 matrix usage，排除带 0xFF130001 的接口。
                if (!usages.Contains(0xFF680061u) || usages.Contains(0xFF130001u)) continue;
                // A matching name and usage still fail unless both reports are 65 bytes.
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
