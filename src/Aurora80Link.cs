using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using HidSharp;

namespace DeviceBattery {
	/// <summary>
	/// Streams frames in blocks of the command 0x2E and can restore the device's saved
	/// configuration afterwards; every request is a 65-byte report with the payload at offset 9.
	/// </summary>
	internal sealed class Aurora80Link : IFrameLink {
		readonly string tag; readonly Func<HidDevice> find; readonly int leds;
		readonly (int min, (int, double)[] hw)[] blend;
		readonly (int, int)? sideAvg; readonly int[] keyLeds;
		readonly bool rewrite; readonly bool rgb888;
		class RealtimeFail : Exception { public RealtimeFail(string m) : base(m) { } }
		int[] remap; int remapOut;
		HidStream stream;
		bool logged, started, stale;
		byte[] prev;
		static readonly object cfgLk = new object();
		static DateTime cfgAt = DateTime.MinValue;
		int fails;
		DateTime lastTry = DateTime.MinValue, lastSent = DateTime.MinValue;
		int stFrames, stRetry, stTimeout, stBad, stRestart, stFail0F, stRebuild, stSlow;
		double stReplyMax;
		string stLastBad = ""; DateTime stAt = DateTime.UtcNow;
		long frameAt;
		readonly HiResWait wait = new HiResWait();
		public Aurora80Link(string tag, Func<HidDevice> find, int leds,
			(int min, (int, double)[] hw)[] blend, (int, int)? sideAvg = null, int[] keyLeds = null,
			bool rewrite = false, bool rgb888 = false) {
			this.tag = tag; this.find = find; this.leds = leds; this.blend = blend; this.sideAvg = sideAvg;
			this.keyLeds = keyLeds ?? Array.Empty<int>(); this.rgb888 = rgb888;
			this.rewrite = rewrite;
		}
		public bool Connected => stream != null;
		void Log(string s) { try {
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
			Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
		} catch { } }
		/// <summary>
		/// Returns the reply trimmed to start at 0xAA, or an empty array on timeout; a reply is
		/// matched on command, offset and length, at index 0 or 1 depending on whether the report
		/// ID byte is kept.
		/// </summary>
		byte[] Q(byte cmd, int off = 0, byte[] data = null, int waitMs = 1000) {
			var w = new byte[65]; w[1] = 0xAA; w[2] = cmd; w[3] = (byte)off; w[4] = (byte)(off >> 8); w[5] = (byte)(data != null ? data.Length : 56);
			if (data != null) Array.Copy(data, 0, w, 9, Math.Min(56, data.Length));
			var rd = new byte[stream.Device.GetMaxInputReportLength()];
			// 先清掉上次超时后迟到的回包,不清掉就会被下面的匹配吃掉。
			if (stale) {
				stale = false; stream.ReadTimeout = 1;
				for (int i = 0; i < 16; i++) { try { if (stream.Read(rd) <= 0) break; } catch (TimeoutException) { break; } }
			}
			long t0 = Stopwatch.GetTimestamp();
			stream.Write(w);
			var end = DateTime.UtcNow.AddMilliseconds(waitMs);
			while (DateTime.UtcNow < end) {
				stream.ReadTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
				int n;
				try { n = stream.Read(rd); } catch (TimeoutException) { break; }
				for (int shift = 0; shift < 2 && shift + 4 < n; shift++)
					if (rd[shift] == 0xAA && rd[shift + 1] == cmd && rd[shift + 2] == w[3] && rd[shift + 3] == w[4] && rd[shift + 4] == w[5]) {
						double ms = Compat.Elapsed(t0).TotalMilliseconds;
						stReplyMax = Math.Max(stReplyMax, ms);
						if (ms > 40) stSlow++;
						return shift == 0 ? rd : rd[shift..];
					}
			}
			// Tells the next call to drain whatever reply arrives late for this request.
			stale = true;
			return Array.Empty<byte>();
		}
		void W(byte cmd, int off, byte[] data) {
			// Status 0x55 is success, and 0x0F aborts at once with no retry. A frame block waits
			// only 20 ms per try with 2 ms between tries, so six tries stay short; other commands
			// wait 1 s and back off 50 ms.
			for (int a = 0; a < 6; a++) {
				var ack = Q(cmd, off, data, cmd == 0x2E ? 20 : 1000);
				byte st = ack.Length > 7 ? ack[7] : (byte)0;
				if (st == 0x55) return;
				if (ack.Length == 0) { stTimeout++; } else if (st == 0x0F) { stFail0F++; throw new RealtimeFail($"块{off / 56 + 1} 回包状态 0F(失败)"); } else { stBad++; stLastBad = $"块{off / 56 + 1} 状态{st:X2}"; }
				stRetry++;
				if (ack.Length == 0 && cmd == 0x2E) Delay.Ms(2); else Thread.Sleep(50);
			}
			throw new RealtimeFail($"块{off / 56 + 1} 重发 6 次都不行");
		}
		void WriteFrame(byte[] d) {
			if (AmbientControl.Native("lights." + tag + ".")) {
				var touched = new HashSet<int>(blend.Select(b => b.min));
				if (sideAvg is { } s) touched.UnionWith(Enumerable.Range(s.Item1, s.Item2 - s.Item1));
				int w = rgb888 ? 3 : 2;
				foreach (var (first, n) in AmbientControl.Ranges(0, d.Length / w, touched, rgb888 ? 18 : 28))
					W(0x2E, first * w, d[(first * w)..((first + n) * w)]);
				return;
			}
			// One block is 18 LEDs at 3 bytes or 28 LEDs at 2 bytes; the offset is in bytes, e.g.
			// the second RGB888 block starts at 54.
			int pkt = rgb888 ? 54 : 56;
			for (int o = 0; o < d.Length; o += pkt) W(0x2E, o, d[o..Math.Min(d.Length, o + pkt)]);
		}
		void DetectRemap() {
			remap = Enumerable.Range(0, leds).ToArray(); remapOut = leds;
			byte[] r = null;
			try { r = QL(0x12, 0, 56); } catch { }
			if (r == null || r.Length <= 14) { Log($"AA 12 没回包,灯序按表原样({leds} 颗)"); return; }
			var sig = new byte[] { 0xAA, 0xBB, 0xB0, 0x36, 5, 48 };
			bool ok = Enumerable.Range(0, 6).All(k => r[8 + k] == sig[k]);
			Log($"AA 12 回包 验签 {(ok ? "对" : "不对")},固件小版本 {r[14]:X2}");
			if (!ok || r[14] != 0x04) return;
			// Keeps 0-61, moves 63 to 62, drops 62 and 64, and shifts 65 and up by two (65 goes to
			// 63), so up to 89 input LEDs fit the 87 output slots.
			remap = Enumerable.Range(0, leds).Select(i => i < 62 ? i : i == 63 ? 62 : i >= 65 ? i - 2 : -1).ToArray();
			remapOut = 87;
		}
		void Stat() {
			var el = DateTime.UtcNow - stAt;
			// Logs and resets the counters at most once every 30 seconds.
			if (el.TotalSeconds < 30) return;
			if (stRetry > 0 || stRestart > 0 || stFrames > 0)
				Log($"30 秒 {stFrames} 帧 · 重发 {stRetry} 次(没回 {stTimeout} · 状态不对 {stBad} · 0F {stFail0F}{(stLastBad != "" ? " 最近:" + stLastBad : "")}) · 重建会话 {stRebuild} 次 · 重开会话 {stRestart} 次 · 回包 >40ms {stSlow} 块、最慢 {stReplyMax:0} ms");
			stFrames = stRetry = stTimeout = stBad = stRestart = stFail0F = stRebuild = stSlow = 0; stReplyMax = 0; stLastBad = ""; stAt = DateTime.UtcNow;
		}
		void Restart(string why, bool end = true) {
			if (started && end) {
				try { Q(0x2F, 0, null, 1000); Q(0x11); } catch (TimeoutException) { }
			}
			var r = Q(0x10, 0, null, 1000);
			started = true; stRestart++;
			// The counter is never reset, so only the first 20 restarts are logged.
			if (++fails <= 20) Log("重开会话(" + why + "):10 " + (r.Length != 0 ? "有回应" : "没回应"));
		}
		bool EnsureOpen() {
			if (stream != null) return true;
			// Reopening is tried at most once a second, and the missing-device message is logged
			// once until a connection succeeds.
			if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
			lastTry = DateTime.UtcNow;
			try { stream = find()?.Open(); } catch { stream = null; }
			if (stream == null) { if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(要用有线连接)"); } return false; }
			// A new stream needs a new session and a full frame, so the start flag and last frame
			// are cleared.
			stream.WriteTimeout = 200; prev = null; started = false; logged = false;
			Log("灯光接口已连上");
			return true;
		}
		public bool Send(byte[] rgb) {
			if (!EnsureOpen()) return false;
			try {
				if (!started) {
					var r = Q(0x10, 0, null, 1000);
					Log(r.Length != 0 ? "开始同步(10)有回应" : "开始同步(10)没回应,固件可能不支持");
					started = true;
				} else if ((DateTime.UtcNow - lastSent).TotalMilliseconds > 250) Restart($"隔了 {(int)(DateTime.UtcNow - lastSent).TotalMilliseconds} ms", false);
				var f = new byte[leds * 3];
				Array.Copy(rgb, f, Math.Min(f.Length, rgb.Length));
				var filled = new List<int>();
				// Only black targets are filled, with a weighted sum clamped to 255; weights 0.5
				// and 0.5 on 200 and 100 give 150.
				foreach (var (min, hw) in blend) {
					int t = min;
					if (t >= leds || f[t * 3] != 0 || f[t * 3 + 1] != 0 || f[t * 3 + 2] != 0) continue;
					filled.Add(t);
					double sr = 0, sg = 0, sb = 0;
					foreach (var (h, wt) in hw) if (h < leds) { sr += f[h * 3] * wt; sg += f[h * 3 + 1] * wt; sb += f[h * 3 + 2] * wt; }
					f[t * 3] = (byte)Math.Min(255, Math.Round(sr)); f[t * 3 + 1] = (byte)Math.Min(255, Math.Round(sg)); f[t * 3 + 2] = (byte)Math.Min(255, Math.Round(sb));
				}
				if (sideAvg is { } sa && keyLeds.Length > 0) {
					int r = 0, g = 0, b = 0, m = 0;
					foreach (var k in keyLeds) if (k < leds) { r += f[k * 3]; g += f[k * 3 + 1]; b += f[k * 3 + 2]; m++; }
					// Black LEDs in [Item1, Item2) get the integer average of the key LEDs.
					if (m > 0) for (int t = sa.Item1; t < sa.Item2 && t < leds; t++)
						if (f[t * 3] == 0 && f[t * 3 + 1] == 0 && f[t * 3 + 2] == 0) { f[t * 3] = (byte)(r / m); f[t * 3 + 1] = (byte)(g / m); f[t * 3 + 2] = (byte)(b / m); filled.Add(t); }
				}
				if (filled.Count > 0) StripBright.Apply(f, filled, "lights." + tag + ".");
				byte[] outb;
				if (rgb888) {
					if (remap == null) DetectRemap();
					outb = new byte[remapOut * 3];
					for (int i = 0; i < leds && i < remap.Length; i++) if (remap[i] >= 0) { int d = remap[i] * 3; outb[d] = f[i * 3]; outb[d + 1] = f[i * 3 + 1]; outb[d + 2] = f[i * 3 + 2]; }
				} else {
					outb = new byte[leds * 2];
					bool barBlack = tag == "mr-moon75";
					for (int i = 0; i < leds; i++) {
						// RGB565 little-endian; (255,128,0) gives 0xFC00, sent as 00 FC.
						int p = ((f[i * 3] & 0xF8) << 8) | ((f[i * 3 + 1] & 0xFC) << 3) | (f[i * 3 + 2] >> 3);
						// For this tag pure black goes out as 1, never 0.
						if (p == 0 && barBlack) p = 1;
						outb[i * 2] = (byte)p; outb[i * 2 + 1] = (byte)(p >> 8);
					}
				}
				// An identical frame is skipped only within 150 ms, so a still picture is still
				// resent before the 250 ms gap check restarts the session.
				if (prev != null && outb.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSent).TotalSeconds < 0.15) return true;
				// Frames are spaced at least 33 ms apart.
				if (frameAt != 0) { var since = Compat.Elapsed(frameAt).TotalMilliseconds; if (since < 33) wait.Ms(33 - since); }
				frameAt = Stopwatch.GetTimestamp();
				bool lost = false;
				try { WriteFrame(outb); }
				catch (RealtimeFail e) {
					stRebuild++; Restart(e.Message);
					try { WriteFrame(outb); }
					catch (RealtimeFail e2) { Log("重开后还是写不进:" + e2.Message + ",这帧放弃"); lost = true; }
				}
				// A dropped frame clears the previous frame so the next copy of it is not skipped.
				prev = lost ? null : outb; lastSent = DateTime.UtcNow;
				stFrames++; Stat();
				return true;
			} catch (Exception ex) {
				Log("发送失败:" + ex.Message);
				// Any other error drops the stream; the next Send reopens it after the one-second
				// wait.
				try { stream?.Dispose(); } catch { }
				stream = null; return false;
			}
		}
		public void Release() {
			if (stream != null && started) {
				try { Q(0x2F); Q(0x11); Log("已结束同步(2F + 11)"); } catch { }
				if (tag == "feker-c75") Log("固件结束实时后会切到 1 号灯效(流光溢彩,只在内存),原来不是流光的要拔插一次 USB 才回原灯效(见 FekerC75 注释)");
			}
			// The remap is cleared so it is detected again on the next session.
			started = false; remap = null;
			try { stream?.Dispose(); } catch { }
			stream = null;
		}
		public void Stopped() {
			if (stream != null && started && rewrite) {
				try { Q(0x2F); Q(0x11); Log("已结束同步(2F + 11)"); RewriteCfg(); }
				catch (Exception ex) { Log("写回功能信息出错:" + ex.Message); }
				started = false;
				try { stream?.Dispose(); } catch { }
				stream = null;
			} else Release();
		}
		byte[] QL(byte cmd, int off, int len) => QRaw(cmd, off, null, len);
		/// <summary>
		/// Unlike Q it always drains first, needs at least 16 bytes after the shift, and returns
		/// null on timeout.
		/// </summary>
		byte[] QRaw(byte cmd, int off, byte[] data, int len) {
			var w = new byte[65]; w[1] = 0xAA; w[2] = cmd; w[3] = (byte)off; w[4] = (byte)(off >> 8); w[5] = (byte)(data != null ? data.Length : len);
			if (data != null) Array.Copy(data, 0, w, 9, Math.Min(56, data.Length));
			var rd = new byte[stream.Device.GetMaxInputReportLength()];
			stream.ReadTimeout = 1;
			for (int i = 0; i < 16; i++) { try { if (stream.Read(rd) <= 0) break; } catch (TimeoutException) { break; } }
			stream.Write(w);
			var end = DateTime.UtcNow.AddMilliseconds(1000);
			while (DateTime.UtcNow < end) {
				stream.ReadTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
				int n;
				try { n = stream.Read(rd); } catch (TimeoutException) { break; }
				for (int shift = 0; shift < 2 && shift + 15 < n; shift++)
					if (rd[shift] == 0xAA && rd[shift + 1] == cmd && rd[shift + 2] == w[3] && rd[shift + 3] == w[4] && rd[shift + 4] == w[5])
						return rd[shift..n];
			}
			return null;
		}
		byte[] ReadCfg() {
			if (QL(0x10, 0, 56) == null) return null;
			try {
				var a = QL(0x14, 0, 56);
				if (a == null || a.Length < 64 || a[7] != 0x55) return null;
				var b = QL(0x14, 56, 8);
				if (b == null || b[7] != 0x55) return null;
				// 56 bytes from offset 0 plus 8 from offset 56 make the 64-byte block; the finally
				// always sends 0x11 to close the read.
				return a[8..64].Concat(b[8..16]).ToArray();
			} finally { QL(0x11, 0, 56); }
		}
		void RewriteCfg() {
			// The lock is static, so all links share the 20-second limit.
			lock (cfgLk) { if ((DateTime.UtcNow - cfgAt).TotalSeconds < 20) { Log("20 秒内刚写回过功能信息,这次不写"); return; } cfgAt = DateTime.UtcNow; }
			// Reading twice and requiring a match avoids writing back a torn read.
			var a = ReadCfg(); var b = ReadCfg();
			if (a == null || b == null || !a.AsSpan().SequenceEqual(b)) { Log("功能信息读不到 / 两遍不一致,不写回;灯没回原样就拔插一次 USB 线"); return; }
			if (a[0] > 3 || a[1] > 1 || (a[2] > 31 && a[2] != 253))  { Log($"功能信息看着不对({a[0]:X2} {a[1]:X2} {a[2]:X2} {a[3]:X2}),不写回"); return; }
			QL(0x10, 0, 56);
			var r = QRaw(0x15, 0, a[0..56], 56);
			byte[] r2 = null;
			// The second part is written only after the first is acknowledged.
			if (r?[7] == 0x55) { Thread.Sleep(10); r2 = QRaw(0x15, 56, a[56..64], 8); }
			QL(0x11, 0, 56);
			if (r?[7] != 0x55 || r2?[7] != 0x55) { Log($"写回功能信息没成功(回包 {(r == null ? "无" : r[7].ToString("X2"))} / {(r2 == null ? "无" : r2[7].ToString("X2"))}),拔插一次 USB 线即可"); return; }
			Thread.Sleep(100);
			var b2 = ReadCfg();
			Log($"已原样写回功能信息(灯效 {a[2]}、亮度 {a[3]})" + (b2 != null && b2.AsSpan().SequenceEqual(a) ? ",读回一致" : ",读回不一致 → 拔插一次 USB 线"));
		}
	}
}
