using System;
using System.Collections.Generic;
using System.Text.Json;
using Jint;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    /// 自定义小程序的配置值:颜色 / 数值 / 开关 / 选项 / 颜色列表 / 文字
    public enum OptKind { Color, Range, Toggle, Choice, ColorList, Text }

    /// <summary>响应式渲染函数:收当前按键、按住的键、速度 -> 一帧 RGB(灯数 × 3)。</summary>
    public delegate byte[] RenderFn(double now, IReadOnlyList<Press> presses,
        ISet<int> held, double speed, KeySlot[] keys);

    /// <summary>多两个参数的渲染:t 是岛屿的变换,dy 是纵向偏开的灯数。</summary>
    public delegate byte[] DualFn(double now, IReadOnlyList<Press> presses, ISet<int> held,
        double speed, KeySlot[] keys, Transform t, double dy);

    private delegate RGB AmbFn(double t, KeySlot k, double x, double y);

    private delegate RGB MusFn(Music m, double t, double nx, double ny, KeySlot k);

    private delegate RGB ShapeFn((double, double, double)[] st, double T, double x, double y);

    private delegate void TrendFrame(double t, TrendLay lay, double[] U, double[] V, TrendFx.Aud A, RGB[] o);

    private static System.Collections.Generic.IEnumerable<ReactiveEffect> LoveShowAll()
    {
        // The reactive signature is adapted by dropping presses and held keys, so keypresses never
        // change this effect's output. RenderT points at the same renderer, which gets the
        // caller's value where this path passes default.
        yield return new ReactiveEffect("LOVE 开机秀", (now, presses, held, speed, keys) =>
            LoveShowFrame(now, speed, keys, default))
        {
            Ambient = true,
            RenderT = LoveShowFrame,
        };//永远开着的
    }
}
