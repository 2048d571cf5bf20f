using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DeviceBattery;

public sealed partial class ReactiveEffect {
  /// <summary>Asymmetric envelope on the music energy: rises faster than it falls, with a
  /// separate slower-falling peak. State is per thread and resets after a gap of more than 0.5 s.</summary>
  private static (double Env, double Peak) WelnoraEnvStep(double now, double raw) {
    // When AudioMeter.LiveThread is false the raw value is returned for both outputs and the
    // stored state is left untouched.
    if (!AudioMeter.LiveThread) return (raw, raw);
    var st = welnoraEnv;
    // Reseeds both values with the raw level when there is no state, after a gap over 0.5 s, or
    // when time runs backwards. Smoothing never spans a pause or a clock reset.
    if (st is null || now - st.T > 0.5 || now < st.T) {
      welnoraEnv = new WelnoraEnvSt { T = now, E = raw, P = raw };
      return (raw, raw);
    }
    double dt = now - st.T;
    // A repeated timestamp gives dt 0, so the state is not advanced. A second call in the same
    // frame just returns the current values.
    if (dt > 0) {
      // The blend factor depends on dt, so the decay does not depend on frame rate. At 16 ms a
      // rise moves 1-exp(-0.016/0.07) ≈ 20% of the gap, and a fall only about 4.5% (0.35 s time
      // constant).
      st.E += (raw - st.E) * (1 - Math.Exp(-dt / (raw > st.E ? 0.07 : 0.35)));
      // The peak rises at the same rate but falls with a 1 s time constant, about 1.6% per 16 ms
      // frame, so it stays at or above the envelope after a hit.
      st.P += (raw - st.P) * (1 - Math.Exp(-dt / (raw > st.P ? 0.07 : 1.0)));
      st.T = now;
    }
    return (st.E, st.P);
  }

  private static ReactiveEffect WelnoraMus(int id, string name, (double H, double S, double V)[] st)
  {
    var run = new WelnoraMusRun { id = id, st = st };
    return new(name, run.RenderKeys) { Ambient = true, Music = true, RenderT = run.Render };
  }

  private static IEnumerable<ReactiveEffect> WelnoraMusAll() {
    for (int id = 0; id < WelnoraMusFx.Names.Length; id++)
      foreach (var (name, cs) in Palettes)
        yield return WelnoraMus(id, WelnoraMusFx.Names[id] + "·" + name, name == "彩虹" ? [] : [.. cs.Select(WelnoraMusFx.HexHsv)]);
  }

  /// <summary>
  /// Holds one option set per BeatGridFx.Names entry. Both BeatGridOpts and BeatGridAll index it by
  /// effect id.
  /// </summary>
  private static EffectOpt[][] BeatGridOptSets => _beatGridOptSets ??= [
    [
      new EffectOpt("lights.beatgrid.arrow.speed", "速度", OptKind.Range, "1", 0.5, 2, 0.1, "倍", Group: "律動"),
      new EffectOpt("lights.beatgrid.arrow.dir", "方向", OptKind.Choice, "0", 0, 1, 0.05, "", Choices: ["向外", "向内"], Group: "律動"),
      new EffectOpt("lights.beatgrid.arrow.colors", "颜色数", OptKind.Range, "8", 1, 8, 1, "种", Group: "颜色"),
    ],
  ];

  /// <summary>Grid motion effects as (card name, options).</summary>
  private static IEnumerable<(string Name, EffectOpt[] Opts)> BeatGridOpts() {
    for (int id = 0; id < BeatGridFx.Names.Length; id++)
      foreach (var (pname, _) in Palettes)
        yield return (BeatGridFx.Names[id] + "·" + pname, BeatGridOptSets[id]);
  }

  private static IEnumerable<ReactiveEffect> BeatGridAll() {
    for (int id = 0; id < BeatGridFx.Names.Length; id++) {
      // A for-loop variable is a single variable captured by the lambda. Copying it keeps each
      // card's own id.
      int fid = id;
      var os = BeatGridOptSets[id];
      foreach (var (pname, cs) in Palettes) {
        var pal = cs.Select(ColorMath.Hex).ToArray();
        yield return Mus(BeatGridFx.Names[id] + "·" + pname, (m, _, nx, ny, _) => {
          // Options are read on every pixel call, so changes apply without rebuilding the effect.
          var p = new BeatGridFx.P(OptNum(os[0]), (int)OptNum(os[1]), 0, (int)OptNum(os[2]));
          var o = new BeatGridFx.In(m.BeatN, m.BeatAge, m.Beats, m.Bass, MusGeo.Current.Rows);
          var c = BeatGridFx.Px(fid, nx, ny, in o, pal, in p);
          return new RGB(BeatGridFx.Clamp(c.R), BeatGridFx.Clamp(c.G), BeatGridFx.Clamp(c.B));
        });
      }
    }
  }

  private static EffectOpt OCrossCurtainColor => _oCrossCurtainColor ??= new("lights.thickcross.color", "光的颜色", OptKind.Color, "#12D8F2", 0, 1, 0.05, Group: "颜色");
  private static EffectOpt OCrossCurtainWidth => _oCrossCurtainWidth ??= new("lights.thickcross.width", "粗细", OptKind.Choice, "1", 0, 1, 0.05,
    Choices: ["1 颗键", "3 颗键", "5 颗键"], Hints: ["细十字，只亮按下的这一行、这一列", "多亮上下两行、左右两列，外圈先收(视频原样)", "再多一圈，更粗"], Group: "效果");
  private static EffectOpt OCrossCurtainLen => _oCrossCurtainLen ??= new("lights.thickcross.len", "亮多久", OptKind.Range, "1", 0.5, 3, 0.1, "倍", Group: "时间");

  /// <summary>Full brightness until <paramref name="start"/>, then a cosine fade to zero over <paramref name="fade"/>.</summary>
  private static double CrossCurtainLife(double age, double start, double fade) {
    if (age < start) return 1.0;
    // Expects fade > 0. With start 0.2, fade 0.4 and age 0.4, u is 0.5 and the result is 0.5.
    double u = (age - start) / fade;
    return u >= 1 ? 0 : 0.5 + 0.5 * Math.Cos(Math.PI * u);
  }

  private static ReactiveEffect CrossCurtain() => new("十字光幕",
    (now, ps, held, sp, L) => CrossCurtainFrame(now, ps, sp, L, null)) {
    RenderDual = (now, ps, held, sp, L, _, dy) => CrossCurtainFrame(now, ps, sp, L, dy),
  };

  internal static DualFx.Style2 CustomBoardDual(string fx, KeySlot[] keys, double now) {
    string p = OptPrefix ?? "lights.";
    // Scope 2 gives no board-level dual style. An identity style also returns null.
    if (DualScopeOf(p, fx) == 2) return null;
    var s = DualParams2(DualPrefix(p, fx), keys, now);
    return DualFx.Identity(s) ? null : s;
  }

  internal static DualFx.PK[] CustomDualPK(KeySlot[] keys) => PkOf(keys);

  internal static ReactiveEffect MakeCustom(string name, bool music, RenderFn render, Func<double, double, KeySlot[], Transform, byte[]> renderT, bool reactive = false, DualFn renderDual = null) =>
    new(name, render) { Ambient = !reactive, Music = music, RenderT = reactive ? null : renderT, RenderDual = renderDual };

  internal ZoneOverlayRun ZoneOverlay { get; set; }

  /// <summary>
  /// Each row is (label, unit, min, max, step, group) for p then q. There is one row per name in
  /// the same order.
  /// </summary>
  private static ValueTuple<string, string, double, double, double, string>[][] DualFx2MusSpec => [
    [("灵敏度", "倍", 0.5, 2, 0.05, "效果"), ("底光亮度", "倍", 0, 1, 0.05, "效果")],
    [("密度", "倍", 0.3, 2, 0.05, "效果"), ("扩散速度", "倍", 0.5, 2, 0.05, "效果")],
    [("色相跨度", "", 0, 1, 0.05, "颜色"), ("流动速度", "倍", 0, 2, 0.05, "效果")],
    [("上灯慢半拍", "毫秒", 0, 200, 5, "效果"), ("上升速度", "倍", 0.5, 2, 0.05, "效果")],
  ];
  private static ValueTuple<string, string, double, double, double, string>[][] DualFx2KeySpec => [
    [("扩散速度", "倍", 0.5, 2, 0.05, "效果"), ("亮多久", "倍", 0.4, 2.5, 0.05, "时间")],
    [("漫上时间", "秒", 0.05, 0.6, 0.01, "时间"), ("漫开范围", "键距", 0, 3, 0.1, "效果")],
    [("连按几下到最热", "下", 4, 40, 1, "效果"), ("拖尾长度", "秒", 0.5, 5, 0.1, "时间")],
    [("十字长度", "键距", 2, 16, 1, "效果"), ("亮多久", "秒", 0.2, 1.5, 0.05, "时间")],
  ];

  /// <summary>Dfx2 options: two colors (a·b) and two ranges (p·q) per effect.</summary>
  private static EffectOpt[][] Dfx2Opts(string pre, string[] names, string[] defA, string[] defB, string[] defP, string[] defQ, ValueTuple<string, string, double, double, double, string>[][] spec) =>
    [.. names.Select((_, i) => new EffectOpt[] {
      new($"lights.dualfx2.{pre}{i}.a", "上灯颜色", OptKind.Color, defA[i], 0, 1, 0.05, Group: "颜色"),
      new($"lights.dualfx2.{pre}{i}.b", "下灯颜色", OptKind.Color, defB[i], 0, 1, 0.05, Group: "颜色"),
      new($"lights.dualfx2.{pre}{i}.p", spec[i][0].Item1, OptKind.Range, defP[i], spec[i][0].Item3, spec[i][0].Item4, spec[i][0].Item5, spec[i][0].Item2, Group: spec[i][0].Item6),
      new($"lights.dualfx2.{pre}{i}.q", spec[i][1].Item1, OptKind.Range, defQ[i], spec[i][1].Item3, spec[i][1].Item4, spec[i][1].Item5, spec[i][1].Item2, Group: spec[i][1].Item6),
    })];

  private static EffectOpt[][] ODfx2Mus => _oDfx2Mus ??= Dfx2Opts("m", DualFx2.MusNames, DualFx2.MusDefA, DualFx2.MusDefB, DualFx2.MusDefP, DualFx2.MusDefQ, DualFx2MusSpec);
  private static EffectOpt[][] ODfx2Key => _oDfx2Key ??= Dfx2Opts("k", DualFx2.KeyNames, DualFx2.KeyDefA, DualFx2.KeyDefB, DualFx2.KeyDefP, DualFx2.KeyDefQ, DualFx2KeySpec);
  private static EffectOpt ODfx2Rainbow => _oDfx2Rainbow ??= new("lights.dualfx2.k0.on", "彩虹涟漪", OptKind.Toggle, "1", 0, 1, 0.05, Group: "颜色");
  /// <summary>Per music effect glow toggle; effect 2 has none (null).</summary>
  private static EffectOpt[] ODfx2MusGlow => _oDfx2MusGlow ??= [.. DualFx2.MusNames.Select((_, i) =>
    i != 2 ? new EffectOpt($"lights.dualfx2.m{i}.glow", "自带底光", OptKind.Toggle, "0", 0, 1, 0.05, Group: "效果") : null)];

  private static IEnumerable<(string Name, EffectOpt[] Opts)> DualFx2Opts() {
    for (int i = 0; i < DualFx2.MusNames.Length; i++) {
      var glow = ODfx2MusGlow[i];
      // The glow toggle is appended last so positions 0–3 stay a, b, p, q.
      var os = glow is not null ? ODfx2Mus[i].Append(glow).ToArray() : ODfx2Mus[i];
      yield return (DualFx2.MusNames[i], os);
      // Both names list the same option array and keys, so the two cards share settings.
      yield return (DualFx2.MusOrigNames[i], os);
    }
    for (int i = 0; i < DualFx2.KeyNames.Length; i++)
      yield return (DualFx2.KeyNames[i], i == 0 ? new[] { ODfx2Key[0][0], ODfx2Rainbow }.Concat(ODfx2Key[0].Skip(1)).ToArray() : ODfx2Key[i]);
  }

  /// <summary>
  /// Reads a, b, p, q by position 0–3. Pass ODfx2Key[0] here, not the display list with the rainbow
  /// toggle inserted at index 1.
  /// </summary>
  private static DualFx2.Opt Dfx2Opt(EffectOpt[] os, bool rainbow = false, EffectOpt glow = null) => new() {
    A = ToC(OptColor(os[0])),
    B = ToC(OptColor(os[1])),
    P = OptNum(os[2]),
    Q = OptNum(os[3]),
    On = !rainbow || OptOn(ODfx2Rainbow),
    Glow = glow is null || OptOn(glow),
  };

  /// <summary>
  /// Keyed by array reference. An entry goes away once the KeySlot array is collected, and an equal
  /// but new array gets its own entry.
  /// </summary>
  private static ConditionalWeakTable<KeySlot[], Dictionary<int, int>> Dfx2Idx => _dfx2Idx ??= new();

  private static ValueTuple<string, string, double, double, double, string>[][] DualFx3AmbSpec => [
    [("浮泡大小", "倍", 0.6, 1.6, 0.05, "效果"), ("下灯亮度", "倍", 0.5, 1.4, 0.05, "效果")],
    [("帘高", "倍", 0.5, 1.8, 0.05, "效果"), ("下灯亮度", "倍", 0.5, 1.4, 0.05, "效果")],
    [("下层慢多少", "拍", 0, 0.5, 0.01, "时间"), ("浪宽", "倍", 0.5, 2, 0.05, "效果")],
    [("描边宽度", "键", 0.6, 2.5, 0.1, "效果"), ("跑光亮度", "倍", 0, 1, 0.05, "效果")],
    [("星星密度", "", 0.15, 0.8, 0.05, "效果"), ("银河亮度", "倍", 0.5, 1.4, 0.05, "效果")],
  ];
  private static ValueTuple<string, string, double, double, double, string>[][] DualFx3KeySpec => [
    [("余温时长", "秒", 0.5, 4, 0.1, "时间"), ("底光亮度", "", 0, 0.4, 0.01, "效果")],
    [("扩散速度", "倍", 0.5, 2, 0.05, "效果"), ("底光亮度", "", 0, 0.4, 0.01, "效果")],
    [("萤火数量", "", 1, 6, 1, "效果"), ("飞多久", "秒", 1, 4, 0.1, "时间")],
  ];
  private static ValueTuple<string, string, double, double, double, string>[][] DualFx3MusSpec => [
    [("上灯延迟", "毫秒", 0, 250, 5, "效果"), ("扩散速度", "倍", 0.5, 2, 0.05, "效果")],
    [("灵敏度", "倍", 0.5, 2, 0.05, "效果"), ("倒影亮度", "倍", 0.5, 1.4, 0.05, "效果")],
  ];
  /// <summary>3rd color label per Dfx3 effect name.</summary>
  private static string Dfx3CLabel(string n) => n switch {
    "熔岩浮光" => "深处颜色",
    "极光帷幕" => "帘顶颜色",
    "双层星河" => "星云颜色",
    "余烬" => "冷却颜色",
    "倒影频谱" => "柱顶颜色",
    _ => "第三色",
  };
  /// <summary>Dfx3 options: two colors (a·b), an optional third color (c) when its default is set, and two ranges (p·q).</summary>
  private static EffectOpt[][] Dfx3Opts(string pre, string[] names, string[] defA, string[] defB, string[] defC, string[] defP, string[] defQ, ValueTuple<string, string, double, double, double, string>[][] spec) =>
    [.. names.Select((n, i) => {
      var opts = new List<EffectOpt> {
        new($"lights.dualfx3.{pre}{i}.a", "上灯颜色", OptKind.Color, defA[i], 0, 1, 0.05, Group: "颜色"),
        new($"lights.dualfx3.{pre}{i}.b", "下灯颜色", OptKind.Color, defB[i], 0, 1, 0.05, Group: "颜色"),
      };
      // The third colour is added only when its default is non-empty. When present it moves p and
      // q from positions 2–3 to 3–4.
      var aux = defC[i].Length > 0
        ? new EffectOpt($"lights.dualfx3.{pre}{i}.c", Dfx3CLabel(n), OptKind.Color, defC[i], 0, 1, 0.05, Group: "颜色")
        : null;
      if (aux is not null) opts.Add(aux);
      opts.Add(new($"lights.dualfx3.{pre}{i}.p", spec[i][0].Item1, OptKind.Range, defP[i], spec[i][0].Item3, spec[i][0].Item4, spec[i][0].Item5, spec[i][0].Item2, Group: spec[i][0].Item6));
      opts.Add(new($"lights.dualfx3.{pre}{i}.q", spec[i][1].Item1, OptKind.Range, defQ[i], spec[i][1].Item3, spec[i][1].Item4, spec[i][1].Item5, spec[i][1].Item2, Group: spec[i][1].Item6));
      return opts.ToArray();
    })];
}
