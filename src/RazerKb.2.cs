/*
 * Builds, validates and sends lighting commands for a set of Razer keyboard models described by a
 * static Model table. Every command is a 90-byte packet made by Packet, and the
 * Allowed/AllowedRoll whitelist gates what may be sent. Frame turns a row-major RGB canvas into
 * one row packet per keyboard row, then a closing effect packet. RestorePacket rebuilds an
 * effect-set packet from a device reply. Find picks the HID interface to talk to, and Boards wraps
 * each model for the rest of the program.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HidSharp;

namespace DeviceBattery
{
    // 雷蛇键盘灯效：90 字节 HID 包，前 8 字节帧头 + 80 字节 payload，CRC 为 byte2..87 的异或。
    internal static class RazerKb {
        /// <summary>
        /// Rows and Cols give the LED grid that Frame and the whitelist use. RollTid switches
        /// validation to AllowedRoll and changes the row packet size and the closing packet.
        /// </summary>
        public sealed record Model(int Pid, string Id, string Title, int Rows, int Cols, int MaxLeds, string Map, byte[] Tids = null, int Iface = 3, uint Usage = 0x000C_0001, bool RollTid = false, string HintText = null)
        {
            /// <summary>
            /// Models that give no Tids fall back to the order 0x1F, then 0x3F.
            /// </summary>
            public byte[] TidOrder => Tids ?? [0x1F, 0x3F];
        }
        /// <summary>
        /// Boards is built from this array in the same order, so the first entry is also the
        /// default Board.
        /// </summary>
        public static readonly Model[] Models = [
            new Model(0x02A7, "razer-v3pro-tkl", "雷蛇猎魂光蛛 V3 Pro TKL", 6, 22, 128, "razer_v3pro_tkl_map.json"),
            new Model(0x0292, "razer-dsv2pro", "雷蛇噬魂金蝎 V2 Pro · 测试", 6, 22, 132, "razer_dsv2pro_map.json", Tids:[0x3F, 0x1F]),
            new Model(0x0295, "razer-dsv2", "雷蛇噬魂金蝎 V2 · 测试", 6, 22, 132, "razer_dsv2pro_map.json", Tids:[0x3F, 0x1F]),
            new Model(0x0298, "razer-dsv2pro-tkl", "雷蛇噬魂金蝎 V2 Pro TKL · 测试", 6, 17, 102, "razer_dsv2pro_tkl_map.json", Tids:[0x3F, 0x1F]),
            new Model(0x02B1, "razer-v3x-tkl", "雷蛇猎魂光蛛 V3 X TKL · 测试", 6, 18, 108, "razer_v3x_tkl_map.json", Iface: 2, Usage: 0x0001_0002),
            new Model(0x02B3, "razer-bw-v4pro75", "雷蛇 黑寡妇蜘蛛 V4 Pro · 测试", 6, 18, 108, "razer_bw_v4pro_map.json", Tids:[0x80], RollTid:true,
                HintText: RazerKb.BwV4ProHint),
        ];
        public const int Vid = 0x1532;
        public const string Id = "razer-v3pro-tkl";
        public const string Hint = "只支持插线；Windows 先退出 Razer Synapse（托盘和 Razer 开头的后台服务都要停）。灯位不对的话请用校准";
        public const string BwV4ProHint = "只支持插线，2.4G 接收器和蓝牙不支持；" + "Windows 必须先彻底退出 Razer Synapse（托盘里退出，再把 Razer 开头的后台服务都停掉），" + "然后拔插一次 USB 线。停止后键盘停在最后一帧，拔插 USB 回原灯效。灯位不对的话请用校准";
        /// <summary>
        /// An unknown id, or a model without HintText, gets the general Hint.
        /// </summary>
        public static string HintFor(string id) => Models.FirstOrDefault(m=>m.Id==id)?.HintText ?? Hint;
        // 控制接口按 feature 报告长度和 usage 挑选，接口号只作优先依据。
        static int FeatLen(HidDevice d) { try { return d.GetMaxFeatureReportLength(); } catch { return 0; } }
        /// <summary>
        /// Any failure to read or parse the report descriptor counts as a missing usage.
        /// </summary>
        static bool HasUsage(HidDevice d, uint usage) { try { return d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(usage)); } catch { return false; } }
        // 同一硬件可能枚举出多份接口：优先已经在写灯的那份，再按接口号和 usage 挑选。
        public static HidDevice Find(Model m) { try {
            // A feature report of at least 91 bytes is needed to carry a 90-byte packet plus a
            // leading report byte, so interfaces with shorter reports are dropped.
            var all = DeviceList.Local.GetHidDevices(Vid, m.Pid).Where(d => FeatLen(d) >= 91).ToList();
            // An interface that DevGate reports busy for this path wins before any
            // interface-number or usage test.
            var used = all.FirstOrDefault(d => DevGate.Busy(d.DevicePath)); if (used != null) return used;
            // Matches the interface number as two digits in the path; for example, Iface 3 looks
            // for "mi_03", ignoring case.
            var controls = all.Where(d => (d.DevicePath ?? "").Contains($"mi_{m.Iface:D2}", StringComparison.OrdinalIgnoreCase)).ToList();
            // Falls back from interface plus usage, to interface only, to usage on any device, to
            // the first device; an enumeration error returns null.
            return controls.FirstOrDefault(d => HasUsage(d, m.Usage))
                ?? controls.FirstOrDefault()
                ?? all.FirstOrDefault(d => HasUsage(d, m.Usage))
                ?? all.FirstOrDefault(); } catch { return null; } }

        /// <summary>
        /// Layout: byte 1 is the transaction id, 5 the argument size, 6 the class, 7 the command,
        /// and 8..87 the arguments. Args longer than 80 bytes are cut off.
        /// </summary>
        public static byte[] Packet(byte tid, byte cls, byte cmd, byte size, params byte[] args)
        {
            var p = new byte[90];
            p[1] = tid; p[5] = size; p[6] = cls; p[7] = cmd;
            Array.Copy(args, 0, p, 8, Math.Min(80, args.Length));
            // For example, class 0x00, command 0x82, size 0x16 and no args gives 0x16 ^ 0x82 =
            // 0x94. The transaction id is outside the XOR range.
            p[88] = Crc(p);
            return p;
        }
        static byte Crc(byte[] p) { byte c = 0; for (int i = 2; i < 88; i++) c ^= p[i]; return c; }

        // 白名单：只放行本程序会发的包。
        public static bool Allowed(byte[] p, Model m)
        {
            if (m.RollTid) return AllowedRoll(p, m);
            int rows = m.Rows, cols = m.Cols;
            // Rejects any packet whose length, fixed zero bytes, transaction id or checksum differ
            // from what Packet produces for this model.
            if (p.Length != 90 || p[0] != 0 || (p[1] != 0x1F && p[1] != 0x3F) || p[2] != 0 || p[3] != 0 || p[4] != 0 || p[89] != 0 || p[88] != Crc(p)) return false;
            int size = p[5]; byte cls = p[6], cmd = p[7];
            // Requires every argument byte after the first n (capped at 80) to be zero, so no
            // bytes hide beyond the declared length.
            bool ZeroFrom(int n) { for (int i = 8 + Math.Min(n, 80); i < 88; i++) if (p[i] != 0) return false; return true; }
            if (cls == 0x00 && cmd == 0x82) return size == 0x16 && ZeroFrom(0);
            if (cls == 0x0F && cmd == 0x82 && p[8] == 0x01 && p[9] == 0x05) return size == 0x0C && ZeroFrom(2);
            if (cls != 0x0F || p[8] != 0) return false;
            // A row write sends 5 header bytes plus 3 per column from p[11] to p[12]. For 22
            // columns, 5 + 22*3 = 71 = 0x47.
            if (cmd == 0x03) return size == 0x47 && p[9] == 0 && p[10] < rows && p[11] <= p[12] && p[12] < cols && ZeroFrom(5 + (p[12] - p[11] + 1) * 3);
            if (cmd == 0x02)
            {
                // The second argument byte must be 0x00 or 0x05, and the size must be one that
                // FxSizes lists for effect p[10].
                if ((p[9] == 0x00 || p[9] == 0x05) && FxSizes.TryGetValue(p[10], out var sizes) && sizes.Contains((byte)size)) return ZeroFrom(size);
                return false;
            }
            return false;
        }

        // RollTid 型号：transaction id 在 0x80..0x9F 之间轮转
        public static bool AllowedRoll(byte[] p, Model m)
        {
            // Rolling-id models accept only ids 0x80..0x9F and do not admit the 0x0F/0x82 query.
            if (!m.RollTid || p.Length != 90 || p[0] != 0 || p[1] < 0x80 || p[1] > 0x9F || p[2] != 0 || p[3] != 0 || p[4] != 0 || p[89] != 0 || p[88] != Crc(p)) return false;
            int size = p[5]; byte cls = p[6], cmd = p[7];
            bool ZeroFrom(int n) { for (int i = 8 + Math.Min(n, 80); i < 88; i++) if (p[i] != 0) return false; return true; }
            if (cls == 0x00 && cmd == 0x82) return size == 0x16 && ZeroFrom(0);
            if (cls != 0x0F || p[8] != 0) return false;
            if (cmd == 0x03)
            {
                if (p[9] != 0 || p[10] >= m.Rows || p[11] > p[12] || p[12] >= m.Cols) return false;
                // The size must match the column span exactly; for 18 columns, 5 + 18*3 = 59.
                int need = 5 + (p[12] - p[11] + 1) * 3;
                return size == need && ZeroFrom(need);
            }
            if (cmd == 0x02)
            {
                // Only effect 0x08 with size 6 or 12 passes, so RestorePacket output is always
                // rejected for these models.
                if (p[9] == 0 && p[10] == 0x08 && (size == 6 || size == 12)) return ZeroFrom(size);
                return false;
            }
            return false;
        }

        public static List<byte[]> Frame(Model md, byte tid, byte[] rgb, (int L, int R)[] extra)
        {
            int rows = md.Rows, cols = md.Cols;
            int maxLeds = md.MaxLeds;
            var canvas = new byte[rows * cols * 3];
            // A short rgb leaves the remaining LEDs black; extra bytes are ignored.
            Array.Copy(rgb, canvas, Math.Min(canvas.Length, rgb.Length));
            // 附加灯位：左侧未设色时沿用右侧的颜色
            foreach (var (l, r) in extra)
                if (l < maxLeds && r < maxLeds && canvas[l*3] == 0 && canvas[l*3+1] == 0 && canvas[l*3+2] == 0)
                { canvas[l*3] = canvas[r*3]; canvas[l*3+1] = canvas[r*3+1]; canvas[l*3+2] = canvas[r*3+2]; }
            var pkts = new List<byte[]>();
            if (md.RollTid)
            {
                for (int row = 0; row < rows; row++)
                {
                    var row18 = new byte[5 + cols * 3];
                    // Row header: byte 2 is the row, byte 3 the first column (0) and byte 4 the
                    // last column, matching what the whitelist checks.
                    row18[2] = (byte)row; row18[4] = (byte)(cols - 1);
                    Array.Copy(canvas, row * cols * 3, row18, 5, cols * 3);
                    pkts.Add(Packet(tid, 0x0F, 0x03, (byte)(5 + cols * 3), row18));
                }
                // Rows plus one packets in total, for example 7 for a 6-row board, all sharing the
                // given tid.
                pkts.Add(Packet(tid, 0x0F, 0x02, 0x06, 0x00, 0x00, 0x08, 0x00, 0x01));
                return pkts;
            }
            for (int row = 0; row < rows; row++)
            {
                var row22 = new byte[5 + cols * 3];
                row22[2] = (byte)row; row22[4] = (byte)(cols - 1);
                Array.Copy(canvas, row * cols * 3, row22, 5, cols * 3);
                pkts.Add(Packet(tid, 0x0F, 0x03, 0x47, row22));
            }
            // Closing packet for other models: size 0x0C with arguments 00 00 08, the rest zero.
            pkts.Add(Packet(tid, 0x0F, 0x02, 0x0C, 0x00, 0x00, 0x08));
            return pkts;
        }

        // 各内建灯效允许的参数长度
        static readonly Dictionary<byte, byte[]> FxSizes = new() {
            [0x00] = [0x06], [0x01] = [0x09], [0x02] = [0x06, 0x09, 0x0C], [0x03] = [0x06],
            [0x04] = [0x06], [0x05] = [0x09], [0x07] = [0x06, 0x09, 0x0C], [0x08] = [0x06, 0x0C], [0x0A] = [0x06],
        };
        public static byte[] RestorePacket(Model m, byte tid, byte[] e)
        {
            // Accepts only replies with first byte 0x02, class 0x0F and command 0x82, whose
            // argument bytes are 00 05 or 01 05.
            if (e == null || e.Length < 90 || e[0] != 0x02 || e[6] != 0x0F || e[7] != 0x82
                || !(e[8] == 0x00 || e[8] == 0x01) || e[9] != 0x05) return null;
            byte effect = e[10];
            if (effect == 0x08 || !FxSizes.TryGetValue(effect, out var sizes)) return null;
            // Keeps the reported size if FxSizes allows it, else uses the only allowed size.
            // Effects with several sizes and no match give null.
            byte size = sizes.Contains(e[5]) ? e[5] : sizes.Length == 1 ? sizes[0] : (byte)0;
            if (size == 0) return null;
            // Argument 0 stays zero and the reply bytes from index 9 follow. Effect 0x01 with size
            // 9 gives 00 05 01 plus reply bytes 11..16.
            var args = new byte[size]; Array.Copy(e, 9, args, 1, size - 1);
            var p = Packet(tid, 0x0F, 0x02, size, args);
            return Allowed(p, m) ? p : null;
        }

        /// <summary>
        /// The default board is the first model's.
        /// </summary>
        public static Board Board => Boards[0];
        static Board MakeBoard(Model m)
        {
            var (keys, extra) = CMK87.Load(m.Map);
            // Present runs Find on each call, so it reflects the current USB state.
            return new Board { Id = m.Id, Title = m.Title, P = "lights." + m.Id + ".", DeviceTag = $"VID_1532&PID_{m.Pid:X4}",
                Keys = keys, Leds = m.MaxLeds, MakeLink = () => new RazerKbLink(m, extra), Present = () => Find(m) != null };
        }
        /// <summary>
        /// Must stay below Models, because static fields initialize in text order and Models would
        /// still be null here.
        /// </summary>
        public static readonly Board[] Boards = Models.Select(MakeBoard).ToArray();
    }
}
