/*
 * Turns a 64-band dB spectrum into 14 smoothed display levels. Mags folds the 64 bands into 14
 * linear magnitudes, and Spec.Band applies a slow automatic gain to them. Slow14 then maps them to
 * 0..255 steps, and each calling thread eases its own levels toward those targets and samples them
 * at position u. Static tables are built in declaration order, and Map14 depends on Bins14.
 */
namespace DeviceBattery;

static class CalvatecCore
{
    const double SrBass = 44100, NBass = 2048;
    const double MainGain = 12.0, AgcTarget = -22.2;
    const double AgcTau = 10.0, AgcMax = 15.0;
    const double OutGamma = 1.126, OutGain = 0.664, Rise = 0.025, Fall = 0.242, Blur = 0.05263157894736842;
    const double RawPeakDb = 64.47;
    const double PelderaBinHz = 23.4375;
    static readonly int[] Ends14 = { 2, 3, 4, 5, 6, 8, 11, 16, 22, 32, 45, 64, 90, 930 };
    static readonly (int Lo, int Hi)[] Bins14 = Ends14.Select((e, i) => (i == 0 ? 1 : Ends14[i - 1] + 1, e)).ToArray();
    static readonly double[] Base2 = { 1.61, 1.61, 1.95, 2.21, 2.46, 2.63, 2.38, 2.21, 2.38, 2.38, 2.55, 2.72, 3.13, 3.3 };
    static readonly double[] Floor14 = { 0.1, 0.1, 0.08, 0.06, 0.05, 0.04, 0.03, 0.03, 0.02, 0.02, 0.01, 0.01, 0, 0 };
    /// <summary>
    /// Per-band dB boost for 64 log-spaced bands from 25 Hz to 16 kHz, growing with how many
    /// PelderaBinHz-wide bins a band spans; bands narrower than two bins get 0. For b = 63, about
    /// 14464..16000 Hz: j0 = 617, j1 = 682, boost = 10·log10(ln 65 + 0.58) ≈ 6.8 dB.
    /// </summary>
    static readonly double[] RawCorr = Enumerable.Range(0, 64).Select(b =>
    {
        var lo = 25 * Math.Pow(640, b / 64.0); var hi = 25 * Math.Pow(640, (b + 1) / 64.0);
        int j0 = Math.Max(1, (int)(lo / PelderaBinHz)), j1 = Math.Max(j0 + 1, (int)(hi / PelderaBinHz));
        return j1 - j0 < 2 ? 0 : 10 * Math.Log10(Math.Log(j1 - j0) + 0.58);
    }).ToArray();
    /// <summary>
    /// For each display band, the 64-band indices whose centre lies inside its edges at
    /// SrBass/NBass Hz per bin. Band 0 also takes index 0 when it starts below the first centre,
    /// and an empty band takes the index nearest its midpoint on a log scale.
    /// </summary>
    static readonly int[][] Map14 = Bins14.Select(bz =>
    {
        var fc = Enumerable.Range(0, 64).Select(i => 25 * Math.Pow(640, (i + 0.5) / 64)).ToArray();
        double lo = (bz.Lo - 0.5) * (SrBass / NBass), hi = (bz.Hi + 0.5) * (SrBass / NBass);
        var idx = Enumerable.Range(0, 64).Where(i => fc[i] >= lo && fc[i] < hi || (i == 0 && lo < fc[0] && hi > 25)).ToArray();
        return idx.Length > 0 ? idx : new[] { Enumerable.Range(0, 64).OrderBy(i => Math.Abs(Math.Log(fc[i] / ((lo + hi) / 2)))).First() };
    }).ToArray();

    public sealed class Spec
    {
        readonly ThreadLocal<St> st = new(() => new St());
        sealed class St
        {
            public double T = double.NaN, TickT, Mu = double.NaN, T0;
            public double[] Lv = new double[14], H = new double[14];
            public int Silent;
        }

        /// <summary>14 显示带平滑后的水平; u ∈ [0, 1]。非实时线程回退 Music.Band。</summary>
        public double Band(Music m, double t, double u)
        {
            if (!AudioMeter.LiveThread) return m.Band(u);
            var s = st.Value;
            double Lin(double x)
            {
                // Band centres sit at (i + 0.5)/14, so x = 0.5 gives j = 6.5, an even mix of H[6]
                // and H[7]; positions past either end hold the end band.
                double j = Math.Max(0, Math.Min(13, x * 14 - 0.5)); int k = Math.Min(12, (int)j); double f = j - k;
                return s.H[k] * (1 - f) + s.H[k + 1] * f;
            }
            // Reset on the first call, when time goes backwards or after a gap over half a second;
            // TickT is set so the next changed t updates at once.
            if (double.IsNaN(s.T) || t < s.T || t - s.T > 0.5) { s = new St { T = t, TickT = t - 0.033, T0 = t }; st.Value = s; }
            if (t != s.T)
            {
                if (t - s.TickT >= 0.033)   // 约 30Hz 更新一次目标水平
                {
                    // Holding TickT at no less than t − 0.033 stops a stall from being followed by
                    // a burst of catch-up ticks.
                    s.TickT = Math.Max(s.TickT + 0.033, t - 0.033);
                    var mags = Mags(m.Raw); double peak = mags.Max();
                    if (peak > 1e-4)
                    {
                        var mean = mags.Select(x => 20 * Math.Log10(Math.Max(x, 1e-6))).Sum() / 14;
                        // Running mean of the bands' dB values, with a time constant of 1 s for
                        // the first two seconds and AgcTau seconds after that; near-silent ticks
                        // leave it unchanged.
                        s.Mu = double.IsNaN(s.Mu) ? mean : s.Mu + (mean - s.Mu) * (1 - Math.Exp(-0.033 / (t - s.T0 > 2 ? AgcTau : 1)));
                    }
                    // Linear gain pulling the mean toward AgcTarget, limited to ±AgcMax dB; it
                    // stays 1 until a signal has been seen.
                    double n = double.IsNaN(s.Mu) ? 1 : Math.Pow(AgcTau, Math.Max(-AgcMax, Math.Min(AgcMax, AgcTarget - s.Mu)) / 20);
                    var vals = Slow14(mags, n);
                    s.Silent = vals.Sum() == 0 ? s.Silent + 1 : 0;   // 连续 10 拍全零才置零
                    for (int i = 0; i < 14; i++)
                        s.Lv[i] = s.Silent >= 10 ? 0 : Math.Pow(vals[i] / 255.0, OutGamma);
                }
                double dt = Math.Min(0.1, Math.Max(0, t - s.T)); s.T = t;
                for (int i = 0; i < 14; i++) s.H[i] += (s.Lv[i] - s.H[i]) * (1 - Math.Exp(-dt / (s.Lv[i] > s.H[i] ? Rise : Fall)));
            }
            double ub = Math.Max(0, Math.Min(1, u));
            return (0.25 * Lin(ub - Blur) + 0.5 * Lin(ub) + 0.25 * Lin(ub + Blur)) * OutGain;
        }
    }

    /// <summary>64 带 dB → 14 显示带的线性幅值;无有效点的带取距中心最近的一带。</summary>
    static double[] Mags(double[] raw)
        => Map14.Select(idx =>
        {
            double db = -999;
            foreach (int i in idx) if (i < raw.Length && raw[i] > -119) db = Math.Max(db, raw[i] + RawCorr[i]);
            // A level equal to RawPeakDb maps to 1.0, and 44.47 dB maps to 0.1.
            return db < -900 ? 0.0 : Math.Pow(10, (db - RawPeakDb) / 20);
        }).ToArray();

    static int[] Slow14(double[] m, double g)
        => Enumerable.Range(0, 14).Select(b =>
        {
            // With m·g = 0.25, band 13 gives 0.5·3.48·255 ≈ 444, clamped to 255; band 0 gives (0.5
            // − 0.1)·1.79·255 ≈ 182.
            double x = Math.Sqrt(m[b] * g) - Floor14[b];
            double k = Base2[b] + 0.18;
            return (int)Math.Min(255, Math.Max(0, x * k * 255));
        }).ToArray();
}
