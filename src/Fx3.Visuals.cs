/*
 * Four ambient effects that ignore key presses and are driven only by the effect clock t. Vine and
 * Neon precompute per-key lookup lists, so each shading call visits only nearby segments, flowers
 * or tube keys. Jelly updates shared shape arrays once per Update, and Field reads them. Trails
 * stores its ring parameters once and computes everything else from t. Vine, Neon and Trails run
 * on cycles of 30, 26 and 30 s taken with Mod; Vine also regrows from a new seed each cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

internal static partial class Fx3
{
    /* ---- VII. visuals ---- */
    public sealed class Vine : Fx
    {
        static readonly RGB GREEN = C(.06,.55,.14), LIME = C(.6,1,.3), OCHRE = C(.5,.3,.04);
        public override bool IsField => true;
        /// <summary>
        /// A stem piece from (ax, ay) to (bx, by) that grows during cycle times ta..tb, with width
        /// w.
        /// </summary>
        sealed class Seg { public double ax, ay, bx, by, ta, tb, w; }
        sealed class Flower { public double x, y, t; public RGB c; }
        Seg[][] near = null!;
        Flower[][] fnear = null!;
        /// <summary>
        /// Index of the 30 s cycle last built; it starts at -1 so the first Update builds.
        /// </summary>
        int cyc = -1;
        void Build(int seed)
        {
            var R = new Rng(seed);
            var segs = new List<Seg>(); var flowers = new List<Flower>();
            // Grows one stem from (x, y) in 0.3-unit steps, each taking a fixed slice of cycle
            // time, may recurse into side branches, and puts a flower at the tip.
            void G(double x, double y, double ang, double len, double t0, double w, int depth)
            {
                double ta = t0; int steps = (int)Math.Floor(len / .3);
                for (int i = 0; i < steps; i++)
                {
                    // The angle takes a random walk, pulled 12% of the way toward -π/2 each step;
                    // that direction lowers y, so stems climb from the bottom edge.
                    ang += (R.Next() - .5) * .55 + (-Math.PI / 2 - ang) * .12;
                    double nx = Clamp(x + Math.Cos(ang) * .3, g.X0 + .2, g.X1 - .2), ny = y + Math.Sin(ang) * .3;
                    segs.Add(new Seg { ax = x, ay = y, bx = nx, by = ny, ta = ta, tb = ta + .48387096774193544, w = w });
                    ta += .48387096774193544; x = nx; y = ny;
                    // Branches come only from the first two depth levels, after the fourth step,
                    // with an 8.5% chance per step; a branch starts at the current ta, so it grows
                    // on from its parent, shorter and thinner.
                    if (depth < 2 && i > 3 && R.Next() < .085) G(x, y, ang + (R.Next() < .5 ? -1 : 1) * (.75 + R.Next() * .45), len * (.35 + R.Next() * .25), ta, w * .8, depth + 1);
                    // The stem stops once its tip nears the top edge.
                    if (y < g.Y0 + .3) break;
                }
                // The flower opens 0.4 to 1.2 s after the stem tip finishes growing.
                flowers.Add(new Flower { x = x, y = y, t = ta + .4 + R.Next() * .8, c = R.Next() < .55 ? C(1, .32, .6) : C(1, .5, .3) });
            }
            foreach (var cx in new double[] { 2.4, 6.6, 10.8, 15.4 })
            {
                double x = g.X0 + cx * g.SW + (R.Next() - .5) * 1.6;
                // Four stems start just below the bottom edge at fixed columns scaled by SW, each
                // jittered and given a random start delay of up to 1.6 s; their length is scaled
                // by SH.
                G(x, g.Y1 + .3, -Math.PI / 2 + (R.Next() - .5) * .4, (6.2 + R.Next() * 1.5) * g.SH, R.Next() * 1.6, .55, 0);
            }
            // Per-key culling lists: segments within 1.1 and flowers within 1.6 of the key centre.
            near = g.Keys.Select(k => segs.Where(s => SegD(k.U, k.V, s.ax, s.ay, s.bx, s.by) < 1.1).ToArray()).ToArray();
            fnear = g.Keys.Select(k => flowers.Where(f => Hyp(k.U - f.x, k.V - f.y) < 1.6).ToArray()).ToArray();
        }
        protected override void Setup() => Update(0);
        /// <summary>
        /// Rebuilds with a new seed each 30 s cycle; t = 65 gives cycle 2 and seed 135, so each
        /// cycle grows a different vine.
        /// </summary>
        protected override void Update(double dt) { int c = (int)Math.Floor(t / 30); if (c != cyc) { cyc = c; Build(101 + c * 17); } }
        public override RGB Field(double u, double v, Key k)
        {
            // a is the time within the cycle; bl browns the plant from 19.5 to 24.5 s, and nf
            // fades it out between 23.5 and 27.5 s.
            double a = Mod(t, 30); double bl = Sm(19.5, 24.5, a), nf = 1 - Sm(23.5, 27.5, a);
            double d = 0; var e = GREEN;
            foreach (var s in near[k.I])
            {
                // Segments that have not started growing are invisible.
                if (s.ta > a) continue;
                // p is the grown fraction of the segment; only the part from its start to the
                // growing tip is drawn.
                double p = Clamp((a - s.ta) / (s.tb - s.ta)), cx = s.ax + (s.bx - s.ax) * p, cy = s.ay + (s.by - s.ay) * p;
                double dd = SegD(u, v, s.ax, s.ay, cx, cy), str = Math.Exp(-dd * dd / (s.w * s.w * .6));
                // The strongest nearby segment sets both brightness and colour: lime while fresh,
                // turning green over 1.6 s after it finishes.
                if (str > d) { d = str; e = Mix(LIME, GREEN, Sm(0, 1.6, a - s.tb)); }
            }
            var bl2 = Sc(Mix(e, OCHRE, bl), d * nf * (1 - .45 * bl));
            foreach (var f in fnear[k.I])
            {
                // Flowers open over 1.4 s from their time and cover the stem colour through Mix.
                double fb = Sm(f.t, f.t + 1.4, a); if (fb == 0) continue;
                double s = Math.Exp(-(Sq(u - f.x) + Sq(v - f.y)) / (.12 + .3 * fb)) * fb;
                bl2 = Mix(bl2, Sc(Mix(f.c, OCHRE, bl * .8), nf * (1 - .5 * bl)), Clamp(s * 1.2));
            }
            return bl2;
        }
    }

    /// <summary>
    /// Three neon tubes, each a chain of keys, with power-up flicker, steady hum and occasional
    /// stuttering bursts; nearby keys pick up a faint halo.
    /// </summary>
    public sealed class Neon : Fx
    {
        /// <summary>
        /// A tube: its keys in chain order, colour c, and the period P in seconds between glitch
        /// bursts.
        /// </summary>
        sealed class Tube { public Key[] keys = null!; public RGB c; public double P; }
        Tube[] tubes = null!;
        /// <summary>
        /// ownJ[k.I] is the tube a key belongs to, or -1; halo lists, for each key outside all
        /// tubes, nearby tube keys with their scaled distances.
        /// </summary>
        int[] ownJ = null!;
        (int j, double d)[][] halo = null!;
        /// <summary>
        /// Current brightness of each tube key, written by Update and read by Color.
        /// </summary>
        double[] lv = null!;
        protected override void Setup()
        {
            object[] PK = { 41, 58, 59, 60, 61, 62, 63, 64, 65, 66, 67, 68, 69,
                42, 49, 40, 229, 228, 255, 230, "Light3", 44, "Light1", 226, 227, 224, 225, 57, 43, 53 };
            // Resolves the mixed list of codes and names to keys, skipping any the layout lacks
            // and removing repeats.
            var R = PK.Select(x => x is int c ? g.ByCode(c) : g.ByName((string)x)).Where(k => k != null).Distinct().ToList();
            // Seven zigzag points alternating between the centres of virtual rows 4 and 1 across
            // the board; the second tube follows this path.
            var P = new (double X, double Y)[] { (g.X0 + 1.8 * g.SW, g.RC[4]), (g.X0 + 3.4 * g.SW, g.RC[1]), (g.X0 + 5.2 * g.SW, g.RC[4]), (g.X0 + 7.0 * g.SW, g.RC[1]),
                 (g.X0 + 8.8 * g.SW, g.RC[4]), (g.X0 + 10.6 * g.SW, g.RC[1]), (g.X0 + 11.7 * g.SW, g.RC[3]) };
            var B = new List<Key>(); var inA = new HashSet<Key>(R);
            for (int i = 1; i < P.Length; i++)
            {
                var (ax, ay) = P[i - 1]; var (bx, by) = P[i];
                // For each leg, the virtual rows 1..4 whose centres lie between the leg's end
                // heights are taken nearest-to-start first, and each adds the main-block key
                // closest to the leg's x at that height.
                foreach (int r in new[] { 1, 2, 3, 4 }.Where(r => (g.RC[r] - ay) * (g.RC[r] - by) <= 0)
                                      .OrderBy(r => Math.Abs(g.RC[r] - ay)))
                {
                    // The divisor guard keeps a flat leg finite.
                    double fr = (g.RC[r] - ay) / (by == ay ? 1 : by - ay);
                    double x = ax + (bx - ax) * fr;
                    var k = g.Nearest(r, x);
                    if (k != null && !inA.Contains(k) && !B.Contains(k)) B.Add(k);
                }
            }
            // Third tube: listed codes present in the layout that the other two tubes have not
            // used.
            var d3 = new[] { 83, 84, 85, 86, 87, 88, 99, 98, 89, 92, 95 }.Select(c => g.ByCode(c)).Where(k => k != null && !inA.Contains(k!) && !B.Contains(k!)).ToList();
            tubes = new[] {
                new Tube { keys = R.ToArray(), c = C(1,.14,.52), P = 7.3 },
                new Tube { keys = B.ToArray(), c = C(.12,.85,1), P = 5.9 },
                new Tube { keys = d3.ToArray(), c = C(1,.58,.12), P = 9.1 },
            };
            ownJ = new int[g.Keys.Length]; Array.Fill(ownJ, -1);
            // A key listed in several tubes belongs to the first one.
            for (int ti = 0; ti < tubes.Length; ti++) foreach (var k in tubes[ti].keys) if (ownJ[k.I] < 0) ownJ[k.I] = ti;
            // Tube keys get no halo; every other key collects tube keys within 1.7, with vertical
            // distance stretched by 1.1.
            halo = g.Keys.Select(k => ownJ[k.I] >= 0 ? Array.Empty<(int, double)>() :
                   g.Keys.Where(o => ownJ[o.I] >= 0).Select(o => (o.I, Hyp(o.U - k.U, (o.V - k.V) * 1.1))).Where(x => x.Item2 < 1.7).ToArray()).ToArray();
            lv = new double[g.Keys.Length];
            Update(0);
        }
        protected override void Update(double dt)
        {
            // 26 s cycle: the tubes power up at its start and are all dark after 25.2 s.
            double m = Mod(t, 26);
            for (int i = 0; i < tubes.Length; i++)
            {
                var tb = tubes[i]; int n = tb.keys.Length; if (n == 0) continue;
                // Steady hum between about 0.89 and 1.0, from a sine plus a hash that changes 24
                // times per second.
                double fl = .93 + .04 * Math.Sin(t * TAU * 1.7 + i * 2) + .03 * Hash(Math.Floor(t * 24), i);
                double fb;
                // Tube i powers up 0.35·i s into the cycle and stutters on and off for 0.9 s
                // before holding at full.
                if (m > 25.2) fb = 0;
                else { double q = m - i * .35; fb = q < 0 ? 0 : q < .9 ? (Hash(Math.Floor(t * 18), i + 9) > .45 ? 1 : .06) : 1; }
                // One burst per P-second window; it starts 1 to 1 + 0.55·P s into the window at a
                // hashed offset and lasts 0.9 s.
                double s = Math.Floor(t / tb.P), ff = s * tb.P + 1 + Hash(s, i) * tb.P * .55;
                bool burst = t > ff && t < ff + .9;
                // The burst hits a run of 3 to 5 consecutive keys from a hashed start, wrapping
                // past the end of the tube.
                int start = (int)Math.Floor(Hash(s, i + 5) * n), len = 3 + (int)Math.Floor(Hash(s, i + 2) * 3);
                for (int j = 0; j < n; j++)
                {
                    double v = fb * fl;
                    // Only a fully powered tube stutters.
                    if (burst && fb == 1 && (j - start + n) % n < len) v *= Hash(Math.Floor(t * 15), i * 7 + s) > .5 ? 1.0 : .07;
                    lv[tb.keys[j].I] = v;
                }
            }
        }
        public override RGB Color(Key k)
        {
            int ti = ownJ[k.I];
            if (ti >= 0) return Sc(tubes[ti].c, lv[k.I]);
            RGB c = default;
            // The halo sums a dim tube-coloured glow from each nearby tube key, scaled by that
            // key's current level.
            foreach (var (j, d) in halo[k.I]) c = Add(c, tubes[ownJ[j]].c, .16 * lv[j] * Math.Exp(-d * d / .8));
            return c;
        }
    }

    /// <summary>
    /// Three glowing jellyfish pulse and rise through the board, wrapping from top to bottom.
    /// </summary>
    public sealed class Jelly : Fx
    {
        /// <summary>
        /// Per jelly: column in SW units, rise rate, starting offset, colour, bell radius and phase
        /// offset.
        /// </summary>
        static readonly (double X, double rate, double y0, RGB c, double Rx, double ph)[] J =
        {
            (4,   .42, 0, C(1,.3,.72), 1.5, 0), (10.6, .32, 4.6, C(.3,.82,1), 1.9, 1.3), (15.6, .5, 8.4, C(.6,.42,1), 1.3, 2.4),
        };
        /// <summary>
        /// Horizontal offsets of the four tentacles, in units of bell half-width.
        /// </summary>
        static readonly double[] TO = { -.55, -.18, .18, .55 };
        readonly double[] jx = new double[3], jy = new double[3], jrx = new double[3], jry = new double[3];
        public override bool IsField => true;
        protected override void Setup() => Update(0);
        protected override void Update(double dt)
        {
            // Vertical wrap range: each jelly starts 2.2 below Y1 and rises through the height
            // plus 6 units, so it leaves past the top before reappearing at the bottom.
            double r = g.H + 6;
            for (int i = 0; i < 3; i++)
            {
                // 2.4 s pulse; e goes from 0 to 1 as the bell contracts.
                var j = J[i]; double ph = TAU * t / 2.4 + j.ph, e = .5 - .5 * Math.Cos(ph);
                // The rise has a steady part plus a term whose rate, 1 - cos ph, peaks when e
                // peaks, so each contraction gives a surge.
                jy[i] = g.Y1 + 2.2 - Mod(t * j.rate + j.y0 + .22 * (ph - Math.Sin(ph)) / TAU, r);
                jx[i] = g.X0 + j.X * g.SW + .7 * Math.Sin(t * .27 + j.ph);
                // At full contraction the bell is 20% narrower and 12% taller.
                jrx[i] = j.Rx * (1 - .2 * e); jry[i] = j.Rx * .78 * (1 + .12 * e);
            }
        }
        public override RGB Field(double u, double v, Key k)
        {
            RGB rgb = default;
            for (int i = 0; i < 3; i++)
            {
                var c = J[i].c;
                double dx = (u - jx[i]) / jrx[i], dy = (v - jy[i]) / jry[i];
                // dx and dy are measured in bell radii; the box test skips far samples.
                if (Math.Abs(dx) < 1.6 && dy > -1.6 && dy < .6)
                {
                    // Below the centre (dy > 0) distances are stretched 2.2 times, flattening the
                    // underside into a dome.
                    double q = Hyp(dx, Math.Min(dy, 0) * 1 + Math.Max(dy, 0) * 2.2);
                    // A soft fill, a bright rim near q = 0.84 and a small core, all cut off below
                    // dy = 0.6.
                    double disc = (Sm(1.1, .2, q) * .5 + Math.Exp(-Sq((q - .84) / .2)) * 1.1 + Math.Exp(-q * q / .25) * .2) * Sm(.6, .1, dy);
                    rgb = Add(rgb, Mix(c, WH, .15 * Math.Exp(-q * q / .2)), disc);
                }
                var dv = (v - jy[i]) / 3.4;
                // Tentacles hang 3.4 units below the centre, sway with a travelling sine and fade
                // toward their ends.
                if (dv > 0 && dv < 1) foreach (double o in TO)
                {
                    double ox = jx[i] + o * jrx[i] * (1 - .25 * dv) + .3 * Math.Sin(dv * 5 - t * 2.2 + o * 4);
                    rgb = Add(rgb, c, Math.Exp(-Sq((u - ox) / .2)) * (1 - dv) * .6);
                }
            }
            return rgb;
        }
    }

    /// <summary>
    /// Concentric rings around the board centre, each drawn as an arc whose bright head sweeps
    /// around once per 30 s cycle.
    /// </summary>
    public sealed class Trails : Fx
    {
        static readonly RGB WARM = C(1,.82,.52), ICE = C(.62,.74,1);
        (double a, double th, double w, RGB c)[] S = null!;
        public override bool IsField => true;
        protected override void Setup()
        {
            var R = new Rng(5); double[] radii = { 1.3, 2.5, 3.7, 4.9, 6.2, 7.5, 8.8 };
            S = new (double, double, double, RGB)[radii.Length];
            // Rings at fixed radii get a seeded start angle and weight; indices 1 and 4 are warm,
            // the rest are ice.
            for (int i = 0; i < radii.Length; i++) S[i] = (radii[i], R.Next() * TAU, .7 + .3 * R.Next(), i % 3 == 1 ? WARM : ICE);
        }
        public override RGB Field(double u, double v, Key k)
        {
            // adv is the arc swept so far, from 5/36 of a turn at the start of the cycle to 35/36
            // at its end; a = 13 gives half a turn. Everything fades in over 0.6 s and out after
            // 26.5 s.
            double a = Mod(t, 30), adv = TAU * (a + 5) / 36, fade = 1 - Sm(26.5, 30, a), arrive = Sm(0, .6, a);
            double du = u - g.Cx, dv = v - g.Cy;
            double q = Hyp(du, dv), uh = Math.Atan2(dv, du);
            RGB rgb = default;
            foreach (var (qa, th, w, c) in S)
            {
                // Radial band of the ring; points well away from it are skipped.
                double bs = Math.Exp(-Sq((q - qa) / .38)); if (bs < .01) continue;
                // head is the angle from this point forward to the moving head; points inside the
                // swept arc get a tail that brightens from 0.31 at its start to 0.62 at the head.
                double head = Mod(th + adv - uh, TAU), m = 0;
                if (head <= adv) m = .62 * (.5 + .5 * (1 - head / Math.Max(adv, .01)));
                // Arc distance to the head, which gives a bright gaussian head.
                double dh = Math.Min(head, TAU - head) * q;
                m += Math.Exp(-dh * dh / .12);
                rgb = Add(rgb, c, bs * m * w * fade * arrive);
            }
            rgb = Add(rgb, C(1, .95, .85), .8 * Math.Exp(-q * q / .12));
            // The bottom row is dimmed.
            if (k.Row == g.NR - 1) rgb = Sc(rgb, .45);
            return rgb;
        }
    }
}
