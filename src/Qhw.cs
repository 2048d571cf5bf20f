/*
 * Describes three keyboard models and drives their per-key lighting through a vendor HID
 * interface, by cable or through a wireless receiver. Qhw locates the lighting interface by VID,
 * PID, usage and an optional product-name substring, and builds one Board per model and
 * connection. QhwLink.Send compares each RGB frame with what the keyboard is believed to show, and
 * QhwProto turns the changed cells into sequenced 64-byte packets. Send keeps up to four
 * unacknowledged packets in flight, waiting on acks gathered by a background reader thread. Cells
 * whose packets go unacked are reset to unknown so the next frame resends them, and a receiver
 * link stands down while the wired interface is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceBattery;

/// <summary>迈从 V3 键盘（G98 V3 / K87 V3 / G87 V3）的型号描述：有线 PID、按产品名区分接口、灯位映射。</summary>
internal sealed class QhwModel
{
    public string Name, Tag, RxTag, Title, RxTitle;
    /// <summary>
    /// Wired PID only; every model's receiver uses the shared Qhw.RxPid.
    /// </summary>
    public int Pid;
    public string WiredLike, RxLike;          // 同机会挂两个口时按产品名分，别靠枚举顺序
    public (KeySlot[] Keys, int Leds, (int to, int from)[] Extra) Map;
}

internal static class Qhw
{
    /// <summary>
    /// Cells is 6 rows × 18 columns. PerPacket cells fit in one packet, at most Window packets may
    /// be unacked at once, and AckWaitMs bounds each ack wait.
    /// </summary>
    public const int Vid = 0x3837, RxPid = 0x1015, Cells = 108, PerPacket = 5, Window = 4, AckWaitMs = 30;
    public const uint Usage = 0xFF810001;   // 灯光接口：usage page 0xFF81、usage 1
    public const int Pid = 0x2025;
    public const string Tag = "mchose-g98v3", RxTag = "mchose-g98v3rx", ProductLike = "G98 V3";

    public static HidDevice Find(QhwModel m, bool rx)
    {
        int pid = rx ? RxPid : m.Pid;
        // Blocked PIDs, and models not in the table, are refused before any device enumeration.
        if (BootPids.Contains(pid) || !Models.Contains(m)) return null;
        var like = rx ? m.RxLike : m.WiredLike;
        try
        {
            return HidFind.Find(Vid, pid, Usage, null, null,
                d =>
                {
                    // With a null name filter, any interface matching VID, PID and usage is
                    // accepted; two models' wired entries rely on this.
                    if (like is null) return true;
                    // Reading the product name can throw for some devices; those count as
                    // non-matches instead of aborting the search.
                    try { return ((d.GetProductName() ?? "")).Contains(like, StringComparison.OrdinalIgnoreCase); }
                    catch { return false; }
                });
        }
        catch { return null; }
    }

    public static bool WiredPresent(QhwModel m) => Find(m, false) != null;
    // 有线插着就不碰接收器。
    public static bool RxPresent(QhwModel m) => Find(m, true) != null && !WiredPresent(m);
    public static bool WiredPresent() => WiredPresent(G98V3);
    public static bool RxPresent() => RxPresent(G98V3);
    public const string Hint = "支持插线和 2.4G 接收器（线和接收器都插着时只推有线），蓝牙不支持；先关掉迈从 M HUB 网页驱动；灯位不对请用校准";
    public const string K87V3Hint = "支持插线和 2.4G 接收器（线和接收器都插着时只推有线），蓝牙不支持；先关掉迈从 M HUB 网页驱动；环绕灯 / 指示灯 Peldera 控制不了；灯位不对请用校准";
    public const string G87V3Hint = "支持插线和 2.4G 接收器（线和接收器都插着时只推有线），蓝牙不支持；先关掉迈从 M HUB 网页驱动；滚轮旁的指示灯 Peldera 控制不了；灯位不对请用校准";
    // 这几个 PID 一律不碰。
    static readonly int[] BootPids = { 0x2026, 0x2024, 0x202A, 0x1017 };

    // 型号表：别处只引这份表。
    public static readonly QhwModel G98V3 = new() { Name = "G98 V3", Pid = 0x2025, WiredLike = "G98 V3", RxLike = "G98 V3",
        Tag = "mchose-g98v3", RxTag = "mchose-g98v3rx", Title = "迈从 G98 V3 · 测试", RxTitle = "迈从 G98 V3 · 2.4G · 测试",
        Map = UnitMap.Load("mchose_g98v3_map.json") };

    public static readonly QhwModel K87V3 = new() { Name = "K87 V3", Pid = 0x2023, WiredLike = null, RxLike = "K87 V3",
        Tag = "mchose-k87v3", RxTag = "mchose-k87v3rx", Title = "迈从 K87 V3 · 测试", RxTitle = "迈从 K87 V3 · 2.4G · 测试",
        Map = UnitMap.Load("mchose_k87v3_map.json") };

    public static readonly QhwModel G87V3 = new() { Name = "G87 V3", Pid = 0x2029, WiredLike = null, RxLike = "G87 V3",
        Tag = "mchose-g87v3", RxTag = "mchose-g87v3rx", Title = "迈从 G87 V3 · 测试", RxTitle = "迈从 G87 V3 · 2.4G · 测试",
        Map = UnitMap.Load("mchose_g87v3_map.json") };

    /// <summary>
    /// Must follow the three model fields, because static initializers run in textual order; placed
    /// earlier, the array would hold nulls. Tags and the boards below depend on it.
    /// </summary>
    static readonly QhwModel[] Models = { G98V3, K87V3, G87V3 };
    // 全部型号的有线 / 接收器 tag。
    public static readonly HashSet<string> Tags = new(Models.SelectMany(m => new[] { m.Tag, m.RxTag }));

    // 放在型号表之后：静态字段按书写顺序初始化。
    public static readonly (KeySlot[] Keys, int Leds, (int to, int from)[] Extra) Map = G98V3.Map;
    public static readonly Board Board = Make(G98V3, false);
    public static readonly Board RxBoard = Make(G98V3, true);
    public static readonly Board K87Board = Make(K87V3, false);
    public static readonly Board K87RxBoard = Make(K87V3, true);
    public static readonly Board G87Board = Make(G87V3, false);
    public static readonly Board G87RxBoard = Make(G87V3, true);

    /// <summary>
    /// P is "lights." plus the wired tag for both variants, so wired and receiver boards share it.
    /// DeviceTag prints the PID as four uppercase hex digits, e.g. 0x2025 gives
    /// "VID_3837&amp;PID_2025". Each MakeLink call builds a new QhwLink wrapped with the model's
    /// Extra pairs.
    /// </summary>
    static Board Make(QhwModel m, bool rx) => new()
    {
        Id = rx ? m.RxTag : m.Tag, Title = rx ? m.RxTitle : m.Title, P = "lights." + m.Tag + ".",
        DeviceTag = $"VID_3837&PID_{(rx ? RxPid : m.Pid):X4}", Keys = m.Map.Keys, Leds = Cells,
        MakeLink = () => new ExtraLink(new QhwLink(m, rx, rx ? m.RxTag : m.Tag), m.Map.Extra),
        Present = () => rx ? RxPresent(m) : WiredPresent(m)
    };
}

/// <summary>cmd 774 稀疏帧：只发变了的格，1 秒全量一次，0.5 秒没发包就补发全量保活；
/// 窗口 4 包流水线，单独的读线程收回包，一帧等回包收齐（超时 30ms）。接收器在有线也插着时让给有线。</summary>
internal sealed class QhwLink : IFrameLink
{
    readonly QhwModel m;
    readonly bool rx;
    readonly string tag;
    public QhwLink(QhwModel model, bool rx, string tag) { m = model; this.rx = rx; this.tag = tag; }
    bool IsRx => rx;
    int pid => rx ? Qhw.RxPid : m.Pid;

    HidStream stream;
    Thread reader;
    /// <summary>
    /// Sequence byte written at packet offset 7; it advances by the packet count of each frame and
    /// wraps at 256.
    /// </summary>
    byte seq;
    /// <summary>
    /// logged suppresses repeated open-failure messages until the next successful open; loggedOpen
    /// makes the open message appear once per link.
    /// </summary>
    bool logged, loggedOpen;
    /// <summary>
    /// Running total of unacked packets for the life of the link, used only to pace timeout
    /// logging.
    /// </summary>
    int timeouts;
    DateTime lastTry = DateTime.MinValue;

    /// <summary>
    /// True whenever a stream is held, even if no acks are arriving.
    /// </summary>
    public bool Connected => stream != null;

    void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }

    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        // After a reconnect the keyboard's colours are unknown, so every cell is marked -1 and
        // resent in full.
        prev = Fresh();
    }

    /// <summary>
    /// Receiver links probe for the wired interface at most once a second; wiredSeen caches the
    /// result between probes.
    /// </summary>
    DateTime wiredCheckAt = DateTime.MinValue;
    bool wiredSeen;
    /// <summary>
    /// Time of the last packet written; drives the 0.5-second keep-alive.
    /// </summary>
    DateTime lastSent = DateTime.MinValue;

    static int[] Fresh() => Enumerable.Repeat(-1, Qhw.Cells).ToArray();   // -1 = 盒子上不知道是什么色，一动就推
    /// <summary>
    /// io serializes Send and Release; acked has its own lock because the reader thread writes to
    /// it.
    /// </summary>
    readonly object io = new();
    /// <summary>
    /// Sequence bytes acknowledged during the current frame, cleared before the frame's first
    /// write.
    /// </summary>
    readonly HashSet<int> acked = new();
    /// <summary>
    /// Set by the reader after each recognized ack, so the send loop's waits wake early.
    /// </summary>
    readonly AutoResetEvent ackEv = new(false);
    int[] prev = Fresh();

    DateTime lastFull = DateTime.MinValue;
    DateTime statAt = DateTime.UtcNow;
    int statN, statPk, statTo;
    double statMs, statMax;
    const double FullEverySec = 1, KeepAliveSec = 0.5;

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // After a failure, reopen attempts are limited to one per 2 seconds; a throttled call
        // returns false without touching the device.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 2) return false;
        lastTry = DateTime.UtcNow;
        try { stream = Qhw.Find(m, rx)?.Open(); } catch { stream = null; }
        if (stream == null)
        {
            if (!logged) { logged = true; Log($"找不到 / 打不开灯光接口(3837:{pid:X4} 0xFF81 / 1)"); }
            return false;
        }
        // Writes give up after 200 ms; reads block without limit because only the dedicated reader
        // thread performs them.
        stream.WriteTimeout = 200;
        stream.ReadTimeout = Timeout.Infinite;
        // The thread captures this stream in a local, so a reader started before a reconnect only
        // ever reads its own old stream.
        var s = stream;
        reader = new Thread(() =>
        {
            var buf = new byte[65];
            while (true)
            {
                int n;
                // A read timeout retries; any other exception ends the thread.
                try { n = s.Read(buf); }
                catch (TimeoutException) { continue; }
                catch { break; }
                // Reports that are not recognized acks give -1 and are ignored.
                int ack = QhwProto.AckSeq(buf, n);
                if (ack >= 0)
                {
                    lock (acked) acked.Add(ack);
                    ackEv.Set();
                }
            }
        }) { IsBackground = true, Name = tag + ".read" };
        reader.Start();
        logged = false;
        // A freshly opened interface gets a full frame: every cell is unknown and the full-frame
        // timer is reset.
        prev = Fresh();
        lastFull = DateTime.MinValue;
        statN = statPk = statTo = 0;
        statMs = statMax = 0;
        statAt = DateTime.UtcNow;
        if (!loggedOpen)
        {
            loggedOpen = true;
            Log(m.Name + (rx ? " 接收器" : " 有线") + " 已打开 0xFF81 / 1:cmd 774 每包 5 格,窗口 4 包流水线、一帧等回包收齐(超时 30ms);只发变了的格,1 秒全量一次,0.5 秒没发包就补发全量保活");
        }
        return true;
    }

    // 前 sent 包里还没收到回包的个数。
    int Inflight(List<byte[]> packets, int sent)
    {
        // Counts packets 0..sent-1 whose sequence byte is not in acked. A frame has at most 22
        // packets (108 cells / 5), so sequence bytes never repeat within one frame despite
        // wrapping.
        lock (acked)
        {
            int n = 0;
            for (int i = 0; i < sent; i++)
                if (!acked.Contains(packets[i][7])) n++;
            return n;
        }
    }

    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            // Probing enumerates HID devices, so it is rate-limited here.
            if (IsRx && (DateTime.UtcNow - wiredCheckAt).TotalSeconds > 1)
            {
                wiredCheckAt = DateTime.UtcNow;
                wiredSeen = Qhw.WiredPresent(m);
            }
            if (IsRx && wiredSeen)
            {
                if (stream != null) { Drop(); Log("有线也插着,接收器让给有线"); }
                return false;
            }
            if (!EnsureOpen()) return false;

            // A full frame goes out when more than 1 s has passed since the last full frame, or
            // more than 0.5 s since any packet, which acts as a keep-alive.
            bool full = (DateTime.UtcNow - lastFull).TotalSeconds > FullEverySec
                     || (DateTime.UtcNow - lastSent).TotalSeconds > KeepAliveSec;
            var changed = new List<(int slot, byte r, byte g, byte b)>();
            for (int k = 0; k < Qhw.Cells; k++)
            {
                // Cell k reads bytes 3k..3k+2; a short rgb array leaves the missing cells black.
                bool has = k * 3 + 2 < rgb.Length;
                byte r = has ? rgb[k * 3] : (byte)0;
                byte g = has ? rgb[k * 3 + 1] : (byte)0;
                byte b = has ? rgb[k * 3 + 2] : (byte)0;
                // Colours are packed as 0xRRGGBB for comparison; -1 never equals a packed colour,
                // so unknown cells are always sent.
                if (full || prev[k] != (r << 16 | g << 8 | b)) changed.Add((k, r, g, b));
            }
            if (full) lastFull = DateTime.UtcNow;
            // An unchanged frame writes nothing and leaves lastSent alone, so a keep-alive full
            // frame follows after 0.5 s.
            if (changed.Count == 0) return true;

            var packets = QhwProto.Packets(changed, seq);
            // Example: seq 250 with 10 packets gives 4 for the next frame, after wrapping.
            seq = (byte)(seq + packets.Count);
            lastSent = DateTime.UtcNow;
            var t0 = DateTime.UtcNow;
            lock (acked) acked.Clear();
            try
            {
                for (int i = 0; i < packets.Count; i++)
                {
                    // Each packet is checked by QhwProto.Allowed just before its write; a rejected
                    // packet is not written and the call returns false.
                    if (!QhwProto.Allowed(packets[i]))
                    {
                        Log("拦下不在白名单的包 " + string.Join(" ", packets[i].Take(8).Select(x => x.ToString("X2"))));
                        return false;
                    }
                    // Each packet waits at most AckWaitMs (30 ms) while Window or more earlier
                    // packets are unacked, polling in slices of at most 5 ms. On timeout it is
                    // written anyway, so the fifth packet waits for one of the first four.
                    var deadline = DateTime.UtcNow.AddMilliseconds(Qhw.AckWaitMs);
                    while (Inflight(packets, i) >= Qhw.Window)
                    {
                        int left = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0) break;
                        ackEv.WaitOne(Math.Min(left, 5));
                    }
                    stream.Write(packets[i]);
                    statPk++;
                }
                // After the last write, up to another 30 ms is spent waiting for all outstanding
                // acks.
                var end = DateTime.UtcNow.AddMilliseconds(Qhw.AckWaitMs);
                while (Inflight(packets, packets.Count) > 0)
                {
                    int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (left <= 0) break;
                    ackEv.WaitOne(Math.Min(left, 5));
                }
            }
            catch (Exception e)
            {
                Log("发送失败:" + e.Message + ",断开重连");
                // Any write error drops the stream; a later Send reopens it subject to the
                // 2-second throttle.
                Drop();
                return false;
            }

            // 收到回包的格记成已推的颜色，没收到的记回 -1，下一帧重发。
            int lost = 0;
            lock (acked)
            {
                // Packet i carried changed[5i..5i+4], so cells are matched back to their packet by
                // position.
                for (int i = 0; i < packets.Count; i++)
                {
                    bool ok = acked.Contains(packets[i][7]);
                    if (!ok) lost++;
                    for (int j = i * Qhw.PerPacket; j < Math.Min(changed.Count, (i + 1) * Qhw.PerPacket); j++)
                    {
                        var c = changed[j];
                        prev[c.slot] = ok ? c.r << 16 | c.g << 8 | c.b : -1;
                    }
                }
            }
            if (lost > 0)
            {
                int before = timeouts;
                timeouts += lost;
                statTo += lost;
                // Logs the first timeout, then once each time the running total crosses a multiple
                // of 200; going from 198 to 203, for example, logs.
                if (before == 0 || before / 200 != timeouts / 200) Log($"774 没收到回包(累计 {timeouts} 包)");
            }

            double ms = (DateTime.UtcNow - t0).TotalMilliseconds;
            statN++;
            statMs += ms;
            statMax = Math.Max(statMax, ms);
            // Statistics are logged and reset every 10 seconds; Math.Max avoids dividing by zero.
            if ((DateTime.UtcNow - statAt).TotalSeconds >= 10)
            {
                Log($"10 秒统计:{statN} 帧 {statPk} 包,每帧发送平均 {statMs / Math.Max(1, statN):F1}ms、最长 {statMax:F1}ms,没回包 {statTo} 包");
                statN = 0;
                statMs = statMax = 0;
                statPk = statTo = 0;
                statAt = DateTime.UtcNow;
            }
            return true;
        }
    }

    /// <summary>
    /// Stops pushing by dropping the stream; no command is sent to the keyboard.
    /// </summary>
    public void Release()
    {
        lock (io)
        {
            if (stream == null) return;
            Drop();
            Log("已停发(没有退出命令;是否回板载灯效待确认)");
        }
    }
}

/// <summary>cmd 774 包：4E 01 03 len cmd_lo cmd_hi 00 seq data… 再跟 2..末尾的异或校验，余下补 0。
/// data 首字节是分段位（单包 3 / 首 1 / 尾 2 / 中 0）| 格数 &lt;&lt; 2，每格 4 字节：行列、R、G、B。</summary>
internal static class QhwProto
{
    /// <summary>
    /// Rows × Cols equals Cells; Len is the full report size, including report id 0x4E at offset 0.
    /// </summary>
    public const int Rows = 6, Cols = 18, Cells = 108, PerPacket = 5, Len = 64, CmdRgb = 774;
    public const byte Rid = 0x4E;

    // 低 3 位是行，高位是列。
    public static byte Rc(int slot) => (byte)(slot / Cols | slot % Cols << 3);

    public static byte[] Packet(int cmd, byte seq, byte[] data)
    {
        var p = new byte[Len];
        p[0] = Rid;
        p[1] = 1;
        p[2] = 3;
        p[3] = (byte)data.Length;
        p[4] = (byte)(cmd & 0xFF);
        p[5] = (byte)(cmd >> 8);
        p[6] = 0;
        p[7] = seq;
        Array.Copy(data, 0, p, 8, data.Length);
        byte x = 0;
        // The XOR covers bytes 2 through the end of data, skipping the report id and the 01 byte.
        // The checksum goes right after the data, so data must be at most 55 bytes; a five-cell
        // payload is 21.
        for (int i = 2; i < 8 + data.Length; i++) x ^= p[i];
        p[8 + data.Length] = x;
        return p;
    }

    public static List<byte[]> Packets(IReadOnlyList<(int slot, byte r, byte g, byte b)> cells, byte seq0)
    {
        var list = new List<byte[]>();
        // Ceiling division: 12 cells give 3 packets of 5, 5 and 2 cells.
        int count = (cells.Count + PerPacket - 1) / PerPacket;
        byte seq = seq0;
        for (int i = 0; i < count; i++)
        {
            int n = Math.Min(PerPacket, cells.Count - i * PerPacket);
            // Part flags: 3 for a single packet, otherwise 1 first, 2 last and 0 in between; 3
            // packets give 1, 0, 2.
            byte part = (byte)(count == 1 ? 3 : i == 0 ? 1 : i == count - 1 ? 2 : 0);
            var data = new byte[1 + n * 4];
            // The cell count sits above the 2-bit part flags: 5 cells in a first packet gives 1 |
            // 20 = 0x15.
            data[0] = (byte)(part | n << 2);
            for (int j = 0; j < n; j++)
            {
                var c = cells[i * PerPacket + j];
                data[1 + j * 4] = Rc(c.slot);
                data[2 + j * 4] = c.r;
                data[3 + j * 4] = c.g;
                data[4 + j * 4] = c.b;
            }
            list.Add(Packet(CmdRgb, seq, data));
            seq++;
        }
        return list;
    }

    // 只放行格式、格位、校验和补零都对得上的 774 包。
    public static bool Allowed(byte[] p)
    {
        if (p == null || p.Length != Len || p[0] != Rid || p[1] != 1 || p[2] != 3 || p[6] != 0) return false;
        if ((p[4] | p[5] << 8) != CmdRgb) return false;
        // The cell count decoded from the first data byte must agree with the length byte, and the
        // checksum must land inside the 64 bytes.
        int n = p[8] >> 2, len = p[3];
        if (n < 1 || n > PerPacket || len != 1 + n * 4 || 8 + len >= Len) return false;
        for (int i = 0; i < n; i++)
        {
            byte rc = p[9 + i * 4];
            // The row in the low 3 bits must be below 6, and the column in the upper 5 bits below
            // 18.
            if ((rc & 7) >= Rows || rc >> 3 >= Cols) return false;
        }
        byte x = 0;
        for (int i = 2; i < 8 + len; i++) x ^= p[i];
        if (p[8 + len] != x) return false;
        // Every byte after the checksum must be zero.
        for (int i = 9 + len; i < Len; i++)
            if (p[i] != 0) return false;
        return true;
    }

    // 回包可能带也可能不带报告号；认出来返回序号，否则 -1。
    public static int AckSeq(byte[] r, int n)
    {
        // When the first byte is the report id, offsets start at 0; otherwise the id is taken as
        // stripped and every offset shifts down by one.
        int o = n > 0 && r[0] == Rid ? 0 : -1;
        // An ack must be long enough to reach the sequence byte, have 01 at offset 1, and have 06
        // 03 at offsets 4 and 5: the low and high bytes of 774 (0x0306).
        if (n <= 8 + o || r[1 + o] != 1 || r[4 + o] != 6 || r[5 + o] != 3) return -1;
        return r[7 + o];
    }
}
