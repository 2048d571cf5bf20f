namespace DeviceBattery;

/// <summary>
/// Static registry of SteelSeries keyboard variants.
/// </summary>
internal static class TunerSteelCatalog
{
    /// <summary>
    /// Product ids are written in decimal and equal the hex suffix in each key, e.g. 5660 = 0x161C,
    /// so keep both in step when adding a model. The first two entries share one display label, so
    /// only the id and key tell them apart.
    /// </summary>
    public static readonly SteelSeriesKb.Model[] Models =
    [
        new(
            5660, "steelseries-tuner-161c", "赛睿 Apex 5 · 有线测试",
            58, 642, 1, "tuner_steel_161c_map.json", legacyOlder: false, usbBulk: false,
            productNoTokenRequired: true),
        new(
            5712, "steelseries-tuner-1650", "赛睿 Apex 5 · 有线测试",
            58, 642, 1, "tuner_steel_1650_map.json", legacyOlder: false, usbBulk: false,
            productNoTokenRequired: true),
        new(
            5696, "steelseries-tuner-1640", "赛睿 Apex Pro Gen3 · 有线测试",
            58, 642, 1, "tuner_steel_1640_map.json", legacyOlder: false, usbBulk: false,
            productNoTokenRequired: true),
        new(
            5704, "steelseries-tuner-1648", "赛睿 Apex Pro Mini Gen3 · 有线测试",
            64, 642, 1, "tuner_steel_1648_map.json", legacyOlder: true, usbBulk: false,
            productNoTokenRequired: true),
        new(
            5668, "steelseries-apexpro-mini-w1624", "赛睿 Apex Pro Mini 无线版 (1624) · 实验",
            97, 642, 3, "steelseries_mini_map.json", legacyOlder: false, usbBulk: false, productNoTokenRequired: false),
        new(
            5702, "steelseries-apexpro-tkl-gen3w1646", "赛睿 Apex Pro TKL Gen 3 无线版 (1646) · 实验",
            97, 642, 3, "steelseries_tkl_gen3_map.json", legacyOlder: true, usbBulk: false, productNoTokenRequired: false),
    ];
}
