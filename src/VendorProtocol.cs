/*
 * Builds and checks 64-byte request frames for a keyboard key-map protocol, and converts between
 * 3-byte key cells and key descriptions. Frame is private, so every frame comes from ReadPacket,
 * WriteKeyPacket or ChunkPackets. Each of these first checks the command against the allow and
 * deny sets and checks the profile, layer and key bounds, and returns null on any bad input.
 * Replies are checked with Matches, cut into cells with Split and decoded with ToMK or Code.
 * SlotsFrom07 and DirectHits use Code to match a factory map against known pairs of key and target
 * code.
 */
using System.Numerics;

namespace DeviceBattery;

/// <summary>
/// misc-FL-alpha 键盘的矩阵式键位协议层。请求报文固定 64 字节，首字节 0x55（响应为 0xAA），
/// 字节 1 为命令字，字节 3 为字节 4..63 之和的低 8 位，字节 4 为长度，字节 5..6 为小端偏移，支载自字节 8 起。
/// </summary>
internal static class MiscFlAlphaProto
{
    public const byte CmdInfo = 0x03;     // 信息查询
    public const byte CmdDefault = 0x07;  // 出厂矩阵
    public const byte CmdUser = 0x08;     // 用户矩阵
    public const byte CmdWrite = 0x09;    // 改键写入
    public const byte CmdMacro = 0x0C;    // 宏表

    public const int Layers = 4;        // 0 Win 默认 / 1 Win Fn / 2 Mac 默认 / 3 Mac Fn
    public const int MaxProfiles = 4;
    public const int Keys = 128;        // 物理矩阵
    public const int Cell = 3;
    /// <summary>
    /// A layer's 384 key bytes fit inside its 512-byte slot, so the last 128 bytes of each slot are
    /// never addressed by KeyOffset or ChunkPackets.
    /// </summary>
    public const int KeyBytes = Keys * Cell;   // 384
    public const int LayerSize = 512;
    public const int ProfileSize = 2048;       // 4 层
    public const int Total = ProfileSize * MaxProfiles;   // 8192
    /// <summary>
    /// 56 is 64 minus the 8 header bytes, the most payload one frame can carry.
    /// </summary>
    public const int Chunk = 56;
    public const int MacroBytes = 2048;
    public const int InfoLen = 32;             // 信息查询的读长度
    public const int SingleMax = 8;

    /// <summary>槽起始 = 2048 × 档 + 512 × 层（字节偏移）。</summary>
    public static int LayerBase(int p, int l) => ProfileSize * p + LayerSize * l;
    /// <summary>第 i 物理键的偏移。</summary>
    public static int KeyOffset(int p, int l, int i) => LayerBase(p, l) + Cell * i;

    /// <summary>组一报文：off 小端；data==null 是读请求，否则是写。</summary>
    private static byte[] Frame(byte cmd, int len, int off, byte[]? data)
    {
        // For example, a read of cmd 07 with len 56 at off 0x0800 sets r[4]=56, r[5]=0x00 and
        // r[6]=0x08, so the checksum in r[3] is (56+0+8)&0xFF = 0x40.
        var r = new byte[64]; r[0] = 0x55; r[1] = cmd; r[4] = (byte)len;
        r[5] = (byte)(off & 0xFF); r[6] = (byte)(off >> 8);
        if (data != null) Array.Copy(data, 0, r, 8, data.Length);
        // The checksum sums bytes 4..63, so it includes the length, offset and payload; it must be
        // computed last, after the payload copy.
        int c = 0; for (int i = 4; i < 64; i++) c += r[i]; r[3] = (byte)(c & 0xFF);
        return r;
    }

    /// <summary>白名单：读 03/07/08/0C，写 09，其余一律拒造。</summary>
    public static bool CmdOK(byte c) => Allowed.Contains(c) && !Forbidden.Contains(c);

    /// <summary>
    /// 按 (cmd, off, len) 造一条只读请求；非白名单功能、不合预期的参数一律返回 null。
    /// 03 信息查询只许 (0,32)。
    /// </summary>
    public static byte[]? ReadPacket(byte cmd, int off, int len)
    {
        // Write command 09 passes CmdOK but is not in ReadCmds, so it can never be framed as a
        // read here.
        if (!CmdOK(cmd) || !ReadCmds.Contains(cmd)) return null;
        if (cmd == CmdInfo) { if (off != 0 || len != InfoLen) return null; }
        else if (len < 1 || len > Chunk || off < 0 || off + len > Total) return null;
        return Frame(cmd, len, off, null);
    }

    /// <summary>合法值：0x10 键盘键（code1≠FF，code2≤0xE7）或 0x30 类。</summary>
    public static bool ValueOK(byte[]? v)
    {
        if (v == null || v.Length != 3) return false;
        if (v[0] == 0x10) return v[1] != 0xFF && v[2] <= 0xE7;
        return v[0] == 0x30;
    }

    /// <summary>参数越界即断。</summary>
    public static bool IndexOK(int p, int l, int i) => p >= 0 && p < MaxProfiles && l >= 0 && l < Layers && i >= 0 && i < Keys;

    /// <summary>
    /// 改键包：cmd 09、(off, 3)，恰 3 字节支载。
    /// </summary>
    public static byte[]? WriteKeyPacket(int profile, int layer, int index, byte[] value)
    {
        if (!CmdOK(CmdWrite) || !IndexOK(profile, layer, index) || !ValueOK(value)) return null;
        // Profile 1, layer 2, key 10 gives offset 2048+1024+30 = 3102, sent little-endian as 0x1E,
        // 0x0C.
        return Frame(CmdWrite, 3, KeyOffset(profile, layer, index), value);
    }

    /// <summary>
    /// 按旧新矩阵差量生成 09 分包：只覆盖含改动键的 56 字节窗。
    /// 注意窗与键的下标并不齐整（384 = 6·56+48），跨窗的键两窗都发。
    /// old 须是读回的真值；非法项返回 null。
    /// </summary>
    public static List<byte[]>? ChunkPackets(int profile, int layer, byte[][] old, byte[][] neu)
    {
        if (!CmdOK(CmdWrite) || !IndexOK(profile, layer, 0) || old == null || neu == null
            || old.Length != Keys || neu.Length != Keys
            || old.Any(x => x == null || x.Length != 3) || neu.Any(x => x == null || x.Length != 3)) return null;
        var hit = new HashSet<int>();
        for (int i = 0; i < Keys; i++)
        {
            // Unchanged keys are not validated, so an old map may hold unknown cells as long as no
            // changed key sits beside them.
            if (old[i].SequenceEqual(neu[i])) continue;
            if (!ValueOK(old[i]) || !ValueOK(neu[i])) return null;   // 无映射/未知字面值 ⇒ 整批不发
            hit.Add(i);
        }
        // Each window is cut from the new map, so the unchanged keys in a sent window are
        // rewritten with their current values; that is why old must match the device.
        var flat = neu.SelectMany(x => x).ToArray();
        var pkts = new List<byte[]>();
        for (int ck = 0; ck < KeyBytes; ck += Chunk)
        {
            int n = Math.Min(Chunk, KeyBytes - ck);
            // A key covers bytes 3i..3i+2. Key 18 spans bytes 54..56, so it hits both the window
            // at 0 (len 56) and the window at 56. The last window starts at 336 with n = 48.
            if (!hit.Any(i => i * 3 + Cell > ck && i * 3 < ck + n)) continue;
            pkts.Add(Frame(CmdWrite, n, LayerBase(profile, layer) + ck, flat.Skip(ck).Take(n).ToArray()));
        }
        return pkts;
    }

    /// <summary>响应是否回应该查询（首字节 0xAA、命令字 / off 匹配）。非 exact 时长度字段 ≤ len；
    /// exact 模式要求长度字段 == len 且报文真有 len 字节。</summary>
    public static bool Matches(byte[]? r, byte cmd, int off, int len, bool exact)
    {
        if (r == null || r.Length < 8 || r[0] != 0xAA || r[1] != cmd || r[5] != (byte)(off & 0xFF) || r[6] != (byte)(off >> 8)) return false;
        int rlen = r[4];
        // In loose mode a reply may report fewer bytes than were asked for, but never more.
        if (!exact) return rlen <= len;
        // For example, exact with len 32 needs r[4]==32 and at least 40 bytes in r.
        return rlen == len && r.Length >= 8 + rlen;
    }

    /// <summary>3 字节值 → (type,code1,code2)：10 类 code1=FF 归 240，code2&gt;E7 归 251；
    /// 30/F0/70 原样；全 0 或首字节 FF 为空；其它 → 251 未知。</summary>
    public static MKKey ToMK(byte[] r)
    {
        if (r == null || r.Length != 3) return new MKKey(251, 0, 0);
        switch (r[0])
        {
            case 0x10: return r[1] == 0xFF ? new MKKey(240, r[1], r[2])
                         : r[2] > 0xE7 ? new MKKey(251, 0x10, r[2])
                         : new MKKey(0x10, r[1], r[2]);
            case 0x30: return new MKKey(0x30, r[1], r[2]);
            case 0xF0: return new MKKey(0xF0, r[1], r[2]);
            case 0x70: return new MKKey(0x70, r[1], r[2]);
            // A zero type byte with a nonzero code maps to 251 and keeps its first code byte.
            case 0x00: return (r[1] == 0 && r[2] == 0) ? MKKey.Empty : new MKKey(251, 0x00, r[1]);
            case 0xFF: return MKKey.Empty;
            default: return new MKKey(251, r[0], r[1]);
        }
    }

    /// <summary>(type,code1,code2) → 3 字节；只收 0x10 / 0x30 两类，其余或不合法返回 null。</summary>
    public static byte[]? FromMK(MKKey k)
    {
        var v = k.Type == 0x10 ? new byte[] { 0x10, k.Code1, k.Code2 }
              : k.Type == 0x30 ? new byte[] { 0x30, k.Code1, k.Code2 }
              : null;
        // FromMK passes its result through ValueOK, so a 0x10 key with code1 0xFF or code2 above
        // 0xE7 yields null.
        return v != null && ValueOK(v) ? v : null;
    }

    /// <summary>某 3 字节值对应的目标码：HID 用途码（单一修饰键映到 0xE0 + 位号），0xFF 为无映射；null = 无信号。</summary>
    public static int? Code(byte[]? c)
    {
        if (c == null || c.Length != 3) return null;
        byte a = c[0], b = c[1], d = c[2];
        // This runs before the type check, so {0xF0,0xFF,x} and {0x10,0xFF,0x00} both return 0xFF.
        if (b == 0xFF && (a == 0xF0 || (a == 0x10 && d == 0))) return 0xFF;
        if (a != 0x10) return null;
        if (b == 0x00) return d != 0 ? d : null;
        // A single modifier bit maps to 0xE0 plus its bit index, e.g. {0x10,0x02,0x00} gives 0xE1.
        // {0x10,0x03,0x00} has two bits set and gives null.
        return d == 0 && BitOperations.PopCount(b) == 1 ? 0xE0 + BitOperations.TrailingZeroCount(b) : null;
    }

    /// <summary>由 07 表各项的目标码与 flat（键, 目标码 成对）反推 键 → 矩阵索引；
    /// 同码多项时只认与键同号者，已分配的索引不再使用。Esc 表示命中了目标码 0x29。</summary>
    public static (Dictionary<int, int> Slots, int Hits, int Entries, bool Esc) SlotsFrom07(byte[][] cells, int[] flat)
    {
        var by = new Dictionary<int, List<int>>();
        // Groups the matrix indices by their target code so that each pair can find its candidate
        // cells.
        for (int i = 0; i < cells.Length; i++) { var c = Code(cells[i]); if (c.HasValue) { if (!by.TryGetValue(c.Value, out var l)) by[c.Value] = l = new List<int>(); l.Add(i); } }
        var slots = new Dictionary<int, int>(); var used = new HashSet<int>(); int n = 0; bool esc = false;
        // A trailing odd element of flat is ignored. Entries counts every pair, including those
        // with no matching code.
        for (int j = 0; j + 1 < flat.Length; j += 2)
        {
            int k = flat[j], t = flat[j + 1]; n++;
            if (!by.TryGetValue(t, out var idx)) continue;
            int? h = idx.Count == 1 ? idx[0] : idx.Contains(k) ? k : null;
            // The first pair that claims an index keeps it. A key seen again overwrites its
            // earlier slot, so Hits can be lower than the number of assignments.
            if (h.HasValue && used.Add(h.Value)) { slots[k] = h.Value; if (t == 0x29) esc = true; }
        }
        return (slots, slots.Count, n, esc);
    }

    /// <summary>直接索引即矩阵的命中数。</summary>
    public static int DirectHits(byte[][] cells, int[] flat)
    {
        int d = 0;
        for (int j = 0; j + 1 < flat.Length; j += 2)
            if (flat[j] < cells.Length) { var c = Code(cells[flat[j]]); if (c.HasValue && c.Value == flat[j + 1]) d++; }
        return d;
    }

    // —— 识键启发 ——
    /// <summary>矩阵像不像键位：非全 00/FF，且至少 4 个 0x10 类键盘键。</summary>
    public static bool LooksLikeKeys(byte[][] cells)
    {
        var all = cells.SelectMany(x => x).ToArray();
        if (all.Length == 0 || all.All(x => x == 0) || all.All(x => x == 0xFF)) return false;
        // Cells with code1 0xFF do not count, so four or more real 0x10 keys are needed.
        return cells.Count(x => x.Length == 3 && x[0] == 0x10 && x[1] != 0xFF) >= 4;
    }

    /// <summary>按每键 3 字节切分。</summary>
    public static byte[][] Split(byte[] b) => Enumerable.Range(0, b.Length / 3).Select(i => b.Skip(i * 3).Take(3).ToArray()).ToArray();

    /// <summary>可读的功能。</summary>
    public static readonly HashSet<byte> ReadCmds = new() { CmdInfo, CmdDefault, CmdUser, CmdMacro };
    /// <summary>白名单。</summary>
    public static readonly HashSet<byte> Allowed = new() { CmdInfo, CmdDefault, CmdUser, CmdWrite, CmdMacro };
    /// <summary>黑名单，在其中的功能一律拒发。</summary>
    public static readonly HashSet<byte> Forbidden = new() { 0xEE, 0x06, 0x04, 0x0b, 0x0d, 0x0e, 0xA1, 0xA3, 0xA5, 0xA7, 0xB1, 0xB4, 0xA8, 0xA9, 0xAA, 0xC2, 0xC3, 0xC4, 0xF2, 0x5F, 0x80, 0x81, 0x82, 0x83, 0x84, 0x10, 0x11, 0x01, 0x02, 0xDD, 0xDE, 0xDF };
    /// <summary>4 层标签。</summary>
    public static readonly string[] LayerNames = { "Win 默认层", "Win Fn 层", "Mac 默认层", "Mac Fn 层" };
    /// <summary>NuPhy 的 4 层:主层和 3 个 Fn 层,没有 Mac 层。</summary>
    public static readonly string[] NuPhyLayerNames = { "主层", "Fn1 层", "Fn2 层", "Fn3 层" };
}

/// <summary>
/// Mutable settings whose defaults are an empty reason, no slots, no keys, one profile and no info
/// probe.
/// </summary>
internal sealed class MiscFlAlphaSpec
{
    public string Why = "";
    public MiscFlAlphaSlots? Slots;
    public int[] Keys = Array.Empty<int>();
    public int MaxProfiles = 1;
    public bool ProbeInfo;
}
