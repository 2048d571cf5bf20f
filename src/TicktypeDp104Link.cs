using System.Diagnostics;
using System.Threading;
using HidSharp;
namespace DeviceBattery;
sealed class TicktypeDp104Link : IFrameLink {
    const string P = "lights.ticktype-dp104-lm.";
    /// <summary>
    /// 312 bytes are 104 RGB LEDs, sent as 13 packets of 8 LEDs each (13 × 8 = 104).
    /// </summary>
    const int Bytes=312, Chunks=13; const double AckMs=50, MinFrameMs=33, IdleResendMs=500, StepSec=2;
    HidStream? stream; string? path; DateTime lastTry; byte[]? rx; bool loggedFail;
    readonly HiResWait wait = new();
    byte frameNo; byte[]? lastSent; long frameAt, lastOkAt, lastWriteAt;
    bool needFull = true; // 为 true 时下一帧不跳过，整帧发
    int[] levels = new[] {12}; int window = 4; readonly Queue<(int C, long T)> inflight = new(); // 包号的同时按发送顺序记下发出时间
    int idx; bool locked; int cleanFrames; long levelAt, retryAt; double retrySec = 30;
    int soft, softFrames; // soft：这一帧里回执超时、错序或内容不对的包数
    int retries; string? softNote;
    bool prepared; long renderAt; double latSum; // 合成到发送完成
    int frames, skipped, faults, timeouts, misorder, rejected, stale, acks, lockFaults;
    double ackSum, ackMax, sendSum; long statAt;
    public bool Connected => stream != null;
    public string OfflineNote => "没连上：要插线，并且刷了 Peldera 整帧测试固件";
    public int FrameMs => 33;
    public bool SelfPaced => true;

    static long Ts => Stopwatch.GetTimestamp();
    static double MsSince(long t) => (Ts - t) * 1000.0 / Stopwatch.Frequency;
    static long After(long t, double ms) => t + (long)(ms * Stopwatch.Frequency / 1000.0);

    int Gap => levels[idx]; // 连续两包写入之间至少隔多久
    /// <summary>
    /// The window applies only below 12ms; at 12ms there is only one unacknowledged packet at a
    /// time.
    /// </summary>
    int Window => Gap < 12 ? window : 1; // 12ms（每包等回执）不开窗口

    bool EnsureOpen() {
        if (stream != null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        if (!TicktypeDp104.Present()) { if (!loggedFail) { loggedFail = true; TicktypeDp104.Log("没找到刷了 Peldera 测试固件的 DP104(要插线),不发"); } return false; }
        var d = TicktypeDp104.Find();
        try { stream = d?.Open(); path = d?.DevicePath; } catch { stream = null; }
        if (stream == null) { if (!loggedFail) { loggedFail = true; TicktypeDp104.Log("打不开 FF60 接口"); } return false; }
        stream.WriteTimeout = 200; loggedFail = false;
        // At least 33 bytes: the report ID byte plus a 32-byte report, so rx[1..8] can always be
        // indexed.
        rx = new byte[Math.Max(33, d!.GetMaxInputReportLength())];
        TicktypeDp104.ActivePath = path;
        var target = Math.Clamp(Settings.Int(P + "gapMs", 2), 0, 12);
        window = Math.Clamp(Settings.Int(P + "window", 4), 1, 8);
        // Levels run from slow to fast and end at the configured target. Target 2 gives 12, 6, 3,
        // 2; target 5 gives 12, 6, 5; target 12 gives just 12, which locks at once.
        levels = new[]{12, 6, 3, 2}.Where(g => g > target).Append(target).Distinct().ToArray();
        idx = 0; locked = levels.Length == 1; cleanFrames = 0; levelAt = Ts; retryAt = 0; retrySec = 30;
        needFull = true; lastSent = null; frameAt = lastOkAt = lastWriteAt = 0;
        inflight.Clear(); ResetStats(); Drain();
        TicktypeDp104.Log($"已连上(测试版):先按 12ms 一包一回执发 3 帧,再按 {string.Join(" → ", levels.Skip(1))}ms 逐级试,每级 {StepSec} 秒;最多 {window} 包不等回执;回执只说明 Master 收到,灯亮不亮看实物");
        return true;
    }

    void ResetStats() { frames = skipped = faults = timeouts = misorder = rejected = stale = acks = softFrames = retries = 0; ackSum = ackMax = sendSum = latSum = 0; statAt = Ts; }
    /// <summary>
    /// This discards up to 64 leftover reports with a 1ms timeout, so late acks from an earlier
    /// frame are not read as current ones.
    /// </summary>
    void Drain() { stream!.ReadTimeout = 1; for (int i = 0; i < 64; i++) { try { if (stream.Read(rx!) <= 0) break; } catch { break; } } }
    /// <summary>
    /// Clearing ActivePath makes Present probe the device again before the next open.
    /// </summary>
    void Drop() { try { stream?.Dispose(); } catch { } stream = null; TicktypeDp104.ActivePath = null; inflight.Clear(); }

    // 等最早那包的回执。返回 null 表示收到或已记为超时；返回值表示这一帧作废
    string? WaitOldest(byte[] probe) {
        var (oc, ot) = inflight.Peek();
        // The deadline runs from when the oldest packet was written, not from when waiting began.
        long deadline = After(ot, AckMs);
        int k;
        while (true) {
            long now = Ts;
            // A timeout drops that packet and lets the frame continue; only the third soft error
            // abandons it.
            if (now >= deadline) { timeouts++; soft++; softNote ??= $"回执超时(帧 {frameNo} 灯 {oc} 起,{AckMs:0}ms 没回)"; inflight.Dequeue(); return null; }
            // The remaining time is rounded up to whole milliseconds, and is never below 1.
            stream!.ReadTimeout = Math.Max(1, (int)Math.Ceiling((deadline - now) * 1000.0 / Stopwatch.Frequency));
            int n; try { n = stream.Read(rx!); } catch (TimeoutException) { continue; } // IOException（设备被拔）上抛，走外层断开重连
            if (n < 9) continue;
            if (rx![1] == 0xFF && rx[2] == 'L' && rx[3] == 'M') { rejected++; return "固件回 FF(不认这包)"; }
            if (rx[1] != 1 || rx[2] != 'L' || rx[3] != 'M' || rx[4] != 0x10) continue; // 不是回执
            if (rx[5] != frameNo) { stale++; continue; } // 别的帧的回执
            // k is the position of the acked packet in the queue. An ack for a later packet means
            // the k packets before it were skipped.
            k = 0; foreach (var (c, _) in inflight) { if (c == rx[6]) break; k++; }
            if (k >= inflight.Count) { stale++; continue; } // 分块号对不上队列
            probe[4] = frameNo;     // 帧号
            probe[5] = rx[6];       // 起始灯号：按回执里的这一包来比对
            // This is the LED count the firmware echoes for that packet: 8, or fewer if fewer LEDs
            // remain after the start index.
            probe[6] = (byte)Math.Min(8, Bytes / 3 - rx[6]);
            if (TicktypeDp104.IsAck(rx, 1, probe)) break;
            misorder++; soft++; softNote ??= $"回执内容不对(灯 {rx[6]} 起)"; // 字段不对的回执:接着等,或超时
        }
        // 前面被跳过去的包：按错序记下并移出队列
        if (k > 0) { misorder += k; soft += k; softNote ??= $"回执错序(等灯 {oc} 起,来的是 {rx[6]} 起)"; for (int i = 0; i < k; i++) inflight.Dequeue(); }
        // Latency is measured from just before this packet's Write, so write time is included.
        var took = MsSince(inflight.Dequeue().T); acks++; ackSum += took; ackMax = Math.Max(ackMax, took);
        return null;
    }

    // 按当前包间隔和窗口发一整帧。返回 null 表示发完 13 包且等完了每一个回执
    string? SendFrame(byte[] data) {
        // frameNo wraps at 256. Clearing the queue means packets left over from an aborted frame
        // can never match.
        frameNo++; inflight.Clear(); soft = 0; softNote = null;
        var probe = new byte[32]; probe[1] = (byte)'L'; probe[2] = (byte)'M'; probe[3] = 0x10;
        int gap = Gap, win = Window; // 一帧中途不换包间隔和窗口
        for (int c = 0; c < Chunks; ) {                                             // 窗口满了先等最早一包的回执，再接着发
            // After an ack is consumed or timed out, the loop rechecks the window before writing.
            if (inflight.Count >= win) { var e = WaitOldest(probe); if (e != null) return e; continue; }
            if (soft >= 3) return $"一帧里 {soft} 包回执没按时回(第一次:{softNote})"; // 整帧作废
            // lastWriteAt carries across frames, so the gap also holds between the last packet of
            // one frame and the first of the next.
            if (lastWriteAt != 0 && gap > 0) { var d = MsSince(lastWriteAt); if (d < gap) wait.Ms(gap - d); }
            var pkt = TicktypeDp104.ChunkPkt(frameNo, c, data);
            if (!TicktypeDp104.Allowed(pkt)) { TicktypeDp104.Log("拦下不在白名单的包"); return "白名单拦下"; }
            var w = new byte[33]; Array.Copy(pkt, 0, w, 1, 32); // 第 0 字节放 report id
            // The packet's start-LED byte is queued, because acks identify the packet by it in
            // rx[6].
            long t0 = Ts; stream!.Write(w); lastWriteAt = Ts; inflight.Enqueue((pkt[5], t0));
            c++;
        }
        while (inflight.Count > 0) { var e = WaitOldest(probe); if (e != null) return e; } // 发完后把剩下的回执等掉
        // With 1–2 soft errors this still returns null; the caller sees them through soft.
        return soft >= 3 ? $"一帧里 {soft} 包回执没按时回(第一次:{softNote})" : null;
    }

    // err 为 null 表示这一帧干净；回执没按时回的帧也按出错算
    void Ladder(string? err) {
        if (err == null) {
            cleanFrames++;
            // 定档后到了重试时间：回头再试快一档
            if (locked && idx + 1 < levels.Length && retryAt != 0 && Ts >= retryAt) {
                // The log shows retrySec*2 because a failure on this retry doubles the wait.
                idx++; locked = false; cleanFrames = 0; levelAt = Ts; retries++;
                TicktypeDp104.Log($"重试快一档:包间 {Gap}ms,最多 {Window} 包不等回执(这次再出错要等 {retrySec*2:0} 秒再试)");
                return;
            }
            if (locked) return;
            // The 12ms level needs 3 clean frames; faster levels need StepSec (2 s) without error.
            bool ok = idx == 0 ? cleanFrames >= 3 : MsSince(levelAt) >= StepSec * 1000;
            if (!ok) return;
            if (idx == 0) TicktypeDp104.Log($"12ms 一包一回执 3 帧回执齐,回执平均 {(acks > 0 ? ackSum / acks : 0):0.0}ms");
            else TicktypeDp104.Log($"{Gap}ms 档跑满 {StepSec} 秒没出错");
            if (idx + 1 < levels.Length) { idx++; cleanFrames = 0; levelAt = Ts; TicktypeDp104.Log($"降到包间 {Gap}ms,最多 {Window} 包不等回执"); }
            // Reaching the fastest level locks it with no retry scheduled, since there is nothing
            // faster to try.
            if (idx + 1 >= levels.Length) { locked = true; retrySec = 30; retryAt = 0; TicktypeDp104.Log($"定在包间 {Gap}ms"); }
        } else {
            cleanFrames = 0;
            if (!locked) {
                if (idx == 0) { TicktypeDp104.Log("12ms 档出错:" + err + ";留在 12ms 再试"); return; }
                idx--; locked = true; levelAt = Ts;
                // The wait doubles only when the failure came from a retry: 30, 60, 120, 240, then
                // capped at 300 s.
                if (retryAt != 0) retrySec = Math.Min(300, retrySec * 2);
                retryAt = After(Ts, retrySec * 1000);
                TicktypeDp104.Log($"退档:{err} → 回到包间 {Gap}ms 并定住,{retrySec:0} 秒后再试快一档"); return;
            }
            // lockFaults is reset by Stats every 10 s, so three faults inside one window drop one
            // more level.
            lockFaults++; if (lockFaults >= 3 && idx > 0) { idx--; lockFaults = 0; retryAt = After(Ts, retrySec * 1000); TicktypeDp104.Log($"退档:10 秒内出错 3 次(最近一次:{err})→ 包间 {Gap}ms,{retrySec:0} 秒后再试快一档"); }
            else if (retryAt != 0) retryAt = After(Ts, retrySec * 1000); // 还在出错:推迟下一次试快档
        }
    }
    public bool BeforeRender(WaitHandle wake) {
        // Pacing counts from the later of the last send and the last render, keeping at least 33ms
        // between frames.
        long last = Math.Max(frameAt, renderAt);
        if (last != 0) { var e = MsSince(last); if (e < MinFrameMs) wait.Ms(MinFrameMs - e); }
        else if (stream == null) wait.Ms(MinFrameMs); // 从没连过：守住循环，不然会空转
        // prepared tells Send that pacing is done and that render-to-send latency can be counted.
        prepared = true; renderAt = Ts; return true;
    }
    public bool Send(byte[] rgb) {
        if (!prepared) { if (frameAt != 0) { var e0 = MsSince(frameAt); if (e0 < MinFrameMs) wait.Ms(MinFrameMs - e0); } else if (stream == null) wait.Ms(MinFrameMs); }
        bool counted = prepared; prepared = false;
        if (!EnsureOpen()) return false;
        Exception? failure = null;
        try {
            // The frame is always 312 bytes: short input is zero-padded and longer input is
            // truncated.
            byte[] full = new byte[Bytes]; Array.Copy(rgb, full, Math.Min(Bytes, rgb.Length));
            frameAt = Ts;
            // Skipping needs a previous frame with no soft errors, identical data, and a send
            // within 500ms, so an unchanged frame is still resent every 500ms.
            if (!needFull && lastSent != null && full.AsSpan().SequenceEqual(lastSent) && MsSince(lastOkAt) < IdleResendMs) {
                skipped++; Stats(); return true; // 没变且刚发过：跳过
            }
            long s0 = Ts;
            var err = SendFrame(full);
            if (err == null) {
                frames++; sendSum += MsSince(s0); if (counted) latSum += MsSince(renderAt);
                lastSent = full; lastOkAt = Ts; needFull = soft > 0; if (soft > 0) softFrames++;
            } else {
                faults++; needFull = true; Drain(); // 下一帧得整帧发
            }
            // Frames with soft errors still count as errors for the ladder even though they were
            // delivered.
            Ladder(err ?? (soft > 0 ? softNote : null)); Stats();
            return true;
        } catch (Exception e) { failure = e; }
        TicktypeDp104.Log("发送失败,断开重连:" + failure!.Message);
        Drop(); frameAt = 0; return false; // frameAt 也重置：断开后的第一帧不该被限速拖住
    }
    void Stats() {
        var e = MsSince(statAt) / 1000; if (e < 10) return;
        TicktypeDp104.Log($"10 秒:发出 {frames} 帧({frames / e:0.0} 帧/秒),没变跳过 {skipped},整帧作废 {faults},回执迟到照发 {softFrames} 帧(超时 {timeouts} / 错序 {misorder} / 回 FF {rejected}),旧帧回执 {stale};"
            + $"合成到发完平均 {(frames > 0 ? latSum / frames : 0):0.0}ms;试快档 {retries} 次;"
            + $"回执 {acks} 包 平均 {(acks > 0 ? ackSum / acks : 0):0.0}ms 最长 {ackMax:0.0}ms;一帧发完平均 {(frames > 0 ? sendSum / frames : 0):0.0}ms;"
            + $"包间 {Gap}ms 最多 {Window} 包不等回执{(locked ? "(已定档)" : "(还在试)")};约 {frames * Chunks * 32 / e / 1024.0:0.0}KB/s 送到 Master");
        lockFaults = 0; ResetStats();
    }
    public void Release() { if (stream != null) TicktypeDp104.Log("停止发送(约 1 秒后键盘自己回原厂灯效)"); Drop(); frameAt = 0; }
    public void Reset() => Release();
}
