using System.Collections.Generic;
using HidSharp;
using HidSharp.Reports;
using System.Drawing;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// SKN 青龙 3.0 有线键盘（VID_05AC PID_024F）。
///
/// 这是一块基于 Sonix 的有线键盘，只认输入、输出、Feature 报告都是 65 字节的那个接口。
/// </summary>
static class SknQinglong3
{
    public const string Id = "skn-qinglong3-usb";
    public const string Name = "SKN-QingLong 3.0";

    // 每行 18 个控制位，用来判断两个灯位是否在同一行。
    public const int WireRow = 18;

    public static bool ProductMatches(string name) => string.Equals(name?.Trim(), Name, System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// ProductMatches needs the exact name; this claims every name with the SKN-QingLong prefix.
    /// </summary>
    public static bool ReservedProduct(string name) => (name ?? "").Trim().StartsWith("SKN-QingLong", System.StringComparison.OrdinalIgnoreCase);

    static HidSharp.HidDevice? Find()
    {
        return KT68.FindSonix(d =>
        {
            if (!ProductMatches(d.GetProductName())) return false;
            // Name, device path and three 65-byte report-ID-0 reports must all match.
            if (d.DevicePath.IndexOf("vid_05ac&pid_024f", System.StringComparison.OrdinalIgnoreCase) < 0) return false;
            ReportDescriptor desc = d.GetReportDescriptor();
            if (d.GetMaxInputReportLength() != 65 || d.GetMaxOutputReportLength() != 65 || d.GetMaxFeatureReportLength() != 65) return false;
            if (!desc.InputReports.Any(r => r.ReportID == 0 && r.Length == 65)) return false;
            if (!desc.OutputReports.Any(r => r.ReportID == 0 && r.Length == 65)) return false;
            return desc.FeatureReports.Any(r => r.ReportID == 0 && r.Length == 65);
        });
    }

    /// <summary>
    /// 只转换“有标定码且实体一对一”的位置。空位、一键多码、没有独立实体的整行虚拟段
    /// 继续按物理码保留，防止把 126 个控制位不可复现地搅乱。
    /// </summary>
    public static KeySlot[] Measured(KeySlot[] keys, Dictionary<int, int> cal)
    {
        // Reference layout by code, first key per code. Code 44 has no coded key, so it falls back
        // to the union of the Space and Light* rectangles.
        var refs = KeyMap.K99.Where(k => k.Code > 0).GroupBy(k => k.Code).ToDictionary(g => g.Key, g => g.First());
        RectangleF? spaceRect = KeyMap.K99.Where(k => k.Code == 0 && (k.Name == "Space" || k.Name.StartsWith("Light")))
            .Select(k => k.Rect).ToArray() is { Length: > 0 } sr ? sr.Aggregate(RectangleF.Union) : null;
        RectangleF? Ref(int c) => refs.TryGetValue(c, out var k) ? k.Rect : c == 44 ? spaceRect : null;
        string Nm(int c) => refs.TryGetValue(c, out var k) ? k.Name : c == 44 ? "Space" : KMKeys.Name(c);

        // Calibration wins; physical codes fill only slots it doesn't mention.
        var eff = new Dictionary<int, int>(cal);
        foreach (var k in keys) if (k.Code > 0 && !eff.ContainsKey(k.Slot)) eff[k.Slot] = k.Code;
        bool Abrg(KeyValuePair<int, int> kv) => kv.Value > 0 && Ref(kv.Value) != null;
        var groups = eff.Where(Abrg).GroupBy(kv => kv.Value).ToList();
        // Fewer than 10 anchored codes is too little to move anything: only calibrated slots with
        // positive codes are relabelled, and all rectangles stay physical.
        if (groups.Count < 10) return keys.Select(k => cal.TryGetValue(k.Slot, out int c) && c > 0 ? k with { Code = c, Name = Nm(c) } : k).ToArray();

        var placed = new Dictionary<int, RectangleF>();
        foreach (var g in groups)
        {
            RectangleF r = Ref(g.Key) ?? default;
            int[] slots = g.Select(kv => kv.Key).OrderBy(x => x).ToArray();
            // Slots sharing a code split its rectangle in slot order, with 1-unit gaps. For
            // example, width 30 over 3 slots gives widths 9, 8, 9 at offsets 0, 11, 21.
            float w = r.Width / slots.Length;
            for (int i = 0; i < slots.Length; i++)
                placed[slots[i]] = slots.Length == 1 ? r : new RectangleF(r.X + w * i + (i > 0 ? 1 : 0), r.Y, w - (i > 0 ? 1 : 0) - (i < slots.Length - 1 ? 1 : 0), r.Height);
        }

        bool Abri(KeyValuePair<int, int> kv) => kv.Value != 0 && !placed.ContainsKey(kv.Key);
        // Unanchored non-zero slots go 2 units beside the nearest placed slot in the same wire
        // row. Ascending order lets a just-placed slot anchor the next.
        var extra = eff.Where(Abri).Select(kv => kv.Key).OrderBy(x => x).ToList();
        // Slots are 1-based: 1–18 form wire row 0, and 19–36 row 1.
        static bool SameRow(int z, int ai) => (z - 1) / WireRow == (ai - 1) / WireRow;
        static RectangleF Beside(RectangleF ar, bool right) => new(right ? ar.Right + 2 : ar.X - 2 - ar.Width, ar.Y, ar.Width, ar.Height);
        foreach (int n in extra)
        {
            int nb = n - 1;
            while (nb >= 1 && SameRow(nb, n) && !placed.ContainsKey(nb)) nb--;
            if (nb >= 1 && SameRow(nb, n) && placed.TryGetValue(nb, out var w0)) placed[n] = Beside(w0, right: true);
        }
        // The right-to-left pass places what had no placed slot to its left. Anything still
        // unplaced keeps its physical rectangle.
        foreach (int n in extra.AsEnumerable().Reverse())
        {
            if (placed.ContainsKey(n)) continue;
            int nb = n + 1;
            while (SameRow(nb, n) && !placed.ContainsKey(nb)) nb++;
            if (SameRow(nb, n) && placed.TryGetValue(nb, out var w0)) placed[n] = Beside(w0, right: false);
        }
        // Slots with code 0 or no entry are dropped. Positive codes take the reference name, and
        // other codes keep the slot's own name and code.
        return keys.Where(k => eff.TryGetValue(k.Slot, out int ec) && ec != 0).Select(k =>
        {
            int c = eff[k.Slot];
            var r2 = placed.TryGetValue(k.Slot, out var pr) ? pr : k.Rect;
            return c > 0 ? new KeySlot(k.Slot, Nm(c), c, r2) : k with { Rect = r2 };
        }).ToArray();
    }

    static readonly KeySlot[] Keys = UnitMap.Load("tuner_skn_qinglong3_map.json").Item1;

    public static readonly Board Board = new()
    {
        Id = Id,
        Title = "SKN 青龙 3.0 · 有线灯位校准",
        DeviceTag = "VID_05AC&PID_024F",
        P = "lights.skn-qinglong3-usb.",
        Keys = Keys,
        Leds = 128,
        InputProduct = ProductMatches,
        FeedbackDevice = () => Find(),
        Present = () => Find() != null,
        MakeLink = () => new F98WiredLink(() => Find(), Keys, Id, 8, true, true, true, false, 8, true, 2.0, 100 / 3.0, false, false, false, null),
    };
}
