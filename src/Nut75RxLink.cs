using System.IO;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 维咖 2.4G 接收器灯光链路:NUT75(默认)和 VEGA108(WeikavRx.Vega108)。
/// 每帧若干个 65 字节 HID 输出报告(Report ID 0 + AA 3C 颜色包),约 33.3ms/帧、包间 3ms。
/// 打开句柄后先发 AA 10、读键盘信息回包做门禁,对上了才推颜色;连上后每 5 秒 AA 10 保活,
/// 连续 3 次没回就关句柄重开、先过门禁再推。
/// 锁定灯变了先关句柄 1.5 秒再重开。画面没变且最近 0.3 秒内发过整帧时跳过这一帧。
/// 卡住看门狗:写、读、找设备、开句柄前记下开始时间,正常返回才清掉;定时器 250ms 一查,
/// 任一操作超 <see cref="HangMs"/> 没回就关掉那份句柄,让卡住的读写抛错退出。
/// 时间用 <see cref="Now"/>(Stopwatch.GetTimestamp)存 Interlocked long 跨线程。
/// 每 10 秒一行发送统计。
/// </summary>
internal sealed class Nut75RxLink : IFrameLink
{
    readonly WeikavRx model;

    /// <summary>
    /// PaceMs 1000/30 gives about 33.3ms per frame. An unchanged picture is skipped only within
    /// KeepAliveSec (0.3s) of the last full frame. HangMs (1.5s) is the watchdog limit for any
    /// single operation.
    /// </summary>
    const double PaceMs = 1000.0 / 30, KeepAliveSec = 0.3, HealthSec = 5, HangMs = 1500, StatSec = 10;
    const int GapMs = 3, HealthMissMax = 3, TimeoutMax = 3, WriteTimeoutMs = 200;

    volatile Stream? stream;
    /// <summary>
    /// 0 or 1, set by CompareExchange, so at most one open worker runs at a time.
    /// </summary>
    int opening;
    readonly object openLock = new();
    /// <summary>
    /// Drop bumps this under openLock. An OpenCore that captured an older value throws its handle
    /// away instead of publishing it.
    /// </summary>
    int generation;
    Func<Stream>? openOverride;
    readonly Func<int>? lockState;
    readonly Func<DateTime>? clock;
    readonly Action<string>? logOverride;

    /// <summary>
    /// These hold Stopwatch ticks from Now() and are read and written through Interlocked, because
    /// the reader thread writes lastInfoAt.
    /// </summary>
    long frameAt, healthSentAt, lastInfoAt;    // Now();0 = 没有
    volatile string? badInfo;
    bool logged, gateFailLogged;
    DateTime demandAt = DateTime.MinValue, progressAt = DateTime.MinValue;
    DateTime lastTry = DateTime.MinValue, lastFull = DateTime.MinValue;
    DateTime retryAt = DateTime.MinValue, holdUntil = DateTime.MinValue;
    DateTime healthAt = DateTime.MinValue, gateFailLogAt = DateTime.MinValue;
    int gateFails, healthMiss, consecTimeouts, failStreak;
    readonly byte[] rbuf = new byte[65];
    /// <summary>
    /// -1 means no lock state has been recorded yet.
    /// </summary>
    int lockBits = -1;
    byte[][]? prev;

    // 发送速率统计(10 秒一行,没有颜色需求时不打):画面没变跳过的不算发出的帧
    int stFrames, stSkip, stTimeouts, stHealthSent, stHealthOk;
    int reopens;
    double stWriteMaxMs, stBurstMaxMs, stBurstSumMs;
    DateTime stAt;

    string Tag => model.BoardId;

    DateTime UtcNow => clock?.Invoke() ?? DateTime.UtcNow;
    int CurrentLockBits() => lockState?.Invoke() ?? LockBits();

    public long SentFrames { get; private set; }

    /// <summary>
    /// Bit layout is 1 = Num Lock, 2 = Caps Lock, 4 = Scroll Lock. Log lines and the Caps checks in
    /// Reader depend on it.
    /// </summary>
    static int LockBits() => (Rainy75.NumOn() ? 1 : 0) | (Rainy75.CapsOn() ? 2 : 0) | (Rainy75.ScrollOn() ? 4 : 0);

    public bool Connected => stream != null;
    public int FrameMs => 10;
    /// <summary>
    /// Send waits out its own 33.3ms pace, so FrameMs does not set the frame rate.
    /// </summary>
    public bool SelfPaced => true;

    public Nut75RxLink(WeikavRx? model = null) : this(model, null, null, null, null) { }

    internal Nut75RxLink(WeikavRx? model, Func<Stream>? open, Func<int>? locks, Func<DateTime>? clock, Action<string>? log)
    {
        this.model = model ?? WeikavRx.Nut75;
        openOverride = open;
        lockState = locks;
        this.clock = clock;
        logOverride = log;
        stAt = UtcNow;
        // With an injected opener there is no watchdog timer, so Op only records timing.
        if (open == null)
            wd = new System.Threading.Timer(_ => Watchdog(), null, 250, 250); // 仅真连接
    }

    void Log(string s)
    {
        if (logOverride != null) { logOverride(s); return; }
        // Logging failures are swallowed so a log error never aborts a send or an open.
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n");
        }
        catch { }
    }

    static string Hex(byte[] b, int off, int n) =>
        string.Join(" ", b.Skip(off).Take(n).Select(x => x.ToString("X2")));

    static long Now() => System.Diagnostics.Stopwatch.GetTimestamp();

    // ===== 卡住看门狗:定时器 250ms 查一次,操作超 HangMs 没回就杀旧句柄 =====
    long opAt; volatile string opWhat = ""; volatile bool opHung; volatile Stream? opStream;
    int hangs; readonly System.Threading.Timer? wd;

    void Watchdog()
    {
        long t = Interlocked.Read(ref opAt);
        // opHung keeps one stuck operation from being disposed and counted again every 250ms. The
        // next Op clears it.
        if (t == 0 || opHung) return;
        double ms = Compat.Elapsed(t).TotalMilliseconds;
        if (ms < HangMs) return;
        opHung = true; hangs++;
        Log($"卡住:{opWhat} 已 {ms:0}ms 没返回(第 {hangs} 次),关掉句柄让它退出,之后重开");
        var s = opStream;
        try { s?.Dispose(); } catch { }
    }

    T Op<T>(string what, Stream? s, Func<T> f)
    {
        // opStream is set before opAt. Once the watchdog sees a nonzero opAt, the stream it
        // disposes belongs to that operation.
        opWhat = what; opStream = s; opHung = false;
        Interlocked.Exchange(ref opAt, Now());
        try { return f(); }
        finally { Interlocked.Exchange(ref opAt, 0); }
    }
    // ===== 看门狗 =====

    // 发送 65 字节 HID 输出报告(Report ID 0 + 64 字节),返回耗时毫秒。
    double Write(Stream s, byte[] p, string what)
    {
        // 白名单是发送链路最后一道关。
        if (!model.Allowed(p)) throw new InvalidOperationException($"白名单拦下一包:{Hex(p, 0, 8)}");
        // Byte 0 stays 0 as Report ID 0. Only the first 64 bytes of p are sent.
        var b = new byte[65]; Array.Copy(p, 0, b, 1, 64);
        long t0 = Now();
        Op(what, s, () => { s.Write(b); return 0; });
        return Compat.Elapsed(t0).TotalMilliseconds;
    }

    // 收线程:AA 10 回包刷新键盘在场时间并记电量;对不上的回包记下来给保活判断;其他上报限量记日志。
    void Reader(Stream s)
    {
        var buf = new byte[65];
        while (stream == s)
        {
            int n;
            // The 400ms ReadTimeout makes Read return here regularly, so the loop can notice that
            // stream has changed.
            try { n = s.Read(buf); }
            catch (TimeoutException) { continue; }
            catch { break; }   // 句柄被换或被关:这条收线程退场
            if (stream != s) break;
            if (!model.IsInfoReply(buf, n))
            {
                string other = Hex(buf, 1, 16);
                // Only changed content is logged, and at most 20 lines, so a chatty receiver
                // cannot flood the log.
                if (n > 1 && other != lastOtherHex && otherLogN < 20) { lastOtherHex = other; otherLogN++; Log("收到非 AA 10 的上报(大写 " + ((CurrentLockBits() & 2) != 0 ? "开" : "关") + "):" + other); }
                continue;
            }
            // 回包诊断:内容变了才写,最多 20 行
            string h = Hex(buf, 1, 48);
            if (h != lastReplyHex && replyLogN < 20)
            {
                lastReplyHex = h; replyLogN++;
                Log("AA 10 回包(大写 " + ((CurrentLockBits() & 2) != 0 ? "开" : "关") + "):" + h);
            }
            if (model.MatchesInfo(buf, n))
            {
                // Only a reply whose content matches refreshes lastInfoAt. A wrong reply is kept
                // in badInfo to explain a later keepalive drop.
                Interlocked.Exchange(ref lastInfoAt, Now());
                badInfo = null;
                // Skip the Report ID byte before parsing.
                if (BatteryParse.HfdAA10(buf.AsSpan(1, n - 1).ToArray()) is { } bv)
                    BatteryTap.Shared.Note(model.BoardId, BatteryFamily.HfdAA10, bv);
            }
            else badInfo = Hex(buf, 1, 41);
        }
    }

    int lockLogN, replyLogN, otherLogN; string? lastReplyHex, lastOtherHex;
    void Backoff(string why)
    {
        failStreak++;
        // The first failure waits 1s, later ones wait GateDelay(streak - 1). A fully written frame
        // resets failStreak.
        double d = failStreak == 1 ? 1 : model.GateDelay(failStreak - 1);
        retryAt = UtcNow.AddSeconds(d);
        Log($"{why};停发 {d:0} 秒再重开(连续第 {failStreak} 次)");
    }

    bool EnsureOpen()
    {
        if (Volatile.Read(ref opening) != 0) return false;
        if (stream != null) return true;
        // At most one open attempt per second, and none before retryAt.
        if ((UtcNow - lastTry).TotalSeconds < 1 || UtcNow < retryAt) return false;
        if (Interlocked.CompareExchange(ref opening, 1, 0) != 0) return false;
        lastTry = UtcNow;
        int epoch;
        // Capture the generation before queueing, so a Drop during the open discards its result.
        lock (openLock) epoch = generation;
        ThreadPool.QueueUserWorkItem(_ =>   // 门禁和 Open 不占泵线程
        {
            try { OpenCore(epoch); }
            catch (Exception e) { Backoff("重开失败:" + e.Message); }
            finally { Volatile.Write(ref opening, 0); }
        });
        // Always false. The handle only becomes usable on a later Send, after OpenCore publishes
        // it.
        return false;
    }

    bool OpenCore(int epoch)
    {
        HidDevice? dev = null; Stream? s = null;
        try { if (openOverride != null) s = openOverride(); else { dev = Op("找接收器", null, () => model.Find()); s = dev == null ? null : Op("打开句柄", null, () => dev.Open()); } }
        catch (Exception e) { Backoff("打开失败:" + e.Message); return false; }
        if (s == null) { Backoff("找不到 / 打不开接收器灯光接口"); return false; }

        // 用新句柄做门禁:AA 10 保活 + 键盘灯信息 = 键盘在不在
        try
        {
            s.WriteTimeout = WriteTimeoutMs; s.ReadTimeout = 400;
            // Reset per-connection state so the first frame is never skipped as unchanged and
            // keepalive counting starts fresh.
            prev = null; frameAt = 0; consecTimeouts = 0; healthMiss = 0; healthSentAt = 0; badInfo = null;
            Write(s, model.Info(), "门禁 AA 10 写");
            bool infoReply = false; int infoN = 0;
            // Reply window of 0.8s. Non-AA 10 reports and read timeouts just loop until the window
            // closes.
            var until = UtcNow.AddSeconds(0.8);
            while (UtcNow < until && !infoReply)
                try { infoN = Op("门禁 AA 10 读回包", s, () => s.Read(rbuf)); infoReply = model.IsInfoReply(rbuf, infoN); }
                catch (TimeoutException)
                {
                }
            // 回包形状对上还不够,内容也要对上才放行
            bool gated = infoReply && model.MatchesInfo(rbuf, infoN);
            if (gated)
                if (BatteryParse.HfdAA10(rbuf.AsSpan(1, infoN - 1).ToArray()) is { } bv)
                    BatteryTap.Shared.Note(model.BoardId, BatteryFamily.HfdAA10, bv);
            if (!gated)
            {
                gateFails++;
                // Log the first failure, then at most once a minute. Success clears
                // gateFailLogged.
                bool show = !gateFailLogged || (UtcNow - gateFailLogAt).TotalSeconds >= 60;
                if (infoReply)
                {
                    if (show)
                    {
                        string prodForLog;
                        try { prodForLog = dev?.GetProductName() ?? "replay"; } catch { prodForLog = "?"; }
                        // rbuf offsets include the Report ID byte at index 0.
                        Log($"AA10 gate product={prodForLog} actual board={rbuf[14]:X2}{rbuf[13]:X2}:{rbuf[16]:X2}{rbuf[15]:X2} manufacturer={rbuf[21] | (rbuf[22] << 8)} productId={rbuf[23] | (rbuf[24] << 8)} mode={rbuf[25]} lightingVersion={rbuf[40]} firmwareStatus={rbuf[41]}; expected mode=2 lightingVersion=1 firmwareStatus=0; lvPolicy={(rbuf[40] == 1 ? "lv1; other identity field mismatched, no colors" : $"lightingVersion != 1: AA3C unsupported, no colors")}");
                    }
                    model.Issue = model == WeikavRx.Nut75 ? "接收器连的不像 NUT75（或键盘不在 2.4G 档），为安全没有推颜色" : "接收器的键盘信息或灯光协议不匹配，为安全没有推颜色";
                    if (show) Log((model == WeikavRx.Nut75 ? "AA 10 回包对不上(要 0C45:880C mfr 17 product 28 mode 2 lv 1 fw 0),没推颜色(已连续 " : "AA 10 回包对不上(要 0C45:8802 mode 2 lv 1 fw 0),没推颜色(已连续 ") + gateFails + " 次):" + Hex(rbuf, 1, 41));
                }
                else
                {
                    model.Issue = "接收器没回应：按一下键盘唤醒，并关掉维咖官方网页驱动后再试";
                    if (show) Log($"AA 10 没回应(键盘休眠 / 官方驱动开着?),没推颜色;{model.GateDelay(gateFails):0} 秒后再问(3 / 6 / 12 / 20 秒退避,已连续 {gateFails} 次,之后每分钟记一行)");
                }
                if (show) { gateFailLogged = true; gateFailLogAt = UtcNow; }
                try { s.Dispose(); } catch { }
                // Gate failures back off by gateFails through GateDelay and leave failStreak
                // unchanged.
                retryAt = UtcNow.AddSeconds(model.GateDelay(gateFails));
                return false;
            }
        }
        catch (Exception e) { gateFails++; Log($"重开门禁失败:{opWhat}:{e.Message};{model.GateDelay(gateFails):0} 秒后重试(连续 {gateFails} 次)"); try { s.Dispose(); } catch { } retryAt = UtcNow.AddSeconds(model.GateDelay(gateFails)); return false; }

        // 门禁过了 = 键盘在场:在这里统一清零 gateFails。
        if (gateFails > 0) Log($"AA 10 有回应了(之前连续 {gateFails} 次没过),开始推");
        gateFails = 0; gateFailLogged = false; model.Issue = null;
        Interlocked.Exchange(ref lastInfoAt, Now()); healthAt = UtcNow.AddSeconds(HealthSec);
        // Publish the stream only if no Drop happened since the epoch was captured. Refreshing
        // lockBits here stops a lock change made before the open from dropping the new link at
        // once.
        lock (openLock) { if (epoch != generation) { s.Dispose(); return false; } stream = s; lockBits = CurrentLockBits(); holdUntil = DateTime.MinValue; }
        // One reader per handle. It exits once stream no longer refers to s.
        new Thread(() => Reader(s)) { IsBackground = true, Name = "nut75-24g-rx" }.Start();
        if (!logged)
        {
            logged = true;
            if (model == WeikavRx.Vega108) Log("已确认 VEGA108 2.4G(板 0C45:8802 / lv 1),AA 3C RGB565×4 包,33.3ms/帧,包间 3ms");
            else Log($"已确认 NUT75 2.4G(板 0C45:880C mfr 17 / product 28 / lv 1),AA 3C RGB565×3 包,33.3ms/帧,包间 {GapMs}ms,不等颜色回包;每 {HealthSec:0} 秒 AA 10 查一次键盘在不在,连续 {HealthMissMax} 次没回就重开;亮度补偿未做");
        }
        else { reopens++; Log($"重新连上(累计重开 {reopens} 次)"); }
        return true;
    }

    // 摘下当前链路:换一代,关掉旧句柄。
    void Drop()
    {
        Stream? s;
        // Nulling stream makes the reader exit and lets Send's first catch treat its failure as
        // replacement.
        lock (openLock) { generation++; s = stream; stream = null; prev = null; }
        try { s?.Dispose(); } catch { }
    }

    void StatTick()
    {
        // For example, 300 frames over 10.0s logs as 30.0 frames/s.
        double dt = (UtcNow - stAt).TotalSeconds; if (dt < StatSec) return;
        if (demandAt != DateTime.MinValue)   // 没有颜色需求时不打这行
            Log($"10 秒统计:发了 {stFrames} 帧({stFrames / dt:F1} 帧/秒),画面没变跳过 {stSkip};最慢一包 {stWriteMaxMs:F1}ms、一帧平均 {(stFrames > 0 ? stBurstSumMs / stFrames : 0):F1}ms / 最慢 {stBurstMaxMs:F1}ms;写超时 {stTimeouts} 次;AA 10 保活 查 {stHealthSent} 回 {stHealthOk};累计重开 {reopens} 次、卡住 {hangs} 次");
        stFrames = stSkip = stTimeouts = stHealthSent = stHealthOk = 0; stWriteMaxMs = stBurstMaxMs = stBurstSumMs = 0; stAt = UtcNow;
    }

    // ===== IFrameLink =====
    /// <summary>
    /// 发一帧:按 33.3ms/帧 控速,到点发 AA 10 保活,画面没变且最近发过整帧时跳过,
    /// 否则逐包写 AA 3C;写超时先停一会儿整帧重发,连续超时或出错就关句柄退避重开。
    /// </summary>
    public bool Send(byte[] rgb)
    {
        var now = UtcNow;
        // A gap in Send calls longer than 1s restarts the stall clock, so idle time never counts
        // as a stall.
        if (demandAt == DateTime.MinValue ||
            (now - demandAt).TotalSeconds > 1)
            progressAt = now;
        demandAt = now;
        // Send keeps being called, but no full frame has gone out for 5s. This is skipped while an
        // open is running or a retry delay is pending.
        if ((now - progressAt).TotalSeconds >= 5 && Volatile.Read(ref opening) == 0 && now >= retryAt)
        {
            Log("发送看门狗:合成持续出帧但真实发送连续 5 秒为 0,强制重开链路");
            Drop();
            progressAt = now;
        }
        if (!EnsureOpen()) { StatTick(); return false; }
        var s = stream;
        if (s == null) return false;
        // holdUntil is the short pause after a write timeout.
        if (UtcNow < holdUntil) { StatTick(); return false; }
        int lb = CurrentLockBits();
        // On VEGA108 a lock change only forces a full resend. Updating lockBits first makes the
        // reopen branch below false.
        if (lb != lockBits && model == WeikavRx.Vega108) { lockBits = lb; prev = null; }
        if (lb != lockBits)
        {
            if (lockLogN < 20) { lockLogN++; Log($"系统锁定灯变了(数字 1 / 大写 2 / 滚动 4:{lockBits} → {lb}),2.4G 下键盘收到锁定灯报告后可能不再显示实时帧 → 关句柄 1.5 秒后重开、重新过门禁接着推"); }
            lockBits = lb;
            Drop();
            retryAt = UtcNow.AddSeconds(1.5);
            StatTick(); return false;
        }
        try
        {
            // 速率控制:约 33.3ms/帧
            if (frameAt != 0)
            {
                // For example, 12ms after the last frame start it waits 21.3ms. Waits of 0.5ms or
                // less are skipped.
                double need = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds;  // 剩余时间 = 目标时长 - 这帧已经花的时间
                if (need > 0.5) Delay.Ms(need);
            }
            frameAt = Now();
            if (UtcNow >= healthAt)
            {
                if (healthSentAt != 0)
                {
                    // A matching reply counts as present only if it arrived at or after the last
                    // query, in the same Stopwatch ticks.
                    if (Interlocked.Read(ref lastInfoAt) >= healthSentAt)   // 上次询问之后有信息回包 = 键盘在场
                    { healthMiss = 0; stHealthOk++; }
                    else healthMiss++;
                }
                // Three misses at 5s intervals, about 15s without a matching reply.
                if (healthMiss >= HealthMissMax)
                {
                    string why = badInfo != null ? "AA 10 回包不对(键盘换了模式?):" + badInfo : $"AA 10 连续 {healthMiss} 次(约 {healthMiss * HealthSec:0} 秒)没回";
                    Log("键盘像是睡了 / 掉线 / 换了信道:" + why + ";写入一直成功(接收器照收),关句柄重开、先过门禁再推");
                    Drop();
                    retryAt = UtcNow.AddSeconds(1);
                    StatTick(); return false;
                }
                Write(s, model.Info(), "保活 AA 10 写"); healthSentAt = Now(); healthAt = UtcNow.AddSeconds(HealthSec); stHealthSent++; Delay.Ms(GapMs);
            }
            var pkts = model.Frame(rgb);
            // 只跳最近 KeepAliveSec 内真发过整帧的情况
            if (prev != null && pkts.Zip(prev).All(x => x.First.AsSpan().SequenceEqual(x.Second)))
                if ((UtcNow - lastFull).TotalSeconds < KeepAliveSec)
                {
                    stSkip++;
                    StatTick();
                    return true;
                }
            long t1 = Now();
            for (int k = 0; k < pkts.Length; k++)
            {
                stWriteMaxMs = Math.Max(stWriteMaxMs, Write(s, pkts[k], $"颜色第 {k + 1}/{pkts.Length} 包写"));
                if (k < pkts.Length - 1) Delay.Ms(GapMs);
            }
            double wallMs = Compat.Elapsed(t1).TotalMilliseconds;
            prev = pkts; lastFull = UtcNow; consecTimeouts = 0; failStreak = 0; SentFrames++;
            progressAt = UtcNow; stFrames++; stBurstSumMs += wallMs; stBurstMaxMs = Math.Max(stBurstMaxMs, wallMs);
            StatTick();
            return true;
        }
        catch (Exception) when (!ReferenceEquals(stream, s)) { return false; }   // 被替换,新链路自己推
        catch (Exception e) when (e is TimeoutException && !opHung)
        { stTimeouts++; consecTimeouts++; prev = null;
          if (consecTimeouts >= TimeoutMax) { Drop(); Backoff($"连续 {consecTimeouts} 次写超时({WriteTimeoutMs}ms)"); consecTimeouts = 0; }
          else { holdUntil = UtcNow.AddMilliseconds(100 * consecTimeouts); if (stTimeouts <= 3) Log($"写超时({WriteTimeoutMs}ms),放弃这一帧,停 {100 * consecTimeouts}ms 后整帧重发"); }
          StatTick(); return false;
        }
        catch (Exception e) { Drop(); Backoff(opHung ? "写 / 读卡住被看门狗关掉" : "发送失败:" + e.Message); StatTick(); return false; }
    }

    public void Release()
    {
        Drop();
        // MinValue marks no colour demand. It suppresses the stats line and resets stall
        // detection.
        demandAt = progressAt = DateTime.MinValue;   // 没有颜色需求:不重开、不发
    }
}
