using System;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// Per-key blend of the current and the next frame across one transition:
/// each channel is interpolated by the transition's per-key weight, scaled
/// by the dimmer and raised to at least the transition's per-key floor.
/// </summary>
internal static class ShowFrameBlend
{
    public static byte[] Blend(byte[] fa, byte[] fb, KeySlot[] L, Transform tr, int id, double progress)
    {
        // An empty layout returns fb itself, not a copy.
        if (L.Length == 0) return fb;
        // Key unit from the median key height.
        var heights = L.Select(k => (double)k.Rect.Height).OrderBy(h => h).ToArray();
        // Median height times 1.03, at least 1; a median of 40 gives 41.2.
        double keysPerRow = Math.Max(1, (heights.Length == 0 ? 32.0 : heights[heights.Length / 2]) * 1.03);
        double minX = double.PositiveInfinity, maxX = double.NegativeInfinity, minY = double.PositiveInfinity, maxY = double.NegativeInfinity;
        foreach (var k in L)
        {
            minX = Math.Min(minX, k.Rect.Left / keysPerRow);
            maxX = Math.Max(maxX, k.Rect.Right / keysPerRow);
            minY = Math.Min(minY, k.Rect.Top / keysPerRow);
            maxY = Math.Max(maxY, k.Rect.Bottom / keysPerRow);
        }
        var g = new ShowCore.Geo(minX, maxX, minY, maxY, Math.Max(1, maxX - minX), Math.Max(1, maxY - minY), (minX + maxX) / 2);
        // Starts from fa, so slots outside the layout keep the current frame.
        var fc  = (byte[])fa.Clone();
        double dim = ShowCore.Dim(id, progress);
        foreach (var k in L)
        {
            // The uint cast also rejects negative slots.
            if ((uint)k.Slot >= 128) continue;
            double unitX = k.Cx / keysPerRow, unitY = k.Cy / keysPerRow;
            if (tr.FlipH) unitX = g.x0 + g.x1 - unitX;
            if (tr.FlipV) unitY = g.y0 + g.y1 - unitY;
            var (b, minV) = ShowCore.Trans(id, progress, unitX, unitY, k.Slot, g);
            for (int c = 0; c < 3; c++)
            {
                int ch = k.Slot * 3 + c;
                if (ch >= fa.Length || ch >= fb.Length || ch >= fc.Length) break;
                double ca = fa[ch] / 255.0, cb = fb[ch] / 255.0;
                // Example: ca 0.2, cb 0.6, b 0.5 gives 0.4; dim 0.5 gives 0.2; above a floor of
                // 0.1 it stays, stored as 51.
                double v  = Math.Max((ca + (cb - ca) * b) * dim, minV);
                fc[ch]    = (byte)Math.Clamp(Math.Round(v * 255.0), 0, 255);
            }
        }
        return fc;
    }
}
