using static System.Math;

namespace DeviceBattery;

/// 开机动画停版纯逻辑：按倒计时补一段亮度尾巴。
/// 不碰任何 UI API，Kind 由调用方落地，计算可独立验证。
internal static class BootStopCore
{
    public const double Tail = 0.4;   // 亮度尾巴秒数

    /// 开关、标记、动效许可都要满足，且不在游戏省电模式下才启动。
    public static bool Allowed(bool enabled, bool flag, bool motionOK, bool gameEco)
        => enabled && flag && motionOK && !gameEco;

    /// 时间的反面，停版时真正下发的进度。e 是正放进度秒数，
    /// 返回 duration - e，不小于 0。
    public static double ReverseT(double e, double duration) => Max(0, duration - Max(0, e));

    /// 停版结束的淡出系数，1 是满亮，只在最后 Tail 秒内平滑压暗到 0。
    public static double TailGain(double e, double duration)
    {
        // k runs from 0 to 1 over the last Tail seconds, and smoothstep eases both ends. With
        // duration 2 and e 1.8, k is 0.5 and the gain is 0.5.
        double k = Clamp((e - (duration - Tail)) / Tail, 0, 1);
        return 1 - k * k * (3 - 2 * k);
    }

    public enum Kind { None, Frame, Finish }

    /// 一拍的决策。未开始返回 None；正在播放、不活跃、未连接、未启用、
    /// e 为负或超出时长时返回 Finish；否则返回 Frame。
    public static (Kind, double) Step(double at, double now, bool playing, bool active, bool connected, bool enabled, double duration)
    {
        // A start time of zero or less means nothing was started.
        if (at <= 0) return (Kind.None, 0);
        double e = now - at;
        if (playing || !active || !connected || !enabled || e < 0 || e >= duration)
            return (Kind.Finish, e);
        return (Kind.Frame, e);
    }
}
