/*
 * Pushes per-key colour frames to an MSI laptop keyboard as HID feature reports, and mirrors them
 * to an optional light bar and logo interface. Send holds the io lock for all work. It opens each
 * interface on demand, paces keyboard frames, skips unchanged frames unless a keepalive is due,
 * and logs periodic timing statistics. Each interface has its own open throttle, retry time and
 * doubling backoff, so a failing bar never stops keyboard frames. Release drops both handles, and
 * the next Send reopens them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HidSharp;

namespace DeviceBattery {
    /// <summary>Claims 1038:1122 (the per-key keyboard lighting interface) of the MSI SteelSeries laptop
    /// keyboard, plus the light bar / logo interface 1038:1161 when it is present. Every packet passes
    /// the whitelist; a failed write drops the handle and reconnects with backoff.</summary>
    internal sealed class MsiSseLaptopLink : IFrameLink {
        /// <summary>
        /// 1000 × 5 / 150 ≈ 33.3 ms, so Send sleeps until that much time has passed since the
        /// previous frame.
        /// </summary>
        const double PaceMs = 1000.0 * 5 / 150; // one frame every 33.3 ms
        /// <summary>
        /// An unchanged frame is still written once 500 ms have passed since the last successful
        /// write.
        /// </summary>
        const double KeepAliveMs = 500;
        private readonly object io = new();
        private HidStream? kb, bar;
        /// <summary>
        /// Feature buffer lengths from Open, never below 525.
        /// </summary>
        private int kbBuf, barBuf;
        /// <summary>
        /// The last payloads written successfully; null forces the next frame out.
        /// </summary>
        private byte[]? shownKb, shownBar;
        private long frameAt;
        private DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue, kbSent = DateTime.MinValue;
        private DateTime barSent = DateTime.MinValue, barTry = DateTime.MinValue, barRetryAt = DateTime.MinValue;
        /// <summary>
        /// Seconds until the next reconnect after a failed write. They double per failure (1, 2, 4,
        /// 5) up to 5 and reset to 1 after a success.
        /// </summary>
        private double backoff = 1, barBackoff = 1;
        /// <summary>
        /// Keep the "not found" line to one per outage; they are reset when the interface connects.
        /// </summary>
        private bool logged, barLogged;
        private int statN, statLines;
        private double statMs, statMax;
        private DateTime statAt = DateTime.UtcNow;
        public bool Connected => kb != null;
        public string OfflineNote => "没连上微星笔记本键盘灯光接口(1038:1122)：先退出 SteelSeries GG 和 MSI Center(Mystic Light)";
        public int FrameMs => 10;
        public bool SelfPaced => true;

        /// <summary>Whitelist gate; pads the packet to the feature report length.</summary>
        private static void Tx(HidStream s, int buf, byte[] p) {
            // A refused packet throws, so the catch in Send treats it as a write failure and drops
            // the handle.
            if (!MsiSseLaptop.Allowed(p))
                throw new InvalidOperationException($"白名单拦下一包,不发 {BitConverter.ToString(p, 0, Math.Min(8, p?.Length ?? 0))}");
            // Zero-pads to the buffer length, for example a 200-byte packet grows to 525 bytes.
            var o = p; if (buf > p.Length) { o = new byte[buf]; Array.Copy(p, o, p.Length); }
            s.SetFeature(o);
        }
        private static (HidStream? Stream, int Buffer, string? Desc) Open(int pid) {
            var d = MsiSseLaptop.Find(pid); if (d == null) return (null, 0, null);
            HidStream? s = null; try { s = d.Open(); } catch { }
            if (s == null) return (null, 0, null);
            try { s.WriteTimeout = 500; } catch { }
            string n = ""; try { n = d.GetProductName(); } catch { }
            // Uses at least 525 bytes even if the device reports a shorter feature report.
            int bl = Math.Max(525, d.GetMaxFeatureReportLength());
            return (s, bl, $"1038:{pid:X4},产品名 {n},feature {bl} 字节,{d.DevicePath}");
        }

        private bool EnsureKb() {
            if (kb != null) return true;
            // An open is attempted only after one second since the last attempt and once any
            // backoff time has passed.
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
            lastTry = DateTime.UtcNow;
            var (s, bl, desc) = Open(0x1122);
            if (s == null) {
                if (!logged) { logged = true; MsiSseLaptop.LogLine("找不到 / 打不开键盘灯光接口(1038:1122,usage page FFC0,feature ≥ 525 字节);先退出 SteelSeries GG / MSI Center"); }
                return false;
            }
            // Clearing shownKb forces the first frame out, and frameAt = 0 skips the pacing wait
            // for it.
            kb = s; kbBuf = bl; shownKb = null; frameAt = 0; statN = 0; statLines = 0; statMs = statMax = 0; statAt = DateTime.UtcNow; logged = false;
            MsiSseLaptop.LogLine($"键盘灯光接口已连上({desc});不发初始化包,直接发 0C 整帧(只改内存)");
            return true;
        }
        private bool EnsureBar() {
            if (bar != null) return true;
            // The bar interface is retried only every 5 seconds.
            if ((DateTime.UtcNow - barTry).TotalSeconds < 5 || DateTime.UtcNow < barRetryAt) return false;
            barTry = DateTime.UtcNow;
            var (s, bl, desc) = Open(0x1161);
            if (s == null) {
                if (!barLogged) { barLogged = true; MsiSseLaptop.LogLine("没找到灯带 / Logo 接口(1038:1161),只控键盘"); }
                return false;
            }
            bar = s; barBuf = bl; shownBar = null; barLogged = false;
            MsiSseLaptop.LogLine($"灯带 / Logo 接口已连上({desc})");
            return true;
        }
        private void DropKb() { try { kb?.Dispose(); } catch { } kb = null; shownKb = null; }
        private void DropBar() { try { bar?.Dispose(); } catch { } bar = null; shownBar = null; }

        public bool Send(byte[] rgb) {
            lock (io) {
                if (!EnsureKb()) return false;
                // Example: if the last frame went out 20 ms ago, it sleeps about 13.3 ms; waits of
                // 0.5 ms or less are skipped.
                if (frameAt != 0) { var w = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds; if (w > 0.5) Delay.Ms(w); }
                frameAt = Stopwatch.GetTimestamp();
                var pkt = MsiSseLaptop.ToKb(rgb);
                if (shownKb == null || !pkt.AsSpan().SequenceEqual(shownKb) || (DateTime.UtcNow - kbSent).TotalMilliseconds >= KeepAliveMs) {
                    try {
                        long t = Stopwatch.GetTimestamp();
                        Tx(kb!, kbBuf, MsiSseLaptop.KbPacket(pkt));
                        var ms = Compat.Elapsed(t).TotalMilliseconds;
                        shownKb = pkt; kbSent = DateTime.UtcNow; backoff = 1; statN++; statMs += ms; statMax = Math.Max(statMax, ms);
                        var elapsed = (DateTime.UtcNow - statAt).TotalSeconds;
                        // Statistics are reported every 10 seconds, but only the first six reports
                        // after each connect are logged.
                        if (elapsed >= 10) {
                            if (statLines < 6) MsiSseLaptop.LogLine($"10 秒统计:键盘发了 {statN} 帧({statN / elapsed:F1} 帧/秒),每帧 1 个 SetFeature,发送平均 {statMs / Math.Max(1, statN):F1}ms / 最长 {statMax:F1}ms,灯带{(bar != null ? "在发" : "没发")}");
                            statLines++; statN = 0; statMs = statMax = 0; statAt = DateTime.UtcNow;
                        }
                    } catch (Exception e) {
                        MsiSseLaptop.LogLine($"键盘写失败:{e.Message},丢这一帧,{backoff:F0} 秒后重连");
                        // The frame is lost, Send returns false, and reconnects are then blocked
                        // until retryAt.
                        DropKb(); retryAt = DateTime.UtcNow.AddSeconds(backoff); backoff = Math.Min(5, backoff * 2); return false;
                    }
                }
                // The bar is driven only when SideBar.Follow approves this prefix; a bar failure
                // leaves the keyboard result true.
                if (SideBar.Follow("lights.msi-sse-laptop.") && EnsureBar()) {
                    var b = MsiSseLaptop.ToBar(rgb);
                    if (shownBar == null || !b.AsSpan().SequenceEqual(shownBar) || (DateTime.UtcNow - barSent).TotalMilliseconds >= KeepAliveMs) {
                        try { Tx(bar!, barBuf, MsiSseLaptop.BarPacket(b)); shownBar = b; barSent = DateTime.UtcNow; barBackoff = 1; }
                        catch (Exception e) {
                            MsiSseLaptop.LogLine($"灯带写失败:{e.Message},{barBackoff:F0} 秒后重连(键盘照常)");
                            DropBar(); barRetryAt = DateTime.UtcNow.AddSeconds(barBackoff); barBackoff = Math.Min(5, barBackoff * 2);
                        }
                    }
                }
                return true;
            }
        }

        public void Release() { lock (io) { DropKb(); DropBar(); } }
    }
}
