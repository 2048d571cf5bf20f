using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

// 荣源单色键盘:VID_3151 PID 4010/4015/4003/4002(另有 VID_0461 PID 4002)。
// 固件 feature 口能设整块键盘颜色(模式 0x15 + 0x0E 直推颜色)。
// DK67 Pro 另能写逐键自定义图(0x0C 分包,模式 0x0D)。
namespace DeviceBattery;

internal static class RoyuanMono
{
    /// <summary>
    /// Links write this while other code reads it, hence volatile. Null means no note is shown.
    /// </summary>
    public static volatile string[]? Note;

    /// <summary>
    /// Searched in order; the first matching interface wins.
    /// </summary>
    private static readonly (int vid, int pid, uint usage)[] Ids =
    {
        (0x3151, 0x4010, 0xFFFF0002), (0x3151, 0x4015, 0xFFFF0002),
        (0x3151, 0x4003, 0x10006), (0x3151, 0x4002, 0x10006), (0x0461, 0x4002, 0x10006),
    };

    /// <summary>
    /// One slot spans the union of all K99 key rectangles, matching Leds = 1.
    /// </summary>
    private static readonly KeySlot[] Keys = { new(0, "整块键盘（单色）", 0, KeyMap.K99.Select(k => k.Rect).Aggregate(RectangleF.Union), null) };

    public static Board Board = new()
    {
        Id = "royuan", Title = "荣源键盘（单色）", P = "lights.royuan.",
        DeviceTag = "VID_3151", Keys = Keys, Leds = 1,
        MakeLink = () => new RoyuanMonoLink(Find),
        Present = Present,
    };

    public static HidDevice? Find()
    {
        foreach (var (vid, pid, usage) in Ids)
        {
            try { var d = HidFind.Find(vid, pid, usage); if (d != null) return d; } catch { }
        }
        return null;
    }

    // DK67 Pro 的厂商口能写逐键自定义图(每帧 7 包)
    public static HidDevice? FindDk67Pro()
    {
        try { return HidFind.Find(0x3151, 0x4007, 0xFFFF0002); } catch { return null; }
    }

    public static bool Present() => Find() != null;
}

internal sealed class RoyuanMonoLink : IFrameLink
{
    private readonly Func<HidDevice?> find;
    private readonly KeySlot[]? keys; // 非空 = DK67 Pro 逐键模式
    private HidStream? stream;
    private bool logged;
    private byte[]? orig;
    private (byte r, byte g, byte b)? prev;
    private byte[]? origPic;        // 连上时读到的原自定义图
    private byte[]? shownPic;       // 当前写进板上的自定义图
    private byte[]? frame;          // 上一帧小键帽色
    private DateTime frameSince;
    private bool inPic;
    private DateTime lastTry = DateTime.MinValue, lastSent = DateTime.MinValue, lastPicWrite = DateTime.MinValue;
    private int featLen = 65; // 报告带 ID,长度取接口真实值

    public RoyuanMonoLink(Func<HidDevice?> find, KeySlot[]? keys = null) { this.find = find; this.keys = keys; }
    public bool Connected => stream != null;

    private void Log(string s)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            string p = Path.Combine(dir, "lights.log");
            File.AppendAllText(p, $"[{DateTime.Now:MM-dd HH:mm:ss}] [{(keys != null ? "dk67pro" : "royuan")}] {s}\n");
        }
        catch { }
    }

    private void Set(params byte[] p)
    {
        var buf = new byte[featLen];
        // Byte 0 is the report ID and stays zero. Payloads longer than featLen - 1 are cut.
        Array.Copy(p, 0, buf, 1, Math.Min(featLen - 1, p.Length));
        // Up to three retries, after 30, 100 and 170 ms. The fourth failure propagates because the
        // filter turns false, and only the first rejection is logged.
        for (int i = 0; ; i++)
        {
            try { stream!.SetFeature(buf); return; }
            catch (Exception ex) when (i < 3)
            {
                if (i == 0) Log($"写 {p[0]:X2} 被拒,重试:{ex.Message}");
                Thread.Sleep(30 + i * 70);
            }
        }
    }

    /// <summary>
    /// The result is 255 minus the low byte of the sum. For example, 0x87 followed by six zeros
    /// sums to 135, giving 120 (0x78).
    /// </summary>
    private static byte Ck(byte[] p, int n)
    {
        int s = 0; for (int i = 0; i < n; i++) s += p[i];
        return (byte)unchecked(255 - (s & 0xFF));
    }

    // 模式包:0x07 + 模式号、速度、亮度、选项、颜色,末字节校验
    private void Mode(byte mode, byte speed, byte bright, byte opt, byte r, byte g, byte b)
    {
        // The packet is nine bytes, and the checksum covers the first eight.
        var p = new byte[] { 0x07, mode, speed, bright, opt, r, g, b, 0 };
        p[8] = Ck(p, 8);
        Set(p);
    }

    // 整块键盘一个颜色:切到整板直控模式
    private void Direct()
    {
        // Clearing prev forces the next colour out even if it matches the last one.
        Mode(0x15, 4, 4, 7, 0, 0, 0);
        inPic = false;
        prev = null;
        RoyuanMono.Note = keys != null
            ? new[] { "画面在动：整块键盘一个颜色", "DK67 Pro 只能实时控制整块键盘的颜色 · 画面静止 1 秒后会改成逐键显示（静态效果、自定义配色能逐键亮）" }
            : new[] { "整块键盘一个颜色", "这款键盘只能实时控制整块键盘的颜色，取的是预览中间的颜色" };
    }

    private bool EnsureOpen()
    {
        if (stream != null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false; // 1 秒退避
        lastTry = DateTime.UtcNow;
        HidDevice? dev = null;
        try { dev = find(); stream = dev?.Open(); } catch { stream = null; }
        if (stream == null)
        {
            if (!logged) { logged = true; Log("找不到 / 打不开灯光接口"); }
            return false;
        }
        try { featLen = Math.Max(65, dev!.GetMaxFeatureReportLength()); } catch { featLen = 65; }
        logged = false;
        // Caches from an earlier connection do not describe the reopened device.
        prev = null;
        shownPic = null;
        frame = null;
        try
        {
            var g = new byte[8]; g[0] = 0x87; g[7] = Ck(g, 7);
            Set(g);
            Thread.Sleep(20);
            var buf = new byte[65];
            stream.GetFeature(buf); // 读回:报告号后跟 87 回显
            // orig keeps eight bytes starting at the echo: orig[1] is the mode, orig[2] the speed
            // and orig[3] the brightness. Release sends orig[1..7] back in a 0x07 packet.
            orig = buf[1] == 0x87 ? buf[1..9] : null;
            Log(orig != null ? $"原灯效 模式 {orig[1]} 速度 {orig[2]} 亮度 {orig[3]}" : "读不到原灯效(停止后可能要手动切回)");
        }
        catch { orig = null; }
        origPic = null;
        if (keys != null)
        {
            try
            {
                var pic = new byte[384];
                // Reads six pages of 64 bytes, 384 in all, with the page number in byte 2.
                for (int p = 0; p < 6; p++)
                {
                    var q = new byte[8]; q[0] = 0x8C; q[2] = (byte)p; q[7] = Ck(q, 7);
                    Set(q);
                    Thread.Sleep(10);
                    var buf = new byte[65];
                    stream.GetFeature(buf);
                    Array.Copy(buf, 1, pic, p * 64, 64);
                }
                // This is set only after all six pages are read. A partial read leaves it null, so
                // Release will not rewrite the picture.
                origPic = pic;
            }
            catch (Exception ex) { Log("读不到原自定义图:" + ex.Message); }
        }
        try
        {
            Thread.Sleep(100);
            Direct();
        }
        catch (Exception ex)
        {
            Log($"切整板直控失败(feature 长度 {featLen}):{ex.Message}");
            // Closing lets the next Send retry the whole open after the 1 s backoff.
            try { stream?.Dispose(); } catch { }
            stream = null;
            RoyuanMono.Note = null;
            return false;
        }
        Log($"灯光接口已连上,切到整板直控(feature 长度 {featLen})");
        return true;
    }

    // 写一帧逐键图(7 包 × 56 字节)
    private void WritePic(byte[] pic)
    {
        // 7 × 56 = 392 bytes of room hold a 384-byte picture, so the last packet carries 48 bytes
        // plus zero padding. The checksum covers only header bytes 0–6.
        for (int i = 0; i < 7; i++)
        {
            var p = new byte[64];
            p[0] = 0x0C; p[2] = 0x80; p[3] = 0x01; p[4] = (byte)i;
            p[7] = Ck(p, 7);
            var n = Math.Max(0, Math.Min(56, pic.Length - i * 56));
            Array.Copy(pic, i * 56, p, 8, n);
            Set(p);
            Thread.Sleep(20);
        }
        Thread.Sleep(1000); // 等固件收完这一帧,再切模式
        // Uses the original brightness when it was read and is non-zero, otherwise 4.
        Mode(0x0D, 4, orig != null && orig[3] > 0 ? orig[3] : (byte)4, 0, 0, 200, 200);
    }

    public bool Send(byte[] rgb)
    {
        try
        {
            if (!EnsureOpen()) return false;
            if (keys != null)
            {
                // ① 小键帽色图
                var cells = new byte[384];
                // Only slots below 128 fit the 384-byte picture.
                foreach (var k in keys)
                    if (k.Slot < 128 && (k.Slot + 1) * 3 <= rgb.Length)
                        Array.Copy(rgb, k.Slot * 3, cells, k.Slot * 3, 3);
                // frameSince restarts on any change, so a frame counts as static after 1 s
                // unchanged.
                if (frame == null || !cells.AsSpan().SequenceEqual(frame))
                {
                    frame = cells;
                    frameSince = DateTime.UtcNow;
                }
                var static1s = DateTime.UtcNow - frameSince >= TimeSpan.FromSeconds(1);
                if (static1s)
                {
                    if (inPic) return true; // 静止帧已经在板上
                    if (shownPic != null && cells.AsSpan().SequenceEqual(shownPic))
                    {
                        // 画面停回已写在板上的那帧:只切回自定义图模式
                        Mode(0x0D, 4, orig != null && orig[3] > 0 ? orig[3] : (byte)4, 0, 0, 200, 200);
                        inPic = true;
                        RoyuanMono.Note = null;
                        return true;
                    }
                    // 10 秒内不重写逐键图
                    if (DateTime.UtcNow - lastPicWrite >= TimeSpan.FromSeconds(10))
                    {
                        WritePic(cells);
                        shownPic = cells;
                        lastPicWrite = DateTime.UtcNow;
                        inPic = true;
                        RoyuanMono.Note = null;
                        Log("画面静止,已写逐键静态图");
                        return true;
                    }
                }
                else if (inPic)
                {
                    Direct(); // 画面动了:切回整板直控
                }
                // A static frame within 10 s of the last picture write also reaches this point
                // with inPic false, and is shown as one colour.
                if (inPic) return true;
                // ② 整板直控:主色用几个常打字母键的平均色
                int n = 0, sr = 0, sg = 0, sb = 0;
                foreach (var k in keys)
                    if (k.Name is "B" or "F" or "G" or "H" or "J" or "N" or "T" or "Y")
                    {
                        sr += cells[k.Slot * 3]; sg += cells[k.Slot * 3 + 1]; sb += cells[k.Slot * 3 + 2];
                        n++;
                    }
                // If none of these keys is in the layout, the first three input bytes are used as
                // they are.
                if (n > 0)
                    rgb = new byte[] { (byte)(sr / n), (byte)(sg / n), (byte)(sb / n) };
            }
            var cur = (rgb[0], rgb[1], rgb[2]);
            // The same colour is re-sent at most every 0.5 s as a keep-alive.
            if (prev != null && prev == cur && (DateTime.UtcNow - lastSent).TotalSeconds < 0.5) return true;
            var p = new byte[8];
            p[0] = 0x0E; p[1] = cur.Item1; p[2] = cur.Item2; p[3] = cur.Item3;
            p[7] = Ck(p, 7);
            Set(p);
            prev = cur;
            lastSent = DateTime.UtcNow;
            return true;
        }
        catch (Exception ex)
        {
            // Any failure drops the connection, and the next Send reopens it.
            Log("发送失败:" + ex.Message);
            try { stream?.Dispose(); } catch { }
            stream = null;
            RoyuanMono.Note = null;
            return false;
        }
    }

    // 还原原灯效
    public void Release()
    {
        RoyuanMono.Note = null;
        // If the original effect was never read, the keyboard is left in whatever mode it is in.
        if (stream != null && orig != null)
        {
            try
            {
                // The original picture is rewritten only if the original mode was 0x0D and this
                // link overwrote the picture.
                if (orig[1] == 0x0D && origPic != null && shownPic != null) { WritePic(origPic); Log("已写回原自定义图"); }
                var p = new byte[9];
                p[0] = 0x07;
                Array.Copy(orig, 1, p, 1, 7);
                p[8] = Ck(p, 8);
                Set(p);
                Log("已写回原灯效");
            }
            catch { }
        }
        try { stream?.Dispose(); } catch { }
        stream = null;
        inPic = false;
        frame = null;
    }
}
