/*
 * Declares the mutable records that ReactiveEffect keeps for each effect. Layout records (Fx3Lay,
 * HotLay, LoveShowLay, TrendLay) each carry a Sig value beside their key or board data. Run
 * records (Fx3Run, Fx4Run, HotRunSt) point at a layout and carry Sel, Last, LastPress and a News
 * list of Press entries. Fx3Run and Fx4Run both use the Fx3Lay layout type.
 */
using System.Collections.Generic;
using System.Linq;
namespace DeviceBattery
{

    public sealed partial class ReactiveEffect {

        /// <summary>
        /// Shared by both Fx3Run and Fx4Run. SlotIdx maps an int key to a slot index.
        /// </summary>
        sealed class Fx3Lay {
            public double Sig;
            public int N;
            public Fx3.Geo G;
            /// <summary>
            /// No initialiser, so SlotIdx is null until a layout is filled in.
            /// </summary>
            public Dictionary<int, int> SlotIdx;
        }

        sealed class Fx3Run {
            public Fx3.Fx Fx;
            public Fx3Lay Lay;
            public double Sel, Last, Born, LastPress;
            /// <summary>
            /// The News list is created with the object and the reference is readonly, so it can be
            /// cleared and refilled but never replaced.
            /// </summary>
            public readonly List<Press> News = new List<Press>();
            /// <summary>
            /// Null until assigned.
            /// </summary>
            public RGB[] Buf;
        }

        /// <summary>
        /// Differs from Fx3Run by having no Born field and by adding Down, Evs and Gone.
        /// </summary>
        sealed class Fx4Run {
            public Fx4.Fx Fx;
            public Fx3Lay Lay;
            public double Sel, Last, LastPress;
            public readonly List<Press> News = new List<Press>();
            public readonly Dictionary<int, double> Down = new Dictionary<int, double>();
            /// <summary>
            /// Each entry is a (t, s, k) tuple of a double, a bool and an int key.
            /// </summary>
            public readonly List<(double t, bool s, int k)> Evs = new List<(double, bool, int)>();
            public readonly List<int> Gone = new List<int>();
            public RGB[] Buf;
        }

        sealed class HotLay {
            public double Sig;
            public int N;
            public HotFx.Board B;
            public Dictionary<int, int> SlotIdx;
        }

        sealed class HotRunSt {
            public HotFx.State St;
            public HotLay Lay;
            public double Sel, Last, LastPress;
            public readonly List<Press> News = new List<Press>();
        }

        sealed class LoveShowLay {
            public double Sig;
            public LoveShow.Key[] K;
        }

        sealed class TrendLay {
            public double Sig;
            public int N;
            /// <summary>
            /// K is created with the record, while UF, VF, KW and KH stay null until assigned.
            /// </summary>
            public TrendFx.Keys K = new TrendFx.Keys();
            public double[] UF, VF, KW, KH;
        }
}
}
