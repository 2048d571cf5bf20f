/*
 * Pushes RGB frames to a lighting HID interface in one of three ways, fixed by the constructor.
 * With an EvSoftMode it claims effect 0xFE, pushes through its EvStream, probes the effect
 * periodically, and yields to the firmware if the effect changed. With a plain EvStream it pushes
 * the same packet stream without claiming anything. Otherwise it sends fixed 384-byte frames as 7
 * packets. EnsureOpen opens the device, resets per-connection state and picks the reply mode. Send
 * paces the frame and then either writes packets 1 ms apart or calls SendAck, which writes one
 * packet at a time and waits in WaitAck for its 0x12 reply. AckStat and Stat log 10-second timing
 * summaries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>Lio87 协议的灯光口，三种发法：
/// 软件模式（EvSoftMode：认领 0xFE 后按 EvStream 推帧，定期确认灯效还是 0xFE）、
/// 现成通道（EvStream：不切 0xFE、不写配置）、固定 384 字节分 7 包的满帧（包间 1ms 不等回包）。
/// ACK 法一次一包、每包等 0x12 回包，回包 FF / FE 整帧放弃并退让 200ms；不等回包时包间 1ms。</summary>
internal sealed class Vgn98Link : IFrameLink
{
    private HidStream? stream;
    private bool logged;
    /// <summary>
    /// The last frame written. The 384-byte path uses it to skip an identical frame.
    /// </summary>
    private byte[]? prev;
    private readonly Func<HidDevice?> find;
    private readonly string tag;
    /// <summary>
    /// True for the EvSoftMode and EvStream constructors, which always pass true. It selects self
    /// pacing, a 10 ms FrameMs and the Stat logging, and it is the only case that creates wait.
    /// </summary>
    private readonly bool fullLast;
    private readonly EvSoftMode? mode;
    private readonly EvStream? plain;

    /// <summary>
    /// Same log file for every link. The tag tells the boards apart.
    /// </summary>
    private void Log(string s)
    {
        try
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }

    /// <param name="v2">传给 Vgn98.Find，选要打开的接口。</param>
    public Vgn98Link(bool v2)
    {
        // This form leaves fullLast false, so Send uses the 384-byte path with no pacing wait and
        // no Stat logging, and FrameMs is 25.
        find = () => Vgn98.Find(v2);
        tag = "vgn98";
    }
    public Vgn98Link(Func<HidDevice?> find, string tag, bool fullLast)
    {
        this.find = find;
        this.tag = tag;
        this.fullLast = fullLast;
        if (fullLast) wait = new HiResWait();
    }

    /// <summary>按「软件模式」打开灯光口：配置参数取自 EvSoftMode，连上后由 TakeOver 认领灯效。</summary>
    public Vgn98Link(EvSoftMode m) : this(m.Find, m.L.Tag, true)
    {
        mode = m;
    }

    /// <summary>接一条现成的 EvStream 通道（不切 0xFE、不写配置）。</summary>
    public Vgn98Link(EvStream s, string tag, Func<HidDevice?> find) : this(find, tag, true) { plain = s; }

    public bool Connected => stream != null;
    public int FrameMs => fullLast ? 10 : 25;
    /// <summary>
    /// When true, Send itself waits out the frame gap before writing.
    /// </summary>
    public bool SelfPaced => fullLast;

    private static long Ts => Stopwatch.GetTimestamp();
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. For example, 250,000 ticks at a frequency of
    /// 10,000,000 is 25 ms.
    /// </summary>
    private static double MsSince(long t) => (Ts - t) * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Opening is retried at most once a second. A successful open resets all timing, statistics
    /// and latency lists, so figures from an earlier connection are never mixed in.
    /// </summary>
    private bool EnsureOpen()
    {
        if (stream != null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        try { stream = find()?.Open(); } catch { stream = null; }
        if (stream == null)
        {
            if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(要用有线连接)"); }
            return false;
        }
        stream.WriteTimeout = 200;
        prev = null; logged = false; frameAt = 0;
        doneAt = 0; stLines = 0; StatReset(); sAt = 0; sLines = 0;
        sFrames = sAbandon = sTimeout = sErr = 0; sSend = sSendMax = sGap = sGapMax = 0;
        lat.Clear();
        if (mode is { } m)
        {
            var s = m.Stream;
            // 官方节奏：一问一答（上一包回包收到再发下一包）。Crush 80（方式 B）与 Z87（方式 C）不等回包。
            if (!s.Ack) Log($"灯光接口已连上(切 0xFE 后推、不等回包(Crush 80 方式 B / Z87 方式 C);一帧 {s.Leds} 颗 = {s.FrameBytes} 字节 = {Lio87Proto.StreamPktsOf(s.FrameBytes)} 包,包间 1ms 不等回包,{s.GapMs:0}ms 一帧;每 {s.ProbeSec:0} 秒确认灯效还是 FE)");
            else Log($"灯光接口已连上(官方节奏:一帧 {s.Leds} 颗 = {s.FrameBytes} 字节 = {Lio87Proto.StreamPktsOf(s.FrameBytes)} 包,一次一包、每包等回包 ≤{s.AckMs}ms,回包 FF / FE 整帧放弃停 200ms;发完再等 {s.GapMs:0}ms;每 {s.ProbeSec:0} 秒确认灯效还是 FE;高精度计时器{(wait.HighRes ? "" : "不可用,改忙等")})");
            var others = EvModes.OfficialRunning();
            if (others.Count > 0) Log("注意:官方驱动 / 服务在运行(" + string.Join("、", others) + "),它们也会写灯,两边抢着写会闪;请退出后再试(Peldera 不会去关它们)");
            // Every fallback flag starts fresh for each connection. Replies are first matched by
            // offset, and the ack setting comes from the stream configuration.
            ack = s.Ack; strictOff = true; everReplied = false;
            noReplyFrames = 0; offMiss = 0;
            // needDrain makes the first acked frame clear stale reports. backoffUntil = 0 means no
            // back-off is active.
            needDrain = true; backoffUntil = 0;
            loggedNoFE = loggedYield = false; probeFails = 0;
            // 刚认领过灯效，先不确认（probeAt = now），让它发一阵再读，确认它真的是 0xFE。
            probeAt = Ts;
            // Zero lets the abandon-triggered probe fire on the first abandoned frame.
            lastProbeTry = 0;
            // When quitting, the device is closed again at once and the link reports itself as not
            // open.
            if (m.Quitting) { try { stream.Dispose(); } catch { } stream = null; return false; }
            if (m.Yielded)
            {
                // 已让给键盘自己的灯效：不再认领。
                soft = null; feP = -1;
            }
            else
            {
                // TakeOver returns the configuration and original effect when it claims the
                // effect, or null otherwise. A negative FeProfile means 0xFE was not confirmed,
                // and Send will not push.
                soft = m.TakeOver(stream);
                feP = m.FeProfile;
                Log(soft is { } t
                    ? $"软件模式已开(配置 {t.cfg},原灯效 {t.origEff:X2})"
                    : (feP < 0 ? "没确认到 0xFE:照官方不推(推了会和键盘自己的灯效抢着闪)" : "键盘已是 0xFE,照推"));
            }
        }
        else if (plain != null)
        {
            Log($"灯光接口已连上(不切 0xFE、不写配置;一帧 {plain.Leds} 颗 = {plain.FrameBytes} 字节 = {Lio87Proto.StreamPktsOf(plain.FrameBytes)} 包,一次一包、每包等回包 ≤{plain.AckMs}ms,回包 FF / FE 整帧放弃停 200ms;发完再等 {plain.GapMs:0}ms;高精度计时器{(wait.HighRes ? "" : "不可用,改忙等")})");
            // Same reply handling as the soft-mode path, but with no claim, probe or yield.
            ack = plain.Ack; strictOff = true; everReplied = false;
            noReplyFrames = 0; offMiss = 0;
            needDrain = true; backoffUntil = 0;
        }
        else if (fullLast)
        {
            Log($"灯光接口已连上(一帧 384 字节 = 6 包 × 56 + 末包 48,包间 1ms 不等回包;{PaceMs:0}ms 一帧,不切软件模式)");
            // The 384-byte path never waits for replies.
            ack = false;
        }
        else Log("灯光接口已连上");
        return true;
    }

    public bool Send(byte[] rgb)
    {
        // The start of the call. Stat later receives the time from here to the write as the pacing
        // wait.
        long t0 = Ts;
        // V98：先补齐成对的灯位
        if (mode == EvModes.V98) { rgb = (byte[])rgb.Clone(); Vgn98.FillTwins(rgb); }
        // Rainy75：大写锁定开着时点亮大写灯
        if (tag == "rainy75" && Rainy75.CapsOn()) { rgb = (byte[])rgb.Clone(); Rainy75.CapsLamp(rgb); }
        // 节奏：ACK 法从上一帧收齐算起、否则从上一帧起点算起，隔够 GapMs 再发。
        if (mode is { } mm)
        {
            // With acks, the gap is measured from the end of the last frame, otherwise from its
            // start. For example, with GapMs 20 and the last frame done 8 ms ago, the wait is 12
            // ms.
            long at = mm.Stream.Ack ? doneAt : frameAt;
            if (at != 0)
            {
                double gapRem = MsSince(at);
                if (gapRem < mm.Stream.GapMs) wait.Ms(mm.Stream.GapMs - gapRem);
            }
            else if (stream == null) wait.Ms(mm.Stream.GapMs);
            // The quit flag is checked after the wait, since quitting may have started during it.
            if (mm.Quitting) return false;
        }
        else if (plain != null)
        {
            // Uses the link's ack flag, which may have fallen back to false, rather than the
            // stream configuration.
            long at = ack ? doneAt : frameAt;
            if (at != 0)
            {
                double gapRem = MsSince(at);
                if (gapRem < plain.GapMs) wait.Ms(plain.GapMs - gapRem);
            }
            else if (stream == null) wait.Ms(plain.GapMs);
        }
        else if (fullLast && frameAt != 0)
        {
            // 帧间隔不足 PaceMs 就补足；刚连上 frameAt 为 0，不等这一拍。
            double rem = MsSince(frameAt);
            if (rem < PaceMs) wait.Ms(PaceMs - rem);
        }
        else if (fullLast && stream == null) wait.Ms(PaceMs);
        if (!EnsureOpen()) return false;
        try
        {
            if (mode != null)
            {
                // Returns true without writing. doneAt still moves forward, so pacing continues.
                if (mode.Yielded)
                {
                    // 已让给键盘自己的灯效：不推
                    if (!loggedYield) { loggedYield = true; Log("已让给键盘自己的灯效,不推"); }
                    doneAt = Ts; return true;
                }
                // 没确认到 0xFE 就不推：推了会和键盘自己的灯效抢着写
                if (feP < 0) { if (!loggedNoFE) { loggedNoFE = true; Log("没确认到 0xFE,不推"); } doneAt = Ts; return true; }
                // 回包 FF / FE 之后退让 200ms
                if (backoffUntil != 0 && Ts < backoffUntil) { doneAt = Ts; return true; }
                // 定期确认灯效还是 0xFE：读失败就照推，读到别的值就让给固件；放弃过帧时最多每秒再确认一次。
                if (MsSince(probeAt) >= mode.Stream.ProbeSec * 1000 || (needDrain && sAbandon > 0
                    && (lastProbeTry == 0 || MsSince(lastProbeTry) >= 1000)))
                {
                    lastProbeTry = Ts;
                    int cur = mode.Probe(stream, feP);
                    // The probe's own traffic can leave reports queued, so the next acked frame
                    // drains first.
                    needDrain = true;
                    probeAt = Ts;
                    if (cur >= 0)
                    {
                        probeFails = 0;
                        // Any effect other than 0xFE means the firmware's effect is back. The link
                        // hands over, and feP = -1 stops all later pushes.
                        if (cur != 0xFE)
                        {
                            mode.YieldToFirmware(cur);
                            soft = null; feP = -1;
                            doneAt = Ts; return true;
                        }
                    }
                    else if (++probeFails <= 3) Log($"确认灯效没读到(第 {probeFails} 次),照推");
                }
                int cap = mode.Stream.FrameBytes;
                var data = new byte[cap];
                // The frame is cut or zero-padded to exactly FrameBytes.
                Array.Copy(rgb, data, Math.Min(cap, rgb.Length));
                long tw = Ts;
                // Milliseconds since the previous frame started, or 0 for the first frame after
                // connecting.
                double gap = frameAt == 0 ? 0 : (tw - frameAt) * 1000.0 / Stopwatch.Frequency;
                frameAt = tw;
                if (ack) SendAck(data, tw, gap, mode.Stream);
                else
                {
                    for (int i = 0; i < Lio87Proto.StreamPktsOf(cap); i++)
                    {
                        // Without acks, each packet is followed by a fixed 1 ms delay, and no
                        // replies are read.
                        stream.Write(Lio87Proto.StreamPkt(data, i, cap)); Delay.Ms(1);
                    }
                }
                prev = data; lastSent = DateTime.UtcNow;
                doneAt = Ts;
                return true;
            }
            else if (plain != null)
            {
                if (backoffUntil != 0 && Ts < backoffUntil) { doneAt = Ts; return true; }   // 回包 FE / FF 后退让
                int cap = plain.FrameBytes;
                var data = new byte[cap];
                Array.Copy(rgb, data, Math.Min(cap, rgb.Length));
                long tw = Ts;
                double gap = frameAt == 0 ? 0 : (tw - frameAt) * 1000.0 / Stopwatch.Frequency;
                frameAt = tw;
                if (ack) SendAck(data, tw, gap, plain);
                else for (int i = 0; i < Lio87Proto.StreamPktsOf(cap); i++)
                    { stream.Write(Lio87Proto.StreamPkt(data, i, cap)); Delay.Ms(1); }
                prev = data; lastSent = DateTime.UtcNow;
                doneAt = Ts;
                return true;
            }
            else
            {
                var data = new byte[384];
                Array.Copy(rgb, data, Math.Min(data.Length, rgb.Length));
                // An unchanged frame is skipped only within 0.3 s of the last write, so a static
                // image is still resent about every 0.3 s.
                if (prev != null && data.AsSpan().SequenceEqual(prev)
                    && (DateTime.UtcNow - lastSent).TotalSeconds < 0.3)
                { if (fullLast) frameAt = Ts; return true; }
                long tw = Ts;
                double gap = frameAt == 0 ? 0 : (tw - frameAt) * 1000.0 / Stopwatch.Frequency;
                if (fullLast) frameAt = tw;
                for (int i = 0; i < 7; i++)
                {
                    stream.Write(Lio87Proto.StreamPkt(data, i, 384));
                    Delay.Ms(1);
                }
                prev = data;
                lastSent = DateTime.UtcNow;
                // Stat receives the write duration, the frame gap, and the time spent before
                // writing.
                if (fullLast) Stat(Compat.Elapsed(tw).TotalMilliseconds, gap, (tw - t0) * 1000.0 / Stopwatch.Frequency);
                return true;
            }
        }
        catch (Exception e)
        {
            // The claim is dropped and Held cleared, so the next connection claims 0xFE again. The
            // original effect is not written back here.
            Log("发送失败:" + e.Message + (soft is { } ? "(原灯效还存着,下次连上 / 下次启动写回)" : ""));
            try { stream?.Dispose(); } catch { }
            stream = null; frameAt = 0; doneAt = 0; feP = -1;
            if (soft is { })
            {
                soft = null;
                if (mode != null) mode.Held = false;            // 下次连上重新认领
            }
            return false;
        }
    }

    private readonly System.Collections.Generic.List<double> lat = new();     // 每包回包延迟(ms)
    private readonly HiResWait? wait;          // 节奏：高精度计时器（只在 fullLast 时创建）
    private DateTime lastTry = DateTime.MinValue, lastSent = DateTime.MinValue;
    /// <summary>
    /// Caps the 384-byte path at about 30 frames per second.
    /// </summary>
    private const double PaceMs = 33.0;        // 满帧发法的帧间隔下限(ms)
    private long frameAt;                    // 上一帧发送起点(Ts)
    private long doneAt;                     // 上一帧发完的时刻(Ts)

    /// <summary>
    /// Non-null while this link holds the 0xFE claim.
    /// </summary>
    private (int cfg, byte origEff)? soft;
    /// <summary>
    /// Negative whenever pushing is off: the effect is unconfirmed, yielded or released.
    /// </summary>
    private int feP = -1;
    private long probeAt;
    private long lastProbeTry;
    private bool loggedNoFE;                  // 「没确认到 0xFE」只记一次
    private bool loggedYield;                 // 「已让出」只记一次
    private int probeFails;
    private bool ack;                        // 一问一答：每包等回包；从没收到过回包且连续 5 帧超时后退到不等回包
    private bool strictOff;                  // 回包按偏移配对；从没收到过回包时连续 8 个不配对就放宽到只认 [3] = 12
    private bool everReplied;
    private bool needDrain;                  // 下次一问一答前先清掉回包队列
    private int noReplyFrames;              // 从没收到过回包时连续超时的帧数
    private int offMiss;                    // 不配对的回包计数
    private long backoffUntil;              // 回包 FE / FF 后退让到此时刻(Ts)
    /// <summary>
    /// Counters for the 10-second acked-frame window that AckStat logs and resets.
    /// </summary>
    private int sAbandon, sTimeout, sErr, sFrames, sLines;
    private long sAt; private double sSend, sSendMax, sGap, sGapMax;

    private byte[]? rxBuf;                   // 回包收取缓冲区（整条连接复用）
    /// <summary>
    /// Counters for the 384-byte path's 10-second window in Stat.
    /// </summary>
    private int stN, stLines;
    private double stSum, stMax, stGap, stGapMax, stWait;
    private long stAt;

    /// <summary>等这一包的 0x12 回包：返回回包状态字节 [7]，超时返回 -1。</summary>
    private int WaitAck(byte[] req, long tw, int ackMs)
    {
        rxBuf ??= new byte[Math.Max(64, stream!.Device.GetMaxInputReportLength())];
        // The deadline counts from when the packet was written, so write time uses part of ackMs.
        long deadline = tw + (long)(ackMs * Stopwatch.Frequency / 1000.0);
        while (true)
        {
            long now = Ts;
            if (now >= deadline) return -1;
            stream!.ReadTimeout = Math.Max(1, (int)Math.Ceiling((deadline - now) * 1000.0 / Stopwatch.Frequency));
            int n;
            try { n = stream.Read(rxBuf); }
            catch (TimeoutException) { return -1; }
            // Reports that are not a 0x12 reply are skipped without counting as mismatches.
            if (n < 8 || rxBuf[0] != 4 || rxBuf[3] != 0x12) continue;
            if (Lio87Proto.IsStreamReply(rxBuf, n, req, strictOff))
            {
                if (strictOff) offMiss = 0;
                return rxBuf[7];
            }
            // Relaxed matching is allowed only if no reply has ever matched on this connection.
            // After one has, mismatches never change the mode.
            if (++offMiss >= 8 && !everReplied)
            {
                strictOff = false;
                Log("0x12 回包一直不带偏移(最近一包回 " + Lio87Proto.Hex(rxBuf, 8) + "),改成只认 [3] = 12(同官方)");
            }
        }
    }

    /// <summary>清掉回包队列里的残留。</summary>
    private void Drain()
    {
        // Reads up to 256 queued reports with a 1 ms timeout. It stops at an empty read or any
        // exception, including a timeout.
        rxBuf ??= new byte[Math.Max(64, stream!.Device.GetMaxInputReportLength())];
        stream!.ReadTimeout = 1;
        for (int i = 0; i < 256; i++)
        {
            try { if (stream.Read(rxBuf) <= 0) break; }
            catch { break; }
        }
    }

    /// <summary>整帧一问一答：发一包等一包回包；超时或回包 FE / FF 就放弃这一帧。</summary>
    private void SendAck(byte[] data, long t0, double gap, EvStream st)
    {
        if (needDrain) { Drain(); needDrain = false; }
        string? waitErr = null;
        bool bad = false;
        for (int i = 0; i < Lio87Proto.StreamPktsOf(data.Length); i++)
        {
            byte[] pkt = Lio87Proto.StreamPkt(data, i, data.Length);
            long tw = Ts;
            stream!.Write(pkt);
            int st2 = WaitAck(pkt, tw, st.AckMs);
            if (st2 < 0) { sTimeout++; waitErr = $"第 {i + 1} 包 {st.AckMs}ms 没等到回包"; break; }
            // Any matched reply, even one with status FE or FF, rules out the no-reply fallback
            // for this connection.
            everReplied = true; noReplyFrames = 0;
            lat.Add(MsSince(tw));
            if (st2 is 0xFE or 0xFF) { sErr++; bad = true; waitErr = $"第 {i + 1} 包回包状态 {st2:X2}"; break; }
        }
        double ms = Compat.Elapsed(t0).TotalMilliseconds;
        if (waitErr != null)
        {
            // 放弃这一帧，下次发送前先清洗回包队列
            sAbandon++; needDrain = true;
            // Frequency / 5 ticks is 200 ms.
            if (bad) backoffUntil = Ts + Stopwatch.Frequency / 5;    // 回包 FE / FF：退让 200ms
            // sAbandon resets every 10 s in AckStat, so at most five abandons are logged per
            // window.
            if (sAbandon <= 5) Log("这一帧放弃:" + waitErr + (bad ? ",停 200ms 再推" : ",下一帧照常"));
            // Falls back only after five consecutive abandoned frames with no reply ever seen.
            // From then on, packets are written 1 ms apart.
            if (!everReplied && ++noReplyFrames >= 5)
            {
                ack = false;                                          // 从没收到过 0x12 回包：退到不等回包、包间 1ms 的发法
                Log("连上后一直收不到 0x12 回包(5 帧都超时),改回不等回包、包间 1ms 的发法");
            }
        }
        else sFrames++;
        // Totals include abandoned frames. AckStat divides them by complete plus abandoned frames.
        sSend += ms; sSendMax = Math.Max(sSendMax, ms);
        sGap += gap; sGapMax = Math.Max(sGapMax, gap);
        AckStat();
    }

    /// <summary>10 秒统计（一问一答）：按包记回包延迟、按帧记发送耗时和帧间隔。</summary>
    private void AckStat()
    {
        // The first call only opens the window.
        if (sAt == 0) { sAt = Ts; return; }
        var el = Compat.Elapsed(sAt);
        double sec = el.TotalSeconds;
        if (sec < 10) return;
        int done = sFrames + sAbandon;
        // The first six windows are always logged. After that, a window is logged only if it
        // abandoned frames.
        if (sLines < 6 || sAbandon > 0)
            Log($"10 秒统计(一问一答):完整 {sFrames} 帧({sFrames / sec:0.0} 帧/秒)、放弃 {sAbandon} 帧(超时 {sTimeout}、回包出错 {sErr});"
                + $"每包回包延迟 平均 {(lat.Count > 0 ? lat.Average() : 0):0.00}ms、p95 {Lio87Proto.P95(lat):0.00}ms、最长 {(lat.Count > 0 ? lat.Max() : 0):0.00}ms({lat.Count} 包);"
                + $"每帧发送平均 {(done > 0 ? sSend / done : 0):0.0}ms、最长 {sSendMax:0.0}ms;帧间隔平均 {(done > 0 ? sGap / done : 0):0.0}ms、最长 {sGapMax:0.0}ms;{(strictOff ? "按偏移配对" : "只认 [3] = 12")}" + GameEco.Tail);
        sLines++;
        sFrames = sAbandon = sTimeout = sErr = 0;
        sSend = sSendMax = sGap = sGapMax = 0;
        lat.Clear();
        sAt = Ts;
    }

    private void StatReset() { stN = 0; stSum = stMax = stGap = stGapMax = stWait = 0; stAt = Ts; }
    private void Stat(double ms, double gap, double waited)
    {
        // At most three summaries per connection. EnsureOpen resets stLines.
        if (stLines >= 3) return;
        stN++;
        stSum += ms; stMax = Math.Max(stMax, ms);
        stGap += gap; stGapMax = Math.Max(stGapMax, gap);
        stWait += waited;
        double sec = Compat.Elapsed(stAt).TotalSeconds;
        if (sec < 10) return;
        Log($"10 秒统计:发了 {stN} 帧({stN / sec:0.0} 帧/秒),"
            + $"每帧发送平均 {stSum / stN:0.0}ms、最长 {stMax:0.0}ms;"
            + $"帧间隔平均 {stGap / stN:0.0}ms、最长 {stGapMax:0.0}ms;"
            + $"卡节奏平均等 {stWait / stN:0.0}ms" + GameEco.Tail);
        StatReset(); stLines++;
    }

    /// <summary>停止发送：不发停止包、不写回；认领过的话放开认领（Held = false），原灯效留待以后写回。</summary>
    public void Release()
    {
        if (stream != null)
            Log("停止发送" + (soft is { }
                ? $"(保持 0xFE,原灯效 {soft.Value.origEff:X2} 还存着,真正停了才写回)" : ""));
        if (soft is { })
        {
            soft = null;
            // The original effect stays stored, and clearing Held lets a later connection claim
            // 0xFE again.
            if (mode != null) mode.Held = false;
        }
        feP = -1;
        try { stream?.Dispose(); } catch { }
        // Zeroed timestamps mean the first Send after reconnecting does not wait out an old gap.
        stream = null; frameAt = 0; doneAt = 0;
    }
}
