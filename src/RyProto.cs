/*
 * Describes the board's key table (RyModel) and its wire protocol (RyProto): building checksummed
 * 64-byte packets, vetting any packet against a whitelist and per-command shape, and converting
 * 4-byte cell values to and from MKKey. Builders return null on out-of-range arguments instead of
 * throwing, and Gate repeats those range checks on the finished bytes, so a packet is checked
 * twice before MiscRyCore sends it. ValidValue is the shared rule for which cell values may be
 * read as keys or written: empty, a plain or modifier combination, or a media code.
 */
using System.Linq;

namespace DeviceBattery;

/// <summary>荣源 / 国泰尊匠:型号号、配置数、键位表。</summary>
internal sealed class RyModel
{
    /// <summary>
    /// Device id the board must report in its 8F reply.
    /// </summary>
    public int Did;
    /// <summary>
    /// Number of onboard profiles; RyProto accepts at most four.
    /// </summary>
    public int Profiles;
    public string Cls = null!;
    /// <summary>
    /// Five ints per key: slot, cell, type, code, extra byte.
    /// </summary>
    public int[] Rows = null!;

    /// <summary>键位表每 5 个数一行 → (键脚本索引, 格索引, 默认值)。</summary>
    public (int, int, byte[])[] Entries => [.. Enumerable.Range(0, Rows.Length / 5).Select(i =>
    {
        // t picks the value kind, m is the code, and c only matters for type 3.
        var (t, m, c) = (Rows[i * 5 + 2], Rows[i * 5 + 3], Rows[i * 5 + 4]);
        // Type 0 gives [0,0,m,0], type 3 a media value [3,0,m,c] such as [3,0,146,1], and any
        // other type the Fn default [10,1,0,0].
        byte[] b = t switch { 0 => [0, 0, (byte)m, 0], 3 => [3, 0, (byte)m, (byte)c], _ => [10, 1, 0, 0] };
        // Entries, Slots, FnMatrix and Editable all rebuild from Rows on every access.
        return (Rows[i * 5], Rows[i * 5 + 1], b);
    })];

    /// <summary>键脚本索引 → 格索引。</summary>
    public Dictionary<int, int> Slots => Entries.ToDictionary(e => e.Item1, e => e.Item2);

    /// <summary>Fn 组合的格。</summary>
    public HashSet<int> FnMatrix => [.. Entries.Where(e => e.Item3[0] == 10).Select(e => e.Item2)];

    /// <summary>除 Fn 外的格(只有这些格能写键)。</summary>
    public HashSet<int> Editable => [.. Entries.Where(e => e.Item3[0] != 10).Select(e => e.Item2)];
}

/// <summary>
/// 荣源 / 国泰尊匠的 64 字节线协议:组包、校验、过门、格值转换。
/// </summary>
internal static class RyProto
{
    /// <summary>
    /// A layer is 8 pages × 64 bytes = 512 bytes = 128 cells of 4.
    /// </summary>
    public const int Len = 64, Cells = 128, CellLen = 4, Pages = 8;
    /// <summary>
    /// Macro backup: 50 × 4 × 64 = 12800 bytes.
    /// </summary>
    public const int MacroCount = 50, MacroPages = 4;
    public const byte CmdInfo = 0x8F, CmdProfile = 0x84, CmdReadKeys = 0x8A, CmdReadFn = 0x90, CmdReadMacro = 0x8B, CmdWriteKey = 0x0A;

    /// <summary>发包白名单:类型字节。第 0 字节必须在这里。</summary>
    public static readonly HashSet<byte> Allowed = [0x8F, 0x84, 0x8A, 0x90, 0x8B, 0x0A];

    /// <summary>禁发的类型字节。</summary>
    public static readonly HashSet<byte> Forbidden =
    [
        0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08,
        0x09, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11,
        0x12, 0x13, 0x15, 0x16, 0x17, 0x1B, 0x1C, 0x1D,
        0x1E, 0x22, 0x25, 0x27, 0x28, 0x29, 0x2C, 0x30,
        0x31, 0x32, 0x50, 0x65, 0x7F, 0xAC, 0xBA, 0xF6,
        0xF7, 0xF8, 0xFC,
    ];

    /// <summary>格值允许的类型字节(其余说明读回的数据可能错位)。</summary>
    public static readonly HashSet<byte> KnownTypes =
    [
        0x00, 0x01, 0x02, 0x03, 0x06, 0x08, 0x09, 0x0A,
        0x0B, 0x0D, 0x0E, 0x12, 0x13, 0x14, 0x15, 0x16,
        0x17, 0x18, 0x19, 0xFF,
    ];

    /// <summary>包校验:把第 0–6 字节的和取反(所有读写都是这一条公式)。</summary>
    public static byte Ck7(byte[] p)
    {
        int s = 0;
        // Bytes 0–6 only; e.g. 0x8A, 0, 0xFF, 3: 138 + 255 + 3 = 396, low byte 140, checksum 115.
        for (int i = 0; i < 7; i++) s += p[i];
        return (byte)(0xFF - (s & 0xFF));
    }

    /// <summary>用命令头拼出 64 字节包,补校验字节。</summary>
    public static byte[] Make(byte[] h, byte[]? data = null)
    {
        var p = new byte[Len];
        h.CopyTo(p, 0);
        // The checksum is taken before data is copied in, so value bytes never affect it.
        p[7] = Ck7(p);
        data?.CopyTo(p, 8);
        return p;
    }

    /// <summary>
    /// Codes 0x04–0xA4 and the modifier range 0xE0–0xE7.
    /// </summary>
    public static bool IsHid(byte c) => (c >= 0x04 && c <= 0xA4) || (c >= 0xE0 && c <= 0xE7);
    /// <summary>
    /// Modifier codes map to mask bits by c - 0xE0.
    /// </summary>
    public static bool IsMod(byte c) => c >= 0xE0 && c <= 0xE7;

    /// <summary>读出的格值长得像一个值(空 / 标准键 / 快捷键 / 鼠标键)。全零也算。</summary>
    public static bool ValidValue(byte[]? v)
    {
        if (v is not { Length: 4 }) return false;
        // All-zero is the empty cell.
        if (v.All(x => x == 0)) return true;
        if (v[0] == 0)
        {
            var codes = v.Skip(1).Where(x => x != 0).ToArray();
            // Up to three nonzero codes: all in IsHid, none repeated, at most one non-modifier;
            // [0,224,225,41] passes, [0,224,4,5] fails with two keys.
            return codes.Length > 0 && codes.All(IsHid) && codes.Distinct().Count() == codes.Length
                && codes.Count(c => !IsMod(c)) <= 1;
        }
        if (v[0] == 3)
        {
            var n = v[2] | (v[3] << 8);
            // Media code little-endian in bytes 2–3, from 1 to 4095, with byte 1 zero.
            return v[1] == 0 && n >= 1 && n <= 4095;
        }
        // Every other type, including Fn, is not a writable value.
        return false;
    }

    // ── 包 ──────────────────────────────────────────────
    public static byte[] Info() => Make([0x8F]);
    public static byte[] Profile() => Make([0x84]);

    /// <summary>
    /// Returns null for a profile outside 0..profiles-1, more than four profiles, or a page outside
    /// 0–7.
    /// </summary>
    public static byte[]? ReadKeys(int p, int page, int profiles)
        => p < 0 || p >= profiles || profiles > 4 || page < 0 || page >= Pages ? null
        : Make([0x8A, (byte)p, 0xFF, (byte)page, 0, 0, 0]);

    /// <summary>
    /// os must be 0 or 1; otherwise the same range rules as ReadKeys.
    /// </summary>
    public static byte[]? ReadFn(int os, int p, int page, int profiles)
        => os is not (0 or 1) || p < 0 || p >= profiles || profiles > 4 || page < 0 || page >= Pages ? null
        : Make([0x90, (byte)os, (byte)p, 0xFF, (byte)page, 0, 0]);

    /// <summary>
    /// Macro index 0–49, page 0–3.
    /// </summary>
    public static byte[]? ReadMacro(int i, int page)
        => i < 0 || i >= MacroCount || page < 0 || page >= MacroPages ? null
        : Make([0x8B, (byte)i, (byte)page, 0, 0, 0, 0]);

    /// <summary>
    /// Only the current profile, an editable cell in range and a ValidValue payload; byte 5 is set
    /// to 0x01 and the value goes to offset 8.
    /// </summary>
    public static byte[]? WriteKey(int p, int current, int m, byte[] value, HashSet<int> editable, int profiles)
        => p < 0 || p >= profiles || profiles > 4 || p != current || m < 0 || m >= Cells
            || !editable.Contains(m) || !ValidValue(value)
        ? null : Make([0x0A, (byte)p, (byte)m, 0, 0, 0x01, 0], value);

    // ── 过门 ─────────────────────────────────────────────
    public static bool Gate(byte[]? p, int profiles, int current, HashSet<int> editable)
    {
        static bool ZeroFrom(byte[] p, int i) => p.Skip(i).All(x => x == 0);
        // Exactly 64 bytes and 1–4 profiles, before any byte is inspected.
        if (p is not { Length: Len } || profiles < 1 || profiles > 4) return false;
        var c = p[0];
        // Both lists must agree, and the checksum must match bytes 0–6.
        if (Forbidden.Contains(c) || !Allowed.Contains(c) || p[7] != Ck7(p)) return false;
        // Header fields are checked against the builders' ranges and everything past them must be
        // zero; writes also need the current profile, an editable cell, byte 5 = 1 and a valid
        // value in bytes 8–11.
        return c switch
        {
            0x84 => p.Skip(1).Take(6).All(x => x == 0) && ZeroFrom(p, 8),
            0x8F => p.Skip(1).Take(6).All(x => x == 0) && ZeroFrom(p, 8),
            0x8A => p[1] < profiles && p[2] == 0xFF && p[3] < Pages && p[4] == 0 && p[5] == 0 && p[6] == 0 && ZeroFrom(p, 8),
            0x90 => p[1] <= 1 && p[2] < profiles && p[3] == 0xFF && p[4] < Pages && p[5] == 0 && p[6] == 0 && ZeroFrom(p, 8),
            0x8B => p[1] < MacroCount && p[2] < MacroPages && p[3] == 0 && p[4] == 0 && p[5] == 0 && p[6] == 0 && ZeroFrom(p, 8),
            0x0A => p[1] < profiles && p[1] == current && editable.Contains(p[2]) && p[3] == 0 && p[4] == 0
                && p[5] == 0x01 && p[6] == 0 && ValidValue(p.Skip(8).Take(4).ToArray()) && ZeroFrom(p, 12),
            _ => false,
        };
    }

    // ── 格值 ⇄ 速克达键值 ─────────────────────────────────
    /// <summary>读回(或写进去)的格值 → <see cref="MKKey"/>。</summary>
    public static MKKey ToMK(byte[]? v)
    {
        // 0xFB marks a value that can't be read as a key; its first code carries the type byte
        // where known.
        if (v is not { Length: 4 }) return new(0xFB, 0, 0);
        if (v.All(x => x == 0)) return MKKey.Disabled;
        switch (v[0])
        {
            case 0x00:
                if (!ValidValue(v)) return new(0xFB, 0, 0);
                byte mods = 0, key = 0;
                for (int i = 1; i <= 3; i++)
                {
                    var c = v[i];
                    if (c == 0) continue;
                    // Modifiers set mask bits, e.g. 0xE0 and 0xE1 give 3; the non-modifier code
                    // becomes the key.
                    if (IsMod(c)) mods |= (byte)(1 << (c - 0xE0));
                    else key = c;
                }
                return new(0x10, mods, key);
            case 0x03:
                // Invalid media values decode to 0xFB with 3 as first code.
                if (!ValidValue(v)) return new(0xFB, 3, 0);
                return new(0x30, v[2], v[3]);
            case 0x0A:
                // Only [0x0A,1,0 or 1,0] reads as Fn (0xF0); other 0x0A values are unreadable.
                return v[1] == 0x01 && v[2] <= 1 && v[3] == 0 ? new(0xF0, 0, 0) : new(0xFB, v[0], 0);
            case 0x09:
                // Type 9 decodes to 0x70 with byte 2 kept; FromMK has no branch for it, so such
                // keys can't be written.
                return new(0x70, v[2], 0);
            default:
                return new(0xFB, v[0], 0);
        }
    }

    /// <summary>速克达键值 → 格值。FB(读不准)不能写;Old 是这格读回的原值(原样带回)。</summary>
    public static byte[]? FromMK(MKKey k, byte[]? old)
    {
        // If old is a valid value that already decodes to k, a copy of old comes back with its
        // byte order; [0,0,227,15] stays as is though fresh encoding would give [0,227,15,0].
        if (old is { Length: 4 } && ValidValue(old) && ToMK(old) == k) return [.. old];
        switch (k.Type)
        {
            case 0x10:
                // Zero mask and zero key is the disabled cell.
                if (k.Code1 == 0 && k.Code2 == 0) return new byte[] { 0, 0, 0, 0 };
                byte mods = k.Code1, code = k.Code2;
                // A modifier given as the key is folded into the mask.
                if (IsMod(code)) { mods = (byte)(mods | (1 << (code - 0xE0))); code = 0; }
                // Modifiers in ascending bit order, then the key.
                var cs = new List<byte>(Enumerable.Range(0, 8)
                    .Where(i => (mods & (1 << i)) != 0).Select(i => (byte)(0xE0 + i)));
                if (code != 0)
                {
                    if (!IsHid(code)) return null;
                    cs.Add(code);
                }
                // One code goes to byte 2, two fill bytes 1–2, three fill 1–3; more than three
                // can't fit and give null.
                var s = cs.Count switch
                {
                    1 => new byte[] { 0, 0, cs[0], 0 },
                    2 => new byte[] { 0, cs[0], cs[1], 0 },
                    3 => new byte[] { 0, cs[0], cs[1], cs[2] },
                    _ => null,
                };
                // The final ValidValue check also rejects repeated codes.
                return s != null && ValidValue(s) ? s : null;
            case 0x30:
                var v = new byte[] { 3, 0, k.Code1, k.Code2 };
                return ValidValue(v) ? v : null;
            default:
                // Fn, unreadable and any other types never encode.
                return null;
        }
    }

    /// <summary>
    /// 8F 回包的偏移:第 0 字节是 8F 时为 0,前面垫了 1 字节时为 1,都不是时为空。
    /// </summary>
    public static int? Offset(byte[]? r)
        => r is { Length: >= Len } && r[0] == 0x8F ? 0 : r is { Length: >= Len + 1 } && r[1] == 0x8F ? 1 : null;
}
