using HidSharp;

namespace DeviceBattery;

/// <summary>EPOMAKER GLOW75。</summary>
internal static class EpomakerGlow75
{
    public const string Id = "epomaker-glow75";
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("epomaker_glow75_map.json");

    public static bool IsName(HidDevice d)
    {
        try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("GLOW75"); }
        catch { return false; }
    }

    /// <summary>识别：与 GS3108 系共用 VID/PID，靠产品名区分，再用 usage 收窄。</summary>
    public static HidDevice Find()
    {
        // The VID/PID is shared with ZH980 and the Ganss GS31xx boards.
        foreach (var d in DeviceList.Local.GetHidDevices(0x05AC, 0x024F))
        {
            try
            {
                // Both the full name and the bare "GLOW75" are accepted.
                if (!HidName.Same(d.GetProductName(), "EPOMAKER GLOW75") && !HidName.Same(d.GetProductName(), "GLOW75")) continue;
                var usages = d.GetReportDescriptor().DeviceItems.SelectMany(i => i.Usages.GetAllValues()).ToArray();
                // Interfaces carrying 0xFF130001 are skipped even when the matrix usage is
                // present.
                if (!usages.Contains(0xFF680061u) || usages.Contains(0xFF130001u)) continue;
                // Both report lengths must be exactly 65.
                if (d.GetMaxOutputReportLength() != 65 || d.GetMaxInputReportLength() != 65) continue;
                return d;
            }
            catch { }
        }
        return null;
    }

    public static bool Present() => Find() != null;
}
