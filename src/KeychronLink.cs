/*
 * Drives a Keychron board's per-key lighting over VIA raw HID. Send opens the interface on demand,
 * trying at most once every 2 s, then switches to the per-key effect and checks it. Each frame
 * becomes 9-LED HSV packets, and only packets that differ from the last frame are written, with a
 * full resend at least every 0.5 s. Every write waits for an echo. A missing echo or an exception
 * drops the stream and clears the cached packets, so the next open starts with a full frame. All
 * I/O runs under one lock.
 */
using HidSharp;

namespace DeviceBattery;

/// <summary>Keychron 逐键灯链路(VIA raw HID,32 字节报告):连上时用 VIA 07 03 02 切到逐键色效果 23,
/// 之后每帧按灯号把颜色换成 HSV,用 A8 0A(起始灯, 颗数, HSV…)每包 9 颗写进去;只写变了的包,0.5 秒全写一遍保活。</summary>
internal sealed class KeychronLink : IFrameLink
{
    public const int PerPacket = 9, ReportLen = 32;
    private const double KeepAliveSec = 0.5;
    private readonly KeychronModel m;
    private readonly int leds;
    private readonly object io = new();
    private HidStream? stream;
    private DateTime retryAt = DateTime.MinValue, lastFull = DateTime.MinValue;
    private byte[][]? prev;
    private bool logged;

    /// <summary>
    /// The LED count is the larger of the model's two counts.
    /// </summary>
    public KeychronLink(KeychronModel m) { this.m = m; leds = Math.Max(m.Leds, m.LedMax); }

    public bool Connected => stream != null;
    public int FrameMs => 34;
    public string? OfflineNote => m.FwHint;

    private void Log(string s)
    {
        try
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(d);
            File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{m.Tag}] {s}\n");
        }
        catch { }
    }

    /// <summary>本帧的 A8 0A 包:灯号 i 的颜色取 rgb[i * 3 ..],不够的灯当黑。</summary>
    public static byte[][] Packets(byte[] rgb, int leds)
    {
        // Ceiling division: 84 LEDs give 10 packets, and the last one holds 3.
        var res = new byte[(leds + PerPacket - 1) / PerPacket][];
        for (int start = 0, n = 0; start < leds; start += PerPacket, n++)
        {
            int cnt = Math.Min(PerPacket, leds - start);
            var p = new byte[ReportLen];
            p[0] = 0xA8; p[1] = 10; p[2] = (byte)start; p[3] = (byte)cnt;
            for (int k = 0; k < cnt; k++)
            {
                int i = (start + k) * 3;
                if (i + 2 < rgb.Length) Keychron.Hsv(rgb[i], rgb[i + 1], rgb[i + 2], p, 4 + k * 3);
                else Keychron.Hsv(0, 0, 0, p, 4 + k * 3);
            }
            res[n] = p;
        }
        return res;
    }

    /// <summary>写一包并等回显(同命令字);超时算没回。</summary>
    private byte[]? Query(byte[] p)
    {
        var o = new byte[ReportLen + 1];
        // Byte 0 of the written buffer stays 0 as the report ID, and the payload follows from
        // offset 1.
        Array.Copy(p, 0, o, 1, Math.Min(p.Length, ReportLen));
        stream!.Write(o);
        var r = new byte[ReportLen + 1];
        var until = DateTime.UtcNow.AddMilliseconds(200);
        while (DateTime.UtcNow < until)
        {
            int n;
            try { n = stream.Read(r); } catch (TimeoutException) { return null; }
            // A read may or may not include the report ID byte; a 33-byte read is treated as
            // prefixed.
            int off = n == ReportLen + 1 ? 1 : 0;
            // A reply counts only when its first payload byte repeats the command byte. Other
            // reports are skipped until 200 ms pass.
            if (n - off >= 3 && r[off] == p[0]) return r.Skip(off).Take(ReportLen).ToArray();
        }
        return null;
    }

    private bool EnsureOpen()
    {
        if (stream != null) return true;
        // retryAt moves 2 s ahead before each attempt, so failed opens are rate-limited.
        if (DateTime.UtcNow < retryAt) return false;
        retryAt = DateTime.UtcNow.AddSeconds(2);
        try { stream = Keychron.Find(m)?.Open(); } catch { stream = null; }
        // The not-found line is logged once per outage; logged is reset after a successful
        // connect.
        if (stream == null) { if (!logged) { logged = true; Log("找不到 / 打不开 VIA 灯光接口(FF60 / 61)"); } return false; }
        stream.ReadTimeout = 100; stream.WriteTimeout = 200;
        try
        {
            // Switch the matrix to the per-key colour effect, then confirm it by reading it back.
            Query([7, 3, 2, Keychron.PerKeyEffect]);
            // Reading the effect back with [8, 3, 2] must show the per-key effect in reply byte 3.
            var now = Query([8, 3, 2]);
            if (now == null || now[3] != Keychron.PerKeyEffect) { Log("切逐键色(效果 23)没确认,2 秒后再试"); Drop(); return false; }
        }
        catch (Exception e) { Log("连上后切逐键色失败:" + e.Message); Drop(); return false; }
        logged = false; prev = null;
        Log($"灯光接口已连上,{leds} 颗灯,A8 0A 每包 {PerPacket} 颗 HSV");
        return true;
    }

    private void Drop() { try { stream?.Dispose(); } catch { } stream = null; prev = null; }

    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            var pk = Packets(rgb, leds);
            // Everything is resent when no previous frame is cached or 0.5 s have passed since the
            // last full send.
            bool full = prev == null || (DateTime.UtcNow - lastFull).TotalSeconds >= KeepAliveSec;
            try
            {
                for (int i = 0; i < pk.Length; i++)
                    if (full || !pk[i].AsSpan().SequenceEqual(prev![i]))
                        if (Query(pk[i]) == null) { Log("A8 0A 没回包,断开,2 秒后重连"); Drop(); return false; }
            }
            catch (Exception e) { Log("发送失败:" + e.Message); Drop(); return false; }
            // prev is updated only after every needed packet got a reply.
            prev = pk;
            if (full) lastFull = DateTime.UtcNow;
            return true;
        }
    }

    public void Release() { lock (io) Drop(); }
}
