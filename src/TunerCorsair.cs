namespace DeviceBattery;

/// <summary>
/// 海盗船键盘（有线测试版）：按 PID 找设备，灯位图从资源里读
/// </summary>

static class TunerCorsair
{
    /// <summary>
    /// Pid is the USB product ID. Map is a resource name without the .json extension.
    /// </summary>
    public sealed record Model(int Pid, string Id, string Title, string Map);

    // 型号表：USB PID、板子 id、显示名、灯位图资源名
    public static readonly Model[] Models =
    [
        new(0x1B11, "corsair-tuner-1b11", "海盗船 K95 RGB · 有线测试", "tuner_corsair_1b11_map"),
        new(0x1B13, "corsair-tuner-1b13", "海盗船 K70 · 有线测试", "tuner_corsair_1b13_map"),
        new(0x1B17, "corsair-tuner-1b17", "海盗船 K65 RGB · 有线测试", "tuner_corsair_1b17_map"),
        new(0x1B20, "corsair-tuner-1b20", "海盗船 Strafe · 有线测试", "tuner_corsair_1b20_map"),
        new(0x1B2D, "corsair-tuner-1b2d", "海盗船 K95 Platinum · 有线测试", "tuner_corsair_1b2d_map"),
        new(0x1B33, "corsair-tuner-1b33", "海盗船 K70 Lux · 有线测试", "tuner_corsair_1b33_map"),
        new(0x1B37, "corsair-tuner-1b37", "海盗船 K65 RGB Lux · 有线测试", "tuner_corsair_1b37_map"),
        new(0x1B38, "corsair-tuner-1b38", "海盗船 K70 Rapidfire · 有线测试", "tuner_corsair_1b38_map"),
        new(0x1B39, "corsair-tuner-1b39", "海盗船 K65 RGB Rapidfire · 有线测试", "tuner_corsair_1b39_map"),
        new(0x1B48, "corsair-tuner-1b48", "海盗船 Strafe MKII · 有线测试", "tuner_corsair_1b48_map"),
        new(0x1B4F, "corsair-tuner-1b4f", "海盗船 K68 · 有线测试", "tuner_corsair_1b4f_map"),
        new(0x1B82, "corsair-tuner-1b82", "海盗船 K95 Platinum SE · 有线测试", "tuner_corsair_1b82_map"),
    ];

    /// <summary>
    /// Built once, when the type is first used, and every map resource is loaded at that moment.
    /// </summary>
    public static readonly Board[] Boards = Models.Select(m =>
    {
        var map = Corsair.Load(m.Map + ".json");
        return new Board
        {
            Id = m.Id,
            Title = m.Title,
            P = "lights." + m.Id + ".",
            DeviceTag = $"VID_1B1C&PID_{m.Pid:X4}",
            Keys = map.Keys,
            Leds = map.Keys.Length,
            Present = () => Find(m) != null,
            MakeLink = () => new CorsairK70Link(map, m.Id, () => Find(m)),
        };
    }).ToArray();

    // 按 PID 找键盘的 RGB 控制接口
    public static HidSharp.HidDevice? Find(Model m) => Corsair.Find([m.Pid], 0xFFC20004u);
}
