using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;

namespace DeviceBattery;

// 灯效窗口的场景逻辑

sealed partial class LightsWebForm
{
    /// <summary>
    /// Lets NaN and Infinity be read and written as JSON strings.
    /// </summary>
    static readonly JsonSerializerOptions Json = new JsonSerializerOptions { NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
    static readonly string[] PanelKeys = { "basic", "params", "overlay", "music" };
    static readonly SemaphoreSlim deviceSettingsQueue = new SemaphoreSlim(1, 1);

    // 场景自动切换消息（true = 消息已处理）
    bool SceneMessage(JsonElement m, string t)
    {
        // The return value is true when the message was fully handled here, and false when it
        // falls through to other handlers.
        switch (t)
        {
            // 设置界面加载完成的握手：注入场景卡片脚本，挂上场景 / 雷蛇幻彩的变化通知，启动驱动冲突检测
            case "ready":
                try { web.CoreWebView2?.ExecuteScriptAsync(SceneJs); } catch (Exception ex) { Log("注入场景卡片脚本出错\n" + ex); }
                // The static change events are subscribed only once per form, because "ready" can
                // arrive again and each arrival would otherwise add another set of handlers.
                if (!sceneHooked)
                {
                    sceneHooked = true;
                    SceneRules.Changed += () => UiSafe.Post(this, PostSceneUi);
                    Pro.Changed += () => UiSafe.Post(this, PostSceneUi);
                    RazerChroma.Changed += () => UiSafe.Post(this, () => { PostSceneUi(); DrvCheck(); });
                }
                if (drvTimer == null)
                {
                    drvTimer = new System.Windows.Forms.Timer { Interval = 4000 };
                    drvTimer.Tick += (_, _) => DrvCheck();
                }
                drvTimer.Start();
                // Clearing these makes the next check treat any current conflict as new, so it is
                // logged and posted again.
                drvHit = null; drvNote = null;
                // Deferred with BeginInvoke so the first scene post and check run after this
                // message has been handled.
                BeginInvoke(new Action(() => { PostSceneUi(); DrvCheck(); }));
                // Returning false lets the other message handler also act on "ready".
                return false;

            case "sceneThumb":
                // Any failure still answers with null colors for the same key, so each request
                // gets a reply.
                try
                {
                    // A missing target string falls back to "key".
                    string target = m.GetProperty("target").GetString() ?? "key", key = m.GetProperty("key").GetString() ?? "";
                    // The session is disposed when this block ends. A null session yields null
                    // colors.
                    using var sess = TemporaryTargetSession.Prepare(target, L.Reactives, L.Effects, L.Id + ".thumbnail", PresetStore.Items.ToList(), L.Keys);
                    byte[]? fr = sess?.Effect.DemoFrame(L.Keys);
                    Post(new { t = "sceneThumb", key, colors = fr == null ? null : Convert.ToBase64String(fr) });
                }
                catch { Post(new { t = "sceneThumb", key = m.GetProperty("key").GetString(), colors = (string?)null }); }
                return true;

            case "scene":
                try
                {
                    string k = m.GetProperty("k").GetString()!;
                    var v = m.GetProperty("v");
                    switch (k)
                    {
                        case "lockOn": SceneRules.LockOn = v.GetBoolean(); break;
                        case "lockFx": SceneRules.LockFx = v.GetString() ?? ""; break;
                        case "lockKeep": LockKeep.On = v.GetBoolean(); break;
                        case "rzAuto": RazerChroma.Auto = v.GetBoolean(); break;   // 推灯效时自动暂停
                        case "batOn": SceneRules.BatteryOn = v.GetBoolean(); break;
                        case "batFps": SceneRules.BatteryFps = v.GetInt32(); break;
                        case "batBright": SceneRules.BatteryBright = v.GetDouble(); break;
                        case "hello":
                            // 设置窗口刚加载完，把驱动横幅的当前状态补发一次
                            PostDrv();
                            break;
                        case "rules":
                            var rules = new List<SceneRules.Rule>();
                            // Rules are collected into a new list and assigned only after the
                            // whole array parses, so a bad entry leaves the stored rules
                            // unchanged.
                            foreach (var r in v.EnumerateArray())
                                rules.Add(new SceneRules.Rule
                                {
                                    On = r.GetProperty("on").GetBoolean(),
                                    From = Math.Clamp(r.GetProperty("from").GetInt32(), 0, 1439),
                                    To = Math.Clamp(r.GetProperty("to").GetInt32(), 0, 1439),
                                    Fx = r.GetProperty("fx").GetString() ?? "",
                                    Bright = Math.Clamp(r.GetProperty("bright").GetDouble(), 0, 1)
                                });
                            SceneRules.Rules = rules;
                            break;
                    }
                }
                catch (Exception ex) { Log("场景设置出错\n" + ex); }
                // This is sent even after a parse error, so the page is redrawn from the real
                // stored state.
                PostSceneUi();
                return true;

            // 驱动冲突卡片：关掉对方 / 忽略
            case "drv":
                string? act = m.GetProperty("a").GetString();
                var clash = drvHit;
                var banner = rzBan;
                // A Razer banner takes over the buttons. When one is shown, the driver-conflict
                // actions below never run.
                if (banner != null)
                {
                    // 占灯光横幅上的按钮（雷蛇 Chroma 的「暂停雷蛇幻彩 / 不用 / 好的 / 恢复」）
                    var rid = L.Id;
                    if (banner.Kind == RazerChroma.Kind.Restore)
                    {
                        // 恢复走用户动作
                        if (act == "quit") RazerChroma.RestorePending();
                        else if (act == "ignore") RazerChroma.ForgetPending();
                    }
                    else if (banner.Kind == RazerChroma.Kind.Working)
                    {
                        // 忙碌中别做事，免得重复停一次服务
                    }
                    else if (banner.Kind == RazerChroma.Kind.SdkActive)
                    {
                        // 只说明一下
                        if (act == "help") drvHelp = !drvHelp;
                        else if (act == "ignore") RazerSdk.InfoDismissed = true;    // 以后不再提示
                        // "help" on an SdkActive banner returns early so rzBan stays set and the
                        // toggled help text shows. Every other action falls through and clears the
                        // banner.
                        if (act == "help") { PostDrv(); return true; }
                    }
                    else if (act == "quit")
                    {
                        KMLog.Write(rid + ":用户点了「暂停雷蛇幻彩」", "[雷蛇幻彩]");
                        RazerChroma.PauseNow(rid);
                    }
                    else if (act == "help" && banner.Kind == RazerChroma.Kind.Ask)
                    {
                        KMLog.Write(rid + ":用户点了「以后自动暂停」", "[雷蛇幻彩]");
                        RazerChroma.Auto = true;
                        RazerChroma.PauseNow(rid);
                    }
                    else if (act == "help") drvHelp = !drvHelp;
                    else if (act == "ignore" && banner.Kind == RazerChroma.Kind.Ask)
                    {
                        KMLog.Write(rid + ":用户点了「不用」,不再提示暂停雷蛇幻彩", "[雷蛇幻彩]");
                        RazerChroma.Declined = true;
                    }
                    else if (act == "ignore") RazerChroma.Dismiss(rid);          // 收掉横幅
                    // Every other banner action, including one ignored while Working, clears the
                    // banner and rechecks. Until the check returns, PostDrv shows the driver
                    // banner or hides it.
                    rzBan = null; PostDrv(); DrvCheck();
                    return true;
                }
                if (clash == null) return true;
                if (act == "ignore")
                {
                    // Ignored is read, the process name is added, and the set is assigned back
                    // through Ignored, so the addition goes through its setter.
                    var s = DriverConflict.Ignored; s.Add(clash.Proc); DriverConflict.Ignored = s;
                    KMLog.Write($"用户点了「忽略」:以后不再提示 {clash.Name}({clash.Proc}.exe)", "[驱动冲突]");
                    drvHit = null; PostDrv();
                    return true;
                }
                if (act == "help") { drvHelp = !drvHelp; PostDrv(); return true; }
                // On the ASUS coexist case, "quit" only expands the guidance and no process is
                // stopped.
                if (act == "quit" && DriverConflict.AsusLaptopCoexist(L.Id, clash.Proc))
                {
                    // 奥创：不自动退出，展开正确配置的引导
                    drvHelp = true; PostDrv();
                    return true;
                }
                // Service or admin processes are never quit from here. drvQuitting blocks a second
                // quit while one is running.
                if (act == "quit" && !clash.Service && !drvQuitting)
                {
                    drvQuitting = true; PostDrv();                     // 立刻置忙，避免重复点击
                    // The quit runs on the thread pool. The follow-up is marshalled back with
                    // Invoke because it creates a Forms timer and touches window state.
                    _ = Task.Run(() => DriverConflict.Quit(clash))
                       .ContinueWith(_ => Invoke(new Action(() =>
                       {
                           // 至少等完整的 6 秒检测期再判断「没有关掉」
                           var goneAt = DateTime.Now.AddSeconds(6);
                           var t = new System.Windows.Forms.Timer { Interval = 1000 };
                           int tries = 0;
                           t.Tick += (_, _) =>
                           {
                               tries++;
                               // drvQuitting is cleared on the first tick because DrvCheck returns
                               // early while it is set.
                               drvQuitting = false; drvNote = DriverConflict.Find(L) != null && DateTime.Now >= goneAt ? L10n.L("没有关掉") : null;
                               DriverConflict.HostedByApp = null;
                               DrvCheck(); PostDrv();
                               // Polling stops as soon as a failure note is shown, or after six
                               // ticks whatever the outcome.
                               if (drvNote != null || tries >= 6) t.Stop();
                           };
                           t.Start();
                       })));
                }
            return true;
        }

        return false;
    }

    // 场景条件变化：所有打开的灯效窗口都刷新场景卡片
    internal static void SceneCatalogChanged()
    {
        foreach (LightsWebForm f in Application.OpenForms.OfType<LightsWebForm>())
            UiSafe.Post(f, f.PostSceneUi);
    }

    // 把场景状态 + 可用的灯效 / 帧率 / 亮度选项推给设置界面的那张「自动切换」卡片
    void PostSceneUi()
    {
        // Nothing is posted before the page has finished loading.
        if (!ready) return;
        var st = SceneRules.Current;
        Post(new
        {
            t = "sceneUi",
            isNew = ReactiveEffect.IsNewVersion("1.2.2"),
            lab = new
            {
                title = L10n.L("场景自动切换"), intro = L10n.L("满足条件时所有键盘临时换灯效 / 调暗 / 降帧率，条件结束自动恢复原来的设置；只在灯效正在播放时生效。"),
                lockL = L10n.L("锁屏时"), off = L10n.L("关灯"), keep = L10n.L("保持原灯效"),
                batL = L10n.L("用电池时"), noBat = L10n.L("这台电脑没有电池，这条不会触发。"),
                keepL = L10n.L("锁屏 / 屏保时继续推送"),
                keepNote = L10n.L("锁屏和屏保时照常推灯效，不进入闲置停发、显示器关闭也继续；电脑睡眠 / 休眠照常停。若同时开了上面的「锁屏时」规则，以那条为准。"),
                schedL = L10n.L("定时"), add = L10n.L("添加时段"),
                empty = L10n.L("还没有时段。例如：每天 23:00–07:00 调暗到 30%。"),
                every = L10n.L("每天"), noFx = L10n.L("不换灯效"), del = L10n.L("删除"),
                note = L10n.L("同时满足时：锁屏 > 游戏 > 定时；用电池时的帧率和亮度上限一直叠加。电脑睡眠、显示器关闭和闲置停发照旧优先。")
            },
            // 可选灯效，给场景卡片的灯效下拉用
            presets = PresetStore.Items.Select(p => new
            {
                name = p.Name,
                version = PresetStore.Version,
                @base = p.Base.Effect,
                ok = TemporaryTargetSession.ReferencesAvailable(new FxTarget("preset", p.Name).Encoded, L.Reactives, L.Effects, PresetStore.Items),
                locked = !SceneRules.ProOK,
                thumbId = p.Base.Kind == "gif" ? "g:" + p.Base.Effect : p.Base.Kind == "reactive" ? "r:" + p.Base.Effect : null
            }).ToArray(),
            fps = SceneRules.FpsChoices.Select(v => new { v, title = L10n.L("最多 {0} 帧/秒", v) }).ToArray(),
            br = SceneRules.BrightChoices.Select(v => new { v, title = BrLabel(v) }).ToArray(),
            s = new
            {
                lockOn = SceneRules.LockOn, lockFx = SceneRules.LockFx,
                lockKeep = LockKeep.On,
                batOn = SceneRules.BatteryOn, batFps = SceneRules.BatteryFps, batBright = SceneRules.BatteryBright,
                hasBat = SceneRules.Power.Item1,
                max = 4,
                rules = SceneRules.Rules.Select(r => new { on = r.On, from = r.From, to = r.To, fx = r.Fx, bright = r.Bright }).ToArray()
            },
            status = SceneRules.StatusText(),
            statusKind = st.NeedPro ? "warn" : st.Idle ? "idle" : "on",
            // 雷蛇幻彩 Chroma 接管开关
            rz = new { show = RazerChroma.ShowSetting, on = RazerChroma.Auto, title = L10n.L("雷蛇幻彩"), label = L10n.L("推灯效时自动暂停雷蛇幻彩"), note = L10n.L("推雷蛇键盘灯效时先暂停 Razer Chroma SDK / Stream 服务，避免两边抢灯闪烁；停止灯效、退出 Peldera 或关掉这个开关时自动恢复。不结束 Synapse，按键宏和 DPI 不受影响。没有以管理员身份运行时，Windows 会请你确认一次权限。"), status = RazerChroma.StatusText() }
        });
    }

    internal static string BrLabel(double v)
    {
        // Anything below 0.001 counts as no cap. Otherwise 0.3 shows as 30%.
        if (v < 0.001) return L10n.L("亮度不限");
        return L10n.L("亮度最高 {0}%", (int)Math.Round(v * 100));
    }

    // ---- 挡路检测 ----
    static readonly int[] RetryDelays = { 1000, 3000 };

    void DrvCheck()
    {
        // Skipped when the window is hidden or minimized, or while a quit is running. drvBusy
        // keeps the 4-second timer from stacking checks.
        if (!ready || drvBusy || drvQuitting || !Visible || WindowState == FormWindowState.Minimized) return;
        drvBusy = true;                                              // 节流:上一轮还没返回不再发
        // L is captured on the UI thread before the background work uses it.
        var lights = L;
        _ = Task.Run(() =>
        {
            RazerChroma.Banner? rb = null; DriverConflict.Hit? hit = null;
            // Each probe is caught separately, so a failure in one still lets the other report.
            try { rb = RazerChroma.BannerFor(DriverConflict.IsRazer(lights)); } catch { }
            try { hit = DriverConflict.Find(lights); } catch { }
            // 雷蛇幻彩已暂停或走 Chroma SDK 时，RazerAppEngine 不算抢灯光的驱动
            if (hit != null && (RazerChroma.IsPaused || RazerSdk.Active)
                && string.Equals(hit.Proc, "RazerAppEngine", StringComparison.OrdinalIgnoreCase))
                hit = null;
            return (rb, hit);
        }).ContinueWith(r => UiSafe.Post(this, () =>
        {
            drvBusy = false;
            // If the task faulted or was cancelled, both values default to null, which clears both
            // banners.
            var (rb, hit) = r.Status == TaskStatus.RanToCompletion ? r.Result : default;
            // Only a change of kind collapses the help text and logs. The same banner found on
            // every 4-second tick leaves the expanded help open.
            if (rb?.Kind != rzBan?.Kind)
            {
                drvHelp = false;                                     // 种类一变就收起说明
                if (rb?.Kind == RazerChroma.Kind.Ask)
                    KMLog.Write(L.Id + ":检测到雷蛇幻彩服务在运行(" + string.Join("、", rb.Services) + "),灯效窗口显示提示", "[雷蛇幻彩]");
            }
            rzBan = rb;
            // Banners are compared by process name, so the log line and the note reset happen once
            // per new or vanished process.
            if (hit?.Proc != drvHit?.Proc)                           // 换了一个（或消失了）才记一行
            {
                drvNote = null; drvHelp = false;
                if (hit != null) KMLog.Write($"{L.Id}:检测到 {hit.Name}({hit.Proc}.exe{(hit.Service ? ",系统服务 / 管理员权限" : "")})在运行,灯效窗口显示提示", "[驱动冲突]");
            }
            drvHit = hit;
            PostDrv();
        }));
    }

    void PostDrv()
    {
        if (!ready) return;
        // 雷蛇幻彩的接管优先占灯光横幅
        var rb = rzBan;
        // A Razer banner always replaces the driver-conflict banner.
        if (rb != null) { PostRzBanner(rb); return; }
        var c = drvHit;
        if (c == null) { Post(new { t = "drvBanner", show = false }); return; }
        bool coexist = DriverConflict.AsusLaptopCoexist(L.Id, c.Proc);
        bool sharedAsus = DriverConflict.SharedAsusLighting(c.Proc);
        // The quit button is left out (null) for the ASUS coexist case and for services.
        Post(new
        {
            t = "drvBanner",
            show = true,
            text = drvNote ?? L10n.L("{0} 正在运行，会抢键盘灯光", c.Name),
            tip = L10n.L(sharedAsus
                ? "奥创还会控制主板、内存和其他外设。退出它可能让这些灯效变化；只交给 Peldera 控制键盘时，可先在 Aura Sync 中取消这把键盘的同步。"
                : "它也会写键盘灯光，两边抢着写会闪、或者把灯效换回去。"),
            // 系统服务 / 管理员权限进程不代为退出
            quit = (coexist || c.Service) ? null : (drvQuitting ? L10n.L("正在退出…") : L10n.L(sharedAsus ? "退出奥创" : "退出它")),
            busy = drvQuitting,
            // 奥创引导：只在 Aura Sync 里取消这把键盘
            help = coexist ? L10n.L("保留奥创") : sharedAsus ? L10n.L("同步设置") : (c.Service ? L10n.L("怎么关") : null),
            helpText = coexist && drvHelp ? L10n.L("奥创可以继续调性能和风扇，无需卸载。请在 Aura Sync 的同步设备中取消这台笔记本，并关闭 Aura Wallpaper 和游戏灯光联动；如果 Windows 动态光效已开启，也请关闭，避免多方同时控制。然后在 Peldera 停止并重新播放。无需停用性能或风扇相关服务；仍会被抢灯时，请复制诊断信息。")
                : sharedAsus && drvHelp ? L10n.L("在奥创 Aura Sync 的「同步设备」中仅取消这把键盘，保留主板、内存和其他设备。检查游戏灯光联动是否仍在控制键盘，再回到 Peldera 停止并重新播放。无需停止整机 LightingService。")
                : (c.Service && drvHelp) ? L10n.L("{0} 是系统服务或以管理员权限运行，Peldera 不会去停它。请打开它自己的设置关掉灯光控制 / 开机启动；或者按 Win+R 输入 services.msc，找到它，把「启动类型」改成「手动」再点「停止」。", c.Name) : null,
            ignore = L10n.L("忽略"),
        });
    }

    void PostRzBanner(RazerChroma.Banner b)
    {
        string why = L10n.L("只停 Razer Chroma SDK / Stream 服务，不结束 Synapse，按键宏和 DPI 照常；停止灯效或退出 Peldera 时自动恢复。");
        string sdkHow = L10n.L("打开 Razer Synapse →「Chroma」→「Chroma Apps」（Synapse 4 在「连接」/「Chroma 连接」→「应用」里），打开总开关并勾上 Peldera；有多个 Chroma 应用时把 Peldera 拖到最前面。前台游戏如果也用 Chroma，会暂时盖过 Peldera。改完后 Peldera 会在 10 秒内自动接上。");
        string adminHow = L10n.L("停服务需要管理员权限：点「暂停雷蛇幻彩」后在 Windows 的权限确认里点「是」。想以后不用再确认，可右键托盘图标，勾选「以管理员身份运行（游戏里也响应按键）」。");
        // Every arm builds the same anonymous shape with the same member types, hence the
        // (string?) casts. Change one arm's members and the switch no longer has a single type.
        var show = b.Kind switch
        {
            RazerChroma.Kind.Ask           => new { t = "drvBanner", show = true, text = L10n.L("雷蛇幻彩（Razer Chroma）正在运行，会和 Peldera 抢键盘灯光"), tip = why, quit = (string?)L10n.L("暂停雷蛇幻彩"), busy = false, help = (string?)L10n.L("以后自动暂停"), helpText = (string?)null, ignore = (string?)L10n.L("不用") },
            RazerChroma.Kind.Working       => new { t = "drvBanner", show = true, text = L10n.L("正在暂停雷蛇幻彩…"), tip = why, quit = (string?)L10n.L("正在处理…"), busy = true, help = (string?)null, helpText = (string?)null, ignore = (string?)null },
            RazerChroma.Kind.NeedAdmin     => new { t = "drvBanner", show = true, text = L10n.L("暂停雷蛇幻彩需要管理员权限"), tip = why, quit = (string?)L10n.L("暂停雷蛇幻彩"), busy = false, help = (string?)L10n.L("权限说明"), helpText = drvHelp ? adminHow : null, ignore = (string?)L10n.L("不用") },
            RazerChroma.Kind.SdkActive     => new { t = "drvBanner", show = true, text = L10n.L("检测到雷蛇 Synapse，已通过 Chroma 接管灯光"), tip = L10n.L("Peldera 注册成 Chroma 应用，由 Synapse 写键盘，两边不再抢；Synapse 重启后会自动重新接管；停止灯效时 Synapse 换回它自己的灯效。"), quit = (string?)null, busy = false, help = (string?)L10n.L("灯没变？"), helpText = drvHelp ? sdkHow : null, ignore = (string?)L10n.L("知道了") },
            RazerChroma.Kind.SdkDisabled   => new { t = "drvBanner", show = true, text = L10n.L("Synapse 里的 Chroma Apps 是关着的，Peldera 没法通过 Chroma 接管灯光"), tip = why, quit = (string?)L10n.L("暂停雷蛇幻彩"), busy = false, help = (string?)L10n.L("怎么打开"), helpText = drvHelp ? sdkHow : null, ignore = (string?)L10n.L("不用") },
            RazerChroma.Kind.Failed        => new { t = "drvBanner", show = true, text = L10n.L("没能暂停雷蛇幻彩，可以重试，或从 Synapse 托盘图标里退出它"), tip = why, quit = (string?)L10n.L("重试"), busy = false, help = (string?)null, helpText = (string?)null, ignore = (string?)L10n.L("不用") },
            // 恢复失败：一行，挂着「恢复」
            _                              => new { t = "drvBanner", show = true, text = L10n.L("上次暂停的雷蛇幻彩服务还没恢复"), tip = L10n.L("Peldera 上次没有正常退出，暂停的 Chroma 服务没来得及重新启动。"), quit = (string?)L10n.L("恢复雷蛇幻彩"), busy = false, help = (string?)null, helpText = (string?)null, ignore = (string?)L10n.L("不用") },
        };
        Post(show);
    }

}
