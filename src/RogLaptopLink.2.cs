/*
 * Drives a ROG laptop's per-key keyboard lighting by writing HID feature reports. Send takes the
 * caller's RGB frame and opens the device on demand through EnsureOpen. It converts the frame with
 * RogLaptop.ToHw, paces sends to about 30 per second and writes each packet from RogLaptop.Packets
 * through Tx. The io lock guards all device state, including the stream, the last shown frame, the
 * timers and the statistics. A failed open or write calls Drop and sets retryAt, so reconnection
 * waits out a cooldown.
 */
namespace DeviceBattery;

using System;
using System.Diagnostics;
using HidSharp;

/// <summary>ROG 笔记本整块键盘 RGB:HID feature report 直驱。
/// 本链路只复用「ToHw + Packets」,不动上层的分支语义。</summary>
internal sealed class RogLaptopLink : IFrameLink {
    private readonly object io = new();
    /// <summary>
    /// featBuf is the feature report length read from the device when it is opened, never below 64,
    /// and Tx pads every packet to that length.
    /// </summary>
    private HidStream? stream; private int featBuf;
    /// <summary>上一次发出去的硬件帧 — 整帧相同就跳过。</summary>
    private byte[]? shown;
    /// <summary>上一帧是否带侧栏;变了就不能沿用旧帧。</summary>
    private bool shownBar;
    /// <summary>
    /// lastTry spaces open attempts at least one second apart, retryAt defers attempts after a
    /// probe, enter or write failure, and lastSent drives the one-second keep-alive resend.
    /// </summary>
    private DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue, lastSent = DateTime.MinValue;
    /// <summary>上一帧的起点时间戳;每帧按 PaceMs(~33ms)对齐。</summary>
    private long frameAt;
    private const double PaceMs = 1000.0 / 30, KeepAliveSec = 1.0;
    private const int RETRY_COOLDOWN_SEC = 3;
    private bool logged;            // 找不到 / 打不开 时只讲一次
    /// <summary>每 10 秒报一次发送统计(只报 3 次,不刷屏)。</summary>
    private int statN, statLines;
    private double statMs, statMax;
    private DateTime statAt = DateTime.UtcNow;

    public bool Connected => stream != null;
    public string? OfflineNote => RogLaptop.Issue ?? "没连上 ROG 笔记本键盘灯光接口：先关掉 Armoury Crate 的灯光效果 / 退出 G-Helper 灯光模式";
    public int FrameMs => 10;                 // PaceMs 会把实际节奏拉到 ~33ms
    /// <summary>连上之前一样要喂:EnsureOpen 自己决定要不要起接口。</summary>
    public bool SelfPaced => true;

    private void Tx(byte[] p) {
        // A packet rejected by RogLaptop.Allowed throws, and Send's catch turns that into Drop
        // plus the cooldown; the message shows at most the first 9 bytes.
        if (!RogLaptop.Allowed(p)) throw new InvalidOperationException("白名单拦下一包,不发 " + BitConverter.ToString(p, 0, Math.Min(9, p?.Length ?? 0)));
        // The buffer starts zeroed, so a packet shorter than featBuf is padded with zeros; a
        // longer one makes Array.Copy throw.
        var buf = new byte[featBuf]; Array.Copy(p, buf, p.Length);
        stream!.SetFeature(buf);
    }

    /// <summary>按需打开灯光接口;不是这块机(读不出 PerKey)就暂缓重试。</summary>
    private bool EnsureOpen() {
        if (stream != null) return true;
        // Both timestamps start at MinValue, so the very first call goes straight through.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1.0 || DateTime.UtcNow < retryAt) return false;   // 冷却期内不重试
        lastTry = DateTime.UtcNow;
        HidDevice? dev = null;
        try { dev = RogLaptop.Find(); } catch { }
        if (dev == null) { if (!logged) { logged = true; RogLaptop.LogLine("找不到灯光接口(0B05:19B6 / 1866,FF31 / 0x79,feature 0x5D 64 字节)"); } return false; }
        if (!RogLaptop.ProbeOf(dev).PerKey) { retryAt = DateTime.UtcNow.AddSeconds(30); return false; }    // 不是这块机 — 30 秒内不再试
        try { stream = dev.Open(); } catch (Exception e) { if (!logged) { RogLaptop.LogLine("打开失败:" + e.Message); } stream = null; }
        if (stream == null) { if (!logged) { logged = true; RogLaptop.LogLine("打不开灯光接口(先关掉 Armoury Crate 灯光 / G-Helper)"); } return false; }
        try { stream.WriteTimeout = 500; } catch { }   // 别的程序占着灯时写入会阻塞 — 设超时让 Send 走异常路径
        featBuf = Math.Max(64, dev.GetMaxFeatureReportLength());            // SetFeature 要整报文长度
        // A fresh connection resets dedupe, pacing and statistics, so the first frame after any
        // reconnect is always written.
        shown = null; frameAt = 0; statN = 0; statLines = 0; statMs = statMax = 0; statAt = DateTime.UtcNow;
        // The Enter packet is sent and followed by a 50 ms wait before any frame; on failure the
        // half-open stream is dropped and the next attempt waits 3 seconds.
        try { Tx(RogLaptop.Enter); Delay.Ms(50); } catch (Exception e) { RogLaptop.LogLine($"进直驱失败:{e.Message},{RETRY_COOLDOWN_SEC} 秒后再试"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(RETRY_COOLDOWN_SEC); return false; }
        // Clearing logged re-arms the one-time not-found and cannot-open messages for a later
        // disconnect.
        logged = false;
        var pname = ""; try { pname = dev.GetProductName(); } catch { }
        RogLaptop.LogLine($"灯光接口已连上(0B05:{dev.ProductID:X4},产品名 {pname},feature {featBuf} 字节,{dev.DevicePath}),已发 5D BC 00 进直驱(只进内存)");
        return true;
    }

    /// <summary>
    /// Clearing shown forces the next successful Send to write a full frame instead of skipping it
    /// as unchanged.
    /// </summary>
    private void Drop() { try { stream?.Dispose(); } catch { } stream = null; shown = null; /* 设备掉了帧作废,重连后重发 */ }

    /// <summary>rgb 是上层给的整帧颜色。每帧按 ~33ms 起跳;画面不变时每秒重发一次保活。
    /// EnsureOpen/Send 都被 io 串行化。</summary>
    public bool Send(byte[] rgb) {
        lock (io) {
            if (!EnsureOpen()) return false;
            var bar = SideBar.Follow("lights.rog-laptop.");                 // 侧栏预设:带侧栏时另行打包
            var hw = RogLaptop.ToHw(rgb, bar);
            // If the previous frame started 10 ms ago, left is 33.3 − 10 = 23.3 ms and Send sleeps
            // for that long; gaps under 0.5 ms are not slept, and frameAt of 0 marks the first
            // frame after open.
            if (frameAt != 0) { var left = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds; if (left > 0.5) Delay.Ms(left); }
            frameAt = Stopwatch.GetTimestamp();
            // An unchanged frame with the same side-bar flag is skipped only while less than a
            // second has passed since the last write, so a still picture is resent about once per
            // second.
            if (shown != null && bar == shownBar && hw.AsSpan().SequenceEqual(shown) && (DateTime.UtcNow - lastSent).TotalSeconds < KeepAliveSec) return true;   // 1Hz 心跳兜底
            try {
                var t0 = Stopwatch.GetTimestamp();
                foreach (var p in RogLaptop.Packets(hw, bar)) Tx(p);
                var ms = Compat.Elapsed(t0).TotalMilliseconds;
                // These fields are updated only after every packet was written, so a mid-frame
                // failure leaves the frame to be sent again.
                shown = hw; shownBar = bar; lastSent = DateTime.UtcNow;
                if (statLines < 3) {
                    statN++; statMs += ms; statMax = Math.Max(statMax, ms);
                    var span = (DateTime.UtcNow - statAt).TotalSeconds;
                    // For example, 290 frames over 10.0 s logs 29.0 frames/s; after three such
                    // lines statistics stop.
                    if (span >= 10) { RogLaptop.LogLine($"10 秒统计:发了 {statN} 帧({statN / span:F1} 帧/秒),每帧 {(bar ? 12 : 11)} 包,发送平均 {statMs / Math.Max(1, statN):F1}ms / 最长 {statMax:F1}ms"); statN = 0; statMs = statMax = 0; statAt = DateTime.UtcNow; statLines++; }
                }
                return true;
            } catch (Exception e) { RogLaptop.LogLine($"发送失败:{e.Message},停发 {RETRY_COOLDOWN_SEC} 秒再重连"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(RETRY_COOLDOWN_SEC); return false; }
        }
    }

    /// <summary>停止时不还原:直驱只进内存。只拆链路。</summary>
    public void Release() { lock (io) Drop(); }
}
