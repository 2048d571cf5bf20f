namespace DeviceBattery;

/// <summary>
/// 狼蛛 F87 Pro 一代的灯位格子：19 列 × 6 行。把键的位置换算成格子坐标，再取格子里的颜色。
/// </summary>
internal static class FcGrid
{
    public const int C = 19;
    public const int R = 6;

    /// <summary>
    /// 一个点（经 KeyFit 换算到键盘框）落在哪一格；一格的宽按格高的 0.925 算。
    /// </summary>
    public static (int Col, int Row) Cell(KeyFit f, double cx, double cy)
    {
        var kb = KeyMap.KeyBox;
        // Rows are one fifth of the box height, so row 0 is centred on the box top and row 5 on
        // its bottom.
        var cell = kb.Height / 5f;
        return ((int)Math.Round((cx * f.Ax + f.Bx - kb.X) / (cell * 0.925)), (int)Math.Round((cy * f.Ay + f.By - kb.Y) / cell));
    }

    /// <summary>某把键在格子上的颜色：一般键取它所在的那格，宽键取它覆盖的几格里最亮的那格。</summary>
    public static RGB At(RGB[,] g, KeySlot k)
    {
        var f = KeyFit.Current;
        var (col, row) = Cell(f, k.Cx, k.Cy);
        if (row < 0 || row >= R) return default;
        var cell = KeyMap.KeyBox.Height / 5f * 0.925 / Math.Max(0.01, f.Ax);
        // Adding 0.3 before truncating makes a key 1.75 columns wide count as 2 and one 1.6 wide
        // count as 1.
        var span = (int)(k.Rect.Width / cell + 0.3);
        if (span <= 1)
        {
            if (col < 0 || col >= C) return default;
            return g[row, col];
        }
        // 宽键：取它那一行里覆盖到的格中最亮的
        RGB best = default; var found = -1.0;
        for (var i = 0; i < span; i++)
        {
            var (c, _) = Cell(f, k.Rect.X + (i + 0.5) * k.Rect.Width / span, k.Cy);
            if (c < 0 || c >= C) continue;
            var s = g[row, c].R + g[row, c].G + g[row, c].B;
            if (s > found) { found = s; best = g[row, c]; }
        }
        return best;
    }
}
