/*
 * Builds and checks the 64-byte frames for three commands: 0x82 reads info, 0x83 reads key values
 * of a layer, and 0x03 writes them. Packet returns null for any frame outside a fixed set of
 * shapes. Reply hands back the payload only when the incoming header echoes the request. The
 * session sends only what Packet builds and takes only what Reply accepts. SelfTest runs both
 * against hand-made frames.
 */
using System.Buffers.Binary;
namespace DeviceBattery;

internal static partial class WelnoraByv3
{
    public const byte CmdInfo = 0x82;
    public const byte CmdRead = 0x83;
    public const byte CmdWrite = 0x03;
    /// <summary>
    /// Nine keys per frame fit the 56 data bytes before the checksum: 9 × 2-byte IDs make 18 bytes
    /// for a read, and 9 × 6 bytes make 54 for a write.
    /// </summary>
    public const int PerPacket = 9;

    // 这些命令一律不发;只用 0x82 / 0x83 / 0x03。
    public static readonly HashSet<byte> Forbidden = [0x11, 0x10, 0x04, 0x05, 0x06, 0x0d, 0x12, 0x13, 0x15, 0x16, 0x19, 0x1a, 0x20, 0x22, 0x94, 0x98, 0x08, 0x85, 0x92, 0x90, 0x9a];

    /// <summary>组 64 字节包:byte0=rid,1=cmd,2=param,4=01,5=00,6=数据长度,7 起是数据,最后一字节是校验。
    /// 0x82 只认参数 1 / 2 且 6 字节全 0;0x83 层号 ≤7,最多 9 个 2 字节键号;
    /// 0x03 层号 ≤7,每键 6 字节(键号 2B + 键值 4B),最多 9 个,键值首字节须为 0 或 2、不能全 ff 且须可编辑。</summary>
    public static byte[]? Packet(byte rid, byte cmd, byte param, byte[] data)
    {
        // Report ID 0 is refused, and commands in Forbidden are turned away first. The switch
        // below admits only the three named commands.
        if (rid == 0 || Forbidden.Contains(cmd) || data is null) return null;
        switch (cmd)
        {
            case CmdInfo:
                if (param is not (1 or 2) || data.Length != 6 || data.Any(x => x != 0)) return null;
                break;
            case CmdRead:
                if (param > 7 || data.Length is 0 or > 18 || data.Length % 2 != 0) return null;
                break;
            case CmdWrite:
                if (param > 7 || data.Length is 0 or > 54 || data.Length % 6 != 0) return null;
                for (var i = 0; i < data.Length; i += 6)
                {
                    var e = data[(i + 2)..(i + 6)];
                    // e is the 4-byte key value after the 2-byte key ID. A value that starts with
                    // anything but 0 or 2, is all ff, or fails Editable blocks the whole frame.
                    if (e[0] is not (0 or 2) || e.All(x => x == 0xff) || !WelnoraU32.Editable(e)) return null;
                }
                break;
            default:
                return null;
        }

        var f = new byte[64];
        f[0] = rid;
        f[1] = cmd;
        f[2] = param;
        f[4] = 0x01;
        f[5] = 0x00;
        f[6] = (byte)data.Length;
        data.CopyTo(f, 7);
        var s = rid;
        // s is a byte, so the sum wraps mod 256, and f[63] makes bytes 0 to 63 add up to 255 mod
        // 256. Example: the SelfTest read frame sums to 152, so f[63] = 103.
        for (var i = 1; i <= 62; i++) s += f[i];
        f[63] = (byte)(0xff - s % 256);
        return f;
    }

    /// <summary>回包合法:长度 ≥62,ID=cmd,参数=param,字节 3=01、4=00。
    /// 偏移 1 时 byte0 须等于 rid(回包前面带 report ID)。</summary>
    public static byte[]? Reply(byte[] r, byte cmd, byte param, byte rid)
    {
        // Offset 1 is tried first, for frames that keep the report ID in byte 0; offset 0 covers
        // frames without it. The 56 returned bytes start at off+6, which is byte 7 when the ID is
        // present, the same place data sits in a request.
        foreach (var off in new[] { 1, 0 })
        {
            if (r.Length < off + 62) continue;
            if (off == 1 && r[0] != rid) continue;
            if (r[off] == cmd && r[off + 1] == param && r[off + 3] == 0x01 && r[off + 4] == 0x00) return r[(off + 6)..(off + 62)];
        }
        return null;
    }

    /// <summary>键号转成 2 字节编号(高字节在前)。</summary>
    public static byte[] Ids(IEnumerable<int> slots) => slots.SelectMany(s => new[] { (byte)(s >> 8), (byte)(s & 0xff) }).ToArray();

    /// <summary>不碰 USB,用假包检查组包和回包检查。返回空表示通过。</summary>
    public static List<string> SelfTest()
    {
        bool E(byte[]? x, byte[] y) => x is not null && x.AsSpan().SequenceEqual(y);
        var bad = new List<string>();
        // 读层 4 的键 1、2
        var r = Packet(9, CmdRead, 4, Ids([1, 2]));
        if (r is null) return ["BYv3 读包被拦"];
        var sum = 9; for (var i = 1; i <= 62; i++) sum += r[i];
        if (!E(r[..11], [9, CmdRead, 4, 0, 1, 0, 4, 0, 1, 0, 2]) || (r[63] + sum) % 256 != 255) bad.Add("BYv3 读包");
        // 写一个键
        var w = Packet(9, CmdWrite, 0, [0x00, 0x3a, 0x00, 0x00, 0x00, 0x04])?[..13];
        if (!E(w, [9, CmdWrite, 0, 0, 1, 0, 6, 0x00, 0x3a, 0x00, 0x00, 0x00, 0x04])) bad.Add("BYv3 写包");
        // 特殊键值一律拦
        if (Packet(9, CmdWrite, 0, [0x00, 0x01, 0x0d, 0x00, 0x00, 0x00]) is not null ||
            Packet(9, CmdWrite, 0, [0x00, 0x01, 0xff, 0xff, 0xff, 0xff]) is not null ||
            Packet(9, CmdWrite, 0, [0x00, 0x01, 0x03, 0x01, 0x01, 0x00]) is not null) bad.Add("BYv3 写特殊值没拦");
        // 层号越界、键数过多、长度不对
        if (Packet(9, CmdRead, 8, Ids([1])) is not null || Packet(9, CmdRead, 0, Ids(Enumerable.Range(1, 10))) is not null || Packet(9, CmdRead, 0, [0x01]) is not null) bad.Add("BYv3 读越界没拦");
        if (Packet(0, CmdRead, 0, Ids([1])) is not null) bad.Add("BYv3 report ID 0 没拦");
        // 0x82 只认参数 1 和 2
        if (Packet(9, CmdInfo, 1, new byte[6]) is null || Packet(9, CmdInfo, 0xf, new byte[6]) is not null) bad.Add("BYv3 0x82 白名单");
        foreach (var c in new byte[] { 0x11, 0x10, 0x04, 0x05, 0x06, 0x12, 0x13, 0x19, 0x94, 0x08, 0x00 })
            if (Packet(9, c, 0, [0x00, 1, 0, 0, 0, 4]) is not null) bad.Add($"BYv3 0x{c:X2} 没拦");
        // 回包:带和不带 report ID 两种
        var m = new byte[64]; m[0] = 9; m[1] = CmdRead; m[2] = 4; m[4] = 1; m[8] = 1; m[12] = 0x29;
        if (!E(Reply(m, CmdRead, 4, 9)?[..6], [0, 1, 0, 0, 0, 0x29]) || Reply(m, CmdRead, 5, 9) is not null || Reply(m[1..], CmdRead, 4, 9) is null) bad.Add("BYv3 回包");
        return bad;
    }
}
