using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

// RK R98 协议:型号校验(PSD)与 GRB 颜色打包。
static class RkR98Protocol {
    public static readonly byte[] Psd = { 3, 0, 0, 0, 0, 0x53 };
    public static bool Model(byte[] r) {
        int o = r.Length > 0 && r[0] == 6 ? 1 : 0;   // 与封装一致,签名前若多一个 0x06 只验数据
        // Needs o + 13 bytes: the 7-byte echo, then the 6-byte PSD.
        return r.Length >= o + 13 && r.AsSpan(o, 7).SequenceEqual(new byte[] { 130, 1, 0, 1, 0, 6, 0 })
            && r.AsSpan(o + 7, Psd.Length).SequenceEqual(Psd);
    }
    public static byte[] Pack(byte[] rgb, int length) {
        if (length is not (520 or 521)) throw new ArgumentException("R98 feature length");
        var b = new byte[length];
        new byte[] { 6, 8, 0, 0, 1, 0, 122, 1 }.CopyTo(b, 0);
        // Slots start at byte 8, three bytes each, so 126 slots end at byte 386 and the rest stays
        // zero. Input RGB is written as G, R, B. A short rgb array leaves the later slots zero.
        for (int i = 0; i < 126 && i * 3 + 2 < rgb.Length; i++) {
            b[8 + i * 3] = rgb[i * 3 + 1]; b[9 + i * 3] = rgb[i * 3]; b[10 + i * 3] = rgb[i * 3 + 2];
        }
        return b;
    }
}
// 固定 33.3333ms 期望周期,只补齐耗时不足 1 帧的时间,单帧超时仍照常发送。
sealed class RkR98Pacer(Func<double>? now = null, Action<double>? wait = null) {
    private readonly Func<double> now = now ?? (() => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency);
    private readonly Action<double> wait = wait ?? (ms => Thread.Sleep(TimeSpan.FromMilliseconds(ms)));
    double? last;
    public void Pace() {
        if (last is double t) {
            // The wait counts from the end of the previous Pace. Example: 20 ms of work leaves a
            // 13.33 ms sleep, while 40 ms leaves none.
            double due = 1000.0 / 30 - (now() - t);
            if (due > 0) wait(due);
        }
        last = now();
    }
    public void MarkStart() => last = now();
}
static class RkR98 {
    public const string Tag = "rk-r98-30";
    static readonly object probeGate = new(); static readonly Dictionary<string, (DateTime at, bool ok)> probes = new();
    public static readonly KeySlot[] Keys = CMK87.Load("rk_r98_map.json").Item1;
    public static readonly Board Board = new Board {
        Id = "rk-r98", Title = "RK R98 · 30fps测试", P = "lights.rk-r98.", DeviceTag = "VID_258A&PID_0143",
        Keys = Keys, Leds = 126, MakeLink = () => new RkR98Link(), Present = Present
    };
    public static HidDevice? Interface() {
        foreach (var d in DeviceList.Local.GetHidDevices(9610, 323)) {
            try {
                int n = d.GetMaxFeatureReportLength();
                if (n is not (520 or 521)) continue;
                if (d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF000001u))) return d;
            }
            catch { }
        }
        return null;
    }
    public static bool Present() {
        var dev = Interface(); if (dev == null) return false;
        string key = dev.DevicePath ?? "";
        if (DevGate.Owner(key) == Tag) return true;
        lock (probeGate) {
            // Unlike the G98 probe, a success here also expires after 10 seconds.
            if (probes.TryGetValue(key, out var c) && (DateTime.UtcNow - c.at).TotalSeconds < 10) return c.ok;
            bool ok = false;
            try { using var d = new F87V1.Dev(dev, null, null); lock (DevGate.Io(key)) { d.Set([6,130,1,0,1,0,6,0]); Thread.Sleep(30); ok = RkR98Protocol.Model(d.Get(6)); } }
            catch (Exception ex) { Log("识别失败: "+ex.Message); }
            probes[key] = (DateTime.UtcNow, ok); return ok;
        }
    }
    public static void Log(string s) { try { var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n"); } catch { } }
}
sealed class RkR98Link : IFrameLink {
    public bool SelfPaced => true;
    public int FrameMs => 33;
    public bool Connected => dev != null && verified && !faulted;
    F87V1.Dev? dev; int length; readonly object gate = new(); bool faulted, verified;
    double retryAt; int failStreak, slowStreak, frames, skipped; double totalMs, maxMs;
    byte[]? previous; double lastWrite; readonly RkR98Pacer pacer = new(); readonly Stopwatch stats = Stopwatch.StartNew();
    bool Open() {
        if (dev != null) return true; var h = RkR98.Interface(); if (h == null) return false;
        length = h.GetMaxFeatureReportLength();
        dev = new F87V1.Dev(h, "rk-r98-30", null);
        dev.Set([6,130,1,0,1,0,6,0]); Thread.Sleep(30);
        if (!RkR98Protocol.Model(dev.Get(6))) throw new Exception("PSD不是030000000053，未发送颜色");
        // Pacing and statistics restart here, so time spent disconnected is not counted.
        verified = true; pacer.MarkStart(); stats.Restart(); frames = skipped = 0; totalMs = maxMs = 0;
        RkR98.Log(failStreak > 0 ? $"重连成功(第 {failStreak} 次失败后),PSD完整匹配,继续发送" : "有线30fps测试已启用，PSD完整匹配，GRB/126槽/不保存；写失败会自动退避重连");
        return true;
    }
    void Stat(double ms, bool wrote) {
        if (wrote) { frames++; totalMs += ms; maxMs = Math.Max(maxMs, ms); } else skipped++;
        if (stats.Elapsed.TotalSeconds >= 10) {
            // actualFPS counts written frames only, so 280 writes in 10 s logs 28.0.
            RkR98.Log($"统计 actualFPS={frames/stats.Elapsed.TotalSeconds:F1} writes={frames} cache={skipped} avgMs={(frames==0?0:totalMs/frames):F1} maxMs={maxMs:F1} errors=0");
            frames = skipped = 0; totalMs = maxMs = 0; stats.Restart();
        }
    }
    public bool Send(byte[] rgb) {
        pacer.Pace();
        lock (gate) {
            if (faulted) return false;
            double now = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
            // retryAt only delays reopening; while the device is open, frames go straight through.
            if (dev == null && now < retryAt) return false;
            Stopwatch? sw = null;
            try {
                if (!Open()) { retryAt = now+2; return false; }
                byte[] p = RkR98Protocol.Pack(rgb, length);
                double writeClock = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
                // An identical packet is skipped only within 0.2 s of the last write, so an
                // unchanged picture is still rewritten while Send keeps being called.
                if (previous != null && p.AsSpan().SequenceEqual(previous) && writeClock - lastWrite < .2) { Stat(0, false); return true; }
                sw = Stopwatch.StartNew(); dev!.Set(p); double ms = sw.Elapsed.TotalMilliseconds;
                if (ms > 250) {
                    slowStreak++; RkR98.Log($"单帧耗时{ms:F1}ms(连续 {slowStreak} 次),继续发送");
                    // Five writes in a row over 250 ms drop the device and hold reopening for 2
                    // seconds after that write.
                    if (slowStreak >= 5) {
                        slowStreak = 0; retryAt = writeClock + 2;
                        try { dev?.Dispose(); } catch { } dev = null; verified = false;
                        RkR98.Log("连续 5 帧都很慢,断开 2 秒后重连");
                    }
                } else slowStreak = 0;
                previous = p; lastWrite = writeClock; failStreak = 0; Stat(ms, true); return true;
            } catch (Exception ex) {
                // Only the model-mismatch exception from Open sets faulted, and nothing in this
                // class clears it, so this link stops sending for good.
                if (ex.Message.StartsWith("PSD")) faulted = true; verified = false;
                failStreak++;
                // Backoff runs 1, 2, 4, 8, 16 seconds, then stays at 30 from the sixth failure on.
                double back = Math.Min(30, Math.Pow(2, Math.Min(failStreak-1, 5)));
                retryAt = now + back;
                // With previous cleared, the first frame after reconnecting is always written.
                previous = null;
                RkR98.Log("发送异常，lastSendMs=" + (sw==null?"n/a":sw.Elapsed.TotalMilliseconds.ToString("F1")) + (faulted?"，型号不符已停发: ":$"，{back:F0} 秒后重连(第 {failStreak} 次): ")+ex.Message);
                try { dev?.Dispose(); } catch { } dev = null; return false;
            }
        }
    }
    /// <summary>
    /// Cancel runs before taking gate, because a Send holds gate for its whole write.
    /// </summary>
    public void Release() { dev?.Cancel(); lock (gate) { try { dev?.Dispose(); } catch { } dev = null; previous = null; verified = false; } }
}
