/*
 * Keeps the start-at-logon entry in step with the user's choice stored under loginWanted, using
 * either a Run value in HKCU or the scheduled task from Admin. Toggle flips the entry, and
 * DefaultOnce turns it on once if the user never chose. RefreshOnLaunch rewrites whichever entry
 * exists so that it points at the current exe path.
 */
using Microsoft.Win32;

namespace DeviceBattery;

/// <summary>开机启动:HKCU Run 键(普通权限),或管理员模式下的任务计划(Admin.CreateTask)。
/// 用户的选择记在设置 loginWanted;手动启动第一次默认打开一次。</summary>
static class Autostart
{
    const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "Peldera";
    const string WantedKey = "loginWanted";
    static string Command => $"\"{Application.ExecutablePath}\" --background";

    public static void Log(string s) => KMLog.Write(s, "[开机启动]");

    public static bool RunKeyExists
    {
        // True only when the value exists and is a string.
        get { try { using var k = Registry.CurrentUser.OpenSubKey(RunPath); return k?.GetValue(ValueName) is string; } catch { return false; } }
    }

    public static void SetRunKey(bool on)
    {
        try
        {
            using var k = Registry.CurrentUser.CreateSubKey(RunPath);
            // Deleting is skipped when the value is absent, and any registry error is logged
            // rather than thrown.
            if (on) k.SetValue(ValueName, Command);
            else if (k.GetValue(ValueName) != null) k.DeleteValue(ValueName, false);
        }
        catch (Exception e) { Log("改 Run 键失败:" + e.Message); }
    }

    /// <summary>Run 键或任务计划有一条就算开着。</summary>
    public static bool Enabled => RunKeyExists || Admin.TaskExists();

    static void TurnOn()
    {
        // 管理员模式且本进程已提权:注册提权任务计划,成了就不要 Run 键,启动项只留一条。
        if (Admin.Wanted && Admin.IsElevated && Admin.CreateTask(elevated: true)) SetRunKey(false);
        else SetRunKey(true);
    }

    public static void Toggle()
    {
        // The new state is the opposite of what is actually registered, not of the stored setting.
        bool on = !Enabled;
        Settings.Set(WantedKey, on);
        if (on) TurnOn();
        else { SetRunKey(false); if (Admin.TaskExists()) Admin.DeleteTask(); }
        Log(on ? "用户打开开机启动" : "用户关闭开机启动");
    }

    /// <summary>没选过时默认打开一次。真的刚打开了返回 true(托盘弹提示)。</summary>
    public static bool DefaultOnce()
    {
        if (Settings.Has(WantedKey)) return false;
        Settings.Set(WantedKey, true);
        // The choice is stored before this check, so the default runs at most once even if turning
        // on fails. If an entry already exists, the method returns false and no prompt is shown.
        if (Enabled) return false;
        TurnOn();
        Log("第一次手动启动:默认打开开机启动");
        return Enabled;
    }

    /// <summary>启动后重写一遍启动命令:exe 挪了位置,Run 键里的旧路径就开不起来。</summary>
    public static void RefreshOnLaunch()
    {
        if (!Settings.Bool(WantedKey)) return;
        // The Run value is rewritten with the current path. Otherwise the task is rewritten, but
        // only from an elevated process, with its elevation following the current admin wish.
        if (RunKeyExists) SetRunKey(true);
        else if (Admin.IsElevated && Admin.TaskExists()) Admin.CreateTask(elevated: Admin.Wanted);
    }

    public static string Describe() => "开机启动 " + (RunKeyExists ? "Run 键" : Admin.TaskExists() ? "任务计划" : "关");

    public static string MenuTip => Admin.Wanted ? L10n.L("管理员模式下用任务计划开机启动") : L10n.L("登录 Windows 后在托盘里自动启动");
}
