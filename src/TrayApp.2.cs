/*
 * Runs the tray side of the app as a WinForms application context. The constructor wires up the
 * boards, key hooks, updater, power, session and hot-plug events, and a set of delayed startup
 * retries, and it routes every callback through the captured UI context. Refresh is the central
 * step: one background task checks which boards are plugged in and resumes their last effect, and
 * another reads wireless battery level, which UpdateIcon draws into the tray icon. SleepSuspend
 * and SleepResume share the sysAsleep flag, which also turns Refresh into a no-op. BuildMenu
 * rebuilds the context menu from the latest scan each time it opens.
 */
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using HidSharp;
using NAudio.CoreAudioApi;

namespace DeviceBattery;

/// <summary>托盘 + 弹出面板</summary>
internal sealed class TrayApp : ApplicationContext
{
    /// <summary>
    /// The tooltip text set here is replaced by UpdateIcon on its first call, which the constructor
    /// makes straight away.
    /// </summary>
    private readonly NotifyIcon tray = new() { Visible = true, Text = "Peldera" };
    /// <summary>
    /// Always boards[0]. When the battery receiver is not the alternative one, its Id is the device
    /// whose key idleness decides whether Refresh may read the battery.
    /// </summary>
    private readonly Lights lights;       // 第一块（事件/热插拔默认针对它）
    private readonly Lights[] boards;     // 全部键盘的灯效对象
    private readonly Speaker speaker;
    /// <summary>
    /// Form caches keyed by board. A form is created on the first open and then reused; a failing
    /// web form is removed in OpenLights(l).
    /// </summary>
    private readonly Dictionary<Lights, LightsForm> lightsForms = new();
    private readonly Dictionary<Lights, LightsWebForm> webForms = new();
    private SpeakerForm? speakerForm;
    private string batteryName = "K99 V3";
    /// <summary>
    /// Null means no battery value is currently shown; pct is a percentage and chr means charging.
    /// </summary>
    private (int pct, bool chr)? battery;
    /// <summary>
    /// Local time of the last successful battery read, used by Ago and by the one-day expiry in
    /// Refresh.
    /// </summary>
    private DateTime batteryAt;
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 120_000 };   // 2 分钟
    private readonly System.Windows.Forms.Timer adminWatch = new() { Interval = 3_000 };
    /// <summary>
    /// Its Tick handler is attached lazily by DeviceChanged, which uses Tag as a marker that this
    /// has been done.
    /// </summary>
    private readonly System.Windows.Forms.Timer devDebounce = new() { Interval = 1500 };
    /// <summary>
    /// True while a background battery read is running, so a second Refresh does not start another
    /// one.
    /// </summary>
    private bool scanning;
    private bool adminHinted;   // 这一次运行里只提示过一次：游戏在管理员里、自己没管理员
    /// <summary>
    /// Every background callback posts back through this context before it touches forms, the tray
    /// or shared fields.
    /// </summary>
    private readonly SynchronizationContext ui;

    public TrayApp()
    {
        // If the constructor runs before any WinForms context is installed, a new one is created
        // so Post and Send still reach this thread.
        ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        Instance = this;   // 其他窗口（灯效页）弹出来时用它当父窗口：关于窗不再被灯效窗盖住
        UpdateIcon();
        BootTrace.Mark("托盘图标已显示");
        KeyInput.Start();   // 全局键盘钩子常驻
        Rainy75.StartCapsMonitor();   // Caps 指示灯监听常驻
        // 启动时先把 NAudio 的类型初始化掉
        try { _ = typeof(MMDeviceEnumerator).Assembly; _ = typeof(NAudio.Wave.WaveFormat).Assembly;
              System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(NAudio.Wave.WaveFormat).TypeHandle); } catch { }
        // 按键监听：每块键盘注册自己的设备标识、校准键和在不在的判断
        foreach (var b in Board.All)
            KeyInput.Shared.AddBoard(b.Id, b.DeviceTag, b.CalKeys, b.Present, b.Pids);
        // One Lights per Board.All entry, in the same order. Later 'first present board' choices
        // follow this order, and boards[0] needs Board.All to be non-empty.
        boards = Board.All.Select(b => new Lights(b)).ToArray();
        lights = boards[0];
        // 试用到点时托盘提示
        foreach (var l in boards) l.TrialEnded += TrialEndedHidden;
        BootTrace.Mark($"{boards.Length} 种键盘的灯效对象已建好");
        KeyDebounce.Start(ui);
        KeymapHud.Ui = ui;
        KeymapEngine.Shared.Start(ui);
        // Failures here are only logged, so the tray keeps starting without these features.
        try { OnboardWiring.Install(); }
        catch (Exception ex) { KMLog.Write("写进键盘注入失败:" + ex.Message, "[改键·写进键盘]"); }
        try { KMHardPelderaKeys.Shared.Start(); }
        catch (Exception ex) { KMLog.Write("组合键监听启动失败:" + ex.Message, "[改键·写进键盘]"); }
        speaker = new Speaker(ui);
        GameLink.Start();
        GameEco.Start();
        tray.ContextMenuStrip = new ContextMenuStrip();
        // Opening 里置 false 后菜单才能重新构建
        tray.ContextMenuStrip.Opening += (_, e) => { e.Cancel = false; BuildMenu(); Refresh();
            Updater.Shared.CheckIfStale(); };   // 长时间没刷新时顺手查一次(查更新异步不阻塞)
        // 更新一变就刷新菜单里那一条（打开菜单的过程中状态会变）
        Updater.Shared.Changed += () => {
            // updateItem is null whenever the last BuildMenu added no update entry, so this only
            // renames an existing item.
            if (updateItem is not null && Updater.Shared.MenuTitle is { } t) updateItem.Text = t;
            // 发现新版本 → 托盘气泡提醒一次（按版本号去重：这一版提醒过就不再冒）
            if (Updater.Shared.Available?.Version is { } ver && Updater.Shared.State == "") {
                // The last version hinted is kept under the current user's registry key, so the
                // hint survives restarts: once version X has shown a balloon, only a different
                // version shows one again.
                using var k = Registry.CurrentUser.CreateSubKey(@"Software\Peldera");
                if (k.GetValue("UpdateHinted") as string != ver) {
                    k.SetValue("UpdateHinted", ver);
                    tray.ShowBalloonTip(8000, "Peldera 有新版本 v" + ver, Updater.Shared.Available.Title + "\n右键托盘图标，点「更新到 v" + ver + "」就能直接更新。", ToolTipIcon.Info);
                }
            }
        };
        Updater.Shared.Start(ui);
        // Left click opens the lights window; right click falls through to the ContextMenuStrip.
        tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) OpenLights(); };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        // 注销/关机时释放设备
        SystemEvents.SessionEnding += (_, _) => { foreach (var x in boards) x.Player.Shutdown(); AuraShutdown(); MouseLight.Shutdown(); };
        // 睡眠/唤醒:声呐外设和 HID 句柄会失效。睡前暂停推送,醒来 3 秒后再续播
        SystemEvents.PowerModeChanged += (_, e) => {
            if (e.Mode == PowerModes.Suspend)
                ui.Send(_ => { sysSlept = true; sleptSystem = true; SleepSuspend("电脑睡眠"); }, null);
            if (e.Mode == PowerModes.Resume)
                ui.Post(_ => { sysSlept = false; _ = Task.Delay(3000).ContinueWith(_ => ui.Post(_ => SleepResume("电脑唤醒"), null)); }, null);
        };
        // 显示器关闭/点亮另外收
        powerWin = new PowerWin(this);
        // Unlocking only re-wakes devices; it does not clear the sleep flags.
        SystemEvents.SessionSwitch += (_, e) => { if (e.Reason == SessionSwitchReason.SessionUnlock) ui.Post(_ => Wake(), null); };
        Refresh();
        var args0 = Environment.GetCommandLineArgs();
        // Autostart bookkeeping waits 20 seconds when launched in the background and 2 seconds
        // otherwise.
        _ = Task.Delay(args0.Contains("--background") ? 20000 : 2000).ContinueWith(_ => Autostart.RefreshOnLaunch());
        // 热插拔：设备增减时刷新
        try { DeviceList.Local.Changed += (_, _) => ui.Post(_ => DeviceChanged(), null); } catch { }
        // 开机启动时设备还没枚举出来：循环重试直到认出来
        foreach (var ms in new[] { 4000, 12_000, 30_000, 60_000 }) _ = Task.Delay(ms).ContinueWith(_ => ui.Post(_ => Refresh(), null));
        var background = args0.Contains("--background");
        // 开机自启阶段反复接管灯效：抵御登录后再跑几十秒的程序
        if (background) foreach (var ms in new[] { 20_000, 45_000 }) _ = Task.Delay(ms).ContinueWith(_ => ui.Post(_ => Reassert(ms / 1000), null));
        // 官方驱动在跑也会抢走灯效
        _ = Task.Delay(background ? 25_000 : 8_000).ContinueWith(_ => CheckOfficial());
        if (!background) _ = Task.Delay(3000).ContinueWith(_ => {
            // The balloon only shows when DefaultOnce reports that it just switched autostart on.
            // It is posted because this continuation runs off the UI thread.
            if (Autostart.DefaultOnce())   // 开机启动默认打开一次(之后用户点了什么一律不管)
                ui.Post(_ => tray.ShowBalloonTip(8000, "已打开开机启动", "开机后 Peldera 会自动在托盘里启动，接着放上次的灯效。\n不需要的话：右键托盘图标，取消勾选「开机启动」。", ToolTipIcon.Info), null);
        });
        // --k20 opens the speaker window; otherwise any non-background start opens the lights
        // window.
        if (Environment.GetCommandLineArgs().Contains("--k20")) OpenSpeaker();
        else if (!Environment.GetCommandLineArgs().Contains("--background")) OpenLights();   // 开机自启保持托盘静默，别弹窗打扰用户
        // 第二次双击启动 Peldera 时这里收到信号，把正在跑的这份提到前台
        if (Program.ShowSignal is not null)
            ThreadPool.RegisterWaitForSingleObject(Program.ShowSignal, (_, _) => ui.Post(_ => OpenLights(), null), null, -1, false);
        // 游戏以管理员身份运行而 Peldera 是普通权限时，Windows 会挡住所有应用层按键输入——提示一次
        adminWatch.Tick += (_, _) => {
            // Cheapest checks first. Once hinted, or when this process is already elevated, the
            // elevated-foreground query is skipped.
            if (adminHinted || Admin.IsElevated || !Admin.ForegroundElevated(out var exe)) return;
            if (!(RecentPresent?.Any() ?? false)) return;   // 只有键盘在线时才有意义
            // Set before the balloon, so it shows at most once per run even though the timer keeps
            // ticking.
            adminHinted = true;
            tray.ShowBalloonTip(8000, "Peldera 收不到游戏里的按键", $"{(exe.Length > 0 ? exe : "前台程序")} 以管理员身份运行，Windows 不把它里面的按键交给普通权限的程序，按键反应和按键叠加不会触发。\n右键托盘图标，勾选「以管理员身份运行」即可。", ToolTipIcon.Info);
        };
        adminWatch.Start();
    }

    /// <summary>
    /// Raised by any board's TrialEnded. It returns while Pro is unlocked or a lights window is
    /// visible. Otherwise it marks the notice as pending, and shows the balloon at most once per
    /// local calendar day: if two boards end their trial on the same day, only the first shows it.
    /// </summary>
    private void TrialEndedHidden()   // 试用到点了，托盘提示一次
    {
        if (Pro.Unlocked) return;
        // 灯效窗口开着时它们自己会说明，托盘气泡就是骚扰了
        if (Application.OpenForms.Cast<Form>().Any(f => f.Visible && (f is LightsWebForm || f is LightsForm)))
            return;
        // Set even when the daily balloon is then skipped.
        Pro.TrialNoticePending = true;
        var day = DateTime.Now.ToString("yyyy-MM-dd");
        if (trialHintDay == day) return;   // 一天只提示一次
        trialHintDay = day;
        tray.ShowBalloonTip(8000, "今天的 Pro 试用时间到了", $"按键叠加、Pro 灯效和翻转已关掉，换回了免费灯效。\n每天可以免费试用 Pro {15} 分钟（灯效窗口关着时也在计时）；右键托盘图标可以解锁 Pro。", ToolTipIcon.Info);
    }
    /// <summary>
    /// Board Ids whose resume has already been logged to BootTrace. This only deduplicates the log
    /// line; ResumeLast itself runs on every scan.
    /// </summary>
    private readonly HashSet<string> resumeLogged = new();
    /// <summary>
    /// Unsupported keyboard names already shown as a balloon in this run.
    /// </summary>
    private readonly HashSet<string> unsupportedHinted = new();
    private string trialHintDay = "";   // 试用到点时「今天提示过了」的日期
    /// <summary>
    /// Re-wakes boards that are playing, are not held by another program and are not being
    /// calibrated. sec is only used in the log text.
    /// </summary>
    private void Reassert(int sec)
    {
        var asleep = boards.Where(l => l.Player.Playing && l.Player.HeldBy is null
                                       && !CalibForm.Running.Contains(l.Id)).ToList();
        // 天选 TX75 只在华硕官方软件在跑时才重新接管:重接管要来回切软件模式,每次擦写一页键盘存储
        if (asleep.Any(l => l.Id == "asus-tx75") && !AsusOfficialRunning()) { asleep.RemoveAll(l => l.Id == "asus-tx75"); Autostart.Log($"开机后第 {sec} 秒:天选 TX75 不重新接管(华硕官方软件没在跑;重接管要来回切软件模式,每次擦写一页键盘存储)"); }
        // With nothing left to take over, nothing is woken and nothing is logged.
        if (asleep.Count == 0) return;
        foreach (var l in asleep) l.Player.Wake();
        Autostart.Log($"开机后第 {sec} 秒:重新接管 {string.Join("、", asleep.Select(l => l.Id))}(防官方驱动晚启动把灯效换回去)");
    }
    /// <summary>华硕官方灯光软件在跑。只看进程名，不碰服务。</summary>
    private static bool AsusOfficialRunning()
    {
        try
        {
            foreach (var p in Process.GetProcesses())
                using (p)
                {
                    try
                    {
                        var n = p.ProcessName;
                        if (n.Contains("Armoury", StringComparison.OrdinalIgnoreCase)
                            || n.Contains("GearLink", StringComparison.OrdinalIgnoreCase)
                            || n.Contains("Gear Link", StringComparison.OrdinalIgnoreCase)
                            || n.Equals("LightingService", StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { }
                }
        }
        catch { }
        return false;
    }
    /// <summary>
    /// Runs on a pool thread. The driver scan happens here, and the presence check and balloon are
    /// posted to the UI thread because they read lastHere and use the tray.
    /// </summary>
    private void CheckOfficial()
    {
        List<string> hit;
        try
        {
            hit = OfficialDrivers.Running(); if (hit.Count == 0) return;
            Autostart.Log("检测到官方驱动 / 灯光软件在运行:" + string.Join("、", hit) + "(它们也会写键盘灯光;开机比 Peldera 晚启动就会把灯效换回去)");
            ui.Post(_ => {
                if (!(RecentPresent?.Any() ?? false)) return;   // 没键盘时提它没意义
                // Sorting before joining makes the key independent of detection order: {"b","A"}
                // and {"A","b"} both give "A,b", so the same set is not hinted twice.
                var key = string.Join(",", hit.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));
                using (var k = Registry.CurrentUser.CreateSubKey(@"Software\Peldera"))
                    if (k.GetValue("OfficialHinted") as string == key) return;   // 同一组程序提过了
                    else k.SetValue("OfficialHinted", key);
                tray.ShowBalloonTip(10000, "检测到键盘官方驱动在运行", string.Join("、", hit) + " 也会写键盘灯光，开机时它比 Peldera 晚启动就会把灯效换回去、或两边抢着写会闪。\n请在它的设置里关掉「开机启动」，用 Peldera 时先退出它（托盘里也要退出）。", ToolTipIcon.Info);
            }, null);
        }
        catch { }
    }
    /// <summary>
    /// Debounces hot-plug events: each call restarts the 1.5-second timer. Three events 0.5 s apart
    /// give one Refresh 1.5 s after the last one.
    /// </summary>
    private void DeviceChanged()
    {
        if (devDebounce.Tag is null)   // 首次挂事件处理
        {
            devDebounce.Tag = 1;
            devDebounce.Tick += (_, _) => {
                // Stopped first, so the one-shot tick does not repeat every 1.5 s.
                devDebounce.Stop();
                Refresh();
                try { KeymapEngine.Shared.DevicesMaybeChanged(); } catch { }   // 重刷按键目录
                try { AsusLightsGate.DevicesChanged(); } catch { }
            };
        }
        // 枚举刚变化时系统还在装驱动，立刻枚举到的设备集合不完整。
        // 每次变化都重开一轮，合并 1.5 秒，让枚举稳定后再作一次
        devDebounce.Stop(); devDebounce.Start();
    }

    /// <summary>
    /// Filled by SleepSuspend and consumed and cleared by SleepResume.
    /// </summary>
    private readonly HashSet<Lights> sleepPaused = new();   // 睡前在放、需要恢复的键盘
    /// <summary>
    /// sysAsleep means pushing is paused for any reason; sysSlept means the system itself is
    /// asleep; screensOff tracks the display; sleptSystem records that the current pause included a
    /// system sleep, which drives the boot-animation note and the 7-second follow-up wake.
    /// </summary>
    private bool sysAsleep, sysSlept, screensOff, sleptSystem;
    private PowerWin? powerWin;
    private bool firstScanLogged;   // 启动日志:只在第一次查键盘完成时记一条
    /// <summary>
    /// True while the background presence scan is running; cleared in its UI callback.
    /// </summary>
    private bool presentScanning;
    /// <summary>
    /// Set by OpenLights when no scan result exists yet; the next scan result opens the window.
    /// </summary>
    private bool openAfterScan;
    // 最近一次在线的键盘
    private HashSet<Lights>? lastHere;
    private DateTime lastHereAt;

    /// <summary>
    /// Idempotent: a second trigger, such as the display going off and then the system sleeping,
    /// only logs. It records which boards were playing before it stops every board.
    /// </summary>
    private void SleepSuspend(string why)
    {
        if (sysAsleep) { KMLog.Write(why + "(已经暂停着)", "[睡眠]"); return; }
        sysAsleep = true;
        sleepPaused.Clear();
        foreach (var l in boards)
        {
            if (l.Player.Playing) sleepPaused.Add(l);
            l.Player.Stop();
            l.Player.SysSleep = true;   // 所有键盘都要暂停:不停的话睡着时 SysSleep 还是 false,推送线程立刻把灯写回去
        }
        AuraSuspend();
        MouseLight.Suspend();
        Speaker.Asleep = true;                     // 声呐外设的句柄也会失效
        KMLog.Write($"{why}:暂停所有键盘的灯效推送" + (sleepPaused.Count == 0 ? "(没有在播的)" : "(在播:" + string.Join("、", sleepPaused.Select(l => l.Id)) + ")"), "[睡眠]");
    }
    /// <summary>
    /// Resumes only when the system is awake and the display is on. Whichever of the two events
    /// arrives last does the work.
    /// </summary>
    private void SleepResume(string why)
    {
        if (!sysAsleep) return;
        if (sysSlept || screensOff) { KMLog.Write(why + (sysSlept ? ",但电脑还在睡" : ",但显示器还关着") + ",先不续播", "[睡眠]"); return; }
        sysAsleep = false;   // 先放开,下面恢复时各推送线程才继续
        // Read and cleared here, so the boot note and follow-up wake happen once per system sleep.
        var withLaunch = sleptSystem;
        sleptSystem = false;
        if (withLaunch) BootAnim.NoteWake();   // 从电脑睡眠醒来
        foreach (var l in boards) l.Player.SysSleep = false;   // 先放开,否则下面这句会被自己挡住
        Speaker.Asleep = false;
        Wake();
        var resumed = new List<string>();
        foreach (var l in sleepPaused)
            // 暂停期间用户点过「停止」也尊重;已经在放或被别的程序占着的不动
            if (!Settings.Bool(l.P + "stopped") && !l.Player.Playing && l.Player.HeldBy is null) { resumed.Add(l.Id); l.ResumeLast(); }
        sleepPaused.Clear();
        KMLog.Write($"{why}:恢复推送" + (resumed.Count == 0 ? "(睡前没有在播的,不自己开始播)" : ",续播 " + string.Join("、", resumed)), "[睡眠]");
        Refresh();
        // The extra Wake and Refresh 7 seconds later are skipped if the machine has paused again
        // in the meantime.
        if (withLaunch)
            _ = Task.Delay(7000).ContinueWith(_ => ui.Post(_ => {
                if (!sysAsleep) { Wake(); Refresh(); }     // 醒来 7 秒后再唤醒、刷新一次
            }, null));
    }
    /// <summary>
    /// Only on/off transitions act, and dim (2) counts as on. For example, going from 1 to 2
    /// returns silently, while going from 0 to 2 logs 'dimmed' and schedules a resume.
    /// </summary>
    private void DisplayState(int st, string guid)
    {
        var off = st == 0;                         // 0=关 1=开 2=暗
        if (off == screensOff) return;
        screensOff = off;
        KMLog.Write($"显示器{(off ? "关闭" : st == 2 ? "变暗" : "点亮")}({guid})", "[睡眠]");
        if (off) SleepSuspend("显示器关闭");
        else _ = Task.Delay(3000).ContinueWith(_ => ui.Post(_ => SleepResume("显示器点亮"), null));   // 声呐外设/HID 句柄重连要点时间
    }
    /// <summary>
    /// Re-wakes audio metering, key input, keymap engine, every board's player, and the mouse
    /// light.
    /// </summary>
    private void Wake()
    {
        AudioMeter.Shared.Wake();
        KeyInput.Shared?.Wake();
        KeymapEngine.Shared.Wake();
        foreach (var l in boards) l.Player.Wake();
        AuraWake();
        MouseLight.Wake();
    }
    private static void AuraShutdown() { }
    private static void AuraSuspend() { }
    private static void AuraWake() { }

    /// <summary>最近三分钟插着的键盘</summary>
    public HashSet<Lights>? RecentPresent => lastHere is not null && DateTime.UtcNow - lastHereAt < TimeSpan.FromMinutes(3) ? lastHere : null;
    /// <summary>无论新旧的最近一次</summary>
    public HashSet<Lights>? LastPresent => lastHere;

    /// <summary>
    /// Starts two independent background tasks: a presence scan, skipped while one is already
    /// running, and a battery read, skipped while one is running or while the keyboard is idle.
    /// Both do nothing while sysAsleep is set.
    /// </summary>
    private void Refresh()
    {
        if (sysAsleep) return;
        if (!presentScanning)   // 查键盘(枚举全部 HID 设备)放后台线程 + UI 回刷:主线程不被系统 HID 枚举卡住
        {
            presentScanning = true;
            _ = Task.Run(() => {
                var here = new HashSet<Lights>();
                // Each board's Present call is timed; any call over one second is logged. A
                // throwing board simply counts as absent.
                foreach (var l in boards) { var t0 = System.Diagnostics.Stopwatch.StartNew(); try { if (l.Board.Present()) here.Add(l); } catch { } if (t0.ElapsedMilliseconds > 1000) KMLog.Write($"查键盘在不在:{l.Id} 用了 {t0.ElapsedMilliseconds}ms", "[卡顿]"); }
                List<(string name, string why)> unsupported;
                try { unsupported = Unsupported.Present().ToList(); }   // 偶发异常要兜住(否则整个刷新丢失)
                catch (Exception e) { CrashGuard.Report("查不支持的键盘出错(接着跑)", e, fatal: false); unsupported = new List<(string, string)>(); }
                try { MouseLight.Probe(); } catch { }
                ui.Post(_ => {
                    presentScanning = false;
                    // lastHere is replaced wholesale, so boards that disappeared drop out of the
                    // menu and out of RecentPresent.
                    lastHere = here; lastHereAt = DateTime.UtcNow;
                    if (!firstScanLogged)
                    {
                        firstScanLogged = true;
                        BootTrace.Mark("第一次查键盘完成:" + (here.Count == 0 ? "一块都没认到" : string.Join("、", here.Select(l => l.Id))));
                    }
                    // Fulfils a click that arrived before the first scan; OpenLights now finds
                    // lastHere set.
                    if (openAfterScan) { openAfterScan = false; OpenLights(); }
                    foreach (var l in here)
                        if (!CalibForm.Running.Contains(l.Id) && l.Player.HeldBy is null)   // 设备被另一个程序占着也别控制
                        {
                            if (!l.Player.Playing && resumeLogged.Add(l.Id)) BootTrace.Mark(l.Id + " 在线,接着放上次的灯效 " + (l.LastName ?? "(没有)"));
                            // Called on every scan for present boards that are neither calibrating
                            // nor held by another program. The log above fires only once per
                            // board.
                            l.ResumeLast();
                        }
                    foreach (var (name, why) in unsupported)
                        if (unsupportedHinted.Add(name)) tray.ShowBalloonTip(8000, name + "：不支持实时灯效", why, ToolTipIcon.Info);
                }, null);
                // Runs on the background thread right after posting the UI update.
                CrashGuard.RotateLogs();   // 每轮顺手轮转一次
            });
        }
        // The speaker refresh runs on every Refresh call that is not asleep, even when the battery
        // read is skipped below.
        speaker.Refresh();
        if (scanning) return;
        // 没人敲键(2 分钟)就不碰无线电:接收器的报告会把键盘从睡眠里喊醒
        if (KeyInput.Shared.Idle(batteryName == "AL98 PRO" ? "yunzii-al98pro-24g" : lights.Id) > 120 && battery is not null) return;
        scanning = true;
        _ = Task.Run(() =>
        {
            (int pct, bool chr)? b = null;
            // Starts from the current name so that a failed read keeps it. A successful read
            // overwrites it with the receiver actually read.
            var rxName = batteryName;   // 后台读期间用户可能插拔设备,Post 里用读那一刻的名字,不读共享字段
            try { b = MCHOSE.ReadBattery(); rxName = MCHOSE.ReceiverName(); }
            catch (Exception e) { CrashGuard.Report("读 K99 电量出错(接着跑)", e, fatal: false); }
            // The second receiver is tried only when the first gave no value. It reports no
            // charging state, so chr is false.
            if (b is null) { try { if (AL98ProRx.ReadBattery() is int p) { b = (p, false); rxName = "AL98 PRO"; } } catch (Exception e) { CrashGuard.Report("读 AL98 PRO 电量出错(接着跑)", e, fatal: false); } }
            // On failure the old value is kept, labelled by Ago, unless the receiver is gone or
            // the last good read is more than a day old.
            ui.Post(_ => { scanning = false; if (b is not null) { battery = b; batteryAt = DateTime.Now; batteryName = rxName; } else if (!(batteryName == "AL98 PRO" ? AL98ProRx.Present() : MCHOSE.Present()) || (DateTime.Now - batteryAt).TotalDays > 1) battery = null; UpdateIcon(); }, null);
        });
    }

    /// <summary>
    /// Coarse age in local time: 45 s gives the 'just now' text, 150 s gives 2 minutes, and 7300 s
    /// gives 2 hours (all values are truncated).
    /// </summary>
    private static string Ago(DateTime d)
    {
        var s = (DateTime.Now - d).TotalSeconds; return s < 60 ? "刚刚" : s < 3600 ? $"{(int)(s / 60)} 分钟前" : $"{(int)(s / 3600)} 小时前";
    }

    private ToolStripMenuItem? updateItem;

    private void BuildMenu()
    {
        var m = tray.ContextMenuStrip!;
        m.Items.Clear();
        // Filtering boards rather than the set keeps menu order equal to Board.All order.
        var here = lastHere is null ? Array.Empty<Lights>() : boards.Where(lastHere.Contains).ToArray();
        // Exactly one status line at most: battery value, then receiver present without a value,
        // then the second board without a value, then a searching/none message when nothing else
        // is present.
        if (battery is { } b)
            m.Items.Add(new ToolStripMenuItem($"键盘  {batteryName}      {b.pct}%{(b.chr ? " 充电中" : "")}  ·  {Ago(batteryAt)}")
                { Enabled = false, ToolTipText = batteryName == "AL98 PRO" ? AL98ProRx.Diag : MCHOSE.Diag });
        else if (MCHOSE.Present())
            m.Items.Add(new ToolStripMenuItem("键盘  " + MCHOSE.ReceiverName() + "      没有读到电量") { Enabled = false, ToolTipText = MCHOSE.Diag });
        else if (here.Any(l => l.Id == "yunzii-al98pro-24g"))
            m.Items.Add(new ToolStripMenuItem("键盘  AL98 PRO      没有读到电量") { Enabled = false, ToolTipText = AL98ProRx.Diag });
        else if (here.Length == 0 && !speaker.IsPresent)
            m.Items.Add(new ToolStripMenuItem(lastHere is null ? "正在查找键盘…" : "没有读到支持的键盘") { Enabled = false });
        if (battery is not null)   // 没读到电量时开关没意义
            m.Items.Add(new ToolStripMenuItem("任务栏显示电量", null, (_, _) => { Settings.Set("peldera.trayBattery", !Settings.Bool("peldera.trayBattery", true)); UpdateIcon(); })
                { Checked = Settings.Bool("peldera.trayBattery", true) });
        // Counts only the status items above, so the separator decision below is unaffected by
        // this section.
        var firstSection = m.Items.Count;   // 下面那组加项前先记一下(分隔线自己的项不能算进「有没有正经菜单」)
        if (firstSection > 0) m.Items.Add(new ToolStripSeparator());
        foreach (var l in here)
        {
            m.Items.Add(new ToolStripMenuItem(l.Title + " 灯效…      " + Short(l.MenuStatus), null, (_, _) => OpenLights(l)));
            // The calibration form gets Restart as a callback. The 'calibrated' suffix shows when
            // a saved calibration loads.
            if (l.Board.Calibratable) m.Items.Add(new ToolStripMenuItem($"校准 {l.Title} 灯位…" + (Calibration.Load(l.Id) is null ? "" : "      已校准"), null, (_, _) => new CalibForm(l, Restart).Show()));
        }
        // 插着两块及以上：让用户选默认打开哪块。一块的时候菜单项没意义，不加
        if (here.Length >= 2)
        {
            var cur = Settings.String("peldera.defaultBoard");
            var menu = new ToolStripMenuItem("默认打开的键盘");
            menu.DropDownItems.Add(new ToolStripMenuItem("自动（第一块插着的）", null,
                (_, _) => Settings.Set("peldera.defaultBoard", "")) { Checked = !here.Any(p => p.Id == cur) });
            foreach (var l in here)
            {
                // Copied per iteration so each click handler stores its own board's Id.
                var id = l.Id;
                menu.DropDownItems.Add(new ToolStripMenuItem(l.Title, null,
                    (_, _) => Settings.Set("peldera.defaultBoard", id)) { Checked = l.Id == cur });
            }
            m.Items.Add(menu);
        }
        if (FlTest.Find() is not null) m.Items.Add(new ToolStripMenuItem("腹灵键盘灯光测试（新批次 CMK87）…", null, (_, _) => FlTest.Run()));
        if (F87Test.Present()) m.Items.Add(new ToolStripMenuItem(F87Test.IsG87 ? "迈从 G87 灯光测试…" : "狼蛛 F87 Pro 灯光测试…", null, (_, _) => { F87Test.Run(); Settings.Set("g87test.done", true); }));
        // 识别得出来但不控灯效的键盘：别让它消失得无声无息
        foreach (var (name, why) in Unsupported.Present())
        { var t = new ToolStripMenuItem(name + "：不支持实时灯效", null, (_, _) => MessageBox.Show(why, name, MessageBoxButtons.OK, MessageBoxIcon.Information)); t.ToolTipText = why; m.Items.Add(t); }
        // 声呐是独立的外设,没插不挂在菜单里
        if (speaker.IsPresent) m.Items.Add(new ToolStripMenuItem("K20 GT 音箱…      " + Short(speaker.MenuStatus), null, (_, _) => OpenSpeaker()));
        m.Items.Add(new ToolStripMenuItem("改键…", null, (_, _) => KeymapForm.Open()));
        // The keymap item is always added. So when status items exist, this second separator
        // always appears; with none, it needs at least two items after the status block.
        if (m.Items.Count > firstSection + 1) m.Items.Add(new ToolStripSeparator());   // 只剩电量/没找到一类信息项时不留第二条分隔线
        updateItem = null;
        // 发现新版本时菜单最醒目处放一条（点击开始下载）
        if (Updater.Shared.MenuTitle is { } ut) { m.Items.Add(updateItem = new ToolStripMenuItem(ut, null, (_, _) => InstallUpdate()) { ForeColor = Color.FromArgb(0, 120, 215) }); }
        m.Items.Add(new ToolStripMenuItem("立即刷新", null, (_, _) => Refresh()));
        m.Items.Add(new ToolStripMenuItem("开机启动", null, (_, _) => ToggleLogin()) { Checked = LoginEnabled,
            ToolTipText = Autostart.MenuTip });
        m.Items.Add(new ToolStripMenuItem("以管理员身份运行（游戏里也响应按键）", null, (_, _) => ToggleAdmin()) { Checked = Admin.Wanted && Admin.IsElevated });
        m.Items.Add(new ToolStripMenuItem(Pro.Unlocked ? "Peldera Pro 已解锁 · 管理授权…" : "解锁 Peldera Pro…", null, (_, _) => Pro.ShowActivate()));
        if (updateItem is null) m.Items.Add(new ToolStripMenuItem("检查更新…", null, (_, _) => CheckUpdateInteractive()));
        m.Items.Add(new ToolStripMenuItem("关于 Peldera", null, (_, _) => AboutForm.ShowOnce()));
        // Diagnostics are collected on a pool thread; clipboard and balloon run on the UI thread,
        // where the clipboard call is made. Both failure paths still produce feedback.
        m.Items.Add(new ToolStripMenuItem("复制诊断信息（认不出键盘时发给作者）", null, (_, _) => { _ = Task.Run(() => { string text; try { text = Diag.Collect(); } catch (Exception e) { text = "诊断信息收集出错:" + e; } ui.Post(_ => { try { Clipboard.SetText(text); tray.ShowBalloonTip(5000, "诊断信息已复制", "直接粘贴到聊天里发给作者就行。", ToolTipIcon.Info); } catch (Exception e) { tray.ShowBalloonTip(5000, "复制失败", e.Message, ToolTipIcon.Warning); } }, null); }); }));
        m.Items.Add(new ToolStripSeparator());
        // Hides the tray first, then stops the keymap engine and key debounce, releases every
        // board, restores onboard state, and exits the message loop.
        m.Items.Add(new ToolStripMenuItem("退出", null, (_, _) => { tray.Visible = false;
            KeymapEngine.Shared.Shutdown();
            KeyDebounce.Shutdown();
            foreach (var l in boards) l.Player.Shutdown();
            CMK87.RestoreOnboard();
            AuraShutdown(); MouseLight.Shutdown(); Application.Exit(); }));
    }

    /// <summary>把 UI 代码调度回托盘（窗口要在 UI 线程建）</summary>
    public void Post(Action a) => ui.Post(_ => a(), null);

    /// <summary>点「检查更新」：查一次、有新版就弹窗确认再装</summary>
    public void CheckUpdateInteractive(IWin32Window? owner = null)
    {
        // found is three-state: true means a newer release, false means up to date, null means the
        // server could not be reached. Release notes are capped at eight lines.
        Updater.Shared.Check(found => {
            if (found == true)
            {
                var r = Updater.Shared.Available!;
                if (MessageBox.Show(owner, $"发现新版本 v{r.Version}（当前 v{Updater.Current}）\n{r.Title}\n\n"
                    + string.Join("\n", r.Notes.Take(8).Select(n => "· " + n)) + "\n\n现在更新吗？下载完会自动重启 Peldera。", "检查更新",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    InstallUpdate();
            }
            else if (found == false) MessageBox.Show(owner, "已经是最新版本 v" + Updater.Current + "。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else if (MessageBox.Show(owner, "连不上更新服务器，要打开官网下载页吗？" + Compat.TlsHint,
                                     "检查更新", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                try { Process.Start(new ProcessStartInfo("https://downloads.example/download.html") { UseShellExecute = true }); } catch { }
        });
    }

    /// <summary>
    /// The callback runs once Updater is ready to install. It keeps the in-app effects, releases
    /// devices, relaunches silently with --restart --background, and exits.
    /// </summary>
    private void InstallUpdate()
    {
        Updater.Shared.Install(() => {
            foreach (var evm in EvModes.All) evm.KeepForRestart = true;   // 软件内效果：这次退出不清
            Shutdown();
            // 更新后静默重启:不弹启动框,接着放上次的灯效
            try { Process.Start(Application.ExecutablePath, "--restart --background"); } catch { }
            Application.Exit(); });
    }

    private void Shutdown()   // 隐藏托盘并释放所有设备
    {
        tray.Visible = false;
        foreach (var l in boards) l.Player.Shutdown();
        CMK87.RestoreOnboard();
        AuraShutdown(); MouseLight.Shutdown();
    }

    public void Restart()   // 退出当前进程（释放设备），再拉起新进程
    {
        foreach (var evm in EvModes.All) evm.KeepForRestart = true;   // 重启时别把软件内效果收掉
        tray.Visible = false;
        foreach (var l in boards) l.Player.Shutdown();
        AuraShutdown(); MouseLight.Shutdown();
        try { Process.Start(Application.ExecutablePath, "--restart"); } catch { }
        Application.Exit();
    }

    /// <summary>
    /// Caps labels at 20 characters: a 25-character status keeps its first 19 characters plus an
    /// ellipsis.
    /// </summary>
    private static string Short(string s) => s.Length > 20 ? s[..19] + "…" : s;

    /// <summary>WebView2(Edge 运行库)不可用时改开原生灯效窗,并短期内不再试 WebView</summary>
    private bool webFailed => DateTime.UtcNow - webFailedAt < TimeSpan.FromMinutes(1);
    private DateTime webFailedAt = DateTime.MinValue;
    public static TrayApp? Instance;   // 其他窗口弹出来时用它当父窗口

    /// <summary>
    /// Decision order: first-run test, then waiting for a first scan, the preferred default board,
    /// the first present board, the speaker, the test device, an unsupported-keyboard explanation,
    /// and finally a no-device message.
    /// </summary>
    private void OpenLights()
    {
        // G87 第一次打开时先做一次灯光测试:标记已做过并立刻返回
        if (F87Test.IsG87 && !Settings.Bool("g87test.done")) { Settings.Set("g87test.done", true); F87Test.Run(); return; }
        // 还没扫描过时别直接弹「读不到支持的键盘」:排队拿到下一轮扫描结果再决定
        var want = Settings.String("peldera.defaultBoard");
        var rp = RecentPresent ?? lastHere;
        // rp is null only before any scan has completed; the click is replayed by the next scan.
        if (rp is null) { openAfterScan = true; Refresh(); return; }
        // The saved default wins only if it is present; otherwise the first present board in
        // Board.All order is used.
        var target = boards.FirstOrDefault(l => l.Id == want && rp.Contains(l))
                  ?? boards.FirstOrDefault(rp.Contains);
        if (target is not null) { OpenLights(target); return; }
        if (speaker.IsPresent) { OpenSpeaker(); return; }   // 键盘没认出来但声呐在:别让用户以为坏了
        if (F87Test.Present()) { F87Test.Run(); return; }   // 同上
        // 能认出但控不了灯效的键盘:说清楚
        var unsupported = Unsupported.Present().FirstOrDefault();
        if (unsupported.name is not null) { MessageBox.Show(unsupported.why, unsupported.name, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // MessageBox.Show is modal but still pumps messages, so another tray click can re-enter
        // here while the box is open; the flag stops a second box from stacking.
        if (noDeviceAsking) return;   // 再点不重叠弹窗
        noDeviceAsking = true;
        MessageBox.Show("Peldera 已经在右下角托盘里运行，但没有读到支持的设备。\n\n"
                      + "请用数据线或接收器连上键盘，再点一下托盘图标。支持的设备见 downloads.example", "Peldera", MessageBoxButtons.OK, MessageBoxIcon.Information);
        noDeviceAsking = false;
    }

    private bool noDeviceAsking;

    /// <summary>
    /// Prefers the web form when supported and not recently failed. On failure it records the time
    /// before recursing, so the retry sees webFailed as true and opens the native form instead of
    /// looping.
    /// </summary>
    private void OpenLights(Lights l)
    {
        if (!webFailed && Compat.WebUiSupported)
        {
            if (!webForms.TryGetValue(l, out var wf))
            {
                webForms[l] = wf = new LightsWebForm(l, false);
                wf.Failed += () => { webFailedAt = DateTime.UtcNow; webForms.Remove(l); wf.Hide(); wf.Dispose(); OpenLights(l); };
            }
            wf.ShowAndFocus();
            return;
        }
        if (!lightsForms.TryGetValue(l, out var f)) lightsForms[l] = f = new LightsForm(l);
        f.ShowAndFocus();
    }
    /// <summary>
    /// Created on first use and reused afterwards.
    /// </summary>
    private void OpenSpeaker()
    {
        speakerForm ??= new SpeakerForm(speaker);
        speakerForm.ShowAndFocus();
    }

    /// <summary>按 Id 直接打开某块键盘的灯效窗（横幅按钮/Caps 不能按标题判断——标题任何时候都残留「（未插）」）</summary>
    public void OpenBoard(string id)
    {
        // An unknown id is ignored.
        var lights = boards.FirstOrDefault(b => b.Id == id);
        if (lights is not null) OpenLights(lights);
    }

    /// <summary>
    /// Redraws only when the displayed content changes: 57% and not charging gives the key
    /// "57|False". Any state with no visible battery shares "app".
    /// </summary>
    private void UpdateIcon()
    {
        var show = Settings.Bool("peldera.trayBattery", true);
        var key = battery is { } b && show ? $"{b.pct}|{b.chr}" : "app";   // key 按显示内容比较，
        if (key == trayShown && tray.Icon is not null) return;   // 否则每次刷新都换图标，任务栏会闪一下
        trayShown = key;
        // 不显示电量时用应用图标；右键菜单仍显示「键盘电量」
        if (battery is null || !show)
        {
            var old0 = tray.Icon;
            var owned0 = trayOwned;
            // A new app icon is made on every switch back. trayOwned is cleared so the next change
            // will not DestroyIcon it.
            tray.Icon = new Icon(Program.AppIcon, SystemInformation.SmallIconSize);
            trayOwned = false;   // 应用图标不用 DestroyIcon 释放
            // The previous icon's handle is destroyed only if this class created it from GetHicon.
            if (old0 is not null && owned0) DestroyIcon(old0.Handle);
            tray.Text = battery is { } bx
                ? $"Peldera · {batteryName} 电量 {bx.pct}%{(bx.chr ? " 充电中" : "")}"
                : (MCHOSE.Present() ? "Peldera:没有读到 K99 电量" : "Peldera");
            return;
        }
        // 100% is shown as "99" so the text stays at two characters; one-character text gets a
        // larger font below.
        var txt = battery is { } t ? (t.pct >= 100 ? "99" : t.pct.ToString()) : "—";
        // 15% or less is red, 16–30% orange, anything higher white.
        var fg = battery is { } u ? (u.pct <= 15 ? Color.FromArgb(255, 80, 70) : u.pct <= 30 ? Color.FromArgb(255, 160, 40) : Color.White) : Color.Silver;
        // Drawn at twice the small-icon size; the corner arc diameter is 0.44 of the side.
        var sz = SystemInformation.SmallIconSize.Width * 2;
        using var bmp = new Bitmap(sz, sz);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            using var bg = new SolidBrush(Color.FromArgb(40, 40, 46));
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            float r = sz * 0.22f * 2;
            path.AddArc(0, 0, r, r, 180, 90); path.AddArc(sz - r, 0, r, r, 270, 90);
            path.AddArc(sz - r, sz - r, r, r, 0, 90); path.AddArc(0, sz - r, r, r, 90, 90);
            g.FillPath(bg, path);
            using var font = new Font("Segoe UI", sz * (txt.Length > 1 ? 0.52f : 0.6f), FontStyle.Bold, GraphicsUnit.Pixel);
            using var fb = new SolidBrush(fg);
            var ts = g.MeasureString(txt, font);
            g.DrawString(txt, font, fb, (sz - ts.Width) / 2, (sz - ts.Height) / 2);
        }
        var old = tray.Icon;
        // GetHicon returns a new unmanaged handle that this class owns from now on, hence
        // trayOwned is set to true.
        var h = bmp.GetHicon();
        tray.Icon = Icon.FromHandle(h);
        if (old is not null && trayOwned) DestroyIcon(old.Handle);   // 显示电量的图标自己释放;应用图标绝不碰
        trayOwned = true;
        tray.Text = battery is { } tt ? $"Peldera · {batteryName} 电量 {tt.pct}%{(tt.chr ? " 充电中" : "")}" : "Peldera";
    }

    // 开机启动
    private static bool RunKeyEnabled => Autostart.RunKeyExists;   // Run 项
    /// <summary>
    /// Read by BuildMenu for the check mark and by ToggleAdmin to decide whether to create the
    /// elevated task.
    /// </summary>
    private static bool LoginEnabled => Autostart.Enabled;          // 任务计划程序
    private static void SetRunKey(bool on) => Autostart.SetRunKey(on);
    private static void ToggleLogin() => Autostart.Toggle();         // 勾/取消勾

    /// <summary>
    /// Only acts when not elevated, which means ToggleAdmin takes its relaunch path.
    /// </summary>
    public void RestartAsAdmin() { if (!Admin.IsElevated) ToggleAdmin(); }  // 从灯效窗「读不到键盘」的操作菜单入口

    /// <summary>
    /// Turning off while elevated: rewrite an existing task as non-elevated, or delete it and fall
    /// back to the Run key if that fails. Turning on while elevated: create the elevated task if
    /// autostart is on, then drop the Run key. Otherwise: release boards and relaunch elevated,
    /// rolling back if the relaunch fails.
    /// </summary>
    private void ToggleAdmin()
    {
        if (Admin.Wanted && Admin.IsElevated)   // 已是管理员 → 关（不弹 UAC，静默做）
        {
            Admin.Wanted = false;
            if (Admin.TaskExists())
            { if (!Admin.CreateTask(false)) { Admin.DeleteTask(); SetRunKey(true); } }
            tray.ShowBalloonTip(5000, "Peldera", "已关闭管理员模式，下次启动 Peldera 起按普通权限运行。", ToolTipIcon.Info);
        }
        else
        {
            Admin.Wanted = true;
            if (Admin.IsElevated)   // 已经是管理员在跑 → 补建/改写提权任务、摘掉 Run 项
            { if (LoginEnabled && Admin.CreateTask(true)) SetRunKey(false); return; }
            // 退出当前实例再提权拉起；取消就回滚设置
            tray.Visible = false;
            foreach (var l in boards) l.Player.Shutdown();
            if (Admin.Relaunch("--restart --background")) { Application.Exit(); }
            else { Admin.Wanted = false; tray.Visible = true; }   // 用户取消了 UAC
        }
    }

    // ---- 显示器状态：隐藏窗口常驻，接收显示器电源通知 ----
    private sealed class PowerWin : NativeWindow
    {
        private static readonly Guid ConsoleDisplayState = new("6FE69556-704A-47A0-8F24-C28D936FDA47");
        private static readonly Guid MonitorPowerOn = new("02731015-4510-4526-99E6-E5A17EBD1AEA");
        private const int WM_POWERBROADCAST = 0x0218, PBT_POWERSETTINGCHANGE = 0x8013;
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, int Flags);
        private readonly TrayApp app;
        public PowerWin(TrayApp a)
        {
            app = a;
            try
            {
                CreateHandle(new CreateParams { Caption = "DeviceBattery.Power" });
                // Windows 8 (version 6.2) and later use the console display state setting; older
                // systems use the monitor power setting.
                Guid mon = Environment.OSVersion.Version >= new Version(6, 2) ? ConsoleDisplayState : MonitorPowerOn;
                var which = mon == ConsoleDisplayState ? "CONSOLE_DISPLAY_STATE" : "MONITOR_POWER_ON";
                // Flags 0 means the recipient is a window handle. A zero return means registration
                // failed, and the Win32 error is logged.
                if (RegisterPowerSettingNotification(Handle, ref mon, 0) == IntPtr.Zero)
                    KMLog.Write($"注册显示器状态通知失败({which},错误 {Marshal.GetLastWin32Error()})", "[睡眠]");
                else KMLog.Write("已注册显示器状态通知(" + which + ")", "[睡眠]");
            }
            catch (Exception e) { CrashGuard.Report("注册显示器状态通知出错(接着跑)", e, fatal: false); }
        }
        protected override void WndProc(ref Message m)
        {
            // lParam points to a POWERBROADCAST_SETTING. The GUID comes first, and offset 20 skips
            // its 16 bytes plus the 4-byte length to read the state value.
            if (m.Msg == WM_POWERBROADCAST && (int)m.WParam == PBT_POWERSETTINGCHANGE && m.LParam != IntPtr.Zero)
            {
                try
                {
                    var g = Marshal.PtrToStructure<Guid>(m.LParam);
                    if (g == ConsoleDisplayState || g == MonitorPowerOn)
                        app.DisplayState(Marshal.ReadInt32(m.LParam, 20), g == ConsoleDisplayState ? "CONSOLE_DISPLAY_STATE" : "MONITOR_POWER_ON");
                } catch { }
                // Returns TRUE and does not pass the message on to the default procedure.
                m.Result = (IntPtr)1;
                return;
            }
            base.WndProc(ref m);
        }
    }
    [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
    private static extern bool DestroyIcon(IntPtr h);   // Icon.FromHandle 不管理这个句柄：换图标前要手动释放旧的（否则每次电池刷新泄漏一个 GDI 句柄）
    // 托盘图标所有权追踪:换图标前只释放自己 FromHandle 出来的;绝不碰应用图标
    private bool trayOwned;
    /// <summary>
    /// Null at start, so the first UpdateIcon always assigns an icon.
    /// </summary>
    private string? trayShown;
}
