/*
 * Builds, checks and decodes the 20-byte request frames used to read and write onboard profile
 * sectors, and it holds the byte layouts and CRC of those sectors. Packet is the gate for every
 * request: it takes a Plan holding the feature index and the parsed Desc, and returns null for any
 * function, sector, offset or length outside that plan, so no unchecked frame reaches Raw. Decode
 * and Encode map the 4-byte button records found at ButtonsOffset in a sector to MKKey values and
 * back. Crc and WithCrc keep the big-endian trailing checksum consistent, and DirSectors reads the
 * directory sector. SelfTest runs these pieces on fixed inputs and lists what fails.
 */
using System.Buffers.Binary;

namespace DeviceBattery;

/// 罗技板载配置。改键在这里
static class G813Onboard
{
    /// <summary>
    /// Vendor and product IDs passed to the HID lookup in G813OnboardLink.Find.
    /// </summary>
    public const int Vid = 0x046D, Pid = 0xC33F;
    /// <summary>
    /// Packet refuses to start a write to any sector number at or above this, while ReadDesc marks
    /// sectors from 256 + 1 upward as readable.
    /// </summary>
    public const int RomBase = 256;        // 0x100 起是 ROM 扇区
    /// <summary>
    /// Byte offset of the first 4-byte button record in a profile sector, so record i starts at 32
    /// + 4*i.
    /// </summary>
    public const int ButtonsOffset = 32;   // 0x20
    public const int GKeys = 5;            // G1–G5
    public const int SlotCount = 128;      // 0x80
    /// <summary>
    /// Low nibble of byte 3 of every frame; IsReply and ErrorOf compare that whole byte, so a reply
    /// must echo it.
    /// </summary>
    public const byte Sw = 0x0A;           // 发指令用的软件号,固定 0x0A

    /// <summary>
    /// Function numbers go into the high nibble of byte 3: for example, FnRead 5 becomes 0x5A.
    /// </summary>
    public const byte FnDesc = 0x00, FnGetMode = 0x02, FnGetCur = 0x04, FnRead = 0x05,
        FnWStart = 0x06, FnWData = 0x07, FnWEnd = 0x08;

    /// 只允许这几个功能。功能下标只能来自 0x8100 根 feature 的回复
    static readonly HashSet<byte> AllowedFns = [FnDesc, FnGetMode, FnGetCur, FnRead, FnWStart, FnWData, FnWEnd];
    /// 这些功能出现时,客户端不发、报文构造也直接拦住
    static readonly HashSet<byte> ForbiddenFns = [1, 3, 9, 10, 11, 12];

    public static readonly string[] LayerNames = ["G 键"];

    /// <summary>
    /// Sent before any Plan exists: feature index 0, function 0, parameters 0x81 0x00. Open takes
    /// byte 4 of the reply as Plan.FeatIdx.
    /// </summary>
    public static readonly byte[] RootPacket = Raw(0, 0, [0x81, 0x00]);

    /// CRC-CCITT FALSE:初值 0xFFFF,结果不取反。
    public static ushort Crc(IEnumerable<byte> d)
    {
        ushort s = 0xFFFF;
        foreach (byte x in d)
        {
            // Mixes the high byte of the running value with the next input byte, then folds in
            // shifted copies (by 4, then 5 and 12 bits in total) instead of using a lookup table.
            ushort t = (ushort)((s >> 8) ^ x);
            s = (ushort)(s << 8);
            ushort g = (ushort)(t ^ (t >> 4));
            s ^= g;
            g = (ushort)(g << 5);
            s ^= g;
            g = (ushort)(g << 7);
            s ^= g;
        }
        return s;
    }

    /// 校验最后 2 字节(大端);原报文最后两个字节应该等于前面内容的 CRC
    public static bool CrcOK(byte[] s) => s != null && s.Length > 2 && Crc(s.Take(s.Length - 2)) == ((s[^2] << 8) | s[^1]);

    /// 帧校验:除最后 2 字节外,用 CRC-CCITT FALSE 重算,结果写到最后 2 字节
    public static byte[] WithCrc(byte[] s)
    {
        // Works on a copy, so the caller's array keeps its old checksum bytes.
        var b = (byte[])s.Clone();
        ushort v = Crc(s.Take(s.Length - 2));
        b[^2] = (byte)(v >> 8);
        b[^1] = (byte)(v & 0xFF);
        return b;
    }

    /// 帧:11 FF 功能下标 (功能号<<4 | 0x0A) 参数…,补到 20 字节
    public static byte[] Raw(byte idx, byte fn, byte[] p)
    {
        // Fixed 20-byte frame: parameters longer than 16 bytes are cut off, and shorter ones leave
        // trailing zeros. The self-test pads its expected frames with zeros for the same reason.
        var b = new byte[20];
        b[0] = 0x11; b[1] = 0xFF; b[2] = idx; b[3] = (byte)((fn << 4) | Sw);
        Array.Copy(p, 0, b, 4, Math.Min(p.Length, 16));
        return b;
    }

    /// 构造报文;功能下标没拿到、功能不在白名单、扇区号 / 偏移 / 长度越界时返回 null
    public static byte[] Packet(Plan plan, byte fn, byte[] ps = null)
    {
        // A null parameter array is treated as empty, which the no-parameter functions require.
        ps ??= [];
        // An index of 0 or 0xFF means Open has not obtained a usable feature index, so every
        // request is refused.
        if (plan == null || plan.FeatIdx == 0 || plan.FeatIdx == 0xFF || !AllowedFns.Contains(fn) || ForbiddenFns.Contains(fn)) return null;
        switch (fn)
        {
            case FnDesc or FnGetMode or 4 or FnWEnd:
                if (ps.Length != 0 || (fn == FnWEnd && plan.Desc == null)) return null;
                break;
            case FnRead:
                if (plan.Desc == null || ps.Length != 4) return null;
                // Sector and offset are big-endian, and the whole 16-byte window must fit in the
                // sector: with Size 256, offset 240 passes and 248 is refused.
                int sa = (ps[0] << 8) | ps[1], off = (ps[2] << 8) | ps[3];
                if (!plan.Readable.Contains(sa) || off > plan.Desc.Size - 16) return null;
                break;
            case FnWStart:
                if (plan.Desc == null || ps.Length != 6) return null;
                int ws = (ps[0] << 8) | ps[1], wo = (ps[2] << 8) | ps[3], wl = (ps[4] << 8) | ps[5];
                // A write must cover a whole sector from offset 0. The sector must be listed in
                // Writable, be non-zero, and lie below both RomBase and the descriptor's sector
                // count: with Sectors 16, sector 2 passes, while 0, 0x0101 and any unlisted sector
                // fail.
                if (!plan.Writable.Contains(ws) || ws == 0 || ws >= RomBase || ws >= plan.Desc.Sectors || wo != 0 || wl != plan.Desc.Size) return null;
                break;
            case FnWData:
                // No sector check here; WriteSector sends data chunks only after FnWStart has been
                // accepted.
                if (plan.Desc == null || ps.Length != 16) return null;
                break;
            default:
                return null;
        }
        return Raw(plan.FeatIdx, fn, ps);
    }

    /// 回复:同一功能下标、同一功能号与软件号
    public static bool IsReply(byte[] r, byte[] p) =>
        r.Length >= 20 && (r[0] == 0x11 || r[0] == 0x10) && r[1] == 0xFF && r[2] == p[2] && r[3] == p[3];

    /// 键盘回的错误包,让调用方停止尝试
    public static string ErrorOf(byte[] r, byte[] p) =>
        r.Length < 6 || (r[0] != 0x10 && r[0] != 0x11) || r[1] != 0xFF || r[2] != 0xFF ||
        r[3] != p[2] || r[4] != p[3] ? null : $"0x{r[5]:X2}";

    // ---------- 按钮 ----------

    /// 解码单条按键记录。不认识的记录显示为未知,带上类型和码
    public static MKKey Decode(byte[] b)
    {
        // Anything that is not exactly 4 bytes decodes as Unknown with zero codes.
        if (b == null || b.Length != 4) return new MKKey(MKKey.Unknown, 0, 0);
        byte t = b[0];
        if (t == 0xFF) return MKKey.Disabled;
        if (t == 0x90) return new MKKey(MKKey.Unknown, 0x90, b[1]);    // 宏的入口记录
        if (t == 0x00) return new MKKey(MKKey.Unsupported, 0, 0);      // 不支持的记录
        if (t != 0x80) return new MKKey(MKKey.Unknown, b[0], b[1]);
        switch (b[1])
        {
            // Subtype 0x02 carries two key bytes; if both are zero the button does nothing, the
            // same as a 0xFF record.
            case 0x02: return b[2] == 0 && b[3] == 0 ? MKKey.Disabled : new MKKey(MKKey.Keyboard, b[2], b[3]);
            // Subtype 0x03 carries a big-endian usage: 00 E2 gives Media(0xE2).
            case 0x03: return MKKey.Media((b[2] << 8) | b[3]);
            case 0x00: return MKKey.Disabled;
            default: return new MKKey(MKKey.Unknown, SlotCount, b[1]);
        }
    }

    /// 编码按键
    public static byte[] Encode(MKKey k)
    {
        // Only keyboard and consumer keys become records; null tells the caller the key cannot be
        // written.
        switch (k.Type)
        {
            case MKKey.Keyboard:
                // Disabled is checked before the keycode range and written as four 0xFF bytes,
                // which Decode reads back as Disabled.
                if (k == MKKey.Disabled) return [0xFF, 0xFF, 0xFF, 0xFF];
                if (k.Code2 > 0xE7) return null;          // 只收 0–0xE7 的键码
                return [0x80, 0x02, k.Code1, k.Code2];
            case MKKey.Consumer:
                // Code1 is the low byte of the usage and Code2 the high byte, so Media(0x192) is
                // expected as 80 03 01 92. Usages of 0 or above 0x3FF are refused.
                int u = k.Code1 | (k.Code2 << 8);       // usage 号
                return u == 0 || u > 0x3FF ? null : [0x80, 0x03, (byte)(u >> 8), (byte)(u & 0xFF)];
            default:
                return null;                            // 特殊键 / 宏 / 不认识的都不编码
        }
    }

    /// <summary>
    /// There is no bounds check on i: past the end of the sector this returns fewer than 4 bytes,
    /// which Decode turns into Unknown.
    /// </summary>
    public static byte[] Button(byte[] s, int i) => s.Skip(ButtonsOffset + 4 * i).Take(4).ToArray();

    /// 恢复确认用:除了 G 键区(32–51)和末尾 CRC 外,有一个字节不同就拒绝恢复
    public static bool OnlyGKeysChanged(byte[] a, byte[] b)
    {
        // Both arrays must have equal length greater than offset 32 plus the 20-byte G-key area
        // plus the 2-byte CRC, that is, more than 54 bytes.
        if (a == null || b == null || a.Length != b.Length || a.Length <= ButtonsOffset + (4 * GKeys) + 2) return false;
        for (int i = 0; i < a.Length; i++)
            if (a[i] != b[i] && (i < ButtonsOffset || i >= ButtonsOffset + (4 * GKeys)) && i < a.Length - 2) return false;
        return true;
    }

    /// 目录:每项 4 字节,前 2 字节是扇区号,0xFFFF 表示结束;最后 2 字节是 CRC。
    /// 目录校验对不上就按“当前配置没东西”处理,返回全空
    public static int?[] DirSectors(byte[] dir, int count)
    {
        // Slots start as null, so a bad CRC or an early end marker leaves the remaining slots
        // null.
        var r = new int?[count];
        if (!CrcOK(dir)) return r;
        bool seenEmpty = false;
        for (int i = 0; i < count; i++)
        {
            int o = i * 4;
            // After the first 0xFFFF entry, all later slots stay null, and entries that would
            // reach into the CRC bytes are skipped. Example: 00 01 01 00 00 02 01 00 FF FF with
            // count 3 gives 1, 2, null.
            if (!seenEmpty && o + 1 < dir.Length - 2)
            {
                int w = (dir[o] << 8) | dir[o + 1];
                if (w == 0xFFFF) seenEmpty = true;
                else r[i] = w;
            }
        }
        return r;
    }

    /// <summary>
    /// Returns one description per failed check, so an empty list means every check passed; the
    /// checks use only fixed data and never open a device.
    /// </summary>
    public static List<string> SelfTest()
    {
        string Hex(byte[] a) => a == null ? "null" : string.Join(" ", a.Select(x => x.ToString("X2")));
        var bad = new List<string>();
        void Eq(byte[] a, byte[] o, string w)
        {
            // Pads the expected bytes with zeros to 20 so they can be compared against full
            // frames.
            var e = o.Concat(new byte[20 - o.Length]).ToArray();
            if (a == null || !a.SequenceEqual(e)) bad.Add(w + ":" + Hex(a));
        }
        // CRC 校验值
        if (Crc([.."123456789"u8.ToArray()]) != 0x29B1) bad.Add("CRC-CCITT 校验值不对");
        Eq(RootPacket, [0x11, 0xFF, 0x00, 0x0A, 0x81, 0x00], "根功能包");
        // 白名单:先拿一个固定描述,在允许范围内构造,再逐条越界拿不到
        var d = new Desc([1, 4, 1, 3, 1, 8, 16, 1, 0, 0, 0, 0, 0, 0, 0, 0]);
        // These descriptor bytes give Size (1 << 8) | 0 = 256 and Count 3, which the packet checks
        // below rely on.
        if (d.Problem != null || d.Size != RomBase || d.Count != 3) bad.Add("描述解析:" + d.Problem);
        // Readable mirrors what ReadDesc builds for Count 3 and Oob 1.
        var p = new Plan { FeatIdx = 0x0E, Desc = d, Readable = [0, 1, 2, 3, 256 + 1], Writable = [1, 2, 3] };
        Eq(Packet(p, FnRead, [0, 1, 0, 16]), [0x11, 0xFF, 0x0E, 0x5A, 0, 1, 0, 16], "读扇区 1 偏移 16");
        Eq(Packet(p, FnWStart, [0, 2, 0, 0, 1, 0]), [0x11, 0xFF, 0x0E, 0x6A, 0, 2, 0, 0, 1, 0], "开始写扇区 2");
        Eq(Packet(p, FnWEnd), [0x11, 0xFF, 0x0E, 0x8A], "结束写");
        Eq(Packet(p, FnGetMode), [0x11, 0xFF, 0x0E, 0x2A], "读模式");
        foreach (byte f in new byte[] { 1, 3, 9, 11, 12, 15 })
            if (Packet(p, f) != null || Packet(p, f, [1]) != null) bad.Add($"fn{f} 没拦");
        if (Packet(p, FnWStart, [0, 0, 0, 0, 1, 0]) != null) bad.Add("写目录没拦");
        if (Packet(p, FnWStart, [1, 1, 0, 0, 1, 0]) != null) bad.Add("写 ROM 没拦");
        if (Packet(p, FnWStart, [0, 4, 0, 0, 1, 0]) != null) bad.Add("写没列出的扇区没拦");
        if (Packet(p, FnWStart, [0, 1, 0, 0, 0, 0x80]) != null || Packet(p, FnWStart, [0, 1, 0, 16, 1, 0]) != null) bad.Add("写长度 / 偏移没校验");
        // Sector 9 is not readable, and offset 248 leaves fewer than 16 bytes in a 256-byte
        // sector.
        if (Packet(p, FnRead, [0, 9, 0, 0]) != null || Packet(p, FnRead, [0, 1, 0, 248]) != null) bad.Add("读扇区范围 / 越界没拦");
        if (Packet(p, FnWData, [1, 2, 3]) != null) bad.Add("写数据长度没校验");
        // Clearing the feature index must block even a parameterless query.
        p.FeatIdx = 0;
        if (Packet(p, FnGetMode) != null) bad.Add("功能下标 0 没拦");
        // 按钮
        if (Decode([0x80, 0x02, 0, 0x3A]) != MKKey.Key(0x3A, 0) || Decode([0x80, 0x02, 5, 6]) != MKKey.Key(6, 5)
            || Decode([0x80, 0x03, 0, 0xE2]) != MKKey.Media(0xE2)) bad.Add("按钮解码");
        if (Decode([0xFF, 0xFF, 0xFF, 0xFF]) != MKKey.Disabled || Decode([0x80, 0, 0xFF, 0xFF]) != MKKey.Disabled
            || Decode([0x90, 0x0A, 0, 1]).Editable || Decode([0x00, 5, 0, 0x10]).Editable || Decode([0x80, 0x01, 0, 0x01]).Editable)
            bad.Add("禁用 / 特殊 / 宏解码");
        if (!Encode(MKKey.Key(0x68, 0)).SequenceEqual(new byte[] { 0x80, 0x02, 0, 0x68 })
            || !Encode(MKKey.Key(6, 1)).SequenceEqual(new byte[] { 0x80, 0x02, 1, 6 })
            || !Encode(MKKey.Media(0x192)).SequenceEqual(new byte[] { 0x80, 0x03, 1, 0x92 })
            || !Encode(MKKey.Disabled).SequenceEqual(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }))
            bad.Add("按钮编码");
        if (Encode(new MKKey(MKKey.Eop, 0, 0)) != null
            || Encode(new MKKey(MKKey.Unsupported, 0, 0)) != null) bad.Add("特殊键应不能编码");
        // 帧校验 / 目录
        var s = WithCrc([.. Enumerable.Repeat((byte)0xAA, RomBase)]);
        if (!CrcOK(s)) bad.Add("WithCrc 后校验不过");
        // 恢复确认:只改 G 键区放行,改别处拒绝
        var a = (byte[])s.Clone(); a[51] = 1; a = WithCrc(a);
        if (!OnlyGKeysChanged(s, a)) bad.Add("改 G5 被当成越界");
        var m1 = (byte[])a.Clone(); m1[52] = 1;                     // G 键区外
        if (OnlyGKeysChanged(s, m1)) bad.Add("改 M1 没拦");
        var fx = (byte[])a.Clone(); fx[208] = 0;                  // 灯效字节
        if (OnlyGKeysChanged(s, fx)) bad.Add("改灯效字节没拦");
        // Filled with 0xFF so everything after the two entries reads as end-of-list once the CRC
        // is added.
        var dir = Enumerable.Repeat((byte)0xFF, RomBase).ToArray();
        new byte[] { 0, 1, 1, 0, 0, 2, 1, 0, 0xFF, 0xFF, 0, 0 }.CopyTo(dir, 0);
        dir = WithCrc(dir);
        if (!DirSectors(dir, 3).SequenceEqual(new int?[] { 1, 2, null })) bad.Add("目录解析");
        // Changing any byte breaks the CRC, so DirSectors must return all nulls.
        var bad2 = (byte[])dir.Clone(); bad2[100] = 0;          // 目录 CRC 断了
        if (DirSectors(bad2, 3).Any(x => x.HasValue)) bad.Add("目录 CRC 不对应当全空");
        // 备份 JSON 来回
        var bk = new G813OnboardBackup
        {
            Kind = "factory",
            Created = DateTimeOffset.FromUnixTimeSeconds(1800000000L).UtcDateTime,
            Desc = [1, 4],
            Mode = 1,
            Current = 1,
            Dir = [1, 2],
            DirValid = true,
            Sectors = [1],
            FromRom = new bool[1],
            Profiles = [[1, 2, 3]],
            Rom = [[4]],
        };
        var json = System.Text.Json.JsonSerializer.Serialize(bk, OnboardBackups.Json);
        var back = System.Text.Json.JsonSerializer.Deserialize<G813OnboardBackup>(json, OnboardBackups.Json);
        if (back?.Valid != true || !back.SameData(bk) || !json.Contains("\"profiles\": [") || !json.Contains("\"fromRom\""))
            bad.Add("G813 备份 JSON 来回不一致");
        // The keys here are in alphabetical order with spaces around the colons; the result must
        // still pass Valid and compare equal to bk.
        var mac = System.Text.Json.JsonSerializer.Deserialize<G813OnboardBackup>(
            "{ \"created\" : \"2027-01-15T08:00:00Z\", \"current\" : 1, \"desc\" : [1, 4], \"dir\" : [1, 2], \"dirValid\" : true, \"format\" : \"peldera-g813-onboard\", \"fromRom\" : [false], \"kind\" : \"factory\", \"mode\" : 1, \"model\" : \"g813\", \"profiles\" : [[1, 2, 3]], \"rom\" : [[4]], \"sectors\" : [1], \"version\" : 1 }",
            OnboardBackups.Json);
        if (mac?.Valid != true || !mac.SameData(bk)) bad.Add("Mac 写的 G813 备份读不对");
        return bad;
    }

    /// 板载配置描述(功能 0x00 回复的 16 字节)
    public sealed class Desc
    {
        public int Memory;
        public int Format;
        public int Macro;
        public int Count;
        public int Oob;
        public int Buttons;
        public int Sectors;
        public int Size;
        public int Layout;

        /// <summary>
        /// With fewer than 10 bytes every field stays 0, and Problem then reports an unknown memory
        /// model.
        /// </summary>
        public Desc(byte[] p)
        {
            if (p == null || p.Length < 10) return;
            Memory = p[0];
            Format = p[1];
            Macro = p[2];
            Count = p[3];
            Oob = p[4];
            Buttons = p[5];
            Sectors = p[6];
            // Sector size is big-endian over bytes 7 and 8.
            Size = (p[7] << 8) | p[8];
            Layout = p[9];
        }

        /// 不认识的描述返回原因,认识返回 null
        public string Problem
        {
            get
            {
                // Checks run in order and only the first failure is reported. Sectors must exceed
                // Count, because the directory and Count profiles occupy sectors 0 to Count.
                if (Memory != 1) return $"内存模型 {Memory} 不认识";
                if (Format < 1 || Format > 5) return $"配置格式 {Format} 不认识";
                if (Macro != 1) return $"宏格式 {Macro} 不认识";
                if (Count < 1 || Count > 5) return $"板载配置个数 {Count} 不对";
                if (Buttons < 5 || Buttons > 16) return $"按钮数 {Buttons} 不对";
                if (Size < 98 || Size > 4096) return $"扇区大小 {Size} 不对";
                if (Sectors <= Count) return $"扇区数 {Sectors} 不对";
                return null;
            }
        }
    }

    /// 当前连接允许的功能下标和扇区
    public sealed class Plan
    {
        /// <summary>
        /// A value of 0 or 0xFF makes Packet refuse every request.
        /// </summary>
        public byte FeatIdx;
        public Desc Desc;
        /// <summary>
        /// ReadDesc fills Readable and AllowWrite fills Writable. Both start empty, so no sector
        /// can be read or written before those calls.
        /// </summary>
        public HashSet<int> Readable = new();
        public HashSet<int> Writable = new();
    }
}
