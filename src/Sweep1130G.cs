using System.Linq;
using HidSharp;

namespace DeviceBattery;

static class Sweep1130G
{
    /// <summary>
    /// An F87V1 device whose model reads 437.
    /// </summary>
    private static HidDevice? LiteFind(){ var d=F87V1.Find(); return d!=null && F87V1.Model(d)==437?d:null; }
    /// <summary>
    /// Also requires the product name and a 65-byte input report.
    /// </summary>
    private static HidDevice? Ak039Find() => HidFind.Find(0x0c45, 0x80d5, 0xff680061, 64, null, d => HidName.Same(d.GetProductName(), "AJAZZ AK039") && d.GetMaxInputReportLength() == 65);
    /// <summary>
    /// Also requires a descriptor feature report 0 of 65 bytes.
    /// </summary>
    private static HidDevice? Lt75Find() => HidFind.Find(0x0c45, 0x8009, 0xff130001, null, null, d => HidName.Same(d.GetProductName(), "LT75PR0-USB")
        && d.GetReportDescriptor().FeatureReports.Any(r => r.ReportID == 0 && r.Length == 65));
    private static readonly KeySlot[] LiteKeys = UnitMap.Load("gravastar_k1lite_map.json").Keys;
    public static readonly Board K1Lite = new()
    {
        Id="gravastar-k1lite", Title="GRAVASTAR K1 LITE · 测试", P="lights.gravastar-k1lite.", DeviceTag="VID_258A&PID_010C",
        Keys=LiteKeys, Leds=126, Present=()=>LiteFind()!=null,
        MakeLink=()=>new F87V1Link(LiteFind, LiteKeys, "gravastar-k1lite", null, 40, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
    };

    /// <summary>
    /// Reuses the NUT87 key map.
    /// </summary>
    public static readonly Board Ak039 = new()
    {
        Id="ajazz-ak039", Title="AJAZZ AK039 · 测试", P="lights.ajazz-ak039.", DeviceTag="VID_0C45&PID_80D5",
        Keys=NUT87.Map.Item1, Leds=126, Present=()=>Ak039Find()!=null,
        MakeLink=()=>new F87V2Link("ajazz-ak039", Ak039Find, 9, true, 60, 0, null),
    };

    /// <summary>
    /// Reuses the WelnoraS75Pro key map.
    /// </summary>
    public static readonly Board Lt75 = new()
    {
        Id="langtu-lt75pro-sonix", Title="LANGTU LT75 PRO · 测试", P="lights.langtu-lt75pro-sonix.", DeviceTag="VID_0C45&PID_8009",
        Keys=WelnoraS75Pro.Map.Keys, Leds=128,
        InputProduct=n => HidName.Same(n, "LT75PR0-USB"),
        Present=()=>Lt75Find()!=null,
        MakeLink=()=>new F98WiredLink(Lt75Find, WelnoraS75Pro.Map.Keys, "langtu-lt75pro-sonix", 9, false, true, false, false, 8, true, 0, 40, false, false, false, null),
    };
}
