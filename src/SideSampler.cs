/*
 * Turns a frame of key colours into colours for a side bar. The constructor fixes, for each LED,
 * which keys it mixes and with what weights. Colors then applies those weights to every frame and,
 * when a prefix was given, the strip brightness factor.
 */
namespace DeviceBattery;

/// <summary>侧灯环境光：沿灯条取每颗点位附近按键的平均色。
/// 贡献按 ~距离⁻² 反比(近的亮、远的渐灭)，只取最近 4 个按键，权重归一。
/// AvgFirst 之前的点位取全键盘平均。</summary>
internal sealed class SideSampler
{
    readonly (int slot, double w)[][] w;
    readonly string prefix;
    public readonly SideBar Bar;
    public SideSampler(SideBar bar, KeySlot[] keys, string prefix = null)
    {
        Bar = bar; this.prefix = prefix;
        var ks = keys.Where(k => k.Rect.Width > 0 && k.Rect.Height > 0).ToArray();
        var all = ks.Select(k => (k.Slot, 1.0 / Math.Max(1, ks.Length))).ToArray();
        w = Enumerable.Range(0, bar.Count).Select(i =>
        {
            if (i < bar.AvgFirst) return all;
            var p = bar.Point(i);
            // Each LED blends its four nearest keys by centre distance, each weighted 1/(d+8)² and
            // normalised to sum to 1; the +8 keeps the weight finite for a key right under the
            // point. For example, distances 0 and 8 give 1/64 and 1/256, which normalise to 0.8
            // and 0.2.
            var cand = ks.Select(k => (k.Slot, d: Math.Sqrt(Math.Pow(k.Rect.X + k.Rect.Width / 2f - p.X, 2) + Math.Pow(k.Rect.Y + k.Rect.Height / 2f - p.Y, 2))))
                .OrderBy(x => x.d).Take(4).Select(x => (x.Slot, 1.0 / Math.Pow(x.d + 8, 2))).ToArray();
            double sum = cand.Sum(x => x.Item2);
            return cand.Select(x => (x.Slot, sum > 0 ? x.Item2 / sum : 0.0)).ToArray();
        }).ToArray();
    }
    public byte[] Colors(byte[] f)
    {
        var o = new byte[w.Length * 3];
        for (int i = 0; i < w.Length; i++)
        {
            double r = 0, g = 0, b = 0;
            // A slot past the end of the frame adds nothing, which darkens that LED instead of
            // failing.
            foreach (var (slot, k) in w[i])
                if ((slot + 1) * 3 <= f.Length) { r += f[slot * 3] * k; g += f[slot * 3 + 1] * k; b += f[slot * 3 + 2] * k; }
            o[i * 3] = (byte)Math.Min(255, Math.Round(r));
            o[i * 3 + 1] = (byte)Math.Min(255, Math.Round(g));
            o[i * 3 + 2] = (byte)Math.Min(255, Math.Round(b));
        }
        if (prefix != null) StripBright.Apply(o, 0, w.Length, prefix);
        return o;
    }
}
