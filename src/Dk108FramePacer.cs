using System.Diagnostics;

namespace DeviceBattery;

/// <summary>DK108 2.4G 帧节拍：两次写之间至少间隔 intervalMs（默认 40 ms）。</summary>
internal sealed class Dk108FramePacer
{
    private readonly Func<double> now;
    private readonly Action<double> wait;
    private double? last;

    public Dk108FramePacer(Func<double>? now = null, Action<double>? wait = null)
    {
        this.now = now ?? (() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        this.wait = wait ?? (ms => Thread.Sleep(TimeSpan.FromMilliseconds(ms)));
    }

    public void MarkStart() => last = now();

    public void Pace(double intervalMs = 40)
    {
        double t = now();
        // Sleeps only the remainder: 15 ms since the last write waits 25 ms. Without MarkStart the
        // first call never waits.
        if (last is double prev && intervalMs - (t - prev) > 0)
            wait(intervalMs - (t - prev));
        // Re-read after sleeping so the next gap is measured from the moment this write may go
        // out.
        last = now();
    }
}
