using HidSharp;
using HidSharp.Reports;
namespace DeviceBattery;
internal static class WootingKb
{
    public static readonly Board[] Boards = WootingProto.Models.Select(m =>
    {
        var (keys, _, extra) = UnitMap.Load(m.Map);
        return new Board
        {
            Id = m.Id,
            Title = m.Title,
            P = "lights." + "wooting-" + m.Group + ".",
            DeviceTag = $"VID_{0x31E3:X4}&PID_{m.Base >> 4:X3}",
            Keys = keys,
            Leds = 126,
            MakeLink = () => extra.Length > 0 ? new ExtraLink(new WootingLink(m),
                extra.Where(e => { var s = SpaceSegments.For(m.Id); return s == null || e.Item2 != s.Primary || !s.Slots.Contains(e.Item1); }).ToArray())
                : new WootingLink(m),
            Present = () => Present(m)
        };
    }).ToArray();
    public static (HidDevice dev, bool hid)? Find(WootingProto.Model m)
    {
        (HidDevice dev, bool hid)? weak = null;
        try
        {
            foreach (var d in DeviceList.Local.GetHidDevices(0x31E3))
            {
                try
                {
                    // Only the low nibble of the PID may differ from the model base.
                    if ((d.ProductID & 0xFFF0) != m.Base) continue;
                    int p = Page(d);
                    // The HID RGB interface wins at once. The first vendor 0x1337 interface is
                    // kept only as a fallback.
                    if (p == 0xFF55) return (d, true);
                    if (p == 0x1337 && weak == null) weak = (d, false);
                }
                catch { }
            }
        }
        catch { }
        return weak;
    }
    /// <summary>HID RGB 接口用 0xFF55;原厂接口用 0x1337。</summary>
    static int Page(HidDevice d)
    {
        foreach (var item in d.GetReportDescriptor().DeviceItems)
            foreach (var u in item.Usages.GetAllValues())
            {
                // The usage page is the upper 16 bits of a 32-bit usage.
                int p = (int)(u >>> 16);
                if (p == 0xFF55 || p == 0x1337) return p;
            }
        return -1;
    }
    public static bool Present(WootingProto.Model m)
    {
        try { return Find(m) != null; } catch { return false; }
    }
}
