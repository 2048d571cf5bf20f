using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// 灯光秀缩略图的挑选——「最好看的几帧叠出来」那套式样的纯算法。
///
/// 挑帧本身要真正在灯光秀里跑出结果才有信号，所以 Build 只管「给定 N 帧怎么挑」，
/// 跑的事交给设置界面。拆成纯函数是为了可以不开界面把边界全试一遍，
/// 也为了叠加的那步不能把流水特效抹平——那会让灯都差不多亮，亮度分也就不管用了。
/// </summary>
static class ShowThumb
{
    public const int MaxSlices = 6;    // 叠出个样张，最多 6 层
    public const int Samples   = 8;    // 时间上均匀采样的帧数，够粗但见得到不同时刻
    /// <summary>
    /// 饱和度在打分里的权重——高亮低彩的整面白 vs 稍暗但有颜色的灯带，这一项决定谁会被挑出来，
    /// 权重太大了会专挑单色高亮（整面白）打头，那就完全失去挑的意义了。
    /// 同时也是叠加时相邻两层之间的过渡宽度。
    /// </summary>
    public const double Blend = 0.25;

    /// <summary>
    /// Spreads at most 6 indices evenly over n, keeping both ends: n=11 gives 0,2,4,6,8,10. For
    /// n≤6, every index is returned.
    /// </summary>
    public static int[] Pick(int n) =>
        n > MaxSlices
            ? Enumerable.Range(0, MaxSlices).Select(i => (int)Math.Round(i * (n - 1) / (double)(MaxSlices - 1))).ToArray()
            : Enumerable.Range(0, n).ToArray();

    /// <summary>
    /// Midpoints of 8 equal intervals, so no sample lands on the loop seam: dur=8 gives 0.5, 1.5 …
    /// 7.5. Durations under 0.1 count as 0.1.
    /// </summary>
    public static double[] Times(double dur) =>
        Enumerable.Range(0, Samples).Select(j => (j + 0.5) / Samples * Math.Max(0.1, dur)).ToArray();

    public static double Score(byte[]? f, IReadOnlyList<int> slots)
    {
        // Frames are RGB triplets indexed by slot, and slots past the end are skipped. -1 for
        // nothing measurable keeps any real frame (≥0) ahead.
        if (f == null || slots.Count == 0) return -1;
        double bright = 0, sat = 0;
        int n = 0;
        foreach (int i in slots)
        {
            int o = i * 3;
            if (o + 2 >= f.Length) continue;
            int hi = Math.Max(f[o], Math.Max(f[o + 1], f[o + 2]));
            int lo = Math.Min(f[o], Math.Min(f[o + 1], f[o + 2]));
            bright += hi / 255.0;
            sat += (hi - lo) / 255.0;
            n++;
        }
        // Mean brightness × (Blend + mean saturation). Full white scores 0.25, while red at 128
        // scores about 0.5×0.75≈0.38, so the dimmer coloured frame wins.
        return n == 0 ? -1 : bright / n * (Blend + sat / n);
    }

    public static double Lit(byte[]? f, IReadOnlyList<int> slots)
    {
        if (f == null || slots.Count == 0) return 0;
        int lit = 0, n = 0;
        foreach (int i in slots)
        {
            int o = i * 3;
            if (o + 2 >= f.Length) continue;
            n++;
            // Lit means the brightest channel exceeds 63.75, i.e. is 64 or more.
            if (Math.Max(f[o], Math.Max(f[o + 1], f[o + 2])) > 255 / 4.0) lit++;
        }
        return n == 0 ? 0 : (double)lit / n;
    }

    public static double HeroScore(byte[]? f, IReadOnlyList<int> slots)
    {
        if (f == null || slots.Count == 0) return -1;
        double sum = 0;
        int lit = 0, n = 0;
        foreach (int i in slots)
        {
            int o = i * 3;
            if (o + 2 >= f.Length) continue;
            n++;
            int hi = Math.Max(f[o], Math.Max(f[o + 1], f[o + 2]));
            int lo = Math.Min(f[o], Math.Min(f[o + 1], f[o + 2]));
            if (hi > 255 / 4.0)
            {
                lit++;
                sum += hi / 255.0 * (Blend + (hi - lo) / 255.0);
            }
        }
        // Averages only over lit slots, then scales by 0.15 + lit fraction. A sparse frame is
        // penalised but never zeroed while anything is lit.
        return n == 0 || lit == 0 ? 0 : sum / lit * (0.15 + (double)lit / n);
    }

    /// <summary>
    /// 每个采样段挑分最高的一帧；这些帧亮灯比例的中位数够高就按 x 叠成一张，
    /// 否则退回到所有帧里最好看的单帧（第二项为 false）。
    /// </summary>
    public static (byte[] Frame, bool Composed) Build(IReadOnlyList<IReadOnlyList<byte[]>> samples, double[] x, IReadOnlyList<int> slots, int len)
    {
        // A sample whose frames are all null yields null here; Compose treats a null layer as
        // black.
        var best = samples.Select(fs => fs.Where(f => f != null).OrderByDescending(f => Score(f, slots)).FirstOrDefault()).ToList();
        double[] lit = best.Where(f => f != null).Select(f => Lit(f, slots)).OrderBy(v => v).ToArray();
        double median = lit.Length == 0 ? 0 : lit.Length % 2 == 1 ? lit[lit.Length / 2] : (lit[lit.Length / 2 - 1] + lit[lit.Length / 2]) / 2;
        // With no usable frame at all, this composes an all-black buffer.
        if (lit.Length == 0 || median >= 0.5) return (Compose(best, x, len), true);

        // Reached only when some frame is non-null, so First() has a result. Output is cut or
        // zero-padded to len.
        byte[] hero = samples.SelectMany(fs => fs).Where(f => f != null).OrderByDescending(f => HeroScore(f, slots)).First();
        var outp = new byte[len];
        Array.Copy(hero, outp, Math.Min(len, hero.Length));
        return (outp, false);
    }

    /// <summary>
    /// 按每盏灯的横向位置 x（0~1）取对应那一层的颜色，层与层交界处平滑过渡。
    /// </summary>
    public static byte[] Compose(IReadOnlyList<byte[]?> frames, double[] x, int len)
    {
        var outp = new byte[len];
        int n = frames.Count;
        if (n == 0) return outp;
        // Each inner boundary gets a Blend-wide window, half on each side; the outer edges get
        // none. With 4 layers, x=0.49 gives pos 1.96 and t=(0.96−0.875)/0.25=0.34, eased to ≈0.27.
        // x=0.5 gives 0.5, so colour stays continuous.
        double edge = Blend / 2;
        for (int i = 0; i < x.Length && i * 3 + 2 < len; i++)
        {
            // Lamps without a position stay black.
            if (double.IsNaN(x[i])) continue;
            double pos = Math.Clamp(x[i], 0, 1) * n;
            int slice = Math.Min(n - 1, (int)pos);
            double frac = pos - slice;
            int from = slice, to = slice;
            double t = 0;
            if (frac > 1 - edge && slice < n - 1)
            {
                to = slice + 1;
                t = (frac - (1 - edge)) / Blend;
            }
            else if (frac < edge && slice > 0)
            {
                from = slice - 1;
                t = (frac + edge) / Blend;
            }
            // Smoothstep: the weight has zero slope at both ends of the window.
            t = t * t * (3 - 2 * t);
            for (int ch = 0; ch < 3; ch++)
            {
                int at = i * 3 + ch;
                double a = Channel(frames[from], at);
                double b = Channel(frames[to], at);
                outp[at] = (byte)Math.Clamp(Math.Round(a + (b - a) * t), 0, 255);
            }
        }
        return outp;
    }

    static int Channel(byte[]? f, int at) => f == null || at >= f.Length ? 0 : f[at];
}
