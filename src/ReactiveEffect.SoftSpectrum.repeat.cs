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
    internal static byte[] LoveShowFrame(double now, double sp, KeySlot[] L, Transform tr)
    {
        RGB[] o = new RGB[L.Length];
        LoveShow.Render(now, sp, LoveShowKeys(L), tr.FlipH, tr.FlipV, tr.Reverse, o);
        return TrendPack(L, o);
    }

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

    // Afterglow now stands in ReactiveEffect.SoftSpectrum.cs (its field tau in ReactiveEffect.Smoothing.cs).
    public sealed class Afterglow
    {
        readonly double tau;
    }
}
