using System.Buffers.Binary;
using System.Diagnostics;
using HidSharp;

namespace DeviceBattery;

// Peldera 自己的 EVO75 链路（测试版）：
//  - 12ms 一包一回执 3 帧建立基线
//  - 之后按 6 / 3 / 2ms 逐级快一档（不快过设置里的包间），回执出错就退档定住
// 回执只代表固件收到一个两位头包；它不能证明这个头对应的帧完整可见。
internal sealed class TicktypeEvo75Link : IFrameLink
{
    const string P = "lights.ticktype-evo75-lm.";
    const int Bytes = 240, Chunks = 10;
    const double AckMs = 50, MinFrameMs = 33, IdleResendMs = 500;
    const double StepSec = 2;

    HidStream? stream;
    string? path;
    byte[]? rx;
    DateTime lastTry = DateTime.MinValue;
    bool loggedFail;
    bool stripMode;
    HiveStripRender? strips;
    readonly HiResWait wait = new();

    // 帧
    byte frameNo;
    bool needFull = true;
    byte[]? lastSent;
    long frameAt, lastOkAt, lastWriteAt;   // Stopwatch.GetTimestamp()
    int[] levels = [12];
    int window = 4;
    readonly Queue<(int start, long sentAt)> inflight = new();  // 发了但还没收到回执的包（按发送顺序）

    // 自动调档：从安全值试起，稳住就往下试，回执出错就退一级定住、过一阵再试下一级
    int idx;
    bool locked;
    int cleanFrames;                        // 非定住状态下连续成功的帧数（12ms 档 3 帧、其余档按时间）
    long levelAt, retryAt;
    double retrySec = 30;
    // 这一帧里发生的事：回执迟到或错序 → 软错误（指令照发、画面仍送到，下一帧整帧重发一遍）
    int soft;
    int softFrames;
    int retries;
    string? softNote;
    // 统计（10 秒节拍打一行）
    int frames, skipped, faults, timeouts, misorder, rejected, stale, acks, lockFaults;
    double ackSum, ackMax, sendSum;
    long statAt;

    // 两段式：BeforeRender 先等够最小帧距，合成之后不再额外排队。
    bool prepared;
    long renderAt;
    double latSum;         // 合成到发完（只算真正发出的帧，不含等待）

    static long Ts => Stopwatch.GetTimestamp();
    static double MsSince(long t) => (Ts - t) * 1000.0 / Stopwatch.Frequency;
    static long After(long t, double ms) => t + (long)(ms * Stopwatch.Frequency / 1000.0);
    int Gap => levels[idx];
    /// <summary>
    /// At the 12ms level only one packet may be unacknowledged.
    /// </summary>
    int Window => Gap < 12 ? window : 1;   // 12ms 档一包一回执

    public bool Connected => stream != null;
    public string OfflineNote => "没连上：需有线连接并已刷入兼容的 EVO75 E75L v2 / v3 实验固件";
    public int FrameMs => 33;
    public bool SelfPaced => true;

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Limits open attempts to one per second while the device is absent.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        if (!TicktypeEvo75.Present())
        {
            if (!loggedFail) { loggedFail = true; TicktypeEvo75.Log("没找到刷了 Peldera 测试固件的 EVO75(要插线),不发"); }
            return false;
        }
        var d = TicktypeEvo75.Find();
        try { stream = d?.Open(); path = d?.DevicePath; } catch { stream = null; }
        if (stream == null) { if (!loggedFail) { loggedFail = true; TicktypeEvo75.Log("打不开 FF60 接口"); } return false; }
        stream.WriteTimeout = 200;
        loggedFail = false;
        // The buffer must hold at least the report ID byte plus 32 payload bytes.
        rx = new byte[Math.Max(33, d!.GetMaxInputReportLength())];
        if (!Handshake()) { TicktypeEvo75.Log("重新握手失败，不发送色帧"); Drop(); return false; }
        TicktypeEvo75.ActivePath = path;
        // 每次（重新）连上都从 12ms 往下重新试
        var target = Math.Clamp(Settings.Int(P + "gapMs", 2), 0, 12);
        window = Math.Clamp(Settings.Int(P + "window", 4), 1, 8);
        // With target 2 this gives 12, 6, 3, 2; with target 4 it gives 12, 6, 4. With target 12
        // only 12 remains, and the next line locks immediately.
        levels = new[] { 12, 6, 3, 2 }.Where(g => g > target).Append(target).Distinct().ToArray();
        idx = 0; locked = levels.Length == 1; cleanFrames = 0; levelAt = Ts;
        retryAt = 0; retrySec = 30; needFull = true; lastSent = null;
        frameAt = lastOkAt = lastWriteAt = 0; inflight.Clear();
        // Clears leftover input reports before the first frame is sent.
        ResetStats(); Drain();
        TicktypeEvo75.Log($"已连上(测试版):先按 12ms 一包一回执发 3 帧,再按 {string.Join(" → ", levels.Skip(1))}ms 逐级试,每级 {StepSec:0} 秒;最多 {window} 包不等回执;回执只说明键盘收到,灯亮不亮看实物");
        return true;
    }

    bool Handshake()
    {
        stripMode = false;
        strips = null;
        try
        {
            // Tries the strip-capable query first and falls back to the plain one.
            foreach (var strip in new[] { true, false })
            {
                Drain();
                var q = TicktypeEvo75.Query(strip);
                var pkt = new byte[33];
                // Byte 0 is the HID report ID, so the 32-byte payload starts at offset 1.
                Array.Copy(q, 0, pkt, 1, 32);
                stream!.Write(pkt);
                var until = DateTime.UtcNow.AddMilliseconds(300);
                while (DateTime.UtcNow < until)
                {
                    stream.ReadTimeout = Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds);
                    int n; try { n = stream.Read(rx); } catch (TimeoutException) { break; }
                    if (n < 17 || !TicktypeEvo75.IsAck(rx, 1, q))
                    {
                        // A 255 reply ends the wait for this query variant and moves on to the
                        // next variant.
                        if (n >= 2 && rx[1] == 255) break;   // 旧 FF 固件直接失败，不再等这种查询
                        continue;
                    }
                    stripMode = n >= 23 && TicktypeEvo75.HasStrip(rx, 1);
                    TicktypeEvo75.PublishStrip(stripMode);
                    strips = stripMode ? new HiveStripRender(TicktypeEvo75.Zones, P) { KeyLeds = 80 } : null;
                    TicktypeEvo75.Log(stripMode ? "v3 ST1：105 灯 / 14 包，灯条分区 / 邻键跟随（方向待确认）" : "旧版 E75L：80 灯 / 10 包");
                    return true;
                }
            }
        }
        catch { }
        TicktypeEvo75.PublishStrip(false);
        return false;
    }

    // 当前档统计：升档后从零数，避免上一档的回执超时/错序计数背在新档上。
    void ResetStats() { frames = skipped = faults = timeouts = misorder = rejected = stale = acks = softFrames = retries = 0;
        ackSum = ackMax = sendSum = latSum = 0; statAt = Ts; }

    void Drain()
    {
        stream!.ReadTimeout = 1;
        for (var i = 0; i < 64; i++) { try { if (stream.Read(rx!) <= 0) break; } catch { break; } }
    }

    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        stripMode = false;
        strips = null;
        TicktypeEvo75.ActivePath = null;
        inflight.Clear();
    }

    // 等最老包的回执（按发送顺序，固件也按顺序报）→ 超时、错序、内容不对都记软错误并返回 null；固件回 FF 时返回原因
    string? WaitOldest(byte[] probe)
    {
        var oldest = inflight.Peek();
        var gapStart = oldest.start;
        var deadline = After(oldest.sentAt, AckMs);
        int matched;
        while (true)
        {
            var now = Ts;
            // A timeout drops just the oldest packet and counts a soft error. The frame continues
            // unless SendFrame reaches three soft errors.
            if (now >= deadline) { timeouts++; soft++; softNote ??= $"回执超时(帧 {frameNo} 灯 {gapStart} 起,{AckMs:0}ms 没回)"; inflight.Dequeue(); return null; }
            // Rounding up keeps a sub-millisecond remainder from becoming a zero timeout.
            stream!.ReadTimeout = Math.Max(1, (int)Math.Ceiling((deadline - now) * 1000.0 / Stopwatch.Frequency));
            int n;
            // On a read timeout the loop repeats so the deadline check at the top decides whether
            // to give up.
            try { n = stream.Read(rx!); } catch (TimeoutException) { continue; }
            if (n < 9) continue;
            if (rx![1] == 255 && rx[2] == 76 && rx[3] == 77) { rejected++; return "固件回 FF(不认这包)"; }
            if (rx[1] != 1 || rx[2] != 76 || rx[3] != 77 || rx[4] != (stripMode ? 19 : 16)) continue;
            // frameNo is a byte and wraps after 255, so this only filters acks from recent frames.
            if (rx[5] != frameNo) { stale++; continue; }                              // 上一帧迟到的
            matched = 0;
            // Counts the older in-flight packets ahead of the one acknowledged. Each of them is
            // later dropped as a misordered soft error.
            foreach (var item in inflight) { if (item.start == rx[6]) break; matched++; }
            if (matched >= inflight.Count) { stale++; continue; }
            // 回执不带校验和：构造一个本应收到的头部再字节全比。
            probe[4] = frameNo; probe[5] = rx[6]; probe[6] = (byte)Math.Min(8, (stripMode ? 105 : 80) - rx[6]);
            if (TicktypeEvo75.IsAck(rx, 1, probe)) break;
            misorder++; soft++; softNote ??= $"回执内容不对(灯 {rx[6]} 起)";
            // 内容不对：软错误，接着等，等不到就超时清掉
        }
        // 等到了
        if (matched > 0) { misorder += matched; soft += matched; softNote ??= $"回执错序(等灯 {gapStart} 起,来的是 {rx![6]} 起)"; for (var i = 0; i < matched; i++) inflight.Dequeue(); }
        var lat = MsSince(inflight.Dequeue().sentAt);
        acks++; ackSum += lat; ackMax = Math.Max(ackMax, lat);
        return null;
    }

    // 发一帧：最多 Window 包不等回执流水发出去，包间留 Gap ms，再等齐回执。
    string? SendFrame(byte[] data)
    {
        frameNo++;
        // In-flight state is per frame. Acks still arriving for the previous frame fail the
        // frameNo check and count as stale.
        inflight.Clear(); soft = 0; softNote = null;
        var probe = new byte[32]; probe[1] = 76; probe[2] = 77; probe[3] = (byte)(stripMode ? 19 : 16);   // 期望的回执头
        var gap = Gap; var window = Window;
        // Each packet carries up to 8 LEDs of 3 bytes, so this rounds up: 240 bytes is 80 LEDs,
        // giving 10 packets, and 105 LEDs gives 14.
        for (var k = 0; k < (data.Length / 3 + 8 - 1) / 8; k++)
        {
            while (inflight.Count >= window)
            {
                var e = WaitOldest(probe);
                if (e != null) return e;
            }
            if (soft >= 3) return $"一帧里 {soft} 包回执没按时回(第一次:{softNote})";
            // lastWriteAt persists across frames, so the gap also holds between the last packet of
            // one frame and the first of the next.
            if (lastWriteAt != 0 && gap > 0) { var e = MsSince(lastWriteAt); if (e < gap) wait.Ms(gap - e); }
            var pkt = TicktypeEvo75.ChunkPkt(frameNo, k, data, stripMode);
            if (!TicktypeEvo75.Allowed(pkt)) { TicktypeEvo75.Log("拦下不在白名单的包"); return "白名单拦下"; }
            var wire = new byte[33]; Array.Copy(pkt, 0, wire, 1, 32);
            var t = Ts;
            stream!.Write(wire);
            lastWriteAt = Ts;
            // pkt[5] is the packet's start LED, the value the ack echoes back in rx[6].
            inflight.Enqueue((pkt[5], t));
        }
        while (inflight.Count > 0) { var e = WaitOldest(probe); if (e != null) return e; }
        return soft < 3 ? null : $"一帧里 {soft} 包回执没按时回(第一次:{softNote})";
    }

    // 本帧没出错：12ms 档连续 3 帧、其余档跑满 StepSec 秒没出错才快一档；定住后到点再试快一档。
    // 出错：还在试就退一档定住，退避时间加倍（最多 300 秒）；
    // 已定住时 10 秒内累计 3 次才再退一档。
    void Ladder(string? err)
    {
        if (err == null)
        {
            cleanFrames++;
            // retryAt of 0 means no retry is scheduled, for example once locked at the fastest
            // level.
            if (locked && idx + 1 < levels.Length && retryAt != 0 && Ts >= retryAt)
            {
                idx++; locked = false; cleanFrames = 0; levelAt = Ts;
                retries++;
                TicktypeEvo75.Log($"重试快一档:包间 {Gap}ms,最多 {Window} 包不等回执(这次再出错要等 {retrySec * 2:0} 秒再试)");
            }
            else if (!locked && (idx == 0 ? cleanFrames >= 3 : MsSince(levelAt) >= StepSec * 1000))
            {
                if (idx == 0) TicktypeEvo75.Log($"12ms 一包一回执 3 帧回执齐,回执平均 {(acks > 0 ? ackSum / acks : 0):0.0}ms");
                else TicktypeEvo75.Log($"{Gap}ms 档跑满 {StepSec:0} 秒没出错");
                if (idx + 1 < levels.Length) { idx++; cleanFrames = 0; levelAt = Ts; TicktypeEvo75.Log($"降到包间 {Gap}ms,最多 {Window} 包不等回执"); }
                // Reaching the last level locks at once, because there is nothing faster to try.
                if (idx + 1 >= levels.Length) { locked = true; retrySec = 30; retryAt = 0; TicktypeEvo75.Log($"定在包间 {Gap}ms"); }
            }
            return;
        }
        cleanFrames = 0;
        if (!locked)
        {
            if (idx == 0)
            {
                TicktypeEvo75.Log("12ms 档出错:" + err + ";留在 12ms 再试");
                return;
            }
            idx--; locked = true; levelAt = Ts;
            // retryAt is nonzero only after an earlier fallback, so only failures on a retry
            // double the wait: 30, 60, 120, 240, then 300.
            if (retryAt != 0) retrySec = Math.Min(300, retrySec * 2);   // 再出错就加倍，最多 300 秒
            retryAt = After(Ts, retrySec * 1000);
            TicktypeEvo75.Log($"退档:{err} → 回到包间 {Gap}ms 并定住,{retrySec:0} 秒后再试快一档");
        }
        else if (++lockFaults >= 3 && idx > 0)
        {
            idx--; lockFaults = 0;
            retryAt = After(Ts, retrySec * 1000);
            TicktypeEvo75.Log($"退档:10 秒内出错 3 次(最近一次:{err})→ 包间 {Gap}ms,{retrySec:0} 秒后再试快一档");
        }
        else if (retryAt != 0) retryAt = After(Ts, retrySec * 1000);
    }

    public bool BeforeRender(WaitHandle wake)
    {
        // Paces from whichever came later, the last send or the last render.
        var reference = Math.Max(frameAt, renderAt);
        if (reference != 0)
        {
            var elapsed = MsSince(reference);
            if (elapsed < MinFrameMs) wait.Ms(MinFrameMs - elapsed);
        }
        else if (stream == null) wait.Ms(MinFrameMs);
        prepared = true;
        renderAt = Ts;
        return true;
    }
    // 发一帧：没变且最近发过就跳过；最小帧距、回执阶梯都在这里兜（不超 ~30 帧/秒）。
    public bool Send(byte[] rgb)
    {
        if (!this.prepared)
        {
            if (frameAt != 0) { var wait = MsSince(frameAt); if (wait < MinFrameMs) this.wait.Ms(MinFrameMs - wait); }
            else if (stream == null) wait.Ms(MinFrameMs);                 // 没键盘也别在开机时空转烧 CPU
        }
        // The flag must be read before it is cleared, because it decides whether render-to-send
        // latency is counted.
        var prepared = this.prepared;
        this.prepared = false;
        if (!EnsureOpen()) return false;
        try
        {
            var colors = TicktypeEvo75.RenderFrame(rgb, stripMode);
            if (stripMode) strips?.Apply(colors, Now.Seconds, 1);
            frameAt = Ts;
            // An unchanged frame is skipped only after a clean send. It is resent at least every
            // 500ms so the keyboard keeps receiving frames.
            if (!needFull && lastSent != null && colors.AsSpan().SequenceEqual(lastSent!) && MsSince(lastOkAt) < IdleResendMs)
            {
                skipped++;
                Stats();
                return true;   // 最近发过、没变
            }
            var t0 = Ts;
            var result = SendFrame(colors);
            if (result == null)
            {
                frames++; sendSum += MsSince(t0);
                if (prepared) latSum += MsSince(renderAt);                  // 只有真正合成后的帧才计算这个端到端延迟
                lastSent = colors; lastOkAt = Ts;
                // 软错误的这一帧仍然送到了（画面正确），但留一个脏标记：下一帧做完整重发，不凭单帧增量赌缓存同步
                needFull = soft > 0;
                if (soft > 0) softFrames++;                                 // 混成一团的回执：这帧照送、下一帧先重发
            }
            else { faults++; needFull = true; Drain(); }                    // 整帧作废：下一帧整帧重发
            // 软错误也交给阶梯当出错处理
            Ladder(result ?? (soft > 0 ? softNote : null));
            Stats();
            return true;
        }
        catch (Exception ex) { TicktypeEvo75.Log("发送失败,断开重连:" + ex.Message); Drop(); frameAt = 0; return false; }
    }

    void Stats()
    {
        var span = MsSince(statAt) / 1000.0;
        if (span < 10) return;
        TicktypeEvo75.Log($"10 秒:发出 {frames} 帧({frames / span:0.0} 帧/秒),没变跳过 {skipped},整帧作废 {faults},回执迟到照发 {softFrames} 帧(超时 {timeouts} / 错序 {misorder} / 回 FF {rejected}),旧帧回执 {stale};" +
            $"合成到发完平均 {(frames > 0 ? latSum / frames : 0):0.0}ms;试快档 {retries} 次;" +
            $"回执 {acks} 包 平均 {(acks > 0 ? ackSum / acks : 0):0.0}ms 最长 {ackMax:0.0}ms;一帧发完平均 {(frames > 0 ? sendSum / frames : 0):0.0}ms;" +
            $"包间 {Gap}ms 最多 {Window} 包不等回执{(locked ? "(已定档)" : "(还在试)")};约 {frames * (stripMode ? 14 : Chunks) * 32 / span / 1024:0.0}KB/s 送到键盘");
        lockFaults = 0; ResetStats();
    }

    public void Release()
    {
        // 关闭时先发一包停帧。
        // 停帧后键盘回到固件自己的灯效；固件侧也有 1 秒超时兜底。
        if (stream != null)
        {
            try
            {
                var q = TicktypeEvo75.Query(false);
                q[3] = 18;   // 停帧
                if (TicktypeEvo75.Allowed(q))
                {
                    var pkt = new byte[33];
                    Array.Copy(q, 0, pkt, 1, 32);
                    stream.Write(pkt);
                }
            }
            catch { }
            TicktypeEvo75.Log("发送停止指令；未收到时由固件在一秒超时后恢复");
        }
        Drop();
        frameAt = 0;
    }

    public void Reset() => Release();
}
