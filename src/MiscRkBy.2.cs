/*
 * Builds, checks and parses 519-byte feature-report bodies that read and write the onboard key
 * tables of three keyboards sharing one wire protocol, and exposes each as a keymap driver. The
 * static helpers build packets (InfoBody, ReadBody, WriteBody) and decode replies (LayerData,
 * Psd). GuardBody re-checks every outgoing body. ToMK and FromMK convert the 4-byte cell encoding
 * to and from MKKey. The private Core drives the HID device, and Probe must succeed first: it
 * matches the model reply, counts readable tables, verifies the default layer against the slot
 * table, and stores the layer count that ReadLayer and Write depend on. SelfTest exercises packet
 * layout, the guards, codec round trips and the spec constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// RK 系键盘的板载键位读写:feature 报告带 Report ID,整包 519 字节
/// (7 字节头 + 504 字节键位表 + 8 字节补零)。
/// 型号回包头 [0]=0x82;只支持插线。
/// </summary>
internal static class MiscRkBy
{
    // ---- 命令 ----
    public const byte CmdInfo = 0x82, CmdRead = 0x83, CmdWrite = 3;

    /// 允许的第一字节。
    public static readonly HashSet<byte> Allowed = new() { CmdInfo, CmdRead, CmdWrite };
    /// 绝不发。
    public static readonly HashSet<byte> Forbidden = new()
        { 4, 5, 6, 8, 10, 11, 12, 13, 17, 18, 0x84, 0x85 };

    /// 绝不写进按键格的值。
    public static readonly HashSet<uint> ForbiddenValues = new()
    {
        0x07000004, 0x07000000, 0x07000001, 0x07000002, 0x07000003, 0x07000005, 0x07000006,
        0x07000007, 0x07000008, 0x07000009, 0x0700000a, 0x0700000d, 0x07000020, 0x07000021,
        0x08ff0000, 0x10000001, 0x10000002,
    };

    // ---- 键位表 ----
    public const int BodyLen = 519, HeadLen = 7, Cells = 126, DataLen = 4 * Cells, MaxLT = 8;
    /// 型号包的开头 7 字节。
    public static readonly byte[] InfoHead = { 0x82, 1, 0, 1, 0, 6, 0 };

    /// 八张键位表的层名,序号就是请求里的层号(0-based)。
    public static readonly string[] LayerNames =
    {
        "WIN 默认层", "WIN Fn1 层", "WIN Fn2 层", "WIN Tap 层",
        "MAC 默认层", "MAC Fn1 层", "MAC Fn2 层", "MAC Tap 层",
    };

    /// <summary>
    /// Slot-to-key pairs for T75Keys: Slot is a cell index (0-125) and HidKey a HID usage. -1 marks
    /// the slot that Check requires to decode as Func. Keys of 0 or below are left out of the match
    /// count.
    /// </summary>
    public static readonly (int Slot, int HidKey)[] T75Keys = Pairs(
        0, 41, 1, 53, 2, 43, 3, 57, 4, 225, 5, 224, 7, 30, 8, 20, 9, 4, 11, 227,
        12, 58, 13, 31, 14, 26, 15, 22, 16, 29, 17, 226, 18, 59, 19, 32, 20, 8, 21, 7,
        22, 27, 24, 60, 25, 33, 26, 21, 27, 9, 28, 6, 30, 61, 31, 34, 32, 23, 33, 10,
        34, 25, 35, 44, 36, 62, 37, 35, 38, 28, 39, 11, 40, 5, 42, 63, 43, 36, 44, 24,
        45, 13, 46, 17, 48, 64, 49, 37, 50, 12, 51, 14, 52, 16, 53, 230, 54, 65, 55, 38,
        56, 18, 57, 15, 58, 54, 59, -1, 60, 66, 61, 39, 62, 19, 63, 51, 64, 55, 65, 228,
        66, 67, 67, 45, 68, 47, 69, 52, 70, 56, 72, 68, 73, 46, 74, 48, 78, 69, 79, 42,
        80, 49, 81, 40, 82, 229, 83, 80, 88, 82, 89, 81, 90, 76, 91, 74, 92, 77, 93, 75,
        94, 78, 95, 79);

    /// <summary>
    /// Same layout as T75Keys. Slot 78 maps to 0, so Check skips it; the self-test places a media
    /// code there.
    /// </summary>
    public static readonly (int Slot, int HidKey)[] R87Keys = Pairs(
        0, 41, 1, 53, 2, 43, 3, 57, 4, 225, 5, 224, 6, 58, 7, 30, 8, 20, 9, 4, 11, 227,
        12, 59, 13, 31, 14, 26, 15, 22, 16, 29, 17, 226, 18, 60, 19, 32, 20, 8, 21, 7,
        22, 27, 24, 61, 25, 33, 26, 21, 27, 9, 28, 6, 30, 62, 31, 34, 32, 23, 33, 10,
        34, 25, 35, 44, 36, 63, 37, 35, 38, 28, 39, 11, 40, 5, 42, 64, 43, 36, 44, 24,
        45, 13, 46, 17, 48, 65, 49, 37, 50, 12, 51, 14, 52, 16, 53, 230, 54, 66, 55, 38,
        56, 18, 57, 15, 58, 54, 59, -1, 60, 67, 61, 39, 62, 19, 63, 51, 64, 55, 65, 101,
        66, 68, 67, 45, 68, 47, 69, 52, 70, 56, 72, 69, 73, 46, 74, 48, 78, 0, 79, 42,
        80, 49, 81, 40, 82, 229, 83, 228, 84, 70, 85, 73, 86, 76, 89, 80, 90, 71, 91, 74,
        92, 77, 94, 82, 95, 81, 96, 72, 97, 75, 98, 78, 101, 79);

    /// <summary>
    /// The R98Keys table has more slots than the other two (the self-test expects 99 pairs),
    /// reaching slot 112.
    /// </summary>
    public static readonly (int Slot, int HidKey)[] R98Keys = Pairs(
        0, 41, 1, 53, 2, 43, 3, 57, 4, 225, 5, 224, 6, 58, 7, 30, 8, 20, 9, 4, 10, 29,
        11, 227, 12, 59, 13, 31, 14, 26, 15, 22, 16, 27, 17, 226, 18, 60, 19, 32, 20, 8, 21, 7,
        22, 6, 24, 61, 25, 33, 26, 21, 27, 9, 28, 25, 30, 62, 31, 34, 32, 23, 33, 10,
        34, 5, 35, 44, 36, 63, 37, 35, 38, 28, 39, 11, 40, 17, 42, 64, 43, 36, 44, 24,
        45, 13, 46, 16, 48, 65, 49, 37, 50, 12, 51, 14, 52, 54, 53, 230, 54, 66, 55, 38,
        56, 18, 57, 15, 58, 55, 59, -1, 60, 67, 61, 39, 62, 19, 63, 51, 64, 56, 65, 228,
        66, 68, 67, 45, 68, 47, 69, 52, 72, 69, 73, 46, 74, 48, 78, 76, 79, 42, 80, 49,
        81, 40, 82, 229, 83, 80, 88, 82, 89, 81, 90, 73, 91, 83, 92, 95, 93, 92, 94, 89,
        95, 79, 96, 70, 97, 84, 98, 96, 99, 93, 100, 90, 101, 98, 102, 75, 103, 85, 104, 97,
        105, 94, 106, 91, 107, 99, 108, 78, 109, 86, 110, 87, 112, 88);

    /// <summary>
    /// Shared user note for the first two specs; the third spec carries its own narrower text.
    /// </summary>
    const string NoteBy = "只支持插线;先关掉 RK 驱动 / 网页驱动;只改 WIN / MAC 的默认层和 Fn1 层,Fn2 / Tap 层只读";

    /// 三款键盘,同一份线协议,差在报告号(rid 6/9)、型号回包、层数和键表。
    public static readonly RkBySpec[] Specs =
    {
        new()
        {
            // Per spec: Rid is the report ID passed to every SetFeature/GetFeature. Psd is the
            // 6-byte model field Probe must see exactly. LayerCounts lists the table counts Probe
            // accepts. Writable lists the layer numbers WriteBody, GuardBody and Write permit.
            Info = new()
            {
                Id = "rk-t75", Title = "RK T75(实验)", Vid = 0x258a, Pid = 0x01f4,
                UsagePage = 0xff02, Usage = 1, MinReport = BodyLen,
                LayerNames = LayerNames, MacLayers = new[]{4,5,6,7}, Pause = new[]{"rk-t75"},
                Note = NoteBy, Confidence = 70, Registered = true,
            },
            Rid = 9, Psd = new byte[]{10,0,0,0,0,0x15},
            LayerCounts = new[]{8}, Writable = new[]{0,1,4,5},
            Keys = T75Keys,
        },
        new()
        {
            Info = new()
            {
                Id = "rk-r87pro-rf", Title = "RK R87 Pro RF(实验)", Vid = 0x258a, Pid = 0x01cb,
                UsagePage = 0xff00, Usage = 1, MinReport = BodyLen,
                LayerNames = LayerNames, MacLayers = new[]{4,5,6,7}, Pause = new[]{"rk-r87pro-rf"},
                Note = NoteBy, Confidence = 70, Registered = true,
            },
            Rid = 9, Psd = new byte[]{10,0,0,0,0,4},
            LayerCounts = new[]{8}, Writable = new[]{0,1,4,5},
            Keys = R87Keys,
        },
        new()
        {
            Info = new()
            {
                Id = "rk-r98", Title = "RK R98(实验)", Vid = 0x258a, Pid = 0x0143,
                UsagePage = 0xff00, Usage = 1, MinReport = BodyLen,
                LayerNames = LayerNames, MacLayers = new[]{4,5,6,7}, Pause = new[]{"rk-r98"},
                Note = "只支持插线;先关掉 RK 驱动;只改 WIN 默认层和 Fn1 层,其余层只读",
                Confidence = 60, Registered = true,
            },
            Rid = 6, Psd = new byte[]{3,0,0,0,0,0x53},
            LayerCounts = new[]{2,4,8}, Writable = new[]{0,1},
            Keys = R98Keys,
        },
    };

    /// <summary>
    /// Built once when the type initialises: only specs that are Registered with Confidence &gt;=
    /// 55 become drivers. With the values shown, that is all three. Each driver gets a factory
    /// lambda, so a new Core is created per use.
    /// </summary>
    public static IOnboardKeymapDriver[] Drivers = Specs
        .Where(s => s.Info.Registered && s.Info.Confidence >= 55)
        .Select(s => (IOnboardKeymapDriver)new MiscOnboard(s.Info, () => new Core(s)))
        .ToArray();

    /// <summary>
    /// Expected digest of the self-test's write packet: (dg * 31 + byte) mod 1000003 over all 519
    /// bytes. Any change to head, cell order or padding changes it.
    /// </summary>
    public const int SelfTestWriteHash = 313311;

    // ============================ 报文 / 组包 ============================

    static byte[] Pad(System.Collections.Generic.IEnumerable<byte> p)
    {
        // Copies the bytes into a zeroed 519-byte buffer, so everything past the input is 0. Input
        // longer than BodyLen makes CopyTo throw.
        var b = p.ToArray();
        var r = new byte[BodyLen];
        b.CopyTo(r, 0);
        return r;
    }

    /// <summary>开头 7 字节(命令字节 / 层号 / 00 01 00 f8 01)。</summary>
    public static byte[] Head(byte cmd, int lt) =>
        new byte[] { cmd, (byte)lt, 0, 1, 0, 0xF8, 1 };

    /// <summary>
    /// 读型号包;回包里有 psd。
    /// </summary>
    public static byte[] InfoBody() => Pad(InfoHead);

    /// <summary>
    /// 读一整张键位表;越界的层返回 null。
    /// </summary>
    public static byte[] ReadBody(int lt) => lt < 0 || lt >= MaxLT ? null : Pad(Head(CmdRead, lt));

    /// <summary>
    /// 组写包:data = 当前整层抄一遍、只把要改的格换成新值。
    /// cells 的键 = 格号(0-125),值 = 4 字节编码;返回 null = 没过检查,不写。
    /// 任一改动的格越界、没变、当前值是特殊键(读到的编码认不得)或新值
    /// 在白名单之外,都拒绝(会烧死媒体键 / 禁用键 / Fn)。
    /// </summary>
    public static byte[] WriteBody(int lt, byte[][] current, Dictionary<int, byte[]> cells,
        ICollection<int> writable)
    {
        // Rejects a non-writable or out-of-range layer and an empty change set, so a no-op write
        // is never built.
        if (!writable.Contains(lt) || lt < 0 || lt >= MaxLT || cells == null || cells.Count == 0)
            return null;
        // The whole layer is resent, so the caller's copy must hold all 126 cells of exactly 4
        // bytes each.
        if (current == null || current.Length != Cells || current.Any(c => c == null || c.Length != 4))
            return null;
        // A single bad entry rejects the whole write. Bad means: index out of range, wrong length,
        // value not allowed, value equal to the current bytes, or a current cell that does not
        // decode as editable (Fn, lighting, unknown), which keeps such cells from being
        // overwritten.
        foreach (var (i, c) in cells)
            if (i < 0 || i >= Cells || c == null || c.Length != 4 || !ValueAllowed(c)
                || c.SequenceEqual(current[i]) || !ToMK(current[i]).Editable)
                return null;
        // Rebuilds the 504 data bytes in cell order, taking the replacement where given and the
        // current bytes elsewhere. Cell k lands at body offset 7 + 4k, e.g. cell 3 at bytes 19-22.
        var d = new List<byte>(DataLen);
        for (int k = 0; k < Cells; k++)
            d.AddRange(cells.TryGetValue(k, out var c) ? c : current[k]);
        // 7-byte head plus 504 data bytes is 511. Pad appends the 8 zero bytes that make 519.
        var body = Pad(Head(CmdWrite, lt).Concat(d));
        // Runs the send guard on the finished body as well, so WriteBody never returns something
        // Send would refuse.
        return GuardBody(body, writable) ? body : null;
    }

    /// <summary>和类自己的发送白名单求交。</summary>
    public static bool GuardBody(byte[] b, ICollection<int> writable)
    {
        // Length must be exactly 519, and the command byte must be allowed and not on the
        // forbidden list.
        if (b == null || b.Length != BodyLen || !Allowed.Contains(b[0]) || Forbidden.Contains(b[0]))
            return false;
        // Each command must match its canonical form. Info must equal InfoBody. A read must equal
        // ReadBody for that layer, which also forces every data byte to 0. A write needs a
        // writable layer below 8, the exact write head, and zero in the last 8 bytes. Write data
        // itself is not inspected here.
        return b[0] switch
        {
            CmdInfo => b.SequenceEqual(InfoBody()),
            CmdRead => b[1] < MaxLT && b.SequenceEqual(ReadBody(b[1])),
            CmdWrite => writable.Contains(b[1]) && b[1] < MaxLT && b.Take(HeadLen).SequenceEqual(Head(CmdWrite, b[1]))
                && b.Skip(HeadLen + DataLen).All(x => x == 0),
            _ => false,
        };
    }

    // ============================ 回包读取 ============================

    /// <summary>
    /// 回包里把整张键位表拿出来:content[0] = 命令字节,c1 = 层号,c5 = 数据长度 504;
    /// 不是这个形状返回 null。回显的层号必须等于请求的(别把旧回包当新的)。
    /// </summary>
    public static byte[][] LayerData(byte[] r, int lt)
    {
        // The reply needs at least 511 bytes, and its first 7 must echo the read head for lt,
        // including the layer byte and the 0xF8 byte. A reply left over from another layer or
        // command is therefore rejected.
        if (r == null || r.Length < HeadLen + DataLen
            || !r.Take(HeadLen).SequenceEqual(Head(CmdRead, lt))) return null;
        // Splits the data into 126 separate 4-byte arrays, cell i from offset 7 + 4i.
        return Enumerable.Range(0, Cells)
            .Select(i => r.Skip(HeadLen + 4 * i).Take(4).ToArray()).ToArray();
    }

    /// <summary>回包里的型号字段(只印证回包来自这类键盘)。</summary>
    public static byte[] Psd(byte[] r) =>
        r != null && r.Length >= HeadLen + 6 && r.Take(HeadLen).SequenceEqual(InfoHead)
            ? r.Skip(HeadLen).Take(6).ToArray() : null;

    /// <summary>
    /// Big-endian: {7,0,0,4} gives 0x07000004. A null or wrong-length input gives uint.MaxValue.
    /// </summary>
    public static uint U32(byte[] c) =>
        c == null || c.Length != 4 ? uint.MaxValue :
        (uint)c[0] << 24 | (uint)c[1] << 16 | (uint)c[2] << 8 | c[3];

    /// <summary>这个值允许出现在按键格里吗。</summary>
    public static bool ValueAllowed(byte[] c)
    {
        // The explicit forbidden set is checked before the per-type rules.
        if (c == null || c.Length != 4 || ForbiddenValues.Contains(U32(c))) return false;
        // Only types 0 and 2 may be written. Type 0 needs byte 2 = 0, plus either a key byte of
        // 4..0xE7 or, with key byte 0, a non-zero modifier byte: {0,2,0,0} passes, {0,0,0,1}
        // fails. Type 2 needs byte 1 = 0 and a non-zero 16-bit code.
        return c[0] switch
        {
            0 => c[2] == 0 && (c[3] == 0 ? c[1] != 0 : c[3] >= 4 && !(c[3] > 0xE7)),
            2 => c[1] == 0 && (c[2] != 0 || c[3] != 0),
            _ => false,
        };
    }

    /// <summary>4 字节编码 → 通用键位。</summary>
    public static MKKey ToMK(byte[] c)
    {
        // Malformed input decodes as Unknown with code 0xFF, which callers treat as not editable.
        if (c == null || c.Length != 4) return new MKKey(MK.Unknown, 0xFF);
        switch (c[0])
        {
            case 0:
                // A type-0 cell with a non-zero third byte is not a plain key combination here.
                if (c[2] != 0) return new MKKey(MK.Unknown, 0);
                byte em = c[1];
                byte ek = c[3];
                // Folds a HID modifier usage (0xE0-0xE7) into the modifier byte: key 0xE1 sets bit
                // 1 (em |= 2), so {0,0,0,0xE1} decodes like {0,2,0,0}.
                if (ek is >= 0xE0 and <= 0xE7) { em |= (byte)(1 << (ek - 0xE0)); ek = 0; }
                // The exact pattern 00 00 00 01 is the Fn key. With modifiers set, key byte 1
                // falls through to Unknown.
                if (ek == 0x01 && em == 0) return new MKKey(MK.Func, 0);        // FN(00 00 00 01)
                // Key bytes 1-3 and anything above 0xE7 have no plain-key meaning.
                if (ek is >= 1 and <= 3 || ek >= 0xE8) return new MKKey(MK.Unknown, 0);
                // All-zero is the empty cell; otherwise modifier byte and key byte form the key.
                return em == 0 && ek == 0 ? MKKey.Empty : new MKKey(MK.Key, em, ek);
            case 2:
                // Media code is bytes 2-3 big-endian: {2,0,1,0x92} gives 402. Byte 1 must be 0 and
                // the code non-zero.
                if (c[1] != 0 || (c[2] == 0 && c[3] == 0)) return new MKKey(MK.Unknown, 2);
                return MKKey.Media(c[2] << 8 | c[3]);
            // Type 13 decodes as Func and type 3 as Light. Any other type byte becomes Unknown
            // carrying that byte.
            case 13:
                return new MKKey(MK.Func, c[1]);
            case 3:
                return new MKKey(MK.Light, c[3]);
            default:
                return new MKKey(MK.Unknown, c[0]);
        }
    }

    /// <summary>通用键位 → 4 字节编码。旧格本来就这个含义就原样保留,其余取规范写法。</summary>
    public static byte[] FromMK(MKKey k, byte[] old)
    {
        // If the old cell already means k, its exact bytes are kept. A cell stored as {0,0,0,0xE1}
        // stays that way instead of being rewritten as {0,2,0,0}.
        if (old != null && old.Length == 4 && k.Editable && ToMK(old) == k)
            return old.ToArray();
        byte[] c;
        switch (k.Type)
        {
            case MK.Key:
                // Code1 holds the modifier bits and Code2 the key usage. A modifier usage is
                // folded into a bit, as in ToMK.
                byte em = k.Code1, ek = k.Code2;
                if (ek is >= 0xE0 and <= 0xE7) { em |= (byte)(1 << (ek - 0xE0)); ek = 0; }
                // Nothing pressed cannot be encoded, because an all-zero cell is not an allowed
                // value.
                if (em == 0 && ek == 0) return null;
                c = new byte[] { 0, em, 0, ek };
                break;
            case MK.Media:
                // Code1 is the low byte and Code2 the high byte: 402 becomes {2,0,1,0x92}.
                int u = k.Code1 | k.Code2 << 8;
                if (u == 0) return null;
                c = new byte[] { 2, 0, (byte)(u >> 8), (byte)(u & 0xFF) };
                break;
            // Func, Light, Disabled and other types have no encoding here and return null.
            default: return null;
        }
        // The canonical bytes still have to pass ValueAllowed: Key(1) builds {0,0,0,1}, which is
        // rejected.
        return ValueAllowed(c) ? c : null;
    }

    // ============================ 键位表身份核对 ============================

    /// <summary>
    /// 默认层是不是键位图这张 QWERTY:绝大部分槽要能编回一样的字节,键号要对上。
    /// 不给键号配表(Slots 里没出现的格)一律不算,核对率按这个数除。
    /// </summary>
    public static string Check(byte[][] layer, (int, int)[] keys)
    {
        // Returns null when the layer matches, otherwise a message for the user.
        if (layer == null || layer.Length != Cells) return "默认层长度不对";
        int hit = 0, n = 0;
        foreach (var (s, key) in keys)
        {
            // Skips the Fn marker (-1), placeholder 0 keys and slots outside the table.
            if (key <= 0 || s >= Cells) continue;
            n++;
            // Modifier usages are compared as modifier bits, because ToMK folds them: usage 225 is
            // compared as MKKey(Key, 2).
            var code = key is >= 0xE0 and <= 0xE7 ? new MKKey(MK.Key, (byte)(1 << (key - 0xE0))) : MKKey.Key(key);
            if (ToMK(layer[s]) == code) hit++;
        }
        // At least 90% must match. R87Keys has 86 scorable slots, so 78 hits pass (780 >= 774) and
        // 77 fail.
        if (n == 0 || hit * 10 < n * 9)
            return $"WIN 默认层只对上 Peldera 键表 {hit}/{n} 个键(要 ≥ 90%),键号对不准";
        // The Escape slot (usage 41) must hold exactly 00 00 00 29, not just decode equal to it.
        foreach (var (s, key) in keys)                     // 关键格单独再核一次(Esc 坏了就别写)
        {
            if (key == 41 && !layer[s].SequenceEqual(new byte[] { 0, 0, 0, 41 })) return "Esc 格不是 Esc";
        }
        // Every -1 slot must decode as Func, or the key table is taken to belong to a different
        // layout.
        foreach (var (s, key) in keys)
            if (key == -1 && ToMK(layer[s]).Type != MK.Func) return $"Fn 格({s})不是 Fn";
        return null;
    }

    /// <summary>
    /// Turns a flat list into (slot, key) pairs; an odd trailing value would be dropped.
    /// </summary>
    static (int, int)[] Pairs(params int[] a) =>
        Enumerable.Range(0, a.Length / 2).Select(i => (a[2 * i], a[2 * i + 1])).ToArray();

    /// <summary>
    /// A fresh array of board descriptions on each access, in Specs order.
    /// </summary>
    public static MiscBoardInfo[] Boards => Specs.Select(s => s.Info).ToArray();

    // ============================ 自测 ============================

    internal static int? KeyOf((int, int)[] ks, int s)
    {
        // Returns the key of the first pair with that slot, or null when the slot is absent.
        foreach (var (a, b) in ks) if (a == s) return b;
        return null;
    }

    /// <summary>报文 / 组包 / 键码编解码自测。</summary>
    public static System.Collections.Generic.List<string> SelfTest()
    {
        // Local helpers: hex of at most the first 16 bytes, null-aware equality, and an
        // int-to-byte array builder.
        string Hex(byte[] a) => a == null ? "nil" : string.Join(" ", a.Take(16).Select(x => x.ToString("X2")));
        bool Eq(byte[] a, byte[] b) => a != null && a.SequenceEqual(b);
        byte[] B(params int[] x) => x.Select(v => (byte)v).ToArray();

        var err = new System.Collections.Generic.List<string>();
        // Same writable set as the first two specs, so layer 4 writes are allowed here.
        var writable = new[] { 0, 1, 4, 5 };
        // 读包 / 型号包
        var rd = ReadBody(5);
        if (rd == null || rd.Length != BodyLen ||
            !Eq(rd.Take(8).ToArray(), B(131, 5, 0, 1, 0, 248, 1, 0)) || rd.Skip(7).Any(x => x != 0))
            err.Add("读层包 " + Hex(rd));
        if (!Eq(InfoBody().Take(8).ToArray(), B(130, 1, 0, 1, 0, 6, 0, 0)) || InfoBody().Length != BodyLen)
            err.Add("读型号包");
        // 写包组
        var cur = Enumerable.Range(0, Cells).Select(_ => new byte[4]).ToArray();
        Dictionary<int, byte[]> C(int k, byte[] c) => new() { [k] = c };
        foreach (var (s, key) in R87Keys)
            if (key > 0) cur[s] = key is >= 0xE0 and <= 0xE7 ? B(0, 1 << (key - 0xE0), 0, 0) : B(0, 0, 0, key);
        // Adds cells the write must keep or respect: Fn at 59, a media code at 78, and a type-7
        // cell at 10 that is not editable and must pass through unchanged.
        cur[59] = B(13, 0, 0, 0); cur[78] = B(2, 0, 1, 0x92); cur[10] = B(7, 0, 0, 4);
        // Changes cell 3 on layer 4. The checks below find it at body offset 19, cell 0 (Esc) at
        // 7, cell 59 at 243 and cell 10 at 47.
        var wr = WriteBody(4, cur, C(3, B(0, 0, 0, 4)), writable);
        if (wr == null) { err.Add("写层包组不出"); return err; }
        if (wr.Length != BodyLen || !Eq(wr.Take(7).ToArray(), B(3, 4, 0, 1, 0, 248, 1))
            || !Eq(wr[7..11], B(0, 0, 0, 41)) || !Eq(wr[19..23], B(0, 0, 0, 4))
            || !Eq(wr[243..247], B(13, 0, 0, 0)) || !Eq(wr[47..51], B(7, 0, 0, 4))
            || wr.Skip(511).Any(x => x != 0)) err.Add("写层包 " + Hex(wr));

        // Digest of the whole packet, compared with SelfTestWriteHash.
        long dg = 0; foreach (byte x in wr) dg = (dg * 31 + x) % 1000003L;
        if (dg != SelfTestWriteHash) err.Add($"写层包摘要 {dg}(Mac 应一致)");
        // 白名单
        if (!GuardBody(wr, writable)
            || !GuardBody(rd, writable)
            || !GuardBody(InfoBody(), writable)) err.Add("合法包被拒");
        // Every forbidden command, plus 0x55 and 7, must be refused even with an otherwise valid
        // body.
        foreach (byte cmd in new byte[] { 4, 5, 6, 8, 10, 11, 12, 13, 17, 18, 0x84, 0x85, 85, 7 })
        {
            var b = (byte[])wr.Clone(); b[0] = cmd;
            if (GuardBody(b, writable)) err.Add($"命令 {cmd:X2} 没拦");
        }
        // Mutations that must each fail the guard: read-only layer 2, read of layer 8, non-zero
        // third head byte, non-zero tail, lengths 518 and 520, and a read body carrying data.
        var b2 = (byte[])wr.Clone(); b2[1] = 2;
        if (GuardBody(b2, writable)) err.Add("只读层 FN2 写没拦");
        var rd2 = (byte[])rd.Clone(); rd2[1] = 8;
        if (GuardBody(rd2, writable)) err.Add("层 8 读没拦");
        var h = (byte[])wr.Clone(); h[2] = 1;
        if (GuardBody(h, writable)) err.Add("配置号 ≠ 0 没拦");
        var t = (byte[])wr.Clone(); t[515] = 90;
        if (GuardBody(t, writable)) err.Add("尾部不是 0 没拦");
        if (GuardBody(wr.Take(518).ToArray(), writable)
            || GuardBody(wr.Concat(new byte[1]).ToArray(), writable)) err.Add("长度不对没拦");
        var rdp = (byte[])rd.Clone(); rdp[100] = 1;
        if (GuardBody(rdp, writable)) err.Add("读包带数据没拦");
        // With writable {0,1}, as for the third spec, a layer-4 write is refused.
        if (GuardBody(wr, new[] { 0, 1 })) err.Add("R98 写 MAC 层没拦");
        if (ReadBody(8) != null || ReadBody(-1) != null) err.Add("读层越界组出了包");
        if (WriteBody(2, cur, C(3, B(0, 0, 0, 4)), writable) != null) err.Add("只读层组出了写包");
        if (WriteBody(0, cur, C(126, B(0, 0, 0, 4)), writable) != null) err.Add("键号越界组出了写包");
        if (WriteBody(0, cur[..125], C(3, B(0, 0, 0, 4)), writable) != null) err.Add("整层长度不对组出了写包");
        if (WriteBody(0, cur, C(3, B(7, 0, 0, 4)), writable) != null) err.Add("AllReset 能写进去");
        // Each value must fail ValueAllowed and also make WriteBody return null.
        foreach (var bad in new[]
            { B(7,0,0,5), B(8,9,0,1), B(3,0,0,1), B(13,0,0,0), B(0,0,0,1), B(0,0,0,0), B(0x10,0,0,1),
              B(6,1,0,0), B(1,1,1,0), B(0,0,1,4), B(2,1,0,0xe9) })
        {
            if (ValueAllowed(bad) || WriteBody(0, cur, C(3, bad), writable) != null)
                err.Add("值 " + Hex(bad) + " 没拦");
        }
        // The Fn cell cannot be overwritten, the media cell can, and cell 3 already holding 0x39
        // does not count as a change.
        if (WriteBody(0, cur, C(59, B(0, 0, 0, 4)), writable) != null) err.Add("Fn 格能被覆盖");
        if (WriteBody(0, cur, C(78, B(0, 0, 0, 4)), writable) == null) err.Add("媒体键格不能改");
        if (WriteBody(0, cur, C(3, B(0, 0, 0, 0x39)), writable) != null) err.Add("没变的格也算改动");
        // 回包解析
        var rep = Head(CmdRead, 4).Concat(cur.SelectMany(x => x)).Concat(new byte[8]).ToArray();
        var ld = LayerData(rep, 4);
        if (ld == null || !ld.Zip(cur).All(z => z.First.SequenceEqual(z.Second))) err.Add("读层回包解析");
        if (LayerData(rep, 0) != null) err.Add("层号不对的回包被认了");
        // Zeroing byte 5 breaks the head echo; a 510-byte reply is shorter than the 511 required.
        var rep2 = (byte[])rep.Clone(); rep2[5] = 0;
        if (LayerData(rep2, 4) != null) err.Add("长度回显不对被认了");
        if (LayerData(rep.Take(510).ToArray(), 4) != null) err.Add("短包被认了");
        // Psd accepts a reply starting with InfoHead and rejects one whose first byte is the read
        // command.
        if (!Eq(Psd(InfoHead.Concat(B(10, 0, 0, 0, 0, 0x15)).ToArray()), B(10, 0, 0, 0, 0, 0x15))
            || Psd(B(131).Concat(InfoHead.Skip(1)).Concat(B(1, 2, 3, 4, 5, 6)).ToArray()) != null) err.Add("psd 解析");
        // 键码编解码
        foreach (var (code, key) in new[] { (B(0, 0, 0, 4), MKKey.Key(4)), (B(0, 2, 0, 0), new MKKey(MK.Key, 2)),
                                            (B(0, 1, 0, 6), MKKey.Key(6, 1)), (B(0, 10, 0, 33), MKKey.Key(33, 10)),
                                            (B(2, 0, 0, 226), MKKey.Media(226)), (B(2, 0, 1, 0x92), MKKey.Media(402)),
                                            (B(2, 0, 2, 0x9f), MKKey.Media(671)) })
            if (ToMK(code) != key || !Eq(FromMK(key, B(0, 0, 0, 41)), code)) err.Add("编码 " + Hex(code));
        // A modifier stored as usage 0xE1 keeps that form when the old cell is passed back.
        if (ToMK(B(0, 0, 0, 0xE1)) != new MKKey(MK.Key, 2) || !Eq(FromMK(new MKKey(MK.Key, 2), B(0, 0, 0, 0xE1)), B(0, 0, 0, 0xE1)))
            err.Add("E0~E7 写法来回不一致");
        if (!Eq(FromMK(MKKey.Key(0xE0), B(0, 0, 0, 4)), B(0, 1, 0, 0))) err.Add("修饰键 HID 码没转成修饰位");
        var fn = ToMK(B(13, 0, 0, 0));
        if (fn.Type != MK.Func || ToMK(B(13, 1, 0, 0)).Type != MK.Func || ToMK(B(0, 0, 0, 1)).Type != MK.Func
            || ToMK(B(3, 0, 0, 2)) != new MKKey(MK.Light, 2) || ToMK(B(0, 0, 0, 0)) != MKKey.Empty) err.Add("特殊键解码");
        foreach (var b in new[] { B(7,0,0,4), B(8,9,1,0), B(1,1,1,0), B(5,1,0,0), B(6,1,0,0), B(0x10,0,0,1),
                                  B(0x16,0,0,0), B(0,0,1,4), B(2,1,0,1), B(2,0,0,0), B(0,0,0,2), B(0,0,0) })
        { var m = ToMK(b); if (m.Editable) err.Add("特殊键 " + Hex(b) + " 被当成可改"); }
        if (FromMK(MKKey.Disabled, B(0, 0, 0, 4)) != null || FromMK(new MKKey(MK.Func, 0), B(0, 0, 0, 4)) != null
            || FromMK(MKKey.Media(0), B(0, 0, 0, 4)) != null || FromMK(new MKKey(MK.Light, 1), B(0, 0, 0, 4)) != null
            || FromMK(MKKey.Key(1), B(0, 0, 0, 4)) != null) err.Add("禁用 / Fn / 宏能编码了");
        // Sweep over types 0 and 2, several second-byte values and every last byte. Each editable
        // decode must re-encode to the same bytes with itself as the old cell. Except for folded
        // modifier usages, it must also do so from the unrelated old cell {9,9,9,9}.
        foreach (byte kt in new byte[] { 0, 2 })
            foreach (byte kv in new byte[] { 0, 1, 2, 0x0a, 0x80 })
                for (int b3 = 0; b3 < 256; b3++)
                {
                    var cd = new byte[] { kt, kt == 2 ? (byte)0 : kv, kt == 2 ? kv : (byte)0, (byte)b3 };
                    var m = ToMK(cd);
                    if (!m.Editable) continue;
                    if (!Eq(FromMK(m, cd), cd)) { err.Add("来回不一致 " + Hex(cd)); break; }
                    if (b3 is >= 0xE0 and <= 0xE7 && kt != 2) continue;
                    if (!Eq(FromMK(m, B(9, 9, 9, 9)), cd)) { err.Add("规范写法不一致 " + Hex(cd)); break; }
                }
        // 键位表身份核对
        var ok = Check(cur, R87Keys);
        if (ok != null) err.Add("默认层核对误报:" + ok);
        var cur2 = cur.Select(x => (byte[])x.Clone()).ToArray(); cur2[59] = B(0, 0, 0, 4);
        if (Check(cur2, R87Keys) == null) err.Add("Fn 不对没拦");
        var cur3 = cur.Select(x => (byte[])x.Clone()).ToArray();
        foreach (int s in new[] { 7, 13, 19, 25, 31, 37, 43, 49, 55 }) cur3[s] = B(0, 0, 0, 4);
        if (Check(cur3, R87Keys) == null) err.Add("对上率不够没拦");
        var cur4 = cur.Select(x => (byte[])x.Clone()).ToArray(); cur4[0] = B(0, 0, 0, 0x2b);
        if (Check(cur4, R87Keys) == null) err.Add("Esc 不对没拦");
        // 键表常量
        if (!(KeyOf(T75Keys, 0) == 41 && KeyOf(T75Keys, 12) == 58 && KeyOf(T75Keys, 35) == 44 && KeyOf(T75Keys, 59) == -1
              && KeyOf(T75Keys, 95) == 79 && T75Keys.Length == 82)) err.Add("T75 槽号表");
        if (!(KeyOf(R87Keys, 6) == 58 && KeyOf(R87Keys, 81) == 40 && KeyOf(R87Keys, 94) == 82 && KeyOf(R87Keys, 101) == 79
              && KeyOf(R87Keys, 78) == 0 && R87Keys.Length == 88)) err.Add("R87 Pro RF 槽号表");
        if (!(KeyOf(R98Keys, 6) == 58 && KeyOf(R98Keys, 10) == 29 && KeyOf(R98Keys, 112) == 88 && KeyOf(R98Keys, 59) == -1
              && R98Keys.Length == 99)) err.Add("R98 槽号表");
        // Per spec: unique in-range slots, title and id form, pause equal to the id, a 6-byte psd,
        // report ID 6 or 9, no writable Fn2/Tap layer, and Registered consistent with Confidence.
        foreach (var s in Specs)
        {
            if (s.Keys.Select(k => k.Item1).Distinct().Count() != s.Keys.Length || s.Keys.Any(k => k.Item1 >= Cells || k.Item1 < 0))
                err.Add(s.Info.Id + " 槽号重复 / 越界");
            if (!s.Info.Title.EndsWith("(实验)") || s.Info.Id.Contains("-factory") || s.Info.Id.Contains("-before-") || s.Info.Id.Contains('/'))
                err.Add(s.Info.Id + " 标题 / id");
            if (s.Info.Pause.Length != 1 || s.Info.Pause[0] != s.Info.Id || s.Psd.Length != 6
                || (s.Rid != 6 && s.Rid != 9)) err.Add(s.Info.Id + " pause / psd / rid");
            if (s.Writable.Any(l => l is 2 or 3 or 6 or 7)) err.Add(s.Info.Id + " FN2 / Tap 不该可写");
            if (s.Info.Registered != (s.Info.Confidence >= 55)) err.Add(s.Info.Id + " 把握 / 注册不一致");
        }
        if (Specs.Select(s => s.Info.Id).Distinct().Count() != Specs.Length) err.Add("id 重复");
        // Drivers must correspond one to one with the registered specs.
        if (Drivers.Length != Specs.Count(s => s.Info.Registered)) err.Add("drivers 数量");
        return err;
    }

    /// <summary>
    /// 连接层:走 feature 报告,带 Report ID;每个命令等带数据的回包,收不到最多重发 3 次。
    /// </summary>
    private sealed class Core : IMiscCore, IDisposable
    {
        /// <summary>
        /// Spec this connection talks to; it fixes report ID, expected psd, writable layers and
        /// slot table.
        /// </summary>
        readonly RkBySpec spec;
        readonly MiscHid hid;
        /// <summary>
        /// Stays 0 until Probe succeeds. ReadLayer then allows up to MaxLT, and Write refuses every
        /// layer.
        /// </summary>
        int layers;      // 这台键盘实际有几张键位表
        System.Action<string> log = _ => { };
        DateTime lastWrite = DateTime.MinValue;

        public Core(RkBySpec s) { spec = s; hid = new MiscHid(s.Info); }

        public System.Action<string> Log
        {
            get => log;
            // Null is replaced by a no-op; the same delegate is handed to the HID layer.
            set { log = value ?? (_ => { }); hid.Log = log; }
        }

        public int SettleMs => 500;

        public void Open() => hid.Open();
        public void Dispose() => hid.Dispose();

        /// <summary>发带 Report ID 的 511 字节 feature 报告(整包的前 511 字节)。</summary>
        void Send(byte[] body)
        {
            if (!GuardBody(body, spec.Writable)) throw OnboardException.Refused("包不在白名单里,不发");
            hid.SetFeature(body.Take(BodyLen - 8).ToArray(), spec.Rid);
        }

        /// <summary>发一个操作包并等带数据的回包;回包不对就再发,最多 3 次。</summary>
        byte[] Ask(byte[] body, string what, Func<byte[], bool> parse)
        {
            // Up to three attempts: send, wait 30 ms, read a 511-byte feature report with the same
            // report ID. A reply the predicate accepts is returned; otherwise wait 50 ms and
            // resend. After three misses it throws Timeout.
            for (int tries = 0; tries < 3; tries++)
            {
                Send(body);
                MiscHid.Pump(30);
                var r = hid.GetFeature(BodyLen - 8, spec.Rid);
                if (parse(r)) return r;
                MiscHid.Pump(50);
            }
            throw OnboardException.Timeout(what);
        }

        byte[][] ReadLT(int lt)
        {
            // An out-of-range layer is refused before anything is sent.
            var body = ReadBody(lt) ?? throw OnboardException.Refused($"层号 {lt} 越界");
            // The predicate checks the reply shape and layer echo; the accepted reply is then
            // parsed again for the return value.
            var layer = LayerData(Ask(body, $"读第 {lt + 1} 张键位表", x => LayerData(x, lt) != null), lt);
            return layer;
        }

        /// <summary>
        /// Any failure counts as "no such table"; Probe uses this to find where the tables end.
        /// </summary>
        byte[][] TryReadLT(int lt) { try { return ReadLT(lt); } catch { return null; } }

        public MiscProbe Probe()
        {
            // The model reply must carry exactly this spec's psd, otherwise the device is refused.
            // The hex form is used in messages and as firmware text.
            var psd = Psd(Ask(InfoBody(), "读型号", x => Psd(x) != null));
            var name = string.Concat(psd.Select(x => x.ToString("x2")));
            if (!psd.SequenceEqual(spec.Psd))
                throw OnboardException.Refused("型号回包 " + name + " 不是 " + spec.Info.Title);
            int n = 0, boardLayers = 0; byte[][] wl = null;
            // Reads tables upward from 0 until one fails, keeping table 0 for the layout check.
            // One more table is then tried, and a success after the gap means the read was
            // unreliable.
            while (n < MaxLT && TryReadLT(n) is { } l) { if (n == 0) wl = l; n++; }
            // 读不到一张后再下一张又能读到:表没读全,不按"没有这张表"认
            if (n > 0 && n + 1 < MaxLT && TryReadLT(n + 1) != null)
                throw OnboardException.Refused($"键位表读得断断续续(第 {n + 1} 张读不到、后面的又读得到),不开放");
            // The count must be one the spec knows, e.g. 2, 4 or 8 for the spec with report ID 6
            // and only 8 for the others. Zero tables is never listed, so Check below always gets
            // table 0.
            if (!((IList<int>)spec.LayerCounts).Contains(n))     // 层数必须认得
                throw OnboardException.Refused($"只读到 {n} 张键位表,层数探测不出来,不开放写进键盘");
            var err = Check(wl, spec.Keys);
            if (err != null) throw OnboardException.Refused(err);
            // The layer count is stored only after every check has passed; Write depends on it.
            layers = n;
            boardLayers = n;
            var slots = new Dictionary<int, int>();
            // Every slot in the table maps to itself; the key value is not used.
            foreach (var (s, k) in spec.Keys) if (s < Cells) slots[s] = s;
            Log($"[写进键盘] {spec.Info.Title} psd {name},{boardLayers} 张键位表");
            return new MiscProbe
            {
                Firmware = "psd " + name, Serial = hid.Serial,
                Profiles = 1, CurrentProfile = 0,
                LayerNames = LayerNames.Take(boardLayers).ToArray(),
                Slots = slots, Info = psd,
            };
        }

        public byte[][] ReadLayer(int profile, int layer)
        {
            // Profile 0 is the only profile. Before Probe the limit is MaxLT, afterwards the
            // detected count.
            if (profile != 0 || layer < 0 || layer >= (layers > 0 ? layers : MaxLT))
                throw OnboardException.Refused($"配置 {profile + 1} 层 {layer + 1} 不存在");
            var target = layer;
            return ReadLT(target);
        }

        /// <summary>
        /// Returns null; identity checking happens in Probe instead.
        /// </summary>
        public byte[][] ReadDefaults(int profile, int layer) => null;    // 表身份核对在 Probe 里做
        public System.Collections.Generic.Dictionary<string, byte[]> ReadExtra() =>
            new System.Collections.Generic.Dictionary<string, byte[]>();

        public void Write(int profile, int layer, System.Collections.Generic.Dictionary<int, byte[]> cells,
            byte[][] current)
        {
            // Requires a successful Probe, because layers is 0 until then.
            if (profile != 0 || layer < 0 || layer >= layers)
                throw OnboardException.Refused($"配置 {profile + 1} 层 {layer + 1} 不存在");
            // The layer must also be in the spec's writable list; WriteBody checks this again.
            if (!((IList<int>)spec.Writable).Contains(layer))
                throw OnboardException.Refused(LayerNames[layer] + " 只读,不写");
            // Null from WriteBody means some cell failed its checks, and the whole write is
            // refused.
            var body = WriteBody(layer, current, cells, spec.Writable)
                ?? throw OnboardException.Refused("写入内容没过检查(越界 / 特殊键 / 不允许的键值),不写");
            // Keeps at least 200 ms between consecutive writes by pumping for the remainder.
            var wait = 200 - (int)(DateTime.UtcNow - lastWrite).TotalMilliseconds;
            if (wait > 0) MiscHid.Pump(wait);
            Send(body);
            lastWrite = DateTime.UtcNow;
            Log($"[写进键盘] 写 {LayerNames[layer]}(改 {cells.Count} 格,整层 {DataLen} 字节)");
            // Waits 250 ms after the write before returning to the caller.
            MiscHid.Pump(250);
        }

        /// <summary>
        /// Both converters delegate to the static codec, so Core and the self-test use identical
        /// encoding rules.
        /// </summary>
        public MKKey ToMK(byte[] raw) => MiscRkBy.ToMK(raw);
        public byte[] FromMK(MKKey k, byte[] old) => MiscRkBy.FromMK(k, old);
    }
}
