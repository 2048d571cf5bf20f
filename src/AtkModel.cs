using HidSharp;

namespace DeviceBattery;

// ATK HID 布局键盘:FUZZY 63 V2 / RS6 V2 共用。
internal sealed record AtkModel(string Tag, int Cols, int Leds,
    Func<HidDevice?> Find, (int Slot, int Code)[] Extra,
    byte Cmd = 0x1D, int[]? RowLens = null, bool Boost = false, int MinVersion = 0,
    int[]? Wire = null, int FrameMs = 0)
{
    /// <summary>
    /// Logical slot i copies rgb bytes 3i..3i+2 to 3*wire[i], e.g. wire[1]=13 copies bytes 3..5 to
    /// 39..41. Unmapped lamps stay black.
    /// </summary>
    public static byte[] ToWire(byte[] rgb, int[] wire, int leds)
    {
        // 物理灯号可能超出帧长:越界访问前必须校验。
        var w = new byte[leds * 3];
        for (var i = 0; i < wire.Length && i * 3 + 2 < rgb.Length; i++)
            if (wire[i] >= 0 && (wire[i] + 1) * 3 <= w.Length) Array.Copy(rgb, i * 3, w, wire[i] * 3, 3);
        return w;
    }

    // 256 级 LUT:暗侧抬起。
    public static readonly byte[] BoostLut = Enumerable.Range(0, 256).Select(v =>
        (byte)Math.Round(255 * Math.Pow(v / 255.0, 0.70), MidpointRounding.AwayFromZero)).ToArray();
}
