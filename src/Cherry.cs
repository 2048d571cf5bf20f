/*
 * Drives the per-key lighting of the keyboard at 046A:00C4 through the HID interface with usage
 * 0xFF1C0092 and output report 0x04. Cherry20 finds the device, loads its layout through
 * UnitMap.Load and describes it as a Board whose link factory creates a Cherry20Link. Cherry20Link
 * paces itself to one frame per 33 ms and copies the input into a 384-byte frame. It writes that
 * frame as the packets Lio87Proto builds and waits after each one for a matching 0x12 reply. It
 * adapts when replies never arrive or lack offsets, logs to lights.log under local app data, and
 * on any send error disposes the stream so a later Send reopens it.
 */
using System.Diagnostics;
using HidSharp;

namespace DeviceBattery;

// CHERRY MX BOARD 2.0S (046A:00C4)
//
// 灯光走独立的 FF1C 通道。0x12
// 一帧 384 字节 = 7 包。

internal static class Cherry20
{
    public const int Vid = 0x046A,
        Pid = 0x00C4;

    public static HidDevice Find() =>
        HidFind.Find(Vid, Pid, usage: 0xFF1C0092, output: 0x04);

    public static bool Present()
    {
        try
        {
            // Both the plain VID/PID check and the usage/output-specific Find must succeed;
            // exceptions count as absent.
            return HidFind.Present(Vid, Pid) && Find() is not null;
        }
        catch
        {
            return false;
        }
    }

    public static readonly (KeySlot[] keys, int grid, (int slot, int code)[] extra) Map = UnitMap.Load(
        "cherry20s_map.json"
    );

    /// <summary>
    /// Leds = 128 matches the frame size: 128 LEDs × 3 bytes = 384 = Cherry20Link.Bytes.
    /// </summary>
    public static Board Board = new()
    {
        Id = "cherry-mx20s",
        Title = "MX BOARD 2.0S",
        P = "lights.cherry-mx20s.",
        DeviceTag = "VID_046A&PID_00C4",
        Keys = Map.keys,
        Leds = 128,
        MakeLink = () => new Cherry20Link(),
        Present = Present,
    };
}

internal sealed class Cherry20Link : IFrameLink
{
    // 0x12 写入一帧 384 字节,分 7 包上去,每一包等回包。帧间隔 33ms。
    private const string Tag = "cherry20s";
    private const double PaceMs = 33;
    private const int Bytes = 384;

    private HidStream stream;
    private readonly HiResWait wait = new();
    private bool loggedFail;
    /// <summary>
    /// Stopwatch timestamp of the current frame's start. 0 means no frame has started since the
    /// last open or failure, which changes how Send paces.
    /// </summary>
    private long frameAt;

    /// <summary>
    /// Sized on open to the device's largest input report, with 64 as the minimum.
    /// </summary>
    private byte[] rxBuf;

    /// <summary>
    /// Becomes true at the first acknowledged packet. After that, ackMs is never cut to 5 and
    /// strictOff is never relaxed.
    /// </summary>
    private bool everReplied;
    private int offMiss,
        ackMs = 100; // 连上后 5 帧都没回包就降到 5ms

    /// <summary>
    /// Passed to Lio87Proto.IsStreamReply. Once 8 0x12 replies have failed to match, with none ever
    /// matched, it becomes false for the rest of the connection.
    /// </summary>
    private bool strictOff = true;

    /// <summary>
    /// Set on open and after any ack timeout, so stale replies are flushed before the next frame's
    /// packets.
    /// </summary>
    private bool needDrain = true;

    /// <summary>
    /// frames and timeouts count within a 10-second statistics window; statLines counts how many
    /// windows have been logged.
    /// </summary>
    private int frames,
        timeouts,
        statLines;
    private long statAt;

    public bool Connected => stream is not null;
    public int FrameMs => 10;

    /// <summary>
    /// Tells the caller that Send already waits between frames.
    /// </summary>
    public bool SelfPaced => true;

    private static long Ts => Stopwatch.GetTimestamp();

    private static double MsSince(long t) =>
        (Ts - t) * 1000.0 / Stopwatch.Frequency;

    /// <summary>
    /// Write errors are swallowed so logging can never break streaming.
    /// </summary>
    private void Log(string s)
    {
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData
                ),
                "Peldera"
            );
            Directory.CreateDirectory(dir);
            File.AppendAllText(
                Path.Combine(dir, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n"
            );
        }
        catch { }
    }

    private DateTime lastTry = DateTime.MinValue;

    /// <summary>
    /// Failure is logged once until the next success. On success, every adaptive setting and
    /// counter returns to its default, so a reconnected device is probed from scratch.
    /// </summary>
    private bool EnsureOpen()
    {
        if (stream is not null)
            return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1)
            return false;
        lastTry = DateTime.UtcNow;
        try
        {
            stream = Cherry20.Find()?.Open();
        }
        catch
        {
            stream = null;
        }
        if (stream is null)
        {
            if (!loggedFail)
            {
                loggedFail = true;
                Log("找不到 / 打不开灯光接口(FF1C,要用 USB 线;先退出 CHERRY Utility)");
            }
            return false;
        }
        stream.WriteTimeout = 200;
        loggedFail = false;
        rxBuf = new byte[Math.Max(64, stream.Device.GetMaxInputReportLength())];
        ackMs = 100;
        strictOff = true;
        everReplied = false;
        needDrain = true;
        offMiss = frames = timeouts = statLines = 0;
        statAt = Ts;
        frameAt = 0;
        Log(
            "灯光接口已连上(测试版:0x12 一帧 384 字节 = 7 包,每包等回包 ≤100ms,33ms 一帧;不切软件模式)"
        );
        return true;
    }

    /// <summary>
    /// Reads and discards up to 256 pending reports with a 1 ms timeout, stopping at the first
    /// empty read or error.
    /// </summary>
    private void Drain()
    {
        stream.ReadTimeout = 1;
        for (int i = 0; i < 256; i++)
        {
            try
            {
                if (stream.Read(rxBuf) <= 0)
                    break;
            }
            catch
            {
                break;
            }
        }
    }

    // 等这一包的 0x12 回包,没在 ackMs 内收到返回 false。
    private bool WaitAck(byte[] req, long tw)
    {
        // The deadline counts from tw, taken just before the write, so the write's own time comes
        // out of the ackMs budget.
        long deadline = tw + (long)(ackMs * Stopwatch.Frequency / 1000.0);
        while (true)
        {
            long now = Ts;
            if (now >= deadline)
                return false;
            // The read timeout is recalculated on each pass as the remaining time rounded up, at
            // least 1 ms; 2.3 ms left gives 3.
            stream.ReadTimeout = Math.Max(
                1,
                (int)Math.Ceiling(
                    (deadline - now) * 1000.0 / Stopwatch.Frequency
                )
            );
            int n;
            try
            {
                n = stream.Read(rxBuf);
            }
            catch (TimeoutException)
            {
                return false;
            }
            // Reports that are too short or are not report 0x04 with command 0x12 are ignored, and
            // reading continues until the deadline.
            if (n < 8 || rxBuf[0] != 0x04 || rxBuf[3] != 0x12)
                continue;
            if (Lio87Proto.IsStreamReply(rxBuf, n, req, strictOff))
            {
                if (strictOff)
                    offMiss = 0;
                return true;
            }
            if (++offMiss >= 8 && !everReplied && strictOff)
            {
                strictOff = false;
                Log("0x12 回包不带偏移,改成只认 [3] = 12");
            }
        }
    }

    public bool Send(byte[] rgb)
    {
        // Waits out the rest of 33 ms since the last frame start; after 20 ms it waits 13 ms.
        // While disconnected, each call waits a full 33 ms before trying to open.
        if (frameAt != 0)
        {
            double now = MsSince(frameAt);
            if (now < PaceMs)
                wait.Ms(PaceMs - now);
        }
        else if (stream is null)
        {
            wait.Ms(PaceMs);
        }
        if (!EnsureOpen())
            return false;
        try
        {
            var frame = new byte[Bytes];
            Array.Copy(rgb, frame, Math.Min(Bytes, rgb.Length));
            // Set before the packets go out, so pacing runs from one frame start to the next.
            frameAt = Ts;
            if (needDrain)
            {
                Drain();
                needDrain = false;
            }
            for (int o = 0; o < Lio87Proto.StreamPktsOf(Bytes); o++)
            {
                var req = Lio87Proto.StreamPkt(frame, o, Bytes);
                // Aborts the frame without dropping the stream and without counting it.
                if (req[3] != 0x12)
                    return false;
                long tw = Ts;
                stream.Write(req);
                if (WaitAck(req, tw))
                    everReplied = true;
                else
                {
                    timeouts++;
                    needDrain = true;
                }
            }
            frames++;
            if (!everReplied && frames >= 5 && ackMs > 5)
            {
                ackMs = 5;
                Log("连上后 5 帧都没收到 0x12 回包,每包只等 5ms");
            }
            double sec = MsSince(statAt) / 1000.0;
            // The first 6 windows are always logged, later ones only if they had timeouts;
            // counters reset either way.
            if (sec >= 10)
            {
                if (statLines < 6 || timeouts > 0)
                {
                    Log(
                        $"10 秒 {frames} 帧({(frames / sec):0.0} 帧/秒),回包超时 {timeouts} 次"
                    );
                    statLines++;
                }
                frames = timeouts = 0;
                statAt = Ts;
            }
            return true;
        }
        catch (Exception e)
        {
            Log("发送失败,断开重连:" + e.Message);
            try
            {
                stream?.Dispose();
            }
            catch { }
            stream = null;
            // With frameAt cleared and no stream, the next Send waits a full 33 ms before
            // reconnecting.
            frameAt = 0;
            return false;
        }
    }

    /// <summary>
    /// Only closes the stream and sends no stop packet; Reset does exactly the same.
    /// </summary>
    public void Release()
    {
        if (stream is not null)
            Log("停止发送(约 1 秒后键盘自己回板载灯效)");
        try
        {
            stream?.Dispose();
        }
        catch { }
        stream = null;
        frameAt = 0;
    }

    public void Reset() => Release();
}
