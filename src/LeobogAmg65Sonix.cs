/*
 * Finds the wired AMG65 Sonix keyboard and describes it as a Board. Find matches the vendor and
 * product id, 65-byte reports and a product name containing AMG65, Present reuses Find, and
 * MakeLink creates a new Amg65SonixLink on each call.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>莱奥伯格 AMG65 有线 Sonix 版(0C45:800A,产品名含 AMG65,65 字节报告),走 Amg65SonixLink。</summary>
internal static class LeobogAmg65Sonix
{
    public const int Vid = 0x0C45, Pid = 0x800A;

    public static HidDevice? Find()
    {
        // Any lookup error counts as not found, so Present returns false instead of throwing.
        try { return HidFind.Find(Vid, Pid, null, 65, null, d => (d.GetProductName() ?? "").ToUpperInvariant().Contains("AMG65")); }
        catch { return null; }
    }

    public static bool Present() => Find() != null;

    public static readonly Board Board = new Board
    {
        Id = "leobog-amg65-sonix", Title = "莱奥伯格 AMG65 · 有线 · 测试", P = "lights.leobog-amg65.", DeviceTag = "VID_0C45&PID_800A",
        Keys = LeobogAmg65.Map.Item1, Leds = Amg65SonixProtocol.LegacyItems,
        MakeLink = () => new Amg65SonixLink(),
        Present = Present,
    };
}
