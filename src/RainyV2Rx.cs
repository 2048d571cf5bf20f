using System;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceBattery {
    // WOBKEY 雨75 V2 · 2.4G 接收器（3071 · 运行态）。
    //
    // 帧格式与有线相同(BE E3 实时帧);先发 65 问键盘在不在线,在线才发 93 01 开会话,
    // 会话内推实时帧,结束时发 93 00 关会话。接收器回 93 05 00 即会话结束,下一帧重开。
    internal static class RainyV2Rx {
        public const int Vid = 0x36B0, Pid = 0x3071, BootPid = 0x3070;
        /// <summary>
        /// This is written by the send and reader threads and read through OfflineNote. Null means
        /// there is no current issue.
        /// </summary>
        public static volatile string Issue;
        public const string BoardId = "wobkey-rainy75v2-24g";
        public const string Hint = "插原装 2.4G 接收器、键盘拨到 2.4G 档（拔掉数据线；线和接收器都插着时只推有线）；先关掉 WOBHub 网页驱动（wobwxe.com 所有标签页）；无线帧率可能比有线低；旋钮 / 屏幕 / 矩阵灯不控制；测试版，灯位不对请用校准";

        /// <summary>
        /// Commands are zero-padded to 256 bytes, the only length Allowed accepts.
        /// </summary>
        static byte[] Short(params byte[] h) { var p = new byte[256]; Array.Copy(h, p, h.Length); return p; }
        public static readonly byte[] Online = Short(0xBE, 0x65, 0x04, 0xED);  // 问键盘在不在线
        public static readonly byte[] Version = Short(0xBE, 0xD1, 0x04, 0xED);  // 读接收器版本
        public static readonly byte[] Open = Short(0xBE, 0x93, 0x05, 0x01, 0xED);  // 开会话,回 93 05 01
        public static readonly byte[] Close = Short(0xBE, 0x93, 0x05, 0x00, 0xED);  // 关会话,回 93 05 00

        static bool HasUsage(HidDevice d) {
            try { return d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(RainyV2.Usage)); }
            catch { return false; }
        }

        public static HidDevice Find() {
            try {
                var l = DeviceList.Local.GetHidDevices(Vid, Pid).Where(HasUsage).ToList();
                if (l.Count != 1) return null;
                var d = l[0];
                return d.ProductID == Pid && d.GetMaxOutputReportLength() == 257 && d.GetMaxInputReportLength() == 257 ? d : null;
            }
            catch { return null; }
        }

        // 出口白名单:只放行这四个命令和合法的实时帧。
        public static bool Allowed(byte[] p) => p != null && p.Length == 256 && (Online.SequenceEqual(p) || Version.SequenceEqual(p) || Open.SequenceEqual(p) || Close.SequenceEqual(p) || RainyV2.Allowed(p));

        // 与有线同机时有线优先。
        public static bool Present() => Find() != null && !RainyV2.Present();

        public static readonly Board Board = new Board { Id = BoardId, Title = "WOBKEY 雨75 V2 · 2.4G · 测试", P = "lights.wobkey-rainy75v2.", DeviceTag = "VID_36B0&PID_3071",
                                                          Keys = RainyV2.Map.Keys, Leds = RainyV2.Leds, MakeLink = () => new RainyV2RxLink(), Present = Present };
    }

    internal sealed partial class RainyV2RxLink : IFrameLink {
        // 流程:65(问在线)→ 93 01(开会话)→ 实时帧 → 93 00(关会话)。
        // 键盘掉线(65 回 00)就停推,每 3 秒再查一次。
        // 发送:包间 ≥10ms,读完回包后 50ms 内不发,不等帧的 ACK。
        public bool TypingYieldUsesActivity => true;
        /// <summary>
        /// A link counts as connected only with an open session and a working reader, not just an
        /// open stream.
        /// </summary>
        public bool Connected => stream != null && active && !readerFailed;
        public string OfflineNote => RainyV2Rx.Issue ?? RainyV2Rx.Hint;
        public int FrameMs => 10; // 官方可发 100/s
        public bool SelfPaced => true;
        const string Tag = RainyV2Rx.BoardId;
        const double PaceMs = 1000.0 / 20.0; // 打字让路、没在按键时 20fps
        const double GapMs = 10, AfterReadMs = 50, ReopenGapMs = 100; // 帧间隔 ≥10ms;读完 50ms 内别发;关会话后 100ms 再开
        const double RetrySec = 3;
        HidStream stream; long frameAt, lastWrite, lastRead, lastClose;
        volatile bool active, readerFailed; bool logged, loggedWait; byte[] prev;
        DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue, lastSent = DateTime.MinValue;
        // needCheck:不知道键盘在不在线,开会话前要先问 65。
        volatile bool needCheck = true;
        DateTime nextTry = DateTime.MinValue;
        DateTime wiredAt = DateTime.MinValue; // 每秒查一次有线,出现就停推让它来(有线优先)
        /// <summary>
        /// These are cleared before each Ask so its done test only sees a new reply.
        /// </summary>
        volatile string gotVer; volatile int got65 = -1, got93 = -1; // D1 / 65 / 93 的回包,由 Reader 填
        readonly System.Threading.ManualResetEventSlim replied = new System.Threading.ManualResetEventSlim(false);
        int acks, naks, other, ends, offs, reopens, opened;
        string firstNak;
        int statN, statKeep, statLines; DateTime statAt = DateTime.UtcNow;
        readonly object lk = new object();

        static void Log(string s) {
            try {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.AppendAllText(System.IO.Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n");
            } catch { }
        }
        static double Since(long t) => t == 0 ? double.MaxValue : Compat.Elapsed(t).TotalMilliseconds;
        static long Now() => System.Diagnostics.Stopwatch.GetTimestamp();

        void Write(byte[] p) {
            if (!RainyV2Rx.Allowed(p)) throw new InvalidOperationException("白名单拦下一包:" + Hex(p, 8));
            // This waits whichever is longer: 10 ms since the last write or 50 ms since the last
            // read. Since returns MaxValue for a zero timestamp, so the first packet does not
            // wait.
            var gap = Math.Max(GapMs - Since(lastWrite), AfterReadMs - Since(lastRead));
            if (gap > 0.5) Delay.Ms(gap);
            var w = new byte[257];
            Array.Copy(p, 0, w, 1, 256);
            // lastWrite is set even when the write throws, so the next attempt still keeps the 10
            // ms gap.
            try { stream.Write(w); } finally { lastWrite = Now(); }
        }

        void Reader(HidStream s) {
            var buf = new byte[257];
            while (true) {
                int n;
                try { n = s.Read(buf); }
                catch (TimeoutException) { if (stream != s) break; continue; }
                catch (Exception ex) { ReaderLost(s, ex.Message); break; }
                if (stream != s) return;
                // A zero-length read is handled like a lost connection.
                if (n == 0) { ReaderLost(s, "接口读到 EOF"); return; }
                if (n < 6 || buf[0] != 0 || buf[1] != 0xBE) { Interlocked.Increment(ref other); continue; }
                if (buf[2] == 0xD1) { gotVer = Hex(buf.AsSpan(1), 12); replied.Set(); continue; }
                // A BB packet that parses as a battery reading is consumed here. One that does not
                // parse falls through to the checks below.
                if (buf[2] == 0xBB) { var bv = BatteryParse.RainyBB(buf.AsSpan(1, Math.Min(6, n - 1)).ToArray()); if (bv is BatteryValue v) { BatteryTap.Shared.Note(Tag, BatteryFamily.RainyBB, v, ""); continue; } }
                if (buf[3] != 0x05 || buf[5] != 0xED) { Interlocked.Increment(ref other); continue; }
                switch (buf[2]) {
                    case 0x93: // 开/关会话:01 = 开了,00 = 结束
                        got93 = buf[4];
                        if (buf[4] == 0 && active) { active = false; Interlocked.Increment(ref ends); Log("接收器结束了会话(93 05 00),停推,下一帧重开"); }
                        replied.Set(); continue;
                    case 0x65: // 在线询问:00 = 不在线
                        got65 = buf[4];
                        if (buf[4] == 0) {
                            // This logs only on a change, while active or after a check had
                            // cleared needCheck. Repeated offline replies during polling stay
                            // quiet.
                            if (active || !needCheck) { Interlocked.Increment(ref offs); Log("键盘不在线(65 05 00),停推,每 3 秒再查"); }
                            active = false; needCheck = true;
                        } else if (needCheck) { needCheck = false; nextTry = DateTime.UtcNow.AddMilliseconds(ReopenGapMs); }
                        replied.Set(); continue;
                }
                if (buf[2] == 0xE3) { if (buf[4] == 0) Interlocked.Increment(ref acks); else { Interlocked.Increment(ref naks); if (firstNak == null) firstNak = Hex(buf.AsSpan(1), 6); } } // 帧回包
                else { Interlocked.Increment(ref other); }
            }
        }

        void ReaderLost(HidStream s, string reason) {
            // A reader of an old stream must not flag the current one.
            if (stream != s) return;
            readerFailed = true; active = false;
            RainyV2Rx.Issue = "接收器读取中断，正在重新连接";
            Log("接收器读取中断:" + reason + ",等待重新连接");
            // This wakes any Ask still waiting so it returns at once.
            replied.Set();
        }

        // 握手:发一包命令、等指定回包
        bool Ask(byte[] p, Func<bool> done, int ms) {
            // The reset comes before the write so a Set left from an earlier reply cannot end this
            // wait at once.
            replied.Reset();
            Write(p);
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            // Any reply that sets the event wakes the loop to test done again. The loop also stops
            // when the stream is dropped or the reader fails.
            while (!done() && DateTime.UtcNow < end && stream != null && !readerFailed) { replied.Wait(TimeSpan.FromMilliseconds(Math.Max(1, (end - DateTime.UtcNow).TotalMilliseconds))); replied.Reset(); }
            lastRead = Now(); // 不管回没回,后面的发送都在宽限里等
            return done();
        }

        bool EnsureOpen() {
            // A failed reader forces a drop and a 3-second back-off. The flag is cleared so the
            // next stream starts clean.
            if (readerFailed) { Drop(); retryAt = DateTime.UtcNow.AddSeconds(RetrySec); readerFailed = false; }
            if (stream != null) return true;
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
            lastTry = DateTime.UtcNow;
            HidDevice d = null;
            try { d = RainyV2Rx.Find(); stream = d?.Open(); }
            catch (Exception ex) { Log("打开失败:" + ex.Message); stream = null; }
            if (stream == null) return false;
            stream.WriteTimeout = 300; stream.ReadTimeout = 500;
            prev = null; frameAt = 0; active = false; needCheck = true; nextTry = DateTime.MinValue;
            acks = naks = other = 0; firstNak = null; statN = statKeep = statLines = 0; statAt = DateTime.UtcNow;
            var s = stream;
            new System.Threading.Thread(() => Reader(s)) { IsBackground = true, Name = "rainy75v2-24g-rx" }.Start();
            if (!logged) {
                logged = true;
                // The version query runs only on this link's first connection. A failure is logged
                // and does not stop the open.
                gotVer = null; try { Ask(RainyV2Rx.Version, () => gotVer != null, 500); } catch (Exception ex) { Log("读接收器版本失败:" + ex.Message); }
                string name;
                try { name = d.GetProductName(); } catch { name = "?"; }
                Log($"已连上「{name}」,接收器版本 {gotVer ?? "没回包"};先查 65 在线再开 93 会话,{(TypingYieldWindow.Active(Tag) ? "30fps(打字10fps)" : "30fps(「打字时让路」关着)")}、2.4G=true、暗部处理=joint565-g6+hysteresis(off<8,on>=10)、包间 ≥10ms、不等回包");
            }
            return true;
        }

        void Drop() { var s = stream; stream = null; active = false; prev = null; try { s?.Dispose(); } catch { } }

        // 65 在线询问:true = 在线,false = 不在线,null = 没回包。
        bool? CheckOnline() {
            got65 = -1;
            if (!Ask(RainyV2Rx.Online, () => got65 >= 0, 500)) return null;
            // needCheck stays set for any answer other than 01, so the next open asks again. With
            // no reply, the method returns null above and needCheck is unchanged.
            needCheck = got65 != 1;
            return got65 == 1;
        }

        bool OpenSession() {
            // The receiver gets at least 100 ms between a close and the next open.
            var gap = ReopenGapMs - Since(lastClose);
            if (gap > 0.5) Delay.Ms(gap);
            got93 = -1;
            Ask(RainyV2Rx.Open, () => got93 >= 0, 2000);
            // A reply other than 01, no reply within 2 s, or a failed reader all leave the session
            // closed.
            active = got93 == 1 && !readerFailed;
            if (active) { opened++; if (opened > 1) reopens++; } // opened==1 是启动开的,其后的才算重开
            else Log("93 01 开会话没确认(回 " + (got93 >= 0 ? got93.ToString("X2") : "无") + "),3 秒后再试");
            return active;
        }

        void CloseSession() {
            if (!active || stream == null) { active = false; return; }
            // Reader counts 93 05 00 as a receiver-ended session only while active, so clearing it
            // first keeps this close out of that count and log.
            active = false; // 先停推再发关:关的回包由 Reader 读掉
            try { Write(RainyV2Rx.Close); } catch (Exception ex) { Log("93 00 发送失败:" + ex.Message); }
            lastClose = Now();
        }

        public bool Send(byte[] rgb) {
            lock (lk) {
                if (!EnsureOpen()) return false;
                try {
                    // With typing-yield on, the pace is 50 ms (20 fps) only when no key was
                    // pressed for 600 ms and none is held. Otherwise it is 100 ms (10 fps). With
                    // typing-yield off, the pace is 33.3 ms (30 fps).
                    if (frameAt != 0) { var left = (TypingYieldWindow.Active(Tag) ? (KeyInput.KeyAgoMs(Tag) >= 600 && !(KeyInput.Shared?.HasHeldKey(Tag) ?? false) ? PaceMs : ReopenGapMs) : 1000.0 / 30.0) - Compat.Elapsed(frameAt).TotalMilliseconds; if (left > 0.5) Delay.Ms(left); }
                    frameAt = Now();
                    // This is checked at most once a second. When the wired board appears, the
                    // session is closed and the stream dropped with a 3-second back-off.
                    if (DateTime.UtcNow >= wiredAt) { // 无线+有线同插只推有线
                        wiredAt = DateTime.UtcNow.AddSeconds(1);
                        if (RainyV2.Present()) { Log("有线 3075 插上了,发 93 00 让有线推"); CloseSession(); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
                    }
                    if (!active) {
                        // After an offline answer or a failed open, nothing is sent until nextTry,
                        // 3 seconds later.
                        if (DateTime.UtcNow < nextTry) return false;
                        if (needCheck) { var online = CheckOnline();
                            if (online != true) { var cause = online == false ? "键盘不在线：拔掉数据线、拨到 2.4G 档，按一下键盘唤醒" : "接收器没回应：关掉 WOBHub 网页驱动后按一下键盘再试"; RainyV2Rx.Issue = cause;
                                // This logs once per run of failures, and the flag resets when a
                                // session opens.
                                if (!loggedWait) { Log(online == false ? "键盘不在线(65 05 00),不开会话,每 3 秒再查" : "65 在线检查没回包,每 3 秒再查"); loggedWait = true; }
                                nextTry = DateTime.UtcNow.AddSeconds(RetrySec); return false; } }
                        // A failed open sets needCheck so the next attempt asks 65 first.
                        if (!OpenSession()) { RainyV2Rx.Issue = "接收器没有接受实时灯光连接：按一下键盘唤醒，关掉 WOBHub 网页驱动后再试"; needCheck = true; nextTry = DateTime.UtcNow.AddSeconds(RetrySec); return false; }
                        RainyV2Rx.Issue = null; loggedWait = false; prev = null; // 每次开会话从空白开始
                    }
                    var p = RainyV2.Frame(rgb, prev);
                    if (prev != null && p.SequenceEqual(prev)) statKeep++;
                    Write(p);
                    prev = p; lastSent = DateTime.UtcNow;
                    // GapMs is 10 here, so each window is at least 10 seconds. Only the first
                    // three windows per open are logged.
                    if (statLines < 3) { statN++; var secs = (DateTime.UtcNow - statAt).TotalSeconds; if (secs >= GapMs) {
                        Log($"10 秒统计:{statN} 帧({statN / secs:F1} 帧/秒,其中保活补帧 {statKeep}),ACK {acks}、拒绝 {naks}{(firstNak != null ? "(首个 " + firstNak + ")" : "")}、别的回包 {other};累计接收器结束会话 {ends}、键盘掉线 {offs}、重开 {reopens}");
                        statN = statKeep = 0; acks = naks = other = 0; statAt = DateTime.UtcNow; statLines++;
                    } }
                    return true;
                } catch (Exception ex) { Log("发送失败:" + ex.Message); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
            }
        }

        /// <summary>
        /// The session closes before Drop because CloseSession needs the stream to write 93 00.
        /// </summary>
        public void Release() { lock (lk) { CloseSession(); Drop(); } }
    }
}
