/*
 * Provides a command layer for three keyboard models reached over a RAW HID interface, plus a
 * per-device session that reads and edits their four key layers. Packet builds every 64-byte
 * request and returns null for any command outside the allow lists or any bad offset, length or
 * cell, and the session's Q refuses to send a null. Replies are matched to requests by Pair, and
 * large regions are read in 56-byte pieces from ReadPlan. ToMK and FromMK translate 3-byte
 * firmware cells to and from MKKey values. During Probe, BuildSlots aligns the light matrix with
 * factory layer 0 to decide which keys may be written, and Write refuses to run before Probe has
 * succeeded.
 */
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// Holds the protocol constants, model tables and pure helpers; only the nested Core holds a HID
/// handle.
/// </summary>
internal static class MiscRdr
{
    /// <summary>
    /// CStart and CStop bracket a session in Open and Dispose, and CRtEnd is sent best effort
    /// before CStart.
    /// </summary>
    public const byte
        CStart = 0x10, CStop = 0x11, CInfo = 0x12, CFunc = 0x14,
        CRtEnd = 0x2F, CMacro = 0x2C, CLight = 0x32;
    /// <summary>
    /// All three arrays are indexed by layer 0..3, so CDefault[i], CGetUser[i] and CSetUser[i]
    /// refer to the same layer.
    /// </summary>
    public static readonly byte[] CDefault = { 0x16, 0x17, 0x18, 0x19 }; // 出厂层 1..4
    public static readonly byte[] CGetUser = { 0x1A, 0x1C, 0x1E, 0x20 }; // 层 1..4
    public static readonly byte[] CSetUser = { 0x1B, 0x1D, 0x1F, 0x21 };
    /// <summary>
    /// These three sets choose Packet's branch: Control packets carry nothing, Reads carry a
    /// length, and Writes carry cells; a byte in none of them is refused.
    /// </summary>
    public static readonly HashSet<byte> Control = new() { CStart, CStop, CRtEnd };
    /// <summary>
    /// Lists the CDefault and CGetUser bytes as literals, so a change to those arrays must be
    /// repeated here.
    /// </summary>
    public static readonly HashSet<byte> Reads = new() { CInfo, CFunc, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1C, 0x1E, 0x20, CMacro, CLight };
    /// <summary>
    /// Same bytes as CSetUser; they must stay in step.
    /// </summary>
    public static readonly HashSet<byte> Writes = new() { 0x1B, 0x1D, 0x1F, 0x21 };
    // 绝不发的命令
    public static readonly HashSet<byte> Forbidden = new()
    {
        0x31, 0x13, 0x15, 0x23, 0x25, 0x27, 0x29, 0x2B, 0x2D, 0x2E, 0x3B, 0x3C, 0x3D,
        0xE0, 0xE1, 0xC0, 0xA0, 0xA1, 0xA4, 0x55,
    };
    /// <summary>
    /// A packet is 64 bytes with the payload at byte 8, which leaves 56 for Chunk; LayerBytes is
    /// Cells × 3 = 384.
    /// </summary>
    public const int Chunk = 56, LayerBytes = 384, Cells = 128, InfoBytes = 56,
                     FuncBytes = 64, LightBytes = 128, MacroMax = 16384;
    public static readonly string[] LayerNames = { "标准层", "Fn 层", "Fn2 层", "Fn3 层" };
    private const string Note = "只支持插线;用前先关掉 PMO 网页驱动;保存后等 3 秒再拔线";

    // ---- 三款型号:键号 0..127 对应的 HID,-1 = 无按键,0 = Fn ----
    public sealed class Model
    {
        public MiscBoardInfo Board = null!;
        public int DevType;                   // 设备信息第 11 字节
        /// <summary>
        /// Indexed by key number, the same number the light matrix stores for that key; its length
        /// sets how many keys BuildSlots tries to align.
        /// </summary>
        public int[] Codes = null!;
        /// <summary>
        /// Consulted only when a key's own number is missing from the light matrix.
        /// </summary>
        public Dictionary<int, int> Alias = new(); // 键号 → 灯号表里替代它的键号
    }

    // 极光80:VID 14000 PID 12292,型号 101;RAW HID 在 usage 0xFF60/0x61
    public static readonly Model Aurora80 = new()
    {
        DevType = 101,
        Board = new MiscBoardInfo
        {
            Id = "aurora80", Title = "PMO 极光80(实验)", Vid = 14000, Pid = 12292,
            UsagePage = 0xFF60, Usage = 0x61, MinReport = 64, LayerNames = LayerNames,
            Pause = new[] { "aurora80" }, HasDefaults = true, Note = Note,
            Confidence = 80, Registered = true,
        },
        Codes = new[]
        {
            41, 58, 59, 60, 61, 62, 63, 0x40, 65, 66, 67, 68, 69, 70, 71, 72, 53,
            30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46, 42, 73, 74, 75, 43,
            20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49, 76, 77, 78, 57,
            4, 22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 40, 0xE1, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56,
            0xE5, 82, 0xE0, 0xE3, 0xE2, 44, 0xE6, 0, 0x65, 0xE4, 80, 81, 79,
        },
    };

    // PMO P75:VID 14000 PID 12331,型号 102;RAW HID 在 usage 0xFF60/0x61;1.15 固件只读(见 fw115)
    public static readonly Model P75 = new()
    {
        DevType = 102,
        Board = new MiscBoardInfo
        {
            Id = "pmo-p75", Title = "PMO P75(实验)", Vid = 14000, Pid = 12331,
            UsagePage = 0xFF60, Usage = 0x61, NameExcludes = new[] { "AURORA" },
            MinReport = 64, LayerNames = LayerNames, Pause = new[] { "pmo-p75" },
            HasDefaults = true, Note = Note, Confidence = 60, Registered = false, // 不注册
        },
        Codes = new[]
        {
            41, 58, 59, 60, 61, 62, 63, 0x40, 65, 66, 67, 68, 69, 53,
            30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46, 42, 76, 43,
            20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49, 77, 57,
            4, 22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 40, 75, 0xE1, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56,
            0xE5, 82, 78, 0xE0, 0xE3, 0xE2, 44, 0xE6, 0, 80, 81, 79,
        },
    };

    // PMOKEY WAVE75:VID 14000 PID 12297,型号 103;RAW HID 在 usage 0xFF60/0x61
    public static readonly Model Wave75 = new()
    {
        DevType = 103,
        Board = new MiscBoardInfo
        {
            Id = "pmo-wave75", Title = "PMOKEY WAVE75(实验)", Vid = 14000, Pid = 12297,
            UsagePage = 0xFF60, Usage = 0x61,
            MinReport = 64, LayerNames = LayerNames, Pause = new[] { "pmo-wave75" },
            HasDefaults = true,
            Note = "只支持插线;VIA 版固件不支持;用前先关掉 PMO 网页驱动;保存后等 3 秒再拔线",
            Confidence = 75, Registered = true,
        },
        Codes = new[]
        {
            41, 58, 59, 60, 61, 62, 63, 0x40, 65, 66, 67, 68, 69, 74, 76, 53,
            30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46, 42, 77, 43,
            20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49, 75, 57, -1,
            4, 22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 40, 78, 0xE1, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56,
            0xE5, 82, 0xE0, 0xE3, 0xE2, 44, 0, 0xE4, 80, 81, 79,
        },
        Alias = new() { { 45, 46 } },
    };

    /// <summary>
    /// SelfTest expects Drivers to come out in this order.
    /// </summary>
    public static readonly Model[] Models = { Aurora80, P75, Wave75 };
    /// <summary>
    /// Builds a new array on each access.
    /// </summary>
    public static MiscBoardInfo[] Boards => Models.Select(m => m.Board).ToArray();
    // 只注册 Registered 的型号(P75 不注册)
    public static IOnboardKeymapDriver[] Drivers => Models.Where(m => m.Board.Registered)
        .Select(m => (IOnboardKeymapDriver)new MiscOnboard(m.Board, () => new Core(m))).ToArray();

    /// <summary>
    /// Rebuilt as a new set on every access, and Packet reads it once per packet.
    /// </summary>
    public static HashSet<byte> Allowed =>
        new(Control.Concat(Reads).Concat(Writes));

    /// <summary>
    /// Gives the upper bound for offset + len in Packet's read branch; the layer commands fall to
    /// the default of 384.
    /// </summary>
    private static int ReadSize(byte cmd) => cmd switch
    {
        CInfo => InfoBytes, CFunc => FuncBytes, CLight => LightBytes, CMacro => MacroMax, _ => LayerBytes,
    };

    // ---- 一格的校验:可写编码就三种:单键 10 mod key / 媒体 30 lo hi / 禁用 05 03 00 ----
    public static bool CellOK(byte[] c) =>
        c != null && c.Length == 3 &&
        (c[0] == 0x10 || c[0] == 0x30 || (c[0] == 5 && c[1] == 3 && c[2] == 0));

    // ---- 封一个包,不合法就 null。低字节在前;控制包长度固定 0x38 ----
    public static byte[] Packet(byte cmd, int offset = 0, int len = 0, byte[]? data = null)
    {
        // A null return means refusal; Q turns it into an exception, so nothing is sent.
        if (!Allowed.Contains(cmd) || Forbidden.Contains(cmd)) return null!;
        if (offset < 0 || offset > 0xFFFF) return null!;          // 地址最多 16 位:超了会截断(越界前必须先挡)
        // Bytes 5 to 7 stay zero, and any write payload starts at byte 8.
        var p = new byte[FuncBytes];
        // Offset is little-endian: 336 = 0x0150 gives p[2]=0x50 and p[3]=0x01.
        p[0] = 0xAA; p[1] = cmd; p[2] = (byte)(offset & 0xFF); p[3] = (byte)(offset >> 8);
        // Control commands must have no offset, length or data, and always carry 56 in the length
        // byte.
        if (Control.Contains(cmd))
        {
            if (offset != 0 || data != null || len != 0) return null!;
            p[4] = Chunk;
        }
        else if (Reads.Contains(cmd))
        {
            // For example, 0x32 at offset 112 with len 16 ends at 128 = LightBytes and passes,
            // while len 17 fails; len is capped at 56, so the byte cast cannot overflow.
            if (data != null || len < 1 || len > Chunk || offset + len > ReadSize(cmd)) return null!;
            p[4] = (byte)len;
        }
        else if (Writes.Contains(cmd))
        {
            // Only whole 3-byte cells are accepted, so the largest write is 54 bytes (18 cells),
            // because 56 is not a multiple of 3.
            if (data == null || data.Length == 0 || data.Length > Chunk || data.Length % 3 != 0) return null!;
            // The length may be omitted; if it is given, it must equal the data length.
            if (len != 0 && len != data.Length) return null!;
            // Keeps each write on cell boundaries and inside one layer: offset 381 with 3 bytes
            // ends at 384 and passes, but 381 + 6 = 387 fails.
            if (offset % 3 != 0 || offset + data.Length > LayerBytes) return null!;
            // One bad cell rejects the whole packet, so a block can never carry a special code
            // mixed in with good ones.
            for (var i = 0; i < data.Length; i += 3)
                if (!CellOK(data[i..(i + 3)])) return null!;
            p[4] = (byte)data.Length;
            // The firmware reads cell bytes from byte 8 onward, after the 8-byte header.
            data.CopyTo(p, 8);
        }
        else return null!;
        return p;
    }

    // 回包配对:包头对上才算数
    public static byte[] Pair(byte[] pkt, byte[] raw)
    {
        if (raw == null) return null!;
        // The header may start at index 0 or 1, and at least 8 bytes must follow that start: a
        // 7-byte reply checks nothing, and an 8-byte one checks only index 0.
        var hi = Math.Min(2, raw.Length - 7);
        for (var i = 0; i < hi; i++)
            if (raw[i] == 0xAA && raw[i + 1] == pkt[1] && raw[i + 2] == pkt[2] && raw[i + 3] == pkt[3] && raw[i + 4] == pkt[4])
                return raw[i..];
        return null!;
    }

    // 56 字节一块读的分段
    public static List<(int, int)> ReadPlan(int total)
    {
        // ReadPlan(384) gives 7 pieces ending with (336, 48), ReadPlan(128) gives 56, 56, 16, and
        // a total of zero or less gives an empty plan.
        var plan = new List<(int, int)>();
        for (var off = 0; off < total; off += Chunk) plan.Add((off, Math.Min(Chunk, total - off)));
        return plan;
    }

    /// <summary>
    /// Maps 0xE0..0xE7 to bits 0x01..0x80 and any other usage to 0.
    /// </summary>
    private static byte ModBit(byte hid) => hid is >= 0xE0 and <= 0xE7 ? (byte)(1 << (hid - 0xE0)) : (byte)0;

    // ---- 固件格编码 ↔ Peldera 槽键 ----
    public static MKKey ToMK(byte[] r)
    {
        // Type 251 marks a cell that cannot be edited; a null or wrong-length cell becomes 251, 0,
        // 0.
        if (r == null || r.Length != 3) return new MKKey(251, 0, 0);
        var name = r[0];
        if (name == 0x10)  // 单键:修饰键本身折成修饰位
        {
            // A modifier usage merges into the existing bits: 10 00 E1 becomes (0x10, 0x02, 0),
            // and 10 01 E6 becomes (0x10, 0x41, 0).
            var mb = ModBit(r[2]);
            return mb == 0 ? new MKKey(0x10, r[1], r[2]) : new MKKey(0x10, (byte)(r[1] | mb), 0);
        }
        if (name == 0x30) return new MKKey(0x30, r[1], r[2]); // 媒体键
        if (name == 5 && r[1] == 3 && r[2] == 0) return MKKey.Disabled;
        if (name == 0x00) return MKKey.Empty;                 // 透明
        // Only the first two bytes identify Fn; the third is ignored.
        if (name == 0x50 && r[1] == 0x02) return new MKKey(0xF0, 0, 0); // Fn = 50 02 xx
        // The macro number comes from the third byte; the second is dropped.
        if (name == 0x60) return new MKKey(0x70, r[2], 0);    // 宏:70 + 宏号
        // Keeps the first two bytes so the type stays visible, but FromMK refuses to encode type
        // 251.
        return new MKKey(251, r[0], r[1]);
    }

    // ---- Peldera 槽键 → 固件格编码:HID 范围外 / 特殊键一律 null(特殊键只读)----
    public static byte[] FromMK(MKKey k, byte[] old)
    {
        // 语义没变就原样写回旧值
        if (old != null && old.Length == 3 && CellOK(old) && ToMK(old) == k) return old;
        // Only types 0x10 and 0x30 can be encoded; everything else falls through to null.
        if (k.Type == 0x10)
        {
            var code1 = k.Code1;
            var code2 = k.Code2;
            // Folds modifiers the same way ToMK does, so Key(0xE1, 0) encodes to 10 02 00.
            var mb1 = ModBit(code2);
            if (mb1 != 0)
            {
                code1 |= mb1;
                code2 = 0;
            }
            // A key with no bits and no usage is written as the disabled cell 05 03 00, never as
            // 10 00 00.
            if (code1 == 0 && code2 == 0) return new byte[] { 5, 3, 0 };      // Disabled 禁用格
            // This runs after folding, so 0xE0..0xE7 are already bits; it refuses usages 1..3 and
            // anything above 0xDF, but allows a code2 of zero (a modifier alone).
            if (code2 != 0 && code2 is < 4 or > 0xDF) return null!;           // HID 范围外,不编
            return new byte[] { 0x10, code1, code2 };
        }
        if (k.Type == 0x30)
        {
            // 媒体 0 不编
            if (k.Code1 == 0 && k.Code2 == 0) return null!;
            // Apart from the all-zero case, media codes are passed through unchecked.
            return new byte[] { 0x30, k.Code1, k.Code2 };
        }
        return null!; // 其他类型只读
    }

    // ---- 灯号表 ↔ 出厂层对齐 ----
    private static int HidOf(byte[] r)
    {
        // Returns -2 for Fn, -1 for cells with no usage to compare, and the usage code otherwise.
        if (r[0] == 0x50 && r[1] == 0x02) return -2;      // Fn
        if (r[0] != 0x10) return -1;                      // 非单键 / 透明 / 宏 / 禁用:没有可对齐的槽
        // Only an exact single bit maps to a modifier key; a combination such as 0x03 gets -1 from
        // the switch and falls back to r[2].
        if (r[1] != 0)                                     // 单个修饰位归到对应修饰键
        {
            var mod = r[1] switch
            {
                0x01 => 0xE0, 0x02 => 0xE1, 0x04 => 0xE2, 0x08 => 0xE3,
                0x10 => 0xE4, 0x20 => 0xE5, 0x40 => 0xE6, 0x80 => 0xE7, _ => -1,
            };
            if (mod >= 0) return mod;
        }
        return r[2];                                       // 纯 HID
    }
    /// <summary>
    /// Returns key number → cell index (0..127) for the keys whose factory cell matches the model
    /// table, or throws Refused if the lengths are wrong or too few keys match.
    /// </summary>
    public static Dictionary<int, int> BuildSlots(Model m, byte[] light, byte[] def0)
    {
        if (light == null || def0 == null || light.Length != LightBytes || def0.Length != LayerBytes)
            throw OnboardException.Refused("灯光矩阵 / 出厂表长度不对");
        var slots = new Dictionary<int, int>();           // 键号→格
        var bad = new HashSet<int>();                     // 固件重复出现的灯号
        // light[i] holds the key number placed at cell i, and 0xFF marks an empty cell.
        for (var i = 0; i < light.Length; i++)
        {
            var slot = light[i];
            if (slot == 0xFF) continue;
            if (slots.ContainsKey(slot)) bad.Add(slot); else slots[slot] = i;
        }
        // A key number that appears in two cells is dropped entirely, rather than keeping one of
        // the cells.
        foreach (var s in bad) slots.Remove(s);
        var want = new Dictionary<int, int>();            // 键号 → 格
        var mapped = 0;
        // mapped counts every key with a code ≥ 0, found or not; the 90% rule then needs 79 of 87
        // (790 ≥ 783), and 70 of 80 fails (700 < 720).
        for (var key = 0; key < m.Codes.Length; key++)
        {
            var code = m.Codes[key];
            if (code < 0) continue;
            mapped++;
            int s;
            // The alias is tried only after the key's own number is not found.
            if (!slots.TryGetValue(key, out s) && !(m.Alias.TryGetValue(key, out var a) && slots.TryGetValue(a, out s)))
                continue; // 灯号表里没有
            // The slot comes from a light byte kept below 128, so the 3-byte slice always fits
            // inside the 384-byte layer.
            var h = HidOf(def0[(3 * s)..(3 * s + 3)]);
            // A Fn key (code 0) must find 50 02 in factory layer 0; every other key must find
            // exactly its usage.
            if (code == 0 ? h != -2 : h != code) continue; // 表写错 / 型号匹配错:不开放写入
            want[key] = s;
        }
        // 对上不到 90% = 表或型号不对,拒
        if (mapped == 0 || want.Count * 10 < mapped * 9)
            throw OnboardException.Refused($"键盘的键位矩阵和 Peldera 键表只对上 {want.Count}/{mapped} 个(要 ≥ 90%),不开放写进键盘");
        // Keys that fail alignment are left out of the map.
        return want;
    }

    // ---- 自检 ----
    public static List<string> SelfTest()
    {
        static string Hex(byte[] b) => b == null ? "nil" : string.Concat(b.Select(bv => bv.ToString("X2")));
        static byte[] Pad(byte[] b) { var p = new byte[FuncBytes]; b.CopyTo(p, 0); return p; }
        static bool Eq(byte[] a, byte[] b) => a != null ? b != null && a.SequenceEqual(b) : b == null;
        static byte[] B(params int[] x) => x.Select(ca => (byte)ca).ToArray();
        // Collects failure messages; an empty list means every check passed.
        var bad = new List<string>();
        void Expect(string name, byte[] got, byte[] want) { if (!Eq(got, want)) bad.Add($"{name}:{Hex(got)} ≠ {Hex(want)}"); }

        // 封包
        Expect("10", Packet(0x10), Pad(new byte[] { 0xAA, 0x10, 0, 0, 56 }));
        Expect("11", Packet(0x11), Pad(new byte[] { 0xAA, 0x11, 0, 0, 56 }));
        Expect("2F", Packet(0x2F), Pad(new byte[] { 0xAA, 0x2F, 0, 0, 56 }));
        Expect("12", Packet(0x12, 0, 56), Pad(new byte[] { 0xAA, 0x12, 0, 0, 56 }));
        // Offset 336 = 0x0150, so the low and high bytes are 0x50 and 0x01, and 336 + 48 ends at
        // 384.
        Expect("1A 末块", Packet(0x1A, 336, 48), Pad(new byte[] { 0xAA, 0x1A, 0x50, 0x01, 48 }));
        Expect("16 第二块", Packet(0x16, 56, 56), Pad(new byte[] { 0xAA, 0x16, 56, 0, 56 }));
        Expect("32 末块", Packet(0x32, 112, 16), Pad(new byte[] { 0xAA, 0x32, 112, 0, 16 }));
        // Offset 4088 = 0x0FF8 gives 248 and 15; with 8 bytes it ends at 4096, within MacroMax.
        Expect("2C", Packet(0x2C, 4088, 8), Pad(new byte[] { 0xAA, 0x2C, 248, 15, 8 }));
        Expect("1B 单键 A", Packet(0x1B, 15, 0, B(0x10, 0x00, 0x04)),
            Pad(new byte[] { 0xAA, 0x1B, 15, 0, 3, 0, 0, 0, 0x10, 0x00, 0x04 }));
        Expect("21 末键 音量+", Packet(0x21, 381, 0, B(0x30, 0xE9, 0x00)),
            Pad(new byte[] { 0xAA, 0x21, 0x7D, 0x01, 3, 0, 0, 0, 0x30, 0xE9, 0x00 }));
        Expect("1D 禁用", Packet(0x1D, 300, 0, B(0x05, 0x03, 0x00)),
            Pad(new byte[] { 0xAA, 0x1D, 0x2C, 0x01, 3, 0, 0, 0, 0x05, 0x03, 0x00 }));
        Expect("1F Ctrl+C", Packet(0x1F, 0, 0, B(0x10, 0x01, 0x06)),
            Pad(new byte[] { 0xAA, 0x1F, 0x00, 0x00, 3, 0, 0, 0, 0x10, 0x01, 0x06 }));

        // ---- 绝不能发:黑名单 / 越界 / 非白名单都返回 null ----
        foreach (var (m, p) in new (string, byte[])[]
        {
            ("31 恢复出厂", Packet(0x31)), ("13", Packet(0x13, 0, 3)), ("15", Packet(0x15, 0, 0, B(0x10, 0, 4))),
            ("2D 宏", Packet(0x2D, 0, 0, B(0x10, 0, 4))),
            ("2E 实时", Packet(0x2E, 0, 0, B(0x10, 0, 4))), ("C0 进 Boot", Packet(0xC0)),
            ("E0", Packet(0xE0)), ("A0", Packet(0xA0)), ("A4", Packet(0xA4)),
            ("23", Packet(0x23, 0, 0, B(0x10, 0, 4))), ("3B", Packet(0x3B, 0, 0, B(0x10, 0, 4))),
            ("55 VIA 头", Packet(0x55)), ("未知 99", Packet(0x99)),
            ("偏移非 3 倍数", Packet(0x1B, 4, 0, B(0x10, 0, 4))),
            ("写越界 382", Packet(0x1B, 382, 0, B(0x10, 0, 4))), ("写越界 384", Packet(0x1B, 384, 0, B(0x10, 0, 4))),
            ("写跨界 381+6", Packet(0x1B, 381, 0, B(0x10, 0, 4, 0x10, 0, 5))),
            ("写 57 字节", Packet(0x1B, 0, 0, Enumerable.Repeat<byte>(0x10, 57).ToArray())),
            ("写 2 字节", Packet(0x1B, 0, 0, B(0x10, 0))), ("写空", Packet(0x1B, 0, 0, Array.Empty<byte>())), ("写无数据", Packet(0x1B, 0, 0)),
            ("写 50 02 Fn", Packet(0x1B, 0, 0, B(0x50, 0x02, 0))),      // Fn 格只读
            ("写 QK_BOOT 类 50", Packet(0x1B, 3, 0, B(0x50, 0x48, 0))),
            ("写 05 03 01", Packet(0x1B, 0, 0, B(0x05, 0x03, 0x01))),   // 禁用只能 05 03 00
            ("写 02 电源", Packet(0x1B, 0, 0, B(0x02, 0x01, 0x00))),
            ("写 60 宏", Packet(0x1B, 0, 0, B(0x60, 0x00, 0x01))),      // 宏只读
            ("写 00 透明", Packet(0x1B, 0, 0, B(0x00, 0x00, 0x00))),    // 透明不能写
            ("整块里夹一个 50", Packet(0x1B, 0, 0, B(0x10, 0, 4, 0x50, 0x02, 0, 0x10, 0, 5))),
            ("读越界 16", Packet(0x16, 380, 5)), ("读 57", Packet(0x1A, 0, 57)), ("读 0", Packet(0x1A, 0, 0)),
            ("32 越界", Packet(0x32, 112, 17)), ("12 越界", Packet(0x12, 1, Chunk)),
            ("读带数据", Packet(0x1A, 0, 3, B(0x10, 0, 4))), ("10 带偏移", Packet(0x10, 3, 0)),
            ("10 带数据", Packet(0x10, 0, 0, B(0x10, 0, 4))), ("负偏移", Packet(0x1A, -3, 3)),
        })
            if (p != null) bad.Add("没拦住:" + m);

        // ---- 白名单/黑名单 ----
        if (Allowed.Overlaps(Forbidden)) bad.Add("白名单和黑名单有交集");
        // These bytes must stay forbidden even if the list above is edited.
        foreach (var c in new byte[] { 0x31, 0x13, 0x15, 0x2D, 0xC0, 0xA0, 0xA1, 0xA4, 0xE0, 0xE1 })
            if (!Forbidden.Contains(c)) bad.Add($"黑名单缺 {c:X2}");

        // ---- 读分段 ----
        var plan = ReadPlan(LayerBytes);
        // 384 / 56 leaves a 48-byte tail after six full pieces.
        if (plan.Count != 7 || plan[^1] != (336, 48)) bad.Add("读分段不对");
        // 灯光矩阵 128 = 56+56+16
        if (!ReadPlan(LightBytes).Select(x => x.Item2).SequenceEqual([56, 56, 16])) bad.Add("32 分段不对");

        // ---- 回包配对 ----
        var cmd = Packet(0x1A, 56, 56);
        // A well-formed 64-byte reply with status 55 and a payload of 7s.
        var fw = B(0xAA, 0x1A, 56, 0, 56, 0, 0, 0x55).Concat(Enumerable.Repeat((byte)7, 56)).ToArray();
        // A reply with one extra leading byte must still pair, and it comes back as exactly 64
        // bytes.
        if (Pair(cmd, fw)?[8] != 7 || Pair(cmd, [0, .. fw])?.Length != FuncBytes) bad.Add("回包配对不对");
        if (Pair(cmd, B(0xAA, 0x1A, 0, 0, 56, 0, 0, 0x55)) != null ||
            Pair(cmd, B(0xAA, 0x1C, 56, 0, 56, 0, 0, 0x55)) != null ||
            Pair(cmd, B(0xAA, 0x1A, 56)) != null)
            bad.Add("错的回包也配对了");

        // ---- 语义换算 ----
        (byte[], MKKey)[] cases =
        {
            (B(0x10, 0, 4), MKKey.Key(4, 0)), (B(0x10, 1, 6), MKKey.Key(6, 1)),                 // 字母 / Ctrl+C
            (B(0x10, 1, 0), new MKKey(0x10, 1, 0)), (B(0x10, 0, 225), new MKKey(0x10, 2, 0)),   // 修饰键组合不折叠成 251
            (B(0x10, 1, 230), new MKKey(0x10, 0x41, 0)), (B(0x30, 233, 0), MKKey.Media(233)),   // 任意修饰位 / 媒体键
            (B(0x30, 146, 1), MKKey.Media(402)),
            (B(0x05, 0x03, 0), MKKey.Disabled), (B(0x10, 0, 0), MKKey.Disabled), (B(0, 0, 0), MKKey.Empty),
            (B(0x50, 2, 0), new MKKey(0xF0, 0, 0)), (B(0x60, 0, 3), new MKKey(0x70, 3, 0)),
            (B(0x50, 0x48, 0), new MKKey(251, 0x50, 0x48)),                                    // BOOT/DEBUG 类
            (B(0x40, 0, 1), new MKKey(251, 0x40, 0)),
            (B(0x02, 1, 0), new MKKey(251, 2, 1)), (B(0x05, 1, 0), new MKKey(251, 5, 1)),      // 电源 / 系统键
        };
        // An unrelated editable cell, so FromMK cannot take its early return and must encode
        // afresh.
        var old = B(0x10, 0, 0x2C);
        foreach (var (raw, want) in cases)
        {
            if (ToMK(raw) != want) bad.Add($"ToMK {Hex(raw)} = {ToMK(raw)} ≠ {want}");
            // Editable keys must round-trip to the same bytes; non-editable ones must not encode
            // at all.
            if (ToMK(raw).Editable)
            {
                if (!Eq(FromMK(ToMK(raw), raw), raw)) bad.Add("来回不一致 " + Hex(raw) + " → " + Hex(FromMK(ToMK(raw), raw)));
                // 换一个原值也要编得回去
                var back = FromMK(ToMK(raw), old);
                // Encoding from a different old value must still keep the meaning.
                if (back == null) bad.Add("可改格编不回去 " + Hex(raw));
                else if (ToMK(back) != ToMK(raw)) bad.Add("换原值后语义变了 " + Hex(raw));
            }
            else if (FromMK(ToMK(raw), raw) != null) bad.Add("特殊键也能编码 " + Hex(raw));
        }
        Expect("fromMK A", FromMK(MKKey.Key(4, 0), old), B(0x10, 0, 4));
        Expect("fromMK Ctrl+C", FromMK(MKKey.Key(6, 1), old), B(0x10, 1, 6));
        Expect("fromMK 单 LShift(E1 写法)", FromMK(MKKey.Key(0xE1, 0), old), B(0x10, 2, 0));
        Expect("fromMK 单 LShift(位写法)", FromMK(new MKKey(0x10, 2, 0), old), B(0x10, 2, 0));
        Expect("fromMK 禁用", FromMK(MKKey.Disabled, old), B(0x05, 3, 0));
        Expect("fromMK 音量+", FromMK(MKKey.Media(233), old), B(0x30, 233, 0));
        Expect("fromMK 计算器", FromMK(MKKey.Media(402), old), B(0x30, 146, 1));
        Expect("fromMK Fn", FromMK(new MKKey(0xF0, 0, 0), old), null);
        Expect("fromMK 251", FromMK(new MKKey(251, 0x50, 0x48), old), null);
        Expect("fromMK 宏", FromMK(new MKKey(0x70, 1, 0), old), null); // 宏只读
        Expect("fromMK HID 2", FromMK(MKKey.Key(2, 0), old), null);    // HID 范围外:不编
        Expect("fromMK 媒体 0", FromMK(MKKey.Media(0), old), null);    // 媒体 0 不编

        // 三张键表:长度和关键键对得上
        var k80 = Aurora80.Codes;
        // Checks the table lengths (87, 80, 82) and a few fixed positions.
        if (k80.Length != 87 || k80[0] != 41 || k80[81] != 0 || k80[63] != 0xE1 || k80[86] != 79 || k80[82] != 101)
            bad.Add("极光80 键表不对");
        var k90 = P75.Codes;
        if (k90.Length != 80 || k90[42] != 77 || k90[56] != 75 || k90[70] != 78 || k90[76] != 0 || k90[79] != 79)
            bad.Add("P75 键表不对");
        var kw = Wave75.Codes;
        if (kw.Length != 82 || kw[45] != 57 || kw[46] != -1 || kw[77] != 0 || kw[13] != 74 || kw[81] != 79)
            bad.Add("WAVE75 键表不对");
        // Only registered models become drivers, while Boards still lists all three.
        if (!Drivers.Select(d => d.Id).SequenceEqual(["aurora80", "pmo-wave75"])
            || Boards.Length != 3 || P75.Board.Registered)
            bad.Add("注册不对");

        // ---- 灯号换算:造一对 (light[128], layer0[384]),对得上就出槽号,对不上就该拒 ----
        // 第 127-键号 格的灯号由 ledOf(键号) 给出,出厂层同一格放该键
        (byte[] light, byte[] layer) Fake(Model m, Func<int, int?> ledOf)
        {
            // Starts with every light cell empty (0xFF) and every layer byte zero.
            var light = Enumerable.Repeat<byte>(0xFF, LightBytes).ToArray();
            var layer = new byte[LayerBytes];
            var special = new Dictionary<int, byte> { { 0xE0, 1 }, { 0xE1, 2 }, { 0xE2, 4 }, { 0xE3, 8 },
                { 0xE4, 0x10 }, { 0xE5, 0x20 }, { 0xE6, 0x40 }, { 0xE7, 0x80 } };
            for (var key = 0; key < m.Codes.Length; key++)
            {
                var code = m.Codes[key];
                if (code < 0) continue;
                // Key k sits at cell 127 − k, so key 0 → 127, key 63 → 64, key 81 → 46.
                var s = LightBytes - 1 - key;
                var led = ledOf(key);
                if (led != null) light[s] = (byte)led.Value;
                // Builds each factory cell in the form HidOf decodes.
                var cell = code == 0 ? B(0x50, 0x02, 0)                                // Fn 行
                    : special.TryGetValue(code, out var mod) ? B(0x10, mod, 0)         // 修饰键
                    : B(0x10, 0, code);
                cell.CopyTo(layer, 3 * s);
            }
            return (light, layer);
        }
        try
        {
            // Each key's light byte is its own key number, so every key should align.
            var (l80, d80) = Fake(Aurora80, s => s);
            var map80 = BuildSlots(Aurora80, l80, d80);
            // All 87 keys must align, at the cells given by 127 − key.
            if (map80.Count != 87 || map80[0] != 127 || map80[81] != 46 || map80[63] != 0x40) bad.Add("极光80 槽号换算不对");
            // WAVE75:45 键的灯号是 46,靠别名对上
            var (l75, d75) = Fake(Wave75, s => s == 45 ? 46 : s);
            // Key 45 is stored under number 46, and key 46 has code −1, so there is no clash; 82
            // keys minus one −1 gives 81.
            var map75 = BuildSlots(Wave75, l75, d75);
            if (!map75.TryGetValue(45, out var cap) || cap != 82 || map75.Count != 81) bad.Add("WAVE75 Caps 别名没认");
            // 出厂层一格对不上 = 那一键不开放
            var dx = (byte[])d80.Clone(); dx[383] = 5;
            // Byte 383 is the third byte of cell 127, which is key 0's cell, so only key 0 loses
            // its match, leaving 86.
            var mapX = BuildSlots(Aurora80, l80, dx);
            if (mapX.ContainsKey(0) || mapX.Count != 86) bad.Add("对不上的槽还列了");
            // 两格同一灯号 = 都丢掉
            var dd = (byte[])l80.Clone(); dd[0] = l80[127];
            // Cell 0 is normally empty for 87 keys; copying key 0's number there creates a
            // duplicate, so key 0 must vanish.
            if (BuildSlots(Aurora80, dd, d80).ContainsKey(0)) bad.Add("重复灯号没去掉");
        }
        catch (Exception ex) { bad.Add("槽号换算抛错:" + ex.Message); }
        try
        {
            // Only 70 of 80 keys get a light byte, which is below 90%, so BuildSlots must throw.
            var (l90, d90) = Fake(P75, s => s >= 70 ? null : s); // 只有 70 个键有灯号
            BuildSlots(P75, l90, d90);
            bad.Add("对上率 < 90% 没拦");
        }
        catch (OnboardException) { }
        // A 127-byte light matrix must be refused by the length check.
        try { BuildSlots(Aurora80, new byte[127], new byte[LayerBytes]); bad.Add("短的灯光矩阵没拦"); }
        catch (OnboardException) { }
        // The caller gets every failure message at once, not just the first.
        return bad;
    }

    // ---- 设备会话:插线 RAW HID ----
    private sealed class Core : IMiscCore, IDisposable
    {
        /// <summary>
        /// One session serves one model for its whole life.
        /// </summary>
        private readonly Model m;
        private readonly MiscHid hid;
        /// <summary>
        /// Set by Probe; Write refuses while it is true.
        /// </summary>
        private bool fw115;   // P75 固件 1.15:只读
        private bool probed;
        /// <summary>
        /// Macro area size in bytes, taken from info[13] × 256; it stays zero until Probe runs.
        /// </summary>
        private int macroSize;

        public Action<string> Log
        {
            get => log;
            set
            {
                // A null value becomes a no-op, and the same delegate is passed to hid so both log
                // alike.
                log = value ?? (_ => { });
                hid.Log = log;
            }
        }
        private Action<string> log = _ => { };

        /// <summary>
        /// Builds the HID wrapper without opening it; Open must be called before any transaction.
        /// </summary>
        public Core(Model m)
        {
            this.m = m;
            hid = new MiscHid(m.Board);
        }

        // 一次事务:发包,靠配对认回包;needOK 时状态字节必须是 55
        private byte[] Q(byte[]? p, string what, int timeoutMs = 1000, int tries = 3, bool needOK = true)
        {
            if (p == null) throw OnboardException.Refused(what + ":命令不在白名单 / 越界,不发");
            // Passes Pair as the match test for replies to this packet.
            var raw = hid.Transact(p, x => Pair(p, x) != null, what, 0, timeoutMs, tries);
            // Pairs again to get the slice aligned on the header; with no match, this throws a
            // timeout.
            var r = Pair(p, raw) ?? throw OnboardException.Timeout(what);
            // Byte 7 is the status byte; Open and Dispose pass needOK false for their best-effort
            // stop commands.
            if (needOK && r[7] != 0x55) throw OnboardException.Refused($"{what} 回包状态 {r[7]:X2}(不是 55)");
            return r;
        }

        private byte[] Read(byte cmd, int total, string what)
        {
            var buf = new List<byte>();
            foreach (var (off, len) in ReadPlan(total))
            {
                var r = Q(Packet(cmd, off, len), what);
                // The payload starts at byte 8, so a reply must hold 8 + len bytes.
                if (r.Length < 8 + len) throw OnboardException.Refused($"{what} 偏移 {off} 回包太短");
                buf.AddRange(r[8..(8 + len)]);
            }
            // Guards against a plan that does not add up to the requested total.
            if (buf.Count != total) throw OnboardException.Refused($"{what} 读到 {buf.Count}/{total} 字节");
            return buf.ToArray();
        }

        /// <summary>
        /// Splits 384 bytes into 128 separate 3-byte arrays, in cell order.
        /// </summary>
        private static byte[][] Split(byte[] b) =>
            Enumerable.Range(0, Cells).Select(i => b[(3 * i)..(3 * i + 3)]).ToArray();

        /// <summary>
        /// The order matters: open the device, send the stop commands, pause, then start a session.
        /// </summary>
        public void Open()
        {
            hid.Open();
            // Each stop is tried once with a 300 ms timeout and without the status check, and its
            // errors are ignored.
            foreach (var c in new[] { CRtEnd, CStop })
            {
                try { Q(Packet(c), "停实时", 300, 1, false); }
                catch { }
            }
            // CStart must succeed with status 55, or Open throws.
            MiscHid.Pump(20);
            Q(Packet(CStart), "开会话 10");
        }

        /// <summary>
        /// hid is disposed even when the stop command fails.
        /// </summary>
        public void Dispose()
        {
            try { Q(Packet(CStop), "关会话 11", 500, 2, false); }
            catch { }
            hid.Dispose();
        }

        public MiscProbe Probe()
        {
            var info = Read(CInfo, InfoBytes, "设备信息 12");
            // Fields are little-endian 16-bit values: VID at 2–3, PID at 4–5, firmware at 6–7; the
            // type is at 11 and the current profile at 9.
            var vid = info[2] | (info[3] << 8);
            var pid = info[4] | (info[5] << 8);
            var fw = info[6] | (info[7] << 8);
            int type = info[11];
            if (vid != m.Board.Vid) throw OnboardException.Refused($"设备信息 VID {vid:X4} 不对,不开放");
            if (type != m.DevType) throw OnboardException.Refused($"设备型号 {type} 不是 {m.DevType}({m.Board.Title}),不开放");
            if (pid != m.Board.Pid)
                log($"[写进键盘] 设备信息里的 PID {pid:X4} 和 USB 的 {m.Board.Pid:X4} 不一样(只记录)");
            // Set only for type 102 running firmware 0x115.
            fw115 = type == 102 && fw == 0x115;
            // For example, info[13] = 64 gives 16384 = MacroMax; larger values are skipped by
            // ReadExtra.
            macroSize = info[13] * 256;
            var light = Read(CLight, LightBytes, "灯光矩阵 32");
            var def0 = Read(CDefault[0], LayerBytes, "出厂层 0");
            // Throws before probed is set, so a failed alignment leaves Write blocked.
            var slots = BuildSlots(m, light, def0);
            probed = true;
            log($"[写进键盘] {m.Board.Title} 固件 {fw:x} 型号 {type} 槽位对上 {slots.Count} 个{(fw115 ? "(P75 fw 1.15:只读,不写)" : "")}");
            return new MiscProbe
            {
                Firmware = fw.ToString("x"), Serial = hid.Serial, Profiles = 1, CurrentProfile = info[9],
                LayerNames = LayerNames, Slots = slots, Info = info[..14],
            };
        }

        /// <summary>
        /// Only profile 0 and layers 0..3 exist, matching the four entries in CDefault, CGetUser
        /// and CSetUser.
        /// </summary>
        private static void Check(int profile, int layer)
        {
            if (profile != 0 || layer < 0 || layer >= 4)
                throw OnboardException.Refused($"配置 {profile + 1} 层 {layer + 1} 不存在");
        }

        /// <summary>
        /// Returns 128 cells of 3 bytes each.
        /// </summary>
        public byte[][] ReadLayer(int profile, int layer)
        {
            Check(profile, layer);
            return Split(Read(CGetUser[layer], LayerBytes, $"读层 {layer + 1}"));
        }

        public byte[][] ReadDefaults(int profile, int layer)
        {
            Check(profile, layer);
            return Split(Read(CDefault[layer], LayerBytes, $"读出厂层 {layer + 1}"));
        }

        /// <summary>
        /// The light matrix read is required and throws on failure; the function info and macro
        /// reads are best effort.
        /// </summary>
        public Dictionary<string, byte[]> ReadExtra()
        {
            var extra = new Dictionary<string, byte[]> { ["lightmatrix"] = Read(CLight, LightBytes, "灯光矩阵 32") };
            try { extra["funcinfo"] = Read(CFunc, FuncBytes, "功能信息 14"); }
            catch { }
            // macroSize is zero before Probe, so the macro area is skipped then.
            if (macroSize > 0 && macroSize <= MacroMax)
            {
                try { extra["macro"] = Read(CMacro, macroSize, "宏区 2C"); }
                catch { }
            }
            return extra;
        }

        /// <summary>
        /// Keys in cells are cell indices 0..127 and map to offset 3 × key; current is only checked
        /// for length.
        /// </summary>
        public void Write(int profile, int layer, Dictionary<int, byte[]> cells, byte[][] current)
        {
            Check(profile, layer);
            // Probe has to succeed first, since it sets the type checks, the read-only flag and
            // the alignment.
            if (!probed) throw OnboardException.Refused("还没读设备信息,不写");
            if (current == null || current.Length != Cells) throw OnboardException.Refused("整层不是 128 格,不写");
            foreach (var (key, cell) in cells)
                if (key < 0 || key >= Cells || !CellOK(cell))
                    throw OnboardException.Refused($"键 {key} 的值不能写");
            // This comes after cell validation, so bad cells are reported first.
            if (fw115)
                throw OnboardException.Refused("PMO P75 固件 1.15 只能整层重写(会连带写 Fn 等特殊键),先不支持写进键盘");
            var cmd = CSetUser[layer];
            // Sends one packet per cell in ascending key order, e.g. key 10 in layer 0 goes as
            // 0x1B at offset 30; a failure throws midway, and cells already sent stay written.
            foreach (var (key, cell) in cells.OrderBy(x => x.Key))
            {
                Q(Packet(cmd, 3 * key, 0, cell), $"写 层 {layer + 1} 键 {key}");
                MiscHid.Pump(10);
            }
        }

        /// <summary>
        /// Both conversion members delegate to the static helpers above.
        /// </summary>
        public MKKey ToMK(byte[] raw) => MiscRdr.ToMK(raw);

        public byte[] FromMK(MKKey k, byte[] old) => MiscRdr.FromMK(k, old);

        /// <summary>
        /// 3000 ms matches the three-second wait in the model notes.
        /// </summary>
        public int SettleMs => 3000;
    }
}
