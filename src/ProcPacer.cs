namespace DeviceBattery;

/// <summary>按数据到达的节奏给回放配速:缓冲够了才开播,积压多了略微加速、少了略微减速,
/// 积压过多直接丢掉多余的,断流时补静音;欠载一次就把目标缓冲加大一点,之后慢慢回落。</summary>
public sealed class ProcPacer
{
    private readonly int rate;
    private double owe;
    private bool starved;
    private double extra;
    public const double MinSpeed = 0.9;
    public const double MaxSpeed = 1.2;
    public long Underruns;
    public long Dropped;
    public long Silence;
    public long Out;
    private double lastT = -1;
    private double lastArrive = -1;
    private double maxGap = 0.02;
    private bool buffering = true;

    /// <summary>
    /// rate is samples per second. With rate 48000 and the starting maxGap 0.02, TargetSec =
    /// 0.02*1.25 + 0.015 = 0.04 s, so Target = 1920 samples.
    /// </summary>
    public ProcPacer(int rate)
    {
        this.rate = rate;
    }

    /// <summary>目标缓冲(采样数)。</summary>
    public int Target => (int)(TargetSec * rate);

    /// <summary>目标缓冲(秒):按最大到达间隔估算,限在 30 ms ~ 300 ms。</summary>
    public double TargetSec => Math.Clamp(maxGap * 1.25 + 0.015 + extra, 0.03, 0.3);

    public bool Buffering => buffering;

    /// <summary>来了一块数据:记下时刻和与上一块的间隔。</summary>
    public void Arrive(double now, double gap)
    {
        lastArrive = now;
        // Gaps of 1 s or more are ignored, so a single pause does not inflate the target buffer.
        if (gap > 0 && gap < 1 && gap > maxGap) maxGap = gap;
    }

    /// <summary>每次回放滴答调用。返回(这次取出的采样数, 丢掉的采样数, 补的静音采样数)。</summary>
    public (int, int, int) Tick(double now, int avail)
    {
        double dt = lastT < 0 ? 0 : Math.Clamp(now - lastT, 0, 0.25);
        lastT = now;
        // maxGap falls 0.02 s per second of ticks with a floor of 10 ms; a longer tick interval
        // raises it again.
        maxGap = Math.Max(0.01, maxGap - dt * 0.02);
        if (dt > maxGap) maxGap = dt;
        // The extra buffer added by underruns shrinks 3 ms per second.
        extra = Math.Max(0, extra - dt * 0.003);
        double sinceArrive = lastArrive < 0 ? 999 : now - lastArrive;

        // 没数据、也好一阵没来了:回到缓冲状态,补静音
        if (avail <= 0 && sinceArrive > Math.Max(0.3, 2 * maxGap))
        {
            buffering = true;
            owe = 0;
            starved = false;
            // Silence per tick is capped at 100 ms of samples.
            int silence = (int)Math.Min(dt * rate, rate / 10);
            Silence += silence;
            return (0, 0, silence);
        }

        int target = Target;
        if (buffering)
        {
            // Playback starts once the target is reached, or with partial data after arrivals
            // pause longer than 1.5*maxGap + 50 ms.
            if (avail >= target || avail > 0 && sinceArrive > maxGap * 1.5 + 0.05)
            {
                buffering = false;
                owe = 0;
            }
            else return (0, 0, 0);
        }

        // 积压超过目标 300 ms:多余的丢掉
        int drop = 0;
        // Trims only when the backlog exceeds target + 0.3 s of samples, and then cuts it straight
        // back to target.
        if (avail > target + rate * 3 / 10)
        {
            drop = avail - target;
            avail = target;
            Dropped += drop;
        }

        // Half the relative backlog, clamped to 0.9–1.2: avail 1.2×target gives speed 1.1.
        double speed = 1 + Math.Clamp(((double)avail - target) / target * 0.5, MinSpeed - 1, MaxSpeed - 1);
        // owe carries fractional samples over from one tick to the next.
        owe += dt * rate * speed;
        int take = (int)Math.Min(owe, avail);
        owe -= take;
        Out += take;
        // One underrun per starvation episode. Each adds 10 ms to the target, up to 150 ms.
        if (owe >= 1 && take >= avail)
        {
            owe = 0;
            if (!starved)
            {
                Underruns++;
                extra = Math.Min(0.15, extra + 0.01);
                starved = true;
            }
        }
        else if (take > 0) starved = false;
        return (take, drop, 0);
    }
}
