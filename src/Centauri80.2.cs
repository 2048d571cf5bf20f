/*
 * Locates the Centauri80 keyboard and describes it as a Board. Find takes the first HID device
 * under vendor 0x3854 whose product name contains CENTAURI80 and whose path equals the device
 * HidFind returns for usage 0xFF600061. LED count, blend table, strip zones and key map are loaded
 * from JSON once, in static initialisers.
 */
using System;
using System.Linq;
using System.Text.Json;
using HidSharp;

namespace DeviceBattery;

// 奇点80(Centauri80,VID 0x3854):按产品名找到键盘,再确认它就是厂商灯光接口(UP 0xFF60 / U 0x0061)。
// 键位映射、灯珠数、边条分区和混色表都从 json 读。
static class Centauri80
{
    public const int Vid = 0x3854;

    public static HidDevice Find()
    {
        try
        {
            // A device whose name read or lookup throws counts as no match; a failure of the
            // enumeration itself returns null.
            return HidSharp.DeviceList.Local.GetHidDevices(Vid)
                .FirstOrDefault(d => { try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("CENTAURI80") && HidFind.Find(Vid, d.ProductID, 0xFF600061) is { } ev && ev.DevicePath == d.DevicePath; } catch { return false; } });
        }
        catch { return null; }
    }
    public static bool Present() => Find() != null;

    public static readonly int SendLeds = HiveStrip.SendLeds(136, "centauri80_extra.json");

    public static readonly (int Bank, (int Led, double A)[] Legs)[] Blend = Made68V2.LoadBlend("centauri80_extra.json");
    public static readonly HiveZone[] Zones = HiveStrip.Load("centauri80_extra.json").Item1;

    // 主体键位映射
    public static readonly (KeySlot[] Keys, int Leds, (int Row, int Col)[] Expand) Map = UnitMap.Load("centauri80_map.json");

    /// <summary>
    /// Static fields initialise in textual order, so Map and Zones must stay above Board; Present
    /// re-enumerates devices on every call.
    /// </summary>
    public static Board Board = new()
    {
        Id = "centauri80", Title = "奇点80", P = "lights.centauri80.", DeviceTag = "VID_3854",
        Keys = Map.Keys, Leds = Map.Leds,
        MakeLink = () => new Centauri80Link(),
        Present = Present,
        Strips = Zones,
    };
}
