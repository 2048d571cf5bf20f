/*
 * Fits each key layout's centres onto the KeyMap.K99 reference with separate least-squares lines
 * for x and y, and caches one fit per array instance. Use selects a layout for the calling thread
 * and stores its fit, row count, heart drops, heart adds and code overrides in thread-static
 * fields, which Current, Rows, HeartDropped, HeartAdded and HeartCode then read. Before Use those
 * readers fall back to the identity fit, 6 rows, no drops or adds, and raw codes. DropHeart,
 * AddHeart and HeartAs register settings per array, and Carry and Alias copy whatever is
 * registered at that moment, so they must run afterwards. All tables are keyed by array reference,
 * so a copy with equal contents shares nothing.
 */
namespace DeviceBattery;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

// Per-layout linear fit of key centres onto the reference 99% layout
// (KeyMap.K99), plus the per-layout heart key sets and code overrides.
sealed class KeyFit
{
    /// <summary>
    /// Maps a layout x onto the reference as Ax * x + Bx; Ay and By do the same for y.
    /// </summary>
    public readonly double Ax;
    public readonly double Bx;
    public readonly double Ay;
    public readonly double By;
    /// <summary>
    /// Inverse scale of the fit, kept in the range 1..1.6; see the constructor.
    /// </summary>
    public readonly double Spread;

    /// <summary>
    /// Thread-static, so each thread sees only the layout it last passed to Use; null until then.
    /// </summary>
    [ThreadStatic] static KeyFit current;
    [ThreadStatic] static int rowsCur;
    [ThreadStatic] static HashSet<int> heartDrop;
    [ThreadStatic] static HashSet<int> heartAdd;
    [ThreadStatic] static Dictionary<int, int> heartAsCur;

    static readonly KeyFit Identity = new KeyFit(1d, 0d, 1d, 0d);
    /// <summary>
    /// Shared across threads and guarded by locking on itself; Alias can point several arrays at
    /// one fit.
    /// </summary>
    static readonly Dictionary<KeySlot[], KeyFit> cache = new Dictionary<KeySlot[], KeyFit>();
    /// <summary>
    /// Weak table, so cached row counts don't keep arrays alive; values are boxed ints.
    /// </summary>
    static readonly ConditionalWeakTable<KeySlot[], object> rowsBy = new ConditionalWeakTable<KeySlot[], object>();
    static readonly Dictionary<KeySlot[], HashSet<int>> drops = new Dictionary<KeySlot[], HashSet<int>>();
    static readonly Dictionary<KeySlot[], HashSet<int>> adds = new Dictionary<KeySlot[], HashSet<int>>();
    static readonly Dictionary<KeySlot[], Dictionary<int, int>> heartAs = new Dictionary<KeySlot[], Dictionary<int, int>>();
    /// <summary>
    /// Base heart codes; HeartShape unions the registered adds and removes the registered drops.
    /// </summary>
    public static readonly HashSet<int> FinalHeartCodes = new HashSet<int>
    {
        37, 38, 45, 46, 24, 12, 18, 19, 47, 48, 13, 14, 15, 51, 52, 16, 54, 55, 56,
    };
    /// <summary>
    /// Computed once per array by AutoHeartAs and never refreshed.
    /// </summary>
    static readonly ConditionalWeakTable<KeySlot[], Dictionary<int, int>> autoAs = new ConditionalWeakTable<KeySlot[], Dictionary<int, int>>();

    KeyFit(double ax, double bx, double ay, double by)
    {
        Ax = ax;
        Bx = bx;
        Ay = ay;
        By = by;
        // Takes the inverse geometric mean of the two slopes, e.g. ax = ay = 0.5 gives 2, capped
        // to 1.6. The 0.01 floor avoids dividing by zero when a slope is 0.
        double s = 1d / Math.Max(0.01, Math.Sqrt(Math.Abs(ax) * Math.Abs(ay)));
        // Values under 1.05, e.g. ax = ay = 1 giving 1, snap to exactly 1.
        Spread = s < 1.05 ? 1d : Math.Min(1.6, s);
    }

    public static KeyFit Current => current ?? Identity;

    /// <summary>
    /// rowsCur stays 0 on a thread that never called Use.
    /// </summary>
    public static int Rows => rowsCur != 0 ? rowsCur : 6;

    // number of distinct key rows (2..6), rows told apart by half the median key height
    static int RowsOf(KeySlot[] keys)
    {
        if (keys.Length == 0)
            return 6;
        if (rowsBy.TryGetValue(keys, out object cached))
            return (int)cached;
        // For an even count this takes the upper middle, e.g. heights 1,2,3,4 give 3.
        double[] heights = keys.Select(k => (double)k.Rect.Height).OrderBy(v => v).ToArray();
        double h = heights[heights.Length / 2];
        var rows = new List<double>();
        foreach (KeySlot k in keys)
        {
            double y = k.Rect.Y + k.Rect.Height / 2d;
            // Greedy grouping: a row is named by its first key's centre, so the result can depend
            // on key order.
            if (!rows.Any(v => Math.Abs(v - y) < h * 0.5))
                rows.Add(y);
        }
        // Clamped, so a single row reports 2 and eight rows report 6.
        int n = Math.Min(6, Math.Max(2, rows.Count));
        rowsBy.AddOrUpdate(keys, n);
        return n;
    }

    public static void Use(KeySlot[] keys)
    {
        current = Of(keys);
        rowsCur = RowsOf(keys);
        lock (drops)
            heartDrop = drops.TryGetValue(keys, out HashSet<int> d) ? d : null;
        lock (heartAs)
            heartAsCur = heartAs.TryGetValue(keys, out Dictionary<int, int> m) ? m : AutoHeartAs(keys);
        lock (adds)
            heartAdd = adds.TryGetValue(keys, out HashSet<int> a) ? a : null;
    }

    /// <summary>
    /// A second call replaces the earlier set instead of adding to it.
    /// </summary>
    public static void DropHeart(KeySlot[] keys, params int[] codes)
    {
        lock (drops)
            drops[keys] = new HashSet<int>(codes);
    }

    public static bool HeartDropped(int code) => heartDrop != null && heartDrop.Contains(code);

    public static void AddHeart(KeySlot[] keys, params int[] codes)
    {
        lock (adds)
            adds[keys] = new HashSet<int>(codes);
    }

    public static bool HeartAdded(int code) => heartAdd != null && heartAdd.Contains(code);

    // a calibrated key set inherits the template's heart drops/adds
    public static KeySlot[] Carry(KeySlot[] cal, KeySlot[] template)
    {
        // Only drops and adds are carried, and the same set instances are shared. A later
        // DropHeart on the template swaps the template's entry only, so cal keeps the old set.
        if (cal == null || template == null || cal == template)
            return cal;
        lock (drops)
        {
            if (drops.TryGetValue(template, out HashSet<int> d))
                drops[cal] = d;
        }
        lock (adds)
        {
            if (adds.TryGetValue(template, out HashSet<int> a))
                adds[cal] = a;
        }
        return cal;
    }

    public static void HeartAs(KeySlot[] keys, Dictionary<int, int> m)
    {
        lock (heartAs)
            heartAs[keys] = m;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so the second prefix counts only for code-0 keys.
    /// </summary>
    static bool IsLightKey(KeySlot k) =>
        k.Name.StartsWith("Light", StringComparison.OrdinalIgnoreCase) || k.Code == 0 && k.Name.StartsWith("空格");

    // the heart's slots, plus the key right of the widest space bar (-1 if none)
    public static (HashSet<int>, int) HeartShape(KeySlot[] keys)
    {
        // Reads the registered tables directly, not the thread-static ones, so the result does not
        // depend on Use.
        HashSet<int> drop, add;
        lock (drops)
            drops.TryGetValue(keys, out drop);
        lock (adds)
            adds.TryGetValue(keys, out add);

        HashSet<int> slots = keys
            .Where(k => (FinalHeartCodes.Contains(k.Code) || (add?.Contains(k.Code) ?? false))
                        && (drop == null || !drop.Contains(k.Code)))
            .Select(k => k.Slot)
            .ToHashSet();

        // Matches code 44 or any of the listed names, widest first.
        KeySlot[] spaces = keys
            .Where(k => k.Code == 44 || new[] { "space", "spacebar", "空格" }.Contains(k.Name.ToLowerInvariant()))
            .OrderByDescending(k => k.Rect.Width)
            .ToArray();
        if (spaces.Length == 0)
            return (slots, -1);

        KeySlot space = spaces[0];
        double h = space.Rect.Height;
        double cy = space.Cy;
        double edge = space.Rect.Right;
        // Pushes the edge past code-0 light keys on the space bar's row, so the key found is the
        // first one beyond them.
        foreach (KeySlot l in keys.Where(k => k.Code == 0 && IsLightKey(k) && Math.Abs(k.Cy - cy) < h * 0.45))
            edge = Math.Max(edge, (double)l.Rect.Right);

        // Same row means a centre within 0.45 of the space height. The 0.12 tolerance allows
        // slight overlap, e.g. h = 40 allows 4.8 units.
        KeySlot[] right = keys
            .Where(k => k.Slot != space.Slot && !IsLightKey(k)
                        && k.Rect.Width > 0f && Math.Abs(k.Cy - cy) < h * 0.45
                        && k.Rect.Left >= edge - h * 0.12)
            .OrderBy(k => k.Rect.Left)
            .ToArray();
        int next = right.Length != 0 ? right[0].Slot : -1;
        if (next >= 0)
            slots.Add(next);
        return (slots, next);
    }

    // layouts without a right Alt light the key right of the space bar as one
    static Dictionary<int, int> AutoHeartAs(KeySlot[] keys)
    {
        return autoAs.GetValue(keys, ks =>
        {
            var m = new Dictionary<int, int>();
            if (!ks.Any(k => k.Code == 230))
            {
                int slot = HeartShape(ks).Item2;
                if (slot >= 0)
                    m[slot] = 230;
            }
            return m;
        });
    }

    public static int HeartCode(KeySlot k)
    {
        // Overrides are looked up by slot, not by code.
        if (heartAsCur == null || !heartAsCur.TryGetValue(k.Slot, out int code))
            return k.Code;
        return code;
    }

    public static KeyFit For(KeySlot[] keys) => Of(keys);

    // a sub-layout shares the fit and heart settings of its full layout
    public static void Alias(KeySlot[] sub, KeySlot[] full)
    {
        // Computes or fetches the full layout's fit first, so sub never gets a fit of its own.
        KeyFit fit = Of(full);
        lock (cache)
            cache[sub] = fit;
        lock (drops)
        {
            if (drops.TryGetValue(full, out HashSet<int> d))
                drops[sub] = d;
        }
        lock (heartAs)
        {
            if (heartAs.TryGetValue(full, out Dictionary<int, int> m))
                heartAs[sub] = m;
        }
        lock (adds)
        {
            if (adds.TryGetValue(full, out HashSet<int> a))
                adds[sub] = a;
        }
        MusGeo.Alias(sub, full);
    }

    static KeyFit Of(KeySlot[] keys)
    {
        lock (cache)
        {
            // The fit is computed outside the lock, so two threads may both compute it. The last
            // write wins, with equal values.
            if (cache.TryGetValue(keys, out KeyFit hit))
                return hit;
        }

        // Only codes 4..56 and 224..231 take part; the first reference key per code is used.
        Dictionary<int, KeySlot> reference = KeyMap.K99
            .Where(k => k.Code >= 224 ? k.Code <= 231 : k.Code >= 4 && k.Code <= 56)
            .GroupBy(k => k.Code)
            .ToDictionary(g => g.Key, g => g.First());

        // least-squares slope/intercept, identity when too few points
        static (double, double) Lsq(List<(double, double)> v)
        {
            // Returns identity for fewer than 3 pairs, or when all x are equal (sxx = 0). E.g.
            // (0,10), (10,30), (20,50) give mx 10, sxx 200, sxy 400, so slope 2 and intercept 10.
            if (v.Count < 3)
                return (1d, 0d);
            double mx = v.Average(p => p.Item1);
            double my = v.Average(p => p.Item2);
            double sxx = v.Sum(p => (p.Item1 - mx) * (p.Item1 - mx));
            double sxy = v.Sum(p => (p.Item1 - mx) * (p.Item2 - my));
            if (sxx <= 0d)
                return (1d, 0d);
            double slope = sxy / sxx;
            return (slope, my - slope * mx);
        }

        var xs = new List<(double, double)>();
        var ys = new List<(double, double)>();
        var seen = new HashSet<int>();
        foreach (KeySlot r in keys)
        {
            // seen keeps only the first key with each code in this layout.
            if (reference.TryGetValue(r.Code, out KeySlot s) && seen.Add(r.Code))
            {
                xs.Add((r.Cx, s.Cx));
                ys.Add((r.Cy, s.Cy));
            }
        }
        (double ax, double bx) = Lsq(xs);
        (double ay, double by) = Lsq(ys);
        var fit = new KeyFit(ax, bx, ay, by);
        lock (cache)
            cache[keys] = fit;
        return fit;
    }
}
