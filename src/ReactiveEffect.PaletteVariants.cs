namespace DeviceBattery;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Runtime.InteropServices;

public sealed partial class ReactiveEffect
{
        /// <summary>
        /// These overloads differ only in the fifth argument passed to LakeColor and in whether
        /// LakeStops is used. Note that t moves after nx and ny in the call.
        /// </summary>
        static RGB LakeRainShape(ValueTuple<double, double, double>[] st, double t, double nx, double ny) =>
            LakeColor(st, nx, ny, t, 7, LakeMono());

        static RGB LakeSeaBase(double t, double nx, double ny) =>
            LakeColor(LakeStops, nx, ny, t, 8, LakeMono());

        static RGB LakeSeaShape(ValueTuple<double, double, double>[] st, double t, double nx, double ny) =>
            LakeColor(st, nx, ny, t, 8, LakeMono());

        static RGB LakeGlintBase(double t, double nx, double ny) =>
            LakeColor(LakeStops, nx, ny, t, 9, LakeMono());

        static RGB LakeGlintShape(ValueTuple<double, double, double>[] st, double t, double nx, double ny) =>
            LakeColor(st, nx, ny, t, 9, LakeMono());

        static IEnumerable<ReactiveEffect> FlattenShapes(IEnumerable<ReactiveEffect> x) => x;

        /// <summary>
        /// Returns only the variants whose names are not already in AmbientBase, so a palette that
        /// already has all three yields an empty list rather than duplicate names. The rotating and
        /// spiral variants differ only in Ring's last argument, 0 versus 0.55.
        /// </summary>
        static IEnumerable<ReactiveEffect> FillVariants(ValueTuple<string, string[]> p)
        {
            HashSet<string> existing = AmbientBase.Select(e => e.Name).ToHashSet();
            var added = new List<ReactiveEffect>();
            if (!existing.Contains("环绕·" + p.Item1))
                added.Add(LoopFlow("环绕·" + p.Item1, p.Item2));
            if (!existing.Contains("旋转·" + p.Item1))
                added.Add(Ring("旋转·" + p.Item1, p.Item2, 0));
            if (!existing.Contains("螺旋·" + p.Item1))
                added.Add(Ring("螺旋·" + p.Item1, p.Item2, 0.55));
            return added;
        }

        /// <summary>
        /// A code of 0 marks a slot with no key.
        /// </summary>
        static bool IsK99Lit(KeySlot k) => k.Code != 0;

        static int K99Index(KeySlot k) => k.Code;

        static int K99Key(IGrouping<int, KeySlot> g) => g.Key;

        /// <summary>
        /// Only the first key of the group is used, so this is that key's rectangle centre. For
        /// example, X 10 and Width 20 give 20.
        /// </summary>
        static PointF K99Center(IGrouping<int, KeySlot> g)
        {
            KeySlot first = g.First();
            return new PointF(first.Rect.X + first.Rect.Width / 2f, first.Rect.Y + first.Rect.Height / 2f);
        }

        static RGB AmbBeatHeart(double t, KeySlot k, double x, double y)
        {
            // The style option acts as a switch, and any value above 0.5 selects breathing.
            if (OptNum(OHeartBeatStyle) > 0.5)
            {
                double hk = HeartK(k);
                // The period is clamped to at least 0.5 s so the divisions by period below never
                // see zero or a tiny value.
                double period = Math.Max(0.5, OptNum(OHeartBreathSec));
                double breath = BreathLevel(ColorMath.FmodP(t, period) / period);
                // The ring starts half a period after the breath cycle, so the wave leaves the
                // heart between breaths rather than on top of one.
                double age = ColorMath.FmodP(t - period / 2, period);
                // This is a Gaussian band of width 0.22 centred at HeartK = 1 + 2.6·age that fades
                // linearly to zero at age 1.1. For example, at age 0.5 it sits at HeartK 2.3 with
                // strength 1 − 0.5/1.1 ≈ 0.55. Periods longer than 1.1 s leave the outside dark
                // for the rest of the cycle.
                double wave = Math.Exp(-Math.Pow((hk - 1 - age * 2.6) / 0.22, 2)) * Math.Max(0, 1 - age / 1.1);
                if (hk < 1)
                    return new RGB(1, 0.04, 0.16).Scale(0.08 + 0.92 * breath);
                return new RGB(1, CcFlashWhite, CcMinSpeed).Scale(wave * RainbowSpin);
            }
            double beat = Beat(t);
            double k2 = HeartK(k);
            // The fixed 1.15 s cycle outlasts the 1.1 s fade, so each ring ends with about 0.05 s
            // of darkness before the next.
            double phase = ColorMath.FmodP(t, 1.15);
            double ring = Math.Exp(-Math.Pow((k2 - 1 - phase * 2.6) / 0.22, 2)) * Math.Max(0, 1 - phase / 1.1);
            RGB inside = new RGB(1, 0.04, 0.16).Scale(0.72 + 0.28 * beat);
            if (k2 < 1)
                return inside;
            return Mx(new RGB(1, CcFlashWhite, CcMinSpeed).Scale(ring * RainbowSpin), new RGB(0, 0, 0));
        }

        static RGB AmbHeartRipple(double t, KeySlot k, double x, double y)
        {
            // Bands repeat every 1.1 units of HeartK and drift outward at 0.55 × 1.1 ≈ 0.6 units
            // per second. A larger RippleWidth lowers the exponent and widens each band, and
            // CcFade is the floor between bands.
            double pos = HeartK(k) / 1.1 - t * 0.55;
            double level = CcFade + 0.94 * Math.Pow(0.5 + 0.5 * Math.Cos(pos * Tau), 2 / (RippleWidth * RippleWidth));
            return HGrad(ROSE, pos / ROSE.Length).Scale(level);
        }

        static RGB AmbRainbowHeart(double t, KeySlot k, double x, double y)
        {
            double hk = HeartK(k);
            // The hue is the angle around canvas pixel (353, 129) and turns once every 4 s.
            RGB inside = ColorMath.Hsv(Math.Atan2(y * KeyMap.Canvas.Height - 129, (x * KeyMap.Canvas.Width - 353) * RainbowSpin) / Tau - t * 0.25 + hk * CcFlashWhite, 1, 1);
            RGB outside = new RGB(0, 0, 0);
            if (hk < 1)
                return inside;
            return outside;
        }

        static RGB AmbBlinkBlob(double t, KeySlot k, double x, double y) => Nailong(t, k, x, y, false);

        static RGB AmbBlinkBlobLook(double t, KeySlot k, double x, double y) => Nailong(t, k, x, y, true);

        static RGB AmbSolidHeart(double t, KeySlot k, double x, double y) =>
            HeartK(k) < 1 ? CustomColor("纯色爱心") : RGB.Black;

        static RGB AmbRedHeart(double t, KeySlot k, double x, double y)
        {
            double hk = HeartK(k);
            // The picked colours follow the option order: index 0 is inside and index 1 is
            // background.
            RGB[] colors = HeartPick(ORedHeartSet, RedHeartSets, new EffectOpt[] { ORedHeartC, ORedHeartBg });
            if (hk < 1)
                return colors[0];
            return colors[1];
        }

        static RGB AmbPinkHeart(double t, KeySlot k, double x, double y)
        {
            double hk = HeartK(k);
            RGB[] colors = HeartPick(OPinkHeartSet, PinkHeartSets, new EffectOpt[] { OPinkHeartC, OPinkHeartBg });
            if (hk < 1)
                return colors[0];
            return colors[1];
        }

        static RGB AmbGradientHeart(double t, KeySlot k, double x, double y)
        {
            double hk = HeartK(k);
            RGB[] colors = HeartPick(OGradHeartSet, GradHeartSets, new EffectOpt[] { OGradHeartTop, OGradHeartBot, OGradHeartBg });
            // The canvas pixel rows from 60 to 210 blend from the top colour to the bottom colour.
            // For example, row 135 is an even mix. The value is clamped outside that span.
            RGB inside = RGB.Lerp(colors[0], colors[1], Math.Min(1, Math.Max(0, (y * KeyMap.Canvas.Height - 60) / 150)));
            if (hk < 1)
                return inside;
            return colors[2];
        }

        static bool IsNewRelease(KeyValuePair<string, string> x) => IsNewVersion(x.Value);

        static string KeyOf(KeyValuePair<string, string> x) => x.Key;

        static IEnumerable<ReactiveEffect> MusicPaletteVariants(ValueTuple<string, string[]> p)
        {
            ValueTuple<double, double, double>[] st = HsvStops(p.Item2);
            double n = st.Length;
            return new ReactiveEffect[]
            {
                Mus("频谱柱·" + p.Item1, (Music m, double _, double nx, double ny, KeySlot _) =>
                {
                    RGB color = HGrad(st, nx * 0.85);
                    double lit = BarLit(m.Col(nx), ny);
                    double peak = m.ColPeak(nx);
                    // The peak marker is drawn only on keys whose own bar is dim, in the row
                    // matching the held peak.
                    if (lit < CcFlashWhite && peak > DiagHold && MusRow(ny) == PeakRow(peak) && PeakNear(peak, m.Col(nx)))
                        return RGB.Lerp(color, new RGB(1, 1, 1), KgFade);
                    return color.Scale(lit);
                }),
                Mus("节拍闪光·" + p.Item1, (Music m, double _, double nx, double ny, KeySlot _) =>
                {
                    // Exact equality is required, so only an option value of 1 follows the kick.
                    bool followKick = OptNum(OBeatFollow) == 1;
                    // The hue advances one stop per beat or kick and wraps after n of them, where
                    // n is the number of palette stops.
                    RGB color = HGrad(st, ColorMath.FmodP(followKick ? m.KickN : m.BeatN, n) / n);
                    double pulse = followKick ? m.KickPulse(2.6) : m.Pulse(2.6);
                    // At full pulse the (1 − pulse) term removes the distance falloff and the
                    // whole board flashes. Horizontal distance counts 2.2 times as much as
                    // vertical.
                    double dist = Hypot((nx - 0.5) * 2.2, ny - 0.5);
                    return color.Scale(Math.Min(1, 0.25 * (followKick ? m.Bass : m.Level) + 0.85 * pulse * Math.Max(0, 1 - dist * (1 - pulse) * RainbowEmit)));
                }),
            };
        }

        static RGB MusEqualizer(Music m, double t, double nx, double ny, KeySlot k)
        {
            double row = MusRow(ny);
            double top = MusTop;
            // Hue runs from 0.33 when the row equals MusTop down to 0 at row 0. MusTop must not be
            // zero.
            RGB color = ColorMath.Hsv(0.33 - (top - row) / top * 0.33, 1, 1);
            double lit = BarLit(m.Col(nx), ny);
            double peak = m.ColPeak(nx);
            if (lit < CcFlashWhite && peak > DiagHold && row == PeakRow(peak) && PeakNear(peak, m.Col(nx)))
                return new RGB(RainbowEmit, RainbowEmit, RainbowEmit);
            return color.Scale(lit);
        }

        static RGB MusNeonSpectrum(Music m, double t, double nx, double ny, KeySlot k)
        {
            double band = NeonEase.Band(m, t, nx);
            // Jitter is added only when the band is above 0.01, so silent columns stay dark. It is
            // seeded by column and by t·15, so it changes 15 times a second.
            double height = band * 1.1 + (band > 0.01 ? KgPressT * (ColorMath.Hash((long)(nx * 997), (long)(t * 15)) - 0.5) : 0);
            double row = MusRow(ny);
            // Fill counts how many rows the bar reaches past this key. For example, with MusTop 5
            // and height 0.5, row 5 gets 3 and row 2 gets 0. The white tint starts at a fill of
            // 1.5 and reaches its full 0.14 at 4.5.
            double fill = height * (MusTop + 1) - (MusTop - row);
            double level = C01(fill) * (KgFade + 0.55 * C01((fill - 1) / OrbitPeriod));
            return RGB.Lerp(NeonColor(C01(nx), t), new RGB(1, 1, 1), 0.14 * C01((fill - 1.5) / 3)).Scale(NeonFade.Value(t, k, level));
        }

        static RGB MusNeonSpectrumFlow(Music m, double t, double nx, double ny, KeySlot k)
        {
            double band = NeonEase2.Band(m, t, nx);
            double height = band * 1.1 + (band > 0.01 ? KgPressT * (ColorMath.Hash((long)(nx * 997), (long)(t * 15)) - 0.5) : 0);
            double row = MusRow(ny);
            double fill = height * (MusTop + 1) - (MusTop - row);
            double level = C01(fill) * (KgFade + 0.55 * C01((fill - 1) / OrbitPeriod));
            return RGB.Lerp(NeonRing(C01(nx) * 2.4 + t * 0.55), new RGB(1, 1, 1), 0.14 * C01((fill - 1.5) / 3)).Scale(NeonFade2.Value(t, k, level));
        }

        static RGB MusWaterfall(Music m, double t, double nx, double ny, KeySlot k)
        {
            int row = (int)MusRow(ny);
            return Heat(m.HistFlow((int)MusTop - row, nx) * RainbowEmit);
        }

        static RGB MusHeart(Music m, double t, double nx, double ny, KeySlot k)
        {
            double hk = HeartK(k);
            double pulse = m.Pulse(3.5);
            if (hk < 1)
                return new RGB(1, 0.04, 0.16).Scale(KgFade + 0.55 * Math.Max(pulse, m.Level * RainbowSpin));
            // The halo reaches beyond the heart edge by 0.55·Bass and fades over 0.25 units of
            // HeartK, capped at 0.55.
            double halo = C01((1 + 0.55 * m.Bass - hk) / 0.25) * 0.55;
            double wave = OptOn(OMusHeartFull)
                ? MusHeartWaves(m, hk)
                : Math.Exp(-Math.Pow((hk - 1 - m.BeatAge * 2.6) / 0.22, 2)) * Math.Max(0, 1 - m.BeatAge / 1.1);
            return new RGB(1, CcFlashWhite, CcMinSpeed).Scale(Math.Max(halo, wave * RainbowSpin));
        }

        static RGB MusBassSurge(Music m, double t, double nx, double ny, KeySlot k)
        {
            int rows = MusGeo.Current.Rows;
            int row = (int)MusRow(ny);
            // The index is clamped into Hist, so a layout with more rows than history entries
            // reuses the oldest entry.
            double[] bands = m.Hist[Math.Min(m.Hist.Length - 1, Math.Max(0, rows - 1 - row))];
            // Min and Max throw on an empty sequence, so this needs at least one history entry and
            // at least one row. Each entry must hold three bands.
            double[] levels = Enumerable.Range(0, Math.Min(rows, m.Hist.Length))
                .Select(j => (m.Hist[j][0] + m.Hist[j][1] + m.Hist[j][2]) / 3)
                .ToArray();
            double min = levels.Min();
            double max = levels.Max();
            // The +0.12 keeps the divisor positive when every row has the same level.
            double level = C01(((bands[0] + bands[1] + bands[2]) / 3 - min) / (max - min + 0.12) * (0.4 + CcMinSpeed * max) + 0.08 * max);
            if (m.Tune.Wave > 0)
            {
                double rowPos = rows - 1 - row;
                // The beat front climbs the full row count every 0.35 s of beat age.
                double front = m.BeatAge / 0.35 * rows;
                level = Math.Max(level, m.Tune.Wave * Math.Exp(-Math.Pow(front - rowPos, 2) / ComboGap) * Math.Max(0, 1 - m.BeatAge / CcMinSpeed) * (0.55 + KgFade * m.BeatHit));
            }
            return ColorMath.Hsv(0.72 + level * 0.25, 1 - Math.Pow(level, 4) * 0.5, Math.Pow(level, 1.4));
        }

        static RGB MusStarfield(Music m, double t, double nx, double ny, KeySlot k)
        {
            long hx = (long)(nx * 997);
            long hy = (long)(ny * 991);
            double seed = ColorMath.Hash(hx, hy);
            RGB color = RGB.Black;
            // Only keys whose position hash is below 0.35 can twinkle, and those below 0.12 also
            // flash on the pulse. Each key twinkles at its own rate of 1 + 3·seed.
            if (seed < 0.35)
            {
                double level = Math.Pow(Math.Max(0, Math.Sin(t * (1 + seed * 3) + seed * 50)), 8) * (CcFlashWhite + RainbowEmit * m.Treble)
                    + (seed < 0.12 ? m.Pulse(4) * RainbowSpin : 0);
                color = Mx(color, new RGB(0.85, RainbowEmit, 1).Scale(Math.Min(1, level)));
            }
            return color;
        }

        static RGB MusFire(Music m, double t, double nx, double ny, KeySlot k)
        {
            double col = m.Col(nx);
            // This is 0 at row MusTop and 1 at row 0. Flames thin out by up to 40% toward the
            // row-0 end.
            double height = (MusTop - MusRow(ny)) / MusTop;
            double flicker = col > 0.01 ? KgPressT * (ColorMath.Hash((long)(nx * 997), (long)(t * 15)) - 0.5) : 0;
            return Fire(C01((col * 1.15 + flicker - height * 0.95) * 3) * (1 - height * 0.4));
        }

        static ReactiveEffect SoftSpectrumFor(ValueTuple<string, string[]> p)
        {
            ValueTuple<double, double, double>[] st = HsvStops(p.Item2);
            return Mus("柔光频谱·" + p.Item1, (Music m, double t, double nx, double ny, KeySlot k) => SoftBar(st, m, t, nx, ny, k));
        }

        static IEnumerable<ReactiveEffect> MusicFamilyVariants(ValueTuple<string, string[]> p)
        {
            ValueTuple<double, double, double>[] st = HsvStops(p.Item2);
            return new ReactiveEffect[]
            {
                Mus("镜像频谱·" + p.Item1, (Music m, double t, double nx, double ny, KeySlot _) =>
                {
                    // The distance from the horizontal centre is 0 in the middle and 1 at both
                    // edges, so both halves mirror one spectrum.
                    double side = Math.Abs(nx - 0.5) * 2;
                    double lit = BarLit(m.Col(side), ny);
                    return HGrad(st, side * KgRetreat + t * OrbitLead).Scale(lit);
                }),
                Mus("声浪·" + p.Item1, (Music m, double t, double nx, double ny, KeySlot _) =>
                {
                    double amp = CcFade + 0.22 * m.Level + CcFlashWhite * m.Col(nx) + CcHaloHold * m.Pulse(5);
                    double upper = 0.5 + amp * Math.Sin(nx * Tau * 1.4 - t * 3.5);
                    double lower = 0.5 - amp * 0.7 * Math.Sin(nx * Tau * 1.4 - t * 3.5 + RainbowEmit);
                    double width = 0.12 + KgNearWhite * m.Bass;
                    double level = Math.Max(Math.Exp(-Math.Pow((ny - upper) / width, 2)), KgFade * Math.Exp(-Math.Pow((ny - lower) / width, 2)));
                    return HGrad(st, nx * 0.7 - t * 0.08).Scale(level);
                }),
                Mus("律动环绕·" + p.Item1, (Music m, double t, double nx, double ny, KeySlot _) =>
                {
                    // Shifting nx by the MainX offset from the K99 layout keeps the loop aligned
                    // on other layouts. The fold below makes pos 0.5 read the right end of the
                    // spectrum and pos 0 or 1 the left.
                    double pos = LoopPos(nx - (MusGeo.Current.MainX - MusGeo.K99.MainX), ny);
                    double level = 1.05 * Math.Pow(m.Col(1 - Math.Abs(2 * pos - 1)), ComboGap) + 0.35 * m.Pulse(5);
                    return HGrad(st, pos - t * 0.12 + m.BeatN * 0.04).Scale(Math.Min(1, level));
                }),
                Mus("冲击波·" + p.Item1, (Music m, double _, double nx, double ny, KeySlot _) =>
                {
                    var center = MusCenter("冲击波");
                    double dist = Hypot((nx - center.Item1) * 3.2, ny - center.Item2);
                    RGB color = RGB.Black;
                    foreach (var (age, beat, power) in m.Beats)
                    {
                        if (age >= 1.3)
                            continue;
                        // The front expands 3.4 units per second. Beats older than 1.3 s are
                        // skipped because their strength has reached zero. Behind the front, a
                        // glow decays over 0.5 units.
                        double radius = age * 3.4;
                        double strength = (1 - age / 1.3) * (0.5 + 0.5 * power);
                        double level = Math.Exp(-Math.Pow((dist - radius) / 0.28, 2)) * strength
                            + (dist < radius ? Math.Exp(-(radius - dist) / 0.5) * KgNearWhite * strength : 0);
                        color = Mx(color, HGrad(st, beat * 0.13).Scale(level));
                    }
                    return color;
                }),
                Mus("节拍星火·" + p.Item1, (Music m, double t, double nx, double ny, KeySlot _) =>
                {
                    long hx = (long)(nx * 997);
                    long hy = (long)(ny * 991);
                    RGB color = RGB.Black;
                    foreach (var (age, beat, power) in m.Beats.Take(3))
                    {
                        // The hash of key position and beat number picks which keys spark for that
                        // beat. A stronger beat lets more keys pass.
                        if (age < 1.5 && ColorMath.Hash(hx + hy * 31, beat) < 0.14 + 0.35 * power)
                            color = Mx(color, HGrad(st, ColorMath.Hash(hx, hy + beat)).Scale(Math.Exp(-age * 3)));
                    }
                    // The treble sparkle is reseeded 12 times a second.
                    if (ColorMath.Hash(hx * 7 + hy, (long)(t * 12)) < m.Treble * 0.12)
                        color = Mx(color, new RGB(CcMinSpeed, CcMinSpeed, 0.65));
                    return color;
                }),
                Mus("能量核心·" + p.Item1, (Music m, double t, double nx, double ny, KeySlot _) =>
                {
                    var center = MusCenter("能量核心");
                    double dist = Hypot((nx - center.Item1) * 2.6, ny - center.Item2);
                    double radius = 0.12 + 1.1 * m.Bass + CcHaloHold * m.Pulse(6);
                    // The core fills over a third of a distance unit inside the radius. The rim is
                    // a 0.08-wide band at the radius.
                    double fill = C01((radius - dist) * 3);
                    double rim = Math.Exp(-Math.Pow((dist - radius) / 0.08, 2)) * 0.35;
                    return RGB.Lerp(HGrad(st, 0.92 - dist * 0.35 + t * CcMinStart).Scale(fill), new RGB(1, KgRetreat, 1), rim);
                }),
                Mus("音量呼吸·" + p.Item1, (Music m, double t, double nx, double _, KeySlot _) =>
                    HGrad(st, nx * CcMinSpeed + t * 0.04).Scale(Math.Pow(m.Level, RainbowEmit))),
                Mus("频谱彩光·" + p.Item1, (Music m, double t, double nx, double _, KeySlot _) =>
                    HGrad(st, nx * RainbowSpin + t * CcMinStart).Scale(Math.Pow(m.Col(nx), ComboGap))),
                Mus("双向频谱·" + p.Item1, (Music m, double _, double nx, double ny, KeySlot _) =>
                {
                    double dist = Math.Abs(ny - 0.5) * 2;
                    double level = C01((m.Col(nx) * 1.15 - dist) * 4);
                    return HGrad(st, CcMinSpeed - dist * 0.35 + nx * 0.25).Scale(level);
                }),
                Mus("频谱圆环·" + p.Item1, (Music m, double t, double nx, double ny, KeySlot _) =>
                {
                    var center = MusCenter("频谱圆环");
                    double dist = Hypot((nx - center.Item1) * 2.4, ny - center.Item2) / 1.35;
                    return HGrad(st, dist * RainbowSpin - t * 0.05).Scale(Math.Pow(m.Col(dist), 1.3));
                }),
                Mus("底部能量核心·" + p.Item1, (Music m, double t, double nx, double ny, KeySlot _) =>
                {
                    var center = MusCenter("底部能量核心");
                    double dist = Hypot((nx - center.Item1) * 2.6, ny - center.Item2);
                    double radius = 0.25 + 1.6 * m.Bass + CcFlashWhite * m.Pulse(6);
                    double fill = C01((radius - dist) * 3);
                    double rim = Math.Exp(-Math.Pow((dist - radius) / 0.08, 2)) * 0.35;
                    return RGB.Lerp(HGrad(st, 0.92 - dist * CcFlashWhite + t * CcMinStart).Scale(fill), new RGB(1, KgRetreat, 1), rim);
                }),
                Mus("底部频谱圆环·" + p.Item1, (Music m, double t, double nx, double ny, KeySlot _) =>
                {
                    var center = MusCenter("底部频谱圆环");
                    // Distance is capped at 1, so keys far from the centre all read the last
                    // spectrum column.
                    double dist = Math.Min(1, Hypot((nx - center.Item1) * 2.4, ny - center.Item2) / 1.85);
                    return HGrad(st, dist * RainbowSpin - t * 0.05).Scale(Math.Pow(m.Col(dist), 1.3));
                }),
                Mus("节拍涟漪·" + p.Item1, (Music m, double _, double nx, double ny, KeySlot _) =>
                {
                    RGB color = RGB.Black;
                    foreach (var (age, beat, power) in m.Beats)
                    {
                        if (age >= 1.5)
                            continue;
                        // The ripple centre is hashed from the beat number, so each beat keeps the
                        // same centre on every frame of its life.
                        double cx = 0.05 + ColorMath.Hash(beat, 1) * RainbowEmit;
                        double cy = DiagHold + ColorMath.Hash(beat, 2) * RainbowSpin;
                        double level = Math.Exp(-Math.Pow((Hypot((nx - cx) * 3.2, ny - cy) - age * 2.6) / (CcHaloHold * KeyFit.Current.Spread * RippleWidth), 2))
                            * (1 - age / 1.5) * (0.5 + 0.5 * power);
                        color = Mx(color, HGrad(st, ColorMath.Hash(beat, 3)).Scale(level));
                    }
                    return color;
                }),
                Mus("节拍扫光·" + p.Item1, (Music m, double _, double nx, double _, KeySlot _) =>
                {
                    RGB color = HGrad(st, m.BeatN * 0.17).Scale(Math.Min(1, BeatSweep(m.BeatAge, m.BeatN, nx)));
                    if (m.BeatAge < CcHaloHold)
                    {
                        // For the first CcHaloHold seconds of a new beat, the previous beat's
                        // sweep is still drawn and faded out with Smooth, so the two sweeps
                        // crossfade instead of cutting. Only the first match is used.
                        foreach (var (age, beat, _) in m.Beats)
                        {
                            if (beat == m.BeatN - 1)
                            {
                                color = Mx(color, HGrad(st, beat * 0.17).Scale(Math.Min(1, BeatSweep(age, beat, nx)) * (1 - Smooth(0, CcHaloHold, m.BeatAge))));
                                break;
                            }
                        }
                    }
                    return color;
                }),
                Mus("节拍棋盘·" + p.Item1, (Music m, double _, double nx, double ny, KeySlot _) =>
                {
                    int row = (int)MusRow(ny);
                    // The checker has nine columns and pairs rows by two. Its parity flips on
                    // every beat.
                    bool on = ((int)(nx * 9) + row / 2) % 2 == m.BeatN % 2;
                    double hue = m.BeatN * 0.13;
                    if (!on)
                        return RGB.Black;
                    return HGrad(st, hue).Scale(0.25 + KgRetreat * m.Pulse(3));
                }),
            };
        }

        static IEnumerable<ReactiveEffect> LoopWipeVariants(ValueTuple<string, string[]> p)
        {
            ValueTuple<double, double, double>[] st = HsvStops(p.Item2);
            return new ReactiveEffect[]
            {
                Gif("环绕擦除·" + p.Item1, 2.95, (nx, ny, T) => LoopWipe(st, nx, ny, T, 1, 0)),
                Gif("环绕彩擦·" + p.Item1, 2.95, (nx, ny, T) => LoopWipe(st, nx, ny, T, 3, 0)),
                Gif("环绕层擦·" + p.Item1, 2.95, (nx, ny, T) => LoopWipe(st, nx, ny, T, 2, 1.6)),
            };
        }

        static RGB GifTieDye(double nx, double ny, double T)
        {
            // The 2.7 factor on x matches the other effects' horizontal stretch, so distances come
            // out round on the wide board.
            double dx = (nx - 0.5) * 2.7;
            double dy = ny - 0.5;
            // Every T term turns a whole number of times per unit of T, so the frame at T and the
            // frame at T + 1 match.
            double wobble = 0.07 * Math.Sin(nx * 5 + T * Tau) + 0.05 * Math.Sin(ny * 6 - T * Tau * 2);
            return ColorMath.Hsv(Math.Atan2(dy, dx) / Tau + Hypot(dx, dy) * 0.7 + wobble - T, 1, 1);
        }

        static RGB GifMarble(double nx, double ny, double T)
        {
            double wave = nx * 3 + ny * 1.5 + 1.4 * Math.Sin(nx * 3.1 + ny * 4.7 + T * Tau) + RainbowSpin * Math.Sin(nx * 7.3 - ny * 5.1 - T * Tau * 2);
            return RGB.Lerp(ColorMath.Hsv(KgRetreat + 0.12 * Math.Sin(T * Tau + nx * 2), 1, 1), new RGB(0.85, 0.95, 1), Math.Pow(Math.Abs(Math.Sin(wave)), RainbowSpin));
        }

        static RGB GifHologram(double nx, double ny, double T)
        {
            double hue = 0.5 + 0.22 * Math.Sin(nx * 5 + ny * 3 + T * Tau) + KgNearWhite * Math.Sin(nx * 2.3 - ny * 6 - T * Tau * 0.5);
            double band = nx * RainbowSpin + ny * 0.25 - ColorMath.FmodP(T * CcMinSpeed, 1) * 1.8 + 0.4;
            // This is a white streak where band is 0. The factor exp(−40·band²) narrows it to
            // roughly ±0.3.
            return RGB.Lerp(ColorMath.Hsv(hue, 0.55, 1), new RGB(1, 1, 1), Math.Exp(-band * band * 40) * 0.7);
        }

        static RGB GifOilFilm(double nx, double ny, double T)
        {
            double phase = ComboGap + CcFlashWhite * Math.Sin(nx * 3 + T * Tau) * Math.Cos(ny * OrbitPeriod - T * Tau)
                + CcHaloHold * Math.Sin((nx + ny) * 4 + T * Tau * 2) + Hypot((nx - 0.5) * 2.7, ny - 0.5) * KgFade + T * 0.25;
            // This is a cosine palette with channels a third of a cycle apart. Each channel stays
            // between KgPressT and KgPressT + 0.85.
            return new RGB(
                KgPressT + 0.85 * (0.5 + 0.5 * Math.Cos(Tau * phase)),
                KgPressT + 0.85 * (0.5 + 0.5 * Math.Cos(Tau * (phase + 0.33))),
                KgPressT + 0.85 * (0.5 + 0.5 * Math.Cos(Tau * (phase + 0.67))));
        }
}
