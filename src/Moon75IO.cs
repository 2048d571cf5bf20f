using HidSharp;

namespace DeviceBattery;

// 灯光接口的 HID 流:发包只经 Q,每包先过白名单。
internal sealed class Moon75IO : IDisposable
{
    readonly HidStream s;
    readonly byte[] rb;
    bool stale;
    public int IgnoredEchoes { get; private set; }
    readonly Moon75Echo echoes = new();

    /// <summary>
    /// The read buffer holds at least 65 bytes so a full report with its ID byte fits.
    /// </summary>
    Moon75IO(HidStream s) { this.s = s; s.WriteTimeout = 200; rb = new byte[Math.Max(65, s.Device.GetMaxInputReportLength())]; }

    public static Moon75IO? Open()
    {
        try { return Moon75.Find()?.Open() is { } st ? new Moon75IO(st) : null; }
        catch { return null; }
    }
    public void Dispose() { try { s.Dispose(); } catch { } }

    // 发一包,等回包里同 cmd+off 的那一包(键盘可能夹杂别的输入报告,按 cmd+off 认领);
    // 超时返回空,下次发包前先清掉积压的输入。
    public byte[] Q(byte[] p, byte[]? backup, int waitMs = 1000)
    {
        // A blocked packet throws rather than returning empty, so callers can tell a refusal from
        // a timeout.
        if (!Moon75.Allowed(p, backup)) { Moon75.Log("白名单拦下一包,不发:" + Moon75.Hex(p, 8)); throw new InvalidOperationException("白名单拦下"); }
        if (stale)
        {
            stale = false;
            s.ReadTimeout = 1;
            // A reply arriving after the last timeout would otherwise be taken as this packet's
            // answer. At most 16 pending reports are drained, each with a 1 ms timeout.
            for (var i = 0; i < 16; i++) { try { if (s.Read(rb) <= 0) break; } catch (TimeoutException) { break; } }
        }
        // Byte 0 stays 0 as the report ID.
        var o = new byte[65]; Array.Copy(p, 0, o, 1, 64);
        s.Write(o);
        var end = DateTime.UtcNow.AddMilliseconds(waitMs);
        while (DateTime.UtcNow < end)
        {
            // The timeout is recomputed on each read so the whole wait stays within waitMs.
            s.ReadTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
            int n;
            try { n = s.Read(rb); }
            catch (TimeoutException) { break; }
            // The reply is matched at index 0 or 1, with or without a leading report ID byte.
            for (var start = 0; start < 2 && start + 8 <= n; start++)
                if (rb[start] == 0xAA && rb[start + 1] == p[1] && rb[start + 2] == p[2] && rb[start + 3] == p[3])
                {
                    // A stale 2E echo is skipped and the wait goes on for the real reply.
                    if (!echoes.Accept(p, rb.AsSpan(start, n - start))) { IgnoredEchoes++; continue; }
                    return rb[start..n];
                }
        }
        stale = true;
        return Array.Empty<byte>();
    }
}
