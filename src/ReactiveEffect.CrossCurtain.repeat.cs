using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Drawing;
using System.Runtime.CompilerServices;
namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    /// <summary>
    /// Per-thread state, so a preview thread never shares the live thread's envelope.
    /// </summary>
    [ThreadStatic] static WelnoraEnvSt? welnoraEnv;

    private const double CcCoreHold = 0.42;
    private const double CcRetreat = 0.014;
    private const double CcFade = 0.06;
    private const double CcHaloHold = 0.2;
    private const double CcHaloRetreat = 0.014;
    private const double CcHaloFade = 0.12;
    private const double CcHaloTaper = 0.09;
    private const double CcHaloMin = 0.4;
    private const double CcRing2Level = 0.7;
    private const double CcColHalf = 0.55;
    private const double CcMinStart = 0.02;
    private const double CcFlashWhite = 0.3;
    private const double CcFlashT = 0.12;
    private const double CcMinSpeed = 0.6;

    private static ReactiveEffect.EffectOpt? _oCrossCurtainColor;
    private static ReactiveEffect.EffectOpt? _oCrossCurtainWidth;
    private static ReactiveEffect.EffectOpt? _oCrossCurtainLen;
    private static ReactiveEffect.EffectOpt? _oEcgTrioSpeed;
    private static ReactiveEffect.EffectOpt? _oEcgTrioLove;
    private static ReactiveEffect.EffectOpt? _oEcgTrioBright;

    public string Name { get; }
    public bool Premul => PremulNames.Contains(Name);
    public bool Ambient { get; private init; }
    public bool Music { get; private init; }
    public RenderFn Render { get; }
    public Func<double, double, KeySlot[], Transform, byte[]> RenderT { get; private init; }

    /// <summary>WelnoraMus 的包络——<see cref="AudioMeter.LiveThread"/> 时返回 (包络,慢释放包络),并更新状态;
    /// 非 live 线程(显示线程/预览)返回 (raw,raw) 且不动状态。</summary>
    private static (double E, double P) WelnoraEnvStep(double now, double raw)
    {
        // Only the live audio thread advances the envelope; other callers get the raw level and
        // leave the state untouched.
        if (!AudioMeter.LiveThread) return (raw, raw);
        var a = welnoraEnv;
        // Starts over on the first call, after a gap over 0.5 s, or when time runs backwards,
        // seeding both envelopes with raw and skipping any catch-up decay.
        if (a == null || now - a.T > 0.5 || now < a.T)       // 首见/卡顿间歇/闪回重置(闭式衰减,不补算)
        {
            welnoraEnv = new() { T = now, E = raw, P = raw };
            return (raw, raw);
        }
        double dt = now - a.T;
        if (dt > 0)
        {
            const double TauSlow = 0.35;                     // 反馈轮廓/峰值跟随的释放
            // Rises with a 0.07 s time constant and falls with 0.35 s; with dt = 0.05 a rising
            // step covers about 51% of the gap, a falling one about 13%.
            a.E += (raw - a.E) * (1 - Math.Exp(-dt / (raw > a.E ? 0.07 : TauSlow)));
            // Same attack, but a 1.0 s release, so P trails E on the way down.
            a.P += (raw - a.P) * (1 - Math.Exp(-dt / (raw > a.P ? 0.07 : 1.0))); // 慢释放包络(τ=1.0)
            a.T = now;
        }
        return (a.E, a.P);
    }

    /// <summary>音乐随时间变化的背景</summary>
    private static ReactiveEffect WelnoraMus(int id, string name, (double h, double s, double v)[] st) => new(name, null!)
    {
        Ambient = true, Music = true,
        RenderT = (now, speed, L, tf) =>
        {
            var live = AudioMeter.State == AudioMeterState.Listening;
            double raw = live ? AudioMeter.Beat : 0;
            var (env, relEnv) = WelnoraEnvStep(now, raw);
            var pal = AuraConfig.Load();
            // Speed is floored at 0.25 before scaling, so the music clock never stops or runs
            // backwards.
            double speedF = Math.Max(0.25, pal.Speed) / C.SpeedNormal; // 功能台调速按倍率折进音乐速
            var m = new WelnoraMusFx(id, now * speedF, speedF, L.Length, env, (pal.Primary.H, pal.Primary.S, pal.Primary.V), st, live, relEnv);
            var raw96 = m.Render();
            return Pack(L, k =>
            {
                var c = RGB.Lerp(new RGB(raw96[k.Index * 3], raw96[k.Index * 3 + 1], raw96[k.Index * 3 + 2]), C.Black, pal.Brightness);
                return k.Static ? pal.DimUnderKey(c, k.Index, L) : c;
            });
        },
    };

    /// <summary>音乐光效(每款 × 配色组)</summary>
    private static IEnumerable<ReactiveEffect> WelnoraMusAll()
    {
        for (int id = 0; id < WelnoraMusFx.Names.Length; id++)
            foreach (var (pn, stops) in Palettes)
                yield return WelnoraMus(id, $"{WelnoraMusFx.Names[id]}·{pn}", pn == "彩虹" ? [] : stops.Select(WelnoraMusFx.HexHsv).ToArray());
    }

    /// <summary>十字光幕:按下的键所在的行与列亮起,随后淡出</summary>
    private static ReactiveEffect.EffectOpt OCrossCurtainColor => _oCrossCurtainColor ??= new("lights.thickcross.color", "光的颜色", OptKind.Color, "#12D8F2", category: "颜色");
    private static ReactiveEffect.EffectOpt OCrossCurtainWidth => _oCrossCurtainWidth ??= new("lights.thickcross.width", "粗细", OptKind.Choice, "1", 0, 1, 0.05, "", ["1 颗键", "3 颗键", "5 颗键"],
        hints: ["细十字，只亮按下的这一行、这一列", "多亮上下两行、左右两列，外圈先收(视频原样)", "再多一圈，更粗"], category: "效果");
    private static ReactiveEffect.EffectOpt OCrossCurtainLen => _oCrossCurtainLen ??= new("lights.thickcross.len", "亮多久", OptKind.Range, "1", 0.5, 3, 0.1, "倍", category: "时间");

    private static double CrossCurtainLife(double age, double start, double fade)
    { if (age < start) return 1; double t = (age - start) / fade; return t >= 1 ? 0 : 0.5 + 0.5 * Math.Cos(Math.PI * t); }

    private static ReactiveEffect CrossCurtain() => new("十字光幕", (now, ps, _, sp, L) => CrossCurtainFrame(now, ps, sp, L, null))
    {
        RenderDual = (now, ps, _, sp, L, _, dy) => CrossCurtainFrame(now, ps, sp, L, dy),
    };

    private static ReactiveEffect.EffectOpt OEcgTrioSpeed => _oEcgTrioSpeed ??= new("lights.ecgtrio.speed", "速度", OptKind.Range, "1", 0.5, 2, 0.1, "倍", category: "时间");
    private static ReactiveEffect.EffectOpt OEcgTrioLove => _oEcgTrioLove ??= new("lights.ecgtrio.love", "LOVE 字色", OptKind.Choice, "0", 0, 1, 0.05, "", ["粉青交替(原版)", "全青", "全粉"],
        hints: ["原视频每颗字键上灯粉、下灯青;上下双灯的键盘(GTS68 / EX60 / FUZZY 60 V2 / MAD 68 V2 Dual / MAD 75 Dual / MAD LIGHT 60 Quattro)照原样分色,一键一灯的字全部粉红", "字全部青色", "字全部粉红"], category: "颜色");
    private static ReactiveEffect.EffectOpt OEcgTrioBright => _oEcgTrioBright ??= new("lights.ecgtrio.bright", "亮度", OptKind.Range, "1", 0.2, 1, 0.05, "", category: "颜色");
}
