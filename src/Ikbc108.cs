using System;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// ikbc 108S-USB(产品名 "ikbc USB" / "108S-USB",VID 1A2C)。
/// 帧协议:
///   写 页眉 + F0..F5 推帧 | 读 0E 查灯光模式(回包 [14] = AA 是音乐律动)
///   不发 09;读 0E 约每 2s 一次,
///   不是音乐律动就自动发一次 07 AA(切「音乐律动」,30 秒内不重发),
///   仍不是音乐律动就在主窗口提示去官方驱动切;
///   静态画面 200ms 补发
/// 白名单(和 hola 87 同样只让页眉这几种进来,别的一律拒):
///   07 AA 打底 / F0~F5 / 0E / 12 F0~F5
/// </summary>
internal static class Ikbc108
{
    public const int Vid = 0x1A2C, Pid = 0xA126;
    static readonly string[] Names = { "IKBC USB", "108S-USB" };
    public const string Tag = "ikbc-108s";
    public const string Hint = "只支持插线（有线档）；用前先关掉 ikbc 网页驱动页面";
    // 主窗口设备状态行要显示的事(没切到音乐律动时的提示),静态处理不碰 HID
    public static volatile string Issue;
    public const string SwitchingHint = "ikbc 108S:正在自动切到「音乐律动」…";
    public const string ModeHint = "ikbc 108S:没能自动切到「音乐律动」(或被 Fn 切走了),请在 ikbc 官方网页驱动里把灯效切到「音乐律动」,关掉驱动页面,Peldera 才能控灯";
    public const double AutoEverySec = 30;
    /// <summary>
    /// This is static, so the 30-second limit also covers new link instances after a reconnect.
    /// </summary>
    public static DateTime LastAuto = DateTime.MinValue;
    /// <summary>07 AA 打底包(切到音乐律动),其余全 0</summary>
    public static readonly byte[] Music07 = MakeMusic07();
    static byte[] MakeMusic07()
    {
        var o = new byte[64]; Array.Copy(Hola87.Head, o, 4); o[4] = 0x07; o[5] = 0xAA; return o;
    }
    /// <summary>
    /// The name is trimmed and upper-cased, so "ikbc USB" matches "IKBC USB". Any error while
    /// reading it counts as no match.
    /// </summary>
    static bool NameOk(HidSharp.HidDevice d) { try { return Names.Contains((d.GetProductName() ?? "").Trim().ToUpperInvariant()); } catch { return false; } }
    public static HidSharp.HidDevice Find() { try { return HidFind.Find(Vid, Pid, 0xFF020002u, 65, 0, NameOk); } catch { return null; } }
    public static bool Allowed(byte[] p)
    {
        if (p.Length != 64) return false;
        for (int i = 0; i < 4; i++) if (p[i] != Hola87.Head[i]) return false;
        // A 07 packet must equal Music07 byte for byte.
        if (p[4] == 0x07) return p.SequenceEqual(Music07); // 打底包:完全一致
        // n is how many leading bytes may be non-zero. F0 to F5 allow 4 header + 1 command + 54
        // colour bytes = 59, 0E allows 5, and 12 allows 6 when byte 5 is F0 to F5. Any other
        // command is rejected.
        int n = p[4] is >= 0xF0 and <= 0xF5 ? 59 : p[4] == 0x0E ? 5 : p[4] == 0x12 && p[5] is >= 0xF0 and <= 0xF5 ? 6 : -1;
        if (n < 0) return false;
        for (int i = n; i < 64; i++) if (p[i] != 0) return false;
        return true;
    }
    public static readonly (KeySlot[] keys, int count, (int y, int height)[] rows) Map = UnitMap.Load("ikbc_108s_map.json");
    public static readonly Board Board = new Board
    {
        Id = "ikbc-108s",
        Title = "ikbc 108S",
        P = "lights.ikbc-108s.",
        DeviceTag = "VID_1A2C&PID_" + Pid.ToString("X4"),
        Keys = Map.keys,
        Leds = Map.count,
        MakeLink = () => new Ikbc108Link(),
        Present = () => Find() != null,
    };
}
