using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 键盘灯效接口:进 SDK 模式后按整帧(0x0B)发送每个键的 RGB565 颜色,
/// 释放时发 0x20 回到配置文件灯效。
/// </summary>
internal sealed class WootingLink : IFrameLink, ISpaceSegmentLink
{
    private readonly WootingProto.Model M;
    private HidStream stream;
    private bool v3;
    private bool small;
    private bool started;
    private bool logged;
    private bool loggedFail;
    private bool fullSpace;
    private bool dirty;
    private int rid;
    private int outLen;
    private int featLen;
    private int inLen;
    private int timeouts;
    private byte[] prev;
    private long callAt;
    private int stFrames;
    private int stSkip;
    private double stMax;
    private double stSum;
    private double stGap;
    private long frameAt;
    private const double PaceMs = 33d;
    private const double KeepAliveSec = 0.5;

    public SpaceSegments Space { get; set; }
    public bool RawSpace { get; set; }
    public bool Connected => stream != null;
    public int FrameMs => 10;
    public bool SelfPaced => true;

    private DateTime lastTry = DateTime.MinValue;
    private DateTime lastSent = DateTime.MinValue;
    private readonly HiResWait wait = new HiResWait();
    private readonly object lk = new object();
    private long stAt = Stopwatch.GetTimestamp();

    private static readonly Dictionary<string, DateTime> hintAt = new Dictionary<string, DateTime>();

    public WootingLink(WootingProto.Model m)
    {
        M = m;
    }

    private void Log(string s)
    {
        // Logging failures are swallowed so they never interrupt lighting.
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{M.Id}] {s}\n");
        }
        catch
        {
        }
    }

    private static string Hex(byte[] b, int n)
    {
        if (b != null)
            return string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));
        return "没有回包";
    }

    private byte[] Query(byte cmd, int ms)
    {
        byte[] req = WootingProto.Feature(v3, cmd, featLen);
        byte[] buf = new byte[Math.Max(65, inLen)];
        try
        {
            // 先把残留的输入报文读空
            stream.ReadTimeout = 1;
            // The drain stops after 16 reports or at the first empty or timed-out read, so a
            // steady flow of unrelated reports cannot stall it.
            for (int i = 0; i < 16; i++)
            {
                try
                {
                    if (stream.Read(buf) <= 0) break;
                }
                catch (TimeoutException)
                {
                    break;
                }
            }
            stream.SetFeature(req);
            long t0 = Stopwatch.GetTimestamp();
            // Unrelated input reports are skipped until one carries this command's header. Each
            // read waits only for what is left of ms, and null means no reply came in time.
            while (true)
            {
                double left = ms - Compat.Elapsed(t0).TotalMilliseconds;
                if (left <= 0d) return null;
                stream.ReadTimeout = Math.Max(1, (int)Math.Ceiling(left));
                int n;
                try
                {
                    n = stream.Read(buf);
                }
                catch (TimeoutException)
                {
                    return null;
                }
                int at = WootingProto.ReplyAt(buf.AsSpan(0, n), cmd);
                // The returned array starts at the header, so callers can index from 0.
                if (at >= 0)
                    return buf.Skip(at).Take(n - at).ToArray();
            }
        }
        catch (TimeoutException)
        {
            return null;
        }
    }

    private bool EnsureOpen()
    {
        if (stream != null) return true;
        // Opening is retried at most once a second. loggedFail keeps a repeated failure to one log
        // line until an open succeeds.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1d) return false;
        lastTry = DateTime.UtcNow;

        var found = WootingKb.Find(M);
        if (!found.HasValue)
        {
            if (!loggedFail)
            {
                loggedFail = true;
                Log("找不到配置接口(0xFF55 / 0x1337),要用 USB 线连接");
            }
            return false;
        }
        var (dev, isV3) = found.Value;
        try
        {
            stream = dev.Open();
        }
        catch (Exception ex)
        {
            if (!loggedFail)
            {
                loggedFail = true;
                Log("打开失败:" + ex.Message + "(Wootility 开着?)");
            }
            stream = null;
            return false;
        }
        loggedFail = false;
        v3 = isV3;
        started = false;
        prev = null;
        timeouts = 0;
        stream.WriteTimeout = 200;
        try
        {
            outLen = dev.GetMaxOutputReportLength();
            featLen = dev.GetMaxFeatureReportLength();
            inLen = dev.GetMaxInputReportLength();
        }
        catch
        {
            outLen = featLen = inLen = 0;
        }

        var reports = new List<(int, int)>();
        try
        {
            reports = dev.GetReportDescriptor().OutputReports.Select(r => ((int)r.ReportID, r.Length)).ToList();
        }
        catch
        {
        }

        if (v3)
        {
            rid = WootingProto.PickV3(reports).Item1;
            // If the descriptor could not be read but the output length fits a frame, report 5 is
            // assumed.
            if (rid < 0 && outLen - 1 >= WootingProto.Payload) rid = 5;
            small = false;
        }
        else
        {
            rid = 0;
            // v2 falls back to four small reports when the output report cannot carry 256 bytes
            // plus the ID.
            small = outLen < WootingProto.V2Len + 1;
        }

        string name = "?";
        try
        {
            name = dev.GetProductName();
        }
        catch
        {
        }

        string info = $"{WootingProto.Vid:X4}:{dev.ProductID:X4}(模式 {dev.ProductID & 15})「{name}」 接口 0x{(v3 ? WootingProto.PageV3 : WootingProto.PageV2):X4}({(v3 ? "v3" : "v2")}) "
            + $"输出 {outLen} / Feature {featLen} / 输入 {inLen} 字节(含 ID),输出报文 [{string.Join(", ", reports.Select(o => $"{o.Item1}×{o.Item2}"))}],"
            + (v3 ? $"帧用 report {rid}" : (small ? "小包 4×64" : "大包 256"));

        if (v3 ? rid < 0 : outLen < 65)
        {
            Log(info + ":输出报文放不下一帧,不开始");
            Drop();
            // Setting lastTry 9 seconds ahead, together with the one-second check, puts the next
            // attempt about 10 seconds away.
            lastTry = DateTime.UtcNow.AddSeconds(9d);
            return false;
        }

        try
        {
            byte[] ver = Query(WootingProto.CmdVersion, 600);
            byte[] cfg = Query(WootingProto.CmdDevCfg, 600);
            // Full space addressing needs a config reply with status 0x88 and a layout of 0, 1, 3
            // or 4. Two model families count as full in any case.
            bool full = cfg != null && WootingProto.ReplyAt(cfg, WootingProto.CmdDevCfg) == 0 && cfg.Length > 9 && cfg[3] == 0x88;
            if (full)
            {
                int layout = WootingProto.Layout(cfg, 0);
                full = layout is 0 or 1 or 3 or 4;
            }
            fullSpace = full || M.Id == "wooting-80heplus" || M.Id.StartsWith("wooting-60hev2");

            // The details are logged once per instance, and again whenever the version query got
            // no reply.
            if (!logged || ver == null)
            {
                logged = true;
                int layout = cfg == null ? -1 : WootingProto.Layout(cfg, 0);
                Log(info);
                string layoutName = layout switch
                {
                    0 => "ANSI",
                    1 => "ISO",
                    2 => "JIS",
                    -1 => "?",
                    _ => layout.ToString()
                };
                Log($"版本回包 {Hex(ver, 12)}(固件 {(ver == null ? "?" : WootingProto.Version(ver, 0))},状态 {(ver != null && ver.Length > 3 ? ver[3].ToString("X2") : "?")}),"
                    + $"设备配置 {Hex(cfg, 16)}(布局 {layoutName})");
                if (layout == 1)
                    Log("ISO 布局:键位表按 ANSI 画,ISO 多出的两个键(# 和左 Shift 旁的 \\)暂时不亮,可以用灯位校准补");
            }
        }
        catch (Exception ex)
        {
            Log("读版本出错:" + ex.Message + ",断开重连");
            Drop();
            return false;
        }
        return true;
    }

    private void Drop()
    {
        try
        {
            stream?.Dispose();
        }
        catch
        {
        }
        // Clearing prev makes the first frame after a reopen go out even when it is unchanged.
        stream = null;
        started = false;
        prev = null;
    }

    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            // Calls are spaced at least 33 ms apart, about 30 per second, whatever FrameMs
            // reports. Pacing runs before the open attempt, so failing opens are paced too.
            if (callAt != 0L)
            {
                double since = Compat.Elapsed(callAt).TotalMilliseconds;
                if (since < PaceMs) wait.Ms(PaceMs - since);
            }
            callAt = Stopwatch.GetTimestamp();
            if (!EnsureOpen()) return false;

            try
            {
                // Every open and every Drop clear started, so init (0x21) is sent again after each
                // reconnect.
                if (!started)
                {
                    byte[] reply = Query(WootingProto.CmdInit, 300);
                    Log("0x21 进 SDK 模式,回包 " + Hex(reply, 6));
                    started = true;
                    BrightHint(M.Id);
                }

                if (Space != null && !fullSpace && !RawSpace)
                {
                    // The caller's buffer is cloned before the primary space cell's colour is
                    // copied into each slot.
                    rgb = (byte[])rgb.Clone();
                    foreach (int slot in Space.Slots)
                        Array.Copy(rgb, Space.Primary * 3, rgb, slot * 3, 3);
                }

                byte[][] packets = WootingProto.Packets(v3, small, rid, outLen, rgb);
                // Only the first packet is compared. In small mode prev stays null, so every frame
                // is sent.
                if (prev != null && packets[0].AsSpan().SequenceEqual(prev))
                {
                    // 画面没变,只在保活间隔内跳过
                    if ((DateTime.UtcNow - lastSent).TotalSeconds < KeepAliveSec)
                    {
                        stSkip++;
                        return true;
                    }
                }

                if (frameAt != 0L)
                {
                    double gap = Compat.Elapsed(frameAt).TotalMilliseconds;
                    if (gap > stGap) stGap = gap;
                }
                frameAt = Stopwatch.GetTimestamp();

                foreach (byte[] packet in packets)
                {
                    try
                    {
                        stream.Write(packet);
                        timeouts = 0;
                    }
                    catch (TimeoutException)
                    {
                        if (++timeouts >= 3)
                        {
                            Log("连续 3 次写超时,断开重连");
                            Drop();
                            return false;
                        }
                        // A single timeout abandons the rest of this frame and clears prev, so the
                        // next call resends it in full. Any successful write resets timeouts, so
                        // only three in a row drop the link.
                        prev = null;
                        return true;
                    }
                }
                prev = small ? null : packets[0];
                lastSent = DateTime.UtcNow;
                // dirty records that the keyboard has shown host frames, so Release hands lighting
                // back even after the stream was lost.
                dirty = true;

                double took = Compat.Elapsed(frameAt).TotalMilliseconds;
                stFrames++;
                stSum += took;
                stMax = Math.Max(stMax, took);
                double secs = Compat.Elapsed(stAt).TotalSeconds;
                // The statistics are logged and reset every 10 seconds.
                if (secs >= 10d)
                {
                    Log($"{secs:0} 秒 {stFrames} 帧({stFrames / secs:0.0} 帧/秒),写一帧平均 {(stFrames > 0 ? stSum / stFrames : 0d):0.0} ms 最慢 {stMax:0.0} ms,画面没变跳过 {stSkip},最长帧间隔 {stGap:0} ms");
                    stSkip = stFrames = 0;
                    stMax = stSum = stGap = 0d;
                    stAt = Stopwatch.GetTimestamp();
                }
                return true;
            }
            catch (Exception ex)
            {
                Log("发送失败:" + ex.Message + ",断开重连");
                Drop();
                return false;
            }
        }
    }

    private static void BrightHint(string id)
    {
        lock (hintAt)
        {
            // The hint shows at most once per 30 minutes per model id. The table is static, so
            // this holds across all links.
            if (hintAt.TryGetValue(id, out DateTime at) && (DateTime.UtcNow - at).TotalMinutes < 30d)
                return;
            hintAt[id] = DateTime.UtcNow;
        }
        Eweadn.Note = new string[]
        {
            L10n.L("灯效偏暗？键盘自己的 RGB 亮度也会叠加上去"),
            L10n.L("在 Wootility 把亮度调到 100%（开过超光速 / Tachyon 会被限到 70%，关掉后要手动调回），调完关掉 Wootility")
        };
        Eweadn.NoteBoard = id;
        Eweadn.NoteUntil = DateTime.UtcNow.AddSeconds(12d);
    }

    public void Release()
    {
        lock (lk)
        {
            if (stream != null && started)
            {
                try
                {
                    byte[] reply = Query(WootingProto.CmdResetAll, 300);
                    // A reply counts as acknowledged only when byte 3 is 0x88. Otherwise the reset
                    // goes out once more with a longer wait.
                    if (reply == null || reply.Length < 4 || reply[3] != 0x88)
                    {
                        Log("0x20 回包 " + Hex(reply, 6) + ",再发一次");
                        reply = Query(WootingProto.CmdResetAll, 500);
                    }
                    Log("0x20 回到配置文件灯效,回包 " + Hex(reply, 6));
                    dirty = false;
                }
                catch (Exception ex)
                {
                    Log("0x20 失败:" + ex.Message);
                }
            }
            else if (dirty)
            {
                // The stream was lost after frames were sent, so a short-lived handle is opened
                // just to send the reset, and no reply is read.
                Drop();
                try
                {
                    var found = WootingKb.Find(M);
                    if (found.HasValue)
                    {
                        var (dev, isV3) = found.Value;
                        int len = featLen;
                        try
                        {
                            len = dev.GetMaxFeatureReportLength();
                        }
                        catch
                        {
                        }
                        using (HidStream s = dev.Open())
                        {
                            s.SetFeature(WootingProto.Feature(isV3, WootingProto.CmdResetAll, len));
                            Log("接口之前断开过,重开补发 0x20 回到配置文件灯效");
                            dirty = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("补发 0x20 失败:" + ex.Message);
                }
            }
            // The link always ends closed, whichever path ran.
            Drop();
        }
    }
}

internal static class WootingProto
{
    public const int Vid = 0x31E3;
    public const int PageV3 = 0xFF55;
    public const int PageV2 = 0x1337;
    public const int Rows = 6;
    public const int Cols = 21;
    public const int Cells = 126;
    public const int Payload = 255;
    public const int V2Len = 256;
    public const int SmallLen = 64;
    public const int SmallCount = 4;
    public const byte Magic2 = 0xDA;
    public const byte CmdFrame = 0x0B;
    public const byte CmdVersion = 0x01;
    public const byte CmdDevCfg = 0x13;
    public const byte CmdInit = 0x21;
    public const byte CmdResetAll = 0x20;

    public static readonly byte[] AllowedFeature = new byte[] { CmdVersion, CmdDevCfg, CmdInit, CmdResetAll };

    public static readonly Model[] Models = new Model[]
    {
        new Model(0x1300, "wooting-60he", "60HE", "60he", "wooting_60he_map.json", 21),
        new Model(0x1310, "wooting-60he-arm", "60HE", "60he", "wooting_60he_map.json", 21),
        new Model(0x1320, "wooting-60heplus", "60HE+", "60heplus", "wooting_60he_map.json", 21),
        new Model(0x1340, "wooting-60hev2", "60HE V2", "60hev2", "wooting_60he_map.json", 21),
        new Model(0x1400, "wooting-80he", "80HE", "80he", "wooting_80he_map.json", 0),
        new Model(0x1410, "wooting-80heplus", "80HE+", "80heplus", "wooting_80heplus_map.json", 0),
        new Model(0x1220, "wooting-twohe", "Two HE", "twohe", "wooting_twohe_map.json", 0),
        new Model(0x1230, "wooting-twohe-arm", "Two HE", "twohe", "wooting_twohe_map.json", 0),
        new Model(0x1200, "wooting-two", "Two", "two", "wooting_twohe_map.json", 0),
        new Model(0x1210, "wooting-twole", "Two LE", "twole", "wooting_twohe_map.json", 0)
    };

    public sealed record Model(int Base, string Id, string Title, string Group, string Map, int Esc);

    public static Model ModelOf(int pid)
    {
        // The low four bits of the product ID are masked off, and they are logged as the mode, so
        // every variant of a base ID maps to the same model.
        return Models.FirstOrDefault(m => m.Base == (pid & 0xFFF0));
    }

    public static bool FeatureAllowed(byte cmd)
    {
        return Array.IndexOf(AllowedFeature, cmd) >= 0;
    }

    public static byte[] Feature(bool v3, byte cmd, int featLen)
    {
        // A command outside the whitelist throws before any buffer is built, so only version,
        // config, init and reset can go out as features.
        if (!FeatureAllowed(cmd))
            throw new InvalidOperationException($"Wooting:拒绝发送 Feature 0x{cmd:X2}(不在白名单)");
        // Byte 0 is the report ID, 1 for v3 and 0 for v2. The buffer is never shorter than 8
        // bytes, even when the feature length is unknown and 0.
        byte[] b = new byte[Math.Max(8, featLen)];
        b[0] = (byte)(v3 ? 1 : 0);
        b[1] = (byte)(v3 ? 0xD1 : 0xD0);
        b[2] = Magic2;
        b[3] = cmd;
        return b;
    }

    private static int Q5(byte v)
    {
        return (int)Math.Round(v * 31 / 255d, MidpointRounding.AwayFromZero);
    }

    private static int Q6(byte v)
    {
        return (int)Math.Round(v * 63 / 255d, MidpointRounding.AwayFromZero);
    }

    public static ushort Rgb565(byte r, byte g, byte b)
    {
        int max = Math.Max(r, Math.Max(g, b));
        // Bright colours use plain 5-6-5 rounding; e.g. 255 gives 31 and 63, and 128 gives 16 and
        // 32.
        if (max >= 128)
            return (ushort)(Q5(r) << 11 | Q6(g) << 5 | Q5(b));

        // 暗色:量化后色相偏得太多就干脆关掉
        int qr = Q5(r);
        int qg = Q5(g);
        int qb = Q5(b);
        int qmax = Math.Max(qr, Math.Max(qg, qb));
        if (qmax == 0) return 0;

        Span<int> quant = stackalloc int[] { qr, qg, qb };
        Span<int> src = stackalloc int[] { r, g, b };
        for (int i = 0; i < 3; i++)
        {
            double k = (double)src[i] / max;
            if (Math.Abs(k - (double)quant[i] / qmax) > 0.25) return 0;
            // With a quantised peak of 1 or 2, a channel between 15% and 85% of the peak cannot be
            // kept in proportion, so the pixel goes off; e.g. (20,10,0) quantises to 2,1,0 and
            // returns 0.
            if (qmax < 3 && k > 0.15 && k < 0.85) return 0;
        }
        // Green takes the 5-bit value doubled into its 6-bit field, so all three channels share
        // one scale and the hue holds; e.g. (100,100,0) becomes 12, 24, 0.
        return (ushort)(qr << 11 | qg * 2 << 5 | qb);
    }

    public static byte[] Body(bool v3, Span<byte> rgb)
    {
        byte[] a = new byte[V2Len];
        a[0] = (byte)(v3 ? 0xD1 : 0xD0);
        a[1] = Magic2;
        a[2] = CmdFrame;
        // Each cell is written low byte first from offset 3, and 126 cells end at byte 254. A cell
        // without three rgb bytes stays off.
        for (int i = 0; i < Cells; i++)
        {
            int c = i * 3;
            ushort color = c + 2 < rgb.Length ? Rgb565(rgb[c], rgb[c + 1], rgb[c + 2]) : (ushort)0;
            a[3 + i * 2] = (byte)color;
            a[4 + i * 2] = (byte)(color >> 8);
        }
        return a;
    }

    public static byte[][] Packets(bool v3, bool small, int rid, int outLen, Span<byte> rgb)
    {
        byte[] body = Body(v3, rgb);
        byte[][] packets;
        if (v3 || !small)
        {
            if (outLen < V2Len)
                throw new InvalidOperationException($"Wooting:输出报文 {outLen} 字节放不下一帧");
            byte[] p = new byte[outLen];
            p[0] = (byte)(v3 ? rid : 0);
            // Body byte 255 is always zero, so a 256-byte report, which holds 255 body bytes after
            // the ID, loses nothing.
            Array.Copy(body, 0, p, 1, Math.Min(body.Length, outLen - 1));
            packets = new byte[][] { p };
        }
        else
        {
            if (outLen < SmallLen + 1)
                throw new InvalidOperationException($"Wooting:输出报文 {outLen} 字节放不下 64 字节小包");
            packets = new byte[SmallCount][];
            for (int i = 0; i < SmallCount; i++)
            {
                byte[] p = new byte[outLen];
                // Small mode splits the 256-byte body into four 64-byte reports with report ID 0,
                // and only the first one carries the header.
                Array.Copy(body, i * SmallLen, p, 1, SmallLen);
                packets[i] = p;
            }
        }
        CheckFrame(v3, packets);
        return packets;
    }

    public static void CheckFrame(bool v3, byte[][] pk)
    {
        // Only the first packet is checked, which in small mode is the one that holds the header.
        if (pk.Length == 0 || pk[0].Length < 4)
            throw new InvalidOperationException("Wooting:空帧");
        byte[] a = pk[0];
        if (a[1] != (v3 ? 0xD1 : 0xD0) || a[2] != Magic2 || a[3] != CmdFrame)
            throw new InvalidOperationException($"Wooting:拒绝发送 Output {a[1]:X2} {a[2]:X2} {a[3]:X2}(只允许 0B 整帧)");
        if (v3 && a[0] == 0)
            throw new InvalidOperationException("Wooting:v3 帧的 report ID 不能是 0");
    }

    public static (int, int) PickV3(IEnumerable<(int, int)> reports)
    {
        List<(int, int)> fit = reports.Where(r => r.Item1 != 0 && r.Item2 - 1 >= Payload).ToList();
        // Report 5 is preferred. Otherwise the smallest non-zero report that holds the 255-byte
        // payload plus its ID byte is used.
        if (fit.Count == 0) return (-1, 0);
        (int, int) five = fit.FirstOrDefault(r => r.Item1 == 5);
        if (five.Item1 != 5)
            return fit.OrderBy(r => r.Item2).First();
        return five;
    }

    public static int ReplyAt(Span<byte> r, byte cmd)
    {
        // The header may sit at offset 0 or 1, depending on whether the read buffer includes the
        // report ID byte.
        for (int i = 0; i <= 1 && i + 3 <= r.Length; i++)
        {
            if ((r[i] == 0xD0 || r[i] == 0xD1) && r[i + 1] == Magic2 && r[i + 2] == cmd)
                return i;
        }
        return -1;
    }

    public static string Version(Span<byte> r, int at)
    {
        if (r.Length <= at + 8) return "?";
        return $"{r[at + 6]}.{r[at + 7]}.{r[at + 8]}";
    }

    public static int Layout(Span<byte> r, int at)
    {
        if (r.Length <= at + 9) return -1;
        return r[at + 9];
    }
}
