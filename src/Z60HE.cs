using System.Text;

namespace DeviceBattery;

// Z60 系磁轴键盘 HE 协议: 32 字节定长包, 大端序, 键程单位 μm。
internal static class Z60HE
{
    public const int Vid = 0xAA96;           // pid 由机型列表定
    public const int PktLen = 32;
    public const byte CmdVersion = 0x01;
    public const byte CmdHwVersion = 0xF6;
    public const byte CmdProfile = 0x39;
    public const byte CmdGetKey = 0x1A;
    public const byte CmdSetKey = 0x19;
    public const byte CmdSave = 0x41;
    // RS 条目第 6 字节的固定值
    public const byte RsQuirk = 0x1E;
    public const int  Accuracy = 3;             // 小数位: 3.4mm = 3400, 精确到1μm
    public const int  Scale = 1000;             // 1mm = 1000 协议单位
    public const int  MaxEntries = 20;
    public const int  DefaultTravel = 3400;

    /// <summary>61键布局。
    /// rshiftCol 是 RShift 的列索引(EX60 为 13, Locus 61 Pro 为 12)。
    /// 协议行列与图(行, col)一一相符, 没有重映射。</summary>
    private static HEKeyInfo[] Layout(int rshiftCol)
    {
        // (标签, 宽度, 插槽) —— 逐排累加得 x, (row, col) 与 Id 由此派生
        var rows = new[]
        {
            new[] { ("` ~",1.0,0), ("1",1.0,1), ("2",1.0,2), ("3",1.0,3), ("4",1.0,4), ("5",1.0,5), ("6",1.0,6), ("7",1.0,7), ("8",1.0,8), ("9",1.0,9), ("0",1.0,10), ("- _",1.0,11), ("= +",1.0,12), ("Backspace",1.75,13) },
            new[] { ("Tab",1.25,0), ("Q",1.0,1), ("W",1.0,2), ("E",1.0,3), ("R",1.0,4), ("T",1.0,5), ("Y",1.0,6), ("U",1.0,7), ("I",1.0,8), ("O",1.0,9), ("P",1.0,10), ("[ {",1.0,11), ("] }",1.0,12), ("\\ |",1.5,13) },
            new[] { ("CapsLock",1.5,0), ("A",1.0,1), ("S",1.0,2), ("D",1.0,3), ("F",1.0,4), ("G",1.0,5), ("H",1.0,6), ("J",1.0,7), ("K",1.0,8), ("L",1.0,9), ("; :",1.0,10), ("' \"",1.0,11), ("Enter",2.25,13) },
            new[] { ("LShift",2.0,0), ("Z",1.0,2), ("X",1.0,3), ("C",1.0,4), ("V",1.0,5), ("B",1.0,6), ("N",1.0,7), ("M",1.0,8), (", <",1.0,9), (". >",1.0,10), ("/ ?",1.0,11), ("RShift",2.75,rshiftCol) },
            new[] { ("LCtrl",1.25,0), ("LWin",1.25,1), ("LAlt",1.25,2), ("Space",6.0,6), ("RAlt",1.25,10), ("RWin",1.25,11), ("RCtrl",1.25,12), ("Fn",1.25,13) },
        };
        var list = new List<HEKeyInfo>();
        for (int r = 0; r < rows.Length; r++)
        {
            // x restarts at 0 for each row and grows by key width. Every row totals 14.75 units,
            // so Q sits at x = 1.25 after Tab.
            double x = 0;
            foreach (var (label, w, col) in rows[r])
            {
                // The column comes from the slot, not the position, so gaps (LShift skips col 1,
                // Space is col 6) follow the protocol matrix.
                list.Add(new(new(r, col), label, x, r, w, 1.0));
                x += w;
            }
        }
        return list.ToArray();
    }

    // ---------------------------------------------------------------- 机型
    public static Board? ByPid(int vid, int pid) =>
        Boards.FirstOrDefault(b => b.Vid == vid && b.Pid == pid);

    public static Board? ById(string id) => Boards.FirstOrDefault(b => b.Id == id);

    /// <summary>键程: 档位 switchType → μm(整数; /1000=mm), 越界时返回默认键程。</summary>
    public static int Travel(int switchType) =>
        switchType >= 0 && switchType < Switches.Length ? Switches[switchType].Travel : DefaultTravel;

    /// <summary>型号显示名; 越界返回 null。</summary>
    public static string? SwitchName(int t) =>
        t >= 0 && t < Switches.Length ? Switches[t].Name : null;

    /// <summary>
    /// The four bytes per kind are GetNum, SetNum, Get and Set, in that order.
    /// </summary>
    public static readonly Dictionary<HEAdvKind, AdvCmds> AdvCmd = new()
    {
        [HEAdvKind.Socd] = new(0x1E, 0x1F, 0x20, 0x21),
        [HEAdvKind.Mt]   = new(0x22, 0x23, 0x24, 0x25),
        [HEAdvKind.Tgl]  = new(0x26, 0x27, 0x28, 0x29),
        [HEAdvKind.Dks]  = new(0x2A, 0x2B, 0x2C, 0x2D),
        [HEAdvKind.Rs]   = new(0x2E, 0x2F, 0x30, 0x31),
    };

    public static readonly HashSet<byte> ReadCmds  = [0x01,0xF6, 0x39, 0x1A, 0x1E, 0x20, 0x22, 0x24, 0x26, 0x28, 0x2A, 0x2C, 0x2E, 0x30];
    public static readonly HashSet<byte> WriteCmds = [0x19, 0x41, 0x1F, 0x21, 0x23, 0x25, 0x27, 0x29, 0x2B, 0x2D, 0x2F, 0x31];
    // 危险命令黑名单
    public static readonly HashSet<byte> Forbidden = [
        0x03, 0x05, 0x06, 0x07, 0x09, 0x0A, 0x0B, 0x0F, 0x10, 0x13, 0x14, 0x33, 0x3A,
        0x3B, 0x40, 0x43, 0x4A, 0x51, 0x53, 0x55, 0x57, 0x58, 0x59, 0x5B, 0x5D, 0x5F, 0x65,
        0x67, 0x69, 0x6A, 0x6B, 0x6D, 0x6F, 0xA0, 0xE1, 0xE2, 0xE3];

    // ------------------------------------------------- 机型
    public static readonly Board Ex60       = new("ex60",             "Rizz Gear EX60",   Vid, 0xAB1F, Layout(13));
    public static readonly Board Locus61Pro = new("meetkb-locus61pro","MEETKB Locus 61 Pro", Vid, 0xAB1A, Layout(12));
    public static readonly Board[] Boards   = [Ex60, Locus61Pro];

    /// <summary>磁轴型号与键程(μm)。</summary>
    public static readonly (string Name, int Travel)[] Switches = [
        ("磁黄", 4000),                            // 0
        ("磁玉", 3400),                            // 1
        ("万磁王", 3400),                          // 2
        ("欧米茄", 3500),                          // 3
        ("磁神轴", 3500),                          // 4
        ("八宝轴", 3500),                          // 5
        ("泰山轴", 3400),                          // 6
        ("神秘X轴", 3500),                         // 7
        ("加冰", 3300),                            // 8
        ("极磁", 3200),                            // 9
        ("RAW轴", 3400),                           // 10
        ("悟空轴", 3400),                          // 11
        ("嘤嘤轴", 3300),                          // 12
        ("朦胧轴", 4000),                          // 13
        ("乾坤轴", 3600),                          // 14
        ("冰玉", 3500),                            // 15
        ("羽磁轴", 3500),                          // 16
        ("花火轴", 3100),                          // 17
        ("磁玉引", 3100),                          // 18
        ("琉璃EVO轴", 3200),                       // 19
        ("零35", 3400),                            // 20
        ("极光轴", 3500),                          // 21
        ("天际轴", 3100),                          // 22
        ("粉红香草轴", 3500),                      // 23
        ("玄冰轴", 3500),                          // 24
        ("太白轴", 4000),                          // 25
        ("幽兰轴", 3500),                          // 26
        ("玉刃轴", 3500),                          // 27
        ("星瞳轴", 3500),                          // 28
        ("黑莲花磁轴", 4000),                      // 29
    ];

    // -------------------------------------------------------------- 能力
    public static readonly HECapabilities Caps = new()
    {
        ProtocolID = "z60", Scale = Scale, Decimals = Accuracy,
        Fields = [HEField.Apc, HEField.RtPress, HEField.RtRelease, HEField.TopDz, HEField.BottomDz],
        HasRT = true,
        Ranges = new()
        {
            ["apc"] = new(100, 4000, 1), ["rtPress"] = new(1, 4000, 1), ["rtRelease"] = new(1, 4000, 1),
            ["topDz"] = new(0, 4000, 1), ["bottomDz"] = new(0, 4000, 1),
        },
        Storage = HEStorage.RamThenCommit,
        Advanced = [
            Cap(HEAdvKind.Socd, keys: 2, codes: 0, modes: [0,1,2,3]),
            Cap(HEAdvKind.Rs,   keys: 2, codes: 0),
            Cap(HEAdvKind.Mt,   keys: 1, codes: 2, time: [0, 500]),
            Cap(HEAdvKind.Tgl,  keys: 1, codes: 1, time: [0, 500]),
            Cap(HEAdvKind.Dks,  keys: 1, codes: 4),
        ],
        ProfileScoped = true,
    };

    public static readonly ushort[] DksTail = [1000, 3000];

    /// <summary>
    /// Every kind shares the same MaxEntries limit of 20.
    /// </summary>
    private static HEAdvCap Cap(HEAdvKind k, int keys, int codes, int[]? modes = null, int[]? time = null) =>
        new()
        {
            Kind = k, MaxEntries = MaxEntries, LimitSource = "hub-ui",
            KeysPerEntry = keys, CodesPerEntry = codes,
            Modes = modes ?? [], TimeRange = time,
            Writable = true, Storage = HEStorage.FlashEveryWrite,  // 写立即落盘, 不需要保存命令
        };

    // 允许代码: 00 / 04-A4 / A8-BE / E0-E7
    public static bool CodeWritable(ushort c) =>
        c == 0x00 || (c >= 0x04 && c <= 0xA4) || (c >= 0xA8 && c <= 0xBE) || (c >= 0xE0 && c <= 0xE7);

    // --------------------------------------------------------- 包构造 大端序
    private static byte U8(int v) => (byte)Math.Clamp(v, 0, 255);
    /// <summary>
    /// Keeps only the low 16 bits, high byte first. 3400 gives 0x0D, 0x48, and 70000 wraps to 4464.
    /// </summary>
    public static byte[] U16(int v) => [(byte)((v >> 8) & 0xFF), (byte)(v & 0xFF)];
    public static byte[] Pad(IEnumerable<byte> p)
    {
        var list = p.ToList();
        while (list.Count < PktLen) list.Add(0x00);
        return list.ToArray();
    }
    public static byte[] PkSimple(byte c) => Pad([c]);

    public static byte[] PkGetKey(HEKey k) => Pad([CmdGetKey, (byte)k.Row, (byte)k.Col]);

    public static byte[] PkSetKey(HEKey k, HEKeyParams p)
    {
        byte gaps = (byte)(p.Opaque is { Length: > 0 } o ? o[0] : 0);  // 不透明字节回传原值, 默认0
        // Layout: 0 cmd, 1 row, 2 col, 3 RT flag, then big-endian TopDz at 4, Apc at 6, RtPress at
        // 8, RtRelease at 10, BottomDz at 12, opaque byte at 14. That is 15 bytes, padded to 32.
        return Pad([CmdSetKey, (byte)k.Row, (byte)k.Col, (byte)(p.Rt ? 1 : 0),
            ..U16(p.TopDz), ..U16(p.Apc), ..U16(p.RtPress), ..U16(p.RtRelease), ..U16(p.BottomDz), gaps]);
    }

    public static byte[] PkSave() => Pad([CmdSave, 0x00]);

    public static byte[] PkGetNum(HEAdvKind k) => Pad([AdvCmd[k].GetNum]);
    /// <summary>
    /// U8 clamps, so a count above 255 becomes 255, which Check then rejects as above MaxEntries.
    /// </summary>
    public static byte[] PkSetNum(HEAdvKind k, int n) => Pad([AdvCmd[k].SetNum, U8(n)]);
    public static byte[] PkGetData(HEAdvKind k, int i) => Pad([AdvCmd[k].Get, U8(i)]);

    /// <summary>写第 i 条; 整体顺序见 WriteSequence: setNum(0) → 逐条 setData(0..N-1) → setNum(N)。</summary>
    public static byte[] PkSetData(int i, HEAdvEntry e)
    {
        static byte[] Rc(HEKey k) => [(byte)k.Row, (byte)k.Col];
        byte b = AdvCmd[e.Kind].Set, idx = U8(i);
        var p = new List<byte> { b, idx };
        // Keys, Codes and Masks must hold at least as many items as the branch reads, or indexing
        // throws.
        switch (e.Kind)
        {
            case HEAdvKind.Socd: return Pad([..p, ..Rc(e.Keys[0]), ..Rc(e.Keys[1]), U8(e.Mode)]);
            case HEAdvKind.Rs:   return Pad([..p, ..Rc(e.Keys[0]), ..Rc(e.Keys[1]), RsQuirk]);
            // MT puts the time before the two codes, TGL puts the code before the time. Check and
            // ParseEntry use the same offsets.
            case HEAdvKind.Mt:   return Pad([..p, ..Rc(e.Keys[0]), ..U16(e.TimeMs), ..U16(e.Codes[0]), ..U16(e.Codes[1])]);
            case HEAdvKind.Tgl:  return Pad([..p, ..Rc(e.Keys[0]), ..U16(e.Codes[0]), ..U16(e.TimeMs)]);
            default:
                p.AddRange(Rc(e.Keys[0]));
                for (int j = 0; j < 4; j++) { p.AddRange(U16(e.Codes[j])); p.AddRange(U16(e.Masks[j])); }
                // A tail of any length other than two falls back to DksTail (1000, 3000).
                var t = e.Tail.Length == 2 ? e.Tail : DksTail;
                return Pad([..p, ..U16(t[0]), ..U16(t[1])]);
        }
    }

    public static List<byte[]> WriteSequence(HEAdvKind k, IReadOnlyList<HEAdvEntry> entries)
    {
        // The count is zeroed before any entry is written and set to N only after the last one. An
        // empty list yields setNum(0) twice.
        var seq = new List<byte[]> { PkSetNum(k, 0) };
        for (int i = 0; i < entries.Count; i++) seq.Add(PkSetData(i, entries[i]));
        seq.Add(PkSetNum(k, entries.Count));
        return seq;
    }

    // -------------------------------------------------------------- 校验
    /// <summary>黑白名单 + 逐命令格式校验; 返回 null=合法, 返回 string=拦截。</summary>
    public static string? Check(byte[] p, ISet<HEKey> keys)
    {
        // Length is checked before anything reads p[0]; a null packet reports length 0. Pad never
        // truncates, so an over-long packet from a builder is caught here.
        if (p is null || p.Length != PktLen) return $"包长 {p?.Length ?? 0} ≠ {PktLen}";
        byte c = p[0];
        // The blacklist is tested before the allow-lists, so a byte listed in both is always
        // rejected.
        if (Forbidden.Contains(c)) return $"命令 0x{c:X2} 在黑名单";
        // A new advanced kind needs its GetNum and Get bytes in ReadCmds and its SetNum and Set
        // bytes in WriteCmds, or every packet for it stops here.
        if (!ReadCmds.Contains(c) && !WriteCmds.Contains(c)) return $"命令 0x{c:X2} 不在白名单";
        bool ZeroFrom(int i) { for (int j = i; j < p.Length; j++) if (p[j] != 0) return false; return true; }
        bool KeyAt(int i) => keys.Contains(new(p[i], p[i + 1]));  // 布局内
        bool NotReserved(int i) { int v = (p[i] << 8) | p[i + 1]; return v < 0x7C00 || v > 0x7CFF; }  // 排除 0x7C00-0x7CFF
        bool Within1023(int i) => ((p[i] << 8) | p[i + 1]) <= 1023;     // 0..1023
        switch (c)
        {
            case 0x01: case 0x39: case 0xF6: return ZeroFrom(1) ? null : "参数必须全 0";
            case 0x1A: return KeyAt(1) && ZeroFrom(3) ? null : "1A 键不存在 / 尾部非 0";
            case 0x19:
                if (!KeyAt(1)) return "19 键不存在";
                // Bytes 3..14 (RT flag, five 16-bit values, opaque byte) are not range-checked
                // here; only the tail from byte 15 must be zero.
                return ZeroFrom(15) ? null : "19 尾部非 0";
            case 0x41: return p[1] == 0 && ZeroFrom(2) ? null : "41 只许 41 00(HE 数据)";
        }
        // Each command byte appears in only one AdvCmds entry, so kv[0] is the only match.
        var kv = AdvCmd.Where(e => e.Value.GetNum == c || e.Value.SetNum == c || e.Value.Get == c || e.Value.Set == c).ToList();
        if (kv.Count == 0) return "未处理";
        var (k, d) = kv[0];
        if (c == d.GetNum) return ZeroFrom(1) ? null : "读个数参数必须全 0";
        // A count may equal MaxEntries (20), while an index must be below it (0..19).
        if (c == d.SetNum) return p[1] <= MaxEntries && ZeroFrom(2) ? null : "个数越界";
        if (c == d.Get) return p[1] < MaxEntries && ZeroFrom(2) ? null : "序号越界";
        // Only Set packets reach this point, and they also carry the index in byte 1.
        if (p[1] >= MaxEntries) return "序号越界";
        return k switch
        {
            HEAdvKind.Socd => KeyAt(2) && KeyAt(4) && p[6] <= 3 && ZeroFrom(7) ? null : "SOCD 包不合法",
            HEAdvKind.Rs   => KeyAt(2) && KeyAt(4) && p[6] == RsQuirk && ZeroFrom(7) ? null : "RS 包不合法",
            HEAdvKind.Mt   => KeyAt(2) && NotReserved(6) && NotReserved(8) && ZeroFrom(10) ? null : "MT 包不合法",
            HEAdvKind.Tgl  => KeyAt(2) && NotReserved(4) && ZeroFrom(8) ? null : "TGL 包不合法",
            _ /* DKS */    => KeyAt(2) && new[]{4, 8, 12, 16}.All(NotReserved) && new[]{6, 10, 14, 18}.All(Within1023) && ZeroFrom(24) ? null : "DKS 包不合法",
        };
    }

    // ---------------------------------------------------------------- 解析
    public static int Be16(byte[] r, int i) => (r[i] << 8) | r[i + 1];

    public static HEKeyParams? ParseKey(byte[] r, HEKey k)
    {
        if (r is null || r.Length < PktLen || r[0] != CmdGetKey || r[1] != k.Row || r[2] != k.Col)
            return null;                                          // 头校验: 拒其它键
        // Reads the same offsets PkSetKey writes and keeps byte 14, so a read-modify-write sends
        // it back unchanged.
        return new(r[3] != 0, Be16(r, 6), Be16(r, 8), Be16(r, 10), Be16(r, 4), Be16(r, 12), [r[14]]);
    }

    /// <summary>
    /// Counts 0..20 are accepted; anything above MaxEntries gives null.
    /// </summary>
    public static int? ParseNum(byte[] r, HEAdvKind k) =>
        r is null || r.Length < PktLen || r[0] != AdvCmd[k].GetNum || r[1] > MaxEntries ? null : r[1];

    public static HEAdvEntry? ParseEntry(byte[] r, HEAdvKind k, int index, ISet<HEKey> keys)
    {
        if (r is null || r.Length < PktLen || r[0] != AdvCmd[k].Get || r[1] != index) return null;
        HEKey? Pos(int j)
        {
            var kk = new HEKey(r[j], r[j + 1]);
            return keys.Contains(kk) ? kk : null;
        }
        ushort U(int a) => (ushort)Be16(r, a);
        switch (k)
        {
            case HEAdvKind.Socd:
                // Any key outside the layout makes the whole entry null.
                if (Pos(2) is not { } a2 || Pos(4) is not { } b2) return null;
                return new()
                {
                    Kind = k, Keys = [a2, b2], Mode = r[6],
                };
            case HEAdvKind.Rs:
                if (Pos(2) is not { } x || Pos(4) is not { } y) return null;
                return new() { Kind = k, Keys = [x, y] };
            case HEAdvKind.Mt:
                if (Pos(2) is not { } m) return null;
                return new()
                {
                    Kind = k, Keys = [m],
                    Codes = [U(6), U(8)], TimeMs = Be16(r, 4),
                };
            case HEAdvKind.Tgl:
                if (Pos(2) is not { } t) return null;
                return new()
                {
                    Kind = k, Keys = [t], Codes = [U(4)], TimeMs = Be16(r, 6),
                };
            default:
                if (Pos(2) is not { } d) return null;
                var C = Enumerable.Range(0, 4).Select(j => U(4 + 4 * j)).ToArray();
                var M = Enumerable.Range(0, 4).Select(j => U(6 + 4 * j)).ToArray();
                var tail = U(20);
                var tail2 = U(22);
                // The clone keeps callers from modifying the shared DksTail array.
                return new()
                {
                    Kind = k, Keys = [d], Codes = C, Masks = M,
                    Tail = (tail == 0 && tail2 == 0) ? (ushort[])DksTail.Clone() : new[] { tail, tail2 },
                };
        }
    }

    public static string Version(byte[] b)
    {
        // Falls back to the hex of the first 8 bytes when the length byte is outside 1..30, when
        // the packet is too short for it, or when a text byte is outside printable ASCII
        // 0x20..0x7E. A length of 5 needs at least 7 bytes.
        int n = b.Length > 1 ? b[1] : 0;        // [1]=长度, [2..]=ASCII 文本
        return n is < 1 or > 30 || b.Length < 2 + n || b.Skip(2).Take(n).Any(x => x < 0x20 || x > 0x7E)
            ? "raw:" + string.Concat(b.Take(8).Select(x => x.ToString("X2")))
            : Encoding.ASCII.GetString(b, 2, n);
    }

    public sealed record Board(string Id, string Title, int Vid, int Pid, HEKeyInfo[] Keys);

    public readonly record struct AdvCmds(byte GetNum, byte SetNum, byte Get, byte Set);
}
