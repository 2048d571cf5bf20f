/*
 * Drives per-key lighting on a keyboard over HID with 32-byte command packets, and Q waits for
 * each packet's matching echo. EnsureOpen opens the device and reads the current effect. If a
 * pending session's start bytes still match, it reuses that session; otherwise it backs up the
 * effect and every row's per-key table into a new Mad60He.Session. Send switches to the custom
 * effect once, registers the session as pending, paces frames 33 ms apart and writes each row as
 * two 8-cell packets. Release only closes the stream, while Stopped uses the pending session to
 * write the tables and the original effect back. Send, Release and Stopped each hold the io lock.
 */
using HidSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeviceBattery
{
    internal sealed class Mad60HeLink : IFrameLink
    {
        private readonly int pid;
        private readonly string tag;
        private readonly Mad60Model m;
        private HidSharp.HidStream stream;
        private long frameAt;
        private bool logged;

        private bool tailFill => Settings.Bool(m.P + "tailFill", true);
        // 刚接管那次备份原效果(连着逐键表一起读)再切自定义;stop 时先写回逐键表、再把原效果切回去。
        // 备份记在 Mad60He.pending 里:stop 那次要靠它接上自己切走的那一套效果。
        private bool custom;
        private Mad60He.Session sess;
        private readonly object io = new object();
        private byte[] prev;
        private int missRun;
        private DateTime lastTry = DateTime.MinValue, lastSent = DateTime.MinValue;
        // 诊断落盘:每 60 秒一行平均回显耗时、最慢回显、没回显包数、最慢一帧和跳过帧数
        private int stFrames, stMiss, stAcks, stSkip;
        private double stRtt, stRttMax, stMax;
        private DateTime statAt = DateTime.UtcNow;

        public Mad60HeLink(Mad60Model model, int pid) { m = model; this.pid = pid; this.tag = model.Tag(pid); }

        public bool Connected => stream != null;
        public int FrameMs => 33;

        private void Log(string s)
        {
            try
            {
                string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(d);
                File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
            } catch { }
        }

        private static string Hex(byte[] b, int n) => string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));

        /// <summary>发一条 32 字节命令包、等一条回显。回显要对上 cmd+sub;除 01 和 xx 41 外参数也要对上。</summary>
        private byte[] Q(byte[] a, int waitMs = 150)
        {
            // The whitelist check runs before anything is written. A refused packet throws, and
            // the callers' catch blocks then drop the connection.
            byte[] b = Mad60He.Pkt(a);
            if (!Mad60He.Allowed(b, sess, m.Rows)) { Log("白名单拦下 " + Hex(b, 5)); throw new InvalidOperationException("不在白名单"); }
            // The output report is 33 bytes: byte 0 stays zero as the report id and the 32-byte
            // packet follows. Replies are likewise read from index 1 on.
            byte[] outBuf = new byte[33]; Array.Copy(b, 0, outBuf, 1, 32);
            byte[] inBuf = new byte[Math.Max(33, stream.Device.GetMaxInputReportLength())];
            var sw = System.Diagnostics.Stopwatch.StartNew();
            stream.Write(outBuf);
            DateTime end = DateTime.UtcNow.AddMilliseconds(waitMs);
            while (DateTime.UtcNow < end)
            {
                stream.ReadTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
                int n;
                try { n = stream.Read(inBuf); } catch (TimeoutException) { break; }
                if (n < 5) continue;
                var r = inBuf[1..n];
                if (r[0] != b[0] || r[1] != b[1]) continue;                        // 不是这条命令的回显
                // This check is skipped when the command byte is 0x01 or the sub byte is 0x41, so
                // 01, 07 41 and 08 41 match on their first two bytes only. The 08 45 and 07 42
                // commands must also echo the same row and column.
                if (b[0] != 0x01 && b[1] != 0x41 && (r[2] != b[2] || r[3] != b[3])) continue; // 参数对不上
                double ms = sw.Elapsed.TotalMilliseconds; stAcks++; stRtt += ms; stRttMax = Math.Max(stRttMax, ms);
                return r;
            }
            stMiss++;
            return null;
        }

        private void Drop()
        {
            try { stream?.Dispose(); } catch { }
            stream = null; custom = false; prev = null;
        }

        private bool Open()
        {
            try { stream = Mad60He.Find(pid, m)?.Open(); } catch { stream = null; }
            if (stream == null) return false;
            stream.WriteTimeout = 200;
            // 把脏回显吸干净再发:readTimeout=1 排空输入缓冲,防旧回显对上后续匹配
            byte[] d = new byte[64]; stream.ReadTimeout = 1;
            for (int i = 0; i < 32; i++) { try { if (stream.Read(d) <= 0) break; } catch { break; } }
            return true;
        }

        private bool EnsureOpen()
        {
            if (stream != null) return true;
            // Open attempts are limited to one per second. The refusal paths below set lastTry 9
            // seconds ahead, so after a refused takeover the next attempt waits about 10 seconds.
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
            lastTry = DateTime.UtcNow;
            if (!Open())
            {
                if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(FF60 / 0x61,要插线)"); }
                return false;
            }
            try
            {
                sess = Mad60He.Pending(pid);
                byte[] ver = Q(new byte[] { 0x01 });
                Log("VIA 版本:" + (ver != null ? Hex(ver, 4) : "没回包"));
                byte[] rd = Q(new byte[] { 0x08, 0x41 });
                if (rd == null)
                {
                    // 没回包 = 灯光接口没打通。不接管:stream 留着会让后续命令全在没接上的口子上发
                    Log($"08 41 没回包({m.Hub} 网页驱动可能还开着),不接管");
                    Drop(); logged = true; lastTry = DateTime.UtcNow.AddSeconds(9); return false;
                }
                if (!Mad60He.FxOk(rd))
                {
                    Log($"08 41 回包格式对不上({Hex(rd, 10)}),不接管");
                    Drop(); logged = true; lastTry = DateTime.UtcNow.AddSeconds(9); return false;
                }
                // Bytes 2 through 8 of the reply are compared with a session's Start to tell
                // whether the keyboard still shows the custom effect switched to earlier.
                byte[] cur = rd[2..9];
                // 上次是 Peldera 切走的自定义,那次备份记在 pending 里:键盘还是那一套就沿用
                var pend = Mad60He.Pending(pid);
                // On a match the old backup is still valid, and setting custom stops Send from
                // sending the switch again.
                if (pend != null && cur.SequenceEqual(pend.Start))
                {
                    sess = pend;
                    custom = true;
                    Log("键盘还在 Peldera 切的自定义,沿用上次记下的原效果和逐键表");
                }
                else
                {
                    if (Mad60He.Pending(pid) != null) Log("键盘效果已经不是 Peldera 切的那个(拔插过 / 换过效果),丢掉上次的备份重新读");
                    Mad60He.SetPending(pid, null);
                    sess = null;
                    // 第一次:备份 = { 真实原效果, 起始自定义, 逐键表 }
                    byte[] orig = { 0x01, cur[1], cur[2], cur[3], cur[4], cur[5], cur[6] == 0 ? (byte)125 : cur[6] };
                    var backup = new List<(int row, int col, byte[] bytes)>();
                    for (int row = 0; row < m.Rows; row++)
                        foreach (int col in new[] { 0, 8 })
                        {
                            // chunk=8 一次读 8 格
                            byte[] r = Q(new byte[] { 0x08, 0x45, (byte)row, (byte)col, 0x08 });
                            if (r == null || r.Length < 29)
                            {
                                Log($"备份逐键表 行 {row} 列 {col} 没回包,不接管(没法保证写回)");
                                Drop(); logged = true; lastTry = DateTime.UtcNow.AddSeconds(9); return false;
                            }
                            backup.Add((row, col, r[5..29]));
                        }
                    sess = new Mad60He.Session(cur, orig, backup.ToArray());
                    custom = false;
                    Log($"原效果 {Hex(cur, 7)},已备份逐键表 {m.Rows * 2} 包");
                }
            }
            catch (Exception e) { Log("连接失败:" + e.Message); Drop(); return false; }
            logged = false; prev = null; missRun = 0;
            Log($"灯光接口已连上(373B:{pid:X4})" + (m.Cols % 8 != 0 ? (tailFill ? ",列 8 包尾部补下一行颜色(tailFill)" : ",列 8 包尾部补 0(tailFill 关)") : ""));
            return true;
        }

        public bool Send(byte[] rgb)
        {
            lock (io)
            {
                if (!EnsureOpen() || sess == null) return false;
                try
                {
                    if (!custom)
                    {
                        // 切到自定义:07 41 + 备份时记下的起始参数
                        byte[] r = Q(new byte[] { 0x07, 0x41 }.Concat(sess.Start).ToArray());
                        custom = true;
                        // 记住这套自定义:写回要用同一份 sess,这次没赶上 stop 的话下次启动能接上
                        Mad60He.SetPending(pid, sess);
                        Log($"切到自定义(07 41 {Hex(sess.Start, 7)})" + (r == null ? ",没回显" : ""));
                    }
                    byte[] d = new byte[m.Rows * m.Cols * 3];
                    Array.Copy(rgb, d, Math.Min(d.Length, rgb.Length));
                    foreach (var (src, dst) in m.Map.pcAliases) // 上物理层没有的键从灯光源键补色
                        if ((src + 1) * 3 <= d.Length && (dst + 1) * 3 <= d.Length)
                            Array.Copy(d, dst * 3, d, src * 3, 3);
                    // An unchanged frame is skipped only within one second of the last send, so a
                    // static picture is still resent about once per second.
                    if (prev != null && prev.AsSpan().SequenceEqual(d) && (DateTime.UtcNow - lastSent).TotalSeconds < 1) { stSkip++; return true; }
                    double intv = frameAt == 0 ? 1e9 : Compat.Elapsed(frameAt).TotalMilliseconds;
                    // Frames start at least 33 ms apart: if the last one began 20 ms ago, this
                    // waits 13 ms.
                    if (intv < 33) Delay.Ms(33 - intv);
                    long t0 = frameAt = System.Diagnostics.Stopwatch.GetTimestamp(); int missed = 0;
                    for (int row = 0; row < m.Rows; row++)
                        foreach (int col in new[] { 0, 8 })
                        {
                            // 每行两包(列 0 / 列 8),一包 8 格;超出本行的格 tailFill 开 = 补下一行颜色,关 = 补 0
                            byte[] c = new byte[29];
                            c[0] = 0x07; c[1] = 0x42; c[2] = (byte)row; c[3] = (byte)col; c[4] = 0x08;
                            for (int k = 0; k < 8; k++)
                            {
                                int cc = col + k, lin = row * m.Cols + cc;
                                // With 14 columns, row 0's col-8 packet has k = 6 and 7 reaching
                                // cc = 14 and 15. These map to lin 14 and 15, the first two cells
                                // of row 1, when tailFill is on, and stay zero when it is off or
                                // when lin passes the last row.
                                if (cc < m.Cols || (tailFill && lin < m.Rows * m.Cols)) Array.Copy(d, lin * 3, c, 5 + k * 3, 3);
                            }
                            // 每包最多等 100ms 回显,没回显算丢包
                            if (Q(c, 100) == null) missed++;
                        }
                    if (missed > 0)
                    {
                        missRun += missed; prev = null;
                        if (missRun <= 20) Log($"这帧 {missed} 包没回显");
                        // missRun resets only on a frame with no misses. With 5 rows, three fully
                        // unanswered frames in a row reach 30 and close the link, and log lines
                        // stop once the count passes 20.
                        if (missRun >= 30) { Log($"连续 {missRun} 包没回显,断开重连"); Drop(); return false; }
                    }
                    else { missRun = 0; prev = d; }
                    lastSent = DateTime.UtcNow;
                    stFrames++; stMax = Math.Max(stMax, Compat.Elapsed(t0).TotalMilliseconds);
                    // 每 60 秒落一行诊断
                    if ((DateTime.UtcNow - statAt).TotalSeconds >= 60)
                    {
                        Log($"60 秒 {stFrames} 帧,回显平均 {(stAcks > 0 ? (stRtt / stAcks).ToString("F2") : "-")} ms、最慢 {stRttMax:F0} ms,没回显 {stMiss} 包,最慢一帧 {stMax:F0} ms,画面没变跳过 {stSkip} 帧");
                        stFrames = stMiss = stAcks = stSkip = 0; stRtt = stRttMax = stMax = 0; statAt = DateTime.UtcNow;
                    }
                    return true;
                }
                catch (Exception e) { Log("发送失败:" + e.Message); Drop(); return false; }
            }
        }

        public void Release()
        {
            lock (io)
            {
                // 不写回:真正停了才写
                if (stream != null) Log("暂停发送" + (custom ? "(留在自定义,原效果还记着,真正停了才写回)" : ""));
                // Nothing is written back here. The pending session survives, so Stopped or a
                // later EnsureOpen can still pick it up.
                Drop();
            }
        }

        public void Stopped()
        {
            lock (io)
            {
                try
                {
                    // pending 是上次切到自定义时记下的备份:没有就没法写回,也别动键盘。
                    var p = Mad60He.Pending(pid);
                    if (p == null) return;
                    if (stream == null && !Open()) { Log("停止:打不开接口,没写回(拔插一次 USB 线即可)"); return; }
                    sess = p;
                    // custom is false when this stream has not switched or confirmed the custom
                    // effect, for example after Release's Drop. The effect is checked first, and
                    // the restore is skipped if it no longer matches Start.
                    if (!custom)
                    {
                        // 这次没切过:键盘可能已经被别人切走 → 确认一下再写回
                        byte[] cur = Q(new byte[] { 0x08, 0x41 });
                        if (!Mad60He.FxOk(cur) || !cur[2..9].SequenceEqual(p.Start)) { Log("停止:键盘已经不在 Peldera 切的自定义,不写回"); Mad60He.SetPending(pid, null); return; }
                    }
                    int bad = 0;
                    foreach (var (row, col, bytes) in p.Backup)
                        if (Q(new byte[] { 0x07, 0x42, (byte)row, (byte)col, 0x08 }.Concat(bytes).ToArray()) == null) bad++;
                    // 逐键表写回后再切回原效果
                    Q(new byte[] { 0x07, 0x41 }.Concat(p.Orig).ToArray());
                    // Pending is cleared before the read-back check, so a mismatch there is only
                    // logged and no second restore is attempted from this session.
                    Mad60He.SetPending(pid, null);
                    custom = false;
                    // 读回确认跟备份的原效果一致
                    byte[] fin = Q(new byte[] { 0x08, 0x41 });
                    bool ok = Mad60He.FxOk(fin) && fin[2..9].SequenceEqual(p.Orig);
                    Log($"已写回逐键表({(bad == 0 ? $"{p.Backup.Length} 包都有回显" : $"{bad} 包没回显")})和原效果" + (ok ? ",08 41 读回一致" : ",08 41 读回不一致 / 没回包 → 拔插一次 USB 线"));
                }
                catch (Exception e) { Log("写回失败:" + e.Message); }
                finally { Drop(); }
            }
        }
    }
}
