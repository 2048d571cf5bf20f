/*
 * Streams RGB frames to a keyboard lighting interface over HID. It opens the device lazily and
 * drops and reopens it after failures or removal. Unchanged frames are skipped, and sends are
 * paced by a minimum gap, an optional write period and an optional window around a recurring
 * firmware stall. Callers that see SelfPaced call BeforeRender before computing each frame, then
 * Send, and finally Release. A static weak-reference list shared by all instances lets one
 * DeviceList.Changed handler mark vanished devices on the thread pool, so dev and gone are read
 * across threads.
 */
using System;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;

namespace DeviceBattery
{
    /// IFrameLink:F87 Pro 灯光接口(固件 V1/V2)。
    internal sealed class F87V1Link : IFrameLink
    {
        private readonly Func<HidDevice> find;
        private readonly string tag;
        private readonly byte[] head;                // 含 report id 的帧头
        private readonly Func<HidDevice, byte> ridOf;
        private readonly int[] order;                // 灯号发送顺序(null = 0..125)
        private readonly int minGapMs;               // 这台键盘一帧发送之间的最小间隔
        /// startGap:间隔算"开始发 → 开始发";false 时算"上一帧发完 → 下一帧开始发"。
        private readonly bool startGap;
        private long renderAt;                       // BeforeRender 那一刻:灯效计算 + 发送都在这之后
        private long sendAt;                         // 上一帧开始发送的时刻(startGap=true 的间隔锚点)
        private readonly double keepAlive;           // 距上次发送超过这个秒数就补发一帧(保活 / 恢复快照)
        public bool RawAll;                          // 发送全部 126 灯,调用方自己已按映射表排好顺序
        private readonly string usedNote;            // 连上时经 log 说一次
        /// <summary>
        /// Volatile because CheckGone reads it from a thread-pool thread while Send replaces it.
        /// </summary>
        private volatile F87V1.Dev dev;
        private bool logged;
        private byte[] prev;                         // 上一次真正发出去的 RGB 帧(去重)
        private readonly int[] lights;               // 发送的灯号
        private const double RetryAfterFailS = 3;    // 发送失败后多久再尝试
        private const double ReadyAfterReopenS = 1;  // 掉线重连后静默多久才继续发(让系统彻底恢复)
        private DateTime lastTry = DateTime.MinValue;
        private DateTime lastSent = DateTime.MinValue;
        private DateTime pauseUntil = DateTime.MinValue;
        private readonly double failPauseS;          // 瞬态发送失败时暂停这么久(0=不特判,仍断开重连)
        private int softFails;                       // 连续瞬态失败计数(到 2 次才真断开)
        private DateTime retryAt = DateTime.MinValue;
        private DateTime readyAt = DateTime.MinValue;
        private readonly string opts;                // 板表多给的五项设置(只记日志)
        private readonly byte[] finalRestore;        // 停止时最后写一条,把键盘交回板载灯效;null = 不写
        private readonly double periodMs;            // 两次写之间至少隔这么久(毫秒);0 = 不限
        private readonly double tickS;               // 固件节拍周期(秒);0=无
        private long tickRef;                        // 上一次卡住的时刻(Stopwatch ticks)
        private int tickSkips;                       // 本段因避开节拍而跳过的帧数(只记统计)
        private bool failedBefore;                   // 断开过(Fail 设,掉线重连成功时消费)
        private volatile bool gone;                  // DevicesChanged 确认设备消失时置位,Send 转 Fail
        private static bool watching;                // 只订阅一次(静态跨实例)
        /// <summary>
        /// Weak references keep registration from holding instances alive. Dead entries are pruned
        /// on every Watch call.
        /// </summary>
        private static readonly List<WeakReference<F87V1Link>> live = new();
        private bool yieldLogged;                    // 已写过"不是 F87 Pro"那一行(只记一次)
        private const double ModelRecheckS = 60;     // 推帧中隔多久重读一次 0xA0/0xA3(见 RecheckModel)
        private DateTime modelCheckAt = DateTime.UtcNow;
        private volatile bool keyHint;               // 编辑器按键变动 → 下一帧不做"相同/近似"跳帧
        /// <summary>
        /// Example: if every byte of the new packet is within 2 of the previous one, e.g. 100
        /// becoming 102, the frame is skipped. A single change of 3 sends it.
        /// </summary>
        private const int NearDiff = 2;              // 整帧灯色最大色差 ≤ 这个就视为没变
        private int skipSame, skipNear;
        // 统计:每 10 秒一行、最多 3 行,此后沉默
        private int statN;
        private int statLines;
        private double statSum, statMax;
        private DateTime statAt = DateTime.UtcNow;

        public F87V1Link(Func<HidDevice> find = null, KeySlot[] keys = null, string tag = "f87pro",
            byte[] head = null, int minGapMs = 40, double keepAlive = 3,
            (int[] lights, int nOutputs, int maxSkip, int flushNth)? used = null,
            Func<HidDevice, byte> ridOf = null, int[] order = null, bool startGap = false,
            double failPauseS = 0, double tickS = 0, bool opt1 = false, bool opt2 = false, int opt3 = 0, int opt4 = 0, int opt5 = 0,
            byte[] finalRestore = null, double periodMs = 0)
        {
            // The board table passes five more per-board settings after tickS. This copy of the
            // link has no use for them; they are kept for the connect log only.
            opts = $"{opt1} {opt2} {opt3} {opt4} {opt5}";
            this.finalRestore = finalRestore;
            this.periodMs = periodMs;
            // With no finder given, the link targets the default F87V1 interface.
            this.find = find ?? F87V1.Find;
            this.tag = tag;
            // The header is copied because EnsureOpen overwrites byte 0 with the report id, and
            // the caller's array must not change.
            this.head = (byte[])(head ?? new byte[] { 6, 8, 0, 0, 1, 0, 122, 1 }).Clone();
            this.minGapMs = minGapMs;
            this.keepAlive = keepAlive;
            this.ridOf = ridOf;
            this.order = order;
            this.startGap = startGap;
            this.failPauseS = failPauseS;
            this.tickS = tickS;
            // A null light list is passed on to F87Used.Pack as is.
            lights = used is { } u ? u.lights : null;
            usedNote = used is { } uu ? F87Used.Note(uu) : null;
        }

        public bool Connected => dev != null;

        /// 两帧发送之间至少 minGapMs,下限 25ms。
        public int FrameMs => Math.Max(25, minGapMs);

        public bool SelfPaced => startGap;

        /// 只在 startGap 时起作用:等到离上次灯效计算和上次开始发送都满 minGapMs 再算下一帧。
        public bool BeforeRender(WaitHandle wake)
        {
            // False tells the caller this link does no pacing of its own.
            if (!startGap)
            {
                return false;
            }
            // The first call finds renderAt at 0 and returns at once.
            while (renderAt != 0)
            {
                // The wait is the larger of the two remaining gaps. Example: with a 40 ms gap, a
                // render 15 ms ago and a send start 30 ms ago, it waits max(25, 10) = 25 ms.
                double wait = minGapMs - Compat.Elapsed(renderAt).TotalMilliseconds;
                if (sendAt != 0)
                {
                    wait = Math.Max(wait, minGapMs - Compat.Elapsed(sendAt).TotalMilliseconds);
                }
                if (wait <= 0)
                {
                    break;
                }
                // Rounding up to at least 1 ms keeps the loop from spinning on a zero-length
                // sleep.
                int ms = Math.Max(1, (int)Math.Ceiling(wait));
                if (wake == null)
                {
                    Thread.Sleep(ms);
                }
                else
                {
                    // A signalled wake only ends this slice early. The loop recomputes and exits
                    // only once both gaps have passed.
                    wake.WaitOne(ms);
                }
            }
            // The stamp is taken after waiting, so the next gap counts from when this frame's
            // computation began.
            renderAt = Stopwatch.GetTimestamp();
            return true;
        }

        // 固件节拍:上次卡住之后每 tickS 秒那一刻前后约 150ms 不起新帧。
        private bool InTick()
        {
            // Off when no tick period is configured or no stall has been recorded yet.
            if (tickS <= 0 || tickRef == 0)
            {
                return false;
            }
            var t = Compat.Elapsed(tickRef).TotalSeconds;
            // The first second after a stall is never blocked.
            if (t < 1)
            {
                return false;
            }
            var phase = t % tickS;
            // The window runs from 60 ms before to 90 ms after each multiple of tickS. Example
            // with tickS 5: t = 9.95 (phase 4.95) and t = 10.05 (phase 0.05) are both inside it.
            return phase > tickS - 0.06 || phase < 0.09;
        }
        /// <summary>
        /// Makes the stall starting at t0 the new reference for InTick and logs how far it drifted
        /// from the expected beat.
        /// </summary>
        private void TickLock(long t0, double ms)
        {
            if (tickS <= 0 || t0 == 0)
            {
                return;
            }
            if (tickRef != 0)
            {
                var d = Compat.Elapsed(tickRef, t0).TotalSeconds;
                // k is the nearest whole number of beats. Example: tickS 5 and d 10.12 s give k 2
                // and err 0.12 s, logged as +120ms.
                double k = Math.Round(d / tickS), err = d - k * tickS;
                Log($"卡了 {ms:0}ms,离上次卡住 {d:0.00} 秒,和 {tickS:0} 秒节拍差 {err * 1000:+0;-0}ms(这期间避开节拍 {tickSkips} 次)");
            }
            else
            {
                Log($"卡了 {ms:0}ms,之后每 {tickS:0} 秒那一刻前后约 150ms 不起新帧(看固件是不是固定节拍卡住)");
            }
            // Re-anchoring here means later windows follow the most recent stall, not the first
            // one.
            tickRef = t0;
            tickSkips = 0;
        }

        /// 设备列表变化时在线程池查各实例的设备是否还在;不在 → 置 gone、取消 IO。
        /// 只订阅一次(静态):实例按弱引用登记。
        private static void Watch(F87V1Link l)
        {
            // Registration and the subscribe-once flag share this lock, so two instances can't
            // both subscribe.
            lock (live)
            {
                live.RemoveAll(w => !w.TryGetTarget(out _));
                // An instance that reconnects is registered only once.
                if (!live.Any(w => w.TryGetTarget(out var x) && x == l))
                {
                    live.Add(new WeakReference<F87V1Link>(l));
                }
                if (watching)
                {
                    return;
                }
                watching = true;
            }
            try
            {
                // The handler hands work to the thread pool so device enumeration doesn't run on
                // the event thread. If subscribing throws, watching stays true and no later call
                // retries.
                DeviceList.Local.Changed += (_, _) => Task.Run(CheckGone);
            }
            catch
            {
            }
        }

        private static void CheckGone()
        {
            List<F87V1Link> cur;
            lock (live)
            {
                // Only connected instances are snapshotted under the lock. The slow enumeration
                // below runs outside it.
                cur = live.Select(w => w.TryGetTarget(out var x) ? x : null)
                    .Where(x => x?.dev != null).ToList();
            }
            if (cur.Count == 0)
            {
                return;
            }
            HashSet<string> paths;
            try
            {
                // Paths are compared case-insensitively, and a null path counts as empty.
                paths = DeviceList.Local.GetHidDevices()
                    .Select(d => d.DevicePath ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return;   // 枚举本身失败:别动(下一条事件再看)
            }
            foreach (var l in cur)
            {
                var d = l.dev;
                if (d != null && !paths.Contains(d.Path))
                {
                    // gone is set before cancelling, so the exception from the cancelled write
                    // fails the soft-failure filter in Send and leads to a full Fail.
                    l.gone = true;
                    d.Cancel();
                }
            }
        }

        private void Log(string s)
        {
            try
            {
                // Every instance appends to the same log file under local application data, and
                // any I/O error is swallowed so logging can never break sending.
                var f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(f);
                File.AppendAllText(Path.Combine(f, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
            }
            catch
            {
            }
        }

        private bool EnsureOpen()
        {
            if (dev != null)
            {
                return true;
            }
            // Open attempts are throttled to one per second, whatever their outcome.
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 1)
            {
                return false;
            }
            if (DateTime.UtcNow < retryAt)
            {
                return false;   // 发送失败后退避,避免逐帧重开
            }
            // The attempt time is recorded before trying, so a throwing find still counts toward
            // the one-second throttle.
            lastTry = DateTime.UtcNow;
            try
            {
                var d = find();
                // For the default tag, a model id already cached for this path that isn't a known
                // model blocks opening. With no cached id, opening goes ahead.
                if (d is not null && tag == "f87pro")
                {
                    if (F87V1.Cached(d.DevicePath) is int pid && !F87V1.Models.ContainsKey(pid))
                    {
                        if (!yieldLogged)
                        {
                            yieldLogged = true;
                            Log($"型号 0x{pid:X4} 不是 F87 Pro,不打开灯光接口");
                        }
                        return false;
                    }
                }
                if (d is not null && ridOf is not null)
                {
                    byte rid = ridOf(d);
                    // A report id of 0 from ridOf means no usable report was found, and the link
                    // stays closed.
                    if (rid == 0)
                    {
                        if (!logged)
                        {
                            logged = true;
                            Log("灯光接口上找不到推帧用的 Feature report");
                        }
                        return false;
                    }
                    // The found report id replaces the header's first byte for every later packet.
                    head[0] = rid;
                }
                dev = d is null ? null : new F87V1.Dev(d, tag);
            }
            catch (Exception e)
            {
                dev = null;
                // The logged flag is also set by the first successful connect, so after that, open
                // errors are no longer logged.
                if (!logged)
                {
                    Log(e.Message);
                }
            }
            if (dev is null)
            {
                return false;
            }
            // Clearing gone, registering, resetting the model-check timer and clearing prev mean
            // the first frame after any connect is always sent in full.
            gone = false;                    // 新设备实例;防上一轮 DevicesChanged 晚到误报
            Watch(this);
            modelCheckAt = DateTime.UtcNow;  // 新实例:从打开开始计,免得打开瞬间就重读
            prev = null;
            // 统计每次连上重置(按台计)
            statLines = 0; statN = 0;
            skipSame = skipNear = 0;
            statSum = statMax = 0;
            statAt = DateTime.UtcNow;
            if (!logged)
            {
                logged = true;
                Log("灯光接口已连上");
            }
            Log($"跳帧:相同 / 差 ≤{NearDiff} 不发,静止 {keepAlive:0.###} 秒补一帧;板表另给 {opts}");
            // failedBefore is consumed here, so only the first successful open after a Fail waits
            // ReadyAfterReopenS.
            if (failedBefore)
            {
                // 掉线后首次重连:给系统一点时间彻底恢复,再开始发帧
                failedBefore = false;
                readyAt = DateTime.UtcNow.AddSeconds(ReadyAfterReopenS);
                Log($"掉线后重新连上,等 {ReadyAfterReopenS:0} 秒再发");
            }
            if (usedNote is not null)
            {
                Log(RawAll ? "校准:0~125 号灯按界面原样发" : usedNote);
            }
            return true;
        }

        /// <summary>
        /// Dispose errors are ignored. With dev null, the next Send tries to reopen, still subject
        /// to the one-second throttle and retryAt.
        /// </summary>
        private void Drop()
        {
            try { dev?.Dispose(); } catch { }
            dev = null;
        }

        // 发送失败 → 断开、停 RetryAfterFailS 再连
        private void Fail(string why)
        {
            // The log line, drop, reconnect flag and back-off are set together so EnsureOpen waits
            // RetryAfterFailS and then applies the post-reconnect quiet period.
            Log($"{why},停发 {RetryAfterFailS:0} 秒再重连");
            Drop();
            failedBefore = true;
            retryAt = DateTime.UtcNow.AddSeconds(RetryAfterFailS);
        }

        /// 推帧中每隔 ModelRecheckS 重读型号(0xA0/0xA3):枚举身份相同的别的键盘区分不了,
        /// 读到的不是 F87 Pro → 停推、断开灯光接口、交给对应的键盘。只限 f87pro。
        private bool RecheckModel()
        {
            // A recheck runs only for the default tag, while connected, at least 60 s after the
            // last one, and when F87V1.GaveUp reports true for this path.
            if (tag != "f87pro" || dev is not { } d ||
                (DateTime.UtcNow - modelCheckAt).TotalSeconds < ModelRecheckS ||
                !F87V1.GaveUp(d.Path))
            {
                return false;
            }
            // The timer is restarted before reading, so a null or failed read isn't retried on
            // every frame.
            modelCheckAt = DateTime.UtcNow;
            // A null result or a known model keeps the link pushing frames.
            if (F87V1.Recheck(d) is not { } pid || F87V1.Models.ContainsKey(pid))
            {
                return false;
            }
            Log($"推帧中重读到型号 0x{pid:X4}{F87V1.Note(pid)},不是 F87 Pro:停推、断开灯光接口,交给对应的键盘");
            Drop();
            // The interface is dropped before HandOff, so this link no longer holds it. Send then
            // returns false for this frame.
            F87V1.HandOff();
            return true;
        }

        /// <summary>
        /// True means the frame was handled, either written or deliberately skipped. False means
        /// not connected, removed, handed off or failed hard. The checks run in order: open,
        /// removal, quiet or pause period, model recheck, dedup, gap, tick window, write.
        /// </summary>
        public bool Send(byte[] rgb)
        {
            if (!EnsureOpen())
            {
                return false;
            }
            // gone is checked after EnsureOpen because a fresh open clears it. A stale flag from
            // the previous device cannot trigger here.
            if (gone)
            {
                Fail("灯光接口不见了(拔线 / 掉线)");
                return false;
            }
            if (DateTime.UtcNow < readyAt || DateTime.UtcNow < pauseUntil)
            {
                // No timestamps or prev change while paused, so the first frame after the pause is
                // judged normally.
                return true;   // 重连静默 / 瞬态故障停发:不消费帧,退避时间过了再继续
            }
            if (RecheckModel())
            {
                return false;
            }
            long t0 = 0;
            try
            {
                // The packet is built before the dedup test so comparisons cover exactly the bytes
                // that would be written.
                var msg = F87Used.Pack(head, RawAll ? null : lights, rgb, order);
                // Skipping applies only when a previous frame exists, no key hint is pending and
                // the last send was within keepAlive. Example: with keepAlive 3, an unchanged
                // frame goes out again once 3 s have passed.
                if (prev != null && !keyHint &&
                    (DateTime.UtcNow - lastSent).TotalSeconds < keepAlive)
                {
                    if (msg.AsSpan().SequenceEqual(prev))
                    {
                        skipSame++;
                        return true;
                    }
                    if (MaxDiff(msg, prev) <= NearDiff)
                    {
                        skipNear++;     // 差别小到键盘上看不出
                        return true;
                    }
                }
                // In self-paced mode the gap counts from the previous send start. Otherwise it
                // counts from the previous send end and allows 80% of minGapMs, e.g. 32 ms for a
                // 40 ms gap.
                if (startGap)
                {
                    if (sendAt != 0 && Compat.Elapsed(sendAt).TotalMilliseconds < minGapMs)
                    {
                        return true;   // 离上次开始发不到 minGapMs:这一轮不发
                    }
                }
                else if (minGapMs > 0 && (DateTime.UtcNow - lastSent).TotalMilliseconds < minGapMs * 0.8)
                {
                    return true;   // 发送快于键盘承受 → 作废这一轮
                }
                // Frames in the tick window are dropped, not delayed, and counted for the next
                // stall log line.
                if (InTick())
                {
                    tickSkips++;
                    return true;   // 避开节拍窗
                }
                // t0 is taken before the periodMs wait, so sendAt, the stats and the stall test
                // all include that wait.
                t0 = Stopwatch.GetTimestamp();
                if (startGap)
                {
                    sendAt = t0;
                }
                // Example: periodMs 20 with the last write finished 12 ms ago sleeps the remaining
                // 8 ms.
                if (periodMs > 0) { var w = periodMs - (DateTime.UtcNow - lastSent).TotalMilliseconds; if (w > 0) Delay.Ms(w); }
                dev.Set(msg);
                // prev, lastSent, keyHint and softFails change only after a successful write, so
                // skipped or failed frames leave the dedup baseline intact.
                prev = msg;
                lastSent = DateTime.UtcNow;
                keyHint = false;
                softFails = 0;
                // Timing stats are kept only when a minimum gap is configured.
                if (minGapMs > 0)
                {
                    var ms = Compat.Elapsed(t0).TotalMilliseconds;
                    Stat(ms);   // 统计:每帧发送耗时
                }
                // A write taking over 2 s is treated as a firmware stall and becomes the new tick
                // anchor.
                if (tickS > 0 && Compat.Elapsed(t0).TotalMilliseconds > 2000)
                {
                    TickLock(t0, Compat.Elapsed(t0).TotalMilliseconds);
                }
                return true;
            }
            catch (Exception e) when (failPauseS > 0 && !gone && softFails < 2)
            {
                // A nonzero t0 means the failure came during the wait or write, so its moment
                // anchors the tick windows.
                if (t0 != 0)
                {
                    TickLock(t0, Compat.Elapsed(t0).TotalMilliseconds);
                }

                softFails++;
                pauseUntil = DateTime.UtcNow.AddSeconds(failPauseS);
                // Clearing prev makes the first frame after the pause go out in full.
                prev = null;   // 恢复后整帧重发
                Log($"发送失败:{e.Message}(连续第 {softFails} 次),不断开,停 {failPauseS:0.#} 秒再发");
                return true;
            }
            catch (Exception e)
            {
                // softFails is reset so the next connection starts with a fresh allowance of soft
                // failures.
                softFails = 0;
                Fail("发送失败:" + e.Message + (gone ? "(接口已经不见了)" : ""));
                return false;
            }
        }

        /// 编辑器刚改过按键:下一帧照发(不走"相同/近似"跳帧)
        public void Hint(bool keysChanged)
        {
            if (keysChanged)
            {
                keyHint = true;
            }
        }

        /// <summary>
        /// Accumulates per-frame write times and logs once at least 10 s have built up. Counters
        /// reset after each line, and logging stops after three lines until the next connect resets
        /// statLines.
        /// </summary>
        private void Stat(double ms)
        {
            if (statLines >= 3)
            {
                return;
            }
            statN++;
            statSum += ms;
            statMax = Math.Max(statMax, ms);
            var span = (DateTime.UtcNow - statAt).TotalSeconds;
            if (span < 10)
            {
                return;
            }
            Log($"10 秒统计:发了 {statN} 帧({statN / span:0.0} 帧/秒),每帧发送平均 {statSum / statN:0.0}ms、最长 {statMax:0.0}ms;跳过 相同 {skipSame} 帧 / 差 ≤{NearDiff} {skipNear} 帧");
            statN = 0;
            skipSame = skipNear = 0;
            statSum = statMax = 0;
            statAt = DateTime.UtcNow;
            statLines++;
        }

        // 两组 RGB 帧的最大逐字节差(长度不同 = 不是同一层,算大差)
        private static int MaxDiff(byte[] a, byte[] b)
        {
            if (a.Length != b.Length)
            {
                return 255;
            }
            var m = 0;
            for (var i = 0; i < a.Length; i++)
            {
                var d = Math.Abs(a[i] - b[i]);
                if (d > m)
                {
                    m = d;
                    if (m > NearDiff)
                    {
                        break;     // 已知判"不跳",再往下比没意义
                    }
                }
            }
            return m;
        }

        /// <summary>
        /// The restore command is written only while connected. A failed write is logged, and the
        /// interface is dropped either way.
        /// </summary>
        public void Release()
        {
            if (dev != null && finalRestore != null)
                try { dev.Set(finalRestore); Log("已写交回板载灯效的命令 " + BitConverter.ToString(finalRestore)); } catch (Exception e) { Log("交回板载灯效的命令没写成:" + e.Message); }
            Drop();
        }
    }
}
