/*
 * Holds colour correction for each keyboard, read once from settings and cached per prefix under
 * one lock. Apply passes a frame through an optional low-brightness table, then the vividness
 * pull, then integer RGB percentages. It returns the input itself when all three are neutral. A
 * separate test mode remembers one keyboard and one colour for three minutes, and TestFrame paints
 * that colour.
 */
namespace DeviceBattery;

/// <summary>按键盘分别保存的白平衡：RGB 三路百分比、低亮度查表和鲜艳度，另有整键盘纯色测试。</summary>
internal static class WhiteBalance
{
    static readonly object lk = new();
    static readonly Dictionary<string, int[]> cache = new();
    static readonly Dictionary<string, bool> lowCache = new();
    static readonly Dictionary<string, int> vividCache = new();
    static string testP;
    static long testAt;
    static int testC;

    /// <summary>2.2 伽马查表。</summary>
    public static readonly byte[] Full = Enumerable.Range(0, 256)
        .Select(v => (byte)Math.Round(255 * Math.Pow(v / 255.0, 2.2), MidpointRounding.AwayFromZero)).ToArray();

    public static readonly byte[][] TestColors =
    {
        new byte[] { 255, 255, 255 },
        new byte[] { 255, 0, 0 },
        new byte[] { 0, 255, 0 },
        new byte[] { 0, 0, 255 },
        new byte[] { 255, 255, 0 },
        new byte[] { 255, 0, 255 },
    };

    static bool St63(string p) => p != null && p.StartsWith("lights.keyverse-st63");

    public static int[] Default(string p) => St63(p) ? new[] { 100, 70, 100 } : new[] { 100, 100, 100 };

    public static bool LowDefault(string p) => St63(p) || p == "lights.irok-mg75v2.";

    /// <summary>
    /// Prefixes whose low mode is on by default use the 2.2 gamma table; all others use
    /// Mad60QLow.Table.
    /// </summary>
    static byte[] LowTable(string p) => LowDefault(p) ? Full : Mad60QLow.Table;

    public static int[] Get(string p)
    {
        lock (lk)
        {
            if (cache.TryGetValue(p, out var v)) return v;
            return cache[p] = Parse(Settings.String(p + "wb"), Default(p));
        }
    }

    static int[] Parse(string s, int[] v)
    {
        // Only a value with exactly three comma-separated parts is read. A part that is not an
        // integer keeps its default and the rest are clamped, so "90, x, 120" gives 90,100,100
        // against a default of 100,100,100.
        var parts = (s ?? "").Split(',');
        if (parts.Length == 3)
            for (int i = 0; i < 3; i++)
                if (int.TryParse(parts[i].Trim(), out int n)) v[i] = Math.Clamp(n, 0, 100);
        return v;
    }

    public static void Set(string p, int r, int g, int b)
    {
        var v = new[] { Math.Clamp(r, 0, 100), Math.Clamp(g, 0, 100), Math.Clamp(b, 0, 100) };
        var d = Default(p);
        lock (lk) cache[p] = v;
        // A value equal to the default clears the setting instead of being stored.
        Settings.Set(p + "wb", v[0] == d[0] && v[1] == d[1] && v[2] == d[2] ? null : $"{v[0]},{v[1]},{v[2]}");
    }

    public static bool Low(string p)
    {
        lock (lk)
        {
            if (lowCache.TryGetValue(p, out var v)) return v;
            return lowCache[p] = Settings.Bool(p + "wbLow", LowDefault(p));
        }
    }

    public static void SetLow(string p, bool on)
    {
        lock (lk) lowCache[p] = on;
        Settings.Set(p + "wbLow", on);
    }

    public static int Vivid(string p)
    {
        lock (lk)
        {
            if (vividCache.TryGetValue(p, out var v)) return v;
            return vividCache[p] = Math.Clamp(Settings.Int(p + "wbVivid", 0), 0, 100);
        }
    }

    public static void SetVivid(string p, int x)
    {
        x = Math.Clamp(x, 0, 100);
        lock (lk) vividCache[p] = x;
        // Zero is the default, so it clears the setting.
        if (x == 0) Settings.Set(p + "wbVivid", (string)null);
        else Settings.Set(p + "wbVivid", x);
    }

    /// <summary>把通道 c 按强度 k(0..100)往远离最大通道 m 的方向拉，使颜色更饱和。</summary>
    public static int VividC(int c, int m, int k) => m == 0 ? c : c - (k * c * (m - c) + 50 * m) / (100 * m);

    public static byte[] Apply(byte[] f, string p)
    {
        if (f == null) return f;
        var wb = Get(p);
        bool low = Low(p);
        int vivid = Vivid(p);
        // When every setting is neutral the same array comes back, not a copy; otherwise the
        // output is a new array.
        if (!low && vivid == 0 && wb[0] == 100 && wb[1] == 100 && wb[2] == 100) return f;
        var table = low ? LowTable(p) : null;
        var o = new byte[f.Length];
        int n = f.Length / 3 * 3;
        for (int i = 0; i < n; i += 3)
        {
            int r = table == null ? f[i] : table[f[i]];
            int g = table == null ? f[i + 1] : table[f[i + 1]];
            int b = table == null ? f[i + 2] : table[f[i + 2]];
            // Each channel is measured against the pixel's brightest channel m. The brightest
            // channel and any zero channel keep their value, while the middle ones drop; with
            // k=100, m=200 and c=100, the channel falls to 50.
            if (vivid > 0)
            {
                int m = Math.Max(r, Math.Max(g, b));
                r = VividC(r, m, vivid);
                g = VividC(g, m, vivid);
                b = VividC(b, m, vivid);
            }
            // The percentages scale by integer division, which truncates, so 255 at 70% gives 178.
            o[i] = (byte)(r * wb[0] / 100);
            o[i + 1] = (byte)(g * wb[1] / 100);
            o[i + 2] = (byte)(b * wb[2] / 100);
        }
        // Trailing bytes of an incomplete pixel get the table and the percentage for their
        // position, but no vividness.
        for (int i = n; i < f.Length; i++)
            o[i] = (byte)((table == null ? f[i] : table[f[i]]) * wb[i % 3] / 100);
        return o;
    }

    /// <summary>开/关某把键盘的纯色测试；c 是 TestColors 里的序号。</summary>
    public static void Test(string p, bool on, int c = 0)
    {
        lock (lk)
        {
            // Turning the test on moves it to p; turning it off clears it only if p holds it. Both
            // refresh the timestamp that Testing compares against 180000 ms. The colour index is
            // shared by all keyboards.
            testP = on ? p : testP == p ? null : testP;
            testAt = Environment.TickCount64;
            if (on) testC = Math.Clamp(c, 0, TestColors.Length - 1);
        }
    }

    /// <summary>测试开着且不超过 3 分钟。</summary>
    public static bool Testing(string p)
    {
        lock (lk) return testP == p && Environment.TickCount64 - testAt < 180000;
    }

    public static int TestColor
    {
        get { lock (lk) return testC; }
    }

    public static byte[] TestFrame(int len, double bright)
    {
        var c = TestColors[TestColor];
        var o = new byte[len];
        // The colour repeats every three bytes, scaled by bright, rounded and clamped, so a length
        // that is not a multiple of 3 ends partway through a colour.
        for (int i = 0; i < len; i++)
            o[i] = (byte)Math.Clamp(Math.Round(c[i % 3] * bright), 0, 255);
        return o;
    }
}
