using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 狼蛛 F75 Max (WELNORA-F 用户级 HID · VID_0C45 PID_800A) 与 F75 HE/V2 (HFD 链路 · VID_38A6 PID_27xx)。
/// </summary>
internal static class WelnoraF75Variants
{
    static HidDevice? FindHfd(int pid)
    {
        if (!Pids.Contains(pid)) return null;
        return DeviceList.Local.GetHidDevices(0x38A6, pid).FirstOrDefault(d =>
        {
            try
            {
                return d.GetMaxOutputReportLength() == 65 && d.GetMaxInputReportLength() == 65 &&
                       d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF680061u));
            }
            catch { return false; }
        });
    }

    static HidDevice? FindMax() => DeviceList.Local.GetHidDevices(0x0C45, 0x800A).FirstOrDefault(d =>
    {
        try { return HidName.Same(d.GetProductName(), "WELNORA F75Max") && d.GetMaxFeatureReportLength() == 65 &&
            d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u)); }
        catch { return false; }
    });

    static readonly KeySlot[] Ansi = UnitMap.Load("welnora_f75hfd_map.json").Keys;
    static readonly KeySlot[] Iso = UnitMap.Load("welnora_f75he_iso_map.json").Keys;
    static readonly KeySlot[] Max = UnitMap.Load("welnora_f75max_map.json").Keys;
    /// <summary>
    /// Static fields initialise in textual order, and Boards reads Ansi, Iso, Max and Pids while it
    /// is built, so these must stay declared above it.
    /// </summary>
    static readonly int[] Pids = { 0x2768, 0x273F, 0x2758, 0x2729, 0x2756, 0x2742 };

    public static readonly Board[] Boards = Pids
        .Select(pid =>
        {
            // PIDs 0x2729, 0x2756 and 0x2742 are HE. The rest are V2.
            bool he = pid is 0x2729 or 0x2756 or 0x2742;
            string family = he ? "welnora-f75he" : "welnora-f75v2";
            return new Board
            {
                Id = pid is 0x2768 or 0x2729 ? family : $"{family}-{pid:x4}",
                Title = he ? "狼蛛 F75 HE · 测试" : "狼蛛 F75 V2 · 测试",
                P = $"lights.{family}.",
                DeviceTag = $"VID_38A6&PID_{pid:X4}",
                Keys = pid == 0x2756 ? Iso : Ansi, Leds = 112,
                Present = () => FindHfd(pid) != null,
                MakeLink = () => new F87V2Link(family, () => FindHfd(pid), 8, true),
            };
        })
        .Append(new Board
        {
            Id = "welnora-f75max", Title = "狼蛛 F75 Max · 测试", P = "lights.welnora-f75max.",
            DeviceTag = "VID_0C45&PID_800A", Keys = Max, Leds = 128,
            Present = () => FindMax() != null,
            MakeLink = () => new F98WiredLink(FindMax, Max, "welnora-f75max"),
        })
        .ToArray();
}
