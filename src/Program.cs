using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace DeviceBattery;

// ---------- 程序入口 ----------
static class Program
{
    public static Icon AppIcon = null!;
    private static Mutex? crossSession;
    [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(int pid);

    /// <summary>另一个实例用来叫本实例把窗口拿出来的命名事件;建不了(例如对方是管理员身份)时为 null。</summary>
    public static readonly EventWaitHandle? ShowSignal = OpenSignal();

    /// <summary>
    /// Any failure to create or open the named event gives null, and Main reads null as "the
    /// running copy cannot be woken", so it offers replacement instead.
    /// </summary>
    private static EventWaitHandle? OpenSignal()
    {
        try { return new EventWaitHandle(false, EventResetMode.AutoReset, "Peldera.ShowWindow"); }
        catch { return null; }
    }

    /// <summary>另一个 Peldera(多半是开机自启那份旧版,管理员身份)已经在跑,这边叫不醒、也结束不了。
    /// 问一句,同意就以管理员身份用现在这份重开一遍。</summary>
    private static void AskReplaceElevated()
    {
        try
        {
            Application.EnableVisualStyles();
            if (MessageBox.Show(
                    L10n.L("已经有一个 Peldera 在后台运行（以管理员身份，多半是开机自启的旧版本），这个窗口叫不出它，所以看起来「没反应」。") + "\n\n"
                  + L10n.L("点「是」：结束旧的 Peldera，用现在这个版本重新打开（会请求一次管理员授权）。") + "\n"
                  + L10n.L("点「否」：不做任何改动。") + "\n\n"
                  + L10n.L("提示：想让开机自启也用新版，可以把这个新的 Peldera.exe 覆盖到旧版所在的文件夹。"),
                    L10n.L("Peldera 已经在运行"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return;
            // The runas verb raises a Win32Exception when the user declines the elevation prompt,
            // and the first catch absorbs it. The "--replace-old" flag makes the new copy kill the
            // old ones before taking the lock.
            Process.Start(new ProcessStartInfo(Environment.ProcessPath ?? Application.ExecutablePath, "--replace-old")
            {
                UseShellExecute = true,
                Verb = "runas",
            });
        }
        catch (System.ComponentModel.Win32Exception) { /* 管理员授权被拒:什么都不做 */ }
        catch (Exception e) { try { MessageBox.Show(L10n.L("没能重新打开：{0}", e.Message) + "\n" + L10n.L("可以在任务管理器里结束所有 Peldera.exe 后再打开。") , "Peldera"); } catch { } }
    }

    /// <summary>别的 Peldera 进程全结束。</summary>
    private static void ReplaceOld()
    {
        try
        {
            int me = Environment.ProcessId;
            // Matches only processes named "Peldera" and skips its own pid. Each kill waits up to 5
            // s, and a failure on one process does not stop the rest.
            foreach (var p in Process.GetProcessesByName("Peldera"))
            {
                try { if (p.Id != me) { p.Kill(); p.WaitForExit(5000); } } catch { }
                finally { p.Dispose(); }
            }
            Thread.Sleep(500);          // 让它先把窗口/托盘图标收掉
        }
        catch { }
    }

    /// <summary>列出别的 Peldera 进程(路径 + 启动时间),写进启动日志用。</summary>
    private static string OtherLumos()
    {
        try
        {
            int me = Environment.ProcessId;
            // MainModule and StartTime can throw for processes in other sessions or with higher
            // rights. Each falls back to "?" so one unreadable process still leaves the list
            // intact.
            var all = Process.GetProcessesByName("Peldera").Where(p => p.Id != me)
                .Select(p => { string path = "?", when = "?"; try { path = p.MainModule?.FileName ?? "?"; } catch { } try { when = p.StartTime.ToString("HH:mm:ss"); } catch { } return $"pid {p.Id}(启动于 {when}){path}"; }).ToList();
            return all.Count == 0 ? "(没找到别的 Peldera 进程,可能是管理员身份开的)" : string.Join(";", all);
        }
        catch (Exception e) { return "(读不到:" + e.Message + ")"; }
    }

    /// <summary>
    /// Loads referenced assemblies and touches the System.* resource managers at startup. The last
    /// part runs on a background thread and does not hold up Main.
    /// </summary>
    private static void PreloadForMovedExe()
    {
        try { _ = typeof(System.Runtime.Loader.AssemblyLoadContext).Assembly; } catch { }
        try { using var _w = new ToolStripControlHost(new Label()); } catch { }
        Task.Run(() =>
        {
            try
            {
                foreach (var asm in new[] { Assembly.GetEntryAssembly(), typeof(Form).Assembly, typeof(Point).Assembly })
                    if (asm != null) foreach (var name in asm.GetReferencedAssemblies()) try { Assembly.Load(name); } catch { }
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        // The returned string is thrown away; the call only forces each resource
                        // manager to be created.
                        if (asm.IsDynamic || !(asm.GetName().Name ?? "").StartsWith("System.")) continue;
                        (asm.GetType("System.SR")?.GetProperty("ResourceManager",
                            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                            ?.GetValue(null) as System.Resources.ResourceManager)?.GetString("Peldera_Preload");
                    }
                    catch { }
                }
            }
            catch { }
        });
    }

    [STAThread]
    static void Main()
    {
        // Worker, helper and test modes return before BootTrace and the single-instance lock, so
        // they never compete with the tray copy for the mutex.
        if (PelderaSeal.SelfCheckRequested()) return;
        if (Environment.GetCommandLineArgs().Contains("--agent-fx-worker"))
        {
            AgentScriptProcess.Worker();
            return;
        }
        Updater.CleanOldExeEarly();
        // 灯光辅助子进程:复用同一个 exe,跳过单实例锁/WebView2/托盘。
        if (RazerChroma.IsHelperArgs(Environment.GetCommandLineArgs())) { RazerChroma.HelperMain(Environment.GetCommandLineArgs()); return; }
        L10n.Init();
        if (Environment.GetCommandLineArgs().Contains("--ram-test")) { ApplicationConfiguration.Initialize(); RamTest.RunElevated(); return; }
        var args = Environment.GetCommandLineArgs();
        int soakAt = Array.IndexOf(args, "--soak");
        // The argument after "--soak" is parsed as an int, and it falls back to 60 when missing or
        // not a number: "--soak 5" gives 5. Crash restarts are off, and the process exits with
        // Soak.Run's result.
        if (soakAt >= 0) { ApplicationConfiguration.Initialize(); CrashGuard.NoRestart = true; CrashGuard.Install(); Environment.Exit(Soak.Run(soakAt + 1 < args.Length && int.TryParse(args[soakAt + 1], out var seconds) ? seconds : 60)); }
        BootTrace.Begin(Environment.GetCommandLineArgs());   // 启动踪迹最先写:以后闪退/僵死/没反应,看 launch.log 就知道停在哪一步
        // --replace-old = AskReplaceElevated 以管理员身份拉起的这一份:先把旧实例结束掉再拿单实例锁。
        if (Environment.GetCommandLineArgs().Contains("--replace-old")) ReplaceOld();
        bool firstInstance;
        Mutex mutex;
        // With initiallyOwned true, firstInstance is true only when this call created the mutex.
        // It throws UnauthorizedAccessException when the mutex exists but this process may not
        // open it.
        try { mutex = new Mutex(true, "DeviceBattery.SingleInstance", out firstInstance); }
        catch (UnauthorizedAccessException)
        {
            // 锁是管理员身份的那份建的,这边打不开:叫不醒、结束不了,只能问一句要不要替换它。
            if (!Environment.GetCommandLineArgs().Contains("--background")) AskReplaceElevated();
            return;
        }
        try
        {
        // 覆盖安装 / 以管理员身份重开:旧实例正在退出,多等它 10 秒放锁。
        if (!firstInstance && (Environment.GetCommandLineArgs().Contains("--restart") || Environment.GetCommandLineArgs().Contains("--replace-old")))
            try { firstInstance = mutex.WaitOne(10000); } catch (AbandonedMutexException) { firstInstance = true; }
        // 开机自启(--background)碰上已经开着一份:静默退出。
        if (!firstInstance && Environment.GetCommandLineArgs().Contains("--background")) return;
        // 已经开着一份、而且这边叫不出它的窗口:问一句要不要结束它、用这份重开。
        if (!firstInstance && ShowSignal == null)
        {
            BootTrace.Mark("已经开着一个 Peldera,但叫不出它的窗口(它是管理员身份)· 开着的是:" + OtherLumos());
            AskReplaceElevated();
            return;
        }
        // Order matters: take over a stale copy first, then try to wake the running one, and only
        // if that fails recover the lock.
        if (!firstInstance && SingleHandoff.ShouldTakeOver(out string handoffTarget))
            firstInstance = SingleHandoff.TakeOver(mutex, handoffTarget);
        if (!firstInstance && !SingleHandoff.Activate())
            firstInstance = SingleHandoff.Recover(mutex);
        if (!firstInstance)
        {
            BootTrace.Mark("已经开着一个 Peldera(单实例锁),只叫它把窗口拿出来,本进程退出、不发灯 · 开着的是:" + OtherLumos());
            // -1 lets any process take the foreground, so the running copy can bring its window
            // forward when the event fires.
            AllowSetForegroundWindow(-1);
            Program.ShowSignal?.Set();
            return;
        }

        // 用户要管理员权限来发灯时,自动重启为管理员(--restart 避免单实例互斥冲突)
        if (Admin.Wanted && !Admin.IsElevated)
        {
            // "--restart" is removed and then appended once, so it never repeats: "--background
            // --restart" stays "--background --restart". It makes the elevated copy wait up to 10
            // s for the lock.
            var relaunchArgs = Environment.GetCommandLineArgs().Skip(1).Where(x => x != "--restart").Append("--restart");
            mutex.ReleaseMutex();   // 先放锁,提升后的那份才拿得到
            if (Admin.Relaunch(string.Join(" ", relaunchArgs))) return;
            // If elevation failed, take the lock back without waiting; if another copy grabbed it
            // in the gap, exit.
            try { if (!mutex.WaitOne(0)) return; } catch (AbandonedMutexException) { }   // 没能提升:把锁拿回来接着跑
        }
        // Taken after the elevation step, so a copy that relaunches itself never holds the
        // cross-session lock.
        if (!AcquireCrossSession(Environment.GetCommandLineArgs())) return;

        PelderaSeal.Warm();
        ApplicationConfiguration.Initialize();
        CrashGuard.Install();                 // 在 WebView2 创建之前装,连初始化那几条日志一起兜住
        SystemEvents.SessionEnding += (_, _) => QuitDeadline.Begin("shutdown");   // 关机/注销:定下退出时限
        Settings.HookAppEvents();
        PreloadForMovedExe();
        WebView2Native.Setup();
        try { AppIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)!; } catch { AppIcon = SystemIcons.Application; }
        _ = Task.Run(Referral.Capture);
        Pro.Startup();
        RazerChroma.Startup();
        foreach (var m in EvModes.All) m.RestorePendingAtStartup();
        BootTrace.Mark("界面初始化完成,开始建托盘");
        try
        {
        Application.Run(new TrayApp());
        return;
        }
        finally
        {
            QuitDeadline.Begin("quit");
            ExitState.Disarm();   // 正常退出
            try { crossSession?.ReleaseMutex(); } catch { }
            try { mutex.ReleaseMutex(); } catch { }
            Environment.Exit(0);  // 有残留线程时进程退不干净,这里直接退进程。
        }
        }
        finally { mutex?.Dispose(); }
    }

    // ---- 跨登录会话单实例:同一用户在不同登录会话里的 Peldera 也只留一份 ----

    /// <summary>Global\ 名带用户 SID:不同用户的 Peldera 互不挡。</summary>
    private static string CrossSessionName
    {
        // The Global\ prefix makes the name visible across login sessions. If the SID cannot be
        // read, the user name is used instead.
        get { try { using var id = WindowsIdentity.GetCurrent(); return @"Global\Peldera.SingleInstance." + id.User?.Value; } catch { return @"Global\Peldera.SingleInstance." + Environment.UserName; } }
    }

    /// <summary>拿跨会话锁。返回 false:本进程退出,别的会话里那份留着。
    /// 后台启动碰上别的会话里的 Peldera 就静默退出;手动打开则结束那边同一用户的 Peldera 再接管,结束不了就问要不要替换。
    /// 锁本身建不了时退回只靠本会话锁。</summary>
    private static bool AcquireCrossSession(string[] args)
    {
        // An abandoned mutex still hands ownership to this thread, so it counts as acquired.
        bool Wait(int ms) { try { return crossSession!.WaitOne(ms); } catch (AbandonedMutexException) { return true; } }
        bool background = args.Contains("--background"), restarting = args.Contains("--restart") || args.Contains("--replace-old");
        try
        {
            crossSession = new Mutex(true, CrossSessionName, out bool owned);
            if (owned) return true;
            // Only restarting copies wait; a fresh start checks once without blocking.
            if (Wait(restarting ? 10000 : 0)) return true;   // 覆盖安装 / 重开:等旧的放锁
            var others = OtherSessionLumos();
            if (background)
            {
                SingleHandoff.Log("开机自启 / 后台启动撞上别的登录会话里的 Peldera(" + string.Join(",", others.Select(o => $"pid {o.pid} 会话 {o.sid}")) + "),本进程退出、不发灯");
                return false;
            }
            // 手动打开是用户在请求「开一个窗口」:结束别的会话里那份,由这份接管。
            SingleHandoff.Log("手动打开撞上别的登录会话里的 Peldera(" + string.Join(",", others.Select(o => $"pid {o.pid} 会话 {o.sid}")) + "),结束它、接管");
            foreach (var o in others)
                try { using var p = Process.GetProcessById(o.pid); p.Kill(); p.WaitForExit(3000); } catch { }
            if (Wait(3000)) return true;
            SingleHandoff.Log("别的会话里的 Peldera 结束不了(权限不够),本进程退出");
            AskReplaceElevated();
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // 别的登录会话里有管理员身份的 Peldera(开机自启那份):自己叫不动、也结束不了,与同会话那条询问同一种情况
            SingleHandoff.Log("别的登录会话里有管理员身份的 Peldera(跨会话锁打不开)," + (background ? "后台启动,本进程退出" : "问要不要结束它"));
            // A copy started with "--restart" or "--replace-old" exits without asking.
            if (!background && !restarting) AskReplaceElevated();   // 只在手动打开时问
            return false;
        }
        catch (Exception e)
        {
            // 任何一条没预料到的(连不上命名空间 / ACL 不许读 / ……)都只能降级到只靠本会话锁:少一条跨会话保护,不能让 Peldera 起不来
            SingleHandoff.Log("跨会话锁建不了(" + e.Message + "),照旧只靠本会话锁");
            // Null so the ReleaseMutex in Main's finally has nothing to release.
            crossSession = null;
            return true;
        }
    }

    /// <summary>同一用户在别的登录会话里的 Peldera(进程号 + 会话号)。</summary>
    private static List<(int pid, int sid)> OtherSessionLumos()
    {
        var o = new List<(int, int)>();
        try
        {
            using var me = Process.GetCurrentProcess(); int pid = me.Id, sid = me.SessionId; string name = me.ProcessName;
            foreach (var p in Process.GetProcessesByName(name))
            {
                // Copies in this same session are left out because the per-session lock already
                // handles them. A process that throws here is skipped.
                try { if (p.Id != pid && p.SessionId != sid && SingleHandoff.SameUser(p)) o.Add((p.Id, p.SessionId)); }
                catch { }   // 没权限打开(另一登录会话里的管理员进程):不算进来
                finally { p.Dispose(); }
            }
        }
        catch { }
        return o;
    }
}
