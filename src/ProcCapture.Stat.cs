namespace DeviceBattery;

/// <summary>Packet statistics of one process loopback, read and reset by the mixer's log line.</summary>
internal sealed partial class ProcCapture {
    internal sealed record Stat(double Secs, long Frames, long Packets, int MinF, int MaxF, double SumGapMs, double MaxGapMs,
        long Silent, long Discont, long PosJump);

    private readonly object statLock = new();
    private double statFrom = Now.Seconds, lastAt = -1, sumGapMs, maxGapMs;
    private long frames, packets, silent, discont, posJump, nextPos = -1;
    private int minF = int.MaxValue, maxF;

    /// <summary>Seconds between the last two packets; 0 before the second packet.</summary>
    public double LastGap { get; private set; }

    private void Note(int n, int flags, long devPos) {
        double now = Now.Seconds;
        lock (statLock) {
            if (lastAt >= 0) { LastGap = now - lastAt; sumGapMs += LastGap * 1000; maxGapMs = Math.Max(maxGapMs, LastGap * 1000); }
            lastAt = now; frames += n; packets++;
            minF = Math.Min(minF, n); maxF = Math.Max(maxF, n);
            if ((flags & 2) != 0) silent++;   // AUDCLNT_BUFFERFLAGS_SILENT
            if ((flags & 1) != 0) discont++;  // AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY
            if (nextPos >= 0 && devPos != nextPos) posJump += Math.Abs(devPos - nextPos);
            nextPos = devPos + n;
        }
    }

    /// <summary>The counts since the last call, then starts a new interval.</summary>
    public Stat TakeStat() {
        double now = Now.Seconds;
        lock (statLock) {
            var s = new Stat(now - statFrom, frames, packets, packets > 0 ? minF : 0, maxF, sumGapMs, maxGapMs, silent, discont, posJump);
            statFrom = now; frames = packets = silent = discont = posJump = 0; minF = int.MaxValue; maxF = 0; sumGapMs = maxGapMs = 0;
            return s;
        }
    }
}
