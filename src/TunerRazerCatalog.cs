namespace DeviceBattery;

/// <summary>
/// Razer wireless receivers (HyperSpeed dongles). They answer only on the fixed tid 0x9F and are
/// identity-checked (RequireIdentity), so they never roll; battery is read on that tid while
/// streaming (BatterySpec lists their ids).
/// </summary>
internal static class TunerRazerCatalog
{
    public static readonly RazerKb.Model[] Models =
    [
        new(0x0271, "razer-bw-v3mini-hs", "雷蛇黑寡妇蜘蛛 V3 Mini HyperSpeed 无线 · 实验", 5, 16, 80, "razer_bw_v3mini_map.json", [0x9F]),
        new(0x0296, "razer-dsv2pro-tkl-hs", "雷蛇噬魂金蝎 V2 专业版 TKL 无线 · 实验", 6, 17, 102, "razer_dsv2pro_tkl_map.json", [0x9F]),
    ];

    public static readonly HashSet<int> Receivers = [.. Models.Select(m => m.Pid)];

    /// <summary>Catalog models roll tids like RazerKb.SrgbFwRoll, except the receivers.</summary>
    public static bool AutoRoll(int pid) => Models.Any(m => m.Pid == pid) && !Receivers.Contains(pid);
}
