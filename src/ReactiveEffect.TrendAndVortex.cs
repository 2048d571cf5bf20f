using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    private static IEnumerable<ReactiveEffect> TrendAll()
    {
        yield return TrendAmb("恶魔之眼", 8, TrendPer((t, u, v, g, _) => TrendFx.DemonEye(t, u, v, g)));
        yield return TrendAmb("恶魔之眼·原版", 8, TrendPer((t, u, v, g, _) => TrendFx.DemonEyeOriginal(t, u, v, g)));
        yield return TrendAmb("极光丝缎", 16, TrendPer((t, u, v, g, _) => TrendFx.AuroraSilk(t, u, v, g)));
        yield return TrendAmb("星云折跃", 14, TrendPer((t, u, v, g, _) => TrendFx.StellarParallax(t, u, v, g)));
        yield return TrendAmb("珊瑚潮汐", 18, TrendPer((t, u, v, g, _) => TrendFx.CoralTide(t, u, v, g)));
        foreach (ReactiveEffect d in CatPawVariants())
        {
            yield return d;
        }
        for (int i = 0; i < TrendFx.StoryPalettes.Length; i++)
        {
            (string name, string[] hex) = TrendFx.StoryPalettes[i];
            RGB[] cols = hex.Select(ColorMath.Hex).ToArray();
            TrendFx.StoryColors p = new(cols[0], cols[1], cols[2], cols[3]);
            // The first story palette gets the bare split-flap name. The recoloured variants below
            // always carry the palette suffix.
            string suffix = i == 0 ? "" : "·" + name;
            yield return TrendAmb("机械翻牌" + suffix, 12, TrendPer((t, u, v, g, _) => TrendFx.SplitFlap(t, u, v, g, p)));
            string tone = "·" + name;
            yield return TrendAmb("恶魔之眼" + tone, 8, TrendPer((t, u, v, g, _) => TrendFx.Recolor(TrendFx.DemonEye(t, u, v, g), p)));
            yield return TrendAmb("极光丝缎" + tone, 16, TrendPer((t, u, v, g, _) => TrendFx.Recolor(TrendFx.AuroraSilk(t, u, v, g), p)));
            yield return TrendAmb("星云折跃" + tone, 14, TrendPer((t, u, v, g, _) => TrendFx.Recolor(TrendFx.StellarParallax(t, u, v, g), p)));
            yield return TrendAmb("珊瑚潮汐" + tone, 18, TrendPer((t, u, v, g, _) => TrendFx.Recolor(TrendFx.CoralTide(t, u, v, g), p)));
        }
        yield return TrendMus("烈焰之眼", 8, TrendPer((t, u, v, g, A) => TrendFx.Eye2(t, u, v, in g, A, null)));
        yield return TrendMus("烈焰之眼·原版", 8, TrendPer((t, u, v, g, A) => TrendFx.Eye(t, u, v, in g, A, null)));
        yield return TrendMus("放射频谱", 16, TrendPer((t, u, v, g, A) => TrendFx.Rays(t, u, v, in g, A, null)));
        foreach ((string name, string[] stops) in Palettes)
        {
            (double, double, double)[] st = HsvStops(stops);
            // The gradient is built once per palette and shared by its three music effects.
            Func<double, RGB> grad = x => LineGrad(st, x);
            TrendFx.Eye2P eye2P = new(grad);
            TrendFx.EyeP eyeP = new(grad);
            TrendFx.RaysP raysP = new(grad);
            yield return TrendMus("烈焰之眼·" + name, 8, TrendPer((t, u, v, g, A) => TrendFx.Eye2(t, u, v, in g, A, eye2P)));
            yield return TrendMus("烈焰之眼·原版·" + name, 8, TrendPer((t, u, v, g, A) => TrendFx.Eye(t, u, v, in g, A, eyeP)));
            yield return TrendMus("放射频谱·" + name, 16, TrendPer((t, u, v, g, A) => TrendFx.Rays(t, u, v, in g, A, raysP)));
        }
        yield return TrendAmb("警灯", 8, TrendPer((t, u, v, g, _) => TrendFx.Police(t, u, v, in g)));
        yield return TrendAmb("光球群", 12, TrendPer((t, u, v, g, _) => TrendFx.Orbs(t, u, v, in g)));
        yield return TrendAmb("积雪", 14, TrendPer((t, u, v, g, _) => TrendFx.Snow(t, u, v, in g)));
        yield return TrendAmb("水彩晕染", 16, TrendPer((t, u, v, g, _) => TrendFx.Watercolor(t, u, v, in g)));
        for (int i = 0; i < TrendFx.FirePals.Length; i++)
        {
            // Copy the loop index, because a for-loop variable is shared across iterations and the
            // lambda would otherwise see its final value.
            int pal = i;
            yield return TrendAmb("烈焰·" + TrendFx.FirePals[i].Item1, 12, TrendPer((t, u, v, g, _) => TrendFx.Flame(t, u, v, in g, pal)));
        }
        yield return TrendAmb("重力弹球", 12, TrendPer((t, u, v, g, _) => TrendFx.Balls(t, u, v, in g)));
        yield return TrendAmb("时空隧道", 10, TrendPer((t, u, v, g, _) => TrendFx.Tunnel(t, u, v, in g)));
        yield return TrendAmb("合成波网格", 8, new TrendFrame((t, lay, U, V, _, o) =>
        {
            TrendFx.G geo = lay.K.g;
            // Each key averages a 3×3 grid of samples spaced a quarter of its width and height
            // apart. Each sample is clamped before summing, so out-of-range values cannot skew the
            // mean.
            for (int k = 0; k < o.Length; k++)
            {
                double r = 0, gr = 0, b = 0;
                double sx = lay.KW[k] * 0.25, sy = lay.KH[k] * 0.25;
                for (int ox = -1; ox <= 1; ox++)
                {
                    for (int oy = -1; oy <= 1; oy++)
                    {
                        RGB c = TrendFx.Clamp01(TrendFx.Synthwave(t, U[k] + (ox * sx), V[k] + (oy * sy), in geo));
                        r += c.R;
                        gr += c.G;
                        b += c.B;
                    }
                }
                o[k] = new RGB(r / 9, gr / 9, b / 9);
            }
        }));
        yield return TrendAmb("Lofi 慢调", 40, TrendPer((t, u, v, g, _) => TrendFx.Lofi(t, u, v, in g)));
    }
    public static bool IsVortex(string name) => name is VortexName or VortexLightName;
    private static EffectOpt OVortexReverse => new("lights.vortex.return", "松手旋回", OptKind.Toggle, "1", 0, 1, 0.05, "",
                null, null, null, "交互");
    private static EffectOpt OVortexClose => new("lights.vortex.close", "吞光时间", OptKind.Range, "1.2", CcFlashWhite, 3,
                DiagHold, "秒", null, null, null, "交互");
    private static EffectOpt OVortexOpen => new("lights.vortex.open", "恢复时间", OptKind.Range, "1", CcFlashWhite, 3, DiagHold, "秒",
                null, null, null, "交互");
    private static EffectOpt OVortexColor => new("lights.vortex.ring", "漩涡颜色", OptKind.Color, "#FFFFFF", 0, 1, 0.05, "",
                null, null, null, "颜色");
    private static EffectOpt[] VortexOpts => new EffectOpt[]
    {
        OVortexReverse,
        OVortexClose,
        OVortexOpen,
        OVortexColor
    };
    private static EffectOpt OVortexLightReverse => new("lights.vortexLight.return", "松手旋回", OptKind.Toggle, "1", 0, 1, 0.05, "",
                null, null, null, "交互");
    private static EffectOpt OVortexLightClose => new("lights.vortexLight.close", "点亮时间", OptKind.Range, "1.2", CcFlashWhite,
                3, DiagHold, "秒", null, null, null, "交互");
    private static EffectOpt OVortexLightOpen => new("lights.vortexLight.open", "恢复时间", OptKind.Range, "1", CcFlashWhite, 3, DiagHold, "秒",
                null, null, null, "交互");
    private static EffectOpt OVortexLightPalette => new("lights.vortexLight.palette", "配色", OptKind.Choice, "1", 0, 1, 0.05, "",
                new[]
                {
                    "单色"
                }.Concat(VortexPalettes).ToArray(), null, null, "颜色");
    private static EffectOpt OVortexLightColor => new("lights.vortexLight.color", "颜色", OptKind.Color, "#3DE0FF", 0, 1, 0.05,
                "", null, ("lights.vortexLight.palette", "0"), null, "颜色");
    private static EffectOpt[] VortexLightOpts => new EffectOpt[]
    {
        OVortexLightReverse,
        OVortexLightClose,
        OVortexLightOpen,
        OVortexLightPalette,
        OVortexLightColor
    };
    private static RGB[] VortexLightStops()
    {
        // Choice 0 is the "单色" entry placed before VortexPalettes, so subtracting 1 maps it to -1,
        // meaning no gradient. A palette name missing from Palettes gives a null Item2, and an
        // empty array is then cached under that name.
        int i = (int)OptNum(OVortexLightPalette) - 1;
        return i < 0 || i >= VortexPalettes.Length
            ? []
            : vortexStops.GetOrAdd(VortexPalettes[i],
                    n => Array.Find(Palettes, p => p.Item1 == n).Item2 is string[] s
                        ? s.Select(ColorMath.Hex).ToArray()
                        : []);
    }
    private static RGB VortexLightColor(double phase, RGB[] stops, RGB mono)
    {
        // Fewer than two stops includes the empty array returned for the single-colour choice, so
        // the mono colour is used.
        if (stops.Length < 2)
        {
            return mono;
        }
        // Only the fractional part of phase is used, so it may be negative or above 1. For
        // example, phase 2.3 with 4 stops gives x = 1.2, so the colour is stops[1] blended 20%
        // toward stops[2]. The modulo wraps the last stop back to the first.
        double x = (phase - Math.Floor(phase)) * stops.Length;
        int i = (int)x;
        double u = x - i;
        RGB a = stops[i], b = stops[(i + 1) % stops.Length];
        return new RGB(a.R + ((b.R - a.R) * u), a.G + ((b.G - a.G) * u), a.B + ((b.B - a.B) * u));
    }
    internal static ReactiveEffect MakeVortex(bool lighting = false)
    {
        // Each thread that renders this effect keeps its own VortexField, so press state is not
        // shared between threads.
        ThreadLocal<VortexField> states = new(() => new VortexField());
        return new ReactiveEffect(lighting ? VortexLightName : VortexName, (double now, IReadOnlyList<Press> ps, ISet<int> held, double speed, KeySlot[] keys) =>
        {
            VortexFrame f = states.Value!.Frame(now, ps, held, speed, keys, lighting);
            // span is at least 1 so the division stays finite. An empty layout uses x0 = 0 and
            // span = 1.
            double x0 = keys.Length == 0 ? 0 : keys.Min(k => k.Cx), span = keys.Length == 0 ? 1 : Math.Max(1, keys.Max(k => k.Cx) - x0);
            // The lighting variant starts from an all-zero frame. The other variant spreads the
            // hue argument from 0 at the leftmost key to 0.7 at the rightmost.
            byte[] frame = lighting ? new byte[384] : Pack(keys, k => ColorMath.Hsv((k.Cx - x0) / span * 0.7, RainbowSpin, 0.65));
            f.Apply(frame, f.Rim);
            return frame;
        });
    }
    internal static ReactiveEffect[] MakeZoneBasics() => [.. ZoneBasicNames.Select((name, mode) =>
    {
        ahr a = new() { mode = mode };
        return new ReactiveEffect(name, a.mhc) { Ambient = true, RenderT = a.mhb };
    })];
    internal static Dictionary<string, string> BaseSrcVals(int pct = 100) => new()
    {
        ["src"] = "0",
        ["pct"] = pct.ToString()
    };
    private static Dictionary<string, string> ColorSrcVals(string c, int pct, [Optional, DefaultParameterValue(0)] int lum, ref aht a)
    {
        Dictionary<string, string> v = new()
        {
            ["src"] = "2",
            ["color"] = c,
            ["pct"] = pct.ToString(),
            ["lum"] = lum.ToString()
        };
        // Tint mode with lum 0 replaces the plain colour source with the dual-tint values at 40. A
        // non-zero lum keeps the colour source.
        if (a.tint && lum == 0)
        {
            v = DualTintVals(c, pct, 40);
        }
        return v;
    }
    internal static byte[] DualLoveFrame(double now, IReadOnlyList<Press> ps, double sp, KeySlot[] L, int layer)
    {
        // An empty layout returns a blank 384-byte frame. OrbitMeteorFrame returns an empty array
        // instead.
        if (L.Length == 0)
        {
            return new byte[384];
        }
        DualFx.Geo g = DualGeo(L);
        // Only presses already at or before now are passed, in ascending time order.
        double[] pt = ps.Select(p => p.T).Where(t => t <= now).OrderBy(t => t).ToArray();
        // The shared love state is created on first use and reused by later frames.
        DualFx.C[] cs = DualFx.Love(g, pt, now, sp, loveState ??= new DualFx.LoveState(), LoveOptNow(), layer);
        return DualPack(L, i => cs[i]);
    }
    internal static byte[] DualRainbowFrame(double now, double sp, KeySlot[] L, Transform tr, double? dy)
    {
        if (L.Length == 0)
        {
            return new byte[384];
        }
        DualFx.Geo g = DualGeo(L);
        // Time wraps every 100000 units before scaling, and reverse negates it.
        double t = (now % 100000) * sp * (tr.Reverse ? -1 : 1);
        DualFx.C[] cs = DualRainbow.Frame(t, g, dy, DualRainbowOpt(), tr.FlipH, tr.FlipV);
        return DualPack(L, i => cs[i]);
    }
    internal static byte[] EcgTrioFrame(double now, double sp, KeySlot[] L, Transform tr, double? dy)
    {
        // Speed is clamped to 0.5..2 and brightness to 0.2..1 before rendering.
        double spd = Math.Min(2, Math.Max(0.5, OptNum(OEcgTrioSpeed)));
        double bri = Math.Min(1, Math.Max(0.2, OptNum(OEcgTrioBright)));
        int ldr = (int)Math.Round(OptNum(OEcgTrioLove));
        RGB[] cols = new RGB[L.Length];
        EcgTrio.Render(now, sp * spd, LoveShowKeys(L), tr.FlipH, tr.FlipV, tr.Reverse, cols, ldr, bri, dy,
                KeyFit.DropOf(L));
        // On layouts with a segment id of this prefix, once the wrapped phase reaches 9.3, key
        // code 4 takes key code 57's colour. This happens only if both keys exist.
        if (L.Any(k => k.ZoneSegmentId?.StartsWith("RIZZ_EX60_LED_", StringComparison.Ordinal) == true)
            && EcgTrio.Wrap((now % 100000) * sp * spd * (tr.Reverse ? -1 : 1)) >= 9.3)
        {
            int half = Array.FindIndex(L, k => k.Code == 4), whl = Array.FindIndex(L, k => k.Code == 57);
            if (half >= 0 && whl >= 0)
            {
                cols[half] = cols[whl];
            }
        }
        return TrendPack(L, cols);
    }
    internal static byte[] EcgTrioBase(double now, double sp, KeySlot[] L, Transform tr) => EcgTrioFrame(now, sp, L, tr, null);
    internal static byte[] OrbitMeteorFrame(double now, double sp, KeySlot[] L, Transform tr)
    {
        if (L.Length == 0)
        {
            return [];
        }
        double minX = L.Min(k => (double)k.Cx), minY = L.Min(k => (double)k.Cy);
        double w = Math.Max(1, L.Max(k => (double)k.Cx) - minX), h = Math.Max(1, L.Max(k => (double)k.Cy) - minY);
        // Clockwise when exactly one of the transform's reverse flag and the meteor reverse option
        // is on. Both on cancel out.
        bool cw = !(tr.Reverse == OptOn(OMeteorReverse));
        double dir = cw ? -1 : 1;
        double t = now % 100000 * sp;
        RGB bs = CustomColor("环绕流星"), mt = OptColor(OMeteorColor);
        // The count is rounded half away from zero and clamped to 1..6, so 2.5 gives 3.
        int cnt = (int)Math.Min(6, Math.Max(1, Math.Round(OptNum(OMeteorCount), MidpointRounding.AwayFromZero))); bool even = OptOn(OMeteorEven);
        // The options are percentages: 10 becomes 0.1. Gap is clamped to 0.02..0.5 and length to
        // 0.04..0.5.
        double gapV = Math.Min(0.5, Math.Max(0.02, OptNum(OMeteorGap) / 100f)), lenV = Math.Min(0.5, Math.Max(0.04, OptNum(OMeteorLen) / 100f));
        double aspect = Math.Floor(w / h * 1e6 + 0.5) / 1e6;
        // A positive axis switches to strip placement. Otherwise keys are placed around a ring
        // using the rounded aspect ratio.
        int axis = OrbitStripAxis(L.Select(k => NormRound(k.Cx, minX, w)).ToArray(), L.Select(k => NormRound(k.Cy, minY, h)).ToArray());
        int n = L.Length;
        return Pack(L, k =>
        {
            double dx = NormRound(k.Cx, minX, w), dy = NormRound(k.Cy, minY, h);
            if (tr.FlipH)
            {
                dx = 1 - dx;
            }
            if (tr.FlipV)
            {
                dy = 1 - dy;
            }
            (double ph, double r) = axis > 0 ? OrbitStripPos(dx, dy, axis, n) : OrbitPos(dx, dy, aspect);
            return OrbitMeteorColor(t, ph, r, dir, bs, mt, cnt, even, gapV, lenV);
        });
    }
    /// <summary>
    /// For example, v = 30, m = 10, s = 40 gives 0.5. Rounding to 6 decimals keeps tiny float
    /// differences from moving keys.
    /// </summary>
    internal static double NormRound(double v, double m, double s) => Math.Floor((v - m) / s * 1e6 + 0.5) / 1e6;
    /// <summary>
    /// For example, 1.23456 becomes 1.2346.
    /// </summary>
    internal static double Round4(double x) => Math.Floor((x * 1e4) + 0.5) / 1e4;
    internal static double ClampOptA(EffectOpt e) => Math.Min(e.Max, Math.Max(e.Min, OptNum(e)));
    internal static double LerpValue(double a, double b, double u) => a + ((b - a) * u);
    internal static double WrapAngle(double a)
    {
        a %= Tau;
        // % keeps the sign of a, so the result is shifted into (-π, π]. For example, 4 rad becomes
        // about -2.283.
        return a > Math.PI ? a - Tau :
            (a < -Math.PI ? a + Tau : a);
    }
    private static double DiagSweep(double age, int n, ref alp a)
    {
        // sw rises from 0 toward 1 with age. Even and odd n move the band in opposite directions.
        double sw = 1 - Math.Exp(-age * 5);
        bool ev = n % 2 == 0;
        double p1 = ev ? (sw * ComboGap) - DiagHold : 1.1 - (sw * ComboGap);
        bool c1 = ev ? a.nx < p1 : a.nx > p1;
        // A Gaussian band of width 0.07 around p1, plus a trail on the side already passed, with
        // the total decaying with age.
        return (Math.Exp(-Math.Pow((a.nx - p1) / 0.07, 2)) + (c1
            ? Math.Exp(-Math.Abs(p1 - a.nx) / 0.25) * KgFade
            : 0)) * Math.Exp(-age * ComboGap);
    }
    /// <summary>
    /// Slot s occupies bytes 3s..3s+2. Out-of-range slots report 0.
    /// </summary>
    internal static int SlotPeak(byte[] f, int s) => s < 0 || (s * 3) + 2 >= f.Length ? 0 : Math.Max(f[s * 3], Math.Max(f[(s * 3) + 1], f[(s * 3) + 2]));
    internal static int BrightestSlot(byte[] f, IEnumerable<int> slots, int fallback)
    {
        int best = fallback;
        double score = -1;
        foreach (int s in slots)
        {
            if (s < 0 || (s * 3) + 2 >= f.Length)
            {
                continue;
            }
            // Rec. 709 luma weights. The strict comparison keeps the earlier slot on ties, and
            // fallback is returned if no slot is in range.
            double L = 0.2126 * f[s * 3] + (0.7152 * f[(s * 3) + 1]) + (0.0722 * f[(s * 3) + 2]);
            if (L > score)
            {
                score = L;
                best = s;
            }
        }
        return best;
    }
    /// <summary>
    /// Non-finite input gives 0. The cast truncates, so 0.5 gives 127.
    /// </summary>
    internal static byte ToByte(double v) => !double.IsFinite(v) ? (byte)0 : (byte)Math.Clamp(v * 255, 0, 255);
    internal static byte[] LampChainFrame(double now, double sp, KeySlot[] L, Transform tr, double? dy)
    {
        return LampChainFx.Frame(now % 100000 * sp * (tr.Reverse ? -1 : 1), L, dy, LampChainOpt());
    }
    internal static byte[] LoveShowFrame(double now, double sp, KeySlot[] L, Transform tr)
    {
        RGB[] rgb = new RGB[L.Length];
        LoveShow.Render(now, sp, LoveShowKeys(L), tr.FlipH, tr.FlipV, tr.Reverse, rgb, KeyFit.DropOf(L));
        return TrendPack(L, rgb);
    }
    internal static byte[] DimBlue(byte[] f)
    {
        // The input frame is cloned, so it is left unchanged. Every third byte from index 2 is
        // scaled to 12%, so 200 becomes 24.
        byte[] d = (byte[])f.Clone();
        for (int i = 2; i < d.Length; i += 3)
        {
            d[i] = (byte)(d[i] * 0.12);
        }
        return d;
    }
    internal static double ClampOptB(EffectOpt o) => Math.Min(o.Max, Math.Max(o.Min, OptNum(o)));
    private static TrendFrame NatureFrame(Func<double, NatureFx.Geo, Func<double, double, (double, double, double)>> mk) => (t, lay, U, V, _, o) =>
    {
        TrendFx.G g = lay.K.g;
        Func<double, double, (double, double, double)> at = mk(t, new NatureFx.Geo(g.x0, g.x1, g.y0, g.y1, g.W, g.H));
        for (int i = 0; i < o.Length; i++)
        {
            (double r, double gr, double b) = at(U[i], V[i]);
            o[i] = TrendFx.Clamp01(new RGB(r, gr, b));
        }
    };
    internal static double ClampOptC(EffectOpt o) => Math.Min(o.Max, Math.Max(o.Min, OptNum(o)));
    internal static double ClampOptD(EffectOpt o) => Math.Min(o.Max, Math.Max(o.Min, OptNum(o)));
    /// <summary>
    /// Rounds to the nearest 0.25, with halves going up. For example, 0.125 gives 0.25 and 0.12
    /// gives 0.
    /// </summary>
    internal static double QuarterRound(double x) => Math.Floor(x * 4 + 0.501) / 4;
}
