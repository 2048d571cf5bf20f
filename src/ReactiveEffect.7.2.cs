/*
 * Defines keyboard lighting effects and the lazily created options that tune them, as render
 * delegates that turn the time, the recent key presses, a speed factor and the key layout `L` into
 * one colour per key through `Pack`. The two key-glow effects rebuild a short list of live presses
 * on every frame and then, for each key, take the strongest contribution over those presses rather
 * than summing them. Each option property creates its `EffectOpt` on first access through `??=`
 * and reuses it after that. `LoveShowKeys` keeps per-layout key descriptors in `loveShowLays` and
 * rebuilds them only when `TrendSig` of the layout changes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    /// <summary>
    /// Four effects are built with `IpiCanvas`, each from a factory that wraps its argument in a
    /// simulation object, and two are built with `IpiAmb` from per-key colour functions; the
    /// lambdas are `static`, so they capture nothing.
    /// </summary>
    static IEnumerable<ReactiveEffect> IpiAll()
    {
        yield return IpiCanvas("侧向扫动", false, static s => new IpiCore.SideSim(s));
        yield return IpiCanvas("硫火余烬", false, static s => new IpiCore.BrimSim(s));
        yield return IpiCanvas("狂欢派对", true, static s => new IpiCore.PartySim(s));
        yield return IpiCanvas("幻彩回廊", true, static s => new IpiCore.PrismSim(s));
        yield return IpiAmb("繁星点点", static (double t, KeySlot k, double _, double _) => IpiCore.Starry(t, k.Slot));
        yield return IpiAmb("极光涟漪", static (double t, KeySlot k, double x, double y) => IpiCore.AuroraRipple(t, k.Slot, x, y));
    }

    /// <summary>
    /// Both the live delegate and `RenderT` feed `f` a time multiplied by the speed `sp`, so the
    /// two rendering paths advance the animation at the same rate.
    /// </summary>
    static ReactiveEffect JwAmb(string name, Func<double, KeySlot, double, double, RGB> f)
        => new(name, (now, ps, held, sp, L) => AnPack(t => t * sp, L, f)) { Ambient = true, RenderT = (r, sp, L, sx) => AnTransform(r * sp, L, sx, f) };

    static IEnumerable<ReactiveEffect> JiangwanAll()
    {
        yield return JwAmb("潮起潮落", static (double t, KeySlot _, double x, double y) => JiangwanCore.Tide(t, x, y));
        yield return JwAmb("移动窗格", static (double t, KeySlot _, double x, double y) => JiangwanCore.Panes(t, x, y));
        yield return JwAmb("正弦曲线", static (double t, KeySlot _, double x, double y) => JiangwanCore.Sine(t, x, y));
        // Unlike its siblings, this effect ignores the key position and colours by the slot number
        // alone.
        yield return JwAmb("斑斓镶嵌", static (double t, KeySlot k, double _, double _) => JiangwanCore.Mosaic(t, k.Slot));
        yield return JwAmb("百花争艳", static (double t, KeySlot _, double x, double y) => JiangwanCore.Flowers(t, x, y));
        yield return JwAmb("移形换影", static (double t, KeySlot _, double x, double y) => JiangwanCore.Phantom(t, x, y));
    }


    // ═══════ 光的颜色 ═══════
    static EffectOpt OKeyGlowColor => _oKeyGlowColor ??= new EffectOpt("lights.keyglow.color", "光的颜色", OptKind.Color, "#5FE6FF", group: "颜色");
    /// <summary>
    /// `KeyGlowFx` clamps the stored value to the same 0 to 2.5 range again, so an out-of-range
    /// saved value still lands inside it.
    /// </summary>
    static EffectOpt OKeyGlowHold => _oKeyGlowHold ??= new EffectOpt("lights.keyglow.hold", "停手后常亮", OptKind.Range, "0.5", 0, 2.5, 0.1, "秒", group: "时间");

    /// <summary>停手后的亮度包络：hold 加上按距离 dn（0..1）推迟的缩退时间内保持满亮，之后在 KgFade 内余弦淡出。</summary>
    static double KeyGlowLife(double age, double dn, double hold = 0.5)
    {
        // `dn` is clamped to 0..1, so the farthest keys wait a full extra `KgRetreat`; the latest
        // possible `end` is therefore `hold + KgRetreat`, which is why `KeyGlowFx` drops presses
        // older than that plus `KgFade`.
        double end = hold + KgRetreat * Math.Min(1, Math.Max(0, dn));
        if (age < end) return 1;
        double f = (age - end) / KgFade;
        // Once `end` has passed, `f` runs from 0 to 1 and the cosine falls from 1 to 0; at `f =
        // 0.5` the brightness is 0.5.
        return f >= 1 ? 0 : 0.5 + 0.5 * Math.Cos(Math.PI * f);
    }

    static EffectOpt OKgRainbowColors
        => (_oKgRainbowColors ??= new EffectOpt("lights.keyglowRainbow.colors", "配色", OptKind.Color, KgRainbowDefault, 2, 8, 0.05, group: "颜色", ver: "1.1.6",
            presets: [("彩虹", KgRainbowDefault), ("冰霓虹", "#1EE6FF,#3264FF,#8A2EFF,#F23CE0"), ("日落", "#FFB347,#FF5E3A,#FF2D95,#8A2EFF"), ("极光", AuroraDefault), ("樱花", "#FFD1E8,#FF7AB8,#FF3D8B")]));
    /// <summary>
    /// Its lower bound `CcHaloHold` and upper bound 3.5 match the clamp applied to `lag` in
    /// `KeyGlowRainbow`.
    /// </summary>
    static EffectOpt OKgRainbowHold => _oKgRainbowHold ??= new EffectOpt("lights.keyglowRainbow.lag", "停手后常亮", OptKind.Range, "1.05", CcHaloHold, 3.5, 0.05, "秒", group: "时间", ver: "1.1.6");

    /// <summary>打字唤醒：每次敲击从键位向外扩散一圈光晕，停手后由近及远渐次熄灭。</summary>
    static ReactiveEffect KeyGlow() => KeyGlowFx("打字唤醒", false);

    /// <summary>彩虹唤醒：每次敲击从触键点扩散对角彩虹光，停手后沿柔边消退。</summary>
    static ReactiveEffect KeyGlowRainbow() => new("彩虹唤醒", (now, ps, held, sp, L) =>
    {
        // Returns all black for no presses or an empty layout, which also keeps the extent loop
        // below from leaving `x0`/`x1` at their sentinel values.
        if (ps.Count == 0 || L.Length == 0) return Pack(L, _ => new RGB(0, 0, 0));
        double x0 = double.MaxValue, x1 = double.MinValue;
        foreach (var k in L) { x0 = Math.Min(x0, k.Rect.Left); x1 = Math.Max(x1, k.Rect.Right); }
        double lag = Math.Min(3.5, Math.Max(CcHaloHold, OptNum(OKgRainbowHold)));
        double[] st = OptStops(OKgRainbowColors);
        // `W` is at least 1 to avoid dividing by zero. The wave front moves 0.95 layout widths per
        // second times `sp`; for W=400 and sp=1, v=380 and edge=28.
        double W = Math.Max(1, x1 - x0), v = 0.95 * W * sp, edge = 0.07 * W;
        var src = new List<(double X, double Y, double Age, int Slot)>();
        foreach (var p in ps)
        {
            double age = now - p.T;
            // Presses with a future timestamp (negative age) are skipped, and a press is kept only
            // while its age is below `lag + 2.2/sp`.
            if (age >= 0 && age < lag + 2.2 / sp) src.Add((p.X, p.Y, age, p.Slot));
        }
        if (src.Count == 0) return Pack(L, _ => new RGB(0, 0, 0));
        return Pack(L, k =>
        {
            // C# `%` keeps the sign, so the second `+1 ... % 1` maps a negative hue into [0,1);
            // for example -0.3 becomes 0.7.
            double hue = ((0.62 - RainbowSpin * (k.Cx - x0) / W + now * CcHaloOmega) % 1 + 1) % 1, power = 0, bestL = 0, nearW = 0;
            foreach (var q in src)
            {
                double r = Math.Sqrt(Math.Pow(k.Cx - q.X, 2) + Math.Pow(k.Cy - q.Y, 2));
                // The front sits at `Age*v`, and `out_` ramps from 0 to 1 across the edge band.
                // With v=380, edge=28 and r=100, age 0.2 gives (76-100+19.6)/28 < 0, so 0, and age
                // 0.3 gives about 1.2, clamped to 1.
                double out_ = Math.Min(1, Math.Max(0, (q.Age * v - r + edge * 0.7) / edge));
                double li = out_ * out_ * (3 - 2 * out_); // smoothstep
                // `r/v` is the moment the front reached this key, so the retreat for this key is
                // timed from its own arrival.
                double alife = li * Retreat(q.Age, r / v, lag: lag);
                // Taking the maximum lets overlapping presses stay at or below the level of a
                // single press instead of stacking.
                power = Math.Max(power, alife);
                // Only presses younger than `CcHaloMin` add a Gaussian white halo with sigma
                // 0.11·W, fading linearly with age.
                if (q.Age < CcHaloMin) nearW = Math.Max(nearW, Math.Exp(-(r * r) / (2 * 0.11 * 0.11 * W * W)) * (1 - q.Age / CcHaloMin) * li);
                // The pressed key itself flashes at 0.55 and falls linearly to 0 over `KgPressT`.
                if (q.Slot == k.Slot && q.Age < KgPressT) bestL = Math.Max(bestL, 0.55 * (1 - q.Age / KgPressT));
            }
            // Near-zero power is forced to pure black so faint residues do not linger.
            if (power <= 0.002) return new RGB(0, 0, 0);
            double glow = Math.Min(1, power * (CcBase + 0.15 * nearW)), light = Math.Min(1, Math.Max(Math.Max(bestL, CcNearWhite * nearW), RainbowVision * power));
            var c = ColorMath.Hsv(hue, 1, 1);
            // The hue is first pushed toward white by `light`, then the whole colour is dimmed by
            // `glow`.
            return new RGB(c.R + (1 - c.R) * light, c.G + (1 - c.G) * light, c.B + (1 - c.B) * light).Scale(glow);
        });
    });

    /// <summary>打字唤醒核心：单色或对角彩虹着色，近处叠加白芒，被按下的键自身闪亮。</summary>
    static ReactiveEffect KeyGlowFx(string name, bool rainbow) => new(name, (now, ps, held, sp, L) =>
    {
        RGB c = OptColor(OKeyGlowColor);
        double hold = Math.Min(2.5, Math.Max(0, OptNum(OKeyGlowHold)));
        if (ps.Count == 0 || L.Length == 0) return Pack(L, _ => new RGB(0, 0, 0));
        double x0 = double.MaxValue, x1 = double.MinValue, y0 = double.MaxValue, y1 = double.MinValue;
        foreach (var k in L)
        {
            x0 = Math.Min(x0, k.Rect.Left); x1 = Math.Max(x1, k.Rect.Right);
            y0 = Math.Min(y0, k.Rect.Top); y1 = Math.Max(y1, k.Rect.Bottom);
        }
        // `hh` is kept at least 1 so that a single-row layout does not divide by zero in the
        // rainbow retreat distance.
        double W = Math.Max(1, x1 - x0), edge = KgSoftEdge * W, near = 0.11 * W;
        double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2, hw = W / 2, hh = Math.Max(1, (y1 - y0) / 2);
        var src = new List<(double X, double Y, double Life, double LifeMax, double Age, int Slot)>();
        foreach (var p in ps)
        {
            double age = now - p.T;
            if (age < 0 || age >= hold + KgRetreat + KgFade) continue; // 淡出后置黑
            // The ring radius starts at 0.7·edge and grows by W·sp/0.7 per second, about 1.43
            // layout widths per second at sp=1.
            src.Add((p.X, p.Y, edge * 0.7 + W * age * sp / 0.7, 1d, age, p.Slot));
        }
        if (src.Count == 0) return Pack(L, _ => new RGB(0, 0, 0));
        return Pack(L, k =>
        {
            double power = 0, wave = 0, bestL = 0; // 各脉光晕峰值/近脉白芒/按键闪
            foreach (var q in src)
            {
                double dist = Math.Sqrt(Math.Pow(k.Cx - q.X, 2) + Math.Pow(k.Cy - q.Y, 2));
                // `r` is 0 where `dist` equals the ring radius and reaches 1 one `edge` inside it,
                // giving a soft leading edge.
                double r = Math.Min(1, Math.Max(0, (q.Life - dist) / edge));
                double envelope = r * r * (3 - 2 * r);
                // The retreat delay differs by mode. In rainbow mode it is the mean of the
                // normalised x and y offsets from the layout centre, so the centre goes dark first
                // and the corners last. Otherwise it is the distance to the press over W, so keys
                // near the press go dark first.
                power = Math.Max(power, envelope * KeyGlowLife(q.Age, rainbow ? (Math.Abs(k.Cx - cx) / hw + Math.Abs(k.Cy - cy) / hh) / 2 : dist / W, hold));
                if (q.Age < CcHaloMin) wave = Math.Max(wave, Math.Exp(-(dist * dist) / (2 * near * near)) * (1 - q.Age / CcHaloMin) * envelope);
                if (q.Slot == k.Slot && q.Age < KgPressT) bestL = Math.Max(bestL, 0.55 * (1 - q.Age / KgPressT)); // 自身键按下亮
            }
            if (power <= 0.002) return new RGB(0, 0, 0);
            double glow = Math.Min(1, power * (KgBase + 0.12 * wave));
            double light = Math.Min(1, Math.Max(bestL, KgNearWhite * wave));
            // In rainbow mode the hue follows the key's x position and drifts by 0.04 of a turn
            // per second.
            RGB col = rainbow ? ColorMath.Hsv(((0.62 - RainbowSpin * (k.Cx - x0) / W + now * 0.04) % 1 + 1) % 1, 1, 1) : c;
            return new RGB(col.R + (1 - col.R) * light, col.G + (1 - col.G) * light, col.B + (1 - col.B) * light).Scale(glow);
        });
    });

    static LoveShow.Key[] LoveShowKeys(KeySlot[] L)
    {
        var sig = TrendSig(L);
        // A cached entry is reused only while its stored signature matches the current layout
        // signature.
        if (loveShowLays.TryGetValue(L, out var lay) && lay.Sig == sig) return lay.K;
        var xs = L.Select(k => (double)k.Rect.Width).OrderBy(x => x).ToArray();
        // The unit `u` is 1.03 times the median key width, at least 1, and 32·1.03 for an empty
        // layout. Widths [30, 32, 64] give a median of 32 and u = 32.96.
        double u = Math.Max(1, (xs.Length == 0 ? 32 : xs[xs.Length / 2]) * 1.03);
        var ks = L.Select(k =>
        {
            var t = new LoveShow.Key(Center(k.Slot), ClipRect(k.Rect, u));
            // Key kinds other than those listed get weight 1.0, and slot -1 gets speed 0.45
            // instead of 1.0.
            double w = k.Kind switch { ShowKey.Function => 0.32, ShowKey.Special => 0.17, ShowKey.Nav => 0.36, ShowKey.NumPad => 0.55, ShowKey.ArrowPad => 0.34, _ => 1.0 };
            double s = k.Slot == -1 ? 0.45 : 1.0;
            return t with { Weight = w, Speed = s };
        }).ToArray();
        // `AddOrUpdate` replaces a stale entry for the same layout, so the cache keeps one entry
        // per layout key.
        loveShowLays.AddOrUpdate(L, new() { Sig = sig, K = ks });
        return ks;
    }

    // ═══════ 自然氛围：雪/雨/森林/蓝色海浪/代码雨 ═══════
    static EffectOpt ONatSnowSpeed => _oNatSnowSpeed ??= new EffectOpt("lights.nature.snow.speed", "速度", OptKind.Range, "1", CcFlashWhite, 2, 0.1, "倍", group: "时间");
    /// <summary>
    /// All speed and amount ranges here share the lower bound `CcFlashWhite` and the upper bound 2,
    /// and the toggles default to "1".
    /// </summary>
    static EffectOpt ONatSnowDens => _oNatSnowDens ??= new EffectOpt("lights.nature.snow.dens", "雪量", OptKind.Range, "1", CcFlashWhite, 2, 0.1, "倍", group: "雪花");
    static EffectOpt ONatSnowPile => _oNatSnowPile ??= new EffectOpt("lights.nature.snow.pile", "积雪", OptKind.Toggle, "1", group: "雪花");
    static EffectOpt ONatRainSpeed => _oNatRainSpeed ??= new EffectOpt("lights.nature.rain.speed", "速度", OptKind.Range, "1", CcFlashWhite, 2, 0.1, "倍", group: "时间");
    static EffectOpt ONatRainDens => _oNatRainDens ??= new EffectOpt("lights.nature.rain.dens", "雨量", OptKind.Range, "1", CcFlashWhite, 2, 0.1, "倍", group: "雨");
    static EffectOpt ONatRainBolt => _oNatRainBolt ??= new EffectOpt("lights.nature.rain.bolt", "远处闪电", OptKind.Toggle, "1", group: "雨");
    static EffectOpt ONatForestSpeed => _oNatForestSpeed ??= new EffectOpt("lights.nature.forest.speed", "速度", OptKind.Range, "1", CcFlashWhite, 2, 0.1, "倍", group: "时间");
    static EffectOpt ONatForestFly => _oNatForestFly ??= new EffectOpt("lights.nature.forest.fly", "萤火虫数量", OptKind.Range, "1", CcFlashWhite, 2, 0.1, "倍", group: "林间");
    static EffectOpt ONatForestSun => _oNatForestSun ??= new EffectOpt("lights.nature.forest.sun", "斜阳光斑", OptKind.Toggle, "1", group: "林间");
    static EffectOpt ONatOceanSpeed => _oNatOceanSpeed ??= new EffectOpt("lights.nature.ocean.speed", "速度", OptKind.Range, "1", CcFlashWhite, 2, 0.1, "倍", group: "时间");
    static EffectOpt ONatOceanFoam => _oNatOceanFoam ??= new EffectOpt("lights.nature.ocean.foam", "白沫", OptKind.Range, "1", 0, 1.5, 0.1, "倍", group: "海浪");
    static EffectOpt ONatCodeSpeed => _oNatCodeSpeed ??= new EffectOpt("lights.nature.code.speed", "速度", OptKind.Range, "1", CcFlashWhite, 2, 0.1, "倍", group: "时间");
    static EffectOpt ONatCodeDens => _oNatCodeDens ??= new EffectOpt("lights.nature.code.dens", "密度", OptKind.Range, "1", CcFlashWhite, 2, 0.1, "倍", group: "代码雨");
    static EffectOpt ONatCodeTrail => _oNatCodeTrail ??= new EffectOpt("lights.nature.code.trail", "拖尾长度", OptKind.Range, "1", 0.5, 2, 0.1, "倍", group: "代码雨");

    static IEnumerable<ReactiveEffect> NatureAll()
    {
        // The options are read inside each lambda on every call, so changed settings take effect
        // without rebuilding the effect; the time is scaled by the speed option before it reaches
        // `NatureFx`.
        yield return TrendAmb("夜雪", 1e6, cvh((double t, NatureFx.Geo g) => NatureFx.Snow(t * cvg(ONatSnowSpeed), g, cvg(ONatSnowDens), OptOn(ONatSnowPile))));
        yield return TrendAmb("细雨", 1e6, cvh((double t, NatureFx.Geo g) => NatureFx.Rain(t * cvg(ONatRainSpeed), g, cvg(ONatRainDens), OptOn(ONatRainBolt))));
        yield return TrendAmb("森林", 1e6, cvh((double t, NatureFx.Geo g) => NatureFx.Forest(t * cvg(ONatForestSpeed), g, cvg(ONatForestFly), OptOn(ONatForestSun))));
        yield return TrendAmb("蓝色海浪", 1e6, cvh((double t, NatureFx.Geo g) => NatureFx.Ocean(t * cvg(ONatOceanSpeed), g, cvg(ONatOceanFoam))));
        yield return TrendAmb("绿色代码雨", 1e6, cvh((double t, NatureFx.Geo g) => NatureFx.Code(t * cvg(ONatCodeSpeed), g, cvg(ONatCodeDens), cvg(ONatCodeTrail))));
    }

    /// <summary>
    /// The three arrays are each built from the same `RainyFx.Ids` sequence, so one index selects
    /// the speed, direction and colour mode for the same effect, and each key embeds its id.
    /// </summary>
    static EffectOpt[] ORainySpeed => _oRainySpeed ??= RainyFx.Ids.Select(id => new EffectOpt("lights.rainy." + id + ".speed", "速度", OptKind.Range, "1", CcFlashWhite, 2, 0.1, "倍", group: "时间")).ToArray();
    /// <summary>
    /// The default "0" selects the first of the two listed choices.
    /// </summary>
    static EffectOpt[] ORainyDir => _oRainyDir ??= RainyFx.Ids.Select(id => new EffectOpt("lights.rainy." + id + ".dir", "方向", OptKind.Choice, "0", 0, 1, 0.05, "", ["正向", "反向"], null, null, "时间")).ToArray();
    static EffectOpt[] ORainyCMode => _oRainyCMode ??= RainyFx.Ids.Select(id => new EffectOpt("lights.rainy." + id + ".cmode", "颜色模式", OptKind.Choice, "0", 0, 1, 0.05, "", ["单色", "彩色"], subs: ["用下面选的颜色", "换成彩虹色"], group: "颜色")).ToArray();
}
