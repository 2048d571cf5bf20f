/*
 * Per-pixel colour functions for eleven audio-reactive lighting effects. Px picks an effect by id
 * and works from several inputs: time t, the pixel position (u, v), the grid bounds in g, the
 * per-frame energy and pulse values in A, and a palette of HSV stops. Most effects build one or
 * more (colour, weight) candidates, keep the heavier one with Pick, and let Out dim the colour by
 * the clamped weight. Colours come from Cyc, which walks the palette stops in a loop. HexHsv turns
 * "#RRGGBB" strings into such stops.
 */
namespace DeviceBattery;

internal static class WelnoraMusFx
{
    // 11 款音乐特效。
    public const double TAU = 6.283185307179586, T = 120;
    public static double Clamp(double x, double a = 0, double b = 1) => Math.Min(b, Math.Max(a, x));
    /// <summary>
    /// Smoothstep. When a &gt; b the curve falls, so Sm(r + 0.6, r - 0.6, d) is 1 for d below r -
    /// 0.6 and 0 above r + 0.6, which gives the soft disc edge used throughout.
    /// </summary>
    static double Sm(double a, double b, double x) { double t = Clamp((x - a) / (b - a)); return t * t * (3 - 2 * t); }
    static double Sq(double x) => x * x;
    static double Fract(double x) => x - Math.Floor(x);
    static RGB Sc(RGB c, double k) => new(c.R * k, c.G * k, c.B * k);
    static RGB Mix(RGB a, RGB b, double t) => new(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t);

    public static RGB Hsv(double h, double s, double v)
    {
        // Hue wraps by its fractional part, so 1.25 acts as 0.25. For h = 0.25, a = 1.5, i = 1 and
        // f = 0.5, giving (q, v, p). Math.Min stops rounding from producing sector 6.
        double a = (h - Math.Floor(h)) * 6; int i = Math.Min(5, (int)a); double f = a - i;
        s = Clamp(s); v = Clamp(v); double p = v * (1 - s), q = v * (1 - s * f), t = v * (1 - s * (1 - f));
        return i switch { 0 => new(v, t, p), 1 => new(q, v, p), 2 => new(p, v, t), 3 => new(p, q, v), 4 => new(t, p, v), _ => new(v, p, q) };
    }
    public static (double H, double S, double V) HexHsv(string s)
    {
        // The first character is skipped before hex parsing. "#FF8000" gives r = 1, g ≈ 0.502, b =
        // 0, so d = 1 and h = Fract(0.502 / 6) ≈ 0.084, with S = V = 1.
        int x = Convert.ToInt32(s[1..], 16);
        double r = ((x >> 16) & 255) / 255.0, g = ((x >> 8) & 255) / 255.0, b = (x & 255) / 255.0;
        double M = Math.Max(r, Math.Max(g, b)), m = Math.Min(r, Math.Min(g, b)), d = M - m, h = 0;
        if (d > 1e-9) h = M == r ? Fract((g - b) / d / 6) : M == g ? (b - r) / d / 6 + 2.0 / 6 : (r - g) / d / 6 + 4.0 / 6;
        return (h, M > 0 ? d / M : 0, M);
    }
    /// <summary>
    /// With fewer than two stops the result is a plain rainbow. For 4 stops and x = 0.3, f = 1.2,
    /// so st[1] blends 20% toward st[2]. The last segment blends back into st[0].
    /// </summary>
    public static RGB Cyc((double H, double S, double V)[] st, double x)
    {
        if (st.Length < 2) return Hsv(x, 1, 1);
        double f = Fract(x) * st.Length; int i = Math.Min(st.Length - 1, (int)f); double t = f - i;
        var a = st[i]; var b = st[(i + 1) % st.Length];
        // Hue takes the shorter way round. Going from 0.9 to 0.1 gives Fract(-0.3) - 0.5 = 0.2,
        // not -0.8.
        double dh = Fract(b.H - a.H + 0.5) - 0.5;
        return Hsv(a.H + dh * t, a.S + (b.S - a.S) * t, a.V + (b.V - a.V) * t);
    }
    readonly record struct W(RGB c, double w);
    /// <summary>
    /// On equal weights the first argument wins.
    /// </summary>
    static W Pick(W a, W b) => b.w > a.w ? b : a;
    static RGB Out(W a) => Sc(a.c, Clamp(a.w));
    public static readonly string[] Names = { "随曲起舞", "双心共舞", "尘埃光漩", "蛰伏火山", "光矢穿心", "萤火轨迹", "光茧共振", "音叉振空", "曲率遗轨", "行波律动", "曲率频阶" };
    static readonly RGB WH = new(1, 1, 1);

    public struct In { /* 每帧输入 */ public double e, p, k, hx, hy; }

    // 像素特定 FX。e=滤波能量、p/k=启动、hx/hy=键灯心（归一化坐标）。
    public static RGB Px(int id, double t, double u, double v, bool heart, in TrendFx.G g, in In A,
        (double H, double S, double V)[] st)
    {
        // G0 is the vertical centre. cyc moves one full palette loop every 12 time units.
        double G0 = (g.y0 + g.y1) / 2, cyc = t / 12;
        switch (id)
        {
            // The y axis is stretched by 1.15. Rm is the centre-to-corner distance ×1.05, so a
            // full-energy ring passes the corners.
            case 0:
                { double x = u - g.cx, y = (v - G0) * 1.15, d = Math.Sqrt(x * x + y * y),
                    Rm = Math.Sqrt(Sq(g.W / 2) + Sq(g.H / 2 * 1.15)) * 1.05;
                    return Out(Rings(t, d, Rm, A, cyc, st)); }
            // Two ring sources sit at the quarter-width points. The right one runs 0.4 time units
            // ahead and half a palette away.
            case 1:
                { double y = (v - G0) * 1.15, Rm = Math.Sqrt(Sq(g.W / 4) + Sq(g.H / 2 * 1.15)) * 1.15,
                    dL = Math.Sqrt(Sq(u - (g.cx - g.W / 4)) + y * y), dR = Math.Sqrt(Sq(u - (g.cx + g.W / 4)) + y * y);
                    return Out(Pick(Rings(t, dL, Rm, A, cyc, st), Rings(t + 0.4, dR, Rm, A, cyc + 0.5, st))); }
            case 2:
                { double x = u - g.cx, y = (v - G0) * 1.15, d = Math.Sqrt(x * x + y * y),
                    Rm = Math.Sqrt(Sq(g.W / 2) + Sq(g.H / 2 * 1.15)), R2 = (0.06 + 0.94 * A.e) * Rm;
                    // hr counts π/4 sectors around the centre, so there are 8 arms. They turn once
                    // per 10 time units and twist by 0.08 rad per unit distance. hp is the arc
                    // distance from the nearest arm's centre line.
                    double ph = TAU * t / 10, hr = (Math.Atan2(y, x) - ph - d * 0.08) / (Math.PI / 4),
                        qn = Math.Floor(hr + 0.5), hp = (hr - qn) * (Math.PI / 4) * d;
                    // A floored modulo keeps vi in 0..3 for negative qn too, so arm colours repeat
                    // every four arms.
                    int vi = (int)(qn - 4 * Math.Floor(qn / 4));
                    double A1 = Math.Exp(-Sq(hp / 0.65)) * Sm(R2 + 0.8, R2 - 0.6, d) * (1 - 0.45 * Clamp(d / Math.Max(R2, 0.5)));
                    double A2 = Math.Exp(-Sq(d / 0.9)) * (0.45 + 0.55 * A.e);
                    return Out(Pick(new(Cyc(st, cyc + vi / 4.0 + d / Rm * 0.15), A1), new(Cyc(st, cyc), A2))); }
            case 3:
                { double dep = g.y1 - v; W z = new(new RGB(0, 0, 0), 0);
                    for (int i = 0; i < 3; i++)
                    {
                        double cx = i switch { 0 => g.x0 + 0.5, 2 => g.x1 - 0.5, _ => g.cx };
                        double wf = i switch { 0 => 0.35, 2 => 0.25, _ => 0.4 };
                        double Wi = wf * g.W, br = 0.88 + 0.12 * Math.Sin(TAU * t / 6 + i * 2.1),
                            H = (0.08 + 0.92 * A.e) * g.H * br * (i == 2 ? 0.85 : 1), rx = Wi * (0.45 + 0.55 * A.e);
                        double clip = H * Math.Max(0, 1 - Math.Abs(u - cx) / rx), vi = Sm(clip + 0.45, clip - 0.45, dep),
                            df = Clamp(dep / Math.Max(H, 0.5)), cr = Math.Exp(-Sq((dep - clip) / 0.5)) * Sm(0.3, 1.2, clip),
                            kf = A.k * Math.Exp(-(Sq(u - cx) + Sq(dep - H - 0.8)) / 0.6);
                        z = Pick(z, new(Cyc(st, cyc + i / 3.0 + 0.06 * df), Math.Max(vi * (0.55 + 0.45 * df), Math.Max(cr * 0.9, kf * 0.8))));
                    }
                    return Out(z); }
            case 4:
                { double mh = Math.Exp(-Sq((v - A.hy) / 0.75)), Rs = (0.08 + 0.92 * A.e) * (g.W + 1),
                    beam = g.x0 + Rs, off = u - g.x0;
                  double b = Sm(Rs + 0.6, Rs - 0.6, off) * mh * Sm(0.02, 0.08, A.e);
                  double tip = Math.Exp(-Sq((u - beam) / 0.8)) * mh * Sm(0.6, 1.5, Rs);
                  double spk = Math.Exp(-(Sq(u - (beam - 1.1)) + Sq(Math.Abs(v - A.hy) - 1)) / 0.35) * Sm(1.5, 3, Rs);
                  var cb = Mix(Cyc(st, cyc + 0.5), WH, 0.5 * tip);
                  return Out(Pick(new W(Cyc(st, cyc), heart ? 0.5 + 0.3 * A.e + 0.2 * A.k : 0),
                      new W(cb, Math.Max(b * (0.5 + 0.5 * Clamp(off / Math.Max(Rs, 1))), Math.Max(tip, spk * 0.75))))); }
            case 5:
                { double tail = A.e * (g.W - 1), yE = g.y0 + 0.5, xE = g.x1 - 0.5, fl0 = Sm(0.02, 0.08, A.e);
                  double hz = Sm(0.75, 0.35, Math.Abs(v - yE)) * Sm(g.x1 - tail - 0.5, g.x1 - tail + 0.5, u) * fl0;
                  double tv = A.e * (g.H - 1);
                  double vt = Sm(0.85, 0.45, Math.Abs(u - xE)) * Sm(yE + tv + 0.5, yE + tv - 0.5, v) * fl0;
                  double sx = xE - tail, sy = g.y1 - 0.5, bx = xE - sx, by = yE - sy, c2 = Math.Max(1e-6, bx * bx + by * by);
                  double f = Clamp(((u - sx) * bx + (v - sy) * by) / c2);
                  double dd = Math.Sqrt(Sq(u - sx - f * bx) + Sq(v - sy - f * by));
                  double head = Math.Exp(-Sq(dd / 0.75)) * fl0, cor = Math.Exp(-(Sq(u - sx) + Sq(v - sy)) / 0.8) * fl0;
                  return Out(Pick(Pick(Pick(new W(Cyc(st, cyc + (g.x1 - u) / g.W * 0.33), hz),
                      new W(Cyc(st, cyc + (v - g.y0) / g.H * 0.33), vt)), new W(Cyc(st, cyc + 0.33 + 0.5 * f), head * 0.9)),
                      new W(Mix(Cyc(st, cyc + 0.33), WH, 0.4), cor * (0.75 + 0.25 * A.k)))); }
            case 6:
                { double cx = g.W / 2, Rr = (0.1 + 0.9 * A.e) * cx, eR = Math.Max(Rr, A.p * cx);
                  W z = new(Mix(Cyc(st, cyc), Cyc(st, cyc + 0.5), 0.5),
                      Math.Exp(-Sq(Math.Sqrt(Sq(u - g.cx) + Sq(v - G0)) / 1)) * (0.4 + 0.6 * A.e));
                  for (int s = 0; s < 2; s++)
                  {
                      double sd = s == 0 ? -1 : 1, dgl = sd * (u - g.cx);
                      // Each side skips pixels more than half a unit past the centre on the other
                      // side.
                      if (dgl < -0.5) continue;
                      // Amplitude fades in over the first 2.5 units from the centre. The left side
                      // runs half a cycle out of phase.
                      double amp = (0.4 + 1.6 * A.e) * Math.Min(1, g.H / 6) * Sm(0, 2.5, dgl),
                          wv = 0.3 * A.e * Math.Sin(TAU * t * 2.3 + dgl * 1.9) * Math.Sin(TAU * t * 0.9 + sd * 1.3),
                          yd = G0 + sd * 0.18 * dgl + amp * Math.Sin(TAU * t * 0.6 + dgl * 0.55 + (sd > 0 ? 0 : Math.PI)) + wv;
                      double tr = Math.Exp(-Sq((v - yd) / (0.9 + 0.5 * A.e))), rg = Sm(Rr + 0.6, Rr - 0.6, dgl),
                          lt = Math.Max(0, 0.5 - 0.2 * Clamp((dgl - Rr) / Math.Max(1, eR - Rr))) * Sm(eR + 0.6, eR - 0.6, dgl) * (1 - rg);
                      z = Pick(z, new(Cyc(st, cyc + (sd > 0 ? 0.5 : 0) + dgl / g.W * 0.2),
                          tr * Math.Max(rg * (0.6 + 0.4 * (1 - Clamp(dgl / cx))), lt)));
                  }
                  return Out(z); }
            case 7:
                { double k = (u - g.x0) / g.W, A2 = Math.Min(g.H / 2 - 0.4, (0.35 + 1.5 * A.e) * g.H / 6) * (1 - 0.85 * Math.Pow(Clamp(k), 0.8));
                  double yd = G0 + A2 * Math.Sin(TAU * t * 1.25 + k * TAU);
                  return Out(new(Cyc(st, cyc + k), Fork(v, G0, yd, A))); }
            case 8:
                { double dx = g.x1 - u, Rw = g.W / 4 + 0.75 * g.W * A.e, r = Clamp(1 - dx / Math.Max(Rw, 1));
                  double r2 = Math.Min(g.H / 2 - 0.4, Math.Max(1.2, 0.6 * g.H / 2.5) * (0.4 + 0.6 * A.e)) * (0.25 + 0.75 * Math.Pow(r, 1.2));
                  double yd = G0 + r2 * Math.Sin(TAU * t - dx * 0.85);
                  return Out(new(Cyc(st, cyc + dx / g.W * 0.7), Math.Exp(-Sq((v - yd) / 0.7)) * Sm(Rw + 0.8, Rw - 0.8, dx) * (0.5 + 0.5 * r) * Sm(0.02, 0.08, A.e))); }
            case 9:
                { double aj = Math.Floor(v - g.y0), Nn = Math.Max(1, Math.Floor(g.H + 0.5));
                  // The three sine weights sum to 1, so f stays in 0..1 and gives each row its own
                  // bar length.
                  double f = (0.3 * Math.Sin(123.456 * aj + TAU * t * 0.35) + 0.6 * Math.Sin(199.752 * aj + TAU * t * 0.575) + 0.1 * Math.Sin(335.553 * aj + TAU * t * 0.95) + 1) / 2;
                  double Rw = A.e * g.W * 1.2 * (0.25 + 0.75 * f), off = u - g.x0;
                  double b = Sm(Rw + 0.5, Rw - 0.5, off) * (0.45 + 0.55 * Clamp(off / Math.Max(Rw, 1))),
                      fr = Math.Exp(-Sq((off - Rw) / 0.8)) * Sm(0.02, 0.1, A.e) * 0.9;
                  return Out(new(Cyc(st, cyc + aj / Nn * 0.5), Math.Max(b, fr))); }
            default:
                { double k = (u - g.x0) / g.W;
                  double Ak = 0.3 + 0.22 * Math.Cos(k * Math.PI) + 0.17 * Math.Sin(TAU * t * 1.3 + k * 9) + 0.12 * Math.Sin(TAU * t * 2.1 - k * 15) + 0.08 * Math.Sin(TAU * t * 0.7 + k * 23);
                  Ak = Math.Pow(Math.Max(0, Ak), 1.5);
                  double Hh = A.e * g.H * 1.6 * Ak, dep = g.y1 - v;
                  double vE = Sm(Hh + 0.45, Hh - 0.45, dep) * (0.55 + 0.45 * Clamp(dep / Math.Max(Hh, 1)));
                  double Cp = Math.Exp(-Sq((dep - Hh) / 0.5)) * Sm(0.3, 1, Hh);
                  double P = Math.Atan2(v - G0, u - g.cx) / TAU + cyc;
                  return Out(new(Cyc(st, P), Math.Max(vE, Cp))); }
        }
    }

    static W Rings(double t, double d, double Rm, in In A, double hb, (double H, double S, double V)[] st)
    {
        // Below e = 0.02 the ring radius wv is 0. It reaches Rm at full energy.
        double wv = Sm(0.02, 0.08, A.e) * A.e * Rm, ring = Sm(wv + 0.6, wv - 0.6, d);
        // The ripple crests have a spacing of 2.2 units and move outward 1.65 units per time unit.
        // flash brightens the ring's leading edge.
        double ph = TAU * (d / 2.2 - t * 0.75), wave = 0.75 + 0.25 * Math.Cos(ph), flash = Math.Exp(-Sq((d - wv) / 0.7)) * Sm(0.05, 0.2, A.e);
        double core = Math.Exp(-Sq(d / 0.8)) * 0.85;
        return new(Cyc(st, hb - d / Rm * 0.8), Math.Max(ring * wave * (0.8 + 0.2 * A.k), Math.Max(flash, core)));
    }
    static double Fork(double v, double cy, double yd, in In A)
    {
        // R is the bright line along the curve at height yd.
        double R = Math.Exp(-Sq((v - yd) / 0.55));
        double F = 0;
        // The fill between the centre line and the curve is skipped when the offset is 0.3 or
        // less, which keeps the division below away from tiny values.
        if (Math.Abs(yd - cy) > 0.3)
        {
            // f is 0 on the centre line and 1 on the curve. The fill weakens by ×0.6 per unit of
            // distance from the curve.
            double f = (v - cy) / (yd - cy);
            F = Sm(-0.1, 0.15, f) * Sm(1.05, 0.85, f) * Math.Pow(0.6, Math.Abs(yd - v)) * 0.8;
        }
        // is_ keeps a faint centre line once energy passes 0.02.
        double is_ = Math.Exp(-Sq((v - cy) / 0.45)) * 0.12 * Sm(0.02, 0.08, A.e);
        return Math.Max(R * Sm(0.01, 0.06, A.e), Math.Max(F * Sm(0.01, 0.06, A.e), is_));
    }
}
