/*
 * Pushes live per-key colours to a Moon75 keyboard over HID and puts its original lighting back
 * afterwards. Moon75IO sends one packet and waits for the reply that echoes that packet's command
 * bytes. Moon75Link calls it once per frame: it opens the interface and backs up the function
 * info, starts a session with 0x10, skips or paces the frame, and writes it in chunks through W,
 * which retries. The shared Moon75.Dirty flag is guarded by Moon75.StateLk and records that our
 * colours are on the keyboard; Finish restores the backup only when it is set. Every public entry
 * point on the link takes lk, so frames, restores and resets never overlap.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using HidSharp;

namespace DeviceBattery
{
    /// <summary>Moon75 灯光接口(36B0:2018,FF60,要插线)的读写:发一包,等这一包的回包。</summary>
    sealed class Moon75IO : IDisposable
    {
        readonly HidStream s;
        readonly byte[] rb;
        bool stale;                           // 上一次读超时了,里头可能还有过期回包(见 Q 里的排空)

        Moon75IO(HidStream s)
        {
            this.s = s;
            s.WriteTimeout = 200;
            // Sized to at least 65 bytes so that a report number plus a 64-byte payload always
            // fits, even if the device reports a shorter input length.
            rb = new byte[Math.Max(65, s.Device.GetMaxInputReportLength())];
        }

        public static Moon75IO Open()
        {
            try
            {
                var h = Moon75.Find()?.Open();
                return h == null ? null : new Moon75IO(h);
            }
            catch { return null; }
        }

        /// <summary>
        /// Exceptions from disposing are swallowed, so Drop and Finish can always reset their
        /// state.
        /// </summary>
        public void Dispose() { try { s.Dispose(); } catch { } }

        /// <summary>发一包(先过白名单),等头 2 字节内以 AA 开头、后 3 字节和命令对得上、至少 8 字节的回包,最多等 waitMs。
        /// 等不到返回空数组,下次发之前先排空残留的回包。</summary>
        public byte[] Q(byte[] p, byte[] backup, int waitMs = 1000)
        {
            // The check runs before draining or writing. A rejected packet throws, and inside Send
            // that reaches the outer catch, which drops the link and retries after 3 s.
            if (!Moon75.Allowed(p, backup))
            { Moon75.Log("白名单拦下一包,不发:" + Moon75.Hex(p, 8)); throw new InvalidOperationException("白名单拦下"); }
            if (stale)
            {
                stale = false;
                s.ReadTimeout = 1;                 // 只取已经收到的报文,取到超时为止
                // At most 16 leftover reports are discarded. The first empty read or timeout ends
                // the drain.
                for (int i = 0; i < 16; i++) { try { if (s.Read(rb) <= 0) break; } catch (TimeoutException) { break; } }
            }
            var buf = new byte[65];
            // Byte 0 stays 0 as the report number, and the first 64 bytes of p follow it.
            // Array.Copy throws if p is shorter than 64 bytes.
            Array.Copy(p, 0, buf, 1, 64);
            s.Write(buf);
            var end = DateTime.UtcNow.AddMilliseconds(waitMs);
            while (DateTime.UtcNow < end)
            {
                // The remaining time is recomputed before every read, so unrelated reports do not
                // extend the deadline. The floor of 1 keeps ReadTimeout positive. For example,
                // with waitMs 20 and 15 ms spent on a non-matching report, the next read gets
                // about 5 ms.
                int left = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
                s.ReadTimeout = left;
                int n;
                try { n = s.Read(rb); }
                catch (TimeoutException) { break; }       // 键盘整段不回这一包就认了,留给重试
                // The reply may start at byte 0 or 1, and it needs 8 bytes from that point. The
                // returned slice starts at 0xAA, which is why W can read the status at r[7].
                for (int i = 0; i < 2 && i + 8 <= n; i++) // 在头 2 字节内找回包的开头
                    if (rb[i] == 0xAA && rb[i + 1] == p[1] && rb[i + 2] == p[2] && rb[i + 3] == p[3])
                        return rb[i..n];
            }
            stale = true;                      // 别急着排空:刚超时,回应可能还在路上
            return Array.Empty<byte>();
        }
    }

    /// <summary>Moon75 实时逐键灯效:每帧开会话(10)后写 2E 4 包(0~81 三块 + Home 一包),30 fps;
    /// 连上时备份功能信息,停止发送、停止灯效或退出时写回。</summary>
    sealed class Moon75Link : IFrameLink
    {
        readonly object lk = new();
        Moon75IO io;
        long frameAt;                     // 上一帧开始写的时刻
        bool started;
        DateTime lastTry = DateTime.MinValue;
        DateTime retryAt = DateTime.MinValue;
        DateTime lastSent = DateTime.MinValue;
        DateTime stAt = DateTime.UtcNow;
        readonly HiResWait wait = new HiResWait();
        bool loggedFail;
        bool quitting;                    // 退出:释放之后不再发灯光

        public bool Connected => io != null;
        public int FrameMs => 33;         // 30 fps

        bool missed;                      // 上一帧没写成功(放弃了):这一帧一定发,不然灯停在错的颜色上

        /// <summary>
        /// Quit runs at process exit, so the lighting is written back even when nobody calls
        /// Release. Any error there is ignored.
        /// </summary>
        public Moon75Link() => AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Quit(); } catch { } };

        static void Log(string s) => Moon75.Log(s);

        /// <summary>
        /// Clearing started and prev makes the next connection open a new session and send a full
        /// frame rather than skipping it as unchanged.
        /// </summary>
        void Drop() { io?.Dispose(); io = null; started = false; prev = null; }

        // 上一帧写进去的数据
        byte[] prev;

        // 打开接口并备份功能信息;读两遍不一致或看着不对就不推灯,30 秒后再试
        bool EnsureOpen()
        {
            if (io != null) return true;
            // lastTry limits open attempts to one per second. retryAt adds the longer back-off: 30
            // s after a bad backup and 3 s after a send error.
            if (quitting || (DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
            lastTry = DateTime.UtcNow;
            var h = Moon75IO.Open();
            if (h == null) { if (!loggedFail) { loggedFail = true; Log("找不到 / 打不开灯光接口(36B0:2018 FF60 / 0x61,要插线,先关掉 MR HUB 网页驱动)"); } return false; }
            // Per-connection state is reset here so that a previous link's missed frame or old
            // prev does not carry over.
            io = h; started = false; prev = null; missed = false; loggedFail = false;
            // 上次推的灯还没写回 → 键盘上现在是我们的灯,沿用之前的备份
            byte[] buf; bool dirty;
            lock (Moon75.StateLk) { buf = Moon75.Backup; dirty = Moon75.Dirty && buf != null; }
            // When Dirty is set, the keyboard is still showing our colours. Reading the function
            // info now would back up those colours instead of the original effect, so the older
            // backup is kept.
            if (dirty) { Log($"灯光接口已连上;上次推的灯还没写回,沿用之前的备份(灯效 {buf[2]}),不重读"); return true; }
            // 读两遍功能信息,一致才当备份
            var p3 = Moon75.ReadFunc(h);
            var p4 = Moon75.ReadFunc(h);
            // The backup is accepted only if both reads succeed, are byte-for-byte equal and pass
            // Sane. Otherwise nothing is pushed, because there would be nothing correct to
            // restore.
            if (p3 == null || p4 == null || !p3.AsSpan().SequenceEqual(p4) || !Moon75.Sane(p3))
            {
                var why = p3 == null || p4 == null ? "读不到" : !p3.AsSpan().SequenceEqual(p4) ? "两遍不一致" : "看着不对(" + Moon75.Hex(p3, 8) + ")";
                Log("功能信息" + why + ",不推灯(没有备份就没法照官方写回原灯效),30 秒后再试");
                lock (Moon75.StateLk) { Moon75.Backup = null; }
                Drop(); retryAt = DateTime.UtcNow.AddSeconds(30); return false;
            }
            lock (Moon75.StateLk) { Moon75.Backup = p3; }
            Log($"灯光接口已连上:已备份功能信息 128 字节(两遍一致,灯效 {p3[2]}、亮度 {p3[3]}:{Moon75.Hex(p3, 16)} …);每帧 2E 4 包(0~81 三块 + Home 130 一包),30fps,停止时写回");
            return true;
        }

        int stFrames, stRetry, stRebuild, stLines;  // 健康统计:每 60 秒记一行帧数/重发/重开会话,最多 5 行

        void W(int off, byte[] data)
        {
            // 一包 2E:偏移 off,写 data;回包状态 55 算成功,0F 算失败,其它重发
            for (int n = 0; n < 6; n++)
            {
                // Each attempt waits only 20 ms for a reply. Six attempts bound the time one chunk
                // can take.
                var r = io.Q(Moon75.Pkt(0x2E, off, data.Length, data), null, 20);
                byte ack = r.Length > 7 ? r[7] : (byte)0;
                if (ack == 0x55) return;
                // A reply with status 0F fails at once without retrying. An empty reply never
                // counts as 0F, even though ack is 0 in that case.
                if (r.Length != 0 && ack == 0x0F)
                    throw new RealtimeFail($"off {off} 回包状态 0F(失败)");
                // Only the first 30 retries in each 60-second window are logged. After the fifth
                // stats line the counter stops resetting, so retry logging then stops as well.
                if (stRetry < 30) Log($"off {off} {(r.Length == 0 ? "20ms 没回包" : "回包状态 " + ack.ToString("X2"))},重发(第 {n + 1} 次)");
                stRetry++;
                // After no reply the next attempt follows in 2 ms. After an unexpected status it
                // waits 50 ms.
                if (r.Length == 0) Delay.Ms(2); else Thread.Sleep(50);
            }
            throw new RealtimeFail($"off {off} 重发 6 次都不行");
        }

        /// <summary>键盘部分按 56 字节一包写,再写 Home 一包(偏移 0x104)。</summary>
        void WriteFrame(byte[] k, byte[] h)
        {
            // For example, a 120-byte k goes out as 56, 56 and 8 bytes at offsets 0, 56 and 112.
            // Home is always written at 0x104.
            for (int a = 0; a < k.Length; a += 56) W(a, k[a..Math.Min(k.Length, a + 56)]);
            W(0x104, h);
        }

        /// <summary>推一帧:需要时开会话(10);和上一帧一样且不到 0.15 秒就不发;按 33 ms 节拍写;
        /// 写不进就重开会话整帧重写一次,还不行就放弃这帧。出错时断开,3 秒后重连。</summary>
        public bool Send(byte[] rgb)
        {
            lock (lk)
            {
                if (quitting || !EnsureOpen()) return false;
                try
                {
                    if (!started)
                    {
                        // started is set even when there is no reply, so a silent keyboard does
                        // not get 0x10 again on every frame.
                        var r = io.Q(Moon75.Pkt(0x10, 0, 56, null), null, 1000);
                        started = true;
                        if (r.Length == 0) Log("开始同步(10)没回应");
                    }
                    else if ((DateTime.UtcNow - lastSent).TotalMilliseconds > 250)
                    {
                        // If more than 250 ms have passed since the last written frame, the
                        // session is re-announced before writing.
                        io.Q(Moon75.Pkt(0x10, 0, 56, null), null, 1000);
                        Log($"隔了 {(int)(DateTime.UtcNow - lastSent).TotalMilliseconds} ms,补发 10");
                    }
                    var (k, h) = Moon75.Encode(rgb);
                    var frame = new byte[k.Length + h.Length];
                    k.CopyTo(frame, 0);
                    h.CopyTo(frame, k.Length);
                    // An identical frame is skipped for up to 0.15 s. Because lastSent does not
                    // move on a skip, an unchanged picture is still rewritten about every 0.15 s.
                    // After a missed frame it is always written.
                    if (!missed && prev != null && frame.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSent).TotalSeconds < 0.15) return true;
                    if (frameAt != 0)
                    {
                        double el = Compat.Elapsed(frameAt).TotalMilliseconds;
                        // Pacing is measured from the start of the previous frame. For example, if
                        // 20 ms have passed, it waits 13 ms so frames start 33 ms apart.
                        if (el < 33) wait.Ms(33 - el);
                    }
                    frameAt = Stopwatch.GetTimestamp();
                    // Dirty is set before any chunk is written, so even a partly written frame
                    // leads to a restore later.
                    lock (Moon75.StateLk) Moon75.Dirty = true;
                    missed = false;
                    // Only RealtimeFail gets the rebuild-and-rewrite retry. Timeouts, whitelist
                    // rejections and other errors reach the outer catch and drop the link.
                    try { WriteFrame(k, h); }
                    catch (RealtimeFail e)
                    {
                        stRebuild++;
                        Log(e.Message + ",重开会话(10)整帧重写");
                        io.Q(Moon75.Pkt(0x10, 0, 56, null), null, 1000);
                        try { WriteFrame(k, h); }
                        catch (RealtimeFail e2) { Log("重开后还是写不进:" + e2.Message + ",这帧放弃"); missed = true; }
                    }
                    // prev is cleared after a miss so the next frame cannot be skipped as a
                    // duplicate of colours that never arrived.
                    prev = missed ? null : frame;
                    lastSent = DateTime.UtcNow;
                    stFrames++;
                    // At most five stats lines are written, each covering at least 60 seconds.
                    if (stLines < 5 && (DateTime.UtcNow - stAt).TotalSeconds >= 60)
                    {
                        Log($"60 秒 {stFrames} 帧,重发 {stRetry} 次,重开会话 {stRebuild} 次");
                        stFrames = stRetry = stRebuild = 0;
                        stAt = DateTime.UtcNow;
                        stLines++;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    Log("发送失败:" + e.Message + ",3 秒后重连");
                    Drop();
                    retryAt = DateTime.UtcNow.AddSeconds(3);
                    return false;
                }
            }
        }

        void Finish(string why)
        {
            bool d; lock (Moon75.StateLk) d = Moon75.Dirty;
            if (d)
            {
                // With no open link, a temporary handle is opened for the restore and disposed at
                // the end of this block.
                if (io != null) Moon75.Restore(io, why);
                else { using var h = Moon75IO.Open(); if (h != null) Moon75.Restore(h, why); else Log(why + ":键盘不在,没法写回;插回后下次停止时写回"); }
            }
            Drop();
        }
        public void Release() { lock (lk) Finish("停止发送"); }
        public void Stopped() { lock (lk) Finish("停止灯效"); }
        public void Reset() { lock (lk) Drop(); }
        /// <summary>
        /// quitting stays set, so any later Send or EnsureOpen refuses to push colours over the
        /// restored lighting.
        /// </summary>
        void Quit() { lock (lk) { quitting = true; Finish("退出 Peldera"); } }
        /// <summary>
        /// Marks write failures reported by the keyboard itself, so Send can tell them apart from
        /// I/O errors.
        /// </summary>
        sealed class RealtimeFail(string m) : Exception(m);
    }
}
