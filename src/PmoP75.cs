using HidSharp;
using System;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// PMO P75 —— Aurora 传输的又一把键盘。
/// 同一 QMK FF60 口;按 VID 扫,跳过 PID 12290(Aurora80 的名额)。
/// 认 PID 12331(0x302B, 插线)或产品名含 "P75" 的盘,产品名含 "AURORA" 的不认。
/// FF60 口输出不足 65 字节 = VIA 版固件,接不了,记一次日志。
/// </summary>
internal static class PmoP75
{
    public const int Vid = 14000;
    public const int Pid = 12331;
    public const string Tag = "pmo-p75";
    public const string Hint = "只支持插线；用前先关掉 PMO 网页驱动。停止后如果灯没回原样，拔插一次 USB 线即可";

    /// <summary>
    /// Set once so the VIA-firmware message is logged at most once per process, not on every scan.
    /// </summary>
    private static bool viaNoted;

    public static HidDevice Find()
    {
        try
        {
            return DeviceList.Local.GetHidDevices(Vid)
                .FirstOrDefault(d => d.ProductID != 12290 && HidProbe.Check(Tag, d, x =>
                {
                    // Only the exact PID triggers the log. Other short-port devices are skipped
                    // silently.
                    if (x.GetMaxOutputReportLength() < 65 && x.ProductID == Pid && !viaNoted)
                    {
                        viaNoted = true;
                        // A logging failure must not abort detection.
                        try
                        {
                            KMLog.Write($"插着 PMO P75(36B0:302B)但 FF60 口输出只有 {x.GetMaxOutputReportLength()} 字节 = VIA 版固件,Peldera 接不了(要 RDR 固件 64 字节口)", "[pmo-p75]");
                        }
                        catch { }
                    }
                    // Same port rule as the other Aurora boards: a 65-byte output and the FF60
                    // lighting interface.
                    if (x.GetMaxOutputReportLength() < 65
                        || HidFind.Find(Vid, x.ProductID, 0xFF600061u)?.DevicePath != x.DevicePath)
                        return false;
                    // Spaces are removed so names such as "PMO P75" and "P75" both match.
                    string name = (x.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant();
                    // AURORA-named devices are left to Aurora80 even when the name also contains
                    // P75.
                    return (x.ProductID == Pid || name.Contains("P75")) && !name.Contains("AURORA");
                }, 1500));
        }
        catch { return null; }
    }

    public static bool Present() => Find() != null;

    public static readonly (KeySlot[] keys, int leds, (int r, int c)[] cells) Map
        = UnitMap.Load("pmo_p75_map.json");

    public static Board Board = new()
    {
        Id = "pmo-p75",
        Title = "PMO P75",
        P = "lights.pmo-p75.",
        DeviceTag = "VID_36B0&PID_302B",
        Keys = Map.keys,
        Leds = Map.leds,
        MakeLink = () => new Aurora80Link(
            "pmo-p75",
            Find, Map.leds,
            Array.Empty<(int, (int, double)[])>(),
            (80, 107),
            Map.keys.Select(k => k.Slot).ToArray(),
            true,
            false),
        Present = Present
    };
}
