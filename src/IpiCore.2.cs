/*
 * Renders keyboard lighting effects in two ways. Simulations draw into a 320×180 canvas one fixed
 * tick at a time, and Sample reads that canvas onto keys through the per-key pixel lists built by
 * MakeStage. Frame keeps one Run per effect key in thread-local storage and advances its clock by
 * elapsed time times speed. It steps the Sim at 60 Hz and builds audio frames at most about 33
 * times a second, from a live raw-spectrum callback or from a synthesized demo spectrum, both
 * passed through an Analyser. BeatG turns the bass value of those frames into beat events. Starry
 * and AuroraRipple are stateless functions of time and key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DeviceBattery;

/// <summary>Keyboard lighting effects rendered on a 320×180 canvas and sampled onto the keys.</summary>
internal static class IpiCore
{
    // ───────────────────────────────── Color math ─────────────────────────────────
    private const int W = 320, H = 180;

    private const int NBins = 512; // frequency bins per analyser frame
    /// <summary>
    /// BinHz is the spacing between analyser bins. DbOffset is subtracted from raw levels in
    /// Analyser.Bytes to get dBFS, and DemoRaw adds it back so its levels land where it wants them.
    /// </summary>
    private const double BinHz = 43.06640625, DbOffset = 76.9;

    /// <summary>
    /// Each thread gets its own run table. The field has no initializer because a ThreadStatic
    /// initializer would only run on one thread, so Frame creates the table lazily instead.
    /// </summary>
    [ThreadStatic]
    private static Dictionary<string, Run>? runs;

    /// <summary>
    /// Components are on a 0–255 scale, as produced by Hex and Hsl, and are not rounded until
    /// Canvas.Put writes them.
    /// </summary>
    public readonly record struct C3(double R, double G, double B);

    /// <summary>
    /// Unpacks a 0xRRGGBB integer into 0–255 components, for example 0xFF9400 gives (255, 148, 0).
    /// </summary>
    private static C3 Hex(int v) => new(v >> 16 & 255, v >> 8 & 255, v & 255);

    /// <summary>
    /// Converts HSL to RGB, with hue in degrees and saturation and lightness in percent. Example:
    /// Hsl(0, 100, 50) gives q = 1 and p = 0. The R channel reads F(1/3) = q, so 255; G reads F(0)
    /// = p, so 0; B wraps to t = 2/3 and gets p, so 0. The result is pure red.
    /// </summary>
    private static C3 Hsl(double h, double s, double l) {
        // The double modulo wraps negative hues too, for example -30 becomes 330, and the division
        // maps the result to [0,1).
        var hue = ((h % 360 + 360) % 360) / 360;
        var sat = Math.Clamp(s / 100, 0, 1);
        var lit = Math.Clamp(l / 100, 0, 1);
        var q = lit < 0.5 ? lit * (1 + sat) : lit + sat - lit * sat;
        var p = 2 * lit - q;
        // The arguments range from -1/3 to 4/3, so a single wrap in either direction brings t into
        // [0,1] before the piecewise ramp.
        static double F(double c, double p, double q) {
            var t = c;
            if (t < 0) { t += 1; }
            if (t > 1) { t -= 1; }
            if (t < 1 / 6.0) { return p + (q - p) * 6 * t; }
            if (t < 0.5) { return q; }
            if (t < 2 / 3.0) { return p + (q - p) * (2 / 3.0 - t) * 6; }
            return p;
        }
        return new(F(hue + 1 / 3.0, p, q) * 255, F(hue, p, q) * 255, F(hue - 1 / 3.0, p, q) * 255);
    }

    private static double Rnd(double v) => Math.Round(v, MidpointRounding.AwayFromZero); // JS Math.round

    /// <summary>Deterministic xorshift RNG.</summary>
    public sealed class Rng(ulong seed)
    {
        private ulong s = seed;

        /// <summary>
        /// Applies the 13/7/17 xorshift steps, then keeps the top 53 bits and divides by 2^53, so
        /// results lie in [0,1).
        /// </summary>
        public double Next() {
            s ^= s << 13;
            s ^= s >> 7;
            s ^= s << 17;
            return (s >> 11) / 9007199254740992.0;
        }
    }

    // ───────────────────────────────────────────── Canvas ─────────────────────────────────────────────
    /// <summary>320×180 source canvas. Colours as doubles, components rounded on every write.</summary>
    public sealed class Canvas
    {
        /// <summary>
        /// Planar channel arrays indexed y * W + x. Every write goes through Put and so is rounded;
        /// FillAll with c = 0–255 and a ≤ 1 holds values in 0–255.
        /// </summary>
        public readonly double[] R = new double[W * H], G = new double[W * H], B = new double[W * H];

        /// <summary>
        /// With lighter set, the colour is added at alpha a and clamped at 255. Otherwise it blends
        /// over the pixel: R = 100, c.R = 200, a = 0.25 gives 125. Because every write rounds,
        /// repeated low-alpha blends stall short of the target. A gap of 3 at a = 1/7.5 adds 0.4,
        /// which rounds away.
        /// </summary>
        private void Put(int i, C3 c, double a, bool lighter) {
            if (lighter) {
                R[i] = Math.Min(255, Rnd(R[i] + c.R * a));
                G[i] = Math.Min(255, Rnd(G[i] + c.G * a));
                B[i] = Math.Min(255, Rnd(B[i] + c.B * a));
            } else {
                R[i] = Rnd(R[i] + (c.R - R[i]) * a);
                G[i] = Rnd(G[i] + (c.G - G[i]) * a);
                B[i] = Rnd(B[i] + (c.B - B[i]) * a);
            }
        }

        /// <summary>
        /// Calling with a below 1 fades the whole canvas toward c by that fraction.
        /// </summary>
        public void FillAll(C3 c, double a = 1) {
            for (var i = 0; i < W * H; i++) { Put(i, c, a, false); }
        }

        /// <summary>
        /// Negative widths or heights are swapped into place, which lets PartySim draw bars upward
        /// with a negative height. Edge pixels are blended with alpha scaled by their covered
        /// fraction ox * oy, so x = 0.5 with w = 1 gives pixels 0 and 1 half alpha each. When
        /// given, col supplies the colour per column index in place of c.
        /// </summary>
        public void FillRect(double x, double y, double w, double h, C3 c, double a = 1, bool lighter = false, Func<int, C3>? col = null) {
            var x0 = x; var x1 = x + w;
            var y0 = y; var y1 = y + h;
            if (x1 < x0) { (x0, x1) = (x1, x0); }
            if (y1 < y0) { (y0, y1) = (y1, y0); }
            var ix0 = Math.Max(0, (int)Math.Floor(x0));
            // Ceiling minus one gives the last pixel the span enters. A zero-width span such as x0
            // = x1 = 5 yields ix0 = 5 and ix1 = 4, so the check below returns early.
            var ix1 = Math.Min(W - 1, (int)Math.Ceiling(x1) - 1);
            var iy0 = Math.Max(0, (int)Math.Floor(y0));
            var iy1 = Math.Min(H - 1, (int)Math.Ceiling(y1) - 1);
            if (ix0 > ix1 || iy0 > iy1 || a <= 0) { return; }
            for (var yy = iy0; yy <= iy1; yy++) {
                var oy = Math.Min(yy + 1, y1) - Math.Max(yy, y0);
                if (oy <= 0) { continue; }
                for (var xx = ix0; xx <= ix1; xx++) {
                    var ox = Math.Min(xx + 1, x1) - Math.Max(xx, x0);
                    if (ox <= 0) { continue; }
                    Put(yy * W + xx, col != null ? col(xx) : c, a * ox * oy, lighter);
                }
            }
        }

        /// <summary>
        /// The lines are centred on the rectangle edges. The top and bottom strips span the full
        /// width plus lw, and the side strips fill only the gap between them, so corners are
        /// blended once. A rectangle smaller than lw in either size becomes one filled square, such
        /// as the 15×15 block of a new PartySim ring.
        /// </summary>
        public void StrokeRect(double x, double y, double w, double h, double lw, C3 c, double a) {
            var h2 = lw / 2;
            if (w < lw || h < lw) { FillRect(x - h2, y - h2, w + lw, h + lw, c, a); return; }
            FillRect(x - h2, y - h2, w + lw, lw, c, a);
            FillRect(x - h2, y + h - h2, w + lw, lw, c, a);
            FillRect(x - h2, y + h2, lw, h - lw, c, a);
            FillRect(x + w - h2, y + h2, lw, h - lw, c, a);
        }

        /// <summary>
        /// Each pixel's coverage is rad + 0.5 minus the distance from its centre, clamped to 0–1.
        /// Pixels within rad - 0.5 get full colour, and the edge fades over about one pixel. The
        /// bounding box is clipped to the canvas.
        /// </summary>
        public void FillCircle(double cx, double cy, double rad, C3 c, bool lighter) {
            if (rad <= 0) { return; }
            var x0 = Math.Max(0, (int)Math.Floor(cx - rad));
            var x1 = Math.Min(W - 1, (int)Math.Ceiling(cx + rad));
            var y0 = Math.Max(0, (int)Math.Floor(cy - rad));
            var y1 = Math.Min(H - 1, (int)Math.Ceiling(cy + rad));
            for (var yy = y0; yy <= y1; yy++) {
                for (var xx = x0; xx <= x1; xx++) {
                    var d = Math.Sqrt((xx + 0.5 - cx) * (xx + 0.5 - cx) + (yy + 0.5 - cy) * (yy + 0.5 - cy));
                    var cov = Math.Clamp(rad + 0.5 - d, 0, 1);
                    if (cov > 0) { Put(yy * W + xx, c, cov, lighter); }
                }
            }
        }
    }

    // ───────────────────────────────────────────── Stage ─────────────────────────────────────────────
    /// <summary>The configured stage: the source canvas samples through it onto the device keys.</summary>
    public sealed class Stage
    {
        /// <summary>
        /// N is the key count and Idx holds, per key, the canvas pixel indices it samples. Frame
        /// rebuilds a run whenever Tag differs from the stage the Sim was made with.
        /// </summary>
        public int N;
        public int[][] Idx = [];
        public string Tag = "";
    }

    /// <summary>
    /// Maps each analyser bin to one of 64 log-spaced raw bands spanning 25 Hz up to 25 × 640 = 16
    /// kHz. Below 25 Hz maps to band 0, and bins at or above 16 kHz get -1, meaning extrapolated.
    /// Example: k = 10 is about 430.7 Hz, and ln(17.23) / ln(640) × 64 ≈ 28.2, giving band 28.
    /// </summary>
    private static readonly int[] BinRaw = Enumerable.Range(0, NBins).Select(k => {
        var f = k * BinHz;
        return f >= 16000 ? -1 : f < 25 ? 0 : Math.Min(63, (int)(Math.Log(f / 25) / Math.Log(640) * 64));
    }).ToArray();

    /// <summary>
    /// Octaves above 16 kHz, and 0 below. Bytes lowers each extrapolated bin by 40 dB per octave
    /// from the top raw band.
    /// </summary>
    private static readonly double[] BinOct = Enumerable.Range(0, NBins).Select(k => Math.Max(0, Math.Log2(k * BinHz / 16000))).ToArray();

    /// <summary>
    /// Palette components are 0–1 fractions, the same scale as the key colours that Sample and
    /// AuroraRipple return.
    /// </summary>
    private static readonly RGB[] StarPal = [new RGB(1, 0.42, 0.76), new RGB(0.3, 0.92, 1), new RGB(0.7, 0.45, 1), new RGB(0.42, 1, 0.58), new RGB(1, 0.63, 0.3), new RGB(1, 0.88, 0.38), new RGB(0.42, 0.62, 1)];
    private static readonly RGB[] AuroraPal = [new RGB(0.2, 0.35, 1), new RGB(0.55, 0.3, 1), new RGB(1, 0.4, 0.78), new RGB(0.22, 0.88, 1)];
    private static readonly RGB[] RipplePal = [new RGB(0.92, 0.95, 1), new RGB(1, 0.5, 0.85), new RGB(0.4, 1, 0.95), new RGB(0.75, 0.55, 1), new RGB(1, 0.85, 0.45), new RGB(0.5, 1, 0.62)];

    /// <summary>Stage geometry — the nearest-neighbour key→pixel map.</summary>
    public static Stage MakeStage((double Cx, double Cy, double W, double H, int Idx)[] keys, string tag) {
        // The scale s fits the layout width plus 0.76 key pitch into 640/3 ≈ 213.3 pixels and
        // centres it on (160, 90). Example: a 300-unit-wide layout with pitch 19 gives s ≈ 213.3 /
        // 314.4 ≈ 0.678.
        var st = new Stage { N = keys.Length, Tag = tag };
        if (keys.Length == 0) { return st; }
        var wds = keys.Select(k => k.H).OrderBy(v => v).ToArray();
        // Only KeyPitch uses this median height, as its minimum spacing for a key pair.
        var kh = wds[wds.Length / 2];  // median key height
        var pitch = KeyPitch(keys, kh);
        var x0 = keys.Min(k => k.Cx - k.W / 2);
        var x1 = keys.Max(k => k.Cx + k.W / 2);
        var y0 = keys.Min(k => k.Cy - k.H / 2);
        var y1 = keys.Max(k => k.Cy + k.H / 2);
        var s = 640.0 / 3 / (x1 - x0 + 0.76 * pitch);
        var mx = (x0 + x1) / 2;
        var my = (y0 + y1) / 2;
        var keyPx = keys.Select(k => {
            var cx = 160 + (k.Cx - mx) * s;
            var cy = 90 + (k.Cy - my) * s;
            // Key size in whole pixels, clamped to 1–20. The 1e-7 keeps a product such as
            // 2.9999999 from flooring to 2.
            var kw = Math.Clamp(Math.Floor(k.W * s + 1e-7), 1, 20);
            var kh_ = Math.Clamp(Math.Floor(k.H * s + 1e-7), 1, 20);
            // A key one pixel square in both directions samples only the pixel under its centre.
            if (kw == 1 && kh_ == 1) { return CenterPixel(ref cx, ref cy); }
            // Larger keys: the covered pixels nearest the key centre (at most 400).
            var l = cx - kw / 2;
            var r = cx + kw / 2;
            var t = cy - kh_ / 2;
            var b = cy + kh_ / 2;
            var ix0 = Math.Max(0, (int)Math.Floor(l));
            var ix1 = Math.Min(W - 1, (int)Math.Ceiling(r) - 1);
            var iy0 = Math.Max(0, (int)Math.Floor(t));
            var iy1 = Math.Min(H - 1, (int)Math.Ceiling(b) - 1);
            if (ix0 > ix1 || iy0 > iy1) { return CenterPixel(ref cx, ref cy); }
            var list = new List<(int Px, double D)>();
            for (var y = iy0; y <= iy1; y++) {
                for (var xx = ix0; xx <= ix1; xx++) {
                    double px = xx + 0.5, py = y + 0.5;
                    // A pixel belongs to the key only if its centre lies in the half-open box (l,
                    // r] × (t, b].
                    if (px <= l || px > r || py <= t || py > b) { continue; }
                    list.Add((y * W + xx, (px - cx) * (px - cx) + (py - cy) * (py - cy)));
                }
            }
            if (list.Count == 0) { return CenterPixel(ref cx, ref cy); }
            // Sorting by distance puts the pixels nearest the centre first, and these win
            // brightness ties in Sample.
            return list.OrderBy(c => c.D).Take(400).Select(c => c.Px).ToArray();
        }).ToArray();
        st.Idx = keyPx;
        return st;
    }

    /// <summary>Horizontal key pitch: the spacing of a known key pair, else the median key width.</summary>
    private static double KeyPitch((double Cx, double Cy, double W, double H, int Idx)[] keys, double kh) {
        // Tries fixed key-index pairs in order. The first pair whose keys are both present and
        // more than half a key height apart horizontally gives the pitch. Otherwise the median key
        // width × 1.05 is used, never less than 1.
        foreach (var (first, second) in new[] { (20, 26), (4, 22), (29, 27), (30, 31) }) {
            var ia = Array.FindIndex(keys, k => k.Idx == first);
            var ib = Array.FindIndex(keys, k => k.Idx == second);
            if (ia >= 0 && ib >= 0 && Math.Abs(keys[ib].Cx - keys[ia].Cx) > kh * 0.5) {
                return Math.Abs(keys[ib].Cx - keys[ia].Cx);
            }
        }
        var wds = keys.Select(k => k.W).OrderBy(v => v).ToArray();
        return Math.Max(1, wds[wds.Length / 2] * 1.05);
    }

    /// <summary>
    /// Returns an empty list when the centre falls outside the canvas, so that key samples as
    /// black.
    /// </summary>
    private static int[] CenterPixel(ref double cx, ref double cy) {
        var px = (int)Math.Floor(cx);
        var py = (int)Math.Floor(cy);
        return px >= 0 && px < W && py >= 0 && py < H ? [py * W + px] : [];
    }

    // ───────────────────────────────────────────── Frames ─────────────────────────────────────────────
    private static double[] DemoRaw(double t) {
        var music = AudioMeter.Demo(t);
        var raw = new double[64];
        for (var i = 0; i < 64; i++) {
            var f = 25 * Math.Pow(640, (i + 0.5) / 64);
            var pos = Math.Log(Math.Max(40, f) / 40) / Math.Log(350);
            raw[i] = DbOffset - 81 + 52 * music.Band(pos);
        }
        return raw;
    }

    /// <summary>Advances the effect for <paramref name="key"/> in fixed 60 Hz ticks and returns the key colours.</summary>
    public static RGB[] Frame(string key, double now, double speed, Stage st, Func<double[]> raw, Func<Stage, Sim> make) {
        var live = AudioMeter.LiveThread;
        runs ??= new Dictionary<string, Run>();
        if (runs.TryGetValue(key, out var run)) {
            // The run is discarded when the stage tag changed, the clock went backward, or more
            // than 0.5 s passed since the last call.
            if (run.Sim.St.Tag != st.Tag || now < run.Now || now - run.Now > 0.5) { run = null; }
        }
        if (run == null) {
            // A demo run starts its tick clock 1.5 s behind, so the first call runs 90 warm-up
            // ticks. A live run starts at now and steps nothing until time passes.
            var start = live ? now : now - 1.5;
            run = new Run { Sim = make(st), Now = now, SimT = now, TickT = start, NextAudio = start };
            runs[key] = run;
        }
        // Sim time advances by elapsed real time times speed, with speed floored at 0.05, and
        // TickT chases it in 1/60 s steps.
        run.SimT += (now - run.Now) * Math.Max(0.05, speed);
        run.Now = now;
        // The live callback is read once per call, and every tick in the call shares that
        // spectrum.
        var liveRaw = live && run.Sim.WantsAudio ? raw() : null;
        var ticks = 0;
        // At most 120 ticks run per call. If the cap is hit, the remaining backlog is dropped by
        // jumping TickT to SimT.
        while (run.TickT + 1 / 60.0 <= run.SimT && ticks < 120) {
            run.TickT += 1 / 60.0;
            ticks++;
            if (run.Sim.WantsAudio && run.TickT >= run.NextAudio) {
                // Audio frames are spaced at least 1/33 s apart. When ticks fall behind, NextAudio
                // resets to the current tick instead of producing a burst. Ticks between updates
                // get the same frame again.
                run.NextAudio = Math.Max(run.NextAudio + 1 / 33.0, run.TickT);
                var bytes = run.An.Bytes(live ? liveRaw! : DemoRaw(run.TickT));
                // Bass is the sum of the first six bytes divided by 6 × 255, so it lies in 0–1.
                run.Frame = new AudioFrame(run.TickT * 1000, bytes.Take(6).Sum() / 1530, bytes);
            }
            run.Sim.Step(run.TickT * 1000, run.Frame);
        }
        if (ticks == 120) { run.TickT = run.SimT; }
        // When no tick ran, the previous Out array is returned unchanged.
        if (ticks > 0) { run.Sim.Sample(); }
        return run.Sim.Out;
    }

    /// <summary>
    /// Per-effect-key state. An keeps its smoothed magnitudes across calls, so spectra carry over
    /// between audio frames.
    /// </summary>
    private sealed class Run
    {
        public Sim Sim = null!;
        public double Now;
        public double SimT;
        public double TickT;
        public double NextAudio;
        public AudioFrame? Frame;
        public readonly Analyser An = new();
    }

    // ───────────────────────────────────────────── Per-key effects ─────────────────────────────────────────────
    private static double Hash(int a, int b) {
        var h = a * 374761393 + b * 668265263;
        h = (h ^ (h >>> 13)) * 1274126177;
        return (uint)(h ^ (h >>> 16)) / 4294967295.0;
    }

    /// <summary>Each key twinkles on its own random period in a random palette colour.</summary>
    public static RGB Starry(double t, int slot) {
        // Each slot gets a period of 2.8–5.4 s and a random phase. Each cycle picks its own lit
        // fraction, 0.55–0.85, and its own colour.
        var period = 2.8 + 2.6 * Hash(slot, 11);
        var phase = t / period + Hash(slot, 12) * 7;
        var cycle = Math.Floor(phase);
        var frac = phase - cycle;
        var ci = (int)cycle;
        var on = 0.55 + 0.3 * Hash(slot, ci * 3 + 1);
        if (frac >= on) { return RGB.Black; }
        // A sin² envelope over the lit part peaks halfway: with on = 0.7, frac = 0.35 gives full
        // brightness.
        var lvl = Math.Pow(Math.Sin(Math.PI * frac / on), 2);
        return StarPal[Math.Min(StarPal.Length - 1, (int)(Hash(slot, ci * 3 + 2) * StarPal.Length))].Scale(lvl);
    }

    /// <summary>
    /// The position u wraps to [0,1) and spreads across the palette. Neighbouring colours are
    /// blended with a smoothstep, and the last entry blends back to the first.
    /// </summary>
    private static RGB Cyc(RGB[] p, double u) {
        var pos = (u - Math.Floor(u)) * p.Length;
        var frac = pos - Math.Floor(pos);
        var ease = frac * frac * (3 - 2 * frac);
        var i = (int)pos % p.Length;
        return RGB.Lerp(p[i], p[(i + 1) % p.Length], ease);
    }

    /// <summary>Drifting aurora bands with expanding ripples and occasional per-key sparks.</summary>
    public static RGB AuroraRipple(double t, int slot, double x, double y) {
        var w1 = Math.Sin(x * 2.3 + t * 0.21 + Math.Sin(y * 2 - t * 0.13) * 1.4);
        var w2 = Math.Sin(x * 1.3 - y * 1.9 - t * 0.17);
        var c = Cyc(AuroraPal, 0.2 * w1 + 0.14 * w2 + x * 0.6 + t * 0.03);
        // The base brightness ranges from 0.47 to 0.81 before ripples and sparks are added.
        var lvl = 0.55 + 0.18 * (w1 * 0.5 + 0.5) + 0.08 * w2;
        var r = c.R * lvl;
        var g = c.G * lvl;
        var b = c.B * lvl;
        // A new ripple starts every 0.8 s and lives 2.4 s, so at most three are alive. The loop
        // checks the current ripple and the two before it.
        var wave = (int)Math.Floor(t / 0.8);
        for (var j = 0; j < 3; j++) {
            var id = wave - j;
            var age = t - id * 0.8;
            if (age < 0 || age >= 2.4) { continue; }
            var ox = 0.05 + 0.9 * Hash(id, 31);
            var oy = 0.15 + 0.7 * Hash(id, 32);
            var d = Math.Sqrt((x - ox) * 2.7291666666666665 * (x - ox) * 2.7291666666666665 + (y - oy) * (y - oy));
            var front = age * 0.55;
            // A Gaussian ring of width 0.09 around a front that grows 0.55 per second, fading as
            // the ripple ages.
            var amp = Math.Exp(-Math.Pow((d - front) / 0.09, 2)) * Math.Pow(1 - age / 2.4, 1.2) * 1.1;
            var rc = RipplePal[Math.Min(RipplePal.Length - 1, (int)(Hash(id, 33) * RipplePal.Length))];
            r += rc.R * amp;
            g += rc.G * amp;
            b += rc.B * amp;
        }
        var z = t * 1.1 + Hash(slot, 41) * 50;
        var zi = Math.Floor(z);
        var zf = z - zi;
        var k = (int)zi;
        // Each slot has a 6% chance per integer step of z, about 0.91 s, to spark. A spark rises
        // over the first 1/20 of the step and then decays exponentially.
        if (Hash(slot, k + 977) < 0.06) {
            var spark = Math.Exp(-zf * 4.5) * Math.Min(1, zf * 20);
            var sc = RipplePal[Math.Min(RipplePal.Length - 1, (int)(Hash(slot, k + 31) * RipplePal.Length))];
            r += sc.R * spark;
            g += sc.G * spark;
            b += sc.B * spark;
        }
        return new RGB(Math.Min(1, r), Math.Min(1, g), Math.Min(1, b));
    }

    // ───────────────────────────────────────────── Analyser ─────────────────────────────────────────────
    public sealed class Analyser
    {
        /// <summary>
        /// Smoothed linear magnitude per bin, kept across calls: 0.6 of the old value plus 0.4 of
        /// the new one.
        /// </summary>
        private readonly double[] mag = new double[NBins];

        public double[] Bytes(double[] raw) {
            // A non-empty raw array needs at least 64 entries, because of raw[63] and band indices
            // up to 63. Empty or near-silent input becomes -400 dBFS, which lets the smoothed
            // magnitudes decay. Bytes map -85 dB to 0 and -25 dB to 255, so a steady -29 dBFS
            // settles at 4.25 × 56 = 238.
            var noData = raw.Length == 0 || raw.Max() <= -119;
            var topDc = raw.Length == 0 ? -120 : raw[63];
            var bytes = new double[NBins];
            for (var k = 0; k < NBins; k++) {
                var dbFs = noData ? -400 : (BinRaw[k] >= 0 ? raw[BinRaw[k]] : topDc - 40 * BinOct[k]) - DbOffset;
                mag[k] = 0.6 * mag[k] + 0.4 * Math.Pow(10, dbFs / 20);
                var db = mag[k] > 0 ? 20 * Math.Log10(mag[k]) : -1000;
                bytes[k] = Math.Clamp(Math.Floor(4.25 * (db + 85)), 0, 255);
            }
            return bytes;
        }
    }

    // ───────────────────────────────────────────── Sims ─────────────────────────────────────────────
    public sealed record AudioFrame(double Time, double Bass, double[] Bytes);

    /// <summary>Adaptive bass-onset detector with re-arm hysteresis.</summary>
    public sealed class BeatG
    {
        /// <summary>
        /// Merge, in ms, is both the window for the bass floor average and the minimum gap between
        /// reported beats.
        /// </summary>
        private const double Merge = 116.69000000000001;

        private readonly List<(double T, double V)> samples = [];
        private double lastT = double.NegativeInfinity, lastHit = double.NegativeInfinity;
        private bool armed = true;
        private double? prev, prev2, prevFloor;

        /// <param name="l">Sensitivity 0–100 (default 50).</param>
        public bool Detect(double u, double bass, double l = 50) {
            if (!double.IsFinite(u) || u <= lastT || !double.IsFinite(bass)) { return false; }
            if (u - lastT > 250) {
                samples.Clear();
                prev = prev2 = prevFloor = null;
                lastHit = double.NegativeInfinity;
                armed = true;
            }
            lastT = u;
            var cur = Math.Clamp(bass, 0, 1);
            var cutoff = u - Merge;
            while (samples.Count > 0 && samples[0].T < cutoff) { samples.RemoveAt(0); }
            var cnt = samples.Count;
            var floor = cnt == 0 ? 0 : samples.Sum(e => e.V) / cnt;
            var unit = 0.025 * Math.Pow(1.35, (100 - Math.Clamp(l, 0, 100)) / 30);
            // When bass rose over the last two samples, the lower of the current and previous
            // floors is used, so a floor lifted by the rise itself cannot hide the onset.
            var peak = prev != null && prev2 != null && prev > prev2 && cur > prev && prevFloor != null ? Math.Min(floor, prevFloor.Value) : floor;
            var flux = cur - peak;
            // After a transient, the detector re-arms only once flux falls to half the threshold.
            if (!armed && flux <= unit * 0.5) { armed = true; }
            var trans = flux >= unit;
            var hist = cnt >= 2;
            var far = u - lastHit > Merge;
            var beat = hist && armed && far && trans;
            samples.Add((u, cur));
            if (beat) { lastHit = u; }
            // Any transient with history disarms the detector, even one suppressed by the Merge
            // gap.
            if (hist && trans) { armed = false; }
            prev2 = prev;
            prev = cur;
            prevFloor = floor;
            return beat;
        }
    }

    /// <summary>Simulation base: renders into the 320×180 canvas, then samples the stage (strongest key pixel).</summary>
    public abstract class Sim(Stage st)
    {
        public readonly Stage St = st;
        protected readonly Canvas Cv = new();
        /// <summary>
        /// The fixed seed makes each new Sim replay the same random sequence.
        /// </summary>
        protected readonly Rng Rand = new(0x9E3779B97F4A7C15);
        public RGB[] Out = new RGB[st.N];

        public virtual bool WantsAudio => false;

        public abstract void Step(double ms, AudioFrame? audio);

        /// <summary>
        /// For each key, takes the pixel with the highest maximum channel; on equal brightness, the
        /// one with larger chroma wins. Only a strictly better pixel replaces the current one, so
        /// earlier pixels, nearest the key centre, win exact ties. A key with no pixels gets black.
        /// Output is scaled to 0–1.
        /// </summary>
        public void Sample() {
            for (var ii = 0; ii < St.N; ii++) {
                var best = -1;
                foreach (var px in St.Idx[ii]) {
                    if (best < 0) { best = px; continue; }
                    // Brightest pixel wins; on a tie the more saturated one.
                    var v = Math.Max(Cv.R[px], Math.Max(Cv.G[px], Cv.B[px]));
                    var bv = Math.Max(Cv.R[best], Math.Max(Cv.G[best], Cv.B[best]));
                    var chroma = v - Math.Min(Cv.R[px], Math.Min(Cv.G[px], Cv.B[px])) - (bv - Math.Min(Cv.R[best], Math.Min(Cv.G[best], Cv.B[best])));
                    if ((v == bv ? chroma : v - bv) > 0) { best = px; }
                }
                Out[ii] = best < 0 ? RGB.Black : new RGB(Cv.R[best] / 255, Cv.G[best] / 255, Cv.B[best] / 255);
            }
        }
    }

    // ───────────────────── Static channels ─────────────────────
    private static readonly C3 SaiyBg = Hex(0x302E00), SaiyC1 = Hex(0xD6FF00), SaiyC2 = Hex(0xFFFFFF);

    /// <summary>A panel of random colour sweeps in from each edge in turn.</summary>
    public sealed class SideSim(Stage st) : Sim(st)
    {
        private bool started;
        private int hueSel;
        private double[] hues = [360, 180];
        private int nextDir;
        private (int Dir, double Size)? panel;

        public override void Step(double ms, AudioFrame? audio) {
            if (!started) {
                Cv.FillAll(Hsl(Rand.Next() * 360, Rand.Next() * 100, Rand.Next() * 100), 1);
                started = true;
            }
            if (panel == null) {
                hueSel = hueSel == 0 ? 1 : 0;
                var h1 = Rand.Next() * 360;
                var h2 = Rand.Next() * 360;
                while (Math.Abs(h2 - h1) < 60) { h2 = Rand.Next() * 360; }
                hues = [h1, h2];
                var d = nextDir % 4;
                nextDir = (nextDir + 1) % 4;
                // Directions cycle 0, 1, 2, 3. Size starts at the full extent for that direction:
                // W for 1 and 3, H for 0 and 2.
                panel = (d, d is 1 or 3 ? W : H);
            }
            var pn = panel.Value;
            var col = Hsl(hues[hueSel], 100, 50);
            switch (pn.Dir) {
                case 3: Cv.FillRect(0, 0, W - pn.Size, H, col); break; // vertical: from the left edge
                case 1: Cv.FillRect(pn.Size, 0, W - pn.Size, H, col); break; // vertical: from the right edge
                case 0: Cv.FillRect(0, 0, W, H - pn.Size, col); break; // horizontal: from the top edge
                default: Cv.FillRect(0, pn.Size, W, H - pn.Size, col); break; // horizontal: from the bottom edge
            }
            // The covered region grows by 5 pixels per tick. The tick that draws at Size 0 covers
            // the whole canvas and clears the panel, so a vertical sweep takes 65 ticks and a
            // horizontal one 37.
            panel = pn.Size == 0 ? ((int Dir, double Size)?)null : (pn.Dir, Math.Max(0, pn.Size - 5));
        }
    }

    /// <summary>
    /// Each tick repaints the background and two bands that climb 15 pixels, wrapping to 180 after
    /// passing -100. While fewer than 50 squares exist, one new square spawns above the top per
    /// tick. Squares fall 15 pixels per tick and are removed below 250.
    /// </summary>
    public sealed class SaiyanSim(Stage st) : Sim(st)
    {
        private readonly List<(double X, double Y, int Col)> sq = [];
        private double ty = 180;

        public override void Step(double ms, AudioFrame? audio) {
            Cv.FillAll(SaiyBg);
            Cv.FillRect(0, ty - 20, 320, 40, SaiyC1, 7 / 15.0);
            Cv.FillRect(0, ty + 20, 320, 40, SaiyC2, 7 / 15.0);
            ty -= 15;
            if (ty < -100) { ty = 180; }
            if (sq.Count < 50) {
                var x = Rand.Next() * 320;
                var y = Rand.Next() * -50;
                sq.Add((x, y, (int)Rnd(Rand.Next())));
            }
            // Iterating backward lets RemoveAt drop a square without skipping the next one.
            for (var i = sq.Count - 1; i >= 0; i--) {
                var q = sq[i];
                Cv.FillRect(q.X, q.Y, 10, 10, q.Col == 1 ? SaiyC1 : SaiyC2);
                q.Y += 15;
                sq[i] = q;
                if (q.Y > 250) { sq.RemoveAt(i); }
            }
        }
    }

    private static readonly C3 BrimBg = Hex(0x511500);
    private static readonly C3[] BrimCs = [Hex(0xFF2D00), Hex(0xFF9400)];

    /// <summary>
    /// Trails come from fading the whole canvas toward the background at alpha 1/7.5 each tick.
    /// Particles spawn in pairs, one from above and one from below, until there are 200, and each
    /// grows by random amounts until its size reaches 20 or more.
    /// </summary>
    public sealed class BrimSim(Stage st) : Sim(st)
    {
        private bool started;
        private readonly List<P> ps = [];

        /// <summary>
        /// Returns a random magnitude in [0,1) with a random sign, taken from rounding another draw
        /// to 0 or 1.
        /// </summary>
        private double O() => Rand.Next() * (Rnd(Rand.Next()) != 0 ? 1 : -1);

        private P Make(bool initial, bool upward) {
            var x = Rand.Next() * 320;
            var y = initial ? Rand.Next() * 180 : upward ? 180 + Rand.Next() * 50 : Rand.Next() * -50;
            var sx = O();
            var sy = O();
            return new P { X = x, Y = y, Sx = sx, Sy = sy, Rad = 1, Ci = (int)Math.Floor(Rand.Next() * 2), Dir = upward ? -1 : 1, Grows = initial };
        }

        public override void Step(double ms, AudioFrame? audio) {
            if (!started) {
                for (var i = 0; i < 30; i++) {
                    ps.Add(Make(true, false));
                    ps.Add(Make(true, true));
                }
                Cv.FillAll(BrimBg, 1.0 / 7.5);
                started = true;
            }
            Cv.FillAll(BrimBg, 1.0 / 7.5);
            if (ps.Count < 200) {
                ps.Add(Make(false, false));
                ps.Add(Make(false, true));
            }
            foreach (var p in ps) {
                Cv.FillRect(p.X, p.Y, p.Rad, p.Rad, BrimCs[p.Ci], 2.0 / 3.0);
                // Vertical motion is Sx × 10 in the direction Dir, and horizontal drift subtracts
                // Sy.
                p.Y += p.Dir * p.Sx * 10;
                p.X -= p.Sy;
                if (p.Rad < 20) { p.Rad += Rand.Next() * 0.75; }
            }
            ps.RemoveAll(p => p.X < -50 || p.X > 400 || p.Y < -50 || p.Y > 280);
        }

        private sealed class P
        {
            public double X, Y, Sx, Sy, Rad;
            public int Ci;
            public double Dir;
            public bool Grows;
        }
    }

    /// <summary>
    /// Each detected beat adds a ring at size 0 and opacity 50, keeping at most 16 by dropping the
    /// oldest. Rings grow 8 pixels and lose 1 opacity per tick, lasting 50 ticks, and take their
    /// hue from their size.
    /// </summary>
    public sealed class PartySim(Stage st) : Sim(st)
    {
        private readonly BeatG beat = new();
        private readonly List<(double R, double Opa)> rings = [];
        private double bar;

        public override bool WantsAudio => true;

        public override void Step(double ms, AudioFrame? s) {
            Cv.FillAll(new C3(0, 0, 0));
            if (s == null) { return; }
            if (beat.Detect(s.Time, s.Bass, 50)) {
                if (rings.Count >= 16) { rings.RemoveAt(0); }
                rings.Add((0, 50));
            }
            for (var i = rings.Count - 1; i >= 0; i--) {
                var r = rings[i].R;
                var o = rings[i].Opa;
                Cv.StrokeRect(160 - r / 2, 90 - r / 2, r, r, 15, Hsl(Math.Floor(r) % 360, 100, 50), Math.Max(0, o / 50));
                r += 8;
                o -= 1;
                rings[i] = (r, o);
                if (o <= 0 || r > 400) { rings.RemoveAt(i); }
            }
            var bytes = s.Bytes;
            var n = Math.Min(32, bytes.Length);
            double mx = 0, ms2 = 0;
            for (var j = 0; j < n; j++) {
                var v = bytes[j];
                if (v > mx) { mx = v; }
                ms2 += v * v;
            }
            // The level mixes the RMS and the peak of the first 32 bytes. All bytes at 128 give a
            // target of about 0.538 × 1.15 × 320 ≈ 198 pixels.
            var avg = 0.6 * (n > 0 ? Math.Sqrt(ms2 / n) : 0) + 0.4 * mx;
            var target = Math.Min(1, Math.Pow(avg / 255, 0.9) * 1.15) * W;
            // The bar jumps up to a higher target at once but falls by 32% of the gap per tick:
            // from 200 toward 0, the next width is 136.
            bar = target > bar ? target : bar + (target - bar) * 0.32;
            if (bar > 0) {
                Cv.FillRect(0, 0, bar, 30, new C3(0, 0, 0), 1, false, px => {
                    var pos = (px + 0.5) / W * 6;
                    var seg = Math.Min(5, (int)pos);
                    var frac = pos - seg;
                    var c0 = Hsl(seg * 60, 100, 50);
                    var c1 = Hsl((seg + 1) * 60, 100, 50);
                    return new C3(c0.R + (c1.R - c0.R) * frac, c0.G + (c1.G - c0.G) * frac, c0.B + (c1.B - c0.B) * frac);
                });
            }
            // Spectrum bars mirror out from the centre at the bottom edge, and their negative
            // height draws upward. With n = 32, each bar is 5 pixels wide and bar j starts 5j
            // pixels from the centre.
            for (var j = 0; j < n; j++) {
                var barH = bytes[j] / 255 * 45;
                var w = Math.Max(1, Math.Ceiling(160.0 / n));
                var o = Math.Floor(j * 320.0 / 2 / n);
                var col = Hsl(255.0 / n * j, 100, 50);
                Cv.FillRect(160 + o, 180, w, -barH, col);
                Cv.FillRect(160 - o - w, 180, w, -barH, col);
            }
        }
    }

    /// <summary>
    /// Each beat adds a white flash at strength 1, which blends over the canvas and drops 0.05 per
    /// tick, lasting 20 ticks. Circle pairs are then added with the lighter blend, spreading from
    /// the centre with hue falling from 255 to 0.
    /// </summary>
    public sealed class PrismSim(Stage st) : Sim(st)
    {
        private readonly BeatG beat = new();
        private readonly List<double> flashes = [];

        public override bool WantsAudio => true;

        public override void Step(double ms, AudioFrame? s) {
            Cv.FillAll(new C3(0, 0, 0));
            if (s == null) { return; }
            if (beat.Detect(s.Time, s.Bass, 50)) {
                flashes.Add(1);
            }
            for (var i = 0; i < flashes.Count; i++) {
                Cv.FillAll(new C3(255, 255, 255), Math.Max(0, flashes[i]));
                flashes[i] -= 0.05;
            }
            // All flashes fade at the same rate and are added in order, so the expired ones are
            // always at the front.
            while (flashes.Count > 0 && flashes[0] <= 0) { flashes.RemoveAt(0); }
            var bytes = s.Bytes;
            var n = Math.Min(64, bytes.Length);
            for (var i = 0; i < n; i++) {
                // Samples evenly spaced bins, every 8th bin for 512 bytes. The circle radius is
                // half of the byte / 255 × 108.
                var v = bytes[i * bytes.Length / n] / 255 * H * 0.6;
                var f = n <= 1 ? 0 : (double)i / (n - 1);
                var h = Hsl(255 - 255 * f, 100, 50);
                var off = f * 160;
                var r = v / 2;
                Cv.FillCircle(W / 2 + off, H / 2, r, h, true);
                Cv.FillCircle(W / 2 - off, H / 2, r, h, true);
            }
        }
    }
}
