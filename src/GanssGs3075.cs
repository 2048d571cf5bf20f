using HidSharp;

namespace DeviceBattery;

/// <summary>Ganss GS3075T。</summary>
internal static class GanssGs3075
{
    public const string Id = "ganss-gs3075t";
    /// <summary>
    /// This VID/PID pair is not the one the other Ganss boards use.
    /// </summary>
    public const int Vid = 0x0C45, Pid = 0x800A;
    /// <summary>
    /// The bare name and both PRO spellings are all accepted.
    /// </summary>
    static readonly string[] Products = { "GS3075T", "GS3075T PRO", "GS3075T-PRO" };

    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("ganss_gs3075t_map.json");

    public static bool IsName(HidDevice d)
    {
        try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("GS3075T"); }
        catch { return false; }
    }

    public static HidDevice Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
        {
            try
            {
                // The name is trimmed before comparing, and a null name becomes empty and never
                // matches.
                var name = (d.GetProductName() ?? "").Trim();
                if (!Products.Any(p => HidName.Same(name, p))) continue;
                var usages = d.GetReportDescriptor().DeviceItems.SelectMany(i => i.Usages.GetAllValues()).ToArray();
                if (!usages.Contains(0xFF680061u) || usages.Contains(0xFF130001u)) continue;
                // A 65-byte report size in both directions is required.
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
