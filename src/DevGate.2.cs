/*
 * Tracks, per HID device path, which named senders have claimed a lighting interface, and hands
 * out one lock object per path so reads and writes to the same interface can be serialized.
 * Callers Claim before pushing frames and Release afterwards. Owner, Busy and FindFeat read those
 * claims so that a second opener reuses the interface already in use. Conflicts are appended to a
 * log file, and an identical message is suppressed for ten seconds.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeviceBattery
{
    internal static class DevGate
    {
        /// <summary>
        /// Gets or creates the entry for a path. Null counts as the empty path, and the dictionary
        /// ignores case, so differently-cased paths share one entry and one Io lock.
        /// </summary>
        static Entry E(string path)
        {
            path = path ?? "";
            lock (map) { if (!map.TryGetValue(path, out var e)) map[path] = e = new Entry(); return e; }
        }
        public static object Io(string path) => E(path).Io;
        public static void Claim(string path, string owner)
        {
            var e = E(path);
            string before;
            // Owners are captured before adding, so a line is logged only when someone else
            // already held the path. The list accepts the same owner twice, and Release removes
            // one occurrence per call.
            lock (map) { before = string.Join("、", e.Owners); e.Owners.Add(owner); }
            if (before.Length > 0) Log(path, $"{owner} 打开灯光接口时 {before} 还占着(两个发送通道同时开着,读写已串行)");
        }
        public static void Release(string path, string owner) { var e = E(path); lock (map) e.Owners.Remove(owner); }
        public static string Owner(string path)
        {
            lock (map) return map.TryGetValue(path ?? "", out var e) && e.Owners.Count > 0 ? string.Join("、", e.Owners) : null;
        }
        public static bool Busy(string path) => Owner(path) != null;
        public static bool Busy(int vid, int pid)
        {
            // Builds upper-case hex, e.g. vid 0x258A and pid 0x1E7 give VID_258A&PID_01E7, which
            // is then searched case-insensitively in every claimed path.
            var tag = $"VID_{vid:X4}&PID_{pid:X4}";
            lock (map) return map.Any(kv => kv.Value.Owners.Count > 0 && kv.Key.Contains(tag, StringComparison.OrdinalIgnoreCase));
        }
        public static void Touch(string path, string who)
        {
            var owners = Owner(path);
            Log(path, owners == null ? $"{who} 打开灯光接口" : $"{who} 在 {owners} 推帧时打开了同一个接口(读写已串行)");
        }
        public static HidDevice FindFeat(int vid, int pid, int minLen)
        {
            try
            {
                var all = DeviceList.Local.GetHidDevices(vid, pid).ToList();
                // An already-claimed path wins over the length check, so a second caller lands on
                // the same interface. A device that throws while reporting its length is just
                // skipped.
                var same = all.FirstOrDefault(d => Busy(d.DevicePath));
                if (same != null) return same;
                return all.FirstOrDefault(d => { try { return d.GetMaxFeatureReportLength() >= minLen; } catch { return false; } });
            }
            catch { return null; }
        }
        static readonly Dictionary<string, Entry> map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, DateTime> lastLog = new Dictionary<string, DateTime>();
        static void Log(string path, string s)
        {
            // Throttling keys on the message text, not the path.
            lock (lastLog) { if (lastLog.TryGetValue(s, out var t) && (DateTime.UtcNow - t).TotalSeconds < 10) return; lastLog[s] = DateTime.UtcNow; }
            var m = System.Text.RegularExpressions.Regex.Match(path ?? "", @"vid_([0-9a-f]{4})&pid_([0-9a-f]{4})",
                                                               System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // A path containing vid_258a&pid_01e7 gives the tag 258A:01E7; other paths log "?".
            var tag = m.Success ? m.Groups[1].Value.ToUpperInvariant() + ":" + m.Groups[2].Value.ToUpperInvariant() : "?";
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag} 接口占用] {s}\n");
            }
            catch { }
        }

        private sealed class Entry
        {
            public readonly object Io = new object();
            public readonly List<string> Owners = new List<string>();
        }
    }
}
