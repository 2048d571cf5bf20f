using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 狼蛛 F87 Pro 灯光测试：不依赖 Peldera 预览窗体，直接发最小的灯光命令，把结果发给作者。
/// 安全：不写 flash、不改键位；只换灯光。
/// </summary>
internal static class F87Test
{
    /// <summary>键盘型号按当前插着的那块设备取。</summary>
    private static string Name => IsG87 ? "迈从 G87" : "狼蛛 F87 Pro";

    public static bool Present() => FindV1() != null || F87V2.Present();

    /// <summary>能找到的一代设备：狼蛛 F87 Pro 优先，其次迈从 G87。</summary>
    private static HidDevice? FindV1() => (F87V1.Present() ? F87V1.Find() : null) ?? G87V1.Find();

    /// <summary>插着的是迈从 G87（而不是狼蛛 F87 Pro）。</summary>
    public static bool IsG87 => F87V1.Find() is null && G87V1.Find() != null;

    public static void Run()
    {
        var g87 = IsG87;
        var report = new Dictionary<string, object?>
        {
            ["page"] = g87 ? "g87-test" : "f87-test",
            ["v"] = 2,
            ["peldera"] = Updater.Current,
        };
        var v1 = FindV1();
        // A first-gen board wins: the second generation is tested only when no first-gen board is
        // found.
        var v2 = v1 == null && F87V2.Present();
        if (v1 == null && !v2)
        {
            Tell("没有找到狼蛛 F87 Pro 或迈从 G87。请把键盘拨到有线模式、用 USB 线连上电脑再试（无线不在这次测试范围）。");
            return;
        }
        // 有人在用 Peldera 的灯效时请用户先停掉它，否则它下一帧就把测试覆盖掉了
        if (v1 != null && DevGate.Owner(v1.DevicePath) != null)
        {
            Tell("Peldera 正在给这块键盘放灯效，请先在灯效窗口点「停止」，再做灯光测试。");
            return;
        }
        if (!Ask("这个测试会让键盘依次变成红色、彩虹变色、紫色，最后可能需要你拔插一次 USB 线，大约 1 分钟。\n\n不会改键位、宏，也不会恢复出厂。如果 Peldera 正在给这块键盘放灯效，请先在 Peldera 里点「停止」。\n\n开始吗？")) return;
        try
        {
            // An exception stops the remaining steps, but answers already given stay in the report
            // and are uploaded with the error text.
            if (v1 != null) RunV1(v1, report); else RunV2(report);
        }
        catch (Exception e) { report["error"] = e.Message; }
        Upload(report);
    }

    private static void RunV1(HidDevice dev, Dictionary<string, object?> R)
    {
        R["gen"] = 1; R["id"] = $"{dev.VendorID:X4}:{dev.ProductID:X4}";
        R["name"] = Safe(() => dev.GetProductName()); R["featLen"] = Safe(() => dev.GetMaxFeatureReportLength().ToString());
        using var d = new F87V1.Dev(dev, null, "灯光测试");
        // ① 先发一条命令、再读回配置：看看设备报告的型号字节
        try
        {
            d.Set(new byte[] { 6, 130, 1, 0, 1, 0, 6 });
            Thread.Sleep(30);
            var attr = d.Get(6);
            // A reply shorter than 14 bytes throws here and is recorded as attrErr instead.
            R["attr"] = Hex(attr, 20); R["model"] = attr[13];
        }
        catch (Exception e) { R["attrErr"] = e.Message; }
        // ② 纯红静态：先连发 1 秒，再边问边保持
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < 1) { V1Frame(d, _ => (255, 0, 0)); Thread.Sleep(1); }
        // Ask blocks this thread in a modal box, so Hold keeps resending red every 100 ms until
        // the answer comes back.
        using (new Hold(d, _ => (255, 0, 0)))
            R["red"] = Ask("整块键盘现在是红色吗？（部分键红也算）");
        // ③ 8 秒彩虹：尽量快地发，给出实测帧率
        sw.Restart(); int frames = 0;
        while (sw.Elapsed.TotalSeconds < 8)
        {
            var t = sw.Elapsed.TotalSeconds;
            // Hue moves 1/126 of a turn per light, so the 126 lights span one full wheel; t * 0.3
            // turns the wheel once every 3.3 s.
            V1Frame(d, i => Hsv(i / 126.0 + t * 0.3)); frames++;
            Thread.Sleep(1);
        }
        var fps = frames / sw.Elapsed.TotalSeconds;
        R["fps"] = Math.Round(fps, 1);
        R["rainbow"] = Ask($"刚才 8 秒键盘是不是在彩虹变色？（约 {fps:0} 帧/秒）");
        R["smooth"] = Ask("变色顺不顺？\n\n是 = 流畅；否 = 一顿一顿或者明显卡");
        R["flicker"] = Ask("有没有闪？（突然灭一下、或者闪出别的颜色）\n\n是 = 有闪；否 = 不闪");
        // ④ 按 Peldera 平时的速度（约 25 帧/秒）再放 8 秒：看这个帧速下闪不闪
        Tell("接下来按 Peldera 平时的速度（约 25 帧/秒）再放 8 秒彩虹，请盯着看会不会闪。点「确定」开始。");
        sw.Restart(); frames = 0;
        while (sw.Elapsed.TotalSeconds < 8)
        {
            var t = sw.Elapsed.TotalSeconds;
            V1Frame(d, i => Hsv(i / 126.0 + t * 0.3)); frames++;
            // The 40 ms sleep plus send time keeps this at or below about 25 frames per second.
            Thread.Sleep(40);
        }
        R["fps25"] = Math.Round(frames / sw.Elapsed.TotalSeconds, 1);
        R["flicker25"] = Ask("这 8 秒有没有闪？（突然灭一下、或者闪出别的颜色）\n\n是 = 有闪；否 = 不闪");
        // ⑤ 紫色 12 秒，每 3 秒补发一次：看两次补发之间会不会跳回原来的灯效
        Tell("接下来键盘会变成紫色并保持 12 秒（每 3 秒补发一次），请盯着看中间有没有跳回原来的灯效、或者闪一下。点「确定」开始。");
        // Starting at -10 makes the first pass send at once; after that, sends land about 0, 3, 6
        // and 9 s in.
        sw.Restart(); double nextHb = -10;
        while (sw.Elapsed.TotalSeconds < 12)
        {
            if (sw.Elapsed.TotalSeconds - nextHb >= 3) { V1Frame(d, _ => (160, 0, 255)); nextHb = sw.Elapsed.TotalSeconds; }
            Thread.Sleep(20);
        }
        R["hold3Steady"] = Ask("这 12 秒紫色是不是一直稳定？\n\n是 = 一直紫色没变；否 = 中间跳回过原来的灯效或闪过");
        // ⑥ 最后一条之后不再发：看键盘停发后能不能保持
        sw.Restart();
        while (sw.Elapsed.TotalSeconds < 1) { V1Frame(d, _ => (160, 0, 255)); Thread.Sleep(1); }
        Thread.Sleep(5000);
        R["stillPurple5s"] = Ask("现在已经停止发送 5 秒了。键盘还是紫色吗？\n\n是 = 还是紫色；否 = 回到了原来的灯效");
        if ((bool)R["stillPurple5s"] == true)
        {
            // ⑦ 拔插一次：看紫色能不能留到插回之后
            Tell("请拔掉键盘的 USB 线，等 3 秒再插回去，然后点「确定」。");
            Thread.Sleep(1500);
            R["purpleAfterReplug"] = Ask("插回后，键盘是紫色吗？\n\n是 = 紫色还在；否 = 回到了原来的灯效");
        }
    }

    private static void V1Frame(F87V1.Dev d, Func<int, (byte, byte, byte)> col)
    {
        // 8 header bytes plus 126 lights × 3 bytes gives 386; light i starts at 8 + 3i in r, g, b
        // order.
        var f = new byte[386];
        new byte[] { 6, 8, 0, 0, 1, 0, 122, 1 }.CopyTo(f, 0);
        for (var i = 0; i < 126; i++) { var c = col(i); f[8 + i * 3] = c.Item1; f[9 + i * 3] = c.Item2; f[10 + i * 3] = c.Item3; }
        d.Set(f);
    }

    private static void RunV2(Dictionary<string, object?> R)
    {
        R["gen"] = 2; var dev = F87V2.Find();
        R["id"] = dev == null ? "?" : $"{dev.VendorID:X4}:{dev.ProductID:X4}";
        R["name"] = Safe(() => dev?.GetProductName());
        byte[] Frame(Func<int, (byte, byte, byte)> col)
        {
            var f = new byte[384];
            // 灯位 126/127 不写
            for (var i = 0; i < 128 && i < F87Used.Max; i++) { var (r, g, b) = col(i); f[i * 3] = r; f[i * 3 + 1] = g; f[i * 3 + 2] = b; }
            return f;
        }
        // 用 F87V2Link 发帧，记下有没有发成功
        var link = new F87V2Link();
        var sw = Stopwatch.StartNew();
        var sent = false;
        // This is true if at least one send in the 1.5 s succeeded.
        while (sw.Elapsed.TotalSeconds < 1.5) { sent |= link.Send(Frame(_ => (255, 0, 0))); Thread.Sleep(20); }
        R["sendOk"] = sent;
        // Unlike the first generation, nothing resends red while this question is open.
        R["red"] = Ask("整块键盘现在是红色吗？（部分键红也算）");
        sw.Restart(); int frames = 0;
        while (sw.Elapsed.TotalSeconds < 8)
        {
            var t = sw.Elapsed.TotalSeconds;
            // Hue moves 1/108 of a turn per light, so the 126 lights cover about 1.17 wheels.
            link.Send(Frame(i => Hsv(i / 108.0 + t * 0.3))); frames++;
            Thread.Sleep(5);
        }
        var fps = frames / sw.Elapsed.TotalSeconds; R["fps"] = Math.Round(fps, 1);
        R["rainbow"] = Ask($"刚才 8 秒键盘是不是在彩虹变色？（约 {fps:0} 帧/秒）");
        R["smooth"] = Ask("变色顺不顺？\n\n是 = 流畅；否 = 一顿一顿或者明显卡");
        R["flicker"] = Ask("有没有闪？（突然灭一下、或者闪出别的颜色）\n\n是 = 有闪；否 = 不闪");
        // 最后一条之后停发：看键盘会不会保持
        sw.Restart();
        while (sw.Elapsed.TotalSeconds < 1) { link.Send(Frame(_ => (160, 0, 255))); Thread.Sleep(20); }
        link.Release(); // 停发并放开链路
        Thread.Sleep(5000);
        R["stillPurple5s"] = Ask("现在已经停止发送 5 秒了。键盘还是紫色吗？\n\n是 = 还是紫色；否 = 回到了原来的灯效");
        if ((bool)R["stillPurple5s"] == true)
        {
            Tell("请拔掉键盘的 USB 线，等 3 秒再插回去，然后点「确定」。");
            Thread.Sleep(1500);
            R["purpleAfterReplug"] = Ask("插回后，键盘是紫色吗？\n\n是 = 紫色还在；否 = 回到了原来的灯效");
        }
    }

    /// <summary>读设备信息，出错时记成 ?。</summary>
    private static string? Safe(Func<string?> f) { try { return f(); } catch { return "?"; } }

    /// <summary>
    /// This shows the first n bytes as hex pairs, e.g. {10, 255} gives "0A FF"; a null array prints
    /// "—".
    /// </summary>
    private static string Hex(byte[] b, int n = 24) => b == null ? "—" : string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));

    private static void Upload(Dictionary<string, object?> R)
    {
        var json = JsonSerializer.Serialize(R);
        // 本地记一份
        try
        {
            // The local log is written before the upload, so a copy stays even when sending fails.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [F87 测试] {json}\n");
        }
        catch { }
        string? id = null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            // A failed request, a body that isn't JSON, or one without "id" all leave id null,
            // which selects the clipboard message.
            var resp = http.PostAsync("https://reports.example/api/v1/report", new StringContent(json, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("id", out var i)) id = i.ToString();
        }
        catch { }
        try { Clipboard.SetText(json); } catch { }
        Tell(id != null ? $"测试完成，结果已经发给作者（编号 {id}），谢谢！\n如果键盘灯效没恢复，拔插一次 USB 线。" : "测试完成，但结果没发出去，已经复制到剪贴板，请直接粘贴发给作者。\n如果键盘灯效没恢复，拔插一次 USB 线。");
    }

    /// <summary>
    /// Yes returns true. DefaultDesktopOnly shows the box without an owner window; the call blocks
    /// until it is answered.
    /// </summary>
    private static bool Ask(string q) => MessageBox.Show(q, Name + " 灯光测试", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Yes;
    private static void Tell(string s) => MessageBox.Show(s, Name + " 灯光测试", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

    /// <summary>色相（按圈计，0..1 循环）转成 RGB。</summary>
    private static (byte, byte, byte) Hsv(double h)
    {
        // h is wrapped into [0,1), i picks one of six sectors and f is the position inside it. For
        // example, h = 0.25 gives i = 1, f = 0.5, p = 127, so the result is (127, 255, 0).
        h -= Math.Floor(h); var i = (int)(h * 6) % 6; double f = h * 6 - Math.Floor(h * 6);
        byte p = (byte)(255 * (1 - f)), q = (byte)(255 * f);
        return i switch { 0 => (255, q, 0), 1 => (p, 255, 0), 2 => (0, 255, q), 3 => (0, p, 255), 4 => (q, 0, 255), _ => (255, 0, p) };
    }

    /// <summary>颜色保持：每 100 毫秒重发同一帧，直到 Dispose。</summary>
    private sealed class Hold : IDisposable
    {
        private readonly ManualResetEventSlim stop = new();
        private readonly Thread th;
        public Hold(F87V1.Dev d, Func<int, (byte, byte, byte)> col)
        {
            th = new Thread(() =>
            {
                // Send errors are swallowed so the loop keeps going; the thread is a background
                // thread so it cannot keep the process alive.
                while (!stop.IsSet) { try { lock (d) F87Test.V1Frame(d, col); } catch { } Thread.Sleep(100); }
            }) { IsBackground = true };
            th.Start();
        }
        public void Dispose() { stop.Set(); th.Join(500); }
    }
}
