/*
 * Runs an interactive lighting check on a wired keyboard and gathers every result in one
 * dictionary that ends up as JSON. Run uses the first-generation path when FindV1 returns a HID
 * device, and the second-generation path through F87V2Link otherwise. Both paths fill the
 * dictionary with device ids, measured frame rates and the user's yes/no answers. They block the
 * calling thread, because each Ask waits for the user and the color loops run inline between
 * questions. Upload runs after either path, even one that threw, so partial answers are still
 * logged, posted and copied.
 */
namespace DeviceBattery;

// 灯光测试：给狼蛛 F87 Pro（有线）或迈从 G87 依次放红色、彩虹、紫色，
// 每一步问用户看到了什么，顺便测帧率；结果写进本地日志、上传，并复制到剪贴板。

using System.Diagnostics;
using HidSharp;

internal static class F87Test {

    /// <summary>F87 Pro 有线兼容版或 G87 的匹配键盘，先试 F87。</summary>
    private static HidDevice FindV1() => (F87V1.Present() ? F87V1.Find() : null) ?? G87V1.Find();
    /// <summary>
    /// Checks the same two sources in the same order as Run, so a matched first-generation device
    /// is used ahead of the second-generation one.
    /// </summary>
    public static bool Present() => FindV1() != null || F87V2.Present();

    /// <summary>现在连着的是不是 G87（没有 F87 Pro 且找得到 G87）。</summary>
    public static bool IsG87 => F87V1.Find() == null && G87V1.Find() != null;
    /// <summary>
    /// Used for the dialog titles; IsG87 also picks the page tag in the results.
    /// </summary>
    private static string Name => IsG87 ? "迈从 G87" : "狼蛛 F87 Pro";

    /// <summary>
    /// Builds one 386-byte report: an 8-byte fixed header followed by 126 lights of 3 bytes each (8
    /// + 126 × 3 = 386). Light i goes at offsets 8+3i to 10+3i, and col is called once for each
    /// index from 0 to 125.
    /// </summary>
    private static void V1Frame(F87V1.Dev d, Func<int, (byte r, byte g, byte b)> col) {
        var rep = new byte[386];
        new byte[] { 0x06,0x08,0x00,0,0x01,0,122,1 }.CopyTo(rep, 0);
        for (int i = 0; i < 126; i++) {
            var c = col(i); rep[8 + i*3] = c.r; rep[9 + i*3] = c.g; rep[10 + i*3] = c.b;
        }
        d.Set(rep);
    }

    /// <summary>
    /// Maps a hue to a fully saturated, full-brightness color, wrapping h into [0,1) so rainbow
    /// phases can grow without bound. For example, h = 1.25 wraps to 0.25, so h*6 = 1.5, which
    /// gives sector 1, f = 0.5 and q = 127, and the result is (127, 255, 0).
    /// </summary>
    private static (byte r, byte g, byte b) Hsv(double h) {
        h -= Math.Floor(h);
        var i = (int)(h * 6) % 6; var f = h * 6 - Math.Floor(h * 6);
        var q = (byte)(255 * (1 - f)); var t = (byte)(255 * f);
        return i switch { 0 => (255, t, 0), 1 => (q, 255, 0), 2 => (0, 255, t), 3 => (0, q, 255), 4 => (t, 0, 255), _ => (255, 0, q) };
    }

    /// <summary>
    /// Formats up to n bytes as space-separated hex for the results, or a dash when no reply was
    /// read.
    /// </summary>
    private static string Hex(byte[]? b, int n = 24) =>
        b == null ? "—" : string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));

    /// <summary>问用户时在后台每 100 ms 重发一帧，让颜色保持住。</summary>
    private sealed class Hold : IDisposable {
        private volatile bool stop;
        private readonly Thread th;
        public Hold(F87V1.Dev d, Func<int, (byte, byte, byte)> col) {
            // Takes a lock on the device object for each frame and swallows send errors so that
            // one failed write does not end the loop. stop is volatile so the loop sees the flag
            // set by Dispose.
            th = new Thread(() => { while (!stop) { try { lock (d) V1Frame(d, col); } catch { } Thread.Sleep(100); } }) { IsBackground = true };
            th.Start();
        }
        /// <summary>
        /// Waits at most 500 ms; since each pass sleeps 100 ms, the loop normally notices stop
        /// within that time.
        /// </summary>
        public void Dispose() { stop = true; th.Join(500); }
    }

    /// <summary>
    /// Returns true only when the user presses Yes; closing the box any other way counts as no.
    /// </summary>
    private static bool Ask(string q) => System.Windows.Forms.MessageBox.Show(q, Name + " 灯光测试",
        System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question,
        System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly)
        == System.Windows.Forms.DialogResult.Yes;
    private static void Tell(string s) => System.Windows.Forms.MessageBox.Show(s, Name + " 灯光测试",
        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information,
        System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);

    public static void Run() {
        bool g = IsG87;
        // R is the single result record, starting with the page tag, a format number and the
        // current app version.
        var R = new Dictionary<string, object?> { ["page"] = g ? "g87-test" : "f87-test", ["v"] = 2, ["peldera"] = Updater.Current };

        HidDevice? dev = FindV1();
        bool v2 = dev == null && F87V2.Present();
        if (dev == null && !v2) { Tell("没有找到狼蛛 F87 Pro 或迈从 G87。请把键盘拨到有线模式、用 USB 线连上电脑再试（无线不在这次测试范围）。"); return; }
        // Refuses to run when DevGate reports an owner for this device path, because both would be
        // writing frames to the same keyboard.
        if (dev != null && DevGate.Owner(dev.DevicePath) is { } bad) { Tell($"Peldera 正在给这块键盘放灯效，请先在灯效窗口点「停止」，再做灯光测试。"); return; }

        if (!Ask("这个测试会让键盘依次变成红色、彩虹变色、紫色，最后可能需要你拔插一次 USB 线，大约 1 分钟。\n\n" +
                 "不会改键位、宏，也不会恢复出厂。如果 Peldera 正在给这块键盘放灯效，请先在 Peldera 里点「停止」。\n\n开始吗？")) return;

        try {
            // An exception from either path only sets R["error"]; answers recorded before the
            // failure stay in R and are uploaded.
            if (dev != null) RunV1(dev, R); else RunV2(R);
        } catch (Exception e) { R["error"] = e.Message; }

        Upload(R);
    }

    private static void RunV1(HidDevice dev, Dictionary<string, object?> R) {
        R["gen"] = 1;
        R["id"] = $"{dev.VendorID:X4}:{dev.ProductID:X4}";
        // Safe turns a throwing query into "?" so one unreadable property cannot abort the test.
        R["name"] = Safe(() => (string?)dev.GetProductName());
        R["featLen"] = Safe(() => dev.GetMaxFeatureReportLength().ToString());

        using (var d = new F87V1.Dev(dev, null, "灯光测试")) {
            try {
                // Sends a fixed request, waits 30 ms and reads report 0x06, then records its first
                // 20 bytes and byte 13. A failure here only sets attrErr, and the color steps
                // still run.
                d.Set(new byte[] { 0x06, 0x82, 0x01, 0, 0x01, 0, 0x06 });
                Thread.Sleep(30);
                var r = d.Get(0x06);
                R["attr"] = Hex(r, 20);
                R["model"] = r[13];
            } catch (Exception e) { R["attrErr"] = e.Message; }

            // 红色
            var sw = Stopwatch.StartNew();
            // Red is sent in a tight 1 ms loop for one second, and Hold then resends it every 100
            // ms while the question box is open.
            while (sw.Elapsed.TotalSeconds < 1.0) { V1Frame(d, _ => (255, 0, 0)); Thread.Sleep(1); }
            using (new Hold(d, _ => (255, 0, 0))) R["red"] = Ask("整块键盘现在是红色吗？（部分键红也算）");

            // 彩虹 8 秒，顺便读帧率

            sw.Restart();
            int n = 0;
            // Hue shifts by i/126 across the lights and by 0.3 per second over time, so the
            // rainbow spans the board once and repeats about every 3.3 s. Because each pass also
            // spends time in Set, fps is the rate actually reached, not 1000.
            while (sw.Elapsed.TotalSeconds < 8) { double ph = sw.Elapsed.TotalSeconds; V1Frame(d, i => Hsv(i / 126d + ph * 0.3)); n++; Thread.Sleep(1); }
            double fps = n / sw.Elapsed.TotalSeconds;
            R["fps"] = Math.Round(fps, 1);
            R["rainbow"] = Ask($"刚才 8 秒键盘是不是在彩虹变色？（约 {fps:0} 帧/秒）");
            R["smooth"] = Ask("变色顺不顺？\n\n是 = 流畅；否 = 一顿一顿或者明显卡");
            R["flicker"] = Ask("有没有闪？（突然灭一下、或者闪出别的颜色）\n\n是 = 有闪；否 = 不闪");

            // 再按平时的速度（每帧休眠 40 ms，约 25 帧/秒）放 8 秒彩虹。
            // 上面那段 8 秒是 1 ms 循环，测的是上限。

            Tell("接下来按 Peldera 平时的速度（约 25 帧/秒）再放 8 秒彩虹，请盯着看会不会闪。点「确定」开始。");
            sw.Restart();
            n = 0;
            while (sw.Elapsed.TotalSeconds < 8) { double ph = sw.Elapsed.TotalSeconds; V1Frame(d, i => Hsv(i / 126d + ph * 0.3)); n++; Thread.Sleep(40); }
            // This uses the same rainbow with 40 ms sleeps, so the measured rate stays at or below
            // 25 frames per second.
            R["fps25"] = Math.Round(n / sw.Elapsed.TotalSeconds, 1);
            R["flicker25"] = Ask("这 8 秒有没有闪？（突然灭一下、或者闪出别的颜色）\n\n是 = 有闪；否 = 不闪");

            // 紫色保持 12 秒，每 3 秒补发一次

            Tell("接下来键盘会变成紫色并保持 12 秒（每 3 秒补发一次），请盯着看中间有没有跳回原来的灯效、或者闪一下。点「确定」开始。");
            {
                sw.Restart();
                // Starting lastSend at -10 makes the first pass send at once. Later sends fall at
                // about 3, 6 and 9 s, so four frames cover the 12 s, with the clock checked every
                // 20 ms.
                double lastSend = -10;
                while (sw.Elapsed.TotalSeconds < 12.0) {
                    if (sw.Elapsed.TotalSeconds - lastSend >= 3.0) { V1Frame(d, _ => (160, 0, 255)); lastSend = sw.Elapsed.TotalSeconds; }
                    Thread.Sleep(20);
                }
                R["hold3Steady"] = Ask("这 12 秒紫色是不是一直稳定？\n\n是 = 一直紫色没变；否 = 中间跳回过原来的灯效或闪过");
            }

            // 紫色发 1 秒后停发 5 秒，看键盘是否还保持紫色
            sw.Restart();
            // Purple is streamed for one second, then nothing is sent for 5 s, so the answer shows
            // whether the keyboard keeps the last frame by itself.
            while (sw.Elapsed.TotalSeconds < 1.0) { V1Frame(d, _ => (160, 0, 255)); Thread.Sleep(1); }
            Thread.Sleep(5000);
            R["stillPurple5s"] = Ask("现在已经停止发送 5 秒了。键盘还是紫色吗？\n\n是 = 还是紫色；否 = 回到了原来的灯效");

            // 拔掉 USB 再插回，看看断电又上电后颜色还在不在

            if ((bool)R["stillPurple5s"]!) {
                // This is asked only after a yes to the 5-second question. The 1.5 s sleep after
                // OK gives the replugged keyboard a moment before the question appears.
                Tell("请拔掉键盘的 USB 线，等 3 秒再插回去，然后点「确定」。");
                Thread.Sleep(1500);
                R["purpleAfterReplug"] = Ask("插回后，键盘是紫色吗？\n\n是 = 紫色还在；否 = 回到了原来的灯效");
            }
        }
    }

    /// <summary>
    /// On this path frames go through F87V2Link rather than HID reports, with no attribute read and
    /// no Hold thread, so colors are not resent while the questions are open.
    /// </summary>
    private static void RunV2(Dictionary<string, object?> R) {
        R["gen"] = 2;
        var dev = F87V2.Find();
        R["id"] = dev == null ? "?" : $"{dev.VendorID:X4}:{dev.ProductID:X4}";
        R["name"] = Safe(() => dev?.GetProductName());

        // 一帧色数据：每灯 3 字节 RGB，共 384 字节。

        static byte[] Frame(Func<int, (byte r, byte g, byte b)> col) {
            var body = new byte[384];
            // The 384-byte body has room for 128 lights, but the loop stops at F87Used.Max (126),
            // which leaves the last 6 bytes zero.
            for (int i = 0; i < 128 && i < F87Used.Max; i++) { var (r, g, b) = col(i); body[i * 3] = r; body[i * 3 + 1] = g; body[i * 3 + 2] = b; }
            return body;
        }

        var link = new F87V2Link();
        var sw = Stopwatch.StartNew();

        // 整盘红色发 1.5 秒

        bool ok = false;
        // ok ORs every Send result, so sendOk is true if any of the roughly 75 frames (1.5 s at 20
        // ms) was accepted.
        while (sw.Elapsed.TotalSeconds < 1.5) { ok |= link.Send(Frame(_ => (255, 0, 0))); Thread.Sleep(20); }
        R["sendOk"] = ok;
        R["red"] = Ask("整块键盘现在是红色吗？（部分键红也算）");

        sw.Restart();
        int n = 0;
        // Here the hue steps by i/108 per light, and fps is measured as in RunV1 but with 5 ms
        // sleeps.
        while (sw.Elapsed.TotalSeconds < 8) { double ph = sw.Elapsed.TotalSeconds; link.Send(Frame(i => Hsv(i / 108d + ph * 0.3))); n++; Thread.Sleep(5); }
        double fps = n / sw.Elapsed.TotalSeconds;
        R["fps"] = Math.Round(fps, 1);
        R["rainbow"] = Ask($"刚才 8 秒键盘是不是在彩虹变色？（约 {fps:0} 帧/秒）");
        R["smooth"] = Ask("变色顺不顺？\n\n是 = 流畅；否 = 一顿一顿或者明显卡");
        R["flicker"] = Ask("有没有闪？（突然灭一下、或者闪出别的颜色）\n\n是 = 有闪；否 = 不闪");

        sw.Restart();
        while (sw.Elapsed.TotalSeconds < 1.0) { link.Send(Frame(_ => (160, 0, 255))); Thread.Sleep(20); }
        link.Release();
        Thread.Sleep(5000);
        R["stillPurple5s"] = Ask("现在已经停止发送 5 秒了。键盘还是紫色吗？\n\n是 = 还是紫色；否 = 回到了原来的灯效");
        if ((bool)R["stillPurple5s"]!) {
            Tell("请拔掉键盘的 USB 线，等 3 秒再插回去，然后点「确定」。");
            Thread.Sleep(1500);
            R["purpleAfterReplug"] = Ask("插回后，键盘是紫色吗？\n\n是 = 紫色还在；否 = 回到了原来的灯效");
        }
    }

    private static string? Safe(Func<string?> f) { try { return f(); } catch { return "?"; } }
    /// <summary>
    /// Writes the same JSON three ways, each in its own try so one failure does not stop the next.
    /// It appends a timestamped line to a log under local application data, posts the JSON with a
    /// 15 s timeout, and copies it to the clipboard.
    /// </summary>
    private static void Upload(Dictionary<string, object?> R) {
        string json = System.Text.Json.JsonSerializer.Serialize(R);
        try {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [F87 测试] {json}\n");
        } catch { }
        string? id = null;
        try {
            using var hc = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var resp = hc.PostAsync("https://reports.example/api/v1/report",
                new StringContent(json, System.Text.Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            var doc = System.Text.Json.JsonDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            // The report counts as sent only if the reply parses as JSON with an id property. Any
            // other reply or error leaves id null, and the final message then asks the user to
            // paste from the clipboard.
            if (doc.RootElement.TryGetProperty("id", out var x)) id = x.ToString();
        } catch { }
        try { System.Windows.Forms.Clipboard.SetText(json); } catch { }
        Tell(id != null ? $"测试完成，结果已经发给作者（编号 {id}），谢谢！\n如果键盘灯效没恢复，拔插一次 USB 线。"
                        : "测试完成，但结果没发出去，已经复制到剪贴板，请直接粘贴发给作者。\n如果键盘灯效没恢复，拔插一次 USB 线。");
    }
}
