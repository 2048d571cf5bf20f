using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace DeviceBattery;

/// <summary>互动灯效定义(<see cref="Reactive"/> / <see cref="Overlays"/> 与环境背景)。</summary>
public sealed partial class ReactiveEffect
{

    private static byte[] CrossCurtainFrame(double now, IReadOnlyList<Press> ps, double sp, KeySlot[] L, double? ledDy)
    {
        // Also keeps the median lookup below from indexing an empty key array.
        if (ps.Count == 0 || L.Length == 0) return Pack(L, _ => C.Black);
        var c = OptColor(OCrossCurtainColor);
        int half = Math.Min(2, Math.Max(0, (int)Math.Round(OptNum(OCrossCurtainWidth)))); // 0 细 1 标准 2 粗
        double len = Math.Min(3, Math.Max(0.5, OptNum(OCrossCurtainLen)));
        // 中位键 X 作单位尺(×1.03)
        var centers = L.Select(k => k.X).OrderBy(x => x).ToArray();
        // The unit is at least 1; a median X of 10 gives 10.3.
        double U = Math.Max(1, centers[centers.Length / 2] * 1.03);
        // Lifetime is 0.48 times the length setting, so 0.48 at 1× and 1.44 at 3×.
        double totLife = (Math.Max(CcCoreHold, 0.32) + CcFade) * len;
        // Age is scaled by speed, floored at 0.6, so slow settings stretch a press by at most
        // 1/0.6.
        double d = Math.Max(CcMinSpeed, sp);
        var src = new List<(double X, double Y, double T)>();
        // Presses stamped in the future or already past their lifetime are dropped.
        foreach (var p in ps) { double age = (now - p.T) * d; if (age >= 0 && age < totLife) src.Add((p.X, p.Y, age)); }
        if (src.Count == 0) return Pack(L, _ => C.Black);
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
    }

    internal static ReactiveEffect MakeCustom(string name, bool music, RenderFn render, Func<double, double, KeySlot[], Transform, byte[]> renderT) =>
        new(name, render) { Ambient = true, Music = music, RenderT = renderT };
}
