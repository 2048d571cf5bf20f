/*
 * Drives the per-key lights of two related keyboard models over a vendor HID interface, encoding
 * each light as hue, saturation and value. The static class holds the model table, builds each
 * Board whose link factory creates an Ex60Link, turns an RGB frame into 5F packets and converts
 * RGB to the firmware's HSV bytes. The link opens the device lazily, reads and keeps the board's
 * custom colors with 5E queries, switches to the custom effect with 6A, then streams frames;
 * Release writes the kept colors back and sends 6B. Every outgoing report passes through one
 * first-byte allow list, and Send and Release serialise on one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>骇石 HACKLITH HUB（EX60）：130 灯 HSV 编码
/// · 使用 VIA 类的 vendor 接口，Usage(Page FF60)=0061（VIA 协议被误用可能把键盘变砖，所以锁死白名单）
/// · 改色前把自定义色读出来存好，0x6A 临时切到自定义灯效，发新色（5F 包，重复帧不发）；释放时把原本的颜色写回去 + 0x6B 切回原灯效</summary>
internal static class Ex60
{
    /// <summary>
    /// Both models share this vendor id; only the product id differs, so Find takes Pid from the
    /// Model rather than from this constant.
    /// </summary>
    public const int Vid = 0xAA96, Pid = 0xAB1F;
    public const int Leds = 130;
    public const uint Usage = 0xFF600061;
    public const string Hint61 = "只支持插线；用前先关掉 MEETKB HUB 网页驱动（hub.meetkb.com）。测试版：上下灯位方向待实测，键位不对请用校准；22 颗氛围灯 Peldera 不控制（保持原来的颜色）；板载灯效是 13 号时进不了软件控灯（不亮），换一个板载灯效再试";
    /// <summary>保险白名单：绝不发这份表里没有的 VIA 命令（典型 VIA id_dynamic_keymap_set_keycode=5，发了落在保存区可能变砖）</summary>
    public static readonly byte[] Allowed = { 0x01, 0xF6, 0x5E, 0x5F, 0x64, 0x6A, 0x6B };
    /// <summary>
    /// Set eight seconds ahead when Start first switches to the custom effect, and reset to
    /// MinValue by Release.
    /// </summary>
    public static DateTime NoteUntil = DateTime.MinValue;   // 软控灯时提醒显示到这个时间为止（首次受控起 8s）
    /// <summary>
    /// Also passed in as the first model's note list.
    /// </summary>
    public static readonly string[] Note = { "颜色亮度跟着键盘自己的亮度设置，建议调到最高", "键盘上调亮度会一起变亮 / 变暗" };

    /// <summary>机型(骇石 / MEETKB)：每种一个 Board</summary>
    public sealed record Model(string Id, string Title, string P, int Pid, int Leds, string MapName, int AltFrom, string Hub, string Tag, string[] Note)
    {
        /// <summary>
        /// Loaded from MapName whenever a Model is constructed, so both static models read their
        /// map while the type initialises.
        /// </summary>
        public readonly (KeySlot[] Keys, int Per, (int Lo, int Hi)[] Extra) Map = UnitMap.Load(MapName);
    }
    /// <summary>骇石 EX60:130 灯</summary>
    public static readonly Model Ex60M = new("ex60", "EX60", "lights.ex60.", 0xAB1F, 130, "ex60_map.json", 65, "骇石 HACKLITH HUB", "ex60",
        Note);
    /// <summary>MEETKB Locus 61 Pro(测试):130 灯</summary>
    public static readonly Model Locus61Pro = new("meetkb-locus61pro", "MEETKB Locus 61 Pro · 测试", "lights.meetkb-locus61pro.", 0xAB1A, 130,
        "meetkb_locus61pro_map.json", 65, "MEETKB HUB", "locus61pro",
        new[] { "颜色亮度跟着键盘自己的亮度设置，建议调到最高", "不亮的话换一个板载灯效再试（13 号灯效进不了软件控灯）" });
    public static readonly Model[] Models = { Ex60M, Locus61Pro };
    /// <summary>
    /// Returns null when no model has the id.
    /// </summary>
    public static Model ModelOf(string id) => Array.Find(Models, m => m.Id == id);
    /// <summary>按机型找灯光接口(默认 EX60)；找不到或出错返回 null</summary>
    public static HidDevice? Find(Model? m = null)
    { try { return HidFind.Find(Vid, (m ?? Ex60M).Pid, Usage, null, null); } catch { return null; } }
    public static bool Present(Model? m = null) => Find(m) != null;
    public static readonly (KeySlot[] Keys, int Per, (int Lo, int Hi)[] Extra) Map = Ex60M.Map;                // 键表 + 每行灯数 + 跨行位
    public static readonly Board Board = MakeBoard(Ex60M);
    public static readonly Board Locus61ProBoard = MakeBoard(Locus61Pro);
    /// <summary>
    /// DeviceTag combines the shared Vid with the model's own Pid as four-digit hex; Present
    /// searches for the device again on each call.
    /// </summary>
    static Board MakeBoard(Model m) => new() { Id = m.Id, Title = m.Title, P = m.P, DeviceTag = $"VID_{Vid:X4}&PID_{m.Pid:X4}", Keys = m.Map.Item1, Leds = m.Leds, MakeLink = () => new Ex60Link(m), Present = () => Present(m) };

    /// <summary>一帧 n × 3：键位(含 Extra 跨行)按渐变；alt 给的话第 <paramref name="altFrom"/> 颗起用 alt（0-based）</summary>
    public static byte[] LedFrame(byte[] rgb, byte[]? alt, int n, (int Lo, int Hi)[] extra, int altFrom)
    { var b = new byte[n * 3]; Array.Copy(rgb, b, Math.Min(rgb.Length, b.Length));
      // The RGB input is copied first, cut to n lights if longer and left zero-padded if shorter;
      // the predicate handed to the fill selects indices at or above altFrom, e.g. from the 66th
      // light when altFrom is 65.
      DualLed.Fill(b, rgb, extra, alt, l => l >= altFrom, true); return b; }

    /// <summary>把灯按每包最多 per 颗切包：5F 起始灯(2 字节) 灯数 H S V…（每包描述一段连续灯，pkts[i] 对应灯 i*per）</summary>
    public static List<byte[]> Packets5F(byte[] leds, int count, int per)
    {
        var pkts = new List<byte[]>();
        // Each packet covers a run starting at b: with 130 lights and per 9 this gives 15 packets,
        // fourteen of 9 lights and a last one of 4 starting at 126.
        for (var b = 0; b < count; b += per)
        {
            var k = Math.Min(per, count - b);
            // Four header bytes plus three HSV bytes per light; 9 lights make 31 bytes, which fits
            // a 33-byte report after its id byte.
            var o = new byte[4 + 3 * k];
            // The start index is split big-endian over two bytes so indices above 255 still fit.
            o[0] = 0x5F; o[1] = (byte)(b >> 8); o[2] = (byte)b; o[3] = (byte)k;
            for (var m = 0; m < k; m++) { var i = b + m; Hsv(leds[i * 3], leds[i * 3 + 1], leds[i * 3 + 2], o, 4 + 3 * m); }
            pkts.Add(o);
        }
        return pkts;
    }

    /// <summary>固件收 HSV：色相 0-255 绕一圈，饱和度 / 亮度 0-255</summary>
    public static void Hsv(byte r8, byte g8, byte b8, byte[] o, int at)
    {
        double r = r8, g = g8, b = b8; var mx = Math.Max(r, Math.Max(g, b)); var df = mx - Math.Min(r, Math.Min(g, b));
        // Hue in sixths: red-dominant wraps through +6 modulo 6, green adds 2, blue adds 4; pure
        // blue (0,0,255) gives 4, scaled below to 170. Grey has df 0 and keeps hue 0.
        double h = 0; if (df > 0) h = mx == r ? ((g - b) / df + 6) % 6 : mx == g ? (b - r) / df + 2 : (r - g) / df + 4;
        o[at] = (byte)(Math.Round(h / 6 * 255, MidpointRounding.AwayFromZero) % 256);
        // Saturation is spread over maximum, e.g. (255,128,0) gives 255; black keeps 0 instead of
        // dividing by zero.
        o[at + 1] = (byte)(mx > 0 ? Math.Min(255, Math.Round(df / mx * 255, MidpointRounding.AwayFromZero)) : 0);
        o[at + 2] = (byte)mx;
    }
}

/// <summary>骇石 EX60 / MEETKB 的灯光接口(vendor FF60:0061)：HSV 自定义色；报文第一字节 ID=0</summary>
internal sealed class Ex60Link : IFrameLink, IDualLedLink
{
    private readonly Ex60.Model m;   // 骇石 EX60 / MEETKB Locus 61 Pro——包协议同族
    public (double, double)? DualDy => (-0.25, 0.25);
    /// <summary>空=主键跟随渐变；设了就从 AltFrom 起用这份颜色</summary>
    public byte[]? AltFrame { get; set; }
    /// <summary>
    /// Defaults used until EnsureOpen reads the real output report length and recomputes per from
    /// it.
    /// </summary>
    private int outLen = 33, per = 9;      // 报文长度(含 ID) / 每包灯数
    private HidStream? stream;
    /// <summary>
    /// Each entry is a start index and that run's HSV bytes as read back; a failed Send keeps it so
    /// Release can still restore the colors.
    /// </summary>
    private List<(int Start, byte[] Data)>? saved;   // 改色前读出的原自定义色
    /// <summary>
    /// music is true once 6A went out on the current stream; lastTry spaces reopen attempts and
    /// failUntil backs off Start after a failed read.
    /// </summary>
    private bool music; private DateTime lastTry = DateTime.MinValue, failUntil = DateTime.MinValue;
    private readonly object lk = new();
    private bool logged;
    /// <summary>
    /// Cleared by Drop and after a fresh Start, so the next frame is always sent.
    /// </summary>
    private byte[]? prevLeds; private DateTime prevAt;   // 与上次发的那一整帧，判重复
    public Ex60Link(Ex60.Model? m = null) => this.m = m ?? Ex60.Ex60M;
    public bool Connected => stream != null;
    public int FrameMs => 30;
    /// <summary>
    /// Logging must never throw into its caller, so every failure is swallowed.
    /// </summary>
    void Log(string s) { try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{m.Tag}] {s}\n"); } catch { } }
    static string Hex(byte[] b, int off, int n) => string.Join(" ", b.Skip(off).Take(n).Select(x => x.ToString("X2")));
    static string Safe(Func<string> f) { try { return f(); } catch { return "?"; } }

    /// <summary>
    /// Byte 0 of the report is the report id 0; payload beyond outLen - 1 bytes is cut and a short
    /// payload is zero-padded.
    /// </summary>
    void Write(params byte[] p)   // 白名单闸门：第一字节不在里面就抛异常不发（别删——误发 VIA 命令可能把键盘变砖）
    { if (p.Length == 0 || Array.IndexOf(Ex60.Allowed, p[0]) < 0) throw new InvalidOperationException($"拒绝发送 0x{(p.Length == 0 ? 0 : p[0]):X2}(不在白名单)"); var b = new byte[outLen]; Array.Copy(p, 0, b, 1, Math.Min(outLen - 1, p.Length)); stream!.Write(b); }
    /// <summary>
    /// Sends p and waits up to 300 ms for an input report whose bytes after the id repeat the first
    /// match bytes of p; n must exceed match so those bytes were really received. Non-matching
    /// replies are skipped; any other failure, including an allow-list rejection, is logged and
    /// yields null.
    /// </summary>
    byte[]? Query(byte[] p, int match = 1)   // 读回:match 个字节须匹配发出去的字节
    {
        try
        {
            Write(p);
            var buf = new byte[Math.Max(65, outLen)];
            var end = DateTime.UtcNow.AddMilliseconds(300);
            // A short read timeout lets the loop recheck the 300 ms deadline instead of blocking.
            stream!.ReadTimeout = 100;
            while (DateTime.UtcNow < end)   // 阻塞读,读超时就继续等
            {
                int n;
                try { n = stream.Read(buf); } catch (TimeoutException) { continue; }
                var match_ = n > match;
                for (var i = 0; match_ && i < match; i++) match_ = buf[1 + i] == p[i];
                if (match_) return buf.Take(n).ToArray();
            }
        }
        catch (Exception e) { Log("查询 " + Hex(p, 0, p.Length) + " 出错:" + e.Message); }
        return null;
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Reopen attempts are at least one second apart, so a missing device is not searched for
        // on every 30 ms frame.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        HidDevice? d = null;
        try { d = Ex60.Find(m); stream = d?.Open(); } catch (Exception e) { Log("打开失败:" + e.Message); stream = null; }
        if (stream == null) return false;
        stream.WriteTimeout = 200;
        // A fresh stream has not received 6A yet, so Send must run Start again.
        music = false;
        try { outLen = d!.GetMaxOutputReportLength(); } catch { outLen = 33; }
        // Payload room minus the 4-byte 5F header, over 3 bytes per light, clamped to 1..9: a
        // 33-byte report gives (33-1-4)/3 = 9, a 65-byte one gives 20, capped to 9.
        per = Math.Max(1, Math.Min(9, (outLen - 1 - 4) / 3));
        // The version (01) and hardware (F6) queries run only on this link's first successful
        // open.
        if (!logged)
        { logged = true; var ver = Query(new byte[] { 0x01 }); var hw = Query(new byte[] { 0xF6 }); Log($"打开灯光接口 {d!.VendorID:X4}:{d.ProductID:X4} 「{Safe(() => d.GetProductName())}」 输出 {outLen} 字节(含 ID)·输入 {Safe(() => d.GetMaxInputReportLength().ToString())} 字节,每包 {per} 灯;" + $"版本 {(ver == null ? "没有回包" : Hex(ver, 0, Math.Min(ver.Length, 16)))} / 硬件 {(hw == null ? "没有回包" : Hex(hw, 0, Math.Min(hw.Length, 24)))}"); }
        return true;
    }
    /// <summary>
    /// Also clears saved; callers that must keep the original colors put it back afterwards, as
    /// Send's error path does.
    /// </summary>
    void Drop() { try { stream?.Dispose(); } catch { } stream = null; saved = null; music = false; prevLeds = null; }

    bool Start()
    {
        // After a failed read Start refuses for 10 seconds.
        if (DateTime.UtcNow < failUntil) return false;
        // Colors saved earlier on this link are kept, so only the effect switch is resent.
        if (saved != null) { Write(0x6A); music = true; return true; }   // 原色已存过，不再重读
        var sv = new List<(int, byte[])>();
        for (var at = 0; at < m.Leds; at += per)
        {
            var k = Math.Min(per, m.Leds - at);
            // The reply must echo the command and both start bytes; r[4] must equal the count and
            // the colors follow from r[5].
            var r = Query(new byte[] { 0x5E, (byte)(at >> 8), (byte)at, (byte)k }, 3);
            // A short or mismatched run aborts before 6A is sent, since those colors could not be
            // written back later.
            if (r == null || r.Length < 5 + 3 * k || r[4] != k) { Log($"读原自定义色失败 @{at}({(r == null ? "没有回包" : Hex(r, 0, Math.Min(r.Length, 8)))}),不开始灯效(没法写回原色)"); failUntil = DateTime.UtcNow.AddSeconds(10); return false; }
            sv.Add((at, r.Skip(5).Take(3 * k).ToArray()));
        }
        saved = sv;
        Log("已存下原自定义色(首包 " + Hex(sv[0].Item2, 0, 27) + ")");
        Write(0x6A); music = true;
        Ex60.NoteUntil = DateTime.UtcNow.AddSeconds(8);
        Log("已切到自定义灯效(6A);若板载当前是 13 号灯效,固件不切,会不亮");
        return true;
    }

    /// <summary>
    /// Returns false without throwing when the device is absent, Start fails or a write throws; on
    /// a write error the stream is dropped but the saved colors are kept.
    /// </summary>
    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            if (!EnsureOpen()) return false;
            try
            {
                // Start runs when no colors are saved or 6A has not been sent on this stream;
                // clearing prevLeds forces the first frame out.
                if (saved == null || !music) { if (!Start()) return false; prevLeds = null; }
                var full = Ex60.LedFrame(rgb, AltFrame, m.Leds, m.Map.Extra, m.AltFrom);
                // After 0.3 s an unchanged frame is sent again, so a still image is refreshed
                // about that often.
                if (prevLeds != null && full.AsSpan().SequenceEqual(prevLeds) && (DateTime.UtcNow - prevAt).TotalSeconds < 0.3) return true;   // 整帧没变 0.3s 内不发；过了窗口重发一次
                prevLeds = null;   // 写一半不算
                foreach (var p in Ex60.Packets5F(full, m.Leds, per)) Write(p);
                prevLeds = full; prevAt = DateTime.UtcNow;   // 整帧全写完才算
                return true;
            }
            catch (Exception e) { Log("发送失败:" + e.Message); var sv = saved; Drop(); saved = sv; return false; }
        }
    }

    public void Release()
    {
        lock (lk)
        {
            Ex60.NoteUntil = DateTime.MinValue;
            if (stream != null)
            {
                // Each saved run goes back as a 5F packet with its original start and c.Length / 3
                // lights, restoring the colors exactly as read.
                if (saved != null) try { foreach (var (at, c) in saved) Write(new byte[] { 0x5F, (byte)(at >> 8), (byte)at, (byte)(c.Length / 3) }.Concat(c).ToArray()); Log("已写回原自定义色"); } catch (Exception e) { Log("写回原自定义色失败:" + e.Message); }
                // 6B is sent only if 6A went out on this stream; a failure is logged and cleanup
                // continues.
                if (music) try { Write(0x6B); Log("已切回原灯效(6B)"); } catch (Exception e) { Log("6B 失败:" + e.Message); }
            }
            // Drop also clears saved, so the next Send reads the colors again.
            Drop();
        }
    }
}
