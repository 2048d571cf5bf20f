using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>键盘按键(接收方):经 Raw Input 按设备名认出是哪块键盘,把按下/抬起登记成键位上的按压(给按键灯效用)。
/// 撞号(多块板共用设备标记)的在后台按产品名/Present 挑;什么都挑不出就不绑定,<b>不错认</b>。
/// 前台是权限更高的程序时,改为补读整机按键状态。</summary>
internal sealed class KeyInput : NativeWindow
{
    public static KeyInput? Shared { get; private set; }

    /// <summary>某块板最近一下按键的登记 tick(Environment.TickCount64)。</summary>
    private static readonly ConcurrentDictionary<string, long> lastKeyMs = new();
    /// <summary>
    /// Returns 0 when the board has never been pressed.
    /// </summary>
    public static long KeyStampMs(string id) => lastKeyMs.TryGetValue(id, out long ms) ? ms : 0;
    /// <summary>"距上次按键多久"(ms)。没按过时返回一个极大值。</summary>
    public static long KeyAgoMs(string id) => lastKeyMs.TryGetValue(id, out long ms) ? Environment.TickCount64 - ms : long.MaxValue / 2;

    /// <summary>键盘灯打开时调:建共享实例,并把按键查询接给灯效。</summary>
    public static void Start()
    {
        // The instance is created once. The lighting hooks are rewired on every call.
        Shared ??= new KeyInput();
        TypingLightInput.KeyAgoMs = KeyAgoMs;
        TypingLightInput.KeyStampMs = KeyStampMs;
        TypingLightInput.HasHeldKey = id => Shared?.HasHeldKey(id) ?? false;
    }

    public sealed record Board(string Id, string DeviceTag, Dictionary<int, int> CodeToSlot, Dictionary<int, (double cx, double cy)> Center,
        Func<bool>? Present = null, int[]? Pids = null, Func<string?, bool>? InputProduct = null);
    private readonly object lk = new();
    private readonly KeyInputSourceRetry sourceRetry = new();
    private readonly Dictionary<nint, string> boardOf = new(); // 设备句柄→板。认不出("")也缓存,别每个键都查
    private readonly Dictionary<string, Board> boards = new();

    private readonly Dictionary<string, double> lastKey = new();   // 相对时间(秒)
    private readonly Dictionary<string, HashSet<int>> held = new();
    private readonly Dictionary<string, List<Press>> presses = new();
    // held 里每个槽最近一下收到的时间 + 它按下时的 VK(放开静默的键时用来查物理状态)
    private readonly Dictionary<string, Dictionary<int, double>> heldAt = new();
    private readonly Dictionary<string, Dictionary<int, int>> heldVk = new();
    private readonly Dictionary<string, KStat> statWin = new();  // 按板计数(统计窗口内)
    private readonly Dictionary<string, KStat> statAll = new();
    private readonly Dictionary<string, Dictionary<int, string>> slotName = new();
    private readonly Dictionary<nint, string> devShort = new(); // MI_xx/COLxx/句柄尾巴(日志里认来源)
    private readonly Dictionary<string, double> lastUsb = new(); // 按"VID:PID",最近一次按键时刻
    private readonly double startedAt = Now.Seconds;
    /// <summary>
    /// Auto-repeat refreshes the timestamp, so this only trips when events for a held key stop
    /// arriving.
    /// </summary>
    private const double StaleHeld = 2.5;   // held 里的键这么久没任何新事件又来一个"按下" → 认定是抬起丢了,当新按键
    private const double QuietRelease = 1.5; // held 里的键这么久没任何新事件,且物理上没按着 → 放开
    private int statLines;
    private int seq;
    private readonly Dictionary<string, double> statAt = new();
    private readonly Dictionary<string, double> staleLogAt = new(); // 同一块板持续丢抬起时别每次键都刷一行
    private volatile bool fgBlocked; // 前台是权限更高的程序(补读线程设,Raw Input 处读)
    private int boardGen;            // 换设备/加板后的代号:后台认板结果是异步的,旧结果不能盖掉新识别
    private int rawBlocked;          // 前台更高时 Raw Input 还收得到的次数 → 补读退场
    private int polled;              // 补读救回的按键次数(前台更高时)
    public static volatile string? BlockedFgName;       // 最近一次前台更高进程名(键位页"看不见按键"提示用)
    public static long BlockedFgAtMs;                   // 最近一次发现前台更高的 tick
    public const string BlockedFgHintOffKey = "lights.hint.blockedFgOff";
    private string? lastBlockedProc;                    // 只在这个进程变了时才重置 rawBlocked
    /// <summary>
    /// A blocked process name is reported only for 10 minutes (600,000 ms) after it was last seen.
    /// </summary>
    public static string? RecentBlockedFg { get { string? n = BlockedFgName; return n != null && Environment.TickCount64 - Interlocked.Read(ref BlockedFgAtMs) < 600_000 ? n : null; } }
    public static string? BlockedFgHint => RecentBlockedFg is { } name && !Settings.Bool(BlockedFgHintOffKey, false) ? name : null;
    /// <summary>前台更高时 Raw Input 仍正常 → 第一次发现时记一次(只一次,别刷屏)。</summary>
    private void RawWhileBlocked(string id)
    {
        // Only the first Raw Input key seen while blocked logs. The count going non-zero is also
        // what stops polling.
        if (Interlocked.Increment(ref rawBlocked) != 1) return;
        string proc = ""; try { var f = KMEnv.Foreground(); proc = $"「{f.Name}」{f.Level}"; } catch { }
        KMLog.Write($"{id} 前台权限更高({proc})时 Raw Input 照样收到按键 → 这次运行不再补读按键状态(之前补读了 {polled} 次)", "[按键]");
    }
    private const int WM_INPUT = 0x00FF;
    private const int RID_INPUT = 0x10000003;
    private const int RIDI_DEVICENAME = 0x20000007;
    private const int RIM_TYPEKEYBOARD = 1;
    private const ushort RI_KEY_BREAK = 1;
    private const ushort RI_KEY_E0 = 2;
    private const ushort RI_KEY_E1 = 4;
    private const uint MAPVK_VSC_TO_VK_EX = 3;
    private const uint MAPVK_VK_TO_VSC_EX = 4;
    /// <summary>
    /// Captured at construction, so posts go to the thread that created this instance.
    /// </summary>
    private readonly SynchronizationContext ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
    private readonly int uiThread = Environment.CurrentManagedThreadId;
    private string[] lastIds = Array.Empty<string>();
    /// <summary>
    /// Per device, marks that E1 1D was seen and the trailing 0x45 should be swallowed.
    /// </summary>
    private readonly HashSet<nint> pauseTail = new();

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] p, uint n, int size);
    [DllImport("user32.dll")] private static extern uint GetRawInputData(nint h, uint cmd, nint data, ref uint size, uint header);
    [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] private static extern uint MapVirtualKey(uint code, uint type);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint GetRawInputDeviceInfo(nint dev, uint cmd, nint data, ref uint size);

    public event Action<string, int, bool>? RawKey; // (板 id, usage, 抬起?),只在校准窗口收到时发
    /// <summary>没有任何板认领的按下:供校准页显示来源。</summary>
    public event Action<string, bool>? UnclaimedKey;
    /// <summary>Raw Input 归属窗口(隐藏窗口/校准页)的登记与切换。</summary>
    public KeyboardInputRoute KeyboardRoute { get; }
    /// <summary>校准页的 Raw Input 归属窗口在前台。</summary>
    public static bool CalibrationForeground { get { var cal = Shared?.KeyboardRoute.Calibration ?? IntPtr.Zero; return cal != IntPtr.Zero && cal == GetForegroundWindow(); } }
    public System.Threading.WaitHandle? Wake(string id) { lock (lk) return wake.TryGetValue(id, out var e) ? e : null; }
    private readonly Dictionary<string, AutoResetEvent> wake = new();

    private KeyInput()
    {
        // This invisible window only exists to receive WM_INPUT.
        CreateHandle(new CreateParams { Caption = "DeviceBattery.KeyInput" });
        KeyboardRoute = new KeyboardInputRoute(Handle, RegisterKeyboard);
        KeyboardRoute.Refresh();
        // The background thread runs for the life of the process and does not hold up exit.
        new Thread(PollLoop) { IsBackground = true, Name = "peldera.keypoll", Priority = ThreadPriority.AboveNormal }.Start();
    }

    private static bool RegisterKeyboard(nint target, int flags)
    {
        // Usage page 1 with usage 6 is the HID generic-desktop keyboard collection.
        bool ok = RegisterRawInputDevices(new[] { new RAWINPUTDEVICE { usUsagePage = 1, usUsage = 6, dwFlags = flags, hwndTarget = target } }, 1, Marshal.SizeOf<RAWINPUTDEVICE>());
        if (!ok) KMLog.Write($"键盘 Raw Input 登记失败(flags=0x{flags:X}, err={Marshal.GetLastWin32Error()})", "[按键]");
        return ok;
    }

    /// <summary>登记一块板:usage→槽、槽中心;空格分段的板把主槽中心放到整条空格中间。</summary>
    public void AddBoard(string id, string deviceTag, KeySlot[] keys, Func<bool>? present = null, int[]? pids = null, Func<string?, bool>? inputProduct = null)
    {
        var codeToSlot = new Dictionary<int, int>();
        var center = new Dictionary<int, (double cx, double cy)>();
        foreach (var k in keys)
        {
            // Codes of 0 or below are never mapped. For duplicate codes, the first slot wins.
            if (k.Code > 0 && !codeToSlot.ContainsKey(k.Code)) codeToSlot[k.Code] = k.Slot;
            // A later key sharing a slot overwrites that slot's centre.
            center[k.Slot] = (k.Cx, k.Cy);
        }
        // Without an explicit Space code, the HID Space usage (0x2C) maps to the key named
        // "Space".
        if (!codeToSlot.ContainsKey(0x2C) && keys.FirstOrDefault(k => k.Name == "Space") is { } space) codeToSlot[0x2C] = space.Slot;
        var seg = SpaceSegments.For(id);
        if (seg != null && seg.CanSplit(keys))
        {
            var parts = keys.Where(k => seg.Slots.Contains(k.Slot)).ToArray();
            if (parts.Length > 1)
            {
                // The union of every segment's rectangle gives the full spacebar extent.
                var r = parts.Select(k => k.Rect).Aggregate(RectangleF.Union);
                center[seg.Primary] = (r.X + r.Width / 2f, r.Y + r.Height / 2f);
            }
        }
        lock (lk)
        {
            boards[id] = new Board(id, deviceTag.ToUpperInvariant(), codeToSlot, center, present, pids, inputProduct);
            lastKey[id] = Now.Seconds;
            held[id] = new();
            presses[id] = new();
            // The existing event is kept when a board is re-added, so waiters holding the old
            // handle are still signalled.
            if (!wake.ContainsKey(id)) wake[id] = new AutoResetEvent(false);
            heldAt[id] = new();
            heldVk[id] = new();
            statWin[id] = new KStat();
            statAll[id] = new KStat();
            var names = new Dictionary<int, string>();
            foreach (var k in keys) names.TryAdd(k.Slot, k.Name);
            slotName[id] = names;
            // A new board may claim devices that were cached as unknown. Clearing the cache and
            // bumping boardGen discards in-flight background picks.
            boardOf.Clear();
            sourceRetry.Clear();
            boardGen++;
        }
    }

    /// <summary>唤醒/换设备后:重新登记 Raw Input,清掉识别缓存和所有按住状态。</summary>
    public void Wake()
    {
        KeyboardRoute.Refresh();
        lock (lk)
        {
            boardOf.Clear();
            sourceRetry.Clear();
            boardGen++;
            foreach (string id in boards.Keys)
            {
                lastKey[id] = Now.Seconds;
                held[id].Clear();
                presses[id].Clear();
                heldAt[id].Clear();
                heldVk[id].Clear();
                // Posts the now-empty list so the canvas clears its lit keys.
                CanvasGeometry.Post(id, presses[id]);
            }
            devShort.Clear();
        }
    }

    public bool HasHeldKey(string id)
    {
        lock (lk)
        {
            if (!held.TryGetValue(id, out var h)) return false;
            ReleaseQuiet(id, Now.Seconds);
            return h.Count > 0;
        }
    }

    public void DeviceReturned(string id) { lock (lk) lastKey[id] = Now.Seconds; }

    public double Idle(string id) { lock (lk) return lastKey.TryGetValue(id, out var t) ? Now.Seconds - t : 0; }
    /// <summary>
    /// A VID:PID never pressed is measured from when this instance started.
    /// </summary>
    public double UsbIdle(int vid, int pid) { lock (lk) return Now.Seconds - (lastUsb.TryGetValue($"{vid:X4}:{pid:X4}", out var t) ? t : startedAt); }
    /// <summary>按压列表 + 当前压着的槽的拷贝(同一把锁下);先放开静默且物理上已松开的键。</summary>
    public (List<Press> presses, HashSet<int> held) Snapshot(string id)
    {
        lock (lk)
        {
            if (!presses.TryGetValue(id, out var q)) return (new(), new());
            ReleaseQuiet(id, Now.Seconds);
            // Presses are copied because ReleaseQuiet and Hit change Up under the lock after this
            // returns.
            return (q.Select(x => new Press { Slot = x.Slot, X = x.X, Y = x.Y, T = x.T, Hue = x.Hue, Up = x.Up }).ToList(), new(held[id]));
        }
    }
    /// <summary>压着的键超过 <see cref="QuietRelease"/> 没任何新事件,且它的 VK 物理上没按着(或不知道 VK)→ 认定抬起丢了,
    /// 按它最后一次事件的时刻补上抬起。</summary>
    private void ReleaseQuiet(string id, double now)
    {
        var h = held[id]; if (h.Count == 0) return;
        var t = heldAt[id]; var vk = heldVk[id];
        List<int>? gone = null;
        foreach (int s in h)
        {
            // A slot with no timestamp counts as "now", so it is never released in this pass.
            double last = t.TryGetValue(s, out var x) ? x : now; if (now - last <= KeyInput.QuietRelease) continue;
            // If the VK is unknown or 0, the timeout alone releases the key.
            if (vk.TryGetValue(s, out int code) && code != 0 && (GetAsyncKeyState(code) & 0x8000) != 0) continue; // 物理上还按着
            (gone ??= new()).Add(s);
        }
        if (gone == null) return;
        var list = presses[id];
        foreach (int s in gone)
        {
            // The release is stamped at the key's last event, not at now, so the lighting fade
            // starts from when the key actually went quiet.
            double when = t.TryGetValue(s, out var x) ? x : now;
            var p = list.LastOrDefault(p => p.Slot == s && p.Up == null);
            if (p != null) p.Up = when;
            h.Remove(s); t.Remove(s); vk.Remove(s);
            statWin[id].Quiet++; statAll[id].Quiet++;
        }
        CanvasGeometry.Post(id, list);
    }
    private static bool StatBoard(string id) => id.StartsWith("mad") || id == "titan68";

    protected override void WndProc(ref Message m)
    {
        // WM_INPUT is still passed on so default processing runs.
        if (m.Msg == WM_INPUT) OnRawInput(m.LParam, m.HWnd);
        base.WndProc(ref m);
    }

    public void OnRawInput(nint hRaw, nint receiver)
    {
        uint sz = 0, hdr = (uint)Marshal.SizeOf<RAWINPUTHEADER>();
        // The first call only asks for the size. A size of 0 means there is nothing to read.
        GetRawInputData(hRaw, RID_INPUT, 0, ref sz, hdr);
        if (sz == 0) return;
        nint p = Marshal.AllocHGlobal((int)sz);
        try
        {
            // A short or failed read is ignored.
            if (GetRawInputData(hRaw, RID_INPUT, p, ref sz, hdr) != sz) return;
            var header = Marshal.PtrToStructure<RAWINPUTHEADER>(p);
            if (header.dwType != RIM_TYPEKEYBOARD) return; // 只吃键盘
            // RAWKEYBOARD starts right after the header, whose size was taken with Marshal.SizeOf.
            var kb = Marshal.PtrToStructure<RAWKEYBOARD>(p + (int)hdr);
            Feed(header.hDevice, kb.MakeCode, kb.Flags, kb.VKey, receiver);
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    /// <summary>校准通知:不在 UI 线程时切回 UI,且校准代号没变才通知。</summary>
    private void PostCalibration(int epoch, Action notify)
    {
        if (Environment.CurrentManagedThreadId == uiThread) notify();
        else ui.Post(_ => { if (KeyboardRoute.Epoch == epoch) notify(); }, null);
    }
    public void Feed(nint dev, ushort makeCode, ushort flags, ushort virtualKey, nint receiver)
    {
        // Calibration callbacks below fire only when this is non-negative.
        int epoch = KeyboardRoute.CalibrationEpochFor(receiver);
        // A zero device handle is injected input, so only real devices reach Rainy75.
        if (dev != IntPtr.Zero) Rainy75.RawKey(makeCode, flags);
        KeyEcho.Raw(dev, makeCode, flags);
        string id = BoardFor(dev);
        lock (lk)
        {
            if (devShort.TryGetValue(dev, out var u))
            {
                int li = u.LastIndexOf('(');
                if (li >= 0 && u.EndsWith(')')) lastUsb[u[(li + 1)..^1]] = Now.Seconds;
            }
        }
        // 音量键(VK 0xAD~0xAF)交给旋钮处理
        if (id == "welnora-f99max" && virtualKey is >= 173 and <= 175)
            WelnoraF99Max.KnobInput("consumer-volume-keyboard-route");
        // An unrecognized device never claims the key. Only downs are reported, and only to the
        // calibration page.
        if (id == "")
        {
            // 没认出的板:只在校准时把按下的来源报给校准页,不认领
            if (epoch >= 0 && (flags & 1) == 0 && UnclaimedKey is { } uu)
            {
                string src; lock (lk) src = devShort.TryGetValue(dev, out var s) ? s : dev == IntPtr.Zero ? "软件模拟" : "接口?";
                PostCalibration(epoch, () => uu(src, false));
            }
            return;
        }
        bool e0 = (flags & 2) != 0, up = (flags & 1) != 0;
        // E0 2A is a synthetic Shift prefix, not a real key.
        if (e0 && makeCode == 42) return; // E0 2A = 假 Shift 前缀,不算
        bool pause = (flags & 4) != 0;
        // Pause 一键会发两个 Feed:E1 1D(pause=true)+ 45(pause=false) → 只取第一个
        if (!pause && !e0 && makeCode == 69)
        {
            // The bare 0x45 is dropped only when the same device just sent E1 1D. A plain Num Lock
            // (0x45 with no pending tail) still goes through.
            lock (lk) if (pauseTail.Remove(dev)) return;
        }
        if (pause && makeCode == 29) lock (lk) pauseTail.Add(dev);
        // Any E1-prefixed code other than 1D gives usage 0 and is counted as unmapped.
        int usage = pause ? (makeCode == 29 ? 0x48 : 0) : ScanToUsage(makeCode, e0);
        // 狼途 T87 的扫描码 0/0x38 按 VK 换算 usage
        bool t87Alt = !pause && (makeCode == 0 || makeCode == 56) && id.StartsWith("langtu-t87", StringComparison.Ordinal);
        if (t87Alt) usage = KeyInputSource.RawAlt(makeCode, e0, virtualKey);
        if (epoch >= 0 && RawKey is { } cb)
            if (usage != 0 || (!up && virtualKey != WM_INPUT && makeCode != WM_INPUT)) PostCalibration(epoch, () => cb(id, usage, up));
        if (fgBlocked) RawWhileBlocked(id);
        // For the T87 Alt path, left and right Alt VKs (164/165) are stored as-is. Every other key
        // maps scan code plus E0 back to a VK.
        Hit(id, usage, up, dev, null, () => t87Alt && virtualKey is 164 or 165
            ? virtualKey : (int)MapVirtualKey((uint)(makeCode | (e0 ? 0xE000 : 0)), MAPVK_VSC_TO_VK_EX));
    }

    /// <summary>一个键位事件的统一处理(Raw Input 与补读都走这里):
    ///  Raw Input 来的带 <paramref name="src"/>=null,由 <paramref name="dev"/> 取短名;补读来的填 src。</summary>
    private void Hit(string id, int usage, bool up, nint dev, string? src, Func<int> vkOf)
    {
        string? line = null, warnLine = null;
        lock (lk)
        {
            // The idle time is refreshed for every event, including unmapped keys.
            double now = Now.Seconds; lastKey[id] = now; lastKeyMs[id] = Environment.TickCount64;
            var w = statWin[id]; var at = statAll[id];
            src ??= devShort.TryGetValue(dev, out var s) ? s : "?";
            w.Src[src] = w.Src.GetValueOrDefault(src) + 1; at.Src[src] = at.Src.GetValueOrDefault(src) + 1;
            if (up) { w.Up++; at.Up++; } else { w.Down++; at.Down++; }
            if (usage == 0 || !boards[id].CodeToSlot.TryGetValue(usage, out int slot))
            {
                w.Unmapped++; at.Unmapped++; line = StatLine(id, now);
            }
            else
            {
                var h = held[id]; var list = presses[id];
                var heldAt2 = heldAt[id];
                double when = heldAt2.TryGetValue(slot, out var whenWas) ? whenWas : now;
                // Auto-repeat keeps refreshing heldAt, so only a key with no events for over 2.5 s
                // lands here. For example, last event at 10.0 and a new down at 13.0 gives 3.0 >
                // 2.5. The old press is then closed at 10.0, and the down continues into the
                // new-press branch below.
                if (!up && h.Contains(slot) && now - when > StaleHeld) // held 里还压着它,却隔了这么久又来一个"按下" → 抬起丢了,当新按键
                {
                    var p = list.LastOrDefault(p => p.Slot == slot && p.Up == null);
                    if (p != null) p.Up = when;
                    h.Remove(slot); heldVk[id].Remove(slot); w.Stale++; at.Stale++;
                    if (!staleLogAt.TryGetValue(id, out double lg) || now - lg > 10)
                    {
                        staleLogAt[id] = now;
                        warnLine = $"{id} {SlotName(id, slot)} 记成按住中,{now - when:0.0} 秒没收到它的抬起又按下了(来自 {src})→ 当新按键;held 里还剩 {h.Count} 个{HeldNames(id, h)}";
                    }
                }
                if (!up && !h.Contains(slot))
                {
                    var c = boards[id].Center.TryGetValue(slot, out var k) ? k : (0, 0);
                    seq++;
                    // Hue steps through 12 values. For example, seq 13 gives 1/12.
                    list.Add(new Press { Slot = slot, X = c.cx, Y = c.cy, T = now, Hue = (seq % 12) / 12.0 });
                    h.Add(slot); heldAt2[slot] = now; w.New++; at.New++;
                    heldVk[id][slot] = vkOf(); // 记按下时的 VK,放开静默的键时查物理状态
                    // The wake event is signalled only for new presses, not for repeats or
                    // releases.
                    if (wake.TryGetValue(id, out var e)) e.Set();
                    lastKeyMs[id] = Environment.TickCount64;
                }
                else if (!up) { heldAt2[slot] = now; w.Rep++; at.Rep++; } // 自动重复:只刷新静默计时,不压新按压
                else
                {
                    var p = list.LastOrDefault(p => p.Slot == slot && p.Up == null);
                    if (p != null) p.Up = now; else { w.UpMiss++; at.UpMiss++; }
                    h.Remove(slot); heldAt2.Remove(slot); heldVk[id].Remove(slot);
                }
                // Drops every press that started over 4 s ago, even one still held; a later
                // release of such a key finds no open press and counts as UpMiss.
                list.RemoveAll(p => now - p.T > 4);
                CanvasGeometry.Post(id, list);
                line = StatLine(id, now);
            }
        }
        if (warnLine != null) KMLog.Write(warnLine, "[按键]");
        if (line != null) KMLog.Write(line, "[按键]");
    }

    /// <summary>被防抖吞掉的抬起:把还压着这个键的槽按现在放开。scan 低 8 位是扫描码。</summary>
    public void ReleasedByDebounce(int scan, bool ext)
    {
        int usage = ScanToUsage(scan & 0xFF, ext); if (usage == 0) return;
        lock (lk)
        {
            double now = Now.Seconds;
            foreach (var (id, b) in boards)
                if (b.CodeToSlot.TryGetValue(usage, out int slot) && held[id].Remove(slot))
                {
                    var p = presses[id].LastOrDefault(x => x.Slot == slot && x.Up == null); if (p != null) p.Up = now;
                    heldAt[id].Remove(slot); heldVk[id].Remove(slot); CanvasGeometry.Post(id, presses[id]);
                    statWin[id].Up++; statAll[id].Up++;
                    statWin[id].Src["防抖补发"] = statWin[id].Src.GetValueOrDefault("防抖补发") + 1;
                    statAll[id].Src["防抖补发"] = statAll[id].Src.GetValueOrDefault("防抖补发") + 1;
                }
        }
    }

    /// <summary>前台是权限更高的程序时 Raw Input 可能收不到按键:每秒查一次前台,
    /// 这时每 8ms 读一次整机按键状态补进已按过键的板;Raw Input 照样收到就退场。自己是管理员时不跑。</summary>
    private void PollLoop()
    {
        bool elevated = false;
        try { elevated = Admin.IsElevated; } catch { }
        if (elevated) return;
        var keys = new List<(int vk, int usage)>();
        // VKs 8 to 254 are used, minus generic Shift/Ctrl/Alt (their left and right VKs map on
        // their own) and VK_PACKET. Only the first VK for each usage is kept.
        for (int vk = 8; vk <= 254; vk++)
        {
            if (vk is >= 16 and <= 18 || vk == 231) continue; // 通用 Shift/Ctrl/Alt 与 VK_PACKET
            // Pause, Print Screen and Num Lock get their usages set by hand, the same ones Feed
            // produces for them.
            int usage = vk switch { 19 => 0x48, 44 => 0x46, 144 => 0x53, _ => 0 };
            if (usage == 0)
            {
                uint sc = MapVirtualKey((uint)vk, MAPVK_VK_TO_VSC_EX);
                // A high byte of 0xE0 in the mapped scan code marks an extended key.
                if (sc != 0) usage = ScanToUsage((int)sc & 0xFF, (sc & 0xFF00) == 0xE000);
            }
            if (usage != 0 && !keys.Exists(x => x.usage == usage)) keys.Add((vk, usage));
        }
        var down = new bool[256];
        bool blocked = false, announced = false;
        double checkedAt = 0;
        string fgText = "";
        while (true)
        {
            try
            {
                double now = Now.Seconds;
                if (now - checkedAt >= 1)
                {
                    checkedAt = now;
                    bool blockedNow = false; string? proc = null;
                    try
                    {
                        var f = KMEnv.Foreground();
                        blockedNow = f.Blocked;
                        if (blockedNow) { fgText = $"「{f.Name}」{f.Level}"; proc = f.Name; }
                    }
                    catch { }
                    if (blockedNow) { BlockedFgName = proc ?? ""; Interlocked.Exchange(ref BlockedFgAtMs, Environment.TickCount64); }
                    if (blockedNow && proc != null && proc != lastBlockedProc)
                    {
                        lastBlockedProc = proc;
                        // A different blocked process clears rawBlocked. That turns polling back
                        // on and allows the announcement to be logged again.
                        if (Interlocked.Exchange(ref rawBlocked, 0) != 0) announced = false;
                    }
                    if (blockedNow != blocked)
                    {
                        blocked = blockedNow;
                        fgBlocked = blockedNow;
                        if (blockedNow && rawBlocked == 0 && !announced)
                        {
                            announced = true;
                            KMLog.Write("前台是权限更高的程序 " + fgText + ":Raw Input 可能收不到按键,按键灯效改为补读整机按键状态(每 8ms)", "[按键]");
                        }
                    }
                }
                string[]? ids = null;
                // Only boards that have had at least one down are polled, so a board never pressed
                // gets no polled keys.
                if (blocked && rawBlocked == 0)
                    lock (lk) ids = statAll.Where(kv => kv.Value.Down > 0).Select(kv => kv.Key).ToArray();
                if (ids == null || ids.Length == 0)
                {
                    // 不再补读:补读时还按着的键在上次的板上补抬起
                    foreach (var (vk, usage) in keys)
                        if (down[vk])
                        {
                            down[vk] = false;
                            // vkOf is only called for a new press, so passing null is fine on this
                            // release-only path.
                            foreach (string id in lastIds) Hit(id, usage, true, IntPtr.Zero, "补读(前台权限更高)", null!);
                        }
                    // While blocked, the foreground is rechecked sooner (100 ms) than when idle
                    // (500 ms).
                    Thread.Sleep(blocked ? 100 : 500);
                    continue;
                }
                lastIds = ids;
                foreach (var (vk, usage) in keys)
                {
                    // The high bit of GetAsyncKeyState means the key is physically down right now.
                    bool on = (GetAsyncKeyState(vk) & 0x8000) != 0;
                    if (on == down[vk]) continue;
                    down[vk] = on;
                    // Only downs add to polled. Releases are not counted.
                    if (on) Interlocked.Increment(ref polled);
                    int v = vk;
                    foreach (string id in ids) Hit(id, usage, !on, IntPtr.Zero, "补读(前台权限更高)", () => v);
                }
                Thread.Sleep(8);
            }
            catch (Exception ex)
            {
                KMLog.Write("补读按键状态出错:" + ex.Message, "[按键]");
                Thread.Sleep(1000);
            }
        }
    }

    private string SlotName(string id, int slot) =>
        slotName.TryGetValue(id, out var names) && names.TryGetValue(slot, out var n) && !string.IsNullOrEmpty(n) ? n : $"槽 {slot}";

    private string HeldNames(string id, HashSet<int> h) =>
        h.Count == 0 ? "" : "(" + string.Join(" ", h.Take(8).Select(s => SlotName(id, s))) + (h.Count > 8 ? " …" : "") + ")";

    private static string StatText(KStat s) =>
        $"按下 {s.Down}(新按键 {s.New}、按住自动重复 {s.Rep}、抬起丢了又按 {s.Stale})/ 抬起 {s.Up}(没对上按下 {s.UpMiss})/ 超时自动松开 {s.Quiet}/ 键位表里没有的键 {s.Unmapped};来源 {string.Join(" ", s.Src.Select(kv => $"{kv.Key}×{kv.Value}"))}";

    /// <summary>统计板的按键计数日志:第一次按键记一行,之后每分钟一行,总共最多 240 行。</summary>
    private string? StatLine(string id, double now)
    {
        // statLines is shared by all boards, so 240 is the total across them.
        if (!StatBoard(id) || statLines >= 240) return null;
        if (!statAt.TryGetValue(id, out double since)) statAt[id] = since = now;
        // The first line is written right away. After that, a board logs at most once per 60 s,
        // e.g. since=100 and now=130 returns null.
        if (now - since < 60 && statLines > 0) return null;
        var s = statWin[id];
        // Window counters restart after each logged line, while statAll keeps the running totals.
        statWin[id] = new KStat();
        statAt[id] = now;
        statLines++;
        return $"{id} {(statLines == 1 ? "第一次按键" : $"{now - since:0} 秒")}:{StatText(s)};held 里还剩 {held[id].Count} 个{HeldNames(id, held[id])};4 秒内按键 {presses[id].Count} 个";
    }

    /// <summary>诊断包:每块的按键计数 + 补读统计,全锁内取快照。</summary>
    public string Describe()
    {
        lock (lk)
        {
            var sb = new StringBuilder();
            foreach (var (id, t) in statAll)
                if (t.Down + t.Up > 0)
                    sb.AppendLine($"  {id}:{StatText(t)};held 里还剩 {held[id].Count} 个{HeldNames(id, held[id])};上次按键 {Now.Seconds - lastKey[id]:0} 秒前");
            if (polled > 0 || rawBlocked > 0)
                sb.AppendLine($"  前台权限更高时:补读整机按键状态按下 {polled} 次、Raw Input 照样收到 {rawBlocked} 次{(rawBlocked > 0 ? "(已停补读)" : "")}");
            return sb.Length == 0 ? "  (还没收到我们键盘的按键)\n" : sb.ToString();
        }
    }

    /// <summary>设备句柄 → 板 id。按设备名里的标记/PID 挑候选;只有一块且不需按产品名认的直接定,
    /// 其余在后台按产品名/Present 认,这一下先返回 ""。</summary>
    private string BoardFor(nint dev)
    {
        string sourcePath;
        int? pid;
        List<Board> match;
        int gen;
        lock (lk)
        {
            if (boardOf.TryGetValue(dev, out var v))
            {
                // A known board is always returned from the cache. A cached "" is looked up again
                // only when sourceRetry reports it is due.
                if (v != "" || !sourceRetry.TakeDue(dev, Now.Seconds)) return v;
                boardOf.Remove(dev);
            }
            uint n = 0;
            // The name size comes back in UTF-16 characters, hence n * 2 bytes.
            GetRawInputDeviceInfo(dev, RIDI_DEVICENAME, 0, ref n);
            string name = "";
            if (n > 0)
            {
                nint p = Marshal.AllocHGlobal((int)n * 2);
                try { if (GetRawInputDeviceInfo(dev, RIDI_DEVICENAME, p, ref n) > 0) name = Marshal.PtrToStringUni(p) ?? ""; }
                finally { Marshal.FreeHGlobal(p); }
            }
            sourcePath = name; name = name.ToUpperInvariant();
            // pid is null when the name has no PID_. A board with a Pids list can then never
            // match.
            pid = Regex.Match(name, "PID_([0-9A-F]{4})") is { Success: true } mp ? Convert.ToInt32(mp.Groups[1].Value, 16) : null;
            // DeviceTag is upper-cased in AddBoard, so this match ignores case.
            match = boards.Values.Where(b => name.Contains(b.DeviceTag) && (b.Pids == null || (pid is { } p && b.Pids.Contains(p)))).ToList();
            var mi = Regex.Match(name, "MI_([0-9A-F]{2})(?:&COL([0-9A-F]{2}))?");
            // The low 16 bits of the handle tell apart interfaces that share the same MI/COL.
            devShort[dev] = (mi.Success ? "接口" + mi.Groups[1].Value + (mi.Groups[2].Success ? "集合" + mi.Groups[2].Value : "")
                : BuiltinKeyboard.IsBuiltin(name) ? (name.Contains("ACPI#") ? "笔记本内置键盘(ACPI)" : "内置键盘(无 VID)") : "接口?") + $"#{dev.ToInt64() & 0xFFFF:X}";
            // VID:PID 追加进 devShort:MI/COL 经常撞号,只看 MI_xx 分不清是哪块
            var vp = Regex.Match(name, "VID_([0-9A-F]{4})&PID_([0-9A-F]{4})");
            if (vp.Success) devShort[dev] += $" ({vp.Groups[1].Value}:{vp.Groups[2].Value})";
            // No device name yet. Nothing is cached, so the next key tries again, while devShort
            // already holds the label.
            if (name == "" && dev != IntPtr.Zero) return ""; // 暂时没名字 → 不缓存,稍后再认
            if (match.Count == 0 && BuiltinKeyboard.IsBuiltin(name))
            {
                // Built-in keyboard with no board configured: returns "" without caching.
                if (BuiltinKeyboard.BoardId is not { } builtin) return "";
                if (boards.TryGetValue(builtin, out Board? fixedBoard))
                { match = new() { fixedBoard }; KMLog.Write(builtin + " 认出按键来源:笔记本内置键盘 " + devShort[dev], "[按键]"); }
            }
            // 没候选,或只剩 1 块且不需按产品名认 → 直接登记
            if (match.Count <= 1 && match.FirstOrDefault()?.InputProduct == null)
            {
                string first = match.FirstOrDefault()?.Id ?? "";
                if (first != "" && StatBoard(first)) KMLog.Write(first + " 认出按键来源 " + devShort[dev], "[按键]");
                return boardOf[dev] = first;
            }
            // gen is captured while still under the lock. Any AddBoard or Wake that runs before
            // the background result arrives bumps boardGen, and the stale pick is dropped.
            gen = boardGen;
            // The "" placeholder makes later keys from this device return at the cache check
            // instead of starting another lookup, unless sourceRetry says a retry is due.
            boardOf[dev] = ""; // 先放着,等产品名回来再定
        }
        // 校准中:产品名能直接挑出来就当场定
        if (KeyboardRoute.Calibration != IntPtr.Zero)
        {
            string? product = RawInputProduct.Read(sourcePath, out var detail);
            string pick0 = KeyInputSource.SelectByProduct(match.Select(b => new KeyInputSource.Candidate(b.Id, b.Present, b.InputProduct)), product);
            if (pick0 != "")
            {
                lock (lk)
                {
                    if (gen == boardGen)
                    {
                        boardOf[dev] = pick0;
                        sourceRetry.Forget(dev);
                    }
                }
                KMLog.Write($"按键来源 {dev.ToInt64():X}:产品「{product}」({detail});校准中按产品名直接认出 → {pick0}", "[按键]");
                return pick0;
            }
        }
        // Product and Present queries can be slow, so they run off the Raw Input message thread.
        // This key is not claimed.
        Task.Run(() => // 撞号的要问产品名/Present,不能占 Raw Input 消息线程
        {
            var sw = Stopwatch.StartNew();
            string? product = RawInputProduct.Read(sourcePath, out var detail);
            if (KeyInputSource.GenericKeyboard(product) && pid is { } p)
            {
                if (match.Any(b => b.Id.StartsWith("langtu-t87", StringComparison.Ordinal)))
                {
                    // 通用产品名:改用同一物理设备的灯光接口的产品名
                    try
                    {
                        string? sib = LangtuT87.InputSiblingProduct(sourcePath, p);
                        if (sib != null) { product = sib; detail += "；同一物理设备的狼途灯光接口"; }
                    }
                    catch (Exception ex) { detail += $"；同物理设备查询失败 0x{ex.HResult:X8}"; }
                }
            }
            if (match.Any(b => b.Id == "g515-lightspeed"))
            {
                string? target = G813Link.G515ReceiverInputProduct(sourcePath);
                if (target != null) { product = target; detail += "；同一物理接收器的 G515 已验证槽"; }
            }
            // Hi75 与 K99 V2 同标记:按物理容器配对归属
            string? u2 = match.Any(b => b.Id == "leobog-hi75") && match.Any(b => b.Id == "k99v2")
                ? KeyInputSource.By010cPair(sourcePath) : null;
            // The Hi75/K99 V2 container pairing wins over product-name selection.
            string pick = u2 ?? KeyInputSource.Select(match.Select(b => new KeyInputSource.Candidate(b.Id, b.Present, b.InputProduct)), product);
            if (u2 != null) detail += "；Hi75/K99 V2 双板按物理容器+缓存型号归属";
            KMLog.Write($"按键来源 {dev.ToInt64():X}:产品「{product ?? "未知"}」({detail});候选 {string.Join("/", match.Select(b => b.Id))} → {(pick == "" ? "未确认(不绑定)" : pick)}", "[按键]");
            lock (lk)
            {
                if (gen == boardGen)
                {
                    boardOf[dev] = pick;
                    // Only an unconfirmed pick where some candidate checks the product name is
                    // scheduled for retry. Otherwise retry state is cleared.
                    if (pick == "" && match.Any(b => b.InputProduct != null)) sourceRetry.Unconfirmed(dev, Now.Seconds);
                    else sourceRetry.Forget(dev);
                }
            }
            if (sw.ElapsedMilliseconds > 200) KMLog.Write($"按键认键盘(撞号的 {string.Join("/", match.Select(b => b.Id))})问 Present 用了 {sw.ElapsedMilliseconds}ms(后台,不挡按键)→ {(pick == "" ? "都不是" : pick)}", "[卡顿]");
        });
        return ""; // 这一下先不认,等后台结果
    }

    /// <summary>Raw Input 扫描码 → HID usage;e0 = 扩展键(右 Ctrl/Alt、方向键、插入删除那坨等)。</summary>
    public static int UsageOf(int make, bool e0) => ScanToUsage(make, e0);
    private static int ScanToUsage(int make, bool e0)
    {
        // Scan code 0x38 (Alt) always goes through AltUsage, so the 0x38 entries in both tables
        // are never read.
        if (make == 0x38) return KeyInputSource.AltUsage(e0);
        return (e0 ? Extended : Plain).TryGetValue(make, out int u) ? u : 0;
    }
    private static readonly Dictionary<int, int> Plain = new() // 扫描码 1 起:标准键盘排
    {
        [0x01] = 0x29, [0x02] = 0x1E, [0x03] = 0x1F, [0x04] = 0x20, [0x05] = 0x21, [0x06] = 0x22, [0x07] = 0x23, [0x08] = 0x24, [0x09] = 0x25, [0x0A] = 0x26, [0x0B] = 0x27, [0x0C] = 0x2D, [0x0D] = 0x2E, [0x0E] = 0x2A, [0x0F] = 0x2B,
        [0x10] = 0x14, [0x11] = 0x1A, [0x12] = 0x08, [0x13] = 0x15, [0x14] = 0x17, [0x15] = 0x1C, [0x16] = 0x18, [0x17] = 0x0C, [0x18] = 0x12, [0x19] = 0x13, [0x1A] = 0x2F, [0x1B] = 0x30, [0x1C] = 0x28,
        [0x1D] = 0xE0, [0x1E] = 0x04, [0x1F] = 0x16, [0x20] = 0x07, [0x21] = 0x09, [0x22] = 0x0A, [0x23] = 0x0B, [0x24] = 0x0D, [0x25] = 0x0E, [0x26] = 0x0F, [0x27] = 0x33, [0x28] = 0x34, [0x29] = 0x35,
        [0x2A] = 0xE1, [0x2B] = 0x31, [0x2C] = 0x1D, [0x2D] = 0x1B, [0x2E] = 0x06, [0x2F] = 0x19, [0x30] = 0x05, [0x31] = 0x11, [0x32] = 0x10, [0x33] = 0x36, [0x34] = 0x37, [0x35] = 0x38,
        [0x36] = 0xE5, [0x37] = 0x55, [0x38] = 0xE2, [0x39] = 0x2C, [0x3A] = 0x39,
        [0x3B] = 0x3A, [0x3C] = 0x3B, [0x3D] = 0x3C, [0x3E] = 0x3D, [0x3F] = 0x3E, [0x40] = 0x3F, [0x41] = 0x40, [0x42] = 0x41, [0x43] = 0x42, [0x44] = 0x43, [0x45] = 0x53, [0x46] = 0x47, [0x47] = 0x5F, [0x48] = 0x60, [0x49] = 0x61, [0x4A] = 0x56,
        [0x4B] = 0x5C, [0x4C] = 0x5D, [0x4D] = 0x5E, [0x4E] = 0x57, [0x4F] = 0x59, [0x50] = 0x5A, [0x51] = 0x5B, [0x52] = 0x62, [0x53] = 0x63,
        [0x56] = 0x64, [0x57] = 0x44, [0x58] = 0x45,
        [0x70] = 0x88, [0x73] = 0x87, [0x79] = 0x8A, [0x7B] = 0x8B, [0x7D] = 0x89, [0xF1] = 0x91, [0xF2] = 0x90,
    };
    private static readonly Dictionary<int, int> Extended = new() // E0 前缀:小键盘 Enter、右 Ctrl/Alt、Ins/Del/Home/End/PgUp/PgDn、方向键、小键盘 /、Print Screen、左右 Win、菜单键
    {
        [0x1C] = 0x58, [0x1D] = 0xE4, [0x38] = 0xE6, [0x37] = 0x46, [0x35] = 0x54,
        [0x52] = 0x49, [0x53] = 0x4C, [0x47] = 0x4A, [0x4F] = 0x4D, [0x49] = 0x4B, [0x51] = 0x4E,
        [0x48] = 0x52, [0x50] = 0x51, [0x4B] = 0x50, [0x4D] = 0x4F,
        [0x5B] = 0xE3, [0x5C] = 0xE7, [0x5D] = 0x65,
    };

    /// <summary>
    /// Per-board counters. Down/Up count every event, while New/Rep/Stale break Down down further.
    /// </summary>
    private sealed class KStat
    {
        public int Down;
        public int New;
        public int Rep;
        public int Stale;
        public int Up;
        public int UpMiss;
        public int Unmapped;
        public int Quiet;
        public readonly Dictionary<string, int> Src = new();
    }

    /// <summary>
    /// These layouts must match the Win32 structs. nint fields follow pointer size.
    /// </summary>
    private struct RAWINPUTDEVICE
    {
        public ushort usUsagePage;
        public ushort usUsage;
        public int dwFlags;
        public nint hwndTarget;
    }

    private struct RAWINPUTHEADER
    {
        public int dwType;
        public int dwSize;
        public nint hDevice;
        public nint wParam;
    }

    private struct RAWKEYBOARD
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint ExtraInformation;
    }
}
