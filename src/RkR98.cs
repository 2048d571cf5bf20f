/*
 * Drives the RK R98 wired keyboard's per-key lighting at a 33 ms frame period. RkR98 finds the
 * control interface by feature length and usage, and confirms the model with a PSD query. That
 * verdict is cached per interface path. RkR98Link opens lazily on the first Send and repeats the
 * PSD check before any colour is written. It then packs each frame and skips unchanged frames for
 * up to 200 ms. Any exception or slow write stops sending for good.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using F87V1;
using HidSharp;

namespace DeviceBattery;

// RK R98 有线键盘 VID_258A&PID_0143。
internal static class RkR98
{
    public const string Tag = "rk-r98-30"; // 识别灯梯唯一 Tag
    /// <summary>
    /// Returns the first 0x258A/0x0143 interface whose max feature report length is 520 or 521 and
    /// whose descriptor lists usage 0xFF000001; interfaces that throw while inspected are skipped,
    /// and null means none matched.
    /// </summary>
    public static HidDevice Interface()
    {
        // 通过 Feature 长度与 Usage 定位控制接口，禁止硬编码
        // interface。
        foreach (var d in DeviceList.Local.GetHidDevices(0x258A, 0x0143))
            try
            {
                var max = d.GetMaxFeatureReportLength();
                if (max != 520 && max != 521) continue;
                if (d.GetReportDescriptor().DeviceItems.Any(i =>
                        i.Usages.GetAllValues().Contains(0xFF000001u)))
                    return d;
            }
            catch
            {
            }

        return null;
    }

    public static bool Present() // PSD 完整匹配才算在位
    {
        var d = Interface();
        if (d is null) return false;
        var path = d.DevicePath ?? "";
        // When the link under this tag already holds the path, the keyboard counts as present
        // without sending a query.
        if (DevGate.Owner(path) == Tag) return true; // 正在直驱 → 必然在位
        // 10 秒内只问 PSD 一次，结论(含失败)按接口路径缓存。
        lock (probeGate)
        {
            // Example: a probe at t=0 that failed makes every call before t=10 s return false
            // without touching the device.
            if (probes.TryGetValue(path, out var hit) &&
                (DateTime.UtcNow - hit.At).TotalSeconds < 10) return hit.Ok;
            var ok = false;
            try
            {
                using var dev = new Dev(d, null, null);
                // The query runs under the per-path I/O lock object, so it is serialised against
                // other code locking the same path.
                lock (DevGate.Io(path))
                {
                    dev.Set(new byte[] { 0x06, 0x82, 0x01, 0x00, 0x01, 0x00, 0x06, 0x00 });
                    Thread.Sleep(30);
                    ok = RkR98Protocol.Model(dev.Get(0x06));
                }
            }
            catch (Exception e) { Log($"识别失败: {e.Message}"); }

            // Failures are cached as well, so a device that rejects the query is not asked again
            // for 10 seconds.
            probes[path] = (DateTime.UtcNow, ok);
            return ok;
        }
    }

    /// <summary>
    /// Appends to LocalApplicationData\Peldera\lights.log. Every failure, including creating the
    /// folder, is swallowed, so logging never throws.
    /// </summary>
    public static void Log(string s)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Peldera");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n");
        }
        catch
        {
        }
    }
    public static readonly KeySlot[] Keys = CMK87.Load("rk_r98_map.json").Item1;
    public static readonly Board Board = new()
    {
        Id = "rk-r98", Title = "RK R98 · 30fps测试", P = "lights.rk-r98.",
        DeviceTag = "VID_258A&PID_0143",
        Keys = Keys, Leds = 126,
        MakeLink = () => new RkR98Link(),
        Present = Present
    };

    static readonly object probeGate = new();
    static readonly System.Collections.Generic.Dictionary<string, (DateTime At, bool Ok)> probes = new();
}

// 硬件状态独立于 Peldera 播放状态，发送只用软件完整缓存去重，不做只读/live 同步。
sealed class RkR98Link : IFrameLink
{
    readonly object gate = new();
    readonly RkR98Pacer pacer = new();
    readonly Stopwatch stats = Stopwatch.StartNew();
    F87V1.Dev dev;
    int length; // 约520，以 HID GetFeature 长度拆分
    /// <summary>
    /// Nothing in this class clears faulted, so after one failure Send keeps returning false;
    /// verified is set only after a PSD match.
    /// </summary>
    bool faulted, verified;
    int frames, skipped;
    double totalMs, maxMs; // ms
    byte[] previous; // 上一次设备帧
    double lastWrite; // 秒；相同内容超过 200ms 强制补写，刷新健康期望

    public bool SelfPaced => true;
    public int FrameMs => 33; // 33ms→30fps
    public bool Connected => dev != null && verified && !faulted;

    /// <summary>
    /// Returns true at once while a device is held; otherwise it opens, queries PSD and throws on
    /// mismatch, which Send's catch turns into a permanent fault. Pacer and statistics restart only
    /// after a passing check.
    /// </summary>
    bool Open()
    {
        if (dev != null) return true;
        var d = RkR98.Interface();
        if (d == null) return false;
        length = d.GetMaxFeatureReportLength();
        dev = new Dev(d, RkR98.Tag, null);
        // 启动与重连必须先 PSD 后写，禁止盲写颜色。
        dev.Set(new byte[] { 6, 0x82, 1, 0, 1, 0, 6, 0 });
        Thread.Sleep(30);
        if (!RkR98Protocol.Model(dev.Get(6))) throw new Exception("PSD不是030000000053，未发送颜色");
        verified = true;
        pacer.MarkStart();
        stats.Restart();
        frames = skipped = 0;
        totalMs = maxMs = 0;
        RkR98.Log("有线30fps测试已启用，PSD完整匹配，GRB/126槽/不保存；异常后停发，需重启Lumo再试");
        return true;
    }

    /// <summary>
    /// Counts writes and cache skips, and once 10 s have elapsed logs one line and resets. Example:
    /// 300 writes over 10.0 s log actualFPS=30.0.
    /// </summary>
    void Stat(double ms, bool wrote)
    {
        if (wrote) { frames++; totalMs += ms; maxMs = Math.Max(maxMs, ms); } else skipped++;
        if (stats.Elapsed.TotalSeconds < 10) return;
        RkR98.Log(
            $"统计 actualFPS={frames / stats.Elapsed.TotalSeconds:F1} writes={frames} cache={skipped} avgMs={(frames == 0 ? 0 : totalMs / frames):F1} maxMs={maxMs:F1} errors=0");
        frames = skipped = 0;
        totalMs = maxMs = 0;
        stats.Restart();
    }

    public bool Send(byte[] rgb)
    {
        // Pacing waits outside the lock, so Release is not held up by the wait.
        pacer.Pace();
        lock (gate)
        {
            if (faulted) return false; // 异常后停发，防断线重建后一口气追老帧
            Stopwatch sw = null;
            try
            {
                if (!Open()) return false;
                var p = RkR98Protocol.Pack(rgb, length);
                // 相同帧 200ms 内不重发。
                var now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
                // An identical frame is skipped only while under 0.2 s has passed since the last
                // real write; after that it is written again.
                if (previous != null && p.AsSpan().SequenceEqual(previous) && now - lastWrite < 0.2)
                {
                    Stat(0, false);
                    return true;
                }

                sw = Stopwatch.StartNew();
                dev.Set(p);
                var ms = sw.Elapsed.TotalMilliseconds;
                // A write slower than 250 ms is handled like an exception: the device is dropped
                // and sending stops.
                if (ms > 250) throw new Exception($"单帧耗时{ms:F1}ms，停止后续发送");
                // previous and lastWrite change only after a successful write, so a failed frame
                // never becomes the comparison reference.
                previous = p;
                lastWrite = now;
                Stat(ms, true);
                return true;
            }
            catch (Exception e)
            {
                faulted = true;
                verified = false;
                RkR98.Log(
                    $"发送异常，errors=1，lastSendMs={(sw == null ? "n/a" : sw.Elapsed.TotalMilliseconds.ToString("F1"))}，已停发且不自动重试: {e.Message}");
                try { dev?.Dispose(); } catch { }
                dev = null;
                return false;
            }
        }
    }

    public void Release()
    {
        // Cancel runs before taking the gate, so it does not wait behind a Send that holds the
        // lock.
        dev?.Cancel();
        lock (gate)
        {
            try { dev?.Dispose(); } catch { }

            dev = null;
            previous = null; // 重连后第一帧重发
            verified = false; // 重连再过一次 PSD
        }
    }
}
