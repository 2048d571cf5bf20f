using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Encodings;

namespace DeviceBattery;

/// <summary>
/// Frame link for the SteelSeries boards described by a SteelSeriesKb.Model. It holds one HID
/// stream, opens it lazily inside Send, and reopens it after a failed write with a growing delay.
/// </summary>
sealed class SteelSeriesLink : IFrameLink
{
    /// <summary>
    /// One frame every 33.3 ms, about 30 frames per second. Send sleeps out whatever remains of
    /// this interval since the previous frame.
    /// </summary>
    private const double PaceMs = 1000.0 / 30;
    /// <summary>
    /// An unchanged frame is skipped only while the last real write is less than 500 ms old. After
    /// that the same frame is written again.
    /// </summary>
    private const double KeepAliveMs = 500;

    private readonly SteelSeriesKb.Model m;
    private readonly object io = new();
    private HidStream? dev;          // feature stream
    private int featBuf;
    private int outBuf;
    private byte[]? shown;           // last frame actually written
    private DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue, sentAt = DateTime.MinValue;
    private DateTime batAt = DateTime.MinValue;
    /// <summary>
    /// Reconnect delay in seconds. It doubles after each failed write (1, 2, 4, then capped at 5)
    /// and returns to 1 after any successful write.
    /// </summary>
    private double backoff = 1;
    private long frameAt;            // pacing anchor: the stopwatch time of the last frame accepted

    // Logging: report the rate actually sent and the time each frame took.
    private bool logged;
    private const int StatSeconds = 10, MaxLines = 6;
    private int statN, statLines;
    private DateTime statAt = DateTime.UtcNow;
    private double statMs, statMax;

    // Framing for the connected board; re-read on each connect.
    private SteelSeriesKb.Proto proto;

    public SteelSeriesLink(SteelSeriesKb.Model m) { this.m = m; proto = m.ProtoFor(false); }

    /// <summary>
    /// Only wireless models that have a battery spec take part in the battery tap's open and close
    /// bookkeeping.
    /// </summary>
    private string? BatId => m.Wireless && BatterySpec.Spec(m.Id) != null ? m.Id : null;
    public bool Connected => dev != null;
    public string OfflineNote => L10n.L("没连上赛睿键盘灯光接口({0})：先完全退出 SteelSeries GG，插线使用",
        new object[] { "1038:" + m.Pid.ToString("X4") + " interface " + m.Iface });

    /// <summary>
    /// Send paces itself to PaceMs, so this value is not what sets the frame rate.
    /// </summary>
    public int FrameMs => 10;

    // Paced on the stopwatch in Send, not left to the loop.
    public bool SelfPaced => true;

    private void Tx(byte[] p, bool output = false)
    {
        if (!SteelSeriesKb.Allowed(m, p, output, proto))
            throw new InvalidOperationException("白名单拦下一包,不发 " + BitConverter.ToString(p, 0, Math.Min(8, p?.Length ?? 0)));
        // The report is sized to the interface's maximum report length. Longer packets are cut off
        // and shorter ones are zero-padded. The minimum of 1 covers a reported length of zero.
        var r = new byte[Math.Max(output ? outBuf : featBuf, 1)];
        Array.Copy(p, r, Math.Min(p.Length, r.Length));
        if (output) dev!.Write(r); else dev!.SetFeature(r);
    }

    private bool Ensure()
    {
        if (dev != null) return true;
        // At most one open attempt per second, and none before retryAt, which failed writes and
        // failed init packets push forward.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
        lastTry = DateTime.UtcNow;
        string? batId = BatId;
        if (batId != null && !BatteryTap.Shared.LinkOpening(batId)) return false;
        var info = SteelSeriesKb.Find(m);
        HidStream? d = null;
        try { d = info?.Open(); } catch { }
        // An open that failed is reported as closed, so every LinkOpening is matched by a
        // LinkClosed.
        if (d == null) { if (batId != null) BatteryTap.Shared.LinkClosed(batId); }
        // Backdated by 55 s against the 60 s read interval, so the first battery read while
        // streaming comes about 5 s after connecting.
        batAt = DateTime.UtcNow - TimeSpan.FromSeconds(55);
        if (d == null)
        {
            if (!logged)
            {
                logged = true;
                SteelSeriesKb.LogLine($"{m.Id}:找不到 / 打不开灯光接口(1038:{m.Pid:X4} mi_{m.Iface:D2},feature 放得下 {m.L.Ids.Length} 条);先完全退出 SteelSeries GG");
            }
            return false;
        }
        // The device must not block the loop: bound each write.
        try { d.WriteTimeout = 500; } catch { }
        string n = "";
        try { n = info!.GetProductName(); } catch { }
        dev = d;
        featBuf = info!.GetMaxFeatureReportLength();
        // Stays 0 when the output length cannot be read. That disables both the firmware query and
        // the output-report hand-back, since each needs 65 bytes.
        outBuf = 0;
        try { outBuf = info.GetMaxOutputReportLength(); } catch { }
        // Reset per-connection state: the first frame is always written, it is not paced against
        // the old anchor, and the statistics start fresh.
        shown = null;
        frameAt = 0L;
        statN = 0; statLines = 0; statMs = statMax = 0;
        statAt = DateTime.UtcNow;
        logged = false;
        // Start from the old framing. Only a firmware version that was actually read can switch to
        // Gen 3.
        proto = m.ProtoFor(false);
        if (m.FwCheck)
        {
            var fw = outBuf >= 65 ? ReadFw() : null;
            if (fw is { } v) { proto = m.ProtoFor(SteelSeriesKb.IsNewFw(v)); SteelSeriesKb.LogLine($"{m.Id}:固件 {v.Maj}.{v.Min}.{v.Patch}" + (proto.Gen3 ? "(≥ 1.19.7,按 Gen 3 写法)" : "(按老写法)")); }
            else SteelSeriesKb.LogLine($"{m.Id}:读不到固件号,按老写法");
        }
        SteelSeriesKb.LogLine($"{m.Id}:灯光接口已连上(1038:{m.Pid:X4},产品名 {n},feature {featBuf} 字节 / output {outBuf} 字节,插件长度 {m.Len},{info.DevicePath});" +
            (proto.Gen3 || m.InitOnly ? "先发一次 4B 初始化," : "不发初始化包,") +
            $"发 {proto.Cmd:X2} 整帧 {m.L.Ids.Length} 条(只改内存)");
        // A failed init packet is fatal only for InitOnly models. For those, the stream is closed,
        // the battery tap is told, and reopening waits 3 s.
        if (proto.Gen3 || m.InitOnly)
        {
            try { Tx(SteelSeriesKb.InitPacket(m)); }
            catch (Exception e) { SteelSeriesKb.LogLine(m.Id + ":4B 初始化发送失败:" + e.Message); if (m.InitOnly) { dev.Dispose(); dev = null; if (batId != null) BatteryTap.Shared.LinkClosed(batId); retryAt = DateTime.UtcNow.AddSeconds(3); return false; } }
        }
        return true;
    }

    // Ask for the firmware version on the output report and read the answer.
    // Arm the read timeout first so Read() cannot hang.
    private (int Maj, int Min, int Patch)? ReadFw()
    {
        // At most 4 reads within 300 ms, each bounded by a 300 ms timeout. Any exception yields
        // null. The previous timeout is restored, or Infinite if it was 0.
        int old = 0;
        try
        {
            old = dev!.ReadTimeout;
            Tx(SteelSeriesKb.OutPacket(0x90), output: true);
            dev.ReadTimeout = 300;
            var deadline = DateTime.UtcNow.AddMilliseconds(300);
            for (int i = 0; i < 4 && DateTime.UtcNow < deadline; i++)
                if (SteelSeriesKb.ParseFw(dev.Read()) is { } fw) return fw;
        }
        catch { }
        finally { try { dev!.ReadTimeout = old > 0 ? old : Timeout.Infinite; } catch { } }
        return null;
    }

    /// <summary>
    /// The battery tap is told before the stream is disposed. Clearing shown makes the next frame
    /// after reconnect go out in full.
    /// </summary>
    private void Drop()
    {
        if (dev != null && BatId != null) BatteryTap.Shared.LinkClosed(BatId);
        try { dev?.Dispose(); } catch { }
        dev = null; shown = null;
    }

    public bool Send(byte[] rgb)
    {
        // Ensure() does blocking device IO; io serialises it with Release, so a
        // concurrent Release cannot dispose the stream mid-Ensure.
        lock (io)
        {
        if (!Ensure()) return false;

            // Pace only once the link is up.
            if (frameAt != 0)
        {
                // Example: the previous frame was 20 ms ago, so the wait is 13.3 ms. Waits of 0.5
                // ms or less are not slept.
                double wait = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds;
                if (wait > 0.5) Delay.Ms(wait);      // fixed cadence — see PaceMs
            }
            // The anchor is set before the duplicate check, so skipped identical frames also keep
            // the 30 fps cadence.
            frameAt = Stopwatch.GetTimestamp();      // anchor the NEXT frame

            // Zero-pad to the full table so a short frame leaves no stale slots.
            var full=new byte[m.L.Ids.Length*3]; Array.Copy(rgb,full,Math.Min(rgb.Length,full.Length));
            // An identical frame is reported as sent without touching the device.
            if (shown != null && full.AsSpan().SequenceEqual(shown)
                && (DateTime.UtcNow - sentAt).TotalMilliseconds < KeepAliveMs) return true;
            try
            {
                var swTx=Stopwatch.GetTimestamp();
                Tx(SteelSeriesKb.FramePacket(m, rgb, proto.Cmd));
                double ms=Compat.Elapsed(swTx).TotalMilliseconds;
                shown = full;   // always compare against the padded frame
                sentAt = DateTime.UtcNow;
                backoff = 1;
                // Battery reads while streaming happen at most once every 60 s, and only when the
                // gate allows them.
                if (BatteryGate.ReadsWhileStreaming) { string? b=BatId; if(b!=null && (DateTime.UtcNow-batAt).TotalSeconds>=60){ batAt=DateTime.UtcNow; SteelBattery.Read(dev!,outBuf,b,250); } }
                statN++; statMs += ms; statMax = Math.Max(statMax, ms);
                double el = (DateTime.UtcNow - statAt).TotalSeconds;
                // A summary line every 10 s. Only the first 6 windows are logged, but the counters
                // reset every window.
                if (el >= StatSeconds)
                {
                    if (statLines < MaxLines)
                        SteelSeriesKb.LogLine($"{m.Id}:{StatSeconds} 秒统计:发了 {statN} 帧({statN / el:F1} 帧/秒),每帧 1 个 SetFeature,平均 {statMs / Math.Max(1, statN):F1}ms / 最长 {statMax:F1}ms");
                    statLines++;
                    statN = 0; statMs = statMax = 0; statAt = DateTime.UtcNow;
                }
                return true;
            }
            catch (Exception e)
            {
                // The frame is dropped and the stream closed. Reconnecting waits 1, 2, 4, 5, 5…
                // seconds on successive failures.
                SteelSeriesKb.LogLine($"{m.Id}:写失败:{e.Message},丢这一帧,{backoff:F0} 秒后重连");
                Drop();
                retryAt = DateTime.UtcNow.AddSeconds(backoff);
                backoff = Math.Min(5, backoff * 2);
                return false;
            }
        }
    }

    public void Release()
    {
        // io serialises against an in-flight Send/Ensure; the stream is dropped
        // afterwards, so the next frame's Ensure re-handshakes.
        lock (io)
        {
            if (dev != null)
            {
                // Gen 3 boards and the 0x3A ones are handed back through the output report,
                // which needs room for a 65-byte packet.
            if ((proto.Gen3 || proto.Cmd == 0x3A) && outBuf >= 65)
            {
                var cmd = proto.Gen3 ? "41" : "3B";
                try { Tx(proto.Gen3 ? SteelSeriesKb.OutPacket(0x41) : SteelSeriesKb.ReleasePacket(), output: true); SteelSeriesKb.LogLine(m.Id + ":停止,发了 " + cmd + " 交还键盘灯效"); }
                catch (Exception e) { SteelSeriesKb.LogLine($"{m.Id}:{cmd} 发送失败:{e.Message}(键盘停在最后一帧,拔插恢复)"); }
            }
            }
            Drop();
        }
    }
}

/// <summary>Apex M750: one 513-byte feature report per frame on interface 2.</summary>
static class SteelSeriesM750
{
    /// <summary>
    /// One 513-byte feature report on interface 2 carries a whole frame.
    /// </summary>
    public const int Vid = 0x1038, Pid = 0x0616, Iface = 2, Len = 513;
    public const int Cells = 132; public const string Id = "steelseries-m750", Title = "赛睿 Apex M750 · 实验", Map = "tuner_steel_m750_map.json";
    public static readonly (KeySlot[] Keys, int PerUnit, (int Lo, int Hi)[]? Rows) L = UnitMap.Load(Map);
    public static readonly HashSet<int> Slots = L.Keys.Select(k => k.Slot).ToHashSet();
    static readonly byte[] Header = { 0x01, 0x8e, 1, 3, 6, 0x16 };

    /// <summary>
    /// The header occupies bytes 3–8, and cell n's RGB sits at 9 + 3n (cell 5 → bytes 24–26). Only
    /// mapped cells below 132 that are fully present in rgb are copied. All others stay zero.
    /// </summary>
    public static byte[] Frame(byte[] rgb)
    {
        var p = new byte[Len];
        Array.Copy(Header, 0, p, 3, Header.Length);
        foreach (int cell in Slots)
            if (cell < Cells && (cell + 1) * 3 <= rgb.Length)
                Array.Copy(rgb, cell * 3, p, 9 + cell * 3, 3);
        return p;
    }

    /// <summary>Packets that switch the board to software-controlled lighting.</summary>
    public static readonly byte[][] InitPackets =
        new byte[][] { new byte[] { 0x01, 0x00, 0x85 }, new byte[] { 0x03, 1, 0, 0xff }, new byte[] { 0x01, 0x00, 0x85 } }
        .Select(b => { var a = new byte[Len]; Array.Copy(b, 0, a, 4, b.Length); return a; }).ToArray();

    /// <summary>Accept only the init packets or 513-byte frames carrying the header at bytes 3..8 with unmapped cells left zero.</summary>
    public static bool Allowed(byte[] p)
    {
        if (p == null || p.Length != Len) return false;
        if (InitPackets.Any(i => i.AsSpan().SequenceEqual(p))) return true;
        if (p[0] != 0 || p[1] != 0 || p[2] != 0 || !p.Skip(3).Take(6).SequenceEqual(Header)) return false;
        for (int c = 0; c < Cells; c++)
            if (!Slots.Contains(c) && (p[9 + c * 3] | p[10 + c * 3] | p[11 + c * 3]) != 0) return false;
        // Cells end at byte 9 + 132 × 3 = 405. Everything from there to 512 must be zero.
        for (int b = 9 + Cells * 3; b < p.Length; b++) if (p[b] != 0) return false;
        return true;
    }

    static int FeatLen(HidDevice d) { try { return d.GetMaxFeatureReportLength(); } catch { return 0; } }
    public static HidDevice? Find()
    {
        // Needs "mi_02" in the path and a feature report of at least 513 bytes. Enumeration errors
        // count as not found.
        try { return DeviceList.Local.GetHidDevices(Vid, Pid).FirstOrDefault(d =>
            (d.DevicePath ?? "").Contains("mi_02", StringComparison.OrdinalIgnoreCase) &&
            FeatLen(d) >= Len); }
        catch { return null; }
    }

    /// <summary>
    /// An empty key map registers no board at all.
    /// </summary>
    public static readonly Board[] Boards = L.Keys.Length == 0 ? Array.Empty<Board>() : new Board[]
    {
        new()
        {
            Id = Id, Title = Title, P = "lights." + Id + ".", DeviceTag = "VID_1038&PID_" + Pid.ToString("X4"),
            Keys = L.Keys, Leds = 128,
            MakeLink = () => new SteelSeriesM750Link(),
            Present = () => Find() != null,
        }
    };
}

/// <summary>
/// M750 link: paced by the caller at 33 ms, with the same reconnect and backoff scheme as
/// SteelSeriesLink.
/// </summary>
sealed class SteelSeriesM750Link : IFrameLink
{
    HidStream? dev; int featBuf;
    readonly object io = new();
    DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue, sentAt = DateTime.MinValue;
    double backoff = 1;
    byte[]? shown; bool logged;

    public bool Connected => dev != null;
    public string OfflineNote => L10n.L("没连上赛睿键盘灯光接口({0})：先完全退出 SteelSeries GG，插线使用",
        new object[] { $"1038:{SteelSeriesM750.Pid:X4} interface {SteelSeriesM750.Iface}" });
    public int FrameMs => 33;

    void Tx(byte[] p)
    {
        if (!SteelSeriesM750.Allowed(p)) throw new InvalidOperationException("白名单拦下一包,不发");
        var r = new byte[Math.Max(featBuf, 1)]; Array.Copy(p, r, Math.Min(p.Length, r.Length)); dev!.SetFeature(r);
    }
    bool Ensure()
    {
        if (dev != null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
        lastTry = DateTime.UtcNow;
        var info = SteelSeriesM750.Find(); HidStream? d = null;
        try { d = info?.Open(); } catch { }
        if (d == null) { if (!logged) { logged = true; SteelSeriesKb.LogLine("steelseries-m750:找不到 / 打不开灯光接口(1038:0616 mi_02);先完全退出 SteelSeries GG"); } return false; }
        try { d.WriteTimeout = 500; } catch { }
        dev = d; featBuf = info!.GetMaxFeatureReportLength(); shown = null; logged = false;
        // If any init packet fails, the stream is dropped and reopening waits 3 s.
        try { foreach (var p in SteelSeriesM750.InitPackets) Tx(p); }
        catch (Exception e) { SteelSeriesKb.LogLine("steelseries-m750:初始化发送失败:" + e.Message); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
        SteelSeriesKb.LogLine($"{SteelSeriesM750.Id}:灯光接口已连上(feature {featBuf} 字节,{info.DevicePath});发了 3 包开软件控灯,之后每帧 1 个 SetFeature(只改内存)");
        return true;
    }
    void Drop() { try { dev?.Dispose(); } catch { } dev = null; shown = null; }
    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!Ensure()) return false;
            var p = SteelSeriesM750.Frame(rgb);
            // The comparison uses the built packet, so rgb changes that only touch unmapped cells
            // are skipped.
            if (shown != null && p.AsSpan().SequenceEqual(shown) && (DateTime.UtcNow - sentAt).TotalMilliseconds < 500) return true;
            try { Tx(p); shown = p; sentAt = DateTime.UtcNow; backoff = 1; return true; }
            catch (Exception e) { SteelSeriesKb.LogLine($"{SteelSeriesM750.Id}:写失败:{e.Message},丢这一帧,{backoff:F0} 秒后重连"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(backoff); backoff = Math.Min(5, backoff * 2); return false; }
        }
    }
    public void Release()
    {
        // There is no hand-back command, so the board keeps the last frame after the stream is
        // closed.
        lock (io) { if (dev != null) SteelSeriesKb.LogLine("steelseries-m750:停止(没有交还命令,键盘停在最后一帧,拔插恢复)"); Drop(); }
    }
}
