/*
 * Drives per-key RGB lighting on Wooting keyboards over HID, and registers a ZH980 board.
 * WootingKb finds a keyboard's configuration interface and builds one Board per model, whose
 * MakeLink creates a WootingLink. WootingLink works in this order: it opens the stream, reads
 * version and config through Feature reports, switches the keyboard into SDK mode on the first
 * Send, then writes colour frames. Unchanged frames are skipped, except for a keep-alive every
 * half second, and Release asks the keyboard to return to its profile effects. WootingProto holds
 * the hardware-free packet building and checks, and Zh980Sonix matches its device by product name.
 */
using HidSharp;
using System.Diagnostics;
using System.Windows.Forms;

namespace DeviceBattery;

// 键盘:序(Wooting)和拾壹(Zuohe)。
static class WootingKb
{
    // 先找 0xFF55 的 v3 配置口,找不到再退回 0x1337 的 v2 口
    public static (HidSharp.HidDevice d, bool v3)? Find(WootingProto.Model m)
    {
        (HidSharp.HidDevice d, bool v3)? io = null;
        try
        {
            // Each interface that throws while being inspected is skipped. If enumeration itself
            // throws, whatever was found so far is returned (null or a v2 hit).
            foreach (var d in DeviceList.Local.GetHidDevices(WootingProto.Vid))
            try
            {
                // Masks off the low mode nibble, so PID 0x1402 matches a model with Base 0x1400.
                if ((d.ProductID & 0xFFF0) != m.Base) continue;
                int p = Page(d);
                // A v3 interface wins at once. Only the first v2 interface is remembered, as a
                // fallback in case no v3 interface shows up.
                if (p == WootingProto.PageV3) return (d, true);
                if (p == WootingProto.PageV2 && io == null) io = (d, false);
            }
            catch
            {
            }
        }
        catch
        {
        }
        return io;
    }
    /// <summary>
    /// Usages are 32-bit values with the usage page in the upper 16 bits, so 0xFF550001 &gt;&gt; 16
    /// gives 0xFF55. Returns the first matching config page, or -1.
    /// </summary>
    static int Page(HidDevice d)
    {
        foreach (var it in d.GetReportDescriptor().DeviceItems)
        foreach (uint u in it.Usages.GetAllValues())
        {
            int page = (int)(u >> 16);
            if (page == WootingProto.PageV3 || page == WootingProto.PageV2) return page;
        }
        return -1;
    }
    public static bool Present(WootingProto.Model m)
    {
        try { return Find(m) != null; } catch { return false; }
    }

    /// <summary>
    /// The unit map is loaded once per model during static initialisation. DeviceTag keeps only
    /// three PID hex digits (0x1400 &gt;&gt; 4 gives "140"), so the tag matches every mode of that
    /// model. MakeLink wraps the link in ExtraLink only when the map's third element is non-empty.
    /// </summary>
    public static readonly Board[] Boards = WootingProto.Models.Select(m =>
    {
        var tab = UnitMap.Load(m.Map);
        return new Board
        {
            Id = m.Id,
            Title = m.Title,
            P = "lights.wooting-" + m.Group + ".",
            DeviceTag = $"VID_{WootingProto.Vid:X4}&PID_{m.Base >> 4:X3}",
            Keys = tab.Item1,
            Leds = WootingProto.Cells,
            MakeLink = () => tab.Item3.Length == 0 ? new WootingLink(m) : new ExtraLink(new WootingLink(m), tab.Item3),
            Present = () => Present(m),
        };
    }).ToArray();
}
sealed class WootingLink : IFrameLink
{
    /// <summary>
    /// Connected is true only between a successful open and the next Drop.
    /// </summary>
    public bool Connected => stream != null;
    public int FrameMs => 10;
    public bool SelfPaced => true;
    /// <summary>
    /// Send spaces its calls at least 33 ms apart, which is about 30 frames per second.
    /// </summary>
    const double PaceMs = 33;
    const double KeepAliveSec = 0.5;
    readonly WootingProto.Model M;
    HidSharp.HidStream? stream;
    /// <summary>
    /// started marks that SDK mode was entered on the current stream. logged and loggedFail limit
    /// how often diagnostics are written.
    /// </summary>
    bool v3, small, started, logged, loggedFail;
    /// <summary>
    /// outLen, featLen and inLen are maximum report lengths that include the report ID byte.
    /// timeouts counts consecutive write timeouts.
    /// </summary>
    int rid, outLen, featLen, inLen, timeouts;
    /// <summary>
    /// prev is the last first packet that was fully sent, used to detect unchanged frames. null
    /// forces the next frame out.
    /// </summary>
    byte[]? prev;
    DateTime lastTry = DateTime.MinValue, lastSent = DateTime.MinValue;
    long callAt;
    /// <summary>
    /// stFrames, stSkip, stMax, stSum and stGap are statistics gathered over a window of about 10
    /// seconds that starts at stAt.
    /// </summary>
    int stFrames, stSkip;
    double stMax, stSum, stGap;
    long frameAt;
    long stAt = Stopwatch.GetTimestamp();
    readonly HiResWait wait = new();
    /// <summary>
    /// lk serialises Send and Release, so the stream is never written and disposed at the same
    /// time.
    /// </summary>
    readonly object lk = new();
    public WootingLink(WootingProto.Model m) => M = m;
    /// <summary>
    /// Any exception while logging is swallowed, so a logging failure cannot interrupt sending.
    /// </summary>
    void Log(string s)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{M.Id}] {s}\n");
        }
        catch { }
    }
    static string Hex(byte[]? b, int n) => b == null ? "没有回包" : string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));
    // cmd 把自己的回包扫出来:同一个接口上还可能有别的回报插进来
    byte[]? Query(byte cmd, int ms)
    {
        // Feature throws for any command outside the whitelist. The read buffer is at least 65
        // bytes.
        var q = WootingProto.Feature(v3, cmd, featLen);
        var buf = new byte[Math.Max(65, inLen)];
        try
        {
            stream!.ReadTimeout = 1;
            // Drains up to 16 pending input reports with a 1 ms timeout, so a stale reply is not
            // taken for this command's answer.
            for (int i = 0; i < 16; i++) try { if (stream.Read(buf) <= 0) break; } catch (TimeoutException) { break; }
            stream.SetFeature(q);
            long t0 = Stopwatch.GetTimestamp();
            for (; ; )
            {
                // Each read timeout is the time left before the deadline, rounded up, with a
                // minimum of 1 ms. Once the deadline passes the method gives up with null.
                double left = ms - Compat.Elapsed(t0).TotalMilliseconds;
                if (left <= 0) return null;
                stream.ReadTimeout = Math.Max(1, (int)Math.Ceiling(left));
                int n;
                try { n = stream.Read(buf); }
                catch (TimeoutException) { return null; }
                // Unrelated reports are skipped. The returned array starts at the magic byte: a
                // match at index 1 of a 65-byte read returns 64 bytes.
                int at = WootingProto.ReplyAt(buf.AsSpan(0, n), cmd);
                if (at < 0) continue;
                return buf.Skip(at).Take(n - at).ToArray();
            }
        }
        catch (TimeoutException) { return null; }
    }
    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Reopen attempts are throttled to one per second. The failure message is logged once
        // until a successful open clears loggedFail.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        var hit = WootingKb.Find(M);
        if (hit == null)
        {
            if (!loggedFail) { loggedFail = true; Log("找不到配置接口(0xFF55 / 0x1337),要用 USB 线连接"); }
            return false;
        }
        var (d, is3) = ((HidSharp.HidDevice, bool))hit;
        try { stream = d.Open(); }
        catch (Exception e)
        {
            if (!loggedFail) { loggedFail = true; Log("打开失败:" + e.Message + "(Wootility 开着?)"); }
            stream = null; return false;
        }
        loggedFail = false;
        v3 = is3;
        // Resets the per-connection state, so SDK init runs again and the first frame is always
        // sent on a new stream.
        started = false; prev = null; timeouts = 0;
        stream.WriteTimeout = 200;
        // If the lengths cannot be read they become 0, which makes the check below refuse to
        // start.
        try { outLen = d.GetMaxOutputReportLength(); featLen = d.GetMaxFeatureReportLength(); inLen = d.GetMaxInputReportLength(); }
        catch { outLen = featLen = inLen = 0; }
        var ids = new List<(int, int)>();
        try { ids = d.GetReportDescriptor().OutputReports.Select(r => ((int)r.ReportID, r.Length)).ToList(); } catch { }
        if (v3)
        {
            rid = WootingProto.PickV3(ids).rid;
            // Example: an empty report list with outLen 256 gives 256 - 1 >= 255, so report ID 5
            // is assumed.
            if (rid < 0 && outLen - 1 >= WootingProto.Payload) rid = 5;  // 列表解析失败时按整块输出口猜
        }
        else rid = 0;
        // v2 frames need 256 payload bytes plus the report ID. Shorter output reports switch to
        // four 64-byte packets.
        small = !v3 && outLen < 257;
        string desc = "?";
        try { desc = d.GetProductName(); } catch { }
        string head = $"协议 {WootingProto.Vid:X4}:{d.ProductID:X4}(模式 {d.ProductID & 15})「{desc}」 接口 0x{(v3 ? WootingProto.PageV3 : WootingProto.PageV2):X4}({(v3 ? "v3" : "v2")}) "
            + $"输出 {outLen} / Feature {featLen} / 输入 {inLen} 字节(含 ID),输出报文 [{string.Join(", ", ids.Select(o => $"{o.Item1}×{o.Item2}"))}],";
        string how = v3 ? $"帧用 report {rid}" : (small ? "小包 4×64" : "大包 256");
        string dbg = head + how;
        // v3 needs a usable report ID. v2 needs at least 65 bytes for one small packet.
        if (v3 ? rid < 0 : outLen < 65)
        {
            Log(dbg + ":输出报文放不下一帧,不开始");
            // Setting lastTry 9 s ahead, together with the 1 s throttle, delays the next attempt
            // by about 10 s.
            Drop(); lastTry = DateTime.UtcNow.AddSeconds(9);
            return false;
        }
        try
        {
            // A null reply does not fail the open; only an exception drops the stream. Diagnostics
            // are logged on the first open and on any open where the version query got no reply.
            var r版本 = Query(WootingProto.CmdVersion, 600);
            var r配置 = Query(WootingProto.CmdDevCfg, 600);
            if (!logged || r版本 == null)
            {
                logged = true;
                // The layout byte maps 0 to ANSI, 1 to ISO and 2 to JIS. -1 means no config reply.
                int lay = r配置 == null ? -1 : WootingProto.Layout(r配置, 0);
                Log(dbg);
                Log($"版本回包 {Hex(r版本, 12)}(固件 {(r版本 == null ? "?" : WootingProto.Version(r版本, 0))},状态 {(r版本 != null && r版本.Length > 3 ? r版本[3].ToString("X2") : "?")}),"
                  + $"设备配置 {Hex(r配置, 16)}(布局 {(lay == 0 ? "ANSI" : lay == 1 ? "ISO" : lay == 2 ? "JIS" : lay == -1 ? "?" : lay.ToString())})");
                if (lay == 1) Log("ISO 布局:键位表按 ANSI 画,ISO 多出的两个键(# 和左 Shift 旁的 \\)暂时不亮,可以用灯位校准补");
            }
        }
        catch (Exception e) { Log("读版本出错:" + e.Message + ",断开重连"); Drop(); return false; }
        return true;
    }
    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        started = false;
        prev = null;
    }
    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            if (callAt != 0)
            {
                double gap0 = Compat.Elapsed(callAt).TotalMilliseconds;
                // Example: if the previous call was 20 ms ago, this waits 13 ms.
                if (gap0 < PaceMs) wait.Ms(PaceMs - gap0);
            }
            callAt = Stopwatch.GetTimestamp();
            if (!EnsureOpen()) return false;
            try
            {
                if (!started)
                {
                    // Runs once per opened stream. The reply is only logged, not checked.
                    var r = Query(WootingProto.CmdInit, 300);
                    Log("0x21 进 SDK 模式,回包 " + Hex(r, 6));
                    started = true;
                }
                var pk = WootingProto.Packets(v3, small, rid, outLen, rgb);
                // 画面没变就不重复发,隔 KeepAliveSec 再补发一帧
                if (prev != null && pk[0].AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSent).TotalSeconds < KeepAliveSec)
                {
                    // A skipped frame still counts as success for the caller.
                    stSkip++;
                    return true;
                }

                // stGap keeps the longest interval between two frames that were actually written.
                double gap = frameAt == 0 ? 0 : Compat.Elapsed(frameAt).TotalMilliseconds;
                if (gap > stGap) stGap = gap;
                frameAt = Stopwatch.GetTimestamp();
                foreach (var p in pk)
                try
				{
					stream!.Write(p);
					// Any successful packet write resets the consecutive-timeout count.
					timeouts = 0;
				}
				catch (TimeoutException)
				{
					// A timeout abandons the rest of this frame. Below three in a row, the
					// connection is kept and prev is cleared so the next frame is sent in full.
					if (++timeouts >= 3) { Log("连续 3 次写超时,断开重连"); Drop(); return false; }
					prev = null;
					return true;
				}

                // In small mode pk[0] covers only the first 64 body bytes, so comparing it could
                // miss changes. prev stays null and every frame is sent.
                prev = small ? null : pk[0];
                lastSent = DateTime.UtcNow;
                // gap2 is the time spent writing this frame's packets.
                double gap2 = Compat.Elapsed(frameAt).TotalMilliseconds;
                stFrames++; stSum += gap2; stMax = Math.Max(stMax, gap2);
                double s = Compat.Elapsed(stAt).TotalSeconds;
                if (s >= 10)
                {
                    Log($"{s:0} 秒 {stFrames} 帧({stFrames / s:0.0} 帧/秒),写一帧平均 {(stFrames > 0 ? stSum / stFrames : 0):0.0} ms 最慢 {stMax:0.0} ms,画面没变跳过 {stSkip},最长帧间隔 {stGap:0} ms");
                    stFrames = stSkip = 0; stMax = stSum = stGap = 0;
                    stAt = Stopwatch.GetTimestamp();
                }
                return true;
            }
            catch (Exception e) { Log("发送失败:" + e.Message + ",断开重连"); Drop(); return false; }
        }
    }
    public void Release()
    {
        lock (lk)
        {
            // The reset command is sent only if SDK mode was entered. The stream is dropped either
            // way.
            if (stream != null && started)
                try { var r = Query(WootingProto.CmdResetAll, 300); Log("0x20 回到配置文件灯效,回包 " + Hex(r, 6)); }
                catch (Exception e) { Log("0x20 失败:" + e.Message); }
            Drop();
        }
    }
}
// Wooting 官方数据报加 SDK Feature 报的纯逻辑部分,不碰任何硬件,可以单独测。
static class WootingProto
{
    public const int Vid = 0x31e3, PageV3 = 0xFF55, PageV2 = 0x1337;
    /// <summary>
    /// Rows × Cols = 6 × 21 = 126 colour cells.
    /// </summary>
    public const int Rows = 6, Cols = 21, Cells = 126;
    /// <summary>
    /// A full frame needs an output report of at least 256 bytes, counting the report ID.
    /// </summary>
    public const int Payload = 255;
    public const int V2Len = 256, SmallLen = 64, SmallCount = 4;
    public const byte Magic2 = 0xDA, CmdFrame = 0x0B, CmdVersion = 0x01, CmdDevCfg = 0x13;
    public const byte CmdInit = 0x21, CmdResetAll = 0x20;
    public static readonly byte[] AllowedFeature = { CmdVersion, CmdDevCfg, CmdInit, CmdResetAll };

    // PID 尾四位是模式,其余位是机型,按高 12 位归类
    public sealed record Model(int Base, string Id, string Title, string Group, string Map, int Esc);
    public static readonly Model[] Models =
    {
        new(0x1300, "wooting-60he", "60HE", "60he", "wooting_60he_map.json", 21),
        new(0x1310, "wooting-60he-arm", "60HE", "60he", "wooting_60he_map.json", 21),
        new(0x1320, "wooting-60heplus", "60HE+", "60heplus", "wooting_60he_map.json", 21),
        new(0x1340, "wooting-60hev2", "60HE V2", "60hev2", "wooting_60he_map.json", 21),
        new(0x1400, "wooting-80he", "80HE", "80he", "wooting_80he_map.json", 0),
        new(0x1220, "wooting-twohe", "Two HE", "twohe", "wooting_twohe_map.json", 0),
        new(0x1230, "wooting-twohe-arm", "Two HE", "twohe", "wooting_twohe_map.json", 0),
        new(0x1200, "wooting-two", "Two", "two", "wooting_twohe_map.json", 0),
        new(0x1210, "wooting-twole", "Two LE", "twole", "wooting_twohe_map.json", 0)
    };
    /// <summary>
    /// Returns null when no model's Base matches the PID with its mode nibble masked off.
    /// </summary>
    public static Model? ModelOf(int pid) => Models.FirstOrDefault(m => m.Base == (pid & 0xFFF0));
    // 只允许这四条命令
    public static bool FeatureAllowed(byte cmd) => Array.IndexOf(AllowedFeature, cmd) >= 0;
    public static byte[] Feature(bool v3, byte cmd, int featLen)
    {
        if (!FeatureAllowed(cmd)) throw new InvalidOperationException($"Wooting:拒绝发送 Feature 0x{cmd:X2}(不在白名单)");
        // Zero-padded to at least 8 bytes. Byte 0 is the report ID: 1 for v3, 0 for v2.
        var f = new byte[Math.Max(8, featLen)];
        f[0] = (byte)(v3 ? 1 : 0);
        f[1] = (byte)(v3 ? 0xD1 : 0xD0);
        f[2] = Magic2;
        f[3] = cmd;
        return f;
    }
    /// <summary>
    /// Example: (255, 128, 0) gives 0xF800 | 0x0400 | 0 = 0xFC00.
    /// </summary>
    public static ushort Rgb565(byte r, byte g, byte b) => (ushort)(((r & 0xF8) << 8) | ((g & 0xFC) << 3) | (b >> 3));
    public static byte[] Body(bool v3, ReadOnlySpan<byte> rgb)
    {
        // Layout is a 3-byte header, then 126 little-endian RGB565 values at bytes 3 to 254,
        // leaving byte 255 zero. Cells without a full RGB triple stay black.
        var b = new byte[V2Len];
        b[0] = (byte)(v3 ? 0xD1 : 0xD0);
        b[1] = Magic2;
        b[2] = CmdFrame;
        for (int i = 0; i < Cells; i++)
        {
            int p = i * 3;
            ushort c = p + 2 < rgb.Length ? Rgb565(rgb[p], rgb[p + 1], rgb[p + 2]) : (ushort)0;
            b[3 + i * 2] = (byte)c;
            b[4 + i * 2] = (byte)(c >> 8);
        }
        return b;
    }
    // v2 输出口不到 257 字节时拆成 4 个 64 字节小包;rid 是 v3 的 report ID
    public static byte[][] Packets(bool v3, bool small, int rid, int outLen, ReadOnlySpan<byte> rgb)
    {
        var body = Body(v3, rgb);
        byte[][] packets;
        if (v3 || !small)
        {
            // For v3 this length check matches PickV3's rule that len - 1 >= 255.
            if (outLen < V2Len) throw new InvalidOperationException($"Wooting:输出报文 {outLen} 字节放不下一帧");
            var p = new byte[outLen];
            p[0] = (byte)(v3 ? rid : 0x00);
            // The body goes after the report ID byte. If outLen is exactly 256, only the unused
            // last body byte is cut off.
            Array.Copy(body, 0, p, 1, Math.Min(body.Length, outLen - 1));
            packets = new[] { p };
        }
        else
        {
			// Four packets × 64 bytes cover all 256 body bytes. Each packet keeps report ID 0 from
			// the array's default.
			if (outLen < 1 + SmallLen) throw new InvalidOperationException($"Wooting:输出报文 {outLen} 字节放不下 64 字节小包");
            packets = new byte[SmallCount][];
            for (int k = 0; k < SmallCount; k++)
            {
                var p = new byte[outLen];
                Array.Copy(body, k * SmallLen, p, 1, SmallLen);
                packets[k] = p;
            }
        }
        CheckFrame(v3, packets);
        return packets;
    }
    // 只认 D0/D1 DA 0B 整帧
    public static void CheckFrame(bool v3, byte[][] pk)
    {
        // Only the first packet is checked. Its header starts at index 1 because index 0 holds the
        // report ID.
        if (pk.Length == 0 || pk[0].Length < 4) throw new InvalidOperationException("Wooting:空帧");
        var h = pk[0];
        if (h[1] != (v3 ? 0xD1 : 0xD0) || h[2] != Magic2 || h[3] != CmdFrame)
            throw new InvalidOperationException($"Wooting:拒绝发送 Output {h[1]:X2} {h[2]:X2} {h[3]:X2}(只允许 0B 整帧)");
        if (v3 && h[0] == 0) throw new InvalidOperationException("Wooting:v3 帧的 report ID 不能是 0");
    }
    // report ID 非 0 且放得下一整帧的输出口才是整帧用口,优先 report 5,否则取最短的
    public static (int rid, int len) PickV3(IEnumerable<(int rid, int len)> reports)
    {
        var bulk = reports.Where(r => r.rid != 0 && r.len - 1 >= Payload).ToList();
        if (bulk.Count == 0) return (-1, 0);
        var known = bulk.FirstOrDefault(r => r.rid == 5);
        return known.rid == 5 ? known : bulk.OrderBy(r => r.len).First();
    }
    // 回包里预期的 Magic D0/D1 不一定在第一个字节
    public static int ReplyAt(ReadOnlySpan<byte> r, byte cmd)
    {
        // Checks only offsets 0 and 1, which covers replies with or without a leading report ID
        // byte.
        for (int i = 0; i <= 1 && i + 3 <= r.Length; i++)
            if ((r[i] == 0xD0 || r[i] == 0xD1) && r[i + 1] == Magic2 && r[i + 2] == cmd) return i;
        return -1;
    }
    // 0x01 回包 [6..8] 是版本;0x13 回包 [9] 是布局
    public static string Version(ReadOnlySpan<byte> r, int at) =>
        r.Length > at + 8 ? $"{r[at + 6]}.{r[at + 7]}.{r[at + 8]}" : "?";
    /// <summary>
    /// Returns -1 if the reply is too short to hold the layout byte.
    /// </summary>
    public static int Layout(ReadOnlySpan<byte> r, int at) => r.Length > at + 9 ? r[at + 9] : -1;
}
// 拾壹 ZH980:官方 Sonix63HE 协议族实现。
static class Zh980Sonix
{
    public const string Id = "zuohe-zh980-sonix";
    public const string Hint = "ZH980 实验测试：仅有线，先退出原厂驱动及网页测试页；每次短测约 10 秒。会闪或打字异常立即停止；停止不保证恢复原灯效。";
    public static bool IsDevice(HidDevice d)
    {
        // Whitespace is removed and case is ignored, so "Zuohe 980" matches. A null name or any
        // exception means no match.
        try { return string.Concat((d.GetProductName() ?? "").Where(c => !char.IsWhiteSpace(c))).Equals("ZUOHE980", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
    public static HidDevice? Find() => KT68.FindSonix(IsDevice);
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    /// <summary>
    /// The map is loaded once, when the class is first used.
    /// </summary>
    public static readonly (KeySlot[] Keys, int Leds, (int A, int B)[] Extra) Map =
        UnitMap.Load("zuohe_zh980_sonix_map.json");
    public static readonly Board Board = new()
    {
        Id = Id,
        Title = "ZH980 · 实验测试",
        P = "lights.zh980sonix.",
        DeviceTag = "VID_05AC&PID_024F",
        Keys = Map.Keys,
        Leds = 128,
        Present = Present,
        MakeLink = () => new Zh980SonixLink()
    };
}
