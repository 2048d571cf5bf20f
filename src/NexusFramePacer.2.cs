// 帧节奏控制:帧间隔不低于 40 ms(约 25 fps),连续相同的帧每 150 ms 重发一次(保活)。
using System;
using System.Diagnostics;
using System.Threading;

namespace DeviceBattery;

/// <summary>
/// Paces frame sending: ShouldSend blocks until 40 ms have passed since the previous call's start,
/// then returns true when the frame changed or 150 ms passed since the last send. The clock and
/// wait are injectable, and Reset makes the next call skip the wait.
/// </summary>
internal sealed class NexusFramePacer
{
    public const double IntervalMs = 40.0;
    public const double KeepAliveMs = 150.0;
    private readonly Func<double> now;
    private readonly Action<double> wait;
    private double? lastStart;

    public NexusFramePacer(Func<double>? now = null, Action<double>? wait = null)
    {
        this.now = now ?? (() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
        this.wait = wait ?? (ms => Thread.Sleep(TimeSpan.FromMilliseconds(ms)));
    }

    public bool ShouldSend(bool unchanged, Func<double> sinceLastSendMs)
    {
        double tNow = now();
        if (lastStart is { } prev)
        {
            double remaining = IntervalMs - (tNow - prev);
            if (remaining > 0) wait(remaining);
        }
        // Read after waiting, so the next interval counts from now.
        lastStart = now();
        return !unchanged || sinceLastSendMs() >= KeepAliveMs;
    }

    public void Reset() => lastStart = null;
}
