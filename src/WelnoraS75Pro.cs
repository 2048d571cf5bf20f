/*
 * Detects the wired S75 Pro on 0C45:800A by product name and vendor usage, and registers it as a
 * lighting Board. The board's link is an F98WiredLink built from this class's Find and JSON key
 * map.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

// 狼蛛 S75 Pro 的有线灯效后端（SONiX 0C45:800A）。
// 线协议与灯位协议都和 WELNORA F98 一样（同一串 USB ID），所以直接复用 F98 的链路。
internal static class WelnoraS75Pro
{
    public const string Id   = "welnora-s75pro";
    public const string Hint = "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA S75Pro 驱动；屏幕和旋钮 Peldera 不控制；灯位不对请用校准";

    /// <summary>
    /// This is a substring match on the upper-cased name, so any product containing S75 passes. A
    /// failed name read counts as no match.
    /// </summary>
    public static bool IsS75(HidDevice d)
    {
        try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("S75"); }
        catch { return false; }
    }

    public static HidDevice? Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(0x0C45, 0x800A))
            try { if (IsS75(d) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u))) return d; }
            catch { /* 枚举设备描述符失败就跳过 */ }
        return null;
    }

    public static bool Present() { try { return Find() != null; } catch { return false; } }

    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] FnTriple) Map = UnitMap.Load("welnora_s75pro_map.json");

    /// <summary>
    /// Leds is fixed at 128 rather than taken from Map.Leds. MakeLink builds a new link on every
    /// call and passes Find as a delegate, not a device that has already been found.
    /// </summary>
    public static readonly Board Board = new() { Id = Id, Title = "狼蛛 S75 Pro · 测试", P = "lights.welnora-s75pro.", DeviceTag = "VID_0C45&PID_800A", Keys = Map.Keys, Leds = 128,
        MakeLink = () => new F98WiredLink(Find, Map.Keys, "welnora-s75pro", 9, false, true, true, false, 8, true, 0d, 0d, true, false, false), Present = Present };
}
