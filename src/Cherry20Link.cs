using System;
using System.Diagnostics;
using System.IO;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// Self-paced link: each frame goes out as a series of 0x12 packets, and each packet waits for its
/// reply before the next is written. Any send error drops the handle, and a later Send reopens it.
/// </summary>
internal sealed class Cherry20Link : IFrameLink
    {
        public Cherry20Link(int pid) { this.pid = pid; }

        const string Tag = "cherry20s";
        readonly int pid;

        // ---- 节拍 ----
        // 方案 A:每帧固定 7 个 0x12,一个一个发,一个一个等回包(≤100ms),完事进下一帧。
        // 33ms 一帧 ≈ 30fps。
        const double PaceMs = 33;
        /// <summary>
        /// Frame payload length that Lio87Proto uses to count and slice the stream packets.
        /// </summary>
        const int Bytes = 384;

        // ---- 状态 ----
        HidStream? stream;
        bool loggedFail;                                // 每次连不上只记一行,不刷屏
        long frameAt;                                   // 本帧开始时间戳
        byte[]? rxBuf;
        bool everReplied;                               // 到底有没有收到过 0x12 回包
        int offMiss;                                    // 多收到几次"匹配不同偏移"的回包
        int frames;                                     // 统计:这 10 秒发了几帧
        int timeouts;                                   // 统计:这 10 秒有几次等不到回包
        int statLines;
        long statAt;
        readonly HiResWait wait = new();

        public bool Connected => stream != null;
        public int FrameMs => 10;
        public bool SelfPaced => true;
        static long Ts => Stopwatch.GetTimestamp();

        static double MsSince(long t) => (Ts - t) * 1000.0 / Stopwatch.Frequency;

        void Log(string s)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "lights.log"),
                    $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n");
            }
            catch { }
        }

        DateTime lastTry = DateTime.MinValue;
        bool EnsureOpen()
        {
            if (stream != null) return true;
            // Opens are tried at most once per second. lastTry starts at MinValue, so the first
            // attempt runs at once.
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;   // 重试得有间隔
            lastTry = DateTime.UtcNow;
            try { stream = Cherry20.Find(pid)?.Open(); } catch { stream = null; }
            if (stream == null)
            {
                if (!loggedFail) { loggedFail = true; Log("找不到 / 打不开灯光接口(FF1C,要用 USB 线;先退出 CHERRY Utility)"); }
                return false;
            }
            stream.WriteTimeout = 200;
            loggedFail = false;
            // The receive buffer is at least 64 bytes, even if the device reports a smaller input
            // report.
            rxBuf = new byte[Math.Max(64, stream.Device.GetMaxInputReportLength())];
            // Adaptive state is per connection: a new device starts with the full 100 ms wait and
            // strict matching again.
            ackMs = 100;
            strictOff = true;
            everReplied = false;
            needDrain = true;                            // 新连接上排一次报告队列
            offMiss = frames = timeouts = statLines = 0;
            statAt = Ts;
            frameAt = 0;
            Log("灯光接口已连上(测试版:0x12 一帧 384 字节 = 7 包,每包等回包 ≤100ms,33ms 一帧;不切软件模式)");
            return true;
        }

        // 清一次 HID 报告队列:把之前没读的回包读干净。
        // 连接刚建立时和等回包超时后做(needDrain),读到队列空为止,最多 256 次。
        bool needDrain = true;
        void Drain()
        {
            // The 1 ms timeout lets the drain stop almost as soon as the queue is empty. The loop
            // cap bounds it to 256 reads.
            stream!.ReadTimeout = 1;
            for (int i = 0; i < 256; i++)
            {
                try { if (stream!.Read(rxBuf!) <= 0) break; } catch { break; }
            }
        }

        // 等本帧这一包的回包:收到"回包头 04 .. .. 12 ..."且和发出去的那一包对得上就算到了。
        // 设备偶尔不带偏移规则回,认错 8 次且从没收到过回包后,只认 [3]=12。
        int ackMs = 100;
        bool strictOff = true;
        bool WaitAck(byte[] req, long tw)
        {
            // tw is taken just before the Write, so the time spent writing counts against ackMs.
            long deadline = tw + (long)(ackMs * Stopwatch.Frequency / 1000.0);
            // 每次把剩下的毫秒数设成 ReadTimeout
            while (Ts < deadline)
            {
                long rem = deadline - Ts;
                // Rounds up and never goes below 1 ms, so a fraction of a millisecond left still
                // gets one short read.
                stream!.ReadTimeout = Math.Max(1, (int)Math.Ceiling(rem * 1000.0 / Stopwatch.Frequency));
                int n;
                try { n = stream!.Read(rxBuf!); }
                catch (TimeoutException) { return false; }
                if (n >= 8 && rxBuf![0] == 0x04 && rxBuf[3] == 0x12
                    && Lio87Proto.IsStreamReply(rxBuf, n, req, strictOff))
                {
                    if (strictOff) offMiss = 0;
                    return true;
                }
                else if (n >= 8 && rxBuf![0] == 0x04 && rxBuf[3] == 0x12
                         && ++offMiss >= 8 && !everReplied && strictOff)
                {
                    strictOff = false;
                    Log("0x12 回包不带偏移,改成只认 [3] = 12");
                }
            }
            return false;
        }

        public bool Send(byte[] rgb)
        {
            // 33ms 节拍(上一帧开始后至少隔 PaceMs);帧间睡眠用 HiResWait 预分配等待器
            if (frameAt != 0)
            {
                double elapsed = MsSince(frameAt);
                if (elapsed < PaceMs)
                    wait.Ms(PaceMs - elapsed);
            }
            else if (stream == null)
            {
                wait.Ms(PaceMs);    // 没连上:也别空转发 HID 操作
            }
            if (!EnsureOpen()) return false;

            try
            {
                byte[] w = Cherry20Frame.Build(rgb, pid);
                // frameAt is set after Build and before the first write, so building the frame
                // does not count toward the pace.
                frameAt = Ts;

                if (needDrain) { Drain(); needDrain = false; }

                for (int i = 0; i < Lio87Proto.StreamPktsOf(Bytes); i++)
                {
                    byte[] pkt = Lio87Proto.StreamPkt(w, i, Bytes);
                    // A packet that is not a 0x12 packet aborts the frame without disconnecting.
                    if (pkt[3] != 0x12) return false;
                    long tw = Ts;
                    stream!.Write(pkt);
                    if (WaitAck(pkt, tw)) everReplied = true;
                    else { timeouts++; needDrain = true; /* 等回包超时:HID 请求队列可能堆了几个没读的回包,下一帧排一次 */ }
                }
                frames++;
                // A device that never answers would cost 7 × 100 ms = 700 ms per frame. With a 5
                // ms wait it costs about 35 ms.
                if (!everReplied && frames >= 5 && ackMs > 5)
                {
                    ackMs = 5;
                    Log("连上后 5 帧都没收到 0x12 回包,每包只等 5ms");
                }

                double s = MsSince(statAt) / 1000.0;
                // Stats use 10-second windows. The first 6 windows are always logged; after that,
                // only windows that had timeouts.
                if (s >= 10)
                {
                    if (statLines < 6 || timeouts > 0)
                    {
                        Log($"10 秒 {frames} 帧({frames / s:0.0} 帧/秒),回包超时 {timeouts} 次");
                        statLines++;
                    }
                    frames = timeouts = 0;
                    statAt = Ts;
                }
                return true;
            }
            catch (Exception ex)
            {
                // This also catches non-timeout read errors thrown by WaitAck. frameAt = 0 makes
                // the next Send sleep PaceMs before retrying.
                Log("发送失败,断开重连:" + ex.Message);
                try { stream?.Dispose(); } catch { }
                stream = null;
                frameAt = 0;
                return false;
            }
        }

        // 要切回时关掉:关 HID 句柄之后键盘约 1 秒回自己的灯效(没有显式"退出软件模式"命令)
        public void Release()
        {
            if (stream != null) Log("停止发送(约 1 秒后键盘自己回板载灯效)");
            try { stream?.Dispose(); } catch { }
            stream = null;
            frameAt = 0;
        }

        // 键盘换了:关掉旧句柄,下一次 Send 才去找新的(不能沿用旧的——那是另一把键盘)
        public void Reset() => Release();
    }
