/*
 * Decides per link whether a frame may go out now, using one timestamp, lastAt, for both the
 * held-key limit and the frame interval.
 */
namespace DeviceBattery;

/// <summary>一条链路的打字让路闸门(时间都按秒):开着时按键后 200ms 不推帧,有键按住时每秒最多 2 帧,
/// 其余按 frameSec 的间隔放行(0 = 每帧都放)。关着时每帧都放。</summary>
internal sealed class TypingLightGate
{
    public const double KeySec = 0.2, HeldSec = 0.5;
    double lastAt = double.NegativeInfinity;

    /// <summary>因按键让路而没推的帧数(累计)。</summary>
    public long Yielded { get; private set; }

    /// <param name="extraSec">按键让路在 200ms 之外再多让的时长。</param>
    public bool Allow(double now, double keyAgo, bool held, double frameSec, bool enabled, double extraSec)
    {
        if (!enabled) { lastAt = now; return true; }
        // && binds tighter than ||, so lastAt throttles only held keys: a frame sent at 10.0
        // blocks the next until 10.5 while a key stays held.
        if (keyAgo < KeySec + extraSec || held && now - lastAt < HeldSec) { Yielded++; return false; }
        if (now - lastAt < frameSec) return false;
        lastAt = now;
        return true;
    }
}
