using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace DeviceBattery;

/// <summary>
/// 退出限时：开始退出 2.8 秒后还没走完就强制退出；Environment.Exit 再卡 0.6 秒就直接结束进程。
/// </summary>
internal static class QuitDeadline
{
    static int started;

    [DllImport("kernel32.dll")] static extern nint GetCurrentProcess();
    [DllImport("kernel32.dll")] static extern bool TerminateProcess(nint process, uint code);

    public static bool Started => Volatile.Read(ref started) != 0;

    public static void Begin(string reason = "quit")
    {
        // Only the first caller starts the deadline. Later calls return at once.
        if (Interlocked.Exchange(ref started, 1) != 0) return;
        ExitState.Clean(reason);
        new Thread(() =>
        {
            // This is a background thread, so a quit that finishes in time ends the process and
            // this thread with it.
            Thread.Sleep(2800);
            ExitState.Clean("watchdog");
            SingleHandoff.Log("退出超时,未完成:WinForms/WebView2、HID恢复/Join、音频、计时器收尾");
            // Started before Environment.Exit, because Exit can block in ProcessExit handlers and
            // never return.
            new Thread(() => { Thread.Sleep(600); HardKill(); }) { IsBackground = true, Name = "Peldera quit kill" }.Start();
            try { Environment.Exit(0); } catch { }
            // Reached only if Exit throws or returns.
            HardKill();
        }) { IsBackground = true, Name = "Peldera quit deadline" }.Start();
    }

    static void HardKill()
    {
        try { SingleHandoff.Log("退出兜底:Environment.Exit 0.6 秒没结束(ProcessExit 回调卡住),直接结束进程"); } catch { }
        try { TerminateProcess(GetCurrentProcess(), 0); } catch { }
        try { Process.GetCurrentProcess().Kill(); } catch { }
    }
}
