using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

/// <summary>蜜氪 VIVA63 — 测试型号（与标准三类型号解耦的独立尺寸文件）。</summary>
internal static class BrabenorViva63
{
    public const int Vid = 0x3854;
    public const int Pid = 0x0408;
    public const string Tag = "brabenor-viva63";

    public static HidSharp.HidDevice? Find()
    {
        try
        {
            // Spaces are stripped before the upper-case match, so "VIVA 63" also matches. The path
            // check keeps only the interface HidFind picks for this PID. A device that throws is
            // skipped.
            return DeviceList.Local.GetHidDevices(Vid)
                .FirstOrDefault(d => { try { return (d.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant().Contains("VIVA63") && HidFind.Find(Vid, d.ProductID, 0xFF600061u)?.DevicePath == d.DevicePath; } catch { return false; } });
        }
        catch { return null; }
    }
    public static bool Present() => Find() != null;

    /// <summary>
    /// Declared before Board, which copies Map.Keys and Map.Leds when static fields initialize.
    /// </summary>
    public static readonly (KeySlot[] Keys, int Leds, (int Led, int Count)[] Multi) Map =
        UnitMap.Load("brabenor_viva63_map.json");
    public static readonly int SendLeds = HiveStrip.SendLeds(153, "brabenor_viva63_extra.json");
    public static readonly HiveZone[] Zones = HiveStrip.Load("brabenor_viva63_extra.json").Zones;
    public static readonly (int Code, (int Led, double Strength)[] Leds)[] Blend =
        Made68V2.LoadBlend("brabenor_viva63_extra.json");

    public static Board Board = new Board
    {
        Id = Tag,
        Title = "蜜氪 VIVA63 · 测试",
        P = "lights.brabenor-viva63.",
        DeviceTag = "VID_3854&PID_0408",
        Keys = Map.Keys,
        Leds = Map.Leds,
        MakeLink = () => new Centauri80Link(Tag, Find, Map.Leds, Map.Multi, true, SendLeds, Blend),
        Present = Present,
        Strips = Zones
    };
}
