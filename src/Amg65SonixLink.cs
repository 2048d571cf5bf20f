using HidSharp;
using System.Diagnostics;

namespace DeviceBattery;

// AMG65 有线灯光链路：前台输入期间降为 ~15 fps，其余时间 ~30 fps。
// 打包模式默认「驱动顺序」；旧 128 项按灯号整帧：--amg65-wired-legacy-frame。
// 协议细节见 Amg65SonixProtocol。
sealed class Amg65SonixLink : IFrameLink
{
    public bool TypingYieldUsesActivity => true;
    public bool Connected => stream != null;

    public int FrameMs
        => TypingYieldWindow.Active("leobog-amg65-sonix") ? 67 : 34; // 输入节流 15fps / 光效 30fps

    public string OfflineNote => "有线键盘未回应；请插线连接，并关闭 LEOBOG 官方驱动和网页后重试";

    bool loggedPacking = false;
    // --amg65-wired-legacy-frame 回退旧的 128 项按"灯号"整帧解释。
    readonly bool driverOrder =
        !Environment.GetCommandLineArgs().Contains("--amg65-wired-legacy-frame");

    public bool Send(byte[] rgb)
    {
        // Release takes the same lock, so the stream is never disposed during an exchange.
        lock (gate)
        {
            try
            {
                if (stream == null)
                {
                    if (DateTime.UtcNow < retry) return false;
                    // Set before searching, so a failed search also waits one second.
                    retry = DateTime.UtcNow.AddSeconds(1);
                    var device = LeobogAmg65Sonix.Find();
                    if (device == null) return false;
                    stream = device.Open();
                    stream.ReadTimeout = 200;
                    stream.WriteTimeout = 200;
                }
                if (!loggedPacking)
                {
                    loggedPacking = true;
                    Log(driverOrder
                        ? "有线帧排列：驱动顺序 74 项，尾部补零"
                        : "有线帧排列：按灯号 128 项");
                }
                if (Amg65SonixProtocol.Send(rgb, Exchange, () => { }, driverOrder,
                        reason => Log("有线帧中断：" + reason)))
                    return true;
            }
            catch (Exception error)
            {
                Log($"AMG65灯光收发失败 0x{error.HResult:X8}");
            }
            // Any failure closes the stream so the next Send reopens it.
            Drop();
            return false;
        }
    }

    // 先排干上轮滞留包再写。
    byte[] Exchange(byte[] body)
    {
        byte expected = Amg65SonixProtocol.ExpectedAck(body);
        if (expected == 32)
        {
            // Only when the expected ack is 32, up to 32 leftover reports are drained with a 1 ms
            // timeout, so a stale ack can't match this write.
            stream.ReadTimeout = 1;
            for (int drained = 0; drained < 32; drained++)
            {
                try { if (stream.Read(new byte[65]) <= 0) break; }
                catch (TimeoutException) { break; }
            }
        }
        var packet = new byte[65];
        // Byte 0 stays 0 as the report ID; the body fills bytes 1 to 64.
        body.CopyTo(packet, 1);
        stream.Write(packet);

        long wait = Stopwatch.GetTimestamp()
            + Stopwatch.Frequency * Amg65SonixProtocol.AckTimeoutMs(expected) / 1000;
        while (true)
        {
            // Rounded up so a fraction of a millisecond left still gives a 1 ms read, e.g. 0.3 ms
            // becomes 1.
            int remaining = (int)Math.Ceiling((wait - Stopwatch.GetTimestamp())
                * 1000.0 / Stopwatch.Frequency);
            if (remaining <= 0) return null; // 键盘不回——丢弃陈旧 ack，绝不读入下一轮
            stream.ReadTimeout = remaining;
            var buffer = new byte[65];
            int count;
            try { count = stream.Read(buffer); }
            catch (TimeoutException) { return null; }
            // Reads must be full 65-byte reports with report ID 0; anything else is skipped rather
            // than treated as an ack.
            if (count != 65 || buffer[0] != 0) continue;
            var wire = buffer.AsSpan(1, 64).ToArray();
            if (Amg65SonixProtocol.Ack(wire, false, expected)) return wire;
        }
    }

    static void Log(string text)
    {
        try
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [leobog-amg65-sonix] {text}\n");
        }
        catch { }
    }

    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        retry = DateTime.UtcNow.AddSeconds(1);
    }

    public void Release()
    {
        lock (gate) Drop();
    }

    readonly object gate = new();
    HidStream stream;
    DateTime retry;
}
