/* Peldera — VTER Galaxy100 V2(VID 14000/0x36B0、PID 12518/0x30E6)驱动。
   FF60 口、输出 65 字节的 Aurora 帧;只支持插线。
*/
using HidSharp;
using System;
using System.Linq;
namespace DeviceBattery;

internal static class VterGalaxy100V2
{
    public const int Vid = 14000;
    public const int Pid = 12518;
    public const string Tag = "vter-galaxy100v2";
    public const string Hint = "只支持插线（2.4G 接收器 / 蓝牙不支持）；用前先关掉 VTER 网页驱动（vter.rdmctmzt.com）；停止后如果灯没回原样，拔插一次 USB 线即可；灯位不对请用校准";

    public static HidDevice Find()
    {
        // Exact VID/PID match. A device is used only through its FF60 lighting interface with at
        // least 65-byte output.
        try { return DeviceList.Local.GetHidDevices(Vid, Pid).FirstOrDefault(d => { try { return d.GetMaxOutputReportLength() >= 65 && HidFind.Find(Vid, Pid, 0xFF600061u)?.DevicePath == d.DevicePath; } catch { return false; } }); }
        catch { return null; }
    }
    public static bool Present() => Find() != null;

    /// <summary>
    /// Must stay above Board, whose initializer reads Map.
    /// </summary>
    public static readonly (KeySlot[] keys, int leds, (int r, int c)[] cells) Map = UnitMap.Load("vter_galaxy100v2_map.json");

    public static Board Board = new()
    {
        Id = "vter-galaxy100v2", Title = "VTER Galaxy100 V2 · 测试", P = "lights.vter-galaxy100v2.",
        DeviceTag = "VID_36B0&PID_30E6", Keys = Map.keys, Leds = Map.leds,
        MakeLink = () => new Aurora80Link(
            "vter-galaxy100v2",
            Find,         Map.leds,
            Array.Empty<(int, (int, double)[])>(), null, Map.keys.Select(k=>k.Slot).ToArray(), false, false),
        Present = Present
    };
}
