/*
 * Controls keyboards that take one colour for the whole board through feature reports. RoyuanMono
 * tries a list of vendor/product/usage triples and exposes a Board with a single key covering the
 * union of the K99 key rectangles. RoyuanMonoLink saves the 87 reply on connect (and, for a
 * per-key link, six 8C pages), switches to direct mode, then Send reduces each frame to one 0E
 * colour packet. A per-key link instead writes a stored picture once its frame has stayed
 * unchanged for a second. Release restores the saved effect.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceBattery;

// 荣源键盘(VID 3151 等):单色背光,实时只能给整块键盘一个颜色(0E 包)。
// 连上时读原灯效(87),切到整板直控(模式 21),停止时写回原灯效。
// 逐键机(DK67 Pro):画面静止 1 秒后写逐键自定义图(0C)并切模式 13 显示;画面在动就回到整板直控。
static class RoyuanMono
{
    /// <summary>
    /// Two-line status text set by Direct and cleared when a picture is shown or the link fails,
    /// disconnects or releases; null means no notice.
    /// </summary>
    public static volatile string[] Note;
    /// <summary>
    /// Tried in array order; the first match wins.
    /// </summary>
    static readonly (int Vid, int Pid, uint Usage)[] Ids = { (0x3151, 0x4010, 0xFFFF0002), (0x3151, 0x4015, 0xFFFF0002), (0x3151, 0x4003, 0x00010006), (0x3151, 0x4002, 0x00010006), (0x0461, 0x4002, 0x00010006) };

    public static HidDevice Find()
    {
        foreach (var (vid, pid, usage) in Ids) try
        {
            var d = HidFind.Find(vid, pid, usage);
            if (d != null) return d;
        }
        catch { }
        return null;
    }
    public static HidDevice FindDk67Pro() { try { return HidFind.Find(0x3151, 0x4007, 0xFFFF0002); } catch { return null; } }
    public static bool Present() => Find() != null;

    /// <summary>
    /// One slot, 0, whose rectangle is the union of all K99 rectangles, so the whole board is one
    /// LED.
    /// </summary>
    static readonly KeySlot[] Keys = { new(0, "整块键盘（单色）", 0, KeyMap.K99.Select(k => k.Rect).Aggregate(System.Drawing.RectangleF.Union)) };
    /// <summary>
    /// MakeLink passes null keys, so this board always runs the whole-board path.
    /// </summary>
    public static Board Board = new()
    {
        Id = "royuan", Title = "荣源键盘（单色）", P = "lights.royuan.", DeviceTag = "VID_3151",
        Keys = Keys, Leds = 1,
        MakeLink = () => new RoyuanMonoLink(Find, null),
        Present = Present,
    };
}

sealed class RoyuanMonoLink : IFrameLink
{
    readonly Func<HidDevice> find;
    readonly KeySlot[] keys;   // 非空 = 逐键机(DK67 Pro):画面静止 1 秒写逐键图;画面在动就切整板直控
    HidStream stream; bool logged;
    byte[] orig;                                              // 原灯效 模式/速度/亮度/选项/色 3(87 读)
    (byte r, byte g, byte b)? prev;
    byte[] origPic, shownPic, frame;                          // 原自定义图(8C 读的 384 字节) / 我写的图 / 当前帧
    /// <summary>
    /// When the current per-key picture first appeared; reset whenever the picture changes.
    /// </summary>
    DateTime frameSince;
    bool inPic;                                               // 正在显示静态图
    DateTime lastTry = DateTime.MinValue, lastSent = DateTime.MinValue, lastPicWrite = DateTime.MinValue;
    int featLen = 65;

    public RoyuanMonoLink(Func<HidDevice> find, KeySlot[] keys) { this.find = find; this.keys = keys; }
    public bool Connected => stream != null;

    void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            var p = Path.Combine(dir, "lights.log");
            // Appended to a file under local application data; any failure is ignored.
            File.AppendAllText(p, $"[{DateTime.Now:MM-dd HH:mm:ss}] [{(keys != null ? "dk67pro" : "royuan")}] {s}\n");
        }
        catch { }
    }

    void Set(params byte[] p)
    {
        // Byte 0 stays zero as report ID; payload is cut to featLen - 1 bytes.
        var b = new byte[featLen]; Array.Copy(p, 0, b, 1, Math.Min(featLen - 1, p.Length));
        // Up to four attempts with waits of 30, 100 and 170 ms; on the fourth failure the filter i
        // < 3 is false and the exception propagates.
        for (int i = 0; ; i++) try { stream.SetFeature(b); break; }
            catch (Exception e) when (i < 3) { if (i == 0) Log($"写 {p[0]:X2} 被拒,重试:{e.Message}"); Thread.Sleep(30 + i * 70); }
    }
    /// <summary>
    /// 255 minus the low byte of the sum of the first n bytes; for example a packet of 0x87
    /// followed by zeros sums to 135 and gets 120.
    /// </summary>
    static byte Ck(byte[] p, int n) { int s = 0; for (int i = 0; i < n; i++) s += p[i]; return (byte)(255 - (s & 0xFF)); }

    void Mode(byte mode, byte speed, byte bright, byte opt, byte r, byte g, byte b)
    {
        // Layout: 7, mode, speed, brightness, option, r, g, b, then the checksum of those eight
        // bytes.
        var p = new byte[] { 7, mode, speed, bright, opt, r, g, b, 0 };
        p[8] = Ck(p, 8);
        Set(p);
    }

    void Direct()
    {
        // 21 = 整板直控
        Mode(21, 4, 4, 7, 0, 0, 0);
        // Clearing prev makes the next Send resend its colour even if unchanged.
        inPic = false; prev = null;
        RoyuanMono.Note = keys != null
            ? new[] { "画面在动：整块键盘一个颜色", "DK67 Pro 只能实时控制整块键盘的颜色 · 画面静止 1 秒后会改成逐键显示（静态效果、自定义配色能逐键亮）" }
            : new[] { "整块键盘一个颜色", "这款键盘只能实时控制整块键盘的颜色，取的是预览中间的颜色" };
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        HidDevice found = null;
        try { found = find(); stream = found?.Open(); } catch { stream = null; }
        if (stream == null) { if (!logged) { logged = true; Log("找不到 / 打不开灯光接口"); } return false; }
        try { featLen = Math.Max(65, found.GetMaxFeatureReportLength()); } catch { featLen = 65; }
        logged = false; prev = null; shownPic = null; frame = null;
        // 读原灯效(87),退出时写回
        try
        {
            // The reply is read 20 ms after the request.
            var p = new byte[8]; p[0] = 0x87; p[7] = Ck(p, 7);
            Set(p); Thread.Sleep(20);
            var r = new byte[65]; stream.GetFeature(r);
            // Taken only when the reply echoes 0x87; the 8-byte slice keeps the echo at orig[0],
            // so orig[1] is the mode and orig[3] the brightness used later.
            orig = r[1] == 0x87 ? r[1..9] : null;
            Log(orig != null ? $"原灯效 模式 {orig[1]} 速度 {orig[2]} 亮度 {orig[3]}" : "读不到原灯效(停止后可能要手动切回)");
        }
        catch { orig = null; }
        // 逐键机:读原自定义图(8C,6 包)
        origPic = null;
        if (keys != null) try
        {
            var pic = new byte[384];
            for (int i = 0; i < 6; i++)
            {
                // Page index goes in byte 2; six replies of 64 bytes from offset 1 fill the
                // 384-byte picture. Any failure leaves origPic null, so Release will not restore a
                // picture.
                var p = new byte[8]; p[0] = 0x8C; p[2] = (byte)i; p[7] = Ck(p, 7);
                Set(p); Thread.Sleep(10);
                var r = new byte[65]; stream.GetFeature(r);
                Array.Copy(r, 1, pic, i * 64, 64);
            }
            origPic = pic;
        }
        catch (Exception e) { Log("读不到原自定义图:" + e.Message); }
        // Only a failure to switch to direct mode aborts the connect; failed 87 or 8C reads just
        // leave orig or origPic null.
        try { Thread.Sleep(100); Direct(); }
        catch (Exception e)
        {
            Log($"切整板直控失败(feature 长度 {featLen}):{e.Message}");
            try { stream?.Dispose(); } catch { }
            stream = null; RoyuanMono.Note = null;
            return false;
        }
        Log($"灯光接口已连上,切到整板直控(feature 长度 {featLen})");
        return true;
    }

    // 0C 写自定义图:7 包,每包 8 字节包头 + 56 字节颜色;写完等 1 秒再切模式 13 显示
    void WritePic(byte[] pic)
    {
        // Seven pages of 56 bytes cover 392, so page 6 gets 384 − 336 = 48 picture bytes and 8
        // zeros; Math.Max keeps the length from going negative.
        for (int i = 0; i < 7; i++)
        {
            var rep = new byte[64];
            rep[0] = 0x0C; rep[2] = 0x80; rep[3] = 0x01; rep[4] = (byte)i;
            rep[7] = Ck(rep, 7);
            Array.Copy(pic, i * 56, rep, 8, Math.Max(0, Math.Min(56, pic.Length - i * 56)));
            Set(rep);
            Thread.Sleep(20);
        }
        // Blocks about 1.14 s per write (7 × 20 ms + 1 s); mode 13 then uses the saved brightness
        // when it is above zero, else 4.
        Thread.Sleep(1000);
        Mode(13, 4, orig != null && orig[3] > 0 ? orig[3] : (byte)4, 0, 0, 200, 200);
    }

    public bool Send(byte[] rgb)
    {
        try
        {
            if (!EnsureOpen()) return false;
            if (keys != null)
            {
                var pic = new byte[384];
                // Only slots below 128 fit the 384-byte picture, and each needs a full triple
                // inside rgb.
                foreach (var k in keys) if (k.Slot < 128 && (k.Slot + 1) * 3 <= rgb.Length) Array.Copy(rgb, k.Slot * 3, pic, k.Slot * 3, 3);   // 128 槽以外的不写进 384 字节图
                // 画面静止 1 秒,写逐键图
                if (frame == null || !pic.SequenceEqual(frame)) { frame = pic; frameSince = DateTime.UtcNow; }
                // The same picture has been seen for at least one second.
                if ((DateTime.UtcNow - frameSince).TotalSeconds >= 1.0)
                {
                    if (inPic) return true;   // 已显示,图不动不重发
                    // Picture already on the device: switch the mode only, without rewriting it.
                    if (shownPic != null && pic.SequenceEqual(shownPic)) { Mode(13, 4, orig != null && orig[3] > 0 ? orig[3] : (byte)4, 0, 0, 200, 200); inPic = true; RoyuanMono.Note = null; return true; }   // 图没变只续切模式,不重写一遍
                    // 写图最多 10 秒一次,期间仍按整块颜色发
                    if ((DateTime.UtcNow - lastPicWrite).TotalSeconds >= 10)
                    {
                        // Picture writes are limited to one per 10 s; a newer still picture inside
                        // that window falls through to the single-colour path.
                        WritePic(pic); shownPic = pic; lastPicWrite = DateTime.UtcNow; inPic = true; RoyuanMono.Note = null;
                        Log("画面静止,已写逐键静态图");
                        return true;
                    }
                }
                else if (inPic) Direct();
                if (inPic) return true;
                // 画面在动:取字母键的平均色
                {
                    // Integer average of the eight named keys; for example red values 100 and 101
                    // give 100. If none of those keys exist, the caller's frame is used unchanged.
                    int n = 0, r = 0, g = 0, b = 0;
                    foreach (var k in keys)
                        if (k.Name == "B" || k.Name == "F" || k.Name == "G" || k.Name == "H" || k.Name == "J" || k.Name == "N" || k.Name == "T" || k.Name == "Y")
                        { r += pic[k.Slot * 3]; g += pic[k.Slot * 3 + 1]; b += pic[k.Slot * 3 + 2]; n++; }
                    if (n > 0) rgb = new[] { (byte)(r / n), (byte)(g / n), (byte)(b / n) };
                }
            }
            // Whole-board colour is the first three bytes; a shorter array throws and is handled
            // as a send failure.
            var col = (r: rgb[0], g: rgb[1], b: rgb[2]);
            // An unchanged colour is skipped only within 0.5 s, so a steady colour is resent about
            // twice a second.
            if (prev is { } q && q.r == col.r && q.g == col.g && q.b == col.b && (DateTime.UtcNow - lastSent).TotalSeconds < 0.5) return true;
            var p = new byte[8]; p[0] = 0x0E; p[1] = col.r; p[2] = col.g; p[3] = col.b; p[7] = Ck(p, 7);
            Set(p);
            prev = col; lastSent = DateTime.UtcNow;
            return true;
        }
        catch (Exception e)
        {
            // Any failure closes the stream; the next Send reopens, re-reads 87 and switches to
            // direct mode again.
            Log("发送失败:" + e.Message);
            try { stream?.Dispose(); } catch { }
            stream = null;
            RoyuanMono.Note = null;
            return false;
        }
    }

    public void Release()
    {
        RoyuanMono.Note = null;
        // Without a saved 87 reply nothing is written back.
        if (stream != null && orig != null)
            try
            {
                // 原灯效是自定义图且写过我们的图 → 先把原图写回再切回原模式
                if (orig[1] == 13 && origPic != null && shownPic != null) { WritePic(origPic); Log("已写回原自定义图"); }
                // Same layout as Mode: 7, saved bytes 1–7, checksum. Errors here are swallowed so
                // the stream is still disposed.
                var p = new byte[9]; p[0] = 0x07; Array.Copy(orig, 1, p, 1, 7); p[8] = Ck(p, 8);
                Set(p); Log("已写回原灯效");
            }
            catch { }
        try { stream?.Dispose(); } catch { }
        // prev and shownPic are not reset here; EnsureOpen clears them on the next connect.
        stream = null; inPic = false; frame = null;
    }
}
