/*
 * Drives a per-key lighting feature channel over HID. Each frame's RGB buffer is packed into
 * 64-byte packets of {slot, R, G, B}, placed between a 04 20 header, whose reply is polled for a
 * ready flag, and a 04 02 commit, whose reply marks a drop. Send either runs this exchange inline
 * or, in whole-frame mode, hands the newest frame to a background thread, and ioLock keeps that
 * thread and Release from using the stream at the same time. Whole-frame mode skips frames that
 * never become ready, moves its pace between 25, 20 and 15 frames per second according to drop
 * counts, and logs timing statistics. When an environment profile is set, a SonixRecovery object
 * does all the sending, and the F3 guard and auto no-wait switches each decide their setting from
 * the first 30 frames.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceBattery
{
    /// <summary>
    /// F98 有线灯光口:每键寻址,一包 64 字节、每键 4 字节 {键号, R, G, B}。
    /// 一帧:04 20 命令头(读就绪位) → packets 个颜色包 → 可选零包 → 04 02 提交并读回包(b[4] == FF 表示被丢)。
    /// </summary>
    internal sealed class F98WiredLink : IFrameLink
    {
        /// <summary>
        /// Opened lazily by EnsureOpen and set back to null by Drop after any send exception, so
        /// the next send reopens it.
        /// </summary>
        HidStream stream;
        readonly SonixRecovery recovery;
        bool logged;
        /// <summary>
        /// The last packed color buffer that was committed without a drop; null forces the next
        /// frame to be sent even if it is identical.
        /// </summary>
        byte[] prev;
        /// <summary>
        /// Holds slots 1 through packets*16-1 and never slot 0; for example, 8 packets give slots
        /// 1..127.
        /// </summary>
        readonly int[] lights;
        readonly Func<HidDevice> find;
        readonly string tag;
        /// <summary>
        /// Template for the 04 20 header; it is cloned for each frame, so the F3 guard bytes never
        /// stay in it.
        /// </summary>
        readonly byte[] head;
        // F3 防闪:命令头第 2 组写上 F3 颜色,前 30 帧看它被丢多少,丢得多就关掉。
        int guardFrames;
        int guardDrops;
        /// <summary>
        /// Read from settings at construction, then cleared if f3Fix is false or if more than 20 of
        /// the first 30 frames are dropped.
        /// </summary>
        bool f3Guard = Settings.Bool("lights.sonix.f3Guard", true);
        readonly int spare = -1;        // 留给 F3 的空槽(-1 = 没有)
        byte[] shownF3;                 // 目前键盘上还显示着的 F3 颜色
        readonly bool readyAt4;         // 就绪位除了 b[4] 还认 b[5]
        int statN, statBad, statNotReady;
        DateTime statSince = DateTime.UtcNow;
        bool waitReady;                 // 04 20 里等 b[4]==1 再发这一帧
        readonly bool autoNoWait;       // 前 30 帧看就绪位是不是根本不动:总等不到就改成不等的(照 NOVA75/AK980)
        int probeFrames, probeNotReady;
        int rawLogged;
        readonly int packets;           // 颜色包个数(至少 8)
        readonly bool zeroPacket;       // 颜色包发完后先补一个零包,再发 04 02
        readonly double readyMs;        // 等就绪的最长时间;0 = 沿用 waitReady 的 10 次
        double paceMs;                  // 两次发送之间至少隔这么久;0 = 不隔
        DateTime lastTry = DateTime.MinValue, lastSent = DateTime.MinValue;
        long callAt;                    // 上一次 SendCore 走节奏等待的时刻(秒表)
        // =================== 整帧模式 ===================
        // 一帧等不到就绪就整帧跳过,键盘停在上一整帧的画面上,再按节奏补下一帧。
        readonly bool wholeFrame;
        int paceStep;                  // 节奏档位(PaceSteps 下标):发不完的时候往下降、稳了再升
        int winN;                      // 滑动窗口里的帧数和其中没发上的帧数,用来判断该不该降档
        int winBad;
        int cleanRun;                  // 连续多少帧都顺利发出,用来判断该不该升回去
        int wfSent, wfSkipped, wfDropped, wfLines;   // 统计:发出 / 跳过等不到就绪 / 发出但 04 02 回 FF 被丢 / 已输出几行
        DateTime wfSince = DateTime.UtcNow;
        int wfFinFF, wfFinRecover;     // 04 02 首读是 FF 的次数 / 多读几次收下来的次数
        int wfForced, forceLogs;       // 卡住时强推了几次 / 已经打过几行强推日志(20 行封顶)
        bool forceLog;                 // 这一帧打不打强推行
        bool wfAfterForce;             // 上一帧是强推的 → 下一帧再看 04 20 是不是放回到就绪
        double tRdyMax;                // 整帧模式:04 20 等到就绪的最长一次(ms)
        double tSendSum, tSendMax;     // 整帧:从就绪判定到 04 02 回包(= 发颜色包)的用时
        double tHeadSum;               // 整帧:04 20 到就绪判定的用时(各帧总和)
        int tSendN;
        double tOutSum, tOutMax;       // 整帧:相邻两帧之间的空隙(一帧发完 → 下一帧开始发)
        double tPaceSum;
        int tOutN;
        int brCalls;                   // BeforeRender 被调了几次
        readonly int[] tRdy = new int[7];   // 等就绪:<2、<5、<10、<20、<40、<70、≥70 ms
        DateTime wfGoodAt = DateTime.MinValue; // 上一次 04 02 收下整帧的时刻(用来算键盘停在旧画面多久)
        long sendEndAt;                // 上一帧发完的时刻(相邻两帧之间的空隙算从这里开始)
        int wfRun;                     // 连续没发上(跳过或丢弃)的帧数,到下一次收下整帧才清零
        int wfRunSkip, wfRunDrop;      // 段内:因等不到就绪跳过 / 发出后 04 02 回 FF 被丢
        DateTime wfRunStart;           // 这一段从哪一帧开始的
        DateTime wfRunWin = DateTime.MinValue;  // 当前限频窗的开始(每 10s 重置)
        int wfRunLogN, wfRunHidden;    // 当前限频窗已经打了几行 / 限频没记下的段数
        volatile bool lastOk = true;         // 后台发送线程最近一次的结果
        readonly AutoResetEvent kick = new AutoResetEvent(false);
        readonly object ioLock = new object();   // stream 的串行化:后台发送线程和 Release() 都会碰 stream
        readonly object pendLock = new object(); // pending 的取还锁
        byte[] pending;                  // 整帧模式下等着发送的颜色帧(只保留最新一帧)
        Thread sender;

        /// <summary>
        /// With a recovery object, the connection state comes from it; otherwise this only reports
        /// whether a stream is currently open.
        /// </summary>
        public bool Connected => recovery?.Connected ?? stream != null;

        /// <summary>
        /// 整帧模式:把连续没发上的帧攒成一段,段一结束(一帧被收下)就出一行结果,
        /// 每 10 秒最多记 3 行。
        /// </summary>
        void WholeFrameRun(bool bad, bool skipped)
        {
            var now = DateTime.UtcNow;
            if (bad)
            {
                // wfRun++ == 0 detects the first bad frame of a run, which resets the per-run
                // counters and records the local start time used in the log line.
                if (wfRun++ == 0) { wfRunSkip = wfRunDrop = 0; wfRunStart = DateTime.Now; }
                if (skipped) wfRunSkip++; else wfRunDrop++;
                return;
            }
            // A run is reported only when a frame is accepted and an earlier accepted frame
            // exists, because staleMs is measured from wfGoodAt.
            if (wfRun > 0 && wfGoodAt != DateTime.MinValue) {
                // The window restarts every 10 seconds; within a window the first three finished
                // runs are logged, and later ones are only counted in wfRunHidden, which the next
                // logged line reports and clears.
                if ((now - wfRunWin).TotalSeconds >= 10) { wfRunWin = now; wfRunLogN = 0; }
                var staleMs = (now - wfGoodAt).TotalMilliseconds;
                if (wfRunLogN < 3)
                {
                    wfRunLogN++;
                    Log($"{wfRunStart:HH:mm:ss.fff} 起连续 {wfRun} 帧没发上(等不到就绪跳过 {wfRunSkip}、04 02 回 FF 被丢 {wfRunDrop}),键盘停在旧画面 {staleMs:F0}ms{(wfRunHidden > 0 ? $"(之前限频没记 {wfRunHidden} 段)" : "")}");
                    wfRunHidden = 0;
                }
                else wfRunHidden++;
            }
            // Any accepted frame ends the run and becomes the new starting point for measuring how
            // long the keyboard showed an old picture.
            wfRun = 0; wfGoodAt = now;
        }

        /// <summary>
        /// Self-paced links ask for a 10 ms frame period; the real rate is held by paceMs in
        /// BeforeRender and SendCore.
        /// </summary>
        public int FrameMs => paceMs > 0 ? 10 : 25;
        public bool SelfPaced => paceMs > 0;
        /// <summary>
        /// Render-side pacing for whole-frame mode sleeps until paceMs has passed since the
        /// previous call; for example, with paceMs 40 and 15 ms elapsed it sleeps 25 ms. In every
        /// other mode it returns false without waiting.
        /// </summary>
        public bool BeforeRender(WaitHandle wake)
        {
            if (!wholeFrame || paceMs <= 0) return false;
            brCalls++;
            if (renderAt != 0)
            {
                var over = Compat.Elapsed(renderAt).TotalMilliseconds;
                if (over < paceMs) Delay.Ms(paceMs - over);
            }
            renderAt = Stopwatch.GetTimestamp();
            return true;
        }
        long renderAt;

        public F98WiredLink(Func<HidDevice> find = null, KeySlot[] keys = null,
            string tag = "f98wired", int countAt = 9, bool readyAt4 = false,
            bool allLights = false, bool waitReady = true, bool experimentalRecovery = false,
            int packets = 8, bool zeroPacket = true, double readyMs = 0, double paceMs = 0,
            bool f3Fix = true, bool autoNoWait = false, bool wholeFrame = false)
        {
            this.find = find ?? F98Wired.Find;
            this.tag = tag;
            this.readyAt4 = readyAt4;
            this.waitReady = waitReady;
            this.autoNoWait = autoNoWait;
            // Any value below 8 is raised to 8, so the color buffer is always at least 512 bytes.
            this.packets = Math.Max(8, packets);
            this.zeroPacket = zeroPacket;
            this.readyMs = readyMs;
            this.paceMs = paceMs;
            this.wholeFrame = wholeFrame;
            // Whole-frame mode ignores the paceMs argument and starts at the first step, 1000/25 =
            // 40 ms.
            if (wholeFrame) this.paceMs = 1000 / PaceSteps[0];   // 从最高档开始,发不上去再往下降
            // These are the slots used by real keys, and the F3 spare slot must avoid every one of
            // them.
            var coveredSet = new HashSet<int>((keys ?? F98Wired.Map.Item1).Select(k => k.Slot));
            int amount = this.packets * 16;
            // F3 槽:开 F3 修正时在末尾 16 个槽里找一个没被键占用的空槽给它;否则关掉 F3 防闪。
            if (f3Fix)
            {
                // Scans down through the last 16 slots (127 to 112 with 8 packets) and takes the
                // highest free one; spare stays -1 if all of them are used.
                for (int slot = amount - 1; slot >= amount - 16; slot--)
                    if (!coveredSet.Contains(slot)) { spare = slot; break; }
            }
            else f3Guard = false;
            lights = Enumerable.Range(1, amount - 1).ToArray();
            // countAt sets where the packet count goes, so the default of 9 gives a 10-byte
            // header; the F3 guard later needs at least 8 bytes.
            head = new byte[countAt + 1]; head[0] = 0x04; head[1] = 0x20; head[countAt] = (byte)this.packets;

            var profile = Environment.GetEnvironmentVariable("PELDERA_F98_PROFILE");
            // Recovery is enabled only for the default tag with one of three profile values;
            // count8 moves the count byte to index 8, baseline selects mode 1 and the other two
            // select mode 2.
            if (tag == "f98wired" && (profile == "baseline" || profile == "gap2" || profile == "count8"))
            {
                int at = profile == "count8" ? 8 : 9;
                var recoveryHead = new byte[at + 1];
                recoveryHead[0] = 0x04; recoveryHead[1] = 0x20; recoveryHead[at] = 8;
                recovery = new SonixRecovery(OpenRecoveryTransport, recoveryHead, Log, null, null, profile == "baseline" ? 1 : 2, profile);
            }
        }

        ISonixFeatureTransport OpenRecoveryTransport()
        {
            // Throws instead of returning null, so SonixRecovery sees a failed open as an I/O
            // error.
            var device = find();
            if (device == null) throw new System.IO.IOException("找不到 F98 有线灯光接口");
            return new RecoveryTransport(device);
        }

        /// <summary>
        /// Packs slot s into bytes s*4..s*4+3 from rgb[s*3..s*3+2]; for example, slot 5 sets
        /// a[20]=5 and fills a[21..23] from rgb[15..17]. Slots past the end of a short rgb stay
        /// zero.
        /// </summary>
        byte[] Colors(byte[] rgb)
        {
            var a = new byte[packets * 64];
            foreach (int slot in lights)
            {
                if (rgb.Length >= (slot + 1) * 3)
                {
                    a[slot * 4] = (byte)slot;
                    a[slot * 4 + 1] = rgb[slot * 3];
                    a[slot * 4 + 2] = rgb[slot * 3 + 1];
                    a[slot * 4 + 3] = rgb[slot * 3 + 2];
                }
            }
            // The spare slot is filled only when the header-based F3 guard is off or recovery is
            // sending, so the two F3 measures are never used together.
            if (!f3Guard || recovery != null)
            {
                // Copies rgb[12..14] into the spare slot with slot byte 0x04, but only if that
                // slot's color bytes are still all zero.
                if (spare > 0 && rgb.Length >= 15 && a[spare*4+1] == 0 && a[spare*4+2] == 0 && a[spare*4+3] == 0)
                {
                    a[spare*4]=0x04; a[spare*4+1]=rgb[12]; a[spare*4+2]=rgb[13]; a[spare*4+3]=rgb[14];
                }
            }
            return a;
        }

        void Log(string s)
        {
            try
            {
                // Log lines are appended to lights.log in a fixed subfolder of local application
                // data, and any I/O exception is swallowed so logging can never fail a send.
                var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
            }
            catch { }
        }

        bool EnsureOpen()
        {
            if (stream != null) return true;
            // Reopen attempts are limited to one per second, so a missing device does not cost a
            // device search on every frame.
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
            lastTry = DateTime.UtcNow;
            try { stream = find()?.Open(); } catch { stream = null; }
            if (stream == null) return false;
            stream.WriteTimeout = 200; stream.ReadTimeout = 200;
            // A new stream starts with no known keyboard state, so deduplication, F3 tracking, raw
            // reply logging and the whole-frame windows are all reset.
            prev = null; rawLogged = 0; shownF3 = null;
            if (wholeFrame) { wfSent = wfSkipped = wfDropped = wfLines = 0; wfSince = DateTime.UtcNow; winN = winBad = cleanRun = 0; wfRun = 0; wfGoodAt = DateTime.MinValue; }
            if (!logged) { logged = true; Log("灯光接口已连上" + (wholeFrame ? $"(整帧模式:等到就绪才发、等不到整帧跳过,节奏 {PaceSteps[paceStep]:F0} 帧/秒起)" : "")); }
            return true;
        }

        void Drop() { try { stream?.Dispose(); } catch { } stream = null; }

        /// <summary>
        /// Feature reports are 65 bytes with byte 0 left as the report number; the payload starts
        /// at index 1 and is cut to 64 bytes.
        /// </summary>
        void Put(params byte[] p) { var b = new byte[65]; Array.Copy(p, 0, b, 1, Math.Min(64, p.Length)); stream.SetFeature(b); }
        byte[] Ack()
        {
            // 读完整 65 字节报告(含报告号偏移)。
            var b = new byte[65]; stream.GetFeature(b); return b;
        }

        public bool Send(byte[] rgb)
        {
            if (rgb == null) { Log("发送忽略: 颜色帧为空"); return false; }
            if (!wholeFrame) return SendSync(rgb);
            // Only the reference is stored, so a frame queued while the thread is busy replaces
            // the earlier frame that was not yet sent.
            lock (pendLock) pending = rgb;                       // 最新一帧替换掉上一帧:发送线程总是发当前画面,不积压
            // The sender thread is created on the first whole-frame Send and is a background
            // thread, so it does not keep the process alive.
            if (sender == null)
            {
                sender = new Thread(SenderLoop) { IsBackground = true, Name = tag + " 发送", Priority = ThreadPriority.AboveNormal };
                sender.Start();
                Log("整帧模式:改用单独的发送线程(合成和发送同时进行)");
            }
            kick.Set();
            return lastOk;         // 上一帧的结果
        }

        /// <summary>
        /// 整帧模式的发送线程:被唤醒后把等着的最新一帧发出去,合成和发送同时进行。
        /// </summary>
        void SenderLoop()
        {
            while (true)
            {
                kick.WaitOne();
                // Keeps taking pending until it is empty, so a frame queued during a send is
                // picked up without waiting for another kick.
                while (true)
                {
                    byte[] rgb; lock (pendLock) { rgb = pending; pending = null; }
                    if (rgb == null) break;
                    // ioLock stops Release from disposing the stream in the middle of this frame.
                    try { lock (ioLock) lastOk = SendSync(rgb); }
                    catch (Exception ex) { Log("发送线程出错:" + ex.Message); lastOk = false; }
                }
            }
        }

        bool SendSync(byte[] rgb)
        {
            // The gap is measured from the end of the previous send, which the finally block
            // records even when SendCore throws or returns early.
            if (wholeFrame && sendEndAt != 0)                     // 整帧模式:记相邻两帧之间的空隙
            {
                var gap = Compat.Elapsed(sendEndAt).TotalMilliseconds;
                tOutSum += gap; tOutN++; tOutMax = Math.Max(tOutMax, gap);
            }
            try { return SendCore(rgb); }
            finally { if (wholeFrame) sendEndAt = Stopwatch.GetTimestamp(); }
        }

        bool SendCore(byte[] rgb)
        {
            // With recovery active, packing is the only step done here; pacing, opening and the
            // header/commit exchange are all left to recovery.
            if (recovery != null) return recovery.Send(Colors(rgb));
            if (paceMs > 0)
            {
                // 两帧之间至少隔 paceMs,第一帧不等
                if (callAt != 0)
                {
                    var over = Compat.Elapsed(callAt).TotalMilliseconds;
                    if (over < paceMs) Delay.Ms(paceMs - over);
                }
                callAt = Stopwatch.GetTimestamp();
            }
            // Pacing happens before the open check, so a closed device still waits paceMs on each
            // call.
            if (!EnsureOpen()) return false;
            try
            {
                var d = Colors(rgb);
                // 同一帧画面 0.3 秒内不重发
                if (prev != null && d.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSent).TotalSeconds < 0.3) return true;
                var hdr = (byte[])head.Clone();
                var end = new byte[] { 0x04, 0x02 };
                // The F3 guard puts the F3 color still shown on the keyboard into header bytes
                // 4..7 and the new F3 color into the commit at the same offsets; before any frame
                // is accepted, both use the new color.
                if (f3Guard && rgb.Length >= 15 && hdr.Length >= 8)
                {
                    var show = shownF3 ?? new byte[] { rgb[12], rgb[13], rgb[14] };
                    hdr[4] = 0x04; hdr[5] = show[0]; hdr[6] = show[1]; hdr[7] = show[2];
                    end = new byte[] { 0x04, 0x02, 0, 0, 0x04, rgb[12], rgb[13], rgb[14] };
                }
                // sw times the whole exchange from the header onward, while gw below times only
                // the wait for readiness.
                var sw = Stopwatch.StartNew(); Put(hdr); var ack = Ack();
                if (rawLogged < 5) Log("04 20 回包 " + Convert.ToHexString(ack, 1, 16));
                var gw = Stopwatch.StartNew();
                // There are three polling modes. Whole-frame mode with readyMs polls every 1 ms up
                // to readyMs, whatever waitReady says. Otherwise readyMs polls every 2 ms, but
                // only while waitReady is set. With readyMs 0, up to 10 extra reads are made 1 ms
                // apart.
                if (wholeFrame && readyMs > 0)
                {
                    // Ready means ack[4] is 1, or ack[5] is 1 when readyAt4 is set; the loop
                    // condition is the opposite of that.
                    while (ack[4] != 0x01 && (!readyAt4 || ack[5] != 0x01)) {
                        if (gw.Elapsed.TotalMilliseconds >= readyMs) break;
                        Delay.Ms(1); ack = Ack();
                    }
                }
                else if (readyMs > 0)
                {
                    var rdl = Stopwatch.StartNew();
                    while (waitReady && ack[4] != 0x01 && (!readyAt4 || ack[5] != 0x01)) { if (rdl.Elapsed.TotalMilliseconds >= readyMs) break; Delay.Ms(2); ack = Ack(); }
                }
                else
                    for (int i = 0; waitReady && ack[4] != 0x01 && (!readyAt4 || ack[5] != 0x01) && i < 10; i++, ack = Ack()) Delay.Ms(1);
                bool ready = ack[4] == 0x01 || (readyAt4 && ack[5] == 0x01);
                var tReady = sw.Elapsed.TotalMilliseconds;
                if (wholeFrame && ready)
                {
                    var rdy = gw.Elapsed.TotalMilliseconds;
                    // Histogram of the ready wait; for example, 7 ms falls into bucket 2 (<10).
                    tRdy[rdy < 2 ? 0 : rdy < 5 ? 1 : rdy < 10 ? 2 : rdy < 20 ? 3 : rdy < 40 ? 4 : rdy < 70 ? 5 : 6]++;
                    tRdyMax = Math.Max(tRdyMax, rdy);
                }
                if (!ready) statNotReady++;
                // 整帧模式卡住时,在连续失败的第 0、2、6 帧不等就绪强推一帧
                bool forceStick = wholeFrame && !ready && (wfRun == 0 || wfRun == 2 || wfRun == 6);
                if (forceStick) wfForced++;
                forceLog = forceStick && forceLogs < 20;
                if (wfAfterForce && wholeFrame)                  // 上一帧是强推的:看这一帧 04 20 是不是就绪了
                {
                    wfAfterForce = false;
                    if (forceLogs < 20) { forceLogs++; Log("强推后下一帧 04 20 " + (ready ? "就绪了" : "还是没就绪")); }
                }
                // A skipped frame returns true because the link still works; it counts as bad for
                // both pacing and run reporting.
                if (wholeFrame && !ready && !forceStick)               // 整帧语义:没等到就绪就整帧跳过
                {
                    wfSkipped++; prev = null;          // 丢掉 prev,让下一帧立刻补发
                    if (wfSkipped <= 3) Log($"等了 {gw.Elapsed.TotalMilliseconds:F0}ms 没就绪,这一帧整帧不发(第 {wfSkipped} 次)");
                    WholeFrameTick(bad: true);
                    WholeFrameRun(bad: true, skipped: true);
                    return true;
                }
                // 头 30 帧几乎都等不到就绪位,则关掉等待。
                if (autoNoWait && waitReady && probeFrames < 30)
                {
                    probeFrames++;
                    if (!ready) probeNotReady++;
                    if (probeFrames == 30)
                    {
                        // The threshold is 27 of 30 frames; the decision is made once, because
                        // probeFrames stays at 30 afterwards.
                        if (probeNotReady >= 27) { waitReady = false; Log($"前 30 帧有 {probeNotReady} 帧等不到就绪位,照 NOVA75 / AK980 改成不等就绪(读一次状态就发)"); }
                        else Log($"就绪位正常:前 30 帧没等到 {probeNotReady} 帧,继续等就绪");
                    }
                }
                // Each 64-byte slice of the packed buffer is sent as its own report, with 1 ms
                // between reports.
                for (int pkt = 0; pkt < packets; pkt++) { Put(d.AsSpan(pkt * 64, 64).ToArray()); Delay.Ms(1); }
                if (zeroPacket) Put(new byte[1]);
                Put(end);
                ack = Ack();
                // Makes up to three more reads 2 ms apart; a later reply that is not FF counts as
                // recovered, and the frame is then treated as accepted.
                if (wholeFrame && ack[4] == 0xFF)     // 04 02 首读 FF 时再多读几次
                {
                    wfFinFF++;
                    for (int r = 0; r < 3 && ack[4] == 0xFF; r++, ack = Ack()) Delay.Ms(2);
                    if (ack[4] != 0xFF) wfFinRecover++;
                }
                // ef is the time from the ready decision to the commit reply, and tReady is the
                // time up to that decision.
                if (wholeFrame) { var ef = sw.Elapsed.TotalMilliseconds - tReady; tSendSum += ef; tSendN++; tSendMax = Math.Max(tSendMax, ef); tHeadSum += tReady; }
                if (f3Guard && guardFrames < 30)   // 前 30 帧看提交是不是被丢:丢得多就关掉 F3 防闪
                {
                    guardFrames++; if (ack[4] == 0xFF) guardDrops++;
                    // If more than 20 of 30 commits are dropped, the F3 guard stays off for the
                    // rest of this link's life.
                    if (guardFrames == 30) { if (guardDrops > 20) { f3Guard = false; Log($"F3 防闪(命令包第 2 组填 F3 颜色):前 30 帧被丢 {guardDrops} 帧,固件不认,已关掉、改回原写法"); } else Log($"F3 防闪(命令包第 2 组填 F3 颜色)已开:前 30 帧被丢 {guardDrops} 帧,正常"); }
                }
                if (rawLogged < 5) { rawLogged++; Log("04 02 回包 " + Convert.ToHexString(ack, 1, 16)); }
                if (forceStick)
                {
                    if (forceLog) Log($"没就绪(前面连着 {wfRun} 帧没发上),强推一帧:04 02 回 {ack[4]:X2}{(ack[4] == 0xFF ? "(被丢)" : "(收下了)")}");
                    wfAfterForce = true;
                }
                // A dropped commit still returns true; only an exception makes the send fail.
                bool bad = ack[4] == 0xFF;             // 04 02 回包 FF = 这一帧被丢
                statN++; if (bad) statBad++;
                // In every mode, the counters are logged and reset about every 60 seconds.
                if ((DateTime.UtcNow - statSince).TotalSeconds > 60)
                { Log($"60 秒 {statN} 帧,被丢 {statBad} 帧,没等到就绪 {statNotReady} 帧"); statN = statBad = statNotReady = 0; statSince = DateTime.UtcNow; }
                // shownF3 changes only on accepted commits, so the next header repeats the color
                // the keyboard actually shows.
                if (!bad && rgb.Length >= 15) shownF3 = new byte[] { rgb[12], rgb[13], rgb[14] };
                // Clearing prev after a drop bypasses the 0.3 s duplicate check, so an identical
                // frame is resent at once.
                prev = bad ? null : d;
                lastSent = DateTime.UtcNow;
                if (wholeFrame) { wfSent++; if (bad) wfDropped++; WholeFrameTick(bad); WholeFrameRun(bad, false); }
                return true;
            }
            catch (Exception ex) { Log("发送失败:" + ex.Message); Drop(); return false; }
        }

        /// <summary>每帧记一次结果:跳帧太多就降节奏档位、连续稳了再升,并定期输出统计。</summary>
        void WholeFrameTick(bool bad)
        {
            winN++;
            // Any bad frame resets the clean streak, so stepping up needs 90 accepted frames in a
            // row.
            if (bad) { winBad++; cleanRun = 0; } else cleanRun++;
            const int sample = 30;
            if (winN >= sample)
            {
                // Three or more bad frames in a 30-frame window step down one level; for example,
                // going from 25 to 20 fps changes paceMs from 40 to 50 ms. At 15 fps there is no
                // lower step.
                if (winBad >= 3 && paceStep + 1 < PaceSteps.Length)    // 一成以上发不上去就往下降
                {
                    paceStep++; paceMs = 1000.0 / PaceSteps[paceStep]; cleanRun = 0;
                    Log($"{sample} 帧里跳过 / 被丢 {winBad} 帧,节奏降到 {PaceSteps[paceStep]:F0} 帧/秒");
                }
                winN = winBad = 0;
            }
            // Stepping up also clears the window, so the new rate is judged on new frames only.
            if (cleanRun >= 90 && paceStep > 0)
            {
                paceStep--; paceMs = 1000.0 / PaceSteps[paceStep]; cleanRun = 0; winN = winBad = 0;
                Log($"连续 90 帧都顺,节奏升到 {PaceSteps[paceStep]:F0} 帧/秒");
            }
            var elapsed = (DateTime.UtcNow - wfSince).TotalSeconds;
            // The first three statistics lines come every 10 seconds, and later ones every 60
            // seconds.
            if (elapsed >= (wfLines < 3 ? 10 : 60))
            {
                Log($"{elapsed:F0} 秒统计:整帧发出 {wfSent} 帧(实际 {(wfSent - wfDropped) / elapsed:F1} 帧/秒),等不到就绪整帧跳过 {wfSkipped} 次,04 02 回 FF 被丢 {wfDropped} 帧,卡住时强推 {wfForced} 次,04 02 首读 FF {wfFinFF} 次(多读后收下 {wfFinRecover} 次),当前节奏 {PaceSteps[paceStep]:F0} 帧/秒;" +
                    $"等就绪 <2/<5/<10/<20/<40/<70/≥70ms = {string.Join("/", tRdy)}(最长 {tRdyMax:F0}ms),04 20 到就绪平均 {(tSendN > 0 ? tHeadSum / tSendN : 0):F1}ms,发 8 包到 04 02 回包平均 {(tSendN > 0 ? tSendSum / tSendN : 0):F1}ms(最长 {tSendMax:F0}ms);" +
                    $"两帧之间(上一帧发完到下一帧开始)平均 {(tOutN > 0 ? tOutSum / tOutN : 0):F1}ms(最长 {tOutMax:F0}ms),BeforeRender 调了 {brCalls} 次");
                // The logged rates are computed before this reset; sent minus dropped, divided by
                // the elapsed seconds, gives accepted frames per second.
                wfSent = wfSkipped = wfDropped = wfForced = wfFinFF = wfFinRecover = 0; Array.Clear(tRdy, 0, tRdy.Length);
                tRdyMax = tSendSum = tSendMax = tHeadSum = tPaceSum = 0; tSendN = tOutN = brCalls = 0; tOutSum = tOutMax = 0;
                wfLines++; wfSince = DateTime.UtcNow;
            }
        }

        /// <summary>通道断开:先清等着发的帧,再等当前发送完成后关通道。</summary>
        public void Release()
        {
            // Clearing pending first stops the sender thread from starting another frame after the
            // stream is closed.
            lock (pendLock) pending = null;
            lock (ioLock)
            {
                if (recovery != null) { recovery.Release(); return; }
                Drop();
            }
        }

        /// <summary>
        /// Index 0 is the fastest step, and paceStep only moves within these three entries.
        /// </summary>
        static readonly double[] PaceSteps = { 25, 20, 15 };   // 整帧模式节奏档(帧/秒,从快到慢)

        /// <summary>SonixRecovery 用的 F98 有线 Feature 通道(65 字节报告)。</summary>
        sealed class RecoveryTransport : ISonixFeatureTransport, IDisposable
        {
            readonly F87V1.Dev device;
            public object FrameGate { get; }
            public RecoveryTransport(HidDevice d)
            {
                // Only devices whose feature report length is exactly 65 are accepted; any other
                // device throws before any I/O.
                if (d.GetMaxFeatureReportLength() != 65)
                    throw new System.IO.IOException("F98 Feature 报告不是 65 字节");
                FrameGate = DevGate.Io(d.DevicePath);
                device = new F87V1.Dev(d, "f98wired-diagnostic-v3", null);
            }
            public void Set(byte[] report) => device.Set(report);
            public byte[] Get() => device.Get(0);
            public void Cancel() => device.Cancel();
            public void Dispose() => device.Dispose();
        }
    }
}
