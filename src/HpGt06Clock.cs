namespace DeviceBattery;

/// <summary>Paces the GT06 effect stream at a fixed frame rate (default 30 fps), one write per frame slot.
/// A frame that arrives later than one step re-anchors the cadence at its write.</summary>
internal sealed class HpGt06Clock
{
    /// <summary>
    /// Seconds per frame: 30 fps gives about 0.0333.
    /// </summary>
    public double Step;
    private readonly System.Func<double> now;
    private readonly System.Action<double> wait;
    public HpGt06Clock(System.Func<double> now, System.Action<double> wait, double fps = 30.0)
        => (this.now, this.wait, Step) = (now, wait, 1.0 / fps);

    /// <summary>Frame slot boundary: waits until one step after the previous mark. Returns the time waited.</summary>
    public double Wait()
    {
        double arrival = now();
        // Late means more than one step has passed since the mark; WriteSlot consumes this flag.
        late = mark >= 0 && arrival - mark > Step;
        // Loops because wait may return early. The first frame (mark −1) never waits.
        if (mark >= 0) { double pause; while ((pause = Step - (now() - mark)) > 0) wait(pause); }
        mark = now();
        return mark - arrival;
    }

    /// <summary>Marks the next slot write: waits until one step after the previous write; a late frame
    /// moves the mark to this write. Returns the time waited.</summary>
    public double WriteSlot()
    {
        double called = now();
        if (lastWrite >= 0) { double pause; while ((pause = Step - (now() - lastWrite)) > 0) wait(pause); }
        lastWrite = now();
        // Only a late frame whose write lands after the call moves the anchor to that write.
        if (late && lastWrite > called) mark = lastWrite;
        late = false;
        return lastWrite - called;
    }

    /// <summary>Restarts the frame anchor from now.</summary>
    public void Reanchor() => mark = now();
    /// <summary>Stream restart: next frame is first slot again.</summary>
    public void Reset() { mark = lastWrite = -1; late = false; }
    private bool late;
    /// <summary>
    /// −1 means no frame yet.
    /// </summary>
    private double mark = -1, lastWrite = -1;
}
