using System;

namespace DeviceBattery
{
    public sealed partial class ReactiveEffect
    {
        static RGB SpotBeams(double t, KeySlot slot, double nx, double y) { RGB o = new RGB(0, 0, 0); for (int beam = 0; beam < 7; beam++) { double angle = ColorMath.FmodP(ColorMath.Hash(beam, 32) + t * (0.05 + ColorMath.Hash(beam, 33) * CcFade), ComboGap) - DiagHold; double wiggle = 0.5 + 0.4 * Math.Sin(t * (CcFlashWhite + ColorMath.Hash(beam, 34) * CcFlashWhite) + ColorMath.Hash(beam, 35) * 9.0); o = Mx(o, ColorMath.Hsv(ColorMath.Hash(beam, 36), RainbowSpin, 1.0).Scale(Math.Exp(-(Math.Pow(nx - angle, 2) + Math.Pow((y - wiggle) * 0.37, 2)) / 0.0018))); } return o; }
        /// <summary>
        /// Keeping only the brightest blob per key, rather than summing, keeps the level at most 1
        /// where blobs overlap.
        /// </summary>
        static RGB SoftBlobs(double t, KeySlot slot, double nx, double y) { double best = 0; for (int s = 0; s < 10; s++) { double lam = ColorMath.FmodP(ColorMath.Hash(s, 37) + t * 0.07 + Math.Sin(t * RainbowSpin + s) * OrbitLead, ComboGap) - DiagHold; double fp = ColorMath.FmodP(ColorMath.Hash(s, 38) + t * (0.12 + ColorMath.Hash(s, 39) * 0.08), 1.3) - KgPressT; best = Math.Max(best, Math.Exp(-(Math.Pow(nx - lam, 2) + Math.Pow((y - fp) * 0.37, 2)) / 0.0012)); } return new RGB(0.92 * best, 0.55 * best, 0.7 * best); }
        /// <summary>
        /// Time is cut into 2.3-unit slots. In each slot a hash decides whether a flash happens,
        /// and another sets its start delay, up to 1.6. For example, t = 5 gives slot 2 and phase
        /// 0.4. The flash steps down in level, then decays exponentially around a hash-chosen x.
        /// </summary>
        static RGB LightningFlash(double t, KeySlot slot, double nx, double y) { double step = Math.Floor(t / 2.3), ph = ColorMath.FmodP(t / 2.3, 1) * 2.3; bool bloom = ColorMath.Hash((long)step, 40) < CcMinSpeed; double delay = ColorMath.Hash((long)step, 41) * 1.6; double flash = bloom && ph > delay ? ph - delay < 0.12 ? 1.0 : ph - delay < CcHaloHold ? CcHaloHold : ph - delay < CcFlashWhite ? 0.85 : Math.Exp(-(ph - delay - CcFlashWhite) * 6) : 0; double span = Math.Exp(-Math.Pow(nx - ColorMath.Hash((long)step, 42), 2) / 0.08); double field = CcFade + 0.04 * Math.Sin(nx * 7 + t * 0.4); double g = flash * (0.35 + 0.65 * span); return new RGB(field * 0.4 + g * RainbowSpin, field * 0.5 + g * 0.85, field + g); }
        static RGB RainbowPulseWave(double t, KeySlot slot, double nx, double y) { return ColorMath.Hsv(nx * CcFlashWhite + t * CcFade, 1.0, 1.0).Scale(Math.Pow(0.5 + 0.5 * Math.Sin(nx * 6 - t * 2.2), 2)); }
        /// <summary>
        /// Keys within 7% of the left or right edge or 14% of the top or bottom edge form the
        /// ridge. Two bright heads half a turn apart travel 0.25 turns per time unit.
        /// </summary>
        static RGB EdgeChase(double t, KeySlot slot, double nx, double y) { bool ridge = nx < 0.07 || nx > 0.93 || y < 0.14 || y > 0.86; double a = ColorMath.FmodP(Math.Atan2((y - 0.5) * 0.37, nx - 0.5) / Tau - t * 0.25, 1); double lift = Math.Exp(-a * 5) + Math.Exp(-ColorMath.FmodP(a + 0.5, 1) * 5); if (!ridge) return new RGB(0, 0, 0); return ColorMath.Hsv(0.85 - a * 0.35, 1.0, 1.0).Scale(0.08 + 0.92 * Math.Min(1, lift)); }
        static RGB TunnelBand(double t, KeySlot slot, double nx, double y) { double age = ColorMath.FmodP(t * 0.35, 1.3) - DiagHold - nx; if (age < 0) return new RGB(0, 0, 0); double gap = ColorMath.FmodP(nx * 4, 1); double lead = 0.55 - (gap > KgFade && gap < 0.5 ? KgFade : (gap >= 0.5 && gap < 0.55 ? -0.35 : 0)); bool band = Math.Abs(y - lead) < 0.13 || (gap > 0.44 && gap < 0.56 && y > Math.Min(lead, 0.55) - DiagHold && y < Math.Max(lead, 0.55) + DiagHold); double bloom = Math.Exp(-age * 4); return band ? new RGB(bloom * CcFlashWhite, bloom, bloom * CcFlashWhite) : new RGB(0, OrbitLead * bloom, 0); }
        /// <summary>
        /// x distance is stretched by 2.7 against y here, as in the other radial effects.
        /// </summary>
        static RGB RadialGradientWave(double nx, double ny, double T) { return RGB.Lerp(new RGB(0.35, 0, RainbowEmit), new RGB(0, 0.95, 1), 0.5 + 0.5 * Math.Sin(Tau * (T * 2 - Hypot((nx - 0.5) * 2.7, ny - 0.5) * RainbowEmit))); }
        /// <summary>
        /// The triangle 0.5 - |u - 0.5| crosses 0.25 at u = 0.25 and u = 0.75, so each colour fills
        /// half the stripe with a sharp tanh edge.
        /// </summary>
        static RGB GifMarquee(double nx, double ny, double T) { double u = ColorMath.FmodP(nx * 2.2 + ny * 0.35 - T, 1); return RGB.Lerp(ColorMath.Hex("#FF2BD6"), ColorMath.Hex("#00E5FF"), 0.5 + 0.5 * Math.Tanh((0.5 - Math.Abs(u - 0.5) - 0.25) * 20)); }
        /// <summary>
        /// Eight segments but only four colours, so each colour appears twice around the circle.
        /// Within a segment the colour is held until u passes CcMinSpeed. After that it blends
        /// toward the next at slope 1/0.4.
        /// </summary>
        static RGB GifWindmill(double nx, double ny, double T) { double a = ColorMath.FmodP(Math.Atan2(ny - 0.5, (nx - 0.5) * 1.6) / Tau + T, 1), seg = a * 8; int i = (int)seg % 4; double u = ColorMath.FmodP(seg, 1); return RGB.Lerp(PIN[i], PIN[(i + 1) % 4], Math.Max(0, (u - CcMinSpeed) / 0.4)); }
        static RGB GifWindmillLoop(double nx, double ny, double T) { return ColorMath.Hsv(ColorMath.FmodP(Math.Atan2((ny - 0.5) * 64, (nx - 0.5) * 224) / Tau + T, 1), 0.8156862745098039, 1.0); }
        /// <summary>
        /// a lies in [-1, 1], 0.7b and 0.5c add at most 1.2, so the sum lies in [-2.2, 2.2]. Adding
        /// 2.2 and dividing by 4.4 maps it to [0, 1]. The 0.999 factor keeps the gradient position
        /// below 1.
        /// </summary>
        static RGB GifNebula(double nx, double ny, double T) { double a = Math.Sin(nx * 3.1 + T * Tau) * Math.Cos(ny * 2.3 - T * Tau), b = Math.Sin((nx * 1.7 + ny * 1.3) * 3 - T * Tau), c = Math.Cos(nx * 4.2 - ny * 2.1 + T * 2 * Tau); return HGrad(NEBULA, (a + b * 0.7 + c * 0.5 + 2.2) / 4.4 * 0.999); }
        static RGB GifWaterCaustics(double nx, double ny, double T) { double p = Math.Sin(nx * 9 + T * Tau + Math.Sin(ny * 5 + T * Tau) * 1.5), q = Math.Sin(ny * 7 - T * Tau + Math.Cos(nx * 4 - T * Tau) * ComboGap), v = Math.Pow(Math.Max(0, p * q), 1.5); return RGB.Lerp(RGB.Lerp(ColorMath.Hex("#001E5C"), ColorMath.Hex("#0044AA"), 0.5 + 0.5 * p * 0.5), ColorMath.Hex("#9AF7FF"), v); }
        /// <summary>
        /// Four bands per cycle. d is near 1 in the middle of a band and near 0 at its edges. At f
        /// = 0.5 the tanh argument is 0.22 × 24 ≈ 5.3. The edges show a half blend with the
        /// neighbouring band instead of a hard seam.
        /// </summary>
        static RGB GifFourStripes(double nx, double ny, double T) { double u = ColorMath.FmodP(nx * 2 + ny * 0.4 - T, 1), band = u * 4; int j = (int)band % 4, e = j; double f = band - (int)band, d = 0.5 + 0.5 * Math.Tanh((0.5 - Math.Abs(f - 0.5) - 0.28) * 24); return RGB.Lerp(f < 0.5 ? RGB.Lerp(STRIPE4[(j + 3) % 4], STRIPE4[j], 0.5) : RGB.Lerp(STRIPE4[j], STRIPE4[(j + 1) % 4], 0.5), STRIPE4[e], d); }
        /// <summary>
        /// cy runs from 0.5 at whole T to 0 at half T. The two mirrored bands therefore meet at the
        /// centre and return once per time unit. The hue steps by 0.13 each period, and the right
        /// half is offset by half a turn.
        /// </summary>
        static RGB GifYoyo(double nx, double u, double T) { double cy = 0.5 - 0.25 * (1 - Math.Cos(Tau * T)), d = Math.Abs(Math.Abs(nx - 0.5) - cy); return ColorMath.Hsv(Math.Floor(T) * 0.13 + (nx < 0.5 ? 0 : 0.5), 1.0, 1.0).Scale(0.97 * Math.Exp(-d * d * 160)); }
        /// <summary>
        /// The first part of each cycle blinks the whole board. After that a front sweeps across.
        /// Keys it has passed (v ≥ 0) decay with exp(-9v), while the edge ahead falls off with
        /// exp(-900v²).
        /// </summary>
        static RGB GifBlinkDash(double nx, double u, double T) { double s = ColorMath.FmodP(T, 1); RGB c = ColorMath.Hsv(Math.Floor(T) * 0.21, 1.0, 1.0); if (s < CcFlashWhite) return (s < CcFade || (s > 0.13 && s < 0.19)) ? c : new RGB(0, 0, 0); double v = (s - CcFlashWhite) / 0.7 * 1.4 - CcHaloHold - nx; return c.Scale(v >= 0 ? Math.Exp(-v * 9) : Math.Exp(-v * v * 900)); }
        static RGB GifHuePendulum(double nx, double u, double T) { return ColorMath.Hsv(T * 0.12 + (nx - 0.5) * KgFade * Math.Sin(Tau * T), 1.0, 1.0); }
        /// <summary>
        /// dist numbers keys as row × 18 + column, so the breath rolls across the board key by key.
        /// </summary>
        static RGB GifRiver(double nx, double ny, double T) { double dist = RowY(ny) * 18 + Rd(nx * 17); double a = 0.5 + 0.5 * Math.Sin(Tau * (T - dist * 0.021)); return ColorMath.Hsv(0.5 + 0.08 * Math.Sin(Tau * T * KgPressT) + dist * 0.0015, RainbowEmit, 1.0).Scale(0.08 + 0.92 * a * a); }
        /// <summary>
        /// Subtracting the column from the step index moves the random pattern one column right per
        /// step, 7 steps per time unit. For example, column 3 at step 7 and column 4 at step 8 both
        /// read Hash(4, ...). The fraction fr crossfades step pk into pk + 1, so keys fade instead
        /// of snapping.
        /// </summary>
        static RGB GifPixelFlow(double nx, double ny, double T) { double steps = T * 7, fr = steps - Math.Floor(steps); long pk = (long)Math.Floor(steps), col = (long)Rd(nx * 17), row = (long)RowY(ny); RGB near = ColorMath.Hash(pk - col, row + 40) < KgFade ? ColorMath.Hsv(ColorMath.Hash(pk - col, row + 50), 1.0, 1.0) : new RGB(0, 0, 0), far = ColorMath.Hash(pk + 1 - col, row + 40) < KgFade ? ColorMath.Hsv(ColorMath.Hash(pk + 1 - col, row + 50), 1.0, 1.0) : new RGB(0, 0, 0); return RGB.Lerp(near, far, fr); }
        /// <summary>
        /// The column is taken from the distance to the centre, so both halves show the same
        /// pattern mirrored.
        /// </summary>
        static RGB GifPixelFractal(double nx, double ny, double T) { double steps = T * 6, fr = steps - Math.Floor(steps); long pk = (long)Math.Floor(steps), col = (long)Rd(Math.Abs(nx - 0.5) * 17), row = (long)RowY(ny); RGB near = ColorMath.Hash(pk - col, row + 60) < 0.5 ? ColorMath.Hsv(ColorMath.Hash(pk - col, row + 70), 1.0, 1.0) : new RGB(0, 0, 0), far = ColorMath.Hash(pk + 1 - col, row + 60) < 0.5 ? ColorMath.Hsv(ColorMath.Hash(pk + 1 - col, row + 70), 1.0, 1.0) : new RGB(0, 0, 0); return RGB.Lerp(near, far, fr); }
        static RGB GifSun(double nx, double ny, double T) { double x = (nx - 0.5) * 2.7, y = ny - 0.5, r = Hypot(x, y), ring = Math.Pow(0.5 + 0.5 * Math.Sin(Math.Atan2(y, x) * 9 + T * RainbowSpin), 3), breathe = 0.85 + KgPressT * Math.Sin(T * 1.7), flood = Math.Min(1, Math.Exp(-r * 1.3) * breathe + ring * Math.Exp(-r * 0.5) * 0.7); return RGB.Lerp(new RGB(1, KgPressT, 0), new RGB(1, 0.92, CcMinSpeed), Math.Exp(-r * OrbitPeriod)).Scale(CcFade + 0.94 * flood); }
        /// <summary>
        /// The y offset is scaled by CcCoreHold, so the orbits are ellipses. The i × 2.1 start
        /// angle keeps the dots from bunching.
        /// </summary>
        static RGB GifPlanet(double nx, double ny, double T) { double x = (nx - 0.5) * 2.7, y = ny - 0.5; RGB o = Mx(new RGB(1, CcMinSpeed, KgPressT).Scale(Math.Exp(-Hypot(x, y) * 5)), new RGB(0, 0, 0)); var orbits = new (double r, double s, double hue)[]{ (KgFade, 1.3, 0.55), (RainbowSpin, -0.8, 0.85), (1.15, 0.55, CcFlashWhite) }; for (int i = 0; i < orbits.Length; i++) { var orbit = orbits[i]; double a = T * orbit.s + i * 2.1; o = Mx(o, ColorMath.Hsv(orbit.hue, RainbowEmit, 1.0).Scale(Math.Exp(-Math.Pow(Hypot(x - Math.Cos(a) * orbit.r, y - Math.Sin(a) * orbit.r * CcCoreHold), 2) * 22))); } return o; }
        /// <summary>
        /// Keys are numbered in a serpentine path: even rows run left to right and odd rows run
        /// right to left, so the trail never jumps across the board. For example, row 1, column 0
        /// gets index 18 + 17 = 35. The head moves 16 keys per time unit. The period R + 16 lets
        /// the 16-key tail leave the last key before the head wraps round.
        /// </summary>
        static RGB GifSnake(double nx, double ny, double T) { int rows = KeyFit.Rows; double R = rows * 18; int row = (int)Rd(ny * (rows - 1)); int col = (int)Rd(nx * 17); double logical = row * 18 + (row % 2 == 0 ? col : 17 - col); double d = ColorMath.FmodP(T * 16, R + 16) - logical; if (d >= 0 && d < 16) return ColorMath.Hsv(logical / R + T * OrbitLead, 1.0, 1.0).Scale(1.0 - d / 16); return new RGB(0, 0, 0); }
        /// <summary>
        /// Keys the front has passed take this cycle's hue, and keys ahead keep the previous
        /// cycle's hue. Each cycle therefore paints over the last, with a narrow white line at the
        /// front.
        /// </summary>
        static RGB GifColorWipe(double nx, double ny, double T) { double pos = ColorMath.FmodP(T, 1) * 1.3 - KgPressT - nx; RGB c = pos >= 0 ? ColorMath.Hsv(Math.Floor(T) * 0.29, 1.0, 1.0) : ColorMath.Hsv((Math.Floor(T) - 1) * 0.29, 1.0, 1.0); return Mx(c.Scale(0.85), new RGB(1, 1, 1).Scale(Math.Exp(-pos * pos * 400) * RainbowSpin)); }
        /// <summary>
        /// These wrappers fix the style index so RowWipe fits the shared effect signature.
        /// </summary>
        static RGB GifRowWipe(double nx, double ny, double T) { return RowWipe(nx, ny, T, 0); }
        static RGB GifWaterfallWipe(double nx, double ny, double T) { return RowWipe(nx, ny, T, 2); }
        static RGB GifBlindsWipe(double nx, double ny, double T) { return RowWipe(nx, ny, T, 3); }
        static RGB GifWaterfallWipeMulti(double nx, double ny, double T) { return RowWipe(nx, ny, T, 4); }
        static RGB GifWaterfallWipeRainbow(double nx, double ny, double T) { return RowWipe(nx, ny, T, 5); }
        static RGB GifBlindsWipeMulti(double nx, double ny, double T) { return RowWipe(nx, ny, T, 6); }
        static RGB GifBlindsWipeRainbow(double nx, double ny, double T) { return RowWipe(nx, ny, T, 7); }
        /// <summary>
        /// Subtracting RowY delays the front row by row, so lower rows are wiped later than upper
        /// ones.
        /// </summary>
        static RGB GifRowWipeClassic(double nx, double ny, double T) { double pos = (ColorMath.FmodP(T, 1) * 6 - RowY(ny)) * 1.3 - KgPressT - nx; RGB c = pos >= 0 ? ColorMath.Hsv(Math.Floor(T) * 0.29, 1.0, 1.0) : ColorMath.Hsv((Math.Floor(T) - 1) * 0.29, 1.0, 1.0); return Mx(c.Scale(0.85), new RGB(1, 1, 1).Scale(Math.Exp(-pos * pos * 400) * RainbowSpin)); }
        /// <summary>
        /// The strands mirror each other about 0.5. Their weights use +cos and -cos, so one
        /// brightens as the other dims. Rungs are drawn only between the two strands, and only in
        /// part of each rung period.
        /// </summary>
        static RGB GifDna(double nx, double ny, double T) { double phase = nx * Tau * 1.6 - T * 2.2; double s = Math.Sin(phase), c = Math.Cos(phase); double ya = 0.5 + 0.4 * s, yb = 0.5 - 0.4 * s; double ia = Math.Min(1, 1.3 * Math.Exp(-Math.Pow((ny - ya) / CcHaloHold, 2)) * (CcMinSpeed + 0.4 * c)); double ib = Math.Min(1, 1.3 * Math.Exp(-Math.Pow((ny - yb) / CcHaloHold, 2)) * (CcMinSpeed - 0.4 * c)); RGB o = Mx(ColorMath.Hsv(0.52 + nx * DiagHold, 1.0, 1.0).Scale(ia), ColorMath.Hsv(KgBase + nx * DiagHold, 1.0, 1.0).Scale(ib)); if (ColorMath.FmodP(phase / 1.2566370614359172, 1) < CcFlashWhite && ny > Math.Min(ya, yb) && ny < Math.Max(ya, yb)) o = Mx(o, new RGB(0.16, 0.16, 0.24)); return Mx(o, new RGB(0, 0, 0)); }
        /// <summary>
        /// |FmodP(v, 2) - 1| is a triangle wave over [0, 1], so each ball bounces between opposite
        /// edges.
        /// </summary>
        static RGB GifPinball(double nx, double ny, double T) { RGB o = new RGB(0, 0, 0); var os = new (double xRate, double yRate, double hueOffset)[]{ (0.25, RainbowEmit, 0), (0.33, 0.7, 0.33), (0.19, 1.1, 0.62) }; for (int i = 0; i < os.Length; i++) { var ov = os[i]; double bx = Math.Abs(ColorMath.FmodP(T * ov.xRate + i * 0.7, 2.0) - 1), by = Math.Abs(ColorMath.FmodP(T * ov.yRate + i * KgFade, 2.0) - 1); double dd = Hypot((nx - bx) * 2.7, ny - by); o = Mx(o, ColorMath.Hsv(ov.hueOffset + T * CcMinStart, 1.0, 1.0).Scale(Math.Exp(-dd * dd * 30))); } return o; }
        /// <summary>
        /// Only the current launch and the two before it are drawn, so a ring is at most three
        /// launch periods old and its exp(-a) fade has cut it down. Centre and hue come from hashes
        /// of the launch index n, so they stay fixed for the ring's life.
        /// </summary>
        static RGB GifAutoRipple(double nx, double ny, double T) { RGB o = new RGB(0, 0, 0); long cur = (long)Math.Floor(T / RainbowSpin); for (int k = 0; k < 3; k++) { long n = cur - k; double a = T - n * RainbowSpin; double d = Hypot((nx - ColorMath.Hash(n, 81)) * 2.7, ny - ColorMath.Hash(n, 82)); o = Mx(o, ColorMath.Hsv(ColorMath.Hash(n, 83), 1.0, 1.0).Scale(Math.Exp(-Math.Pow((d - a * RainbowEmit) / (0.13 * RippleWidth), 2)) * Math.Exp(-a * 1.0))); } return o; }
        static RGB GifGlossSweep(double nx, double ny, double T) { double e = nx * 0.85 + ny * KgPressT - ColorMath.FmodP(T, 1) * 1.6 + CcFlashWhite; return RGB.Lerp(ColorMath.Hsv(0.55 + T * 0.04, 0.95, CcMinSpeed), new RGB(1, 1, 1), Math.Exp(-e * e * 60) * 0.85); }
        /// <summary>
        /// Only the three newest launches are drawn. For the first 0.5 time units a shell rises
        /// from ny = 1 down to its burst height seal. After that a ring expands at 0.55 per time
        /// unit while a core fades faster. The two terms can sum past 1, hence the cap.
        /// </summary>
        static RGB GifFireworkShow(double nx, double ny, double T) { RGB o = new RGB(0, 0, 0); long cur = (long)Math.Floor(T / RainbowEmit); for (int k = 0; k < 3; k++) { long n = cur - k; double a = T - n * RainbowEmit; double cx = KgPressT + 0.7 * ColorMath.Hash(n, 91), seal = CcHaloHold + CcFlashWhite * ColorMath.Hash(n, 92); RGB col = ColorMath.Hsv(ColorMath.Hash(n, 93), 1.0, 1.0); if (a < 0.5) { double top = 1 - (1 - seal) * a / 0.5; o = Mx(o, new RGB(1, 0.85, CcMinSpeed).Scale(Math.Exp(-Math.Pow(Hypot((nx - cx) * 2.7, ny - top), 2) * 50))); } else { double b = a - 0.5; double dd = Hypot((nx - cx) * 2.7, ny - seal); double v = Math.Exp(-Math.Pow((dd - b * 0.55) / 0.13, 2)) * Math.Exp(-b * 1.1) + Math.Exp(-dd * 4) * Math.Exp(-b * 4); o = Mx(o, col.Scale(Math.Min(1, v))); } } return o; }
        /// <summary>
        /// Item1 is a radius and Item2 an angle in degrees. The last three items pass through
        /// unchanged.
        /// </summary>
        static System.ValueTuple<double, double, double, double, double> ScaleLitWave(System.ValueTuple<double, double, double, double, double> x) { double ang = x.Item2 * Math.PI / 180; return new System.ValueTuple<double, double, double, double, double>(x.Item1 * Math.Cos(ang), x.Item1 * Math.Sin(ang), x.Item3, x.Item4, x.Item5); }
        static System.ValueTuple<double, double, double, double, double> ScaleGerstnerWave(System.ValueTuple<double, double, double, double, double> x) { double ang = x.Item2 * Math.PI / 180; return new System.ValueTuple<double, double, double, double, double>(x.Item1 * Math.Cos(ang), x.Item1 * Math.Sin(ang), x.Item3, x.Item4, x.Item5); }
        /// <summary>
        /// Six seeds sit in evenly spaced angle slots, each jittered by up to 0.4 of a slot. The
        /// radius lies in [5, 8.5) and the phase in [1.6, 3.1). The 0.618 and 0.382 steps spread
        /// neighbouring seeds apart. The last item is a random angle in [0, Tau).
        /// </summary>
        static System.ValueTuple<double, double, double, double> MakeSwellWave(int i) { double ang = (i + 0.4 * ColorMath.Hash(i, 151)) / 6 * Tau; double rad = 5.0 + 3.5 * ColorMath.FmodP(i * 0.618 + CcFlashWhite * ColorMath.Hash(i, 152), 1); double phase = 1.6 + 1.5 * ColorMath.FmodP(i * 0.382 + CcFlashWhite * ColorMath.Hash(i, 153), 1); return new System.ValueTuple<double, double, double, double>(Math.Cos(ang) * rad, Math.Sin(ang) * rad, phase, ColorMath.Hash(i, 154) * Tau); }
        static RGB WaveBase(double t, double x, double a) { return ColorMath.Hsv(x * RainbowSpin - t * 0.25 + 10, 1.0, 1.0); }
        static RGB WaveShape(System.ValueTuple<double, double, double>[] st, double t, double x, double a) { return HGrad(st, x * RainbowSpin - t * 0.25); }
        static RGB DiagonalBase(double t, double x, double y) { return ColorMath.Hsv(x * CcMinSpeed + y * 0.35 - t * 0.22 + 10, 1.0, 1.0); }
        static RGB DiagonalShape(System.ValueTuple<double, double, double>[] st, double t, double x, double y) { return HGrad(st, x * CcMinSpeed + y * 0.35 - t * 0.22); }
        static RGB DriftBase(double t, double x, double y) { System.ValueTuple<double, double> fb = FlowBand(t, x, y); double hue = fb.Item1, level = fb.Item2; return ColorMath.Hsv(hue + 10, 1.0, 1.0).Scale(level); }
        static RGB DriftShape(System.ValueTuple<double, double, double>[] st, double t, double x, double y) { System.ValueTuple<double, double> fb = FlowBand(t, x, y); double hue = fb.Item1, level = fb.Item2; return HGrad(st, hue).Scale(level); }
        static RGB VerticalBase(double T, double a, double ny) { return ColorMath.Hsv(VwY(ny) * CcMinSpeed + T, 1.0, 1.0); }
        static RGB VerticalShape(System.ValueTuple<double, double, double>[] st, double T, double a, double ny) { return HGrad(st, VwY(ny) * CcMinSpeed + T); }
        static RGB CenterBase(double T, double nx, double a) { return ColorMath.Hsv(Math.Abs(nx - 0.5) * ComboGap - T, 1.0, 1.0); }
        static RGB CenterShape(System.ValueTuple<double, double, double>[] st, double T, double nx, double a) { return HGrad(st, Math.Abs(nx - 0.5) * ComboGap - T); }
        static RGB ChevronBase(double T, double nx, double ny) { return ColorMath.Hsv(Math.Abs(ny - 0.5) * 0.5 + nx * 0.7 - T, 1.0, 1.0); }
        static RGB ChevronShape(System.ValueTuple<double, double, double>[] st, double T, double nx, double ny) { return HGrad(st, Math.Abs(ny - 0.5) * 0.5 + nx * 0.7 - T); }
        static RGB ConcentricBase(double T, double nx, double ny) { return ColorMath.Hsv(RingDist(nx, ny, "同心") * 1.1 - T, 1.0, 1.0); }
        static RGB ConcentricShape(System.ValueTuple<double, double, double>[] st, double T, double nx, double ny) { return HGrad(st, RingDist(nx, ny, "同心") * 1.1 - T); }
        static RGB LighthouseBase(double T, double nx, double ny) { return ColorMath.Hsv(Beacon(T, nx, ny), 1.0, 1.0); }
        static RGB LighthouseShape(System.ValueTuple<double, double, double>[] st, double T, double nx, double ny) { return HGrad(st, Beacon(T, nx, ny)); }
        static RGB BeamBase(double T, double nx, double ny) { System.ValueTuple<double, double, double> rr = Beam(T, nx, ny, "光线", 0, 1.8); return BeamColor(ColorMath.Hsv(rr.Item1, 1.0, 1.0), rr); }
        static RGB BeamShape(System.ValueTuple<double, double, double>[] st, double T, double nx, double ny) { System.ValueTuple<double, double, double> rr = Beam(T, nx, ny, "光线", 0, 1.8); return BeamColor(HGrad(st, rr.Item1), rr); }
        static RGB SpiralBeamBase(double T, double nx, double ny) { System.ValueTuple<double, double, double> rr = Beam(T, nx, ny, "螺旋线", 0.22, 2.2); return BeamColor(ColorMath.Hsv(rr.Item1, 1.0, 1.0), rr); }
        static RGB SpiralBeamShape(System.ValueTuple<double, double, double>[] st, double T, double nx, double ny) { System.ValueTuple<double, double, double> rr = Beam(T, nx, ny, "螺旋线", 0.22, 2.2); return BeamColor(HGrad(st, rr.Item1), rr); }
        static RGB BloomBase(double T, double nx, double ny) { return ColorMath.Hsv(Bloom(T, nx, ny, "花开"), 1.0, 1.0); }
        static RGB BloomShape(System.ValueTuple<double, double, double>[] st, double T, double nx, double ny) { return HGrad(st, Bloom(T, nx, ny, "花开")); }
        static RGB RowFlowBase(double T, double nx, double ny) { return ColorMath.Hsv(RowScan(nx, ny) + T, 1.0, 1.0); }
        static RGB RowFlowShape(System.ValueTuple<double, double, double>[] st, double T, double nx, double ny) { return HGrad(st, RowScan(nx, ny) + T); }
        static RGB CycleBase(double t, double a, double b) { return ColorMath.Hsv(t * 0.07, 1.0, 1.0); }
        static RGB CycleShape(System.ValueTuple<double, double, double>[] st, double t, double a, double b) { return HGrad(st, t * 0.07); }
        /// <summary>
        /// The hue advances 0.17 per breath and stays fixed during a breath.
        /// </summary>
        static RGB BreathBase(double t, double a, double b) { double d = t / 3.2; return ColorMath.Hsv(Math.Floor(d) * 0.17, 1.0, 1.0).Scale(BreathLevel(d)); }
        /// <summary>
        /// One breath lasts 3.2 time units. Dividing by st.Length moves one stop per breath. For
        /// example, with 4 stops and t = 7 the position is 2/4 = 0.5.
        /// </summary>
        static RGB BreathShape(System.ValueTuple<double, double, double>[] st, double t, double a, double b) { double d = t / 3.2; return HGrad(st, Math.Floor(d) / st.Length).Scale(BreathLevel(d)); }
        /// <summary>
        /// The plain variants use the LakeStops palette. The Stops variants take the caller's
        /// palette instead.
        /// </summary>
        static RGB LakeBase(double t, double nx, double ny) { return LakeColor(LakeStops, nx, ny, t, 0, LakeMono()); }
        static RGB LakeShape(System.ValueTuple<double, double, double>[] st, double t, double nx, double ny) { return LakeColor(st, nx, ny, t, 0, LakeMono()); }
        static RGB LakePixelBase(double t, double nx, double ny) { return LakeColor(LakeStops, nx, ny, t, 2, LakeMono()); }
        static RGB LakePixelShape(System.ValueTuple<double, double, double>[] st, double t, double nx, double ny) { return LakeColor(st, nx, ny, t, 2, LakeMono()); }
        static RGB LakeRippleBase(double t, double nx, double ny) { return LakeColor(LakeStops, nx, ny, t, 3, LakeMono()); }
        static RGB LakeRippleShape(System.ValueTuple<double, double, double>[] st, double t, double nx, double ny) { return LakeColor(st, nx, ny, t, 3, LakeMono()); }
        static RGB LakeSwellBase(double t, double nx, double ny) { return LakeColor(LakeStops, nx, ny, t, 4, LakeMono()); }
        static RGB LakeSwellShape(System.ValueTuple<double, double, double>[] st, double t, double nx, double ny) { return LakeColor(st, nx, ny, t, 4, LakeMono()); }
        static RGB LakeStarBase(double t, double nx, double ny) { return LakeColor(LakeStops, nx, ny, t, 5, LakeMono()); }
        static RGB LakeStarShape(System.ValueTuple<double, double, double>[] st, double t, double nx, double ny) { return LakeColor(st, nx, ny, t, 5, LakeMono()); }
        static RGB LakeLightBase(double t, double nx, double ny) { return LakeColor(LakeStops, nx, ny, t, 6, LakeMono()); }
        static RGB LakeLightShape(System.ValueTuple<double, double, double>[] st, double t, double nx, double ny) { return LakeColor(st, nx, ny, t, 6, LakeMono()); }
        static RGB LakeRainBase(double t, double nx, double ny) { return LakeColor(LakeStops, nx, ny, t, 7, LakeMono()); }
    }
}
