using System;
using System.Diagnostics;
using System.Threading;

namespace DeviceBattery
{
    // Paces frames to a fixed interval; an unchanged frame is only resent after KeepAliveMs
    internal sealed class NexusFramePacer
    {
        public const double IntervalMs = 1000.0 / 25.0, KeepAliveMs = 150;

        public double TargetIntervalMs = IntervalMs;
        readonly Func<double> now;
        readonly Action<double> wait;
        double? lastStart;
        public NexusFramePacer(Func<double> now = null, Action<double> wait = null)
        {
            this.now = now ?? (() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
            this.wait = wait ?? (ms => Thread.Sleep(TimeSpan.FromMilliseconds(ms)));
        }
        public void Pace()
        {
            double t = now();
            // Waits only for the rest of the interval. For example, 15 ms after the last start a
            // 40 ms target waits 25 ms. A late frame does not wait.
            if (lastStart is double s && TargetIntervalMs - (t - s) is double d and > 0)
                wait(d);
            // The clock is read again so any sleep overshoot is not carried into the next frame.
            lastStart = now();
        }
        public bool ShouldSend(bool unchanged, Func<double> sinceLastSendMs, bool prepared = false)
        {
            if (!prepared) Pace();
            // A changed frame is always sent. An unchanged frame is resent only after 150 ms.
            return !unchanged || sinceLastSendMs() >= KeepAliveMs;
        }
        public void Reset() => lastStart = null;
    }
}
