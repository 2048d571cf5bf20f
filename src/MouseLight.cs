/*
 * Makes a supported mouse's light follow a keyboard's lighting. A background thread takes the last
 * frame sent by the first actively playing keyboard, averages the colours of its mapped key slots,
 * smooths the result and writes a direct colour command. Probe finds the mouse and starts the
 * thread once. Wake, Suspend and Shutdown only set volatile flags and close the stream, and the
 * loop reopens it on demand. The stream, its connection and outLen are guarded by the io lock. The
 * volatile status fields are read by Ui and Hex from other threads.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceBattery
{
    /// <summary>鼠标灯跟随键盘:取正在播放的键盘上一帧各键颜色的加权平均,平滑后发给支持的鼠标。
    /// 设备协议(帧格式、白名单、查询)在 MouseProto 里,这里只取色、配速和管连接。</summary>
    internal static class MouseLight
    {
        public const string NewSince = "1.1.3";

        public static volatile bool Present;                     // 给界面用
        static volatile MouseProto.Conn presentConn;             // 给日志和界面用
        /// <summary>
        /// Suspend, Shutdown and the loop all close or use the stream under this lock. The loop
        /// therefore rechecks its flags after taking it.
        /// </summary>
        static readonly object io = new();                       // 发包和开关连接用的锁
        static HidStream s;
        static MouseProto.Conn conn;
        /// <summary>
        /// Set together with s and conn in EnsureOpen and handed to MouseProto.Frame. Close leaves
        /// it unchanged.
        /// </summary>
        static int outLen;
        static bool aliveOk = true;                              // 鼠标在线
        /// <summary>
        /// A value of 0 forces Alive to query at the next frame after a connection opens.
        /// </summary>
        static double aliveAt;
        static volatile bool wake;                               // 电脑从睡眠里醒了:要关掉这条连接
        static volatile bool suspended;                          // 电脑睡着了:别发
        static volatile bool quit;
        static volatile string why = "";                         // 给界面看:没在跟随的原因
        static volatile string src;                              // 现在跟随的键盘
        static volatile bool shown;                              // 鼠标正在显示跟随的颜色
        static double fps;
        static string hex;
        /// <summary>鼠标现在显示的颜色("#RRGGBB");没在跟随时是 null。</summary>
        public static string Hex => shown ? hex : null;
        /// <summary>
        /// Ui shows err only for 10 seconds after this time.
        /// </summary>
        static double errAt;
        static Thread thread;
        static string err;
        static string lastErrLog;                                // 相同的错误不重复写
        static double lastErrLogAt;
        public static bool Follow { get => Settings.Bool("mouse.follow", false); set => Settings.Set("mouse.follow", value); }

        // 无线时的发送帧率,10~60
        static double WirelessFps => Math.Clamp(Settings.Double("mouse.wirelessFps", 60.0), 10, 60);

        public static void Log(string m)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(dir);
                // Write failures are ignored, so logging can never stop the light thread.
                File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [mouse] {m}\n");
            }
            catch { }
        }

        // 同一行错误只在第一次和隔 300 秒写日志
        static void Fail(string m)
        {
            err = m; errAt = Now.Seconds;
            // err and errAt are updated on every call, but logging is rate-limited. A message
            // logged at 0 s and repeated at 100 s is not written again. A repeat at 301 s is.
            if (m != lastErrLog || errAt - lastErrLogAt > 300) { lastErrLog = m; lastErrLogAt = errAt; Log("出错 " + m); }
        }

        /// <summary>按 MouseProto.Models 清单里的 VID/PID/报告号找出支持的鼠标。</summary>
        static (HidDevice d, MouseProto.Conn c)? Find()
        {
            // The first match in Models order wins. The usage page goes into the upper 16 bits,
            // with 1 in the lower 16.
            foreach (var m in MouseProto.Models) foreach (var c in m.Conns)
            {
                var d = HidFind.Find(m.Vid, c.Pid, (uint)(m.Page << 16 | 1), reportId: c.Rid);
                if (d != null) return (d, c);
            }
            return null;
        }

        /// <summary>检测鼠标在不在;在就起灯光线程。</summary>
        public static void Probe()
        {
            var f = Find();
            // Logs only when presence or the product id changes, so repeated probes stay quiet.
            if (f.HasValue != Present || f?.c.Pid != presentConn?.Pid)
                Log(f != null ? $"找到鼠标 0B05:{f.Value.c.Pid:X4}({f.Value.c.Title})" : "鼠标不见了");
            presentConn = f?.c;
            Present = f != null;
            // The thread field is never cleared, so at most one light thread is started. After
            // Shutdown none is started again.
            if (Present && thread == null && !quit)
            {
                thread = new Thread(Loop) { IsBackground = true, Name = "lights.mouse", Priority = ThreadPriority.AboveNormal };
                thread.Start();
            }
        }

        /// <summary>醒了:灯光线程关掉现在的连接,下一帧重新打开。</summary>
        public static void Wake() { suspended = false; wake = true; }

        /// <summary>
        /// The flag is set before taking the lock. A loop waiting on io then sees it and skips the
        /// write.
        /// </summary>
        public static void Suspend() { suspended = true; lock (io) Close(); }

        public static void Shutdown() { quit = true; lock (io) Close(); }

        // 过白名单(MouseProto.Frame),不在白名单里的不发
        static void Write(byte[] data)
        {
            var out_ = MouseProto.Frame(data, conn, outLen);
            // Only the first 8 bytes are logged. The exception reaches the loop's catch, which
            // closes the stream and reconnects.
            if (out_ == null) { Log("拦下一包不在白名单里的命令 " + BitConverter.ToString(data.Take(8).ToArray()).Replace('-', ' ')); throw new InvalidOperationException("命令不在白名单里"); }
            s.Write(out_);
        }

        static byte[] Query(byte[] req)
        {
            Write(req);
            // 0.4 秒内等报告号对、头 2 字节和请求一样的回包
            var end = Now.Seconds + 0.4;
            var buf = new byte[Math.Max(65, s.Device.GetMaxInputReportLength())];
            while (Now.Seconds < end)
            {
                int n;
                try { n = s.Read(buf); } catch (TimeoutException) { return null; }
                // Reports with a different report number are skipped, but they still count against
                // the 0.4 s deadline.
                if (n <= 0 || buf[0] != conn.Rid) continue;
                var p = MouseProto.Payload(buf, n);
                // A reply must be longer than 2 bytes and echo the first two request bytes.
                if (p.Length > 2 && p[0] == req[0] && p[1] == req[1]) return p;
            }
            return null;
        }

        /// <summary>打开鼠标的灯光接口;Omni 连法先查一下型号写进日志。</summary>
        static bool EnsureOpen()
        {
            if (s != null) return true;
            var f = Find();
            if (f == null) { Fail("找不到鼠标"); return false; }
            var (d, c) = f.Value;
            // A failed open leaves s null, so the next frame tries again after the loop's 2-second
            // pause.
            if (!d.TryOpen(out var h) || h == null) { Fail("打不开鼠标的灯光接口（先退出鼠标的官方驱动软件）"); return false; }
            s = h;
            s.ReadTimeout = 400;
            s.WriteTimeout = 500;
            conn = c;
            try
            {
                outLen = d.GetMaxOutputReportLength();
                var model = "";
                if (c.Kind == "omni")
                {
                    var ms = Query(MouseProto.ModelQ());
                    // The model is read from reply bytes 4 to 15. Only printable ASCII is kept, so
                    // padding and control bytes drop out.
                    if (ms != null && ms.Length > 4) model = new string(ms.Skip(4).Take(12).Where(x => x >= 32 && x < 127).Select(x => (char)x).ToArray());
                }
                Log($"打开 0B05:{c.Pid:X4}({c.Title},报告号 {c.Rid},输出 {outLen} 字节)" + (model.Length > 0 ? " 型号 " + model : ""));
                // The old error is cleared so Ui stops showing it once the mouse is open again.
                aliveAt = 0; err = null;
                return true;
            }
            catch (Exception e) { Fail("打开时出错 " + e.Message); Close(); return false; }
        }

        static void Close()
        {
            try { s?.Dispose(); } catch { }
            s = null;
            conn = null;
        }

        /// <summary>Omni 连法下问鼠标在不在线:在线时 10 秒问一次,不在线时 2 秒问一次;其它连法总当在线。</summary>
        static bool Alive(double now)
        {
            if (conn?.Kind != "omni") return true;
            // For example, while online a check at 4 s after the last one returns the cached
            // result, and at 10 s it queries. While offline it queries every 2 s.
            if (now - aliveAt < (aliveOk ? 10 : 2)) return aliveOk;
            aliveAt = now;
            var a = MouseProto.AliveReply(Query(MouseProto.Alive()));
            // No reply (null) counts as offline, just like a reply that says offline.
            var ok = a == true;
            if (ok != aliveOk) Log(ok ? "Omni:鼠标在线" : "Omni:鼠标不在线(" + (a == null ? "没回应" : "回包 [4]≠1") + "),先不发");
            return aliveOk = ok;
        }

        public static object Ui()
        {
            bool on = Follow;
            string e = err != null && Now.Seconds - errAt < 10 ? err : null;
            string w = why;
            // Priority order: no mouse, then following switched off, then an error from the last
            // 10 s, then the live following line, then why, then a waiting message.
            string st = Present
                ? (on ? (e ?? (shown && src != null ? $"正在跟随「{src}」· {Math.Round(fps)} 帧/秒"
                      : (w != null && w.Length > 0 ? w : "等键盘播放灯效")))
                       : "已关闭，鼠标显示它自己的灯效")
                : "没有连接支持的鼠标";
            return new { mouse = Present, follow = on, kind = presentConn?.Title, status = st, hex = shown ? hex : null };
        }

        // 每把键盘参与取色的灯位(按键布局缓存)
        static readonly System.Collections.Generic.Dictionary<KeySlot[], int[]> slots = new();
        static readonly HiResWait pace = new HiResWait();

        static bool Active(Lights l)
        {
            var p = l.Player;
            // A keyboard counts only if it is playing or showing an overlay, not idle-paused,
            // connected, and it sent a frame within the last second.
            return (p.Playing || p.OverlayOnly) && !p.IdlePaused && p.Connected && Now.Seconds - p.LastSentAt < 1;
        }

        /// <summary>
        /// For example, 255.6 rounds to 256 and clamps to 255, and -0.4 becomes 0.
        /// </summary>
        static byte B(double v) => (byte)Math.Clamp(Math.Round(v), 0, 255);

        static void Loop()
        {
            (double r, double g, double b)? last = null;
            double last0 = 0;                                    // 上一次取色的时间
            double lastMs = 0;                                   // 上一次有键盘在播放的时间
            byte[] lastSent = null;                              // 上一包发出去的颜色
            double sentAt = 0;
            double t0 = Now.Seconds, sentWin = Now.Seconds;      // 算帧率 / 每 60 秒说一遍发包数
            int frames = 0, sentN = 0;
            while (!quit)
            {
                double now0 = Now.Seconds;
                GameEco.Apply(ThreadPriority.AboveNormal);
                if (wake)
                {
                    wake = false;
                    lock (io) Close();
                    // Clearing last and lastSent means the first colour after waking is sent at
                    // once, without smoothing.
                    lastSent = null; last = null;
                }
                // While asleep the loop only polls every 300 ms and sends nothing.
                if (suspended) { shown = false; src = null; why = "电脑睡眠中"; fps = 0; Thread.Sleep(300); }
                else
                {
                    if (now0 - sentWin >= 60)
                    {
                        // Reports the average send rate over the window only if something was
                        // sent.
                        if (sentN > 0) Log($"60 秒发了 {sentN} 包(约 {sentN / (now0 - sentWin):0.0} 包/秒){GameEco.Tail}");
                        sentN = 0; sentWin = now0;
                    }
                    if (!Follow)
                    {
                        lock (io) { if (s != null) { Log("开关关掉,停发"); Close(); } }
                        shown = false; src = null; why = ""; fps = 0;
                        lastSent = null; last = null;
                        Thread.Sleep(300);
                    }
                    else
                    {
                        Lights l = null; byte[] lastGood = null;
                        // Errors while enumerating keyboards are ignored, and that pass is treated
                        // as having no active keyboard.
                        try { l = Lights.All.FirstOrDefault(Active); lastGood = l?.Player.LastSent; }
                        catch { }
                        if (l == null || lastGood == null || lastGood.Length == 0)
                        {
                            // Gaps of up to 3 s keep the connection and state, so a short pause in
                            // playback does not close and reopen the mouse.
                            if (now0 - lastMs > 3)
                            {
                                lock (io) { if (s != null) { Log("没有键盘在播放,停发"); Close(); } }
                                shown = false; src = null; why = "没有键盘在播放灯效，鼠标停在最后的颜色"; fps = 0;
                                lastSent = null; last = null;
                            }
                            Thread.Sleep(100);
                        }
                        else
                        {
                            lastMs = now0;
                            int[] slots2;
                            lock (slots) if (!slots.TryGetValue(l.Keys, out slots2))
                                slots[l.Keys] = slots2 = l.Keys.Where(k => k.Rect.Width > 0 && k.Rect.Height > 0 && k.Slot < 128).Select(k => k.Slot).ToArray();
                            var cur = MouseProto.Wavg(lastGood, slots2);
                            // On the first frame the average is used as is. Later it moves part of
                            // the way toward the new average. For example, from red 100 toward 200
                            // with k2 0.25 gives 125.
                            double k2 = last == null ? 1 : MouseProto.SmoothK(now0 - last0);
                            var (cr, cg, cb) = last == null ? cur
                                : (last.Value.r + (cur.r - last.Value.r) * k2,
                                   last.Value.g + (cur.g - last.Value.g) * k2,
                                   last.Value.b + (cur.b - last.Value.b) * k2);
                            last = (cr, cg, cb); last0 = now0;

                            var rgb = new byte[] { B(cr), B(cg), B(cb) };
                            bool fine = false;
                            double period = 1d / 60;             // 到下一帧的间隔(秒)
                            lock (io)
                            {
                                // 锁内再复核一次:等锁期间可能睡着了或被关掉
                                if (quit || suspended || !Follow) { continue; }
                                if (!EnsureOpen())
                                {
                                    // fine stays false, so the loop waits 2 s before trying to
                                    // open again.
                                    shown = false; src = null; why = err ?? "打不开鼠标";
                                }
                                else
                                {
                                    bool wireless = conn.Wireless;
                                    // For example, a wireless rate of 30 gives about 33 ms between
                                    // frames. Wired connections always use 60.
                                    period = 1d / (wireless ? WirelessFps : 60);
                                    try
                                    {
                                        // 鼠标在休眠就跳过这次颜色
                                        if (!Alive(now0))
                                        {
                                            // While the mouse sleeps, the loop checks again every
                                            // 0.5 s. Clearing lastSent makes the first colour
                                            // after it wakes be sent.
                                            fine = true; period = 0.5;
                                            shown = false; src = null; why = "鼠标在休眠，动一下鼠标唤醒它"; fps = 0;
                                            lastSent = null;
                                        }
                                        else
                                        {
                                            // 颜色变了才发;不变时有线每 1 秒、无线每 2 秒重发一次
                                            if (lastSent == null || !lastSent.AsSpan().SequenceEqual(rgb) || now0 - sentAt > (wireless ? 2 : 1))
                                            {
                                                Write(MouseProto.Direct(rgb[0], rgb[1], rgb[2]));
                                                lastSent = rgb; sentAt = now0; sentN++;
                                            }
                                            // frames counts checked frames, including those that
                                            // did not need a write, so the shown fps is the follow
                                            // rate, not the send rate.
                                            frames++; fine = true;
                                            shown = true; src = l.Title; why = "";
                                            hex = $"#{rgb[0]:X2}{rgb[1]:X2}{rgb[2]:X2}";
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        // Closing here makes EnsureOpen reopen the stream on the
                                        // next frame, after the 2-second wait.
                                        Fail("发送出错 " + e.Message); Close();
                                        lastSent = null; shown = false; src = null; why = "发送出错，正在重连";
                                    }
                                }
                            }
                            if (now0 - t0 >= 1) { fps = frames / (now0 - t0); frames = 0; t0 = now0; }
                            if (!fine) Thread.Sleep(2000);
                            else
                            {
                                if (GameEco.Active) period = Math.Max(period, 0);
                                // The time already spent this pass is subtracted from the period.
                                // For example, with a period of 1/60 s and 4 ms of work, it waits
                                // about 12.7 ms.
                                var lo = (period - (Now.Seconds - now0)) * 1000;
                                if (lo > 0) pace.Ms(lo);
                            }
                        }
                    }
                }
            }
        }
    }
}
