namespace DeviceBattery;

/// <summary>旋涡动画的状态。状态是值,核心逻辑不碰 UI。</summary>
internal sealed class VortexState
{
    private bool held;
    private double down, up;
    private double last = double.NaN;
    private double releaseProgress;
    public double X, Y, Progress, Angle, Strength;

    /// <summary>主机调用这个。on=按住,off=松开;事件时刻用事件带来的,不按观测时刻。
    /// close/open 是合拢/张开用的时长;holdDelay 是按住几秒才开始合。</summary>
    public void Step(double now, bool on, double eventDown, double eventUp, double x, double y,
                     double speed, double close, double open, bool reverse, double holdDelay = 0)
    {
        // These floors keep the divisions below finite.
        speed = Math.Max(0.01, speed); close = Math.Max(0.1, close); open = Math.Max(0.1, open);
        double prevLast = last;
        // 墙钟倒退(睡醒调时间)就按刚开始处理
        if (!double.IsNaN(last) && now < last) { held = false; Progress = 0; releaseProgress = 0; }
        last = now;

        if (on)
        {
            if (!held)
            {
                // The earlier of now and the event time is used. A non-finite event time falls
                // back to now.
                down = double.IsFinite(eventDown) ? Math.Min(now, eventDown) : now;
                X = x; Y = y;
            }
            held = true;
            // For example, speed 1, close 0.5, holdDelay 0.2 and 0.45 s held give (0.45 − 0.2) /
            // 0.5 = 0.5.
            Progress = Math.Clamp((now - down - holdDelay) * speed / close, 0, 1);
            Strength = 1;
            Angle = -(now - down) * speed * Math.PI * 1.2;
            return;
        }

        if (held)
        {
            // 抬键时刻按事件带来的,不按观测时刻,刷新间隔不把快手松开变成慢手
            bool usable = double.IsFinite(eventUp) && eventUp >= down
                          && (double.IsNaN(prevLast) || eventUp >= prevLast);
            up = usable ? Math.Min(now, eventUp) : now;
            // Closing progress is frozen at the release moment and only the opening phase runs
            // after it.
            releaseProgress = Math.Clamp((up - down - holdDelay) * speed / close, 0, 1);
            held = false;
        }
        double open01 = Math.Max(0, (now - up) * speed / open);
        double eased = 1 - Ease(open01);
        Progress = reverse ? releaseProgress * eased : releaseProgress;
        // In reverse, progress shrinks while strength stays full until opening ends.
        Strength = reverse ? (open01 < 1 ? 1.0 : 0.0) : eased;
        Angle = -(up - down) * speed * Math.PI * 1.2
                + (reverse ? 1 : -1) * Math.Max(0, now - up) * speed * Math.PI * 1.2;
        // Once opening is done everything is zero, and Sample returns (1, 0, 0).
        if (open01 >= 1) { Progress = 0; Strength = 0; }
    }

    /// <summary>按一颗键的位置取样:返回底色权重、波带亮度和色相偏移。</summary>
    public (double weight, double blend, double angle) Sample(double x, double y, double radius, double keySize = 0)
    {
        if (Progress <= 0 || Strength <= 0) return (1, 0, 0);
        double dx = x - X, dy = y - Y;
        double dr = Hypot(dx, dy) / Math.Max(0.01, radius);            // 到中心的距离,按半径归一
        double width = 2.5;
        double ang = Math.Atan2(dy, dx) / (2 * Math.PI);
        ang -= Math.Floor(ang);                                          // mod(x,1)
        // 波带半宽按键帽大小定,夹在 0.06-0.2
        double fit = Math.Max(0.06, Math.Min(0.2, keySize > 0 ? keySize / Math.Max(0.01, radius) * width * 0.8 : 0.12));
        double pos = dr * width + ang;
        double mt = Ease(Progress) * (width + 1.0 + fit);
        double lo = Ease(0.5 + (mt - pos) / (2 * fit));
        // Fades in over the first eighth of progress and out over the last eighth.
        double fade = Math.Min(1, Progress * 8) * Math.Min(1, (1 - Progress) * 8);
        // 4·lo·(1 − lo) peaks at lo = 0.5, so blend is at most 0.9.
        double blend = 4 * lo * (1 - lo) * fade * Strength * 0.9;
        return (1 - lo * Strength, blend, pos / (width + 1) - Angle / (2 * Math.PI) * 0.25);
    }

    private static double Hypot(double x, double y) => Math.Sqrt(x * x + y * y);
    private static double Ease(double x) { x = Math.Clamp(x, 0, 1); return x * x * (3 - 2 * x); }
}
