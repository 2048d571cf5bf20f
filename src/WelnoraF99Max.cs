/*
 * Identifies one wired keyboard that shares its VID/PID with other models. It checks the product
 * name and looks for a specific usage in the report descriptor. It also recognises the knob's Raw
 * Input device, so knob input can be logged once per route while still passing through.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 狼蛛 F99 MAX(有线,VID_0C45&PID_800A,和别的 WELNORA 有线键盘同号,按产品名分)。
/// 屏幕和旋钮 Peldera 不控制:旋钮发的音量键照常放行,这里只认出来、记一笔。
/// </summary>
internal static class WelnoraF99Max
{
    public const int Vid = 0x0C45, Pid = 0x800A;
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] Extra) Map = UnitMap.Load("welnora_f99max_map.json");

    static bool IsF99Max(HidDevice d)
    {
        // Either of two product names matches; any read failure counts as no match.
        try { return HidName.Same(d.GetProductName(), "WELNORA F99 MAX") || HidName.Same(d.GetProductName(), "F99 MAX"); }
        catch { return false; }
    }

    public static HidDevice? Find()
    {
        // Each candidate is tried on its own; a device that throws is skipped and the loop goes
        // on.
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
            try { if (IsF99Max(d) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u))) return d; }
            catch { }
        return null;
    }

    public static bool Present() { try { return Find() != null; } catch { return false; } }

    static readonly Dictionary<nint, bool> knobDev = new();

    /// <summary>Raw Input 的这个设备是不是 F99 MAX 的旋钮(消费者报告)接口:同 VID/PID 且 F99 MAX 插着。每个句柄认一次。</summary>
    public static bool KnobSource(nint dev)
    {
        if (dev == nint.Zero) return false;
        lock (knobDev)
            if (knobDev.TryGetValue(dev, out var hit)) return hit;
        // The check runs outside the lock, so two threads may both work it out for one handle, and
        // the last write wins. A false answer, such as when the keyboard was absent at first
        // sight, stays cached for that handle.
        bool mine = KMRaw.Name(dev).ToUpperInvariant().Contains($"VID_{Vid:X4}&PID_{Pid:X4}") && Present();
        lock (knobDev) knobDev[dev] = mine;
        return mine;
    }

    static readonly HashSet<string> routes = new();

    /// <summary>旋钮转了 / 按了:每条输入路线记一次日志,按键照常放行。</summary>
    public static void KnobInput(string route)
    {
        // HashSet.Add returns false for a route already seen, so each route is logged once per
        // process.
        lock (routes) if (!routes.Add(route)) return;
        KMLog.Write($"F99 MAX 旋钮的音量输入走 {route}(Peldera 不控制旋钮,照常放行)", "[按键]");
    }
}
