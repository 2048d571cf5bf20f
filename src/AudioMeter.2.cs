/*
 * Captures what the computer is playing and turns it into a live `Music` snapshot that light
 * effects poll: spectrum bands, level, bass, treble and beats. `Touch` starts capture lazily on
 * the thread pool. Capture is either whole-system WASAPI loopback (optionally gated by chosen
 * apps' session volume) or, on build 20348 or later, one loopback per sounding process summed by a
 * mixer thread. Every path ends in `Push`, which fills a 2048-sample ring and runs `Analyze` every
 * 512 samples; `Analyze` publishes a fresh `Music` under `lk`. A one-second watchdog stops
 * everything 30 s after the last `Touch` and reopens on device changes. `Start` and `Stop` never
 * overlap, because both run under `life`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Dmo;

namespace DeviceBattery;

/// <summary>抓电脑的声音,算出频谱、音量和节拍,灯效直接读</summary>
public sealed class AudioMeter
{
	/// <summary>
	/// Per calling thread: `Read` returns `Demo` output unless the calling thread has set this to
	/// true.
	/// </summary>
	[ThreadStatic] public static bool LiveThread;

	/// <summary>
	/// Guards the published snapshot, `running`, the sound and data timestamps and `beatTimes`;
	/// analysis state outside this lock is touched only by the thread calling `Push`.
	/// </summary>
	private readonly object lk = new();
	/// <summary>
	/// Replaced as a whole at the end of each `Analyze`, never edited afterwards; readers take a
	/// `Clone` under `lk`.
	/// </summary>
	private Music m = new();
	private double lastBeat;
	private double lastTouch;
	private double lastData;
	private bool running;
	/// <summary>
	/// When false, the whole-system callback pushes zeros, so the analysis sees silence while none
	/// of the chosen apps is sounding.
	/// </summary>
	private volatile bool gateOpen = true;
	private WasapiLoopbackCapture? cap;
	private System.Threading.Timer? watchdog;
	private double lastSound;
	private double soundStart;
	/// <summary>
	/// Interlocked flag, so a gate tick is skipped while the previous one is still querying
	/// sessions.
	/// </summary>
	private int gating;
	private double gateUntil;
	private System.Threading.Timer? gate;

	// 开、关采集都在这把锁里,互不交错
	private readonly object life = new();
	/// <summary>
	/// Read by `AudioPick.Choose` as a skip predicate, and written both when opening fails and when
	/// a loopback is judged broken.
	/// </summary>
	private readonly Dictionary<string, double> bad = []; // 坏设备 → 在此之前不再试
	/// <summary>
	/// Starts far in the past so the first all-silent report is not held back by the 300 s limit.
	/// </summary>
	private double lastAllZeroLog = -999;
	// 进程回环:每个有声音的软件一条采集,混音线程合成一路
	private readonly Dictionary<int, (ProcCapture Cap, List<float> Q)> procs = [];
	/// <summary>
	/// One of "all", "gate" or "proc", set by whichever start path succeeded.
	/// </summary>
	public string Mode { get; private set; } = "all";

	public AudioMeter() { }
	public static readonly AudioMeter Shared = new();

	/// <summary>
	/// Friendly-name cache keyed by device id, shared by all instances and locked on every access.
	/// </summary>
	private static readonly Dictionary<string, string> names = [];
	/// <summary>
	/// Message text mapped to the time it was last written; `Log` uses it to drop repeats within 60
	/// s.
	/// </summary>
	private static readonly Dictionary<string, double> logged = [];
	/// <summary>
	/// Hann window, 0 at both ends and 1 in the middle, matching N = 2048.
	/// </summary>
	private static readonly double[] Win = Enumerable.Range(0, 2048).Select(i => 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / 2048.0)).ToArray();

	private double sampleRate = 48000;
	// ring + hann 窗 + 自写蝶形 FFT
	private readonly float[] ring = new float[2048];
	private readonly double[] re = new double[2048], im = new double[2048], mag = new double[1024];
	/// <summary>
	/// Running loudest-band reference in dB; it jumps up instantly, decays at `RefDec` dB/s and
	/// never goes below 10.
	/// </summary>
	private double refDb = -40;
	private double refL = -30;
	private double histStep = 0.09; // 历史里相邻两帧隔了几秒
	/// <summary>
	/// `sm` are the smoothed 0–1 band values, `pk` holds their peaks falling at 0.55 per second,
	/// and `prevSm` keeps last frame's `sm` for the rise measure.
	/// </summary>
	private readonly double[] sm = new double[18], pk = new double[18], prevSm = new double[18];
	/// <summary>
	/// Per-band loudest reference, decaying like `refDb`; `Tune.Own` sets how much it counts
	/// against the global one.
	/// </summary>
	private readonly double[] ownMax = Enumerable.Repeat(-40.0, 18).ToArray();
	private readonly List<double> fluxHist = [], bassHist = [];
	/// <summary>
	/// Bin ranges for the 24 columns, rebuilt only when the bin width changes.
	/// </summary>
	private (int, int)[] colEdges = [];
	private double colRef = -40;
	private readonly double[] colOwn = Enumerable.Repeat(-40.0, 24).ToArray();
	private readonly double[] colSm = new double[24];
	private readonly double[] colPk = new double[24];
	/// <summary>
	/// Last 8 column frames, newest first; each new frame replaces the outer array instead of
	/// writing into it.
	/// </summary>
	private double[][] colHst = Enumerable.Range(0, 8).Select(_ => new double[24]).ToArray();
	private double[][] hst = Enumerable.Range(0, 8).Select(_ => new double[18]).ToArray();

	private string? usedOut;       // 抓的输出设备
	private string? usedDefault;   // 建采集时的默认输出设备
	/// <summary>
	/// Lets a replacement device stay in use across restarts only while the default output is still
	/// `Over`.
	/// </summary>
	private (string? Over, string? To) stick; // 自检判定"没声音"后,默认设备没换也粘住的替代设备
	private (string? Id, double Since) outSeen; // 新的默认输出设备和首次看到它的时间
	private volatile bool capLost;// 被系统中断,不是静音
	private double startedAt;
	private double failedAt;
	private double lastRaw;       // 回环最近一次收到非零数据的时间
	private double nextProbe;
	private bool silentLogged;
	private MMDeviceEnumerator? capEn; private MMDevice? capDev;
	/// <summary>
	/// Interlocked flag, so a slow `CheckDevice` or reopen is not re-entered by the next watchdog
	/// tick.
	/// </summary>
	private int reopening;        // 防 watchdog 重入
	private string? procOut;
	private Thread? mixer;
	private volatile bool mixStop;
	/// <summary>
	/// At 48000 Hz the window spans about 42.7 ms, one analysis runs every 512 samples (about 10.7
	/// ms), and each FFT bin is 23.4375 Hz wide.
	/// </summary>
	private const int N = 2048, HopN = 512;
	private int fill, sinceHop;
	private double lastBass, fluxAvg;
	private double lastHist;
	private int histN;
	private double prevBass;
	private double lvl;
	private double bs, tr;          // 低频平滑 / 高频平滑
	private double beatHit;         // 这一拍有多用力 0–1
	private int beatN;
	/// <summary>
	/// Null until the first frame, which seeds it with that frame's bass dB.
	/// </summary>
	private double? bassSlow;
	private double[]? prevDb;
	/// <summary>
	/// Starts at 0, so the column edges are built on the first frame.
	/// </summary>
	private double colEdgeHz;

	// 时间轴:每拍记下时间、第几拍、力度
	private readonly List<(double T, int N, double Hit)> beatTimes = [];

	/// <summary>
	/// Keeps capture alive (the watchdog and mixer stop it 30 s after the last call) and starts it
	/// when idle, unless the last start failed under 2 s ago. `running` is set under the lock
	/// before `Task.Run`, so concurrent calls start it only once.
	/// </summary>
	public void Touch()
	{
		lock (lk)
		{
			lastTouch = Now.Seconds;
			if (running || Now.Seconds - failedAt < 2) return;
			running = true;
		}
		Task.Run(Start);
	}

	public bool Hearing
	{
		// True only while frames arrived within 1 s and non-silent audio within 1.5 s.
		get { lock (lk) return running && Now.Seconds - lastData < 1 && Now.Seconds - lastSound < 1.5; }
	}

	public double SoundFor
	{
		get
		{
			lock (lk)
			{
				var now = Now.Seconds;
				// Length of the current unbroken stretch of sound; the 0.8 s window matches the
				// gap after which `Analyze` resets `soundStart`.
				return running && now - lastData < 1 && now - lastSound < 0.8 ? now - soundStart : 0;
			}
		}
	}

	public double QuietFor
	{
		// Returns 999 when nothing has been analysed yet.
		get { lock (lk) return running && lastData > 0 ? Now.Seconds - lastSound : 999; }
	}

	/// <summary>
	/// Copies as many bands as both arrays hold into the caller's buffer and returns the level; it
	/// zeros the buffer and returns 0 when capture is not delivering.
	/// </summary>
	public double Peek(double[] o)
	{
		lock (lk)
		{
			if (!running || lastData <= 0) { Array.Clear(o); return 0; }
			Array.Copy(m.Bands, o, Math.Min(o.Length, m.Bands.Length));
			return m.Level;
		}
	}

	/// <summary>
	/// Copies everything it needs under the lock, then turns stored timestamps into ages outside
	/// it.
	/// </summary>
	public Music Read(double now)
	{
		Music r;
		bool live;
		List<(double T, int N, double Hit)> beats;
		double beat;
		lock (lk)
		{
			live = running && lastData > 0;
			r = m.Clone();
			beats = [.. beatTimes];
			beat = lastBeat;
		}
		// Threads that never set `LiveThread` get the synthetic demo even while capture runs.
		if (!LiveThread) return Demo(now);
		// Not live: an empty snapshot that still carries the current tuning.
		if (!live) return new Music { Tune = MusicStyle.Tune };
		r.Tune = MusicStyle.Tune;
		var wall = Now.Seconds;
		r.BeatAge = wall - beat;
		r.Beats = beats.Select(b => (wall - b.T, b.N, b.Hit)).ToArray();
		// `HistAge` is stored as the timestamp of the last history frame, so subtracting it from
		// the wall clock yields its age, never negative.
		r.HistAge = Math.Max(0, wall - r.HistAge);
		return r;
	}

	/// <summary>
	/// Stopping clears `running`, so the next `Touch` opens a fresh capture that uses the current
	/// settings and devices.
	/// </summary>
	public void Reconfigure()
	{
		bool on;
		lock (lk) on = running;
		if (on) Stop();
	}

	/// <summary>
	/// Same as `Reconfigure`, but on the thread pool, so the caller does not wait for the mixer
	/// join or device teardown.
	/// </summary>
	public void Wake()
	{
		Task.Run(() =>
		{
			bool on;
			lock (lk) on = running;
			if (on) Stop();
		});
	}

	private void Start()
	{
		lock (life)
		{
			// `running` may have been cleared by a `Stop` between `Touch` and this task running;
			// in that case nothing opens.
			lock (lk) if (!running) return;
			try { StartCore(); }
			catch (Exception e)
			{
				CrashGuard.Report("音乐采集打开出错(接着跑)", e, false);
				// `failedAt` makes `Touch` wait 2 s before trying again.
				lock (lk) { running = false; failedAt = Now.Seconds; }
			}
		}
	}

	private void StartCore()
	{
		var apps = AppAudio.Active;
		// Per-process loopback is used only when apps are chosen and the OS build is at least
		// 20348; otherwise the chosen apps only gate the whole-system capture.
		if (apps.Length != 0 && Environment.OSVersion.Version.Build >= 20348) { StartProc(apps); return; }
		var def = DefaultOutId();
		var id = def;
		try
		{
			// The remembered replacement is used only while the default output is the same one it
			// replaced.
			if (stick.Over != null && stick.Over == def && stick.To != null) id = stick.To;
			usedDefault = def;
			usedOut = id;
			outSeen = default;
			capLost = false;
			startedAt = Now.Seconds;
			lastRaw = 0;
			nextProbe = 0;
			silentLogged = false;
			capEn = new MMDeviceEnumerator();
			// A null id means no default could be read, so the enumerator is asked for the default
			// render endpoint directly.
			capDev = id != null ? capEn.GetDevice(id) : capEn.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
			usedOut = capDev.ID;
			cap = new WasapiLoopbackCapture(capDev);
			sampleRate = cap.WaveFormat.SampleRate;
			var wf = cap.WaveFormat;
			var ch = wf.Channels;
			// Float samples show up either as a plain IEEE-float tag or as an extensible format
			// with a float subformat.
			var isFloat = wf.Encoding == WaveFormatEncoding.IeeeFloat
				|| (wf is WaveFormatExtensible x && x.SubFormat == AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT);
			var fmt = AudioPick.FormatOf(isFloat, wf.BitsPerSample);
			var frameBytes = AudioPick.BytesOf(fmt) * ch;
			gateOpen = apps.Length == 0;
			cap.DataAvailable += (_, e) =>
			{
				// Unsupported formats produce no samples at all, so the watchdog sees the device
				// as quiet.
				if (fmt == AudioPick.Fmt.None || ch <= 0) return;
				var n = e.BytesRecorded / frameBytes;
				var open = gateOpen;
				var peak = 0f;
				for (var i = 0; i < n; i++)
				{
					var s = AudioPick.Frame(e.Buffer, i, ch, fmt);
					var a = s < 0f ? -s : s;
					if (a > peak) peak = a;
					// The peak is taken before gating, so `lastRaw` shows whether loopback
					// receives data even while the gate mutes it.
					Push(open ? s : 0f);
				}
				// Same threshold as the silence test in `Analyze`.
				if (peak > 0.0003f) lastRaw = Now.Seconds;
			};
			// Only a stop carrying an exception marks the capture lost; the watchdog reopens it
			// once 3 s have passed since the start.
			cap.RecordingStopped += (_, e) =>
			{
				if (e.Exception != null)
				{
					capLost = true;
					Log("采集被系统中断: " + e.Exception.Message);
				}
			};
			cap.StartRecording();
			Mode = apps.Length == 0 ? "all" : "gate";
			Log($"整机回环已开启:{Name(capDev)}{(usedOut != def ? "(不是默认设备,默认是 " + Name(def) + ")" : "")} · {sampleRate} Hz {ch} 声道 {(isFloat ? "float" : "int")}{wf.BitsPerSample}{(fmt == AudioPick.Fmt.None ? "(不支持的格式!)" : "")} · {Mode}");
		}
		catch (Exception ex)
		{
			Log("采集打不开(" + Name(id) + "): " + ex.Message);
			// A failing non-default device is skipped for 60 s, and the stick is cleared, so the
			// next start goes back to the default.
			if (id != null && id != def)
			{
				lock (bad) bad[id] = Now.Seconds + 60;
				stick = default;
			}
			CloseCap();
			lock (lk) { running = false; failedAt = Now.Seconds; }
			return;
		}
		if (apps.Length != 0)
		{
			// Every 120 ms: any chosen app session above 0.002 keeps the gate open for another 1.5
			// s, which bridges short pauses.
			gate = new System.Threading.Timer(_ =>
			{
				if (Interlocked.CompareExchange(ref gating, 1, 0) != 0) return;
				try
				{
					if (AppAudio.Sessions(apps).Any(x => x.Item2 > 0.002)) gateUntil = Now.Seconds + 1.5;
					gateOpen = Now.Seconds < gateUntil;
				}
				catch { }
				finally { gating = 0; }
			}, null, 0, 120);
		}
		// Ticks every second, first after 1 s: stop after 30 s without `Touch`, otherwise check
		// devices.
		watchdog = new System.Threading.Timer(_ =>
		{
			double touched;
			lock (lk) touched = lastTouch;
			if (Now.Seconds - touched > 30) { Stop(); return; }
			if (Interlocked.CompareExchange(ref reopening, 1, 0) != 0) return;
			try { CheckDevice(); }
			catch (Exception e) { CrashGuard.Report("音乐采集 watchdog 出错(接着跑)", e, false); }
			finally { reopening = 0; }
		}, null, 1000, 1000);
	}

	/// <summary>自检:默认设备换了、采集断了、抓的设备久没声音时换设备重开</summary>
	private void CheckDevice()
	{
		var now = Now.Seconds;
		var def = DefaultOutId();
		if (def != null && def != usedDefault)
		{
			// A new default must still be seen on a tick at least 1 s after it first appeared
			// before a reopen, so quick flips do not restart capture.
			if (outSeen.Id != def) outSeen = (def, now);
			else if (now - outSeen.Since >= 1)
			{
				stick = default;
				Reopen($"默认输出设备换了({Name(usedDefault)} → {Name(def)})");
				return;
			}
		}
		else outSeen = default;
		if (capLost && now - startedAt > 3) { Reopen("采集断了"); return; }
		// Quiet time counts from the later of the last real data and the start, so a fresh capture
		// gets 3 s of grace.
		var quiet = now - Math.Max(lastRaw, startedAt);
		if (quiet < 3) { silentLogged = false; return; }
		if (now < nextProbe) return;
		// Device meters are probed at most every 2 s while quiet.
		nextProbe = now + 2;
		var meters = Meters();
		// With one or no active device and no meter moving, there is nothing to compare or switch
		// to.
		if (meters.Count < 2 && meters.All(e => e.Peak <= 0.005)) return;
		// `broken` is true when the captured device's own meter moves but loopback gets nothing,
		// so that device is skipped for 60 s.
		var broken = AudioPick.LoopbackBroken(usedOut, meters.Select(e => (e.Id, e.Peak)), 0.005);
		string? to;
		lock (bad)
		{
			if (broken) bad[usedOut!] = now + 60;
			to = AudioPick.Choose(usedOut, meters.Select(e => (e.Id, e.Peak)), id => bad.TryGetValue(id, out var until) && until > now, 0.005);
		}
		var peaks = string.Join(" | ", meters.Select(e => $"{(e.Id == usedOut ? "*" : "")}{e.Name} {e.Peak:0.000}"));
		if (to != null)
		{
			Log($"抓的设备 {quiet:0} 秒没声音{(broken ? "(它的音量表在跳,回环收不到)" : "")},换去抓有声音的设备。各设备峰值:{peaks}");
			// Remember the replacement against the current default, so `StartCore` keeps choosing
			// it after the reopen.
			stick = (usedDefault, to);
			Reopen("换设备");
			return;
		}
		var any = meters.Any(e => e.Peak > 0.005);
		// The report is written once per quiet stretch; the all-devices-silent case is reported at
		// most every 300 s.
		if (!silentLogged && (any || now - lastAllZeroLog > 300))
		{
			silentLogged = true;
			if (!any) lastAllZeroLog = now;
			Log($"抓的设备 {quiet:0} 秒没声音{(any ? ",没有可换的设备" : "")}。各设备峰值:{peaks}");
		}
	}

	/// <summary>
	/// Peak meter of each active render device; devices that throw are left out and each one is
	/// disposed.
	/// </summary>
	private static List<(string Id, string Name, double Peak)> Meters()
	{
		var list = new List<(string Id, string Name, double Peak)>();
		try
		{
			using var en = new MMDeviceEnumerator();
			foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
			{
				try { list.Add((d.ID, Name(d), d.AudioMeterInformation.MasterPeakValue)); }
				catch { }
				finally { d.Dispose(); }
			}
		}
		catch { }
		return list;
	}

	private static string Name(MMDevice d)
	{
		try
		{
			// Any exception while reading the id or using the cache gives "?".
			lock (names) if (names.TryGetValue(d.ID, out var known)) return known;
		}
		catch { return "?"; }
		string name;
		try { name = d.FriendlyName; } catch { name = "?"; }
		lock (names) names[d.ID] = name;
		return name;
	}

	private static string Name(string? id)
	{
		// A null id is labelled as the default device.
		if (id == null) return "默认设备";
		lock (names) if (names.TryGetValue(id, out var known)) return known;
		try
		{
			using var en = new MMDeviceEnumerator();
			using var d = en.GetDevice(id);
			return Name(d);
		}
		catch { return id.Length <= 12 ? id : id[^12..]; }
	}

	internal static void Log(string s)
	{
		var now = Now.Seconds;
		lock (logged)
		{
			// The same text within 60 s is dropped; the map is emptied once it holds more than 200
			// entries.
			if (logged.TryGetValue(s, out var at) && now - at < 60) return;
			if (logged.Count > 200) logged.Clear();
			logged[s] = now;
		}
		try
		{
			var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
			Directory.CreateDirectory(dir);
			// Appends one timestamped line to lights.log under LocalApplicationData; any I/O error
			// is swallowed.
			File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [音乐] {s}\n");
		}
		catch { }
	}

	private void CloseCap()
	{
		// Each step has its own try, so a failing stop or dispose does not leave the later handles
		// open.
		try { cap?.StopRecording(); } catch { }
		try { cap?.Dispose(); } catch { }
		cap = null;
		try { capDev?.Dispose(); } catch { }
		capDev = null;
		try { capEn?.Dispose(); } catch { }
		capEn = null;
	}

	private void Reopen(string why)
	{
		Log(why + ",重新开始采集");
		// `keepRunning` leaves `running` true, so `Start` does not bail out on its check.
		Stop(true);
		Start();
	}

	private static string? DefaultOutId()
	{
		try
		{
			using var en = new MMDeviceEnumerator();
			using var d = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
			return d.ID;
		}
		catch { return null; }
	}

	/// <summary>只抓 apps 里那些在出声的进程,一软件一条回环</summary>
	private void StartProc(string[] apps)
	{
		// Process captures are mixed at a fixed 48000 samples per second regardless of their
		// source.
		sampleRate = 48000; // FFT 只分相对大小,绑 48k 也不差
		Mode = "proc";
		mixStop = false;
		procOut = null;
		mixer = new Thread(() =>
		{
			var sw = System.Diagnostics.Stopwatch.StartNew();
			long produced = 0;
			double nextScan = 0;
			int scanning = 0;
			while (!mixStop)
			{
				try
				{
					var el = sw.Elapsed.TotalSeconds;
					if (el >= nextScan && Interlocked.CompareExchange(ref scanning, 1, 0) == 0)
					{
						nextScan = el + 2;
						Task.Run(() => { try { if (!mixStop) Rescan(apps); } catch (Exception e) { CrashGuard.Report("进程回环重扫出错(接着跑)", e, false); } finally { scanning = 0; } });
					}
					// `want` is how many samples are due according to the stopwatch. For example,
					// at 1.0 s with 40000 already produced, 8000 samples are mixed.
					var want = (long)(el * 48000) - produced;
					// When more than 12000 samples (0.25 s) behind, the backlog is skipped and
					// only 4800 (0.1 s) are mixed.
					if (want > 12000) { produced += want - 4800; want = 4800; }
					if (want > 0)
					{
						var mix = new float[want];
						lock (procs) foreach (var (_, q) in procs.Values)
						{
							// A queue shorter than `want` leaves the tail of `mix` at zero from
							// that process; each queue is cut to its newest 12000 samples.
							var n = (int)Math.Min(want, q.Count);
							for (var i = 0; i < n; i++) mix[i] += q[i];
							q.RemoveRange(0, n);
							if (q.Count > 12000) q.RemoveRange(0, q.Count - 12000);
						}
						foreach (var v in mix) Push(v);
						produced += want;
					}
				}
				catch (Exception e) { CrashGuard.Report("音乐混音线程出错(接着跑)", e, false); Thread.Sleep(200); }
				Thread.Sleep(10);
				double touched;
				lock (lk) touched = lastTouch;
				// Stop runs on another thread because `StopCore` joins the mixer; this thread then
				// returns.
				if (Now.Seconds - touched > 30) { _ = Task.Run(Stop); return; }
			}
		}) { IsBackground = true, Name = "audio.mix" };
		mixer.Start();
		Log("只抓勾选软件的声音(进程回环):" + string.Join(", ", apps));
	}

	/// <summary>按列表对进程回环:开新的,停了在放的关掉</summary>
	private void Rescan(string[] apps)
	{
		// 输出设备换了就整组重开——进程回环绑在一个输出端点上
		var defNow = DefaultOutId();
		// The process captures are torn down and rebuilt whenever the default output id changes.
		if (defNow != null && defNow != procOut)
		{
			if (procOut != null)
			{
				Log("输出设备换了,进程回环重开");
				List<ProcCapture> over;
				// Captures are taken out under the lock and disposed outside it, so audio
				// callbacks waiting on `procs` are not blocked behind a dispose.
				lock (procs) { over = [.. procs.Values.Select(p => p.Cap)]; procs.Clear(); }
				foreach (var c in over) c.Dispose();
			}
			procOut = defNow;
		}
		var pids = AppAudio.Sessions(apps).Select(x => x.Item1).ToHashSet();
		List<ProcCapture> stop;
		lock (procs)
		{
			stop = [.. procs.Where(p => !pids.Contains(p.Key)).Select(p => p.Value.Cap)];
			foreach (var c in stop) procs.Remove(c.Pid);
		}
		foreach (var c in stop) c.Dispose();
		foreach (var pid in pids)
		{
			lock (procs) if (procs.ContainsKey(pid)) continue; // 已开
			if (mixStop) return;
			// The callback appends only while its pid is still registered, so samples from a
			// capture that has been removed are dropped.
			var cap = ProcCapture.Open(pid, (pc, x) => { lock (procs) if (procs.TryGetValue(pc.Pid, out var e)) e.Q.AddRange(x); });
			if (cap == null) continue;
			lock (procs)
			{
				// Re-checked after the open, because a `Stop` or another scan may have run
				// meanwhile.
				if (!mixStop && !procs.ContainsKey(pid)) { procs[pid] = (cap, []); continue; }
			}
			cap.Dispose(); // 已关停或已有,关掉刚开的
		}
	}

	private void Stop() => Stop(false);

	private void Stop(bool keepRunning)
	{
		lock (life) StopCore(keepRunning);
	}

	private void StopCore(bool keepRunning)
	{
		// Timers go first so no gate or watchdog tick runs during teardown, and the gate is left
		// open for the next start.
		watchdog?.Dispose();
		watchdog = null;
		gate?.Dispose();
		gate = null;
		gateOpen = true;
		CloseCap();
		mixStop = true;
		var t = mixer;
		mixer = null;
		// The join is skipped on the mixer thread itself and waits at most 500 ms.
		if (t != null && t != Thread.CurrentThread) t.Join(500);
		List<ProcCapture> caps;
		lock (procs) { caps = [.. procs.Values.Select(p => p.Cap)]; procs.Clear(); }
		foreach (var c in caps) c.Dispose();
		lock (lk)
		{
			// `lastData` and the snapshot are reset either way, so readers see nothing live until
			// new frames arrive.
			if (!keepRunning) running = false;
			lastData = 0;
			m = new Music();
		}
		Log("采集已关闭");
	}

	/// <summary>
	/// After the write, `fill` points at the oldest sample, which is where `Analyze` starts
	/// reading.
	/// </summary>
	private void Push(float v)
	{
		ring[fill] = v;
		fill = (fill + 1) % N;
		if (++sinceHop >= HopN)
		{
			sinceHop = 0;
			Analyze();
		}
	}

	/// <summary>
	/// In-place iterative radix-2 FFT: bit-reversal reordering, then butterflies whose twiddle
	/// factor is advanced by complex multiplication; the length must be a power of two.
	/// </summary>
	private static void Fft(double[] re, double[] im)
	{
		var n = re.Length;
		for (int i = 1, j = 0; i < n; i++)
		{
			var bit = n >> 1;
			for (; (j & bit) != 0; bit >>= 1) j ^= bit;
			j ^= bit;
			if (i < j)
			{
				(re[i], re[j]) = (re[j], re[i]);
				(im[i], im[j]) = (im[j], im[i]);
			}
		}
		for (var len = 2; len <= n; len <<= 1)
		{
			var ang = -2 * Math.PI / len;
			double wr = Math.Cos(ang), wi = Math.Sin(ang);
			for (var i = 0; i < n; i += len)
			{
				double cr = 1, ci = 0;
				for (var k = 0; k < len / 2; k++)
				{
					int a = i + k, b = i + k + len / 2;
					var xr = re[b] * cr - im[b] * ci;
					var xi = re[b] * ci + im[b] * cr;
					re[b] = re[a] - xr;
					im[b] = im[a] - xi;
					re[a] += xr;
					im[a] += xi;
					var nr = cr * wr - ci * wi;
					ci = cr * wi + ci * wr;
					cr = nr;
				}
			}
		}
	}

	private void Analyze()
	{
		double energy = 0;
		for (var i = 0; i < N; i++)
		{
			// Reads the ring from oldest to newest, so the window lines up with time order.
			var v = ring[(fill + i) % N] * Win[i];
			re[i] = v;
			im[i] = 0;
			energy += v * v;
		}
		var rms = Math.Sqrt(energy / N);
		Fft(re, im);
		// Doubled magnitudes for the one-sided spectrum, bins 0 to N/2−1.
		for (var i = 0; i < N / 2; i++) mag[i] = 2 * Math.Sqrt(re[i] * re[i] + im[i] * im[i]);
		var binHz = sampleRate / N;
		var dt = HopN / sampleRate;

		var db = new double[18];
		for (var b = 0; b < 18; b++)
		{
			// 18 log-spaced bands from 40 Hz to 14000 Hz. At 23.4375 Hz per bin, band 0 (40–55 Hz)
			// is bin 1 only, and bin 0 is always skipped.
			var lo = 40 * Math.Pow(350, b / 18.0);
			var hi = 40 * Math.Pow(350, (b + 1) / 18.0);
			var i0 = Math.Max(1, (int)(lo / binHz));
			var i1 = Math.Max(i0 + 1, (int)(hi / binHz));
			double p = 0;
			for (var i = i0; i < Math.Min(i1, N / 2); i++) p += mag[i] * mag[i];
			p /= i1 - i0;
			// Average power in dB plus 2 dB per band, lifting the higher bands.
			db[b] = 10 * Math.Log10(p + 1e-12) + b * 2;
		}

		var silent = rms < 0.0003;
		// 64 log bands from 25 Hz to 16000 Hz, left at −120 dB when silent.
		var raw = Enumerable.Repeat(-120.0, 64).ToArray();
		if (!silent)
		{
			for (var b = 0; b < 64; b++)
			{
				var lo = 25 * Math.Pow(640, b / 64.0);
				var hi = 25 * Math.Pow(640, (b + 1) / 64.0);
				var i0 = Math.Max(1, (int)(lo / binHz));
				var i1 = Math.Max(i0 + 1, (int)(hi / binHz));
				double p = 0;
				for (var i = i0; i < Math.Min(i1, N / 2); i++) p += mag[i] * mag[i];
				raw[b] = 10 * Math.Log10(p / (i1 - i0) + 1e-12);
			}
		}

		var top = db.Max();
		var tune = MusicStyle.Tune;
		// While silent the reference is frozen, so a pause does not make the next sound look loud.
		refDb = silent ? refDb : Math.Max(top, refDb - tune.RefDec * dt);
		refDb = Math.Max(refDb, 10);
		var rel = new double[18];
		for (var b = 0; b < 18; b++)
		{
			if (!silent) ownMax[b] = Math.Max(db[b], ownMax[b] - tune.RefDec * dt);
			// Each band is measured against a blend of the global and its own reference, weighted
			// by `Own` and never below 10 dB.
			rel[b] = db[b] - Math.Max(10, (1 - tune.Own) * refDb + tune.Own * ownMax[b]);
		}
		var relAvg = rel.Average();
		var plain = tune.Own == 0 && tune.Con == 0;
		for (var b = 0; b < 18; b++)
		{
			var c = rel[b] + tune.Con * (rel[b] - relAvg);
			// `c` between −Win and 0 maps to 0–1 before `Gamma`; for example, Win = 30 and c = −15
			// give 0.5. Plain mode measures directly below `refDb`.
			var x = silent ? 0 : Math.Pow(Math.Max(0, Math.Min(1, plain ? (db[b] - (refDb - tune.Win)) / tune.Win : (c + tune.Win) / tune.Win)), tune.Gamma);
			if (tune.Gains != null) x = Math.Min(1, x * tune.BandGain(b));
			// Rises move an `Attack` fraction of the way per frame; falls are linear at `Fall` per
			// second.
			sm[b] = x > sm[b] ? sm[b] + (x - sm[b]) * tune.Attack : Math.Max(x, sm[b] - tune.Fall * dt);
			pk[b] = Math.Max(sm[b], pk[b] - 0.55 * dt);
		}

		var lvlDb = 20 * Math.Log10(Math.Max(rms, 1e-7));
		refL = silent ? refL : Math.Max(lvlDb, refL - 2 * dt);
		refL = Math.Max(refL, -45);
		// A 20 dB window below `refL` maps to 0–1 with power 1.5. For example, refL = −20 and
		// lvlDb = −30 give 0.5^1.5 ≈ 0.354.
		var target = silent ? 0 : Math.Pow(Math.Max(0, Math.Min(1, (lvlDb - (refL - 20)) / 20)), 1.5);
		lvl += (target - lvl) * (target > lvl ? 0.5 : tune.Release);

		double bass = 0;
		// Bass energy over the bins covering about 40–160 Hz; at 23.4375 Hz that is bins 1 to 5.
		for (var i = Math.Max(1, (int)(40 / binHz)); i < Math.Max(2, (int)(160 / binHz)); i++) bass += mag[i] * mag[i];
		bassHist.Add(bass);
		// About one second of frames: 1/dt at 48000 Hz is 93.75, so 93 are kept.
		if (bassHist.Count > (int)(1 / dt)) bassHist.RemoveAt(0);
		var bassAvg = bassHist.Average();
		var now = Now.Seconds;
		var low = (sm[0] + sm[1] + sm[2]) / 3;
		bs += (low - bs) * (low > bs ? 0.8 : 0.15);
		tr += (sm.Skip(12).Sum() / 6 - tr) * 0.3;

		var bassDb = 10 * Math.Log10(bass + 1e-12);
		// Exponential average of bass dB with a 0.33 s time constant; `kick` is how far the
		// current frame sits above it.
		bassSlow = bassSlow is double slow ? slow + (bassDb - slow) * (1 - Math.Exp(-dt / 0.33)) : bassDb;
		var kick = bassDb - bassSlow.Value;

		// Spectral flux: the mean positive dB rise across the 18 bands since the last frame.
		double flux = 0;
		if (prevDb != null)
			for (var b = 0; b < 18; b++) flux += Math.Max(0, db[b] - prevDb[b]);
		flux /= 18;
		prevDb = db;
		fluxHist.Add(flux);
		if (fluxHist.Count > (int)(1 / dt)) fluxHist.RemoveAt(0);
		var fluxMean = fluxHist.Average();
		var fluxSd = Math.Sqrt(fluxHist.Sum(f => (f - fluxMean) * (f - fluxMean)) / fluxHist.Count);

		double rise = 0;
		for (var b = 0; b < 18; b++)
		{
			rise += Math.Max(0, sm[b] - prevSm[b]);
			prevSm[b] = sm[b];
		}
		fluxAvg += (rise - fluxAvg) * 0.05;

		var hit = false;
		if (tune.NewBeat)
		{
			if (!silent && now - lastBeat > tune.Gap)
			{
				if (kick > tune.KickDb && bass > prevBass)
				{
					hit = true;
					beatN++;
					// Strength grows 1/6 per dB past `KickDb`; for example, 3 dB past it gives
					// 0.9.
					beatHit = Math.Min(1, 0.4 + (kick - tune.KickDb) / 6);
					lastBass = now;
				}
				else if (flux > fluxMean + tune.FluxK * fluxSd && flux > tune.FluxMin)
				{
					hit = true;
					beatN++;
					beatHit = Math.Min(1, 0.3 + (flux - tune.FluxMin) / 10);
				}
			}
		}
		else
		{
			// The older detector needs bass above `OldRatio` times its one-second average, still
			// rising, at least 0.22 s since the last beat, and low bands above 0.25.
			if (!silent && bass > bassAvg * tune.OldRatio && bass > prevBass && now - lastBeat > 0.22 && low > 0.25)
			{
				hit = true;
				beatN++;
				beatHit = Math.Min(1, (bass / Math.Max(bassAvg, 1e-12) - tune.OldRatio) / 2 + 0.4);
				lastBass = now;
			}
			// The rise-based fallback is used only when no bass beat has occurred for 1.5 s.
			if (!hit && !silent && now - lastBass > 1.5 && rise > Math.Max(tune.OldFluxMin, fluxAvg * tune.OldFluxK) && now - lastBeat > 0.3)
			{
				hit = true;
				beatN++;
				beatHit = Math.Min(1, rise / 3);
			}
		}
		prevBass = bass;

		if (colEdgeHz != binHz)
		{
			colEdgeHz = binHz;
			var edges = new List<(int, int)>();
			var from = 1;
			// 24 log columns from 40 Hz to 12000 Hz, each starting where the previous one ended,
			// so no bin is counted twice and each column has at least one bin.
			for (var c = 0; c < 24; c++)
			{
				var lo = 40 * Math.Pow(300, c / 24.0);
				var hi = 40 * Math.Pow(300, (c + 1) / 24.0);
				var i0 = Math.Max(from, (int)(lo / binHz));
				var i1 = Math.Min(N / 2, Math.Max(i0 + 1, (int)(hi / binHz)));
				edges.Add((i0, i1));
				from = i1;
			}
			colEdges = [.. edges];
		}
		var colDb = new double[24];
		for (var c = 0; c < 24; c++)
		{
			var (i0, i1) = colEdges[c];
			double p = 0;
			for (var i = i0; i < Math.Max(i0 + 1, i1); i++)
			{
				var k = Math.Min(i, N / 2 - 1);
				p += mag[k] * mag[k];
			}
			// Plus 1 dB per column, lifting the higher columns.
			colDb[c] = 10 * Math.Log10(p / Math.Max(1, i1 - i0) + 1e-12) + c;
		}
		if (!silent) colRef = Math.Max(colDb.Max(), colRef - 6 * dt);
		colRef = Math.Max(colRef, 10);
		var colRel = new double[24];
		for (var c = 0; c < 24; c++)
		{
			if (!silent) colOwn[c] = Math.Max(colDb[c], colOwn[c] - 6 * dt);
			colRel[c] = colDb[c] - Math.Max(10, 0.3 * colRef + 0.7 * colOwn[c]);
		}
		var colAvg = colRel.Average();
		for (var c = 0; c < 24; c++)
		{
			var v = colRel[c] + 0.3 * (colRel[c] - colAvg);
			var x = silent ? 0 : Math.Pow(Math.Max(0, Math.Min(1, (v + tune.ColWin) / tune.ColWin)), 2.2);
			if (tune.Gains != null) x = Math.Min(1, x * tune.ColGain(c));
			colSm[c] = x > colSm[c] ? colSm[c] + (x - colSm[c]) * tune.Attack : Math.Max(x, colSm[c] - tune.Fall * dt);
			colPk[c] = Math.Max(colSm[c], colPk[c] - 0.55 * dt);
		}

		// At most one history frame every 0.09 s; `histStep` records the real gap clamped to
		// 0.09–0.25 s, newest first, 8 kept.
		if (now - lastHist > 0.09)
		{
			histStep = Math.Max(0.09, Math.Min(0.25, now - lastHist));
			lastHist = now;
			histN++;
			hst = [(double[])sm.Clone(), .. hst.Take(7)];
			colHst = [(double[])colSm.Clone(), .. colHst.Take(7)];
		}

		lock (lk)
		{
			if (hit)
			{
				lastBeat = now;
				beatTimes.Insert(0, (now, beatN, beatHit));
				// Beats are kept newest first, at most 6.
				if (beatTimes.Count > 6) beatTimes.RemoveAt(6);
			}
			m = new Music
			{
				Bands = (double[])sm.Clone(),
				Raw = raw,
				Cols = (double[])colSm.Clone(),
				ColPeaks = (double[])colPk.Clone(),
				ColHist = colHst,
				Peaks = (double[])pk.Clone(),
				Hist = hst,
				Level = lvl,
				Bass = bs,
				Treble = Math.Min(1, tr * 1.3),
				BeatN = beatN,
				BeatHit = beatHit,
				HistN = histN,
				HistStep = histStep,
				HistAge = lastHist,
			};
			lastData = now;
			if (!silent)
			{
				// A gap of more than 0.8 s starts a new stretch of sound for `SoundFor`.
				if (now - lastSound > 0.8) soundStart = now;
				lastSound = now;
			}
		}
	}

	/// <summary>没有实况音频时的演示节拍</summary>
	public static Music Demo(double now)
	{
		// Synthetic track with a fixed beat period: kick envelope on every beat, snare on odd
		// beats, and every fourth beat at full strength. Taking time modulo 10000 keeps the values
		// small.
		var r = new Music();
		const double beatLen = 0.4918032786885246;
		var t = now % 10000;
		var bi = Math.Floor(t / beatLen);
		var age = t - bi * beatLen;
		var kick = Math.Exp(-age * 7);
		var snare = (int)bi % 2 == 1 ? Math.Exp(-age * 9) : 0;

		double Band(double tt, int b)
		{
			var x = b / 17.0;
			var n = Math.Floor(tt / beatLen);
			var a = tt - n * beatLen;
			var k = Math.Exp(-a * 7);
			var s = (int)n % 2 == 1 ? Math.Exp(-a * 9) : 0;
			var baseLine = 0.55 - 0.3 * x + 0.18 * Math.Sin(tt * 1.3 + x * 5) + 0.12 * Math.Sin(tt * 3.1 - x * 9);
			// Noise changes 14 times per second, since `Hash` truncates its first argument.
			var noise = 0.18 * (Hash(tt * 14, b) - 0.5);
			return Math.Max(0, Math.Min(1, baseLine + noise + k * 0.5 * Math.Exp(-x * 6) + s * 0.45 * Math.Exp(-Math.Pow((x - 0.6) / 0.25, 2))));
		}

		r.Bands = Enumerable.Range(0, 18).Select(b => Band(t, b)).ToArray();
		// Peaks are the maximum over the last 6 steps of 0.12 s; history samples 8 frames 0.09 s
		// apart.
		r.Peaks = Enumerable.Range(0, 18).Select(b => Enumerable.Range(0, 6).Max(j => Band(t - j * 0.12, b))).ToArray();
		r.Hist = Enumerable.Range(0, 8).Select(j => Enumerable.Range(0, 18).Select(b => Band(t - j * 0.09, b)).ToArray()).ToArray();
		// Maps 24 columns onto the 18 bands by rounding; for example, column 23 maps to band 17.
		var cb = Enumerable.Range(0, 24).Select(c => (int)Math.Round(c / 23.0 * 17)).ToArray();
		r.Cols = cb.Select(b => r.Bands[b]).ToArray();
		r.ColPeaks = cb.Select(b => r.Peaks[b]).ToArray();
		r.ColHist = r.Hist.Select(h => cb.Select(b => h[b]).ToArray()).ToArray();
		r.Level = 0.5 + 0.25 * kick + 0.1 * Math.Sin(t * 0.7);
		r.Bass = 0.35 + 0.6 * kick;
		r.Treble = 0.4 + 0.3 * snare + 0.1 * Math.Sin(t * 2.3);
		r.BeatN = (int)bi;
		r.BeatAge = age;
		r.BeatHit = (int)bi % 4 == 0 ? 1 : 0.7;
		r.Beats = Enumerable.Range(0, 4).Select(j => (age + j * beatLen, (int)bi - j, (int)(bi - j) % 4 == 0 ? 1.0 : 0.7)).ToArray();
		return r;
	}

	internal static double Hash(double a, int b)
	{
		// Integer hash of the truncated `a` and of `b`, mapped to 0–1, so the result is constant
		// within each whole step of `a`.
		var c = (uint)((long)a * 374761393L + b * 668265263L);
		var d = (c ^ c >> 13) * 1274126177u;
		return (d ^ d >> 16) / 4294967295.0;
	}
}
