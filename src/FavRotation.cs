namespace DeviceBattery;

/// <summary>
/// 收藏轮播的计时：到点就换下一项。
/// </summary>
internal sealed class FavRotationClock
{
    public static readonly int[] Intervals = { 30, 60, 180, 300, 600, 1800 };
    private double? due;

    public void Reset() => due = null;

    /// <summary>从现在起重新计时（手动换了一项之后也调用）。</summary>
    public void Manual(double now, int interval) => due = now + interval;

    public string? Next(double now, int interval, bool active, string[] items, string current, bool random, Func<int, int>? pick = null)
    {
        items = items.Distinct().ToArray();
        // Turning off, or having fewer than two items, clears the clock so the next start waits a
        // full interval.
        if (!active || items.Length < 2) { Reset(); return null; }
        if (due == null) { Manual(now, interval); return null; }
        if (now < due.Value) return null;
        // This reschedules from now, not from the old due time, so a late call does not bunch the
        // next switches.
        Manual(now, interval);
        // 随机时不连着播同一项。
        if (random)
        {
            var others = items.Where(x => x != current).ToArray();
            // Leaving current out means a random pick never repeats the item on screen; the modulo
            // wraps a large custom pick into range.
            return others[(pick ?? Random.Shared.Next)(others.Length) % others.Length];
        }
        // A current that is not in the list gives IndexOf -1, so rotation starts at the first
        // item.
        return items[(Array.IndexOf(items, current) + 1) % items.Length];
    }
}

/// <summary>
/// 收藏列表的整理和翻页。
/// </summary>
internal static class FavNav
{
    /// <summary>
    /// 整理收藏键：改过名的换成新名字，属于某个家族的换成 fam:家族名，去掉空的和重复的；带冒号的原样保留。
    /// </summary>
    public static List<string> Normalize(IEnumerable<string> keys,
        IReadOnlyDictionary<string, string>? renamed, Func<string, string?> family)
    {
        var r = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var k in keys)
        {
            if (string.IsNullOrEmpty(k)) continue;
            var uniq = k;
            if (!k.Contains(':'))
            {
                var canon = renamed != null && renamed.TryGetValue(k, out var now) ? now : k;
                var fam = family(canon);
                uniq = fam != null ? "fam:" + fam : canon;
            }
            if (seen.Add(uniq)) r.Add(uniq);
        }
        return r;
    }

    /// <summary>
    /// 按方向在列表里循环走：跳过当前格和 ok 不认的格，返回找到的那一格。
    /// cur 为 null 时向后从第 0 项、向前从最后一项开始；一格都不行就返回 null。
    /// </summary>
    public static int? Step(int n, int? cur, int d, Func<int, bool>? ok = null)
    {
        if (n <= 0 || d == 0) return null;
        var dir = d > 0 ? 1 : -1;
        var i = cur ?? (dir > 0 ? -1 : n);
        for (var step = 1; step <= n; step++)
        {
            // The double modulo keeps negative steps in range: n = 5, cur = 0, d = -1 gives 4.
            var r = ((i + dir * step) % n + n) % n;
            // Only the sign of d matters; with n = 1 and cur = 0 the result is null.
            if (r == cur) continue;
            if (ok == null || ok(r)) return r;
        }
        return null;
    }
}

internal static class FavStore
{
    public static List<string> Load()
    {
        var raw = Settings.String("lights.favorites") ?? "";
        var parts = raw.Split('|', StringSplitOptions.RemoveEmptyEntries);
        var fixd = FavNav.Normalize(parts, ReactiveEffect.Renamed, n => ReactiveEffect.Family(n)?.Item1);
        var joined = string.Join("|", fixd);
        if (joined != raw)
        {
            Settings.Set("lights.favorites", joined);
            KMLog.Write($"整理收藏:{parts.Length} → {fixd.Count} 项(老名字换 fam: / 去重复)", "[收藏]");
        }
        return fixd;
    }

    public static void Save(IEnumerable<string> keys) =>
        Settings.Set("lights.favorites", string.Join("|",
            FavNav.Normalize(keys, ReactiveEffect.Renamed, n => ReactiveEffect.Family(n)?.Item1)));
}
