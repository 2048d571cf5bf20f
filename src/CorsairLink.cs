/*
 * Drives a keyboard's HID lighting interface one frame at a time. Send opens the device when
 * needed (at most one attempt per second) and runs the model-specific Start handshake once per
 * connection. It then converts RGB to the device layout, skips frames identical to the last one
 * sent, and pushes the rest. Subclasses supply device lookup, frame conversion, handshake, push
 * and stop. The K70 variant writes fixed 64-byte reports, while the K100 variant writes a
 * length-prefixed buffer in packets and waits for replies from a background reader thread.
 */
using System.IO;
using HidSharp;

namespace DeviceBattery;

/// <summary>把一帧 RGB 写进键盘的 HID 灯光接口(帧没变就不发),每 10 秒记一条发送统计。</summary>
internal abstract class CorsairLink(string tag) : IFrameLink
{
    /// <summary>
    /// Send and Release both take this lock, so the stream, handshake state, last frame and
    /// statistics are only touched by one caller at a time.
    /// </summary>
    protected readonly object io = new();
    protected readonly string tag = tag;
    protected HidStream? stream;
    protected int outLen;
    protected bool started;
    /// <summary>
    /// Throttles open attempts. A failed Start moves it 2 s into the future, so the next attempt
    /// waits about 3 s instead of 1 s.
    /// </summary>
    DateTime lastTry = DateTime.MinValue;
    protected DateTime lastSend = DateTime.MinValue;
    protected byte[]? prev;
    /// <summary>
    /// Keeps the "cannot open" message to one log line until an open succeeds and clears it.
    /// </summary>
    bool loggedFail;

    protected abstract HidDevice? FindDev();
    protected abstract bool Start();
    protected abstract bool PushFrame(byte[] hw);
    protected abstract void Stop();
    protected abstract byte[] HwFrame(byte[] rgb);

    public bool Connected => stream != null;
    public int FrameMs => 33;
    /// <summary>
    /// Appends to lights.log under the local application data folder. Every exception is swallowed
    /// so that logging can never break a send.
    /// </summary>
    protected void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }

    virtual protected void OnOpen(HidDevice d) { }

    virtual protected void Idle() { }

    /// <summary>
    /// Clearing started and prev as well as the stream makes the next Send reopen, rerun Start and
    /// push a full frame rather than skipping it.
    /// </summary>
    virtual protected void Drop() { try { stream?.Dispose(); } catch { } stream = null; started = false; prev = null; }

    /// <summary>
    /// Returns true at once while a stream exists. On a fresh open it resets the per-connection
    /// state and statistics, reads the output report length (which includes the report ID byte) and
    /// lets the subclass hook in through OnOpen.
    /// </summary>
    bool EnsureOpen()
    {
        if (stream != null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        var dev = FindDev();
        try { stream = dev?.Open(); } catch { stream = null; }
        if (stream == null)
        {
            if (!loggedFail) { loggedFail = true; var who = Corsair.IcueSeen(); Log("找不到 / 打不开灯光接口(只支持插线;先完全退出 iCUE 并停掉 Corsair 服务)" + (who != null ? ",正在运行:" + who : "")); }
            return false;
        }
        // A 300 ms write timeout turns a stalled write into an exception instead of holding the
        // lock indefinitely.
        stream.WriteTimeout = 300;
        outLen = dev!.GetMaxOutputReportLength();
        loggedFail = false; started = false; prev = null;
        cnt = skip = 0; sum = mx = 0; stLines = 0; stAt = DateTime.UtcNow;
        var seen = Corsair.IcueSeen();
        Log($"灯光接口已连上(1B1C:{dev.ProductID:X4},Output {outLen} 字节含报告号,测试版){dev.DevicePath}" + (seen != null ? ";⚠\uFE0F 检测到 " + seen + " 在运行,会抢灯,请完全退出 iCUE 并停掉 Corsair 服务" : ""));
        OnOpen(dev);
        return true;
    }

    /// <summary>
    /// Returns false when there is no device, the handshake fails or the push fails. A skipped
    /// duplicate frame counts as success.
    /// </summary>
    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            if (!started)
            {
                if (!Start()) { Drop(); lastTry = DateTime.UtcNow.AddSeconds(2); return false; }
                started = true; prev = null;
            }
            var hw = HwFrame(rgb);
            // Compares the converted hardware frame, not the RGB input. Skipped frames still call
            // Idle, which is how the K100 keepalive runs while the picture is static.
            if (prev != null && hw.AsSpan().SequenceEqual(prev)) { skip++; Idle(); Stat(); return true; }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // prev is left unchanged on failure, so the same frame is not treated as a duplicate
            // and is retried on the next call.
            if (!PushFrame(hw)) { Stat(); return false; }
            var ms = sw.Elapsed.TotalMilliseconds;
            prev = hw; lastSend = DateTime.UtcNow;
            cnt++; sum += ms; mx = Math.Max(mx, ms);
            Stat();
            return true;
        }
    }

    int cnt, skip, stLines;
    double sum, mx;
    DateTime stAt = DateTime.UtcNow, stLast = DateTime.MinValue;
    protected string stExtra = "";
    /// <summary>
    /// Each window lasts at least 10 s, and its counters reset whether or not it is logged. The
    /// first 6 windows are logged; after that a window is logged only once 300 s have passed since
    /// the last log line. Example: 360 frames in a 12 s window logs 30.0 frames/s.
    /// </summary>
    void Stat()
    {
        var sec = (DateTime.UtcNow - stAt).TotalSeconds;
        if (sec < 10) return;
        if (stLines < 6 || (DateTime.UtcNow - stLast).TotalSeconds >= 300)   // 头 6 条每 10 秒一条,之后每 5 分钟一条
        {
            Log($"10 秒统计:发 {cnt} 帧({cnt / sec:F1} 帧/秒),没变跳过 {skip},每帧发送耗时 平均 {(cnt > 0 ? sum / cnt : 0):F1}ms 最长 {mx:F1}ms{stExtra}");
            stLines++;
            stLast = DateTime.UtcNow;
        }
        cnt = skip = 0; sum = mx = 0; stAt = DateTime.UtcNow; stExtra = "";
    }

    /// <summary>
    /// Stop is only sent when the handshake has completed. The connection is dropped either way.
    /// </summary>
    public void Release()
    {
        lock (io)
        {
            if (stream != null && started)
            {
                try { Stop(); Log("停止:已交还键盘自带灯效"); }
                catch (Exception e) { Log("停止失败:" + e.Message); }
            }
            Drop();
        }
    }
}

internal sealed class CorsairK70Link : CorsairLink
{
    readonly Corsair.Map map = Corsair.K70Map;
    readonly Func<HidDevice?> find = Corsair.K70Find;

    public CorsairK70Link() : base("corsair-k70mk2") { }
    /// <summary>
    /// Lets the same K70 protocol run with another key map, log tag and device finder.
    /// </summary>
    public CorsairK70Link(Corsair.Map map, string tag, Func<HidDevice?> find) : base(tag) { this.map = map; this.find = find; }

    protected override HidDevice? FindDev() => find();
    protected override byte[] HwFrame(byte[] rgb) => Corsair.HwFrame(map, rgb);

    static byte[] Pad(params byte[] b) { var r = new byte[64]; Array.Copy(b, r, Math.Min(64, b.Length)); return r; }

    /// <summary>
    /// The whole batch is checked by K70Allowed before anything is written. Each report goes after
    /// a leading zero byte in a buffer of at least 65 bytes, with 1 ms between reports. A write
    /// error drops the connection and abandons the rest of the batch.
    /// </summary>
    bool Write(IList<byte[]> ps)
    {
        if (!Corsair.K70Allowed(ps)) { Log("白名单拦下一批包,不发:" + string.Join(" | ", ps.Select(p => Corsair.Hex(p, 5)))); return false; }
        if (stream == null) return false;
        var first = true;
        foreach (var p in ps)
        {
            if (!first) Thread.Sleep(1);
            first = false;
            var buf = new byte[Math.Max(65, outLen)];
            Array.Copy(p, 0, buf, 1, 64);
            try { stream.Write(buf); } catch (Exception e) { Log($"发送失败({Corsair.Hex(p, 5)}):{e.Message},断开重连;iCUE 开着的话先完全退出"); Drop(); return false; }
        }
        return true;
    }

    /// <summary>
    /// Sends the 0E 01 query up to 5 times, reading for 200 ms each time with 50 ms between
    /// attempts. A missing reply is only logged; success depends solely on the 07 05 02 00 03
    /// write.
    /// </summary>
    protected override bool Start()
    {
        string? ver = null;
        for (int attempt = 0; attempt < 5 && ver == null; attempt++)
        {
            if (!Write([Pad(14, 1)])) return false;      // 读固件信息,每次留 200ms 等回包
            var us = DateTime.UtcNow.AddMilliseconds(200);
            var rd = new byte[Math.Max(65, stream!.Device.GetMaxInputReportLength())];
            int oldTimeout = stream.ReadTimeout;
            stream.ReadTimeout = 200;
            try
            {
                while (ver == null && DateTime.UtcNow < us)
                {
                    int r = stream.Read(rd, 0, rd.Length);
                    // The reply is matched after the report ID byte at index 0, and the first 24
                    // bytes are kept for the log.
                    if (r >= 3 && rd[1] == 0x0E && rd[2] == 0x01 && ver == null) ver = Corsair.Hex(rd.Skip(1).ToArray(), 24);
                }
            }
            catch { } finally { stream.ReadTimeout = oldTimeout; }
            if (ver == null) Thread.Sleep(50);
        }
        Log("读固件信息 0E 01:" + (ver ?? "5 次都没回包(继续进软件模式)"));
        var ok = Write([Pad(7, 5, 2, 0, 3)]);
        Log("进软件控制 07 05 02 00 03 " + (ok ? "已发(只发这一条,不发 07 04 02 / 07 40,待实测灯能不能受控)" : "失败"));
        return ok;
    }

    /// <summary>
    /// Splits the frame into three planes by taking every third byte at offset ch, up to 144 keys.
    /// Each plane goes out as 60 + 60 + 24 bytes, followed by a 07 28 report carrying the channel
    /// number 1–3. That makes 12 reports in one batch. A 300-byte frame fills 100 entries per
    /// plane, and the rest stay zero.
    /// </summary>
    protected override bool PushFrame(byte[] hw)
    {
        var reports = new List<byte[]>(12);
        for (int ch = 0; ch < 3; ch++)
        {
            var ch_ = new byte[144];
            for (int i = 0; i < Math.Min(144, hw.Length / 3); i++) ch_[i] = hw[i * 3 + ch];
            reports.Add(Pad([0x7f, 1, 60, 0, .. ch_.Take(60)]));
            reports.Add(Pad([0x7f, 2, 60, 0, .. ch_.Skip(60).Take(60)]));
            reports.Add(Pad([0x7f, 3, 24, 0, .. ch_.Skip(120).Take(24)]));
            reports.Add(Pad([0x07, 0x28, (byte)(ch + 1), 3, (byte)(ch == 2 ? 2 : 1)]));
        }
        return Write(reports);
    }

    protected override void Stop()
    {
        Write([Pad(7, 5, 1, 0, 3)]);
        Write([Pad(7, 4, 1)]);
    }
}

/// <summary>K100:读设备模式、设软件模式、开灯光资源 0x22(句柄 0),帧按输出报告长度分包写,读线程收回包。</summary>
internal sealed class CorsairK100Link : CorsairLink
{
    readonly Corsair.Map map = Corsair.K100Map;

    /// <summary>
    /// Written by the reader thread and read by Ask after replyEv is signalled.
    /// </summary>
    byte[]? reply;
    readonly ManualResetEventSlim replyEv = new(false);
    Thread? reader;
    /// <summary>
    /// Payload length without the report ID byte. It stays 1024 until OnOpen sets it to outLen − 1;
    /// for example, outLen 65 gives 64, which triggers the short-report log.
    /// </summary>
    int outN = 1024;
    /// <summary>
    /// These counters reset in Start, so the figures in stExtra accumulate over the whole
    /// connection. badLogged caps the error logging at 5 lines.
    /// </summary>
    int timeouts, bad, badLogged;

    public CorsairK100Link() : base("corsair-k100") { }

    protected override HidDevice? FindDev() => Corsair.K100Find();
    protected override byte[] HwFrame(byte[] rgb) => Corsair.HwFrame(map, rgb);

    protected override void OnOpen(HidDevice d)
    {
        outN = outLen - 1;
        if (outN < 588) Log($"Output 报告 {outN} 字节,比 588 短,分包发");
        // Reads block indefinitely on the dedicated thread. The thread holds the stream it was
        // started with and exits once a read throws anything other than TimeoutException.
        stream!.ReadTimeout = -1;
        var s = stream; int inLen = 1025; try { inLen = Math.Max(65, d.GetMaxInputReportLength()); } catch { }
        reader = new Thread(() => ReadLoop(s, inLen)) { IsBackground = true, Name = "corsair-k100.read" };
        reader.Start();
    }

    /// <summary>
    /// Ignores reads shorter than 4 bytes. Otherwise it strips the leading report ID byte, keeps
    /// only the latest reply and signals Ask.
    /// </summary>
    void ReadLoop(HidStream s, int inLen)
    {
        var b = new byte[inLen];
        while (true)
        {
            int n;
            try { n = s.Read(b); } catch (TimeoutException) { continue; } catch { break; }
            if (n >= 4)
            {
                reply = b.Skip(1).Take(n - 1).ToArray();
                replyEv.Set();
            }
        }
    }

    byte[] Pad(byte[] b) { var r = new byte[outN]; Array.Copy(b, r, Math.Min(outN, b.Length)); return r; }

    /// <summary>
    /// Clears the event and the reply before writing so an earlier answer is not taken for this
    /// one. Returns null when the packet is blocked, there is no stream, the write fails or no
    /// reply arrives within waitMs.
    /// </summary>
    byte[]? Ask(byte[] b, int waitMs = 100)
    {
        var p = Pad(b);
        if (!Corsair.K100Allowed(p)) { Log("白名单拦下一包,不发:" + Corsair.Hex(p, 8)); return null; }
        if (stream == null) return null;
        replyEv.Reset();
        reply = null;
        var buf = new byte[outN + 1];
        Array.Copy(p, 0, buf, 1, outN);
        try { stream.Write(buf); } catch (Exception e) { Log($"发送失败({Corsair.Hex(p, 4)}):{e.Message},断开重连;iCUE 开着的话先完全退出"); Drop(); return null; }
        if (!replyEv.Wait(waitMs)) return null;
        return reply;
    }

    /// <summary>
    /// Shows the third reply byte as a hex status, or "?" when the reply is too short to have one.
    /// </summary>
    static string St(byte[]? r) => r == null ? "没回" : r.Length <= 2 ? "?" : r[2].ToString("X2");

    protected override bool Start()
    {
        var mode = Ask([8, 2, 3, 0], 300);
        var soft = Ask([8, 1, 3, 0, 2], 300);
        var open = Ask([8, 0x0D, 0, 0x22], 300);
        string again = "";
        // If opening resource 0x22 got no reply or a nonzero status, handle 0 is closed and the
        // open is retried once.
        if (stream != null && (open == null || open.Length > 2 && open[2] != 0))
        {
            var close = Ask([8, 5, 1, 0], 300);
            open = Ask([8, 0x0D, 0, 0x22], 300);
            again = ",句柄 0 先关(" + St(close) + ")再开";
        }
        Log($"进软件模式:读模式 {(mode == null ? "没回" : Corsair.Hex(mode, 6))}(1 硬件 / 2 软件),设软件 {St(soft)},开灯光资源 0x22 {St(open)}{again}");
        if (stream == null || open == null || open.Length <= 2 || open[2] != 0)
        {
            var who = Corsair.IcueSeen();
            Log("开灯光资源失败:先完全退出 iCUE(还要停 Corsair 服务)再试" + (who != null ? ",正在运行:" + who : ""));
            // On failure, a request for mode 1 is sent before returning false.
            if (stream != null) Ask([8, 1, 3, 0, 1], 300);
            return false;
        }
        timeouts = bad = badLogged = 0;
        return true;
    }

    /// <summary>
    /// Prefixes 12 00 to the frame. The first packet carries 08 06 00, the 4-byte little-endian
    /// total length and up to outN − 7 data bytes; continuation packets carry 08 07 00 and up to
    /// outN − 3 data bytes. With outN 64 and a 300-byte frame (302 bytes of data), the split is 57
    /// + 61 + 61 + 61 + 61 + 1, which makes 6 packets.
    /// </summary>
    protected override bool PushFrame(byte[] hw)
    {
        var data = new byte[] { 0x12, 0 }.Concat(hw).ToArray();
        uint len = (uint)data.Length;
        var packets = new List<byte[]>();
        int firstLen = outN - 7;
        packets.Add([8, 6, 0, (byte)len, (byte)(len >> 8), (byte)(len >> 16), (byte)(len >> 24), .. data.Take(firstLen)]);
        int pos = Math.Min(firstLen, data.Length);
        while (pos < data.Length)
        {
            int n = Math.Min(outN - 3, data.Length - pos);
            packets.Add([8, 7, 0, .. data.Skip(pos).Take(n)]);
            pos += n;
        }
        foreach (var p in packets)
        {
            // Missing or error replies are only counted. The push fails only when the stream has
            // been dropped.
            var r = Ask(p, 100);
            if (stream == null) return false;
            if (r == null) timeouts++;
            else if (r.Length > 2 && r[2] != 0)
            {
                bad++;
                if (badLogged < 5) { badLogged++; Log("写帧回包异常 " + Corsair.Hex(r, 8) + "(iCUE 开着的话先完全退出)"); }
            }
        }
        stExtra = timeouts + bad > 0 ? $",回包超时 {timeouts} 出错 {bad}" : "";
        return true;
    }

    /// <summary>
    /// Once more than 50 s pass without a real frame, sends 08 12. lastSend is reset whether or not
    /// a reply arrives, so this fires about every 50 s.
    /// </summary>
    protected override void Idle()
    {
        if ((DateTime.UtcNow - lastSend).TotalSeconds <= 50) return;
        var r = Ask([8, 0x12], 100);
        lastSend = DateTime.UtcNow;
        if (r == null) Log("保活 08 12 没回包");
    }

    /// <summary>
    /// Closes handle 0 first, then asks for mode 1, and logs both statuses.
    /// </summary>
    protected override void Stop()
    {
        var close = Ask([8, 5, 1, 0], 300);
        var hard = Ask([8, 1, 3, 0, 1], 300);
        Log("关句柄 0 " + St(close) + ",回硬件模式 " + St(hard));
    }
}
