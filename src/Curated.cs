using NAudio.CoreAudioApi;

namespace DeviceBattery;

internal static class Curated
{
    // 收藏用的键:律动效果按家族归并,GIF 加前缀
    public static string? FavKey(Lights l, string n)
    {
        var r = l.Reactives.FirstOrDefault(x => x.Name == n);
        if (r != null) return ReactiveEffect.Family(r.Name) is { } f ? "fam:" + f.Item1 : r.Name;
        return l.Effects.Any(x => x.Name == n) ? "gif:" + n : null;
    }

    public static readonly (string, string[])[] Scenes =
    {
        ("办公", new[] { "波浪·彩虹", "极光", "呼吸·彩虹", "霓虹渐变", "丝绸", "水面光斑", "渐变·彩虹", "暖白", "时间进度", "番茄钟" }),
        ("游戏", new[] { "环绕·光谱", "赛博朋克", "扫描光带", "涟漪", "余辉(彩虹)", "电竞高亮", "霓虹边框", "超空间跃迁", "雷暴", "时空隧道" }),
        ("音乐", new[] { "频谱柱·光谱", "节拍闪光·光谱", "镜像频谱·光谱", "霓光频谱", "声浪·光谱", "律动环绕·光谱", "冲击波·光谱", "律动星空", "低音上涌", "律动火焰" }),
        ("夜间", new[] { "星空", "烛光", "萤火虫", "夜雪", "细雨", "星云", "日落", "水母", "呼吸引导", "Lofi 慢调" }),
    };
}

internal static class OnboardPicks
{
    public static string[] Picks(int keys, bool music)
    {
        // The third pick depends on key count: up to 72, 73 to 95, or more. For example, 87 keys
        // without music gives "极光".
        string third = keys <= 72 ? (music ? "节拍闪光·光谱" : "呼吸·彩虹")
            : keys <= 95 ? (music ? "频谱柱·光谱" : "极光")
            : (music ? "频谱柱·光谱" : "星空");
        return new[] { "波浪·彩虹", "涟漪", third };
    }

    public static bool MusicOK()
    {
        // Any failure in audio enumeration counts as having no output device.
        try
        {
            using var e = new MMDeviceEnumerator();
            return e.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch { return false; }
    }

    public static readonly string[] Fallback = { "极光", "呼吸·彩虹", "星空", "雨滴", "扩散", "海浪", "霓虹渐变", "环绕·光谱" };
}

internal static class SwitchFade
{
    /// <summary>
    /// This key holds the duration. The transition kind is stored under "lights.switchTransition".
    /// </summary>
    public const string Key = "lights.switchFade";

    /// <summary>
    /// The list is rebuilt on every access.
    /// </summary>
    public static string[] Kinds => new[] { "none", "random" }.Concat(ShowCore.TransInfo.Select(t => t.Item1)).ToArray();

    /// <summary>
    /// Unknown, empty or null values become "fade".
    /// </summary>
    public static string Normalize(string value) => Kinds.Contains(value) ? value : "fade";

    public static string Kind
    {
        get => Normalize(Settings.String("lights.switchTransition"));
        set
        {
            Settings.Set("lights.switchTransition", Normalize(value));
            // Choosing a transition while the duration is 0 or less resets it to 0.35 s.
            if (Kind != "none" && Secs <= 0) Secs = 0.35;
        }
    }

    public static double Secs
    {
        get => Settings.Double(Key, 0.35);
        set => Settings.Set(Key, value);
    }

    // 帧率太低时不做过渡,偏低时缩短
    public static double For(LightPlayer p)
    {
        double secs = Secs;
        if (Kind == "none" || secs <= 0 || !p.Playing) return 0;
        // When fps and cap are both 0, rate stays infinite and the full duration is used. With fps
        // 30 and cap 12, rate is 12, so the result is at most 0.2 s.
        var (fps, cap) = p.Stats.Rate;
        double rate = double.PositiveInfinity;
        if (fps > 0) rate = fps;
        if (cap > 0) rate = Math.Min(rate, cap);
        if (rate < 10) return 0;
        if (rate < 15) return Math.Min(secs, 0.2);
        return secs;
    }

    public static readonly double[] Choices = { 0, 0.25, 0.35, 0.5 };
}

internal static class HoverThumb
{
    static readonly object lk = new();
    /// <summary>
    /// This is a single-entry cache keyed by GIF path. It is shared across threads under lk.
    /// </summary>
    static (string path, List<byte[]> frames, double[]? delays)? gif;

    public static byte[]? Frame(Lights l, string? id, double t0)
    {
        double now = Now.Seconds;
        var keys = l.Keys;
        if (keys.Length == 0 || id == null) return null;
        if (id.StartsWith("r:"))
        {
            var r = l.Reactives.FirstOrDefault(x => x.Name == id[2..]);
            if (r == null) return null;
            return r.Render(now, Presses(keys, t0, now), new HashSet<int>(), 1, keys);
        }
        if (id.StartsWith("g:"))
        {
            var e = l.Effects.FirstOrDefault(x => x.Name == id[2..]);
            if (e == null) return null;
            List<byte[]> frames; double[]? delays;
            lock (lk)
            {
                if (gif?.path != e.Path)
                {
                    var s = e.Sample(new Transform(false, false, false), keys, false);
                    // An empty sample is not cached, so the next call samples again.
                    if (s.Count == 0) return null;
                    gif = (e.Path, s, e.Delays);
                }
                frames = gif.Value.frames; delays = gif.Value.delays;
            }
            if (frames.Count == 1) return frames[0];
            // Delays are used only if there is one per frame, each floored to 0.02 s; otherwise
            // each frame gets 0.1 s. For delays 0.01 and 0.1, the cycle is 0.12 s, and t = 0.05
            // shows frame 1.
            var d = delays != null && delays.Length == frames.Count
                ? delays.Select(x => Math.Max(0.02, x)).ToArray()
                : Enumerable.Repeat(0.1, frames.Count).ToArray();
            double t = (now - t0) % d.Sum();
            for (int i = 0; i < d.Length; i++)
            {
                if (t < d[i]) return frames[i];
                t -= d[i];
            }
            // This covers floating-point rounding at the end of the cycle.
            return frames[frames.Count - 1];
        }
        return null;
    }

    // 每 0.45 秒假装按一个键,最多留 6 个
    static List<Press> Presses(KeySlot[] ks, double start, double now)
    {
        // n is the index of the latest press. Presses before start are never produced.
        long n = (long)Math.Floor((now - start) / 0.45);
        var list = new List<Press>();
        for (int i = 0; i < 6; i++)
        {
            long k = n - i;
            if (k < 0) break;
            double t = start + k * 0.45;
            // Hashing the press index means the same press lands on the same key in every frame.
            var key = ks[(int)((uint)((int)k * -1640531535 >>> 7) % (uint)ks.Length)];
            // Each press releases 0.12 s after it starts, and Up is null while it is still held.
            // Hue advances 0.37 per press, wrapped to 0..1.
            list.Add(new Press { Slot = key.Slot, X = key.Cx, Y = key.Cy, T = t, Hue = k * 0.37 % 1, Up = now - t > 0.12 ? t + 0.12 : null });
        }
        return list;
    }
}
