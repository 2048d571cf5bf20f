/*
 * Vets raw 32-byte packets and checks replies. Check first refuses blacklisted commands, then
 * allows only listed commands whose arguments fit the QVCtx limits and whose unused bytes are
 * zero; it returns an error message, or null to allow. Matches decides whether a reply answers a
 * request by comparing a command-dependent prefix. QVMap.Resolve fits a model's slot table to a
 * keymap read from the device.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeviceBattery;

internal static class QmkVia
{
    public const int Size = 32;
    /// <summary>
    /// 32 minus four header bytes (command, offset high, offset low, length).
    /// </summary>
    public const int Chunk = 28;
    public const int MaxEncoders = 4;
    public const int MaxMacro = 16384;

    // 黑名单只用来报错
    public static readonly HashSet<byte> Forbidden = new byte[] {
        3, 6, 7, 8, 9, 10, 11, 15, 16, 19, 21, 29, 31, 32, 254
    }.Concat(Enumerable.Range(33, 8).Select(i => (byte)i))
     .Concat(Enumerable.Range(160, 12).Select(i => (byte)i)).ToHashSet();

    public static string Hex(IEnumerable<byte> b, int n = 8) => string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));
    /// <summary>
    /// Zero-pads to Size and truncates longer input.
    /// </summary>
    public static byte[] Pkt(params byte[] b) { var p = new byte[Size]; Array.Copy(b, p, Math.Min(Size, b.Length)); return p; }

    // ----- 白名单;返回 null 表示放行 -----
    public static string? Check(byte[] p, QVFlavor flavor, QVCtx ctx)
    {
        if (p == null || p.Length != Size) return $"包长 {p?.Length},应为 32";
        byte cmd = p[0];

        bool Zeros(int from) { for (int i = from; i < p.Length; i++) if (p[i] != 0) return false; return true; }
        string? Buffer(int total)
        {
            // Example with total 720: offset 700, length 28 ends at 728 and is refused; length 20
            // passes.
            int off = (p[1] << 8) | p[2], len = p[3];
            if (total <= 0 || len < 1 || len > Chunk || off + len > total) return $"{cmd:X2} 越界(偏移 {off} 长 {len},总 {total})";
            if (!Zeros(4)) return "尾部不是 0";
            return null;
        }
        string? Cell()
        {
            if (p[1] >= ctx.Layers || p[2] >= ctx.Rows || p[3] >= ctx.Cols) return "层 / 行 / 列越界";
            return null;
        }

        // Checked before the switch, so a listed command that is also blacklisted is still
        // refused.
        if (Forbidden.Contains(cmd)) return $"命令 {cmd:X2} 在黑名单";

        switch (cmd)
        {
            case 0x01: case 0x0c: case 0x0d: case 0x11: if (!Zeros(1)) return "带了多余字节"; return null;
            case 0x12: return Buffer(ctx.Layers * ctx.Rows * ctx.Cols * 2);
            case 0x1e: if (flavor != QVFlavor.Bityuan) return "只有 BITYUAN 能读 1E"; return Buffer(ctx.Layers * ctx.Rows * ctx.Cols * 2);
            case 0x0e: return Buffer(ctx.MacroSize);
            case 0x04:
                { var e = Cell(); if (e != null) return e; if (!Zeros(4)) return "尾部不是 0"; return null; }
            case 0x05:
                {
                    var e = Cell(); if (e != null) return e;
                    var v = (ushort)((p[4] << 8) | p[5]);
                    // Only values that survive the ToMK/FromMK round trip may be written.
                    if (!QVKeycode.Writable(v)) return $"值 {v:X4} 不是 Peldera 能写的普通键 / 组合键 / 媒体键 / 禁用";
                    if (!Zeros(6)) return "尾部不是 0"; return null;
                }
            case 0x14:
                if (flavor is not QVFlavor.Qmk and not QVFlavor.Keychron) return "这个方案不读旋钮";
                // Encoder index must be below MaxEncoders, and byte 3 must be 0 or 1.
                if (p[1] >= ctx.Layers || p[2] >= MaxEncoders || p[3] > 1) return "旋钮越界";
                if (!Zeros(4)) return "尾部不是 0"; return null;
            case 0x02:
                if (flavor is not (QVFlavor.Bityuan or QVFlavor.Duckbread) || p[1] != 0x96) return "02 只放 ATK 的 02 96 读";
                switch (p[2])
                {
                    case 0x20:
                        // Reads advanced record p[6], which must be repeated in p[8] and be below
                        // ctx.Advanced.
                        if (p[3] != 0 || p[4] != 0 || p[5] != 1 || p[6] >= ctx.Advanced || p[7] != 0 || p[8] != p[6] || !Zeros(9))
                            return "02 96 20 格式 / 序号不对";
                        return null;
                    case 0x23:
                        if (flavor != QVFlavor.Bityuan || !Zeros(3)) return "02 96 23 只给 BITYUAN、不带参数";
                        return null;
                }
                return $"02 96 {p[2]:X2} 不在白名单";
        }
        return $"命令 {cmd:X2} 不在白名单";
    }

    // ----- 回答对得上没有 -----
    public enum Match { Ok, Unhandled, No }

    /// <summary>
    /// n is how many leading bytes the reply must echo; e.g. 0x05 echoes command, layer, row, col
    /// and two value bytes. A reply starting 0xFF that echoes bytes 1..n-1 is Unhandled.
    /// </summary>
    public static Match Matches(byte[] r, byte[] p)
    {
        bool Eq(int from, int to) { for (int i = from; i < to; i++) if (r[i] != p[i]) return false; return true; }
        if (r == null || p == null || r.Length < 9 || p.Length < 9) return Match.No;
        int n = p[0] switch {
            0x01 or 0x0c or 0x0d or 0x11 => 1,
            0x04 or 0x0e or 0x12 or 0x14 or 0x1e => 4,
            0x05 => 6,
            0x02 => p[2] == Size ? 9 : 3,
            _ => -1 };
        if (n < 0) return Match.No;
        if (r[0] == 0xff && Eq(1, n)) return Match.Unhandled;
        if (!Eq(0, Math.Min(n, 3))) return Match.No;
        // For 02 with subcommand 0x20 (equal to Size), only bytes 5 and 6 are compared past the
        // first three.
        if (p[0] == 0x02 && p[2] == Size) return r[5] == p[5] && r[6] == p[6] ? Match.Ok : Match.No;
        if (!Eq(0, n)) return Match.No;
        return Match.Ok;
    }
}

internal static class QVMap
{
    /// <summary>
    /// Besides exact equality, 226/227 and 230/231 count as the same.
    /// </summary>
    public static bool Same(int code, ushort v)
    {
        if (v == code) return true;
        foreach (var p in new[] { new[] { 226, 227 }, new[] { 230, 231 } })
            if (p.Contains(code) && p.Contains(v)) return true;
        return false;
    }

    /// <summary>
    /// Returns resolved cells ordered by slot, how many coded slots are confirmed by a base layer,
    /// and how many slots have a code. With Trust, table positions are taken as they are, and the
    /// first slot wins a shared cell.
    /// </summary>
    public static (QVCell[] slots, int resolved, int codes) Resolve(QVModel m, byte[] keymap, int L, int R, int C)
    {
        // Cells past the keymap read as 0, which Hit never matches because the code must be
        // positive.
        ushort KM(int l, int r, int c) { int at = ((l * R + r) * C + c) * 2; return at + 1 < keymap.Length ? (ushort)((keymap[at] << 8) | keymap[at + 1]) : (ushort)0; }
        var bases = m.BaseLayers.Where(l => l < L).ToArray();
        var slots = m.Slots.Where(s => s.Row < R && s.Col < C).ToArray();
        var map = new Dictionary<int, (int r, int c)>();
        var used = new HashSet<int>();
        void Put(int s, int rr, int cc) { map[s] = (rr, cc); used.Add(rr * C + cc); }
        bool Hit(int code, int rr, int cc) => code > 0 && bases.Any(l => Same(code, KM(l, rr, cc)));
        if (m.Trust)
        {
            foreach (var s in slots) if (!used.Contains(s.Row * C + s.Col)) Put(s.Slot, s.Row, s.Col);
        }
        else
        {
            // First pass keeps a slot's table position when a base layer holds its code there.
            foreach (var s in slots) if (Hit(s.Code, s.Row, s.Col) && !used.Contains(s.Row * C + s.Col)) Put(s.Slot, s.Row, s.Col);
            foreach (var s in slots)
                if (!map.ContainsKey(s.Slot) && s.Code > 0)
                {
                    var cand = new List<(int r, int c)>();
                    for (int rr = 0; rr < R; rr++) for (int cc = 0; cc < C; cc++)
                        if (!used.Contains(rr * C + cc) && Hit(s.Code, rr, cc)) cand.Add((rr, cc));
                    // None or several candidates leave the slot unmapped.
                    if (cand.Count == 1) Put(s.Slot, cand[0].r, cand[0].c);
                }
            // Codeless slots keep their position only if some base layer holds a value that is not
            // writable there.
            foreach (var s in slots)
                if (!map.ContainsKey(s.Slot) && s.Code == 0 && !used.Contains(s.Row * C + s.Col)
                    && bases.Any(l => !QVKeycode.Writable(KM(l, s.Row, s.Col)))) Put(s.Slot, s.Row, s.Col);
        }
        int total = m.Slots.Count(SameS);
        return (map.OrderBy(kv => kv.Key).Select(kv => new QVCell(kv.Key, kv.Value.r, kv.Value.c)).ToArray(),
                total, m.Slots.Count(s => s.Code > 0));

        bool SameS(QVSlot s) => s.Code > 0 && map.TryGetValue(s.Slot, out var p) && Hit(s.Code, p.r, p.c);
    }
}
