using System.Text.RegularExpressions;

namespace DeviceBattery;

/// <summary>BT+2.4G 双连接键盘诊断:记录每把 Raw Input 键盘的按下,发现异常写 [按键诊断] 日志。
/// 三种情况:没有设备句柄的按键是软件模拟的;3 秒内同一个键先后从两台设备按下,是两条链路各报了一次;
/// 同一台设备 70 ms 内同一个键按下两次,是键轴连击 / 抖动。同类消息 10 秒内只写一次。</summary>
internal static class KeyEcho {
    /// <summary>
    /// lk guards every collection below, including the names cache that DevName fills inside the
    /// lock.
    /// </summary>
    private static readonly object lk = new();
    private static readonly System.Collections.Generic.List<(double at, int key, nint dev)> recent = new();
    private static readonly System.Collections.Generic.Dictionary<nint, string> names = new();
    private static readonly System.Collections.Generic.Dictionary<string, double> lastLog = new();
    private static readonly System.Collections.Generic.HashSet<(nint dev, int key)> held = new();

    public static void Raw(nint dev, ushort makeCode, ushort flags) {
        if ((flags & 4) != 0) return;            // E1 是 Pause 的前缀,下一包才是键
        // The extended flag sets bit 8, so plain scan 0x1D and extended scan 0x1D become 0x1D and
        // 0x11D.
        int key = makeCode | ((flags & 2) != 0 ? 0x100 : 0);
        bool up = (flags & 1) != 0;
        double t = Now.Seconds;
        string msg = null, tag = null;
        lock (lk) {
            // 按住不放时重复发来的 DOWN 不算新的按下。
            if (up) { held.Remove((dev, key)); return; }
            if (!held.Add((dev, key))) return;
            recent.RemoveAll(r => t - r.at > 3);
            // When no press is found this yields the default tuple (at 0, dev 0), which the checks
            // below exclude.
            var last = recent.FindLast(r => r.key == key);
            if (dev == nint.Zero) { tag = "inject"; msg = $"{KeyName(key)} 是软件模拟的按键(没有键盘设备;Peldera 改键 / 宏或别的软件发的)"; }
            else if (last.dev != nint.Zero && last.dev != dev && t - last.at > 0.03) { tag = "dual"; msg = $"{KeyName(key)} 先从 {DevName(last.dev)} 按下,{t - last.at:0.00} 秒后又从 {DevName(dev)} 按下一次(两条链路各报了一次)"; }
            else if (last.dev == dev && last.at > 0 && t - last.at < 0.07) { tag = "chatter"; msg = $"{KeyName(key)} 在 {DevName(dev)} 上 {(t - last.at) * 1000:0} 毫秒内按下两次(键轴连击 / 抖动,硬件或固件)"; }
            // Injected presses are recorded too and can appear as last for a later press.
            recent.Add((t, key, dev));
            // Throttling is per tag and key, so different keys or kinds still log within the 10
            // seconds.
            if (msg != null) { string k = tag + key; if (lastLog.TryGetValue(k, out double p) && t - p < 10) msg = null; else lastLog[k] = t; }
        }
        // The log is written outside the lock.
        if (msg != null) KMLog.Write(msg, "[按键诊断]");
    }

    private static string KeyName(int key) {
        var (scan, ext) = (key & 0xFF, (key & 0x100) != 0);
        int usage = KeyInput.UsageOf(scan, ext);
        return usage != 0 ? KMKeys.Name(usage) : $"扫描码 0x{key:X}";
    }

    private static string DevName(nint dev) {
        if (names.TryGetValue(dev, out var n)) return n;
        string raw = KMRaw.Name(dev).ToUpperInvariant();
        var m = Regex.Match(raw, @"VID_([0-9A-F]{4}).*?PID_([0-9A-F]{4})(?:.*?MI_([0-9A-F]{2}))?");
        // A match gives VID:PID, the optional interface, and the handle's low 16 bits. Otherwise
        // the result is the first 40 chars of the name.
        n = m.Success ? $"{m.Groups[1].Value}:{m.Groups[2].Value}{(m.Groups[3].Success ? " 接口" + m.Groups[3].Value : "")}#{dev.ToInt64() & 0xFFFF:X}"
                      : (raw.Length > 0 ? raw[..System.Math.Min(40, raw.Length)] : $"设备 {dev}");
        names[dev] = n;
        return n;
    }
}
