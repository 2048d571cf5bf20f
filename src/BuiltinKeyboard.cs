using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;

namespace DeviceBattery;

// 笔记本的内置键盘:Raw Input 名卡在 ACPI#,读不出 VID。
// 所以只有一块笔记本灯光板子在线时,内置键盘的按键算到那一块;在线的不止一块就一块都不算。
internal static class BuiltinKeyboard
{
    // 笔记本灯光板子的 id(另外 lamparray-xxxx-xxxx 里认得出的也算)。
    static readonly string[] Ids = new[]
    {
        "ite8291-600b", "msi-sse-laptop", "legion-spectrum", "lenovo-legion7-2021",
    }.Concat(RogLaptop.Layouts.Select(l => l.Id))
     .Concat(LenovoLegionOld.Models.Select(m => m.Id))
     .ToArray();

    static volatile string vp;          // 算出来的键盘板子的 "VID:PID";null 就是没有
    static volatile string boardId;     // 算出来的是哪一种,给状态行说这次是怎么认出来的
    static DateTime at = DateTime.MinValue;
    static int busy;
    static bool ambLogged;              // 分不清的提示只报一次,别每敲一键刷一行日志

    // Raw Input 名里没有 VID、挂在 ACPI 或 HID 根下的才算内置键盘
    public static bool IsBuiltin(string path)
    {
        var u = (path ?? "").ToUpperInvariant();
        // Names carrying a VID, or under ROOT#, are never builtin.
        if (u.Length == 0 || u.Contains("ROOT#") || u.Contains("VID_") || u.Contains("VID&")) return false;
        return u.Contains("ACPI#") || u.StartsWith("\\\\?\\HID#");
    }

    // 算出来的"VID:PID";没有笔记本灯光键盘在线返回 null。读它可能在后台重算(先返回上一次的结果,变了通知按键引擎)。
    public static string Vp { get { Kick(); return vp; } }
    public static string BoardId { get { Kick(); return boardId; } }

    /// <summary>
    /// Resetting the timestamp makes the next Kick recompute at once instead of waiting out the ten
    /// seconds.
    /// </summary>
    public static void Warm() { at = DateTime.MinValue; Kick(); }

    public static string Describe()
    {
        return vp == null ? "没有算到任何板子(没有笔记本灯光板子在线,或在线的不止一块)"
                          : $"算到 {boardId}({vp})";
    }

    public static string LaptopLampArray(string id)
    {
        var m = System.Text.RegularExpressions.Regex.Match(id ?? "", "^lamparray-([0-9a-f]{4})-([0-9a-f]{4})$");
        if (!m.Success) return null;
        int vid = Convert.ToInt32(m.Groups[1].Value, 16);
        int pid = Convert.ToInt32(m.Groups[2].Value, 16);
        // Example: "lamparray-048d-c965" gives "048D:C965"; only vendor 048D with product high
        // byte C1 or C9 passes, anything else gives null.
        return vid == 0x048D && (pid >> 8 == 0xC1 || pid >> 8 == 0xC9) ? $"{vid:X4}:{pid:X4}" : null;
    }

    static void Kick()
    {
        if ((DateTime.UtcNow - at).TotalSeconds < 10) return;
        // The exchange lets only one resolve run at a time; the finally clears busy even when
        // Resolve throws.
        if (Interlocked.Exchange(ref busy, 1) == 1) return;   // 上一次还没算完
        at = DateTime.UtcNow;
        _ = Task.Run(() => { try { Resolve(); } catch { } finally { busy = 0; } });
    }

    static void Resolve()
    {
        string last = null, lastId = null;
        var present = TrayApp.Instance?.LastPresent;
        Lights[] snap;
        // Copy under the lock so the loop below works on a fixed list.
        lock (Lights.All) snap = Lights.All.ToArray();
        var on = new List<string>();
        foreach (var l in snap.Where(x => Ids.Contains(x.Id) || LaptopLampArray(x.Id) != null))
        {
            // A presence probe that throws counts as offline.
            bool p; try { p = present != null ? present.Contains(l) : l.Board.Present(); } catch { p = false; }
            if (p) on.Add(l.Id);
        }
        // 同时在线超过一块就分不清:一块都不算。
        if (on.Count == 1)
        {
            lastId = on[0];
            last = lastId == "ite8291-600b" ? Ite8291.Find() is { } it ? $"{Ite8291.Vid:X4}:{it.ProductID:X4}" : null
                 : RogLaptop.IsId(lastId)   ? RogLaptop.Find() is { } ra ? $"{RogLaptop.Vid:X4}:{ra.ProductID:X4}" : null
                 : lastId == "legion-spectrum" ? LegionSpectrum.Find() is { } lg ? $"{0x048D:X4}:{lg.ProductID:X4}" : null
                 : lastId == "lenovo-legion7-2021" ? $"{0x048D:X4}:{0xC968:X4}"
                 : LaptopLampArray(lastId) is { } lamp ? lamp
                 : $"{MsiSseLaptop.Vid:X4}:{MsiSseLaptop.Pid:X4}";
            // One board online but its device not found counts the same as none online.
            if (last == null) lastId = null;    // 找不到设备就按没有算
        }
        else if (on.Count > 1 && !ambLogged)
        {
            // Never reset, so the ambiguity line is written once per process.
            ambLogged = true;
            KMLog.Write("笔记本内置键盘:同时有 " + string.Join("、", on) + " 在线,分不清,内置键盘的按键不算到任何一块", "[按键]");
        }
        // Only a VID:PID change notifies the key engine; a new boardId with the same VID:PID is
        // stored without a log line or notification.
        bool changed = last != vp;
        vp = last; boardId = lastId;
        if (changed)
        {
            KMLog.Write(last != null ? $"笔记本内置键盘(Raw Input 名 ACPI / 没有 VID)的按键算到 {lastId}({last})"
                                     : "笔记本内置键盘:没有笔记本灯光键盘在线,内置键盘的按键照旧认不出", "[按键]");
            try { TrayApp.Instance?.Ui?.Post(_ => { try { KeymapEngine.Shared.DevicesMaybeChanged(); } catch { } }, null); } catch { }
        }
    }
}
