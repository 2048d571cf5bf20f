using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceBattery;

/// <summary>每块键盘的发帧统计:帧率、发送耗时、停发与中断事件。</summary>
internal sealed class FrameStats
{
	public readonly string BoardId;
	private readonly int capFps;               // 设备帧间隔对应的帧率上限;0 = 不限
	/// <summary>
	/// Only frame intervals above 26 ms imply a cap: 34 ms → 29 fps, 40 ms → 25.
	/// </summary>
	public FrameStats(string id, int frameMs) { BoardId = id; capFps = frameMs > 26 ? (int)Math.Round(1000.0 / frameMs) : 0; lock (all) all.Add(this); LogTap.Start(); }

	/// <summary>发送状态:Run=在发,Idle=闲置停发,Sleep=显示器关闭停发,Held=暂缓,Stopped=已停</summary>
	public enum Mode { Run, Idle, Sleep, Held, Stopped }
	public Mode CurMode { get { lock (lk) return mode; } }
	public (double norm, int cap) Rate
	{
		get { lock (lk) return (norm, capFps); }
	}

	/// <summary>面板上"最近记录"里的一条事件(相邻的同类事件合并计数)</summary>
	public sealed class Ev
	{
		public double At;              // Unix 秒
		public string Cause = "";
		public double? Dur;            // null = 仍在持续
		public string? Raw;            // 日志里的原文
		public bool Ongoing;           // 仍在进行的状态(闲置 / 睡眠 / 降载)
		public bool FromLog;           // 原因来自日志
		public int Count = 1;
	}

	public static bool ShowFps { get => Settings.Bool("lights.showFps", true); set => Settings.Set("lights.showFps", value); }
	public static FrameStats[] All { get { lock (all) return all.ToArray(); } }
	private static readonly List<FrameStats> all = new();

	private readonly object lk = new();
	/// <summary>
	/// 50 buckets of 0.1 s form a 5 s ring; rates use the newest 10 buckets (1 s).
	/// </summary>
	private const int N = 50;                  // 桶数
	private const double B = 0.1;              // 每桶秒数
	private readonly int[] bSent = new int[N], bComp = new int[N], bSame = new int[N];
	private readonly double[] bDur = new double[N], bMax = new double[N];
	private long curB = -1;
	private double norm;                       // 近期正常帧率
	private double lastOk;
	private double runSince;
	private Mode mode = Mode.Stopped;
	private Ev? modeEv, ecoEv;
	private byte[] prev = Array.Empty<byte>();
	private int prevLen = -1;
	private readonly List<Ev> evs = new();

	private void Advance(double now)
	{
		var b = (long)Math.Floor(now / B);
		if (curB < 0) { curB = b; return; }
		if (b <= curB) return;
		// Gaps longer than the ring just clear every bucket once.
		var steps = Math.Min(N, b - curB);
		for (long i = 0; i < steps; i++)
		{
			if (mode == Mode.Run)              // 最近 1 秒内有变化的帧时更新正常帧率
			{
				int s = 0, sm = 0;
				for (int k = 0; k < 10; k++) { var j = Idx(curB + i - k); s += bSent[j]; sm += bSame[j]; }
				// norm jumps up to a new peak at once but decays 0.5% per bucket, e.g. 30 → 29.85.
				// Mostly unchanged frames (80% or more) leave it alone.
				if (s > 0 && sm < s * 0.8) norm = Math.Max(s, norm * 0.995);
				if (capFps > 0) norm = Math.Min(norm, capFps);
			}
			var nb = Idx(curB + i + 1);
			// Clears the bucket that is about to become current.
			bSent[nb] = bComp[nb] = bSame[nb] = 0; bDur[nb] = bMax[nb] = 0;
		}
		curB = b;
	}
	/// <summary>
	/// Keeps the index non-negative for negative bucket numbers.
	/// </summary>
	private static int Idx(long b) => (int)((b % N + N) % N);

	public void Frame(byte[] o, bool ok, double dur)
	{
		var now = Now.Seconds;
		// 和上一帧内容相同的帧单独计数
		bool same = o.Length == prevLen && o.AsSpan().SequenceEqual(prev.AsSpan(0, prevLen));
		if (!same)
		{
			// The buffer only grows; prevLen marks how much of it is valid.
			if (prev.Length < o.Length) prev = new byte[o.Length];
			Buffer.BlockCopy(o, 0, prev, 0, o.Length);
			prevLen = o.Length;
		}
		lock (lk)
		{
			Advance(now);
			var cur = Idx(curB);
			// Composed frames count even when the send failed; sent frames count only successes.
			bComp[cur]++;
			if (!ok) return;
			bSent[cur]++;
			bDur[cur] += dur;
			if (dur > bMax[cur]) bMax[cur] = dur;
			if (same) bSame[cur]++;
			// 在发状态下两次成功发送间隔超过 0.8 秒,记一次中断
			if (mode == Mode.Run && lastOk > 0 && now - lastOk > 0.8) GapLocked(lastOk, now);
			lastOk = now;
		}
	}

	public void SetMode(Mode m)
	{
		lock (lk)
		{
			if (m == mode) return;
			var now = Now.Seconds;
			if (modeEv != null) { modeEv.Ongoing = false; modeEv.Dur = now - modeEv.At; modeEv = null; }
			// Clearing lastOk stops a mode change from being recorded as a send gap.
			mode = m; lastOk = 0;
			if (m == Mode.Run) { runSince = now; return; }
			if (m == Mode.Idle) modeEv = AddLocked(now, "闲置自动停发", null, null, ongoing: true);
			else if (m == Mode.Sleep) modeEv = AddLocked(now, "显示器关闭 / 睡眠停发", null, null, ongoing: true);
		}
	}

	/// <summary>游戏降载开始 / 结束</summary>
	public void Eco(bool on)
	{
		lock (lk)
		{
			var now = Now.Seconds;
			if (on && ecoEv == null)
			{
				// 已停发时不记
				if (mode != Mode.Stopped) ecoEv = AddLocked(now, "游戏降载", null, null, ongoing: true);
			}
			else if (!on && ecoEv != null) { ecoEv.Ongoing = false; ecoEv.Dur = now - ecoEv.At; ecoEv = null; }
		}
	}

	/// <summary>清掉正常帧率,之后 2 秒内不判卡顿</summary>
	public void Reset()
	{
		lock (lk)
		{
			norm = 0; lastOk = 0;
			// With no frames, stall needs now - runSince > 1.2, i.e. 3.2 s after reset.
			runSince = Now.Seconds + 2;
		}
	}

	private void GapLocked(double from, double now)
	{
		var dur = now - from;
		for (int i = evs.Count - 1; i >= 0; i--)
		{
			var e = evs[i];
			// Look back only to events starting no earlier than 0.2 s before the gap.
			if (e.At < from - 0.2) break;
			// An open log reason that arrived before the gap ended takes the gap's duration
			// instead of adding a new event.
			if (e.FromLog && e.Dur == null && e.At <= now) { e.Dur = dur; return; }
		}
		// 日志里没有对应的原因
		var g = AddLocked(from, "发送中断（没查到原因）", dur); g.FromLog = false;
	}

	/// <summary>加一条事件;与上一条同因且相隔不到 3 秒时合并计数(中断不合并)</summary>
	private Ev AddLocked(double at, string cause, double? dur, string? raw = null, bool ongoing = false)
	{
		// Distance is measured from the end of the last event. Ongoing events never merge, in
		// either direction.
		if (evs.Count > 0 && !ongoing && evs[^1] is { Ongoing: false } last && last.Cause == cause && at - (last.At + (last.Dur ?? 0)) < 3 && cause != "发送中断（没查到原因）")
		{
			last.Count++;
			if (raw != null) last.Raw = raw;
			if (dur != null) last.Dur = (last.Dur ?? 0) + dur;
			return last;
		}
		var e = new Ev { At = at, Cause = cause, Dur = dur, Raw = raw, Ongoing = ongoing };
		// Only the newest 20 events are kept.
		evs.Add(e); if (evs.Count > 20) evs.RemoveAt(0);
		return e;
	}

	/// <summary>日志给出的原因:能对上最近一条未查明的中断就填进去,否则新加一条</summary>
	public void FromLog(double at, string cause, double? dur, string raw)
	{
		lock (lk)
		{
			// Only the last 3 events are checked. The window runs from 1.5 s before a gap to 2 s
			// after it ends.
			for (int i = evs.Count - 1; i >= 0 && i >= evs.Count - 3; i--)
			{
				var e = evs[i];
				if (e.Cause == "发送中断（没查到原因）" && at >= e.At - 1.5 && at <= e.At + (e.Dur ?? 0) + 2)
				{ e.Cause = cause; e.Raw = raw; e.FromLog = true; return; }
			}
			AddLocked(at, cause, dur, raw).FromLog = true;
		}
	}

	/// <summary>面板用的统计快照(最近 1 秒),可带最近记录。</summary>
	public object Ui(bool withEv, int lim = 0, int user = 0)
	{
		lock (lk)
		{
			var now = Now.Seconds;
			Advance(now);
			int sent = 0, comp = 0, same = 0;
			double dur = 0, peak = 0;
			for (int i = 0; i < N; i++)
			{
				var j = Idx(curB - i);
				if (i < 10) { sent += bSent[j]; comp += bComp[j]; same += bSame[j]; dur += bDur[j]; }
				peak = Math.Max(peak, bMax[j]);
			}
			// Stall means more than 1.2 s since the last successful send, or since Run began if
			// nothing has been sent yet.
			string? reason = mode switch { Mode.Idle => "idle", Mode.Sleep => "sleep", Mode.Run => now - (lastOk > 0 ? lastOk : runSince) > 1.2 ? "stall" : null, _ => null };
			// 实际帧率明显低于正常帧率且画面在变,算偏低
			bool susp = reason == null && norm >= 6 && sent < norm * 0.6 && (sent == 0 || same < sent * 0.8);
			// fps, avg and comp cover the last 1 s; max is the peak over the whole 5 s ring.
			return new { fps = sent, comp, same, avg = sent > 0 ? dur / sent * 1000 : 0.0, max = peak * 1000, cap = capFps, norm = Math.Round(norm), stop = reason, low = susp, lim, user,
				ev = withEv ? evs.AsEnumerable().Reverse().Select(e => new { at = Local(e.At).ToString("HH:mm:ss"), c = e.Cause, d = (double?)(e.Ongoing ? now - e.At : e.Dur), on = e.Ongoing, n = e.Count, raw = e.Raw }).ToArray() : null
			};
		}
	}

	private static DateTime Local(double unix) => DateTimeOffset.FromUnixTimeMilliseconds((long)(unix * 1000)).LocalDateTime;

	/// <summary>可复制的帧率诊断文本</summary>
	public string CopyText(string ver, int userCap = 0)
	{
		lock (lk)
		{
			var now = Now.Seconds;
			Advance(now);
			int sent = 0, comp = 0, same = 0;
			double dur = 0, peak = 0;
			for (int i = 0; i < N; i++)
			{
				var j = Idx(curB - i);
				if (i < 10) { sent += bSent[j]; comp += bComp[j]; same += bSame[j]; dur += bDur[j]; }
				peak = Math.Max(peak, bMax[j]);
			}
			var sb = new StringBuilder();
			sb.Append($"Peldera 帧率诊断 · {BoardId} · Windows {ver} · {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n");
			sb.Append($"发到键盘 {sent:0.0} 帧/秒 · 合成 {comp:0.0} · 发送耗时 平均 {(sent > 0 ? dur / sent * 1000 : 0):0.0}ms 最长 {peak * 1000:0.0}ms · 画面没变 {same}/秒"
				+ (capFps > 0 ? $" · 上限约 {capFps}" : "") + (userCap > 0 ? $" · 用户帧率上限 {userCap}" : "") + "\n");
			sb.Append("最近记录:\n");
			foreach (var e in evs.AsEnumerable().Reverse())
			{
				var d = e.Ongoing ? now - e.At : e.Dur;
				sb.Append($"{Local(e.At):MM-dd HH:mm:ss}  {e.Cause}{(d is { } dd ? $"  持续 {dd:0.0} 秒" : "")}{(e.Ongoing ? "(进行中)" : "")}{(e.Count > 1 ? $" ×{e.Count}" : "")}\n");
				if (!string.IsNullOrEmpty(e.Raw)) sb.Append($"    原文: {e.Raw}\n");
			}
			return sb.ToString();
		}
	}
}
