using System;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// 特效渲染内核 (.NET 侧)。
/// 特效函数 (t, x, y, g) -> RGB。
/// </summary>
static class TrendFx
{
    public static readonly (string Name, string[] Colors)[] StoryPalettes =
    [
        ("琥珀胶片", ["#17243F", "#EFC99B", "#669EBD", "#FFEED6"]),
        ("薄荷奶油", ["#123332", "#90E4C2", "#FFB9AD", "#FFF3D7"]),
        ("葡萄汽水", ["#291B48", "#D0ADF9", "#6BB9F1", "#F7DEFF"]),
        ("樱桃苏打", ["#361B32", "#FF9AA8", "#A4DAD1", "#FFE5C6"]),
        ("钴蓝镀银", ["#152544", "#83ADFF", "#B2E2DA", "#EEF7FF"]),
    ];

    public const double TAU = Math.PI * 2;
    public static readonly RGB WH = new(1, 1, 1);
    private static readonly RGB BK = new(0, 0, 0);

    // ---------------------------------------------------------------- 恶魔眼
    public static RGB DemonEyeOriginal(double t, double u, double v, G g)
    {
        double ph = TAU * t / 8;
        double nx = (u - g.cx) / (0.46 * g.W), ny = (v - g.y0) / g.H * 2 - 1;
        // Blink: at t = 6.6 amplitude drops to 0.06.
        double amp = 1 - 0.94 * Math.Exp(-Sq((t - 6.6) / 0.19));
        double halfW = 0.79 * Math.Max(0, 1 - Sq(nx)) * amp;
        double region = (1 - Sm(0.9, 1.05, Math.Abs(nx))) * (1 - Sm(halfW - 0.12, halfW + 0.13, Math.Abs(ny)));
        double sx = nx - 0.16 * Math.Sin(ph), q = Math.Sqrt(Sq(sx * 2.5) + Sq(ny * 1.36));
        double eye = region * (1 - Sm(0.64, 1.07, q));
        double slit = 1 - Sm(0.036, 0.14, Math.Abs(sx)) * (1 - Sm(0.5, 0.88, Math.Abs(ny)));
        double flame = 0.86 + 0.14 * Math.Cos(13 * Math.Atan2(ny, sx * 2.5) - ph);
        double aura = region * (0.16 + 0.84 * Math.Exp(-Sq((Math.Abs(ny) - halfW * 0.85) / 0.18)));
        RGB furnace = Sc(new RGB(0.6, 0.015, 0.16), aura), ember = Mix(new RGB(1, 0.08, 0.025), new RGB(1, 0.61, 0.18), 1 - Sm(0.2, 0.96, q));
        return Mx(furnace, Sc(ember, eye * slit * flame));
    }

    public static RGB DemonEye(double t, double u, double v, G g)
    {
        double ph = TAU * t / 8;
        double nx = (u - g.cx) / g.W * 2;
        double ny = (v - g.y0) / g.H * 2 - 1;
        // Blink: amplitude bottoms at 0.32 at t = 6.55.
        double amp = 1 - 0.68 * Math.Exp(-Sq((t - 6.55) / 0.25));
        double u1 = Math.Max(0, 1 - Sq(nx / 0.94));
        // The 0.08·nx term tilts the outline.
        double halfW = 0.76 * u1 * amp, h = Math.Abs(ny + 0.08 * nx) - halfW;
        double eye = (1 - Sm(-0.04, 0.17, h)) * (1 - Sm(0.8, 1, Math.Abs(nx)));
        double tiltP = 0.18 * Math.Sin(ph), sxx = nx - tiltP;
        double q = Hypot(sxx * 3.05, ny * 1.38);
        double mask = eye * (1 - Sm(0.85, 1.13, q));
        double slit = (1 - Sm(0.04, 0.12, Math.Abs(sxx))) * (1 - Sm(0.37, 0.69, Math.Abs(ny)));

        double count = Math.Exp(-Sq((h + 0.07) / 0.21)) * u1;   // 整体轮廓：暗红一圈
        double pupil = Math.Exp(-Sq((sxx + 0.14) / 0.12) - Sq((ny + 0.31) / 0.18)) * mask;  // 瞳孔区：淡蓝高光
        RGB wine = new(0.48, 0.025, 0.1), ember = Mix(wine, new RGB(0.96, 0.6, 0.27), 1 - Sm(0.04, 0.92, q));
        return Add(Mx(Sc(new RGB(0.4, 0.035, 0.14), count * (0.55 + 0.28 * Sm(-0.2, 0.4, -ny))),
            Sc(ember, mask * (1 - slit) * amp)), new RGB(0.78, 0.86, 1), pupil * 0.78);
    }

    // ---------------------------------------------------------------- 极光丝带
    public static RGB AuroraSilk(double t, double u, double v, G g)
    {
        double ph = TAU * t / 16;
        double x = (u - g.x0) / g.W, y = (v - g.y0) / g.H;
        double wave = Math.Sin(TAU * x + ph);
        double c1 = 0.34 + 0.16 * wave;
        double c2 = 0.63 + 0.13 * Math.Sin(TAU * x - ph + 0.5);
        double band1 = Math.Exp(-Sq((y - c1) / 0.21));
        double band2 = Math.Exp(-Sq((y - c2) / 0.24));
        double edge = Math.Exp(-Sq((y - c1 - 0.065) / 0.1));
        double shimmer = 0.26 + 0.48 * Math.Pow(0.5 + 0.5 * Math.Cos(TAU * x - ph), 3);
        return Add(Add(Add(new RGB(0.018, 0.022, 0.09), new RGB(0.07, 0.66, 0.43), band1 * 0.78),
            new RGB(0.4, 0.16, 0.67), band2 * 0.65), new RGB(0.52, 0.95, 0.85), edge * shimmer);
    }

    // ---------------------------------------------------------------- 星河视差
    public static RGB StellarParallax(double t, double u, double v, G g)
    {
        double ph = TAU * t / 14;
        double x = (u - g.x0) / g.W, y = (v - g.y0) / g.H;
        double center = 0.29 + 0.43 * x + 0.12 * Math.Sin(TAU * x + ph);
        double band = Math.Exp(-Sq(Math.Abs(y - center) / 0.24));
        double tint = Math.Pow(0.5 + 0.5 * Math.Cos(2 * TAU * x - ph), 3);
        double far = Fract(x - t / 14);
        // Solving for star position, the far star drifts toward larger x once per 14 s and the
        // near one toward smaller x twice as fast, both wrapping.
        double near = Fract(x + 2 * t / 14 + 0.25);
        double starFar = Math.Exp(-Sq((far - 0.48) / 0.085) - Sq((y - center) / 0.17));
        double starNear = Math.Exp(-Sq((near - 0.55) / 0.07) - Sq((y - center - 0.15) / 0.16));
        RGB bg = new(0.015, 0.025, 0.1);
        RGB nebula = Mix(new RGB(0.16, 0.07, 0.46), new RGB(0.24, 0.31, 0.77), tint);
        return Add(Add(bg, nebula, band * 0.82), new RGB(1, 0.79, 0.63), Math.Max(starFar, starNear * 0.6) * 0.62);
    }

    // ---------------------------------------------------------------- 珊瑚潮汐
    public static RGB CoralTide(double t, double u, double v, G g)
    {
        double ph = TAU * t / 18;
        double x = (u - g.x0) / g.W, y = (v - g.y0) / g.H;
        double tide = 0.5 + 0.14 * Math.Sin(ph) + 0.1 * Math.Sin(TAU * x - ph);
        double d = y - tide;
        double crest = Math.Exp(-Sq(d / 0.11));
        double under = Math.Exp(-Sq((d + 0.19) / 0.14));
        double ripple = 0.5 + 0.5 * Math.Sin(TAU * x + 2 * ph);
        RGB sea = Mix(new RGB(0.02, 0.12, 0.34), new RGB(0.04, 0.49, 0.55), Sm(-0.6, -0.03, d));
        RGB coral = Mix(new RGB(0.78, 0.3, 0.35), new RGB(0.37, 0.1, 0.29), Sm(0.12, 0.6, d));
        return Add(Add(Mix(sea, coral, Sm(-0.06, 0.1, d)), new RGB(0.12, 0.33, 0.36), under * 0.43),
            new RGB(0.91, 0.8, 0.69), crest * (0.27 + 0.35 * ripple));
    }

    static double Hypot(double x, double y) => Math.Sqrt(Sq(x) + Sq(y));

    // ---------------------------------------------------------------- 翻页跳动板
    public static RGB SplitFlap(double t, double u, double v, G g, StoryColors p)
    {
        // 13 lines by 5 columns. Min keeps an edge coordinate of exactly 1 in the last cell.
        int line = Math.Min(12, (int)(Clamp((u - g.x0) / g.W, 0, 1) * 13));
        int col = Math.Min(4, (int)(Clamp((v - g.y0) / g.H, 0, 1) * 5));
        bool on = t >= 6;
        double entry = t - (on ? 6 : 0) - 0.55 - 0.18 * (on ? 12 - line : line);
        double pr = Sm(0, 0.54, entry);
        RGB main = (line / 2 + col) % 2 == 0 ? Sc(p.Main, 0.62) : Sc(p.Dark, 0.85);
        int dist = Math.Abs(col - Math.Abs(line - 6) / 2 - 1);
        RGB mid = dist == 1 ? Sc(p.Accent, 0.44)
            : dist == 0 ? Sc(p.Main, 0.88)
            : Sc(p.Dark, 0.6);
        // The face swaps halfway through the flip: main to mid before 6 s, mid back to main after.
        RGB color = (pr < 0.5) != on ? main : mid;
        // Dims to 0.15 at mid-flip (pr = 0.5) and returns to full at both ends.
        double vis = 0.15 + 0.85 * Math.Abs(Math.Cos(Math.PI * pr));
        double flash = Math.Exp(-Sq((pr - 0.5) / 0.14)) * (col % 2 == 0 ? 0.52 : 0.26);
        return Mx(Sc(color, vis), Sc(p.Light, flash));
    }
    // 猫爪印: 猫爪从边缘探到源点再退回; 源端留下印痕。
    public static RGB CatPaw(double x, double y, double sourceX, double sourceY, G g,
        double age, double? released, bool source, StoryColors p)
    {
        double dir = sourceX < g.cx ? -1 : 1;
        double target = dir < 0 ? g.x0 + 0.52 : g.x1 - 0.52, enter = Sm(0, 0.18, age),
            arrive = Sm(0.18, 0.68, age), opacity = released is not { } tr ? 0 : Sm(0.03, 0.32, tr);
        // With no release, px goes from target to the source by age 0.18 and back by 0.68. After
        // release, opacity pulls it to target and hides it.
        double px = target + (sourceX - target) * enter * (1 - arrive) * (1 - opacity),
            py = sourceY + (sourceY < (g.y0 + g.y1) / 2 ? 0.55 : -0.55) * (1 - enter + arrive);
        double visible = 1 - opacity, dx = x - px, dy = y - py;
        double pad = Math.Exp(-Sq(dx / 0.78) - Sq(dy / 0.58));
        double toe = dy + (sourceY < (g.y0 + g.y1) / 2 ? -1 : 1);
        double toes = Math.Exp(-Sq((Math.Abs(dx) - 0.67) / 0.34) - Sq(toe / 0.41));
        if (source)
        {
            // The print shows only after release, from 0.31 to 0.46, and fades out between 0.55
            // and 0.81.
            double print = released is { } dep ? Sm(0.31, 0.46, dep) * (1 - Sm(0.55, 0.81, dep)) : 0;
            return Sc(p.Accent, Math.Max((1 - enter) * visible, print));
        }
        double halo = Math.Exp(-Sq((x - px + dir * 0.71) / 0.61) - Sq((y - sourceY) / 0.51));
        return Mx(Mx(Sc(p.Main, pad * visible), Sc(p.Light, toes * visible * 0.82)), Sc(p.Accent, halo * enter * visible));
    }

    public static RGB Recolor(RGB c, StoryColors p)
    {
        double b = Math.Max(c.R, Math.Max(c.G, c.B)),
            warm = 0.5 + 0.5 * (c.B - c.R) / Math.Max(1e-3, b);
        var tinted = Mix(p.Main, p.Accent, warm);
        double white = Math.Min(c.R, Math.Min(c.G, c.B)) / Math.Max(1e-3, b) * 0.55;
        // Scaling by b keeps the input's brightness. Example: (1,0,0) gives warm 0 and white 0, so
        // the output is exactly Main.
        return Sc(Mix(tinted, p.Light, white), b);
    }

    public readonly record struct StoryColors(RGB Dark, RGB Main, RGB Accent, RGB Light);

    // ======================================================================= 工具
    public static double Clamp(double x, double a = 0, double b = 1) => Math.Min(b, Math.Max(a, x));
    /// <summary>平滑阶跃, 区间外钳 0/1。</summary>
    public static double Sm(double a, double b, double x)
    {
        // With a greater than b the step falls instead of rising: Sm(1.02, 0.86, x) is 1 below
        // 0.86 and 0 above 1.02. a must differ from b, or the division yields NaN or infinity.
        double t = Clamp((x - a) / (b - a));
        return t * t * (3 - 2 * t);
    }
    /// <summary>平滑缓动 smootherstep, 输入钳到 0~1。</summary>
    public static double Ss(double x)
    {
        x = Clamp(x);
        return x * x * x * (x * (x * 6 - 15) + 10);
    }
    private static double G2(double d2, double s2) => Math.Exp(-d2 / s2);
    private static double Sq(double x) => x * x;
    public static RGB Mix(RGB a, RGB b, double t) => new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
    public static RGB Add(RGB a, RGB b, double k = 1) => new(a.R + b.R * k, a.G + b.G * k, a.B + b.B * k);
    public static RGB Mx(RGB a, RGB b) => new(Math.Max(a.R, b.R), Math.Max(a.G, b.G), Math.Max(a.B, b.B));
    public static RGB Sc(RGB a, double k) => new(a.R * k, a.G * k, a.B * k);
    /// <summary>
    /// Also lands in [0, 1) for negative x. Example: Fract(−0.25) = 0.75.
    /// </summary>
    public static double Fract(double x) => x - Math.Floor(x);
    /// <summary>
    /// C# % keeps the sign of x, so m is added and % applied again to land in [0, m). Example:
    /// Mod(−0.25, 1) = 0.75.
    /// </summary>
    public static double Mod(double x, double m) => ((x % m) + m) % m;
    /// <summary>JS Math.round: 半数向上取整。</summary>
    public static double JRound(double x) => Math.Floor(x + 0.5);
    /// <summary>等分色标线性插值; st 为 0~1 的色标表, x 钳到 0~1。</summary>
    public static RGB Ramp(RGB[] st, double x)
    {
        // st needs at least two stops. Example: 5 stops and x = 0.6 give x = 2.4, so i = 2 and the
        // result is 0.4 of the way from st[2] to st[3]. At x = 1 the Min keeps i = len − 2 with a
        // fraction of 1.
        x = Clamp(x) * (st.Length - 1);
        int i = Math.Min(st.Length - 2, (int)Math.Floor(x));
        return Mix(st[i], st[i + 1], x - i);
    }
    // -------- OKLab：正向矩阵 → cbrt → 逆变换
    private static double S2l(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    private static double L2s(double c) => c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(Math.Max(0, c), 1 / 2.4) - 0.055;
    public readonly record struct Lab(double L, double A, double B);
    public static Lab ToLab(RGB c)
    {
        double r = S2l(c.R), g = S2l(c.G), bl = S2l(c.B);
        // Linear sRGB to LMS, then a cube root. Math.Cbrt also accepts negative input, where Pow
        // would give NaN.
        double l = Math.Cbrt(.4122214708 * r + .5363325363 * g + .0514459929 * bl);
        double m = Math.Cbrt(.2119034982 * r + .6806995451 * g + .1073969566 * bl);
        double s = Math.Cbrt(.0883024619 * r + .2817188376 * g + .6299787005 * bl);
        return new(.2104542553 * l + .7936177850 * m - .0040720468 * s,
            1.9779984951 * l - 2.4285922050 * m + .4505937099 * s,
            .0259040371 * l + .7827717662 * m - .8086757660 * s);
    }
    public static RGB FromLab(double L0, double A0, double B0)
    {
        double l = L0 + .3963377774 * A0 + .2158037573 * B0;
        double m = L0 - .1055613458 * A0 - .0638541728 * B0;
        double s = L0 - .0894841775 * A0 - 1.2914855480 * B0;
        l = l * l * l; m = m * m * m; s = s * s * s;
        // Out-of-gamut Lab input converts to channels outside 0..1, so each one is clamped.
        return new(
            Clamp(L2s(4.0767416621 * l - 3.3077115913 * m + .2309699292 * s)),
            Clamp(L2s(-1.2684380046 * l + 2.6097574011 * m - .3413193965 * s)),
            Clamp(L2s(-.0041960863 * l - .7034186147 * m + 1.7076147010 * s)));
    }
    /// <summary>OKLab 加权混合; keepC 按比例恢复平均彩度 (0 = 不恢复)。</summary>
    public static RGB LabMix(Lab[] labs, Span<double> ws, double keepC)
    {
        // The sum of weights starts at 1e-9, so all-zero weights give L = A = B = 0, which is
        // black, rather than a division by zero.
        double sw = 1e-9, L = 0, A = 0, B = 0, C = 0;
        // ws needs at least as many entries as labs.
        for (int i = 0; i < labs.Length; i++)
        {
            double w = ws[i]; sw += w;
            L += w * labs[i].L; A += w * labs[i].A; B += w * labs[i].B;
            C += w * Math.Sqrt(labs[i].A * labs[i].A + labs[i].B * labs[i].B);
        }
        L /= sw; A /= sw; B /= sw; C /= sw;
        if (keepC != 0)
        {
            // Averaging A and B of different hues shrinks chroma toward grey. s rescales A and B
            // toward the weighted mean chroma C, with keepC = 1 restoring it fully. Example: equal
            // weights on (A,B) = (0.1,0) and (0,0.1) give (0.05,0.05), m ≈ 0.0707, C = 0.1, s ≈
            // 1.414, so the chroma is back to 0.1. The 1e-6 keeps m non-zero.
            double m = Math.Sqrt(A * A + B * B) + 1e-6, s = 1 + (C / m - 1) * keepC;
            A *= s; B *= s;
        }
        return FromLab(L, A, B);
    }

    /// <summary>像素坐标: nx,ny 归一化 0~1, dx,dy 相对画面中心 (dy ×1.1), r 距离, a 角度 0~1, R 参考半径。</summary>
    public readonly record struct P(double nx, double ny, double dx, double dy, double r, double a, double R);
    /// <summary>画面几何: 边界、宽高与中心 x。</summary>
    public readonly record struct G(double x0, double x1, double y0, double y1, double W, double H, double cx)
    {
        public double cy => (y0 + y1) / 2;
        public double CX => cx;
        public double LineY => cy; // 中线：上下翻转时的对称轴
    }
    public static P Pt(in G g, double u, double v)
    {
        double cy = (g.y0 + g.y1) / 2, dx = u - g.cx, dy = (v - cy) * 1.1;
        // a maps atan2 to 0..1. R is the distance from the centre to a corner in the same
        // 1.1-stretched space, since half the height times 1.1 is 0.55H.
        return new((u - g.x0) / g.W, (v - g.y0) / g.H, dx, dy, Math.Sqrt(dx * dx + dy * dy),
            Mod(Math.Atan2(dy, dx) / TAU + 1, 1), Math.Sqrt((g.W / 2) * (g.W / 2) + g.H * 0.55 * (g.H * 0.55)));
    }
    private static double MaxC(RGB c) => Math.Max(c.R, Math.Max(c.G, c.B));

    public sealed class EyeP
    {
        public RGB[] Ramp = EyeRamp;
        public RGB Rim = EyeRim, Aura = EyeAura;
        public EyeP() { }
        /// <summary>按调色函数 P(t) 重建色标, 各级保留原亮度; Rim/Aura 亮度固定到 1。</summary>
        public EyeP(Func<double, RGB> P)
        {
            // Stop i takes P(i/4), which assumes the five-stop ramp.
            Ramp = [.. EyeRamp.Select((c, i) => Lum(P(i / 4.0), MaxC(c)))];
            Rim = Lum(P(0.25), 1);
            Aura = Lum(P(0.5), 1);
        }
        public static readonly EyeP Fire = new();
    }
    public sealed class Eye2P
    {
        public RGB[] Ramp = Eye2Ramp;
        public RGB Scl = Eye2Scl, Hot = Eye2Hot, Flare = Eye2Flare, Lid = Eye2Lid, LidHot = Eye2LidHot, Aura = EyeAura;
        public Eye2P() { }
        /// <summary>按调色函数 P(t) 重建 2.0 版配色; Ramp 各级保留原亮度。</summary>
        public Eye2P(Func<double, RGB> P)
        {
            Ramp = [.. Eye2Ramp.Select((c, i) => Lum(P(i / 4.0), MaxC(c)))];
            Scl = Lum(P(1), 0.2);
            Hot = Mix(Lum(P(0), 1), WH, 0.6);
            Flare = Lum(P(0.6), 1);
            Lid = Lum(P(1), 0.9);
            LidHot = Lum(P(0.6), 1);
            Aura = Lum(P(1), 1);
        }
        /// <summary>默认火焰配色。</summary>
        public static readonly Eye2P Fire = new();
    }


    // -------------------------------------------------------------- 火焰眼配色
    private static readonly RGB[] EyeRamp = [new(1, .88, .38), new(1, .55, .03), new(.95, .2, 0), new(.4, .025, 0), new(.16, .008, 0)];
    private static readonly RGB EyeRim = new(1, .45, .02), EyeAura = new(1, .12, 0);
    private static readonly RGB[] Eye2Ramp = [new(1, .9, .45), new(1, .72, .12), new(1, .52, .03), new(1, .34, 0), new(.7, .1, 0)];
    private static readonly RGB Eye2Scl = new(.2, .025, 0), Eye2Hot = new(1, .96, .78), Eye2Flare = new(1, .42, .03),
        Eye2Lid = new(.9, .1, 0), Eye2LidHot = new(1, .45, .02);
    /// <summary>
    /// Rescales so the largest channel equals m. Near-black colours pass through unchanged.
    /// </summary>
    static RGB Lum(RGB c, double m) { double L = Math.Max(c.R, Math.Max(c.G, c.B)); return L > 1e-6 ? Sc(c, m / L) : c; }

    /// <summary>火焰眼: 眼形轮廓 + 炉火色标 + 随低音张缩的竖瞳。</summary>
    public static RGB Eye(double t, double u, double v, in G g, Aud A, EyeP? P = null)
    {
        P ??= EyeP.Fire;
        var pt = Pt(g, u, v);
        double halfW0 = g.W * 0.46, D = g.H * 0.62;
        double X = pt.dx / halfW0, Y = pt.dy / D;
        // The outline is |Y| = 1 − X², so thr = 1 on it and thr < 1 inside. Near or beyond the
        // tips disc is tiny, and thr is forced to 9, which counts as outside.
        double disc = 1 - X * X, thr = disc > 0.001 ? Math.Abs(Y) / disc : 9;
        double K = Sm(1.02, 0.86, thr);

        // Sum of four smootherstep edges. The offset is 0 until 2.4 s, −0.09W from 3.2 to 3.6 s, 0
        // from 4.4 to 5.3 s, +0.09W from 6.1 to 6.5 s, and 0 again after 7.3 s.
        double wob = g.W * 0.09 * (-Ss((t - 2.4) / 0.8) + Ss((t - 3.6) / 0.8) + Ss((t - 5.3) / 0.8) - Ss((t - 6.5) / 0.8));
        double R = g.H * 0.5, Xm = pt.dx - wob, Ym = pt.dy;
        double rr = Math.Sqrt(Xm * Xm + Ym * Ym) / R;
        double Kin = Sm(1.06, 0.9, rr);

        RGB furnace = Sc(Ramp(P.Ramp, rr / 1.9), 1 - 0.35 * Math.Exp(-Sq((rr - 1.08) / 0.16)));

        // 竖瞳: 宽度随低音张缩
        double amp = 0.45 + 0.54 * A.bass, nSup = R * 0.96;
        double vEnv = Math.Max(0, 1 - Sq(Ym / nSup));
        // The pupil half-width is amp·sqrt(1 − (Ym/nSup)²), an ellipse-like slit. It is fully
        // black where An < 0.8 and gone past 1.25. amp grows from 0.45 to 0.99 as bass goes from 0
        // to 1.
        double An = Math.Abs(Xm) / (amp * Math.Sqrt(vEnv) + 1e-3);
        // Outside the slit's vertical extent vEnv is 0 and there is no pupil.
        double slit = vEnv > 0 ? Sm(1.25, 0.8, An) : 0;
        RGB col = Sc(Mix(furnace, BK, slit * Kin), K);

        // 眼眶外缘描边
        double rim = (disc > 0.02 ? Math.Exp(-Sq((thr - 1.0) / 0.26)) : 0);
        RGB rimC = Mx(col, Sc(P.Rim, rim));

        double aura = (1 - K) * 0.14 * Math.Exp(-Math.Max(0, Math.Sqrt(X * X + Sq(Y * 0.8)) - 0.8) * 2.2);
        // Gain reaches 1.10 at full bass, so channels can exceed 1. Nothing here clamps them.
        return Sc(Mx(rimC, Sc(P.Aura, aura)), 0.82 + 0.28 * A.bass);
    }

    public sealed class Keys { public G g; public double[] U, V, I; public int N => U.Length; }
    /// <summary>不翻转、不倒放的变换（没有岛屿变换时用）。</summary>
    public static readonly Transform Tr = default;
    /// <summary>按布局顺序的逐键颜色写回灯位帧：128 灯 × 3 字节，越界灯位跳过。</summary>
    public static byte[] InverseMap(KeySlot[] L, RGB[] im)
    {
        static byte B(double v) => (byte)Math.Clamp(v * 255, 0, 255);
        var d = new byte[384];
        for (int i = 0; i < L.Length && i < im.Length; i++)
        {
            int s = L[i].Slot;
            if ((uint)s < 128) { d[s * 3] = B(im[i].R); d[s * 3 + 1] = B(im[i].G); d[s * 3 + 2] = B(im[i].B); }
        }
        return d;
    }
    public sealed class Aud
    {
        public const int NB = 16; public readonly double[] b = new double[NB];
        public double bass, mid, high, kick, kick2 = 0, hit = 0, age = 9, lvl = 0;
        /// <summary>
        /// Must run after b is filled. Bands 3, 4, 9 to 11 and 15 feed none of these three values.
        /// </summary>
        public void Derive() { bass = (b[0] + b[1] + b[2]) / 3; mid = (b[5] + b[6] + b[7] + b[8]) / 4; high = (b[12] + b[13] + b[14]) / 3; }
        /// <summary>没有声音时的输入：全部为 0（每次新建，调用方可以改）。</summary>
        public static Aud Silent => new();
    }
    /// <summary>火焰眼 2.0: 随节拍张缩的竖瞳、击打光环与眼睑火焰描边。</summary>
    public static RGB Eye2(double t, double u, double v, in G g, Aud A, Eye2P? P = null)
    {
        P ??= Eye2P.Fire;
        var pt = Pt(g, u, v);
        double beat = Clamp(0.4 * A.bass + 0.6 * A.kick2);
        // Blink happens only while lvl is below about 0.12 to 0.35. Height closes over 0.35 to
        // 0.47 s and reopens over 0.62 to 0.78 s, shrinking to 6% of h0.
        double band = (1 - Sm(0.12, 0.35, A.lvl)) * (Ss((t - 0.35) / 0.12) - Ss((t - 0.62) / 0.16));
        // Half-height never drops below 1.2. Half-width is capped at 3.4 times it.
        double h0 = Math.Max(1.2, (g.H * 0.5 - 0.45) * 1.1);                // 眼眶半高
        double halfW = Math.Min(g.W * 0.46, h0 * 3.4);                        // 眼眶半宽
        double h = h0 * (1 - 0.94 * band);
        double X = pt.dx / halfW;
        double disc = Math.Max(0, 1 - X * X);
        // Inside |X| < 1 this is the vertical gap to the lid curve h(1 − X²), divided by sqrt(1 +
        // slope²) with slope = −2Xh/halfW, which approximates a signed distance (negative inside).
        // Past the tips it is the distance to the corner point (±halfW, 0).
        double d = Math.Abs(X) < 1 ? (Math.Abs(pt.dy) - h * disc) / Math.Sqrt(1 + Sq(2 * X * h / halfW))
                                   : Math.Sqrt(Sq(Math.Abs(pt.dx) - halfW) + pt.dy * pt.dy);
        // Falling step: 1 more than 0.3 units inside the outline, 0 more than 0.3 units outside.
        double K = Sm(0.3, -0.3, d);

        // 眼球左右摆动
        double wob = g.W * 0.09 * (-Ss((t - 2.4) / 0.8) + Ss((t - 3.6) / 0.8) + Ss((t - 5.3) / 0.8) - Ss((t - 6.5) / 0.8));
        double R = h0 * 1.2;
        double Xm = pt.dx - wob, Ym = pt.dy;
        double rr = Math.Sqrt(Xm * Xm + Ym * Ym) / R;                        // 到眼球中心的归一化距离
        double Kin = Sm(1.08, 0.92, rr);

        RGB furnace = Sc(Ramp(P.Ramp, rr), (0.78 + 0.32 * beat) * (1 - 0.55 * Math.Exp(-Sq((rr - 1.02) / 0.1))));
        furnace = Mix(P.Scl, furnace, Kin);                                   // 眼球外是暗色巩膜

        // 竖瞳: 宽度随节拍张缩
        double amp = 0.55 + 0.95 * beat, nSup = h0 * 0.92;
        double vEnv = Math.Max(0, 1 - Sq(Ym / nSup));
        double An = Math.Abs(Xm) / (amp * Math.Sqrt(vEnv) + 1e-3);
        double slit = vEnv > 0 ? Sm(1.25, 0.8, An) : 0;
        double stretch = Math.Exp(-Sq((An - 1.35) / 0.45)) * Sm(1.0, 0.5, rr) * (0.55 + 0.45 * beat);
        furnace = Mix(furnace, P.Hot, stretch * Kin);                        // 瞳孔边缘的高光
        furnace = Mix(furnace, BK, slit * Kin);

        // 击打时向外扩散的光环
        double surge = Math.Exp(-Sq((rr - 1.0 - A.age * 2.6) / 0.28)) * Math.Exp(-A.age * 3.2)
                       * (0.45 + 0.55 * A.hit) * Sm(0.9, 1.0, rr);
        // The ring radius grows as 1 + 2.6·age and fades as e^(−3.2·age), and it stays outside the
        // eyeball (rr > 0.9). With the default age of 9 it is negligible.
        furnace = Mx(furnace, Sc(P.Flare, 0.95 * surge));

        // 眼眶遮罩
        furnace = Sc(furnace, K);
        // 眼睑火焰描边
        double ridge = 0.5 + 0.5 * Math.Sin(pt.dx * 1.3 + TAU * 1.125 * t) * Math.Sin(pt.dx * 0.7 - TAU * 0.625 * t + 1.1);
        // The lid flame is full on the negative-dy side and 0.55 on the other. Outside the outline
        // (d > 0) the Gaussian is widened by up to 1.8 times.
        double ridgeK = pt.dy < 0 ? 1.0 : 0.55;
        double bandw = 0.42 + (0.18 + 0.3 * beat) * ridge * ridgeK;
        double ridgeG = d < 0 ? Math.Exp(-Sq(d / bandw)) : Math.Exp(-Sq(d / (bandw * (0.9 + 0.9 * ridge * ridgeK))));
        RGB lidC = Mix(P.Lid, P.LidHot, 0.35 * ridge * ridgeK + 0.3 * beat);
        furnace = Mx(furnace, Sc(lidC, ridgeG * (0.75 + 0.25 * beat)));

        // 外圈微光
        furnace = Mx(furnace, Sc(P.Aura, (1 - K) * 0.05 * Math.Exp(-Math.Max(0, d) * 1.2)));
        return furnace;
    }

    // -------------------------------------------------------------- 光束射线 制图 (t, x, y, g) -> RGB
    static readonly RGB RayCyan = new(0, .78, 1), RayMag = new(1, .08, .72), RayHub = new(.9, .75, 1);
    public sealed class RaysP
    {
        public RGB[] Strip = [RayCyan, RayMag];
        public RGB Hub = RayHub;
        public RaysP() { }
        public RaysP(Func<double, RGB> P)
        {
            Strip = [.. Enumerable.Range(0, 33).Select(i => P(i / 32.0))];
            Hub = Mix(Lum(P(.5), 1), WH, 0.7);
        }
        public static readonly RaysP Orig = new();
    }
    public static RGB Rays(double t, double u, double v, in G g, Aud A, RaysP? P = null)
    {
        P ??= RaysP.Orig;
        var pt = Pt(g, u, v);
        double X = pt.dx / (g.W / 2), Y = pt.dy / (g.H * 0.55);
        double r = Math.Sqrt(X * X + Y * Y);
        double l = Math.Atan2(Y, X) / TAU;                    // -0.5 ~ 0.5
        // 8 道光束, 各对应两个频段, 每 16 秒转一圈
        double n = Fract(l + t / 16) * 8;
        // Sector index 0..7. Each beam reads bands 2k and 2k+1, so all 16 bands are used.
        int k = (int)Math.Floor(n) % 8;
        // Distance from the sector centre, 0..0.5. The beam is full within 0.16 and gone beyond
        // 0.44.
        double f = Math.Abs(n - Math.Floor(n) - 0.5);
        double e = 0.6 * (A.b[2 * k] + A.b[2 * k + 1]) / 2;
        double len = 0.55 + 1.6 * e;
        double b = Sm(0.44, 0.16, f);
        double m = Sm(len + 0.1, len - 0.25, r) * b;
        // cos(TAU·l) ignores rotation, so the colour stays fixed in space while beams turn.
        RGB ray = Sc(Ramp(P.Strip, 0.5 - 0.5 * Math.Cos(TAU * l)), 0.04 + 0.96 * m);
        double hub = Math.Exp(-Sq(r / 0.3)) * (0.35 + 0.65 * A.bass);
        return Mx(ray, Sc(P.Hub, hub));
    }

    // ---------------------------------------------------------------
    // 警灯                 制图 (t, x, y, g) -> RGB
    // 前 4 秒红蓝双闪, 之后两道光束来回扫动

    private static readonly RGB RD = new(1, .02, .04), BL = new(.05, .2, 1);

    /// <summary>
    /// Two flashes 0.21 s apart: red at 0.20 and 0.41 s, blue at 0.62 and 0.83 s in each second.
    /// </summary>
    private static double PolicePulse(double tc, double x0)
        => Math.Exp(-Sq((tc - x0) / 0.075)) + Math.Exp(-Sq((tc - x0 - 0.21) / 0.075));

    public static RGB Police(double t, double u, double v, in G g)
    {
        var pt = Pt(g, u, v);
        double L = Sm(-0.9, 0.9, pt.dx);                          // 0=左红, 1=右蓝
        RGB col = Mix(Sc(RD, 0.06), Sc(BL, 0.07), L);
        if (t < 4.0)
        {
            // Assumes t ≥ 0, since % keeps the sign of t.
            double tc = t % 1;
            col = Add(col, Sc(RD, Math.Min(1, PolicePulse(tc, 0.20)) * (1 - L)), 1);
            col = Add(col, Sc(BL, Math.Min(1, PolicePulse(tc, 0.62)) * L), 1);
        }
        else
        {
            // Sweep fades in over 0.35 s and is gone by t = 7.95. The beams move in opposite
            // directions with a 1 s period.
            double fade = Sm(0, 0.35, t - 4) * (1 - Sm(3.4, 3.95, t - 4));
            double a = TAU * (t - 4);
            double xL = g.cx + g.W * 0.40 * Math.Sin(a);
            double xR = g.cx - g.W * 0.40 * Math.Sin(a);
            double inR = Math.Exp(-Sq((u - xL) / (g.W * 0.20))) * (0.3 + 0.7 * (0.5 + 0.5 * Math.Cos(a)));
            double inB = Math.Exp(-Sq((u - xR) / (g.W * 0.20))) * (0.3 + 0.7 * (0.5 - 0.5 * Math.Cos(a)));
            col = Add(col, RD, inR * fade);
            col = Add(col, BL, inB * fade);
        }
        return col;
    }

    // ---------------------------------------------------------------
    // 发光球             制图 (t, x, y, g) -> RGB
    // 3 个带拖尾的发光球

    private static readonly RGB[] OrbCols = [new(0, .8, 1), new(1, .1, .65), new(.42, .24, 1)];
    private static readonly double[,] OrbPath = { { 1, 0, 2, .4 }, { -1, 2.1, 1, 1.7 }, { 1, 4.2, -2, 3.3 } };

    public static RGB Orbs(double t, double u, double v, in G g)
    {
        double cyo = g.cy;
        RGB bg = new(.006, .008, .03);
        for (int i = 0; i < 3; i++)
        {
            double xa = OrbPath[i, 0], xf = OrbPath[i, 1], ya = OrbPath[i, 2], yf = OrbPath[i, 3];
            double head = 0, bodyA = 0;
            for (int k = 0; k < 18; k++)
            {
                double ph = TAU * (t - k * 0.09) / 12;
                // OrbPath rows hold x frequency, x phase, y frequency and y phase. Each orb
                // repeats every 12 s.
                double cx = g.cx + g.W * 0.37 * Math.Sin(xa * ph + xf), cy = cyo + g.H * 0.30 * Math.Sin(ya * ph + yf);
                double d2 = Sq(u - cx) + Sq((v - cy) * 1.15);
                // The trail is 18 past positions 0.09 s apart, covering 1.53 s, each 0.9 times
                // dimmer and slightly narrower. Taking the maximum keeps overlapping trail points
                // from adding up.
                double A = Math.Pow(0.9, k) * G2(d2, 3.2 * (1 - k / 30.0));
                if (A > head) head = A;
                if (k == 0) bodyA = G2(d2, 1.0);
            }
            bg = Add(bg, Mix(OrbCols[i], WH, bodyA * 0.3), head);
        }
        return bg;
    }

    // ---------------------------------------------------------------
    // 雪花之夜            制图 (t, x, y, g) -> RGB

    private static readonly RGB SnowSkyTop = new(.005, .015, .07), SnowSkyBot = new(.02, .06, .22);
    private static readonly RGB SnowIce = new(.22, .45, 1), SnowWhite = new(.92, .96, 1), SnowMelt = new(.12, .3, 1), FlakeBlue = new(.25, .5, 1);

    public static RGB Snow(double t, double u, double v, in G g)
    {
        double vf = (v - g.y0) / g.H, x = u - g.x0;
        RGB sky = Mix(SnowSkyTop, SnowSkyBot, vf);
        double melt = Sm(9.8, 13.6, t);
        // Snow builds from 0.8 to 9 s up to 2.4 units and melts away between 9.8 and 13.6 s.
        double accumH = 2.4 * Ss((t - 0.8) / 8.2) * (1 - melt);
        double ridge = accumH * (1 + 0.16 * Math.Sin(0.5 * x + 0.7) + 0.08 * Math.Sin(1.2 * x + 2));
        double dist = g.y1 - v;
        double snow = Sm(-0.35, 0.35, ridge - dist) * Sm(0, 0.3, accumH);
        RGB iceC = Mix(Mix(SnowIce, SnowWhite, Sm(1.6, 0.1, ridge - dist)), SnowMelt, melt * 0.6);
        sky = Mix(sky, Sc(iceC, 1 - 0.30 * melt), snow);
        // Flakes fade out from 8.6 to 9.6 s and return from 13 to 14 s.
        double star = 1 - Sm(8.6, 9.6, t) + Sm(13.0, 14.0, t);
        // JRound rounds halves up, so 2.5 gives 3, whereas Math.Round would give 2. Example: W =
        // 33 gives 10 flakes, never fewer than 4.
        int N = (int)Math.Max(4, JRound(g.W / 3.3));
        double best = 0;
        for (int i = 0; i < N; i++)
        {
            double fx = g.x0 + g.W * (i + 0.5) / N + 0.7 * Math.Sin(3 * TAU * t / 14 + i * 2.3);
            // Falls from 1.9 units above the top to 1.9 below the bottom every 7 s. The
            // golden-ratio term staggers each flake's start.
            double py = g.y0 - 1.9 + Fract(2 * t / 14 + Fract(i * 0.618 + 0.31)) * (g.H + 3.8);
            best = Math.Max(best, G2(Sq(u - fx) + Sq(v - py), 0.9));
        }
        double flakeA = Math.Min(1, best * 1.3) * star * (1 - snow);
        return Mx(sky, Sc(Mix(FlakeBlue, SnowWhite, flakeA), flakeA));
    }

    // ---------------------------------------------------------------
    // 水彩晕染           制图 (t, x, y, g) -> RGB

    private static readonly TrendFx.Lab[] WaterLab = new RGB[] { new(1, .26, .55), new(1, .6, .18), new(.5, .3, 1) }.Select(ToLab).ToArray();
    private static readonly double[,] WaterPath = { { 1, 3.6, 1, .3 }, { 1, 1.2, 2, 3.9 }, { 1, 5.6, -1, 2 } };

    public static RGB Watercolor(double t, double u, double v, in G g)
    {
        double ph = TAU * t / 16, cyo = g.cy;
        // Warps the sampling point so the blobs get wobbly edges.
        double uD = u + 1.5 * Math.Sin(0.33 * v + ph), vD = v + 0.7 * Math.Sin(0.28 * u - ph);
        Span<double> W = stackalloc double[3];
        for (int i = 0; i < 3; i++)
        {
            double a = WaterPath[i, 0], f1 = WaterPath[i, 1], b = WaterPath[i, 2], f2 = WaterPath[i, 3];
            double cx = g.cx + g.W * 0.32 * Math.Sin(a * ph + f1), cy = cyo + g.H * 0.35 * Math.Sin(b * ph + f2);
            double s = g.W * 0.30;
            double A = Math.Exp(-((Sq(uD - cx) + Sq((vD - cy) * 1.6)) / (s * s)));
            // Squaring sharpens each blob's falloff before the OKLab mix.
            W[i] = A * A;
        }
        return Sc(LabMix(WaterLab, W, 1.0), 0.92);
    }

    // ---------------------------------------------------------------
    // 火焰               制图 (t, x, y, g) -> RGB
    // 4 种色谱, 热度 FlameHeat(t, x, y, g) 经色标上色

    public static readonly (string Name, RGB[] Stops)[] FirePals = [
        ("蓝焰", [new(0,0,0), new(0,.02,.22), new(.02,.2,.9), new(.2,.65,1), new(.75,.95,1), new(1,1,1)]),
        ("紫焰", [new(0,0,0), new(.16,0,.24), new(.55,.04,.85), new(1,.28,.85), new(1,.75,1), new(1,1,1)]),
        ("绿焰", [new(0,0,0), new(0,.18,.03), new(.08,.7,.08), new(.55,1,.15), new(.95,1,.6), new(1,1,1)]),
        ("橙焰", [new(0,0,0), new(.22,.03,0), new(.85,.2,.01), new(1,.5,.04), new(1,.85,.4), new(1,1,1)])
    ];

    public static double FlameHeat(double t, double u, double v, in G g)
    {
        double h = (g.y1 - v) / g.H, x = (u - g.x0) / g.W;
        double ph = TAU * t / 12;
        double phi = TAU * x * 3.2 + 1.1 * Math.Sin(3 * ph + x * 2.5);
        double amp = 0.34 + 0.42 * (0.5 + 0.5 * Math.Cos(phi)) + 0.07 * Math.Sin(4 * ph + x * 4);
        // Clamping before Pow avoids a negative base, which would give NaN. Heat peaks at 0.8, so
        // the last ramp stop is never reached.
        return Math.Pow(Clamp(1 - h / amp), 0.75) *
        (0.88 + 0.12 * Math.Sin(TAU * (h * 1.2) - 6 * ph)) * 0.8;
    }
    /// <summary>
    /// pal must be 0..3.
    /// </summary>
    public static RGB Flame(double t, double u, double v, in G g, int pal)
    => Ramp(FirePals[pal].Stops, FlameHeat(t, u, v, g));
    public static RGB Clamp01(RGB c) => new(Clamp(c.R), Clamp(c.G), Clamp(c.B));

    // ---------------------------------------------------------------
    // 小球落地       制图 (t, x, y, g) -> RGB
    // 两只彩球弹跳, 落地时压扁并照亮地面

    private static readonly RGB[] BallCols = [new(1, .5, .06), new(.05, .72, 1)];
    private static readonly double[] BallTb = [1.5, 2], BallNx = [1, 2];
    private static readonly RGB BallBg = new(.01, .006, .03), BallFloor = new(.06, .03, .12);

    public static RGB Balls(double t, double u, double v, in G g)
    {
        double floorY = g.y1 - 0.9, xmin = g.x0 + 1.2, xmax = g.x1 - 1.2;
        RGB col = Add(BallBg, BallFloor, Sm(g.y1 - 1.4, g.y1, v) * 0.5);
        for (int i = 0; i < 2; i++)
        {
            double u_ = Fract(t / BallTb[i]);
            double H = (g.H - 1.5) * (i == 0 ? 1 : 0.85);
            // Parabola 4u(1 − u): the ball is on the floor at u_ = 0 and 1 and at full height H at
            // 0.5.
            double y = floorY - H * 4 * u_ * (1 - u_);
            double xr = Fract(BallNx[i] * t / 12 + i * 0.37);
            // Triangle wave, so the ball runs back and forth between xmin and xmax.
            double cx = xmin + (xmax - xmin) * (1 - Math.Abs(1 - 2 * xr));

            // Near 1 only around impact, which squashes the ball wide and short.
            double sq = Math.Exp(-Sq(Math.Min(u_, 1 - u_) / 0.05));
            double rx = 1 + 0.35 * sq, ry = 1 - 0.30 * sq;
            double y2 = y + 0.3 * (1 - ry);
            double q2 = Sq((u - cx) / rx) + Sq((v - y2) / ry * 1.1);
            col = Mx(col, Sc(Mix(BallCols[i], WH, 0.35 * G2(q2, 0.5)), Math.Min(1, 1.35 * G2(q2, 2.8))));
            // Floor glow builds just before impact and fades more slowly after it.
            double glow = Math.Max(Math.Exp(-u_ / 0.28), Math.Exp(-(1 - u_) / 0.1))
            * Math.Exp(-Sq((u - cx) / 4.2)) * Sm(g.y1 - 1.8, g.y1 - 0.4, v);
            col = Add(col, BallCols[i], glow * 0.85);
        }
        return col;
    }

    // ---------------------------------------------------------------
    // 时光隧道              制图 (t, x, y, g) -> RGB

    private static readonly RGB TunCyan = new(0, .75, 1), TunMag = new(1, .08, .8);
    private static readonly RGB[] SunRamp = [new(1, .1, .5), new(1, .42, .15), new(1, .82, .22)];

    public static RGB Tunnel(double t, double u, double v, in G g)
    {
        var pt = Pt(g, u, v);
        double X = Math.Abs(pt.dx / (g.W / 2)), Y = Math.Abs(pt.dy / (g.H * 0.55));
        // A p = 4 norm, which gives squarish rings. The +0.03 below keeps Log away from 0.
        double r_ = Math.Pow(Math.Pow(X, 4) + Math.Pow(Y, 4), 0.25);
        double depth = -Math.Log(r_ + 0.03);
        double band = Math.Pow(0.5 + 0.5 * Math.Cos(TAU * (depth * 1.3 + t * 0.8)), 2.2);
        RGB ringC = Mix(TunCyan, TunMag, 0.5 - 0.5 * Math.Cos(TAU * (depth * 0.3 + t / 10)));
        double ring = (0.05 + 0.95 * band) * Sm(0.03, 0.32, r_) * (0.35 + 0.65 * Sm(0.05, 0.85, r_));
        return Sc(ringC, ring);
    }

    // ---------------------------------------------------------------
    // 复古氛围             制图 (t, x, y, g) -> RGB
    // 上半落日, 下半滚动的透视网格地面

    private static readonly RGB SkyLow = new(.22, .02, .3), SkyTop = new(.03, .005, .1), SunGlow = new(1, .1, .55);
    private static readonly RGB GroundNear = new(.28, .02, .32), GroundFar = new(.03, 0, .07), BandCol = new(1, .08, .68);

    public static RGB Synthwave(double t, double u, double v, in G g)
    {
        var pt = Pt(g, u, v);
        double hz = g.y0 + g.H * 0.5;

        if (v < hz)     // 上半: 落日
        {
            double dUp = hz - v, rUp = hz - g.y0, R = rUp * 1.05;
            double rr = Math.Sqrt(Sq(pt.dx * 0.5) + Sq(dUp));
            double q = Clamp(dUp / R, 0, 1);
            RGB sky = Mix(SkyLow, SkyTop, Clamp(dUp / rUp));
            // Falling step across a 0.9-wide edge at radius R. Halving dx widens the sun
            // horizontally.
            double sun = Sm(R + 0.45, R - 0.45, rr);
            // 落日上的滚动横条纹
            double ring = Sm(0.16, 0.07, Math.Abs(Fract(q * 2 + t / 4) - 0.5)) * Sm(0.62, 0.38, q);
            RGB sunC = Mix(sky, Ramp(SunRamp, q), sun * (1 - ring * 0.9));
            return Add(sunC, SunGlow, 0.30 * Math.Exp(-Math.Max(0, rr - R) / 1.30) * (1 - sun));
        }
        else            // 下半: 透视网格
        {
            double dy = v - hz;
            // 透视深度 u2 = 2.4 / (dy + 0.45), k = |du2/dy| 用作线宽
            double u2 = 2.4 / (dy + 0.45);
            // fd / k turns a distance in depth units into an approximate on-screen distance, so
            // grid lines keep a similar width near and far. The +0.45 keeps u2 finite at the
            // horizon.
            double k = 2.4 / Sq(dy + 0.45);

            double f = Fract(u2 + t * 0.5), fd = Math.Min(f, 1 - f);
            double bw = Math.Exp(-Sq(fd / k / 0.42));
            RGB gnd = Mx(Mix(GroundNear, GroundFar, Sm(0, 2.2, dy)), Sc(BandCol, bw * (0.35 + 0.65 * Sm(0.2, 2.2, dy))));
            return gnd;
        }
    }

    // ---------------------------------------------------------------
    // Lo-fi 柔色            制图 (t, x, y, g) -> RGB
    // 三团柔色在 OKLab 中混合, 40 秒一周期

    private static readonly TrendFx.Lab[] LofiLab = new RGB[] { new(.95, .52, .64), new(.64, .58, .96), new(.52, .78, .92) }.Select(ToLab).ToArray();
    private static readonly double[,] LofiPath = { { 1, 0, 1, 1.2 }, { 1, 2.1, -1, .3 }, { -1, 4.2, 1, 2.4 } };

    public static RGB Lofi(double t, double u, double v, in G g)
    {
        double ph = TAU * t / 40, cyo = g.cy;
        Span<double> bw = stackalloc double[3];
        for (int i = 0; i < 3; i++)
        {
            double xa = LofiPath[i, 0], xf = LofiPath[i, 1], ya = LofiPath[i, 2], yf = LofiPath[i, 3];
            double cx = g.cx + g.W * 0.34 * Math.Sin(xa * ph + xf), cy = cyo + g.H * 0.30 * Math.Sin(ya * ph + yf);
            double s = g.W * 0.32, a = Math.Exp(-((Sq(u - cx) + Sq((v - cy) * 1.3)) / (s * s)));
            bw[i] = a * a;
        }
        return Sc(LabMix(LofiLab, bw, 0.6), 0.62);
    }

}
