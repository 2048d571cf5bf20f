/*
 * Installs a WH_KEYBOARD_LL hook on a dedicated message-loop thread and hands each physical key
 * event to a DebounceCore under the shared gate lock. Events the core eats are swallowed by
 * returning 1, and key events it emits go back out through SendInput stamped with Marker. A second
 * thread, FlushLoop, sleeps until the core's next due time and sends whatever becomes due. A
 * 2-second watchdog timer retries failed installs and probes a quiet hook with an injected F24
 * release, asking the hook thread to reinstall when the probe never arrives. Power, session, exit
 * and shutdown paths call FlushAll so held keys get their release; the hook is not installed while
 * the keymap engine is active.
 */
using Microsoft.Win32; using System; using System.Collections.Generic; using System.Diagnostics; using System.Runtime.InteropServices; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms; namespace DeviceBattery {
// ═══════════════════════════════ 按键防抖(v1.2.1)═══════════════════════════════
// 只管「干脆按、弹得快」的键:在键盘钩子里把它的再次按下/松开吞掉,专门吃掉连击(一次按键变两次
// 或三次)。
//   匹配规则见 DebounceCore。
//   * 补发走 SendInput,扩展位(方向键/导航键/右 Ctrl/右 Alt/小键盘)必须带上。
//   * 钩子存活检测:久没回调且用户在敲键时注入 F24 探针,1.5 秒内无回调则重装一次。
//
// 怎么吞键:判定在 WH_KEYBOARD_LL 回调里返回而不调 CallNextHookEx,等于系统根本没这次按键。
// 到期的补发交给 FlushLoop 线程,出事时有 FlushAll 释放/补发,不让键卡在按下状态。
// 注入的事件(含自己的补发与改键引擎的输出,dwExtraInfo == Marker / KMHook.Marker)一律放行。
// 低级钩子回调不及时返回会被系统静默摘掉,所以回调里记时间戳,看门狗定时检查,摘了就原地重装。

internal static class KeyDebounce {
	/// <summary>
	/// Stamped into dwExtraInfo of every event Send emits; Proc lets events carrying it straight
	/// through.
	/// </summary>
	public static readonly nint Marker = 0x4C554D42;

	private const string KOn = "keys.debounce.enabled";
	private const string KMs = "keys.debounce.ms";

	// 判定(钩子线程)和补发(泵线程)共用 core,都在 gate 里。
	private static readonly object gate = new();
	private static readonly DebounceCore core = new();
	/// <summary>
	/// Separate output buffers for the hook thread and the flush thread; both are only touched
	/// inside gate and cleared after each Send.
	/// </summary>
	private static readonly List<DbOut> outsHook = [];
	private static readonly List<DbOut> outsFlush = [];
	/// <summary>
	/// Set when the core eats a key or Ms changes, so FlushLoop recomputes how long to sleep.
	/// </summary>
	private static readonly AutoResetEvent wake = new(false);
	/// <summary>
	/// Signalled by HookRun after its first Install attempt and again in its finally, so
	/// TryStartLocked never waits the full 2 seconds when the thread ends early.
	/// </summary>
	private static readonly ManualResetEventSlim ready = new();
	/// <summary>
	/// Serialises starting and stopping the hook thread between Apply, TryStart and Watchdog.
	/// </summary>
	private static readonly object startLock = new();
	private static SynchronizationContext? ui;

	private static bool started;
	private static volatile bool installed;
	private static Thread? hookThread, flushThread;
	private static volatile uint hookTid;             // 请求卸钩子用
	private static nint hook;
	private static LowLevelKeyboardProc? procKeep;    // 防回调被 GC
	private static System.Threading.Timer? watch, stats;

	// 活性:回调里只存一个时间戳,看门狗据此判断钩子是否还在。
	private static volatile bool want;                // 用户期待防抖开着(供看门狗对照)
	/// <summary>
	/// Environment.TickCount64 milliseconds; reset to 0 on resume so the watchdog's 30-second quiet
	/// check passes at once.
	/// </summary>
	private static long lastCbTick;                   // 最后一次进回调的 tick
	private static long callbacks;                    // 总回调数(看“装没装上”)
	private static int installs, reinstalls;
	private static string? waitNote;                  // UI 显示用:没装上的原因
	// 存活探针:注入一次 VK_F24 的松开,1.5 秒内没进回调就当钩子被摘掉。
	private static long probeAt;                      // 探针发出的 tick；!=0 表示正在等回调
	/// <summary>
	/// Limits probes to one per 30 seconds.
	/// </summary>
	private static long lastProbeAt;
	private static long retryAt;                      // 钩子暂时装不上时，什么时候再试

	// 统计
	private static long mergedLogged;                 // 上次 10 分钟日志的查看点
	/// <summary>
	/// Counts failed SendInput batches; only the first five are logged.
	/// </summary>
	private static int sendFails;

	private const int WH_KEYBOARD_LL = 13;
	private const int LLKHF_EXTENDED = 0x01;
	private const int LLKHF_INJECTED = 0x10;
	private const int LLKHF_UP = 0x80;
	private const uint WM_QUIT = 0x0012;
	/// <summary>
	/// Posted by Watchdog to the hook thread and handled inside HookRun's loop only as a thread
	/// message (hwnd 0).
	/// </summary>
	private const uint WM_APP_REINSTALL = 0x8011;     // 钩子线程自己的消息
	private const uint PM_NOREMOVE = 0;
	private const uint KEYEVENTF_EXTENDEDKEY = 0x1;
	private const uint KEYEVENTF_KEYUP = 0x2;

	[StructLayout(LayoutKind.Sequential)]
	private struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nint dwExtraInfo; }
	private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

	[DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int id, LowLevelKeyboardProc fn, nint mod, uint thread);
	[DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint h);
	[DllImport("user32.dll")] private static extern nint CallNextHookEx(nint h, int n, nint w, nint l);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);
	[DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
	[DllImport("user32.dll", SetLastError = true)] private static extern int GetMessage(out MSG m, nint h, uint min, uint max);
	[DllImport("user32.dll")] private static extern bool PeekMessage(out MSG m, nint h, uint min, uint max, uint remove);
	[DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG m);
	[DllImport("user32.dll")] private static extern nint DispatchMessage(ref MSG m);
	[DllImport("user32.dll")] private static extern bool PostThreadMessage(uint tid, uint msg, nint w, nint l);
	[DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint n, INPUT[] inputs, int size);
	[DllImport("user32.dll")] private static extern uint MapVirtualKey(uint code, uint type);
	[DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO li);
	[StructLayout(LayoutKind.Sequential)] private struct LASTINPUTINFO { public uint cbSize, dwTime; }
	[StructLayout(LayoutKind.Sequential)] private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public int x, y; }
	/// <summary>
	/// The union sits at offset 8, as in a 64-bit process, and MOUSEINPUT is included so
	/// Marshal.SizeOf gives the full union size that SendInput is handed.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)] private struct INPUT { [FieldOffset(0)] public uint type; [FieldOffset(8)] public KEYBDINPUT ki; [FieldOffset(8)] public MOUSEINPUT mi; }
	[StructLayout(LayoutKind.Sequential)] private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }
	[StructLayout(LayoutKind.Sequential)] private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }

	/// <summary>
	/// Fractional milliseconds from Stopwatch; e.g. Frequency 10,000,000 and timestamp 25,000,000
	/// give 2500.0 ms. Both the core's key times and its due times use this clock.
	/// </summary>
	private static double NowMs => Stopwatch.GetTimestamp() * 1000.0 / Stopwatch.Frequency;

	private static void Log(string s) => KMLog.Write(s, "[按键防抖]");

	/// <summary>开关。存 Settings,下次启动读它;切换立即起卸钩子。</summary>
	public static bool Enabled {
		get => Settings.Bool(KOn, false);
		// The value is persisted and logged first, then Apply installs or removes the hook
		// immediately.
		set { Settings.Set(KOn, value); Log(value ? $"打开({core.Ms} 毫秒)" : "关掉"); Apply(); }
	}

	/// <summary>防抖时间,10..80 毫秒,默认 30。</summary>
	public static int Ms {
		get => Math.Clamp(Settings.Int(KMs, 30), 10, 80);
		// For example 5 becomes 10 and 120 becomes 80. The core is updated under gate, and wake is
		// set so FlushLoop recomputes any pending due time.
		set { int v = Math.Clamp(value, 10, 80); Settings.Set(KMs, v); lock (gate) core.Ms = v; wake.Set(); }
	}

	/// <summary>UI 读:开没开、几毫秒,没装上说原因,给设置页显示。</summary>
	public static object UiState => new {
		enabled = Enabled,
		ms = Ms,
		waiting = Enabled && !installed ? (waitNote ?? "正在打开…") : null
	};

	/// <summary>程序启动时调一次。</summary>
	public static void Start(SynchronizationContext ctx) {
		// The started flag is not locked; later calls do nothing.
		if (started) return; started = true;
		ui = ctx;
		lock (gate) core.Ms = Ms;
		// On suspend, held keys are released; on resume, both ticks are zeroed so the next active
		// typing triggers a probe at once.
		SystemEvents.PowerModeChanged += (_, e) => { if (e.Mode == PowerModes.Suspend) FlushAll("睡眠"); else if (e.Mode == PowerModes.Resume) { lastProbeAt = 0; lastCbTick = 0; } };
		// 锁屏/断开/解锁时压着的键弹不回来:先把压着的松开补发,别带进锁屏页。
		SystemEvents.SessionSwitch += (_, e) => { if (e.Reason is SessionSwitchReason.SessionLock or SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.SessionUnlock) FlushAll(e.Reason == SessionSwitchReason.SessionUnlock ? "解锁" : "锁屏 / 切换用户"); };
		// 进程要退出:把压着的键放掉、钩子卸掉。
		AppDomain.CurrentDomain.ProcessExit += (_, _) => Shutdown();
		Application.ApplicationExit += (_, _) => Shutdown();
		// Watchdog runs every 2 seconds after a 2-second delay; Stats logs every 10 minutes.
		watch = new System.Threading.Timer(_ => Watchdog(), null, 2000, 2000);
		stats = new System.Threading.Timer(_ => Stats(), null, 600_000, 600_000);   // 10 分钟一行
		Apply();
	}

	/// <summary>退出:钩子卸掉、压着的键放掉,再结束程序。</summary>
	public static void Shutdown() {
		// Clearing want first stops the watchdog from reinstalling while shutting down.
		want = false;
		FlushAll("Peldera 退出");
		// Joins for up to 1.5 seconds, but not when called on the hook thread itself.
		StopHook(wait: true);
	}

	/// <summary>紧急释放:只放掉压着的键,不卸钩子、不阻塞。</summary>
	public static void EmergencyRelease() {
		// The hook stays installed, but with want false the watchdog stops retrying or probing.
		want = false;
		FlushAll("进程要退出");
	}

	private static void Apply() {
		want = Enabled;
		if (!want) {
			FlushAll("关掉开关");
			// Does not wait: the hook thread exits on WM_QUIT and its finally unhooks and flushes
			// again.
			lock (startLock) StopHook(wait: false);
			waitNote = null;
			return;
		}
		TryStart();
	}

	/// <summary>是否有改键功能在用:规则在用,或正在捕获按键。</summary>
	private static bool KeymapActive {
		// An exception from the keymap engine counts as inactive.
		get { try { return KeymapEngine.Shared.PlanNow.Any || KeymapEngine.Shared.Capturing; } catch { return false; } }
	}

	/// <summary>改键在用时不装防抖钩子,否则改键收不到松开。</summary>
	private static void TryStart() { lock (startLock) TryStartLocked(); }
	private static void TryStartLocked() {
		// A thread whose install failed stays alive in its message loop, so this also returns;
		// Watchdog stops such a thread before retrying.
		if (!want || installed || hookThread is { IsAlive: true }) return;
		if (KeymapActive) {
			// 两边只能择一:改键在用时防抖让道。
			if (waitNote == null) Log("改键在用,先不装防抖钩子(装在改键后面会让改键收不到松开);改键关掉后或重启 Peldera 后生效");
			// Logged only once, because waitNote is non-null after the first pass; the note is
			// shown by UiState and Diagnose.
			waitNote = "改键在用时要重启 Peldera 后才生效（或者关掉改键）。";
			return;
		}
		waitNote = null;
		// The flusher is started before the hook so eaten keys always have a thread to emit their
		// due events.
		StartFlusher();
		// Reset before starting the new thread so the wait below sees this thread's signal, not an
		// old one.
		ready.Reset();
		hookThread = new Thread(HookRun) { IsBackground = true, Name = "peldera.debounce.hook", Priority = ThreadPriority.Highest };
		hookThread.Start();
		// 等装上状态定下来(装上或报了原因),别返回时还是 null——UI 会忘刷新。
		ready.Wait(2000);
	}

	/// <summary>停钩子线程。wait=true 等它退出,false 只发消息。</summary>
	private static void StopHook(bool wait) {
		var t = hookThread; var tid = hookTid;
		if (t is not { IsAlive: true }) return;
		// WM_QUIT makes GetMessage return 0 and the loop ends; if tid is still 0 the thread has
		// not recorded its id yet and no message is posted.
		if (tid != 0) PostThreadMessage(tid, WM_QUIT, 0, 0);
		// Joining the current thread would never finish, so a call from the hook thread only
		// posts.
		if (wait && !ReferenceEquals(t, Thread.CurrentThread)) t.Join(1500);
	}

	private static void HookRun() {
		string why = "线程退出";
		try {
			hookTid = GetCurrentThreadId();
			PeekMessage(out _, 0, 0, 0, 0);              // 先建消息队列再装钩子
			procKeep ??= Proc;
			Install("打开");
			ready.Set();
			int r;
			// Low-level hook callbacks are delivered on this thread while it waits in GetMessage,
			// so the loop must keep running for the hook to work.
			while ((r = GetMessage(out var m, 0, 0, 0)) > 0) {
				if (m.message == WM_APP_REINSTALL && m.hwnd == 0) {
					// 看门狗:钩子被静默摘掉了,先把压着的松开补发,再就地卸下重装。
					FlushAll("钩子重装");
					// Held keys are flushed before the old hook is removed, so no release is lost
					// during the swap.
					if (hook != 0) UnhookWindowsHookEx(hook); hook = 0; installed = false;
					reinstalls++;
					Install($"看门狗第 {reinstalls} 次重装");
					continue;
				}
				TranslateMessage(ref m);
				DispatchMessage(ref m);
			}
			// GetMessage returns 0 for WM_QUIT and -1 on error.
			why = r == 0 ? "关掉" : $"GetMessage 出错 err={Marshal.GetLastWin32Error()}";
		} catch (Exception ex) { why = "出错 " + ex.GetType().Name + ":" + ex.Message; }
		finally {
			if (hook != 0) UnhookWindowsHookEx(hook);
			// State is cleared before ready is set, so a waiting TryStartLocked sees installed
			// false with the reason in waitNote.
			hook = 0; installed = false; hookTid = 0;
			FlushAll("钩子卸下");
			ready.Set();
			Log($"钩子已卸({why};回调 {callbacks} 次,累计抹掉连击 {Interlocked.Read(ref core.Merged)} 次)");
		}
	}

	private static void Install(string why) {
		hook = SetWindowsHookEx(WH_KEYBOARD_LL, procKeep!, GetModuleHandle(null), 0);
		// The error is read right after the failed call, before any other API call can overwrite
		// it.
		int err = hook == 0 ? Marshal.GetLastWin32Error() : 0;
		if (hook == 0) {                                 // 装不上就换 user32.dll 的模块句柄再试一次
			hook = SetWindowsHookEx(WH_KEYBOARD_LL, procKeep!, GetModuleHandle("user32.dll"), 0);
			if (hook == 0) err = Marshal.GetLastWin32Error();
		}
		installed = hook != 0;
		installs++;
		// Starts the 30-second quiet window from the install time and discards any pending probe.
		lastCbTick = Environment.TickCount64;
		probeAt = 0;                                     // 重装后旧探针作废
		// A failed install makes the watchdog wait 30 seconds before retrying.
		if (!installed) { retryAt = Environment.TickCount64 + 30_000; waitNote = $"装键盘钩子失败（err={err}），30 秒后再试。"; }
		Log(installed ? $"钩子已装({why},{core.Ms} 毫秒)" : $"装钩子失败 err={err}({why})");
	}

	/// <summary>钩子回调。判定连击,被吞的返回 1 不交给下一个钩子。</summary>
	private static nint Proc(int nCode, nint wParam, nint lParam) {
		// Negative codes must be passed on untouched.
		if (nCode < 0) return CallNextHookEx(0, nCode, wParam, lParam);
		// Updated before the injected check, so the watchdog's own injected F24 probe also counts
		// as a callback.
		lastCbTick = Environment.TickCount64;
		callbacks++;
		var s = Marshal.PtrToStructure<KBDLLHOOKSTRUCT>(lParam);
		// 注入的事件(含自己的补发、改键引擎的输出)直接放行,只对物理按键防抖。
		bool inj = (s.flags & LLKHF_INJECTED) != 0;
		bool self = s.dwExtraInfo == Marker || s.dwExtraInfo == KMHook.Marker;
		if (inj | self) return CallNextHookEx(0, nCode, wParam, lParam);
		var up = (s.flags & LLKHF_UP) != 0;
		var ext = (s.flags & LLKHF_EXTENDED) != 0;
		DbVerdict v;
		try {
			lock (gate) {
				// Events the core emits for this key are sent inside the lock, before the hook
				// returns.
				v = core.OnKey((int)s.vkCode, (int)s.scanCode, ext, up, false, false, NowMs, outsHook);
				if (outsHook.Count > 0) { Send(outsHook); outsHook.Clear(); }
			}
		} catch { v = DbVerdict.Pass; }
		// Returning 1 without CallNextHookEx drops the event for every later hook and application;
		// wake lets FlushLoop pick up the new due time.
		if (v == DbVerdict.Eat) { wake.Set(); return 1; }
		return CallNextHookEx(0, nCode, wParam, lParam);
	}

	// ── 补发(泵线程) ────────────────────────────────
	private static void StartFlusher() {
		// Only one flusher runs; its loop never ends, so it survives hook restarts.
		if (flushThread is { IsAlive: true }) return;
		flushThread = new Thread(FlushLoop) { IsBackground = true, Name = "peldera.debounce.flush", Priority = ThreadPriority.Highest };
		flushThread.Start();
	}

	/// <summary>到期补发 + 等下一件事:有到期时间就用高分辨率计时器等,没有就等 wake。</summary>
	private static void FlushLoop() {
		HiResTimer? timer = null;
		try { timer = HiResTimer.Create(); } catch { }
		var handles = timer != null ? new WaitHandle[] { wake, timer } : null;
		while (true) {
			double wait;
			try {
				lock (gate) {
					double now = NowMs;
					core.TakeDue(now, outsFlush);
					if (outsFlush.Count > 0) { Send(outsFlush); outsFlush.Clear(); }
					// NextDue is positive infinity when nothing is pending, which selects the idle
					// wait below.
					wait = core.NextDue - now;
				}
			} catch { wait = 5; }
			if (double.IsPositiveInfinity(wait)) wake.WaitOne();          // 空闲:等下一件事触发 Set
			else if (wait <= 0) continue;
			else if (timer != null && timer.Arm(wait)) WaitHandle.WaitAny(handles!); // 高分辨率计时器
			else wake.WaitOne((int)Math.Ceiling(wait));                   // 计时器建立失败时退回普通等待
		}
	}

	/// <summary>高分辨率等待:CREATE_WAITABLE_TIMER_HIGH_RESOLUTION(Win10 1809+)优先,拒了就普通计时器。</summary>
	private sealed class HiResTimer : WaitHandle {
		private const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x2;
		private const uint TIMER_ALL_ACCESS = 0x001F0003;
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern nint CreateWaitableTimerExW(nint attr, string? name, uint flags, uint access);
		[DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetWaitableTimer(Microsoft.Win32.SafeHandles.SafeWaitHandle h, ref long due, int period, nint fn, nint arg, bool resume);
		public static HiResTimer? Create() {
			var h = CreateWaitableTimerExW(0, null, CREATE_WAITABLE_TIMER_HIGH_RESOLUTION, TIMER_ALL_ACCESS);
			// Retried without the flag when the high-resolution request is refused.
			if (h == 0) h = CreateWaitableTimerExW(0, null, 0, TIMER_ALL_ACCESS);   // 旧版本不认高分辨率标志
			return h == 0 ? null : new HiResTimer { SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(h, true) };
		}
		/// <summary>ms 毫秒后触发一次(相对时间,单次)。</summary>
		public bool Arm(double ms) {
			// A negative value means relative time in 100 ns units, so 12.5 ms becomes -125000;
			// the result is at least one unit, and period 0 makes it fire once.
			long due = -(long)Math.Max(1.0, ms * 10000.0);   // 相对时间,单位 100ns,负数
			return SetWaitableTimer(SafeWaitHandle, ref due, 0, 0, 0, false);
		}
	}

	/// <summary>把压着的键全部松开补发。</summary>
	private static void FlushAll(string why) {
		int n = 0;
		try {
			lock (gate) {
				var outs = new List<DbOut>();
				// Reset hands back release events for every key the core still holds, and they are
				// sent at once.
				core.Reset(outs);
				n = outs.Count;
				if (n > 0) Send(outs);
			}
		} catch { }
		// Logged outside the lock so the log write does not hold up the hook thread.
		if (n > 0) Log($"{why}:{n} 个压着的松开马上补发");
	}

	/// <summary>看门狗:没装上的到点再试;装着的久没回调就发 F24 探针,探针没回来就重装。</summary>
	private static void Watchdog() {
		try {
			if (!want) return;
			long now = Environment.TickCount64;
			if (!installed) {
				// After a failed install, retryAt is 30 seconds ahead; before any failure it is 0,
				// so the retry is immediate.
				if (now < retryAt) return;
				lock (startLock) {
					// A thread whose install failed is still alive, so it must be stopped and
					// joined before TryStart will start a new one.
					if (hookThread is { IsAlive: true } && !installed) StopHook(wait: true);
				}
				TryStart();
				return;
			}
			if (probeAt > 0) {
				// Any callback since the probe, real key or the F24 itself, proves the hook is
				// alive.
				if (lastCbTick >= probeAt) { probeAt = 0; return; }
				if (now - probeAt < 1500) return;
				probeAt = 0;
				// With keymap active the hook is dropped instead of reinstalled; want stays true,
				// so later TryStart calls wait on KeymapActive and set the note.
				if (KeymapActive) {
					Log("钩子好像被系统摘掉了,但改键在用,先不重装(改键关掉后或重启 Peldera 后再开)");
					FlushAll("钩子被摘掉");
					StopHook(wait: false);
					return;
				}
				Log("钩子好像被系统摘掉了(自检的 F24 没收到),重装");
				// Reinstalling is done on the hook thread, since that thread must own and pump the
				// hook.
				if (hookTid != 0) PostThreadMessage(hookTid, WM_APP_REINSTALL, 0, 0);
				return;
			}
			// A probe is sent only after 30 seconds without callbacks and no probe in the last 30
			// seconds.
			if (now - lastCbTick < 30_000 || now - lastProbeAt < 30_000) return;
			// Input within the last 3 seconds while the hook saw nothing suggests it was removed.
			if (!UserActive(3000)) return;
			try { if (KMEnv.Foreground().Skip) return; } catch { }
			lastProbeAt = now;
			probeAt = now;
			// A key release with the scan code from MapVirtualKey; it carries Marker, so Proc
			// passes it on after stamping lastCbTick.
			Send([new DbOut(0x87, (int)MapVirtualKey(0x87, 0), false, true)]);   // VK_F24 松开
		} catch { }
	}

	/// <summary>最近 ms 毫秒内用户有没有输入。</summary>
	private static bool UserActive(int ms) {
		var li = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
		if (!GetLastInputInfo(ref li)) return false;
		// The 32-bit wrapping subtraction stays correct across TickCount rollover; e.g. now 10000
		// and dwTime 8500 give 1500, under 3000, so the user counts as active.
		return (uint)(Environment.TickCount - (int)li.dwTime) < ms;
	}

	private static void Stats() {
		long total = Interlocked.Read(ref core.Merged);
		// For example, a total of 57 with 40 logged last time gives a delta of 17.
		long delta = total - mergedLogged;
		mergedLogged = total;
		if (want && delta > 0) Log($"这 10 分钟抹掉连击 {delta} 次(累计 {total} 次,{core.Ms} 毫秒)");
	}

	/// <summary>诊断报告里的一行。</summary>
	public static string Diagnose() {
		return $"按键防抖:{(Enabled ? "开" : "关")} · {Ms} 毫秒 · 钩子{(installed ? "装着" : "没装")}(装过 {installs} 次,重装 {reinstalls} 次,回调 {callbacks} 次)· 累计抹掉连击 {Interlocked.Read(ref core.Merged)} 次"
			+ (waitNote != null && Enabled && !installed ? " · " + waitNote : "");
	}

	// ── 输出 ─────────────────────────────────────────
	private static void Send(List<DbOut> outs) {
		if (outs.Count == 0) return;
		var input = new INPUT[outs.Count];
		for (var i = 0; i < outs.Count; i++) {
			var o = outs[i];
			input[i] = new INPUT { type = /*INPUT_KEYBOARD*/1, ki = new KEYBDINPUT {
				wVk = (ushort)o.Vk, wScan = (ushort)o.Scan,
				dwFlags = (o.Ext ? KEYEVENTF_EXTENDEDKEY : 0) | (o.Up ? KEYEVENTF_KEYUP : 0),   // 扩展位必须带 | 松开
				dwExtraInfo = Marker } };
		}
		var n = SendInput((uint)input.Length, input, Marshal.SizeOf<INPUT>());
		if (n < (uint)input.Length) {
			// The error is captured before Task.Run, and logging runs off-thread so the caller,
			// still holding gate, does not wait on the log write.
			if (sendFails++ < 5) { var err = Marshal.GetLastWin32Error(); Task.Run(() => KeyDebounce.Log($"补发被系统拦了 {input.Length - n} 个(err={err};前台可能是权限更高的程序)")); }
		}
		// 补发的松开通知按键监听,别把这个键当成还按着。
		try {
			// Only release events are reported to the key listener.
			foreach (var o in outs) if (o.Up) KeyInput.Shared?.ReleasedByDebounce(o.Scan, o.Ext);
		} catch { }
	}
}
}
