using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    // MAX102 现阶段只用 Peldera RAM v1 实验模式：退出官方驱动后单次推 Peldera 前，
    // 先按内存里暂存的完整指纹核对；任何 I/O 错误都关闭这次连接，不接触键盘板。
    sealed class Max102PelderaLink : IFrameLink
    {
        static void Log(string s) => TicktypeEvo75.Log("[max102-peldera] " + s);
        HidStream stream;
        Max102PelderaSession session;
        readonly object gate = new object();
        DateTime lastTry = DateTime.MinValue;
        bool blocked, operating, releasePending, ownsLease;

        // 官方驱动停止后的主机等待不能无限增加；键盘入口软静止立刻释放或重试。
        public bool TypingYieldUsesActivity => true;
        public bool Connected { get; private set; }
        // 打字让步时降到 20 Hz，平时约 30 Hz。
        public int FrameMs => TypingYieldWindow.Active("weikav-max102-peldera") ? 50 : 34;
        public string OfflineNote => !blocked && !Max102PelderaFaultGate.Shared.Blocked
            ? "仅支持 MAX102 有线和 Peldera RAM v1 实验固件；退出官方驱动并打开背光；尚未实机验证"
            : "灯光恢复未确认，请将键盘断电重连并重启 Peldera；已停止自动接管";

        /// <summary>
        /// Prepends report ID 0 to make a 33-byte report, and refuses any request the session
        /// whitelist rejects, so only checked packets reach the board. A reply must be 33 bytes
        /// with ID 0, and the 32 bytes after the ID are returned.
        /// </summary>
        byte[] Io(byte[] q, bool reply)
        {
            if (stream == null || !Max102PelderaSession.Allowed(q, reply))
                throw new InvalidOperationException("Neon75 transport");
            var report = new byte[33];
            Array.Copy(q, 0, report, 1, 32);
            stream.Write(report);
            if (!reply) return null;
            var answer = new byte[33];
            if (stream.Read(answer) != 33 || answer[0] != 0)
                throw new InvalidOperationException("Unexpected Neon75 report size/ID");
            return answer[1..];
        }

        /// <summary>
        /// Saved is cleared only by a successful Restore. Closing while it is still set leaves the
        /// board's lighting unconfirmed, so this link and the process-wide gate stay blocked from
        /// then on.
        /// </summary>
        void Close()
        {
            if (session?.Saved != null)
            {
                blocked = true;
                Max102PelderaFaultGate.Shared.Trip();
            }
            Connected = false;
            session = null;
            try { stream?.Dispose(); } catch { }
            stream = null;
            // The lease is given back only by the link that acquired it. Identify never acquires
            // one.
            if (ownsLease)
            {
                ownsLease = false;
                Max102PelderaFaultGate.Shared.Relinquish();
            }
        }

        /// <summary>
        /// Probes with a throwaway link that takes no lease and only reads capabilities. Saved
        /// stays null, so the Close in finally never trips the gate.
        /// </summary>
        public static bool Identify(HidDevice device)
        {
            var link = new Max102PelderaLink();
            try
            {
                link.Attach(device).Capabilities();
                return true;
            }
            catch { return false; }
            finally { link.Close(); }
        }

        /// <summary>
        /// A 1 ms read timeout drains up to 64 stale input reports, so the first reply read belongs
        /// to the first request. The timeout then returns to 300 ms.
        /// </summary>
        Max102PelderaSession Attach(HidDevice device)
        {
            stream = device.Open();
            stream.WriteTimeout = 300;
            stream.ReadTimeout = 1;
            // 先清掉残留的输入报告。
            var buf = new byte[33];
            for (int i = 0; i < 64; i++)
            {
                try { if (stream.Read(buf) <= 0) break; }
                catch (TimeoutException) { break; }
            }
            stream.ReadTimeout = 300;
            return new Max102PelderaSession(
                Max102Peldera.Map.Item1.Select(k => (k.Slot, k.Code > 0 ? k.Code : k.Name == "Fn" ? 0xF101 : 0)).ToArray(),
                Io);
        }

        void Open()
        {
            // The lease is taken before anything can throw. If a later step fails, ownsLease is
            // already set, so Close in Send's catch hands it back.
            if (!Max102PelderaFaultGate.Shared.Acquire())
                throw new InvalidOperationException("Neon75 session already owned or faulted");
            ownsLease = true;
            var d = Max102Peldera.Find() ?? throw new InvalidOperationException("Neon75 Extreme single-mode verified interface not found");
            session = Attach(d);
            session.Begin();
            Connected = true;
            Log("MAX102 LMAX v1 / 原厂镜像指纹两次核对通过；启用 RAM 完整帧通道；未实机验证");
        }

        public bool Send(byte[] input)
        {
            // A frame is 115 LEDs × 3 = 345 bytes. Longer input is cut to that size and shorter
            // input is refused.
            if (input != null && input.Length > 345) input = input[..345];
            lock (gate)
            {
                // The lock is re-entrant on the same thread, so the operating flag is what stops
                // re-entry, for example a Release arriving during a send.
                if (operating || blocked || Max102PelderaFaultGate.Shared.Blocked || input == null || input.Length != 345)
                    return false;
                operating = true;
                try
                {
                    if (session == null)
                    {
                        // Reconnect attempts are limited to one every 3 seconds.
                        if ((DateTime.UtcNow - lastTry).TotalSeconds < 3) return false;
                        lastTry = DateTime.UtcNow;
                        Open();
                    }
                    session.Send(input);
                    return true;
                }
                catch (Exception e)
                {
                    Log("停止推流：" + e.Message + "；未确认恢复时请重新上电");
                    try { session?.Restore(); } catch { }
                    // Block only if frames may have been written and were not restored.
                    blocked = session?.Saved != null;
                    if (blocked) Max102PelderaFaultGate.Shared.Trip();
                    Close();
                    return false;
                }
                finally
                {
                    operating = false;
                    // A Release that arrived during the send was deferred. It runs here after
                    // operating is cleared, so it is not deferred again.
                    if (releasePending)
                    {
                        releasePending = false;
                        Release();
                    }
                }
            }
        }

        public void Release()
        {
            lock (gate)
            {
                if (operating) { releasePending = true; return; }
                operating = true;
                try
                {
                    try { session?.Restore(); }
                    catch (Exception e)
                    {
                        // A failed restore blocks permanently. Close would also trip the gate,
                        // because Saved is still set.
                        blocked = true;
                        Max102PelderaFaultGate.Shared.Trip();
                        Log("原灯光恢复未确认：" + e.Message + "；请将键盘断电重连并重启 Peldera，未发送 SAVE 或升级命令");
                    }
                    Close();
                }
                finally
                {
                    operating = false;
                    releasePending = false;
                }
            }
        }
    }

    /// <summary>
    /// Every operation is serialized and throws on any mismatch. Saved means a frame may be on the
    /// board; Uncertain means a write cycle did not complete.
    /// </summary>
    sealed class Max102PelderaSession
    {
        public delegate byte[] Exchange(byte[] q, bool reply);
        readonly Exchange io;
        public static readonly byte[] Identity = Enumerable.Concat(new byte[] {
            0x40,0x4c,0x4d,0x41,0x58,0x01, 0x73,0x8c,0x7d,0x9c,
            0x43,0xd9,0x5f,0xd0,0x4c,0x94,0x06,0x13,0x01
        }, new byte[13]).ToArray();
        readonly object gate = new object();
        bool operating;
        ushort seq;
        public bool Active { get; private set; }
        public bool Uncertain { get; private set; }
        public bool? Saved { get; private set; }

        public Max102PelderaSession((int slot,int code)[] keys, Exchange io) => this.io = io;

        static void Require(bool p)
        {
            if (!p) throw new InvalidOperationException("MAX102 Peldera bridge mismatch");
        }
        public static byte[] Packet(params byte[] bytes)
        {
            Require(bytes.Length <= 32);
            return bytes.Concat(new byte[32 - bytes.Length]).ToArray();
        }
        /// <summary>
        /// Whitelist: 32 bytes, always expecting a reply. Trailing bytes must be zero. A 0x42 data
        /// packet carries start q[3] and count q[4] (1..8) with start+count ≤ 115, and 3 bytes per
        /// LED after a 5-byte header. Example: start 112, count 3 uses bytes 5..13, and 14..31 must
        /// be zero.
        /// </summary>
        public static bool Allowed(byte[] q, bool reply)
        {
            if (!reply || q == null || q.Length != 32) return false;
            if (q[0] == 0x40) return q.Skip(1).All(x => x == 0);
            if (new byte[] { 0x41, 0x43, 0x44 }.Contains(q[0]))
                return q[3..7].SequenceEqual(new byte[] { 0x4c, 0x4d, 0x41, 0x58 }) && q.Skip(7).All(x => x == 0);
            if (q[0] == 0x42 && q[4] > 0 && q[4] <= 8 && q[3] + q[4] <= 115)
                return q.Skip(5 + q[4] * 3).All(x => x == 0);
            return false;
        }
        T Operation<T>(Func<T> f)
        {
            lock (gate)
            {
                Require(!operating);
                operating = true;
                try { return f(); } finally { operating = false; }
            }
        }
        byte[] Read(byte[] q)
        {
            Require(Allowed(q, true));
            var a = io(q, true);
            Require(a != null && a.Length == 32);
            // The identity reply must match Identity exactly. Any other reply must echo the
            // opcode, 0 and both sequence bytes, then be all zero.
            if (q[0] == 0x40) Require(a.SequenceEqual(Identity));
            else Require(a.Take(4).SequenceEqual(new[] { q[0], (byte)0, q[1], q[2] }) && a.Skip(4).All(x => x == 0));
            return a;
        }
        public byte[] Capabilities() => Operation(() => Read(Packet(0x40)));
        public void Begin() => Operation(() => {
            Require(!Active && Saved == null && !Uncertain);
            // The identity is read twice before any frame is allowed.
            Read(Packet(0x40)); Read(Packet(0x40));
            Active = true; return true;
        });
        byte[] Control(byte op) => Packet(op, (byte)seq, (byte)(seq >> 8), 0x4c, 0x4d, 0x41, 0x58);
        public void Send(byte[] rgb) => Operation(() => {
            Require(Active && !Uncertain && rgb != null && rgb.Length == 345);
            // Every logical frame begins a new checked write cycle with a fresh sequence number.
            seq++;
            // Both flags are set before the first write. A throw midway leaves Uncertain true, so
            // Restore refuses and the caller blocks.
            Saved = true; Uncertain = true;
            Read(Control(0x41));
            // 115 LEDs in chunks of 8 give 15 packets; the last covers LEDs 112..114. seq is sent
            // low byte first and wraps from 65535 to 0.
            for (int i = 0; i < 115; i += 8) {
                int n = Math.Min(8, 115 - i);
                Read(Packet(new byte[] { 0x42, (byte)seq, (byte)(seq >> 8), (byte)i, (byte)n }
                    .Concat(rgb[(i*3)..((i+n)*3)]).ToArray()));
            }
            Read(Control(0x43));
            Uncertain = false;
            return true;
        });
        public void Restore() => Operation(() => {
            // Cleared first, so no further Send is accepted even if the restore below fails. With
            // nothing written, restore is a no-op.
            Active = false;
            if (Saved == null) return true;
            Require(!Uncertain);
            Uncertain = true;
            Read(Control(0x44));
            Uncertain = false; Saved = null;
            return true;
        });
    }
    /// <summary>
    /// One per process. At most one owner holds the lease at a time. Nothing clears faulted once it
    /// is tripped.
    /// </summary>
    sealed class Max102PelderaFaultGate
    {
        public static readonly Max102PelderaFaultGate Shared = new Max102PelderaFaultGate();
        readonly object gate = new object();
        bool faulted, owned;
        public bool Blocked { get { lock (gate) return faulted; } }
        public bool Acquire()
        {
            lock (gate) {
                if (faulted || owned) return false;
                owned = true;
                return true;
            }
        }
        public void Relinquish() { lock (gate) owned = false; }
        public void Trip() { lock (gate) faulted = true; }
    }
    static class MchoseK87S
    {
        public const string Id = "mchose-k87s-rx", Product = "MCHOSE K87S 2.4G";
        public const string Hint = "K87S 2.4G 测试支持；先退出 M HUB。仅控制按键灯，停止恢复及真正断电仍待实机确认。";
        public static bool NameOk(string s) => string.Equals((s ?? "").Trim(), Product, StringComparison.OrdinalIgnoreCase);
        public static HidDevice Find()
        {
            foreach (var x in DeviceList.Local.GetHidDevices(MCHOSE.Vid, MCHOSE.Pid))
                try
                {
                    // Only interfaces with 65-byte input and output reports (ID + 64) and the
                    // expected product name pass.
                    if (x.GetMaxInputReportLength() != 65 || x.GetMaxOutputReportLength() != 65 ||
                        !HidProbe.Check(Id, x, d => NameOk(d.GetProductName()), 1500))
                        continue;
                    var d = x.GetReportDescriptor();
                    // 独立数据、反馈和维护接口都不是灯光传输口；必须有同一接口
                    // 上 0/65 字节的 Input 与 Output HID 报告。
                    if (!d.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0x10000u)) ||
                        !d.InputReports.Any(r => r.ReportID == 0 && r.Length == 65) ||
                        !d.OutputReports.Any(r => r.ReportID == 0 && r.Length == 65))
                        continue;
                    return x;
                }
                catch { }
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        // 0x200E 是有线独立 HID 身份；2.4G 不猜它。
        public static bool Wired() => HidFind.Present(0x3837, 0x200E);

        public static readonly (KeySlot[] keys, (int, int)[] map) Map = CMK87.Load("mchose_k87s_map.json");
        public static readonly Board Board = new Board {
            Id = Id, Title = "迈从 K87S · 2.4G · 测试", P = "lights.mchose-k87s-rx.",
            DeviceTag = "VID_3837&PID_3033",
            InputProduct = NameOk,
            Keys = Map.keys, Leds = 128, Present = Present,
            MakeLink = () => new K87SRxLink()
        };
    }

    // 2.4G 0x55/0xdd：384B LED，48B 分包（共 8 包）。
    // 只发 LED 工作帧。
    static class K87SRxProtocol
    {
        public static readonly int[] Slots = {
            0,1,2,3,4,5,6,7,8,9,10,11,13,14,16,17,
            18,19,20,21,22,24,25,26,27,28,29,30,32,33,34,35,
            36,38,39,40,41,42,43,44,45,47,48,49,50,51,52,53,
            56,57,58,59,60,61,64,65,66,67,68,69,72,73,74,75,
            76,77,80,81,82,83,84,85,86,87,88,89,90,91,92,93,
            95,96,97,98,101,104,105,106,107,108,109
        };
        /// <summary>
        /// Only listed slots are copied, and every other LED is sent dark. 384 bytes / 48 = 8
        /// packets. The offset is little-endian in bytes 5..6, the payload is in bytes 8..55, and
        /// byte 3 is the low byte of the sum of bytes 4..63. Example: offset 336 gives p[5]=0x50,
        /// p[6]=0x01.
        /// </summary>
        public static byte[][] Packets(byte[] rgb)
        {
            var led = new byte[128 * 3];
            foreach (int s in Slots)
                if (rgb.Length > s * 3 + 2) Array.Copy(rgb, s * 3, led, s * 3, 3);
            var list = new List<byte[]>();
            for (int off = 0; off < 128 * 3; off += 48)
            {
                var p = new byte[64];
                p[0] = 0x55; p[1] = 0xdd; p[4] = 48; p[5] = (byte)off; p[6] = (byte)(off >> 8);
                Array.Copy(led, off, p, 8, 48);
                p[3] = (byte)(p.Skip(4).Sum(x => x) & 0xff);
                list.Add(p);
            }
            return list.ToArray();
        }
        /// <summary>
        /// Rechecks the layout Packets builds: a 48-byte payload on a 48-aligned offset no higher
        /// than 336, zero tail, and a matching checksum.
        /// </summary>
        public static bool Allowed(byte[] p)
        {
            return p != null && p.Length == 64 && p[0] == 0x55 && p[1] == 0xdd && p[2] == 0 &&
                   p[4] == 48 && p[7] == 0 && (p[5] | (p[6] << 8)) % 48 == 0 && (p[5] | (p[6] << 8)) <= 128 * 3 - 48 &&
                   p.Skip(56).All(x => x == 0) && p[3] == (byte)(p.Skip(4).Sum(x => x) & 0xff);
        }
        public static bool Send(byte[] rgb, Func<byte[], bool> send, Action pause)
        {
            // Stops at the first refused or failed packet and pauses 5 ms between packets. A
            // partial frame may remain on the board.
            foreach (var p in Packets(rgb)) { if (!Allowed(p) || !send(p)) return false; pause(); }
            return true;
        }
    }
    sealed class K87SRxLink : IFrameLink
    {
        HidStream stream;
        readonly object gate = new object();
        DateTime retry, yieldCheck;
        bool yielding;
        // 官方驱动短停后的传输等待不能无限增加；键盘入口软静止立刻释放或重试。
        public bool TypingYieldUsesActivity => true;
        public bool Connected => stream != null;
        public int FrameMs => TypingYieldWindow.Active("mchose-k87s-rx") ? 67 : 34; // 15Hz fallback / 30Hz
        public bool Send(byte[] rgb)
        {
            lock (gate)
            {
                try
                {
                    // 每秒检查一次有线连接；接上有线时让出。
                    if (DateTime.UtcNow >= yieldCheck) {
                        yieldCheck = DateTime.UtcNow.AddSeconds(1);
                        yielding = MchoseK87S.Wired();
                    }
                    if (yielding) { Drop(); return false; }
                    if (stream == null)
                    {
                        if (DateTime.UtcNow < retry) return false;
                        retry = DateTime.UtcNow.AddSeconds(1);
                        var d = MchoseK87S.Find(); if (d == null) return false;
                        stream = d.Open(); stream.WriteTimeout = 200;
                    }
                    // Each 64-byte packet gets report ID 0 in front before the write.
                    return K87SRxProtocol.Send(rgb, p => { var r = new byte[65]; p.CopyTo(r, 1); stream.Write(r); return true; },
                                               () => Delay.Ms(5));
                }
                catch { Drop(); return false; }
            }
        }
        /// <summary>
        /// Dropping also pushes the next reconnect out by one second.
        /// </summary>
        void Drop() { try { stream?.Dispose(); } catch { } stream = null; retry = DateTime.UtcNow.AddSeconds(1); }
        public void Release() { lock (gate) Drop(); }
    }
}
