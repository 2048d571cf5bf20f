using System;
using System.Linq;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Encodings;

namespace DeviceBattery;

static class Sweep1129BY
{
    // A board counts as ours when the device gate already tagged it, or when it
    // exposes the 520-byte feature report 06 and answers with one of the known identities.
    private static HidDevice? Find(int pid, string tag, byte[][] psds)
    {
        foreach (var d in DeviceList.Local.GetHidDevices(0x258A, pid))
        {
            try
            {
                string? owner = DevGate.Owner(d.DevicePath);
                // A device the gate already tagged for this board is returned without probing.
                if (owner != null && owner.Contains(tag)) return d;
                // Otherwise it needs report ID 6, a maximum feature length of 520, and a
                // descriptor with feature report 6 of 520 bytes. Only then is the identity read.
                if (B75.Rid(d) != 6 || d.GetMaxFeatureReportLength() != 520
                    || !d.GetReportDescriptor().FeatureReports.Any(r => r.ReportID == 6 && r.Length == 520)) continue;
                var psd = B75.ReadPsd(d, 0x258A, pid);
                if (psd != null && psds.Any(x => x.SequenceEqual(psd))) return d;
            }
            catch { }
        }
        return null;
    }

    private static HidDevice? GX87Find()
    {
        // GX87 V2 shares PID 010C with K87. Besides the identity bytes it must report the product
        // name "GX87 V2". A failed name read counts as absent.
        var dev = Find(0x010C, "mchose-gx87v2", new[] { new byte[]{3,0,0,0,1,0xed} });
        try { return dev is { } d && HidName.Same(d.GetProductName(), "GX87 V2") ? d : null; } catch { return null; }
    }

    private static HidDevice? B87Find() => Find(0x0199, "ilovbee-b87-0199", B87Psd);
    /// <summary>
    /// Either of these two identities is accepted as a B87.
    /// </summary>
    private static readonly byte[][] B87Psd = { new byte[] { 3,0,0,0,1,0x54 }, new byte[] { 3,0,0,0,1,0x99 } };
    private static readonly byte[][] K87Psd = { new byte[] { 3,0,0,0,1,0x98 } };
    private static HidDevice? K87Find() => Find(0x010C, "lingbao-k87", K87Psd);
    public static readonly Board GX87 = new() { Id="mchose-gx87v2", Title="迈从 GX87 V2 · 测试", P="lights.mchose-gx87v2.", DeviceTag="VID_258A&PID_010C", InputProduct=n=>HidName.Same(n,"GX87 V2"),
        Keys=F87V1.Keys, Leds=126, Present=()=>GX87Find()!=null,
        MakeLink=()=>new F87V1Link(GX87Find, F87V1.Keys, "mchose-gx87v2", null, 90, 0.2, null, null, null, true, 0, 0, false, false, 8, 0, 0) };
    public static readonly Board B87 = Make("ilovbee-b87-0199", "ilovbee B87 旧 258A 批 · 测试", "ilovbee_b87_0199_map.json", 0x0199, B87Find);
    public static readonly Board K87 = Make("lingbao-k87", "凌豹 K87 / K87 Pro · 测试", "lingbao_k87_map.json", 0x010C, K87Find);
    private static Board Make(string id, string title, string map, int pid, Func<HidDevice?> find)
    {
        var keys = UnitMap.Load(map).Keys;
        return new Board
        {
            Id = id, Title = title, P = "lights." + id + ".", DeviceTag = "VID_258A&PID_" + pid.ToString("X4"),
            Keys = keys, Leds = 126, Present = () => find() != null,
            MakeLink = () => new F87V1Link(find, keys, id, new byte[] { 6, 8, 0, 0, 1, 0, 0x7A, 1 }, 40, 0.2, null, null, new[] { 0, 1, 2 }, false, 0, 0, false, false, 0, 0, 0),
        };
    }
}
