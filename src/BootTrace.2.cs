/*
 * Records startup timing. Begin fixes the process start time and logs two things: how long the
 * runtime took to reach Main, and how long after this session's explorer the process started. Each
 * Mark then stamps a line with the seconds since that start, keeps it in memory for Summary, and
 * appends it to a log file under local application data. Marks made before Begin use the class
 * stopwatch instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>启动计时:每一步盖一个相对进程启动的时间戳,排错时能看出慢在哪一段。</summary>
internal static class BootTrace
{
    private static readonly Stopwatch sw = Stopwatch.StartNew();
    private static readonly List<string> lines = new();
    private static DateTime procStart;

    /// <summary>记下进程真正的开始时间,和"Main 收到的第一时间"差出去的那段,就是运行环境(CLR 启动、即时编译)本身的代价。</summary>
    public static void Begin(string[] args)
    {
        // If the process start time can't be read, the current time stands in, so toMain comes out
        // near zero.
        try { procStart = Process.GetCurrentProcess().StartTime; } catch { procStart = DateTime.Now; }
        var toMain = (DateTime.Now - procStart).TotalSeconds;
        var sinceBoot = Environment.TickCount64 / 1000.0;
        // 每个用户会话里都可能有 explorer,只看本会话那个,别拿别人的开机时间当自己的基准
        string after = "?";
        try
        {
            int sid = Process.GetCurrentProcess().SessionId;
            // Explorer processes whose session or start time throws are dropped. The earliest
            // remaining start is the login baseline.
            var ex = Process.GetProcessesByName("explorer").Where(p => { try { return p.SessionId == sid; } catch { return false; } })
                .Select(p => { try { return p.StartTime; } catch { return DateTime.MaxValue; } }).Where(t => t != DateTime.MaxValue).ToList();
            after = ex.Count > 0 ? $"{(procStart - ex.Min()).TotalSeconds:0.0} 秒(explorer 启动于 {ex.Min():HH:mm:ss})" : "explorer 还没起来";
        }
        catch { }
        Mark($"Peldera {Updater.Current} 构建 {Updater.Build} · pid {Environment.ProcessId} · {Application.ExecutablePath}");
        Mark($"进程启动 {procStart:HH:mm:ss.fff}(到 Main 用了 {toMain:0.00} 秒)· 开机到现在 {sinceBoot:0.0} 秒 · 登录后第 {after} · 参数 [{string.Join(" ", args.Skip(1))}]");
    }

    public static void Mark(string what)
    {
        var t = procStart == default ? sw.Elapsed.TotalSeconds : (DateTime.Now - procStart).TotalSeconds;
        // Only the first 90 seconds are traced. Later marks are neither kept nor written.
        if (t > 90) return;
        var line = $"+{t:0.00}s {what}";
        // Locked so that concurrent Mark calls and Summary see the list consistently.
        lock (lines) lines.Add(line);
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [启动] {line}\n");
        }
        catch { }
    }

    public static string Summary { get { lock (lines) return string.Join("\n", lines.Select(l => "  " + l)); } }
}
