/*
 * Streams per-key RGB frames to a 65-LED keyboard over HidSharp. Send opens the device lazily
 * through EnsureOpen. The handshake sends three identify queries, checks that SYNC reports 5 × 14,
 * and reads five LED mask rows. Send paces frames to about 30 fps and splits each frame into four
 * page packets. It waits up to 50 ms for each packet's reply and skips unchanged frames until a
 * keep-alive is due. Every outgoing packet must pass WelnoraWin60SeProto.Allowed before it is
 * written. Send and Release serialise on lk, and failures close the stream and set a retry time.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// WELNORA Win60SE 逐键灯光链路:经 HID 把整帧颜色推给键盘,停发即回键盘原来的灯效。
///
/// 写出去的每一包都先过白名单,只认这几种帧:
///   00 01~03 识别
///   01 01 SYNC(5 × 14)
///   05 02 读一行 LED 掩码
///   06 06 写颜色(00 01 04 + 页号 1~4)
/// </summary>
internal sealed partial class WelnoraWin60SeLink : IFrameLink
{
    const string Tag = "welnora-win60se";
    /// <summary>
    /// About 33.3 ms; Send sleeps only the part of this not already used by the previous frame.
    /// </summary>
    const double PaceMs = 1000.0 / 30;        // 帧步进:30fps
    const double KeepAliveSec = 0.3;          // 颜色不变时至少每 0.3 秒重发一次
    const int ReplyMs = 50;                   // 每包等回包的上限

    HidStream? stream;
    /// <summary>
    /// EnsureOpen picks a new random value from 1 to 254 for every connection, and Allowed rejects
    /// any packet whose first byte differs.
    /// </summary>
    byte sid = 1;                  // 会话号,1~254
    DateTime lastTry = DateTime.MinValue;
    DateTime retryAt = DateTime.MinValue;
    DateTime lastFull = DateTime.MinValue;
    long frameAt;                  // 上一帧下发起点(Stopwatch),节拍排在它后面
    bool logged;
    byte[][]? prev;                // 上一帧 4 包,持平且没到保活间隔不发
    readonly byte[] rbuf = new byte[65];  // 白名单保证不会超过 64 字节,不用 ReadLength
    /// <summary>
    /// Reset whenever any packet in a frame gets a reply.
    /// </summary>
    int deadFrames;                // 连续一包都不回的帧数,够多就判死重连
    DateTime statAt = DateTime.UtcNow;
    int statN, statMiss, statLines, statReplies;
    double statRtt, statRttMax;   // HID 往返,ms
    readonly object lk = new();

    public bool Connected => stream != null;
    public int FrameMs => 10;
    public bool SelfPaced => true; // 自报:主循环不再按 FrameMs 等

    static void Log(string s)
    {
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n");
        }
        catch { }
    }

    /// <summary>
    /// Turns a throwing call into "?" so the connect log line is still written.
    /// </summary>
    static string Safe(Func<string> f) { try { return f(); } catch { return "?"; } }

    /// <summary>
    /// A packet that fails the whitelist throws here, and the caller's catch drops the connection.
    /// </summary>
    void Write(byte[] p)
    {
        if (!WelnoraWin60SeProto.Allowed(p, sid))
            throw new InvalidOperationException("白名单拦下一包:" + Hex(p, 8));
        var buf = new byte[65];                      // buf[0] 是报告号(HidDevice 没报告号,插 0)
        Array.Copy(p, 0, buf, 1, WelnoraWin60SeProto.Len);
        stream!.Write(buf);
    }

    // 写一包后有界等回包:读超时按剩余时间设,超时即退给调用方
    byte[]? Ask(byte[] p, int waitMs)
    {
        // Replies that are too short, lack report id 0 or belong to another request are discarded,
        // and reading continues until the deadline. The returned copy has the report id stripped.
        Write(p);
        var w = System.Diagnostics.Stopwatch.StartNew();
        while (w.ElapsedMilliseconds < waitMs)
        {
            int n;
            // The read timeout shrinks with the time left, so the whole wait stays within waitMs.
            try { stream!.ReadTimeout = Math.Max(1, waitMs - (int)w.ElapsedMilliseconds); n = stream.Read(rbuf); }
            catch (TimeoutException) { break; }                            // 一包都没到:退给调用方
            if (n >= 6 && rbuf[0] == 0 && WelnoraWin60SeProto.IsReply(rbuf.AsSpan(1, n - 1), p))
                return rbuf.Skip(1).Take(n - 1).ToArray();
        }
        return null;
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Limits open attempts to one per second and honours any back-off set after a failure.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
        lastTry = DateTime.UtcNow;
        HidDevice? d = null;
        try
        {
            d = WelnoraWin60Se.Find();
            stream = d?.Open();
        }
        catch (Exception e) { Log("打开失败:" + e.Message); stream = null; }
        if (stream == null) return false;       // 键盘没插
        stream.WriteTimeout = 200;
        prev = null;
        frameAt = 0;
        deadFrames = 0;
        // Random.Next excludes its upper bound, so the result is 1 to 254.
        sid = (byte)Random.Shared.Next(1, 255);                 // 每会话一个非 0 值,键盘回包带回
        statReplies = statLines = statMiss = statN = 0; statRtt = statRttMax = 0;
        statAt = DateTime.UtcNow;

        try
        {
            // 00 01~03 识别:依次问三次,回包只记日志
            var ids = new List<string>();
            foreach (byte s in new byte[] { 1, 2, 3 })
            {
                // Identify replies are only logged; a missing reply does not fail the handshake.
                var rep = Ask(WelnoraWin60SeProto.Ident(sid, s), 800);
                ids.Add(rep == null ? "没回包" : Hex(rep, 24));
            }
            var sync = Ask(WelnoraWin60SeProto.Sync(sid), 800);
            if (sync == null) return Fail("01 01 SYNC 没回包");
            if (!WelnoraWin60SeProto.SyncOk(sync))
                return Fail("01 01 SYNC 行列不是 5 × 14(" + Hex(sync, 56) + ")");
            for (int r = 0; r < WelnoraWin60SeProto.Rows; r++)
            {
                // 05 02 逐行读灯掩码,和实测表核对
                var mask = Ask(WelnoraWin60SeProto.LedRow(sid, r), 800);
                if (mask == null) return Fail($"05 02 读第 {r} 行灯掩码没回包");
                if (!WelnoraWin60SeProto.MaskOk(mask, r))
                    return Fail($"第 {r} 行灯掩码和实测表不一样({Hex(mask, 19)}),灯号会错位");
            }
            // Only the first successful connection of this instance is logged.
            if (!logged)
            {
                logged = true;
                Log($"已连上「{Safe(() => d!.GetProductName())}」会话号 {sid};" +
                    $"识别 {string.Join(" | ", ids)};SYNC {Hex(sync, 56)};灯掩码核对通过" +
                    $"(65 灯 19/19/19/8)。每帧 4 包 06 06 写、每包等回包(50ms)、30fps,停发即回原灯效");
            }
        }
        catch (Exception e) { return Fail("握手出错:" + e.Message); }
        return true;

        // Closes the stream and blocks reconnecting for 10 seconds.
        bool Fail(string why)
        {
            Log(why + ",不推流,10 秒后再试");
            Drop();
            retryAt = DateTime.UtcNow.AddSeconds(10);
            return false;
        }
    }

    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        // Clearing prev makes the first frame after a reconnect always go out.
        prev = null;
    }

    // 这条链路自带节拍、每包等回包 50ms,主循环不再另睡(SelfPaced)
    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            if (!EnsureOpen()) return false;
            try
            {
                if (frameAt != 0)                            // 第一帧不等
                {
                    // For example, if the last frame started 20 ms ago, this sleeps about 13.3 ms.
                    // Waits under 0.5 ms are skipped.
                    double wait = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds;    // 帧步进之间睡满节拍
                    if (wait > 0.5) Delay.Ms(wait);          // 只睡差额
                }
                // Taken before sending, so pacing counts from the start of one frame to the start
                // of the next.
                frameAt = System.Diagnostics.Stopwatch.GetTimestamp();

                var frame = WelnoraWin60SeProto.Frame(sid, rgb);            // 4 包,没用到的字节写 0
                // An identical frame returns true without writing until 0.3 seconds have passed
                // since the last real send.
                if (prev != null && frame.Zip(prev).All(t => t.First.AsSpan().SequenceEqual(t.Second)))
                {
                    // 与上一帧相同且没到保活间隔就不发
                    if ((DateTime.UtcNow - lastFull).TotalSeconds < KeepAliveSec) return true;
                }

                // 每包发一次、有界等一次回包;丢包只计数,接着发
                int missed = 0;
                foreach (byte[] p in frame)
                {
                    long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                    // A missed reply only counts toward the totals; the remaining pages are still
                    // sent.
                    if (Ask(p, ReplyMs) == null) missed++;
                    else { double rtt = Compat.Elapsed(t0).TotalMilliseconds; statRtt += rtt; statRttMax = Math.Max(statRttMax, rtt); statReplies++; }
                }
                prev = frame;
                lastFull = DateTime.UtcNow;
                statMiss += missed;
                // Logs only while the running miss count is at most 5. That count is cleared at
                // each of the first three 10-second summaries.
                if (missed > 0 && statMiss <= 5) Log($"这一帧 {missed} / {frame.Length} 包 50ms 内没回包,接着发");

                // Each all-miss frame takes four 50 ms waits, so 30 of them in a row take roughly
                // 6 seconds before the link is dropped.
                deadFrames = missed == frame.Length ? deadFrames + 1 : 0;
                if (deadFrames >= 30)
                {
                    Log("连续 30 帧没有回包,断开重连");
                    Drop();
                    retryAt = DateTime.UtcNow.AddSeconds(3);
                    return false;
                }
                // Each connection writes at most three 10-second summaries.
                if (statLines < 3)
                {
                    statN++;
                    double s = (DateTime.UtcNow - statAt).TotalSeconds;
                    if (s >= 10)
                    {
                        Log($"10 秒统计:{statN} 帧({statN / s:F1} 帧/秒),回包往返平均 {(statReplies > 0 ? statRtt / statReplies : 0.0):F2}ms / 最大 {statRttMax:F2}ms,超时 {statMiss} 包");
                        statN = statReplies = statMiss = 0; statRtt = statRttMax = 0; statAt = DateTime.UtcNow; statLines++;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Any error, including a rejected packet or a write timeout, drops the stream and
                // allows a retry after 3 seconds.
                Log("发送失败:" + e.Message);
                Drop();
                retryAt = DateTime.UtcNow.AddSeconds(3);
                return false;
            }
        }
    }

    /// <summary>切走颜色源:关掉 HID 连接,不发任何还原命令,停发后键盘自己回原来的灯效。</summary>
    public void Release() { lock (lk) Drop(); }
}

/// <summary>Win60SE 的 HID 标识与灯光帧格式。</summary>
internal static class WelnoraWin60SeProto
{
    public const int Vid = 0x38A6, Pid = 0x291A;
    public const int Len = 64;                    // 每包 64 字节
    public const int Leds = 65;                   // 灯总数
    public const int Pages = 4;                   // 每帧 4 页,页号 1~4
    public const int PerPage = 19;                // 每页最多 19 颗(19 + 19 + 19 + 8 = 65)
    public const int Rows = 5, Cols = 14;         // SYNC 返回 rows=5 cols=14

    /// <summary>第 page 页(1 起)的有效灯数:Leds − (page−1)×PerPage,夹在 0~PerPage。</summary>
    public static int Count(int page) => Math.Max(0, Math.Min(PerPage, Leds - PerPage * (page - 1)));

    /// <summary>各行灯掩码的实测表,连上时逐行核对。</summary>
    public static readonly byte[][] Masks =
    {
        new byte[] { 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2 },
        new byte[] { 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2 },
        new byte[] { 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 0, 2 },
        new byte[] { 2, 0, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 0, 2 },
        new byte[] { 2, 2, 2, 0, 2, 2, 2, 2, 2, 0, 2, 2, 2, 2 }
    };

    /// <summary>
    /// Input beyond 64 bytes is cut off.
    /// </summary>
    public static byte[] Pad(params byte[] b)   // 装不满的部分写 0
    {
        var a = new byte[Len];
        Array.Copy(b, a, Math.Min(Len, b.Length));
        return a;
    }

    public static byte[] Ident(byte sid, byte s) => Pad(sid, 0, s);
    public static byte[] Sync(byte sid) => Pad(sid, 1, 1);
    public static byte[] LedRow(byte sid, int r) => Pad(sid, 5, 2, 0, (byte)r);

    // 一帧 4 包,包头 sid 06 06 00 01 04 后接页号(index 6),颜色从 index 7 起每灯 3 字节
    public static byte[][] Frame(byte sid, byte[] rgb)
    {
        // LED 20 goes to page 2 at i = 1, in bytes 10–12. A full page ends at byte 7 + 19 × 3 =
        // 64, which exactly fills the packet. Bytes for LEDs past the end of rgb stay 0.
        var frames = new byte[Pages][];
        for (int s = 1; s <= 4; s++)
        {
            var f = Pad(sid, 6, 6, 0, 0x01, 0x04, (byte)s);
            for (int i = 0; i < Count(s); i++)
            {
                int led = PerPage * (s - 1) + i;        // 全局灯号 = (页 − 1) × 19 + i
                for (int c = 0; c < 3; c++)
                    if (led * 3 + c < rgb.Length) f[7 + i * 3 + c] = rgb[led * 3 + c];
            }
            frames[s - 1] = f;
        }
        return frames;
    }

    // 白名单:写出去之前逐包核对,不认识的一律踢掉
    public static bool Allowed(byte[]? p, byte sid)
    {
        bool Zero(int from) { for (int i = from; i < Len; i++) if (p![i] != 0) return false;  return true; }
        // The packet must be exactly 64 bytes and start with a sid in the range 1–254.
        if (p == null || p.Length != Len || sid < 1 || sid > 254 || p[0] != sid) return false;
        switch (p[1])
        {
            case 0x00 when p[2] is 1 or 2 or 3: return Zero(3);                      // 识别
            case 0x01 when p[2] == 0x01:        return Zero(3);                      // SYNC
            case 0x05 when p[2] == 0x02 && p[3] == 0 && p[4] < Rows: return Zero(5); // 读 LED 掩码
            // The pattern covers bytes 2–5. For page 4, which holds 8 LEDs, everything from byte
            // 31 onward must be zero.
            case 0x06 when p[2..6] is [0x06, 0, 0x01, 0x04] && p[6] is >= 1 and <= 4:  // 写颜色
                return Zero(7 + 3 * Count(p[6]));                                    // 颜色之后必须全 0
            default: return false;
        }
    }

    // 回包匹配:前三字节相同;读 LED 掩码再核行号
    public static bool IsReply(ReadOnlySpan<byte> r, byte[] p) =>
        r.Length >= 5 && r[0] == p[0] && r[1] == p[1] && r[2] == p[2] &&
        (p[1] != 0x05 || r[4] == p[4]);

    // SYNC 回包第 49/50 字节 = rows/cols
    public static bool SyncOk(ReadOnlySpan<byte> r) => r.Length > 50 && r[49] == 0x05 && r[50] == Cols;
    /// <summary>
    /// Compares reply bytes 5–18 against the row's table, and the length check guarantees those 14
    /// bytes exist.
    /// </summary>
    public static bool MaskOk(ReadOnlySpan<byte> r, int row) =>
        r.Length >= PerPage && r.Slice(5, Cols).SequenceEqual(Masks[row]);
}
