/*
 * Describes two keyboard models that share one vendor ID, finds each attached one over HID, and
 * checks every outgoing 32-byte report against a whitelist. Each model loads its key map once. The
 * Boards table turns every model into one entry per product ID, and each entry's link and presence
 * check go back through Find. Sessions are kept per product ID in a locked dictionary, so Allowed
 * can compare a report's effect bytes with that session's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    // FGG MAD 60 HE 与 ATK RS7 V1 键盘（VID 0x373B）的型号表、设备查找与报文放行规则。
    internal sealed record Mad60Model(string Id, string Title, string P, int[] Pids, int Rows, int Cols,
        string MapFile, string? NameKey, bool PerPid, string Hub, string Hint)
    {
        /// <summary>
        /// The map is read from MapFile once per model instance, and both models are built during
        /// static initialization.
        /// </summary>
        public (KeySlot[] Keys, int Leds, (int, int)[] Rails) Map { get; } = UnitMap.Load(MapFile);

        // 同款多台键盘按 PID 分开
        public string Tag(int pid) => PerPid ? $"{Id}-{pid:x4}" : Id;
    }

    internal static class Mad60He
    {
        public static readonly Mad60Model Mad60 = new("mad60he",
            "MAD 60 HE", "lights.mad60he.", [0x1054, 0x11C2, 0x1202, 0x1055, 0x1056, 0x105D, 0x1121, 0x1122],
            Rows: 5, Cols: 14, MapFile: "mad60he_map.json", "MAD60", PerPid: true,
            "FGG HUB",
            "只支持插线；用前先关掉 FGG HUB 网页驱动。停止后如果灯没回原样，拔插一次 USB 线即可");

        // ATK RS7 V1：VID 373B PID 1044，测试版，不按产品名过滤。
        public static readonly Mad60Model Rs7V1 = new("atk-rs7v1",
            "ATK RS7 · 测试", "lights.atk-rs7v1.", [0x1044], Rows: 6, Cols: 16, MapFile: "rs7v1_map.json", NameKey: null, PerPid: false,
            "ATK HUB",
            "只支持插线；用前先关掉 ATK HUB 网页驱动（hub.atkgear.com）。测试版，键位不对请用校准；停止后如果灯没回原样，拔插一次 USB 线即可");

        public static readonly Mad60Model[] Models = [Mad60, Rs7V1];

        public const int Vid = 0x373B;
        public const uint Usage = 0xFF600061;

        public static string Hint => Mad60.Hint;

        public static HidDevice? Find(int pid, Mad60Model m)
        {
            try
            {
                // Any exception from the search becomes null, so Present treats the device as
                // absent.
                return HidFind.Find(Vid, pid, Usage, 33, null,
                    d => NameOk(d, m.NameKey));
            }
            catch { return null; }
        }

        // 只认产品名里含 NameKey 的设备；RS7 测试版传 null，不检查名字。
        static bool NameOk(HidDevice d, string? key)
        {
            if (key == null) return true;
            // Spaces are stripped and the name is upper-cased, so "Mad 60 He" matches the key
            // "MAD60". A failed name read rejects the device.
            try { return (d.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant().Contains(key); }
            catch { return false; }
        }

        public static bool FxOk(byte[]? r) =>
            r != null && r.Length >= 9 && r[0] == 0x08 && r[1] == 0x41 && r[2] <= 39 && r[3] <= 15 && r[8] <= 210;

        // 会话状态：起效前的原始灯效、起始灯效与备份。
        public sealed record Session(byte[] Orig, byte[] Start, (int P, int Off, byte[] Orig)[] Backup);
        static readonly object gate = new();
        static readonly Dictionary<int, Session?> pending = new();

        public static Session? Pending(int pid)
        {
            // A missing pid and a stored null both return null.
            lock (gate) return pending.TryGetValue(pid, out var s) ? s : null;
        }

        public static void SetPending(int pid, Session? s)
        {
            lock (gate)
            {
                // Passing null removes the entry instead of storing null.
                if (s == null) pending.Remove(pid);
                else pending[pid] = s;
            }
        }

        // 放行表：只放行白名单内的 32 字节报文形态，其余一律拦下。
        public static bool Allowed(byte[] p, Session? s, int rows)
        {
            if (p.Length != 32) return false;
            // Z(i) is true only when every byte from index i to the end is zero.
            bool Z(int i) { for (int k = i; k < 32; k++) if (p[k] != 0) return false; return true; }
            // With Rows 5, p[2] of 4 passes and 5 fails. Byte 3 must be 0 or 8, and byte 4 must be
            // 8.
            bool Blk() => p[2] <= rows - 1 && p[3] is 0 or 8 && p[4] == 8;
            switch ((p[0], p[1]))
            {
                // This report passes only during a session, and only if bytes 2 through 8 equal
                // that session's Start or Orig exactly.
                case (0x07, 0x41) when s != null && Z(9) && p[2] <= 39 && p[8] <= 210 &&
                    (p[2..9].SequenceEqual(s.Start) || p[2..9].SequenceEqual(s.Orig)):
                    return true;
                case (0x07, 0x42) when Z(29) && Blk(): return true;
                case (0x08, 0x45) when Z(5) && Blk(): return true;
                case (0x08, 0x41) when Z(2): return true;
                case (0x01, _) when Z(1): return true;
            }
            return false;
        }

        /// <summary>
        /// Zero-pads to 32 bytes and cuts longer input at 32.
        /// </summary>
        public static byte[] Pkt(params byte[] a) { var b = new byte[32]; Array.Copy(a, b, Math.Min(32, a.Length)); return b; }

        /// <summary>
        /// Every PID becomes its own board, so MAD 60 HE yields eight entries and RS7 one.
        /// </summary>
        public static readonly Board[] Boards = (from m in Models
                                                 from pid in m.Pids
                                                 let tag = m.Tag(pid)
                                                 select new Board {
            Id = tag, Title = m.Title, P = m.P, DeviceTag = $"VID_373B&PID_{pid:X4}",
            Keys = m.Map.Keys, Leds = m.Map.Leds,
            MakeLink = () => new Mad60HeLink(m, pid), Present = () => Find(pid, m) != null,
        }).ToArray();
    }
}
