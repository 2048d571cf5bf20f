using System;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceBattery {
    // WOBKEY 雨75 V2 键盘 · 有线 3075 · 全键灯。
    //   实时帧 = BE E3 AE 3F A4 00 00 <82 灯 RGB565,小端> + 16 位校验 + ED,后面补 0 到 256 字节。
    internal static class RainyV2 {
        public const int Vid = 0x36B0, Pid = 0x3075;
        public const int Len = 256, FrameLen = 174, Leds = 82, CapsA = 45, CapsB = 46;
        public const uint Usage = 0xFF600061;
        public const string Tag = "wobkey-rainy75v2";
        public const string Hint = "插线用（2.4G 接收器请用「雨75 V2 · 2.4G · 测试」）；先关掉 WOBHub 网页驱动（wobwxe.com 所有标签页）；旋钮 / 屏幕 / 矩阵灯不控制；灯位不对请用校准";

        static bool HasUsage(HidDevice d) {
            try { return d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(Usage)); }
            catch { return false; }
        }

        public static HidDevice Find() {
            try {
                var l = DeviceList.Local.GetHidDevices(Vid, Pid).Where(HasUsage).ToList();
                // No matching interface and several matching interfaces both count as not found.
                if (l.Count != 1) return null;
                var d = l[0];
                string name;
                try { name = (d.GetProductName() ?? "").ToUpperInvariant(); } catch { name = ""; }
                // A 257-byte report is the 256-byte packet plus the report ID byte.
                return d.GetMaxOutputReportLength() == 257 && d.GetMaxInputReportLength() == 257 && name.Contains("RAINY") ? d : null;
            }
            catch { return null; }
        }

        public static bool Present() => Find() != null;

        static readonly byte[] Head = { 0xBE, 0xE3, 0xAE, 0x3F, 0xA4, 0, 0 };

        // 背光级别:level = min(31,max(1,(max+4)>>3)),太暗(上一帧亮着 <8,否则 <10)则熄灭;
        // R/B = in*level/max(四舍五入,至少 1),G = in*level*2/max(1..63),G>=252 再加 1。
        public static byte[] Frame(byte[] rgb, byte[] previous = null) {
            var send = new byte[246];
            // A short input leaves the missing LEDs black, and bytes past 82 LEDs × 3 are ignored.
            Array.Copy(rgb, send, Math.Min(send.Length, rgb.Length));
            // When LED 46 is black, it takes LED 45's colour.
            if (send[138] == 0 && send[139] == 0 && send[140] == 0) Array.Copy(send, 135, send, 138, 3);
            var frame = new byte[Len];
            Array.Copy(Head, frame, Head.Length);
            for (int i = 0; i < Leds; i++) {
                int r = send[i * 3], g = send[i * 3 + 1], b = send[i * 3 + 2];
                int peak = Math.Max(r, Math.Max(g, b));
                // Despite its name, this is true when the LED was lit in the previous frame. A
                // previous buffer of the wrong length counts as no history.
                bool wasDark = previous != null && previous.Length == Len && (previous[7 + 2 * i] != 0 || previous[8 + 2 * i] != 0);
                // Hysteresis on the LED's state in the previous frame: if it was lit, the cutoff
                // is peak < 8, otherwise peak < 10, so a colour near the edge does not flicker.
                // Level is (peak+4)>>3 clamped to 1..31. For example, peak 100 gives 13, and peak
                // 255 gives 32, clamped to 31.
                int level = peak < (wasDark ? 8 : 10) ? 0 : Math.Max(1, Math.Min(31, (peak + 4) >> 3));
                // Red and blue scale to the level by their share of the peak, rounded half up, and
                // a nonzero input never rounds to 0. With r=255, peak 255 and level 31, R =
                // (7905+127)/255 = 31.
                int Ch(int x) => level == 0 || x == 0 ? 0 : Math.Max(1, (x * level + peak / 2) / peak);
                int R = Ch(r), B = Ch(b);
                // Green has 6 bits, so it scales to twice the level (max 62), and an input of 252
                // or more gets one extra step to reach 63. With g=128 at peak 255 and level 31, G
                // = (7936+127)/255 = 31.
                int G = level == 0 || g == 0 ? 0 : Math.Min(63, Math.Max(1, (g * level * 2 + peak / 2) / peak) + (g >= 252 ? 1 : 0));
                // This is RGB565, stored little-endian from byte 7, so 82 LEDs fill bytes 7..170.
                int v = (R << 11) | (G << 5) | B;
                frame[7 + 2 * i] = (byte)(v & 0xFF); frame[8 + 2 * i] = (byte)(v >> 8);
            }
            // The checksum covers the header and colours (bytes 0..170). Allowed recomputes it the
            // same way, so the two must change together.
            int sum = Sum16(frame, 171);
            frame[171] = (byte)(sum & 0xFF); frame[172] = (byte)(sum >> 8); frame[173] = 0xED;
            return frame;
        }

        static int Sum16(byte[] p, int n) { int s = 0; for (int i = 0; i < n; i++) s += p[i]; return s & 0xFFFF; }

        // 出口白名单:只有官方出现过的包能出去。
        public static bool Allowed(byte[] p) {
            // Every check here matches what Frame builds, so any Frame output passes.
            if (p == null || p.Length != Len) return false;
            for (int i = 0; i < Head.Length; i++) if (p[i] != Head[i]) return false;
            int s = Sum16(p, 171);
            if (p[171] != (byte)(s & 0xFF) || p[172] != (byte)(s >> 8) || p[173] != 0xED) return false;
            for (int i = FrameLen; i < Len; i++) if (p[i] != 0) return false; // 后面全要补 0
            return true;
        }

        public static readonly (KeySlot[] Keys, int W, (int Led, int Cap)[] Caps) Map = UnitMap.Load("wobkey_rainy75v2_map.json");
        public static readonly Board Board = new Board { Id = Tag, Title = "WOBKEY 雨75 V2 · 测试", P = "lights.wobkey-rainy75v2.", DeviceTag = "VID_36B0&PID_3075",
                                                          Keys = Map.Keys, Leds = Leds, MakeLink = () => new RainyV2Link(), Present = Present };
    }

    internal sealed partial class RainyV2Link : IFrameLink {
        public bool Connected => stream != null;
        public int FrameMs => 10; // 官方可发 100/s
        public bool SelfPaced => true;
        const string Tag = RainyV2.Tag;
        const double PaceMs = 1000.0 / 30.0; // 30fps
        DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue, lastSent = DateTime.MinValue;
        HidStream stream; long frameAt; bool logged;
        byte[] prev; // 上一个发出去的包(暗部判定会看它 —— 见 RainyV2.Frame)
        int acks, naks, other;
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

        void Write(byte[] p) {
            // A rejected packet throws, and Send handles it like a write failure: it drops the
            // stream and retries after 3 seconds.
            if (!RainyV2.Allowed(p)) throw new InvalidOperationException("白名单拦下一包:" + Hex(p, 8));
            var w = new byte[257];
            // Byte 0 stays 0 as the report ID.
            Array.Copy(p, 0, w, 1, 256);
            stream.Write(w);
        }

        // 回包 BE E3 05 xx ED:00 = ACK,其它 = 拒绝。
        void Reader(HidStream s) {
            var buf = new byte[257];
            while (true) {
                int done;
                try { done = s.Read(buf); }
                catch (TimeoutException) { if (stream != s) break; continue; }
                catch { break; }
                // A reader whose stream was replaced or dropped exits, so replies are only counted
                // for the current stream.
                if (stream != s) return;
                if (done >= 6 && buf[0] == 0 && buf[1] == 0xBE && buf[2] == 0xE3 && buf[3] == 0x05 && buf[5] == 0xED) {
                    if (buf[4] == 0) Interlocked.Increment(ref acks);
                    else { Interlocked.Increment(ref naks); if (firstNak == null) firstNak = Hex(buf.AsSpan(1), 6); }
                } else Interlocked.Increment(ref other);
            }
        }

        bool EnsureOpen() {
            if (stream != null) return true;
            // Open attempts happen at most once a second, and not at all before retryAt after a
            // send failure.
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
            lastTry = DateTime.UtcNow;
            HidDevice d = null;
            try { d = RainyV2.Find(); stream = d?.Open(); }
            catch (Exception ex) { Log("打开失败:" + ex.Message); stream = null; }
            if (stream == null) return false;
            stream.WriteTimeout = 200; stream.ReadTimeout = 500;
            prev = null; frameAt = 0; acks = naks = other = 0; firstNak = null; statN = statKeep = statLines = 0; statAt = DateTime.UtcNow;
            var s = stream;
            // The thread captures this stream instance, and the stream != s checks in Reader
            // depend on that.
            new System.Threading.Thread(() => Reader(s)) { IsBackground = true, Name = "rainy75v2-ack" }.Start();
            if (!logged) {
                logged = true;
                string name;
                try { name = d.GetProductName(); } catch { name = "?"; }
                Log("已连上「" + name + "」:每帧 1 包 BE E3 3F 实时帧(174 字节补到 256)、30fps、2.4G=false、暗部处理=joint565-g6+hysteresis(off<8,on>=10),同色 / 全黑也连续推完整帧,停发即回原灯效");
            }
            return true;
        }

        /// <summary>
        /// Clearing prev makes the next frame use the no-history threshold.
        /// </summary>
        void Drop() { var s = stream; stream = null; prev = null; try { s?.Dispose(); } catch { } }

        public bool Send(byte[] rgb) {
            lock (lk) {
                if (!EnsureOpen()) return false;
                try {
                    // The wait is measured from the start of the previous frame, so frames start
                    // at least 33.3 ms apart however long building and writing took.
                    if (frameAt != 0) { var left = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds; if (left > 0.5) Delay.Ms(left); }
                    frameAt = System.Diagnostics.Stopwatch.GetTimestamp();
                    var p = RainyV2.Frame(rgb, prev);
                    // Identical frames are still sent and are only counted as keep-alive frames.
                    if (prev != null && p.SequenceEqual(prev)) statKeep++;
                    Write(p);
                    prev = p; lastSent = DateTime.UtcNow;
                    // Statistics are logged for the first three windows of at least 10 seconds
                    // after each open, then they stop.
                    if (statLines < 3) { statN++; var secs = (DateTime.UtcNow - statAt).TotalSeconds; if (secs >= 10) {
                        Log($"10 秒统计:{statN} 帧({statN / secs:F1} 帧/秒,其中保活补帧 {statKeep}),ACK {acks}、拒绝 {naks}{(firstNak != null ? "(首个 " + firstNak + ")" : "")}、别的回包 {other}");
                        statN = statKeep = 0; acks = naks = other = 0; statAt = DateTime.UtcNow; statLines++;
                    } }
                    return true;
                } catch (Exception ex) { Log("发送失败:" + ex.Message); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
            }
        }

        public void Release() { lock (lk) Drop(); }
    }
}
