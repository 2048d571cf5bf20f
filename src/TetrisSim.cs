// Tetris on the 19x6 grid: each piece goes where a score of full rows, holes, height and
// roughness is best, then falls there one step a tick. Full rows flash and wipe out from the
// centre; an overflow fades the stack red, then the game starts over.
namespace DeviceBattery;

/// <summary>
/// The stack grid has row 0 at the top and row 5 at the bottom. Each piece is placed by a score
/// search, then slides and falls toward its chosen column one cell per tick.
/// </summary>
internal sealed class TetrisSim : GridSim
{
    private const int C = 19, R = 6;
    // (dr, dc)
    private static readonly (int, int)[][] Shapes = {
        new[] { (0,0), (0,1), (0,2), (0,3) }, new[] { (0,0), (0,1), (1,0), (1,1) },
        new[] { (0,0), (0,1), (0,2), (1,1) }, new[] { (0,1), (0,2), (1,0), (1,1) },
        new[] { (0,0), (0,1), (1,1), (1,2) }, new[] { (0,0), (1,0), (1,1), (1,2) },
        new[] { (0,2), (1,0), (1,1), (1,2) },
    };
    /// <summary>
    /// Colors are indexed like Shapes.
    /// </summary>
    private static readonly RGB[] Colors = {
        new(0,0.9,1),new(1,0.85,0),new(0.7,0.1,1),new(0.1,1,0.2),new(1,0.05,0.1),new(0.1,0.25,1),new(1,0.45,0),
    };
    /// <summary>
    /// 0 marks an empty cell. Any other value is the piece index plus 1, which Lock stores.
    /// </summary>
    private int[,] g = new int[R, C];
    private (int, int)[]? cur;
    /// <summary>
    /// curCol is the piece index used for colour, pr and pc are the piece's top-left row and
    /// column, and tc is the column chosen for it.
    /// </summary>
    private int curCol, pr, pc, tc;
    private List<int>? clearing;
    private double clearLeft, overLeft;
    private const double ClearDur = 0.8;

    public TetrisSim() : base(0.2) { }
    protected override void Reset() { g = new int[R, C]; cur = null; clearing = null; overLeft = 0; }

    private static (int, int)[] Rot((int, int)[] s, int n)
    {
        var b = s;
        for (int k = 0; k < n; k++)
            b = b.Select(p => (p.Item2, -p.Item1)).ToArray();
        int mr = b.Min(p => p.Item1), mc = b.Min(p => p.Item2);
        return b.Select(p => (p.Item1 - mr, p.Item2 - mc)).ToArray();
    }

    private bool Fits((int, int)[] s, int r, int c, int[,]? grid = null)
    {
        var gg = grid ?? g;
        foreach (var (dr, dc) in s)
        {
            int rr = r + dr, cc = c + dc;
            // Cells above the top (rr < 0) are allowed, so pieces can enter from above. Leaving
            // the sides, going below the bottom or landing on a filled cell fails.
            if (cc < 0 || cc >= C || rr >= R) return false;
            if (rr >= 0 && gg[rr, cc] != 0) return false;
        }
        return true;
    }

    /// <summary>Simulate every placement of a random piece and pick the best by score.</summary>
    private void Spawn()
    {
        int col = Rnd.Next(Shapes.Length);
        double best = double.NegativeInfinity;
        (int, int)[]? bestS = null; int bestR = 0;
        for (int rot = 0; rot < 4; rot++)
        {
            var s = Rot(Shapes[col], rot);
            int w = s.Max(p => p.Item2) + 1, h = s.Max(p => p.Item1) + 1;
            for (int c = 0; c + w <= C; c++)
            {
                // The piece starts fully above the grid and drops straight down until the next row
                // would not fit. Only straight drops are tried.
                int r0 = -h;
                while (Fits(s, r0 + 1, c)) r0++;
                // a cell left above the top means overflow
                var ng = (int[,])g.Clone(); bool over = false;
                foreach (var (dr, dc) in s)
                {
                    if (r0 + dr < 0) over = true; else ng[r0 + dr, c + dc] = 1;
                }
                int lines = 0;
                for (int y = 0; y < R; y++) { bool ok = true; for (int x = 0; x < C; x++) ok &= ng[y, x] != 0; if (ok) lines++; }
                int holes = 0, bumpy = 0, rowsum = 0, prevH = -1;
                for (int x = 0; x < C; x++)
                {
                    // fy is the highest filled row, or R if the column is empty, which gives
                    // height 0. Every empty cell below fy counts as a hole.
                    int fy = R; for (int y = 0; y < R; y++) if (ng[y, x] != 0) { fy = y; break; }
                    for (int y = fy + 1; y < R; y++) if (ng[y, x] == 0) holes++;
                    int hh = R - fy; rowsum += hh;
                    if (prevH >= 0) bumpy += Math.Abs(hh - prevH);
                    prevH = hh;
                }
                // Example: 1 full row, no holes, total height 12 and bumpiness 4 scores 10 - 6 -
                // 1.4 = 2.6, plus up to 0.8 of random jitter. An overflow costs 100.
                double score = lines * 10 - holes * 4 - rowsum * 0.5 - bumpy * 0.35 + Rnd.NextDouble() * 0.8 - (over ? 100 : 0);
                if (score > best) { best = score; bestS = s; bestR = c; }
            }
        }
        // Every shape is narrower than 19 columns, so at least one placement was scored and bestS
        // is set.
        int w2 = bestS!.Max(p => p.Item2) + 1;
        cur = bestS; curCol = col; tc = bestR;
        // The piece begins just above the grid, up to 5 columns off its target. Step slides it one
        // column per tick toward tc while it falls.
        pr = -(bestS.Max(p => p.Item1) + 1);
        pc = Math.Clamp(bestR + Rnd.Next(-5, 6), 0, C - w2); // liftoff isn't dead on target
    }

    private void Lock()
    {
        foreach (var (dr, dc) in cur!)
        {
            int rr = pr + dr, cc = pc + dc;
            // Any cell still above the top ends the game with a 1.4 s red fade.
            if (rr < 0) { overLeft = 1.4; }
            else g[rr, cc] = curCol + 1;
        }
        cur = null;
        if (overLeft > 0) return;
        var rows = Enumerable.Range(0, R).Where(y => Enumerable.Range(0, C).All(x => g[y, x] != 0)).ToList();
        if (rows.Count > 0) { clearing = rows; clearLeft = ClearDur; }
    }

    protected override void Step()
    {
        if (overLeft > 0) { overLeft -= Dt; if (overLeft <= 0) Reset(); return; }
        if (clearing != null)
        {
            clearLeft -= Dt;
            // The small tolerance absorbs floating-point error in the countdown.
            if (clearLeft <= 1e-6)
            {
                // The pause is not restarted, so after it ends one full row, the lowest, is
                // removed per step. For example, with rows 4 and 5 full, row 5 goes, row 4 moves
                // down to become 5, and the next step removes 5 again.
                int y0 = clearing.Max();
                for (int y = y0; y > 0; y--) for (int x = 0; x < C; x++) g[y, x] = g[y - 1, x];
                for (int x = 0; x < C; x++) g[0, x] = 0;
                // remaining rows above the lowest lit one shift down, with the rest of them
                clearing = clearing.Where(y => y != y0).Select(y => y + 1).ToList();
                if (clearing.Count == 0) clearing = null;
            }
            return;
        }
        if (cur == null) { Spawn(); return; }
        // In one tick the piece shifts a column toward tc if there is room, then falls a row. If
        // it cannot fall, it locks.
        if (pc != tc && Fits(cur, pr, pc + Math.Sign(tc - pc))) pc += Math.Sign(tc - pc);
        if (Fits(cur, pr + 1, pc)) { pr++; return; }
        Lock();
    }

    protected override void Draw(RGB[,] f)
    {
        for (int r = 0; r < R; r++) for (int c = 0; c < C; c++)
            if (g[r, c] != 0) f[r, c] = Colors[g[r, c] - 1].Scale(0.8);
        if (cur != null)
        {
            foreach (var (dr, dc) in cur)
            {
                int rr = pr + dr, cc = pc + dc;
                if (rr >= 0) f[rr, cc] = Colors[curCol];
            }
        }
        if (clearing != null)
        {
            // flash twice, then wipe outward from the centre column with a few sparks
            double u = Math.Clamp(1 - (clearLeft - Lag) / ClearDur, 0, 1);
            foreach (int r in clearing) for (int c = 0; c < C; c++)
            {
                RGB o = f[r, c];
                if (u < 0.3)
                    f[r, c] = RGB.Lerp(o, new RGB(1,1,1), 0.55 * (1 - Math.Cos(u / 0.3 * 4 * Math.PI)) / 2);
                else if (u >= ClearDur) f[r, c] = default;
                else
                {
                    double f2 = (u - 0.3) / 0.5;
                    // f2 goes from 0 at u = 0.3 to 1 at u = 0.8. The wipe front moves out from
                    // centre column 9 to a distance of 10.5, past both edges. Cells behind the
                    // front go dark, apart from sparks on a moving pattern within 2 columns of it.
                    double mid = f2 * 10.5, dist = Math.Abs(c - 9);
                    f[r, c] = dist > mid + 0.5 ? o
                        : dist > mid - 0.6 ? RGB.Lerp(o, new RGB(1,1,1), 0.8)
                        : dist > mid - 2 && (c * 7 + (int)(u * 40)) % 3 == 0
                            ? new RGB(1, 0.85, 0.5).Scale(0.5 * (1 - f2))
                            : default;
                }
            }
        }
        if (overLeft > 0)
        {
            double u2 = overLeft / 1.4;
            for (int r = 0; r < R; r++) for (int c = 0; c < C; c++)
                f[r, c] = f[r, c].R + f[r, c].G + f[r, c].B > 0 ? new RGB(1, 0.05, 0.05).Scale(u2) : default;
        }
    }
}
