/*
 * Samples system-wide CPU and memory usage and checks the Windows calendar for a meeting about to
 * start, and publishes the results as volatile fields that callers read without locking. Callers
 * call Touch before reading the properties. In Fx3Sys, Touch starts a one-second timer. The timer
 * derives CPU usage from the change in system times between ticks, and memory usage from physical
 * memory figures. It stops itself after 30 seconds without a Touch. In Fx3Cal, Touch throttles
 * background calendar queries and records the earliest non-all-day start within five minutes, with
 * a separate flag for when the calendar cannot be read.
 */
using System.Runtime.InteropServices;

namespace DeviceBattery;

/// <summary>显示特效 3:电脑状态联动的源头——整个系统的 CPU 使用率和内存使用率(0~1)。
/// 走 Win32 的 GetSystemTimes / GlobalMemoryStatusEx。两项都是连续量。</summary>
internal static class Fx3Sys
{
    /// <summary>
    /// Guards timer creation and the whole body of Tick, so overlapping timer callbacks run one
    /// after another.
    /// </summary>
    private static readonly object Lock = new();
    private static long lastTouch;
    private static System.Threading.Timer? timer;
    private static double cpu = double.NaN, mem = double.NaN;
    /// <summary>
    /// Previous GetSystemTimes readings; they are only used as a baseline once primed is true.
    /// </summary>
    private static long pi, pk, pu;
    private static bool primed;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

    /// <summary>CPU 使用率 0~1(每秒采样一次)。还没采到时 NaN。</summary>
    public static double Cpu => Volatile.Read(ref cpu);

    /// <summary>内存使用率 0~1(已用/总计,同任务管理器)。</summary>
    public static double Mem => Volatile.Read(ref mem);

    /// <summary>刷读取时间戳;启动 1 秒唤醒的采样线程。</summary>
    public static void Touch()
    {
        Volatile.Write(ref lastTouch, Environment.TickCount64);
        // Fast path that skips the lock while sampling runs; the check is repeated under the lock
        // so only one timer is created.
        if (Volatile.Read(ref timer) != null) return;
        lock (Lock)
            if (timer == null)
            {
                // Makes the first tick only record a baseline, so Cpu keeps its previous value
                // until a second sample arrives.
                primed = false;
                // A due time of 0 runs the first tick at once.
                timer = new System.Threading.Timer(_ => Tick(), null, 0, 1000);
            }
    }

    private static void Tick()
    {
        lock (Lock)
        {
            // A tick queued before the timer was disposed can still arrive; this makes it do
            // nothing.
            if (timer == null) return;
            // 30 秒没有人读就停;再来时重新取基准。
            if (Environment.TickCount64 - Volatile.Read(ref lastTouch) > 30000)
            {
                // Cpu and Mem keep their last values after stopping; the next Touch restarts
                // sampling from a fresh baseline.
                timer.Dispose();
                timer = null;
                primed = false;
                return;
            }

            try
            {
                // —— CPU:连续两次 GetSystemTimes 的差值比 ——
                if (GetSystemTimes(out long idle, out long kernel, out long user))
                {
                    if (primed)
                    {
                        // kernel 时间已含 idle:kernel+user 的增量就是总时间。
                        long di = idle - pi, total = kernel - pk + (user - pu);
                        // Avoids dividing by zero when the counters have not moved between two
                        // samples.
                        if (total > 0)
                            Volatile.Write(ref cpu, Math.Clamp(1.0 - (double)di / total, 0, 1));
                    }
                    pi = idle; pk = kernel; pu = user;
                    primed = true;
                }

                // —— 内存 ——
                var mi = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                // Example: 16 GB total with 4 GB available gives 1 - 4/16 = 0.75.
                if (GlobalMemoryStatusEx(ref mi) && mi.ullTotalPhys > 0)
                    Volatile.Write(ref mem, Math.Clamp(1.0 - (double)mi.ullAvailPhys / mi.ullTotalPhys, 0, 1));
            }
            catch { }
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MEMORYSTATUSEX
    {
        /// <summary>
        /// Must be set to the struct size before the call, as done in Tick.
        /// </summary>
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile,
                     ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }
}

/// <summary>显示特效 4:接下来几分钟内有没有会议开始。走 Windows.ApplicationModel.Appointments 读系统日历,
/// 在后台线程上查询。读不到(没有日历、API 异常)→ NextStart=NaN,NoData=true。</summary>
internal static class Fx3Cal
{
    private static double next = double.NaN;
    private static int state; // 0 查询中 1 已有数据 2 不知道(读不到/无权)
    /// <summary>
    /// Starting lastQuery at half of MinValue lets the first Touch pass the throttle, and now minus
    /// it cannot overflow.
    /// </summary>
    private static long lastQuery = long.MinValue / 2, lastTouch;
    private static int busy;
    private static bool logged;

    /// <summary>下一条会议开始的时刻(Unix 秒;NaN=5 分钟内没会/读不到日历)。</summary>
    public static double NextStart => Volatile.Read(ref next);

    /// <summary>不知道日历(读不到/无权限)。和"后面没会"(有数据、NextStart=NaN)严格区分。</summary>
    public static bool NoData => Volatile.Read(ref state) == 2;

    /// <summary>刷读取时间戳,按节流间隔在后台重新查询日历。</summary>
    public static void Touch()
    {
        long now = Environment.TickCount64;
        Volatile.Write(ref lastTouch, now);
        int st = Volatile.Read(ref state);
        // gap is NaN when there is no meeting, and then the throttle falls back to 30 seconds.
        double gap = NextStart - Now.Seconds;
        // 查询间隔 30 秒;离下一会不到 75 秒时加密到 5 秒一次;读不到(state 2)10 分钟一次
        if (now - Volatile.Read(ref lastQuery) < (st == 2 ? 600000 : (!double.IsNaN(gap) && gap < 75 ? 5000 : 30000))) return;
        // Allows only one query at a time; lastQuery is updated only by the caller that gets the
        // flag.
        if (Interlocked.Exchange(ref busy, 1) == 1) return;
        Volatile.Write(ref lastQuery, now);

        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240))
        {
            // 日历 API 是 Windows 10 专属。
            Volatile.Write(ref state, 2);
            Volatile.Write(ref next, double.NaN);
            // No task was started, so the flag is cleared here rather than in a finally block.
            busy = 0;
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240))
                    throw new PlatformNotSupportedException();
                double v = await Query();
                Volatile.Write(ref next, v);
                Volatile.Write(ref state, 1);
            }
            catch (Exception ex)
            {
                Volatile.Write(ref next, double.NaN);
                Volatile.Write(ref state, 2);
                // Only the first failure is written to the log; later ones just keep state at 2.
                if (!logged) { logged = true; Log($"读不到 Windows 日历(会议提醒按没有日历数据显示):{ex.GetType().Name}: {ex.Message}"); }
            }
            finally { Volatile.Write(ref busy, 0); }
        });
    }

    // 只在 Touch 探测到 Windows 10+ 时才执行。
    [System.Runtime.Versioning.SupportedOSPlatform("windows10.0.10240")]
    private static async Task<double> Query()
    {
        var store = await Windows.ApplicationModel.Appointments.AppointmentManager.RequestStoreAsync(Windows.ApplicationModel.Appointments.AppointmentStoreAccessType.AllCalendarsReadOnly);
        if (store == null) throw new UnauthorizedAccessException("没有日历存储(可能没有权限)");
        // At most 20 appointments are returned, and the earliest qualifying start among them is
        // chosen.
        var opt = new Windows.ApplicationModel.Appointments.FindAppointmentsOptions { MaxCount = 20 };
        opt.FetchProperties.Add(Windows.ApplicationModel.Appointments.AppointmentProperties.StartTime);
        opt.FetchProperties.Add(Windows.ApplicationModel.Appointments.AppointmentProperties.AllDay);
        var now = DateTimeOffset.Now;
        double nowSec = now.ToUnixTimeMilliseconds() / 1000.0; // 和下面的会议开始时间同为 Unix 秒
        // 查询区间 = 10 秒前起往后 6 分钟。
        var list = await store.FindAppointmentsAsync(now.AddSeconds(-10), TimeSpan.FromMinutes(6), opt);
        double best = double.NaN;
        if (list != null)
            foreach (var a in list)
            {
                if (a.AllDay) continue; // 全日事件(安排/生日)不是会议
                double t = a.StartTime.ToUnixTimeMilliseconds() / 1000.0;
                // -5s 容忍:刚开始的会仍算在内
                if (t < nowSec - 5 || t > nowSec + 300) continue; // 只 5 分钟内有效
                // Keeps the smallest start time; best stays NaN when nothing qualifies.
                if (double.IsNaN(best) || t < best) best = t;
            }
        return best;
    }

    private static void Log(string s)
    {
        try
        {
            // Appends to a log file under the user's local application data folder; any IO error
            // is ignored.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [会议提醒] {s}\n");
        }
        catch { }
    }
}
