/*
 * Pushes frames to the keyboard through the receiver, with each Send serialized by a lock. Send
 * opens the HID stream on demand and starts a reader thread for that stream. Before pushing, it
 * checks the online state and opens a session. The reader thread updates the shared volatile
 * fields (active, needCheck, got65, got93) and nextTry from replies, which is how Send learns that
 * the session ended or the keyboard went away. Every write passes the whitelist and the timing
 * gaps in Write. A failure drops the stream and blocks reopening for 3 seconds, and Release closes
 * both the session and the stream.
 */
namespace DeviceBattery;

using HidSharp;

// WOBKEY 雨75 V2 2.4G 接收器推灯:先查 65 键盘在线,再开 93 会话;键盘不在线或会话没开上,3 秒后再试。
// 约 30 帧/秒,包间至少 10 毫秒,读回包后至少 50 毫秒;画面不变时每 0.5 秒补一帧保活。
// 回包是 BE xx 05 值 ED 短包;E3 回包值 0 算确认,非 0 算拒绝。
sealed partial class RainyV2RxLink : IFrameLink
{
    const string Tag = RainyV2Rx.BoardId;
    /// <summary>
    /// 1000 / 30, so one frame every 33.3 ms.
    /// </summary>
    const double PaceMs = 33.333333333333336;
    const double KeepAliveSec = 0.5;
    const double GapMs = 10;
    const double AfterReadMs = 50;
    const double ReopenGapMs = 100;
    const double RetrySec = 3;
    HidStream stream;
    /// <summary>
    /// lastTry limits opening to once a second, retryAt blocks it after a failure, and lastSent
    /// drives the keep-alive.
    /// </summary>
    DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue, lastSent = DateTime.MinValue;
    DateTime nextTry = DateTime.MinValue, wiredAt = DateTime.MinValue; // 会话没开 / 失败后的重试时间
    /// <summary>
    /// Stopwatch timestamps; 0 means never, which Since turns into an unlimited elapsed time, so no
    /// wait is applied.
    /// </summary>
    long frameAt;
    long lastWrite, lastRead, lastClose;
    volatile bool active;
    bool logged, loggedWait;
    volatile bool needCheck = true;
    volatile int got65 = -1, got93 = -1; // 最近收到的 65 / 93 回包的值(没收到是 -1)
    byte[] prev;
    volatile string gotVer;
    /// <summary>
    /// acks, naks and other are incremented by the reader thread and reset by Send after each stats
    /// line.
    /// </summary>
    int acks, naks, other, ends, offs, reopens, opened;
    string firstNak;
    int statN, statKeep, statLines;
    DateTime statAt = DateTime.UtcNow;
    readonly ManualResetEventSlim replied = new(false);
    readonly object lk = new();

    public bool Connected => stream != null;
    public int FrameMs => 10; // 自己按 33.3 毫秒控帧
    public bool SelfPaced => true;

    static void Log(string s)
    {
        try
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n");
        }
        catch { }
    }

    static double Since(long t) => t == 0 ? double.MaxValue : Compat.Elapsed(t).TotalMilliseconds;
    static long Now() => System.Diagnostics.Stopwatch.GetTimestamp();

    // 只写白名单里的包
    void Write(byte[] p)
    {
        if (!RainyV2Rx.Allowed(p))
            throw new InvalidOperationException("白名单拦下一包:" + Hex(p, 8));
        // Example: a write 4 ms ago and a read 20 ms ago give max(6, 30) = 30 ms of waiting; waits
        // of 0.5 ms or less are skipped.
        var wait = Math.Max(GapMs - Since(lastWrite), AfterReadMs - Since(lastRead));
        if (wait > 0.5) Delay.Ms(wait);
        var report = new byte[257]; // 256 字节本体前面加报告 ID 0
        Array.Copy(p, 0, report, 1, 256);
        try { stream.Write(report); }
        finally { lastWrite = Now(); }
    }

    /// <summary>
    /// One thread per opened stream; it stops once stream no longer refers to s, which happens
    /// after Drop or a reopen, and read timeouts just repeat that check.
    /// </summary>
    void Reader(HidStream s)
    {
        var report = new byte[257];
        while (true)
        {
            int n;
            try { n = s.Read(report); }
            catch (TimeoutException) { if (stream != s) break; continue; }
            catch { break; }
            if (stream != s) return;
            if (n < 6 || report[0] != 0 || report[1] != 0xBE) { Interlocked.Increment(ref other); continue; }
            if (report[2] == 0xD1)
            {
                // The version reply is stored as its first 12 bytes in hex and skips the
                // short-reply check.
                gotVer = Hex(report.AsSpan(1), 12);
                replied.Set();
                continue;
            }
            // Short replies need length 5 at byte 3, the value at byte 4 and ED at byte 5.
            if (report[3] != 5 || report[5] != 0xED) { Interlocked.Increment(ref other); continue; }
            switch (report[2])
            {
                case 0x93: // 会话开关回包:01 开了 / 00 会话结束
                    got93 = report[4];
                    // A close reply counts as the session ending only while a session was active.
                    if (report[4] == 0 && active)
                    {
                        active = false;
                        Interlocked.Increment(ref ends);
                        Log("接收器结束了会话(93 05 00),停推,下一帧重开");
                    }
                    replied.Set();
                    break;
                case 0x65: // 键盘是否在线(0 = 不在线)
                    got65 = report[4];
                    if (report[4] == 0)
                    {
                        // Logs and counts only when pushing or when the keyboard was believed
                        // online, so repeated offline replies while waiting stay quiet.
                        if (active || !needCheck)
                        {
                            Interlocked.Increment(ref offs);
                            Log("键盘不在线(65 05 00),停推,每 3 秒再查");
                        }
                        active = false;
                        needCheck = true;   // 插回 / 唤醒后重查在线再开
                    }
                    else if (needCheck)
                    {
                        // A nonzero reply during a recheck clears needCheck and delays opening the
                        // session by ReopenGapMs (100 ms).
                        needCheck = false;  // 插回 / 唤醒:等一下再开会话
                        nextTry = DateTime.UtcNow.AddMilliseconds(ReopenGapMs);
                    }
                    replied.Set();
                    break;
                default:
                    // For E3, value 0 is an ack and anything else a rejection; the first rejection
                    // is kept as 6 hex bytes for the stats log.
                    if (report[2] == 0xE3)
                    {
                        if (report[4] == 0) Interlocked.Increment(ref acks);
                        else
                        {
                            Interlocked.Increment(ref naks);
                            firstNak ??= Hex(report.AsSpan(1), 6);
                        }
                    }
                    else Interlocked.Increment(ref other);
                    break;
            }
        }
    }

    // 写并等回包(最多 ms 毫秒);期间读线程照常收
    bool Ask(byte[] p, Func<bool> done, int ms)
    {
        // Reset before writing, so a signal left from an earlier reply cannot end the wait early;
        // each wake resets again and rechecks done, and a dropped stream ends the loop.
        replied.Reset();
        Write(p);
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < until && stream != null)
        {
            replied.Wait(TimeSpan.FromMilliseconds(Math.Max(1, (until - DateTime.UtcNow).TotalMilliseconds)));
            replied.Reset();
        }
        // Stamped even on timeout, so the next Write still keeps 50 ms after this exchange.
        lastRead = Now();
        return done();
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
        lastTry = DateTime.UtcNow;
        HidDevice d = null;
        try { d = RainyV2Rx.Find(); stream = d?.Open(); }
        catch (Exception e) { Log("打开失败:" + e.Message); stream = null; }
        if (stream == null) return false;
        stream.WriteTimeout = 300;
        stream.ReadTimeout = 500; // 读线程每 500 毫秒醒一次看流还在不在
        // A fresh stream starts with no session and must recheck online state; stats counters are
        // cleared.
        prev = null; frameAt = 0; active = false; needCheck = true; nextTry = DateTime.MinValue;
        acks = naks = other = 0; firstNak = null; statN = statKeep = statLines = 0; statAt = DateTime.UtcNow;
        var s = stream;
        // The reader gets this exact stream, so it can tell when the stream has been dropped or
        // replaced.
        new Thread(() => Reader(s)) { IsBackground = true, Name = "rainy75v2-24g-rx" }.Start();
        // The version query and connection log run only on the first successful open of this link.
        if (!logged)
        {
            logged = true;
            gotVer = null;
            try { Ask(RainyV2Rx.Version, () => gotVer != null, 500); } catch (Exception e) { Log("读接收器版本失败:" + e.Message); }
            string pn; try { pn = d.GetProductName(); } catch { pn = "?"; }
            Log($"已连上「{pn}」,接收器版本 {gotVer ?? "没回包"}" +
                ";先查 65 在线再开 93 会话,30fps、包间 ≥10ms、不等回包");
        }
        return true;
    }

    void Drop()
    {
        var s = stream;
        // stream is cleared before disposing, so the reader thread and any Ask loop see it gone
        // and stop.
        stream = null;
        active = false;
        prev = null;
        try { s?.Dispose(); } catch { }
    }

    // 查键盘是否在线;没回包返回 null
    bool? CheckOnline()
    {
        got65 = -1;
        if (!Ask(RainyV2Rx.Online, () => got65 >= 0, 500)) return null;
        // Only value 1 counts as online here; anything else leaves needCheck set.
        needCheck = got65 != 1;
        return got65 == 1;
    }

    bool OpenSession()
    {
        // Keeps at least 100 ms after the last close: closed 30 ms ago means waiting 70 ms.
        var gap = ReopenGapMs - Since(lastClose);
        if (gap > 0.5) Delay.Ms(gap);
        got93 = -1;
        Ask(RainyV2Rx.Open, () => got93 >= 0, 2000);
        active = got93 == 1;
        // opened counts successful opens, and reopens counts every one after the first.
        if (active) { opened++; if (opened > 1) reopens++; }
        else Log($"93 01 开会话没确认(回 {(got93 >= 0 ? got93.ToString("X2") : "无")}),3 秒后再试");
        return active;
    }

    void CloseSession()
    {
        // Close is sent only for an active session on an open stream; otherwise this just clears
        // active.
        if (!active || stream == null) { active = false; return; }
        active = false;
        try { Write(RainyV2Rx.Close); }
        catch (Exception e) { Log("93 00 发送失败:" + e.Message); }
        // Stamped even if sending failed, so OpenSession still keeps its gap.
        lastClose = Now();
    }

    // 推一帧;没连上返回 false
    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            if (!EnsureOpen()) return false;
            try
            {
                // frameAt is 0 right after opening, so the first frame is not delayed.
                if (frameAt != 0)
                {
                    var pre = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds;
                    if (pre > 0.5) Delay.Ms(pre);
                }
                frameAt = Now();
                // Once a second, checks for the wired board; if found, closes the session and
                // stream and waits 3 s before reopening.
                if (DateTime.UtcNow >= wiredAt)
                {
                    wiredAt = DateTime.UtcNow.AddSeconds(1);
                    if (RainyV2.Present())
                    {
                        Log("有线 3075 插上了,发 93 00 让有线推");
                        CloseSession();
                        Drop();
                        retryAt = DateTime.UtcNow.AddSeconds(RetrySec);
                        return false;
                    }
                }
                if (!active)
                {
                    // Returns true while waiting, so the link still counts as connected although
                    // no frame goes out.
                    if (DateTime.UtcNow < nextTry) return true;
                    if (needCheck)
                    {
                        var online = CheckOnline();
                        // No reply (null) and offline (false) both wait 3 s; loggedWait logs the
                        // wait only once until a session opens.
                        if (online != true)
                        {
                            var detail = online == false
                                ? "键盘不在线：拔掉数据线、拨到 2.4G 档，按一下键盘唤醒"
                                : "接收器没回应：关掉 WOBHub 网页驱动后按一下键盘再试";
                            RainyV2Rx.Issue = detail;
                            if (!loggedWait)
                            {
                                Log(online == false
                                    ? "键盘不在线(65 05 00),不开会话,每 3 秒再查"
                                    : "65 在线检查没回包,每 3 秒再查");
                                loggedWait = true;
                            }
                            nextTry = DateTime.UtcNow.AddSeconds(RetrySec);
                            return true;
                        }
                    }
                    if (!OpenSession())
                    {
                        RainyV2Rx.Issue = "接收器没有接受实时灯光连接：按一下键盘唤醒，关掉 WOBHub 网页驱动后再试";
                        needCheck = true;
                        nextTry = DateTime.UtcNow.AddSeconds(RetrySec);
                        return true;
                    }
                    RainyV2Rx.Issue = null;
                    loggedWait = false;
                    // prev is cleared, so the first frame of a new session is always sent.
                    prev = null;
                }
                var f = RainyV2.Frame(rgb);
                var keep = prev != null && f.AsSpan().SequenceEqual(prev);
                // An identical frame is skipped until 0.5 s has passed since the last send, then
                // resent as a keep-alive.
                if (keep && (DateTime.UtcNow - lastSent).TotalSeconds < KeepAliveSec) return true;
                if (keep) statKeep++;
                Write(f);
                prev = f;
                lastSent = DateTime.UtcNow;
                // At most 3 stats lines, each covering at least 10 s.
                if (statLines < 3)
                {
                    statN++;
                    var dur = (DateTime.UtcNow - statAt).TotalSeconds;
                    if (dur >= 10)
                    {
                        Log($"10 秒统计:{statN} 帧({statN / dur:F1} 帧/秒,其中保活补帧 {statKeep})," +
                            $"ACK {acks}、拒绝 {naks}" + (firstNak != null ? "(首个 " + firstNak + ")" : "") +
                            $"、别的回包 {other};累计接收器结束会话 {ends}、键盘掉线 {offs}、重开 {reopens}");
                        statN = statKeep = acks = naks = other = 0;
                        statAt = DateTime.UtcNow;
                        statLines++;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception, a whitelist rejection included, drops the stream and blocks
                // reopening for 3 s.
                Log("发送失败:" + e.Message);
                Drop();
                retryAt = DateTime.UtcNow.AddSeconds(RetrySec);
                return false;
            }
        }
    }

    // 退出会话并关掉接收器
    public void Release()
    {
        // Takes the same lock as Send, so closing never interleaves with a frame.
        lock (lk) { CloseSession(); Drop(); }
    }
}
