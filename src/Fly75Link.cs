/*
 * Drives per-key keyboard lighting over a HID stream. Send is called once per frame (FrameMs) with
 * an rgb buffer indexed by slot*3, where slot = row*17 + column. Send first calls EnsureOpen,
 * which opens the device lazily, at most once per second, and runs Init. Init reads device info
 * and takes over only second-generation lighting, meaning a protocol string greater than "V0.01".
 * For those devices it reads each row's LED bitmask and flattens the masks into one ordered LED
 * list, which Send writes each frame as pages of 19 colours. Any failure is logged to lights.log
 * and drops the stream, so the next Send reopens it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeviceBattery
{
    /// <summary>按键灯光的实时帧:协议高于 V0.01 的二代灯光整帧分页发送(不存盘);
    /// 一代灯光没有「不存盘的实时颜色」写法,所以不接管。</summary>
    internal sealed class Fly75Link : IFrameLink
    {
        private readonly Fly75.Model m;
        private readonly KeySlot[] keys;
        /// <summary>
        /// Each pair makes slot show copyFrom's colour; in the second-generation path this happens
        /// only while slot's own colour is black.
        /// </summary>
        private readonly (int slot, int copyFrom)[] extra;

        public Fly75Link(Fly75.Model m, KeySlot[] keys, (int, int)[] extra) { this.m = m; this.keys = keys; this.extra = extra; }

        private HidSharp.HidStream stream;
        private bool logged, v2;
        private int[] slots;            // 要改色的按键
        private byte[] masks;           // 每个键上的灯珠位
        private byte[] orig;            // 接手时记下的原来颜色
        private byte[] prev;            // 上一帧发过的颜色
        /// <summary>
        /// lastTry throttles reopen attempts in EnsureOpen to one per second.
        /// </summary>
        private DateTime lastTry = DateTime.MinValue, lastFull = DateTime.MinValue;
        /// <summary>
        /// Request id placed in every outgoing report; it cycles 1..254 and replies are matched
        /// against it.
        /// </summary>
        private byte pid = 1;
        /// <summary>
        /// Defaults until the device reports its size; slot numbers always use a row stride of 17
        /// whatever cols is.
        /// </summary>
        private int rows = 6, cols = 17, pages;
        private int[] order = Array.Empty<int>();
        private bool gen1;

        public bool Connected => stream != null;
        public int FrameMs => 40;   // 40ms ≈ 25fps

        /// <summary>
        /// Appends to lights.log in a Peldera folder under local application data and swallows
        /// every IO error, so logging can never break a frame.
        /// </summary>
        private void Log(string s)
        {
            try
            {
                var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(d);
                File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{m.Id}] {s}\n");
            }
            catch { }
        }

        /// <summary>
        /// Sends one request and waits up to waitMs for the matching reply; returns an empty array
        /// on timeout.
        /// </summary>
        private byte[] Req(byte[] p, int waitMs = 150)
        {
            // pid % 254 + 1 keeps ids in 1..254, so 254 wraps to 1 and 0 is never used.
            pid = (byte)(pid % 254 + 1);
            var buf = new byte[65];
            // Byte 0 stays 0 as the report ID, byte 1 carries pid, and up to 63 bytes of the
            // payload follow.
            buf[1] = pid;
            Array.Copy(p, 0, buf, 2, Math.Min(63, p.Length));
            stream.Write(buf);
            var until = DateTime.UtcNow.AddMilliseconds(waitMs);
            var rb = new byte[stream.Device.GetMaxInputReportLength()];
            while (DateTime.UtcNow < until)
            {
                // Shrinks the read timeout to the time left, never below 1 ms, so the loop ends
                // close to the deadline.
                stream.ReadTimeout = Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds);
                int n;
                try { n = stream.Read(rb); } catch (TimeoutException) { break; }
                // A 65-byte read includes the leading report ID, so parsing starts at index 1.
                int o = n == 65 ? 1 : 0;
                // Only a reply echoing this pid and the command byte p[0] counts; the returned 64
                // bytes start at that pid, so index 1 holds the command.
                if (n - o >= 2 && rb[o] == pid && rb[o + 1] == p[0])
                    return rb.Skip(o).Take(64).ToArray();
            }
            return Array.Empty<byte>();
        }

        private bool EnsureOpen()
        {
            if (stream != null) return true;
            // 一代灯光不接管;重连至少隔 1 秒
            if (gen1 || (DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
            lastTry = DateTime.UtcNow;
            try { stream = Fly75.Find(m)?.Open(); }
            catch { stream = null; }
            if (stream == null)
            {
                if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(要用 USB 线连接)"); }
                return false;
            }
            stream.WriteTimeout = 200;
            // Resetting logged lets a later failure to find the device be logged again.
            logged = false; prev = null;
            // An Init failure or exception closes the stream, leaving the next Send to retry after
            // the one-second throttle.
            try { if (!Init()) { Drop(); return false; } }
            catch (Exception e) { Log("初始化失败:" + e.Message); Drop(); return false; }
            return true;
        }

        private void Drop()
        {
            try { stream?.Dispose(); } catch { }
            stream = null;
        }
        private bool Init()
        {
            // Offsets below are into Req's result, where pid sits at index 0: firmware at 43..49,
            // protocol at 50..54, rows at 56, columns at 57.
            var info = Req(new byte[] { 1 }, 500);
            if (info.Length < 58)
            {
                Log("读不到设备信息,不接管");
                return false;
            }
            string proto = System.Text.Encoding.ASCII.GetString(info, 50, 5).TrimEnd('\0');
            // A zero row or column count keeps the defaults of 6 and 17.
            if (info[56] > 0) rows = info[56];
            if (info[57] > 0) cols = info[57];
            // 协议高于 V0.01 的是二代灯光
            v2 = proto.Length >= 5 && string.CompareOrdinal(proto, "V0.01") > 0;
            Log($"设备信息:协议 {proto}({(v2 ? "二代灯光" : "一代灯光")}),{rows} 行 {cols} 列,固件 {System.Text.Encoding.ASCII.GetString(info, 43, 7).TrimEnd('\0')}");
            // Keeps only slots inside the reported grid; for example, slot 40 is row 40/17 = 2,
            // column 40%17 = 6.
            slots = keys.Select(k => k.Slot).Concat(extra.Select(e => e.slot)).Where(s => s / 17 < rows && s % 17 < cols).Distinct().ToArray();
            if (!v2)
            {
                gen1 = true;   // 别再反复重连重发了
                Log("一代灯光还没有不存盘的实时写法,不接管");
                return false;
            }
            if (v2)
            {
                // 二代:逐行读灯珠布局,每颗灯记下所在的键,按顺序排成分页的一帧
                masks = new byte[rows * 17];
                for (int r = 0; r < rows; r++)
                {
                    // Command 0x30 asks for one row's layout; the reply holds one mask byte per
                    // column, starting at offset 5.
                    var mk = Req(new byte[] { 0x30, 1, 0, (byte)r }, 300);
                    if (mk.Length < 5 + cols)
                    {
                        Log($"读不到第 {r} 行灯珠布局,按每键一颗(底部)算");
                        // A missing row is treated as one LED per key at bit 1 (0x02).
                        for (int c = 0; c < cols; c++) masks[r * 17 + c] = 0x02;
                        continue;
                    }
                    for (int c = 0; c < cols && c < 17; c++) masks[r * 17 + c] = mk[5 + c];
                }
                var lightKeys = new List<int>();
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols && c < 17; c++)
                    {
                        byte mk = masks[r * 17 + c];
                        for (int b = 0; b < 8; b++)
                            if ((mk & (1 << b)) != 0) lightKeys.Add(r * 17 + c);
                    }
                order = lightKeys.ToArray();
                // Ceiling division: 45 LEDs give (45 + 18) / 19 = 3 pages.
                pages = (order.Length + 18) / 19;   // 每页 19 颗
                Log($"区域颜色:{order.Length} 颗灯,{pages} 页一帧");
            }
            else
            {
                orig = new byte[rows * 17 * 3];
                for (int i = 0; i < slots.Length; i += 11)
                {
                    var g = slots.Skip(i).Take(11).ToArray();
                    var q = new List<byte> { 0x31, 0, 0, 4, 0, (byte)g.Length };
                    foreach (int s in g) q.AddRange(new byte[] { (byte)(s / 17), (byte)(s % 17), 0, 0, 0 });
                    var r = Req(q.ToArray(), 300);
                    if (r.Length >= 7)
                        for (int j = 0; j < Math.Min(r[6], (byte)11) && 7 + j * 5 + 4 < r.Length; j++)
                        {
                            int s = r[7 + j * 5] * 17 + r[8 + j * 5];
                            if (s * 3 + 2 < orig.Length)
                            { orig[s * 3] = r[9 + j * 5]; orig[s * 3 + 1] = r[10 + j * 5]; orig[s * 3 + 2] = r[11 + j * 5]; }
                        }
                }
            }
            Log("灯光接口已连上");
            return true;
        }

        /// <summary>写一批灯的颜色。关过的灯送来 (0,0,0) 会被设成不亮,所以把几乎看不出的 (0,0,1) 换掉;恢复原色时原样写回。</summary>
        private void Write(IEnumerable<int> which, byte[] col, bool restore = false)
        {
            var arr = which.ToArray();
            if (!v2)
            {
                for (int i = 0; i < arr.Length; i += 11)
                {
                    var grp = arr.Skip(i).Take(11).ToArray();
                    var q = new List<byte> { 0x31, 0, 1, 4, 0, (byte)grp.Length };
                    foreach (int s in grp)
                    {
                        byte r = col[s * 3], g = col[s * 3 + 1], b = col[s * 3 + 2];
                        if (!restore && r == 0 && g == 0 && b == 0) b = 1;
                        q.AddRange(new byte[] { (byte)(s / 17), (byte)(s % 17), r, g, b });
                    }
                    Req(q.ToArray(), 150);
                }
                return;
            }
            // 二代:每颗灯一条(行、列、灯珠位、rgb),每包至多 9 颗
            var leds = new List<(int a, byte mask)>();
            foreach (int s in arr)
            {
                byte mask = masks[s]; if (mask == 0) mask = 0x02;
                for (int b = 0; b < 8; b++) if ((mask & (1 << b)) != 0) leds.Add((s, (byte)(1 << b)));
            }
            for (int i = 0; i < leds.Count; i += 9)
            {
                var q = new List<byte> { 0x31, 0, 1, 5 };
                foreach (var (s, bit) in leds.Skip(i).Take(9))
                    q.AddRange(new byte[] { (byte)(s / 17), (byte)(s % 17), bit, col[s * 3], col[s * 3 + 1], col[s * 3 + 2] });
                Req(q.ToArray(), 150);
            }
        }

        /// <summary>
        /// Returns false while the device is closed or not taken over; on any exception it logs,
        /// drops the stream and returns false, so the next call reopens.
        /// </summary>
        public bool Send(byte[] rgb)
        {
            if (!EnsureOpen()) return false;
            try
            {
                // 组出实际要写的颜色:旋钮/滑块之类的机身灯跟着指定的键色源
                var col = new byte[rows * 17 * 3];
                if (v2)
                {
                    Array.Copy(rgb, col, Math.Min(col.Length, rgb.Length));
                    // For example, the pair (100, 40) gives slot 100 slot 40's colour only if slot
                    // 100 is black and both slots fit in col.
                    foreach (var (a, b) in extra)
                        if ((a+1)*3<=col.Length && (b+1)*3<=col.Length && col[a*3]==0 && col[a*3+1]==0 && col[a*3+2]==0) Array.Copy(col, b * 3, col, a * 3, 3);
                }
                else
                {
                    foreach (int s in slots) if ((s + 1) * 3 <= rgb.Length && (s + 1) * 3 <= col.Length) Array.Copy(rgb, s * 3, col, s * 3, 3);
                    foreach (var (a, b) in extra) if ((a + 1) * 3 <= col.Length && (b + 1) * 3 <= col.Length) Array.Copy(col, b * 3, col, a * 3, 3);
                }
                if (v2)
                {
                    // 二代灯光:整帧每次都发,每页 19 颗:
                    //   [pid] 31 00 01 06 [页数] [页号] rr gg bb …
                    for (int pg = 1; pg <= pages; pg++)
                    {
                        var q = new byte[65];
                        // Pages are written straight to the stream and no reply is awaited, but
                        // pid still advances so ids stay unique.
                        pid = (byte)(pid % 254 + 1);
                        q[1] = pid; q[2] = 0x31; q[3] = 0x00; q[4] = 0x01; q[5] = 0x06;
                        // Each page states the total page count and its 1-based number.
                        q[6] = (byte)pages; q[7] = (byte)pg;
                        for (int i = 0; i < 19; i++)
                        {
                            // The last page may be partly filled; its unused bytes stay zero.
                            int k = (pg - 1) * 19 + i; if (k >= order.Length) break;
                            int s = order[k];
                            q[8 + i * 3] = col[s * 3]; q[9 + i * 3] = col[s * 3 + 1]; q[10 + i * 3] = col[s * 3 + 2];
                        }
                        stream.Write(q);
                    }
                    return true;
                }
                bool full = prev == null || (DateTime.UtcNow - lastFull).TotalSeconds > 2;
                var change = full ? slots
                    : slots.Where(s => col[s * 3] != prev![s * 3] || col[s * 3 + 1] != prev[s * 3 + 1] || col[s * 3 + 2] != prev[s * 3 + 2]).ToArray();
                if (change.Length > 0) Write(change, col);
                if (full) lastFull = DateTime.UtcNow;
                prev = col;
                return true;
            }
            catch (Exception e) { Log("发送失败:" + e.Message); Drop(); return false; }
        }

        public void Release()
        {
            // Second-generation frames are never stored on the device, so dropping the stream is
            // enough; a later Send reopens it through EnsureOpen.
            if (v2) { prev = null; Drop(); return; }   // 二代灯光没有存盘动作,写什么就是什么
            if (stream != null && slots != null) try { Write(slots, orig ?? new byte[rows * 17 * 3], true); Log("已写回原来的自定义灯光"); }
                catch (Exception e) { Log("写回失败:" + e.Message); }
            prev = null;
            Drop();
        }
    }
}
