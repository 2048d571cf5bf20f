/*
 * Finds a lighting interface for a set of product ids under one vendor and streams 126-light RGB
 * frames to it. RK98.Find prefers an interface DevGate reports busy, otherwise the first whose
 * Feature report size and descriptor fit. RK98Link opens that interface through F87V1.Dev, retries
 * at most once a second, skips repeated frames and splits each frame into seven Feature reports.
 * Callers send with Send and close with Release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    internal static class RK98
    {
        public const int Vid = 0x258A;
        public static readonly int[] Pids = { 0x00C1, 0x0173, 0x01AF };
        public static readonly KeySlot[] Keys = CMK87.Load("rk98_map.json").Keys;
        public static readonly KeySlot[] R87SKeys = CMK87.Load("rk_r87s_map.json").Keys;
        public const int R87SPid = 0x0129;

        /// 灯光接口:正被占用的那个优先;否则取 Feature report 长度合适、带 report id 10 的接口。
        public static HidDevice Find(int pid)
        {
            try
            {
                var all = DeviceList.Local.GetHidDevices(Vid, pid).ToList();
                // An interface already in use wins outright, without checking its report sizes.
                var d = all.FirstOrDefault(x => DevGate.Busy(x.DevicePath));
                if (d is not null)
                {
                    return d;
                }
                return all.FirstOrDefault(x =>
                {
                    try
                    {
                        int m = x.GetMaxFeatureReportLength();
                        // Example: a maximum Feature length of 65 passes, while 64 or anything
                        // from 382 up is rejected. A length-read error rejects the interface.
                        if (m < 65 || m >= 382)
                        {
                            return false;
                        }
                        try
                        {
                            return x.GetReportDescriptor().FeatureReports.Any(r => r.ReportID == 10);
                        }
                        catch { return true; }
                    }
                    catch { return false; }
                });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Find already returns null on enumeration errors, so Present needs no catch of its own.
        /// </summary>
        public static bool Present(int pid) => Find(pid) is not null;
    }

    /// IFrameLink:一帧 126 灯 RGB,分 7 包经 Feature report 发出。
    internal sealed class RK98Link : IFrameLink
    {
        private readonly int pid;
        private readonly string tag;
        private readonly int[] lights;
        private F87V1.Dev dev;
        private bool logged;
        private byte[] prev;
        private DateTime lastTry = DateTime.MinValue;
        private DateTime lastSent = DateTime.MinValue;

        public RK98Link(int pid, KeySlot[] keys, string tag)
        {
            this.pid = pid;
            this.tag = tag;
            // All 126 lights are sent in index order.
            lights = Enumerable.Range(0, 126).ToArray();
        }

        public bool Connected => dev != null;

        private void Log(string s)
        {
            try
            {
                var f = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                System.IO.Directory.CreateDirectory(f);
                System.IO.File.AppendAllText(System.IO.Path.Combine(f, "lights.log"),
                    $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
            }
            catch { }
        }

        private bool EnsureOpen()
        {
            if (dev != null)
            {
                return true;
            }
            // Open attempts are throttled to one per second whatever their outcome.
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 1)
            {
                return false;
            }
            lastTry = DateTime.UtcNow;
            try
            {
                dev = RK98.Find(pid) is { } d ? new F87V1.Dev(d, tag) : null;
            }
            catch (Exception e)
            {
                dev = null;
                // Open errors are logged only until the first successful connect sets logged.
                if (!logged)
                {
                    Log(e.Message);
                }
            }
            if (dev is null)
            {
                return false;
            }
            // Clearing prev makes the first frame after a reconnect go out even if it matches the
            // last one.
            prev = null;
            if (!logged)
            {
                logged = true; Log("灯光接口已连上");
            }
            return true;
        }

        private void Drop()
        {
            try { dev?.Dispose(); } catch { }
            dev = null;
        }

        /// rgb:126 灯 × RGB
        public bool Send(byte[] rgb)
        {
            if (!EnsureOpen())
            {
                return false;
            }
            try
            {
                // Byte 0 stays zero and light i's red, green and blue go to bytes 3i+1 to 3i+3, so
                // the 126 lights fill bytes 1 to 378. The 433-byte buffer is exactly what seven
                // packets consume: 61 + 6 × 62 = 433.
                var pls = new byte[433];
                foreach (var light in lights)
                {
                    // A short rgb array leaves the missing lights at zero instead of throwing.
                    if (rgb.Length >= (light + 1) * 3)
                    {
                        pls[light * 3 + 1] = rgb[light * 3];
                        pls[light * 3 + 2] = rgb[light * 3 + 1];
                        pls[light * 3 + 3] = rgb[light * 3 + 2];
                    }
                }
                // An identical payload is skipped only within 0.3 s of the last send. After that
                // it goes out again.
                if (prev != null && pls.AsSpan().SequenceEqual(prev) &&
                    (DateTime.UtcNow - lastSent).TotalSeconds < 0.3)
                {
                    return true;   // 灯没变,不重复推
                }
                int left = 0;
                for (int seq = 1; seq <= 7; seq++)
                {
                    // The first packet has a four-byte header and carries 61 payload bytes. Each
                    // later packet has a three-byte header with its sequence number 2 to 7 and
                    // carries 62.
                    var hdr = seq == 1 ? new byte[] { 0x0a, 0x07, 0x01, 0x06 } : new byte[] { 0x0a, 0x07, (byte)seq };
                    var pk = new byte[65];   // 缓冲区长度 = Feature report 长度
                    hdr.CopyTo(pk, 0); int take = 65 - hdr.Length; Array.Copy(pls, left, pk, hdr.Length, take); left += take;
                    if (seq > 1)
                    {
                        // The short pauses after the first packet and between later ones space out
                        // the Feature writes of a single frame.
                        Delay.Ms(3);
                    }
                    dev.Set(pk);
                    if (seq == 1)
                    {
                        Delay.Ms(2);
                    }
                }
                // prev and lastSent change only after all seven packets were written, so a partial
                // frame is never treated as sent.
                prev = pls;
                lastSent = DateTime.UtcNow;
                return true;
            }
            catch (Exception e)
            {
                // After a failure the interface is dropped. The next Send reopens it, subject to
                // the one-second throttle, and resends the frame in full.
                Log("发送失败:" + e.Message);
                Drop();
                return false;
            }
        }

        public void Release()
        {
            Drop();
        }
    }
}
