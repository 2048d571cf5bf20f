/*
 * Holds one snapshot of music analysis: level, bass, treble, beat state, 18 equaliser bands, 24
 * columns, peaks and history frames. Clone deep-copies every array so a reader can keep a snapshot
 * while the writer updates the original; Beats and Tune are shared references. The sampling
 * methods map a 0..1 position onto the bands or columns and blend the two by Tune.ColMix. HistFlow
 * adds a time-based interpolation between history slots.
 */
using System;
using System.Linq;

namespace DeviceBattery
{
    /// <summary>
    /// 音乐律动的分析结果（灯和触发的按键都从这儿读）。
    /// </summary>
    public sealed class Music
    {
        public const int RawN = 64;
        public const double RawLo = 25;
        public const double RawHi = 16000;
        public double Level;          // 0..1
        public double Bass;           // 0..1
        public double Treble;         // 0..1
        public double BeatHit;        // 节拍强弱 0..1
        public int BeatN;
        public const int ColN = 24;
        public int HistN;
        public double HistAge;
        public double[][] FlowHist;
        // 18 段均衡
        public double[] Bands = new double[18];
        public double[] Peaks = new double[18];
        // 18 段历史（8 帧）
        public double[][] Hist = Enumerable.Range(0, 8).Select(_ => new double[18]).ToArray();
        /// <summary>
        /// Sixty-four raw values, all starting at -120.
        /// </summary>
        public double[] Raw = Enumerable.Repeat(-120.0, 64).ToArray();
        /// <summary>
        /// Starts at 9 seconds, so Pulse begins near zero until a beat resets it.
        /// </summary>
        public double BeatAge = 9;    // 距上次节拍的秒数（大 = 没节拍）
        public (double T, int S, double H)[] Beats = Array.Empty<(double, int, double)>();
        // 24 段均衡柱
        public double[] Cols = new double[24];
        public double[] ColPeaks = new double[24];
        public double[][] ColHist = Enumerable.Range(0, 8).Select(_ => new double[24]).ToArray();
        public MusicTune Tune = MusicTune.Soft;
        public double HistStep = 0.09;

        public Music Clone()        // 副本
        {
            // Deep copies mean later writes to this instance's arrays do not show up in the copy.
            var m = new Music { Bands = (double[])Bands.Clone(), Peaks = (double[])Peaks.Clone() };
            m.Hist = Hist.Select(h => (double[])h.Clone()).ToArray();
            m.Raw = (double[])Raw.Clone(); m.Cols = (double[])Cols.Clone(); m.ColPeaks = (double[])ColPeaks.Clone();
            m.ColHist = ColHist.Select(h => (double[])h.Clone()).ToArray();
            m.Level = Level; m.Bass = Bass; m.Treble = Treble; m.BeatAge = BeatAge; m.BeatHit = BeatHit; m.BeatN = BeatN;
            // Beats is assigned by reference, so the clone sees the same beat array.
            m.Beats = Beats; m.Tune = Tune; m.HistN = HistN; m.HistStep = HistStep; m.HistAge = HistAge;
            m.FlowHist = FlowHist?.Select(h => (double[])h.Clone()).ToArray();
            return m;
        }

        /// <summary>
        /// 拍点脉冲：随距上次节拍的时间指数衰减，按节拍强弱缩放。
        /// </summary>
        public double Pulse(double k = 5) => Math.Exp(-BeatAge * k) * (0.55 + 0.45 * BeatHit);
        /// <summary>
        /// 18 段均衡上的 0..1 位置插值出当前能量 —— 相邻两段线性插值。
        /// </summary>
        public double Band(double u)
        {
            // u is clamped before scaling, so u = 0.5 gives x = 8.5, lo = 8, pos = 0.5, an even
            // mix of bands 8 and 9; u = 1 gives lo = 17 and returns Bands[17] directly.
            double x = Math.Max(0, Math.Min(1, u)) * 17;
            int lo = (int)x; double pos = x - lo;
            return lo < 17 ? Bands[lo] * (1 - pos) + Bands[lo + 1] * pos : Bands[17];
        }

        /// <summary>
        /// 0..1 位置对应的 24 段柱序号。
        /// </summary>
        public static int ColIndex(double u) => (int)Math.Round(Math.Max(0, Math.Min(1, u)) * 23, MidpointRounding.AwayFromZero);

        /// <summary>
        /// 均衡柱达到度（0..1）：按 Tune.ColMix 在 18 段插值与 24 段柱之间混合。
        /// </summary>
        public double Col(double u)
        {
            // Mix at either end skips the blend; for example, ColMix 0.25 gives 75% band
            // interpolation and 25% of the nearest column.
            if (Tune.ColMix <= 0) return Band(u);
            if (Tune.ColMix >= 1) return Cols[ColIndex(u)];
            return Band(u) * (1 - Tune.ColMix) + Cols[ColIndex(u)] * Tune.ColMix;
        }
        /// <summary>
        /// 柱顶的值 —— 同 Col 的混合法。
        /// </summary>
        public double ColPeak(double u)
            => Tune.ColMix <= 0 ? Peak(u)
             : Tune.ColMix >= 1 ? ColPeaks[ColIndex(u)]
             : Peak(u) * (1 - Tune.ColMix) + ColPeaks[ColIndex(u)] * Tune.ColMix;

        /// <summary>历史槽 j、均衡位置 u 处的能量（落在两段之间处插值）；src 为空时读 Hist。</summary>
        public double HistAt(int j, double u, double[][] src = null)
        {
            double mix = Tune.ColMix;
            var H = src ?? Hist;
            double H18()
            {
                // The slot index is clamped into the history length, so out-of-range j reads the
                // first or last frame.
                var h = H[Math.Min(H.Length - 1, Math.Max(0, j))];
                double v = Math.Max(0, Math.Min(1, u)) * 17;
                // The index is capped at 16 so i + 1 stays valid; at u = 1, v = 17 and the result
                // is h[17].
                int i = Math.Min(16, (int)v);
                return h[i] + (h[i + 1] - h[i]) * (v - i);
            }
            // The 24-column history always comes from ColHist, whatever src is passed.
            double H24() => ColHist[Math.Min(ColHist.Length - 1, Math.Max(0, j))][ColIndex(u)];
            if (mix <= 0) return H18();
            if (mix >= 1) return H24();
            return H18() * (1 - mix) + H24() * mix;
        }

        /// <summary>按 HistAge 相移读 FlowHist 的历史（相邻两槽之间插值）；r ≤ 0 时读当前值。
        /// </summary>
        public double HistFlow(int r, double u)
        {
            // The fraction of the current step elapsed, clamped 0..1, with the step floored at
            // 0.02 to avoid division by zero.
            double frac = Math.Max(0, Math.Min(1, HistAge / Math.Max(0.02, HistStep)));
            if (r <= 0) return Col(u);
            // For r = 2 and frac = 0.25, q = 1.75, so the result is 25% of slot 1 and 75% of slot
            // 2; with a null FlowHist, HistAt falls back to Hist.
            double q = r - frac, i = Math.Floor(q), f = q - i;
            return f < 1e-6 ? HistAt((int)i, u, FlowHist)
                            : HistAt((int)i, u, FlowHist) * (1 - f) + HistAt((int)i + 1, u, FlowHist) * f;
        }
        /// <summary>
        /// Nearest band peak, rounding halves up: u = 0.5 → 8.5 → index 9.
        /// </summary>
        public double Peak(double u) => Peaks[Math.Max(0, Math.Min(17, (int)Math.Round(Math.Max(0, Math.Min(1, u)) * 17, MidpointRounding.AwayFromZero)))];
    }
}
