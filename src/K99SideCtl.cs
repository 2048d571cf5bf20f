namespace DeviceBattery;

/// <summary>
/// 有线 K99 的侧灯条:打开「播放灯效时关掉灯条」后,开始推灯效时先把当前配置块里灯条的原值存盘,
/// 再把灯条关掉;停止推灯效或退出 Peldera 时写回原值。上次没恢复的(断电、进程被杀)在下次启动时补上。
/// </summary>
static class K99SideCtl
{
    /// <summary>「播放灯效时关掉灯条，停止后恢复」的开关。</summary>
    public const string PrefOff = "lights.k99side.offWhilePlaying";

    /// <summary>Peldera 关掉灯条之前的原值。一定先存盘再写。</summary>
    public const string PrefSaved = "lights.k99side.saved";

    /// <summary>读写设备期间要让出设备的 Lights。</summary>
    static readonly string[] PauseIds = { "k99", "k99wired" };

    /// <summary>最近一次读/写的情况,面板用来显示灯条的当前模式。不是缓存:面板开着的时候会盯着改。</summary>
    public sealed record State(string? Error, int Profile, K99Side.Setting? Ring, K99Side.Setting? Indicator, bool FromSaved);
    static State? last;
    static readonly object lk = new();
    static Task chain = Task.CompletedTask;
    public static event Action? Changed;

    public static void Log(string s) => SideBar.Log("[k99side] " + s);

    /// <summary>
    /// 所有读写串在一条链上,在后台线程依次执行,读→改→写 不会被另一次操作打断。
    /// </summary>
    static Task Enqueue(Action a) {
        // ContinueWith runs each step after the previous one whatever its outcome, and the catch
        // inside keeps the chain from ever faulting. TaskScheduler.Default keeps the steps off the
        // UI thread. The returned task completes when this step has run.
        lock (lk) return chain = chain.ContinueWith(_ => { try { a(); } catch (Exception e) { Log("出错:" + e.Message); } }, TaskScheduler.Default);
    }

    public static State? Last { get { lock (lk) return last; } }
    /// <summary>
    /// Only the assignment is under the lock; Changed handlers run outside it on the chain's
    /// background thread.
    /// </summary>
    static void SetLast(State s) { lock (lk) last = s; Notify(); }
    /// <summary>
    /// A throwing handler is swallowed so it can't abort the step that called SetLast.
    /// </summary>
    static void Notify() { try { Changed?.Invoke(); } catch { } }

    /// <summary>开一条连接跑 body,期间让 PauseIds 里的 Lights 让出设备。</summary>
    static T Session<T>(Func<K99SideLink, T> body) =>
        OnboardKeymap.Held<T>(PauseIds, () => {
            // The link is disposed inside Held, so the device is closed before the paused Lights
            // take it back.
            using var l = new K99SideLink();
            l.Open();
            return body(l);
        });

    /// <summary>
    /// 当前有没有插线。灯条设置只支持有线模式下读写。
    /// </summary>
    public static bool WiredPresent() { try { return K99SideLink.Find() != null; } catch { return false; } }

    public static bool OffWhilePlaying {
        get => Settings.Bool(PrefOff, false);
        // The pref is stored first, so the queued Reconcile reads the new value.
        set { Settings.Set(PrefOff, value); Log("「播放灯效时关掉灯条，停止后恢复」" + (value ? "打开" : "关掉")); Reconcile("开关改了"); }
    }

    /// <summary>上次写入前存下的原值。有的时候说明灯条现在被 Peldera 关着。</summary>
    public static K99Side.Saved? Saved => K99Side.Saved.Decode(Settings.String(PrefSaved));
    /// <summary>
    /// Passing null clears the stored original, which marks the bar as no longer held off.
    /// </summary>
    static void SetSaved(K99Side.Saved? s) => Settings.Set(PrefSaved, s is null ? null : s.Encode());

    /// <summary>读当前配置号和它的块。不新开连接,用调用者的连接。</summary>
    static (int profile, byte[] block) ReadCurrent(K99SideLink l) {
        var cmd4 = l.ReadBase();
        // Profile numbers are 0-based here; messages show profile + 1.
        var profile = K99Side.CurrentProfile(cmd4) ?? throw new OnboardException("cmd 4 格式不认识:" + K99Side.Hex(cmd4));
        var block = l.ReadBlock(profile);
        var bad = K99Side.Invalid(block);
        if (bad != null) throw new OnboardException($"配置 {profile + 1} 的块不像样({bad}):{K99Side.Hex(block)}");
        return (profile, block);
    }

    /// <summary>整块写回再读出来核对。不一致就报错。</summary>
    static void WriteVerify(K99SideLink l, int profile, byte[] before, byte[] after, string what)
    {
        Log($"写 配置{profile + 1} {what}:{K99Side.Describe(before, after)}");
        l.WriteBlock(profile, after);
        System.Threading.Thread.Sleep(100);
        var back = l.ReadBlock(profile);
        var bad = K99Side.Verify(after, back);
        if (bad.Length != 0) {
            // A read-back shorter than the written block reports the missing bytes as 00.
            Log("读回不一致:" + string.Join(" ", bad.Select(i => $"[{i}] 应为 {after[i]:X2} 读到 {(i < back.Length ? back[i] : 0):X2}")));
            throw new OnboardException("写入后读回不一致");
        }
        Log($"读回核对通过(配置{profile + 1})");
    }

    /// <summary>读设备上的两条设置。</summary>
    public static void Load()
    {
        Enqueue(() => {
            // 灯条被 Peldera 关着时,设备上是关掉后的值,原值在存下的记录里。
            var held = Saved;
            // While an original is stored, the device holds the switched-off values, so the panel
            // shows the stored ones with FromSaved set.
            if (held != null) {
                SetLast(new State(null, held.Profile, K99Side.FromBytes(held.Ring), K99Side.FromBytes(held.Indicator), true));
                return;
            }
            if (!WiredPresent()) { SetLast(new State("只支持插线（有线模式）", -1, null, null, false)); return; }
            try {
                var (p, block) = Session(ReadCurrent);
                Log($"读到 配置{p + 1}:指示灯 {K99Side.Hex(K99Side.BarBytes(block, K99Side.Bar.Indicator))} 环绕灯 {K99Side.Hex(K99Side.BarBytes(block, K99Side.Bar.Ring))}");
                SetLast(new State(null, p, K99Side.Read(block, K99Side.Bar.Ring), K99Side.Read(block, K99Side.Bar.Indicator), false));
            } catch (Exception e) {
                Log("读设置失败:" + e.Message);
                SetLast(new State("读不到键盘设置", -1, null, null, false));
            }
        });
    }

    /// <summary>
    /// 改其中一条。读当前配置的块 → 只改这一条 → 整块写回 → 读回核对一次。
    /// 灯条现在被 Peldera 关着时不读设备,只改存下的原值,写回由 ReconcileNow 在恢复灯条时做。
    /// </summary>
    public static void Apply(K99Side.Bar bar, K99Side.Setting s)
    {
        Enqueue(() => {
            var held = Saved;
            if (held != null) {
                // The edit lands only in the stored original; the device gets it when the bar is
                // restored.
                var origin = held.Bytes(bar);
                var edited = K99Side.PatchBar(origin, s);
                if (edited is null) { Log("设置值越界,不改"); return; }
                held.Set(bar, edited);
                SetSaved(held);
                Log($"播放中灯条已关:{K99Side.Title(bar)}只改存下的原值 {K99Side.Hex(edited)},停止后写回");
                SetLast(new State(null, held.Profile, K99Side.FromBytes(held.Ring), K99Side.FromBytes(held.Indicator), true));
                return;
            }
            if (!WiredPresent()) { SetLast(new State("只支持插线（有线模式）", -1, null, null, false)); return; }
            try {
                SetLast(Session(l => {
                    var (profile, block) = ReadCurrent(l);
                    var after = K99Side.Patch(block, bar, s) ?? throw new OnboardException("设置值越界,不写");
                    // Identical blocks skip the write and the read-back.
                    if (K99Side.Diff(block, after).Length != 0) WriteVerify(l, profile, block, after, K99Side.Title(bar));
                    else Log(K99Side.Title(bar) + "设置没变,不写");
                    return new State(null, profile, K99Side.Read(after, K99Side.Bar.Ring), K99Side.Read(after, K99Side.Bar.Indicator), false);
                }));
            } catch (Exception e) {
                Log("改设置失败:" + e.Message);
                // 读回核对失败要明示,否则面板看起来像没读到过
                SetLast(new State(e.Message == "写入后读回不一致" ? "写入后读回不一致" : "读不到键盘设置", -1, null, null, false));
            }
        });
    }

    /// <summary>
    /// 开始/结束推灯效。状态没变时什么都不做。
    /// 开始推灯效时,只有开着「播放灯效时关掉灯条」或上次没恢复时才排进链里,否则不入队。
    /// </summary>
    public static void Stream(bool on)
    {
        if (streaming == on) return;
        // The flag is updated even when nothing is queued, so a later stop still sees the real
        // state.
        streaming = on;
        // Starting with the option off and nothing stored needs no device work. Stopping always
        // queues a Reconcile.
        if (on && !OffWhilePlaying && Saved is null) return;
        Reconcile(on ? "开始推灯效" : "停止推灯效");
    }
    /// <summary>
    /// Volatile because callers write it while the chain thread reads it.
    /// </summary>
    static volatile bool streaming;

    /// <summary>同步现在该是什么状态(开关改了也走这儿)。</summary>
    public static void Reconcile(string why) => Enqueue(() => ReconcileNow(why, again: true));

    /// <summary>这块键盘上有灯效正在播(Lights 在跑)。线/无线是两个 Lights,各看各的。</summary>
    static bool WiredPlaying() {
        Lights? l;
        // Lights.All is locked while it is searched.
        lock (Lights.All) l = Lights.All.FirstOrDefault(x => x.Board.Id == "k99wired");
        return l is not null && (l.Player.Playing || l.Player.OverlayOnly);
    }

    static void ReconcileNow(string why, bool again)
    {
        var saved = Saved;
        // Streaming counts as off while AmbientControl.Native("lights.") is true.
        var act = K99Side.Plan(streaming && !AmbientControl.Native("lights."), OffWhilePlaying, saved);
        if (act == K99Side.Action.None) return;
        if (!WiredPresent()) {
            // 等下一次推灯效或开关改动时再试
            Log(why + ":要" + (act == K99Side.Action.TurnOff ? "关灯条" : "恢复灯条") + ",但键盘没插线,下次再做");
            return;
        }
        try {
            if (act == K99Side.Action.TurnOff) {
                Session(l => {
                    var (profile, block) = ReadCurrent(l);
                    var origin = K99Side.Saved.From(block, profile) ?? throw new OnboardException("存原值失败");
                    SetSaved(origin); // 先存盘再写,写坏了下次启动也能恢复
                    Log($"{why}:存下原值 配置{profile + 1} 指示灯 {K99Side.Hex(origin.Indicator)} 环绕灯 {K99Side.Hex(origin.Ring)}");
                    var after = K99Side.OffPatch(block);
                    if (K99Side.Diff(block, after).Length != 0) WriteVerify(l, profile, block, after, "播放时关掉灯条");
                    else Log("灯条本来就是关的,不写");
                    return 0;
                });
                // Re-read after the session, because SetSaved ran inside it.
                var held = Saved;
                if (held != null) SetLast(new State(null, held.Profile, K99Side.FromBytes(held.Ring), K99Side.FromBytes(held.Indicator), true));
            } else {
                Session(l => {
                    // 只在存下的同一个配置号上恢复,不跳去另一个配置覆盖掉它
                    var block = l.ReadBlock(saved!.Profile);
                    var bad = K99Side.Invalid(block);
                    if (bad != null) throw new OnboardException($"配置 {saved.Profile + 1} 的块不像样({bad})");
                    var after = K99Side.RestorePatch(block, saved) ?? throw new OnboardException("原值不像样");
                    if (K99Side.Diff(block, after).Length != 0) WriteVerify(l, saved.Profile, block, after, why + ",恢复灯条");
                    else Log(why + ":灯条已经是原值,不写");
                    return after;
                });
                // Cleared only after the restore session completes; any exception leaves it for
                // the next attempt.
                SetSaved(null);
                SetLast(new State(null, saved.Profile, K99Side.FromBytes(saved.Ring), K99Side.FromBytes(saved.Indicator), false));
            }
        } catch (Exception e) {
            Log(why + ":" + (act == K99Side.Action.TurnOff ? "关灯条" : "恢复灯条") + "失败:" + e.Message);
            return; // 原值还在盘上,下次启动会再试
        }
        // 推灯效可能在这期间已经停了;再看一次
        if (again && streaming && !WiredPlaying()) { streaming = false; ReconcileNow("播放已停", again: false); }
    }

    /// <summary>启动时:如果上次关灯条之后没恢复(断电、任务管理器杀了)就补上。</summary>
    public static void Startup()
    {
        // Only the first call schedules the check, even when called from several threads.
        if (Interlocked.Exchange(ref started, 1) == 1) return;
        if (Saved is null) return;
        Log("上次播放时关掉的灯条还没恢复,3 秒后检查");
        // 不在界面线程上等:读设备要拿几百毫秒
        _ = Task.Delay(3000).ContinueWith(_ => Reconcile("启动检查"));
    }
    static int started;

    /// <summary>退出时同步把它补上。</summary>
    public static void AtExit()
    {
        // Clearing the flag first makes the plan choose restore, not keep.
        streaming = false;
        if (Saved is null) return;
        // Waits at most 1.5 s behind any queued work. If that runs out, the stored original stays
        // for the next Startup.
        Enqueue(() => ReconcileNow("退出 Peldera", again: false)).Wait(1500);
    }
}
