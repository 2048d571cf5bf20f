/*
 * Describes the 2.4G receiver: its fixed command packets, the board entry that creates a
 * RainyV2RxLink, and the lookup of its HID interface. Present gives way to the wired board
 * whenever that is found. Allowed is the whitelist that RainyV2RxLink applies to every packet
 * before writing it.
 */
namespace DeviceBattery;

using System.Linq;
using HidSharp;
using HidSharp.Reports;

// WOBKEY 雨75 V2 · 2.4G 接收器(测试)
// 接收器 VID 36B0 PID 3071。键盘必须先在线(65),才能开实时灯光会话(93 05 01);
// 退出会话发 93 05 00。
static class RainyV2Rx
{
    public const int Vid = 0x36B0, Pid = 0x3071, BootPid = 0x3070;
    public const string BoardId = "wobkey-rainy75v2-24g";
    public const string Hint = "插原装 2.4G 接收器、键盘拨到 2.4G 档" +
        "（拔掉数据线；线和接收器都插着时只推有线）；先关掉 WOBHub 网页驱动" +
        "（wobwxe.com 所有标签页）；" +
        "无线帧率可能比有线低；旋钮 / 屏幕 / 矩阵灯不控制；测试版，灯位不对请用校准";

    static byte[] Short(params byte[] h)
    {
        // Commands are zero-padded to the full 256-byte body, so Allowed can compare whole
        // packets.
        var p = new byte[256];
        Array.Copy(h, p, h.Length);
        return p;
    }

    public static readonly byte[] Online = Short(0xBE, 0x65, 0x04, 0xED);  // 查键盘在线
    public static readonly byte[] Version = Short(0xBE, 0xD1, 0x04, 0xED); // 读接收器版本
    public static readonly byte[] Open = Short(0xBE, 0x93, 0x05, 0x01, 0xED);  // 开会话
    public static readonly byte[] Close = Short(0xBE, 0x93, 0x05, 0x00, 0xED); // 退出会话
    public static readonly Board Board = new()
    {
        Id = BoardId, Title = "WOBKEY 雨75 V2 · 2.4G · 测试",
        P = "lights.wobkey-rainy75v2.", DeviceTag = "VID_36B0&PID_3071", Keys = RainyV2.Map.keys,
        Leds = 82, MakeLink = () => new RainyV2RxLink(), Present = Present,
    };
    // 会话开不了时给用户看的原因;会话开上就清
    public static volatile string Issue;

    // 接收器上 256 字节报告、用法 FF60:0061 的那个 HID 接口
    public static HidDevice Find()
    {
        try
        {
            // Exactly one interface with the vendor usage must exist; zero or several give null.
            // The 257-byte lengths are the 256-byte body plus the report ID, and any exception
            // also gives null.
            var d = DeviceList.Local.GetHidDevices(Vid, Pid).Where(HasUsage).ToList();
            if (d.Count != 1) return null;
            return d[0].ProductID == Pid && d[0].GetMaxOutputReportLength() == 257
                && d[0].GetMaxInputReportLength() == 257 ? d[0] : null;
        }
        catch { return null; }
    }

    static bool HasUsage(HidDevice d)
    {
        try
        {
            // Matches when any device item lists usage FF60:0061; a descriptor that cannot be read
            // counts as no match.
            return d.GetReportDescriptor().DeviceItems
                .Any(i => i.Usages.GetAllValues().Contains(0xFF600061u));
        }
        catch { return false; }
    }

    // 有线插着时只推有线,没有有线才用接收器
    public static bool Present() => Find() != null && !RainyV2.Present();

    /// <summary>
    /// Passes only exact 256-byte copies of the four commands, plus anything the wired
    /// RainyV2.Allowed accepts, so frames follow the wired packet rules.
    /// </summary>
    public static bool Allowed(byte[] p) =>
        p != null && p.Length == 256 &&
        (p.AsSpan().SequenceEqual(Online) || p.AsSpan().SequenceEqual(Version)
         || p.AsSpan().SequenceEqual(Open) || p.AsSpan().SequenceEqual(Close)
         || RainyV2.Allowed(p));
}
