using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery
{
    internal static class MiscRkBy
    {
        public const byte CmdInfo = 0x82;
        public const byte CmdRead = 0x83;
        public const byte CmdWrite = 0x03;
        public static readonly HashSet<byte> Allowed = new HashSet<byte> { CmdInfo, CmdRead, CmdWrite };
        public static readonly HashSet<byte> Forbidden = new HashSet<byte>
        { 0x04, 0x05, 0x06, 0x08, 0x0A, 0x0B, 0x0C, 0x0D, 0x11, 0x12, 0x84, 0x85 };
        /// <summary>
        /// ValueAllowed rejects these whole values before looking at the type byte.
        /// </summary>
        public static readonly HashSet<uint> ForbiddenValues = new HashSet<uint>
        { 0x07000004u, 0x07000000u, 0x07000001u, 0x07000002u, 0x07000003u, 0x07000005u, 0x07000006u,
          0x07000007u, 0x07000008u, 0x07000009u, 0x0700000Au, 0x0700000Du, 0x07000020u, 0x07000021u,
          0x08FF0000u, 0x10000001u, 0x10000002u };

        /// <summary>
        /// 519 = 7 header + 128 cells × 4. Without KeepTail only 7 + 126 × 4 = 511 bytes carry
        /// data, and the last 8 must stay zero.
        /// </summary>
        public const int BodyLen = 519;
        public const int HeadLen = 7;
        public const int Cells = 126;
        public const int DataLen = 504;
        /// <summary>
        /// Layer numbers 0..7 index LayerNames. 4..7 are the MAC layers.
        /// </summary>
        public const int MaxLT = 8;
        public const int TailCells = 128;
        public static readonly byte[] InfoHead = { CmdInfo, 1, 0, 1, 0, 6, 0 };
        public static readonly string[] LayerNames =
        {
            "WIN 默认层", "WIN Fn1 层", "WIN Fn2 层", "WIN Tap 层",
            "MAC 默认层", "MAC Fn1 层", "MAC Fn2 层", "MAC Tap 层",
        };

        // ---- 各型号的槽位 → HID 键号表 ------------------------------------------------
        public static readonly (int Slot, int Key)[] T75Keys = Pairs(
            0, 0x29, 1, 0x35, 2, 0x2b, 3, 0x39,
            4, 0xe1, 5, 0xe0, 7, 0x1e, 8, 0x14,
            9, 0x04, 11, 0xe3, 12, 0x3a, 13, 0x1f,
            14, 0x1a, 15, 0x16, 16, 0x1d, 17, 0xe2,
            18, 0x3b, 19, 0x20, 20, 0x08, 21, 0x07,
            22, 0x1b, 24, 0x3c, 25, 0x21, 26, 0x15,
            27, 0x09, 28, 0x06, 30, 0x3d, 31, 0x22,
            32, 0x17, 33, 0x0a, 34, 0x19, 35, 0x2c,
            36, 0x3e, 37, 0x23, 38, 0x1c, 39, 0x0b,
            40, 0x05, 42, 0x3f, 43, 0x24, 44, 0x18,
            45, 0x0d, 46, 0x11, 48, 0x40, 49, 0x25,
            50, 0x0c, 51, 0x0e, 52, 0x10, 53, 0xe6,
            54, 0x41, 55, 0x26, 56, 0x12, 57, 0x0f,
            58, 0x36, 59, -1, 60, 0x42, 61, 0x27,
            62, 0x13, 63, 0x33, 64, 0x37, 65, 0xe4,
            66, 0x43, 67, 0x2d, 68, 0x2f, 69, 0x34,
            70, 0x38, 72, 0x44, 73, 0x2e, 74, 0x30,
            78, 0x45, 79, 0x2a, 80, 0x31, 81, 0x28,
            82, 0xe5, 83, 0x50, 88, 0x52, 89, 0x51,
            90, 0x4c, 91, 0x4a, 92, 0x4d, 93, 0x4b,
            94, 0x4e, 95, 0x4f);
        public static readonly (int Slot, int Key)[] R87Keys = Pairs(
            0, 0x29, 1, 0x35, 2, 0x2b, 3, 0x39,
            4, 0xe1, 5, 0xe0, 6, 0x3a, 7, 0x1e,
            8, 0x14, 9, 0x04, 11, 0xe3, 12, 0x3b,
            13, 0x1f, 14, 0x1a, 15, 0x16, 16, 0x1d,
            17, 0xe2, 18, 0x3c, 19, 0x20, 20, 0x08,
            21, 0x07, 22, 0x1b, 24, 0x3d, 25, 0x21,
            26, 0x15, 27, 0x09, 28, 0x06, 30, 0x3e,
            31, 0x22, 32, 0x17, 33, 0x0a, 34, 0x19,
            35, 0x2c, 36, 0x3f, 37, 0x23, 38, 0x1c,
            39, 0x0b, 40, 0x05, 42, 0x40, 43, 0x24,
            44, 0x18, 45, 0x0d, 46, 0x11, 48, 0x41,
            49, 0x25, 50, 0x0c, 51, 0x0e, 52, 0x10,
            53, 0xe6, 54, 0x42, 55, 0x26, 56, 0x12,
            57, 0x0f, 58, 0x36, 59, -1, 60, 0x43,
            61, 0x27, 62, 0x13, 63, 0x33, 64, 0x37,
            65, 0x65, 66, 0x44, 67, 0x2d, 68, 0x2f,
            69, 0x34, 70, 0x38, 72, 0x45, 73, 0x2e,
            74, 0x30, 78, 0x00, 79, 0x2a, 80, 0x31,
            81, 0x28, 82, 0xe5, 83, 0xe4, 84, 0x46,
            85, 0x49, 86, 0x4c, 89, 0x50, 90, 0x47,
            91, 0x4a, 92, 0x4d, 94, 0x52, 95, 0x51,
            96, 0x48, 97, 0x4b, 98, 0x4e, 101, 0x4f);
        public static readonly (int Slot, int Key)[] R98Keys = Pairs(
            0, 0x29, 1, 0x35, 2, 0x2b, 3, 0x39,
            4, 0xe1, 5, 0xe0, 6, 0x3a, 7, 0x1e,
            8, 0x14, 9, 0x04, 10, 0x1d, 11, 0xe3,
            12, 0x3b, 13, 0x1f, 14, 0x1a, 15, 0x16,
            16, 0x1b, 17, 0xe2, 18, 0x3c, 19, 0x20,
            20, 0x08, 21, 0x07, 22, 0x06, 24, 0x3d,
            25, 0x21, 26, 0x15, 27, 0x09, 28, 0x19,
            30, 0x3e, 31, 0x22, 32, 0x17, 33, 0x0a,
            34, 0x05, 35, 0x2c, 36, 0x3f, 37, 0x23,
            38, 0x1c, 39, 0x0b, 40, 0x11, 42, 0x40,
            43, 0x24, 44, 0x18, 45, 0x0d, 46, 0x10,
            48, 0x41, 49, 0x25, 50, 0x0c, 51, 0x0e,
            52, 0x36, 53, 0xe6, 54, 0x42, 55, 0x26,
            56, 0x12, 57, 0x0f, 58, 0x37, 59, -1,
            60, 0x43, 61, 0x27, 62, 0x13, 63, 0x33,
            64, 0x38, 65, 0xe4, 66, 0x44, 67, 0x2d,
            68, 0x2f, 69, 0x34, 72, 0x45, 73, 0x2e,
            74, 0x30, 78, 0x4c, 79, 0x2a, 80, 0x31,
            81, 0x28, 82, 0xe5, 83, 0x50, 88, 0x52,
            89, 0x51, 90, 0x49, 91, 0x53, 92, 0x5f,
            93, 0x5c, 94, 0x59, 95, 0x4f, 96, 0x46,
            97, 0x54, 98, 0x60, 99, 0x5d, 100, 0x5a,
            101, 0x62, 102, 0x4b, 103, 0x55, 104, 0x61,
            105, 0x5e, 106, 0x5b, 107, 0x63, 108, 0x4e,
            109, 0x56, 110, 0x57, 112, 0x58);
        public static readonly (int Slot, int Key)[] B75Keys = Pairs(
            0, 0x29, 1, 0x35, 2, 0x2b, 3, 0x39,
            4, 0xe1, 5, 0xe0, 6, 0x3a, 7, 0x1e,
            8, 0x14, 9, 0x04, 11, 0xe3, 12, 0x3b,
            13, 0x1f, 14, 0x1a, 15, 0x16, 16, 0x1d,
            17, 0xe2, 18, 0x3c, 19, 0x20, 20, 0x08,
            21, 0x07, 22, 0x1b, 24, 0x3d, 25, 0x21,
            26, 0x15, 27, 0x09, 28, 0x06, 30, 0x3e,
            31, 0x22, 32, 0x17, 33, 0x0a, 34, 0x19,
            35, 0x2c, 36, 0x3f, 37, 0x23, 38, 0x1c,
            39, 0x0b, 40, 0x05, 42, 0x40, 43, 0x24,
            44, 0x18, 45, 0x0d, 46, 0x11, 48, 0x41,
            49, 0x25, 50, 0x0c, 51, 0x0e, 52, 0x10,
            54, 0x42, 55, 0x26, 56, 0x12, 57, 0x0f,
            58, 0x36, 59, 0xe6, 60, 0x43, 61, 0x27,
            62, 0x13, 63, 0x33, 64, 0x37, 65, -1,
            66, 0x44, 67, 0x2d, 68, 0x2f, 69, 0x34,
            70, 0x38, 72, 0x45, 73, 0x2e, 74, 0x30,
            82, 0xe5, 83, 0x50, 84, 0x4c, 85, 0x2a,
            86, 0x31, 87, 0x28, 88, 0x52, 89, 0x51,
            90, 0x4d, 91, 0x4a, 92, 0x4b, 93, 0x4e,
            95, 0x4f);
        public static readonly (int Slot, int Key)[] Vgn98v3Keys = Pairs(
            0, 0x29, 1, 0x35, 2, 0x2b, 3, 0x39,
            4, 0xe1, 5, 0xe0, 7, 0x1e, 8, 0x14,
            9, 0x04, 11, 0xe3, 12, 0x3a, 13, 0x1f,
            14, 0x1a, 15, 0x16, 16, 0x1d, 17, 0xe2,
            18, 0x3b, 19, 0x20, 20, 0x08, 21, 0x07,
            22, 0x1b, 24, 0x3c, 25, 0x21, 26, 0x15,
            27, 0x09, 28, 0x06, 30, 0x3d, 31, 0x22,
            32, 0x17, 33, 0x0a, 34, 0x19, 35, 0x2c,
            36, 0x3e, 37, 0x23, 38, 0x1c, 39, 0x0b,
            40, 0x05, 42, 0x3f, 43, 0x24, 44, 0x18,
            45, 0x0d, 46, 0x11, 48, 0x40, 49, 0x25,
            50, 0x0c, 51, 0x0e, 52, 0x10, 54, 0x41,
            55, 0x26, 56, 0x12, 57, 0x0f, 58, 0x36,
            59, 0xe6, 60, 0x42, 61, 0x27, 62, 0x13,
            63, 0x33, 64, 0x37, 65, -1, 66, 0x43,
            67, 0x2d, 68, 0x2f, 69, 0x34, 70, 0x38,
            71, 0xe4, 72, 0x44, 73, 0x2e, 74, 0x30,
            78, 0x45, 79, 0x2a, 80, 0x31, 81, 0x28,
            82, 0xe5, 83, 0x50, 84, 0x4c, 88, 0x52,
            89, 0x51, 90, 0x49, 91, 0x53, 92, 0x5f,
            93, 0x5c, 94, 0x59, 95, 0x4f, 96, 0x4a,
            97, 0x54, 98, 0x60, 99, 0x5d, 100, 0x5a,
            101, 0x62, 102, 0x4b, 103, 0x55, 104, 0x61,
            105, 0x5e, 106, 0x5b, 107, 0x63, 108, 0x4e,
            109, 0x56, 110, 0x57, 112, 0x58);

        private const string NoteBy = "只支持插线;先关掉 RK 驱动 / 网页驱动;只改 WIN / MAC 的默认层和 Fn1 层,Fn2 / Tap 层只读";

        public static readonly RkBySpec[] Specs;
        public static IOnboardKeymapDriver[] Drivers;

        /// <summary>
        /// Flat list read as slot, key pairs. An odd trailing value is dropped.
        /// </summary>
        private static (int Slot, int Key)[] Pairs(params int[] a)
            => Enumerable.Range(0, a.Length / 2).Select(i => (a[2 * i], a[2 * i + 1])).ToArray();

        /// <summary>
        /// A new array on every call.
        /// </summary>
        public static MiscBoardInfo[] Boards
            => Specs.Select(s => s.Info).ToArray();

        static MiscRkBy()
        {
            // Writable never lists layers 2, 3, 6 or 7, and KeepTail is only used with report 9,
            // model byte 10 and 4 or 8 layers; the self-test enforces both.
            Specs = new[]
            {
                new RkBySpec
                {
                    Info = new MiscBoardInfo
                    {
                        Id = "rk-t75",
                        Title = "RK T75(实验)",
                        Vid = 0x258a,
                        Pid = 0x01f4,
                        UsagePage = 0xff02,
                        Usage = 1,
                        MinReport = BodyLen,
                        LayerNames = LayerNames,
                        MacLayers = new[] { 4, 5, 6, 7 },
                        Pause = new[] { "rk-t75" },
                        Note = NoteBy,
                        Confidence = 70,
                        Registered = true,
                    },
                    Rid = 9,
                    Psd = new byte[] { 10, 0, 0, 0, 0, 21 },
                    LayerCounts = new[] { 8 },
                    Writable = new[] { 0, 1, 4, 5 },
                    Keys = T75Keys,
                },
                new RkBySpec
                {
                    Info = new MiscBoardInfo
                    {
                        Id = "rk-r87pro-rf",
                        Title = "RK R87 Pro RF(实验)",
                        Vid = 0x258a,
                        Pid = 0x01cb,
                        UsagePage = 0xff00,
                        Usage = 1,
                        MinReport = BodyLen,
                        LayerNames = LayerNames,
                        MacLayers = new[] { 4, 5, 6, 7 },
                        Pause = new[] { "rk-r87pro-rf" },
                        Note = NoteBy,
                        Confidence = 70,
                        Registered = true,
                    },
                    Rid = 9,
                    Psd = new byte[] { 10, 0, 0, 0, 0, 4 },
                    LayerCounts = new[] { 8 },
                    Writable = new[] { 0, 1, 4, 5 },
                    Keys = R87Keys,
                },
                new RkBySpec
                {
                    Info = new MiscBoardInfo
                    {
                        Id = "rk-r98",
                        Title = "RK R98(实验)",
                        Vid = 0x258a,
                        Pid = 0x0143,
                        UsagePage = 0xff00,
                        Usage = 1,
                        MinReport = BodyLen,
                        LayerNames = LayerNames,
                        MacLayers = new[] { 4, 5, 6, 7 },
                        Pause = new[] { "rk-r98" },
                        Note = "只支持插线;先关掉 RK 驱动;只改 WIN 默认层和 Fn1 层,其余层只读",
                        Confidence = 60,
                        Registered = true,
                    },
                    Rid = 6,
                    Psd = new byte[] { 3, 0, 0, 0, 0, 83 },
                    LayerCounts = new[] { 2, 4, 8 },
                    Writable = new[] { 0, 1 },
                    Keys = R98Keys,
                },
                new RkBySpec
                {
                    Info = new MiscBoardInfo
                    {
                        Id = "ilovbee-b75",
                        Title = "ilovbee B75(实验)",
                        Vid = 0x258a,
                        Pid = 0x01e7,
                        UsagePage = 0xff02,
                        Usage = 1,
                        MinReport = BodyLen,
                        LayerNames = LayerNames,
                        MacLayers = new[] { 4, 5, 6, 7 },
                        Pause = new[] { "ilovbee-b75" },
                        Note = "只支持插线;先关掉 iLovbee 驱动;只改 WIN / MAC 的默认层和 Fn1 层,Fn2 / Tap 层只读",
                        Confidence = 65,
                        Registered = true,
                    },
                    Rid = 9,
                    Psd = new byte[] { 10, 0, 0, 0, 0, 18 },
                    LayerCounts = new[] { 8 },
                    Writable = new[] { 0, 1, 4, 5 },
                    Keys = B75Keys,
                },
                new RkBySpec
                {
                    Info = new MiscBoardInfo
                    {
                        Id = "vgn-v98pro-v3",
                        Title = "VGN V98Pro V3(实验)",
                        Vid = 0x258a,
                        Pid = 0x024e,
                        UsagePage = 0xff02,
                        Usage = 1,
                        MinReport = BodyLen,
                        LayerNames = LayerNames,
                        MacLayers = new[] { 4, 5, 6, 7 },
                        Pause = new[] { "vgn-v98pro-v3" },
                        Note = "只支持插线;先关掉 VGN V HUB;先在键盘上切回板载配置 1;只改 WIN / MAC 的默认层和 Fn1 层,其余层只读",
                        Confidence = 65,
                        Registered = true,
                    },
                    Rid = 9,
                    Psd = new byte[] { 10, 0, 0, 0, 0, 44 },
                    LayerCounts = new[] { 4, 8 },
                    Writable = new[] { 0, 1, 4, 5 },
                    Keys = Vgn98v3Keys,
                    KeepTail = true,
                },
            };
            // Specs must be built first because Drivers reads it. Each driver makes a new Core per
            // call of its factory.
            Drivers = Specs.Where(s => s.Info.Registered && s.Info.Confidence >= 55)
                .Select(s => (IOnboardKeymapDriver)new MiscOnboard(s.Info, () => new Core(s))).ToArray();
        }

        /// <summary>
        /// Linear search that returns the first pair for slot s. null means unmapped, unlike -1
        /// (Fn) and 0 (mapped, not counted by Check).
        /// </summary>
        internal static int? KeyAt((int, int)[] ks, int s)
        {
            foreach (var (k, v) in ks) if (k == s) return v;
            return null;
        }

        // ---- 层数据解析 ----------------------------------------------------------------

        public static int CellCount(bool keepTail) => keepTail ? TailCells : Cells;
        /// <summary>
        /// The result is always BodyLen bytes, zero-padded. Input longer than BodyLen makes CopyTo
        /// throw.
        /// </summary>
        private static byte[] Pad(IEnumerable<byte> p)
        {
            var b = p.ToArray();
            var o = new byte[BodyLen];
            b.CopyTo(o, 0);
            return o;
        }

        /// <summary>
        /// The seven-byte header is command, layer, a byte that must stay 0 (the self-test treats
        /// it as the profile number), 1, 0, then 0xf8 0x01, which is 504 (0x01f8) little-endian:
        /// the DataLen echo. Read replies must echo it exactly, so the same 504 goes out even when
        /// 512 data bytes follow in KeepTail mode.
        /// </summary>
        public static byte[] Head(byte cmd, int lt) => new byte[] { cmd, (byte)lt, 0, 1, 0, 0xf8, 1 };

        public static byte[] InfoBody() => Pad(InfoHead);

        public static byte[] ReadBody(int lt)
        {
            // Only layers 0..7 exist. Out-of-range layers return null instead of a packet.
            if (lt < 0 || lt >= MaxLT) return null;
            return Pad(Head(CmdRead, lt));
        }

        public static byte[] WriteBody(int lt, byte[][] current, Dictionary<int, byte[]> cells, ICollection<int> writable, bool keepTail = false)
        {
            if (!writable.Contains(lt) || lt < 0 || lt >= MaxLT || cells == null || cells.Count == 0) return null;
            int n = CellCount(keepTail);
            // current must be the full layer just read, 126 or 128 cells to match keepTail,
            // because every unchanged cell is rebuilt from it.
            if (current == null || current.Length != n || current.Any(c => c == null || c.Length != 4)) return null;
            foreach (var (slot, v) in cells)
            {
                // Slots stop at Cells (126) even in KeepTail mode, so the two tail cells are never
                // changed. A cell that already holds the same value, or whose current value does
                // not decode as editable (Fn, macros, unknown types), rejects the whole write
                // instead of being skipped.
                if (slot < 0 || slot >= Cells || v == null || v.Length != 4 || !ValueAllowed(v)
                    || v.SequenceEqual(current[slot]) || !ToMK(current[slot]).Editable)
                    return null;
            }
            // Unchanged cells are copied byte for byte even if ValueAllowed would reject them. In
            // the self-test, cell 10 holds a type-7 value and still goes out intact, so a
            // read-modify-write keeps special cells.
            var data = new List<byte>(4 * n);
            for (int i = 0; i < n; i++)
                data.AddRange(cells.TryGetValue(i, out var c) ? c : current[i]);
            var body = Pad(Head(CmdWrite, lt).Concat(data));
            return GuardBody(body, writable, keepTail) ? body : null;
        }

        public static bool GuardBody(byte[] b, ICollection<int> writable, bool keepTail = false)
        {
            if (b == null || b.Length != BodyLen || !Allowed.Contains(b[0]) || Forbidden.Contains(b[0])) return false;
            switch (b[0])
            {
                case CmdInfo:
                    return b.SequenceEqual(InfoBody());
                case CmdRead:
                    return b[1] < MaxLT && b.SequenceEqual(ReadBody(b[1]));
                case CmdWrite:
                    if (!writable.Contains(b[1]) || b[1] >= MaxLT || !b.Take(HeadLen).SequenceEqual(Head(CmdWrite, b[1])))
                        return false;
                    // Without KeepTail, a write that has anything past byte 511 is refused, so a
                    // 128-cell layer cannot reach a board that expects 511 bytes. Cell values are
                    // not checked here; WriteBody is the only builder and checks them.
                    return keepTail || b.Skip(511).All(x => x == 0);
                default:
                    return false;
            }
        }

        public static byte[][] LayerData(byte[] r, int lt, bool keepTail = false)
        {
            int n = CellCount(keepTail);
            // The reply header must match the read request for this exact layer, including the 504
            // echo. A reply for another layer or with a changed length byte is refused.
            if (r == null || r.Length < HeadLen + 4 * n || !r.Take(HeadLen).SequenceEqual(Head(CmdRead, lt))) return null;
            // Cell i is at bytes 7 + 4i .. 10 + 4i. Extra bytes past the last cell are ignored.
            return Enumerable.Range(0, n).Select(i => r.Skip(HeadLen + 4 * i).Take(4).ToArray()).ToArray();
        }

        public static byte[] Psd(byte[] r)
        {
            // 13 = 7 header bytes + 6 model bytes. The header must equal InfoHead, whose byte 5
            // (6) is the model length.
            if (r == null || r.Length < 13 || !r.Take(HeadLen).SequenceEqual(InfoHead)) return null;
            return r.Skip(HeadLen).Take(6).ToArray();
        }

        public static uint U32(byte[] c)
        {
            // Big-endian, so 07 00 00 04 is 0x07000004. Bad input gives uint.MaxValue, which is
            // not in ForbiddenValues.
            if (c == null || c.Length != 4) return uint.MaxValue;
            return (uint)c[0] << 24 | (uint)c[1] << 16 | (uint)c[2] << 8 | c[3];
        }

        public static bool ValueAllowed(byte[] c)
        {
            if (c == null || c.Length != 4 || ForbiddenValues.Contains(U32(c))) return false;
            switch (c[0])
            {
                case 0:
                    // Type 0: byte 2 must be 0. Code 0 is allowed only with a modifier
                    // (modifier-only key); otherwise the code must be 4..231.
                    return c[2] == 0 && (c[3] == 0 ? c[1] != 0 : c[3] >= 4 && c[3] <= 231);
                case 2:
                    // Type 2: byte 1 must be 0 and the 16-bit usage must not be 0. All other types
                    // are never writable.
                    return c[1] == 0 && (c[2] != 0 || c[3] != 0);
                default:
                    return false;
            }
        }

        public static MKKey ToMK(byte[] c)
        {
            if (c == null || c.Length != 4) return new MKKey(0xfb, 0xff, 0);
            switch (c[0])
            {
                case 0:
                {
                    if (c[2] != 0) return new MKKey(0xfb, 0, 0);
                    byte mod = c[1];
                    byte code = c[3];
                    // Codes 224..231 fold into the modifier byte: 00 00 00 E1 and 00 02 00 00 both
                    // decode to MKKey(0x10, 2, 0).
                    if (code >= 224 && code <= 231)
                    {
                        mod |= (byte)(1 << (code - 224));
                        code = 0;
                    }
                    // A plain code 1 is the type Check treats as Fn. With a modifier it falls
                    // through to the unknown case below.
                    if (code == 1 && mod == 0) return new MKKey(0xf0, 0, 0);
                    // HID codes 1..3 and 232 and up do not decode as plain keys. They are reported
                    // as type 0xfb, which the self-test expects to be non-editable.
                    if (code >= 1 && code <= 3 || code >= 232) return new MKKey(0xfb, 0, 0);
                    if (mod == 0 && code == 0) return MKKey.Empty;
                    return new MKKey(0x10, mod, code);
                }
                case 2:
                    // A consumer usage sits in bytes 2..3, high byte first. Byte 1 must be 0 and
                    // the usage must not be 0.
                    if (c[1] != 0 || c[2] == 0 && c[3] == 0) return new MKKey(0xfb, 2, 0);
                    return MKKey.Media(c[2] << 8 | c[3]);
                case 13:
                    return new MKKey(0xf0, c[1], 0);
                case 3:
                    return new MKKey(0x70, c[3], 0);
                default:
                    return new MKKey(0xfb, c[0], 0);
            }
        }

        public static byte[] FromMK(MKKey k, byte[] old)
        {
            // If the old bytes already decode to this key, they are returned as they are, so a
            // device spelling such as 00 00 00 E1 is not rewritten to the equivalent 00 02 00 00.
            if (old != null && old.Length == 4 && k.Editable && ToMK(old) == k) return old.ToArray();
            byte[] v;
            switch (k.Type)
            {
                case 0x10:
                {
                    byte mod = k.Code1;
                    byte code = k.Code2;
                    // Modifier HID codes 224..231 become modifier bits, matching ToMK. For
                    // example, 224 turns into 00 01 00 00.
                    if (code >= 224 && code <= 231)
                    {
                        mod |= (byte)(1 << (code - 224));
                        code = 0;
                    }
                    if (mod == 0 && code == 0) return null;
                    v = new byte[] { 0, mod, 0, code };
                    break;
                }
                case 0x30:
                {
                    // MKKey keeps the usage low byte first, but the device wants it high byte
                    // first: usage 402 becomes 02 00 01 92.
                    int usage = k.Code1 | k.Code2 << 8;
                    if (usage == 0) return null;
                    v = new byte[] { 2, 0, (byte)(usage >> 8), (byte)(usage & 0xff) };
                    break;
                }
                default:
                    return null;
            }
            // Keys that fold to nothing, or that use codes 1..3 or 232 and up, end here as null
            // because ValueAllowed refuses them.
            return ValueAllowed(v) ? v : null;
        }

        public static string Check(byte[][] layer, (int Slot, int Key)[] keys)
        {
            if (layer == null || (layer.Length != Cells && layer.Length != TailCells))
                return "默认层长度不对";
            int hit = 0, n = 0;
            foreach (var (s, v) in keys)
            {
                if (v <= 0 || s >= Cells) continue;
                n++;
                // Modifier codes are compared in their folded form, as ToMK returns them.
                var key = v >= 224 && v <= 231 ? new MKKey(0x10, (byte)(1 << (v - 224)), 0) : MKKey.Key(v, 0);
                if (ToMK(layer[s]) == key) hit++;
            }
            // At least 90% of the mapped slots must match. Slots mapped to 0 or -1 are not
            // counted. R87Keys has 88 pairs, 86 counted, so 78 hits are needed (86 × 9 = 774). The
            // self-test breaks 9 of them, leaving 77, which fails.
            if (n == 0 || hit * 10 < n * 9)
                return $"WIN 默认层只对上 Peldera 键表 {hit}/{n} 个键(要 ≥ 90%),键号对不准";
            // Esc must be the exact raw form 00 00 00 29, not just something that decodes to Esc.
            foreach (var (s, v) in keys) if (v == 0x29 && !layer[s].SequenceEqual(new byte[] { 0, 0, 0, 0x29 }))
                return "Esc 格不是 Esc";
            // Slots mapped to -1 must decode to the Fn type (0xf0).
            foreach (var (s, v) in keys) if (v == -1 && ToMK(layer[s]).Type != 0xf0)
                return $"Fn 格({s})不是 Fn";
            return null;
        }

        // ---- 自检 -------------------------------------------------------------------
        public const int SelfTestWriteHash = 313311; // 写层包摘要
        public const int SelfTestTailHash = 122312;  // 尾巴写层包摘要(Mac 端用同样的式子算,两边一致就是对的)

        public static List<string> SelfTest()
        {
            string Hex(byte[] a) => a == null ? "nil" : string.Join(" ", a.Take(16).Select(x => x.ToString("X2")));
            bool Eq(byte[] a, byte[] b) => a != null && a.SequenceEqual(b);
            byte[] B(params int[] v) => v.Select(x => (byte)x).ToArray();
            Dictionary<int, byte[]> C(int k, byte[] v) => new Dictionary<int, byte[]> { [k] = v };
            // Same formula as the Mac side: h = (h × 31 + byte) mod 1000003 over all 519 bytes.
            // The constants above must change together with the packet layout.
            long Digest(byte[] a)
            {
                long h = 0;
                foreach (var x in a) h = (h * 31 + x) % 1000003;
                return h;
            }

            var errs = new List<string>();
            var writable = new[] { 0, 1, 4, 5 };

            var read = ReadBody(5);
            if (read == null || read.Length != BodyLen || !Eq(read.Take(8).ToArray(), B(0x83, 5, 0, 1, 0, 0xf8, 1, 0)) || read.Skip(7).Any(x => x != 0))
                errs.Add("读层包 " + Hex(read));
            if (!Eq(InfoBody().Take(8).ToArray(), B(0x82, 1, 0, 1, 0, 6, 0, 0)) || InfoBody().Length != BodyLen)
                errs.Add("读型号包");

            var layer = Enumerable.Range(0, Cells).Select(_ => new byte[4]).ToArray();
            foreach (var (s, v) in R87Keys)
                if (v > 0) layer[s] = v >= 224 && v <= 231 ? B(0, 1 << (v - 224), 0, 0) : B(0, 0, 0, v);
            layer[59] = B(13, 0, 0, 0);
            layer[78] = B(2, 0, 1, 146);
            layer[10] = B(7, 0, 0, 4);

            var w = WriteBody(4, layer, C(3, B(0, 0, 0, 4)), writable);
            if (w == null)
            {
                errs.Add("写层包组不出");
                return errs;
            }
            // Offsets are 7 + 4 × slot: 7..10 is slot 0 (Esc, 41), 19..22 is slot 3, 47..50 is
            // slot 10, 243..246 is slot 59.
            if (w.Length != BodyLen || !Eq(w.Take(7).ToArray(), B(3, 4, 0, 1, 0, 0xf8, 1))
                || !Eq(w[7..11], B(0, 0, 0, 41)) || !Eq(w[19..23], B(0, 0, 0, 4))
                || !Eq(w[243..247], B(13, 0, 0, 0)) || !Eq(w[47..51], B(7, 0, 0, 4))
                || w.Skip(511).Any(x => x != 0))
                errs.Add("写层包 " + Hex(w));
            long sum = Digest(w);
            if (sum != SelfTestWriteHash) errs.Add($"写层包摘要 {sum}(Mac 应一致)");
            if (!GuardBody(w, writable) || !GuardBody(read, writable) || !GuardBody(InfoBody(), writable))
                errs.Add("合法包被拒");
            foreach (byte cmd in new byte[] { 4, 5, 6, 8, 10, 11, 12, 13, 17, 18, 132, 133, 85, 7 })
            {
                var x = w.ToArray();
                x[0] = cmd;
                if (GuardBody(x, writable)) errs.Add($"命令 {cmd:X2} 没拦");
            }
            var fn2 = w.ToArray();
            fn2[1] = 2;
            if (GuardBody(fn2, writable)) errs.Add("只读层 FN2 写没拦");
            var lt8 = read.ToArray();
            lt8[1] = 8;
            if (GuardBody(lt8, writable)) errs.Add("层 8 读没拦");
            var profile = w.ToArray();
            profile[2] = 1;
            if (GuardBody(profile, writable)) errs.Add("配置号 ≠ 0 没拦");
            var tail = w.ToArray();
            tail[515] = 90;
            if (GuardBody(tail, writable)) errs.Add("尾部不是 0 没拦");
            if (GuardBody(w.Take(518).ToArray(), writable) || GuardBody(w.Concat(new byte[1]).ToArray(), writable))
                errs.Add("长度不对没拦");
            var dirty = read.ToArray();
            dirty[100] = 1;
            if (GuardBody(dirty, writable)) errs.Add("读包带数据没拦");
            if (GuardBody(w, new[] { 0, 1 })) errs.Add("R98 写 MAC 层没拦");
            if (ReadBody(8) != null || ReadBody(-1) != null) errs.Add("读层越界组出了包");
            if (WriteBody(2, layer, C(3, B(0, 0, 0, 4)), writable) != null) errs.Add("只读层组出了写包");
            if (WriteBody(0, layer, C(Cells, B(0, 0, 0, 4)), writable) != null) errs.Add("键号越界组出了写包");
            // 125 cells fits neither layer size.
            if (WriteBody(0, layer.Take(125).ToArray(), C(3, B(0, 0, 0, 4)), writable) != null) errs.Add("整层长度不对组出了写包");
            if (WriteBody(0, layer, C(3, B(7, 0, 0, 4)), writable) != null) errs.Add("AllReset 能写进去");
            foreach (var v in new[] { B(7, 0, 0, 5), B(8, 9, 0, 1), B(3, 0, 0, 1), B(13, 0, 0, 0), B(0, 0, 0, 1), B(0, 0, 0, 0),
                                      B(16, 0, 0, 1), B(6, 1, 0, 0), B(1, 1, 1, 0), B(0, 0, 1, 4), B(2, 1, 0, 233) })
                if (ValueAllowed(v) || WriteBody(0, layer, C(3, v), writable) != null)
                    errs.Add("值 " + Hex(v) + " 没拦");
            // Slot 59 holds Fn in this layer, so it is not editable and must not be overwritten.
            if (WriteBody(0, layer, C(59, B(0, 0, 0, 4)), writable) != null) errs.Add("Fn 格能被覆盖");
            // Slot 78 holds a media key, which decodes as editable, so changing it must succeed.
            if (WriteBody(0, layer, C(78, B(0, 0, 0, 4)), writable) == null) errs.Add("媒体键格不能改");
            if (WriteBody(0, layer, C(3, B(0, 0, 0, 57)), writable) != null) errs.Add("没变的格也算改动");

            // 7 + 504 + 8 = 519 bytes, a full-length reply.
            var reply = Head(CmdRead, 4).Concat(layer.SelectMany(x => x)).Concat(new byte[8]).ToArray();
            var parsed = LayerData(reply, 4);
            if (parsed == null || !parsed.Zip(layer).All(z => z.First.SequenceEqual(z.Second)))
                errs.Add("读层回包解析");
            if (LayerData(reply, 0) != null) errs.Add("层号不对的回包被认了");
            var badLen = reply.ToArray();
            badLen[5] = 0;
            if (LayerData(badLen, 4) != null) errs.Add("长度回显不对被认了");
            // 510 < 7 + 504, so LayerData must refuse it.
            if (LayerData(reply.Take(510).ToArray(), 4) != null) errs.Add("短包被认了");
            if (!Eq(Psd(InfoHead.Concat(B(10, 0, 0, 0, 0, 21)).ToArray()), B(10, 0, 0, 0, 0, 21))
                || Psd(B(0x83).Concat(InfoHead.Skip(1)).Concat(B(1, 2, 3, 4, 5, 6)).ToArray()) != null)
                errs.Add("psd 解析");

            foreach (var (raw, key) in new[]
            {
                (B(0, 0, 0, 4), MKKey.Key(4, 0)),
                (B(0, 2, 0, 0), new MKKey(0x10, 2, 0)),
                (B(0, 1, 0, 6), MKKey.Key(6, 1)),
                (B(0, 10, 0, 33), MKKey.Key(33, 10)),
                (B(2, 0, 0, 226), MKKey.Media(226)),
                (B(2, 0, 1, 146), MKKey.Media(402)),
                (B(2, 0, 2, 159), MKKey.Media(671)),
            })
                if (ToMK(raw) != key || !Eq(FromMK(key, B(0, 0, 0, 41)), raw))
                    errs.Add("编码 " + Hex(raw));
            if (ToMK(B(0, 0, 0, 225)) != new MKKey(0x10, 2, 0) || !Eq(FromMK(new MKKey(0x10, 2, 0), B(0, 0, 0, 225)), B(0, 0, 0, 225)))
                errs.Add("E0~E7 写法来回不一致");
            if (!Eq(FromMK(MKKey.Key(224, 0), B(0, 0, 0, 4)), B(0, 1, 0, 0)))
                errs.Add("修饰键 HID 码没转成修饰位");
            if (ToMK(B(13, 0, 0, 0)).Type != 0xf0 || ToMK(B(13, 1, 0, 0)).Type != 0xf0 || ToMK(B(0, 0, 0, 1)).Type != 0xf0
                || ToMK(B(3, 0, 0, 2)) != new MKKey(0x70, 2, 0) || ToMK(B(0, 0, 0, 0)) != MKKey.Empty)
                errs.Add("特殊键解码");
            foreach (var raw in new[] { B(7, 0, 0, 4), B(8, 9, 1, 0), B(1, 1, 1, 0), B(5, 1, 0, 0), B(6, 1, 0, 0), B(16, 0, 0, 1),
                                        B(22, 0, 0, 0), B(0, 0, 1, 4), B(2, 1, 0, 1), B(2, 0, 0, 0), B(0, 0, 0, 2), B(0, 0, 0) })
                if (ToMK(raw).Editable) errs.Add("特殊键 " + Hex(raw) + " 被当成可改");
            if (FromMK(MKKey.Disabled, B(0, 0, 0, 4)) != null || FromMK(new MKKey(0xf0, 0, 0), B(0, 0, 0, 4)) != null
                || FromMK(MKKey.Media(0), B(0, 0, 0, 4)) != null || FromMK(new MKKey(0x70, 1, 0), B(0, 0, 0, 4)) != null
                || FromMK(MKKey.Key(1, 0), B(0, 0, 0, 4)) != null)
                errs.Add("禁用 / Fn / 宏能编码了");
            // Every byte value after the type is tried against a few middle values, including 128,
            // which does not fit a byte any other way. The first failure per combination stops
            // that run.
            foreach (byte type in new byte[] { 0, 2 })
                foreach (byte mid in new byte[] { 0, 1, 2, 10, TailCells })
                    for (int code = 0; code < 256; code++)
                    {
                        var raw = new byte[] { type, type == 2 ? (byte)0 : mid, type == 2 ? mid : (byte)0, (byte)code };
                        var k = ToMK(raw);
                        if (!k.Editable) continue;
                        if (!Eq(FromMK(k, raw), raw))
                        {
                            errs.Add("来回不一致 " + Hex(raw));
                            break;
                        }
                        // Apart from folded modifier codes, a key must encode to the same bytes
                        // even when the old value is unrelated, so the stored form is canonical.
                        if ((code < 224 || code > 231 || type == 2) && !Eq(FromMK(k, B(9, 9, 9, 9)), raw))
                        {
                            errs.Add("规范写法不一致 " + Hex(raw));
                            break;
                        }
                    }

            var err = Check(layer, R87Keys);
            if (err != null) errs.Add("默认层核对误报:" + err);
            var noFn = layer.Select(x => x.ToArray()).ToArray();
            noFn[59] = B(0, 0, 0, 4);
            if (Check(noFn, R87Keys) == null) errs.Add("Fn 不对没拦");
            var few = layer.Select(x => x.ToArray()).ToArray();
            foreach (int s in new[] { 7, 13, 19, 25, 31, 37, 43, 49, 55 }) few[s] = B(0, 0, 0, 4);
            if (Check(few, R87Keys) == null) errs.Add("对上率不够没拦");
            var noEsc = layer.Select(x => x.ToArray()).ToArray();
            noEsc[0] = B(0, 0, 0, 43);
            if (Check(noEsc, R87Keys) == null) errs.Add("Esc 不对没拦");

            if (KeyAt(T75Keys, 0) != 41 || KeyAt(T75Keys, 12) != 58 || KeyAt(T75Keys, 35) != 44
                || KeyAt(T75Keys, 59) != -1 || KeyAt(T75Keys, 95) != 79 || T75Keys.Length != 82)
                errs.Add("T75 槽号表");
            if (KeyAt(R87Keys, 6) != 58 || KeyAt(R87Keys, 81) != 40 || KeyAt(R87Keys, 94) != 82
                || KeyAt(R87Keys, 101) != 79 || KeyAt(R87Keys, 78) != 0 || R87Keys.Length != 88)
                errs.Add("R87 Pro RF 槽号表");
            if (KeyAt(R98Keys, 6) != 58 || KeyAt(R98Keys, 10) != 29 || KeyAt(R98Keys, 112) != 88
                || KeyAt(R98Keys, 59) != -1 || R98Keys.Length != 99)
                errs.Add("R98 槽号表");
            if (KeyAt(B75Keys, 0) != 41 || KeyAt(B75Keys, 6) != 58 || KeyAt(B75Keys, 65) != -1
                || KeyAt(B75Keys, 59) != 230 || KeyAt(B75Keys, 85) != 42 || KeyAt(B75Keys, 95) != 79 || B75Keys.Length != 81)
                errs.Add("B75 槽号表");
            if (KeyAt(Vgn98v3Keys, 0) != 41 || KeyAt(Vgn98v3Keys, 12) != 58 || KeyAt(Vgn98v3Keys, 35) != 44
                || KeyAt(Vgn98v3Keys, 65) != -1 || KeyAt(Vgn98v3Keys, 69) != 52 || KeyAt(Vgn98v3Keys, 91) != 83
                || KeyAt(Vgn98v3Keys, 112) != 88 || Vgn98v3Keys.Length != 99)
                errs.Add("V98Pro V3 槽号表");

            var full = Enumerable.Range(0, TailCells).Select(_ => new byte[4]).ToArray();
            foreach (var (s, v) in Vgn98v3Keys)
                if (v > 0) full[s] = v >= 224 && v <= 231 ? B(0, 1 << (v - 224), 0, 0) : B(0, 0, 0, v);
            full[65] = B(13, 0, 0, 0);
            full[127] = B(0, 0, 90, 165);
            err = Check(full, Vgn98v3Keys);
            if (err != null) errs.Add("V98Pro V3 默认层核对误报:" + err);
            err = Check(full.Take(Cells).ToArray(), Vgn98v3Keys);
            if (err != null) errs.Add("V98Pro V3 126 格核对误报:" + err);

            var tw = WriteBody(0, full, C(3, B(0, 0, 0, 4)), writable, true);
            if (tw != null)
            {
                // 267..270 is slot 65 (7 + 260). 511..518 are tail cells 126 and 127, which must
                // come through unchanged.
                if (tw.Length != BodyLen || !Eq(tw.Take(7).ToArray(), B(3, 0, 0, 1, 0, 0xf8, 1))
                    || !Eq(tw[19..23], B(0, 0, 0, 4)) || !Eq(tw[267..271], B(13, 0, 0, 0))
                    || !Eq(tw[511..BodyLen], B(0, 0, 0, 0, 0, 0, 90, 165)))
                    errs.Add("尾巴写层包 " + Hex(tw));
                long tailSum = Digest(tw);
                if (tailSum != SelfTestTailHash) errs.Add($"尾巴写层包摘要 {tailSum}(Mac 应一致)");
                if (!GuardBody(tw, writable, true)) errs.Add("尾巴写层包被拒");
                if (GuardBody(tw, writable)) errs.Add("RK 板子收了带尾巴的写包");
                var badCmd = tw.ToArray();
                badCmd[0] = 17;
                if (GuardBody(badCmd, writable, true)) errs.Add("尾巴模式 11 没拦");
                var tap = tw.ToArray();
                tap[1] = 3;
                if (GuardBody(tap, writable, true)) errs.Add("尾巴模式 Tap 层写没拦");
                var badProfile = tw.ToArray();
                badProfile[2] = 1;
                if (GuardBody(badProfile, writable, true)) errs.Add("尾巴模式配置号 ≠ 0 没拦");
            }
            else
            {
                errs.Add("尾巴写层包组不出");
            }
            // Slot 127 and slot Cells (126) are tail cells and must be refused even in KeepTail
            // mode.
            if (WriteBody(0, full, C(127, B(0, 0, 0, 4)), writable, true) != null || WriteBody(0, full, C(Cells, B(0, 0, 0, 4)), writable, true) != null)
                errs.Add("尾巴格能被改");
            if (WriteBody(0, full.Take(Cells).ToArray(), C(3, B(0, 0, 0, 4)), writable, true) != null)
                errs.Add("尾巴模式收了 126 格");
            if (WriteBody(0, full, C(3, B(0, 0, 0, 4)), writable) != null)
                errs.Add("RK 模式收了 128 格");
            if (WriteBody(0, full, C(65, B(0, 0, 0, 4)), writable, true) != null)
                errs.Add("V98Pro V3 Fn 格能被覆盖");

            // Exactly 7 + 512 = 519 bytes. Without keepTail, the same reply must still parse as
            // 126 cells.
            var tailReply = Head(CmdRead, 1).Concat(full.SelectMany(x => x)).ToArray();
            var tailParsed = LayerData(tailReply, 1, true);
            if (tailParsed == null || tailParsed.Length != TailCells
                || !tailParsed.Zip(full).All(z => z.First.SequenceEqual(z.Second))
                || LayerData(tailReply, 1)?.Length != Cells)
                errs.Add("尾巴读层回包解析");
            // 518 < 7 + 512, one byte short for a 128-cell layer.
            if (LayerData(tailReply.Take(518).ToArray(), 1, true) != null)
                errs.Add("尾巴模式短包被认了");

            foreach (var spec in Specs)
            {
                if (spec.Keys.Select(k => k.Item1).Distinct().Count() != spec.Keys.Length || spec.Keys.Any(k => k.Item1 >= Cells || k.Item1 < 0))
                    errs.Add(spec.Info.Id + " 槽号重复 / 越界");
                if (!spec.Info.Title.EndsWith("(实验)") || spec.Info.Id.Contains("-factory") || spec.Info.Id.Contains("-before-") || spec.Info.Id.Contains('/'))
                    errs.Add(spec.Info.Id + " 标题 / id");
                if (spec.Info.Pause.Length != 1 || spec.Info.Pause[0] != spec.Info.Id || spec.Psd.Length != 6 || spec.Rid != 6 && spec.Rid != 9)
                    errs.Add(spec.Info.Id + " pause / psd / rid");
                if (spec.Writable.Any(l => l == 2 || l == 3 || l == 6 || l == 7))
                    errs.Add(spec.Info.Id + " FN2 / Tap 不该可写");
                // Drivers are filtered on both Registered and Confidence ≥ 55. This keeps the two
                // in step so the drivers count check below holds.
                if (spec.Info.Registered != spec.Info.Confidence >= 55)
                    errs.Add(spec.Info.Id + " 把握 / 注册不一致");
                if (spec.KeepTail && (spec.Rid != 9 || spec.Psd[0] != 10 || spec.LayerCounts.Any(n => n != 4 && n != 8)))
                    errs.Add(spec.Info.Id + " 尾巴模式只给 G5 二代 report 9");
            }
            if (Specs.Select(s => s.Info.Id).Distinct().Count() != Specs.Length)
                errs.Add("id 重复");
            if (Drivers.Length != Specs.Count(s => s.Info.Registered))
                errs.Add("drivers 数量");
            return errs;
        }

        private sealed class Core : IMiscCore, IDisposable
        {
            private readonly RkBySpec spec;
            private readonly MiscHid hid;
            private int layers;
            private Action<string> log = _ => { };
            private DateTime lastWrite = DateTime.MinValue;

            public Core(RkBySpec s)
            {
                spec = s;
                hid = new MiscHid(s.Info);
            }

            public Action<string> Log
            {
                get => log;
                set
                {
                    // null becomes a no-op logger, and the same logger is passed to the HID layer.
                    log = value ?? (_ => { });
                    hid.Log = log;
                }
            }

            public int SettleMs => 500;

            public void Open() => hid.Open();

            public void Dispose() => hid.Dispose();

            private void Send(byte[] body)
            {
                if (!GuardBody(body, spec.Writable, spec.KeepTail))
                    throw OnboardException.Refused("包不在白名单里,不发");
                // Without KeepTail, GuardBody has already proven bytes 511..518 are zero, so
                // cutting to 511 drops only padding. KeepTail boards get all 519 bytes so cells
                // 126 and 127 go back unchanged.
                hid.SetFeature(body.Take(spec.KeepTail ? BodyLen : 511).ToArray(), spec.Rid);
            }

            private byte[] Ask(byte[] body, string what, Func<byte[], bool> parse)
            {
                // Three tries. Each resends the request before reading the feature report back.
                // The reply is accepted only when parse accepts it.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    Send(body);
                    MiscHid.Pump(30);
                    var r = hid.GetFeature(spec.KeepTail ? BodyLen : 511, spec.Rid);
                    if (parse(r)) return r;
                    MiscHid.Pump(50);
                }
                throw OnboardException.Timeout(what);
            }

            private byte[][] ReadLT(int lt)
            {
                var body = ReadBody(lt) ?? throw OnboardException.Refused($"层号 {lt} 越界");
                // Ask has already proven that LayerData accepts this reply, so the second parse
                // cannot return null.
                return LayerData(Ask(body, $"读第 {lt + 1} 张键位表", x => LayerData(x, lt, spec.KeepTail) != null), lt, spec.KeepTail);
            }

            private byte[][] TryReadLT(int lt)
            {
                // Any failure, timeouts and refusals alike, counts as "no such layer" while
                // probing the layer count.
                try
                {
                    return ReadLT(lt);
                }
                catch
                {
                    return null;
                }
            }

            public MiscProbe Probe()
            {
                var psd = Psd(Ask(InfoBody(), "读型号", x => Psd(x) != null));
                var hex = string.Concat(psd.Select(x => x.ToString("x2")));
                // The six bytes must match this spec exactly before any layer is read, so a
                // different board on the same VID/PID is refused.
                if (!psd.SequenceEqual(spec.Psd))
                    throw OnboardException.Refused("型号回包 " + hex + " 不是 " + spec.Info.Title);
                int count = 0;
                byte[][] first = null;
                for (int lt = 0; lt < MaxLT; lt++)
                {
                    var data = TryReadLT(lt);
                    if (data == null) break;
                    if (lt == 0) first = data;
                    count = lt + 1;
                }
                // Reading stops at the first failure, so slot count + 1 is tried as well. If
                // layers 0..3 read, 4 fails and 5 reads again, the count of 4 is not trusted.
                if (count > 0 && count + 1 < MaxLT && TryReadLT(count + 1) != null)
                    throw OnboardException.Refused($"键位表读得断断续续(第 {count + 1} 张读不到、后面的又读得到),不开放");
                // The count check runs before Check so first is never null: count 0 is never in
                // LayerCounts.
                if (!spec.LayerCounts.Contains(count))
                    throw OnboardException.Refused($"只读到 {count} 张键位表,层数探测不出来,不开放写进键盘");
                var err = Check(first, spec.Keys);
                if (err != null) throw OnboardException.Refused(err);
                layers = count;
                var slots = new Dictionary<int, int>();
                // Slots are identity-mapped and only those below Cells are offered, so the tail
                // cells are never exposed for editing.
                foreach (var (s, _) in spec.Keys)
                    if (s < Cells) slots[s] = s;
                Log($"[写进键盘] {spec.Info.Title} psd {hex},{count} 张键位表");
                return new MiscProbe
                {
                    Firmware = "psd " + hex,
                    Serial = hid.Serial,
                    Profiles = 1,
                    CurrentProfile = 0,
                    LayerNames = LayerNames.Take(count).ToArray(),
                    Slots = slots,
                    Info = psd,
                };
            }

            public byte[][] ReadLayer(int profile, int layer)
            {
                // Before Probe, layers is 0 and reading any layer below MaxLT is allowed.
                if (profile != 0 || layer < 0 || layer >= (layers > 0 ? layers : MaxLT))
                    throw OnboardException.Refused($"配置 {profile + 1} 层 {layer + 1} 不存在");
                return ReadLT(layer);
            }

            public byte[][] ReadDefaults(int profile, int layer) => null;

            public Dictionary<string, byte[]> ReadExtra() => new Dictionary<string, byte[]>();

            public void Write(int profile, int layer, Dictionary<int, byte[]> cells, byte[][] current)
            {
                // Writing needs a finished Probe: until then layers is 0 and every layer is
                // refused.
                if (profile != 0 || layer < 0 || layer >= layers)
                    throw OnboardException.Refused($"配置 {profile + 1} 层 {layer + 1} 不存在");
                if (!spec.Writable.Contains(layer))
                    throw OnboardException.Refused(LayerNames[layer] + " 只读,不写");
                var body = WriteBody(layer, current, cells, spec.Writable, spec.KeepTail)
                    ?? throw OnboardException.Refused("写入内容没过检查(越界 / 特殊键 / 不允许的键值),不写");
                // Consecutive writes are spaced at least 200 ms apart, measured from the end of
                // the previous Send.
                int wait = 200 - (int)(DateTime.UtcNow - lastWrite).TotalMilliseconds;
                if (wait > 0) MiscHid.Pump(wait);
                Send(body);
                lastWrite = DateTime.UtcNow;
                Log($"[写进键盘] 写 {LayerNames[layer]}(改 {cells.Count} 格,整层 {(spec.KeepTail ? 512 : DataLen)} 字节)");
                // A write gets no reply to wait for, so the 250 ms pump is the only settling time
                // after it.
                MiscHid.Pump(250);
            }

            public MKKey ToMK(byte[] raw) => MiscRkBy.ToMK(raw);

            public byte[] FromMK(MKKey k, byte[] old) => MiscRkBy.FromMK(k, old);
        }
    }
}
