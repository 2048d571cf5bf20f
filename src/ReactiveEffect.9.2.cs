using System.Text.Json.Nodes;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    // ═══ 趋势 专属 ═══

    static IEnumerable<ReactiveEffect> TrendAll()
    {
        // 音乐反应
        yield return TrendMus("烈焰之眼", 8, TrendPer((t, u, v, g, A) => TrendFx.Eye2(t, u, v, g, A)));
        yield return TrendMus("烈焰之眼·原版", 8, TrendPer((t, u, v, g, A) => TrendFx.Eye(t, u, v, g, A)));
        yield return TrendMus("放射频谱", 16, TrendPer((t, u, v, g, A) => TrendFx.Rays(t, u, v, g, A)));
        // 调色盘：每件按所选色标做 HSV 插值的渐变色
        foreach (var p in Palettes)
        {
            var st = HsvStops(p.Item2);
            Func<double, RGB> lg = x => LineGrad(st, x);
            // The palette renderers are built once per palette and shared by every frame of that
            // effect.
            var e2 = new TrendFx.Eye2P(lg); var e1 = new TrendFx.EyeP(lg); var r = new TrendFx.RaysP(lg);
            yield return TrendMus("烈焰之眼·" + p.Item1, 8, TrendPer((t, u, v, g, A) => TrendFx.Eye2(t, u, v, g, A, e2)));
            yield return TrendMus("烈焰之眼·原版·" + p.Item1, 8, TrendPer((t, u, v, g, A) => TrendFx.Eye(t, u, v, g, A, e1)));
            yield return TrendMus("放射频谱·" + p.Item1, 16, TrendPer((t, u, v, g, A) => TrendFx.Rays(t, u, v, g, A, r)));
        }

        // 环境 · 按时间
        yield return TrendAmb("警灯", 8, TrendPer((t, u, v, g, _) => TrendFx.Police(t, u, v, g)));
        yield return TrendAmb("光球群", 12, TrendPer((t, u, v, g, _) => TrendFx.Orbs(t, u, v, g)));
        yield return TrendAmb("积雪", 14, TrendPer((t, u, v, g, _) => TrendFx.Snow(t, u, v, g)));
        yield return TrendAmb("水彩晕染", 16, TrendPer((t, u, v, g, _) => TrendFx.Watercolor(t, u, v, g)));
        for (int pal = 0; pal < TrendFx.FirePals.Length; pal++)
        {
            // The lambda runs after the loop has moved on, so it captures this copy rather than
            // pal.
            int p = pal;
            yield return TrendAmb("烈焰·" + TrendFx.FirePals[pal].Item1, 12, TrendPer((t, u, v, g, _) => TrendFx.Flame(t, u, v, g, p)));
        }
        yield return TrendAmb("重力弹球", 12, TrendPer((t, u, v, g, _) => TrendFx.Balls(t, u, v, g)));
        yield return TrendAmb("时空隧道", 10, TrendPer((t, u, v, g, _) => TrendFx.Tunnel(t, u, v, g)));
        // 合成波网格：逐键 3×3 采样求平均
        yield return TrendAmb("合成波网格", 8, new TrendFrame((t, lay, U, V, _, o) =>
        {
            var g = lay.K.g;
            for (int i = 0; i < o.Length; i++)
            {
                double r = 0, gg = 0, b = 0;
                // Each key is sampled on a 3×3 grid at quarter-width and quarter-height offsets,
                // and the nine clamped samples are averaged.
                double du = lay.KW[i] * 0.25, dv = lay.KH[i] * 0.25;
                for (int a = -1; a <= 1; a++) for (int c = -1; c <= 1; c++)
                    { var sr = TrendFx.Clamp01(TrendFx.Synthwave(t, U[i] + a * du, V[i] + c * dv, g)); r += sr.R; gg += sr.G; b += sr.B; }
                o[i] = new RGB(r / 9, gg / 9, b / 9);
            }
        }));
        // Lofi 慢调
        yield return TrendAmb("Lofi 慢调", 40, TrendPer((t, u, v, g, _) => TrendFx.Lofi(t, u, v, g)));
    }

    sealed class WelnoraEnvSt { public double T, E; public double P; }

    internal static byte[] EcgTrioFrame(double now, double sp, KeySlot[] L, Transform tr, double? dy)
    {
        // Speed is held to [0.5, 2] and brightness to [CcHaloHold, 1].
        double spd = Math.Min(2.0, Math.Max(0.5, OptNum(OEcgTrioSpeed)));
        double bri = Math.Min(1.0, Math.Max(CcHaloHold, OptNum(OEcgTrioBright)));
        int N = (int)Math.Round(OptNum(OEcgTrioLove));
        RGB[] o = new RGB[L.Length];
        EcgTrio.Render(now, sp * spd, LoveShowKeys(L), tr.FlipH, tr.FlipV, tr.Reverse, o, N, bri, dy);
        return TrendPack(L, o);
    }
    internal static byte[] EcgTrioFrame(double now, double sp, KeySlot[] L, Transform tr) => EcgTrioFrame(now, sp, L, tr, null);

    internal static double LerpTo(double a, double b, double u) { return a + (b - a) * u; }   // 由 a 向 b 线性插值
    /// <summary>
    /// % keeps the sign of a, so both ends need folding. For example, 4 becomes 4 − 2π ≈ −2.28.
    /// </summary>
    internal static double WrapPi(double a) { a %= Math.PI * 2; return a > Math.PI ? a - Math.PI * 2 : (a < -Math.PI ? a + Math.PI * 2 : a); }   // 角度折回 [−π, π]
    internal static byte UnitToByte(double v) { return double.IsFinite(v) ? (byte)Math.Clamp(v * 255, 0, 255) : (byte)0; }  // 0..1 → 字节（非有限值为 0）
    internal static byte[] LoveShowFrame(double now, double sp, KeySlot[] L, Transform tr)
    {
        RGB[] o = new RGB[L.Length];
        LoveShow.Render(now, sp, LoveShowKeys(L), tr.FlipH, tr.FlipV, tr.Reverse, o);
        return TrendPack(L, o);
    }

    // 选项值夹在 [Min, Max]
    internal static double OptClamped(EffectOpt o) { return Math.Min(o.Max, Math.Max(o.Min, OptNum(o))); }

    static TrendFrame NatureFrame(Func<double, NatureFx.Geo, Func<double, double, (double, double, double)>> mk)
        => new TrendFrame((t, lay, U, V, _, o) =>
        {
            var g = lay.K.g;
            var f = mk(t, new NatureFx.Geo(g.x0, g.x1, g.y0, g.y1, g.W, g.H));
            for (int i = 0; i < o.Length; i++) { var (r, gg, b) = f(U[i], V[i]); o[i] = TrendFx.Clamp01(new RGB(r, gg, b)); }
        });

    sealed class FxMemory
    {
        public double Seen, Last, BaseT;
        public double? Base;
        public readonly object Lock = new();
        public readonly System.Collections.Generic.Dictionary<int, double> Heat = new();
        public readonly System.Collections.Generic.List<(double x, double y, double t, double s)> Blobs = new();
    }

    sealed class ComboSt { public double LastT; public int N; }

    // 频带平滑：上升/下降各自的时间常数（每线程一份状态）
    sealed class EasedBands
    {
        readonly double rise0, fall0;
        readonly (double, double)? fast;
        readonly bool cols;
        readonly System.Threading.ThreadLocal<St> st = new(() => new St());

        public EasedBands(double rise = 0.07, double fall = 0.32, (double, double)? fast = null, bool cols = false)
        {
            rise0 = rise;
            fall0 = fall;
            this.fast = fast;
            this.cols = cols;
        }

        public double Band(Music m, double t, double u)
        {
            // Off the live audio thread, the raw value is returned and no per-thread state is
            // touched.
            if (!AudioMeter.LiveThread) return cols ? m.Col(u) : m.Band(u);
            double rise = rise0 * m.Tune.RiseMul, fall = fall0 * m.Tune.FallMul;
            double cm = cols ? m.Tune.ColMix : 0;
            var s = st.Value;
            // A new snapshot generation throws away this thread's smoothed state so it restarts
            // from the live bands; generation 0 never forces a reset.
            if (MusicSnap.Gen != 0 && s.Snap != MusicSnap.Gen) { s.Snap = MusicSnap.Gen; s.V = null; }
            if (s.V == null) { s.V = (double[])m.Bands.Clone(); s.Vc = (double[])m.Cols.Clone(); s.Last = t; }
            double[] v = s.V, vc = s.Vc;
            if (t != s.Last)
            {
                // dt is held to [0, 0.1] so a stall or a backwards clock cannot make the level
                // jump. For example, dt = 0.033 with tau = 0.07 moves about 38% of the way to the
                // target.
                double dt = Math.Min(0.1, Math.Max(0, t - s.Last));
                s.Last = t;
                for (int i = 0; i < 18; i++)
                {
                    double tau = m.Bands[i] > v[i] ? rise : fall;
                    v[i] += (m.Bands[i] - v[i]) * (1 - Math.Exp(-dt / tau));
                }
                for (int i = 0; i < 24; i++)
                    vc[i] += (m.Cols[i] - vc[i]) * (1 - Math.Exp(-dt / (m.Cols[i] > vc[i] ? rise : fall)));
            }
            // u is clamped to [0, 1] and spread over the 18 bands. For example, u = 0.5 gives x =
            // 8.5, which blends v[8] and v[9] half and half; only u = 1 reaches v[17] on its own.
            double x = Math.Max(0, Math.Min(1, u)) * 17;
            int bi = (int)x;
            double bf = x - bi;
            double band = bi >= 17 ? v[17] : v[bi] * (1 - bf) + v[bi + 1] * bf;
            double col = vc[DeviceBattery.Music.ColIndex(u)];
            // The mix weight is used only inside (0, 1); at or beyond the ends one source is
            // returned unblended.
            if (cm <= 0) return band; if (cm >= 1) return col;
            return band * (1 - cm) + col * cm;
        }

        sealed class St
        {
            public double[]? V, Vc;
            public double Last;
            public int Snap;
        }
    }

    // 逐键渐变：每键记住上次的值，按上升/下降时间常数逼近目标
    sealed class KeyFade
    {
        readonly double rise0, fall0;
        readonly (double, double)? fast;
        readonly System.Threading.ThreadLocal<Dictionary<int, (double T, double V)>> v = new(() => new Dictionary<int, (double T, double V)>());
        readonly System.Threading.ThreadLocal<int[]> snap = new(() => new int[1]);

        public KeyFade(double rise, double fall, (double, double)? fast = null)
        {
            rise0 = rise;
            fall0 = fall;
            this.fast = fast;
        }

        public double Value(double t, KeySlot k, double target)
        {
            if (!AudioMeter.LiveThread) return target;
            double rise = rise0, fall = fall0;
            var d = v.Value;
            // The dictionary key combines the slot and the horizontal centre of the key rectangle.
            int key = k.Slot * 4099 + (int)(k.Rect.X + k.Rect.Width / 2f);
            if (MusicSnap.Gen != 0)
            {
                var sn = snap.Value;
                if (sn[0] != MusicSnap.Gen) { sn[0] = MusicSnap.Gen; d.Clear(); }
            }
            if (!d.TryGetValue(key, out var prev)) { d[key] = (t, target); return target; }
            // A second call at the same timestamp returns the stored value, so a key queried twice
            // in one frame fades only once.
            if (prev.T == t) return prev.V;
            double dt = Math.Min(0.1, Math.Max(0, t - prev.T));
            double tau = target > prev.V ? rise : fall;
            double nv = prev.V + (target - prev.V) * (1 - Math.Exp(-dt / tau));
            d[key] = (t, nv);
            return nv;
        }
    }

    // 帧间亮度线性爬升/回落（每秒 255 / 时长）
    public sealed class KeyRamp
    {
        double last;
        double[] cur = Array.Empty<double>();

        public byte[] Apply(double now, byte[] f, double rise, double fall)
        {
            if (rise < 0.01 && fall < 0.01) { cur = Array.Empty<double>(); return f; }
            // If the frame length changes or more than 0.5 s has passed, the ramp resyncs to the
            // incoming frame instead of ramping from stale values.
            if (cur.Length != f.Length || now - last > 0.5)
            {
                cur = f.Select(b => (double)b).ToArray();
                last = now;
                return f;
            }
            double dt = now - last;
            last = now;
            // The step per call is 255·dt/duration. For example, rise = 0.5 s and dt = 0.02 s give
            // 10.2 levels; durations under 0.01 s jump straight to the target.
            double up = rise < 0.01 ? 255 : 255 * dt / rise;
            double down = fall < 0.01 ? 255 : 255 * dt / fall;
            byte[] o = new byte[f.Length];
            for (int i = 0; i < f.Length; i++)
            {
                double g = f[i];
                // The level moves toward the target but never past it.
                cur[i] = g > cur[i] ? Math.Min(g, cur[i] + up) : Math.Max(g, cur[i] - down);
                o[i] = (byte)Math.Clamp(Math.Round(cur[i]), 0, 255);
            }
            return o;
        }
    }

    // 余晖：取当前帧与上一帧指数衰减后的较大者
    public sealed class Afterglow
    {
        readonly double tau;
        readonly System.Threading.ThreadLocal<St> st = new(() => new St());

        public Afterglow(double tau) { this.tau = tau; }

        public byte[] Apply(double now, byte[] f)
        {
            if (!AudioMeter.LiveThread) return f;
            var s = st.Value;
            double[] v = new double[f.Length];
            for (int i = 0; i < f.Length; i++) v[i] = f[i];
            // The old frame only persists across calls less than 0.5 s apart with an unchanged
            // length. For example, tau = 0.2 and dt = 0.05 scale it by about 0.78.
            if (s.F != null && s.F.Length == v.Length && now - s.T < 0.5)
            {
                double k = Math.Exp(-Math.Max(0, now - s.T) / tau);
                for (int i = 0; i < v.Length; i++) v[i] = Math.Max(v[i], s.F[i] * k);
            }
            s.T = now;
            // The stored frame is the max-ed one, so a trail keeps decaying from its own value
            // rather than restarting.
            s.F = v;
            byte[] o = new byte[v.Length];
            // Values here are never negative, so only the upper bound needs capping.
            for (int i = 0; i < v.Length; i++) o[i] = (byte)Math.Min(255, Math.Round(v[i]));
            return o;
        }

        sealed class St
        {
            public double T;
            public double[]? F;
        }
    }

    // 软频谱：24 档对数频带
    sealed partial class SoftSpec
    {
        /// <summary>
        /// Rise and Hold are in seconds; Hold delays the fall after the most recent peak.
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
                // Maps frequency to data-row position: 64 rows spread logarithmically over 25 Hz ×
                // 640 = 16 kHz. For example, 400 Hz lands near row 26.96.
                double N = 64, span = Math.Log(640d);
                double[] c = Enumerable.Range(0, K).Select(k => Math.Log(L.FLo * Math.Pow(L.FHi / L.FLo, Math.Pow(k / 23.0, L.Curve)) / 25.0) / span * N - 0.5).ToArray();
                // 半宽取局部邻距（中心差分/端点单边差分）
                return Enumerable.Range(0, K).Select(k =>
                {
                    // The half-width is half the local spacing between centres, using one-sided
                    // spacing at both ends; it is never below half a row.
                    double dc = (k == K - 1 ? c[k] - c[k - 1] : k == 0 ? c[1] - c[0] : (c[k + 1] - c[k - 1]) / 2) / 2.0;
                    double sp = Math.Max(0.5, L.Bwf * dc);   // 半宽
                    double lo = c[k] - sp, hi = c[k] + sp;
                    var ws = new List<(int, double)>();
                    // Each row r covers [r−0.5, r+0.5], and its weight is its overlap with [lo,
                    // hi]. Rows outside 0..63 are folded onto the edge rows.
                    for (int r = (int)Math.Floor(lo); r <= (int)Math.Ceiling(hi); r++)
                    { double o = Math.Max(0, Math.Min(r + 0.5, hi) - Math.Max(r - 0.5, lo)); if (o > 0) ws.Add((Math.Clamp(r, 0, 63), o)); }
                    return ws.ToArray();
                }).ToArray();
            }).ToArray();
        readonly System.Threading.ThreadLocal<St> st = new(() => new St()); // 每线程一份状态

        /// <summary>
        /// The option is parsed as an index into Levels; it defaults to 2 and is clamped to 0..2.
        /// </summary>
        public static int LevelIdx() => Math.Clamp(int.TryParse(ReactiveEffect.OptValue(OSoftLevel) ?? "", out var L) ? L : 2, 0, 2);

        public double Band(Music m, double t, double u)
        {
            if (!AudioMeter.LiveThread) return m.Band(u);
            int li = LevelIdx();
            // 频带中心频率处的增益
            double G(int bv) => m.Tune.HzGain(CenterHz[li][bv]);
            var T = Levels[li];
            var s = st.Value;
            // On a new generation, PeakT = −9 makes any hold already expired, and PrevT = −9 lets
            // the next onset sample be taken at once.
            if (MusicSnap.Gen != 0 && s.Snap != MusicSnap.Gen) { s.Snap = MusicSnap.Gen; Array.Clear(s.H); Array.Clear(s.Fe); Array.Fill(s.PeakT, -9d); s.Prev = null; s.PrevT = -9d; }
            // The first call adopts t as the previous time, so dt starts at zero.
            if (double.IsNaN(s.T)) s.T = t;
            if (t != s.T)
            {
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
                        // Power is averaged in the linear domain, then converted back to dB. The
                        // 1e-12 floor keeps Log10 finite when every weighted row is silent.
                        foreach (var (r, o) in Weights[li][k]) { e += Math.Pow(10, m.Raw[r] / 10) * o; w += o; }
                        raw[k] = 10 * Math.Log10(e / Math.Max(w, 1e-9) + 1e-12);
                    }
                    s.Mu ??= (double[])raw.Clone();
                    // Baseline and variance are exponential moving averages with time constant
                    // Tau.
                    double vn = 1 - Math.Exp(-dt / T.Tau);
                    for (int b = 0; b < K; b++) { s.Mu[b] += (raw[b] - s.Mu[b]) * vn; s.Vr[b] += ((raw[b] - s.Mu[b]) * (raw[b] - s.Mu[b]) - s.Vr[b]) * vn; }
                }
                double clf = s.Mu?.Average() ?? 0, cls = Math.Sqrt(s.Vr.Average());
                var q = new double[K];                                    // 相对基线的电平
                if (s.Mu != null)
                    for (int b = 0; b < K; b++) q[b] = raw[b] - ((1 - T.PerBand) * clf + T.PerBand * s.Mu[b]);
                double qm = q.Average();
                var df = new double[K];                                   // 起音增量，约每 33ms 取一次
                // Onsets are measured at most every 33 ms. Between samples, df stays zero and only
                // the decaying Fe carries the attack.
                if (!sil && t - s.PrevT >= 0.033)
                {
                    if (s.Prev != null)
                        for (int b = 0; b < K; b++) df[b] = Math.Max(0, raw[b] - s.Prev[b]);
                    double dfm = df.Average();
                    // Subtracting Fcon × mean suppresses broadband jumps, so only bands that rise
                    // more than the rest register.
                    for (int b = 0; b < K; b++) df[b] -= T.Fcon * dfm;
                    s.Prev = (double[])raw.Clone(); s.PrevT = t;
                }
                for (int b = 0; b < K; b++)
                {
                    double strong = 0;
                    double den = Math.Max((1 - T.SigOwn) * cls + T.SigOwn * Math.Sqrt(s.Vr[b]), T.SigMin);
                    // The onset envelope takes the fresh normalised rise or the decayed previous
                    // value, whichever is larger.
                    s.Fe[b] = Math.Max(Math.Max(0, df[b]) / den, s.Fe[b] * Math.Exp(-dt / T.Ftau));
                    if (!sil && s.Mu != null)
                    {
                        double ev = q[b] + T.Con * (q[b] - qm);   // 高于自身基线、并胜过各档平均的部分
                        // ev is mapped from [−Lo·den, Hi·den] onto [0, 1] before the gamma curve.
                        // For example, Lo = 0.6, Hi = 2.72 and ev = 0 give 0.18 before gamma.
                        strong = Math.Pow(Math.Max(0, Math.Min(1, (ev + T.Lo * den) / ((T.Lo + T.Hi) * den))), T.Gamma) + T.Wf * s.Fe[b];
                    }
                    // 上升快；回落前先保持 Hold 秒
                    if (strong > s.H[b]) { s.H[b] += (strong - s.H[b]) * (1 - Math.Exp(-dt / (Rise * m.Tune.RiseMul))); s.PeakT[b] = t; }
                    else if (t - s.PeakT[b] > Hold)
                    { s.H[b] += (strong - s.H[b]) * (1 - Math.Exp(-dt / (T.Fall * m.Tune.FallMul))); }
                }
            }
            double cm = m.Tune.ColMix;
            double bk = Math.Max(0, Math.Min(1, u)) * 23.0;
            // bi is capped at K−2 so bi+1 stays in range; bi0 is the nearest band, with halves
            // rounded away from zero.
            int bi = Math.Min(K - 2, (int)bk), bi0 = (int)Math.Round(bk, MidpointRounding.AwayFromZero);
            double bf = bk - bi, bb = s.H[bi0] * G(bi0) * T.Gain;   // 最近档
            double bl = (s.H[bi] * G(bi) * (1 - bf) + s.H[bi + 1] * G(bi + 1) * bf) * T.Gain;  // 相邻两档线性插值
            if (cm <= 0) return bl; if (cm >= 1) return bb;
            return bl * (1 - cm) + bb * cm;
        }
    }
}
