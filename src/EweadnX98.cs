using HidSharp;

namespace DeviceBattery;

/// <summary>前行者 X98 8K(中颖版)有线:IPI 协议,走 K98ProLink。VID/PID 不固定,按产品名认 VIA 口(FF60 / 61,64 字节)。</summary>
internal static class EweadnX98
{
    public const string Tag = "eweadn-x98pro";

    /// <summary>产品名去掉空格后含 X98、且不是 2.4G 接收器。</summary>
    public static bool NameOk(string? n)
    {
        var s = (n ?? "").Replace(" ", "").ToUpperInvariant();
        return s.Contains("X98") && !s.Contains("2.4G") && !s.Contains("RECEIVER");
    }

    public static HidDevice? Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices())
        {
            try
            {
                if (d.GetMaxOutputReportLength() != 65 || !NameOk(d.GetProductName())) continue;
                if (d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF600061u))) return d;
            }
            catch { }
        }
        return null;
    }

    public static bool Present() { try { return Find() != null; } catch { return false; } }

    /// <summary>Key input: only a keyboard with the PID of the X98 found at start can be this board; with none found, no keyboard.</summary>
    static int[] PidAtStart() { try { return Find() is { } d ? [d.ProductID] : []; } catch { return []; } }

    public static readonly KeySlot[] Keys = CMK87.Load("eweadn_x98_map.json").Item1;

    public static readonly Board Board = new Board
    {
        Id = Tag, Title = "前行者 X98 8K · 测试", P = "lights.eweadn-x98pro.", DeviceTag = "", Pids = PidAtStart(), InputProduct = NameOk,
        Keys = Keys, Leds = 126,
        MakeLink = () => new K98ProLink(Keys, Tag, eweadnX98: true),
        Present = Present,
    };
}
