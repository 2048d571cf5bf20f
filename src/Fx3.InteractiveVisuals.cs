/*
 * Five key-driven effects share one pattern. Press records an event stamped with the effect clock
 * t. Update expires or advances those events and, once no human has pressed for five seconds,
 * feeds in synthetic presses. Constel, Circuit, Ink and Magnet turn the surviving events into
 * colour at any layout point (u, v) through Field, which only reads state because the base class
 * samples it several times per key. Synes paints whole keys through Color instead. Event lists are
 * trimmed by age in Update, and Constel, Ink and Magnet also cap their count in Press by dropping
 * the oldest entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

internal static partial class Fx3
{
    /// <summary>
    /// Draws each recent press as a glowing star and joins consecutive presses with blue links, so
    /// typing traces a path across the board.
    /// </summary>
    public sealed class Constel : Fx
    {
        static readonly RGB GOLD = C(1,.86,.55), BLU = C(.4,.56,1);
        /// <summary>
        /// One press: the key and the effect time at which it was recorded; Update and Field
        /// measure age as t minus this value.
        /// </summary>
        public sealed class Star { public Key k = null!; public double t; }
        /// <summary>
        /// Autopilot state for TypeStep, remembering which text and which character come next.
        /// </summary>
        readonly Typer ty = new();
        /// <summary>
        /// Recorded presses, oldest first; Field links each star to the one before it, so removing
        /// from the front keeps the chain in order.
        /// </summary>
        public readonly List<Star> stars = new();
        public override bool IsField => true;
        public override bool Interactive => true;
        protected override void Update(double dt)
        {
            // With no human press in the last five seconds, TypeStep may press the next character
            // of a canned text through Press.
            if (Idle(5)) TypeStep(this, ty, rnd);
            // Stars older than 7 s are dropped; the loop runs backwards so RemoveAt does not skip
            // the element that slides into index i.
            for (int i = stars.Count - 1; i >= 0; i--) if (t - stars[i].t >= 7) stars.RemoveAt(i);
        }
        public override void Press(Key k, bool human, double at)
        {
            stars.Add(new Star { k = k, t = t });
            // At most 16 stars are kept; dropping the oldest also removes its link to the next
            // star.
            if (stars.Count > 16) stars.RemoveAt(0);
        }
        public override RGB Field(double u, double v, Key k)
        {
            RGB rgb = default;
            for (int i = 0; i < stars.Count; i++)
            {
                // fade decays with a 3 s time constant: at age 3 it is about 0.37 of full.
                var s = stars[i]; double age = t - s.t, fade = Math.Exp(-age / 3);
                double dd = Sq(u - s.k.U) + Sq(v - s.k.V);
                // Gaussian spot around the key centre, with a slight twinkle offset per star by
                // its index i.
                rgb = Add(rgb, GOLD, Math.Exp(-dd / .16) * fade * (.85 + .15 * Math.Sin(t * 3 + i)));
                // During the first 0.45 s a thin ring expands at 3.2 units per second from the key
                // centre and fades linearly to zero.
                if (age < .45) rgb = Add(rgb, GOLD, .35 * Math.Exp(-Sq(Math.Sqrt(dd) - age * 3.2) / .05) * (1 - age / .45));
                if (i > 0)
                {
                    var a = stars[i - 1].k;
                    // d is the distance to the segment from the previous star's key; arr ramps
                    // from 0 to 1 over the first 0.18 s, so the link appears just after the press.
                    double d = SegD(u, v, a.U, a.V, s.k.U, s.k.V), arr = Sm(0, .18, age);
                    // The link fades with a 2.2 s time constant, faster than the star itself.
                    if (arr > 0) rgb = Add(rgb, BLU, .6 * Math.Exp(-d * d / .035) * Math.Exp(-age / 2.2) * arr);
                }
            }
            return rgb;
        }
    }

    /// <summary>
    /// Fixed random tracks carry cyan pulses at all times; each press launches gold pulses from the
    /// nearest point of nearby tracks.
    /// </summary>
    public sealed class Circuit : Fx
    {
        static readonly RGB TEAL = C(.04,.55,.42), CYAN = C(.35,1,.82), GOLD = C(1,.74,.28);
        /// <summary>
        /// Brightness weights of the four trail samples in Pulse.qx/qy, head first.
        /// </summary>
        static readonly double[] WQ = { 1, .5, .26, .12 };
        /// <summary>
        /// A polyline track: px/py are its vertices, cum[j] is the arc length up to vertex j, and L
        /// is the total length; id is its index in tr and in each nearMask row.
        /// </summary>
        sealed class Track { public int id; public double[] px = null!, py = null!, cum = null!; public double L; }
        /// <summary>
        /// A light moving along a track: s is its arc position, dir is +1 or -1, and sp is in units
        /// per second; qx/qy hold the head and three trailing points, valid once Update sets hasQ.
        /// </summary>
        sealed class Pulse { public Track tr = null!; public double s, dir, sp; public bool gold; public readonly double[] qx = new double[4], qy = new double[4]; public bool hasQ; }
        sealed class Flash { public Key k = null!; public double t; }
        readonly List<Pulse> pulses = new();
        readonly List<Flash> flashes = new();
        Track[] tr = null!;
        /// <summary>
        /// near[k.I] lists the tracks passing within 1.2 of key k, and nearMask[k.I][id] holds the
        /// same set as flags; Field uses them to shade only tracks and pulses close to the key.
        /// </summary>
        Track[][] near = null!;
        bool[][] nearMask = null!;
        /// <summary>
        /// Effect times for the next ambient pulse and the next autopilot press.
        /// </summary>
        double nextAmb, nextAuto = 1;
        Key[] autoPool = null!;
        /// <summary>
        /// Number of live pulses started by Press rather than by the ambient timer.
        /// </summary>
        public int GoldCount => pulses.Count(p => p.gold);
        public override bool IsField => true;
        public override bool Interactive => true;
        Track[] Build()
        {
            // Fixed seed, so the same geometry gives the same 11 tracks whatever rnd holds.
            var R = new Rng(23);
            var tracks = new List<Track>();
            double[] rowY = g.RowC; int n = g.NR;
            for (int i = 0; i < 11; i++)
            {
                // Each track starts on a random row centre at a random x inside the key area, then
                // makes 2 to 4 moves that alternate horizontal and vertical.
                int row = (int)Math.Floor(R.Next() * n);
                double x = g.X0 + .7 + R.Next() * (g.W - 1.43);
                var xs = new List<double> { x }; var ys = new List<double> { rowY[row] };
                bool horiz = R.Next() < .6;
                int turns = 2 + (int)Math.Floor(R.Next() * 3);
                for (int t = 0; t < turns; t++)
                {
                    // A horizontal move goes 2 to 7 units left or right, clamped inside the
                    // layout; with fewer than two rows every move is horizontal.
                    if (horiz || n < 2) x = Clamp(x + (R.Next() < .5 ? -1 : 1) * (2 + R.Next() * 5), g.X0 + .6, g.X1 - .63);
                    else
                    {
                        // A vertical move goes one or two rows up or down, clamped to valid rows;
                        // clamping at an edge can return the same row, so it retries up to 100
                        // times until the row changes.
                        int nr = row; for (int c = 0; nr == row && c++ < 100; ) nr = (int)Clamp(row + (R.Next() < .5 ? -1 : 1) * (1 + Math.Floor(R.Next() * 2)), 0, n - 1);
                        row = nr;
                    }
                    xs.Add(x); ys.Add(rowY[row]); horiz = !horiz;
                }
                var cum = new double[xs.Count];
                // Cumulative lengths: vertices (0,0), (3,0), (3,4) give cum {0, 3, 7} and L = 7.
                for (int j = 1; j < xs.Count; j++) cum[j] = cum[j - 1] + Hyp(xs[j] - xs[j - 1], ys[j] - ys[j - 1]);
                tracks.Add(new Track { id = i, px = xs.ToArray(), py = ys.ToArray(), cum = cum, L = cum[^1] });
            }
            return tracks.ToArray();
        }
        /// <summary>
        /// Point at arc position s, clamped to 0..L: finds the first vertex j whose cum is not
        /// below s (capped at the last vertex), then interpolates linearly inside segment j-1..j.
        /// </summary>
        static void PosAt(Track t, double s, out double x, out double y)
        {
            s = Clamp(s, 0, t.L);
            int j = 1; while (j < t.cum.Length - 1 && t.cum[j] < s) j++;
            // A zero-length segment, which clamping can produce, would divide by zero; using 1
            // keeps the fraction finite.
            double seg = t.cum[j] - t.cum[j - 1]; if (seg == 0) seg = 1;
            double fr = (s - t.cum[j - 1]) / seg; x = t.px[j - 1] + (t.px[j] - t.px[j - 1]) * fr; y = t.py[j - 1] + (t.py[j] - t.py[j - 1]) * fr;
        }
        protected override void Setup()
        {
            tr = Build();
            // A track counts as near a key when any of its segments passes within 1.2 of the key
            // centre.
            near = g.Keys.Select(k => tr.Where(t => Enumerable.Range(1, t.px.Length - 1)
                .Any(i => SegD(k.U, k.V, t.px[i - 1], t.py[i - 1], t.px[i], t.py[i]) < 1.2)).ToArray()).ToArray();
            nearMask = near.Select(ts => { var m = new bool[tr.Length]; foreach (var t in ts) m[t.id] = true; return m; }).ToArray();
            // Autopilot presses use main-block Lab keys, or any key when that set is empty.
            autoPool = g.Keys.Where(k => k.Main && k.Lab).ToArray(); if (autoPool.Length == 0) autoPool = g.Keys;
        }
        protected override void Update(double dt)
        {
            // Every 0.5 s an ambient cyan pulse starts at one end of a random track and heads for
            // the other end at 4.5 units per second.
            if (t >= nextAmb)
            {
                var tk = Pick(tr)!; bool f = Rnd() < .5;
                pulses.Add(new Pulse { tr = tk, s = f ? 0 : tk.L, dir = f ? 1 : -1, sp = 4.5 });
                nextAmb = t + .5;
            }
            // The autopilot presses only after five idle seconds, then every 1.4 to 2.4 s.
            if (Idle(5) && t >= nextAuto) { Press(Pick(autoPool)!, false, Wall); nextAuto = t + 1.4 + Rnd(); }
            foreach (var p in pulses) p.s += p.dir * p.sp * dt;
            // Pulses are removed two units past either end, so the trail slides off the track
            // before vanishing.
            for (int i = pulses.Count - 1; i >= 0; i--) { var p = pulses[i]; if (p.s <= -2 || p.s >= p.tr.L + 2) pulses.RemoveAt(i); }
            for (int i = flashes.Count - 1; i >= 0; i--) if (t - flashes[i].t >= .6) flashes.RemoveAt(i);
            // Samples the head and three points 0.45 apart behind it, so Field can read positions
            // instead of calling PosAt per sample. Pulses added by Press after this keep hasQ
            // false and are skipped until the next Update.
            foreach (var p in pulses) { for (int i = 0; i < 4; i++) PosAt(p.tr, p.s - p.dir * i * .45, out p.qx[i], out p.qy[i]); p.hasQ = true; }
        }
        public override void Press(Key k, bool human, double at)
        {
            if (k == null) return;
            // The flash uses the effect clock; inside the loop below, t names a track, not the
            // clock.
            flashes.Add(new Flash { k = k, t = t });
            bool hit = false;
            Track? best = null; double bd = 1e9, bd2 = 0;
            foreach (var t in tr)
            {
                double d = 1e9, sAt = 0;
                for (int i = 1; i < t.px.Length; i++)
                {
                    double seg = t.cum[i] - t.cum[i - 1], L = seg == 0 ? 1 : seg;
                    // The track is sampled every 0.25 units to find its closest point to the key
                    // centre and that point's arc position sAt.
                    for (double s2 = 0; s2 <= seg; s2 += .25)
                    {
                        double fr = s2 / L, x = t.px[i - 1] + (t.px[i] - t.px[i - 1]) * fr, y = t.py[i - 1] + (t.py[i] - t.py[i - 1]) * fr;
                        double dd = Hyp(x - k.U, y - k.V);
                        if (dd < d) { d = dd; sAt = t.cum[i - 1] + s2; }
                    }
                }
                // Every track within 1.3 gets a pair of fast gold pulses leaving the touch point
                // in both directions.
                if (d < 1.3)
                {
                    pulses.Add(new Pulse { tr = t, s = sAt, dir = 1, sp = 7, gold = true });
                    pulses.Add(new Pulse { tr = t, s = sAt, dir = -1, sp = 7, gold = true });
                    hit = true;
                }
                if (d < bd) { bd = d; best = t; bd2 = sAt; }
            }
            // If no track was close enough, the single nearest track still gets the pair, so every
            // press starts pulses somewhere.
            if (!hit && best != null) { pulses.Add(new Pulse { tr = best, s = bd2, dir = 1, sp = 7, gold = true }); pulses.Add(new Pulse { tr = best, s = bd2, dir = -1, sp = 7, gold = true }); }
        }
        public override RGB Field(double u, double v, Key k)
        {
            RGB rgb = default;
            double b = 0;
            foreach (var t in near[k.I])
            {
                // Track brightness is the maximum over segments and endpoints, not a sum, so
                // overlapping tracks do not add up; endpoints get brighter pads peaking at 1.6.
                for (int i = 1; i < t.px.Length; i++) { double d = SegD(u, v, t.px[i - 1], t.py[i - 1], t.px[i], t.py[i]); b = Math.Max(b, Math.Exp(-d * d / .06)); }
                int end = t.px.Length - 1;
                b = Math.Max(b, 1.6 * Math.Exp(-(Sq(u - t.px[0]) + Sq(v - t.py[0])) / .07));
                b = Math.Max(b, 1.6 * Math.Exp(-(Sq(u - t.px[end]) + Sq(v - t.py[end])) / .07));
            }
            rgb = Add(rgb, TEAL, .34 * b);
            var nm = nearMask[k.I];
            foreach (var p in pulses)
            {
                // Pulses on tracks that are not near this key are skipped, and so are pulses whose
                // trail has not been sampled yet.
                if (!nm[p.tr.id] || !p.hasQ) continue;
                double sum = 0;
                // Four gaussian blobs along the trail, weighted by WQ, form a tapering comet.
                for (int i = 0; i < 4; i++) { double dd = Sq(u - p.qx[i]) + Sq(v - p.qy[i]); sum += WQ[i] * Math.Exp(-dd / .1); }
                rgb = Add(rgb, p.gold ? GOLD : CYAN, sum * (p.gold ? 1 : .75));
            }
            // The pressed key flashes gold with a 0.2 s time constant; Update removes flashes
            // after 0.6 s.
            foreach (var f in flashes) if (f.k == k) rgb = Add(rgb, GOLD, .7 * Math.Exp(-(t - f.t) / .2));
            return rgb;
        }
    }

    /// <summary>
    /// Each press drops an ink blot that spreads with a noisy, warped outline and fades away over
    /// 12 s.
    /// </summary>
    public sealed class Ink : Fx
    {
        static readonly RGB[] INK = { C(.1,.03,.62), C(.48,0,.4) };
        /// <summary>
        /// One blot: centre (x, y), start time t0, noise offset seed, and ink as an index into INK.
        /// </summary>
        sealed class Drop { public double x, y, t0, seed; public int ink; }
        readonly List<Drop> drops = new();
        /// <summary>
        /// Press counter; n % 2 alternates the two ink colours.
        /// </summary>
        int n;
        double next = .3;
        Key[] autoPool = null!;
        public override bool IsField => true;
        public override bool Interactive => true;
        protected override void Setup()
        {
            // Autopilot drops land on Lab keys in virtual rows up to 4, or on any key if none
            // qualify.
            autoPool = g.Keys.Where(k => k.Lab && k.VRow <= 4).ToArray(); if (autoPool.Length == 0) autoPool = g.Keys;
        }
        protected override void Update(double dt)
        {
            if (Idle(5) && t >= next) { Press(Pick(autoPool)!, false, Wall); next = t + 2.2 + Rnd() * 1.2; }
            // Drops live 12 s; their opacity term in Field has reached zero by then.
            for (int i = drops.Count - 1; i >= 0; i--) if (t - drops[i].t0 >= 12) drops.RemoveAt(i);
        }
        public override void Press(Key k, bool human, double at)
        {
            if (k == null) return;
            drops.Add(new Drop { x = k.U, y = k.V, t0 = t, ink = n++ % 2, seed = Rnd() * 50 });
            // At most seven drops are kept, dropping the oldest first.
            if (drops.Count > 7) drops.RemoveAt(0);
        }
        public override RGB Field(double u, double v, Key k)
        {
            RGB rgb = default;
            foreach (var d in drops)
            {
                double age = t - d.t0;
                // The radius grows with the square root of age: at age 4 it is 0.3 + 1.25 × 2 =
                // 2.8. fade brings in the noise warp over about the first 2.9 s.
                double R = .3 + 1.25 * Math.Sqrt(Math.Max(0, age)), fade = Math.Min(1, age * .35);
                // Points beyond the largest possible outline plus a margin skip the noise work.
                if (Hyp(u - d.x, v - d.y) > R * 1.9 + 1.2) continue;
                // wx and wy shift the sample point by drifting fractal noise centred on zero, so
                // the edge wobbles as the blot spreads.
                double wx = (Fbm(u * .45 + d.seed, v * .45 + age * .04, 3) - .5) * 2 * fade;
                double wy = (Fbm(u * .45 - 3.1, v * .45 + d.seed + age * .04, 3) - .5) * 2 * fade;
                double X = u - d.x + wx, Y = (v - d.y + wy) * 1.1, Q = Hyp(X, Y);
                // The outline radius depends on direction: noise sampled on a circle of the angle
                // scales R by 0.6 to 1.4, giving an irregular but continuous edge.
                double ang = Math.Atan2(Y, X), boundary = Fbm(Math.Cos(ang) * 1.3 + d.seed, Math.Sin(ang) * 1.3 + age * .07, 3);
                double Rd = R * (.6 + .8 * boundary);
                // Opacity decays as 1/(1 + 0.22·age) and is faded to zero between 8.5 and 12 s.
                double r = 1 / (1 + age * .22) * (1 - Sm(8.5, 12, age));
                // Sm with reversed bounds: full opacity inside 0.4·Rd, none beyond Rd.
                double da = Sm(Rd, Rd * .4, Q) * r;
                double die = Sm(.52, .7, Fbm(u * 1.1 + d.seed, v * 1.1 - age * .05, 3));
                // Where a second noise field is high, a fainter ragged rim reaches out to 1.45·Rd.
                da += die * Sm(Rd * 1.45, Rd * .9, Q) * .45 * r;
                // Mix rather than Add: each drop paints over the earlier ones, so newer blots
                // cover older ones.
                rgb = Mix(rgb, INK[d.ink], Clamp(da) * .94);
            }
            return rgb;
        }
    }

    /// <summary>
    /// Gives every letter and digit its own fixed colour and flashes it, with a faint halo, when
    /// pressed.
    /// </summary>
    public sealed class Synes : Fx
    {
        /// <summary>
        /// Per-key colour, plus a flag marking keys that have one; only letter and digit keys do.
        /// </summary>
        RGB[] col = null!;
        bool[] has = null!;
        readonly Typer ty = new();
        sealed class Fl { public Key k = null!; public double t; }
        readonly List<Fl> fl = new();
        public override bool Interactive => true;
        protected override void Setup()
        {
            col = new RGB[g.Keys.Length]; has = new bool[g.Keys.Length];
            foreach (var k in g.Letters)
            {
                has[k.I] = true;
                // Five letter codes get fixed warm colours; every other letter gets a hue hashed
                // from its code, so colours stay the same across runs.
                col[k.I] = k.Code switch { 4 => C(1,.2,.14), 8 => C(1,.5,.1), 12 => C(1,.76,.18), 18 => C(1,.34,.4), 24 => C(1,.26,.6),
                    _ => Hsv(.46 + Hash(k.Code, 4.2) * .3, .78 + .17 * Hash(k.Code, 9.1), 1) };
            }
            // Digits are near-white, with hash-varied brightness between 0.8 and 1.
            foreach (var k in g.Digits) { has[k.I] = true; col[k.I] = Sc(C(1,.94,.84), .8 + .2 * Hash(k.Code, 2)); }
        }
        protected override void Update(double dt)
        {
            if (Idle(5)) TypeStep(this, ty, rnd);
            // Flashes last 3 s.
            for (int i = fl.Count - 1; i >= 0; i--) if (t - fl[i].t >= 3) fl.RemoveAt(i);
        }
        public override void Press(Key k, bool human, double at)
        {
            // Keys without an assigned colour are ignored.
            if (k != null && has[k.I]) fl.Add(new Fl { k = k, t = t });
        }
        public override RGB Color(Key k)
        {
            RGB c = default;
            foreach (var f in fl)
            {
                double age = t - f.t; var color = col[f.k.I];
                // The pressed key rises over 0.05 s and then decays with a 1 s time constant. Keys
                // within 1.8 get a faint tinted halo that falls off with distance and fades with a
                // 0.55 s time constant.
                if (f.k == k) c = Add(c, color, Sm(0, .05, age) * Math.Exp(-age / 1.0));
                else { double d = Hyp(k.U - f.k.U, k.V - f.k.V); if (d < 1.8) c = Add(c, color, .32 * Math.Exp(-age / .55) * Math.Exp(-d * d / .8)); }
            }
            return c;
        }
    }

    /// <summary>
    /// Drifting particles are pulled toward a pressed key for a second, then blown outward with a
    /// shockwave.
    /// </summary>
    public sealed class Magnet : Fx
    {
        static readonly RGB ICE = C(.35,.85,1), COR = C(1,.44,.18), WARMW = C(1,.7,.45);
        /// <summary>
        /// Free particle with a position and a velocity in layout units.
        /// </summary>
        sealed class P { public double x, y, vx, vy; }
        /// <summary>
        /// Magnet: the pressed key and the press time.
        /// </summary>
        sealed class Mg { public Key k = null!; public double t; }
        readonly List<P> ps = new();
        readonly List<Mg> M = new();
        double next = 1;
        Key[] autoPool = null!;
        public override bool IsField => true;
        public override bool Interactive => true;
        protected override void Setup()
        {
            // 36 particles are scattered uniformly over the key bounds.
            for (int i = 0; i < 36; i++) ps.Add(new P { x = g.X0 + Rnd() * g.W, y = g.Y0 + Rnd() * g.H });
            autoPool = g.Keys.Where(k => k.Lab && k.Main).ToArray(); if (autoPool.Length == 0) autoPool = g.Keys;
        }
        protected override void Update(double dt)
        {
            if (Idle(5) && t >= next) { Press(Pick(autoPool)!, false, Wall); next = t + 2.4 + Rnd(); }
            // Magnets expire 2.2 s after their press.
            for (int i = M.Count - 1; i >= 0; i--) if (t - M[i].t >= 2.2) M.RemoveAt(i);
            foreach (var p in ps)
            {
                // The base force is a slowly drifting value-noise flow field centred on zero.
                double fx = (Vn(p.x * .35, p.y * .35 + t * .15 + 3) - .5) * 1.8;
                double fy = (Vn(p.x * .35 + 7, p.y * .35 - t * .12) - .5) * 1.8;
                // Default damping; an attracting magnet raises it to 3.2 so that captured
                // particles settle instead of orbiting.
                double damp = 1.4;
                foreach (var m in M)
                {
                    // Adding 0.001 keeps the direction division finite when a particle sits
                    // exactly on the key.
                    double age = t - m.t, dx = m.k.U - p.x, dy = m.k.V - p.y, d = Hyp(dx, dy) + .001;
                    // For the first second, particles within 7 units are pulled toward the key,
                    // harder when closer, and the pull ramps up over 0.15 s. Between 1 and 1.12 s
                    // a short, strong push throws them outward.
                    if (age < 1)
                    {
                        if (d < 7) { double f = 14 / (d + .9) * Sm(0, .15, age); fx += dx / d * f; fy += dy / d * f; damp = 3.2; }
                    }
                    else if (age < 1.12) { double f = -60 * Math.Exp(-d / 2.2); fx += dx / d * f; fy += dy / d * f; }
                }
                // The force is applied first, then exponential damping, then the particle moves
                // with the new velocity.
                p.vx = (p.vx + fx * dt) * Math.Exp(-dt * damp); p.vy = (p.vy + fy * dt) * Math.Exp(-dt * damp);
                p.x += p.vx * dt; p.y += p.vy * dt;
                // Particles are clamped to the key bounds, and their velocity is turned back
                // inward.
                if (p.x < g.X0) { p.x = g.X0; p.vx = Math.Abs(p.vx); } if (p.x > g.X1) { p.x = g.X1; p.vx = -Math.Abs(p.vx); }
                if (p.y < g.Y0) { p.y = g.Y0; p.vy = Math.Abs(p.vy); } if (p.y > g.Y1) { p.y = g.Y1; p.vy = -Math.Abs(p.vy); }
            }
        }
        public override void Press(Key k, bool human, double at)
        {
            if (k == null) return;
            M.Add(new Mg { k = k, t = t });
            // At most three magnets are kept.
            if (M.Count > 3) M.RemoveAt(0);
        }
        public override RGB Field(double u, double v, Key k)
        {
            RGB rgb = default;
            double cool = 0;
            // cool is close to 1 near a magnet younger than 1 s and fades out by 1.4 s; it tints
            // particles toward WARMW.
            foreach (var m in M) { double age = t - m.t, d = Hyp(u - m.k.U, v - m.k.V); if (age < 1.4) cool = Math.Max(cool, Math.Exp(-d * d / 3) * (1 - Sm(1, 1.4, age))); }
            double f2 = 0;
            // Particle glow is summed only within a squared distance of 1.5, and the total is
            // capped at 1.3 below.
            foreach (var pl in ps) { double d = Sq(u - pl.x) + Sq(v - pl.y); if (d < 1.5) f2 += Math.Exp(-d / .16); }
            rgb = Add(rgb, Mix(ICE, WARMW, cool), Math.Min(1.3, f2) * 1.1);
            foreach (var m in M)
            {
                double age = t - m.t, d = Hyp(u - m.k.U, v - m.k.V);
                // The magnet key glows from 0.45 up to 0.8 while attracting, then fades out by 1.6
                // s, with a fast flicker throughout.
                if (m.k == k) { double power = age < 1 ? .45 + .35 * Sm(0, 1, age) : 1 - Sm(1, 1.6, age); rgb = Add(rgb, COR, power * (.9 + .1 * Math.Sin(t * 20))); }
                // Release shockwave: a ring expanding at 9 units per second between 1 and 1.7 s,
                // fading linearly.
                if (age > 1 && age < 1.7) rgb = Add(rgb, COR, .4 * Math.Exp(-Sq(d - (age - 1) * 9) / .35) * (1 - (age - 1) / .7));
            }
            return rgb;
        }
    }
}
