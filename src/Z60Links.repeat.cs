using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using HidSharp;
namespace DeviceBattery {


internal static class QhwKeymap {
    // ---- 协议 ----
    public const int Vid = 0x3837, Pid = 0x2025;
    public const string ProductLike = "G98 V3";
    // usage 词表
    public static readonly HashSet<int> Allowed = new() { 2304, 514, 776 };
    public static readonly HashSet<int> Forbidden = new() {
        780, 772, 774, 781, 782, 784,
        2310, 2315, 2316, 2317, 2318, 2319, 2320, 2321, 2324, 34, 2549,
    };
    public static readonly HashSet<byte> Writable = new() { 0x11, 0x12, 0x13, 0x14, 0xF3, 0xFF };
    public static readonly HashSet<byte> FwTypes = new() { 0x31, 0x33, 0x34, 0x35, 0x36, 0x37, 0x39, 0x3A, 0x41, 0x42 };
    public static readonly HashSet<byte> FwLocked = new() { 0x32, 0x38, 0x21, 0x22, 0x23, 0x24, 0x43, 0x3F };
    public const byte Rid = 0x4D;
    public const int CmdBase = 0x0900, CmdRead = 0x0202, CmdWrite = 0x0308;
    public const int Rows = 6, Cols = 18, Cells = Rows * Cols; // x = 行*18+列, 108 格
    public const int Layers = 4, MaxProfile = 4, MaxData = 23;
    public const uint Usage = 0xFF800001; // usage_page 0xFF80
    public const int CmdSetProfileInfo = 0x0911; // 2321 切配置，设备级硬件切换

    public static bool CellWritable(byte[] b)
        => b != null && b.Length == 3 && !FwLocked.Contains(b[0])
        && (Writable.Contains(b[0]) || FwTypes.Contains(b[0]));

    // 固件按键功能的显示名。
    public static (string Name, string Detail)? FnName(byte[] b) {
        if (b == null || b.Length < 3) return null;
        // For 0x35, {0x35, 0, 1} gives p = 0x0100, which is pairing 2. {0x35, 1, 0} gives p =
        // 0x0001.
        int p = b[1] | b[2] << 8;
        switch (b[0]) {
            case 0x31: {
                // This is checked first because b[1] = 7, b[2] = 2 would otherwise fall into the
                // item/zone decoding.
                if (p == 0x0207) return ("灯开关", "开关全部灯光");
                string[] items = { "灯效", "亮度", "速度", "颜色" };
                // The high 5 bits of b[1] pick the item and the low 3 bits pick the light zone.
                // 0x08 with b[2] = 1 gives "亮度-" in zone 0.
                int i = b[1] >> 3;
                string what = i < items.Length ? items[i] : "灯光";
                int area = b[1] & 7;
                string dir = b[2] == 0 ? "+" : "-";
                return (what + dir, "灯光:" + what + " " + dir + (area == 0 ? "" : $"(第 {area + 1} 个灯区)"));
            }
            case 0x32: return ("Fn", "Fn 层键");
            case 0x33: return ("切配置", "切换板载配置");
            case 0x34: return p == 1 ? ("Mac", "切到 Mac 模式") : ("Win", "切到 Windows 模式");
            case 0x35: return p switch {
                0x0000 => ("蓝牙1", "蓝牙配对 1"),
                0x0100 => ("蓝牙2", "蓝牙配对 2"),
                0x0200 => ("蓝牙3", "蓝牙配对 3"),
                0x0001 => ("2.4G", "2.4G 配对"),
                _ => ("配对", "配对"),
            };
            case 0x36: return p == 1 ? ("灯区←", "上一个灯光区域") : ("灯区", "切换灯光区域");
            case 0x37: return ("锁Win", "锁 Win 键");
            case 0x38: return ("复位", "恢复出厂设置");
            case 0x39: return ("电量", "显示电量");
            case 0x3A: return ("充电灯", "充电指示切换");
            case 0x41: return ("AI", "AI 键");
            case 0x42: return ("滚轮", "切换滚轮模式");
            case 0x21: return ("宏", "宏");
            case 0x22: case 0x23: case 0x24: case 0x43: return ("高级键", "高级键(TGL / MT / SOCD / 双击)");
            default: return null;
        }
    }

    // 按类型字节给出键的数据长度;不认识的给 null。
    public static int? KeyLen(byte t) => t switch {
        <= 0x06 or >= 0x11 and <= 0x16 or 0x21 or >= 0x31 and <= 0x42 or 0xF3 or 0xFF => 3,
        0x22 => 4,
        0x23 or 0x24 or 0x43 => 8,
        _ => null,
    };

    // 低 4 位配置,高 4 位层
    public static byte LayerIndex(int profile, int layer)
        => (byte)((profile & 0x0F) | ((layer & 0x0F) << 4));

    // x = 行*18 + 列 → 二维描述符 行 | 列*8
    public static byte Rc(int slot) => (byte)((slot / Cols) | ((slot % Cols) << 3));

    // 只建 2304 / 514 / 776 的包,其余给 null。
    public static byte[] Packet(int cmd, byte seq, byte[] data, int size) {
        // Both sets are checked, so a command stays blocked while it is in Forbidden even if it is
        // added to Allowed. MaxData is 23 because 8 header bytes + 23 data bytes + 1 checksum byte
        // = 32.
        if (!Allowed.Contains(cmd) || Forbidden.Contains(cmd) || data.Length > MaxData) return null;
        var p = new List<byte> { Rid, 1, 3, (byte)data.Length,
            (byte)(cmd & 0xFF), (byte)(cmd >> 8), 0, seq };
        p.AddRange(data);
        byte x = 0;
        // The XOR skips the first two bytes. For command 514, seq 5 and data 10,9,7 it is
        // 3^3^2^2^0^5^0x10^9^7 = 27, the value the self-test expects.
        for (int i = 2; i < p.Count; i++) x ^= p[i]; // 异或从命令字节起算
        p.Add(x);
        while (p.Count < size) p.Add(0);
        return p.ToArray();
    }

    // 恰好回这一帧才认：RID、命令字节、命令词、SEQ 四个都对。
    public static byte[] ReplyData(byte[] r, int cmd, byte seq) {
        // When the first byte is not 0x4D, off becomes -1 so every index shifts down one; a reply
        // without the leading byte then needs r[0] to be 1.
        int off = r.Length != 0 && r[0] == 0x4D ? 0 : -1; // 带不带前导都行
        if (r.Length <= 8 + off || r[1 + off] != 1
            || (r[4 + off] | r[5 + off] << 8) != cmd || r[7 + off] != seq) return null;
        int n = r[3 + off];
        int start = 8 + off;
        // The length byte sets the data size. If the frame is shorter than 8 + n bytes after the
        // offset, it returns null instead of partial data.
        return r.Length < start + n ? null : r.AsSpan(start, n).ToArray();
    }

    // 第 14 字节:低 2 位当前配置,2..4 位支持数量;第 15 字节:4 个槽位各 2 位。
    public static (int Active, int Supported, int[] Slots)? ParseProfileInfo(byte[] d) {
        if (d == null || d.Length < 16) return null;
        // With 0x0C, Active is 0x0C & 3 = 0 and Supported is (0x0C >> 2) & 7 = 3. 0xE4 splits into
        // the 2-bit slots 0,1,2,3, lowest bits first.
        return (d[14] & 3, (d[14] >> 2) & 7,
            Enumerable.Range(0, 4).Select(i => (d[15] >> (2 * i)) & 3).ToArray());
    }

    // 读出的数据原样回放,只把低 2 位换成目标槽位。读不到就给 null。
    public static byte[] SwitchData(byte[] d, int p) {
        var info = ParseProfileInfo(d);
        // The target must be one of the first Supported slot values. With byte 14 = 0x0C and byte
        // 15 = 0xE4, Supported is 3 and the slots are 0,1,2,3, so 2 is accepted and 3 is refused.
        if (!info.HasValue || p < 0 || p >= MaxProfile
            || info.Value.Supported < 1 || !info.Value.Slots.Take(info.Value.Supported).Contains(p)) return null;
        // Only the low 2 bits of byte 14 change: 0x0C with target 2 gives 0x0E, and byte 15 is
        // copied back unchanged.
        var b = new[] { (byte)((d[14] & ~3) | p), d[15] };
        return (b[0] & ~3) != (d[14] & ~3) || b[1] != d[15] ? null : b;
    }

    // 只把回读返回的 data 原样包回去；不改成 0~3 的目标。
    public static byte[] SwitchPacket(byte[] data, byte seq, int size) {
        if (data == null || data.Length != 2) return null;
        // 17 and 9 are the low and high bytes of CmdSetProfileInfo (0x0911), and 2 is the data
        // length. This is built here because Packet always refuses 2321.
        var p = new List<byte> { Rid, 1, 3, 2, 17, 9, 0, seq };
        p.AddRange(data);
        byte x = 0;
        for (int i = 2; i < p.Count; i++) x ^= p[i];
        p.Add(x);
        while (p.Count < size) p.Add(0);
        return p.ToArray();
    }

    // ---- 和框架的映射 ----
    public static MKKey ToMK(byte[] b) {
        // Null or short input becomes type 0xFA without Raw, and FromMK refuses to write that.
        if (b == null || b.Length < 3) return new MKKey(0xFA, 0, 0);
        switch (b[0]) {
            case 0x11: return new MKKey(0x10, 0, b[1]);
            case 0x12: return new MKKey(0x10, b[1], 0);
            case 0x13: return new MKKey(0x10, b[1], b[2]);
            case 0x14: return new MKKey(0x30, b[1], b[2]);
            case 0xF3: return MKKey.Disabled;
            case 0xFF: return MKKey.Empty;
            case 0x32: return new MKKey(0xF0, 0, 0) { Raw = b };
            case 0x21: return new MKKey(0x70, b[1], 0) { Raw = b };
            // Raw is kept so that FromMK can send the same bytes back. Two firmware keys that
            // differ only in b[2] still compare unequal.
            default: return new MKKey(0xFA, b[0], b[1]) { Raw = b };
        }
    }

    // FN、宏和高级键一律写不出去。
    public static byte[] FromMK(MKKey k) {
        switch (k.Type) {
            case 0x10:
                // A 0x10 key with both codes 0 is written as the disabled code 0xF3, not as 0x11
                // or 0x12 with a zero code.
                if (k.Code1 == 0 && k.Code2 == 0) return new byte[] { 0xF3, 0, 0 };
                // This keeps ToMK's layout: 0x12 holds its code in Code1 and 0x11 holds it in
                // Code2.
                if (k.Code2 == 0) return new byte[] { 0x12, k.Code1, 0 };
                if (k.Code1 == 0) return new byte[] { 0x11, k.Code2, 0 };
                return new byte[] { 0x13, k.Code1, k.Code2 };
            case 0x30: return new byte[] { 0x14, k.Code1, k.Code2 };
            case 0xFA:
                var im = k.Raw;
                // Only firmware types that CellWritable also accepts come back out, so locked
                // types such as factory reset still give null even with Raw set.
                if (im != null && FwTypes.Contains(im.Length == 0 ? (byte)0 : im[0]) && CellWritable(im))
                    return (byte[])im.Clone();
                return null;
            default: return null; // FN / 宏 / 其它全拒
        }
    }

    // ---- 自检 ----
    public static List<string> SelfTest() {
        var bad = new List<string>();
        var q = Packet(CmdRead, 5, new byte[] { 0x10, 9, 7 }, 32);
        const byte Sum = 27; // 异或和
        if (q != null) {
            if (!q.Take(12).SequenceEqual(new byte[] { 0x4D, 1, 3, 3, 0x02, 0x02, 0, 5, 0x10, 9, 7, Sum }))
                bad.Add("514 包");
            if (q.Length != 32) bad.Add("补齐长度");
        } else bad.Add("514 被拦");
        foreach (var c in new[] { 780, 772, 774, 0x90B, 0x906, 0x22, 0x9F5, 768 })
            if (Packet(c, 0, Array.Empty<byte>(), 32) != null) bad.Add($"命令 {c} 没被拦");
        if (Packet(CmdWrite, 0, new byte[24], 64) != null) bad.Add("超长 data 没拦");
        if (LayerIndex(1, 3) != 0x31) bad.Add("LayerIndex");
        if (Rc(19) != 9) bad.Add("Rc(19)");
        foreach (var (raw, key) in new[] {
            (new byte[] { 0x11, 4, 0 }, new MKKey(0x10, 0, 4)),
            (new byte[] { 0x12, 1, 0 }, new MKKey(0x10, 1, 0)),
            (new byte[] { 0x13, 1, 45 }, new MKKey(0x10, 1, 45)),
            (new byte[] { 0x14, 226, 0 }, MKKey.Media(226)),
            (new byte[] { 0xF3, 0, 0 }, MKKey.Disabled),
        }) {
            if (ToMK(raw) != key) bad.Add("ToMK " + string.Join(",", raw));
            var back = FromMK(key);
            if (back == null || !back.SequenceEqual(raw)) bad.Add("FromMK " + string.Join(",", raw));
        }
        if (FromMK(new MKKey(0xF0, 0, 0)) != null || ToMK(new byte[] { 0x32, 0, 0 }).Editable)
            bad.Add("FN 能写了");
        foreach (var raw in new[] {
            new byte[] { 0x35, 0, 1 },  // 蓝牙配对 2
            new byte[] { 0x34, 1, 0 },  // Mac
            new byte[] { 0x31, 0x08, 1 }, // 亮度 -
            new byte[] { 0x39, 0, 0 },  // 电量
            new byte[] { 0x37, 0, 0 },  // 锁 Win
        }) {
            var back = FromMK(ToMK(raw));
            if (back == null || !back.SequenceEqual(raw)) bad.Add("固件功能往返 " + string.Join(",", raw));
        }
        foreach (var raw in new[] {
            new byte[] { 0x38, 0, 0 }, // 恢复出厂
            new byte[] { 0x32, 0x01, 0 }, // FN
            new byte[] { 0x21, 0, 0 }, // 宏
            new byte[] { 0x23, 0, 0, 0, 0, 0, 0, 0 }, // TGL
            new byte[] { 0x3F, 0, 0 }, // 复制层
            new byte[] { 0x03, 0, 0 }, // 电键
        }) if (FromMK(ToMK(raw)) != null || CellWritable(raw)) bad.Add("锁死的能写了 " + string.Join(",", raw));
        if (FnName(new byte[] { 0x34, 0x01, 0 })?.Name != "Mac"
            || FnName(new byte[] { 0x34, 0x00, 0 })?.Name != "Win"
            || FnName(new byte[] { 0x35, 0x00, 0x01 })?.Name != "蓝牙2"
            || FnName(new byte[] { 0x35, 0x01, 0x00 })?.Name != "2.4G"
            || FnName(new byte[] { 0x31, 0x08, 0x01 })?.Name != "亮度-"
            || FnName(new byte[] { 0x31, 0x07, 0x02 })?.Name != "灯开关") bad.Add("固件功能名");
        var special = ToMK(new byte[] { 0x35, 0, 0x01 });
        if (special.Type != 0xFA || special.Code1 != 0x35 || special.Code2 != 0
            || !special.Raw.SequenceEqual(new byte[] { 0x35, 0, 1 })
            || ToMK(new byte[] { 0x35, 0, 1 }) == ToMK(new byte[] { 0x35, 0, 2 }))
            bad.Add("特殊键 type 250 / raw");
        var fw = System.Text.Json.JsonSerializer.Serialize(ToMK(new byte[] { 0x35, 0, 1 }), OnboardBackups.Json);
        if (!fw.Contains("\"raw\"") || System.Text.Json.JsonSerializer.Deserialize<MKKey>(fw, OnboardBackups.Json)
            != ToMK(new byte[] { 0x35, 0, 1 })) bad.Add("raw 存读:" + fw);
        if (KeyLen(0x23) != 8 || KeyLen(0x22) != 4 || KeyLen(0x11) != 3 || KeyLen(0xC8) != null)
            bad.Add("KeyLen");
        var r = new byte[] { 0x4D, 1, 3, 2, 2, 2, 0, 9, 0xAA, 0xBB, 0 };
        var got = ReplyData(r, CmdRead, 9);
        if (got == null || !got.SequenceEqual(new byte[] { 0xAA, 0xBB })) bad.Add("回包解析");
        if (ReplyData(r.Skip(1).ToArray(), CmdRead, 9) == null) bad.Add("不带 RID 的回包");
        if (ReplyData(r, CmdRead, 8) != null || ReplyData(r, CmdWrite, 9) != null)
            bad.Add("SEQ / cmd 不对的回包被认了");
        var info = new byte[20]; info[14] = 0x0C; info[15] = 0xE4;
        var slots = ParseProfileInfo(info);
        if (slots?.Active != 0 || slots?.Supported != 3 || !slots.Value.Slots.SequenceEqual(new[] { 0, 1, 2, 3 }))
            bad.Add("2304 配置信息解析");
        var d = SwitchData(info, 2);
        if (d == null || !d.SequenceEqual(new byte[] { 14, info[15] })) bad.Add("切到配置 3 的 data");
        if (SwitchData(info, 3) != null) bad.Add("切到没启用的配置 4 没拦");
        var sw = SwitchPacket(new byte[] { 0x0E, 0xE4 }, 7, 32);
        if (sw != null) {
            var expected = new byte[] { 0x4D, 1, 3, 2, 17, 9, 0, 7, 14, 228 };
            byte sum = 0; foreach (byte x in expected.Skip(2)) sum ^= x;
            if (!sw.Take(11).SequenceEqual(expected.Append(sum)) || sw.Length != 32) bad.Add("2321 包格式");
        } else bad.Add("2321 包被拒");
        if (SwitchPacket(new byte[] { 1, 2, 3 }, 0, 32) != null) bad.Add("2321 多带了字节");
        if (Packet(CmdSetProfileInfo, 0, new byte[2], 32) != null
            || Packet(0x906, 0, new byte[1], 32) != null
            || Packet(0x030C, 0, new byte[] { 0xFF }, 32) != null) bad.Add("2321 / 2310 / 780 走普通 Packet 没拦");
        return bad;
    }
}
