/* Peldera module: 'FEKER C75' keyboard (VID 14000/0x36B0, PID 12372/0x3054).
 * Aurora lighting frames over the 0xFF60 HID port with 65-byte output; wired only.
 * Map: feker_c75_map.json. */

using HidSharp;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace DeviceBattery;

internal static class FekerC75
{
    public const int Vid = 14000;
    public const int Pid = 12372;
    public const string Tag = "feker-c75";
    public const string Hint = "只支持插线（2.4G / 蓝牙不支持）；用前先关掉 FEKER 网页驱动 / 客户端。停止后键盘会自己换成流光灯效（固件这样做，不存进键盘），拔插一次 USB 线就回原灯效。灯位不对请用校准";

    public static HidDevice Find()
    {
        // Exact VID/PID without HidProbe. An exception on one device only excludes that device,
        // and the rest of the scan continues.
        try { return DeviceList.Local.GetHidDevices(Vid, Pid).FirstOrDefault(d=>{ try { return d.GetMaxOutputReportLength() >= 65 && HidFind.Find(Vid, Pid, 0xFF600061u)?.DevicePath == d.DevicePath; } catch { return false; }}); }
        catch { return null; }
    }
    public static bool Present() => Find() != null;

    /// <summary>
    /// Must stay above Board, whose initializer reads Map.
    /// </summary>
    public static readonly (KeySlot[] keys, int leds, (int r, int c)[] cells) Map = UnitMap.Load("feker_c75_map.json");

    public static Board Board = new()
    {
        Id = "feker-c75", Title = "FEKER C75 · 测试", P = "lights.feker-c75.",
        DeviceTag = "VID_36B0&PID_" + Pid.ToString("X4"), Keys = Map.keys, Leds = Map.leds,
        MakeLink = () => new Aurora80Link("feker-c75",
            Find, Map.leds,
            Array.Empty<(int, (int, double)[])>(), null, Map.keys.Select(k => k.Slot).ToArray(),
            false, false),
        Present = Present
    };
}
