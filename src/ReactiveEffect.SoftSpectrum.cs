/*
 * Turns a 64-row dB spectrum into 24 smoothed, log-spaced band levels, and gives LED frames a
 * decaying persistence. SoftSpec picks one of three tunings from an option and averages weighted
 * spectrum rows per band. It tracks a running per-band mean and variance plus onset flux, and
 * drives a rise-hold-fall envelope. It then samples that envelope at a 0..1 position. Afterglow
 * keeps the previous frame and takes the larger of each new value and its decayed copy. Both keep
 * state per thread and pass input straight through when AudioMeter.LiveThread is false.
 */
using System.Text.Json.Nodes;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    internal static byte[] EcgTrioFrame(double now, double sp, KeySlot[] L, Transform tr) => EcgTrioFrame(now, sp, L, tr, null);

    internal static double LerpTo(double a, double b, double u) { return a + (b - a) * u; }   // 由 a 向 b 线性插值
    /// <summary>
    /// % keeps the sign of a, so the value first lands in (−2π, 2π) and is then shifted once; e.g.
    /// a = 4 gives 4 − 2π ≈ −2.28.
    /// </summary>
    internal static double WrapPi(double a) { a %= Math.PI * 2; return a > Math.PI ? a - Math.PI * 2 : (a < -Math.PI ? a + Math.PI * 2 : a); }   // 角度折回 [−π, π]
    /// <summary>
    /// Clamping before the cast keeps out-of-range inputs from wrapping, and the cast truncates:
    /// 0.5 → 127.5 → 127.
    /// </summary>
    internal static byte UnitToByte(double v) { return double.IsFinite(v) ? (byte)Math.Clamp(v * 255, 0, 255) : (byte)0; }  // 0..1 → 字节（非有限值为 0）

    // 选项值夹在 [Min, Max]
    internal static double OptClamped(EffectOpt o) { return Math.Min(o.Max, Math.Max(o.Min, OptNum(o))); }

    // 软频谱：24 档对数频带
    sealed partial class SoftSpec
    {
        /// <summary>
        /// Rise is the attack time constant in seconds, and Hold is how long a band waits after its
        /// last rise before it may fall.
        /// </summary>
        const double Rise = 0.020, Hold = 0.08;
        partial record Level
        {
            public double FLo { get; init; }
            public double FHi { get; init; }
            public double Curve { get; init; }
            public double Bwf { get; init; }
            public double Tau { get; init; }
            public double PerBand { get; init; }

            public Level(double FLo, double FHi, double Curve, double Bwf, double Tau, double PerBand,
                         double Lo, double Hi, double Gamma, double SigMin, double SigOwn, double Con, double Wf,
                         double Ftau, double Fcon, double Fall, double Gain)
            {
                this.FLo = FLo; this.FHi = FHi; this.Curve = Curve; this.Bwf = Bwf; this.Tau = Tau; this.PerBand = PerBand;
                this.Lo = Lo; this.Hi = Hi; this.Gamma = Gamma; this.SigMin = SigMin; this.SigOwn = SigOwn; this.Con = Con; this.Wf = Wf;
                this.Ftau = Ftau; this.Fcon = Fcon; this.Fall = Fall; this.Gain = Gain;
            }
        }
        /// <summary>
        /// One row per tuning, chosen by LevelIdx and passed in constructor order.
        /// </summary>
        static readonly Level[] Levels =
        {
            new(44.6, 3708, 0.82, 0.74, 2.44, 0.70, 0.60, 2.72, 2.36, 4.96, 0.975, 0.93, 0.135, 0.162, 0.885, 0.407, 0.816),
            new(44.3, 4640, 0.91, 0.80, 2.60, 0.66, 0.35, 2.94, 1.95, 3.44, 0.737, 1.28, 0.068, 0.052, 0.651, 0.426, 0.939),
            new(47.4, 5125, 1.07, 0.70, 2.68, 0.81, 0.77, 2.87, 2.43, 4.98, 0.984, 1.25, 0.105, 0.157, 0.489, 0.400, 0.880),
        };
        public const int K = 24;
        // 频带中心 Hz = FLo·(FHi/FLo)^((k/23)^Curve)
        static readonly double[][] CenterHz =
            Levels.Select(L => Enumerable.Range(0, K).Select(k => L.FLo * Math.Pow(L.FHi / L.FLo, Math.Pow(k / 23.0, L.Curve))).ToArray()).ToArray();
        // 每档覆盖的数据行及权重 = 支撑区间与该行的重叠长度
        static readonly (int, double)[][][] Weights =
            Levels.Select(L =>
            {
                // Frequencies map to row positions by ln(f/25)/ln(640)·64 − 0.5, so 25 Hz sits at
                // −0.5 and 16000 Hz at 63.5.
                double N = 64, span = Math.Log(640d);
                double[] c = Enumerable.Range(0, K).Select(k => Math.Log(L.FLo * Math.Pow(L.FHi / L.FLo, Math.Pow(k / 23.0, L.Curve)) / 25.0) / span * N - 0.5).ToArray();
                // 半宽取局部邻距（中心差分/端点单边差分）
                return Enumerable.Range(0, K).Select(k =>
                {
                    // dc is half the gap to the neighbouring centres, so bands widen where centres
                    // spread apart.
                    double dc = (k == K - 1 ? c[k] - c[k - 1] : k == 0 ? c[1] - c[0] : (c[k + 1] - c[k - 1]) / 2) / 2.0;
                    // The 0.5-row floor makes every band at least one row wide.
                    double sp = Math.Max(0.5, L.Bwf * dc);   // 半宽
                    double lo = c[k] - sp, hi = c[k] + sp;
                    var ws = new List<(int, double)>();
                    // The weight is the overlap of row cell [r−0.5, r+0.5] with [lo, hi]; e.g. lo
                    // 9.4, hi 11.0 give rows 9, 10, 11 weights 0.1, 1.0, 0.5. Rows beyond the ends
                    // are clamped to row 0 or 63, so an edge row can appear more than once.
                    for (int r = (int)Math.Floor(lo); r <= (int)Math.Ceiling(hi); r++)
                    { double o = Math.Max(0, Math.Min(r + 0.5, hi) - Math.Max(r - 0.5, lo)); if (o > 0) ws.Add((Math.Clamp(r, 0, 63), o)); }
                    return ws.ToArray();
                }).ToArray();
            }).ToArray();
        readonly System.Threading.ThreadLocal<St> st = new(() => new St()); // 每线程一份状态

        /// <summary>
        /// A missing or non-numeric option falls back to 2, and any result is clamped to a valid
        /// Levels index.
        /// </summary>
        public static int LevelIdx() => Math.Clamp(int.TryParse(ReactiveEffect.OptValue(OSoftLevel) ?? "", out var L) ? L : 2, 0, 2);

        /// <summary>
        /// The state advances only when t changes, so repeated calls in one frame with different u
        /// read the same envelope.
        /// </summary>
        public double Band(Music m, double t, double u)
        {
            if (!AudioMeter.LiveThread) return m.Band(u);
            int li = LevelIdx();
            // 频带中心频率处的增益
            double G(int bv) => m.Tune.HzGain(CenterHz[li][bv]);
            var T = Levels[li];
            var s = st.Value;
            // A new snapshot generation clears the envelope, flux, peaks and onset history, but Mu
            // and Vr carry over.
            if (MusicSnap.Gen != 0 && s.Snap != MusicSnap.Gen) { s.Snap = MusicSnap.Gen; Array.Clear(s.H); Array.Clear(s.Fe); Array.Fill(s.PeakT, -9d); s.Prev = null; s.PrevT = -9d; }
            if (double.IsNaN(s.T)) s.T = t;
            if (t != s.T)
            {
                // dt is clamped to [0, 0.1] s, so a long stall or a backward step cannot jump the
                // filters.
                double dt = Math.Min(0.1, Math.Max(0, t - s.T));
                s.T = t;
                // 数字静音时不更新基线与方差
                bool sil = m.Raw.Max() < -100;
                double[] raw = new double[K];
                if (!sil)
                {
                    for (int k = 0; k < K; k++)
                    {
                        double e = 0, w = 0;
                        // Powers are averaged in linear units and then converted back to dB; the
                        // 1e-12 keeps the log finite when every row is empty.
                        foreach (var (r, o) in Weights[li][k]) { e += Math.Pow(10, m.Raw[r] / 10) * o; w += o; }
                        raw[k] = 10 * Math.Log10(e / Math.Max(w, 1e-9) + 1e-12);
                    }
                    s.Mu ??= (double[])raw.Clone();
                    // vn is an exponential smoothing factor; e.g. dt 0.1 and Tau 2.6 give about
                    // 0.038 per update.
                    double vn = 1 - Math.Exp(-dt / T.Tau);
                    for (int b = 0; b < K; b++) { s.Mu[b] += (raw[b] - s.Mu[b]) * vn; s.Vr[b] += ((raw[b] - s.Mu[b]) * (raw[b] - s.Mu[b]) - s.Vr[b]) * vn; }
                }
                double clf = s.Mu?.Average() ?? 0, cls = Math.Sqrt(s.Vr.Average());
                var q = new double[K];                                    // 相对基线的电平
                if (s.Mu != null)
                    for (int b = 0; b < K; b++) q[b] = raw[b] - ((1 - T.PerBand) * clf + T.PerBand * s.Mu[b]);
                double qm = q.Average();
                var df = new double[K];                                   // 起音增量，约每 33ms 取一次
                // Rises are measured over at least 33 ms, and the mean rise scaled by Fcon is
                // subtracted, so broadband jumps count less.
                if (!sil && t - s.PrevT >= 0.033)
                {
                    if (s.Prev != null)
                        for (int b = 0; b < K; b++) df[b] = Math.Max(0, raw[b] - s.Prev[b]);
                    double dfm = df.Average();
                    for (int b = 0; b < K; b++) df[b] -= T.Fcon * dfm;
                    s.Prev = (double[])raw.Clone(); s.PrevT = t;
                }
                for (int b = 0; b < K; b++)
                {
                    double strong = 0;
                    // The spread blends overall and own deviation and is floored at SigMin, so
                    // quiet bands don't divide by near zero.
                    double den = Math.Max((1 - T.SigOwn) * cls + T.SigOwn * Math.Sqrt(s.Vr[b]), T.SigMin);
                    s.Fe[b] = Math.Max(Math.Max(0, df[b]) / den, s.Fe[b] * Math.Exp(-dt / T.Ftau));
                    if (!sil && s.Mu != null)
                    {
                        double ev = q[b] + T.Con * (q[b] - qm);   // 高于自身基线、并胜过各档平均的部分
                        // ev is mapped from −Lo·den..Hi·den onto 0..1, shaped by Gamma, and then
                        // onset energy is added.
                        strong = Math.Pow(Math.Max(0, Math.Min(1, (ev + T.Lo * den) / ((T.Lo + T.Hi) * den))), T.Gamma) + T.Wf * s.Fe[b];
                    }
                    // 上升快；回落前先保持 Hold 秒
                    if (strong > s.H[b]) { s.H[b] += (strong - s.H[b]) * (1 - Math.Exp(-dt / (Rise * m.Tune.RiseMul))); s.PeakT[b] = t; }
                    else if (t - s.PeakT[b] > Hold)
                    { s.H[b] += (strong - s.H[b]) * (1 - Math.Exp(-dt / (T.Fall * m.Tune.FallMul))); }
                }
            }
            double cm = m.Tune.ColMix;
            // With u = 0.5, bk = 11.5, bi = 11, bf = 0.5 and bi0 = 12; capping bi at 22 keeps bi+1
            // in range.
            double bk = Math.Max(0, Math.Min(1, u)) * 23.0;
            int bi = Math.Min(K - 2, (int)bk), bi0 = (int)Math.Round(bk, MidpointRounding.AwayFromZero);
            double bf = bk - bi, bb = s.H[bi0] * G(bi0) * T.Gain;   // 最近档
            double bl = (s.H[bi] * G(bi) * (1 - bf) + s.H[bi + 1] * G(bi + 1) * bf) * T.Gain;  // 相邻两档线性插值
            // ColMix blends the interpolated value (0) with the nearest band (1).
            if (cm <= 0) return bl; if (cm >= 1) return bb;
            return bl * (1 - cm) + bb * cm;
        }
    }

    // 余晖：取当前帧与上一帧指数衰减后的较大者
    public sealed partial class Afterglow
    {
        readonly System.Threading.ThreadLocal<St> st = new(() => new St());

        public Afterglow(double tau) { this.tau = tau; }

        /// <summary>
        /// A previous frame is used only if it has the same length and is under 0.5 s old; e.g.
        /// with tau 0.2, a 0.1 s gap gives k ≈ 0.61, so 200 decays to about 121.
        /// </summary>
        public byte[] Apply(double now, byte[] f)
        {
            if (!AudioMeter.LiveThread) return f;
            var s = st.Value;
            double[] v = new double[f.Length];
            for (int i = 0; i < f.Length; i++) v[i] = f[i];
            if (s.F != null && s.F.Length == v.Length && now - s.T < 0.5)
            {
                double k = Math.Exp(-Math.Max(0, now - s.T) / tau);
                for (int i = 0; i < v.Length; i++) v[i] = Math.Max(v[i], s.F[i] * k);
            }
            s.T = now;
            s.F = v;
            byte[] o = new byte[v.Length];
            // The stored frame keeps fractional values so decay compounds smoothly, and only the
            // output is rounded to bytes.
            for (int i = 0; i < v.Length; i++) o[i] = (byte)Math.Min(255, Math.Round(v[i]));
            return o;
        }

        sealed class St
        {
            public double T;
            public double[]? F;
        }
    }
}
