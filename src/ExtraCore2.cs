/*
 * Fixed-timestep simulations drawn onto the R×C grid. Frame advances the simulation in Dt steps up
 * to the requested time. It then stores the leftover part of a step in Lag, and Draw uses that to
 * cross-fade between the previous and current states. Life runs a wrap-around Game of Life with
 * inherited hues, fading ghosts and reseeding. Hourglass moves up to 40 sand grains through a
 * one-cell neck and flips the glass when the sand has settled.
 */
namespace DeviceBattery;

using Extra = ExtraCore;

internal static partial class ExtraCore
{
    public abstract class Sim
    {
        protected readonly double Dt;
        protected double SimT = double.NaN; double frameT = double.NaN; protected double Lag;
        RGB[,] frame = new RGB[R, C];
        protected Sim(double dt) => Dt = dt;
        public RGB[,] Frame(double t)
        {
            // A repeated t returns the same array without stepping or drawing.
            if (t == frameT) return frame;
            // The first call, going back more than 0.5 s, or jumping ahead more than 30 s restarts
            // the simulation 8 s in the past. That warms it up (21 steps for Life, 106 for
            // Hourglass) and bounds the catch-up loop.
            if (double.IsNaN(SimT) || t < SimT - 0.5 || t > SimT + 30) { Reset(); SimT = t - 8; }
            while (SimT + Dt <= t) { Step(); SimT += Dt; }
            // Lag is kept in 0..Dt, so Lag/Dt is a blend fraction for Draw.
            Lag = Math.Min(Dt, Math.Max(0, t - SimT));
            // A fresh array on each redraw leaves previously returned frames untouched.
            frame = new RGB[R, C]; Draw(frame); frameT = t; return frame;
        }
        protected abstract void Reset();
        protected abstract void Step();
        protected abstract void Draw(RGB[,] g);
    }

    public sealed class Life : Sim
    {
        public Life() : base(0.38) => Reset();
        Rand rnd = new(29);
        /// <summary>
        /// All per-cell arrays are row-major, indexed r*C+c.
        /// </summary>
        bool[] alive = new bool[R * C], was = new bool[R * C];
        double[] hues = new double[R * C], ghost = new double[R * C], ghostWas = new double[R * C];
        /// <summary>
        /// Holds the last two generations, so still lifes and period-2 oscillators are detected.
        /// </summary>
        readonly List<bool[]> hist = new();
        int stuck, gen;
        double bas;
        protected override void Reset()
        {
            bas = rnd.Next();
            for (int i = 0; i < R * C; i++)
            {
                alive[i] = rnd.Next() < 0.36; was[i] = false; ghost[i] = 0; ghostWas[i] = 0;
                // Hues spread up to 0.55 across the width.
                hues[i] = bas + i % C / (double)C * 0.55;
            }
            hist.Clear(); stuck = gen = 0;
        }
        /// <summary>
        /// Adding R and C before % keeps the index non-negative, so the edges wrap around.
        /// </summary>
        static int Idx(int r, int c) => ((r + R) % R) * C + ((c + C) % C);
        /// <summary>
        /// Stamps a glider, R-pentomino or acorn at a random wrapped position, with hue shifting
        /// slightly per column.
        /// </summary>
        void Seed()
        {
            (int, int)[][] shapes = [[(0, 1), (1, 2), (2, 0), (2, 1), (2, 2)],
                [(0, 1), (0, 2), (1, 0), (1, 1), (2, 1)],
                [(0, 1), (1, 3), (2, 0), (2, 1), (2, 4), (2, 5), (2, 6)]];
            var s = shapes[rnd.Int(shapes.Length)];
            int baseR = rnd.Int(R), baseC = rnd.Int(C); double hue = rnd.Next();
            foreach (var (dr, dc) in s) { int i = Idx(baseR + dr, baseC + dc); alive[i] = true; hues[i] = hue + dc * 0.020; }
        }
        protected override void Step()
        {
            // Snapshots the previous state for Draw's interpolation.
            was = (bool[])alive.Clone(); ghostWas = (double[])ghost.Clone();
            var next = (bool[])alive.Clone(); var nextHue = (double[])hues.Clone();
            for (int r = 0; r < R; r++) for (int c = 0; c < C; c++)
            {
                int n = 0; double sx = 0, sy = 0;
                for (int dr = -1; dr <= 1; dr++) for (int dc = -1; dc <= 1; dc++) if (dr != 0 || dc != 0)
                {
                    int j = Idx(r + dr, c + dc);
                    // Neighbour hues are summed as unit vectors, so 0.95 and 0.05 average to 0,
                    // not 0.5. A newborn cell takes that circular mean plus 0.03.
                    if (alive[j]) { n++; sx += Math.Cos(hues[j] * TAU); sy += Math.Sin(hues[j] * TAU); }
                }
                int i = r * C + c;
                if (alive[i]) next[i] = n == 2 || n == 3;
                else if (n == 3) { next[i] = true; nextHue[i] = Math.Atan2(sy, sx) / TAU + 0.03; }
            }
            // Cells that just died get ghost 1. All others decay by 0.55 per step.
            for (int i = 0; i < R * C; i++) ghost[i] = alive[i] && !next[i] ? 1 : ghost[i] * 0.55;
            alive = next; hues = nextHue; gen++;
            int pop = alive.Count(x => x);
            // alive is always a fresh array here, so the stored references in hist do not change
            // later.
            if (hist.Any(h => h.AsSpan().SequenceEqual(alive))) stuck++; else stuck = 0;
            hist.Add(alive); if (hist.Count > 2) hist.RemoveAt(0);
            // After 240 generations everything resets. Otherwise a population under 4, or 5
            // repeats in a row, adds a seed.
            if (gen > 240) Reset();
            else if (pop < 4 || stuck >= 5) { Seed(); stuck = 0; }
        }
        protected override void Draw(RGB[,] g)
        {
            double f = Sm(0, 1, Lag / Dt);
            for (int r = 0; r < R; r++) for (int c = 0; c < C; c++)
            {
                int i = r * C + c;
                var hue = Extra.Hue(hues[i], 0.85);
                double br;
                // Newborns fade in and dying cells dim by 65%. Other dead cells show their
                // interpolated ghost at 35%.
                if (alive[i]) br = was[i] ? 1 : f;
                else if (was[i]) br = 1 - f * 0.65;
                else br = (ghostWas[i] + (ghost[i] - ghostWas[i]) * f) * 0.35;
                var col = hue.Scale(br);
                // A white flash on newborns peaks at 0.175 when f=0.5.
                if (alive[i] && !was[i]) { double w = 0.7 * f * (1 - f); col = new(col.R + w, col.G + w, col.B + w); }
                g[r, c] = Clip(col);
            }
        }
    }

    public sealed class Hourglass : Sim
    {
        public Hourglass() : base(0.075) => Reset();
        Rand rnd = new(41);
        struct Grain { public int R, C, Pr, Pc; public double H; }
        Grain[] gs = Array.Empty<Grain>();
        bool up; double idle; int flips, n;
        /// <summary>
        /// Half-width of the glass around column 9 for each row. Rows 0 and 5 span all 19 columns.
        /// </summary>
        static readonly int[] Hw = [9, 7, 4, 4, 7, 9];
        static bool Ok(int r, int c) => r >= 0 && r < R && c >= 0 && c < C && Math.Abs(c - 9) <= Hw[r];
        protected override void Reset()
        {
            // Fills rows 2, 1, then 0 with 9, 15 and 17 cells; the cap of 40 leaves row 0 one
            // short.
            var L = new List<Grain>(); up = false; idle = 0; flips = 0;
            for (int r = 2; r >= 0; r--)
            {
                int half = r == 0 ? 8 : Hw[r];
                for (int c = 9 - half; c <= 9 + half && L.Count < 40; c++)
                    L.Add(new() { R = r, C = c, Pr = r, Pc = c, H = (c / (double)C) * 0.85 + r * 0.06 });
            }
            gs = L.ToArray();
        }
        protected override void Step()
        {
            // Only the step from row 2 to row 3 is restricted, and it must go straight down column
            // 9.
            bool Cross(int v, int c0, int c1) => v != 2 || (c0 == 9 && c1 == 9);
            var occ = new bool[R * C];
            for (int i = 0; i < gs.Length; i++) { gs[i].Pr = gs[i].R; gs[i].Pc = gs[i].C; occ[gs[i].R * C + gs[i].C] = true; }
            bool moved = false; n++;
            var order = Enumerable.Range(0, gs.Length).ToArray();
            // Lower rows move first, so grains below clear space before grains above try to take
            // it. Ties are ordered by Hash with the step counter n.
            Array.Sort(order, (a, b) => gs[a].R == gs[b].R ? Hash(a, n).CompareTo(Hash(b, n)) : gs[b].R.CompareTo(gs[a].R));
            bool Free(int r, int c) => Ok(r, c) && !occ[r * C + c];
            foreach (int i in order)
            {
                int r = gs[i].R, c = gs[i].C;
                (int, int)? dst = null;
                // Tries straight down first, then both diagonals in a random order.
                if (Free(r + 1, c) && Cross(r, c, c)) dst = (r + 1, c);
                else
                {
                    int s = rnd.Next() < 0.5 ? -1 : 1;
                    foreach (int dc in new[] { s, -s }) if (dst == null && Free(r + 1, c + dc) && Cross(r, c, c + dc)) dst = (r + 1, c + dc);
                    // && binds tighter than ||. In the top half, grains against a sloping wall, or
                    // in row 2 away from the centre, slide one cell toward column 9.
                    if (dst == null && (r <= 2 && !Ok(r + 1, c) || r == 2 && c != 9))
                    {
                        int sd = c < 9 ? 1 : -1;
                        if (Free(r, c + sd)) dst = (r, c + sd);
                    }
                    // In the bottom half, grains slide outward from the centre to spread the pile.
                    if (dst == null && r >= 3)
                    {
                        int sd = c < 9 ? -1 : c > 9 ? 1 : s;
                        if (Free(r, c + sd)) dst = (r, c + sd);
                    }
                }
                if (dst is (int nr, int nc))
                {
                    occ[r * C + c] = false; occ[nr * C + nc] = true;
                    gs[i].R = nr; gs[i].C = nc; moved = true;
                }
            }
            // After 1.1 s with no movement and rows 0 to 2 empty, rows are mirrored and up
            // toggles. Row() then keeps the picture in place while the sand starts falling the
            // other way. Setting Pr prevents a cross-fade streak.
            idle = moved ? 0 : idle + Dt;
            if (idle > 1.1 && !gs.Any(g => g.R <= 2))
            {
                for (int i = 0; i < gs.Length; i++) { gs[i].R = R - 1 - gs[i].R; gs[i].Pr = gs[i].R; }
                up = !up; idle = 0; flips++;
                if (flips >= 12) Reset();
            }
        }
        protected override void Draw(RGB[,] g)
        {
            int Row(int r) => up ? R - 1 - r : r;
            double f = Sm(0, 1, Lag / Dt);
            for (int r = 0; r < R; r++) for (int c = 0; c < C; c++)
            {
                // Draws a dim outline on cells outside the glass that touch it.
                if (Ok(r, c)) continue;
                bool near = false;
                for (int dr = -1; dr <= 1; dr++) for (int dc = -1; dc <= 1; dc++) if (Ok(r + dr, c + dc)) near = true;
                if (near) g[Row(r), c] = new(0.05, 0.07, 0.11);
            }
            foreach (var gr in gs)
            {
                var hue = Extra.Hue(gr.H, 0.85);
                // Moving grains cross-fade between old and new cells. RGB.Max keeps the brighter
                // colour where grains overlap.
                if (gr.R == gr.Pr && gr.C == gr.Pc)
                    g[Row(gr.R), gr.C] = RGB.Max(g[Row(gr.R), gr.C], hue);
                else
                {
                    g[Row(gr.R), gr.C] = RGB.Max(g[Row(gr.R), gr.C], hue.Scale(f));
                    g[Row(gr.Pr), gr.Pc] = RGB.Max(g[Row(gr.Pr), gr.Pc], hue.Scale(1 - f));
                }
            }
        }
    }
}
