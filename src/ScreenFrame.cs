/*
 * Holds one downsampled frame of the primary display as row-major RGB doubles, three per cell, and
 * averages rectangles of it given as 0–1 fractions.
 */
namespace DeviceBattery;

using System;

/// <summary>主显示器本帧的可靠像素读数,发光和侧栏边框共用。</summary>
internal sealed class ScreenFrame {
    public int W, H;
    public double[] Pixels = [];
    public RGB Main;

    /// <summary>
    /// Returns black on an empty or short frame, and clamping keeps at least one cell. With bottom
    /// set, rows weigh 0.15 + 2·y² by their centre: 1.77 at y = 0.9 versus 0.17 at y = 0.1.
    /// </summary>
    public RGB Avg(double x0, double x1, double y0, double y1, bool bottom = false) {
        if (W < 1 || H < 1 || Pixels.Length < W * H * 3)
            return RGB.Black;
        var x0I = Math.Clamp((int)(x0 * W), 0, W - 1);
        var x1I = Math.Clamp((int)Math.Ceiling(x1 * W) - 1, x0I, W - 1);
        var y0I = Math.Clamp((int)(y0 * H), 0, H - 1);
        var y1I = Math.Clamp((int)Math.Ceiling(y1 * H) - 1, y0I, H - 1);
        double r = 0, g = 0, b = 0, acc = 0;
        for (var y = y0I; y <= y1I; y++) {
            var centerY = (y + 0.5) / H;
            var weight = bottom ? 0.15 + 2.0 * centerY * centerY : 1.0;
            for (var x = x0I; x <= x1I; x++) {
                var p = (y * W + x) * 3;
                r += Pixels[p] * weight; g += Pixels[p + 1] * weight; b += Pixels[p + 2] * weight; acc += weight;
            }
        }
        return new RGB(r / acc, g / acc, b / acc);
    }
}
