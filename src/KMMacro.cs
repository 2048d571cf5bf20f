/*
 * Expands macro steps into a flat list of key events with waits for playback. Also holds the fixed
 * media-action table, whose titles are looked up by id.
 */
namespace DeviceBattery;

/// <summary>宏的步骤展开成按键事件(回放用,见 KMRunLoop / KMRunner)。</summary>
internal static class KMMacro
{
    /// <summary>一个事件:哪个键、按下还是松开、发之前等几毫秒。</summary>
    public record struct Ev(int Usage, bool Down, int WaitMs);

    /// <summary>录宏时记得下来的键:键表里有的键。</summary>
    public static bool Recordable(int u) => KMKeys.Known(u);

    /// <summary>普通键一步 = 按下 + 松开;修饰键按 Edge 只发一边。第一个事件不等,之后每个等 interval 毫秒。</summary>
    public static List<Ev> Expand(IList<KMStep> steps, int interval)
    {
        // The interval is clamped to 0–10000 ms. For example, two plain steps at 30 ms give down A
        // (0), up A (30), down B (30) and up B (30).
        var wait = Math.Clamp(interval, 0, 10000);
        var r = new List<Ev>();
        foreach (var s in steps)
        {
            if (s.Edge != "up") r.Add(new(s.Usage, true, r.Count == 0 ? 0 : wait));
            if (s.Edge != "down") r.Add(new(s.Usage, false, r.Count == 0 ? 0 : wait));
        }
        return r;
    }
}

/// <summary>媒体动作:id、虚拟键码(0 = 不是按键,调屏幕亮度)、名字、按键 chip 上的短字。</summary>
internal static class KMMedia
{
    public static readonly (string key, int vk, string zh, string chip)[] List =
    {
        ("playPause", 0xB3, "播放 / 暂停", "⏯"),
        ("next", 0xB0, "下一首", "⏭"),
        ("previous", 0xB1, "上一首", "⏮"),
        ("volumeUp", 0xAF, "音量 +", "🔊+"),
        ("volumeDown", 0xAE, "音量 −", "🔉−"),
        ("mute", 0xAD, "静音", "🔇"),
        ("brightnessUp", 0, "屏幕亮度 +", "🔆+"),
        ("brightnessDown", 0, "屏幕亮度 −", "🔅−"),
    };

    /// <summary>
    /// An unknown id gives a default tuple whose zh is null, so the id itself is returned.
    /// </summary>
    public static string Title(string id) => List.FirstOrDefault(x => x.key == id).zh ?? id;
}
