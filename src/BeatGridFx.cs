using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// 节拍网格灯效（音乐）：每个节拍从键盘中线放出一道箭形光带，向两边（或向中线）推过去。
/// ReactiveEffect.BeatGridAll 为每个色板生成一张卡，逐键调用 Px。
/// </summary>
internal static class BeatGridFx
{
    /// <summary>卡名（与 ReactiveEffect.BeatGridOptSets 一一对应）。</summary>
    public static readonly string[] Names = { "节拍箭阵" };

    /// <summary>已改名的旧卡名：旧名的各色板版本沿用现名的灯效。目前没有。</summary>
    public static readonly string[] Gone = Array.Empty<string>();

    /// <summary>参数：速度倍率、方向（0 向外 · 1 向内）、样式、颜色数。</summary>
    public readonly record struct P(double Speed, int Dir, int Style, int Colors);

    /// <summary>一帧的音乐输入：节拍序号、距上一拍的时间、最近的节拍 (距今, 序号, 力度)、低音、档数。</summary>
    public readonly record struct In(int BeatN, double BeatAge, (double T, int B, double P)[] Beats, double Bass, int Rows);

    /// <summary>旧名（或旧名·色板）换成现名；其余名字原样返回。</summary>
    public static string Migrate(string name)
    {
        foreach (var g in Gone)
            if (name == g || name.StartsWith(g + "·", StringComparison.Ordinal)) return Names[0] + name[g.Length..];
        return name;
    }

    public static double Clamp(double v) => v < 0 || double.IsNaN(v) ? 0 : v > 1 ? 1 : v;

    /// <summary>一颗键 (nx, ny ∈ 0..1) 的颜色。</summary>
    public static RGB Px(int id, double nx, double ny, in In o, RGB[] pal, in P p)
    {
        if (pal.Length == 0) return RGB.Black;
        int n = Math.Max(1, Math.Min(p.Colors, pal.Length));
        // Arrow coordinate: 0 on the centre line, 1 at the side edges; the rows bend it into a chevron.
        int rows = Math.Max(2, o.Rows);
        double row = Math.Round(ny * (rows - 1)) / (rows - 1);
        double c = Math.Abs(nx - 0.5) * 2 + Math.Abs(row - 0.5) * 0.5;
        // A faint floor in the current beat's colour breathes with the bass.
        RGB acc = pal[Math.Abs(o.BeatN) % n].Scale(0.06 + 0.1 * Clamp(o.Bass));
        foreach (var (age, b, power) in o.Beats ?? Array.Empty<(double, int, double)>())
        {
            if (age < 0 || age > 1.6 / Math.Max(0.1, p.Speed)) continue;
            // The arrow crosses from the centre to the edge (or back) in 0.9 s at speed 1.
            double front = age * p.Speed / 0.9 * 1.25;
            if (p.Dir == 1) front = 1.25 - front;
            double v = Math.Exp(-Math.Pow((c - front) / 0.09, 2)) * (0.45 + 0.55 * Clamp(power)) * Math.Max(0, 1 - age * p.Speed / 1.6);
            acc = RGB.Max(acc, pal[Math.Abs(b) % n].Scale(v));
        }
        return acc;
    }
}
