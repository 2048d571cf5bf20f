/*
 * Drives a K20 HID device over 64-byte reports that start with 0xBC, and renders images for a
 * 256×32 dot display. Outgoing calls are queued onto one worker thread. A dedicated read thread
 * sends notify packets to an event and buffers every other packet. Send waits on that buffer for
 * the reply that matches its command. DotImage turns images into grey levels, then into one-bit
 * frames, and packs them into pages. Crc32 and the SMTC reader are standalone helpers.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using Windows.Media.Control;

namespace DeviceBattery;

// K20 协议通道:带 0xBC 头、64 字节的接口。
// 写和读各走各的线程:有的查询(如 GetMR)回复可能很慢,要是串行就把按键上报都堵住了。Send 用 cmd 把回包配回去。
internal sealed class K20Link
{
    /// <summary>
    /// Null means closed. It is cleared on a read error or a failed write, and EnsureOpen reopens
    /// it on the next Send.
    /// </summary>
    private HidSharp.HidStream? stream;
    public event Action<byte>? OnNotify;

    // Async 只入队,工作线程顺序执行。
    private readonly BlockingCollection<Action> jobs = new();

    public K20Link()
    {
        // Jobs run one at a time in queue order. Exceptions are swallowed so that one failing job
        // does not end the loop.
        new Thread(() => { foreach (var j in jobs.GetConsumingEnumerable()) { try { j(); } catch { } } })
        { IsBackground = true, Name = "k20.link" }.Start();
    }

    // 外部调用点一律 fire-and-forget 走此处,别再单开线程直写 HID。
    public void Async(Action a) => jobs.Add(a);

    private bool EnsureOpen()
    {
        if (stream != null) return true;
        // The first lookup also filters on report ID. The fallback accepts any interface of this
        // VID/PID with 64-byte input reports.
        var dev = HidFind.Find(K20.Vid, K20.Pid, reportId: K20.Rid, where: d => d.GetMaxInputReportLength() >= 64)         // 64 字节的 0xBC 接口
               ?? HidFind.Find(K20.Vid, K20.Pid, where: d => d.GetMaxInputReportLength() >= 64);                    // 宽松回退
        if (dev == null) return false;
        try { stream = dev.Open(); } catch { return false; }                          // 打开失败就返回 false
        // A write that does not finish in 500 ms throws, and Send then treats the pipe as dead.
        stream!.WriteTimeout = 500;
        // The read thread gets its own reference and report length, so a later reopen gives the
        // new stream its own loop.
        var s = stream!; int inLen = dev.GetMaxInputReportLength();
        // 阻塞读必须独占一个线程:它会永久占着 stream 上的读锁,若放进线程池,池子挤满后的写入会被饿死。
        new Thread(() => ReadLoop(s, inLen)) { IsBackground = true, Name = "k20.read" }.Start();
        return true;
    }

    // 局部捕获 stream:读错返回后才能区分"主动 Close"(ReferenceEquals(stream,s))和"出错断开"(stream!=s)。
    private void ReadLoop(HidSharp.HidStream s, int inLen)
    {
        var buf = new byte[inLen];
        s.ReadTimeout = System.Threading.Timeout.Infinite;   // 读线程独占这条管道,绝不能带超时:读回包一旦超时,下一个包就会读到上一个的残留。
        while (true)
        {
            int n;
            try { n = s.Read(buf); }
            catch
            {
                if (ReferenceEquals(stream, s)) stream = null;     // 出错断开:释放,下次重开(主动 Close 时 stream 已被置空)
                break;
            }
            // Only packets of at least 9 bytes with header 0xBC 0xAA are kept. After the first
            // byte is dropped, the type is at bytes 4–5 and the command or value is at byte 6.
            if (n < 9 || buf[0] != 0xBC || buf[1] != 0xAA) continue;
            var up = buf.Take(n).Skip(1).ToArray();    // 跳过 0xBC 头
            // Notify packets go only to OnNotify and never reach rx, so Send cannot mistake them
            // for replies.
            if (up[4] == K20.Notify[0] && up[5] == K20.Notify[1])
            {
                try { OnNotify?.Invoke(up[6]); }
                catch (Exception ex) { CrashGuard.Report("K20 通知处理出错(接着跑)", ex, false); }
                continue;
            }
            // PulseAll wakes any Send blocked in Monitor.Wait so it rescans rx.
            lock (rxLock) { rx.Add(up); Monitor.PulseAll(rxLock); }
        }
    }
    private readonly List<byte[]> rx = new();
    private readonly object rxLock = new();

    /// <summary>
    /// 用 <see cref="K20.Frame"/> 组帧写入;指定 <paramref name="want"/> 时等待类型与 cmd 相符的回包并返回其数据部分。
    /// </summary>
    /// <param name="type">帧类型</param>
    /// <param name="cmd">设备控制字</param>
    /// <param name="p">参数</param>
    /// <param name="check">传给 <see cref="K20.Frame"/> 的校验标志</param>
    /// <param name="want">想要的回包类型(见 <see cref="K20"/>),为 null 则只写不等</param>
    /// <param name="timeout">等回包的秒数,到期返回 null</param>
    public byte[] Send(byte[] type, byte cmd, byte[] p = null, bool check = false, byte[] want = null, double timeout = 1.5)
    {
        if (p == null) p = Array.Empty<byte>();
        if (!EnsureOpen()) return null;
        // Clearing before the write discards late replies from earlier requests that could carry
        // the same type and command.
        lock (rxLock) rx.Clear();                                                    // 先清空旧缓存,只要本次的回包
        try { stream!.Write(K20.Frame(type, cmd, p, check)); }
        catch
        {
            try { stream?.Dispose(); } catch { }     // 管道死了就释放,下次重开
            stream = null;
            return null;
        }
        // An empty array means the write succeeded. Null means the device could not be opened or
        // the write failed.
        if (want == null) return Array.Empty<byte>();   // 写发送完毕,现在不等

        var deadline = DateTime.UtcNow.AddSeconds(timeout);
        lock (rxLock)
        {
            while (true)
            {
                // A reply matches on type bytes 4–5 and on byte 6 equal to cmd. The first match in
                // arrival order wins.
                var hit = rx.FirstOrDefault(x => x.Length > 7 && x[4] == want[0] && x[5] == want[1] && x[6] == cmd);
                if (hit != null)
                {
                    // 帧内 LEN 字节(hit[3])含 CMD 那 1 字节,数据长度 = LEN-1。
                    int dataLen = Math.Max(0, hit[3] - 1);
                    // For example, hit[3]=5 gives 4 data bytes, hit[7..10]. The take is clamped in
                    // case the packet is shorter than LEN claims.
                    return hit.Skip(7).Take(Math.Min(dataLen, hit.Length - 7)).ToArray();
                }
                var remaining = deadline - DateTime.UtcNow;
                if (remaining <= TimeSpan.Zero) return null;   // 超时
                // Wait releases rxLock so the read thread can add packets. The loop rechecks
                // because a pulse may come from an unrelated packet.
                Monitor.Wait(rxLock, remaining);                // 等读线程推进来的新包,拿不到就超时
            }
        }
    }

    /// <summary>
    /// 发查询并等回包。
    /// </summary>
    public byte[] Query(byte cmd) => Send(K20.Request, cmd, want: K20.Request);
    /// <summary>
    /// Set passes no reply type, so it returns right after writing.
    /// </summary>
    public void Set(byte cmd, params byte[] p) => Send(K20.SetT, cmd, p);
}

// ---------- 点阵图:图像 → 256×32 单色帧 ----------
internal sealed class DotImage
{
    public const int W = 256;
    public const int H = 32;
    /// <summary>
    /// Each frame holds W×H dots in row-major order, y*W+x.
    /// </summary>
    public List<bool[]> Frames = null!;
    public int Delay;

    public enum Fit { Fit, Fill, Stretch }

    /// <summary>把图像(含动画)渲染成各帧的灰度值 0..1,附帧间隔毫秒;失败返回 null。</summary>
    /// <param name="alpha">是否只取不透明度</param>
    /// <param name="fit">缩放:适应(容器全包,可能空白);填充(裁切);拉伸</param>
    public static (List<float[]> Frames, int Delay)? Load(Image img, Fit fit, bool alpha = false)
    {
        try
        {
            // Only the first 30 frames of an animation are rendered.
            int count = img.FrameDimensionsList.Contains(FrameDimension.Time.Guid)
                ? Math.Min(img.GetFrameCount(FrameDimension.Time), 30)
                : 1;
            int delay = 200;
            if (img.PropertyIdList.Contains(0x5100))   // 帧间隔,单位 1/100 秒
            {
                var v = img.GetPropertyItem(0x5100)!.Value!;
                // Property 0x5100 is the GIF frame-delay list. Only the first entry is read, in
                // hundredths of a second, floored at 20 ms. For example, 5 gives 50 ms and 1 gives
                // 20 ms.
                if (v.Length >= 4) delay = Math.Max(20, BitConverter.ToInt32(v, 0) * 10);
            }
            var frames = new List<float[]>();
            for (int i = 0; i < count; i++)
            {
                if (count > 1) img.SelectActiveFrame(FrameDimension.Time, i);
                frames.Add(Render(img, fit, alpha));
            }
            return frames.Count != 0 ? (frames, delay) : null;
        }
        catch { return null; }
    }

    private static float[] Render(Image img, Fit fit, bool alpha)
    {
        using var bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.Transparent);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            float iw = img.Width, ih = img.Height;
            float sx = W / iw, sy = H / ih;
            var dst = new RectangleF(0, 0, W, H);
            if (fit != Fit.Stretch)
            {
                // Fit takes the smaller scale and Fill takes the larger. For a 128×128 image, sx=2
                // and sy=0.25. Fit draws it 32×32 at x=112. Fill draws it 256×256 at y=-112, and
                // the bitmap crops it.
                float k = fit == Fit.Fit ? Math.Min(sx, sy) : Math.Max(sx, sy);
                dst = new RectangleF((W - iw * k) / 2f, (H - ih * k) / 2f, iw * k, ih * k);
            }
            g.DrawImage(img, dst);
        }
        var data = bmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        var raw = new byte[W * H * 4];
        // At 32 bpp and width 256 the stride is exactly W*4, so one contiguous copy covers every
        // row.
        Marshal.Copy(data.Scan0, raw, 0, raw.Length);
        bmp.UnlockBits(data);
        var gray = new float[W * H];
        for (int i = 0; i < gray.Length; i++)
        {
            // Format32bppArgb stores bytes as B, G, R, A. Luma is scaled by alpha, so transparent
            // pixels come out as 0.
            float b = raw[i * 4], gr = raw[i * 4 + 1], r = raw[i * 4 + 2];
            float a = raw[i * 4 + 3] / 255f;
            gray[i] = alpha ? a : (0.299f * r + 0.587f * gr + 0.114f * b) / 255f * a;
        }
        return gray;
    }

    // 平均亮度过半视为亮图。
    public static bool LooksLight(float[] g) => g.Average() > 0.5f;

    // 灰度 → 点:按阈值二值化,可选 Floyd–Steinberg 抖动与反色。
    public static DotImage Make(List<float[]> gray, int delay, bool dither, bool invert, float threshold)
    {
        var frames = gray.Select(f =>
        {
            // The copy is needed because dithering adds error into a. Without it, the caller's
            // grey frames would change.
            var a = invert ? f.Select(v => 1f - v).ToArray() : (float[])f.Clone();
            var bits = new bool[W * H];
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    int i = y * W + x;
                    bool on = a[i] >= threshold;
                    bits[i] = on;
                    if (!dither) continue;
                    // The quantisation error spreads 7/16 to the right, 3/16 below-left, 5/16
                    // below and 1/16 below-right. All of these pixels are still to be visited in
                    // this scan order.
                    float err = a[i] - (on ? 1 : 0);
                    if (x + 1 < W) a[i + 1] += err * 7f / 16f;
                    if (y + 1 < H)
                    {
                        if (x > 0) a[i + W - 1] += err * 3f / 16f;
                        a[i + W] += err * 5f / 16f;
                        if (x + 1 < W) a[i + W + 1] += err / 16f;
                    }
                }
            }
            return bits;
        }).ToList();
        return new DotImage { Frames = frames, Delay = delay };
    }

    // 分页排布:四页,每页 8 行,每列一个字节(低位在上)。
    public static byte[] Paged(bool[] bits)
    {
        // 256×32/8 gives 1024 bytes. For example, the pixel at x=3, y=10 is page 1, bit 2, byte
        // 1*256+3 = 259.
        var outp = new byte[W * H / 8];
        for (int page = 0; page < H / 8; page++)
        {
            for (int x = 0; x < W; x++)
            {
                byte v = 0;
                for (int bit = 0; bit < 8; bit++)
                    if (bits[(page * 8 + bit) * W + x]) v |= (byte)(1 << bit);
                outp[page * W + x] = v;
            }
        }
        return outp;
    }

    // 3 倍放大的预览图。
    public Bitmap Preview(Color c, int frame = 0)
    {
        // A frame index past the end shows the last frame.
        var bits = Frames[Math.Min(frame, Frames.Count - 1)];
        var bmp = new Bitmap(W * 3, H * 3);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.Black);
        using var brush = new SolidBrush(c);
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
                if (bits[y * W + x]) g.FillRectangle(brush, x * 3, y * 3, 2, 2);
        return bmp;
    }
}

internal static class Crc32
{
    /// <summary>
    /// This is the reflected CRC-32 with polynomial 0xEDB88320. Start value and final XOR are both
    /// all ones, as in zip, and one table lookup is done per byte.
    /// </summary>
    public static uint Of(byte[] d)
    {
        uint crc = uint.MaxValue;
        foreach (var b in d) crc = T[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ uint.MaxValue;
    }

    /// <summary>
    /// Builds the byte table once at type initialisation by running eight shift/XOR steps for each
    /// of the 256 values.
    /// </summary>
    private static readonly uint[] T = Enumerable.Range(0, 256).Select(i =>
    {
        uint c = (uint)i;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();
}

internal sealed record NowPlaying(string Title, string Artist, double Duration, double Elapsed, DateTimeOffset Stamp, bool Playing)
{
    // 播放中按时间戳推算当前进度,暂停时取记录值。
    public double Position => Playing ? Elapsed + (DateTimeOffset.Now - Stamp).TotalSeconds : Elapsed;

    // 不支持 SMTC 时返回 null。
    public static Task<NowPlaying?> ReadAsync() => Compat.SmtcSupported ? Smtc.ReadAsync() : Task.FromResult<NowPlaying?>(null);
}

// 读系统媒体传输控件(SMTC)的当前会话,无会话或出错时返回 null。
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.17763")]
internal static class Smtc
{
    /// <summary>
    /// Cached after the first successful request and reused on later reads.
    /// </summary>
    private static GlobalSystemMediaTransportControlsSessionManager? mgr;

    public static async Task<NowPlaying?> ReadAsync()
    {
        try
        {
            mgr ??= await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            var session = mgr.GetCurrentSession();
            if (session == null) return null;
            var props = await session.TryGetMediaPropertiesAsync();
            // A session without a title is treated the same as no session.
            if (string.IsNullOrEmpty(props?.Title)) return null;
            var tl = session.GetTimelineProperties();
            bool playing = session.GetPlaybackInfo().PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            // Duration is the timeline length, EndTime minus StartTime. LastUpdatedTime is the
            // stamp that Position extrapolates from.
            return new NowPlaying(props.Title, props.Artist ?? "", (tl.EndTime - tl.StartTime).TotalSeconds, tl.Position.TotalSeconds, tl.LastUpdatedTime, playing);
        }
        catch { return null; }
    }
}
