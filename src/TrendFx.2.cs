/*
 * Computes colours for animated lighting themes, one point at a time. Each theme method takes a
 * time t, a point (u,v), a geometry G and, for some themes, an Aud audio snapshot, and returns an
 * RGB without writing any shared state. Pt turns a point into centred, normalised and polar
 * coordinates that most themes start from. The themes are built from the shared helpers for
 * smoothing, mixing and Oklab conversion, and from the static palettes. Aud.Derive has to run
 * after the band array b is filled, so that bass, mid and high are current.
 */
using System;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// 趋势灯效视觉引擎：每个主题都是确定性纯函数 T(t, u, v)→RGB，
/// 按台面几何 <see cref="G"/> 与音频电平 <see cref="Aud"/> 逐点求色。
/// </summary>
internal static class TrendFx
{
    /// <summary>
    /// One full turn in radians; phases kept in turns are multiplied by it before Sin/Cos.
    /// </summary>
    public const double TAU = Math.PI * 2;
    public static double Clamp(double x, double a = 0, double b = 1) => Math.Min(b, Math.Max(a, x));
    /// <summary>
    /// Smoothstep between edges a and b. It also works with a &gt; b to give a falling ramp:
    /// Sm(1.02, 0.86, x) is 1 below 0.86 and 0 above 1.02.
    /// </summary>
    public static double Sm(double a, double b, double x) { var t = Clamp((x - a) / (b - a)); return t * t * (3 - 2 * t); }
    /// <summary>
    /// Fifth-order curve over the clamped input, with zero slope and zero curvature at both ends;
    /// Ss(0.5) = 0.5. The themes use it to shape timed moves.
    /// </summary>
    public static double Ss(double x) { x = Clamp(x); return x * x * x * (x * (x * 6 - 15) + 10); } // smootherstep
    /// <summary>
    /// Gaussian falloff of a squared distance: 1 at d2 = 0 and 1/e at d2 = s2.
    /// </summary>
    private static double G2(double d2, double s2) => Math.Exp(-d2 / s2);
    private static double Sq(double x) => x * x;

    /// <summary>
    /// t is not clamped, so values outside [0,1] extrapolate past a or b.
    /// </summary>
    public static RGB Mix(RGB a, RGB b, double t) => new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);
    /// <summary>
    /// Channels are not clamped and can exceed 1; Clamp01 exists for callers that need [0,1].
    /// </summary>
    public static RGB Add(RGB a, RGB b, double k = 1) => new(a.R + b.R * k, a.G + b.G * k, a.B + b.B * k);
    /// <summary>
    /// Per-channel maximum, used to layer glows so that overlapping layers do not sum.
    /// </summary>
    public static RGB Mx(RGB a, RGB b) => new(Math.Max(a.R, b.R), Math.Max(a.G, b.G), Math.Max(a.B, b.B));
    public static RGB Sc(RGB a, double k) => new(a.R * k, a.G * k, a.B * k);
    /// <summary>
    /// Stays in [0,1) for negative input too: Fract(-0.25) = 0.75.
    /// </summary>
    public static double Fract(double x) => x - Math.Floor(x);
    /// <summary>
    /// Result takes the sign of m, unlike C# %: Mod(-1, 3) = 2, where -1 % 3 gives -1.
    /// </summary>
    public static double Mod(double x, double m) => ((x % m) + m) % m;
    /// <summary>JS Math.round 的半数向上语义(C# 默认银行家舍入，差在恰好 .5 的坐标上足以改画面)。</summary>
    public static double JRound(double x) => Math.Floor(x + 0.5);

    /// <summary>分段线性颜色阶。</summary>
    public static RGB Ramp(RGB[] st, double x)
    {
        // Maps x onto stop positions. With five stops, x = 0.6 becomes 2.4, so the result is 40%
        // of the way from st[2] to st[3].
        x = Clamp(x) * (st.Length - 1);
        // The Min keeps i at most Length-2, so x = 1 ends on the last segment with fraction 1
        // instead of reading past the array; at least two stops are needed.
        int i = Math.Min(st.Length - 2, (int)Math.Floor(x));
        return Mix(st[i], st[i + 1], x - i);
    }

    // sRGB ↔ 线性 ↔ Oklab：知觉均匀的颜色插值。
    private static double S2l(double c) => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
    /// <summary>
    /// The Max stops a slightly negative out-of-gamut linear value from reaching Pow as a negative
    /// base.
    /// </summary>
    private static double L2s(double c) => c <= 0.0031308 ? 12.92 * c : 1.055 * Math.Pow(Math.Max(0, c), 1 / 2.4) - 0.055;

    /// <summary>
    /// Oklab lightness L and the two opponent colour axes A and B.
    /// </summary>
    public readonly record struct Lab(double L, double A, double B);

    /// <summary>
    /// Linearises each sRGB channel, then applies the LMS matrix, the cube roots and the second
    /// matrix.
    /// </summary>
    public static Lab ToLab(RGB c)
    {
        double r = S2l(c.R), g = S2l(c.G), b = S2l(c.B);
        double l_ = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
        double m_ = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
        double s_ = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
        return new(0.2104542553 * l_ + 0.7936177850 * m_ - 0.0040720468 * s_,
                   1.9779984951 * l_ - 2.4285922050 * m_ + 0.4505937099 * s_,
                   0.0259040371 * l_ + 0.7827717662 * m_ - 0.8086757660 * s_);
    }

    /// <summary>
    /// Inverse of ToLab. Every output channel is clamped to [0,1] because averaged or
    /// chroma-boosted Lab values can fall outside the sRGB gamut.
    /// </summary>
    public static RGB FromLab(double L0, double A0, double B0)
    {
        double l = L0 + 0.3963377774 * A0 + 0.2158037573 * B0, m = L0 - 0.1055613458 * A0 - 0.0638541728 * B0, s = L0 - 0.0894841775 * A0 - 1.2914855480 * B0;
        l = l * l * l; m = m * m * m; s = s * s * s;
        return new(Clamp(L2s(4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s)), Clamp(L2s(-1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s)), Clamp(L2s(-0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s)));
    }

    /// <summary>知觉色相插值：Oklab 加权均值；keepC&gt;0 回注加权平均饱和。</summary>
    public static RGB LabMix(Lab[] labs, ReadOnlySpan<double> ws, double keepC)
    {
        // w starts at 1e-9 so that all-zero weights do not divide by zero; that case gives L = A =
        // B = 0, which FromLab returns as black.
        double w = 1e-9, L = 0, A = 0, B = 0, Cm = 0;
        // Cm accumulates each input's chroma separately, because averaging A and B of distant hues
        // shrinks the result toward grey.
        for (int i = 0; i < labs.Length; i++) { double wi = ws[i]; w += wi; L += wi * labs[i].L; A += wi * labs[i].A; B += wi * labs[i].B; Cm += wi * Math.Sqrt(labs[i].A * labs[i].A + labs[i].B * labs[i].B); }
        L /= w; A /= w; B /= w; Cm /= w;
        // Pushes the blended chroma toward the weighted mean chroma. With mean chroma 0.1 and
        // blended chroma 0.05, f = 1 + (2 - 1)·keepC, so keepC = 1 doubles A and B and keepC = 0.6
        // scales them by 1.6.
        if (keepC != 0) { double cm = Math.Sqrt(A * A + B * B) + 1e-6, f = 1 + (Cm / cm - 1) * keepC; A *= f; B *= f; }
        return FromLab(L, A, B);
    }

    /// <summary>
    /// Vertical stretch applied to dy in Pt, so distances there weight height 10% more than width.
    /// </summary>
    private const double OV = 1.1;

    /// <summary>
    /// Bounds x0..x1 and y0..y1 with extents W and H; cx is stored as given, while cy is the
    /// midpoint of y0 and y1. Snow treats y1 as the bottom edge.
    /// </summary>
    public readonly record struct G(double x0, double x1, double y0, double y1, double W, double H, double cx)
    {
        public double cy => (y0 + y1) / 2;
    }

    /// <summary>
    /// nx and ny are offsets from (x0, y0) divided by W and H; dx and dy are offsets from the
    /// centre, with dy scaled by OV; r is the length of (dx, dy); a is the angle in turns within
    /// [0,1); R is built from W/2 and 0.55·H.
    /// </summary>
    public readonly record struct P(double nx, double ny, double dx, double dy, double r, double a, double R);

    /// <summary>
    /// Recomputes cy inline instead of reading g.cy; both give the same value.
    /// </summary>
    public static P Pt(in G g, double u, double v)
    {
        double cy = (g.y0 + g.y1) / 2;
        double dx = u - g.cx, dy = (v - cy) * OV;
        // Atan2/TAU lies in (-0.5, 0.5], and Mod(... + 1, 1) moves it into [0,1); a point straight
        // below the centre (dx = 0, dy > 0) gets a = 0.25.
        return new P((u - g.x0) / g.W, (v - g.y0) / g.H, dx, dy, Math.Sqrt(dx * dx + dy * dy), Mod(Math.Atan2(dy, dx) / TAU + 1, 1), Math.Sqrt(g.W / 2 * (g.W / 2) + g.H * 0.55 * (g.H * 0.55)));
    }

    /// <summary>保色相，把最大通道缩放到 m。</summary>
    private static RGB Lum(RGB c, double m)
    {
        // Scales c so its largest channel becomes m: (0.5, 0.25, 0) with m = 1 becomes (1, 0.5,
        // 0). Near-black input is returned unchanged.
        double mx = Math.Max(c.R, Math.Max(c.G, c.B));
        return mx > 1e-6 ? Sc(c, m / mx) : c;
    }

    private static double MaxC(RGB c) => Math.Max(c.R, Math.Max(c.G, c.B));

    // ———— 主题 ————

    public static RGB Eye(double t, double u, double v, in G g, Aud A, EyeP? P = null)
    {
        // A null palette falls back to the shared fire default.
        P ??= EyeP.Fire;
        var p = Pt(g, u, v);
        double ex = g.W * 0.46, ey = g.H * 0.62;
        double nx = p.dx / ex, ny = p.dy / ey;
        double f = 1 - nx * nx;
        // The lids are the curves |ny| = 1 - nx²; lidR is the vertical offset over that curve's
        // height, so lidR < 1 is inside the eye. Past the corners (f ≤ 0.001) it is set to 9,
        // which counts as closed.
        double lidR = f > 0.001 ? Math.Abs(ny) / f : 9;
        double open = Sm(1.02, 0.86, lidR);
        // Gaze schedule: 0 until t = 2.4, moves to -0.09·W by 3.2, returns to 0 from 3.6 to 4.4,
        // moves to +0.09·W from 5.3 to 6.1 and returns from 6.5 to 7.3.
        double look = g.W * 0.09 * (-Ss((t - 2.4) / 0.8) + Ss((t - 3.6) / 0.8) + Ss((t - 5.3) / 0.8) - Ss((t - 6.5) / 0.8));
        double irisR = g.H * 0.5;
        double ix = p.dx - look, iy = p.dy;
        double ir = Math.Sqrt(ix * ix + iy * iy) / irisR;
        double inIris = Sm(1.06, 0.9, ir);
        // Indexing the ramp by ir/1.9 keeps the iris in roughly the first half of the ramp; a dark
        // band around ir ≈ 1.08 dims it by up to 35%.
        RGB iris = Sc(Ramp(P.Ramp, ir / 1.9), 1 - 0.35 * Math.Exp(-Sq((ir - 1.08) / 0.16)));
        // Pupil half-width grows with bass, from 0.45 at silence to 0.99 at bass = 1.
        double pupW = 0.45 + 0.54 * A.bass;
        double pupH = irisR * 0.96;
        double slit = Math.Max(0, 1 - Sq(iy / pupH));
        // The pupil outline is elliptical: its half-width shrinks with sqrt(slit) toward ±pupH. sd
        // is the horizontal offset measured in that half-width, and the pupil is solid for sd <
        // 0.8 and gone above 1.25.
        double sd = Math.Abs(ix) / (pupW * Math.Sqrt(slit) + 0.001);
        double pupil = slit > 0 ? Sm(1.25, 0.8, sd) : 0;
        // The pupil is only darkened inside the iris, and the whole result is then faded by the
        // lid mask.
        RGB c = Sc(Mix(iris, BK, pupil * inIris), open);
        // The rim peaks on the lid line (lidR = 1) and is left out near the corners, where f ≤
        // 0.02.
        double rim = f > 0.02 ? Math.Exp(-Sq((lidR - 1) / 0.26)) : 0;
        c = Mx(c, Sc(P.Rim, rim));
        // The aura appears only where the eye is closed, and it decays once the normalised radius
        // passes 0.8.
        double aura = (1 - open) * 0.14 * Math.Exp(-Math.Max(0, Math.Sqrt(nx * nx + Sq(ny * 0.8)) - 0.8) * 2.2);
        // Overall gain runs from 0.82 at silence to 1.10 at bass = 1, so channels can exceed 1.
        return Sc(Mx(c, Sc(P.Aura, aura)), 0.82 + 0.28 * A.bass);
    }

    public static RGB Eye2(double t, double u, double v, in G g, Aud A, Eye2P? P = null)
    {
        P ??= Eye2P.Fire;
        var p = Pt(g, u, v);
        // Combined pulse from bass and kick2, clamped to [0,1].
        double beat = Clamp(0.4 * A.bass + 0.6 * A.kick2);
        // Blinks only in quiet passages (full at lvl ≤ 0.12, none from 0.35): the lids close
        // between t = 0.35 and 0.47 and reopen between 0.62 and 0.78.
        double blink = (1 - Sm(0.12, 0.35, A.lvl)) * (Ss((t - 0.35) / 0.12) - Ss((t - 0.62) / 0.16));
        // Lid half-height is at least 1.2, and the width is capped at 3.4 lid heights.
        double lidH = Math.Max(1.2, (g.H * 0.5 - 0.45) * 1.1);
        double lidW = Math.Min(g.W * 0.46, lidH * 3.4);
        double open = lidH * (1 - 0.94 * blink);
        double hx = p.dx / lidW;
        double arc = Math.Max(0, 1 - hx * hx);
        // Approximate signed distance to the lid curve |dy| = open·(1 - hx²). Inside the span, the
        // vertical gap is divided by sqrt(1 + slope²); past the corners it is the distance to the
        // corner point (±lidW, 0). The value is negative inside the eye.
        double lidD = Math.Abs(hx) < 1
            ? (Math.Abs(p.dy) - open * arc) / Math.Sqrt(1 + Sq(2 * hx * open / lidW))
            : Math.Sqrt(Sq(Math.Abs(p.dx) - lidW) + p.dy * p.dy);
        double inside = Sm(0.3, -0.3, lidD);
        double look = g.W * 0.09 * (-Ss((t - 2.4) / 0.8) + Ss((t - 3.6) / 0.8) + Ss((t - 5.3) / 0.8) - Ss((t - 6.5) / 0.8));
        double irisR = lidH * 1.2;
        double ix = p.dx - look, iy = p.dy;
        double ir = Math.Sqrt(ix * ix + iy * iy) / irisR;
        double inIris = Sm(1.08, 0.92, ir);
        // Iris gain follows beat from 0.78 to 1.10, and a dark ring near ir ≈ 1.02 removes up to
        // 55%; the next line puts the sclera colour outside the iris.
        RGB c = Sc(Ramp(P.Ramp, ir), (0.78 + 0.32 * beat) * (1 - 0.55 * Math.Exp(-Sq((ir - 1.02) / 0.1))));
        c = Mix(P.Scl, c, inIris);
        // Pupil half-width grows from 0.55 to 1.5 as beat goes from 0 to 1.
        double pupW = 0.55 + 0.95 * beat;
        double pupH = lidH * 0.92;
        double slit = Math.Max(0, 1 - Sq(iy / pupH));
        double sd = Math.Abs(ix) / (pupW * Math.Sqrt(slit) + 0.001);
        double pupil = slit > 0 ? Sm(1.25, 0.8, sd) : 0;
        // Hot ring hugging the pupil edge (sd ≈ 1.35), limited to the inner iris and brightened by
        // beat.
        double hot = Math.Exp(-Sq((sd - 1.35) / 0.45)) * Sm(1, 0.5, ir) * (0.55 + 0.45 * beat);
        c = Mix(c, P.Hot, hot * inIris);
        c = Mix(c, BK, pupil * inIris);
        // The flare ring radius is 1 + 2.6·age and it fades as exp(-3.2·age); with Aud's starting
        // age of 9 it is effectively zero.
        double flare = Math.Exp(-Sq((ir - 1 - A.age * 2.6) / 0.28)) * Math.Exp(-A.age * 3.2) * (0.45 + 0.55 * A.hit) * Sm(0.9, 1, ir);
        c = Mx(c, Sc(P.Flare, 0.95 * flare));
        // Everything layered so far is masked by the lid; the lid glow and the aura are added
        // afterwards so that they also show outside the eye.
        c = Sc(c, inside);
        double wave = 0.5 + 0.5 * Math.Sin(p.dx * 1.3 + 7.0685834705770345 * t) * Math.Sin(p.dx * 0.7 - 3.9269908169872414 * t + 1.1);
        // The upper lid (dy < 0) carries the full wave, the lower lid 55% of it.
        double top = p.dy < 0 ? 1 : 0.55;
        double glowW = 0.42 + (0.18 + 0.3 * beat) * wave * top;
        // The glow is wider outside the lid line than inside it, by a factor of 0.9 +
        // 0.9·wave·top.
        double lidGlow = lidD < 0
            ? Math.Exp(-Sq(lidD / glowW))
            : Math.Exp(-Sq(lidD / (glowW * (0.9 + 0.9 * wave * top))));
        RGB lid = Mix(P.Lid, P.LidHot, 0.35 * wave * top + 0.3 * beat);
        c = Mx(c, Sc(lid, lidGlow * (0.75 + 0.25 * beat)));
        c = Mx(c, Sc(P.Aura, (1 - inside) * 0.05 * Math.Exp(-Math.Max(0, lidD) * 1.2)));
        return c;
    }

    public static RGB Rays(double t, double u, double v, in G g, Aud A, RaysP? P = null)
    {
        P ??= RaysP.Orig;
        var p = Pt(g, u, v);
        // Normalised so that the side edges and about 0.55·H above and below the centre map to
        // radius 1.
        double nx = p.dx / (g.W / 2), ny = p.dy / (g.H * 0.55);
        double r = Math.Sqrt(nx * nx + ny * ny);
        double ang = Math.Atan2(ny, nx) / TAU;
        // Splits the circle into 8 sectors that make one full turn every 16 time units.
        double s = Fract(ang + t / 16) * 8;
        // The % 8 keeps k within 0..7 even if rounding pushes s up to 8.
        int k = (int)Math.Floor(s) % 8;
        // 0 at a sector's centre line, 0.5 on its borders.
        double edge = Math.Abs(s - Math.Floor(s) - 0.5);
        // Sector k reads bands 2k and 2k+1, so the 8 sectors cover all 16 bands; with both bands
        // at 1, level = 0.6 and len = 1.51.
        double level = 0.6 * (A.b[2 * k] + A.b[2 * k + 1]) / 2;
        double len = 0.55 + 1.6 * level;
        double beam = Sm(0.44, 0.16, edge);
        // Fully lit for r < len - 0.25 and dark beyond len + 0.1, and only near the sector's
        // centre line.
        double on = Sm(len + 0.1, len - 0.25, r) * beam;
        // Colour comes from the unrotated angle (first strip colour on the right, last on the
        // left), so the colours stay fixed while the beams turn. The 0.04 floor keeps the gaps
        // faintly tinted.
        RGB c = Sc(Ramp(P.Strip, 0.5 - 0.5 * Math.Cos(TAU * ang)), 0.04 + 0.96 * on);
        double hub = Math.Exp(-Sq(r / 0.3)) * (0.35 + 0.65 * A.bass);
        return Mx(c, Sc(P.Hub, hub));
    }

    /// <summary>
    /// Double flash: two Gaussian pulses 0.21 apart, each 0.075 wide.
    /// </summary>
    private static double PolicePulse(double tc, double x0) =>
        Math.Exp(-Sq((tc - x0) / 0.075)) + Math.Exp(-Sq((tc - x0 - 0.21) / 0.075));

    /// <summary>
    /// For t &lt; 4, red and blue flash once per time unit. From t = 4, two mirrored beams sweep
    /// for about 4 units, after which only the dim base tint remains.
    /// </summary>
    public static RGB Police(double t, double u, double v, in G g)
    {
        var p = Pt(g, u, v);
        // 0 on the left, 1 on the right, blended across dx in [-0.9, 0.9].
        double side = Sm(-0.9, 0.9, p.dx);
        RGB c = Mix(Sc(RD, 0.06), Sc(BL, 0.07), side);
        if (t < 4)
        {
            // Red pulses at tc = 0.2 and 0.41 on the left; blue at 0.62 and 0.83 on the right.
            double tc = t % 1;
            c = Add(c, Sc(RD, Math.Min(1, PolicePulse(tc, 0.2)) * (1 - side)));
            c = Add(c, Sc(BL, Math.Min(1, PolicePulse(tc, 0.62)) * side));
            return c;
        }
        double ts = t - 4;
        // Fades in over the first 0.35 and out between 3.4 and 3.95 after the switch.
        double env = Sm(0, 0.35, ts) * (1 - Sm(3.4, 3.95, ts));
        double ph = TAU * ts;
        // The red and blue beams mirror about cx and swing ±0.4·W once per unit; the Cos terms
        // make one brightest when the other is dimmest.
        double rx = g.cx + g.W * 0.4 * Math.Sin(ph);
        double bx = g.cx - g.W * 0.4 * Math.Sin(ph);
        double rk = Math.Exp(-Sq((u - rx) / (g.W * 0.2))) * (0.3 + 0.7 * (0.5 + 0.5 * Math.Cos(ph)));
        double bk = Math.Exp(-Sq((u - bx) / (g.W * 0.2))) * (0.3 + 0.7 * (0.5 - 0.5 * Math.Cos(ph)));
        return Add(Add(c, RD, rk * env), BL, bk * env);
    }

    public static RGB Orbs(double t, double u, double v, in G g)
    {
        double cy = g.cy;
        RGB c = new(0.006, 0.008, 0.03);
        for (int o = 0; o < 3; o++)
        {
            // One row of OrbPath per orb; each orb traces a Lissajous path repeating every 12 time
            // units.
            double fa = OrbPath[o, 0], pa = OrbPath[o, 1], fb = OrbPath[o, 2], pb = OrbPath[o, 3];
            double trail = 0, core = 0;
            // 18 samples going back in time, 0.09 apart. The trail keeps the maximum rather than
            // the sum, so overlapping samples do not stack. Older samples weigh 0.9^k and narrow
            // as k grows.
            for (int k = 0; k < 18; k++)
            {
                double ph = TAU * (t - k * 0.09) / 12;
                double ox = g.cx + g.W * 0.37 * Math.Sin(fa * ph + pa);
                double oy = cy + g.H * 0.3 * Math.Sin(fb * ph + pb);
                double d2 = Sq(u - ox) + Sq((v - oy) * 1.15);
                double w = Math.Pow(0.9, k) * G2(d2, 3.2 * (1 - k / 30.0));
                if (w > trail) trail = w;
                // The newest sample also gives a tighter core that whitens the orb by up to 30%.
                if (k == 0) core = G2(d2, 1);
            }
            // Orbs are added together, so where they overlap channels can exceed 1.
            c = Add(c, Mix(OrbCols[o], WH, core * 0.3), trail);
        }
        return c;
    }

    public static RGB Snow(double t, double u, double v, in G g)
    {
        double ny = (v - g.y0) / g.H;
        double x = u - g.x0;
        RGB c = Mix(SnowSkyTop, SnowSkyBot, ny);
        // The snow melts between t = 9.8 and 13.6.
        double melt = Sm(9.8, 13.6, t);
        // Snow depth builds from t = 0.8 to 9.0 up to 2.4 units, then shrinks to zero as the melt
        // completes.
        double depth = 2.4 * Ss((t - 0.8) / 8.2) * (1 - melt);
        double height = depth * (1 + 0.16 * Math.Sin(0.5 * x + 0.7) + 0.08 * Math.Sin(1.2 * x + 2));
        double fromBottom = g.y1 - v;
        // Positive below the wavy snow surface, measured upward from y1.
        double dIn = height - fromBottom;
        // The depth factor hides the snow while it is thinner than about 0.3, so no thin line
        // shows at the start.
        double inSnow = Sm(-0.35, 0.35, dIn) * Sm(0, 0.3, depth);
        // White at the surface, icier deeper down (about 1.6 below), and bluer as it melts.
        RGB snow = Mix(Mix(SnowIce, SnowWhite, Sm(1.6, 0.1, dIn)), SnowMelt, melt * 0.6);
        c = Mix(c, Sc(snow, 1 - 0.3 * melt), inSnow);
        // Flakes fall until 8.6, stop by 9.6, and return between 13 and 14.
        double fall = 1 - Sm(8.6, 9.6, t) + Sm(13, 14, t);
        // About one flake per 3.3 units of width, at least 4; JRound gives the same count as JS
        // rounding on exact halves.
        int n = (int)Math.Max(4, JRound(g.W / 3.3));
        double best = 0;
        for (int i = 0; i < n; i++)
        {
            // Flake i keeps its own evenly spaced column and sways up to ±0.7 around it.
            double fx = g.x0 + g.W * (i + 0.5) / n + 0.7 * Math.Sin(18.84955592153876 * t / 14 + i * 2.3);
            // Each flake falls from 1.9 above the top to 1.9 below the bottom once every 7 time
            // units; i·0.618 staggers the starting heights.
            double fy = g.y0 - 1.9 + Fract(2 * t / 14 + Fract(i * 0.618 + 0.31)) * (g.H + 3.8);
            // Takes the nearest flake's Gaussian, so nearby flakes do not brighten each other.
            best = Math.Max(best, G2(Sq(u - fx) + Sq(v - fy), 0.9));
        }
        // Flakes are hidden where the snow lies.
        double flake = Math.Min(1, best * 1.3) * fall * (1 - inSnow);
        return Mx(c, Sc(Mix(FlakeBlue, SnowWhite, flake), flake));
    }

    public static RGB Watercolor(double t, double u, double v, in G g)
    {
        // Phase completes one turn every 16 time units.
        double ph = TAU * t / 16;
        double cy = g.cy;
        // Warps the sample point with crossed sines so the blob edges wobble.
        double wu = u + 1.5 * Math.Sin(0.33 * v + ph);
        double wv = v + 0.7 * Math.Sin(0.28 * u - ph);
        Span<double> w = stackalloc double[3];
        for (int i = 0; i < 3; i++)
        {
            double fa = WaterPath[i, 0], pa = WaterPath[i, 1], fb = WaterPath[i, 2], pb = WaterPath[i, 3];
            double bx = g.cx + g.W * 0.32 * Math.Sin(fa * ph + pa);
            double by = cy + g.H * 0.35 * Math.Sin(fb * ph + pb);
            double s = g.W * 0.3;
            // Gaussian blob, squeezed vertically by 1.6; squaring it sharpens the edges.
            double k = Math.Exp(-((Sq(wu - bx) + Sq((wv - by) * 1.6)) / (s * s)));
            w[i] = k * k;
        }
        // keepC = 1 restores full mean chroma, so the mix between blobs stays saturated instead of
        // greying.
        return Sc(LabMix(WaterLab, w, 1), 0.92);
    }

    /// <summary>
    /// Returns heat in [0, 0.8]. y is the height above the bottom, and the flame top varies along x
    /// between about 0.27 and 0.83 of H; heat is (1 - y/top)^0.75, zero above the top, times a
    /// 0.76–1.0 flicker that rises with time. As a ramp position on six stops, 0.8 lands exactly on
    /// stop 4, so the final stop is never reached.
    /// </summary>
    public static double FlameHeat(double t, double u, double v, in G g)
    {
        double y = (g.y1 - v) / g.H;
        double x = (u - g.x0) / g.W;
        double ph = TAU * t / 12;
        double wave = TAU * x * 3.2 + 1.1 * Math.Sin(3 * ph + x * 2.5);
        double top = 0.34 + 0.42 * (0.5 + 0.5 * Math.Cos(wave)) + 0.07 * Math.Sin(4 * ph + x * 4);
        return Math.Pow(Clamp(1 - y / top), 0.75) * (0.88 + 0.12 * Math.Sin(TAU * (y * 1.2) - 6 * ph)) * 0.8;
    }

    /// <summary>
    /// pal picks one of the FirePals entries.
    /// </summary>
    public static RGB Flame(double t, double u, double v, in G g, int pal) => Ramp(FirePals[pal].Stops, FlameHeat(t, u, v, g));

    public static RGB Balls(double t, double u, double v, in G g)
    {
        // The floor line sits 0.9 above the bottom, and the balls travel between insets of 1.2.
        double ground = g.y1 - 0.9;
        double left = g.x0 + 1.2, right = g.x1 - 1.2;
        RGB c = Add(BallBg, BallFloor, Sm(g.y1 - 1.4, g.y1, v) * 0.5);
        for (int i = 0; i < 2; i++)
        {
            // Bounce phase, with periods 1.5 and 2 time units.
            double ph = Fract(t / BallTb[i]);
            double height = (g.H - 1.5) * (i != 0 ? 0.85 : 1);
            // Parabolic hop 4·ph·(1 - ph): on the ground at ph = 0 and 1, at full height at 0.5;
            // the second ball jumps 85% as high.
            double by = ground - height * 4 * ph * (1 - ph);
            double sx = Fract(BallNx[i] * t / 12 + i * 0.37);
            // Triangle wave between left and right, one round trip every 12/BallNx units.
            double bx = left + (right - left) * (1 - Math.Abs(1 - 2 * sx));
            // Near contact the ball widens by up to 35% and flattens by up to 30%.
            double squash = Math.Exp(-Sq(Math.Min(ph, 1 - ph) / 0.05));
            double sw = 1 + 0.35 * squash;
            double sh = 1 - 0.3 * squash;
            // The centre moves down by 0.3·(1 - sh) so the squashed ball stays on the floor.
            double d2 = Sq((u - bx) / sw) + Sq((v - by - 0.3 * (1 - sh)) / sh * 1.1);
            c = Mx(c, Sc(Mix(BallCols[i], WH, 0.35 * G2(d2, 0.5)), Math.Min(1, 1.35 * G2(d2, 2.8))));
            // Floor glow under the ball that decays after each contact (scale 0.28 of the phase)
            // and builds just before the next one (0.1).
            double splash = Math.Max(Math.Exp(-ph / 0.28), Math.Exp(-(1 - ph) / 0.1)) * Math.Exp(-Sq((u - bx) / 4.2)) * Sm(g.y1 - 1.8, g.y1 - 0.4, v);
            c = Add(c, BallCols[i], splash * 0.85);
        }
        return c;
    }

    public static RGB Tunnel(double t, double u, double v, in G g)
    {
        var p = Pt(g, u, v);
        double ax = Math.Abs(p.dx / (g.W / 2));
        double ay = Math.Abs(p.dy / (g.H * 0.55));
        // Superellipse radius with exponent 4, so the rings are rounded squares.
        double r = Math.Pow(Math.Pow(ax, 4) + Math.Pow(ay, 4), 0.25);
        // The log packs rings toward the centre like receding depth; the +0.03 keeps log away from
        // zero.
        double depth = -Math.Log(r + 0.03);
        // Rings drift by 0.8 per time unit, and the 2.2 power thins them.
        double ring = Math.Pow(0.5 + 0.5 * Math.Cos(TAU * (depth * 1.3 + t * 0.8)), 2.2);
        RGB col = Mix(TunCyan, TunMag, 0.5 - 0.5 * Math.Cos(TAU * (depth * 0.3 + t / 10)));
        // Fades to black within r ≈ 0.03–0.32 and dims the inner half.
        double k = (0.05 + 0.95 * ring) * Sm(0.03, 0.32, r) * (0.35 + 0.65 * Sm(0.05, 0.85, r));
        return Sc(col, k);
    }

    public static RGB Synthwave(double t, double u, double v, in G g)
    {
        var p = Pt(g, u, v);
        // Above the mid-height horizon the sky and sun are drawn; below it, the grid floor.
        double horizon = g.y0 + g.H * 0.5;
        if (v < horizon)
        {
            double up = horizon - v;
            double sky = horizon - g.y0;
            double sunR = sky * 1.05;
            // The sun is centred on cx at the horizon and stretched to twice its width; its radius
            // is 1.05 times the sky height.
            double d = Math.Sqrt(Sq(p.dx * 0.5) + up * up);
            double h = Clamp(up / sunR);
            RGB bg = Mix(SkyLow, SkyTop, Clamp(up / sky));
            double inSun = Sm(sunR + 0.45, sunR - 0.45, d);
            // Stripes scroll up through the sun by one repeat every 2 time units; they are full
            // strength below h = 0.38 and gone above 0.62.
            double band = Sm(0.16, 0.07, Math.Abs(Fract(h * 2 + t / 4) - 0.5)) * Sm(0.62, 0.38, h);
            // Glow outside the sun, decaying with distance beyond its edge.
            return Add(Mix(bg, Ramp(SunRamp, h), inSun * (1 - band * 0.9)), SunGlow, 0.3 * Math.Exp(-Math.Max(0, d - sunR) / 1.3) * (1 - inSun));
        }
        double down = v - horizon;
        // Perspective depth of each row below the horizon.
        double z = 2.4 / (down + 0.45);
        // Magnitude of dz/d(down), so dividing a z-distance by it gives a distance in v and keeps
        // the grid lines about equally thick on screen.
        double lineW = 2.4 / Sq(down + 0.45);
        double m = Fract(z + t * 0.5);
        double line = Math.Exp(-Sq(Math.Min(m, 1 - m) / lineW / 0.42));
        // The floor colour runs from GroundNear at the horizon to GroundFar 2.2 below it, and the
        // grid lines get brighter further down.
        return Mx(Mix(GroundNear, GroundFar, Sm(0, 2.2, down)), Sc(BandCol, line * (0.35 + 0.65 * Sm(0.2, 2.2, down))));
    }

    public static RGB Lofi(double t, double u, double v, in G g)
    {
        // Phase completes one turn every 40 time units.
        double ph = TAU * t / 40;
        double cy = g.cy;
        Span<double> w = stackalloc double[3];
        for (int i = 0; i < 3; i++)
        {
            double fa = LofiPath[i, 0], pa = LofiPath[i, 1], fb = LofiPath[i, 2], pb = LofiPath[i, 3];
            double bx = g.cx + g.W * 0.34 * Math.Sin(fa * ph + pa);
            double by = cy + g.H * 0.3 * Math.Sin(fb * ph + pb);
            double s = g.W * 0.32;
            double k = Math.Exp(-((Sq(u - bx) + Sq((v - by) * 1.3)) / (s * s)));
            w[i] = k * k;
        }
        // keepC = 0.6 restores only part of the lost chroma, and the 0.62 gain keeps the result
        // dim.
        return Sc(LabMix(LofiLab, w, 0.6), 0.62);
    }

    public static RGB Clamp01(RGB c) => new(Clamp(c.R), Clamp(c.G), Clamp(c.B));

    // ———— 调色板 ————
    public static readonly RGB WH = new(1, 1, 1);
    private static readonly RGB BK = new(0, 0, 0);
    // eye：亮黄→橙→暗红
    private static readonly RGB[] EyeRamp = [new(1, .88, .38), new(1, .55, .03), new(.95, .2, 0), new(.40, .025, 0), new(.16, .008, 0)];
    private static readonly RGB EyeRim = new(1, .45, .02), EyeAura = new(1, .12, 0);
    // eye2：白/黄→橙→红
    private static readonly RGB[] Eye2Ramp = [new(1, .9, .45), new(1, .72, .12), new(1, .52, .03), new(1, .34, 0), new(.7, .1, 0)];
    private static readonly RGB Eye2Scl = new(.2, .025, 0), Eye2Hot = new(1, .96, .78), Eye2Flare = new(1, .42, .03);
    private static readonly RGB Eye2Lid = new(.9, .1, 0), Eye2LidHot = new(1, .45, .02);
    // rays：cyan ↔ magenta 双色系 + 枢轴
    private static readonly RGB RayCyan = new(0, .78, 1), RayMag = new(1, .08, .72), RayHub = new(.9, .75, 1);
    // police：红蓝
    private static readonly RGB RD = new(1, .02, .04), BL = new(.05, .2, 1);
    // orbs
    private static readonly RGB[] OrbCols = [new(0, .80, 1), new(1, .10, .65), new(.42, .24, 1)];
    private static readonly double[,] OrbPath = { { 1, 0, 2, .4 }, { -1, 2.1, 1, 1.7 }, { 1, 4.2, -2, 3.3 } }; // 轨道参数(频率/相位/频率/相位)
    // snow
    private static readonly RGB SnowSkyTop = new(.005, .015, .07), SnowSkyBot = new(.02, .06, .22);
    private static readonly RGB SnowIce = new(.22, .45, 1), SnowWhite = new(.92, .96, 1), SnowMelt = new(.12, .30, 1), FlakeBlue = new(.25, .5, 1);
    // watercolor：知觉色相插值混斑
    private static readonly Lab[] WaterLab = new RGB[] { new(1, .26, .55), new(1, .60, .18), new(.5, .30, 1) }.Select(ToLab).ToArray();
    /// <summary>
    /// Same layout as OrbPath, for the three watercolor blobs.
    /// </summary>
    private static readonly double[,] WaterPath = { { 1, 3.6, 1, .3 }, { 1, 1.2, 2, 3.9 }, { 1, 5.6, -1, 2 } };
    /// <summary>flame 三套调色板；<see cref="Flame"/> 按序号选用。</summary>
    public static readonly (string Name, RGB[] Stops)[] FirePals =
    [
        ("蓝焰", [new(0, 0, 0), new(0, .02, .22), new(.02, .20, .90), new(.2, .65, 1), new(.75, .95, 1), new(1, 1, 1)]),
        ("紫焰", [new(0, 0, 0), new(.16, 0, .24), new(.55, .04, .85), new(1, .28, .85), new(1, .75, 1), new(1, 1, 1)]),
        ("绿焰", [new(0, 0, 0), new(0, .18, .03), new(.08, .70, .08), new(.55, 1, .15), new(.95, 1, .6), new(1, 1, 1)]),
    ];
    // balls：橙/青双球
    private static readonly RGB[] BallCols = [new(1, .5, .06), new(.05, .72, 1)];
    /// <summary>
    /// BallTb gives the bounce periods; BallNx multiplies each ball's horizontal sweep rate.
    /// </summary>
    private static readonly double[] BallTb = [1.5, 2], BallNx = [1, 2];
    private static readonly RGB BallBg = new(.01, .006, .03), BallFloor = new(.06, .03, .12);
    // tunnel：cyan ↔ magenta
    private static readonly RGB TunCyan = new(0, .75, 1), TunMag = new(1, .08, .8);
    // synthwave：太阳色阶、天空与地面
    private static readonly RGB[] SunRamp = [new(1, .10, .50), new(1, .42, .15), new(1, .82, .22)];
    private static readonly RGB SkyLow = new(.22, .02, .30), SkyTop = new(.03, .005, .10), SunGlow = new(1, .10, .55);
    private static readonly RGB GroundNear = new(.28, .02, .32), GroundFar = new(.03, 0, .07), BandCol = new(1, .08, .68);
    // lofi
    private static readonly Lab[] LofiLab = new RGB[] { new(.95, .52, .64), new(.64, .58, .96), new(.52, .78, .92) }.Select(ToLab).ToArray();
    /// <summary>
    /// Same layout as OrbPath, for the three lofi blobs.
    /// </summary>
    private static readonly double[,] LofiPath = { { 1, 0, 1, 1.2 }, { 1, 2.1, -1, .3 }, { -1, 4.2, 1, 2.4 } };

    /// <summary>
    /// Bundles a geometry with per-point arrays; N is taken from U alone.
    /// </summary>
    public sealed class Keys
    {
        public G g;
        public double[] U;
        public double[] V;
        public double[] I;
        public int N => U.Length;
    }

    /// <summary>
    /// Holds 16 band levels plus derived and event values read by the themes.
    /// </summary>
    public sealed class Aud
    {
        public const int NB = 16;
        public readonly double[] b = new double[NB];
        public double bass, mid, high, kick, kick2, hit, lvl;
        /// <summary>
        /// Starts at 9, where Eye2's flare has decayed to nothing.
        /// </summary>
        public double age = 9;

        /// <summary>
        /// Bass averages bands 0–2, mid bands 5–8 and high bands 12–14; call it after filling b.
        /// </summary>
        public void Derive()
        {
            bass = (b[0] + b[1] + b[2]) / 3;
            mid = (b[5] + b[6] + b[7] + b[8]) / 4;
            high = (b[12] + b[13] + b[14]) / 3;
        }
    }

    /// <summary>
    /// The parameterless constructor shares the static fire arrays by reference.
    /// </summary>
    public sealed class EyeP
    {
        public RGB[] Ramp = EyeRamp;
        public RGB Rim = EyeRim;
        public RGB Aura = EyeAura;

        public EyeP() { }

        /// <summary>
        /// P maps a position in [0,1] to a colour. Each of the five stops takes its hue from P(i/4)
        /// but keeps the brightness of the matching fire stop; rim and aura take full brightness
        /// from P(0.25) and P(0.5).
        /// </summary>
        public EyeP(Func<double, RGB> P)
        {
            Ramp = EyeRamp.Select((c, i) => Lum(P(i / 4.0), MaxC(c))).ToArray();
            Rim = Lum(P(0.25), 1);
            Aura = Lum(P(0.5), 1);
        }

        public static readonly EyeP Fire = new();
    }

    public sealed class Eye2P
    {
        public RGB[] Ramp = Eye2Ramp;
        public RGB Scl = Eye2Scl;
        public RGB Hot = Eye2Hot;
        public RGB Flare = Eye2Flare;
        public RGB Lid = Eye2Lid;
        public RGB LidHot = Eye2LidHot;
        public RGB Aura = EyeAura;

        public Eye2P() { }

        /// <summary>
        /// Same scheme as EyeP: ramp stops keep the fire brightness, the sclera is P(1) dimmed to
        /// 0.2, and the hot colour is P(0) mixed 60% toward white.
        /// </summary>
        public Eye2P(Func<double, RGB> P)
        {
            Ramp = Eye2Ramp.Select((c, i) => Lum(P(i / 4.0), MaxC(c))).ToArray();
            Scl = Lum(P(1), 0.2);
            Hot = Mix(Lum(P(0), 1), WH, 0.6);
            Flare = Lum(P(0.6), 1);
            Lid = Lum(P(1), 0.9);
            LidHot = Lum(P(0.6), 1);
            Aura = Lum(P(1), 1);
        }

        public static readonly Eye2P Fire = new();
    }

    public sealed class RaysP
    {
        public RGB[] Strip = [RayCyan, RayMag];
        public RGB Hub = RayHub;

        public RaysP() { }

        public RaysP(Func<double, RGB> P)
        {
            // 33 samples at steps of 1/32 across [0,1] give a smooth strip for Ramp; the hub is
            // P(0.5) mixed 70% toward white.
            Strip = Enumerable.Range(0, 33).Select(i => P(i / 32.0)).ToArray();
            Hub = Mix(Lum(P(0.5), 1), WH, 0.7);
        }

        public static readonly RaysP Orig = new();
    }
}
