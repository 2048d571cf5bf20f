using System.Diagnostics;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace DeviceBattery;

/// <summary>未处理的异常统一记进 crash.log 和 lights.log。
/// 界面线程的异常记下后接着跑;非界面线程的致命异常才退出,退出前松开按键、存设置,并在限额内自动重开。</summary>
static class CrashGuard
{
    /// <summary>
    /// Dir also serves as the lock object for every log write in this class.
    /// </summary>
    private static readonly string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
    private static double lastAt = -999;
    private static readonly DateTime Started = DateTime.Now;
    private static System.Threading.Timer? stats;
    private static int n;
    private static string? lastWhat;
    private static int same;
    private static int count;
    public static bool NoRestart;

    [DllImport("user32.dll")] private static extern uint GetGuiResources(nint h, uint flags);

    public static string CrashLog => Path.Combine(Dir, "crash.log");

    public static int Count => Volatile.Read(ref count);

    public static void Install()
    {
        // CatchException sends UI-thread exceptions to ThreadException instead of ending the
        // process. The call throws once windows exist, hence the try.
        try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); } catch { }
        Application.ThreadException += (_, e) => Report("界面线程出错(接着跑)", e.Exception);
        // SetObserved stops an unobserved task exception from escalating any further.
        TaskScheduler.UnobservedTaskException += (_, e) => { Report("后台任务出错(没人接,忽略)", e.Exception); e.SetObserved(); };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Order: mark fatal, log, release held keys, flush settings, maybe restart, then kill.
            // Keys go first so none stays pressed after the process dies.
            ExitState.Fatal();
            Report("线程「" + (Thread.CurrentThread.Name ?? "?") + "」出错,进程要退出", e.ExceptionObject as Exception, fatal: true);
            KeymapEngine.Shared.EmergencyRelease();   // 致命异常:先把按住的键都松开
            try { KeyDebounce.EmergencyRelease(); } catch { }
            try { Settings.Flush(); } catch { }
            if (!NoRestart) RestartAfterCrash();  // 静默重开一次,内置上限防循环
            try { Process.GetCurrentProcess().Kill(); } catch { }   // 直接结束进程,不等别的线程
        };
        RotateLogs();
        // The first statistics line comes after 1 minute, then every 10 minutes.
        try { stats = new System.Threading.Timer(_ => Stats(), null, 60_000, 600_000); } catch { }
    }

    public static void Report(string what, Exception? e, bool fatal = false)
    {
        // Counts every report, including ones suppressed below.
        Interlocked.Increment(ref count);
        try
        {
            double now = Environment.TickCount64 / 1000.0;
            if (!fatal)
            {
                lock (Dir)
                {
                    string key = what + "|" + e?.GetType().Name + "|" + e?.Message;
                    // The same key within 60 s of the last written copy: the first plus 3 repeats
                    // are written, the rest dropped. Suppressed calls do not move lastAt.
                    if (key == lastWhat && now - lastAt < 60) { if (++same > 3) return; }   // 同一条 60 s 内重复太多就不再记
                    else { lastWhat = key; same = 0; }
                    lastAt = now;
                    // At most 200 non-fatal reports per process are written; fatal ones skip both
                    // limits.
                    if (++n > 200) return;
                }
            }
            string line = $"[{DateTime.Now:MM-dd HH:mm:ss}] [崩溃] {what}";
            string body = $"Peldera {Updater.Current}(构建 {Updater.Build})· 线程「{Thread.CurrentThread.Name ?? "?"}」#{Environment.CurrentManagedThreadId} · 运行了 {(DateTime.Now - Started).TotalHours:0.0} 小时\n{e}";
            Directory.CreateDirectory(Dir);
            lock (Dir)
            {
                try { File.AppendAllText(Path.Combine(Dir, "lights.log"), line + ":" + body + "\n"); } catch { }
                try
                {
                    // Above 2 MB, crash.log replaces crash.old.log before the new entry is
                    // appended.
                    var fl = new FileInfo(CrashLog); if (fl.Exists && fl.Length > 2_000_000) File.Move(CrashLog, Path.Combine(Dir, "crash.old.log"), true);
                    File.AppendAllText(CrashLog,
                        $"===== {line}{(fatal ? "(进程退出)" : "")}\n{body}\n\n");
                }
                catch { }
            }
        }
        catch { }
    }

    public static string Last
    {
        get
        {
            try
            {
                if (!File.Exists(CrashLog)) return "(没有记录)";
                var lines = File.ReadAllLines(CrashLog);
                int headers = lines.Count(l => l.StartsWith("===== "));
                // Shows the last entry from its "=====" header, capped at 40 lines.
                int start = Array.FindLastIndex(lines, l => l.StartsWith("===== "));
                return start < 0 ? "(没有记录)" : $"crash.log 里共 {headers} 条,最近一条:\n" + string.Join("\n", lines.Skip(start).Take(40));
            }
            catch (Exception e) { return "(读不了:" + e.Message + ")"; }
        }
    }

    private static void RestartAfterCrash()
    {
        try
        {
            var marks = Path.Combine(Dir, "crash-restarts.txt");
            DateTime now = DateTime.UtcNow;
            // 只数 10 分钟内的自动重开
            var recent = (File.Exists(marks) ? File.ReadAllLines(marks) : Array.Empty<string>())
                .Select(l => long.TryParse(l, out long x) ? new DateTime(x, DateTimeKind.Utc) : DateTime.MinValue)
                .Where(t => now - t < TimeSpan.FromMinutes(10)).ToList();
            // A fourth fatal error within 10 minutes is logged and not restarted. The file only
            // ever holds marks inside the window.
            if (recent.Count >= 3) { Report("10 分钟内已经自动重开 3 次,这次不再重开", null, fatal: true); return; }
            recent.Add(now);
            File.WriteAllLines(marks, recent.Select(t => t.Ticks.ToString()));
            // "--restart" waits for the lock this dying process still holds, and "--background"
            // makes the new copy exit quietly if another already runs.
            Process.Start(Application.ExecutablePath, "--restart --background");
        }
        catch { }
    }

    /// <summary>lights / ui 日志超过 8 MB 就改名成 .old.log,启动时和定期统计时各查一遍。</summary>
    public static void RotateLogs()
    {
        foreach (var name in new[] { "lights", "ui" })
            try
            {
                string f = Path.Combine(Dir, name + ".log");
                var fi = new FileInfo(f);
                if (fi.Exists && fi.Length > 8_000_000) File.Move(f, Path.Combine(Dir, name + ".old.log"), true);
            }
            catch { }
    }

    private static void Stats()
    {
        try
        {
            RotateLogs();
            using var p = Process.GetCurrentProcess();
            string gdi = "?", user = "?";
            // Flag 0 counts GDI objects, 1 counts USER objects.
            try { gdi = GetGuiResources(p.Handle, 0).ToString(); user = GetGuiResources(p.Handle, 1).ToString(); } catch { }
            // Shifting by 20 turns bytes into whole MB, rounded down.
            string rep =
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [诊断] 运行 {(DateTime.Now - Started).TotalHours:0.0} 小时 · 内存 {p.WorkingSet64 >> 20}MB(私有 {p.PrivateMemorySize64 >> 20}MB,托管 {GC.GetTotalMemory(false) >> 20}MB)· 句柄 {p.HandleCount} · GDI {gdi} · USER {user} · 线程 {p.Threads.Count}\n";
            lock (Dir) File.AppendAllText(Path.Combine(Dir, "lights.log"), rep);
        }
        catch { }
    }
}
