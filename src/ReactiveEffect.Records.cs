/*
 * Defines the data shapes for a reactive effect. Level is a record of eleven init-only double
 * tuning values with a positional Deconstruct. St is a mutable class of running state, mostly held
 * in 24-slot arrays. EffectOpt is a record describing one option: its range, step, unit, choices
 * and presets.
 */
using System.Collections.Generic;
using System.Linq;


namespace DeviceBattery
{
    public sealed partial class ReactiveEffect {
        private sealed partial class SoftSpec {
            private partial record Level {
                /// <summary>
                /// The eleven fields back Lo through Gain in the same order; init-only setters fix
                /// them once construction ends.
                /// </summary>
                private double oce, ocf, ocg, och, oci, ocj, ock, ocl, ocm, ocn, oco;
                public double Lo { get => oce; init => oce = value; }
                public double Hi { get => ocf; init => ocf = value; }
                public double Gamma { get => ocg; init => ocg = value; }
                public double SigMin { get => och; init => och = value; }
                public double SigOwn { get => oci; init => oci = value; }
                public double Con { get => ocj; init => ocj = value; }
                public double Wf { get => ock; init => ock = value; }
                public double Ftau { get => ocl; init => ocl = value; }
                public double Fcon { get => ocm; init => ocm = value; }
                public double Fall { get => ocn; init => ocn = value; }
                public double Gain { get => oco; init => oco = value; } // D_stateless = Gain_global·D_eff

                /// <summary>
                /// All seventeen outputs are doubles, so a deconstruction pattern must list them in
                /// exactly this order; swapping two positions compiles but silently mixes values.
                /// </summary>
                public void Deconstruct(out double FLo, out double FHi, out double Curve, out double Bwf, out double Tau, out double PerBand,
                    out double Lo, out double Hi, out double Gamma, out double SigMin, out double SigOwn, out double Con,
                    out double Wf, out double Ftau, out double Fcon, out double Fall, out double Gain) {
                    FLo = this.FLo;
                    FHi = this.FHi;
                    Curve = this.Curve;
                    Bwf = this.Bwf;
                    Tau = this.Tau;
                    PerBand = this.PerBand;
                    Lo = this.Lo;
                    Hi = this.Hi;
                    Gamma = this.Gamma;
                    SigMin = this.SigMin;
                    SigOwn = this.SigOwn;
                    Con = this.Con;
                    Wf = this.Wf;
                    Ftau = this.Ftau;
                    Fcon = this.Fcon;
                    Fall = this.Fall;
                    Gain = this.Gain;
                }
            }

            /// <summary>
            /// Every field is public and writable, and no locking is shown, so callers share and
            /// mutate one instance directly.
            /// </summary>
            private sealed class St {
                public double[] Mu;
                public int Snap;
                public double[] Prev;
                /// <summary>
                /// T starts as NaN, so comparisons against it are false until it is first assigned;
                /// Mu and Prev stay null and Snap stays 0 until set.
                /// </summary>
                public double T = double.NaN;
                /// <summary>
                /// Vr starts at 36.0 in each of its 24 slots, while PrevT and PeakT start at -9.0
                /// and H and Fe start at zero.
                /// </summary>
                public double[] Vr = Enumerable.Repeat(36.0, 24).ToArray();
                public double[] H = new double[24];
                public double PrevT = -9.0;
                public double[] Fe = new double[24];
                public double[] PeakT = Enumerable.Repeat(-9.0, 24).ToArray();
            }
        }

        /// <summary>
        /// With the default Min 0, Max 1 and Step 0.05, the range spans 21 stepped values; the
        /// null-defaulted members need null checks. Record equality compares the array members by
        /// reference.
        /// </summary>
        public sealed record EffectOpt(string Key, string Label, OptKind Kind, string Def, double Min = 0, double Max = 1, double Step = 0.05,
            string Unit = "", string[] Choices = null, (string, string)? When = null, string[] Hints = null, string Group = "参数",
            (string, string)[] Presets = null, string Since = null);
    }
}
