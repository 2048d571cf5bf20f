/*
 * Lists attached keyboards that are recognised but never driven. Each entry pairs a display name,
 * a presence probe on a vendor/product id and an explanation, and Present returns the name and
 * explanation of each entry whose probe returns true. A probe that throws counts as absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

// 已插入但不支持灯光的键盘:只列出来并说明原因,不发任何灯光指令。
static class Unsupported
{
    static bool Any(int vid, int pid)
    {
        // A failed enumeration returns false.
        try { return DeviceList.Local.GetHidDevices(vid, pid).Any(); } catch { return false; }
    }

    /// <summary>
    /// Checked in array order; the last entry shows only when its receiver id is present and
    /// G87V2.Find1k() returns null.
    /// </summary>
    public static readonly (string Name, Func<bool> Present, string Why)[] List =
    {
        ("RK G98 RGB", () => Any(0x258A, 0x014C),
            "RK G98 RGB 实测控灯时键盘会卡顿，目前不支持；已撤回10-31h实验接入，Lumo不会给它发送灯光指令。"),
        ("雷柏 V500 Pro", () => Any(0x24AE, 0x4056),
            "这款键盘的灯珠颜色是固定的（混彩 / 单色），不能调成任意颜色，Peldera 没法控制它的灯。"),
        ("VGN V98Pro（2.4G 接收器）", () => Any(0x320F, 0x5088),
            "无线模式下键盘收不了实时灯光，请用 USB 线连接键盘再试。"),
        ("G87 V2 (1K)（2.4G 接收器）", () => Any(0x3837, 0x201B) && G87V2.Find1k() == null,
            "1K 版的 2.4G 接收器一帧灯光要分 20 多包、每包间隔 15 毫秒，做不了实时灯效。请插上 USB 线（有线模式）再用。"),
    };

    public static IEnumerable<(string Name, string Why)> Present()
        => List.Where(x => { try { return x.Present(); } catch { return false; } }).Select(x => (x.Name, x.Why));
}
