// Galaga: 24 foes in three rows of eight, a cell apart, swaying side to side; now and then one
// dives at the ship. The ship is driven by input when interactive, otherwise it tracks targets
// and fires on its own.
namespace DeviceBattery;

/// <summary>
/// Foes sit in rows 0 to 2 and the ship sits on row 5. Slot j is drawn at column 2 + 2j plus sway,
/// so slots 0 to 7 cover columns 2 to 16, and a sway of -2 to 2 keeps every slot within columns 0
/// to 18.
/// </summary>
internal sealed class GalagaSim : GridSim
{
    private static readonly RGB[] Foe = { new(0.1,1,0.35), new(1,0.1,0.18), new(0.15,0.45,1) };
    private const int C = 19, R = 6, Cols = 8;
    private readonly bool interactive;
    private readonly bool[,] alive = new bool[3, 8];
    /// <summary>
    /// 2·sin lies in [-2, 2], so after rounding the whole formation shifts by -2 to 2 columns, with
    /// a period of about 7 seconds of sim time.
    /// </summary>
    private int sway => (int)Math.Round(2 * Math.Sin(time * 0.9));
    private int SlotCol(int j) => 2 + j * 2 + sway;
    /// <summary>
    /// The diver keeps the row and slot it left, so that slot is skipped when the formation is
    /// drawn or hit. Its row and column are fractional and are rounded for hit tests and drawing.
    /// </summary>
    private (int, int, double, double)? diver; // row, slot, r, c (float)
    private List<(double r, int c)> shots = new();
    private List<(int r, int c, double age)> booms = new();
    private Queue<(int r, int c)> fires = new();
    /// <summary>
    /// clearLeft counts down the pause after a wave is cleared. cool is the time left before the
    /// next shot may leave.
    /// </summary>
    private double time, cool, clearLeft;
    private int taps, ship = 9, target = 9, dir, newShots;
    private bool holdFire;
    private double held, fireHeld;
    public double LastPress = double.NegativeInfinity;

    public GalagaSim(bool interactive) : base(0.05) => this.interactive = interactive;

    protected override void Reset()
    {
        NewWave(); shots.Clear(); booms.Clear(); fires.Clear();
        taps = newShots = 0; diver = null; time = 0; ship = target = 9;
    }
    private void NewWave()
    {
        for (int r = 0; r < 3; r++) for (int c = 0; c < 8; c++) alive[r, c] = true;
    }
    /// <summary>Player input: taps move the ship, shots queue up to four, a held direction repeats, held fire auto-fires.</summary>
    public void Input(int taps, int dir, int shots, bool holdFire)
    {
        // Taps add up until the next Step applies them all at once.
        this.taps += taps;
        // Changing direction restarts the hold timer, so the repeat delay starts over.
        if (dir != this.dir) held = 0;
        this.dir = dir;
        // Pending shots are capped at four. For example, 3 pending plus 2 new gives 4.
        newShots = Math.Min(newShots + shots, 4);
        if (!holdFire) fireHeld = 0;
        this.holdFire = holdFire;
    }

    private bool Hit(int r, int c)
    {
        // The diver is checked first, at its rounded position, because it can be below the
        // formation rows. Killing it marks its home slot dead.
        if (diver is { } d && (int)Math.Round(d.Item3) == r && (int)Math.Round(d.Item4) == c)
        {
            alive[d.Item1, d.Item2] = false; diver = null;
            booms.Add((r, c, 0)); return true;
        }
        if (r < 0 || r > 2) return false;
        // A slot whose foe is diving is not in the formation, so a shot at its column passes
        // through.
        for (int j = 0; j < Cols; j++) if (alive[r, j] && SlotCol(j) == c && !(diver?.Item1 == r && diver.Value.Item2 == j))
        {
            alive[r, j] = false; booms.Add((r, c, 0)); return true;
        }
        return false;
    }

    protected override void Step()
    {
        time += Dt;
        // age explosions
        for (int i = booms.Count - 1; i >= 0; i--)
        {
            // The tuple is a copy, so it has to be written back into the list.
            var b = booms[i]; b.age += Dt;
            if (b.age > 0.4) booms.RemoveAt(i); else booms[i] = b;
        }
        // During the clear pause nothing else moves. A fresh wave appears once the timer runs out.
        if (clearLeft > 0)
        {
            clearLeft -= Dt;
            if (clearLeft <= 0) NewWave();
            return;
        }
        // shots rise, checking every row they pass for a hit
        for (int i = shots.Count - 1; i >= 0; i--)
        {
            var s = shots[i];
            int from = (int)Math.Floor(s.r);
            s.r -= Dt / 0.05;
            bool hit = false;
            // The shot checks every row from where it started down to where it ends up, so a fast
            // shot cannot skip over a foe. For example, going from 4.5 to 3.5 tests rows 4 and 3.
            // A hit or passing row -1 removes the shot.
            for (int r = from; r >= (int)Math.Floor(s.r) && !hit; r--) hit = Hit(r, s.c);
            if (hit || s.r < -1) shots.RemoveAt(i); else shots[i] = s;
        }
        // the diver drops toward the ship, weaving and drifting after it
        if (diver is { } d)
        {
            // The diver falls one row per 0.22 s, weaves by up to 0.35 columns, and drifts 0.12
            // columns toward the ship each step.
            double r = d.Item3 + Dt / 0.22;
            double c = d.Item4 + Math.Sin(time * 5) * 0.35 + Math.Sign(ship - d.Item4) * 0.12;
            // Past row 6.5 the diver is below the grid. It is dropped without being killed, so its
            // slot shows in the formation again.
            diver = r > 6.5 ? null : (d.Item1, d.Item2, r, Math.Clamp(c, 0, 18));
        }
        else if (Rnd.NextDouble() < Dt / 2.5)
        {
            var alive_ = Enumerable.Range(0, 24).Where(i => alive[i / 8, i % 8]).ToList();
            if (alive_.Count > 0) { int a = alive_[Rnd.Next(alive_.Count)]; diver = (a / 8, a % 8, a / 8, SlotCol(a % 8)); }
        }
        // ship: taps, hold-repeat, hold-fire; or for the default, a slow tracker with its own pace
        if (interactive)
        {
            ship = Math.Clamp(ship + taps, 0, 18); taps = 0;
            if (dir != 0)
            {
                held += Dt;
                // After 0.25 s of holding, the ship moves once each time held crosses a multiple
                // of 0.08. For example, going from 0.31 to 0.33 crosses 0.32.
                if (held > 0.25 && (int)(held / 0.08) != (int)((held - Dt) / 0.08))
                    ship = Math.Clamp(ship + dir, 0, 18);
            }
            if (holdFire) { fireHeld += Dt; if (fireHeld > 0.3) { fireHeld = 0; newShots++; } }
            cool -= Dt;
            // Shots start at row 4.5, just above the ship. Queued shots leave at most one per 0.1
            // s.
            if (newShots > 0 && cool <= 0) { shots.Add((4.5, ship)); newShots--; cool = 0.1; }
        }
        else
        {
            cool -= Dt;
            // The ship retargets when time modulo 0.6 falls within the first step of a period, or
            // when no live slot is in the target column. It prefers a diver that is past row 2.5.
            if (time % 0.6 < Dt || !ColAlive(target))
            {
                var alive_ = Enumerable.Range(0, C).Where(ColAlive).ToList();
                if (diver is { Item3: > 2.5 } dd) target = (int)Math.Round(dd.Item4);
                else if (alive_.Count > 0) target = alive_[Rnd.Next(alive_.Count)];
            }
            // The ship moves one column per 0.1 s and fires only when it is lined up with the
            // target, at most once per 0.35 s.
            if (time % 0.1 < Dt && ship != target) ship += Math.Sign(target - ship);
            if (ship == target && cool <= 0) { shots.Add((4.5, ship)); cool = 0.35; }
        }
        if (Enumerable.Range(0, 24).All(i => !alive[i / 8, i % 8]) && diver == null)
        {
            // Clearing the wave starts a 1.2 s pause and drops any shots still in flight.
            clearLeft = 1.2; shots.Clear();
        }
    }

    private bool ColAlive(int c)
    {
        // The result depends on the current sway, so a column can gain or lose foes as the
        // formation moves.
        for (int r = 0; r < 3; r++) for (int j = 0; j < Cols; j++)
            if (alive[r, j] && SlotCol(j) == c) return true;
        return false;
    }

    protected override void Draw(RGB[,] f)
    {
        if (clearLeft > 0)
        {
            // rainbow band sweeps from the bottom row to the top
            double u = 1 - clearLeft / 1.2;
            for (int r = 0; r < R; r++) for (int c = 0; c < C; c++)
            {
                // (5-r)/5 is 0 on the bottom row and 1 on the top row. The band centre moves from
                // -0.2 to 1.2 as u goes from 0 to 1, and brightness falls linearly to zero at a
                // distance of 0.25.
                double dist = Math.Abs((5 - r) / 5.0 - u * 1.4 + 0.2);
                if (dist < 0.25) f[r, c] = ColorMath.Hsv(ColorMath.FmodP(c / 19.0 + u, 1), 1, 1).Scale(1 - dist / 0.25);
            }
            return;
        }
        // frame flips every 0.3 s. XOR with the slot parity makes alternate slots bright and dim,
        // and they swap on each flip.
        bool frame = (int)(time / 0.3) % 2 == 0;
        for (int r = 0; r < 3; r++) for (int j = 0; j < Cols; j++)
        {
            if (!alive[r, j] || (diver?.Item1 == r && diver.Value.Item2 == j)) continue;
            int c = SlotCol(j);
            if (c >= 0 && c < C) f[r, c] = Foe[r].Scale((frame ^ j % 2 == 0) ? 1.0 : 0.55);
        }
        if (diver is { } d)
        {
            int r = (int)Math.Round(d.Item3), c = (int)Math.Round(d.Item4);
            // Step already clamps the diver's column to 0 to 18, so only the row needs a bounds
            // check.
            if (r >= 0 && r < R) f[r, c] = Foe[d.Item1];
        }
        foreach (var s in shots)
        {
            int r = (int)Math.Floor(s.r);
            if (r >= 0 && r < R) f[r, s.c] = new RGB(1, 0.9, 0.1);
        }
        f[R - 1, ship] = new RGB(1, 1, 1);
        if (ship > 0) f[R - 1, ship - 1] = new RGB(1, 0.1, 0.1).Scale(0.8);
        if (ship < C - 1) f[R - 1, ship + 1] = new RGB(1, 0.1, 0.1).Scale(0.8);
        // explosions: bright centre fading over 0.4s, orange neighbours once it has grown
        foreach (var (r, c, age) in booms)
        {
            double u = 1 - age / 0.4;
            // The centre goes from white toward orange as u falls from 1 to 0, and it is scaled by
            // u. Max keeps whatever is brighter underneath.
            if (r >= 0 && r < R) f[r, c] = RGB.Max(f[r, c], RGB.Lerp(new RGB(1, 0.5, 0), new RGB(1, 1, 1), u).Scale(u));
            foreach (var (dr, dc) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
            {
                int rr = r + dr, cc = c + dc;
                // The four neighbours light up only after 0.08 s, so the explosion seems to grow
                // outward.
                if (rr >= 0 && rr < R && cc >= 0 && cc < C && age > 0.08)
                    f[rr, cc] = RGB.Max(f[rr, cc], new RGB(1, 0.35, 0).Scale(u * 0.8));
            }
        }
    }
}
