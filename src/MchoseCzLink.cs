/*
 * Opens a keyboard's key-remap HID interface and exchanges fixed 64-byte command packets with it.
 * Open must run first: it finds the device, opens the stream and sizes the shared read buffer, and
 * every later call goes through Transact on that stream. Reads are split into 56-byte chunks, and
 * each chunk is one Transact whose reply must match the command, offset and length. Dispose clears
 * the stream, so any later call throws NoDevice.
 */
using HidSharp;

namespace DeviceBattery {

    /// <summary>
    /// 麦科 8020 系键盘的改键通道(有线 / 2.4G / 8K 接收器)。
    /// </summary>
    internal sealed class MchoseCzLink : IDisposable
    {
        /// <summary>
        /// The model supplies the vendor and product IDs, the optional wired PID and receiver-name
        /// filter, and the title used in messages.
        /// </summary>
        private readonly MchoseCzModel m;
        private HidStream? s;
        /// <summary>
        /// Allocated by Open and reused by every read, so each reply is copied out before the next
        /// read.
        /// </summary>
        private byte[] rbuf = null!;

        public string Serial { get; private set; } = "";
        public string Product { get; private set; } = "";
        public Action<string> Log = _ => { };

        public MchoseCzLink(MchoseCzModel model) { m = model; }

        /// <summary>
        /// 按 VID / PID 找改键接口:先 usage 0x10000,再 0xFF000001,最后 65 字节输入报告。
        /// </summary>
        public static HidDevice? FindDevice(MchoseCzModel m)
        {
            // The three lookups run in order and the first device found wins.
            HidDevice? Scan(int pid, Func<HidDevice, bool>? w = null)
            {
                return OnboardHid.Find(m.Vid, pid, 0x10000, where: w)
                    ?? OnboardHid.Find(m.Vid, pid, 0xFF000001, where: w)
                    ?? OnboardHid.Find(m.Vid, pid, outLen: 65, where: w);
            }
            // 自己那根线插着时不认接收器。
            if (m.WiredPid is int wired && Scan(wired) != null) return null;
            // With RxLike set, only devices whose product name contains that text (any case) are
            // accepted.
            if (m.RxLike is string rx)
                return Scan(m.Pid, d => OnboardHid.Name(d).Contains(rx, StringComparison.OrdinalIgnoreCase));
            return Scan(m.Pid);
        }

        public void Open()
        {
            var d = FindDevice(m) ?? throw OnboardException.NoDevice(m.Title);
            try { s = d.Open(); } catch { throw OnboardException.OpenFailed(); }
            // The short read timeout lets Transact's loop recheck its own deadline; the
            // TimeoutException is swallowed there.
            s.ReadTimeout = 50;
            s.WriteTimeout = 500;
            // At least 65 bytes, so a report ID plus a full 64-byte reply always fits.
            rbuf = new byte[Math.Max(65, d.GetMaxInputReportLength())];
            Product = OnboardHid.Name(d);
            // If reading the serial fails, Serial stays empty.
            try { Serial = d.GetSerialNumber() ?? ""; } catch { }
            Log?.Invoke($"[改键] 打开 {m.Title}({Product})");
        }

        public void Dispose()
        {
            try { s?.Dispose(); } catch { }
            // Nulling the stream makes Dispose safe to repeat.
            s = null;
        }

        /// <summary>64 字节命令包发出去,等匹配的应答;最多发三次。</summary>
        private byte[] Transact(byte[] pkt, byte cmd, int offset, int len)
        {
            var dev = s ?? throw OnboardException.NoDevice(m.Title);
            // A packet must be 64 bytes, start with 0x55, and carry a command byte that is in
            // Allowed and not in Forbidden.
            if (pkt == null || pkt.Length != 64 || pkt[0] != 0x55
                || !MchoseKeymap.Allowed.Contains(pkt[1]) || MchoseKeymap.Forbidden.Contains(pkt[1]))
                throw OnboardException.Refused("命令不在白名单");
            // Byte 0 stays 0 as the report ID, followed by the 64 packet bytes.
            var frame = new byte[65];
            Array.Copy(pkt, 0, frame, 1, 64);
            // Each attempt rewrites the frame and waits 800 ms, or 1500 ms when a receiver filter
            // is set. Replies that do not match are dropped.
            for (int ask = 0; ask < 3; ask++)
            {
                try { dev.Write(frame); }
                catch (Exception ex) { throw OnboardException.SendFailed(ex.Message); }
                var until = DateTime.UtcNow.AddMilliseconds(m.RxLike == null ? 800 : 1500);
                while (DateTime.UtcNow < until)
                {
                    int n;
                    try { n = dev.Read(rbuf); }
                    catch (TimeoutException) { continue; }
                    catch (Exception ex) { throw OnboardException.SendFailed(ex.Message); }
                    // A read of one byte or less holds only the report ID.
                    if (n <= 1) continue;
                    var rep = rbuf.AsSpan(1, n - 1).ToArray();   // 去掉报告号
                    if (MchoseKeymap.Matches(rep, cmd, offset, len)) return rep;
                }
            }
            // Reached only after three attempts have gone without a matching reply.
            throw OnboardException.Timeout($"cmd {cmd} offset {offset}");
        }

        /// <summary>读一层 128 个键(每键 3 字节,56 字节一包),当前层 / 默认层。</summary>
        public MKKey[] ReadLayer(int profile, int layer, bool defaults)
        {
            if (profile is < 0 or >= 4 || layer is < 0 or >= 4) throw OnboardException.Refused("层号越界");
            // Command 7 reads the default layer and command 8 the current one.
            byte cmd = defaults ? (byte)7 : (byte)8;
            int off = MchoseKeymap.LayerOffset(profile, layer);
            // 128 keys × 3 bytes; fetched as six 56-byte chunks and a final 48-byte one.
            const int size = 384;
            var data = new List<byte>(size);
            while (data.Count < size)
            {
                int ask = Math.Min(56, size - data.Count);
                byte[] pkt = MchoseKeymap.Packet(cmd, off + data.Count, null, ask)
                    ?? throw OnboardException.Refused("组包失败");
                var rep = Transact(pkt, cmd, off + data.Count, ask);
                // Byte 4 echoes the payload length and the payload starts at byte 8.
                if (rep[4] != ask || rep.Length < 8 + ask)
                    throw OnboardException.Timeout($"应答长度 {rep[4]},应为 {ask}");
                data.AddRange(rep.AsSpan(8, ask).ToArray());
            }
            // Key k takes bytes 3k, 3k+1 and 3k+2.
            return Enumerable.Range(0, 128)
                .Select(k => new MKKey(data[k * 3], data[k * 3 + 1], data[k * 3 + 2])).ToArray();
        }

        /// <summary>只读查询(3 / 4 / 12),按 56 字节一包读 length 字节。</summary>
        public byte[] ReadRaw(byte cmd, int length)
        {
            if (cmd is not 3 and not 4 and not 12) throw OnboardException.Refused("ReadRaw 只读 3 / 4 / 12");
            var data = new List<byte>();
            for (int off = 0; off < length;)
            {
                int ask = Math.Min(56, length - off);
                byte[] pkt = MchoseKeymap.Packet(cmd, off, null, ask) ?? throw OnboardException.Refused("组包失败");
                var rep = Transact(pkt, cmd, off, ask);
                // Only min(got, ask) bytes are kept. For example, length 120 asks for 56, 56 and
                // then 8.
                int got = rep[4];
                if (got <= 0 || rep.Length < 8 + got)
                    throw OnboardException.Timeout($"cmd {cmd} 应答长度 {got}");
                data.AddRange(rep.AsSpan(8, Math.Min(got, ask)).ToArray());
                if (got < ask)
                {
                    // 其它命令短包 = 读完了;宏区是固定字节数,短包不能当全
                    if (cmd != 12) break;
                    throw OnboardException.Timeout("宏区短包");
                }
                off += ask;
            }
            return data.ToArray();
        }

        /// <summary>
        /// 板载配置个数(cmd 4,第 1 字节),超过 4 个不认。
        /// </summary>
        public (int Count, byte[] Raw) ProfileCount()
        {
            // Byte 1 of the cmd 4 reply is the count. A count of 0 is reported as 1.
            var raw = ReadRaw(4, 56);
            if (raw.Length < 2) throw OnboardException.Refused("cmd 4 应答太短,读不出板载配置个数");
            if (raw[1] > 4) throw OnboardException.Refused($"cmd 4 说有 {raw[1]} 个板载配置,超出 4,不认");
            return (Math.Max(1, (int)raw[1]), raw);
        }

        /// <summary>写一个普通键(cmd 9,3 字节)。</summary>
        public void WriteKey(int profile, int layer, int index, MKKey old, MKKey nw)
        {
            if (profile is < 0 or >= 4 || layer is < 0 or >= 4 || index is < 0 or >= 128)
                throw OnboardException.Refused("键号越界");
            // Both the old and the new value must be editable keys.
            if (!old.Editable || !nw.Editable)
                throw OnboardException.Refused($"键 {index} 不是普通键 / 多媒体键,不写");
            int addr = MchoseKeymap.KeyOffset(profile, layer, index);
            // The packet is built with length argument 0, but the reply is matched with length 3.
            var pkt = MchoseKeymap.Packet(9, addr, nw.Bytes, 0) ?? throw OnboardException.Refused("组包失败");
            // Logged before sending, so the line appears even if the write then fails.
            Log?.Invoke($"[改键] {m.Title} 写 配置 {profile + 1} 层 {layer + 1} 键 {index}:{old} → {nw}");
            Transact(pkt, 9, addr, 3);
        }
    }
}
