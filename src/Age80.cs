/*
 * Encodes frames, whitelists packets and registers the wired and receiver boards for one light
 * protocol. Packets turns an RGB frame into ten HSV packets, and Allowed screens a packet before
 * it is written. Check sorts the keyboard's echo into accepted, rejected or timed out; an echo of
 * a different command also counts as Timeout. Both boards share one key map, loaded once, and
 * differ only in product id and link mode.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>AGE80 有线(CC96:A001)/ 2.4G 接收器(CC96:D001)的灯光协议,VIA 口 FF60 / 61,32 字节包。
/// 5F:HSV 画面包,每包 9 颗(5F 包号 颗数 + 9 × HSV),10 包一遍 90 颗;6A 开始外部控制,6B 把灯光交回键盘。
/// 键盘回显同包号的包 = 收下,回 FF = 拒绝。</summary>
internal static class Age80
{
    public const int Vid = 0xCC96, WiredPid = 0xA001, RxPid = 0xD001, Len = 32, PerPacket = 9, Packs = 10, Leds = PerPacket * Packs;
    public const byte Hsv = 0x5F, Start = 0x6A, Stop = 0x6B;

    public enum Reply { Ok, Rejected, Timeout }

    public static HidDevice? Find(int pid)
    {
        // The match is filtered by the given usage value and expects Len + 1 bytes including the
        // report number; any error means not found.
        try { return HidFind.Find(Vid, pid, 0xFF600061u, Len + 1); }
        catch { return null; }
    }

    /// <summary>只有命令字节、其余全 0 的包(6A / 6B)。</summary>
    public static byte[] Cmd(byte cmd) { var p = new byte[Len]; p[0] = cmd; return p; }

    /// <summary>整帧 → 10 个 5F 包;灯号 i 的颜色取 rgb[i * 3 ..],不够的当黑。</summary>
    public static List<byte[]> Packets(byte[] rgb)
    {
        var res = new List<byte[]>();
        for (int n = 0; n < Packs; n++)
        {
            var p = new byte[Len];
            p[0] = Hsv; p[1] = (byte)n; p[2] = PerPacket;
            for (int k = 0; k < PerPacket; k++)
            {
                // LED k of packet n starts at rgb offset (n*9+k)*3, so packet 3, slot 4 is LED 31
                // at offset 93. LEDs beyond the array are passed as 0,0,0, and each triple is
                // written at byte 3 + k*3.
                int i = (n * PerPacket + k) * 3;
                Keychron.HsvRaw(i + 2 < rgb.Length ? rgb[i] : (byte)0, i + 2 < rgb.Length ? rgb[i + 1] : (byte)0, i + 2 < rgb.Length ? rgb[i + 2] : (byte)0, p, 3 + k * 3);
            }
            res.Add(p);
        }
        return res;
    }

    /// <summary>白名单:32 字节的 6A / 6B(其余为 0),或包号 0..9、颗数 9、尾部为 0 的 5F。</summary>
    public static bool Allowed(byte[] p)
    {
        if (p is not { Length: Len }) return false;
        if (p[0] is Start or Stop) return p.Skip(1).All(b => b == 0);
        // Nine HSV triples end at byte 30, so bytes 30 and 31 must be zero.
        return p[0] == Hsv && p[1] < Packs && p[2] == PerPacket && p.Skip(3 + PerPacket * 3).All(b => b == 0);
    }

    /// <summary>回包:没有 = 超时,首字节 FF = 拒绝,首字节回显请求 = 收下。</summary>
    public static Reply Check(byte[] sent, byte[]? got)
        => got is not { Length: > 0 } ? Reply.Timeout : got[0] == 0xFF ? Reply.Rejected : got[0] == sent[0] ? Reply.Ok : Reply.Timeout;

    public static bool Is(string id) => id is "age80" or "age80-rx";

    static readonly KeySlot[] keys = CMK87.Load("age80_map.json").Item1;

    public static readonly Board[] Boards =
    [
        new Board
        {
            // Both boards use the same P prefix, so their light settings are shared.
            Id = "age80", Title = "AGE80 · 测试", P = "lights.age80.", DeviceTag = "VID_CC96&PID_A001",
            Keys = keys, Leds = Leds, MakeLink = () => new Age80Link(false), Present = () => Find(WiredPid) != null,
        },
        new Board
        {
            Id = "age80-rx", Title = "AGE80 · 2.4G · 测试", P = "lights.age80.", DeviceTag = "VID_CC96&PID_D001",
            Keys = keys, Leds = Leds, MakeLink = () => new Age80Link(true), Present = () => Find(RxPid) != null,
        },
    ];
}
