using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

public sealed partial class ReactiveEffect {

    /// <summary>
    /// Scoped opt overlay: swaps in a set of scene options together with the
    /// scope they belong to, and restores the previous pair on dispose.
    /// </summary>
    private sealed class SceneOptionsScope : IDisposable {
        private readonly IReadOnlyDictionary<string, string> old;
        private readonly string oldScope;

        /// <summary>
        /// Captures the current options and scope before replacing them, so nested scopes unwind
        /// correctly only when disposed in reverse order of creation.
        /// </summary>
        internal SceneOptionsScope(IReadOnlyDictionary<string, string> opts,
            string scope) {
            old = SceneOptions;
            oldScope = ShowStore.SceneScope;
            SceneOptions = opts;
            ShowStore.SceneScope = scope;
        }

        /// <summary>
        /// Restores options and scope together, so the options never end up paired with another
        /// scene's scope.
        /// </summary>
        public void Dispose() {
            SceneOptions = old;
            ShowStore.SceneScope = oldScope;
        }
    }

    private sealed class Fx3Lay {
        public double Sig;
        public int N;
        public Fx3.Geo G;
        public Dictionary<int, int> SlotIdx;
    }

    private sealed class Fx3Run {
        public Fx3.Fx? Fx;
        public Fx3Lay Lay;
        public double Sel, Last;
        public double Born, LastPress;
        public RGB[]? Buf;
        public readonly List<Press> News = [];
    }

    private sealed class Fx4Run {
        public Fx4.Fx? Fx;
        public Fx3Lay Lay;
        public double Sel, Last;
        public double LastPress;
        public RGB[]? Buf;
        public readonly List<Press> News = [];
        public readonly Dictionary<int, double> Down = new();
        public readonly List<(double, bool, int)> Evs = [];
        public readonly List<int> Gone = [];
    }

    private sealed class HotLay {
        public double Sig;
        public int N;
        public HotFx.Board B;
        public Dictionary<int, int> SlotIdx;
    }

    private sealed class HotRunSt {
        public HotFx.State St;
        public HotLay Lay;
        public double Sel, Last;
        public double LastPress;
        public readonly List<Press> News = [];
    }

    private sealed class LoveShowLay {
        public double Sig;
        public LoveShow.Key[] K;
    }

    private sealed class TrendLay {
        public double Sig;
        public double Unit;
        public int N;
        public double[] UF;
        public double[] VF;
        public double[] KW;
        public double[] KH;
        public TrendFx.Keys K = new();
    }

    // Per-key keep factor (255 = untouched) plus an additive rim layer,
    // three rim bytes per key
    internal sealed class VortexFrame {
        public byte[] Keep = Enumerable.Repeat((byte)255, 128).ToArray();
        public byte[] Rim = new byte[384];

        public void Apply(byte[] frame, byte[] rim) {
            int n = Math.Min(frame.Length, rim.Length);
            // Byte i belongs to key i / 3. Example: 200 kept at 128 gives 100, plus rim 40 gives
            // 140. Sums above 255 are capped.
            for (int i = 0; i < n; i++)
                frame[i] = (byte)Math.Min(255, frame[i] * Keep[i / 3] / 255 + rim[i]);
        }
    }

    internal sealed class VortexField {
        private sealed class Contact {
            public double Down;
            public double? Up;
            public VortexState State;
        }

        private readonly Dictionary<int, Contact> contacts = new();
        private double last = double.NegativeInfinity;
        private bool lightMode;

        public VortexFrame Frame(double now, IReadOnlyList<Press> presses, ISet<int> held,
            double speed, KeySlot[] keys, bool lighting = false) {
            var result = new VortexFrame();
            if (keys.Length == 0) {
                contacts.Clear();
                return result;
            }

            double close = OptNum(lighting ? OVortexLightClose : OVortexClose);
            double open = OptNum(lighting ? OVortexLightOpen : OVortexOpen);
            // The floor on speed prevents division by zero. Example: open 1.2 at speed 2 gives a
            // fade of 0.6.
            double fade = open / Math.Max(0.01, speed);
            bool reverse = OptOn(lighting ? OVortexLightReverse : OVortexReverse);
            // Taken before last is updated. On the first call it is infinite, but there are no
            // contacts yet.
            double gap = now - last;
            // A clock that moves backwards or a switch between modes invalidates every tracked
            // contact.
            if (now < last || lightMode != lighting)
                contacts.Clear();
            lightMode = lighting;
            last = now;

            foreach (Press press in presses) {
                if (press.T > now)
                    continue;
                // An equal or newer Down means this press is already tracked. Only a release that
                // arrives later for the same press is copied.
                if (contacts.TryGetValue(press.Slot, out Contact? known) && known.Down >= press.T) {
                    if (known.Down == press.T && press.Up.HasValue)
                        known.Up = press.Up;
                    continue;
                }
                if (press.Up is double up) {
                    // Taps no longer than KgPressT get the shorter of CcHaloHold and fade.
                    double life = up - press.T <= KgPressT ? Math.Min(CcHaloHold, fade) : fade;
                    if (now - up >= life)
                        continue;
                }
                // A press that is neither released nor held gets no contact.
                if (press.Up.HasValue || held.Contains(press.Slot)) {
                    var state = new VortexState();
                    state.Step(press.T, true, press.T, double.NaN, press.X, press.Y,
                        speed, close, open, reverse, KgPressT);
                    contacts[press.Slot] = new Contact { Down = press.T, Up = press.Up, State = state };
                }
            }
            if (contacts.Count == 0)
                return result;

            double minX = keys.Min(k => k.Cx);
            double maxX = keys.Max(k => k.Cx);
            double minY = keys.Min(k => k.Cy);
            double maxY = keys.Max(k => k.Cy);
            double pad = keys.Max(k => k.Rect.Height) * CcFlashWhite;
            RGB color = OptColor(OVortexColor);
            RGB[] stops = lighting ? VortexLightStops() : Array.Empty<RGB>();
            RGB mono = lighting ? OptColor(OVortexLightColor) : color;

            var waves = new List<(int Slot, VortexState State, double Reach, double Retreat)>();
            // Iterates over a copy because contacts are removed inside the loop.
            foreach (var (slot, contact) in contacts.ToArray()) {
                // An unreleased key that is no longer held after a long frame gap is dropped as
                // stale. The gap limit is fade clamped to 0.25 to 4.
                if (!contact.Up.HasValue && !held.Contains(slot)
                    && gap > Math.Max(0.25, Math.Min(4d, fade))) {
                    contacts.Remove(slot);
                    continue;
                }
                // Otherwise the missed release is treated as happening now.
                if (!contact.Up.HasValue && !held.Contains(slot))
                    contact.Up = now;
                double life = contact.Up.GetValueOrDefault(now) - contact.Down <= KgPressT
                    ? Math.Min(CcHaloHold, fade) : fade;
                double elapsed = now - contact.Up.GetValueOrDefault(now);
                if (contact.Up.HasValue && elapsed >= life) {
                    contacts.Remove(slot);
                    continue;
                }
                VortexState state = contact.State;
                state.Step(now, !contact.Up.HasValue, contact.Down, contact.Up.GetValueOrDefault(double.NaN),
                    state.X, state.Y, speed, close, open, reverse, KgPressT);
                // Reach runs to the farthest corner of the box around the key centres, plus pad,
                // so the wave can cover every key.
                double dx = Math.Max(Math.Abs(minX - state.X), Math.Abs(maxX - state.X));
                double dy = Math.Max(Math.Abs(minY - state.Y), Math.Abs(maxY - state.Y));
                // Retreat stays 0 for the first quarter of the life, then rises to 1.
                waves.Add((slot, state, Math.Sqrt(dx * dx + dy * dy) + pad,
                    Math.Clamp((elapsed / life - 0.25) / KgRetreat, 0d, 1d)));
            }
            if (waves.Count == 0)
                return result;

            // The keep values are written as a side effect while the rim is built.
            result.Rim = Pack(keys, k => {
                double hole = 1d, ring = 0d, own = 1d, light = 0d, hue = 0d;
                foreach (var wave in waves) {
                    var (keep, glow, tone) = wave.State.Sample(k.Cx, k.Cy, wave.Reach,
                        Math.Min(k.Rect.Width, k.Rect.Height));
                    hole = Math.Min(hole, keep);
                    ring = Math.Max(ring, glow);
                    // The key of the press itself starts dark and recovers as its retreat rises.
                    if (k.InputSlot == wave.Slot)
                        own = Math.Min(own, wave.Retreat);
                    if (lighting) {
                        double retreat = k.InputSlot == wave.Slot ? wave.Retreat : 1d;
                        // The strongest dimming wins, and it also chooses the hue.
                        double lit = Math.Max(1d - keep, 1d - retreat);
                        if (lit > light) {
                            light = lit;
                            hue = tone;
                        }
                    }
                }
                if (lighting) {
                    // The key's own colour is replaced by the shade in proportion to light.
                    result.Keep[k.Slot] = (byte)((1d - light) * 255d);
                    RGB shade = VortexLightColor(hue, stops, mono);
                    return new RGB(shade.R * light, shade.G * light, shade.B * light);
                }
                result.Keep[k.Slot] = (byte)(Math.Min(hole, own) * 255d);
                // The own factor dims both the hole and the ring on the pressed key.
                ring *= own;
                return new RGB(color.R * ring, color.G * ring, color.B * ring);
            });
            return result;
        }
    }
}
