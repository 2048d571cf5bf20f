/*
 * Derives per-layout geometry from key slots: the box around key centres, a row count, the
 * main-area centre X and the Space key's position. Geometry is cached per KeySlot[] instance, and
 * each thread has its own current geometry. Effects read Current, and threads that render a
 * split-off layout call Use first. FromK99 and ToK99 convert stored calibration points between the
 * K99 key box and this layout, so saved values stay in K99 terms. DefaultCenter shifts the default
 * centres of the named effects by how far this layout's main centre or Space key sits from K99's.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// 一张键盘的几何：音乐光环的「大圆」写在全布局里，「小圆」落在 TKL 子集里。有了它，同一段灯
/// 效在任何布局上仍是「上方同心圆 / 底部同心圆」，不会因为键盘变小被截断、也不会画非法位置。
/// 校准记录是归一化的 (cx,cy)：先换算成底板主区的相对坐标，再换算到当前画布上。
/// </summary>
internal sealed class MusGeo {
    /// <summary>
    /// Arrays compare by reference, so two arrays with equal contents get separate entries. Every
    /// access is made under the lock.
    /// </summary>
    static readonly Dictionary<KeySlot[], MusGeo> cache = new(); // 一套键位一份

    /// <summary>按线程的当前几何：没有设过的线程用 K99；把键盘拆给独立灯效线程渲染时，由那条
    /// 线程自己 Use 一份。</summary>
    [ThreadStatic] static MusGeo current;
    /// <summary>
    /// A thread that has never called Use falls back to K99.
    /// </summary>
    public static MusGeo Current => current ?? K99;
    public static void Use(MusGeo g) => current = g;

    /// <summary>让拆分出来的子布局沿用完整布局的几何。</summary>
    public static void Alias(KeySlot[] sub, KeySlot[] full) {
        // Overwrites any geometry already cached for sub.
        var g = Of(full); lock (cache) cache[sub] = g;
    }

    public static MusGeo Of(KeySlot[] keys) {
        if (keys == null || keys.Length == 0) return K99;
        // Lookup and insert use separate locks, so two threads may both build a geometry; the
        // later write stays in the cache.
        lock (cache) { if (cache.TryGetValue(keys, out var hit)) return hit; }
        var g = new MusGeo(keys);
        lock (cache) cache[keys] = g;
        return g;
    }

    public readonly double X0, Y0, W, H;   // 这把键盘按键外框
    public readonly int Rows;              // 档数（音乐特效按档数分频）
    public readonly double MainX;          // 大圆/冲击波中心（主区中线）
    public readonly double SpaceX, SpaceY; // 小圆中心（这套的 Space 键）

    MusGeo(KeySlot[] keys) {
        // If all centres share one column or one row, the width or height would be zero, so the
        // whole canvas is used instead.
        if (keys.Length == 0 || keys.Max(k => k.Cx) <= keys.Min(k => k.Cx)
                             || keys.Max(k => k.Cy) <= keys.Min(k => k.Cy)) {
            X0 = 0; Y0 = 0; W = KeyMap.Canvas.Width; H = KeyMap.Canvas.Height;
        } else {
            // Cast through float, so the box is rounded to single precision.
            X0 = (float)keys.Min(k => k.Cx); Y0 = (float)keys.Min(k => k.Cy);
            W = (float)keys.Max(k => k.Cx) - X0; H = (float)keys.Max(k => k.Cy) - Y0;
        }
        var rws = keys.Select(k => k.Rect.Height).OrderBy(v => v).ToArray();
        // Median key height: sorted heights [30,30,30,60] pick index 2, giving 30.
        var kh = rws.Length > 0 ? rws[rws.Length / 2] : 30;    // 本布局的普通键高度
        var space = keys.FirstOrDefault(k => k.Code == 44 || k.Name == "Space");
        // 档数：几颗代表键所在的行各算一档（行高差不到半个键高算同一档），凑不够三档时按高度估算
        var hw = new[] { 0x3A, 0x1E, 0x14, 0x04, 0x1D, 0x2C, 0xE0 };
        var xs = new List<double>();
        foreach (var code in hw) {
            var k = code == 0x2C ? space : keys.FirstOrDefault(q => q.Code == code);
            // A key counts as a new row only when its centre is at least half a key height from
            // every row already recorded.
            if (k != null && !xs.Any(y => Math.Abs(y - k.Cy) < kh * 0.5)) xs.Add(k.Cy);
        }
        // With fewer than three rows found, e.g. H 150 and kh 30, the estimate is round(5)+1 = 6;
        // it is never below 2.
        Rows = xs.Count >= 3 ? xs.Count : Math.Max(2, (int)Math.Round(H / Math.Max(1, kh)) + 1);
        // 大圆的 X：主区两颗定位键之间的中点，找不到时取 0.45
        var cl = keys.FirstOrDefault(k => k.Code == 10);
        var cr = keys.FirstOrDefault(k => k.Code == 11);
        // A fraction of the box width: the midpoint of the keys with codes 10 and 11, measured
        // from X0.
        MainX = cl != null && cr != null ? ((cl.Cx + cr.Cx) / 2 - X0) / W : 0.45;
        if (space != null) {               // 按这套里 Space 键的相对位置
            SpaceX = (space.Cx - X0) / W; SpaceY = (space.Cy - Y0) / H;
        } else { SpaceX = 0.35; SpaceY = 0.97; }
    }

    /// <summary>校准记录（归一化 (cx,cy)，相对整个布局外框）← 当前几何 / → 当前几何。
    /// 这些值落盘后跨会话不变，绝不能用某一把键盘的尺寸纠正。</summary>
    public (double, double) FromK99((double, double) c) {
        // Scales a point normalised to KeyBox up to canvas units, then normalises it to this box:
        // KeyBox X 100 and width 800 with c 0.5 give 500; with X0 50 and W 900 that gives 0.5.
        // ToK99 reverses this exactly.
        var b = KeyMap.KeyBox;
        return ((c.Item1 * b.Width + b.X - X0) / W, (c.Item2 * b.Height + b.Y - Y0) / H);
    }
    public (double, double) ToK99((double, double) c) {
        var b = KeyMap.KeyBox;
        return ((c.Item1 * W + X0 - b.X) / b.Width, (c.Item2 * H + Y0 - b.Y) / b.Height);
    }

    /// <summary>某种特效在这块几何上的默认中心：大圆/冲击波按 K99 主区设计，小圆按
    /// K99 的 Space —— 当前布局的对应位置（布局只写「这套键盘」的登记值，不写特效类默认）。</summary>
    public (double, double) DefaultCenter(string key, (double, double) d) => key switch {
        "冲击波" or "能量核心" or "频谱圆环"
            => ToK99((d.Item1 - K99.MainX + MainX, d.Item2)),
        "底部能量核心" or "底部频谱圆环"
            => ToK99((d.Item1 - K99.SpaceX + SpaceX, d.Item2 - K99.SpaceY + SpaceY)),
        _ => d,
    };

    /// <summary>
    /// Built directly rather than through Of, so it is not in the cache unless Of is later called
    /// with KeyMap.K99; the cache field above it is already initialised.
    /// </summary>
    public static readonly MusGeo K99 = new(KeyMap.K99);
}
