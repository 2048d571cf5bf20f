using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

/// <summary>蜜氪 MADE68 Pro 一代 — 测试型号（与标准三类型号解耦的独立尺寸文件）。
/// 地图复用 made68ultraplus_map.json,帧格式共用,故复用 Centauri80Link.</summary>
internal static class BrabenorMade68Pro
{
    public const int Vid = 0x0416;

    public static HidSharp.HidDevice? Find()
    {
        try
        {
            // The upper-cased, space-stripped name must contain MADE68PRO. Neither MADE68PRO nor
            // MADE68ULTRA contains the other, so one device matches only one board.
            return DeviceList.Local.GetHidDevices(Vid)
                .FirstOrDefault(d => { try { return d.ProductID is >= 0x110 and <= 0x114 && (d.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant().Contains("MADE68PRO") && HidFind.Find(Vid, d.ProductID, 0xFF600061u)?.DevicePath == d.DevicePath; } catch { return false; } });
        }
        catch { return null; }
    }
    public static bool Present() => Find() != null;

    /// <summary>
    /// Uses Made68Ultra's map, passes its LED count as the send count, and passes a null blend.
    /// </summary>
    public static Board Board = new Board
    {
        Id = "brabenor-made68pro",
        Title = "蜜氪 MADE68 Pro 一代 · 测试",
        P = "lights.brabenor-made68pro.",
        DeviceTag = "VID_0416&PID_011",
        Keys = Made68Ultra.Map.Keys,
        Leds = Made68Ultra.Map.Leds,
        MakeLink = () => new Centauri80Link("brabenor-made68pro", Find, Made68Ultra.Map.Leds, [], true, Made68Ultra.Map.Leds, null),
        Present = Present
    };
}
