using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidSharp;
using HidSharp.Reports;
namespace DeviceBattery;


/// <summary>
/// 瓦尔基里 VK87 V2 / VK87 Max V2 / VK75 系列 · 远程灯。
///
/// 与 Air108 B 版同一套包格式,这里共用 Air108 的收发底层,只换 PID、型号号与映射。
/// </summary>
internal sealed class VkRyGen2
{
    public const int Vid = 0x374A;

    private readonly int pid, did;
    public readonly string Tag;
    public readonly (KeySlot[] Keys, int Leds, (int, int)[] D) Map;
    public readonly RyGen2Target Target;
    public readonly Board Board;
    /// <summary>
    /// The cache belongs to each instance, so two instances probing the same path each query it
    /// once. All queries still run one at a time under Air108.Io.
    /// </summary>
    private readonly Dictionary<string, (int? Did, DateTime At)> seen = new();

    /// <summary>
    /// Each instance accepts exactly one PID and one model number.
    /// </summary>
    public VkRyGen2(int pid, int did, string tag, string title, string map)
    {
        this.pid = pid; this.did = did; Tag = tag;
        Map = UnitMap.Load(map);
        Target = new RyGen2Target(tag, new HashSet<int> { did }, Find,
            "要插线,用前先完全退出 Valkyrie 驱动和 vkhub 网页;Peldera 推灯时键盘自带的指示灯不工作(固件限制,官方驱动也一样),大写 / 数字锁定改看 Caps / NumLock 键帽灯变白");
        Board = new()
        {
            Id = tag, Title = title, P = "lights." + tag + ".",
            DeviceTag = $"VID_{Vid:X4}&PID_{pid:X4}",
            Keys = Map.Keys, Leds = 126, MakeLink = () => new Air108Link(Target), Present = Present,
        };
    }

    private static bool Fit(HidDevice d)
    {
        try
        {
            return d.GetMaxFeatureReportLength() >= 65
                && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFFFF0002u));
        }
        catch { return false; }
    }

    private IEnumerable<HidDevice> Candidates()
    {
        // Where is lazy, so Fit runs during the foreach in Find. Fit catches its own errors.
        try { return DeviceList.Local.GetHidDevices(vendorID: Vid, productID: pid).ToArray().Where(Fit); }
        catch { return Array.Empty<HidDevice>(); }
    }

    private int? Probe(HidDevice d)
    {
        lock (Air108.Io)
        {
            // Same rule as Air108: a known number is kept forever, and a miss is retried after 10
            // seconds.
            if (seen.TryGetValue(d.DevicePath, out var c) && (c.Did != null || (DateTime.UtcNow - c.At).TotalSeconds < 10))
                return c.Did;
            int? got = null;
            try
            {
                int len = Math.Max(65, d.GetMaxFeatureReportLength());
                using var s = d.Open();
                var r = Air108.Query(s, len, 0x8F);
                if (r != null) got = Air108.DidOf(r);
            }
            catch { }
            seen[d.DevicePath] = (got, DateTime.UtcNow);
            Target.Log($"{d.VendorID:X4}:{d.ProductID:X4} FFFF/2 读 8F:" + (got.HasValue ? $"型号号 {got}" + (got == did ? "" : "(不认识,不接)") : "没回包"));
            return got;
        }
    }

    public HidDevice Find()
    {
        // got is null when there is no reply, and null never equals did, so silent devices are
        // skipped.
        foreach (var d in Candidates()) { var x = Probe(d); if (x == did) return d; }
        return null;
    }

    public bool Present()
    {
        try { return Find() != null; }
        catch { return false; }
    }
}

internal static class VK87V2
{
    /// <summary>
    /// The arguments are decimal. PID 41575 is 0xA267, so DeviceTag reads VID_374A&amp;PID_A267,
    /// and model number 3276 is 0x0CCC.
    /// </summary>
    public static readonly VkRyGen2 Std = new(41575, 3276, "valkyrie-vk87v2", "VK87 V2", "vk87v2_map.json");
    public static readonly VkRyGen2 Max = new(41584, 3581, "valkyrie-vk87maxv2", "VK87 Max V2", "vk87maxv2_map.json");
}

internal static class VK75
{
    public static readonly VkRyGen2 Max = new(41552, 3247, "valkyrie-vk75max", "瓦尔基里 VK75 Max · 测试", "vk75max_map.json");
    public static readonly VkRyGen2 Std = new(41603, 4104, "valkyrie-vk75", "瓦尔基里 VK75 · 测试", "vk75_map.json");
}
