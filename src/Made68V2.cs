using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

/// <summary>MADE68 V2：共用 SEND 协议。</summary>
internal static class Made68V2
{
    /// <summary>
    /// Reads the "map" array of [code, [[led, strength], ...]] rows. A missing resource or any
    /// malformed row returns an empty array, never a partial list. Other boards load their blend
    /// through this too.
    /// </summary>
    public static (int Code, (int Led, double Strength)[] Leds)[] LoadBlend(string res)
    {
        try
        {
            using var s = KeyMap.Resource(res); if (s == null) return [];
            return ((JsonArray)JsonNode.Parse(s)!["map"]!).Select(r =>
                ((r![0]!).GetValue<int>(), ((JsonArray)r[1]!).Select(w => ((w![0]!).GetValue<int>(), (w[1]!).GetValue<double>())).ToArray())).ToArray();
        }
        catch { return []; }
    }
    public const int Vid = 0x3854, Pid = 0x040F;
    public static readonly (KeySlot[] Keys, int Leds, (int Led, int Count)[] Multi) Map = UnitMap.Load("made68v2_map.json");
    public static readonly int SendLeds = HiveStrip.SendLeds(285, "made68v2_extra.json");
    public static readonly HiveZone[] Zones = HiveStrip.Load("made68v2_extra.json").zones;
    public static readonly int[][] PreviewEdges = Centauri80.BuildPreviewEdges(Zones);
    public static readonly (int Code, (int Led, double Strength)[] Leds)[] Blend = LoadBlend("made68v2_extra.json");
    /// <summary>按 PID 或产品名匹配，再与 HidFind 找到的设备路径对照。</summary>
    public static HidSharp.HidDevice? Find() { try { return DeviceList.Local.GetHidDevices(Vid).FirstOrDefault(d => { try { return (d.ProductID == Pid || (d.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant().Contains("MADE68V2")) && HidFind.Find(Vid, d.ProductID, 0xFF600061u)?.DevicePath == d.DevicePath; } catch { return false; } }); } catch { return null; } }
    public static bool Present() => Find() != null;

    /// <summary>
    /// This field initializer runs after Map, SendLeds, Zones and Blend above, so MakeBoard sees
    /// loaded values. Moving it earlier would copy defaults.
    /// </summary>
    public static Board Board = MakeBoard();
    static Board MakeBoard() => new()
    {
        Id = "made68v2",
        Title = "MADE68 V2",
        P = "lights.made68v2.",
        DeviceTag = "VID_3854&PID_040F",
        Keys = Map.Keys,
        Leds = Map.Leds,
        MakeLink = () => new Centauri80Link("made68v2", Find, Map.Leds, Map.Multi,
                                    true, SendLeds, Blend),
        Present = Present,
        Strips = Zones
    };
}
