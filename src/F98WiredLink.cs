// F98 键盘的有线灯光传输。
//
// 每一帧:
//   · 先写 04 20,再读一次设备状态,看回包第 5 字节(下标 4)的就绪位:01 = 这一帧可以发
//   · 按设置等就绪,然后发 packets 包颜色(每包 64 字节),最后写 04 02 并读回包;回包 FF 表示这一帧被丢
//   · 每包前面垫 1 字节 00(共 65 字节)

using System.Buffers.Binary;
using HidSharp;

namespace DeviceBattery;

internal sealed class F98WiredLink : IFrameLink
{
	private HidStream? stream;
	private DateTime lastTry = DateTime.MinValue, lastSent = DateTime.MinValue;
	private readonly SonixRecovery? recovery;
	private bool logged;
	private byte[]? prev;
	private readonly int[] lights;
	private readonly Func<HidDevice?> find;
	private readonly string tag;
	private readonly byte[] head;
	private bool f3Guard = Settings.Bool("lights.sonix.f3Guard", true);
	private int guardFrames, guardDrops;
	private byte[]? shownF3;
	private readonly int spare = -1;
	private readonly bool readyAt4;
	private DateTime statSince = DateTime.UtcNow;
	private int statN, statBad, statNotReady;
	private bool waitReady;
	private readonly bool autoNoWait;
	private int probeFrames, probeNotReady;
	private int rawLogged;
	private readonly int packets;
	private readonly bool zeroPacket;
	private readonly double readyMs;
	private double paceMs;

	// 可选的一帧只发一遍:发之前读一次状态,就绪了才发整帧、没就绪这一帧整段跳过不发。
	private readonly bool wholeFrame;
	private DateTime wfSince = DateTime.UtcNow;
	private int wfSent, wfSkipped, wfDropped, wfLines;
	private int wfFinFF, wfFinRecover, wfForced;
	private int forceLogs; private bool forceLog, wfAfterForce;   // 强推一帧之后记下一帧回了什么
	// 就绪位等待时间的分布(就绪为止的毫秒数)。
	private readonly int[] tRdy = new int[7];   // <2 / <5 / <10 / <20 / <40 / <70 / ≥70
	private double tRdyMax;
	private double tSendSum, tSendMax, tHeadSum;	// 发 8 包到 04 02 回包 / 其最长 / 04 20 到就绪
	private int tSendN;
	private double tOutSum, tOutMax, tPaceSum;	// 上一帧发完到下一帧开始
	private int tOutN, brCalls;
	private long sendEndAt;
	private int wfRun, wfRunSkip, wfRunDrop, wfRunLogN, wfRunHidden;
	private DateTime wfRunStart;
	private DateTime wfGoodAt = DateTime.MinValue, wfRunWin = DateTime.MinValue;
	private long qlCallAt, qlWriteAt;
	private double qlWriteFloor, qlBackoff, qlWriteSum, qlWriteMax, qlWaitSum, qlReadySum;
	private int qlFrames, qlSame, qlFailures, qlFF, qlClean, qlWaits, qlReads, qlAttempts;
	private long qlSince = System.Diagnostics.Stopwatch.GetTimestamp();
	private long callAt;
	private long renderAt;

	public bool TypingYieldUsesActivity => true;
	public bool Connected => recovery?.Connected ?? stream != null;
	/// <summary>
	/// Outside a typing window, and unless whole-frame mode has stepped down, the pace is capped at
	/// 33.3 ms. A slower configured pace is cut to 30 fps.
	/// </summary>
	private double EffectivePaceMs => TypingYieldWindow.Active(tag) || wholeFrame && paceStep > 0 ? paceMs : Math.Min(paceMs, 1000.0 / 30);

	public F98WiredLink(Func<HidDevice?>? find = null, KeySlot[]? keys = null, string tag = "f98wired", int countAt = 9, bool readyAt4 = false, bool allLights = false, bool waitReady = true, bool experimentalRecovery = false, int packets = 8, bool zeroPacket = true, double readyMs = 0, double paceMs = 0, bool f3Fix = true, bool autoNoWait = false, bool wholeFrame = false, int[]? frameLights = null)
	{
		this.find = find ?? F98Wired.Find;
		this.tag = tag;
		this.readyAt4 = readyAt4;
		this.waitReady = waitReady;
		this.autoNoWait = autoNoWait;
		// There are at least 8 packets. Each 64-byte packet holds 16 lights of 4 bytes (index, R,
		// G, B), so 8 packets give 128 slots.
		this.packets = Math.Max(8, packets);
		this.zeroPacket = zeroPacket;
		this.readyMs = readyMs;
		this.paceMs = paceMs;
		this.wholeFrame = wholeFrame;
		// Whole-frame mode ignores the given pace and starts at 25 fps (40 ms).
		if (wholeFrame) this.paceMs = 1000.0 / PaceSteps[0];
		var top = this.packets * 16;
		var used = new HashSet<int>((keys ?? F98Wired.Map.Item1).Select(k => k.Slot));
		if (f3Fix)
		{
			// Pick the highest slot in the last packet (the top 16 slots) that no key uses.
			for (var i = top - 1; i >= top - 16; i--)
				if (!used.Contains(i)) { spare = i; break; }
		}
		else f3Guard = false;
		// Slot 0 and slots at or above top are dropped. The default is every slot from 1 to top-1.
		var chosen = (frameLights ?? []).Where(x => x > 0 && x < top).Distinct().OrderBy(x => x).ToArray();
		lights = chosen.Length != 0 ? chosen : Enumerable.Range(1, top - 1).ToArray();
		head = new byte[countAt + 1];
		// The packet count goes at byte countAt. With the default 9, the head is 10 bytes long.
		head[0] = 0x04; head[1] = 0x20; head[countAt] = (byte)this.packets;
		var profile = Environment.GetEnvironmentVariable("PELDERA_F98_PROFILE");
		if (tag == "f98wired")
		{
			// Only the f98wired tag can switch to the recovery path, and then SendCore hands every
			// frame to it.
			if (profile == "baseline" || profile == "gap2" || profile == "count8")
			{
				var at = profile == "count8" ? 8 : 9;
				var h = new byte[at + 1];
				h[0] = 0x04; h[1] = 0x20; h[at] = 8;
				recovery = new SonixRecovery(OpenRecoveryTransport, h, Log, null, null, profile == "baseline" ? 1 : 2, profile);
			}
		}
	}

	private void WholeFrameRun(bool bad, bool skipped)
	{
		var n = DateTime.UtcNow;
		if (bad)
		{
			if (wfRun++ == 0) { wfRunSkip = wfRunDrop = 0; wfRunStart = DateTime.Now; }
			if (skipped) wfRunSkip++; else wfRunDrop++;
			return;
		}
		// A run is logged only if an earlier good frame exists. At most 3 runs are logged per 10
		// s, and the rest are counted in wfRunHidden.
		if (wfRun > 0 && wfGoodAt != DateTime.MinValue)
		{
			if ((n - wfRunWin).TotalSeconds >= 10) { wfRunWin = n; wfRunLogN = 0; }
			var gap = (n - wfGoodAt).TotalMilliseconds;
			if (wfRunLogN < 3)
			{
				wfRunLogN++;
				Log($"{wfRunStart:HH:mm:ss.fff} 起连续 {wfRun} 帧没发上(等不到就绪跳过 {wfRunSkip}、04 02 回 FF 被丢 {wfRunDrop}),键盘停在旧画面 {gap:F0}ms" +
					(wfRunHidden > 0 ? $"(之前限频没记 {wfRunHidden} 段)" : ""));
				wfRunHidden = 0;
			}
			else wfRunHidden++;
		}
		wfRun = 0;
		wfGoodAt = n;
	}

	private bool Ql => tag == "skn-qinglong3-usb";
	private double QlPeriod => Math.Max(EffectivePaceMs, Math.Max(qlWriteFloor, qlBackoff));

	private void QlWait()
	{
		// The first call never waits.
		var wait = qlCallAt == 0 ? 0 : QlPeriod - Compat.Elapsed(qlCallAt).TotalMilliseconds;
		if (wait > 0) { qlWaits++; qlWaitSum += wait; Delay.Ms(wait); }
	}

	private void QlStats()
	{
		var sec = Compat.Elapsed(qlSince).TotalSeconds;
		if (sec < 10) return;
		var tries = qlAttempts;
		Log($"{sec:F1}秒统计:完成 {qlFrames} 帧,实际 {qlFrames / sec:F1}fps;每帧写入含回包平均 {(tries > 0 ? qlWriteSum / tries : 0):F1}ms/最长 {qlWriteMax:F1}ms;节奏等待 {qlWaits} 次/{qlWaitSum:F1}ms,限速跳帧 0,同色省发 {qlSame},失败 {qlFailures},提交状态FF {qlFF}(可能为颜色回显);就绪查询 {qlReads} 次/{qlReadySum:F1}ms,当前周期 {QlPeriod:F1}ms");
		qlSince = System.Diagnostics.Stopwatch.GetTimestamp();
		qlFrames = qlSame = qlFailures = qlFF = qlWaits = qlReads = qlAttempts = 0;
		qlWriteSum = qlWriteMax = qlWaitSum = qlReadySum = 0;
	}

	public int FrameMs => paceMs > 0 ? 10 : 25;

	public bool SelfPaced => paceMs > 0;

	/// <summary>整帧模式下按发送节奏让画面循环等待。</summary>
	public bool BeforeRender(WaitHandle wake)
	{
		if (Ql) { QlWait(); return true; }
		if (!wholeFrame || paceMs <= 0) return false;
		brCalls++;
		if (renderAt != 0)
		{
			var o = Compat.Elapsed(renderAt).TotalMilliseconds;
			if (o < EffectivePaceMs) Delay.Ms(EffectivePaceMs - o);
		}
		renderAt = System.Diagnostics.Stopwatch.GetTimestamp();
		return true;
	}
	private readonly object ioLock = new(), pendLock = new();
	private byte[]? pending;
	private volatile bool lastOk = true;
	private readonly AutoResetEvent kick = new(false);
	private Thread? sender;

	public bool Send(byte[]? rgb)
	{
		if (rgb == null) { Log("发送忽略: 颜色帧为空"); return false; }
		// Outside whole-frame mode, send on the caller's thread.
		if (!wholeFrame) { lock (ioLock) { return SendSync(rgb); } }
		// Only the newest frame is kept, and an older unsent one is overwritten. The return value
		// is the previous frame's result, not this one's.
		lock (pendLock) pending = rgb;
		if (sender == null)
		{
			sender = new Thread(SenderLoop) { IsBackground = true, Name = tag + " 发送", Priority = ThreadPriority.AboveNormal };
			sender.Start();
			Log("整帧模式:改用单独的发送线程(合成和发送同时进行)");
		}
		kick.Set();
		return lastOk;
	}

	/// <summary>发送线程,只收最新一帧</summary>
	private void SenderLoop()
	{
		while (true)
		{
			kick.WaitOne();
			while (true)
			{
				byte[]? r;
				// Take and clear under pendLock, then keep draining until nothing new has arrived.
				// Several kick.Set calls during a send collapse into one wake-up.
				lock (pendLock) { r = pending; pending = null; }
				if (r == null) break;
				try { lock (ioLock) lastOk = SendSync(r); }
				catch (Exception e) { Log("发送线程出错:" + e.Message); lastOk = false; }
			}
		}
	}

	private bool SendSync(byte[] rgb)
	{
		if (wholeFrame && sendEndAt != 0) { var gap = Compat.Elapsed(sendEndAt).TotalMilliseconds; tOutSum += gap; tOutN++; tOutMax = Math.Max(tOutMax, gap); }
		// The finally block records the end time even when SendCore throws.
		if (!Ql) { try { return SendCore(rgb); } finally { if (wholeFrame) sendEndAt = System.Diagnostics.Stopwatch.GetTimestamp(); } }
		qlWriteAt = 0;
		var ok = SendCore(rgb);
		if (qlWriteAt != 0)
		{
			var s = Compat.Elapsed(qlWriteAt).TotalMilliseconds;
			qlWriteSum += s;
			qlWriteMax = Math.Max(qlWriteMax, s);
			// Writes slower than 33.3 ms set a floor 15% above them, for example 40 ms → 46 ms.
			// Otherwise the floor is 0.
			qlWriteFloor = s > 1000.0 / 30 ? s * 1.15 : 0;
			// After 90 clean writes the backoff shrinks by 1.5×, for example 100 → 66.7 ms, and at
			// 34 ms or below it goes to 0. A failure doubles it within 66.7 to 250 ms, for example
			// 0 → 66.7 → 133.3 → 250.
			if (ok) { if (++qlClean >= 90) { qlBackoff = qlBackoff > 34 ? qlBackoff / 1.5 : 0; qlClean = 0; } }
			else { qlBackoff = Math.Min(250, Math.Max(1000.0 / 15, qlBackoff * 2)); qlClean = 0; }
		}
		else if (ok) qlSame++;
		if (!ok) qlFailures++;
		QlStats();
		return ok;
	}

	private bool SendCore(byte[] rgb)
	{
		if (recovery != null) return recovery.Send(Colors(rgb));
		if (Ql) { QlWait(); qlCallAt = System.Diagnostics.Stopwatch.GetTimestamp(); }
		else if (paceMs > 0)
		{
			if (callAt != 0) { var m = Compat.Elapsed(callAt).TotalMilliseconds; if (m < EffectivePaceMs) Delay.Ms(EffectivePaceMs - m); }
			callAt = System.Diagnostics.Stopwatch.GetTimestamp();
		}
		if (!EnsureOpen()) return false;
		try
		{
			var c = Colors(rgb);
			// An identical frame within 0.3 s is not resent. prev is set to null after drops,
			// skips and reopens so the next identical frame still goes out.
			if (prev != null && c.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSent).TotalSeconds < 0.3) return true;
			var h = (byte[])head.Clone();
			var check = new byte[] { 0x04, 0x02 };
			// Head bytes 4 to 7 become 04 plus the colour of light 4 (rgb bytes 12 to 14). They
			// use the last accepted colour, or this frame's colour if none has been accepted yet.
			// The check command carries the new colour. This needs a head of at least 8 bytes, so
			// countAt must be 7 or more.
			if (f3Guard && rgb.Length >= 15 && h.Length >= 8)
			{
				var live = shownF3 ?? new[] { rgb[12], rgb[13], rgb[14] };
				h[4] = 0x04; h[5] = live[0]; h[6] = live[1]; h[7] = live[2];
				check = [4, 2, 0, 0, 4, rgb[12], rgb[13], rgb[14]];
			}
			var sw = System.Diagnostics.Stopwatch.StartNew();
			if (Ql) { qlWriteAt = System.Diagnostics.Stopwatch.GetTimestamp(); qlAttempts++; }
			Put(h);
			var wt = sw.Elapsed.TotalMilliseconds;
			var h2 = Ack();
			if (Ql) qlReads++;
			if (rawLogged < 5) Log("04 20 回包 " + Convert.ToHexString(h2, 1, 16));
			var sw2 = System.Diagnostics.Stopwatch.StartNew();
			// 整帧模式:等到就绪才发;等不到这一帧整段跳过不发,下一帧再试。
			if (wholeFrame && readyMs > 0)
				while (h2[4] != 1 && !(readyAt4 && h2[5] == 1) && sw2.Elapsed.TotalMilliseconds < readyMs) { Delay.Ms(1); h2 = Ack(); }
			else if (readyMs > 0)
			{
				var budget = System.Diagnostics.Stopwatch.StartNew();
				// For Ql the budget is counted from after the head write, with 0.5 ms polling.
				// Other tags use their own stopwatch and 2 ms polling.
				while (waitReady && h2[4] != 1 && !(readyAt4 && h2[5] == 1) && (Ql ? sw.Elapsed.TotalMilliseconds - wt : budget.Elapsed.TotalMilliseconds) < readyMs) { Delay.Ms(Ql ? 0.5 : 2); h2 = Ack(); if (Ql) qlReads++; }
			}
			else
				for (var k = 0; waitReady && h2[4] != 1 && !(readyAt4 && h2[5] == 1) && k < 10; k++, h2 = Ack())
					Delay.Ms(1);
			var ready = h2[4] == 1 || readyAt4 && h2[5] == 1;
			var tRead = sw.Elapsed.TotalMilliseconds;
			if (Ql) qlReadySum += tRead;
			if (wholeFrame & ready)
			{
				var ms = sw2.Elapsed.TotalMilliseconds;
				// Example: ready after 7 ms falls in the <10 bucket (index 2).
				tRdy[ms < 2 ? 0 : ms < 5 ? 1 : ms < 10 ? 2 : ms < 20 ? 3 : ms < 40 ? 4 : ms < 70 ? 5 : 6]++;
				tRdyMax = Math.Max(tRdyMax, ms);
			}
			if (!ready) statNotReady++;
			// 连续没就绪时,在第 1、3、7 帧强推一帧,免得键盘画面定格。
			var force = wholeFrame && !ready && (wfRun == 0 || wfRun == 2 || wfRun == 6);
			if (force)
			{
				wfForced++;
				forceLog = forceLogs < 20;
			}
			if (wfAfterForce && wholeFrame)
			{
				wfAfterForce = false;
				if (forceLogs < 20) { forceLogs++; Log("强推后下一帧 04 20 " + (ready ? "就绪了" : "还是没就绪")); }
			}
			if (wholeFrame && !ready && !force)
			{
				// 这一帧不发、原样跳过
				wfSkipped++;
				prev = null;   // 这时候记下的“当前画面”和键盘上的不一致,让后面相同的一帧也照常发一次
				if (wfSkipped <= 3) Log($"等了 {sw2.Elapsed.TotalMilliseconds:F0}ms 没就绪,这一帧整帧不发(第 {wfSkipped} 次)");
				WholeFrameTick(true);
				WholeFrameRun(true, true);
				return true;
			}
			// This probes the first 30 frames that reach it. If 24 or more were not ready, waiting
			// is turned off for good. Whole-frame skips return earlier and are not counted.
			if (autoNoWait && waitReady && probeFrames < 30)
			{
				probeFrames++;
				if (!ready) probeNotReady++;
				if (probeFrames == 30)
					if (probeNotReady >= 24) { waitReady = false; Log($"前 30 帧有 {probeNotReady} 帧等不到就绪位,照 NOVA75 / AK980 改成不等就绪(读一次状态就发)"); }
					else Log($"就绪位正常:前 30 帧没等到 {probeNotReady} 帧,继续等就绪");
			}
			// 每包前面垫 1 字节 0 再发
			for (var p = 0; p < packets; p++)
			{
				Put(c.AsSpan(p * 64, 64).ToArray());
				if (!Ql) Delay.Ms(1);
			}
			// Send an all-zero payload after the colour packets.
			if (zeroPacket) Put(new byte[1]);
			Put(check);
			var tail = Ack();
			// 04 02 回包是 FF 时多读几次
			if (wholeFrame && tail[4] == 0xFF)
			{
				wfFinFF++;
				// Make up to 3 more reads, 2 ms apart.
				for (var fk = 0; fk < 3 && tail[4] == 0xFF; fk++, tail = Ack()) Delay.Ms(2);
				if (tail[4] != 0xFF) wfFinRecover++;
			}
			if (wholeFrame)
			{
				var tSend = sw.Elapsed.TotalMilliseconds;
				// Time from ready to the 04 02 reply, which excludes the head wait.
				var tOut = tSend - tRead;
				tSendSum += tOut;
				tSendN++;
				tSendMax = Math.Max(tSendMax, tOut);
				tHeadSum += tRead;
			}
			// F3 防闪:前 30 帧被丢太多就关掉
			if (f3Guard && guardFrames < 30)
			{
				guardFrames++;
				if (tail[4] == 0xFF) guardDrops++;
				if (guardFrames == 30)
					if (guardDrops > 20) { f3Guard = false; Log($"F3 防闪(命令包第 2 组填 F3 颜色):前 30 帧被丢 {guardDrops} 帧,固件不认,已关掉、改回原写法"); }
					else Log($"F3 防闪(命令包第 2 组填 F3 颜色)已开:前 30 帧被丢 {guardDrops} 帧,正常");
			}
			if (rawLogged < 5) { rawLogged++; Log("04 02 回包 " + Convert.ToHexString(tail, 1, 16)); }
			if (force)
			{
				// 强推一帧:记下它回了什么,下一帧的 04 20 就看得出固件有没有接手
				wfAfterForce = true;
				if (forceLog) Log($"没就绪(前面连着 {wfRun} 帧没发上),强推一帧:04 02 回 {tail[4]:X2}{(tail[4] == 0xFF ? "(被丢)" : "(收下了)")}");
			}
			if (Ql) { qlFrames++; if (tail[4] == 0xFF) qlFF++; }
			var bad = tail[4] == 0xFF;
			statN++;
			if (bad) statBad++;
			if ((DateTime.UtcNow - statSince).TotalSeconds > 60)
			{
				Log($"60 秒 {statN} 帧,被丢 {statBad} 帧,没等到就绪 {statNotReady} 帧");
				statN = statBad = statNotReady = 0;
				statSince = DateTime.UtcNow;
			}
			// Only accepted frames update shownF3, so the head repeats what the keyboard is
			// showing.
			if (!bad && rgb.Length >= 15) shownF3 = new[] { rgb[12], rgb[13], rgb[14] };
			prev = bad ? null : c;
			lastSent = DateTime.UtcNow;
			if (wholeFrame) { wfSent++; if (bad) wfDropped++; WholeFrameTick(bad); WholeFrameRun(bad, false); }
			return true;
		}
		catch (Exception e) { Log("发送失败:" + e.Message); Drop(); return false; }
	}

	// 整帧模式的节奏档位(帧/秒)。
	private static readonly double[] PaceSteps = [25, 20, 15];
	private int paceStep;
	private int winN, winBad, cleanRun;

	/// <summary>整帧模式:按跳帧 / 被丢情况升降节奏,并定时记统计。</summary>
	private void WholeFrameTick(bool bad)
	{
		winN++;
		if (bad) { winBad++; cleanRun = 0; } else cleanRun++;
		if (winN >= 30)
		{
			// Three or more bad frames in a 30-frame window lower the pace one step: 25 → 20 → 15
			// fps (40 → 50 → 66.7 ms).
			if (winBad >= 3 && paceStep + 1 < PaceSteps.Length) { paceStep++; paceMs = 1000.0 / PaceSteps[paceStep]; cleanRun = 0; Log($"30 帧里跳过 / 被丢 {winBad} 帧,节奏降到 {PaceSteps[paceStep]:F0} 帧/秒"); }
			winN = winBad = 0;
		}
		// 90 good frames in a row raise it one step. The window restarts so the step does not drop
		// straight back.
		if (cleanRun >= 90 && paceStep > 0) { paceStep--; paceMs = 1000.0 / PaceSteps[paceStep]; cleanRun = winN = winBad = 0; Log($"连续 90 帧都顺,节奏升到 {PaceSteps[paceStep]:F0} 帧/秒"); }
		var sec = (DateTime.UtcNow - wfSince).TotalSeconds;
		// The first 3 summaries come every 10 s, then one every 60 s.
		if (sec >= (wfLines < 3 ? 10 : 60))
		{
			Log($"{sec:F0} 秒统计:整帧发出 {wfSent} 帧(实际 {(wfSent - wfDropped) / sec:F1} 帧/秒),等不到就绪整帧跳过 {wfSkipped} 次,04 02 回 FF 被丢 {wfDropped} 帧,卡住时强推 {wfForced} 次,04 02 首读 FF {wfFinFF} 次(多读后收下 {wfFinRecover} 次),当前节奏 {PaceSteps[paceStep]:F0} 帧/秒;" +
				$"等就绪 <2/<5/<10/<20/<40/<70/≥70ms = {string.Join("/", tRdy)}(最长 {tRdyMax:F0}ms),04 20 到就绪平均 {(tSendN > 0 ? tHeadSum / tSendN : 0):F1}ms,发 8 包到 04 02 回包平均 {(tSendN > 0 ? tSendSum / tSendN : 0):F1}ms(最长 {tSendMax:F0}ms);两帧之间(上一帧发完到下一帧开始)平均 {(tOutN > 0 ? tOutSum / tOutN : 0):F1}ms(最长 {tOutMax:F0}ms),BeforeRender 调了 {brCalls} 次");
			wfSent = wfSkipped = wfDropped = wfForced = 0; wfFinFF = wfFinRecover = 0; Array.Clear(tRdy); tRdyMax = tSendSum = tSendMax = tHeadSum = 0; tSendN = 0;
			tOutSum = tOutMax = tPaceSum = 0; tOutN = brCalls = 0;
			wfLines++; wfSince = DateTime.UtcNow;
		}
	}

	public void Release()
	{
		// Clear pending first so the sender thread does not send a stale frame after release.
		lock (pendLock) pending = null;
		lock (ioLock)
		{
			if (recovery != null) { recovery.Release(); return; }
			Drop();
		}
	}

	private ISonixFeatureTransport OpenRecoveryTransport()
	{
		var d = find() ?? throw new IOException("找不到 F98 有线灯光接口");
		return new RecoveryTransport(d);
	}

	private sealed class RecoveryTransport(HidDevice d) : ISonixFeatureTransport
	{
		/// <summary>
		/// Only devices with 65-byte feature reports are accepted.
		/// </summary>
		private readonly F87V1.Dev device = d.GetMaxFeatureReportLength() == 65 ? new(d, "f98wired-diagnostic-v3", null) : throw new IOException("F98 Feature 报告不是 65 字节");
		public object FrameGate { get; } = DevGate.Io(d.DevicePath);
		public void Set(byte[] r) => device.Set(r);
		public byte[] Get() => device.Get(0);
		public void Cancel() => device.Cancel();
		public void Dispose() => device.Dispose();
	}

	private byte[] Colors(byte[] rgb)
	{
		var p = new byte[packets * 64];
		foreach (var l in lights)
		{
			if (rgb.Length < (l + 1) * 3) continue;
			p[l * 4] = (byte)l;
			p[l * 4 + 1] = rgb[l * 3];
			p[l * 4 + 2] = rgb[l * 3 + 1];
			p[l * 4 + 3] = rgb[l * 3 + 2];
		}
		// The spare slot takes index 4 and light 4's colour only when the head does not already
		// carry it. It is filled only if the slot is black, and spare is -1 when no free slot was
		// found.
		if (!f3Guard || recovery != null)
			if (spare > 0 && rgb.Length >= 15 && p[spare * 4 + 1] == 0 && p[spare * 4 + 2] == 0 && p[spare * 4 + 3] == 0)
			{
				p[spare * 4] = 4; p[spare * 4 + 1] = rgb[12]; p[spare * 4 + 2] = rgb[13]; p[spare * 4 + 3] = rgb[14];
			}
		return p;
	}

	private void Log(string s)
	{
		try
		{
			var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
			Directory.CreateDirectory(d);
			File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
		}
		catch { }
	}

	private DateTime openFailLogAt = DateTime.MinValue;
	private DateTime readFailLogAt = DateTime.MinValue;

	private bool EnsureOpen()
	{
		if (stream != null) return true;
		// Open at most once per second, and log failures at most every 30 s.
		if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
		lastTry = DateTime.UtcNow;
		string? why = null;
		try
		{
			var d = find();
			if (d == null) why = "找不到灯光接口";
			else stream = d.Open();
		}
		catch (Exception e) { stream = null; why = "打开出错:" + e.Message; }
		if (stream == null)
		{
			if ((DateTime.UtcNow - openFailLogAt).TotalSeconds >= 30)
			{
				openFailLogAt = DateTime.UtcNow;
				Log("重开灯光接口失败(" + (why ?? "?") + "),1 秒后再试");
			}
			return false;
		}
		if (openFailLogAt != DateTime.MinValue) { Log("灯光接口重新打开了"); openFailLogAt = DateTime.MinValue; }
		stream.WriteTimeout = 200;
		stream.ReadTimeout = 200;
		// A fresh stream knows nothing of the keyboard's picture, so cached colours and counters
		// restart.
		prev = null;
		rawLogged = 0;
		shownF3 = null;
		if (wholeFrame)
		{
			wfSent = wfSkipped = wfDropped = wfLines = 0;
			wfSince = DateTime.UtcNow;
			winN = winBad = cleanRun = 0;
			wfRun = 0;
			wfGoodAt = DateTime.MinValue;
		}
		if (!logged)
		{
			logged = true;
			Log("灯光接口已连上" + (wholeFrame ? $"(整帧模式:等到就绪才发、等不到整帧跳过,节奏 {PaceSteps[paceStep]:F0} 帧/秒起)" : ""));
		}
		return true;
	}

	private void Drop()
	{
		try { stream?.Dispose(); } catch { }
		stream = null;
	}

	private void Put(params byte[] p)
	{
		var r = new byte[65];
		// Byte 0 stays 0 as the report ID. Payloads over 64 bytes are cut.
		Array.Copy(p, 0, r, 1, Math.Min(64, p.Length));
		stream!.SetFeature(r);
	}

	private byte[] Ack()
	{
		var r = new byte[65];
		try { stream!.GetFeature(r); }
		catch (IOException) when (tag == "welnora-f108pro")
		{
			r[4] = 0xFF;
			if ((DateTime.UtcNow - readFailLogAt).TotalSeconds >= 30)
			{
				readFailLogAt = DateTime.UtcNow;
				Log("状态读取失败，完成当前颜色帧；状态未知不缓存，写入失败才重连");
			}
		}
		return r;
	}
}
