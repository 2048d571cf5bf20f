/*
 * Pure math behind the reference lighting effects: it places each key slot on a reference
 * column/row grid, then turns time and grid position into colors. Cells yields the per-slot C, R,
 * Nx and Ny that Sunset, Stripes, Fire and ReplayAt take as inputs. Apart from the replays, which
 * are loaded from embedded resources during static initialization, the methods keep no state.
 * ReplayAt chains ReplayIndex, which resolves a grid position to a recorded slot, with
 * ReplayColor, which samples that slot over time.
 */
namespace DeviceBattery;

// 参考灯效的纯数学核心。
internal static class RefCore
{
    // 键码 → (矩阵列, 行)
    public static readonly Dictionary<int, (double Col, int Row)> Matrix = BuildMatrix();
    /// <summary>
    /// Reference y of each of the six rows. Cells assigns a key to whichever value its transformed
    /// y is closest to, and a tie goes to the lower index.
    /// </summary>
    private static readonly double[] RowY = { 36.5, 75.5, 107.5, 139.5, 171.5, 203.5 };

    /// <summary>
    /// Rows 0-4 take their column from the key's position within each array, so a key's column is
    /// its ordinal in the row. Code 82 is placed by hand at column 14 of row 4. Row 5 uses explicit
    /// columns with gaps, for example code 44 at column 6.
    /// </summary>
    private static Dictionary<int, (double Col, int Row)> BuildMatrix()
    {
        var m = new Dictionary<int, (double Col, int Row)>();
        int[][] rows =
        {
            new[] { 41, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 69, 70, 71, 72 },
            new[] { 53, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39, 45, 46, 42, 73, 74, 75 },
            new[] { 43, 20, 26, 8, 21, 23, 28, 24, 12, 18, 19, 47, 48, 49, 76, 77, 78 },
            new[] { 57, 4, 22, 7, 9, 10, 11, 13, 14, 15, 51, 52, 40 },
            new[] { 225, 29, 27, 6, 25, 5, 17, 16, 54, 55, 56, 229 }
        };
        for (int r = 0; r < rows.Length; r++) { for (int col = 0; col < rows[r].Length; col++) { m[rows[r][col]] = (col, r); } }
        m[82] = (14, 4);
        foreach (var (code, col) in new[] { (224, 0), (227, 1), (226, 2), (44, 6), (230, 10), (231, 11), (101, 12), (228, 13), (80, 14), (81, 15), (79, 16) })
        {
            m[code] = (col, 5);
        }
        return m;
    }

    // 每槽位的参考坐标：行取最近的参考行，列优先查矩阵，查不到时按同行邻键插值/外推
    public static Dictionary<int, Cell> Cells(KeySlot[] keys, double ax, double bx, double ay, double by)
    {
        var cells = new Dictionary<int, Cell>();
        if (keys.Length == 0) { return cells; }
        // Bounding box of the raw centers, used only for Nx and Ny. When all keys share an x (or
        // y), the span is zero and the normalized value falls back to 0.5.
        double x0 = keys.Min(k => k.Cx), x1 = keys.Max(k => k.Cx);
        double y0 = keys.Min(k => k.Cy), y1 = keys.Max(k => k.Cy);
        var pts = keys.Select(k =>
        {
            // ax/bx and ay/by map layout coordinates linearly into the reference space where RowY
            // and the 32-unit column pitch apply.
            double x = k.Cx * ax + bx, y = k.Cy * ay + by;
            int row = 0;
            for (int i = 1; i < RowY.Length; i++) { if (Math.Abs(y - RowY[i]) < Math.Abs(y - RowY[row])) { row = i; } }
            // A slot with code 0 named Space is treated as code 44 so it can still be looked up in
            // Matrix.
            int code = k.Code == 0 && k.Name == "Space" ? 44 : k.Code;
            // A matrix column is used only if its row matches the geometrically chosen row.
            // Otherwise the column is left null and estimated below.
            double? col = Matrix.TryGetValue(code, out var m) && m.Row == row ? m.Col : (double?)null;
            return (Slot: k.Slot, X: x, Row: row, Col: col, Nx: x1 > x0 ? (k.Cx - x0) / (x1 - x0) : 0.5, Ny: y1 > y0 ? (k.Cy - y0) / (y1 - y0) : 0.5);
        }).ToArray();
        // Snapshot of the matrix-placed points, taken before the loop, so estimated columns never
        // serve as neighbors for other estimates.
        var known = pts.Where(p => p.Col.HasValue).ToArray();
        for (int e = 0; e < pts.Length; e++)
        {
            if (pts[e].Col.HasValue) { continue; }
            var p = pts[e];
            var same = known.Where(a => a.Row == p.Row).ToArray();
            var left = same.Where(a => a.X < p.X).ToArray();
            var right = same.Where(a => a.X > p.X).ToArray();
            // With a neighbor on only one side, the column is extrapolated at 32 x-units per
            // column: left col 10 at x=400 and p.X=464 gives 12. With no neighbor in the row, the
            // column comes from x alone, with x=36.5 mapping to column 0.
            bool hasL = left.Length != 0, hasR = right.Length != 0;
            var l = hasL ? left.MaxBy(a => a.X) : default;
            var r = hasR ? right.MinBy(a => a.X) : default;
            // Linear interpolation between the nearest known keys on either side: left col 3 at
            // x=100, right col 5 at x=164 and p.X=132 give col 4.
            if (hasL && hasR) { pts[e].Col = l.Col!.Value + (r.Col!.Value - l.Col.Value) * (p.X - l.X) / (r.X - l.X); }
            else if (hasL || hasR) { var n = hasL ? l : r; pts[e].Col = n.Col!.Value + (p.X - n.X) / 32.0; }
            else { pts[e].Col = (p.X - 36.5) / 32.0; }
        }
        foreach (var p in pts)
        {
            // Slot is the dictionary key, so if two keys share a slot, the later one in the array
            // wins.
            cells[p.Slot] = new Cell { C = p.Col!.Value, R = p.Row, Nx = p.Nx, Ny = p.Ny };
        }
        return cells;
    }

    /// <summary>
    /// Clamps each channel to [0,1]. Fire needs this because flicker can scale a color past 1.
    /// </summary>
    private static RGB Clip(RGB c) => new(Math.Clamp(c.R, 0, 1), Math.Clamp(c.G, 0, 1), Math.Clamp(c.B, 0, 1));

    /// <summary>
    /// Fourteen-stop gradient sampled by Sunset, ordered from darkest to brightest.
    /// </summary>
    private static readonly RGB[] SunsetStops =
    {
        new(0.1757, 0.0270, 0.0114), new(0.2638, 0.0509, 0.0089), new(0.3423, 0.1079, 0.0162), new(0.4189, 0.1682, 0.0195),
        new(0.4868, 0.2381, 0.0186), new(0.5559, 0.3055, 0.0242), new(0.6217, 0.3873, 0.0268), new(0.6857, 0.4662, 0.0282),
        new(0.7471, 0.5551, 0.0334), new(0.8054, 0.6413, 0.0394), new(0.8624, 0.7413, 0.0490), new(0.9212, 0.8337, 0.0491),
        new(0.9815, 0.9439, 0.0582), new(1.0000, 1.0000, 0.0637)
    };
    public static RGB Sunset(double t, double c, double r)
    {
        double a = 4.95 - t * 20.0 / 24.0;                 // 相位随时间移动，周期 24s
        // Adds a cosine wave along the columns, with a 20-column wavelength, to the row index.
        // Brightness bands therefore run diagonally and drift as a changes.
        double h = r + 0.76 * Math.Cos(2 * Math.PI * (c - a) / 20.0);
        // Maps h to a fractional stop index at two stops per unit of h, clamped to 0..13. For
        // example, h=0.25 gives k=2, exactly stop 2, and any h of -0.75 or less gives the first
        // stop.
        double k = Math.Min(SunsetStops.Length - 1, Math.Max(0.0, (h + 0.75) / 0.5));
        // Capping i at 12 keeps i+1 in range. At k=13 the lerp weight is 1, which yields the last
        // stop.
        int i = Math.Min(SunsetStops.Length - 2, (int)k);
        return RGB.Lerp(SunsetStops[i], SunsetStops[i + 1], k - i);
    }

    /// <summary>
    /// Default four band colors. Stripes indexes entries 0-3, so any replacement array needs at
    /// least four.
    /// </summary>
    public static readonly RGB[] StripeRef =
    {
        new(0.9959, 0.7474, 0.0539), new(0.0033, 0.7076, 0.8182), new(0.6841, 0.2437, 0.9928), new(0.9992, 0.1425, 0.2330)
    };
    /// <summary>
    /// Per-band breathing: brightness = b0 + amp·cos(2π(t−phase)/P), clamped to [0,1], so each band
    /// pulses with its own period in seconds.
    /// </summary>
    private static readonly (double B0, double Amp, double P, double Ph)[] StripeBreath =
    { // (b0,amp,P,phase)
        (0.5918, 0.4021, 8.9583,  0.4329), (0.6539, 0.4290, 7.8667, -1.1228),
        (0.5903, 0.4110, 9.2417, -3.9692), (0.5410, 0.4619, 10.5417,  2.3078),
    };

    public static RGB Stripes(RGB[] cols, double t, double c, double r)
    {
        RGB Lit(int j) { var (b0, amp, p, ph) = StripeBreath[j]; return cols[j].Scale(Math.Clamp(b0 + amp * Math.Cos(2 * Math.PI * (t - ph) / p), 0, 1)); }
        // Diagonal coordinate: one column raises z by 0.8, one row lowers it by 1.12, and time
        // advances it by 0.612 per second, so the bands sweep across the board.
        double z = 0.8 * c - 1.12 * r + 0.6 + 0.612 * t;
        double M = Math.Floor(z);
        double u = z - M;
        // The integer part of z picks one of four bands in cyclic order, and u is the position
        // inside that band.
        int s = (int)ColorMath.FmodP(M, 4.0) % 4;
        int s2 = (s + 1) % 4;
        // Only the last 35% of each band blends toward the next band. For example, u=0.825 gives
        // v=0.5 and j2=0.5, an even mix, while u of 0.65 or less leaves the band solid.
        double v = Math.Clamp((u - 0.65) / 0.35, 0, 1);
        double j2 = v * v * (3 - 2 * v);                   // smoothstep
        if (j2 <= 0) return Lit(s);
        return RGB.Lerp(Lit(s), Lit(s2), j2);
    }

    // ---- 固化颜色序列回放（帧序×槽位 0-255）----
    public sealed class Replay
    {
        public int Frames; public double Fps;
        public int[] Cols = null!;   // 每槽列坐标
        public int[] Rows = null!;   // 每槽行号
        /// <summary>
        /// Frame-major layout: slot s of frame f starts at byte (f·slot count + s)·3.
        /// </summary>
        public byte[] Rgb = null!;   // RGB，帧序×槽位

        public int Seam; // 接缝融合帧数（上限为帧数/2），见 WithSeam
    }
    /// <summary>
    /// Null if the resource is missing or malformed, and ReplayAt then renders black.
    /// </summary>
    public static readonly Replay? Replay4C = WithSeam(LoadReplay("ref_4color_frames.bin"), 24);
    public static readonly Replay? ReplaySun = WithSeam(LoadReplay("ref_sunset_frames.bin"), 60);

    public static Replay? LoadReplay(byte[] b)
    {
        // Layout: the four bytes LRF1, then frame count and slot count as little-endian 16-bit
        // values at offsets 4 and 6, fps at byte 8, byte 9 unread, a (column,row) byte pair per
        // slot, and finally the RGB frames.
        if (b == null || b.Length < 10 || b[0] != (byte)'L' || b[1] != (byte)'R' || b[2] != (byte)'F' || b[3] != (byte)'1') return null;
        int f = b[4] | (b[5] << 8), n = b[6] | (b[7] << 8);
        // The length must match exactly: 2 frames of 3 slots need 10 + 6 + 18 = 34 bytes. Zero
        // frames or zero slots are rejected, so ReplayIndex never returns -1 for a loaded replay.
        if (f <= 0 || n <= 0 || b.Length != 10 + 2 * n + f * n * 3) return null;
        return new Replay { Frames = f, Fps = b[8], Cols = Enumerable.Range(0, n).Select(i => (int)b[10 + 2 * i]).ToArray(),
            Rows = Enumerable.Range(0, n).Select(i => (int)b[11 + 2 * i]).ToArray(), Rgb = b[(10 + 2 * n)..] };
    }
    private static Replay? LoadReplay(string name)
    {
        // Any failure to open or read the resource yields null instead of throwing from the static
        // initializer.
        try { using var s = KeyMap.Resource(name); if (s == null) { return null; } using var m = new System.IO.MemoryStream(); s.CopyTo(m); return LoadReplay(m.ToArray()); } catch { return null; }
    }
    /// <summary>
    /// Seam is capped at half the frames, so the looped span, Frames − Seam, is never shorter than
    /// the seam.
    /// </summary>
    private static Replay? WithSeam(Replay? r, int seam) { if (r != null) { r.Seam = Math.Min(seam, r.Frames / 2); } return r; }
    public static int ReplayIndex(Replay rp, double c, double r)
    {
        // The fractional row is rounded. Any slot in that row wins by column distance alone, and a
        // tie goes to the lower index.
        int row = (int)Math.Round(r, MidpointRounding.AwayFromZero);   // 先在同一行中找最近列
        int idx = -1;
        double best = double.PositiveInfinity;
        for (int i = 0; i < rp.Cols.Length; i++) { if (rp.Rows[i] != row) { continue; } double d = Math.Abs(rp.Cols[i] - c); if (d < best) { best = d; idx = i; } }
        if (idx >= 0) { return idx; }
        // Fallback when no slot sits in that row: pick the nearest slot by squared grid distance.
        // best is still infinity here because the first pass found nothing.
        for (int i = 0; i < rp.Cols.Length; i++) { double dc = rp.Cols[i] - c, dr = rp.Rows[i] - r, d2 = dc * dc + dr * dr; if (d2 < best) { best = d2; idx = i; } }
        return idx;  // 无槽位时为 -1
    }
    // 首 Seam 帧与末 Seam 帧交叉融合，使循环首尾连续；帧间线性插值。
    public static RGB ReplayColor(Replay rp, double t, int idx)
    {
        // The loop length excludes the last Seam frames, which are used only to blend into the
        // start.
        int len = rp.Frames - rp.Seam, k = rp.Cols.Length;
        // Bytes map to [0,1] with a quarter-step offset: 0 becomes about 0.001 and 255 about
        // 1.001.
        RGB Px(int fr) { int o = (fr * k + idx) * 3; return new RGB((rp.Rgb[o] + 0.25) / 255.0, (rp.Rgb[o + 1] + 0.25) / 255.0, (rp.Rgb[o + 2] + 0.25) / 255.0); }
        // Frames before Seam are crossfaded from their tail counterpart len+m toward themselves.
        // With Frames=100 and Seam=24, len is 76: m=0 is about 98% frame 76 and m=23 about 98%
        // frame 23, so stepping from frame 75 back to 0 stays continuous.
        RGB At(int g) { int m = (g % len + len) % len; if (m >= rp.Seam) { return Px(m); } double p = (m + 0.5) / rp.Seam; RGB h = Px(len + m), q = Px(m); return new RGB(h.R + (q.R - h.R) * p, h.G + (q.G - h.G) * p, h.B + (q.B - h.B) * p); }
        // Time becomes a fractional frame in [0,len), and the two adjacent frames are blended
        // linearly. At wraps i+1 back to 0.
        double c = ColorMath.FmodP(t * rp.Fps, len); double f = c - Math.Floor(c); int i = (int)Math.Floor(c); RGB a = At(i), d = At(i + 1); return new RGB(a.R + (d.R - a.R) * f, a.G + (d.G - a.G) * f, a.B + (d.B - a.B) * f);
    }
    public static RGB ReplayAt(Replay? rp, double t, double c, double r) => rp == null ? RGB.Black : ReplayColor(rp, t, ReplayIndex(rp, c, r));

    // 火焰色阶：5 阶色表
    public static readonly (string Name, RGB[] Stops)[] FireSets =
    {
        ("原版", new[] { "#6B0F00", "#C21E00", "#FF5A00", "#FFA000", "#FFE890" }.Select(ColorMath.Hex).ToArray()),
        ("冰蓝火", new[] { "#0A2A6B", "#1F5FD0", "#2FA8FF", "#7FE0FF", "#E8FCFF" }.Select(ColorMath.Hex).ToArray()),
        ("紫焰", new[] { "#3A0A6B", "#7A1FD0", "#C040FF", "#FF80F0", "#FFE6FF" }.Select(ColorMath.Hex).ToArray())
    };

    // 燃烧动画：按归一化位置 nx/ny 与时间 t 计算火焰高度，再按槽位哈希做轻微闪烁。
    public static RGB Fire(RGB[] st, double t, double nx, double ny, int slot)
    {
        // row is 1 at the smallest key y and 0 at the largest.
        double row = 1.0 - ny;   // canvas y = 1−y
        // cc is the flame height across the board, about 0.62 ± 0.42, built from three sine waves
        // of rising frequency in nx and t.
        double cc = 0.62 + 0.2 * Math.Sin(nx * 10.7 + t * 2.3 + Math.Sin(t * 0.9 + nx * 3.0) * 1.2)
             + 0.14 * Math.Sin(nx * 23.1 - t * 3.7) + 0.08 * Math.Sin(nx * 41.0 + t * 5.3);
        double cw = Math.Sin(nx * 17.0 + row * 7.0 - t * 4.6) * 0.5 + Math.Sin(nx * 9.0 - row * 4.0 - t * 3.1) * 0.3;
        // w is positive where row lies below the flame height. Dividing by cc (at least 0.2) makes
        // w reach 1 at row 0, and cw adds a small moving ripple.
        double w = (cc - row) / Math.Max(0.2, cc) + 0.18 * cw;
        double ww = w <= 0 ? 0 : w >= 1 ? 1 : w * w * (3 - 2 * w);   // smoothstep
        // Per-slot flicker of ±5%. Its frequency and phase come from hashes of the slot number, so
        // each key flickers independently but repeatably.
        double flick = 1 + 0.05 * Math.Sin(t * 2.0 * Math.PI * (1.2 + 1.3 * ColorMath.Hash(slot, 71)) + ColorMath.Hash(slot, 72) * 6.28);
        // ww picks a position among the stops: with five stops, ww=0.5 gives u=2, exactly the
        // middle stop. st needs at least two entries.
        double u = ww * (st.Length - 1);
        int k = Math.Min(st.Length - 2, (int)u);
        return Clip(RGB.Lerp(st[k], st[k + 1], u - k).Scale(flick));
    }

    // 四色条带配色预设
    public static readonly (string Name, string[] Stops)[] StripeSets =
    {
        ("马卡龙", new[] { "#FFB3C7", "#A8E6CF", "#FFD3A5", "#B5B9FF" }),
        ("莫兰迪", new[] { "#C9A9A6", "#9DB4AB", "#D8C3A5", "#8E9AAF" }),
        ("复古", new[] { "#E07A5F", "#F2CC8F", "#81B29A", "#3D405B" }),
        ("电竞", new[] { "#FF0040", "#00FF66", "#0080FF", "#FFE600" }),
        ("圣诞", new[] { "#E3001B", "#00A651", "#FFD700", "#FFFFFF" }),
        ("万圣", new[] { "#FF7518", "#7F00FF", "#39FF14", "#2B0A3D" }),
        ("海盐", new[] { "#00B4D8", "#90E0EF", "#CAF0F8", "#0077B6" }),
        ("可可", new[] { "#7B3F00", "#C68642", "#FFDDA1", "#F28C28" }),
        ("黑白", new[] { "#FFFFFF", "#7A7A7A", "#2A2A2A", "#C8C8C8" }),
        ("玫瑰金", new[] { "#B76E79", "#E8C4B8", "#F7E7CE", "#D4A373" })
    };

    /// <summary>
    /// Reference placement of one slot: fractional column C, row index R, and Nx/Ny in [0,1] across
    /// the layout's bounding box.
    /// </summary>
    public struct Cell
    {
        public double C;
        public double R;
        public double Nx;
        public double Ny;
    }
}
