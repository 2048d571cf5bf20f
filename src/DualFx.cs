namespace DeviceBattery;

// ═══════════════════════════════════════════════════════════════════════════
//  DualFx · 双灯板效果
//  块4=氛围底层 / 块5=打字 LOVE / 块6=按键染色（位图逐像素）
//  块7=动态渐变 —— 源+方向+滚动+变色 合一
// ═══════════════════════════════════════════════════════════════════════════
public static class DualFx
{
    public const string LoveName = "打字 LOVE";
    public const string LoveTopDef = "#FF4D8D";
    public const string LoveBottomDef = "#8A5CFF";
    public const string LoveSingleDef = "#FF4D8D";

    public readonly record struct C(double R, double G, double B);   // 合法线性 RGB，0~1

    static readonly C White = new(1, 1, 1), Black = new(0, 0, 0);
    const double Attack = .20;                         // 变化发起的爬升窗口

    // 群色组
    public static readonly C[] DualGroup = { Hex("#FF3CAC"), Hex("#784BA0"), Hex("#2B86C5") };

    public readonly record struct Key(int Slot, int Code, string Name, double X, double Y, double W, double H);

    // ═══ 块4 · 氛围底层
    public sealed class Geo
    {
        public int N;
        public double[] U;                             // 归一中心 X
        public double[] V;                             // 归一中心 Y
        public double[] Hk;                            // 归一高度
        public int[] Slot;                             // 0-based 槽号
        public double X0, X1, Y0, Y1, W = 1, H = 1;
        public int[] Letter;                           // -1=非字母, 0..3=字母序号
        public int[] Stroke;                           // 笔画序号；非字母是 -1
        public int Strokes;
    }

    public static Geo GeoOf(IReadOnlyList<Key> K)
    {
        var g = new Geo { N = K.Count };
        var hs = K.Select(k => k.H).OrderBy(h => h).ToArray();
        // Row unit is the median key height plus 3 %, never below 1; with no keys it is 32.
        // Example: heights 30, 32, 40 give 32 × 1.03 = 32.96.
        var unit = Math.Max(1, (hs.Length == 0 ? 32 : hs[hs.Length / 2]) * 1.03);
        g.U = K.Select(k => (k.X + k.W / 2) / unit).ToArray();
        g.V = K.Select(k => (k.Y + k.H / 2) / unit).ToArray();
        g.Hk = K.Select(k => k.H / unit).ToArray();
        g.Slot = K.Select(k => k.Slot).ToArray();
        double x0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y0 = double.PositiveInfinity, y1 = double.NegativeInfinity;
        foreach (var k in K)
        { x0 = Math.Min(x0, k.X / unit); x1 = Math.Max(x1, (k.X + k.W) / unit);
          y0 = Math.Min(y0, k.Y / unit); y1 = Math.Max(y1, (k.Y + k.H) / unit); }
        if (K.Count == 0) { x0 = 0; x1 = 1; y0 = 0; y1 = 1; }
        // W and H are at least 1 so the normalized positions never divide by zero.
        g.X0 = x0; g.X1 = x1; g.Y0 = y0; g.Y1 = y1; g.W = Math.Max(1, x1 - x0); g.H = Math.Max(1, y1 - y0);
        g.Letter = Enumerable.Repeat(-1, K.Count).ToArray();
        g.Stroke = Enumerable.Repeat(-1, K.Count).ToArray();
        var pic = new LoveShow.Pic(K.Select(k => new LoveShow.Key(k.Code, k.Name, k.X / unit, k.Y / unit, k.W / unit, k.H / unit)).ToArray());
        int total = 0;
        // Letters are numbered 0..3 and strokes counted across all letters in that order. A key
        // claimed by an earlier letter keeps it.
        for (int l = 0; l < 4; l++)
        {
            var codes = LoveShow.LetterCodes(l);
            foreach (int code in codes)
                foreach (int i in pic.Target(code))
                    if (g.Letter[i] < 0) { g.Letter[i] = l; g.Stroke[i] = total; total++; }
        }
        g.Strokes = total;
        return g;
    }
    public struct AmbOpt { public C A, B; }
    public static readonly string[] AmbNames = { "上下流光", "呼吸流光", "双色潮汐", "双层星光" };
    public static readonly string[] AmbDefA = { "#FF4D8D", "#FFB347", "#19F0C8", "#FFD36E" };
    public static readonly string[] AmbDefB = { "#38D6FF", "#7C5CFF", "#4B5BFF", "#FF5C8A" };   // 青蓝·紫蓝·靛蓝·玫粉
    static double Cl(double x) => Math.Min(1, Math.Max(0, x));
    static double Sm(double a, double b, double x) { double c = Cl((x - a) / (b - a)); return c * c * (3 - 2 * c); }   // 平滑边
    static C Mix(C a, C b, double t) => new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
    static C Sc(C a, double k) => new(a.R * k, a.G * k, a.B * k);
    static double Fr(double x) => x - Math.Floor(x);
    /// <summary>
    /// Deterministic pseudo-random value in [0,1).
    /// </summary>
    static double Hash(double a, double b) { double v = Math.Sin(a * 127.1 + b * 311.7) * 43758.5453; return v - Math.Floor(v); }

    // 单层：上下两片混合
    public static C AmbSingle(int kind, double t, Geo g, int i, AmbOpt o, bool flipH = false, bool flipV = false)
        => Blend(Amb(kind, t, g, i, -.25, o, flipH, flipV), Amb(kind, t, g, i, .25, o, flipH, flipV));
    /// <summary>
    /// dy selects the upper (dy &lt; 0, colour A) or lower (colour B) half of the key, sampled at
    /// ±0.25 key height. Flips mirror the normalized position.
    /// </summary>
    public static C Amb(int kind, double t, Geo g, int i, double dy, AmbOpt o, bool flipH = false, bool flipV = false)
    {
        bool A = dy < 0;                       // 这一片是否该画 A（「A 上 / B 下」一律如此）
        double uu = (g.U[i] - g.X0) / g.W, vv = (g.V[i] + dy * g.Hk[i] - g.Y0) / g.H;
        if (flipH) uu = 1 - uu;
        if (flipV) vv = 1 - vv;
        switch (kind)
        {
            case 0:
            {
                // 上下流光
                double ph = A ? uu * 1.6 + vv * .35 - t * .22 : uu * 1.6 - vv * .35 + t * .22 + .5;
                double e = .5 + .5 * Math.Cos(2 * Math.PI * ph);
                double k = .16 + .84 * Math.Pow(e, 2.2);
                return Sc(Mix(A ? o.A : o.B, White, 0.28 * Math.Pow(e, 8)), k);
            }
            case 1:
            {
                // 呼吸流光
                if (A)
                {
                    double l = .5 - .5 * Math.Cos(2 * Math.PI * (t / 4.0 - uu * .12));
                    return Sc(o.A, .12 + .88 * Math.Pow(l, 1.6));
                }
                // The sweep head crosses the board every 3.2 s. Ahead of the head (s < 0) light
                // cuts off sharply (×40); behind it a slower tail fades (×5).
                double s = Fr(t / 3.2) * 1.5 - .25 - uu;
                double q = s >= 0 ? Math.Exp(-s * 5) : Math.Exp(s * 40), p = .06 + .94 * q;
                return Sc(Mix(o.B, White, .35 * Math.Exp(-Math.Abs(s) * 30)), p);
            }
            case 2:
            {
                // 双色潮汐
                double wave = .5 + .36 * Math.Sin(2 * Math.PI * t / 6.0) + .08 * Math.Sin(2 * Math.PI * (uu * 1.3 - t / 4.0));
                // The glow is a Gaussian band 0.16 wide around the tide line. Above the line the
                // colour is A, below it B, blended over ±0.06, with a narrow white crest.
                double n = vv - wave, p = 0.30 + 0.70 * Math.Exp(-Math.Pow(n / .16, 2));
                var colTide = Mix(o.A, o.B, Sm(-.06, .06, n));
                return Mix(Sc(colTide, p), White, 0.45 * Math.Exp(-Math.Pow(n / .045, 2)));
            }
            default:
            {
                // 双层星光
                double ph = Hash(g.Slot[i], A ? 1 : 2), spd = .25 + .45 * Hash(g.Slot[i], A ? 3 : 4);
                double p = Math.Pow(Math.Max(0, Math.Sin(2 * Math.PI * (t * spd + ph))), 6);
                return Mix(Sc(A ? o.A : o.B, .10 + .90 * p), White, 0.35 * Math.Pow(p, 3));
            }
        }
    }

    // 混合两层（取平均色，亮度按两层中最大亮度）
    public static C Blend(C a, C b)
    {
        double ua = Math.Max(a.R, Math.Max(a.G, a.B)), ub = Math.Max(b.R, Math.Max(b.G, b.B));
        var av = new C((a.R + b.R) / 2, (a.G + b.G) / 2, (a.B + b.B) / 2);
        double ua2 = Math.Max(av.R, Math.Max(av.G, av.B));
        // Averages the two colours, then rescales so the brightest channel equals the brighter
        // input. Example: (1,0,0) and (0,0,1) average to (.5,0,.5) and scale by 2 to (1,0,1). A
        // black average stays black.
        return !(ua2 <= 1e-9) ? Sc(av, Math.Max(ua, ub) / ua2) : Black;
    }

    // ═══ 块5 · 打字 LOVE
    public sealed class LoveState
    {
        public int Cnt;                                            // 当前句已按键数
        public int Progress;                                       // 当前周期已写到第几笔
        public double LastT = double.NegativeInfinity;
        public double[] LetterAt = { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
        public double[] StrokeAt = Array.Empty<double>();          // 每笔出现的时间（笔画表大小变了自动重建）
        public double DoneAt = double.NegativeInfinity;            // 本周期写满那一笔的时间
        public double RiseAt = double.NegativeInfinity;            // 脉冲重新计时的时间
        public double[] RiseFrom = new double[2];                  // [0]=上 [1]=下：重新计时的起点亮度
        public double[] LetterFrom = new double[8];                // [字母*2+层]：每个字母的起点亮度
    }

    public static C[] Love(Geo g, IReadOnlyList<double> ts, double now, double sp, LoveState st, LoveOpt o, int layer)
    {
        void Reset() { st.Cnt = 0; st.Progress = 0; st.DoneAt = double.NegativeInfinity; for (int i = 0; i < st.StrokeAt.Length; i++) st.StrokeAt[i] = double.NegativeInfinity; }
        double fps = Math.Max(.3, sp);
        double span = o.Hold + o.Fade;
        // Stroke times are rebuilt whenever the stroke count from the geometry changes.
        if (st.StrokeAt.Length != g.Strokes) { st.StrokeAt = Enumerable.Repeat(double.NegativeInfinity, g.Strokes).ToArray(); st.Progress = 0; }
        // Timestamps more than one second behind the last one count as a clock restart and clear
        // all state.
        if (ts.Count > 0 && ts[ts.Count - 1] < st.LastT - 1)          // 时间轴回退
        { Reset(); st.LastT = double.NegativeInfinity; st.RiseAt = double.NegativeInfinity; for (int l = 0; l < 4; l++) st.LetterAt[l] = double.NegativeInfinity; }

        // 每次上升沿：把脉冲起点接到此刻的亮度、把本次的笔画排到时间表末尾
        foreach (double t in ts)
        {
            // Only timestamps newer than LastT are processed, so passing the same list again
            // changes nothing.
            if (t <= st.LastT) continue;
            // A gap longer than hold plus fade means everything has gone dark, so the word
            // restarts from its first letter and stroke.
            if ((t - st.LastT) * fps > span) Reset();                 // 间隔超过整段亮灭 → 整句重写
            int k = st.Cnt % 4;
            for (int l = 0; l < 2; l++)
            {
                double lag = l == 1 ? .05 : 0;
                // Each new press restarts the pulse from the level shown at that instant, so a key
                // pressed mid-fade climbs on from there instead of dropping to zero. The bottom
                // layer lags 0.05 units.
                st.RiseFrom[l] = Lvl(t, st.RiseAt, st.RiseFrom[l], st.LastT, fps, o.Hold, span, lag);
                st.LetterFrom[k * 2 + l] = Lvl(t, st.LetterAt[k], st.LetterFrom[k * 2 + l], st.LetterAt[k], fps, o.Hold, span, lag);
            }
            st.RiseAt = t;
            st.LetterAt[k] = t;
            st.Cnt++;
            if (g.Strokes > 0)
            {
                int before = st.Progress;
                // Each press writes ceil(Strokes / 12) strokes, so about twelve presses fill the
                // word. Example: 30 strokes give 3 per press.
                int n = Math.Max(1, (int)Math.Ceiling(g.Strokes / 12.0));
                // Strokes from one press appear 0.03 / fps seconds apart instead of all at once.
                for (int j = 0; j < n && st.Progress < g.Strokes; j++) { st.StrokeAt[st.Progress] = t + j * .03 / fps; st.Progress++; }
                // DoneAt is set only by the press that completes the word, never again in the same
                // cycle.
                if (before < g.Strokes && st.Progress >= g.Strokes) st.DoneAt = t;
            }
            st.LastT = t;
        }

        // layer < 0 is top, > 0 is bottom, 0 is a single-layer board.
        var cur = layer < 0 ? o.Top : layer > 0 ? o.Bottom : o.Single;
        bool on = layer < 0 ? o.TopOn : layer > 0 ? o.BottomOn : true;
        var K = new C[g.N];
        // A disabled layer returns all black.
        if (!on) return K;
        double lag2 = layer > 0 ? .05 : 0; int li = layer > 0 ? 1 : 0;
        double f = (now - st.LastT) * fps;
        double risLvl = (Lvl(now, st.RiseAt, st.RiseFrom[li], st.LastT, fps, o.Hold, span, lag2));
        // The gloss band sweeps normalized X from −0.2 to 1.2 once every 2.2 / fps seconds. `now %
        // 1e5` keeps the phase argument small.
        double glossKey = Fr(now % 1e5 * fps / 2.2) * 1.4 - Attack;
        for (int i = 0; i < g.N; i++)
        {
            double lvl = 0, gloss = 0;
            int L = g.Letter[i];
            if (L >= 0)
                switch (o.Mode)
                {
                    case 1: { double start = st.LetterFrom[L * 2 + li]; lvl = Lvl(now, st.LetterAt[L], start, st.LetterAt[L], fps, o.Hold, span, lag2); break; }
                    // A stroke is lit only once it has appeared. After a restarted pulse it
                    // follows the shared rise level; otherwise it fades on the hold/fade curve
                    // since the last press.
                    case 2: { int idx = g.Stroke[i]; double w = idx >= 0 && idx < st.StrokeAt.Length ? st.StrokeAt[idx] : double.NegativeInfinity; lvl = double.IsFinite(w) ? Sm(0, Attack, (now - w) * fps - lag2) * (st.RiseFrom[li] > 0 ? risLvl : 1 - Sm(o.Hold, span, f - lag2)) : 0;
                        break; }
                    default: lvl = risLvl; break;
                }
            double u = (g.U[i] - g.X0) / g.W;
            if (o.Gloss && lvl > 0) gloss = Math.Max(gloss, .40 * lvl * Math.Exp(-Math.Pow((u - glossKey) / .06, 2)));
            // Base is a floor that also lights non-letter keys.
            double al = Math.Max(o.Base, lvl);
            K[i] = Mix(Sc(cur, al), White, Cl(gloss) * al);
        }
        return K;
    }

    // 字母键恢复为原图颜色（纯黑/纯白模式不处理）
    public static void KeepLove(Geo g, int mode, byte[] t0b, byte[] b0b, byte[] ab, byte[] bb)
    {
        // Modes 4 and 5 blank a whole layer, so letters are not restored.
        if (mode is 4 or 5) return;
        for (int i = 0; i < g.N; i++)
        {
            int si = g.Slot[i] * 3;
            // Non-letter keys are skipped, as are slots whose RGB triple would pass the end of the
            // shortest buffer.
            if (g.Letter[i] < 0 || si < 0 || si + 2 >= Math.Min(Math.Min(t0b.Length, b0b.Length), Math.Min(ab.Length, bb.Length))) continue;
            for (int c = 0; c < 3; c++) { ab[si + c] = t0b[si + c]; bb[si + c] = b0b[si + c]; }
        }
    }
    static double Lvl(double now, double at, double from, double last, double rate, double hold, double life, double lag)
    {
        // The level ramps from `from` up to 1 over Attack units after `at`, holds for `hold` units
        // after `last`, then fades to 0 by `life`. A never-set `at` and `last` give 1 × 0, so an
        // idle layer stays dark.
        double f = (now - at) * rate - lag;
        double back = (now - last) * rate - lag;                      // 距最后一次按键已过多久
        double up = f < 0 ? from : from + (1 - from) * Sm(0, Attack, f);
        double dn = back < 0 ? 1 : 1 - Sm(hold, life, back);
        return up * dn;
    }

    public sealed class LoveOpt
    {
        public int Mode;                                           // 0 单色点亮 1 字母变色 2 笔画依次
        public double Hold = 1.6, Fade = 1.2, Base = .05;
        public bool Gloss = true, TopOn = true, BottomOn = true;
        public C Top = new(1, .302, .553), Bottom = new(.541, .361, 1), Single = new(1, .302, .553);
    }

    // ═══ 块6 · 按键染色（位图逐像素）
    public static byte Rb(double v) => (byte)Math.Clamp(Math.Floor(v + .5), 0, 255);
    public static C Hsv(double h0, double s, double v)
    {
        double hh = (h0 - Math.Floor(h0)) * 6, i = Math.Floor(hh), ff = hh - i, p = v * (1 - s), q = v * (1 - ff * s), rr = v * (1 - (1 - ff) * s);
        var (r, gg, b) = ((int)i % 6) switch { 0 => (v, rr, p), 1 => (q, v, p), 2 => (p, v, rr), 3 => (p, q, v), 4 => (rr, p, v), _ => (v, p, q) };
        return new C(r, gg, b);
    }
    /// <summary>
    /// Any parse failure, including null, yields white.
    /// </summary>
    public static C Hex(string s)
    { try { int v = Convert.ToInt32(s.Trim('#', ' '), 16); return new C(((v >> 16) & 255) / 255.0, ((v >> 8) & 255) / 255.0, (v & 255) / 255.0); } catch { return White; } }

    // 色相旋转 + 饱和度倍率
    public static (byte r, byte g, byte b) HueShift(byte r0, byte g0, byte b0, double deg, double satMul)
    {
        double r = r0 / 255.0, g = g0 / 255.0, b = b0 / 255.0;
        double mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b)), d = mx - mn;
        double h = 0;
        // Greys (d = 0) keep hue 0 and saturation 0, so they stay grey whatever the shift.
        if (d > 0) { if (mx == r) { h = (g - b) / d; if (h < 0) h += 6; } else if (mx == g) h = (b - r) / d + 2; else h = (r - g) / d + 4; h /= 6; }
        h += deg / 360; h -= Math.Floor(h);
        // Value is kept, and saturation is multiplied and capped at 1.
        double s = Math.Min(1, (mx > 0 ? d / mx : 0) * satMul);
        var c = Hsv(h, s, mx);
        return (Rb(c.R * 255), Rb(c.G * 255), Rb(c.B * 255));
    }


    // ═══ 块7 · 动态渐变
    //   源：颜色(色相滚动) vs 色组；方向；滚动速率
    public readonly record struct PK(int Slot, double U, double V, int Ord);   // 逐键几何：槽号 0-based、全局归一 X/Y、按行列的序号
    public static PK[] PkGeo(IReadOnlyList<Key> K)
    {
        if (K.Count == 0) return Array.Empty<PK>();
        double x0 = K.Min(k => k.X), x1 = K.Max(k => k.X + k.W), y0 = K.Min(k => k.Y), y1 = K.Max(k => k.Y + k.H);
        var seq = Enumerable.Range(0, K.Count).OrderBy(i => K[i].Y).ThenBy(i => K[i].X).ThenBy(i => K[i].Slot).ToArray();
        var ord = new int[K.Count]; for (int p = 0; p < seq.Length; p++) ord[seq[p]] = p;
        // U and V run 0..1 over the board bounds. Ord is reading order (row, then column, then
        // slot), so ties are deterministic.
        return K.Select((k, i) => new PK(k.Slot, (k.X + k.W / 2 - x0) / Math.Max(1e-9, x1 - x0), (k.Y + k.H / 2 - y0) / Math.Max(1e-9, y1 - y0), ord[i])).ToArray();
    }
    // 随机取色：按槽号与轮次散列，每键颜色稳定
    public static int Pick(int slot, int round, int n)
    {
        // Integer mixing hash with intended wraparound. The unsigned modulo keeps the index in [0,
        // n); n ≤ 0 is treated as 1, which returns 0.
        unchecked { int x = slot * unchecked((int)0x9E3779B1) + round * unchecked((int)0x85EBCA77) + 0x165667B1; int h = (x ^ ((int)((uint)x >> 15))) * unchecked((int)0x85EBCA77); h = (h ^ ((int)((uint)h >> 13))) * unchecked((int)0xC2B2AE3D); return (int)((uint)(h ^ ((int)((uint)h >> 16))) % (uint)Math.Max(1, n)); }
    }

    public struct StyleP
    {
        public int Mode;                                            // 0 不变 1 追亮 2 压暗 3 染色 4 纯黑 5 纯白 6 色相 7 动态渐变
        public double Dim, Top, Bot, Hue, Sat, Mix;
        public C Color;
        public bool Swap;
        public int Src, Dir, Order;                                 // 7：Src 0 颜色/1 色组；颜色 Dir 0 横 1 竖 2 斜 3 径；Order 1 随机
        public double Flow, Rotate, T;                              // 色相流速；色组每步秒数；时间
        public C[] Colors;                                          // 色组
        public PK[] Pk;                                             // 逐键几何
        public bool TopFix;                                         // 上层按亮度固定为 TopColor
        public C TopColor;
        public int Target;                                          // 0 常规 1 上下互换处理

        public static StyleP Def(int mode, C color) => new() { Mode = mode, Dim = .35, Top = 1, Bot = 1, Hue = 40, Sat = 1, Mix = 1, Color = color, Colors = Array.Empty<C>(), Pk = Array.Empty<PK>() };
    }

    public static C PerKey(StyleP p, PK k)
    {
        if (p.Src == 0)
        {
            // Dir 3 uses distance from the centre divided by √0.5, so corners reach hue 1.
            double h0 = p.Dir == 1 ? k.V : p.Dir == 2 ? (k.U + k.V) / 2 : p.Dir == 3 ? Math.Sqrt((k.U - .5) * (k.U - .5) + (k.V - .5) * (k.V - .5)) / .7071067811865476 : k.U;
            // Flow 100 moves the hue a quarter turn per second, a full cycle in 4 s.
            return Hsv(h0 + p.T * p.Flow / 100 * .25, 1, 1);
        }
        var cs = p.Colors ?? Array.Empty<C>(); int n = cs.Length;
        if (n == 0) return new C(0, 0, 0);
        // The double modulo keeps the index non-negative.
        C At(int r) => cs[p.Order == 1 ? Pick(k.Slot, r, n) : ((k.Ord + r) % n + n) % n];
        if (p.Rotate <= 0) return At(0);
        // Example: Rotate 2, T 5.8 → bt 2.9, step 2, s = (0.9 − 0.7) / 0.3 ≈ 0.67 toward the next
        // colour.
        double bt = p.T / p.Rotate, f = Math.Floor(bt), s = Cl((bt - f - .7) / .3);            // 每步末尾 30% 过渡到下一色
        // The step index wraps at one million so the int cast stays in range.
        int r0 = (int)(f % 1000000);
        if (s <= 0) return At(r0);
        var a = At(r0); var b = At(r0 + 1);
        return new C(a.R + (b.R - a.R) * s, a.G + (b.G - a.G) * s, a.B + (b.B - a.B) * s);
    }

    public static void Style(StyleP p, byte[] top, byte[] bottom)
    {
        // Target 1 reruns with the buffers and the Top/Bot factors exchanged. Target is cleared,
        // so this recurses only once.
        if (p.Target == 1 && p.Mode is not (0 or 4 or 5))
        { var q = p; q.Target = 0; q.Top = p.Bot; q.Bot = p.Top; Style(q, bottom, top); return; }
        int n = Math.Min(top.Length, bottom.Length);
        if (p.Mode == 0 && !p.Swap && !p.TopFix) return;
        // The snapshot is taken before any write, so every mode and FixTop read the original top.
        var t0 = (byte[])top.Clone();
        void FixTop()
        {
            if (p.Mode == 5) return;
            var tc = new[] { p.TopColor.R, p.TopColor.G, p.TopColor.B };
            for (int j = 0; j + 2 < n; j += 3)
            {
                double lum = Math.Max(t0[j], Math.Max(t0[j + 1], t0[j + 2])) / 255.0;
                for (int c = 0; c < 3; c++) top[j + c] = Rb(tc[c] * lum * 255.0);
            }
        }
        if (p.Mode > 0)
        {
            switch (p.Mode)
            {
                case 1: for (int i = 0; i < n; i++) bottom[i] = t0[i]; break;
                case 2: { double k = Cl(p.Dim); for (int i = 0; i < n; i++) bottom[i] = Rb(t0[i] * k); break; }
                case 3:
                {
                    double mx = Cl(p.Mix);
                    var tc = new[] { p.Color.R, p.Color.G, p.Color.B };
                    for (int j = 0; j + 2 < n; j += 3)
                    {
                        double lum = Math.Max(t0[j], Math.Max(t0[j + 1], t0[j + 2])) / 255.0;
                        // The tint is scaled by key brightness, so dark keys stay dark. Mix 0
                        // keeps the copied top colour.
                        for (int c = 0; c < 3; c++) bottom[j + c] = Rb(t0[j + c] * (1 - mx) + tc[c] * lum * 255.0 * mx);
                    }
                    break;
                }
                case 4: Array.Clear(bottom, 0, n); break;
                case 5: Array.Clear(top, 0, n); break;
                case 6:
                    for (int j = 0; j + 2 < n; j += 3)
                    {
                        var (nr, ng, nb) = HueShift(t0[j], t0[j + 1], t0[j + 2], p.Hue, p.Sat);
                        bottom[j] = nr; bottom[j + 1] = ng; bottom[j + 2] = nb;
                    }
                    break;
                case 7:
                {
                    double mx = Cl(p.Mix);
                    // Keys without geometry keep the plain copy of top.
                    for (int i = 0; i < n; i++) bottom[i] = t0[i];
                    foreach (var k in p.Pk ?? Array.Empty<PK>())
                    {
                        if (k.Slot < 0 || k.Slot * 3 + 2 >= n) continue;
                        int j = k.Slot * 3;
                        double L = Math.Max(t0[j], Math.Max(t0[j + 1], t0[j + 2])) / 255.0;
                        var c = PerKey(p, k); var tc = new[] { c.R, c.G, c.B };
                        for (int q = 0; q < 3; q++) bottom[j + q] = Rb(t0[j + q] * (1 - mx) + tc[q] * L * 255.0 * mx);
                    }
                    break;
                }
            }
            if (p.TopFix) FixTop();
            // Only these modes apply the Bot factor; mode 2 uses Dim instead.
            if (p.Mode is 1 or 3 or 5 or 6 or 7)
            {
                if (p.Bot < 1)
                { double k = Cl(p.Bot); for (int i = 0; i < n; i++) bottom[i] = Rb(bottom[i] * k); }
            }
            if (p.Mode != 5 && p.Top < 1)
            { double k = Cl(p.Top); for (int i = 0; i < n; i++) top[i] = Rb(top[i] * k); }
        }
        else if (p.TopFix) FixTop();
        // The swap runs last, after all recolouring and scaling.
        if (p.Swap)
            for (int i = 0; i < n; i++) (top[i], bottom[i]) = (bottom[i], top[i]);
    }

    /// <summary>
    /// Truncates, unlike Rb, which rounds: 0.999 gives 254 here and 255 from Rb.
    /// </summary>
    public static int Byte(double v) => (int)Math.Clamp(v * 255, 0, 255);

    // ═══ 独立两层样式
    public static bool StyleRule(bool native, int scope) => !native || scope == 2;
    public static bool Identity(Style2 s) => s.Top.Src == 0 && s.Bot.Src == 0 && s.Top.Pct >= 1 && s.Bot.Pct >= 1;
    public static bool Animated2(Style2 s) => new[] { s.Top, s.Bot }.Any(l => (l.Src == 4 && l.Flow > 0) || (l.Src == 5 && l.Rotate > 0));
    public static bool NeedsPK(Style2 s) => s.Top.Src is 4 or 5 || s.Bot.Src is 4 or 5;

    public sealed class Style2
    {
        public Layer Top = new(), Bot = new();
        public double T;
        public PK[] Pk = Array.Empty<PK>();
    }
    public sealed class Layer
    {
        public int Src;                                    // 0 保持 1 跟随对面层 2 染色 3 色相 4 彩虹渐变 5 色组 6 纯黑
        public double Pct = 1;
        public int Lum;                                    // 染色：0 按原亮度 1 全亮 2 保持明度
        public double Mix = 1;
        public double Hue = 40, Sat = 1;
        public C Color = new(1, 1, 1);
        public int Dir, Order;                             // Order 0 顺序 1 随机 2 连续流动
        public double Flow;                                // 流动速度
        public double Rotate;                              // 每步秒数
        public double Offset;                              // 色带偏移（百分比）
        public C[] Colors = Array.Empty<C>();              // 色组
        public double Keep = .40;                          // Lum=2 时保留原色相的比例
        /// <summary>
        /// Shallow copy: Colors is the same array in both layers.
        /// </summary>
        public Layer Clone() => (Layer)MemberwiseClone();
    }
    // 逐像素合成
    static byte[] LayerOf(Layer me, Layer other, byte[] mine, byte[] theirs, ref ApplyCtx a) { if (me.Src != 1) return LayerSrc(me, mine, a.n, a.s.T, a.s.Pk); if (other.Src != 1) return LayerSrc(other, theirs, a.n, a.s.T, a.s.Pk); return theirs; }
    struct ApplyCtx { public int n; public Style2 s; }
    public readonly record struct TintRef(double H, double S, double V);     // 染色层的固定 H/S/V
    public static TintRef TintRefOf(C c)
    {
        double mx = Math.Max(c.R, Math.Max(c.G, c.B)), mn = Math.Min(c.R, Math.Min(c.G, c.B)), d = mx - mn;
        double h = 0;
        if (d > 0) { if (mx == c.R) { h = (c.G - c.B) / d; if (h < 0) h += 6; } else if (mx == c.G) h = (c.B - c.R) / d + 2; else h = (c.R - c.G) / d + 4; h /= 6; }
        return new TintRef(h, mx > 0 ? d / mx : 0, mx);
    }
    public static C TintPx(byte r0, byte g0, byte b0, TintRef p, double keep)
    {
        double r = r0 / 255.0, g = g0 / 255.0, b = b0 / 255.0;
        double mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b)), d = mx - mn;
        if (!(mx > 0)) return new C(0, 0, 0);
        double sSrc = 0, hSrc = 0;
        if (d > 0) { if (mx == r) { hSrc = (g - b) / d; if (hSrc < 0) hSrc += 6; } else if (mx == g) hSrc = (b - r) / d + 2; else hSrc = (r - g) / d + 4; hSrc /= 6; }
        sSrc = d / mx;
        // Saturated source pixels keep part of their hue offset, scaled by keep. Greys take the
        // tint hue exactly.
        double kp = Cl(keep) * sSrc;
        // Brightness is 70 % max channel and 30 % Rec. 709 luma.
        double lu = .7 * mx + .3 * (.2126 * r + .7152 * g + .0722 * b);
        double ang = 2 * Math.PI * (hSrc - p.H);
        double nh = p.H + kp / 6 * Math.Sin(ang);
        // Saturation drops by up to 40 % × kp when the source hue is opposite the tint.
        double ns = p.S * (1 - kp * .4 * (1 - Math.Cos(ang)) / 2);
        return Hsv(nh, ns, p.V * lu);
    }
    /// <summary>
    /// Built once on first use and cached.
    /// </summary>
    public static HashSet<string> NativeNames => _native ??= new HashSet<string>(AmbNames.Concat(DualFx2.MusAllNames).Concat(DualFx2.KeyNames).Concat(DualFx3.AmbNames).Concat(DualFx3.KeyNames).Concat(DualFx3.MusAllNames).Append("对流彩虹"));
    static HashSet<string>? _native;
    public static C PerKey2(Layer L, PK k, double t)
    {
        if (L.Src == 5 && L.Order == 2)
        {
            int n = L.Colors.Length;
            // An empty group gives white here, whereas PerKey gives black.
            if (n == 0) return White;
            // Position runs mostly along X. Offset shifts it by a percentage, and Rotate is the
            // number of seconds for one full pass.
            double h = (k.U * .85 + k.V * .15) * .9 - L.Offset / 100 + (L.Rotate > 0 ? t / L.Rotate : 0);
            double f = (h - Math.Floor(h)) * n;
            int i = Math.Min(n - 1, (int)Math.Floor(f));
            return Mix(L.Colors[i], L.Colors[(i + 1) % n], f - Math.Floor(f));
        }
        var p = StyleP.Def(7, White);
        p.Src = L.Src == 4 ? 0 : 1; p.Dir = L.Dir; p.Flow = L.Flow; p.Colors = L.Colors; p.Order = L.Order == 1 ? 1 : 0; p.Rotate = L.Rotate;
        p.T = t; return PerKey(p, k);
    }
    public static byte[] LayerSrc(Layer L, byte[] bas, int n, double t, PK[] pk)
    {
        var B = (byte[])bas.Clone();
        switch (L.Src)
        {
            case 2:
                if (L.Lum == 2)
                {
                    double mx = Cl(L.Mix);
                    var tref = TintRefOf(L.Color);
                    for (int j = 0; j + 2 < n; j += 3) { var o = TintPx(bas[j], bas[j + 1], bas[j + 2], tref, L.Keep); var tc = new[] { o.R, o.G, o.B }; for (int c = 0; c < 3; c++) B[j + c] = Rb(bas[j + c] * (1 - mx) + tc[c] * 255.0 * mx); }
                }
                else
                {
                    double mx = Cl(L.Mix);
                    var tc = new[] { L.Color.R, L.Color.G, L.Color.B };
                    for (int j = 0; j + 2 < n; j += 3) { double lum = L.Lum == 1 ? 1 : Math.Max(bas[j], Math.Max(bas[j + 1], bas[j + 2])) / 255.0; for (int c = 0; c < 3; c++) B[j + c] = Rb(bas[j + c] * (1 - mx) + tc[c] * lum * 255.0 * mx); }
                }
                break;
            case 3:                                // 色相
                for (int j = 0; j + 2 < n; j += 3) { var hh = HueShift(bas[j], bas[j + 1], bas[j + 2], L.Hue, L.Sat); B[j] = hh.r; B[j + 1] = hh.g; B[j + 2] = hh.b; }
                break;
            case 4:                                // 彩虹渐变
            case 5:                                // 色组
            {
                double mx = Cl(L.Mix);
                foreach (var k in pk ?? Array.Empty<PK>())
                {
                    if (k.Slot < 0 || k.Slot * 3 + 2 >= n) continue;
                    int j = k.Slot * 3;
                    double lum = Math.Max(bas[j], Math.Max(bas[j + 1], bas[j + 2])) / 255.0;
                    var c = PerKey2(L, k, t); var tc = new[] { c.R, c.G, c.B };
                    for (int q = 0; q < 3; q++) B[j + q] = Rb(bas[j + q] * (1 - mx) + tc[q] * lum * 255.0 * mx);
                }
                break;
            }
            case 6:                                // 纯黑
                Array.Clear(B, 0, n); break;
        }
        return B;
    }
    public static void Style2Apply(Style2 s, byte[] top, byte[] bottom)
    {
        var a = new ApplyCtx { s = s, n = Math.Min(top.Length, bottom.Length) };
        // Both layers read snapshots, so one layer's result never feeds the other.
        byte[] top0 = (byte[])top.Clone(), bottom0 = (byte[])bottom.Clone();
        byte[] sT = LayerOf(a.s.Top, a.s.Bot, top0, bottom0, ref a), sB = LayerOf(a.s.Bot, a.s.Top, bottom0, top0, ref a);
        // Pct never scales a black (Src 6) layer.
        if (a.s.Top.Src != 6 && a.s.Top.Pct < 1)
        { double k = Cl(a.s.Top.Pct); for (int i = 0; i < a.n; i++) sT[i] = Rb(sT[i] * k); }
        if (a.s.Bot.Src != 6 && a.s.Bot.Pct < 1)
        { double k = Cl(a.s.Bot.Pct); for (int i = 0; i < a.n; i++) sB[i] = Rb(sB[i] * k); }
        for (int i = 0; i < a.n; i++) { top[i] = sT[i]; bottom[i] = sB[i]; }
    }

    // ═══ 旧式 StyleP 转为两层样式
    public static Style2 Migrate(StyleP o)
    {
        var top = new Layer(); var bot = new Layer();
        int m = o.Mode is >= 0 and <= 7 ? o.Mode : 0;
        // Mirrors the Target rule in Style.
        int onTop = (o.Target == 1 && m is not (0 or 4 or 5)) ? 1 : 0;
        switch (m)
        {
            case 1: case 2: top.Src = 1; break;
            case 3: top.Src = 2; top.Color = o.Color; top.Mix = o.Mix; break;
            case 4: top.Src = 6; break;
            case 5: bot.Src = 6; break;
            case 6: top.Src = 3; top.Hue = o.Hue; top.Sat = o.Sat; break;
            case 7: top.Src = o.Src == 0 ? 4 : 5; top.Dir = o.Dir; top.Flow = o.Flow; top.Colors = o.Colors ?? Array.Empty<C>(); top.Order = o.Order == 1 ? 1 : 0; top.Rotate = o.Rotate; top.Mix = o.Mix; break;
        }
        // Mode 4 clears the effect layer, so its Pct is 1. Mode 2 carries Dim as brightness. `te`
        // is the same object as `top`.
        if (m != 0) { var batN = m == 4 ? 1d : (m == 2 ? o.Dim : (onTop == 1 ? o.Top : o.Bot)); var te = top; te.Pct = batN; bot.Pct = (m == 5) ? 1d : (onTop == 0 ? o.Top : o.Bot); }

        if (o.TopFix && m != 5)
        {
            // TopFix becomes a tint, at original brightness, of the layer the old style left as
            // its source.
            bot.Src = 2; bot.Color = o.TopColor; bot.Mix = 1; bot.Lum = 0;
            if (top.Src == 1) top.Src = 0;
        }
        var s = new Style2();
        if (onTop == 1) { s.Top = top; s.Bot = bot; } else { s.Bot = top; s.Top = bot; }
        if (o.Swap) { (s.Top, s.Bot) = (s.Bot, s.Top);
            // When both layers just keep their contents, the swap becomes both following each
            // other.
            if (s.Top.Src == 0 && s.Bot.Src == 0) { s.Top.Src = 1; s.Bot.Src = 1; }
        }
        return s;
    }

    public static bool Animated(int mode, int src, double flow, double rotate) =>
        (mode == 7 && (src == 0 ? flow > 0 : rotate > 0));

    public static int ScopeRule(bool fxOwn, int boardScope) => fxOwn ? 2 : (boardScope == 0 ? 0 : 1);
}
