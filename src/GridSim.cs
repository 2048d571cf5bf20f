namespace DeviceBattery;

/// <summary>
/// 格子模拟的基类：按固定步长 Dt 推进，按时间画出 6×19 的一帧。
/// 时间倒退或一下跳得太远就重置，从 8 秒前开始重新推进。
/// </summary>
internal abstract class GridSim
{
    protected readonly Random Rnd = new(7);
    protected readonly double Dt;

    protected abstract void Reset();
    protected abstract void Step();
    protected abstract void Draw(RGB[,] g);

    protected GridSim(double dt) => Dt = dt;

    protected double SimT = double.NaN;

    /// <summary>推进之后还剩下的、不足一步的时间（0..Dt）。</summary>
    protected double Lag;

    private double frameT = double.NaN;
    private readonly RGB[,] frame = new RGB[6, 19];

    /// <summary>取某一时刻的一帧；同一时刻只算一次。</summary>
    public RGB[,] Frame(double t)
    {
        // The same array is returned every time and redrawn by the next call with a different t.
        if (t == frameT) return frame;
        // A first call, a jump back of more than 0.5, or a jump ahead of more than 30 restarts the
        // run 8 earlier to warm it up; smaller backward moves just skip stepping.
        if (double.IsNaN(SimT) || t < SimT - 0.5 || t > SimT + 30)
        { Reset(); SimT = t - 8; }
        while (SimT + Dt <= t) { Step(); SimT += Dt; }
        Lag = Math.Clamp(t - SimT, 0.0, Dt);
        Array.Clear(frame);
        Draw(frame);
        frameT = t;
        return frame;
    }
}
