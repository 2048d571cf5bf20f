using System.Diagnostics;
using HidSharp;

namespace DeviceBattery;

/// 连 Alienware 笔记本的**键盘灯光接口**(`0D62:Pid`,FF89/CC,feature 64 字节)。
/// 连上时只发一次逐键模式(`80 01 FE`),之后每帧只发颜色包 + 刷新包。
/// AWCC 还在接管灯光时请先退出:两个进程同时写同一个接口,外观会来回切。
/// 写失败重发一次,再失败就断开,按 1→5 秒退避重连;每 5 秒读一次状态字段,变化只记日志,不重连。
internal sealed class AlienwareLaptopLink(AlienwareLaptop.Model m) : IFrameLink
{
    public bool Connected => s != null;
    public string OfflineNote => $"没连上{m.Name}键盘灯光接口(0D62:{m.Pid:X4},FF89/CC)：先退出 AWCC 的灯光接管";
    public int FrameMs => 10;
    public bool SelfPaced => true;  // 节拍由 Send 自己按 PaceMs 控制
    private readonly object io = new();
    private const double PaceMs = 1000.0 / 30;
    private const double KeepAliveMs = 1000;
    private void Tx(byte[] p)
    {
        if (!AlienwareLaptop.Allowed(m, p))
            throw new InvalidOperationException("白名单拦下一包,不发 " + BitConverter.ToString(p, 0, Math.Min(8, p?.Length ?? 0)));
        s!.SetFeature(p);
    }

    /// 偶发写失败重发一次;已断开、白名单拦下或 995 / 1167 错误不重试。
    private void TxRetry(byte[] p)
    {
        try { Tx(p); }
        catch (Exception e) when (e is not ObjectDisposedException and not InvalidOperationException
                && !e.Message.Contains("995") && !e.Message.Contains("1167"))
        { Delay.Ms(5); Tx(p); }
    }
    /// 读状态字段(feature 0xCC 回包)的前 6 字节。
    /// 看它是为了发现 **AWCC / 固件在我们占着接口时把它改掉了**。
    /// 失败就返回"读不到",连接照常。
    private string ReadStatus()
    {
        try { Tx(AlienwareLaptop.Status); var g = new byte[64]; g[0] = 0xCC; s!.GetFeature(g); return BitConverter.ToString(g, 0, 6); }
        catch { return "读不到"; }
    }
    /// 最多每 5 秒读一次状态字段,
    /// 发现变化只记一行(最多 8 行),不重连。
    private string? stBase;
    private DateTime stAt = DateTime.MinValue, openedAt = DateTime.MinValue;
    private int stChanges;
    private void WatchStatus()
    {
        if ((DateTime.UtcNow - stAt).TotalSeconds < 5) return;
        stAt = DateTime.UtcNow;
        var now = ReadStatus();
        if (now == stBase) return;
        // The counter keeps growing, so only the first 8 changes are logged. The baseline below
        // still moves every time.
        if (stChanges++ < 8) AlienwareLaptop.LogLine(
            $"{m.Id} 93 状态变了:{stBase} → {now}(连上 {(DateTime.UtcNow - openedAt).TotalSeconds:0} 秒;可能 AWCC / 固件改了灯光模式)");
        stBase = now;
    }
    // 发送统计:每 10 秒汇总一次帧数与每帧耗时,只记前 6 行。
    private int statN, statLines;
    private double statMs, statMax;
    private DateTime statAt = DateTime.UtcNow;
    private void Drop()
    {
        try { s?.Dispose(); } catch { }
        s = null; shown = null;    // 接口关掉,重连后要重新切逐键模式,画面缓存一并作废
    }
    private HidStream? s;
    private byte[]? shown;          // 当前画面:和进来的一模一样就不重发
    private DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue, sentAt = DateTime.MinValue;
    private double backoff = 1;
    private long frameAt = 0;      // Stopwatch 刻度:上一帧**开始发**的时刻,用来让两帧至少隔 PaceMs
    private bool logged;
    private int drops;              // 断开次数,重连时写进日志
    private bool Ensure()
    {
        if (s != null) return true;
        // There are two gates: the backoff deadline, and at most one attempt per second even when
        // no deadline is set.
        if (DateTime.UtcNow < retryAt || (DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        var di = AlienwareLaptop.Find(m.Pid);
        if (di == null) { if (!logged) { logged = true; AlienwareLaptop.LogLine($"找不到 0D62:{m.Pid:X4} 的 FF89/CC 灯光接口(feature 64 字节)"); } return false; }
        try
        {
            s = di.Open();
            try { s.WriteTimeout = 500; s.ReadTimeout = 500; } catch { }
            Tx(AlienwareLaptop.Status);           // 请求状态字段
            var g = new byte[64]; g[0] = 0xCC;    // 状态回包的 feature 编号
            var stat = "读不到";
            try { s.GetFeature(g); stat = BitConverter.ToString(g, 0, 6); } catch { }
            // 逐键模式:一次性发这一条,之后每帧都别重发
            Tx(AlienwareLaptop.PerKeyMode);
            Delay.Ms(100);                        // 给固件一点时间切过去
            // The baseline is read after the mode switch, so the switch itself is not logged as a
            // change. The first periodic read comes 5 seconds later.
            stBase = ReadStatus(); stAt = DateTime.UtcNow; openedAt = DateTime.UtcNow;
            logged = false; shown = null; frameAt = 0; backoff = 1; statN = 0; statLines = 0;
            statMs = statMax = 0; statAt = DateTime.UtcNow;
            var pn = ""; try { pn = di.GetProductName(); } catch { }
            AlienwareLaptop.LogLine($"{m.Id} 已连上(产品名 {pn},{di.DevicePath}),93 状态回包 {stat},已切逐键模式(80 01 FE,只发这一次),之后状态 {stBase}{(drops > 0 ? $",这是第 {drops} 次断开后重连" : "")}");
            return true;
        }
        catch (Exception e)
        { AlienwareLaptop.LogLine($"{m.Id} 连接失败:{e.Message},{backoff:F0} 秒后重试"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(backoff); backoff = Math.Min(5, backoff * 2); return false; }
    }
    /// 画这一帧;返回**是否**真的写到了键盘。
    /// 和上一帧一模一样且 1 秒内刚刷过就不重发;写失败就断开,按退避时间重连。
    public bool Send(byte[] rgb)
    {
        // 锁:读写共用一个 HidStream 句柄。
        lock (io)
        {
            if (!Ensure()) return false;

            // 帧率:两帧开始发送的时刻至少隔 PaceMs(30 帧/秒)。
            if (frameAt != 0)
            {
                // With PaceMs at 33.3 and 20 ms since the last frame started, this waits 13.3 ms.
                // Gaps under 0.5 ms are not slept.
                var pace = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds;
                if (pace > .5) Delay.Ms(pace);
            }
            // This is set before the unchanged-frame check, so skipped frames also hold the next
            // one to the PaceMs spacing.
            frameAt = Stopwatch.GetTimestamp();   // 从这一刻起算两帧间隔
            // The cached copy is always Leds.Length * 3 bytes. Longer input is cut and shorter
            // input is padded with zeros.
            var bytes = new byte[m.Leds.Length * 3]; Array.Copy(rgb, bytes, Math.Min(rgb.Length, bytes.Length));
            // An unchanged frame is still rewritten once KeepAliveMs has passed since the last
            // write, so a static picture goes out about once a second.
            if (shown != null && bytes.AsSpan().SequenceEqual(shown) && (DateTime.UtcNow - sentAt).TotalMilliseconds < KeepAliveMs)
                return true;              // 画面没动且刚刚刷过:省一次发送
            try
            {
                var t = Stopwatch.GetTimestamp();
                var col = AlienwareLaptop.ColorPackets(m, rgb);
                foreach (var p in col) TxRetry(p);
                TxRetry(AlienwareLaptop.Loop);
                WatchStatus();
                var ms = Compat.Elapsed(t).TotalMilliseconds;
                shown = bytes; sentAt = DateTime.UtcNow; backoff = 1;
                statN++; statMs += ms; statMax = Math.Max(statMax, ms);
                // 隔 10 秒打一行统计,只打前 6 行。
                if ((DateTime.UtcNow - statAt).TotalSeconds is var sec && sec >= 10)
                {
                    if (statLines < 6) AlienwareLaptop.LogLine(
                        $"{m.Id} 10 秒统计:发了 {statN} 帧({statN / sec:F1} 帧/秒),每帧 {col.Count + 1} 包,平均 {statMs / Math.Max(1, statN):F1}ms / 最长 {statMax:F1}ms");
                    // This counts even when nothing is printed, so logging stops after 6 lines
                    // while the counters still reset every 10 seconds.
                    statLines++;
                    statN = 0; statMs = statMax = 0; statAt = DateTime.UtcNow;
                }
                return true;
            }
            catch (Exception e)
            {
                // 先计数再写日志,日志里的次数就是这一次。
                drops++;
                AlienwareLaptop.LogLine($"{m.Id} 写失败(重发一次也失败):{e.Message},连上 {(DateTime.UtcNow - openedAt).TotalSeconds:0} 秒后断开,第 {drops} 次,丢这一帧,{backoff:F0} 秒后重连");
                // Across consecutive failures the backoff runs 1, 2, 4, 5, 5 seconds. It returns
                // to 1 after a successful connect or frame.
                Drop(); retryAt = DateTime.UtcNow.AddSeconds(backoff); backoff = Math.Min(5, backoff * 2); return false;
            }
        }
    }
    public void Release() { lock (io) { Drop(); } }
}
