using System;
using System.Collections.Generic;
using System.Text.Json;
using Jint;
namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    /// <summary>响应式渲染函数:收当前按键、按住的键、速度 -> 一帧 RGB(灯数 × 3)。</summary>
    public delegate byte[] RenderFn(double now, IReadOnlyList<Press> presses,
        ISet<int> held, double speed, KeySlot[] keys);

    /// <summary>多两个参数的渲染:t 是岛屿的变换,dy 是纵向偏开的灯数。</summary>
    public delegate byte[] DualFn(double now, IReadOnlyList<Press> presses, ISet<int> held,
        double speed, KeySlot[] keys, Transform t, double dy);

}
