using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

/// <summary>熵团 MADE68 Ultra(三模版) — 平板布局,共用 Hive 族 SEND 帧总线。</summary>
internal static class Made68Ultra
{
    public const int Vid = 0x0416;

    /// <summary>三模版运行时于 USB / 2.4G / BT 三组常见 PID 轮换; VID + 产品名双校验足以锁定同一外设。</summary>
    public static HidSharp.HidDevice? Find()
    {
        try
        {
            // The PID check is inclusive, 0x110 through 0x114. BrabenorMade68Pro uses the same VID
            // and range, so only the name test separates the two boards.
            return DeviceList.Local.GetHidDevices(Vid)
                .FirstOrDefault(d => { try { return d.ProductID is >= 0x110 and <= 0x114 && (d.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant().Contains("MADE68ULTRA") && HidFind.Find(Vid, d.ProductID, 0xFF600061u)?.DevicePath == d.DevicePath; } catch { return false; } });
        }
        catch { return null; }
    }
    public static bool Present() => Find() != null;

    /// <summary>
    /// BrabenorMade68Pro reads this map too, so changing the file affects both boards.
    /// </summary>
    public static readonly (KeySlot[] Keys, int Leds, (int Led, int Count)[] Multi) Map =
        UnitMap.Load("made68ultraplus_map.json");
    public static readonly int SendLeds = HiveStrip.SendLeds(103, "made68ultra_extra.json");
    public static readonly HiveZone[] Zones = HiveStrip.Load("made68ultra_extra.json").zones;
    public static readonly (int Code, (int Led, double Strength)[] Leds)[] Blend =
        Made68V2.LoadBlend("made68ultra_extra.json");

    /// <summary>
    /// Declared after Map, SendLeds and Blend so their values exist when it is built.
    /// </summary>
    public static Board Board = new Board
    {
        Id = "made68ultra",
        Title = "MADE68 Ultra",
        P = "lights.made68ultra.",
        DeviceTag = "VID_0416&PID_011",
        Keys = Map.Keys,
        Leds = Map.Leds,
        MakeLink = () => new Centauri80Link("made68ultra", Find, Map.Leds, [], true, SendLeds, Blend),
        Present = Present,
        Strips = Zones
    };
}
