using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

/// Client for the LEOBOG HI8 2.4G receiver lighting protocol.
/// Peldera treats the paired keyboard as a desk light.
internal static class Hi8Rx
{
    public const string Tag = "leobog-hi8-24g";
    internal static readonly object Gate = new();
    public static readonly byte[] Psd = { 0x03, 0, 0, 0, 0, 0xca };
    private static readonly Dictionary<string, (byte[]? Id, long Time)> cache = new();
    private static readonly HashSet<string> probing = new();
    public static readonly Board Board = new Board
    {
        Id = "leobog-hi8-24g", Title = "莱奥伯格 HI8 / HI8 SE · 2.4G 测试", P = "lights.leobog-hi8-24g.",
        DeviceTag = "VID_3554&PID_FA09", Keys = LeobogHi8.Keys, Leds = 126,
        Present = Present, MakeLink = () => new Hi8RxLink()
    };
    private static string? active;
    private static byte[]? activeIdentity;
    public static bool Supported(byte[]? id) => id != null &&
        (id.SequenceEqual(Psd) || id.SequenceEqual(new byte[] { 0x03, 0, 0, 0, 0x01, 0x3f }));
    private static long Now => Environment.TickCount64;
    /// <summary>
    /// Only interfaces with usage 0xfffa0002 and 20-byte input and output reports with ID 0x13
    /// qualify; a descriptor that cannot be read excludes the device.
    /// </summary>
    private static HidDevice[] Candidates() => DeviceList.Local
        .GetHidDevices(0x3554, 0xFA09).Where(d => { try { var r = d.GetReportDescriptor();
            return r.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xfffa0002U)) &&
                   r.InputReports.Any(p => p.ReportID == 0x13U && p.Length == 20) &&
                   r.OutputReports.Any(p => p.ReportID == 0x13U && p.Length == 20); } catch { return false; } }).ToArray();
    /// Identity probing runs off the calling thread. Opening a shared HID
    /// receiver from the UI thread can itself make the wired keyboard stutter.
    public static bool Present() => Present(Supported);
    public static bool Present(Func<byte[]?, bool> match)
    {
        lock (Gate)
        {
            var all = Candidates(); var paths = all.Select(d => d.DevicePath).ToHashSet();
            foreach (var stale in cache.Keys.Where(k => !paths.Contains(k)).ToArray()) cache.Remove(stale);
            var found = false;
            foreach (var d in all)
            {
                var path = d.DevicePath;
                // The open link's path is never probed again; the identity it was opened with
                // stands in.
                if (active == path) { found |= match(activeIdentity); continue; }
                if (cache.TryGetValue(path, out var hit) && Now - hit.Time < 15000) { found |= match(hit.Id); continue; }
                // The probe task waits on Gate, so it runs only after this poll releases it. Until
                // a later poll finds the cached result, this path does not count as found.
                if (!probing.Add(path)) continue; // Another poll is already reading identity; don't touch the
                // receiver from the UI thread. Active Light-page polling reads cached paired identity.
                _ = Task.Run(() => { lock (Gate) { byte[]? paired = null; try { if (active == null)
                    using (var io = new HpGt06Transport(d, Tag))
                    {
                        var id = ReadIdentity(io);
                        // An identity counts only when two reads in a row agree.
                        if (id != null) { var again = ReadIdentity(io);
                            if (again != null && again.SequenceEqual(id)) paired = id; }
                    } } catch {} cache[path] = (paired, Now); probing.Remove(path); } });
            }
            return found;
        }
    }
    public static HidDevice? Find() => Find(Supported);
    public static HidDevice? Find(Func<byte[]?, bool> match)
    {
        // Returns null while a link holds the receiver, so it is never opened twice. Only paths
        // that Present has already identified are considered.
        lock (Gate) { if (active != null) return null;
        return Candidates().FirstOrDefault(d => cache.TryGetValue(d.DevicePath, out var hit) && match(hit.Id)); }
    }
    public static void Active(string? path, byte[]? identity = null)
    {
        // Dropping the old path's cache entry makes it be probed again once the link closes.
        if (active != null) cache.Remove(active);
        active = path; activeIdentity = identity;
    }
    public static byte[] Packet(byte cmd, int total = 1, int seq = 0, byte[]? data = null)
    {
        data ??= Array.Empty<byte>();
        // Only two shapes pass: an empty 0x05 identity request, or a 0x88 frame with 1 to 19
        // packets, seq below total and 1 to 14 data bytes, which fill bytes 5..18.
        if ((cmd != 0x05 || total != 1 || seq != 0 || data.Length != 0) &&
            (cmd != 0x88 || total < 1 || total > 19 || seq < 0 || seq >= total || data.Length < 1 || data.Length > 14))
            throw new InvalidDataException("HI8 packet shape");
        var p = new byte[20]; p[0] = 0x13; p[1] = cmd; p[2] = (byte)total; p[3] = (byte)seq;
        p[4] = cmd == 0x05 ? (byte)0 : (byte)(0x10 | data.Length); data.CopyTo(p, 5);
        // Byte 19 is the low byte of the sum of bytes 0..18. Example: Packet(0x05) is 0x13, 0x05,
        // 1, 0, then zeros, so the checksum is 0x19.
        p[19] = (byte)p.Take(19).Sum(v => v); return p;
    }
    public static byte[]? Identity(byte[] p, int n)
    {
        // A reply must be 20 bytes, echo command 0x05 and total 1 with the high bit masked,
        // declare 6..14 data bytes and carry a valid checksum.
        if (n != 20 || p.Length < n || p[0] != 0x13 || (p[1] & 0x7f) != 0x05 || (p[2] & 0x7f) != 0x01 ||
            p[3] != 0 || (p[4] & 0x0f) < 6 || (p[4] & 0x0f) > 14 || p[19] != (byte)p.Take(19).Sum(v => v)) return null;
        return p.Skip(5).Take(6).ToArray();
    }
    internal static byte[]? ReadIdentity(IHpGt06Transport io)
    {
        io.Write(Packet(0x05)); var buf = new byte[20];
        // The paired 2.4G path debounces bursts; once the receiver resumes device
        // polling it can return a few identity bytes quickly. 500ms is generous
        // for this local HID query and keeps each settings poll bounded.
        var stop = Now + 500;
        while (Now < stop)
        {
            // Each read waits at least 1 ms. Replies that are not a valid identity are skipped
            // until 500 ms pass, and a TimeoutException ends the wait early.
            try { var id = Identity(buf, io.Read(buf, (int)Math.Max(1, stop - Now))); if (id != null) return id; }
            catch (TimeoutException) { break; }
        }
        return null;
    }
    public static byte[][] Frames(byte[] rgb)
    {
        for (int shift = 3; shift <= 7; shift++)
        {
            var by = new Dictionary<int, List<byte>>();
            foreach (var k in LeobogHi8.Keys)
            {
                int at = k.Slot * 3, mx = (1 << (8 - shift)) - 1;
                // Channels drop to 8 - shift bits and are stretched back to 0..255, so nearby
                // colours share a group. Example at shift 3: 200 becomes 25, then 25 * 255 / 31 =
                // 205.
                var c = Enumerable.Range(0, 3).Select(i => at + i < rgb.Length ? (rgb[at + i] >> shift) * 255 / mx : 0).ToArray();
                int key = (c[0] << 16) | (c[1] << 8) | c[2];
                if (!by.TryGetValue(key, out var group)) by[key] = group = new();
                group.Add((byte)k.Slot);
            }
            var data = new List<byte>();
            // Each group is three colour bytes, a slot count and the slots, so fewer distinct
            // colours give shorter data.
            foreach (var group in by)
            {
                data.Add((byte)(group.Key >> 16)); data.Add((byte)(group.Key >> 8)); data.Add((byte)group.Key);
                data.Add((byte)group.Value.Count); data.AddRange(group.Value);
            }
            // 255 data bytes need at most 19 packets of 14, the most Packet accepts. Each coarser
            // shift is tried until the grouped data fits; if even shift 7 does not fit, nothing is
            // sent.
            if (data.Count <= 255) { int total = (data.Count + 13) / 14;
                return Enumerable.Range(0, total).Select(i => Packet(0x88, total, i, data.Skip(i * 14).Take(14).ToArray())).ToArray(); }
        }
        return Array.Empty<byte[]>();
    }
}
internal sealed class Hi8RxLink : IFrameLink
{
    /// <summary>
    /// last starts at long.MinValue / 2 so now - last cannot overflow and the first frame is never
    /// held back.
    /// </summary>
    private IHpGt06Transport? io; private byte[]? paired; private long last = long.MinValue / 2; private int misses;
    private long retry; public bool TypingYieldUsesActivity => true;
    // Direct 15 Hz continuous output proved too much for this receiver → random single keys
    // lost their colour. 4 Hz keeps every key fresh every 250 ms while leaving bursts enough
    // headroom for ordinary typing instead of firing one HID write after every key.
    public bool Connected => io != null;
    // Only actual typing bursts may pause this receiver. Other effects (operation/battery flash)
    // keep their normal cadence during the Settings window.
    public int FrameMs => TypingYieldWindow.Active(Hi8Rx.Tag) ? 250 : 34;
    public bool Send(byte[] rgb)
    {
        lock (Hi8Rx.Gate)
        { if (LeobogHi8.Present()) { Close(); return false; }
        var now = Environment.TickCount64; if (now < retry) return false;
        try
        {
        // retry is set before the attempt, so every failed open waits 3 seconds; success clears
        // it.
        if (io == null) { retry = now + 3000; var d = Hi8Rx.Find(); if (d == null) return false;
            io = new HpGt06Transport(d, Hi8Rx.Tag); paired = Hi8Rx.ReadIdentity(io);
            if (!Hi8Rx.Supported(paired)) { Close(); return false; }
            var again = Hi8Rx.ReadIdentity(io); if (again == null || !again.SequenceEqual(paired!)) { Close(); return false; }
            Hi8Rx.Active(d.DevicePath, paired); retry = 0; } // Health must be sampled after the already-open
        // handle is published; otherwise the same receiver can be found once as a phantom second light.
        // Bursts leave the 2.4G receiver recovery window; frames inside the pause are skipped.
        // Frames need no handshake before them, so the post-yield frame applies right away.
        if (now - last < (TypingYieldWindow.Active(Hi8Rx.Tag) ? 240 : 34)) return true;
        var current = Hi8Rx.ReadIdentity(io);
        // A missing reply counts as a miss but still moves last, so the next read waits a full
        // gap. Three misses in a row close the link.
        if (current == null) { if (++misses >= 3) { Close(); retry = now + 3000; return false; } last = now; return true; }
        // A different identity closes the link at once.
        if (!current.SequenceEqual(paired!)) { Close(); retry = now + 3000; return false; }
        // Each packet waits 10 ms before it is written. last is taken after the writes, so their
        // time counts toward the gap.
        misses = 0; foreach (var f in Hi8Rx.Frames(rgb)) { Delay.Ms(10); io.Write(f); } last = Environment.TickCount64; return true;
        }
        catch { Close(); retry = Environment.TickCount64 + 3000; return false; } }
    }
    private void Close()
    { if (io != null) { io.Dispose(); Hi8Rx.Active(null); } io = null; paired = null; misses = 0; last = long.MinValue / 2; }
    public void Release() { lock (Hi8Rx.Gate) Close(); }
}
/// Thread.Sleep(16) floors at ~31 ms (whole ms + 15.6 ms wake jitter).
/// A high-resolution waitable timer reproduces 16 / 25 ms delays accurately.
internal static class Delay
{
    [DllImport("kernel32.dll", EntryPoint = "CreateWaitableTimerExW", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWaitableTimerExW(IntPtr attr, string? name, uint flags, uint access);
    [DllImport("kernel32.dll", EntryPoint = "SetWaitableTimer")]
    private static extern bool SetWaitableTimer(IntPtr h, ref long due, int period, IntPtr cb, IntPtr arg, bool resume);
    [DllImport("kernel32.dll", EntryPoint = "WaitForSingleObject")]
    private static extern uint WaitForSingleObject(IntPtr h, uint ms);
    [ThreadStatic] private static IntPtr timer;
    [ThreadStatic] private static bool tried;
    public static void Ms(double ms)
    {
        // The delay first passes through GameEco.Gap; zero or less returns at once.
        ms = GameEco.Gap(ms);
        if (ms <= 0) return;
        if (!tried)
        {
            tried = true;
            // 0x2 asks for a high-resolution timer. Where that fails, the handle stays zero and
            // Spin is used; tried keeps creation from being attempted again on this thread.
            try { timer = CreateWaitableTimerExW(IntPtr.Zero, null, 0x2, 0x1F0003); } catch { timer = IntPtr.Zero; }
        }
        if (timer != IntPtr.Zero)
        {
            // Example: 16 ms becomes -160000.
            long due = -(long)(ms * 10000.0);      // 100 ns units, negative = relative
            if (SetWaitableTimer(timer, ref due, 0, IntPtr.Zero, IntPtr.Zero, false))
            {
                WaitForSingleObject(timer, 1000);
                return;
            }
        }
        Spin(ms); // No high-resolution timer in this environment → short spin fallback.
    }
    /// Strict timing (light effects): WaitableTimer wake-up jitter is ~1 ms,
    /// which compresses the next inter-frame gap. Precise waits busy-wait
    /// (~30 ms ≈ 0.3% CPU); Thread.Yield gives time to other processes.
    public static void Spin(double ms)
    {
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalMilliseconds < ms) Thread.Yield();
    }
}
/// Locate a HID COLLECTION. HidSharp enumerates HID usages the same way:
/// Device(VID&PID)&COL01; a plain interface is &MI. Matching order:
/// custom filter → output report length → usage → output report id.
internal static class HidFind
{
    /// Enumerate HID COLLECTIONS.
    public static HidDevice? Find(int vid, int pid, uint? usage = null, int? outLen = null,
        byte? reportId = null, Func<HidDevice, bool>? where = null)
    {
        foreach (var d in DeviceList.Local.GetHidDevices(vid, pid))
        {
            try
            {
                if (where != null && !where(d)) continue;
                if (outLen != null && d.GetMaxOutputReportLength() != outLen) continue;
                if (usage != null || reportId != null)
                {
                    var rd = d.GetReportDescriptor(); // Usage + report structure.
                    if (usage != null && !rd.DeviceItems.Any(i =>
                        i.Usages.GetAllValues().Contains((uint)usage))) continue;
                    if (reportId != null && !rd.OutputReports.Any(r => r.ReportID == reportId)) continue;
                }
                return d;
            }
            catch { }
        }
        return null;
    }
    public static bool Present(int vid, int pid)
    {
        try { return DeviceList.Local.GetHidDevices(vid, pid).Any(); }
        catch { return false; }
    }
}
/// Runs a judgment on one HID interface in the background and caches the verdict per interface.
/// ① Concurrent callers share one pending judgment; only the caller that started it waits,
///   up to the timeout. A finished judgment is cached for this process; HID device-list
///   changes clear all cached verdicts.
/// ② A timeout or fault without a judgment puts the same VID:PID into backoff
///   (10 → 30 → 120 seconds), during which Check answers "not" immediately.
internal static class HidProbe
{
    private static readonly object lk = new();
    private static readonly Dictionary<string, bool> verdict = new(); // InterfacePath|①: The same interface read repeatedly adds no load.
    private static readonly Dictionary<string, Task<bool>> pending = new();
    // Timeout backoff ②; VID:PID is used instead of Device since the interface can be reopened.
    private static readonly Dictionary<string, (int Fails, DateTime Until)> backoff = new();
    private static int hooked;
    private static readonly int[] Steps = { 10, 30, 120 };
    public static void Reset()
    {
        lock (lk) { verdict.Clear(); pending.Clear(); backoff.Clear(); }
    }
    public static bool Check(string tag, HidDevice d, Func<HidDevice, bool> judge, int timeoutMs = 1500)
    {
        // Only the first Check subscribes to device-list changes.
        if (Interlocked.Exchange(ref hooked, 1) == 0)
        { try { DeviceList.Local.Changed += (_, __) => Reset(); } catch { } }
        string iface, vidpid;
        // The tag is part of both keys, so different judges on one interface keep separate
        // verdicts and backoffs.
        try { iface = tag + "|" + d.DevicePath; vidpid = $"{tag}|{d.VendorID:X4}:{d.ProductID:X4}"; }
        catch { return false; }
        bool owns = false;
        Task<bool> task;
        lock (lk)
        {
            if (verdict.TryGetValue(iface, out bool v)) return v;
            if (!pending.TryGetValue(iface, out task))
            {
                if (backoff.TryGetValue(vidpid, out var tb) && DateTime.UtcNow < tb.Until)
                    return false;
                task = Task.Run(() => judge(d));
                pending[iface] = task; owns = true;
            }
        }
        bool done = task.IsCompleted;
        // Only the caller that started the judgment waits. Wait throws if judge threw; that counts
        // as done, with a faulted task.
        if (!done && owns) { try { done = task.Wait(timeoutMs); } catch { done = true; } }
        lock (lk)
        {
            // A timed-out task stays pending, so a later caller can collect its result without
            // starting another judgment.
            if (done) pending.Remove(iface);
            if (done && task.Status == TaskStatus.RanToCompletion)
            {
                verdict[iface] = task.Result; return task.Result;
            }
            if (!owns) return false; // A later caller collects the result; only the owner records backoff.
            int fails = backoff.TryGetValue(vidpid, out var tb) ? tb.Fails + 1 : 1;
            // Failures 1, 2 and 3 or more give 10, 30 and 120 seconds. The count is only cleared
            // by Reset.
            int wait = Steps[Math.Min(fails, Steps.Length) - 1];
            backoff[vidpid] = (fails, DateTime.UtcNow.AddSeconds(wait));
            KMLog.Write($"{tag} 判断 {vidpid.Split('|')[1]} 这个接口{(done ? "出错" : $"超过 {timeoutMs}ms 没结果")}(第 {fails} 次),{wait} 秒内这个 VID:PID 先当不是", "[卡顿]");
        }
        return false;
    }
}
internal static class HidName
{
    /// <summary>
    /// NULs become spaces, whitespace runs collapse and the ends are trimmed, so "K99\0\0 " equals
    /// "K99".
    /// </summary>
    public static string Norm(string? s) =>
        Regex.Replace((s ?? "").Replace('\0', ' '), @"\s+", " ").Trim();
    public static bool Same(string? a, string? b) =>
        string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
}
internal static class MCHOSE
{
    public const int Vid = 0x3837, Pid = 0x3033, WiredPid = 0x2020;
    public const uint Usage = 0x00010000;
    public static bool Present() => HidFind.Present(Vid, Pid);
    public static bool NameOK(HidDevice d, string? like, string[]? except)
    {
        // If the name cannot be read it stays empty, so any like filter rejects the device.
        string n = ""; try { n = HidName.Norm(d.GetProductName()).ToUpperInvariant(); } catch { }
        if (like != null && !n.Contains(like.ToUpperInvariant())) return false;
        if (except != null && except.Any(e => n.Contains(e.ToUpperInvariant()))) return false;
        return true;
    }
    public static bool Present(string? like = null, string[]? except = null)
    {
        if (like == null && except == null) return Present();
        try { return DeviceList.Local.GetHidDevices(Vid, Pid).Any(d => NameOK(d, like, except)); }
        catch { return false; }
    }
    public static string ReceiverName() => ReceiverName(Find());

    private static string ReceiverName(HidDevice? device)
    {
        try
        {
            var name = device?.GetProductName()?.Trim() ?? "";
            // Example: "MCHOSE G87 V2 2.4G" becomes "G87 V2"; an empty result falls back to "K99
            // V3".
            if (name.StartsWith("MCHOSE "))
                name = name[7..];
            if (name.EndsWith(" 2.4G"))
                name = name[..^5];
            return name.Length > 0 ? name : "K99 V3";
        }
        catch { return "K99 V3"; }
    }
    public static readonly string[] NotK99 = { "G87 V2", "G75 V2", "K87S" };
    public static bool WiredPresent() => HidFind.Present(Vid, WiredPid);
    public static HidDevice? Find()
        => HidFind.Find(Vid, Pid, Usage)   
        ?? HidFind.Find(Vid, Pid, outLen: 65); // 兜底：长度 65 的那个
    /// 65 字节报文
    public static byte[] Frame(byte cmd, byte[] h)
    {
        // Byte 0 stays zero as the report ID. Byte 4 is the low byte of the header sum; for { 56,
        // 64, 0, 0 } that is 120.
        var f = new byte[65]; f[1] = 0x55; f[2] = cmd; f[3] = 0;
        f[4] = (byte)(h.Sum(b => b) & 0xFF);
        Array.Copy(h, 0, f, 5, Math.Min(h.Length, 60));
        return f;
    }
    public static string Diag = "(未扫描)";
    internal static int? ActiveProfile(byte[]? block)
    {
        if (block == null || block.Length != 56 || block[0] >= 4) return null;
        var order = block.AsSpan(2, 4).ToArray();
        // If bytes 2..5 hold 0..3 in some order, block[0] indexes that order; otherwise block[0]
        // is the profile. Example: block[0] = 1 with order 2, 0, 1, 3 gives profile 0.
        return order.OrderBy(i => i).SequenceEqual(new byte[] { 0, 1, 2, 3 }) ? order[block[0]] : block[0];
    }
    internal static byte[]? BatteryPayload(byte[]? frame, int size, byte command, int offset, bool strict)
    {
        // A reply must carry 0xAA, the command and the offset, with byte 7 zero. Strict mode also
        // needs 65 bytes and a length byte of 56. The payload starts at byte 9 and holds at most
        // 56 bytes.
        if (frame == null || size > frame.Length || size < (strict ? 65 : 49) ||
            frame[1] != 0xAA || frame[2] != command || frame[6] != offset || frame[7] != 0 ||
            strict && frame[5] != 56) return null;
        return frame.AsSpan(9, Math.Min(size - 9, 56)).ToArray();
    }
    /// (battery %, charging); null = receiver not plugged/awake. Byte 32 of the profile block:
    /// low seven bits battery, high bit charging. G87 V2 / K87S read the active profile first,
    /// other receivers use profile 0. G87 V2 and K99 V3 share VID/PID.
    public static (int Battery, bool Charging)? ReadBattery(out string name)
    {
        name = "";
        var d = Find();
        if (d == null) { Diag = "没有迈从接收器"; return null; }
        try
        {
            name = ReceiverName(d);
            bool g87 = name.Equals("G87 V2", StringComparison.OrdinalIgnoreCase) ||
                       name.Contains("K87S", StringComparison.OrdinalIgnoreCase);
            using var stream = d.Open();
            byte[]? ReadBlock(byte command, int offset)
            {
                var req = Frame(command, new byte[] { 56, (byte)offset, 0, 0 });
                var buf = new byte[d.GetMaxInputReportLength()];
                // Up to three requests, each followed by 800 ms of reads; read timeouts and
                // unrelated reports are ignored within that window.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    stream.Write(req);
                    var stop = DateTime.UtcNow.AddMilliseconds(800);
                    while (DateTime.UtcNow < stop)
                    {
                        int n;
                        try { n = stream.Read(buf); }
                        catch (TimeoutException) { continue; }
                        var block = BatteryPayload(buf, n, command, offset, g87);
                        if (block != null) return block;
                    }
                }
                return null;
            }
            // Set before the first ReadBlock call, so each read blocks at most 300 ms.
            stream.ReadTimeout = 300;
            int? profile = g87 ? ActiveProfile(ReadBlock(0x04, 0)) : 0;
            if (profile == null) { Diag = "未读到有效活动配置"; return null; }
            // Profiles are 64 bytes apart; profile 2 is read at offset 128.
            var b = ReadBlock(0x05, profile.Value * 64);
            if (b == null) { Diag = "接收器没有应答"; return null; }
            // Example: 0xD5 gives 85% and charging.
            int bat = b[32] & 0x7F;
            bool chg = (b[32] & 0x80) != 0;
            Diag = $"{name} 配置 {profile}，电量 {bat}%，模式 {b[34]}";
            // Values over 100 are rejected. For receivers other than G87 V2 and K87S, 0% without
            // charging counts as no reading.
            if (bat > 100 || (!g87 && bat == 0 && !chg)) return null;
            return (bat, chg);
        }
        catch (Exception ex) { Diag = "电量读取失败: " + ex.Message; return null; }
    }
}
internal sealed class K99Dither
{
    private const int MinC = 70, Hold = 36; // The far tail below ~70 stays exact → the blue aurora does not add noise.
    private double[] acc = Array.Empty<double>();
    private byte[]? last; private int same; // A frame that stays unchanged for Hold calls is passed through undithered.
    public byte[] Apply(byte[] rgb)
    {
        int step = Settings.Int("lights.k99.ditherStep", 0);
        // 0 means unset and is treated as 1; any step of 1 or less returns the input unchanged.
        if (step == 0) step = 1;
        if (step <= 1) return rgb; // Step 1 → nothing to do.
        if (last != null && rgb.AsSpan().SequenceEqual(last)) { same++; } else { same = 0; last = (byte[])rgb.Clone(); }
        if (same >= Hold) return rgb;
        if (acc.Length != rgb.Length)
        { // Golden-ratio offset per key staggers the dither phase.
            acc = new double[rgb.Length];
            // i / 3 gives the three channels of one key the same starting phase.
            for (int i = 0; i < acc.Length; i++) { double p = i / 3 * 0.6180339887; acc[i] = p - Math.Floor(p); }
        }
        // Example: step 8 gives maxStep 31, so values 248..255 are left as they are.
        int maxStep = 255 / step;
        var o = (byte[])rgb.Clone();
        for (int i = 0; i < rgb.Length; i++)
        {
            int v = rgb[i]; if (v < MinC) continue;
            // frac builds up per channel, and the upper level is sent each time the total passes
            // 1. Example: step 8 and value 100 give q 12 and frac 0.5, so the output alternates 96
            // and 104, averaging 100.
            int q = v / step; double frac = (double)(v - q * step) / step;
            if (q >= maxStep || frac <= 0) continue; // Top level and exact levels stay unchanged.
            acc[i] += frac;
            if (acc[i] >= 1) { acc[i] -= 1; o[i] = (byte)Math.Min(255, (q + 1) * step); }
            else o[i] = (byte)(q * step);
        }
        return o;
    }
}
