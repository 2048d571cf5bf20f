/*
 * Drives the lighting interface of several keyboard models over HID. Static helpers find the
 * device, build fixed 64-byte command packets and load per-model lamp maps, and Board records tie
 * each product ID to a key layout and a link factory. The link opens the device on the first Send,
 * reads the device info with 0x12 and the lamp table with 0x21, and builds its lamp list from that
 * table plus the model's blend and lower-row data. Each Send paces itself, blends the colours into
 * a frame and writes changed 56-byte chunks with 0x1D, waiting for an acknowledgement per chunk.
 * Release sends 0x1E and closes the stream; Send and Release take the same lock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery
{
    // 灯光口协议:0x12 读设备信息,0x21 读灯位表,0x1D 写灯色(每包最多 56 字节),0x1E 关同步;
    // 回包第 6 字节 0x55 = 成功。
    internal static class Mad60Q
    {
        public const int Vid = 0x28E9, Pid = 0x3213;
        public const int LayoutN = 0x11B;
        public const byte Rid = 0x06;
        public const uint Usage = 0xFF870020;
        public const uint BootUsage = 0xFF870030; // 同一 VID/PID 下的另一个接口;点灯不能碰

        private const string BlendKey = "lights.mad60q.ledBlend";
        public static bool BlendOn
        {
            get => Settings.Bool(BlendKey, true);
            set => Settings.Set(BlendKey, value);
        }
        /// <summary>
        /// Both flags are read from settings on every access, so Send picks up a change on its next
        /// frame without reopening the device.
        /// </summary>
        public static bool FullFrames => Settings.Bool("lights.mad60q.fullFrames", false);
        public static bool Linear => Settings.Bool("lights.mad60q.linear", false);

        // 每灯混合模板:有 "blend" 就按它读,否则按 "entries" 每项单独一灯、权重 1;读不到就空着。
        public static System.ValueTuple<int, double>[][] LoadBlend(string name)
        {
            // A missing resource, malformed JSON or wrong element type ends in the catch, so a bad
            // map leaves the blend empty instead of throwing.
            try
            {
                using (var s = KeyMap.Resource(name))
                {
                    if (s == null) return Array.Empty<System.ValueTuple<int, double>[]>();
                    var root = JsonNode.Parse(s);
                    // Example: "blend": [[[5,0.5],[6,0.5]]] gives one lamp made of the pairs (5,
                    // 0.5) and (6, 0.5), while the "entries" form [5,6] gives two lamps, each a
                    // single pair with weight 1.
                    if (root["blend"] is JsonArray blend)
                        return blend.Select(e => e.AsArray()
                            .Select(x => new System.ValueTuple<int, double>(x[0].GetValue<int>(), x[1].GetValue<double>())).ToArray()).ToArray();
                    return root["entries"]?.AsArray()
                               .Select(n => new[] { new System.ValueTuple<int, double>(n.GetValue<int>(), 1d) }).ToArray()
                           ?? Array.Empty<System.ValueTuple<int, double>[]>();
                }
            }
            catch { return Array.Empty<System.ValueTuple<int, double>[]>(); }
        }

        // 下排灯:有 "lower" 就按它读;否则 "entries" 里同一序号出现多次时,后一半算下排。
        public static bool[] LoadLower(string name)
        {
            try
            {
                using (var s = KeyMap.Resource(name))
                {
                    if (s == null) return Array.Empty<bool>();
                    var root = JsonNode.Parse(s);
                    if (root["lower"] is JsonArray lower)
                        return lower.Select(n => n.GetValue<int>() != 0).ToArray();
                    var entries = root["entries"]?.AsArray().Select(n => n.GetValue<int>()).ToArray();
                    if (entries == null) return Array.Empty<bool>();
                    // tot counts how often each number occurs and seen how often it has been met
                    // so far; an occurrence is lower once its running index reaches half the
                    // total. Listed twice, the first gives 0 ≥ 1 false and the second 1 ≥ 1 true;
                    // listed three times, only the third (2 ≥ 1.5) is lower; listed once, it is
                    // never lower.
                    var tot = entries.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
                    var seen = new Dictionary<int, int>();
                    return entries.Select(x =>
                    {
                        int a = seen.GetValueOrDefault(x);
                        seen[x] = a + 1;
                        return a >= tot[x] / 2d;
                    }).ToArray();
                }
            }
            catch { return Array.Empty<bool>(); }
        }

        /// <summary>
        /// Matches vendor ID, product ID and the lighting usage, then rejects any interface whose
        /// report descriptor also carries BootUsage; a descriptor that cannot be read rejects the
        /// device too. Any exception in the search yields null, which Present turns into false.
        /// </summary>
        public static HidDevice Find(int pid = Pid)
        {
            try
            {
                return HidFind.Find(Vid, pid, Usage, null, null, d =>
                {
                    try { return !d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(BootUsage)); }
                    catch { return false; }
                });
            }
            catch { return null; }
        }

        public static bool Present() => Find(Pid) != null;
        public static bool Present(int pid) => Find(pid) != null;

        // 包:rid + 命令 + 地址(低/高)+ 长度 + 校验和(低/高,字节 1..63 之和)+ 空 1 字节 + 数据,定长 64。
        public static void Pkt(byte[] p, byte cmd, int addr, int len, ReadOnlySpan<byte> data)
        {
            // The whitelist check runs before anything is written, so a refused command leaves p
            // untouched.
            if (Array.IndexOf(Allowed, cmd) < 0)
                throw new InvalidOperationException($"拒绝发送 0x{cmd:X2}(不在白名单)");
            // 56 is the room left after the 8-byte header, and p must be exactly 64 bytes because
            // the checksum loop and the data offset assume that length.
            if (data.Length > 56 || len > 56 || p.Length != 64)
                throw new InvalidOperationException("包太长");
            // Clearing first keeps unused data bytes and byte 7 at zero, and leaves bytes 5 and 6
            // at zero while the checksum loop runs, so the checksum never counts itself.
            Array.Clear(p);
            p[0] = Rid;
            p[1] = cmd;
            p[2] = (byte)addr;
            p[3] = (byte)(addr >> 8);
            p[4] = (byte)len;
            data.CopyTo(p.AsSpan(8));
            int sum = 0;
            // Example: cmd 0x21, addr 56, len 8 and no data sum to 0x21 + 0x38 + 0x08 = 0x61, so
            // byte 5 is 0x61 and byte 6 is 0x00; byte 0 (the report ID) is not counted.
            for (int i = 1; i < 64; i++) sum += p[i];
            p[5] = (byte)sum;
            p[6] = (byte)(sum >> 8);
        }

        /// <summary>
        /// Pkt reads Allowed only when it runs, so this field's place after Pkt does not affect
        /// static initialization.
        /// </summary>
        public static readonly byte[] Allowed = { 0x12, 0x21, 0x1D, 0x1E };

        /// <summary>
        /// Static initializers run in textual order, so the map tuples must stay above the Board
        /// fields that read their Item1 and Item2.
        /// </summary>
        public static readonly System.ValueTuple<KeySlot[], int, System.ValueTuple<int, int>[]> Map =
            UnitMap.Load("mad60q_map.json");
        public static readonly System.ValueTuple<int, double>[][] Blend = LoadBlend("mad60q_map.json");

        public static readonly System.ValueTuple<KeySlot[], int, System.ValueTuple<int, int>[]> TitanMap =
            UnitMap.Load("titan68_map.json");

        public static readonly System.ValueTuple<KeySlot[], int, System.ValueTuple<int, int>[]> Mad60V2Map =
            UnitMap.Load("mad60v2_map.json");
        public static readonly System.ValueTuple<KeySlot[], int, System.ValueTuple<int, int>[]> Mad75DualMap =
            UnitMap.Load("mad75dual_map.json");
        public static readonly System.ValueTuple<KeySlot[], int, System.ValueTuple<int, int>[]> Mad75SingleMap =
            UnitMap.Load("mad75single_map.json");
        public static readonly Board Board = new Board
        {
            Id = "mad60q",
            Title = "MAD LIGHT 60 Quattro",
            P = "lights.mad60q.",
            DeviceTag = "VID_28E9&PID_3213",
            Keys = Map.Item1, Leds = Map.Item2,
            MakeLink = () => new Mad60QLink(),
            Present = Present,
        };

        public static readonly Board TitanBoard = new Board
        {
            Id = "titan68",
            Title = "TITAN68 Turbo",
            P = "lights.titan68.",
            DeviceTag = "VID_28E9&PID_31D1",
            Keys = TitanMap.Item1, Leds = TitanMap.Item2,
            MakeLink = () => new Mad60QLink(Fgg2Model.Titan68),
            Present = () => Present(Fgg2Model.Titan68.Pid),
        };

        /// <summary>
        /// The first product ID in the list keeps the bare Id, and later ones get their ID appended
        /// as four lowercase hex digits (0x32f3 gives "-32f3"). All entries share one settings
        /// prefix P and one key map.
        /// </summary>
        public static readonly Board[] Mad60V2Boards =
            Fgg2Model.Mad60V2Pids.Select((pid, i) => new Board
            {
                Id = i == 0 ? "mad60v2" : $"mad60v2-{pid:x4}",
                Title = "MAD 60 V2",
                P = "lights.mad60v2.",
                DeviceTag = $"VID_28E9&PID_{pid:X4}",
                Keys = Mad60V2Map.Item1, Leds = Mad60V2Map.Item2,
                MakeLink = () => new Mad60QLink(Fgg2Model.Mad60V2(pid)),
                Present = () => Present(pid),
            }).ToArray();

        // MAD 68 V2 共用泰坦表。
        public static readonly Board[] Mad68V2Boards =
            Fgg2Model.Mad68V2Pids.Concat(Fgg2Model.Mad68V2DualPids).Select((pid, i) => new Board
            {
                Id = i == 0 ? "mad68v2" : $"mad68v2-{pid:x4}",
                Title = Fgg2Model.Mad68V2DualPids.Contains(pid) ? "MAD 68 V2 Dual · 测试" : "MAD 68 V2 · 测试",
                P = "lights.mad68v2.",
                DeviceTag = $"VID_28E9&PID_{pid:X4}",
                Keys = TitanMap.Item1, Leds = TitanMap.Item2,
                MakeLink = () => new Mad60QLink(Fgg2Model.Mad68V2(pid)),
                Present = () => Present(pid),
            }).ToArray();

        public static readonly Board Mad75DualBoard = new Board
        {
            Id = "mad75dual",
            Title = "MAD 75 Dual · 测试",
            P = "lights.mad75dual.",
            DeviceTag = "VID_28E9&PID_3292",
            Keys = Mad75DualMap.Item1, Leds = Mad75DualMap.Item2,
            MakeLink = () => new Mad60QLink(Fgg2Model.Mad75Dual),
            Present = () => Present(Fgg2Model.Mad75Dual.Pid),
        };

        /// <summary>
        /// A separate board for product ID 0x32f3 that reuses the dual key map and settings prefix
        /// but builds its model through Mad75DualFor.
        /// </summary>
        public static readonly Board Mad75Dual32F3Board = new Board
        {
            Id = "mad75dual-32f3",
            Title = "MAD 75 Dual · 测试",
            P = "lights.mad75dual.",
            DeviceTag = "VID_28E9&PID_32F3",
            Keys = Mad75DualMap.Item1, Leds = Mad75DualMap.Item2,
            MakeLink = () => new Mad60QLink(Fgg2Model.Mad75DualFor(0x32f3)),
            Present = () => Present(0x32f3),
        };

        public static readonly Board[] Mad75SingleBoards =
            Fgg2Model.Mad75SinglePids.Select((pid, i) => new Board
            {
                Id = i == 0 ? "mad75" : $"mad75-{pid:x4}",
                Title = "MAD 75 · 测试",
                P = "lights.mad75.",
                DeviceTag = $"VID_28E9&PID_{pid:X4}",
                Keys = Mad75SingleMap.Item1, Leds = Mad75SingleMap.Item2,
                MakeLink = () => new Mad60QLink(Fgg2Model.Mad75Single(pid)),
                Present = () => Present(pid),
            }).ToArray();
    }

    /// <summary>
    /// Owns one HID stream to a single model's lighting interface. All send state lives on the
    /// instance: frame buffers, acknowledgement cache, pacing and statistics. Send and Release
    /// serialise on lk, which also keeps the shared packet and reply buffers from being used by two
    /// calls at once.
    /// </summary>
    internal sealed class Mad60QLink : IFrameLink, IDualLedLink
    {
        public Mad60QLink() : this(Fgg2Model.Quattro) { }
        HidStream stream;
        byte[] prev;
        byte[] frame;
        int leds;
        bool loggedFail;
        public byte[] AltFrame { get; set; }

        /// <summary>
        /// Non-null only when the model defines lower-row flags, which is also the only case in
        /// which ledMapAlt can be filled.
        /// </summary>
        public (double, double)? DualDy => m.Lower.Length != 0 ? (-0.25, 0.25) : ((double, double)?)null;
        public bool Connected => stream != null;
        public int FrameMs => 10;
        public bool SelfPaced => true;

        /// <summary>
        /// ledMap holds every usable lamp from the table; ledMapAlt is the subset flagged lower,
        /// which Send paints from AltFrame on top of the main frame.
        /// </summary>
        Mad60QLed[] ledMap = System.Array.Empty<Mad60QLed>();
        Mad60QLed[] ledMapAlt = System.Array.Empty<Mad60QLed>();

        /// <summary>
        /// lastTry spaces open attempts at least a second apart; failUntil adds a ten-second pause
        /// after the stream opened but its tables could not be read.
        /// </summary>
        DateTime lastTry = DateTime.MinValue;
        DateTime failUntil = DateTime.MinValue;   // 读设备信息失败后停一会再试
        DateTime lastSent = DateTime.MinValue;
        bool hasPrev, started, stale;               // stale:上次超时没收完回包,下次先冲掉,免得串成下一条的回包

        /// <summary>
        /// The parameterless constructor chains here with the default model. m supplies the product
        /// ID, layout size, blend and lower data, tuning flag, pacing and keep-alive.
        /// </summary>
        public Mad60QLink(Fgg2Model model) { m = model; tag = model.Tag; }
        readonly Fgg2Model m;
        readonly string tag;
        private double PaceMs => m.PaceMs;
        long callAt; // 上次调用开始

        /// <summary>
        /// rb starts at 65 bytes and is regrown on open to the device's maximum input report
        /// length. Q and Rd both leave replies in it, so a reply must be read before the next Q
        /// overwrites it.
        /// </summary>
        byte[] rb = new byte[65];
        byte[] pb = new byte[64];              // 逐次发包复用

        /// <summary>
        /// acked mirrors the frame byte for byte, and ackOK holds one flag per 56-byte packet. Drop
        /// empties both, so the first frame after reconnecting sends every packet.
        /// </summary>
        byte[] acked = System.Array.Empty<byte>(); bool[] ackOK = System.Array.Empty<bool>();   // 各包上次确认过的内容,没变就跳过

        DateTime lastFull = DateTime.MinValue;                 // 上次整版刷新,最晚一秒一回
        readonly HiResWait wait = new HiResWait();
        readonly object lk = new object();
        /// <summary>
        /// These counters and timings build up for ten seconds, are written as one log line, and
        /// are then reset in Send.
        /// </summary>
        int stFrames, stRetry, stLost, stNak, stMiss, stAcks, stPk, stSkip;
        long stAt = Stopwatch.GetTimestamp();
        double stMax, stSum, stGap, stRtt, stRttMax;           // 发一帧(开始→结束)/发完(Write 返回)→收到回包 的时间
        long frameAt;                                          // 上一帧开始发的时刻,算连续两帧的间隔

        const int AckMs = 60;                  // 写灯色时等回包的窗口(ms)
        /// <summary>
        /// Appends a timestamped line tagged with the model to a log file under the local
        /// application data folder; any I/O error is swallowed, so logging cannot break a frame.
        /// </summary>
        void Log(string s)
        {
            try
            {
                var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(d);
                File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
            }
            catch { }
        }

        // 发一包,等命令码和地址都对得上的回包;返回回包里命令码的位置,超时返回 -1。
        int Q(byte cmd, int addr, int len, ReadOnlySpan<byte> data, int waitMs = 200)
        {
            // pb and rb are shared buffers, so Q must not run twice at once; it is reached only
            // through Send and Release, which both hold lk.
            var p = pb;
            Mad60Q.Pkt(p, cmd, addr, len, data);
            var r = rb;
            if (stale)        // 上次超时没收完回包,先把残留冲掉,免得串成这次的回包
            {
                stale = false;
                stream.ReadTimeout = 1;
                // Drains up to 16 leftover reports with a 1 ms timeout, stopping at the first
                // empty read or timeout so the drain stays short.
                for (int i = 0; i < 16; i++)
                {
                    try { if (stream.Read(r) <= 0) break; }
                    catch (TimeoutException) { break; }
                }
            }
            long sent = Stopwatch.GetTimestamp();
            stream.Write(p);
            double budget;
            int n, off;
            // The budget is measured from the write, so unrelated reports that arrive cannot
            // stretch the total wait beyond waitMs.
            while ((budget = waitMs - Compat.Elapsed(sent).TotalMilliseconds) > 0)
            {
                stream.ReadTimeout = Math.Max(1, (int)Math.Ceiling(budget));
                try { n = stream.Read(r); } catch (TimeoutException) { break; }   // HidSharp 读超时是异常,不是返回 0
                off = n > 0 && r[0] == Mad60Q.Rid ? 1 : 0;   // 回包可能带 rid 0x06
                // A reply counts only if it has more than six bytes after the optional report ID
                // and echoes the command and both address bytes. For a 0x1D packet at address 112,
                // that means 0x1D, 0x70, 0x00.
                if (n - off <= 6 || r[off] != cmd || r[off + 1] != p[2] || r[off + 2] != p[3]) continue;
                var el = Compat.Elapsed(sent).TotalMilliseconds;
                stAcks++; stRtt += el; if (el > stRttMax) stRttMax = el;
                return off;
            }
            // No matching reply arrived in time, but a late one may still come, so the next call
            // drains the stream first.
            stale = true;
            return -1;
        }

        // 分 56 字节一包读 total 字节;返回 null = 设备没回或回包失败
        byte[] Rd(byte cmd, int total)
        {
            // Each chunk is requested at its byte offset, so a total of 64 becomes reads at 0 (56
            // bytes) and at 56 (8 bytes). The payload starts right after the status byte at off +
            // 6.
            var all = new List<byte>();
            int addr = 0;
            while (addr < total)
            {
                int n = Math.Min(56, total - addr);
                int off = Q(cmd, addr, n, ReadOnlySpan<byte>.Empty, 300);
                // One chunk that times out, reports a status other than 0x55 or is too short for n
                // payload bytes fails the whole read.
                if (off < 0 || rb[off + 6] != 0x55 || rb.Length < off + 7 + n) return null;   // 0x55 = 成功
                all.AddRange(rb.Skip(off + 7).Take(n));
                addr += 56;
            }
            return all.ToArray();
        }

        /// <summary>
        /// Resets the open state so EnsureOpen reopens and rereads the tables. prev is kept but
        /// hasPrev is cleared, so the next frame is always sent.
        /// </summary>
        void Drop()
        {
            try { stream?.Dispose(); } catch { }
            stream = null; started = hasPrev = false;
            acked = System.Array.Empty<byte>();
            ackOK = System.Array.Empty<bool>();
        }
        bool EnsureOpen()
        {
            if (stream != null) return true;
            // Send calls this every frame, so open attempts are held to one a second, and to none
            // during the pause after a table failure.
            if (DateTime.UtcNow < failUntil || (DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
            lastTry = DateTime.UtcNow;
            HidDevice dev = null;
            try { dev = Mad60Q.Find(m.Pid); stream = dev?.Open(); }
            catch (Exception ex) { Log("打开失败:" + ex.Message); stream = null; }
            if (stream == null)
            {
                // loggedFail limits this message to once, until a successful open resets it.
                if (!loggedFail) { loggedFail = true; Log("找不到 / 打不开灯光接口(要用 USB 线连接,先关掉 FGG 驱动网页)"); }
                return false;
            }
            stream.WriteTimeout = 200;
            // A fresh stream starts with nothing stale to drain.
            prev = null; started = false; stale = false;
            try { rb = new byte[Math.Max(65, dev.GetMaxInputReportLength())]; } catch { rb = new byte[65]; }
            try
            {
                // Without a lamp table nothing can be drawn, so the stream is closed again and
                // retries wait ten seconds.
                if (!ReadTable(dev)) { Drop(); failUntil = DateTime.UtcNow.AddSeconds(10); return false; }
            }
            catch (Exception ex)
            {
                Log("读设备信息出错:" + ex.Message);
                Drop(); failUntil = DateTime.UtcNow.AddSeconds(10); return false;
            }
            loggedFail = false;
            return true;
        }

        // 设备信息(0x12,64 字节)给出灯位表长度,再用 0x21 读灯位表(每项 16 位序号)。
        bool ReadTable(HidDevice dev)
        {
            var info = Rd(0x12, 64);
            if (info == null) { Log("0x12 读设备信息没回包,不开始(FGG 驱动网页还开着?)"); return false; }
            // The table length is byte 4 times 3, or for types 4 and 5 the 16-bit value at bytes
            // 49–50 times 3, capped at 2048. Example: byte 4 = 100 gives 300 bytes, read in six
            // chunks (five of 56 and one of 20).
            int type = info[9];
            int plain = info[4] * 3;
            int four = info[49] | info[50] << 8;
            int bytes = Math.Min(2048, type == 4 || type == 5 ? four * 3 : plain);
            string name;
            try { name = dev.GetProductName(); } catch { name = "?"; }
            Log($"打开灯光接口 {Mad60Q.Vid:X4}:{m.Pid:X4} 「{name}」 设备 PID {info[3]:X2}{info[2]:X2} 类型 {type} 固件 {info[11]:X}.{info[10]:X2} four {four},灯位表 {bytes} 字节");
            var table = bytes > 0 ? Rd(0x21, bytes) : null;
            if (table == null) { Log($"0x21 读灯位表失败(长度 {bytes}),不开始"); return false; }
            var ids = new List<int>();
            // Entries are little-endian 16-bit lamp numbers, taken until the model's LayoutN is
            // reached; a trailing odd byte is ignored.
            for (int o = 0; o + 1 < table.Length && ids.Count < m.LayoutN; o += 2)
                ids.Add(table[o] | table[o + 1] << 8);
            var map = new List<Mad60QLed>();
            var alt = new List<Mad60QLed>();
            for (int p = 0; p < ids.Count; p++)
            {
                // Table position p indexes the model's blend and lower lists. Entries numbered
                // 1024 or more, without blend data, or rejected by Make are dropped, and later
                // positions do not shift.
                if (ids[p] >= 1024 || p >= m.Blend.Length) continue;
                var made = Mad60QBlend.Make(ids[p], m.Blend[p]);
                if (!made.HasValue) continue;
                var led = made.Value;
                map.Add(led);
                if (p < m.Lower.Length && m.Lower[p]) alt.Add(led);
            }
            if (map.Count == 0) { Log("灯位表里没有可用的序号,不开始"); return false; }
            ledMap = map.ToArray();
            ledMapAlt = alt.ToArray();
            // Frame size follows the highest lamp number, not the count. If the highest Led is
            // 119, leds is 120, the frame is 360 bytes, and a frame is seven packets (six of 56
            // and one of 24).
            leds = map.Max(x => x.Led) + 1;
            frame = new byte[leds * 3];
            prev = new byte[leds * 3];
            hasPrev = false;
            Log($"灯位表前 {ids.Count} 条可用 {map.Count} 条,灯数 {leds},一帧 {(leds * 3 + 55) / 56} 包;前 8 条 {string.Join(",", ids.Take(8))}");
            return true;
        }

        public bool Send(byte[] rgb)
        {
            lock (lk)
            {
                // A call that starts less than PaceMs after the previous call's start waits out
                // the remainder. callAt is set before EnsureOpen, so failed opens are paced as
                // well.
                if (callAt != 0)
                {
                    double since = Compat.Elapsed(callAt).TotalMilliseconds;
                    if (since < PaceMs) wait.Ms(PaceMs - since);
                }
                callAt = Stopwatch.GetTimestamp();
                if (!EnsureOpen()) return false;
                try
                {
                    var f = frame;
                    // The frame is rebuilt from zero each call, and lamps in ledMapAlt are painted
                    // a second time from AltFrame into the same buffer.
                    Array.Clear(f);
                    // The third and fifth arguments follow the BlendOn and Linear settings, and
                    // both are false for models that are not tuned.
                    Mad60QBlend.Apply(rgb, ledMap, m.Tuned && Mad60Q.BlendOn, f, m.Tuned && !Mad60Q.Linear);
                    var alt = AltFrame;
                    if (alt != null && ledMapAlt.Length != 0)
                        Mad60QBlend.Apply(alt, ledMapAlt, m.Tuned && Mad60Q.BlendOn, f, m.Tuned && !Mad60Q.Linear);
                    // 画面没变时只在保活间隔到了才补一帧
                    if (hasPrev && f.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSent).TotalSeconds < m.KeepAlive)
                        return true;

                    if (frameAt != 0)
                    {
                        double gap = Compat.Elapsed(frameAt).TotalMilliseconds;
                        if (gap > stGap) stGap = gap;
                    }
                    frameAt = Stopwatch.GetTimestamp();
                    int packets = (f.Length + 55) / 56;
                    // The buffers are reallocated when the frame size changes, which also clears
                    // every ackOK flag.
                    if (acked.Length != f.Length || ackOK.Length != packets)
                    {
                        acked = new byte[f.Length];
                        ackOK = new bool[packets];
                    }
                    var now = DateTime.UtcNow;
                    // A full frame resends every packet. It happens when either setting forces it,
                    // when a full frame has not landed for a second, or after more than 250 ms
                    // without sending.
                    bool full = m.FullFrames || Mad60Q.FullFrames || (now - lastFull).TotalSeconds >= 1
                                || (now - lastSent).TotalSeconds > 0.25;
                    int ok = 0, lost = 0;
                    for (int q = 0, r = 0; q < f.Length; q += 56, r++)
                    {
                        int s = Math.Min(56, f.Length - q);
                        var chunk = f.AsSpan(q, s);
                        // 最后一包总要发
                        if (!full && r < packets - 1 && ackOK[r] && chunk.SequenceEqual(acked.AsSpan(q, s)))
                        {
                            stSkip++;
                            continue;
                        }
                        stPk++;
                        // Each packet gets one retry after a timeout or a non-0x55 status; only
                        // the first ten refusals in a statistics period are logged.
                        int u = Q(0x1D, q, s, chunk, AckMs);
                        if (u < 0 || rb[u + 6] != 0x55)
                        {
                            if (u >= 0)
                            {
                                stNak++;
                                if (stNak <= 10) Log($"第 {r + 1} 包回包状态 {rb[u + 6]:X2},重发");
                            }
                            else stMiss++;
                            stRetry++;
                            stPk++;
                            u = Q(0x1D, q, s, chunk, AckMs);
                            if (u < 0) stMiss++;
                        }
                        // Only a confirmed packet updates the cache; a lost one has its flag
                        // cleared, so the next frame sends it again even if it is unchanged.
                        if (u >= 0 && rb[u + 6] == 0x55)
                        {
                            ok++;
                            chunk.CopyTo(acked.AsSpan(q, s));
                            ackOK[r] = true;
                        }
                        else
                        {
                            lost++;
                            stLost++;
                            ackOK[r] = false;
                        }
                    }
                    started = true;
                    // A frame with no confirmed packet at all closes the stream so a later call
                    // reconnects; partial loss keeps the stream open.
                    if (ok == 0)
                    {
                        Log($"一整帧 {lost} 包都没确认,断开重连");
                        Drop();
                        return false;
                    }
                    // lastFull advances only when a full frame landed completely, and prev only
                    // when nothing was lost, so an unconfirmed frame is never treated as already
                    // shown.
                    if (full && lost == 0) lastFull = now;
                    if (lost == 0)
                    {
                        Array.Copy(f, prev, f.Length);
                        hasPrev = true;
                    }
                    else hasPrev = false;
                    lastSent = DateTime.UtcNow;

                    double took = Compat.Elapsed(frameAt).TotalMilliseconds;
                    stFrames++;
                    stSum += took;
                    stMax = Math.Max(stMax, took);
                    double secs = Compat.Elapsed(stAt).TotalSeconds;
                    // Every ten seconds the counters are logged as rates and averages, with the
                    // averages guarded against zero counts, and then reset.
                    if (secs >= 10)
                    {
                        Log($"{secs:0} 秒 {stFrames} 帧({stFrames / secs:0.0} 帧/秒),一帧平均 {(stFrames > 0 ? stSum / stFrames : 0d):0.0} ms 最慢 {stMax:0} ms,发包 {stPk} 跳过 {stSkip},回包超时 {stMiss},0F {stNak},重发 {stRetry},丢包 {stLost},往返平均 {(stAcks > 0 ? stRtt / stAcks : 0d):0.00} ms 最慢 {stRttMax:0.0} ms,最长帧间隔 {stGap:0} ms(画面不变时 {m.KeepAlive:0.#} 秒才补一帧)"
                            + GameEco.Tail);
                        stFrames = stRetry = stLost = stNak = stMiss = stAcks = stPk = stSkip = 0;
                        stMax = stSum = stGap = stRtt = stRttMax = 0d;
                        stAt = Stopwatch.GetTimestamp();
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    // Any exception, such as a write timeout, closes the stream; the next Send
                    // retries the open, subject to the throttle.
                    Log("发送失败:" + ex.Message + ",断开重连");
                    Drop();
                    return false;
                }
            }
        }

        public void Release()
        {
            lock (lk)
            {
                // 0x1E is sent only if a frame went out on this stream; Rd with 0x40 sends it as
                // two chunks, at addresses 0 and 56. The stream is dropped either way.
                if (stream != null && started)
                    try { Log(Rd(0x1E, 0x40) != null ? "已关同步(1E),回板载灯效" : "1E 没回包"); }
                    catch (Exception ex) { Log("1E 失败:" + ex.Message); }
                Drop();
            }
        }
    }

    internal static class NearBlack
    {
        // 近黑门限:三个通道都不超过它就整灯归零
        public const byte Limit = 4;
        /// <summary>
        /// Works on whole RGB triples and leaves a trailing partial triple as is. Example: (3, 4,
        /// 2) becomes (0, 0, 0), while (5, 0, 0) stays because one channel exceeds 4.
        /// </summary>
        public static void Clean(byte[] f)
        {
            for (int i = 0; i + 2 < f.Length; i += 3)
                if (f[i] <= Limit && f[i + 1] <= Limit && f[i + 2] <= Limit)
                    f[i] = f[i + 1] = f[i + 2] = 0;
        }
    }

    // 低亮度整形:Knee 以下按 Gamma 次幂压低,以上原样。
    internal static class Mad60QLow
    {
        public const double Knee = 80, Gamma = 2.2;
        /// <summary>
        /// Values from 80 up map to themselves. Below that, v becomes round(80 × (v/80)^2.2), so 40
        /// gives 80 × 0.2176 ≈ 17.4, which rounds to 17, and 0 stays 0.
        /// </summary>
        public static readonly byte[] Table = Enumerable.Range(0, 256)
            .Select(v => (byte)(v >= Knee ? v : Math.Round(Knee * Math.Pow(v / Knee, Gamma), MidpointRounding.AwayFromZero))).ToArray();
    }
}
