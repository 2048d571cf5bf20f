/*
 * Builds the app list for music mode's per-program filter and reads per-program peak levels from
 * Windows audio sessions through NAudio. List and Sessions both walk AllSessions, which yields the
 * sessions of every active render device. Both skip system sounds and PID 0 and map each PID to a
 * lowercase process name through Name, which caches results in names. Active returns the saved
 * names only while OnlyApps is on and Pro is unlocked or has trial left.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NAudio.CoreAudioApi;

namespace DeviceBattery;

/// <summary>音乐模式「只跟某些程序的声音」:应用列表 + 这几个程序的音量会话。</summary>
internal static class AppAudio {
    /// <summary>生效中的程序名单:开关关着,或未解锁且不在试用期时为空。</summary>
    public static string[] Active {
        get {
            if (!OnlyApps || !(Pro.Unlocked || Pro.TrialLeft > 0)) return Array.Empty<string>();
            return Saved;
        }
    }
    /// <summary>
    /// Names are stored as one '|'-separated string; a missing setting or empty parts yield no
    /// entries.
    /// </summary>
    public static string[] Saved => (Settings.String("lights.audioApps") ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries);
    public static bool OnlyApps => Settings.Bool("lights.audioOnlyApps", false);

    public sealed record App(string Id, string Title, double Level, bool Running);

    /// <summary>
    /// Cache from PID to process name and display title, guarded by its own lock; a failed lookup
    /// is cached as nulls, so that PID is skipped from then on.
    /// </summary>
    private static readonly Dictionary<int, (string id, string title)> names = new();

    /// <summary>
    /// Groups running sessions by process name and keeps the loudest current peak for each. Saved
    /// names with no session are added as not running with level 0. Entries above 0.002 sort first,
    /// then by title ignoring case. Errors from single sessions or from enumeration are swallowed,
    /// so the list can be empty.
    /// </summary>
    public static List<App> List() {
        Dictionary<string, App> map = new();
        try {
            foreach (AudioSessionControl s in AllSessions()) {
                try {
                    if (s.IsSystemSoundsSession) continue;
                    int pid = (int)s.GetProcessID;
                    if (pid == 0) continue;
                    (string id, string title) = Name(pid);
                    if (id is null) continue;
                    float lvl = s.AudioMeterInformation.MasterPeakValue;
                    // Different processes with the same name share one row.
                    if (!map.TryGetValue(id, out App? old) || old.Level < lvl) map[id] = new App(id, title, lvl, true);
                } catch { }
            }
        } catch { }
        // 没在响的:已经绑下的照样占一行(没在运行时也能从这里删掉)
        foreach (string id in Saved) {
            if (map.ContainsKey(id)) continue;
            map[id] = new App(id, PrettyName(id), 0, false);
        }
        return map.Values.OrderByDescending(a => a.Level > 0.002).ThenBy(a => a.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private static (string id, string title) Name(int pid) {
        // The lock is not held during the process lookup, so two threads may resolve the same PID;
        // the later write wins.
        lock (names) { if (names.TryGetValue(pid, out var v)) return v; }
        var res = (id: (string?)null, title: (string?)null);
        try {
            using Process p = Process.GetProcessById(pid);
            string id = p.ProcessName.ToLowerInvariant();
            string? desc = null;
            try { desc = p.MainModule?.FileVersionInfo.FileDescription; } catch { } // 取不到用名字顶上
            res = (id, string.IsNullOrWhiteSpace(desc) ? PrettyName(id) : desc.Trim());
        } catch { }
        lock (names) {
            // Emptying the cache past 500 entries bounds its growth as PIDs come and go.
            if (names.Count > 500) names.Clear();
            names[pid] = res;
        }
        return res;
    }

    /// <summary>
    /// Friendly titles for known process names; used when the file description is empty or the app
    /// is not running, and any other name shows as is.
    /// </summary>
    private static string PrettyName(string id) => id switch {
        "cloudmusic" => "网易云音乐",
        "qqmusic" => "QQ 音乐",
        "kugou" => "酷狗音乐",
        "kwmusic" => "酷我音乐",
        "spotify" => "Spotify",
        "chrome" => "Google Chrome",
        "msedge" => "Microsoft Edge",
        "firefox" => "Firefox",
        "potplayermini64" => "PotPlayer",
        "vlc" => "VLC",
        "applemusic" => "Apple Music",
        "itunes" => "iTunes",
        "foobar2000" => "foobar2000",
        "wechat" or "weixin" => "微信",
        _ => id,
    };

    /// <summary>枚举所有输出设备的混音会话(每个挂着一个进程)。</summary>
    private static IEnumerable<AudioSessionControl> AllSessions() {
        using MMDeviceEnumerator en = new();
        // Devices are collected up front so the finally can dispose every one once the caller's
        // foreach ends or stops early; a device whose session manager throws is skipped.
        var devs = en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        try {
            foreach (MMDevice d in devs) {
                SessionCollection? ss = null;
                try { ss = d.AudioSessionManager.Sessions; } catch { continue; }
                for (int i = 0; i < ss.Count; i++) {
                    AudioSessionControl? s = null;
                    // A session that fails to load is skipped without ending the walk.
                    try { s = ss[i]; } catch { }
                    if (s is not null) yield return s;
                }
            }
        } finally { foreach (MMDevice d in devs) { try { d.Dispose(); } catch { } } }
    }

    /// <summary>只采这些程序的会话:每个会话一行(pid, 峰值)。</summary>
    public static List<(int pid, double peak)> Sessions(string[] apps) {
        // Returns one entry per session, not per program, matched by exact lowercase process name;
        // an empty name list returns at once without touching audio devices.
        List<(int, double)> res = new();
        if (apps.Length == 0) return res;
        try {
            foreach (AudioSessionControl s in AllSessions()) {
                try {
                    if (s.IsSystemSoundsSession) continue;
                    int pid = (int)s.GetProcessID;
                    if (pid == 0) continue;
                    (string id, _) = Name(pid);
                    if (Array.IndexOf(apps, id) < 0) continue;
                    res.Add((pid, s.AudioMeterInformation.MasterPeakValue));
                } catch { }
            }
        } catch { }
        return res;
    }
}
