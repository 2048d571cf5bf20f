using System;

namespace DeviceBattery;

/// <summary>
/// 灯光/特效的统一时间轴：秒，取自 UTC 的 Unix 毫秒。
/// </summary>
internal static class Now {
    /// <summary>
    /// Millisecond resolution. It follows the wall clock, so changing the system clock moves it.
    /// </summary>
    public static double Seconds => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
}
