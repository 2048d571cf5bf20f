using System;
using System.Linq;

namespace DeviceBattery;

static class EvModes
{
    /// <summary>
    /// Written by each OfficialRunning call and readable from other threads: null when no known
    /// vendor tool was found, otherwise the hit names joined with "、".
    /// </summary>
    public static volatile string OfficialSeen;
    public const string Hint = "用之前先退出官方驱动 / ATK HUB(任务管理器里也别有 game-power-service.exe、AudioRecord.exe),不然两边抢着写灯会闪";

    /// <summary>
    /// Unknown board ids give null, so callers must handle a board with no software-mode support.
    /// </summary>
    public static EvSoftMode Of(string boardId) => boardId switch
    {
        "geekelite-lio87" => Lio87,
        "atk-v75x" => V75x,
        "vgn-s99" => S99,
        "vgn98" => V98,
        "atk-z87" => Z87,
        "atk-z87v2" => Z87V2,
        "ajazz-ak966" => Ak966,
        _ => null,
    };

    public static readonly EvSoftMode Lio87 = new(EvLayout.Lio87, EvStream.Lio87, "lio87.pendingMode", "Lio87", DeviceBattery.Lio87.Find);
    public static readonly EvSoftMode V75x = new(EvLayout.V75x, EvStream.V75x, "v75x.pendingMode", "V75X", AtkV75x.Find);
    public static readonly EvSoftMode S99 = new(EvLayout.S99, EvStream.S99, "vgn-s99.pendingMode", "VGN S99", Vgn98.S99Port);
    public static readonly EvSoftMode V98 = new(EvLayout.V98, EvStream.V98, "vgn98.pendingMode", "V98Pro", () => Vgn98.Find(false));
    public static readonly EvSoftMode Crush80 = new(EvLayout.Crush80, EvStream.Crush80, "crush80.pendingMode", "Crush 80", DeviceBattery.Crush80.Find);
    public static readonly EvSoftMode Z87 = new(EvLayout.Z87, EvStream.Z87, "z87.pendingMode", "Z87", () => AtkZ87.Find(false));
    public static readonly EvSoftMode Z87V2 = new(EvLayout.Z87V2, EvStream.Z87, "z87v2.pendingMode", "Z87Pro V2", () => AtkZ87.Find(true));
    public static readonly EvSoftMode Ak966 = new(EvLayout.Ak966, EvStream.Ak966, "ajazz-ak966.pendingMode", "AK966", AjazzAk966.Find);
    public static readonly EvSoftMode[] All = [Lio87, V75x, V98, S99, Z87, Z87V2, Ak966];

    /// <summary>
    /// Never throws. A failed process enumeration leaves the name list partial or empty, and the
    /// hits are still computed from whatever was collected.
    /// </summary>
    public static System.Collections.Generic.List<string> OfficialRunning()
    {
        var names = new System.Collections.Generic.List<string>();
        try
        {
            foreach (var p in System.Diagnostics.Process.GetProcesses())
                using (p)
                    try { names.Add(p.ProcessName); }
                    catch { }
        }
        catch { }
        var hits = Lio87Proto.OfficialHits(names);
        OfficialSeen = hits.Count == 0 ? null : string.Join("、", hits);
        return hits;
    }
}

/// <summary>
/// 按 0x12 包把整帧颜色推给键盘灯光接口。
/// 一帧(384) → 6 包 × 56 + 末包 48,包间 1ms;一问一答时每包等回包,回包 FE / FF 整帧放弃停 200ms。
/// </summary>
sealed class Vgn98Link : IFrameLink
{
    public bool TypingYieldUsesActivity => true;

    void FrameDiag(byte[] fd, int bytes)
    {
        // Only layouts with WhiteAt >= 0 are logged, and a null mode counts as no.
        // Short-circuiting means diagN counts only those frames, so frames 1 and 100 after each
        // connect are logged.
        if (!(mode?.L.WhiteAt >= 0) || ++diagN is not (1 or 100)) return;
        // Capped at fd.Length / 3 LEDs so a short frame cannot index past its end.
        var head = string.Join(" ", Enumerable.Range(0, Math.Min(8, fd.Length / 3)).Select(i => $"{fd[i * 3]:X2}{fd[i * 3 + 1]:X2}{fd[i * 3 + 2]:X2}"));
        Log($"连上后第 {diagN} 帧:前 8 颗灯 RGB(打包前,已过颜色校正){head};0x12 第 1 包 {Lio87Proto.Hex(Lio87Proto.StreamPkt(fd, 0, bytes), -1)};第 2 包 {Lio87Proto.Hex(Lio87Proto.StreamPkt(fd, 1, bytes), -1)}");
    }

    HidSharp.HidStream stream;
    bool logged;
    byte[] prev;
    System.DateTime lastTry = System.DateTime.MinValue, lastSent = System.DateTime.MinValue;

    readonly System.Func<HidSharp.HidDevice> find;
    readonly string tag;
    int diagN;
    readonly bool fullLast;
    public Vgn98Link(bool v2) : this(() => Vgn98.Find(v2), "vgn98", false) { }
    public Vgn98Link(System.Func<HidSharp.HidDevice> find, string tag, bool fullLast)
    {
        this.find = find;
        this.tag = tag;
        this.fullLast = fullLast;
        // The wait timer exists only when fullLast is true. Every path that calls wait.Ms or reads
        // wait.HighRes is reached only by a fullLast link.
        if (fullLast) wait = new HiResWait();
    }
    readonly EvSoftMode mode;
    public Vgn98Link(EvSoftMode m) : this(m.Find, m.L.Tag, true) { mode = m; }
    public Vgn98Link(EvStream s, string tag, System.Func<HidSharp.HidDevice> find) : this(find, tag, true) { plain = s; }
    readonly EvStream plain;

    public bool Connected => stream != null;
    public int FrameMs => fullLast ? 10 : 25;
    public bool SelfPaced => fullLast;
    const double PaceMs = 33;

    readonly HiResWait wait;
    long frameAt, doneAt;
    (int cfg, byte status)? soft;          // 停止时写回的配置 + 原灯效
    /// <summary>
    /// -1 means no confirmed 0xFE profile. While it is negative, the mode path sends nothing and
    /// still returns true.
    /// </summary>
    int feP = -1;
    long probeAt, lastProbeTry;
    bool loggedNoFE, loggedYield;
    int probeFails;
    bool ack, strictOff, everReplied, needDrain;
    int noReplyFrames, offMiss;
    long backoffUntil;
    int sAbandon, sTimeout, sErr, sFrames, sLines;      // 每 10 秒一行
    long sAt;
    double sSend, sSendMax, sGap, sGapMax;
    readonly System.Collections.Generic.List<double> lat = [];
    byte[] rxBuf;

    void Log(string s)
    {
        try
        {
            var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Peldera");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "lights.log"), $"[{System.DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Reopen attempts are limited to one per second; in between, this returns false without
        // touching the device.
        if ((System.DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = System.DateTime.UtcNow;
        try { stream = find()?.Open(); } catch { stream = null; }
        if (stream == null)
        {
            // The not-found message is logged once, until a successful open clears logged again.
            if (!logged)
            {
                logged = true;
                var noDev = false;
                if (tag == EvLayout.Ak966.Tag)
                    try { noDev = System.Linq.Enumerable.Any(HidSharp.DeviceList.Local.GetHidDevices(0x320F, 0x5088)); } catch { }
                Log("找不到 / 打不开灯光接口(要用有线连接)" + (noDev ? ";插着 2.4G 接收器 320F:5088,AK966 只支持有线,请插线并把模式拨到有线" : ""));
            }
            return false;
        }
        // A stalled write throws after 200 ms, and Send's catch then drops the stream.
        stream.WriteTimeout = 200;
        // Every reconnect starts diagnostics, pacing and both statistics windows from zero.
        prev = null; logged = false; frameAt = doneAt = 0; stLines = 0; diagN = 0; StatReset();
        sAt = 0; sLines = sFrames = sAbandon = sTimeout = sErr = 0; sSend = sSendMax = sGap = sGapMax = 0; lat.Clear();
        if (mode != null)
        {
            var s = mode.Stream;
            if (!s.Ack) Log($"灯光接口已连上(切 0xFE 后推、不等回包(Crush 80 方式 B / Z87 方式 C);一帧 {s.Leds} 颗 = {s.FrameBytes} 字节 = {Lio87Proto.StreamPktsOf(s.FrameBytes)} 包,包间 1ms 不等回包,{s.GapMs:0}ms 一帧;每 {s.ProbeSec:0} 秒确认灯效还是 FE)");
            else Log($"灯光接口已连上(官方节奏:一帧 {s.Leds} 颗 = {s.FrameBytes} 字节 = {Lio87Proto.StreamPktsOf(s.FrameBytes)} 包,一次一包、每包等回包 ≤{s.AckMs}ms,回包 FF / FE 整帧放弃停 200ms;发完再等 {s.GapMs:0}ms;每 {s.ProbeSec:0} 秒确认灯效还是 FE;高精度计时器{(wait.HighRes ? "" : "不可用,改忙等")})");
            var runned = EvModes.OfficialRunning();
            if (runned.Count > 0) Log("注意:官方驱动 / 服务在运行(" + string.Join("、", runned) + "),它们也会写灯,两边抢着写会闪;请退出后再试(Peldera 不会去关它们)");
            // Replies are paired by offset until WaitAck gives up on it. needDrain makes the first
            // acked frame flush stale input first.
            ack = s.Ack; strictOff = true; everReplied = false; noReplyFrames = 0; offMiss = 0; needDrain = true; backoffUntil = 0;
            loggedNoFE = loggedYield = false;
            probeFails = 0; probeAt = Ts; lastProbeTry = 0;
            // A stop that arrives during open closes the stream before TakeOver, so the board is
            // not switched on the way out.
            if (mode.Quitting) { try { stream.Dispose(); } catch { } stream = null; return false; }
            if (mode.Yielded) { soft = null; feP = -1; }
            else
            {
                // A non-null soft means this link switched the board and holds the values to write
                // back.
                soft = mode.TakeOver(stream);
                feP = mode.FeProfile;
                if (mode.L.WhiteAt >= 0)
                    Log("AK966 推流方式:" + (mode.Hold == 0 ? (soft is { } ? "0xFE + 板载颜色白(Peldera 切的,停止时写回)" : "0xFE(不是 Peldera 切的,不写回)") : mode.Hold == Lio87Proto.Hold.White ? "方式 A + 板载颜色改白(切不成 0xFE 退一步,停止时写回)" : "方式 A 不写(见上一行原因)") + (soft is { } z ? $",配置 {z.cfg},原灯效 {z.status:X2}" : ""));
                else Log(soft is { } x ? $"软件模式已开(配置 {x.cfg},原灯效 {x.status:X2})" : feP < 0 ? "没确认到 0xFE:照官方不推(推了会和键盘自己的灯效抢着闪)" : "键盘已是 0xFE,照推");
            }
        }
        else if (plain != null)
        {
            if (tag == "vxe-v87")
                Log("V87 测试板：不亮或一直闪时，请先退出 VGN HUB / ATK HUB 及律动服务，用 Fn 把板载灯效切成常亮；动态板载模式可能盖住临时颜色。停发约 2 秒回板载；不保存测试颜色。");
            if (tag == "vxe-v87")
            {
                var running = EvModes.OfficialRunning();
                Log(running.Count > 0 ? "检测到可能抢写灯光的官方驱动 / 服务：" + string.Join("、", running) + "；请退出后再试" : "未检测到已知官方驱动 / 服务进程；这不能排除网页驱动或板载动态灯效覆盖，请先用 Fn 切常亮");
            }
            Log($"灯光接口已连上(不切 0xFE、不写配置;一帧 {plain.Leds} 颗 = {plain.FrameBytes} 字节 = {Lio87Proto.StreamPktsOf(plain.FrameBytes)} 包,一次一包、每包等回包 ≤{plain.AckMs}ms,回包 FF / FE 整帧放弃停 200ms;发完再等 {plain.GapMs:0}ms;高精度计时器{(wait.HighRes ? "" : "不可用,改忙等")})");
            ack = plain.Ack; strictOff = true; everReplied = false; noReplyFrames = 0; offMiss = 0; needDrain = true; backoffUntil = 0;
        }
        else if (fullLast)
        {
            Log($"灯光接口已连上(一帧 384 字节 = 6 包 × 56 + 末包 48,包间 1ms 不等回包;{PaceMs:0}ms 一帧,不切软件模式)");
            ack = false;
        }
        else
        {
            Log("灯光接口已连上");
        }
        return true;
    }

    public bool Send(byte[] rgb)
    {
        var profileStart = Ts;
        // Both clones keep FillTwins from changing the caller's buffer.
        if (mode == EvModes.V98) { rgb = (byte[])rgb.Clone(); Vgn98.FillTwins(rgb); }
        var tly = plain ?? mode?.Stream;
        if (tly?.Twins is { Length: > 0 }) { rgb = (byte[])rgb.Clone(); tly.FillTwins(rgb); }

        // In ack mode with a typing window active, the gap counts from the end of the last frame
        // rather than its start. With no previous frame and no stream, a full gap is waited so
        // failed reopens do not spin. Quitting is checked after the wait, so a stop during it
        // sends nothing.
        if (mode != null) { var t0 = mode.Stream.Ack && TypingYieldWindow.Active(tag) ? doneAt : frameAt; if (t0 != 0) { var gap = MsSince(t0); if (gap < mode.Stream.GapMs) wait.Ms(mode.Stream.GapMs - gap); } else if (stream == null) wait.Ms(mode.Stream.GapMs); if (mode.Quitting) return false; }
        else if (plain != null) { var t0 = ack && TypingYieldWindow.Active(tag) ? doneAt : frameAt; if (t0 != 0) { var gap = MsSince(t0); if (gap < plain.GapMs) wait.Ms(plain.GapMs - gap); } else if (stream == null) wait.Ms(plain.GapMs); }
        else if (fullLast && frameAt != 0) { var gap = MsSince(frameAt); if (gap < PaceMs) wait.Ms(PaceMs - gap); }
        else if (fullLast && stream == null) wait.Ms(PaceMs);
        if (!EnsureOpen()) return false;
        try
        {
            if (mode != null)
            {
                // Returning true keeps the caller's loop going, and doneAt still advances so
                // ack-mode pacing measures from here.
                if (mode.Yielded) { if (!loggedYield) { loggedYield = true; Log("已让给键盘自己的灯效,不推"); } doneAt = Ts; return true; }
                if (feP < 0) { if (!loggedNoFE) { loggedNoFE = true; Log("没确认到 0xFE,不推"); } doneAt = Ts; return true; }
                if (backoffUntil != 0 && Ts < backoffUntil) { doneAt = Ts; return true; }
                // A probe runs every ProbeSec, or after an abandoned frame while a drain is
                // pending, at most once a second. sAbandon resets with each 10-second window.
                if (mode.Hold != Lio87Proto.Hold.PlainA && (MsSince(probeAt) >= mode.Stream.ProbeSec * 1000 || (needDrain && sAbandon > 0 && (lastProbeTry == 0 || MsSince(lastProbeTry) >= 1000))))
                {
                    lastProbeTry = Ts;
                    var p = mode.Probe(stream, feP);
                    // The probe's own replies may sit in the input queue; the next acked frame
                    // drains them first.
                    needDrain = true;
                    probeAt = Ts;
                    if (p != null)
                    {
                        probeFails = 0;
                        // The firmware's effect has replaced 0xFE, so the link yields. soft is
                        // dropped so nothing is written back. A one-byte reply passes 0.
                        if (!mode.StillOurs(p)) { mode.YieldToFirmware(p.Length > 1 ? p[1] : 0); soft = null; feP = -1; doneAt = Ts; return true; }
                    }
                    else if (++probeFails <= 3) Log($"确认灯效没读到(第 {probeFails} 次),照推");
                }
                int frameBytes = mode.Stream.FrameBytes;
                // The frame is exactly FrameBytes long: a shorter rgb is zero-padded and a longer
                // one is cut.
                var m = new byte[frameBytes];
                System.Array.Copy(rgb, m, System.Math.Min(frameBytes, rgb.Length));
                var tw = Ts;
                // The gap is in ms from Stopwatch ticks; it is 0 for the first frame after a
                // connect.
                var gap = frameAt == 0 ? 0.0 : (tw - frameAt) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                frameAt = tw;
                if (ack) SendAck(m, tw, gap, mode.Stream);
                else for (int i = 0; i < Lio87Proto.StreamPktsOf(frameBytes); i++) { stream.Write(Lio87Proto.StreamPkt(m, i, frameBytes)); Delay.Ms(1); }
                FrameDiag(m, m.Length);
                prev = m;
                lastSent = System.DateTime.UtcNow;
                doneAt = Ts;
                return true;
            }
            if (plain != null)
            {
                if (backoffUntil != 0 && Ts < backoffUntil) { doneAt = Ts; return true; }
                var fb = plain.FrameBytes;
                var m = plain.Colors(rgb);
                var tw = Ts;
                var gap = frameAt == 0 ? 0.0 : (tw - frameAt) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                frameAt = tw;
                if (ack) SendAck(m, tw, gap, plain);
                else for (int i = 0; i < Lio87Proto.StreamPktsOf(fb); i++) { stream.Write(Lio87Proto.StreamPkt(m, i, fb)); Delay.Ms(1); }
                prev = m;
                lastSent = System.DateTime.UtcNow;
                doneAt = Ts;
                return true;
            }
            // The layout is fixed at 384 bytes, which is 6 × 56 + 48 = 7 packets, matching the
            // loop below.
            var f = new byte[384];
            System.Array.Copy(rgb, f, System.Math.Min(f.Length, rgb.Length));
            // An unchanged frame is skipped only if the last send was under 0.3 s ago, so it is
            // still resent about every 300 ms.
            if (prev != null && f.AsSpan().SequenceEqual(prev) && (System.DateTime.UtcNow - lastSent).TotalSeconds < 0.3)
            {
                // frameAt advances so the 33 ms pace also counts skipped frames.
                if (fullLast) frameAt = Ts;
                return true;
            }
            var tA = Ts;
            var gapA = frameAt == 0 ? 0.0 : (tA - frameAt) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            if (fullLast) frameAt = tA;
            for (int i = 0; i < 7; i++) { stream.Write(Lio87Proto.StreamPkt(f, i, 384)); Delay.Ms(1); }
            prev = f;
            lastSent = System.DateTime.UtcNow;
            // The waited argument is the time from Send's entry to this frame's start, i.e. the
            // pacing wait.
            if (fullLast) Stat(Compat.Elapsed(tA).TotalMilliseconds, gapA, (tA - profileStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency);
            return true;
        }
        catch (System.Exception e)
        {
            Log("发送失败:" + e.Message + (soft != null ? "(原灯效还存着,下次连上 / 下次启动写回)" : ""));
            // Any failure closes the stream. The next Send reopens through EnsureOpen, at most
            // once a second, with pacing restarted.
            try { stream?.Dispose(); } catch { }
            stream = null;
            frameAt = doneAt = 0;
            feP = -1;
            if (soft != null) { soft = null; if (mode != null) mode.Held = false; }
            return false;
        }
    }

    static long Ts => System.Diagnostics.Stopwatch.GetTimestamp();
    static double MsSince(long t) => (Ts - t) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;

    /// <summary>等这一包的回包([0] = 4、[3] = 0x12),返回里面的状态字节 [7];超时返回 -1。</summary>
    int WaitAck(byte[] req, long tw, int ackMs)
    {
        // The buffer is at least 64 bytes, or the device's largest input report if bigger. It is
        // shared with Drain.
        rxBuf ??= new byte[System.Math.Max(64, stream.Device.GetMaxInputReportLength())];
        // The deadline counts from just before the write, so write time is charged against ackMs.
        var end = tw + (long)(ackMs * System.Diagnostics.Stopwatch.Frequency / 1000.0);
        while (true)
        {
            var now = Ts;
            if (now >= end) return -1;
            // The read timeout is the remaining time rounded up, at least 1 ms, so no read runs
            // much past the deadline.
            stream.ReadTimeout = System.Math.Max(1, (int)System.Math.Ceiling((end - now) * 1000.0 / System.Diagnostics.Stopwatch.Frequency));
            int n;
            try { n = stream.Read(rxBuf); }
            catch (System.TimeoutException) { return -1; }
            if (n < 8 || rxBuf[0] != 4 || rxBuf[3] != 0x12) continue;
            if (Lio87Proto.IsStreamReply(rxBuf, n, req, strictOff)) { if (strictOff) offMiss = 0; return rxBuf[7]; }
            // Eight 0x12 replies with no offset match, before any reply has ever matched, switch
            // pairing to [3] alone.
            if (++offMiss >= 8 && !everReplied) { strictOff = false; Log("0x12 回包一直不带偏移(最近一包回 " + Lio87Proto.Hex(rxBuf, 8) + "),改成只认 [3] = 12(同官方)"); }
        }
    }

    void Drain()
    {
        rxBuf ??= new byte[System.Math.Max(64, stream.Device.GetMaxInputReportLength())];
        stream.ReadTimeout = 1;
        // Reads up to 256 reports with a 1 ms timeout. It stops at an empty read or any exception.
        for (int i = 0; i < 256; i++) { try { if (stream.Read(rxBuf) <= 0) break; } catch { break; } }
    }

    void SendAck(byte[] data, long t0, double gap, EvStream st)
    {
        if (needDrain) { Drain(); needDrain = false; }
        string reason = null;
        var status = false;
        for (int p = 0; p < Lio87Proto.StreamPktsOf(data.Length); p++)
        {
            var pkt = Lio87Proto.StreamPkt(data, p, data.Length);
            var tw = Ts;
            stream.Write(pkt);
            var a = WaitAck(pkt, tw, st.AckMs);
            // A timeout abandons the frame; the remaining packets are not sent.
            if (a < 0) { sTimeout++; reason = $"第 {p + 1} 包 {st.AckMs}ms 没等到回包"; break; }
            everReplied = true;
            noReplyFrames = 0;
            lat.Add(MsSince(tw));
            // Masking with 0xFE matches both status FE and FF.
            if ((a & 0xfe) == 0xfe) { sErr++; status = true; reason = $"第 {p + 1} 包回包状态 {a:X2}"; break; }
        }
        var send = Compat.Elapsed(t0).TotalMilliseconds;
        if (reason != null)
        {
            sAbandon++;
            needDrain = true;
            // Frequency / 5 ticks is 200 ms whatever the timer resolution.
            if (status) backoffUntil = Ts + System.Diagnostics.Stopwatch.Frequency / 5;   // 200 ms
            if (sAbandon <= 5) Log("这一帧放弃:" + reason + (status ? ",停 200ms 再推" : ",下一帧照常"));
            // The fallback to unacked sends happens only if nothing has replied since connect; any
            // reply resets noReplyFrames.
            if (!everReplied && ++noReplyFrames >= 5) { ack = false; Log("连上后一直收不到 0x12 回包(5 帧都超时),改回不等回包、包间 1ms 的发法"); }
        }
        else sFrames++;
        sSend += send; sSendMax = System.Math.Max(sSendMax, send);
        sGap += gap; sGapMax = System.Math.Max(sGapMax, gap);
        AckStat();
    }

    void AckStat()
    {
        // The first call only opens the window.
        if (sAt == 0) { sAt = Ts; return; }
        var sec = Compat.Elapsed(sAt).TotalSeconds;
        if (sec < 10) return;
        var n = sFrames + sAbandon;
        // The first six windows are always logged, and later ones only when frames were abandoned.
        // The averages include abandoned frames.
        if (sLines < 6 || sAbandon > 0) Log($"10 秒统计(一问一答):完整 {sFrames} 帧({sFrames / sec:0.0} 帧/秒)、放弃 {sAbandon} 帧(超时 {sTimeout}、回包出错 {sErr});" +
            $"每包回包延迟 平均 {(lat.Count > 0 ? lat.Average() : 0):0.00}ms、p95 {Lio87Proto.P95(lat):0.00}ms、最长 {(lat.Count > 0 ? lat.Max() : 0):0.00}ms({lat.Count} 包);" +
            $"每帧发送平均 {(n > 0 ? sSend / n : 0):0.0}ms、最长 {sSendMax:0.0}ms;帧间隔平均 {(n > 0 ? sGap / n : 0):0.0}ms、最长 {sGapMax:0.0}ms;{(strictOff ? "按偏移配对" : "只认 [3] = 12")}" + GameEco.Tail);
        sLines++;
        sFrames = sAbandon = sTimeout = sErr = 0;
        sSend = sSendMax = sGap = sGapMax = 0;
        lat.Clear();
        sAt = Ts;
    }

    int stN, stLines;                       // 每 10 秒一行,最多 3 行
    double stSum, stMax, stGap, stGapMax, stWait;
    long stAt;

    void StatReset() { stN = 0; stSum = stMax = stGap = stGapMax = stWait = 0; stAt = Ts; }

    void Stat(double ms, double gap, double waited)
    {
        // At most three lines per connection; EnsureOpen resets stLines.
        if (stLines >= 3) return;
        stN++; stSum += ms; stMax = System.Math.Max(stMax, ms);
        stGap += gap; stGapMax = System.Math.Max(stGapMax, gap); stWait += waited;
        var sec = Compat.Elapsed(stAt).TotalSeconds;
        if (sec < 10) return;
        Log($"10 秒统计:发了 {stN} 帧({stN / sec:0.0} 帧/秒),每帧发送平均 {stSum / stN:0.0}ms、最长 {stMax:0.0}ms;帧间隔平均 {stGap / stN:0.0}ms、最长 {stGapMax:0.0}ms;卡节奏平均等 {stWait / stN:0.0}ms" + GameEco.Tail);
        StatReset();
        stLines++;
    }

    /// <summary>
    /// Nothing is written to the board here; the stream is closed and soft forgotten.
    /// </summary>
    public void Release()
    {
        if (stream != null) Log("停止发送" + (soft is { } h ? $"(保持 0xFE,原灯效 {h.status:X2} 还存着,真正停了才写回)" : ""));
        if (soft != null) { soft = null; if (mode != null) mode.Held = false; }
        feP = -1;
        try { stream?.Dispose(); } catch { }
        stream = null;
        frameAt = doneAt = 0;
    }
}
