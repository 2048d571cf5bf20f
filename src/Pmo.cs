/*
 * Drives the RGB lights of two PMO keyboards through a vendor HID interface. Each keyboard class
 * finds its lighting interface, loads a key map from JSON, and builds a Board whose MakeLink
 * creates an Aurora80Link. The link opens the stream lazily and retries at most once a second. It
 * starts a session with command 10. On each Send it fills all-black LEDs from other LEDs, packs
 * the frame into RGB565 and writes it in 56-byte blocks with 2E, retrying and rebuilding the
 * session when a block fails. Release ends the session with 2F and 11. Stopped does the same and,
 * when rewrite is set, also reads the 64-byte function info and writes it back with 15.
 */
namespace DeviceBattery;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

/// PMO 键盘：PMO P75（14000:12331）和 PMO Wave75（14000:12297），同一套 80 灯直写协议：
///   写：报头 AA + 命令 + 偏移低.高 + 数据长度，数据从第 9 字节起，共 65 字节
///   读：回包以 AA + 命令 + 偏移低.高 + 长度 回显开头，byte7 是状态
static class PmoP75
{
    public const int Vid = 0x36B0, Pid = 0x302B;
    public const string Tag = "pmo-p75", Hint =
        "只支持插线；用前先关掉 PMO 网页驱动。停止后如果灯没回原样，拔插一次 USB 线即可";

    /// 找灯光接口：输出报告至少 65 字节、用途页 0xFF600061 的那个；排除产品名里带 AURORA 的同 VID 键盘。
    public static HidSharp.HidDevice? Find() {
        // The first device that passes HidProbe.Check with InBoard as its test is returned. Any
        // enumeration exception yields null, so Present() just reports false.
        try {
            return DeviceList.Local.GetHidDevices(Vid).FirstOrDefault(d =>
                d.ProductID != 0x3002 && HidProbe.Check(Tag, d, InBoard, 1500));
        } catch { return null; }
    }
    public static bool Present() => Find() is not null;
    /// <summary>
    /// Several interfaces of one keyboard share the VID, so a device passes only if it is the exact
    /// path HidFind returns for its own product ID and usage page. A different product ID is still
    /// accepted when the name contains P75. Spaces are removed and the name is uppercased before
    /// comparing, so "pmo p75" matches. A null name counts as empty.
    /// </summary>
    static bool InBoard(HidSharp.HidDevice x) {
        if (x.GetMaxOutputReportLength() < 65) return false;
        if (HidFind.Find(Vid, x.ProductID, 0xFF600061)?.DevicePath != x.DevicePath) return false;
        var n = (x.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant();
        return (x.ProductID == Pid || n.Contains("P75")) && !n.Contains("AURORA");
    }

    /// <summary>
    /// Loaded once when the class initialises. Leds sets the frame size and each Keys slot is an
    /// LED index.
    /// </summary>
    public static readonly (KeySlot[] Keys, int Leds, (int A, int B)[] Def) Map =
        UnitMap.Load("pmo_p75_map.json");
    /// <summary>
    /// MakeLink builds a fresh link on every call. rewrite: true makes Stopped restore the function
    /// info after ending the session.
    /// </summary>
    public static Board Board = new() {
        Id = Tag, Title = "PMO P75", P = "lights.pmo-p75.", DeviceTag = "VID_36B0&PID_302B", Keys = Map.Keys,
        Leds = Map.Leds,
        MakeLink = () => new Aurora80Link(Tag, Find, Map.Leds, [],
            // 80-106 号侧灯：全黑时用按键灯的均值点亮；停止时写回功能信息。
            (80, 107),
            keyLeds: Map.Keys.Select(k => k.Slot).ToArray(), rewrite: true),
        Present = Present
    };
}

static class PmoWave75
{
    public const int Vid = 0x36B0, Pid = 0x3009;
    public const string Tag = "pmo-wave75", Hint =
        "只支持插线（2.4G / 蓝牙不支持）；用前先关掉 PMO 网页驱动 / VIA 网页；VIA 版固件不支持。灯位不对请用校准";

    /// 找灯光接口：输出报告至少 65 字节、用途页 0xFF600061 的那个。
    public static HidSharp.HidDevice? Find() {
        try {
            // Unlike P75, this filters on the exact product ID and checks no name. An exception on
            // one device rejects only that device.
            return DeviceList.Local.GetHidDevices(Vid, Pid).FirstOrDefault(d => {
                try {
                    if (d.GetMaxOutputReportLength() < 65) return false;
                    return HidFind.Find(Vid, Pid, 0xFF600061)?.DevicePath == d.DevicePath;
                } catch { return false; }
            });
        } catch { return null; }
    }
    public static bool Present() => Find() is not null;

    public static readonly (KeySlot[] Keys, int Leds, (int A, int B)[] Def) Map =
        UnitMap.Load("pmo_wave75_map.json");
    public static Board Board = new() {
        Id = Tag, Title = "PMOKEY WAVE75 · 测试", P = "lights.pmo-wave75.", DeviceTag = "VID_36B0&PID_3009", Keys = Map.Keys,
        Leds = Map.Leds,
        // 46 号灯全黑时照搬 45 号灯的颜色。
        MakeLink = () => new Aurora80Link(Tag, Find, Map.Leds,
            [(46, [(45, 1.0)])],
            keyLeds: Map.Keys.Select(k => k.Slot).ToArray()),
        Present = Present
    };
}

/// 80 灯直写。
/// 会话：10 开始 → 每帧用 2E 写全灯区，每块 56 字节（offset 56*i，末块短）→ 结束 2F + 11。
/// 每灯 2 字节 RGB565（低字节在前）；回包 byte7 = 0x55 成功。
sealed class Aurora80Link : IFrameLink
{
    /// <summary>
    /// keyLeds defaults to an empty array, which disables the side-LED average fill.
    /// </summary>
    public Aurora80Link(string tag, Func<HidDevice?> find, int leds, (int N, (int, double)[] W)[] blend,
        (int A, int B)? sideAvg = null, int[]? keyLeds = null, bool rewrite = false)
    {
        (this.tag, this.find, this.leds, this.blend, this.sideAvg) = (tag, find, leds, blend, sideAvg);
        this.keyLeds = keyLeds ?? [];
        this.rewrite = rewrite;
    }
    readonly string tag;
    readonly bool rewrite;
    /// <summary>
    /// Best-effort logging: any I/O error is swallowed, so logging never breaks sending.
    /// </summary>
    void Log(string s) { try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n"); } catch { } }
    readonly Func<HidDevice?> find;
    readonly int leds;
    /// <summary>
    /// Each entry names a target LED and the weighted source LEDs used to fill it when it is black.
    /// </summary>
    readonly (int n, (int K, double W)[] W)[] blend;
    readonly (int A, int B)? sideAvg;
    readonly int[] keyLeds;
    readonly HiResWait wait = new();
    HidStream? stream;
    bool logged;
    /// <summary>
    /// The cached stream is returned as is. Otherwise an open is attempted at most once per second.
    /// logged makes the failure message appear once until the next successful open.
    /// </summary>
    HidStream? Open() {
        if (stream is not null) return stream;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return null; // 节流
        lastTry = DateTime.UtcNow;
        try { stream = find()?.Open(); } catch { stream = null; }
        if (stream is null) {
            if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(要用有线连接)"); }
            return null;
        }
        // Clearing prev and started forces a new 10 session and an unconditional first frame on
        // the new stream.
        stream.WriteTimeout = 200; prev = null; started = false; logged = false; Log("灯光接口已连上");
        return stream;
    }
    bool started;
    /// 上一次没等到配对的回包：下次发命令前先把残留回包清掉。
    bool stale;
    byte[]? prev;
    /// 上次发帧的时间；隔 250 ms 以上就重开会话。
    DateTime lastSent = DateTime.MinValue;
    /// <summary>
    /// A Stopwatch timestamp. 0 means no frame has been sent yet, so no frame pacing is applied.
    /// </summary>
    long frameAt;
    sealed class RealtimeFail(string m) : Exception(m);
    /// <summary>
    /// Byte 0 of the 65-byte report stays 0. The header runs AA, command, offset low, offset high,
    /// length, and the length is 56 when there is no data. Example: offset 112 gives p[3]=0x70,
    /// p[4]=0.
    /// </summary>
    byte[]? Q(byte c, int offset = 0, byte[]? data = null, int waitMs = 1000) {
        var p = new byte[65]; p[1] = 0xAA; p[2] = c; p[3] = (byte)offset; p[4] = (byte)(offset >> 8);
        p[5] = (byte)(data?.Length ?? 56);
        if (data is not null) Array.Copy(data, 0, p, 9, Math.Min(56, data.Length));
        var r = new byte[stream.Device.GetMaxInputReportLength()];
        // Drains up to 16 pending reports with a 1 ms timeout before writing.
        if (stale) { // 把陈旧回包清掉；用光就算
            stale = false; stream.ReadTimeout = 1;
            for (int i = 0; i < 16; i++) { try { if (stream.Read(r) <= 0) break; } catch (TimeoutException) { break; } }
        }
        var t0 = Stopwatch.GetTimestamp();
        stream.Write(p);
        var end = DateTime.UtcNow.AddMilliseconds(waitMs);
        // ReadTimeout 不能是负数:按截止时间算剩余时间,夹到 ≥1 毫秒(大于超时也无妨)。
        while (DateTime.UtcNow < end) {
            stream.ReadTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
            try {
                int n = stream.Read(r);
                // The echo may start at index 0 or 1. i + 4 < n ensures all five compared bytes
                // were actually read. The result is shifted so AA sits at index 0, which puts the
                // status at byte 7.
                for (int i = 0; i < 2 && i + 4 < n; i++)
                    if (r[i] == 0xAA && r[i + 1] == c && r[i + 2] == p[3] && r[i + 3] == p[4] && r[i + 4] == p[5]) {
                        var rt = Compat.Elapsed(t0).TotalMilliseconds;
                        stReplyMax = Math.Max(stReplyMax, rt); if (rt > 40) stSlow++;
                        return i == 0 ? r : r[i..];
                    }
            } catch (TimeoutException) { break; }
        }
        // Returns an empty array, not null, so callers test Length. A status read from an empty
        // reply becomes 0.
        stale = true; return []; // 没配上：返回空回包，下次先清残留
    }
    const int BLOCK = 56;
    /// 诊断计数，30 秒打一行。
    int stFrames, stRetry, stTimeout, stBad, stRestart, stFail0F, stRebuild, stSlow;
    double stReplyMax;
    string? stLastBad;
    DateTime stAt = DateTime.UtcNow;

    /// 回包 byte7 = 0x55 成功；0x0F 写入失败，直接放弃本块；
    /// 没回应或状态不对最多共发 6 次。
    void W(byte c, int off, byte[] d) {
        // Block writes (2E) wait only 20 ms per reply, other commands 1000 ms. A timed-out 2E
        // retry pauses 2 ms; any other failure pauses 50 ms. Status 0F throws at once without
        // retrying.
        for (int tries = 0; tries < 6; tries++) {
            var r = Q(c, off, d, c == 0x2E ? 20 : 1000);
            var e = r.Length > 7 ? r[7] : (byte)0;
            if (e == 0x55) return;
            if (r.Length > 0 && e == 0x0F) {
                stFail0F++; throw new RealtimeFail($"块{off / BLOCK + 1} 回包状态 0F(失败)");
            }
            if (r.Length == 0) stTimeout++; else { stBad++; stLastBad = $"块{off / BLOCK + 1} 状态{e:X2}"; }
            stRetry++;
            if (r.Length == 0 && c == 0x2E) Delay.Ms(2); else Thread.Sleep(50);
        }
        throw new RealtimeFail($"块{off / BLOCK + 1} 重发 6 次都不行");
    }
    /// 每帧写全部块；W() 会校验并重试。
    void WriteFrame(byte[] d) {
        // With 80 LEDs the frame is 160 bytes, giving blocks at offsets 0, 56 and 112 with lengths
        // 56, 56 and 48. Messages number them off/56+1, that is 1 to 3.
        for (int i = 0; i < d.Length; i += BLOCK) W(0x2E, i, d[i..Math.Min(d.Length, i + BLOCK)]);
    }
    /// <summary>
    /// Called after every frame. It logs only when there was activity in the window, then resets
    /// all counters.
    /// </summary>
    void Stat() {
        var s = DateTime.UtcNow - stAt;
        if (s.TotalSeconds >= 30) {
            if (stRetry > 0 || stRestart > 0 || stFrames > 0) Log($"30 秒 {stFrames} 帧 · 重发 {stRetry} 次" +
                $"(没回 {stTimeout} · 状态不对 {stBad} · 0F {stFail0F}{(stLastBad is not null ? " 最近:" + stLastBad : "")}) · 重建会话 {stRebuild} 次 · 重开会话 {stRestart} 次 · 回包 >40ms {stSlow} 块、最慢 {stReplyMax:0} ms");
            stFrames = stRetry = stTimeout = stBad = stRestart = stFail0F = stRebuild = stSlow = 0; stReplyMax = 0; stLastBad = null; stAt = DateTime.UtcNow;
        }
    }
    /// <summary>
    /// Never reset, so only the first 20 restarts of this link are logged.
    /// </summary>
    int fails;
    /// 重开灯光会话：需要时先发收尾包，再发 10 开始。
    void Restart(string why, bool end = true) {
        // end is false after a long gap: the old session is not closed and only a new 10 is sent.
        // Only TimeoutException is swallowed here; other exceptions reach the catch in Send.
        if (started && end) { try {
            Q(0x2F); Q(0x11); // 写收尾
        } catch (TimeoutException) { } }
        var r = Q(0x10); started = true; // 重新开始
        stRestart++; if (++fails <= 20) Log("重开会话(" + why + "):10 " + (r.Length > 0 ? "有回应" : "没回应"));
    }
    DateTime lastTry = DateTime.MinValue;
    public bool Connected => stream is not null;
    /// <summary>
    /// Returns false only when no stream is open or an exception escapes. The exception path
    /// disposes the stream so a later Send reopens it.
    /// </summary>
    public bool Send(byte[] rgb) {
        if (Open() is null) return false;
        try {
            // The first frame sends 10 whatever the reply. After that, more than 250 ms without a
            // frame restarts the session.
            if (!started) {
                var r = Q(0x10, 0, null, 1000);
                Log(r.Length > 0 ? "开始同步(10)有回应" : "开始同步(10)没回应,固件可能不支持");
                started = true;
            } else if ((DateTime.UtcNow - lastSent).TotalMilliseconds > 250) {
                Restart("隔了 " + (int)(DateTime.UtcNow - lastSent).TotalMilliseconds + " ms", end: false); // 间隔过长只重开，不发收尾包
            }
            // Extra input bytes are ignored and missing ones stay 0, which means black.
            var fr = new byte[leds * 3];
            Array.Copy(rgb, fr, Math.Min(fr.Length, rgb.Length));
            var pen = new List<int>();
            foreach (var (n, ww) in blend) {
                var i = n;
                // 全黑的灯按权重用别的灯的颜色补上
                if (i >= leds || fr[i * 3] != 0 || fr[i * 3 + 1] != 0 || fr[i * 3 + 2] != 0) continue;
                pen.Add(i);
                double r = 0, g = 0, b = 0;
                // Weighted sum, rounded and clamped to 255. Example: LED 45 at (200,100,50) with
                // weight 1.0 gives LED 46 exactly (200,100,50).
                foreach (var (k, w2) in ww) if (k < leds) { r += fr[k * 3] * w2; g += fr[k * 3 + 1] * w2; b += fr[k * 3 + 2] * w2; }
                fr[i * 3] = (byte)Math.Min(255, Math.Round(r)); fr[i * 3 + 1] = (byte)Math.Min(255, Math.Round(g)); fr[i * 3 + 2] = (byte)Math.Min(255, Math.Round(b));
            }
            // 侧灯：全黑的用按键灯的均值补上。
            if (sideAvg is (int sA, int sB) && keyLeds.Length > 0) {
                int sr = 0, sg = 0, sb = 0, cnt = 0;
                foreach (var k in keyLeds) if (k < leds) { sr += fr[k * 3]; sg += fr[k * 3 + 1]; sb += fr[k * 3 + 2]; cnt++; }
                if (cnt > 0) for (int i = sA; i < sB && i < leds; i++) if (fr[i * 3] == 0 && fr[i * 3 + 1] == 0 && fr[i * 3 + 2] == 0) {
                    fr[i * 3] = (byte)(sr / cnt); fr[i * 3 + 1] = (byte)(sg / cnt); fr[i * 3 + 2] = (byte)(sb / cnt);
                    pen.Add(i);
                }
            }
            // pen lists only the LEDs filled above; StripBright adjusts just those, using settings
            // under this tag's prefix.
            if (pen.Count > 0) StripBright.Apply(fr, pen, $"lights.{tag}.");
            var frame = new byte[leds * 2];
            for (int i = 0; i < leds; i++) {
                // Red's top 5 bits go to bits 11–15, green's top 6 to bits 5–10, blue's top 5 to
                // bits 0–4. Example: (255,128,0) gives 0xF800|0x0400 = 0xFC00, stored as 00 FC.
                int v = (fr[i * 3] & 0xF8) << 8 | (fr[i * 3 + 1] & 0xFC) << 3 | (fr[i * 3 + 2] >> 3);
                frame[i * 2] = (byte)v; frame[i * 2 + 1] = (byte)(v >> 8);
            }
            // 完全没变且上次发送不到 0.15 秒就不发
            if (prev is not null && frame.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSent).TotalSeconds < 0.15) return true;
            // 限到约 30 fps
            if (frameAt != 0) { var el = Compat.Elapsed(frameAt).TotalMilliseconds; if (el < 33) wait.Ms(33 - el); }
            frameAt = Stopwatch.GetTimestamp();
            var bad = false;
            // A first block failure rebuilds the session with a full close and retries once. A
            // second failure drops the frame and clears prev, so the next identical frame is not
            // skipped.
            try { WriteFrame(frame); }
            catch (RealtimeFail ex) {
                stRebuild++;
                Restart(ex.Message);
                try { WriteFrame(frame); }
                catch (RealtimeFail ex2) { Log("重开后还是写不进:" + ex2.Message + ",这帧放弃"); bad = true; }
            }
            prev = bad ? null : frame;
            // Updated even for a dropped frame, so a failed frame does not also trigger the gap
            // restart.
            lastSent = DateTime.UtcNow;
            stFrames++; Stat();
            return true;
        } catch (Exception e) { Log("发送失败:" + e.Message); try { stream?.Dispose(); } catch { } stream = null; return false; }
    }
    /// <summary>
    /// The session is closed only if one was started. Errors are ignored and the stream is always
    /// disposed.
    /// </summary>
    public void Release() {
        if (stream is not null && started) try {
            Q(0x2F); Q(0x11); Log("已结束同步(2F + 11)");
        } catch { }
        started = false;
        try { stream?.Dispose(); } catch { }
        stream = null;
    }
    /// <summary>
    /// Static, so the 20-second limit is shared by every link in the process.
    /// </summary>
    static readonly object cfgLk = new();
    static DateTime cfgAt = DateTime.MinValue; // 20 秒内只写回一次
    byte[] QL(byte c, int off, int len) => QRaw(c, off, null, len);
    /// <summary>
    /// Unlike Q, this always drains first, needs at least 16 bytes read to match, returns the reply
    /// trimmed to the bytes read, and returns null when nothing matches.
    /// </summary>
    byte[]? QRaw(byte c, int off, byte[]? data, int len) { // 有 data 即写命令，长度取 data 长度；否则长度 = 请求长度
        var p = new byte[65]; p[1] = 0xAA; p[2] = c; p[3] = (byte)off; p[4] = (byte)(off >> 8);
        p[5] = (byte)(data is not null ? data.Length : len); if (data is not null) Array.Copy(data, 0, p, 9, Math.Min(56, data.Length));
        var r = new byte[stream.Device.GetMaxInputReportLength()];
        stream.ReadTimeout = 1;
        for (int i = 0; i < 16; i++) { try { if (stream.Read(r) <= 0) break; } catch (TimeoutException) { break; } }
        stream.Write(p);
        var end = DateTime.UtcNow.AddMilliseconds(1000); // ReadTimeout 不能负，夹到 ≥1 毫秒
        while (DateTime.UtcNow < end) {
            stream.ReadTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
            try {
                int n = stream.Read(r);
                for (int i = 0; i < 2 && i + 15 < n; i++)
                    if (r[i] == 0xAA && r[i + 1] == c && r[i + 2] == p[3] && r[i + 3] == p[4] && r[i + 4] == p[5])
                        return r[i..n];
            } catch (TimeoutException) { break; }
        }
        return null;
    }
    /// 读功能信息(14)：56 字节 + 8 字节 = 64 字节；回包数据从第 8 字节起。
    byte[]? ReadCfg() { var c1 = QL(0x10, 0, 56); if (c1 is null) return null;
        byte[]? m, e1; try {
            m = QL(0x14, 0, 56); if (m is null || m.Length < 64 || m[7] != 0x55) return null;
            e1 = QL(0x14, 56, 8); if (e1 is null || e1[7] != 0x55) return null;
            // 56 + 8 = 64 bytes, taken from byte 8 of each reply.
            var (m1, m2) = (m[8..64], e1[8..16]);
            return [..m1, ..m2]; }
        finally { try { QL(0x11, 0, 0x38); } catch { } } }
    /// 把读到的 64 字节功能信息原样写回；两遍读取一致且看着合理才写。
    void RewriteCfg() {
        // The timestamp is set before reading, so a failed attempt also blocks retries for 20 s.
        lock (cfgLk) { if ((DateTime.UtcNow - cfgAt).TotalSeconds < 20) { Log("20 秒内刚写回过功能信息,这次不写"); return; } cfgAt = DateTime.UtcNow; }
        var d = ReadCfg();
        var again = ReadCfg();
        if (d is null || again is null || !d.AsSpan().SequenceEqual(again)) { Log("功能信息读不到 / 两遍不一致,不写回;灯没回原样就拔插一次 USB 线"); return; }
        // && binds tighter than ||, so d[2] is rejected only when it is above 31 and not 253.
        if (d[0] > 3 || d[1] > 1 || d[2] > 31 && d[2] != 253) { Log($"功能信息看着不对({d[0]:X2} {d[1]:X2} {d[2]:X2} {d[3]:X2}),不写回"); return; }
        QL(0x10, 0, 0x38);
        // The second part, 8 bytes at offset 0x38, is written only if the first part returns 0x55.
        // 11 closes the session either way.
        var ret = QRaw(0x15, 0, d[0..56], 0x38); // 回包 byte7 = 0x55 成功
        byte[]? e1 = null;
        if (ret?[7] == 0x55) { Thread.Sleep(10); e1 = QRaw(0x15, 0x38, d[0x38..0x40], 8); }
        QL(0x11, 0, 0x38); // 写收尾
        if (ret?[7] != 0x55 || e1?[7] != 0x55) {
            Log($"写回功能信息没成功(回包 {(ret is null ? "无" : ret[7].ToString("X2"))} / {(e1 is null ? "无" : e1[7].ToString("X2"))}),拔插一次 USB 线即可"); return; }
        Thread.Sleep(100); // 写后等 100 ms 再读回核对
        // A read-back that differs is only logged. Nothing is retried.
        var d2 = ReadCfg();
        Log($"已原样写回功能信息(灯效 {d[2]}、亮度 {d[3]})" + (d2 is not null && d2.AsSpan().SequenceEqual(d) ? ",读回一致" : ",读回不一致 → 拔插一次 USB 线"));
    }
    /// <summary>
    /// Without rewrite, or with no started session, this just calls Release. Otherwise errors from
    /// closing or rewriting are logged and the stream is still disposed below.
    /// </summary>
    public void Stopped() { // 同 Release；rewrite 版结束同步后再写回一次功能信息
        if (stream is not null && started && rewrite) try {
            Q(0x2F); Q(0x11); Log("已结束同步(2F + 11)"); RewriteCfg(); }
        catch (Exception e) { Log("写回功能信息出错:" + e.Message); }
        else { Release(); return; }
        started = false; try { stream?.Dispose(); } catch { } stream = null;
    }
}
