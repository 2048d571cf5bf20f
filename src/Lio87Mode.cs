/*
 * Switches the keyboard's lighting effect to 0xFE while the program drives the RGB itself, and
 * later writes the original effect back. Every device exchange goes through Q, which drains stale
 * input, writes one request and waits for the matching reply. ReadRec and WriteRec build record
 * reads and begin/write/end write sequences on top of Q, and WriteVerify reads the record back to
 * confirm a write. The profile and original effect are saved under Key before switching, so EndNow
 * or the startup thread can still restore them after an unclean exit. Gate serializes TakeOver,
 * Restore and EndNow.
 */
using System;
using System.IO;
using System.Threading;
using HidSharp;

namespace DeviceBattery
{
    /// <summary>
    /// Lio87 灯光模式切换:接管时切成 0xFE 以便完整接管 RGB,离开时写回原灯效。
    /// </summary>
    internal static class Lio87Mode
    {
        /// <summary>
        /// Holds the profile and original effect that still need restoring. It is written before
        /// the switch and cleared only once a restore succeeds or turns out to be unnecessary.
        /// </summary>
        public const string Key = "lio87.pendingMode";
        /// <summary>
        /// Restore takes this lock again inside EndNow; that works because C# locks are re-entrant
        /// on the same thread.
        /// </summary>
        public static readonly object Gate = new object();

        /// <summary>
        /// Set by TakeOver on Adopt or after a successful switch, and cleared only by Restore.
        /// </summary>
        public static volatile bool Held;         // 这次运行切过 0xFE,必须写回
        public static volatile bool Calibrating;  // 校准模式
        public static volatile bool KeepForRestart; // 要重启 Peldera:这次退出时不写回灯效、不抹存着的原灯效,新进程启动后接着用
        public static volatile bool Quitting;     // 用户要退出 Peldera

        private static void Log(string s)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [lio87] {s}\n");
            }
            catch { }
        }

        /// <summary>读掉积压的输入报告包</summary>
        private static void Drain(HidStream s)
        {
            // The buffer is at least 64 bytes, even when the device reports a smaller maximum.
            var b = new byte[Math.Max(64, s.Device.GetMaxInputReportLength())];
            s.ReadTimeout = 1;
            // A 1 ms timeout and a cap of 256 reads keep draining short. A zero-length read or any
            // exception, including a timeout, ends it.
            for (int i = 0; i < 256; i++) { try { if (s.Read(b) <= 0) break; } catch { break; } }
        }

        /// <summary>写一个请求包、读它的回包</summary>
        private static byte[] Q(HidStream s, byte[] req, string what, int ms = 600)
        {
            // Old reports are cleared first so an earlier reply can't be mistaken for the reply to
            // this request.
            Drain(s);
            s.Write(req);
            var r = new byte[Math.Max(64, s.Device.GetMaxInputReportLength())];
            var dl = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < dl)
            {
                // The timeout is recomputed from the time left, so the total wait stays near ms.
                // For example, ms=600 with 450 ms used gives 150, and it never goes below 1.
                s.ReadTimeout = Math.Max(1, (int)(dl - DateTime.UtcNow).TotalMilliseconds);
                // Only a timeout ends the wait here; any other read exception reaches the caller's
                // catch block.
                int n; try { n = s.Read(r); } catch (TimeoutException) { break; }
                // Reports that don't match req are skipped, and reading continues until the
                // deadline.
                if (Lio87Proto.IsReply(r, n, req))
                {
                    var reply = r.AsSpan(0, n).ToArray();
                    // Logs 8 + req[4] bytes. For example, req[4]=16 logs 24 bytes.
                    Log($"{what} 发 {Lio87Proto.Hex(req, 8 + req[4])} · 回 {Lio87Proto.Hex(reply, 8 + req[4])}");
                    return reply;
                }
            }
            Log($"{what} 发 {Lio87Proto.Hex(req, 8 + req[4])} · {ms}ms 没等到回包");
            // null means no matching reply arrived; every caller treats it as a failure.
            return null;
        }

        /// <summary>
        /// 读某个配置的功能信息记录;profile=-1 时先读当前配置号。
        /// </summary>
        private static (int profile, byte[] rec)? ReadRec(HidStream s, int profile = -1)
        {
            if (profile < 0)
            {
                var rq = Lio87Proto.ReadPkt(1, 0);
                var rd = Lio87Proto.ReadData(Q(s, rq, "读当前配置号"), rq);
                if (rd is null) return null;
                // The profile number is the first data byte, and anything above 7 is rejected.
                profile = rd[0];
                if (profile > 7) { Log($"当前配置号 {profile} 不在 0~7,不动"); return null; }
            }
            var rec = new System.Collections.Generic.List<byte>();
            // The record is read in chunks and joined in order. One missing chunk discards the
            // whole record, so a partial record is never returned.
            foreach (var p in Lio87Proto.ReadRecPkts(profile))
            {
                var d = Lio87Proto.ReadData(Q(s, p, $"读 {profile} 号配置功能信息(偏移 {p[5] | p[6] << 8},{p[4]} 字节)"), p);
                if (d is null) return null;
                rec.AddRange(d);
            }
            return (profile, rec.ToArray());
        }

        /// <summary>
        /// 写功能信息:开始包 → 写包 → 结束包。
        /// </summary>
        private static bool WriteRec(HidStream s, int p, byte[] rec)
        {
            var b = Q(s, Lio87Proto.BeginPkt(), "开始包(01)");
            if (b is null || !Lio87Proto.Ok(b)) { Log("开始包没成功,不写"); return false; }
            bool ok = true;
            foreach (var w in Lio87Proto.WriteRecPkts(p, rec))
            {
                var o = Q(s, w, $"写 {p} 号配置功能信息(06,偏移 {w[5] | w[6] << 8},{w[4]} 字节,灯效 {rec[1]:X2})");
                if (o is null || !Lio87Proto.Ok(o)) { ok = false; break; }
            }
            // The end packet is still sent after a failed write packet, after a 10 ms pause, so
            // the begin/end pair always closes.
            Delay.Ms(10);
            var e = Q(s, Lio87Proto.EndPkt(), "结束包(02)");
            // A failed write packet is reported ahead of the end packet's own result.
            if (!ok) { Log("写功能信息没成功"); return false; }
            if (e is null || !Lio87Proto.Ok(e)) { Log("结束包没成功"); return false; }
            return true;
        }

        /// <summary>写完读回核对一致</summary>
        private static bool WriteVerify(HidStream s, int p, byte[] rec)
        {
            if (!WriteRec(s, p, rec)) return false;
            // The read-back happens after 50 ms. The comparison is byte-for-byte over the whole
            // record, so a failed read-back also counts as a mismatch.
            Delay.Ms(50);
            var back = ReadRec(s, p);
            bool ok = back is not null && back.Value.rec.AsSpan().SequenceEqual(rec);
            Log(ok ? "读回核对一致" : $"读回核对不一致:想要 {Lio87Proto.Hex(rec)} · 读到 {Lio87Proto.Hex(back?.rec)}");
            return ok;
        }

        /// <summary>读存着的原灯效记录(旧格式先迁移)</summary>
        private static bool PendingNow(out int p, out byte m)
        {
            var mig = Lio87Proto.MigratePending(Settings.String(Key), out var np, out var note);
            // A migrated or discarded value is written back, so the conversion is stored once.
            // Other results are parsed as read.
            if (mig is Lio87Proto.Mig.Migrated or Lio87Proto.Mig.Discarded)
            {
                Settings.Set(Key, np);
                Log(note);
            }
            return Lio87Proto.ParsePending(np, out p, out m);
        }

        /// <summary>
        /// 读功能信息,记下当前配置号+灯效,切到 0xFE(自定义)。
        /// 返回 (配置号, 原灯效);不像预期就别动键盘,返回 null。
        /// </summary>
        public static (int p, byte m)? TakeOver(HidStream s)
        {
            lock (Gate)
            {
                try
                {
                    var c = ReadRec(s);
                    // Returns null without writing anything, leaving the keyboard as it is.
                    if (c is not var (p0, rec)) { Log("读不到功能信息,不切软件模式(照旧推流)"); return null; }
                    var why = Lio87Proto.Check(p0, rec);
                    if (why is not null) { Log($"功能信息不像预期({why}):{Lio87Proto.Hex(rec)},不切软件模式"); return null; }
                    bool had = PendingNow(out int pp, out byte pm);
                    // The plan depends on the current profile, the current effect byte rec[1],
                    // whether a pending record exists, and that record's profile.
                    switch (Lio87Proto.Decide(p0, rec[1], had, pp))
                    {
                        case Lio87Proto.Plan.Adopt:
                            // 上次没写回:键盘还是 0xFE、存着的 pm 对得上 → 接着用
                            Held = true;
                            Log($"键盘已经是 0xFE(上次没写回),原灯效按存下的 {pm:X2}");
                            return (p0, pm);
                        case Lio87Proto.Plan.Skip:
                            Log("键盘已经是 0xFE,但不知道原来的灯效:不改,停止时也不写回(要换灯效按 Fn + 灯效键)");
                            return null;
                        case Lio87Proto.Plan.Apply: break;
                    }
                    if (had) { Log($"存过的原灯效 {pm:X2}(配置 {pp})作废:键盘现在是 {rec[1]:X2}(暂停期间按 Fn 换过),按新的来、重新切 0xFE"); Settings.Set(Key, null); }
                    byte orig = rec[1];
                    // Saved before any write, so if the process dies mid-switch, the startup
                    // restore still knows the original effect.
                    Settings.Set(Key, Lio87Proto.Pending(p0, orig));
                    Log($"切软件模式:配置 {p0},原灯效 {orig:X2} → 新灯效 FE");
                    // WithMode keeps the rest of the record and changes only the effect byte to
                    // 254.
                    if (WriteVerify(s, p0, Lio87Proto.WithMode(rec, 254)))
                    {
                        Held = true;   // 这次启动切过 0xFE,退出必须写回(写 orig,不写 rec[1]——rec[1] 已经是 FE)
                        return (p0, orig);
                    }
                    // 没成功:键盘没变就不动它,变了就写回读到的原记录
                    var back = ReadRec(s, p0);
                    if (back is not null && back.Value.rec.AsSpan().SequenceEqual(rec)) { Log("键盘没变(还是原记录),照旧推流"); Settings.Set(Key, null); return null; }
                    Log("没切成且记录变了,原样写回读到的原记录");
                    // If writing the original record back also fails, the pending entry stays so a
                    // later startup can try again.
                    if (WriteVerify(s, p0, rec)) Settings.Set(Key, null);
                    return null;
                }
                catch (Exception e) { Log("切软件模式出错:" + e.Message); return null; }
            }
        }

        /// <summary>写回原灯效。</summary>
        public static bool Restore(HidStream s, int p, byte orig)
        {
            lock (Gate)
            {
                try
                {
                    // The current record is re-read so the write-back keeps the device's current
                    // fields and changes only the effect.
                    var c = ReadRec(s, p);
                    if (c is not var (p0, rec)) { Log("写回前读不到功能信息,下次启动再写回"); return false; }
                    var why = Lio87Proto.Check(p0, rec);
                    if (why is not null) { Log($"写回前记录不像预期({why}),不写"); return false; }
                    // A keyboard that is already off 0xFE counts as restored, for example after an
                    // Fn effect change. The pending entry is dropped with no write.
                    if (rec[1] != 254) { Log($"键盘已经不是 0xFE(现在 {rec[1]:X2}),不写回"); Settings.Set(Key, null); Held = false; return true; }
                    Log($"写回原灯效:配置 {p},FE → {orig:X2}");
                    // On failure, both the pending entry and Held stay set for a later attempt.
                    if (!WriteVerify(s, p, Lio87Proto.WithMode(rec, orig))) { Log("写回没成功,下次启动再试"); return false; }
                    Settings.Set(Key, null);
                    Held = false;
                    return true;
                }
                catch (Exception e) { Log("写回出错:" + e.Message); return false; }
            }
        }

        /// <summary>
        /// 退出路径:键盘还存着原灯效时,把它写回去;要重启 Peldera(KeepForRestart)时保持 0xFE,留给新进程接着用。
        /// </summary>
        public static void EndNow(string why)
        {
            // The restart path returns before taking the lock and touches neither the keyboard nor
            // the stored record.
            if (KeepForRestart)
            {
                if (PendingNow(out _, out var m))
                    Log($"{why}:要重启 Peldera,保持 0xFE(原灯效 {m:X2} 还存着,新进程接着用)");
                return;
            }
            lock (Gate)
            {
                try
                {
                    bool armed = PendingNow(out int p, out var orig);
                    if (!Lio87Proto.RestoreOnEnd(KeepForRestart, Held, armed)) return;
                    var dev = Lio87.Find();
                    // With no device found, the pending entry stays for the next startup.
                    if (dev is null) { Log($"{why}:存着原灯效 {orig:X2} 没写回,键盘没插(有线),下次启动再写"); return; }
                    using var s = dev.Open();
                    // The 200 ms write timeout keeps a stalled write from holding up exit for
                    // long.
                    s.WriteTimeout = 200;
                    Log($"{why}:写回原灯效 {orig:X2}");
                    // The result is ignored; a failed Restore leaves the pending entry in place.
                    Restore(s, p, orig);
                }
                catch (Exception e) { Log(why + ":写回出错:" + e.Message); }
            }
        }

        /// <summary>
        /// 上次没来得及跑退出路径时键盘会一直卡在 0xFE;发现存着残留就起一个线程稍后写回。
        /// </summary>
        public static void RestorePendingAtStartup()
        {
            // No thread is started when no pending record is stored.
            if (!PendingNow(out _, out var m)) return;
            // A background thread does not keep the process alive; it calls EndNow after 5
            // seconds.
            new Thread(() =>
            {
                Thread.Sleep(5000);
                EndNow("启动");
            }) { IsBackground = true, Name = "lio87-restore" }.Start();
        }
    }
}
