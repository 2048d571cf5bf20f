/*
 * Builds and parses the keyboard's HID report frames for reading and writing per-key bindings and
 * for switching the onboard profile, and converts three-byte key cells to and from MKKey. Packet
 * frames only whitelisted commands and SwitchPacket frames only the profile switch. Both use the
 * same header and XOR checksum, which ReplyData unpacks on the way back. KeyLen gives each key's
 * width inside a reply, while CellWritable, ToMK and FromMK decide which cells may be written
 * back. SelfTest runs these helpers on fixed byte arrays without touching a device.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeviceBattery;

/// <summary>
/// G98 V3(插线)的组合键协议,报文都是同一种帧:
///   4D 01 03 data长度 命令低字节 命令高字节 00 SEQ data... XOR 校验(从第 3 字节起),再补零到报告长度。
///   2304 读配置信息 : 回包 byte14 = 当前板载配置 + 配置数,byte15 = 各配置状态
///   514  读组合键   : 层索引 行列 个数(最多 7 个一批)
///   776  写组合键   : 层索引 行列 7 + 3 字节键值
///   2321 切换当前板载配置:[当前配置字节, 配置信息 byte15],走 <see cref="SwitchPacket"/>
/// 读回的键值连在一起,长度按类型定(见 <see cref="KeyLen"/>)。
/// </summary>
internal static class QhwKeymap
{
    public const int Vid = 0x3837, Pid = 0x2025;
    public const string ProductLike = "G98 V3";
    public const byte Rid = 0x4D;
    public const int CmdBase = 0x0900;   // 2304 读配置信息
    public const int CmdRead = 0x0202;   // 514 读组合键
    public const int CmdWrite = 0x0308;  // 776 写组合键
    /// <summary>
    /// Cells is Rows × Cols (6 × 18 = 108); a slot number is row * Cols + col, as used by Rc and by
    /// the link's reads and writes.
    /// </summary>
    public const int Rows = 6, Cols = 18, Cells = 108, Layers = 4;
    public const int MaxProfile = 4;
    /// <summary>
    /// An 8-byte header, up to 23 data bytes and one checksum byte make 32 bytes, the smallest
    /// report size the link sends.
    /// </summary>
    public const int MaxData = 23;
    public const uint Usage = 0xFF80_0001;
    /// <summary>
    /// This command is also in Forbidden and absent from Allowed, so Packet refuses it; only
    /// SwitchPacket frames it.
    /// </summary>
    public const int CmdSetProfileInfo = 0x0911; // 2321 切换当前板载配置

    /// <summary>普通 Packet 只许发这三条命令。</summary>
    public static readonly HashSet<int> Allowed = new() { CmdBase, CmdRead, CmdWrite };
    /// <summary>厂商软件的其他命令,不发。</summary>
    public static readonly HashSet<int> Forbidden = new()
    {
        0x030C, 0x0304, 0x0306, 0x030D, 0x030E, 0x0310,
        0x0906, 0x090B, 0x090C, 0x090D, 0x090E, 0x090F, 0x0910, 0x0911, 0x0914, 0x0022, 0x09F5,
    };

    /// <summary>常规键类型:17 普通键 18 修饰键 19 修饰 + 键 20 任意修饰组合 243 禁用 255 空。</summary>
    public static readonly HashSet<byte> Writable = new() { 17, 18, 19, 20, 243, 255 };
    /// <summary>能改的固件功能键(灯光、切配置、Mac/Win、配对、灯区、锁 Win、电量、充电灯、AI、滚轮)。</summary>
    public static readonly HashSet<byte> FwTypes = new() { 49, 51, 52, 53, 54, 55, 57, 58, 65, 66 };
    /// <summary>锁死不写:Fn 层键、恢复出厂、宏、高级键、63。</summary>
    public static readonly HashSet<byte> FwLocked = new() { 50, 56, 33, 34, 35, 36, 67, 63 };

    /// <summary>三字节键值能不能下发:锁死的不行,常规键和能改的固件功能键可以。</summary>
    public static bool CellWritable(byte[]? b)
        => b != null && b.Length == 3 && !FwLocked.Contains(b[0]) && (Writable.Contains(b[0]) || FwTypes.Contains(b[0]));

    /// <summary>固件功能键的名字(短名, 说明);不认得的不出名字。</summary>
    public static (string Layer, string Firmware)? FnName(byte[] b)
    {
        if (b == null || b.Length < 3) return null;
        // code is the little-endian value of bytes 1 and 2, used by the 0x31, 0x34, 0x35 and 0x36
        // cases.
        int code = b[1] | (b[2] << 8);
        switch (b[0])
        {
            case 0x31:
                if (code == 0x0207) return ("灯开关", "开关全部灯光");
                string[] names = { "灯效", "亮度", "速度", "颜色" };
                // For lighting keys, bits 3 and up of byte 1 pick the name, bits 0–2 a zone slot,
                // and byte 2 the sign: {0x31, 8, 1} gives index 1 (brightness), "-" and slot 0, so
                // no zone suffix is added.
                int idx = b[1] >> 3;
                string what = idx < names.Length ? names[idx] : "灯光";
                int slot = b[1] & 7;
                string sign = b[2] == 0 ? "+" : "-";
                return ($"{what}{sign}", $"灯光:{what} {sign}" + (slot == 0 ? "" : $"(第 {slot + 1} 个灯区)"));
            case 0x32: return ("Fn", "Fn 层键");
            case 0x33: return ("切配置", "切换板载配置");
            case 0x34: return code == 1 ? ("Mac", "切到 Mac 模式") : ("Win", "切到 Windows 模式");
            // {0x35, 0, 1} gives code 0x0100, the second Bluetooth pairing; {0x35, 1, 0} gives
            // code 1, the 2.4G pairing.
            case 0x35: return code switch
            {
                0 => ("蓝牙1", "蓝牙配对 1"), 0x0100 => ("蓝牙2", "蓝牙配对 2"),
                0x0200 => ("蓝牙3", "蓝牙配对 3"), 1 => ("2.4G", "2.4G 配对"), _ => ("配对", "配对"),
            };
            case 0x36: return code == 1 ? ("灯区←", "上一个灯光区域") : ("灯区", "切换灯光区域");
            case 0x37: return ("锁Win", "锁 Win 键");
            case 0x38: return ("复位", "恢复出厂设置");
            case 0x39: return ("电量", "显示电量");
            case 0x3A: return ("充电灯", "充电指示切换");
            case 0x41: return ("AI", "AI 键");
            case 0x42: return ("滚轮", "切换滚轮模式");
            case 0x21: return ("宏", "宏");
            case 0x22: case 0x23: case 0x24: case 0x43: return ("高级键", "高级键(TGL / MT / SOCD / 双击)");
        }
        // Types without a case, such as the regular types 0x11 to 0x14, end here with no name.
        return null;
    }

    /// <summary>一个键值在回包里占几个字节,认不出就是 null。</summary>
    public static int? KeyLen(byte t)
    {
        // Reply parsing walks keys by these lengths, so a type that returns null stops parsing of
        // the rest of that batch.
        if (t == 0x22) return 4;
        if (t == 0x23 || t == 0x24 || t == 0x43) return 8;
        if (t <= 0x06 || (t >= 0x11 && t <= 0x16) || t == 0x21 || (t >= 0x31 && t <= 0x42) || t == 0xF3 || t == 0xFF) return 3;
        return null;
    }

    /// <summary>
    /// Profile goes in the low nibble and layer in the high nibble: LayerIndex(1, 3) = 0x31.
    /// </summary>
    public static byte LayerIndex(int profile, int layer) => (byte)((profile & 0x0F) | ((layer & 0x0F) << 4));
    /// <summary>
    /// Row goes in the low three bits and column above them: slot 19 is row 1, column 1, so 1 | (1
    /// &lt;&lt; 3) = 0x09. Rows 0–5 fit three bits and column 17 shifted gives 136, still within a
    /// byte.
    /// </summary>
    public static byte Rc(int slot) => (byte)((slot / Cols) | ((slot % Cols) << 3));

    public static byte[]? Packet(int cmd, byte seq, byte[] data, int size)
    {
        // Both sets are checked and data over MaxData is refused, so callers get null rather than
        // an unlisted or oversized frame.
        if (!Allowed.Contains(cmd) || Forbidden.Contains(cmd) || data.Length > MaxData) return null;
        // Layout is RID, 1, 3, data length, command low byte, command high byte, 0, sequence; the
        // sequence lets ReplyData match a reply to this request.
        var p = new List<byte> { Rid, 1, 3, (byte)data.Length, (byte)(cmd & 0xFF), (byte)(cmd >> 8), 0, seq };
        p.AddRange(data);
        byte x = 0;
        // XOR runs from index 2 through the end of the data, skipping the RID and the following 1:
        // command 514, seq 5, data {0x10, 0x09, 0x07} comes to 0x1B.
        for (int i = 2; i < p.Count; i++) x ^= p[i];
        p.Add(x);
        while (p.Count < size) p.Add(0);
        return p.ToArray();
    }

    /// <summary>从回包里取 data 区,有无 RID 字节都认;命令或 SEQ 对不上就是 null。</summary>
    public static byte[]? ReplyData(byte[] r, int cmd, byte seq)
    {
        // Reads may deliver the report with or without the RID first; d shifts every index so both
        // layouts are read the same way.
        int d = r.Length > 0 && r[0] == 0x4D ? 0 : -1; // -1:没有 RID 字节
        // Rejects replies too short for a header, whose byte after the RID is not 1, or whose
        // command or sequence differ from the request.
        if (r.Length <= 8 + d || r[1 + d] != 1 || (r[4 + d] | (r[5 + d] << 8)) != cmd || r[7 + d] != seq) return null;
        int n = r[3 + d];
        int start = 8 + d;
        // A length byte larger than what arrived yields null instead of a short slice.
        if (r.Length < start + n) return null;
        // Example: 4D 01 03 02 02 02 00 09 AA BB 00 for command 514 and seq 9 gives AA BB; with
        // the leading 4D removed, d is -1 and the same two bytes come back.
        return r[start..(start + n)];
    }

    /// <summary>2304 读配置信息的回包(data 区,至少 16 字节):byte14 bit0-1 = 当前板载配置,
    /// bit2-4 = 配置数;byte15 = 4 个配置各占 2 位的状态。</summary>
    public static (int Current, int Count, int[] State)? ParseProfileInfo(byte[]? d)
    {
        if (d == null || d.Length < 16) return null;
        // Example: byte14 0x0C gives current 0 and count 3; byte15 0xE4, split lowest pair first,
        // gives states {0, 1, 2, 3}.
        return (d[14] & 3, (d[14] >> 2) & 7, Enumerable.Range(0, 4).Select(i => (d[15] >> (2 * i)) & 3).ToArray());
    }

    /// <summary>切到板载配置 p 要发的 2 字节 data,null 就不该发。d 是读回的配置信息,p 0..3,
    /// p 要出现在前 Count 个配置状态里。只动当前配置那 2 位。</summary>
    public static byte[]? SwitchData(byte[]? d, int p)
    {
        var ok = ParseProfileInfo(d);
        // p must equal one of the first Count state values, not merely be below Count: with states
        // {0, 1, 2, 3} and count 3, p = 2 passes and p = 3 is refused.
        if (!ok.HasValue || p < 0 || p >= MaxProfile || ok.Value.Count < 1
            || !ok.Value.State.Take(ok.Value.Count).Contains(p)) return null;
        // Only the low two bits of byte14 are replaced by p and byte15 is copied: switching the
        // example above to 2 gives {0x0E, 0xE4}.
        var data = new[] { (byte)((d![14] & ~3) | p), d[15] };
        // Returns null if anything besides those two bits would change, so a rebuilt profile byte
        // is never handed on.
        return (data[0] & ~3) != (d[14] & ~3) || data[1] != d[15] ? null : data; // 只动这两个字节,防拼错
    }

    /// <summary>2321 切换当前板载配置的报文(这条命令不在 <see cref="Packet"/> 的白名单里,所以单独拼)。</summary>
    public static byte[]? SwitchPacket(byte[] data, byte seq, int size)
    {
        // Only two-byte data is framed; any other length returns null.
        if (data == null || data.Length != 2) return null;
        // Same frame as Packet with the command bytes fixed to 0x11, 0x09 (2321), without Packet's
        // set checks.
        var p = new List<byte> { Rid, 1, 3, (byte)data.Length, 0x11, 0x09, 0, seq };
        p.AddRange(data);
        byte x = 0;
        for (int i = 2; i < p.Count; i++) x ^= p[i];
        p.Add(x);
        while (p.Count < size) p.Add(0);
        return p.ToArray();
    }

    // ---- cell 三字节 <-> MKKey 的 raw ----

    public static MKKey ToMK(byte[]? b)
    {
        // Null or short input maps to type 0xFA with no Raw, which FromMK turns back into null.
        if (b == null || b.Length < 3) return new MKKey(0xFA, 0, 0);
        // Regular types become MKKey types 0x10 or 0x30. Fn (0x32) and macro (0x21) get their own
        // types with the bytes kept in Raw. Every other type becomes 0xFA, with bytes 0 and 1 as
        // codes and the full array in Raw.
        return b[0] switch
        {
            0x11 => new MKKey(0x10, 0, b[1]),            // 普通键
            0x12 => new MKKey(0x10, b[1], 0),            // 只有修饰键
            0x13 => new MKKey(0x10, b[1], b[2]),
            0x14 => new MKKey(0x30, b[1], b[2]),
            0xF3 => MKKey.Disabled,
            0xFF => MKKey.Empty,
            0x32 => new MKKey(0xF0, 0, 0) { Raw = b },
            0x21 => new MKKey(0x70, b[1], 0) { Raw = b },
            _ => new MKKey(0xFA, b[0], b[1]) { Raw = b },
        };
    }

    /// <summary>写得回去就出三字节;Fn 层键、宏和锁死的固件功能都出 null。</summary>
    public static byte[]? FromMK(MKKey k)
    {
        switch (k.Type)
        {
            case 0x10:
                // Type 0x10 with both codes zero is written as the disabled cell 0xF3.
                if (k.Code1 == 0 && k.Code2 == 0) return new byte[] { 0xF3, 0, 0 };
                if (k.Code2 == 0) return new byte[] { 0x12, k.Code1, 0 }; // 只有修饰键
                if (k.Code1 == 0) return new byte[] { 0x11, k.Code2, 0 }; // 普通键
                return new byte[] { 0x13, k.Code1, k.Code2 };             // 修饰 + 键
            case 0x30:
                return new byte[] { 0x14, k.Code1, k.Code2 };             // 任意修饰组合
            // Raw keys go back only when their first byte is a modifiable firmware type and the
            // array passes CellWritable; the copy returned is separate from the key's Raw.
            case 0xFA:
                var a = k.Raw;
                if (a != null && FwTypes.Contains(a.Length > 0 ? a[0] : (byte)0) && CellWritable(a))
                    return (byte[])a.Clone();
                break;
        }
        // Fn layer (0xF0), macro (0x70) and any other type end here with null.
        return null;
    }

    // ---- 自测:离线,不碰设备 ----

    public static List<string> SelfTest()
    {
        // Each failed check adds a short label; an empty list means every check passed.
        var errs = new List<string>();
        // 帧格式
        var f = Packet(CmdRead, 0x05, new byte[] { 0x10, 0x09, 0x07 }, 32);
        if (f != null)
        {
            if (!f.Take(12).SequenceEqual(new byte[] { 0x4D, 1, 3, 3, 2, 2, 0, 5, 16, 9, 7, 0x1B })) errs.Add("514 包");
            if (f.Length != 32) errs.Add("补齐长度");
        }
        else errs.Add("514 被拦");
        // 0x0300 is in neither set; it is refused for not being in Allowed.
        foreach (int c in new[] { 0x030C, 0x0304, 0x0306, 0x090B, 0x0906, 0x0022, 0x09F5, 0x0300 })
            if (Packet(c, 0, Array.Empty<byte>(), 32) != null) errs.Add($"命令 {c} 没被拦");
        // 24 data bytes is one over MaxData.
        if (Packet(CmdWrite, 0, new byte[24], 64) != null) errs.Add("超长 data 没拦");
        if (LayerIndex(1, 3) != 0x31) errs.Add("LayerIndex");
        if (Rc(19) != 0x09) errs.Add("Rc(19)"); // 第 1 行第 1 列 = 1 | (1 << 3)

        // Each pair is checked both ways: the cell must map to the MKKey, and the MKKey back to
        // the same cell bytes.
        foreach (var (b, mk) in new[] { (new byte[] { 0x11, 4, 0 }, new MKKey(0x10, 0, 4)), (new byte[] { 0x12, 1, 0 }, new MKKey(0x10, 1, 0)),
                      (new byte[] { 0x13, 1, 0x2D }, new MKKey(0x10, 1, 0x2D)), (new byte[] { 0x14, 0xE2, 0 }, MKKey.Media(0xE2)),
                      (new byte[] { 0xF3, 0, 0 }, MKKey.Disabled) })
        {
            if (ToMK(b) != mk) errs.Add("ToMK " + string.Join(",", b));
            var back = FromMK(mk);
            if (back == null || !back.SequenceEqual(b)) errs.Add("FromMK " + string.Join(",", b));
        }
        // FN 层键仍锁死
        if (FromMK(new MKKey(0xF0, 0, 0)) != null || ToMK(new byte[] { 0x32, 0, 0 }).Editable) errs.Add("FN 能写了");
        // 能改的固件功能键往返通
        foreach (var b in new[] { new byte[] { 0x35, 0, 1 }, new byte[] { 0x34, 1, 0 }, new byte[] { 0x31, 8, 1 }, new byte[] { 0x39, 0, 0 }, new byte[] { 0x37, 0, 0 } })
        {
            var backM = FromMK(ToMK(b));
            if (backM == null || !backM.SequenceEqual(b)) errs.Add("固件功能往返 " + string.Join(",", b));
        }
        // 锁死的写不出去
        foreach (var b in new[] { new byte[] { 0x38, 0, 0 }, new byte[] { 0x32, 1, 0 }, new byte[] { 0x21, 0, 0 },
                      new byte[] { 0x23, 0, 0, 0, 0, 0, 0, 0 }, new byte[] { 0x3F, 0, 0 }, new byte[] { 0x03, 0, 0 } })
        {
            if (FromMK(ToMK(b)) != null || CellWritable(b)) errs.Add("锁死的能写了 " + string.Join(",", b));
        }
        {
            // 固件功能键名字
            var mac = FnName(new byte[] { 0x34, 1, 0 });
            var win = FnName(new byte[] { 0x34, 0, 0 });
            var bt2 = FnName(new byte[] { 0x35, 0, 1 });
            var m24g = FnName(new byte[] { 0x35, 1, 0 });
            var lampM = FnName(new byte[] { 0x31, 8, 1 }); // 亮度 -(b[1] >> 3 = 1)
            var lampOnOff = FnName(new byte[] { 0x31, 7, 2 });
            var bt2M = ToMK(new byte[] { 0x35, 0, 1 });
            if (mac?.Layer != "Mac" || win?.Layer != "Win" || bt2?.Layer != "蓝牙2" || m24g?.Layer != "2.4G"
                || lampM?.Layer != "亮度-" || lampOnOff?.Layer != "灯开关") errs.Add("固件功能名");
            // The two arrays differ only in byte 2, which ToMK leaves out of the codes, so telling
            // them apart relies on Raw.
            if (bt2M.Type != 0xFA || bt2M.Code1 != 0x35 || bt2M.Code2 != 0 || !bt2M.Raw!.SequenceEqual(new byte[] { 0x35, 0, 1 })
                || ToMK(new byte[] { 0x35, 0, 1 }) == ToMK(new byte[] { 0x35, 0, 2 })) errs.Add("特殊键 type 250 / raw");
            // The key must serialize with a "raw" field and deserialize to an equal key through
            // the shared JSON options.
            string j = JsonSerializer.Serialize(ToMK(new byte[] { 0x35, 0, 1 }), OnboardBackups.Json);
            if (!j.Contains("\"raw\"") || JsonSerializer.Deserialize<MKKey>(j, OnboardBackups.Json) != ToMK(new byte[] { 0x35, 0, 1 })) errs.Add("raw 存读:" + j);
        }

        // 回包解析
        var len35 = KeyLen(0x23); var len34 = KeyLen(0x22); var len11 = KeyLen(0x11); var len20 = KeyLen(0xC8);
        // 0xC8 is not a known type, so KeyLen must give null.
        if (len35 != 8 || len34 != 4 || len11 != 3 || len20 != null) errs.Add("KeyLen");
        var reply = new byte[] { 0x4D, 1, 3, 2, 2, 2, 0, 9, 0xAA, 0xBB, 0 };
        var back2 = ReplyData(reply, CmdRead, 9);
        if (back2 == null || !back2.SequenceEqual(new byte[] { 0xAA, 0xBB })) errs.Add("回包解析");
        if (ReplyData(reply.Skip(1).ToArray(), CmdRead, 9) == null) errs.Add("不带 RID 的回包");
        if (ReplyData(reply, CmdRead, 8) != null || ReplyData(reply, CmdWrite, 9) != null) errs.Add("SEQ / cmd 不对的回包被认了");
        // 配置信息
        var prof = new byte[20];
        // These bytes read as current 0, count 3 and states {0, 1, 2, 3}.
        prof[14] = 0x0C; prof[15] = 0xE4;
        var info = ParseProfileInfo(prof);
        if (info == null || info.Value.Current != 0 || info.Value.Count != 3 || !info.Value.State.SequenceEqual(new[] { 0, 1, 2, 3 })) errs.Add("2304 配置信息解析");
        var sw = SwitchData(prof, 2);
        if (sw == null || !sw.SequenceEqual(new byte[] { 0x0E, prof[15] })) errs.Add("切到配置 3 的 data");
        // State value 3 is outside the first three states, so the switch is refused.
        if (SwitchData(prof, 3) != null) errs.Add("切到没启用的配置 4 没拦");
        var sp = SwitchPacket(new byte[] { 0x0E, 0xE4 }, 0x07, 32);
        if (sp != null)
        {
            var expect = new byte[] { 0x4D, 1, 3, 2, 0x11, 9, 0, 7, 0x0E, 0xE4 };
            byte x = 0; foreach (var z in expect.Skip(2)) x ^= z;
            if (!sp.Take(11).SequenceEqual(expect.Append(x)) || sp.Length != 32) errs.Add("2321 包格式");
        }
        else errs.Add("2321 包被拒");
        if (SwitchPacket(new byte[] { 1, 2, 3 }, 0, 32) != null) errs.Add("2321 多带了字节");
        // 厂商自己的命令不该穿白名单能发出去
        if (Packet(CmdSetProfileInfo, 0, new byte[2], 32) != null || Packet(0x0906, 0, new byte[1], 32) != null || Packet(0x030C, 0, new byte[] { 0xFF }, 32) != null)
            errs.Add("2321 / 2310 / 780 走普通 Packet 没拦");
        return errs;
    }

}
