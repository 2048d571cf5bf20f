/*
 * Maps key positions onto a 19-by-6 color grid. Cell applies the current KeyFit scale and offset
 * and divides by the key pitch, and At uses it to read one color per key, sampling several cells
 * for wide keys.
 */
namespace DeviceBattery;

/// <summary>热图网格 19×6：按键中心坐标换算成网格格子，取键对应的颜色。</summary>
internal static class FcGrid {
    public const int C = 19, R = 6;

    /// <summary>把坐标经 <paramref name="f"/> 校准后换成 (列, 行)。</summary>
    public static (int col, int row) Cell(KeyFit f, double cx, double cy) {
        var b = KeyMap.KeyBox;
        // The row pitch is a fifth of KeyBox height and the column pitch is 0.925 of that; with a
        // height of 100 they are 20 and 18.5.
        double pitch = b.Height / 5f * 0.925;
        return ((int)Math.Round((cx * f.Ax + f.Bx - b.X) / pitch),
                (int)Math.Round((cy * f.Ay + f.By - b.Y) / (b.Height / 5f)));
    }

    /// <summary>取键所在格的颜色；宽键取它覆盖的几格里最亮的一格。</summary>
    public static RGB At(RGB[,] g, KeySlot k) {
        var f = KeyFit.Current;
        var (cx, row) = Cell(f, k.Cx, k.Cy);
        if (row < 0 || row >= R) return default;
        // Dividing by Ax gives the column pitch in unscaled key coordinates, with Ax floored at
        // 0.01 so it never divides by zero.
        double pitch = KeyMap.KeyBox.Height / 5f * 0.925 / Math.Max(0.01, f.Ax);
        // Truncation after adding 0.3 rounds widths up from 0.7 pitches: 1.6 pitches gives 1 cell,
        // 1.8 gives 2, and 2.25 gives 2.
        int span = (int)(k.Rect.Width / pitch + 0.3);
        if (span <= 1) return cx is < 0 or >= C ? default : g[row, cx];
        RGB best = default; double bestV = -1;
        for (int i = 0; i < span; i++) {
            int col = Cell(f, k.Rect.X + (i + 0.5) * k.Rect.Width / span, k.Cy).col;
            if (col < 0 || col >= C) continue;
            // Brightness is the plain sum R+G+B. If every sampled column is off the grid, the key
            // gets the default color.
            var c = g[row, col]; double v = c.R + c.G + c.B;
            if (v > bestV) { bestV = v; best = c; }
        }
        return best;
    }
}
