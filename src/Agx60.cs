using System;
using HidSharp;

namespace DeviceBattery;

/// <summary>CNCLVTT AGX60：走 0xDD 灯光帧通道，不读 03 / 07。</summary>
internal static class Agx60
{
    public const int Vid = 0xFEED;
    public const int Pid = 0x5EE4;

    /// <summary>
    /// The product name must contain AGX60 after spaces are removed, in any case.
    /// </summary>
    public static HidDevice Find() =>
        HidFind.Find(Vid, Pid, 0x10000u, 65, 0,
            d => (d.GetProductName() ?? "").Replace(" ", "").Contains("AGX60", StringComparison.OrdinalIgnoreCase));

    public static bool Present()
    {
        try
        {
            return Find() != null;
        }
        catch
        {
            return false;
        }
    }

    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("agx60_map.json");

    public static readonly Board Board = new Board
    {
        Id = "agx60",
        Title = "CNCLVTT AGX60",
        P = "lights.agx60.",
        DeviceTag = "VID_FEED&PID_5EE4",
        Keys = Map.Item1,
        Leds = 128,
        MakeLink = () => new FlAlphaLink("agx60", Map.Item1, Find),
        Present = Agx60.Present
    };
}
