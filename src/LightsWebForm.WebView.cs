using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery;

/// <summary>「按键和灯效」窗口:灯效列表/编辑在网页里,这里只管窗口和 C# 入口。</summary>
internal sealed partial class LightsWebForm : Form
{
    protected override void WndProc(ref Message m)
    {
        // 进入/退出尺寸移动循环时告诉页面一声。
        base.WndProc(ref m);
        if (ready && (m.Msg == WM_ENTERSIZEMOVE || m.Msg == WM_EXITSIZEMOVE))
            Post(new { t = "sizeMove", v = m.Msg == WM_ENTERSIZEMOVE });
    }

    private async Task Init() //网页控件的初始化
    {
        // Each call takes a new generation number. Every await below is followed by a generation
        // check, so an older round that resumes late returns without touching the form.
        int gen = ++initGen;                // 结构重建会换代,旧回合发现过期就退出
        initBusy = true; initFailed = false; HideFailure();
        bool repaired = false;
        try
        {
            while (true)
            {
                var (kind, err) = await TryInit();
                if (gen != initGen) return;      // 重试期间又调了 Open()(比如设置窗换了语言),由新一轮处理
                if (kind == InitFail.None)
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();   // CreateAsync 已经返回,只等页面内部资源/脚本
                    // CreateAsync succeeding only means the control exists. ready is set once the
                    // page reports in, so this polls every 200 ms for up to 20 s, which is about
                    // 100 checks.
                    while (!ready && sw.ElapsedMilliseconds < 20000 && !IsDisposed && gen == initGen)
                        await Task.Delay(200);
                    // Leaving here skips the retry counter entirely, so a closed or superseded
                    // window never shows the failure panel.
                    if (gen != initGen || IsDisposed) return;           // 超时期间窗口被关掉:别弹失败页,也别再建控件
                    if (ready) { initTries = 0; return; }
                    kind = InitFail.Other;
                    err = new TimeoutException($"页面 {20} 秒没加载出来(导航失败或页面脚本卡住)" + (navError != null ? ":" + navError : ""));
                }
                if (IsDisposed) return;                                 // 窗口已关,什么都不弹
                Log($"WebView2 初始化失败(第 {initTries + 1} 次,{kind})加载器 {WebView2Native.ExpectedPath} · {WebView2Native.Trace}\n{err}");

                // 加载器坏了(缺文件/装了卡巴斯基没白名单):先悄悄修一次,再试。
                // 修不好(比如解压根本没复制完整)再走下面的失败页。
                if (kind == InitFail.Loader && !repaired)
                {
                    // Repair runs at most once per Init call. A second loader failure in the same
                    // call counts as an ordinary retry.
                    repaired = true;
                    await Task.Run(WebView2Native.Repair);
                }

                // A missing runtime is never retried. For everything else, with N entries in
                // RetryDelays there are N+1 attempts before the panel is shown.
                if (kind == InitFail.Runtime || initTries >= RetryDelays.Length)
                {
                    Log($"WebView2 放弃重试:{kind} · 加载器 {WebView2Native.ExpectedPath} · {err?.GetType().Name} {err?.Message}");
                    initFailed = true;              // 已经告知过用户,不再触发结构重建
                    ShowFailure(kind, err);
                    return;
                }
                // initTries also picks the user data folder in TryInit, so each retry starts in a
                // fresh cache directory.
                await Task.Delay(RetryDelays[initTries++]);
                if (IsDisposed || gen != initGen) return;
                ResetWeb();
            }
        }
        finally { if (gen == initGen) initBusy = false; }
    }

    // 超时兜底:卡巴斯基等杀软注入旧版 WebView2 加载器时,await 可以永远挂起不出异常(已实测)。
    // 超了就按「加载失败」处理,走重试/失败页,绝不让设置窗口看起来什么都没发生。
    // 稍后才到来的结果和异常一律吞掉。
    private static async Task<T> WithTimeout<T>(Task<T> t, string what)
    {
        // Failures come back wrapped in a new Exception whose InnerException is the original, so
        // Classify has to walk the inner chain to find loader or runtime types. After a timeout
        // the abandoned task is still observed, so a late fault never becomes an unobserved
        // exception.
        try { return await t.WaitAsync(TimeSpan.FromSeconds(15)); }
        catch (TimeoutException te) { _ = t.ContinueWith(done => _ = (done.IsCompletedSuccessfully ? done.Result : default)); throw new TimeoutException($"{what} 超时 15 秒 · {te.Message}", te); }
        catch (Exception ex) { _ = t.ContinueWith(done => _ = done.Exception); throw new Exception($"{what} 失败:{ex}", ex); }
    }
    /// <summary>
    /// The plain Task is turned into a Task&lt;int&gt; so the generic timeout can be reused.
    /// GetResult rethrows the original exception instead of an AggregateException, which keeps the
    /// inner type visible to Classify.
    /// </summary>
    private static async Task WithTimeout(Task t, string what) => await WithTimeout(t.ContinueWith(done => { done.GetAwaiter().GetResult(); return 0; }, TaskScheduler.Default), what);

    /// <summary>跑一次创建。None=成功;Runtime=没装 WebView2 运行时(别重试);Loader=缺加载器/加载器坏了;Other=其它。</summary>
    private async Task<(InitFail, Exception?)> TryInit()
    {
        try
        {
            // 查探 WebView2 运行时装了没有:放在后台线程里查,不阻塞界面;查不到版本就说没装,弹那个有帮助的页面。
            var runtime = await Task.Run(() => CoreWebView2Environment.GetAvailableBrowserVersionString());
            if (string.IsNullOrEmpty(runtime)) return (InitFail.Runtime, null);
            // Returning None lets Init's wait loop see IsDisposed and leave quietly instead of
            // reporting a failure.
            if (IsDisposed) return (InitFail.None, null);   // 窗口已关,不再建控件
        }
        catch (Exception ex) { return (Classify(ex), ex); }   // 查探本身出错就按异常分类
        try
        {   // 用户数据缓存固定放 LocalAppData
            // For example, a non-elevated second attempt uses LocalAppData\Peldera\WebView2-1.
            // Elevated and normal runs never share a folder.
            var udf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", (Admin.IsElevated ? "WebView2-admin" : "WebView2") + (initTries > 0 ? "-" + initTries : ""));   // 重试换目录:绕开被卡巴锁住的缓存文件
            var w = this.web;   // 局部抓住:超了先放弃的旧回合若稍后才完成,只能收拾自己的控件,绝不碰后来建好的新控件
            navError = null;
            var env = await WithTimeout(CoreWebView2Environment.CreateAsync(null, udf), "CreateAsync");
            await WithTimeout(w.EnsureCoreWebView2Async(env), "EnsureCoreWebView2Async");
            // w is compared with this.web because a timed-out round can finish after ResetWeb has
            // installed a new control.
            if (IsDisposed || !ReferenceEquals(w, this.web)) return (InitFail.None, null);   // 窗口已关或换了新控件,什么都不做

            // 导航失败时记一笔,超时提示里带上
            web.CoreWebView2.NavigationCompleted += (_, e) => { if (!e.IsSuccess) { navError = e.WebErrorStatus.ToString(); Log($"页面导航失败:{navError}"); } };
            await KeymapPage.Attach(web.CoreWebView2);
            await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(L10n.PageScript());
            // 窗口打开/关闭动画脚本即使失败也不能挡住页面:动画更新只是视觉增强,界面和消息通道才是契约。
            try { await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WinAnim.PageScript(web)); } catch (Exception ex) { Log($"注入窗口打开动画脚本出错\n{ex}"); }

            var st = web.CoreWebView2.Settings;
            st.AreDefaultContextMenusEnabled = false; st.AreDevToolsEnabled = false;
            st.IsZoomControlEnabled = false; st.IsStatusBarEnabled = false; try { st.IsSwipeNavigationEnabled = false; } catch { }
            st.AreBrowserAcceleratorKeysEnabled = false; st.IsPinchZoomEnabled = false;

            web.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                // Ordinal prefix match: a message from any other origin is dropped before parsing.
                if (!e.Source.StartsWith(Origin, StringComparison.Ordinal)) return;   // 只认自己网页发来的
                long pt = KMPerf.Stamp(); string tag = "?";
                try
                {
                    var root = JsonDocument.Parse(e.WebMessageAsJson).RootElement;
                    // tag stays "?" unless the root is an object with a string "t", so the timing
                    // entry is still recorded for malformed messages.
                    if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("t", out var tt) && tt.ValueKind == JsonValueKind.String) tag = tt.GetString()!;
                    OnMessage(root);
                }
                catch (Exception ex) { Log($"消息处理出错 {e.WebMessageAsJson[..Math.Min(80, e.WebMessageAsJson.Length)]}\n{ex}"); }
                finally { KMPerf.UiOp("灯效窗口·" + tag, pt); }
            };
            web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;   // 不许弹新窗口 / 不往外跳
            // 网页只允许跳转到自己的虚拟域名;任何外部 URL 都拦住(导航和弹窗两条路)。
            web.CoreWebView2.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith(Origin, StringComparison.Ordinal)) e.Cancel = true; };

            // 网页进程意外崩了(杀软/驱动/极端用户脚本):不处理的话界面就成黑块,用户只能手动关重开。
            // 能重载就重载,不行就换一份新控件;闹得太凶(一小时内超过 5 次)就认了,
            // 让主窗口退回旧版灯光窗口,至少还有东西能用。
            web.CoreWebView2.ProcessFailed += (_, e) => OnProcessFailed(e.ProcessFailedKind);

            // 页面和背景图片都走虚拟域名;背景图片的真实文件路径由 WinLook.BgFile 解析。
            web.CoreWebView2.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            web.CoreWebView2.WebResourceRequested += (_, e) =>
            {
                // Origin.Length + 5 skips "look/". For example, "look/a%20b.jpg?v=2" becomes "a
                // b.jpg". The query string is dropped before unescaping.
                if (e.Request.Uri.StartsWith(Origin + "look/"))
                {
                    var f = WinLook.BgFile(Uri.UnescapeDataString(e.Request.Uri[(Origin.Length + 5)..].Split('?')[0]));
                    // The content type is image/webp only for a ".webp" ending. Every other file
                    // is sent as image/jpeg.
                    if (f == null || !File.Exists(f)) e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                    else e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(File.OpenRead(f), 200, "OK",
                        $"Content-Type: {(f.EndsWith(".webp") ? "image/webp" : "image/jpeg")}\r\nCache-Control: max-age=31536000");
                    return;
                }
                // Only index.html (with or without a query) and settings-page.js are served from
                // embedded resources. Any other path under Origin gets a 404.
                var js = e.Request.Uri == Origin + "settings-page.js";
                if (!js && !e.Request.Uri.StartsWith(Origin + "index.html")) { e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", ""); return; }
                var s = typeof(LightsWebForm).Assembly.GetManifestResourceStream(js ? "ui.settings-page.js" : "ui.index.html");
                e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(s, 200, "OK",
                    js ? "Content-Type: text/javascript; charset=utf-8" : "Content-Type: text/html; charset=utf-8");
            };
            web.CoreWebView2.Navigate(Origin + "index.html");
            return (InitFail.None, null);
        }
        catch (Exception ex) { return (Classify(ex), ex); }
    }

    /// <summary>加载器没放对 = 结构性问题,不该按瞬时问题重试;WebView2 运行时丢了单独归一类。</summary>
    private static InitFail Classify(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is WebView2RuntimeNotFoundException) return InitFail.Runtime;
            if (e is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException) return InitFail.Loader;
        }
        return InitFail.Other;
    }

    // 重建 WebView2 控件:换掉并 Dispose 掉旧的(初始化一直失败的控件会缓存住异常)
    private void ResetWeb()
    {
        // ready is cleared so that Post-driven callers and the timer stop until the new page
        // reports ready again.
        ready = false; timer.Stop();
        var old = web;
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = glassOn ? Color.Transparent : BackColor };
        SuspendLayout();
        Controls.Remove(old); Controls.Add(web);
        if (failPanel != null) failPanel.BringToFront();   // 失败面板留在最上面,不被新控件挡住
        ResumeLayout();
        // The old control is disposed only after the new one is in place, so the form is never
        // left without a web control.
        try { old.Dispose(); } catch (Exception e) { Log($"释放旧 WebView2 控件出错\n{e}"); }
    }

    /// <summary>WebView2 初始化彻底失败:显示同色失败面板——重试 / 用旧版窗口 / 装运行时教程。</summary>
    private void ShowFailure(InitFail kind, Exception? err)
    {
        if (IsDisposed) return;
        // The panel is built once and reused. Only the two labels change between failures.
        if (failPanel == null)
        {
            var dark = Theme.Dark;
            var panelBg = dark ? Color.FromArgb(18, 19, 24) : Color.FromArgb(243, 244, 246);
            failPanel = new Panel { Dock = DockStyle.Fill, BackColor = panelBg, Padding = new Padding(48) };
            var col = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = panelBg };
            failText = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(640, 0), Font = new Font(Font.FontFamily, 11f), ForeColor = dark ? Color.FromArgb(230, 232, 238) : Color.FromArgb(28, 30, 36), Margin = new Padding(0, 0, 0, 16) };
            var row = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = panelBg, Margin = new Padding(0, 0, 0, 12) };
            var retry = new Button { Text = L10n.L("重试"), AutoSize = true, Padding = new Padding(12, 4, 12, 4), UseVisualStyleBackColor = true };
            retry.Click += (_, _) => RetryInit();
            var legacy = new Button { Text = L10n.L("用旧版窗口打开"), AutoSize = true, Padding = new Padding(12, 4, 12, 4), UseVisualStyleBackColor = true };
            legacy.Click += (_, _) => Failed?.Invoke();
            row.Controls.Add(retry); row.Controls.Add(legacy);
            var linkColor = dark ? Color.FromArgb(120, 170, 255) : Color.FromArgb(30, 100, 220);
            var link = new LinkLabel { Text = L10n.L("下载 Microsoft Edge WebView2 运行时"), AutoSize = true, LinkColor = linkColor, Margin = new Padding(0, 0, 0, 16) };
            link.LinkClicked += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WebView2RuntimeUrl) { UseShellExecute = true }); } catch { } };
            failDetail = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(640, 0), ForeColor = dark ? Color.FromArgb(150, 154, 166) : Color.FromArgb(100, 104, 116), Font = new Font(Font.FontFamily, 8.5f) };
            col.Controls.AddRange(new Control[] { failText, row, link, failDetail });
            failPanel.Controls.Add(col);
            Controls.Add(failPanel);   // Fill:盖住网页控件
        }
        failText!.Text = kind switch
        {
            InitFail.Loader => L10n.L("灯效窗口加载失败：缺少 WebView2 组件。请重新解压完整的 Peldera 文件夹，或安装 Microsoft Edge WebView2 运行时；如果装了卡巴斯基等安全软件，请把 Peldera 文件夹加入白名单。"),
            InitFail.Runtime => L10n.L("灯效窗口加载失败：这台电脑没有安装 Microsoft Edge WebView2 运行时。请点下面的链接下载安装，装好后点「重试」。"),
            _ => L10n.L("灯效窗口加载失败：WebView2 没能启动。请点「重试」，或者先用旧版窗口；如果装了卡巴斯基等安全软件，请把 Peldera 文件夹加入白名单。"),
        };
        // Only the first line of the message is shown. The loader path is always appended.
        failDetail!.Text = (err != null ? err.GetType().Name + ": " + err.Message.Split('\n')[0].Trim() + "\n" : "") +
            "WebView2Loader: " + WebView2Native.ExpectedPath;
        web.Visible = false; failPanel.Visible = true; failPanel.BringToFront();
    }

    private void HideFailure()
    {
        if (failPanel != null) failPanel.Visible = false;
        web.Visible = true;
    }

    /// <summary>强制重试:成功了失败面板会被 HideFailure 藏起。初始化进行中就忽略这次点击。</summary>
    private void RetryInit()
    {
        // This ignores clicks while a round is running. Otherwise two Init calls would race on the
        // same control.
        if (initBusy) return;
        initTries = 0;
        ResetWeb();
        _ = Init();
    }

    /// <summary>结构重建会换代,上一轮若还在等初始化回来会发现过期而悄悄退出。</summary>
    private void RestartInit()
    {
        initGen++;       // 作废可能还在跑的旧回合
        // The superseded round's finally will not clear initBusy because its gen no longer
        // matches, so it has to be cleared here.
        initBusy = false;
        initTries = 0;   // 新页面就是新的一次初始化,不是同一次的增加
        ResetWeb();
        _ = Init();
    }

    // WebView2 的网页进程意外崩了(杀软/驱动/极端用户脚本):不处理就是一块黑的界面,用户只能手动关重开。
    // 兜底:先尽快重载,重载不好就换控件重建;一小时里坏得太凶(>5 次)就认了,退回旧版灯光窗口让主窗口打开。
    private void OnProcessFailed(CoreWebView2ProcessFailedKind kind)
    {
        if (CrashWatch.SessionEnding)
        {
            Log($"WebView2 进程出错:{kind}(正在注销 / 关机,先不恢复)");
            // 注销/关机要是没真发生,过一分钟再补一次恢复
            Task.Delay(61000).ContinueWith(_ => UiSafe.Post(this, () => { if (!IsDisposed && !CrashWatch.SessionEnding) OnProcessFailed(kind); }));
            return;
        }
        Log($"WebView2 进程出错:{kind}");
        CrashGuard.Report($"灯效窗口 WebView2 进程出错:{kind}(自动恢复)", null, false);
        // Only exits and hangs of the browser or renderer blank the page. Other kinds are logged
        // and reported but left alone.
        if (kind is not (CoreWebView2ProcessFailedKind.BrowserProcessExited or CoreWebView2ProcessFailedKind.RenderProcessExited
                     or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive or CoreWebView2ProcessFailedKind.FrameRenderProcessExited)) return;   // GPU/工作线程这类不影响页面
        // Sliding one-hour window: the sixth failure within an hour switches to the old window.
        webRestarts.RemoveAll(t => DateTime.UtcNow - t > TimeSpan.FromHours(1));
        webRestarts.Add(DateTime.UtcNow);
        ready = false; timer.Stop();
        if (webRestarts.Count > 5)
        {
            Log("WebView2 一小时里出错太多次,换回旧窗口");
            // Posted rather than invoked so that disposing this form happens after the
            // ProcessFailed handler has returned.
            UiSafe.Post(this, () => Failed?.Invoke());   // 主窗口收尾会 Dispose 本窗口,必须离开当前 stack
            return;
        }
        var rebuild = kind == CoreWebView2ProcessFailedKind.BrowserProcessExited;   // 浏览器进程没了,只能换新控件
        if (!rebuild)
        {
            try { web.CoreWebView2?.Reload(); } catch (Exception e) { Log($"重新载入失败,换新控件\n{e}"); rebuild = true; }
        }
        if (rebuild)
        {
            UiSafe.Post(this, async () =>
            {
                // RestartInit starts Init without awaiting it, so this catch only sees exceptions
                // thrown before Init's first await.
                try { if (IsDisposed) return; RestartInit(); await Task.CompletedTask; }   // Init 是 async,方法体不会同步跑完
                catch (Exception e) { Log($"WebView2 重建失败\n{e}"); Failed?.Invoke(); }
            });
        }
    }

    private static void Log(string s) { try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "ui.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] {s}\n"); } catch { } }
    private string SafeScreen() { try { var s = Screen.FromControl(this); return s.DeviceName + s.WorkingArea; } catch { return "?"; } }

    private static bool OffScreen(System.Drawing.Rectangle r)
    {
        // Windows parks minimized windows near -32000, so such coordinates count as off-screen
        // even if a monitor reports otherwise. Any error counts as on-screen.
        try { return r.X <= -30000 || r.Y <= -30000 || !Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(r)); }
        catch { return false; }
    }

    public static void UiLog(string s) => Log(s);

    public void ShowAndFocus()
    {
        if (!Visible)
        {
            if (PlacedBySwitch || !IsHandleCreated) PlacedBySwitch = false;
            else WinLook.RestoreBounds(this, "bounds");
        }
        var r = WindowState == FormWindowState.Minimized ? RestoreBounds : Bounds;
        if (OffScreen(r))
        {
            UiLog($"窗口在屏幕外 {r},放回屏幕正中");
            FitWindow();
        }
        WinAnim.Show(this, web, ready, Show);
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // Toggling TopMost on and back raises the window without leaving it pinned when the
        // setting is off.
        TopMost = true; TopMost = WinLook.TopMost;   // 先置顶一下把窗口提到最前,再恢复设置
        Activate();
        // A failed or unfinished page is rebuilt instead of being fed data. Nothing below runs
        // until ready is set.
        if ((initFailed || !ready) && !initBusy) { RetryInit(); return; }
        long pt = KMPerf.Stamp();
        if (ready)
        {
            SendGroups();
            SendSettings();
            timer.Start();
            SendTrialNotice();
        }
        KMPerf.UiOp("灯效窗口·打开", pt);
    }

    // 窗口放回当前屏幕正中,按默认尺寸摆好,最多占工作区 92%
    private void FitWindow()
    {
        if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
        var wa = Screen.FromControl(this).WorkingArea;
        var want = this.LogicalToDeviceUnits(new System.Drawing.Size(1360, 860));
        // The client size is converted to device units and the frame is added back. For example,
        // at 150% scaling 1360x860 becomes 2040x1290 plus the frame. On a 1920x1040 work area that
        // is capped at 1766x956.
        int w = Math.Min(want.Width + (Width - ClientSize.Width), wa.Width * 92 / 100);
        int h = Math.Min(want.Height + (Height - ClientSize.Height), wa.Height * 92 / 100);
        Bounds = new System.Drawing.Rectangle(wa.X + (wa.Width - w) / 2, wa.Y + (wa.Height - h) / 2, w, h);
        WinLook.SaveBounds(this, "bounds");
    }

    private void SendTrialNotice()
    {
        if (!Pro.TrialNoticePending || Pro.Unlocked) return;
        // The flag is cleared before sending, so the notice goes out at most once even if
        // SendLocked throws.
        Pro.TrialNoticePending = false;
        SendLocked(null); // 沿用锁定通道发试用提示
    }

    private void DualOwnFirst(string k)
    {
        // Scope 2 is written only when it differs, so stDirty is set only on a real change.
        if (ReactiveEffect.IsDualKey(k) && L.Player.CurrentName is { } n && DualFx.NativeNames.Contains(n) && ReactiveEffect.DualScopeOf(L.P, n) != 2)
        { ReactiveEffect.SetDualScope(L.P, n, 2); stDirty = true; }
    }

    /// <summary>
    /// Before CoreWebView2 exists, messages are silently dropped.
    /// </summary>
    private void Post(object o) { if (web.CoreWebView2 != null) try { web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(o, Json)); } catch (Exception e) { Log($"发送出错\n{e}"); } }

    /// <summary>页面报来的顶栏底色:标题栏、圆角描边和窗口底色跟着走。</summary>
    private void SetPageBg(string css)
    {
        // rgb(…) / rgba(…) 都接得住
        var n = (css ?? "").Replace("rgba", "").Replace("rgb", "").Trim('(', ')', ' ').Split(',');
        // For example, "rgba(10, 20, 30, 0.5)" splits into four parts and the alpha is ignored.
        // Fewer than three integers leaves everything unchanged.
        if (n.Length < 3 || !int.TryParse(n[0].Trim(), out var r) || !int.TryParse(n[1].Trim(), out var g) || !int.TryParse(n[2].Trim(), out var b)) return;
        var c = Color.FromArgb(Math.Clamp(r, 0, 255), Math.Clamp(g, 0, 255), Math.Clamp(b, 0, 255));
        // Uses the unclamped values. For example, rgb(18,19,24) gives (5382+11153+2736)/1000 = 19,
        // which counts as dark.
        var dk = (r * 299 + g * 587 + b * 114) / 1000 < 128;                  // 背景暗不暗 = 窗口上的字是白还是黑
        if (dk != pageDark) { pageDark = dk; if (WinLook.Backdrop != "off") WinLook.ApplyBackdrop(this, pageDark); }   // 亮/暗区和字色一起换
        pageBg = c;                                       // 先记下,关着效果时页面无背景色的兜底要用
        WinLook.ApplyCaption(this, c);                    // 顶栏换色时标题栏跟着走
        if (WinShape.Active(this)) WinLook.ApplyCorner(this, RimColor);   // 圆角描边跟着顶栏颜色变
        if (WinLook.Backdrop != "off") return;            // 半透明效果开着时窗口底色不跟页面:不然页面背景挡住桌面,效果就看不见了
        if (c.ToArgb() == BackColor.ToArgb()) return;
        BackColor = c;
        try { web.DefaultBackgroundColor = c; }
        catch (Exception e) { Log($"设窗口底色出错\n{e}"); }
    }

    /// <summary>
    /// With the backdrop on, the rim uses alpha 170 so the effect shows through. Before the page
    /// reports a colour, it falls back to the theme colour.
    /// </summary>
    private Color RimColor => pageBg.IsEmpty ? (glassOn ? Color.FromArgb(170, Theme.Dark ? Color.FromArgb(18, 19, 24) : Color.FromArgb(243, 244, 246)) : BackColor) : (glassOn ? Color.FromArgb(170, pageBg) : pageBg);

    // 背景效果、置顶、圆角和界面缩放一起重新应用
    private void ApplyLook()
    {
        if (IsDisposed) return;
        if (TopMost != WinLook.TopMost) TopMost = WinLook.TopMost;
        var want = WinLook.Backdrop != "off";
        // With the backdrop on, this block runs on every call, not only on a change, so backdrop
        // and caption are reapplied each time.
        if (want != glassOn || want)
        {   // 半透明效果开着时窗口底色设黑、WebView2 底色透明
            glassOn = want;
            var c = want ? Color.Black : (pageBg.IsEmpty ? BackColor : pageBg);
            BackColor = c;
            try { web.DefaultBackgroundColor = want ? Color.Transparent : c; }
            catch (Exception e) { Log($"设窗口底色出错\n{e}"); }
            WinLook.ApplyBackdrop(this, pageDark);
            WinLook.ApplyCaption(this, pageBg.IsEmpty ? BackColor : pageBg);
            Invalidate();
        }
        WinLook.ApplyCorner(this, RimColor);
        // The 0.001 tolerance avoids resetting the zoom when float noise is the only difference.
        try { if (web.CoreWebView2 != null && Math.Abs(web.ZoomFactor - WinLook.Zoom) > 0.001) web.ZoomFactor = WinLook.Zoom; }   // 整页等比放大,留白/圆角随之按比例
        catch (Exception e) { Log($"界面缩放出错\n{e}"); }
        if (ready) Post(WinLook.Ui());
    }

    private static string Id(ReactiveEffect r) => "r:" + r.Name;
    private static string Id(GifEffect g) => "g:" + g.Name;
}
