using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// Per device path, compared case-insensitively, this keeps one Io lock for serialising reads and
/// writes and the list of current owners. Entries are never removed, so a path keeps the same lock
/// across reopens.
/// </summary>
internal static class DevGate
{
    sealed class Entry { public readonly object Io = new(); public readonly List<string> Owners = new(); }
    static readonly Dictionary<string, Entry> map = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, System.DateTime> lastLog = new();

    static Entry E(string? path)
    {
        // A null path shares the entry of the empty string.
        path ??= "";
        lock (map) return map.TryGetValue(path, out var e) ? e : map[path] = new Entry();
    }

    public static object Io(string path) => E(path).Io;

    /// <summary>
    /// Owners is a list, so claiming the same name twice needs two Releases. A conflict is logged
    /// only when the path already had an owner.
    /// </summary>
    public static void Claim(string path, string owner)
    {
        var e = E(path); string others;
        lock (map) { others = string.Join("、", e.Owners); e.Owners.Add(owner); }
        if (others.Length > 0) Log(path, $"{owner} 打开灯光接口时 {others} 还占着(两个发送通道同时开着,读写已串行)");
    }

    public static void Release(string path, string owner)
    {
        var e = E(path); lock (map) e.Owners.Remove(owner);
    }

    /// <summary>
    /// Owners are joined with "、", and G5Spec.Present matches its Tag by substring.
    /// </summary>
    public static string? Owner(string? path) { lock (map) return map.TryGetValue(path ?? "", out var e) && e.Owners.Count > 0 ? string.Join("、", e.Owners) : null; }

    public static bool Busy(string? path) => Owner(path) != null;

    public static bool Busy(int vid, int pid)
    {
        // Vid 9610 and pid 487 give "VID_258A&PID_01E7", which is matched anywhere in the path
        // regardless of case.
        var tag = $"VID_{vid:X4}&PID_{pid:X4}";
        lock (map) return map.Any(kv => kv.Value.Owners.Count > 0 && kv.Key.Contains(tag, System.StringComparison.OrdinalIgnoreCase));
    }

    public static void Touch(string path, string who)
    {
        var o = Owner(path);
        Log(path, o == null ? $"{who} 打开灯光接口" : $"{who} 在 {o} 推帧时打开了同一个接口(读写已串行)");
    }

    /// <summary>
    /// An owned path wins first. Otherwise it takes the first device whose maximum feature report
    /// length reaches minLen, and a device that throws counts as too short.
    /// </summary>
    public static HidDevice? FindFeat(int vid, int pid, int minLen)
    {
        try
        {
            var all = DeviceList.Local.GetHidDevices(vid, pid).ToList();
            return all.FirstOrDefault(d => Busy(d.DevicePath))
                   ?? all.FirstOrDefault(d => { try { return d.GetMaxFeatureReportLength() >= minLen; } catch { return false; } });
        }
        catch { return null; }
    }

    static void Log(string path, string s) // 占用冲突节流
    {
        // Throttling is keyed by message text, not path, so an identical message for another
        // device within 10 s is dropped as well. lastLog keeps every distinct message.
        lock (lastLog) { if (lastLog.TryGetValue(s, out var t) && (System.DateTime.UtcNow - t).TotalSeconds < 10) return; lastLog[s] = System.DateTime.UtcNow; }
        var m = System.Text.RegularExpressions.Regex.Match(path ?? "", @"vid_([0-9a-f]{4})&pid_([0-9a-f]{4})",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        var id = m.Success ? m.Groups[1].Value.ToUpperInvariant() + ":" + m.Groups[2].Value.ToUpperInvariant() : "?";
        try
        {
            var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Peldera");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "lights.log"), $"[{System.DateTime.Now:MM-dd HH:mm:ss}] [{id} 接口占用] {s}\n");
        }
        catch { }
    }
}
