using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// 珂芝 K75 V2 2.4G 接收器(PSD 0300000003a2)。82 个键按颜色分组写入:
/// 色阶逐级降低,直到颜色不超过 29 种,再按每包 14 字节载荷拆成 0x88 请求。
/// </summary>
internal static class K75V2Rx
{
    public const string Tag = "kzzi-k75v2-24g";
    public const string Hint = "测试接入，未实机验证；普通 K75 V2 2.4G 完整 PSD 0300000003a2 才接入。无线帧率较低，适合慢变化灯效；先退出 KZZI HUB，停止后等待回板载，灯位或颜色不对可校准。";
    public static readonly byte[] Psd = [3, 0, 0, 0, 3, 162];
    public static readonly KeySlot[] Keys = CMK87.Load("kzzi_k75v2_map.json").Keys;
    public static readonly Board Board = new()
    {
        Id = Tag, Title = "珂芝 K75 V2 · 2.4G · 测试", P = "lights.kzzi-k75v2-24g.", DeviceTag = "VID_3554&PID_FA09", Keys = Keys, Leds = 96,
        Present = Present, MakeLink = () => new K75V2RxLink()
    };

    /// <summary>
    /// Only an exact six-byte PSD match counts.
    /// </summary>
    public static bool Supported(byte[]? id) => id != null && id.SequenceEqual(Psd);
    public static bool Present() => Hi8Rx.Present(Supported);

    public static byte[] Packet(byte cmd, int total = 1, int seq = 0, byte[]? data = null)
    {
        data ??= [];
        // Opcode 5 must be bare, with total 1 and seq 0. Any other opcode must be 0x88 with 1–15
        // packets and 1–14 data bytes.
        if (cmd is 5 ? total != 1 || seq != 0 || data.Length != 0
            : cmd != 0x88 || total is < 1 or > 15 || seq < 0 || seq >= total || data.Length is < 1 or > 14)
            throw new InvalidDataException("K75 wireless opcode/shape");
        return Hi8Rx.Packet(cmd, total, seq, data);
    }

    /// <summary>82 个键 × 24-bit RGB。返回若干无线 0x88 请求;颜色分不下时返回空。</summary>
    public static byte[][] Frames(byte[] rgb)
    {
        // At shift 7 each channel is 0 or 255, which gives at most 8 colours, so the group limit
        // is always met by then.
        for (int shift = 0; shift <= 7; shift++)
        {
            var groups = new Dictionary<int, List<byte>>();
            foreach (var k in Keys)
            {
                int at = k.Slot * 3; int mx = (1 << (8 - shift)) - 1;
                // Channels are read in G, R, B order; missing bytes read as 0. Values are scaled
                // back to 0–255: with shift 2, 200 → 50 → 202.
                var v = new [] { 1, 0, 2 }.Select(i => at + i < rgb.Length ? (rgb[at + i] >> shift) * 255 / mx : 0).ToArray();
                int col = (v[0] << 16) | (v[1] << 8) | v[2];
                if (!groups.TryGetValue(col, out var ids)) groups[col] = ids = [];
                ids.Add((byte)k.Slot);
            }
            // 29 groups take at most 29×4 + 82 = 198 bytes, within the 200 budget.
            if (groups.Count <= 29)
            {
                var data = new List<byte>();
                // Each group is three colour bytes, a key count, then the key slots.
                foreach (var g in groups) { data.Add((byte)(g.Key >> 16)); data.Add((byte)(g.Key >> 8)); data.Add((byte)g.Key); data.Add((byte)g.Value.Count); data.AddRange(g.Value); }
                if (Keys.Length != 82 || Keys.Select(k => k.Slot).Distinct().Count() != 82 || data.Count > 200) throw new InvalidDataException("K75 wireless coverage/budget");
                // Rounds up: 198 bytes need 15 packets, the most Packet allows.
                int total = (data.Count + 13) / 14;
                return [.. Enumerable.Range(0, total).Select(i => Packet(0x88, total, i, [.. data.Skip(i * 14).Take(14)]))];
            }
        }
        return [];
    }

    /// <summary>
    /// 10 ms plus the measured write time; a negative time counts as 0.
    /// </summary>
    public static double PacketPeriod(double writeMs) => 10.0 + Math.Max(0, writeMs);
}
