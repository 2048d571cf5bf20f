/*
 * Collects lag figures for key remapping and the UI. Slow operations go into a 20-entry ring and
 * the log, and hook callback timings add up in static counters. A timer posts to the UI context
 * once a second and measures how late each post runs. Describe turns all of it into text for
 * diagnostics.
 */
using System.Diagnostics;

namespace DeviceBattery;

/// <summary>
/// 改键和界面的卡顿记账:慢的操作记一笔([卡顿]),钩子回调耗时和延迟、重装和重列次数留给诊断。
/// Start 之后每秒往界面线程投一下,主线程卡住就记下来(带上改键此刻的状态)。
/// </summary>
internal static class KMPerf
{
    public static int Rescans;          // 插拔后重列键盘
    public static int Reinstalls;       // 看门狗重装钩子
    static long hookCalls;
    static double hookMaxMs, hookSumMs;
    static int lagMaxMs;
    static readonly Queue<string> recent = new();
    static System.Threading.Timer? watch;

    public static long Stamp() => Stopwatch.GetTimestamp();
    static double Ms(long t0) => (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;

    public static void Op(string what, double ms)
    {
        // Only the 20 newest entries are kept; older ones are dropped from the front.
        lock (recent) { recent.Enqueue($"{DateTime.Now:HH:mm:ss} {what} {ms:0}ms"); while (recent.Count > 20) recent.Dequeue(); }
        KMLog.Write($"{what} 用了 {ms:0}ms", "[卡顿]");
    }

    /// <summary>界面线程上的一次操作:超过 200ms 记一笔。</summary>
    public static void UiOp(string what, long t0)
    {
        var ms = Ms(t0);
        if (ms > 200) Op("主线程·" + what, ms);
    }

    public static void Hook(double ms, int lag)
    {
        hookCalls++; hookSumMs += ms;
        if (ms > hookMaxMs) hookMaxMs = ms;
        if (lag > lagMaxMs) lagMaxMs = lag;
    }

    /// <summary>using 包住一段改键操作:超过 50ms 记一笔。</summary>
    public static IDisposable Measure(string what) => new Span(what);
    sealed class Span : IDisposable
    {
        readonly string what; readonly long t0 = Stamp();
        public Span(string what) => this.what = what;
        public void Dispose() { var ms = Ms(t0); if (ms > 50) Op("改键·" + what, ms); }
    }

    /// <summary>主线程看门狗:每秒投一次,晚到 500ms 以上记一笔。</summary>
    public static void Start(SynchronizationContext ui, Func<string> state)
    {
        // A second Start call is ignored, so at most one watchdog timer exists.
        if (watch != null) return;
        int busy = 0;
        watch = new System.Threading.Timer(_ =>
        {
            // busy stays 1 until the posted callback runs. While the UI thread is stuck, no
            // further posts pile up, and one post measures the whole stall.
            if (Interlocked.Exchange(ref busy, 1) == 1) return;
            var t0 = Stamp();
            // Lateness is measured from the timer tick to the callback running. Anything above 500
            // ms is logged with the caller's state string.
            ui.Post(_ => { var ms = Ms(t0); Volatile.Write(ref busy, 0); if (ms > 500) Op($"主线程卡住(改键:{state()})", ms); }, null);
        }, null, 1000, 1000);
    }

    public static string Describe()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"耗时:钩子回调 {hookCalls} 次,平均 {(hookCalls == 0 ? 0 : hookSumMs / hookCalls):0.00}ms、最长 {hookMaxMs:0.0}ms、最大延迟 {lagMaxMs}ms · 重装钩子 {Reinstalls} 次 · 插拔重列 {Rescans} 次");
        lock (recent) foreach (var r in recent) sb.AppendLine("  慢:" + r);
        return sb.ToString().TrimEnd();
    }
}
