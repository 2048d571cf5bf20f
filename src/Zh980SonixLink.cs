/*
 * Sends RGB frames over HID feature reports on a single thread. Send throttles to one frame per
 * FrameMs and reopens the device at most once a second. It packs the colours into a 512-byte block
 * and sends a start command, eight 64-byte chunks, a zero chunk and an end command, reading status
 * replies along the way. Any exception releases the stream so a later Send reopens it. Counters
 * are appended to a local log every five seconds.
 */
using System.Diagnostics;

namespace DeviceBattery;

/// <summary>
/// zuohe-zh980-sonix：实验中的单线程 Sonix 流。
/// 不能把流交给 Task.Run 后台并发读写。
/// </summary>
internal sealed class Zh980SonixLink : IFrameLink
{
    readonly Stopwatch clock = Stopwatch.StartNew();
    HidSharp.HidStream? stream;
    /// <summary>
    /// lastTry starts at -2000 and lastFrame at -1000, so the very first Open and Send pass their
    /// time checks at clock zero.
    /// </summary>
    long lastTry = -2000, lastFrame = -1000, statSince;
    int raw, frames, bad, notReady;
    byte[]? previous;

    public bool Connected => stream is not null;
    public int FrameMs => 67; // 15 FPS 软件上限

    static void Log(string text)
    {
        try
        {
            var dir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [zuohe-zh980-sonix] {text}\n");
        }
        catch { }
    }

    bool Open()
    {
        if (stream is not null) return true;
        if (clock.ElapsedMilliseconds - lastTry < 1000) return false;
        lastTry = clock.ElapsedMilliseconds;
        try
        {
            stream = Zh980Sonix.Find()?.Open();
        }
        catch
        {
            stream = null;
        }
        if (stream is null) return false;

        stream.WriteTimeout = 200;
        stream.ReadTimeout = 200;
        previous = null;
        raw = 0; frames = bad = notReady = 0; statSince = clock.ElapsedMilliseconds;
        Log("实验链路已连接，最多 15fps；请短测，不保证停发后恢复。版本 zh980-test1");
        return true;
    }

    void Put(byte[] data)
    {
        // hidapi: report ID 0；完整报告上限 65。
        var report = new byte[65];
        // Byte 0 stays zero as the report ID; data beyond 64 bytes is dropped, and shorter data
        // leaves trailing zeros.
        Array.Copy(data, 0, report, 1, Math.Min(64, data.Length));
        stream!.SetFeature(report);
    }

    byte[] Ack()
    {
        var r = new byte[65];
        stream!.GetFeature(r);
        return r;
    }

    /// <summary>
    /// Indices count the report ID byte at index 0.
    /// </summary>
    static bool Ready(byte[] r) => r[4] == 1 || r[5] == 1;

    void Stats(string why)
    {
        if (frames > 0) Log($"{why}：发送 {frames} 帧，异常状态 {bad} 帧，未就绪 {notReady} 帧");
        frames = bad = notReady = 0;
        statSince = clock.ElapsedMilliseconds;
    }

    public bool Send(byte[] rgb)
    {
        // Returns true while throttled, so callers see no failure between frames.
        if (clock.ElapsedMilliseconds - lastFrame < FrameMs) return true; // 沿用节拍
        if (!Open()) return false;

        // 只发 1..127。
        var block = new byte[512];
        // Each index t gets a 4-byte slot holding t, then R, G and B; for t=2, rgb[6..8] goes to
        // block[9..11]. Slot 0 stays zero, and short input leaves later slots black.
        for (int t = 1; t < 128; t++)
        {
            block[t * 4] = (byte)t;
            if (rgb.Length >= t * 3 + 3) Array.Copy(rgb, t * 3, block, t * 4 + 1, 3);
        }

        // 相同图样仍每秒补一次，避免静止后硬件状态衰退。
        if (previous is not null && previous.AsSpan().SequenceEqual(block)
            && clock.ElapsedMilliseconds - lastFrame < 1000) return true;
        // Stamped before the exchange, so a failed frame is still spaced by FrameMs before the
        // next attempt.
        lastFrame = clock.ElapsedMilliseconds;

        try
        {
            Put(new byte[] { 4, 32, 0, 0, 0, 0, 0, 0, 8 });
            var head = Ack();
            if (raw < 5) Log("04 20 回包 " + Convert.ToHexString(head, 1, 16));
            // Polls up to ten more times about 1 ms apart; if the device is still not ready, this
            // is only counted and the frame is sent anyway.
            for (int wait = 0; wait < 10 && !Ready(head); wait++)
            {
                Delay.Ms(1);
                head = Ack();
            }
            if (!Ready(head)) notReady++;

            for (int i = 0; i < 8; i++)
            {
                Put(block.AsSpan(i * 64, 64).ToArray());
                Delay.Ms(2);
            }
            Put(new byte[64]);
            Put(new byte[] { 4, 2 });
            var tail = Ack();
            // raw increments only here, so the first five frames log both replies.
            if (raw++ < 5) Log("04 02 回包 " + Convert.ToHexString(tail, 1, 16));

            frames++;
            // 0xff in either status byte marks the frame bad, but Send still returns true.
            if (tail[4] == 0xff || tail[5] == 0xff) bad++;
            previous = block;
            if (clock.ElapsedMilliseconds - statSince >= 5000) Stats("阶段统计");
            return true;
        }
        catch (Exception error)
        {
            Log("发送失败：" + error.Message);
            Release();
            return false;
        }
    }

    public void Release()
    {
        // Stats logs only if frames were sent, then resets the counters.
        Stats("停止发送");
        try { stream?.Dispose(); }
        catch { }
        stream = null;
        // Cleared so the first frame after reopening is sent even if it is unchanged.
        previous = null;
    }
}
