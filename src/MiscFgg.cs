/*
 * Drives the FGG-family keyboards listed in Boards over a vendor HID collection: it builds and
 * checks 63-byte command packets, reads the device info, the four key layers, the factory default
 * tables and the Fn lock table, and writes a whole edited layer back to the current onboard
 * profile. Static helpers hold the rules: command whitelists and blacklist, per-command address
 * limits, the checksum, conversion between 3-byte cells and MKKey, matching slots against the
 * default table, and building the frame. Core uses these helpers for device I/O. Open and then
 * Probe must run before any layer read or write, because Probe sets keyRect, the layer count, the
 * slot map and the lock set. The first read of each layer is kept as the baseline that Frame lets
 * the caller restore. SelfTest checks the pure helpers and the board table without a device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

// MiscExperimentalBoards.cs —— FGG 家其它 PID("实验支持")
// 只动当前板载档:读设备信息、各层键表、出厂默认表和 Fn 锁定表,改过的层整层写回。
static class MiscFgg
{
    /// <summary>
    /// Vendor ID, usage page and usage are copied into every board entry by B. UsageId's value 0x20
    /// is also the media cell type byte that FromMK writes.
    /// </summary>
    public const int Vid = 0x28E9, UsagePage = 0xFF87, UsageId = 0x20;
    public const uint BootUsage = 0xFF870030;   // bootloader 集合,接口里带它就不打开
    /// <summary>
    /// Report ID that Strip removes from the front of a reply. Packet does not put it in the
    /// 63-byte body.
    /// </summary>
    public const byte Rid = 6;
    /// <summary>
    /// A packet has 7 header bytes plus at most 56 data bytes, which fills PktLen exactly.
    /// MaxKeyRect is 255 × 3, the largest table the one-byte cell count in the info block can
    /// describe. MaxAdv caps the 0x3A read.
    /// </summary>
    public const int PktLen = 63, Chunk = 56, MaxKeyRect = 765, MaxAdv = 8192;
    public const byte CmdInfo = 0x12, CmdSN = 0x22, CmdProfile = 0x30, CmdLock = 0x35, CmdAdv = 0x3A;

    // ---- 白名单 ----
    public static readonly HashSet<byte> TableCmds = new HashSet<byte> { 0x16, 0x17, 0x25, 0x26, 0x28, 0x29, 0x32, 0x33 };
    /// <summary>
    /// One write command per layer, as listed in LayerCmds. Only these may carry data, and Packet
    /// requires exactly len bytes for them.
    /// </summary>
    public static readonly HashSet<byte> WriteCmds = new HashSet<byte> { 0x18, 0x34, 0x27, 0x2A };
    /// <summary>
    /// The read whitelist is the table reads plus the info, serial, profile, lock and advanced-area
    /// commands. SelfTest requires that no whitelisted command is also in Forbidden.
    /// </summary>
    public static readonly HashSet<byte> ReadCmds = new HashSet<byte>(TableCmds.Concat(new byte[] { 0x12, 0x22, 0x30, 0x35, 0x3A }));

    /// <summary>
    /// Returns the upper bound on addr + len for a command. Table reads and writes are bounded by
    /// the key table size and fixed blocks by their own size. An unknown command gets 0, so Packet
    /// refuses every request for it.
    /// </summary>
    public static int Limit(byte cmd, int keyRect)
    {
        if (TableCmds.Contains(cmd) || WriteCmds.Contains(cmd)) return keyRect;
        switch (cmd)
        {
            case 0x12: case 0x22: case 0x30: return 64;
            case 0x35: return 256;
            case 0x3A: return MaxAdv;
            default: return 0;
        }
    }

    // ---- 封包 ----
    // 0 命令、1..2 偏移(小端)、3 长度、4..5 整包字节和(小端)、7 起数据
    public static byte[] Packet(byte cmd, int addr, int len, byte[] data, int keyRect)
    {
        // Null data counts as empty, which is what every read passes.
        if (data == null) data = new byte[0];
        // Forbidden is checked first, so a command is refused even if it is also whitelisted.
        if (Forbidden.Contains(cmd) || (!ReadCmds.Contains(cmd) && !WriteCmds.Contains(cmd))) return null;
        // keyRect must be a positive multiple of 3 no larger than 765, even for non-table
        // commands. Xfer passes at least 3 while the real size is still unknown.
        if (keyRect <= 0 || keyRect % 3 != 0 || keyRect > MaxKeyRect) return null;
        // Example: a 0x12 read at offset 56 with length 8 ends at 64 and is allowed. Offset 60
        // with length 8 reaches 68 and is refused.
        if (len < 1 || len > Chunk || addr < 0 || addr > 0xFFFF || addr + len > Limit(cmd, keyRect)) return null;
        // Writes must carry exactly len bytes and reads must carry none, so the length byte always
        // matches the payload.
        if (WriteCmds.Contains(cmd) ? data.Length != len : data.Length != 0) return null;
        var p = new byte[PktLen];
        p[0] = cmd;
        p[1] = (byte)(addr & 0xFF); p[2] = (byte)(addr >> 8);
        p[3] = (byte)len;
        // Data starts at byte 7. At most 56 bytes fit, ending at byte 62, the last byte of PktLen.
        data.CopyTo(p, 7);
        // The sum covers all 63 bytes while bytes 4 to 6 are still zero. Example: reading 0x17 at
        // offset 0 for 56 bytes sums 23 + 56 = 79. A 56-byte 0xFF write of 0x2A at offset 328 sums
        // 42 + 72 + 1 + 56 + 14280 = 14451 = 0x3873, giving 0x73, 0x38.
        var sum = p.Sum(x => x);
        p[4] = (byte)(sum & 0xFF); p[5] = (byte)((sum >> 8) & 0xFF);
        return p;
    }

    // 回包:开头带着 Report ID 6 的就去掉这一字节。
    public static byte[] Strip(byte[] r) {
        // A new array is made only when a byte is removed; otherwise the same array is returned.
        return r.Length > 0 && r[0] == Rid ? r.Skip(1).ToArray() : r;
    }

    /// <summary>
    /// A reply belongs to a request when it echoes the command and the 16-bit offset. Xfer uses
    /// this to pick the reply. The status byte is not looked at here.
    /// </summary>
    public static bool Matches(byte[] r, byte cmd, int addr)
    {
        var b = Strip(r);
        return b.Length >= 7 && b[0] == cmd && b[1] == (byte)(addr & 0xFF) && b[2] == (byte)(addr >> 8);
    }

    // 状态字节 55 才算成功,别的(比如 0F)都不算。
    public static byte[] Parse(byte[] r, byte cmd, int addr, int len)
    {
        var b = Strip(r);
        // Checks run in order: echo, status at byte 6, then room for len data bytes after the
        // 7-byte header. Example: a 9-byte reply cannot yield 3 data bytes and gives null.
        if (!Matches(b, cmd, addr) || b[6] != 0x55 || b.Length < 7 + len) return null;
        return b.Skip(7).Take(len).ToArray();
    }

    /// <summary>
    /// Accepts plain key codes 0x04 to 0xA4. Modifier codes E0 to E7 lie outside this range and go
    /// through ModBit instead.
    /// </summary>
    public static bool ValidHID(byte c) => c >= 4 && c <= 0xA4;

    // E0-E7 换成修饰位
    public static byte? ModBit(byte c)
    {
        if (c < 0xE0 || c > 0xE7) return null;
        // Example: E0 gives 0x01, E1 gives 0x02 and E7 gives 0x80.
        return (byte)(1 << (c - 0xE0));
    }

    /// <summary>
    /// Whitelist for values that are new to a cell; Frame lets a cell's original value through
    /// without this check. Only three cell types can pass: 0x10 key or modifier-only mask, 0x70
    /// mask plus key, and 0x20 media.
    /// </summary>
    public static bool ValueAllowed(byte[] v)
    {
        if (v == null || v.Length != 3) return false;
        switch (v[0])
        {
            // Type 0x10 accepts a valid key code, or code 0 with a nonzero mask. A modifier code
            // E0 to E7 in byte 2 is refused here, even though ToMK reads it.
            case 0x10: return ValidHID(v[2]) || (v[2] == 0 && v[1] != 0);
            case 0x70: return v[1] != 0 && ValidHID(v[2]);
            // The media code is bytes 1 and 2 little-endian, so 20 92 01 is 0x192.
            case 0x20: return !BlockedMedia.Contains(v[1] | v[2] << 8);
            default: return false;
        }
    }

    // ---- 3 字节键格 ↔ MKKey ----
    // 认不出的写法一律是 251,不可改。
    public static MKKey ToMK(byte[] r) {
        // Anything that is not exactly 3 bytes becomes the 251 marker with zero codes.
        if (r == null || r.Length != 3) return new MKKey(251, 0, 0);
        var t = r[0]; var a = r[1]; var b = r[2];
        switch (t)
        {
            case 0x00:
                // Only 00 00 00 is empty. Type 00 with other bytes falls through to 251.
                if (a == 0 && b == 0) return MKKey.Empty;
                break;
            case 0x10:
                byte? mod = ModBit(b);
                // A modifier code in byte 2 is folded into the mask, so 10 00 E1 decodes to the
                // same MKKey as 10 02 00.
                if (mod.HasValue) return new MKKey(16, (byte)(a | mod.Value), 0);
                if (b == 0 && a != 0) return new MKKey(16, a, 0);
                if (ValidHID(b)) return new MKKey(16, a, b);
                break;
            case 0x70:
                // 10 a b and 70 a b decode to the same MKKey. FromMK returns the old bytes when
                // nothing changed, so the form on the board survives a round trip.
                if (a != 0 && ValidHID(b)) return new MKKey(16, a, b);
                break;
            case 0x20:
                // Type 0x20 becomes media type 48 (0x30) with the low and high code bytes. Blocked
                // codes such as 0x30 fall through to 251.
                if (!BlockedMedia.Contains(a | (b << 8))) return new MKKey(48, a, b);
                break;
            case 0x60:
                // 60 01 00 is the form Patterns gives for Fn, and it maps to 240.
                if (a == 0x01 && b == 0) return new MKKey(240, 0, 0);
                break;
            case 0x50: case 0x51:
                // 0x50 and 0x51 both map to 112; byte 1 is kept and byte 2 is dropped.
                return new MKKey(112, a, 0);
        }
        // Unknown forms keep the type and byte 1 in the 251 marker, for example 84 10 00 gives
        // (251, 0x84, 0x10). Byte 2 is not kept, and FromMK has no branch for type 251.
        return new MKKey(251, t, a);
    }

    public static byte[] FromMK(MKKey k, byte[] old)
    {
        // If the key equals what the old bytes decode to, the old bytes are returned as they are,
        // keeping a choice such as 10 a b versus 70 a b.
        if (old != null && old.Length == 3 && ToMK(old).Editable && ToMK(old) == k)
            return old.ToArray();   // 和原来一样,字节级不动
        byte[] b = null;
        // A modifier code is first folded into the mask, then the form is chosen: mask only gives
        // 10 a 00, key only gives 10 00 code, both give 70 a code. Example: Key(6, mask 1) gives
        // 70 01 06.
        if (k.Type == 0x10) {
            var a = k.Code1; var code = k.Code2;
            byte mod;
            byte? m = ModBit(code);
            if (m.HasValue) { mod = m.Value; a = (byte)(a | mod); code = 0; }
            // Mask 0 with code 0 leaves b null, so no value is produced.
            if (code == 0) b = a == 0 ? null : new byte[] { 0x10, a, 0x00 };
            else if (ValidHID(code)) b = a == 0 ? new byte[] { 0x10, 0x00, code } : new byte[] { 0x70, a, code };
        } else if (k.Type == 0x30) {
            // Media is stored as 20, low byte, high byte; for example 0x192 gives 20 92 01.
            b = new byte[] { UsageId, k.Code1, k.Code2 };
        }
        // Every encoded value must still pass ValueAllowed, so media 0x30 or 0x32 give null. Types
        // other than 16 and 0x30 never build a value and also give null.
        if (b == null || !ValueAllowed(b)) return null;
        return b;
    }

    // 默认表里一个键码可能的写法;0 / 255 是 Fn
    public static byte[][] Patterns(int code)
    {
        // Codes 0 and 255 in the code tables stand for Fn, which the default table stores as 60 01
        // 00.
        if (code == 0 || code == 255) return new[] { new byte[] { 0x60, 1, 0 } };
        byte c = (byte)code;
        byte? mod = ModBit(c);
        // A modifier may be stored either as a mask (10 02 00 for E1) or as a plain code (10 00
        // E1), so both forms are tried.
        if (mod.HasValue) return new[] { new byte[] { 0x10, mod.Value, 0 }, new byte[] { 0x10, 0, c } };
        return new[] { new byte[] { 0x10, 0, c } };
    }

    // 槽号 → 默认表里的键号;同一写法出现不止一次的不算。Esc / A / Space / Enter 必须找到,且至少找到四分之三。
    public static Dictionary<int, int> SlotMap(byte[][] defaults, int[] codes)
    {
        // Maps each slot of the model's code list to the index in the default table that holds its
        // key.
        var map = new Dictionary<int, int>();
        for (int slot = 0; slot < codes.Length; slot++)
        {
            var ps = Patterns(codes[slot]);
            // Collects all table indices that match any form of this slot's code. A code found at
            // more than one index is ambiguous, and the slot is left unmapped.
            var hits = Enumerable.Range(0, defaults.Length).Where(i => ps.Any(p => OnboardCmp.Bytes(p, defaults[i]))).ToArray();
            if (hits.Length == 1) map[slot] = hits[0];
        }
        // Esc, A, Space and Enter (HID 41, 4, 44 and 40) must each be mapped. IndexOf looks at the
        // first slot that carries the code.
        foreach (int must in new[] { 41, 4, 44, 40 })
        {
            int idx = Array.IndexOf(codes, must);
            if (idx < 0 || !map.ContainsKey(idx)) return null;
        }
        // At least three quarters of the slots must map, compared in integers. For 68 slots the
        // map needs 51 entries, since 51 × 4 = 204 = 68 × 3.
        if (map.Count * 4 < codes.Length * 3) return null;
        return map;
    }

    // 拼整层:写回原值总是放行;锁定键跳过;原来是特殊键的格子不覆盖;新值要过值白名单。
    public static byte[] Frame(byte[][] current, Dictionary<int, byte[]> cells, byte[][] orig, HashSet<int> locked, List<int> skipped)
    {
        // The current layer must be non-empty, contain only 3-byte cells, and have at most 255
        // cells.
        if (current == null || current.Length == 0 || current.Any(x => x == null || x.Length != 3) || current.Length * 3 > MaxKeyRect)
            throw OnboardException.Refused("整层数据不对");
        // Works on a copy, so the caller's current array is left as it was passed.
        var frame = current.Select(x => x.ToArray()).ToArray();
        // Cells are applied in ascending key order. Skipped keys are therefore listed in order,
        // and the lowest bad key is the one reported.
        foreach (var (key, val) in cells.OrderBy(x => x.Key))
        {
            if (key < 0 || key >= frame.Length || val == null || val.Length != 3)
                throw OnboardException.Refused($"键号 {key} 越界");
            // A value equal to the cell's first-read baseline counts as a restore. With no
            // baseline (orig null or too short), nothing counts as a restore.
            bool isOrig = orig != null && key < orig.Length && OnboardCmp.Bytes(orig[key], val);
            // A locked key is skipped without error unless the value restores its baseline.
            if (locked.Contains(key) && !isOrig)
            {
                skipped.Add(key);
            }
            else if (isOrig)
            {
                // Restores bypass both the special-cell guard and ValueAllowed. This lets a cell
                // go back to a value such as 84 00 10, which could not be written as a new value.
                frame[key] = val.ToArray();
            }
            else
            {
                // The guard checks the current cell, not the baseline: a cell whose current
                // content decodes to a non-Editable MKKey is not overwritten with a new value.
                if (!ToMK(current[key]).Editable)
                    throw OnboardException.Refused($"键号 {key} 原来是特殊键,不覆盖");
                if (!ValueAllowed(val))
                    throw OnboardException.Refused($"键号 {key} 的值 {val[0]:X2} {val[1]:X2} {val[2]:X2} 不许写");
                frame[key] = val.ToArray();
            }
        }
        // Flattened in cell order to current.Length × 3 bytes, ready to be written in chunks.
        return frame.SelectMany(x => x).ToArray();
    }

    // 35 锁定表:4 字节一条,首字节是键号,全 FF 的是空条
    public static HashSet<int> LockedKeys(byte[] raw)
    {
        var keys = new HashSet<int>();
        // Only whole 4-byte entries are read; 1 to 3 trailing bytes are ignored. Example: 14 bytes
        // give three entries, which are keys 3 and 9 plus one FF FF FF FF entry.
        for (int i = 0; i + 3 < raw.Length; i += 4)
            if (raw[i] != 0xFF || raw[i + 1] != 0xFF || raw[i + 2] != 0xFF || raw[i + 3] != 0xFF)
                keys.Add(raw[i]);
        return keys;
    }

    public static List<(int Offset, int Length)> Chunks(int total)
    {
        var list = new List<(int Offset, int Length)>();
        // Example: 384 bytes give six 56-byte chunks and one of 48. 64 bytes give (0, 56) and (56,
        // 8). 0 gives no chunks.
        for (int off = 0; off < total; off += Chunk)
            list.Add((off, Math.Min(Chunk, total - off)));
        return list;
    }

    // ---- 各型号的默认键码,按槽序 ----
    public static readonly int[] Codes61 = { 41, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46, 42, 43, 20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49, 57, 4, 22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 40, 225, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56, 229, 224, 227, 226, 44, 230, 101, 228, 0 };   // 61 键
    /// <summary>
    /// HID codes in slot order for the 68-key layout, with 255 marking Fn. SlotMap matches these
    /// codes against the default table. Probe requires the board's cell count to be at least the
    /// list length.
    /// </summary>
    public static readonly int[] Codes68 = { 41, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46, 42, 73, 43, 20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49, 76, 57, 4, 22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 40, 75, 225, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56, 229, 82, 78, 224, 227, 226, 44, 230, 255, 228, 80, 81, 79 };   // 68 键
    public static readonly int[] Codes84 = { 41, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 69, 70, 71, 74, 53, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46, 42, 76, 43, 20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49, 77, 57, 4, 22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 40, 75, 225, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56, 229, 82, 78, 224, 227, 226, 44, 230, 255, 228, 80, 81, 79 };   // 84 键

    /// <summary>
    /// PID 0x3213 and the MAD 60 V2 PIDs use the 61-key list, 0x3292 uses the 84-key list, and
    /// every other PID uses the 68-key list.
    /// </summary>
    public static int[] CodesFor(int pid) => pid == 0x3213 || MiscFgg.Mad60V2Pids.Contains(pid) ? Codes61
      : pid == 0x3292                                         ? Codes84
      : Codes68;

    // 不许写的媒体码(电源 / 睡眠一类)
    public static readonly HashSet<int> BlockedMedia = new HashSet<int> { 0x00, 0x30, 0x31, 0x32, 0x33, 0x34, 0x35 };

    /// <summary>
    /// Builds a board entry. The title gets the experimental suffix, layers 2 and 3 are the Mac
    /// layers, and Registered is set when confidence is at least 55.
    /// </summary>
    static MiscBoardInfo B(string id, string title, int pid, int conf)
        => new MiscBoardInfo {
            Id = id, Title = title + "(实验)", Vid = Vid, Pid = pid, UsagePage = UsagePage, Usage = UsageId,
            LayerNames = LayerNamesAll, MacLayers = new[] { 2, 3 },
            Pause = new[] { id }, HasDefaults = true,
            Note = "只支持插线;写入时灯效暂停几秒,先关掉 FGG 驱动网页",
            Confidence = conf, Registered = conf >= 55 };

    // ---- 自检:不碰设备 ----
    public static List<string> SelfTest()
    {
        // Holds one message per failed check; an empty list means every check passed. An exception
        // ends the remaining checks and is added as one entry.
        var bad = new List<string>();
        string H(byte[] b) => b == null ? "nil" : string.Join(" ", b.Select(x => x.ToString("X2")));
        // Pads a header with zeros to a full 63-byte packet.
        byte[] Pad(byte[] head) => head.Concat(new byte[PktLen - head.Length]).ToArray();
        byte[] Rep(byte value, int count) => Enumerable.Repeat(value, count).ToArray();
        // Returns true only for OnboardException. Other exceptions go to the outer catch.
        bool Throws(Action act)
        {
            try { act(); return false; }
            catch (OnboardException) { return true; }
        }
        void Eq(byte[] got, byte[] want, string name)
        {
            if (got == null || !OnboardCmp.Bytes(got, want)) bad.Add(name + ":" + H(got));
        }

        try
        {
            // 封包
            Eq(Packet(0x17, 0, Chunk, null, 384), Pad(new byte[] { 0x17, 0, 0, Chunk, 79, 0, 0 }), "读 17 包");
            // keyRect 3 is enough for info reads, because 56 + 8 = 64 is within the 64-byte limit.
            // The checksum is 18 + 56 + 8 = 82.
            Eq(Packet(0x12, Chunk, 8, null, 3), Pad(new byte[] { 0x12, Chunk, 0, 8, 82, 0, 0 }), "读 12 第二包");
            // The write checksum is 24 + 56 + 3 + 16 + 4 = 103.
            Eq(Packet(0x18, Chunk, 3, new byte[] { 0x10, 0, 4 }, 384), Pad(new byte[] { 0x18, Chunk, 0, 3, 103, 0, 0, 0x10, 0, 4 }), "写 18 包");
            // Offset 328 is 0x148, giving bytes 72 and 1.
            Eq(Packet(0x2A, 328, Chunk, Rep(0xFF, Chunk), 384), new byte[] { 0x2A, 72, 1, Chunk, 115, 0x38, 0 }.Concat(Rep(0xFF, Chunk)).ToArray(), "写 2A 末包");

            // Each listed command must be refused both as a read with no data and as a write with
            // one byte.
            foreach (byte n in new byte[] { 0x20, 0x13, 0x15, 0x1A, 0x1B, 0x1C, 0x1D, 0x1E, 0x21, 0x31, 0x36, 0x39, 0x3B, 0x40, 0x47, 0x80, 0xB0, 0xB1, 0xB7, 0x00, 0x10, 0x11, 0x14, 0xFF })
                if (Packet(n, 0, 1, null, 384) != null || Packet(n, 0, 1, new byte[1], 384) != null)
                    bad.Add($"命令 {n:X2} 没拦住");
            if (Forbidden.Overlaps(ReadCmds.Concat(WriteCmds))) bad.Add("白名单和黑名单有交集");
            if (!Forbidden.Contains(0x20) || !Forbidden.Contains(0xB1)) bad.Add("20 / B1 不在黑名单");
            // 380 + 8 runs past the 384-byte table.
            if (Packet(0x17, 380, 8, null, 384) != null) bad.Add("表越界没拦");
            if (Packet(0x17, 0, 57, null, 384) != null || Packet(0x17, 0, 0, null, 384) != null) bad.Add("长度没拦");
            // 385 is not a multiple of 3, and 768 is larger than 765.
            if (Packet(0x17, 0, 3, null, 385) != null || Packet(0x17, 0, 3, null, 768) != null) bad.Add("keyRect 不对没拦");
            if (Packet(0x18, 0, 3, new byte[] { 1, 2 }, 384) != null) bad.Add("写数据长度不对没拦");
            if (Packet(0x17, 0, 3, new byte[] { 1, 2, 3 }, 384) != null) bad.Add("读带数据没拦");
            // 60 + 8 is more than 64, and 250 + 8 is more than 256.
            if (Packet(0x12, 60, 8, null, 384) != null || Packet(0x35, 250, 8, null, 384) != null) bad.Add("12 / 35 越界没拦");
            if (Packet(0x17, -3, 3, null, 384) != null) bad.Add("负偏移没拦");

            // 回包
            var resp = new byte[PktLen];
            // Builds a reply that echoes 0x17 at offset 56, with status 0x55 and data 10 00 29.
            resp[0] = 0x17; resp[1] = Chunk; resp[6] = 0x55; resp[7] = 0x10; resp[8] = 0; resp[9] = 0x29;
            Eq(Parse(resp, 0x17, Chunk, 3), new byte[] { 0x10, 0, 0x29 }, "回包解析");
            // The same reply with report ID 6 in front must parse the same way.
            Eq(Parse(new byte[] { Rid }.Concat(resp).ToArray(), 0x17, Chunk, 3), new byte[] { 0x10, 0, 0x29 }, "回包解析(带 ID)");
            var failed = resp.ToArray();
            failed[6] = 0x0F;
            if (Parse(failed, 0x17, Chunk, 3) != null) bad.Add("0F 当成功");
            if (Parse(resp, 0x33, Chunk, 3) != null || Parse(resp, 0x17, 0, 3) != null) bad.Add("命令 / 偏移对不上没拦");
            // 9 bytes cannot hold the 7 header bytes plus 3 data bytes.
            if (Parse(resp.Take(9).ToArray(), 0x17, Chunk, 3) != null) bad.Add("短包没拦");

            // 键格 → MKKey
            foreach (var (raw, want) in new (byte[], MKKey)[] {
                (new byte[] { 0x10, 0, 4 }, MKKey.Key(4, 0)),
                (new byte[] { 0x10, 2, 0 }, new MKKey(16, 2, 0)),
                (new byte[] { 0x10, 0, 0xE1 }, new MKKey(16, 2, 0)),
                (new byte[] { 0x70, 1, 6 }, MKKey.Key(6, 1)),
                (new byte[] { 0x10, 1, 6 }, MKKey.Key(6, 1)),
                (new byte[] { 0x20, 0xE2, 0 }, MKKey.Media(0xE2)),
                (new byte[] { 0x20, 0x92, 1 }, MKKey.Media(0x192)),
                (new byte[] { 0x60, 1, 0 }, new MKKey(240, 0, 0)),
                (new byte[] { 0x50, 3, 0 }, new MKKey(112, 3, 0)),
                (new byte[3], MKKey.Empty),
                (new byte[] { 0x84, 0x10, 0 }, new MKKey(251, 0x84, 0x10)),
                (new byte[] { 0x30, 1, 0 }, new MKKey(251, 0x30, 1)),
                (new byte[] { 0x20, 0x30, 0 }, new MKKey(251, 0x20, 0x30)),
                (new byte[] { 0x10, 0, 0 }, new MKKey(251, 0x10, 0)),
                (new byte[] { 0x11, 0, 4 }, new MKKey(251, 0x11, 0)) })
            {
                if (ToMK(raw) != want) bad.Add($"ToMK {H(raw)} = {ToMK(raw)},应为 {want}");
            }

            // 可改格来回一致
            foreach (byte t in new byte[] { 0x10, 0x70, 0x20, 0x00, 0x60, 0x50, 0x84 })
                foreach (byte a in new byte[] { 0, 1, 2, 0x22, 0x80 })
                    foreach (byte c in new byte[] { 0, 4, 0x29, 0x65, 0xA4, 0xE0, 0xE7, 0xE2, 0xFF })
                    {
                        // For every editable cell in this grid, FromMK with the same key and old
                        // bytes must return the bytes unchanged. Each such cell must also pass
                        // ValueAllowed, except 10 xx E0 to E7, which ToMK folds but ValueAllowed
                        // refuses.
                        var raw = new byte[] { t, a, c };
                        if (!ToMK(raw).Editable) continue;
                        if (!OnboardCmp.Bytes(FromMK(ToMK(raw), raw) ?? Array.Empty<byte>(), raw))
                            bad.Add("来回不一致 " + H(raw));
                        if (!ValueAllowed(raw) && !(t == 0x10 && ModBit(c).HasValue))
                            bad.Add("可改格过不了值白名单 " + H(raw));
                    }

            // MKKey → 键格
            var old = new byte[] { 0x10, 0, 0x29 };
            Eq(FromMK(MKKey.Key(0x1B, 0), old), new byte[] { 0x10, 0, 0x1B }, "编码 X");
            Eq(FromMK(new MKKey(16, 0x20, 0), old), new byte[] { 0x10, 0x20, 0 }, "编码 RShift");
            Eq(FromMK(MKKey.Key(0xE1, 0), old), new byte[] { 0x10, 2, 0 }, "编码 E1 → 修饰位");
            Eq(FromMK(MKKey.Key(6, 1), old), new byte[] { 0x70, 1, 6 }, "编码 Ctrl+C");
            Eq(FromMK(MKKey.Media(0xCD), old), new byte[] { 0x20, 0xCD, 0 }, "编码 播放");
            Eq(FromMK(MKKey.Media(0x192), old), new byte[] { 0x20, 0x92, 1 }, "编码 计算器");
            if (FromMK(MKKey.Disabled, old) != null) bad.Add("禁用应置灰");
            if (FromMK(MKKey.Media(0x30), old) != null || FromMK(MKKey.Media(0x32), old) != null) bad.Add("电源 / 睡眠媒体没拦");
            if (FromMK(new MKKey(240, 0, 0), old) != null || FromMK(new MKKey(112, 1, 0), old) != null || FromMK(MKKey.Key(240, 0), old) != null)
                bad.Add("特殊值没拦");
            // Of these values, only 20 01 00 is allowed.
            foreach (var v in new[] { new byte[] { 0x20, 1, 0 }, new byte[] { 0x10, 0, 0 }, new byte[] { 0x84, 0, 0 }, new byte[] { 0x30, 1, 0 }, new byte[] { 0x60, 1, 0 }, new byte[] { 0x70, 0, 4 }, new byte[] { 0x10, 0, 0xE8 } })
                if (ValueAllowed(v) != (v[0] == 0x20 && v[1] == 1)) bad.Add("值白名单 " + H(v) + " 判错");

            // 槽号换算
            var defaults = Enumerable.Range(0, 128).Select(_ => new byte[3]).ToArray();
            // Multiplying by 37, which is coprime to 128, spreads the 68 slots over distinct table
            // indices.
            var slots = Enumerable.Range(0, Codes68.Length).Select(s => (s * 37 + 5) % 128).ToArray();
            for (int s = 0; s < Codes68.Length; s++) defaults[slots[s]] = Patterns(Codes68[s])[0];
            // Index 127 repeats code 0x14, which is at slot 16 in Codes68. That slot must be
            // dropped as ambiguous, leaving 67 mapped slots.
            defaults[127] = new byte[] { 0x10, 0, 0x14 };
            var map = SlotMap(defaults, Codes68);
            if (map == null)
            {
                bad.Add("槽号换算失败");
            }
            else
            {
                // In Codes68, slots 0, 63, 44 and 61 are Esc, Fn, LShift and Space.
                if (map[0] != slots[0] || map[63] != slots[63] || map[44] != slots[44] || map[61] != slots[61])
                    bad.Add("槽号换算不对(Esc / Fn / LShift / Space)");
                if (map.ContainsKey(16) || map.Count != Codes68.Length - 1)
                    bad.Add($"重复键没剔掉 / 数量不对 {map.Count}");
                // LShift (225) is stored in mask form 10 02 00 and Fn as 60 01 00, which are the
                // first forms Patterns gives.
                if (!OnboardCmp.Bytes(defaults[slots[44]], new byte[] { 0x10, 2, 0 }) || !OnboardCmp.Bytes(defaults[slots[63]], new byte[] { 0x60, 1, 0 }))
                    bad.Add("修饰键 / Fn 写法不对");
            }
            var noEsc = defaults.Select(x => x.ToArray()).ToArray();
            noEsc[slots[0]] = new byte[3];
            if (SlotMap(noEsc, Codes68) != null) bad.Add("缺 Esc 没拒");
            // An all-zero table matches nothing, so SlotMap must fail.
            if (SlotMap(Enumerable.Range(0, 128).Select(_ => new byte[3]).ToArray(), Codes61) != null) bad.Add("空表没拒");
            if (Codes61.Length != 61 || Codes68.Length != 68 || Codes84.Length != 84 || Codes61[35] != 13 || Codes68[63] != 255 || Codes84[16] != 53 || Codes84[79] != 255)
                bad.Add("内嵌键表抽查不对");
            // 0x32D8 is a MAD 60 V2 PID. 0x31D1 and 0x32ED fall through to the 68-key list.
            if (CodesFor(0x3213) != Codes61 || CodesFor(0x32D8) != Codes61 || CodesFor(0x31D1) != Codes68 || CodesFor(0x32ED) != Codes68 || CodesFor(0x3292) != Codes84)
                bad.Add("型号 → 键表不对");

            // 拼整层
            var cur = Enumerable.Range(0, 128).Select(_ => new byte[] { 0x10, 0, 4 }).ToArray();
            cur[5] = new byte[] { 0x84, 0, 0x10 };
            cur[7] = new byte[] { 0x60, 1, 0 };
            var skipped = new List<int>();
            var none = new HashSet<int>();
            var framed = Frame(cur, new Dictionary<int, byte[]> { [3] = new byte[] { 0x10, 0, 0x1B } }, cur, none, skipped);
            // Cell 3 takes bytes 9 to 11 of the frame and cell 5 takes bytes 15 to 17.
            if (framed.Length != 384 || !OnboardCmp.Bytes(framed[9..12], new byte[] { 0x10, 0, 0x1B }) || !OnboardCmp.Bytes(framed[15..18], new byte[] { 0x84, 0, 0x10 }) || !OnboardCmp.Bytes(framed[0..3], new byte[] { 0x10, 0, 4 }))
                bad.Add("拼整层不对");
            if (!Throws(() => Frame(cur, new Dictionary<int, byte[]> { [5] = new byte[] { 0x10, 0, 0x1B } }, cur, none, skipped)))
                bad.Add("高级键格被覆盖");
            if (!Throws(() => Frame(cur, new Dictionary<int, byte[]> { [3] = new byte[] { 0x30, 1, 0 } }, cur, none, skipped)))
                bad.Add("不许的值写进去了");
            if (!Throws(() => Frame(cur, new Dictionary<int, byte[]> { [200] = new byte[] { 0x10, 0, 4 } }, cur, none, skipped)))
                bad.Add("键号越界没拦");
            var back = cur.Select(x => x.ToArray()).ToArray();
            back[5] = new byte[] { 0x10, 0, 9 };
            // Cell 5 now holds a plain key, but its baseline was 84 00 10. Writing the baseline
            // back must be allowed.
            if (Throws(() => Frame(back, new Dictionary<int, byte[]> { [5] = new byte[] { 0x84, 0, 0x10 } }, cur, none, skipped)))
                bad.Add("回滚原值被拦");
            skipped = new List<int>();
            // With key 3 locked, its change is skipped while key 4 is written.
            var framedLocked = Frame(cur, new Dictionary<int, byte[]> { [3] = new byte[] { 0x10, 0, 0x1B }, [4] = new byte[] { 0x10, 0, 0x1C } }, cur, new HashSet<int> { 3 }, skipped);
            if (skipped.Count != 1 || skipped[0] != 3 || !OnboardCmp.Bytes(framedLocked[9..12], new byte[] { 0x10, 0, 4 }) || !OnboardCmp.Bytes(framedLocked[12..15], new byte[] { 0x10, 0, 0x1C }))
                bad.Add("锁定键处理不对");
            if (!LockedKeys(new byte[] { 3, 0x10, 0, 4, 0xFF, 0xFF, 0xFF, 0xFF, 9, 0x20, 0xE2, 0, 0xFF, 0xFF }).SetEquals(new[] { 3, 9 }))
                bad.Add("35 锁定表解析不对");
            if (!Chunks(384).Select(x => x.Length).SequenceEqual(new[] { Chunk, Chunk, Chunk, Chunk, Chunk, Chunk, 48 }) || !Chunks(64).Select(x => x.Offset).SequenceEqual(new[] { 0, Chunk }))
                bad.Add("分包不对");

            // 板子表
            var ids = Boards.Select(b => b.Id).ToArray();
            if (ids.Distinct().Count() != ids.Length || ids.Any(x => x.Contains("-factory") || x.Contains("-before-") || x.Contains('/')))
                bad.Add("板子 id 重复 / 含保留字");
            // 17 boards in all: 2 single boards, 8 MAD 60 V2, 4 MAD 68 V2, 2 Dual and the MAD 75.
            if (Boards.Length != 17 || !Boards.All(b => b.Title.EndsWith("(实验)") && b.Vid == Vid && b.Pause.Length == 1 && b.Pause[0] == b.Id && b.UsageKey == 0xFF870020u))
                bad.Add("板子定义不对");
            if (Boards.Select(b => b.Pid).Distinct().Count() != Boards.Length) bad.Add("PID 重复");
            if (Boards.FirstOrDefault(b => b.Id == "mad60v2-32d8")?.Pid != 0x32D8 || Boards.FirstOrDefault(b => b.Id == "mad68v2-32ed")?.Title != "MAD 68 V2 Dual(实验)")
                bad.Add("板子 id / 标题不对");
            // Drivers must hold exactly the registered boards, and Registered must match
            // confidence ≥ 55.
            if (Drivers.Length != Boards.Count(b => b.Registered) || Boards.Any(b => b.Registered != (b.Confidence >= 55)))
                bad.Add("注册不对");
        }
        catch (Exception ex)
        {
            bad.Add("自检异常:" + ex.Message);
        }
        return bad;
    }

    /// <summary>
    /// Layer indices are 0 Win, 1 Win Fn, 2 Mac and 3 Mac Fn; LayerCmds and FnLayerIdx use the same
    /// indices.
    /// </summary>
    public static readonly string[] LayerNamesAll = { "Win 层", "Win Fn 层", "Mac 层", "Mac Fn 层" };
    /// <summary>
    /// Write applies the lock table only to these layers, and refuses them when the lock table
    /// could not be read.
    /// </summary>
    public static readonly HashSet<int> FnLayerIdx = new HashSet<int> { 1, 3 };
    /// <summary>
    /// For each layer, W is the read command, Wr the write command and Def the factory default
    /// read.
    /// </summary>
    public static readonly (byte W, byte Wr, byte Def)[] LayerCmds = { (0x17, 0x18, 0x16), (0x33, 0x34, 0x32), (0x26, 0x27, 0x25), (0x29, 0x2A, 0x28) };
    /// <summary>
    /// Commands that are never sent, including 0xB0 to 0xB7. Packet checks this set before the
    /// whitelists.
    /// </summary>
    public static readonly HashSet<byte> Forbidden = new HashSet<byte>(new byte[] { 0, 1, 2, 3, 4, 16, 17, 19, 21, 26, 27, 28, 29, 30, 32, 33, 49, 54, 55, 56, 57, 59, 64, 65, 66, 71, 128 }.Concat(Enumerable.Range(0xB0, 8).Select(x => (byte)x)));

    public static readonly int[] Mad60V2Pids = { 0x32BD, 0x3256, 0x32AC, 0x32B1, 0x32BE, 0x32BF, 0x32C7, 0x32D8 };
    public static readonly int[] Mad68V2Pids = { 0x3261, 0x32AB, 0x32D0, 0x32E0 };
    public static readonly int[] Mad68V2DualPids = { 0x3265, 0x32ED };

    /// <summary>
    /// Static fields initialise in text order, so Boards must stay below LayerNamesAll and the PID
    /// arrays it reads, and Drivers must stay below Boards. The first PID of each V2 group gets the
    /// bare id; later ones get a hex suffix such as mad60v2-32d8. With these confidences every
    /// board gets Registered.
    /// </summary>
    public static readonly MiscBoardInfo[] Boards = new[] { B("mad60q", "MAD LIGHT 60 Quattro", 0x3213, 70), B("titan68", "TITAN68 Turbo", 0x31D1, 70) }
            .Concat(Mad60V2Pids.Select((p, i) => B(i == 0 ? "mad60v2" : $"mad60v2-{p:x4}", "MAD 60 V2", p, i == 0 ? 70 : 60)))
            .Concat(Mad68V2Pids.Concat(Mad68V2DualPids).Select((p, i) => B(i == 0 ? "mad68v2" : $"mad68v2-{p:x4}",
                Mad68V2DualPids.Contains(p) ? "MAD 68 V2 Dual" : "MAD 68 V2", p, 55)))
            .Concat(new[] { B("mad75dual", "MAD 75 Dual", 0x3292, 70) })
            .ToArray();

    /// <summary>
    /// One driver per registered board, each given a factory that creates a new Core for that
    /// board.
    /// </summary>
    public static readonly IOnboardKeymapDriver[] Drivers = Boards.Where(b => b.Registered)
            .Select<MiscBoardInfo, IOnboardKeymapDriver>(b => new MiscOnboard(b, () => new Core(b)))
            .ToArray();

    /// <summary>
    /// Device session for one board. Call Open, then Probe. Call ReadLayer before Write on any
    /// layer whose original values should be restorable.
    /// </summary>
    sealed class Core : IMiscCore, IDisposable
    {
        readonly MiscBoardInfo board;
        readonly MiscHid hid;
        /// <summary>
        /// keyRect is the layer table size in bytes and is 0 until Probe. layers is how many
        /// leading layers are exposed. advLen is the advanced-area size from the info block.
        /// </summary>
        int keyRect, layers, advLen;
        /// <summary>
        /// Profile byte seen at Probe. Write refuses to run if the board later reports a different
        /// one.
        /// </summary>
        byte profileByte;
        /// <summary>
        /// Null when the 0x35 read failed, in which case Write refuses the Fn layers.
        /// </summary>
        HashSet<int> lockSet;
        byte[] lockRaw;
        /// <summary>
        /// Only the first read of each layer is stored, so later reads never move the baseline that
        /// Frame restores to.
        /// </summary>
        readonly Dictionary<int, byte[][]> first = new Dictionary<int, byte[][]>();   // 每层第一次读到的原样

        public Action<string> Log { get; set; } = _ => { };

        public Core(MiscBoardInfo b)
        {
            board = b;
            hid = new MiscHid(b);
        }

        public int SettleMs => 500;

        public void Open()
        {
            var dev = MiscHid.Find(board) ?? throw OnboardException.NoDevice(board.Title);
            bool hasBoot;
            try
            {
                // The interface is refused if any descriptor item carries the bootloader usage. A
                // descriptor that cannot be read is treated the same way.
                hasBoot = dev.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(BootUsage));
            }
            catch
            {
                hasBoot = true;
            }
            if (hasBoot) throw OnboardException.Refused("接口里带 bootloader 集合,不打开");
            // The HID layer gets Log before opening, so messages during open use it.
            hid.Log = Log;
            hid.Open();
        }

        public void Dispose() => hid.Dispose();

        byte[] Xfer(byte cmd, int addr, int len, byte[] data, string what)
        {
            // Math.Max(keyRect, 3) lets Probe's first reads pass Packet while the real size is
            // still unknown. A refused packet throws here and is never sent.
            var pkt = Packet(cmd, addr, len, data, Math.Max(keyRect, 3))
                ?? throw OnboardException.Refused($"命令 {cmd:X2} 偏移 {addr} 长度 {len} 被拦下");
            // The reply is picked by its command and offset echo. Its report ID is stripped, but
            // its status is not checked here.
            return Strip(hid.Transact(pkt, r => Matches(r, cmd, addr), what, 6, 300, 2));
        }

        byte[] Read(byte cmd, int total, string what)
        {
            var all = new List<byte>();
            foreach (var (off, len) in Chunks(total))
            {
                // Each chunk is its own request. Its reply must echo the offset and carry status
                // 0x55; otherwise the error shows the status byte or says the reply was too short.
                var resp = Xfer(cmd, off, len, null, what);
                var body = Parse(resp, cmd, off, len)
                    ?? throw OnboardException.Refused($"{what} 偏移 {off} 回包不对(状态 {(resp.Length > 6 ? resp[6].ToString("X2") : "短包")})");
                all.AddRange(body);
            }
            // Checks that the chunk replies add up to the requested total.
            if (all.Count != total) throw OnboardException.Refused(what + " 长度不对");
            return all.ToArray();
        }

        static byte[][] Cells(byte[] raw)
            => Enumerable.Range(0, raw.Length / 3).Select(i => raw.Skip(i * 3).Take(3).ToArray()).ToArray();

        byte[][] ReadTable(byte cmd, string what)
        {
            // A table can only be read after Probe has stored its size.
            if (keyRect <= 0) throw OnboardException.Refused("还没读设备信息");
            return Cells(Read(cmd, keyRect, what));
        }

        public MiscProbe Probe()
        {
            // Temporary minimum size so the fixed-size reads below pass Packet.
            keyRect = 3;
            // The 64 bytes arrive as two chunks of 56 and 8.
            var info = Read(CmdInfo, 64, "设备信息 12");
            // The PID is bytes 2 and 3 little-endian and must match the board entry.
            int pid = info[2] | info[3] << 8;
            if (pid != board.Pid)
                throw OnboardException.Refused($"设备信息里的 PID {pid:X4} 和 {board.Pid:X4} 对不上");
            // Byte 4 is the cell count, so 68 cells give 204 bytes. The size must cover every slot
            // in the model's code list and stay within 765.
            int rect = info[4] * 3;
            if (rect < 3 * CodesFor(board.Pid).Length || rect > MaxKeyRect)
                throw OnboardException.Refused($"键表长度 {rect} 不对");
            keyRect = rect;
            // Byte 8 counts 64-byte blocks; for example, 3 gives 192 bytes.
            advLen = info[8] * 64;
            // Built from byte 11 in hex and byte 10 as two hex digits, so 1 and 0x05 give 1.05.
            var firmware = $"{info[11]:X}.{info[10]:X2}";
            Log($"[写进键盘] {board.Title} 0x12:PID {pid:X4} 类型 {info[9]} 固件 {firmware} key_rect {rect} 高级键区 {advLen}");
            profileByte = Read(CmdProfile, 1, "当前板载档 30")[0];

            var used = new bool[LayerCmds.Length];
            // A layer counts as used when any of its cells is nonzero. The exposed count runs up
            // to the last used layer, so used = true, false, true, false gives 3, including the
            // all-zero Win Fn layer.
            for (int i = 0; i < LayerCmds.Length; i++)
                used[i] = ReadTable(LayerCmds[i].W, LayerNamesAll[i]).Any(c => c[0] != 0 || c[1] != 0 || c[2] != 0);
            if (!used[0]) throw OnboardException.Refused("Win 层读出来全是 0,不开放");
            layers = Array.LastIndexOf(used, true) + 1;

            // Slots are matched only against the Win layer's factory defaults.
            var slots = SlotMap(ReadTable(LayerCmds[0].Def, "Win 出厂默认表 16"), CodesFor(board.Pid))
                ?? throw OnboardException.Refused("出厂默认表里找不到 Esc / A / Space / Enter 等键,键号对不上");

            try
            {
                // The lock table is optional. If reading it fails, both fields become null and the
                // Fn layers cannot be written.
                lockRaw = Read(CmdLock, 256, "Fn 锁定表 35");
                lockSet = LockedKeys(lockRaw);
            }
            catch
            {
                lockRaw = null;
                lockSet = null;
                Log("[写进键盘] 35 Fn 锁定表读不出,Fn 层只读");
            }

            var serial = hid.Serial;
            try
            {
                // Uses the 6 bytes from 0x22 in hex, and keeps the HID serial if that read fails.
                serial = string.Concat(Read(CmdSN, 6, "SN 22").Select(x => x.ToString("X2")));
            }
            catch
            {
            }

            // Info holds the profile byte, info bytes 0 to 11 and bytes 49 to 50, 15 bytes in all.
            return new MiscProbe {
                Firmware = firmware, Serial = serial, Profiles = 1, CurrentProfile = profileByte,
                LayerNames = LayerNamesAll.Take(layers).ToArray(), Slots = slots,
                Info = new[] { profileByte }.Concat(info.Take(12)).Concat(new[] { info[49], info[50] }).ToArray() };
        }

        void Check(int profile, int layer)
        {
            // Profile 0 means the board's current profile; no other profile is addressed.
            if (profile != 0) throw OnboardException.Refused("只改当前板载档");
            // Layers beyond the count found in Probe are refused. Before Probe, layers is 0, so
            // every layer is refused.
            if (layer < 0 || layer >= layers || layer >= LayerCmds.Length)
                throw OnboardException.Refused($"层 {layer + 1} 不存在");
        }

        public byte[][] ReadLayer(int profile, int layer)
        {
            Check(profile, layer);
            var cells = ReadTable(LayerCmds[layer].W, LayerNamesAll[layer]);
            if (!first.ContainsKey(layer))
                first[layer] = cells.Select(x => x.ToArray()).ToArray();
            return cells;
        }

        public byte[][] ReadDefaults(int profile, int layer)
        {
            Check(profile, layer);
            // Each layer has its own default-table command.
            return ReadTable(LayerCmds[layer].Def, LayerNamesAll[layer] + " 出厂默认");
        }

        public Dictionary<string, byte[]> ReadExtra()
        {
            var extra = new Dictionary<string, byte[]>();
            if (lockRaw != null) extra["lock35"] = lockRaw;
            // The area is read only when its size is nonzero and at most 8192 bytes. Byte 8 can
            // describe up to 16320 bytes, so larger areas are left out. Read errors are ignored.
            if (advLen > 0 && advLen <= MaxAdv)
            {
                try
                {
                    extra["adv3A"] = Read(CmdAdv, advLen, "高级键区 3A");
                }
                catch
                {
                }
            }
            return extra;
        }

        public void Write(int profile, int layer, Dictionary<int, byte[]> cells, byte[][] current)
        {
            Check(profile, layer);
            // The caller must pass the whole layer at the size found in Probe.
            if (current.Length * 3 != keyRect) throw OnboardException.Refused("整层长度不对");
            bool fn = FnLayerIdx.Contains(layer);
            if (fn && lockSet == null) throw OnboardException.Refused("Fn 锁定表没读出来,Fn 层不写");
            var skipped = new List<int>();
            // The baseline is used only if this layer was read earlier in this session. Non-Fn
            // layers get an empty lock set, so nothing is skipped there.
            var data = Frame(current, cells, first.TryGetValue(layer, out var orig) ? orig : null, fn ? lockSet : new HashSet<int>(), skipped);
            if (skipped.Count > 0)
                Log($"[写进键盘] {LayerNamesAll[layer]} 键 [{string.Join(", ", skipped)}] 在 Fn 锁定表里,不改");
            // If framing changed nothing, no further request is sent.
            if (OnboardCmp.Bytes(data, current.SelectMany(x => x).ToArray())) return;

            // Rechecks the profile just before writing, so a profile change on the board since
            // Probe stops the write.
            var now = Read(CmdProfile, 1, "当前板载档 30")[0];
            if (now != profileByte) throw OnboardException.Refused($"板载档变了({profileByte} → {now}),不写");

            var cmd = LayerCmds[layer].Wr;
            foreach (var (off, len) in Chunks(data.Length))
            {
                bool ok = false;
                // Each chunk is tried up to three times while its status is not 0x55. An exception
                // from Xfer is not retried and ends the write.
                for (int attempt = 0; attempt < 3 && !ok; attempt++)
                {
                    var resp = Xfer(cmd, off, len, data.Skip(off).Take(len).ToArray(), LayerNamesAll[layer] + " 写入");
                    ok = resp.Length > 6 && resp[6] == 0x55;
                }
                if (!ok) throw OnboardException.Refused($"{LayerNamesAll[layer]} 偏移 {off} 写入键盘回失败");
            }
            // The count includes restores and unchanged values, minus the skipped locked keys.
            Log($"[写进键盘] {LayerNamesAll[layer]} 整层写入 {data.Length} 字节(改 {cells.Count - skipped.Count} 格)");
        }

        /// <summary>
        /// Interface forwarders to the static conversions.
        /// </summary>
        public MKKey ToMK(byte[] raw) => MiscFgg.ToMK(raw);

        public byte[] FromMK(MKKey k, byte[] old) => MiscFgg.FromMK(k, old);
    }
}
