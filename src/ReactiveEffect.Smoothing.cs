using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DeviceBattery;

/// <summary>
/// ReactiveEffect.cs – host for music-reactive LED effects (interactive UI,
/// sound meter, combos, opt controls, presets, MELODY/SPECTRUM RedDragon
/// lighting effects; layers/motions split out).
/// </summary>
public sealed partial class ReactiveEffect
{
    /// <summary>
    /// Clamps to 0..1 and snaps down to one of 256 steps, e.g. 0.5 gives floor(127.5)/255 ≈ 0.498.
    /// The 1e-4 nudge keeps a value sitting exactly on a step from dropping one step through float
    /// error, and Min caps 1.0, which the 1e-6 would push just past one.
    /// </summary>
    internal static double Quantize8(double x) =>
        Math.Min(1.0, (Math.Floor(TransFx.Clamp(x, 0, 1) * 255 + 1e-4) + 1e-6) / 255);

    private sealed class WelnoraEnvSt
    {
        public double T;
        public double E;
        public double P;
    }

    public sealed record DualLayerOpts(
        EffectOpt Src, EffectOpt Pct, EffectOpt Color, EffectOpt Lum, EffectOpt Mix,
        EffectOpt Hue, EffectOpt Sat, EffectOpt Dir, EffectOpt Flow, EffectOpt Colors,
        EffectOpt Order, EffectOpt Rotate, EffectOpt Offset, EffectOpt Keep)
    {
        public EffectOpt[] All =>
            [Src, Pct, Color, Lum, Mix, Hue, Sat, Dir, Flow, Colors, Order, Rotate, Offset, Keep];
    }

    /// <summary>Curated dual-layer preset: both layers' values are a command line
    /// for <see cref="ApplyCommandFor"/>.</summary>
    public sealed record DualPreset(
        string Name, string Group,
        Dictionary<string, string> Top, Dictionary<string, string> Bot,
        string[] PrevTop, string[] PrevBot);

    // Combined-layout key slots, cached with the signature they were built for.
    private sealed class Ex60KeyedLayout
    {
        public double Sig;
        public KeySlot[] Keys;
    }
    private sealed class FxMemory
    {
        public readonly object Lock = new();
        public readonly Dictionary<int, double> Heat = [];
        public double Seen;
        public double Last;
        public readonly List<(double R, double C, double Age, double Life)> Blobs = [];
        public double BaseT;
        public double? Base;
    }

    private sealed class ComboSt { public double LastT; public int N; }

    /// <summary>Resolved per-tick motion tuning.</summary>
    private readonly record struct MotionTune(double StackPer, bool SoftEdges);

    /// <summary>Eased 18-band spectrum for morphing/drifting effects.</summary>
    private sealed class EasedBands
    {
        private sealed class St
        {
            public double[] V;
            public double[] Vc;
            public double Last;
            public int Snap;
        }

        private readonly double rise0, fall0;
        private readonly (double Rise, double Fall)? fast;
        private readonly bool cols;
        /// <summary>
        /// Per-thread state keeps preview and live ticks from sharing smoothing history.
        /// </summary>
        private readonly ThreadLocal<St> st = new(() => new St());

        public EasedBands(double rise = 0.07, double fall = 0.32,
            (double Rise, double Fall)? fast = null, bool cols = false)
        {
            rise0 = rise; fall0 = fall; this.fast = fast; this.cols = cols;
        }

        /// <summary>Sample this layer's smoothed spectrum at u: 18 mic bands, or
        /// the per-column RedDragon row (<see cref="cols"/>), blended by the
        /// tune's column mix.</summary>
        public double Band(Music m, double t, double u)
        {
            // Only the live audio thread eases. Other threads get the raw value.
            if (!AudioMeter.LiveThread) return cols ? m.Col(u) : m.Band(u);
            double rise = rise0 * m.Tune.RiseMul, fall = fall0 * m.Tune.FallMul;
            double colMix = cols ? m.Tune.ColMix : 0;
            var s = st.Value!;
            // Gen rolled after we cached: reseed.
            int mg = MusicSnap.Gen;
            // A new MusicSnap.Gen drops the eased state so it reseeds from the current bands. Gen
            // 0 never forces a reseed.
            if (mg != 0 && s.Snap != mg) { s.Snap = mg; s.V = null; }
            if (s.V == null)
            {
                s.V = (double[])m.Bands.Clone();
                s.Vc = (double[])m.Cols.Clone();
                s.Last = t;
            }
            var v = s.V; var vc = s.Vc;
            if (t != s.Last)
            {
                // Clamps dt to 0..DiagHold, so a clock that steps backwards never reverses the
                // easing and a long gap catches up by at most DiagHold.
                double dt = Math.Min(DiagHold, Math.Max(0, t - s.Last));
                s.Last = t;
                for (int i = 0; i < 18; i++)
                {
                    double r = m.Bands[i] > v[i] ? rise : fall;
                    // Eases exponentially with a separate time constant up and down. With dt 0.016
                    // and rise 0.07 a band covers about 20% of the gap per tick.
                    v[i] += (m.Bands[i] - v[i]) * (1 - Math.Exp(-dt / r));
                }
                for (int j = 0; j < 24; j++)
                    vc[j] += (m.Cols[j] - vc[j]) * (1 - Math.Exp(-dt / (m.Cols[j] > vc[j] ? rise : fall)));
            }
            // Spreads u over bands 0..17. For example, u 0.5 gives bf 8.5, half band 8 and half
            // band 9.
            double bf = Math.Clamp(u, 0, 1) * 17;
            int bi = (int)bf;
            double bw = bf - bi;
            // bi reaches 17 only at u = 1, so reading v[bi + 1] there would run past the array.
            double mic = bi >= 17 ? v[17] : v[bi] * (1 - bw) + v[bi + 1] * bw;
            double col = vc[DeviceBattery.Music.ColIndex(u)];
            return colMix <= 0 ? mic : colMix >= 1 ? col : mic * (1 - colMix) + col * colMix;
        }
    }

    private sealed class KeyFade
    {
        private readonly double rise0, fall0;
        private readonly (double Rise, double Fall)? fast;
        private readonly ThreadLocal<Dictionary<int, (double T, double V)>> v = new(() => []);
        private readonly ThreadLocal<int[]> snap = new(() => new int[1]);

        public KeyFade(double rise, double fall, (double Rise, double Fall)? fast = null)
        {
            rise0 = rise; fall0 = fall; this.fast = fast;
        }

        /// <summary>Preview ticks are synthetic – just show the target.</summary>
        public double Value(double t, KeySlot k, double target)
        {
            if (!AudioMeter.LiveThread) return target;
            double rise = rise0, fall = fall0;
            // Per key IDENTITY, not effect-local key index: canvas coords + the
            // layer's slot key are distinct per key.
            var map = v.Value!;
            int mg = MusicSnap.Gen;
            if (mg != 0 && snap.Value![0] != mg) { snap.Value![0] = mg; map.Clear(); }
            // Key identity is the slot times 4099 plus the rounded key centre x, so it stays
            // stable across effects.
            int k_ = k.Slot * 4099 + (int)(k.Rect.X + k.Rect.Width / 2f);
            if (!map.TryGetValue(k_, out var p)) { map[k_] = (t, target); return target; }
            // Repeated calls within one tick return the stored value without easing again.
            if (p.T == t) return p.V;
            double dt = Math.Min(DiagHold, Math.Max(0, t - p.T));
            double r = target > p.V ? rise : fall;
            double nv = p.V + (target - p.V) * (1 - Math.Exp(-dt / r));
            map[k_] = (t, nv);
            return nv;
        }
    }

    public sealed class KeyRamp
    {
        private double[] cur = [];
        private double last;

        /// <summary>Per-key ramp across ticks: brighten at 255/<paramref name="rise"/>
        /// /sec, fade at 255/<paramref name="fall"/>/sec. Both below 0.01 skips
        /// the ramp.</summary>
        public byte[] Apply(double now, byte[] f, double rise, double fall)
        {
            if (rise < 0.01 && fall < 0.01) { cur = []; return f; }
            // A change in key count or a gap over 0.5 s snaps straight to the frame.
            if (cur.Length != f.Length || now - last > 0.5)
            {
                cur = f.Select(b => (double)b).ToArray();
                last = now;
                return f;
            }
            double step = now - last;
            last = now;
            // For example, a 0.02 s step with rise 0.1 moves 51 levels. A direction below 0.01
            // jumps at once.
            double up = rise < 0.01 ? 255 : 255 * step / rise;
            double dn = fall < 0.01 ? 255 : 255 * step / fall;
            var o = new byte[f.Length];
            for (int i = 0; i < f.Length; i++)
            {
                double tgt = f[i];
                // Min and Max stop the ramp from overshooting the target.
                cur[i] = tgt > cur[i] ? Math.Min(tgt, cur[i] + up) : Math.Max(tgt, cur[i] - dn);
                o[i] = (byte)Math.Clamp(Math.Round(cur[i]), 0, 255);
            }
            return o;
        }
    }

    /// <summary>Per-key afterglow.</summary>
    public sealed partial class Afterglow
    {
        private readonly double tau;
    }
}
