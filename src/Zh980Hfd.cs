using HidSharp;

namespace DeviceBattery;

/// <summary>左核（ZH980-HFD）。</summary>
internal static class Zh980Hfd
{
    public const string Id = "zuohe-zh980-hfd";
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("zuohe_zh980_hfd_map.json");
    /// <summary>
    /// This VID/PID is shared with GLOW75 and the GS3104/GS3108 boards, so the product name decides
    /// which one it is.
    /// </summary>
    const int Vid = 0x05AC, Pid = 0x024F;

    public static bool IsName(HidDevice d)
    {
        // IsName is a looser substring test than Find's name check.
        try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("ZH980"); }
        catch { return false; }
    }

    public static HidDevice Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
        {
            try
            {
                if (!HidName.Same(d.GetProductName(), "ZH980")) continue;
                var usages = d.GetReportDescriptor().DeviceItems.SelectMany(i => i.Usages.GetAllValues()).ToArray();
                // The matrix usage is required, and any interface that also carries 0xFF130001 is
                // rejected.
                if (!usages.Contains(0xFF680061u) || usages.Contains(0xFF130001u)) continue;
                // Only the interface with 65-byte reports in both directions qualifies.
                if (d.GetMaxOutputReportLength() != 65 || d.GetMaxInputReportLength() != 65) continue;
                return d;
            }
            catch { }
        }
        return null;
    }

    public static bool Present() => Find() != null;
}
