/*
 * Sends 512-byte lighting frames over a feature-report transport as one serialised transaction per
 * frame, and stops permanently after the first failure. Send opens the transport lazily and skips
 * an identical frame repeated within 0.3 s. It then writes the header under the transport's
 * FrameGate, polls for the 04 20 acknowledgement, writes the colour packets, the empty packet and
 * 04 02, and checks the final acknowledgement. Any exception, the session limit of 30 seconds or
 * 600 frames, or a Release that interrupts a transaction sets desynchronized, after which Send
 * returns false. Count gathers outcomes and logs them every 60 seconds.
 */
using System.Diagnostics;

namespace DeviceBattery;

/// <summary>
/// 整帧事务:先发包头,等 04 20 就绪(状态 0 时最多再问 10 次 / 100ms),
/// 再发 8 包颜色 + 1 包空包,最后发 04 02 等确认。
/// 出错后状态不确定,锁存停止,不自动重发包头。
/// </summary>
internal sealed class SonixRecovery
{
    private readonly Func<ISonixFeatureTransport?> open;
    private readonly Action<string> log;
    private readonly Action<int> delay;
    /// <summary>
    /// The clock and the delay can be injected; by default now is Stopwatch time in seconds and
    /// delay is Thread.Sleep in milliseconds.
    /// </summary>
    private readonly Func<double> now;
    /// <summary>
    /// The header is cloned in the constructor, so a later change to the caller's array does not
    /// affect it.
    /// </summary>
    private readonly byte[] head;
    private ISonixFeatureTransport? transport;
    /// <summary>
    /// This is the last confirmed frame, used to skip duplicates; Close and Failed clear it.
    /// </summary>
    private byte[]? previous;
    private double lastSent;
    /// <summary>
    /// This latch is set on failure, at the session limit and on an interrupted Release, and
    /// nothing in this class resets it.
    /// </summary>
    private bool desynchronized;
    private long sequence;
    private int completedWrites;
    private double statsSince;
    private double statsLongestMs;
    private int statsSuccess;
    private int statsErrors;
    private int statsNotReady;
    private int statsZeroCommitted;
    private int statsRejected;
    /// <summary>
    /// Release reads this flag with Volatile and without the state lock.
    /// </summary>
    private int inTransaction;
    private int rawLogged;
    private double frameStartedAt;
    private readonly int packetGapMs;
    private readonly string profile;
    private double? sessionStarted;
    private int confirmedFrames;
    private readonly object state = new();
    private string phase = "打开接口";
    public bool Connected => Volatile.Read(ref transport) != null;

    public SonixRecovery(Func<ISonixFeatureTransport?> open, byte[] head, Action<string> log, Func<double>? now = null, Action<int>? delay = null, int packetGapMs = 1, string profile = "baseline")
    {
        this.packetGapMs = packetGapMs;
        this.profile = profile;
        this.open = open;
        this.head = (byte[])head.Clone();
        this.log = log;
        this.now = now ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
        this.delay = delay ?? Thread.Sleep;
        statsSince = this.now();
    }

    private void Close()
    {
        var previous = transport;
        // The transport is cleared before disposal so that Connected reports false at once;
        // dispose errors are ignored.
        Volatile.Write(ref transport, null);
        this.previous = null;
        try { previous?.Dispose(); } catch { }
    }

    private void Failed(Exception error)
    {
        previous = null;
        desynchronized = true;
        // 失败后只锁存并停止,不自动重发包头。
        log($"F98诊断v3: profile={profile} seq={sequence} phase={phase} completedWrites={completedWrites} elapsedMs={(now() - frameStartedAt) * 1000:0.0}; {error.Message}; 状态不确定，已锁存停止。请键盘本体断电后重新启动Lumo，不自动重发包头");
        Close();
    }

    private void Count(bool success, bool notReady, double? frameStarted, bool zeroCommitted = false, bool softRejected = false)
    {
        // A soft rejection takes precedence over success when the counters are updated.
        if (softRejected) statsRejected++;
        else if (success) statsSuccess++;
        else statsErrors++;
        if (notReady) statsNotReady++;
        if (zeroCommitted) statsZeroCommitted++;
        var current = now();
        // The longest frame is measured from the start of the transaction; a backward clock step
        // is clamped to 0.
        if (frameStarted is { } started) statsLongestMs = Math.Max(statsLongestMs, Math.Max(0, current - started) * 1000);
        // Once 60 seconds have passed since the window began, the totals are logged and reset; the
        // first window starts at construction.
        if (current - statsSince < 60) return;
        log($"F98诊断v3: 60 秒统计 成功 {statsSuccess} 帧、异常 {statsErrors} 次、未就绪 {statsNotReady} 次、开始状态0但提交成功 {statsZeroCommitted} 帧、提交拒绝 {statsRejected} 帧、最长整帧 {statsLongestMs:0.0}ms");
        statsSince = current;
        statsSuccess = statsErrors = statsNotReady = statsZeroCommitted = statsRejected = 0;
        statsLongestMs = 0;
    }

    private byte[] Ack(byte command)
    {
        var ack = transport!.Get();
        // An acknowledgement must be 65 bytes with report ID 0, then 04 and the expected command
        // byte. Anything else throws and aborts the frame.
        if (ack == null || ack.Length != 65 || ack[0] != 0 || ack[1] != 4 || ack[2] != command)
            throw new IOException($"应答不匹配 04 {command:X2}: {(ack == null ? "null" : Convert.ToHexString(ack.AsSpan(0, Math.Min(16, ack.Length))))}");
        // The first 17 bytes are logged while rawLogged is below 8, and for any commit reply whose
        // status byte is nonzero.
        if (rawLogged < 8 || (command == 2 && ack[4] != 0)) log($"F98诊断v3: profile={profile} seq={sequence} phase={phase} rx={Convert.ToHexString(ack.AsSpan(0, 17))}");
        return ack;
    }

    private void Put(byte[] data)
    {
        var packet = new byte[65];
        // Byte 0 stays 0 as the report ID and the data starts at index 1, so data may be at most
        // 64 bytes. For example, 04 02 becomes 00 04 02 followed by zeros.
        Array.Copy(data, 0, packet, 1, data.Length);
        transport!.Set(packet);
        completedWrites++;
    }

    public bool Send(byte[] data)
    {
        // The length check runs before the lock and throws instead of returning false, so a bad
        // argument does not latch the link.
        if (data == null || data.Length != 512) throw new ArgumentException("Sonix frame must contain 512 bytes", nameof(data));
        lock (state)
        {
            if (desynchronized) return false;
            sessionStarted ??= now();
            // The session clock starts at the first Send. Whichever limit is hit first, 30 seconds
            // or 600 confirmed frames, ends the session for good.
            if (now() - sessionStarted.Value >= 30 || confirmedFrames >= 600)     // 硬上限,两者任一先到
            {
                desynchronized = true;
                log($"F98诊断v3: profile={profile} 测试窗口结束（最多30秒/600完整帧），停发；下一模式需物理断电后重开");
                Close();
                return false;
            }
            // The per-frame counters are reset before any I/O, so a failure log describes only
            // this frame.
            sequence++; completedWrites = 0; frameStartedAt = now();
            var notReady = false;
            var zeroCommitted = false;
            var outcomeStarted = default(double?);
            try
            {
                if (transport == null)
                {
                    phase = "打开接口";
                    Volatile.Write(ref transport, open() ?? throw new IOException("找不到灯光接口"));
                    rawLogged = 0;
                    log("F98诊断v3: 灯光接口已连上（限时 Feature IO、整帧串行）");
                }
                // A duplicate returns true without counting it or moving lastSent. An unchanged
                // frame is therefore sent again once 0.3 s have passed since the last real send.
                if (previous != null && data.SequenceEqual(previous) && now() - lastSent < .3)
                    return true;
                // 整笔事务与接口级的其他操作串行
                lock (transport.FrameGate)
                {
                    // The flag is set inside the gate so that Release can tell a transaction is in
                    // flight.
                    Volatile.Write(ref inTransaction, 1);
                    try
                    {
                        outcomeStarted = now();
                        phase = "发送 04 20";
                        if (sequence == 1) log($"F98诊断v3: profile={profile} header={Convert.ToHexString(head)} gap={packetGapMs}ms; 候选未确认适用，异常后不自动续帧");
                        Put(head);
                        phase = "等待 04 20 就绪";
                        var firstAck = Ack(0x20);
                        if (rawLogged < 5) log($"F98诊断v3: 04 20 回包 {Convert.ToHexString(firstAck, 1, 16)}");
                        int ready = 0;
                        var readyStarted = now();
                        // Polling continues while the status byte at index 4 is 0, for at most 10
                        // extra reads within 100 ms. For example, statuses 0, 0, 1 give two
                        // retries and end with ready = 2.
                        while (firstAck[4] == 0 && ready < 10 && (now() - readyStarted) < 0.100)
                        {
                            delay(1);
                            firstAck = Ack(0x20);
                            ready++;
                        }
                        // If the status is still 0 after polling, the frame goes ahead anyway and
                        // is counted as zero-committed if the commit succeeds.
                        zeroCommitted = firstAck[4] == 0;
                        // Only status 0 or 1 is accepted; any other value throws before any colour
                        // data is written.
                        if (firstAck[4] != 0 && firstAck[4] != 1)
                        {
                            notReady = true;
                            throw new IOException($"开始应答状态异常（状态 {firstAck[4]:X2}），没有发送颜色数据");
                        }
                        for (int i = 0; i < 8; i++)
                        {
                            phase = $"颜色包 {i + 1}/8";
                            // Slice i covers bytes i×64 to i×64+63; for example, i = 7 sends bytes
                            // 448–511.
                            Put(data[(i * 64)..((i + 1) * 64)]);
                            delay(packetGapMs);
                        }
                        phase = "尾部空包";
                        Put(new byte[64]);
                        phase = "发送 04 02";
                        Put(new byte[] { 0x04, 0x02 });
                        phase = "等待 04 02 确认";
                        var secondAck = Ack(0x02);
                        if (rawLogged < 5) { rawLogged++; log($"F98诊断v3: 04 02 回包 {Convert.ToHexString(secondAck, 1, 16)}"); }
                        // The commit counts only when the status byte is 0; any other status
                        // throws.
                        if (secondAck[4] != 0)
                            throw new IOException($"提交未确认（状态 {secondAck[4]:X2}）");
                        log($"F98诊断v3: profile={profile} seq={sequence} phase=完整提交 completedWrites={completedWrites} elapsedMs={(now() - frameStartedAt) * 1000:0.0} rawAck={Convert.ToHexString(secondAck.AsSpan(0, 17))}");
                    }
                    finally
                    {
                        // The flag is cleared in finally, so a throw inside the transaction does
                        // not leave it set.
                        Volatile.Write(ref inTransaction, 0);
                    }
                }
                // A clone is stored so that later changes to the caller's array do not defeat the
                // duplicate check.
                previous = (byte[])data.Clone();
                confirmedFrames++;
                lastSent = now();
                Count(true, false, outcomeStarted, zeroCommitted);
                return true;
            }
            catch (Exception error)
            {
                // The failure is counted before Failed closes the transport and sets the latch.
                Count(false, notReady, outcomeStarted);
                Failed(error);
                return false;
            }
        }
    }

    public void Release()
    {
        // These reads and the Cancel call happen outside the state lock, so Cancel can interrupt a
        // Send that holds the lock while blocked in transport I/O. busy is sampled before
        // cancelling.
        var link = Volatile.Read(ref transport);
        var busy = Volatile.Read(ref inTransaction) != 0;
        try { link?.Cancel(); } catch { }
        lock (state)
        {
            // Only an interrupted transaction sets the latch; an idle Release just closes the
            // link, and the next Send reopens it.
            if (busy)
            {
                desynchronized = true;
                log("F98诊断v3: Release中断在途事务，锁存停止，不按等待时间判断设备已复位");
            }
            Close();
        }
    }
}
