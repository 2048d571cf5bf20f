using System.Diagnostics;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// 开机后怎么那么久才亮:本体自己记下启动时每一站的耗时,写进诊断和 lights.log,
/// 用户别再翻日志猜。
/// </summary>
static class BootTrace
{
    private static readonly Stopwatch sw = Stopwatch.StartNew();
    private static readonly List<string> lines = new();

    /// <summary>进程启动的钟点;拿不到时用 <see cref="Begin"/> 被调用的时刻。</summary>
    private static DateTime procStart;

    /// <summary>记下进程启动时刻、到 Main 的耗时、开机到现在的秒数和登录(explorer 启动)后的秒数。</summary>
    public static void Begin(string[] args)
    {
        // If StartTime throws, the start falls back to now, so the time to Main shows as about 0.
        try { procStart = Process.GetCurrentProcess().StartTime; } catch { procStart = DateTime.Now; }
        double sinceProc = (DateTime.Now - procStart).TotalSeconds, sinceBoot = Environment.TickCount64 / 1000d;
        string login = "?";
        try
        {
            int sid = Process.GetCurrentProcess().SessionId;
            // Explorer processes whose session or start time can't be read are dropped, using
            // MaxValue as the marker.
            var starts = Process.GetProcessesByName("explorer").Where(p => { try { return p.SessionId == sid; } catch { return false; } })
                .Select(p => { try { return p.StartTime; } catch { return DateTime.MaxValue; } })
                .Where(t => t != DateTime.MaxValue).ToList();
            // The earliest explorer start in this session counts as login. Explorer at 09:00:00
            // and process at 09:00:12.5 give "12.5 秒".
            if (starts.Count > 0) login = ((procStart - starts.Min()).TotalSeconds).ToString("0.0") + " 秒(explorer 启动于 " + starts.Min().ToString("HH:mm:ss") + ")";
            else login = "explorer 还没起来";
        }
        catch { }
        Mark($"Peldera {Updater.Current} 构建 {Updater.Build}{(UpdateCore.EmbeddedBetaTag is { } _bt ? " 测试版 " + _bt : "")} · pid {Environment.ProcessId} · {Application.ExecutablePath}");
        // The first element of args is left out of the listing.
        Mark($"进程启动 {procStart:HH:mm:ss.fff}(到 Main 用了 {sinceProc:0.00} 秒)· 开机到现在 {sinceBoot:0.0} 秒 · 登录后第 {login} · 参数 [{string.Join(" ", args.Skip(1))}]");
    }
    /// <summary>按进程启动算秒数记一站;启动 90 秒之后的不再记。同时追加到 lights.log。</summary>
    public static void Mark(string what)
    {
        // Until Begin sets procStart, times come from the stopwatch, which counts from class
        // initialisation.
        double t = procStart == default ? sw.Elapsed.TotalSeconds : (DateTime.Now - procStart).TotalSeconds;
        // Past 90 seconds Mark drops the entry from both the summary and lights.log.
        if (t > 90) return;
        string line = $"+{t:0.00}s {what}";
        // lines is only touched under its own lock, here and in Summary.
        lock (lines) lines.Add(line);
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            // A failed log write is ignored, and the entry stays in Summary.
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [启动] {line}\n");
        }
        catch { }
    }
    public static string Summary { get { lock (lines) { return string.Join("\n", lines.Select(l => "  " + l)); } } }
}
