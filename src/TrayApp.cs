using System.Diagnostics;
using System.Drawing;
using Microsoft.Win32;

namespace DeviceBattery;

internal sealed class TrayApp : ApplicationContext
{
    private int trayVerifyN;
    private bool trayHinted;

    void RegisterTrayWhenReady()
    {
        // With no Explorer taskbar window yet, registration would fail. The 1 s timer keeps
        // calling until it appears.
        if (FindWindow("Shell_TrayWnd", null) == IntPtr.Zero) return;
        tray.Visible = true;
        trayRegistration.Stop();
        BootTrace.Mark("Explorer 任务栏已就绪，已请求注册 Peldera 托盘图标");
        // The interval is reset to 2000 here because VerifyTray lengthens it between retries.
        trayVerify.Interval = 2000;
        trayVerify.Start();
    }

    System.Drawing.Rectangle? TrayRect()
    {
        try
        {
            // The NotifyIcon's private _window and _id fields are read by reflection. If either
            // field is missing or the window has no handle, the icon is reported as not shown.
            if (trayWindowF?.GetValue(tray) is not NativeWindow win || win.Handle == IntPtr.Zero
                || trayIdF?.GetValue(tray) is not int id) return null;
            // cbSize must be the marshalled size of the struct. Item stays empty, so the icon is
            // identified by window handle plus id.
            var nid = new NotifyIconId { Size = (uint)System.Runtime.InteropServices.Marshal.SizeOf<NotifyIconId>(), Wnd = win.Handle, Id = (uint)id };
            // A result of 0 (S_OK) means the shell located the icon. Any other HRESULT is treated
            // as "not in the notification area".
            return Shell_NotifyIconGetRect(ref nid, out var r) == 0 ? System.Drawing.Rectangle.FromLTRB(r.L, r.T, r.R, r.B) : null;
        }
        catch { return null; }
    }

    void VerifyTray()
    {
        trayVerifyN++;
        var rc = TrayRect();
        if (rc != null)
        {
            trayVerify.Stop();
            BootTrace.Mark($"托盘图标已显示(核实:{rc.Value.X},{rc.Value.Y} {rc.Value.Width}×{rc.Value.Height}{(trayVerifyN > 1 ? $",第 {trayVerifyN} 次才成" : "")})");
            return;
        }
        // Checks run about 2 s after registration, then 8 s later, then 20 s later (roughly 2 s,
        // 10 s and 30 s). After the third miss the code gives up and only logs.
        if (trayVerifyN >= 3)
        {
            trayVerify.Stop();
            KMLog.Write("托盘图标核实 3 次都不在通知区,不再重试(右键任务栏 → 任务栏设置 → 其他系统托盘图标 里看看 Peldera 是不是被关了)", "[托盘]");
            return;
        }
        KMLog.Write($"托盘图标没注册上(第 {trayVerifyN} 次核实),删掉重加", "[托盘]");
        try
        {
            // Turning Visible off and on deletes the shell icon and adds it again.
            tray.Visible = false;
            tray.Visible = true;
        }
        catch (Exception ex) { KMLog.Write("重加托盘图标出错:" + ex.Message, "[托盘]"); }
        trayVerify.Interval = trayVerifyN == 1 ? 8000 : 20000;
    }

    // 用户再次叫出窗口时:托盘图标不在通知区就重新注册一次,再弹一条气泡指路(只弹一次)
    void HintTrayOnce()
    {
        if (trayHinted) return;
        // The flag is set before the balloon, so even a throwing ShowBalloonTip hints at most once
        // per run.
        trayHinted = true;
        if (TrayRect() == null)
        {
            KMLog.Write("用户叫窗口时托盘图标不在通知区,重新注册", "[托盘]");
            try { tray.Visible = false; tray.Visible = true; } catch { }
        }
        try
        {
            tray.ShowBalloonTip(8000, "Peldera",
                L10n.L("Peldera 一直在后台运行。图标在任务栏右下角；看不到就点「^」展开隐藏的图标，可以把它拖到任务栏上。"),
                ToolTipIcon.Info);
        }
        catch { }
    }

    // 托盘电量图标用哪台的:默认设备(灯效窗口标题栏那颗)有在读到的电量就用它,没读到才回退电量最低的那台。
    BatteryReading ShownBattery()
    {
        // null means no readings, and UpdateIcon then shows the app icon.
        if (batteries.Count == 0) return null;
        var d = Settings.String("peldera.defaultBoard");
        if (!string.IsNullOrEmpty(d))
        {
            var board = boards?.FirstOrDefault(l => l.Id == d);
            if (board != null)
            {
                var t = hnm(board.Title);
                // Titles and names are compared after hnm and must be at least 3 characters each,
                // with containment in either direction. For example, "Ab-12 Pro" gives "ab12pro",
                // which contains the reading "AB12" → "ab12". Mouse readings are never matched.
                var match = batteries.Where(r => !r.Mouse).FirstOrDefault(r => { var n = hnm(r.Name); return t.Length >= 3 && n.Length >= 3 && (n.Contains(t) || t.Contains(n)); });
                if (match != null) return match;
            }
        }
        // The fallback is the lowest charge, with ties broken by name, so the most urgent device
        // is the one shown.
        return batteries.OrderBy(r => r.Pct).ThenBy(r => r.Name).First();
    }

    public string BatteryDiag => $"电量 {(batteries.Count == 0 ? "没读到" : string.Join(";", batteries.Select(r => $"{r.Name} {r.Pct}%{(r.Charging ? " 充电中" : "")}({r.At:MM-dd HH:mm} 读到)")))} · 迈从接收器 {(cMchose ? "在" : "不在")} · 迈从上次读取 {MCHOSE.Diag} · 罗技 {LogiBattery.Diag} · F98 无线 {WelnoraF98Rx.Diag} · 托盘「任务栏显示电量」{(TrayBattery ? "开" : "关")} · 任务栏电量文字 {(TaskbarText.Enabled ? "开" : "关")} · 图标现在画的 {trayShown ?? "(还没画)"}";
    public SynchronizationContext Ui => ui;

    readonly NotifyIcon tray = new() { Text = "Peldera" };
    readonly System.Windows.Forms.Timer trayRegistration = new() { Interval = 1000 };
    readonly System.Windows.Forms.Timer trayVerify = new() { Interval = 2000 };  // 注册时核实图标真在任务栏上,不在就重加
    readonly Dictionary<Lights, LightsForm> lightsForms = new();
    readonly Dictionary<Lights, LightsWebForm> webForms = new();
    DateTime webFailedAt = DateTime.MinValue;
    List<BatteryReading> batteries = new();
    DateTime batteryLogAt = DateTime.MinValue;   // 上次写电量诊断日志的时间(1 小时一条,免得刷爆日志)
    readonly System.Windows.Forms.Timer timer = new() { Interval = 120000 };
    readonly Lights[] boards;
    readonly Speaker speaker;
    SpeakerForm speakerForm;
    readonly Lights lights;
    bool scanning;
    readonly System.Windows.Forms.Timer adminWatch = new() { Interval = 3000 };
    readonly System.Windows.Forms.Timer devDebounce = new() { Interval = 1500 };   // 设备增删会连着扫几次,合成一次刷新
    readonly HashSet<Lights> sleepPaused = new(); // 合盖时是不是真在播:只续播这些,绝不自己开始播
    readonly HashSet<string> unsupportedHinted = new();
    readonly HashSet<string> resumeLogged = new();
    bool adminHinted;
    readonly SynchronizationContext ui;
    ToolStripMenuItem updateItem;
    public static TrayApp Instance;

    public TrayApp()
    {
        // Falls back to a new WinForms context when the constructor runs before one is installed
        // on this thread.
        ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        Instance = this;

        // 图标必须在任何可能抛错的设备枚举**之前**画出来:
        // 枚举一出错构造就抛异常,托盘自然一片空白
        UpdateIcon();
        Account.Startup();
        // 任务栏还没起来时托盘图标注册不上:每秒查一次 Explorer 任务栏,就绪后注册并核实
        trayRegistration.Tick += (_, _) => RegisterTrayWhenReady();
        trayVerify.Tick += (_, _) => VerifyTray();
        trayRegistration.Start();
        RegisterTrayWhenReady();
        // 退出兜底:不管从哪条路退出,都启动退出倒计时,免得进程残留
        Application.ApplicationExit += (_, _) => { QuitDeadline.Begin("quit"); trayRegistration.Dispose(); trayVerify.Dispose(); };
        KeyInput.Start();
        BatteryTap.Logger = msg =>
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] {msg}\n");
            }
            catch { }
        };
        // 先预热音频栈(NAudio 程序集加载);到用户点音箱时已经是热的
        try
        {
            _ = typeof(NAudio.CoreAudioApi.MMDeviceEnumerator).Assembly;
            _ = typeof(NAudio.Wave.WaveFormat).Assembly;
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(NAudio.Wave.WaveFormat).TypeHandle);
        }
        catch { }
        // boards[0] assumes Board.All is non-empty. An empty list would make the constructor
        // throw.
        foreach (var b in Board.All) KeyInput.Shared.AddBoard(b.Id, b.DeviceTag, b.CalKeys, b.Present, b.Pids, b.InputProduct);
        // After Board.All: the monitor's first use of Rainy75 would otherwise build the board list while
        // Rainy75.Board is still unset.
        Rainy75.StartCapsMonitor();
        boards = Board.All.Select(b => new Lights(b)).ToArray();
        lights = boards[0];
        // 免费用户的 Pro 试用时间到了:灯效窗口没开时记一笔并弹一次气泡
        foreach (var b in boards) b.TrialEnded += TrialEndedHidden;
        BootTrace.Mark($"{boards.Length} 种键盘的灯效对象已建好");
        BootAnim.PrewarmAgent("启动");
        System.Threading.Tasks.Task.Run(() =>
        {
            try { Lights.PruneUnusedDefaults(); }
            catch (Exception ex) { CrashGuard.Report("清理设置出错(接着跑)", ex, fatal: false); }
        });   // 启动时顺手清掉用不到的默认设置 —— 放后台,别堵 UI 线程
        KeyDebounce.Start(ui);
        KeymapHud.Ui = ui;
        KeymapEngine.Shared.Start(ui);
        KMPeldera.Caps = id => { var b = Board.All.FirstOrDefault(x => x.Id == id); return b == null ? null : KmZones.Caps(b); };
        try { OnboardWiring.Install(); } catch (Exception ex) { KMLog.Write("写进键盘注入失败:" + ex.Message, "[改键·写进键盘]"); }
        K99SideCtl.Startup();
        try { KMHardPelderaKeys.Shared.Start(); } catch (Exception ex) { KMLog.Write("组合键监听启动失败:" + ex.Message, "[改键·写进键盘]"); }
        speaker = new Speaker(ui);
        GameLink.Start();     // 游戏遥测接收口
        GameEco.Start();
        SceneRules.Start();   // 应用/进程场景规则灯效
        tray.ContextMenuStrip = new ContextMenuStrip();
        // ContextMenuStrip cancels Opening when it has no items. The items are only built inside
        // this handler, so Cancel is forced back to false first.
        tray.ContextMenuStrip.Opening += (_, e) => { var t0 = KMPerf.Stamp(); e.Cancel = false; BuildMenu(); Refresh(); Updater.Shared.CheckIfStale(); KMPerf.UiOp("托盘菜单", t0); };
        Updater.Shared.Changed += () =>
        {
            if (updateItem != null && Updater.Shared.MenuTitle is { } t) updateItem.Text = t;
            var u = Updater.Shared.Available;
            // Hinting happens only when an update with a version exists and the updater state is
            // the empty string.
            if (u?.Version is not { } tag || Updater.Shared.State != "") return;
            // Beta stamps carry a prefix, so a beta and a release sharing a tag are each hinted
            // once.
            var stamp = u.Beta ? "beta:" + u.Tag : tag;
            using var k = Registry.CurrentUser.CreateSubKey(@"Software\Peldera");
            if (k.GetValue("UpdateHinted") as string == stamp) return;
            k.SetValue("UpdateHinted", stamp);   // 只提示这一个版本一次,点着更新还没装好的下一次启动也不会又弹一遍
            if (u.Beta)
                tray.ShowBalloonTip(8000, L10n.L("Peldera 有新测试版 {0}", u.Tag), u.Title + "\n" + L10n.L("右键托盘图标，点「更新到测试版 {0}」就能直接更新。", u.Tag), ToolTipIcon.Info);
            else
                tray.ShowBalloonTip(8000, L10n.L("Peldera 有新版本 v{0}", tag), u.Title + "\n" + L10n.L("右键托盘图标，点「更新到 v{0}」就能直接更新。", tag), ToolTipIcon.Info);
        };
        Updater.Shared.Start(ui);
        RemoteConfig.Start(ui);
        Feedback.Boot(tray, ui);
        tray.MouseClick += (_, e) =>
        {
            if (e.Button == MouseButtons.Left) OpenLights();   // 左键单击就直接开灯效,不让人先右键找菜单
        };
        timer.Tick += (_, _) => Refresh();
        timer.Start();
        SystemEvents.SessionEnding += (_, _) =>
        {
            QuitDeadline.Begin("shutdown");
            KMLog.Write("系统注销 / 关机(SessionEnding)", "[退出]");
            foreach (var b in boards) b.Player.Shutdown();   // 向官方软件交还灯效前要先停下
            K99SideCtl.AtExit();
            AuraShutdown();
            MouseLight.Shutdown(); // 鼠标灯效时钟停掉
        };
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            // 睡眠 / 唤醒:此时所有键盘 USB 会断开或重置,绝不能顶着灯效推包
            if (e.Mode == PowerModes.Suspend) ui.Send(_ =>
            {
                // sysSlept is cleared as soon as the system wakes. sleptSystem survives until
                // SleepResume consumes it for the one wake animation.
                sysSlept = true; sleptSystem = true;   // 系统真睡了:唤醒后放一次唤醒动效(BootAnim.NoteWake;只是显示器关掉不算)
                SleepSuspend("电脑睡眠");
            }, null);
            if (e.Mode == PowerModes.Resume) ui.Post(_ =>
            {
                sysSlept = false;   // 先解「系统在睡」,显示器点亮时的续播判据才能成立
                _ = System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ => ui.Post(__ => SleepResume("电脑唤醒"), null));   // 设备刚枚举完,过 3 秒再推
            }, null);
        };
        // 锁屏 / 合盖会把屏幕关掉但系统不睡:监听显示器开关状态,关了就暂停,再亮续播
        // (WM_POWERBROADCAST 直接收)
        powerWin = new PowerWin(this);
        // 解锁后:有些键盘的官方驱动会在解锁时把灯效换回去,先唤醒设备,隔几秒再接管
        SystemEvents.SessionSwitch += (_, e) =>
        {
            if (e.Reason != SessionSwitchReason.SessionUnlock) return;   // 只在解锁时接管
            ui.Post(_ => Wake(), null);   // 主动把设备唤回来
            // Each iteration captures its own sec, so the retakes run and log at 3 s and 15 s.
            foreach (var sec in new[] { 3, 15 })
                _ = System.Threading.Tasks.Task.Delay(sec * 1000).ContinueWith(_ => ui.Post(__ => ReassertAfterUnlock(sec), null));   // 解锁后第 3 / 15 秒再接管一次
        };
        SystemEvents.DisplaySettingsChanged += (_, _) => ui.Post(_ => UpdateIcon(), null);   // 换了分辨率:托盘图标要按新像素重画
        // 系统设置变了(任务栏大小 / 缩放等):立刻把托盘图标重画成新尺寸
        SystemEvents.UserPreferenceChanged += (_, e) =>
        {
            if (e.Category is UserPreferenceCategory.Desktop or UserPreferenceCategory.General)
                ui.Post(_ => UpdateIcon(), null);
        };
        Refresh();
        var argv = Environment.GetCommandLineArgs();
        // A --background launch waits 20 s and any other launch waits 2 s.
        _ = System.Threading.Tasks.Task.Delay(argv.Contains("--background") ? 20000 : 2000).ContinueWith(_ => Autostart.RefreshOnLaunch());   // 开机那次比登录稍晚重发一遍启动命令(登录时系统还在忙,有时会漏);手动启动不用等那么久
        // 监听 HID 设备热插拔:只发重扫信号,绝不在这里碰 HID
        try { HidSharp.DeviceList.Local.Changed += (_, _) => ui.Post(_ => DeviceChanged(), null); } catch { }
        // 补几次扫描,兜住插拔事件没触发的情况
        foreach (var ms in new[] { 4000, 12000, 30000, 60000 })
            _ = System.Threading.Tasks.Task.Delay(ms).ContinueWith(_ => ui.Post(_ => Refresh(), null));
        var loggedIn = argv.Contains("--background");
        // --background without --restart is the login launch. A restart skips these retakes, which
        // happen at 20 s and 45 s.
        if (loggedIn && !argv.Contains("--restart"))
            foreach (var ms in new[] { 20000, 45000 })   // 开机刚起,键盘可能还没枚举完:隔一会儿再补一次,幂等
                _ = System.Threading.Tasks.Task.Delay(ms).ContinueWith(_ => ui.Post(_ => Reassert(ms / 1000), null));
        _ = System.Threading.Tasks.Task.Delay(loggedIn ? 25000 : 8000).ContinueWith(_ => CheckOfficial());   // 开机那次等久一点(官方驱动这时才起);手动启动也查一次
        if (!loggedIn)    // 手动启动 → 默认开一次开机启动(幂等),提示气泡挂回 UI 线程
            _ = System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ =>
            {
                if (Autostart.DefaultOnce())
                    ui.Post(_ => tray.ShowBalloonTip(8000, L10n.L("已打开开机启动"),
                        L10n.L("开机后 Peldera 会自动在托盘里启动，接着放上次的灯效。") + "\n" + L10n.L("不需要的话：右键托盘图标，取消勾选「开机启动」。"), ToolTipIcon.Info), null);
            });
        if (argv.Contains("--k20"))
            OpenSpeaker();
        else if (!argv.Contains("--background"))
            OpenLights();
        if (Program.ShowSignal != null)
            ThreadPool.RegisterWaitForSingleObject(Program.ShowSignal, (_, _) =>
                ui.Post(_ => { if (QuitDeadline.Started) return; OpenLights(); HintTrayOnce(); SingleHandoff.Acknowledge(); }, null), null, -1, false);
        SingleHandoff.Listen(() => ui.Post(_ => Quit(), null));   // 装更新:最新那次启动请当前这份退出(无人监听时通道端会超时放行)
        adminWatch.Tick += (_, _) =>
        {
            // Cheap flags are checked before the foreground-process query, and adminHinted limits
            // the balloon to one per run.
            if (adminHinted || Admin.IsElevated || Settings.Bool("lights.hint.blockedFgOff") || !Admin.ForegroundElevated(out var app)) return;
            if (!(RecentPresent?.Any() ?? false)) return;   // 只在存在 Peldera 能控制的设备时提示
            adminHinted = true;
            tray.ShowBalloonTip(8000, L10n.L("Peldera 收不到游戏里的按键"),
                L10n.L("{0} 以管理员身份运行，Windows 不把它里面的按键交给普通权限的程序，按键反应和按键叠加不会触发。", app.Length > 0 ? app : L10n.L("前台程序")) + "\n" + L10n.L("右键托盘图标，勾选「以管理员身份运行」即可。"), ToolTipIcon.Info);
        };
        adminWatch.Start();
    }

    // 免费用户的 Pro 试用时间到了:灯效窗口开着时不提示(窗口上自己有顶条);没开就记下待提示,并每天弹一次托盘气泡
    void TrialEndedHidden()
    {
        if (Pro.Unlocked) return;
        if (Application.OpenForms.Cast<Form>().Any(f => f.Visible && (f is LightsWebForm || f is LightsForm))) return;   // 灯效窗口开着时不弹:窗口上已经有顶条提示
        Pro.TrialNoticePending = true;   // 记下待提示,下次打开灯效窗口时再提示
        // Throttled by local calendar day. trialHintDay lives only in memory, so a restart may
        // hint again that same day.
        var day = DateTime.Now.ToString("yyyy-MM-dd");
        if (trialHintDay == day) return;
        trialHintDay = day;
        tray.ShowBalloonTip(8000, L10n.L("今天的 Pro 试用时间到了"), L10n.L("按键叠加、Pro 灯效和翻转已关掉，换回了免费灯效。") + "\n" + L10n.L("每天可以免费试用 Pro {0} 分钟（灯效窗口关着时也在计时）；右键托盘图标可以解锁 Pro。", 15), ToolTipIcon.Info);
    }

    private string trialHintDay;

    // 开机后重新接管:启动那刻设备可能还没枚举完、官方驱动可能晚启动把灯效换回去;这里再补一次(Wake 只续挂、不重推动画)
    void Reassert(int sec)
    {
        // Only boards that are playing, not held by another window and not being calibrated are
        // retaken.
        var pushing = boards.Where(l => l.Player.Playing && l.Player.HeldBy == null && !CalibForm.Running.Contains(l.Id)).ToList();
        // 天选 TX75 只在华硕官方软件在跑时才重新接管:重接管要来回切软件模式,每次都会擦写一页键盘存储
        if (pushing.Any(l => l.Id == "asus-tx75") && !AsusOfficialRunning())
        {
            pushing.RemoveAll(l => l.Id == "asus-tx75");
            Autostart.Log($"开机后第 {sec} 秒:天选 TX75 不重新接管(华硕官方软件没在跑;重接管要来回切软件模式,每次擦写一页键盘存储)");
        }
        // 已连着的这几块不重新接管:重接管会和官方驱动抢着发
        pushing.RemoveAll(l => l.Player.Connected && (l.Id == "leobog-hi87pro" || l.Id == "leobog-hi87pro-24g" || l.Id == Board.MchoseG98V2Board.Id));
        if (pushing.Count == 0) return;
        // 有键盘在播:重新获取写入通道(不动画)
        foreach (var l in pushing) l.Player.Wake();
        Autostart.Log($"开机后第 {sec} 秒:重新接管 {string.Join("、", pushing.Select(l => l.Id))}(防官方驱动晚启动把灯效换回去)");
    }

    // 解锁后重新接管:这几块键盘的官方驱动会在解锁时把灯效换回去,
    // 这里把自己的灯效接回来,和合盖续播一样用 Wake,不重做动画
    static readonly string[] UnlockRetake = { "gts68", "gts68pro" };
    void ReassertAfterUnlock(int sec)
    {
        var us = boards.Where(l => UnlockRetake.Contains(l.Id) && l.Player.Playing && l.Player.HeldBy == null && !CalibForm.Running.Contains(l.Id)).ToList();
        if (us.Count == 0) return;
        foreach (var l in us) l.Player.Wake();
        Autostart.Log($"解锁后第 {sec} 秒:重新接管 {string.Join("、", us.Select(l => l.Id))}(防官方驱动解锁时把灯效换回去)");
    }

    // 华硕官方灯光软件在不在跑
    static bool AsusOfficialRunning()
    {
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    // Reading ProcessName can throw for a process that has already exited, so each
                    // process is checked separately and always disposed.
                    var n = p.ProcessName;
                    if (n.Contains("Armoury", StringComparison.OrdinalIgnoreCase) || n.Contains("GearLink", StringComparison.OrdinalIgnoreCase)
                        || n.Contains("Gear Link", StringComparison.OrdinalIgnoreCase) || n.Equals("LightingService", StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch { }
                finally { p.Dispose(); }
            }
        }
        catch { }
        return false;
    }

    // 键盘厂商的官方驱动 / 灯光软件也会写键盘灯光,和 Peldera 抢着发:这里只检测、只提示,不杀进程
    void CheckOfficial()
    {
        try
        {
            var hit = OfficialDrivers.Running();
            if (hit.Count == 0) return;
            Autostart.Log("检测到官方驱动 / 灯光软件在运行:" + string.Join("、", hit) + "(它们也会写键盘灯光;开机比 Peldera 晚启动就会把灯效换回去)");
            ui.Post(_ =>
            {
                if (!(RecentPresent?.Any() ?? false)) return;   // 没有 Peldera 能控制的键盘就不提示
                // The list is sorted case-insensitively so the same set always gives the same
                // stamp. The stamp is stored in the registry, so only a changed set hints again,
                // even across restarts.
                var apps = string.Join(",", hit.OrderBy(x => x, StringComparer.OrdinalIgnoreCase));   // 弹过的集合不变就不再叨一遍
                using (var hk = Registry.CurrentUser.CreateSubKey(@"Software\Peldera"))
                {
                    if (hk.GetValue("OfficialHinted") as string == apps) return;
                    hk.SetValue("OfficialHinted", apps);
                }
                tray.ShowBalloonTip(10000, L10n.L("检测到键盘官方驱动在运行"),
                    L10n.L("{0} 也会写键盘灯光，开机时它比 Peldera 晚启动就会把灯效换回去、或两边抢着写会闪。", string.Join(L10n.Zh ? "、" : ", ", hit))
                    + "\n" + L10n.L("请在它的设置里关掉「开机启动」，用 Peldera 时先退出它（托盘里也要退出）。"), ToolTipIcon.Info);
            }, null);
        }
        catch { }
    }

    void DeviceChanged()
    {
        // Tag marks that the Tick handler is already attached, so it is subscribed exactly once.
        if (devDebounce.Tag == null)
        {
            devDebounce.Tag = 1;
            devDebounce.Tick += (_, _) =>
            {
                devDebounce.Stop();
                Refresh();
                // 插拔后让改键引擎重看一眼设备;华硕灯光门闩可能卡很久,放后台
                try { KeymapEngine.Shared.DevicesMaybeChanged(); } catch { }
                _ = System.Threading.Tasks.Task.Run(() => { try { AsusLightsGate.DevicesChanged(); } catch { } });
            };
        }
        // Restarting the timer on every event means three changes 0.5 s apart give one refresh 1.5
        // s after the last one.
        devDebounce.Stop();
        devDebounce.Start();
    }

    // 睡眠 / 显示器关闭:暂停所有键盘的灯效推送,记下睡前在播的
    void SleepSuspend(string why)
    {
        // A second suspend (display off, then system sleep) returns here before sleepPaused is
        // cleared. The boards that were playing before the first pause stay remembered, even
        // though they are already stopped by then.
        if (sysAsleep) { KMLog.Write(why + "(已经暂停着)", "[睡眠]"); return; }
        sysAsleep = true;
        sleepPaused.Clear();
        foreach (var l in boards)
        {
            // Playing is checked before Stop, so the set records the state from before the pause.
            if (l.Player.Playing) sleepPaused.Add(l);
            l.Player.Stop(keep: false);
            l.Player.SysSleep = true;
        }
        AuraSuspend();
        MouseLight.Suspend();
        Speaker.Asleep = true;
        KMLog.Write(why + ":暂停所有键盘的灯效推送" + (sleepPaused.Count == 0 ? "(没有在播的)" : "(在播:" + string.Join("、", sleepPaused.Select(l => l.Id)) + ")"), "[睡眠]");
    }

    void SleepResume(string why)
    {
        if (!sysAsleep) return;
        // Both the system and the display must be awake. Whichever wakes last calls SleepResume
        // again and gets past this check.
        if (!LockKeep.CanResume(sysAsleep, sysSlept, screensOff))
        {
            KMLog.Write(why + ",但" + (sysSlept ? "电脑还在睡" : "显示器还关着") + ",先不续播", "[睡眠]");
            return;   // 还有一侧没醒;后醒的那一侧的恢复事件会接着推
        }
        sysAsleep = false;
        // The flag is read and cleared together, so one real sleep gives one wake animation.
        var slept = sleptSystem; sleptSystem = false;
        if (slept) BootAnim.NoteWake();   // 系统真睡过才放唤醒动效(只是显示器关掉不算)
        foreach (var l in boards) l.Player.SysSleep = false;
        Speaker.Asleep = false;
        Wake();
        // 只续播睡前确实在播的键盘:睡前没在播就绝不开始播
        var resumed = new List<string>();
        foreach (var l in sleepPaused)
            if (!Settings.Bool(l.P + "stopped") && !l.Player.Playing && l.Player.HeldBy == null) { resumed.Add(l.Id); l.ResumeLast(); }
        sleepPaused.Clear();
        KMLog.Write(why + ":恢复推送" + (resumed.Count == 0 ? "(睡前没有在播的,不自己开始播)" : ",续播 " + string.Join("、", resumed)), "[睡眠]");
        Refresh();   // 设备枚举可能刚才还是空的,醒来后重扫一遍
        // 系统真睡过:7 秒后再唤醒、重扫一次(有的设备醒得慢)
        if (slept) _ = System.Threading.Tasks.Task.Delay(7000).ContinueWith(_ => ui.Post(_ => { if (!sysAsleep) { Wake(); Refresh(); } }, null));
    }

    bool sysAsleep, sysSlept, screensOff, sleptSystem;
    PowerWin powerWin;

    sealed class PowerWin : NativeWindow       // 收 WM_POWERBROADCAST(SystemEvents.DisplaySettingsChanged 管分辨率变化,不管电源状态)
    {
        const int WM_POWERBROADCAST = 0x0218;
        const int PBT_POWERSETTINGCHANGE = 0x8013;
        static readonly Guid ConsoleDisplayState = new("6fe69556-704a-47a0-8f24-c28d936fda47");
        static readonly Guid MonitorPowerOn = new("02731015-4510-4526-99E6-E5A17EBD1AEA");
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr RegisterPowerSettingNotification(IntPtr hRecipient, ref Guid PowerSettingGuid, int Flags);
        readonly TrayApp app;
        /// <summary>
        /// Version 6.2 and later use the console display state, and older systems fall back to the
        /// monitor power setting. Flags 0 sends notifications to this window's handle. A failed
        /// registration is only logged, so display-off pausing simply never fires.
        /// </summary>
        public PowerWin(TrayApp a) { app = a; try { CreateHandle(new CreateParams { Caption = "DeviceBattery.Power" }); var id = Environment.OSVersion.Version >= new Version(6, 2) ? ConsoleDisplayState : MonitorPowerOn; var tag = id == ConsoleDisplayState ? "CONSOLE_DISPLAY_STATE" : "MONITOR_POWER_ON"; if (RegisterPowerSettingNotification(Handle, ref id, 0) == IntPtr.Zero) KMLog.Write($"注册显示器状态通知失败({tag},错误 {System.Runtime.InteropServices.Marshal.GetLastWin32Error()})", "[睡眠]"); else KMLog.Write("已注册显示器状态通知(" + tag + ")", "[睡眠]"); } catch (Exception ex) { CrashGuard.Report("注册显示器状态通知出错(接着跑)", ex, fatal: false); } }
        // 消息回调里抛出的异常会把消息泵带走、托盘 UI 停止响应:整体兜住
        protected override void WndProc(ref Message m)
        {
            // LParam points to a POWERBROADCAST_SETTING: the GUID at offset 0, DataLength at 16
            // and the DWORD value at 20, which is what ReadInt32(…, 20) reads.
            if (m.Msg == WM_POWERBROADCAST && (int)m.WParam == PBT_POWERSETTINGCHANGE && m.LParam != IntPtr.Zero)
            {
                try
                {
                    var guid = System.Runtime.InteropServices.Marshal.PtrToStructure<Guid>(m.LParam);
                    if (guid == ConsoleDisplayState || guid == MonitorPowerOn)
                        app.DisplayState(System.Runtime.InteropServices.Marshal.ReadInt32(m.LParam, 20), guid == ConsoleDisplayState ? "CONSOLE_DISPLAY_STATE" : "MONITOR_POWER_ON");
                }
                catch { }
                // A handled power-setting broadcast is answered with TRUE and not passed on to the
                // default handler.
                m.Result = (IntPtr)1; return;
            }
            base.WndProc(ref m);
        }
    }

    void DisplayState(int st, string guid)
    {
        // 0 is off, 1 is on and 2 is dimmed. Dimmed is not treated as off.
        var offish = st == 0;     // 0=关 1=开 2=变暗
        // LockKeep decides the action and updates screensOff through the ref. A repeated identical
        // notification yields None.
        var act = LockKeep.OnDisplay(st, offish && LockKeep.Active, ref screensOff);
        if (act == LockKeep.DisplayAct.None) return;   // 没变化:重复通知
        KMLog.Write($"显示器{(offish ? "关闭" : st == 2 ? "变暗" : "点亮")}({guid})", "[睡眠]");
        if (act == LockKeep.DisplayAct.KeepPushing)    // 锁屏继续推送:不停
        { KMLog.Write("显示器关闭,但锁屏继续推送开着(" + LockKeep.LogWhy() + "中),不停", "[睡眠]"); return; }
        if (act == LockKeep.DisplayAct.Suspend) { SleepSuspend("显示器关闭"); return; }
        // 亮了:设备刚枚举完就推会失败,过 3 秒再续播
        _ = System.Threading.Tasks.Task.Delay(3000).ContinueWith(_ => ui.Post(__ => SleepResume("显示器点亮"), null));
    }

    void Wake()   // 重新获取所有设备,接着放它们的灯效
    {
        AudioMeter.Shared.Wake();   // 扬声器实时音量:重开
        KeyInput.Shared?.Wake();    // 按键输入通路:睡眠 / 唤醒 / 显示器恢复时重开
        KeymapEngine.Shared.Wake();
        foreach (var l in boards) l.Player.Wake();
        AuraWake();
        MouseLight.Wake();   // 鼠标灯效:重新获取
    }

    // 主板 / 机身 ARGB 的收尾钩子(退出 / 重启 / 装更新时调用),目前不做事
    static void AuraShutdown() { }

    // 主板 / 机身 ARGB 的睡眠钩子,目前不做事
    static void AuraSuspend() { }

    // 主板 / 机身 ARGB 的唤醒钩子,目前不做事
    static void AuraWake() { }

    bool firstScanLogged;
    bool presentScanning;
    HashSet<Lights> lastHere;
    DateTime lastHereAt;
    bool openAfterScan;

    // 最近一次「在线键盘」快照(3 分钟内的):图标/菜单/提示用它,避免把一次瞬时的没扫到当成离线
    public HashSet<Lights> RecentPresent => lastHere != null && DateTime.UtcNow - lastHereAt < TimeSpan.FromMinutes(3) ? lastHere : null;
    // 最近一次**无条件**快照(不管过没过期)
    public HashSet<Lights> LastPresent => lastHere;

    void Refresh()
    {
        if (sysAsleep) return;   // 睡眠中绝不枚举 / 探测设备,免得唤醒刚恢复就锁死
        // Only one presence scan runs at a time. The flag is cleared only in the posted result,
        // which returns early once quitting has started, so no scan starts after that.
        if (!presentScanning)
        {
            presentScanning = true;
            _ = System.Threading.Tasks.Task.Run(() =>
            {
                var here = new HashSet<Lights>();
                foreach (var l in boards)
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    try { if (l.Board.Present()) here.Add(l); } catch { }
                    // Any board check slower than 1000 ms is logged.
                    if (sw.ElapsedMilliseconds > 1000) KMLog.Write($"查键盘在不在:{l.Id} 用了 {sw.ElapsedMilliseconds}ms", "[卡顿]");
                }
                List<ValueTuple<string, string>> un;
                try { un = Unsupported.Present().ToList(); }
                catch (Exception ex) { CrashGuard.Report("查不支持的键盘出错(接着跑)", ex, fatal: false); un = new(); }
                bool mch = false, fl = false, f87 = false, g87 = false;
                try { mch = MCHOSE.Present(); } catch { }
                // 只读诊断 / 测试台的在线状态:菜单项和打开灯效窗口时要用
                try { fl = FlTest.Find() != null; } catch { }
                try { f87 = F87Test.Present(); g87 = f87 && F87Test.IsG87; } catch { }
                try { MouseLight.Probe(); } catch { }
                // 枚举结果一起合进一次 ui.Post,少一次调度排队延迟
                ui.Post(_ => { if (QuitDeadline.Started) return;   // 退出后查出来的设备不能顶掉 Quit() 保存的状态
                    presentScanning = false;
                    // The snapshot time uses UtcNow, and RecentPresent measures its 3-minute
                    // freshness against that time.
                    lastHere = here; lastHereAt = DateTime.UtcNow;
                    cMchose = mch; cFlTest = fl; cF87 = f87; cIsG87 = g87; cUnsupported = un;
                    BuiltinKeyboard.Warm();
                    // 设备拼图按最新在线设备重建
                    try { DeviceCanvas.Refresh(); } catch (Exception ex) { CrashGuard.Report("设备拼图重建出错(接着跑)", ex, fatal: false); }
                    if (!firstScanLogged)
                    {
                        firstScanLogged = true; BootTrace.Mark("第一次查键盘完成:" + (here.Count == 0 ? "一块都没认到" : string.Join("、", here.Select(l => l.Id))));
                    }
                    if (openAfterScan)
                    {
                        openAfterScan = false;
                        OpenLights();   // 用户要打开的那次刚好出设备:开窗口
                    }
                    // 在线的键盘:没被别的窗口占着时就续播上次的灯效;正在播的照过去(几乎立刻返回)
                    foreach (var l in here)
                    {
                        if (CalibForm.Running.Contains(l.Id)) continue;   // 那边正在校准:那边自己画自己接
                        if (l.Player.HeldBy != null) continue;   // 别的窗口占着:它那边已经在画
                        if (l.Id == "machenike-gk80-rgb") MachenikeGK80.MigratePlayback();
                        // The "resuming" trace is written once per board per run, while ResumeLast
                        // runs on every scan.
                        if (!l.Player.Playing && !resumeLogged.Contains(l.Id)) { resumeLogged.Add(l.Id); BootTrace.Mark(l.Id + " 在线,接着放上次的灯效 " + (l.LastName ?? "(没有)")); }
                        l.ResumeLast();
                    }
                    // 不支持实时灯效的键盘在线:每块气泡只提示一次;托盘菜单里一直有「看原因」,点了就弹一次对话框
                    foreach (var (id, reason) in un)
                        if (unsupportedHinted.Add(id))
                            tray.ShowBalloonTip(8000, L10n.L("{0}：不支持实时灯效", L10n.Device(id)), L10n.Msg(reason), ToolTipIcon.Info);
                }, null);
                CrashGuard.RotateLogs();   // 日志轮转;扫描线程上跑,不占 UI
            });
        }
        speaker.Refresh();
        if (scanning) return;
        scanning = true;
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            var fresh = new List<BatteryReading>();
            var gone = new HashSet<string>();
            try { fresh.AddRange(LogiBattery.Scan()); } catch (Exception ex) { CrashGuard.Report("读罗技电量出错(接着跑)", ex, fatal: false); }
            try { fresh.AddRange(BatterySources.ReadAll()); } catch (Exception ex) { CrashGuard.Report("读电量出错(接着跑)", ex, fatal: false); }
            foreach (var t in BatterySources.Table.Where(t => t.Poll != null))
                try { if (!t.Present()) gone.Add(t.Spec.Id); } catch { gone.Add(t.Spec.Id); }
            ui.Post(_ =>
            {
                scanning = false;
                var hadAnyBefore = batteries.Count > 0;
                var freshNames = fresh.Select(r => r.Name).ToHashSet();
                // A reading missing from this scan is carried over unless its source reports gone
                // or it is older than one day. One read at 09:00 survives a miss at 20:00 but is
                // dropped after 09:00 the next day.
                var stale = batteries.Where(r => !freshNames.Contains(r.Name) && !gone.Contains(r.Id) && (DateTime.Now - r.At).TotalDays <= 1).ToList();
                // Duplicate names keep the last reading. Mice sort first (key 0) and are then
                // ordered by name.
                batteries = fresh.GroupBy(r => r.Name).Select(g => g.Last()).Concat(stale).OrderBy(r => !r.Mouse ? 1 : 0).ThenBy(r => r.Name).ToList();
                // The empty result is logged when readings were just lost, and otherwise at most
                // once an hour.
                if (fresh.Count == 0 && batteries.Count == 0 && (hadAnyBefore || (DateTime.UtcNow - batteryLogAt).TotalHours >= 1))
                {
                    batteryLogAt = DateTime.UtcNow;
                    KMLog.Write($"没读到电量:{string.Join(";", BatterySources.DiagLines())} · 罗技 {LogiBattery.Diag} · 托盘改回 Peldera 图标 · 任务栏电量开关 {(TrayBattery ? "开" : "关")}", "[电量]");
                }
                else if (fresh.Count > 0 && !hadAnyBefore)
                {
                    batteryLogAt = DateTime.UtcNow;
                    KMLog.Write("读到电量 " + string.Join(";", fresh.Select(r => $"{r.Name} {r.Pct}%{(r.Charging ? " 充电中" : "")}")) + ",托盘" + (TrayBattery ? "画电量" : "开关关着,显示 Peldera 图标"), "[电量]");
                }
                // 哪一台是「当前这台」会换(改默认设备 / 它被拔了电量停读)也要换图标,所以另外比一次签名
                UpdateIcon();
            }, null);
        });
    }

    static string Ago(DateTime d)
    {
        var s = (DateTime.Now - d).TotalSeconds;
        // 59 s → "just now", 125 s → 2 minutes, 7300 s → 2 hours. The numbers are truncated, not
        // rounded.
        return s < 60 ? L10n.L("刚刚") : s < 3600 ? L10n.L("{0} 分钟前", (int)(s / 60)) : L10n.L("{0} 小时前", (int)(s / 3600));
    }

    void BuildMenu()
    {
        var m = tray.ContextMenuStrip!;
        m.Items.Clear();
        RemoteConfig.AddTrayItems(m.Items, () => OpenLights());   // 远程配置下发的公告 / 按钮放最上面
        // This uses the last snapshot regardless of age and keeps the order of boards.
        var here = lastHere == null ? new Lights[0] : boards.Where(lastHere.Contains).ToArray();
        // 电量就是一行说明,不能点;悬停显示读电量的诊断
        var src = string.Join("\n", BatterySources.DiagLines().Append("hidpp: " + LogiBattery.Diag));
        foreach (var r in batteries)
            m.Items.Add(Status((r.Mouse ? L10n.L("鼠标") : L10n.L("键盘")) + "  " + L10n.Device(r.Name),
                $"{r.Pct}%{(r.Charging ? " " + L10n.L("充电中") : "")}  ·  {Ago(r.At)}", null, enabled: false, tip: src.Length > 0 ? src : null));
        if (batteries.Count == 0)
        {
            if (cMchose) m.Items.Add(Status(L10n.L("键盘") + "  " + MCHOSE.ReceiverName(), L10n.L("没有读到电量"), null, enabled: false, tip: MCHOSE.Diag));
            else if (here.Any(l => l.Id == "yunzii-al98pro-24g")) m.Items.Add(Status(L10n.L("键盘") + "  AL98 PRO", L10n.L("没有读到电量"), null, enabled: false, tip: AL98ProRx.Diag));
        }
        foreach (var name in here.Where(l => BatterySpec.Unsupported.ContainsKey(l.Id)).Select(l => BatterySpec.Unsupported[l.Id]).Distinct())
            m.Items.Add(Status(L10n.L("键盘") + "  " + L10n.Device(name), L10n.L("电量暂不支持"), null, enabled: false));

        if (batteries.Count == 0 && !cMchose && here.Length == 0 && !speaker.IsPresent)
            m.Items.Add(new ToolStripMenuItem(lastHere == null ? L10n.L("正在查找键盘…") : L10n.L("没有读到支持的键盘")) { Enabled = false });
        if (batteries.Count > 0)
            m.Items.Add(new ToolStripMenuItem(L10n.L("任务栏显示电量"), null, (_, _) => SetTrayBattery(!TrayBattery)) { Checked = TrayBattery });

        var sep1 = m.Items.Count;
        if (sep1 > 0) m.Items.Add(new ToolStripSeparator());

        foreach (var l in here)
        {
            m.Items.Add(Status(L10n.L("{0} 灯效…", L10n.Device(l.Title)), Short(l.MenuStatus), (_, _) => OpenLights(l)));
            if (l.Board.Calibratable)   // 能校准灯位的机型才放这个入口
                m.Items.Add(Status(L10n.L("校准 {0} 灯位…", L10n.Device(l.Title)),
                    Calibration.Load(l.Id) != null ? L10n.L("已校准") : "", (_, _) => CalibForm.Open(l, Restart)));
        }

        var ex60 = here.FirstOrDefault(l => l.Id == "ex60");
        if (ex60 != null)
            m.Items.Add(new ToolStripMenuItem(L10n.L("EX60 诊断（只读）…"), null, (_, _) => Ex60Diag.Run(ex60)));

        // 有两台及以上可用设备时才给一个挑选:托盘电量和左键打开的灯效窗口都跟着它
        if (here.Length >= 2)
        {
            var cur = Settings.String("peldera.defaultBoard");
            var pick = new ToolStripMenuItem(L10n.L("默认打开的键盘"));
            // "Auto" is checked when the saved id is empty or is not among the online boards.
            pick.DropDownItems.Add(new ToolStripMenuItem(L10n.L("自动（第一块插着的）"), null, (_, _) => Settings.Set("peldera.defaultBoard", "")) { Checked = here.All(p => p.Id != cur) });
            foreach (var l in here)
            {
                var id = l.Id;
                pick.DropDownItems.Add(new ToolStripMenuItem(L10n.Device(l.Title), null, (_, _) => Settings.Set("peldera.defaultBoard", id)) { Checked = l.Id == cur });
            }
            m.Items.Add(pick);
        }

        // NUT65 整板亮度上限(供电不够时防掉线)
        if (here.Any(p => p.Id == "nut65"))
            m.Items.Add(new ToolStripMenuItem(L10n.L("NUT65 供电保护（限制整板亮度，防掉线）"), null, (_, _) => Nut65Power.On = !Nut65Power.On)
            {
                Checked = Nut65Power.On,
                ToolTipText = L10n.L("普通线或原装线跑 GIF 等高亮灯效时键盘掉线，多半是供电不够；打开后整板太亮时自动等比例压暗。换了航插线、不再掉线可以关掉。"),
            });

        // CMK87 只读诊断
        if (cFlTest)
            m.Items.Add(new ToolStripMenuItem(L10n.L("CMK87 只读诊断…"), null, (_, _) => FlTest.Run()));

        // F87 Pro / G87 灯光测试台
        if (cF87)
            m.Items.Add(new ToolStripMenuItem(L10n.L("{0} 灯光测试…", L10n.Device(cIsG87 ? "迈从 G87" : "狼蛛 F87 Pro")), null, (_, _) => { F87Test.Run(); Settings.Set("g87test.done", true); }));

        foreach (var (name, why) in cUnsupported)
            m.Items.Add(new ToolStripMenuItem(L10n.L("{0}：不支持实时灯效", L10n.Device(name)), null, (_, _) => MessageBox.Show(L10n.Msg(why), L10n.Device(name), MessageBoxButtons.OK, MessageBoxIcon.Information)) { ToolTipText = L10n.Msg(why) });

        // 音箱:直接可点的菜单项
        if (speaker.IsPresent)
            m.Items.Add(Status(L10n.L("K20 GT 音箱…"), Short(speaker.MenuStatus), (_, _) => OpenSpeaker()));

        m.Items.Add(new ToolStripMenuItem(L10n.L("改键…"), null, (_, _) => KeymapForm.Open(null)));   // 键盘单键改键
        // sep1 is the item count before the first separator. The second separator is added only if
        // something followed that separator.
        if (m.Items.Count > sep1 + 1)   // 设备那一段和下面的管理菜单用一条水平分隔线隔开(没设备就不要多一条)
            m.Items.Add(new ToolStripSeparator());

        var crashItem = Feedback.CrashMenuItem();
        if (crashItem != null) m.Items.Add(crashItem);          // 存在崩溃报告时才出现

        // The updater's Changed handler writes to updateItem, so it must never refer to an item
        // from an earlier build.
        updateItem = null;   // 重建菜单项时先把旧引用放掉,免得下面没新建时还指着 Dispose 掉的对象
        if (Updater.Shared.MenuTitle is { } updateTitle)
            m.Items.Add(updateItem = new ToolStripMenuItem(updateTitle, null, (_, _) => Updater.Shared.PromptInstall(null, InstallUpdate))
            {
                ForeColor = Color.FromArgb(0, 120, 215),
            });
        m.Items.Add(new ToolStripMenuItem(L10n.L("立即刷新"), null, (_, _) => Refresh()));
        m.Items.Add(new ToolStripMenuItem(L10n.L("开机启动"), null, (_, _) => ToggleLogin()) { Checked = LoginEnabled, ToolTipText = Autostart.MenuTip });
        m.Items.Add(new ToolStripMenuItem(L10n.L("以管理员身份运行（游戏里也响应按键）"), null, (_, _) => ToggleAdmin()) { Checked = Admin.Wanted && Admin.IsElevated });
        m.Items.Add(LangMenu());
        var backup = new ToolStripMenuItem(L10n.L("配置备份"));
        backup.DropDownItems.Add(new ToolStripMenuItem(L10n.L("导出配置…"), null, (_, _) => ConfigBackup.Export(null)));
        backup.DropDownItems.Add(new ToolStripMenuItem(L10n.L("导入配置…"), null, (_, _) => ConfigBackup.Import(null, Restart)));
        m.Items.Add(backup);
        m.Items.Add(new ToolStripMenuItem(L10n.L("账号…"), null, (_, _) => Account.Show()));
        m.Items.Add(new ToolStripMenuItem(Pro.Unlocked ? L10n.L("Peldera Pro 已解锁 · 管理授权…") : L10n.L("解锁 Peldera Pro…"), null, (_, _) => Pro.ShowActivate()));
        if (updateItem == null)
            m.Items.Add(new ToolStripMenuItem(L10n.L("检查更新…"), null, (_, _) => CheckUpdateInteractive(null)));
        m.Items.Add(new ToolStripMenuItem(L10n.L("接收测试版更新"), null, (_, _) => Updater.Shared.SetBeta(!Updater.BetaOn))
        {
            Checked = Updater.BetaOn,
            ToolTipText = L10n.L("测试版会自动推送，可能不稳定；关掉后不会退回正式版，等下一个正式版出来照常提示更新。"),
        });
        var chan = new ToolStripMenuItem(L10n.L("下载渠道")) { ToolTipText = L10n.L("更新时先从哪里下载。选的渠道下不了会自动换另一个，装之前都会校验安装包。") };
        foreach (var (v, t) in new[] { ("auto", L10n.L("自动")), ("cn", L10n.L("Gitee（国内）")), ("global", L10n.L("Cloudflare（海外）")) })
            chan.DropDownItems.Add(new ToolStripMenuItem(t, null, (_, _) => Updater.Shared.SetChannel(v)) { Checked = Updater.Channel == v });
        m.Items.Add(chan);
        m.Items.Add(new ToolStripMenuItem(L10n.L("关于 Peldera"), null, (_, _) => AboutForm.ShowOnce()));
        m.Items.Add(new ToolStripMenuItem(L10n.L("复制诊断信息（认不出键盘时发给作者）"), null, (_, _) => System.Threading.Tasks.Task.Run(() =>
        {
            string txt; try { txt = Diag.Collect(); } catch (Exception ex) { txt = "诊断信息收集出错:" + ex; }
            ui.Post(_ => { try { Clipboard.SetText(txt); tray.ShowBalloonTip(5000, L10n.L("诊断信息已复制"), L10n.L("直接粘贴到聊天里发给作者就行。"), ToolTipIcon.Info); } catch (Exception ex) { tray.ShowBalloonTip(5000, L10n.L("复制失败"), ex.Message, ToolTipIcon.Error); } }, null);
        })));
        m.Items.Add(new ToolStripMenuItem(L10n.L("打开日志文件夹"), null, (_, _) => OpenLogFolder()));
        m.Items.Add(Feedback.MenuItem());
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add(new ToolStripMenuItem(L10n.L("退出"), null, (_, _) => Quit()));
    }

    static ToolStripMenuItem Status(string text, string status, EventHandler click, bool enabled = true, string tip = null)
    {
        // 英文的值用菜单自己的快捷键列排在右边(和系统菜单一个样子);中文保留原来「标签  值」的写法,省得成对改动
        var item = L10n.Zh || string.IsNullOrEmpty(status)
            ? new ToolStripMenuItem(string.IsNullOrEmpty(status) ? text : text + "      " + status, null, click)
            : new ToolStripMenuItem(text, null, click) { ShortcutKeyDisplayString = status, ShowShortcutKeys = true };
        item.Enabled = enabled;
        if (tip != null) item.ToolTipText = tip;
        return item;
    }

    // 界面语言:自动 跟随系统 | 中文 | English | 日本語;选定后记住
    ToolStripMenuItem LangMenu()
    {
        var sub = new ToolStripMenuItem(L10n.L("语言"));
        foreach (var (v, t) in new[] { ("auto", L10n.L("自动（跟随系统）")), ("zh", "中文"), ("en", "English"), ("ja", "日本語") })
            sub.DropDownItems.Add(new ToolStripMenuItem(t, null, (_, _) =>
            {
                // SetPref returning false means the choice is unchanged, so no restart prompt
                // appears.
                if (!L10n.SetPref(v)) return;     // 和这次值一样:别照旧弹「重启」框
                L10n.AskRestart(null, Restart);
            }) { Checked = L10n.Pref == v });
        return sub;
    }

    internal void Quit()
    {
        // 先起退出倒计时兜底(哪一步卡住进程也会结束),再藏图标、逐个交还设备
        QuitDeadline.Begin("quit");
        KMLog.Write("托盘「退出」(用户点的)", "[退出]");
        tray.Visible = false;
        TaskbarText.Shutdown();   // 任务栏电量文字条:退出时拆掉
        // 按键反应用的键盘钩子停掉
        KeymapEngine.Shared.Shutdown();
        KeyDebounce.Shutdown();
        foreach (var b in boards) b.Player.Shutdown();
        CMK87.RestoreOnboard();   // 退出前:把 CMK87 的改键表退回出厂表;键盘不在线就直接略过
        K99SideCtl.AtExit();
        AuraShutdown();
        MouseLight.Shutdown(); // 鼠标灯光:停掉推送
        ExitApp("托盘退出");
    }

    // 日志文件夹:有日志就选中文件,没有就打开这个文件夹
    static void OpenLogFolder()
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(folder);
            var log = Path.Combine(folder, "lights.log");
            if (File.Exists(log)) Process.Start("explorer.exe", "/select,\"" + log + "\"");
            else Process.Start("explorer.exe", "\"" + folder + "\"");
        }
        catch { }   // explorer 起不来就算了
    }

    public void Post(System.Action a) => ui.Post(_ => a(), null);   // 从后台线程编组回 UI 线程(比如要在托盘图标上弹气泡)

    // 检查更新:找到新版就提示并询问;已是最新就说一声;连不上就问要不要打开下载页
    public void CheckUpdateInteractive(IWin32Window owner) => Updater.Shared.Check(found =>
    {
        // A disposed owner is dropped so the message box is not parented to a dead window.
        if (owner is Control c && (c.IsDisposed || c.Disposing)) owner = null;   // 窗口已经关掉:不挂 owner
        if (found == true) Updater.Shared.PromptInstall(owner, InstallUpdate);
        else if (found == false) MessageBox.Show(owner, L10n.L("已经是最新版本 v{0}。", Updater.Current), L10n.L("检查更新"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        else if (MessageBox.Show(owner, L10n.L("连不上更新服务器，要打开官网下载页吗？") + Compat.TlsHint, L10n.L("检查更新"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            try { Process.Start(new ProcessStartInfo(SiteLinks.Download) { UseShellExecute = true }); } catch { }
    });

    // 装更新:收尾后以 --restart --background 重开
    internal void InstallUpdate() => Updater.Shared.Install(() =>
    {
        ExitState.Clean("update");
        KMLog.Write("装更新:退出后以 --restart --background 重开", "[退出]");
        // The flag is set before Shutdown so the devices are not released for the restart.
        foreach (var m in EvModes.All) m.KeepForRestart = true;   // 装更新:退出前别放掉设备
        Shutdown();
        try { Process.Start(Application.ExecutablePath, "--restart --background"); } catch { }
        ExitApp("装更新");
    });

    void Shutdown()
    {
        QuitDeadline.Begin("quit");   // 装更新也照样可能让某个收尾步骤挂死,照样要有兜底
        tray.Visible = false;
        foreach (var b in boards) b.Player.Shutdown();
        CMK87.RestoreOnboard();   // 装更新也一样,进程关闭前先交还
        K99SideCtl.AtExit();
        AuraShutdown();
        MouseLight.Shutdown();
    }

    // 一律用它退出:Application.Exit 可以被窗口取消,取消了就记一笔,由退出兜底结束进程
    public static void ExitApp(string who)
    {
        // A form's FormClosing handler can cancel Application.Exit. The cancel is logged, and the
        // exit deadline still ends the process.
        var ev = new System.ComponentModel.CancelEventArgs();
        Application.Exit(ev);
        if (ev.Cancel) SingleHandoff.Log(who + ":有窗口取消了关闭(Application.Exit 被取消),约 3 秒后由退出兜底结束进程");
    }

    public void Restart()
    {
        QuitDeadline.Begin("restart");
        KMLog.Write("重启自己(校准 / 切语言 / 切管理员等)", "[退出]");
        foreach (var m in EvModes.All) m.KeepForRestart = true;   // 重启:退出前别放掉设备,否则重启后可能被官方软件截走
        tray.Visible = false;
        foreach (var b in boards) b.Player.Shutdown();
        AuraShutdown();
        MouseLight.Shutdown();
        try { Process.Start(Application.ExecutablePath, "--restart"); } catch { }
        ExitApp("重启自己");
    }

    static string Short(string s)   // 菜单里留短一点,窗口标题栏按钮文字不管
    {
        var max = L10n.Zh ? 20 : 30;   // 中文一屏装得下 20 个字,英文按词再给一点
        // Chinese allows 20 characters and other languages 30. A 25-character Chinese status
        // becomes 19 characters plus "…". A null s throws.
        return s.Length <= max ? s : s[..(max - 1)] + "…";
    }

    // 网页版灯效窗口 1 分钟内出过错:先用原生窗口
    bool webFailed => DateTime.UtcNow - webFailedAt < TimeSpan.FromMinutes(1);

    // 左键 / 启动时打开:默认键盘在线就开它,不然开第一块在线的;没有键盘就依次试音箱、测试台、不支持的说明
    void OpenLights()
    {
        if (!Settings.Bool("g87test.done", false) && cIsG87)
        {
            Settings.Set("g87test.done", true);
            F87Test.Run();
            return;
        }
        var want = Settings.String("peldera.defaultBoard");
        // The stale snapshot is accepted here. null means no scan has finished yet, so the window
        // opens after the first scan.
        var rp = RecentPresent ?? lastHere;
        if (rp == null)
        {
            openAfterScan = true;   // 还没扫过:扫完再开
            Refresh();
            return;
        }
        // The saved default is used if it is online; otherwise the first online board in boards
        // order.
        var board = boards.FirstOrDefault(l => l.Id == want && rp.Contains(l)) ?? boards.FirstOrDefault(rp.Contains);
        if (board != null) { OpenLights(board); return; }
        if (speaker.IsPresent) { OpenSpeaker(); return; }
        if (cF87) { F87Test.Run(); return; }
        var un = cUnsupported.FirstOrDefault();
        if (un.Item1 != null)
        {
            MessageBox.Show(L10n.Msg(un.Item2), L10n.Device(un.Item1), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // The modal box pumps messages, so a second click could otherwise stack another box.
        if (noDeviceAsking) return;
        noDeviceAsking = true;
        MessageBox.Show(L10n.L("Peldera 已经在右下角托盘里运行，但没有读到支持的设备。") + "\n\n" + L10n.L("请用数据线或接收器连上键盘，再点一下托盘图标。支持的设备见 peldera.dratatra.me"), "Peldera", MessageBoxButtons.OK, MessageBoxIcon.Information);
        noDeviceAsking = false;
    }

    internal bool OpenEffect(Lights l, string effectName)
    {
        OpenLights(l);
        // false when the native window was used or the web form would not play the effect.
        return webForms.TryGetValue(l, out var wf) && wf.PlayFromHost(effectName);
    }

    void OpenLights(Lights l)
    {
        if (!webFailed && Compat.WebUiSupported)
        {
            if (!webForms.TryGetValue(l, out var wf))
            {
                webForms[l] = wf = new LightsWebForm(l, false);
                // 网页版出错:记下时间、扔掉它,刚才开着就换原生窗口再开
                wf.Failed += () =>
                {
                    // On failure webFailed becomes true, so the reopen below takes the native
                    // window and cannot recurse.
                    var was = wf.Visible;
                    webFailedAt = DateTime.UtcNow;
                    webForms.Remove(l);
                    wf.Hide();
                    wf.Dispose();
                    if (was) OpenLights(l);
                };
            }
            KeepOnlyWindow(wf);
            wf.ShowAndFocus();
            return;
        }
        if (!lightsForms.TryGetValue(l, out var f))
            lightsForms[l] = f = new LightsForm(l);
        KeepOnlyWindow(f);
        f.ShowAndFocus();
    }

    // 单窗口模式:只留要打开的那个灯效窗口,别的关掉;新窗口接替被关那个的位置和大小
    public void KeepOnlyWindow(Form keep)
    {
        if (!Lights.SingleWindow) return;
        var others = webForms.Values.Cast<Form>().Concat(lightsForms.Values).Where(o => o != keep && !o.IsDisposed && o.Visible).ToList();
        if (others.Count == 0) return;
        // Bounds are copied only into a sizable window that is not yet shown.
        if (!keep.Visible && keep.FormBorderStyle == FormBorderStyle.Sizable)
        {
            var from = others.FirstOrDefault(o => o == Form.ActiveForm) ?? others[0];
            if (from != null && from.FormBorderStyle == FormBorderStyle.Sizable)
            {
                keep.StartPosition = FormStartPosition.Manual;
                if (from.WindowState == FormWindowState.Maximized)
                {
                    // Setting the restore bounds while in Normal state, then maximizing, makes
                    // un-maximizing return to the previous window's size.
                    keep.WindowState = FormWindowState.Normal;
                    keep.Bounds = from.RestoreBounds;
                    keep.WindowState = FormWindowState.Maximized;
                }
                else
                {
                    keep.WindowState = FormWindowState.Normal;
                    keep.Bounds = OnScreen(from.WindowState == FormWindowState.Minimized ? from.RestoreBounds : from.Bounds);
                }
                if (keep is LightsWebForm wf) wf.PlacedBySwitch = true;
                LightsWebForm.UiLog($"单窗口切换:{keep.Text} 放到 {keep.Bounds}(来源 {from.Text} {from.WindowState} {from.Bounds})");
            }
        }
        foreach (var o in others) o.Close();
    }

    // 窗口位置拉回屏幕上:太小 / 在屏幕外很远就放到主屏中间,否则至少留三分之一在工作区里
    public static Rectangle OnScreen(Rectangle r)
    {
        try
        {
            // -30000 catches a minimized window's far-off coordinates. With a 1920×1040 work area
            // the fallback lands at x = 280, y = 90.
            if (r.Width < 200 || r.Height < 150 || r.X <= -30000 || r.Y <= -30000)
            {
                var wa = Screen.PrimaryScreen.WorkingArea;
                return new Rectangle(wa.X + (wa.Width - 1360) / 2, wa.Y + (wa.Height - 860) / 2, 1360, 860);
            }
            var area = Screen.FromRectangle(r).WorkingArea;
            // At least a third of the width stays on screen on either side. With width 900 on a
            // 0–1920 area, x stays within -600…1620. The top never rises above the work area.
            var x = Math.Clamp(r.X, area.X - r.Width * 2 / 3, area.Right - r.Width / 3);
            var y = Math.Clamp(r.Y, area.Y, area.Bottom - r.Height / 3);
            return new Rectangle(x, y, r.Width, r.Height);
        }
        catch { return r; }
    }

    void OpenSpeaker()
    {
        speakerForm ??= new SpeakerForm(speaker);
        speakerForm.ShowAndFocus();
    }

    public void OpenBoard(string id)
    {
        var l = boards.FirstOrDefault(b => b.Id == id);
        if (l != null) OpenLights(l);
    }

    // 灯效窗口页面上的入口(静态:窗口里只拿得到类名)
    public static void OpenKeymap() => KeymapForm.Open(Instance?.boards.FirstOrDefault(l => l.Id == Settings.String("peldera.defaultBoard"))?.Board);

    /// <summary>打开这块键盘的灯效窗口(page 是页面要切到的那一页,页面自己切)。</summary>
    public static void OpenLight(string id, string page) => Instance?.OpenBoard(id);

    /// <summary>Agent 灯效文件夹:外部写灯效的工具(如 Codex)把 JSON / 脚本放进这里,Peldera 读进来。</summary>
    public static void OpenCodexFxFolder()
    {
        try
        {
            Directory.CreateDirectory(AgentFxStore.DirectoryPath);
            Process.Start(new ProcessStartInfo(AgentFxStore.DirectoryPath) { UseShellExecute = true });
        }
        catch (Exception e) { KMLog.Write("打开 Agent 灯效文件夹失败:" + e.Message, "[托盘]"); }
    }

    /// <summary>从当前灯效窗口打开 Agent 灯效编辑框,存好后刷新那个窗口的灯效列表。</summary>
    public static void AgentFxQuick()
    {
        var app = Instance; if (app == null) return;
        var (l, wf) = app.webForms.FirstOrDefault(p => p.Value == Form.ActiveForm || p.Value.Visible) is { Key: { } k, Value: { } v } ? (k, v) : (null, null);
        if (l == null) { app.OpenLights(); return; }
        AgentFxDialog.Open(wf, l.Keys, () => { if (!wf!.IsDisposed) wf.SendGroups(); }, null, null, l.Board);
    }

    List<(string, string)> cUnsupported = new();
    bool cMchose, cFlTest, cF87, cIsG87;

    /// <summary>
    /// Field order must match NOTIFYICONIDENTIFIER (cbSize, hWnd, uID, guidItem) for the P/Invoke
    /// to read it correctly.
    /// </summary>
    private struct NotifyIconId
    {
        public uint Size;
        public IntPtr Wnd;
        public uint Id;
        public Guid Item;
    }

    /// <summary>
    /// The layout must match Win32 RECT: left, top, right, bottom.
    /// </summary>
    private struct Rect
    {
        public int L, T, R, B;
    }

    [System.Runtime.InteropServices.DllImport("shell32.dll")]
    static extern int Shell_NotifyIconGetRect(ref NotifyIconId id, out Rect rc);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr FindWindow(string className, string windowName);   // 任务栏:Shell_TrayWnd 在了才注册托盘图标
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool DestroyIcon(IntPtr h);   // 自己从位图画出来的托盘图标句柄要自己释放
    static readonly System.Reflection.FieldInfo trayWindowF = typeof(NotifyIcon).GetField("_window", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    static readonly System.Reflection.FieldInfo trayIdF = typeof(NotifyIcon).GetField("_id", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    bool trayOwned;        // 托盘图标是我们自己画出来的,要自己 DestroyIcon
    string trayShown;      // 上次画图标时的签名

    // 「任务栏显示电量」:开了托盘画电量图标,关了显示 Peldera 图标
    public static bool TrayBattery => Settings.Bool("peldera.trayBattery", true);

    public void SetTrayBattery(bool on)
    {
        Settings.Set("peldera.trayBattery", on);
        UpdateIcon();   // 托盘图标和这个开关联动:开了就画电量图标,关了回到 Peldera 图标
        foreach (var f in Application.OpenForms.Cast<Form>().OfType<LightsWebForm>().ToArray()) f.SendTrayBattery();
    }

    // 点任务栏电量文字条:左键开灯效窗口,右键弹托盘菜单
    public void TaskbarTextClick(bool right)
    {
        if (!right) { OpenLights(); return; }
        // WinForms 没有公开的「显示托盘菜单」入口:反射调 NotifyIcon.ShowContextMenu
        try { typeof(NotifyIcon).GetMethod("ShowContextMenu", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.Invoke(tray, null); }
        catch (Exception ex) { TaskbarText.Log("弹托盘菜单失败:" + ex.Message); }
    }

    public void TaskbarTextChanged()
    {
        foreach (var f in Application.OpenForms.Cast<Form>().OfType<LightsWebForm>().ToArray()) f.SendTrayBattery();
    }

    public void UpdateIcon()
    {
        var shown = ShownBattery();
        var batt = shown is { } r ? ((int, bool)?)(r.Pct, r.Charging) : null;
        TaskbarText.Update(batt, shown?.Name ?? "");   // 任务栏电量文字条:和托盘图标读同一个「当前这台」的读数
        var trayBatt = TrayBattery;
        var tsz = TrayGlyph.IconSize();                           // 任务栏托盘图标每次按任务栏当前的像素画(系统缩放 / 任务栏更细跟着变)
        var inv = TrayGlyph.LightTaskbar();
        // The signature covers everything the icon or tooltip shows: the percentage, charging,
        // pixel size and light-taskbar flag, plus every reading's name and percent for the
        // tooltip. App-icon mode leaves out the light flag, so switching taskbar themes does not
        // redraw the app icon.
        var sig = (batt != null && trayBatt ? $"{batt.Value.Item1}|{batt.Value.Item2}|{tsz}|{inv}" : "app|" + tsz) + "|" + string.Join(",", batteries.Select(x => x.Name + x.Pct));
        // The Icon null check forces the first draw even if the signature happens to match.
        if (sig == trayShown && tray.Icon != null) return;   // 启动时扫描反复触发 Refresh,内容没变就不动任务栏图标
        trayShown = sig;
        // Only icons drawn here (trayOwned) are released with DestroyIcon. The app-icon copy is
        // not, and the old handle is freed only after the new icon is assigned, so the tray never
        // points at a destroyed handle.
        if (batt == null || !trayBatt) { var old = tray.Icon; var oldOwned = trayOwned; tray.Icon = new Icon(Program.AppIcon, new Size(tsz, tsz)); trayOwned = false; if (old != null && oldOwned) DestroyIcon(old.Handle); tray.Text = shown is { } bb ? Tip(bb) : (cMchose ? L10n.L("Peldera:没有读到 K99 电量") : "Peldera"); return; }   // 没电量或关了「任务栏显示电量」:显示 Peldera 图标
        using var bmp = TrayGlyph.Draw(tsz, batt.Value.Item1, batt.Value.Item2, inv);
        var prevIcon = tray.Icon; // 换图标前先记着上一颗
        // GetHicon creates a handle this code owns, and Icon.FromHandle does not take ownership of
        // it. That is why trayOwned is set and the handle is released by hand on the next swap.
        tray.Icon = System.Drawing.Icon.FromHandle(bmp.GetHicon()); // 位图转成图标句柄,这颗要自己 DestroyIcon
        if (prevIcon != null && trayOwned) DestroyIcon(prevIcon.Handle);   // 上一颗也是自己画的:放掉它的句柄
        trayOwned = true;
        tray.Text = Tip(shown);
    }

    string Tip(BatteryReading r)
    {
        // 托盘提示文字:型号名和「电量」「充电中」都过词典
        var baseTip = "Peldera · " + L10n.Device(r.Name) + " " + L10n.L("电量") + " " + r.Pct + "%" + (r.Charging ? " " + L10n.L("充电中") : "");   // NotifyIcon.Text 上限 127 字符
        if (batteries.Count > 1) baseTip += " · " + string.Join(" · ", batteries.Where(x => x != r).Select(x => L10n.Device(x.Name) + " " + x.Pct + "%"));
        // The NotifyIcon.Text setter rejects text longer than 127 characters, so the tooltip is
        // cut rather than letting the setter throw.
        return baseTip.Length <= 127 ? baseTip : baseTip[..127];
    }

    // 开机启动:Run 键 / 任务计划程序都在 Autostart 里
    static void SetRunKey(bool on) => Autostart.SetRunKey(on);

    static void ToggleLogin() => Autostart.Toggle();

    static bool RunKeyEnabled => Autostart.RunKeyExists;
    static bool LoginEnabled => Autostart.Enabled;

    public void RestartAsAdmin() { if (!Admin.IsElevated) ToggleAdmin(); }

    void ToggleAdmin()
    {
        if (Admin.Wanted && Admin.IsElevated)   // 关:下次启动起就普通权限,当前这次进程继续跑(降权没有可靠办法)。任务计划要先改成普通权限,免得下次启动又被系统按管理员开
        {
            Admin.Wanted = false;
            // If the task cannot be switched to normal rights, it is removed and the Run key takes
            // over startup.
            if (Admin.TaskExists() && !Admin.CreateTask(elevated: false)) { Admin.DeleteTask(); SetRunKey(true); }   // 任务计划不给改权限就撤掉任务计划改 Run 键
            tray.ShowBalloonTip(5000, "Peldera", L10n.L("已关闭管理员模式，下次启动 Peldera 起按普通权限运行。"), ToolTipIcon.Info);
            return;
        }
        Admin.Wanted = true;
        if (Admin.IsElevated) { if (LoginEnabled && Admin.CreateTask(elevated: true)) SetRunKey(false); return; }   // 已是管理员进程:任务计划注册成了就撤掉 Run 键,启动项只留一条
        // The flag goes back to false so a declined prompt leaves the setting as it was.
        if (!Admin.Relaunch("--restart --background")) { Admin.Wanted = false; return; }   // 权限提示被取消:原来的实例原样留着
        QuitDeadline.Begin("restart");
        KMLog.Write("切管理员模式:以管理员身份重开", "[退出]");
        tray.Visible = false;
        foreach (var b in boards) b.Player.Shutdown();
        ExitApp("切管理员模式");
    }

    bool noDeviceAsking;

    /// <summary>
    /// null becomes an empty string, and only lowercased letters and digits are kept: "Ab-12 Cd" →
    /// "ab12cd".
    /// </summary>
    internal static string hnm(string t) => new((t ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
}
