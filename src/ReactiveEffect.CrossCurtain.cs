/*
 * Renders one frame of the cross-curtain press effect: it keeps presses still within their
 * speed-scaled lifetime, then paints keys with CrossCurtainPaint, or returns an all-black frame
 * when none remain.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace DeviceBattery;

/// <summary>互动灯效定义(<see cref="Reactive"/> / <see cref="Overlays"/> 与环境背景)。</summary>
public sealed partial class ReactiveEffect
{

    private static byte[] CrossCurtainFrame(double now, IReadOnlyList<Press> ps, double sp, KeySlot[] L, double? ledDy)
    {
        if (ps.Count == 0 || L.Length == 0) return Pack(L, _ => RGB.Black);
        var c = OptColor(OCrossCurtainColor);
        // The option is rounded, then clamped to 0..2.
        int half = Math.Min(2, Math.Max(0, (int)Math.Round(OptNum(OCrossCurtainWidth)))); // 0 细 1 标准 2 粗
        double len = Math.Min(3, Math.Max(0.5, OptNum(OCrossCurtainLen)));
        // 中位键 X 作单位尺(×1.03)
        var centers = L.Select(k => k.Cx).OrderBy(x => x).ToArray();
        // The unit is the median key centre X times 1.03, at least 1; a median of 100 gives U =
        // 103.
        double U = Math.Max(1, centers[centers.Length / 2] * 1.03);
        // Lifetime is core hold (at least 0.32) plus fade, scaled by len (0.5..3).
        double totLife = (Math.Max(CcCoreHold, 0.32) + CcFade) * len;
        double d = Math.Max(CcMinSpeed, sp);
        var src = new List<(double X, double Y, double T)>();
        // Age is stretched by speed d; future presses (negative age) and expired ones are dropped.
        foreach (var p in ps) { double age = (now - p.T) * d; if (age >= 0 && age < totLife) src.Add((p.X, p.Y, age)); }
        if (src.Count == 0) return Pack(L, _ => RGB.Black);
        return Pack(L, new CrossCurtainPaint { src = src, U = U, len = len, ledDy = ledDy, half = half, c = c }.Paint);
    }

    internal static ReactiveEffect MakeCustom(string name, bool music, RenderFn render, Func<double, double, KeySlot[], Transform, byte[]> renderT) =>
        new(name, render) { Ambient = true, Music = music, RenderT = renderT };
}
