using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using HidSharp;

namespace DeviceBattery;

/// <summary>F75 键盘灯光链路:经 HID 实时写入各灯珠的颜色。
/// 二代灯光按页整帧发送;一代灯光按差分写入,释放时写回原来的颜色。
/// </summary>
internal sealed class Fly75Link : IFrameLink, ISpaceSegmentLink
{
	private readonly Fly75.Model m;
	private readonly KeySlot[] keys;
	/// <summary>
	/// Each pair is (extra slot, slot whose colour it borrows); the first slot is also added to the
	/// slots that get written.
	/// </summary>
	private readonly (int, int)[] extra;
	private HidStream? stream;
	private bool logged;
	private bool v2;
	private int[]? slots;
	private byte[]? masks;
	private byte[]? orig;
	private byte[]? prev;
	private int pages;

	public bool TypingYieldUsesActivity => true;

	public SpaceSegments Space { get; set; }

	/// <summary>为 true 时把传入的 RGB 原样写满整灯</summary>
	public bool RawSpace { get; set; }

	public Fly75Link(Fly75.Model m, KeySlot[] keys, (int, int)[] extra)
	{
		this.m = m; this.keys = keys; this.extra = extra;
	}

	// ---- 连接 / 打开 ----
	private DateTime lastTry = DateTime.MinValue;
	private DateTime lastFull = DateTime.MinValue;
	private byte pid = 1;
	private int rows = 6;
	private int cols = 17;
	private int[] order = Array.Empty<int>();

	public bool Connected => stream != null;
	/// <summary>打字时每帧 40ms,否则 34ms</summary>
	public int FrameMs => TypingYieldWindow.Active(m.Id) ? 40 : 34;

	private void Log(string s)
	{
		try
		{
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
			Directory.CreateDirectory(dir);
			File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{m.Id}] {s}\n");
		}
		catch { }
	}

	/// <summary>发一个请求包并等回应;回应按报头里的 PID 和功能码认领,按超时读。</summary>
	private byte[] Req(byte[] p, int waitMs = 150)
	{
		// PID cycles through 1..254 and never hits 0: 254 wraps to 1.
		pid = (byte)(pid % 254 + 1);
		// Byte 0 stays 0 as the report ID. Byte 1 is the PID, so at most 63 payload bytes fit.
		var o = new byte[65];
		o[1] = pid;
		Array.Copy(p, 0, o, 2, Math.Min(p.Length, 63));
		stream!.Write(o);
		var deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
		var buf = new byte[stream.Device.GetMaxInputReportLength()];
		while (DateTime.UtcNow < deadline)
		{
			stream.ReadTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
			int n;
			try { n = stream.Read(buf); } catch (TimeoutException) { break; }
			// Some reads include the report ID as a leading byte (65 bytes), so skip it before
			// matching.
			int off = n == 65 ? 1 : 0;
			// A reply counts only if it echoes this PID and the command byte. Stale replies from
			// earlier requests are read and discarded.
			if (n - off >= 2 && buf[off] == pid && buf[off + 1] == p[0])
				return buf.Skip(off).Take(64).ToArray();
		}
		// Callers treat an empty result as "no reply" and check its length.
		return Array.Empty<byte>();
	}

	private bool EnsureOpen()
	{
		if (stream != null) return true;
		// 一代灯光不接管,也不再重试
		if (gen1) return false;
		// Retry at most once per second while the device is missing.
		if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false; // 重连别每帧刷
		lastTry = DateTime.UtcNow;
		try { stream = Fly75.Find(m)?.Open(); } catch { stream = null; }
		// Log the failure only once per outage; a successful open clears the flag.
		if (stream == null) { if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(要用 USB 线连接)"); } return false; }
		stream.WriteTimeout = 200;
		logged = false;
		// Forces the next gen-1 frame to be a full write rather than a diff.
		prev = null;
		try
		{
			if (!Init()) { Drop(); return false; }
		}
		catch (Exception ex)
		{
			Log("初始化失败:" + ex.Message);
			Drop();
			return false;
		}
		return true;
	}

	private void Drop()
	{
		try { stream?.Dispose(); } catch { }
		stream = null;
	}

	// ---- 初始化:读设备信息 / 灯珠布局 / 原色 ----
	private bool gen1;

	private bool Init()
	{
		var a = Req(new byte[] { 1 }, 500);
		// Device info must reach byte 57 because rows and cols are read from bytes 56 and 57.
		if (a.Length < 58) { Log("读不到设备信息,不接管"); return false; }
		var hw = System.Text.Encoding.ASCII.GetString(a, 50, 5).TrimEnd('\0');
		if (a[56] > 0) rows = a[56];
		if (a[57] > 0) cols = a[57];
		// Ordinal compare: any 5-character protocol string above "V0.01" is treated as gen-2.
		v2 = hw.Length >= 5 && string.CompareOrdinal(hw, "V0.01") > 0;
		Log($"设备信息:协议 {hw}({(v2 ? "二代灯光" : "一代灯光")}),{rows} 行 {cols} 列,固件 {System.Text.Encoding.ASCII.GetString(a, 43, 7).TrimEnd('\0')}");
		// Slots are row*17+col with a fixed stride of 17, whatever cols is. Slots outside the
		// reported grid are dropped.
		slots = keys.Select(k => k.Slot).Concat(extra.Select(e => e.Item1))
			.Where(s => s / 17 < rows && s % 17 < cols).Distinct().ToArray();
		if (!v2)
		{
			// Set before returning false so EnsureOpen never tries this device again.
			gen1 = true;
			Log("一代灯光还没有不存盘的实时写法,不接管");
			return false;
		}
		if (v2) { masks = new byte[rows * 17]; for (int r = 0; r < rows; r++)
		{
			var d = Req(new byte[] { 0x30, 1, 0, (byte)r }, 300);
			// Fallback mask 2 (bit 1 only) matches the default Write uses for a zero mask.
			if (d.Length < 5 + cols) { Log($"读不到第 {r} 行灯珠布局,按每键一颗(底部)算"); for (int c = 0; c < cols; c++) masks[r * 17 + c] = 2; }
			else for (int c = 0; c < cols && c < 17; c++) masks[r * 17 + c] = d[5 + c];
		}
		var list = new List<int>();
		for (int r = 0; r < rows; r++) for (int c = 0; c < cols && c < 17; c++)
		{
			var m = masks[r * 17 + c];
			// A key appears once per set mask bit, so a key with two LEDs takes two places in the
			// page order.
			for (int b = 0; b < 8; b++) if ((m & (1 << b)) != 0) list.Add(r * 17 + c);
		}
		// 19 LEDs * 3 bytes + 8 header bytes fills the 65-byte report. Example: 100 LEDs gives
		// (100+18)/19 = 6 pages.
		order = list.ToArray(); pages = (order.Length + 18) / 19;
		Log($"区域颜色:{order.Length} 颗灯,{pages} 页一帧"); }
		else
		{
			orig = new byte[rows * 17 * 3];
			for (int i = 0; i < slots.Length; i += 11)
			{
				var chunk = slots.Skip(i).Take(11).ToArray();
				var pkt = new List<byte> { 0x31, 0, 0, 0x04, 0, (byte)chunk.Length };
				foreach (var s in chunk) pkt.AddRange(new byte[] { (byte)(s / 17), (byte)(s % 17), 0, 0, 0 });
				var d = Req(pkt.ToArray(), 300);
				if (d.Length >= 7) { var n = Math.Min(d[6], (byte)11); for (int j = 0; j < n && 7 + j * 5 + 4 < d.Length; j++)
				{
					var s = d[7 + j * 5] * 17 + d[8 + j * 5];
					if (s * 3 + 2 < orig.Length) { orig[s * 3] = d[9 + j * 5]; orig[s * 3 + 1] = d[10 + j * 5]; orig[s * 3 + 2] = d[11 + j * 5]; }
				}}
			}
		}
		Log("灯光接口已连上");
		return true;
	}

	/// <summary>把 RGB 写到指定灯位(行*17+列)。一代每包 11 颗;二代按灯珠掩码每包 9 颗。
	/// restore=false 时全黑写成 B=1,免得灯珠被当成关灯;restore=true 时按原值写回。</summary>
	private void Write(IEnumerable<int> which, byte[] col, bool restore = false)
	{
		var idx = which.ToArray();
		if (!v2)
		{
			for (int i = 0; i < idx.Length; i += 11)
			{
				var chunk = idx.Skip(i).Take(11).ToArray();
				// 6 header bytes + 11 * 5 = 61 bytes, within the 63-byte payload.
				var pkt = new List<byte> { 0x31, 0, 0x01, 0x04, 0, (byte)chunk.Length };
				foreach (var s in chunk)
				{
					byte cr = col[s * 3], cg = col[s * 3 + 1], cb = col[s * 3 + 2];
					if (!restore && cr == 0 && cg == 0 && cb == 0) cb = 1; // 不关彻底
					pkt.AddRange(new byte[] { (byte)(s / 17), (byte)(s % 17), cr, cg, cb });
				}
				Req(pkt.ToArray(), 150);
			}
			return;
		}
		var keys = new List<(int slot, byte mask)>();
		foreach (var s in idx)
		{
			var m = masks![s]; if (m == 0) m = 2;
			for (int b = 0; b < 8; b++) if ((m & (1 << b)) != 0) keys.Add((s, (byte)(1 << b)));
		}
		for (int i = 0; i < keys.Count; i += 9)
		{
			// 4 header bytes + 9 entries * 6 = 58 bytes, within the 63-byte payload.
			var pkt = new List<byte> { 0x31, 0, 0x01, 0x05 };
			foreach (var (s, mask) in keys.Skip(i).Take(9))
				pkt.AddRange(new byte[] { (byte)(s / 17), (byte)(s % 17), mask, col[s * 3], col[s * 3 + 1], col[s * 3 + 2] });
			Req(pkt.ToArray(), 150);
		}
	}

	public bool Send(byte[] rgb)
	{
		if (!EnsureOpen()) return false;
		try
		{
			// Sized to the full grid (rows*17*3) whatever rgb's length, so every slot index stays
			// in range.
			var col = new byte[rows * 17 * 3];
			if (v2)
			{
				System.Array.Copy(rgb, col, Math.Min(col.Length, rgb.Length));
				foreach (var (src, dst) in extra)       // 附加灯位自身无色时沿用对应灯位的颜色
				{
					if ((src + 1) * 3 <= col.Length && (dst + 1) * 3 <= col.Length
						&& col[src * 3] == 0 && col[src * 3 + 1] == 0 && col[src * 3 + 2] == 0)
						System.Array.Copy(col, dst * 3, col, src * 3, 3);
				}
			}
			else
			{
				foreach (var s in slots!)
				{
					if ((s + 1) * 3 <= rgb.Length && (s + 1) * 3 <= col.Length)
						System.Array.Copy(rgb, s * 3, col, s * 3, 3);
				}
				foreach (var (src, dst) in extra)       // 附加灯位沿用对应灯位的颜色
				{
					if ((src + 1) * 3 <= col.Length && (dst + 1) * 3 <= col.Length)
					{
						System.Array.Copy(col, dst * 3, col, src * 3, 3);
					}
				}
			}
			// RawSpace overrides all of the above with the caller's RGB; otherwise Space may
			// repaint parts of col, or nothing if unset.
			if (RawSpace)
				System.Array.Copy(rgb, col, Math.Min(rgb.Length, col.Length));
			else
				Space?.Fill(col, rgb);
			if (v2)
			{
				// 二代灯光:按灯珠顺序每页 19 颗整帧发送,不等回应
				for (int pg = 1; pg <= pages; pg++)
				{
					// Header: PID, command 0x31, 0x00, 0x01, 6, total pages, 1-based page number.
					// Unused LED bytes on the last page stay 0.
					var pkt = new byte[65];
					pid = (byte)(pid % 254 + 1);
					pkt[1] = pid; pkt[2] = 0x31; pkt[3] = 0x00; pkt[4] = 0x01;
					pkt[5] = 6; pkt[6] = (byte)pages; pkt[7] = (byte)pg;
					for (int i = 0; i < 19; i++)
					{
						int k = (pg - 1) * 19 + i; if (k >= order.Length) break;
						int s = order[k];
						pkt[8 + i * 3] = col[s * 3]; pkt[9 + i * 3] = col[s * 3 + 1]; pkt[10 + i * 3] = col[s * 3 + 2];
					}
					// Replies are never read here. Req's PID match skips any that are still
					// queued.
					stream!.Write(pkt);
				}
				return true;
			}
			// 一代灯光:只写变化的灯,每 2 秒整帧写一次
			bool full = prev == null || (DateTime.UtcNow - lastFull).TotalSeconds > 2;
			var diff = full ? slots! : slots!.Where(s =>
				col[s * 3] != prev![s * 3] || col[s * 3 + 1] != prev[s * 3 + 1] || col[s * 3 + 2] != prev[s * 3 + 2]).ToArray();
			if (diff.Length > 0) Write(diff, col);
			if (full) lastFull = DateTime.UtcNow;
			// col is a new array each frame, so prev never aliases the buffer being built.
			prev = col;
			return true;
		}
		catch (Exception ex)
		{
			Log("发送失败:" + ex.Message);
			// Any send failure closes the stream; the next Send reopens it, subject to the 1 s
			// throttle.
			Drop();
			return false;
		}
	}

	public void Release()
	{
		// Gen-2 only closes the stream; colours are not written back.
		if (v2)
		{
			prev = null;
			Drop();
			return;
		}
		if (stream != null && slots != null)
		{
			try { Write(slots, orig ?? new byte[rows * 17 * 3], restore: true); Log("已写回原来的自定义灯光"); }
			catch (Exception ex) { Log("写回失败:" + ex.Message); }
		}
		prev = null;
		Drop();
	}
}
