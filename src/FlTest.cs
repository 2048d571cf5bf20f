/*
 * Runs an interactive light test on a keyboard found by vendor and product ID and collects every
 * observation in one dictionary. Run first reads the current light settings and the stored
 * picture. It then writes several solid colours, asks the user about each one, and asks again
 * after a USB replug. Afterwards it reopens the device, writes the saved picture and settings
 * back, and hands the dictionary to Upload. Upload logs the result, posts it, and copies it to the
 * clipboard. All device traffic goes through Dev, which exchanges 65-byte feature reports through
 * Windows handles.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 腹灵键盘（05AC:024F）灯光测试。
/// 先读出键盘原来的灯效参数和自定义图案，再依次写红、绿、蓝闪、紫色并逐步询问用户，
/// 拔插一次 USB 线后再确认一次，最后把原来的图案和灯效参数写回去，并上报结果。
/// </summary>
internal static class FlTest
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint sec, uint disp, uint flags, nint tmpl);
    [DllImport("hid.dll", SetLastError = true)] private static extern bool HidD_SetFeature(SafeFileHandle h, byte[] buf, int len);
    [DllImport("hid.dll", SetLastError = true)] private static extern bool HidD_GetFeature(SafeFileHandle h, byte[] buf, int len);

    public static HidDevice? Find()
    {
        try
        {
            // 这台机器上可能同时插着蔚蓝（也是 05AC:024F），别量错。所以把 CMK87 和 Sonix 排除掉再找。
            if (CMK87.Find(0x05AC, 0x024F) != null) return null;
            // While either of these other checks finds a device, this method returns null even if
            // a matching keyboard is attached.
            if (KT68.AnySonixPresent()) return null;
            // Only devices that report feature reports of at least 65 bytes are kept. A device
            // whose length query throws is skipped rather than ending the search.
            return DeviceList.Local.GetHidDevices(0x05AC, 0x024F).FirstOrDefault(d =>
            {
                try { return d.GetMaxFeatureReportLength() >= 65; } catch { return false; }
            });
        }
        catch { return null; }
    }

    /// <summary>
    /// Shows the first n bytes as uppercase hex pairs joined by spaces, so [0x0A, 0xFF] becomes "0A
    /// FF". A null buffer shows as a dash.
    /// </summary>
    private static string Hex(byte[]? b, int n = 24) => b == null ? "—" : string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));

    // 把一张图整张灌进去（6×64）
    private static void Pic(Dev d, byte[] rgb, int gapMs)
    {
        // Each picture upload is this header write followed by six 64-byte chunks. The Max/Min
        // bounds zero-pad short input, so a 100-byte rgb sends 64 bytes, then 36 bytes, then four
        // all-zero chunks.
        d.Set([9, 0, 0x80, 0x01]);
        for (int a = 0; a < 6; a++)
        {
            if (gapMs > 0) Thread.Sleep(gapMs);
            var p = new byte[64]; Array.Copy(rgb, a * 64, p, 0, Math.Max(0, Math.Min(64, rgb.Length - a * 64)));
            d.Set(p);
        }
    }
    private static byte[] Solid(byte r, byte g, byte b)
    {
        // 128×3 = 384 bytes, exactly six 64-byte chunks for Pic. Only the first 112 colour entries
        // are filled, so the last 48 bytes stay zero.
        var rgb = new byte[128 * 3];
        for (int i = 0; i < 112; i++) { rgb[i * 3] = r; rgb[i * 3 + 1] = g; rgb[i * 3 + 2] = b; }
        return rgb;
    }
    private static bool Ask(string q, string title = "腹灵灯光测试") =>
        MessageBox.Show(q, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly) == DialogResult.Yes;
    private static void Tell(string s) => MessageBox.Show(s, "腹灵灯光测试", MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);

    public static void Run()
    {
        var rec = new Dictionary<string, object?> { ["page"] = "fl-test", ["v"] = 1, ["peldera"] = Updater.Current };

        var dev = Find();
        if (dev == null)
        {
            Tell("没有找到需要测试的腹灵键盘（05AC:024F，没有实时灯光接口的那种）。请用 USB 线连上再试。");
            return;
        }
        if (!Ask("这个测试会让键盘依次变成红、绿、蓝闪、紫色，中间需要你拔插一次 USB 线，大约 1 分钟。\n\n"
               + "注意：会覆盖键盘里保存的「自定义灯光图片」；测试前会先读出来，结束时写回去，灯效模式也会恢复。\n\n开始吗？")) return;

        // These are declared outside the try so the restore step can still use them after a
        // failure. A null value makes the restore skip that part.
        byte[]? oldLed = null, oldPic = null;
        try
        {
            using (var d = new Dev(dev.DevicePath))
            {
                var e0 = d.Query(0x80); rec["rev"] = Hex(e0);
                oldLed = d.Query(0x84); rec["ledparam"] = Hex(oldLed, 8);
                try
                {
                    // The reply to this query is discarded. The picture comes from the six Get
                    // calls that follow, 6×64 = 384 bytes, the length the restore step requires.
                    d.Query(0x89, 0x00);
                    var buf = new List<byte>();
                    for (int i = 0; i < 6; i++) buf.AddRange(d.Get());
                    oldPic = buf.ToArray();
                    rec["oldPic"] = Hex(oldPic, 48);
                }
                catch (Exception ex) { rec["oldPicErr"] = ex.Message; }

                // 先写一张纯红，再切灯效模式
                Pic(d, Solid(255, 0, 0), 10); Thread.Sleep(30);
                d.Set([4, 0x0C, 0x05, 0x04, 0, 0, 200, 200]);
                rec["red"] = Ask("整块键盘现在是红色吗？（部分键红也算）");
                // A No on the first red question triggers this second check. Both answers are
                // recorded.
                if (!(bool)rec["red"]!) rec["redRetry"] = Ask("再看一下，过两秒有没有变红？");

                // 绿
                Pic(d, Solid(0, 255, 0), 10);
                rec["greenLive"] = Ask("现在变成绿色了吗？");

                // 测帧率：蓝闪 30 帧
                var sw = Stopwatch.StartNew();
                for (int i = 0; i < 30; i++) Pic(d, i % 2 == 0 ? Solid(0, 0, 255) : Solid(0, 0, 0), 2);
                // The timing covers 30 full uploads, each with at least six 2 ms sleeps. If they
                // take 1.5 s, fps = 30 / 1.5 = 20.0.
                var fps = 30.0 / sw.Elapsed.TotalSeconds;
                rec["fps"] = Math.Round(fps, 1);
                rec["blink"] = Ask($"刚才键盘是不是在蓝色和熄灭之间快速闪了一阵？（约 {fps:0} 次/秒）");

                Pic(d, Solid(0xA0, 0x00, 0xFF), 10);
                rec["purple"] = Ask("现在是紫色吗？");
            }

            // The first handle has already been disposed at the end of the using block, so no
            // handle is held open across the unplug.
            Tell("请拔掉键盘的 USB 线，等 3 秒再插回去，然后点「确定」。");
            Thread.Sleep(1500);
            rec["afterReplug"] = Ask("插回后，键盘是紫色吗？\n\n（是 = 紫色还在；否 = 变成了别的颜色或别的灯效）");
        }
        catch (Exception e) { rec["error"] = e.Message; }

        // 还原键盘原来的图案和灯效参数
        try
        {
            // The device is searched for again because the replug may change it. If that search
            // returns null, the path found at the start is used.
            var path = (Find() ?? dev).DevicePath;
            using (var d = new Dev(path))
            {
                if (oldPic != null && oldPic.Length >= 6 * 64) Pic(d, oldPic, 10);
                // Rebuilds an 8-byte write from the saved reply: byte 0 is replaced with 4 and
                // bytes 1–7 are kept, so [q,a,b,c,d,e,f,g,…] becomes [4,a,b,c,d,e,f,g].
                if (oldLed != null && oldLed.Length >= 8) { Thread.Sleep(30); d.Set(oldLed.Skip(1).Take(7).Prepend((byte)4).ToArray()); }
                // This is set only if every restore write succeeded. Otherwise the exception
                // message goes to "restoreErr".
                rec["restored"] = true;
            }
        }
        catch (Exception e) { rec["restoreErr"] = e.Message; }

        Upload(rec);
    }

    private static void Upload(Dictionary<string, object?> R)
    {
        // Each output step below has its own catch, so a failing log write, post or clipboard copy
        // does not stop the others.
        var body = System.Text.Json.JsonSerializer.Serialize(R);
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [腹灵测试] {body}\n");
        }
        catch { }
        // id stays null unless the POST returns JSON with an "id" property. The final message
        // depends on that.
        string? id = null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var res = http.PostAsync("https://reports.example/api/v1/report", content).GetAwaiter().GetResult();
            var text = res.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            var doc = JsonDocument.Parse(text).RootElement;
            if (doc.TryGetProperty("id", out var eid)) id = eid.ToString();
        }
        catch { }
        try { Clipboard.SetText(body); } catch { }

        Tell(id != null ? "测试完成，结果已经发给作者（编号 " + id + "），谢谢！\n键盘灯效已恢复；如果没恢复，拔插一次 USB 线。"
                        : "测试完成，但结果没发出去，已经复制到剪贴板，请直接粘贴发给作者。\n键盘灯效已恢复；如果没恢复，拔插一次 USB 线。");
    }

    private sealed class Dev : IDisposable
    {
        private readonly SafeFileHandle h;
        public Dev(string path)
        {
            // Opens with zero access rights, read/write sharing and open-existing disposition,
            // which is enough for the feature-report calls.
            h = CreateFile(path, 0, 3, 0, 3, 0, 0);
            if (h.IsInvalid) throw new Exception("打不开键盘接口,错误 " + Marshal.GetLastWin32Error());
        }
        public void Set(params byte[] p)
        {
            // Byte 0 of the 65-byte buffer stays zero as the report ID. Up to 64 payload bytes
            // follow it, and any longer payload is cut off.
            var b = new byte[65]; Array.Copy(p, 0, b, 1, Math.Min(64, p.Length));
            if (!HidD_SetFeature(h, b, 65)) throw new Exception($"写 {p[0]:X2} 失败,错误 {Marshal.GetLastWin32Error()}");
        }
        public byte[] Get()
        {
            var b = new byte[65];
            if (!HidD_GetFeature(h, b, 65)) throw new Exception($"读失败,错误 {Marshal.GetLastWin32Error()}");
            // Drops the report ID byte, so callers always get 64 bytes.
            return b.Skip(1).ToArray();
        }
        /// <summary>
        /// Writes the request, waits 10 ms, then reads the reply, so the reply is always read after
        /// the request was sent.
        /// </summary>
        public byte[] Query(params byte[] p) { Set(p); Thread.Sleep(10); return Get(); }
        public void Dispose() => h.Dispose();
    }
}
