using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// 把校正坐标映射到 K99 标称坐标：preview = x * Ax + Bx（逐轴最小二乘）。
/// </summary>
internal sealed class KeyFit
{
    public readonly double Ax, Bx, Ay, By;
    public readonly double Spread;               // 逐轴拉伸的几何均值——点要追出多远

    private KeyFit(double ax, double bx, double ay, double by)
    {
        Ax = ax; Bx = bx; Ay = ay; By = by;
        // 击键半径随两轴缩放的几何均值放大，上限 1.6。
        double geo = 1 / System.Math.Max(0.01, System.Math.Sqrt(System.Math.Abs(ax) * System.Math.Abs(ay)));
        // Spread is the inverse geometric-mean scale, clamped to [1, 1.6]. With ax = ay = 0.5, geo
        // = 2, so Spread is 1.6. With ax = ay = 0.97, geo is about 1.03, so Spread is 1. Any
        // upscaling (geo < 1) also gives 1.
        Spread = geo < 1.05 ? 1 : System.Math.Min(1.6, geo);
    }

    private static readonly KeyFit Identity = new(1, 0, 1, 0);
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<KeySlot[], KeyFit> cache = new();
    [System.ThreadStatic] private static KeyFit? current;
    /// <summary>当前线程正在使用的映射；尚未设置时为恒等映射。</summary>
    public static KeyFit Current => current ?? Identity;

    // ── 行数：按 keys 自身的几何求出，按键集缓存
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<KeySlot[], object> rowsBy = new();
    [System.ThreadStatic] private static int rowsCur;
    /// <summary>当前键集的行数，未知时为 6。</summary>
    public static int Rows => rowsCur != 0 ? rowsCur : 6;
    private static int RowsOf(KeySlot[] keys)
    {
        if (keys.Length == 0) return 6;
        if (rowsBy.TryGetValue(keys, out var v)) return (int)v;
        // 键高中位数当步长，按行中心聚类
        double[] hs = keys.Select(k => (double)k.Rect.Height).OrderBy(v => v).ToArray();
        // For an even count this takes the upper median.
        double h = hs[hs.Length / 2];
        var rows = new List<double>();
        foreach (var k in keys)
        {
            double y = k.Rect.Y + k.Rect.Height / 2d;
            // A key opens a new row only if its centre is at least half a median height from every
            // row already found. Iteration order decides which centre represents a row.
            if (!rows.Any(v => System.Math.Abs(v - y) < h * 0.5)) rows.Add(y);
        }
        // Row count is clamped to 2..6. Eight clusters give 6 and one gives 2.
        int n = System.Math.Min(6, System.Math.Max(2, rows.Count));
        rowsBy.AddOrUpdate(keys, n);
        return n;
    }

    /// <summary>当前预览正在放灯的这份键集。</summary>
    public static void Use(KeySlot[] keys) { current = Of(keys); rowsCur = RowsOf(keys); heartDrop = DropOf(keys);
        lock (heartAs) heartAsCur = heartAs.TryGetValue(keys, out var hm) ? hm : AutoHeartAs(keys);
        lock (adds) heartAdd = adds.TryGetValue(keys, out var ha) ? ha : null; }

    /// <summary>按键集显式声明的、不参与热力的键码。</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<KeySlot[], System.Collections.Generic.HashSet<int>> drops = new();
    /// <summary>为这份键集显式声明不参与热力的键码。</summary>
    public static void DropHeart(KeySlot[] keys, params int[] codes)
        { lock (drops) drops.AddOrUpdate(keys, new System.Collections.Generic.HashSet<int>(codes)); }
    public static bool HeartDropped(int code) => heartDrop?.Contains(code) == true;
    [System.ThreadStatic] private static System.Collections.Generic.HashSet<int>? heartDrop;
    [System.ThreadStatic] private static System.Collections.Generic.Dictionary<int, int>? heartAsCur;
    /// <summary>按键集声明的"键位 → 着色用键码"映射。</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<KeySlot[], System.Collections.Generic.Dictionary<int, int>> heartAs = new();
    public static void HeartAs(KeySlot[] keys, System.Collections.Generic.Dictionary<int, int> m)
        { lock (heartAs) heartAs.AddOrUpdate(keys, m); }

    /// <summary>热力上屏用的形状：实际会着色的键和尖段键。着色的键取自 FinalHeartCodes
    /// 与显式添加的键码，去掉不参与热力的键；尖段键另行加入。</summary>
    public static readonly System.Collections.Generic.HashSet<int> FinalHeartCodes = new()
    { 37,38,45,46,24,12,18,19,47,48,13,14,15,51,52,16,54,55,56 };
    public static (System.Collections.Generic.HashSet<int> Lit, int Tip) HeartShape(KeySlot[] keys)
    {
        System.Collections.Generic.HashSet<int>? add;
        lock (adds) adds.TryGetValue(keys, out add);
        var drop = DropOf(keys);
        var lit = keys.Where(k => (FinalHeartCodes.Contains(k.Code) || add?.Contains(k.Code) == true)
                               && !drop.Contains(k.Code)).Select(k => k.Slot).ToHashSet();
        int tip = HeartTip(keys);
        // The tip is lit even if its code is in the drop set.
        if (tip >= 0) lit.Add(tip);
        return (lit, tip);
    }
    /// <summary>尖段键：最宽空格键所在行上、处在空格（及同行填充键）右缘外的第一颗键。
    /// 没有空格键时返回 -1。</summary>
    private static int HeartTip(KeySlot[] keys) => HeartTipKey(keys)?.Slot ?? -1;
    private static KeySlot? HeartTipKey(KeySlot[] keys)
    {
        var sp = keys.Where(k => k.Code == 44 || k.Name.ToLowerInvariant() is "space" or "spacebar" or "空格")
                     .OrderByDescending(k => k.Rect.Width).ToArray();
        if (sp.Length == 0) return null;
        var s0 = sp[0];
        float spH = s0.Rect.Height; double spCy = s0.Cy, edge = s0.Rect.Right;
        // Only code-0 fillers on the space row extend the edge. Named "Light" keys with a real
        // code do not.
        foreach (var k in keys) if (k.Code == 0 && IsFiller(k) && System.Math.Abs(k.Cy - spCy) < spH * 0.45)
            edge = System.Math.Max(edge, k.Rect.Right);
        var spaceSlots = sp.Select(k => k.Slot).ToHashSet();
        // Other space candidates on the same row, such as a split bar, push the edge right.
        foreach (var k in sp) if (System.Math.Abs(k.Cy - spCy) < spH * 0.45) edge = System.Math.Max(edge, k.Rect.Right);
        // A key can start up to 0.12 of the space height left of the edge. With spH = 40 that is
        // 4.8. Zero-width keys and the space keys themselves are never the tip.
        return keys.Where(k => !spaceSlots.Contains(k.Slot) && !IsFiller(k)
            && k.Rect.Width > 0f && System.Math.Abs(k.Cy - spCy) < spH * 0.45
            && k.Rect.Left >= edge - spH * 0.12).OrderBy(k => k.Rect.Left).FirstOrDefault();
    }
    public static System.Collections.Generic.HashSet<int> DropOf(KeySlot[] keys)
    {
        System.Collections.Generic.HashSet<int>? d, a;
        lock (drops) drops.TryGetValue(keys, out d); lock (adds) adds.TryGetValue(keys, out a);
        // 没有显式声明的型号，直接据几何求；显式声明依然优先。
        return d != null || a != null ? d ?? new() : AutoHeartDrop(keys);
    }

    /// <summary>几何规则：取首行 {13,14,15,51,52} 与末行 {16,54,55,56}。末行中心偏离首行中心
    /// 至少 0.2 个键宽时，试着去掉末行最左或最右那颗键：去掉后既不更偏离首行中心、又更靠近
    /// 尖段键的那一种胜出，被去掉的那颗键不参与热力。</summary>
    public static System.Collections.Generic.HashSet<int> AutoHeartDrop(KeySlot[] keys) =>
        autoDrop.GetValue(keys, ks =>
        {
            var set = new System.Collections.Generic.HashSet<int>();
            if (ks.Length == 0) return set;
            double[] hs = ks.Select(k => (double)k.Rect.Height).OrderBy(v => v).ToArray();
            // Flooring at 1 keeps the later divisions by ch and the height thresholds from
            // collapsing to zero.
            double h = System.Math.Max(1, hs[hs.Length / 2]);
            double[] ws = ks.Select(k => (double)k.Rect.Width).OrderBy(v => v).ToArray();
            double ch = System.Math.Max(1, ws[ws.Length / 2]);
            // 按键码取一行：只留中位行附近的键，从左到右排
            KeySlot[] Row(params int[] codes)
            {
                var r = ks.Where(k => codes.Contains(k.Code)).ToArray();
                if (r.Length == 0) return r;
                double[] cys = r.Select(k => k.Cy).OrderBy(v => v).ToArray();
                double y = cys[cys.Length / 2];
                // Keeps only keys within 0.45 median height of the middle centre of the matching
                // keys, so same-coded keys on other rows are ignored.
                return r.Where(k => System.Math.Abs(k.Cy - y) < h * 0.45).OrderBy(k => k.Rect.Left).ToArray();
            }
            var top = Row(13, 14, 15, 51, 52);
            var bottom = Row(16, 54, 55, 56);
            var tip = HeartTipKey(ks);
            // Geometry is only trusted with exactly 5 top keys, 4 bottom keys and a tip. Anything
            // else drops nothing.
            if (top.Length != 5 || bottom.Length != 4 || tip == null) return set;
            double mid = RowCenter(top), tx = tip.Cx;
            // Distances are measured in median key widths. For example, a bottom centre 30 off
            // with ch = 60 gives 0.5.
            double dMid = System.Math.Abs(RowCenter(bottom) - mid) / ch;
            double dTip = System.Math.Abs(RowCenter(bottom) - tx) / ch;
            if (dMid < 0.2) return set;
            double best = double.MaxValue;
            int bestCode = -1;
            // The first pair drops the leftmost bottom key and the second drops the rightmost. In
            // each, `end` is the removed key.
            foreach (var (rest, end) in new[] { (bottom[1..], bottom[0]), (bottom[..^1], bottom[^1]) })
            {
                double rm = System.Math.Abs(RowCenter(rest) - mid) / ch;
                double rt = System.Math.Abs(RowCenter(rest) - tx) / ch;
                // A candidate must not move the row away from the top centre, and must get
                // strictly closer to the tip. The strict `< best` means that on a tie the first
                // candidate, which drops the leftmost key, wins.
                if (rm <= dMid + 1e-6 && rt < dTip - 1e-6 && rt < best)
                {
                    best = rt; bestCode = end.Code;
                }
            }
            if (bestCode >= 0) set.Add(bestCode);
            return set;
        });

    private static System.Collections.Generic.Dictionary<int, int> AutoHeartAs(KeySlot[] keys) =>
        autoAs.GetValue(keys, ks =>
        {
            var m = new System.Collections.Generic.Dictionary<int, int>();
            // 键集里没有右 Shift（230）时，尖段键按右 Shift 的键码着色。
            if (ks.Any(k => k.Code == 230)) return m;
            int tip = HeartShape(ks).Tip;
            if (tip >= 0) m[tip] = 230;
            return m;
        });
    /// <summary>这颗键着色时采用的键码：有映射时取映射，否则取键本身的键码。</summary>
    public static int HeartCode(KeySlot k) =>
        heartAsCur != null && heartAsCur.TryGetValue(k.Slot, out var a) ? a : k.Code;
    [System.ThreadStatic] private static System.Collections.Generic.HashSet<int>? heartAdd;
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<KeySlot[], System.Collections.Generic.HashSet<int>> autoDrop = new();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<KeySlot[], System.Collections.Generic.Dictionary<int, int>> autoAs = new();
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<KeySlot[], System.Collections.Generic.HashSet<int>> adds = new();
    public static void AddHeart(KeySlot[] keys, params int[] codes)
        { lock (adds) adds.AddOrUpdate(keys, new System.Collections.Generic.HashSet<int>(codes)); }
    public static bool HeartAdded(int code) => heartAdd?.Contains(code) == true;

    /// <summary>把模板上的热力声明（去掉与添加的键码）带给校正键集。</summary>
    public static KeySlot[] Carry(KeySlot[]? cal, KeySlot[]? template)
    {
        if (cal == null || template == null || ReferenceEquals(cal, template)) return cal!;
        // The template's set instance itself is stored, so both arrays share one set.
        lock (drops) if (drops.TryGetValue(template, out var s)) drops.AddOrUpdate(cal, s);
        lock (adds) if (adds.TryGetValue(template, out var a)) adds.AddOrUpdate(cal, a);
        return cal;
    }

    public static void CarryHeart(KeySlot[] sub, KeySlot[] full)
    {
        if (sub == null || full == null || ReferenceEquals(sub, full)) return;
        Carry(sub, full);
        // This overwrites the drops Carry copied with full's effective drops, including
        // geometry-derived ones.
        var drop = DropOf(full); lock (drops) drops.AddOrUpdate(sub, drop);
        lock (heartAs) if (heartAs.TryGetValue(full, out var m)) heartAs.AddOrUpdate(sub, m);
    }

    public static KeyFit For(KeySlot[] keys) => Of(keys);

    /// <summary>让 sub 与 full 共用同一份映射与热力声明。</summary>
    public static void Alias(KeySlot[] sub, KeySlot[] full)
    {
        var f = Of(full); lock (cache) cache.AddOrUpdate(sub, f);
        var drop = DropOf(full); lock (drops) drops.AddOrUpdate(sub, drop);
        lock (heartAs) if (heartAs.TryGetValue(full, out var m)) heartAs.AddOrUpdate(sub, m);
        lock (adds) if (adds.TryGetValue(full, out var a)) adds.AddOrUpdate(sub, a);
        MusGeo.Alias(sub, full);
    }

    private static KeyFit Of(KeySlot[] keys)
    {
        // The fit runs outside the lock, so concurrent first calls may each compute and store one.
        lock (cache) if (cache.TryGetValue(keys, out var cached)) return cached;
        var canon = KeyMap.K99
            .Where(k => k.Code is >= 224 and <= 231 or >= 4 and <= 56)
            .GroupBy(k => k.Code)
            .ToDictionary(g => g.Key, g => g.First());
        static (double a, double b) Lsq(System.Collections.Generic.List<(double x, double y)> v)
        {
            // Fewer than 3 pairs, or no x spread, leaves that axis as identity.
            if (v.Count < 3) return (1, 0);
            double mx = v.Average(p => p.x), my = v.Average(p => p.y);
            double w = v.Sum(p => (p.x - mx) * (p.x - mx)), c = v.Sum(p => (p.x - mx) * (p.y - my));
            if (w <= 0) return (1, 0);
            // For example, the points (0,10), (1,12), (2,14) give a = 2 and b = 10.
            double a = c / w; return (a, my - a * mx);
        }
        var xs = new System.Collections.Generic.List<(double, double)>();
        var ys = new System.Collections.Generic.List<(double, double)>();
        var done = new System.Collections.Generic.HashSet<int>();
        foreach (var k in keys)
        {
            // Only the first key of each code contributes a pair.
            if (!canon.TryGetValue(k.Code, out var c) || !done.Add(k.Code)) continue;
            xs.Add((k.Cx, c.Cx)); ys.Add((k.Cy, c.Cy));
        }
        var (ax, bx) = Lsq(xs); var (ay, by) = Lsq(ys);
        var f = new KeyFit(ax, bx, ay, by);
        lock (cache) cache.AddOrUpdate(keys, f);
        return f;
    }

    internal static bool IsFiller(KeySlot k) => k.Name.StartsWith("Light", System.StringComparison.OrdinalIgnoreCase)
        || k.Code == 0 && k.Name.StartsWith("空格");
    /// <summary>一行键的水平中心：首键左缘与末键右缘的中点。</summary>
    internal static double RowCenter(KeySlot[] r) => (r[0].Rect.Left + (double)r[^1].Rect.Right) / 2.0;
}
