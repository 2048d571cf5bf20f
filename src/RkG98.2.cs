/*
 * Detects an RK G98 keyboard over HID and describes it as a lighting board. Find filters the HID
 * devices with this vendor and product ID by report-descriptor shape. It takes a device already
 * owned by this tag, or else confirms an unowned one with a model query whose result is cached per
 * device path.
 */
namespace DeviceBattery;

using System.Linq;
using HidSharp;

internal static class RkG98
{
    public const int Vid = 0x258A;
    public const int Pid = 0x014C;
    public const string Tag = "rk-g98";
    public const string Hint = "仅支持 RGB 版插线；先退出 RK 驱动及测试网页。测试版：刷新约受单包耗时限制；拔线前先停止，停止约4秒回原灯效。";
    /// <summary>
    /// Exact six-byte model identifier expected at bytes 8-13 of the probe reply.
    /// </summary>
    private static readonly byte[] Psd = { 0x03, 0, 0, 0, 0, 0x71 };
    internal static bool MatchesPsd(byte[] p) => p != null && p.AsSpan().SequenceEqual(Psd);
    /// <summary>
    /// Requires report ID 6 with a 520- or 521-byte feature report equal to the device's maximum
    /// feature length, plus a vendor usage of 0xFF000001.
    /// </summary>
    internal static bool MatchesShape(int vid, int pid, int maxFeature, bool ff00, byte rid, int reportLength)
        => vid == Vid && pid == Pid && ff00 && rid == 6 && maxFeature == reportLength
            && (reportLength is 520 or 521);
    public static bool Shape(HidDevice d)
    {
        // Any descriptor or HID error counts as not matching.
        bool ff00; try
        {
            var desc = d.GetReportDescriptor();
            ff00 = desc.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF000001u));
            return desc.FeatureReports.Any(r => MatchesShape(d.VendorID, d.ProductID, d.GetMaxFeatureReportLength(), ff00, r.ReportID, r.Length));
        }
        catch
        {
            return false;
        }
    }
    private static readonly object probeLock = new();
    private static readonly Dictionary<string, (bool Ok, DateTime At)> probes = new();
    private static bool Probe(HidDevice d)
    {
        lock (probeLock)
        {
            // A success is cached permanently. A failure is probed again only after 10 seconds, so
            // a busy device is not queried on every scan.
            string key = d.DevicePath ?? ""; if (probes.TryGetValue(key, out var c) && (c.Ok || (DateTime.UtcNow - c.At).TotalSeconds < 10)) { return c.Ok; }
            bool ok = false;
            try
            {
                using var q = new F87V1.Dev(d, null, "RK G98 读型号");
                // Holds the per-path IO gate so the query cannot interleave with other traffic.
                // The reply must echo the 8-byte request before the model bytes.
                lock (DevGate.Io(key)) { q.Set(new byte[] { 0x06, 0x82, 1, 0, 1, 0, 6, 0 }); Thread.Sleep(30); var r = q.Get(6); ok = r.Length >= 14 && r.AsSpan(0, 8).SequenceEqual(new byte[] { 0x06, 0x82, 1, 0, 1, 0, 6, 0 }) && MatchesPsd(r.AsSpan(8, 6).ToArray()); }
            }
            catch { }
            probes[key] = (ok, DateTime.UtcNow); return ok;
        }
    }
    public static HidDevice Find()
    {
        try
        {
            foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
            {
                if (!Shape(d)) { continue; }
                // Devices owned by another tag are skipped, and only unowned ones are probed.
                string owner = DevGate.Owner(d.DevicePath);
                if (owner == Tag) { return d; }
                if (owner == null && Probe(d)) { return d; }
            }
        }
        catch { }
        return null;
    }
    public static bool Present() => Find() != null;
    public static readonly KeySlot[] Keys = CMK87.Load("rk98_map.json").Item1;
    public static readonly Board Board = new()
    {
        Id = Tag, Title = "RK G98 RGB · 测试",
        P = "lights.rk-g98.", DeviceTag = "VID_258A&PID_014C", Keys = Keys, Leds = 126,
        Present = Present, MakeLink = () => new F87V1Link(Find, Keys, Tag, null, 40, hwAlreadySt: true, slotOrder: new[] { 1, 0, 2 }, maxCols: 0)
    };
}
