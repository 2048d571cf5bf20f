using System.Text.Json.Nodes;
using HidSharp;
namespace DeviceBattery;

/// <summary>熵团·奇点80 灯光链：位置流 SEND 帧。</summary>
internal static class Centauri80
{
    public const int Vid = 0x3854;
    /// <summary>
    /// Returns three edges: side LEDs with loop position below 0.5, then all rear LEDs, then side
    /// LEDs at 0.5 or above, each sorted by loop position. Zones with other ids are ignored, and a
    /// missing zone yields an empty edge.
    /// </summary>
    public static int[][] BuildPreviewEdges(HiveZone[] zones)
    {
        // Materialised because it is filtered twice below.
        var side = zones.Where(z => z.Id == "side").SelectMany(z => z.Leds.Zip(z.LoopPos)).ToArray();
        var rear = zones.Where(z => z.Id == "rear").SelectMany(z => z.Leds.Zip(z.LoopPos));
        return new[] { side.Where(x => x.Item2 < .5), rear, side.Where(x => x.Item2 >= .5) }
            .Select(edge => edge.OrderBy(x => x.Item2).Select(x => x.Item1).ToArray()).ToArray();
    }
    public static readonly int SendLeds = HiveStrip.SendLeds(136, "centauri80_extra.json");
    public static readonly (int Code, (int Led, double Strength)[] Leds)[] Blend =
        Made68V2.LoadBlend("centauri80_extra.json");
    public static readonly HiveZone[] Zones = HiveStrip.Load("centauri80_extra.json").Zones;
    /// <summary>
    /// Must stay below Zones, because static initializers run in textual order.
    /// </summary>
    public static readonly int[][] PreviewEdges = BuildPreviewEdges(Zones);

    /// <summary>奇点80 的布局（键位 → 灯位编号，与固件 g_led_config 的 led_number 一致）。</summary>
    public static readonly (KeySlot[] Keys, int Leds, (int Led, int Count)[] Multi) Map =
        UnitMap.Load("centauri80_map.json");

    public static HidDevice? Find()
    {
        try
        {
            return DeviceList.Local.GetHidDevices(Vid)
                .FirstOrDefault(d => { try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("CENTAURI80") && HidFind.Find(Vid, d.ProductID, 0xFF600061u)?.DevicePath == d.DevicePath; } catch { return false; } });
        }
        catch { return null; }
    }
    public static bool Present() => Find() != null;

    public static Board Board = new Board
    {
        Id = "centauri80",
        Title = "奇点80",
        P = "lights.centauri80.",
        DeviceTag = "VID_3854",
        Keys = Map.Keys,
        Leds = Map.Leds,
        MakeLink = () => new Centauri80Link(),
        Present = Present,
        Strips = Zones
    };
}
