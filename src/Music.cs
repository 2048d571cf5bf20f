using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.CoreAudioApi;

namespace DeviceBattery;

/// <summary>音乐律动的频谱快照:频段、峰值、历史与节拍。</summary>
public sealed class Music
{
    public const int ColN = 24;                                       // 键盘列数

    public int HistN;
    public double HistAge;

    public int KickN;

    /// <summary>
    /// The Beats array is shared between the copies, and a null FlowHist stays null.
    /// </summary>
    public Music Clone() => new()        // 深拷贝,各条历史一起复制
    { Bands = (double[])Bands.Clone(), Peaks = (double[])Peaks.Clone(), Hist = Hist.Select(h => (double[])h.Clone()).ToArray(),
      Raw = (double[])Raw.Clone(), Cols = (double[])Cols.Clone(), ColPeaks = (double[])ColPeaks.Clone(), ColHist = ColHist.Select(h => (double[])h.Clone()).ToArray(),
      Level = Level, Bass = Bass, Treble = Treble, BeatAge = BeatAge, BeatHit = BeatHit, BeatN = BeatN, Beats = Beats,
      Tune = Tune, KickN = KickN, KickAge = KickAge, KickHit = KickHit, HistN = HistN, HistStep = HistStep, HistAge = HistAge,
      FlowHist = FlowHist?.Select(h => (double[])h.Clone()).ToArray() };
    public double[] Cols = new double[ColN];                          // 键盘 24 列
    // 键盘 24 格的峰值 + 历史
    public double[] ColPeaks = new double[ColN];
    public double[][] ColHist = Enumerable.Range(0, 8).Select(_ => new double[ColN]).ToArray();   // 24 格各自独立的历史
    public MusicTune Tune = MusicTune.Soft;
    public const int RawN = 64;                                        // 原始能量档数
    public const double RawLo = 25, RawHi = 16000;
    /// <summary>64 档原始能量,初值 -120。</summary>
    public double[] Raw = Enumerable.Repeat(-120d, 64).ToArray();
    public double HistStep = 0.09;                                     // 历史每格采样间隔

    public double[] Bands = new double[18];           // 18 档频段的值
    public double[] Peaks = new double[18];        // 各档峰值(下标与 Bands 一一对应)
    public double[][] Hist = Enumerable.Range(0, 8).Select(_ => new double[18]).ToArray();   // 18 档的历史

    public double Level, Bass, Treble;                // 整体音量 / 低频 / 高频
    /// <summary>
    /// A start of 9 makes Pulse about e^-45, so no beat shows before the first one.
    /// </summary>
    public double BeatAge = 9;                         // 距上一拍过了多久
    public double BeatHit, KickHit;                   // 上一拍的力度(0..1)
    public int BeatN;
    public (double T, int B, double P)[] Beats = Array.Empty<(double, int, double)>();

    /// <summary>拍子脉冲,随拍后时间衰减</summary>
    public double Pulse(double k = 5) => Math.Exp(-BeatAge * k) * (0.55 + 0.45 * BeatHit);
    /// <summary>低音拍子脉冲,随拍后时间衰减</summary>
    public double KickPulse(double k = 5) => Math.Exp(-KickAge * k) * (0.55 + 0.45 * KickHit);
    public double KickAge = 9;

    /// <summary>流动专用的历史链(可为空)。</summary>
    public double[][] FlowHist;
    /// <summary>按 0..1 的横坐标在 18 档之间插值取频谱</summary>
    public double Band(double u) { double x = Math.Max(0, Math.Min(1, u)) * 17, f = (int)x; double v = f < 17 ? Bands[(int)f] * (1 - (x - f)) + Bands[(int)f + 1] * (x - f) : Bands[17]; return v; }

    /// <summary>输出档索引(四舍五入,两头夹住)。</summary>
    public static int ColIndex(double u) => (int)Math.Round(Math.Max(0, Math.Min(1, u)) * (ColN - 1), MidpointRounding.AwayFromZero);
    /// <summary>输出档频谱读数 = 内部 18 档与 24 输出档按 MusicTune.ColMix 混合。</summary>
    public double Col(double u) { double m = Tune.ColMix; return m <= 0 ? Band(u) : m >= 1 ? Cols[ColIndex(u)] : Band(u) * (1 - m) + Cols[ColIndex(u)] * m; }
    /// <summary>输出档峰值,同口径混合。</summary>
    public double ColPeak(double u) { double m = Tune.ColMix; return m <= 0 ? Peak(u) : m >= 1 ? ColPeaks[ColIndex(u)] : Peak(u) * (1 - m) + ColPeaks[ColIndex(u)] * m; }
    /// <summary>过去第 j 帧的频谱读数 = 18 档链读数与 24 输出档链读数的混合</summary>
    public double HistAt(int j, double u, double[][] src = null)
    {
        double m = Tune.ColMix;
        var H = src ?? Hist;                   // 可传入别的历史链
        // xf is capped at 16 so u = 1 reads h[17] without going past the end.
        double H18() { var h = H[Math.Min(H.Length - 1, Math.Max(0, j))]; double x = Math.Max(0, Math.Min(1, u)) * 17; int xf = Math.Min(16, (int)x); return h[xf] + (h[xf + 1] - h[xf]) * (x - xf); }
        double H24() => ColHist[Math.Min(ColHist.Length - 1, Math.Max(0, j))][ColIndex(u)];
        return m <= 0 ? H18() : m >= 1 ? H24() : H18() * (1 - m) + H24() * m;
    }
    /// <summary>流动专用的"过去第 r 帧"按相位插值读数</summary>
    public double HistFlow(int r, double u)
    {
        // ph is the share of a history step passed since the last sample, 0..1. The step never
        // counts as less than 0.02.
        double ph = Math.Max(0, Math.Min(1, HistAge / Math.Max(0.02, HistStep)));
        if (r <= 0) return Col(u);
        // For example, r = 2 and ph = 0.25 give r2 = 1.75, which mixes 25% of entry 1 with 75% of
        // entry 2.
        double r2 = r - ph; int j = (int)r2; double fr = r2 - j;
        // A null FlowHist makes HistAt read Hist instead.
        return fr < 1e-6 ? HistAt(j, u, FlowHist) : HistAt(j, u, FlowHist) * (1 - fr) + HistAt(j + 1, u, FlowHist) * fr;
    }
    /// <summary>按横坐标取最近一档的峰值</summary>
    public double Peak(double u) => Peaks[Math.Max(0, Math.Min(17, (int)Math.Round(Math.Max(0, Math.Min(1, u)) * 17, MidpointRounding.AwayFromZero)))];
}
