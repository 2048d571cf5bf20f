/*
 * Describes two keyboard models that share one 32-byte HID report protocol, and runs sessions that
 * read and write their keymaps. Core sends every request through Send, which runs Check again
 * before transmitting. Requests come from the Pk* builders, which pad through Build and return
 * null whenever Check rejects the packet. ToMK and FromMK convert between the keyboard's 16-bit
 * key values and MKKey. Core.Probe caches the active onboard profile number, and Write refuses to
 * run until that number exists and still matches the keyboard. SelfTest checks the builders,
 * filters, conversions and model tables, and returns a list of failure texts that is empty on
 * success.
 */
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery
{
    internal static class MiscZ60
    {
        public const int Vid = 0xAA96;
        /// <summary>
        /// The keymap is a 5×14 grid of 70 cells, and a key number is row * Cols + column. For
        /// example, key 69 is row 4, column 13.
        /// </summary>
        public const int Rows = 5, Cols = 14, Cells = Rows * Cols; // 70
        public const int LayersPerProfile = 2, TotalLayers = 6, Profiles = 3;
        /// <summary>
        /// Each cell holds a big-endian 16-bit value. So one layer is 140 bytes, one profile with
        /// two layers is 280, and three profiles come to 840 bytes, the range the 0x12 buffer read
        /// may address.
        /// </summary>
        public const int LayerBytes = Cells * 2, ProfileBytes = LayerBytes * LayersPerProfile;
        public const int KeymapBytes = ProfileBytes * Profiles;
        /// <summary>
        /// Chunk is the most payload bytes one buffer request may ask for: a 32-byte packet minus
        /// the 4-byte echoed header. MacroMax caps both the macro area offset range and the key
        /// values ValueOK accepts.
        /// </summary>
        public const int Chunk = 28, PktLen = 32, MacroMax = 8192;
        public const byte CmdVersion = 0x01, CmdGetKey = 0x04, CmdSetKey = 0x05, CmdMacroCount = 0x0C, CmdMacroSize = 0x0D, CmdMacroBuf = 0x0E;
        public const byte CmdLayerCount = 0x11, CmdGetBuf = 0x12, CmdGetProfile = 0x39;
        /// <summary>Opens the EX60's settings interface exclusively (Ex60Exclusive), for Z60Ex60Link.</summary>
        public static readonly System.Func<System.IO.Stream> Ex60Open = Ex60Exclusive.Open;

        /// <summary>
        /// Check accepts a first byte only if it is in this set and not in Forbidden. SelfTest also
        /// reports a failure if the two sets overlap.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<byte> Allowed = new System.Collections.Generic.HashSet<byte> {
            CmdVersion, CmdGetKey, CmdSetKey, CmdMacroCount, CmdMacroSize, CmdMacroBuf, CmdLayerCount, CmdGetBuf, CmdGetProfile
        };
        /// <summary>
        /// The Concat adds ten more bytes, 0x1F + 2i for i from 0 to 9, which are the odd values
        /// 0x1F through 0x31.
        /// </summary>
        public static readonly System.Collections.Generic.HashSet<byte> Forbidden = new System.Collections.Generic.HashSet<byte>(
            new byte[] { 0x03, 0x06, 0x07, 0x09, 0x0A, 0x0B, 0x0F, 0x10, 0x13, 0x14, 0x15, 0x19,
            0x33, 0x3A, 0x3B, 0x40, 0x41, 0x43, 0x48, 0x4A, 0x4C, 0x51, 0x53, 0x55, 0x57, 0x58, 0x59, 0x5B, 0x5D, 0x5F,
            0x65, 0x67, 0x69, 0x6A, 0x6B, 0xA0, 0xA6, 0xB2, 0xE1, 0xE2, 0xE3 }
            .Concat(System.Linq.Enumerable.Range(0, 10).Select(i => (byte)(0x1F + 2 * i))));

        /// <summary>
        /// Ties a board description to its physical layout. SlotTable maps slot positions to grid
        /// key numbers, and Fw0 holds 70 default first-layer values indexed by key number.
        /// </summary>
        public sealed class Model
        {
            public MiscBoardInfo Board;
            /// <summary>
            /// The index is the slot number and the value is a grid key number, or -1 for a slot
            /// with no key. Both Slots and Keys are rebuilt from this array on every access.
            /// </summary>
            public int[] SlotTable;
            public ushort[] Fw0;
            /// <summary>
            /// Maps slot number to key number and skips -1 entries. For the Ex60 table, slots 40
            /// and 41 map to keys 41 and 42, because key 40 is an unused grid cell.
            /// </summary>
            public System.Collections.Generic.Dictionary<int, int> Slots
            { get { return System.Linq.Enumerable.ToDictionary(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(SlotTable, (k, s) => new { k, s }), x => x.k >= 0), x => x.s, x => x.k); } }
            /// <summary>
            /// Holds the set of grid key numbers that Check and Write accept. A key outside this
            /// set is refused as an empty cell.
            /// </summary>
            public System.Collections.Generic.HashSet<int> Keys
            { get { return new System.Collections.Generic.HashSet<int>(System.Linq.Enumerable.Where(SlotTable, k => k >= 0)); } }
        }

        /// <summary>
        /// Builds an inclusive range; R(0, 39) yields 40 numbers.
        /// </summary>
        private static int[] R(int a, int b) { return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Range(a, b - a + 1)); }

        /// <summary>
        /// Holds the first 42 and the last 14 default values that both models share. Each model
        /// supplies the middle 14 (keys 42–55), and those are where the two layouts differ.
        /// </summary>
        private static readonly ushort[] Fw0Head = { 41, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46,
            42, 43, 20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49, 57, 4, 22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 0, 40 };
        private static readonly ushort[] Fw0Tail = { 224, 227, 226, 0, 0, 0, 44, 0, 0, 0, 230, 231, 228, 21025 };
        /// <summary>
        /// The table has 40 direct slots plus 25 more entries, four of them -1, so 61 slots are
        /// usable. SelfTest requires exactly 61 distinct keys per model.
        /// </summary>
        public static readonly Model Ex60 = new Model { Board = new MiscBoardInfo {
            Id = "ex60", Title = "Rizz Gear EX60(实验)",
            Vid = Vid, Pid = 0xAB1F, UsagePage = 0xFF60, Usage = 0x61, MinReport = PktLen, LayerNames = new[] { "主层", "Fn 层" }, Pause = new[] { "ex60" },
            Note = "只支持插线;先关掉骇石 HACKLITH HUB 网页驱动。只改键盘当前板载配置的主层 / Fn 层", Confidence = 70, Registered = true },
            SlotTable = R(0, 39).Concat(new[] { 41, 42, 44, 45, 46, 47, 48, 49, 50, 51, 52, 53, 55, 56, 57, 58, -1, -1, 62, -1, -1, 66, 67, 68, 69 }).ToArray(),
            Fw0 = Fw0Head.Concat(new ushort[] { 225, 0, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56, 0, 229 }).Concat(Fw0Tail).ToArray(),
        };
        /// <summary>
        /// Differs from Ex60 in that row 1 (keys 14–27) is reversed, so slot 14 maps to key 27. The
        /// lower rows also take different key numbers, for example slot 41 maps to key 54.
        /// </summary>
        public static readonly Model Locus61Pro = new Model { Board = new MiscBoardInfo {
            Id = "meetkb-locus61pro", Title = "MEETKB Locus 61 Pro(实验)",
            Vid = Vid, Pid = 0xAB1A, UsagePage = 0xFF60, Usage = 0x61, MinReport = PktLen, LayerNames = new[] { "主层", "Fn 层" }, Pause = new[] { "meetkb-locus61pro" },
            Note = "只支持插线;先关掉 MEETKB HUB 网页驱动。只改键盘当前板载配置的主层 / Fn 层", Confidence = 65, Registered = true },
            SlotTable = R(0, 13).Concat(R(14, 27).AsEnumerable().Reverse()).Concat(R(28, 39))
                .Concat(new[] { 41, 54, 53, 52, 51, 50, 49, 48, 47, 46, 45, 44, 42, 56, 57, 58, -1, -1, 62, -1, -1, 66, 67, 68, 69 }).ToArray(),
            Fw0 = Fw0Head.Concat(new ushort[] { 225, 0, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56, 229, 0 }).Concat(Fw0Tail).ToArray(),
        };
        public static readonly Model[] Models = new[] { Ex60, Locus61Pro };
        public static MiscBoardInfo[] Boards { get { return Models.Select(m => m.Board).ToArray(); } }
        /// <summary>
        /// Builds a new array of drivers on each read and includes only models with Registered set.
        /// Each driver gets a factory that builds a fresh Core for its model.
        /// </summary>
        public static IOnboardKeymapDriver[] Drivers
        {
            get
            {
                return Models.Where(m => m.Board.Registered)
                    .Select(m => (IOnboardKeymapDriver)new MiscOnboard(m.Board, () => new Core(m))).ToArray();
            }
        }
        /// <summary>
        /// An empty key set, passed by builders whose commands carry no key number, so Check never
        /// needs a layout for them.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<int> NoKeys = new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Each pair is a 16-bit key value on the keyboard and the MKKey media code it converts to.
        /// ToMK searches by the first item and FromMK by the second.
        /// </summary>
        public static readonly (ushort, int)[] Media = {
            (168, 226), (169, 233), (170, 234), (171, 181), (172, 182), (173, 183), (174, 205), (175, 387),
            (176, 204), (177, 394), (178, 402), (179, 404), (180, 545), (181, 547), (182, 548), (183, 549),
            (184, 550), (185, 551), (186, 554), (187, 179), (188, 180), (189, 111), (190, 112) };

        /// <summary>
        /// Returns null when the packet may be sent; otherwise returns a reason text. The blacklist
        /// is consulted before the whitelist, and every command then requires all bytes after its
        /// parameters to be zero.
        /// </summary>
        public static string Check(byte[] p, System.Collections.Generic.HashSet<int> keys)
        {
            if (p == null || p.Length != PktLen) { return "包长 " + (p == null ? 0 : p.Length) + " ≠ 32"; }
            var c = p[0];
            if (Forbidden.Contains(c)) { return "命令 0x" + c.ToString("X2") + " 在黑名单"; }
            if (!Allowed.Contains(c)) { return "命令 0x" + c.ToString("X2") + " 不在白名单"; }
            // Tests whether every byte from index j to the end of the packet is zero.
            bool ZeroFrom(int j) { return System.Linq.Enumerable.All(System.Linq.Enumerable.Skip(p, j), x => x == 0); }
            switch (c)
            {
                case CmdVersion: case CmdMacroCount: case CmdMacroSize:
                case CmdLayerCount: case CmdGetProfile:
                    if (!ZeroFrom(1)) { return "参数必须全 0"; } return null;
                case CmdGetKey: case CmdSetKey:
                    // Byte 1 is the layer, and bytes 2 and 3 are row and column. Layers 0 and 1
                    // are the only ones allowed, so requests stay inside the profile the keyboard
                    // currently has active.
                    int l = p[1], r = p[2], s = p[3];
                    if (l >= LayersPerProfile) { return "层 " + l + " 越界(只许当前配置的 0 / 1 层)"; }
                    if (r >= Rows || s >= Cols) { return "行列 " + r + "," + s + " 越界"; }
                    if (!keys.Contains(r * Cols + s)) { return "键号 " + (r * Cols + s) + " 是空位"; }
                    if (c == CmdGetKey)
                    {
                        if (!ZeroFrom(4)) { return "04 尾部必须全 0"; } return null;
                    }
                    // The new value is big-endian, so bytes 0x02 and 0x04 give 0x0204, which must
                    // pass ValueOK.
                    ushort v = (ushort)(p[4] << 8 | p[5]);
                    if (!ValueOK(v)) { return "值 0x" + v.ToString("X4") + " 不许写"; }
                    if (!ZeroFrom(6)) { return "05 尾部必须全 0"; } return null;
                case CmdMacroBuf: case CmdGetBuf: {
                    // The offset is big-endian in bytes 1–2 and the length is in byte 3. For
                    // example, the last keymap chunk is offset 812 (3, 44) with length 28, which
                    // reaches exactly 840; offset 830 with length 28 is refused.
                    var off = p[1] << 8 | p[2]; var n = p[3];
                    var cap = c == CmdGetBuf ? KeymapBytes : MacroMax;
                    if (n < 1 || n > Chunk) { return "长度 " + n + " 越界"; }
                    if (off + n > cap) { return "偏移 " + off + "+" + n + " 越界"; }
                    if (!ZeroFrom(4)) { return "尾部必须全 0"; } return null; }
                default:
                    return "未处理的命令";
            }
        }
        /// <summary>
        /// Pads a short header with zeros to 32 bytes. A header longer than 32 is kept as it is, so
        /// Check fails it on length and the builder returns null.
        /// </summary>
        private static byte[] Build(byte[] head, System.Collections.Generic.HashSet<int> keys)
        {
            var p = head.Length > PktLen ? head : System.Linq.Enumerable.ToArray(head.Concat(new byte[PktLen - head.Length]));
            return Check(p, keys) == null ? p : null;
        }
        public static byte[] PkSimple(byte c) { return Build(new[] { c }, NoKeys); }
        /// <summary>
        /// The guards keep the offset within two bytes and the size within one byte before casting.
        /// Check then enforces the length range 1–28 and the end limit of 840.
        /// </summary>
        public static byte[] PkGetBuf(int offset, int size) { return offset < 0 || offset > 0xFFFF || size < 0 || size > 255 ? null : Build(new byte[] { CmdGetBuf, (byte)(offset >> 8), (byte)offset, (byte)size }, NoKeys); }
        public static byte[] PkMacroBuf(int offset, int size) { return offset < 0 || offset > 0xFFFF || size < 0 || size > 255 ? null : Build(new byte[] { CmdMacroBuf, (byte)(offset >> 8), (byte)offset, (byte)size }, NoKeys); }
        /// <summary>
        /// Splits the key number into row and column, so key 29 becomes row 2, column 1. The key
        /// set passed in decides whether that cell exists on the board.
        /// </summary>
        public static byte[] PkGetKey(int layer, int key, System.Collections.Generic.HashSet<int> keys) { return layer < 0 || layer >= LayersPerProfile || key < 0 || key >= Cells ? null : Build(new byte[] { CmdGetKey, (byte)layer, (byte)(key / Cols), (byte)(key % Cols) }, keys); }
        public static byte[] PkSetKey(int layer, int key, ushort value, System.Collections.Generic.HashSet<int> keys) { return layer < 0 || layer >= LayersPerProfile || key < 0 || key >= Cells ? null : Build(new byte[] { CmdSetKey, (byte)layer, (byte)(key / Cols), (byte)(key % Cols), (byte)(value >> 8), (byte)value }, keys); }
        /// <summary>
        /// Uses the length in request byte 3 and requires a reply of at least 32 bytes. The reply's
        /// first four bytes must repeat the request's command, offset and length, so a reply to a
        /// different read returns null instead of data.
        /// </summary>
        public static byte[] ParseBuf(byte[] r, byte[] req)
        {
            var n = req[3];
            if (r == null || r.Length < 4 + n || r.Length < PktLen) { return null; }
            return System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Take(r, 4), System.Linq.Enumerable.Take(req, 4)) ? System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(r, 4), n)) : null;
        }
        /// <summary>
        /// Returns the big-endian value in reply bytes 4–5 when the header echoes the request, or
        /// -1 otherwise. For example, bytes 0x52 and 0x21 give 21025.
        /// </summary>
        public static int ParseKey(byte[] r, byte[] req) { return r != null && r.Length >= PktLen && System.Linq.Enumerable.SequenceEqual(System.Linq.Enumerable.Take(r, 4), System.Linq.Enumerable.Take(req, 4)) ? (r[4] << 8 | r[5]) : -1; }
        /// <summary>
        /// Accepts only a reply that reports exactly 6 layers; any other count yields -1.
        /// </summary>
        public static int ParseLayerCount(byte[] r) { return r == null || r.Length < 2 || r[0] != CmdLayerCount || r[1] != TotalLayers ? -1 : TotalLayers; }
        /// <summary>
        /// Returns the profile index from byte 1 only when it is 0, 1 or 2.
        /// </summary>
        public static int ParseProfile(byte[] r) { return r == null || r.Length < 2 || r[0] != CmdGetProfile || r[1] >= Profiles ? -1 : r[1]; }

        private static bool IsBasic(int k) { return k >= 4 && k <= 164; }
        /// <summary>
        /// A value is writable only below 8192 and only if its MKKey form is marked Editable.
        /// SelfTest expects raw (type 251), 0x52xx, 0x77xx and the value 1 all to be refused.
        /// </summary>
        public static bool ValueOK(ushort v) { return v < MacroMax && ToMK(v).Editable; }
        /// <summary>
        /// Checks ranges in a fixed order and falls back to MKKey type 251, carrying the high and
        /// low bytes, for anything unmatched. Values 2–3 and 165–0xFF outside the modifier codes
        /// reach the else branch, where the media table is searched.
        /// </summary>
        public static MKKey ToMK(ushort v)
        {
            if (v == 0) { return MKKey.Disabled; }
            if (v == 1) { return MKKey.Empty; }
            if (IsBasic(v)) { return MKKey.Key(v, 0); }
            // Codes 0xE0–0xE7 become a one-bit modifier mask, so 225 becomes mask 2.
            if (v >= 0xE0 && v <= 0xE7) { return new MKKey(16, (byte)(1 << (v - 0xE0)), 0); }
            // Bits 8–12 are the modifier field and the low byte is the key. With bit 0x10 set, the
            // low nibble moves up to the right-hand half. For example, 0x1204 has field 0x12,
            // giving Key(4, 32), while 0x0A04 gives Key(4, 10). A value with no modifier bits or a
            // non-basic key falls through to the raw form.
            if (v >= 0x100 && v <= 0x1FFF) { var a = v >> 8 & 0x1F; var b = v & 0xFF; if (IsBasic(b) && (a & 0x0F) != 0) { return MKKey.Key(b, (byte)((a & 0x10) != 0 ? (a & 0x0F) << 4 : a)); } }
            else {
                // 0x5220–0x523F keep their low five bits under type 240, and 0x7700–0x777F keep
                // their low seven bits under type 112.
                if (v >= 0x5220 && v <= 0x523F) { return new MKKey(240, (byte)(v & 31), 0); }
                if (v >= 0x7700 && v <= 0x777F) { return new MKKey(112, (byte)(v & 127), 0); }
                foreach (var t in Media) { if (t.Item1 == v) { return MKKey.Media(t.Item2); } }
            }
            return new MKKey(251, (byte)(v >> 8), (byte)v);
        }
        /// <summary>
        /// Reverses ToMK and returns -1 for anything with no single 16-bit form. Type 16 reads
        /// Code1 as the modifier mask and Code2 as the key code. SelfTest confirms the round trip
        /// for every editable value from 0 to 0xFFFF.
        /// </summary>
        public static int FromMK(MKKey k)
        {
            if (k.Type == 16)
            {
                int m = k.Code1, b = k.Code2;
                if (m == 0 && b == 0) { return 0; }
                // A modifier code such as 224 written as the key with no mask is also accepted and
                // returns itself.
                if (m == 0) { if (!(IsBasic(b) || (b >= 0xE0 && b <= 0xE7))) { return -1; } return b; }
                if (b == 0)
                {
                    // A mask with no key must have exactly one bit set. For example, mask 128
                    // gives 0xE0 + 7 = 231, while mask 3 is refused.
                    if (System.Numerics.BitOperations.PopCount((uint)m) != 1) { return -1; }
                    return 0xE0 + System.Numerics.BitOperations.TrailingZeroCount(m);
                }
                if (!IsBasic(b)) { return -1; }
                {
                    // The value can carry left-hand modifiers (low nibble) or right-hand ones
                    // (high nibble), but not both. Mask 32 gives 0x10 | 2 = 0x12, so Key(4, 32)
                    // encodes as 0x1204 = 4612.
                    var loc = m & 0x0F;
                    var hand = m >> 4;
                    if (loc != 0 && hand != 0) { return -1; }
                    return ((loc != 0 ? loc : 0x10 | hand) << 8) | b;
                }
            }
            // Media codes are rebuilt from two bytes, Code1 low and Code2 high, before the reverse
            // table lookup.
            if (k.Type == 48) { var t = k.Code1 | k.Code2 << 8; foreach (var pr in Media) { if (pr.Item2 == t) { return pr.Item1; } } }
            return -1;
        }

        /// <summary>
        /// Cell and Value convert between a 16-bit value and its two big-endian bytes. Value
        /// returns -1 unless exactly two bytes are given.
        /// </summary>
        public static byte[] Cell(ushort v) { return new[] { (byte)(v >> 8), (byte)v }; }
        public static int Value(byte[] c) { return c == null || c.Length != 2 ? -1 : c[0] << 8 | c[1]; }

        /// <summary>
        /// Each failed expectation adds one text to the list, and most groups keep checking after a
        /// failure, so one run can report several problems.
        /// </summary>
        public static System.Collections.Generic.List<string> SelfTest()
        {
            var bad = new System.Collections.Generic.List<string>();
            // ── 协议组包 ──
            byte[] Z(byte[] br) { return System.Linq.Enumerable.ToArray(br.Concat(new byte[PktLen - br.Length])); }
            bool Eq(byte[] a, byte[] b) { return a != null && b != null && System.Linq.Enumerable.SequenceEqual(a, b); }
            var keys = Ex60.Keys;
            if (!Eq(PkSimple(CmdLayerCount), Z(new byte[] { CmdLayerCount }))) { bad.Add("11 组包"); }
            if (!Eq(PkSimple(CmdGetProfile), Z(new byte[] { CmdGetProfile }))) { bad.Add("39 组包"); }
            if (!Eq(PkGetBuf(LayerBytes, Chunk), Z(new byte[] { CmdGetBuf, 0, LayerBytes, Chunk }))) { bad.Add("12 组包"); }
            if (!Eq(PkGetBuf(812, Chunk), Z(new byte[] { CmdGetBuf, 3, 44, Chunk }))) { bad.Add("12 末包"); }
            if (!Eq(PkMacroBuf(6188, 8), Z(new byte[] { CmdMacroBuf, 24, 44, 8 }))) { bad.Add("0E 组包"); }
            if (!Eq(PkGetKey(1, 69, keys), Z(new byte[] { CmdGetKey, 1, 4, 13 }))) { bad.Add("04 组包"); }
            if (!Eq(PkSetKey(0, 29, 41, keys), Z(new byte[] { CmdSetKey, 0, 2, 1, 0, 41 }))) { bad.Add("05 组包"); }
            if (!Eq(PkSetKey(1, 15, 0x0204, keys), Z(new byte[] { CmdSetKey, 1, 1, 1, 2, 4 }))) { bad.Add("05 组合键组包"); }

            // ── 黑名单 / 白名单 ──
            foreach (var c in new byte[] { 0x0A, 0x0B, 0x14, 0x06, 0x13, 0x07, 0x09, 0x0F, 0x10, 0x41, 0x40, 0x3A,
                                           0xE1, 0xE3, 0xA0, 0xA6, 0xB2, 0x1F, 0x2D, 0x31, 0x5F, 0x6A, 0x03 })
            { if (Check(Z(new[] { c }), keys) == null || !Forbidden.Contains(c)) { bad.Add("0x" + c.ToString("X2") + " 没拦住"); } }
            foreach (var c in new byte[] { 0x02, 0x08, 0x5E, 0x54, 0x55, 0xF5, 0xF6, 0x64, 0xFF })
            { if (Check(Z(new[] { c }), keys) == null) { bad.Add("0x" + c.ToString("X2") + " 不在白名单也放了"); } }
            if (Allowed.Overlaps(Forbidden)) { bad.Add("白名单和黑名单有交集"); }

            // ── 越界 / 空位 / 尾部非 0 ──
            if (PkGetKey(2, 0, keys) != null || Check(Z(new byte[] { CmdGetKey, 2, 0, 0 }), keys) == null) { bad.Add("层 2 没拦(会打到别的配置)"); }
            if (Check(Z(new byte[] { CmdGetKey, 0, 5, 0 }), keys) == null || Check(Z(new byte[] { CmdGetKey, 0, 0, Cols }), keys) == null) { bad.Add("行列越界没拦"); }
            if (PkSetKey(0, 40, 4, keys) != null || PkSetKey(0, 43, 4, keys) != null) { bad.Add("EX60 空位没拦"); }
            if (PkSetKey(0, 55, 4, Locus61Pro.Keys) != null || PkSetKey(0, 54, 4, keys) != null
                || PkSetKey(0, 54, 4, Locus61Pro.Keys) == null || PkSetKey(0, 55, 4, keys) == null) { bad.Add("空位按板子区分不对"); }
            if (PkGetBuf(830, Chunk) != null || PkGetBuf(0, 29) != null || PkGetBuf(0, 0) != null) { bad.Add("12 越界没拦"); }
            if (PkMacroBuf(8180, Chunk) != null) { bad.Add("0E 越界没拦"); }
            if (Check(Z(new byte[] { CmdLayerCount, 1 }), keys) == null || Check(Z(new byte[] { CmdGetBuf, 0, 0, Chunk, 1 }), keys) == null || Check(Z(new byte[] { CmdSetKey, 0, 0, 0, 0, 4, 9 }), keys) == null) { bad.Add("尾部非 0 没拦"); }
            if (Check(System.Linq.Enumerable.ToArray(Z(new byte[] { CmdLayerCount }).Concat(new byte[1])), keys) == null || Check(new byte[] { CmdLayerCount }, keys) == null) { bad.Add("包长没拦"); }

            // ── 键码编码 ──
            foreach (var v in new ushort[] { 0x7C00, 0x7C01, 0x7C03, 0x5221, 0x5200, 0x7820, 1, 0x7705, 0x9000, 0xA004, MacroMax, 481, 165 })
            { if (ValueOK(v) || PkSetKey(0, 0, v, keys) != null) { bad.Add("值 0x" + v.ToString("X4") + " 没拦"); } }
            foreach (var pr in new[] { ((ushort)0, MKKey.Disabled), ((ushort)1, MKKey.Empty), ((ushort)41, MKKey.Key(41, 0)), ((ushort)225, new MKKey(16, 2, 0)), ((ushort)231, new MKKey(16, 128, 0)),
                ((ushort)262, MKKey.Key(6, 1)), ((ushort)2564, MKKey.Key(4, 10)), ((ushort)4612, MKKey.Key(4, 32)), ((ushort)7980, MKKey.Key(44, 240)),
                ((ushort)169, MKKey.Media(233)), ((ushort)174, MKKey.Media(205)), ((ushort)175, MKKey.Media(387)), ((ushort)0x5221, new MKKey(240, 1, 0)), ((ushort)0x7705, new MKKey(112, 5, 0)),
                ((ushort)0x7C00, new MKKey(251, 0x7C, 0)), ((ushort)481, new MKKey(251, 1, 225)) })
            { if (ToMK(pr.Item1) != pr.Item2) { bad.Add("ToMK 0x" + pr.Item1.ToString("X4") + " = " + ToMK(pr.Item1)); } }
            int nv = 0;
            // Walks every 16-bit value and requires FromMK to rebuild each editable one exactly.
            // It stops at the first mismatch so the list does not flood.
            for (int v = 0; v <= 0xFFFF; v++)
            {
                var mk = ToMK((ushort)v);
                if (!mk.Editable) { continue; } nv++;
                if (FromMK(mk) != v) { bad.Add("来回不一致 0x" + v.ToString("X4")); break; }
            }
            // At least 192 editable values must exist.
            if (nv < 192) { bad.Add("可改值太少 " + nv); }
            if (FromMK(MKKey.Key(4, 17)) >= 0 || FromMK(new MKKey(16, 3, 0)) >= 0 || FromMK(MKKey.Key(225, 1)) >= 0 || FromMK(MKKey.Media(291)) >= 0
                || FromMK(MKKey.Empty) >= 0 || FromMK(new MKKey(240, 1, 0)) >= 0 || FromMK(MKKey.Key(165, 0)) >= 0) { bad.Add("不支持的动作没返回 -1"); }
            if (FromMK(MKKey.Key(224, 0)) != 224) { bad.Add("code2 写法的修饰键"); }

            // ── 解析 ──
            var rb = PkGetBuf(Chunk, Chunk); var ok = System.Linq.Enumerable.ToArray(rb);
            for (int i = 4; i < PktLen; i++) { ok[i] = (byte)i; }
            if (!Eq(ParseBuf(ok, rb), System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Range(4, Chunk), i => (byte)i)))) { bad.Add("12 回包解析"); }
            var bad1 = System.Linq.Enumerable.ToArray(ok); bad1[2] = 0;
            if (ParseBuf(bad1, rb) != null) { bad.Add("12 回显不对没拦"); }
            if (ParseBuf(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(ok, 20)), rb) != null) { bad.Add("12 短包没拦"); }
            var bad2 = System.Linq.Enumerable.ToArray(ok); bad2[0] = 0xFF;
            if (ParseBuf(bad2, rb) != null) { bad.Add("12 命令号不对没拦"); }
            var rk = PkGetKey(1, 0, keys);
            var rk2 = System.Linq.Enumerable.ToArray(rk); rk2[4] = 0x52; rk2[5] = 0x21;
            if (ParseKey(rk2, rk) != 21025) { bad.Add("04 回包解析"); }

            // ── 数量 / 当前配置 ──
            if (ParseLayerCount(Z(new byte[] { CmdLayerCount, 6 })) != TotalLayers
                || ParseLayerCount(Z(new byte[] { CmdLayerCount, 8 })) >= 0
                || ParseLayerCount(Z(new byte[] { CmdLayerCount, 4 })) >= 0
                || ParseLayerCount(Z(new byte[] { 0xFF, 6 })) >= 0) { bad.Add("11 解析"); }
            if (ParseProfile(Z(new byte[] { CmdGetProfile, 2 })) != 2
                || ParseProfile(Z(new byte[] { CmdGetProfile, 3 })) >= 0
                || ParseProfile(Z(new byte[] { CmdGetBuf, 0 })) >= 0) { bad.Add("39 解析"); }

            // ── 记录 / 默认层 ──
            foreach (var m in Models)
            {
                var st = m.Slots;
                var id = m.Board.Id;
                // Each model must map exactly 61 slots to 61 distinct keys. Each slotted key must
                // have a nonzero default, and every key without a slot must default to 0.
                if (st.Count != 61 || System.Linq.Enumerable.Distinct(st.Values).Count() != 61) { bad.Add(id + " 槽数 " + st.Count); }
                if (m.Fw0.Length != Cells) { bad.Add(id + " 默认层长度"); }
                else
                {
                    foreach (var s in st.Values) { if (s < 0 || s >= Cells || m.Fw0[s] == 0) { bad.Add(id + " 键号 " + s + " 落在空位"); break; } }
                    for (int i = 0; i < Cells; i++) { if (!m.Keys.Contains(i) && m.Fw0[i] != 0) { bad.Add(id + " 键号 " + i + " 有键却没槽"); } }
                    foreach (var pr in new Dictionary<int, ushort> { { 0, 41 }, { 13, 42 }, { 28, 57 }, { 40, 40 }, { 53, 224 }, { 58, 44 }, { 61, 230 }, { 64, 21025 }, { 63, 228 } })
                    {
                        if (!st.TryGetValue(pr.Key, out int ph) || m.Fw0[ph] != pr.Value) { bad.Add(id + " 槽 " + pr.Key + " 对不上"); }
                    }
                    // Of the 61 default keys, 60 must be editable. Slot 64 holds 21025 (0x5221),
                    // which ToMK maps to type 240.
                    if (st.Values.Count(k => ToMK(m.Fw0[k]).Editable) != 60) { bad.Add(id + " 默认层可改键数不对"); }
                    if (!m.Board.Title.EndsWith("(实验)") || m.Board.Id.Contains("-factory") || m.Board.Id.Contains("-before-") || m.Board.Id.Contains('/')) { bad.Add(id + " id / title 不合规"); }
                }
            }
            var es = Ex60.Slots;
            if (es[14] != 14 || es[41] != 42 || es[52] != 55 || Ex60.Fw0[42] != 225 || Ex60.Fw0[55] != 229) { bad.Add("EX60 槽号抽查"); }
            var ls = Locus61Pro.Slots;
            // Spot checks that Locus61Pro's reversed row swaps slots 14 and 27, and that its slot
            // 52 lands on key 42.
            if (ls[14] != 27 || ls[27] != 14 || ls[41] != 54 || ls[52] != 42 || Locus61Pro.Fw0[27] != 49 || Locus61Pro.Fw0[14] != 43 || Locus61Pro.Fw0[54] != 229) { bad.Add("Locus 槽号抽查"); }
            if (Drivers.Length != Models.Count(m => m.Board.Registered)) { bad.Add("Drivers 数不对"); }
            return bad;
        }

        /// <summary>
        /// Holds one HID session for one model. The profile field is -1 until Probe or ReadProfile
        /// succeeds inside Probe, and Write depends on it.
        /// </summary>
        private sealed class Core : IMiscCore, System.IDisposable
        {
            private readonly Model m;
            private readonly MiscHid hid;
            public System.Action<string> Log { get; set; } = _ => { };
            /// <summary>
            /// Stores the active onboard profile (0–2) seen at probe time. Write compares it with a
            /// fresh read before changing anything.
            /// </summary>
            private int profile = -1;

            public Core(Model m)
            {
                this.m = m;
                hid = new MiscHid(m.Board);
            }

            public int SettleMs { get { return 1000; } }

            /// <summary>
            /// Log is passed to the HID layer before opening, so messages from the open go to the
            /// same sink.
            /// </summary>
            public void Open() { hid.Log = Log; hid.Open(); }
            public void Dispose() { hid.Dispose(); }

            /// <summary>
            /// Runs Check again with this model's key set, so a packet built for another layout is
            /// refused here. The reply matcher only accepts replies whose first byte repeats the
            /// command.
            /// </summary>
            private byte[] Send(byte[] p, string what)
            {
                if (p == null || Check(p, m.Keys) != null) { throw OnboardException.Refused(what + ":包不合法,没发"); }
                var r = hid.Transact(p, x => x.Length != 0 && x[0] == p[0], what, 0, 800, 3);
                if (r.Length < PktLen) { throw OnboardException.Refused(what + ":回包太短 " + r.Length); }
                return r;
            }

            private int ReadProfile()
            {
                var n = ParseProfile(Send(PkSimple(CmdGetProfile), "读当前配置 0x39"));
                if (n < 0) { throw OnboardException.Refused("当前板载配置号读不出 / 越界,不开放"); }
                return n;
            }

            /// <summary>
            /// Refuses the session unless the keyboard reports 6 layers. The session then exposes
            /// only the current onboard profile as profile 0 with two layers, and names the real
            /// profile number starting from 1.
            /// </summary>
            public MiscProbe Probe()
            {
                var ver = Send(PkSimple(CmdVersion), "读版本 0x01");
                if (ParseLayerCount(Send(PkSimple(CmdLayerCount), "读层数 0x11")) < 0)
                { throw OnboardException.Refused("键盘报的层数不是 6(固件可能变了),不开放写进键盘"); }
                var cur = ReadProfile();
                profile = cur;
                return new MiscProbe
                {
                    Firmware = "z60 " + ver[1] + "." + ver[2],
                    Serial = hid.Serial,
                    Profiles = 1,
                    CurrentProfile = 0,
                    LayerNames = new[] { "主层(板载配置 " + (cur + 1) + ")", "Fn 层(板载配置 " + (cur + 1) + ")" },
                    Slots = m.Slots,
                    Info = new byte[] { ver[1], ver[2], TotalLayers, (byte)cur },
                };
            }

            /// <summary>
            /// Splits a range into requests of at most 28 bytes and appends each verified reply.
            /// For example, layer 1 is offset 140 with length 140, read as five chunks at 140, 168,
            /// 196, 224 and 252.
            /// </summary>
            private byte[] ReadBuf(System.Func<int, int, byte[]> mk, int from, int count, string what)
            {
                var all = new System.Collections.Generic.List<byte>();
                int off = from;
                while (off < from + count)
                {
                    int n = System.Math.Min(Chunk, from + count - off);
                    var req = mk(off, n) ?? throw OnboardException.Refused(what + " 偏移 " + off + " 越界");
                    var data = ParseBuf(Send(req, what), req) ?? throw OnboardException.Refused(what + " 偏移 " + off + " 回包对不上");
                    all.AddRange(data);
                    off += n;
                }
                return all.ToArray();
            }

            /// <summary>
            /// Layer 0 starts at buffer offset 0 and layer 1 at 140. The 140 bytes become 70
            /// two-byte cells indexed by key number.
            /// </summary>
            public byte[][] ReadLayer(int prof, int layer)
            {
                if (prof != 0 || layer < 0 || layer >= LayersPerProfile) { throw OnboardException.Refused("层 " + layer + " / 配置 " + prof + " 越界"); }
                var buf = ReadBuf(PkGetBuf, layer * LayerBytes, LayerBytes, "读键位 0x12");
                if (buf.Length != LayerBytes) { throw OnboardException.Refused("层 " + layer + " 读到 " + buf.Length + " 字节"); }
                return System.Linq.Enumerable.Range(0, Cells).Select(i => new[] { buf[i * 2], buf[i * 2 + 1] }).ToArray();
            }

            public byte[][] ReadDefaults(int prof, int layer) { return null; }

            public System.Collections.Generic.Dictionary<string, byte[]> ReadExtra()
            {
                var extra = new System.Collections.Generic.Dictionary<string, byte[]>();
                int cur = profile >= 0 ? profile : ReadProfile();
                // The read length shrinks by one profile for each profile index: with profile 1 it
                // reads 840 − 280 = 560 bytes in 20 chunks.
                extra["keymap_from_current_profile"] = ReadBuf(PkGetBuf, 0, KeymapBytes - cur * ProfileBytes, "读键位 0x12");
                var cnt = Send(PkSimple(CmdMacroCount), "读宏个数 0x0C");
                extra["macro_count"] = new[] { cnt[1] };
                var size = Send(PkSimple(CmdMacroSize), "读宏区大小 0x0D");
                // The macro area size is big-endian in reply bytes 1–2. The area is read only when
                // its size is from 1 to 8192.
                int n = size[1] << 8 | size[2];
                if (n > 0 && n <= MacroMax) { extra["macro"] = ReadBuf(PkMacroBuf, 0, n, "读宏区 0x0E"); }
                return extra;
            }

            /// <summary>
            /// current holds the cells as they were read. Each changed key is first compared with
            /// the live value, so a write is refused if the keyboard changed since the read.
            /// </summary>
            public void Write(int prof, int layer, System.Collections.Generic.Dictionary<int, byte[]> cells, byte[][] current)
            {
                if (prof != 0 || layer < 0 || layer >= LayersPerProfile || current == null || current.Length != Cells)
                { throw OnboardException.Refused("写:层 / 配置越界"); }
                if (profile < 0) { throw OnboardException.Refused("写之前没读当前配置"); }
                // Reading the profile again detects a profile switch on the keyboard after Probe,
                // which would otherwise point layers 0 and 1 at a different profile.
                if (ReadProfile() != profile) { throw OnboardException.Refused("键盘上切换了板载配置,不写,请重新读取"); }
                var keys = m.Keys;
                // Keys are written one at a time in ascending order. If a later key is refused,
                // the keys already written stay written.
                foreach (var kv in cells.OrderBy(kv => kv.Key))
                {
                    int key = kv.Key;
                    int want = Value(kv.Value);
                    int was = key >= 0 && key < Cells ? Value(current[key]) : -1;
                    if (!keys.Contains(key) || want < 0 || !ValueOK((ushort)want) || was < 0)
                    { throw OnboardException.Refused("键 " + key + " 的值不许写"); }
                    var rq = PkGetKey(layer, key, keys) ?? throw OnboardException.Refused("键 " + key + " 写前读不出");
                    int now = ParseKey(Send(rq, "写前核对 0x04"), rq);
                    if (now < 0) { throw OnboardException.Refused("键 " + key + " 写前读不出"); }
                    // If the live value differs from the one in current, the write is refused.
                    if (now != was) { throw OnboardException.Refused("键 " + key + " 当前值和读取时不一样,不写"); }
                    var set = PkSetKey(layer, key, (ushort)want, keys) ?? throw OnboardException.Refused("键 " + key + " 组包被拦");
                    // The reply to 0x05 must repeat the command, layer, row, column and the two
                    // value bytes.
                    if (!Send(set, "写键 0x05").Take(6).SequenceEqual(set.Take(6)))
                    { throw OnboardException.Refused("键 " + key + " 写入回包对不上"); }
                    // Waits 20 between successive key writes.
                    MiscHid.Pump(20);
                }
            }

            /// <summary>
            /// Cells that are not exactly two bytes become raw type 251 with 255, 255.
            /// </summary>
            public MKKey ToMK(byte[] raw)
            {
                int v = Value(raw);
                return v >= 0 ? MiscZ60.ToMK((ushort)v) : new MKKey(251, 255, 255);
            }

            /// <summary>
            /// Returns null for actions with no 16-bit form or whose value ValueOK rejects, and
            /// ignores the old bytes.
            /// </summary>
            public byte[] FromMK(MKKey k, byte[] old)
            {
                int v = MiscZ60.FromMK(k);
                if (v < 0 || !ValueOK((ushort)v)) { return null; }
                return Cell((ushort)v);
            }
        }
    }
}
