/*
 * Web-window support for Lights, with settings stored under the board prefix P. FavTick compares
 * the current effect key with the stored favorite keys and lets favClock pick the next one to play
 * through Player. The agent preview saves whatever was playing when it first starts and restores
 * it when it stops.
 */
namespace DeviceBattery;

// Lights 的窗口 / 网页端用到的部分:参数锁、单窗口、收藏轮播、自动切换的目标预设、Agent 灯效试播。
sealed partial class Lights
{
    /// <summary>一排名字之间的分隔符(中文顿号)。</summary>
    public static string ListSep => L10n.Zh ? "、" : ", ";

    /// <summary>只开一个灯效窗口(切键盘时换内容),还是每块键盘各一个。</summary>
    public static bool SingleWindow { get => Settings.Bool("lights.singleWindow", true); set => Settings.Set("lights.singleWindow", value); }

    /// <summary>用户存下的「自动同步到其他键盘」开关。</summary>
    public static bool AutoSyncSaved { get => AutoSync; set => AutoSync = value; }

    /// <summary>在线键盘的缓存;还没统计过时是 null。</summary>
    public static HashSet<Lights>? OnlineCache { get; set; }

    // —— 参数锁(亮度 / 速度 / 饱和度 / 其他,按区)
    static readonly FxParameterLocks fxLocks = new(Settings.Has, Settings.Bool, Settings.Set);
    public static bool FxLocked(string p, string zone = "keys") => fxLocks.Locked(p, zone);
    public void SetFxLock(string p, bool on, string zone = "keys") { fxLocks.Set(p, on, zone); Changed?.Invoke(); }

    static double trialAlertAt = double.NegativeInfinity;
    /// <summary>试用用完时几扇窗口只弹一次提示:同一次结束(5 秒内)第一个来问的拿到 true。</summary>
    public static bool ClaimTrialAlert()
    {
        // Locking All serializes callers. For example, a first call at t=100 gets true, one at
        // t=103 gets false, and one at t=106 gets true again.
        lock (All) { if (Now.Seconds - trialAlertAt < 5) return false; trialAlertAt = Now.Seconds; return true; }
    }

    // —— 收藏轮播
    readonly FavRotationClock favClock = new();
    public bool FavRotateEnabled => Settings.Bool(P + "favRotate.enabled");
    /// <summary>
    /// Any stored interval not in the allowed list falls back to 300.
    /// </summary>
    public int FavRotateInterval => Settings.Int(P + "favRotate.interval", 300) is var i && FavRotationClock.Intervals.Contains(i) ? i : 300;
    public string FavRotateOrder => Settings.String(P + "favRotate.order") == "random" ? "random" : "ordered";
    public string FavRotateTransition => SwitchFade.Normalize(Settings.String(P + "favRotate.transition"));
    public void ResetRotation() => favClock.Reset();

    /// <summary>收藏键在这块键盘上对应的灯效(反应式或动图);放不了的是 null。</summary>
    object? FavEffect(string key) => key.StartsWith("gif:") ? Effects.FirstOrDefault(x => x.Name == key[4..])
        : Reactives.FirstOrDefault(x => x.Name == (key.StartsWith("fam:") ? ChosenVariant(key[4..]) : key));

    /// <summary>收藏里这块键盘放得了的,按收藏顺序。</summary>
    public string[] RotationFavorites() => FavStore.Load().Where(k => FavEffect(k) != null).ToArray();

    void FavTick()
    {
        bool active = FavRotateEnabled && Pro.Unlocked && Player.Playing && !InAutoMusic;
        // The clock is reset while rotation is off, so turning rotation back on starts a fresh
        // interval.
        if (!active) { favClock.Reset(); return; }
        var r0 = Player.CurrentReactive;
        // The current effect is encoded in the same key format as the favorites, so the clock can
        // locate it in the list.
        string cur = Player.Current is { } g0 ? "gif:" + g0.Name : r0 == null ? "" : ReactiveEffect.Family(r0.Name) is { } f ? "fam:" + f.Item1 : r0.Name;
        var next = favClock.Next(Now.Seconds, FavRotateInterval, true, RotationFavorites(), cur, FavRotateOrder == "random");
        if (next == null) return;
        switch (FavEffect(next))
        {
            // A locked effect with no trial left is skipped, and Changed is not raised.
            case ReactiveEffect r when !(Pro.Locked(r) && Pro.TrialLeft <= 0): Player.Play(r, 0, FavRotateTransition); Remember("反应式:" + r.Name); break;
            case GifEffect g: Player.Play(g, Transform, 0); Remember(g.Name); break;
            default: return;
        }
        Changed?.Invoke();
    }

    // —— 有声音时自动切到的「组合」(预设)
    public bool PresetUsable(PelderaPreset p) => p.Base.Kind == "custom"
        ? CustomFxStore.Def(p.Base.Effect) != null || p.Custom != null
        : PresetResolve(p.Base.Kind, p.Base.Effect) != null;
    public List<string> AutoComboChoices => PresetStore.Items.Where(PresetUsable).Select(p => p.Name).ToList();
    public string? AutoMusicCombo
    {
        // An empty string counts as unset. Assigning null removes the key entirely.
        get => Settings.String(P + AutoMusicTarget.ComboKey) is { Length: > 0 } s ? s : null;
        set { if (value == null) Settings.RemoveWhere(k => k == P + AutoMusicTarget.ComboKey); else Settings.Set(P + AutoMusicTarget.ComboKey, value); }
    }
    /// <summary>设定的组合还在、这块键盘也用得了时是它的名字,否则 null(落回单个音乐灯效)。</summary>
    public string? AutoComboName => AutoMusicTarget.Resolve(AutoMusicCombo, AutoComboChoices);
    /// <summary>预设改名 / 删除(newName = null)时,各键盘设定的组合跟着走。</summary>
    public static void AutoComboRenamed(string oldName, string? newName)
    {
        // Writes only when the resolved name actually changes.
        foreach (var l in All) { var cur = l.AutoMusicCombo; var n = AutoMusicTarget.Renamed(cur, oldName, newName); if (n != cur) l.AutoMusicCombo = n; }
    }

    /// <summary>启动时清掉用不到的设置:已经没有的灯效(删掉的分区 / 灯光秀 / 动图)单独记的速度、亮度、饱和度和底色。</summary>
    public static void PruneUnusedDefaults()
    {
        foreach (var l in All.ToList())
        {
            string pre = l.P + "fx.";
            var known = new HashSet<string>(l.Reactives.Select(r => ReactiveEffect.Family(r.Name)?.Item1 ?? r.Name).Concat(l.Effects.Select(e => e.Name)));
            // Keys look like P + "fx." + name + "." + parameter. For example, "…fx.Rain.speed"
            // yields Rain. A key is removed when that name is neither a known effect nor a known
            // family.
            Settings.RemoveWhere(k => k.StartsWith(pre) && k.LastIndexOf('.') > pre.Length && !known.Contains(k[pre.Length..k.LastIndexOf('.')]));
        }
    }

    // —— Agent 灯效在键盘上试播
    bool agentPreviewing, agentWasPlaying;
    ReactiveEffect? agentPrevR;
    GifEffect? agentPrevG;

    /// <summary>放 AgentFxStore 里的试播灯效;不行时返回原因。</summary>
    public string? StartAgentPreview()
    {
        var fx = AgentFxStore.PreviewEffect;
        if (fx == null) return L10n.L("没有可试播的灯效");
        // The previous state is saved only on the first preview, so later previews still restore
        // what played before any preview.
        if (!agentPreviewing) { agentPrevR = Player.CurrentReactive; agentPrevG = Player.Current; agentWasPlaying = Player.Playing; }
        agentPreviewing = true;
        Player.Play(fx, 0, "none");
        return null;
    }

    /// <summary>试播的代码改了:换成新的一版(restart = 从头放)。</summary>
    public void RefreshAgentPreview(bool restart)
    {
        // A restart passes no kind, so the normal switch fade applies. Otherwise "none" swaps
        // without a transition.
        if (agentPreviewing && AgentFxStore.PreviewEffect is { } fx) Player.Play(fx, 0, restart ? null : "none");
    }

    /// <summary>停止试播:name 不为空就放存好的那个灯效,否则回到试播前的样子。</summary>
    public void StopAgentPreview(string? name)
    {
        if (!agentPreviewing) return;
        agentPreviewing = false;
        if (name != null && Reactives.FirstOrDefault(x => x.Name == name) is { } saved) { Play(saved); return; }
        // Restores the state saved when the preview began: stopped, the earlier reactive effect,
        // or the earlier GIF.
        if (!agentWasPlaying) Player.Stop();
        else if (agentPrevR != null) Player.Play(agentPrevR, 0);
        else if (agentPrevG != null) Player.Play(agentPrevG, Transform, 0);
    }

    /// <summary>Agent 灯效要删了:正在放 / 叠加它的键盘先停下。</summary>
    public static void PrepareAgentRemoval(string effectName)
    {
        foreach (var l in All)
        {
            if (l.Player.CurrentReactive?.Name == effectName) l.Stop();
            if (l.Player.CurrentOverlay?.Name == effectName) l.SetOverlay(null);
        }
    }
}
