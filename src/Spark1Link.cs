using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

/* 极光65 星闪版 + ND63 Cyan 的逐键灯光。
 *  - 颜色通道是 2A 键值读写,一包最多 14 键,所以必须分批
 *  - 18 读写主灯:开关/亮度/模式/速度;mode 21 是自定义色 */
namespace DeviceBattery;

sealed class Spark1Link(bool nd63 = false) : IFrameLink
{
    const double MinGapMs = 25;
    const byte FnValue = 1;
    const double FnGapMs = 500;

    readonly bool nd63 = nd63;
    string tag => nd63 ? "nd63cyan" : "aurora65sl";
    string Title => nd63 ? "ND63 Cyan" : "极光65星闪 V1";

    HidStream stream;
    DateTime lastTry = DateTime.MinValue, refusedAt = DateTime.MinValue;
    string refusedWhy = "", openFailure = "";
    double retryAfter = 10;            // 确定性拒绝不秒杀重试
    bool loggedFail;
    bool ramPatch;                     // 握手协商出的 RAM 扩展 实验通道
    bool userLeftCustom;
    readonly byte[] rx = new byte[65];
    HashSet<byte> MapValues => nd63 ? Spark1.Nd63Values : Spark1.MapValues;
    HashSet<byte> writable = [];
    Dictionary<byte, byte[]> backup = [], cur = [];
    readonly HashSet<byte> uncertain = [];
    (byte key, int slot)[] order = [];       // 能推的键和它的灯位,按灯位排
    readonly object io = new();
    readonly Stopwatch lastSendAt = new();
    int rot;
    readonly Stopwatch fnAt = new();
    bool stale = true;
    int writeStalls;
    int frames, pkts, timeouts, maxPk;
    double ackSum;
    DateTime statAt = DateTime.UtcNow;
    bool firstAck = true;
    const double FrameBudgetMs = 28;
    int budgetCut;                    // 这一帧 2A 时间预算砍掉的包数
    int dCalls, dMoved, dMovedMax, dBlack, dGap; byte[]? dPrev; string dEsc = "-";   // 看门狗:宿主传进来的颜色统计,不参与逻辑

    void Diag(byte[] rgb)
    {
        dCalls++;
        int mov = 0, gap = 0; bool blk = true;
        foreach (var (key, slot) in order)
        {
            // rgb holds 3 bytes per slot. Slots past its end are skipped.
            if (rgb.Length < (slot + 1) * 3) continue;
            var p = rgb[slot * 3]; var q = rgb[slot * 3 + 1]; var r = rgb[slot * 3 + 2];
            if (p != 0 || q != 0 || r != 0) blk = false;
            if (dPrev is not null && dPrev.Length >= (slot + 1) * 3 &&
                (dPrev[slot * 3] != p || dPrev[slot * 3 + 1] != q || dPrev[slot * 3 + 2] != r)) mov++;
            // gap is the largest single-channel difference between the passed-in colour and the
            // mirror.
            if (cur.TryGetValue(key, out var c)) gap = Math.Max(gap, Math.Max(Math.Abs(c[0] - p), Math.Max(Math.Abs(c[1] - q), Math.Abs(c[2] - r))));
            if (key == 0x29) dEsc = $"传进 {p},{q},{r} / 键盘 {(c is null ? "-" : string.Join(",", c))}";
        }
        if (mov > 0) dMoved++;
        dMovedMax = Math.Max(dMovedMax, mov);
        dGap = Math.Max(dGap, gap);
        if (blk) dBlack++;
        dPrev = (byte[])rgb.Clone();
    }

    public bool Connected => stream is not null;
    public string? OfflineNote => Issue ?? Title + " 灯光尚未连接，请插线并关闭原厂网页驱动";
    public int FrameMs => 33;
    void Log(string s) { try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n"); } catch { } }
    static string Hex(byte[]? b, int n) => b is null ? "无回包" : string.Join(" ", b.Take(n).Select(x => x.ToString("x2")));
    static string Txt(byte[] b, int from, int to) => b.Length >= to ? System.Text.Encoding.UTF8.GetString([.. b.Skip(from).Take(to - from).Where(x => x != 0)]).Trim() : "?";
    string? Issue { get => nd63 ? Spark1.Nd63Issue : Spark1.Issue; set { if (nd63) Spark1.Nd63Issue = value; else Spark1.Issue = value; } }

    /// <summary>写之前再过一遍白名单(星闪危险集/非法值/需要 RAM 协商的项没协商到就拦下),然后发。</summary>
    void Put(byte[] p)
    {
        // ND63 also blocks 2A packets whose byte 5 is 0x01, on top of the whitelist.
        if (!Spark1.WireOk(p, writable, ramPatch) || (nd63 && p[3] == 0x2A && p[5] == 0x01)) throw new InvalidOperationException("极光65 星闪版拦下白名单外的包 " + (p is null ? "null" : Hex(p.Skip(1).ToArray(), 8)));
        stream.Write(p);
    }
    /// <summary>丢掉读队列里可能残留的回声/旧回包。</summary>
    void Drain()
    {
        // A 1 ms timeout and at most 64 reads keep draining short. It stops at the first empty
        // read or timeout.
        stream.ReadTimeout = 1;
        for (int i = 0; i < 64; i++)
        {
            try { if (stream.Read(rx) <= 0) break; }
            catch { break; }
        }
    }
    /// <summary>发一个包,等 AA 回包。在 io 锁里调用。</summary>
    byte[]? Ask(byte cmd, byte[] data, int ms, byte fill = 0, bool drain = true)
    {
        var p = Spark1.Pkt(cmd, data, fill, writable, ramPatch);
        if (p is null) { Log($"白名单外的包不发:{cmd:X2}"); return null; }
        if (drain) Drain();
        Put(p);
        var deadline = DateTime.UtcNow.AddMilliseconds(ms);
        while (true)
        {
            // The remaining time is recomputed after every unrelated packet, so stray replies
            // cannot extend the wait past the deadline. Ceiling turns a 0.4 ms remainder into a 1
            // ms wait instead of 0.
            var rem = (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds);
            if (rem <= 0) return null;
            stream.ReadTimeout = rem;
            int n;
            try { n = stream.Read(rx); }
            catch (TimeoutException) { return null; }          // 没回包=null,不把超时冒成异常
            // A reply is accepted at offset 0 only if byte 0 is 0x5C; otherwise byte 0 is taken as
            // a report number and the reply starts at offset 1. The command byte may come back as
            // cmd or as cmd | 0x80.
            int o = n > 0 && rx[0] == 0x5C ? 0 : 1;            // 第一字节不是 5C 就当作报告号跳过
            if (n >= o + 4 && rx[o] == 0x5C && (rx[o + 2] == (byte)(cmd | 0x80) || rx[o + 2] == cmd))
                return rx.Take(n).Skip(o).ToArray();
        }
    }
    /// <summary>确定性拒绝:retry 秒内不重试,同一个原因不重复写日志。</summary>
    void Refuse(string why, string? ui = null, double retry = 10)
    {
        if (why != refusedWhy) Log($"{why};{retry:0} 秒后再试");
        refusedWhy = why;
        refusedAt = DateTime.UtcNow;
        retryAfter = retry;
        Issue = ui ?? why;
    }

    /// <summary>打开接口并握手(读矩阵、备份键色、必要时切自定义模式)。</summary>
    bool EnsureOpen()
    {
        if (stream is not null) return true;
        // At most one open attempt per second. After a refusal, nothing is tried for retryAfter
        // seconds.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || (DateTime.UtcNow - refusedAt).TotalSeconds < retryAfter) return false;
        lastTry = DateTime.UtcNow;
        string? why = null;
        try
        {
            var d = nd63 ? Spark1.Nd63Find() : Spark1.Find();
            if (d is null) why = nd63 ? "未检测到 ND63 Cyan 1CA2:0406 有线灯光接口" : Spark1.MissingInterface();
            else if ((stream = d.Open()) is not null) stream.WriteTimeout = 200;
            else why = "极光65灯光接口未能打开，请关闭原厂驱动后重新插线";
        }
        catch (Exception ex) { stream = null; why = Spark1.OpenFailure(ex); }
        if (stream is null)
        {
            Issue = why;
            // The same open failure is logged only once in a row.
            if (!loggedFail || why != openFailure) { loggedFail = true; openFailure = why!; Log(why!); }
            return false;
        }
        loggedFail = false;
        openFailure = "";
        (string why, string ui, double retry)? fatal;
        try { fatal = Handshake(); }
        catch (Exception ex) { fatal = ("握手时出错:" + ex.Message, null!, ex is TimeoutException ? 3 : 10); }
        // A failed handshake closes the interface and starts the refusal wait.
        if (fatal is { } f) { Drop(); Refuse(f.why, f.ui, f.retry); return false; }
        // Clearing the reason lets the same refusal be logged again after a successful open.
        refusedWhy = "";           // 打开成功,旧的拒绝原因作废
        Issue = null;
        frames = pkts = timeouts = maxPk = 0; ackSum = 0; statAt = DateTime.UtcNow; firstAck = true; stale = true;
        return true;
    }

    (string why, string ui, double retry)? Handshake()
    {
        ramPatch = false;
        writable = [];
        backup = []; cur = []; uncertain.Clear(); order = []; rot = 0;
        // 1) 01 同步:握手起点
        var s = Ask(0x01, [1, 2, 3, 4, 0xFF, 0xFF], 1000);
        if (s is null || s.Length < 58) return ("01 同步没回包(官方驱动网页开着?),不发颜色", "键盘没回应：先关掉星闪官方驱动网页，再拔插一次键盘", 10);
        var si = s.Skip(4).ToArray();
        if (si[7] == 0xFF) return ("同步回包说键盘在 Boot(升级)模式,什么都不再发", "键盘在升级模式，拔插一次再试", 30);

        var ver = Ask(0x00, [1, 0xFF, 0xFF], 1000);
        // For example, ver[7] = 0x01 and ver[6] = 0x23 give "1.2.3".
        var proto = ver is not null && ver.Length > 7 ? $"{ver[7] & 0xf}.{ver[6] >> 4 & 0xf}.{ver[6] & 0xf}" : "?";
        var dev = Ask(0x00, [0x26, 0xFF, 0xFF], 1000);
        var gotName = dev is not null && dev.Length >= 38 ? Txt(dev, 6, 38) : "?";
        Log($"握手:App {Txt(si, 26, 37)} / build {Txt(si, 43, 54)},协议 {proto},名字 {gotName},同步 {Hex(s, 24)}");

        ramPatch = Spark1.RamPatchSupported(si, proto, gotName, nd63);
        if (nd63 && !ramPatch)
            return ("需要刷 Peldera 实验固件：IROK ND63 Cyan 仅支持 App V1.1.4L；当前身份或版本不匹配，不发送颜色", null, 30);
        if (ramPatch) Log("已协商 RAM 扩展 实验通道:Peldera 用 2A/rw=2;原厂 rw=1 保存保留");

        // 2) 18 读当前灯光:开关/亮度/模式/速度一次读齐。mode=21 是自定义色。
        //    ND63 切模式只发一次 18 写:原文存起来,停止时发 18 写写回。
        var p = Ask(0x18, Spark1.PrgbRead, 1000);
        if (p is null || p.Length < 45) return ("18 读主灯没回包,不发颜色", null, 10);
        var pd = p.Skip(4).ToArray();
        int mode = pd[39];
        Log($"主灯:开关 {pd[37] & 0x01}、亮度 {pd[38]}、mode {mode}、速度 {pd[40]}");
        // ND63 自动切到 21;没成功就不推
        if (mode != 21 && nd63 && !userLeftCustom)
        {
            // p[1] is taken as the data length. Only that many bytes are kept as the base for
            // later 18 writes.
            var orig = pd.Take(p[1]).ToArray();
            // The original is recorded before the switch is written, so RestoreMode can still undo
            // a switch that half succeeded.
            lock (Spark1.ModeLk) { Spark1.ModeRef = orig; Spark1.ModeOrig = (byte)mode; Spark1.Switched = true; }
            var sw = Ask(0x18, Spark1.ModeWrite(orig, 21), 1000);
            Thread.Sleep(200);                 // 等键盘切好再读回
            var re = Ask(0x18, Spark1.PrgbRead, 1000);
            // re[43] is pd[39] before the 4-byte header is skipped, which is the mode byte.
            var after = re is not null && re.Length >= 45 ? re[43] : -1;
            Log($"切到自定义:18 写模式 {mode} → 21(会存进键盘,只写这一次,停止时写回),回包 {(sw is null ? "没有" : "有")},读回模式 {(after < 0 ? "没读到" : after.ToString())}");
            if (after != 21) { RestoreMode("切模式没成功"); return ("切到自定义没成功,不推", Spark1.ModeNote(mode), 30); }
            pd = re!.Skip(4).ToArray(); mode = 21;
        }
        if (mode != 21)
        {
            Log("18 原始回包(数据 [32..47]):" + string.Join(" ", pd.Skip(32).Take(16).Select(b => b.ToString("x2"))));
            return ($"当前灯效 mode {mode} 不是 21(自定义),不推。" + "请先在 IPI / 星闪官方驱动的『主面板灯光模式』选择『自定义』，关闭驱动网页后再回 Peldera 播放或校准" + "(Peldera 不发 18 写:切模式会存进键盘)", Spark1.ModeNote(mode), 10);
        }

        // 3) 2B 读键值矩阵:6 行 × 21,每包读两行。
        var mat = new byte[6][];
        for (int i = 0; i < 6; i++) mat[i] = new byte[21];
        foreach (var (start, count) in new (byte, byte)[] { (0, 1), (2, 3), (4, 5) })
        {
            var m = Ask(0x2B, [0, start, count], 1000);
            if (m is null || m.Length < 49) continue;
            var mm = m.Skip(4).ToArray();
            // Each 2B reply carries two rows: a row index at 1 with 21 bytes from 2, and one at 23
            // with 21 bytes from 24. Indices of 6 or more are ignored. A missing reply leaves its
            // rows all zero.
            if (mm[1] < 6) Array.Copy(mm, 2, mat[mm[1]], 0, 21);
            if (mm[23] < 6) Array.Copy(mm, 24, mat[mm[23]], 0, 21);
        }
        // Zero is an empty matrix cell, not a key.
        var matSet = new HashSet<byte>(mat.SelectMany(r => r).Where(x => x != 0));
        Log($"键值矩阵 {matSet.Count} 键:" + string.Join(" | ", mat.Select(r => string.Join(" ", r.Select(x => x.ToString("x2"))))));
        if (nd63 && matSet.Count == 0) return ("ND63 键值矩阵读取失败，不发送颜色", null, 10);
        if (matSet.Count == 0)
        {
            writable = [.. MapValues];
            Log($"2B 矩阵没读到,按键位表的 {writable.Count} 键");
        }
        else
        {
            writable = new HashSet<byte>(MapValues.Where(matSet.Contains));
            var missing = MapValues.Where(x => !matSet.Contains(x)).OrderBy(x => x).ToArray();
            var extra = matSet.Where(x => !MapValues.Contains(x)).OrderBy(x => x).ToArray();
            if (missing.Length > 0 || extra.Length > 0)
                Log($"矩阵和键位表不一致:键位表有、矩阵没有 {string.Join(" ", missing.Select(x => x.ToString("x2")))};矩阵有、键位表没有 {string.Join(" ", extra.Select(x => x.ToString("x2")))}(只写两边都有的)");
        }
        if (writable.Count == 0) return ("没有能写的键,不发颜色", null, 30);

        // 4) 2A 读键色备份,14 键一组。
        var keys = writable.OrderBy(Spark1.Slot).ToArray();
        // For example, 61 keys take 5 requests: 14, 14, 14, 14 and 5.
        for (int i = 0; i < keys.Length; i += 14)
        {
            var part = keys.Skip(i).Take(14).ToArray();
            var r = Ask(0x2A, Spark1.ReadReq(part, nd63 ? (byte)0 : (byte)0xFF), 1000, 0xFF);    // ND63 用 0,其他 0xFF
            // 61 bytes is 4 header bytes plus 1 plus 14 entries of 4, so rd[56], the last blue
            // byte read below, is in range.
            if (r is null || r.Length < 61) { Log($"2A 读 {part.Length} 键:" + (r is null ? "1 秒没回包" : $"回包只有 {r.Length} 字节:" + string.Join(" ", r.Take(12).Select(b => b.ToString("x2"))))); continue; }
            var rd = r.Skip(4).ToArray();
            for (int j = 0; j < 14; j++)
            {
                // Each entry is 4 bytes: key at 1 + j*4, then R, G, B. Keys the reply names but
                // the request did not ask for are ignored.
                int k = rd[1 + j * 4];
                if (!part.Contains((byte)k)) continue;
                backup[(byte)k] = [rd[2 + j * 4], rd[3 + j * 4], rd[4 + j * 4]];
            }
        }
        if (backup.Count == 0) return ("2A 读键色没回包,备份不了原来的颜色,不发", null, 10);
        Dictionary<byte, byte[]>? prev;
        // Pristine is static and keyed by tag, so it outlives Drop and reopen. It is removed only
        // after a full write-back.
        lock (PristineLk)
        {
            if (Pristine.TryGetValue(tag, out var keep))
            {
                // 上次推流后没完整写回过,键盘上躺着的是 Peldera 的颜色 → 读回来的 backup 里混着它。
                // 改用上次保存的备份,这次读到的颜色留作镜像。
                int same = 0;
                prev = backup.ToDictionary(x => x.Key, x => (byte[])x.Value.Clone());
                foreach (var (k, v) in keep) if (backup.ContainsKey(k)) { backup[k] = (byte[])v.Clone(); same++; }
                Log($"上次推流后没完整写回过:沿用第一次读到的备份 {same} 键(这次读到的是 Peldera 推过的颜色,不当备份)");
            }
            else
            {
                prev = null;
                Pristine[tag] = backup.ToDictionary(x => x.Key, x => (byte[])x.Value.Clone());
            }
        }
        var nob = keys.Where(x => !backup.ContainsKey(x)).ToArray();
        Log($"已备份 {backup.Count} / {keys.Length} 键的自定义颜色(Esc = {(backup.TryGetValue(0x29, out var e) ? string.Join(",", e) : "-")})" + (nob.Length == 0 ? "" : ";没读到、不推:" + string.Join(" ", nob.Select(x => x.ToString("x2")))));
        // The mirror starts from what is actually on the keyboard. When the pristine backup was
        // reused, Restore then sees the pushed colours as different and writes them back.
        cur = (prev ?? backup).ToDictionary(x => x.Key, x => (byte[])x.Value.Clone());    // 上次没写回时镜像也从它继承
        // Only keys with a backup are pushed, sorted by light slot.
        this.order = keys.Where(backup.ContainsKey).Select(x => (x, Spark1.Slot(x))).ToArray();
        Log($"开始推流(测试版:2A {(ramPatch ? "rw=2 写,RAM 扩展 通道不落盘" : "rw=1 单键写只进内存")},每帧只发变了的键,一包最多 14 键等 AA 回包,80ms 没回就丢这一帧剩下的)");
        return null;
    }

    void Drop()
    {
        try { stream?.Dispose(); }
        catch { }
        stream = null; backup = []; cur = []; uncertain.Clear(); order = []; writable = []; ramPatch = false;
    }

    /// <summary>停止时写回备份颜色。星闪只写和备份不同的键,ND63 全写。</summary>
    void Restore(string why)
    {
        if (stream is null) return;
        int ok = 0, fail = 0; bool wrote = false;
        try
        {
            // ND63 writes every backed-up key. The other model writes only keys whose mirror
            // differs from the backup, or that have no mirror.
            var todo = order.Where(o => backup.ContainsKey(o.key) && (nd63 || !cur.TryGetValue(o.key, out var c) || !c.AsSpan().SequenceEqual(backup[o.key]))).Select(o => (o.key, backup[o.key])).ToList();   // ND63 全写;星闪只写变了的
            for (int i = 0; i < todo.Count; i += 14)
            {
                var chunk = todo.Skip(i).Take(14).ToList();
                bool done = false;
                // Two tries of 150 ms per 14-key chunk keep shutdown short.
                for (int a = 0; a < 2 && !done; a++)      // 每包最多试两次
                {
                    try { done = Ask(0x2A, Spark1.WrMulti(chunk, ramPatch), 150, 0xFF) is not null; }
                    catch (TimeoutException) { }
                }
                if (done) { foreach (var (k, v) in chunk) cur[k] = v; ok += chunk.Count; }
                else fail += chunk.Count;
            }
        }
        catch { wrote = true; } // 发送本身异常:接口被拔了,或白名单拦下
        // Pristine is kept after any failed chunk or send error, so the next handshake does not
        // take pushed colours as the backup.
        if (fail == 0 && !wrote) lock (PristineLk) Pristine.Remove(tag);
        Log($"{why}:写回备份颜色 {ok} 键" + (fail > 0 ? $",{fail} 键没等到回包" : "") + (wrote ? ",发送失败(键盘拔了?拔插后会自己回原来的灯效)" : ""));
    }

    /// <summary>
    /// 发一帧:只发和键盘当前颜色(cur)不同的键,以及上次没等到回包、不知道写没写进去的键(uncertain),
    /// 变化最大的先发,一包最多 14 键等 AA 回包;时间预算用完就留到下一帧,下一帧从没轮到的那批开始(rot)。
    /// 帧间至少隔 MinGapMs。
    /// </summary>
    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            if (lastSendAt.IsRunning && lastSendAt.Elapsed.TotalMilliseconds < MinGapMs) Thread.Sleep((int)Math.Ceiling(MinGapMs - lastSendAt.Elapsed.TotalMilliseconds));
            lastSendAt.Restart();
            int sentPk = 0;
            try
            {
                Diag(rgb);
                var pend = new List<(int Diff, byte Key, byte[] Color)>();
                foreach (var (key, slot) in order)
                {
                    // A frame too short for this slot is treated as black.
                    var c = rgb.Length >= slot * 3 + 3 ? new[] { rgb[slot * 3], rgb[slot * 3 + 1], rgb[slot * 3 + 2] } : new byte[3];
                    bool unsure = uncertain.Contains(key);
                    if (!cur.TryGetValue(key, out var was)) { if (unsure) pend.Add((256, key, c)); continue; }
                    if (unsure || Spark1.Changed(was, c))
                        pend.Add((unsure ? 256 : Math.Max(Math.Abs(was[0] - c[0]), Math.Max(Math.Abs(was[1] - c[1]), Math.Abs(was[2] - c[2]))), key, c));
                }
                pend.Sort((x, y) => y.Diff.CompareTo(x.Diff));
                // Batches left over from a budget cut go first next time.
                int batches = (pend.Count + 13) / 14;
                if (batches > 1) { int r = rot % batches * 14; pend = [.. pend.Skip(r), .. pend.Take(r)]; }
                var sw = Stopwatch.StartNew();
                for (var i = 0; i < pend.Count;)
                {
                    // Every frame sends at least one packet; the budget cuts the rest.
                    if (sentPk > 0 && sw.Elapsed.TotalMilliseconds >= FrameBudgetMs) { budgetCut++; rot += i / 14; break; }
                    var batch = pend.Skip(i).Take(14).Select(t => (t.Key, t.Color)).ToList();
                    var at = DateTime.UtcNow;
                    var ack = Ask(0x2A, Spark1.WrMulti(batch, ramPatch), 80, 0xFF, stale);
                    sentPk++;
                    stale = false;
                    // No reply: these keys may or may not be written, so they go again next frame
                    // and the late reply is drained first.
                    if (ack == null) { timeouts++; stale = true; writeStalls++; foreach (var (k, _) in batch) uncertain.Add(k); break; }
                    writeStalls = 0;
                    ackSum += (DateTime.UtcNow - at).TotalMilliseconds;
                    if (firstAck) { firstAck = false; Log("第一包回包 " + Hex(ack, 12)); }
                    foreach (var (k, color) in batch) { cur[k] = [color[0] == 254 ? (byte)253 : color[0], color[1], color[2]]; uncertain.Remove(k); }
                    i += batch.Count;
                }
                if (sentPk > 0) { frames++; pkts += sentPk; maxPk = Math.Max(maxPk, sentPk); }
                var span = (DateTime.UtcNow - statAt).TotalSeconds;
                if (span >= 10)
                {
                    Log($"10 秒:发了 {frames} 帧({frames / span:0.0} 帧/秒),共 {pkts} 包(最多 {maxPk} 包/帧),超时 {timeouts},没发完留到下一帧 {budgetCut} 次,平均回包 {(pkts > timeouts ? ackSum / (pkts - timeouts) : 0.0):0.0} ms");
                    Log($"诊断 10 秒:调用 {dCalls} 次,画面在变 {dMoved} 帧(一帧最多变 {dMovedMax} 键),全黑 {dBlack} 帧,和键盘当前颜色最大差 {dGap},推流 {order.Length} 键,Esc {dEsc}");
                    dCalls = dMoved = dMovedMax = dBlack = dGap = 0;
                    frames = pkts = timeouts = maxPk = 0; ackSum = 0; budgetCut = 0; statAt = DateTime.UtcNow;
                    var prgb = Ask(0x18, Spark1.PrgbRead, 300, 0, true);
                    // The reply keeps its 4-byte header: prgb[43] is the mode byte (pd[39]).
                    if (prgb != null && prgb.Length >= 45 && prgb[43] != 21)
                    {
                        var m = prgb[43];
                        userLeftCustom = true;
                        Log($"灯效被换成 mode {m},不是自定义了:写回备份、停推");
                        Restore("灯效换了");
                        Drop();
                        Refuse($"当前灯效 mode {m} 不是 21(自定义),不推", "请先把灯效切成『自定义』，再回来播放", 10);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log("发送失败,断开重连:" + e.Message);
                Drop();
                return false;
            }
        }
    }

    public void Release()
    {
        lock (io)
        {
            // Restore and RestoreMode both need the open stream, so Drop must come last.
            if (stream is not null) { Restore("停止"); RestoreMode("停止"); Drop(); }       // 写回颜色和模式再关
            userLeftCustom = false;
        }
    }

    /// <summary>写回切模式前的灯光模式;用户已经换过模式就不写。</summary>
    void RestoreMode(string why)
    {
        byte[] orig; byte omode;
        lock (Spark1.ModeLk) { if (!Spark1.Switched || Spark1.ModeRef is null) return; orig = Spark1.ModeRef; omode = Spark1.ModeOrig; }
        try
        {
            // Waits are shortened once quitting has started.
            var take = QuitDeadline.Started ? 300 : 1000;
            var st = Ask(0x18, Spark1.PrgbRead, take);
            // A mode other than 21 means it was changed on the keyboard since the switch, so
            // nothing is written and the flags are cleared.
            if (st is not null && st.Length >= 45 && st[43] != 21)
            {
                Log($"{why}:键盘现在是模式 {st[43]}(用户换过),不写回");
                lock (Spark1.ModeLk) { Spark1.Switched = false; Spark1.ModeRef = null; }
                return;
            }
            // When the length matches the saved copy, the keyboard's current 18 data becomes the
            // base, so only the mode changes back.
            if (st is not null && st.Length >= 45 && st[1] == orig.Length) { orig = st.Skip(4).Take(st[1]).ToArray(); lock (Spark1.ModeLk) Spark1.ModeRef = orig; }
            var sw = Ask(0x18, Spark1.ModeWrite(orig, omode), take);
            Thread.Sleep(QuitDeadline.Started ? 80 : 200);
            var re = Ask(0x18, Spark1.PrgbRead, take);
            bool ok = re is not null && re.Length >= 45 && re[43] == omode;
            Log($"{why}:写回原模式 21 → {omode}(18 写一次),回包 {(sw is null ? "没有" : "有")}" + (ok ? ",读回一致" : ",读回不一致,下次停止再写"));
            // The flag is cleared only when the read-back matches. Otherwise the next stop tries
            // again.
            if (ok) lock (Spark1.ModeLk) { Spark1.Switched = false; Spark1.ModeRef = null; }   // 没读回来才留着标志,下次停止再试
        }
        catch (Exception ex) { Log($"{why}:写回原模式失败 " + ex.Message + "(拔插后键盘存的是自定义,用 Fn 灯效键切回)"); }
    }

    public void Reset()
    {
        lock (io)
        {
            Drop();
        }
    }

    static readonly object PristineLk = new();
    /// <summary>各键盘第一次读到的原色;完整写回后删掉。</summary>
    static readonly Dictionary<string, Dictionary<byte, byte[]>> Pristine = [];
}
