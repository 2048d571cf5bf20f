namespace DeviceBattery;

/// <summary>kzzi I98 帧钟(时间按秒):帧与帧、写与写之间都至少隔 Gap;Gap 每帧可改(打字让路时放稀)。</summary>
internal sealed class I98FrameClock
{
    private readonly Func<double> now;
    private readonly Action<double> wait;
    /// <summary>−1 表示还没有帧 / 还没有写。</summary>
    private double mark = -1, lastWrite = -1;
    public double Gap = 1.0 / 30;

    public I98FrameClock(Func<double> now, Action<double> wait) => (this.now, this.wait) = (now, wait);

    /// <summary>等到上一帧之后一个 Gap;返回等了多久。第一帧不等。</summary>
    public double Wait() => Until(ref mark);

    /// <summary>等到上一次写之后一个 Gap,再记下这次写;返回等了多久。</summary>
    public double WaitWrite() => Until(ref lastWrite);

    /// <summary>记一次写(如连上时的身份确认),下一次写从这里算间隔。</summary>
    public void MarkWrite() => lastWrite = now();

    public void Reset() => mark = lastWrite = -1;

    private double Until(ref double at)
    {
        double arrival = now();
        // Loops because wait may return early.
        if (at >= 0) { double pause; while ((pause = Gap - (now() - at)) > 0) wait(pause); }
        at = now();
        return at - arrival;
    }
}
