/*
 * Streams per-key RGB frames to a HID keyboard lighting interface as 65-byte reports whose byte 1
 * is 0x55 and byte 2 a command, and expects replies starting 0xAA followed by the same command.
 * Send maps logical key colours through perm into a flat 3-bytes-per-LED buffer and writes it as
 * 0xDD packets of at most 56 bytes, sending only changed chunks between full refreshes. EnsureOpen
 * opens the device lazily; for probing variants it also reads firmware info (0x03) and a default
 * key table (0x07) to build perm. Put is the single write path and rejects commands the variant
 * may not send. K99 variants also send lightbox 0xDF packets and test the firmware with a
 * read-only 0xDE request, and an exception while sending drops the stream so the next Send reopens
 * it.
 */
using System.IO;
using HidSharp;

namespace DeviceBattery
{
    internal sealed class FlAlphaLink : IFrameLink
    {
        readonly int pid;
        readonly string tag;
        readonly Func<HidDevice?> find;
        HidStream? stream;
        /// <summary>
        /// Limits the open-failure message to one per run of failures; cleared by the next
        /// successful open.
        /// </summary>
        bool loggedFail;
        /// <summary>
        /// acks and miss count 0xDD replies received or timed out, and frames counts sent frames;
        /// all three restart every 30 seconds and on each open.
        /// </summary>
        int acks, miss, frames;
        public bool AlwaysFull;
        /// <summary>
        /// Last LED buffer written; prevAt is when it was sent and fullAt when every chunk was last
        /// written.
        /// </summary>
        byte[]? prev;
        DateTime prevAt, fullAt;
        /// <summary>
        /// Firmware verdict from ProbePatch: null until decided, and true turns on the spacebar
        /// strip through SpaceOn.
        /// </summary>
        bool? patched;
        int probeTries, probeMiss;
        int[]? boxSlots, spaceSlots;
        bool boxLogged;

        /// <summary>
        /// 0xDD packets per full frame, ceil(ddBytes / 56): 384 bytes gives 7, 336 gives 6, 219
        /// gives 4.
        /// </summary>
        int Packets => (ddBytes + 56 - 1) / 56;

        readonly KeySlot[] keys = FlAlpha.Map.Keys;
        /// <summary>
        /// Defaults kept by any constructor that does not assign them: probing on, a 384-byte (128
        /// LED) frame and a 20 ms reply wait when not probing.
        /// </summary>
        readonly bool probe = true;
        readonly int ddBytes = 384;
        readonly int ddAckMs = 20;
        DateTime lastTry = DateTime.MinValue;
        /// <summary>
        /// Logical key index to LED numbers; starts as identity (key i lights LED i) and is rebuilt
        /// from the 0x07 table when probing.
        /// </summary>
        int[][] perm = Enumerable.Range(0, 128).Select(v => new[] { v }).ToArray();
        /// <summary>
        /// Shared receive buffer; WaitReply leaves the matching reply here and Ask copies it out.
        /// </summary>
        readonly byte[] rx = new byte[65];
        int ackMs = 50;
        DateTime statAt = DateTime.UtcNow;
        public string StatNote = "";
        DateTime probeAt = DateTime.MinValue;

        /// <summary>
        /// Alpha variant: FlAlpha key map, 384-byte frames, probing left on.
        /// </summary>
        public FlAlphaLink(int pid)
        {
            this.pid = pid;
            tag = $"alpha75he-{pid:x4}";
            find = () => FlAlpha.Find(pid, 0x19F5);
        }

        /// <summary>
        /// Probing off, so only 0xDD packets pass Put and perm stays identity; pid keeps its
        /// default of zero.
        /// </summary>
        public FlAlphaLink(string tag, KeySlot[] keys, Func<HidDevice?> find)
            => (this.tag, this.keys, this.find, probe) = (tag, keys, find, false);

        /// <summary>
        /// The rk flag only selects this overload; the rk-k99 tag together with 336 bytes is what
        /// makes Rk true.
        /// </summary>
        public FlAlphaLink(int pid, bool rk)
        {
            this.pid = pid;
            tag = $"rk-k99-{pid:x4}";
            keys = RkK99.Map.Keys;
            find = () => RkK99.Find(pid);
            ddBytes = 336;
        }

        public static FlAlphaLink Hacker() => new(0xFC20, false, true);

        /// <summary>
        /// The extra bool only selects this private overload; probing stays on and frames keep the
        /// default 384 bytes.
        /// </summary>
        FlAlphaLink(int pid, bool rk, bool hacker)
        {
            this.pid = pid;
            tag = "hacker75m";
            keys = Hacker75M.Map.Keys;
            find = Hacker75M.Find;
        }

        public static FlAlphaLink R87() => new(0xA021, "rk-r87prov2", RkR87ProV2.Map.Keys, RkR87ProV2.Find);

        /// <summary>
        /// Used by R87 and Qk60: probing on, default 384-byte frame.
        /// </summary>
        FlAlphaLink(int pid, string tag, KeySlot[] keys, Func<HidDevice?> find)
        {
            this.pid = pid;
            this.tag = tag;
            this.keys = keys;
            this.find = find;
        }

        public static FlAlphaLink Qk60(int pid) => new(pid, Qk60He.Tag(pid), Qk60He.Map.Keys, () => Qk60He.Find(pid));

        public static FlAlphaLink NuPhy(NuPhyHe.Model m, int pid) => new(pid, NuPhyHe.Tag(m, pid), m.Map.Keys, () => NuPhyHe.Find(pid), m.DdBytes);

        /// <summary>
        /// Used by NuPhy models: probing on, with the model's own frame size.
        /// </summary>
        FlAlphaLink(int pid, string tag, KeySlot[] keys, Func<HidDevice?> find, int ddBytes)
        {
            this.pid = pid;
            this.tag = tag;
            this.keys = keys;
            this.find = find;
            this.ddBytes = ddBytes;
        }

        public static FlAlphaLink Flash68(int pid)
            => new(pid, pid == 0x2007 ? "vgn-flash68" : $"vgn-flash68-{pid:x4}", VgnFlash68.Map.Keys, () => VgnFlash68.Find(pid), VgnFlash68.DdBytes, 100);

        /// <summary>
        /// Used by Flash68: probing off, so perm stays identity and each 0xDD packet waits ddAckMs
        /// (100 ms from Flash68) for its reply.
        /// </summary>
        FlAlphaLink(int pid, string tag, KeySlot[] keys, Func<HidDevice?> find, int ddBytes, int ddAckMs)
        {
            this.pid = pid;
            this.tag = tag;
            this.keys = keys;
            this.find = find;
            probe = false;
            this.ddBytes = ddBytes;
            this.ddAckMs = ddAckMs;
        }

        public bool Connected => stream != null;
        public int FrameMs => 33;   // 实际速度由 ddAckMs 压

        /// <summary>
        /// Appends a timestamped, tagged line to lights.log under the local application data
        /// folder; any I/O error is swallowed so logging cannot interrupt a send.
        /// </summary>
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

        /// <summary>
        /// Space-separated two-digit hex of n bytes starting at from, fewer if the array ends
        /// first.
        /// </summary>
        static string Hex(byte[] b, int from, int n) => string.Join(" ", b.Skip(from).Take(n).Select(x => x.ToString("x2")));

        /// <summary>
        /// Returns false when a 0xDF or 0xDE packet is refused, but throws for any other disallowed
        /// packet, which the callers' catch blocks turn into a dropped connection.
        /// </summary>
        bool Put(byte[] p)
        {
            // 0xDF lightbox packets go out only on a K99 link with the lightbox enabled and the
            // packet passing RkK99's check against the end offset chosen by SpaceOn.
            if (p != null && p.Length == 65 && p[1] == 0x55 && p[2] == 0xDF)
            {
                if (!Rk || !RkK99.Lightbox || !RkK99.DfAllowed(p, RkK99.BoxEnd(SpaceOn)))
                {
                    Log("拦下灯箱包");
                    return false;
                }
                stream!.Write(p);
                return true;
            }
            if (p != null && p.Length == 65 && p[1] == 0x55 && p[2] == 0xDE)
            {
                if (!Rk || !RkK99.DeAllowed(p))
                {
                    Log("拦下 DE 包");
                    return false;
                }
                stream!.Write(p);
                return true;
            }
            // Any other packet must be a 65-byte 0x55 report with a command in FlAlpha.Allowed;
            // without probing only 0xDD is accepted.
            if (p == null || p.Length != 65 || p[1] != 0x55 || !FlAlpha.Allowed.Contains(p[2]) || (!probe && p[2] != 0xDD))
                throw new InvalidOperationException("Alpha75 拦下不许发的包");
            // Bytes 6-7 hold the little-endian start offset and byte 5 the length: offset 336 with
            // 56 bytes reaches 392 and is refused for a 384-byte frame, while 48 bytes ends
            // exactly at 384 and passes.
            if (p[2] == 0xDD && (p[6] | p[7] << 8) + p[5] > ddBytes)
                throw new InvalidOperationException("拦下越界的 DD 包");
            stream!.Write(p);
            return true;
        }

        /// <summary>
        /// True for the K99 constructor (tag rk-k99-…, 336 bytes).
        /// </summary>
        bool Rk => ddBytes == 336 && tag.StartsWith("rk-k99");

        /// <summary>
        /// Reads reports until one starts 0xAA followed by cmd or ms elapses; unrelated reports are
        /// discarded and the match stays in rx.
        /// </summary>
        bool WaitReply(byte cmd, int ms)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (true)
            {
                // Rounded up so a fraction of a millisecond left still gives a positive read
                // timeout instead of ending the wait early.
                int left = (int)Math.Ceiling((until - DateTime.UtcNow).TotalMilliseconds);
                if (left <= 0) return false;
                stream!.ReadTimeout = left;
                int n;
                try { n = stream.Read(rx); }
                catch (TimeoutException) { return false; }
                if (n > 2 && rx[1] == 0xAA && rx[2] == cmd) return true;
            }
        }

        /// <summary>
        /// Discards up to 64 queued reports with a 1 ms timeout so Ask cannot take a stale reply to
        /// an earlier request as its answer.
        /// </summary>
        void Drain()
        {
            stream!.ReadTimeout = 1;
            for (int i = 0; i < 64; i++)
            {
                try { if (stream.Read(rx) <= 0) break; }
                catch { break; }
            }
        }

        /// <summary>
        /// Up to three attempts of 200 ms each; returns a copy of the reply so later reads into rx
        /// cannot overwrite it, or null after three timeouts or when Put refuses the packet.
        /// </summary>
        byte[]? Ask(byte[] p)
        {
            for (int i = 0; i < 3; i++)
            {
                Drain();
                if (!Put(p)) return null;
                if (WaitReply(p[2], 200)) return (byte[])rx.Clone();
            }
            return null;
        }

        /// <summary>
        /// Returns false while closed and last tried under a second ago, when the device cannot be
        /// found or opened, or when the probe throws.
        /// </summary>
        bool EnsureOpen()
        {
            if (stream != null) return true;
            // Send calls this every frame, so reopen attempts are throttled to one per second.
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
            lastTry = DateTime.UtcNow;
            try
            {
                stream = find()?.Open();
                if (stream != null) stream.WriteTimeout = 200;
            }
            catch { stream = null; }
            if (stream == null)
            {
                if (!loggedFail)
                {
                    loggedFail = true;
                    Log("找不到 / 打不开灯光接口(usagePage 1 / usage 0,要用 USB 线)");
                }
                return false;
            }
            loggedFail = false;
            // Fresh counters per connection so the 5 ms fallback and the 30 s statistics see only
            // this connection.
            acks = miss = frames = 0;
            statAt = DateTime.UtcNow;
            // Probing links start at 50 ms per reply; others use ddAckMs.
            ackMs = probe ? 50 : ddAckMs;
            try
            {
                Log($"灯光接口已连上(测试版:0xDD 一帧 {Packets} 包,每包等 AA DD 回包;只发"
                    + (probe ? " 03 / 07 /" : "")
                    + " DD"
                    + (Rk ? (RkK99.Lightbox ? " / 灯箱 DF" : "") + (RkK99.SpacebarForce == null ? " / 判断固件用的只读 DE" : "") : "")
                    + ")");
                // Without probing, the identity map is restored and no 0x03 or 0x07 request is
                // sent, matching Put's 0xDD-only rule.
                if (!probe)
                {
                    perm = Enumerable.Range(0, 128).Select(v => new[] { v }).ToArray();
                    return true;
                }
                var info = Ask(FlAlpha.Pkt(3, 0, 0, null, 0, 384));
                Log("03 固件信息:" + (info != null ? Hex(info, 1, 32) : "没回包"));
                var table = new byte[384];
                int lost = 0;
                // Reads the 384-byte table in seven 56-byte requests at offsets 0 to 336, the last
                // one 48 bytes; payload starts at reply byte 9, and a lost chunk stays zero and is
                // counted.
                for (int off = 0; off < 384; off += 56)
                {
                    int n = Math.Min(56, 384 - off);
                    var r = Ask(FlAlpha.Pkt(7, n, off, null, 0, 384));
                    if (r != null) Array.Copy(r, 9, table, off, n);
                    else lost++;
                }
                Log($"07 默认键表(缺 {lost} 包):" + string.Concat(table.Select(b => b.ToString("x2"))));
                // LedTable gives key code to LED list, or null when the table does not fit;
                // Permute is called either way, and the null case is logged as using the key map's
                // fallback LED numbers.
                var t = FlAlpha.LedTable(table, keys);
                perm = FlAlpha.Permute(t, keys);
                if (t != null)
                {
                    // Keys the table did not cover, and keys lighting more than one LED, are
                    // logged to help calibration.
                    var unmatched = keys.Where(k => !t.ContainsKey(k.Code)).Select(k => k.Name).ToArray();
                    var multi = keys.Where(k => t.TryGetValue(k.Code, out var l) && l.Count > 1)
                                    .Select(k => k.Name + "=" + string.Join("/", t[k.Code])).ToArray();
                    Log($"按 07 键表配灯号:Esc = {t[41][0]}"
                        + (multi.Length != 0 ? ",一键多灯 " + string.Join(" ", multi) : "")
                        + $",对上 {keys.Length - unmatched.Length} / {keys.Length} 键"
                        + (unmatched.Length != 0 ? ",没对上(用后备灯号):" + string.Join(" ", unmatched) : ""));
                }
                else
                {
                    Log("07 键表读不到 / 不像,用键位表里的后备灯号("
                        + (tag.StartsWith("nuphy-") ? "NuPhy 是固件里的 07 默认表,没实测"
                           : ddBytes < 384 ? "RK K99 是 10-28 测试者读回的 07 表"
                           : tag == "rk-r87prov2" ? "RK R87 Pro V2 按排序编号,没实测"
                           : "大多借 ACE 75,没实测")
                        + ";可以在灯效窗口做灯位校准)");
                }
            }
            catch (Exception e)
            {
                Log("连上后读键表出错:" + e.Message);
                // A probe error drops the stream so the next call reopens from scratch.
                Drop();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Forgets per-connection state: the last frame, so the next frame goes out in full, and
        /// the firmware verdict, so it is probed again; perm is left for EnsureOpen to rebuild.
        /// </summary>
        void Drop()
        {
            try { stream?.Dispose(); } catch { }
            stream = null;
            prev = null;
            patched = null;
            probeTries = probeMiss = 0;
        }

        /// <summary>
        /// A forced setting wins; otherwise the probed verdict, with undecided treated as off.
        /// </summary>
        bool SpaceOn => RkK99.SpacebarForce ?? patched.GetValueOrDefault();

        /// <summary>
        /// Returns false only when the device is not open or a send throws; an unchanged frame that
        /// is skipped still returns true.
        /// </summary>
        public bool Send(byte[] rgb)
        {
            if (!EnsureOpen()) return false;
            try
            {
                var data = new byte[384];
                // rgb holds 3 bytes per logical key; each key's colour goes to every LED perm
                // assigns it, e.g. key 5 with perm[5] = {5, 90} fills bytes 15-17 and 270-272.
                for (int i = 0; i < Math.Min(128, rgb.Length / 3); i++)
                {
                    foreach (int led in perm[i])
                    {
                        data[led * 3] = rgb[i * 3];
                        data[led * 3 + 1] = rgb[i * 3 + 1];
                        data[led * 3 + 2] = rgb[i * 3 + 2];
                    }
                }
                // An identical frame is skipped for up to 0.3 s (0.1 s with AlwaysFull), then
                // resent.
                if (prev != null && data.AsSpan().SequenceEqual(prev)
                    && (DateTime.UtcNow - prevAt).TotalSeconds < (AlwaysFull ? 0.1 : 0.3))
                    return true;

                // Every chunk is written on the first frame after opening, with AlwaysFull, or
                // once 0.3 s passed since the last full frame, so a chunk whose write was missed
                // is rewritten within about that time.
                bool full = AlwaysFull || prev == null || (DateTime.UtcNow - fullAt).TotalSeconds >= 0.3;
                var old = prev;
                // Cleared while writing so a frame that throws partway leaves no baseline and the
                // next frame goes out in full.
                prev = null;
                for (int off = 0; off < ddBytes; off += 56)
                {
                    int n = Math.Min(56, ddBytes - off);
                    // Delta example: with 384 bytes and only byte 100 changed, only the chunk at
                    // offset 56 is written.
                    if (full || !old.AsSpan(off, n).SequenceEqual(data.AsSpan(off, n)))
                    {
                        Put(FlAlpha.Pkt(0xDD, n, off, data, off, ddBytes));
                        // A missing reply only counts as a miss; the frame continues.
                        if (WaitReply(0xDD, ackMs)) acks++;
                        else miss++;
                    }
                }
                // K99 only: lightbox packets follow the key frame, then the firmware probe may
                // run.
                if (Rk)
                {
                    if (RkK99.Lightbox) SendBox(rgb);
                    ProbePatch(data);
                }
                frames++;
                prev = data;
                prevAt = DateTime.UtcNow;
                if (full) fullAt = prevAt;

                // If no reply arrived across three frames' worth of packets (21 for 384 bytes),
                // each packet waits only 5 ms from then on; ackMs stays 5 until the next open, so
                // this switch is made once per connection.
                if (acks == 0 && miss >= Packets * 3 && ackMs > 5)
                {
                    ackMs = 5;
                    Log("连发 3 帧都没收到 AA DD 回包,改成每包只等 5ms");
                }
                double secs = (DateTime.UtcNow - statAt).TotalSeconds;
                // Every 30 s logs frame rate and reply counts with StatNote appended, then
                // restarts the counts.
                if (secs >= 30)
                {
                    Log($"30 秒 {frames} 帧({frames / secs:0.0} 帧/秒),回包 {acks} / 没等到 {miss}{StatNote}");
                    frames = acks = miss = 0;
                    statAt = DateTime.UtcNow;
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

        /// <summary>
        /// Decides whether K99 firmware echoes pushed data on a 0xDE read: at most once a second,
        /// from the third frame on, at most 8 attempts, and never when SpacebarForce is set.
        /// </summary>
        void ProbePatch(byte[] data)
        {
            if (RkK99.SpacebarForce.HasValue || patched.HasValue || probeTries >= 8
                || (DateTime.UtcNow - probeAt).TotalSeconds < 1 || frames < 2)
                return;
            // Needs a lit first chunk, since those 56 bytes are what the reply is compared with.
            bool lit = false;
            for (int i = 0; i < 56; i++)
            {
                if (data[i] != 0) { lit = true; break; }
            }
            if (!lit) return;
            probeAt = DateTime.UtcNow;
            probeTries++;
            var r = Ask(RkK99.DePkt());
            if (r == null || r.Length < 65)
                Log($"判断固件:DE 没回包(第 {probeTries} 次)");
            else if (r.AsSpan(9, 56).SequenceEqual(data.AsSpan(0, 56)))
            {
                patched = false;
                Log("判断固件:读回和推的一致 → 原版固件,空格下灯带不发(只有上方灯条)");
            }
            else
            {
                // Mismatches accumulate across attempts and are reset only by Drop; the second one
                // decides patched firmware, and a missing reply counts toward neither verdict.
                probeMiss++;
                if (probeMiss >= 2)
                {
                    patched = true;
                    Log($"判断固件:读回连续 {probeMiss} 次和推的不一致 → 补丁固件,空格下灯带也发");
                }
            }
            // Eight attempts without a verdict fall back to original firmware.
            if (!patched.HasValue && probeTries >= 8)
            {
                patched = false;
                Log("判断固件:8 次没判出来,按原版处理");
            }
        }

        /// <summary>
        /// Slot lists (49 slots, 50 for the spacebar strip) are computed once and kept across
        /// reconnects; the rest of the frame's 0xDF chunks are skipped at the first one DfPkt does
        /// not build or Put refuses.
        /// </summary>
        void SendBox(byte[] rgb)
        {
            boxSlots ??= RkK99.BoxSlots(keys, false, 49);
            spaceSlots ??= RkK99.BoxSlots(keys, true, 50);
            bool space = SpaceOn;
            int end = RkK99.BoxEnd(space);
            var box = RkK99.BuildBox(rgb, boxSlots, spaceSlots, space, RkK99.SpaceReverse);
            int got = 0, sent = 0;
            foreach (var (start, len) in RkK99.DfChunks(space))
            {
                // Chunk starts are device offsets; start - 336 is passed as the position inside
                // box.
                var p = RkK99.DfPkt(start, box, start - 336, len, end);
                if (p == null || !Put(p)) return;
                sent++;
                // The 20 ms per-chunk wait only feeds the one-time log count; a missing reply does
                // not stop the frame.
                if (WaitReply(0xDF, 20)) got++;
            }
            if (!boxLogged)
            {
                boxLogged = true;
                Log($"灯箱(上方灯条)开着:每帧 DD 后补发 DF {sent} 包(49 颗,取最上面一排的颜色),第一帧回包 {got} / {sent}"
                    + (space ? ";空格下灯带(补丁固件)也发" : ""));
            }
        }

        /// <summary>
        /// Closes without writing any lighting effect, so the keyboard may keep showing the last
        /// frame.
        /// </summary>
        public void Release()
        {
            if (stream != null) Log("停止发送(不写灯效;如果键盘停在最后一帧,按 Fn 切一下灯效或拔插 USB)");
            Drop();
        }

        /// <summary>
        /// Same as Release without the log line.
        /// </summary>
        public void Reset() => Drop();
    }
}
