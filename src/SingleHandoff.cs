using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeviceBattery;

/// <summary>
/// 单实例交接：登记正在运行的实例，叫出已开着的窗口，
/// 或让新版本/不同路径的实例叫旧的退出后接手。
/// </summary>
internal static class SingleHandoff
{
    const string EventName = "Peldera.QuitForHandoff";
    const uint TokenQuery = 8;
    static EventWaitHandle? quitEv;
    static readonly List<int> others = new();

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);

    /// <summary>
    /// The name is per user so that acknowledgements from different users don't mix.
    /// </summary>
    static string AckName => "Local\\Peldera.Activated." + Environment.UserName;

    /// <summary>开着的实例收到叫出请求后回执。</summary>
    public static void Acknowledge()
    {
        try
        {
            using var ack = EventWaitHandle.OpenExisting(AckName);
            ack.Set();
        }
        catch { }
    }

    /// <summary>叫开着的实例拿出窗口，2 秒内等它回执。</summary>
    public static bool Activate()
    {
        try
        {
            using var ack = new EventWaitHandle(false, EventResetMode.AutoReset, AckName);
            // The event is AutoReset. Clearing it before signalling keeps a leftover ack from an
            // earlier request from counting as the answer.
            ack.Reset();
            Program.ShowSignal?.Set();
            return ack.WaitOne(2000);
        }
        catch { return false; }
    }

    /// <summary>登记的实例没回应时：同用户同路径才结束它，再拿单实例锁。</summary>
    public static bool Recover(Mutex single)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Peldera");
            var parts = (key?.GetValue("RunningInstance") as string)?.Split('|');
            // The value layout is pid|version|build|path, as written in Listen. Nothing happens
            // when the value is unset or names this process.
            if (parts == null || !int.TryParse(parts[0], out var pid) || pid == Environment.ProcessId) return false;
            using var p = Process.GetProcessById(pid);
            // Only a process running the same exe for the same user is killed.
            if (!string.Equals(p.MainModule?.FileName, Application.ExecutablePath, StringComparison.OrdinalIgnoreCase) || !SameUser(p)) return false;
            Log($"激活 2 秒无回应 / 正在退出:结束同用户同路径 pid {pid},接管");
            p.Kill();
            if (!p.WaitForExit(1000)) return false;
            // AbandonedMutexException still hands ownership of the lock to this thread, so it
            // counts as success.
            try { return single.WaitOne(1000); }
            catch (AbandonedMutexException) { return true; }
        }
        catch (Exception ex)
        {
            Log("接管失败:" + ex.Message);
            return false;
        }
    }

    internal static bool SameUser(Process p)
    {
        // Returns false when the token can't be opened. p.Handle can throw for a protected
        // process, and Recover catches that.
        if (!OpenProcessToken(p.Handle, TokenQuery, out var token)) return false;
        try
        {
            using var id = new WindowsIdentity(token);
            return id.User == WindowsIdentity.GetCurrent().User;
        }
        finally { CloseHandle(token); }
    }

    public static void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [单实例] {s}\n");
        }
        catch { }
    }

    static string Me => $"Peldera {Updater.Current}(构建 {Updater.Build})pid {Environment.ProcessId} {Application.ExecutablePath}";

    /// <summary>登记本实例，并等新开的实例发来「请退出」。</summary>
    public static void Listen(Action quit)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Peldera");
            // Recover and ShouldTakeOver read these fields by position, so keep the order
            // pid|version|build|path.
            key.SetValue("RunningInstance", $"{Environment.ProcessId}|{Updater.Current}|{Updater.Build}|{Application.ExecutablePath}");
        }
        catch { }
        try
        {
            quitEv = new EventWaitHandle(false, EventResetMode.AutoReset, EventName);
            // Fires once, with no timeout, on a thread-pool thread, so quit runs off the UI
            // thread.
            ThreadPool.RegisterWaitForSingleObject(quitEv, (_, _) =>
            {
                Log("收到新开的 Peldera 的「请退出」,正常退出(停发、写回原灯效)· 我是 " + Me);
                // The deadline starts before quit, so a hung quit is still forced to end.
                QuitDeadline.Begin("quit");
                quit();
            }, null, -1, true);
        }
        catch (Exception ex)
        {
            Log("交接事件建不了(" + ex.Message + "),新版来了只能照旧叫出窗口");
        }
    }

    // 构建号里的 .日期.时间 两段拼成一个数，拿不到就是 0。
    static long Stamp(string build)
    {
        // For example, "x.1234.5678" gives 12345678. A build string without both groups gives 0.
        var m = Regex.Match(build ?? "", @"\.(\d{4})\.(\d{4})");
        if (!m.Success) return 0;
        return long.Parse(m.Groups[1].Value + m.Groups[2].Value);
    }

    static int Compare(string v1, string b1, string v2, string b2)
    {
        // Versions that can't be parsed count as equal. Build stamps decide only when both are
        // known; otherwise the two builds are treated as the same.
        var byVersion = Version.TryParse(v1, out var a) && Version.TryParse(v2, out var b) ? a.CompareTo(b) : 0;
        if (byVersion != 0) return byVersion;
        var s1 = Stamp(b1);
        var s2 = Stamp(b2);
        if (s1 != 0 && s2 != 0) return s1.CompareTo(s2);
        return 0;
    }

    /// <summary>撞上单实例锁时：本实例更新、或 exe 路径不同，就该接手。</summary>
    public static bool ShouldTakeOver(out string why)
    {
        why = "";
        try
        {
            var me = Environment.ProcessId;
            var running = Process.GetProcessesByName("Peldera").Where(p => p.Id != me).ToList();
            if (running.Count == 0) return false;
            others.Clear();
            others.AddRange(running.Select(p => p.Id));
            string? path = null;
            // Only the path of the first process found is checked, and reading it can fail for
            // another user's process.
            try { path = running[0].MainModule?.FileName; } catch { }
            foreach (var p in running) p.Dispose();

            string? entry = null;
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Peldera");
                entry = key?.GetValue("RunningInstance") as string;
            }
            catch { }
            var parts = entry?.Split('|');
            // The registry entry counts only if its pid is among the running processes, so a stale
            // entry is ignored.
            var registered = parts != null && parts.Length >= 4 && int.TryParse(parts[0], out var pid) && others.Contains(pid);
            if (registered && path == null) path = parts![3];
            var samePath = path != null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase);
            // An unregistered instance is treated as older, so this one takes over.
            var newer = registered ? Compare(Updater.Current, Updater.Build, parts![1], parts[2]) : 1;
            var them = registered
                ? $"Peldera {parts![1]}(构建 {parts[2]})pid {parts[0]} {path}"
                : "11-18 以前的版本(没登记版本)· " + string.Join(",", others) + " " + (path ?? "?");
            // These strings are also used as translation keys in TakeOver.
            if (newer > 0) why = "这个比开着的新";
            else if (!samePath && path != null) why = "exe 路径不同";
            Log($"撞上单实例锁 · 开着的:{them} · 我:{Me} · " + (why == "" ? "同一路径、不比它新:照旧叫它拿出窗口" : why + ":叫它退出、我接着启动"));
            // An empty why means just bring the running window forward.
            return why != "";
        }
        catch (Exception ex)
        {
            Log("判断要不要接手时出错(照旧):" + ex.Message);
            return false;
        }
    }

    /// <summary>叫开着的实例退出并拿单实例锁；旧版不认交接事件时先问用户。</summary>
    public static bool TakeOver(Mutex single, string why)
    {
        bool Wait(int ms)
        {
            try { return single.WaitOne(ms); }
            catch (AbandonedMutexException) { return true; }
        }
        try
        {
            // A running instance that owns the event is told to quit. If the event doesn't exist,
            // the running build is older and the user is asked first.
            if (EventWaitHandle.TryOpenExisting(EventName, out var ev))
            {
                using (ev) ev.Set();
                Log("已叫开着的 Peldera 退出,等它放掉单实例锁(最多 5 秒)");
                if (Wait(5000)) { Log("开着的已退出,接着启动"); return true; }
                Log("5 秒还没退完(多块键盘写回原灯效要时间),再等 5 秒");
                if (Wait(5000)) { Log("开着的已退出,接着启动"); return true; }
                Log("交接超时:尝试安全接管");
                // After 10 seconds in total, falls back to killing the process, but only if it is
                // the same exe and the same user.
                return Recover(single);
            }

            Application.EnableVisualStyles();
            var text = L10n.L("已经有一个旧版本的 Peldera 在后台运行（{0}）。", L10n.L(why))
                + "\n\n" + L10n.L("点「是」：结束旧的 Peldera，用现在这个版本打开。")
                + "\n" + L10n.L("点「否」：不做改动，继续用旧的。");
            if (MessageBox.Show(text, L10n.L("Peldera 已经在运行"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
            {
                Log("开着的是旧版(不认交接事件),用户选了继续用旧的");
                return false;
            }
            // Kills every process collected by ShouldTakeOver, so that method must run first to
            // fill the list.
            foreach (var id in others)
            {
                try
                {
                    using var p = Process.GetProcessById(id);
                    p.Kill();
                }
                catch { }
            }
            Log("开着的是旧版(不认交接事件),用户选了结束它:已结束 " + string.Join(",", others));
            if (Wait(5000)) { Log("旧的已结束,接着启动"); return true; }
            Log("5 秒还没拿到单实例锁:本进程退出");
            return false;
        }
        catch (Exception ex)
        {
            Log("接手出错(照旧):" + ex.Message);
            return false;
        }
    }
}
