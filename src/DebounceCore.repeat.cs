using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HidSharp;
using HidSharp.Reports;
using Microsoft.Win32;
namespace DeviceBattery;


// 达尔优 COOL98(有线)灯光协议 ———— 全是抓包核实的。
// 认设备:VID 9741(0x260D)PID 353(0x0161),Usage 0x0C / 0x01,Feature 报告 64 字节。
//   两个方向都走 SetFeature / GetFeature:首字节恒 0x00(HID Report ID 0),
//   后面 64 字节 = [0] 0x00 [1] size [2] class [3] cmd [4] profile [6..] 数据。
// 只 USB 线能用;2.4G 接收器 / 蓝牙没这个口。
// 达尔优网页驱动 / DareuAutoService 会接管这台设备,用的时候别开着那俩。
// 所有 HID 包发之前都过 DareuProto.Allowed 白名单。
// 停发、系统睡眠、退出前都把打开时读到的原灯效写回一次。
/// <summary>纯函数协议表:组包、写通道白名单、整帧分包、原灯效写回包。</summary>
static class DareuProto
{
    /// <summary>
    /// Leds is Rows × Cols (6 × 18 = 108). Frame reads the RGB buffer as 3 bytes per LED in
    /// row-major order.
    /// </summary>
    public const int Len = 64, Rows = 6, Cols = 18, Leds = 108;
    public const byte Target = 0x00;
    static readonly Dictionary<byte, byte[]> Reads = new()
    {
        [0] = [0x80, 0x82],
        [3] = [0x80, 0x81, 0x82, 0x83],
        [5] = [0x83],
    };
    public static byte[] Pkt(byte cls, byte cmd, byte size, byte prof = 0, params byte[] data)
    {
        var b = new byte[Len];
        b[0] = Target; b[1] = size; b[2] = cls; b[3] = cmd; b[4] = prof;
        for (int i = 0; i < data.Length && 6 + i < Len; i++) b[6 + i] = data[i];
        return b;
    }
    /// <summary>
    /// 写通道白名单:只放 03 04 区片颜色包、和打开时读到的原灯效一模一样的 03 02 写回包,以及 00/03/05 的几个读命令。
    /// 区片包核对区号、行列范围、长度和灯格之后的尾巴全 0。
    /// </summary>
    public static bool Allowed(byte[] p, byte region, byte[]? restore)
    {
        if (p == null || p.Length != Len || p[0] != Target) return false;
        byte cls = p[2], cmd = p[3];
        if (cls == 3 && cmd == 4)                               // 区片 RGB 包 03 04
        {
            // from and to are inclusive columns. With to < from, n would be zero or negative,
            // which the from <= to check rejects.
            int from = p[9], to = p[10], n = to - from + 1;
            // 灯格之后的载荷尾巴必须全 0
            return p[4] == 0 && p[5] == 0 && region != 0 && p[6] == region
                && (p[7] == 1 || p[7] == 0x81) && p[8] < Rows && to < Cols && from <= to && n <= 16
                && p[1] == 6 + 3 * n                            // 长度也得和灯格数对得上
                && System.Linq.Enumerable.Range(11 + 3 * n, Len - (11 + 3 * n)).All(i => p[i] == 0);
        }
        if (cls == 3 && cmd == 2)                                // 写回原颜色/原灯效 ⟸ 必须和打开时读到的一模一样,不自己编
            return restore != null && p.AsSpan().SequenceEqual(restore);
        // A read command may carry data only in p[6] and p[7]. p[5] and everything from p[8] on
        // must be zero.
        if (!Reads.TryGetValue(cls, out var li) || Array.IndexOf(li, cmd) < 0 || p[5] != 0) return false;
        for (int i = 8; i < Len; i++) if (p[i] != 0) return false;
        return true;
    }
    /// <summary>一帧颜色 = 6 × Ceil(18/16) 个 03 04 包(每个只能写一行的连续 16 格)。</summary>
    public static List<byte[]> Frame(byte[]? rgb, byte region)
    {
        var o = new List<byte[]>();
        for (int r = 0; r < Rows; r++)
            for (int c0 = 0; c0 < Cols; c0 += 16)
            {
                int n = Math.Min(16, Cols - c0);
                // The header takes bytes 6..10 and colours start at 11. Size is 6 + 3n, so 54 for
                // a full 16-cell slice and 12 for the last 2 columns.
                var p = Pkt(0x03, 0x04, (byte)(6 + 3 * n), 0, region, 0x01, (byte)r, (byte)c0, (byte)(c0 + n - 1));  // 数据头:区号、01、行、起列、止列
                for (int i = 0; i < n; i++)
                {
                    // For example, row 1 and column 16 give (18 + 16) × 3 = 102.
                    int k = (r * Cols + c0 + i) * 3;
                    // A null or short buffer leaves the remaining cells at zero, which is black.
                    if (rgb != null && rgb.Length >= k + 3)
                    { p[11 + i * 3] = rgb[k]; p[12 + i * 3] = rgb[k + 1]; p[13 + i * 3] = rgb[k + 2]; }
                }
                o.Add(p);
            }
        // Only the final packet of a frame carries 0x81 instead of 0x01. Allowed accepts either
        // value in p[7].
        o[o.Count - 1][7] = 0x81;                               // 整帧最后一包补 81
        return o;
    }
    /// <summary>
    /// A 65-byte buffer still carries the report ID, so it is dropped. Otherwise a leading byte
    /// with low nibble 0 is taken as padding and dropped. A first byte with a nonzero low nibble is
    /// kept, because it is already the status byte.
    /// </summary>
    public static byte[] Strip(byte[] a) => a.Length == 65 ? a[1..] : (a.Length == 0 || (a[0] & 0x0F) != 0 ? a : a[1..]);
    public static byte[]? RestorePacket(byte[]? r, byte region, byte prof)
    {
        if (r == null || r.Length < 11 || (r[0] & 0x0F) != 2 || r[2] != 0x03 || r[3] != 0x82 || r[6] != region) return null;
        // With n ≤ 17, the copied data r[6..11+3n] is at most 56 bytes and ends at offset 62. That
        // fits in the 64-byte packet.
        int n = r[10]; if (n > 17 || r.Length < 11 + 3 * n || r[1] < 5 + 3 * n) return null;
        return Pkt(0x03, 0x02, (byte)(5 + 3 * n), prof, r[6..(11 + 3 * n)]);
    }
    public static string Hex(byte[]? b, int n) => b == null ? "没回包" : string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));
}

static class Dareu
{
    public const int Vid = 0x260D, Pid = 0x0161;
    public const uint Usage = 0x000C_0001;
    public const string Tag = "dareu-cool98", Hint = "只支持 USB 线连接（2.4G 接收器、蓝牙不支持）；先关掉达尔优网页驱动（driver.dareu.com）并退出 DareuAutoService；停止 / 闲置暂停 / 退出 Peldera 时会把原来的灯效原样写回一次；灯位不对请用校准";

    public static HidDevice? Find()
    {
        try
        {
            return HidFind.Find(Vid, Pid, Usage, null, null, d =>
            {
                // 65 is the 64-byte report plus the report ID byte. Device paths containing "bth"
                // are skipped so only the wired interface matches.
                if (d.GetMaxFeatureReportLength() != DareuProto.Len + 1 || (d.DevicePath ?? "").Contains("bth", StringComparison.OrdinalIgnoreCase)) return false;
                return d.GetReportDescriptor().FeatureReports.Any(r => r.ReportID == DareuProto.Target);
            });
        }
        catch { return null; }
    }

    public static readonly (KeySlot[] Keys, int, (int, int)[] Claim) Map = UnitMap.Load("dareu_cool98_map.json");

    public static readonly Board Board = new()
    {
        Id = "dareu-cool98", Title = "达尔优 COOL98（有线）", P = "lights.dareu-cool98.",
        DeviceTag = "VID_260D&PID_0161", Keys = Map.Keys, Leds = DareuProto.Leds,
        MakeLink = () => new DareuLink(),                       // 停发时把原灯效写回去
        Present = () => Find() != null,
    };
}

/// <summary>
/// 达尔优 COOL98(有线)实时灯效:一帧 12 包 03 04 连发、不等回包,固定约 20 帧/秒(画面没变也发)。
/// 停发 / 系统睡眠 / 退出时,若原灯效没被改过,就把打开时读到的原灯效写回一次。
/// </summary>
sealed class DareuLink : IFrameLink
{
    public int FrameMs => 10;
    public bool SelfPaced { get; } = true;                      // Send 自己按 PaceMs 控节奏
    const double PaceMs = 50.0;                                 // 两帧最小间隔:固定约 20 帧/秒
    HidStream? stream; byte[]? restore; bool loggedFail, sentAny;
    byte region, prof = 1;                                      // region = 03 80 读到的灯区;prof = 当前档(05 83),写回包要带
    readonly byte[] wb = new byte[65], rb = new byte[65];
    readonly HiResWait wait = new();
    DateTime lastTry = DateTime.MinValue, failUntil = DateTime.MinValue;
    long callAt, stAt = Stopwatch.GetTimestamp();
    int stFrames, stLines;
    double stMax;
    readonly object lk = new();
    static readonly List<WeakReference<DareuLink>> live = new();

    public bool Connected => stream != null;

    static DareuLink()
    {
        // 系统睡眠前把原灯效写回
        try
        {
            SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode != PowerModes.Suspend) return;
                DareuLink[] links;
                // Links are copied under the lock and released outside it, so HID I/O never runs
                // while live is locked.
                lock (live) links = live.Select(w => w.TryGetTarget(out var d) ? d : null).OfType<DareuLink>().ToArray();
                foreach (var l in links) { try { l.Release(); } catch { } }
            };
        }
        catch { }
    }

    public DareuLink()
    {
        lock (live)
        {
            // Collected links are pruned so the list does not grow.
            live.RemoveAll(w => !w.TryGetTarget(out _));
            live.Add(new WeakReference<DareuLink>(this));
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Release(); } catch { } };
    }

    void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Dareu.Tag}] {s}\n");
        }
        catch { }
    }

    bool Put(byte[] p)
    {
        if (!DareuProto.Allowed(p, region, restore)) { Log("白名单拦下 " + DareuProto.Hex(p, 12) + ",不发"); return false; }
        // Report ID 0 goes in byte 0, then the 64-byte packet, which matches the 65-byte feature
        // length.
        wb[0] = 0;
        Array.Copy(p, 0, wb, 1, DareuProto.Len);
        stream!.SetFeature(wb);
        return true;
    }

    /// <summary>发一个读命令,最多等 20 次拿到对应的回包。</summary>
    byte[]? Q(byte cls, byte cmd, byte size, byte prof = 0, params byte[] data)
    {
        if (!Put(DareuProto.Pkt(cls, cmd, size, prof, data))) return null;
        for (int i = 0; i < 20; i++)
        {
            try
            {
                Array.Clear(rb);
                stream!.GetFeature(rb);
                var r = DareuProto.Strip(rb[1..]);
                // A reply counts only if its status low nibble is 2 and it echoes the class and
                // command that were sent.
                if (r.Length >= 8 && (r[0] & 0x0F) == 2 && r[2] == cls && r[3] == cmd) return r;
            }
            catch (TimeoutException) { }
            Delay.Ms(10);
        }
        return null;
    }

    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        restore = null;
        sentAny = false;
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Open attempts are limited to one per second, and none are made inside a failUntil
        // back-off.
        if (DateTime.UtcNow < failUntil || (DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        try { stream = Dareu.Find()?.Open(); }
        catch (Exception ex) { Log("打开失败:" + ex.Message); stream = null; }
        if (stream == null)
        {
            if (!loggedFail)
            {
                loggedFail = true;
                Log("找不到 / 打不开命令口(260D:0161 0x0C / 0x01 Feature 64;只支持 USB 线,先关达尔优网页驱动、退出 DareuAutoService)");
            }
            return false;
        }
        stream.WriteTimeout = 200;
        stream.ReadTimeout = 200;
        // region and restore feed the whitelist. Zeroing them first means no 03 04 or 03 02 packet
        // passes until the reads succeed.
        region = 0; restore = null; sentAny = false;
        try
        {
            var fw = Q(0, 0x80, 3);
            var cnt = Q(3, 0x80, 1);
            // The count is capped at 48 so the query size n + 2 stays small.
            int n = cnt != null ? Math.Min((int)cnt[6], 48) : 0;
            var list = n > 0 ? Q(3, 0x80, (byte)(n + 2), 0, (byte)n, 0) : null;
            if (list != null && list.Length > 8) region = list[8];
            var attr = region != 0 ? Q(3, 0x81, 1, 0, region) : null;
            var pf = Q(5, 0x83, 1);
            prof = pf != null ? pf[4] : (byte)1;
            var fx = region != 0 ? Q(3, 0x82, 1, prof, region) : null;
            var ver = fw != null ? $"{fw[6]:x2}{fw[7]:x2}{fw[8]:x2}" : "没回包";
            Log($"打开命令口 260D:0161:固件 {ver},灯区 {DareuProto.Hex(list, 12)} 用区 {region},属性 {DareuProto.Hex(attr, 16)},档 {DareuProto.Hex(pf, 8)},灯效 {DareuProto.Hex(fx, 16)}");
            // Frame always builds 6 × 18. A different matrix is refused rather than given colours
            // in the wrong places.
            if (region == 0 || attr == null || attr.Length <= 10 || attr[9] != DareuProto.Rows || attr[10] != DareuProto.Cols)
            {
                Log(region == 0 ? "03 80 灯区列表没回包,不推颜色(达尔优网页驱动 / DareuAutoService 还开着?),10 秒后再试"
                    : attr == null ? "03 81 区属性没回包,不推颜色,10 秒后再试"
                    : "03 81 矩阵不是 6 × 18,不是测过的 COOL98 三模,不推颜色(10 秒后再查)");
                Drop();
                failUntil = DateTime.UtcNow.AddSeconds(10);
                return false;
            }
            restore = DareuProto.RestorePacket(fx, region, prof);
            if (restore == null) Log("03 82 没读到像样的原灯效:停发时不写回(键盘可能停在全黑,按 Fn 切一下灯效或拔插 USB 恢复)");
            loggedFail = false;
            stFrames = stLines = 0;
            stMax = 0;
            stAt = Stopwatch.GetTimestamp();
            Log($"开始推实时灯效:区 {region},固件报 {attr[8]} 帧/秒;一帧 12 包 03 04 连发、不等回包,固定 20 帧/秒(画面没变也发)"
                + (restore != null ? ";停发时写回 " + DareuProto.Hex(restore, 11 + 3 * restore[10]) : ""));
            return true;
        }
        catch (Exception ex)
        {
            Log("读设备信息出错:" + ex.Message);
            Drop();
            failUntil = DateTime.UtcNow.AddSeconds(10);
            return false;
        }
    }

    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            // This waits out whatever is left of the 50 ms since the previous call, so frames go
            // out at about 20 per second. callAt is set before EnsureOpen, so failed attempts are
            // paced too.
            if (callAt != 0)
            {
                double d = Compat.Elapsed(callAt).TotalMilliseconds;
                if (d < PaceMs) wait.Ms(PaceMs - d);
            }
            callAt = Stopwatch.GetTimestamp();
            if (!EnsureOpen()) return false;
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                foreach (var p in DareuProto.Frame(rgb, region))
                {
                    // A packet the whitelist refuses ends the session with a 3-second back-off.
                    if (!Put(p))
                    {
                        Drop();
                        failUntil = DateTime.UtcNow.AddSeconds(3);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Log("发送失败:" + ex.Message + ",3 秒后重连");
                Drop();
                failUntil = DateTime.UtcNow.AddSeconds(3);
                return false;
            }
            sentAny = true;
            // Statistics are logged only for the first three 10-second windows.
            if (stLines < 3)
            {
                stFrames++;
                stMax = Math.Max(stMax, Compat.Elapsed(t0).TotalMilliseconds);
                double sec = Compat.Elapsed(stAt).TotalSeconds;
                if (sec >= 10)
                {
                    Log($"10 秒统计:发了 {stFrames} 帧({stFrames / sec:F1} 帧/秒),一帧最慢 {stMax:F1} ms");
                    stFrames = 0;
                    stMax = 0;
                    stAt = Stopwatch.GetTimestamp();
                    stLines++;
                }
            }
            return true;
        }
    }

    /// <summary>停发:原灯效没被改过才写回,然后关口。</summary>
    public void Release()
    {
        lock (lk)
        {
            // If no frame was ever sent, the lighting was not changed, so nothing is written back.
            if (stream != null && sentAny && restore != null)
            {
                try
                {
                    Delay.Ms(100);
                    var now = DareuProto.RestorePacket(Q(3, 0x82, 1, prof, region), region, prof);
                    // The effect is written back only if the keyboard still reports what it had at
                    // open. A change made in between, such as by Fn, is left alone.
                    if (now != null && now.AsSpan().SequenceEqual(restore))
                        Log(Put(restore) ? "已写回原灯效(03 02 原值)" : "写回原灯效被拦(按 Fn 切一下灯效或拔插 USB 恢复)");
                    else
                        Log("停发前再读 03 82 " + (now == null ? "没回包" : "和打开时不一样(按 Fn 切过灯效?)") + ",不写回");
                }
                catch (Exception ex) { Log("写回原灯效失败:" + ex.Message); }
            }
            // Drop clears restore, so a second Release from sleep and then exit writes nothing.
            Drop();
        }
    }
}

public readonly record struct DbOut(int Vk, int Scan, bool Ext, bool Up);
