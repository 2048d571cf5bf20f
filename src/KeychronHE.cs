using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>Keychron Launcher 磁轴键盘(ANSI/ISO 共用 VID,各有自己的 PID)协议规则。纯函数,无副作用。</summary>
internal static class KeychronHE
{
    // VID:ANSI / ISO 共用,PID 各不相同
    public const int Vid = 0x3434;                                   // 13364 Keychron 自有 VID

    // 32 字节包
    public const int PktLen = 32; public const byte Prefix = 0xA9;
    public const byte CmdVersion = 0x01, CmdInfo = 0x10, CmdGetRaw = 0x12, CmdSetTravel = 0x14, CmdSetSocd = 0x16, CmdSave = 0x1F;

    public static readonly HashSet<byte> ReadCmds  = new() { CmdVersion, CmdInfo, CmdGetRaw };
    public static readonly HashSet<byte> WriteCmds = new() { CmdSetTravel, CmdSetSocd, CmdSave };
    // 危险命令黑名单。WriteCmds∩Forbidden 必须为空
    public static readonly HashSet<byte> Forbidden = new() { 0x11, 0x13, 0x15, 0x1E, 0x20, 0x21, 0x22, 0x23, 0x30, 0x40, 0x41, 0x42 };

    public const int Profiles = 3, OkmcCount = 20, SocdCount = 20, NameLen = 30, MaxRead = 26, Scale = 10;
    public const int Travel = 40;                                    // 天花板,不是档位
    public static readonly HashSet<int> SocdTypes = new() { 3, 4, 5, 6 };

    // SOCD 模式 ↔ 固件 type(互逆)
    public static byte? TypeOfMode(int m) => m switch { 0 => 3, 1 => 6, 2 => 4, 3 => 5, _ => null };
    public static int?  ModeOfType(int t) => t switch { 3 => 0, 6 => 1, 4 => 2, 5 => 3, _ => null };

    public sealed record Board(string Id, string Title, int Vid, int Pid, int Rows, int Cols, HEKeyInfo[] Keys);

    // 支持的键盘:tag、型号名、PID、行列
    public static readonly (string Tag, string Model, int Pid, int Rows, int Cols)[] Models = {
        ("keychron-tuner-0b10", "Keychron Q1 HE ANSI", 0x0B10, 6, 15),
        ("keychron-tuner-0b11", "Keychron Q1 HE ISO",  0x0B11, 6, 15),
        ("keychron-tuner-0b30", "Keychron Q3 HE ANSI", 0x0B30, 6, 16),
        ("keychron-tuner-0b31", "Keychron Q3 HE ISO",  0x0B31, 6, 16),
        ("keychron-tuner-0b50", "Keychron Q5 HE ANSI", 0x0B50, 6, 19),
        ("keychron-tuner-0b51", "Keychron Q5 HE ISO",  0x0B51, 6, 19),
        ("keychron-tuner-0b60", "Keychron Q6 HE ANSI", 0x0B60, 6, 21),
        ("keychron-tuner-0b61", "Keychron Q6 HE ISO",  0x0B61, 6, 21),
        ("keychron-tuner-0e20", "Keychron K2 HE ANSI", 0x0E20, 6, 16),
        ("keychron-tuner-0e21", "Keychron K2 HE ISO",  0x0E21, 6, 16),
        ("keychron-tuner-0e40", "Keychron K4 HE ANSI", 0x0E40, 6, 19),
        ("keychron-tuner-0e41", "Keychron K4 HE ISO",  0x0E41, 6, 19),
        ("keychron-tuner-0e80", "Keychron K8 HE ANSI", 0x0E80, 6, 16),
        ("keychron-tuner-0e81", "Keychron K8 HE ISO",  0x0E81, 6, 16),
        ("keychron-tuner-0ea0", "Keychron K10 HE ANSI", 0x0EA0, 6, 21),
        ("keychron-tuner-0ea1", "Keychron K10 HE ISO",  0x0EA1, 6, 21),
    };

    /// <summary>tag 是否为已知型号。</summary>
    public static bool HasModel(string tag) => Models.Any(m => m.Tag == tag);

    /// <summary>tag + 版式 (legend,row,col,x,y,w,h) → Board。行列越界或重复的键丢弃,键数不足 / 型号未知返 null。</summary>
    public static Board? MakeBoard(string tag, IEnumerable<(string legend, int row, int col, double x, double y, double w, double h)> layout)
    {
        var model = Models.FirstOrDefault(x => x.Tag == tag);
        // An unknown tag gives the default tuple, whose Tag is null.
        if (model.Tag is null) return null;
        var seen = new HashSet<HEKey>();
        var keys = new List<HEKeyInfo>();
        foreach (var (legend, row, col, x, y, w, h) in layout)
        {
            if (row < 0 || row >= model.Rows || col < 0 || col >= model.Cols) continue;
            var key = new HEKey(row, col);
            // The first occurrence of a position wins, and later duplicates are dropped with their
            // legend and geometry.
            if (seen.Add(key)) keys.Add(new HEKeyInfo(key, legend, x, y, w, h));
        }
        // Fewer than NameLen (30) distinct in-range keys yields null.
        return keys.Count >= NameLen ? new Board(model.Tag, model.Model, Vid, model.Pid, model.Rows, model.Cols, keys.ToArray()) : null;
    }

    public static readonly HECapabilities Caps = new()
    {
        ProtocolID = "keychron-he", Scale = Scale, Decimals = 1,
        Fields = new[] { HEField.Apc, HEField.RtPress, HEField.RtRelease },
        HasRT = true,
        Ranges = new Dictionary<string, HERange>
        {
            ["apc"] = new(1, 39, 1), ["rtPress"] = new(1, 39, 1), ["rtRelease"] = new(1, 39, 1),
        },
        Storage = HEStorage.RamThenCommit,
        Advanced = new[] { new HEAdvCap { Kind = HEAdvKind.Socd, MaxEntries = SocdCount,
            LimitSource = "firmware SOCD_COUNT", KeysPerEntry = 2, CodesPerEntry = 0,
            Modes = new[] { 0, 1, 2, 3 }, TimeRange = null, Writable = true, Storage = HEStorage.RamThenCommit } },
        ProfileScoped = true
    };

    /// <summary>
    /// One 4-byte record per key plus one extra, then the name, then 20 SOCD slots of 3 bytes each.
    /// A 6x15 board gives 2+364+30+380+60 = 836.
    /// </summary>
    public static int ProfileSize(int rows, int cols) => 2 + 4*(rows*cols+1) + NameLen + 380 + 20*3;
    public static int KeyOffset(Board b, HEKey k) => 4 + 4*(k.Row*b.Cols + k.Col);
    /// <summary>
    /// On a 6x15 board this is 4+360+380 = 744.
    /// </summary>
    public static int SocdOffset(Board b) => 4 + 4*b.Rows*b.Cols + 380;

    /// <summary>
    /// Clamps instead of wrapping, so 300 becomes 255 and -1 becomes 0.
    /// </summary>
    static byte C8(int v) => (byte)Math.Clamp(v, 0, 0xFF);
    /// <summary>
    /// Never truncates. Longer input stays long and fails Check on length.
    /// </summary>
    public static byte[] Pad(IEnumerable<byte> p) { var a = p.ToList(); while (a.Count < PktLen) a.Add(0); return a.ToArray(); }

    // ---- 包构造 ----
    public static byte[] PkVersion() => Pad(new byte[] {Prefix, CmdVersion});
    public static byte[] PkInfo() => Pad(new byte[] {Prefix, CmdInfo});
    /// <summary>
    /// The offset is little-endian, the same order Check reads at bytes 3-4.
    /// </summary>
    public static byte[] PkGetRaw(int p, int off, int n) => Pad(new byte[] {Prefix, CmdGetRaw, (byte)p, (byte)(off & 0xFF), (byte)(off >> 8), (byte)n});
    public static byte[] PkSetKey(Board b, int profile, HEKey k, HEKeyParams p) {
        // Three mask bytes per row cover 24 columns. Col 10 sets bit 2 of byte 3*row+1. The mask
        // starts at packet byte 8, so it fits only while rows ≤ 8.
        var mask = new byte[3*b.Rows]; mask[3*k.Row + k.Col / 8] |= (byte)(1 << (k.Col % 8));
        return Pad(new byte[] {Prefix, CmdSetTravel, (byte)profile, p.Rt ? (byte)2 : (byte)1, C8(p.Apc), C8(p.RtPress), C8(p.RtRelease), 0}.Concat(mask));
    }
    public static byte[] PkSetSocd(int profile, int index, SocdSlot s) => Pad(new byte[] {Prefix, CmdSetSocd, (byte)profile, (byte)s.R1, (byte)s.C1, (byte)s.R2, (byte)s.C2, (byte)index, s.Type});
    public static byte[] PkSave(int p) => Pad(new byte[] {Prefix, CmdSave, (byte)p});

    // ---- 编解码 ----
    public readonly record struct RawKey(int Mode, int Act, int Rt, int RtRls, int Adv, int AdvData);
    /// <summary>
    /// Byte layout per key: byte 0 holds mode in bits 0-1 and act in bits 2-7. Byte 1 holds rt in
    /// bits 0-5 and the low 2 bits of rtRls in bits 6-7. Byte 2 holds the high 4 bits of rtRls in
    /// bits 0-3 and adv in bits 4-7. Byte 3 is advData. For example, rtRls 13 puts 0x40 into byte 1
    /// and 3 into byte 2.
    /// </summary>
    public static RawKey DecodeKey(byte[] a, int o) => new(a[o]&3, a[o]>>2, a[o+1]&0x3F, ((a[o+1]>>6)|((a[o+2]&0x0F)<<2)), a[o+2]>>4, a[o+3]);
    /// <summary>
    /// Each field is masked to its width, so out-of-range values wrap silently, e.g. act 70 is
    /// stored as 6.
    /// </summary>
    public static byte[] EncodeKey(RawKey k) => new byte[] {(byte)((k.Mode&3)|((k.Act&0x3F)<<2)), (byte)((k.Rt&0x3F)|((k.RtRls&3)<<6)), (byte)(((k.RtRls>>2)&0x0F)|((k.Adv&0x0F)<<4)), (byte)k.AdvData};
    /// <summary>疏密规则 mode=0/act=0/rls=0 表示"用全局默认值",解码时要 resolve。</summary>
    public static HEKeyParams Effective(RawKey k, RawKey g) {
        var mode = k.Mode == 0 ? g.Mode : k.Mode;
        var apc = k.Rt == 0 ? g.Rt : k.Rt;
        // Falls back to the global release, and to the global rt when that is also zero.
        var rtRls = k.RtRls != 0 ? k.RtRls : (g.RtRls == 0 ? g.Rt : g.RtRls);
        return new HEKeyParams(mode == 2, k.Act == 0 ? g.Act : k.Act, apc, rtRls, 0, 0, new byte[] {(byte)k.Adv, (byte)k.AdvData});
    }

    public readonly record struct SocdSlot(int R1, int C1, int R2, int C2, byte Type) {
        public static readonly SocdSlot Empty = new(0, 0, 0, 0, 0);
    }
    /// <summary>
    /// Row uses the low 3 bits (0-7) and column the upper 5 bits (0-31). Row 2, col 5 encodes as
    /// 0x2A.
    /// </summary>
    public static SocdSlot DecodeSocd(byte[] a, int o) => new(a[o]&7, (a[o]>>3)&31, a[o+1]&7, (a[o+1]>>3)&31, a[o+2]);
    public static byte[] EncodeSocd(SocdSlot s) => new byte[] {(byte)((s.R1&7)|((s.C1&31)<<3)), (byte)((s.R2&7)|((s.C2&31)<<3)), s.Type};

    /// <summary>应用层规则表 → 槽数组。cur 是当前槽(空槽 Type=0);稳定放置:与规则相同的既有槽原位保留,新规则补进空槽。
    /// 条目不是 2 键 / 模式没有对应 type / 空槽不够 → null(绝不整体清掉用户规则)。</summary>
    public static SocdSlot[]? LayoutSocd(IReadOnlyList<HEAdvEntry> entries, IReadOnlyList<SocdSlot> cur)
    {
        // Work on a copy so cur is untouched when null is returned.
        var arr = cur.ToArray();
        var want = new List<SocdSlot>();
        foreach (var e in entries)
        {
            // One bad entry fails the whole layout before any slot changes.
            if (e.Keys.Length != 2 || TypeOfMode(e.Mode) is not byte tp) return null;   // 只能承载 2 键规则
            want.Add(new SocdSlot(e.Keys[0].Row, e.Keys[0].Col, e.Keys[1].Row, e.Keys[1].Col, tp));
        }
        for (var i = 0; i < arr.Length; i++)                 // type 在白名单外的槽不动;
            if (SocdTypes.Contains(arr[i].Type))            // 白名单内:等于规则的留着稳定,其余空出
            {
                // Equality covers all five fields, including type. A matched rule is removed so
                // that duplicate rules each need their own slot.
                var j = want.IndexOf(arr[i]);
                if (j >= 0) want.RemoveAt(j); else arr[i] = SocdSlot.Empty;
            }
        foreach (var w in want)                              // 其余按规则顺序填空槽
        {
            // Slots freed above can be reused here. Slots with a nonzero type outside 3-6 are
            // never overwritten.
            var e = Array.FindIndex(arr, c => c.Type == 0);
            if (e < 0) return null;                          // 空槽不够
            arr[e] = w;
        }
        return arr;
    }

    /// <summary>写前安全性校验:长度 / 前缀 / 命令白名单 / 黑名单 / 字节布局 / 键存在性。通过返 null,否则返原因。</summary>
    public static string? Check(byte[] p, Board b, ISet<HEKey> keys)
    {
        bool ZeroFrom(int f) => f >= p.Length || p.Skip(f).All(x => x == 0);
        if (p == null || p.Length != PktLen) return $"包长 {p?.Length} ≠ 32";
        if (p[0] != Prefix) return $"前缀 0x{p[0]:X2} 不是 A9";
        var cmd = p[1];
        if (Forbidden.Contains(cmd)) return $"命令 A9 {cmd:X2} 在黑名单";
        if (!ReadCmds.Contains(cmd) && !WriteCmds.Contains(cmd)) return $"命令 A9 {cmd:X2} 不在白名单";
        var size = ProfileSize(b.Rows, b.Cols);
        switch (cmd)
        {
            case CmdVersion or CmdInfo: return ZeroFrom(2) ? null : "参数必须全 0";
            case CmdGetRaw:
                int off = p[3] | (p[4]<<8), n = p[5];
                // off + n must stay within one profile. On a 6x15 board the size is 836, so off
                // 830 with n 6 passes and n 7 fails.
                return p[2] >= Profiles || n is < 1 or > MaxRead || off + n > size || !ZeroFrom(6) ? "A9 12 越界" : null;
            case CmdSave: return p[2] >= Profiles || !ZeroFrom(3) ? "A9 1F 参数不对" : null;
            case CmdSetTravel:
                // 1 or 2 matches the rt flag PkSetKey writes. 1-39 matches the Caps ranges.
                if (p[2] >= Profiles || p[3] is < 1 or > 2 || p[4] is < 1 or > 39 || p[5] is < 1 or > 39 || p[6] is < 1 or > 39 || p[7] != 0)
                    return "A9 14 参数越界(只许单键、不改全局)";
                var n1 = 0;
                // All 24 bit positions are scanned, so bits past Cols are caught rather than
                // ignored.
                for (var r = 0; r < b.Rows; r++) for (var c = 0; c < 24; c++)
                    if (((p[8+3*r+c/8] >> (c%8)) & 1) != 0) { if (c >= b.Cols || !keys.Contains(new HEKey(r,c))) return $"A9 14 掩码里有不存在的键 {r},{c}"; n1++; }
                // The zero tail after the mask also rejects bits set for rows beyond b.Rows.
                return n1 < 1 || !ZeroFrom(8+3*b.Rows) ? "A9 14 掩码为空 / 尾部非 0" : null;
            case CmdSetSocd:
                if (p[2] >= Profiles || p[7] >= SocdCount) return "A9 16 档 / 槽越界";
                // Type 0 clears a slot. All coordinates and the tail must then be zero, matching
                // SocdSlot.Empty.
                if (p[8] == 0) return p[3] != 0 || p[4] != 0 || p[5] != 0 || p[6] != 0 || !ZeroFrom(9) ? "A9 16 清空槽要全 0" : null;
                var k1 = new HEKey(p[3], p[4]); var k2 = new HEKey(p[5], p[6]);
                return !SocdTypes.Contains(p[8]) || !keys.Contains(k1) || !keys.Contains(k2) || k1 == k2 || !ZeroFrom(9) ? "A9 16 键 / 类型不合法" : null;
            default: return "未处理";
        }
    }

    /// <summary>回包:固件回显同一条 A9 才算成功。</summary>
    public static bool ReplyOK(byte[] p, byte[]? r)
        => r != null && r.Length >= PktLen && r[0] == Prefix && r[1] == p[1]
           && (p[1] != CmdGetRaw || (r[2] == p[2] && r[3] == p[3] && r[4] == p[4] && r[5] == p[5]));
}
