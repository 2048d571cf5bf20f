using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HidSharp;
using HidSharp.Reports;
namespace DeviceBattery;
static class XinmengM87
{
    public const string Id = "xinmeng-m87", Product = "M87 wired keyboard";
    public const int Vid = 0x0C45, Pid = 0x8006;
    public const string Hint = "仅支持有线连接；先退出新盟驱动。已按官方灯表适配，完整灯位与关机恢复仍待复测。";
    public static bool NameOk(string name) => HidName.Same(name, Product);
    public static HidDevice Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid, null, null))
        {
            try
            {
                if (!HidProbe.Check(Id, d, x => NameOk(x.GetProductName()), 1500)) continue;
                // Input and output must be 64 or 65 bytes, feature exactly 65; any other interface
                // of the same VID/PID is skipped.
                if (d.GetMaxInputReportLength() is < 64 or > 65 || d.GetMaxOutputReportLength() is < 64 or > 65 || d.GetMaxFeatureReportLength() != 65) continue;
                var desc = d.GetReportDescriptor();
                // Only the interface carrying this vendor usage can take lighting reports.
                if (!desc.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u))) continue;
                if (Fit(desc.InputReports) && Fit(desc.OutputReports) && Fit(desc.FeatureReports)) return d;
            }
            catch { }
        }
        return null;
        // Only reports without a report ID and of 64–65 bytes count as fitting.
        static bool Fit(IEnumerable<Report> reports) => reports.Any(r => r.ReportID == 0 && r.Length >= 64 && r.Length <= 65);
    }
    public static bool Present()
    {
        try { return Find() != null; }
        catch { return false; }
    }
    public static string SelfTest()
    {
        static void Ok(bool ok, string what) { if (!ok) throw new Exception("M87: " + what); }
        // The map must give 87 distinct slots spanning 1 to 121.
        Ok(Map.Keys.Length == 87 && FrameLights.Distinct().Count() == 87 && FrameLights.Min() == 1 && FrameLights.Max() == 121, "official 87-light bounds");
        foreach (var (code, slot) in new[] { (41, 1), (40, 85), (44, 94), (78, 121) })
            Ok(Map.Keys.Single(k => k.Code == code).Slot == slot, "official key map");
        Ok(Map.Keys.Single(k => k.Name == "Fn").Slot == 96 && Map.Extras.Length == 0, "Fn/extra map");
        Ok(NameOk(" M87 wired keyboard ") && !NameOk("M87Lite") && !NameOk("M87") && !NameOk("C87") && !NameOk("Gaming Keyboard") && !NameOk("M87 2.4G"), "exact product gate");
        var colors = typeof(F98WiredLink).GetMethod("Colors", BindingFlags.Instance | BindingFlags.NonPublic);
        var link = new F98WiredLink(() => null, Map.Keys, Id, 9, true, false, true, false, 8, true, 0, 0, false, true, false, FrameLights);
        // Values run 1 to 251 and are never zero, so a copied tuple cannot be mistaken for the
        // zero fill.
        var rgb = Enumerable.Range(0, 384).Select(i => (byte)(i % 251 + 1)).ToArray();
        var frame = (byte[])colors.Invoke(link, new object[] { rgb });
        Ok(frame.Length == 512, "8x64 buffer");
        var known = FrameLights.ToHashSet();
        // 128 lights of 4 bytes make the 512-byte frame; a known light l is [l, r, g, b] from
        // rgb[l*3], and any other light stays all zero.
        for (int l = 0; l < 128; l++)
            Ok(known.Contains(l) ? frame[l * 4] == l && frame.AsSpan(l * 4 + 1, 3).SequenceEqual(rgb.AsSpan(l * 3, 3)) : frame.AsSpan(l * 4, 4).SequenceEqual(new byte[4]), "unknown light emitted or known tuple changed");
        var head = (byte[])typeof(F98WiredLink).GetField("head", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(link);
        Ok(head.Length == 10 && head[0] == 4 && head[1] == 0x20 && head[9] == 8 && head.Skip(2).Take(7).All(x => x == 0), "head9 and no F3 insertion");
        var legacy = new F98WiredLink(() => null, Map.Keys, Id, 9, false, false, true, false, 8, true, 0, 0, false, false, false, null);
        // Without the light list, byte 508 carries light index 127, whereas the sparse frame
        // leaves it zero.
        Ok(((byte[])colors.Invoke(legacy, new object[] { rgb }))[508] == 127 && frame[508] == 0, "old-model default unchanged");
        link.Release(); legacy.Release();
        return "M87 official87 map/exact product/8x64 sparse frame/head9/no F3/no unknown LEDs/legacy default passed";
    }
    public static readonly (KeySlot[] Keys, (int, int)[] Extras) Map = CMK87.Load("xinmeng_m87_map.json");
    public static readonly int[] FrameLights = Map.Keys.Select(k => k.Slot).OrderBy(x => x).ToArray();
    public static readonly Board Board = new()
    {
        Id = Id, Title = "新盟 M87 · 有线测试", P = "lights.xinmeng-m87.", DeviceTag = "VID_0C45&PID_8006", InputProduct = NameOk,
        Keys = Map.Keys, Leds = 128,
        MakeLink = () => new F98WiredLink(Find, Map.Keys, Id, 9, true, false, true, false, 8, true, 0, 0, false, true, false, FrameLights),
        Present = Present,
    };
}
