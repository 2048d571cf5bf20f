/*
 * Hosts the key-remapping window, a WinForms form around a WebView2 page that is served from an
 * embedded resource. Every page action arrives as a JSON message in OnMessage, and state is pushed
 * back through SendAll and Post. Software remapping edits eng.Config through KeymapEngine. The
 * Hard* methods read, save and restore a keyboard's onboard profiles through an
 * IOnboardKeymapDriver, one device job at a time on a worker thread, with the log posted back on
 * the UI thread. Confirmations come in two steps: the request stores its data in a pending field
 * and posts an "ask", and the page's "answer" message consumes that field and clears it. Key
 * recording installs the engine's capture hook, and EndRec removes it; the close, deactivate and
 * browser-crash paths all call EndRec.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using HidSharp;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery;

/// <summary>
/// 改键窗口:WebView2 + 键盘图(ui/keymap.html)。页面上的操作都从 JS 发消息回宿主处理。
/// </summary>
internal sealed class KeymapForm : Form {
    /// <summary>键盘的产品名缓存(按「VID:PID」)。</summary>
    private static readonly Dictionary<string, string> productName = new();

    /// <summary>写进键盘时能选的多媒体键(用法码 → 名字)。</summary>
    public static readonly (int usage, string name)[] HardMedia = {
        (205, "播放 / 暂停"), (181, "下一首"), (182, "上一首"), (183, "停止"),
        (233, "音量 +"), (234, "音量 -"), (226, "静音")
    };

    /// <summary>设备选择器里的一项。</summary>
    private sealed record Target(string Id, string Name, bool Connected,
                                 int? Vid, int? Pid, KeySlot[] Keys);

    /// <summary>读键盘的会话:哪个键盘、哪个驱动、哪套板载配置、读到的键位。</summary>
    private sealed record HardSess(string Id, IOnboardKeymapDriver D, int Profile, MKKey[][] User);

    /// <summary>
    /// The single window instance. Open recreates it only when it is null or disposed, and the
    /// browser-process-exit handler clears it.
    /// </summary>
    private static KeymapForm? shared;

    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    private readonly KeymapEngine eng = KeymapEngine.Shared;
    /// <summary>
    /// Set when the page posts "ready" and cleared before a render-process reload. Open, Activated
    /// and OnEngine check it so that no "update" is pushed before the page can receive it.
    /// </summary>
    private bool ready;
    private Board? prefer;          // 从状态窗口点「改键」打开时的键盘,窗口默认停在它身上
    /// <summary>
    /// If this id is no longer among the targets, SendAll replaces it with PreferId or the first
    /// target.
    /// </summary>
    private string? selId;          // 上次选中的那一项:窗口藏起来再打开还是切回它
    /// <summary>
    /// A virtual host. Only keymap.html under it is answered; every other request under it gets a
    /// 404.
    /// </summary>
    private const string Origin = "https://peldera.app.local/";
    /// <summary>
    /// Settings key holding the last folder used for export or import; LastDir reads it.
    /// </summary>
    private const string DirKey = "keymap.exportDir";

    /// <summary>等用户确认的导入。</summary>
    private string? pendingImport;
    /// <summary>
    /// The parsed import waiting for a decision. ApplyImport takes it once, and any "import" answer
    /// clears it even when declined.
    /// </summary>
    private KMConfig? pendingCfg;
    private string? pendingTarget;

    /// <summary>
    /// The last successful HardRead. HardSave requires the same id, the same driver object and the
    /// same profile; HardImportFn only requires the same id.
    /// </summary>
    private HardSess? hs;
    /// <summary>
    /// Set by HardRun and cleared in its UI-thread callback. It is only touched on the UI thread,
    /// and restore requests are dropped while it is set.
    /// </summary>
    private bool hardBusy;
    /// <summary>
    /// kind is "restore", "factory" or "fw". HardAnswer reads it once and resets it to default.
    /// </summary>
    private (string? kind, string id, string path) pendingHard;
    /// <summary>
    /// Holds the deep-copied profile and the importable items built by HardImportFn until
    /// HardImportFnApply consumes them.
    /// </summary>
    private (string? id, KMProfile profile, List<KMFnImport.Item>? items, string from, int layerKey) pendingFn;

    /// <summary>
    /// Returns 0 on success. The returned buffer is allocated with CoTaskMemAlloc and must be freed
    /// with CoTaskMemFree.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id,
                                                   uint flags, IntPtr token, out IntPtr path);

    /// <summary>导出/导入默认落在「下载」文件夹(导入导出过就记住上次的目录)。</summary>
    private static string LastDir {
        // Tries three sources in order: the saved folder if it still exists, then the shell known
        // folder, then UserProfile\Downloads. The last one is returned without checking that it
        // exists.
        get {
            var d = Settings.String(DirKey);
            if (!string.IsNullOrEmpty(d) && Directory.Exists(d)) return d;
            try {
                // The buffer is freed right after it is copied into a managed string, before the
                // existence check. Any interop exception is swallowed and the next fallback is
                // used.
                if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero,
                                         out var p) == 0) {
                    var s = Marshal.PtrToStringUni(p);
                    Marshal.FreeCoTaskMem(p);
                    if (Directory.Exists(s)) return s!;
                }
            } catch { }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }
    }

    /// <summary>
    /// Entry point from other windows. It refuses on systems without WebUI support, then reuses or
    /// creates the shared form, brings it back from minimized and focuses it.
    /// </summary>
    public static void Open(Board? prefer) {
        if (!Compat.WebUiSupported) {
            MessageBox.Show(
                "改键窗口需要 Windows 10 或 11（它用的新界面在 Windows 7 / 8 上显示不了）。\n\n" +
                "灯效、电量等其它功能照常使用。",
                "Peldera 改键", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // A new form does not start WebView2 here. Show raises Load, and Load runs Init.
        if (shared is null || shared.IsDisposed) shared = new KeymapForm();
        shared.prefer = prefer;
        shared.Show();
        if (shared.WindowState == FormWindowState.Minimized) shared.WindowState = FormWindowState.Normal;
        shared.Activate();
        // When the page is not ready yet, nothing is sent now. The page's own "ready" message
        // triggers SendAll("init") later.
        if (shared.ready) {
            // 从不同的键盘打开,侧边栏要停在这次的键盘上
            shared.selId = shared.PreferId() ?? shared.selId;
            shared.SendAll("update");
        }
    }

    /// <summary>状态窗口「改键」带来的键盘对应的设备选择器 id。</summary>
    private string? PreferId() {
        // Resolves the preferred board to a selector id in three steps. First it looks for a
        // plugged keyboard whose BoardFor is this same Board object, then for one whose VID/PID
        // matches the board's tag. Failing both, it parses DeviceTag directly, so
        // "VID_1a2b&PID_3c4d" yields "1A2B:3C4D" even when the keyboard is unplugged.
        if (prefer is null) return null;
        var kbs = eng.Keyboards();
        var k = kbs.FirstOrDefault(x => ReferenceEquals(KeymapEngine.BoardFor(x.Vid, x.Pid), prefer))
                ?? kbs.FirstOrDefault(x => prefer.TagMatches($"VID_{x.Vid:X4}&PID_{x.Pid:X4}"));
        if (k is not null) return k.Vp;
        var m = System.Text.RegularExpressions.Regex.Match(prefer.DeviceTag ?? "",
            @"^VID_([0-9A-F]{4})&PID_([0-9A-F]{4})$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Any other tag format, or a null tag, gives null; callers then keep their previous
        // selection.
        return m.Success ? $"{m.Groups[1].Value.ToUpperInvariant()}:{m.Groups[2].Value.ToUpperInvariant()}" : null;
    }

    // ---- 录制:窗口切走、关闭都要把钩子摘掉 -----------
    private string? recMode;          // "combo" / "single" / "macro"
    private KMCapture? recCap;
    private KMRecorder? recMac;
    private System.Windows.Forms.Timer? recIdle;

    private KeymapForm() {
        Text = "Peldera 改键";
        Icon = Program.AppIcon;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(1000, 700);
        MinimumSize = new Size(820, 560);
        StartPosition = FormStartPosition.CenterScreen;
        // Dark and light background colours. The same colour is reused as the WebView2 background
        // below.
        BackColor = Theme.Dark ? Color.FromArgb(18, 19, 24) : Color.FromArgb(243, 244, 246);

        // 网页客户区先铺成窗口底色:WebView2 异步启动时客户区不会先亮一下白底
        web.DefaultBackgroundColor = BackColor;
        Controls.Add(web);
        Theme.Apply(this);

        // The form stays subscribed for its whole life. The subscription is removed only in the
        // browser-process-exit path, right before Dispose.
        eng.Changed += OnEngine;
        // 关窗口前先停录制
        FormClosing += (_, e) => {
            EndRec(null, "关窗口");
            // Only a user close is turned into a hide. Other close reasons, such as Windows
            // shutdown or the application exiting, let the form really close.
            if (e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;          // 右上角 ✕ 藏起来:下次打开不用重新跑一遍 WebView2
                Hide();
            }
        };
        // "cancel" is posted so the page leaves its recording state as well.
        Deactivate += (_, _) => EndRec("cancel", "窗口切走了");
        Activated += (_, _) => {
            // Reprobe runs on every activation. The update is only sent once the page is ready.
            eng.Reprobe();            // 窗口藏起来再切回来:补插的键盘立刻在侧边栏刷新
            if (ready) SendAll("update");
        };
        Load += async (_, _) => {
            // 放不下就缩到工作区里(不然标题栏、底部按钮会藏在任务栏后面关不掉)
            var wa = Screen.FromControl(this).WorkingArea;
            if (Width > wa.Width || Height > wa.Height) {
                // Keeps a 20-pixel margin on each side. For example, with a 1280×680 work area and
                // a 1000×700 window, the result is 1000 wide and 640 high, placed at the work area
                // origin plus 20.
                Bounds = new Rectangle(wa.X + 20, wa.Y + 20,
                    Math.Min(Width, wa.Width - 40), Math.Min(Height, wa.Height - 40));
            }
            await Init();
        };
    }

    /// <summary>
    /// Changed can be raised from other code paths, so the refresh is posted through UiSafe. A
    /// hidden window skips it, because Activated refreshes on return.
    /// </summary>
    private void OnEngine() {
        if (!ready || !Visible) return;
        UiSafe.Post(this, () => SendAll("update"));
    }

    private async Task Init() {
        try {
            // WebView2 用户数据夹:管理员身份和普通身份分开
            var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Peldera", Admin.IsElevated ? "WebView2-admin" : "WebView2");
            // If CreateAsync or EnsureCoreWebView2Async throws, the catch below shows the runtime
            // message and the page is never loaded.
            var env = await CoreWebView2Environment.CreateAsync(null, dataDir);
            await web.EnsureCoreWebView2Async(env);
            await KeymapPage.Attach(web.CoreWebView2);

            // 把网页当应用页用:没浏览器的外壳
            var st = web.CoreWebView2.Settings;
            st.AreDefaultContextMenusEnabled = false;
            st.AreDevToolsEnabled = false;
            st.IsZoomControlEnabled = false;
            st.IsStatusBarEnabled = false;
            st.AreBrowserAcceleratorKeysEnabled = false;
            st.IsPinchZoomEnabled = false;

            // Each message is parsed from its JSON form. A missing property or wrong type in
            // OnMessage throws here and is only logged, so one bad message does not break later
            // ones.
            web.CoreWebView2.WebMessageReceived += (_, e) => {
                try { OnMessage(JsonDocument.Parse(e.WebMessageAsJson).RootElement); }
                catch (Exception ex) { KeymapEngine.Log($"窗口消息出错 {ex.Message}"); }
            };
            web.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;   // 不开新窗口

            // WebView2 进程出错:渲染进程挂了就重载一次;浏览器进程没了就把窗口收起来,下次打开重建
            web.CoreWebView2.ProcessFailed += (_, e) => {
                KeymapEngine.Log($"改键窗口 WebView2 进程出错:{e.ProcessFailedKind}");
                CrashGuard.Report($"改键窗口 WebView2 进程出错:{e.ProcessFailedKind}(自动恢复)", null, false);
                // Any renderer-side failure gets a single reload.
                if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited or
                    CoreWebView2ProcessFailedKind.RenderProcessUnresponsive or
                    CoreWebView2ProcessFailedKind.FrameRenderProcessExited) {
                    ready = false;     // 重载后页面会再发 ready,那时重新下发
                    // The reload is wrapped in try/catch because it can throw when the core is
                    // already unusable.
                    try { web.CoreWebView2.Reload(); } catch { }
                } else if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited) {
                    // Runs on the UI thread. It stops recording, unhooks from the engine and
                    // disposes the form; the next Open then builds a fresh window.
                    UiSafe.Post(this, () => {
                        EndRec("cancel", "改键窗口 WebView2 没了");
                        eng.Changed -= OnEngine;
                        // Clears the static only if it still points at this form, so a newer
                        // instance is never cleared.
                        if (ReferenceEquals(shared, this)) shared = null;
                        Hide();
                        Dispose();
                    });
                }
            };

            // 页面固定从资源里给,不靠 file:// 路径在不在
            web.CoreWebView2.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
            web.CoreWebView2.WebResourceRequested += (_, e) => {
                // The check is a prefix match, so keymap.html with a query string is still served.
                // Anything else gets a 404 with an empty body.
                if (!e.Request.Uri.StartsWith(Origin + "keymap.html")) {
                    e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
                    return;
                }
                // The stream comes from the resource named "ui.keymap.html" and is handed to
                // WebView2 as the response body.
                var s = typeof(KeymapForm).Assembly.GetManifestResourceStream("ui.keymap.html")!;
                e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(s, 200, "OK", "Content-Type: text/html; charset=utf-8");
            };
            web.CoreWebView2.Navigate(Origin + "keymap.html");
        } catch (Exception ex) {
            KeymapEngine.Log($"改键窗口 WebView2 初始化失败 {ex.Message}");
            MessageBox.Show($"改键窗口需要 WebView2 运行库(Windows 10 / 11 一般自带)。\n{ex.Message}",
                "Peldera 改键", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Post(object o) {
        if (web.CoreWebView2 is null) return;
        // A string is treated as JSON that is already serialized; any other object is serialized
        // here. Callers that build a JsonObject therefore pass ToJsonString() so the payload is
        // not encoded twice.
        try { web.CoreWebView2.PostWebMessageAsJson(o is string s ? s : JsonSerializer.Serialize(o)); }
        catch (Exception e) { KeymapEngine.Log($"改键窗口发送出错 {e.Message}"); }
    }

    /// <summary>键盘的产品名:从 HID 设备信息读,读不到就用「键盘 VID:PID」。</summary>
    private static string HidName(int vid, int pid) {
        var key = $"{vid:X4}:{pid:X4}";
        if (productName.TryGetValue(key, out var cached)) return cached;
        // While the device is held elsewhere, it is not opened. The board title or a generic name
        // is returned without caching, so a later call can still read the real name.
        if (DevGate.Busy(vid, pid))
            return KeymapEngine.BoardFor(vid, pid)?.Title ?? "键盘 " + key;   // 设备正忙:不去打开它
        string? name = null;
        try {
            // Tries each HID interface with this VID/PID and keeps the first non-blank product
            // name, trimmed. Per-interface read errors count as no name.
            name = DeviceList.Local.GetHidDevices(vid, pid)
                .Select(d => { try { return d.GetProductName(); } catch { return null; } })
                .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim();
        } catch { }
        return productName[key] = string.IsNullOrEmpty(name) ? "键盘 " + key : name;
    }

    private List<Target> Targets() {
        // Add keeps the first entry for each id. For example, a preferred keyboard that is also
        // plugged in keeps prefer.Title and prefer.Keys, and a saved profile for a plugged
        // keyboard is not listed a second time.
        var list = new List<Target>();
        void Add(Target t) { if (!list.Any(x => x.Id == t.Id)) list.Add(t); }
        var keyboards = eng.Keyboards();

        // 状态窗口点「改键」带来的键盘置顶(就算它当前没插着)
        if (prefer is not null) {
            var id = PreferId();
            if (id is not null) {
                // The id has the form "VID:PID" in hex, so each half is parsed with base 16, for
                // example "1A2B" gives 6699.
                var p = id.Split(':');
                var vid = Convert.ToInt32(p[0], 16);
                var pid = Convert.ToInt32(p[1], 16);
                // The entry counts as connected only when a plugged keyboard reports the same id.
                Add(new Target(id, prefer.Title, keyboards.Any(d => d.Vp == id),
                    vid, pid, prefer.Keys));
            }
        }

        // 插着的键盘
        foreach (var d in keyboards) {
            // A known board supplies its title and layout; otherwise the HID product name and the
            // K99 layout are used.
            var board = KeymapEngine.BoardFor(d.Vid, d.Pid);
            Add(new Target(d.Vp,
                board?.Title ?? HidName(d.Vid, d.Pid),
                Connected: true, d.Vid, d.Pid,
                Keys: board?.Keys ?? KeyMap.K99));
        }

        // 保存过但这次没插着的键盘也能看、能改
        foreach (var p in eng.Config.Profiles.Where(p => p.Id != "*")) {
            Add(new Target(p.Id, (p.Name ?? p.Id) + "(没插)", Connected: false,
                p.VendorId, p.ProductId, KeymapEngine.KeysOf(p) ?? KeyMap.K99));
        }

        // 通用预设:任何键盘都吃
        Add(new Target("*", "所有键盘(没单独设置的)", Connected: true, null, null, KeyMap.K99));
        return list;
    }

    /// <summary>设备选择器一项发给页面的样子。</summary>
    private object TargetJson(Target t) => new {
        id = t.Id, name = t.Name, connected = t.Connected, vid = t.Vid, pid = t.Pid,
        fn = t.Keys.Any(k => k.Code == 53) ? 53 : 57,
        board = t.Vid is { } v && t.Pid is { } p ? KeymapEngine.BoardFor(v, p)?.Id : null,
        hard = HardJson(t),                 // 能写进键盘的设备:键名表/软件层说明/固件层备份状态
        hardOwned = KeymapEngine.HardOwned(t.Id),
        keys = t.Keys.Select(k => new { k.Slot, k.Name, k.Code, k.Rect.X, k.Rect.Y, k.Rect.Width, k.Rect.Height })
    };

    /// <summary>一个能写进键盘的设备:灯光/修饰键/按键类型/板载配置数/FN / Windows·Mac 模式。</summary>
    private object? HardJson(Target t) {
        // Targets without VID/PID, such as "*", get no driver, so hard is null for them.
        var d = DriverOf(t);
        return d is null ? null : new {
            title = d.Title,
            note = d.Note,
            layers = d.LayerNames,
            hasDefaults = d.HasDefaults,
            hasFactory = File.Exists(d.FactoryPath),
            emptyWritable = d.EmptyWritable,          // 透明能不能写
            switchable = d.CanSwitchProfile,
            fwEditable = d.FirmwareFnEditable,        // 能写 Fn 固件功能
            combo = d.SupportsCombo,
            fnLayers = d.FnLayers.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value),
        };
    }

    /// <summary>一个键位 → [type, code1, code2, 原样字节…]。</summary>
    private static int[] KArr(MKKey k) => new int[] { k.Type, k.Code1, k.Code2 }
        .Concat(k.Raw?.Select(b => (int)b) ?? Array.Empty<int>()).ToArray();

    /// <summary>
    /// Produces layer → key → [type, code1, code2, raw…]. For example, a key of type 0x10 with
    /// codes 2 and 4 and raw bytes {1} becomes [16,2,4,1]. A null input stays null, so the page
    /// receives null for "def" when there are no defaults.
    /// </summary>
    private static JsonNode? KeysNode(MKKey[][]? l) => l is null ? null
        : JsonSerializer.SerializeToNode(l.Select(x => x.Select(KArr)).ToList());

    /// <summary>改键页传来的 [type, code1, code2(, 原样字节…)] → MKKey。</summary>
    private static MKKey? ParseK(JsonElement e) {
        // Any element that is not an Int32 becomes -1 and fails the range check. So [48,205,0]
        // gives MKKey(0x30,0xCD,0) with Raw null, [16,0,4,9] gives Raw {9}, and [1,2] or [300,0,0]
        // give null.
        if (e.ValueKind != JsonValueKind.Array) return null;
        var b = e.EnumerateArray().Select(x => x.TryGetInt32(out var n) ? n : -1).ToArray();
        return b.Length < 3 || b.Any(x => x is < 0 or > 255) ? null
            : new MKKey((byte)b[0], (byte)b[1], (byte)b[2]) {
                Raw = b.Length > 3 ? b.Skip(3).Select(x => (byte)x).ToArray() : null
            };
    }

    /// <summary>Fn 层固件功能在网页里的格式:fw 是用到的固件功能;fwChoices 是原厂备份里能选的固件功能;
    /// fwNoFactory 是原厂备份里读不出原值的固件功能键位。</summary>
    private static void FwJson(JsonObject o, IOnboardKeymapDriver d, int profile, MKKey[][] user) {
        // Collects every key in all user layers, plus the factory firmware functions when those
        // are editable. It drops types 0, 0x10 and 0x30, removes duplicates by MKKey equality, and
        // keeps the keys FirmwareFn recognises. Item1 becomes the name, Item2 the group and Item3
        // the special flag.
        var cur = user.SelectMany(x => x).Concat(d.FirmwareFnEditable ? d.FactoryFirmwareFns() : Array.Empty<MKKey>())
            .Where(k => k.Type is not (0 or 0x10 or 0x30)).Distinct().ToList();
        o["fw"] = JsonSerializer.SerializeToNode(cur.Select(k => (k, fn: d.FirmwareFn(k)))
            .Where(x => x.fn is not null)
            .Select(x => new { k = KArr(x.k), name = x.fn!.Value.Item1, group = x.fn.Value.Item2, special = x.fn.Value.Item3 })
            .ToList());
        // Drivers that cannot edit firmware functions only get "fw"; "fwChoices" and "fwNoFactory"
        // stay absent.
        if (!d.FirmwareFnEditable) return;
        o["fwChoices"] = JsonSerializer.SerializeToNode(d.FactoryFirmwareFns().Select(KArr).ToList());
        var miss = new List<string>();
        // Entries are "layer:key" strings, such as "1:14", for special firmware keys with no value
        // in the factory backup. HardSave refuses the whole save if one of these positions is
        // changed.
        for (var i = 0; i < user.Length; i++)
            for (var j = 0; j < user[i].Length; j++)
                if (IsFw(d, user[i][j]) && d.FactoryValue(profile, i, j) is null) miss.Add($"{i}:{j}");
        o["fwNoFactory"] = JsonSerializer.SerializeToNode(miss);
    }

    /// <summary>
    /// Requires all three: an editable driver, a type outside 0/0x10/0x30, and a FirmwareFn result
    /// whose third item is true.
    /// </summary>
    private static bool IsFw(IOnboardKeymapDriver d, MKKey v)
        => d.FirmwareFnEditable && v.Type is not (0 or 0x10 or 0x30) && d.FirmwareFn(v) is { } f && f.Item3;

    /// <summary>页面用的组合键表:Peldera 软件层键的键值和各个宏槽对应的组合。</summary>
    private static object HardCombosJson() => new {
        order = KMHardPeldera.Order.Select(id => new { id, k = KMHardPeldera.Key(id) is { } k ? new int[] { k.Type, k.Code1, k.Code2 } : null, name = KMHardPeldera.ComboName(id) }).ToList(),
        slots = Enumerable.Range(0, KMHardMacro.Count).Select(sl => new {
            k = new[] { 0x10, KMHardMacro.Combo(sl)!.Value.code, KMHardMacro.Combo(sl)!.Value.mods },
            name = KMHardMacro.ComboName(sl)
        }).ToList(),
    };

    /// <summary>
    /// MacroSlot is called with create set to false, so this only reports existing assignments and
    /// never allocates a slot. Duplicate macro ids would make ToDictionary throw.
    /// </summary>
    private object HardMacroJson() => new {
        slots = Enumerable.Range(0, KMHardMacro.Count).Select(KMHardPelderaKeys.MacroId).ToList(),
        // 每个宏当前占着哪个键盘宏槽
        map = (eng.Config.Macros ?? new List<KMMacroDef>()).ToDictionary(m => m.Id, m => KMHardPelderaKeys.MacroSlot(m.Id, false)),
    };

    /// <summary>日志行:[标签] 文字,可带若干行详情(写到它下面,缩进显示)。</summary>
    private static JsonObject Op(string k, string text, IEnumerable<string>? detail = null) => new() {
        ["k"] = k, ["text"] = text, ["detail"] = JsonSerializer.SerializeToNode(detail?.ToList() ?? (List<string>)[])
    };

    /// <summary>跑一遍键盘上的事:同一时间只让一次跑,结果日志发回页面。</summary>
    private void HardRun(string id, IOnboardKeymapDriver d, string what,
                         Func<JsonObject, List<JsonObject>> work, Action? done = null) {
        // This is the single gate for device work. A second request while one runs gets a toast
        // and is dropped, not queued.
        if (hardBusy) { Post(new { t = "toast", text = "正在读写键盘,稍等" }); return; }
        hardBusy = true;
        Post(new { t = "hard", id, busy = true, text = what + "…" });
        HLog(id + " " + what);
        // The work runs on the thread pool and must not touch the form. It fills o and returns log
        // rows, and everything else happens in the UiSafe callback below.
        Task.Run(() => {
            List<JsonObject> log;
            var o = new JsonObject();
            try { log = work(o); }
            catch (Exception e) {
                // An exception becomes one "fail" row. The callback and done still run, so
                // HardSave still re-reads after a failed write.
                log = new() { Op("fail", what + "失败", new[] { e.Message }) };
                HLog($"{id} {what}失败:{(e is OnboardException oe ? oe.Message : e.ToString())}");
            }
            UiSafe.Post(this, () => {
                hardBusy = false;
                // These keys are set after the work finished, so they overwrite any same-named
                // keys the work put in o.
                o["t"] = "hard"; o["id"] = id; o["busy"] = false;
                // Checked again here because a first read may have just created the factory
                // backup.
                o["factory"] = File.Exists(d.FactoryPath);
                o["log"] = new JsonArray(log.Select(x => (JsonNode)x).ToArray());
                Post(o.ToJsonString());
                done?.Invoke();
            });
        });
    }

    /// <summary>记下键盘上用到的 Peldera 软件层键和宏槽键。</summary>
    private void HardRecord(string id, IEnumerable<MKKey> ks) {
        // The tag is the id before any '@', so "1A2B:3C4D@2" records under "1A2B:3C4D". Only keys
        // that map to a software-layer action or a macro slot are recorded, each once.
        var tag = id.Split('@')[0];
        foreach (var k in ks.Where(k => KMHardPeldera.Action(k) is not null || KMHardMacro.Slot(k) is not null).Distinct().ToList())
            KMHardPelderaKeys.Record(k, tag);
    }

    /// <summary>读键盘:头一次(没原厂备份)把键位完整读两遍、存原厂备份;之后读当前板载配置。</summary>
    private void HardRead(string id, int profile) {
        var d = DriverOf(id);
        if (d is null) return;
        MKKey[][]? got = null;
        // The label depends on whether the factory file existed before the run started.
        HardRun(id, d, File.Exists(d.FactoryPath) ? $"读取板载配置 {profile + 1}" : "第一次用:完整读两遍、存原厂备份", o => {
            // Returns the profile count and whether the backup was created just now. The second
            // value controls the extra "backup saved" row.
            var (n, first) = d.EnsureFactory(HLog);
            o["profiles"] = n;
            o["layers"] = JsonSerializer.SerializeToNode(d.LayerNames);
            o["fnLayers"] = JsonSerializer.SerializeToNode(d.FnLayers.ToDictionary(kv => kv.Key.ToString(), kv => kv.Value));
            // An out-of-range profile throws, so got stays null and the old session is kept.
            if (profile >= n) throw OnboardException.Refused($"这块键盘只有 {n} 个板载配置");
            var (src, user, all) = d.ReadAll(profile, HLog);
            var defs = d.HasDefaults ? all : null;
            got = user;
            o["user"] = KeysNode(user);
            o["def"] = KeysNode(defs);
            o["profile"] = profile;
            FwJson(o, d, profile, user);
            if (d.CanSwitchProfile) {
                int? cur = null;
                // A failure here is only logged, and "current" is sent as null.
                try { cur = d.CurrentProfile(HLog); } catch (Exception e) { HLog("读当前板载配置失败:" + e.Message); }
                o["current"] = cur;
            }
            // 和默认键位不一样的键数
            var diff = defs is null ? (int?)null
                : user.Select((l, li) => l.Where((k, i) => k.Editable && li < defs.Length
                    && i < defs[li].Length && defs[li][i] != k).Count()).Sum();
            // The difference count includes only Editable keys whose position also exists in the
            // defaults. For example, if 3 editable keys differ on layer 0 and 2 on layer 1, the
            // row says 5. The second row is null except on the first read and is filtered out.
            return new() {
                Op("ok", $"从「{src}」读出板载配置 {profile + 1} 的 {user.Length} 层键位" + (diff is { } x ? $",和默认不一样的 {x} 个(蓝色)" : "")),
                first ? Op("ok", $"原厂备份已存好:{n} 个板载配置,连读两遍一致",
                    new[] { "出问题随时在「还原」里点「还原原厂配置」。", d.FactoryPath }) : null!
            }.Where(x => x is not null).ToList();
        }, () => {
            // Runs on the UI thread after the work. The session is replaced only when a read
            // succeeded, so a failed read leaves the previous hs in place.
            if (got is not null) {
                hs = new(id, d, profile, got);   // 会话:记下这次读到的键位
                HardRecord(id, got.SelectMany(x => x));
                Post(new { t = "hardMacro", analysis = HardMacroJson() });
            }
        });
    }

    /// <summary>切到某一套板载配置(0=配置1 … 3=配置4)。</summary>
    private void HardSetCurrent(string id, int p) {
        // Drivers that cannot switch profiles are ignored silently. p is zero-based and shown as p
        // + 1.
        if (DriverOf(id) is not { CanSwitchProfile: true } d) return;
        HardRun(id, d, $"切到板载配置 {p + 1}", o => {
            d.SwitchProfile(p, HLog);
            // Success is judged by reading the current profile back. A mismatch or null gives a
            // "warn" row rather than a failure.
            var cur = d.CurrentProfile(HLog);
            o["current"] = cur;
            return new() {
                cur == p ? Op("ok", $"键盘已切到板载配置 {p + 1}") :
                    Op("warn", "切换后读到的当前配置是 " + (cur is { } ? $"板载配置 {cur + 1}" : "未知"), new[] { "键盘可能没接受切换,可以在键盘上用 Fn 组合键切。" })
            };
        });
    }

    /// <summary>保存:检查页面发来的改动,只留能写的键(普通键/媒体键/禁用、原厂备份里有的固件功能),
    /// 写进键盘并读回核对,完了再读一遍键盘。</summary>
    private void HardSave(string id, int profile, JsonElement changes, List<string>? fwLines = null) {
        var d = DriverOf(id);
        if (d is null) return;
        // Saving without a matching read is refused, because the session's key layers are the
        // expected state the write is checked against.
        if (hs is null || hs.Id != id || !ReferenceEquals(hs.D, d) || hs.Profile != profile) {
            Post(new { t = "alert", title = "先点「读取键盘」", body = "要先读出键盘里现在的键位才能保存。" });
            return;
        }
        var fw = d.FirmwareFnEditable ? d.FactoryFirmwareFns() : Array.Empty<MKKey>();
        var ch = new Dictionary<int, Dictionary<int, MKKey>>();
        // Both the new value and the value it replaces must pass. That means an Editable key,
        // Empty when the driver can write transparent keys, or a special firmware function.
        bool Writable(MKKey k) => k.Editable || k == MKKey.Empty && d.EmptyWritable || IsFw(d, k);
        // The shape is {"layer": {"keyIndex": [type, code1, code2, …]}}. Non-numeric or
        // out-of-range indices and unparsable keys are skipped without a message.
        foreach (var prop in changes.EnumerateObject()) {
            if (!int.TryParse(prop.Name, out var li) || li < 0 || li >= hs.User.Length) continue;
            foreach (var kv in prop.Value.EnumerateObject()) {
                if (!int.TryParse(kv.Name, out var ki) || ki < 0 || ki >= hs.User[li].Length) continue;
                if (ParseK(kv.Value) is not { } k) continue;
                // A non-plain type is accepted only if it equals one of the factory firmware
                // functions. With no editable firmware this list is empty, so all such values are
                // dropped.
                if (k.Type is not (0 or 0x10 or 0x30) && !fw.Contains(k)) { HLog($"层 {li + 1} 键 {ki} 的新值不是原厂备份里的固件功能,丢掉"); continue; }
                // This aborts the entire save, not just this key, and nothing is written.
                if (IsFw(d, hs.User[li][ki]) && d.FactoryValue(profile, li, ki) is null) {
                    Post(new { t = "alert", title = "不能改原厂功能键", body = $"层 {li + 1} 键 {ki} 是原厂功能键,原厂备份里读不出它的原值,先撤销这一处再保存。" });
                    return;
                }
                if (!Writable(k) || !Writable(hs.User[li][ki])) { HLog($"层 {li + 1} 键 {ki} 的改动不是普通键 / 媒体键{(d.EmptyWritable ? " / 透明" : "")},丢掉"); continue; }
                (ch.TryGetValue(li, out var lm) ? lm : ch[li] = new()) [ki] = k;
            }
        }
        // If nothing survived the filtering, it returns silently with no device run and no log
        // row.
        if (ch.Count == 0) return;
        var exp = hs.User;                                          // 保存时要核对的键盘原样
        HardRecord(id, ch.Values.SelectMany(x => x.Values));
        // After the write, the same profile is read again. That refreshes the page and replaces hs
        // with what the keyboard now holds.
        HardRun(id, d, "保存到键盘", o => {
            o["clear"] = true;
            var r = d.Save(profile, ch, exp, HLog);
            var fl = fwLines ?? new List<string>();
            return new() { Op(r.Failures.Count == 0 ? "ok" : "warn",
                $"保存到配置 {profile + 1}:写入 {r.Written} 个键,读回核对通过 {r.Verified} 个"
                + (r.RolledBack > 0 ? $",自动写回原值 {r.RolledBack} 个" : "") + (fl.Count > 0 ? $",其中原厂功能键 {fl.Count} 个" : ""),
                r.Failures.Concat(fl.Select(x => "覆盖原厂功能:" + x)).Append("改动前备份:" + (r.Backup is { } b ? Path.GetFileName(b) : "-"))) };
        }, () => HardRead(id, profile));
    }

    /// <summary>给宏分一个键盘宏槽,把对应的键值发给页面。</summary>
    private void HardMacroSlot(string id, string macro, int layer, int slot) {
        // An unknown macro id does nothing. MacroSlot with create set to true assigns a free slot,
        // and null means every slot is taken.
        if (eng.Config.Macro(macro) is null) return;
        if (KMHardPelderaKeys.MacroSlot(macro, create: true) is not { } sl
            || KMHardMacro.Key(sl) is not { } k) {
            Post(new { t = "alert", title = "写进键盘的宏已经用满了", body = $"最多 {KMHardMacro.Count} 个,先在宏页面删掉不用的宏。" });
            return;
        }
        // layer and slot are echoed back so the page knows which key position receives this key
        // value.
        Post(new { t = "hardMacroKey", id, layer, slot, key = new int[] { k.Type, k.Code1, k.Code2 }, analysis = HardMacroJson() });
    }

    /// <summary>导入原厂 Fn 组合:把键盘 Fn 层里的组合按当前配置迁到 Peldera 软件改键的 Fn 层,先发给页面确认。
    ///       只改本机配置,不动键盘。</summary>
    private void HardImportFn(string id, int layer, string? layerTitle) {
        // Each layout key supplies a slot, its usage from dbn and that usage's name; dbn falls
        // back to 44 for a key named Space and 0 otherwise. The Fn layer is compared with its
        // paired layer against the profile's Fn map, and the result only goes to the page for
        // confirmation.
        var d = DriverOf(id);
        var tgt = Targets().FirstOrDefault(x => x.Id == id);
        if (d is null || tgt is null) return;
        // Needs a read of this device, from any profile. The layers from that read are what get
        // compared.
        if (hs is null || hs.Id != id) {
            Post(new { t = "alert", title = "先点「读取键盘」", body = "读出键盘里的 Fn 层才知道有哪些组合。" });
            return;
        }
        var layers = d.FnLayers;
        if (layers.Count == 0) return;
        var names = d.LayerNames;
        // Uses the requested layer if it is an Fn layer. Otherwise it takes the lowest Fn layer
        // whose name has no "Mac" (any case), and otherwise the lowest one. For example, with keys
        // {1,3}, names[1]="Mac Fn", names[3]="Win Fn" and a request for 5, it picks 3.
        var fl = layers.ContainsKey(layer) ? layer
            : layers.Keys.OrderBy(x => x).Cast<int?>().FirstOrDefault(x => !(names.ElementAtOrDefault(x!.Value) ?? "").Contains("Mac", StringComparison.OrdinalIgnoreCase))
              ?? layers.Keys.Min();
        var flIdx = layers[fl];
        // Both the Fn layer and the layer it is compared with must exist in the read data.
        if (fl >= hs.User.Length || flIdx >= hs.User.Length) return;

        // 目标配置:这个键盘现有的配置,没有就新建一个
        var profile = eng.Profile(id) ?? new KMProfile { Id = id, Name = tgt.Name.Replace("(没插)", ""), VendorId = tgt.Vid, ProductId = tgt.Pid };
        profile = JsonSerializer.Deserialize<KMProfile>(JsonSerializer.Serialize(profile, KMConfig.Json), KMConfig.Json)!;   // 深拷贝,确认前不碰 eng.Config
        profile.Base ??= new(); profile.Fn ??= new();
        if (profile.LayerKey == 0) profile.LayerKey = null;        // 0 当作没设置
        // The layer key is chosen from the profile and the target layout; the dialog names it and
        // the apply log repeats it.
        var layerKey = KeymapEngine.LayerKey(profile, tgt.Keys);

        // A macro action is shown by its macro's name, or "?" when that macro is gone.
        string Title(KMAction a) => a.Type == "macro" ? "宏「" + (eng.Config.Macro(a.MacroId)?.Name ?? "?") + "」" : a.Title;

        // 扫这一层的每个键:有改动就看能不能写进 Peldera 软件层
        var items = KMFnImport.Plan(tgt.Keys.Select(k => (k.Slot, dbn(k), KMKeys.Name(dbn(k)))),
            hs.User[fl], hs.User[flIdx], profile.Fn, layerKey, KMKeys.IsModifier, Title);

        var lname = $"{names.ElementAtOrDefault(fl) ?? "Fn 层"}(板载配置 {hs.Profile + 1})";
        // Items with a null Action are not dropped. They are listed as "unsure", with the original
        // key name and the Skip reason.
        if (items.Count == 0) { Post(new { t = "alert", title = "「" + lname + "」里没有 Fn 组合", body = "这一层的键和默认层一样,没有可以导入的。" }); return; }
        var importable = items.Where(x => x.Action is not null).ToList();
        // Stores the importable items and the detached profile copy. A later HardImportFn
        // overwrites this before any apply.
        pendingFn = (id, profile, importable, lname, layerKey);
        Post(new {
            t = "fnImport", count = importable.Count,
            title = $"把原厂 Fn 组合导入 Peldera 软件改键?(能导 {importable.Count} 个,不能导 {items.Count - importable.Count} 个)",
            body = $"来源:{lname}。Peldera 收不到键盘上的 Fn 键,导入后是按住 Peldera 的 Fn 层键「{KMKeys.Name(layerKey)}」再按这些键;切回「Peldera 软件改键」后生效。只改本机配置,不写键盘;Peldera Fn 层里已经设置过的键不动。",
            importable = importable.Select(x => new[] { "Fn+" + x.From, "→ " + Title(x.Action!) }).ToList(),
            unsure = items.Where(x => x.Action is null).Select(x => new[] { "Fn+" + x.From, $"原厂:{HardNameCs(hs.User[fl][x.Slot])}({x.Skip})" }).ToList()
        });
    }

    /// <summary>用户确认导入:可导入的组合写进目标配置的 Fn 层,存盘并刷新页面。只改本机配置,不写键盘。</summary>
    private void HardImportFnApply() {
        // Consumes and resets the pending data, so a repeated apply does nothing.
        var (fid, profile, items, from, layerKey) = pendingFn;
        pendingFn = default;
        if (fid is null || items is null || items.Count == 0) return;
        // Entries are keyed by usage number as a string, so usage 58 is written under "58".
        foreach (var x in items) profile.Fn![x.Usage.ToString()] = x.Action!;
        KeymapEngine.Log($"{fid} 从 {from} 导入 {items.Count} 个 Fn 组合到 Peldera 软件改键");
        eng.SetProfile(profile); SendAll("update");
        Post(new { t = "hardLog", log = new[] { Op("ok", $"导入 {items.Count} 个原厂 Fn 组合到 Peldera 软件改键的 Fn 层(层键「{KMKeys.Name(layerKey)}」),切回软件改键后生效") } });
    }

    /// <summary>键盘上一个键位的读得懂说法。</summary>
    private string HardNameCs(MKKey k) {
        // Firmware functions are checked first, using the current session's driver. With no
        // session this step is skipped.
        if (k.Type is not (0 or 0x10 or 0x30) && hs?.D.FirmwareFn(k) is { } f) return "固件功能:" + f.Item2;
        switch (k.Type) {
            case 0: return "空";
            case 0x10:
                if (k == MKKey.Disabled) return "禁用";
                if (KMHardPeldera.Action(k) is { } a) return "Peldera:" + KMPeldera.Title(a);   // Type=0x10 里的 Peldera 软件层键
                // Modifier text, then the key name only when Code2 is non-zero, so a bare modifier
                // shows just its modifiers.
                return KMMods.Text(KMFnImport.Mods(k.Code1)) + (k.Code2 != 0 ? KMKeys.Name(k.Code2) : "");   // 组合键
            // For example, Code1 0xCD with Code2 0 gives 205, which is "播放 / 暂停". An unlisted
            // value such as 0x1B5 is shown as "媒体 0x1B5".
            case 0x30: return HardMedia.FirstOrDefault(m => m.usage == (k.Code1 | (k.Code2 << 8))).name ?? $"媒体 0x{k.Code1 | k.Code2 << 8:X3}";
            // This case is type 0xF0.
            case 0x30 + 0xC0: return "Fn / 固件功能";
            // Macro numbers are shown one-based, so Code1 0 appears as "宏 1".
            case 0x70: return $"宏 {k.Code1 + 1}";
            default: return "固件功能";
        }
    }
    /// <summary>还原的说明文字:只写回普通键/组合键/媒体键/禁用,每层写完读回核对;
    ///     Fn、宏、磁轴高级键等特殊键不碰,不发恢复出厂。</summary>
    private static string RestoreText(int n) => $"把全部 {n} 个板载配置里和备份不一样的普通键 / 组合键 / 媒体键 / 禁用写回备份的值,每层写完读回核对;"
        + "还原前会先把现在的样子另存一份。Fn、宏、磁轴高级键这些特殊键不碰,不发恢复出厂。";

    /// <summary>还原成备份里的样子(默认选最近一次备份,也能挑别的备份)。先发确认。</summary>
    private void HardRestore(string id) {
        // The busy check runs before the dialog, and the dialog preselects the newest backup.
        if (DriverOf(id) is not { } d || hardBusy) return;
        using var dlg = new OpenFileDialog {
            Title = "选一个备份(默认是最新的)",
            Filter = "Peldera 改键备份 (*.json)|*.json|所有文件 (*.*)|*.*",
            InitialDirectory = OnboardBackups.Dir
        };
        var latest = OnboardBackups.Latest();
        if (latest is not null) dlg.FileName = Path.GetFileName(latest);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        (string kind, int n)? info = d.Inspect(dlg.FileName);     // 不是这把键盘的备份就是 null
        // Inspect gives the backup kind ("old", "factory" or another kind) and its profile count,
        // or null when the file is not for this keyboard.
        if (info is null) {
            Post(new { t = "alert", title = "这不是 " + d.Title + " 的备份", body = Path.GetFileName(dlg.FileName) });
            return;
        }
        // Nothing is written yet; the page has to answer "hardRestore" with ok.
        pendingHard = ("restore", id, dlg.FileName);
        Post(new { t = "ask", id = "hardRestore",
            title = info.Value.kind == "old" ? "把键盘还原成这个备份(老格式 · 1 个板载配置)?"
                : $"把键盘还原成这个备份({(info.Value.kind == "factory" ? "原厂" : "改动前")} · {info.Value.n} 个板载配置)?",
            body = info.Value.kind == "old" ? "只把和备份不一样的普通键 / 多媒体键写回备份里的值;Fn 等特殊键不碰,不会恢复出厂。" : RestoreText(info.Value.n) });
    }

    /// <summary>还原成原厂备份:全部板载配置里不一样的普通键/组合键/媒体键/禁用写回。先发确认。</summary>
    private void HardFactory(string id) {
        if (DriverOf(id) is not { } d || hardBusy) return;
        // Needs both the file and a successful Inspect, because the prompt shows the profile count
        // from it.
        if (!File.Exists(d.FactoryPath) || d.Inspect(d.FactoryPath) is not { } info) {
            Post(new { t = "alert", title = "还没有原厂备份", body = "先点「读取键盘」,第一次会自动存原厂备份。" });
            return;
        }
        pendingHard = ("factory", id, d.FactoryPath);
        Post(new { t = "ask", id = "hardFactory",
            title = "把键盘还原成原厂备份?",
            body = RestoreText(info.n) });
    }
    /// <summary>只还原原厂固件功能键(灯光/配对/Win·Mac):先发确认。</summary>
    private void HardFactoryFn(string id) {
        // Only for drivers that can edit firmware functions; the others return silently.
        if (DriverOf(id) is not { FirmwareFnEditable: true } d || hardBusy) return;
        if (!File.Exists(d.FactoryPath)) {
            Post(new { t = "alert", title = "还没有原厂备份", body = "先点「读取键盘」,第一次会自动存原厂备份。" });
            return;
        }
        pendingHard = ("fw", id, d.FactoryPath);
        Post(new { t = "ask", id = "hardFactoryFn",
            title = "只还原原厂功能键?",
            body = "把原厂备份里的固件功能键(灯光、配对、Win / Mac 切换等)被改掉的写回原厂的值,其他键不动;还原前会先把现在的样子另存一份。不发恢复出厂。" });
    }

    /// <summary>还原确认对话框的回应。</summary>
    private void HardAnswer(string? id, bool ok) {
        // Every "answer" message arrives here, including "import". Unrelated ids return before
        // pendingHard is touched.
        if (id != "hardRestore" && id != "hardFactory" && id != "hardFactoryFn") return;
        var (kind, did, path) = pendingHard; pendingHard = default;
        // Each answer id must match its kind: "hardFactory" needs factory, "hardFactoryFn" needs
        // fw, and "hardRestore" needs neither. For example, a "hardFactory" answer while a
        // "restore" is pending does nothing. A declined answer still clears the pending request.
        if (!ok || kind is null || (id == "hardFactory") != (kind == "factory") || (id == "hardFactoryFn") != (kind == "fw")) return;
        if (DriverOf(did) is not { } d) return;
        // Afterwards it re-reads the session's profile when the session is for this device, and
        // profile 0 otherwise.
        var prof = hs?.Id == did ? hs.Profile : 0;
        HardRun(did, d, "还原备份", o => {
            o["clear"] = true;
            var r = kind == "factory" ? d.RestoreFactory(HLog) : kind == "fw" ? d.RestoreFirmwareFns(HLog) : d.Restore(path, HLog);
            return new() { Op(r.Failures.Count == 0 ? "ok" : "warn",
                $"还原:写回 {r.Written} 个键,核对通过 {r.Verified} 个" + (r.Written == 0 && r.Failures.Count == 0 ? "(键盘本来就和备份一样)" : ""),
                r.Backup is null ? r.Failures : r.Failures.Append("还原前另存:" + Path.GetFileName(r.Backup))) };
        }, () => HardRead(did, prof));
    }

    /// <summary>在资源管理器里打开备份文件夹(有原厂备份就选中它)。</summary>
    private void HardFolder(string id) {
        var d = DriverOf(id)?.FactoryPath;
        // Selects the factory file in Explorer when it exists, otherwise opens the backup folder.
        // Launch errors are ignored.
        try { Process.Start("explorer.exe", d is not null && File.Exists(d) ? "/select,\"" + d + "\"" : "\"" + OnboardBackups.Dir + "\""); } catch { }
    }

    private void PickApp() {
        using var dlg = new OpenFileDialog {
            Title = "选择要打开的应用",
            Filter = "应用程序或快捷方式 (*.exe;*.lnk)|*.exe;*.lnk|所有文件 (*.*)|*.*",
            DereferenceLinks = false,             // 保留 .lnk 本身,不解析成目标
            CheckFileExists = true,
            // 默认打开公共开始菜单的程序目录
            InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs")
        };
        // Only the chosen path goes to the page as an "app" message; nothing is stored here.
        if (dlg.ShowDialog(this) == DialogResult.OK) Post(new { t = "app", path = dlg.FileName });
    }
    private void Export(string id, string? name) {
        // Splits on invalid file-name characters and newlines, then joins the pieces with spaces,
        // so "K99/Pro" becomes "K99 Pro". A null name becomes "所有键盘".
        var fname = string.Join(" ", (name ?? "所有键盘").Split(Path.GetInvalidFileNameChars().Concat(new[] { '\n' }).ToArray(), StringSplitOptions.RemoveEmptyEntries)).Trim();
        using var dlg = new SaveFileDialog {
            Title = "导出改键",
            Filter = "Peldera 改键 (*.json)|*.json",
            FileName = $"Peldera-改键-{fname}-{DateTime.Now:MMdd}.json",
            InitialDirectory = LastDir,
            OverwritePrompt = true               // 同一天导出过两次:覆盖前先问一句
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try {
            // The folder is remembered before exporting, so it is kept even if the export fails.
            Settings.Set(DirKey, Path.GetDirectoryName(dlg.FileName));
            eng.Export(dlg.FileName, name, id);
            Post(new { t = "toast", text = "已导出到 " + Path.GetFileName(dlg.FileName) });
        } catch (Exception e) {
            Post(new { t = "alert", title = "导出失败", body = e.Message });
        }
    }

    private void Import(string id, string? name) {
        using var dlg = new OpenFileDialog {
            Title = "导入改键",
            Filter = "Peldera 改键 (*.json)|*.json|所有文件 (*.*)|*.*",
            InitialDirectory = LastDir
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // The folder is remembered even when the file then fails to parse.
        Settings.Set(DirKey, Path.GetDirectoryName(dlg.FileName));
        KMConfig cfg;
        try { cfg = KeymapEngine.ReadFile(dlg.FileName); }
        catch (Exception e) {
            Post(new { t = "alert", title = "导入失败", body = e is JsonException ? "文件格式不对:" + e.Message : e.Message });
            return;
        }
        // pendingImport stays set after applying, because it is only used for the log line.
        pendingImport = dlg.FileName; pendingCfg = cfg; pendingTarget = id;

        // 文件里是别的机型的改键:先问一句,套不套用到当前这个
        if (cfg.ModelId is not null && cfg.ModelId != id) {
            var model = cfg.Model ?? cfg.ModelId;
            Post(new {
                t = "ask", id = "import",
                title = $"这个文件是 {model} 的改键，要套用到 {name} 吗？",
                body = $"只把文件里 {model} 的那套改键套到 {name} 上，别的键盘的设置不变。"
            });
            return;
        }
        ApplyImport(remap: false);
    }

    /// <summary>
    /// pendingCfg is read and cleared first, so the import applies at most once.
    /// </summary>
    private void ApplyImport(bool remap) {
        var cfg = pendingCfg; pendingCfg = null;
        if (cfg is null) return;
        cfg.MigrateInlineMacros();     // 文件里内嵌的宏先变成独立的一条,两种情况(整体导入 / 套到别的键盘)都带上
        if (remap) {
            // 把文件里那个机型的改键套到当前这个键盘上
            var src = cfg.Profiles.FirstOrDefault(p => p.Id == cfg.ModelId);
            if (src is null) { Post(new { t = "alert", title = "文件里没有 " + (cfg.Model ?? cfg.ModelId) + " 的改键" }); return; }
            var target = Targets().FirstOrDefault(x => x.Id == pendingTarget);
            // The profile is renamed for the target. VID/PID come from the target (null for "*" or
            // an unknown id), and LocationId is cleared.
            src.Id = pendingTarget!;
            src.Name = pendingTarget == "*" ? "所有键盘" : (target?.Name ?? src.Name).Replace("(没插)", "");
            src.VendorId = target?.Vid; src.ProductId = target?.Pid; src.LocationId = null;
            // Replacing or adding the profile and bringing its macros happen in one Update call.
            eng.Update(c => {
                var i = c.Profiles.FindIndex(x => x.Id == src.Id);
                if (i >= 0) c.Profiles[i] = src; else c.Profiles.Add(src);
                c.BringMacros(src, cfg);     // 把文件里这些动作用到的宏一起带过来
            });
        } else {
            // 按文件里的内容导入整份配置
            eng.ImportAll(cfg);
        }
        KeymapEngine.Log("导入改键 " + Path.GetFileName(pendingImport) + (remap ? "(套用到 " + pendingTarget + ")" : ""));
        Post(new { t = "toast", text = "已导入" });
        SendAll("update");
    }
    private void BeginRec(string mode, string? tag) {
        // Starting a new recording first tears down the previous hook and state, without posting
        // anything to the page.
        if (recMode is not null) EndRec(null, "开了新的录制");   // 上一轮没结束:先摘掉再开新的
        recMode = mode;
        // Macro mode uses a recorder that emits steps. The other modes use a capture that finishes
        // with one key, with or without modifiers.
        if (mode == "macro") recMac = new KMRecorder(null);
        else recCap = new KMCapture(mode == "combo" ? KMCapture.Mode.Combo : KMCapture.Mode.Single);
        KeymapEngine.LogRec($"开始录:{tag}({mode});Peldera 改键暂停,系统快捷键吞掉");
        // Engine key events go to OnRecKey until EndRec calls EndCapture.
        eng.BeginCapture((u, down, vp) => OnRecKey(u, down, vp));
    }

    private void OnRecKey(int u, bool down, string? vp) {
        // Events that arrive after recording ended are ignored.
        if (recMode is null) return;
        if (recMac is not null) {
            var s = recMac.Feed(u, down, false);
            KeymapEngine.LogRec($"{KMKeys.Name(u)} {(down ? "按下" : "松开")}{(vp is not null ? "(" + vp + ")" : "")} → {(s is null ? "不录" : s.Edge is null ? "按一下" : s.Edge == "down" ? "修饰键按下" : "修饰键松开")}");
            // A null step means the recorder skipped this event, so nothing is posted and the idle
            // timer is not restarted.
            if (s is null) return;
            Post(new { t = "rec", ev = "step", step = s });
            // One timer is created and reused. The handler is removed and added again so it is
            // attached once, and each restart means recording ends 3 seconds after the last
            // recorded step.
            recIdle ??= new System.Windows.Forms.Timer { Interval = 3000 };
            recIdle.Tick -= OnRecIdle; recIdle.Tick += OnRecIdle;
            recIdle.Stop(); recIdle.Start();
            return;
        }
        var res = recCap?.Feed(u, down, false);
        KeymapEngine.LogRec($"{KMKeys.Name(u)} {(down ? "按下" : "松开")} → {(res is null ? "继续等" : res.ToString())}");
        // Done carries the usage and modifiers. The hook is removed before the result is posted.
        if (res is KMCapture.Done d) {
            EndRec(null, "录到了");
            Post(new { t = "rec", ev = "done", usage = d.Usage, mods = d.Mods });
        } else if (res is KMCapture.Cancel) {
            // A cancel from the capture ends with "cancel", so the page drops its recording state.
            EndRec("cancel", "按了 Esc");
        }
    }

    private void OnRecIdle(object? _, EventArgs __) { EndRec("end", "3 秒没按键"); }

    /// <summary>统一出口:关钩子 + 停录制定时器。ev!=null 回一条 rec 状态给页面。</summary>
    private void EndRec(string? ev, string why) {
        // Safe to call repeatedly. The close, deactivate, idle and completion paths all end up
        // here.
        if (recMode is null) return;          // 没在录制就什么都不做
        recMode = null; recCap = null; recMac = null;
        // The timer is stopped but kept, so the next macro recording reuses it.
        recIdle?.Stop();
        eng.EndCapture();
        KeymapEngine.LogRec("结束:" + why);
        if (ev is not null) Post(new { t = "rec", ev });
    }

    /// <summary>写进键盘相关的日志:去掉开头的「[改键]」,统一用「[改键·写进键盘]」标签。</summary>
    private static void HLog(string s) => KMLog.Write(s.StartsWith("[改键]") ? s[4..].TrimStart() : s, "[改键·写进键盘]");

    /// <summary>设备选择器那一项对应的板载改键驱动;没有 VID/PID 的项没有。</summary>
    private IOnboardKeymapDriver? DriverOf(Target? t)
        => t?.Vid is { } v && t.Pid is { } p ? OnboardKeymap.For(v, p, t.Name) : null;

    /// <summary>
    /// Rebuilds the target list on every call, which can read HID product names. An unknown id
    /// gives null.
    /// </summary>
    private IOnboardKeymapDriver? DriverOf(string id) => DriverOf(Targets().FirstOrDefault(x => x.Id == id));

    private void SendAll(string kind) {
        var targets = Targets();
        // Keeps a valid selection. Otherwise it uses the preferred keyboard if listed, else the
        // first entry, which exists because "*" is always added.
        if (selId is null || !targets.Any(t => t.Id == selId))
            selId = PreferId() is { } p && targets.Any(t => t.Id == p) ? p : targets[0].Id;
        var o = new JsonObject {
            ["t"] = kind,
            ["sel"] = selId,
            ["targets"] = JsonSerializer.SerializeToNode(targets.Select(TargetJson).ToList()),
            ["config"] = JsonNode.Parse(eng.Config.ToJson()),
            ["hookWarn"] = eng.HookProblem,
            ["layerHint"] = KeymapLayerHint.Enabled,          // 按住层键的快捷键提示开关
            ["hintColors"] = JsonSerializer.SerializeToNode(KeymapLayerHint.LegendJson()),   // 快捷键提示颜色
            ["adminHint"] = eng.AdminHint,
            ["notepadHint"] = eng.NotepadHint,
            ["hardMacro"] = JsonSerializer.SerializeToNode(HardMacroJson())   // 宏 → 键盘宏槽
        };
        // Static tables are sent only with "init"; "update" messages carry just the changing
        // state.
        if (kind == "init") {
            // Three parts of the assembly version, for example "1.4.2".
            o["ver"] = typeof(KeymapForm).Assembly.GetName().Version?.ToString(3);
            o["elevated"] = Admin.IsElevated;
            o["names"] = JsonSerializer.SerializeToNode(KMKeys.Table.Select(k => new { c = k.Usage, n = k.Name }).ToList());
            o["media"] = JsonSerializer.SerializeToNode(KMMedia.List.Select(m => new { m.key, m.name, m.test }).ToList());
            o["peldera"] = JsonSerializer.SerializeToNode(KMPeldera.List.Select(m => new {
                m.id, m.title, m.group, m.note,
                boardOnly = KMPeldera.BoardOnly.TryGetValue(m.id, out var bo) ? bo : null
            }).ToList());
            o["recommended"] = JsonSerializer.SerializeToNode(KMPeldera.Recommended.Select(r => new { usage = r.Usage, note = r.Note }).ToList());
            o["hardSupported"] = string.Join("、", OnboardKeymap.Drivers.Select(d => d.Title));
            o["hardDir"] = OnboardBackups.Dir;         // 备份放这里
            o["hardMedia"] = JsonSerializer.SerializeToNode(HardMedia.Select(x => new { usage = x.usage, name = x.name }).ToList());
            o["hardCombos"] = JsonSerializer.SerializeToNode(HardCombosJson());          // Peldera 软件层键 + 宏槽的组合
        }
        Post(o.ToJsonString());
    }

    /// <summary>
    /// Dispatches on "t" and ignores unknown kinds. A missing field or wrong type throws, and the
    /// WebMessageReceived handler catches and logs it.
    /// </summary>
    private void OnMessage(JsonElement m) {
        var t = m.GetProperty("t").GetString();
        switch (t) {
            case "jsError":
                KeymapEngine.Log($"改键页面脚本出错 {m.GetProperty("msg").GetString()} @ {m.GetProperty("at").GetString()}");
                break;

            case "ready":
                // Set before SendAll, so changes that arrive afterwards can push updates.
                ready = true;
                SendAll("init");
                break;

            case "select":
                // Only remembers the choice; nothing is sent back.
                selId = m.GetProperty("id").GetString();
                break;

            case "enable": {
                var v = m.GetProperty("v").GetBoolean();
                eng.Update(c => c.Enabled = v);
                break;
            }

            case "layerHint":                                  // 按住层键的快捷键提示:有问题可以一键关
                var lh = m.GetProperty("v").GetBoolean();
                KeymapLayerHint.Enabled = lh;
                KMLog.Write($"设置:按住层键显示快捷键 {(lh ? "开" : "关")}", "[改键·层键提示]");
                break;

            case "hintColor":                                  // 快捷键提示颜色
                // The index "i" is optional and becomes null when it is absent or not a number.
                KeymapLayerHint.SetColor(m.TryGetProperty("i", out var hci) && hci.ValueKind == JsonValueKind.Number ? hci.GetInt32() : null,
                                         m.GetProperty("c").GetString());
                break;

            case "hintColorsReset":                            // 把所有提示色恢复默认
                KeymapLayerHint.ResetColors();
                KMLog.Write("提示色恢复默认", "[改键·层键提示]");
                SendAll("update");
                break;

            case "setProfile": {
                // Missing Base or Fn maps become empty. If the page omits Knobs, the stored
                // profile's knobs are kept.
                var p = JsonSerializer.Deserialize<KMProfile>(m.GetProperty("profile").GetRawText(), KMConfig.Json);
                if (p is null || string.IsNullOrEmpty(p.Id)) break;
                p.Base ??= new(); p.Fn ??= new();
                // 页面不带旋钮时沿用原来的旋钮
                p.Knobs ??= eng.Profile(p.Id)?.Knobs;
                eng.SetProfile(p);
                break;
            }

            // A profile with knobs keeps its entry but loses Base, Fn and LayerKey. A profile
            // without knobs is removed from the list.
            case "resetAll": {                                 // 还原这个键盘的改键:有旋钮的清空键位,没旋钮的整条删掉
                var id = m.GetProperty("id").GetString()!;
                eng.Update(c => {
                    foreach (var p in c.Profiles.Where(p => p.Id == id && p.Knobs is not null)) {
                        p.Base = new(); p.Fn = new(); p.LayerKey = null;
                    }
                    c.Profiles.RemoveAll(p => p.Id == id && p.Knobs is null);
                });
                break;
            }

            // 录按键:交给引擎的键盘钩子,按 Esc 取消
            case "rec":
                // When the page sends no tag, an empty tag is used; it only appears in the log.
                BeginRec(m.GetProperty("mode").GetString()!, m.TryGetProperty("tag", out var t2) ? t2.GetString() : "");
                break;

            case "recStop":
                EndRec(null, "点了停止");
                break;

            case "setMacro": {
                var d = JsonSerializer.Deserialize<KMMacroDef>(m.GetProperty("macro").GetRawText(), KMConfig.Json);
                if (d is null || string.IsNullOrEmpty(d.Id)) break;
                d.Steps ??= new List<KMStep>();
                // Steps are capped at 200, so a macro with 250 steps keeps the first 200.
                if (d.Steps.Count > 200) d.Steps = d.Steps.Take(200).ToList();
                eng.Update(c => {
                    c.Macros ??= new();
                    var i = c.Macros.FindIndex(x => x.Id == d.Id);
                    if (i >= 0) { if (d.HardSlot is null) d.HardSlot = c.Macros[i].HardSlot; c.Macros[i] = d; }   // 编辑:保留原来的键盘宏槽
                    else c.Macros.Add(d);
                });
                break;
            }
            case "deleteMacro": {
                var id = m.GetProperty("id").GetString()!;
                KeymapEngine.Log("删宏 " + id);
                eng.Update(c => c.DeleteMacro(id));
                break;
            }

            case "runMacro": {
                // Runs the steps sent by the page, which may be unsaved edits, not the stored
                // macro. An empty list does nothing.
                var steps = JsonSerializer.Deserialize<List<KMStep>>(m.GetProperty("steps").GetRawText(), KMConfig.Json);
                if (steps is { Count: > 0 }) {
                    KeymapEngine.LogRec("试运行宏 " + m.GetProperty("id").GetString());
                    KMRunner.Macro(steps, m.GetProperty("interval").GetInt32());
                }
                break;
            }

            case "pickApp":
                PickApp();
                break;

            // 打开记事本
            case "notepad":
                try { Process.Start(new ProcessStartInfo("notepad.exe") { UseShellExecute = true }); } catch { }
                break;
            case "restartAdmin":              // 以管理员身份重启
                KeymapEngine.Log("改键窗口:以管理员身份重启");
                // The restart is queued with BeginInvoke so it runs after this message handler
                // returns.
                BeginInvoke(new Action(() => TrayApp.Instance?.RestartAsAdmin()));
                break;

            case "diag":               // 一键诊断:收集信息复制到剪贴板
                var text = eng.Diagnose();
                KeymapEngine.Log("诊断:\n" + text);
                // The dialog always shows the text. If copying to the clipboard fails, the error
                // comes first.
                try { Clipboard.SetText(text); Post(new { t = "alert", title = "诊断信息已复制到剪贴板", body = "粘贴发给作者就行。先按几下改过的键再点「诊断」，最近的按键会一起带上。\n\n" + text }); }
                catch (Exception e) { Post(new { t = "alert", title = "复制失败", body = e.Message + "\n\n" + text }); }
                break;

            case "export":
                Export(m.GetProperty("id").GetString()!, m.GetProperty("name").GetString());
                break;

            case "import":
                Import(m.GetProperty("id").GetString()!, m.GetProperty("name").GetString());
                break;

            case "answer":                    // 确认对话框的回应:导入确认 + 备份还原确认
                // A confirmed import applies the file remapped to the target. Any "import" answer
                // clears pendingCfg, and HardAnswer then ignores the "import" id.
                if (m.GetProperty("id").GetString() == "import" && pendingCfg is not null) {
                    if (m.GetProperty("ok").GetBoolean()) ApplyImport(remap: true);
                }
                if (m.GetProperty("id").GetString() == "import") pendingCfg = null;
                HardAnswer(m.GetProperty("id").GetString(), m.GetProperty("ok").GetBoolean());
                break;

            // 键盘板载配置(和上面的软件改键是两套)
            case "hardMode":
                eng.SetHardOwned(m.GetProperty("id").GetString()!, m.GetProperty("on").GetBoolean());
                // Mode changes are saved by the engine and the whole page is refreshed.
                SendAll("update");
                break;
            case "hardRead":
                HardRead(m.GetProperty("id").GetString()!, m.GetProperty("profile").GetInt32());
                break;
            case "hardSetCurrent":
                HardSetCurrent(m.GetProperty("id").GetString()!, m.GetProperty("profile").GetInt32());
                break;
            case "hardMacroSlot":
                HardMacroSlot(m.GetProperty("id").GetString()!, m.GetProperty("macro").GetString()!,
                              m.GetProperty("layer").GetInt32(), m.GetProperty("slot").GetInt32());
                break;
            case "hardImportFn":
                // The page's layer request is passed on, and HardImportFn works out the actual Fn
                // layer.
                HardImportFn(m.GetProperty("id").GetString()!, m.GetProperty("layer").GetInt32(), null);
                break;
            case "hardImportFnApply":
                HardImportFnApply();
                break;
            case "hardSave":
                // "fw" is an optional string array of overridden factory-function descriptions.
                // They appear in the save log after "覆盖原厂功能:".
                HardSave(m.GetProperty("id").GetString()!, m.GetProperty("profile").GetInt32(),
                    m.GetProperty("changes"), m.TryGetProperty("fw", out var fwe) && fwe.ValueKind == JsonValueKind.Array
                        ? fwe.EnumerateArray().Select(x => x.GetString()!).ToList() : null);
                break;
            case "hardFactoryFn":
                HardFactoryFn(m.GetProperty("id").GetString()!);
                break;
            case "hardRestore":
                HardRestore(m.GetProperty("id").GetString()!);
                break;
            case "hardFactory":
                HardFactory(m.GetProperty("id").GetString()!);
                break;
            case "hardFolder":
                HardFolder(m.GetProperty("id").GetString()!);
                break;
        }
    }

    /// <summary>键位对应的 HID 用法:键码认得就用键码;认不得时按名字认出空格,其余为 0。</summary>
    internal static int dbn(KeySlot k)
        => k.Code != 0 && k.Code != 0xFF && KMKeys.Known(k.Code) ? k.Code
         : k.Name == "Space" ? 44
         : 0;
}
