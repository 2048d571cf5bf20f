using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

// Windows 这边不支持控灯的键盘 / 接收器：不增加控灯行为，只说明原因。
namespace DeviceBattery;

internal static class Unsupported
{
    private static bool Any(int vid, int pid)
    {
        // Enumeration errors count as no device.
        try { return DeviceList.Local.GetHidDevices(vid, pid).Any(); } catch { return false; }
    }

    // 接收器产品名里带的型号:认得的给出型号名,认不出的归一条兜底文案,不猜品牌。
    public static string ReceiverName(string product)
    {
        // Whitespace and hyphens are stripped and the case is folded, so "Rainy 75" and "rainy-75"
        // both match. Null gives the fallback text.
        string s = new string((product ?? "").Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
        if (s.Contains("RAINY75")) return "WOBKEY 雨75（2.4G 接收器）";
        if (s.Contains("CRUSH80")) return "WOBKEY Crush80（2.4G 接收器）";
        // Specific WOBKEY models must be tested before this generic match.
        if (s.Contains("WOBKEY")) return "WOBKEY 接收器（型号未确认）";
        if (s.Contains("V98PRO") && s.Contains("VGN")) return "VGN V98Pro（2.4G 接收器）";
        if (s.Contains("N75PRO") && s.Contains("VGN")) return "VGN N75 PRO（2.4G 接收器）";
        if (s.Contains("AK966")) return "黑爵 AK966（2.4G 接收器）";
        return "EVision 共用2.4G接收器（型号未确认）";
    }

    /// <summary>
    /// Each entry holds a display name, a presence probe and a note. The ATK and G87 probes leave
    /// out devices that the supported paths already find.
    /// </summary>
    public static readonly (string name, Func<bool> present, string note)[] List =
    {
        ("ATK RS8 Air", () => AtkRs8Air.Pids.Any(pid => Any(0x373B, pid)) && !AtkRs8Air.Present(),
         "Windows 已识别 ATK RS8 Air，但没有找到可发送灯效的有线接口。请切到有线模式，用 USB 数据线直连，再打开 Peldera。"),
        ("RK G98 RGB", () => Any(0x258A, 0x014C),
         "RK G98 RGB 实测控灯时键盘会卡顿，目前不支持；已撤回10-31h实验接入，Lumo不会给它发送灯光指令。"),
        ("雷柏 V500 Pro", () => Any(0x24AE, 0x4056),
         "这款键盘的灯珠颜色是固定的（混彩 / 单色），不能调成任意颜色，Peldera 没法控制它的灯。"),
        ("EVision 共用2.4G接收器", () => Any(0x320F, 0x5088),
         "这个接收器由多个品牌共用；当前不支持实时灯效，请用 USB 线直连键盘。"),
        ("G87 V2 (1K)（2.4G 接收器）", () => Any(0x3837, 0x201B) && G87V2.Find1k() == null,
         "1K 版的 2.4G 接收器一帧灯光要分 20 多包、每包间隔 15 毫秒，做不了实时灯效。请插上 USB 线（有线模式）再用。"),
    };

    // 只返回当前确实接着的,带名字和说明。
    public static IEnumerable<(string name, string note)> Present()
    {
        foreach (var x in List)
        {
            bool on;
            try { on = x.present(); } catch { on = false; }
            if (!on) continue;
            // This string must equal the List entry name, or the shared receiver is no longer
            // split by product name.
            if (x.name != "EVision 共用2.4G接收器") { yield return (x.name, x.note); continue; }
            // 共用接收器按产品名分别列出,名字读不到就退回兜底文案。
            string[] names;
            try
            {
                // Distinct collapses several HID interfaces of one receiver into one line.
                names = DeviceList.Local.GetHidDevices(0x320F, 0x5088)
                    .Select(d => { try { return ReceiverName(d.GetProductName()); } catch { return ReceiverName(null); } })
                    .Distinct().ToArray();
            }
            catch { names = new[] { ReceiverName(null) }; }
            foreach (string name in names) yield return (name, x.note);
        }
    }
}
