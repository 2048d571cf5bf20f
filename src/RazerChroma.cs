using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DeviceBattery;

/// <summary>
/// 雷蛇幻彩(Razer Chroma)服务管理。
///
/// 推灯效的时候按需暂停 Chroma SDK 相关的 Windows 服务,不推了再恢复。
/// 普通权限下通过 UAC 起一个特权助手来停/启服务;暂停记录落盘,崩溃后下次启动还能恢复。
/// </summary>
internal static class RazerChroma
{
    public const int Vid = 0x1532;

    public const string AutoKey = "razer.chromaAutoPause";
    public const string DeclineKey = "razer.chromaDeclined";
    const string HelperArg = "--razer-chroma-helper";

    static readonly string RecPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "razer-chroma-paused.json");

    static readonly string[] Exes = ["RzSDKServer.exe", "RzSDKService.exe", "RzChromaStreamServer.exe"];

    static readonly string[] Names =
    [
        "Razer Chroma SDK Server", "Razer Chroma SDK Service", "Razer Chroma Stream Server",
        "RzChromaSDKService", "RzSDKServer", "RzSDKService", "RzChromaStreamServer"
    ];

    static readonly Regex Deny = new(
        "Synapse|Central|Game ?Manager|GMS|Elevation|RzActionSvc|Haptic|Sensa|THX|Cortex|Update|AppEngine",
        RegexOptions.IgnoreCase);

    public sealed record Banner(Kind Kind, string[] Services);
    public enum Kind { Ask, Working, NeedAdmin, Failed, Restore, SdkActive, SdkDisabled }

    public enum Phase { Idle, Working, Paused, NeedAdmin, Failed }

    /// <summary>当前做到哪一步。横幅按它显示/消失,旋转图标也靠这个。</summary>
    public static Phase Now { get; private set; } = Phase.Idle;

    /// <summary>上一轮失败/没权限的说明,给「查看日志」和横幅看。</summary>
    public static string? Note { get; private set; }

    /// <summary>
    /// 上次暂停、启动时没能恢复的服务,等用户在横幅上处理。
    /// </summary>
    public static string[]? Pending { get; private set; }

    static readonly object gate = new();
    static readonly HashSet<string> live = new(StringComparer.OrdinalIgnoreCase);
    static readonly HashSet<string> manual = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Only the elevated path in this process adds to this list. Helper-stopped services live in
    /// the helper.
    /// </summary>
    static List<string> stopped = [];        // 我这一份已经停掉、还没恢复的服务
    static bool paused, uacDeclined;
    static bool uacAsk;                       // 这次要不要弹 UAC
    static Process? helper;                   // UAC 之后的特权助手
    static EventWaitHandle? evPause, evResume;// 跟助手约好的两个命令
    static System.Threading.Timer? watch;
    static int rearm;
    static readonly object watchLock = new();
    static int working;                       // Reconcile 再进来只记一笔,不并发
    static volatile bool dirty;
    static bool hooked;
    static bool helperMode;

    public static event Action? Changed;

    /// <summary>「推灯效时自动暂停」开关。</summary>
    public static bool Auto
    {
        get => Settings.Bool(AutoKey, false);
        set
        {
            Settings.Set(AutoKey, value);
            if (value)
            {
                Settings.Set(DeclineKey, false);
                Dismissed = false;
            }
            Log("开关「推灯效时自动暂停雷蛇幻彩」→ " + (value ? "开" : "关"));
            if (!value)
                lock (gate) manual.Clear();   // 关掉以后手动暂停也算放手
            Kick();
            Fire();
        }
    }

    public static bool Declined
    {
        get => Settings.Bool(DeclineKey, false);
        set => Settings.Set(DeclineKey, value);
    }

    public static bool IsPaused => paused;

    public static bool Dismissed;         // 这一次会话里,横幅别的那条不再弹了

    static void Fire()
    {
        // Handler exceptions are swallowed so a UI subscriber can't break the worker thread.
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>不改变任何状态,只让界面刷新一次(语言切了、改名字之类)。</summary>
    public static void Poke() => Fire();

    /// <summary>某个设备开始/停止推灯效。</summary>
    public static void Linked(string id, bool on)
    {
        lock (gate)
        {
            if (on)
            {
                // A duplicate "on" for the same id changes nothing and schedules no pass.
                if (!live.Add(id)) return;
            }
            else
            {
                // Both sets are cleared so that a device going off also ends its manual pause.
                bool lAct = live.Remove(id), lMan = manual.Remove(id);
                if (!lAct && !lMan) return;
            }
        }
        Hook();
        Kick();
    }

    /// <summary>横幅上的「暂停服务」按钮,还有预览命令。</summary>
    public static void PauseNow(string id)
    {
        // uacAsk lets the next Reconcile prompt for UAC even after a decline or during early boot.
        // Reconcile consumes it once.
        lock (gate) { manual.Add(id); uacAsk = true; }
        Dismissed = false;
        // 上次挂着的 NeedAdmin / Failed 提示先清掉,结果由这次操作重新给出。
        if (Now is Phase.NeedAdmin or Phase.Failed) Now = Phase.Idle;
        Hook();
        Kick();
        Fire();
    }

    /// <summary>
    /// 人按了横幅上的 ×:去掉手动暂停那一条,这次会话不再弹提示。
    /// </summary>
    public static void Dismiss(string id)
    {
        lock (gate) manual.Remove(id);
        Dismissed = true;
        if (Now is Phase.NeedAdmin or Phase.Failed) Now = Phase.Idle;
        Kick();
        Fire();
    }

    static void Hook()
    {
        // The ProcessExit handler is subscribed at most once.
        if (hooked) return;
        hooked = true;
        // 正常退出才来这一步。崩了/被强杀了就救不了,
        // 所以启动的时候那个自恢复(Startup)必须保留。
        AppDomain.CurrentDomain.ProcessExit += (_, __) => { try { OnExit(); } catch { } };
    }

    // 停/启服务可能要好几秒,放到后台线程做,不卡界面;正在做的时候再来只标记 dirty
    static void Kick()
    {
        dirty = true;
        // Only one worker runs at a time. A Kick that arrives during a pass only sets dirty, and
        // the loop makes one more pass for it. Three Linked calls during one Reconcile therefore
        // cause at most one extra pass.
        if (Interlocked.CompareExchange(ref working, 1, 0) != 0) return;
        _ = Task.Run(() =>
        {
            try
            {
                while (dirty)
                {
                    dirty = false;
                    Reconcile();
                }
            }
            catch (Exception ex)
            {
                Note = ex.ToString();
                Now = Phase.Failed;
                Log("暂停/恢复出错:" + Note);
                Fire();
            }
            finally
            {
                // 没走到结论就断了 —— 横幅不能一直挂着「处理中」。
                // 注意:「什么都不用做」的结论也是 Idle,别在这里把它打回失败。
                if (Now == Phase.Working) { Note = "操作未完成"; Now = Phase.Failed; Fire(); }
                // working is cleared before dirty is checked again. A Kick that lands between the
                // loop's last check and this reset then either wins the exchange itself or is
                // picked up here, so no request is lost.
                Volatile.Write(ref working, 0);
                if (dirty) Kick();
            }
        });
    }

    // ---------------------------------------------------------------- 状态机

    static void Reconcile()
    {
        bool want, ask;
        lock (gate)
        {
            // Any manual pause keeps services paused regardless of Auto. Devices that are pushing
            // lighting count only while Auto is on.
            want = manual.Count > 0 || (Auto && live.Count > 0);
            ask = uacAsk; uacAsk = false;   // 这次是不是点了按钮的那种情况(点了就弹,不假装没有)
        }
        if (want && !paused) { Pause(ask); return; }

        if (!want)
        {
            // Resume also runs when paused is already false but services remain stopped or a
            // helper is alive, for example after a pause that stopped some services and then
            // failed.
            if (paused || stopped.Count > 0 || HelperAlive()) { Resume(); return; }
        }

        if (!want && Now is Phase.Failed or Phase.NeedAdmin)
        { Now = Phase.Idle; Fire(); }   // 不需要暂停了,上次的结局不用再挂着
    }

    /// <summary>开机自启(--background 且不是 --restart)后的头两分钟:这时候不自动弹 UAC。</summary>
    static bool EarlyBoot()
    {
        string[] a = Environment.GetCommandLineArgs();
        if (!a.Contains("--background") || a.Contains("--restart")) return false;
        try
        {
            using Process me = Process.GetCurrentProcess();
            return (DateTime.Now - me.StartTime)
                .TotalSeconds < 120;
        }
        catch { return false; }
    }

    static void Pause(bool userAsked)
    {
        string[] running = Running();
        if (running.Length == 0)
        {
            // 没有在跑的,但要跟 SCM 确认都真的停着;确认不了就算失败。
            string[] notOff = Installed().Where(n => State(n) != 1).ToArray();   // 1 = SERVICE_STOPPED
            paused = notOff.Length == 0;
            Now = paused ? Phase.Paused : Phase.Failed;
            Note = paused ? null : "无法确认服务停止:" + string.Join("、", notOff);
            if (paused && stopped.Count > 0) StartWatch();
            Log(paused ? "没有在运行的 Chroma 服务,不用停" : Note!);
            Fire();
            return;
        }

        Now = Phase.Working;
        Fire();
        Log($"准备暂停:{string.Join("、", running)}({(userAsked ? "用户点了暂停" : "自动暂停")},{(Admin.IsElevated ? "管理员" : "普通权限")})");

        if (Admin.IsElevated)
        {
            // 先落盘再停 —— 要是停到一半被外力砍掉(任务管理器/蓝屏),启动的时候还能接着恢复
            WriteRec(new Rec
            {
                owner = Environment.ProcessId,
                paused = true,
                services = stopped.Concat(running).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
            });
            bool denied;
            string? why;
            foreach (var name in StopRunning(out denied, out why))
                if (!stopped.Contains(name, StringComparer.OrdinalIgnoreCase)) stopped.Add(name);

            var uncertain = Installed().Where(n => State(n) != 1).ToArray();
            // Paused requires no denial, no stop error, and every installed service confirmed
            // stopped.
            paused = !denied && why == null && uncertain.Length == 0;

            // The record is rewritten with only the services actually stopped. If none were
            // stopped it is deleted, so Startup never starts services this process didn't stop.
            if (stopped.Count > 0) WriteRec(new Rec { owner = Environment.ProcessId, paused = true, services = stopped.ToArray() });
            else DeleteRec();

            if (paused) StartWatch();
            Now = paused ? Phase.Paused : Phase.Failed;
            Note = why ?? (uncertain.Length > 0 ? "未确认停止:" + string.Join("、", uncertain) : null);
            Fire();
            return;
        }

        // 普通权限:交给 UAC 提权后的助手去停。
        if (!HelperAlive())
        {
            // A button press bypasses both the earlier decline and the early-boot quiet period.
            if (!userAsked && (uacDeclined || EarlyBoot()))
            {
                // 点过「否」了就不再自动弹了(非用户手动操作反复弹屏很影响)
                Now = Phase.NeedAdmin; Note = null;
                Log(uacDeclined ? "需要管理员权限(本次会话已经点过「否」,不再自动问)" : "需要管理员权限(开机自启头两分钟不弹权限确认)");
                Fire();
                return;
            }
            if (!LaunchHelper())
            {
                // Any launch failure sets this, including a timeout or a helper exit, not only the
                // "No" click. After that, automatic pauses report NeedAdmin instead of prompting.
                uacDeclined = true;
                Now = Phase.NeedAdmin; Note = null;   // 这是反复问也改变不了的结论,不挂「失败」
                Fire();
                return;
            }
        }

        Rec? back = Ask(evPause!, wantPaused: true);
        if (back is null) { Now = Phase.Failed; Note = "helper"; Log("助手没有回应"); Fire(); return; }

        paused = back.paused && back.error == null;
        Note = back.error;
        Now = paused ? Phase.Paused : Phase.Failed;
        Log(paused ? $"已暂停(助手停了 {back.services.Length} 个:{string.Join("、", back.services)})" : "助手暂停失败:" + Note);
        if (paused) WatchHelper();
        Fire();
    }

    /// <summary>恢复停掉的服务:自己停的自己启动,助手停的让助手启动。</summary>
    static void Resume()
    {
        Now = Phase.Working;
        Fire();
        // helper being null means this process stopped the services itself on the elevated path.
        // Otherwise the helper owns them and must start them.
        if (helper is null)
        {
            StopWatch();
            var left = StartAll(stopped);
            stopped = left;
            paused = false;
            if (left.Count == 0) DeleteRec(); else WriteRec(new Rec { owner = Environment.ProcessId, paused = true, services = left.ToArray() });
            Now = left.Count == 0 ? Phase.Idle : Phase.Failed; Note = left.Count == 0 ? null : "恢复失败:" + string.Join("、", left);
            Fire(); return;
        }

        var back = HelperAlive() ? Ask(evResume!, wantPaused: false) : null;
        paused = false;
        Now = Phase.Idle;
        if (back is null || back.error != null) { Now = Phase.Failed; Note = back?.error ?? "助手恢复没有回应"; }
        Log(Now == Phase.Idle ? "已恢复(助手重新启动了服务)" : "恢复失败:" + Note);
        Fire();
    }

    /// <summary>Peldera 正常退出:把停掉的服务接着启动,别让它「下次开机再说」。</summary>
    static void OnExit()
    {
        // With a helper, the helper sees Peldera exit through the process handle and restarts
        // services itself. If some fail to start here, the record stays for Startup to retry.
        if (helper is not null || stopped.Count == 0) return;
        StopWatch();
        var left = StartAll(stopped);
        if (left.Count == 0) DeleteRec();
        paused = false;
    }

    // ---------------------------------------------------------------- 守着别被别人拉起来

    static void StartWatch()
    {
        rearm = 0;
        // The timer is created once and fires every 5 seconds. rearm is reset on each pause, so
        // the 30-restop limit applies per pause.
        watch ??= new System.Threading.Timer(_ =>
        {
            lock (watchLock)   // 跟 StopWatch 互斥
            {
                // The helper path runs its own watch loop inside the helper.
                if (!paused || helper is not null) return;
                foreach (var n in stopped.ToArray())
                {
                    int st = State(n);
                    if (st is not (2 or 4)) continue;   // SERVICE_RUNNING / SERVICE_START_PENDING
                    string? err = null;
                    if (rearm >= 30) err = "服务 " + n + " 一直被重新启动(已再停 30 次)";
                    else
                    {
                        rearm++;
                        Log($"服务 {n} 又被启动了,再停一次(第 {rearm} 次)");
                        int e = Stop(n, 4000);
                        if (e != 0) err = $"服务 {n} 被重新启动后再停失败(错误 {e})";
                    }
                    // After an error, paused is false, so later ticks return early until the next
                    // pause.
                    if (err is not null) { paused = false; Now = Phase.Failed; Note = err; Log(err); Fire(); return; }
                }
            }
        }, null, 5000, 5000);
    }
    static void StopWatch()
    {
        lock (watchLock)       // 同上,防关掉瞬间被定时器反杀
        {
            try { watch?.Dispose(); } catch { }
            watch = null;
        }
    }

    /// <summary>盯着助手写回的记录:暂停期间它报了错就转成失败。</summary>
    static void WatchHelper()
    {
        helperWatch ??= new System.Threading.Timer(_ =>
        {
            if (!paused || helper is null) return;
            var r = ReadRec();
            // Only errors from the record for this pid count, and only while the state is still
            // Paused.
            if (r is null || r.owner != Environment.ProcessId || r.error is null || Now != Phase.Paused) return;
            paused = false;
            Now = Phase.Failed; Note = r.error;
            Log("助手看门狗:" + r.error);
            Fire();
        }, null, 5000, 5000);
    }
    static System.Threading.Timer? helperWatch;

    static bool HelperAlive()
    {
        try { return helper is not null && !helper.HasExited; }
        catch { return helper is not null; }   // 访问抛了就按还活着算,别因为读不到退出态就擅自切回普通路径
    }

    // ---------------------------------------------------------------- 助手(管理员权限路线)

    static bool LaunchHelper()
    {
        try
        {
            // 两个事件按 Peldera 的 pid 起名,两个 Peldera 同时在跑时不会串到别人的助手那里
            string n = $@"Local\Peldera.RzChroma.{Environment.ProcessId}";
            evPause ??= new EventWaitHandle(false, EventResetMode.AutoReset, n + ".Pause");
            evResume ??= new EventWaitHandle(false, EventResetMode.AutoReset, n + ".Resume");

            Log("普通权限:请求管理员权限开暂停助手(UAC)");
            // Verb=runas 需要 ShellExecute;Peldera 的 pid 和记录路径走命令行参数
            helper = Process.Start(new ProcessStartInfo(System.Windows.Forms.Application.ExecutablePath, $"{HelperArg} {Environment.ProcessId} \"{RecPath}\"")
            { UseShellExecute = true, Verb = "runas" });
            if (helper is null) return false;

            // 等助手写下报到记录才算启动成功
            var until = Environment.TickCount64 + 20000;
            while (Environment.TickCount64 < until)
            {
                var r = ReadRec();
                // Check-in means a record whose owner is this pid and whose helper is the launched
                // pid. Polling every 200 ms for 20 seconds gives about 100 reads.
                if (r is not null && r.owner == Environment.ProcessId && r.helper == helper.Id) return true;
                if (helper.HasExited) break;
                Thread.Sleep(200);
            }
            Log("助手没有报到(20 秒超时或已退出)");
            return false;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            Log(ex.NativeErrorCode == 1223 ? "用户在权限确认里点了「否」" : $"启动助手失败:Win32 {ex.NativeErrorCode} {ex.Message}");
            helper = null;
            return false;
        }
        catch (Exception ex)
        {
            Log("开助手失败:" + ex.Message);
            helper = null;
            return false;
        }
    }

    /// <summary>给助手发命令,等它写回新的记录。null = 助手没有回应。</summary>
    static Rec? Ask(EventWaitHandle ev, bool wantPaused)
    {
        // The sequence number is read before the event is set, so an older record that already has
        // the wanted state can't pass as the reply. The helper raises seq once per command, so if
        // seq is 3 here, only a record with seq 4 or more is accepted.
        int seqBefore = ReadRec()?.seq ?? 0;
        if (ev is null) { Log("命令事件不存在"); return null; }
        ev.Set();

        var until = Environment.TickCount64 + 60000;
        while (Environment.TickCount64 < until)
        {
            var r = ReadRec();
            // 要是这个助手写的新记录,且达到了想要的状态或者报了错
            if (r is not null && r.owner == Environment.ProcessId && r.helper == helper?.Id
                && r.seq > seqBefore && (r.paused == wantPaused || r.error is not null))
                return r;
            if (!HelperAlive()) return null;          // 死了就别死等了
            Thread.Sleep(200);
        }
        Log($"助手命令超时(60 秒,paused={wantPaused},seq={seqBefore})");
        return null;
    }

    /// <summary>启动时看一眼上次暂停的记录:停它的进程都不在了就试着把服务启动回来,起不来的留给横幅。</summary>
    public static void Startup()
    {
        _ = Task.Run(() =>
        {
            var r = ReadRec();
            if (r is null || !r.paused || r.services.Length == 0)
            {
                // A record that isn't paused holds nothing to restore and is removed.
                if (r is { paused: false }) DeleteRec();
                return;
            }
            // If the owner or the helper is still running under the same executable name, that
            // instance still owns the services, so they are left alone.
            if (Alive(r.owner) || Alive(r.helper)) return;
            Log($"上次暂停的服务没恢复(停的进程 {r.owner} 已不在,{r.at}):{string.Join("、", r.services)},试着重新启动");
            var left = StartAll(r.services);
            if (left.Count == 0)
            {
                DeleteRec();
                Log("上次暂停的服务已恢复");
                return;
            }
            Pending = left.ToArray();
            Fire();
        });
    }

    /// <summary>横幅上的「恢复」:再试着启动一次,普通权限下不行就开助手去恢复。</summary>
    public static void RestorePending()
    {
        _ = Task.Run(() =>
        {
            var p = Pending;
            if (p is null) return;
            if (StartAll(p).Count == 0)
            {
                DeleteRec();
                Pending = null;
                Fire();
                return;
            }
            if (!Admin.IsElevated && !HelperAlive() && LaunchHelper())
            {
                // Pending is cleared as soon as the helper checks in. The helper's first step
                // restarts leftover services whose owner and helper are both gone.
                Pending = null;
                Fire();
                return;
            }
            Fire();
        });
    }

    /// <summary>横幅上的「不恢复」。</summary>
    public static void ForgetPending()
    {
        Pending = null;
        DeleteRec();
        Log("用户选择不恢复上次暂停的服务");
        Fire();
    }

    /// <summary>命令行是不是助手模式。</summary>
    public static bool IsHelperArgs(string[] a) => a.Contains(HelperArg);

    /// <summary>
    /// 助手主循环(管理员权限)。先恢复上次遗留的服务 → 写报到记录 →
    /// 循环等 Peldera 发「暂停/恢复」命令 → Peldera 退出就把服务起回来。
    /// </summary>
    public static void HelperMain(string[] a)
    {
        helperMode = true;
        int i = Array.IndexOf(a, HelperArg);
        // The expected arguments are the flag, then the parent pid, then the record path. Two
        // values must follow the flag.
        if (i < 0 || i + 2 >= a.Length || !int.TryParse(a[i + 1], out int parent)) return;
        string rec = a[i + 2];   // 只接受约定的记录文件名
        // Only this file name is accepted, so the elevated process writes and deletes nothing
        // else.
        if (!string.Equals(Path.GetFileName(rec), "razer-chroma-paused.json", StringComparison.OrdinalIgnoreCase)) return;

        // 上次暂停后停它的进程和助手都不在了:先把那次停掉的服务起回来
        var back = ReadRec(rec);
        // A record owned by the current parent is not a leftover. Only records whose owner and
        // helper are both gone get their services started here.
        if (back is { paused: true, services.Length: > 0 } && back.owner != parent
            && !Alive(back.owner) && !Alive(back.helper))
        {
            Log("助手启动:先恢复上次没恢复的 " + string.Join("、", back.services));
            StartAll(back.services);
        }

        Process pp;
        try { pp = Process.GetProcessById(parent); }
        catch { Log("Peldera 已经不在,助手退出"); DeleteRec(rec); return; }

        EventWaitHandle ev1, ev2;
        try
        {
            var name = $@"Local\Peldera.RzChroma.{parent}";
            ev1 = EventWaitHandle.OpenExisting(name + ".Pause");
            ev2 = EventWaitHandle.OpenExisting(name + ".Resume");
        }
        catch (Exception ex) { Log("打不开 Peldera 的命令事件:" + ex.Message); return; }
        // This wraps the parent's process handle as a wait handle, which becomes signalled when
        // Peldera exits. ownsHandle is false, so disposing it does not close the handle that pp
        // holds.
        using var alive = new ManualResetEvent(false) { SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(pp.Handle, false) };

        // seq continues from the previous record so that the parent's seqBefore comparison keeps
        // counting upward.
        int seq = (back?.seq ?? 0) + 1;
        var mine = new List<string>();
        bool on = false;
        int rearm = 0;
        string? error = null;
        void save() => WriteRec(new Rec { owner = parent, helper = Environment.ProcessId, paused = on, services = mine.ToArray(), seq = seq, error = error }, rec);
        save();
        Log($"助手已就绪(Peldera pid {parent})");

        while (true)
        {
            // While paused, the wait times out every 5 seconds to check whether services were
            // restarted. When idle, the 60-second timeout only loops again.
            int hit = WaitHandle.WaitAny([alive, ev1, ev2], on ? 5000 : 60000);
            if (hit == 0)
            {
                // If nothing was paused, mine is empty and the record is deleted. Services that
                // fail to start are kept in the record with an error.
                if (on) { Log("Peldera 已退出,恢复服务"); mine = StartAll(mine); }
                if (mine.Count == 0) { DeleteRec(rec); return; }
                error = "退出恢复失败";
                save();
                return;
            }

            if (hit == 1)
            {
                bool denied;
                foreach (var s in StopRunning(out denied, out error))
                    if (!mine.Contains(s, StringComparer.OrdinalIgnoreCase)) mine.Add(s);

                var left = Installed().Where(n => State(n) != 1).ToArray();
                bool ok = !denied && error == null && left.Length == 0;
                // on stays true when anything was stopped, even if the pause as a whole failed. A
                // later resume then restarts those services, and the 5-second loop keeps them
                // down.
                on = ok || mine.Count > 0;
                if (!ok && error == null) error = "未确认停止:" + string.Join("、", left);
                rearm = 0;
                seq++;
                save(); Log(ok ? "暂停命令完成" : "暂停命令失败:" + error);
            }
            else if (hit == 2)
            {
                var left = StartAll(mine);
                mine = left; on = left.Count > 0;
                error = on ? "恢复失败:" + string.Join("、", left) : null;
                seq++;
                save();
            }
            else if (on)
            {
                foreach (var s in mine.ToArray())
                {
                    int st = State(s);
                    if (st is not (2 or 4)) continue;
                    if (error != null) continue;
                    if (rearm >= 30)
                        error = "服务 " + s + " 一直被重新启动(已再停 30 次)";
                    else
                    {
                        rearm++;
                        Log($"服务 {s} 又被启动了,再停一次(第 {rearm} 次)");
                        int e = Stop(s, 4000);
                        if (e != 0) error = $"服务 {s} 被重新启动后再停失败(错误 {e})";
                    }
                    if (error != null) { seq++; save(); Log(error); }
                }
            }
        }
    }

    static Rec? ReadRec(string? path = null)
    {
        try { return JsonSerializer.Deserialize<Rec>(File.ReadAllText(path ?? RecPath)); }
        catch { return null; }
    }

    static void WriteRec(Rec r, string? path = null)
    {
        path ??= RecPath;
        try
        {
            r.at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temporary file and then moving it means readers never see half-written
            // JSON. ReadRec returns null on any failure anyway.
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(r));
            File.Move(path + ".tmp", path, overwrite: true);   // 写到一半的 JSON 读回来会是 null
        }
        catch { }
    }
    static void DeleteRec(string? path = null) { try { File.Delete(path ?? RecPath); } catch { } }

    /// <summary>这个 pid 是不是还活着的 Peldera 进程(pid 被别的程序复用了不算)。</summary>
    static bool Alive(int pid)
    {
        if (pid <= 0) return false;
        try
        {
            using var p = Process.GetProcessById(pid);
            using var me = Process.GetCurrentProcess();
            // A pid reused by another program is rejected by comparing process names with this
            // executable.
            if (!string.Equals(p.ProcessName, me.ProcessName, StringComparison.OrdinalIgnoreCase)) return false;
            // HasExited can throw for a process this one can't query, such as an elevated helper.
            // It is then treated as alive.
            try { return !p.HasExited; }
            catch { return true; }
        }
        catch { return false; }
    }

    /// <summary>追加到灯效日志。</summary>
    static void Log(string s)
    {
        try
        {
            string f = Path.GetDirectoryName(RecPath)!;
            Directory.CreateDirectory(f);
            File.AppendAllText(Path.Combine(f, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [雷蛇幻彩{(helperMode ? "·助手" : "")}] {s}\n");
        }
        catch { }
    }

    // ---------------------------------------------------------------- 扫描

    /// <summary>从服务的 ImagePath 取出可执行文件名;拿不到回空。</summary>
    static string ExeOf(string? img)
    {
        if (string.IsNullOrWhiteSpace(img)) return "";
        img = img.Trim();
        string? path;
        if (img.StartsWith('"'))
        {
            var quoted = img[1..];
            // A quoted path is the text up to the closing quote. Any arguments after it are
            // dropped.
            path = quoted.Split('"')[0];
        }
        else
        {
            int q = img.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // For example, C:\x\RzSDKService.exe -k becomes C:\x\RzSDKService.exe.
            path = q < 0 ? img : img[..(q + 4)];     // 没引号的路径后面可能跟参数,截到扩展名
        }

        try { return Path.GetFileName(path!)!; } catch { return ""; }
    }

    /// <summary>只认 Chroma SDK 本身:雷蛇 Synapse 那一家的其他服务(装 Synapse 的时候一起装进来的)一律不算。</summary>
    public static bool IsChroma(string? name, string? disp, string? img)
    {
        var exe = ExeOf(img);
        // Deny wins over both the executable list and the name list.
        if (Deny.IsMatch(name ?? "") || Deny.IsMatch(disp ?? "") || Deny.IsMatch(exe)) return false;
        if (Exes.Contains(exe, StringComparer.OrdinalIgnoreCase)) return true;
        foreach (var v in (ReadOnlySpan<string?>)[name, disp])
        {
            if (string.IsNullOrEmpty(v)) continue;
            if (Names.Contains(v!, StringComparer.OrdinalIgnoreCase)
                || v!.StartsWith("Razer Chroma SDK", StringComparison.OrdinalIgnoreCase)
                || v!.StartsWith("Razer Chroma Stream", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>停的顺序:Stream 先,然后 Service,其余最后;恢复时倒过来。</summary>
    static int Order(string n) => n.Contains("Stream", StringComparison.OrdinalIgnoreCase)
        ? 0 : n.Contains("Service", StringComparison.OrdinalIgnoreCase) ? 1 : 2;

    static string[]? installed;
    static DateTime installedAt = DateTime.MinValue;

    public static string[] Installed()
    {
        // 30 秒内直接用上次扫描的结果
        if (installed is { } && (DateTime.UtcNow - installedAt).TotalSeconds < 30) return installed;
        var hit = new List<string>();
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
            foreach (var n in k?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                // 名字不像雷蛇的,再看可执行文件名在不在清单里
                if (!n.Contains("Rz", StringComparison.OrdinalIgnoreCase)
                    && !n.Contains("Razer", StringComparison.OrdinalIgnoreCase)
                    && !n.Contains("Chroma", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        using var probe = k!.OpenSubKey(n);
                        if (!Exes.Contains(ExeOf(probe?.GetValue("ImagePath") as string), StringComparer.OrdinalIgnoreCase))
                            continue;
                    }
                    catch { continue; }
                }
                try
                {
                    using var sub = k!.OpenSubKey(n);
                    // A service with no Type value is not skipped by this check.
                    if (sub?.GetValue("Type") is int t && (t & 0x30) == 0) continue;      // 不是 Win32 服务(驱动之类)的不动
                    if (IsChroma(n, sub?.GetValue("DisplayName") as string, sub?.GetValue("ImagePath") as string)) hit.Add(n);
                }
                catch { }
            }
        }
        catch { }
        installedAt = DateTime.UtcNow;
        // The sort key is Order: Stream 0, Service 1, everything else 2.
        return installed = hit.OrderBy(Order).ToArray();
    }

    /// <summary>现在在跑(或正在启动)的。</summary>
    public static string[] Running() => Installed().Where(n => State(n) is 2 or 4).ToArray();   // SERVICE_RUNNING / SERVICE_START_PENDING

    // ---------------------------------------------------------------- Win32 服务控制

    /// <summary>直接调 SCM,不用 ServiceController。</summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern nint OpenSCManagerW(string? machine, string? db, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern nint OpenServiceW(nint scm, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool QueryServiceStatus(nint svc, out SvcStatus st);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool ControlService(nint svc, uint ctl, out SvcStatus st);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool StartServiceW(nint svc, uint argc, nint argv);
    [DllImport("advapi32.dll")] static extern bool CloseServiceHandle(nint h);

    const uint CONNECT = 1, QUERY = 4, START = 16, STOP = 32;

    [StructLayout(LayoutKind.Sequential)]
    struct SvcStatus { public uint Type, State, Accepted, ExitCode, SvcExitCode, CheckPoint, WaitHint; }

    static int State(string name)
    {
        var scm = OpenSCManagerW(null, null, CONNECT);
        var svc = nint.Zero;
        try
        {
            if (scm == nint.Zero) return 0;
            svc = OpenServiceW(scm, name, QUERY);
            return svc != nint.Zero && QueryServiceStatus(svc, out var st) ? (int)st.State : 0;
        }
        finally { if (svc != nint.Zero) CloseServiceHandle(svc); if (scm != nint.Zero) CloseServiceHandle(scm); }
    }

    /// <returns>0 停了(或本来就停着);非 0 = Win32 错误码</returns>
    static int Stop(string name, int waitMs = 8000)
    {
        var scm = OpenSCManagerW(null, null, CONNECT);
        var svc = nint.Zero;
        try
        {
            if (scm == nint.Zero) return Marshal.GetLastWin32Error();
            svc = OpenServiceW(scm, name, STOP | QUERY);
            if (svc == nint.Zero) return Marshal.GetLastWin32Error();

            if (!ControlService(svc, 0x00000001, out var st))
            {
                int err = Marshal.GetLastWin32Error();
                if (err != 1062) return err;            // 1062:本来就是停着的
            }

            var until = Environment.TickCount64 + waitMs;
            while (QueryServiceStatus(svc, out st) && st.State != 0x00000001 && Environment.TickCount64 < until)
                Thread.Sleep(200);

            // If the stop isn't confirmed within waitMs, a fixed nonzero code is returned even
            // though the stop request was accepted.
            return QueryServiceStatus(svc, out st) && st.State == 0x00000001 ? 0 : 0x41D;
        }
        finally { if (svc != nint.Zero) CloseServiceHandle(svc); if (scm != nint.Zero) CloseServiceHandle(scm); }
    }

    /// <returns>0 开了(或本来就在跑);非 0 = Win32 错误码</returns>
    static int Start(string name)
    {
        var scm = OpenSCManagerW(null, null, CONNECT);
        var svc = nint.Zero;
        try
        {
            if (scm == nint.Zero) return Marshal.GetLastWin32Error();
            svc = OpenServiceW(scm, name, START | QUERY);
            if (svc == nint.Zero) return Marshal.GetLastWin32Error();

            if (StartServiceW(svc, 0, 0)) return 0;
            int err = Marshal.GetLastWin32Error();
            return err == 0x420 ? 0 : err;               // 1056:已经在跑了,成功
        }
        finally { if (svc != nint.Zero) CloseServiceHandle(svc); if (scm != nint.Zero) CloseServiceHandle(scm); }
    }

    /// <summary>最多三轮地停正在跑的服务。没权限的记下来不再试,三轮都停不掉的记成错误。</summary>
    static List<string> StopRunning(out bool denied, out string? err)
    {
        denied = false;
        err = null;
        var todo = Running().ToList();
        var did = new List<string>();
        // The 45-second budget is shared across all rounds. With each stop capped at 8 seconds,
        // three slow services over three rounds would need 72 seconds, and the budget cuts that
        // short.
        var until = Environment.TickCount64 + 45000;   // 三轮总共最多 45 秒
        for (int i = 0; i < 3 && todo.Count > 0; i++)
        {
            foreach (var n in todo.ToArray())
            {
                int left = (int)Math.Max(0, until - Environment.TickCount64);
                // Once the budget runs out, the remaining services fail with the same nonzero code
                // without the SCM being called.
                int e = left > 0 ? Stop(n, Math.Min(8000, left)) : 0x41D;
                // Access denied (5) is removed and not retried. Other errors are retried, and only
                // a third-round failure is recorded. err keeps only the last such failure.
                if (e == 0) { did.Add(n); todo.Remove(n); Log("已停止服务 " + n); }
                else if (e == 5) { denied = true; todo.Remove(n); Log("停止服务 " + n + ":没有权限"); }
                else if (i == 2) { err = $"{n}({e})"; Log($"停止服务 {n} 失败:错误 {e}"); }
            }
            if (todo.Count > 0) Thread.Sleep(500);
        }
        if (denied) err = string.Join("; ", new[] { err, "停止服务被拒绝(5)" }.Where(x => x != null));
        return did;
    }

    static List<string> StartAll(IEnumerable<string> names)
    {
        var left = new List<string>();
        // Services are started in reverse of the stop order: everything else first, then Service,
        // then Stream.
        foreach (var n in names.OrderByDescending(Order))
        {
            int e = Start(n);
            Log(e == 0 ? "已重新启动服务 " + n : $"重新启动服务 {n} 失败:错误 {e}");
            if (e != 0) left.Add(n);
        }
        return left;
    }

    // ---------------------------------------------------------------- 横幅应按需显示

    /// <summary>
    /// 要显示哪种横幅,优先级由高到低:
    ///   1) 上次没恢复的服务(Pending):恢复横幅
    ///   2) 正在处理:「处理中」
    ///   3) 需要管理员权限 / 失败(没被关掉的话)
    ///   4) 没暂停、没开自动:SDK 方式已接管或被拒绝的说明
    ///   5) 服务在跑 + 没开自动 + 没拒绝过:问要不要暂停
    /// </summary>
    public static Banner? BannerFor(bool razerBoard)
    {
        var p = Pending;
        // Pending is shown even when the board isn't Razer's.
        if (p is { Length: > 0 }) return new(Kind.Restore, p);   // 上次没恢复好,点「我来恢复」
        if (!razerBoard) return null;                   // 这块板子不姓雷蛇:别的都不相干
        if (Now == Phase.Working) return new(Kind.Working, []);       // 正在操作 → 亮个「处理中」
        if (!Dismissed && Now == Phase.NeedAdmin) return new(Kind.NeedAdmin, []);
        if (!Dismissed && Now == Phase.Failed) return new(Kind.Failed, []);
        if (!paused && !Auto)
        {
            if (RazerSdk.Active)
            {
                if (!RazerSdk.InfoDismissed) return new(Kind.SdkActive, []);
                return null;
            }
            if (RazerSdk.Refused && !Dismissed) return new(Kind.SdkDisabled, []);
        }
        // The Ask banner appears only when nothing is paused, Auto is off and the user hasn't
        // declined.
        if (paused || Auto || Declined) return null;
        string[] r = Running();
        if (r.Length > 0) return new(Kind.Ask, r);
        return null;
    }

    /// <summary>设备配置页/内部设置要不要有这一行(没开、机子上也没装,干啥都不出现)。</summary>
    public static bool ShowSetting => Auto || Installed().Length > 0;

    /// <summary>设置页这一行的状态说明;null = 没什么要说的。</summary>
    public static string? StatusText()
    {
        if (Pending is { Length: > 0 }) return L10n.L("上次暂停的雷蛇幻彩服务还没恢复");
        return Now switch
        {
            Phase.Working => L10n.L("正在处理…"),
            Phase.Paused => L10n.L("已暂停雷蛇幻彩，停止灯效时自动恢复"),
            Phase.NeedAdmin => L10n.L("需要管理员权限"),
            Phase.Failed => L10n.L("没能暂停雷蛇幻彩"),
            _ => RazerSdk.Active ? L10n.L("检测到雷蛇 Synapse，已通过 Chroma 接管灯光")
                : Installed().Length == 0 ? L10n.L("没有检测到 Razer Chroma 服务") : null
        };
    }

    sealed class Rec
    {
        public int owner { get; set; }
        public int helper { get; set; }
        public bool paused { get; set; }
        public string? error { get; set; }
        public int seq { get; set; }
        public string? at { get; set; }
        public string[] services { get; set; } = [];
    }
}
