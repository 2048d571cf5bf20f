/*
 * Drives a USB HID keyboard receiver or wired interface. It finds the device by vendor and product
 * ID, usage, output report length or product name, reads the battery level, and streams RGB
 * lighting frames. Every command goes out in the same 65-byte frame built by Frame. The link type
 * keeps one open HidStream and reopens it at most once a second after a failure. It can dither a
 * frame before sending, skips frames that have not changed, and sends a side-bar strip after the
 * main frame. HidProbe runs slow descriptor checks on pool tasks, caching results per device path
 * until the device list changes and backing off per VID:PID after timeouts.
 */
using System;
using System.Diagnostics;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 高精度等待:CreateWaitableTimerExW(高精度标志),创建或设置失败就在当前线程上自旋。
/// </summary>
static class Delay
{
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern nint CreateWaitableTimerExW(nint attr, string? name, uint flags, uint access);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern bool SetWaitableTimer(nint h, ref long due, int period, nint cb, nint arg, bool resume);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern uint WaitForSingleObject(nint h, uint ms);
    [System.ThreadStatic] static nint timer;
    [System.ThreadStatic] static bool tried;
    public static void Ms(double ms)
    {
        // The value is adjusted by GameEco.Gap first; a result of zero or less returns at once
        // with no wait.
        ms = GameEco.Gap(ms);
        if (ms <= 0) return;
        // The timer handle is per thread because the fields are ThreadStatic, and creation is
        // tried only once per thread, so a failure means that thread always spins.
        if (!tried)
        {
            tried = true;
            // Flag 2 asks for the high-resolution timer described in the summary above.
            try { timer = CreateWaitableTimerExW(System.IntPtr.Zero, null, 2, 0x1F0003); } catch { timer = System.IntPtr.Zero; }
        }
        if (timer != System.IntPtr.Zero)
        {
            // A negative due time is relative and counted in 100 ns units, so 1.5 ms becomes
            // -15000.
            long due = -(long)(ms * 10_000);
            // The wait is capped at 1000 ms. If SetWaitableTimer fails, control falls through to
            // the spin below.
            if (SetWaitableTimer(timer, ref due, 0, System.IntPtr.Zero, System.IntPtr.Zero, false))
            { WaitForSingleObject(timer, 1000); return; }
        }
        Spin(ms);
    }
    /// <summary>
    /// Busy-waits on a Stopwatch, yielding each pass, so it holds the CPU but lets other ready
    /// threads run.
    /// </summary>
    public static void Spin(double ms)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed.TotalMilliseconds < ms) System.Threading.Thread.Yield();
    }
}

/// <summary>
/// 按 usage / 输出报告长度 / 报告号 / 自定义条件 找 HID 设备。
/// </summary>
static class HidFind
{
    /// <summary>
    /// Returns the first enumerated device that passes every filter given; null filters are
    /// skipped. The report descriptor is read only when usage or reportId is asked for.
    /// </summary>
    public static HidDevice? Find(int vid, int pid, uint? usage = null, int? outLen = null, byte? reportId = null,
        System.Func<HidDevice, bool>? where = null)
    {
        foreach (var d in DeviceList.Local.GetHidDevices(vid, pid))
        {
            try
            {
                if (where != null && !where(d)) continue;
                if (outLen is int want && d.GetMaxOutputReportLength() != want) continue;
                if (usage != null || reportId != null)
                {
                    var rd = d.GetReportDescriptor();
                    // Matches when any device item lists the exact usage value, for example Usage
                    // 0x0001_0000.
                    if (usage != null && !rd.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(usage.Value))) continue;
                    if (reportId != null && !rd.OutputReports.Any(r => r.ReportID == reportId.Value)) continue;
                }
                return d;
            }
            catch { }
        }
        return null;
    }

    /// <summary>只枚举不开句柄,给常驻轮询用。</summary>
    public static bool Present(int vid, int pid)
    {
        try { return DeviceList.Local.GetHidDevices(vid, pid).Any(); }
        catch { return false; }
    }
}

/// <summary>
/// HID 描述符判断这事只允许做一次(见调用方)。主线程上跑它是这个项目两次卡死的来源:
/// GetReportDescriptor 在某个接口上一阻塞整个启动就挂住。几个硬性簿规:
/// 1. 结果按设备路径缓存(设备拔插才失效)
/// 2. 超时就当作"不是",后台任务不回收(回收就谁都不知道它松手没)
/// 3. 同一设备别并发跑两份
/// </summary>
static class HidProbe
{
    /// <summary>
    /// Set through Interlocked.Exchange so the Changed handler that calls Reset is attached only
    /// once.
    /// </summary>
    static int hooked;
    /// <summary>
    /// Clears cache, pending tasks and backoff; tasks already running are not stopped and simply
    /// finish unobserved.
    /// </summary>
    public static void Reset()
    { lock (lk) { verdict.Clear(); pending.Clear(); backoff.Clear(); } }

    static readonly object lk = new();
    static readonly System.Collections.Generic.Dictionary<string, bool> verdict = new();
    static readonly System.Collections.Generic.Dictionary<string, System.Threading.Tasks.Task<bool>> pending = new();
    static readonly System.Collections.Generic.Dictionary<string, (int n, System.DateTime until)> backoff = new();
    /// <summary>某个 VID:PID 反复超时或出错就按 10 秒/30 秒/120 秒先放过。</summary>
    static readonly int[] Steps = { 10, 30, 120 };

    /// <summary>
    /// 后台里用。要判断一个 HID 接口是不是官方软件自己的控制口。GetReportDescriptor
    /// 在某个接口上会一直阻塞,主线程上任何枚举都会跟着死掉(见调用方的说明)。
    /// </summary>
    public static bool Check(string tag, HidDevice d, System.Func<HidDevice, bool> judge, int timeoutMs = 1500)
    {
        if (System.Threading.Interlocked.Exchange(ref hooked, 1) == 0)
        {
            try { DeviceList.Local.Changed += (_, _) => Reset(); } catch { }
        }
        string path, sig;
        // path keys the verdict per tag and interface; sig keys backoff per tag and VID:PID, so
        // one slow interface backs off all its siblings.
        try { path = tag + "|" + d.DevicePath; sig = $"{tag}|{d.VendorID:X4}:{d.ProductID:X4}"; }
        catch { return false; }
        System.Threading.Tasks.Task<bool> run;
        bool start = false;
        lock (lk)
        {
            // A cached verdict wins even over backoff.
            if (verdict.TryGetValue(path, out var v)) return v;
            if (!pending.TryGetValue(path, out run))
            {
                // Backoff is checked only when no task is pending, so a late result from an
                // earlier timeout can still be picked up.
                if (backoff.TryGetValue(sig, out var bk) && System.DateTime.UtcNow < bk.until) return false;
                // judge runs on the thread pool and is never cancelled, even after a timeout.
                run = System.Threading.Tasks.Task.Run(() => judge(d));
                pending[path] = run;
                start = true;
            }
        }
        bool done = run.IsCompleted;
        // Only the caller that started the task waits. Later callers just read IsCompleted and
        // return false while it still runs.
        if (!done && start) { try { done = run.Wait(timeoutMs); } catch { done = true; } }
        lock (lk)
        {
            // A finished task leaves pending whether it succeeded or faulted.
            if (done) pending.Remove(path);
            // Only a successful result is cached; a faulted task falls through to backoff or
            // false.
            if (done && run.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
            { verdict[path] = run.Result; return run.Result; }
            if (!start)
            {
                // 这条是上轮超时留下的:结果沉淀到了才知道,不必记账
                return false;
            }
            // 超时或出错也记下来退避,否则下一轮轮询马上又在这里重来一遍
            var n = backoff.TryGetValue(sig, out var bk2) ? bk2.n + 1 : 1;
            // n=1 gives 10 s, n=2 gives 30 s, and n of 3 or more stays at 120 s.
            int tenor = Steps[Math.Min(n, Steps.Length) - 1];
            backoff[sig] = (n, System.DateTime.UtcNow.AddSeconds(tenor));
            KMLog.Write($"{tag} 判断 {sig.Split('|')[1]} 这个接口" +
                        (done ? "出错" : $"超过 {timeoutMs}ms 没结果") +
                        $"(第 {n} 次),{tenor} 秒内这个 VID:PID 先当不是", "[卡顿]");
            return false;
        }
    }
}

/// <summary>
/// Constants and helpers for one receiver VID:PID and its wired interface, shared by battery reads
/// and the lighting link.
/// </summary>
static class MCHOSE
{
    public const int Vid = 0x3837, Pid = 0x3033;    // 2.4G 接收器
    public const int WiredPid = 0x2020;             // 有线接口
    public const uint Usage = 0x0001_0000;

    public static bool Present() => HidFind.Present(Vid, Pid);

    /// <summary>
    /// 按产品名筛选:like 不为空时名字里必须含它,except 里任何一项出现就排除(不分大小写)。
    /// </summary>
    public static bool NameOK(HidDevice d, string? like, string[]? except)
    {
        // If the product name cannot be read it stays empty, so a non-empty like filter rejects
        // the device.
        string n = "";
        try { n = (d.GetProductName() ?? "").ToUpperInvariant(); } catch { }
        if (like != null && !n.Contains(like.ToUpperInvariant())) return false;
        if (except != null && except.Any(e => n.Contains(e.ToUpperInvariant()))) return false;
        return true;
    }

    /// <summary>
    /// With no name filters this falls back to plain enumeration.
    /// </summary>
    public static bool Present(string? like = null, string[]? except = null)
    {
        if (like == null && except == null) return Present();
        try { return DeviceList.Local.GetHidDevices(Vid, Pid).Any(d => NameOK(d, like, except)); }
        catch { return false; }
    }

    /// <summary>接收器在电脑上的产品名:标签显示"1 MCHOSE xxx",xxx 取这个。</summary>
    public static string ReceiverName()
    {
        try
        {
            // Strips a seven-character prefix and a five-character suffix; an empty result or any
            // exception gives the default name.
            var n = Find()?.GetProductName()?.Trim() ?? "";
            if (n.StartsWith("MCHOSE ")) n = n[7..];
            if (n.EndsWith(" 2.4G")) n = n[..^5];
            return n.Length > 0 ? n : "K99 V3";
        }
        catch { return "K99 V3"; }
    }

    /// <summary>
    /// 2.4G 接收器按名字排除的型号(同一 VID:PID 下不是 K99 的那些)。
    /// </summary>
    public static readonly string[] NotK99 = ["G87 V2", "G75 V2", "K87S"];

    /// <summary>有线接口在不在(只枚举)。</summary>
    public static bool WiredPresent()
    {
        return HidFind.Present(Vid, WiredPid);
    }
    /// <summary>最近一次读电量的诊断信息。</summary>
    public static string Diag = "(未扫描)";

    public static HidDevice? Find()
    {
        // 先按 usage 找,找不到再按 65 字节输出报告找。
        return HidFind.Find(Vid, Pid, Usage)
               ?? HidFind.Find(Vid, Pid, outLen: 65);
    }

    /// <summary>
    /// 65 字节帧:[0] 报告号 0,[1] 55,[2] cmd,[3] 00,[4] 负载字节和的低 8 位,负载从 [5] 起最多 60 字节。
    /// 电量回复:[1] AA [2] 05 [6] 00 [7] 00,[41] 低 7 位电量、最高位充电,[43] 模式。
    /// </summary>
    public static byte[] Frame(byte cmd, byte[] h)
    {
        // Byte 0 stays 0 as the report ID. For example, the battery query {56,0,0,0} gets checksum
        // byte 56.
        var f = new byte[65];
        f[1] = 0x55; f[2] = cmd;
        f[3] = 0;
        // The sum is taken over all of h, even bytes beyond the 60 that are copied below.
        f[4] = (byte)(h.Sum(b => b) & 0xFF);
        Array.Copy(h, 0, f, 5, Math.Min(h.Length, 60));
        return f;
    }

    /// <summary>
    /// Makes up to three write attempts, each followed by an 800 ms read window. A silent device
    /// therefore costs about 2.4 s before null is returned.
    /// </summary>
    public static (int pct, bool charging)? ReadBattery()
    {
        var d = Find();
        if (d == null) { Diag = "没有迈从接收器"; return null; }
        try
        {
            using var s = d.Open();
            s.ReadTimeout = 300;
            var q = Frame(5, new byte[] { 56, 0, 0, 0 });
            for (int tries = 0; tries < 3; tries++)
            {
                s.Write(q);
                // 写后最多读 800ms 等回复。
                var wait = System.DateTime.UtcNow.AddMilliseconds(800);
                // The buffer is sized to the device's largest input report so a single Read takes
                // a whole report.
                var r = new byte[d.GetMaxInputReportLength()];
                while (System.DateTime.UtcNow < wait)
                {
                    int n;
                    // A read timeout just re-checks the window; any other exception goes to the
                    // outer catch.
                    try { n = s.Read(r); } catch (System.TimeoutException) { continue; }
                    // Requiring at least 49 bytes keeps the reads of indexes 41 and 43 in range;
                    // any other report is ignored.
                    if (n >= 49 && r[1] == 0xAA && r[2] == 5 && r[6] == 0 && r[7] == 0)
                    {
                        int pct = r[41] & 0x7F;
                        // For example, 0xD5 gives 85% and charging.
                        bool chg = (r[41] >> 7) == 1;
                        Diag = $"电量{pct}% 模式{r[43]}";
                        // 电量 0 又没在充电:当作未连接,丢掉
                        if (pct == 0 && !chg) { Diag += " 读数为 0,当作未连接"; return null; }
                        return (pct, chg);
                    }
                }
            }
            Diag = "接收器没有应答(键盘可能在休眠)";
        }
        catch (Exception ex) { Diag = "打开接口失败: " + ex.Message; }
        return null;
    }
}

/// <summary>
/// 亮度抖动:把每个通道量化到 ditherStep 的整数倍,余数按每灯的累加器决定这一帧进不进一级。
/// 低于 MinC 的值不抖动;同一帧连续 Hold 次不变就原样返回。
/// </summary>
sealed class K99Dither
{
    /// <summary>低于这个值不抖动;同帧连续这么多次后停止抖动。</summary>
    const int MinC = 70, Hold = 36;
    /// <summary>
    /// Holds one accumulator per byte and is rebuilt whenever the frame length changes.
    /// </summary>
    double[] acc = Array.Empty<double>();
    byte[]? last;
    int same;
    public K99Dither() {}

    public byte[] Apply(byte[] rgb)
    {
        // A step of 0 or 1 turns dithering off and returns the input array itself.
        int step = Settings.Int("lights.k99.ditherStep", 0);
        int g = step == 0 ? 1 : step;
        if (g <= 1) return rgb;
        // 帧连续不变就不再累加,免得停住的画面还在闪
        if (last != null && rgb.AsSpan().SequenceEqual(last)) same++;
        else { same = 0; last = (byte[])rgb.Clone(); }
        if (same >= Hold) return rgb;
        if (acc.Length != rgb.Length)
        {
            acc = new double[rgb.Length];
            // 初相错开:同色的灯不在同一帧一起进级
            for (int i = 0; i < acc.Length; i++) { var f = i / 3 * 0.6180339887; acc[i] = f - Math.Floor(f); }
        }
        int maxLevel = 255 / g;
        // Works on a copy so the caller's array is not changed; skipped channels keep their input
        // value.
        var f2 = (byte[])rgb.Clone();
        for (int i = 0; i < rgb.Length; i++)
        {
            int v = rgb[i]; if (v < MinC) continue;
            // Example with g=8 and v=100: lo=12 and frac=0.5, so the output alternates between 104
            // and 96 and averages 100.
            int lo = v / g; double frac = (double)(v - lo * g) / g;
            // For example, with g=8, maxLevel is 31, so v=250 (lo=31) passes through unchanged.
            if (lo >= maxLevel || frac <= 0) continue;   // 最大级不再进
            acc[i] += frac;
            if (acc[i] >= 1.0) { acc[i] -= 1.0; f2[i] = (byte)Math.Min(255, (lo + 1) * g); }
            else f2[i] = (byte)(lo * g);
        }
        return f2;
    }
}

/// <summary>
/// 灯效下发:把 RGB 帧分块写进接收器或有线接口,有线每包等应答,侧灯条另发。
/// 帧没变且离上次发送不久就跳过。
/// </summary>
sealed class K99Link : IFrameLink
{
    readonly int vid; readonly int pid;
    readonly K99Dither? dither;
    /// <summary>
    /// A sampler for the side bar and a predicate that says whether the bar is on right now.
    /// </summary>
    public (SideSampler, System.Func<bool>)? Side;
    bool sideLogged;
    /// <summary>
    /// Polled at most every two seconds by Send; true makes the link give up the device.
    /// </summary>
    readonly System.Func<bool>? yieldTo;
    bool yielding;
    System.DateTime lastYieldCheck = System.DateTime.MinValue;
    System.DateTime lastTry = System.DateTime.MinValue;
    HidStream? stream; readonly string? like; readonly string[]? unlike;
    /// <summary>
    /// The name filter is added only when like or unlike is set. Three searches run in turn: vendor
    /// usage, then 0xFF000001, then 65-byte output reports.
    /// </summary>
    HidDevice? FindDev()
    {
        var okName = (like == null && unlike == null) ? null
                     : new System.Func<HidDevice, bool>(d => MCHOSE.NameOK(d, like, unlike));
        // 先按 MCHOSE 的 usage 找,再按 0xFF000001 找,最后按 65 字节输出报告找。
        return HidFind.Find(vid, pid, MCHOSE.Usage, where: okName)
               ?? HidFind.Find(vid, pid, 0xFF000001, where: okName)
               ?? HidFind.Find(vid, pid, outLen: 65, where: okName);
    }
    public K99Link(int vid = MCHOSE.Vid, int pid = MCHOSE.Pid, Func<bool>? yieldTo = null,
                   string? like = null, string[]? unlike = null, bool dither = false)
    { this.vid = vid; this.pid = pid; this.yieldTo = yieldTo; this.like = like; this.unlike = unlike;
      this.dither = dither ? new K99Dither() : null; }
    public bool Connected => stream != null;
    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Limits open attempts to one per second, so a missing device costs little per frame.
        if ((System.DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = System.DateTime.UtcNow;
        try { stream = FindDev()?.Open(); if (stream != null) { stream.WriteTimeout = 200; stream.ReadTimeout = 20; } }
        catch { stream = null; }
        return stream != null;
    }
    /// <summary>
    /// Also clears the acknowledgment state, so a new connection learns again whether its firmware
    /// replies.
    /// </summary>
    public void Drop() { try { stream?.Dispose(); } catch { } stream = null; prevFrame = null; gotAck = false; noAckPk = 0; shortAck = false; }
    /// <summary>
    /// Does nothing, unlike Drop, which closes the handle.
    /// </summary>
    public void Release() {}
    public void Reset() => Drop();

    byte[]? prevFrame;
    System.DateTime prevAt;
    /// <summary>
    /// Reused for every read so waiting for an acknowledgment allocates nothing.
    /// </summary>
    readonly byte[] ackBuf = new byte[65];

    // 有的固件不回 AA DD 应答:连上后一直没应答就改成每包只短等,收到过一次就恢复满等。
    bool gotAck, shortAck;
    int noAckPk;

    void NoteAck(bool ok)
    {
        if (ok)
        {
            gotAck = true;
            if (shortAck)
            {
                shortAck = false;
                SideBar.Log($"[{vid:X4}:{pid:X4}] 收到应答了,恢复每包等应答最多 20ms");
            }
            return;
        }
        // Switches to short waits after 16 misses in a row, but only if no acknowledgment was ever
        // seen since the last Drop.
        if (!gotAck && !shortAck && ++noAckPk >= 16)
        {
            shortAck = true;
            SideBar.Log($"[{vid:X4}:{pid:X4}] 连上后 {noAckPk} 包都没等到 AA DD 应答(固件可能不回):改成每包只等 3ms,免得一帧拖到 160ms");
        }
    }
    /// <summary>
    /// Reads until a reply with AA and code 220, 221 or 223 arrives or the wait ends. Other reports
    /// are thrown away, and a read timeout ends the wait early.
    /// </summary>
    bool WaitAck()
    {
        int patience = shortAck ? 3 : 20;
        try { if (stream!.ReadTimeout != patience) stream.ReadTimeout = patience; } catch { }
        var end = System.DateTime.UtcNow.AddMilliseconds(patience);
        while (System.DateTime.UtcNow < end)
        {
            try
            {
                if (stream!.Read(ackBuf) > 2 && ackBuf[1] == 0xAA && (ackBuf[2] == 220 || ackBuf[2] == 221 || ackBuf[2] == 223)) return true;
            }
            catch (System.TimeoutException) { break; }
        }
        return false;
    }
    /// <summary>
    /// Colors come from the sampler, built from the main frame. Their offsets are byte positions
    /// starting at bar.Start*3.
    /// </summary>
    void SendSide(SideSampler sm, byte[] main, bool wired, int chunk)
    {
        var cols = sm.Colors(main);
        var bar = sm.Bar;
        for (int i = 0; i < cols.Length; i += chunk)
        {
            int n = Math.Min(chunk, cols.Length - i);
            // 有线:最后一包不足 chunk 就往回挪,凑满一包
            if (wired && n < chunk && cols.Length >= chunk) { i = cols.Length - chunk; n = chunk; }
            int off = bar.Start * 3 + i;
            var pkt = new byte[4 + n];
            pkt[0] = (byte)n;           // len,不是灯数
            // The offset is little-endian; Start=100 and i=0 give off 300, so bytes 44 and 1.
            pkt[1] = (byte)(off & 0xFF);
            pkt[2] = (byte)(off >> 8);
            Array.Copy(cols, i, pkt, 4, n);
            stream!.Write(MCHOSE.Frame((byte)bar.Cmd, pkt));
            // 有线每包等应答,2.4G 不等
            string ack = "不等应答(接收器)";
            // Side-bar replies are not passed to NoteAck, so they do not change the short-wait
            // mode.
            if (wired) ack = WaitAck() ? "收到应答" : "20ms 内没等到应答";
            if (!sideLogged) { sideLogged = true; SideBar.Log($"[{vid:X4}:{pid:X4}] 侧灯条首帧:cmd {bar.Cmd},{bar.Count} 灯,灯号起点 {bar.Start}(offset {off}),首包 {n} 字节,{ack}"); }
        }
    }
    /// <summary>
    /// Returns false while yielding, while unopened, or after a failed write; returns true when the
    /// frame is sent or skipped as unchanged.
    /// </summary>
    public bool Send(byte[] rgb)
    {
        // 每 2 秒问一次要不要让出设备
        if (yieldTo != null && (System.DateTime.UtcNow - lastYieldCheck).TotalSeconds > 2)
        {
            lastYieldCheck = System.DateTime.UtcNow;
            bool y = false; try { y = yieldTo(); } catch { }
            // 刚让出去时释放句柄
            if (y && !yielding) Drop();
            yielding = y;
        }
        if (yielding) return false;
        if (!EnsureOpen()) return false;
        // 侧灯条:开着且走 221 时主帧只发到侧灯起点之前;走 223 且起点大于 0 时也截到起点
        var sd = Side;
        bool sideOn = sd.HasValue && sd.Value.Item2();
        if (sideOn && sd!.Value.Item1.Bar.Cmd == 221 && rgb.Length > sd.Value.Item1.Bar.Start * 3)
            rgb = rgb[..(sd.Value.Item1.Bar.Start * 3)];
        // This cut to the side-bar start applies whether or not the side bar is switched on.
        if (sd.HasValue && sd.Value.Item1.Bar.Cmd == 223 && sd.Value.Item1.Bar.Start > 0 && rgb.Length > sd.Value.Item1.Bar.Start * 3)
            rgb = rgb[..(sd.Value.Item1.Bar.Start * 3)];
        if (dither != null) rgb = dither.Apply(rgb);
        // 灯没变且离上次发送不久:跳过整套写入和应答等待
        if (prevFrame != null && rgb.AsSpan().SequenceEqual(prevFrame) && (System.DateTime.UtcNow - prevAt).TotalSeconds < GameEco.Stretch(0.3, 0.6)) return true;
        try
        {
            // 2.4G 接收器每包 48 字节,有线接口每包 54 字节
            bool wired = !(vid == MCHOSE.Vid && pid == MCHOSE.Pid);
            int chunk = wired ? 54 : 48;
            for (int i = 0; i < rgb.Length; i += chunk)
            {
                int n = Math.Min(chunk, rgb.Length - i);
                // Same tail handling as the side bar: 300 bytes sends the last packet at 246 with
                // 54 bytes.
                if (wired && n < chunk && rgb.Length >= chunk) { i = rgb.Length - chunk; n = chunk; }
                var pkt = new byte[4 + n];
                pkt[0] = (byte)n;
                pkt[1] = (byte)(i & 0xFF);
                pkt[2] = (byte)(i >> 8);
                Array.Copy(rgb, i, pkt, 4, n);
                stream!.Write(MCHOSE.Frame(221, pkt));
                // 有线每包等应答
                if (wired) NoteAck(WaitAck());
            }
            // Saved before the side bar is sent, so a side-bar failure drops the link but still
            // leaves this frame recorded.
            prevFrame = (byte[])rgb.Clone(); prevAt = System.DateTime.UtcNow;
            if (sideOn) SendSide(sd!.Value.Item1, rgb, wired, chunk);
            return true;
        }
        catch { Drop(); return false; }
    }
}
