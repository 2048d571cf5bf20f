using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery
{
sealed public partial class ReactiveEffect
{
/// <summary>
/// Each option is built on first read and kept in its backing field, so every later read returns
/// the same instance.
/// </summary>
private static ReactiveEffect.EffectOpt OChargeColor
{
get
{
// Tied to lights.charge.pal at value "0", the same key/value pairing the jelly and popcorn colours
// use with their mode switches.
if (_oChargeColor == null) _oChargeColor = new ReactiveEffect.EffectOpt("lights.charge.color", "颜色", ReactiveEffect.OptKind.Color, "#1F57FF", 0.0, 1.0, 0.05, "", null, ("lights.charge.pal", "0"), null, "颜色");
return _oChargeColor;
}
}
private static ReactiveEffect.EffectOpt OChargeHold
{
get
{
return _oChargeHold ?? (_oChargeHold = new ReactiveEffect.EffectOpt("lights.charge.maxHold", "最长蓄力", ReactiveEffect.OptKind.Range, "2.2", 0.5, 3.0, DiagHold, "秒", null, null, null, "时间"));
}
}
private static ReactiveEffect.EffectOpt OChargeSize
{
get
{
return _oChargeSize ?? (_oChargeSize = new ReactiveEffect.EffectOpt("lights.charge.size", "爆炸大小", ReactiveEffect.OptKind.Range, "1", 0.5, 2.0, 0.05, "倍", null, null, null, "效果"));
}
}
private static ReactiveEffect.EffectOpt OSplashColor
{
get
{
return _oSplashColor ?? (_oSplashColor = new ReactiveEffect.EffectOpt("lights.splash.color", "水的颜色", ReactiveEffect.OptKind.Color, "#24C7FF", 0.0, 1.0, 0.05, "", null, null, null, "颜色"));
}
}
private static ReactiveEffect.EffectOpt OSplashDrops
{
get
{
return _oSplashDrops ?? (_oSplashDrops = new ReactiveEffect.EffectOpt("lights.splash.drops", "水珠数", ReactiveEffect.OptKind.Range, "4", 1.0, 6.0, 1.0, "颗", null, null, null, "效果"));
}
}
private static ReactiveEffect.EffectOpt OIgniteColors
{
get
{
if (_oIgniteColors == null) {
// Fx4List passes this option to NormColorList, so Min and Max of 3 are the bounds that call
// receives for this list.
_oIgniteColors = new ReactiveEffect.EffectOpt("lights.ignite.colors", "火焰配色", ReactiveEffect.OptKind.ColorList, Fx4IgniteDefault, 3.0, 3.0, 0.05, "", null, null, null, "颜色", new[]
{
("原版", Fx4IgniteDefault),
("蓝火", "#C8F0FF,#2D7DFF,#0B1A6B"),
("绿火", "#E6FF9A,#3BE85A,#0A4A12"),
});
}
return _oIgniteColors;
}
}
private static ReactiveEffect.EffectOpt OIgniteGen
{
get
{
return _oIgniteGen ?? (_oIgniteGen = new ReactiveEffect.EffectOpt("lights.ignite.gen", "蔓延代数", ReactiveEffect.OptKind.Range, "3", 1.0, 5.0, 1.0, "代", null, null, null, "效果"));
}
}
private static ReactiveEffect.EffectOpt OJellyMode
{
get
{
// Value "1" is the only one Fx4ModeCol treats as "use the picked colour"; the second description
// matches that value.
if (_oJellyMode == null) _oJellyMode = new ReactiveEffect.EffectOpt("lights.jelly.cmode", "配色", ReactiveEffect.OptKind.Choice, "0", 0.0, 1.0, 0.05, "", Fx4ModeChoices, null, new[] { "草莓粉和葡萄紫之间来回", "一直用你选的颜色，亮暗起伏照旧" }, "颜色");
return _oJellyMode;
}
}
private static ReactiveEffect.EffectOpt OJellyColor
{
get
{
return _oJellyColor ?? (_oJellyColor = new ReactiveEffect.EffectOpt("lights.jelly.color", "选颜色", ReactiveEffect.OptKind.Color, "#FF4785", 0.0, 1.0, 0.05, "", null, ("lights.jelly.cmode", "1"), null, "颜色"));
}
}
private static ReactiveEffect.EffectOpt OJellyRadius
{
get
{
return _oJellyRadius ?? (_oJellyRadius = new ReactiveEffect.EffectOpt("lights.jelly.radius", "范围", ReactiveEffect.OptKind.Range, "1", 0.5, 2.0, 0.05, "倍", null, null, null, "效果"));
}
}
private static ReactiveEffect.EffectOpt OJellyBounces
{
get
{
return _oJellyBounces ?? (_oJellyBounces = new ReactiveEffect.EffectOpt("lights.jelly.bounces", "弹跳次数", ReactiveEffect.OptKind.Range, "4", 1.0, 5.0, 1.0, "次", null, null, null, "效果"));
}
}
private static ReactiveEffect.EffectOpt ORingColors
{
get
{
if (_oRingColors == null) {
_oRingColors = new ReactiveEffect.EffectOpt("lights.ringarc.colors", "配色", ReactiveEffect.OptKind.ColorList, Fx4RingDefault, 2.0, 8.0, 0.05, "", null, null, null, "颜色", new[]
{
("原版", Fx4RingDefault),
("彩虹", "#FF3030,#FFB000,#30E060,#20B0FF,#A040FF"),
("日落", "#FFB347,#FF5E3A,#FF2D95,#8A2EFF"),
("极光", AuroraDefault),
});
}
return _oRingColors;
}
}
private static ReactiveEffect.EffectOpt ORingTurns
{
get
{
return _oRingTurns ?? (_oRingTurns = new ReactiveEffect.EffectOpt("lights.ringarc.turns", "圈数", ReactiveEffect.OptKind.Range, "1.5", 0.5, 3.0, DiagHold, "圈", null, null, null, "效果"));
}
}
private static ReactiveEffect.EffectOpt OPopMode
{
get
{
if (_oPopMode == null) _oPopMode = new ReactiveEffect.EffectOpt("lights.popcorn.cmode", "配色", ReactiveEffect.OptKind.Choice, "0", 0.0, 1.0, 0.05, "", Fx4ModeChoices, null, new[] { "每一代从奶白往焦糖色走一点", "用你选的颜色，每一代深一点" }, "颜色");
return _oPopMode;
}
}
private static ReactiveEffect.EffectOpt OPopColor
{
get
{
return _oPopColor ?? (_oPopColor = new ReactiveEffect.EffectOpt("lights.popcorn.color", "选颜色", ReactiveEffect.OptKind.Color, "#FFCC57", 0.0, 1.0, 0.05, "", null, ("lights.popcorn.cmode", "1"), null, "颜色"));
}
}
private static ReactiveEffect.EffectOpt OPopGen
{
get
{
return _oPopGen ?? (_oPopGen = new ReactiveEffect.EffectOpt("lights.popcorn.gen", "链式代数", ReactiveEffect.OptKind.Range, "3", 1.0, 5.0, 1.0, "代", null, null, null, "效果"));
}
}
private static ReactiveEffect.EffectOpt OWarpColors
{
get
{
if (_oWarpColors == null) {
_oWarpColors = new ReactiveEffect.EffectOpt("lights.warp.colors", "底纹配色", ReactiveEffect.OptKind.ColorList, Fx4WarpDefault, 3.0, 3.0, 0.05, "", null, null, null, "颜色", new[]
{
("原版", Fx4WarpDefault),
("深海", "#04163A,#0A5C7A,#7FD8FF"),
("暮光", "#2A0A3A,#5A1E4A,#FF9AD0"),
("森林", "#06200F,#1E4A2A,#9CFFB0"),
});
}
return _oWarpColors;
}
}
private static ReactiveEffect.EffectOpt OWarpBg
{
get
{
return _oWarpBg ?? (_oWarpBg = new ReactiveEffect.EffectOpt("lights.warp.bg", "底纹亮度", ReactiveEffect.OptKind.Range, "0.33", 0.0, 1.0, 0.01, "", null, null, null, "效果"));
}
}
private static ReactiveEffect.EffectOpt OWarpTwist
{
get
{
return _oWarpTwist ?? (_oWarpTwist = new ReactiveEffect.EffectOpt("lights.warp.twist", "扭曲强度", ReactiveEffect.OptKind.Range, "1", 0.5, 2.0, 0.05, "倍", null, null, null, "效果"));
}
}
/// <summary>
/// The effects listing ORippleWidth are exactly the ones whose case in Fx4Params sets RingWidth;
/// keep the two in step. That one option is shared, so changing it affects every effect that lists
/// it.
/// </summary>
private static IEnumerable<(string, ReactiveEffect.EffectOpt[])> Fx4Opts()
{
return new[]
{
("冰裂纹", new[] { OIceColor, OIceLen, OIceMelt }),
("声纳", new[] { ORippleWidth, OSonarColor, OSonarBounce }),
("多米诺", new[] { ODominoMode, ODominoColor, ODominoRows }),
("蓄力爆发", new[] { ORippleWidth, OChargePal, OChargeColor, OChargeHold, OChargeSize }),
("水花", new[] { ORippleWidth, OSplashColor, OSplashDrops }),
("点燃", new[] { OIgniteColors, OIgniteGen }),
("果冻", new[] { ORippleWidth, OJellyMode, OJellyColor, OJellyRadius, OJellyBounces }),
("色环", new[] { ORippleWidth, ORingColors, ORingTurns }),
("爆米花", new[] { OPopMode, OPopColor, OPopGen }),
("时空扭曲", new[] { ORippleWidth, OWarpColors, OWarpBg, OWarpTwist }),
};
}
// 色选项：取默认值 → null（沿用效果自带色），否则 → 选定色
private static RGB? Fx4Col(ReactiveEffect.EffectOpt o)
{
// The comparison ignores case, so "#1f57ff" counts as the default. Picking exactly the default
// colour therefore keeps the effect's built-in colour.
if (!string.Equals(OptValue(o), o.Def, StringComparison.OrdinalIgnoreCase)) return OptColor(o);
return null;
}
// "开关+色"组：开关关 → null（沿用效果自带色），开 → 选定色
private static RGB? Fx4ModeCol(ReactiveEffect.EffectOpt mode, ReactiveEffect.EffectOpt col)
{
// Only the exact string "1" enables the custom colour; any other value, null included, gives null.
return OptValue(mode) == "1" ? OptColor(col) : null;
}
// 数值参数：经 OptNum 取值再夹进合法范围
private static double Fx4Num(ReactiveEffect.EffectOpt o)
{
// Math.Clamp throws when Min is greater than Max, so every numeric option must keep Min <= Max.
return Math.Clamp(OptNum(o), o.Min, o.Max);
}
// 列表参数：默认项 = null（沿用效果自带列表），否则自定义串转色表
private static RGB[] Fx4List(ReactiveEffect.EffectOpt o)
{
string c = OptValue(o);
if (string.Equals(c, o.Def, StringComparison.OrdinalIgnoreCase)) return null;
// Parsing runs once per distinct string, and later calls reuse the cached array. If NormColorList
// returns null, the effect falls back to its own list, the same as with the default.
return fx4Lists.GetOrAdd(c, s =>
{
var l = NormColorList(s, o);
return l == null ? null : l.Split(',').Select(ColorMath.Hex).ToArray();
});
}
// 蓄力渐变方案：序号越界 → null，否则 → 方案停点色表
private static RGB[] ChargePalStops()
{
// The cast truncates, so 2.9 becomes 2. The setting is 1-based: 0 or anything above n means no
// palette. For example, 2 selects ChargePals[1].
int i = (int)OptNum(OChargePal), n = ChargePals.Length;
if (i < 1 || i > n) return null;
string key = ChargePals[i - 1];
return chargePalStops.GetOrAdd(key, nm =>
{
// Array.Find returns a default tuple when no name matches, so Item2 is null and the result is
// null. A palette with fewer than 2 stops also gives null.
var st = Array.Find(Palettes, p => p.Item1 == nm).Item2;
return st != null && st.Length >= 2 ? st.Select(ColorMath.Hex).ToArray() : null;
});
}
/// <summary>把可配色/参数灌进效果实例。</summary>
private static void Fx4Params(Fx4.Fx f)
{
// Settings are read at call time. Effect types without a case here are left untouched.
switch (f)
{
case Fx4.Ice x:
x.Col = Fx4Col(OIceColor); x.Len = Fx4Num(OIceLen); x.Melt = Fx4Num(OIceMelt); break;
case Fx4.Sonar x:
// Math.Round rounds halves to even: 3.5 becomes 4 but 2.5 becomes 2.
x.RingWidth = RippleWidth; x.Col = Fx4Col(OSonarColor); x.Bounce = (int)Math.Round(Fx4Num(OSonarBounce)); break;
case Fx4.Domino x:
// Rows is 1 only for the exact string "1"; any other value gives 0.
x.Col = Fx4ModeCol(ODominoMode, ODominoColor); x.Rows = OptValue(ODominoRows) == "1" ? 1 : 0; break;
case Fx4.Charge x:
x.RingWidth = RippleWidth; x.Col = Fx4Col(OChargeColor); x.Pal = ChargePalStops();
x.MaxHold = Fx4Num(OChargeHold); x.Size = Fx4Num(OChargeSize); break;
case Fx4.Splash x:
x.RingWidth = RippleWidth; x.Col = Fx4Col(OSplashColor); x.Drops = (int)Math.Round(Fx4Num(OSplashDrops)); break;
case Fx4.Ignite x:
x.Cols = Fx4List(OIgniteColors); x.Gen = (int)Math.Round(Fx4Num(OIgniteGen)); break;
case Fx4.Wobble x:
// Bounces is rounded but stays a double, unlike the int counts in the other cases.
x.RingWidth = RippleWidth; x.Col = Fx4ModeCol(OJellyMode, OJellyColor); x.Radius = Fx4Num(OJellyRadius); x.Bounces = Math.Round(Fx4Num(OJellyBounces)); break;
case Fx4.RingArc x:
x.RingWidth = RippleWidth; x.Cols = Fx4List(ORingColors); x.Turns = Fx4Num(ORingTurns); break;
case Fx4.Popcorn x:
x.Col = Fx4ModeCol(OPopMode, OPopColor); x.Gen = (int)Math.Round(Fx4Num(OPopGen)); break;
case Fx4.Warp x:
x.RingWidth = RippleWidth; x.Cols = Fx4List(OWarpColors); x.Bg = Fx4Num(OWarpBg); x.Twist = Fx4Num(OWarpTwist); break;
}
}
private static IEnumerable<ReactiveEffect> Fx4All()
{
foreach (var (fxName, _, mk) in Fx4.All)
{
// Each render lambda captures its own name and factory, and Fx4Render receives both on every
// frame.
var name = fxName; var make = mk;
yield return new ReactiveEffect(name, (now, ps, held, sp, L) => Fx4Render(name, make, now, ps, held, sp, L));
}
}
/// <summary>
/// Only 时空扭曲 is treated as having no overlay.
/// </summary>
private static bool Fx4NoOverlay(string n) => n == "时空扭曲";

/// <summary>是否为不叠底纹的效果名（纯叠加灯效，以及需要按键的 Agent 效果）。</summary>
public static bool NoBaseOverlay(string n) =>
    n == "一触即发" || n == "猫爪偷键"
    || (n != null && n.StartsWith("猫爪偷键·", StringComparison.Ordinal))
    || (n != null && n.StartsWith("Agent:", StringComparison.Ordinal) && AgentFxStore.NeedsKeys(n));

/// <summary>
/// The key-press delegate always returns default. Ambient frames come from RenderT, which the
/// LoveRenderer draws from time, speed, layout and transform.
/// </summary>
private static ReactiveEffect LoveAmb(string name, Func<double, LoveFx.P, RGB> f)
{
    var r = new LoveRenderer { f = f, name = name };
    return new ReactiveEffect(name, r.Render)
    {
        Ambient = true,
        RenderT = r.RenderT,
    };
}
private static IEnumerable<ReactiveEffect> LoveAll()
{
    yield return LoveAmb("心动告白", LoveFx.Confess);
    yield return LoveAmb("心电告白", LoveFx.Ecg);
    yield return LoveAmb("心愿汇聚", LoveFx.Gather);
    yield return LoveAmb("双心相印", LoveFx.Pair);
    yield return LoveAmb("霓虹之心", LoveFx.Neon);
}
private static ReactiveEffect.EffectOpt OHotStaffSpeed
{
get
{
return _oHotStaffSpeed ?? (_oHotStaffSpeed = new ReactiveEffect.EffectOpt("lights.hot.staff.speed", "速度", ReactiveEffect.OptKind.Range, "1", CcFlashWhite, 2.0, DiagHold, "倍", null, null, null, "时间"));
}
}
private static ReactiveEffect.EffectOpt OHotStaffGain
{
get
{
return _oHotStaffGain ?? (_oHotStaffGain = new ReactiveEffect.EffectOpt("lights.hot.staff.gain", "金光强度", ReactiveEffect.OptKind.Range, "1", 0.4, 1.5, DiagHold, "倍", null, null, null, "金光"));
}
}
private static ReactiveEffect.EffectOpt OHotStaffEyes
{
get
{
return _oHotStaffEyes ?? (_oHotStaffEyes = new ReactiveEffect.EffectOpt("lights.hot.staff.eyes", "火眼", ReactiveEffect.OptKind.Toggle, "1", 0.0, 1.0, 0.05, "", null, null, null, "金光"));
}
}
private static ReactiveEffect.EffectOpt OHotWheelSpeed
{
get
{
return _oHotWheelSpeed ?? (_oHotWheelSpeed = new ReactiveEffect.EffectOpt("lights.hot.wheel.speed", "速度", ReactiveEffect.OptKind.Range, "1", CcFlashWhite, 2.0, DiagHold, "倍", null, null, null, "时间"));
}
}
private static ReactiveEffect.EffectOpt OHotWheelFire
{
get
{
return _oHotWheelFire ?? (_oHotWheelFire = new ReactiveEffect.EffectOpt("lights.hot.wheel.fire", "火势", ReactiveEffect.OptKind.Range, "1", 0.4, 1.6, DiagHold, "倍", null, null, null, "火焰"));
}
}
private static ReactiveEffect.EffectOpt OHotWheelRings
{
get
{
return _oHotWheelRings ?? (_oHotWheelRings = new ReactiveEffect.EffectOpt("lights.hot.wheel.rings", "两侧火焰圈", ReactiveEffect.OptKind.Toggle, "1", 0.0, 1.0, 0.05, "", null, null, null, "火焰"));
}
}
private static ReactiveEffect.EffectOpt OHotTacSpeed
{
get
{
return _oHotTacSpeed ?? (_oHotTacSpeed = new ReactiveEffect.EffectOpt("lights.hot.tac.speed", "速度", ReactiveEffect.OptKind.Range, "1", CcFlashWhite, 2.0, DiagHold, "倍", null, null, null, "时间"));
}
}
private static ReactiveEffect.EffectOpt OHotTacCount
{
get
{
return _oHotTacCount ?? (_oHotTacCount = new ReactiveEffect.EffectOpt("lights.hot.tac.count", "撤离倒计时", ReactiveEffect.OptKind.Toggle, "1", 0.0, 1.0, 0.05, "", null, null, null, "撤离"));
}
}
private static ReactiveEffect.EffectOpt OHotTacEvery
{
get
{
// Tied to lights.hot.tac.count at "1". The interval runs from 20 to 120 seconds in steps of 5,
// with 45 as the default.
return _oHotTacEvery ?? (_oHotTacEvery = new ReactiveEffect.EffectOpt("lights.hot.tac.every", "倒计时间隔", ReactiveEffect.OptKind.Range, "45", 20.0, 120.0, 5.0, "秒", null, ("lights.hot.tac.count", "1"), null, "撤离"));
}
}
private static ReactiveEffect.EffectOpt OHotGachaSpeed
{
get
{
return _oHotGachaSpeed ?? (_oHotGachaSpeed = new ReactiveEffect.EffectOpt("lights.hot.gacha.speed", "速度", ReactiveEffect.OptKind.Range, "1", CcFlashWhite, 2.0, DiagHold, "倍", null, null, null, "时间"));
}
}
private static ReactiveEffect.EffectOpt OHotGachaSize
{
get
{
return _oHotGachaSize ?? (_oHotGachaSize = new ReactiveEffect.EffectOpt("lights.hot.gacha.size", "光团大小", ReactiveEffect.OptKind.Range, "1", CcMinSpeed, 1.6, DiagHold, "倍", null, null, null, "光团"));
}
}
private static ReactiveEffect.EffectOpt OHotGachaReact
{
get
{
return _oHotGachaReact ?? (_oHotGachaReact = new ReactiveEffect.EffectOpt("lights.hot.gacha.react", "相遇白闪", ReactiveEffect.OptKind.Toggle, "1", 0.0, 1.0, 0.05, "", null, null, null, "光团"));
}
}
private static ReactiveEffect.EffectOpt OHotWorkKeys
{
get
{
return _oHotWorkKeys ?? (_oHotWorkKeys = new ReactiveEffect.EffectOpt("lights.hot.work.keys", "满格要按几下", ReactiveEffect.OptKind.Range, "200", 50.0, 600.0, 10.0, "下", null, null, null, "进度条"));
}
}
private static ReactiveEffect.EffectOpt OHotWorkFall
{
get
{
return _oHotWorkFall ?? (_oHotWorkFall = new ReactiveEffect.EffectOpt("lights.hot.work.fall", "停手慢慢回落", ReactiveEffect.OptKind.Toggle, "1", 0.0, 1.0, 0.05, "", null, null, null, "进度条"));
}
}
private static ReactiveEffect.EffectOpt OHotWorkScreen
{
get
{
return _oHotWorkScreen ?? (_oHotWorkScreen = new ReactiveEffect.EffectOpt("lights.hot.work.screen", "屏幕冷光亮度", ReactiveEffect.OptKind.Range, "1", 0.0, 2.0, DiagHold, "倍", null, null, null, "屏幕"));
}
}
}
}
