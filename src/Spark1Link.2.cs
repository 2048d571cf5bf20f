/*
 * Streams per-key RGB frames to a wired keyboard lighting HID interface through a cycle of
 * handshake, backup, stream and restore. EnsureOpen opens the device lazily, throttled by a
 * one-second timer and a refusal timer, then runs Handshake. Handshake checks sync and the
 * lighting mode, builds the writable key set, and reads each key's color into backup and cur. Send
 * diffs every frame against cur and writes only changed keys in batches of up to 14 through Ask,
 * which sends via the whitelist-checking Put and waits for a matching reply. Release, or a
 * detected mode change, writes backup back through Restore; Drop clears all session state, and
 * Send, Release and Reset serialize on io.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// 极光65 星闪版(产品名带 "AURORA65")的灯光通道,只支持插线,接口 0xFFA0。
/// 灯效要先在 IPI / 星闪官方驱动里切成『自定义』(mode 21);这里不切模式(切模式会存进键盘 flash)。
/// 握手时用 2A 读出各键原来的颜色做备份,推流时每帧用 2A 只写变了的键,停止时写回备份。
sealed class Spark1Link : IFrameLink
{
    const string tag = "aurora65sl";
    /// <summary>
    /// Per-Send time budget: once one packet has gone out and 28 ms have passed, the remaining keys
    /// wait for the next frame, which stays under the 33 ms FrameMs.
    /// </summary>
    const double FrameBudgetMs = 28;
    HidStream stream;
    bool loggedFail;
    int rot;
    /// <summary>
    /// Counters for the 10-second statistics log, reset after each successful handshake and after
    /// each log.
    /// </summary>
    int frames, pkts, timeouts, maxPk, budgetCut;
    double ackSum;
    /// <summary>
    /// lastTry limits open attempts to one per second; refusedAt together with retryAfter keeps a
    /// refused device closed for retryAfter seconds.
    /// </summary>
    DateTime lastTry = DateTime.MinValue, refusedAt = DateTime.MinValue;
    /// <summary>
    /// Last refusal reason, so Refuse logs a reason only when it changes; cleared on a successful
    /// handshake.
    /// </summary>
    string refusedWhy = "";
    double retryAfter = 10;
    /// <summary>
    /// Shared receive buffer for Drain and Ask; Ask returns a copy, so reusing the buffer does not
    /// corrupt earlier replies.
    /// </summary>
    readonly byte[] rx = new byte[65];
    HashSet<byte> writable = [];   // 能写的键:键位表和键值矩阵(2B)都有的
    Dictionary<byte, byte[]> backup = [];   // 自定义色:2A 读来的
    Dictionary<byte, byte[]> cur = [];      // 键盘当前颜色
    (byte Val, int Led)[] order = [];       // 写入顺序
    readonly object io = new();
    /// <summary>
    /// When true, the next Send packet drains queued input first; set for a new session and after a
    /// timeout, cleared after each packet.
    /// </summary>
    bool stale = true;
    DateTime statAt = DateTime.UtcNow;
    bool firstAck = true;

    public bool Connected => stream != null;
    public int FrameMs => 33;            // 30 fps

    /// 排查专用:只数颜色怎么到的键盘,随 10 秒统计一起记进 lights.log
    int dCalls, dMoved, dMovedMax, dBlack, dGap;
    byte[] dPrev;
    string dEsc = "-";
    /// <summary>
    /// For each streamed key, reads its triple at offset led*3 (led 5 reads rgb[15..17], and a
    /// frame shorter than 18 bytes skips it). Counts keys that changed since the previous frame,
    /// the largest channel gap from cur, and all-black frames, and captures key 41, which the logs
    /// label Esc.
    /// </summary>
    void Diag(byte[] rgb)
    {
        dCalls++;
        var diff = 0; var gap = 0; bool black = true;
        foreach (var (val, led) in order)
        {
            if (rgb.Length < led * 3 + 3) continue;
            var (r, g, b) = (rgb[led * 3], rgb[led * 3 + 1], rgb[led * 3 + 2]);
            if ((r | g | b) != 0) black = false;
            if (dPrev is not null && dPrev.Length >= led * 3 + 3
                && (dPrev[led * 3] != r || dPrev[led * 3 + 1] != g || dPrev[led * 3 + 2] != b)) diff++;
            if (cur.TryGetValue(val, out var c))
                gap = System.Math.Max(gap, System.Math.Max(System.Math.Abs(c[0] - r),
                    System.Math.Max(System.Math.Abs(c[1] - g), System.Math.Abs(c[2] - b))));
            if (val == 41) dEsc = $"传进 {r},{g},{b} / 键盘 {(c is null ? "-" : string.Join(",", c))}";
        }
        if (diff > 0) dMoved++;
        dMovedMax = System.Math.Max(dMovedMax, diff);
        dGap = System.Math.Max(dGap, gap);
        if (black) dBlack++;
        // Cloned so a caller that reuses its buffer cannot alter the previous-frame comparison.
        dPrev = (byte[])rgb.Clone();
    }

    /// <summary>
    /// Appends a timestamped line to lights.log under local app data; any failure is swallowed so
    /// logging never interrupts streaming.
    /// </summary>
    static void Log(string s)
    {
        try
        {
            var d = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "lights.log"), $"[{System.DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }

    static string Hex(byte[] b, int n) => b == null ? "无回包" : string.Join(" ", b.Take(n).Select(x => x.ToString("x2")));
    /// <summary>
    /// Decodes bytes [from, to) as UTF-8 with zero bytes dropped, or returns "?" when the buffer is
    /// shorter than to.
    /// </summary>
    static string Txt(byte[] b, int from, int to) => b.Length >= to ? System.Text.Encoding.UTF8.GetString(b.Skip(from).Take(to - from).Where(x => x != 0).ToArray()).Trim() : "?";

    void Put(byte[] p)
    {
        // Last guard before writing: the packet must be 65 bytes, start with 0 then 0x5C, have
        // length byte p[2] ≤ 60, and pass Spark1.Ok for command p[3] with the payload from p[5].
        // It throws rather than returning, so Send's catch drops the connection.
        if (p is not { Length: 65 } || p[0] != 0 || p[1] != 0x5C || p[2] > 60
            || !Spark1.Ok(p[3], [.. p.Skip(5).Take(p[2])], writable))
            throw new System.InvalidOperationException("极光65 星闪版拦下白名单外的包 " + (p == null ? "null" : Hex(p.Skip(1).ToArray(), 8)));
        stream.Write(p);
    }

    /// <summary>
    /// Discards up to 64 queued reports with a 1 ms timeout so late replies are not matched to the
    /// next command; it stops at the first empty read or exception.
    /// </summary>
    void Drain()
    {
        stream.ReadTimeout = 1;
        for (var i = 0; i < 64; i++)
        {
            try { if (stream.Read(rx) <= 0) break; } catch { break; }
        }
    }

    /// 发一包,最多等 ms 毫秒拿同一命令的回包。
    /// 白名单过不了返回 null、不推送。
    byte[] Ask(byte cmd, byte[] data, int ms, byte fill = 0, bool drain = true)
    {
        // Spark1.Pkt returns null when the whitelist refuses the packet, and then nothing is
        // written.
        var p = Spark1.Pkt(cmd, data, fill, writable);
        if (p == null) { Log($"白名单外的包不发:{cmd:X2}"); return null; }
        if (drain) Drain();
        Put(p);
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        for (;;)
        {
            // The remaining time is recomputed on every pass so unrelated reports do not extend
            // the wait; Ceiling turns 0.3 ms left into a 1 ms timeout instead of 0.
            var left = System.Math.Ceiling((until - DateTime.UtcNow).TotalMilliseconds);
            if (left <= 0) return null;
            stream.ReadTimeout = (int)left;
            int n;
            try { n = stream.Read(rx); }
            catch (System.TimeoutException) { return null; }
            // Replies may arrive with or without a leading report byte, and o picks offset 0 or 1.
            // A reply matches when the byte at o+2 equals cmd or cmd|0x80 (for 0x2A, either 0x2A
            // or 0xAA); anything else is skipped and the loop reads again.
            var o = n > 0 && rx[0] == 0x5C ? 0 : 1;
            if (n >= o + 4 && rx[o] == 0x5C && (rx[o + 2] == (cmd | 0x80) || rx[o + 2] == cmd))
                return rx.Take(n).Skip(o).ToArray();
        }
    }

    /// <summary>
    /// Records the reason and time so EnsureOpen waits retry seconds, and publishes the ui text to
    /// Spark1.Issue, where null clears it.
    /// </summary>
    void Refuse(string why, string ui = null, double retry = 10)
    {
        if (why != refusedWhy) Log($"{why};{retry:0} 秒后再试");
        refusedWhy = why; refusedAt = DateTime.UtcNow; retryAfter = retry;
        Spark1.Issue = ui;
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || (DateTime.UtcNow - refusedAt).TotalSeconds < retryAfter) return false;
        lastTry = DateTime.UtcNow;
        try
        {
            stream = Spark1.Find()?.Open();
            // Bounds each write to 200 ms so a stuck device cannot block Send indefinitely.
            if (stream != null) stream.WriteTimeout = 200;
        }
        catch { stream = null; }
        if (stream == null)
        {
            // loggedFail limits the not-found message to once until the device is opened again.
            if (!loggedFail) { loggedFail = true; Log("找不到 / 打不开灯光接口(0xFFA0 / 1,产品名要带 AURORA65;只支持插线,先关掉星闪官方驱动网页)"); }
            return false;
        }
        loggedFail = false;

        (string Why, string Ui, double Retry)? bad;
        try { bad = Handshake(); }
        catch (System.Exception e) { bad = ("握手时出错:" + e.Message, null, 10); }
        // Any handshake failure or exception closes the stream and starts the refusal wait;
        // success clears the refusal, resets the statistics and marks the session stale so the
        // first write drains.
        if (bad is { } b) { Drop(); Refuse(b.Why, b.Ui, b.Retry); return false; }
        refusedWhy = ""; Spark1.Issue = null;
        frames = pkts = timeouts = maxPk = 0; ackSum = 0; statAt = DateTime.UtcNow;
        firstAck = true; stale = true;
        return true;
    }

    /// 备份自定义色、读键值矩阵确认白名单。返回 null = 可以推送
    (string Why, string Ui, double Retry)? Handshake()
    {
        // State is cleared first so a failed handshake leaves no writable keys and nothing to
        // stream or restore.
        writable = []; backup = []; cur = new();
        order = [];
        rot = 0;

        var sync = Ask(1, [1, 2, 3, 4, 0xFF, 0xFF], 1000);
        if (sync == null || sync.Length < 58)
            return ("01 同步没回包(官方驱动网页开着?),不发颜色", "键盘没回应：先关掉星闪官方驱动网页，再拔插一次键盘", 10);
        // sr drops the four header bytes, so sr[7] is sync[11].
        var sr = sync.Skip(4).ToArray();
        if (sr[7] == 0xFF) return ("同步回包说键盘在 Boot(升级)模式,什么都不再发", "键盘在升级模式，拔插一次再试", 30);
        var hwv = Ask(0, [0x01, 0xFF, 0xFF], 1000);
        var prot = Ask(0, [0x26, 0xFF, 0xFF], 1000);
        // Nibbles are formatted as digits: hwv[7]=0x12 and hwv[6]=0x34 give "2.3.4".
        var build = hwv is { Length: > 7 } ? $"{hwv[7] & 0xF}.{hwv[6] >> 4 & 0xF}.{hwv[6] & 0xF}" : "?";
        var model = prot != null && prot.Length >= 38 ? Txt(prot, 6, 38) : "?";
        Log($"握手:App {Txt(sr, 26, 37)} / build {Txt(sr, 43, 54)},协议 {build},名字 {model},同步 {Hex(sync, 24)}");

        var prgb = Ask(0x18, Spark1.PrgbRead, 1000);
        if (prgb == null || prgb.Length < 45)
            return ("18 读主灯没回包,不发颜色", null, 10);
        // r[39] is prgb[43], the same byte Send checks during its periodic mode check.
        var r = prgb.Skip(4).ToArray();
        var mode = r[39];
        Log($"主灯:开关 {r[37] & 1}、亮度 {r[38]}、mode {mode}、速度 {r[40]}");

        // 「自定义」是 21;切模式会存进键盘 flash,这里不切,只提示
        if (mode != 21)
            return ($"当前灯效 mode {mode} 不是 21(自定义),不推。请先在 IPI / 星闪官方驱动里把灯效切成『自定义』，再回来播放(Peldera 不发 18 写:切模式会存进键盘)", "请先在 IPI / 星闪官方驱动里把灯效切成『自定义』，再回来播放", 10);

        // 读键值矩阵(2B):读三次,每次回两行,只收行号 < 6 的
        var kv = new byte[6][];
        for (var i = 0; i < 6; i++) kv[i] = new byte[21];
        // Each reply holds two rows: row number r2[1] with 21 bytes from r2[2], and row number
        // r2[23] with 21 bytes from r2[24]. That layout needs at least 49 bytes. A missing reply
        // leaves its rows zeroed.
        foreach (var (grp, hid) in new[] { ((byte)0, (byte)1), ((byte)2, (byte)3), ((byte)4, (byte)5) })
        {
            var map = Ask(0x2B, [0, grp, hid], 1000);
            if (map == null || map.Length < 49) continue;
            var r2 = map.Skip(4).ToArray();
            if (r2[1] < 6) System.Array.Copy(r2, 2, kv[r2[1]], 0, 21);
            if (r2[23] < 6) System.Array.Copy(r2, 24, kv[r2[23]], 0, 21);
        }
        // Zero bytes are excluded, so empty matrix slots never count as keys.
        var mat = new HashSet<byte>(kv.SelectMany(r => r).Where(x => x != 0));
        Log($"键值矩阵 {mat.Count} 键:" + string.Join(" | ", kv.Select(r => string.Join(" ", r.Select(x => x.ToString("x2"))))));
        if (mat.Count == 0)
        {
            writable = new HashSet<byte>(Spark1.MapValues);     // 没读到矩阵,退回键位表
            Log($"2B 矩阵没读到,按键位表的 {writable.Count} 键");
        }
        else
        {
            // 两个来源取交集:2B 说键盘没有的就不碰
            writable = new HashSet<byte>(Spark1.MapValues.Where(mat.Contains));
            var noMap = Spark1.MapValues.Where(x => !mat.Contains(x)).OrderBy(x => x).ToArray();
            var noKeyboard = mat.Where(x => !Spark1.MapValues.Contains(x)).OrderBy(x => x).ToArray();
            if (noMap.Length > 0 || noKeyboard.Length > 0)
                Log($"矩阵和键位表不一致:键位表有、矩阵没有 {string.Join(" ", noMap.Select(x => x.ToString("x2")))}"
                    + $";矩阵有、键位表没有 {string.Join(" ", noKeyboard.Select(x => x.ToString("x2")))}(只写两边都有的)");
        }
        if (writable.Count == 0) return ("没有能写的键,不发颜色", null, 30);

        // Keys are ordered by frame slot and read in batches of 14 with fill 255. A reply needs 61
        // bytes: 4 header bytes, 1 byte, then 14 records of key plus RGB. Record j=2 reads its key
        // from d[9] and its color from d[10..12]; keys outside the requested batch are ignored.
        var leds = writable.OrderBy(Spark1.Slot).ToArray();
        for (var i = 0; i < leds.Length; i += 14)
        {
            var batch = leds.Skip(i).Take(14).ToArray();
            var ack = Ask(0x2A, Spark1.ReadReq(batch), 1000, 255);
            if (ack == null || ack.Length < 61) continue;
            var d = ack.Skip(4).ToArray();
            for (var j = 0; j < 14; j++)
            {
                var led = d[1 + j * 4];
                if (batch.Contains(led)) backup[led] = [d[2 + j * 4], d[3 + j * 4], d[4 + j * 4]];
            }
        }
        if (backup.Count == 0)
            return ("2A 读键色没回包,备份不了原来的颜色,不发", null, 10);
        // Keys without a backup are left out of order, so they are never streamed or restored.
        var unread = leds.Where(x => !backup.ContainsKey(x)).ToArray();
        Log($"已备份 {backup.Count} / {leds.Length} 键的自定义颜色(Esc = {(backup.TryGetValue(41, out var esc) ? string.Join(",", esc) : "-")})"
            + (unread.Length == 0 ? "" : ";没读到、不推:" + string.Join(" ", unread.Select(x => x.ToString("x2")))));

        // cur starts as a copy of backup, so the first frame writes only keys that differ from the
        // saved colors, and later updates to cur leave backup untouched.
        cur = backup.ToDictionary(x => x.Key, x => (byte[])x.Value.Clone());
        order = [.. leds.Where(backup.ContainsKey).Select(x => (x, Spark1.Slot(x)))];

        Log("开始推流(测试版:2A 单键写只进内存,每帧只发变了的键,一包最多 14 键等 AA 回包,80ms 没回就丢这一帧剩下的)");
        return null;
    }

    void Drop()
    {
        // Dispose errors are ignored. Refusal state survives, but the session maps are emptied, so
        // the next EnsureOpen must handshake again.
        try { stream?.Dispose(); } catch { }
        stream = null;
        backup = []; cur = new();
        order = [];
        writable = [];
    }

    /// 发一帧(全量颜色,会自己算差量)。握手慢路径要几百 ms 到几秒,
    /// 调用方得线程化
    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            // Returns false without throwing when the device is closed or refused; this call
            // blocks while a handshake runs.
            if (!EnsureOpen()) return false;
            var pkts = 0;
            try
            {
                Diag(rgb);
                // 每帧只发和键盘当前颜色不同的键,从变化最大的键开始写,
                // 时间预算用完就走、剩下的留到下一帧补上
                var pend = new List<(int Diff, byte Val, byte[] Color)>();
                foreach (var (val, led) in order)
                {
                    // A frame too short for this slot is treated as black.
                    var c = rgb.Length >= led * 3 + 3 ? new[] { rgb[led * 3], rgb[led * 3 + 1], rgb[led * 3 + 2] } : new byte[3];
                    // The priority is the largest channel difference: moving from (10,200,0) to
                    // (40,180,0) scores 30, and pend is then sorted from the largest difference
                    // down.
                    if (cur.TryGetValue(val, out var was) && Spark1.Changed(was, c))
                        pend.Add((System.Math.Max(System.Math.Abs(was[0] - c[0]), System.Math.Max(System.Math.Abs(was[1] - c[1]), System.Math.Abs(was[2] - c[2]))), val, c));
                }
                pend.Sort((x, y) => y.Diff.CompareTo(x.Diff));
                var sw = System.Diagnostics.Stopwatch.StartNew();
                var sent = 0;
                for (var i = 0; i < pend.Count;)
                {
                    // The budget is checked only after the first packet, so a frame with changes
                    // always sends at least one batch.
                    if (pkts > 0 && sw.Elapsed.TotalMilliseconds >= FrameBudgetMs) { budgetCut++; break; }
                    var batch = pend.Skip(i).Take(14).Select(t => (t.Val, t.Color)).ToList();
                    var p = Spark1.WrMulti(batch);
                    var at = DateTime.UtcNow;
                    // The drain runs only when stale, so consecutive packets after good replies
                    // skip it.
                    var ack = Ask(0x2A, p, 80, 255, stale);
                    pkts++;
                    stale = false;
                    // On timeout the rest of the frame is abandoned and this batch stays out of
                    // cur, so it is resent next frame, while stale drains any late reply.
                    if (ack == null) { timeouts++; stale = true; break; }
                    ackSum += (DateTime.UtcNow - at).TotalMilliseconds;
                    if (firstAck) { firstAck = false; Log("第一包回包 " + Hex(ack, 12)); }
                    foreach (var (val, color) in batch)   // 写入失败的键下帧再推,不当成功算进 cur
                        cur[val] = [color[0] == 254 ? (byte)253 : color[0], color[1], color[2]];
                    i += batch.Count;
                }

                if (pkts > 0) { frames++; this.pkts += pkts; maxPk = System.Math.Max(maxPk, pkts); }
                var span = (DateTime.UtcNow - statAt).TotalSeconds;
                // Every 10 seconds or more, the statistics are logged and reset, then the
                // main-light mode byte is reread; if it is no longer 21, the backup is restored
                // and the link is refused.
                if (span >= 10)
                {
                    Log($"10 秒:发了 {frames} 帧({frames / span:0.0} 帧/秒),共 {this.pkts} 包(平均 {(frames > 0 ? (double)this.pkts / frames : 0):0.0} 包/帧,最多 {maxPk}),超时 {timeouts},没发完留到下一帧 {budgetCut} 次,平均回包 {(this.pkts > timeouts ? ackSum / (this.pkts - timeouts) : 0.0):0.0} ms");
                    Log($"诊断 10 秒:调用 {dCalls} 次,画面在变 {dMoved} 帧(一帧最多变 {dMovedMax} 键),全黑 {dBlack} 帧,和键盘当前颜色最大差 {dGap},推流 {order.Length} 键,Esc {dEsc}");
                    dCalls = dMoved = dMovedMax = dBlack = dGap = 0;
                    frames = this.pkts = timeouts = maxPk = 0; ackSum = 0; budgetCut = 0; statAt = DateTime.UtcNow;
                    var prgb = Ask(0x18, Spark1.PrgbRead, 300, 0, true);
                    if (prgb != null && prgb.Length >= 45 && prgb[43] != 21)
                    {
                        var m = prgb[43];
                        Log($"灯效被换成 mode {m},不是自定义了:写回备份、停推");
                        Restore($"灯效换了");
                        Drop();
                        Refuse($"当前灯效 mode {m} 不是 21(自定义),不推。请先在 IPI / 星闪官方驱动里把灯效切成『自定义』，再回来播放", "请先在 IPI / 星闪官方驱动里把灯效切成『自定义』，再回来播放", 10);
                        return false;
                    }
                }
                return true;
            }
            catch (System.Exception e)
            {
                // Any exception, including Put's rejection or a write timeout, drops the link
                // without restoring colors.
                Log("发送失败,断开重连:" + e.Message);
                Drop();
                return false;
            }
        }
    }

    /// 停止推流:把备份的颜色写回键盘,再断开
    public void Release()
    {
        lock (io)
        {
            if (stream != null)
            {
                Restore("停止");
                Drop();
            }
        }
    }

    /// <summary>
    /// Drops the link without writing the backup colors back.
    /// </summary>
    public void Reset() { lock (io) Drop(); }

    void Restore(string why)
    {
        if (stream == null) return;
        var n = 0;
        var missed = 0;
        var aborted = false;
        try
        {
            // Only keys whose cur entry is missing or differs from backup are rewritten, in
            // batches of 14. Each batch gets up to two 150 ms attempts, and a success updates cur.
            // An exception stops the remaining batches and is reported in the log line.
            var refill = order.Where(o => backup.ContainsKey(o.Val)
                && (!cur.TryGetValue(o.Val, out var c) || !c.AsSpan().SequenceEqual(backup[o.Val]))).Select(o => (o.Val, backup[o.Val])).ToList();
            for (var i = 0; i < refill.Count; i += 14)
            {
                var batch = refill.Skip(i).Take(14).ToList();
                var ok = false;
                for (var r = 0; r < 2 && !ok; r++)
                    ok = Ask(0x2A, Spark1.WrMulti(batch), 150, 255, true) != null;
                if (ok) { foreach (var (val, color) in batch) cur[val] = color; n += batch.Count; }
                else missed += batch.Count;
            }
        }
        catch { aborted = true; }
        Log($"{why}:写回备份颜色 {n} 键"
            + (missed > 0 ? $",{missed} 键没等到回包" : "")
            + (aborted ? ",发送失败(键盘拔了?拔插后会自己回原来的灯效)" : ""));
    }
}
