using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using HidSharp;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery;

/// <summary>
/// 改键窗口：单例、WebView2。页面（ui.keymap.html）从程序资源里提供，不走网络、不在磁盘上。
/// </summary>
sealed class KeymapForm : Form
{
    /// <summary>
    /// One window is shared across all Open calls. It is rebuilt when disposed or when init fails.
    /// </summary>
    private static KeymapForm? shared;

    /// <summary>打开改键窗口。prefer 非空：预选这个键盘。tab：0 改键、1 宏、2 设置；-1 保持当前。</summary>
    public static void Open(Board? prefer = null, int tab = 0)
    {
        if (!Compat.WebUiSupported)
        {
            MessageBox.Show(L10n.L("改键窗口需要 Windows 10 或 11（它用的新界面在 Windows 7 / 8 上显示不了）。") +
                "\n\n" + L10n.L("灯效、电量等其它功能照常使用。"), L10n.L("Peldera 改键"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        if (shared is null || shared.IsDisposed) shared = new KeymapForm();
        // A hand-feel session is open on a different board. If it is saving, or the user declines
        // to drop unsaved changes, the current board and tab are kept; otherwise the session is
        // ended and the board released.
        if (shared.he is not null && prefer is not null && !ReferenceEquals(shared.he.L.Board, prefer)) // 按键手感还开在别的键盘上：确认后让它写回再释放
        {
            if (shared.he.Saving || (shared.he.Dirty &&
                MessageBox.Show(shared, L10n.L("有改动还没保存到键盘") + "\n\n" +
                    L10n.L("切换键盘会放弃这些改动,键盘内存里试过的值也会写回原来的。"),
                    L10n.L("按键手感"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK))
            {
                // A tab of -1 leaves pendingTab untouched, so the page stays on the tab it shows
                // now.
                prefer = shared.prefer; tab = -1;
            }
            else shared.EndHe();
        }
        shared.prefer = prefer; if (tab >= 0) shared.pendingTab = tab;
        WinAnim.Show(shared, shared.web, shared.ready, shared.Show);
        if (shared.WindowState == FormWindowState.Minimized) shared.WindowState = FormWindowState.Normal;
        shared.Activate();
        // Until the page has sent "ready", nothing is pushed here. The "init" sent on ready
        // carries the preferred board and pendingTab instead.
        if (shared.ready) { shared.selId = shared.PreferId() ?? shared.selId; shared.SendAll("update"); }
    }

    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    private readonly KeymapEngine eng = KeymapEngine.Shared;
    private readonly List<Action> heEndDone = new(); // 按键手感收尾排队：写入/释放是后台线程，关窗、重开别等它
    private Board? prefer;
    private string? selId;

    private KeymapForm()
    {
        Text = L10n.L("Peldera 改键"); Icon = Program.AppIcon;
        HandleCreated += (_, _) => { WinLook.HideCaptionText(this); WinLook.ApplyCorner(this); }; // 顶栏图标旁不再写那行字
        { var look = () => UiSafe.Post(this, () => WinLook.ApplyCorner(this)); WinLook.Changed += look; Disposed += (_, _) => WinLook.Changed -= look; } // 3D/2D 一改就跟着换
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(1240, 780); // 同 WebView2 一起定下来：自动尺寸时它铺满了外壳，外壳照它撑大，缩不下来、窗口越撑越大
        MinimumSize = new Size(1000, 690); // 页面里角落这组一起到 960 宽，窗口再窄就得压四栏
        StartPosition = FormStartPosition.CenterScreen; WinLook.Remember(this, "keymap");
        BackColor = Theme.Dark ? Color.FromArgb(0x12, 0x13, 0x18) : Color.FromArgb(0xF3, 0xF4, 0xF6); // 保持整体底色
        web.DefaultBackgroundColor = BackColor; // 页面出来前先是这个底色
        Controls.Add(web); Theme.Apply(this);
        eng.Changed += OnEngine; FormClosing += OnClosing;
        // 切到别的窗口就停下录制
        Deactivate += (_, _) => EndRec("cancel", "窗口切走了");
        // 重新激活：重新探测键盘，补推一次当前状态
        Activated += (_, _) => { eng.Reprobe(); if (ready) SendAll("update"); };
        Load += async (_, _) =>
        {
            // 兜底：窗口比眼前屏幕还大（显示器被拔了又插回别的地方）
            var wa = Screen.FromControl(this).WorkingArea;
            // For example, with a 1920×1040 working area and a 2000×800 window, the window moves
            // to the area's corner plus 20 and shrinks to 1880 wide.
            if (Width > wa.Width || Height > wa.Height)
                Bounds = new Rectangle(wa.X + 20, wa.Y + 20, Math.Min(Width, wa.Width - 40), Math.Min(Height, wa.Height - 40));
            await Init();
        };
    }

    // 键盘来了/走了、配置换代：推一次。引擎的事件在后台/读线程上，回 UI 线程
    private void OnEngine() { if (ready && Visible) UiSafe.Post(this, () => SendAll("update")); }

    //=== 初始化 ===

    private bool ready;

    // 切页签：WebView2 没成功亮相就保留，页面 ready 时再切
    private int? pendingTab;

    private const string Origin = "https://peldera.app.local/";

    private async Task Init()
    {
        try
        {
            // Elevated and normal runs get separate WebView2 user data folders, so the two never
            // share one.
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera",
                Admin.IsElevated ? "WebView2-admin" : "WebView2");
            // 拨不到 WebView2 的运行时下载地址时 CreateAsync/EnsureCoreWebView2Async 不返回也不抛，窗口就永远卡在「加载中」，
            // 所以两步都设超时：到时抛出去，由下面的 catch 弃掉这个窗口、提示原因（已装好的机子这两步都是几十毫秒）
            var envTask = CoreWebView2Environment.CreateAsync(null, data);
            // The timed-out task may still fault later. Observing its exception stops it from
            // surfacing as an unobserved task exception.
            if (await Task.WhenAny(envTask, Task.Delay(TimeSpan.FromSeconds(30))) != envTask)
            { _ = envTask.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted); throw new TimeoutException("CreateAsync 30s"); }
            var env = await envTask;
            var ensure = web.EnsureCoreWebView2Async(env);
            if (await Task.WhenAny(ensure, Task.Delay(TimeSpan.FromSeconds(30))) != ensure)
            { _ = ensure.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted); throw new TimeoutException("EnsureCoreWebView2Async 30s"); }
            await ensure;
            // The form may have been disposed while awaiting. Touching CoreWebView2 after that
            // would throw.
            if (IsDisposed) return;
            await KeymapPage.Attach(web.CoreWebView2);
            await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(L10n.PageScript());
            try { await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(WinAnim.PageScript(web)); } catch { }
            var s = web.CoreWebView2.Settings;
            s.AreDefaultContextMenusEnabled = false; s.AreDevToolsEnabled = false; s.IsZoomControlEnabled = false;
            s.IsStatusBarEnabled = false; s.AreBrowserAcceleratorKeysEnabled = false; s.IsPinchZoomEnabled = false;
            // The message type is pulled out only to label the timing entry. Any exception from
            // parsing or handling is logged here and never reaches WebView2; a missing "t" or
            // other required field in OnMessage ends up here too.
            web.CoreWebView2.WebMessageReceived += (_, e) => { long tb = KMPerf.Stamp(); string tn="?"; try { var m = JsonDocument.Parse(e.WebMessageAsJson).RootElement; if(m.ValueKind==JsonValueKind.Object&&m.TryGetProperty("t",out var tp)&&tp.ValueKind==JsonValueKind.String)tn=tp.GetString()!; OnMessage(m); } catch (Exception ex) { KeymapEngine.Log("窗口消息出错 " + ex.Message); } finally { KMPerf.UiOp("改键窗口·"+tn,tb); } };
            web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true; // 外链不开新窗口（页面里 target=_blank 的链接会走到这）
            web.CoreWebView2.ProcessFailed += (_, e) =>                         // 渲染进程没了界面就灰了：记日志、报告，能恢复的就重新加载
            {
                KeymapEngine.Log("改键窗口 WebView2 进程出错:" + e.ProcessFailedKind);
                if (!CrashWatch.SessionEnding)
                    CrashGuard.Report("改键窗口 WebView2 进程出错:" + e.ProcessFailedKind + "(自动恢复)", null);
                // A renderer loss is recoverable. ready is cleared so nothing is pushed to a dead
                // page, and the reloaded page sends "ready" again, which triggers a fresh "init".
                if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited or
                    CoreWebView2ProcessFailedKind.RenderProcessUnresponsive or CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
                { ready = false; try { web.CoreWebView2.Reload(); } catch { } }
                else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) // 浏览器进程没了：弃掉这个窗口
                    UiSafe.Post(this, () =>
                    {
                        EndRec("cancel", "改键窗口 WebView2 没了");
                        eng.Changed -= OnEngine; if (ReferenceEquals(shared, this)) shared = null;
                        Hide();
                        EndHe(() => Dispose(), "gone");
                    });
            };
            // 页面从程序资源里提供：给 WebView2 一个假的域名，只认 keymap.html
            web.CoreWebView2.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            web.CoreWebView2.WebResourceRequested += (_, e) =>
            {
                // Every other path under the fake origin gets a 404. StartsWith lets a query
                // string or fragment after keymap.html through.
                if (!e.Request.Uri.StartsWith(Origin + "keymap.html"))
                { e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", ""); return; }
                var page = typeof(KeymapForm).Assembly.GetManifestResourceStream("ui.keymap.html");
                e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(page, 200, "OK", "Content-Type: text/html; charset=utf-8");
            };
            web.CoreWebView2.Navigate(Origin + "keymap.html");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!ready && !IsDisposed && sw.ElapsedMilliseconds < 20_000) await Task.Delay(200);
            if (!ready && !IsDisposed) throw new TimeoutException("keymap.html 20s 没 ready");
        }
        catch (Exception ex)
        {
            // A disposed form cannot own a message box. The second check covers disposal while the
            // modal box was open.
            if (IsDisposed) return;
            KeymapEngine.Log("改键窗口 WebView2 初始化失败 " + ex.GetType().Name + " " + ex.Message);
            MessageBox.Show(this, L10n.L("改键窗口需要 WebView2 运行库(Windows 10 / 11 一般自带)。") + "\n" + ex.Message,
                L10n.L("Peldera 改键"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (IsDisposed) return;
            EndRec("cancel", "改键窗口加载失败");
            // The detach order matches the browser-exit path: stop engine pushes, drop the shared
            // reference, hide, then dispose only after the hand-feel teardown.
            eng.Changed -= OnEngine; if (ReferenceEquals(shared, this)) shared = null;
            Hide();
            EndHe(() => Dispose(), "gone");
        }
    }

    //=== 页面消息 ===

    private void Post(object o) { try { if (web.CoreWebView2 is not null) web.CoreWebView2.PostWebMessageAsJson(o as string ?? JsonSerializer.Serialize(o)); } catch (Exception e) { KeymapEngine.Log("改键窗口发送出错 " + e.Message); } }

    // 读过的设备(VID:PID) → 产品名；读不出来的记成「键盘 VID:PID」
    private static readonly Dictionary<string,string?> productName = new();

    // HID 上按 VID:PID 读产品名，读过的记下来。
    // 设备正被读线程占着（DevGate）时不去读，先用型号名；读不出来就叫「键盘 VID:PID」。
    private static string HidName(int vid, int pid)
    {
        string key = $"{vid:X4}:{pid:X4}";
        if (productName.TryGetValue(key, out string? known)) return known ?? key;
        // While the device is busy, the fallback name is not cached, so the real product name is
        // tried again next time.
        if (DevGate.Busy(vid, pid)) return KeymapEngine.BoardFor(vid, pid)?.Title ?? L10n.L("键盘 {0}", key);
        try { string? n = DeviceList.Local.GetHidDevices(vid, pid).Select(d => { try { return d.GetProductName(); } catch { return null; } })
            .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim(); if (!string.IsNullOrEmpty(n)) return productName[key] = n; } catch { }
        // A name that could not be read is cached too, so the HID read is not retried for this
        // device.
        return productName[key] = L10n.L("键盘 {0}", key);
    }

    // 预选的那块键盘的标识（VID:PID）；拿不到返回 null
    private string? PreferId()
    {
        Board? b = prefer; if (b is null) return null;
        var devs = eng.Keyboards();
        KMDevice? d = devs.FirstOrDefault(x => KeymapEngine.BoardFor(x.Vid, x.Pid) == b) // 插着的同一型号，只取第一个
            ?? devs.FirstOrDefault(x => b.TagMatches($"VID_{x.Vid:X4}&PID_{x.Pid:X4}")); // 型号识别失败时按硬件 ID 套
        if (d is not null) return d.Vp;
        // When no device is plugged in, the id is built from the board's tag. For example,
        // "VID_1A2B&PID_3C4D" gives "1A2B:3C4D", and any other tag shape gives null.
        var mm = Regex.Match(b.DeviceTag ?? "", @"^VID_([0-9A-F]{4})&PID_([0-9A-F]{4})$", RegexOptions.IgnoreCase);
        return mm.Success ? mm.Groups[1].Value.ToUpperInvariant() + ":" + mm.Groups[2].Value.ToUpperInvariant() : null;
    }

    // 页面下拉里的对象：插着的键盘 + 存过配置还没插上的 + 一套「所有键盘」。Connected 让页面把没插的画成灰的
    private sealed record Target(string Id, string Name, bool Connected, int? Vid, int? Pid, KeySlot[] Keys);

    private List<Target> Targets()
    {
        var list = new List<Target>();
        // Ids are deduplicated and the first entry wins. The preferred board therefore keeps its
        // own title and key list even when it is also connected or has a saved profile.
        void add(Target t) { if (!list.Any(x => x.Id == t.Id)) list.Add(t); }
        var devs = eng.Keyboards();
        // 预选的那块键盘排在最前面
        if (prefer is not null && PreferId() is { } pid)
        {
            // This relies on the id being "VID:PID" in hex. For example, "1A2B:3C4D" gives vid
            // 0x1A2B and pid 0x3C4D.
            var pp = pid.Split(':'); int vid = Convert.ToInt32(pp[0], 16), pd = Convert.ToInt32(pp[1], 16);
            add(new Target(pid, prefer.Title, devs.Any(d => d.Vp == pid), vid, pd, prefer.Keys));
        }
        foreach (var d in devs)
        {
            var b = KeymapEngine.BoardFor(d.Vid, d.Pid);
            add(new Target(d.Vp, b?.Title ?? HidName(d.Vid,d.Pid), true, d.Vid, d.Pid, b?.Keys ?? KeyMap.K99));
        }
        foreach (var p in eng.Config.Profiles.Where(p => p.Id != "*"))
            add(new Target(p.Id, (p.Name ?? p.Id) + L10n.L("(没插)"), false, p.VendorId, p.ProductId, KeymapEngine.KeysOf(p) ?? KeyMap.K99));
        // The "*" entry is always added last, so the list is never empty. SendAll relies on that
        // when it falls back to targets[0].
        add(new Target("*", "所有键盘(没单独设置的)", true, null, null, KeyMap.K99));
        return list;
    }

    private object TargetJson(Target t)
    {
        // layerDefault is 53 when any key has code 53, and 57 otherwise.
        int layout = t.Keys.Any(k => k.Code == 53) ? 53 : 57;
        string? bid = t.Vid is { } v && t.Pid is { } p ? KeymapEngine.BoardFor(v, p)?.Id : null;
        return new { id = t.Id, name = t.Name, connected = t.Connected, vid = t.Vid, pid = t.Pid, layerDefault = layout,
            board = bid,
            he = t.Vid is { } av && t.Pid is { } ap && KeymapEngine.BoardFor(av, ap)?.Id is { } hb && HeParams.Supported(hb),
            hard = HardJson(t), hardOn = KeymapEngine.HardOwned(t.Id),
            keys = t.Keys.Select(k => new { s = k.Slot, n = k.Name, c = k.Code, x = k.Rect.X, y = k.Rect.Y, w = k.Rect.Width, h = k.Rect.Height }) };
    }

    // 各键盘改过的热区范围：随状态一起下发
    private static JsonObject HotRangeJson(List<Target> ts)
    {
        var o = new JsonObject();
        // One entry per board id, even when several targets share a board. Only kinds changed from
        // their default are included.
        foreach (string bid in ts.Select(t => t.Vid is { } v && t.Pid is { } p ? KeymapEngine.BoardFor(v, p)?.Id : null)
            .Where(b => b is not null).Distinct()!)
        {
            var one = new JsonObject();
            foreach (string kind in HotRange.Specs.Keys)
                if (!HotRange.IsDefault(bid, kind))
                { var (lo, hi) = HotRange.Get(bid, kind); one[kind] = new JsonArray(lo, hi); }
            if (one.Count > 0) o[bid] = one;
        }
        return o;
    }

    //=== 往页面发状态 ===

    private void SendAll(string kind)
    {
        var targets = Targets();
        // Keep the current selection while it still exists. Otherwise pick the preferred board if
        // it is listed, else the first target.
        if (selId is null || !targets.Any(t => t.Id == selId)) selId = PreferId() is { } wn && targets.Any(t => t.Id == wn) ? wn : targets[0].Id;

        var msg = new JsonObject
        {
            ["t"] = kind, ["sel"] = selId,
            ["targets"] = JsonSerializer.SerializeToNode(targets.Select(TargetJson).ToList()),
            ["config"] = JsonNode.Parse(eng.Config.ToJson()),
            ["hookWarn"] = eng.HookProblem,
            ["layerHint"] = KeymapLayerHint.Enabled,
            ["hintColors"] = JsonSerializer.SerializeToNode(KeymapLayerHint.LegendJson()),
            ["adminHint"] = eng.AdminHint, ["notepadHint"] = eng.NotepadHint,
            ["hardMacro"] = JsonSerializer.SerializeToNode(HardMacroJson()),
            ["hotRange"] = HotRangeJson(targets) // 改过的热区范围
        };
        // pendingTab is sent once and then cleared, so later updates do not switch tabs again.
        if (pendingTab is { } tb) { msg["tab"] = tb; pendingTab = null; }
        // The static tables are sent only with "init", when the page has just loaded.
        if (kind == "init")
        {
            msg["ver"] = typeof(KeymapForm).Assembly.GetName().Version?.ToString(3);
            msg["elevated"] = Admin.IsElevated; // 以管理员身份运行：顶栏加一个「返回普通模式」按钮
            msg["names"] = JsonSerializer.SerializeToNode(KMKeys.Table.Select(k => new { u = k.Usage, n = k.Name }).ToList());
            msg["media"] = JsonSerializer.SerializeToNode(KMMedia.List.Select(m => new { id = m.Item1, title = m.Item3, @short = m.Item4 }).ToList());
            msg["peldera"] = JsonSerializer.SerializeToNode(KMPeldera.List.Select(m => new { id = m.Item1, title = m.Item2, @short = m.Item3, group = m.Item4, desc = KMPeldera.Descs.GetValueOrDefault(m.Item1), only = KMPeldera.BoardOnly.TryGetValue(m.Item1, out var bs) ? bs : KMPeldera.ZoneActs.Contains(m.Item1) ? KmZones.BoardsFor(m.Item1) : null }).ToList());
            msg["recommended"] = JsonSerializer.SerializeToNode(KMPeldera.Recommended.Select(r => new { u = r.Item1, a = r.Item2 }).ToList());
            msg["hardSupported"] = string.Join(L10n.L("、"), OnboardKeymap.Drivers.Select(d => HardDev(d.Title)));
            msg["hardDir"] = OnboardBackups.Dir;
            msg["hardMedia"] = JsonSerializer.SerializeToNode(HardMedia.Select(x => new { u = x.Item1, t = x.Item2 }).ToList());
            msg["hardCombos"] = JsonSerializer.SerializeToNode(HardCombosJson());
        }
        Post(msg.ToJsonString());
    }

    //=== 从页面来的消息 ===

    private void OnMessage(JsonElement m)
    {
        // While onboard writing is switched off remotely, a matching message only gets an alert
        // and is not handled further.
        if (RemoteConfig.OnboardWriteMessage(m) && RemoteConfig.FeatureNote("onboard_write") is { } hwOff) { Post(new { t = "alert", title = hwOff, text = "" }); return; }
        switch (m.GetProperty("t").GetString())
        {
            case "jsError":
                // 页面脚本里抛出的错写进日志
                KeymapEngine.Log("改键页面脚本出错 " + m.GetProperty("msg").GetString() + " @ " + m.GetProperty("at").GetString());
                break;
            case "ready": ready = true; SendAll("init"); break;
            // Only the selection changes here. No state is pushed back to the page.
            case "select": selId = m.GetProperty("id").GetString(); break;
            case "enable": eng.Update(c => c.Enabled = m.GetProperty("v").GetBoolean()); break;
            case "layerHint":
                { bool LhOn = m.GetProperty("v").GetBoolean(); KeymapLayerHint.Enabled = LhOn;
                  KMLog.Write("设置:按住层键显示快捷键 " + (LhOn ? "开" : "关"), "[改键·层键提示]"); } break;
            case "hintColor": KeymapLayerHint.SetColor(m.TryGetProperty("i", out var ci) && ci.ValueKind == JsonValueKind.Number ? ci.GetInt32() : null, m.GetProperty("c").GetString()); break;
            case "hintColorsReset": KeymapLayerHint.ResetColors(); KMLog.Write("提示色恢复默认", "[改键·层键提示]"); SendAll("update"); break;
            case "setProfile":
                {
                    var p = JsonSerializer.Deserialize<KMProfile>(m.GetProperty("profile").GetRawText(), KMConfig.Json);
                    if (p is null || string.IsNullOrEmpty(p.Id)) break;
                    p.Base  ??= new(); p.Fn ??= new();
                    // When the page sends no knob settings, the stored ones are kept instead of
                    // being wiped.
                    p.Knobs ??= eng.Profile(p.Id)?.Knobs; // 页面没带旋钮设置：原样留着
                    eng.SetProfile(p);
                    break;
                }
            case "resetAll":
                {
                    string id = m.GetProperty("id").GetString()!;
                    // Profiles with knob settings only lose their key changes. The rest are
                    // removed afterwards, so the knob settings survive the reset.
                    eng.Update(c =>
                    {
                        foreach (var p in c.Profiles.Where(p => p.Id == id && p.Knobs is not null))
                        { p.Base = new(); p.Fn = new(); p.LayerKey = null; }
                        c.Profiles.RemoveAll(p => p.Id == id && p.Knobs is null); // 没有旋钮设置的整个删掉；有旋钮设置的只清按键改动
                    });
                    break;
                }
            case "rec":
                BeginRec(m.GetProperty("mode").GetString()!, m.TryGetProperty("tag", out var rt) ? rt.GetString() : "");
                break;
            case "recStop": EndRec(null, "点了停止"); break;
            case "setMacro":
                {
                    var d = JsonSerializer.Deserialize<KMMacroDef>(m.GetProperty("macro").GetRawText(), KMConfig.Json);
                    if (d is null || string.IsNullOrEmpty(d.Id)) break;
                    d.Steps ??= new();
                    // A macro is capped at its first 200 steps.
                    if (d.Steps.Count > 200) d.Steps = d.Steps.Take(200).ToList();
                    // A replaced macro keeps its onboard slot unless the page sent one.
                    eng.Update(c => { c.Macros ??= new(); int i = c.Macros.FindIndex(x => x.Id == d.Id); if (i >= 0) { if (!d.HardSlot.HasValue) d.HardSlot = c.Macros[i].HardSlot; c.Macros[i] = d; } else c.Macros.Add(d); });
                    break;
                }
            case "deleteMacro": { string id = m.GetProperty("id").GetString()!; KeymapEngine.Log("删宏 " + id); eng.Update(c => c.DeleteMacro(id)); break; }
            case "runMacro":
                {
                    var steps = JsonSerializer.Deserialize<List<KMStep>>(m.GetProperty("steps").GetRawText(), KMConfig.Json);
                    // An empty or missing step list runs nothing.
                    if (steps is null || steps.Count == 0) break;
                    KeymapEngine.LogRec("试运行宏 " + m.GetProperty("id").GetString());
                    KMRunner.Macro(steps, m.GetProperty("interval").GetInt32());
                    break;
                }
            case "pickApp": PickApp(); break;
            case "hotRange":
                {
                    // 各键盘的热区范围：改了就写进配置，键盘不记
                    string? bid = m.GetProperty("board").GetString(), hk = m.GetProperty("kind").GetString();
                    if (bid is null || hk is null || !HotRange.Specs.ContainsKey(hk)) break;
                    if (m.TryGetProperty("reset", out var rr) && rr.ValueKind == JsonValueKind.True) { HotRange.Reset(bid, hk); break; }
                    HotRange.Set(bid, hk, m.TryGetProperty("lo", out var lo) && lo.ValueKind == JsonValueKind.Number ? lo.GetDouble() : null,
                        m.TryGetProperty("hi", out var hi) && hi.ValueKind == JsonValueKind.Number ? hi.GetDouble() : null);
                    break;
                }
            // Clone so the element stays usable after this callback returns, because OnHe may
            // queue it or use it later from BeginInvoke.
            case "he": OnHe(m.Clone()); break;
            case "heEnd": EndHe(why: m.TryGetProperty("why", out var wy) ? wy.GetString()! : "switch"); break;
            case "notepad": try { Process.Start(new ProcessStartInfo("notepad.exe") { UseShellExecute = true }); } catch { } break;
            case "restartAdmin": KeymapEngine.Log("改键窗口:以管理员身份重启"); BeginInvoke(new Action(() => TrayApp.Instance?.RestartAsAdmin())); break; // 异步：回到消息循环再重启
            case "diag":
                {
                    string d = eng.Diagnose();
                    KeymapEngine.Log("诊断:\n" + d);
                    // 诊断信息自动复制到剪贴板
                    try { Clipboard.SetText(d); Post(new { t = "alert", title = L10n.L("诊断信息已复制到剪贴板"), text = L10n.L("粘贴发给作者就行。先按几下改过的键再点「诊断」，最近的按键会一起带上。") + "\n\n" + d }); }
                    catch (Exception ex) { Post(new { t = "alert", title = L10n.L("复制失败"), text = ex.Message + "\n\n" + d }); }
                    break;
                }
            case "export": Export(m.GetProperty("id").GetString()!, m.GetProperty("name").GetString()); break;
            case "import": Import(m.GetProperty("id").GetString()!, m.GetProperty("name").GetString()); break;
            case "answer":
                // The import answer is applied only while a parsed file is still pending.
                // pendingCfg is cleared whatever the answer, and every answer is then also offered
                // to HardAnswer, which ignores ids that are not restores.
                if (m.GetProperty("id").GetString() == "import" && pendingCfg is not null)
                {
                    if (m.GetProperty("ok").GetBoolean()) ApplyImport(true);
                }
                if (m.GetProperty("id").GetString() == "import") pendingCfg = null;
                HardAnswer(m.GetProperty("id").GetString()!, m.GetProperty("ok").GetBoolean());
                break;
            case "hardMode":
                eng.SetHardOwned(m.GetProperty("id").GetString()!, m.GetProperty("on").GetBoolean());
                SendAll("update");
                break;
            case "hardRead": HardRead(m.GetProperty("id").GetString()!, m.GetProperty("profile").GetInt32()); break;
            case "hardSetCurrent": HardSetCurrent(m.GetProperty("id").GetString()!, m.GetProperty("profile").GetInt32()); break;
            case "hardMacroSlot": HardMacroSlot(m.GetProperty("id").GetString()!, m.GetProperty("macro").GetString()!, m.GetProperty("layer").GetInt32(), m.GetProperty("slot").GetInt32()); break;
            case "hardImportFn": HardImportFn(m.GetProperty("id").GetString()!, m.GetProperty("layer").GetInt32()); break;
            case "hardImportFnApply": HardImportFnApply(); break;
            case "hardSave": HardSave(m.GetProperty("id").GetString()!, m.GetProperty("profile").GetInt32(), m.GetProperty("changes"), m.TryGetProperty("fw", out var fw) && fw.ValueKind == JsonValueKind.Array ? fw.EnumerateArray().Select(x => x.GetString()!).ToList() : null); break;
            case "hardFactoryFn": HardFactoryFn(m.GetProperty("id").GetString()!); break;
            case "hardRestore": HardRestore(m.GetProperty("id").GetString()!); break;
            case "hardFactory": HardFactory(m.GetProperty("id").GetString()!); break;
            case "hardFolder": HardFolder(m.GetProperty("id").GetString()!); break;
        }
    }

    // 选一个应用的 exe：调系统的文件选择窗口。选了就把路径带回去填进「应用」页
    private void PickApp()
    {
        using var d = new OpenFileDialog
        {
            Title = L10n.L("选择要打开的应用"),
            Filter = L10n.L("应用程序或快捷方式") + " (*.exe;*.lnk)|*.exe;*.lnk|" + L10n.L("所有文件") + " (*.*)|*.*",
            DereferenceLinks = false, // 快捷方式本身也能选，不替换成它指向的 exe
            CheckFileExists = true,
            InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs") // 开始菜单里是各应用的快捷方式
        };
        if (d.ShowDialog(this) == DialogResult.OK) Post(new { t = "app", path = d.FileName });
    }

    //=== 导出 / 导入 ===

    // 导出/导入对话框上次用的文件夹
    private const string DirKey = "keymap.exportDir";

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

    private static string LastDir
    {
        get
        {
            string d = Settings.String(DirKey);
            if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) return d;
            // 没记过：用系统的「下载」文件夹
            try
            {
                // The known folder the comment above calls Downloads. 0 means success, and the
                // returned string must be freed with CoTaskMemFree.
                if (SHGetKnownFolderPath(Guid.Parse("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out IntPtr p) == 0)
                {
                    string? r = Marshal.PtrToStringUni(p); Marshal.FreeCoTaskMem(p);
                    if (Directory.Exists(r)) return r;
                }
            }
            catch { }
            // This is the fallback when the stored folder is gone and the known-folder lookup
            // fails.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }

    private void Export(string id, string? name)
    {
        // 文件名里去掉不能用的字符
        string part = string.Join(" ", (name ?? L10n.L("所有键盘")).Split(Path.GetInvalidFileNameChars().Concat(new[] { '\n' }).ToArray(), StringSplitOptions.RemoveEmptyEntries)).Trim();
        using var d = new SaveFileDialog
        {
            Title = L10n.L("导出改键"),
            Filter = L10n.L("Peldera 改键") + " (*.json)|*.json",
            FileName = L10n.L("Peldera-改键-{0}-{1}.json", part, DateTime.Now.ToString("MMdd")),
            InitialDirectory = LastDir, OverwritePrompt = true
        };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // The folder is remembered before the export runs, so it is kept even if writing the file
        // fails.
        try { Settings.Set(DirKey, Path.GetDirectoryName(d.FileName)); eng.Export(d.FileName, name, id); Post(new { t = "toast", text = L10n.L("已导出到 {0}", Path.GetFileName(d.FileName)) }); }
        catch (Exception e) { Post(new { t = "alert", title = L10n.L("导出失败"), text = e.Message }); }
    }

    private KMConfig? pendingCfg; // 待确认套用的文件内容；对话框答完就清
    private string? pendingImport;
    private string? pendingTarget;

    private void Import(string id, string? name)
    {
        using var d = new OpenFileDialog
        {
            Title = L10n.L("导入改键"),
            Filter = L10n.L("Peldera 改键") + " (*.json)|*.json|" + L10n.L("所有文件") + " (*.*)|*.*",
            InitialDirectory = LastDir
        };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        Settings.Set(DirKey, Path.GetDirectoryName(d.FileName));

        KMConfig f;
        try { f = KeymapEngine.ReadFile(d.FileName); }
        catch (Exception e) { Post(new { t = "alert", title = L10n.L("导入失败"), text = e is JsonException ? L10n.L("文件格式不对:{0}", e.Message) : L10n.Msg(e.Message) }); return; }

        pendingImport = d.FileName; pendingCfg = f; pendingTarget = id;
        // A file saved for a different board id asks before remapping. The answer comes back as
        // "answer" with id "import".
        if (f.ModelId is not null && f.ModelId != id)
        {
            string tgt = f.Model ?? f.ModelId;
            Post(new { t = "ask", id = "import", title = L10n.L("这个文件是 {0} 的改键，要套用到 {1} 吗？", tgt, name ?? ""),
                text = L10n.L("只把文件里 {0} 的那套改键套到 {1} 上，别的键盘的设置不变。", tgt, name ?? "") });
        }
        else ApplyImport(false);
    }

    private void ApplyImport(bool remap)
    {
        var f = pendingCfg; pendingCfg = null;
        if (f is null) return;
        f.MigrateInlineMacros();
        if (remap)
        {
            var src = f.Profiles.FirstOrDefault(p => p.Id == f.ModelId);
            if (src is null) { Post(new { t = "alert", title = L10n.L("文件里没有 {0} 的改键", f.Model ?? f.ModelId) }); return; }
            var tgt = Targets().FirstOrDefault(x => x.Id == pendingTarget);
            // The imported profile is renamed to the target's id and display name, with the "not
            // plugged in" suffix stripped. Any stored LocationId is dropped.
            src.Id = pendingTarget!; src.Name = pendingTarget == "*" ? "所有键盘" : (tgt?.Name ?? src.Name).Replace(L10n.L("(没插)"), "");
            src.VendorId = tgt?.Vid; src.ProductId = tgt?.Pid; src.LocationId = null;
            eng.Update(k => { int i = k.Profiles.FindIndex(x => x.Id == src.Id); if (i >= 0) k.Profiles[i] = src; else k.Profiles.Add(src); k.BringMacros(src, f); });
        }
        else eng.ImportAll(f);

        KeymapEngine.Log("导入改键 " + Path.GetFileName(pendingImport) + (remap ? "(套用到 " + pendingTarget + ")" : ""));
        Post(new { t = "toast", text = L10n.L("已导入") });
        SendAll("update");
    }

    //=== 录制 ===

    // 快捷键录制用 KMCapture；宏录制用 KMRecorder（逐键，时序和修饰沿都在里头）
    private string? recMode; // "combo" | "dev" | "macro"
    private KMCapture? recCap;
    private KMRecorder? recMac;
    private System.Windows.Forms.Timer? recIdle;

    private void BeginRec(string mode, string? tag)
    {
        // Only one recording runs at a time. The previous one ends without a cancel event to the
        // page.
        if (recMode is not null) EndRec(null, "开了新的录制");
        recMode = mode;
        if (mode == "macro") recMac = new KMRecorder();
        else recCap = new KMCapture(mode == "combo" ? KMCapture.Mode.Combo : KMCapture.Mode.Single);
        KeymapEngine.LogRec($"开始录:{tag}({mode});Peldera 改键暂停,系统快捷键吞掉");
        eng.BeginCapture((u, down, vp) => OnRecKey(u, down, vp));
    }

    private void OnRecKey(int u, bool down, string? vp)
    {
        if (recMode is null) return;
        if (recMac is not null)
        {
            var s = recMac.Feed(u, down, false);
            KeymapEngine.LogRec($"{KMKeys.Name(u)} {(down ? "按下" : "松开")}{(vp != null ? "(" + vp + ")" : "")} → {(s == null ? "不录" : s.Edge == null ? "按一下" : s.Edge == "down" ? "修饰键按下" : "修饰键松开")}");
            if (s is null) return;
            Post(new { t = "rec", ev = "step", step = s });
            // The idle timer is created once and reused. It restarts on every recorded step, so
            // recording ends 3 s after the last step that was kept.
            if (recIdle is null)
            {
                recIdle = new() { Interval = 3000 };
                recIdle.Tick += (_, _) => EndRec("end", "3 秒没按键");
            }
            recIdle.Stop(); recIdle.Start();
            return;
        }
        var r = recCap?.Feed(u, down, false);
        KeymapEngine.LogRec($"{KMKeys.Name(u)} {(down ? "按下" : "松开")} → {(r == null ? "继续等" : r.ToString())}");
        // EndRec gets no event here, so the page receives only "done" and not a cancel as well.
        if (r is KMCapture.Done d) { EndRec(null, "录到了"); Post(new { t = "rec", ev = "done", u = d.Usage, mods = d.Mods }); }
        else if (r is KMCapture.Cancel) EndRec("cancel", "按了 Esc");
    }

    private void EndRec(string? ev = null, string? why = null)
    {
        // Ending twice is harmless; only the first call releases the capture and logs.
        if (recMode is null) return;
        recMode = null; recCap = null; recMac = null;
        recIdle?.Stop();
        eng.EndCapture();
        KeymapEngine.LogRec("结束:" + why);
        if (ev is not null) Post(new { t = "rec", ev });
    }

    //=== 按键手感 ===

    private HeParamsHost? he;
    private HeParamsHost? heEnding; // 正在收尾（写回/释放键盘）的旧宿主
    private JsonElement? heQueued;  // 等旧宿主收尾完再处理的一条消息

    private void OnHe(JsonElement m)
    {
        string? bid = m.TryGetProperty("board", out var bd) ? bd.GetString() : null;
        var inner = m.GetProperty("m");
        string t = inner.TryGetProperty("t", out var tp) ? tp.GetString()! : "";
        // A message for another board ends the current session before anything else happens.
        if (he is not null && he.L.Id != bid) EndHe(why: "switch");   // 换了键盘 → 先放掉原来那块
        if (he is null)
        {
            if (t is not ("ready" or "retry")) return;      // 只有 ready / retry 才开新宿主
            // The old host still holds the board. Only the latest request is kept, and EndHe
            // replays it once the teardown finishes.
            if (heEnding is not null) { heQueued = m; return; } // 旧宿主还在收尾/释放键盘：先按在这儿，收尾完再开
            var l = bid is null ? null : Lights.All.FirstOrDefault(x => x.Id == bid);
            if (l is null) { Post(new { t = "he", m = new { t = "blocked", msg = L10n.L("这块键盘没连着,连上后再打开按键手感") } }); return; }
            BeginInvoke(new Action(() =>                     // 回到消息循环再开：宿主里会弹窗/等读线程，不能在 WebView2 的这条回调里做
            {
                // This is checked again because other messages may have run before this delegate
                // did. If a host now exists, the message goes to it rather than opening a second
                // one.
                if (IsDisposed || he is not null) { he?.OnMessage(inner); return; }  // 窗口没了就不开；已经有宿主就交给它
                var tgt = HeParamsHost.Gate(l, this);
                if (tgt is null) { Post(new { t = "he", m = new { t = "blocked" } }); return; }
                he = new HeParamsHost(l, tgt, this, o => Post(new { t = "he", m = o }));
                he.OnMessage(inner);
            }));
            return;
        }
        he.OnMessage(inner);
    }

    /// <summary>结束按键手感会话。done：收尾做完之后办的事（关窗口等）；why：告诉页面为什么结束</summary>
    private void EndHe(Action? done = null, string why = "switch")
    {
        // The done action is queued even when there is no session. It runs at once when nothing is
        // tearing down; otherwise the running Shutdown callback runs it.
        if (done is not null) heEndDone.Add(done);
        if (he is null) { if (heEnding is null) FlushHeDone(); return; }
        // heEnding is set before Shutdown starts, so OnHe queues a new session request instead of
        // opening a second host on the same board while this one is still writing back or
        // releasing it.
        var old = heEnding = he; he = null;
        Post(new { t = "he", m = new { t = "ended", why } });
        old.Shutdown(() =>
        {
            // Clear heEnding only if no newer ending session has replaced it. This runs before
            // FlushHeDone, so the queued actions, including a re-entrant Close, see no session in
            // progress.
            if (ReferenceEquals(heEnding, old)) heEnding = null;
            var q = heQueued; heQueued = null;
            FlushHeDone();
            // A request queued during teardown is replayed only while the window is still shown.
            // One that arrives after hiding or disposal is dropped.
            if (q is { } m && !IsDisposed && Visible) OnHe(m);
        });
    }

    private void FlushHeDone()
    {
        var ds = heEndDone.ToList(); heEndDone.Clear();
        foreach (var d in ds) try { d(); } catch (Exception ex) { KeymapEngine.Log("按键手感收尾出错 " + ex.Message); }
    }

    //=== 关窗口 ===

    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // 按键手感开着：等它收尾（写回/释放键盘）再关
        if (he is not null || heEnding is not null)
        {
            // 写的时候关窗口会写一半断掉；写入没法取消，只能拦住关窗口
            if (he is not null && he.Saving) { e.Cancel = true; Post(new { t = "toast", text = L10n.L("写入中,请勿拔线…(写前核对 → 写入 → 读回核对)") }); return; }
            // 有没保存的改动：先确认放弃
            if (he is not null && he.Dirty && e.CloseReason == CloseReason.UserClosing
                && MessageBox.Show(this, L10n.L("有改动还没保存到键盘") + "\n\n" + L10n.L("关掉窗口会放弃这些改动,键盘内存里试过的值也会写回原来的。"),
                    L10n.L("按键手感"), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) { e.Cancel = true; return; }
            // A user close only hides the window once teardown is done. Any other reason, such as
            // shutdown, calls Close again from the done callback so the form really closes.
            bool destroy = e.CloseReason == CloseReason.UserClosing;  // 用户点叉：收尾后只是藏起来；别的原因收尾完再真关
            // The close is always cancelled here. The callback runs only after the session has
            // finished, by which point he and heEnding are both null, so the second Close skips
            // this branch and takes the plain path below.
            e.Cancel = true;
            EndRec(null, "关窗口");
            Hide();
            EndHe(destroy ? null : () => { if (!IsDisposed) Close(); }, "closed");
            return;
        }
        EndRec(null, "关窗口");
        if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }     // 关按钮是藏起来，菜单里「退出」才真关
    }

    //=== 写进键盘的改键（板载配置）：读、写、还原 ===

    static void HLog(string s)
    {
        // Drops a leading "[改键]" tag (4 characters) because the log category already carries it.
        string m = s.StartsWith("[改键]") ? s[4..].TrimStart() : s;
        KMLog.Write(m, "[改键·写进键盘]");
    }

    private IOnboardKeymapDriver? DriverOf(Target? t) => t?.Vid is int v && t.Pid is int p
        ? OnboardKeymap.For(v, p, t.Name) : null;
    private IOnboardKeymapDriver? DriverOf(string id) => DriverOf(Targets().FirstOrDefault(x => x.Id == id));

    // 驱动给的设备名按界面语言翻译：整段有译文就用；末尾括号里的部分单独翻译、前面的型号保留；其余交给 L10n.Device
    public static string HardDev(string s)
    {
        if (L10n.Zh || string.IsNullOrEmpty(s)) return s;
        if (L10n.Has(s)) return L10n.L(s);
        // Splits a trailing bracket of either width off the model name. For example, "X (tail)"
        // translates only "tail" and rebuilds the bracket in the target language's style.
        var m = Regex.Match(s, @"^(.+?)\s*[（(]([^()（）]+)[)）]$");
        if (m.Success && L10n.Has(m.Groups[2].Value))
        {
            string tail = L10n.L(m.Groups[2].Value);
            return HardDev(m.Groups[1].Value) + (L10n.Lang == "en" ? " (" + tail + ")" : "（" + tail + "）");
        }
        return L10n.Device(s);
    }

    // 驱动给的说明：半角分号换成全角再整句翻译
    private static string NoteT(string? s)
        => L10n.Zh || string.IsNullOrEmpty(s) || L10n.Has(s) ? L10n.L(s) : L10n.Msg(s.Replace(";", "；"));

    private static string[]? LayersT(string[]? a) => L10n.Zh ? a : a?.Select(L10n.Msg).ToArray();

    // 英文且 n 为 1 时用单数句式（有「|1」译文才用）
    private static string LN(string zh, int n, params object[] a)
        => L10n.Lang == "en" && n == 1 && L10n.Has(zh + "|1") ? L10n.L(zh + "|1", a) : L10n.L(zh, a);

    // 键值 → 页面用的数组：类型、两个码，后面接原始字节（有的话）
    private static int[] KArr(MKKey k) => new[] { (int)k.Type, (int)k.Code1, (int)k.Code2 }
        .Concat(k.Raw?.Select(b => (int)b) ?? Enumerable.Empty<int>()).ToArray();
    private static JsonNode? KeysNode(MKKey[][]? l) => l is null ? null
        : JsonSerializer.SerializeToNode(l.Select(x => x.Select(KArr)).ToList());
    private static MKKey? ParseK(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Array) return null;
        var v = e.EnumerateArray().Select(x => x.TryGetInt32(out int n) ? n : -1).ToArray();
        // Fewer than three entries, a non-integer, or any value outside 0–255 rejects the whole
        // key.
        if (v.Length < 3 || v.Any(x => x < 0 || x > 255)) return null;
        return new MKKey((byte)v[0], (byte)v[1], (byte)v[2]) { Raw = v.Length > 3 ? v.Skip(3).Select(x => (byte)x).ToArray() : null };
    }

    // 原厂固件功能键：读出的键位里有的（可改时再加上原厂备份里的全集）；可改时另给可选清单和读不出原值的键
    private static void FwJson(JsonObject o, IOnboardKeymapDriver d, int profile, MKKey[][] user)
    {
        var fk = user.SelectMany(x => x).Concat(d.FirmwareFnEditable ? d.FactoryFirmwareFns() : Array.Empty<MKKey>())
            .Where(k => k.Type is not (0x00 or 0x10 or 0x30)).Distinct().ToList();
        o["fw"] = JsonSerializer.SerializeToNode(fk.Select(k => (k, fn: d.FirmwareFn(k))).Where(x => x.fn.HasValue)
            .Select(x => new { k = KArr(x.k), s = x.fn.Value.Item1, f = x.fn.Value.Item2, ts = L10n.Msg(x.fn.Value.Item1), tf = L10n.Msg(x.fn.Value.Item2), e = x.fn.Value.Item3 }).ToList());
        if (!d.FirmwareFnEditable) return;
        o["fwChoices"] = JsonSerializer.SerializeToNode(d.FactoryFirmwareFns().Select(KArr).ToList());
        var noFactory = new List<string>();
        for (int l = 0; l < user.Length; l++)
            for (int k = 0; k < user[l].Length; k++)
                if (IsFw(d, user[l][k]) && d.FactoryValue(profile, l, k) is null) noFactory.Add($"{l}:{k}");
        o["fwNoFactory"] = JsonSerializer.SerializeToNode(noFactory); // 备份里读不出原值的原厂功能键：不能改
    }
    // 原厂固件功能键（类型不是普通键/组合键/媒体键）：驱动说能改的才算
    private static bool IsFw(IOnboardKeymapDriver d, MKKey v) => d.FirmwareFnEditable
        && v.Type is not (0x00 or 0x10 or 0x30) && d.FirmwareFn(v) is { } fn && fn.Item3;

    // 组合键清单：Peldera 功能各自对应的组合键、写进键盘的宏各自对应的组合键
    private static object HardCombosJson() => new
    {
        peldera = KMHardPeldera.Order.Select(id => new { id, k = KMHardPeldera.Key(id) is { } a ? new int[] { a.Type, a.Code1, a.Code2 } : null, combo = KMHardPeldera.ComboName(id) }).ToList(),
        macro = Enumerable.Range(0, KMHardMacro.Count).Select(sl => new { k = new int[] { 0x10, KMHardMacro.Combo(sl).Value.Item2, KMHardMacro.Combo(sl).Value.Item1 }, combo = KMHardMacro.ComboName(sl) }).ToList()
    };
    private object HardMacroJson() => new { table = Enumerable.Range(0, KMHardMacro.Count).Select(KMHardPelderaKeys.MacroId).ToList(),
        preview = (eng.Config.Macros ?? new List<KMMacroDef>()).ToDictionary(m => m.Id, m => KMHardPelderaKeys.MacroSlot(m.Id, false)) };

    private object? HardJson(Target t)
    {
        var d = DriverOf(t);
        if (d is not null)
            return new { title = HardDev(d.Title), note = NoteT(d.Note), layers = LayersT(d.LayerNames),
                         defaults = d.HasDefaults, factory = File.Exists(d.FactoryPath), emptyWritable = d.EmptyWritable,
                         canSwitch = d.CanSwitchProfile, firmwareFn = d.FirmwareFnEditable, supportsCombo = d.SupportsCombo,
                         fnLayers = d.FnLayers.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value) };
        return null;
    }

    private static JsonObject Op(string k, string text, IEnumerable<string>? detail = null)
        => new() { ["k"] = k, ["text"] = text, ["detail"] = JsonSerializer.SerializeToNode((detail ?? Array.Empty<string>()).ToList()) };

    // 最近一次「读取键盘」读出的键位：保存、导入 Fn 组合都以它为准
    private sealed record HardSess(string Id, IOnboardKeymapDriver D, int Profile, MKKey[][] User);
    private HardSess? hs;
    private bool hardBusy;
    private (string kind, string id, string path) pendingHard;       // 等确认的还原
    private (string id, KMProfile profile, List<KMFnImport.Item> items, string src, int layerKey) pendingFn; // 等确认的 Fn 组合导入

    // 读写键盘放到后台线程；做完回 UI 线程把结果和日志发给页面
    private void HardRun(string id, IOnboardKeymapDriver d, string what, string busyT, string failT, Func<JsonObject, List<JsonObject>> work, Action? done = null)
    {
        // Only one board read or write runs at a time. hardBusy is cleared on the UI thread after
        // the result is posted.
        if (hardBusy) { Post(new { t = "toast", text = L10n.L("正在读写键盘,稍等") }); return; }
        hardBusy = true;
        Post(new { t = "hard", id, busy = true, msg = busyT });
        HLog(id + " " + what);
        Task.Run(() =>
        {
            var o = new JsonObject();
            List<JsonObject> log;
            // A failing step becomes a single "fail" log entry. done still runs, so callers must
            // cope with partial results.
            try { log = work(o); }
            catch (Exception e)
            {
                log = new List<JsonObject> { Op("fail", failT, new[] { L10n.Msg(e.Message) }) };
                HLog($"{id} {what}失败:{(e is OnboardException ? e.Message : e.ToString())}");
            }
            UiSafe.Post(this, () =>
            {
                hardBusy = false;
                o["t"] = "hard"; o["id"] = id; o["busy"] = false;
                // This is recomputed because the work may have just created the factory backup,
                // for example on a first read.
                o["factory"] = File.Exists(d.FactoryPath);
                o["log"] = new JsonArray(log.Select(x => (JsonNode)x).ToArray());
                Post(o.ToJsonString());
                done?.Invoke();
            });
        });
    }

    // 键盘里用到的 Peldera 功能键、宏键记下来（按设备）
    private void HardRecord(string id, IEnumerable<MKKey> ks)
    {
        // Only the part before "@" identifies the device.
        string dev = id.Split('@')[0];
        foreach (var k in ks.Where(k => KMHardPeldera.Action(k) is not null || KMHardMacro.Slot(k).HasValue).Distinct().ToList())
            KMHardPelderaKeys.Record(k, dev);
    }

    private void HardRead(string id, int profile)
    {
        var d = DriverOf(id); if (d is null) return;
        MKKey[][]? got = null;
        // Without a factory backup, this read first reads everything twice and saves the backup.
        bool first = !File.Exists(d.FactoryPath);
        HardRun(id, d, first ? "第一次用:完整读两遍、存原厂备份" : $"读取板载配置 {profile + 1}",
            first ? L10n.L("第一次用:完整读两遍、存原厂备份…") : L10n.L("读取板载配置 {0}…", profile + 1),
            first ? L10n.L("第一次用:完整读两遍、存原厂备份失败") : L10n.L("读取板载配置 {0}失败", profile + 1),
            o =>
            {
                var (n, saved) = d.EnsureFactory(HLog);
                o["profiles"] = n;
                o["layers"] = JsonSerializer.SerializeToNode(LayersT(d.LayerNames));
                o["fnLayers"] = JsonSerializer.SerializeToNode(d.FnLayers.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value));
                // The range check comes after EnsureFactory, so the factory backup is still saved
                // even when the requested profile does not exist.
                if (profile >= n) throw OnboardException.Refused($"这块键盘只有 {n} 个板载配置");
                var (dev, user, def) = d.ReadAll(profile, HLog);
                MKKey[][]? defs = d.HasDefaults ? def : null;
                // got is set on the worker thread and read in done on the UI thread. It stays null
                // if the work threw before reading, so no session is recorded.
                got = user;
                o["user"] = KeysNode(user); o["def"] = KeysNode(defs); o["profile"] = profile;
                FwJson(o, d, profile, user);
                if (d.CanSwitchProfile)
                {
                    int? cur = null;
                    try { cur = d.CurrentProfile(HLog); } catch (Exception e) { HLog("读当前板载配置失败:" + e.Message); }
                    o["current"] = cur;
                }
                // Only editable keys that have a default at the same layer and index are counted.
                // For example, 3 changed editable keys on layer 1 and 2 on layer 2 report 5.
                int? diff = defs is null ? null
                    : user.Select((l, li) => l.Where((k, i) => k.Editable && li < defs.Length && i < defs[li].Length && defs[li][i] != k).Count()).Sum();
                var log = new List<JsonObject> { Op("ok", diff is { } df
                    ? L10n.L("从「{0}」读出板载配置 {1} 的 {2} 层键位,和默认不一样的 {3} 个(蓝色)", HardDev(dev), profile + 1, user.Length, df)
                    : L10n.L("从「{0}」读出板载配置 {1} 的 {2} 层键位", HardDev(dev), profile + 1, user.Length)) };
                if (saved) log.Add(Op("ok", L10n.L("原厂备份已存好:{0} 个板载配置,连读两遍一致", n), new[] { L10n.L("出问题随时在「还原」里点「还原原厂配置」。"), d.FactoryPath }));
                return log;
            },
            () =>
            {
                if (got is null) return;
                hs = new HardSess(id, d, profile, got);
                HardRecord(id, got.SelectMany(x => x));
                Post(new { t = "hardMacro", macro = HardMacroJson() });
            });
    }

    private void HardSetCurrent(string id, int p)
    {
        var d = DriverOf(id); if (d is null || !d.CanSwitchProfile) return;
        HardRun(id, d, $"切到板载配置 {p + 1}", L10n.L("切到板载配置 {0}…", p + 1), L10n.L("切到板载配置 {0}失败", p + 1), o =>
        {
            d.SwitchProfile(p, HLog);
            int? cur = d.CurrentProfile(HLog);
            o["current"] = cur;
            return new List<JsonObject> { cur == p
                ? Op("ok", L10n.L("键盘已切到板载配置 {0}", p + 1))
                : Op("warn", cur is { } c ? L10n.L("切换后读到的当前配置是 板载配置 {0}", c + 1) : L10n.L("切换后读到的当前配置是 未知"),
                    new[] { L10n.L("键盘可能没接受切换,可以在键盘上用 Fn 组合键切。") }) };
        });
    }

    private void HardSave(string id, int profile, JsonElement changes, List<string>? fwLines = null)
    {
        var d = DriverOf(id); if (d is null) return;
        // A save is diffed against the last read. That read must be of the same board, the same
        // driver instance and the same profile, or the expected values passed to Save would be
        // wrong.
        if (hs is null || hs.Id != id || !ReferenceEquals(hs.D, d) || hs.Profile != profile)
        { Post(new { t = "alert", title = L10n.L("先点「读取键盘」"), text = L10n.L("要先读出键盘里现在的键位才能保存。") }); return; }
        MKKey[] fwAll = d.FirmwareFnEditable ? d.FactoryFirmwareFns() : Array.Empty<MKKey>();
        // 能写的键：普通键/媒体键，驱动允许的空键（透明），可改的原厂功能键
        bool Writable(MKKey k) => k.Editable || (k == MKKey.Empty && d.EmptyWritable) || IsFw(d, k);
        var ch = new Dictionary<int, Dictionary<int, MKKey>>();
        foreach (var lp in changes.EnumerateObject())
        {
            if (!int.TryParse(lp.Name, out int l) || l < 0 || l >= hs.User.Length) continue;
            foreach (var kp in lp.Value.EnumerateObject())
            {
                if (!int.TryParse(kp.Name, out int k) || k < 0 || k >= hs.User[l].Length || ParseK(kp.Value) is not { } v) continue;
                // A new value that is not of type 0x00, 0x10 or 0x30 is accepted only when it
                // appears in the factory backup's firmware function set. Other values are dropped
                // and logged.
                if (v.Type is not (0x00 or 0x10 or 0x30) && !fwAll.Contains(v)) { HLog($"层 {l + 1} 键 {k} 的新值不是原厂备份里的固件功能,丢掉"); continue; }
                // This aborts the whole save rather than skipping the key, because the firmware
                // key being replaced has no factory value to restore.
                if (IsFw(d, hs.User[l][k]) && d.FactoryValue(profile, l, k) is null)
                {
                    Post(new { t = "alert", title = L10n.L("不能改原厂功能键"), text = L10n.L("层 {0} 键 {1} 是原厂功能键,原厂备份里读不出它的原值,先撤销这一处再保存。", l + 1, k) });
                    return;
                }
                // Both the new value and the value being replaced must be writable. Otherwise only
                // this key is dropped.
                if (!Writable(v) || !Writable(hs.User[l][k])) { HLog($"层 {l + 1} 键 {k} 的改动不是普通键 / 媒体键" + (d.EmptyWritable ? " / 透明" : "") + ",丢掉"); continue; }
                if (!ch.TryGetValue(l, out var row)) ch[l] = row = new Dictionary<int, MKKey>();
                row[k] = v;
            }
        }
        // When every change was dropped, nothing is written and the page gets no result message.
        if (ch.Count == 0) return;
        // hs.User is the state the driver expects to find on the board before writing.
        var exp = hs.User;
        HardRecord(id, ch.Values.SelectMany(x => x.Values));
        HardRun(id, d, "保存到键盘", L10n.L("保存到键盘…"), L10n.L("保存到键盘失败"), o =>
        {
            o["clear"] = true;
            var r = d.Save(profile, ch, exp, HLog);
            var fw = fwLines ?? new List<string>();
            string head = (r.RolledBack > 0, fw.Count > 0) switch
            {
                (false, false) => L10n.L("保存到配置 {0}:写入 {1} 个键,读回核对通过 {2} 个", profile + 1, r.Written, r.Verified),
                (true, false) => L10n.L("保存到配置 {0}:写入 {1} 个键,读回核对通过 {2} 个,自动写回原值 {3} 个", profile + 1, r.Written, r.Verified, r.RolledBack),
                (false, true) => L10n.L("保存到配置 {0}:写入 {1} 个键,读回核对通过 {2} 个,其中原厂功能键 {3} 个", profile + 1, r.Written, r.Verified, fw.Count),
                (true, true) => L10n.L("保存到配置 {0}:写入 {1} 个键,读回核对通过 {2} 个,自动写回原值 {3} 个,其中原厂功能键 {4} 个", profile + 1, r.Written, r.Verified, r.RolledBack, fw.Count)
            };
            return new List<JsonObject> { Op(r.Failures.Count == 0 ? "ok" : "warn", head,
                r.Failures.Select(L10n.Msg).Concat(fw.Select(x => L10n.L("覆盖原厂功能:{0}", L10n.Msg(x))))
                    .Append(L10n.L("改动前备份:{0}", r.Backup is not null ? Path.GetFileName(r.Backup) : "-"))) };
        }, () => HardRead(id, profile));
    }

    // 给宏分一个写进键盘的槽位，把对应的键值发回页面填进格子
    private void HardMacroSlot(string id, string macro, int layer, int slot)
    {
        if (eng.Config.Macro(macro) is null) return;
        if (KMHardPelderaKeys.MacroSlot(macro, true) is not { } s || KMHardMacro.Key(s) is not { } k)
        { Post(new { t = "alert", title = L10n.L("写进键盘的宏已经用满了"), text = L10n.L("最多 {0} 个,先在宏页面删掉不用的宏。", KMHardMacro.Count) }); return; }
        Post(new { t = "hardMacroKey", id, layer, slot, k = new int[] { k.Type, k.Code1, k.Code2 }, macro = HardMacroJson() });
    }

    // 把键盘 Fn 层里的组合导入软件改键的 Fn 层：先列出能导/不能导的，等确认
    private void HardImportFn(string id, int layer, string? layerTitle = null)
    {
        var d = DriverOf(id);
        var tgt = Targets().FirstOrDefault(x => x.Id == id);
        if (d is null || tgt is null) return;
        if (hs is null || hs.Id != id)
        { Post(new { t = "alert", title = L10n.L("先点「读取键盘」"), text = L10n.L("读出键盘里的 Fn 层才知道有哪些组合。") }); return; }
        var fnLayers = d.FnLayers;
        if (fnLayers.Count == 0) return;
        string[] names = d.LayerNames;
        // Use the requested layer if it is an Fn layer. Otherwise take the lowest Fn layer whose
        // name does not contain "Mac", and failing that the lowest Fn layer. The cast to int?
        // makes "no match" come out as null instead of layer 0.
        int fl = fnLayers.ContainsKey(layer) ? layer
            : fnLayers.Keys.OrderBy(x => x).Cast<int?>().FirstOrDefault(x => !(names.ElementAtOrDefault(x!.Value) ?? "").Contains("Mac", StringComparison.OrdinalIgnoreCase)) ?? fnLayers.Keys.Min();
        int baseLayer = fnLayers[fl];
        if (fl >= hs.User.Length || baseLayer >= hs.User.Length) return;
        var cur = eng.Profile(id) ?? new KMProfile { Id = id, Name = tgt.Name.Replace(L10n.L("(没插)"), ""), VendorId = tgt.Vid, ProductId = tgt.Pid };
        // A deep copy made by a JSON round trip, so the plan and later changes do not touch the
        // live profile until the user confirms.
        var p = JsonSerializer.Deserialize<KMProfile>(JsonSerializer.Serialize(cur, KMConfig.Json), KMConfig.Json)!;
        p.Base ??= new(); p.Fn ??= new();
        // A LayerKey of 0 is treated as unset.
        if (p.LayerKey == 0) p.LayerKey = null;
        int lk = KeymapEngine.LayerKey(p, tgt.Keys);
        string ActName(KMAction a) => a.Type == "macro" ? L10n.L("宏「{0}」", eng.Config.Macro(a.MacroId)?.Name ?? "?") : ActTitleT(a);
        var plan = KMFnImport.Plan(tgt.Keys.Select(k => (k.Slot, SlotUsage(k), KMKeys.Name(SlotUsage(k)))), hs.User[fl], hs.User[baseLayer], p.Fn, lk, KMKeys.IsModifier, ActName);
        string src = $"{names.ElementAtOrDefault(fl) ?? "Fn 层"}(板载配置 {hs.Profile + 1})";
        string srcT = L10n.L("{0}(板载配置 {1})", names.ElementAtOrDefault(fl) is { } ln ? L10n.Msg(ln) : L10n.L("Fn 层"), hs.Profile + 1);
        if (plan.Count == 0)
        { Post(new { t = "alert", title = L10n.L("「{0}」里没有 Fn 组合", srcT), text = L10n.L("这一层的键和默认层一样,没有可以导入的。") }); return; }
        var can = plan.Where(x => x.Action is not null).ToList();
        // The plan is held until the page confirms. HardImportFnApply takes it once and resets it,
        // so a second confirm does nothing.
        pendingFn = (id, p, can, src, lk);
        Post(new { t = "fnImport", n = can.Count,
            title = L10n.L("把原厂 Fn 组合导入 Peldera 软件改键?(能导 {0} 个,不能导 {1} 个)", can.Count, plan.Count - can.Count),
            text = L10n.L("来源:{0}。Peldera 收不到键盘上的 Fn 键,导入后是按住 Peldera 的 Fn 层键「{1}」再按这些键;切回「Peldera 软件改键」后生效。只改本机配置,不写键盘;Peldera Fn 层里已经设置过的键不动。", srcT, KMKeys.Name(lk)),
            ok = can.Select(x => new[] { "Fn+" + x.From, "→ " + ActName(x.Action!) }).ToList(),
            no = plan.Where(x => x.Action is null).Select(x => new[] { "Fn+" + x.From, L10n.L("原厂:{0}({1})", HardNameCs(hs.User[fl][x.Slot]), L10n.Msg(x.Skip)) }).ToList() });
    }

    private void HardImportFnApply()
    {
        var (id, p, items, src, lk) = pendingFn; pendingFn = default;
        if (id is null || items is null || items.Count == 0) return;
        foreach (var it in items) p.Fn[it.Usage.ToString()] = it.Action;
        KeymapEngine.Log($"{id} 从 {src} 导入 {items.Count} 个 Fn 组合到 Peldera 软件改键");
        eng.SetProfile(p);
        SendAll("update");
        Post(new { t = "hardLog", log = new[] { Op("ok", LN("导入 {0} 个原厂 Fn 组合到 Peldera 软件改键的 Fn 层(层键「{1}」),切回软件改键后生效", items.Count, items.Count, KMKeys.Name(lk))) } });
    }

    // 键盘里一个键值的说明（导入 Fn 组合时列不能导的那些用）
    private string HardNameCs(MKKey k)
    {
        if (k.Type is not (0x00 or 0x10 or 0x30) && hs?.D.FirmwareFn(k) is { } fw) return L10n.L("固件功能:{0}", L10n.Msg(fw.Item2));
        return k.Type switch
        {
            0x00 => L10n.L("空"),
            0x10 => k == MKKey.Disabled ? L10n.L("禁用")
                : KMHardPeldera.Action(k) is { } act ? L10n.L("Peldera:{0}", L10n.L(KMPeldera.Title(act)))
                : KMMods.Text(KMFnImport.Mods(k.Code1)) + (k.Code2 != 0 ? KMKeys.Name(k.Code2) : ""),
            0x30 => HardMedia.FirstOrDefault(m => m.Item1 == (k.Code1 | k.Code2 << 8)).Item2 is { } mn
                ? L10n.L(mn) : L10n.L("媒体 0x{0}", (k.Code1 | k.Code2 << 8).ToString("X3")),
            0xF0 => L10n.L("Fn / 固件功能"),
            0x70 => L10n.L("宏 {0}", k.Code1 + 1),
            _ => L10n.L("固件功能")
        };
    }

    // 动作的标题按界面语言重新生成（中文直接用存着的标题）
    public static string ActTitleT(KMAction a)
    {
        if (L10n.Zh) return a.Title;
        return a.Type switch
        {
            "media" => L10n.L(KMMedia.Title(a.Media ?? "")),
            "macro" => a.MacroId is not null ? L10n.L("宏 {0}", a.MacroId) : LN("宏({0} 步)", a.Steps?.Count ?? 0, a.Steps?.Count ?? 0),
            "app" => string.IsNullOrEmpty(a.Path) ? L10n.L("打开 应用")
                : L10n.L("打开 {0}", Path.GetFileNameWithoutExtension(a.Path.Replace('/', '\\').Split('\\').Last())),
            "disable" => L10n.L("禁用"),
            "peldera" => L10n.L(KMPeldera.Title(a.Action ?? "")),
            _ => a.Title
        };
    }

    private static string RestoreText(int n)
        => L10n.L("把全部 {0} 个板载配置里和备份不一样的普通键 / 组合键 / 媒体键 / 禁用写回备份的值,每层写完读回核对;还原前会先把现在的样子另存一份。Fn、宏、磁轴高级键这些特殊键不碰,不发恢复出厂。", n);

    private void HardRestore(string id)
    {
        var d = DriverOf(id); if (d is null || hardBusy) return;
        using var f = new OpenFileDialog
        {
            Title = L10n.L("选一个备份(默认是最新的)"),
            Filter = L10n.L("Peldera 改键备份") + " (*.json)|*.json|" + L10n.L("所有文件") + " (*.*)|*.*",
            InitialDirectory = OnboardBackups.Dir
        };
        if (OnboardBackups.Latest() is { } last) f.FileName = Path.GetFileName(last);
        if (f.ShowDialog(this) != DialogResult.OK) return;
        if (d.Inspect(f.FileName) is not { } info)
        { Post(new { t = "alert", title = L10n.L("这不是 {0} 的备份", HardDev(d.Title)), text = Path.GetFileName(f.FileName) }); return; }
        pendingHard = ("restore", id, f.FileName);
        Post(new { t = "ask", id = "hardRestore",
            title = info.Item1 == "old" ? L10n.L("把键盘还原成这个备份(老格式 · 1 个板载配置)?")
                : info.Item1 == "factory" ? L10n.L("把键盘还原成这个备份(原厂 · {0} 个板载配置)?", info.Item2)
                : L10n.L("把键盘还原成这个备份(改动前 · {0} 个板载配置)?", info.Item2),
            text = info.Item1 == "old" ? L10n.L("只把和备份不一样的普通键 / 多媒体键写回备份里的值;Fn 等特殊键不碰,不会恢复出厂。") : RestoreText(info.Item2) });
    }

    private void HardFactory(string id)
    {
        var d = DriverOf(id); if (d is null || hardBusy) return;
        if (!File.Exists(d.FactoryPath) || d.Inspect(d.FactoryPath) is not { } info)
        { Post(new { t = "alert", title = L10n.L("还没有原厂备份"), text = L10n.L("先点「读取键盘」,第一次会自动存原厂备份。") }); return; }
        pendingHard = ("factory", id, d.FactoryPath);
        Post(new { t = "ask", id = "hardFactory", title = L10n.L("把键盘还原成原厂备份?"), text = RestoreText(info.Item2) });
    }

    private void HardFactoryFn(string id)
    {
        var d = DriverOf(id); if (d is null || hardBusy || !d.FirmwareFnEditable) return;
        if (!File.Exists(d.FactoryPath))
        { Post(new { t = "alert", title = L10n.L("还没有原厂备份"), text = L10n.L("先点「读取键盘」,第一次会自动存原厂备份。") }); return; }
        pendingHard = ("fw", id, d.FactoryPath);
        Post(new { t = "ask", id = "hardFactoryFn", title = L10n.L("只还原原厂功能键?"),
            text = L10n.L("把原厂备份里的固件功能键(灯光、配对、Win / Mac 切换等)被改掉的写回原厂的值,其他键不动;还原前会先把现在的样子另存一份。不发恢复出厂。") });
    }

    // 还原的确认答复：答的必须是当前等着的那种还原
    private void HardAnswer(string askId, bool ok)
    {
        if (askId is not ("hardRestore" or "hardFactory" or "hardFactoryFn")) return;
        var (kind, id, path) = pendingHard; pendingHard = default;
        // The answer must match the kind of restore stored when the question was asked.
        // pendingHard is cleared first, so a stale or repeated answer writes nothing.
        if (!ok || kind is null || (askId == "hardFactory") != (kind == "factory") || (askId == "hardFactoryFn") != (kind == "fw")) return;
        var d = DriverOf(id); if (d is null) return;
        // This is the profile re-read after the restore. It falls back to 0 when no read session
        // exists for this board.
        int profile = hs?.Id == id ? hs.Profile : 0;
        HardRun(id, d, "还原备份", L10n.L("还原备份…"), L10n.L("还原备份失败"), o =>
        {
            o["clear"] = true;
            var r = kind == "factory" ? d.RestoreFactory(HLog) : kind == "fw" ? d.RestoreFirmwareFns(HLog) : d.Restore(path, HLog);
            bool clean = r.Failures.Count == 0;
            var fails = r.Failures.Select(L10n.Msg).ToList();
            return new List<JsonObject> { Op(clean ? "ok" : "warn",
                r.Written == 0 && clean ? L10n.L("还原:写回 {0} 个键,核对通过 {1} 个(键盘本来就和备份一样)", r.Written, r.Verified)
                    : L10n.L("还原:写回 {0} 个键,核对通过 {1} 个", r.Written, r.Verified),
                r.Backup is null ? fails : fails.Append(L10n.L("还原前另存:{0}", Path.GetFileName(r.Backup)))) };
        }, () => HardRead(id, profile));
    }

    // 在资源管理器里打开备份文件夹（有原厂备份就选中它）
    private void HardFolder(string id)
    {
        string? f = DriverOf(id)?.FactoryPath;
        // With a factory backup, Explorer opens the folder with that file selected; otherwise it
        // opens the backup folder.
        try { Process.Start("explorer.exe", f is not null && File.Exists(f) ? "/select,\"" + f + "\"" : "\"" + OnboardBackups.Dir + "\""); } catch { }
    }

    public static readonly (int, string)[] HardMedia =
        { (0xCD, "播放 / 暂停"), (0xB5, "下一首"), (0xB6, "上一首"), (0xB7, "停止"), (0xE9, "音量 +"), (0xEA, "音量 -"), (0xE2, "静音") };

    // 键位对应的用法码：键名库认识的直接用；不认识的除空格外当作没有
    internal static int SlotUsage(KeySlot k) => k.Code != 0 && k.Code != 255 && KMKeys.Known(k.Code) ? k.Code : (k.Name == "Space" ? 44 : 0);
}
