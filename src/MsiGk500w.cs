using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Encodings;

namespace DeviceBattery;

static class MsiGk500w
{
    public const string Id = "msi-gk500w";
    public const int Model = 444;
    /// <summary>
    /// Same F87V1 lookup as other 010C boards. Only model 444 is taken as this board.
    /// </summary>
    private static HidDevice? Find() { var d = F87V1.Find(); return d != null && F87V1.Model(d) == Model ? d : null; }
    public static readonly Board Board = new()
    {
        Id="msi-gk500w", Title="MSI FORGE GK500 W · 测试", P="lights.msi-gk500w.", DeviceTag="VID_258A&PID_010C",
        Keys=WelnoraF108.Keys, Leds=126, Present=()=>Find()!=null,
        MakeLink=()=> new F87V1Link(Find, WelnoraF108.Keys, "msi-gk500w", null, 30, 0.2, null, null, null, false, 0, 0, false, false, 8, 0, 0),
    };
}
