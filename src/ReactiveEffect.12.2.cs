/*
 * Renders per-key colours for a keyboard layout: each nested renderer class holds effect-specific
 * delegates or settings and turns a time, speed, KeySlot array and Transform into a packed frame
 * byte array. Most Render methods take `now` modulo 100000, multiply by speed, and negate the
 * result when Transform.Reverse is set. They then map key positions into some coordinate space,
 * mirror those coordinates for FlipH/FlipV, and evaluate a colour function per key. Output goes
 * through Pack, K99Run.Emit or TrendPack. Every RenderPlain ignores presses and held keys and
 * calls Render with a default Transform.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace DeviceBattery {
    public sealed partial class ReactiveEffect {
        public enum OptKind { Color, Range, Toggle, Choice, ColorList, Text }
        /// <summary>
        /// Every RenderPlain below has exactly this parameter list, so each can be bound as a
        /// RenderFn.
        /// </summary>
        public delegate byte[] RenderFn(double now, IReadOnlyList<Press> presses,
            ISet<int> held, double speed, KeySlot[] keys);
        private delegate RGB MusFn(Music m, double t, double nx, double ny, KeySlot k);
        private delegate RGB AmbFn(double t, KeySlot k, double x, double y);
        /// <summary>
        /// Same inputs as RenderFn, plus a Transform and one extra double.
        /// </summary>
        public delegate byte[] DualFn(double now, IReadOnlyList<Press> presses,
            ISet<int> held, double speed, KeySlot[] keys, Transform t, double dy);
        private delegate RGB ShapeFn(
            (double S, double B, double a)[] st, double T, double x, double y);
        /// <summary>
        /// Writes one colour per key into `o` in place; callers size `o` to L.Length, and A is null
        /// for the non-music trend renderer.
        /// </summary>
        private delegate void TrendFrame(double t, TrendLay lay, double[] U, double[] V,
            TrendFx.Aud A, RGB[] o);

        private sealed partial class tk {
            /// <summary>
            /// Uses the partial class's `f` and `name`. HeartShape's Item1 is the set of slots
            /// inside the heart, and Item2 is one slot pinned to heart position (0, -0.9).
            /// </summary>
            internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr) {
                // Example: now=250000 and sp=0.5 give 50000*0.5 = 25000, or -25000 when reversed.
                // The wrap is applied before scaling, so t stays in [0, 100000*sp).
                double t = now % 100000d * sp * (tr.Reverse ? -1 : 1);
                var shape = KeyFit.HeartShape(L);
                return Pack(L, k => {
                    double nx = k.Cx / KeyMap.Canvas.Width;
                    double ny = k.Cy / KeyMap.Canvas.Height;
                    if (tr.FlipH) nx = 1d - nx;
                    if (tr.FlipV) ny = 1d - ny;
                    // Keys with no heart position get (99, 99), which keeps them far from any
                    // heart coordinates.
                    var (hx, hy) = HeartXY(k) ?? (99d, 99d);
                    if (k.Slot == shape.Item2) { hx = 0d; hy = -0.9; }
                    // FlipH negates hx, and FlipV reflects hy as CcHaloHold minus hy, while nx/ny
                    // are mirrored as 1 minus the value.
                    RGB c = f(t, new LoveFx.P(tr.FlipH ? -hx : hx, tr.FlipV ? CcHaloHold - hy : hy,
                        nx, ny, k.Slot, shape.Item1.Contains(k.Slot)));
                    // For one named effect, an ElectricWake layer is mixed in with LoveFx.Mx. It
                    // is built from the unmirrored hx/hy and marks every key as inside the shape.
                    if (name == "霓虹之心")
                        c = LoveFx.Mx(c, LoveFx.ElectricWake(t, new LoveFx.P(hx, hy, nx, ny, k.Slot, true)));
                    // Each channel is clamped to [0,1] after any mixing, just before packing.
                    return new RGB(LoveFx.Clamp01(c.R), LoveFx.Clamp01(c.G), LoveFx.Clamp01(c.B));
                });
            }
            internal byte[] RenderPlain(double now, IReadOnlyList<Press> presses, ISet<int> held,
                double sp, KeySlot[] L) => Render(now, sp, L, default(Transform));
        }

        /// <summary>
        /// Scales pixel geometry into key units, e.g. unit=50 and Cx=125 give 2.5. A key with code
        /// 0 named "Space" is passed on with code 44.
        /// </summary>
        private sealed class HotKeyScale {
            public double unit;
            internal HotFx.Key ToKey(KeySlot k) =>
                new HotFx.Key(k.Cx / unit, k.Cy / unit, k.Rect.Width / unit, k.Rect.Height / unit,
                    k.Code == 0 && k.Name == "Space" ? 44 : k.Code);
        }

        private sealed class IpiRender {
            public string name;
            public bool music;
            public Func<IpiCore.Stage, IpiCore.Sim> make;
            /// <summary>
            /// When `music` is set the speed argument is replaced by 1. Audio is supplied as a
            /// lambda, so IpiCore.Frame reads the meter only if it calls it.
            /// </summary>
            internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr) {
                var stage = IpiStage(L, tr);
                RGB[] frame = IpiCore.Frame(name, now, music ? 1d : sp, stage,
                    () => AudioMeter.Shared.Read(now).Raw, make);
                var bySlot = new Dictionary<int, RGB>();
                // The frame is indexed like L and re-keyed by slot. Stopping at the shorter length
                // leaves any keys past the end of the frame black in Pack.
                for (int i = 0; i < L.Length && i < frame.Length; i++)
                    bySlot[L[i].Slot] = frame[i];
                return Pack(L, k => bySlot.TryGetValue(k.Slot, out var c) ? c : RGB.Black);
            }
            internal byte[] RenderPlain(double now, IReadOnlyList<Press> presses, ISet<int> held,
                double sp, KeySlot[] L) => Render(now, sp, L, default(Transform));
        }

        /// <summary>
        /// Feeds `f` canvas-normalised x/y in [0,1] for keys inside the canvas; a flip maps x to
        /// 1-x, e.g. 0.2 becomes 0.8.
        /// </summary>
        private sealed class AmbientRender {
            public Func<double, KeySlot, double, double, RGB> f;
            internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr) {
                double t = now % 100000d * sp * (tr.Reverse ? -1 : 1);
                return Pack(L, k => {
                    double x = k.Cx / KeyMap.Canvas.Width;
                    double y = k.Cy / KeyMap.Canvas.Height;
                    if (tr.FlipH) x = 1d - x;
                    if (tr.FlipV) y = 1d - y;
                    return f(t, k, x, y);
                });
            }
            internal byte[] RenderPlain(double now, IReadOnlyList<Press> presses, ISet<int> held,
                double sp, KeySlot[] L) => Render(now, sp, L, default(Transform));
        }

        /// <summary>
        /// Works the same way as AmbientRender: canvas-normalised, optionally mirrored coordinates
        /// are passed straight to `f`.
        /// </summary>
        private sealed class FieldRender {
            public Func<double, KeySlot, double, double, RGB> f;
            internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr) {
                double t = now % 100000d * sp * (tr.Reverse ? -1 : 1);
                return Pack(L, k => {
                    double x = k.Cx / KeyMap.Canvas.Width;
                    double y = k.Cy / KeyMap.Canvas.Height;
                    if (tr.FlipH) x = 1d - x;
                    if (tr.FlipV) y = 1d - y;
                    return f(t, k, x, y);
                });
            }
            internal byte[] RenderPlain(double now, IReadOnlyList<Press> presses, ISet<int> held,
                double sp, KeySlot[] L) => Render(now, sp, L, default(Transform));
        }

        /// <summary>
        /// Quantises time into whole steps, e.g. t=2.7 and stepSec=0.5 give step 5. A negative
        /// reversed t floors downward, so -0.2 gives step -1. `at` fills this thread's reusable
        /// buffer, which Emit then maps onto L with flips.
        /// </summary>
        private sealed class StepRender {
            public ThreadLocal<byte[]> buf;
            public Action<long, byte[]> at;
            public double stepSec;
            internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr) {
                double t = now % 100000d * sp * (tr.Reverse ? -1 : 1);
                byte[] frame = buf.Value;
                at((long)Math.Floor(t / stepSec), frame);
                return K99Run.Emit(frame, L, tr.FlipH, tr.FlipV);
            }
            internal byte[] RenderPlain(double now, IReadOnlyList<Press> presses, ISet<int> held,
                double sp, KeySlot[] L) => Render(now, sp, L, default(Transform));
        }

        /// <summary>
        /// NewRunner builds a runner from `period` and `make`, and `run` holds one runner per
        /// thread.
        /// </summary>
        private sealed class RunnerRender {
            public int period;
            public Func<K99Fx.Sim> make;
            public ThreadLocal<K99Run.Runner> run;
            internal K99Run.Runner NewRunner() => new K99Run.Runner(period, make);
            /// <summary>
            /// Math.Abs keeps the time non-negative, and speed is applied without the Reverse sign,
            /// so only the flips from the Transform take effect.
            /// </summary>
            internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr) =>
                K99Run.Emit(run.Value.At(Math.Abs(now % 100000d * sp)), L, tr.FlipH, tr.FlipV);
            internal byte[] RenderPlain(double now, IReadOnlyList<Press> presses, ISet<int> held,
                double sp, KeySlot[] L) => Render(now, sp, L, default(Transform));
        }

        /// <summary>
        /// Shades one key from a list of ripple sources, each with an origin, age and originating
        /// slot. The key keeps the strongest ring brightness across all sources, plus a white flash
        /// on its own recently pressed slot.
        /// </summary>
        private sealed class RippleShade {
            public List<(double X, double Y, double Age, int Slot)> src;
            public double edge;
            public double v;
            public double lag;
            public double W;
            public (double, double, double)[] st;
            public double x0;
            public double now;
            internal RGB Shade(KeySlot k) {
                double best = 0d;
                double flash = 0d;
                foreach (var (x, y, age, slot) in src) {
                    // Vertical offsets count 1.15 times as much as horizontal ones in this
                    // Manhattan-style distance.
                    double d = Math.Abs(k.Cx - x) + Math.Abs(k.Cy - y) * 1.15;
                    double Edge(double r) {
                        // Smoothstep centred on radius r over width `edge`: d=r gives q=0.5 and a
                        // value of 0.5, and d far inside r gives 1.
                        double q = Math.Min(1d, Math.Max(0d, (r - d) / edge + 0.5));
                        return q * q * (3d - 2d * q);
                    }
                    // Ring between the front radius v*age and the trailing radius v*(age-lag).
                    // Example: v=100, age=1, lag=0.4 put the band between 60 and 100, so d=80
                    // gives g near 1.
                    double g = Edge(v * age) * (1d - Edge(v * (age - lag)));
                    if (g > best) best = g;
                    // The flash starts at 0.55 on the pressed key and falls linearly to 0 at age
                    // KgPressT.
                    if (slot == k.Slot && age < KgPressT)
                        flash = Math.Max(flash, 0.55 * (1d - age / KgPressT));
                }
                // Keys with negligible ring brightness are returned black before any colour
                // lookup.
                if (best <= 0.002) return new RGB(0d, 0d, 0d);
                // With a gradient, colour follows the key's x position across width W from x0.
                // Without one, hue shifts along x and drifts with `now`.
                RGB c = st != null
                    ? LineGrad(st, (k.Cx - x0) / W)
                    : ColorMath.Hsv(0.55 - 0.72 * (k.Cx - x0) / W + now * CcMinStart, 1d, 1d);
                // The flash blends each channel toward white, then everything is scaled by ring
                // strength times KgBase.
                return new RGB(c.R + (1d - c.R) * flash, c.G + (1d - c.G) * flash, c.B + (1d - c.B) * flash)
                    .Scale(best * KgBase);
            }
        }

        /// <summary>
        /// Unlike HotKeyScale, this passes the rect's left/top corner rather than its centre, all
        /// divided by `u`.
        /// </summary>
        private sealed class ShowKeyScale {
            public double u;
            internal LoveShow.Key ToKey(KeySlot k) =>
                new LoveShow.Key(k.Code, k.Name, k.Rect.Left / u, k.Rect.Top / u, k.Rect.Width / u, k.Rect.Height / u);
        }

        private sealed class RefRender {
            public Func<double, KeySlot, RefCore.Cell, RGB> f;
            /// <summary>
            /// RefCells supplies a grid cell per slot, and slots without a cell render black. FlipH
            /// mirrors column C about 16 and FlipV mirrors row R about 5, along with the matching
            /// normalised coordinates.
            /// </summary>
            internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr) {
                double t = now % 100000d * sp * (tr.Reverse ? -1 : 1);
                Dictionary<int, RefCore.Cell> cells = RefCells(L);
                return Pack(L, k => {
                    if (!cells.TryGetValue(k.Slot, out var cell)) return RGB.Black;
                    if (tr.FlipH) { cell.C = 16d - cell.C; cell.Nx = 1d - cell.Nx; }
                    if (tr.FlipV) { cell.R = 5d - cell.R; cell.Ny = 1d - cell.Ny; }
                    return f(t, k, cell);
                });
            }
            internal byte[] RenderPlain(double now, IReadOnlyList<Press> presses, ISet<int> held,
                double sp, KeySlot[] L) => Render(now, sp, L, default(Transform));
        }


        private sealed class TransRender {
            public double period;
            public bool heart;
            public Func<double, TransFx.K, TransFx.G, RGB> f;
            internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr) {
                // TransFx.Fm folds the scaled time by `period`.
                double t = TransFx.Fm(now % 100000d * sp * (tr.Reverse ? -1 : 1), period);
                double[] widths = L.Select(k => k.Rect.Width).OrderBy(w => w).ToArray();
                // The unit is the median key width times 1.03, at least 1, or 32*1.03 for an empty
                // layout. Example: widths [40,40,60] pick 40, giving 41.2.
                double unit = Math.Max(1d, (widths.Length == 0 ? 32d : widths[widths.Length / 2]) * 1.03);
                double left = double.PositiveInfinity;
                double right = double.NegativeInfinity;
                double top = double.PositiveInfinity;
                double bottom = double.NegativeInfinity;
                foreach (KeySlot k in L) {
                    left = Math.Min(left, k.Rect.Left / unit);
                    right = Math.Max(right, k.Rect.Right / unit);
                    top = Math.Min(top, k.Rect.Top / unit);
                    bottom = Math.Max(bottom, k.Rect.Bottom / unit);
                }
                // Layout bounds are expressed in units. Width and height are floored at 1, and the
                // last argument is the horizontal midpoint.
                var grid = new TransFx.G(left, right, top, bottom, Math.Max(1d, right - left),
                    Math.Max(1d, bottom - top), (left + right) / 2d);
                var shape = KeyFit.HeartShape(L);
                // When the layout has key code 41 but no code 53, key 41 is passed to `f` as code
                // 53.
                bool escAsGrave = !L.Any(k => k.Code == 53) && L.Any(k => k.Code == 41);
                return Pack(L, k => {
                    double x = k.Cx / unit;
                    double y = k.Cy / unit;
                    if (tr.FlipH) x = grid.x0 + grid.x1 - x;
                    if (tr.FlipV) y = grid.y0 + grid.y1 - y;
                    (double, double)? h = heart ? HeartXY(k) : null;
                    double hx = h.HasValue ? (tr.FlipH ? -h.Value.Item1 : h.Value.Item1) : 99d;
                    double hy = h.HasValue ? (tr.FlipV ? CcHaloHold - h.Value.Item2 : h.Value.Item2) : 99d;
                    if (heart && k.Slot == shape.Item2) { hx = 0d; hy = -0.9; }
                    RGB c = f(t, new TransFx.K(x, y, k.Slot, hx, hy, escAsGrave && k.Code == 41 ? 53 : k.Code,
                        shape.Item1.Contains(k.Slot)), grid);
                    return new RGB(TransFx.Clamp(c.R, 0d, 1d), TransFx.Clamp(c.G, 0d, 1d), TransFx.Clamp(c.B, 0d, 1d));
                });
            }
            internal byte[] RenderPlain(double now, IReadOnlyList<Press> presses, ISet<int> held,
                double sp, KeySlot[] L) => Render(now, sp, L, default(Transform));
        }

        /// <summary>
        /// Converts key geometry into units. FlipU/FlipV reflect a coordinate within the span given
        /// by g's x0/x1 or y0/y1.
        /// </summary>
        private sealed class TrendScale {
            public double unit;
            public TrendFx.G g;
            internal double X(KeySlot k) => k.Cx / unit;
            internal double Y(KeySlot k) => k.Cy / unit;
            internal double Width(KeySlot k) => k.Rect.Width / unit;
            internal double Height(KeySlot k) => k.Rect.Height / unit;
            internal double FlipU(double u) => g.x0 + g.x1 - u;
            internal double FlipV(double v) => g.y0 + g.y1 - v;
        }

        private sealed class TrendRender {
            public double period;
            public TrendFrame f;
            internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr) {
                double t = TransFx.Fm(now % 100000d * sp * (tr.Reverse ? -1 : 1), period);
                TrendLay lay = TrendLayOf(L);
                var colors = new RGB[L.Length];
                // The layout provides separate mirrored U/V arrays (UF, VF), so a flip just swaps
                // which array is passed.
                f(t, lay, tr.FlipH ? lay.UF : lay.K.U, tr.FlipV ? lay.VF : lay.K.V, null, colors);
                return TrendPack(L, colors);
            }
            internal byte[] RenderPlain(double now, IReadOnlyList<Press> presses, ISet<int> held,
                double sp, KeySlot[] L) => Render(now, sp, L, default(Transform));
        }

        private sealed class TrendMusicRender {
            public double period;
            public TrendFrame f;
            /// <summary>
            /// Speed and Reverse are ignored here: time is always `now` folded by `period`, and
            /// only the flips apply.
            /// </summary>
            internal byte[] Render(double now, double sp, KeySlot[] L, Transform tr) {
                Music m = MusicEase.Apply(AudioMeter.Shared.Read(now), now);
                double t = TransFx.Fm(now % 100000d, period);
                var aud = new TrendFx.Aud();
                // Samples 16 evenly spaced column values from position 0 to 1 (i/15).
                for (int i = 0; i < 16; i++)
                    aud.b[i] = m.Col(i / 15d);
                aud.bass = m.Bass;
                aud.high = m.Treble;
                // The mid level is the plain average of four band readings.
                aud.mid = (m.Band(5 / 15d) + m.Band(CcHaloMin) + m.Band(7 / 15d) + m.Band(8 / 15d)) / 4d;
                aud.kick = m.Pulse(6.666666666666667);
                aud.kick2 = m.Pulse(2.2);
                aud.age = m.BeatAge;
                aud.hit = m.BeatHit;
                aud.lvl = m.Level;
                TrendLay lay = TrendLayOf(L);
                var colors = new RGB[L.Length];
                f(t, lay, tr.FlipH ? lay.UF : lay.K.U, tr.FlipV ? lay.VF : lay.K.V, aud, colors);
                return TrendPack(L, colors);
            }
            internal byte[] RenderPlain(double now, IReadOnlyList<Press> presses, ISet<int> held,
                double sp, KeySlot[] L) => Render(now, sp, L, default(Transform));
        }
    }
}
