namespace DeviceBattery;

using System.Diagnostics;
using HidSharp;

/// <summary>K75 V2 2.4G 接收器灯光链路。</summary>
internal sealed class K75V2RxLink : IFrameLink
{
    public bool TypingYieldUsesActivity => true;
    private IHpGt06Transport? io;
    private long retry;
    private static double Now => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;
    private double lastStart = double.NegativeInfinity;
    private double statAt;
    /// <summary>
    /// While the typing-yield window is active, frames are spaced 250 ms apart instead of 34 ms.
    /// </summary>
    public int FrameMs => TypingYieldWindow.Active("kzzi-k75v2-24g") ? 250 : 34;
    private int frames;
    private int packets;
    private double writeMs, maxWriteMs;
    private volatile bool stopping;
    public bool Connected => io != null;

    public bool Send(byte[] rgb)
    {
        lock (Hi8Rx.Gate)
        {
            // Cleared on every call, so a Send after Release reopens the receiver.
            stopping = false;
            // If KzziK75.Find(595) returns a device, the receiver is closed and nothing is sent.
            if (KzziK75.Find(595) != null) { Close(); return false; }
            if (Environment.TickCount64 < retry) return false;
            try
            {
                if (io == null)
                {
                    // Set before opening, so every failed open waits 3 s. It is reset to 0 only
                    // after both identity checks pass.
                    retry = Environment.TickCount64 + 3000;
                    var d = Hi8Rx.Find(K75V2Rx.Supported);
                    if (d == null) return false;
                    io = new HpGt06Transport(d, "kzzi-k75v2-24g");
                    if (!K75V2Rx.Supported(Hi8Rx.ReadIdentity(io)) || !K75V2Rx.Supported(Hi8Rx.ReadIdentity(io))) { Close(); return false; }
                    Hi8Rx.Active(d.DevicePath, K75V2Rx.Psd);
                    retry = 0;
                    statAt = Now;
                }

                var now = Now;
                // A call inside the frame interval reports success without sending, so throttling
                // is not treated as a failure.
                if (now - lastStart < FrameMs) return true;
                lastStart = now;
                // The identity is rechecked on every frame sent. A mismatch closes the link and
                // backs off 3 s.
                if (!K75V2Rx.Supported(Hi8Rx.ReadIdentity(io)) || stopping) { Close(); retry = Environment.TickCount64 + 3000; return false; }
                var chunks = K75V2Rx.Frames(rgb);
                foreach (var frame in chunks)
                {
                    if (stopping) { Close(); return false; }
                    var before = Now;
                    io.Write(frame);
                    double took = Now - before;
                    packets++;
                    writeMs += took;
                    maxWriteMs = Math.Max(maxWriteMs, took);
                    // Waits until PacketPeriod(took) has passed since the write began. Rounding up
                    // never shortens the gap, and a negative remainder becomes 0.
                    Delay.Ms((int)Math.Ceiling(Math.Max(0.0, before + K75V2Rx.PacketPeriod(took) - Now)));
                }
                frames++;
                var elapsed = Now - statAt;
                if (elapsed >= 10000)
                {
                    SideBar.Log($"[kzzi-k75v2-24g] 10秒统计 fps={frames * 1000.0 / elapsed:F2} frames={frames} packets={packets} writeAvgMs={writeMs / Math.Max(1, packets):F2} writeMaxMs={maxWriteMs:F2} groups<=29 budget=200B gap>=10ms");
                    statAt = Now; frames = packets = 0; writeMs = maxWriteMs = 0;
                }
                return true;
            }
            catch { Close(); retry = Environment.TickCount64 + 3000; return false; }
        }
    }

    /// <summary>
    /// Resetting lastStart lets the first frame after reopening go out at once.
    /// </summary>
    private void Close() { if (io != null) { io.Dispose(); Hi8Rx.Active(null, null); } io = null; lastStart = double.NegativeInfinity; frames = packets = 0; writeMs = maxWriteMs = 0; }

    public void Release()
    {
        // 释放时先置位，让正在 Delay 的发送线程尽快退出，避免释放后仍查询/触碰 HID。
        stopping = true;
        lock (Hi8Rx.Gate) Close();
    }
}
