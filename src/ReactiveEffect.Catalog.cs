/*
 * Supplies the small factories and adapters the catalogue is built from: new simulation instances,
 * and ambient effects that take a key's cell colour from the current simulation frame. It also
 * makes the paired music effects for the dual-layer layout and provides helpers that filter listed
 * effects and group them by colour family.
 */
using System.Threading;

namespace DeviceBattery;

/// <summary>目录构建用的小函数：格子小游戏、双层音乐灯效、列出筛选与配色家族分组。</summary>
public sealed partial class ReactiveEffect
{
    static GalagaSim NewGalagaAuto() => new(false); // 自动演示：不接按键

    static TetrisSim NewTetris() => new();

    static ExtraCore.Life NewLife() => new();

    static ExtraCore.Hourglass NewHourglass() => new();

    /// <summary>
    /// Every key calls Frame(t) on the one shared galagaAuto instance, and FcGrid.At picks that
    /// key's cell from the result.
    /// </summary>
    static RGB AmbGalaga(double t, KeySlot k, double x, double y) => FcGrid.At(galagaAuto.Value.Frame(t), k);

    static RGB AmbTetris(double t, KeySlot k, double x, double y) => FcGrid.At(tetris.Value.Frame(t), k);

    static int ComparePressTime(Press a, Press b) => a.T.CompareTo(b.T);

    /// <summary>双层灯位的音乐特效：每种一对（跟曲 / 原版）。</summary>
    static IEnumerable<ReactiveEffect> DualMusAll()
    {
        // Yields two effects per music kind, the follow version first and then the original, so n
        // kinds give 2n entries; each effect gets its own renderer holding its kind and flag.
        for (int kind = 0; kind < DualFx2.MusNames.Length; kind++)
            foreach (bool original in new[] { false, true })
            {
                var r = new Dfx2MusicRenderer { kd = kind, original = original };
                yield return new ReactiveEffect(original ? DualFx2.MusOrigNames[kind] : DualFx2.MusNames[kind], r.Render)
                {
                    Ambient = true,
                    Music = true,
                    RenderT = r.RenderT,
                    RenderDual = r.RenderDual,
                };
            }
    }

    // Withdrawn effects stay registered for renames but are no longer listed.
    static bool IsListedAmbient(ReactiveEffect e) => !FxRename.Withdrawn(e.Name);

    static bool HasFamily(ReactiveEffect e) => Family(e.Name) != null;

    /// <summary>
    /// The ! expects Family to return a value, so this must run only on effects HasFamily has let
    /// through.
    /// </summary>
    static string FamilyOf(ReactiveEffect e) => Family(e.Name)!.Value.Item1;

    static string FamilyKey(IGrouping<string, ReactiveEffect> g) => g.Key;

    static ReactiveEffect[] FamilyMembers(IGrouping<string, ReactiveEffect> g) => g.ToArray();
}
