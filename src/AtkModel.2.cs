/*
 * Bundles the per-model settings that each ATK keyboard class passes in. It also holds a shared
 * 256-entry lookup that brightens by a 0.7 power curve: for example, input 128 maps to 157.
 */
using HidSharp;
using System;
using System.Linq;
using static System.Math;

namespace DeviceBattery;

internal sealed record AtkModel(string Tag, int Cols, int Leds, Func<HidDevice> Find, (int, int)[] Extra,
    byte Cmd = 0x1D, int[] RowLens = null, bool Boost = false, int MinVersion = 0)
{
    // 0.7 次幂的亮度查表(见 Boost)
    public static readonly byte[] BoostLut =
        Enumerable.Range(0, 256).Select(v => (byte)Round(255 * Pow(v / 255.0, 0.7), MidpointRounding.AwayFromZero)).ToArray();
}
