/*
 * Ten keyboard-lighting effects built on Fx3's base class. Most of them keep a list of timed
 * events that Press adds (Release for Charge), Update prunes, and Field or Color turns into light
 * at a position and key. Events share the Ev kill mark: Cap marks the oldest live events once a
 * list grows past its limit, KF fades marked events out over KILL seconds, and Reap then removes
 * them, which bounds how much work each event list can cause. Most effects merge overlapping
 * events with the per-channel maximum Mx rather than a sum. All pairs each effect's display name
 * and key with a factory.
 */
using System.Buffers.Text;
using static DeviceBattery.Fx3;

namespace DeviceBattery;
static class Fx4
{
    /// <summary>
    /// Seconds a marked event takes to fade to zero in KF before Reap drops it; Warp also adds it
    /// as the constant floor of its brightness term.
    /// </summary>
    const double KILL = 0.18;

    static RGB C(double r, double g, double b) => new(r, g, b);
    static double Sq(double x) => x * x;
    static double Hyp(double a, double b) => Math.Sqrt(a * a + b * b);
    static double Dist(Key a, Key b) => Hyp(a.U - b.U, a.V - b.V);
    /// <summary>
    /// A per-channel maximum, so several overlapping events never get brighter than the strongest
    /// one at that point.
    /// </summary>
    static RGB Mx(RGB a, RGB b) => new(Math.Max(a.R, b.R), Math.Max(a.G, b.G), Math.Max(a.B, b.B));
    /// <summary>
    /// Walks from the front of the list, where the oldest events sit because every list is appended
    /// to, and stamps kill = t on unmarked events until at most n remain unmarked. Example: 8 live
    /// events with n = 6 marks the first two. Events that are already marked are skipped and keep
    /// fading.
    /// </summary>
    static void Cap<T>(List<T> l, int n, double t) where T : Ev
    {
        int cnt = 0;
        foreach (var e in l) if (e.kill < 0) cnt++;
        for (int i = 0; i < l.Count && cnt > n; i++)
            if (l[i].kill < 0) { l[i].kill = t; cnt--; }
    }
    /// <summary>
    /// Drops only marked events whose mark is at least KILL seconds old; unmarked events (kill =
    /// -1) stay until the effect's own age limit removes them.
    /// </summary>
    static void Reap<T>(List<T> l, double t) where T : Ev => l.RemoveAll(e => e.kill >= 0 && t - e.kill >= KILL);
    /// <summary>
    /// Returns 1 for unmarked events; otherwise falls linearly to 0 over KILL seconds. Example:
    /// 0.09 s after marking gives 1 - 0.09/0.18 = 0.5. Max keeps later values at 0 rather than
    /// negative.
    /// </summary>
    static double KF(Ev e, double t) => e.kill >= 0 ? Math.Max(0, 1 - (t - e.kill) / KILL) : 1;
    /// <summary>
    /// Hue is returned in 0..1, as the 0..6 sector value divided by 6; grays (d at most 1e-9) get
    /// hue 0 and black gets saturation 0. Example: pure blue (0,0,1) takes the last branch, (0-0)/1
    /// + 4 = 4, giving hue 4/6 ≈ 0.667.
    /// </summary>
    static (double h, double s, double v) ToHsv(RGB c)
    {
        double mx = Math.Max(c.R, Math.Max(c.G, c.B)), mn = Math.Min(c.R, Math.Min(c.G, c.B)), d = mx - mn, h = 0;
        if (d > 1e-9)
            h = mx == c.R ? Mod((c.G - c.B) / d, 6) : mx == c.G ? (c.B - c.R) / d + 2 : (c.R - c.G) / d + 4;
        return (h / 6, mx > 0 ? d / mx : 0, mx);
    }

    // 无主题时的第二色
    static readonly RGB WH = new(1, 1, 1);

    /// <summary>
    /// Each call to f builds a fresh instance, so every effect obtained through All has its own
    /// event lists and settings.
    /// </summary>
    public static readonly (string n, string k, Func<Fx> f)[] All = new (string, string, Func<Fx>)[]
    {
        ("冰裂纹", "ice", () => new Ice()), ("声纳", "sonar", () => new Sonar()),
        ("多米诺", "domino", () => new Domino()), ("蓄力爆发", "charge", () => new Charge()),
        ("水花", "splash", () => new Splash()), ("点燃", "ignite", () => new Ignite()),
        ("果冻", "wobble", () => new Wobble()), ("色环", "huering", () => new RingArc()),
        ("爆米花", "popcorn", () => new Popcorn()), ("时空扭曲", "warp", () => new Warp()),
    };

    /// <summary>
    /// kill stays -1 while the event is live; Cap replaces it with the t at which the event was
    /// marked for fading.
    /// </summary>
    public class Ev { public double kill = -1; }
    /// <summary>
    /// Effects from this group report Interactive; Release and WantsRelease do nothing by default
    /// and only Charge overrides them to react to key-up. Ring widths enter the Gaussians squared,
    /// so RingWidth 2 widens each ring's variance four times.
    /// </summary>
    public abstract class Fx : Fx3.Fx
    {
        public override bool Interactive => true;
        public double RingWidth = 1; // 波纹宽度倍数：环形高斯的宽度按它缩放
        public virtual void Release(Key k) { }
        public virtual bool WantsRelease => false;
    }

    //  以按键为圆心辐射的冰裂：两级分叉 + 尾迹
    public sealed class Ice : Fx
    {
        // 基线配色
        static readonly RGB WHITE0 = C(.85, .95, 1), ICE0 = C(.30, .68, 1), DEEP0 = C(.06, .20, .55);

        // 主题配色（null 用上面基线）
        public RGB? Col;
        /// <summary>
        /// All four colours are recomputed from Col on every Update, so changing Col takes effect
        /// on the next Update; HEAD is always WHITE moved 60% toward white.
        /// </summary>
        RGB WHITE = WHITE0, ICE = ICE0, DEEP = DEEP0, HEAD = Mix(WHITE0, WH, .6);

        /// <summary>
        /// One straight crack piece from (ax,ay) to (bx,by); s0 and s1 are the path length along
        /// the crack at its two ends, which drives the progressive reveal in Field.
        /// </summary>
        sealed class Seg { public double ax, ay, bx, by, s0, s1; }
        /// <summary>
        /// One press; maxS is the largest s1 among its segments and bounds both the growth time and
        /// the culling radius.
        /// </summary>
        sealed class E : Ev { public Key k; public double t, maxS; public Seg[] segs; }

        /// <summary>
        /// Len scales crack length at Press time; Melt is the delay before cracks start retracting,
        /// and events live Melt + 2.9 s in total.
        /// </summary>
        public double Len = 1, Melt = 1.5;
        readonly List<E> es = new();

        public override bool IsField => true;
        protected override void Update(double dt)
        {
            if (Col is { } c)
            {
                ICE = c;
                WHITE = Mix(c, WH, .78);
                DEEP = Sc(c, .4);
            }
            else
            {
                ICE = ICE0; WHITE = WHITE0; DEEP = DEEP0;
            }
            HEAD = Mix(WHITE, WH, .6);
            double life = Melt + 2.9;
            // This age limit removes events whether or not they were marked; Reap separately
            // removes capped ones whose fade has finished.
            es.RemoveAll(e => t - e.t >= life);
            Reap(es, t);
        }
        /// <summary>
        /// Builds all segments up front, so Field only replays them against age.
        /// </summary>
        public override void Press(Key k, bool human, double at)
        {
            var segs = new List<Seg>();
            // Steps of 0.4 + Rnd()*0.45 with random heading drift until the length is used up, so
            // the last step can overshoot len. Vertical travel is scaled by 0.8. Forks happen only
            // at depth 0 and 1, on steps where more than 0.6 remains and Rnd() < 0.32; a fork
            // takes 60% of the remaining length and turns by 0.55 + Rnd()*0.6 radians, which
            // limits recursion to depth 2. Forks inherit the current s, so their reveal continues
            // from the fork point.
            void Branch(double x, double y, double ang, double s, double len, int depth)
            {
                double rem = len;
                while (rem > 0)
                {
                    double L = 0.4 + Rnd() * 0.45;
                    ang += (Rnd() - .5) * 0.95;
                    double nx = x + Math.Cos(ang) * L, ny = y + Math.Sin(ang) * L * .8;
                    segs.Add(new Seg { ax = x, ay = y, bx = nx, by = ny, s0 = s, s1 = s + L });
                    x = nx; y = ny; s += L; rem -= L;
                    if (depth < 2 && rem > .6 && Rnd() < .32)
                        Branch(x, y, ang + (Rnd() < .5 ? -1 : 1) * (0.55 + Rnd() * 0.6), s, rem * .6, depth + 1);
                }
            }
            // Main branch count is 4 plus floor(Rnd()*3).
            int n = 4 + (int)Math.Floor(Rnd() * 3);
            double a0 = Rnd() * Math.PI * 2;
            // Branches are spread evenly around a random start angle with up to ±0.35 rad jitter.
            // Each starts at s = 0.25, so the first segment appears after 0.25/9 ≈ 0.028 s.
            for (int b = 0; b < n; b++)
                Branch(k.U, k.V, a0 + (double)b / n * Math.PI * 2 + (Rnd() - .5) * .7, .25, (2 + Rnd() * 2.2) * Len, 0);
            double mx = 0;
            foreach (var s in segs) mx = Math.Max(mx, s.s1);
            es.Add(new E { k = k, t = t, segs = segs.ToArray(), maxS = mx });
            Cap(es, 6, t);
        }

        /// <summary>
        /// The crack front frz advances 9 units per second. Once melting begins it is capped at
        /// maxS*(1-fr), so the cracks then retract from the tips back to the key. The value 9
        /// serves as "nothing found" for both best and bestTip.
        /// </summary>
        public override RGB Field(double u, double v, Key k)
        {
            RGB o = new();
            double life = Melt;
            foreach (var e in es)
            {
                double age = t - e.t;
                // Every step moves no farther in a straight line than its length L, so no segment
                // reaches beyond maxS from the key; the extra 0.6 leaves room for the glow.
                if (Hyp(u - e.k.U, v - e.k.V) > e.maxS + .6) continue;
                double fr = Sm(life, life + 2.7, age);
                // Example: at age 0.2, fwd = 1.8, and only segments with s0 below 1.8 are drawn,
                // each clipped at fraction fs.
                double fwd = age * 9, frz = Math.Min(fwd, e.maxS * (1 - fr));
                double inten = 1 - Sm(life + 1.7, life + 2.9, age);
                // Tips shine at full strength while the front is still moving outward and at 0.45
                // once melting holds it back.
                bool growing = fwd < e.maxS * (1 - fr);
                double best = 9, bestS = 0, bestTip = 9;
                foreach (var s in e.segs)
                {
                    if (s.s0 >= frz) continue;
                    double fs = Clamp((frz - s.s0) / (s.s1 - s.s0), 0, 1);
                    double htx = s.ax + (s.bx - s.ax) * fs, hty = s.ay + (s.by - s.ay) * fs;
                    double d = SegD(u, v, s.ax, s.ay, htx, hty);
                    if (d < best) { best = d; bestS = s.s0; }
                    if (fs < 1) bestTip = Math.Min(bestTip, Hyp(u - htx, v - hty));
                }
                RGB c = new();
                if (best < 9)
                {
                    // The crack colour shifts from WHITE near the key to ICE at path length 2.6
                    // and beyond.
                    RGB col = Mix(WHITE, ICE, Clamp(bestS / 2.6, 0, 1));
                    // A narrow bright core, plus a much wider and fainter DEEP halo from the next
                    // line.
                    c = Add(c, col, Math.Exp(-best * best / 0.030) * 0.95 * inten);
                    c = Add(c, DEEP, Math.Exp(-best * best / 0.4) * 0.16 * inten);
                }
                if (bestTip < 9) c = Add(c, HEAD, Math.Exp(-bestTip * bestTip / 0.05) * 0.85 * (growing ? 1 : 0.45) * inten);
                // The pressed key itself flashes on within 0.08 s and fades out through the melt.
                if (k == e.k)
                    c = Add(c, Mix(ICE, WHITE, .55), 0.9 * Sm(0, .08, age) * (1 - Sm(life - .2, life + 2.1, age)));
                // The event is scaled by its kill fade before being merged with the other events
                // by maximum.
                o = Mx(o, Sc(c, KF(e, t)));
            }
            return o;
        }
    }

    // 声纳/回响
    public sealed class Sonar : Fx
    {
        static readonly RGB CY0 = C(.2, .95, .82), BL0 = C(.14, .42, 1);
        public RGB? Col;
        RGB CY = CY0, BL = BL0;
        /// <summary>
        /// Number of wall reflections that are drawn; each bounce above 3 also lengthens Life by
        /// 0.8 s.
        /// </summary>
        public int Bounce = 3;
        sealed class E : Ev { public Key k; public double t; }
        readonly List<E> es = new();
        double Life => 3.4 + Math.Max(0, Bounce - 3) * .8;

        public override bool IsField => true;
        protected override void Update(double dt)
        {
            if (Col is { } c)
            {
                CY = c;
                BL = Sc(c, .55);
            }
            else
            {
                CY = CY0; BL = BL0;
            }
            double life = Life;
            es.RemoveAll(e => t - e.t >= life);
            Reap(es, t);
        }
        public override void Press(Key k, bool human, double at)
        {
            es.Add(new E { k = k, t = t });
            Cap(es, 6, t);
        }
        /// <summary>
        /// Mirror image n of coordinate p in [lo, hi] with period L. Even n shifts by n*L; odd n
        /// reflects about hi (positive) or lo (negative) and then shifts. Example: p=2, lo=0,
        /// hi=10, L=10 gives 18 for n=1, -2 for n=-1 and 22 for n=2.
        /// </summary>
        static double Img(double p, int n, double lo, double hi, double L)
            => n % 2 == 0 ? p + n * L : (n > 0 ? 2 * hi - p + (n - 1) * L : 2 * lo - p + (n + 1) * L);

        public override RGB Field(double u, double v, Key k)
        {
            // The reflecting box is the padded range X0..X1 by Y0..Y1, widened by 0.1 on each
            // side.
            double x0 = g.X0 - .1, x1 = g.X1 + .1, y0 = g.Y0 - .1, y1 = g.Y1 + .1, W = x1 - x0, H = y1 - y0;
            double life = Life;
            int NB = Math.Max(0, Bounce);
            RGB o = new();
            foreach (var e in es)
            {
                // The ring radius grows at 7.5 units per second from the key.
                double age = t - e.t, R0 = age * 7.5;
                double fade = 1 - Sm(life - .9, life, age);
                RGB best = new();
                // Each (i,j) pair is one image of the key. bnc = |i|+|j| counts its reflections,
                // and images with more than NB reflections are skipped. Every reflection dims the
                // ring by a factor of 0.56 and pushes its colour toward BL, fully at 3
                // reflections.
                for (int i = -NB; i <= NB; i++)
                {
                    double dxp = Img(e.k.U, i, x0, x1, W);
                    double dx = u - dxp;
                    // Together the two tests skip an image column only when |dx| > R0 + 1.2, since
                    // the ring is then more than 1.2 away at every y.
                    if (Math.Abs(Math.Abs(dx) - R0) > 1.2 && Math.Abs(dx) > R0) continue;
                    for (int j = -NB; j <= NB; j++)
                    {
                        int bnc = Math.Abs(i) + Math.Abs(j);
                        if (bnc > NB) continue;
                        double dyp = Img(e.k.V, j, y0, y1, H);
                        double d = Math.Abs(Hyp(dx, v - dyp) - R0);
                        // g0 falls below the 0.01 cutoff once d exceeds about 0.64*RingWidth.
                        double g0 = Math.Exp(-Sq(d) / (0.09 * RingWidth * RingWidth));
                        if (g0 < .01) continue;
                        // Larger rings are also divided by 1 + R0*0.05, so echoes grow dimmer as
                        // they spread.
                        RGB col = Sc(Mix(CY, BL, Clamp(bnc / 3.0, 0, 1)), g0 * .95 * Math.Pow(.56, bnc) * fade / (1 + R0 * .05));
                        best = Mx(best, col);
                    }
                }
                // The pressed key gets a flash that decays with a 0.22 s time constant.
                if (k == e.k) best = Mx(best, Sc(CY, .7 * Math.Exp(-age / .22)));
                o = Mx(o, Sc(best, KF(e, t)));
            }
            return o;
        }
    }

    // 4.5 多米诺/接龙
    public sealed class Domino : Fx
    {
        public RGB? Col;
        /// <summary>
        /// When set to 1, Press also topples the rows directly above and below.
        /// </summary>
        public int Rows = 0;
        static readonly RGB IVORY0 = C(1, .97, .86), MINT0 = C(.30, 1, .66), JADE0 = C(.02, .3, .20);
        RGB IVORY = IVORY0, MINT = MINT0, JADE = JADE0;
        readonly List<E> es = new();
        /// <summary>
        /// Keys grouped by Row and sorted left to right by U; Press relies on Setup having filled
        /// it.
        /// </summary>
        Key[][] rowAll = null!;
        readonly struct Fall
        {
            public readonly double tf;     // 这枚砖块倒下的时刻
            public readonly int dir;       // 倒向（出界方向）
            public readonly int j;         // 距起点的块数
            public Fall(double tf, int dir, int j) { this.tf = tf; this.dir = dir; this.j = j; }
        }
        sealed class E : Ev { public Key k; public double t; public Dictionary<int, Fall> fall = null!; }

        public override bool IsField => true;
        protected override void Setup()
        {
            rowAll = new Key[g.NR][];
            for (int r = 0; r < g.NR; r++)
            {
                int rr = r;
                rowAll[r] = g.Keys.Where(k => k.Row == rr).OrderBy(k => k.U).ToArray();
            }
        }
        protected override void Update(double dt)
        {
            if (Col is { } c)
            {
                MINT = c;
                IVORY = Mix(c, WH, .75);
                JADE = Sc(c, .3);
            }
            else
            {
                IVORY = IVORY0; MINT = MINT0; JADE = JADE0;
            }
            es.RemoveAll(e => t - e.t >= 4.0);
            Reap(es, t);
        }
        /// <summary>
        /// Schedules falls outward from row[i0] in both directions. The gap starts at gap0 and
        /// shrinks by a factor of 0.84 per key down to 0.04, so the chain speeds up. Example with
        /// gap0 0.17 and delay 0: neighbours fall at 0.17, 0.3128, 0.4328. dep counts keys from the
        /// start, offset by j0.
        /// </summary>
        static void AddRow(Dictionary<int, Fall> fall, Key[] row, int i0, double delay, int j0, double gap0 = .17)
        {
            void Put(Key k, Fall j)
            {
                // When two directions or rows reach the same key, the earliest fall time wins.
                if (!fall.TryGetValue(k.I, out var prev) || prev.tf > j.tf) fall[k.I] = j;
            }
            // The starting key has dir 0, so it lights without a sweep.
            Put(row[i0], new Fall(delay, 0, j0));
            foreach (int s in new[] { -1, 1 })
            {
                double cur = delay, gap = gap0;
                int dep = 1;
                for (int i = i0 + s; i >= 0 && i < row.Length; i += s)
                {
                    cur += gap; gap = Math.Max(.04, gap * .84);
                    Put(row[i], new Fall(cur, s, dep + j0));
                    dep++;
                }
            }
        }
        public override void Press(Key k, bool human, double at)
        {
            // Keys whose row has no entry in rowAll, or that are missing from their row, are
            // ignored.
            if (k.Row < 0 || k.Row >= rowAll.Length) return;
            var fall = new Dictionary<int, Fall>();
            var row = rowAll[k.Row];
            int i0 = Array.IndexOf(row, k);
            if (i0 < 0) return;
            AddRow(fall, row, i0, 0, 0);
            if (Rows == 1) foreach (int r2 in new[] { k.Row - 1, k.Row + 1 })
            {
                if (r2 < 0 || r2 >= rowAll.Length || rowAll[r2].Length == 0) continue;
                var r = rowAll[r2];
                int j0 = 0;
                // A neighbouring row starts at its key closest in U; on a tie the leftmost key
                // wins.
                for (int i = 1; i < r.Length; i++) if (Math.Abs(r[i].U - k.U) < Math.Abs(r[j0].U - k.U)) j0 = i;
                // Neighbouring rows start 0.17 s later, with j offset by 1 and a tighter starting
                // gap.
                AddRow(fall, r, j0, 0.17, 1, 0.1428);
            }
            es.Add(new E { k = k, t = t, fall = fall });
            Cap(es, 6, t);
        }
        public override RGB Field(double u, double v, Key k)
        {
            RGB o = new();
            foreach (var e in es)
            {
                if (!e.fall.TryGetValue(k.I, out var F)) continue;
                // Subtracting the horizontal offset times dir*0.12 makes the light sweep across a
                // key in its fall direction; points farther along light later.
                double ph = t - e.t - F.tf - (u - k.U) * F.dir * .12;
                if (ph < 0) continue;
                // Brightness ramps linearly over 0.05 s, then decays with a 0.2 s time constant.
                double fl = ph < .05 ? ph / .05 : Math.Exp(-(ph - .05) / .2);
                // The colour moves from IVORY to MINT over 0.25 s; each block further down the
                // chain starts 0.03 further toward MINT.
                RGB c = Sc(Mix(IVORY, MINT, Clamp(ph / .25 + F.j * .03, 0, 1)), fl);
                c = Add(c, JADE, .55 * Sm(0, .1, ph) * (1 - Sm(.8, 2.0, ph)));
                o = Mx(o, Sc(c, KF(e, t)));
            }
            return o;
        }
    }

    // 4.6 蓄力爆发：按住积能 + 蜷曲能量核，松手朝四方冲击波
    public sealed class Charge : Fx
    {
        static readonly RGB BLUE0 = C(.12, .34, 1), WHITE = C(.92, .96, 1), VIO0 = C(.52, .36, 1);
        public System.Nullable<RGB> Col;
        public RGB[]? Pal; // 色组：两色以上时主色取第一色、伴色取第二色
        RGB BLUE = BLUE0, VIO = VIO0;
        public double MaxHold = 2.2, Size = 1;
        /// <summary>
        /// Key to the t when it was pressed; an entry exists only between Press and Release, and
        /// Field draws an energy core for each entry.
        /// </summary>
        public readonly Dictionary<Key, double> H = new();
        readonly List<B> bs = new();
        /// <summary>
        /// One released shockwave; E is its energy in the range 0.1 to 1.
        /// </summary>
        sealed class B : Ev { public Key k; public double t, E; }

        public override bool IsField => true;
        public override bool WantsRelease => true;
        protected override void Update(double dt)
        {
            // Pal takes precedence over Col; a Pal with fewer than two colours falls through to
            // Col.
            if (Pal is { Length: >= 2 } p)
            {
                BLUE = p[0]; VIO = p[1];
            }
            else if (Col is { } c)
            {
                BLUE = c;
                var (h, s, v) = ToHsv(c);
                // The companion colour is Col shifted by 0.09 in hue and reduced in saturation to
                // 73%.
                VIO = Hsv(h + .09, s * .73, v);
            }
            else
            {
                BLUE = BLUE0; VIO = VIO0;
            }
            // The 2.2 s limit exceeds the longest burst life of 0.45 + 1.2 = 1.65 s, so bursts
            // have faded by then.
            bs.RemoveAll(b => t - b.t >= 2.2);
            Reap(bs, t);
        }
        /// <summary>
        /// A repeated Press while the key is already held keeps the original start time.
        /// </summary>
        public override void Press(Key k, bool human, double at) { if (!H.ContainsKey(k)) H[k] = t; }
        public override void Release(Key k)
        {
            // A Release without a matching Press is ignored.
            if (!H.Remove(k, out double t0)) return;
            // E = 0.1 plus the held fraction of MaxHold, clamped to 0.1..1; the floor of 0.05
            // prevents division by zero. Example: MaxHold 2.2 held for 1.1 s gives 0.1 + 0.5 =
            // 0.6, and holding for 1.98 s or longer saturates at 1.
            double E = Clamp(.1 + (t - t0) / Math.Max(.05, MaxHold), .1, 1);
            bs.Add(new B { k = k, t = t, E = E });
            Cap(bs, 6, t);
        }
        public override RGB Field(double u, double v, Key k)
        {
            RGB o = new();
            double HOLD = Math.Max(.05, MaxHold), S = Math.Max(.1, Size);
            foreach (var (key, t0) in H)
            {
                double age = t - t0, h = Clamp(age / HOLD, 0, 1);
                double d = Hyp(u - key.U, v - key.V);
                RGB cc = new();
                // The held key's body brightens from 0.3 to 1 as charge builds, with a flicker of
                // up to 12% at sin(38t).
                if (key == k)
                    cc = Add(cc, LabLerp(BLUE, WHITE, h), (.3 + .7 * h) * (1 - .12 * h * (.5 + .5 * Math.Sin(t * 38))));
                cc = Add(cc, BLUE, .45 * h * Math.Exp(-d * d / (.6 + h)));
                double rr = 1.3 + 2.0 * h;
                for (int j = 0; j < 2; j++)
                {
                    // Two rings half a cycle apart collapse inward: sp runs from 0 to 1, the
                    // radius shrinks from rr to 0, and brightness grows with sp; charge speeds up
                    // the cycle.
                    double sp = Fract(age * (.9 + h * 1.3) + j * .5), r = rr * (1 - sp);
                    cc = Add(cc, VIO, Math.Exp(-Sq(d - r) / (.05 * RingWidth * RingWidth)) * sp * (.25 + .6 * h) * Sm(0, .2, age));
                }
                o = Mx(o, cc);
            }
            foreach (var b in bs)
            {
                double age = t - b.t, E = b.E;
                // Vertical distance is weighted by 1.1, so the shockwave is slightly squashed
                // vertically.
                double d = Hyp(u - b.k.U, (v - b.k.V) * 1.1);
                // The radius eases toward (1.2 + 12E)*Size at rate 3.4, so stronger bursts travel
                // farther.
                double r = (1.2 + 12 * E) * S * (1 - Math.Exp(-age * 3.4));
                double eps = (.08 + .45 * E) * RingWidth * RingWidth;
                double life = .45 + 1.2 * E;
                // The fade begins at 40% of the burst's life.
                double fade = 1 - Sm(life * .4, life, age);
                double f = Math.Exp(-Sq(d - r) / eps) * fade * (.45 + .55 * E);
                RGB c = Sc(Mix(Mix(WHITE, BLUE, Clamp(age * 2.5, 0, 1)), VIO, Clamp(d / (12 * S), 0, 1)), f);
                c = Add(c, WHITE, Math.Exp(-d * d / ((.5 + 2.5 * E) * S)) * Math.Exp(-age / (.12 + .12 * E)));
                c = Add(c, BLUE, .12 * E * Sm(r + .5, r - 1, d) * (1 - Sm(0, life, age)));
                o = Mx(o, Sc(c, KF(b, t)));
            }
            return o;
        }
    }

    // 4.8 水花： 从点击点扬出几枚水滴，在空中画抛物线最后落地成一圈水纹
    public sealed class Splash : Fx
    {
        static readonly RGB CY0 = C(.14, .78, 1), DEEP0 = C(.04, .30, .85), FOAM0 = C(.78, .96, 1);
        public System.Nullable<RGB> Col;
        RGB CY = CY0, DEEP = DEEP0, FOAM = FOAM0;
        /// <summary>
        /// A press throws max(1, Drops - 1 + floor(Rnd()*3)) drops.
        /// </summary>
        public int Drops = 4;
        /// <summary>
        /// A drop flies from (x0,y0) to (x1,y1) starting at t0, takes T seconds and arcs with
        /// height H; done is set on landing.
        /// </summary>
        sealed class Drop : Ev { public double x0, y0, x1, y1, t0, T, H; public bool done; }
        /// <summary>
        /// big marks the press splash; small ripples mark drop landings.
        /// </summary>
        sealed class Rp : Ev { public double x, y, t; public bool big; }
        readonly List<Drop> ds = new();
        readonly List<Rp> rs = new();

        public override bool IsField => true;
        protected override void Update(double dt)
        {
            if (Col is { } c)
            {
                CY = c;
                DEEP = Sc(c, .6);
                FOAM = Mix(c, WH, .75);
            }
            else
            {
                CY = CY0; DEEP = DEEP0; FOAM = FOAM0;
            }
            // A landing ripple is stamped with the landing time rather than the current t, so its
            // age stays consistent if Update runs late. Drops that were capped land without a
            // ripple.
            foreach (var d in ds)
                if (!d.done && t >= d.t0 + d.T)
                {
                    d.done = true;
                    if (d.kill < 0) rs.Add(new Rp { x = d.x1, y = d.y1, t = d.t0 + d.T, big = false });
                }
            ds.RemoveAll(d => d.done);
            rs.RemoveAll(r => t - r.t >= 1.0);
            // Landing ripples added here can push the list past 40, so Cap runs in Update as well
            // as in Press.
            Cap(rs, 40, t);
            Reap(ds, t);
            Reap(rs, t);
        }
        public override void Press(Key k, bool human, double at)
        {
            rs.Add(new Rp { x = k.U, y = k.V, t = t, big = true });
            int n = Math.Max(1, Drops - 1 + (int)Math.Floor(Rnd() * 3));
            double a0 = Rnd() * Math.PI * 2;
            for (int i = 0; i < n; i++)
            {
                double a = a0 + (double)i / n * Math.PI * 2 + (Rnd() - .5) * .8;
                double rd = 1.6 + Rnd() * 2.0;
                // Landing points are kept 0.4 inside the X0..X1 and Y0..Y1 range.
                double x1 = Clamp(k.U + Math.Cos(a) * rd, g.X0 + .4, g.X1 - .4);
                double y1 = Clamp(k.V + Math.Sin(a) * rd * .7, g.Y0 + .4, g.Y1 - .4);
                // Longer throws fly longer and higher: rd 2 gives T = 0.56 and H = 0.9.
                ds.Add(new Drop { x0 = k.U, y0 = k.V, x1 = x1, y1 = y1, t0 = t, T = .42 + rd * .07, H = .5 + rd * .2 });
            }
            Cap(ds, 24, t);
            Cap(rs, 40, t);
        }

        public override RGB Field(double u, double v, Key k)
        {
            RGB o = new();
            foreach (var d in ds)
            {
                double ph = Clamp((t - d.t0) / d.T, 0, 1);
                // Position moves linearly while 4H·ph·(1-ph) is subtracted from y, a parabola
                // whose offset peaks at H when ph = 0.5.
                double x = d.x0 + (d.x1 - d.x0) * ph, y = d.y0 + (d.y1 - d.y0) * ph - 4 * d.H * ph * (1 - ph);
                double dd = Sq(u - x) + Sq(v - y);
                // At dd = 2 the glow factor exp(-dd/0.07) is about e^-28, so farther points are
                // skipped.
                if (dd >= 2.0) continue;
                o = Mx(o, Sc(Mix(FOAM, CY, ph), Math.Exp(-dd / .07) * 1.1 * KF(d, t)));
            }
            foreach (var r in rs)
            {
                double age = t - r.t, dd = Hyp(u - r.x, v - r.y);
                RGB c = new();
                if (r.big)
                {
                    // The big ring starts at radius 0.35, expands 3 units per second and fades out
                    // over 0.75 s.
                    c = Add(c, Mix(CY, DEEP, Clamp(age * 2, 0, 1)), Math.Exp(-Sq(dd - .35 - age * 3) / (.09 * RingWidth * RingWidth)) * (1 - Sm(0, .75, age)) * .9);
                    c = Add(c, FOAM, Math.Exp(-dd * dd / .3) * Math.Exp(-age / .13));
                }
                else
                {
                    c = Add(c, CY, Math.Exp(-Sq(dd - age * 2.2) / (.06 * RingWidth * RingWidth)) * (1 - Sm(0, .55, age)) * .6);
                    c = Add(c, FOAM, .75 * Math.Exp(-dd * dd / .2) * Math.Exp(-age / .1));
                }
                o = Mx(o, Sc(c, KF(r, t)));
            }
            return o;
        }
    }

    // 4.9 点燃：按下后火焰随机蔓延到相邻键（仅按键）
    public sealed class Ignite : Fx
    {
        static readonly RGB YEL0 = C(1, .84, .38), ORA0 = C(1, .38, .04), EMB0 = C(.5, .05, 0);
        /// <summary>
        /// When it has at least three entries, they are used as yellow, orange and ember in that
        /// order.
        /// </summary>
        public RGB[] Cols = null!;
        /// <summary>
        /// Maximum number of keys that may burn at once; spreading stops at this count.
        /// </summary>
        const int CAP = 40;
        /// <summary>
        /// t can lie in the future for delayed ignitions; delay is the wait before spreading and
        /// burn is how long the flame lasts.
        /// </summary>
        sealed class F { public Key k; public double t, delay, burn; public int gen; public bool spread; }
        /// <summary>
        /// Keyed by key index I, so a key holds at most one flame.
        /// </summary>
        readonly Dictionary<int, F> fs = new();
        /// <summary>
        /// Update iterates over this snapshot because Light and Remove change fs during the loop.
        /// </summary>
        readonly List<F> tmp = new();
        public int Gen = 3;
        Key[][] adj = null!;

        protected override void Setup()
        {
            // Indexed by position in g.Keys, while Update looks it up by Key.I, so the two must
            // agree. Neighbours lie within 1.3 vertically and have horizontal centres within half
            // their combined widths plus 0.25.
            adj = g.Keys.Select(a => g.Keys.Where(b => b != a
                && Math.Abs(a.V - b.V) < 1.3 && Math.Abs(a.U - b.U) < (a.W + b.W) / 2 + .25).ToArray()).ToArray();
        }
        void Light(Key k, double at, int gen)
        {
            fs[k.I] = new F { k = k, t = at, gen = gen, delay = .22 + Rnd() * .25, burn = .75 + Rnd() * .5 };
        }
        protected override void Update(double dt)
        {
            tmp.Clear();
            tmp.AddRange(fs.Values);
            foreach (var f in tmp)
            {
                double a = t - f.t;
                // Each flame tries to spread exactly once, after its delay.
                if (!f.spread && a > f.delay)
                {
                    f.spread = true;
                    // Each neighbour ignites with probability 0.5·0.66^gen (0.5, then 0.33, then
                    // about 0.22), and its ignition is pushed up to 0.15 s into the future.
                    if (f.gen < Gen)
                        foreach (var k in adj[f.k.I])
                            if (fs.Count < CAP && !fs.ContainsKey(k.I) && Rnd() < .5 * Math.Pow(.66, f.gen))
                                Light(k, t + Rnd() * .15, f.gen + 1);
                }
                // A flame entry is removed 2 s after its burn time has passed.
                if (a > f.burn + 2) fs.Remove(f.k.I);
            }
        }
        public override void Press(Key k, bool human, double at)
        {
            // A press re-lights a key only if the key is unlit or its burn time has passed.
            if (!fs.TryGetValue(k.I, out var f) || t - f.t > f.burn) Light(k, t, 0);
        }
        public override RGB Color(Key k)
        {
            if (!fs.TryGetValue(k.I, out var f)) return new RGB();
            double a = t - f.t;
            // Returns black while a delayed ignition is still pending.
            if (a < 0) return new RGB();
            var (YEL, ORA, EMB) = Cols is { Length: >= 3 } cc ? (cc[0], cc[1], cc[2]) : (YEL0, ORA0, EMB0);
            double nz = Vn(t * 9, k.I * 1.7);
            // The fire colour flickers with per-key noise and starts with a yellow flash that
            // decays over 0.08 s.
            RGB fire = Sc(Mix(ORA, YEL, nz * .6 + Math.Exp(-a / .08) * .4), .72 + .28 * nz);
            RGB em = Sc(EMB, (.75 + .25 * Vn(t * 2, k.I)) * (1 - Sm(.15, 1.9, a - f.burn)));
            // The flame crosses over to ember across the last 40% of its burn time.
            return Mix(fire, em, Sm(f.burn * .6, f.burn, a));
        }
    }

    // 4.12 果冻/弹簧：被按中的键上下往复弹跳，波纹从中心往外晃
    public sealed class Wobble : Fx
    {
        static readonly RGB PINK0 = C(1, .28, .52), GRAPE0 = C(.5, .24, 1), HI0 = C(1, .86, .94);
        public System.Nullable<RGB> Col;
        RGB PINK = PINK0, GRAPE = GRAPE0, HI = HI0;
        /// <summary>
        /// Radius scales the blob's size and Bounces stretches its duration.
        /// </summary>
        public double Radius = 1, Bounces = 4;
        readonly List<E> es = new();
        sealed class E : Ev { public Key k; public double t; }
        // 实际持续 ∝ Bounces ：4 次=设计基准
        double Kb => Math.Max(.25, Bounces) / 4;

        public override bool IsField => true;
        protected override void Update(double dt)
        {
            if (Col is { } c)
            {
                PINK = c;
                GRAPE = Sc(c, .5);
                HI = Mix(c, WH, .75);
            }
            else
            {
                PINK = PINK0; GRAPE = GRAPE0; HI = HI0;
            }
            // Example: 4 Bounces gives a life of 3.2 s and 2 Bounces gives 1.6 s.
            double life = 3.2 * Kb;
            es.RemoveAll(e => t - e.t >= life);
            Reap(es, t);
        }
        public override void Press(Key k, bool human, double at)
        {
            es.Add(new E { k = k, t = t });
            Cap(es, 4, t);
        }
        public override RGB Field(double u, double v, Key k)
        {
            RGB o = new();
            double Kb = this.Kb, R = Math.Max(.1, Radius), W = 13.194689145077131;
            foreach (var e in es)
            {
                double age = t - e.t;
                // Vertical distance is weighted by 1.15, so the blob is slightly flattened.
                double d = Hyp(u - e.k.U, (v - e.k.V) * 1.15);
                if (d > 5 * R) continue;
                double decay = Math.Exp(-age * 1.3 / Kb);
                // The phase lags by distance, so the colour wave travels outward from the key.
                double wv = Math.Cos(W * age - d * .6 / (R * RingWidth));
                // The blob's edge radius oscillates around 2.7·R, with an amplitude that decays
                // with age.
                double hd = (2.7 + .9 * decay * Math.Cos(W * age)) * R;
                // The mask fades in over 0.05 s and fades out between 1.9·Kb and 3.2·Kb.
                double mask = Sm(hd, hd * .3, d) * Sm(0, .05, age) * (1 - Sm(1.9 * Kb, 3.2 * Kb, age));
                RGB cc = Sc(Mix(GRAPE, PINK, .5 + .5 * wv), mask * (.12 + .85 * decay * (.5 + .5 * wv)));
                cc = Add(cc, HI, Math.Exp(-d * d / .35) * Math.Exp(-age / .14) * .8);
                o = Mx(o, Sc(cc, KF(e, t)));
            }
            return o;
        }
    }


    //色环
    public sealed class RingArc : Fx
    {
        static readonly RGB CY = C(.1, .85, 1), VI0 = C(.55, .32, 1), MG = C(1, .26, .72);
        static readonly RGB[] ST0 = { CY, VI0, MG, CY };
        public RGB[] Cols = null!;
        public double Turns = 1.5;
        readonly List<E> es = new();
        /// <summary>
        /// Gradient stops for the arc colour; the last stop repeats the first, so the colour wraps
        /// seamlessly around the ring.
        /// </summary>
        RGB[] st = ST0;
        /// <summary>
        /// Compared by reference, so the stops are rebuilt only when a different array is assigned
        /// to Cols.
        /// </summary>
        RGB[]? lastCols;
        RGB VI = VI0;
        sealed class E : Ev { public Key k; public double t, h0; }

        public override bool IsField => true;
        protected override void Update(double dt)
        {
            if (Cols != lastCols)
            {
                lastCols = Cols;
                // VI is the middle entry; with 4 colours that is a[2].
                if (Cols is { Length: >= 2 } a) { st = a.Append(a[0]).ToArray(); VI = a[a.Length / 2]; }
                else { st = ST0; VI = VI0; }
            }
            es.RemoveAll(e => t - e.t >= 1.85);
            Reap(es, t);
        }
        public override void Press(Key k, bool human, double at)
        {
            es.Add(new E { k = k, t = t, h0 = Rnd() * Math.PI * 2 });
            Cap(es, 5, t);
        }
        public override RGB Field(double u, double v, Key k)
        {
            RGB o = new();
            // With the default Turns 1.5 the head sweeps 2.1π radians per second.
            double spd = Math.PI * 2.1 * Turns / 1.5;
            foreach (var e in es)
            {
                double age = t - e.t;
                double dx = u - e.k.U, dy = (v - e.k.V) * 1.15;
                double d = Hyp(dx, dy);
                // Points farther than 2.6 lie beyond the largest radius of 1.65 plus its glow.
                if (d > 2.6) continue;
                double th = Math.Atan2(dy, dx);
                // The radius grows from 0.9 to 1.65 over the first 0.25 s and collapses between
                // 1.05 and 1.5 s.
                double radius = (0.9 + 0.75 * Sm(0, .25, age)) * (1 - Sm(1.05, 1.50, age));
                // Fraction of a turn by which this point trails the moving head, in the range
                // 0..1.
                double rel = Mod(e.h0 + spd * age - th, Math.PI * 2) / (Math.PI * 2);
                // The drawn arc grows from a quarter of the circle to the full circle by about
                // 0.68 s.
                double gap = Clamp(0.25 + age * 1.1, 0, 1);
                // Brightness tapers from 1 at the head to 0.2 at the arc's tail and is zero
                // outside the arc.
                double hue = rel < gap ? (1 - 0.8 * rel / gap) * Sm(0, .05, rel + .05) : 0;
                RGB cc = new();
                if (hue > 0) cc = Add(cc, Ramp(st, Fract((th - e.h0) / (Math.PI * 2) + age * .25)),
                                    Math.Exp(-Sq(d - radius) / (.08 * RingWidth * RingWidth)) * hue * 1.15);
                // A closing flash at the centre peaks around 1.45 s, just as the ring collapses.
                double fl = Sm(1.3, 1.45, age) * (1 - Sm(1.45, 1.85, age));
                cc = Add(cc, Mix(VI, WH, .5), fl * Math.Exp(-d * d / .35));
                if (k == e.k) cc = Add(cc, VI, 0.18 * (1 - Sm(1, 1.4, age)));
                o = Mx(o, Sc(cc, KF(e, t)));
            }
            return o;
        }
    }

    //爆米花
    public sealed class Popcorn : Fx
    {
        // 几个颜色，然后要和主题色做混合
        static readonly RGB[] GEN0 = { C(1, .96, .8), C(1, .8, .34), C(1, .58, .18), C(.95, .40, .26) };
        /// <summary>
        /// Children per pop by generation (3, then 2, then 2 for later generations); a 30% chance
        /// removes one.
        /// </summary>
        static readonly int[] NC = { 3, 2, 2 };
        public int Gen = 3;
        readonly List<P> ps = new();
        readonly List<P> tmp = new();
        /// <summary>
        /// busy and cand are scratch collections reused for every pop.
        /// </summary>
        readonly HashSet<Key> busy = new();
        readonly List<Key> cand = new();
        readonly RGB[] gen = (RGB[])GEN0.Clone();
        public System.Nullable<RGB> Col;
        RGB? lastCol;
        bool init;
        /// <summary>
        /// ts is when the kernel was scheduled, tp when it pops, and (ox,oy) the key where its
        /// chain started; spawned ensures a kernel seeds children only once.
        /// </summary>
        sealed class P : Ev { public Key k; public double ts, tp, ox, oy; public int gen; public bool spawned; }

        protected override void Update(double dt)
        {
            //颜色混合部分
            if (!init || !Nullable.Equals(Col, lastCol))
            {
                // init forces the first rebuild; after that the palette changes only when Col
                // changes value.
                init = true; lastCol = Col;
                // With a theme colour, the four generations step from a pale tint toward a
                // slightly darker shade.
                for (int i = 0; i < 4; i++)
                    gen[i] = Col is { } c ? Mix(Mix(c, WH, .65), Sc(c, .85), i / 3.0) : GEN0[i];
            }
            tmp.Clear(); tmp.AddRange(ps);
            foreach (var p in tmp)
            {
                if (p.spawned || t < p.tp) continue;
                p.spawned = true;
                // Kernels at the maximum generation, and kernels that were capped, pop without
                // spawning.
                if (p.gen >= Gen || p.kill >= 0) continue;
                busy.Clear();
                // Pending kernels also count as busy, because t - tp is negative for them, so two
                // kernels never aim at one key.
                foreach (var q in ps) if (t - q.tp < .9) busy.Add(q.k);
                double fd = Hyp(p.k.U - p.ox, p.k.V - p.oy);
                cand.Clear();
                foreach (var k in g.Keys)
                {
                    double d = Dist(k, p.k);
                    // Candidates lie between 1.3 and 3 + 0.5·gen away. After the first generation
                    // a candidate must also be at least 0.3 farther from the chain origin than its
                    // parent, so chains move outward.
                    if (d <= 1.3 || d >= 3 + p.gen * .5 || busy.Contains(k)) continue;
                    if (p.gen == 0 || Hyp(k.U - p.ox, k.V - p.oy) > fd + .3) cand.Add(k);
                }
                int cnt = NC[Math.Min(p.gen, 2)] - (Rnd() < .3 ? 1 : 0);
                for (int i = 0; i < cnt && cand.Count > 0; i++)
                {
                    // Min keeps the index below Count should Rnd() return 1.
                    int j = Math.Min(cand.Count - 1, (int)Math.Floor(Rnd() * cand.Count));
                    var k = cand[j]; cand.RemoveAt(j);
                    // A child pops between 0.28 and 0.7 s after it is spawned.
                    ps.Add(new P { k = k, ts = t, tp = t + .28 + Rnd() * .42, gen = p.gen + 1, ox = p.ox, oy = p.oy });
                }
            }
            // Kernels are removed 1.2 s after popping; kernels still pending are kept.
            ps.RemoveAll(p => t - p.tp >= 1.2);
            Cap(ps, 60, t);
            Reap(ps, t);
        }
        public override void Press(Key k, bool human, double at)
        {
            ps.Add(new P { k = k, ts = t, tp = t, gen = 0, ox = k.U, oy = k.V });
            Cap(ps, 60, t);
        }
        public override RGB Color(Key k)
        {
            RGB o = new();
            foreach (var p in ps)
            {
                double tt = t - p.tp;
                RGB col = Sc(gen[Math.Min(p.gen, 3)], KF(p, t));
                // A pending kernel's own key glows with a quadratic rise toward the pop, plus a
                // fast shimmer.
                if (tt < 0)
                {
                    if (p.k == k)
                    {
                        double ph = Clamp((t - p.ts) / (p.tp - p.ts), 0, 1);
                        o = Mx(o, Sc(col, .22 * ph * ph * (.6 + .4 * Math.Sin(t * 34 + k.I))));
                    }
                    continue;
                }
                if (p.k == k)
                {
                    // The popped key flashes near-white, turns to its generation colour over 0.2 s
                    // and decays with a 0.32 s time constant.
                    RGB f = Sc(Mix(C(1, 1, .95), gen[Math.Min(p.gen, 3)], Clamp(tt / .2, 0, 1)), Math.Exp(-tt / .32));
                    o = Mx(o, Sc(f, KF(p, t)));
                }
                else
                {
                    // 地面上残留的颜色斑
                    double d2 = Dist(k, p.k);
                    // Keys within 1.7 get a brief splash that decays with a 0.16 s time constant.
                    if (d2 < 1.7) o = Mx(o, Sc(col, .32 * Math.Exp(-d2 * d2 / .7) * Math.Exp(-tt / .16)));
                }
            }
            return o;
        }
    }

    //变形
    public sealed class Warp : Fx
    {
        /// <summary>
        /// Largest fraction by which an event pulls sample points toward its key at the centre.
        /// </summary>
        public const double BG0 = .55;
        static readonly RGB IND0 = C(.07, .05, .22), TEAL0 = C(.05, .26, .30), LIL0 = C(.62, .52, 1);
        /// <summary>
        /// Multiplier for the background brightness when no event is nearby.
        /// </summary>
        public double Bg = .33;
        public double Twist = 1;
        public RGB[] Cols = null!;
        sealed class E : Ev { public Key k; public double t, s; }
        readonly List<E> es = new();

        public override bool IsField => true;
        protected override void Update(double dt)
        {
            es.RemoveAll(e => t - e.t >= 4.5);
            Reap(es, t);
        }
        public override void Press(Key k, bool human, double at)
        {
            // s picks a random twist direction for each press.
            es.Add(new E { k = k, t = t, s = Rnd() < .5 ? 1 : -1 });
            Cap(es, 4, t);
        }
        public override RGB Field(double u, double v, Key k)
        {
            var (IND, TEAL, LIL) = Cols is { Length: >= 3 } cc ? (cc[0], cc[1], cc[2]) : (IND0, TEAL0, LIL0);
            // (X,Y) is the warped sample point; each event rotates it about its key in turn, so
            // later events warp coordinates that earlier events already moved.
            double X = u, Y = v, near = 0, far = 0;
            foreach (var e in es)
            {
                double age = t - e.t;
                // Strength ramps in over 0.2 s, decays with a 1.1 s time constant and follows the
                // kill fade.
                double s = Sm(0, .2, age) * Math.Exp(-age / 1.1) * KF(e, t);
                double dx = X - e.k.U, dy = Y - e.k.V, r2 = dx * dx + dy * dy;
                // Twist reaches 3.4·Twist radians at the key and falls off as exp(-r2/5).
                double th = e.s * s * 3.4 * Twist * Math.Exp(-r2 / 5);
                double rs = 1 - s * BG0 * Math.Exp(-r2 / 3.5);
                double cs = Math.Cos(th), sn = Math.Sin(th);
                X = e.k.U + (dx * cs - dy * sn) * rs;
                Y = e.k.V + (dx * sn + dy * cs) * rs;
                // near measures closeness to active events, while far peaks on a ring of radius
                // 1.2 around each key.
                near += s * Math.Exp(-r2 / 7); far += s * Math.Exp(-Sq(Math.Sqrt(r2) - 1.2) / (.2 * RingWidth * RingWidth));
            }
            // The stripe field is evaluated in warped coordinates and drifts slowly with t.
            double n = X * .55 + Y * .4 + .7 * Math.Sin(Y * .5 + t * .25);
            double stripe = .5 + .5 * Math.Sin(n * 2.1 - t * .8);
            double m = Math.Min(1, near);
            // The exponent rises from 2 to 4 near events, which sharpens the stripes there.
            double bright = Math.Pow(stripe, 2 + 2 * m);
            // Near events the background multiplier rises from Bg up to Bg + 1.6, and a LIL ring
            // is added where far is high.
            return Add(Sc(Mix(IND, TEAL, stripe), (KILL + .82 * bright) * (Bg + 1.6 * m)),
                       LIL, .3 * Math.Min(1, far));
        }
    }
}
