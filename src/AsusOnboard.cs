/*
 * Builds, checks and translates the vendor command packets for some keyboards' onboard key maps. A
 * fixed table maps standard USB HID keyboard usages to the board's position numbers. Source,
 * Encode and Decode use that table to turn an editor key into the 16-bit slot value a write
 * carries, and to turn a slot value back into a key. Packet lays out a 64-byte report only for a
 * short allow list of command/sub-command pairs, and checks each pair's index and data against the
 * same tables. Allowed runs a finished report back through Packet, and SelfTest covers all of
 * this, the model tables and the backup JSON without a device.
 */
using System.Linq;
using System.Numerics;
using System.Text.Json;


namespace DeviceBattery;

internal static class AsusOnboard
{

    /// <summary>
    /// USB vendor ID; each Model carries the matching product ID as Pid.
    /// </summary>
    public const int Vid = 0x0B05;
    /// <summary>
    /// Target value that turns a slot off; Encode gives it for MKKey.Disabled and Decode maps it
    /// back.
    /// </summary>
    public const int CodeDisabled = 0;
    /// <summary>
    /// Target value that restores a key's own function; Decode turns it back into the key's
    /// original HID only on the main layer.
    /// </summary>
    public const int CodeDefault = 0xFF;
    /// <summary>
    /// Fn marker. As a target, Decode shows it as a type-240 key, which Encode refuses. Packet
    /// rejects it as a write target because WritableTargets lacks it.
    /// </summary>
    public const int CodeFn = 0x9F;
    /// <summary>
    /// A Fn-layer source is this base plus the position, so the high byte is CodeFn and the low
    /// byte is the position: Fn-layer position 112 is 0x9F70, sent as bytes 0x70, 0x9F.
    /// </summary>
    public const int FnBase = 0x9F00;

    /// <summary>本套键盘的物理位置号（USB HID → 位置号）。</summary>
    public static readonly Dictionary<int, int> HidToPos = BuildPos();
    /// <summary>
    /// ToDictionary throws on a repeated key, so two HIDs that share a position make type
    /// initialization fail. Static initializers run in textual order, so this must stay below
    /// HidToPos.
    /// </summary>
    public static readonly Dictionary<int, int> PosToHid =
        HidToPos.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>媒体 / 静音 / 音量键：位置号 180–184、187、188 → 标准 HID 消费者码。</summary>
    public static readonly Dictionary<int, int> Media = new()
    {
        [0x0B4] = 0xB5, [0x0B5] = 0xB6, [0x0B6] = 0xB7, [0x0B7] = 0xCD,
        [0x0B8] = 0xE2, [0x0BB] = 0xE9, [0x0BC] = 0xEA,
    };
    /// <summary>
    /// Consumer usage to position, used by Encode; the same uniqueness and ordering rule as
    /// PosToHid applies.
    /// </summary>
    public static readonly Dictionary<int, int> MediaRev =
        Media.ToDictionary(kv => kv.Value, kv => kv.Key);

    /// <summary>
    /// Display names indexed by the layer number that Source and Decode take: 0 is the main layer,
    /// 1 the Fn layer.
    /// </summary>
    public static readonly string[] LayerNames = { "主层", "Fn 层" };

    /// <summary>合法的「源」值：主层是位置号本身，Fn 层是 FnBase + 位置号。</summary>
    public static readonly HashSet<int> ValidSources = new(
        HidToPos.Values.Concat(HidToPos.Values.Select(p => FnBase + p)));

    /// <summary>槽位值（目标）允许的集合：位置号 + 媒体键 + 禁用(0) + 恢复默认(0xFF)。</summary>
    public static readonly HashSet<int> WritableTargets = new(
        HidToPos.Values.Concat(Media.Keys).Concat(new[] { CodeDisabled, CodeDefault }));

    /// <summary>可编辑机型清单（实验性）：每项给出槽号 ↔ HID 码的对应表。</summary>
    public static readonly Model[] Models =
    {
        new("asus-azoth", "asus-azoth", "ROG AZOTH(实验)", 0x1A83,
            new[]
            {
                    (0, 0x29), (1, 0x35), (2, 0x2B), (3, 0x39), (4, 0xE1), (5, 0xE0), (8, 0x3A), (9, 0x1E), (10, 0x14),
                (11, 0x04), (13, 0xE3), (16, 0x3B), (17, 0x1F), (18, 0x1A), (19, 0x16), (20, 0x1D), (21, 0xE2),
                (24, 0x3C), (25, 0x20), (26, 0x08), (27, 0x07), (28, 0x1B), (32, 0x3D), (33, 0x21), (34, 0x15),
                (35, 0x09), (36, 0x06), (40, 0x3E), (41, 0x22), (42, 0x17), (43, 0x0A), (44, 0x19), (48, 0x3F),
                (49, 0x23), (50, 0x1C), (51, 0x0B), (52, 0x05), (53, 0x2C), (56, 0x40), (57, 0x24), (58, 0x18),
                (59, 0x0D), (60, 0x11), (64, 0x41), (65, 0x25), (66, 0x0C), (67, 0x0E), (68, 0x10), (72, 0x42),
                (73, 0x26), (74, 0x12), (75, 0x0F), (76, 0x36), (80, 0x43), (81, 0x27), (82, 0x13), (83, 0x33),
                (84, 0x37), (85, 0xE6), (88, 0x44), (89, 0x2D), (90, 0x2F), (91, 0x34), (92, 0x38), (96, 0x45),
                (97, 0x2E), (98, 0x30), (100, 0xE5), (101, 0xE4), (105, 0x2A), (106, 0x31), (107, 0x28),
                (109, 0x50), (116, 0x52), (117, 0x51), (121, 0x49), (122, 0x4C), (123, 0x4B), (124, 0x4E), (125, 0x4F),
            }, null, false, 65),
        new("asus-falchion-hfx", "asus-falchion-hfx", "ROG 魔导士 Ace HFX(实验)", 0x1B7E,
            new[]
            {
                    (1, 0x29), (2, 0x2B), (3, 0x39), (4, 0xE1), (5, 0xE0), (9, 0x1E), (10, 0x14), (11, 0x04),
                (13, 0xE3), (17, 0x1F), (18, 0x1A), (19, 0x16), (20, 0x1D), (21, 0xE2), (25, 0x20), (26, 0x08),
                (27, 0x07), (28, 0x1B), (33, 0x21), (34, 0x15), (35, 0x09), (36, 0x06), (41, 0x22), (42, 0x17),
                (43, 0x0A), (44, 0x19), (49, 0x23), (50, 0x1C), (51, 0x0B), (52, 0x05), (53, 0x2C), (57, 0x24),
                (58, 0x18), (59, 0x0D), (60, 0x11), (65, 0x25), (66, 0x0C), (67, 0x0E), (68, 0x10), (73, 0x26),
                (74, 0x12), (75, 0x0F), (76, 0x36), (77, 0xE6), (81, 0x27), (82, 0x13), (83, 0x33), (84, 0x37),
                (89, 0x2D), (90, 0x2F), (91, 0x34), (92, 0x38), (93, 0xE4), (97, 0x2E), (98, 0x30), (100, 0xE5),
                (101, 0x50), (105, 0x2A), (106, 0x31), (107, 0x28), (108, 0x52), (109, 0x51), (113, 0x49), (114, 0x4C),
                (115, 0x4B), (116, 0x4E), (117, 0x4F),
            }, null, false, 65),
        new("asus-tx75", "asus-tx75", "天选 TX75(实验)", 0x1D68,
            new[]
            {
                    (8, 0x29), (9, 0x35), (10, 0x2B), (11, 0x39), (12, 0xE1), (13, 0xE0), (16, 0x3A), (17, 0x1E), (18, 0x14),
                (19, 0x04), (21, 0xE3), (24, 0x3B), (25, 0x1F), (26, 0x1A), (27, 0x16), (28, 0x1D), (29, 0xE2),
                (32, 0x3C), (33, 0x20), (34, 0x08), (35, 0x07), (36, 0x1B), (40, 0x3D), (41, 0x21), (42, 0x15),
                (43, 0x09), (44, 0x06), (48, 0x3E), (49, 0x22), (50, 0x17), (51, 0x0A), (52, 0x19), (56, 0x3F),
                (57, 0x23), (58, 0x1C), (59, 0x0B), (60, 0x05), (61, 0x2C), (64, 0x40), (65, 0x24), (66, 0x18),
                (67, 0x0D), (68, 0x11), (72, 0x41), (73, 0x25), (74, 0x0C), (75, 0x0E), (76, 0x10), (80, 0x42),
                (81, 0x26), (82, 0x12), (83, 0x0F), (84, 0x36), (85, 0xE6), (88, 0x43), (89, 0x27), (90, 0x13),
                (91, 0x33), (92, 0x37), (96, 0x44), (97, 0x2D), (98, 0x2F), (99, 0x34), (100, 0x38), (101, 0xE4),
                (104, 0x45), (105, 0x2E), (106, 0x30), (108, 0xE5), (109, 0x50), (113, 0x2A), (114, 0x31), (115, 0x28),
                (116, 0x52), (117, 0x51), (121, 0x4C), (122, 0x4A), (123, 0x4B), (124, 0x4E), (125, 0x4F),
            }, 0xA2, true, 60),
        new("asus-falchion75he", "asus-falchion75he", "ROG 魔导士 Ace 75 HE(实验)", 0x1C7D,
            new[]
            {
                    (2, 0x29), (3, 0x35), (4, 0x2B), (5, 0x39), (6, 0xE1), (7, 0xE0), (10, 0x3A), (11, 0x1E), (12, 0x14),
                (13, 0x04), (15, 0xE3), (18, 0x3B), (19, 0x1F), (20, 0x1A), (21, 0x16), (22, 0x1D), (23, 0xE2),
                (26, 0x3C), (27, 0x20), (28, 0x08), (29, 0x07), (30, 0x1B), (34, 0x3D), (35, 0x21), (36, 0x15),
                (37, 0x09), (38, 0x06), (42, 0x3E), (43, 0x22), (44, 0x17), (45, 0x0A), (46, 0x19), (50, 0x3F),
                (51, 0x23), (52, 0x1C), (53, 0x0B), (54, 0x05), (55, 0x2C), (58, 0x40), (59, 0x24), (60, 0x18),
                (61, 0x0D), (62, 0x11), (66, 0x41), (67, 0x25), (68, 0x0C), (69, 0x0E), (70, 0x10), (74, 0x42),
                (75, 0x26), (76, 0x12), (77, 0x0F), (78, 0x36), (79, 0xE6), (82, 0x43), (83, 0x27), (84, 0x13),
                (85, 0x33), (86, 0x37), (90, 0x44), (91, 0x2D), (92, 0x2F), (93, 0x34), (94, 0x38), (98, 0x45),
                (99, 0x2E), (100, 0x30), (102, 0xE5), (103, 0x50), (106, 0x4A), (107, 0x2A), (108, 0x31), (109, 0x28),
                (110, 0x52), (111, 0x51), (114, 0x4D), (115, 0x49), (116, 0x4C), (117, 0x4B), (118, 0x4E), (119, 0x4F),
            }, 2, true, 55),
    };

    /// <summary>
    /// Only these pairs (command in the high byte, as Pair packs them) can become a packet, and
    /// each has its own index and data rule in Packet's switch.
    /// </summary>
    private static readonly HashSet<int> AllowedPairs = new()
    { 0x1200, 0x250D, 0x2502, 0x25A2, 0x2700, 0x5120, 0x5055, 0x7400 };
    /// <summary>
    /// Packet needs a pair to pass both tests, so a pair listed here stays rejected even if
    /// AllowedPairs also lists it.
    /// </summary>
    private static readonly HashSet<int> ForbiddenPairs = new()
    { 0x5040, 0x5060, 0x5061, 0x5100, 0x512C, 0x512E, 0x5128, 0x5138, 0x5191, 0x7101, 0x8014, 0xB000 };
    /// <summary>
    /// Whole command bytes refused whatever the sub-command, applied alongside ForbiddenPairs.
    /// </summary>
    private static readonly HashSet<byte> ForbiddenCmds = new()
    { 0x40, 0x41, 0x52, 0x73, 0x75, 0x80, 0xA2, 0xB0, 0xC0, 0xC1, 0xE0, 0xFA, 0xFD };

    /// <summary>灯控闸门（默认拒写）：返回不写的原因，null 才允许写。</summary>
    public static Func<string, string?> LightsGate = _ =>
        "还没确认键盘已回到板载灯效(AZOTH / 魔导士 Ace HFX 停止 Peldera 灯光后要拔插一次 USB),先不写";

    /// <summary>
    /// Fills the HID-to-position table in four runs; the indexer overwrites, so a HID listed twice
    /// would keep its last position.
    /// </summary>
    private static Dictionary<int, int> BuildPos()
    {
        var map = new Dictionary<int, int>();
        // Positions for HID usages 4 through 29 in usage order: HID 4 gives 31, HID 5 gives 50,
        // and so on.
        int[] letters = { 31, 50, 48, 33, 19, 34, 35, 36, 24, 37, 38, 39, 52, 51, 25, 26, 17, 20, 32, 21, 23, 49, 18, 47, 22, 46 };
        for (int i = 0; i < letters.Length; i++)
            map[4 + i] = letters[i];
        // Digit-row usages 30–39 map to consecutive positions 2–11 (HID 30 gives 2, HID 39 gives
        // 11).
        for (int i = 0; i < 10; i++)
            map[30 + i] = 2 + i;
        // Function-key usages 58–69 map to positions 112–123 (HID 58 gives 112, HID 69 gives 123).
        for (int i = 0; i < 12; i++)
            map[58 + i] = 112 + i;
        // Remaining keys as {HID, position} rows, including modifier usages 224–230. Usage 231 has
        // no row, so Encode returns null for that modifier bit.
        int[,] rest =
        {
            { 40, 43 }, { 41, 110 }, { 42, 15 }, { 43, 16 }, { 44, 61 }, { 45, 12 }, { 46, 13 }, { 47, 27 },
            { 48, 28 }, { 49, 29 }, { 51, 40 }, { 52, 41 }, { 53, 1 }, { 54, 53 }, { 55, 54 }, { 56, 55 },
            { 57, 30 }, { 70, 124 }, { 71, 125 }, { 72, 126 }, { 73, 75 }, { 74, 80 }, { 75, 85 }, { 76, 76 },
            { 77, 81 }, { 78, 86 }, { 79, 89 }, { 80, 79 }, { 81, 84 }, { 82, 83 }, { 83, 90 }, { 84, 95 },
            { 85, 100 }, { 86, 105 }, { 87, 106 }, { 88, 108 }, { 89, 93 }, { 90, 98 }, { 91, 103 }, { 92, 92 },
            { 93, 97 }, { 94, 102 }, { 95, 91 }, { 96, 96 }, { 97, 101 }, { 98, 99 }, { 99, 104 }, { 101, 65 },
            { 224, 58 }, { 225, 44 }, { 226, 60 }, { 227, 59 }, { 228, 64 }, { 229, 57 }, { 230, 62 },
        };
        for (int i = 0; i < rest.GetLength(0); i++)
            map[rest[i, 0]] = rest[i, 1];
        return map;
    }

    /// <summary>某层某位置号对应的源值；位置号不在表里或层号不对时为 null。</summary>
    public static int? Source(int layer, int pos)
    {
        // A position missing from the table gives null on every layer, before the layer is looked
        // at.
        if (!PosToHid.ContainsKey(pos))
            return null;
        // Fn layer: position 110 becomes 0x9F00 + 110 = 0x9F6E.
        if (layer == 1)
            return FnBase + pos;
        if (layer == 0)
            return pos;
        // Any layer other than 0 or 1 has no source.
        return null;
    }

    /// <summary>
    /// Packs the command into the high byte and the sub-command into the low byte: (0x51, 0x20)
    /// becomes 0x5120, the form the pair tables use.
    /// </summary>
    private static int Pair(byte c, byte s) => c << 8 | s;

    /// <summary>组 64 字节命令包；命令不在白名单，或索引 / 数据不合该命令时返回 null。</summary>
    public static byte[]? Packet(byte cmd, byte sub, int idx = 0, byte[]? data = null)
    {
        // Missing data counts as empty, so zero-data commands can omit it.
        data ??= Array.Empty<byte>();
        int pair = Pair(cmd, sub);
        // A pair must be on the allow list and clear both deny lists; any failure gives null,
        // never a partial packet.
        if (!AllowedPairs.Contains(pair) || ForbiddenPairs.Contains(pair) || ForbiddenCmds.Contains(cmd))
            return null;
        switch (pair)
        {
            // Zero-argument commands: any index or any data makes the call invalid.
            case 0x1200:
            case 0x2700:
            case 0x5055:
                if (idx != 0 || data.Length != 0)
                    return null;
                break;
            // Read-style commands carry no index. The two data bytes are the little-endian source,
            // so {110, 0x9F} is Fn-layer source 0x9F6E, and it must be in ValidSources.
            case 0x2502:
            case 0x250D:
            case 0x25A2:
                if (idx != 0 || data.Length != 2 || !ValidSources.Contains(Code(data)))
                    return null;
                break;
            // Write: the index is the source slot, and the two data bytes are the little-endian
            // target. The target must be a position, a media position, 0 or 0xFF, so CodeFn and
            // unknown codes fail here.
            case 0x5120:
                if (!ValidSources.Contains(idx) || data.Length != 2 || !WritableTargets.Contains(Code(data)))
                    return null;
                break;
            // Accepted only with a single zero data byte; data {1} is rejected.
            case 0x7400:
                if (idx != 0 || data.Length != 1 || data[0] != 0)
                    return null;
                break;
            // An allowed pair without its own case still gives null, so adding a pair to
            // AllowedPairs also needs a rule here.
            default:
                return null;
        }
        // Byte 0 is the command, byte 1 the sub-command, bytes 2–3 the little-endian index, and
        // data starts at byte 4. The rest stays zero, and Allowed later demands that zero tail.
        var packet = new byte[64];
        packet[0] = cmd;
        packet[1] = sub;
        packet[2] = (byte)(idx & 0xFF);
        // Only the low 16 bits of idx are kept. The checks above limit idx to 0 or a ValidSources
        // value, and the largest, 0x9F7E, fits.
        packet[3] = (byte)(idx >> 8 & 0xFF);
        Array.Copy(data, 0, packet, 4, data.Length);
        return packet;

        // Little-endian 16-bit value from the first two data bytes; every caller has already
        // required a length of 2.
        static int Code(byte[] d) => d[0] | d[1] << 8;
    }

    /// <summary>校验现成的 64 字节包：按同一白名单重组，逐字节一致才放行。</summary>
    public static bool Allowed(byte[]? p)
    {
        // Anything that isn't exactly one 64-byte report is refused outright.
        if (p == null || p.Length != 64)
            return false;
        // Decides how many data bytes to lift from the report, using the same pair rules as
        // Packet; an unknown pair takes none and then fails inside Packet.
        int length = Pair(p[0], p[1]) switch
        {
            0x2502 or 0x250D or 0x25A2 or 0x5120 => 2,
            0x7400 => 1,
            _ => 0,
        };
        // Rebuilds the report from its header and data alone. A nonzero byte past the data, or an
        // index or data Packet would refuse, makes the result differ.
        var rebuilt = Packet(p[0], p[1], p[2] | p[3] << 8, p.Skip(4).Take(length).ToArray());
        // Compares all 64 bytes, so a save packet with byte 10 set to 1 is refused.
        return rebuilt != null && rebuilt.AsSpan().SequenceEqual(p);
    }

    /// <summary>HID 码 → 编辑器键；0xE0–0xE7 按修饰键处理。</summary>
    public static MKKey KeyMK(int hid)
    {
        // Usages outside the modifier range 0xE0–0xE7 pass through as ordinary keys.
        if (hid < 0xE0 || hid > 0xE7)
            return MKKey.Key(hid, 0);
        // A modifier becomes a one-bit mask of type 16, and the subtraction binds before the
        // shift: 0xE1 gives 1 << 1 = 2.
        return new MKKey(16, (byte)(1 << hid - 0xE0), 0);
    }

    /// <summary>
    /// 反解：读出的槽位值 → 编辑器里的键。有触发类型时给触发类型键；
    /// 默认值只在主层按原位还原；其余对不上的值包成类型 251 的特殊键。
    /// </summary>
    public static MKKey Decode(int layer, int pos, int target, int trigger = -1)
    {
        // A positive trigger overrides the target and shows as special type 251 with the trigger's
        // low byte; -1 and 0 fall through to the target.
        if (trigger > 0)
            return new MKKey(251, (byte)(trigger & 0xFF), 0);
        if (target == CodeDefault)
        {
            // On the Fn layer, or for a position with no HID, "default" has no key to show, so it
            // stays a type-251 key with code 0xFF.
            if (layer != 0 || !PosToHid.TryGetValue(pos, out int hid))
                return new MKKey(251, CodeDefault, 0);
            return KeyMK(hid);
        }
        if (target == CodeDisabled)
            return MKKey.Disabled;
        // The Fn target shows as type 240, which Encode refuses, so it can be displayed but not
        // written back.
        if (target == CodeFn)
            return new MKKey(240, 0, 0);
        // Media positions 180–188, 0x9F and 0xFF all lie above every position in HidToPos (at most
        // 126), so the order of these tests does not change results.
        if (Media.TryGetValue(target, out int usage))
            return MKKey.Media(usage);
        if (PosToHid.TryGetValue(target, out int mapped))
            return KeyMK(mapped);
        // An unmatched value keeps both bytes in a type-251 key: 0x1F0 becomes (251, 0xF0, 0x01).
        return new MKKey(251, (byte)(target & 0xFF), (byte)(target >> 8 & 0xFF));
    }

    /// <summary>编码：编辑器里的键 → 槽位值；组合键与特殊键不支持，返回 null。</summary>
    public static int? Encode(MKKey k)
    {
        // Only type 16 (keys, modifiers, disabled) and type 48 (media) have slot values;
        // everything else gives null, including the 240 and 251 keys Decode makes.
        switch (k.Type)
        {
            case 16:
                // Disabled is tested first so that the key and modifier branches below never see
                // it.
                if (k == MKKey.Disabled)
                    return CodeDisabled;
                if (k.Code2 == 0)
                {
                    // With no key code, Code1 must hold exactly one modifier bit, so mask 3 (two
                    // modifiers) fails.
                    if (BitOperations.PopCount(k.Code1) != 1)
                        return null;
                    // Bit index n selects usage 0xE0 + n: mask 1 gives HID 224 and then position
                    // 58, while mask 0x80 gives 231, which has no position.
                    if (!HidToPos.TryGetValue(0xE0 + BitOperations.TrailingZeroCount(k.Code1), out int modifier))
                        return null;
                    return modifier;
                }
                // A key together with any modifier bit is a combination and cannot be encoded.
                if (k.Code1 != 0)
                    return null;
                if (!HidToPos.TryGetValue(k.Code2, out int pos))
                    return null;
                return pos;
            case 48:
                // The media usage is split over Code1 (low byte) and Code2 (high byte): 0xE2 finds
                // position 184, while 0x192 has no entry.
                if (!MediaRev.TryGetValue(k.Code1 | k.Code2 << 8, out int media))
                    return null;
                return media;
            default:
                return null;
        }
    }

    /// <summary>离线自检：组包白名单、位置号表、编解码、机型表和备份 JSON。返回失败项，空表示全过。</summary>
    public static List<string> SelfTest()
    {
        // Hex dump added to each failure label so a wrong packet can be read straight from the
        // list.
        static string Hex(byte[]? bytes) =>
            bytes == null ? "null" : string.Join(" ", bytes.Select(x => x.ToString("X2")));

        var bad = new List<string>();
        // Pads the expected header with zeros to 64 bytes, so a stray nonzero tail fails too.
        void Eq(byte[]? got, byte[] head, string what)
        {
            var want = head.Concat(new byte[64 - head.Length]).ToArray();
            if (got == null || !got.SequenceEqual(want))
                bad.Add(what + ":" + Hex(got));
        }

        Eq(Packet(0x25, 0x0D, 0, new byte[] { 110, 0 }), new byte[] { 0x25, 0x0D, 0, 0, 110, 0 }, "读 Esc 主层");
        Eq(Packet(0x25, 0x0D, 0, new byte[] { 110, CodeFn }), new byte[] { 0x25, 0x0D, 0, 0, 110, CodeFn }, "读 Fn+Esc");
        Eq(Packet(0x25, 0xA2, 0, new byte[] { 31, 0 }), new byte[] { 0x25, 0xA2, 0, 0, 31, 0 }, "TX75 读 A 触发类型");
        Eq(Packet(0x51, 0x20, 30, new byte[] { 110, 0 }), new byte[] { 0x51, 0x20, 30, 0, 110, 0 }, "CapsLock 写成 Esc");
        // Checks the Fn index split: FnBase + 112 must land as 112, then CodeFn, in bytes 2–3.
        Eq(Packet(0x51, 0x20, FnBase + 112, new byte[] { 184, 0 }), new byte[] { 0x51, 0x20, 112, CodeFn, 184, 0 }, "Fn+F1 写成静音");
        Eq(Packet(0x50, 0x55), new byte[] { 0x50, 0x55 }, "存盘");
        Eq(Packet(0x12, 0x00), new byte[] { 0x12, 0x00 }, "读设备信息");
        Eq(Packet(0x74, 0x00, 0, new byte[1]), new byte[] { 0x74, 0x00, 0, 0, 0 }, "退出软件控灯");
        if (Packet(0x74, 0x00, 0, new byte[] { 1 }) != null)
            bad.Add("74 01 没拦");

        (byte Cmd, byte Sub)[] blocked =
        {
            (0x50, 0x40), (0x50, 0x60), (0x50, 0x61), (0x51, 0x00), (0x51, 0x2C), (0x51, 0x38),
            (0x71, 0x01), (0xC0, 0x81), (0x80, 0x14), (0xB0, 0x00), (0x73, 0x00), (0xA2, 0x00),
        };
        // Each blocked pair is tried with no data, with one byte, and with a write-shaped index
        // and data, so no argument form gets through.
        foreach (var (cmd, sub) in blocked)
        {
            if (Packet(cmd, sub) != null || Packet(cmd, sub, 0, new byte[1]) != null || Packet(cmd, sub, 30, new byte[] { 110, 0 }) != null)
                bad.Add($"{cmd:X2} {sub:X2} 没拦");
        }
        // Data {52, 18} reads as 0x1234, which is not a source.
        if (Packet(0x25, 0x0D, 0, new byte[] { 52, 18 }) != null)
            bad.Add("表外源键没拦");
        if (Packet(0x51, 0x20, 30, new byte[] { CodeFn, 0 }) != null || Packet(0x51, 0x20, 30, new byte[] { 110, CodeFn }) != null
            || Packet(0x51, 0x20, 0x1234, new byte[] { 110, 0 }) != null)
            bad.Add("写 Fn / 表外码没拦");
        if (Packet(0x51, 0x20, 30, new byte[] { 110 }) != null || Packet(0x12, 0x00, 0, new byte[] { 1 }) != null
            || Packet(0x25, 0x0D, 1, new byte[] { 110, 0 }) != null)
            bad.Add("长度 / idx 没校验");

        // Allowed is tried on a real save packet, then on the same bytes with byte 10 set, then on
        // a read whose header is rewritten to a forbidden pair.
        var save = Packet(0x50, 0x55)!;
        if (!Allowed(save))
            bad.Add("Allowed 拒了好包");
        save[10] = 1;
        if (Allowed(save))
            bad.Add("尾部不是 0 没拦");
        var read = Packet(0x25, 0x0D, 0, new byte[] { 110, 0 })!;
        read[0] = 0x50;
        read[1] = 0x40;
        if (Allowed(read))
            bad.Add("Allowed 放了 50 40");

        // Equal counts mean no two HIDs share a position.
        if (HidToPos.Count != PosToHid.Count)
            bad.Add("位置号表不是一一对应");
        (int Hid, int Pos)[] spots =
        {
            (41, 110), (58, 112), (69, 123), (70, 124), (53, 1), (32, 4), (43, 16), (8, 19),
            (57, 30), (225, 44), (27, 47), (95, 91), (224, 58), (44, 61), (79, 89), (82, 83),
        };
        foreach (var (hid, pos) in spots)
        {
            if (HidToPos[hid] != pos)
                bad.Add($"HID {hid} 应为位置 {pos}");
        }

        // A plain key, a one-bit modifier mask and a modifier usage must all encode; the last two
        // both give position 58.
        if (Encode(MKKey.Key(4, 0)) != 31 || Encode(new MKKey(16, 1, 0)) != 58 || Encode(MKKey.Key(224, 0)) != 58)
            bad.Add("普通键 / 修饰键编码");
        if (Encode(MKKey.Key(4, 1)) != null || Encode(new MKKey(16, 3, 0)) != null)
            bad.Add("组合键应不支持");
        if (Encode(MKKey.Media(0xE2)) != 184 || Encode(MKKey.Media(0x192)) != null
            || Encode(MKKey.Disabled) != CodeDisabled || Encode(new MKKey(240, 0, 0)) != null)
            bad.Add("媒体 / 禁用 / 特殊编码");

        if (Decode(0, 31, CodeDefault) != MKKey.Key(4, 0) || Decode(0, 58, CodeDefault) != new MKKey(16, 1, 0))
            bad.Add("主层默认解码");
        // The Fn-layer default and the unmatched value 0x1F0 must come back with Editable false,
        // and the Fn target must come back as type 240.
        if (Decode(1, 112, CodeDefault).Editable || Decode(0, 31, CodeFn).Type != 240 || Decode(0, 31, 0x1F0).Editable)
            bad.Add("特殊键解码");
        // A positive trigger must override the target, while trigger 0 decodes the target as
        // usual.
        if (Decode(0, 31, 31, 2).Editable || Decode(0, 31, 110, 0) != MKKey.Key(41, 0))
            bad.Add("HE 触发类型解码");

        // Round trip for every table entry; position 0 is passed because a real target never
        // reaches the CodeDefault branch.
        foreach (int hid in HidToPos.Keys)
        {
            var key = KeyMK(hid);
            if (Encode(key) != HidToPos[hid] || Decode(0, 0, HidToPos[hid]) != key)
                bad.Add($"HID {hid} 来回不一致");
        }
        foreach (var (pos, usage) in Media)
        {
            // Media targets are checked on layer 1, since only CodeDefault depends on the layer.
            if (Decode(1, 112, pos) != MKKey.Media(usage) || Encode(MKKey.Media(usage)) != pos)
                bad.Add($"媒体码 {pos}");
        }

        foreach (var model in Models)
        {
            // Per model, slot numbers and HIDs must be unique, every HID needs a position, and
            // both layers' sources for it must pass ValidSources.
            if (model.Keys.Select(k => k.Pos).Distinct().Count() != model.Keys.Length
                || model.Keys.Select(k => k.Hid).Distinct().Count() != model.Keys.Length)
                bad.Add(model.Id + " 槽号 / 键码重复");
            foreach (var (slot, hid) in model.Keys)
            {
                if (!HidToPos.TryGetValue(hid, out int pos))
                {
                    bad.Add($"{model.Id} HID {hid} 没有位置号");
                    continue;
                }
                for (int layer = 0; layer < 2; layer++)
                {
                    if (Source(layer, pos) is not int source || !ValidSources.Contains(source))
                        bad.Add($"{model.Id} 槽 {slot} 层 {layer} 源键不在白名单");
                }
            }
            if (!model.Title.EndsWith("(实验)"))
                bad.Add(model.Id + " title 没带(实验)");
        }
        // The default gate must return a reason; a null reason would mean lighting writes are
        // allowed.
        if (LightsGate("asus-azoth") == null)
            bad.Add("LightsGate 默认应拒写");

        // A one-slot backup is serialized and read back with OnboardBackups.Json; the check
        // expects Format to come back as peldera-asus-onboard even though it is never set here.
        var backup = new AsusOnboardBackup
        {
            Kind = "factory",
            Model = "asus-azoth",
            Pid = 0x1A83,
            Created = DateTimeOffset.FromUnixTimeSeconds(1800000000).UtcDateTime,
            Info = new byte[] { 0x12, 0, 0, 0, 1 },
            Profile = 1,
            Profiles = 3,
            Layers = new[]
            {
                new AsusLayerDump
                {
                    Name = "主层",
                    Slots = new int[1],
                    Sources = new[] { 110 },
                    Targets = new[] { CodeDefault },
                    Triggers = new[] { -1 },
                },
            },
        };
        string json = JsonSerializer.Serialize(backup, OnboardBackups.Json);
        var roundTrip = JsonSerializer.Deserialize<AsusOnboardBackup>(json, OnboardBackups.Json);
        if (roundTrip == null || !roundTrip.SameData(backup) || roundTrip.Kind != "factory" || roundTrip.Format != "peldera-asus-onboard")
            bad.Add("备份 JSON 来回不一致");
        // Checks the literal JSON text, including that info is written as an array rather than a
        // string.
        foreach (var field in new[] { "\"format\"", "\"peldera-asus-onboard\"", "\"layers\"", "\"targets\"", "\"triggers\"", "\"profile\"", "\"info\": [" })
        {
            if (!json.Contains(field))
                bad.Add("备份 JSON 缺 " + field);
        }
        // Parses a hand-written document with alphabetical keys and different spacing: pid 6787 is
        // 0x1A83 and target 255 is CodeDefault.
        var mac = JsonSerializer.Deserialize<AsusOnboardBackup>(
            "{ \"created\" : \"2027-01-15T08:00:00Z\", \"format\" : \"peldera-asus-onboard\", \"info\" : [18, 0], \"kind\" : \"before\", \"layers\" : [ { \"name\" : \"主层\", \"slots\" : [0], \"sources\" : [110], \"targets\" : [255], \"triggers\" : [-1] } ], \"model\" : \"asus-azoth\", \"pid\" : 6787, \"profile\" : 0, \"profiles\" : 3, \"version\" : 1 }",
            OnboardBackups.Json);
        if (mac?.Valid != true || mac.Pid != 0x1A83 || mac.Layers[0].Targets[0] != CodeDefault)
            bad.Add("Mac 写的华硕备份读不对");
        // An empty list means every check passed.
        return bad;
    }

    /// <summary>机型标识与槽位表。</summary>
    public sealed record Model(string Id, string BoardId, string Title, int Pid,
            (int Pos, int Hid)[] Keys, byte? Trigger, bool SwMode, int Confidence);
}
