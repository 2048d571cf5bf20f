using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace DeviceBattery;

/// <summary>
/// 高精度等待:优先用高分辨率可等待计时器,建不成就退回 Delay.Ms / 让出时间片轮询。
/// 单次等待最长 1 秒。
/// </summary>
internal sealed class HiResWait
{
    private const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x2;
    private const uint TIMER_ALL_ACCESS = 0x1F0003;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateWaitableTimerExW(nint attr, string name, uint flags, uint access);
    [DllImport("kernel32.dll")]
    private static extern bool SetWaitableTimer(nint h, ref long due, int period, nint cb, nint arg, bool resume);
    [DllImport("kernel32.dll")]
    private static extern uint WaitForSingleObject(nint h, uint ms);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll")]
    private static extern uint WaitForMultipleObjects(uint n, nint[] hs, bool all, uint ms);
    [DllImport("kernel32.dll")]
    private static extern bool CancelWaitableTimer(nint h);

    /// <summary>
    /// Zero when the timer cannot be created. Every wait then takes the fallback path.
    /// </summary>
    private readonly nint h = CreateWaitableTimerExW(IntPtr.Zero, null, CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TIMER_ALL_ACCESS);

    public bool HighRes => h != IntPtr.Zero;

    /// <summary>等 ms 毫秒,wake 被置位时提前返回 true。</summary>
    public bool Ms(double ms, WaitHandle wake)
    {
        // With no wake handle this is a plain wait and never reports a wake.
        if (wake == null)
        {
            Ms(ms);
            return false;
        }
        // Zero or negative time only polls wake and does not wait.
        if (ms <= 0) return wake.WaitOne(0);
        if (h != IntPtr.Zero)
        {
            // Relative due time in 100 ns units, negative for relative. For example, 2.5 ms
            // becomes -25000.
            long due = -(long)(ms * 10000);
            if (SetWaitableTimer(h, ref due, 0, IntPtr.Zero, IntPtr.Zero, false))
            {
                // Index 1 means wake was signalled first. The 1000 ms cap bounds any single wait
                // to one second. A timer expiry or the cap returns false.
                if (WaitForMultipleObjects(2, new nint[] { h, wake.SafeWaitHandle.DangerousGetHandle() }, false, 1000) == 1)
                {
                    // Stops the timer that is still counting down after an early wake.
                    CancelWaitableTimer(h);
                    return true;
                }
                return false;
            }
        }
        // Fallback when no timer handle exists or arming failed: yield-spin and check wake on
        // every turn.
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalMilliseconds < ms)
        {
            if (wake.WaitOne(0)) return true;
            Thread.Yield();
        }
        return false;
    }

    public void Ms(double ms)
    {
        if (ms <= 0) return;
        if (h != IntPtr.Zero)
        {
            long due = -(long)(ms * 10000);
            if (SetWaitableTimer(h, ref due, 0, IntPtr.Zero, IntPtr.Zero, false))
            {
                WaitForSingleObject(h, 1000);
                return;
            }
        }
        Delay.Ms(ms);
    }

    /// <summary>
    /// Only the finalizer closes the handle. The class has no Dispose.
    /// </summary>
    ~HiResWait()
    {
        if (h != IntPtr.Zero) CloseHandle(h);
    }
}
