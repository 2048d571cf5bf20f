/*
 * Keeps each board's display-frame centers: per-frame defaults, optionally reshaped by a MusGeo
 * circle, with manual overrides stored per board as JSON in Settings. Overrides are read lazily
 * into an in-memory cache, guarded by one lock, and every Set rewrites that board's whole JSON
 * entry. When no board is passed, Get uses the board named by the calling thread.
 */
using System.Text.Json;

namespace DeviceBattery;

internal static class Centers
{
    public static readonly Dictionary<string, (double X, double Y)> Defaults = new()
    {
        ["同心"] = (0.5, 0.5), ["花开"] = (0.5, 0.5), ["旋转"] = (0.5, 0.5), ["螺旋"] = (0.5, 0.5),
        ["光线"] = (0.5, 0.5), ["螺旋线"] = (0.5, 0.5), ["冲击波"] = (0.45, 0.5), ["能量核心"] = (0.45, 0.5),
        ["频谱圆环"] = (0.45, 0.5), ["底部能量核心"] = (0.35, 0.97), ["底部频谱圆环"] = (0.35, 0.97),
    };

    /// <summary>
    /// When false, Get returns only defaults and skips all overrides.
    /// </summary>
    public static volatile bool Allowed = true;

    // ── 每个板子的中心覆盖（左灯亮光灯 / 右灯亮光灯 各一份）────────────────
    private static readonly object lk = new();
    /// <summary>
    /// Cache of overrides by board, filled by Load; it must only be touched while holding lk.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, (double X, double Y)>> m = new();
    private static Dictionary<string, (double X, double Y)> Load(string board)
    {
        // Once cached, a board is never read from Settings again, so the cache and what Set writes
        // stay in step.
        if (m.TryGetValue(board, out var d)) return d;
        d = new Dictionary<string, (double X, double Y)>();
        try
        {
            var s = Settings.String($"lights.{board}.centers");
            // A missing setting, bad JSON or a null result leaves the board empty, and that empty
            // map is cached. Entries without exactly two numbers are dropped.
            if (s != null) foreach (var kv in JsonSerializer.Deserialize<Dictionary<string, double[]>>(s)!)
                if (kv.Value.Length == 2) d[kv.Key] = (kv.Value[0], kv.Value[1]);
        }
        catch { }
        return m[board] = d;
    }

    /// <summary>
    /// A thread named "lights.X" gives board "X"; any other name, or no name, gives null.
    /// </summary>
    private static string ThreadBoard => Thread.CurrentThread.Name is { } n && n.StartsWith("lights.") ? n[7..] : null;

    /// <summary>取中心。geo 传了就用它的圆周：没动过的那条线跟着圆走（和固件一模一样）；手动摆过的以摆的为准。没有-就默认</summary>
    public static (double X, double Y) Get(string key, string board = null, MusGeo geo = null)
    {
        // Precedence is override, then the geo-adjusted default, then this table, then (0.5, 0.5).
        var def = Defaults.TryGetValue(key, out var dv) ? dv : (0.5, 0.5);
        if (geo != null) def = geo.DefaultCenter(key, def);   // 这个默认已经换了，所以下面改摆自定义时必须带圆周传进来，不然它按方形推
        board ??= ThreadBoard;
        if (!Allowed || board == null) return def;
        lock (lk) return Load(board).TryGetValue(key, out var v) ? v : def;
    }

    /// <summary>复位 把这个板子所有摆过的中心全部清掉·摆放模式里点“点显示框恢复默认”时用</summary>
    public static void ResetAll(string board)
    {
        List<string> keys;
        // The keys are copied first because each Set removes entries from the same dictionary.
        lock (lk) keys = Load(board).Keys.ToList();
        foreach (var k in keys) Set(k, null, board);
    }

    /// <summary>这个显示框已经被摆过没有 “恢复默认”按钮上的√·小点和它的中心在这一个地方定义，别在两处各写一遍</summary>
    public static bool IsMoved(string key, string board)
    {
        lock (lk) return key != null && Load(board).ContainsKey(key);
    }

    /// <summary>设置 null 时连这条一起清掉·落回默认值是硬编码的，不写盘也能算对</summary>
    public static void Set(string key, (double X, double Y)? c, string board)
    {
        string json;
        lock (lk)
        {
            var d = Load(board);
            // Both axes are clamped to [-0.1, 1.1], so (1.3, 0.4) is stored as (1.1, 0.4).
            if (c is var v && v != null) d[key] = (Math.Clamp(v.Value.X, -0.1, 1.1), Math.Clamp(v.Value.Y, -0.1, 1.1));
            else d.Remove(key);
            json = JsonSerializer.Serialize(d.ToDictionary(kv => kv.Key, kv => new[] { kv.Value.X, kv.Value.Y }));
        }
        // The JSON is built under the lock, but the Settings write happens after it is released.
        Settings.Set($"lights.{board}.centers", json);
    }

    /// <summary>应用 A 的全部摆位 照搬到 B·B 原先的摆位整条丢掉 不留半新半旧</summary>
    public static void Copy(string from, string to)
    {
        Dictionary<string, (double X, double Y)> src; HashSet<string> all;
        // The union includes keys only the target has, so Set with null removes them. This calls
        // Set, and so writes Settings, once per key.
        lock (lk) { src = new(Load(from)); all = new(src.Keys.Concat(Load(to).Keys)); }
        foreach (var k in all) Set(k, src.TryGetValue(k, out var v) ? v : null, to);
    }

    /// <summary>Key 名带不带 · 那一段（丢弃它名字取 · 之前的）都能认得出是哪框；认不出的显示框返回 null·只管得了自己的那些</summary>
    public static string KeyFor(string name)
    {
        // "X·Y" gives "X". A name without the separator is checked whole.
        var k = name.Split('·')[0];
        return Defaults.ContainsKey(k) ? k : null;
    }
}
