using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace DeviceBattery;

/// <summary>键位改键：64 字节命令包的放行规则、码表与型号表。</summary>
internal static class XsydKM
{
    public const int Rows = 6;
    public const int Cols = 21;
    public const int Cells = 126;
    public const int LayerCount = 4;
    public const int Size = 64;

    public static Model ModelOf(string id) => Models.FirstOrDefault(m => m.Id == id);

    public static bool IsKey(int u) => u is >= 4 and <= 115;
    public static bool IsMod(int u) => u is >= 224 and <= 231;

    /// <summary>
    /// A stored u16 is writable only if it is 0 (disabled), a plain key 4–115, a modifier 224–231,
    /// a 0x1xxx modifier+key chord or a 0x2xxx media code. Every other value is refused on write
    /// and decodes as non-editable.
    /// </summary>
    public static bool Writable(int v)
    {
        if (v == 0 || IsKey(v) || IsMod(v)) return true;
        if ((v & 0xF000) == 0x1000)
        {
            // In 0x1xxx, bits 8–11 hold the modifier mask and the low byte holds the key. For
            // example, 0x1106 is mask 1 with key 6. A zero mask is refused because 0x10xx would
            // just duplicate the plain key code.
            int mods = (v >> 8) & 0x0F, key = v & 0xFF;
            return mods != 0 && IsKey(key);
        }
        // Any nonzero 12-bit media code passes here, but Encode only produces codes in MediaSet.
        // That is why the round-trip check in SelfTest exempts 0x2xxx values.
        return (v & 0xF000) == 0x2000 && (v & 0xFFF) != 0;
    }

    /// <summary>
    /// Value 1 (empty key) may be written only on layers above 0. On layer 0 it is refused.
    /// </summary>
    public static bool Writable(int v, int layer) => Writable(v) || (layer > 0 && v == 1);

    // ===== 码表：只认闭集里的键 =====
    // 0 = 禁用键；1 = 空键；4-115 直发；224-231 修改键；
    // 0x1xxx = 修饰键 + 主键；0x2xxx = 多媒体；其余一个不认（读出来显示成不能改）。
    public static MKKey Decode(int v)
    {
        if (v == 0) return MKKey.Disabled;
        if (v == 1) return MKKey.Empty;
        if (IsKey(v)) return new MKKey(0x10, 0, (byte)v);
        // A single modifier code becomes a one-bit mask. For example, 0xE1 becomes 1 << 1 = 0x02,
        // and Encode maps it back.
        if (IsMod(v)) return new MKKey(0x10, (byte)(1 << (v - 224)), 0);
        if ((v & 0xF000) == 0x1000 && Writable(v)) return new MKKey(0x10, (byte)((v >> 8) & 0x0F), (byte)(v & 0xFF));
        if ((v & 0xF000) == 0x2000 && Writable(v)) return MKKey.Media(v & 0xFFF);
        // Types 0xF0 and 0x70 are read-only kinds. SelfTest expects them not to be editable.
        if (v is >= 0xF100 and <= 0xF103) return new MKKey(0xF0, (byte)(v & 0xFF), 0);
        if (v is >= 0xF500 and <= 0xF50F) return new MKKey(0x70, (byte)(v & 0xFF), 0);
        // Anything unrecognised keeps both bytes under type 0xFB, so the raw value can still be
        // shown.
        return new MKKey(0xFB, (byte)(v & 0xFF), (byte)(v >> 8));
    }

    /// <summary>
    /// Single-bit masks encode as 0xE0 + bit index, so mask 0x40 gives 0xE6. A multi-bit mask with
    /// no key gives null. A mask with any of bits 4–7 set also gives null, because only four bits
    /// fit in 0x1xxx.
    /// </summary>
    public static int? Encode(MKKey k) => k.Type switch
    {
        0x10 when (k.Code1, k.Code2) == (0, 0) => 0,
        0x10 when k.Code2 == 0 && BitOperations.PopCount(k.Code1) == 1 =>
            0xE0 + BitOperations.TrailingZeroCount(k.Code1),
        0x10 when !IsKey(k.Code2) =>
            (k.Code1 == 0 && IsMod(k.Code2)) ? k.Code2 : null, // 右 Alt 本身 = 0xE6 可改
        0x10 when k.Code1 == 0 => k.Code2,
        0x10 when (k.Code1 & 0xF0) != 0 => null,
        0x10 => 0x1000 | (k.Code1 << 8) | k.Code2,
        0x30 when MediaSet.Contains(k.Code1 | (k.Code2 << 8)) => 0x2000 | k.Code1 | (k.Code2 << 8),
        _ => null
    };

    /// <summary>
    /// Slots run row-major over 6×21. For example, slot 119 gives (5, 14). Slots below 0 or from
    /// 126 upward give null.
    /// </summary>
    public static (int row, int col)? Rc(int slot) =>
        slot is < 0 or >= Cells ? null : (slot / Cols, slot % Cols);

    // ===== 不能碰 =====
    public static string Forbidden(byte[] p)
    {
        // Returns a reason string when a packet is blocked, or null when it is not. Packets that
        // are null or shorter than 4 bytes count as blocked, which also makes the reads of p[2]
        // safe.
        if (p == null || p.Length < 4) return "包太短";
        byte a = p[0], b = p[1];
        switch (a)
        {
            case 0x02 when b == 0x01: return "02 01 恢复出厂";
            case 0x02 when b == 0x02: return "02 02 参数保存";
            case 0x02 when b == 0x03 && p[2] == 2: return "02 03 02 切配置(第一期不发)";
            case 0x02 when b == 0x04 && p[2] == 2: return "02 04 02 切系统(第一期不发)";
            case 0x02 when b is 0x05 or 0x06 or 0x09 or 0x0d or 0x0f or 0x10 or 0x12: return $"02 {b:X2} 写设置";
            case 0x03 when b == 0x02: return "03 02 整行写";
            case 0x07 when b == 0x02 || b == 0x04: return "07 02 / 07 04 写宏";
            case 0x04 or 0x05 or 0x06 or 0x08 or 0x0a or 0x0c or 0x0d or 0x0e or 0x0f or 0x10 or 0x11:
                return $"{a:X2} 系命令不碰";
        }
        return null;
    }

    public static bool Allowed(byte[] p)
    {
        // A packet must be exactly 64 bytes, not on the block list, and match one whitelist shape.
        // Anything not listed is refused.
        if (p == null || p.Length != Size || Forbidden(p) != null) return false;
        // Every byte after the parameters must be zero. Stray data past the fields is treated as a
        // different command.
        bool Tail(int from) => p.Skip(from).All(e => e == 0);
        byte cmd = p[0], sub = p[1];
        // For 03 06, the low nibble of p[2] is the layer (0–3) and the high nibble is the system
        // (0–1). For 03 04, p[5..6] is the little-endian value and is checked against its layer.
        return (cmd, sub) switch
        {
            (0x01, 0x01 or 0x02 or 0x03) => Tail(2),
            (0x02, 0x03) => (p[2] <= 1 && Tail(3)) || (p[2] == 3 && p[3] <= 3 && Tail(4)),
            (0x02, 0x04) => p[2] <= 1 && Tail(3),
            (0x02, 0x0E) => p[2] == 0 && Tail(3),
            (0x03, 0x01) => p[2] < 4 && p[3] < Rows && Tail(4),
            (0x03, 0x03) => p[2] < 4 && p[3] < Rows && p[4] < Cols && Tail(5),
            (0x03, 0x05) => p[2] < Rows && Tail(3),
            (0x03, 0x06) => (p[2] & 0x0F) < 4 && p[2] >> 4 <= 1 && p[3] < Rows && Tail(4),
            (0x03, 0x04) => p[2] < 4 && p[3] < Rows && p[4] < Cols && Writable(p[5] | (p[6] << 8), p[2]) && Tail(7),
            (0x07, 0x01) => Tail(3),
            (0x07, 0x03) => Tail(4),
            _ => false
        };
    }

    /// <summary>
    /// Zero-pads the head to 64 bytes. Returns null if the head is too long or the result is not
    /// allowed, so every builder output has already passed Allowed.
    /// </summary>
    public static byte[] Make(params byte[] head)
    {
        if (head.Length > Size) return null;
        var b = new byte[Size];
        head.CopyTo(b, 0);
        return Allowed(b) ? b : null;
    }

    /// <summary>
    /// The 0–255 checks stop the byte cast from wrapping; for example, layer 256 would become 0.
    /// The real layer, row and column limits are enforced in Allowed.
    /// </summary>
    public static byte[] ReadRow(int layer, int row)
        => layer is >= 0 and <= 255 && row is >= 0 and <= 255 ? Make(0x03, 0x01, (byte)layer, (byte)row) : null;

    public static byte[] ReadKey(int layer, int row, int col)
        => layer is >= 0 and <= 255 && row is >= 0 and <= 255 && col is >= 0 and <= 255
            ? Make(0x03, 0x03, (byte)layer, (byte)row, (byte)col) : null;

    /// <summary>
    /// Example: system 1, layer 2 gives p[2] = 0x12.
    /// </summary>
    public static byte[] ReadDefaultRow(int system, int layer, int row)
        => system is >= 0 and <= 1 && layer is >= 0 and <= 3 && row is >= 0 and <= 255
            ? Make(0x03, 0x06, (byte)((system << 4) | layer), (byte)row) : null;

    /// <summary>
    /// The value goes out low byte first. For example, 0x1106 is sent as 06 11.
    /// </summary>
    public static byte[] WriteKey(int layer, int row, int col, int v)
        => v is >= 0 and <= 0xFFFF && layer is >= 0 and <= 255 && row is >= 0 and <= 255 && col is >= 0 and <= 255
            ? Make(0x03, 0x04, (byte)layer, (byte)row, (byte)col, (byte)(v & 0xFF), (byte)(v >> 8)) : null;

    // ===== 回包是不是这条命令的 =====
    public static int EchoLen(byte[] p) => (p[0], p[1]) switch
    {
        (0x02, 0x03) when p[2] == 3 => 4,
        (0x02, _) => 3,
        (0x03, 0x01) => 4,
        (0x03, 0x03) or (0x03, 0x04) => 5,
        (0x03, 0x05) => 3,
        (0x03, 0x06) => 4,
        (0x07, 0x01) => 3,
        (0x07, 0x03) => 4,
        (0x01, _) => 2,
        _ => 2
    };

    /// <summary>
    /// A reply belongs to a request only if it repeats the request's first EchoLen bytes. For a 03
    /// 01 row read, that means command, subcommand, layer and row.
    /// </summary>
    public static bool Matches(byte[] r, byte[] req)
    {
        int k = EchoLen(req);
        // 46 = 4 header bytes + 21 keys × 2 bytes, which is the minimum RowValues needs.
        return r != null && r.Length is >= 46 and <= 65 && Enumerable.Range(0, k).All(i => r[i] == req[i]);
    }

    public static int[] RowValues(byte[] r)
    {
        if (r == null || r.Length < 46) return null;
        // Each key is a little-endian u16 starting at offset 4. For example, bytes 01 F1 give
        // 0xF101.
        return Enumerable.Range(0, Cols).Select(i => r[4 + i * 2] | (r[5 + i * 2] << 8)).ToArray();
    }

    // ===== 自测：包样例、码表来回、黑名单样例、型号表 =====
    public static List<string> SelfTest()
    {
        static string Hx(byte[] bi) => bi == null ? "null" : string.Join(" ", bi.Take(8).Select(bm => bm.ToString("X2")));
        // Each entry describes one failed check. An empty list means everything passed.
        var bad = new List<string>();
        void Eq(byte[] bn, byte[] head, string what)
        {
            var br = new byte[Size];
            head.CopyTo(br, 0);
            if (bn == null || !bn.SequenceEqual(br)) bad.Add(what + ":" + Hx(bn));
        }
        Eq(ReadRow(1, 5), [0x03, 0x01, 0x01, 0x05], "读 Fn1 第 5 行");
        Eq(ReadKey(0, 1, 0), [0x03, 0x03, 0x00, 0x01, 0x00], "读单键 Esc");
        Eq(ReadDefaultRow(1, 2, 3), [0x03, 0x06, 0x12, 0x03], "读 MAC Fn2 出厂表");
        Eq(WriteKey(0, 1, 0, 41), [0x03, 0x04, 0x00, 0x01, 0x00, 0x29, 0x00], "写 Esc = Esc");
        Eq(WriteKey(1, 4, 12, 0x1106), [0x03, 0x04, 0x01, 0x04, 0x0C, 0x06, 0x11], "写 Ctrl+C");
        Eq(WriteKey(0, 2, 3, 0x20E2), [0x03, 0x04, 0x00, 0x02, 0x03, 0xE2, 0x20], "写静音");
        if (ReadRow(4, 0) != null || ReadRow(0, 6) != null || ReadKey(0, 0, Cols) != null) bad.Add("层 / 行 / 列越界没拦");
        if (ReadDefaultRow(2, 0, 0) != null) bad.Add("03 06 系统越界没拦");

        // ===== 特殊值 =====
        foreach (int v in new[] { 0xF100, 0xF101, 0xF103, 0xF200, 0xF201, 0xF205, 0xF300, 0xF402, 0xF500, 0x4001, 0x5001, 0xC000, 0x0001, 0x1004, 0x10E0, 0x0074 })
            if (WriteKey(0, 1, 1, v) != null) bad.Add($"特殊值 {v:X4} 能写");

        // ===== 黑名单样例 =====
        foreach (var p in new byte[][] { [0x02, 0x01, 0x00], [0x02, 0x01, 0x04], [0x02, 0x02, 0x00], [0x02, 0x02, 0x0F], [0x02, 0x03, 0x02, 0x01],
            [0x02, 0x04, 0x02, 0x00], [0x02, 0x04, 0x02, 0x01], [0x02, 0x05, 0x02], [0x02, 0x12, 0x01], [0x03, 0x02, 0x00, 0x00], [0x04, 0x01],
            [0x05, 0x02, 0x00, 0x00], [0x05, 0x05, 0x00, 0x00], [0x06, 0x01], [0x07, 0x02, 0x00], [0x07, 0x04, 0x00], [0x08, 0x01],
            [0x0A, 0x01, 0x01, 0xFF], [0x0F, 0x01], [0x11, 0x00] })
        {
            var bit = new byte[Size];
            p.CopyTo(bit, 0);
            if (Allowed(bit) || Make(p) != null) bad.Add("黑名单没拦:" + Hx(bit));
            if (Forbidden(bit) == null) bad.Add("Forbidden 没认出:" + Hx(bit));
        }
        var tailRead = ReadRow(0, 0);
        // Puts one nonzero byte in the padding; the packet must then be rejected.
        tailRead![10] = 0x01;
        if (Allowed(tailRead)) bad.Add("尾巴不是 0 没拦");
        var tail = WriteKey(0, 1, 1, 4);
        tail[7] = 0x01;
        if (Allowed(tail)) bad.Add("03 04 多带字节没拦");
        // A packet cut to 63 bytes must be rejected even though its header is valid.
        if (Allowed(ReadRow(0, 0)![..63])) bad.Add("63 字节包没拦");

        // ===== 放行的只读命令 =====
        foreach (var p in new byte[][] { [0x01, 0x01], [0x01, 0x02], [0x01, 0x03], [0x02, 0x03, 0x00], [0x02, 0x03, 0x01], [0x02, 0x03, 0x03, 0x02],
            [0x02, 0x04, 0x00], [0x02, 0x04, 0x01], [0x02, 0x0E, 0x00], [0x03, 0x05, 0x02], [0x07, 0x01, 0x03], [0x07, 0x03, 0x01, 0x02] })
            if (Make(p) == null) bad.Add("只读命令被拦:" + Hx(p));

        // ===== 码表：Decode / Encode 一对一 =====
        if (Encode(MKKey.Disabled) != 0 || Decode(0) != MKKey.Disabled) bad.Add("禁用");
        if (Encode(MKKey.Key(41, 0)) != 41 || Decode(41) != MKKey.Key(41, 0)) bad.Add("Esc");
        if (Encode(new MKKey(0x10, 0x02, 0)) != 0xE1 || Decode(0xE1) != new MKKey(0x10, 0x02, 0)) bad.Add("左 Shift");
        if (Encode(new MKKey(0x10, 0x40, 0)) != 0xE6) bad.Add("右 Alt 本身");
        if (Encode(MKKey.Key(6, 1)) != 0x1106 || Decode(0x1106) != MKKey.Key(6, 1)) bad.Add("Ctrl+C");
        if (Encode(MKKey.Key(7, 8)) != 0x1807 || Decode(0x1329) != MKKey.Key(41, 3)) bad.Add("Win+D / Ctrl+Shift+Esc");
        if (Encode(MKKey.Key(6, 16)) != null) bad.Add("右 Ctrl 组合应不支持");
        if (Encode(MKKey.Media(0xE2)) != 0x20E2 || Decode(0x20E2) != MKKey.Media(0xE2) || Encode(MKKey.Media(0x18A)) != 0x218A) bad.Add("多媒体");
        if (Encode(MKKey.Media(0x1234)) != null) bad.Add("表外多媒体应不支持");
        if (Decode(0xF101).Editable || Decode(0xF200).Editable || Decode(0xF500).Editable || Decode(1).Editable || Decode(0x4001).Editable)
            bad.Add("特殊键成了可改");
        if (Decode(0xF101).Type != 0xF0 || Decode(0xF503).Type != 0x70) bad.Add("Fn / 宏 类型");
        foreach (var a in new[] { 0, 41, 231, 0x1106, 0x1F73, 0x20E2, 0x2223 })
        {
            // Every writable non-media value must survive Decode followed by Encode unchanged.
            if ((!Writable(a) || Encode(Decode(a)) != a) && (a & 0xF000) != 0x2000) bad.Add($"{a:X4} 来回不一致");
        }
        if (Writable(0x1004) || Writable(0x10E0) || Writable(0xF100) || Writable(1) || Writable(0x74) || Writable(1, 0)) bad.Add("Writable 太宽");
        if (WriteKey(1, 1, 1, 1) == null || !Writable(1, 3)) bad.Add("Fn 层写穿透被拦");
        var read = new byte[Size];
        read[0] = 0x03;
        read[1] = 0x01;
        read[2] = 0x00;
        read[3] = 0x01;               // 主层
        read[4] = 41;                  // Esc
        read[6] = 0x01;
        read[7] = 0xF1;                // Fn
        if (!Matches(read, ReadRow(0, 1)) || Matches(read, ReadRow(0, 2)) || Matches(read, ReadRow(1, 1))) bad.Add("回包匹配");
        var rowT = RowValues(read);
        if (rowT == null || rowT[0] != 41 || rowT[1] != 0xF101) bad.Add("u16 小端解析");
        if (Rc(Cols) != (1, 0) || Rc(119) != (5, 14) || Rc(Cells) != null) bad.Add("slot ↔ 行列");

        // ===== 型号表 =====
        if (Models.Any(m => NeverVids.Contains(m.Vid)) || ModelOf("battleye-r2")?.Vid != 0x1CA6) bad.Add("Battleye 屏幕主控 VID 进了表");
        // Ids and VID:PID pairs must each be unique, because lookups take the first match.
        if (Models.Select(m => m.Id).Distinct().Count() != Models.Length) bad.Add("型号 id 重复");
        if (Models.Select(m => (m.Vid, m.Pid)).Distinct().Count() != Models.Length) bad.Add("VID:PID 重复");
        foreach (var id in new[] { "vgn-neon75", "ae61max", "ae68pro", "su64ultra", "dk68pro", "exx-gamma75", "gravastar-v60pro", "sf60", "vf60", "ipi-flash75", "mg68plus" })
            if (ModelOf(id) == null) bad.Add("缺型号 " + id);
        foreach (var pid in new[] { 0x3002, 0x1C4E, 0x1C51, 0x1A14, 0x1A11, 0x6A07, 0x3A06 })
            if (Models.Any(m => m.Vid == 0x1CA6 && m.Pid == pid)) bad.Add($"不该注册的 1CA6:{pid:X4} 进了表");
        // Name is compared in uppercase with no spaces or dashes, so entries must already be in
        // that form.
        foreach (var m in Models)
            if (m.Name != null && (m.Name.Contains(' ') || m.Name.Contains('-') || m.Name != m.Name.ToUpperInvariant()))
                bad.Add(m.Id + " 产品名核对串要去空格大写");
        foreach (var m in Models)
        {
            var map = XsydKMMap.Load(m.Map);
            if (map.Length == 0 || map.Any(k => Rc(k.Item1) == null))
            {
                bad.Add(m.Id + " 键位表 " + m.Map + " 读不到或槽号越出 6×21");
                continue;
            }
            if (map.Count(k => k.Item2 != 0) < 20)
            {
                bad.Add(m.Id + " 键位表有 code 的键太少");
                continue;
            }
            if (map.Select(k => k.Item1).Distinct().Count() != map.Length) bad.Add(m.Id + " 键位表槽号重复");
            var layer0 = new int[Cells];
            foreach (var k in map) layer0[k.Item1] = k.Item2;
            var driver = new XsydOnboardDriver(m);
            // The layer built from the map must pass MapCheck. The same layer shifted by one slot
            // must fail, which shows the check depends on key position.
            if (driver.MapCheck(layer0) != null) bad.Add(m.Id + " 照表造的第 0 层没过 60% 门");
            var shifted = new int[Cells];
            foreach (var k in map) shifted[(k.Item1 + 1) % Cells] = k.Item2;
            if (driver.MapCheck(shifted) == null) bad.Add(m.Id + " 错位一格的第 0 层也过了 60% 门");
        }

        return bad;
    }

    /// <summary>
    /// Several entries share one map file; for example, babao60 and babao60t both use
    /// mk60_map.json.
    /// </summary>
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
        new("welnora-box63", "狼蛛 BOX 63", "welnora_box63_map.json", 0x38A6, 0x2730, "BOX", true, 50),
        new("welnora-box63-2731", "狼蛛 BOX 63", "welnora_box63_map.json", 0x38A6, 0x2731, "BOX", true, 50),
        new("welnora-box63max", "狼蛛 BOX 63 MAX", "welnora_box63_map.json", 0x38A6, 0x2767, "BOX", true, 50),
        new("vgn-neon75", "VGN 霓虹75", "vgn_neon75_map.json", 0x1CA6, 0x0104, "NEON75", true, 70),
        new("ae61max", "江湾 AE61 Max", "ae61max_map.json", 0x1CA6, 0x300E, "AE61MAX", true, 70),
        new("ae68pro", "江湾 AE68 Pro", "ae68pro_map.json", 0x1CA6, 0x3006, "AE68", true, 70),
        new("su64ultra", "江湾 SU64 Ultra", "ae64pro_map.json", 0x1CA6, 0x3001, "SU64", true, 70),
        new("dk68pro", "前行者 DK68 Pro", "eweadn_dk68pro_map.json", 0x1CA6, 0x1C2C, "DK68PRO", true, 70),
        new("exx-gamma75", "EXX 伽马75", "exx_gamma75_map.json", 0x1CA6, 0x1C37, "GAMMA75", true, 70),
        new("gravastar-v60pro", "重力星球 V60 Pro", "gravastar_v60pro_map.json", 0x1CA6, 0x2C08, "V60", true, 70),
        new("sf60", "无砚象限 SF60", "sf60_map.json", 0x1CA6, 0x1B15, "SF60", true, 70),
        new("vf60", "VF60", "vf60_map.json", 0x1CA6, 0x4528, "VF60", true, 70),
        new("ipi-flash75", "IPI 闪75 Pro", "ipi_flash75_map.json", 0x1CA6, 0x1A10, "FLASH75", true, 65),
        new("mg68plus", "艾石头 MG68 Plus", "irok_mg68plus_map.json", 0x1CA6, 0x052A, null, true, 60),
    ];

    /// <summary>
    /// Models must never contain these VIDs, and SelfTest checks this.
    /// </summary>
    public static readonly HashSet<int> NeverVids = [0x1CA9];

    /// <summary>
    /// Indexed by layer number 0–3, matching LayerCount.
    /// </summary>
    public static readonly string[] LayerNames = ["主层", "Fn1 层", "Fn2 层", "Fn3 层"];

    /// <summary>
    /// Only these media codes can be encoded. Any other media code gives null.
    /// </summary>
    public static readonly HashSet<int> MediaSet = [0xE2, 0xEA, 0xE9, 0xCD, 0xB6, 0xB5, 0xB7, 0x70, 0x6F, 0x183, 0x18A, 0x192, 0x194, 0x223];

    public sealed record Model(string Id, string Title, string Map, int Vid, int Pid, string Name, bool Direct, int Confidence);
}
