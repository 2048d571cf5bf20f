/* Peldera — PMOKEY WAVE75(VID 14000/0x36B0、PID 12297/0x3009)驱动。
   FF60 口、输出 65 字节的 Aurora 帧;只支持插线。
   灯位 46 混入 45 号灯的颜色。
*/
using HidSharp;
using System.Linq;
namespace DeviceBattery;

internal static class PmoWave75
{
    public const int Vid = 14000;
    public const int Pid = 12297;
    public const string Tag = "pmo-wave75";
    public const string Hint = "只支持插线（2.4G / 蓝牙不支持）；用前先关掉 PMO 网页驱动 / VIA 网页；VIA 版固件不支持。灯位不对请用校准";

    public static HidDevice Find()
    {
        // An exception on one device excludes only that device. An exception from the listing
        // itself yields null.
        try { return DeviceList.Local.GetHidDevices(Vid, Pid).FirstOrDefault(d => { try { return d.GetMaxOutputReportLength() >= 65 && HidFind.Find(Vid, Pid, 0xFF600061u)?.DevicePath == d.DevicePath; } catch { return false; } }); }
        catch { return null; }
    }
    public static bool Present() => Find() != null;

    /// <summary>
    /// Must stay above Board, whose initializer reads Map.
    /// </summary>
    public static readonly (KeySlot[] keys, int leds, (int r, int c)[] cells) Map = UnitMap.Load("pmo_wave75_map.json");

    public static Board Board = new()
    {
        Id = "pmo-wave75", Title = "PMOKEY WAVE75 · 测试", P = "lights.pmo-wave75.",
        DeviceTag = "VID_36B0&PID_3009", Keys = Map.keys, Leds = Map.leds,
        MakeLink = () => new Aurora80Link("pmo-wave75", Find, Map.leds,
            new (int, (int, double)[])[] { (46, new (int, double)[] { (45, 1d) }) }, null, Map.keys.Select(k => k.Slot).ToArray(),
            false, false),
        Present = Present
    };
}
