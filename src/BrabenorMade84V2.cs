using System.Text.Json.Nodes;
using HidSharp;
namespace DeviceBattery;

/// <summary>蜜氪 MADE84 V2 增强版（测试型）。</summary>
internal static class BrabenorMade84V2
{
    public const int Vid = 0x3854;
    /// <summary>
    /// Matched as substrings of the upper-cased, space-stripped product name, so entries must be
    /// upper-case without spaces. Any one of them is enough.
    /// </summary>
    static readonly string[] Names = ["MADE84V2", "MADE84P2", "MADE84U2"];
    public static readonly (KeySlot[] Keys, int Leds, (int Led, int Count)[] Multi) Map =
        UnitMap.Load("brabenor_made84v2_map.json");
    /// <summary>
    /// SendLeds and Blend go to the link below, while Zones only feeds PreviewEdges.
    /// </summary>
    public static readonly int SendLeds = HiveStrip.SendLeds(323, "brabenor_made84v2_extra.json");
    public static readonly HiveZone[] Zones = HiveStrip.Load("brabenor_made84v2_extra.json").Zones;
    /// <summary>
    /// Must follow Zones in declaration order. Only zones with ids "side" and "rear" contribute.
    /// </summary>
    public static readonly int[][] PreviewEdges = Centauri80.BuildPreviewEdges(Zones);
    public static readonly (int Code, (int Led, double Strength)[] Leds)[] Blend =
        Made68V2.LoadBlend("brabenor_made84v2_extra.json");

    /// <summary>产品名含 MADE84 变体(V2/P2/U2)且与 HidFind 找到的设备路径一致即判为本板。</summary>
    public static HidSharp.HidDevice? Find() { try { return DeviceList.Local.GetHidDevices(Vid).FirstOrDefault(d => { try { var n = (d.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant(); return Names.Any(x => n.Contains(x)) && HidFind.Find(Vid, d.ProductID, 0xFF600061u)?.DevicePath == d.DevicePath; } catch { return false; } }); } catch { return null; } }
    public static bool Present() => Find() != null;

    public static Board Board = new Board
    {
        Id = "brabenor-made84v2",
        Title = "蜜氪 MADE84 V2 · 测试",
        P = "lights.brabenor-made84v2.",
        DeviceTag = "VID_3854",
        Keys = Map.Keys, Leds = Map.Leds,
        MakeLink = () => new Centauri80Link("brabenor-made84v2", Find, Map.Leds, Map.Multi,
                                    true, SendLeds, Blend),
        Present = Present,
        Strips = Array.Empty<HiveZone>()
    };
}
