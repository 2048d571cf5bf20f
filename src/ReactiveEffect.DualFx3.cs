using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    private static EffectOpt[][] ODfx3Amb =>
        _oDfx3Amb ??= Dfx3Opts("a", DualFx3.AmbNames, DualFx3.AmbDefA, DualFx3.AmbDefB, DualFx3.AmbDefC,
            DualFx3.AmbDefP, DualFx3.AmbDefQ, DualFx3AmbSpec);
    /// <summary>
    /// Kinds 0 and 1 show their last option only while their own glow toggle is on.
    /// </summary>
    private static EffectOpt[][] ODfx3Key =>
        _oDfx3Key ??= Dfx3GlowGate(Dfx3Opts("k", DualFx3.KeyNames, DualFx3.KeyDefA, DualFx3.KeyDefB, DualFx3.KeyDefC,
            DualFx3.KeyDefP, DualFx3.KeyDefQ, DualFx3KeySpec), "k", [0, 1]);
    private static EffectOpt[][] ODfx3Mus =>
        _oDfx3Mus ??= Dfx3Opts("m", DualFx3.MusNames, DualFx3.MusDefA, DualFx3.MusDefB, DualFx3.MusDefC,
            DualFx3.MusDefP, DualFx3.MusDefQ, DualFx3MusSpec);
    /// <summary>
    /// One glow toggle per key kind, off by default. Its key must match the one Dfx3GlowGate builds
    /// for the gate.
    /// </summary>
    private static EffectOpt[] ODfx3KeyGlow => _oDfx3KeyGlow ??= [.. DualFx3.KeyNames.Select((_, i) => new EffectOpt($"lights.dualfx3.k{i}.glow", "自带底光", OptKind.Toggle, "0", 0, 1, 0.05, "", Group: "效果"))];
    private static EffectOpt[] ODfx3MusGlow => _oDfx3MusGlow ??= [.. DualFx3.MusNames.Select((_, i) => new EffectOpt($"lights.dualfx3.m{i}.glow", "自带底光", OptKind.Toggle, "0", 0, 1, 0.05, "", Group: "效果"))];
    // Gates the last option of the listed kinds on that kind's glow toggle being on.
    private static EffectOpt[][] Dfx3GlowGate(EffectOpt[][] all, string pre, int[] kinds) =>
        [.. all.Select((os, i) => !kinds.Contains(i) ? os : [.. os.Take(os.Length - 1), os[os.Length - 1] with { When = ($"lights.dualfx3.{pre}{i}.glow", "1") }])];
    private static IEnumerable<(string Name, EffectOpt[] Opts)> DualFx3Opts()
    {
        for (int i = 0; i < DualFx3.AmbNames.Length; i++) yield return (DualFx3.AmbNames[i], ODfx3Amb[i]);
        for (int i = 0; i < DualFx3.KeyNames.Length; i++)
        {
            var os = ODfx3Key[i];
            // When the last option already has a condition, the glow toggle goes just before it,
            // so the toggle sits above the option it gates. Otherwise the toggle is appended.
            yield return (DualFx3.KeyNames[i], os[os.Length - 1].When is null ? [.. os, ODfx3KeyGlow[i]] : [.. os.Take(os.Length - 1), ODfx3KeyGlow[i], os[os.Length - 1]]);
        }
        for (int i = 0; i < DualFx3.MusNames.Length; i++)
        {
            // Both the track and the original name of a music kind get this same array, so the two
            // effects show the same settings.
            var os = (EffectOpt[])[.. ODfx3Mus[i], ODfx3MusGlow[i]];
            yield return (DualFx3.MusNames[i], os);
            yield return (DualFx3.MusOrigNames[i], os);
        }
    }
    /// <summary>
    /// Expects A, B, an optional C, then P and Q. P and Q are always the last two entries, so with
    /// 5 options C is os[2], P os[3] and Q os[4]. With 4 options C is white (1,1,1), P is os[2] and
    /// Q is os[3]. Glow counts as on when no toggle is passed.
    /// </summary>
    private static DualFx3.Opt Dfx3Opt(EffectOpt[] os, EffectOpt glow = null) => new() { A = ToC(OptColor(os[0])), B = ToC(OptColor(os[1])), C = os.Length == 5 ? ToC(OptColor(os[2])) : new(1, 1, 1), P = OptNum(os[os.Length - 2]), Q = OptNum(os[os.Length - 1]), Glow = glow is null || OptOn(glow) };

    private static IEnumerable<ReactiveEffect> DualFx3AmbAll() => Enumerable.Range(0, DualFx3.AmbNames.Length).Select(kind =>
    {
        var r = new Dfx3AmbientRenderer { kd = kind };
        return new ReactiveEffect(DualFx3.AmbNames[kind], r.Render) { Ambient = true, RenderT = r.RenderT, RenderDual = r.RenderDual };
    });
    private static IEnumerable<ReactiveEffect> DualFx3MusAll()
    {
        // Each music kind gives two effects, track-following first and then original.
        foreach (int kind in Enumerable.Range(0, DualFx3.MusNames.Length)) foreach (bool original in new[] { false, true })
        {
            var r = new Dfx3MusicRenderer { kd = kind, original = original };
            yield return new ReactiveEffect(original ? DualFx3.MusOrigNames[kind] : DualFx3.MusNames[kind], r.Render) { Ambient = true, Music = true, RenderT = r.RenderT, RenderDual = r.RenderDual };
        }
    }

    /// <summary>
    /// Entries are keyed by the KeySlot[] instance and are dropped when that array is collected, so
    /// the cache does not keep old slot arrays alive.
    /// </summary>
    private static ConditionalWeakTable<KeySlot[], Dictionary<int, int>> Dfx3Idx => _dfx3Idx ??= new();

    private static IEnumerable<ReactiveEffect> DualFx3KeyAll() => Enumerable.Range(0, DualFx3.KeyNames.Length).Select(kind =>
        new ReactiveEffect(DualFx3.KeyNames[kind], (now, ps, _, sp, L) => Dfx3KeyFrame(kind, now, ps, sp, L, null))
        {
            RenderDual = (now, ps, _, sp, L, _, dy) => Dfx3KeyFrame(kind, now, ps, sp, L, dy)
        });

    /// <summary>双灯位按键灯效：按下按布局位置传给 DualFx3.Key，与 Dfx2KeyRenderer 同一做法。</summary>
    private static byte[] Dfx3KeyFrame(int kind, double now, IReadOnlyList<Press> ps, double sp, KeySlot[] L, double? dy)
    {
        if (L.Length == 0) return new byte[384];
        DualFx.Geo g = DualGeo(L);
        DualFx3.Opt o = Dfx3Opt(ODfx3Key[kind], ODfx3KeyGlow[kind]);
        Dictionary<int, int> idx = Dfx3Idx.GetValue(L, k =>
        {
            var a = new Dictionary<int, int>();
            for (int f = 0; f < k.Length; f++) a.TryAdd(k[f].Slot, f);
            return a;
        });
        (double, int)[] d = ps.Where(p => p.T <= now).OrderBy(p => p.T).Where(p => idx.ContainsKey(p.Slot)).Select(p => (p.T, idx[p.Slot])).ToArray();
        DualFx.C[] cs = dy.HasValue ? DualFx3.Key(kind, g, d, now, sp, dy.Value, o) : DualFx3.KeySingle(kind, g, d, now, sp, o);
        return DualPack(L, i => cs[i]);
    }

    /// <summary>
    /// The choice index 0–2 follows the order of the three descriptions.
    /// </summary>
    private static EffectOpt OLoveMode => _oLoveMode ??= new EffectOpt("lights.lovetype.mode", "亮起方式", OptKind.Choice, "0", 0, 1, .05, "", ["整体浮现", "逐个字母", "一笔一笔"], null,
    [
        "一按键整个 LOVE 一起亮起",
        "每按一下亮下一个字母，L → O → V → E 轮着来",
        "每按一下写几笔，打一会儿字把 LOVE 写完",
    ], Group: "效果");
    private static EffectOpt OLoveHold => _oLoveHold ??= new EffectOpt("lights.lovetype.hold", "停手后保持", OptKind.Range, "1.6", .3, 5, .1, "秒", Group: "时间");
    private static EffectOpt OLoveFade => _oLoveFade ??= new EffectOpt("lights.lovetype.fade", "淡出时间", OptKind.Range, "1.2", .2, 4, .1, "秒", Group: "时间");
    private static EffectOpt OLoveGlow => _oLoveGlow ??= new EffectOpt("lights.lovetype.glow", "自带底光", OptKind.Toggle, "0", 0, 1, .05, "", Group: "效果");
    /// <summary>
    /// Only shown while the glow toggle is on. It ranges from 0 to 0.3.
    /// </summary>
    private static EffectOpt OLoveBase => _oLoveBase ??= new EffectOpt("lights.lovetype.base", "底色亮度", OptKind.Range, "0.05", 0, .3, .01, "", When: ("lights.lovetype.glow", "1"), Group: "效果");
    private static EffectOpt OLoveGloss => _oLoveGloss ??= new EffectOpt("lights.lovetype.gloss", "光泽扫过", OptKind.Toggle, "1", 0, 1, .05, "", Group: "效果");
    private static EffectOpt OLoveColor => _oLoveColor ??= new EffectOpt("lights.lovetype.color", "颜色", OptKind.Color, "#FF4D8D", 0, 1, .05, "", Group: "颜色");
    private static EffectOpt OLoveTop => _oLoveTop ??= new EffectOpt("lights.lovetype.top", "上灯颜色", OptKind.Color, "#FF4D8D", 0, 1, .05, "", Group: "颜色");
    private static EffectOpt OLoveBottom => _oLoveBottom ??= new EffectOpt("lights.lovetype.bottom", "下灯颜色", OptKind.Color, "#8A5CFF", 0, 1, .05, "", Group: "颜色");
    private static EffectOpt OLoveTopOn => _oLoveTopOn ??= new EffectOpt("lights.lovetype.topOn", "上灯亮", OptKind.Toggle, "1", 0, 1, .05, "", Group: "颜色");
    private static EffectOpt OLoveBottomOn => _oLoveBottomOn ??= new EffectOpt("lights.lovetype.bottomOn", "下灯亮", OptKind.Toggle, "1", 0, 1, .05, "", Group: "颜色");
    private static EffectOpt[] ODualAmbA => _oDualAmbA ??= [.. DualFx.AmbNames.Select((_, i) => new EffectOpt($"lights.dualfx.{i}.a", "上灯颜色", OptKind.Color, DualFx.AmbDefA[i], 0, 1, .05, "", Group: "颜色"))];
    private static EffectOpt[] ODualAmbB => _oDualAmbB ??= [.. DualFx.AmbNames.Select((_, i) => new EffectOpt($"lights.dualfx.{i}.b", "下灯颜色", OptKind.Color, DualFx.AmbDefB[i], 0, 1, .05, "", Group: "颜色"))];

    /// <summary>
    /// Mode indices 0–7 follow this list. The When strings below refer to them by number, so
    /// reordering the list breaks those conditions.
    /// </summary>
    private static EffectOpt ODualMode => _oDualMode ??= new EffectOpt("lights.dual.mode", "上下灯位", OptKind.Choice, "0", 0, 1, .05, "", ["灯效原样", "上下同色", "变暗", "第二色", "只亮上灯", "只亮下灯", "偏色", "每键异色"], null, ["按灯效自己的上下颜色（大多数灯效上下同色）", "两层一模一样", "跟着另一层，但暗一些", "换成第二种颜色，亮暗跟着另一层", "关掉下灯位", "关掉上灯位", "跟着另一层，色相转一个角度", "每颗键一个颜色（彩虹或自己配的色组），亮暗跟着灯效"], Group: "上下灯位");
    /// <summary>
    /// Hidden for mode 0 (effect as-is) and mode 5 (bottom only).
    /// </summary>
    private static EffectOpt ODualTop => _oDualTop ??= new EffectOpt("lights.dual.topPct", "上灯亮度", OptKind.Range, "100", 0, 100, 1, "%", When: ("lights.dual.mode", "1|2|3|4|6|7"), Group: "上下灯位");
    private static EffectOpt ODualDimPct => _oDualDimPct ??= new EffectOpt("lights.dual.dimPct", "变暗后亮度", OptKind.Range, "35", 0, 100, 1, "%", When: ("lights.dual.mode", "2"), Group: "上下灯位");
    /// <summary>
    /// Hidden for mode 0, mode 2 (which uses dimPct instead) and mode 4 (top only).
    /// </summary>
    private static EffectOpt ODualBot => _oDualBot ??= new EffectOpt("lights.dual.botPct", "下灯亮度", OptKind.Range, "100", 0, 100, 1, "%", When: ("lights.dual.mode", "1|3|5|6|7"), Group: "上下灯位");
    private static EffectOpt ODualHue => _oDualHue ??= new EffectOpt("lights.dual.hue", "偏色角度", OptKind.Range, "40", -180, 180, 1, "°", When: ("lights.dual.mode", "6"), Group: "上下灯位");
    private static EffectOpt ODualSat => _oDualSat ??= new EffectOpt("lights.dual.sat", "偏色饱和度", OptKind.Range, "100", 0, 150, 1, "%", When: ("lights.dual.mode", "6"), Group: "上下灯位");
    private static EffectOpt ODualColor => _oDualColor ??= new EffectOpt("lights.dual.color", "第二色", OptKind.Color, "#8A5CFF", 0, 1, .05, "", When: ("lights.dual.mode", "3"), Group: "上下灯位",
        Presets: new[] { ("冰蓝", "#5FD7FF"), ("粉", "#FF5FA8"), ("琥珀", "#FFB340"), ("紫", "#8A5CFF") });
    private static EffectOpt ODualMix => _oDualMix ??= new EffectOpt("lights.dual.mix", "混合比例", OptKind.Range, "100", 0, 100, 1, "%", When: ("lights.dual.mode", "3|7"), Group: "上下灯位");
    private static EffectOpt ODualTopFix => _oDualTopFix ??= new EffectOpt("lights.dual.topFix", "另一层用固定色", OptKind.Toggle, "0", 0, 1, .05, "", Group: "上下灯位");
    private static EffectOpt ODualTopColor => _oDualTopColor ??= new EffectOpt("lights.dual.topColor", "另一层颜色", OptKind.Color, "#5FD7FF", 0, 1, .05, "", When: ("lights.dual.topFix", "1"), Group: "上下灯位");
    private static EffectOpt ODualTarget => _oDualTarget ??= new EffectOpt("lights.dual.target", "作用于", OptKind.Choice, "0", 0, 1, .05, "", ["下灯", "上灯"], When: ("lights.dual.mode", "1|2|3|6|7"), Group: "上下灯位");
    private static EffectOpt ODualSwap => _oDualSwap ??= new EffectOpt("lights.dual.swap", "上下互换", OptKind.Toggle, "0", 0, 1, .05, "", Group: "上下灯位");
    private static EffectOpt ODualSrc => _oDualSrc ??= new EffectOpt("lights.dual.src", "颜色来源", OptKind.Choice, "0", 0, 1, .05, "", ["彩虹", "自定义色组"], When: ("lights.dual.mode", "7"), Group: "上下灯位");
    /// <summary>
    /// These depend on src, not on mode, and src itself is only shown in mode 7.
    /// </summary>
    private static EffectOpt ODualDir => _oDualDir ??= new EffectOpt("lights.dual.dir", "彩虹方向", OptKind.Choice, "0", 0, 1, .05, "", ["横向", "竖向", "斜向", "中心放射"], When: ("lights.dual.src", "0"), Group: "上下灯位");
    private static EffectOpt ODualFlow => _oDualFlow ??= new EffectOpt("lights.dual.flow", "流动速度", OptKind.Range, "0", 0, 100, 1, "%", When: ("lights.dual.src", "0"), Group: "上下灯位");
    /// <summary>
    /// The color list holds 2 to 12 colors, written as comma-separated hex values.
    /// </summary>
    private static EffectOpt ODualColors => _oDualColors ??= new EffectOpt("lights.dual.colors", "色组", OptKind.ColorList, DualGroupDef, 2, 12, .05, "", When: ("lights.dual.src", "1"), Group: "上下灯位", Presets: new[] { ("霓虹", DualGroupDef), ("海盐", "#5FD7FF,#A0FFE6,#FFFFFF,#7AA7FF"), ("落日", "#FF5F6D,#FFC371,#FFB340,#FF8A5C") });
    private static EffectOpt ODualOrder => _oDualOrder ??= new EffectOpt("lights.dual.order", "分配方式", OptKind.Choice, "0", 0, 1, .05, "", ["顺序", "随机"], When: ("lights.dual.src", "1"), Group: "上下灯位");
    private static EffectOpt ODualRotate => _oDualRotate ??= new EffectOpt("lights.dual.rotate", "轮换间隔", OptKind.Range, "0", 0, 30, 1, "秒", When: ("lights.dual.src", "1"), Group: "上下灯位");

    private static EffectOpt[] DualLegacyOpts => [ODualMode, ODualTarget, ODualSrc, ODualDir, ODualFlow, ODualColors, ODualOrder, ODualRotate,
        ODualHue, ODualSat, ODualColor, ODualMix, ODualDimPct, ODualTop, ODualBot, ODualTopFix, ODualTopColor, ODualSwap];
}
