/*
 * Talks to a keyboard over the VIA raw HID channel. Find picks a matching interface, and Open
 * keeps its stream and sizes the buffers. Every request then goes through Ask, which validates the
 * packet, writes it and waits for a matching reply. Must, ReadBuffer, ReadKey, WriteKey and
 * Profile build packets with QmkVia.Pkt and hand them to Ask. Open must run before any request,
 * because Ask throws without a stream.
 */
using System;
using System.Linq;
using HidSharp;

namespace DeviceBattery {

// QMK VIA HID 协议的链路:搜设备、发包等回包、读键位、写一个键位、读板载档。
// 链路这一层不判断传输方式,由高层用"读回来和期望值一致"认定写入结果。
internal sealed class QVLink : IDisposable {
	public readonly QVModel M;
	/// <summary>
	/// Context passed to QmkVia.Check on every request; the constructor copies the model's Advanced
	/// flag into it.
	/// </summary>
	public QVCtx Ctx;
	public int Pid;
	public string Product = "";
	public string Serial = "";
	public Action<string> Log = _ => { };

	HidStream? s;
	/// <summary>
	/// Output report length including the leading report-ID byte; Open replaces it with the
	/// device's value, so payloads are outLen - 1 bytes.
	/// </summary>
	int outLen = 33;
	byte[] rbuf = null!;

	public QVLink(QVModel m) { M = m; Ctx.Advanced = m.Advanced; }

	// 搜设备:返回第一把,并统计同一型号插了几把(多把时提示)
	public static HidDevice? Find(QVModel m, out int count) {
		count = 0;
		HidDevice? first = null;
		// count goes up once per product id that yields a device, and first keeps the earliest
		// hit.
		foreach (int pid in m.Pids) {
			var d = OnboardHid.Find(m.Vid, pid, 0xFF600061u, null, x => {
				int w = x.GetMaxOutputReportLength() - 1;
				// An interface qualifies only if its name passes ProductOK and its payload width
				// (max output minus the report-ID byte) equals the model's OutLen, or is 32, 64 or
				// 384 when the model gives none.
				return QVModels.ProductOK(m, OnboardHid.Name(x)) && (m.OutLen is int o ? w == o : w is 32 or 64 or 384);
			});
			if (d != null) { count++; first ??= d; }
		}
		return first;
	}

	public void Open() {
		var d = Find(M, out int n) ?? throw OnboardException.NoDevice($"{M.Title}(要插线;2.4G / 蓝牙不支持)");
		try { s = d.Open(); } catch { throw OnboardException.OpenFailed(); }
		// The short read timeout lets Ask poll repeatedly inside its 300 ms window.
		s.ReadTimeout = 50;
		s.WriteTimeout = 500;
		outLen = d.GetMaxOutputReportLength();
		rbuf = new byte[Math.Max(65, d.GetMaxInputReportLength())];
		Product = OnboardHid.Name(d);
		if (Product == "") Product = M.Title;
		try { Serial = d.GetSerialNumber() ?? ""; } catch { Serial = ""; }
		Pid = d.ProductID;
		Log($"[改键] 打开 {Product}({M.Vid:X4}:{Pid:X4},输出 {outLen - 1} 字节{(n > 1 ? $",插着 {n} 把,用第一把" : "")})");
	}

	public void Dispose() { try { s?.Dispose(); } catch { } s = null; }

	// 发一个请求,等回包。unhandled = true 表示固件不认这条命令;
	// 其它超时/脏回包仍算失败。
	public byte[]? Ask(byte[] p, out bool unhandled) {
		unhandled = false;
		if (s == null) throw OnboardException.NoDevice(M.Title);
		string? bad = QmkVia.Check(p, M.Flavor, Ctx);           // 验证层单一出口
		if (bad != null) throw OnboardException.Refused(bad);   // 拒绝跳过,不是通信失败
		var rep = new byte[outLen];
		// Byte 0 stays zero as the report ID, and longer packets are cut to outLen - 1 bytes, e.g.
		// 32 when outLen is 33.
		Array.Copy(p, 0, rep, 1, Math.Min(p.Length, outLen - 1));
		// Up to three writes, each followed by a 300 ms wait, so a silent device ends in Timeout
		// after about 900 ms.
		for (int attempt = 0; attempt < 3; attempt++) {          // 固件在忙时偶尔不回 →补一声
			try { s.Write(rep); } catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
			var end = DateTime.UtcNow.AddMilliseconds(300);
			while (DateTime.UtcNow < end) {
				int k;
				try { k = s.Read(rbuf); } catch (TimeoutException) { continue; } catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
				if (k <= 1) continue;
				// Only the first 32 bytes after the report ID are matched and returned, whatever
				// the report size; replies matching neither case are ignored.
				var r = new byte[32]; Array.Copy(rbuf, 1, r, 0, Math.Min(32, k - 1));
				switch (QmkVia.Matches(r, p)) {
					case QmkVia.Match.Ok: return r;
					case QmkVia.Match.Unhandled: unhandled = true; return null;
				}
			}
		}
		throw OnboardException.Timeout(QmkVia.Hex(p, 4));
	}

	// 读这条命令,固件不认就拒绝(说明白是哪条命令,不当成通信问题)
	public byte[] Must(byte[] p, string what) =>
		Ask(p, out _) ?? throw OnboardException.Refused($"键盘不认{what}命令({QmkVia.Hex(p, 3)})");

	public byte[] ReadBuffer(byte cmd, int total) {
		var buf = new System.Collections.Generic.List<byte>(total);
		int off = 0;
		while (off < total) {
			int n = Math.Min(28, total - off);
			// Each chunk sends a big-endian 16-bit offset and a length of at most 28, and the data
			// starts at reply byte 4; e.g. total 60 reads 28, 28, then 4.
			var r = Must(QmkVia.Pkt(cmd, (byte)(off >> 8), (byte)off, (byte)n), $" {cmd:X2} 读");
			buf.AddRange(r.AsSpan(4, n).ToArray());
			off += n;
		}
		return buf.ToArray();
	}

	// 读一个键位:固件不认时 unhandled=true,由调用方决定怎么提示
	public byte[]? ReadKey(int l, int r, int c, out bool unhandled) =>
		Ask(QmkVia.Pkt(0x04, (byte)l, (byte)r, (byte)c), out unhandled);

	public void WriteKey(int l, int r, int c, ushort v) =>
		Must(QmkVia.Pkt(0x05, (byte)l, (byte)r, (byte)c, (byte)(v >> 8), (byte)v), "改键");

	/// <summary>
	/// The profile number is byte 3 of the reply.
	/// </summary>
	public int Profile() => Must(QmkVia.Pkt(0x02, 0x96, 0x23), "读板载档")[3];
}
}
