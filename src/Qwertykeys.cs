using System;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    internal static class Qk60He
    {
        public const int Vid = 0x19F5;
        public static readonly int[] Pids = { 0xFB8A, 0x2011 };
        public static string Tag(int pid) => pid == 0xfb8a ? "qk60he" : $"qk60he-{pid:x4}";
        /// <summary>
        /// Product 0xFB8A is accepted on its IDs alone. Any other ID must also report the product
        /// name QK60HE, ignoring spaces and case, and a failing name read rejects it.
        /// </summary>
        private static bool NameOk(int pid, HidDevice d)
        {
            if (pid == 0xfb8a) return true;
            try { return (d.GetProductName() ?? "").Replace(" ", "").Equals("QK60HE", System.StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }
        /// <summary>
        /// If the first query finds nothing, a second query filtered by 65 is tried.
        /// </summary>
        public static HidDevice Find(int pid)
            => HidFind.Find(Vid, pid, 0x10000, null, where: d => NameOk(pid, d))
               ?? HidFind.Find(Vid, pid, null, 65, where: d => NameOk(pid, d));
        public static bool Present(int pid) { try { return HidFind.Present(Vid, pid) && Find(pid) is not null; } catch { return false; } }
        public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Extra) Map = UnitMap.Load("qk60he_map.json");
        /// <summary>
        /// Leds is fixed at 128 whatever the map says, and the link is wrapped with the map's Extra
        /// pairs.
        /// </summary>
        public static readonly Board[] Boards = Pids.Select(pid => new Board
        {
            Id = Tag(pid),
            Title = "Qwertykeys QK60 HE · 测试",
            P = "lights.qk60he.",
            DeviceTag = $@"VID_19F5&PID_{pid:X4}",
            Keys = Map.Keys,
            Leds = 128,
            MakeLink = () => new ExtraLink(FlAlphaLink.Qk60(pid), Map.Extra),
            Present = () => Present(pid)
        }).ToArray();
    }

    internal static class VgnFlash68
    {
        public const int Vid = 0x391d;
        public static readonly int[] Pids = { 0x2007, 0x2011, 0x2009 };
        public const int DdBytes = 219;
        public static HidSharp.HidDevice Find(int pid) => HidFind.Find(Vid, pid, 0x10000, 0x41);
        public static bool Present(int pid) { try { return HidFind.Present(Vid, pid) && Find(pid) is not null; } catch { return false; } }
        public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Extra) Map = UnitMap.Load("vgn_flash68_map.json");
        /// <summary>
        /// 0x2009 is the Plus and has its own settings prefix, while 0x2011 shares the Flash68
        /// title and prefix.
        /// </summary>
        public static readonly Board[] Boards = Pids.Select(pid => new Board
        {
            Id = pid == 0x2007 ? "vgn-flash68" : $"vgn-flash68-{pid:x4}",
            Title = pid == 0x2009 ? "VGN Flash68+" : "VGN Flash68",
            P = pid == 0x2009 ? "lights.vgn-flash68plus." : "lights.vgn-flash68.",
            DeviceTag = $@"VID_391D&PID_{pid:X4}",
            Keys = Map.Keys,
            Leds = Map.Leds,
            MakeLink = () => new ExtraLink(FlAlphaLink.Flash68(pid), Map.Extra),
            Present = () => Present(pid)
        }).ToArray();
    }

    internal static class Nano68ProArb
    {
        public const int Vid = 0x373B;
        public static readonly int[] Pids = { 0x106D, 0x106B, 0x1064, 0x1101, 0x11A1 };
        public static readonly int[] Verified = { 0x106D, 0x106B };
        public const int Pid = 0x106D;
        public const string Tag = "nano68pro-arb";

        public static string TagOf(int pid) => pid == Pid ? Tag : $"{Tag}-{pid:x4}";
        public static string TitleOf(int pid) => pid switch
        {
            0x1064 => "美加狮 NANO68 · 测试",
            0x1101 => "美加狮 NANO68 Plus · 测试",
            0x11A1 => "美加狮 NANO68 Ultra · 测试",
            _ => "美加狮 NANO68 Pro (Arbiter) · 测试"
        };

        public static HidSharp.HidDevice Find(int pid)
        {
            if (!Pids.Contains(pid)) return null;
            return HidFind.Find(Vid, pid, 0x10000, 0x41, where: d =>
            {
                // The product name must also contain "Nano 68" in any case, and a failing name
                // read rejects the device.
                try { return (d.GetProductName() ?? "").Contains("Nano 68", System.StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            });
        }
        public static bool Present(int pid) => Find(pid) != null;

        public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Extra) Map = UnitMap.Load("nano68pro_arb_map.json");

        /// <summary>
        /// Every product ID shares one key map and one settings prefix.
        /// </summary>
        public static readonly Board[] Boards = Pids.Select(pid => new Board
        {
            Id = TagOf(pid),
            Title = TitleOf(pid),
            P = "lights.nano68pro-arb.",
            DeviceTag = $@"VID_373B&PID_{pid:X4}",
            Keys = Map.Keys,
            Leds = 128,
            MakeLink = () => FlAlphaLink.Nano(pid),
            Present = () => Present(pid)
        }).ToArray();

        /// <summary>
        /// Builds a 65-byte read request for a 384-byte area in 56-byte chunks. The offset must be
        /// a multiple of 56 and len must equal what remains of that chunk, so the last chunk at 336
        /// is 48 bytes. Anything else returns null.
        /// </summary>
        public static byte[] Read(int off, int len)
        {
            if (off < 0 || off % 56 != 0 || len != System.Math.Min(56, 384 - off) || len <= 0) return null;
            var p = new byte[65];
            p[1] = 0x55;
            p[2] = 0xDE;
            p[5] = (byte)len;
            p[6] = (byte)off;
            p[7] = (byte)(off >> 8);
            // The checksum is the low byte of len plus both offset bytes: offset 336 (0x150) with
            // len 48 (0x30) gives 0x30+0x50+0x01 = 0x81.
            p[4] = (byte)((p[5] + p[6] + p[7]) & 0xFF);
            return p;
        }

        /// <summary>
        /// A frame passes only if it is byte for byte what Read builds for its own offset and
        /// length, so any extra nonzero byte rejects it.
        /// </summary>
        public static bool ReadAllowed(byte[] p)
        {
            if (p is not { Length: 65 }) return false;
            var expect = Read(p[6] | p[7] << 8, p[5]);
            return expect != null && p.AsSpan().SequenceEqual(expect);
        }

        /// <summary>
        /// Throws on the first failed check and returns a pass message otherwise.
        /// </summary>
        public static string SelfTest()
        {
            if (Map.Keys.Length != 68 || Map.Keys.Select(k => k.Slot).ToHashSet().Count != 68)
                throw new System.Exception("NANO68键表数量/重号");
            // Fixed code-to-slot pairs. Single throws if a code is missing or repeated.
            var checks = new[] { (41, 45), (44, 69), (82, 62), (79, 17) };
            foreach (var (code, slot) in checks)
                if (Map.Keys.Single(k => k.Code == code).Slot != slot)
                    throw new System.Exception("NANO68实机灯号不符");
            // Every valid chunk must pass, and the same frame with byte 9 set must fail.
            for (int off = 0; off < 384; off += 56)
            {
                var a = Read(off, System.Math.Min(56, 384 - off));
                if (a == null || !ReadAllowed(a)) throw new System.Exception("NANO68 DE合法包被拒");
                a[9] = 1;
                if (ReadAllowed(a)) throw new System.Exception("NANO68 DE允许写数据");
            }
            // 392 lies past the area, 1 is unaligned, and the chunk at 336 must be 48 bytes, not
            // 56.
            if (Read(392, 1) != null || Read(1, 56) != null || Read(336, 56) != null)
                throw new System.Exception("NANO68 DE边界失效");
            return "NANO68 Pro实机键表及只读DE边界通过";
        }
    }
}
