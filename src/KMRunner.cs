/*
 * Plays macros on one background thread per source, with runs kept in a dictionary under a lock.
 * Starting a source first stops its previous run, and each thread removes its own entry when its
 * KMRunLoop runs out. Stopping flags the loop and sets Wake, so a sleeping thread wakes at once
 * and the loop can release held keys. Also launches paths through the shell and changes display
 * brightness through WMI on a pool thread.
 */
using System.Diagnostics;
using System.Management;

namespace DeviceBattery;

/// <summary>
/// 放宏:每个来源(按键的用途码、宏组合键的槽位、页面试运行)一条后台线程,按 KMRunLoop 一个个发事件。
/// 停的时候 KMRunLoop 把还按着的键放开。也管「打开应用」和屏幕亮度这两个动作。
/// </summary>
internal static class KMRunner
{
    /// <summary>
    /// One playback: its loop, a display name for logs, its thread, and the event that cuts a wait
    /// short.
    /// </summary>
    sealed class Run
    {
        public KMRunLoop Loop = null!;
        public string Name = "";
        public Thread? T;
        public readonly ManualResetEventSlim Wake = new(false);
    }

    static readonly object gate = new();
    static readonly Dictionary<int, Run> runs = new();
    /// <summary>
    /// int.MinValue keeps the page's trial run apart from real source ids.
    /// </summary>
    const int TrySrc = int.MinValue;   // 页面上「试运行」

    public static bool Busy { get { lock (gate) return runs.Count > 0; } }
    public static bool IsRunning(int src) { lock (gate) return runs.ContainsKey(src); }

    /// <summary>放一个(已解析的)宏动作;同一来源还在放就先停掉。</summary>
    public static void Start(KMAction a, int src)
    {
        if (a.Steps is not { Count: > 0 } steps) return;
        StopSrc(src, "重新开始");
        // A missing interval defaults to 10 ms.
        int interval = a.Interval ?? 10;
        var run = new Run { Loop = new KMRunLoop(KMMacro.Expand(steps, interval), a.Repeat, interval), Name = a.MacroName ?? a.Title };
        // The stopped old thread may still be finishing, but its cleanup only removes the map
        // entry while it still points to that old run, so this new entry survives.
        lock (gate) runs[src] = run;
        KeymapEngine.Log($"放宏「{run.Name}」{steps.Count} 步({KMRepeat.ModeOf(a.Repeat)})");
        run.T = new Thread(() => Play(src, run)) { IsBackground = true, Name = "KMRunner" };
        run.T.Start();
    }

    /// <summary>页面上试运行一段步骤。</summary>
    public static void Macro(List<KMStep> steps, int interval)
        => Start(new KMAction { Type = "macro", Steps = steps, Interval = interval, MacroName = "试运行" }, TrySrc);

    static void Play(int src, Run run)
    {
        try
        {
            while (run.Loop.Next() is { } e)
            {
                // The wait is skipped once stopping, and Wake.Set ends a wait early.
                if (e.WaitMs > 0 && !run.Loop.Stopping) run.Wake.Wait(e.WaitMs);
                // 按下没发出去:不算按着,停的时候不补放开
                if (!KMInject.Key(e.Usage, e.Down) && e.Down) run.Loop.Withdraw(e);
            }
        }
        catch (Exception ex) { KeymapEngine.Log($"宏「{run.Name}」出错:" + ex.Message); }
        finally { lock (gate) if (runs.TryGetValue(src, out var r) && r == run) runs.Remove(src); }
    }

    public static void StopSrc(int src, string why)
    {
        Run? run;
        lock (gate) runs.TryGetValue(src, out run);
        if (run == null) return;
        run.Loop.Stop(); run.Wake.Set();
        KeymapEngine.Log($"停宏「{run.Name}」:{why}");
    }

    /// <summary>全停。wait:等线程把按着的键放完再回来(退出、睡眠)。</summary>
    public static void StopAll(string why, bool wait)
    {
        List<Run> all;
        lock (gate) all = runs.Values.ToList();
        if (all.Count == 0) return;
        foreach (var r in all) { r.Loop.Stop(); r.Wake.Set(); }
        KeymapEngine.Log($"停掉全部 {all.Count} 个宏:{why}");
        // Each thread gets at most 500 ms, so waiting stays bounded even if a thread hangs.
        if (wait) foreach (var r in all) r.T?.Join(500);
    }

    public static void Open(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception e) { KeymapEngine.Log("打开 " + path + " 失败:" + e.Message); }
    }

    /// <summary>屏幕亮度加减(百分点),走 WMI;外接显示器多半不支持。</summary>
    public static void Brightness(int delta) => Task.Run(() =>
    {
        try
        {
            using var get = new ManagementObjectSearcher(@"root\WMI", "SELECT CurrentBrightness FROM WmiMonitorBrightness");
            // Only the first monitor's current value is read; with no monitor it is 0. The new
            // value is clamped to 0–100.
            int cur = get.Get().Cast<ManagementObject>().Select(o => (int)(byte)o["CurrentBrightness"]).FirstOrDefault();
            using var set = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM WmiMonitorBrightnessMethods");
            foreach (var o in set.Get().Cast<ManagementObject>())
                o.InvokeMethod("WmiSetBrightness", new object[] { 1u, (byte)Math.Clamp(cur + delta, 0, 100) });
        }
        catch (Exception e) { KeymapEngine.Log("调屏幕亮度不行:" + e.Message); }
    });
}
