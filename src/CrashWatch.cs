using Microsoft.Win32;

namespace DeviceBattery;

/// <summary>上次是不是异常退出:启动时读 ExitState 留下的状态(正常退出会写 quit / update / restart …),
/// 再看 crash.log 在上次运行期间有没有新记录;有待发的报告就由 Feedback 提示用户发送。
/// 读完把本次标成 running(ExitState.Start),正常退出时 QuitDeadline 再改写。</summary>
internal static class CrashWatch
{
    static volatile bool pending;
    static string? lastState;
    static long lastAt;

    /// <summary>系统正在注销 / 关机:这时窗口、WebView2 进程被结束是正常的,不算出错。</summary>
    public static volatile bool SessionEnding;

    public static bool Pending => pending;

    public static string Title => L10n.L("Peldera 上次异常退出了");

    public static void Boot()
    {
        try { SystemEvents.SessionEnding += (_, _) => SessionEnding = true; } catch { }
        lastState = ExitState.Read();
        lastAt = ExitState.ReadTime();
        bool fresh = false;
        try
        {
            var fi = new FileInfo(CrashGuard.CrashLog);
            // 上次运行开始之后 crash.log 又写过:那次运行里记下过致命错误。
            fresh = fi.Exists && lastAt > 0 && new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeSeconds() >= lastAt
                    && CrashGuard.Last.Contains("(进程退出)");
        }
        catch { }
        pending = ExitState.ShouldReport(lastState, false, fresh);
        if (pending) KMLog.Write($"上次退出状态 {lastState ?? "?"}{(fresh ? ",crash.log 有新的致命记录" : "")}:提示发送崩溃报告", "[反馈]");
        ExitState.Start();
    }

    public static void Dismiss() => pending = false;

    /// <summary>随报告发送的说明:上次的退出状态和 crash.log 最近一条。</summary>
    public static string Text() =>
        $"上次退出状态:{lastState ?? "(没有记录)"}" + (lastAt > 0 ? $"(记于 {DateTimeOffset.FromUnixTimeSeconds(lastAt).LocalDateTime:yyyy-MM-dd HH:mm:ss})" : "")
        + "\n" + CrashGuard.Last;
}
