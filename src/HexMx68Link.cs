/*
 * Drives per-key lighting on an MX68 V2 keyboard over a HidSharp stream, as a frame link the host
 * calls once per frame. Send opens the device lazily through EnsureOpen, whose Handshake learns
 * the key matrix, backs up each key's original color and builds the slot-ordered write list. The
 * first frame then switches the board to mode 28 with EnterCustom. Later frames diff the requested
 * colors against cur and send only the changed keys, in 14-key packets, within a time budget.
 * Release, Stopped and Quit go through Finish, which writes the colors and the original mode back;
 * Dirty and OrigPrgb under HexMx68.StateLk keep a pending mode restore alive across disconnects.
 */
namespace DeviceBattery;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using HidSharp;

/// <summary>MX68 V2 冰晶轴键盘直连推送。HID 接管 vendor usage page 0xFFA0（1CAA:0806，产品名要带 MX68）。
///
/// 协议：
///  - 握手：
///    01 ff ff 设备信息（要 BoardID=0x16020811、ConnectMode=0，Boot 模式不发）
///    18 （只读）主灯设置：模式 / 亮度 / 开关 / 睡眠
///    2B 按行读键值矩阵 → 这块板的哪些键存在
///    2A 读原色备份（一包 14 键，每键 键值 + RGB）
///  - 切驱动控制：18 写模式 28（会存进键盘；只写这一次）
///  - 推流：2A op 05 只进内存，每帧只发变了的键，一包最多 14 键
///  - 收场：把记下的原色写回 + 模式 28 → 原来的模式
///
/// 只支持插线（ConnectMode=0）。通道值都经 C254 再写。</summary>
internal sealed class HexMx68Link : IFrameLink {
    static void Log(string s) => HexMx68.Log(s);

    /// <summary>
    /// Renders the first n bytes as two-digit lowercase hex separated by spaces; a null buffer
    /// gives a fixed no-reply text instead.
    /// </summary>
    static string Hex(byte[] b, int n)
        => b == null ? "无回包" : string.Join(" ", b.Take(n).Select(x => x.ToString("x2")));

    // 这套手写 HID I/O 只在这个文件里。流和状态只在 io 锁里碰（Send/Release/Stopped/Reset/退出）。
    HidStream stream;
    /// <summary>
    /// Makes the "device not found" message log only once, until an open succeeds again.
    /// </summary>
    bool loggedFail;
    /// <summary>
    /// Set by Quit so that EnsureOpen never reopens the device during shutdown.
    /// </summary>
    bool quitting;
    /// <summary>
    /// The 44 settings bytes from the last 0x18 read; mode writes are built from it, and the
    /// whitelist checks them against it.
    /// </summary>
    byte[] prgb;
    /// <summary>
    /// Mode byte from the same read (reply byte 43, which is prgb[39]); 28 means driver control is
    /// active, and Send skips EnterCustom then.
    /// </summary>
    byte mode;
    /// <summary>
    /// Statistics for the current 10-second window, cleared after each log.
    /// </summary>
    int frames, pkts, timeouts, maxPk, budgetCut;
    double ackSum;
    /// <summary>
    /// Kept below FrameMs (33) so a frame's packet sends end before the next frame is due.
    /// </summary>
    const double FrameBudgetMs = 28;

    public bool Connected => stream != null;
    public int FrameMs => 33;
    public string OfflineNote => "MX68 V2 没连上：只支持插线，先关掉黑峡谷官方驱动";

    DateTime lastTry = DateTime.MinValue;     // 限速：最少 1 秒试一次「开设备+握手」
    DateTime refusedAt = DateTime.MinValue;   // 握手不通过时记下来
    string refusedWhy = "";                   // 同一原因只记一次日志
    /// <summary>
    /// Starts at 10 but has no effect at first, because refusedAt starts at MinValue and the first
    /// attempt is not delayed.
    /// </summary>
    double retryAfter = 10;                   // 多久后再试（秒）
    /// <summary>
    /// One buffer shared by every read; Ask copies a matched reply out of it, so later reads do not
    /// change data already returned.
    /// </summary>
    readonly byte[] rx = new byte[65];
    /// <summary>
    /// Keys present in the key map, the matrix and HexMx68.Vals that also have a backup; HexMx68
    /// uses this set to whitelist outgoing packets.
    /// </summary>
    HashSet<byte> writable = new HashSet<byte>();
    Dictionary<byte, byte[]> backup = new Dictionary<byte, byte[]>();
    /// <summary>
    /// Last color the keyboard acknowledged for each key; it starts as a copy of backup, so the
    /// first frame diffs against the original colors.
    /// </summary>
    Dictionary<byte, byte[]> cur = new Dictionary<byte, byte[]>();
    (byte, int)[] order = Array.Empty<(byte, int)>();
    readonly object io = new object();
    /// <summary>
    /// True when the next push must drain queued replies first, so that a late ack is not matched
    /// to a new packet.
    /// </summary>
    bool stale = true;
    DateTime statAt = DateTime.UtcNow;
    bool firstAck = true;

    /// <summary>
    /// Quit runs on process exit and its errors are swallowed, so a failed restore cannot disturb
    /// shutdown.
    /// </summary>
    public HexMx68Link() {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Quit(); } catch { } };
    }

    /// <summary>
    /// Last check before any write: a 65-byte report with ID 0, marker 0x5C, length at most 60, and
    /// a payload from byte 5 that HexMx68.Ok accepts; anything else throws, and Send's catch turns
    /// that into a Drop.
    /// </summary>
    void Put(byte[] p, byte[] refPrgb, byte? orig) {
        if (p == null || p.Length != 65 || p[0] != 0x00 || p[1] != 0x5C
            || p[2] > 60 || !HexMx68.Ok(p[3], p.Skip(5).Take(p[2]).ToArray(), writable, refPrgb, orig))
            throw new InvalidOperationException("MX68 拦下白名单外的包 " + (p == null ? "null" : Hex(p.Skip(1).ToArray(), 8)));
        stream.Write(p);
    }

    /// <summary>读掉堆着的应答（否则会匹配到上一次的旧包）。</summary>
    void Drain() {
        // A 1 ms timeout makes each read return almost at once; the loop stops at the first empty
        // read or exception, after at most 64 reads.
        stream.ReadTimeout = 1;
        for (int n = 0; n < 64; n++) {
            try { if (stream.Read(rx) <= 0) break; } catch { break; }
        }
    }

    /// <summary>发一条只写命令，等回包命令 0x80|cmd（或原命令）。白名单先拦，
    /// 超时返回 null（调用方当没回）。ms 是总等待时长：推流给 80，握手/切模式给固定值，
    /// 恢复 2×150。</summary>
    byte[] Ask(byte cmd, byte[] data, int ms, byte fill = 0, bool drain = true, byte[] refPrgb = null, byte? orig = null) {
        // Pkt returns null when the packet is not allowed, so nothing is sent and the caller sees
        // it as no reply.
        byte[] p = HexMx68.Pkt(cmd, data, fill, writable, refPrgb, orig);   // 与 Put 共用同一条检查
        if (p == null) { Log($"白名单外的包不发:{cmd:X2}"); return null; }
        if (drain) Drain();
        Put(p, refPrgb, orig);
        // 读超时逐次算剩余，应答一到就返回。
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(ms);
        while (true) {
            // Recomputed on every pass; rounding up gives a final sub-millisecond remainder a 1 ms
            // read instead of ending early.
            int left = (int)Math.Ceiling((deadline - DateTime.UtcNow).TotalMilliseconds);
            if (left <= 0) return null;
            stream.ReadTimeout = left;
            int n; try { n = stream.Read(rx); } catch (TimeoutException) { return null; }
            // For example, a 65-byte read with rx[0] = 0 gives off = 1; the returned copy always
            // starts at 0x5C, with the command at index 2.
            int off = n > 0 && rx[0] == 0x5C ? 0 : 1;   // 报告 ID 可能在也可能不在
            // Replies for other commands are ignored and reading goes on until the deadline.
            if (n >= off + 4 && rx[off] == 0x5C && (rx[off + 2] == (cmd | 0x80) || rx[off + 2] == cmd))
                return rx.Skip(off).Take(n - off).ToArray();
        }
    }

    // 握手或切模式不通过时记下原因、给告警页的文案和多久再试。
    void Refuse(string why, string ui = null, double retry = 10) {
        // Logs only when the reason changes, so a refusal repeated on every retry does not flood
        // the log.
        if (why != refusedWhy) Log($"{why};{retry:0} 秒后再试");
        refusedWhy = why;
        refusedAt = DateTime.UtcNow;
        retryAfter = retry;
        HexMx68.Issue = ui;
    }

    HidStream OpenDev() { try { var s = HexMx68.Find()?.Open(); if (s != null) s.WriteTimeout = 200; return s; } catch { return null; } }

    /// <summary>开设备 + 握手；失败不抛。true=可以推流。</summary>
    bool EnsureOpen() {
        // Returns false while quitting, within 1 second of the last attempt, or within retryAfter
        // seconds of the last refusal.
        if (stream != null) return true;
        if (quitting || (DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        if ((DateTime.UtcNow - refusedAt).TotalSeconds < retryAfter) return false;
        lastTry = DateTime.UtcNow;
        stream = OpenDev();
        if (stream == null) {
            if (!loggedFail) { loggedFail = true; Log("找不到 / 打不开灯光接口(1CAA:0806 0xFFA0 / 1,产品名要带 MX68;只支持插线,先关掉黑峡谷官方驱动)"); }
            return false;
        }
        loggedFail = false;
        (string why, string ui, double sec)? bad;
        try { bad = Handshake(); } catch (Exception e) { bad = ("握手时出错:" + e.Message, null, 10); }
        // A failed handshake closes the stream and clears session state before Refuse schedules
        // the next attempt.
        if (bad is { } b) { Drop(); Refuse(b.why, b.ui, b.sec); return false; }
        refusedWhy = ""; HexMx68.Issue = null;
        frames = pkts = timeouts = maxPk = budgetCut = 0; ackSum = 0; statAt = DateTime.UtcNow; firstAck = true;
        // Forces the first push of the new session to drain anything left from the handshake.
        stale = true;
        return true;
    }

    /// <summary>回包里的主灯设置（命令 0x18）。</summary>
    (byte[] prgb, byte mode)? ReadPrgb(int ms) {
        byte[] r = Ask(0x18, HexMx68.PrgbRead, ms);
        // Accepted only when the length byte is 44 and at least 48 bytes arrived; settings are
        // reply bytes 4..47.
        return r != null && r.Length >= 48 && r[1] == 44
            ? (prgb: r.Skip(4).Take(44).ToArray(), mode: r[43])
            : null;
    }

    /// <summary>握手 + 建好状态：矩阵、备份、写集合。成功返回 null，
    /// 失败返回（给日志的原因、给告警页的文案、等多久再试）。</summary>
    (string why, string ui, double sec)? Handshake() {
        // Cleared first, so a handshake that fails partway keeps nothing from a previous session.
        writable = new HashSet<byte>(); backup = new Dictionary<byte, byte[]>();
        cur = new Dictionary<byte, byte[]>(); order = Array.Empty<(byte, int)>(); prgb = null;

        byte[] info = Ask(0x01, new byte[] { 0xff, 0xff }, 1000);
        if (info == null || info.Length < 47)
            return ("01 设备信息没回包(黑峡谷驱动开着?),不发颜色", "键盘没回应：先关掉黑峡谷官方驱动（网页和客户端），再拔插一次键盘", 10);
        // Little-endian from reply bytes 5..8.
        uint board = (uint)(info[5] | info[6] << 8 | info[7] << 16 | info[8] << 24);
        string fw = System.Text.Encoding.UTF8.GetString(info.Skip(30).Take(13).Where(x => x != 0).ToArray()).Trim();
        Log($"设备信息:BoardID 0x{board:X8},版本 {fw},RunMode {info[11]},ConnectMode {info[46]},回包 {Hex(info, 48)}");
        // Checked in order: boot mode, board ID, then connect mode; each refusal sets its own
        // retry delay.
        if (info[11] == 0xff) return ("键盘在 Boot(升级)模式,什么都不再发", "键盘在升级模式，拔插一次再试", 30);
        if (board != 0x16020811) return ($"BoardID 0x{board:X8} 不是 MX68 V2 冰晶轴(0x16020811),这一版只支持它,只读不推", "这把键盘不是 MX68 V2 冰晶轴，这一版先不支持", 60);
        if (info[46] != 0) return ($"ConnectMode {info[46]} 不是 USB 有线,不推", "只支持插线：请用 USB 线连接", 30);

        var pr = ReadPrgb(1000) ?? (prgb: null, mode: 0xff);
        if (pr.prgb == null) return ("18 读主灯没回包,不发颜色", null, 10);
        prgb = pr.prgb; mode = pr.mode;
        Log($"主灯:模式 {mode}、亮度 {prgb[38]}、开关 {prgb[37]}、睡眠 {prgb[41]};设置 {Hex(prgb, 44)}");

        // 2B 按行读键值矩阵：一包两行，6 行 × 21。
        var rows = new byte[6][] { new byte[21], new byte[21], new byte[21], new byte[21], new byte[21], new byte[21] };
        foreach (var (lo, hi) in new[] { ((byte)0, (byte)1), ((byte)2, (byte)3), ((byte)4, (byte)5) }) {
            byte[] r = Ask(0x2B, new byte[] { 0x00, lo, hi }, 1000);
            // A missing or short reply is skipped, and its two rows stay all zeros.
            if (r == null || r.Length < 49) continue;
            var d = r.Skip(4).ToArray();
            // Each reply holds two blocks, a row index followed by 21 key values at d[1] and
            // d[23]; an index of 6 or more is ignored.
            if (d[1] < 6) Array.Copy(d, 2, rows[d[1]], 0, 21);
            if (d[23] < 6) Array.Copy(d, 24, rows[d[23]], 0, 21);
        }
        // Zero marks an empty cell, so only nonzero key values count as present.
        var matrix = new HashSet<byte>(rows.SelectMany(r => r).Where(x => x != 0));
        Log($"键值矩阵 {matrix.Count} 键:" + string.Join(" | ", rows.Select(r => string.Join(" ", r.Select(x => x.ToString("x2"))))));
        if (matrix.Count == 0) return ("2B 键值矩阵没读到,不推", null, 10);

        writable = new HashSet<byte>(HexMx68.MapValues.Where(x => matrix.Contains(x) && HexMx68.Vals.Contains(x)));
        var extra = HexMx68.MapValues.Where(x => !matrix.Contains(x)).OrderBy(x => x).ToArray();
        var missing = matrix.Where(x => !HexMx68.MapValues.Contains(x)).OrderBy(x => x).ToArray();
        if (extra.Length + missing.Length > 0)
            Log($"矩阵和键位表不一致:键位表有、矩阵没有 {string.Join(" ", extra.Select(x => x.ToString("x2")))};矩阵有、键位表没有 {string.Join(" ", missing.Select(x => x.ToString("x2")))}(只写两边都有的)");
        if (!writable.Contains(0x29)) return ("键值矩阵里没有 Esc(0x29),不推", null, 30);

        // 2A 读原色备份：一包 14 键，回包每键 4 字节（键值 + RGB）。
        var keys = writable.OrderBy(x => Spark1.Slot(x)).ToArray();
        for (int i = 0; i < keys.Length; i += 14) {
            var grp = keys.Skip(i).Take(14).ToArray();
            byte[] r = Ask(0x2A, Spark1.ReadReq(grp), 1000, 0xff);
            if (r == null || r.Length < 61) continue;
            var d = r.Skip(4).ToArray();
            // Each reply has 14 four-byte records (key, R, G, B); only keys that were asked for
            // are kept, so padding records are ignored.
            for (int j = 0; j < 14; j++) {
                byte k = d[1 + j * 4];
                if (grp.Contains(k)) backup[k] = new[] { d[2 + j * 4], d[3 + j * 4], d[4 + j * 4] };
            }
        }
        // Keys whose color was never read are dropped, so Restore always has an original for every
        // key it writes.
        writable = new HashSet<byte>(writable.Where(backup.ContainsKey));
        if (!backup.ContainsKey(0x29) || writable.Count < 40)
            return ($"原色备份没读到(Esc / 可写键 {writable.Count} 颗),不推", null, 10);
        Log($"已备份 {backup.Count} / {keys.Length} 键的颜色(Esc = {string.Join(",", backup[0x29])})");
        // Copies each array, so updates to cur never change backup.
        cur = backup.ToDictionary(x => x.Key, x => (byte[])x.Value.Clone());
        order = keys.Where(writable.Contains).Select(x => (x, Spark1.Slot(x))).ToArray();
        return null;
    }

    /// <summary>切到驱动控制模式（28）；停止/退出时由 Restore 写回原模式。</summary>
    bool EnterCustom() {
        // When the board already reads 28, OrigPrgb and Dirty are left as they are.
        if (mode == 28) return true;
        byte orig = mode;
        lock (HexMx68.StateLk) {
            if (HexMx68.Dirty && HexMx68.OrigPrgb is { } hd && hd[39] != mode)
                Log($"上次切过还没写回,但键盘现在是模式 {mode}(用户换过),按现在的当原模式");
            // Saved and marked Dirty before the mode write, so an exit after the write still knows
            // which mode to restore.
            HexMx68.OrigPrgb = (byte[])prgb.Clone();
            HexMx68.Dirty = true;
        }
        byte[] sent = Ask(0x18, HexMx68.ModeWrite(prgb, 28), 1000, refPrgb: prgb, orig: orig);
        // Gives the board time to apply the mode before the readback.
        Thread.Sleep(200);
        var rd = ReadPrgb(1000);
        Log($"切到驱动控制:18 写模式 {orig} → 28(会存进键盘,只写这一次),回包 {Hex(sent, 12)},读回模式 {rd?.mode.ToString() ?? "没读到"}");
        // Without a readback of 28, retries wait 30 s, Restore puts back colors and mode, and the
        // session is dropped.
        if (rd is not { } r2 || r2.mode != 28) {
            Refuse("切模式后读回不是 28,不推", "键盘没切到驱动控制模式，先关掉黑峡谷官方驱动再试", 30);
            Restore("切模式没成功");
            Drop();
            return false;
        }
        prgb = r2.prgb; mode = r2.mode;
        Log("开始推流(2A op 05 只进内存,每帧只发变了的键,一包最多 14 键等 AA 回包,80ms 没回就丢这一帧剩下的)");
        return true;
    }

    /// <summary>
    /// Leaves Dirty and OrigPrgb alone, so a pending mode restore survives a disconnect or reset.
    /// </summary>
    void Drop() {
        try { stream?.Dispose(); } catch { }
        stream = null;
        backup = new Dictionary<byte, byte[]>();
        cur = new Dictionary<byte, byte[]>();
        order = Array.Empty<(byte, int)>();
        writable = new HashSet<byte>();
        prgb = null;
    }

    /// <summary>
    /// Returns true once a frame has been handled, even when some keys were left for later; false
    /// when not connected or the session ended.
    /// </summary>
    public bool Send(byte[] rgb) {
        lock (io) {
            if (!EnsureOpen()) return false;
            try {
                if (mode != 28 && !EnterCustom()) return false;
                int sentPk = 0;
                var changed = new List<(int diff, byte key, byte[] c)>();
                foreach (var (key, slot) in order) {
                    // Slot s reads rgb[3s..3s+2] through C254; a frame too short for the slot
                    // gives black.
                    byte[] want = rgb.Length >= slot * 3 + 3
                        ? new[] { HexMx68.C254(rgb[slot * 3]), HexMx68.C254(rgb[slot * 3 + 1]), HexMx68.C254(rgb[slot * 3 + 2]) }
                        : new byte[3];
                    if (cur.TryGetValue(key, out var had) && Spark1.Changed(had, want))
                        changed.Add((Math.Max(Math.Abs(had[0] - want[0]), Math.Max(Math.Abs(had[1] - want[1]), Math.Abs(had[2] - want[2]))), key, want));
                }
                // 变化大的键先发，预算用完剩下的留到下一帧。
                changed.Sort((x, y) => y.diff.CompareTo(x.diff));
                var sw = Stopwatch.StartNew();
                int n = 0;
                while (n < changed.Count) {
                    // The budget applies only after the first packet, so each frame with changes
                    // sends at least one packet.
                    if (sentPk > 0 && sw.Elapsed.TotalMilliseconds >= FrameBudgetMs) { budgetCut++; break; }
                    var grp = changed.Skip(n).Take(14).Select(t => (t.key, t.c)).ToList();
                    DateTime t0 = DateTime.UtcNow;
                    byte[] ack = Ask(0x2A, HexMx68.Wr05(grp), 80, 0xff, stale);
                    sentPk++;
                    stale = false;
                    // On a timeout the rest of the frame is dropped and stale is set; cur is not
                    // updated, so those keys are sent again next frame.
                    if (ack == null) { timeouts++; stale = true; break; }
                    ackSum += (DateTime.UtcNow - t0).TotalMilliseconds;
                    if (firstAck) { firstAck = false; Log("第一包回包 " + Hex(ack, 12)); }
                    // cur changes only after an ack, keeping it equal to what the keyboard
                    // confirmed.
                    foreach (var (k, v) in grp) cur[k] = v;
                    n += grp.Count;
                }
                if (sentPk > 0) { frames++; pkts += sentPk; maxPk = Math.Max(maxPk, sentPk); }
                double sec = (DateTime.UtcNow - statAt).TotalSeconds;
                // Once every 10 seconds it logs statistics and rereads the mode; a missing
                // readback is not treated as a change.
                if (sec >= 10) {
                    Log($"10 秒:发了 {frames} 帧({frames / sec:0.0} 帧/秒),共 {pkts} 包(最多 {maxPk} 包/帧),超时 {timeouts},没发完留到下一帧 {budgetCut} 次,平均回包 {(pkts > timeouts ? ackSum / (pkts - timeouts) : 0):0.0} ms");
                    frames = pkts = timeouts = maxPk = budgetCut = 0;
                    ackSum = 0;
                    statAt = DateTime.UtcNow;
                    // A mode other than 28 means the lighting was changed on the keyboard, so the
                    // pending restore is cancelled and pushing stops.
                    if (ReadPrgb(300) is { } now && now.mode != 28) {
                        Log($"灯效被换成模式 {now.mode}(用户在键盘上换的),不再写回原模式,停推");
                        lock (HexMx68.StateLk) {
                            HexMx68.Dirty = false;
                            HexMx68.OrigPrgb = null;
                        }
                        Drop();
                        Refuse($"当前灯效模式 {now.mode} 不是 28,先不推(重新播放会再切一次)", null, 10);
                        return false;
                    }
                }
                return true;
            } catch (Exception e) {
                Log("发送失败,断开重连:" + e.Message);
                Drop();
                return false;
            }
        }
    }

    /// <summary>逐键把备份的原色写回（只写和当前不同的），再写回原模式。</summary>
    void Restore(string why) {
        if (stream == null) return;
        int ok = 0, lost = 0;
        try {
            // Compares cur with the C254 form of each backup color, so keys already showing it are
            // not rewritten.
            var back = order
                .Where(o => backup.ContainsKey(o.Item1)
                    && (!cur.TryGetValue(o.Item1, out var h) || !h.AsSpan().SequenceEqual(backup[o.Item1].Select(x => HexMx68.C254(x)).ToArray())))
                .Select(o => (o.Item1, backup[o.Item1].Select(x => HexMx68.C254(x)).ToArray()))
                .ToList();
            for (int i = 0; i < back.Count; i += 14) {
                var grp = back.Skip(i).Take(14).ToList();
                bool acked = false;
                // Each group gets two attempts of 150 ms; an unacked group is counted as lost and
                // its cur entries stay unchanged.
                for (int tries = 0; tries < 2 && !acked; tries++)
                    acked = Ask(0x2A, HexMx68.Wr05(grp), 150, 0xff) != null;
                if (acked) {
                    foreach (var (k, v) in grp) cur[k] = v;
                    ok += grp.Count;
                } else {
                    lost += grp.Count;
                }
            }
            if (ok + lost > 0)
                Log($"{why}:写回备份颜色 {ok} 键" + (lost > 0 ? $",{lost} 键没等到回包" : ""));
        } catch (Exception e) {
            Log(why + ":发送失败(键盘拔了?)" + e.Message + ",模式还没写回,下次停止再写");
            // Returning here skips the mode write and leaves Dirty set for the next stop.
            return;
        }
        RestoreMode(why);
    }

    /// <summary>模式 28 → 切之前记下的原模式（18 写一次），读回一致才清掉记号。</summary>
    void RestoreMode(string why) {
        bool dirty;
        byte[] orig;
        // Copied under the lock, and the device I/O below runs outside it.
        lock (HexMx68.StateLk) {
            dirty = HexMx68.Dirty;
            orig = HexMx68.OrigPrgb;
        }
        if (!dirty) return;
        // Without a usable backup the flag is cleared, so no restore is tried again.
        if (orig == null || orig.Length != HexMx68.PrgbRead.Length) {
            Log(why + ":没有原来的设置备份,模式不写回(用 Fn 灯效键或黑峡谷驱动切回)");
            lock (HexMx68.StateLk) HexMx68.Dirty = false;
            return;
        }
        byte want = orig[39];
        try {
            var now = ReadPrgb(1000);
            // When no readback arrives, the write still goes ahead with orig as the basis.
            if (now is { } n && n.mode != 28) {
                Log($"{why}:键盘现在是模式 {n.mode}(不是 28,用户换过了),不写回");
                lock (HexMx68.StateLk) {
                    HexMx68.Dirty = false;
                    HexMx68.OrigPrgb = null;
                }
                return;
            }
            byte[] basis = now?.prgb ?? orig;
            byte[] sent = Ask(0x18, HexMx68.ModeWrite(basis, want), 1000, refPrgb: basis, orig: want);
            Thread.Sleep(200);
            var rd = ReadPrgb(1000);
            bool same = rd is { } r && r.mode == want;
            Log($"{why}:写回原模式 28 → {want}(18 写一次),回包 {Hex(sent, 12)},读回模式 {rd?.mode.ToString() ?? "没读到"}" + (same ? ",一致" : ",不一致,下次停止再写"));
            // Only a readback that matches clears the flag; otherwise the next stop tries again.
            if (same) {
                lock (HexMx68.StateLk) {
                    HexMx68.Dirty = false;
                    HexMx68.OrigPrgb = null;
                }
            }
        } catch (Exception e) {
            Log(why + ":发送失败 " + e.Message + ",模式还没写回,下次停止再写");
        }
    }

    /// <summary>
    /// With an open stream it restores colors and mode. Without one, and only when Dirty, it opens
    /// the device just to restore the mode, then closes it.
    /// </summary>
    void Finish(string why) {
        if (stream != null) {
            Restore(why);
            Drop();
            return;
        }
        bool dirty;
        lock (HexMx68.StateLk) dirty = HexMx68.Dirty;
        if (!dirty) return;
        stream = OpenDev();
        if (stream == null) {
            Log(why + ":键盘不在,模式没法写回;插回后下次停止时写回");
            return;
        }
        RestoreMode(why);
        Drop();
    }

    public void Release() {
        lock (io) Finish("停止");
    }

    public void Stopped() {
        lock (io) Finish("停止灯效");
    }

    public void Reset() {
        // Closes the device without restoring colors or mode.
        lock (io) Drop();
    }

    void Quit() {
        lock (io) {
            // Set before Finish, so no later Send can reopen the device.
            quitting = true;
            Finish("退出 Peldera");
        }
    }
}
