using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

internal static class Zh980Sonix
{
    public const string Id = "zuohe-zh980-sonix";
    public const string Hint = "ZH980 实验测试：仅有线，先退出原厂驱动及网页测试页；每次短测约 10 秒。会闪或打字异常立即停止；停止不保证恢复原灯效。";
    public static bool IsDevice(HidDevice d)
    {
        try { return new string((d.GetProductName() ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).Equals("ZUOHE980", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
    public static HidDevice? Find() => KT68.FindSonix(d => IsDevice(d));
    public static bool Present() { try { return Find() is not null; } catch { return false; } }
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("zuohe_zh980_sonix_map.json");
    public static readonly Board Board = new()
    {
        Id = Id, Title = "ZH980 · 实验测试",
        P = "lights.zh980sonix.", DeviceTag = "VID_05AC&PID_024F",
        Keys = Map.Item1, Leds = 128, Present = Present,
        MakeLink = () => new Zh980SonixLink(),
    };
}

internal sealed class Zh980SonixLink : IFrameLink
{
    readonly object gate = new();
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// These start values let the first Open and the first frame pass their time checks at once.
    /// </summary>
    HidStream? stream; long lastTry = -2000, lastFrame = -1000, statSince;
    int raw, frames, bad, notReady;
    byte[]? previous;
    public bool TypingYieldUsesActivity => true;
    public bool Connected => stream is not null;
    public int FrameMs => TypingYieldWindow.Active("zuohe-zh980-sonix") ? 67 : 34;
    /// <summary>
    /// Failures are swallowed so logging never breaks sending.
    /// </summary>
    static void Log(string text)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [zuohe-zh980-sonix] {text}\n");
        }
        catch { }
    }
    bool Open()
    {
        if (stream is not null) return true;
        // At most one open attempt per second.
        if (clock.ElapsedMilliseconds - lastTry < 1000) return false;
        lastTry = clock.ElapsedMilliseconds;
        try { stream = Zh980Sonix.Find()?.Open(); }
        catch { stream = null; }
        if (stream is null) return false;
        stream.WriteTimeout = 200; stream.ReadTimeout = 200; previous = null;
        raw = 0; frames = bad = notReady = 0; statSince = clock.ElapsedMilliseconds;
        Log("实验链路已连接，最多 15fps；请短测，不保证停发后恢复。版本 zh980-test1");
        return true;
    }
    /// <summary>
    /// Byte 0 is report ID 0; data past 64 bytes is cut and shorter data is zero-padded.
    /// </summary>
    void Put(byte[] data) { var report = new byte[65]; Array.Copy(data, 0, report, 1, Math.Min(64, data.Length)); stream!.SetFeature(report); }
    byte[] Ack() { var report = new byte[65]; stream!.GetFeature(report); return report; }
    /// <summary>
    /// Indexes count the report ID byte at 0.
    /// </summary>
    static bool Ready(byte[] r) => r[4] == 1 || r[5] == 1;
    void Stats(string why)
    {
        if (frames > 0) Log($"{why}：发送 {frames} 帧，异常状态 {bad} 帧，未就绪 {notReady} 帧");
        frames = bad = notReady = 0; statSince = clock.ElapsedMilliseconds;
    }
    public bool Send(byte[] rgb)
    {
        // Calls inside the frame interval report success without sending.
        if (clock.ElapsedMilliseconds - lastFrame < FrameMs) return true;
        if (!Open()) return false;
        // 128 entries of 4 bytes: the LED index, then RGB taken from rgb at LED*3. LED 0 stays all
        // zero, and an LED past the end of rgb is sent black.
        var body = new byte[512];
        for (int led = 1; led < 128; led++)
        {
            body[led * 4] = (byte)led;
            if (rgb.Length >= led * 3 + 3) Array.Copy(rgb, led * 3, body, (led * 4) + 1, 3);
        }
        // An unchanged frame is skipped, but still resent at least once a second.
        if (previous is not null && previous.AsSpan().SequenceEqual(body) && clock.ElapsedMilliseconds - lastFrame < 1000) return true;
        // Set before sending so a failed frame still counts for pacing.
        lastFrame = clock.ElapsedMilliseconds;
        try
        {
            Put(new byte[] { 4, 32, 0, 0, 0, 0, 0, 0, 8 });
            var r = Ack();
            // raw grows only at the commit log, so both replies are logged for the first five
            // frames.
            if (raw < 5) Log("04 20 回包 " + Convert.ToHexString(r, 1, 16));
            // Polls up to ten more replies 1 ms apart; a frame that never gets ready is still sent
            // and only counted.
            for (int retries = 0; retries < 10 && !Ready(r); retries++, r = Ack()) Delay.Ms(1);
            if (!Ready(r)) notReady++;
            // Eight 64-byte reports carry the whole 512-byte body.
            for (int beat = 0; beat < 8; beat++) { Put(body.AsSpan(beat * 64, 64).ToArray()); Delay.Ms(2); }
            Put(new byte[64]);
            Put(new byte[] { 4, 2 });
            var commit = Ack();
            if (raw++ < 5) Log("04 02 回包 " + Convert.ToHexString(commit, 1, 16));
            frames++;
            // A 255 in byte 4 or 5 of the commit reply counts the frame as abnormal, though it is
            // still reported as sent.
            if (commit[4] == 255 || commit[5] == 255) bad++;
            previous = body;
            if (clock.ElapsedMilliseconds - statSince >= 5000) Stats("阶段统计");
            return true;
        }
        catch (Exception ex) { Log("发送失败：" + ex.Message); Release(); return false; }
    }
    /// <summary>
    /// Logs pending counts before closing.
    /// </summary>
    public void Release() { Stats("停止发送"); try { stream?.Dispose(); } catch { } stream = null; previous = null; }
}
