/*
 * Describes the MX68 V2 keyboard's HID side. It locates its 65-byte interface by IDs, usage and a
 * product-name check, and builds packets through Pkt. Pkt refuses anything the Ok whitelist
 * rejects, so every command byte and payload shape must be listed in Ok before it can be sent.
 * Wr05 and ModeWrite produce payloads in the shapes Ok accepts, and SelfTest exercises those
 * accept and reject cases. The static key map, its slot values and the Board entry are loaded once
 * when the class is first used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidSharp;

namespace DeviceBattery {
    /// <summary>HexGears MX68 V2 keyboard (1CAA:0806): whitelisted 65-byte packets, the mode-only
    /// save write, and the key map.</summary>
    internal static class HexMx68 {
        public const int Vid = 0x1CAA, Pid = 0x0806;

        /// <summary>Offset of the lighting mode byte in the state read.</summary>
        public const int ModeAt = 39;
        public const uint BoardId = 0x16020811u;
        public static readonly byte[] PrgbRead = {
            0, 0, 0, 0, 0, 0, 0, 0xFF, 0xFF, 0, 0xFF, 0, 0xFF, 0, 0x7F, 0x7F, 0xFF, 0xFF, 0x00, 0x00,
            0xFF, 0x7F, 0x00, 0x7F, 0xFF, 0x7F, 0x7F, 0x00, 0xFF, 0x7F, 0x7F, 0x7F, 0xFF, 0x00, 0x00, 0x00, 0x00,
            0x01, 0x03, 0x04, 0x03, 0x0F, 0xFF, 0xFF
        };
        /// <summary>
        /// The only mode, besides the original one, that a save write with first byte 1 may put at
        /// ModeAt.
        /// </summary>
        public const byte CustomMode = 28;
        public const string Tag = "hexgears-mx68v2";
        public const uint Usage = 0xFFA00001u;
        public const string Hint = "只支持插线；先关掉黑峡谷官方驱动；开始推灯时会把键盘灯效模式切到「驱动控制」(写一次)，停止 / 退出 Peldera 时自动改回原来的模式";

        static readonly Dictionary<string, bool> names = new();
        public static volatile string? Issue;
        public static byte[]? OrigPrgb;
        public static bool Dirty;
        /// <summary>
        /// Upper-cases the name, strips spaces, then searches it, so "mx 68" matches; null counts
        /// as empty.
        /// </summary>
        public static bool NameOk(string? n) => (n ?? "").ToUpperInvariant().Replace(" ", "").Contains("MX68");
        /// <summary>
        /// Caches one verdict per DevicePath under a lock. A failed product-name read returns false
        /// without caching, so that device is asked again on the next lookup.
        /// </summary>
        static bool NameOk(HidDevice d) {
            lock (names) {
                if (names.TryGetValue(d.DevicePath, out var y)) return y;
                string n; try { n = d.GetProductName(); } catch { return false; }
                return names[d.DevicePath] = NameOk(n);
            }
        }
        public static HidDevice? Find() => HidFind.Find(Vid, Pid, Usage, 65, where: NameOk);
        /// <summary>
        /// Tries the cheap ID check first and only then the full Find; any exception means not
        /// present.
        /// </summary>
        public static bool Present() { try { return HidFind.Present(Vid, Pid) && Find() != null; } catch { return false; } }
        public static void Log(string s) {
            try {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(dir);
                // Appends one timestamped line to lights.log under LocalApplicationData; any I/O
                // failure is swallowed, so logging never throws.
                File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n");
            } catch { }
        }
        /// <summary>Whitelist of the packets the lane may send.</summary>
        public static bool Ok(byte cmd, byte[] d, HashSet<byte> writable,
                byte[]? refPrgb = null, byte? orig = default) {
            switch (cmd) {
            case 0x01: return d.Length == 2 && d[0] == 0xFF && d[1] == 0xFF;
            case 0x2B: return d.Length == 3 && d[0] == 0 && d[1] < 6 && d[2] < 6;
            case 0x18: // save: the static read as is, or it with only the mode byte changed
                if (d.Length != PrgbRead.Length) return false;
                // First byte 0 means the static read form, which must match PrgbRead byte for
                // byte.
                if (d[0] == 0) return d.SequenceEqual(PrgbRead);
                // First byte 1 needs a same-length reference and a known original mode. Every byte
                // except index 0 and ModeAt must equal the reference, and the mode must be
                // CustomMode or the original.
                return d[0] == 1 && refPrgb is { Length: var n } && n == d.Length && orig.HasValue
                    && (d[ModeAt] == CustomMode || d[ModeAt] == orig.Value)
                    && d.Select((b, i) => new { b, i }).All(x => x.i == 0 || x.i == ModeAt || x.b == refPrgb[x.i]);
            case 0x2A: // per-key: zero heartbeat, or 05 + LED,R,G,B per LED
                // A heartbeat is 57 bytes beginning with 0. In each of its 14 four-byte groups (q
                // = 2, 6 … 54) the three bytes after the first must be zero, while bytes 1, 5, 9 …
                // are not checked.
                if (d.Length != 0 && d[0] == 0) {
                    if (d.Length != 57) return false;
                    for (int q = 2; q < 57; q += 4)
                        if ((d[q] | d[q + 1] | d[q + 2]) != 0) return false;
                    return true;
                }
                // A colour write is 05 followed by 1 to 14 groups of LED, R, G, B. That gives
                // lengths 5, 9 … 57, and an empty array fails here.
                if (d.Length < 5 || d.Length > 57 || (d.Length - 1) % 4 != 0 || d[0] != 5) return false;
                var seen = new HashSet<byte>();
                // Each LED must be writable, not 254 or 255, and appear only once, and no colour
                // byte may be 254.
                for (int q = 1; q < d.Length; q += 4)
                    if (!writable.Contains(d[q]) || d[q] == 254 || d[q] == 255
                        || d[q + 1] == 254 || d[q + 2] == 254 || d[q + 3] == 254 || !seen.Add(d[q])) return false;
                return true;
            default: return false;
            }
        }
        /// <summary>Builds a 65-byte packet (5C, length, command, checksum, data, fill); null when the
        /// whitelist refuses it.</summary>
        public static byte[]? Pkt(byte cmd, byte[] data, byte fill, HashSet<byte> writable,
                byte[]? refPrgb = null, byte? orig = default) {
            // The 60-byte cap keeps the data within index 64, the last byte of the packet.
            if (!Ok(cmd, data, writable, refPrgb, orig) || data.Length > 60) return null;
            var p = new byte[65]; var len = data.Length;
            // Byte 0 stays 0, and the fill covers everything after the data.
            for (int i = 1; i < p.Length; i++) p[i] = fill;
            p[1] = 0x5C; p[2] = (byte)len; p[3] = cmd;
            // Example: command 01 with data FF FF gives 0x91 + 2 + 1 + 0xFF = 0x193, masked to
            // 0x93. Since & binds after +, the whole sum is masked.
            p[4] = (byte)(0x91 + len + cmd + (len > 0 ? data[len - 1] : 0) & 0xFF); // wrapped sum
            Array.Copy(data, 0, p, 5, len); return p;
        }
        /// <summary>
        /// Maps 254 to 253 so that colour bytes built by Wr05 never hit Ok's ban on 254.
        /// </summary>
        public static byte C254(byte x) => x == 254 ? (byte)253 : x;
        public static byte[] Wr05(IEnumerable<(byte, byte[])> g) {
            var d = new List<byte> { 5 };
            foreach (var (l, c) in g) { d.Add(l); d.Add(C254(c[0])); d.Add(C254(c[1])); d.Add(C254(c[2])); }
            return d.ToArray();
        }
        /// <summary>The save write with only the mode byte changed.</summary>
        public static byte[] ModeWrite(byte[] refPrgb, byte mode) {
            // Works on a clone, so the reference passed in is left unchanged.
            var d = (byte[])refPrgb.Clone(); d[0] = 1; d[ModeAt] = mode; return d;
        }
        public static string SelfTest() {
            var w = new HashSet<byte> { 41, 44 };
            var refOrig = (byte[])PrgbRead.Clone(); refOrig[ModeAt] = 6;
            var mwNext28 = ModeWrite(refOrig, 28);
            // Flips a byte other than the mode byte, so the whitelist must refuse this packet.
            mwNext28[38] ^= 1;
            var ok = Map.Item1.Length == 68 && MapValues.Contains(41) && MapValues.Contains(224) && MapValues.Contains(1)
                && Pkt(0x01, new byte[] { 0xFF, 0xFF }, 0, w) is { } i8
                && i8.Skip(1).Take(6).SequenceEqual(new byte[] { 0x5C, 0x02, 1, 0x93, 0xFF, 0xFF })
                && Ok(0x18, PrgbRead, w) && Ok(0x18, ModeWrite(refOrig, 28), w, refOrig, 6)
                && Ok(0x18, ModeWrite(refOrig, 6), w, refOrig, 6)
                && !Ok(0x18, ModeWrite(refOrig, 7), w, refOrig, 6)
                && !Ok(0x18, mwNext28, w, refOrig, 6)
                && !Ok(0x18, ModeWrite(refOrig, 28), w)
                && Ok(0x2A, new byte[] { 5, 41, 255, 0, 0, 44, 1, 2, 3 }, w) && !Ok(0x2A, new byte[] { 1, 41, 255, 0, 0 }, w)
                && !Ok(0x2A, new byte[] { 5, 254, 255, 0, 0 }, w) && !Ok(0x2A, new byte[] { 5, 41, 254, 0, 0 }, w)
                && !Ok(0x2A, new byte[] { 5, 4, 1, 0, 0 }, w) && !Ok(0x19, PrgbRead, w)
                && !Ok(0x00, new byte[] { 0x11 }, w);
            if (!ok) throw new InvalidOperationException("MX68 V2 自检失败");
            return "MX68 V2 自检通过";
        }
        public static readonly (KeySlot[] Keys, int Leds, (int X, int Y)[] Dead) Map = UnitMap.Load("mx68v2_map.json");
        /// <summary>
        /// Holds the non-null Spark1.Value results of every mapped slot; SelfTest expects 41, 224
        /// and 1 among them.
        /// </summary>
        public static readonly HashSet<byte> MapValues = new(Map.Keys.Select(k => Spark1.Value(k.Slot)).Where(v => v != null).Select(v => v!.Value));
        /// <summary>
        /// Holds 1, 0x04 through 0x65 (98 values) and 0xE0 through 0xE7.
        /// </summary>
        public static readonly HashSet<byte> Vals = new(new[] { (byte)1 }
            .Concat(Enumerable.Range(0x04, 98).Select(x => (byte)x))
            .Concat(Enumerable.Range(0xE0, 8).Select(x => (byte)x)));
        public static readonly object StateLk = new();
        public static readonly Board Board = new Board {
            Id = "hexgears-mx68v2", Title = "黑峡谷 MX68 V2 · 测试", P = "lights.hexgears-mx68v2.",
            DeviceTag = "VID_1CAA&PID_0806", Keys = Map.Keys, Leds = 128,
            MakeLink = () => new HexMx68Link(), Present = Present
        };
    }
}
