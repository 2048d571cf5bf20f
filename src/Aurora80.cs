using HidSharp;
using System;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// 极光80 —— Aurora 传输的原型键盘。按 VID 扫,跳过 PID 12290;FF60 口输出 ≥ 65 字节,
/// 且 PID 为 0x3004 或产品名含 "AURORA" 才认。
/// </summary>
internal static class Aurora80
{
    public const int Vid = 14000;

    public static HidDevice Find()
    {
        try
        {
            // Scans every PID under this VID except 12290. It keeps only the FF60 usage interface
            // (0xFF600061) with at least 65-byte output, and only PID 12292 or a product name
            // containing AURORA.
            return DeviceList.Local.GetHidDevices(Vid)
                .FirstOrDefault(d => d.ProductID != 12290 && HidProbe.Check("aurora80", d,
                    x => x.GetMaxOutputReportLength() >= 65
                         && HidFind.Find(Vid, x.ProductID, 0xFF600061u)?.DevicePath == x.DevicePath
                         && (x.ProductID == 12292 || (x.GetProductName() ?? "").ToUpperInvariant().Contains("AURORA")),
                    1500));
        }
        catch { return null; }
    }
    public static bool Present() => Find() != null;

    /// <summary>
    /// Static initializers run in textual order, so Map and Blend must stay above Board, which
    /// reads Map.
    /// </summary>
    public static readonly (KeySlot[] keys, int leds, (int r, int c)[] cells) Map = UnitMap.Load("aurora80_map.json");
    public static readonly (int, (int, double)[])[] Blend = Made68V2.LoadBlend("aurora80_strip.json");

    public static Board Board = new()
    {
        Id = "aurora80", Title = "极光80", P = "lights.aurora80.",
        DeviceTag = "VID_36B0", Keys = Map.keys, Leds = Map.leds,
        MakeLink = () => new Aurora80Link("aurora80", Find, Map.leds, Blend),
        Present = Present
    };
}
