/*
 * Enforces at least 40 ms between successive frame writes by waiting out whatever remains since
 * the last mark. The clock and the wait can be injected.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace DeviceBattery
{
    /// <summary>
    /// 帧节拍器：两次写帧之间至少隔 40 ms，不够就等。
    /// </summary>
    sealed class Dk108FramePacer
    {
        Func<double> now;
        Action<double> wait;
        double? last;
        public Dk108FramePacer(Func<double> now = null, Action<double> wait = null)
        {
            this.now = now ?? (() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
            this.wait = wait ?? (ms => Thread.Sleep(TimeSpan.FromMilliseconds(ms)));
        }
        public void MarkStart() { last = now(); }
        public void Pace()
        {
            double t = now();
            if (last != null)
            {
                // For example, 15 ms since the last mark gives due = 25, so it waits 25 ms. last
                // is re-read after the wait.
                double due = 40 - (t - last.Value);
                if (due > 0) wait(due);
            }
            last = now();
        }
    }
}
