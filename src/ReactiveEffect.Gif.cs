/*
 * Whole-keyboard colour functions: each maps a key's normalized position (nx, ny) and cycle time T
 * to one colour, with no state kept between calls. They share the helpers HGrad, Smooth, Hypot and
 * RowY and the palettes VAPOR, SILK and POP. Random-looking variety comes from ColorMath.Hash
 * keyed on integer cell or slot ids plus a fixed salt, so a cell's choice stays put while T runs
 * within the same slot.
 */
namespace DeviceBattery;

/// <summary>整键动画（炫彩组）：按物理键盘归一化坐标 (nx, ny) 与周期时间 T 取色。</summary>
public sealed partial class ReactiveEffect
{
    static RGB GifVaporwave(double nx, double ny, double T) { // 蒸汽波：上半落日条纹，下半透视网格向前滚动
        const double horizon = 0.42;
        // Rows above ny 0.42 draw the sun stripes; rows below draw the scrolling grid, with depth
        // running 0 to 1 from horizon to front.
        if (ny < horizon) {
            // The sun's bands thin out towards the horizon and drift slowly through the palette.
            double band = ColorMath.FmodP(ny * 9 - T, 1), gap = ny / horizon * 0.45;
            return HGrad(VAPOR, ny * 0.6 + T * 0.25).Scale(band < gap ? 0.12 : 1);
        }
        double depth = (ny - horizon) / (1 - horizon);                  // 0 在地平线，1 在最近处
        double rows = ColorMath.FmodP(1 / (depth + 0.15) - T * 2, 1);   // 透视：越近格子越稀
        double cols = ColorMath.FmodP((nx - 0.5) * 6 / (depth + 0.35), 1);
        // Min(rows, 1 − rows) is the distance to the nearest grid line, so the peak is 1 on a line
        // and e^-1 ≈ 0.37 at distance 0.08; Max keeps whichever line family is closer.
        double line = Math.Max(Math.Exp(-Math.Pow(Math.Min(rows, 1 - rows) / 0.08, 2)), Math.Exp(-Math.Pow(Math.Min(cols, 1 - cols) / 0.07, 2)));
        return RGB.Lerp(HGrad(VAPOR, 0.55 + depth * 0.2).Scale(0.18), HGrad(VAPOR, 0.35 + nx * 0.3), line);
    }

    static RGB GifStainedGlass(double nx, double ny, double T) { // 彩色玻璃：随机格的玻璃片，接缝暗，光从一侧扫过
        // m1 and m2 start at 9 as sentinels and end as the nearest and second-nearest
        // feature-point distances over the 3×3 neighbouring cells.
        double X = nx * 3.1 * 1.6, Y = ny * 1.6, m1 = 9, m2 = 9; long best = 0;
        long xg = (long)Math.Floor(X), yg = (long)Math.Floor(Y);
        for (long a = -1; a <= 1; a++) for (long b = -1; b <= 1; b++) {
            long cx = xg + a, cy = yg + b, s = cx * 7 + cy * 131 + 500;
            double d = Hypot(X - cx - ColorMath.Hash(s, 201), Y - cy - ColorMath.Hash(s, 202));
            // best keeps the seed of the nearest cell, and that seed alone picks the pane's hue
            // below.
            if (d < m1) { m2 = m1; m1 = d; best = s; } else if (d < m2) m2 = d;
        }
        // Panes near a border (F2 − F1 small) go dark like the lead came between them.
        double lead = Smooth(0.04, 0.14, m2 - m1);
        // The cubed cosine lies in 0 to 1, so sweep runs from 0.55 to 1.0 as the light band
        // passes.
        double sweep = 0.55 + 0.45 * Math.Pow(0.5 + 0.5 * Math.Cos(Tau * (nx * 0.8 - T * 0.12)), 3);
        return ColorMath.Hsv(ColorMath.Hash(best, 203) + T * 0.02, 0.9, 1).Scale(lead * sweep);
    }

    static RGB GifLavaLamp(double nx, double ny, double T) { // 熔岩灯：几团热蜡缓慢上浮下沉，相互融合
        double x = nx * 2.7, field = 0;
        for (int i = 0; i < 5; i++) {
            // Each blob rises and sinks on its own slow period, wobbling sideways.
            double period = 9 + 5 * ColorMath.Hash(i, 211), ph = T / period + ColorMath.Hash(i, 212);
            double by = 0.5 + 0.62 * Math.Sin(Tau * ph), bx = 2.7 * (0.12 + 0.76 * ColorMath.Hash(i, 213)) + 0.25 * Math.Sin(T * 0.4 + i);
            double r = 0.28 + 0.12 * ColorMath.Hash(i, 214);
            // Each blob adds r²/distance²; the 1e-3 keeps the term finite at a blob's centre.
            field += r * r / ((x - bx) * (x - bx) + (ny - by) * (ny - by) + 1e-3);
        }
        double wax = Smooth(0.7, 1.3, field);
        var glow = RGB.Lerp(new RGB(0.35, 0.02, 0.18), new RGB(0.6, 0.05, 0.3), ny);
        // Past the wax edge, heat shifts from red towards yellow: field 1 gives 0 and field about
        // 4.33 or more gives full yellow.
        return RGB.Lerp(glow.Scale(0.5), RGB.Lerp(new RGB(1, 0.25, 0), new RGB(1, 0.75, 0.1), Math.Min(1, (field - 1) * 0.3)), wax);
    }

    static RGB GifGlitch(double nx, double ny, double T) { // 故障艺术：霓虹底色，突发的行错位、色散与白闪
        // slot advances six times per unit of T, and every random choice below is fixed within a
        // slot.
        long slot = (long)Math.Floor(T * 6);
        double row = RowY(ny);
        bool burst = ColorMath.Hash(slot, 221) < 0.3;
        // During a burst some rows are torn sideways by a random amount.
        double shift = burst && ColorMath.Hash(slot * 17 + (long)row, 222) < 0.45 ? (ColorMath.Hash(slot * 17 + (long)row, 223) - 0.5) * 0.6 : 0;
        double u = nx + shift;
        var base_ = ColorMath.Hsv(0.78 + 0.25 * Math.Sin(Tau * (u * 0.7 + T * 0.05)), 1, 1);
        if (!burst) return base_.Scale(0.75);
        // Chromatic split: red and blue read the gradient at offset positions.
        var r = ColorMath.Hsv(0.78 + 0.25 * Math.Sin(Tau * ((u + 0.08) * 0.7 + T * 0.05)), 1, 1);
        var b = ColorMath.Hsv(0.78 + 0.25 * Math.Sin(Tau * ((u - 0.08) * 0.7 + T * 0.05)), 1, 1);
        var c = new RGB(r.R, base_.G, b.B);
        // A few key-column bands per burst slot flash pure white instead of the split colour.
        return ColorMath.Hash(slot * 31 + (long)(nx * 17), 224) < 0.06 ? new RGB(1, 1, 1) : c;
    }

    static RGB GifSilk(double nx, double ny, double T) { // 丝绸：柔和色带随褶皱起伏流过，褶峰泛光
        double fold = Math.Sin(Tau * (nx * 0.9 + 0.18 * Math.Sin(Tau * (ny * 0.7 + T)) - T));
        double pos = nx * 0.45 + ny * 0.25 + 0.08 * fold + T;
        // The sixth power keeps only the fold crests, so sheen peaks at 0.35 and stays near 0
        // elsewhere.
        double sheen = Math.Pow(0.5 + 0.5 * fold, 6) * 0.35;
        return RGB.Lerp(HGrad(SILK, pos).Scale(0.7 + 0.3 * (0.5 + 0.5 * fold)), new RGB(1, 1, 1), sheen);
    }

    static RGB GifPopTiles(double nx, double ny, double T) { // 波普拼块：3×2 键一块的色块，随机时刻换色并“弹”亮一下
        long tx = (long)Math.Floor(nx * 17 / 3), ty = (long)Math.Floor(RowY(ny) / 2);
        long tile = tx * 13 + ty;
        // Each tile changes colour on its own 1.2–2.4 s rhythm.
        double period = 1.2 + 1.2 * ColorMath.Hash(tile, 231), ph = T / period + ColorMath.Hash(tile, 232);
        long n = (long)Math.Floor(ph);
        // age is seconds since this tile's last change; the white pop starts at 0.6 and falls to
        // about 0.08 after 0.25 s.
        double age = (ph - n) * period;
        // The modulo keeps the index inside POP if the product reaches POP.Length.
        var c = POP[(int)(ColorMath.Hash(tile * 101 + n, 233) * POP.Length) % POP.Length];
        return RGB.Lerp(c, new RGB(1, 1, 1), Math.Exp(-age * 8) * 0.6);
    }
}
