/*
 * Finds the HID interface of a MAX102 running the Peldera firmware and describes it as a Board
 * whose Present check is simply Find returning a device. Find filters devices by product name and
 * a 33-byte output report, then asks Max102PelderaLink.Identify. The answer is cached per device
 * path in identities, under the discovery lock.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 维咖 MAX102(Peldera RAM v1 实验固件):产品名含 MAX102、33 字节报告的接口,再由 Max102PelderaLink 读一遍能力核对身份。
/// 核对结果按接口路径缓存:成功的一直留着,失败的 15 秒后再试。
/// </summary>
internal static class Max102Peldera
{
    public static readonly (KeySlot[] keys, int leds, (int, int)[] extra) Map = UnitMap.Load("weikav_max102_map.json");
    public static readonly Board Board = new()
    {
        Id = "weikav-max102-peldera", Title = "维咖 MAX102 · Peldera 实验固件", P = "lights.weikav-max102-peldera.",
        DeviceTag = "", Pids = [], Keys = Map.keys, MakeLink = () => new Max102PelderaLink(), Present = () => Find() != null,
    };

    static readonly object discovery = new();
    static readonly Dictionary<string, (bool ok, DateTime until)> identities = new(StringComparer.OrdinalIgnoreCase);

    public static HidDevice? Find()
    {
        lock (discovery)
            foreach (var d in DeviceList.Local.GetHidDevices())
                try
                {
                    if (!(d.GetProductName() ?? "").ToUpperInvariant().Contains("MAX102") || d.GetMaxOutputReportLength() != 33) continue;
                    // A path is identified again only when it has no entry or its entry has
                    // expired; a success never expires because its until is DateTime.MaxValue.
                    if (!identities.TryGetValue(d.DevicePath, out var c) || c.until <= DateTime.UtcNow)
                    {
                        bool ok = Max102PelderaLink.Identify(d);
                        identities[d.DevicePath] = c = (ok, ok ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(15));
                    }
                    if (c.ok) return d;
                }
                catch { }
        return null;
    }
}
