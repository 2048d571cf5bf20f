/*
 * Sends only the newest submitted calibration frame from one background worker at a time, and on
 * stop calls release only after that worker has finished. Submit and Drain share the pending frame
 * and flags under one lock, and StopAsync ends both.
 */
namespace DeviceBattery;

/// <summary>
/// Owns the final calibration write without fire-and-forget continuation races.
/// Dragging sets only the latest desired frame. One awaited in-flight write may complete;
/// the final release starts strictly after that write, so a stale completion can never
/// resubmit or overlap the final all-zero calibration frame.
/// </summary>
internal sealed class LatestCalibrationSender
{
    private readonly Func<byte[], bool> send;
    private readonly Action release;
    private readonly Action<int, bool>? completed;
    private readonly object gate = new();
    private byte[]? latest;
    private int latestGeneration;
    private bool running;
    private bool stopping;
    private Task worker = Task.CompletedTask;
    private Task? stopped;

    public LatestCalibrationSender(Func<byte[], bool> send, Action release, Action<int, bool>? completed = null)
    {
        this.send = send;
        this.release = release;
        this.completed = completed;
    }

    public bool Submit(byte[] frame, int generation = 0)
    {
        lock (gate)
        {
            if (stopping)
                return false;
            // The copy keeps later changes to the caller's array out of the send; an earlier frame
            // not yet sent is overwritten, so rapid submits collapse to the last one.
            latest = (byte[])frame.Clone();
            latestGeneration = generation;
            // Only one Drain runs at a time, because running stays true until Drain clears it
            // under this same lock on exit.
            if (!running)
            {
                running = true;
                worker = Task.Run(Drain);
            }
            return true;
        }
    }

    private void Drain()
    {
        while (true)
        {
            byte[]? frame;
            int generation;
            lock (gate)
            {
                if (stopping || latest == null)
                {
                    running = false;
                    return;
                }
                frame = latest;
                generation = latestGeneration;
                latest = null;
            }
            var ok = false;
            try { ok = send(frame!); } catch { ok = false; }
            bool notify;
            lock (gate)
            {
                // A send that finishes after StopAsync has begun is not reported to the callback.
                notify = !stopping;
            }
            if (notify)
            {
                try { completed?.Invoke(generation, ok); } catch { }
            }
            if (!ok)
                break;
        }
        lock (gate)
        {
            // After a failed or throwing send, stopping stays set, so every later Submit returns
            // false; release still runs only through StopAsync.
            stopping = true;
            latest = null;
            running = false;
        }
    }

    public Task StopAsync()
    {
        Task inflight;
        lock (gate)
        {
            // Repeated calls return the same task, so release runs at most once.
            if (stopped != null)
                return stopped;
            stopping = true;
            latest = null;
            inflight = worker;
            return stopped = Task.Run(async () =>
            {
                // Awaiting the captured worker means release never overlaps a send that is still
                // in flight.
                await inflight.ConfigureAwait(false);
                release();
            });
        }
    }
}
