/*
 * Defines two boards, F108 Pro and L99, that share the 0C45:800A ID and are told apart only by
 * their normalised product name read through F98Wired.ReadName. Each class finds the first
 * interface whose name matches and whose report descriptor carries the vendor usage 0xFF130001. It
 * then combines that lookup, a JSON key map and an F98WiredLink factory into a Board. The two
 * factories differ in a single boolean argument.
 */
using System;
using System.Linq;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

// 狼蛛 F108 Pro — 与 F98 同一串 USB ID，按产品名识别，复用 F98 的有线链路。
internal static class WelnoraF108Pro
{
    public const string Id    = "welnora-f108pro";
    public const string Hint  = "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA F108Pro 驱动；屏幕和旋钮 Peldera 不控制；灯位不对请用校准";

    /// <summary>
    /// Returns false when ReadName gives null, so an unreadable name never matches.
    /// </summary>
    public static bool IsF108(HidDevice d)
    {
        var p = F98Wired.ReadName(d);
        // Upper-case and drop whitespace, '-' and '_' before the exact compare, e.g. "Welnora
        // F108-Pro" becomes "AULAF108PRO".
        return p != null && new string(p.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_').ToArray()) == "AULAF108PRO";
    }

    /// <summary>
    /// Returns the first matching interface in enumeration order; a descriptor read that throws
    /// moves on to the next interface.
    /// </summary>
    public static HidDevice? Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(0x0C45, 0x800A))
            try { if (IsF108(d) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u))) return d; }
            catch { /* probe next interface */ }
        return null;
    }

    public static bool Present() { try { return Find() != null; } catch { return false; } }

    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] FnTriple) Map = UnitMap.Load("welnora_f108pro_map.json");

    /// <summary>
    /// The fourteenth F98WiredLink argument is true here but false for the L99 and S75 Pro links;
    /// Leds is fixed at 128.
    /// </summary>
    public static readonly Board Board = new() { Id = Id, Title = "狼蛛 F108 Pro · 测试", P = "lights.welnora-f108pro.", DeviceTag = "VID_0C45&PID_800A", Keys = Map.Keys, Leds = 128,
        MakeLink = () => new F98WiredLink(Find, Map.Keys, "welnora-f108pro", 9, false, true, true, false, 8, true, 0d, 0d, true, true, false), Present = Present };
}

// 狼蛛 L99 — 与 F98 同一串 USB ID，按产品名识别，屏幕不接 Peldera
internal static class WelnoraL99
{
    public const string Id    = "welnora-l99";
    public const string Hint  = "只支持插线（拨到有线档、用 USB 线连接），2.4G / 蓝牙不支持；先完全退出 WELNORA L99 驱动；屏幕 Peldera 不控制；灯位不对请用校准";

    public static bool IsL99(HidDevice d)
    {
        var p = F98Wired.ReadName(d);
        // Same normalisation as IsF108, but the result must equal "AULAL99" exactly, so "Welnora L99
        // Pro" does not match.
        return p != null && new string(p.ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_').ToArray()) == "AULAL99";
    }

    public static HidDevice? Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(0x0C45, 0x800A))
            try { if (IsL99(d) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u))) return d; }
            catch { /* probe next interface */ }
        return null;
    }

    /// <summary>
    /// Enumeration errors are swallowed, so this reports false instead of throwing.
    /// </summary>
    public static bool Present() { try { return Find() != null; } catch { return false; } }

    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] FnTriple) Map = UnitMap.Load("welnora_l99_map.json");

    /// <summary>
    /// MakeLink creates a fresh F98WiredLink on each call and passes Find as a delegate rather than
    /// a device that has already been found.
    /// </summary>
    public static readonly Board Board = new() { Id = Id, Title = "狼蛛 L99 · 测试", P = "lights.welnora-l99.", DeviceTag = "VID_0C45&PID_800A", Keys = Map.Keys, Leds = 128,
        MakeLink = () => new F98WiredLink(Find, Map.Keys, "welnora-l99", 9, false, true, true, false, 8, true, 0d, 0d, true, false, false), Present = Present };
}
