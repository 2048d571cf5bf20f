using System;

namespace DeviceBattery;

/// <summary>
/// WOBKEY 雨75 V2 · 测试 · 灯效(8 个):按键盘坐标 (u, v) 逐灯计算颜色的动画。
/// <list type="bullet">
/// <item><description>0 常亮浪潮 — 横向扫过的亮带,带外为白</description></item>
/// <item><description>1 常亮风车 — 绕中心旋转的 3 片叶</description></item>
/// <item><description>2 浓淡漩涡 — 绕中心旋转的螺旋</description></item>
/// <item><description>3 双虹聚心 — 以左右两点为心的彩虹环</description></item>
/// <item><description>4 双生风车 — 左右两个镜像旋转的色轮</description></item>
/// <item><description>5 繁花盛开 — 上下两半反向流动的彩虹</description></item>
/// <item><description>6 星雨慢闪 — 每灯独立节奏的随机色渐变</description></item>
/// <item><description>7 一触即发 — 触发后色相偏移并随时间衰减</description></item>
/// </list>
/// 坐标 y 向下。
/// </summary>
static class RainyFx
{
    // ════════════════════════════════════════════════════════════════════
    //  Ids / Names — 灯效列表顺序
    // ════════════════════════════════════════════════════════════════════
    /// <summary>灯效名称,顺序与 index 对齐(0..7)。</summary>
    public static readonly string[] Names = { "常亮浪潮", "常亮风车", "浓淡漩涡", "双虹聚心",
                                               "双生风车", "繁花盛开", "星雨慢闪", "一触即发" };

    /// <summary>灯效 id,与 Names 同序。</summary>
    public static readonly string[] Ids = { "wave", "mill", "spiral", "dualin", "twins",
                                            "bloom", "rain", "react" };

    /// <summary>默认单色 #009CFF。</summary>
    public const string DefColor = "#009CFF";
    private const double TAU = Math.PI * 2.0;
    /// <summary>一触即发默认衰减时长。</summary>
    public const double REACT_T = 1.2;

    // 各灯效是否提供方向 / 颜色选项(与 Names 同序)。
    public static readonly bool[] HasDir  = { true,  true,  true,  true,  true,  true,  false, false };
    public static readonly bool[] HasColor = { true,  true,  true,  false, false, false, true,  true  };

    private static readonly (double,double,double) WHITE = (1, 1, 1);

    // ════════════════════════════════════════════════════════════════════
    //  几何
    // ════════════════════════════════════════════════════════════════════
    /// <summary>键盘空间几何:x/y 范围、宽高 W/H 与中心 cx/cy(y 向下)。</summary>
    public readonly record struct Geo(double x0, double x1, double y0, double y1, double W, double H, double cx, double cy);

    /// <summary>可调选项。</summary>
    public struct Opt
    {
        /// <summary>默认 1(正向);−1 反向。</summary>
        public double dir = 1.0;
        /// <summary>默认单色模式;false = 彩虹模式。</summary>
        public bool mono = true;
        /// <summary>单色 col,默认 #009CFF。</summary>
        public (double,double,double) col = (0.0,0.61,1.0);

        /// <summary>
        /// Declared so the field initializers run for new Opt(). default(Opt) skips them and gives
        /// dir 0, mono false and a black col.
        /// </summary>
        public Opt() { }
    }

    // ════════════════════════════════════════════════════════════════════
    //  数学工具
    // ════════════════════════════════════════════════════════════════════
    /// <summary>值夹到 [a, b]。</summary>
    public static double Clamp(double x, double a = 0, double b = 1) => Math.Min(b, Math.Max(a, x));
    /// <summary>smoothstep — 三次 Hermite 插值。</summary>
    private static double Sm(double a, double b, double x) { double c = Clamp((x - a) / (b - a), 0, 1); return c * c * (3 - 2 * c); }
    /// <summary>线性插值 a + (b - a) * t。</summary>
    private static (double,double,double) Mix((double,double,double) a, (double,double,double) b, double t) => (a.Item1+(b.Item1-a.Item1)*t, a.Item2+(b.Item2-a.Item2)*t, a.Item3+(b.Item3-a.Item3)*t);
    /// <summary>小数部分 x - floor(x),与 GLSL fract 一致(负数也返正)。</summary>
    private static double Fract(double x) => x - Math.Floor(x);
    /// <summary>GLSL mod fix,负数也返正。</summary>
    public static double Fm(double a, double b) { double m = a % b; double r = m < 0 ? m + b : m; return r >= b ? 0 : r; }
    /// <summary>欧氏距离 √(a² + b²)。</summary>
    private static double Hy(double a, double b) => Math.Sqrt(a * a + b * b);
    /// <summary>floor 后安全转 long,NaN/Inf/超大值保护。</summary>
    private static long Fl(double x) => double.IsFinite(x) ? (long)Math.Floor(Math.Max(-1e15, Math.Min(1e15, x))) : 0;
    /// <summary>伪随机 in [0,1) — 乘法散列 + xor-shift。</summary>
    public static double H(long a, long b = 0, long c = 0)
    {
        // Casting to uint keeps only the low 32 bits of each input. The products wrap in the
        // default unchecked context.
        uint h = (uint)a * 2654435761u ^ (uint)b * 2246822519u ^ (uint)c * 3266489917u;
        uint q = (h ^ (h >> 16)) * 2146121005u; uint m = (q ^ (q >> 15)) * 2221713035u;
        // The largest uint over 2^32 is just below 1, so the result stays in [0, 1).
        return (double)((m ^ (m >> 16)) / 4294967296.0);
    }
    /// <summary>HSV → RGB。h 色相 0-1 wrapping(fract 语义),s 饱和度 0-1,v 亮度 0-1。</summary>
    public static (double,double,double) Hsv(double h0, double s0, double v0)
    { double h = Fract(h0) * 6, i = Math.Min(5, (int)h), f = h - i, s = Clamp(s0), v = Clamp(v0), p = v * (1 - s), q = v * (1 - s * f), tt = v * (1 - s * (1 - f));
      // Fract can return exactly 1.0 for a tiny negative input, which makes h = 6. Capping i at 5
      // puts that in the last sector with f = 1.
      return (int)i switch { 0=>(v,tt,p), 1=>(q,v,p), 2=>(p,v,tt), 3=>(p,q,v), 4=>(tt,p,v), _=>(v,p,q) }; }
    /// <summary>RGB → HSV。</summary>
    public static (double h, double s, double v) ToHsv((double,double,double) c)
    { double mx = Math.Max(c.Item1, Math.Max(c.Item2, c.Item3)), mn = Math.Min(c.Item1, Math.Min(c.Item2, c.Item3)), d = mx - mn;
      // The top channel picks the 0, 2 or 4 sector offset, and Fract wraps negatives. For example,
      // magenta (1,0,1) gives -1/6, which becomes 0.833.
      double h = 0; if (d > 0) { if (mx == c.Item1) h = (c.Item2 - c.Item3) / d; else if (mx == c.Item2) h = (c.Item3 - c.Item1) / d + 2; else h = (c.Item1 - c.Item2) / d + 4; h = Fract(h / 6); }
      // Black returns saturation 0 instead of dividing by zero.
      return (h, mx > 0 ? d / mx : 0, mx); }

    /// <summary>叶片亮度:(1 − ph)^1.3 × smoothstep(0, 0.08, ph)。</summary>
    private static double Blade(double ph) => Math.Pow(1 - ph, 1.3) * Sm(0, 0.08, ph);

    // ════════════════════════════════════════════════════════════════════
    //  Px(kind, t) — 构造"像素光"函数
    // ════════════════════════════════════════════════════════════════════
    /// <summary>按 kind 返回 (u, v, slot) → RGB 的动画闭包。</summary>
    public static Func<double, double, long, (double,double,double)> Px(int kind, double t, Geo g, Opt o)
    {
        // Kinds 6 and 7, and any value outside 0..5, all get the star-rain closure below.
        switch (kind)
        {
            case 0: {
                // ── 浪潮:亮带以周期 3.2 从左向右扫过,带中心为色,带外渐变为白 ─
                double hw = Math.Max(2.5, g.W * 0.20);
                // The band starts fully off the left edge and ends fully off the right. With W =
                // 15: hw = 3, period = 21, and a sweep always takes 3.2 s whatever the width.
                double period = g.W + 2 * hw;     // 总移一圈
                // Fm keeps the offset in [0, period) for any t, so pos runs from x0 - hw to x0 + W
                // + hw.
                double pos = g.x0 - hw + Fm(t * period / 3.2, period);
                return (u, v, slot) => {
                    double lit = Clamp(1 - Math.Abs(u - pos) / hw, 0, 1);
                    double bright = lit * lit * (3 - 2 * lit);
                    var hsv = o.mono ? o.col : Hsv((u - g.x0) / g.W * 0.75 + t * 0.06, 1, 1);
                    // bright 0 yields white, so keys outside the band are white rather than dark.
                    return Mix(WHITE, hsv, bright);
                };
            }
            case 1: {
                // ── 风车:绕中心 3 片叶旋转;角度 = atan2(v-cy, u-cx)/(2π), 相位 = fract(3*ang - t*0.3) ─
                return (u, v, slot) => {
                    // Atan2 over TAU gives turns in (-0.5, 0.5]. Times 3, the two sides of the
                    // seam differ by 3 whole turns, so Fract joins the blades without a jump.
                    double ang = Math.Atan2(v - g.cy, u - g.cx) / TAU;
                    double phase = Fract(3.0 * ang - t * 0.3);
                    var hue = o.mono ? o.col : Hsv(ang + t * 0.05, 1, 1);
                    return Mix(WHITE, hue, Blade(phase));
                };
            }
            case 2: {
                // ── 漩涡:相位 = 角度 + 距离/lam,随时间旋转成螺旋 ──
                double lam = Math.Max(6, g.W * 0.55);
                return (u, v, slot) => {
                    double dx = u - g.cx, dy = v - g.cy, ang = Math.Atan2(dy, dx) / TAU;
                    double d = Hy(dx, dy);
                    // Phase gains one full turn every lam units from the centre; lam is at least
                    // 6.
                    double phase = Fract(ang + d / lam - t * 0.3);
                    var col = o.mono ? o.col : Hsv(ang + (d / lam) * 0.5 + t * 0.05, 1, 1);
                    return Mix(WHITE, col, Blade(phase));
                };
            }
            case 3: {
                // ── 双虹聚心:d = min(到左心距离, 到右心距离) → hsv(d/q·0.55 + t·0.25) ─
                double cl = g.x0 + g.W * 0.25, cr = g.x0 + g.W * 0.75, q = Math.Max(2, g.W * 0.25);
                return (u, v, slot) => Hsv(Math.Min(Hy(u - cl, v - g.cy), Hy(u - cr, v - g.cy)) / q * 0.55 + t * 0.25, 1, 1);
            }
            case 4: {
                // ── 双生风车:左右两个中心,右侧镜像;色相 = 角度/TAU + t*0.3 ─
                double cl = g.x0 + g.W * 0.25, cr = g.x0 + g.W * 0.75;
                // The right half measures from cr - u, mirroring the left wheel. A u equal to cx
                // takes the right branch.
                return (u, v, slot) => Hsv(((u < g.cx ? Math.Atan2(v - g.cy, u - cl) : Math.Atan2(v - g.cy, cr - u)) / TAU) + t * 0.3, 1, 1);
            }
            case 5: {
                // ── 繁花盛开:横向彩虹 + 离中线纵深,上下两半反向流动 ─
                return (u, v, slot) => {
                    // Keys exactly on cy count as the lower half.
                    double sgn = v < g.cy ? 1 : -1;
                    return Hsv((u - g.x0) / g.W * 0.8 + Math.Abs(v - g.cy) / g.H * 0.35 + sgn * t * 0.18, 1, 1);
                };
            }
            default: {
                // ── 星雨慢闪:每灯周期 ts = 2.2 + 2.6*H(slot),各自错开相位,
                //   在相邻两个随机色之间 smoothstep 过渡;单色模式围绕 o.col 抖动色相与饱和度 ─
                var (bh, bs, bv) = ToHsv(o.col);
                var mono = o.mono;
                (double,double,double) Q15(long slot, long n)
                {
                    // The third hash argument keeps the hue (3) and saturation (4) draws
                    // independent for the same slot and step.
                    if (!mono) return Hsv(H(slot, n, 3), 1, 1);
                    // Mono mode keeps the value, jitters hue by ±0.15 and scales saturation to
                    // 75–100% of the base.
                    return Hsv(bh + (H(slot, n, 3) - 0.5) * 0.3, bs * (0.75 + 0.25 * H(slot, n, 4)), bv);
                }
                return (u, v, slot) => {
                    // Each LED has its own step length in [2.2, 4.8) seconds, fixed by its slot.
                    double ts = 2.2 + 2.6 * H(slot, 1, 0);
                    // Adds up to 7 steps of offset per LED so neighbours do not change colour
                    // together.
                    double sp = t / ts + H(slot, 2, 0) * 7;
                    double na = Math.Floor(sp); long n = Fl(na);
                    // Fades from the previous colour over the first 12% of each step, then holds.
                    // With ts = 3 the fade lasts 0.36 s.
                    return Mix(Q15(slot, n - 1), Q15(slot, n), Sm(0, 0.12, sp - na));
                };
            }
        }
    }

    // ════════════════════════════════════════════════════════════════════
    //  React — 一触即发:色相偏移 + 衰减
    // ════════════════════════════════════════════════════════════════════
    /// <summary>u 处的一触即发颜色:基色色相偏移 0.5 × amt(amt ∈ 0..1 为当前剩余强度)。</summary>
    public static (double,double,double) React(double u, double amt, double t, Geo g, Opt o)
    {
        // mono 模式:以 o.col 为基底色;彩虹模式:渐变横显
        double h, s, v;
        if (!o.mono) { h = Fract((u - g.x0) / g.W * 0.5 + t * 0.04); s = 1; v = 1; }
        else { var (mh, ms, mv) = ToHsv(o.col); h = mh; s = ms; v = mv; }   // HSV of preset base
        // At zero strength, mono returns o.col unchanged and skips the HSV round trip.
        if (amt <= 0) return o.mono ? o.col : Hsv(h, s, v);
        // amt = 1 moves to the opposite hue; Hsv wraps anything past 1.
        double h2 = h + 0.5 * amt;
        return Hsv(h2, s, v);
    }
    /// <summary>ease-out 时间衰减:amt(age) = (1 − age/dur)^1.5 夹 [0,1]。</summary>
    public static double ReactAmt(double age, double dur) => Math.Pow(Clamp(1 - age / dur), 1.5);
}
