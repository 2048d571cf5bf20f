/*
 * Keeps a brightness factor for each keyboard's side bars, cached in memory after the first read
 * from settings. It applies the factor in place to 3-byte colours, chosen either by an index range
 * or by a list of LED indices.
 */
namespace DeviceBattery;

/// <summary>侧灯条的亮度系数，按键盘分别保存。</summary>
internal static class StripBright
{
    static readonly object lk = new();
    static readonly Dictionary<string, double> cache = new();

    /// <summary>0~2,1=原样。</summary>
    public static double Get(string p)
    {
        lock (lk)
        {
            if (cache.TryGetValue(p, out var v)) return v;
            // A stored value outside 0..2 is clamped; a missing one reads as 1.
            return cache[p] = Math.Clamp(Settings.Double(p + "stripBright", 1.0), 0, 2);
        }
    }
    public static void Set(string p, double v)
    {
        v = Math.Clamp(v, 0, 2);
        lock (lk) cache[p] = v;
        Settings.Set(p + "stripBright", v);
    }
    /// <summary>给 col 的第 from..to-1 颗灯乘上侧灯系数(改写传入的数组本身)。</summary>
    public static void Apply(byte[] col, int from, int to, string p)
    {
        double k = Get(p);
        // A factor of exactly 1 leaves the array untouched.
        if (k == 1) return;
        for (int i = Math.Max(0, from); i < to && (i + 1) * 3 <= col.Length; i++)
            Scale(col, i, k);
    }
    public static void Apply(byte[] col, IEnumerable<int> leds, string p)
    {
        double k = Get(p);
        if (k == 1) return;
        foreach (int i in leds)
            if (i >= 0 && (i + 1) * 3 <= col.Length)
                Scale(col, i, k);
    }
    static void Scale(byte[] col, int i, double k)
    {
        // Each channel is rounded and capped at 255; with factor 1.5, 100 becomes 150 and 200
        // becomes 255.
        for (int c = 0; c < 3; c++) col[i * 3 + c] = (byte)Math.Min(255, Math.Round(col[i * 3 + c] * k));
    }
    /// <summary>这把键盘要不要显示侧灯亮度滑杆。</summary>
    public static bool Shown(Board b)
    {
        // A bar on channel 221 shows the slider only once the side-light firmware has been
        // detected; bars on other channels always show it.
        if (b.Side != null) return b.Side.Cmd != 221 || SideBar.K99FwSeen();
        return b.Id switch
        {
            "nut108" or "nut65" or "aurora80" or "pmo-p75" => true,
            "welnora-nova98" => Nova98.StripFwSeen(),
            _ => false,
        };
    }
}
