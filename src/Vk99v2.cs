/*
 * Detects a second keyboard model with the same flow as Air108 and reuses its Query and DidOf.
 * Candidates come from one vendor ID and two product IDs, filtered to the FFFF/2 interface. A
 * device is accepted when its model number is in Dids rather than equal to a single value. Probing
 * holds Air108.Io, keeps its own per-path cache and logs through Target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

/// <summary>
/// 瓦尔基里 VK99 V2 · 远程灯。判据:两个 PID、固件型号 3907/3997。
/// 数据口是 FFFF/2,收发用 Air108 的底层。
/// </summary>
internal static class VK99V2
{
    public const int Vid = 0x374A;
    public const string Tag = "valkyrie-vk99v2";
    private static readonly int[] Pids = { 0xA277, 0xA280 };

    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] D) Map = UnitMap.Load("vk99v2_map.json");

    /// <summary>
    /// These are the model numbers 3907 and 3997.
    /// </summary>
    private static readonly HashSet<int> Dids = new() { 0x0F43, 0x0F9D };

    private static readonly Dictionary<string, (int? Did, DateTime At)> seen = new();

    public static readonly RyGen2Target Target = new(
        "valkyrie-vk99v2", Dids, Find,
        "要插线,用前先完全退出 Valkyrie 驱动和 vkhub 网页;Peldera 推灯时键盘自带的指示灯不工作(固件限制,官方驱动也一样),大写 / 数字锁定改看 Caps / NumLock 键帽灯变白");

    public static Board Board = new()
    {
        Id = "valkyrie-vk99v2", Title = "VK99 V2", P = "lights.valkyrie-vk99v2.",
        DeviceTag = $"VID_{Vid:X4}",
        Keys = Map.Keys, Leds = 126, MakeLink = () => new Air108Link(Target), Present = Present,
    };

    private static bool Fit(HidDevice d)
    {
        try
        {
            return d.GetMaxFeatureReportLength() >= 65
                && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFFFF0002u));
        }
        catch { return false; }
    }

    private static IEnumerable<HidDevice> Candidates()
    {
        IEnumerable<HidDevice> Of(int p)
        {
            try { return DeviceList.Local.GetHidDevices(vendorID: Vid, productID: p).ToArray(); }
            catch { return Array.Empty<HidDevice>(); }
        }

        // Devices under 0xA277 come before those under 0xA280.
        return Pids.SelectMany(Of).Where(Fit);
    }

    private static int? Probe(HidDevice d)
    {
        // Shares Air108's lock, so probes of the two boards never interleave their feature-report
        // traffic.
        lock (Air108.Io)
        {
        // Uses the same cache rule as Air108: known numbers are kept for good, and a missing reply
        // is retried after 10 seconds.
        if (seen.TryGetValue(d.DevicePath, out var c) && (c.Did != null || (DateTime.UtcNow - c.At).TotalSeconds < 10))
            return c.Did;
        int? did = null;
        try
        {
            int len = Math.Max(65, d.GetMaxFeatureReportLength());
            using var s = d.Open();
            var r = Air108.Query(s, len, 0x8F);
            if (r != null) did = Air108.DidOf(r);
        }
        catch { }
        seen[d.DevicePath] = (did, DateTime.UtcNow);
        // Every uncached query is logged, because a cache hit returns before this line.
        Target.Log($"{d.VendorID:X4}:{d.ProductID:X4} FFFF/2 读 8F:" + (did.HasValue ? $"型号号 {did}" + (Dids.Contains(did.Value) ? "" : "(不认识,不接)") : "没回包"));
        return did;
        }
    }

    /// <summary>第一块对上的就是。</summary>
    public static HidDevice Find()
    {
        // A device that answers with an unknown number is skipped. Its number stays cached, so it
        // is not asked again.
        foreach (var d in Candidates()) { var did = Probe(d); if (did is { } x && Dids.Contains(x)) return d; }
        return null;
    }

    public static bool Present()
    {
        try { return Find() != null; }
        catch { return false; }
    }
}
