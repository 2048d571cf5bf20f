/*
 * Builds and checks the 64-byte HID feature packets for the two command sets described below, and
 * converts between their 16-bit key codes and MKKey values. Row, Mask and Write return null for
 * out-of-range arguments rather than throwing. Allowed re-checks a finished packet byte by byte,
 * so a caller can gate every outgoing packet on it. IsReply pairs an incoming report with the
 * packet that caused it. Editable is the one range test shared by Write and Allowed, and ToMK
 * repeats the same two ranges, so changing it changes what can be written. SelfTest exercises all
 * of this offline, and Models lists the devices with their protocol version.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

// 两套 HID 命令，都是 64 字节 SetFeature 包，第 0 字节是会话号（1..254），其余补 0：
//   1.5.6（V156）：01 01 同步、03 01 L R 读行、05 02 00 R 读掩码、04 01 L R C 01 40 hi lo 写键
//   1.2.1（V121）：01 同步、20 01 L R 读行、21 L R C 01 40 hi lo 写键
// 层 0..3、行 0..15、列 0..31；只有可写的键码才会装出写包。

internal sealed record WelnoraPhotonModel(
    string Id,
    string Title,
    int Vid,
    int Pid,
    string Map,
    PhotonVer Ver,
    Func<string, bool>? Name,
    string[] Boards);

internal static class WelnoraPhoton
{
    /// <summary>
    /// The output is always exactly 64 bytes: input beyond 64 is dropped and the rest stays zero,
    /// which is what the trailing-zero checks in Allowed expect.
    /// </summary>
    public static byte[] Pad(params byte[] b)
    {
        var p = new byte[64];
        Array.Copy(b, p, Math.Min(64, b.Length));
        return p;
    }

    /// <summary>
    /// Any version other than V121 gets the three-byte form (sid, 01, 01), while V121 sends only
    /// (sid, 01). The session number is not range-checked here, only in Allowed.
    /// </summary>
    public static byte[]? Sync(PhotonVer v, byte sid) => v != PhotonVer.V121 ? Pad(sid, 0x01, 1) : Pad(sid, 0x01);
    public static byte[]? Row(PhotonVer v, byte sid, int layer, int row)
    {
        // An out-of-range layer or row yields null instead of a packet; V121 uses command 0x20 and
        // every other version uses 0x03.
        if (layer is < 0 or > 3 || row is < 0 or >= 16) return null;
        return v != PhotonVer.V121
            ? Pad(sid, 0x03, 0x01, (byte)layer, (byte)row)
            : Pad(sid, 0x20, 0x01, (byte)layer, (byte)row);
    }
    /// <summary>
    /// Has no version parameter and always builds the 05 02 form, which Allowed accepts only for
    /// versions other than V121.
    /// </summary>
    public static byte[]? Mask(byte sid, int row)
    {
        if (row is < 0 or >= 16) return null;
        return Pad(sid, 0x05, 0x02, 0x00, (byte)row);
    }
    public static byte[]? Write(PhotonVer v, byte sid, int layer, int row, int col, ushort value)
    {
        // The key code must also pass Editable, so for example 0x0000 or 0x4100 give null.
        if (layer is < 0 or > 3 || row is < 0 or >= 16 || col is < 0 or >= 32 || !Editable(value)) return null;
        // The code goes out high byte first: 0x50E9 becomes 0x50, 0xE9, as SelfTest checks byte
        // for byte.
        var hi = (byte)(value >> 8);
        var lo = (byte)(value & 0xFF);
        return v != PhotonVer.V121
            ? Pad(sid, 0x04, 0x01, (byte)layer, (byte)row, (byte)col, 0x01, 0x40, hi, lo)
            : Pad(sid, 0x21, (byte)layer, (byte)row, (byte)col, 0x01, 0x40, hi, lo);
    }

    // 包体里命令之后不是 0 的一律不许出去。
    public static bool Allowed(PhotonVer v, byte[] p)
    {
        // Z is true when every byte from index i to the end is zero; it is only called after the
        // null and length checks below.
        bool Z(int i) => p.Skip(i).All(x => x == 0);
        if (p == null || p.Length != 64 || p[0] < 1 || p[0] > 254) return false;
        // Byte 1 and the subcommand in byte 2 select the rule. Each rule bounds layer to at most
        // 3, row below 16 and column below 32, and demands zeros after the last used byte, so a
        // stray nonzero tail byte refuses the packet.
        if (v != PhotonVer.V121) return p[1] switch
        {
            0x01 when p[2] == 0x01 => Z(3),
            0x03 when p[2] == 0x01 => p[3] <= 3 && p[4] < 16 && Z(5),
            0x05 when p[2] == 0x02 => p[3] == 0 && p[4] < 16 && Z(5),
            0x04 when p[2] == 0x01 => p[3] <= 3 && p[4] < 16 && p[5] < 32 &&
                                      p[6] == 0x01 && p[7] == 0x40 && Editable((ushort)(p[8] << 8 | p[9])) && Z(10),
            _ => false,
        };
        // 1.2.1：读行 20、写键 21
        return p[1] switch
        {
            0x01 => Z(2),
            0x20 when p[2] == 0x01 => p[3] <= 3 && p[4] < 16 && Z(5),
            0x21 => p[2] <= 3 && p[3] < 16 && p[4] < 32 && p[5] == 0x01 && p[6] == 0x40 &&
                    Editable((ushort)(p[7] << 8 | p[8])) && Z(9),
            _ => false,
        };
    }

    /// <summary>
    /// r is the device report and p the packet that was sent; p must have at least five bytes.
    /// </summary>
    public static bool IsReply(PhotonVer v, byte[] r, byte[] p)
    {
        if (r.Length < 5 || r[0] != p[0] || r[1] != p[1]) return false;
        // Row reads (03) and mask reads (05) must echo the subcommand, layer and row in bytes
        // 2..4; any other command only needs the subcommand to match.
        if (v != PhotonVer.V121) return p[1] == 0x03 || p[1] == 0x05
            ? r[2] == p[2] && r[3] == p[3] && r[4] == p[4] : r[2] == p[2];
        // Under V121 only a row read (0x20) is checked past the command byte; sync and write
        // replies match on session and command alone.
        return p[1] != 0x20 || (r[2] == p[2] && r[3] == p[3] && r[4] == p[4]);
    }

    // 可写的键码：0x40xx 普通键（xx 非 0）、0x5xxx 媒体键（xxx 非 0）。
    public static bool Editable(ushort v) => (v >> 12 == 0x4 && (v & 0x0F00) == 0 && (v & 0xFF) != 0) ||
                                             (v >> 12 == 0x5 && (v & 0x0FFF) != 0);

    /// <summary>
    /// For example, 0x4029 gives Key(0x29) and 0x50E2 gives Media(0xE2), while 0x0101 falls through
    /// to Special.
    /// </summary>
    public static MKKey ToMK(ushort v)
    {
        if (v >> 12 == 0x4 && (v & 0x0F00) == 0 && (v & 0xFF) != 0) return MKKey.Key(v & 0xFF);
        if (v >> 12 == 0x5 && (v & 0x0FFF) != 0) return MKKey.Media(v & 0x0FFF);
        // A zero code is Empty; any other code outside the two editable ranges is passed whole,
        // high byte first, to WelnoraMK.Special.
        if (v == 0) return MKKey.Empty;
        return WelnoraMK.Special(new[] { (byte)(v >> 8), (byte)(v & 0xFF) });
    }

    /// <summary>
    /// Returns null for keys it cannot encode; Write still applies Editable to whatever this
    /// returns.
    /// </summary>
    public static ushort? FromMK(MKKey k)
    {
        if (k.Type == 0x10)
        {
            // A key with only Code2 set maps to 0x4000 | Code2, and one with only Code1 set goes
            // through WelnoraMK.ModUsage; SelfTest expects new MKKey(0x10, 0x40, 0) to encode as
            // 0x40E6. Both codes set gives null.
            if (k.Code1 == 0 && k.Code2 != 0) return (ushort)(0x4000 | k.Code2);
            if (k.Code2 == 0 && WelnoraMK.ModUsage(k.Code1) is { } mu) return (ushort)(0x4000 | mu);
            return null;
        }
        if (k.Type == 0x30)
        {
            // Code1 is the low byte and Code2 the high byte; the result must lie in 1..0xFFF, so
            // Media(0x192) gives 0x5192.
            var u = (k.Code2 << 8) | k.Code1;
            if (u is <= 0 or > 0x0FFF) return null;
            return (ushort)(0x5000 | u);
        }
        return null;
    }

    /// <summary>
    /// Cells are numbered row by row, left to right, skipping zero entries, so a list index is a
    /// slot number; rows may differ in length.
    /// </summary>
    public static List<(int, int)> CellsFromMasks(byte[][] m)
    {
        var o = new List<(int, int)>();
        for (var r = 0; r < m.Length; r++)
            for (var c = 0; c < m[r].Length; c++)
                if (m[r][c] != 0) o.Add((r, c));
        return o;
    }

    /// <summary>
    /// 离线自检：装配器、白名单、键码互译和回包配对；返回失败项。
    /// </summary>
    public static List<string> SelfTest()
    {
        bool Eq(byte[]? x, byte[] e) => x != null && x.AsSpan().SequenceEqual(e);
        // Each failed check adds one label, so an empty list means every check passed.
        var f = new List<string>();

        // 装配器：逐字节对照
        if (!Eq(Row(PhotonVer.V121, 7, 1, 3)?[..6], new byte[] { 7, 32, 1, 1, 3, 0 }))
            f.Add("photon 1.2.1 读行");
        // Slicing one byte past the payload also checks that the padding starts with zero; 32 and
        // 33 are 0x20 and 0x21, and 64 is 0x40.
        if (!Eq(Row(PhotonVer.V156, 7, 0, 4)?[..6], new byte[] { 7, 3, 1, 0, 4, 0 }))
            f.Add("photon 1.5.6 读行");
        if (!Eq(Write(PhotonVer.V121, 9, 0, 2, 0, 0x4029)?[..10],
                new byte[] { 9, 33, 0, 2, 0, 1, 64, 64, 41, 0 }))
            f.Add("photon 1.2.1 写键");
        if (!Eq(Write(PhotonVer.V156, 9, 1, 0, 13, 0x50E9)?[..11],
                new byte[] { 9, 4, 1, 1, 0, 13, 1, 64, 80, 233, 0 }))
            f.Add("photon 1.5.6 写键");
        // Every value here fails Editable, so Write must return null for each one.
        foreach (var x in new ushort[] { 0x0101, 0xE901, 0xF086, 0xD123, 0x1A01, 0x0000, 0x4100, 0xFFFF })
            if (Write(PhotonVer.V156, 9, 0, 0, 0, x) != null) f.Add($"photon 写特殊值 0x{x:X4} 没拦");
        if (Write(PhotonVer.V121, 9, 4, 0, 0, 0x4004) != null) f.Add("photon 层越界没拦");

        // 每种版本：合法的包要放行，会话号 0 要拦
        foreach (var v in new[] { PhotonVer.V121, PhotonVer.V156 })
        {
            // The null-forgiving operators hold because all these arguments are in range.
            foreach (var p in new[] { Sync(v, 5)!, Row(v, 5, 3, 5)!, Write(v, 5, 0, 0, 0, 0x4004)! })
                if (!Allowed(v, p)) f.Add("photon 白名单拦了正常包 " + WelnoraOB.Hex(p, 8));
            if (Allowed(v, Sync(v, 0)!)) f.Add("photon 会话号 0 没拦");
        }

        // 1.5.6 的只读键位一个都别放过
        foreach (var b in new[]
                 {
                     new byte[] { 0x05, 0x01, 0x03 }, new byte[] { 0x05, 0x01, 0x02 },
                     new byte[] { 0x05, 0x02, 0x01 }, new byte[] { 0x05, 0x04, 0x02, 0, 0, 0, 0x01 },
                     new byte[] { 0x05, 0x04, 0x01, 0x00, 0, 0, 0x01, 0xE3 },
                     new byte[] { 0x05, 0x07, 0x01, 0x01, 0x07 },
                     new byte[] { 0x05, 0x06, 0x06 }, new byte[] { 0x05, 0x04, 0x03, 0, 0, 0, 0x01 },
                 })
            if (Allowed(PhotonVer.V156, Pad(b))) f.Add("photon 1.5.6 没拦 " + WelnoraOB.Hex(b, 8));
        // 1.2.1 不在白名单里的包
        foreach (var b in new[]
                 {
                     new byte[] { 0x05, 0x03 }, new byte[] { 0x05, 0x02 },
                     new byte[] { 0x05, 0x22, 0x00, 1, 0x01 }, new byte[] { 0x05, 0x31, 0x00, 1, 0x04 },
                     new byte[] { 0x05, 0x40, 0x01 }, new byte[] { 0x05, 0x21, 0x00, 0, 0, 1, 0xD0, 0x40, 4 },
                     new byte[] { 0x05, 0x21, 0x00, 0x00, 0x00, 0x00 },
                 })
            if (Allowed(PhotonVer.V121, Pad(b))) f.Add("photon 1.2.1 没拦 " + WelnoraOB.Hex(b, 8));

        // 键码译名
        if (ToMK(0x4029) != MKKey.Key(0x29) || ToMK(0x50E2) != MKKey.Media(0xE2) ||
            ToMK(0x0101).Editable || ToMK(0x0000).Editable) f.Add("photon 解码");
        // 编码：单独的修饰键走 ModUsage，带修饰/禁用不编码
        var enc = FromMK(MKKey.Key(0x04));
        if (enc != 0x4004 || FromMK(MKKey.Media(0x192)) != 0x5192 ||
            FromMK(MKKey.Key(0x04, 1)) is not null || FromMK(MKKey.Disabled) is not null ||
            FromMK(new MKKey(0x10, 0x40, 0)) != 0x40E6) f.Add("photon 编码");

        // WIN 60 SE：槽号 → 行列
        var cells = CellsFromMasks(Win60Masks);
        // Rows 0 and 1 hold 14 keys each and rows 2 to 4 hold 13, 12 and 12, for 65 in all. Row 4
        // starts at slot 53, and skipping its zero at column 3 puts slot 58 at (4, 6) and slot 64
        // at (4, 13).
        if (cells.Count != 65 || cells[0] != (0, 0) || cells[58] != (4, 6) ||
            cells[64] != (4, 13) || cells[53] != (4, 0)) f.Add("WIN 60 SE 槽号 → 行列");

        // 回包配对：会话号、命令、层、行都要对上
        var ok = Pad(0x07, 0x20, 0x01, 1, 3, 0x40, 0x29);
        // The reply must match the read of layer 1 row 3 and must not match a read of row 2.
        if (!IsReply(PhotonVer.V121, ok, Row(PhotonVer.V121, 7, 1, 3)!) ||
            IsReply(PhotonVer.V121, ok, Row(PhotonVer.V121, 7, 1, 2)!))
            f.Add("photon 回包配对");
        return f;
    }

    /// <summary>WIN 60 SE 的键位掩码：非 0 即有键，按行列出 65 个槽位。</summary>
    public static readonly byte[][] Win60Masks = new[]
    {
        //     列 0 .. 13
        new byte[] {   2,  2,  2, 2, 2, 2, 2,  2,  2, 2, 2, 2, 2,  2 },
        new byte[] {   2,  2,  2, 2, 2, 2, 2,  2,  2, 2, 2, 2, 2,  2 },
        new byte[] {   2,  2,  2, 2, 2, 2, 2,  2,  2, 2, 2, 2,  0, 2 },
        new byte[] {   2,  0,  2, 2, 2, 2, 2,  2,  2, 2, 2, 2,  0, 2 },
        new byte[] {   2,  2,  2, 0, 2, 2, 2,  2,  2, 0, 2, 2,  2, 2 },
    };

    /// <summary>
    /// Several entries share a vendor ID and map name and differ only by product ID. Only the first
    /// entry uses V156 and has a name predicate, which accepts an empty string or one containing
    /// WIN60SE.
    /// </summary>
    public static readonly WelnoraPhotonModel[] Models =
    {
        new("win60se", "狼蛛 WIN 60 SE", 0x38A6, 0x291A,
            "welnora_win60se_map", PhotonVer.V156, n => n.Length == 0 || n.Contains("WIN60SE"), new[] { "welnora-win60se" }),
        // 旧光魔：1.2.1 协议
        new("fly75tm", "蝙蝠骑士 FLY75 TM", 0x39C6, 0x51DA, "fly75a_map", PhotonVer.V121, null, new[] { "fly75tm" }),
        new("fly75", "蝙蝠骑士 FLY75", 0x39C6, 0x51DE, "fly75a_map", PhotonVer.V121, null, new[] { "fly75" }),
        new("bk75", "蝙蝠骑士 BK75", 0x39C6, 0x51D7, "fly75a_map", PhotonVer.V121, null, new[] { "bk75" }),
        new("fly75b", "蝙蝠骑士 FLY75", 0x5590, 0x1677, "fly75b_map", PhotonVer.V121, null, new[] { "fly75b" }),
        new("fly75v2", "蝙蝠骑士 FLY75 V2", 0x457B, 0x1645, "fly75b_map", PhotonVer.V121, null, new[] { "fly75v2" }),
        new("bk75c", "蝙蝠骑士 BK75C", 0x457B, 0x166A, "fly75b_map", PhotonVer.V121, null, new[] { "bk75c" }),
        new("fly75v2b", "蝙蝠骑士 FLY75 V2", 0x457B, 0x1762, "fly75c_map", PhotonVer.V121, null, new[] { "fly75v2b" }),
    };
}
