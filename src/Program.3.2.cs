/*
 * Starts the tray app as a single instance and keeps it recoverable. Main first handles the test
 * modes (--ram-test, --soak), which skip the instance lock. It then takes a named mutex. A second
 * launch exits, wakes the running instance through a named event, or offers to replace an elevated
 * instance it cannot reach. CrashGuard hooks process-wide exceptions, logs them under local app
 * data, throttles repeats, and restarts after a fatal error at most three times in ten minutes.
 * UiSafe hands work from background threads to a control's UI thread.
 */
namespace DeviceBattery;

using System.Diagnostics;
using System.Runtime.InteropServices;

static class Program
{
    /// <summary>
    /// Set in Main before the tray starts. It falls back to the generic application icon when the
    /// exe's own icon cannot be extracted.
    /// </summary>
    public static Icon AppIcon = null!;

    [DllImport("user32.dll")]
    static extern bool AllowSetForegroundWindow(int pid);

    // 已经有一个 Peldera 在跑时,再启动的那个不重开一份,而是叫醒正在跑的把窗口拿出来。
    public static readonly EventWaitHandle? ShowSignal = OpenSignal();

    /// <summary>
    /// Opens or creates the named auto-reset event, so each Set wakes one waiter in the running
    /// instance and then resets. Any failure returns null, which Main treats as the running
    /// instance being unreachable.
    /// </summary>
    static EventWaitHandle? OpenSignal()
    {
        try
        {
            return new EventWaitHandle(false, EventResetMode.AutoReset, "Peldera.ShowWindow");
        }
        catch { return null; }
    }

    /// <summary>锁被占着、又叫不出窗口(开着的是管理员身份)时把话说清楚,
    /// 并可选结束旧的、以管理员身份用现在这个版本重开。</summary>
    static void AskReplaceElevated()
    {
        try
        {
            Application.EnableVisualStyles();
            // Only a Yes answer goes on. The runas verb makes Windows ask for elevation before the
            // new copy runs with --replace-old.
            if (MessageBox.Show(
                "已经有一个 Peldera 在后台运行（以管理员身份，多半是开机自启的旧版本），这个窗口叫不出它，所以看起来「没反应」。\n\n" +
                "点「是」：结束旧的 Peldera，用现在这个版本重新打开（会请求一次管理员授权）。\n" +
                "点「否」：不做任何改动。\n\n" +
                "提示：想让开机自启也用新版，可以把这个新的 Peldera.exe 覆盖到旧版所在的文件夹。",
                "Peldera 已经在运行", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return;
            // --replace-old:新进程先结束旧的 Peldera 再接着启动。
            Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? Application.ExecutablePath, "--replace-old")
            { UseShellExecute = true, Verb = "runas" });
        }
        catch (System.ComponentModel.Win32Exception)  { }   /* UAC 取消 */
        catch (Exception e)
        {
            // Nested try, so a failing message box cannot throw out of this handler.
            try { MessageBox.Show("没能重新打开：" + e.Message + "\n可以在任务管理器里结束所有 Peldera.exe 后再打开。", "Peldera"); } catch { }
        }
    }

    /// <summary>替换旧的 Peldera:结束除自己以外的所有 Peldera 进程,腾出单实例锁。</summary>
    static void ReplaceOld()
    {
        try
        {
            // The current process id is skipped so the replacement never kills itself.
            int me = Environment.ProcessId;
            // Only processes named "Peldera" are matched. Dispose in finally also runs for the
            // skipped self entry.
            foreach (var p in Process.GetProcessesByName("Peldera"))
            {
                try
                {
                    if (p.Id == me) continue;
                    p.Kill();
                    // Waits up to 5 s per process. A process that cannot be killed or waited on is
                    // passed over by the empty catch.
                    p.WaitForExit(5000);
                }
                catch { } finally { p.Dispose(); }
            }
            Thread.Sleep(500);   /* 让它一定释放掉单实例锁 */
        }
        catch { }
    }

    /// <summary>还开着的 Peldera 是哪个 exe、什么时候启动的。</summary>
    static string OtherLumos()
    {
        try
        {
            int me = Environment.ProcessId;
            // Each field is read in its own try, so a process whose module path or start time is
            // unreadable is still listed with "?" in that place.
            var l = Process.GetProcessesByName("Peldera").Where(p => p.Id != me)
                .Select(p =>
                {
                    string path = "?"; string start = "?";
                    try { path = p.MainModule?.FileName ?? "?"; } catch { }
                    try { start = p.StartTime.ToString("HH:mm:ss"); } catch { }
                    return $"pid {p.Id}(启动于 {start}){path}";
                })
                .ToList();
            return l.Count == 0 ? "(没找到别的 Peldera 进程,可能是管理员身份开的)" : string.Join(";", l);
        }
        catch (Exception e) { return "(读不到:" + e.Message + ")"; }
    }

    [STAThread]
    static void Main()
    {
        // 压测先于一切,不能让单实例锁挡着。
        string[] args0 = Environment.GetCommandLineArgs();
        // Checked before the boot trace and the instance lock, so the RAM test runs even while
        // another instance holds the mutex.
        if (args0.Contains("--ram-test"))
        {
            ApplicationConfiguration.Initialize();
            RamTest.RunElevated();
            return;
        }

        // --soak 秒:无头冒烟测试,退出码非 0 即失败。
        // 早于单实例锁:要在已经开着一个 Peldera 时也能测。
        string[] sa = Environment.GetCommandLineArgs();
        int si = Array.IndexOf(sa, "--soak");
        if (si >= 0)
        {
            ApplicationConfiguration.Initialize();
            CrashGuard.NoRestart = true;   /* 测试里重开是灾难 */
            CrashGuard.Install();          /* 测试里抓的崩溃也记 */
            // Example: "--soak 30" runs for 30; a missing or non-numeric value after --soak gives
            // 60. The result becomes the exit code, and Exit stops the process so normal startup
            // never runs.
            Environment.Exit(Soak.Run(si + 1 < sa.Length && int.TryParse(sa[si + 1], out var s) ? s : 60));
        }

        BootTrace.Begin(Environment.GetCommandLineArgs());

        // Runs before the mutex is created, so the killed instances can release it before this
        // process asks for it.
        if (Environment.GetCommandLineArgs().Contains("--replace-old"))
            ReplaceOld();

        Mutex mutex;
        bool fresh;
        // With initiallyOwned true, fresh is true only when this call created the mutex and
        // therefore owns it.
        try { mutex = new Mutex(true, @"DeviceBattery.SingleInstance", out fresh); }
        catch (UnauthorizedAccessException)
        {
            /* 锁是管理员身份的进程建的,连打开都不让 */
            if (!Environment.GetCommandLineArgs().Contains("--background"))
                AskReplaceElevated();
            return;
        }
        // Disposes the mutex only when Main returns after Application.Run, so the lock is held for
        // the app's whole life.
        using var owned = mutex;
        // --restart / --replace-old:旧进程正在退出,等它把锁放掉。
        if (!fresh && (Environment.GetCommandLineArgs().Contains("--restart") ||
                       Environment.GetCommandLineArgs().Contains("--replace-old")))
            try { fresh = mutex.WaitOne(10000); }   /* AbandonedMutexException = 它死过一次,锁归我 */
            catch (AbandonedMutexException) { fresh = true; }
        // A background launch that finds the lock taken exits quietly, unless it is a --restart
        // that still failed to get the lock within 10 s.
        if (!fresh && Environment.GetCommandLineArgs().Contains("--background") &&
            !Environment.GetCommandLineArgs().Contains("--restart"))
            return;     /* a second autostart would duplicate the work */
        // A null event means the running instance cannot be signalled, so the user is asked
        // instead of being left with a launch that does nothing.
        if (!fresh && ShowSignal is null)
        {
            BootTrace.Mark("已经开着一个 Peldera,但叫不出它的窗口(它是管理员身份)· 开着的是:" + OtherLumos());
            AskReplaceElevated();
            return;
        }
        if (!fresh)
        {
            BootTrace.Mark("已经开着一个 Peldera(单实例锁),只叫它把窗口拿出来,本进程退出、不发灯 · 开着的是:" + OtherLumos());
            // 让开着的那个能把窗口拿到前台。
            AllowSetForegroundWindow(-1);   /* ASFW_ANY */
            ShowSignal?.Set();
            return;
        }

        // 想要管理员身份但当前不是:放锁,以管理员身份重开自己;UAC 被取消就自己回锁接着跑。
        if (Admin.Wanted && !Admin.IsElevated)
        {
            // Drops any existing --restart and appends one, so "--background --restart" never
            // gains a second flag. The relaunched copy then waits up to 10 s for this lock.
            string args = string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Where(x => x != "--restart")
                .Append("--restart"));
            mutex.ReleaseMutex();   /* 新进程要拿到它 */
            if (Admin.Relaunch(args))
                return;             /* 新进程已经起了 */
            // WaitOne(0) does not block. If another process grabbed the lock in the gap, this
            // process carries on without owning it.
            try { mutex.WaitOne(0); } catch (AbandonedMutexException) { }   /* UAC 被取消,自己回锁 */
        }

        ApplicationConfiguration.Initialize();
        CrashGuard.Install();   /* 崩溃现在会记下来,不再静默消失 */

        try { AppIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!; }
        catch { AppIcon = SystemIcons.Application; }

        // These startup steps run after the crash hooks are installed, so their failures are
        // logged.
        Pro.Startup();
        foreach (var m in EvModes.All)
            m.RestorePendingAtStartup();
        BootTrace.Mark("界面初始化完成,开始建托盘");
        Application.Run(new TrayApp());
    }
}

/// <summary>
/// 进程级的未处理异常钩子:崩溃记到 crash.log 和 lights.log,不弹对话框;
/// 进程要退出时先放掉按住的键,再自动重开(10 分钟内最多 3 次)。
/// 另外每 10 分钟往 lights.log 写一行内存/句柄/线程诊断。
/// </summary>
static class CrashGuard
{
    /// <summary>
    /// All logs and the restart history are kept in this folder under local app data.
    /// </summary>
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");

    public static string CrashLog => Path.Combine(Dir, "crash.log");

    /// <summary>
    /// Kept in a static field so the timer stays referenced and keeps firing.
    /// </summary>
    static System.Threading.Timer? stats;
    /// <summary>进程里报告过多少次错误。</summary>
    public static int Count   => Volatile.Read(ref count);
    /// <summary>
    /// count counts every Report call, throttled or not. n counts reports that pass the throttle.
    /// same counts repeats of lastWhat. lastAt holds the TickCount seconds of the last logged
    /// report.
    /// </summary>
    static int count;
    static int n, same; static string? lastWhat;
    public static bool NoRestart;      /* --soak 测试里不能再自己重开一遍 */
    static double lastAt = -999;
    static readonly DateTime Started = DateTime.Now;

    /// <summary>crash.log 里一共几条,以及最近一条(最多 40 行)。</summary>
    public static string Last
    {
        get
        {
            try
            {
                if (!File.Exists(CrashLog)) return "(没有记录)";
                var all = File.ReadAllLines(CrashLog);
                // Every entry starts with a "===== " header written by Report. The newest entry
                // runs from the last header, cut to 40 lines.
                int i = Array.FindLastIndex(all, l => l.StartsWith("===== "));
                if (i < 0) return "(没有记录)";
                int occurrences = all.Count(l => l.StartsWith("===== "));
                return $"crash.log 里共 {occurrences} 条,最近一条:\n" + string.Join("\n", all.Skip(i).Take(40));
            }
            catch (Exception e) { return "(读不了:" + e.Message + ")"; }
        }
    }

    /// <summary>崩溃后重开自己;最近 10 分钟已经重开过 3 次就不再重开,免得卡在崩溃循环里。</summary>
    static void RestartAfterCrash()
    {
        try
        {
            string stamp = Path.Combine(Dir, "crash-restarts.txt");
            var now = DateTime.UtcNow;
            // Unparsable lines become DateTime.MinValue and drop out of the 10-minute filter.
            // Example: after restarts at 10:00, 10:03 and 10:07, a crash at 10:08 is not
            // restarted. A crash at 10:11 keeps the last two and restarts.
            var hist = (File.Exists(stamp) ? File.ReadAllLines(stamp) : Array.Empty<string>())
                .Select(l => long.TryParse(l, out var t) ? new DateTime(t, DateTimeKind.Utc) : DateTime.MinValue)
                .Where(t => now - t < TimeSpan.FromMinutes(10)).ToList();
            if (hist.Count >= 3) { Report("10 分钟内已经自动重开 3 次,这次不再重开", null, fatal: true); return; }
            hist.Add(now);
            File.WriteAllLines(stamp, hist.Select(t => t.Ticks.ToString()));
            // --restart makes the new copy wait up to 10 s for the lock this dying process still
            // holds, rather than exiting as a second background launch.
            Process.Start(Application.ExecutablePath, "--restart --background");
        }
        catch { }
    }

    /// <summary>装进程级钩子:界面线程和后台任务的异常记下来接着跑,
    /// 其它线程的未处理异常记下来、重开、结束本进程。</summary>
    public static void Install()
    {
        try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); } catch { }
        Application.ThreadException += (_, e) => Report("界面线程出错(接着跑)", e.Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => { Report("后台任务出错(没人接,忽略)", e.Exception); e.SetObserved(); };
        // The report is written first, then held keys are released, then a restart is launched.
        // Only after that does the process kill itself.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Report("线程「" + (Thread.CurrentThread.Name ?? "?") + "」出错,进程要退出", e.ExceptionObject as Exception, fatal: true);
            /* 进程要死了:先把按住的键都放掉,别让它们卡着 */
            KeymapEngine.Shared.EmergencyRelease();
            try { KeyDebounce.EmergencyRelease(); } catch { }
            if (!NoRestart) RestartAfterCrash();
            try { Process.GetCurrentProcess().Kill(); } catch { }
        };
        RotateLogs();

        /* 每 10 分钟一行诊断(很便宜):句柄、线程、内存怎么长的从这行能看出来。 */
        try
        {
            // First line after 60 s, then one every 600 s.
            stats = new System.Threading.Timer(_ => Stats(), null, 60_000, 600_000);
        }
        catch { }
    }

    /// <summary>记下一次错误。同一签名 60 秒内最多记 4 次,非致命的整个进程最多记 200 条,
    /// 免得坏掉的回调把日志刷爆。</summary>
    public static void Report(string what, Exception? e, bool fatal = false)
    {
        Interlocked.Increment(ref count);

        /* 秒。不用 DateTime:挂钟会被同步时间/休眠唤醒改动。 */
        var now = Environment.TickCount64 / 1000.0;

        try   /* 报告自己绝不能让调用方出错 */
        {
            // Only non-fatal reports are throttled. For a repeated signature within 60 s, the
            // first is logged with same=0 and the next three with same 1–3. The fifth returns, and
            // lastAt stays put, so logging resumes 60 s after the last logged copy.
            if (!fatal)
            {
                lock (Dir)
                {
                    var sig = what + "|" + e?.GetType().Name + "|" + e?.Message;
                    if (sig == lastWhat && now - lastAt < 60) { if (++same > 3) return; }
                    else { lastWhat = sig; same = 0; }
                    lastAt = now;
                    if (++n > 200) return;
                }
            }
            // Fatal reports reach this point without passing the throttle or the 200 limit.
            var stamp = $"[{DateTime.Now:MM-dd HH:mm:ss}] [崩溃] {what}";
            var body = $"Peldera {Updater.Current}(构建 {Updater.Build})· 线程「{Thread.CurrentThread.Name ?? "?"}」#{Environment.CurrentManagedThreadId} · 运行了 {(DateTime.Now - Started).TotalHours:0.0} 小时\n{e}";
            Directory.CreateDirectory(Dir);
            lock (Dir)
            {
                try { File.AppendAllText(Path.Combine(Dir, "lights.log"), stamp + ":" + body + "\n"); } catch { }
                try
                {
                    // crash.log 超过 2 MB 就换成 crash.old.log。
                    var f = new FileInfo(CrashLog);
                    // A move with overwrite keeps just one older file, and the entry then starts a
                    // fresh crash.log.
                    if (f.Exists && f.Length > 2_000_000) File.Move(CrashLog, Path.Combine(Dir, "crash.old.log"), true);
                    File.AppendAllText(CrashLog, $"===== {stamp}{(fatal ? "(进程退出)" : "")}\n{body}\n\n");
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>lights.log / ui.log 超过 8 MB 就换成 .old.log。</summary>
    public static void RotateLogs()
    {
        // Each file has its own try, so a locked lights.log does not stop ui.log from rotating.
        // The overwrite keeps only one .old copy.
        foreach (var name in new[] { "lights", "ui" })
        {
            try
            {
                var f = Path.Combine(Dir, name + ".log");
                var fi = new FileInfo(f);
                if (fi.Exists && fi.Length > 8_000_000) File.Move(f, Path.Combine(Dir, name + ".old.log"), true);
            }
            catch { }
        }
    }

    /// <summary>往 lights.log 写一行内存、句柄、GDI/USER 对象和线程数。</summary>
    static void Stats()
    {
        try
        {
            RotateLogs();   /* 长跑也切 */
            using var p = Process.GetCurrentProcess();
            string gdi = "?", user = "?";
            // A failing call leaves its value as "?", and the rest of the line is still written.
            try { gdi = GetGuiResources(p.Handle, 0).ToString(); user = GetGuiResources(p.Handle, 1).ToString(); } catch { }
            // ">> 20" turns bytes into whole MB; for example, 157,286,400 >> 20 = 150.
            var line = $"[{DateTime.Now:MM-dd HH:mm:ss}] [诊断] 运行 {(DateTime.Now - Started).TotalHours:0.0} 小时 · 内存 {p.WorkingSet64 >> 20}MB(私有 {p.PrivateMemorySize64 >> 20}MB,托管 {GC.GetTotalMemory(false) >> 20}MB)· 句柄 {p.HandleCount} · GDI {gdi} · USER {user} · 线程 {p.Threads.Count}\n";
            // Uses the same lock as Report, so a diagnostics line and a crash entry are never
            // appended to lights.log at the same moment.
            lock (Dir) File.AppendAllText(Path.Combine(Dir, "lights.log"), line);
        }
        catch { }
    }

    [DllImport("user32.dll")]
    static extern uint GetGuiResources(nint h, uint flags);   /* 0=GDI 对象 1=USER 对象 */
}

static class UiSafe
{
    /// <summary>
    /// 从后台线程把操作投回控件的 UI 线程;控件已释放或还没有句柄就丢掉。
    /// </summary>
    public static void Post(Control? c, Action a)
    {
        // Checked before posting. BeginInvoke only queues the action and returns without waiting
        // for it to run.
        if (c is null || c.IsDisposed || !c.IsHandleCreated) return;
        try { c.BeginInvoke(a); }
        catch (InvalidOperationException) { }   /* 句柄在这之间被销毁 */
    }
}
