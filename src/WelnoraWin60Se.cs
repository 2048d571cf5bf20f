using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// Welnora WIN 60 SE。
///
///   1. 报告 ID 是 0,整包 65 字节,第 0 字节放 Report ID;
///   2. 灯是「页 + 页内序号」,每页 19 灯,总共 65 灯、4 页;
///   3. 每包都等回包。</summary>
internal static class WelnoraWin60Se
{
    public const string Id = "welnora-win60se";
    public const string Product = "WIN 60 SE";
    public const uint Usage = 0xFF000001;

    /// 除了 VID/PID/UsagePage/InputReportLength,还核 GetProductName,只开名字里带「WIN 60 SE」的那一个接口。
    public static HidDevice? Find()
    {
        // Any enumeration failure reads as absent, so Present never throws.
        try
        {
            // 65 is the 64-byte payload plus report ID 0.
            return HidFind.Find(WelnoraWin60SeProto.Vid, WelnoraWin60SeProto.Pid, Usage,
                                65, null, d =>
                                {
                                    // A name read that throws counts as an empty name, which the
                                    // filter below accepts.
                                    string p; try { p = (d.GetProductName() ?? "").Trim(); } catch { p = ""; }
                                    // 读不到名字(名字是空的)就还开,别让真机反而找不着
                                    return p.Length == 0 || p.ToUpperInvariant().Contains(Product);
                                });
        }
        catch { return null; }
    }

    public static bool Present() => Find() != null;

    public static readonly (KeySlot[] Keys, int Total, (int B, int O)[] Unit) Map
        = UnitMap.Load("welnora_win60se_map.json");
    public static readonly Board Board = new()
    {
        Id = Id, Title = "WIN 60 SE · 测试", P = "lights.welnora-win60se.", DeviceTag = "VID_38A6&PID_291A",
        Keys = Map.Keys, Leds = WelnoraWin60SeProto.Leds,
        MakeLink = () => new ExtraLink(new WelnoraWin60SeLink(), Map.Unit),
        Present = Present,
    };
}

/// <summary>
/// 握手(识别 / 01 01 同步 / 逐行核对灯掩码)→ 改好睡眠 / 主灯 / 亮度 → 每帧用 06 06 把 65 灯写全(见 <see cref="Send"/>)。
/// 连续 30 帧没有回包就断开重连;停止时把睡眠 / 主灯 / 亮度写回原值。
/// </summary>
internal sealed partial class WelnoraWin60SeLink : IFrameLink
{
    private const string Tag = "welnora-win60se";
    private const double PaceMs = 1000.0 / 30.0;     // 30 fps
    private const double KeepAliveSec = 0.3;         // 帧没变也隔 0.3s 发一次
    private const int ReplyMs = 50;                   // 每包给 50ms 等回包

    private HidStream? stream;
    /// <summary>
    /// Echoed in every reply. Each open draws a new value in 1–254, the only range Allowed accepts.
    /// </summary>
    private byte sid = 1;
    private DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue, lastFull = DateTime.MinValue;
    private long frameAt;
    private bool logged;
    private byte[][]? prev;
    /// <summary>
    /// Counts consecutive frames where none of the 4 packets got a reply; 30 drops the link.
    /// </summary>
    private int deadFrames;
    private readonly byte[] rbuf = new byte[WelnoraWin60SeProto.Len + 1];   // Read 返回第 0 字节是 Report ID
    private readonly object lk = new();
    // 实测统计
    private DateTime statAt = DateTime.UtcNow;
    private int statN, statMiss, statLines, statReplies;
    private double statRtt, statRttMax;
    /// <summary>
    /// Never reset, so only the first 5 misses and first 4 colour replies per link object are
    /// logged.
    /// </summary>
    private int rawMisses, rawColorReplies;
    // 播放期间暂存键盘原来的 06 01 / 06 02 值
    private const string RestoreKey = "lights.welnora-win60se.liveRestore";
    /// <summary>
    /// Drop clears this, so a reconnect reads and adjusts the settings again.
    /// </summary>
    private bool liveSet;

    public bool Connected => stream != null;
    /// <summary>
    /// Send waits out its own 33.3 ms pace, so frames never go faster than 30 fps whatever this
    /// value is.
    /// </summary>
    public int FrameMs => 10;
    public bool SelfPaced => true;

    private static void Log(string s)
    {
        try
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n");
        }
        catch { }
    }

    private static string Safe(Func<string> f) { try { return f(); } catch { return "?"; } }

    private void Write(byte[] payload)
    {
        // A rejected packet throws before any byte reaches the device; the caller's catch then
        // drops the link.
        if (!WelnoraWin60SeProto.Allowed(payload, sid))
            throw new InvalidOperationException("error=whitelist 白名单拦下一包:" + Hex(payload, 8));
        var buf = new byte[WelnoraWin60SeProto.Len + 1];            // +1 字节 Report ID(0)
        Array.Copy(payload, 0, buf, 1, WelnoraWin60SeProto.Len);
        try { stream!.Write(buf); }
        catch (Exception e) { Log("error=write " + e.GetType().Name + ":" + e.Message); throw; }
    }

    /// <summary>发一包并等 waitMs 内会话号 / cmd / sub 对得上的回包。返回回包载荷(去掉 Report ID),超时 null。</summary>
    private byte[]? Ask(byte[] payload, int waitMs)
    {
        Write(payload);
        var sw = Stopwatch.StartNew();
        byte[]? raw = null;
        int n = 0;
        // Reads until a matching reply arrives or waitMs runs out; non-matching reports are
        // counted and discarded.
        while (sw.ElapsedMilliseconds < waitMs)
        {
            int r;
            // Each read waits only for the time left, at least 1 ms, so the total stays near
            // waitMs.
            try { stream!.ReadTimeout = Math.Max(1, waitMs - (int)sw.ElapsedMilliseconds); r = stream.Read(rbuf); }
            catch (TimeoutException) { break; }
            catch (Exception e) { Log("error=read " + e.GetType().Name + ":" + e.Message); throw; }
            // 6 = report ID 0 plus the 5 header bytes IsReply compares.
            if (r >= 6 && rbuf[0] == 0 && WelnoraWin60SeProto.IsReply(rbuf.AsSpan(1, r - 1), payload))
            {
                var reply = rbuf.Skip(1).Take(r - 1).ToArray();
                // 06 06 replies come 4 per frame, so only the first 4 are logged; other replies
                // always are.
                if (payload[1] != 6 || rawColorReplies < 4)
                {
                    if (payload[1] == 6) rawColorReplies++;
                    Log($"raw-response cmd={Hex(payload, 5)} len={reply.Length} raw={Hex(reply, 64)}");
                }
                return reply;
            }
            n++;
            raw = rbuf.Take(r).ToArray();
        }
        if (rawMisses++ < 5)
            Log($"error={(n == 0 ? "reply-timeout" : "reply-mismatch")} cmd={Hex(payload, 5)} received={n} raw={Hex(raw, 65)}");
        return null;
    }

    private bool EnsureOpen()
    {
        if (stream != null) return true;
        // At most one open attempt per second, and none before retryAt (10 s after a failed
        // handshake, 3 s after a send failure).
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
        lastTry = DateTime.UtcNow;

        HidDevice? d = null;
        try { d = WelnoraWin60Se.Find(); stream = d?.Open(); }
        catch (Exception e) { Log("打开失败:" + e.Message); stream = null; }
        if (stream == null) return false;
        stream.WriteTimeout = 200;
        // Per-connection state; clearing prev forces the first frame out in full.
        prev = null; frameAt = 0; deadFrames = 0; sid = (byte)Random.Shared.Next(1, 255);
        statAt = DateTime.UtcNow; statN = statMiss = statLines = statReplies = 0; statRtt = statRttMax = 0;

        try
        {
            // 识别 + 版本
            var ids = new List<string>();
            // Ident replies are only logged; a silent sub does not abort the handshake.
            foreach (byte s in new byte[] { 1, 2, 3 })
            {
                var c = Ask(WelnoraWin60SeProto.Ident(sid, s), 800);
                ids.Add(c == null ? "没回包" : Hex(c, 64));
                Log($"raw-ident/version sub={s} {Hex(c, 64)}");
            }
            // 01 01 同步:回包 49/50 字节是行列,对不上就退
            var sync = Ask(WelnoraWin60SeProto.Sync(sid), 800);
            // Unlike ident, sync and all 5 row masks are required before any colour is sent.
            if (sync == null) return Bye("01 01 SYNC 没回包");
            if (!WelnoraWin60SeProto.SyncOk(sync)) return Bye("01 01 SYNC 行列不是 5 × 14(" + Hex(sync, 64) + ")");
            for (int r = 0; r < WelnoraWin60SeProto.Rows; r++)
            {     // 每一行灯是否在位,按实测键位验(行前 5 字节是 sid/cmd/sub/0/row)
                var lm = Ask(WelnoraWin60SeProto.LedRow(sid, r), 800);
                if (lm == null) return Bye($"05 02 读第 {r} 行灯掩码没回包");
                if (!WelnoraWin60SeProto.MaskOk(lm, r)) return Bye($"第 {r} 行灯掩码和实测表不一样({Hex(lm, 19)}),灯号会错位");
            }
            PrepareLive();            // 读 06 01 / 06 02,播放前该改的改好
            // Summary once per link object, not on every reconnect.
            if (!logged)
            {
                logged = true;
                Log($"已连上「{Safe(() => d!.GetProductName())}」会话号 {sid};识别 {string.Join(" | ", ids)};SYNC {Hex(sync, 64)};灯掩码核对通过(65 灯 19/19/19/8)。每帧 4 包 06 06 写、每包等回包(50ms)、30fps,停发即回原灯效");
            }
            return true;
        }
        catch (Exception e) { return Bye("握手出错:" + e.Message); }
    }

    /// <summary>
    /// Always false, so handshake steps can return it directly.
    /// </summary>
    private bool Bye(string why)
    {
        Log($"error=handshake {why},不推流,10 秒后再试");
        Drop();
        retryAt = DateTime.UtcNow.AddSeconds(10);
        return false;
    }

    /// <summary>
    /// The saved restore value stays in settings; only RestoreLive removes it.
    /// </summary>
    private void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        prev = null;
        liveSet = false;
    }

    /// <summary>播放开始(握手之后、第一帧之前):读 06 01 / 06 02,把原值存着,
    /// 改成主灯开 / 不睡眠 / 亮度至少 100;停止时写回原值。</summary>
    private void PrepareLive()
    {
        // Set before the reads, so a failed read is not retried on this connection.
        if (liveSet) return;
        liveSet = true;
        var g = Ask(WelnoraWin60SeProto.ReadGlobal(sid), 800);
        var b = Ask(WelnoraWin60SeProto.ReadBase(sid), 800);
        // Replies carry a 5-byte header: 5 + 6 global values = 11, 5 + 5 base values = 10.
        if (g == null || g.Length < 11 || b == null || b.Length < 10)
        {
            Log("读 06 01 / 06 02 没回包,不改睡眠 / 亮度");
            return;
        }
        var gv = g.Skip(5).Take(6).ToArray();
        var bv = b.Skip(5).Take(5).ToArray();
        // A value left from a session that was never restored is kept. Stop then returns to the
        // state before that earlier session, not to this session's live values.
        string? saved = Settings.String(RestoreKey);
        var g2 = WelnoraWin60SeProto.LiveGlobal(gv);
        var b2 = WelnoraWin60SeProto.LiveBase(bv);
        if ((g2 != null || b2 != null) && saved == null)     // 上次没写回的话留着那份原值
            Settings.Set(RestoreKey, Convert.ToHexString(gv.Concat(bv).ToArray()));
        // Only changed blocks are written; an unanswered write is not retried.
        if (g2 != null) Ask(WelnoraWin60SeProto.WriteGlobal(sid, g2), 800);
        if (b2 != null) Ask(WelnoraWin60SeProto.WriteBase(sid, b2), 800);
        // Bit 1 of global byte 3 is the main light; bytes 4–5 are sleep, big-endian, e.g. 0x01
        // 0x2C → 300.
        Log($"开始播放:键盘原来 主灯{((gv[3] & 2) != 0 ? "开" : "关")}、睡眠 {(gv[4] << 8 | gv[5])}、亮度 {bv[3]} → " +
            (g2 == null && b2 == null ? "不用改" : "改成 主灯开 / 不睡眠 / 亮度 ≥100(停止时写回)") +
            (saved != null ? ";上次没写回,按存着的原值" : ""));
    }

    /// <summary>停止时把 06 01 / 06 02 写回存着的原值。</summary>
    private void RestoreLive()
    {
        try
        {
            string? h = Settings.String(RestoreKey);
            // 22 hex chars = 11 bytes: 6 global, then 5 base. With no stream the key stays for a
            // later stop.
            if (stream == null || h == null || h.Length != 22) return;
            var bytes = Convert.FromHexString(h);
            Ask(WelnoraWin60SeProto.WriteGlobal(sid, bytes.Take(6).ToArray()), 800);
            Ask(WelnoraWin60SeProto.WriteBase(sid, bytes.Skip(6).ToArray()), 800);
            // Removed even if the device did not answer either write.
            Settings.RemoveWhere(k => k == RestoreKey);
            Log("停止:睡眠 / 主灯 / 亮度写回原值");
        }
        catch (Exception e) { Log("写回原值失败:" + e.Message); }
    }

    /// <summary>每帧分 4 包 06 06 把 65 灯写全,每包等回包。
    /// 整帧和上一帧一样时只每 0.3s 重发一次;连续 30 帧一包回包都没有就断开重连。</summary>
    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            if (!EnsureOpen()) return false;
            try
            {
                // No wait on a connection's first frame (frameAt 0); waits under 0.5 ms are
                // skipped.
                if (frameAt != 0)                    // 按 30fps 控节奏
                {
                    var wait = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds;
                    if (wait > 0.5) Delay.Ms(wait);
                }
                // Stamped before sending, so send and reply time count toward the 33.3 ms budget.
                frameAt = Stopwatch.GetTimestamp();

                var packets = WelnoraWin60SeProto.Frame(sid, rgb);
                // An unchanged frame is resent only every 0.3 s, but it has still used a pace
                // slot.
                if (prev != null && packets.Zip(prev).All(t => t.Item1.AsSpan().SequenceEqual(t.Item2)))
                {
                    if ((DateTime.UtcNow - lastFull).TotalSeconds < KeepAliveSec) return true;
                }
                var missed = 0;
                foreach (var p in packets)
                {
                    var rt = Stopwatch.GetTimestamp();
                    if (Ask(p, ReplyMs) == null) missed++;
                    else
                    {
                        var ms = Compat.Elapsed(rt).TotalMilliseconds;
                        statRtt += ms;
                        statRttMax = Math.Max(statRttMax, ms);
                        statReplies++;
                    }
                }
                prev = packets; lastFull = DateTime.UtcNow;
                statMiss += missed;
                if (missed > 0 && statMiss <= 5) Log($"这一帧 {missed} / 4 包 50ms 内没回包,接着发");
                // One reply in a frame resets the count.
                deadFrames = missed == packets.Length ? deadFrames + 1 : 0;
                // Each dead frame spends 4 × 50 ms waiting, so 30 of them take at least 6 s.
                if (deadFrames >= 30) { Log("连续 30 帧没有回包,断开重连"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
                // Statistics cover only the first 3 ten-second windows per link object.
                if (statLines < 3)
                {
                    statN++;
                    var span = (DateTime.UtcNow - statAt).TotalSeconds;
                    if (span >= 10)
                    {
                        Log($"10 秒统计:{statN} 帧({statN / span:F1} 帧/秒),回包往返平均 {(statReplies > 0 ? statRtt / statReplies : 0):F2}ms / 最大 {statRttMax:F2}ms,超时 {statMiss} 包");
                        statN = statMiss = statReplies = 0; statRtt = statRttMax = 0; statAt = DateTime.UtcNow; statLines++;
                    }
                }
                return true;
            }
            catch (Exception e) { Log("发送失败:" + e.Message); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
        }
    }

    public void Release()
    {
        // Restore first: it needs the stream that Drop disposes.
        lock (lk) { RestoreLive(); Drop(); }
    }
}

/// <summary>
/// 协议本身:报文构造 / 回包辨认 / 白名单(发出去的包都在这里拼)。
///   00 0x :识别 / 版本(sub 1–3)
///   01 01 :同步,回包 49 / 50 字节是行数 / 列数
///   05 02 :读第 R 行(0–4)灯掩码,回包从第 5 字节起
///   06 01 / 06 02 :读(0)/ 写(1)全局参数与基础参数
///   06 06 :逐灯 RGB,每页一包
/// </summary>
internal static class WelnoraWin60SeProto
{
    // ---------------------------------------------------------------- 键盘参数
    public const int Vid = 0x38A6;          // 14502
    public const int Pid = 0x291a;          // 10522
    public const int Len = 64;              // 有效载荷(65 字节整包去掉 Report ID 0)
    public const int Leds = 65;
    /// <summary>
    /// Pages 1–3 hold 19 LEDs, page 4 holds 65 − 57 = 8.
    /// </summary>
    public const int Pages = 4;             // 灯按页编址,65 灯 4 页:19/19/19/8
    public const int PerPage = 19;
    public const int Rows = 5;
    /// <summary>
    /// The mask rows hold 14 + 14 + 13 + 12 + 12 = 65 lit positions, matching Leds.
    /// </summary>
    public const int Cols = 14;             // 每行灯数

    /// <summary>第 page 页有几个灯(1~4);65 = 19×3 + 8。</summary>
    public static int Count(int page) => Math.Max(0, Math.Min(PerPage, Leds - PerPage * (page - 1)));

    // ---------------------------------------------------------------- 报文构造
    /// <summary>放进 64 字节载荷,不足补 0(数组默认全零)。</summary>
    public static byte[] Pad(params byte[] b)
    {
        var p = new byte[Len];
        // Input longer than 64 bytes is cut to 64.
        Array.Copy(b, p, Math.Min(Len, b.Length));
        return p;
    }

    public static byte[] Ident(byte sid, byte s) => Pad(sid, 0, s);
    public static byte[] Sync(byte sid) => Pad(sid, 1, 1);
    public static byte[] LedRow(byte sid, int r) => Pad(sid, 5, 2, 0, (byte)r);
    public static byte[] ReadGlobal(byte sid) => Pad(sid, 6, 1, 0);
    public static byte[] ReadBase(byte sid) => Pad(sid, 6, 2, 0);
    /// <summary>
    /// Values follow the header sid, 06, sub, 0, 1 (write): global fills bytes 5–10, base bytes
    /// 5–9, the spans Allowed leaves non-zero.
    /// </summary>
    public static byte[] WriteGlobal(byte sid, byte[] v) => Pad(new byte[] { sid, 6, 1, 0, 1 }.Concat(v.Take(6)).ToArray());
    public static byte[] WriteBase(byte sid, byte[] v) => Pad(new byte[] { sid, 6, 2, 0, 1 }.Concat(v.Take(5)).ToArray());

    /// <summary>全局参数改成主灯开、不睡眠;不用改时 null。</summary>
    public static byte[]? LiveGlobal(byte[] g)
    {
        if (g.Length != 6) return null;
        var a = (byte[])g.Clone();
        // Other bits of byte 3 are kept; zero in bytes 4–5 means no sleep.
        a[3] |= 2;
        a[4] = 0;
        a[5] = 0;
        // Null when nothing changes, so no write is sent for this block.
        return a.SequenceEqual(g) ? null : a;
    }

    /// <summary>基础参数改成开、亮度至少 100;不用改时 null。</summary>
    public static byte[]? LiveBase(byte[] b)
    {
        if (b.Length != 5) return null;
        var a = (byte[])b.Clone();
        a[0] = 1;
        // Brightness only rises, never falls.
        a[3] = Math.Max(a[3], (byte)100);
        return a.SequenceEqual(b) ? null : a;
    }

    /// <summary>
    /// Layout: sid 06 06 0 1 4 page(1–4), then RGB from byte 7. Page 1 fills 7 + 19 × 3 = 64 bytes
    /// exactly; page 2 byte 7 takes rgb[57].
    /// </summary>
    public static byte[][] Frame(byte sid, byte[] rgb)
    {
        var packets = new byte[Pages][];
        int g = 0;
        for (int k = 1; k <= Pages; k++)
        {
            var p = Pad(sid, 6, 6, 0, 1, 4, (byte)k);
            // g is the LED index across pages; an rgb shorter than 65 × 3 leaves the rest zero.
            for (int j = 0; j < Count(k); j++, g++)
                for (int c = 0; c < 3; c++)
                    if (g * 3 + c < rgb.Length) p[7 + j * 3 + c] = rgb[g * 3 + c];
            packets[k - 1] = p;
        }
        return packets;
    }

    // ---------------------------------------------------------------- 白名单 / 回包辨认
    /// <summary>发出去的载荷只许落进这几种形态(对齐 sid)。</summary>
    public static bool Allowed(byte[] p, byte sid)
    {
        bool Zero(int from)
        {
            for (int z = from; z < Len; z++) if (p[z] != 0) return false;
            return true;
        }
        if (p == null || p.Length != Len) return false;
        // Session bytes 0 and 255 are refused, matching the 1–254 range drawn on open.
        if (sid < 1 || sid > 254 || p[0] != sid) return false;
        // Each shape also needs its unused tail zero, so a stray padding byte is refused.
        return p[1] switch
        {
            0 => p[2] is 1 or 2 or 3 && Zero(3),
            1 => p[2] == 1 && Zero(3),
            5 => p[2] == 2 && p[3] == 0 && p[4] < Rows && Zero(5),
            6 => p[2] switch
            {
                1 => p[3] == 0 && p[4] == 0 && Zero(5) || p[3] == 0 && p[4] == 1 && Zero(11),
                2 => p[3] == 0 && p[4] == 0 && Zero(5) || p[3] == 0 && p[4] == 1 && p[5] <= 1 && p[8] <= 100 && Zero(10),
                6 => p[3] == 0 && p[4] == 1 && p[5] == 4 && p[6] is >= 1 and <= 4 && Zero(7 + 3 * Count(p[6])),
                _ => false,
            },
            _ => false,
        };
    }

    /// <summary>回包前几字节的会话号 / cmd / sub 是否和发出去的一样(05 还核行号)。</summary>
    public static bool IsReply(Span<byte> r, byte[] p) =>
        r.Length >= 5 && r[0] == p[0] && r[1] == p[1] && r[2] == p[2] && (p[1] != 5 || r[4] == p[4]);

    /// <summary>SYNC 回包:第 49 字节是行数、第 50 字节是列数。</summary>
    public static bool SyncOk(Span<byte> r) => r.Length > 50 && r[49] == Rows && r[50] == Cols;

    /// <summary>LedRow 回包:从 r[5] 起的 14 字节要和实测表一致。</summary>
    public static bool MaskOk(Span<byte> r, int row) => r.Length >= PerPage &&
        r.Slice(5, Cols).SequenceEqual(Masks[row]);

    /// <summary>实测各行灯掩码(2 有灯 / 0 无灯)。</summary>
    public static readonly byte[][] Masks = new byte[][]
    {
        new byte[] { 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2 },
        new byte[] { 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2 },
        new byte[] { 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 0, 2 },
        new byte[] { 2, 0, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2, 0, 2 },
        new byte[] { 2, 2, 2, 0, 2, 2, 2, 2, 2, 0, 2, 2, 2, 2 },
    };
}
