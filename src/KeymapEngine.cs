/*
 * Turns the saved key-remapping configuration into a plan that it hands to a keyboard hook, and
 * keeps that plan current as settings, plugged-in keyboards, session and power state change. Every
 * configuration edit goes through Update, which clones the config, saves it and calls Apply only
 * when the JSON actually differs. Apply rebuilds the plan, the knob mappings and the layer-hint
 * table, then decides whether the hook should be installed. Knob learning and key capture
 * temporarily force the hook on. When they end, the hook returns to the state the last Apply
 * recorded in hookNeeded. Hook callbacks are posted onto the UI context passed to Start, so Start
 * must run first.
 */
using System.Windows.Forms;

using Microsoft.Win32;



namespace DeviceBattery;



/// <summary>

/// 改键引擎:读写改键配置,算成下发计划交给钩子;插拔、锁屏、睡眠时跟着处理。

/// Peldera 退出时卸掉钩子、不留任何常驻的东西。

/// </summary>

internal sealed class KeymapEngine
{
    /// <summary>
    /// Single shared instance; all state below belongs to it.
    /// </summary>
    public static readonly KeymapEngine Shared = new KeymapEngine();

    /// <summary>
    /// Raised through the UI context at the end of each Apply and after a probe completes.
    /// </summary>
    public event Action? Changed; // UI 线程:状态刷新
    public KMConfig Config { get; private set; } = new KMConfig();
    /// <summary>
    /// Each read creates the folder under the roaming application data directory if needed and
    /// ignores failures, so callers still get a path when the folder cannot be made.
    /// </summary>
    public static string FilePath
    {
        get {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldera");
            try { Directory.CreateDirectory(dir); } catch { }
            return Path.Combine(dir, "keymap.json");
        }
    }
    /// <summary>
    /// The hook that receives the plan, the knob table and the capture or learn callbacks; only
    /// this class tells it whether to be installed.
    /// </summary>
    private readonly KMHook hook = new();
    /// <summary>
    /// Device-change debounce: every change notice restarts this 800 ms timer, so a burst of plug
    /// events leads to a single Apply after 800 ms of quiet.
    /// </summary>
    private readonly System.Windows.Forms.Timer devDebounce = new System.Windows.Forms.Timer { Interval = 800 };
    private SynchronizationContext? ui;
    private string? lastVpSet;                         // 上回下发时插着的键盘(VP 集合),插拔后拿来比对
    private bool hookNeeded;                           // 上回下发算下来该不该装钩子:录键结束后回到这个状态
    /// <summary>
    /// Human-readable list of plugged keyboards from the last Apply, used only in log lines; empty
    /// means the list could not be read.
    /// </summary>
    private string lastKeyboards = "";
    /// <summary>
    /// Set while key capture is running; its presence keeps the hook wanted.
    /// </summary>
    private Action<int, bool, string>? capture;
    /// <summary>
    /// Lazily built cache for KnobBoardCodes.
    /// </summary>
    private static HashSet<int>? gkCodes;
    /// <summary>
    /// Seconds allowed for each of the three knob-learning steps before the step is recorded as not
    /// recognised.
    /// </summary>
    public const double LearnStepSec = 8;

    public static void Log(string s) => KMLog.Write(s, "[改键]");
    public static void LogRec(string s) => KMLog.Write(s, "[改键·录键]");

    /// <summary>读配置、挂上钩子和系统事件,然后下发一次。</summary>
    public void Start(SynchronizationContext ctx)
    {
        // The UI context has to be stored before any callback below is wired, because each
        // callback posts through it.
        ui = ctx;
        try
        {
            // A parse failure leaves the default empty config in place rather than stopping
            // startup.
            if (File.Exists(FilePath)) Config = KMConfig.Parse(File.ReadAllText(FilePath));
        }
        catch (Exception e) { Log("配置读不了,当成空的:" + e.Message); }
        try
        {
            // Inline macros are moved into the macro library, and the file is saved only when
            // something moved, so an unchanged config is never rewritten.
            int moved = Config.MigrateInlineMacros();
            if (moved > 0) { Log($"老配置的 {moved} 个宏挪进宏库"); Save(); }
        }
        catch (Exception e) { Log("宏库迁移出错:" + e.Message); }

        hook.Ui = ui;
        hook.KnobStatChanged = () => ui.Post(_ => { KnobsChanged?.Invoke(); }, null);
        Pro.Changed += () => ui.Post(_ => Apply("Pro 变化"), null);
        hook.ActiveVpChanged = () => ui.Post(_ => KeymapPage.PushAll(), null);

        // 锁屏、切换用户、睡眠时停宏、松开层键:安全桌面上钩子收不到松开
        SystemEvents.SessionSwitch += (_, e) =>
        {
            if (e.Reason is SessionSwitchReason.ConsoleDisconnect or SessionSwitchReason.RemoteDisconnect or SessionSwitchReason.SessionLock)
            {
                KMRunner.StopAll("锁屏", false);
                hook.ReleaseLayerAsync("锁屏 / 切换用户(安全桌面上的松开钩子收不到)");
            }
        };
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Suspend)
            {
                KMRunner.StopAll("睡眠", true);
                hook.ReleaseLayerAsync("睡眠");
            }
        };
        // Device notices from the hook only restart the debounce timer on the UI thread; the
        // actual re-apply happens in the Tick handler.
        hook.DevicesChanged = () => ui.Post(_ =>
        {
            devDebounce.Stop();
            devDebounce.Start();
        }, null);
        devDebounce.Tick += (_, _) =>
        {
            devDebounce.Stop();
            Apply("键盘变化");
        };
        // The status text is read from the live plan each time it is produced, so it reflects the
        // latest Apply.
        KMPerf.Start(ui, () =>
            hook.Plan.Any
                ? $"钩子{(hook.Installed ? "装着" : "没装")}({hook.Mode})"
                : "改键没在用(钩子不装)");

        // The initial Apply uses the reason that skips stopping macros.
        Apply("启动");
    }
    /// <summary>
    /// True only when the master switch is on and at least one profile has a non-empty keymap; knob
    /// settings are not counted.
    /// </summary>
    public bool HasAnyMapping => Config.Enabled && Config.Profiles.Any(p => !p.KeymapEmpty);

    /// <summary>配置落盘:先写临时文件再换过去。</summary>
    private void Save()
    {
        // The new content goes to a .tmp file first and then replaces the real file, so a failed
        // write leaves the previous file intact.
        try { var tmp = FilePath + ".tmp"; File.WriteAllText(tmp, Config.ToJson()); File.Move(tmp, FilePath, true); }
        catch (Exception e) { Log("配置存不了:" + e.Message); }
    }
    /// <summary>改配置的口子:内容有变才落盘、下发。</summary>
    public void Update(Action<KMConfig> edit)
    {
        // Edits run on a clone, so a throwing edit or a no-op leaves Config unchanged.
        var next = Config.Clone();
        edit(next);
        next.Profiles.RemoveAll(p => p.IsBlank); // 空壳方案不进文件
        // Comparing serialized JSON means edits that produce identical content cause no save and
        // no Apply.
        if (next.ToJson() == Config.ToJson()) return;
        Config = next;
        Save();
        Apply("配置改动");
    }

    public KMProfile? Profile(string id) => Config.Profiles.FirstOrDefault(p => p.Id == id);

    // ── 软件改键 / 写进键盘 ──
    // 同一块键盘两边同时管就乱了:板载模式下软件这头不套它
    private static string HardKey(string id) => "keymap.hard." + id.Split('@')[0].ToUpperInvariant();
    /// <summary>
    /// The all-keyboards id "*" and empty or null ids are never hard-owned.
    /// </summary>
    public static bool HardOwned(string? id) => !string.IsNullOrEmpty(id) && id != "*" && Settings.Bool(HardKey(id), false);
    public void SetHardOwned(string id, bool on)
    {
        // Repeating the current value is a no-op, so no Apply and no log line.
        if (HardOwned(id) == on) return;
        Settings.Set(HardKey(id), on);
        Log(id + " " + (on ? "选了「写进键盘」:这块键盘的 Peldera 软件改键停用" : "回到 Peldera 软件改键"));
        Apply(on ? "写进键盘模式" : "回到软件改键"); // Apply 里自己发 Changed
    }

    /// <summary>整份方案换掉:同 Id 的那份顶掉旧的,没有就加上。</summary>
    public void SetProfile(KMProfile p)
    {
        Update(c =>
        {
            int i = c.Profiles.FindIndex(x => x.Id == p.Id);
            if (i >= 0) c.Profiles[i] = p;
            else c.Profiles.Add(p);
        });
    }

    /// <summary>只读一份配置文件,不改当前配置。</summary>
    public static KMConfig ReadFile(string path) => KMConfig.Parse(File.ReadAllText(path));

    /// <summary>把一份配置整份换进来(导入)。型号记号不带进来(型号是「这文件原先长在哪块键盘上」)。</summary>
    public void ImportAll(KMConfig c)
    {
        // Works on a clone so the caller's object is not changed; the model fields are cleared
        // before the settings are copied over.
        var c2 = c.Clone();
        c2.Model = null;
        c2.ModelId = null;
        c2.MigrateInlineMacros();
        Update(k =>
        {
            k.Enabled = c2.Enabled;
            k.ClearOnQuit = c2.ClearOnQuit;
            k.Profiles = c2.Profiles;
            k.Macros = c2.Macros;
        });
    }

    public void Export(string path, string? model, string? modelId)
    {
        var c = Config.Clone();
        // Only the exported copy carries the model; the live config is untouched.
        c.Model = model; c.ModelId = modelId; // 型号记在文件里(见 KMConfig.Model)
        File.WriteAllText(path, c.ToJson());
    }

    /// <summary>插着的键盘(同一块只列一个)。</summary>
    public List<KMDevice> Keyboards()
    {
        var list = new List<KMDevice>();
        var seen = new HashSet<string>();
        // Several raw devices can share a VP; only the first one seen is kept.
        foreach (var d in KMRaw.List())
            if (seen.Add(d.Vp)) list.Add(d);
        return list;
    }

    /// <summary>按 VID/PID 找板型:同号的有好几块就挑插着的那块,都不在就取第一块。</summary>
    public static Board? BoardFor(int vid, int pid)
    {
        // Builds a tag such as vid 0x1EA7, pid 0x0907 → "VID_1EA7&PID_0907".
        var tag = $"VID_{vid:X4}&PID_{pid:X4}";
        var cands = Board.All.Where(b => b.TagMatches(tag)).ToList();
        // The presence check only runs when more than one board matches; a board whose check
        // throws is skipped.
        if (cands.Count > 1)
            foreach (var b in cands)
                try { if (b.Present()) return b; } catch { }
        return cands.FirstOrDefault();
    }

    /// <summary>方案的层键:方案设了就用它的(不允许的键退回 `),没设就看键位表里有没有 ` 键,
    /// 有或不知道就用 `,没有就用 CapsLock。</summary>
    public static int LayerKey(KMProfile p, KeySlot[]? keys)
    {
        // An explicit 0 is returned as 0, which Apply treats as having no layer key, so the Fn
        // layer is not sent.
        if (p.LayerKey is int v) return v != 0 && !KMKeys.LayerKeyAllowed(v) ? 53 : v; // 53 = `(HID usage)
        if (keys == null || keys.Length == 0) return 53;
        // Example: an unset layer key on a board whose table lacks code 53 gives 57; a table that
        // contains 53 gives 53.
        return keys.Any(x => x.Code == 53) ? 53 : 57; // 57 = CapsLock
    }
    /// <summary>方案所属键盘的键位表;型号不明就是 null。</summary>
    public static KeySlot[]? KeysOf(KMProfile p)
    {
        if (p.VendorId is not int v || p.ProductId is not int q) return null;
        return BoardFor(v, q)?.Keys;
    }

    private static int LayerKeyOf(KMProfile p)
    {
        // Applies only when the profile sets no layer key and has both ids; otherwise it falls
        // through to the present-or-first board.
        if (p.LayerKey is not int && p.VendorId is int v && p.ProductId is int q)
        {
            // 同 VID/PID 有好几块板型:各板型算出的层键都一样就用它
            var cands = Board.All.Where(b => b.TagMatches($"VID_{v:X4}&PID_{q:X4}")).ToList();
            // If every board sharing the VID/PID yields the same layer key, that key is used
            // without checking which board is plugged in.
            if (cands.Count > 1 && cands.Select(b => LayerKey(p, b.Keys)).Distinct().Count() == 1)
                return LayerKey(p, cands[0].Keys);
        }
        return LayerKey(p, KeysOf(p));
    }

    /// <summary>把当前配置算成下发计划交给钩子。
    /// reason 写进诊断日志,问题反馈能讲清:启动做了什么、插拔时做了什么。</summary>
    public void Apply(string reason)
    {
        using var _pm = KMPerf.Measure("改键下发「" + reason + "」");
        // Only device-change applies are counted as rescans.
        if (reason == "键盘变化") KMPerf.Rescans++;
        // 启动和插拔之外的下发先停掉正在跑的宏
        if (reason != "启动" && reason != "键盘变化") KMRunner.StopAll(reason, false);
        var plan = new KMPlan();
        if (Config.Enabled)
        foreach (var raw in Config.Profiles.Where(p => !p.KeymapEmpty))
        {
            // Ids containing '@' are skipped; the rest are upper-cased, so differently cased
            // copies of one id collapse and the first profile wins.
            string? id = raw.Id.Contains('@') ? null : raw.Id.ToUpperInvariant();
            // Hard-owned keyboards get no software plan entry.
            if (id == null || plan.ById.ContainsKey(id) || HardOwned(id)) continue;
            var p = new KMPlan.Prof { Id = id };
            int layerKey = LayerKeyOf(raw);
            if (raw.Fn.Count > 0 && layerKey != 0)
            {
                p.Layer = layerKey;
                // The Fn layer drops non-numeric keys, modifiers, the layer key itself and actions
                // that do not resolve.
                plan.Fn[id] = raw.Fn
                    .Where(kv => int.TryParse(kv.Key, out var u) && !KMKeys.IsModifier(u) && u != layerKey && Config.Resolve(kv.Value) != null)
                    .ToDictionary(kv => int.Parse(kv.Key), kv => Config.Resolve(kv.Value)!);
            }
            foreach (var (us, act) in raw.Base)
                if (int.TryParse(us, out var u) && (u != p.Layer || p.Layer == 0)) // 层键本身不进基础表
            {
                if (act.Type == "key" && (act.Usage == null || act.Usage == u)) continue; // 映射到自己或没写目标的条目不下发
                var r = Config.Resolve(act); if (r != null) p.Base[u] = r;
            }
            plan.ById[id] = p;
            // Any profile other than "*" means the hook has to tell keyboards apart.
            if (id != "*") plan.NeedDevice = true;
        }

        // 插着的键盘:写进键盘的不套软件改键
        int kbCount = -1;           // 插着几块键盘(没读到是 -1)
        // Refers to the device whose VP is "1EA7:0907".
        bool knobPlugged = false;   // GK104 PRO 插着没有
        // If listing keyboards throws, kbCount stays -1 and the device-dependent parts of the plan
        // stay empty.
        try
        {
            var vps = Keyboards().Select(d => d.Vp).Distinct().ToList();
            kbCount = vps.Count;
            knobPlugged = vps.Contains("1EA7:0907");
            // Sorted, comma-joined VP set, compared later by DevicesMaybeChanged.
            lastVpSet = string.Join(",", vps.OrderBy(v => v));
            plan.ConnectedProfiled = vps.Where(plan.ById.ContainsKey).ToList();
            foreach (var v in vps.Where(HardOwned))
                plan.Hard.Add(v);
            // A hard-owned keyboard plus an all-keyboards profile also needs per-device handling,
            // so that profile can be kept off that keyboard.
            if (plan.Hard.Count > 0 && plan.ById.ContainsKey("*")) plan.NeedDevice = true;
            if (vps.Count == 1) plan.OnlyKeyboard = vps[0];
            lastKeyboards = string.Join("、", vps.Select(v => v + (plan.Hard.Contains(v) ? "(写进键盘,不套软件改键)" : plan.ById.ContainsKey(v) ? "(有单独设置)" : "")));
        }
        catch { }

        // The plan is handed to the hook before the knob and hint tables are rebuilt.
        hook.Plan = plan;

        KnobPresent = knobPlugged;
        var knobs = KnobsActive(knobPlugged);
        hook.Knobs = knobs;
        // The key list is copied with ToList before removal, so the concurrent dictionary is not
        // changed while it is being enumerated.
        foreach (var c in hook.KnobStat.Keys.Where(c => !knobs.ContainsKey(c)).ToList())
            hook.KnobStat.TryRemove(c, out _); // 映射没了的颗粒连状态一起扫掉
        bool knobsLive = knobs.Count > 0;
        if (knobsLive || KnobsConfigured)
            Log($"旋钮:{(knobPlugged ? "GK104 PRO 插着" : "GK104 PRO 没插")}、Pro {(Pro.Unlocked ? "已解锁" : "没解锁")}{(learn != null ? "、正在识别(暂停)" : "")},生效 {knobs.Count} 个:{string.Join("、", knobs.Values.Select(v => KMKnobs.CellName(v.Knob) + " " + KMKnobs.SrcName(v.Knob.Page, v.Knob.Usage, null) + "→" + v.Action.Title))}");
        // The hint table holds only ids whose Fn layer is non-empty and which have a non-zero
        // layer key; the second argument is every per-keyboard id except "*".
        KeymapLayerHint.Shared.SetTable(
            plan.Fn.Where(kv => kv.Value.Count > 0 && plan.ById.TryGetValue(kv.Key, out var pr) && pr.Layer != 0)
                .ToDictionary(kv => kv.Key, kv => new KeymapLayerHint.Entry(plan.ById[kv.Key].Layer,
                    kv.Value.OrderBy(x => x.Key).Select(x => (x.Key, KeymapLayerHint.Category(x.Value))).ToArray())),
            plan.ById.Keys.Where(k => k != "*").ToHashSet());

        // Counts base entries plus Fn entries for each profile; for example 5 base and 3 Fn
        // entries give 8.
        int totalKeys = plan.ById.Values.Sum(p => p.Base.Count + (plan.Fn.TryGetValue(p.Id, out var fn) ? fn.Count : 0));
        Log($"{reason}:{(Config.Enabled ? "" : "总开关关着,")}{plan.ById.Count} 套配置({string.Join("、", plan.ById.Keys)})、{totalKeys} 个键{(plan.NeedDevice ? ",按键盘区分" : "")};插着的键盘:{(lastKeyboards == "" ? "没读到" : lastKeyboards)}");

        // 装不装钩子
        bool want = plan.Any && (plan.ById.ContainsKey("*") || plan.ConnectedProfiled.Count > 0 || kbCount <= 0);
        if (plan.Any && !want)
        {
            Log("单独设置的键盘一块都没插,先不装钩子(插上后自动装)");
            hook.ActiveVp = null;
        }
        // Capture and learning keep the hook installed even when no mapping needs it.
        hook.Want(want || knobsLive || capture != null || learn != null, false);
        // Capture and learning are left out of the stored value, so EndCapture falls back to what
        // the mappings alone require.
        hookNeeded = want || knobsLive;
        ui?.Post(_ => { Changed?.Invoke(); KeymapPage.PushAll(); KnobsChanged?.Invoke(); }, null);
    }

    /// <summary>旋钮的状态变了(插上/识别进行中/记下来/删了):设置页刷颗粒格子。</summary>
    public event Action? KnobsChanged;

    /// <summary>GK104 PRO 插着没有(上回下发时读的)。</summary>
    public bool KnobPresent { get; private set; }
    /// <summary>GK6X 键位表里的键码(不含 0),旋钮选表用。</summary>
    public static ICollection<int> KnobBoardCodes
        => gkCodes ??= Gk6x.Map.Item1.Select(k => k.Code).Where(c => c != 0).ToHashSet();
    /// <summary>GK104 PRO 的方案里有没有设了动作的旋钮。</summary>
    public bool KnobsConfigured => Profile("1EA7:0907")?.Knobs?.Any(k => k.Action != null) == true;

    /// <summary>当前生效的旋钮映射:键盘没插或正在识别时为空。</summary>
    private Dictionary<int, (KMKnob Knob, KMAction Action)> KnobsActive(bool present)
    {
        if (!present || learn != null) return new(); // 识别中冻住
        // Selection uses the board codes and the config's resolver for each knob cell.
        return KMKnobs.Active(Profile("1EA7:0907"), KnobBoardCodes, Config.Resolve);
    }

    /// <summary>页上颗粒的实时状态;没记到就是 null。</summary>
    public (bool Stolen, string? Prof)? KnobStat(int code)
        => hook.KnobStat.TryGetValue(code, out var s) ? s : null;

    // ── 旋钮识别 ──

    public object? LearnState => learn is { } l
        ? new { knob = l.Knob, step = l.Step, phase = KMKnobs.Edges[Math.Min(2, l.Step)],
            prompt = $"旋钮 {l.Knob}：" + (l.Step == 0 ? "往左转一格" : l.Step == 1 ? "往右转一格" : "按一下"),
            secs = Math.Max(0, (int)Math.Ceiling(LearnStepSec - (Now.Seconds - l.StepAt))) }
        : null;
    private Learn? learn;
    private System.Windows.Forms.Timer? learnTimer;

    /// <summary>开始识别一个旋钮:依次收左转、右转、按下三格,每格限时 LearnStepSec 秒。</summary>
    public void KnobLearnStart(int knob)
    {
        // Only knobs 1–3 can be learned, and learning is refused while key capture is running.
        if (knob is < 1 or > 3 || capture != null) return;
        learn = new Learn { Knob = knob, StepAt = Now.Seconds };
        // Raw knob input is posted to the UI thread, where LearnGot records it.
        hook.KnobLearn = (pg, u, mods) => ui?.Post(_ => LearnGot(pg, u, mods), null);
        hook.LearnMouse(true);
        // The 250 ms poll timer is created once and reused by later learning sessions.
        if (learnTimer == null)
        {
            learnTimer = new System.Windows.Forms.Timer { Interval = 250 };
            learnTimer.Tick += (_, _) => LearnTick();
        }
        learnTimer.Start();
        Log($"旋钮 {knob}:开始识别"); Apply("识别旋钮"); // 识别期间旋钮映射暂停
    }

    public void KnobLearnCancel()
    {
        if (learn == null) return;
        Log($"旋钮 {learn.Knob}:取消识别");
        LearnEnd();
    }

    private void LearnTick()
    {
        var l = learn;
        if (l == null) { learnTimer?.Stop(); return; }
        // A step that runs past LearnStepSec is stored with page and usage 0, still marked
        // learned, and learning moves on.
        if (Now.Seconds - l.StepAt > LearnStepSec)
        { // 超时:这一格记成没识别上
            l.Got[l.Step] = new KMKnob { Knob = l.Knob, Edge = KMKnobs.Edges[l.Step], Page = 0, Usage = 0, Learned = true };
            LearnNext();
            return;
        }
        // Otherwise it only refreshes the page so the countdown updates.
        KnobsChanged?.Invoke();
    }

    private void LearnGot(int page, int usage, List<string>? mods)
    {
        var l = learn;
        if (l == null) return;
        string key = KMKnobs.SrcKey(page, usage, mods);
        double now = Now.Seconds;
        // The same input within 1 s of the last one is ignored and the window is extended, so one
        // knob turn that fires several events fills only one step.
        if (key == l.LastKey && now - l.LastAt < 1) { l.LastAt = now; return; }
        l.LastKey = key; l.LastAt = now;
        Log($"旋钮 {l.Knob} {KMKnobs.EdgeTitle(KMKnobs.Edges[l.Step])}:收到 {KMKnobs.SrcName(page, usage, mods)}(page {page} usage 0x{usage:X2})");
        l.Got[l.Step] = new KMKnob { Knob = l.Knob, Edge = KMKnobs.Edges[l.Step],
            Page = page, Usage = usage, Mods = KMKnobs.NormMods(mods), Learned = true };
        LearnNext();
    }

    /// <summary>进入下一格;三格齐了就写进配置</summary>
    private void LearnNext()
    {
        // Only called while learning is active, from LearnTick or LearnGot.
        var l = learn!;
        l.Step++; l.StepAt = Now.Seconds;
        if (l.Step < 3) { KnobsChanged?.Invoke(); return; }
        var got = l.Got;
        Log($"旋钮 {l.Knob} 识别完:" + string.Join("、", got.Select(g => KMKnobs.EdgeTitle(g.Edge) + " " + KMKnobs.SrcName(g.Page, g.Usage, g.Mods))));
        // learn is cleared before Update, so the Apply inside Update already rebuilds the knob
        // mappings.
        learn = null;
        Update(c =>
        {
            var p = c.Profiles.FirstOrDefault(x => x.Id == "1EA7:0907");
            if (p == null) c.Profiles.Add(p = NewKnobProfile());
            // Newly learned inputs keep whatever action each cell already had.
            foreach (var g in got) { g.Action = KMKnobs.Cell(p, g.Knob, g.Edge).Action; KMKnobs.Set(p, g); }
        });
        LearnEnd();
    }

    private void LearnEnd()
    {
        learn = null;
        learnTimer?.Stop();
        hook.KnobLearn = null;
        hook.LearnMouse(false);
        Apply("识别结束");
    }

    /// <summary>
    /// Profile created on demand when the knob device has no profile yet.
    /// </summary>
    private static KMProfile NewKnobProfile() => new()
    {
        Id = "1EA7:0907", Name = "小呆虫 GK104 PRO",
        VendorId = KMKnobs.Vid, ProductId = KMKnobs.Pid,
    };

    /// <summary>给旋钮的一格设动作,保留已识别的输入。</summary>
    public void SetKnobAction(int knob, string edge, KMAction? a)
        => Update(c =>
        {
            var p = c.Profiles.FirstOrDefault(x => x.Id == "1EA7:0907");
            if (p == null) c.Profiles.Add(p = NewKnobProfile());
            var k = KMKnobs.Cell(p, knob, edge);
            // A new cell object is built so the learned page, usage and modifiers are kept while
            // only the action changes.
            k = new KMKnob { Knob = knob, Edge = edge, Page = k.Page, Usage = k.Usage,
                Mods = k.Mods, Learned = k.Learned, Action = a };
            KMKnobs.Set(p, k);
        });

    /// <summary>可能插拔了:插着的键盘集合变了才重新下发。没有任何改键和旋钮映射就什么也不做。</summary>
    public void DevicesMaybeChanged()
    {
        // Returns early only when there is no active keymap and no configured knob.
        if (!Config.Enabled || !Config.Profiles.Any(p => !p.KeymapEmpty))
            if (!KnobsConfigured) return;
        using var _pm = KMPerf.Measure("插拔后列键盘");
        string set;
        try
        {
            set = string.Join(",", Keyboards().Select(d => d.Vp).Distinct().OrderBy(v => v));
        }
        catch { return; }
        // Re-applies only when the sorted VP set differs from the one recorded by the last Apply.
        if (set != lastVpSet) Apply("键盘变化");
    }

    public void BeginCapture(Action<int, bool, string> cb)
    {
        // Bumping the generation makes the hook ignore keys from the previous capture.
        hook.CapGen++;            // 新一轮录键,不带上一轮的键
        KMRunner.StopAll("开始录键", false); // 录键期间开着的宏先停下来
        capture = cb;
        // Reads the capture field at invoke time, so events posted after EndCapture are dropped.
        hook.Capture = (u, down, vp) => ui.Post(_ => capture?.Invoke(u, down, vp), null);
        hook.Want(true, false);
        KeymapPage.PushAll();
    }

    public void EndCapture()
    {
        if (capture == null) return;
        capture = null;
        hook.Capture = null;
        // Restores the hook state that the last Apply computed.
        hook.Want(hookNeeded, false);
        KeymapPage.PushAll();
    }

    public bool Capturing => capture != null;

    public void Wake() => hook.Wake();
    /// <summary>改键页的「松开所有按键」按钮(见 KMHook.EmergencyRelease)</summary>
    public void EmergencyRelease()
    {
        try { hook.EmergencyRelease(); } catch { }
    }
    public void Shutdown()
    {
        // The second argument set to true here and when the hook is removed marks the shutdown
        // path.
        KMRunner.StopAll("Peldera 退出", true);
        capture = null;
        hook.Capture = null;
        hook.Want(false, true); // 卸钩子:退出后不常驻任何东西
    }

    /// <summary>诊断用的钩子计数。</summary>
    public string Stats => hook.Stats;
    public KMPlan PlanNow => hook.Plan;
    public string? ActiveVp => hook.ActiveVp;

    public void PageKey(int u, bool down, bool rep, bool fnHeld = false) => hook.PageKey(u, down, rep, fnHeld);

    /// <summary>钩子收到了不少按键,页面却一个没收到。</summary>
    public bool NotepadHint => hook.Plan.Any && hook.RawSelf > 5 && hook.PageCount == 0;

    /// <summary>没以管理员身份运行时的提示:自检没收到按键,或有按键是在权限更高的程序里按的。</summary>
    public string? AdminHint
    {
        get
        {
            // Checks run in order: an elevated process gets no hint, then a failed probe, then
            // keys blocked by higher-privilege windows.
            if (Admin.IsElevated) return null;
            if (hook.ProbeOk == false)
                return "Windows 没把按键交给 Peldera，改键不生效。以管理员身份运行 Peldera 多半就好了（内置 Administrator 账户上很常见）。";
            if (hook.RawBlocked > 0)
                return $"有 {hook.RawBlocked} 次按键是在权限比 Peldera 高的程序（以管理员身份运行的程序）里按的：Windows 不把这些按键交给 Peldera，那里改键不生效。";
            return null;
        }
    }

    /// <summary>自检判定钩子装上了但系统没调用它。</summary>
    public string? HookProblem
    {
        get
        {
            // Null when the probe succeeded or has no result yet; text only for a definite
            // failure.
            if (hook.ProbeOk != false) return null;
            return "Windows 没把按键交给 Peldera（钩子装上了，但系统没有调用它），所以改键不生效。"
                + (hook.ProbeNote.Contains("安全软件") ? "多半是安全软件拦了全局键盘钩子：把 Peldera 加进白名单，或者在它的设置里允许 Peldera 监听键盘。" : "")
                + "也可以右键托盘图标勾「以管理员身份运行」再试。点下面的「诊断」把结果发给作者。";
        }
    }

    /// <summary>自检完成,刷新状态页</summary>
    public void ProbeDone() => ui?.Post(_ => Changed?.Invoke(), null);

    /// <summary>手动再验一次</summary>
    public void Reprobe() => hook.Reprobe();
    public static bool ForegroundHigher
    {
        // Any exception is reported as false.
        get { try { return !Admin.IsElevated && KMEnv.Foreground().Blocked; } catch { return false; } }
    }

    public string Diagnose()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("── 改键 ──");
        sb.AppendLine($"总开关 {(Config.Enabled ? "开" : "关")} · 配置文件 {FilePath}{(File.Exists(FilePath) ? "" : "(还没有)")} · 管理员 {(Admin.IsElevated ? "是" : "否")}");
        foreach (var p in Config.Profiles)
            sb.AppendLine($"  配置 {p.Id}「{p.Name}」默认层 {p.Base.Count} 个、Fn 层 {p.Fn.Count} 个、层键 {p.LayerKey?.ToString() ?? "默认"}" + (p.Id.Contains('@') ? "(Mac 按位置的配置,Windows 不生效)" : ""));
        sb.AppendLine($"  宏库 {Config.Macros?.Count ?? 0} 个");
        var plan = hook.Plan;
        // The plan summary comes from the hook's current plan, not a fresh Apply.
        sb.AppendLine("生效的配置:" + (plan.ById.Count == 0 ? "没有(钩子不装)" : string.Join("、", plan.ById.Keys))
            + (plan.NeedDevice ? $" · 按键盘区分(只插一块:{plan.OnlyKeyboard ?? "否"};插着的有单独设置的:{string.Join("、", plan.ConnectedProfiled)})" : ""));
        sb.AppendLine("插着的键盘(Raw Input):");
        foreach (var d in KMRaw.List())
            sb.AppendLine($"  {d.Vp} {(plan.ById.ContainsKey(d.Vp) ? "→ 单独设置" : plan.ById.ContainsKey("*") ? "→ 所有键盘那套" : "→ 没设置")}  {d.Path}");
        sb.AppendLine(hook.Describe());
        sb.AppendLine(KMPerf.Describe());
        return sb.ToString();
    }

    /// <summary>
    /// State for one knob-learning session; Got is indexed by Step, left turn, right turn, then
    /// press.
    /// </summary>
    private sealed class Learn
    {
        public int Knob;
        public int Step;
        public double StepAt;
        public double LastAt;
        public string? LastKey;
        public readonly KMKnob[] Got = new KMKnob[3];
    }
}
