using HidSharp;

namespace DeviceBattery;

/// <summary>狼蛛 F98 Pro (画师版) = WELNORA-F-NB98，VID_0C45 PID_800A，128 灯。</summary>
internal static class WelnoraNB98
{
    public static bool ProductMatches(string n) => string.Equals(n?.Trim(), "WELNORA-F-NB98", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// VID/PID 0C45:800A alone is not enough; the product name, a 65-byte feature report and usage
    /// 0xFF130001 together pick the lighting interface. An interface whose probe throws is skipped.
    /// </summary>
    public static HidDevice? Find() => DeviceList.Local.GetHidDevices(0x0C45, 0x800A).FirstOrDefault(d =>
    {
        try { return ProductMatches(d.GetProductName()) && d.GetMaxFeatureReportLength() == 65 &&
            d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u)); }
        catch { return false; }
    });

    public static bool Present() { try { return Find() != null; } catch { return false; } }

    public static readonly (KeySlot[] Keys, int _, (int, int)[] NoLed) Map = UnitMap.Load("welnora_nb98_map.json");

    public static readonly Board Board = new()
    {
        Id = "welnora-nb98", Title = "WELNORA-F-NB98 · 测试", P = "lights.welnora-nb98.", DeviceTag = "VID_0C45&PID_800A",
        Keys = Map.Keys, Leds = 128, Present = Present,
        MakeLink = () => new F98WiredLink(Find, Map.Keys, "welnora-nb98"),
    };
}
