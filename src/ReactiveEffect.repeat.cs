using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    private const double DiagSweep = 0.16;

    // Another generation of option registration (PlayOpts); the lazy properties that read these
    // fields (OEcgTrioSpeed, ODualRbSpeed, ODfx3KeyGlow …) build the options the settings use.
    private static ReactiveEffect.EffectOpt _oDfx2Rainbow = PlayOpts.Add(new ReactiveEffect.NumOpt(DualPfx2, "(Rainbow)", "渐变色分配度%", 0, 100, 0, 5, "F0"));
    private static ReactiveEffect.EffectOpt[] _oDfx3KeyGlow = { PlayOpts.Add(new ReactiveEffect.NumOpt(DualPkeyGl, "(Glow)", "光晕宽幅%", 0, 200, 100, 10, "F0")), PlayOpts.Add(new ReactiveEffect.NumOpt(DualPkeyGl, "(Rainbow)", "渐变色分配度%", 0, 100, 0, 5, "F0")) };
    private static ReactiveEffect.EffectOpt[] _oDfx3MusGlow = { PlayOpts.Add(new ReactiveEffect.NumOpt(DualPmusGl, "(Glow)", "光晕宽幅%", 0, 200, 100, 10, "F0")), PlayOpts.Add(new ReactiveEffect.NumOpt(DualPmusGl, "(Rainbow)", "渐变色分配度%", 0, 100, 0, 5, "F0"))
    };
    private static ReactiveEffect.EffectOpt _oRbSpeed = PlayOpts.Add(new ReactiveEffect.NumOpt("RB.", "(Speed)", "速度×", 0.1, 10, 0.9, 1, "F1"));
    private static ReactiveEffect.EffectOpt _oRbDir = PlayOpts.Add(new ReactiveEffect.ChoiceOpt("RB.", "(Dir)", "方向", new[] { "→", "←" }, "→", DirParse));
    private static ReactiveEffect.EffectOpt _oRbSpan = PlayOpts.Add(new ReactiveEffect.NumOpt("RB.", "(Span)", "幅度%", 25, 200, 100, 5, "F0"));
    private static ReactiveEffect.EffectOpt _oRbOffset = PlayOpts.Add(new ReactiveEffect.NumOpt("RB.", "(Offset)", "默认偏移°", 0, 359, 0, 5, "F0", wrap: true));
    private static ReactiveEffect.EffectOpt _oRbTilt = PlayOpts.Add(new ReactiveEffect.NumOpt("RB.", "(Tilt)", "左上↔右下°", 0, 90, 0, 5, "F0"));
    private static ReactiveEffect.EffectOpt _oRbCMode = PlayOpts.Add(new ReactiveEffect.ChoiceOpt("RB.", "(CMode)", "色源", new[] { "跟随流光", "跟随底色", "独立渐变色" }, "跟随流光", s => s == "跟随底色" ? 2.0 : s == "独立渐变色" ? 1.0 : 0.0));
    private static ReactiveEffect.EffectOpt _oRbColors = PlayOpts.Add(new ReactiveEffect.PaletteOpt("RB.", "(Gradient)", "渐变色", "#00B2FF,#00FF38,#DBFF00,#FF0F00,#FA00FF"));
    private static ReactiveEffect.EffectOpt _oEcgTrioSpeed = PlayOpts.Add(new ReactiveEffect.NumOpt("PC.", "(TrioSpeed)", "三合一速度", 0.25, 4, 1, 0.25, "F2"));
    private static ReactiveEffect.EffectOpt _oEcgTrioLove = PlayOpts.Add(new ReactiveEffect.NumOpt("PC.", "(TrioLove)", "爱心强度%", 0, 100, BeatHearts.DefLove, 5, "F0"));
    private static ReactiveEffect.EffectOpt _oEcgTrioBright = PlayOpts.Add(new ReactiveEffect.NumOpt("PC.", "(TrioBright)", "爱心亮度%", 25, 150, BeatHearts.DefBright, 5, "F0"));
    // The notes that stood on those fields:
    /// <summary>
    /// Static field initializers run once, when the type initializes, in textual order within this
    /// file. The PlayOpts.Add calls here therefore register in the order written, but the language
    /// fixes no order against initializers in other files of this partial class. An exception
    /// thrown by any initializer surfaces as TypeInitializationException and leaves the whole class
    /// unusable.
    /// </summary>
    /// <summary>
    /// Both slots share one prefix and differ only by key. The same "(Glow)" and "(Rainbow)" keys
    /// recur under DualPmusGl and DualPfx2, so the prefix is the only part that tells those options
    /// apart.
    /// </summary>
    /// <summary>
    /// Degrees stop at 359 because 360 is the same angle as 0.
    /// </summary>
    /// <summary>
    /// The mapped numbers don't follow list position. "跟随底色" gives 2 and "独立渐变色" gives 1. "跟随流光"
    /// and any string matching no choice give 0, so an unrecognised stored value behaves like the
    /// default.
    /// </summary>
    /// <summary>
    /// The quarter step pairs with "F2", which shows two decimals, so a value such as 1.25 is
    /// displayed in full. Under "F1" it would lose its second digit.
    /// </summary>

    // Another form of WelnoraMus (ReactiveEffect.BeatGridAndDualFx2.cs), on a Music API that stands nowhere; WelnoraMusRun renders it.
  private static ReactiveEffect WelnoraMus(int id, string name, (double H, double S, double V)[] st) =>
    new(name, (t, presses, held, sp, keys) => {
      var m = Music.Current();
      // Both render paths step the same envelope with the same t. Whichever runs second in a frame
      // sees dt 0 and does not advance it again.
      var (env, peak) = WelnoraEnvStep(t, m.E());
      return WelnoraMusFx.Px(id, Music.DispT(t), m.X(), m.Y(), in m, st, env, peak);
    }) {
      Ambient = true,
      Music = true,
      RenderT = (t, tAmb, keys, xf) => {
        var m = Music.Current();
        var (env, peak) = WelnoraEnvStep(t, m.E());
        return WelnoraMus(id, st, Music.DispT(t), (x, y) => m.X(xf.FX(x, y)), (x, y) => m.Y(xf.FY(x, y)), in m, env, peak);
      }
    };

    // Another form of Mus (ReactiveEffect.PixelHelpers.cs): a four-argument RenderFn over Music.Load(), which stands nowhere; MusRun renders it.
    static ReactiveEffect Mus(string name, MusFn f) => new(name, (t, nx, ny, k) => f(global::DeviceBattery.Music.Load(), t, nx, ny, k)) {
        Ambient = true, Music = true
    };

    // Another form of the DualAmbAll loop body (ReactiveEffect.DualStyle.cs), on DualFx.AmbRender and AmbOn, which stand nowhere; DualAmbRun renders it.
    // static IEnumerable<ReactiveEffect> DualAmbAll() { for (int kind = 0; kind < DualFx.AmbNames.Length; kind++) {
            int k = kind; // 捕获循环变量:下面的 lambda 都用它
            yield return new ReactiveEffect(DualFx.AmbNames[k], (now, ps, _, sp, L) => DualFx.AmbRender(DualFx.AmbNames[k], ps, now, sp, L))
            {
                Ambient = true,
                RenderT = (now, sp, L, _) => DualFx.AmbRender(DualFx.AmbNames[k], [], now, sp, L),
                RenderDual = (now, ps, _, sp, L, _, dy) =>
                    AmbOn(dy, k <= 1) ? DualFx.AmbRender(DualFx.AmbNames[k], ps, now, sp, L) : null,
            };
    // } }

    // Another form of the per-key paint of CrossCurtainFrame (ReactiveEffect.CrossCurtain.cs), on a MatrixFx that stands nowhere;
    // CrossCurtainPaint paints it.
        return Pack(L, k =>
        {
            RGB col = C.Black;
            double best = 0; int rd = MatrixFx.RDist(L, k); int cd = MatrixFx.CDist(L, k);
            foreach (var (X, Y, age) in src)
            {
                int qR = MatrixFx.RayDist(L, k, Y, X, Y >= U, false);
                int qC = MatrixFx.RayDist(L, k, X, Y, X >= U, true);
                // int.MaxValue marks a key with no row distance; the offset then falls back to a
                // coordinate delta.
                int dR = rd >= int.MaxValue ? MatrixFx.AxisDelta(MatrixFx.ColEdges(L), X, k.X) : MatrixFx.Overlap(qR, rd);
                int dC = cd >= int.MaxValue ? MatrixFx.AxisDelta(MatrixFx.RowEdges(L), Y, k.Y) : MatrixFx.Overlap(qC, cd);
                if (dR > half && dC > half) continue; // 行集 OR 列集
                double op = CrossCurtainLife(age, ledDy == null ? CcCoreHold : CcHaloHold, ledDy == null ? CcHaloFade : CcFade);
                // Each key takes the strongest press; weaker or equal ones are skipped.
                if (op <= best) continue;
                // Row-band keys fade faster: at op 0.5 they give about 0.08, column keys about
                // 0.43.
                double u = Math.Pow(op, dR <= half ? 3.6 : 1.22);
                double v = (dR <= half && dC <= half) ? 1 : u; // 同行同列(包括自身键)=满亮
                // The white flash starts at 0.3 and falls to 0 once age reaches 0.12.
                double w = Math.Max(0, 1 - age / CcFlashT) * CcFlashWhite; // 按下瞬间的白闪
                best = op; col = HScale(c, v) + new RGB(255, 255, 255) * w;
            }
            return col;
        });

    // Other forms of TrendAmb and TrendMus (ReactiveEffect.ScreenTransTrend.cs), on TrendFx.Aud.Silent and MusicAud, which stand nowhere;
    // TrendRun and TrendMusicRun render them.
        private static ReactiveEffect TrendAmb(string name, double period, TrendFrame f)
            => new(name, (now, _, _, _, keys) => { var lay = TrendLayOf(keys); var o = new RGB[keys.Length]; f(now / period, lay, lay.K.U, lay.K.V, TrendFx.Aud.Silent, o); return TrendPack(keys, o); })
            { Ambient = true, RenderT = (t, _, keys, _) => { var lay = TrendLayOf(keys); var o = new RGB[keys.Length]; f(t / period, lay, lay.K.U, lay.K.V, TrendFx.Aud.Silent, o); return TrendPack(keys, o); } };
        private static ReactiveEffect TrendMus(string name, double period, TrendFrame f)
            => new(name, (now, _, _, _, keys) => { var lay = TrendLayOf(keys); var o = new RGB[keys.Length]; f(now / period, lay, lay.K.U, lay.K.V, MusicAud(), o); return TrendPack(keys, o); })
            { Ambient = true, Music = true, RenderT = (t, _, keys, _) => { var lay = TrendLayOf(keys); var o = new RGB[keys.Length]; f(t / period, lay, lay.K.U, lay.K.V, MusicAud(), o); return TrendPack(keys, o); } };

    // Other forms of DualFx3AmbAll, DualFx3MusAll and DualFx3KeyAll (ReactiveEffect.DualFx3.cs), on DualFx3.RenderAmb, RenderMus*,
    // RenderKey and BindCtrls, which stand nowhere; Dfx3AmbientRenderer, Dfx3MusicRenderer and Dfx3KeyFrame render them.
    private static IEnumerable<ReactiveEffect> DualFx3AmbAll() => Enumerable.Range(0, DualFx3.AmbNames.Length).Select(kind => new ReactiveEffect(DualFx3.AmbNames[kind], (_, hue, _, _) => DualFx3.RenderAmb(kind, hue))
        {
            Ambient = true,
            RenderT = (t, _, _, _) => DualFx3.RenderAmb(kind, t),
            RenderDual = (b, curves) =>
            {
                // Curves are bound before every render call, not once.
                DualFx3.BindCtrls(kind, curves);
                return DualFx3.RenderAmb(kind, b.HueClock);
            }
        });
    private static IEnumerable<ReactiveEffect> DualFx3MusAll()
    {
        // Each music kind gives two effects, track-following first and then original. foreach
        // variables are fresh each iteration, so every lambda keeps its own kind and original.
        foreach (int kind in Enumerable.Range(0, DualFx3.MusNames.Length)) foreach (bool original in new[] { false, true }) yield return new ReactiveEffect(original ? DualFx3.MusOrigNames[kind] : DualFx3.MusNames[kind],
            (_, hue, _, tf) =>
            {
                // Centered audio is preferred, with plain Audio as the fallback. With no tf, the
                // audio is null.
                var audio = tf?.CenterAudio ?? tf?.Audio;
                return original ? DualFx3.RenderMusOriginal(kind, audio, hue) : DualFx3.RenderMusTrack(kind, audio, hue);
            })
        {
            Ambient = true,
            Music = true,
            RenderT = (t, _, _, tf) =>
            {
                var audio = tf?.CenterAudio ?? tf?.Audio;
                return original ? DualFx3.RenderMusOriginal(kind, audio, t) : DualFx3.RenderMusTrack(kind, audio, t);
            },
            RenderDual = (b, curves) =>
            {
                DualFx3.BindCtrls(kind, curves);
                var audio = b.CenterAudio ?? b.Audio;
                return original ? DualFx3.RenderMusOriginal(kind, audio, b.HueClock) : DualFx3.RenderMusTrack(kind, audio, b.HueClock);
            }
        };
    }
    private static IEnumerable<ReactiveEffect> DualFx3KeyAll() => Enumerable.Range(0, DualFx3.KeyNames.Length).Select(kind => new ReactiveEffect(DualFx3.KeyNames[kind],
        (rc, hue, _, _) =>
        {
            // The pressed state and the next-key state are read under the render lock, so both
            // come from the same moment.
            lock (rc._renderLock) return DualFx3.RenderKey(kind, rc._lastDown, DualFx3KeyNext(rc), hue);
        })
    {
        RenderDual = (b, curves) =>
        {
            DualFx3.BindCtrls(kind, curves);
            lock (b.RcLock) return DualFx3.RenderKey(kind, b.Down, DualFx3KeyNext(b.RuleCtrl), b.HueClock);
        }
    });

    // Other forms of the bodies of Temporary and FggEffect (ReactiveEffect.ScenesAndFgg.cs), on OptionWrite, LiftColorText, Opt0 and an
    // FggCore API (HudeMap, KeyNum, Sim.Kd) that stand nowhere; SceneScoped and FggRenderer render them.
        var saved = new Dictionary<string, string>();
        // These values are read before the writes below, so saved holds each option as it stood on
        // entry.
        foreach (var k in opts?.Keys ?? Enumerable.Empty<string>()) saved[k] = OptValue(k);
        string? done = color != null ? LiftColorText(color) : null;
        if (color != null) OptionWrite(Opt0(Name), done, scope);
        foreach (var o in opts ?? new Dictionary<string, string>()) OptionWrite(o.Key, o.Value, scope);
        var e = new ReactiveEffect(Name, (t, dn, n, _, ks) =>
        {
            foreach (var o in saved) OptionWrite(o.Key, o.Value, scope); return Render(t, dn, n, 1, ks);
        })
        {
            Ambient = Ambient, Music = Music,
            RenderT = RenderT == null ? null : (t, s, ks, tf) =>
            {
                foreach (var o in saved) OptionWrite(o.Key, o.Value, scope); return RenderT(t, s, ks, tf);
            },
            RenderDual = RenderDual == null ? null : (t, s, ch, sk) =>
            {
                foreach (var o in saved) OptionWrite(o.Key, o.Value, scope); return RenderDual(t, s, ch, sk);
            },
        };
        e.Screen = screen ?? Screen;
        e.ZoneOverlay = ZoneOverlay;
        return e;

    private static ReactiveEffect FggEffect(string name, bool music, Func<FggCore.Geo, FggCore.Sim> make)
        => new(name, (tt, dn, n, _, L) =>
        {
            // A sim is made as soon as a mapped key is down, so every press lands in the same sim.
            // Otherwise a fresh sim is made just for the frame.
            FggCore.Sim? mem = null;
            foreach (var sw in dn) if (FggCore.HudeMap(FggCore.KeyNum(sw.Keycode)) is { } h)
                { mem ??= make(FggGeo(L, TrendFx.Tr)); mem.Kd(h, sw.Timestamp); }
            var im = (mem ?? make(FggGeo(L, TrendFx.Tr)))!.Frame(tt, n.Count > 0);
            return TrendFx.InverseMap(L, im);
        })
        { Ambient = true, Music = music, RenderT = (n, s, L, tr) =>
        {
            var im = make(FggGeo(L, tr)).Frame(n, false);
            return TrendFx.InverseMap(L, im);
        } };
}
