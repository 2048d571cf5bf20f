/*
 * Hosts the effect picker as a page inside an embedded WebView2 control and keeps it in step with
 * the lighting engine through JSON messages. The page is served from an embedded resource. Once it
 * posts "ready", the form sends the full init payload, and a 40 ms timer then pushes playback
 * state. Each incoming message carries a type in "t", and HandleMessage dispatches it to playback,
 * settings, the zone-effect and light-show editors, knob bindings or game links. OnMessage then
 * propagates eligible changes to other boards when sync is on. Closing by the user only hides the
 * form, so engine change events re-send lists and settings while it lives. WebView2 start-up
 * failures and crashed browser processes are recovered by rebuilding the control, and Failed is
 * raised once recovery gives up.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery;

// 灯效选择窗口，界面是 WebView2 里的一张页面，两边用 JSON 消息来回。
internal sealed class LightsWebForm : Form
{
    /// <summary>
    /// Raised when WebView2 cannot be brought up after the allowed retries, when a rebuild throws,
    /// or when more than five process failures land within one hour.
    /// </summary>
    public event Action? Failed;
    /// <summary>
    /// Not readonly because start-up retries and crash recovery swap in a fresh control. Handlers
    /// read this field each time, so they always reach the current instance.
    /// </summary>
    private WebView2 web = new() { Dock = DockStyle.Fill };
    private readonly Lights L;
    /// <summary>
    /// Drives SendState every 40 ms. It is started once the page is ready or the window is shown
    /// again, and stopped on user close and on process failure.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 40 };
    /// <summary>
    /// Becomes true only when the page posts "ready", and is reset when a browser process fails.
    /// Every Send* method except SendInit returns early while it is false, so nothing is posted to
    /// a page whose message handler is not running yet.
    /// </summary>
    private bool ready;
    /// <summary>
    /// When true, the device list sent to the page stays empty and the initial view is "aura"
    /// instead of "kb".
    /// </summary>
    private readonly bool auraOnly;
    private bool auraView;
    private bool wantAura;
    /// <summary>
    /// Counts failed Init attempts. It names the retry's data folder ("-1", "-2") and caps retries
    /// at two.
    /// </summary>
    private int initTries;

    /// <summary>
    /// Virtual origin that the resource filter intercepts. Only paths starting with index.html
    /// under it are answered with content; any other request under it gets a 404.
    /// </summary>
    private const string Origin = "https://peldera.app.local/";
    /// <summary>
    /// Settings key for eight comma-separated colour slots. The value is normalised on write and
    /// pushed to every open instance of this form.
    /// </summary>
    private const string ColorSlotsKey = "lights.colorSlots";

    /// <summary>
    /// Stores the board, sizes the window for 96 DPI and subscribes to engine events. WebView2
    /// setup is deferred to Load, so the window exists before the async Init runs.
    /// </summary>
    public LightsWebForm(Lights lights, bool auraOnly = false)
    {
        L = lights;
        this.auraOnly = auraOnly;
        auraView = auraOnly;
        Text = "Peldera 灯效 · " + lights.Title;
        Icon = Program.AppIcon;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(1360, 860);
        MinimumSize = new Size(760, 560);
        StartPosition = FormStartPosition.CenterScreen;
        // The WebView2 default background is set to the same colour, so the control shows the
        // theme colour instead of white until the page paints.
        BackColor = Theme.Dark ? Color.FromArgb(18, 19, 24) : Color.FromArgb(243, 244, 246);
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);
        Theme.Apply(this);

        // An exception inside SendState is reported and swallowed, so one bad tick does not stop
        // the timer or crash the UI thread.
        timer.Tick += (_, _) => { try { SendState(); } catch (Exception ex) { CrashGuard.Report("灯效窗口刷新状态出错(接着跑)", ex, false); } };

        FormClosing += (_, e) =>
        {
            // Only a user close is cancelled and turned into Hide. Any other close reason, such as
            // application exit, lets the form close normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                timer.Stop();
            }
        };

        // 关了窗口就别再当它在录键。
        VisibleChanged += (_, _) => { if (!Visible && knobRec is not null) KnobRecEnd("窗口关了"); };
        // 窗口藏起来时收起白平衡测试色
        VisibleChanged += (_, _) => { if (!Visible) WhiteBalance.Test(L.P, false); };

        // These engine events can fire off the UI thread, so each handler goes through
        // UiSafe.Post. Because the form is hidden instead of disposed, the subscriptions are made
        // once for its lifetime.
        Pro.Changed += () => UiSafe.Post(this, SendGroups);
        L.Changed += () => UiSafe.Post(this, SendGroups);
        // 别处改了这块键盘的设置,这里跟着刷新。发消息得在 UI 线程。
        KeymapPeldera.Changed += cfg => { if (cfg == L) UiSafe.Post(this, SendSettings); };
        // The source check skips the echo when this same window caused the change; the
        // "saturation" message passes this as the source.
        LightPlayer.SaturationChanged += src => { if (!ReferenceEquals(src, this)) UiSafe.Post(this, SendSettings); };
        L.LookChanged += () => UiSafe.Post(this, SendSettings);
        // 旋钮绑定变了要跟着刷。得在 UI 线程发。
        if (L.Id == "gk104pro")
        {
            KeymapEngine.Shared.KnobsChanged += () => UiSafe.Post(this, SendKnobs);
            Pro.Changed += () => UiSafe.Post(this, SendKnobs);
        }
        // On single-colour boards the hide list depends on MonoLight results, so groups are
        // rebuilt whenever those results update.
        if (L.Board.Mono) MonoLight.Updated += () => UiSafe.Post(this, SendGroups);
        // Only a visible window refreshes here. A hidden one gets fresh lists and settings from
        // ShowAndFocus when it is shown.
        L.TrialEnded += () =>
        {
            // 试用到期:刷新列表和设置,并提示解锁。
            if (Visible) { SendGroups(); SendSettings(); SendLocked(null); }
        };

        Load += async (_, _) =>
        {
            // 窗口可能比屏幕工作区还大。
            var wa = Screen.FromControl(this).WorkingArea;
            // If the saved size exceeds the screen's working area, the window shrinks to at most
            // 92% of it and is centred. For example, a 1280×720 area at (0,0) with a 1360×860
            // window gives w = 1177 and h = 662, placed at (51, 29).
            if (Width > wa.Width || Height > wa.Height)
            {
                int w = Math.Min(Width, wa.Width * 92 / 100), h = Math.Min(Height, wa.Height * 92 / 100);
                Bounds = new Rectangle(wa.X + (wa.Width - w) / 2, wa.Y + (wa.Height - h) / 2, w, h);
            }
            // Init is awaited only here and from its own retry paths, so the page loads after the
            // form's first layout.
            await Init();
        };
    }

    /// <summary>
    /// Creates the WebView2 environment and locks down browser features. It wires message, crash
    /// and resource handlers, then navigates to the embedded page. On failure it retries with a new
    /// control and a new data folder, and raises Failed after the third failed attempt.
    /// </summary>
    private async Task Init()
    {
        try
        {
            // 管理员和普通身份各用一份数据目录;重试时换一个新目录。
            var data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera",
                (Admin.IsElevated ? "WebView2-admin" : "WebView2") + (initTries > 0 ? "-" + initTries : ""));
            // A null browser folder asks WebView2 for the installed runtime. The data folder
            // computed above holds the profile.
            var env = await CoreWebView2Environment.CreateAsync(null, data);
            await web.EnsureCoreWebView2Async(env);
            await KeymapPage.Attach(web.CoreWebView2);
            // Context menus, devtools, zoom, the status bar, browser shortcut keys and pinch zoom
            // are all disabled, so the page cannot be inspected, zoomed or reloaded with browser
            // shortcuts.
            var s = web.CoreWebView2.Settings;
            s.AreDefaultContextMenusEnabled = false;
            s.AreDevToolsEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsStatusBarEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsPinchZoomEnabled = false;
            web.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                // Each message is parsed and dispatched synchronously on the UI thread. Any
                // exception, including a missing property from GetProperty, is logged with at most
                // the first 80 characters of the raw JSON, so a 200-character message logs only
                // its first 80.
                try { OnMessage(JsonDocument.Parse(e.WebMessageAsJson).RootElement); }
                catch (Exception ex) { Log($"消息处理出错 {e.WebMessageAsJson[..Math.Min(80, e.WebMessageAsJson.Length)]}\n{ex}"); }
            };
            // Marking new-window requests handled without a target means links or window.open
            // never spawn a separate browser window.
            web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
            // 渲染进程崩了网页就一片空白,得自己收拾
            web.CoreWebView2.ProcessFailed += (_, e) => OnProcessFailed(e.ProcessFailedKind);
            // All requests under the virtual origin are intercepted, in every resource context,
            // and answered from here instead of the network.
            web.CoreWebView2.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            web.CoreWebView2.WebResourceRequested += (_, e) =>
            {
                var rel = e.Request.Uri;
                // The prefix check means index.html with a query string or fragment is still
                // served. Every other path under the origin gets an empty 404.
                if (!rel.StartsWith(Origin + "index.html"))
                {
                    e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                    return;
                }
                // The page comes from the assembly's embedded resource named "ui.index.html",
                // served with a UTF-8 HTML content type.
                var stream = typeof(LightsWebForm).Assembly.GetManifestResourceStream("ui.index.html");
                e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(stream, 200, "OK", "Content-Type: text/html; charset=utf-8");
            };
            // Navigation only starts loading. The form begins sending data when the page's script
            // posts "ready".
            web.CoreWebView2.Navigate(Origin + "index.html");
        }
        catch (Exception ex)
        {
            // The attempt number logged is initTries + 1, so the first failure logs attempt 1.
            Log($"WebView2 初始化失败(第 {initTries + 1} 次)\n{ex}");
            // initTries is incremented before the comparison. Failures one and two (initTries
            // becoming 1 and 2) retry, and the third failure (initTries 3) falls through to
            // Failed, giving at most three attempts.
            if (++initTries <= 2)
            {
                await Task.Delay(1500);
                // 换一个新控件再试
                try
                {
                    // The old control is removed and disposed, and a fresh one with the same dock
                    // and background takes its place. Dispose errors are ignored because the old
                    // control may already be in a broken state.
                    var old = web;
                    web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
                    Controls.Remove(old);
                    Controls.Add(web);
                    try { old.Dispose(); } catch { }
                    // The nested Init handles its own failure, including raising Failed. The
                    // return stops this level from raising Failed a second time.
                    await Init();
                    return;
                }
                catch (Exception ex2) { Log($"WebView2 重试失败\n{ex2}"); }
            }
            Failed?.Invoke();
        }
    }

    /// <summary>
    /// UTC timestamps of process failures that led to recovery. Only the last hour is kept, to
    /// rate-limit automatic restarts.
    /// </summary>
    private readonly List<DateTime> webRestarts = new();

    /// <summary>
    /// Logs and reports every process failure, but only recovers from browser or renderer exits and
    /// unresponsive renderers. It tries a page reload first and rebuilds the control when the
    /// browser process is gone or the reload throws. After more than five recoveries in an hour it
    /// gives up and raises Failed.
    /// </summary>
    private void OnProcessFailed(CoreWebView2ProcessFailedKind kind)
    {
        Log($"WebView2 进程出错:{kind}");
        CrashGuard.Report($"灯效窗口 WebView2 进程出错:{kind}(自动恢复)", null, false);
        // 只在浏览器进程或渲染进程出事时才恢复,别的种类不管。
        if (kind is not (CoreWebView2ProcessFailedKind.BrowserProcessExited
                     or CoreWebView2ProcessFailedKind.RenderProcessExited
                     or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
                     or CoreWebView2ProcessFailedKind.FrameRenderProcessExited))
            return;
        // Entries older than one hour are dropped before the new one is added. With five recent
        // failures already recorded, a sixth makes the count 6, which exceeds 5 and triggers
        // Failed.
        webRestarts.RemoveAll(t => DateTime.UtcNow - t > TimeSpan.FromHours(1));
        webRestarts.Add(DateTime.UtcNow);
        // Sending stops until the reloaded or rebuilt page posts "ready" again, which re-sends
        // init, knobs and the timer start.
        ready = false;
        timer.Stop();
        if (webRestarts.Count > 5)
        {
            Log("WebView2 一小时里出错太多次,换回旧窗口");
            // Failed is posted to the UI thread because ProcessFailed may be raised while WebView2
            // is still inside its own callback.
            UiSafe.Post(this, () => Failed?.Invoke());
            return;
        }
        // A renderer-only failure keeps the browser process, so a Reload is enough. A successful
        // call returns without rebuilding.
        if (kind != CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            try { web.CoreWebView2?.Reload(); return; }
            catch (Exception ex) { Log($"重新载入失败,换新控件\n{ex}"); }
        }
        // 浏览器进程没了或重载不成,换一个新控件重建。必须在 UI 线程做。
        UiSafe.Post(this, async () =>
        {
            try
            {
                var old = web;
                web = new() { Dock = DockStyle.Fill, DefaultBackgroundColor = BackColor };
                Controls.Remove(old);
                Controls.Add(web);
                try { old.Dispose(); } catch { }
                await Init();
            }
            catch (Exception ex) { Log($"WebView2 重建失败\n{ex}"); Failed?.Invoke(); }
        });
    }

    /// <summary>
    /// Appends one timestamped line (month-day and time, no year) to ui.log under local application
    /// data, creating the folder as needed. All I/O errors are swallowed, so logging never throws
    /// into a caller.
    /// </summary>
    private static void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "ui.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] {s}\n");
        }
        catch { }
    }

    // 每次显示都把当前状态发过去，窗口一直没销毁，页面上的数据会过时
    public void ShowAndFocus()
    {
        // A minimised window is restored before activation.
        Show(); if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        // Switching TopMost on and off brings the window in front of other applications without
        // leaving it always-on-top.
        TopMost = true; TopMost = false; Activate();
        // If the page is not ready yet nothing is sent here; the "ready" message sends the full
        // state itself.
        if (ready) { SendGroups(); SendSettings(); timer.Start(); SendTrialNotice(); }
    }

    // 试用提示等窗口打开了再弹
    private void SendTrialNotice()
    {
        // The pending flag is cleared before posting, so the trial notice appears at most once per
        // flag. It is skipped entirely once unlocked.
        if (Pro.TrialNoticePending && !Pro.Unlocked) { Pro.TrialNoticePending = false; SendLocked(null); }
    }

    /// <summary>
    /// Serialises with the shared options and posts the JSON to the page. It does nothing while
    /// there is no CoreWebView2, which covers the time before init and during a rebuild, and send
    /// errors are logged.
    /// </summary>
    private void Post(object o)
    {
        if (web.CoreWebView2 == null) return;
        try { web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(o, Json)); }
        catch (Exception ex) { Log($"发送出错\n{ex}"); }
    }

    /// <summary>
    /// Thumbnail cache for list rows, keyed by the row id (prefixed "r:"). Groups() evicts the show
    /// and custom-effect entries when their store versions change.
    /// </summary>
    private readonly Dictionary<string, string> thumbCache = new();
    /// <summary>
    /// Keyed by the serialised show definition, so any edit to a show produces a new key and a
    /// fresh image. It is cleared wholesale once it holds more than 64 entries.
    /// </summary>
    private readonly Dictionary<string, string> showThumbCache = new();
    /// <summary>
    /// Zone-effect thumbnails keyed by effect name. They are shared by the zone-effect editor and
    /// the show editor's effect picker.
    /// </summary>
    private readonly Dictionary<string, string> cfxThumbCache = new();
    /// <summary>
    /// Sampled colour dots keyed by effect name without the "r:" prefix. This is why Groups()
    /// matches these keys with different prefixes than thumbCache.
    /// </summary>
    private readonly Dictionary<string, string[]> hueCache = new();
    /// <summary>
    /// Starts at -1 so the first Groups() call always sees a version change and clears stale
    /// entries.
    /// </summary>
    private int cfxVer = -1;
    private int showVer = -1;

    /// <summary>
    /// The "r:" and "g:" prefixes let the page send back one id; the "play" handler strips the two
    /// characters to find the effect.
    /// </summary>
    private static string Id(ReactiveEffect r) => "r:" + r.Name;
    private static string Id(GifEffect g) => "g:" + g.Name;

    // 缩略图放在内存里，不用每次开窗口都重新生成。
    private string Thumb(ReactiveEffect r)
    {
        // Hit or miss, the result is cached under the same id, including the fallback, so a
        // failing effect is not retried until its key is evicted.
        if (thumbCache.TryGetValue(Id(r), out var s)) return s;
        try
        {
            // Show effects use the multi-frame show thumbnail. Any other effect renders one demo
            // frame over this board's keys.
            var show = ShowStore.DefOf(r.Name);
            s = show != null ? ShowThumbOf(show) : Convert.ToBase64String(r.DemoFrame(L.Keys));
        }
        catch (Exception ex) { Log($"缩略图出错 {r.Name}:{ex.GetType().Name} {ex.Message}"); s = Convert.ToBase64String(new byte[384]); }
        return thumbCache[Id(r)] = s;
    }

    // 灯光秀的缩略图要按段取好几帧,比一帧贵得多,按节目定义缓存。
    private string ShowThumbOf(ShowDef d)
    {
        var code = ShowCore.ToJson(new[] { d });
        if (showThumbCache.TryGetValue(code, out var hit)) return hit;
        var ks = L.Keys;
        // Slots start as NaN and only real keys get a value, so unused positions stay
        // distinguishable.
        var cmap = Enumerable.Repeat(double.NaN, 128).ToArray();
        var lit = new List<int>();
        if (ks.Length > 0)
        {
            // Each key's x centre is normalised to 0..1 across the board. With Cx from 10 to 410,
            // a key at 210 maps to (210 − 10) / 400 = 0.5. The Math.Max(1, …) guard avoids
            // division by zero when all keys share one x, which maps them all to 0.
            double lo = ks.Min(k => k.Cx), hi = ks.Max(k => k.Cx);
            foreach (var k in ks)
                if ((uint)k.Slot < 128) { cmap[k.Slot] = (k.Cx - lo) / Math.Max(1, hi - lo); lit.Add(k.Slot); }
        }
        var frames = new List<IReadOnlyList<byte[]?>>();
        // ShowThumb.Pick chooses which segment indices to sample. Each chosen segment adds one
        // frame list, even when empty.
        foreach (int si in ShowThumb.Pick(d.Segs.Count))
        {
            var seg = d.Segs[si];
            var f = new List<byte[]?>();
            // A segment whose effect is unknown on this machine contributes an empty frame list
            // instead of being skipped, so the segment positions still line up.
            if (ShowStore.Known(seg.Effect, d.Music))
            {
                var ts = ShowThumb.Times(d.Dur(si));
                for (int i = 0; i < ts.Length; i++)
                {
                    double t = ts[i];
                    byte[]? b = null;
                    // Each frame is rendered with the segment's own colour applied. A failed frame
                    // is logged and added as null, so the time positions stay aligned.
                    try { b = ReactiveEffect.WithCustomColor(seg.Effect, seg.Color, () => CustomFxStore.ZoneFrame(seg.Effect, t, ks)); }
                    catch (Exception ex) { Log($"灯光秀预览图出错 {seg.Effect}\n{ex.Message}"); }
                    f.Add(b);
                }
            }
            frames.Add(f);
        }
        // Once over 64 entries the whole cache is dropped before inserting, which bounds memory
        // without tracking usage.
        if (showThumbCache.Count > 64) showThumbCache.Clear();
        return showThumbCache[code] = Convert.ToBase64String(ShowThumb.Build(frames, cmap, lit, 384).Item1);
    }

    // 分区灯效编辑器用的缩略图:分区灯效和灯光秀各一张。
    private object CfxThumbs()
    {
        var gifs = new Dictionary<string, string>();
        var dots = new Dictionary<string, string[]>();
        foreach (var r in CustomFxStore.ZoneEffects)
        {
            // Duplicate names in the zone-effect list are processed only once.
            if (gifs.ContainsKey(r.Name)) continue;
            try
            {
                if (!cfxThumbCache.TryGetValue(r.Name, out var s))
                {
                    // A fixed sample time is used, so the cached image is the same each time it is
                    // built. A null frame leaves that effect without an image.
                    var b = CustomFxStore.ZoneFrame(r.Name, 1000.8, L.Keys);
                    if (b != null) cfxThumbCache[r.Name] = s = Convert.ToBase64String(b);
                }
                if (s != null) gifs[r.Name] = s;
                if (ReactiveEffect.Family(r.Name) != null) dots[r.Name] = Hues(r);
            }
            catch (Exception ex) { Log($"分区缩略图出错 {r.Name}\n{ex.Message}"); }
        }
        // Show thumbnails are keyed by ShowStore.FxName, so they sit in the same dictionary as
        // plain zone effects.
        foreach (var d in ShowStore.Shows)
            try { gifs[ShowStore.FxName(d)] = ShowThumbOf(d); }
            catch (Exception ex) { Log($"灯光秀预览图出错 {d.Name}\n{ex.Message}"); }
        return new { t = "cfxThumbs", gifs, dots };
    }

    // 灯光秀编辑器里可选灯效和各场节目的缩略图。
    private object ShowThumbs(bool music)
    {
        var gifs = new Dictionary<string, string>();
        var dots = new Dictionary<string, string[]>();
        var lock1 = new List<string>();
        var beats = new List<string>();
        foreach (var (fx, r) in ShowStore.PickableOf(music))
        {
            try
            {
                if (!cfxThumbCache.TryGetValue(fx, out var s))
                {
                    var b = CustomFxStore.ZoneFrame(fx, 1000.8, L.Keys);
                    if (b != null) cfxThumbCache[fx] = s = Convert.ToBase64String(b);
                }
                if (s != null) gifs[fx] = s;
                if (ReactiveEffect.Family(fx) != null) dots[fx] = Hues(r);
                if (Pro.Locked(r)) lock1.Add(fx);
                if (ReactiveEffect.IsNew(fx)) beats.Add(fx);
            }
            catch (Exception ex) { Log($"灯光秀缩略图出错 {fx}\n{ex.Message}"); }
        }
        // 灯光秀的卡片是一场一张小图
        var shows = new Dictionary<string, string>();
        foreach (var d in ShowStore.ShowsOf(music))
            try { shows[d.Name] = ShowThumbOf(d); }
            catch (Exception ex) { Log($"灯光秀预览图出错 {d.Name}\n{ex.Message}"); }
        return new { t = "showThumbs", kind = music ? "music" : "light", gifs, dots, locked = lock1, beat = beats, shows };
    }

    /// <summary>
    /// Samples an effect's colours over this board's keys once and caches them as "#RRGGBB"
    /// strings; for example, (255, 60, 172) becomes "#FF3CAC".
    /// </summary>
    private string[] Hues(ReactiveEffect r)
    {
        if (!hueCache.TryGetValue(r.Name, out var v))
            hueCache[r.Name] = v = ReactiveEffect.SampleHues(r, L.Keys).Select(c => $"#{c.R:X2}{c.G:X2}{c.B:X2}").ToArray();
        return v;
    }

    /// <summary>
    /// Builds the row description by checking, in order: custom zone effect, show, palette family,
    /// non-ambient blurb, then ambient tagline. The first match wins, and an effect with no entry
    /// gets an empty string.
    /// </summary>
    private static string Desc(ReactiveEffect r)
    {
        // Custom effects report their zone count, with 0 when the definition is missing.
        if (CustomFxStore.DisplayName(r.Name) is { } name)
            return $"分区灯效 · {CustomFxStore.Def(name)?.Zones.Count ?? 0} 块 · 右键可编辑 / 复制 / 删除";
        // For shows the text combines kind, origin (built-in, modified built-in or user-made),
        // segment count, rounded total seconds, an optional switch interval and the transition
        // mode. A negative transition index is clamped to 0 before the lookup.
        if (ShowStore.DefOf(r.Name) is { } show)
            return $"{(show.Music ? "音乐灯光秀" : "灯光秀")} · {(ShowStore.IsBuiltin(show.Name, show.Music) ? (ShowStore.Modified(show.Name, show.Music) ? "默认节目（改过）" : "默认节目") : "自建")} · {show.Segs.Count} 段 · 约 {show.Total:0} 秒。{(show.Every is { } e ? $"每 {e:0} 秒换一段，" : "")}段与段之间{(show.Fixed ? $"用「{ShowCore.TransInfo[Math.Max(0, ShowCore.TransIndex(show.TrFix))].Item2}」过渡" : "随机换一种过渡")}。列表里这一行的 ✎ 或右键可以编辑节目";
        if (ReactiveEffect.Family(r.Name) is (var baseId, var tagKey, _))
        {
            // Families report how many palette variants exist, with the tagline in front when one
            // is registered under the family's tag key.
            int vc = ReactiveEffect.Variants(baseId).Length;
            return Taglines.All.TryGetValue(tagKey, out var stag)
                ? $"{stag}。共 {vc} 套配色可选"
                : $"共 {vc} 套配色可选";
        }
        if (!r.Ambient) return ReactiveEffect.Blurbs.TryGetValue(r.Name, out var b) ? b : "";
        return Taglines.All.TryGetValue(r.Name, out var t) ? t : "";
    }

    /// <summary>
    /// Projects one effect into the row object the page renders. The title prefers the family
    /// title, then the custom name, the show name and finally the raw effect name. Family rows
    /// carry their variants in opts, and only ambient non-family effects get colour dots.
    /// </summary>
    private object Row(ReactiveEffect r)
    {
        var fam = ReactiveEffect.Family(r.Name);
        var showDef = ShowStore.DefOf(r.Name);
        return new
        {
            id = Id(r),
            key = FavKey(r),
            title = fam?.Item2 ?? (CustomFxStore.DisplayName(r.Name) ?? ShowStore.DisplayName(r.Name) ?? r.Name),
            custom = CustomFxStore.DisplayName(r.Name),
            show = ShowStore.DisplayName(r.Name),
            baseId = fam?.Item1,
            variants = fam is (var bid, _, _) ? ReactiveEffect.Variants(bid).Length : 0,
            locked = Pro.Locked(r),
            beat = ReactiveEffect.IsNew(r.Name),
            desc = Desc(r),
            kind = r.Ambient ? "ambient" : "reactive",
            music = r.Music,
            tint = ReactiveEffect.CustomColorKeys.ContainsKey(r.Name),
            applyVia = r.Ambient && Centers.KeyFor(r.Name) != null,
            thumb = Thumb(r),
            dots = r.Ambient && fam == null ? Hues(r) : null,
            opts = fam is (var fb, _, _) ? string.Join(" ", ReactiveEffect.Variants(fb).Select(v => v.Name)) : null,
            segs = showDef?.Segs.Count,
            ttl = showDef is { } d2 ? Math.Round(d2.Total, 1) : (double?)null,
        };
    }

    // 收藏的键:家族按家族收,这样同一族里换配色收藏还是那一个。GIF 用 gif:名,和普通灯效分开。
    private static string FavKey(ReactiveEffect r)
        => ReactiveEffect.Family(r.Name) is (var fb, _, _) ? "fam:" + fb : r.Name;
    private static string FavKey(GifEffect g) => "gif:" + g.Name;
    // 收藏里直接存着家族名的,读出来补上 fam: 前缀
    private static List<string> Favs => (Settings.String("lights.favorites") ?? "")
        .Split('|', StringSplitOptions.RemoveEmptyEntries).Select(n =>
            ReactiveEffect.PalFams.Any(f => f.Item1 == n) ? "fam:" + n : n).ToList();

    // 单色键盘:试出来显示不出样子的灯效从列表里藏起来,正在播的那个除外。
    private System.Func<string, bool> MonoHide()
    {
        // Boards that are not single-colour never hide anything.
        if (!L.Board.Mono) return _ => false;
        var ks = L.Board.Keys;
        // Candidates are gathered from three sources: the chosen variant of every ambient group
        // entry, every GIF effect, and favourite families not already included. Each is paired
        // with a deferred scoring function.
        var sc = new List<(string id, System.Func<double> kb)>();
        var cons = new List<string>();
        foreach (var (_, ns) in ReactiveEffect.AmbientGroups)
            foreach (var nm in ns)
            {
                var fm = ReactiveEffect.Family(nm);
                var name = fm is (var b, _, _) ? L.ChosenVariant(b) : nm;
                // Families resolve to the variant this board currently uses, so scoring covers
                // what the list would actually show.
                var r = L.Reactives.FirstOrDefault(x => x.Ambient && x.Name == name);
                if (r != null && MonoLight.Testable(r))
                {
                    cons.Add(Id(r));
                    sc.Add((Id(r), () => MonoLight.ScoreEffect(r, ks)));
                }
            }
        foreach (var ge in L.Effects)
        {
            cons.Add(Id(ge));
            sc.Add((Id(ge), () => MonoLight.ScoreGif(ge, ks)));
        }
        // Favourite family keys carry a "fam:" prefix; k[4..] strips it to look up the chosen
        // variant.
        foreach (var k in Favs.Where(k => k.StartsWith("fam:")))
        {
            var r = L.Reactives.FirstOrDefault(x => x.Name == L.ChosenVariant(k[4..]));
            if (r != null && MonoLight.Testable(r) && !cons.Contains(Id(r)))
            {
                cons.Add(Id(r));
                sc.Add((Id(r), () => MonoLight.ScoreEffect(r, ks)));
            }
        }
        // The scoring functions are handed over together; the predicate below only reads results
        // through MonoLight.Known and MonoLight.Hidden.
        MonoLight.Ensure(sc);
        // Logging happens only once every candidate has a known result.
        if (cons.All(MonoLight.Known)) MonoLight.LogOnce(cons);
        var p = L.Player;
        // The effect or GIF playing right now is never hidden, even if it scored as hidden.
        string? cur = p.CurrentReactive != null ? Id(p.CurrentReactive) : p.Current != null ? Id(p.Current) : null;
        var tested = cons.ToHashSet();
        // Hides an id only when it was a candidate here, is not current, and MonoLight marks it
        // hidden; ids outside the candidate set always stay visible.
        return id => id != cur && tested.Contains(id) && MonoLight.Hidden(id);
    }

    /// <summary>
    /// Builds the ordered group list for the page: light shows, music shows, favourites, custom
    /// effects, ambient groups, key-press groups, leftover key-press effects, built-in GIFs and
    /// user GIFs. Empty groups are omitted except the two show groups.
    /// </summary>
    private object Groups()
    {
        var g = new List<object>();
        var favs = new List<object>();
        var hide = MonoHide();
        // 灯光秀版本一变(改 / 导入 / 删 / 恢复),旧缩略图就不对了,统一丢掉。
        if (showVer != ShowStore.Version)
        {
            showVer = ShowStore.Version;
            foreach (var k in thumbCache.Keys.Where(k => k.StartsWith("r:灯光秀:") || k.StartsWith("r:音乐灯光秀:")).ToList()) thumbCache.Remove(k);
            foreach (var k in hueCache.Keys.Where(k => k.StartsWith("灯光秀:") || k.StartsWith("音乐灯光秀:")).ToList()) hueCache.Remove(k);
        }
        // 灯光秀和音乐灯光秀各成一组,排在最前头。
        g.Add(new { t = "灯光秀", open = true, extra = false, rows = L.Reactives.Where(x => ShowStore.DisplayName(x.Name) != null && !ShowStore.IsMusic(x.Name)).Select(Row).ToList() });
        g.Add(new { t = "音乐灯光秀", open = true, extra = true, rows = L.Reactives.Where(x => ShowStore.IsMusic(x.Name)).Select(Row).ToList() });
        // Favourites resolve by prefix: "gif:" to a GIF by name, "fam:" to the family's currently
        // chosen variant, anything else to an exact effect name. Missing or hidden entries are
        // skipped.
        foreach (var k in Favs)
        {
            if (k.StartsWith("gif:"))
            {
                var ge = L.Effects.FirstOrDefault(x => x.Name == k[4..]);
                if (ge != null && !hide(Id(ge))) favs.Add(Gif(ge));
                continue;
            }
            var name = k.StartsWith("fam:") ? L.ChosenVariant(k[4..]) : k;
            var rv = L.Reactives.FirstOrDefault(x => x.Name == name);
            if (rv != null && !hide(Id(rv))) favs.Add(Row(rv));
        }
        if (favs.Count > 0) g.Add(new { t = "★ 收藏", open = true, rows = favs });
        // 自建的分区灯效单独一组。
        if (cfxVer != CustomFxStore.Version)
        {
            cfxVer = CustomFxStore.Version;
            foreach (var k in thumbCache.Keys.Where(k => k.StartsWith("r:我的:")).ToList()) thumbCache.Remove(k);
        }
        var mine = L.Reactives.Where(x => CustomFxStore.DisplayName(x.Name) != null && !hide(Id(x))).Select(Row).ToList();
        if (mine.Count > 0) g.Add(new { t = "我的灯效", rows = mine });
        // Each ambient group lists only the chosen variant of a family, so one family takes one
        // row.
        foreach (var (gname, names) in ReactiveEffect.AmbientGroups)
        {
            var rows = new List<object>();
            foreach (var n in names)
            {
                var fm = ReactiveEffect.Family(n);
                var name = fm is (var bid, _, _) ? L.ChosenVariant(bid) : n;
                var r = L.Reactives.FirstOrDefault(x => x.Ambient && x.Name == name);
                if (r != null && !hide(Id(r))) rows.Add(Row(r));
            }
            if (rows.Count > 0) g.Add(new { t = gname, rows });
        }
        // Effects already placed in a key-press group are remembered, so the leftover group only
        // lists non-ambient effects that no group names.
        var usedRp = new HashSet<ReactiveEffect>();
        foreach (var (gname, names) in ReactiveEffect.ReactiveGroups)
        {
            var rows = names.Select(n => L.Reactives.FirstOrDefault(x => !x.Ambient && x.Name == n))
                            .Where(x => x != null).Select(x => x!).ToList();
            usedRp.UnionWith(rows);
            if (rows.Count > 0) g.Add(new { t = "按键 · " + gname, rows = rows.Select(Row).ToList() });
        }
        var restReactives = L.Reactives.Where(x => !x.Ambient && !usedRp.Contains(x)).ToList();
        // Local row builder for GIFs, used for favourites above as well as the two GIF groups. A
        // GIF without thumbnail colours sends an empty thumb.
        object Gif(GifEffect x) => new
        {
            id = Id(x), key = FavKey(x),
            title = x.Title, base_ = (string?)null, variants = 0, locked = false,
            kind = "gif", desc = x.IsStatic ? "静态图片灯效" : $"GIF 灯效 · {x.FrameCount} 帧",
            thumb = x.ThumbColors != null ? Convert.ToBase64String(x.ThumbColors) : "",
            dots = (string[]?)null, opts = x.Name, beat = x.Builtin && ReactiveEffect.IsNew(x.Title),
        };
        if (restReactives.Count > 0) g.Add(new { t = "按键 · 其他", rows = restReactives.Select(Row).ToList() });

        // Built-in and user GIFs are split into two groups, both filtered by the single-colour
        // hide predicate.
        var gifsBuiltin = L.Effects.Where(x => x.Builtin && !hide(Id(x))).ToList();
        var gifsMine = L.Effects.Where(x => !x.Builtin && !hide(Id(x))).ToList();
        if (gifsBuiltin.Count > 0) g.Add(new { t = "GIF · 内置", rows = gifsBuiltin.Select(Gif).ToList() });
        if (gifsMine.Count > 0) g.Add(new { t = "GIF · 我的", rows = gifsMine.Select(Gif).ToList() });

        return g;
    }

    // 按键叠加效果,按分组列出。
    private object Overlays()
    {
        var g = new List<object>();
        var used = new HashSet<ReactiveEffect>();
        foreach (var (gname, names) in ReactiveEffect.ReactiveGroups)
        {
            // Rows follow the group's name order. Names with no matching overlay are dropped, and
            // the used set feeds the leftover group below.
            var rows = names.Select(n => L.Overlays.FirstOrDefault(r => r.Name == n))
                            .Where(r => r != null).Select(r => r!).ToList();
            used.UnionWith(rows);
            if (rows.Count > 0)
                g.Add(new
                {
                    t = gname,
                    rows = rows.Select(r => new
                    {
                        id = Id(r),
                        key = r.Name,
                        thumb = Thumb(r),
                        beat = ReactiveEffect.IsNew(r.Name),
                    }).ToList()
                });
        }
        // Leftover rows carry id, key and thumbnail only, without the new flag the grouped rows
        // have.
        var rest = L.Overlays.Where(r => !used.Contains(r)).ToList();
        if (rest.Count > 0)
            g.Add(new
            {
                t = "其他",
                rows = rest.Select(r => new { id = Id(r), key = r.Name, thumb = Thumb(r) }).ToList()
            });
        return g;
    }

    /// <summary>
    /// Unlock state, owner and remaining trial, sent in init and in every state tick.
    /// </summary>
    private object ProState() => new
    {
        unlocked = Pro.Unlocked,
        owner = Pro.Owner,
        trial = Pro.TrialLeft,
    };

    /// <summary>
    /// Gathers every per-board and global setting into one flat object whose property names are the
    /// JSON keys the page reads. It is sent in init and again whenever settings change.
    /// </summary>
    private object SettingsObj()
    {
        double speed = L.Player.Speed, bright = L.Player.Brightness, ovSpeed = L.Player.OverlaySpeed, ovGain = L.Player.OverlayGain,
            keyRise = L.Player.KeyRise, keyFall = L.Player.KeyFall;
        bool keyRampOn = L.Player.KeyRampOn;
        bool ovColor = L.Player.OverlayColor != null;
        // The overlay colour falls back to "#FF3CAC" when nothing is stored for this board.
        string ovHex = Settings.String(L.P + "ovColor") ?? "#FF3CAC";
        // The music ease strength is capped at 1 before sending.
        double sat = L.Player.BaseSat, macc = Math.Min(1, MusicEase.Strength);
        bool flipH = L.Transform.FlipH, flipV = L.Transform.FlipV, reverse = L.Transform.Reverse;
        double idleMin = LightPlayer.IdleMinutes(L.Id); bool smooth = LightPlayer.Smooth;
        bool game = GameEco.Enabled; object kdUx = KeyDebounce.UiState;
        // The OSD colour integer is formatted as six hex digits; 0x28FF5A becomes "#28FF5A".
        string flashHex = $"#{LightPlayer.OsdColor:X6}"; bool flashOn = LightPlayer.OsdOn; string folder = L.Folder;
        // 开机动画:开关、样式、各触发时机。
        var boot = new { on = BootAnim.Enabled, style = BootAnim.Style, onPlug = BootAnim.OnPlug, onLaunch = BootAnim.OnLaunch, onWake = BootAnim.OnWake };
        bool autoMusic = L.AutoMusic; var autoFxEff = L.AutoFxEffect; string? autoFx = autoFxEff != null ? Id(autoFxEff) : null; double autoMusicBack = L.AutoMusicBack, autoMusicFade = L.AutoMusicFade;
        bool onlyApps = AppAudio.OnlyApps; string[] onlyAppsList = AppAudio.Saved; string musicStyle = MusicStyle.Current; string musicBase = MusicStyle.CustomBase; double[] musicCustom = MusicStyle.CustomValues;
        object strip = HiveStrip.State(L.P, L.Board.Strips,
            L.Id == "blockboy-fk680prov2" ? BlockboyFK680.StripNotes : null);
        // Board-specific values are null on every other board, and the page receives null for
        // those keys. The dither toggle reads as on when the stored step is 2 or more.
        bool? k99dt = L.Id is "k99" or "k99wired" ? Settings.Int("lights.k99.ditherStep", 0) >= 2 : null;
        double? stripBrig = StripBright.Shown(L.Board) ? StripBright.Get(L.P) : null;
        int[] wbCur = WhiteBalance.Get(L.P);
        bool wbTest = WhiteBalance.Testing(L.P);
        var wbDef = WhiteBalance.Default(L.P);
        bool wbLow = WhiteBalance.Low(L.P), keyverseST = L.P.StartsWith("lights.keyverse-st63");
        var wbVivid = WhiteBalance.Vivid(L.P);
        bool wbLowDef = WhiteBalance.LowDefault(L.P);
        int wbTc = WhiteBalance.TestColor;
        // The side-bar flag comes from the board's side definition when it has one, otherwise from
        // the per-board follow setting.
        bool sideFollow = L.Board.Side?.Active(L.P) ?? SideBar.Follow(L.P);
        bool? mad60Blend = L.Id == "mad60q" ? Mad60Q.BlendOn : null;
        bool ovFollow = L.Player.OvFollow;
        double ovSat = L.Player.OvSat;
        bool ovExclusive = L.Player.OvExclusive;
        bool musFollow = L.Player.MusFollow; double musBright = L.Player.MusBright, musSat = L.Player.MusSat;
        bool flipFx = Lights.UnifiedFx;
        // The local "bg" holds the auto (black) background config and is sent as blackBg, while
        // the music background is sent under the key bg.
        var bgM = L.BaseBgCfg(L.BaseName);
        var musBg = new { on = bgM.Item1, color = bgM.Item2, level = bgM.Item3, sat = bgM.Item4 };
        var blackBg = L.AutoBgCfg();
        var bg = new { on = blackBg.Item1, color = blackBg.Item2, level = blackBg.Item3 };
        return new
        {
            speed, bright, ovSpeed, ovGain, keyRise, keyFall, keyRampOn, ovColor, ovHex, sat, macc, flipH, flipV, reverse, idleMin, smooth,
            game, kdUx, flashHex, flashOn, folder, boot, autoMusic, autoFx, autoMusicBack, autoMusicFade, onlyApps, onlyAppsList,
            musicStyle, musicBase, musicCustom, strip, k99Dither = k99dt, stripBright = stripBrig, wb = wbCur, wbTest, wbDef,
            wbLow, keyverseST, wbVivid, wbLowDef, wbTc, sideFollow, mad60Blend, ovFollow, ovSat, ovExclusive,
            musFollow, musBright, musSat, flipFx, bg = musBg, blackBg = bg
        };
    }

    private static string? logo;

    // 页面用的图标,读一次后缓存成 data URI
    private static string Logo()
    {
        // The logo is read from the embedded resource once and cached as a data URI for every
        // later init.
        if (logo != null) return logo;
        using var ls = typeof(LightsWebForm).Assembly.GetManifestResourceStream("peldera.png");
        using var ms = new MemoryStream(); ls?.CopyTo(ms);
        return logo = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// Assembles the one-time payload for a freshly loaded page: layout, groups, overlays,
    /// settings, choice lists, view mode, devices, unlock state, logo and board-specific capability
    /// flags. It is sent only from the "ready" handler, which also covers reloads after a crash.
    /// </summary>
    private void SendInit()
    {
        string title = L.Title;
        string hint = L.Board.UnplugHint;
        var size = new[] { KeyMap.Canvas.Width, KeyMap.Canvas.Height };
        var box = new[] { KeyMap.KeyBox.X, KeyMap.KeyBox.Y, KeyMap.KeyBox.Width, KeyMap.KeyBox.Height };
        // Each key's slot, name and rectangle are sent, so the page can draw the board and map
        // frame bytes to keys.
        var layout = L.Keys.Select(k => new { slot = k.Slot, name = k.Name, x = k.Rect.X, y = k.Rect.Y, w = k.Rect.Width, h = k.Rect.Height });
        var groups = Groups();
        var overlays = Overlays();
        var setting = SettingsObj();
        var idles = new[] { 1, 2, 3, 5, 10, 15, 30, 0 };
        // The aura availability flag depends only on the OS build number being at least 20348.
        bool builtAura = System.Environment.OSVersion.Version.Build >= 20348;
        bool auraOnly = this.auraOnly;
        // The initial view is aura when the window was opened aura-only or aura was requested,
        // otherwise the keyboard view.
        string view = auraView || wantAura ? "aura" : "kb";
        var devs = Devs();
        var pro = ProState();
        int gifBuiltin = L.Effects.Count(e => e.Builtin);
        string logo = Logo();
        var init = new { t = "init", title, hint, size, box, keys = layout, groups, overlays, setting, idles, autoBackChoices = Lights.AutoBackChoices, autoFadeChoices = Lights.AutoFadeChoices,
            winw = builtAura, auraOnly, view, devs, pro, gifBuiltin,
            logo, mono = L.Board.Mono,
            nut = L.Id is "nut108" or "nut65",
            lay = L.Id is "asus-tx75" or "asus-falchion75he",
            verTeleOld = L.Id == "asus-falchion75he",
            deco = Eweadn.Models.Any(m => m.Id == L.Id && m.Deco) || L.Id is "rog-laptop" or "msi-sse-laptop" || AsusKb.HasUnderglow(L.Id),
            side = L.Board.Side?.Tuned() is { Cmd: var c, Rect: var bar, Vertical: var vert, Count: var cnt, AvgFirst: var af, Pts: var pts, Note: var note } && (c != 221 || SideBar.K99FwSeen())
                ? new { x = bar.X, y = bar.Y, w = bar.Width, h = bar.Height, vert, cnt, afw = c == 221, af, pts = pts == null ? null : pts.Select(p => new[] { p.X, p.Y }), note }
                : null };
        Post(init);
    }

    /// <summary>
    /// Public so other windows and store-change handlers can refresh this page. It re-sends groups,
    /// overlays and the built-in GIF count, and does nothing until ready.
    /// </summary>
    public void SendGroups()
    {
        if (!ready) return;
        Post(new { t = "groups", groups = Groups(), overlays = Overlays(), gifBuiltin = L.Effects.Count(e => e.Builtin) });
    }

    private void SendSettings()
    {
        if (!ready) return;
        Post(new { t = "settings", setting = SettingsObj() });
    }

    /// <summary>
    /// Knob data applies to one board id only; every other board never sends it.
    /// </summary>
    private void SendKnobs()
    {
        if (!ready || L.Id != "gk104pro") return;
        Post(KnobsMsg());
    }

    // 旋钮下拉框的选项:录键、媒体键、宏、Peldera 自己的动作、打开应用、禁用。
    private static object[] KnobActs() => new object[]
    {
        new { v = "", title = "保持原功能", mode = "" },
        new { v = "rec:combo", title = "录组合键（快捷键）…", mode = "按键" },
        new { v = "rec:key", title = "录一个键…", mode = "按键" },
        new { v = "rec:macro", title = "录一段宏（按键序列）…", mode = "宏" },
    }
        .Concat(KMMedia.List.Select(x => (object)new { v = "media:" + x.Item1, title = x.Item3, mode = "媒体" }))
        .Concat((KeymapEngine.Shared.Config.Macros ?? new List<KMMacroDef>()).Select(x => (object)new { v = "macro:" + x.Id, title = x.Name, mode = "宏" }))
        .Concat(KMPeldera.ListFor(null).Select(x => (object)new { v = "peldera:" + x.Item1, title = x.Item2, mode = "Peldera · " + x.Item4 }))
        .Append((object)new { v = "pick:app", title = "打开应用 / 文件…", mode = "其他" })
        .Append((object)new { v = "disable", title = "禁用（什么都不做）", mode = "其他" })
        .ToArray();

    // cur 表示不改;空串清掉绑定(恢复原功能);其余是下拉框里的预设值。
    private static bool KnobAction(string v, out KMAction? a)
    {
        // Three outcomes: "cur" returns false (leave the binding), an empty value returns true
        // with a null action (clear the binding), and a known prefix returns true with an action.
        // Values such as "rec:…" and "pick:app" return false because separate messages handle
        // them.
        a = null;
        if (v == "cur") return false;
        if (string.IsNullOrEmpty(v)) return true;
        if (v == "disable") { a = new KMAction { Type = "disable" }; return true; }
        // Each prefix is stripped by its length, so "media:" + id yields the id after the sixth
        // character.
        if (v.StartsWith("media:")) { a = new KMAction { Type = "media", Media = v[6..] }; return true; }
        if (v.StartsWith("peldera:")) { a = new KMAction { Type = "peldera", Action = v[8..] }; return true; }
        if (v.StartsWith("macro:")) { a = new KMAction { Type = "macro", MacroId = v[6..] }; return true; }
        return false;
    }

    // 把动作还原成下拉框的值
    private static string KnobValue(KMAction? a) => a == null ? "" : a.Type switch
    {
        "media" => "media:" + a.Media,
        "peldera" => "peldera:" + a.Action,
        "disable" => "disable",
        "macro" when a.MacroId != null => "macro:" + a.MacroId,
        _ => "cur",
    };

    /// <summary>
    /// Non-null only while a knob recording is running, holding the knob, the edge and whether a
    /// combo is wanted.
    /// </summary>
    private (int knob, string edge, bool combo)? knobRec;
    /// <summary>
    /// Exactly one of these is set during a recording: knobCap for a single key or combo, knobMac
    /// and knobSteps for a macro.
    /// </summary>
    private KMCapture? knobCap;
    private KMRecorder? knobMac;
    private List<KMStep>? knobSteps;
    /// <summary>
    /// Created lazily on the first recording and reused afterwards. It enforces the overall timeout
    /// and the pause after each macro step.
    /// </summary>
    private System.Windows.Forms.Timer? knobRecTimer;

    /// <summary>
    /// Starts capturing keys for one knob edge. Any earlier recording is ended first, and nothing
    /// starts while the keymap engine is already capturing elsewhere. The capture callback binds
    /// the result, or a timer closes the recording.
    /// </summary>
    private void KnobRecStart(int knob, string edge, string mode)
    {
        var kc = KeymapEngine.Shared;
        bool combo = mode == "combo";
        if (knobRec != null) KnobRecEnd("开了新的录制");
        // Another editor already holds the capture, so the page is only refreshed to show no
        // recording started.
        if (kc.Capturing) { SendKnobs(); return; }    // 键位那边正在录,不抢
        knobRec = (knob, edge, combo);
        if (mode == "macro") { knobMac = new KMRecorder(null); knobSteps = new List<KMStep>(); }
        else knobCap = new KMCapture(combo ? KMCapture.Mode.Combo : KMCapture.Mode.Single);
        KeymapEngine.LogRec($"旋钮 {knob} {KMKnobs.EdgeTitle(edge)}:开始录{(knobMac != null ? "宏" : combo ? "组合键" : "一个键")}");
        kc.BeginCapture((u, down, page) =>
        {
            // Key events that arrive after the recording ended are ignored.
            if (knobRec is not { } rec) return;
            if (knobMac != null)
            {
                // In macro mode every completed step is appended and the timer restarts at 3 s.
                // The recording keeps running until a 3-second pause, when the tick handler saves
                // it.
                var kst = knobMac.Feed(u, down, false);
                if (kst is null) return;
                knobSteps!.Add(kst); knobRecTimer!.Stop(); knobRecTimer.Interval = 3000; knobRecTimer.Start();
                SendKnobs(); return;
            }
            if (knobCap == null) return;
            var r = knobCap.Feed(u, down, false);
            if (r is KMCapture.Done done)
            {
                KnobRecEnd("录到了");
                // A capture with modifiers becomes a combo action, otherwise a single-key action.
                // The recording is ended before binding, so the engine's capture is released
                // first.
                var a = done.Mods.Count > 0
                    ? new KMAction { Type = "combo", Usage = done.Usage, Mods = done.Mods }
                    : new KMAction { Type = "key", Usage = (int?)done.Usage };
                KeymapEngine.Shared.SetKnobAction(rec.knob, rec.edge, a);
                SendKnobs();
            }
            else if (r is KMCapture.Cancel) { KnobRecEnd("按了 Esc"); SendKnobs(); }
        });
        // 10 秒没录到就收尾;录宏时每录一步改成再等 3 秒
        if (knobRecTimer == null)
        {
            knobRecTimer = new System.Windows.Forms.Timer();
            // On tick, a macro with at least one step is saved and bound; otherwise the recording
            // ends as timed out. For example, a first macro step at 4 s shortens the wait to 3 s,
            // so with no more steps the one-step macro is saved at about 7 s.
            knobRecTimer.Tick += (_, _) => { if (!KnobMacroSave()) KnobRecEnd("10 秒没录到"); SendKnobs(); };
        }
        // Every start resets the wait to 10 s, even when the timer is reused from an earlier
        // recording.
        knobRecTimer.Stop(); knobRecTimer.Interval = 10000; knobRecTimer.Start();
        SendKnobs();
    }

    /// <summary>
    /// Stops the timer even when nothing is recording, then clears the recording state and releases
    /// the engine's capture once. knobSteps is kept; KnobMacroSave copies it to a local before
    /// calling this.
    /// </summary>
    private void KnobRecEnd(string why)
    {
        knobRecTimer?.Stop();
        if (knobRec == null) return;
        knobRec = null; knobCap = null; knobMac = null;
        KeymapEngine.Shared.EndCapture();
        KeymapEngine.LogRec("旋钮录键结束:" + why);
    }

    // 存宏进旋钮:返回 true 表示已经收尾
    private bool KnobMacroSave()
    {
        // Returns false, leaving the caller to end the recording, when this is not a macro
        // recording or no steps were recorded.
        if (knobRec == null || knobMac == null || knobSteps == null || knobSteps.Count == 0) return false;
        var (k, e, _) = knobRec.Value;
        var steps = knobSteps;
        KnobRecEnd($"录完 {steps.Count} 步");
        var m = new KMMacroDef { Id = KMMacroDef.NewId(), Name = $"旋钮 {k} {KMKnobs.EdgeTitle(e)} 的宏", Steps = steps };
        var eng = KeymapEngine.Shared;
        // The macro is added to the engine config (the list is created if null) before the knob is
        // bound to its new id, so the binding never points at a missing macro.
        eng.Update(c => (c.Macros ??= new List<KMMacroDef>()).Add(m));
        eng.SetKnobAction(k, e, new KMAction { Type = "macro", MacroId = m.Id });
        return true;
    }

    // 旋钮绑定为打开应用 / 文件
    private void KnobPickApp(int knob, string edge)
    {
        // A modal file picker for executables, shortcuts and scripts. Cancelling leaves the
        // binding unchanged.
        using var dlg = new OpenFileDialog
        {
            Title = $"旋钮 {knob} {KMKnobs.EdgeTitle(edge)}：选要打开的应用或文件",
            Filter = "应用和快捷方式|*.exe;*.lnk;*.url;*.bat;*.cmd|所有文件|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        KeymapEngine.Shared.SetKnobAction(knob, edge, new KMAction { Type = "app", Path = dlg.FileName });
    }

    // 三个旋钮、每个几个边沿,各自的绑定和生效状态。
    private object KnobsMsg()
    {
        var eng = KeymapEngine.Shared;
        var p = eng.Profile("1EA7:0907");
        var codes = KeymapEngine.KnobBoardCodes;
        // Maps each board code to the knob and edge the device actually honours, used to detect
        // shared codes.
        var act = KMKnobs.Active(p, codes, eng.Config.Resolve);   // 键盘实际认的绑定
        object Cell(int knob, string edge)
        {
            var c = KMKnobs.Cell(p, knob, edge);
            var (st, why) = KMKnobs.Classify(c.Page, c.Usage, c.Mods, codes);
            int code = KMKnobs.Code(c.Page, c.Usage);
            bool here = act.TryGetValue(code, out var a) && a.Item1.Knob == knob && a.Item1.Edge == edge;
            string status; string? note = null;
            // Status checks run in order: no action is "keep", an invalid source is "fail" with
            // the reason, and an absent knob is "off". Another cell owning the code gives
            // "shared", and otherwise the engine's per-code result gives "ok"/"fail", or "idle"
            // when it has none.
            if (c.Action == null) status = "keep";
            else if (st != KMKnobs.St.Ok) { status = "fail"; note = why; }
            else if (!eng.KnobPresent) { status = "off"; note = "GK104 PRO 没插着"; }
            else if (!here) status = "shared";
            else if (eng.KnobStat(code) is (var gok, var gwhy)) { status = gok ? "ok" : "fail"; note = gok ? null : gwhy; }
            else status = "idle";
            return new { edge, title = KMKnobs.EdgeTitle(edge), name = KMKnobs.SrcName(c.Page, c.Usage, c.Mods), learned = c.IsLearned,
                v = KnobValue(c.Action), value = c.Action?.Title, status, why = note, hint = KMKnobs.SharedHint(p, knob, edge) };
        }
        return new
        {
            t = "knobs", learn = knobRec == null ? null : new { knob = knobRec.Value.knob, edge = knobRec.Value.edge,
                combo = knobRec.Value.combo, macro = knobMac != null, n = knobSteps?.Count ?? 0 },
            show = true, present = eng.KnobPresent, hint = eng.LearnState, acts = KnobActs(),
            cells = Enumerable.Range(1, 3).Select(k => new { k, edges = KMKnobs.Edges.Select(e => Cell(k, e)).ToArray() }).ToArray()
        };
    }

    // 提示要解锁 Pro;what 是被拦下的功能名
    private void SendLocked(string? what)
        => Post(new { t = "locked", what,
            why = $"每天可以免费试用 Pro 15 分钟。{Pro.TrialText}。\n解锁后全部 174 种灯效和配色、按键叠加、翻转与倒放、移动圆心、音乐缓动、放音乐自动切换、只跟随指定软件都能用。" });

    // 最近在线的键盘
    private static HashSet<Lights>? Online() => TrayApp.Instance?.RecentPresent;
    // 两秒问一次有没有别的键盘可以同步,顺便让设备列表重建。
    private bool canSync; private double canSyncAt;
    /// <summary>
    /// Re-checks at most every two seconds whether another online board exists. Each re-check also
    /// clears the device-list cache, so Devs() rebuilds it; with a last check at 10.0 s, a call at
    /// 11.5 s reuses the result and one at 12.1 s recomputes.
    /// </summary>
    private bool CanSync()
    {
        double now = Now.Seconds;
        if (now - canSyncAt > 2) { canSyncAt = now; canSync = Online() is { } on && on.Any(o => o != L); devs = null; }
        return canSync;
    }

    private object? devs;
    /// <summary>
    /// Returns the cached device list, or rebuilds it from this board plus every recently online
    /// board, flagging this board as main.
    /// </summary>
    private object Devs()
    {
        if (devs != null) return devs;
        var on = Online();
        // 只放屏幕跟随的窗口(auraOnly)不列键盘。
        var list = auraOnly ? new List<object>() : Lights.All.Where(o => o == L || (on != null && on.Contains(o)))
            .Select(o => (object)new { id = o.Id, title = o.Title, main = o == L }).ToList();
        return devs = new { list, locked = false };
    }

    /// <summary>
    /// Time at which a playing music effect first heard nothing. Any heard sound or other state
    /// resets it.
    /// </summary>
    private double? quietSince;

    // 游戏省电开着而且窗口没焦点时,五次只发一次。
    private int ecoTick;

    // 每 40ms 把播放状态推给页面
    private void SendState()
    {
        if (!ready || !Visible) return;
        if (WindowState == FormWindowState.Minimized) return;   // 最小化时刷新没用
        // In eco mode without focus only every fifth tick is sent, so the 40 ms timer posts about
        // every 200 ms.
        if (GameEco.Active && !ContainsFocus && ++ecoTick % 5 != 0) return;
        var p = L.Player;
        var cur = p.CurrentReactive;
        var gif = p.Current;
        string? curId = cur != null ? Id(cur) : gif != null ? Id(gif) : null;
        // Screen-following effects get their UI-side meter prepared on each tick while playing.
        if (p.Playing && cur?.Screen == true) ScreenMeter.PrepareUI();
        string? note = null; bool warn = false;
        // Notes are chosen in order: auto-music switching, screen following, then music listening.
        if (L.InAutoMusic && !p.IdlePaused)
        {
            note = $"♪ 放歌自动切换中 · 停歌 {L.AutoMusicBack:0} 秒后切回「{L.AutoDailyName}」";
            quietSince = null;
        }
        else if (p.Playing && cur?.Screen == true)
        {
            note = ScreenMeter.Problem ?? (p.IdlePaused ? "▣ 键盘闲置，已暂停" : "▣ 正在跟随主显示器画面");
            warn = ScreenMeter.Problem != null;
        }
        else if (p.Playing && cur?.Music == true)
        {
            double now = Now.Seconds;
            if (p.IdlePaused) { note = "♪ 键盘闲置，已暂停"; quietSince = null; }
            else if (AudioMeter.Shared.Hearing) { note = "♪ 正在跟随电脑播放的声音"; quietSince = null; }
            else
            {
                // Silence gets a 3-second grace period. Starting at 100 s, ticks until 103 s show
                // the listening note, and later ones show the warning with warn set.
                quietSince ??= now;
                if (now - quietSince.Value < 3) note = "♪ 正在聆听电脑播放的声音…";
                else { note = "♪ 没有检测到声音，放首歌试试"; warn = true; }
            }
        }
        else quietSince = null;

        // 设备自己的问题提示:标题 + 说明
        string[]? issue;
        if (p.PlaybackIssue != null)
            issue = new[] { "待校准，普通灯效未接管", p.PlaybackIssue + "。请在更多中校准全部灯位，保存后重启。" };
        else if (L.Id == "blockboy-fk680prov2" && BlockboyFK680.Issue is { } fkIssue)
            issue = new[] { "需要先刷 Peldera 固件", fkIssue };
        else if (p.Playing && L.Id == "ikbc-108s" && Ikbc108.Issue is { } ikIssue)
            issue = new[] { ikIssue == "ikbc 108S:正在自动切到「音乐律动」…" ? "正在切到「音乐律动」" : "键盘不在「音乐律动」灯效", ikIssue };
        else if (L.Id == "kuro-k89pro")
            issue = new[] { "K89 Pro 实验接入 · 实测灯位", "默认 15fps；未识别灯位保持熄灭" };
        else if (p.Playing && !p.OverlayOnly && L.Id is "royuan" or "dk67pro")
            issue = RoyuanMono.Note;
        else if (p.Playing && !p.OverlayOnly && Ex60.ModelOf(L.Id) is { } ex60 && DateTime.UtcNow < Ex60.NoteUntil)
            issue = ex60.Note;
        else if (p.Playing && !p.OverlayOnly && Keychron.Models.Any(m => m.Tag == L.Id) && DateTime.UtcNow < Keychron.NoteUntil)
            issue = Keychron.Note;
        else if (p.Playing && !p.OverlayOnly && L.Id == Eweadn.NoteBoard && DateTime.UtcNow < Eweadn.NoteUntil)
            issue = Eweadn.Note;
        else if (p.Playing && !p.OverlayOnly && L.Id.StartsWith("smart875via") && DateTime.UtcNow < Smart875Via.NoteUntil)
            issue = Smart875Via.Note;
        else issue = null;

        var autoFxEff = L.AutoFxEffect;
        Post(new
        {
            t = "state",
            cur = curId,
            base_ = cur == null ? null : ReactiveEffect.Family(cur.Name)?.Item1,
            running = p.Playing,
            overlayOnly = p.OverlayOnly,
            baseBg = L.BaseBgShown,
            ov = p.CurrentOverlay != null ? Id(p.CurrentOverlay) : null,
            showOv = p.Playing && ((gif != null && cur == null) || (cur?.Ambient == true && !ReactiveEffect.NoBaseOverlay(cur.Name))),
            // 最后发到键盘上的一帧:播放或只放叠加时才发
            bulb = p.Playing || p.OverlayOnly ? Convert.ToBase64String(p.LastSent ?? System.Array.Empty<byte>()) : "",
            center = CenterState(L.Id, cur, p.Playing, L.Keys),
            issue,
            calib = L.Board.Calibratable,
            ver = typeof(ReactiveEffect).Assembly.GetName().Version?.ToString(3),
            opts = cur != null ? ReactiveEffect.OptsState(cur.Name, L.P) : null,
            palOff = cur != null ? ReactiveEffect.PaletteOffNote(cur.Name, L.P) : null,
            ovOpts = p.CurrentOverlay != null ? ReactiveEffect.OptsState(p.CurrentOverlay.Name, L.P) : null,
            screen = cur?.Screen ?? false,
            idle = p.IdlePaused,
            frozen = p.Frozen,
            connected = p.Connected,
            offline = p.Connected ? null : p.OfflineNote,
            hex = cur != null && ReactiveEffect.CustomColorKeys.ContainsKey(cur.Name) ? ReactiveEffect.CustomHex(cur.Name) : null,
            presets = ReactiveEffect.ColorPresets.Select(x => new[] { x.Item1, x.Item2 }),
            note,
            warn,
            last = L.LastName,
            pro = ProState(),
            colorx = CanSync(),
            colorsync = Lights.AutoSync,
            auto = new
            {
                on = L.AutoMusic,
                active = L.InAutoMusic,
                justSwitched = L.InAutoMusic && Now.Seconds - L.AutoSwitchedAt < 5,
                fx = autoFxEff != null ? Id(autoFxEff) : null,
                back = L.AutoMusicBack,
                daily = L.AutoDailyName,
                allowed = Pro.Unlocked || Pro.TrialLeft > 0,
            },
            apps = AppAudio.Active.Length != 0 ? (System.Environment.OSVersion.Version.Build >= 20348 ? "proc" : "gate") : "all",
            game = GameLink.Ui(),
            mono = L.Board.Mono,
            devs = Devs(),
            mouse = MouseLight.Ui(),
            autoM = p.Playing ? ShowStore.Status(L.Id, cur) : null,
        });
    }

    // 移动圆心:正在播的氛围灯效有可移动的圆心时,给页面当前位置。
    private static object? CenterState(string board, ReactiveEffect? r, bool playing, KeySlot[] keys)
    {
        bool allowed = Pro.Unlocked || Pro.TrialLeft > 0;
        MusicEase.Allowed = allowed;
        Centers.Allowed = allowed;
        string? key = playing && r?.Ambient == true ? Centers.KeyFor(r.Name) : null;
        if (key == null) return null;
        var (x, y) = Centers.Get(key, board, MusGeo.Of(keys));
        return new { k = key, x, y, moved = Centers.IsMoved(key, board), allowed = Pro.Unlocked || Pro.TrialLeft > 0 };
    }

    // ---- 灯光秀 ----

    private ReactiveEffect? ShowFx(string? name, bool music)
        => name == null ? null : L.Reactives.FirstOrDefault(x => x.Name == ShowStore.PrefixOf(music) + name);

    // 请求里有没有指定是音乐灯光秀。
    private static bool ShowKind(JsonElement m)
        => m.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String && k.GetString() == "music";

    // 分区灯效改过之后,正在播着它的键盘得马上换上新内容。
    private static void CfxChanged()
    {
        foreach (var l in Lights.All)
        {
            if (l.Player.Playing && CustomFxStore.DisplayName(l.Player.CurrentReactive?.Name) != null)
            {
                var rv = l.Reactives.FirstOrDefault(x => x.Name == l.Player.CurrentReactive!.Name);
                if (rv != null) l.Player.Play(rv, 0);
            }
        }
        foreach (var f in Application.OpenForms.OfType<LightsWebForm>()) f.SendGroups();
    }

    // 灯光秀改过(改名 / 删除 / 导入)之后,正在播灯光秀的键盘换上新定义。
    internal static void ShowsImported() => ShowChanged(false, null, null);
    /// <summary>
    /// With no arguments it only re-resolves shows that boards are playing. With a changed name it
    /// first renames custom-effect references to the show. A board playing the renamed or deleted
    /// show switches to the new name, or to the fixed fallback effect when newName is null.
    /// </summary>
    private static void ShowChanged(bool music = false, string? oldName = null, string? newName = null)
    {
        if (oldName is not null && newName is not null && oldName != newName)
        {
            CustomFxStore.RenameShow(ShowStore.PrefixOf(music) + oldName, ShowStore.PrefixOf(music) + newName);
            CfxChanged();
        }
        foreach (var l in Lights.All)
        {
            var cur = l.Player.CurrentReactive?.Name;
            if (!l.Player.Playing) continue;
            var show = ShowStore.DisplayName(cur);
            if (show is null) continue;
            // Matching uses the display name and the music flag, since a light show and a music
            // show may share a name.
            if (oldName is not null && show == oldName && ShowStore.IsMusic(cur) == music && newName != oldName)
            {
                var re = newName == null ? null : l.Reactives.FirstOrDefault(x => x.Name == ShowStore.PrefixOf(music) + newName);
                if (re != null) l.Play(re);
                else { var wave = l.Reactives.FirstOrDefault(x => x.Name == "环绕·光谱"); if (wave != null) l.Play(wave); }
            }
            else
            {
                var rv = l.Reactives.FirstOrDefault(x => x.Name == cur);
                // Other boards restart only if the name now resolves to a different instance,
                // meaning the effect list was rebuilt.
                if (rv != null && !ReferenceEquals(rv, l.Player.CurrentReactive)) l.Player.Play(rv, 0);
            }
        }
        foreach (var f in Application.OpenForms.OfType<LightsWebForm>()) f.SendGroups();
    }

    /// <summary>
    /// Status message for the show editor; imported lists the shows just added.
    /// </summary>
    private void ShowMsg(string msg, bool warn, object? imported = null) => Post(new { t = "showMsg", msg, warn, imported });

    /// <summary>
    /// Handles one page message in three phases: clear any solo segment for manual play, stop or
    /// preset apply, dispatch, then mirror the change to other boards. If HandleMessage throws, the
    /// sync step is skipped.
    /// </summary>
    private void OnMessage(JsonElement m)
    {
        string? t = m.GetProperty("t").GetString();
        // 手动播放 / 停止时,灯光秀的「只播这一段」作废。
        if (t is "play" or "resume" or "presetApply" or "stop") ShowStore.ClearSolo(L.Id);
        HandleMessage(m, t);
        // 开着同步时,把改动带到别的键盘上。
        switch (t)
        {
            // Changing the effect syncs the effect; parameter messages below sync parameters;
            // everything else stays local.
            case "play":
            case "resume":
            case "presetApply":
            case "showPlay":
                L.AutoSyncEffect();
                return;
            case "stop":
                L.AutoSyncStop();
                return;
            case "flip":
            case "bright":
            case "ovGain":
            case "musSat":
            case "autoBg":
            case "center":
            case "ovExclusive":
            case "centerReset":
            case "ovFollow":
            case "resetAll":
            case "speed":
            case "ovSat":
            case "musBg":
            case "ovSpeed":
            case "keyRise":
            case "keyFall":
            case "ovColor":
            case "overlay":
            case "musFollow":
            case "musBright":
            case "keyRampOn":
                L.AutoSyncParams();
                break;
        }
    }

    /// <summary>
    /// One case per message type. Missing properties make GetProperty throw, and the exception is
    /// logged by the message handler. V() reads the numeric "v" field.
    /// </summary>
    private void HandleMessage(JsonElement m, string? t)
    {
        double V() => m.GetProperty("v").GetDouble();
        switch (t)
        {
            case "jsError":
                Log("页面脚本出错 " + m.GetProperty("msg").GetString() + " @ " + m.GetProperty("at").GetString());
                break;
            case "ready":
                // ready is set before sending, because SendKnobs and later sends check it. Init,
                // knobs, the timer, the pending trial notice and the saved colour slots all go out
                // here, including after a reload.
                ready = true;
                SendInit();
                SendKnobs();
                timer.Start();
                if (Visible) SendTrialNotice();
                Post(new { t = "colorSlots", v = Settings.String(ColorSlotsKey) });
                break;
            case "keymap":
                // BeginInvoke opens the other window after this message handler returns instead of
                // inside it.
                BeginInvoke(new Action(() => KeymapForm.Open(L.Board)));
                break;
            case "openBoard":
            {
                string? id = m.GetProperty("id").GetString();
                BeginInvoke(new Action(() => TrayApp.Instance?.OpenBoard(id)));
                break;
            }
            case "play":
            {
                // A null id does nothing. "r:" ids look up an effect, "g:" ids a GIF; a GIF id
                // fails the first check and falls through.
                if (m.GetProperty("id").GetString() is not { } id0) break;
                if (id0.StartsWith("r:"))
                {
                    var rv = L.Reactives.FirstOrDefault(x => x.Name == id0[2..]);
                    if (rv != null)
                    {
                        // Clicking the current effect again without the auto flag calls Reselect;
                        // if it is still playing after that, the effect is not restarted.
                        if (ReferenceEquals(L.Player.CurrentReactive, rv)
                            && !(m.TryGetProperty("auto", out var keep3) && keep3.ValueKind == JsonValueKind.True))
                            L.Player.Reselect();
                        if (L.Player.Playing && ReferenceEquals(L.Player.CurrentReactive, rv)) break;   // 已经在播这一个,不重来
                        var fam = ReactiveEffect.Family(rv.Name);
                        // When the clicked variant differs from the family's remembered choice,
                        // groups are re-sent after playing so the row shows the new variant. A
                        // false from Play means locked and shows the prompt.
                        bool changed = fam != null && L.ChosenVariant(fam.Value.Item1) != rv.Name;
                        if (!L.Play(rv)) { SendLocked(fam?.Item2 ?? rv.Name); break; }
                        if (changed) SendGroups();
                        break;
                    }
                }
                if (id0.StartsWith("g:"))
                {
                    var g = L.Effects.FirstOrDefault(x => x.Name == id0[2..]);
                    if (g != null) L.Play(g);
                }
                break;
            }
            case "screenPick":
                ScreenRegionPicker.Pick(L.P);
                break;
            case "stop": L.Stop(); break;
            case "resume": L.Resume(); break;
            // The OSD level maps speed 0.25..3 onto 0..1; v = 1.625 gives 1.375 / 2.75 = 0.5.
            case "speed": L.SetSpeed(V()); L.Player.ShowLevelOsd((V() - 0.25) / (3.0 - 0.25)); break;
            // Brightness is floored at 0.05.
            case "bright": L.SetBright(Math.Max(0.05, V())); L.Player.ShowBrightOsd(); break;
            // Passing this as the source makes this window's own SaturationChanged handler skip
            // the echo.
            case "saturation": L.SetBaseSat(V(), this); L.Player.ShowLevelOsd(V()); break;
            case "fxUnified":
                L.SetUnifiedFx(m.GetProperty("v").GetBoolean());
                break;
            case "ovFollow":
                L.SetOvFollow(m.GetProperty("v").GetBoolean());
                SendSettings();
                break;
            // Overlay values are applied to the player and persisted under the board's settings
            // prefix.
            case "ovSat": L.Player.OvSat = V(); Settings.Set(L.P + "ovSat", L.Player.OvSat); break;
            case "ovExclusive": L.Player.OvExclusive = m.GetProperty("v").GetBoolean(); Settings.Set(L.P + "ovExclusive", L.Player.OvExclusive); break;
            case "presets":
                Post(new { t = "presets", list = PresetStore.List(L) });
                break;
            // An unknown name opens a blank editor. sw marks switching effects inside an already
            // open editor: only the first open records whether something was playing and sends
            // thumbnails.
            case "cfxOpen":
            {
                string? name = m.TryGetProperty("name", out var ne) && ne.ValueKind == JsonValueKind.String ? ne.GetString() : null;
                if (name != null && CustomFxStore.Def(name) == null) name = null;
                bool sw = m.TryGetProperty("sw", out var swe) && swe.ValueKind == JsonValueKind.True;
                if (!sw) cfxWasPlaying = L.Player.Playing;
                Post(CustomFxStore.EditorInit(L, name));
                if (!sw) Post(CfxThumbs());
                break;
            }
            case "cfxLive":
            {
                var frames = new Dictionary<string, string>();
                if (m.TryGetProperty("names", out var names) && names.ValueKind == JsonValueKind.Array)
                {
                    // At most four names are rendered per request; non-strings and duplicates are
                    // skipped, and render errors are ignored.
                    foreach (var ne in names.EnumerateArray().Take(4))
                    {
                        if (ne.ValueKind != JsonValueKind.String) continue;
                        var name = ne.GetString();
                        if (name == null || frames.ContainsKey(name)) continue;
                        try
                        {
                            var b = CustomFxStore.ZoneFrame(name, Now.Seconds, L.Keys);
                            if (b != null) frames[name] = Convert.ToBase64String(b);
                        }
                        catch { }
                    }
                }
                Post(new { t = "cfxLive", frames });
                break;
            }
            case "cfxDraft":
            {
                var fx = CustomFxStore.Make(CustomFxStore.FromObj(m.GetProperty("def")));
                // A locked draft without unlock or trial is silently not previewed.
                if (!Pro.Unlocked && Pro.TrialLeft <= 0 && Pro.Locked(fx)) break;
                L.Player.Play(fx, 0);
                break;
            }
            case "cfxCancel":
            {
                // Cancelling plays the saved effect when one exists. Otherwise it stops the
                // preview and resumes only if something was playing when the editor opened.
                if (m.TryGetProperty("saved", out var sv) && sv.ValueKind == JsonValueKind.String)
                {
                    var saved = L.Reactives.FirstOrDefault(x => x.Name == "我的:" + sv.GetString());
                    if (saved != null)
                    {
                        if (!L.Play(saved)) SendLocked("分区灯效");
                        break;
                    }
                }
                L.Player.Stop();
                if (cfxWasPlaying) L.Resume();
                break;
            }
            case "cfxSave":
            {
                string? editing = m.TryGetProperty("editing", out var ed) && ed.ValueKind == JsonValueKind.String ? ed.GetString() : null;
                // Put returns the stored name, which may differ from the edited one. The custom
                // effect list is refreshed before looking up the prefixed name to play.
                string n = CustomFxStore.Put(CustomFxStore.FromObj(m.GetProperty("def")), editing);
                CfxChanged();
                var rv = L.Reactives.FirstOrDefault(x => x.Name == "我的:" + n);
                if (rv != null && !L.Play(rv)) SendLocked("分区灯效");
                Post(new { t = "cfxSaved", name = n, msg = "已保存，在「我的灯效」里", names = CustomFxStore.Defs.Select(d => d.Name) });
                break;
            }
            case "cfxSavePreset":
            {
                string? editing = m.TryGetProperty("editing", out var ed) && ed.ValueKind == JsonValueKind.String ? ed.GetString() : null;
                // Same save path as cfxSave, then it also stores a preset and re-sends the preset
                // list whether or not that succeeded.
                string n = CustomFxStore.Put(CustomFxStore.FromObj(m.GetProperty("def")), editing);
                CfxChanged();
                var rv = L.Reactives.FirstOrDefault(x => x.Name == "我的:" + n);
                if (rv != null && !L.Play(rv)) SendLocked("分区灯效");
                string? preset = L.SaveCustomAsPreset(n);
                Post(new { t = "cfxSaved", name = n, msg = preset != null ? "已存为组合「" + preset + "」" : "已保存，但没存成组合", names = CustomFxStore.Defs.Select(d => d.Name) });
                Post(new { t = "presets", list = PresetStore.List(L) });
                break;
            }
            case "cfxExport":
            {
                var def = CustomFxStore.FromObj(m.GetProperty("def"));
                // An empty name gets a default, and every invalid file-name character becomes '-',
                // so "a/b" saves as "a-b".
                if (def.Name.Length == 0) def.Name = "我的分区灯效";
                string file = def.Name;
                foreach (char ch in Path.GetInvalidFileNameChars()) file = file.Replace(ch, '-');
                using var dlg = new SaveFileDialog
                {
                    Filter = "Peldera 灯效组合 (*.lumofx)|*.lumofx",
                    DefaultExt = "lumofx",
                    FileName = file + ".lumofx",
                    AddExtension = true,
                };
                if (dlg.ShowDialog(this) != DialogResult.OK) break;
                var preset = new PelderaPreset { Name = def.Name, Created = PresetCodec.NowIso(), Base = new PelderaPreset.BaseLayer { Kind = "custom", Effect = def.Name }, Custom = def };
                try
                {
                    // The file holds the encoded preset with any show definitions it references
                    // embedded by ZoneShows. Write errors are reported to the page.
                    File.WriteAllBytes(dlg.FileName, ZoneShows.Embed(PresetCodec.Encode(new[] { preset }, PresetStore.AppVersion, true), new[] { def }, (Func<string, bool, ShowDef>)ShowStore.Def));
                    Post(new { t = "cfxMsg", msg = "已导出，在「组合」里导入" });
                }
                catch (Exception ex) { Post(new { t = "cfxMsg", msg = "导出失败：" + ex.Message }); }
                break;
            }
            case "cfxDup":
            {
                // A null result means nothing was duplicated; groups are refreshed either way.
                string? n = CustomFxStore.Duplicate(m.GetProperty("name").GetString());
                CfxChanged();
                if (n == null) break;
                var rv = L.Reactives.FirstOrDefault(x => x.Name == "我的:" + n);
                if (rv != null) L.Play(rv);
                break;
            }
            case "cfxDelete":
            {
                string? name = m.GetProperty("name").GetString();
                // Whether the deleted effect was playing is checked before removal, since its name
                // no longer resolves afterwards. Only then does the board switch to the fixed
                // fallback.
                bool wasCur = L.Player.CurrentReactive?.Name == "我的:" + name;
                CustomFxStore.Remove(name);
                CfxChanged();
                if (!wasCur) break;
                var wave = L.Reactives.FirstOrDefault(x => x.Name == "环绕·光谱");
                if (wave != null) L.Play(wave);
                break;
            }
            case "showOpen":
            {
                bool music = ShowKind(m);
                string? name = m.TryGetProperty("name", out var ne) && ne.ValueKind == JsonValueKind.String ? ne.GetString() : null;
                string? curName = L.Player.CurrentReactive?.Name;
                // The requested name is used if it exists. Otherwise the currently playing show of
                // the same kind is used, else the first show of that kind.
                if (ShowStore.Def(name, music) == null)
                    name = (ShowStore.IsMusic(curName) == music ? ShowStore.DisplayName(curName) : null) ?? ShowStore.ShowsOf(music)[0].Name;
                Post(ShowStore.EditorInit(name, music));
                Post(ShowThumbs(music));
                break;
            }
            case "showNew":
            {
                bool music = ShowKind(m);
                // Create returns the new show's name, and ShowChanged refreshes before ShowFx
                // looks it up.
                string name = ShowStore.Create(music);
                ShowChanged();
                var fx = ShowFx(name, music);
                if (fx != null && !L.Play(fx)) SendLocked(music ? "音乐灯光秀" : "灯光秀");
                Post(ShowStore.EditorInit(name, music));
                Post(ShowThumbs(music));
                break;
            }
            case "showSave":
            {
                string? editing = m.TryGetProperty("editing", out var ed) && ed.ValueKind == JsonValueKind.String ? ed.GetString() : null;
                var def = ShowStore.FromObj(m.GetProperty("def"));
                if (def == null) break;
                bool music = def.Music;
                // The edited name is passed only if it still exists, so an unknown editing name
                // saves as a new show. ShowChanged then renames or replays as needed.
                string saved = ShowStore.Put(def, ShowStore.Def(editing, music) != null ? editing : null);
                ShowChanged(music, editing, saved);
                // A saved show that is not already playing is started, so the board shows the
                // result of the save.
                if (L.Player.CurrentReactive?.Name != ShowStore.PrefixOf(music) + saved)
                {
                    var fx = ShowFx(saved, music);
                    if (fx != null) L.Play(fx);
                }
                Post(new { t = "showSaved", name = saved, shows = ShowStore.ShowsOf(music).Select(d => ShowStore.DefObj(d)) });
                Post(ShowThumbs(music));
                break;
            }
            case "showRestore":
            {
                bool music = ShowKind(m);
                string? name = m.GetProperty("name").GetString();
                ShowStore.Restore(name, music);
                ShowChanged();
                Post(ShowStore.EditorInit(name, music));
                break;
            }
            case "showDelete":
            {
                bool music = ShowKind(m);
                string? name = m.GetProperty("name").GetString();
                ShowStore.Remove(name, music);
                ShowChanged(music, name, null);
                // Boards playing the deleted show already moved to the fallback in ShowChanged;
                // the editor reopens on the first remaining show.
                Post(ShowStore.EditorInit(ShowStore.ShowsOf(music)[0].Name, music));
                break;
            }
            case "showLive":
            {
                string? name = m.TryGetProperty("name", out var ne) && ne.ValueKind == JsonValueKind.String ? ne.GetString() : null;
                byte[]? frame = null;
                // Only names pickable for the requested kind are rendered; anything else returns a
                // null frame.
                if (name != null && ShowStore.PickableOf(ShowKind(m)).ContainsKey(name))
                {
                    try { frame = CustomFxStore.ZoneFrame(name, Now.Seconds, L.Keys); }
                    catch { }
                }
                Post(new { t = "showLive", name, frame = frame == null ? null : Convert.ToBase64String(frame) });
                break;
            }
            case "showSolo":
            {
                bool music = ShowKind(m);
                string? name = m.GetProperty("name").GetString();
                // A missing or non-integer segment index becomes -1. The show starts only if it is
                // not already current.
                int seg = m.TryGetProperty("i", out var ie) && ie.TryGetInt32(out int iv) ? iv : -1;
                var fx = ShowFx(name, music);
                if (fx == null) break;
                ShowStore.Solo(L.Id, ShowStore.Def(name, music), seg);
                if (L.Player.CurrentReactive?.Name != fx.Name && !L.Play(fx)) SendLocked(music ? "音乐灯光秀" : "灯光秀");
                break;
            }
            case "showPlay":
            {
                bool music = ShowKind(m);
                string? name = m.GetProperty("name").GetString();
                var fx = ShowFx(name, music);
                if (fx == null) break;
                // Restart resets the show's position before Play, so the show starts from its
                // beginning.
                ShowStore.Restart(L.Id);
                if (!L.Play(fx)) SendLocked(music ? "音乐灯光秀" : "灯光秀");
                break;
            }
            case "showExport":
            case "showCopyCode":
            {
                // all exports every user-made or modified show of the kind; otherwise a single
                // named show. An empty list reports an error and stops.
                bool all = m.TryGetProperty("all", out var ae) && ae.ValueKind == JsonValueKind.True;
                string? name = !all && m.TryGetProperty("name", out var ne) && ne.ValueKind == JsonValueKind.String ? ne.GetString() : null;
                var list = ShowStore.ExportList(all ? null : name, ShowKind(m));
                if (list.Count == 0) { ShowMsg(all ? "还没有自建或改过的灯光秀可以导出" : "找不到这场灯光秀", true); break; }
                if (t == "showCopyCode")
                {
                    try
                    {
                        // Clipboard access can throw when another process holds it, so failures
                        // are reported to the page.
                        Clipboard.SetText(ShowCodec.ShareCode(list));
                        ShowMsg(list.Count != 1 ? $"已复制 {list.Count} 场灯光秀的分享码" : "已复制「" + list[0].Name + "」的分享码，发给朋友后在「灯光秀」里点「粘贴分享码」", false);
                    }
                    catch (Exception ex) { ShowMsg("复制失败：" + ex.Message, true); }
                    break;
                }
                using var dlg = new SaveFileDialog
                {
                    Filter = "Peldera 灯光秀 (*.lumoshow)|*.lumoshow",
                    DefaultExt = "lumoshow",
                    FileName = ShowCodec.FileName(list.Count == 1 ? list[0].Name : "Peldera 灯光秀", Path.GetInvalidFileNameChars()),
                    AddExtension = true,
                };
                if (dlg.ShowDialog(this) != DialogResult.OK) break;
                try
                {
                    // Written as UTF-8 without a byte-order mark.
                    File.WriteAllText(dlg.FileName, ShowCodec.Encode(list), new UTF8Encoding(false));
                    ShowMsg($"已导出 {list.Count} 场灯光秀到「{Path.GetFileName(dlg.FileName)}」", false);
                }
                catch (Exception ex) { ShowMsg("导出失败：" + ex.Message, true); }
                break;
            }
            case "showImport":
            case "showPasteCode":
            {
                var sources = new List<(string from, string text)>();
                if (t == "showPasteCode")
                {
                    string? code = null;
                    try { code = Clipboard.ContainsText() ? Clipboard.GetText() : null; } catch { }
                    if (string.IsNullOrWhiteSpace(code)) { ShowMsg("剪贴板里没有分享码：先复制朋友发来的那段「LUMOSHOW1.」开头的文字", true); break; }
                    sources.Add(("剪贴板", code));
                }
                else
                {
                    using var dlg = new OpenFileDialog
                    {
                        Filter = "Peldera 灯光秀 (*.lumoshow;*.json)|*.lumoshow;*.json|所有文件|*.*",
                        Multiselect = true,
                    };
                    if (dlg.ShowDialog(this) != DialogResult.OK) break;
                    foreach (var f in dlg.FileNames)
                    {
                        // Files over 2,000,000 bytes, and files that cannot be read, are passed on
                        // as empty text, so each still appears by name in the problem list.
                        try { sources.Add(("「" + Path.GetFileName(f) + "」", new FileInfo(f).Length > 2_000_000 ? "" : File.ReadAllText(f))); }
                        catch { sources.Add(("「" + Path.GetFileName(f) + "」", "")); }
                    }
                }
                var imported = new List<(string name, bool music)>();
                var problems = new List<string>();
                foreach (var (from, text) in sources)
                {
                    try
                    {
                        var (defs, bad) = ShowCodec.Decode(text);
                        imported.AddRange(ShowStore.Import(defs));
                        if (bad > 0) problems.Add($"{from}里有 {bad} 场读不出来，跳过了");
                        // Segments whose effect is unknown here, and mini-game segments, are
                        // reported per source. Missing names are limited to four with a trailing
                        // marker.
                        var missing = defs.SelectMany(x => x.Segs.Where(sg => !ShowStore.Known(sg.Effect, x.Music) && !ShowCore.IsGame(sg.Effect)).Select(sg => sg.Effect)).Distinct().ToList();
                        var games = defs.SelectMany(x => x.Segs.Where(sg => ShowCore.IsGame(sg.Effect)).Select(sg => sg.Effect)).Distinct().ToList();
                        if (games.Count > 0) problems.Add("小游戏不能放进灯光秀：" + string.Join("、", games) + "，这几段播放时跳过");
                        if (missing.Count > 0) problems.Add("这台电脑没有：" + string.Join("、", missing.Take(4)) + (missing.Count > 4 ? " 等" : "") + "，这几段播放时跳过");
                    }
                    catch (ShowCodec.BadFile ex) { problems.Add(from + "：" + ex.Message); }
                    catch (Exception ex) { problems.Add(from + "读不出来：" + ex.Message); }
                }
                // Boards are refreshed only if something was imported. The summary names up to
                // three shows and is flagged as a warning when nothing came in or any problem was
                // found.
                if (imported.Count > 0) ShowChanged();
                string head = imported.Count <= 0
                    ? "没有导入"
                    : $"导入了 {imported.Count} 场：{string.Join("、", imported.Take(3).Select(x => "「" + x.name + "」"))}{(imported.Count > 3 ? " 等" : "")}";
                ShowMsg(string.Join("\n", new[] { head }.Concat(problems)), imported.Count == 0 || problems.Count > 0,
                    imported.Select(x => new { name = x.name, kind = x.music ? "music" : "light" }).ToArray());
                break;
            }
            case "presetSave":
            case "presetApply":
            case "presetRename":
            case "presetDelete":
            case "presetExport":
            case "presetImport":
            {
                // Preset operations are delegated. The reply always carries the fresh list, apply
                // also re-sends settings and groups, and a locked feature triggers the prompt.
                var (msg, ok, locked) = PresetStore.Handle(L, t, m, this);
                Post(new { t = "presets", list = PresetStore.List(L), msg, ok });
                if (t == "presetApply") { SendSettings(); SendGroups(); }
                if (locked != null) SendLocked(locked);
                break;
            }
            case "musFollow":
                L.SetMusFollow(m.GetProperty("v").GetBoolean());
                SendSettings();
                break;
            case "musBright": L.Player.MusBright = Math.Max(0.05, V()); Settings.Set(L.P + "musBright", L.Player.MusBright); break;
            case "musSat": L.Player.MusSat = V(); Settings.Set(L.P + "musSat", L.Player.MusSat); break;
            case "ovSpeed": L.Player.OverlaySpeed = V(); Settings.Set(L.P + "ovSpeed", L.Player.OverlaySpeed); break;
            case "ovGain": L.Player.OverlayGain = V(); Settings.Set(L.P + "ovGain", L.Player.OverlayGain); break;
            case "keyRise": L.Player.KeyRise = V(); Settings.Set(L.P + "keyRise", L.Player.KeyRise); break;
            case "keyFall": L.Player.KeyFall = V(); Settings.Set(L.P + "keyFall", L.Player.KeyFall); break;
            case "center":
            {
                // 圆心按灯效和键盘分别记。
                string backend = m.GetProperty("k").GetString()!, me = L.Id;
                double x = m.GetProperty("x").GetDouble(), y = m.GetProperty("y").GetDouble();
                Centers.Set(backend, (x, y), me);
                break;
            }
            case "centerReset":
            {
                string backend = m.GetProperty("k").GetString()!, me = L.Id;
                Centers.Set(backend, null, me);
                break;
            }
            case "centerLocked": SendLocked("移动圆心"); break;
            case "ovColor":
            {
                var col = m.TryGetProperty("hex", out var ch) ? ch.GetString() : null;
                // A colour not in "#RRGGBB" form is discarded as null before applying.
                if (col != null && !Regex.IsMatch(col, "^#[0-9A-Fa-f]{6}$")) col = null;
                L.SetOverlayColor(m.GetProperty("on").GetBoolean(), col);
                break;
            }
            case "autoBg":
            case "musBg":
            {
                bool on = m.GetProperty("on").GetBoolean();
                string? color = m.TryGetProperty("color", out var c) ? c.GetString() : null;
                // level defaults to 0.3 and sat to 1 when absent.
                double lev = m.TryGetProperty("level", out var l) ? l.GetDouble() : 0.3;
                double s = m.TryGetProperty("sat", out var ss) ? ss.GetDouble() : 1;
                // Without the background unlock, the music background may only be changed while a
                // music effect plays and with saturation unchanged (within 0.001). Otherwise
                // settings are re-sent to undo the page's control before the prompt.
                if (t == "musBg" && !Pro.BgOK && (L.Player.CurrentReactive?.Music != true || Math.Abs(s - L.BaseBgCfg(L.BaseName).Item4) > 0.001)) { SendSettings(); SendLocked("底色设置"); break; }
                if (t == "musBg") L.SetMusBg(on, color, lev, s);
                else L.SetAutoBg(on, color, lev);
                break;
            }
            case "keyRampOn": L.Player.KeyRampOn = m.GetProperty("v").GetBoolean(); Settings.Set(L.P + "keyRampOn", L.Player.KeyRampOn); break;
            case "musicEase":
                // When locked, settings are re-sent so the slider returns to the stored value.
                if (!Pro.Unlocked && Pro.TrialLeft <= 0) { SendLocked("缓动"); SendSettings(); break; }
                MusicEase.Strength = V();
                MusicEase.Reload();
                break;
            case "flip":
            {
                bool h = m.GetProperty("h").GetBoolean(), v = m.GetProperty("v").GetBoolean(), r = m.GetProperty("r").GetBoolean();
                // Turning every flip off is always allowed; enabling any needs unlock or trial.
                if ((h || v || r) && !Pro.Unlocked && Pro.TrialLeft <= 0) { SendSettings(); SendLocked("翻转 / 倒放"); break; }
                L.SetTransform(new Transform(h, v, r));
                break;
            }
            case "smooth": LightPlayer.Smooth = m.GetProperty("v").GetBoolean(); break;
            case "gameEco": GameEco.Enabled = m.GetProperty("v").GetBoolean(); break;
            case "debounce":
                KeyDebounce.Enabled = m.GetProperty("v").GetBoolean();
                SendSettings();
                break;
            case "debounceMs": KeyDebounce.Ms = (int)Math.Round(V()); break;
            case "osdOn":
                LightPlayer.OsdOn = m.GetProperty("v").GetBoolean();
                if (LightPlayer.OsdOn) L.Player.ShowBrightOsd();
                break;
            case "osdColor":
            {
                string s = m.GetProperty("v").GetString() ?? "";
                // Only "#" plus six hex digits is accepted; "#FF0000" gives 0xFF0000 and anything
                // else the built-in default 0x28FF5A. An empty value re-sends settings so the page
                // shows the default.
                LightPlayer.OsdColor = s.Length == 7 && s[0] == '#' && int.TryParse(s.AsSpan(1), NumberStyles.HexNumber, null, out int rgb) ? rgb : 0x28FF5A;
                L.Player.ShowBrightOsd();
                if (s.Length == 0) SendSettings();
                break;
            }
            case "bootAnim":
            {
                bool wasOn = BootAnim.Enabled;
                int wasStyle = BootAnim.Style;
                // Each field is optional, and style is clamped to the available styles.
                if (m.TryGetProperty("on", out var bo)) BootAnim.Enabled = bo.GetBoolean();
                if (m.TryGetProperty("style", out var bs)) BootAnim.Style = Math.Clamp(bs.GetInt32(), 0, BootAnim.Styles.Length - 1);
                if (m.TryGetProperty("onPlug", out var bp)) BootAnim.OnPlug = bp.GetBoolean();
                if (m.TryGetProperty("onLaunch", out var bl)) BootAnim.OnLaunch = bl.GetBoolean();
                if (m.TryGetProperty("onWake", out var bw)) BootAnim.OnWake = bw.GetBoolean();
                // 刚打开或换了样式,在正在播灯效的键盘上预览一遍
                if (!BootAnim.Enabled || (wasOn && BootAnim.Style == wasStyle)) break;
                var boards = Lights.All.Where(l => l.Player.Playing || l.Player.OverlayOnly).ToList();
                if (boards.Count == 0) KMLog.Write("预览:没有正在播放灯效的键盘,先播放一个灯效", "[开机动画]");
                foreach (var b in boards) b.Player.PreviewBoot();
                break;
            }
            case "k99Dither":
                if (L.Id is not ("k99" or "k99wired")) break;
                // Stored as step 7 or 1; SettingsObj reads step 2 or more as on.
                Settings.Set("lights.k99.ditherStep", m.GetProperty("v").GetBoolean() ? 7 : 1);
                break;
            case "wb":
            {
                var wv = m.GetProperty("v");
                // Expects an array of three integers.
                WhiteBalance.Set(L.P, wv[0].GetInt32(), wv[1].GetInt32(), wv[2].GetInt32());
                break;
            }
            case "wbTest":
                WhiteBalance.Test(L.P, m.GetProperty("v").GetBoolean(), m.TryGetProperty("c", out var wc) ? wc.GetInt32() : 0);
                break;
            case "wbVivid": WhiteBalance.SetVivid(L.P, m.GetProperty("v").GetInt32()); break;
            case "wbLow": WhiteBalance.SetLow(L.P, m.GetProperty("v").GetBoolean()); break;
            case "stripBright":
                if (!StripBright.Shown(L.Board)) break;
                StripBright.Set(L.P, m.GetProperty("v").GetDouble());
                break;
            case "sideFollow":
            {
                bool on = m.GetProperty("v").GetBoolean();
                // Boards with side command 221 use the firmware setting; the rest use the software
                // follow setting.
                if (L.Board.Side?.Cmd == 221) SideBar.SetFw(L.P, on);
                else SideBar.SetFollow(L.P, on);
                break;
            }
            case "mouseFollow":
            {
                MouseLight.Follow = m.GetProperty("v").GetBoolean();
                MouseLight.Log($"跟随键盘 → {(MouseLight.Follow ? "开" : "关")}");
                // Probing runs on a background thread, and its exceptions are swallowed.
                if (MouseLight.Follow) Task.Run(() => { try { MouseLight.Probe(); } catch { } });
                break;
            }
            case "strip":
            {
                string? zid = m.GetProperty("id").GetString();
                // Unknown zone ids are ignored. The mode is taken only from the known list, and
                // the colour only in "#RRGGBB" form.
                if (!L.Board.Strips.Any(z => z.Id == zid)) break;
                var cfg = HiveStrip.Get(L.P, zid);
                string? mode = m.GetProperty("mode").GetString();
                if (Array.IndexOf(HiveStrip.Modes, mode) >= 0) cfg.Mode = mode!;
                string? color = m.GetProperty("color").GetString();
                if (color != null && Regex.IsMatch(color, "^#[0-9A-Fa-f]{6}$")) (cfg.R, cfg.G, cfg.B) = HiveStrip.RgbOf(color);
                // Brightness is clamped to 0..1 and speed to 0.25..3 before saving.
                cfg.Bright = Math.Clamp(m.GetProperty("bright").GetDouble(), 0, 1);
                cfg.Speed = Math.Clamp(m.GetProperty("speed").GetDouble(), 0.25, 3);
                cfg.Reverse = m.GetProperty("rev").GetBoolean();
                cfg.Rainbow = m.GetProperty("rainbow").GetBoolean();
                cfg.Soft = m.GetProperty("soft").GetBoolean();
                HiveStrip.Set(L.P, zid, cfg);
                break;
            }
            case "stripLoop": HiveStrip.SetLoop(L.P, m.GetProperty("v").GetBoolean()); break;
            case "stripKeys":
                if (L.Board.Strips.Length == 0) break;
                HiveStrip.SetKeysOn(L.P, m.GetProperty("v").GetBoolean());
                break;
            case "ledBlend":
                Mad60Q.BlendOn = m.GetProperty("v").GetBoolean(); break;
            case "idle": Settings.Set(LightPlayer.IdleKey(L.Id), V()); break;
            case "overlay":
            {
                var idEl = m.GetProperty("id");
                // A non-string or unknown id resolves to null, which clears the overlay. Only
                // setting an overlay needs unlock or trial.
                var ov = idEl.ValueKind == JsonValueKind.String ? L.Overlays.FirstOrDefault(x => Id(x) == idEl.GetString()) : null;
                if (ov != null && !Pro.Unlocked && Pro.TrialLeft <= 0) { SendLocked("按键叠加"); break; }
                L.SetOverlay(ov);
                break;
            }
            case "resetAll": L.ResetAll(); SendSettings(); break;
            case "ovOnly":
                // Turning overlay-only on needs unlock or trial; turning it off never does.
                // Enabling it with no overlay picks the first one.
                if (!L.Player.OverlayOnly && !Pro.Unlocked && Pro.TrialLeft <= 0) { SendLocked("按键叠加"); SendSettings(); return; }
                L.Player.OverlayOnly = !L.Player.OverlayOnly; if (L.Player.OverlayOnly && L.Player.CurrentOverlay == null) L.SetOverlay(L.Overlays[0]);
                break;
            case "sync": Post(new { t = "synced", n = L.SyncToOthers() }); break;
            case "autoSync": Lights.AutoSync = m.GetProperty("v").GetBoolean(); if (Lights.AutoSync && L.Player.Playing) Post(new { t = "synced", n = L.SyncToOthers() }); break;
            case "unlock": Pro.ShowActivate(this); break;
            case "knobAct":
            {
                // A false from KnobAction leaves the binding untouched; the knob cells are re-sent
                // regardless.
                if (KnobAction(m.GetProperty("v").GetString()!, out var ka))
                    KeymapEngine.Shared.SetKnobAction(m.GetProperty("knob").GetInt32(), m.GetProperty("edge").GetString()!, ka);
                SendKnobs();
                break;
            }
            case "knobRec":
                KnobRecStart(m.GetProperty("knob").GetInt32(), m.GetProperty("edge").GetString()!, m.GetProperty("mode").GetString()!);
                break;
            case "knobPick":
                KnobPickApp(m.GetProperty("knob").GetInt32(), m.GetProperty("edge").GetString()!);
                SendKnobs();
                break;
            case "knobRecCancel":
                KnobRecEnd("点了取消");
                SendKnobs();
                break;
            case "knobLearn":
                KeymapEngine.Shared.KnobLearnStart(m.GetProperty("knob").GetInt32());
                SendKnobs();
                break;
            case "knobLearnCancel":
                KeymapEngine.Shared.KnobLearnCancel();
                SendKnobs();
                break;
            case "fav":
            {
                string key = m.GetProperty("k").GetString()!;
                // Removing then re-adding prevents duplicates and moves a re-favourited key to the
                // end. Saving also writes bare family names back with their "fam:" prefix, and
                // every open window refreshes.
                var favs = Favs; favs.Remove(key);
                if (m.GetProperty("on").GetBoolean()) favs.Add(key);
                Settings.Set("lights.favorites", string.Join("|", favs));
                foreach (var f in Application.OpenForms.OfType<LightsWebForm>()) f.SendGroups();
                break;
            }
            case "autoMusic":
            {
                bool on = m.GetProperty("v").GetBoolean();
                // Only enabling needs unlock or trial; disabling always goes through.
                if (on && !Pro.Unlocked && Pro.TrialLeft <= 0) { SendLocked("放音乐自动切换"); SendSettings(); break; }
                L.AutoMusic = on;
                L.AutoSyncMusic();
                break;
            }
            case "autoFx":
            {
                if (m.GetProperty("id").GetString() is not { } id1 || !id1.StartsWith("r:")) break;
                // Only music effects can be the auto-music target; other ids are ignored.
                var rv = L.Reactives.FirstOrDefault(x => x.Name == id1[2..] && x.Music);
                if (rv == null) break;
                if (Pro.Locked(rv) && !Pro.Unlocked && Pro.TrialLeft <= 0) { var nm = ReactiveEffect.Family(rv.Name); SendLocked(nm?.Item2 ?? rv.Name); SendSettings(); break; }
                L.AutoMusicFx = rv.Name;
                L.AutoFxChanged();
                L.AutoSyncMusic();
                break;
            }
            case "autoBack":
                L.AutoMusicBack = V();
                L.AutoSyncMusic();
                break;
            case "autoFade":
                L.AutoMusicFade = V();
                L.AutoSyncMusic();
                break;
            case "musicStyle":
                MusicStyle.Set(m.GetProperty("v").GetString()!);
                break;
            case "musicCustom":
                MusicStyle.SetCustom(m.GetProperty("base").GetString()!, m.GetProperty("vals").EnumerateArray().Select(x => x.GetDouble()).ToArray());
                break;
            case "onlyApps":
            {
                bool on = m.GetProperty("v").GetBoolean();
                if (on && !Pro.Unlocked && Pro.TrialLeft <= 0) { SendLocked("只跟随指定软件"); SendSettings(); break; }
                Settings.Set("lights.audioOnlyApps", on);
                AudioMeter.Shared.Reconfigure();
                break;
            }
            case "app":
            {
                // 只动点的那一个,其余保持原样
                string appId = m.GetProperty("id").GetString()!;
                bool on = m.GetProperty("on").GetBoolean();
                // Only the clicked app is added or removed. Audio capture is reconfigured because
                // the app list changed.
                var list2 = AppAudio.Saved.ToList();
                list2.Remove(appId);
                if (on) list2.Add(appId);
                Settings.Set("lights.audioApps", string.Join("|", list2));
                AudioMeter.Shared.Reconfigure();   // 名单换了,重新接音频
                SendSettings();
                break;
            }
            case "apps": Task.Run(() =>
            {
                var list = AppAudio.List().Select(a => new { id = a.Id, title = a.Title, level = Math.Round(a.Level, 3), running = a.Running }).ToList();
                UiSafe.Post(this, () => Post(new { t = "apps", list }));
            }); break;
            case "calibrate":
                // The calibration window gets a callback that restarts the tray app after saving.
                BeginInvoke(new Action(() => new CalibForm(L, () => TrayApp.Instance?.Restart()).Show()));
                break;
            case "colorSlots":
            {
                // Normalised to exactly eight slots: invalid entries become empty, valid ones are
                // upper-cased. "#ff0000,bad" is stored as "#FF0000" followed by seven commas.
                var slots = (m.GetProperty("v").GetString() ?? "").Split(',').Take(8)
                    .Select(x => Regex.IsMatch(x, "^#[0-9A-Fa-f]{6}$") ? x.ToUpperInvariant() : "").ToList();
                while (slots.Count < 8) slots.Add("");
                var store = string.Join(",", slots);
                Settings.Set(ColorSlotsKey, store);
                // 别的灯效窗口也跟着换
                foreach (var f in Application.OpenForms.OfType<LightsWebForm>())
                    if (f != this) f.Post(new { t = "colorSlots", v = store });
                break;
            }
            case "opt":
                L.SetEffectOpt(m.GetProperty("k").GetString()!, m.GetProperty("v").GetString());
                break;
            case "cc":
            {
                if (L.Player.CurrentReactive is not { } curV) break;
                ReactiveEffect.SetCustomColor(curV.Name, m.GetProperty("v").GetString());
                break;
            }
            case "swatches":
            {
                string prefix = m.GetProperty("prefix").GetString()!;
                var list = ReactiveEffect.Variants(prefix)
                    .Select(v => new { id = Id(v), title = ReactiveEffect.Family(v.Name)?.Item3 ?? v.Name, locked = Pro.Locked(v), hues = Hues(v) });
                Post(new { t = "swatches", prefix, swatches = list }); break;
            }
            case "openFolder":
                // The folder is created first, so the file explorer always opens an existing path.
                Directory.CreateDirectory(L.Folder);
                Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { L.Folder } });
                break;
            case "rescan":
                L.Scan();
                break;
            case "gameOn": GameLink.On = m.GetProperty("v").GetBoolean(); break;
            case "gameLol": GameLink.LolOn = m.GetProperty("v").GetBoolean(); break;
            case "gameTruck": GameLink.TruckOn = m.GetProperty("v").GetBoolean(); break;
            case "gameFx":
            {
                string fk = m.GetProperty("k").GetString()!; bool on = m.GetProperty("v").GetBoolean();
                var card = GameLink.FxList.FirstOrDefault(x => x.Item1 == fk);
                // A card flagged as needing unlock is blocked without Pro; the trial does not
                // count here.
                if (card.Item1 != null && card.Item4 && !Pro.Unlocked) { SendLocked("游戏联动 · " + card.Item3); break; }
                GameLink.SetFx(fk, on);
                break;
            }
            case "gameFxLocked": SendLocked("游戏联动 · " + m.GetProperty("label").GetString()); break;
            case "gameSim":
            {
                // The simulated game is stored first, then started or stopped only if "go" is
                // present.
                if (m.TryGetProperty("g", out var sg0)) GameLink.SimGame = sg0.GetString();
                if (!m.TryGetProperty("go", out var go)) break;
                if (go.GetBoolean()) GameLink.Simulate(GameLink.SimGame); else GameLink.StopSim();
                break;
            }
            // Replies with the config path and its root, as resolved by Cs2Config.
            case "gameAsk": { var p0 = Cs2Config.FilePath(out var root); Post(new { t = "gameAsk", path = p0, root }); break; }
            case "gameInstall":
            { var err = Cs2Config.Install(); Post(new { t = "gameMsg", ok = err == null, msg = err == null ? "已安装到 CS2" : "没装上", detail = err ?? "重启 CS2 生效。进入对局后，键盘会跟着血量、弹药和击杀变化。" }); break; }
            case "truckInstall":
            { var (note, ok) = TruckConfig.Install(); Post(new { t = "gameMsg", ok, msg = ok ? "插件已安装" : "没全部装上", detail = ok ? note + "\n\n重启游戏生效。第一次启动游戏会提示检测到 SDK 插件（高级 SDK 功能），点「确定」就行。开车时键盘跟着转向灯、刹车、转速变化。" : note }); break; }
            case "truckRemove":
            { var (note, ok) = TruckConfig.Remove(); Post(new { t = "gameMsg", ok, msg = ok ? "已移除插件" : "没移除掉", detail = note }); break; }
            case "gameRemove":
            { var err = Cs2Config.Remove(); Post(new { t = "gameMsg", ok = err == null, msg = err == null ? "已从 CS2 移除" : "没移除掉", detail = err ?? "重启 CS2 后不再向 Peldera 发送数据。" }); break; }
            case "chooseFolder":
            {
                using var dlg = new FolderBrowserDialog
                {
                    SelectedPath = Directory.Exists(L.Folder) ? L.Folder : "",
                    Description = "选 GIF / PNG 灯效所在的文件夹",
                };
                // Only a confirmed choice changes the folder and re-sends settings.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    L.Folder = dlg.SelectedPath;
                    SendSettings();
                }
                break;
            }
        }
    }

    /// <summary>
    /// Whether something was playing when the zone-effect editor first opened; cfxCancel uses it to
    /// decide whether to resume.
    /// </summary>
    private bool cfxWasPlaying;

    /// <summary>
    /// Named floating-point literals let NaN or infinite doubles serialise as strings instead of
    /// making Post throw.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals };
}
