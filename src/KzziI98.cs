/*
 * Describes the i98 board. Find picks the HID interface whose feature report can hold a whole
 * 382-byte frame, and Pack builds that frame. Identify accepts the board only when the F87V1
 * greeting returns a model.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>珂芝 i98(258A:029B):整帧 Feature 报告 08,126 个槽位 RGB,由 I98Link 推。</summary>
internal static class KzziI98
{
    public const string Tag = "kzzi-i98";
    public const int Vid = 0x258A, Pid = 0x029B, Slots = 126, FrameLen = 4 + Slots * 3;   // 382

    /// <summary>能收下一整帧(382 字节 Feature 报告)的那个接口。</summary>
    public static HidDevice? Find()
    {
        // Any exception while enumerating counts as not found.
        try { return HidFind.Find(Vid, Pid, where: d => d.GetMaxFeatureReportLength() >= FrameLen); }
        catch { return null; }
    }

    public static bool Present() => Find() != null;

    /// <summary>06 82 握手有回包、读得到型号,才算认出这块板。</summary>
    public static bool Identify(F87V1.Dev dev) => F87V1.Greet(dev).model != null;

    /// <summary>08 整帧:报告号 08、命令 08、0、槽位数,然后按槽位排的 RGB;rgb 不够的槽位补黑。</summary>
    public static byte[] Pack(byte[] rgb)
    {
        var p = new byte[FrameLen];
        p[0] = 0x08; p[1] = 0x08; p[3] = Slots;
        // RGB beyond 126 slots is cut off, and short input leaves the remaining slots zero
        // (black). Byte 2 stays 0.
        Array.Copy(rgb, 0, p, 4, Math.Min(rgb.Length, Slots * 3));
        return p;
    }

    public static readonly Board Board = new Board
    {
        Id = Tag, Title = "珂芝 i98 · 测试", P = "lights.kzzi-i98.", DeviceTag = "VID_258A&PID_029B",
        Keys = CMK87.Load("kzzi_i98_map.json").Item1, Leds = Slots,
        MakeLink = () => new I98Link(),
        Present = Present,
    };
}
