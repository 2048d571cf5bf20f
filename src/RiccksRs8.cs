using HidSharp;
using System;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// 芮克斯 RICCKS RS8 —— Aurora 传输的"又一个键盘"(UI 标"测试")。
/// 同一 QMK FF60 口;只认 VID=0x36B0 & PID=0x3005。
/// </summary>
internal static class RiccksRs8
{
    public const int Vid = 14000;

    /// <summary>已知 PID "3005"。</summary>
    public const int Pid = 12293;
    /// <summary>HID 探测缓存档位。</summary>
    public const string Tag = "riccks-rs8";

    public static HidDevice Find()
    {
        try
        {
            // Matches this exact VID/PID only. The FF60 check picks the lighting interface among
            // the keyboard's several HID collections.
            return DeviceList.Local.GetHidDevices(Vid, Pid)
                .FirstOrDefault(d => HidProbe.Check(Tag, d,
                    x => x.GetMaxOutputReportLength() >= 65
                         && HidFind.Find(Vid, Pid, 0xFF600061u)?.DevicePath == x.DevicePath,
                    1500));
        }
        catch { return null; }
    }
    public static bool Present() => Find() != null;

    /// <summary>
    /// Must stay above Board: static initializers run in order and Board reads Map.
    /// </summary>
    public static readonly (KeySlot[] keys, int leds, (int r, int c)[] cells) Map = UnitMap.Load("riccks_rs8_map.json");

    public static readonly Board Board = new()
    {
        Id = "riccks-rs8",
        Title = "芮克斯 RICCKS RS8 · 测试",
        P = "lights.riccks-rs8.",
        DeviceTag = "VID_36B0&PID_3005",
        Keys = Map.keys,
        Leds = Map.leds,
        MakeLink = () => new Aurora80Link(
            "riccks-rs8", Find, Map.leds,
            Array.Empty<(int, (int, double)[])>(), null,
            null, false, true),
        Present = Present
    };
}
