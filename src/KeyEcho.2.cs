/*
 * Diagnoses key-down events from raw keyboard input and logs three cases: presses with no device
 * handle, one key pressed from two different devices more than 30 ms apart, and two presses of one
 * key from the same device under 70 ms apart. Raw tracks held keys so auto-repeat is ignored,
 * compares each press against a 3-second history, and throttles each message kind per key to once
 * every 10 seconds.
 */
namespace DeviceBattery;

internal static class KeyEcho
{
    private static readonly object lk = new();
    private static readonly List<(double t, int key, nint dev)> recent = new(); // 短期记录
    private static readonly Dictionary<nint, string> names = new();
    private static readonly Dictionary<string, double> lastLog = new(); // 同一现象限流
    private static readonly HashSet<(nint, int)> held = new();          // 哪些键正按着

    public static void Raw(nint dev, ushort makeCode, ushort flags)
    {
        if ((flags & 4) != 0) return;
        // Bit 0x100 separates E0-prefixed keys, so make code 0x1D with E0 becomes 0x11D.
        int key = makeCode | ((flags & KeyInput.RiE0) != 0 ? 0x100 : 0);
        bool up = (flags & KeyInput.RiBreak) != 0;
        var t = Now.Seconds;
        string msg = null, kind = null;
        lock (lk)
        {
            // Releases only clear the held entry and never log.
            if (up) { held.Remove((dev, key)); return; }
            if (!held.Add((dev, key))) return;             // 已在按着的键又报一次,跳过
            recent.RemoveAll(r => t - r.t > 3.0);
            // With no match, prev is the default tuple (time 0, handle zero), so the dual and
            // chatter tests below both fail.
            var prev = recent.FindLast(r => r.key == key);
            if (dev == IntPtr.Zero) { kind = "inject"; msg = KeyName(key) + " 是软件模拟的按键(没有键盘设备;Peldera 改键 / 宏或别的软件发的)"; }
            else if (prev.dev != IntPtr.Zero && prev.dev != dev && t - prev.t > 0.03) { kind = "dual"; msg = $"{KeyName(key)} 先从 {DevName(prev.dev)} 按下,{t - prev.t:0.00} 秒后又从 {DevName(dev)} 按下一次(两条链路各报了一次)"; }
            else if (prev.dev == dev && prev.t > 0 && t - prev.t < 0.07) { kind = "chatter"; msg = $"{KeyName(key)} 在 {DevName(dev)} 上 {(t - prev.t) * 1000:0} 毫秒内按下两次(键轴连击 / 抖动,硬件或固件)"; }
            recent.Add((t, key, dev));
            // The throttle key joins kind and key, e.g. "chatter29" for make code 0x1D.
            if (msg != null) { var k = kind + key; if (lastLog.TryGetValue(k, out var l) && t - l < 10) msg = null; else lastLog[k] = t; }
        }
        if (msg != null) KMLog.Write(msg, "[按键诊断]");
    }

    private static string KeyName(int key)
    {
        int u = KeyInput.UsageOf(key & 0xFF, (key & 0x100) != 0);
        return u != 0 ? KMKeys.Name(u) : $"扫描码 0x{key:X}";
    }

    private static string DevName(nint dev)
    {
        if (names.TryGetValue(dev, out var s)) return s;
        var u = KMRaw.Name(dev).ToUpperInvariant();
        var m = System.Text.RegularExpressions.Regex.Match(u, @"VID_([0-9A-F]{4}).*?PID_([0-9A-F]{4})(?:.*?MI_([0-9A-F]{2}))?");
        // Names are cached per handle for the life of the process.
        s = m.Success ? $"{m.Groups[1].Value}:{m.Groups[2].Value}{(m.Groups[3].Success ? " 接口" + m.Groups[3].Value : "")}#{dev.ToInt64() & 0xFFFF:X}" : u.Length > 0 ? u.Substring(0, Math.Min(40, u.Length)) : $"设备 {dev}";
        names[dev] = s;
        return s;
    }
}
