/*
 * Builds, checks and parses the 64-byte frames that read and write a four-layer key table of 6
 * rows by 21 columns, and converts each key's u16 value to and from an MKKey. Callers get frames
 * only from ReadRow, ReadKey, ReadDefaultRow and WriteKey. Each of these range-checks its
 * arguments and hands the header bytes to Make, which zero-pads them and returns the frame only if
 * Allowed accepts it. Allowed first rejects anything Forbidden names, then checks each accepted
 * command's fields and its all-zero tail. Replies are paired with their request by Matches and
 * unpacked by RowValues, and SelfTest runs fixed cases through the whole chain.
 */
using System.Numerics;

namespace DeviceBattery;

/// <summary>XSYD 键控:64 字节帧,四层(主层 + Fn1..Fn3),每层 6 行 × 21 列。
/// slot(行优先,0..125)= row * 21 + col;每个键是一个 u16 值,写键必须是认识的值。
/// 发包只走白名单拼出来的帧,黑名单上的命令(恢复出厂、保存、写设置、写宏等)一律不发。</summary>
internal static class XsydKM
{
    /// <summary>
    /// Linear search on the exact id that returns null when no model matches; the first match is
    /// the only one, since SelfTest checks that ids are unique.
    /// </summary>
    public static Model? ModelOf(string id) => Models.FirstOrDefault(m => m.Id == id);

    /// <summary>
    /// Cells is 6 × 21 = 126, so valid slots are 0..125. Size is the exact length every outgoing
    /// frame is padded to and that Allowed requires.
    /// </summary>
    public const int Rows = 6, Cols = 21, Cells = Rows * Cols, LayerCount = 4, Size = 64;

    /// <summary>已知型号。</summary>
    public static readonly Model[] Models =
    [
        new("su66", "江湾 SU66 MAX", "su66_map.json", 0x1CA6, 0x3009, "SU66", true, 80),
        new("smart875he", "前行者 SMART875 HE", "smart875he_map.json", 0x1CA6, 0x1C04, "SMART875", true, 80),
        new("mg75max", "IROK MG75 MAX", "mg75max_map.json", 0x1CA6, 0x0529, "MG75", true, 80),
        new("meta60", "星闪悦动 META60", "meta60_map.json", 0x1CA6, 0x4405, "META60", true, 80),
        new("chase80rtpro", "imk Chase80 RT Pro", "chase80rtpro_map.json", 0x1CA6, 0x1E04, null, true, 80),
        new("galaxy600", "GALAXY 600", "galaxy600_map.json", 0x38A6, 0x2904, "GALAXY", true, 80),
        new("ae64pro", "江湾 AE64 Pro", "ae64pro_map.json", 0x1CA6, 0x300A, "AE64", true, 70),
        new("ae64max", "江湾 AE64 MAX", "ae64max_map.json", 0x1CA6, 0x300D, "AE64", true, 70),
        new("ae61pro", "江湾 AE61 Pro", "ae61pro_map.json", 0x1CA6, 0x300B, "AE61", true, 70),
        new("nexus61aura", "YODALL Nexus 61 Aura", "nexus61aura_map.json", 0x1CA6, 0x6A05, null, true, 70),
        new("mk60", "墨刃 MK60", "mk60_map.json", 0x1CA6, 0x1504, "MK60", true, 70),
        new("battleye-r2", "怒喵 Battleye R2", "battleye_r2_map.json", 0x1CA6, 0x1305, null, true, 70),
        new("dk68", "前行者 DK68 Star", "dk68_map.json", 0x1CA6, 0x1C2B, null, false, 60),
        new("dk63", "前行者 DK63", "dk63_map.json", 0x1CA6, 0x5E01, null, false, 60),
        new("dk63v2", "前行者 DK63 V2", "dk63v2_map.json", 0x1CA6, 0x1C4D, null, false, 60),
        new("dk63v2d", "前行者 DK63 V2", "dk63v2_map.json", 0x1CA6, 0x1C49, null, false, 60),
        new("babao60", "无缺 八宝60 HE", "mk60_map.json", 0x1CA6, 0x1B10, "BABAO60", true, 55),
        new("babao60t", "无缺 八宝60 HE", "mk60_map.json", 0x1CA6, 0x1B0A, "BABAO60", true, 55),
        new("babao80", "无缺 八宝80 HE", "babao80_map.json", 0x36B5, 0x75D4, null, true, 55),
        new("babao80t", "无缺 八宝80 HE", "babao80_map.json", 0x36B5, 0x75D2, null, true, 55),
        new("welnora-ag63", "狼蛛 AG63", "welnora_ag63_map.json", 0x38A6, 0x272D, "AG63", true, 55),
        new("welnora-ag63pro", "狼蛛 AG63 PRO", "welnora_ag63_map.json", 0x38A6, 0x272C, "AG63", true, 55),
        new("welnora-box63", "狼蛛 BOX 63", "welnora_ag63_map.json", 0x38A6, 0x2730, "BOX", true, 50),
        new("welnora-box63-2731", "狼蛛 BOX 63", "welnora_ag63_map.json", 0x38A6, 0x2731, "BOX", true, 50),
        new("welnora-box63max", "狼蛛 BOX 63 MAX", "welnora_ag63_map.json", 0x38A6, 0x2767, "BOX", true, 50),
    ];

    /// <summary>不能进型号表的 VID。</summary>
    public static readonly HashSet<int> NeverVids = [0x1CA9];

    /// <summary>四层 label,主层先编,Fn1..Fn3 = 01..03。</summary>
    public static readonly string[] LayerNames = ["主层", "Fn1 层", "Fn2 层", "Fn3 层"];

    /// <summary>能写的媒体码。</summary>
    public static readonly HashSet<int> MediaSet = [226, 234, 233, 205, 182, 181, 183, 112, 111, 387, 394, 402, 404, 547];

    // ─── 编码 ──────────────────────────────────────────────

    /// <summary>普通键 4..115。</summary>
    public static bool IsKey(int u) => u is >= 4 and <= 115;

    /// <summary>修饰键 224..231。</summary>
    public static bool IsMod(int u) => u is >= 224 and <= 231;

    /// <summary>可写值:0 禁用、普通键、修饰键、0x1mkk 组合(m = 左侧修饰位,不能为 0)、0x2xxx 媒体。</summary>
    public static bool Writable(int v)
    {
        // Disabled (0), plain keys and single modifiers are stored as their raw code with a zero
        // high byte.
        if (v == 0 || IsKey(v) || IsMod(v))
        {
            return true;
        }
        // Combination layout 0x1mkk: 0x1106 gives mods (0x1106 >> 8) & 0x0F = 1 and key 6. Zero
        // mods or a key outside 4..115 is rejected, so 0x1004 and 0x10E0 fail.
        if ((v & 0xF000) == 0x1000)
        {
            var mods = (v >> 8) & 0x0F;
            var key = v & 0xFF;
            return mods != 0 && IsKey(key);
        }
        // Any nonzero low 12 bits are accepted here, which is wider than MediaSet, the set Encode
        // produces. A 0x2xxx value can therefore pass Writable without round-tripping through
        // Encode.
        return (v & 0xF000) == 0x2000 && (v & 0x0FFF) != 0;
    }

    /// <summary>Fn 层另可写 1(穿透)。</summary>
    public static bool Writable(int v, int layer) => Writable(v) || (layer > 0 && v == 1);

    /// <summary>键值 → 键。Fn 0xF100..0xF103、宏 0xF500..0xF50F,其余认不出的原样带着。</summary>
    public static MKKey Decode(int v)
    {
        // 0 becomes Disabled and 1 (pass-through) becomes Empty; neither is a key or modifier
        // code.
        if (v == 0)
        {
            return MKKey.Disabled;
        }
        if (v == 1)
        {
            return MKKey.Empty;
        }
        if (IsKey(v))
        {
            return new MKKey(0x10, 0, (byte)v);
        }
        if (IsMod(v))
        {
            // A modifier 224..231 becomes a one-bit mask in Code1: 225 → 1 << 1 = 2. Encode
            // reverses this with the trailing-zero count.
            return new MKKey(0x10, (byte)(1 << (v - 224)), 0);
        }
        // Writable is checked so that a 0x1xxx with zero mods or a bad key falls through to the
        // raw case below rather than becoming a combination.
        if ((v & 0xF000) == 0x1000 && Writable(v))
        {
            return new MKKey(0x10, (byte)((v >> 8) & 0x0F), (byte)(v & 0xFF));
        }
        if ((v & 0xF000) == 0x2000 && Writable(v))
        {
            // The media code is the low 12 bits, so 0x20E2 → 226.
            return MKKey.Media(v & 0x0FFF);
        }
        if (v is >= 0xF100 and <= 0xF103)
        {
            // Fn values keep their low byte (00..03) in Code1 under type 0xF0. Macros keep 00..0F
            // under type 0x70.
            return new MKKey(0xF0, (byte)(v & 0xFF), 0);
        }
        if (v is >= 0xF500 and <= 0xF50F)
        {
            return new MKKey(0x70, (byte)(v & 0xFF), 0);
        }
        // Unrecognised values keep the low byte in Code1 and the high byte in Code2 under type
        // 0xFB, so Code1 | Code2 << 8 rebuilds them. Encode returns null for this type, so they
        // are never written back.
        return new MKKey(0xFB, (byte)(v & 0xFF), (byte)(v >> 8));
    }

    /// <summary>键 → 键值;只认键盘键(单修饰、单键、左侧修饰 + 键)和表内媒体,别的返回 null。</summary>
    public static int? Encode(MKKey k)
    {
        // Only keyboard type 0x10 and media type 0x30 encode; Fn, macro and raw types fall to
        // null.
        switch (k.Type)
        {
            case 0x10:
            {
                int mods = k.Code1;
                int key = k.Code2;
                if (mods == 0 && key == 0)
                {
                    return 0;
                }
                if (key == 0)
                {
                    // The mask must have exactly one bit set: 0x40 has trailing-zero count 6,
                    // giving 230, while a two-bit mask gives null.
                    return BitOperations.PopCount((uint)mods) == 1 ? 224 + BitOperations.TrailingZeroCount(mods) : null;
                }
                if (!IsKey(key))
                {
                    // A modifier code held in Code2 with an empty mask is also accepted and
                    // returned as is.
                    return mods == 0 && IsMod(key) ? key : null;
                }
                if (mods == 0)
                {
                    return key;
                }
                // The combination has only one nibble for modifiers, so any high-nibble bit gives
                // null. Ctrl+C has mods 1 and key 6, giving 0x1000 | 0x100 | 6 = 0x1106.
                return (mods & 0xF0) != 0 ? null : 0x1000 | (mods << 8) | key;
            }
            case 0x30:
            {
                // The media code spans both bytes: Code1 0x8A and Code2 0x01 give 394, which
                // becomes 0x218A only because 394 is in MediaSet.
                var code = k.Code1 | (k.Code2 << 8);
                return MediaSet.Contains(code) ? 0x2000 | code : null;
            }
            default:
                return null;
        }
    }

    /// <summary>slot → (行,列)。超出 0..125 返回 null。</summary>
    public static (int Row, int Col)? Rc(int slot) =>
        slot is >= 0 and < Cells ? (slot / Cols, slot % Cols) : null;

    // ─── 发包(受校验的唯一口) ──────────────────────────
    // 拼与校验焊死:外面拼不出白名单以外的字节。
    //   01 {01/02/03}
    //   02 03 {00/01} / 02 03 03 <0..3> / 02 04 {00/01} / 02 0E 00
    //   03 01 <层> <行>                               读行
    //   03 03 <层> <行> <列>                          读单键
    //   03 05 <0..5>
    //   03 06 <系统 << 4 | 层> <行>                    读出厂表
    //   07 01 / 07 03
    //   03 04 <层> <行> <列> <低> <高>                写键 列 0..20,行 0..5,层 0..3;值要认识

    private const byte P = 0x03;

    /// <summary>黑名单:恢复出厂 / 保存 / 写设置 / 写行 / 写宏 / 其它系命令,出现哪条整包拒发。</summary>
    public static string? Forbidden(byte[] p)
    {
        // A minimum length of 4 keeps the p[2] reads below in range. A shorter packet gets a
        // reason string and so counts as forbidden.
        if (p is not { Length: >= 4 })
        {
            return "包太短";
        }
        byte c = p[0], s = p[1];
        // A non-null result is always a rejection reason. A null result only means the packet is
        // not on this list, and Allowed still decides its structure.
        return c switch
        {
            0x02 => s switch
            {
                0x01 => "02 01 恢复出厂",
                0x02 => "02 02 参数保存",
                0x03 when p[2] == 2 => "02 03 02 切配置(第一期不发)",
                0x04 when p[2] == 2 => "02 04 02 切系统(第一期不发)",
                5 or 6 or 9 or 13 or 15 or 16 or 18 => $"02 {s:X2} 写设置",
                _ => null,
            },
            0x03 => s == 2 ? "03 02 整行写" : null,
            0x04 or 0x05 or 0x06 or 0x08 or 0x0A or 0x0C or 0x0D or 0x0E or 0x0F or 0x10 or 0x11 => $"{c:X2} 系命令不碰",
            0x07 => s is 2 or 4 ? "07 02 / 07 04 写宏" : null,
            _ => null,
        };
    }

    /// <summary>白名单:64 字节、不在黑名单、结构合法,尾巴全 0。</summary>
    public static bool Allowed(byte[] p)
    {
        // Tail requires every byte from the given index to the end to be zero, so nothing rides
        // after the checked fields.
        bool Tail(int from) => p.Skip(from).All(e => e == 0);

        // The length test comes first and short-circuits, so from here Forbidden only sees 64-byte
        // arrays.
        if (p is not { Length: Size } || Forbidden(p) is not null)
        {
            return false;
        }

        // Each accepted shape bounds its fields and fixes where the zero tail starts; any other
        // command or subcommand yields false. For 03 06, the high nibble of byte 2 is the system
        // (0..1) and the low nibble is the layer. For 03 04, the value gets the layer-aware
        // Writable, so 1 passes only on layers 1..3.
        return p[0] switch
        {
            0x01 => p[1] is 1 or 2 or 3 && Tail(2),
            0x02 => p[1] switch
            {
                3 => (p[2] <= 1 && Tail(3)) || (p[2] == 3 && p[3] <= 3 && Tail(4)),
                4 => p[2] <= 1 && Tail(3),
                0x0E => p[2] == 0 && Tail(3),
                _ => false,
            },
            0x03 => p[1] switch
            {
                1 => p[2] < LayerCount && p[3] < Rows && Tail(4),
                3 => p[2] < LayerCount && p[3] < Rows && p[4] < Cols && Tail(5),
                5 => p[2] < 6 && Tail(3),
                6 => (p[2] & 0x0F) < LayerCount && (p[2] >> 4) <= 1 && p[3] < Rows && Tail(4),
                4 => p[2] < LayerCount && p[3] < Rows && p[4] < Cols && Writable(p[5] | (p[6] << 8), p[2]) && Tail(7),
                _ => false,
            },
            0x07 => p[1] switch
            {
                1 => Tail(3),
                3 => Tail(4),
                _ => false,
            },
            _ => false,
        };
    }

    /// <summary>头 + 补满 0 到 64 字节;不在白名单里就返回 null,拼出来的包不会发。</summary>
    public static byte[]? Make(params byte[] head)
    {
        // A head longer than a frame cannot fit, so it returns null instead of letting CopyTo
        // throw.
        if (head.Length > Size)
        {
            return null;
        }

        // The new array is zeroed, so every byte after the head forms the zero tail that Allowed
        // demands.
        var p = new byte[Size];
        head.CopyTo(p, 0);
        // The padded frame goes through the same Allowed check as any other packet, so the
        // builders below cannot produce a frame outside the whitelist.
        return Allowed(p) ? p : null;
    }

    /// <summary>
    /// The byte-range check before the cast stops wrap-around: layer 256 would become 0 and pass.
    /// The real limits (layer &lt; 4, row &lt; 6) are enforced by Allowed through Make, so
    /// ReadRow(4, 0) is null.
    /// </summary>
    public static byte[]? ReadRow(int layer, int row) =>
        layer is >= 0 and <= byte.MaxValue && row is >= 0 and <= byte.MaxValue
            ? Make(P, 0x01, (byte)layer, (byte)row)
            : null;

    /// <summary>读单键原值:03 03 层 行 列。</summary>
    public static byte[]? ReadKey(int layer, int row, int col) =>
        layer is >= 0 and <= byte.MaxValue && row is >= 0 and <= byte.MaxValue
                && col is >= 0 and <= byte.MaxValue
            ? Make(P, 0x03, (byte)layer, (byte)row, (byte)col)
            : null;

    /// <summary>03 06 系统 层 行 — 读出厂表。</summary>
    public static byte[]? ReadDefaultRow(int system, int layer, int row) =>
        system >= 0 && system <= 1 && layer >= 0 && layer <= 3 && row >= 0 && row <= byte.MaxValue
            ? Make(0x03, 0x06, (byte)((system << 4) | layer), (byte)row)
            : null;

    /// <summary>写单键 03 04 <层> <行> <列> <低> <高>,值 < 0x10000(两字节,层 0..3,row ≤ 5, col ≤ 20)。</summary>
    public static byte[]? WriteKey(int layer, int row, int col, int v) =>
        v is >= 0 and <= 0xFFFF
                && layer is >= 0 and <= byte.MaxValue
                && row is >= 0 and <= byte.MaxValue
                && col is >= 0 and <= byte.MaxValue
            ? Make(P, 0x04, (byte)layer, (byte)row, (byte)col, (byte)(v & 0xFF), (byte)(v >> 8))
            : null;

    // ─── 回读 ──────────────────────────────────────────────

    /// <summary>回包开头回显请求的字节数,按命令定。</summary>
    public static int EchoLen(byte[] p) => p[0] switch
    {
        0x02 => p[1] == 3 && p[2] == 3 ? 4 : 3,
        P => p[1] switch
        {
            1 or 6 => 4,
            3 or 4 => 5,
            5 => 3,
            _ => 2,
        },
        0x07 => p[1] switch
        {
            1 => 3,
            3 => 4,
            _ => 2,
        },
        _ => 2,
    };

    /// <summary>回包长 46..65,开头的回显和请求一致。</summary>
    public static bool Matches(byte[]? r, byte[] req)
    {
        // The echo length follows the request: a row read 03 01 layer row compares 4 bytes, so a
        // reply for row 2 fails against a request for row 1.
        var n = EchoLen(req);
        // The 46-byte minimum matches RowValues, whose last of 21 values comes from bytes 44 and
        // 45.
        return r is { Length: >= 46 and <= 65 } && Enumerable.Range(0, n).All(i => r[i] == req[i]);
    }

    /// <summary>读行回包:从第 4 字节起 21 个小端 u16。太短返回 null。</summary>
    public static int[]? RowValues(byte[]? r) =>
        r is { Length: >= 46 } ? Enumerable.Range(0, Cols).Select(i => r[4 + (i * 2)] | (r[5 + (i * 2)] << 8)).ToArray() : null;

    /// <summary>自检,返回不通过的项。</summary>
    public static List<string> SelfTest()
    {
        // Only the first 8 bytes are shown, which is enough to see the header in a failure entry.
        string Hex(byte[]? s) => s is null ? "null" : string.Join(" ", s.Take(8).Select(v => v.ToString("X2")));

        var bad = new List<string>();
        // Compares the whole 64-byte frame against the zero-padded head, so a stray tail byte also
        // counts as a failure.
        void Eq(byte[]? y, byte[] head, string what)
        {
            var exp = new byte[Size];
            head.CopyTo(exp, 0);
            if (y is null || !y.SequenceEqual(exp))
            {
                bad.Add(what + ":" + Hex(y));
            }
        }

        Eq(ReadRow(1, 5), [0x03, 1, 1, 5], "读 Fn1 第 5 行");
        Eq(ReadKey(0, 1, 0), [0x03, 3, 0, 1, 0], "读单键 Esc");
        Eq(ReadDefaultRow(1, 2, 3), [0x03, 6, 0x12, 3], "读 MAC Fn2 出厂表");
        Eq(WriteKey(0, 1, 0, 41), [0x03, 4, 0, 1, 0, 41, 0], "写 Esc = Esc");
        // 4358 = 0x1106 is sent low byte first: 6, then 0x11 = 17.
        Eq(WriteKey(1, 4, 12, 4358), [0x03, 4, 1, 4, 12, 6, 17], "写 Ctrl+C");
        // 8418 = 0x20E2 splits into low byte 226 and high byte 32.
        Eq(WriteKey(0, 2, 3, 8418), [0x03, 4, 0, 2, 3, 226, 32], "写静音");
        // Each case sits one past a bound that Allowed checks: layer 4, row 6 and column 21.
        if (ReadRow(4, 0) is not null || ReadRow(0, 6) is not null || ReadKey(0, 0, Cols) is not null)
        {
            bad.Add("层 / 行 / 列越界没拦");
        }
        if (ReadDefaultRow(2, 0, 0) is not null)
        {
            bad.Add("03 06 系统越界没拦");
        }

        // WriteKey must refuse all of these on layer 0. 1 is included because pass-through passes
        // only on Fn layers, and 0x74 is 116, just past the key range.
        foreach (var v in new[] { 0xF100, 0xF101, 0xF103, 0xF200, 0xF201, 0xF205, 0xF300, 0xF402, 0xF500, 0x4001, 0x5001, 0xC000, 1, 0x1004, 0x10E0, 0x74 })
        {
            if (WriteKey(0, 1, 1, v) is not null)
            {
                bad.Add($"特殊值 {v:X4} 能写");
            }
        }

        // 黑名单上的命令一律不发
        foreach (var b in new byte[][] { [0x02, 1, 0], [2, 1, 4], [2, 2, 0], [2, 2, 15], [2, 3, 2, 1], [2, 4, 2, 0], [2, 4, 2, 1], [2, 5, 2], [0x02, 0x12, 1],
                                      [0x03, 2, 0, 0], [0x04, 1], [5, 2, 0, 0], [5, 5, 0, 0], [6, 1], [7, 2, 0], [7, 4, 0],
                                      [0x08, 1], [0x0A, 1, 1, 255], [0x0F, 1], [0x11, 0] })
        {
            var t = new byte[Size];
            b.CopyTo(t, 0);
            // Each blacklisted head must fail both as a padded frame in Allowed and through Make,
            // and Forbidden must also give it a reason.
            if (Allowed(t) || Make(b) is not null)
            {
                bad.Add("黑名单没拦:" + Hex(t));
            }
            if (Forbidden(t) is null)
            {
                bad.Add("Forbidden 没认出:" + Hex(t));
            }
        }

        var tl = ReadRow(0, 0);
        // One nonzero byte in the tail of an otherwise valid read must make the frame invalid.
        tl![10] = 1;
        if (Allowed(tl))
        {
            bad.Add("尾巴不是 0 没拦");
        }
        var extra = WriteKey(0, 1, 1, 4)!;
        // Byte 7 follows the high value byte of 03 04, so it must be zero.
        extra[7] = 1;
        if (Allowed(extra))
        {
            bad.Add("03 04 多带字节没拦");
        }
        // A 63-byte copy tests the exact-length rule on its own.
        if (Allowed([.. ReadRow(0, 0)!.Take(63)]))
        {
            bad.Add("63 字节包没拦");
        }

        // Each head here must stay buildable, so the blacklist and the structure checks cannot
        // over-reject.
        foreach (var b in new byte[][] { [1, 1], [1, 2], [1, 3], [2, 3, 0], [2, 3, 1], [2, 3, 3, 2], [2, 4, 0], [2, 4, 1],
                                      [2, 14, 0], [3, 5, 2], [7, 1, 3], [7, 3, 1, 2] })
        {
            if (Make(b) is null)
            {
                bad.Add("只读命令被拦:" + Hex(b));
            }
        }

        if (Encode(MKKey.Disabled) != 0 || Decode(0) != MKKey.Disabled)
        {
            bad.Add("禁用");
        }
        if (Encode(MKKey.Key(41, 0)) != 41 || Decode(41) != MKKey.Key(41, 0))
        {
            bad.Add("Esc");
        }
        if (Encode(new MKKey(0x10, 2, 0)) != 225 || Decode(225) != new MKKey(0x10, 2, 0))
        {
            bad.Add("左 Shift");
        }
        if (Encode(new MKKey(0x10, 0x40, 0)) != 230)
        {
            bad.Add("右 Alt 本身");
        }
        if (Encode(MKKey.Key(6, 1)) != 0x1106 || Decode(0x1106) != MKKey.Key(6, 1))
        {
            bad.Add("Ctrl+C");
        }
        if (Encode(MKKey.Key(7, 8)) != 0x1807 || Decode(0x1329) != MKKey.Key(41, 3))
        {
            bad.Add("Win+D / Ctrl+Shift+Esc");
        }
        if (Encode(MKKey.Key(6, 16)) is not null)
        {
            bad.Add("右 Ctrl 组合应不支持");
        }
        if (Encode(MKKey.Media(226)) != 0x20E2 || Decode(0x20E2) != MKKey.Media(226) || Encode(MKKey.Media(394)) != 0x218A)
        {
            bad.Add("多媒体");
        }
        if (Encode(MKKey.Media(0x1234)) is not null)
        {
            bad.Add("表外多媒体应不支持");
        }
        if (Decode(0xF101).Editable || Decode(0xF200).Editable || Decode(0xF500).Editable || Decode(1).Editable || Decode(0x4001).Editable)
        {
            bad.Add("特殊键成了可改");
        }
        if (Decode(0xF101).Type != 0xF0 || Decode(0xF503).Type != 0x70)
        {
            bad.Add("Fn / 宏 类型");
        }
        // A value passes if it is Writable and survives Encode(Decode(v)); a failure is reported
        // only for non-0x2xxx values, since Writable accepts more media codes than Encode emits.
        foreach (var v in new[] { 0, 41, 231, 0x1106, 0x1F73, 0x20E2, 0x2223 })
        {
            if (Writable(v) && Encode(Decode(v)) == v)
            {
                continue;
            }
            if ((v & 0xF000) != 0x2000)
            {
                bad.Add($"{v:X4} 来回不一致");
            }
        }
        if (Writable(0x1004) || Writable(0x10E0) || Writable(0xF100) || Writable(1) || Writable(0x74) || Writable(1, 0))
        {
            bad.Add("Writable 太宽");
        }
        // Value 1 must be writable on layer 1 and on layer 3, because they are Fn layers.
        if (WriteKey(1, 1, 1, 1) is null || !Writable(1, 3))
        {
            bad.Add("Fn 层写穿透被拦");
        }
        {
            // A fake row reply that echoes 03 01 00 01, then holds little-endian values 0x0029 and
            // 0xF101 in bytes 4..7.
            var rb = new byte[Size];
            rb[0] = P;
            rb[1] = 1;
            rb[2] = 0;
            rb[3] = 1;
            rb[4] = 0x29;
            rb[6] = 0x01;
            rb[7] = 0xF1;
            if (!Matches(rb, ReadRow(0, 1)!) || Matches(rb, ReadRow(0, 2)!) || Matches(rb, ReadRow(1, 1)!))
            {
                bad.Add("回包匹配");
            }
            var vals = RowValues(rb);
            if (vals is null || vals[0] != 0x29 || vals[1] != 0xF101)
            {
                bad.Add("u16 小端解析");
            }
        }
        // Slot 21 → (1, 0), slot 119 → (5, 14) since 119 = 5 × 21 + 14, and 126 is out of range.
        if (Rc(Cols) is not (1, 0) || Rc(119) is not (5, 14) || Rc(Cells) is not null)
        {
            bad.Add("slot ↔ 行列");
        }
        if (Models.Any(m => NeverVids.Contains(m.Vid)) || ModelOf("battleye-r2")?.Vid != 0x1CA6)
        {
            bad.Add("Battleye 屏幕主控 VID 进了表");
        }
        // Uniqueness matters because ModelOf returns only the first match.
        if (Models.Select(m => m.Id).Distinct().Count() != Models.Length)
        {
            bad.Add("型号 id 重复");
        }
        return bad;
    }

    /// <summary>
    /// Map names a file shared by several models, so Map repeats across entries while Id must not.
    /// </summary>
    public sealed record Model(string Id, string Title, string Map, int Vid, int Pid, string? Name, bool Direct, int Confidence);
}
