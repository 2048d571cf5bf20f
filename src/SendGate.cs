namespace DeviceBattery;

/// <summary>两次发送之间该等多久。</summary>
public static class SendGate
{
    public const double MaxWaitMs = 12;

    /// <summary>
    /// Takes the larger of the rest of the gap since the last start and a quiet period after the
    /// last end (100 ms typing, else 30). Gap 50, sinceStart 20, sinceEnd 10, not typing: max(30,
    /// 20) = 30.
    /// </summary>
    public static double X75Wait(double gapMs, double sinceStartMs, double sinceEndMs, bool typing)
        => Math.Max(gapMs - sinceStartMs, (typing ? 100 : 30) - sinceEndMs);

    /// <summary>返回 0:马上发;-1:要等的比 maxWaitMs 还久;其余为要等的毫秒数。</summary>
    public static double Wait(double sinceEndMs, double gapMs, double maxWaitMs)
    {
        // Gap 20 and sinceEnd 5 give 15 ms; with maxWaitMs 12 the result is -1.
        double wait = gapMs - sinceEndMs;
        if (wait <= 0) return 0;
        return wait <= maxWaitMs ? wait : -1;
    }
}
