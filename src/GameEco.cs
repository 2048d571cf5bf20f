/*
 * Decides whether a game or full-screen program is in front and exposes that as a flag that
 * sending threads read through Apply. A background thread polls every two seconds, and each poll
 * also samples this process's CPU time. Entering reduced mode takes one positive detection.
 * Leaving takes two consecutive misses while the switch is on, or is immediate when the switch is
 * off. Detection checks, in order: the game-link flag, the shell's D3D full-screen state, and
 * whether the foreground window covers its monitor.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace DeviceBattery;

/// <summary>全屏游戏时自动降低灯效占用。
/// 判定:游戏联动对局中、D3D 独占全屏,或前台窗口铺满显示器且不是桌面/任务栏等系统窗口。
/// 机制:把发送线程降到 BelowNormal,灯效帧率不变。</summary>
static class GameEco
{
    /// <summary>不再改帧率。</summary>
    public const int FrameMs = 0;

    /// <summary>
    /// Volatile because Apply, Stretch and Tail read it from other threads without the lock; it is
    /// written only under lk in Poll.
    /// </summary>
    static volatile bool active;
    static int misses;
    static double cpu;
    public static bool Active => active;
    public static bool Enabled
    {
        get => Settings.Bool("lights.gameEco", true);
        // Polling right away lets switching off leave reduced mode at once, since with Enabled
        // false the two-miss wait is skipped.
        set { Settings.Set("lights.gameEco", value); Log("游戏时降低灯效占用 → " + (value ? "开" : "关")); Poll(); }
    }

    /// <summary>灯效窗口里「游戏时也降帧率」那一项(设置 lights.gameEcoFps,默认关)。</summary>
    public static bool FpsEnabled
    {
        get => Settings.Bool("lights.gameEcoFps");
        set { Settings.Set("lights.gameEcoFps", value); Log("游戏时降低帧率 → " + (value ? "开" : "关")); }
    }

    /// <summary>兼容保留:降载时把时长加倍,不超过上限。</summary>
    public static double Stretch(double s, double max) => active ? Math.Min(max, s * 2) : s;
    /// <summary>兼容保留:不再在写入点整体拉长。</summary>
    public static double Gap(double ms) => ms;

    /// <summary>按状态调整当前线程优先级:降载时 BelowNormal,否则用给定优先级。</summary>
    public static void Apply(ThreadPriority normal)
    {
        var p = active ? ThreadPriority.BelowNormal : normal;
        // This changes only the calling thread, so each sending thread must call it itself.
        // Failures to set the priority are ignored.
        try { var t = Thread.CurrentThread; if (t.Priority != p) t.Priority = p; } catch { }
    }

    static Thread? th;
    public static void Start()
    {
        if (th != null) return;
        // Exceptions from Poll are swallowed so the loop never dies.
        th = new Thread(() => { while (true) { try { Poll(); } catch { } Thread.Sleep(2000); } })
        { IsBackground = true, Name = "peldera.gameeco", Priority = ThreadPriority.BelowNormal };
        th.Start();
    }

    static void Poll()
    {
        lock (lk)
        {
            Cpu();
            var hit = Enabled ? Detect() : null;
            if (hit != null)
            {
                misses = 0;
                if (!active) { active = true; reason = hit; Log($"进入游戏降载({hit}):帧率不变、发送线程降优先级;Peldera CPU {cpu:0.0}%"); }
                return;
            }
            if (!active) return;
            // 开关开着时,退出判定要连续两轮未命中才确认
            if (Enabled && ++misses < 2) return;
            active = false; misses = 0;
            Log($"退出游戏降载({(Enabled ? "前台不再是全屏程序" : "开关关了")},进入时:{reason}):灯效恢复原帧率;Peldera CPU {cpu:0.0}%");
        }
    }

    static string? Detect()
    {
        if (GameLink.Live) return "游戏联动对局中";
        // D3D 独占全屏:SHQueryUserNotificationState 返回 QUNS_RUNNING_D3D_FULL_SCREEN(3)
        try
        {
            if (SHQueryUserNotificationState(out int qun) == 0 && qun == 3) return "独占全屏(D3D)" + Fg(out _);
        }
        catch { }
        // 无框满屏:前台窗口铺满显示器、不是桌面/Shell/UWP 根窗
        try
        {
            var w = GetForegroundWindow();
            if (w == IntPtr.Zero) return null;
            GetWindowThreadProcessId(w, out uint pid);
            // Windows of this process, such as the settings window, never count as full screen.
            if (pid == (uint)Environment.ProcessId) return null;               // 自己(设置窗口)不算
            var cb = new StringBuilder(64); GetClassName(w, cb, 64);
            var cn = cb.ToString();
            // Desktop, taskbar and UWP host windows can span the monitor without being games, so
            // they are excluded by class name.
            if (cn is "Progman" or "WorkerW" or "Shell_TrayWnd" or "Shell_SecondaryTrayWnd" or "Windows.UI.Core.CoreWindow") return null;
            if (!GetWindowRect(w, out var r)) return null;
            var hmon = MonitorFromWindow(w, 2);                                 // MONITOR_DEFAULTTONEAREST
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
            if (hmon == IntPtr.Zero || !GetMonitorInfo(hmon, ref mi)) return null;
            var m = mi.rcMonitor;                                              // 用物理显示器范围,不要用工作区 rcWork
            // The window must reach or exceed every edge of its nearest monitor. For example, a
            // window at (-8,-8,1928,1088) on a monitor at (0,0,1920,1080) counts.
            if (r.Left <= m.Left && r.Top <= m.Top && r.Right >= m.Right && r.Bottom >= m.Bottom)
                return "全屏窗口" + Fg(out _);
        }
        catch { }
        return null;
    }

    static string Fg(out uint pid)
    {
        pid = 0;
        // Yields " · name" for the foreground process, or an empty string if the lookup fails.
        try { GetWindowThreadProcessId(GetForegroundWindow(), out pid); using var p = Process.GetProcessById((int)pid); return " · " + p.ProcessName; }
        catch { return ""; }
    }

    static readonly Queue<(long ts, TimeSpan cpu)> samples = new();
    static void Cpu()
    {
        try
        {
            using var p = Process.GetCurrentProcess();
            var sample = (Stopwatch.GetTimestamp(), p.TotalProcessorTime);
            samples.Enqueue(sample);
            while (samples.Count > 6) samples.Dequeue();
            var old = samples.Peek();
            long ts = old.ts; TimeSpan c0 = old.cpu;
            double dt = Compat.Elapsed(ts, sample.Item1).TotalMilliseconds;
            // The first poll has no span, so cpu stays 0 until samples span more than 500 ms. For
            // example, 200 ms of CPU over 10000 ms on 8 cores gives 0.25%.
            if (dt > 500) cpu = ((sample.Item2 - c0).TotalMilliseconds / dt) / Environment.ProcessorCount * 100.0;
        }
        catch { }
    }

    /// <summary>
    /// Read under lk because Poll writes cpu while holding the same lock.
    /// </summary>
    public static double CpuPercent { get { lock (lk) return cpu; } }
    public static string Tail => $";Peldera CPU {CpuPercent:0.0}%{(active ? ",游戏降载中" : "")}";

    static void Log(string s) => KMLog.Write(s, "[游戏降载]");
    static string reason = "";

    [DllImport("shell32.dll")] static extern int SHQueryUserNotificationState(out int state);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr w, out uint pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr w, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr w, out RECT r);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr w, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(IntPtr m, ref MONITORINFO mi);
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
    static readonly object lk = new();
}
