/*
 * Exposes a single "side" lighting zone for boards without a zone table. The zone is drawn by a
 * HiveStripRender cached per prefix and LED set. In follow mode Apply leaves the colours
 * untouched; otherwise it paints the given LEDs into the frame.
 */
namespace DeviceBattery;

/// <summary>
/// 旧式灯带:没有分区表、只带侧灯条 / 顶部灯条的板子(SideBar、Falchion 顶条、按前缀调亮度的灯带)。
/// 设置放在 HiveStrip 的 "side" 区;「跟随灯效」时不接手(交回调用方按灯带亮度缩放),其他模式按 HiveStripRender 画。
/// </summary>
internal static class LegacyStrip
{
    public const string ZoneId = "side";
    public static readonly string[] Notes =
    [
        "跟随灯效：灯带取离它最近的按键颜色。其他模式由 Peldera 实时生成，只走灯效流、不改键盘里存的设置，停止播放后回到键盘自己的灯效。",
    ];

    static readonly object lk = new();
    static readonly Dictionary<string, HiveStripRender> renders = new();

    /// <summary>这块板的灯带走旧式设置:自己没有分区表,但有侧灯条或设置页显示灯带亮度。</summary>
    public static bool Supported(Board b) => b.Strips.Length == 0 && b.Id != "asus-tx75" && StripBright.Shown(b);

    /// <summary>给分区卡片用的一区;不支持的板子是空的。</summary>
    public static HiveZone[] Catalog(Board b)
    {
        if (!Supported(b)) return [];
        // Without side LED information, the zone assumes 16 LEDs.
        int n = b.Side?.Count ?? 16;
        var leds = Enumerable.Range(0, n).ToArray();
        // Positions spread evenly from 0 to 1. For example, 5 LEDs get 0, 0.25, 0.5, 0.75 and 1,
        // while a single LED sits at 0.5.
        var pos = leds.Select(i => n > 1 ? (double)i / (n - 1) : 0.5).ToArray();
        return [new HiveZone { Id = ZoneId, Name = "灯带", Leds = leds, LoopPos = pos, LocalPos = pos, Segs = [leds] }];
    }

    /// <summary>这个前缀的灯带在放会动的模式(主灯帧不变时也要接着发)。</summary>
    public static bool Animated(string p) => HiveStrip.Animated(HiveStrip.Get(p, ZoneId).Mode);

    /// <summary>按 "side" 区的设置画 leds 这几颗灯;跟随灯效时返回 false,不动 col。</summary>
    public static bool Apply(byte[] col, int[] leds, string p, double now, double k = 1)
    {
        if (HiveStrip.Get(p, ZoneId).Mode == "follow") return false;
        // Indices whose RGB triple would run past col are dropped.
        var use = leds.Where(i => i >= 0 && (i + 1) * 3 <= col.Length).ToArray();
        if (use.Length == 0) return true;
        // The key joins the prefix and the LED list, so each distinct LED set keeps its own
        // renderer.
        string key = p + "|" + string.Join(",", use);
        HiveStripRender r;
        lock (lk)
            if (!renders.TryGetValue(key, out r!))
            {
                var pos = use.Select((_, i) => use.Length > 1 ? (double)i / (use.Length - 1) : 0.5).ToArray();
                renders[key] = r = new HiveStripRender([new HiveZone { Id = ZoneId, Name = "灯带", Leds = use, LoopPos = pos, LocalPos = pos, Segs = [use] }], p);
            }
        // SetFollow gets the current frame before Apply draws into it.
        r.SetFollow(col);
        r.Apply(col, now, k);
        return true;
    }
}
