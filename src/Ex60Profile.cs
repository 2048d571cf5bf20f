using HidSharp;
using HidSharp.Reports;
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DeviceBattery;

/// <summary>
/// Holds exclusive access to the EX60 lighting interface. A device-list change is counted only when
/// the set of matching paths changes.
/// </summary>
internal static class Ex60Exclusive
{
    private static readonly object eventLock = new();
    private static string paths = "";
    private static int deviceEpoch;
    private static bool available;
    internal const int ReportLength = 33;
    internal const string UsageNote = "EX60 灯效独占灯光接口。请先结束原厂校准，保存自定义灯色并关闭驱动；停止播放后可重新打开原厂驱动。";
    internal const string Occupied = "EX60 灯控接口正被占用。请关闭原厂网页或其他灯控程序，Peldera 会自动重试。";
    const uint ReadWrite = 0xC0000000;
    const uint ShareNone = 0;
    const uint OpenExisting = 3;
    const uint Overlapped = 0x40000000;
    public static int DeviceEpoch => Volatile.Read(ref deviceEpoch);
    public static bool Available => Volatile.Read(ref available);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFileW(string path, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    struct Caps { public ushort Usage, Page, InputLength, OutputLength; }
    struct Attributes { public int Size; public ushort Vid, Pid, Version; }
    [DllImport("hid.dll")] [return: MarshalAs(UnmanagedType.U1)] static extern bool HidD_GetAttributes(SafeFileHandle h, ref Attributes a);
    [DllImport("hid.dll")] [return: MarshalAs(UnmanagedType.U1)] static extern bool HidD_GetPreparsedData(SafeFileHandle h, out nint data);
    [DllImport("hid.dll")] [return: MarshalAs(UnmanagedType.U1)] static extern bool HidD_FreePreparsedData(nint data);
    [DllImport("hid.dll")] static extern int HidP_GetCaps(nint data, out Caps caps);
    /// <summary>
    /// Runs one scan before subscribing, so DeviceEpoch and Available have values before the first
    /// Send reads them.
    /// </summary>
    static Ex60Exclusive()
    {
        RefreshDevices();
        DeviceList.Local.Changed += (_, _) => RefreshDevices();
    }
    static void RefreshDevices()
    {
        try
        {
            var devices = DeviceList.Local.GetHidDevices(Ex60.Vid, Ex60.Pid).ToArray();
            // The paths are sorted ordinally, so a change in enumeration order alone does not
            // count as a device change.
            var listing = string.Join("\n", devices.Select(d => d.DevicePath).OrderBy(p => p, StringComparer.Ordinal));
            // A device that throws while being queried counts as not matching and does not abort
            // the scan.
            var exact = devices.Any(d => { try { return Exact(d); } catch { return false; } });
            bool returned;
            lock (eventLock)
            {
                // An unchanged listing leaves the epoch alone, so repeated Changed events cause no
                // reconnect.
                if (listing == paths) return;
                returned = devices.Length > 0;
                paths = listing;
                Volatile.Write(ref available, exact);
                Interlocked.Increment(ref deviceEpoch);
            }
            // This is called outside the lock and only when at least one matching path exists.
            if (returned) KeyInput.Shared?.DeviceReturned("ex60");
        }
        catch { }
    }
    /// <summary>
    /// A matching interface must have a single collection with usage FF60:0061, 33-byte input and
    /// output reports, and report ID 0 only.
    /// </summary>
    static bool Exact(HidDevice d) => d.VendorID == Ex60.Vid
       && d.ProductID == Ex60.Pid
       && d.GetMaxInputReportLength() == ReportLength
       && d.GetMaxOutputReportLength() == ReportLength
       && d.GetReportDescriptor() is { } a
       && a.DeviceItems.Count() == 1
       && a.DeviceItems.First().Usages.GetAllValues().Contains(Ex60.Usage)
       && a.InputReports.Count() == 1 && a.InputReports.Single().ReportID == 0
       && a.OutputReports.Count() == 1 && a.OutputReports.Single().ReportID == 0;
    /// <summary>
    /// Checks the opened handle again, because the path could point to a different interface by the
    /// time it is opened.
    /// </summary>
    static bool ConfirmHandle(SafeFileHandle h)
    {
        var attrs = new Attributes { Size = Marshal.SizeOf<Attributes>() };
        if (!HidD_GetAttributes(h, ref attrs) || attrs.Vid != Ex60.Vid || attrs.Pid != Ex60.Pid || !HidD_GetPreparsedData(h, out var data)) return false;
        try
        {
            return HidP_GetCaps(data, out var caps) == 1114112 && caps.Page == 0xff60 && caps.Usage == 0x61
                && caps.InputLength == ReportLength && caps.OutputLength == ReportLength;
        }
        finally { HidD_FreePreparsedData(data); }
    }
    static SafeFileHandle Acquire(string path)
    {
        // ShareNone makes the open exclusive. Overlapped is required because the handle is wrapped
        // in an async FileStream.
        var h = CreateFileW(path, ReadWrite, ShareNone, 0, OpenExisting, Overlapped, 0);
        if (!h.IsInvalid) return h;
        var error = Marshal.GetLastWin32Error();
        h.Dispose();
        // Access-denied and sharing-violation errors mean another program holds the interface.
        throw new IOException(error is 5 or 32 ? Occupied : "无法独占 EX60 灯控接口，Peldera 会自动重试。", new Win32Exception(error));
    }
    public static Stream Open()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Ex60.Vid, Ex60.Pid))
        {
            try { if (!Exact(d)) continue; } catch { continue; }
            var h = Acquire(d.DevicePath);
            try
            {
                if (!ConfirmHandle(h)) throw new IOException("EX60 灯控接口与预期不符，已停止通信。");
                // A buffer size of 1 turns off FileStream buffering, so each 33-byte report goes
                // out as written.
                return new FileStream(h, FileAccess.ReadWrite, 1, true);
            }
            catch { h.Dispose(); throw; }
        }
        throw new IOException("未找到可用的 EX60 灯控接口。请检查 USB 连接并关闭原厂网页，Peldera 会自动重试。");
    }
}

internal sealed class Ex60Lighting
{
    Stream? io;
    byte[]? last;
    bool active, entered;
    internal const string LightOff = "EX60 键盘自己的灯光若关着或亮度为 0，请用键盘上的灯光开关或亮度键打开并调高亮度。";
    long retryAt, lastAt;
    readonly Func<long> clock;
    Func<int> eventEpoch;
    Func<bool> present;
    int attempts;
    /// <summary>
    /// Starts at -1 so the first Send always counts as an epoch change.
    /// </summary>
    int seenEpoch = -1;
    int adaptiveMs = 34;
    double typingStatAt;
    readonly Func<Stream> open;
    bool replugged;
    double refreshAt;
    readonly TypingLightGate typingGate = new();
    readonly Dk108FramePacer fullSpeedPacer = new(null, ms => Delay.Ms(ms));
    public string? Note { get; private set; }
    public bool Connected => io != null && active;
    public Ex60Lighting(Func<Stream> open, Func<long>? clock = null, Func<int>? eventEpoch = null, Func<bool>? present = null)
    {
        this.open = open;
        this.clock = clock ?? (() => Environment.TickCount64);
        this.eventEpoch = eventEpoch ?? (() => 0);
        this.present = present ?? (() => true);
    }
    public void WatchDevices()
    {
        eventEpoch = () => Ex60Exclusive.DeviceEpoch;
        present = () => Ex60Exclusive.Available;
    }
    /// <summary>
    /// The frame interval is 100 ms while typing is active and 34 ms otherwise, but never shorter
    /// than the measured adaptiveMs.
    /// </summary>
    public int FrameMs => Math.Max(TypingYieldWindow.Active("ex60") ? 100 : 34, adaptiveMs);
    void Retry()
    {
        attempts++;
        // Backoff doubles from 300 ms: attempt 1 waits 300 ms and attempt 7 waits 19,200 ms. From
        // attempt 8 the wait is capped at 30 s.
        retryAt = clock() + (long)Math.Min(30_000, 300 * Math.Pow(2, Math.Min(attempts - 1, 10)));
    }
    /// <summary>
    /// Commands 0x6a and 0x6b are a single byte. For 0x5e and 0x5f, p[3] holds a count from 1 to 9
    /// and p[2] + p[3] must be at most 130. A 0x5f packet carries 3 bytes per entry, so a count of
    /// 9 gives 31 bytes.
    /// </summary>
    internal static bool Valid(byte[] p) => p is { Length: > 0 } && (p[0] is 0x6a or 0x6b ? p.Length == 1 : p[0] is 0x5e or 0x5f && p.Length >= 4 && p[1] == 0 && p[3] is >= 1 and <= 9 && p[2] + p[3] <= 130 && p.Length == (p[0] == 0x5e ? 4 : 4 + 3 * p[3]));
    void Write(byte[] p)
    {
        if (io == null || !Valid(p)) throw new InvalidDataException("EX60 灯光命令或灯号越界");
        var report = new byte[Ex60Exclusive.ReportLength];
        // Byte 0 stays 0 as the report ID, so at most 32 payload bytes fit.
        p.CopyTo(report, 1);
        using var timeout = new CancellationTokenSource(250);
        io.WriteAsync(report, timeout.Token).AsTask().GetAwaiter().GetResult();
    }
    byte[] Read(byte[] cmd)
    {
        Write(cmd);
        using var timeout = new CancellationTokenSource(500);
        var response = new byte[Ex60Exclusive.ReportLength];
        // Unrelated input reports are skipped until the echo arrives. The 500 ms timeout covers
        // the whole loop.
        for (;;)
        {
            timeout.Token.ThrowIfCancellationRequested();
            if (io!.ReadAsync(response, timeout.Token).AsTask().GetAwaiter().GetResult() != response.Length) throw new IOException("EX60 响应长度异常");
            var submitted = new byte[Ex60Exclusive.ReportLength];
            cmd.CopyTo(submitted, 1);
            // For 0x5e only the command bytes must echo, since the reply fills in the rest. Any
            // other command must echo the whole report.
            if (response[0] == 0 && (cmd[0] == 0x5e ? response.AsSpan(1, cmd.Length).SequenceEqual(cmd) : response.AsSpan().SequenceEqual(submitted))) break;
        }
        return response;
    }
    void Begin()
    {
        // Set before the handshake, so a failed 0x6a still gets 0x6b on Close.
        entered = true;
        Read([0x6a]);
        active = true;
        Note = LightOff;
    }
    public bool Send(byte[] leds)
    {
        if (!TypingYieldWindow.Active("ex60")) fullSpeedPacer.Pace(FrameMs);
        var now = clock() / 1000.0;
        var epoch = eventEpoch();
        if (epoch != seenEpoch)
        {
            seenEpoch = epoch;
            retryAt = 0;
            // The device is gone, so no restore command is sent. After the next successful
            // takeover, one reconnect is scheduled 3 s later.
            if (io != null && !present()) { Close(false); attempts = 0; replugged = true; refreshAt = 0; Ex60Link.LogStatic("设备离开，已停发，等待 EX60 插回"); }
        }
        var frameGranted = typingGate.Allow(now, TypingLightInput.KeyAgoMs("ex60") / 1000.0, TypingLightInput.HasHeldKey("ex60"), FrameMs / 1000.0, TypingYieldWindow.Active("ex60"), 0);
        if (now - typingStatAt >= 10)
        {
            Ex60Link.LogStatic($"打字让路开关{(TypingYieldWindow.Active("ex60") ? "最近600ms有键：10fps,按键让路200ms,按住2fps" : "空闲或开关关：按写耗时自适应")};因按键让路 {typingGate.Yielded} 帧(累计)");
            typingStatAt = now;
        }
        // Typing statistics are still updated while waiting for the backoff to expire.
        if (clock() < retryAt) return false;
        if (refreshAt > 0 && now >= refreshAt && io != null)
        {
            refreshAt = 0;
            Close(present());
            attempts = 0;
            Ex60Link.LogStatic("插回 3 秒,自动停止→恢复一次(6B→6A),免得固件刚上电没进外部控制");
        }
        if (io == null)
        {
            Ex60Link.LogStatic($"EX60 第 {attempts + 1} 次重试接管 FF60:61");
            try { io = open(); Note = null; }
            catch (Exception e) { Note = e.Message; Retry(); return false; }
        }
        try
        {
            if (!active)
            {
                Begin();
                Ex60Link.LogStatic($"EX60 插回，已重新接管 / 第 {attempts + 1} 次重试");
                attempts = 0;
                retryAt = 0;
                if (replugged) { replugged = false; refreshAt = now + 3; }
            }
            if (!frameGranted) return false;
            // An identical frame is skipped for 300 ms but still reported as sent.
            if (last != null && leds.AsSpan().SequenceEqual(last) && clock() - lastAt < 300) return true;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            foreach (var pkt in Ex60.Packets5F(leds, 0x82, 9)) Read(pkt);
            // For example, a 60 ms write gives 69 ms. Later fast writes lower it by 5% each time:
            // 69, then 66. The result is clamped to 34–500.
            adaptiveMs = Math.Clamp((int)Math.Ceiling(Math.Max(watch.Elapsed.TotalMilliseconds * 1.15, adaptiveMs * 0.95)), 34, 500);
            last = (byte[])leds.Clone();
            lastAt = clock();
            return true;
        }
        catch (Exception e)
        {
            // After a failure the interval becomes 1.5× the current frame interval, within 50–500
            // ms.
            adaptiveMs = Math.Min(500, Math.Max(50, FrameMs * 3 / 2));
            Note = "EX60 设备离开或未回应，等待自动重连。(" + e.Message + ")";
            Ex60Link.LogStatic(Note);
            if (!present()) { replugged = true; refreshAt = 0; }
            Close(present());
            Retry();
            return false;
        }
    }
    void Close(bool restore = true)
    {
        // The restore command is best effort, because the device may already be gone.
        if (restore && entered) try { Read([0x6b]); } catch { }
        try { io?.Dispose(); } catch { }
        io = null;
        active = false;
        entered = false;
        last = null;
    }
    public void Release()
    {
        Close(present());
        retryAt = 0;
        attempts = 0;
        replugged = false;
        refreshAt = 0;
    }
    internal static string LastState = "官方接口不提供灯光状态；请打开键盘灯光并调高亮度";
}
