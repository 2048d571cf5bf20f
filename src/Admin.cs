/*
 * Handles running elevated. It checks whether this process is an administrator, stores the wish to
 * run elevated, restarts itself with the runas verb, and manages a logon scheduled task through
 * schtasks.exe. Autostart uses TaskExists, CreateTask and DeleteTask, and every schtasks call
 * reduces to a success flag.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace DeviceBattery;

/// <summary>以管理员身份运行:用户的意愿(设置 adminWanted)、本进程是否已提权、提权重开,
/// 以及开机启动的提权任务计划(schtasks,任务名 Peldera)。</summary>
static class Admin
{
    const string WantedKey = "adminWanted";
    const string TaskName = "Peldera";

    public static bool IsElevated
    {
        get
        {
            // Any failure while reading the current identity is treated as not elevated.
            try { using var id = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }
    }

    public static bool Wanted { get => Settings.Bool(WantedKey); set => Settings.Set(WantedKey, value); }

    /// <summary>前台程序的权限比本进程高(它的按键不交给 Peldera)。app = 它的进程名。</summary>
    public static bool ForegroundElevated(out string app)
    {
        app = "";
        // Returns true only for a foreground process that is not this one and is blocked; this
        // program's own window, or an unblocked one, gives false with an empty name.
        try { var f = KMEnv.Foreground(); if (f.Self || !f.Blocked) return false; app = f.Name; return true; }
        catch { return false; }
    }

    /// <summary>以管理员身份启动本 exe 一份新的;用户取消权限提示或启动失败返回 false。</summary>
    public static bool Relaunch(string args)
    {
        try
        {
            Settings.Flush();
            // The runas verb requires UseShellExecute. If the user declines the elevation prompt,
            // Process.Start throws, the catch logs it and the method returns false.
            Process.Start(new ProcessStartInfo(Application.ExecutablePath, args) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch (Exception e) { KMLog.Write("以管理员身份重开失败:" + e.Message, "[退出]"); return false; }
    }

    static bool Schtasks(string args)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo("schtasks.exe", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
            // Success means schtasks exited with code 0 within 10 seconds; a hang, a failed start
            // or a non-zero exit all give false, which is also how TaskExists reports a missing
            // task.
            if (p == null || !p.WaitForExit(10000)) return false;
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    public static bool TaskExists() => Schtasks($"/Query /TN \"{TaskName}\"");

    /// <summary>登录时启动的任务计划;elevated 决定以最高权限还是普通权限运行。已有同名任务就改写。</summary>
    public static bool CreateTask(bool elevated)
    {
        // /F overwrites an existing task of the same name. The exe path is wrapped in escaped
        // quotes so that paths with spaces survive, and the task starts the exe with --background.
        bool ok = Schtasks($"/Create /F /TN \"{TaskName}\" /SC ONLOGON /RL {(elevated ? "HIGHEST" : "LIMITED")} /TR \"\\\"{Application.ExecutablePath}\\\" --background\"");
        Autostart.Log($"任务计划({(elevated ? "管理员" : "普通权限")})" + (ok ? "已注册" : "注册失败"));
        return ok;
    }

    public static bool DeleteTask() => Schtasks($"/Delete /F /TN \"{TaskName}\"");
}
