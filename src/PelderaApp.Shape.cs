using System.Runtime.InteropServices;

namespace DeviceBattery;

/// <summary>环境灯效共用的形状、流转与水面取色函数。</summary>
public sealed partial class ReactiveEffect // Shape/OrbitMeteor/Gif/Beacon/Beam/Bloom
{
    static ReactiveEffect Duo(string name, RGB ca, RGB cb, double floor = 0.0) =>
        Amb(name, (t, _, x, _) => { // 缓慢的 ca–cb 双色漂移
            double a = 0.5 + 0.5 * Math.Sin(x * 7 - t * 1.4), b = 0.5 + 0.5 * Math.Sin(x * 7 + t * 1.4 + 1);
            // Cubing sharpens each peak; k leans the mid colour toward ca where a dominates. The
            // 1e-6 avoids 0/0.
            double wa = Math.Pow(a, 3), wb = Math.Pow(b, 3), k = a / (a + b + 1e-6);
            // The floor glow fades out once either peak weight reaches 2/3.
            double glow = floor * (1 - Math.Min(1.0, Math.Max(wa, wb) * 1.5)); // 常亮底强度
            var mid = RGB.Lerp(cb, ca, k); // 常亮中间色
            return new RGB(Math.Min(1, wa * ca.R + wb * cb.R + mid.R * glow),
                           Math.Min(1, wa * ca.G + wb * cb.G + mid.G * glow),
                           Math.Min(1, wa * ca.B + wb * cb.B + mid.B * glow));
        });

    static double BreathLevel(double p) {
        // sin² has period 1 and is 0 at integer p. Example: p=0.25 gives 0.35·0.707+0.65·0.5≈0.57;
        // the peak is 1 at p=0.5.
        double s = Math.Pow(Math.Sin(ColorMath.FmodP(p, 1) * Math.PI), 2);
        return 0.35 * Math.Sqrt(s) + 0.65 * s;
    }

    static RGB HGrad((double H, double S, double V)[] st, double u) { // HSV 渐变查表
        double n = st.Length, x = ColorMath.FmodP(u, 1) * n, f = x - Math.Floor(x);
        // The modulo guards against rounding that makes x equal n. An empty stop array throws
        // here.
        int i = (int)x % st.Length; var (ha, sa, va) = st[i]; var (hb, sb, vb) = st[(i + 1) % st.Length];
        // Shortest hue path: ha=0.9, hb=0.1 gives dh=+0.2.
        double dh = ColorMath.FmodP(hb - ha + 0.5, 1) - 0.5;
        return ColorMath.Hsv(ha + dh * f, sa + (sb - sa) * f, va + (vb - va) * f);
    }

    static RGB Grad(RGB[] st, double u) { // RGB 线性插值梯度
        double n = st.Length, x = ColorMath.FmodP(u, 1) * n;
        int i = (int)x % st.Length;
        return RGB.Lerp(st[i], st[(i + 1) % st.Length], x - Math.Floor(x));
    }

    static (double H, double S, double V)[] HsvStops(params string[] hexes) =>
        hexes.Select(h => ColorMath.ToHsv(ColorMath.Hex(h))).ToArray();

    static double RowY(double ny) => Rd(ny * (KeyFit.Rows - 1));

    /// <summary>
    /// With 6 or more rows, ny=1 yields 6.
    /// </summary>
    internal static double RowF(double ny) => KeyFit.Rows < 6 ? RowY(ny) : Math.Floor(ny * 6);

    /// <summary>
    /// Points outside the key box map outside 0..1.
    /// </summary>
    static (double, double) GenXY(double x, double y) { // canvas归一化 (0..1) → 物理键盘归一化坐标
        var kb = KeyMap.KeyBox;
        return ((x * KeyMap.Canvas.Width - kb.X) / kb.Width, (y * KeyMap.Canvas.Height - kb.Y) / kb.Height);
    }

    /// <summary>
    /// Walks the key box's rim clockwise from the top-left corner. x is stretched ×4 around 0.38,
    /// and hx is the half-length of the straight top and bottom runs. t is the distance out to the
    /// rectangle through the point, so rx and ry are that rectangle's half-sides and its perimeter
    /// is 4(rx+ry). The 1e-6 floor keeps the centre from giving 0/0.
    /// </summary>
    public static double LoopPos(double nx, double ny) { // 物理键盘周长归一化位置 ∈[0,1)，左上角起算、顺时针
        double a = 4, dx = (nx - 0.38) * a, dy = ny - 0.5, hx = a / 2 - 0.5;
        double t = Math.Max(Math.Max(Math.Abs(dx) - hx, Math.Abs(dy)), 1e-6), rx = hx + t, ry = t;
        double s;
        if (dy < 0 && Math.Abs(dy) >= Math.Abs(dx) - hx) s = dx + rx;                  // 上
        else if (dx > 0 && Math.Abs(dx) - hx > Math.Abs(dy)) s = 2 * rx + dy + ry;     // 右
        else if (dy >= 0 && Math.Abs(dy) >= Math.Abs(dx) - hx) s = 2 * rx + 2 * ry + rx - dx; // 下
        else s = 4 * rx + 2 * ry + ry - dy;                                            // 左
        // At the top-left corner s is 0 and the left side climbs back to 4rx+4ry, so the result
        // wraps continuously to 0. Example: the bottom-left corner gives (4rx+2ry)/(4rx+4ry).
        return s / (4 * (rx + ry));
    }

    static double RowScan(double nx, double ny) => ny * 0.7 + nx * 0.13; // 整体扫描：纵向主导 + 微斜

    static ReactiveEffect OrbitMeteor() =>
        new("环绕流星", static (now, _, _, sp, L) => OrbitMeteorFrame(now, sp, L, default)) { Ambient = true, RenderT = OrbitMeteorFrame };
    static int OrbitStripAxis(double[] nx, double[] ny) { // 灯带上键的整齐分布轴：0 非灯带 · 1 对角或横向 · 2 纵向(x 共线)
        if (nx.Length < 3) return 0;
        bool anti = true, diag = true, col = true, row = true;
        for (int k = 0; k < nx.Length; k++) {
            if (Math.Abs(nx[k] + ny[k] - 1) > 0.01) anti = false;
            if (Math.Abs(nx[k] - ny[k]) > 0.01) diag = false;
            if (ny[k] > 0.01) col = false;
            if (nx[k] > 0.01) row = false;
        }
        // Precedence: keys that all have x≈0 return 2. Keys that all have y≈0, or that sit on
        // either diagonal, return 1.
        return row ? 2 : anti || diag || col ? 1 : 0;
    }
    static (double, double) OrbitStripPos(double x, double y, int axis, int n) { // 整齐灯带：轴向坐标取 1/10000 网格点后按 n 平分 [0,1)
        // Rounding to 1/10000 absorbs float noise. Scaling by (n−1)/n keeps the last key off 0
        // after the wrap; for n=5, w=1 maps to 0.8.
        double w = Math.Floor((axis == 2 ? y : x) * 10000 + 0.5) / 10000;
        return (w * (n - 1) / n, 1);
    }
    static (double, double) OrbitPos(double x, double y, double aspect) { // LED 灯环：周长归一化位置 u ∈[0,1) + 边缘强度 rim
        double X = x * aspect, r = X, l = aspect - X, b = y, tt = 1 - y;
        // rim falls linearly from 1 at the edge to 0 at a distance of 0.14.
        double g = Math.Min(Math.Min(r, l), Math.Min(b, tt)), rim = Math.Max(0, 1 - g / 0.14);
        double a = aspect + 1 + l, d = 2 * aspect + 1 + tt;
        // Picks the nearest edge. On ties the earlier test wins. The four runs are laid end to
        // end, giving a perimeter of 2·aspect+2. Example: aspect=2 at (0.5, 0) gives 1/6.
        double pos = b <= Math.Min(Math.Min(r, l), tt) ? X : l <= Math.Min(r, tt) ? aspect + y : tt <= r ? a : d;
        return (pos / (2 * aspect + 2), rim);
    }
    static RGB OrbitMeteorColor(double t, double u, double rim, double direction, RGB bs, RGB meteor,
                                int count, bool even, double gap, double len) { // 方向 ±1 → 流星流向反转；even=均布 / gap=定步错开
        double mx = 0;
        for (int m = 0; m < count; m++) {
            // age is the phase behind each head, in [0,1). With direction +1 the head moves toward
            // larger u.
            double off = even ? (double)m / count : m * gap, age = ColorMath.FmodP(t / OrbitPeriod - direction * u - off, 1);
            double tail = 0;
            if (age < len) { double f = 1 - age / len; tail = f * f; }       // 拖尾
            // The head ramps up with a smoothstep during the last 3% of the cycle, so it is lit
            // before age wraps to 0.
            if (age > 0.97) { double f = (age - 0.97) / OrbitLead; tail = Math.Max(tail, f * f * (3 - 2 * f)); } // 头：提前平滑升满
            // Taking the maximum rather than the sum keeps overlapping meteors from exceeding 1.
            mx = Math.Max(mx, tail);
        }
        // The 0.85·rim² scale means the meteor colour is never fully reached. With count 0 the
        // result is bs.
        double lit = 0.85 * rim * rim * mx, ease = lit;
        return new RGB(bs.R + (meteor.R - bs.R) * ease, bs.G + (meteor.G - bs.G) * ease, bs.B + (meteor.B - bs.B) * ease);
    }
    static ReactiveEffect.EffectOpt ODiagFlashColor => _oDiagFlashColor ??= new("lights.diagFlash.color", "颜色", ReactiveEffect.OptKind.Color, "#F2EEFF", 0, 1, 0.05, "", null, null, null, "颜色", null, null);
    static ReactiveEffect.EffectOpt ODiagFlashDens => _oDiagFlashDens ??= new("lights.diagFlash.dens", "密度", ReactiveEffect.OptKind.Range, "1", 0.5, OrbitPeriod, DiagHold, "倍", null, null, null, "时间", null, null);
    static ReactiveEffect.EffectOpt ODiagFlashSpeed => _oDiagFlashSpeed ??= new("lights.diagFlash.speed", "速度", ReactiveEffect.OptKind.Range, "1", 0.4, 2, DiagHold, "倍", null, null, null, "时间", null, null); // 流动速度倍率
    static ReactiveEffect.EffectOpt[] DiagFlashOpts => [ODiagFlashColor, ODiagFlashDens, ODiagFlashSpeed];
    static Func<double, double, double, RGB> DiagFlashPx(double t, TrendFx.G g, double dens, RGB col) { // 斜线簇按行迹流过
        // cycle is the spawn interval; higher density spawns faster, but never below the DiagHold
        // floor. span is at least 1, which keeps the row fraction finite. depth is never negative.
        double age = 0.66, cycle = 0.5 / Math.Max(DiagHold, dens), yTop = Round4(g.y0) + 0.5, span = Math.Max(1, Round4(g.y1) - 0.5 - yTop),
               depth = Math.Max(0, Math.Min(Round4(g.W), 15) - 1 - span), x0 = Round4(g.x0);
        var st = new List<(double Sx, double Dir, double Age, double Bright)>();
        // kMax looks back far enough that every streak still younger than age is rebuilt each
        // frame, jitter included.
        long hi = (long)Math.Floor(t / cycle), kMax = (long)Math.Ceiling(age / cycle) + 1;
        for (long k = hi - kMax; k <= hi; k++) {
            double a = t - (k + CcFlashWhite * ColorMath.Hash(k, 61)) * cycle;
            if (a < 0 || a > age) continue;
            double d = ColorMath.Hash(k, 62) < 0.5 ? 1 : -1, sx = x0 + 0.5 + ColorMath.Hash(k, 63) * depth, b = a <= 0.26 ? 1 : Math.Pow(Math.Max(0, 1 - (a - 0.16 - DiagHold) / 0.4), 1.6);
            // A leftward streak starts span further right, so both directions sweep across the
            // same band of keys.
            st.Add((d > 0 ? sx : sx + span, d, a, b));
        }
        // The streak list is built once per frame; the returned closure only measures each key
        // against it.
        return (u0, v0, kw0) => {
            double u = Round4(u0), v = Round4(v0), kw = Round4(kw0), im = 0;
            foreach (var s in st) {
                // Lower rows see a streak up to 0.16 later. Rows it has not reached yet are
                // skipped.
                double fade = s.Age - 0.16 * Math.Min(1, Math.Max(0, (v - yTop) / span));
                if (fade < 0) continue;
                double de = Math.Abs(u - s.Sx - s.Dir * (v - yTop)); // 到斜线的行迹距离
                // A wide key subtracts half its extra width, so it lights when any part of it is
                // near the line.
                if (kw > OrbitPeriod) de = Math.Max(0, de - (kw - 1) / 2); // 宽键按宽度扣除距离
                im = Math.Max(im, (1 - Smooth(CcFlashWhite, 0.62, de)) * (0.72 + 0.28 * Math.Exp(-fade / CcHaloTaper)) * s.Bright);
            }
            return new RGB(col.R * im, col.G * im, col.B * im);
        };
    }
    static ReactiveEffect DiagFlash() => TrendAmb(DiagFlashName, 1e6, (t, L, U, V, _, o) => {
        var f = DiagFlashPx(t * ClampOptA(ODiagFlashSpeed), L.K.g, ClampOptA(ODiagFlashDens), OptColor(ODiagFlashColor));
        for (int i = 0; i < o.Length; i++) o[i] = TrendFx.Clamp01(f(U[i], V[i], L.KW[i]));
    });

    static ReactiveEffect LoopFlow(string name, params string[] hexes) { // 沿物理键盘边缘的流动循环色
        var st = HsvStops(hexes);
        // The gradient advances one full lap every 2.95 time units.
        return Amb(name, (t, _, x, y) => { var (nx, ny) = GenXY(x, y); return HGrad(st, LoopPos(nx, ny) + t / 2.95); });
    }

    // 圆心打在键上的背景 / 光波
    static double RingDist(double nx, double ny, string ck) { // 到背景光圆心的距离（x ×2.2 补偿宽高比）
        var (ox, oy) = Centers.Get(ck);
        return Hypot((nx - ox) * 2.2, ny - oy);
    }

    static ReactiveEffect Ring(string name, string[] hexes, double twist) { // 以圆心为轴的方向流动环
        // Falls back to the "旋转" centre when the name has none.
        string ck = Centers.KeyFor(name) ?? "旋转";
        var st = HsvStops(hexes);
        return Amb(name, (t, _, x, y) => { var (nx, ny) = GenXY(x, y); var (ox, oy) = Centers.Get(ck);
            double dx = (nx - ox) * 1.6, dy = ny - oy;
            // One full palette pass per revolution; twist turns the ring into a spiral.
            return HGrad(st, Math.Atan2(dy, dx) / Tau + t / LakeHold + Hypot(dx, dy) * twist); });
    }

    // 整键动画：按物理键盘归一化坐标取色
    static ReactiveEffect Gif(string name, double period, Func<double, double, double, RGB> f)
        => Amb(name, (t, _, x, y) => { var (nx, ny) = GenXY(x, y); return f(nx, ny, t / period); });

    // 全色板家族：每个形状按各色板生成一套（彩虹用原函数）
    static IEnumerable<ReactiveEffect> Shape(string prefix, Func<double, double, double, RGB> orig,
        ReactiveEffect.ShapeFn f, bool box = false, double period = 1) =>
        Palettes.Select(p => { var st = HsvStops(p.Colors);
            // The rainbow palette keeps the original function instead of its stops.
            var g = p.Name == "彩虹" ? orig : (T, x, y) => f(st, T, x, y);
            // Box shapes use key-box coordinates and time divided by period; the others use canvas
            // coordinates and raw time.
            return box ? Gif(prefix + "·" + p.Name, period, (nx, ny, T) => g(T, nx, ny))
                       : Amb(prefix + "·" + p.Name, (t, _, x, y) => g(t, x, y)); });

    static double Beacon(double T, double nx, double ny) { // 绕中心每 T=1 转 1 圈的方向条纹
        double a = Tau * T, dx = (nx - 0.5) * 2.7, dy = ny - 0.5;
        return T * 0.5 + (dx * Math.Cos(a) + dy * Math.Sin(a)) * 0.22; // 色序随单次旋转周期推进 0.5 周
    }

    static (double, double, double) Beam(double T, double nx, double ny, string ck, double twist, double ell = 1) { // ell=椭圆化系数：x 同除以 ℓ
        var (ox, oy) = Centers.Get(ck);
        double ka = KeyMap.KeyBox.Width / KeyMap.KeyBox.Height;     // x 按键盘宽高比补偿
        double dx = (nx - ox) * ka / ell, dy = ny - oy, d = Hypot(dx, dy);
        double sgn = OptNum(OBeamDir) == 1 ? -1.0 : 1.0; // 方向选项为 1 时反向
        double width = Math.Max(OrbitLead, OptNum(OBeamWidth)), tl = OptNum(OBeamTrail);
        // With twist 0 the angle is taken mod π, giving two opposite beams; otherwise there is
        // one. dist is the angular distance to the nearest beam.
        double seg = twist == 0 ? Math.PI : Tau, a = ColorMath.FmodP(Tau * T - sgn * Math.Atan2(dy, dx) + d * twist * Tau, seg), dist = Math.Min(a, seg - a);
        double beamA = Math.Atan2(dy, dx), sinp = Math.Abs(Math.Sin(beamA - dist)), cosp = Math.Abs(Math.Cos(beamA - dist));
        double radius = CcHaloTaper * sinp * ell + CcHaloTaper * cosp;
        // A Gaussian in arc length (dist·d) beyond radius; width is floored at OrbitLead.
        double pulse = Math.Exp(-Math.Pow(Math.Max(0, dist * d - radius) / width, 2));
        double hpulse = Math.Min(seg * RainbowEmit, tl * 2);
        // The tail lies only on the side where a < hpulse, so it trails the beam.
        double tail = hpulse > 0.01 && a < hpulse ? Math.Pow(1 - a / hpulse, 3) * KgRetreat : 0;
        // A fixed 0.7 core within 0.12 of the centre.
        double fill = d < 0.12 ? 0.7 : 0;
        return (d * 0.4 - T * 0.5 + Math.Min(1, a / Math.Max(hpulse, 0.01)) * 0.25 * (1 - Smooth(seg * KgRetreat, seg, a)),
                Math.Max(Math.Max(pulse, tail), fill), pulse);          // (色相旋进, 亮度, 脉冲掩码)
    }

    static RGB BeamColor(RGB c, (double, double, double) b) { var (_, o, e) = b;
        // e³ confines the whitening to the pulse centre; e=0.5 lifts only 0.035.
        double lift = Math.Pow(e, 3) * 0.28; // 脉冲中心轻微泛白
        return new RGB((c.R * (1 - lift) + lift) * o, (c.G * (1 - lift) + lift) * o, (c.B * (1 - lift) + lift) * o);
    }

    static double Bloom(double T, double nx, double ny, string ck = "花开") {
        var (ox, oy) = Centers.Get(ck);
        double dx = (nx - ox) * 2.7, dy = ny - oy;
        // sin(6θ) gives six petals, and subtracting T makes the rings move outward.
        return Hypot(dx, dy) * (1 + KgNearWhite * Math.Sin(Math.Atan2(dy, dx) * 6 + Tau * T * CcFlashWhite)) * 0.7 - T; // 边缘起伏做次级条纹
    }

    // —— 水波荡漾专用 ——
    static double LakeRippleField(double nx, double ny, double t) { // 随机涟漪场：随机中心的扩散圆环叠加
        double x = nx * 3.1;
        double gap = 0.5, hold = LakeHold; // 每 0.5 s 一圈
        double w = 0; long k = (long)Math.Floor(t / gap);
        // Nine slots back covers ages below 4.5, so any hold longer than that is cut there.
        for (long j = k - 8; j <= k; j++) {
            double T = t - (j + 0.4 * ColorMath.Hash(j, 131)) * gap;
            if (T <= 0 || T >= hold) continue;
            double dx = x - ColorMath.Hash(j, 132) * 3.1, dy = ny - ColorMath.Hash(j, 133), rr = Math.Sqrt(dx * dx + dy * dy) - 0.72 * T; // 随机中心，环以 0.72 的速度外扩
            double ring = 0.14 * RippleWidth * RippleWidth, hpl = Math.Exp(-rr * rr / ring) - RainbowSpin * Math.Exp(-(rr + 0.38) * (rr + 0.38) / ring); // 主峰 + 滞后波谷
            w += Smooth(0, CcMinSpeed, T) * Math.Pow(1 - T / hold, ComboGap) * hpl; // 扩散衰减
        }
        // tanh squeezes the sum into (−1,1), and crests and troughs are scaled separately.
        double s = Math.Tanh(1.3 * w); return s > 0 ? CcFlashWhite + 0.7 * s : CcFlashWhite + CcFlashWhite * s;
    }

    static double LakeChenField(double nx, double ny, double t) { // 水面上随机压凹 / 起皱的水滴
        double x = nx * 3.1;
        double slot = DiagHold, life = KgPressT, sig = CcHaloHold;
        double w = 0; long k = (long)Math.Floor(t / slot);
        // Drops are Gaussian in time around their slot, so slots on both sides count. Any drop
        // more than 4 life away is skipped as negligible.
        for (long j = k - 5; j <= k + 5; j++) {
            double T = t - (j + ColorMath.Hash(j, 161)) * slot; if (Math.Abs(T) > 4 * life) continue;
            double dx = x - ColorMath.Hash(j, 162) * 3.1, dy = ny - ColorMath.Hash(j, 163), amp = ColorMath.Hash(j, 164) < CcFlashWhite ? -0.45 : CcFlashWhite * (CcMinSpeed + 0.4 * ColorMath.Hash(j, 165));
            w += amp * Math.Exp(-(dx * dx + dy * dy) / (2 * sig * sig)) * Math.Exp(-T * T / (2 * life * life));
        }
        return Math.Min(1, Math.Max(0, 0.62 + w));
    }

    /// <summary>
    /// A zero vector divides by zero.
    /// </summary>
    static (double, double, double) LakeNorm(double x, double y, double z) { double m = Math.Sqrt(x * x + y * y + z * z); return (x / m, y / m, z / m); }

    static (double, double) LakeLitGrad(double X, double Y, double t, int style) { // 变量 6/7：波场的高度梯度；(7) 外加同心扩散的涟漪
        // Style 7 damps the base waves to a quarter so the ripples dominate.
        double nx = 0, ny = 0, boost = style == 7 ? 0.25 : 1;
        foreach (var (k1, k2, om1, ph, a) in LakeLitWaves) {
            double g = a * boost * Math.Cos(k1 * X + k2 * Y - om1 * t + ph);
            nx += g * k1; ny += g * k2;
        }
        if (style == 7) { // 每 0.5 s 可能冒出一圈新涟漪
            double gap = 0.5, hold = 3;
            long k = (long)Math.Floor(t / gap);
            for (long j = k - 6; j <= k; j++) {
                if (ColorMath.Hash(j, 171) >= KgFade) continue;
                double T = t - (j + CcMinSpeed * ColorMath.Hash(j, 172)) * gap; if (T <= 0 || T >= hold) continue;
                double dx = X - ColorMath.Hash(j, 173) * 3.1, dy = Y - ColorMath.Hash(j, 174), rr = Math.Sqrt(dx * dx + dy * dy);
                // At a ring's centre the radial direction dx/rr is undefined.
                if (rr < 1e-6) continue;
                double seg = rr - 0.72 * T, rip = Math.Exp(-seg * seg / 0.16);
                double dhdr = 0.045 * Math.Exp(-T / ComboGap) * Smooth(0, CcFlashWhite, T) * rip * (-2 * seg / 0.16 * Math.Cos(5.5 * seg) - 5.5 * Math.Sin(5.5 * seg));
                // The radial slope dh/dr is split into x and y by the unit direction.
                nx += dhdr * dx / rr; ny += dhdr * dy / rr;
            }
        }
        return (nx, ny);
    }

    static RGB LakeLitColor((double H, double S, double V)[] st, double nx, double ny, double t, int style, RGB? mono) {
        var (nx2, ny2) = LakeLitGrad(nx * 3.1, ny, t, style);
        // A unit surface normal built from the height gradient, (−hx, −hy, 1)/|…|.
        double denom = Math.Sqrt(nx2 * nx2 + ny2 * ny2 + 1), nx_ = -nx2 / denom, ny_ = -ny2 / denom, nz = 1 / denom;
        double facing = Math.Max(0, nx_ * LakeSunL.L + ny_ * LakeSunL.M + nz * LakeSunL.N);
        // The exponent 16 keeps the highlight small.
        double spec = 0.25 * Math.Pow(Math.Max(0, nx_ * LakeSunH.L + ny_ * LakeSunH.M + nz * LakeSunH.N), 16); // 微定点高光
        // Relative to a flat surface's facing, so flat water gets no tint; tilted water can make
        // it negative.
        double tint = (facing - LakeSunL.N) / 0.5; // 暖色调强度
        RGB c;
        if (mono is { } fixedColor) {
            var (hue, sat, val) = ColorMath.ToHsv(fixedColor);
            c = ColorMath.Hsv(hue - CcMinStart * tint, sat * (1 - 0.12 * tint), val);
        } else { // 整体缓慢轮换的色板
            double hold = LakeHold;
            // rt stays 0 for the first 82% of each hold and then smoothsteps to 1, so the colour
            // rests on a stop and crossfades only near the end. Example: rp=2.9 gives rt≈0.417, so
            // the position is 2.417 stops.
            double rp = t / hold, rn = Math.Floor(rp), rt = Smooth(0.82, 1, rp - rn); double rnorm = st.Length, rx = ColorMath.FmodP((rn + rt) / rnorm, 1) * rnorm;
            int idx = (int)rx % st.Length; double f = rx - Math.Floor(rx); var (ha, sa, va) = st[idx]; var (hb, sb, vb) = st[(idx + 1) % st.Length];
            double dh = ColorMath.FmodP(hb - ha + 0.5, 1) - 0.5;
            c = ColorMath.Hsv(ha + dh * f - CcMinStart * tint, (sa + (sb - sa) * f) * (1 - 0.12 * tint), va + (vb - va) * f); // 暖色调：色相偏移 + 饱和度降低，两路共用
        }
        // Clamped to 1 before the power, so the result stays in 0..1.
        double brightness = Math.Pow(Math.Min(1, KgPressT + 0.65 * facing + spec), 2.2); // 朝光面提亮
        return new RGB((c.R * (1 - spec) + spec) * brightness, (c.G * (1 - spec) + spec) * brightness, (c.B * (1 - spec) + spec) * brightness);
    }

    static double LakeGerstnerField(double nx, double ny, double t) { // 变量 8：Gerstner 式剪切波叠加
        double x = nx * 3.1, ny_ = ny;
        double sum = 0, wsum = 0;
        foreach (var (dx, dy, w, ph, a) in LakeGerstnerW) {
            double p = dx * x + dy * ny_ - w * t + ph, u = p;
            // Three fixed-point steps of u = p − KgRetreat·sin u.
            for (int i = 0; i < 3; i++) u = p - KgRetreat * Math.Sin(u);      // 迭代求剪切后的相位
            sum += a * Math.Cos(u); wsum += a;
        }
        // Dividing by wsum requires the amplitudes not to sum to 0.
        return Math.Pow(Math.Min(1, Math.Max(0, (sum / wsum + 1) / 2)), 2.2);
    }

    static double LakeCausticField(double nx, double ny, double t) { // 变量 9：抖动网格 Worley — F2−F1 光脊
        double X = nx * 3.1 * 2.2, Y = ny * 2.2;
        long xg = (long)Math.Floor(X), yg = (long)Math.Floor(Y);
        double m1 = 9, m2 = 9;
        // Jitter is ±0.35 about each cell centre, so the nearest two points always lie in this 3×3
        // block. The start value 9 exceeds any distance possible here.
        for (long a = -1; a <= 1; a++) for (long b = -1; b <= 1; b++) {
            long cx = xg + a, cy = yg + b;
            long s = cx * 7 + cy * 131 + 500;
            double v = ColorMath.Hash(s, 183), pX = cx + 0.5 + 0.35 * Math.Sin(t * (CcMinSpeed + 0.5 * v) + Tau * ColorMath.Hash(s, 181)),
                   pY = cy + 0.5 + 0.35 * Math.Cos(t * (0.5 + 0.5 * v) + Tau * ColorMath.Hash(s, 182));
            double d = Math.Sqrt((X - pX) * (X - pX) + (Y - pY) * (Y - pY));
            if (d < m1) { m2 = m1; m1 = d; } else if (d < m2) m2 = d;
        }
        // F2−F1 is near 0 on cell borders, which makes the bright ridges.
        double e = m2 - m1;
        return Math.Exp(-e * e / CcFade);
    }

    static double LakeSwellField(double nx, double ny, double t) { // 变量 4：多向正弦叠加的海涌
        double x = nx * 3.1;
        double sum = 0;
        foreach (var (kx, ky, spd, phi) in LakeSwellW) sum += Math.Sin(kx * x + ky * ny - spd * t + phi);
        return 0.5 + 0.5 * Math.Tanh(RainbowEmit * sum / Math.Sqrt(3));
    }

    static double LakeVN(long a, long b, long c, long seed) => ColorMath.Hash((a + 64) * 131 + (b + 64) * 977 + seed, c);

    static double LakeNoise(double x, double y, double z, long seed) { // 三线性光滑 value 噪声
        double ix = Math.Floor(x), iy = Math.Floor(y), iz = Math.Floor(z);
        long xi = (long)ix, yi = (long)iy, zi = (long)iz;
        double u = x - ix, v = y - iy, w = z - iz;
        // The smoothstep fade gives zero slope at lattice points, so no creases appear.
        u = u * u * (3 - 2 * u); v = v * v * (3 - 2 * v); w = w * w * (3 - 2 * w);
        double x0 = LerpValue(LakeVN(xi, yi, zi, seed), LakeVN(xi + 1, yi, zi, seed), u), x1 = LerpValue(LakeVN(xi, yi + 1, zi, seed), LakeVN(xi + 1, yi + 1, zi, seed), u),
               x2 = LerpValue(LakeVN(xi, yi, zi + 1, seed), LakeVN(xi + 1, yi, zi + 1, seed), u), x3 = LerpValue(LakeVN(xi, yi + 1, zi + 1, seed), LakeVN(xi + 1, yi + 1, zi + 1, seed), u);
        double y0 = LerpValue(x0, x1, v), y1 = LerpValue(x2, x3, v);
        return LerpValue(y0, y1, w);
    }

    static double LakeLight(double nx, double ny, double t, int style) {
        switch (style) {
            case 3: return LakeRippleField(nx, ny, t);
            case 4: return LakeSwellField(nx, ny, t);
            case 5: return LakeChenField(nx, ny, t);
            case 8: return LakeGerstnerField(nx, ny, t);
            case 9: return LakeCausticField(nx, ny, t);
            case 2: { // 变量 2：抖动格点高斯加权的 |sin|⁶ 闪烁
                double x = nx * 15, y = ny * 4;
                double num = 0, den = 0;
                int ji = (int)Math.Floor(x), ki = (int)Math.Floor(y);
                // A 4×4 neighbourhood; the weights are normalised by den.
                for (int j = ji - 1; j <= ji + 2; j++) for (int k = ki - 1; k <= ki + 2; k++) {
                    int cell = j * 8 + k + 40;
                    double ox_ = j + 0.5 * (ColorMath.Hash(cell, 101) - 0.5), oy_ = k + 0.5 * (ColorMath.Hash(cell, 102) - 0.5);
                    double w = Math.Exp(-((x - ox_) * (x - ox_) + (y - oy_) * (y - oy_)) / 0.605);
                    double phase = (RainbowSpin + 1.6 * ColorMath.Hash(cell, 104)) * (t * 0.7) + ColorMath.Hash(cell, 103) * Tau; // 每格各自的速度与相位
                    double peaks = Math.Pow(Math.Abs(Math.Sin(phase)), 6);
                    num += w * peaks; den += w;
                }
                return Math.Min(1, 1.5 * num / den);
            }
            default: {                                      // 变量 1：两层三线性噪声叠加的水光
                double x = nx * 3.1 * 2.2, y = ny * 2.2, z = t * 0.7;
                // The second octave runs at 2.1× frequency with an offset and its own seed, which
                // decorrelates the layers.
                double n = 0.65 * LakeNoise(x, y, z * 1.3, 111) + 0.35 * LakeNoise(x * 2.1 + 5.3, y * 2.1 + 1.7, z * 2, 121);
                return Smooth(CcCoreHold, 0.72, n);
            }
        }
    }

    static RGB? LakeMono() => OptValue(OLakeCMode, null) == "1" ? OptColor(OLakeColor) : null; // 单色模式时返回所选颜色

    static RGB LakeColor((double H, double S, double V)[] st, double nx, double ny, double t, int style, RGB? mono) {
        // Styles 6 and 7 bypass LakeLight.
        if (style == 6 || style == 7) return LakeLitColor(st, nx, ny, t, style, mono); // 变量 6/7：由高度场梯度做面光照
        double field = LakeLight(nx, ny, t, style);
        double lum = Math.Pow(style == 5 ? field : LakeP0 + (1 - LakeP0) * field, 2.2); // 变量 5 直接用场值，其余抬高底亮
        double spec = 0.08 * field * field * field; // 高光随场值增强
        RGB c;
        if (mono is { } fixedColor) {
            c = fixedColor;
        } else {                                           // 整片水面同步缓慢轮换的色板
            double hold = LakeHold;
            double rp = t / hold, rn = Math.Floor(rp), rt = Smooth(0.82, 1, rp - rn); double rnorm = st.Length, rx = ColorMath.FmodP((rn + rt) / rnorm, 1) * rnorm;
            int idx = (int)rx % st.Length; double f = rx - Math.Floor(rx); var (ha, sa, va) = st[idx]; var (hb, sb, vb) = st[(idx + 1) % st.Length];
            double dh = ColorMath.FmodP(hb - ha + 0.5, 1) - 0.5;
            c = ColorMath.Hsv(ha + dh * f, sa + (sb - sa) * f, va + (vb - va) * f);
        }
        return new RGB((c.R * (1 - spec) + spec) * lum, (c.G * (1 - spec) + spec) * lum, (c.B * (1 - spec) + spec) * lum);
    }

    static double VwY(double ny) => OptNum(OVWaveDir) == 1 ? 1 - ny : ny; // 0=从上而下(默认) · 1=从下而上
    /// <summary>
    /// a equal to b divides by zero.
    /// </summary>
    static double Smooth(double a, double b, double x) { var u = Math.Min(1.0, Math.Max(0.0, (x - a) / (b - a))); return u * u * (3 - 2 * u); }
}
