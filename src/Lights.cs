namespace DeviceBattery;

sealed partial class Lights
{
    public readonly Board Board;
    public readonly string Id;
    public readonly string Title;
    public readonly string P;
    public readonly KeySlot[] Keys;
    public static readonly List<Lights> All = new();
    public static readonly double[] AutoBackChoices = { 1, 2, 3, 5, 10, 30 };
    public static readonly double[] AutoFadeChoices = { 0, 0.5, 1, 2 };
    public readonly LightPlayer Player;
    public Transform Transform;
    List<GifEffect>? effects;
    bool inAuto;
    ReactiveEffect? autoPrevR;
    ReactiveEffect? autoFx;
    GifEffect? autoPrevG;
    static System.Windows.Forms.Timer? proTimer;
    static bool proExpiredSeen;
    static double proLastTick = double.NaN;
    static bool lastAllowed = true;
    public const string BgDefColor = "#3D5AFE";
    public const double BgDefLevel = 0.3;

    /// <summary>
    /// Scans lazily on first use without raising Changed.
    /// </summary>
    public List<GifEffect> Effects { get { if (effects == null) Scan(false); return effects!; } }
    public ReactiveEffect[] Reactives => AgentFxStore.Merged(ShowStore.With(CustomFxStore.Merged));
    public event Action? Changed;
    public readonly ReactiveEffect[] Overlays = ReactiveEffect.Overlays;
    readonly System.Windows.Forms.Timer autoTimer = new() { Interval = 250 };
    public double AutoSwitchedAt { get; private set; } = -99;

    public Lights(Board b)
    {
        Board = b; Id = b.Id; Title = b.Title; P = b.P; Keys = b.CalKeys;
        All.Add(this); AgentFxRegions.Register(b);
        Transform = Transform.Saved(P);
        // 旧灯效名迁移到新名
        var renamed = new Dictionary<string, string> { ["扩散(渐隐)"] = "扩散", ["扩散(小·渐隐)"] = "扩散(小)", ["镜像频谱(缓动)"] = "镜像频谱" };
        // Each stored name gets at most one rename, the first match in the table.
        foreach (string h in new[] { "last", "lastFree", "overlay" })
        {
            string? v = Settings.String(P + h);
            if (v == null) continue;
            foreach (var (from, to) in renamed)
                if (v.Contains(from))
                {
                    Settings.Set(P + h, v.Replace(from, to));
                    // A -1 default means ease strength was never set; only then is it turned on
                    // for the renamed spectrum effect.
                    if (from.StartsWith("镜像") && Settings.Double("lights.musicEase", -1) < 0) { MusicEase.Strength = 1; MusicEase.Reload(); }
                    break;
                }
        }
        Player = new LightPlayer(b, Transform)
        {
            Speed = Settings.Double(P + "speed", 1), Brightness = Settings.Double(P + "bright", 1),
            OverlaySpeed = Settings.Double(P + "ovSpeed", 1), OverlayGain = Settings.Double(P + "ovGain", 1),
            OverlayColor = Settings.Bool(P + "ovColorOn") ? HexRgb(Settings.String(P + "ovColor") ?? "#FF3CAC") : null,
            KeyRise = Settings.Double(P + "keyRise", 0.1), KeyFall = Settings.Double(P + "keyFall", 0.6),
            KeyRampOn = Settings.Bool(P + "keyRampOn"),
            OvFollow = Settings.Bool(P + "ovFollow", true), OvSat = Settings.Double(P + "ovSat", 1),
            OvExclusive = Settings.Bool(P + "ovExclusive"),
            MusFollow = Settings.Bool(P + "musFollow", true), MusBright = Settings.Double(P + "musBright", 1),
            MusSat = Settings.Double(P + "musSat", 1),
        };
        var (aon, ahex, alv) = AutoBgCfg();
        Player.AutoBg = aon ? HexRgb(ahex).Scale(alv) : null;
        string? last = Settings.String(P + "last");
        // Strips the four-character reactive prefix so the background loads for the last reactive
        // effect.
        ApplyBaseBg(last != null && last.StartsWith("反应式:") ? last[4..] : null);
        Player.WillPlay = LoadFxLook;
        string? on = Settings.String(P + "overlay");
        if (on != null) Player.SetOverlay(Overlays.FirstOrDefault(r => r.Name == on));
        StartProTimer();
        autoTimer.Tick += (_, _) => { AutoTick(); FavTick(); };
        autoTimer.Start();
    }

    // —— 有声音时自动切到音乐灯效，安静一段时间后切回
    public bool AutoMusic { get => Settings.Bool(P + "autoMusic"); set => Settings.Set(P + "autoMusic", value); }
    public string AutoMusicFx { get => Settings.String(P + "autoMusicFx") ?? "频谱柱·光谱"; set => Settings.Set(P + "autoMusicFx", value); }
    public double AutoMusicBack { get => Settings.Double(P + "autoMusicBack", 2); set => Settings.Set(P + "autoMusicBack", value); }
    public double AutoMusicFade { get => Settings.Double(P + "autoMusicFade", 1); set => Settings.Set(P + "autoMusicFade", value); }
    public bool InAutoMusic { get => inAuto; private set { inAuto = value; Player.AutoMusic = value; } }
    public string? AutoDailyName => autoPrevR == null ? autoPrevG?.Title : ReactiveEffect.Family(autoPrevR.Name)?.Item2 ?? autoPrevR.Name;
    static bool ProOk => Pro.Unlocked || Pro.TrialLeft > 0;
    /// <summary>
    /// Falls back to the first music effect when the chosen one is missing or not a music effect.
    /// </summary>
    public ReactiveEffect? AutoFxEffect => Reactives.FirstOrDefault(x => x.Name == AutoMusicFx && x.Music) ?? Reactives.FirstOrDefault(x => x.Music);

    void AutoTick()
    {
        var p = Player; var meter = AudioMeter.Shared;
        if (InAutoMusic)
        {
            // If playback stopped or something else replaced the auto effect, auto mode is dropped
            // without restoring the previous effect.
            if (!p.Playing || p.CurrentReactive != autoFx) { InAutoMusic = false; return; }
            // Return to the previous effect once auto is turned off, the trial is gone, only the
            // overlay plays, or the meter has been quiet for AutoMusicBack seconds.
            if (!AutoMusic || !ProOk || p.OverlayOnly || meter.QuietFor >= AutoMusicBack) AutoBack();
            return;
        }
        if (!AutoMusic || !ProOk || !p.Playing || p.OverlayOnly || p.CurrentReactive?.Music == true) return;
        meter.Touch();
        // Half a second of continuous sound is needed before switching, so short blips don't
        // trigger it.
        if (meter.SoundFor >= 0.5) EnterAuto();
    }

    void EnterAuto()
    {
        var fx = AutoFxEffect; if (fx == null) return;
        autoPrevR = Player.CurrentReactive;
        // A GIF is remembered only when no reactive effect is playing, so at most one of the two
        // is set.
        autoPrevG = autoPrevR == null ? Player.Current : null;
        // With nothing to come back to, auto mode is not entered.
        if (autoPrevR == null && autoPrevG == null) return;
        // 设了组合(预设)就套它,否则切到单个音乐灯效
        if (AutoComboName is { } combo && PresetStore.Items.FirstOrDefault(x => x.Name == combo) is { } pre) { ApplyPreset(pre, out _, true); autoFx = Player.CurrentReactive; }
        else { autoFx = fx; Player.Play(fx, AutoMusicFade); }
        InAutoMusic = true; AutoSwitchedAt = Now.Seconds;
    }

    public void AutoFxChanged()
    {
        if (!InAutoMusic) return;
        var fx = AutoFxEffect;
        // Compared by reference: the same effect instance is not restarted.
        if (fx == null || fx == autoFx) return;
        autoFx = fx; Player.Play(fx, 0); AutoSwitchedAt = Now.Seconds;
    }

    void AutoBack()
    {
        InAutoMusic = false;
        double fade = AutoMusicFade;
        // If the trial ran out while the remembered effect is Pro-only, fall back to the last free
        // effect, then to the default free one.
        if (autoPrevR != null && !Pro.Unlocked && Pro.TrialLeft <= 0 && Pro.Locked(autoPrevR))   // 试用用完：回到上次的免费灯效
        {
            string want = Settings.String(P + "lastFree") ?? "环绕·光谱";
            var free = Reactives.FirstOrDefault(x => x.Name == want && !Pro.Locked(x)) ?? Reactives.FirstOrDefault(x => x.Name == "环绕·光谱");
            if (free != null) Player.Play(free, fade);
        }
        else if (autoPrevR != null) Player.Play(autoPrevR, fade);
        else if (autoPrevG != null) Player.Play(autoPrevG, Transform, fade);
    }

    // —— Pro 试用计时
    static void StartProTimer()
    {
        // The timer is static and shared by all keyboards; only the first instance creates it.
        if (proTimer != null) return;
        proTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        proTimer.Tick += (_, _) =>
        {
            // Errors are reported and the timer keeps ticking.
            try { ProTick(); }
            catch (Exception ex) { CrashGuard.Report("Pro 试用计时出错(接着跑)", ex, false); }
        };
        proTimer.Start();
    }
    public event Action? TrialEnded;

    bool OverlayLive
    {
        get
        {
            var p = Player;
            if (p.CurrentOverlay == null) return false;
            if (p.OverlayOnly) return true;
            if (!p.Playing) return false;
            var r = p.CurrentReactive;
            // An overlay counts only on a GIF base or an ambient reactive effect. Music effects
            // drawn under an overlay don't make it live.
            return r == null ? p.Current != null : r.Ambient;
        }
    }

    bool BgPro
    {
        get
        {
            if (InAutoMusic || !Player.Playing) return false;
            var r = Player.CurrentReactive;
            if (r == null || !(r.Music || ReactiveEffect.DimBase(r))) return false;
            var (on, _, _, sat) = BaseBgCfg(r.Name);
            // On a dim-base ambient effect, any enabled background counts as Pro. On a music
            // effect, only a background saturation other than 1 does.
            return on && (!r.Music || Math.Abs(sat - 1) > 0.001);
        }
    }

    bool UsingPro
    {
        get
        {
            var p = Player;
            // Nothing is metered while unlocked, stopped (unless overlay-only), idle-paused or
            // asleep.
            if (Pro.Unlocked || (!p.Playing && !p.OverlayOnly) || p.IdlePaused || p.SysSleep) return false;
            var r = p.CurrentReactive;
            if (r != null && Pro.Locked(r)) return true;
            if (OverlayLive) return true;
            if (r != null && r.Ambient && Centers.Allowed && Centers.IsMoved(Centers.KeyFor(r.Name), Id)) return true;
            if (r != null && r.Music && MusicEase.Allowed && MusicEase.Strength > 0.01) return true;
            if (InAutoMusic) return true;
            if (r != null && r.Music && AppAudio.OnlyApps && AppAudio.Saved.Length != 0) return true;
            return BgPro || Transform.FlipH || Transform.FlipV || Transform.Reverse;
        }
    }

    bool ProLeftover
    {
        get
        {
            var p = Player;
            if (Pro.Unlocked) return false;
            // Unlike UsingPro, this ignores pause and sleep states, so features left switched on
            // are still found and reverted.
            if (p.Playing && !p.IdlePaused && p.CurrentReactive is { } r && Pro.Locked(r)) return true;
            return p.OverlayOnly || p.CurrentOverlay != null || Transform.FlipH || Transform.FlipV || Transform.Reverse || BgPro;
        }
    }

    static void ProTick()
    {
        bool ok = Pro.Unlocked || Pro.TrialLeft > 0;
        MusicEase.Allowed = ok; Centers.Allowed = ok;
        // The audio meter is reconfigured only when the allowance flips, and only while app-only
        // capture is on.
        if (Centers.Allowed != lastAllowed)
        {
            lastAllowed = Centers.Allowed;
            if (AppAudio.OnlyApps) AudioMeter.Shared.Reconfigure();
        }
        if (Pro.Unlocked) { proLastTick = double.NaN; proExpiredSeen = false; return; }
        double now = Now.Seconds;
        if (Pro.TrialLeft > 0) proExpiredSeen = false;
        // With no keyboard using a Pro feature, the last tick is cleared, so the next use starts
        // at a 1 s charge instead of billing the idle gap.
        if (!All.Any(l => l.UsingPro)) proLastTick = double.NaN;
        else if (Pro.TrialLeft > 0)
        {
            // The first metered tick after an idle spell is charged as 1 second. Later gaps are
            // clamped to 0..5 s, so a stalled timer or a clock jump costs at most 5 s. Ticks at
            // 100 and 103.2 charge 3.2 s; ticks at 100 and 160 charge 5 s.
            double dt = double.IsNaN(proLastTick) ? 1 : Math.Min(Math.Max(0, now - proLastTick), 5);
            proLastTick = now;
            Pro.ConsumeTrial(dt);
        }
        if (Pro.TrialLeft > 0) return;
        // Only the first tick after the trial runs out flushes it and reverts every keyboard with
        // a notice. Later ticks quietly revert only keyboards that picked a Pro feature up again.
        if (!proExpiredSeen)
        {
            proExpiredSeen = true; proLastTick = double.NaN;
            Pro.FlushTrial();
            // proExpiredSeen stays set even when nothing needs reverting, so later ticks go to the
            // silent branch.
            if (!All.Any(l => l.UsingPro || l.ProLeftover)) return;
            foreach (var l in All.ToList()) l.BackToFree(true);
        }
        else
            foreach (var l in All.Where(l => l.ProLeftover).ToList()) l.BackToFree(false);
    }

    // 试用用完：把 Pro 功能都撤回免费状态
    void BackToFree(bool notify)
    {
        var p = Player;
        if (p.Playing && !p.IdlePaused && p.CurrentReactive is { } cur && Pro.Locked(cur))
        {
            string want = Settings.String(P + "lastFree") ?? "环绕·光谱";
            var free = Reactives.FirstOrDefault(x => x.Name == want && !Pro.Locked(x)) ?? Reactives.FirstOrDefault(x => x.Name == "环绕·光谱");
            if (free != null) Play(free);
        }
        if (p.OverlayOnly) p.OverlayOnly = false;
        if (p.CurrentOverlay != null) SetOverlay(null);
        if (Transform.FlipH || Transform.FlipV || Transform.Reverse) SetTransform(new Transform(false, false, false));
        if (BgPro && Player.CurrentReactive is { } r)
        {
            var (on, hex, lv, _) = BaseBgCfg(r.Name);
            // Music effects keep their background but lose the saturation; dim-base non-music
            // effects lose the background entirely.
            SetMusBg(r.Music && on, hex, lv, 1);
            LookChanged?.Invoke();
        }
        // Only the first revert raises TrialEnded; repeat reverts only refresh through Changed.
        if (notify) TrialEnded?.Invoke(); else Changed?.Invoke();
    }

    public IEnumerable<Lights> Others
    {
        get
        {
            var tray = TrayApp.Instance;
            // When the tray exists but has no presence set yet, the empty set means no other
            // keyboards. Without a tray, each board is asked directly.
            HashSet<Lights>? on = tray == null ? null : tray.RecentPresent ?? tray.LastPresent ?? new HashSet<Lights>();
            return All.Where(o => o != this && (on != null ? on.Contains(o) : o.Board.Present()));
        }
    }
    public string SyncToOthers()
    {
        string? last = Settings.String(P + "last");
        if (last == null || !Player.Playing) return "先播放一个灯效";
        var (ok, skipped) = (new List<string>(), new List<string>());
        foreach (var o in Others.ToList())
        {
            bool supported = o.ApplySync(last, Player.CurrentOverlay?.Name, Player.Speed,
                                          Player.Brightness, Player.OverlaySpeed, Player.OverlayGain, Transform, this);
            if (supported) { Centers.Copy(Id, o.Id); ReactiveEffect.CopyOpts(P, o.P); o.Changed?.Invoke(); }
            (supported ? ok : skipped).Add(o.Title);
        }
        if (ok.Count == 0 && skipped.Count == 0) return "没有其他已连接的设备";
        string msg = ok.Count > 0 ? "已同步到 " + string.Join("、", ok) : "";
        if (skipped.Count > 0) msg += (msg.Length > 0 ? "；" : "") + string.Join("、", skipped) + " 不支持这个灯效";
        return msg;
    }
    // 把另一位键盘的灯效状态套到自己这里（"应用到这块键盘"），让两块一样；true = 这块有这个灯效，套过来了
    public bool ApplySync(string last, string? overlay, double speed, double bright, double ovSpeed, double ovGain,
                          Transform t, Lights? from = null)
    {
        var r = last.StartsWith("反应式:") ? Reactives.FirstOrDefault(x => x.Name == last[4..]) : null;
        var e = r == null && !last.StartsWith("反应式:") ? Effects.FirstOrDefault(x => x.Name == last) : null;
        // Returns false with nothing changed when this keyboard lacks the effect.
        if (r == null && e == null) return false;
        Player.Speed = speed; Player.Brightness = bright; Player.OverlaySpeed = ovSpeed; Player.OverlayGain = ovGain;
        // In per-effect mode the shared keys are left alone; the values are written through
        // SaveFxLook after Play.
        if (UnifiedFx) { Settings.Set(P + "speed", speed); Settings.Set(P + "bright", bright); }
        Settings.Set(P + "ovSpeed", ovSpeed); Settings.Set(P + "ovGain", ovGain);
        if (t != Transform) SetTransform(t);
        SetOverlay(overlay == null ? null : Overlays.FirstOrDefault(x => x.Name == overlay));
        if (from != null) CopyLayers(from);   // 按键叠加是图层，跟着主灯效一块走
        // Cleared before Play so a music effect takes the normal path instead of replacing the
        // auto effect.
        InAutoMusic = false;
        if (r != null) Play(r); else Play(e!);
        // 各灯效单独记参数时，Play 里的 LoadFxLook 读的是目标自己那份，这里再照搬一遍来源的值并存下
        if (!UnifiedFx) { Player.Speed = speed; Player.Brightness = bright;
                          if (from != null) Player.SatOverride = from.Player.BaseSat;
                          SaveFxLook(); }
        if (from != null) CopyBg(from);   // 音乐灯效的下层底色，也跟着走
        if (from != null)                 // 音乐联动跟着主灯效走（对面正开着《自动切到音乐》才带过去）
        {
            AutoMusic = from.AutoMusic; AutoMusicFx = from.AutoMusicFx;
            AutoMusicBack = from.AutoMusicBack; AutoMusicFade = from.AutoMusicFade;
            // Re-enter auto only when the source is in auto and resolves to the same music effect
            // here. EnterAuto then remembers the effect just played as the one to return to.
            if (from.InAutoMusic && AutoMusic && AutoFxEffect?.Name == from.autoFx?.Name) EnterAuto();
        }
        Changed?.Invoke();
        return true;
    }

    // 偏好设置里那格"跟其他键盘灯效、音乐联动、参数一样"的开关
    public static bool AutoSync { get => Settings.Bool("lights.autoSync"); set => Settings.Set("lights.autoSync", value); }
    /// <summary>feedback = 由用户亲手恢复引起:跟着开播的其他键盘也放一次恢复动画。</summary>
    public void AutoSyncEffect(bool feedback = false)
    {
        if (!AutoSync || !Player.Playing) return;
        var idle = feedback && BootAnim.StopResumeOK(false) ? Others.Where(o => !o.Player.Playing).ToList() : [];
        SyncToOthers();
        foreach (var o in idle) if (o.Player.Playing) o.Player.ShowResumed();
    }
    public void AutoSyncMusic() { if (!AutoSync) return;
        foreach (var o in Others.ToList()) { o.AutoMusic = AutoMusic; o.AutoMusicFx = AutoMusicFx;      // Others 返回的是懒序列，
                                             o.AutoMusicBack = AutoMusicBack; o.AutoMusicFade = AutoMusicFade; o.Changed?.Invoke(); } }   // 边遍历边被改掉会 InvalidOperationException
    public void AutoSyncParams() { if (!AutoSync) return;
        foreach (var o in Others.ToList())   // 见 AutoSyncMusic
        {
            o.Player.Speed = Player.Speed; o.Player.Brightness = Player.Brightness;
            o.Player.OverlaySpeed = Player.OverlaySpeed; o.Player.OverlayGain = Player.OverlayGain;
            o.Player.KeyRise = Player.KeyRise; o.Player.KeyFall = Player.KeyFall;
            Settings.Set(o.P + "keyRise", Player.KeyRise); Settings.Set(o.P + "keyFall", Player.KeyFall);
            o.Player.KeyRampOn = Player.KeyRampOn;
            Settings.Set(o.P + "keyRampOn", Player.KeyRampOn);
            // Passes the source's stored color so the target keeps the same pick even while
            // coloring is off.
            o.SetOverlayColor(Player.OverlayColor != null, Settings.String(P + "ovColor"));   // 叠加颜色(开关+选色)
            o.CopyLayers(this);
            o.CopyBg(this);
            if (!UnifiedFx) { o.Player.SatOverride = Player.BaseSat;
                              o.SaveFxLook(); }
            Centers.Copy(Id, o.Id);
            if (UnifiedFx) { Settings.Set(o.P + "speed", Player.Speed); Settings.Set(o.P + "bright", Player.Brightness); }
            Settings.Set(o.P + "ovSpeed", Player.OverlaySpeed); Settings.Set(o.P + "ovGain", Player.OverlayGain);
            if (o.Transform != Transform) o.SetTransform(Transform);        // 翻转 / 颠倒
            if (o.Player.CurrentOverlay?.Name != Player.CurrentOverlay?.Name)   // 叠加
                o.SetOverlay(Player.CurrentOverlay == null ? null : o.Overlays.FirstOrDefault(x => x.Name == Player.CurrentOverlay.Name));
            o.Changed?.Invoke();
        } }

    void CopyLayers(Lights src)
    {
        // Layer keys are copied only when the source has stored them. That keeps the target's key
        // unset, which the first-time seeding in SetOvFollow / SetMusFollow relies on.
        Player.OvFollow = src.Player.OvFollow; Player.OvSat = src.Player.OvSat;
        Player.MusFollow = src.Player.MusFollow; Player.MusBright = src.Player.MusBright; Player.MusSat = src.Player.MusSat;
        Player.OvExclusive = src.Player.OvExclusive; Settings.Set(P + "ovExclusive", src.Player.OvExclusive);
        foreach (string k in new[] { "ovFollow", "musFollow" })
            if (Settings.Has(src.P + k)) Settings.Set(P + k, Settings.Bool(src.P + k, true));
        foreach (string k in new[] { "ovSat", "musBright", "musSat" })
            if (Settings.Has(src.P + k)) Settings.Set(P + k, Settings.Double(src.P + k, 1));
        LookChanged?.Invoke();
    }

    // 音乐灯效的下层底色和「自动随灯效」那格，跟按键叠加一样是图层，跟着主灯效一块走
    void CopyBg(Lights src)
    {
        var (on, hex, lv, sat) = src.BaseBgCfg(src.BaseName);
        SetMusBg(on, hex, lv, sat);
        var (aon, ahex, alv) = src.AutoBgCfg();
        SetAutoBg(aon, ahex, alv);
    }

    public void SetEffectOpt(string k, string v)           // 改了灯效的参数 → 存盘；开着 AutoSync 的话镜像给其他键盘
    {
        ReactiveEffect.SetOpt(k, v, P);
        if (!AutoSync) return;
        foreach (var o in Others.ToList()) { ReactiveEffect.SetOpt(k, v, o.P); o.Changed?.Invoke(); }
    }

    public void AutoSyncStop()
    {
        if (!AutoSync) return;
        foreach (var o in Others.ToList())
            if (o.Player.Playing) { o.Stop(); o.Changed?.Invoke(); }
    }

    public void SetOvFollow(bool on) { Player.OvFollow = on; Settings.Set(P + "ovFollow", on);
        // The first switch-off seeds gain from the current brightness, clamped to 0.2..1.5.
        // Brightness 2 gives gain 1.5, and 0.1 gives 0.2.
        if (!on && !Settings.Has(P + "ovGain") && !Settings.Has(P + "ovSat")) {   // 首次关：从当前亮度 / 饱和度起步
            Player.OverlayGain = Math.Clamp(Player.Brightness, 0.2, 1.5); Player.OvSat = Player.BaseSat;
            Settings.Set(P + "ovGain", Player.OverlayGain); Settings.Set(P + "ovSat", Player.OvSat); } }
    public void SetMusFollow(bool on) { Player.MusFollow = on; Settings.Set(P + "musFollow", on);
        if (!on && !Settings.Has(P + "musBright") && !Settings.Has(P + "musSat")) {
            Player.MusBright = Player.Brightness; Player.MusSat = Player.BaseSat;
            Settings.Set(P + "musBright", Player.MusBright); Settings.Set(P + "musSat", Player.MusSat); } }

    // 开/关叠加上色 + 选色（颜色要写进存档）
    public void SetOverlayColor(bool on, string? hex)
    {
        Settings.Set(P + "ovColorOn", on);
        if (hex != null) Settings.Set(P + "ovColor", hex);
        Player.OverlayColor = on ? HexRgb(Settings.String(P + "ovColor") ?? "#FF3CAC") : null;
    }

    public static RGB HexRgb(string hex)   // "#RRGGBB" → RGB；设置窗 / 菜单 共用
    {
        // Convert.ToInt32 throws FormatException on non-hex text. "#804020" gives 0x804020, which
        // maps to about (0.502, 0.251, 0.125).
        int v = Convert.ToInt32(hex.TrimStart('#'), 16);
        return new RGB(((v >> 16) & 0xFF) / 255.0, ((v >> 8) & 0xFF) / 255.0, (v & 0xFF) / 255.0);
    }

    /// <summary>全局：开 = 所有灯效共用一份速度/亮度；关 = 每个灯效各记各的。</summary>
    public static bool UnifiedFx { get => Settings.Bool("lights.fxUnified"); set => Settings.Set("lights.fxUnified", value); }
    public event Action? LookChanged;                            // 外观(速度/亮度/饱和度/底色)被动变了，让开着的窗口把滑块归位
    /// <summary>
    /// Reactive variants of one family share a key, so the look is remembered per family, not per
    /// variant.
    /// </summary>
    string FxKey(string name) { var fam = ReactiveEffect.Family(name); return P + "fx." + (fam?.Item1 ?? name) + "."; }   // 反应式按系列记忆
    /// <summary>记住当前灯效的速度/亮度/饱和度（只在各灯效单独记参数时）。</summary>
    public void SaveFxLook()
    {
        string? name = Player.CurrentName; if (UnifiedFx || name == null) return;
        string k = FxKey(name);
        Settings.Set(k + "speed", Player.Speed); Settings.Set(k + "bright", Player.Brightness);
        Settings.Set(k + "sat", Player.BaseSat);
    }

    void LoadFxLook(string name)
    {
        ApplyBaseBg(name);                                          // 底色是这个灯效自己的
        // In unified mode the per-effect saturation override is dropped, so the shared saturation
        // applies.
        if (UnifiedFx) { if (Player.SatOverride != null) Player.SatOverride = null; return; }
        string k = FxKey(name);
        // Falls back to the shared value, then to 1, when this effect has no stored look.
        Player.Speed = Settings.Double(k + "speed", Settings.Double(P + "speed", 1));
        Player.Brightness = Settings.Double(k + "bright", Settings.Double(P + "bright", 1));
        Player.SatOverride = Math.Clamp(Settings.Double(k + "sat", LightPlayer.Saturation), 0, 1);
        LookChanged?.Invoke();
    }

    public void SetSpeed(double v)
    {
        Player.Speed = v;
        if (UnifiedFx) Settings.Set(P + "speed", v);
        SaveFxLook();
    }
    public void SetBright(double v) { Player.Brightness = v; if (UnifiedFx) Settings.Set(P + "bright", v); SaveFxLook(); }
    public void SetUnifiedFx(bool on)
    {
        // Must run before UnifiedFx flips, because BaseBgCfg reads the per-effect values only
        // while not unified.
        if (on) foreach (var o in All) o.KeepBaseBgAsShared();
        UnifiedFx = on;
        foreach (var o in All)
        {
            if (on) { Settings.Set(o.P + "speed", o.Player.Speed); Settings.Set(o.P + "bright", o.Player.Brightness);
                      // Only the calling keyboard's saturation becomes the shared one; the others
                      // just drop their override.
                      if (o == this) LightPlayer.Saturation = o.Player.BaseSat; o.Player.SatOverride = null; }
            else { o.Player.SatOverride = LightPlayer.Saturation; o.SaveFxLook(); }
            o.LookChanged?.Invoke();
        }
    }

    /// <summary>调色强度(饱和度)：各灯效单独记参数时只改在放的这个灯效，否则改共用那一档。0 = 灰 → 1 = 原本颜色。</summary>
    public void SetBaseSat(double v, object? src)
    {
        if (!UnifiedFx) { Player.SatOverride = Math.Clamp(v, 0, 1); SaveFxLook(); return; }
        LightPlayer.SetSaturation(v, src);
    }

    /// <summary>删掉所有键盘按灯效记的速度 / 亮度 / 饱和度 / 底色，回到共用模式。</summary>
    static void ClearFxLooks()
    {
        var prefixes = All.Select(l => l.P + "fx.").ToList();
        // Removes only look and background keys under each keyboard's "fx." prefix; other keys
        // there are kept.
        Settings.RemoveWhere(k => prefixes.Any(k.StartsWith) && (k.EndsWith(".speed") || k.EndsWith(".bright") || k.EndsWith(".sat")
                                  || k.EndsWith(".bgOn") || k.EndsWith(".bgColor") || k.EndsWith(".bgLevel") || k.EndsWith(".bgSat")));
        UnifiedFx = true;
        foreach (var o in All) { o.Player.SatOverride = null; o.ApplyBaseBg(o.Player.CurrentName); o.LookChanged?.Invoke(); }   // 按当前灯效重新铺底色
    }

    // —— 下层底色

    static double BgLevel(double v) => Math.Clamp(Math.Round(v * 20) / 20, 0.05, 1);   // 5% 一档，最低 5%
    /// <summary>
    /// Accepts only "#RRGGBB" and returns it uppercased. Anything else gives null, so callers fall
    /// back to another color.
    /// </summary>
    static string? BgHex(string? h) => h != null && System.Text.RegularExpressions.Regex.IsMatch(h, "^#[0-9A-Fa-f]{6}$") ? h.ToUpperInvariant() : null;
    /// <summary>
    /// Same 5% steps as the level, but 0 is allowed.
    /// </summary>
    static double BgSat(double v) => Math.Clamp(Math.Round(v * 20) / 20, 0, 1);   // 档位同亮度(20 档)
    /// <summary>音乐灯效的下层底色（开/色/强度/饱和度）：各灯效单独记参数时按灯效读，没记过就用共用那份。</summary>
    public (bool On, string Color, double Level, double Sat) BaseBgCfg(string? name)
    {
        bool o = Settings.Bool(P + "musBgOn"); string h = BgHex(Settings.String(P + "musBgColor")) ?? BgDefColor;
        double l = Settings.Double(P + "musBgLevel", BgDefLevel), s = Settings.Double(P + "musBgSat", 1);
        // Each per-effect field overrides the shared one on its own; a missing field keeps the
        // shared value.
        if (!UnifiedFx && name != null) { string k = FxKey(name);
            o = Settings.Bool(k + "bgOn", o); h = BgHex(Settings.String(k + "bgColor")) ?? h;
            l = Settings.Double(k + "bgLevel", l); s = Settings.Double(k + "bgSat", s); }
        return (o, h, BgLevel(l), BgSat(s)); }
    /// <summary>底层颜色：按饱和度往灰里抠，再按强度缩放</summary>
    static RGB BgRgb(string hex, double level, double sat = 1)
    {
        // With color (1, 0.5, 0) and sat 0.5, gray is 1 and the mix is (1, 0.75, 0.5). Level 0.3
        // then scales it to (0.3, 0.225, 0.15).
        var c = HexRgb(hex); double s = Math.Clamp(sat, 0, 1), gray = Math.Max(c.R, Math.Max(c.G, c.B));   // 按 Max 抠灰：不会比选色更暗
        return new RGB(gray - (gray - c.R) * s, gray - (gray - c.G) * s, gray - (gray - c.B) * s).Scale(Math.Clamp(level, 0, 1));
    }
    /// <summary>「自动随灯效」那档的开关 / 色 / 强度</summary>
    public (bool On, string Color, double Level) AutoBgCfg() =>
        (Settings.Bool(P + "autoBgOn"), BgHex(Settings.String(P + "autoBgColor")) ?? BgDefColor,
         BgLevel(Settings.Double(P + "autoBgLevel", BgDefLevel)));
    /// <summary>底色对应的灯效：自动任务下是切过来之前的那个，否则 Player 的</summary>
    public string? BaseName => InAutoMusic ? (autoPrevR != null && ReactiveEffect.DimBase(autoPrevR) ? autoPrevR.Name : null)
                                            : Player.CurrentName;
    /// <summary>窗口该不该现在显示底色编辑</summary>
    public bool BaseBgShown => InAutoMusic ? BaseName != null
                              : (Player.Playing && Player.CurrentReactive is { } r && (r.Music || ReactiveEffect.DimBase(r)));
    void ApplyBaseBg(string? name)
    {
        var (on, hex, lv, sat) = BaseBgCfg(name);
        // Background saturation is applied only when Pro.BgOK; otherwise the full color is used.
        Player.BaseBg = on ? BgRgb(hex, lv, Pro.BgOK ? sat : 1) : null;
    }
    /// <summary>把当前显示的底色写进共用那份。</summary>
    void KeepBaseBgAsShared()
    {
        var (on, hex, lv, sat) = BaseBgCfg(BaseName);
        Settings.Set(P + "musBgOn", on); Settings.Set(P + "musBgColor", hex); Settings.Set(P + "musBgLevel", lv); Settings.Set(P + "musBgSat", sat);
    }
    /// <summary>存音乐灯效底色并立刻生效：开/关, 色, 强度(0~1), 颜色饱和度(0 = 灰 · 1 = 原本颜色)。
    /// 共用模式写共用那份，否则写当前灯效那份。</summary>
    public void SetMusBg(bool on, string? hex, double level, double sat = 1)
    {
        // An invalid hex keeps the color currently in effect for this base.
        string? cur = BaseName; hex = BgHex(hex) ?? BaseBgCfg(cur).Color; level = BgLevel(level); sat = BgSat(sat);
        string pre = !UnifiedFx && cur != null ? FxKey(cur) + "bg" : P + "musBg";
        Settings.Set(pre + "On", on); Settings.Set(pre + "Color", hex);
        Settings.Set(pre + "Level", level); Settings.Set(pre + "Sat", sat);
        ApplyBaseBg(cur);
    }
    public void SetAutoBg(bool on, string? hex, double level)   // 「自动随灯效」那格
    {
        hex = BgHex(hex) ?? AutoBgCfg().Color; level = BgLevel(level);
        Settings.Set(P + "autoBgOn", on); Settings.Set(P + "autoBgColor", hex); Settings.Set(P + "autoBgLevel", level);
        Player.AutoBg = on ? HexRgb(hex).Scale(level) : null;
    }

    /// <summary>重置所有设置到默认状态。</summary>
    public void ResetAll()
    {
        // Runs first because it sets UnifiedFx, so the SetMusBg below writes the shared background
        // keys.
        ClearFxLooks();
        Player.OvFollow = true; Player.OvSat = 1; Player.MusFollow = true; Player.MusBright = 1; Player.MusSat = 1;
        Player.OvExclusive = false;
        Settings.Set(P + "ovExclusive", false); Settings.Set(P + "ovFollow", true); Settings.Set(P + "ovSat", 1d);
        Settings.Set(P + "musFollow", true); Settings.Set(P + "musBright", 1d); Settings.Set(P + "musSat", 1d);
        SetOverlayColor(false, null);
        SetMusBg(false, null, BgDefLevel, 1);                                // 音乐灯效的下层底色
        SetAutoBg(false, null, BgDefLevel);                                  // 「自动随灯效」那格
        Player.Speed = Player.Brightness = Player.OverlaySpeed = Player.OverlayGain = 1;
        if (Math.Abs(LightPlayer.Saturation - 1) > 0.001) LightPlayer.SetSaturation(1, null);
        Player.KeyRampOn = false; Player.KeyRise = 0.1; Player.KeyFall = 0.6;   // 按键叠加渐现：总开关 + 各档回默认(关)
        foreach (var (k, v) in new (string, double)[] { ("speed", 1), ("bright", 1), ("ovSpeed", 1), ("ovGain", 1),
                                                        ("keyRise", 0.1), ("keyFall", 0.6) }) Settings.Set(P + k, v);   // 落盘，免得重启后又从老值读回来
        Settings.Set(P + "keyRampOn", false);
        MusicEase.Strength = 0; MusicEase.Reload();
        Centers.ResetAll(Id);                            // 回到默认按键显示
        if (Transform.FlipH || Transform.FlipV || Transform.Reverse) SetTransform(default);
        Player.OverlayOnly = false; SetOverlay(null);
        Changed?.Invoke();
    }

    public void SetTransform(Transform t)
    {
        Transform = t; t.Save(P);
        // Rescans so thumbnails are redrawn with the new transform.
        Player.Retransform(t); Scan();      // 缩略图得跟着翻
    }

    public void Scan() => Scan(notify: true);
    void Scan(bool notify)
    {
        // Files whose names start with "_" are skipped. Order is by file name, case-insensitive in
        // the current culture.
        static IEnumerable<string> List(string dir) => (Directory.Exists(dir) ? Directory.GetFiles(dir) : Array.Empty<string>())
            .Where(f => (f.EndsWith(".gif", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) && !Path.GetFileName(f).StartsWith("_"))
            .OrderBy(f => Path.GetFileName(f), StringComparer.CurrentCultureIgnoreCase);
        // Failing to create the folder is ignored; List then yields nothing for it.
        try { Directory.CreateDirectory(Folder); } catch { }
        var builtin = List(BuiltinDir()).Select(GifEffect.Load).Where(e => e != null).Select(e => { e!.Builtin = true; return e; }).ToList();
        // Built-ins come first, and a user file whose name matches a built-in is dropped.
        var names = builtin.Select(e => e.Name).ToHashSet();
        effects = builtin.Concat(List(Folder).Select(GifEffect.Load).Where(e => e != null && !names.Contains(e!.Name))).ToList()!;
        // 缩略图颜色放后台算，算完再通知窗口
        var snap = effects; var t = Transform;
        Task.Run(() => {
            // Only the first sampled frame is used for the thumbnail and its colors.
            foreach (var e in snap) { var frames = e.Sample(t, Keys, true); if (frames.Count > 0) { e.ThumbColors = frames[0]; e.Thumb = KeyMap.Thumbnail(frames[0], Keys, 110, 40); } }
            Changed?.Invoke();
        });
        if (notify) Changed?.Invoke();
    }

    public void ResumeLast()        // 启动时从上次停下的那个继续放
    {
        if (Id != "zuohe-zh980-sonix" && !Settings.Bool(P + "stopped")) Resume(); }    // 这块键盘硬件上有灯效：开 APP 不碰它
    /// <summary>这块上次放的灯效名(去掉反应式前缀)</summary>
    public string? LastName => Settings.String(P + "last")?.Replace("反应式:", "");
    /// <summary>feedback = 用户亲手点的:开着「恢复时放动画」就在键盘上放一次。</summary>
    public void Resume(bool feedback = false)
    {
        if (Player.Playing) return;                       // 已经在放就不打断
        if (feedback && BootAnim.StopResumeOK(false)) Player.ShowResumed();
        Settings.Set(P + "stopped", false);
        string? last = Settings.String(P + "last");
        if (last == null) return;
        // A renamed effect's new name is written back, so later starts use it directly.
        if (last.StartsWith("反应式:")) { var nk = ReactiveEffect.Renamed; if (nk.TryGetValue(last[4..], out var n)) { last = "反应式:" + n; Remember(last); } }   // 旧名自动更过来
        var r = Reactives.FirstOrDefault(x => "反应式:" + x.Name == last);
        if (!Pro.Unlocked && Pro.TrialLeft <= 0 && r != null && Pro.Locked(r))   // 试用时间用完了——回到「上次的免费灯效」
            r = Reactives.FirstOrDefault(x => x.Name == (Settings.String(P + "lastFree") ?? "环绕·光谱"))
                ?? Reactives.FirstOrDefault(x => x.Name == "环绕·光谱");
        if (r != null) { Player.Play(r, 0); return; }
        var e = Effects.FirstOrDefault(x => x.Name == last);
        if (e != null) Player.Play(e, Transform, 0);
    }
    public bool Play(ReactiveEffect r)
    {
        // Pro effects play while trial time remains; the meter then charges for them.
        if (Pro.Locked(r) && Pro.TrialLeft <= 0) return false;            // Pro 灯效，不是 Pro 又没试用时间：拒绝
        // A music pick during auto replaces the auto effect and mirrors it, without leaving auto
        // mode.
        if (InAutoMusic && r.Music) {
            // 自动任务下选音乐灯效：改的是自动切过去的那个，不退出自动模式
            AutoMusicFx = r.Name; autoFx = r; Player.Play(r, 0);
            var f = ReactiveEffect.Family(r.Name); if (f != null) Settings.Set(P + "palette." + f.Value.Item1, r.Name);
            AutoSyncMusic(); return true; }
        // Only unlocked effects are recorded as the fallback used when the trial ends.
        if (!Pro.Locked(r)) Settings.Set(P + "lastFree", r.Name);
        Player.Play(r, 0); Remember("反应式:" + r.Name);
        var f2 = ReactiveEffect.Family(r.Name);                            // 每个系列各记一份「上次用的变种」
        if (f2 != null) Settings.Set(P + "palette." + f2.Value.Item1, r.Name);
        return true;
    }

    // 某个系列该用哪一款：正在放的同系列 → 上次选的 → 分组里排最前的 → 第一款
    public string? ChosenVariant(string prefix) {
        string? cur = Player.CurrentReactive?.Name;
        if (cur != null && ReactiveEffect.Family(cur)?.Item1 == prefix) return cur;
        var names = ReactiveEffect.Variants(prefix).Select(x => x.Name).ToList();
        var last = Settings.String(P + "palette." + prefix);
        if (last != null && names.Contains(last)) return last;
        return ReactiveEffect.AmbientGroups.SelectMany(g => g.Item2).FirstOrDefault(n => ReactiveEffect.Family(n)?.Item1 == prefix)
               ?? names.FirstOrDefault(); }
    public bool Play(GifEffect e)
    {
        Player.Play(e, Transform, 0); Remember(e.Name); return true;
    }
    void Remember(string last) { Settings.Set(P + "last", last); Settings.Set(P + "stopped", false); }
    /// <summary>feedback = 用户亲手点的:开着「停止时放动画」就先放完收尾动画再停。</summary>
    public void Stop(bool feedback = false) { if (feedback && BootAnim.StopResumeOK(true)) Player.StopWithFarewell(); else Player.Stop(); Settings.Set(P + "stopped", true); }
    public void SetOverlay(ReactiveEffect? r) { Player.SetOverlay(r); Settings.Set(P + "overlay", r?.Name); }

    public string Folder
    {
        get => Settings.String(P + "folder") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Peldera", "GIF");
        set { Settings.Set(P + "folder", value); Scan(); }
    }

    static string? builtinDir;
    /// <summary>内置灯效放在 AppData（免管理员）：把嵌入资源里的文件拷过去，大小一样就不拷。</summary>
    static string BuiltinDir()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera", "gifs");
        // The cached path is reused only while the folder still exists; otherwise resources are
        // extracted again.
        if (builtinDir != null && Directory.Exists(dir)) return dir;
        builtinDir = dir;
        try { Directory.CreateDirectory(dir);
            var asm = typeof(Lights).Assembly;
            foreach (var res in asm.GetManifestResourceNames().Where(n => n.StartsWith("gifs.")))
            { string dest = Path.Combine(dir, res[5..]);
              using var src = asm.GetManifestResourceStream(res);
              // Only the length is compared; files with a matching length are not rewritten.
              if (src == null ||
                    (File.Exists(dest) && new FileInfo(dest).Length == src.Length))
                  continue;
              using var fs = File.Create(dest); src.CopyTo(fs); } }
        catch { }
        return dir;
    }

    // —— 预设
    public string? PresetResolve(string kind, string name)
    {
        if (kind == "custom") return CustomFxStore.Def(name) == null ? null : "custom";
        // An empty kind tries reactive effects before GIFs.
        if ((kind is "" or "reactive") && Reactives.Any(x => x.Name == name)) return "reactive";
        if ((kind is "" or "gif") && Effects.Any(x => x.Name == name)) return "gif";
        return null;
    }
    public bool OverlayKnown(string name) => Overlays.Any(x => x.Name == name);

    SortedDictionary<string, string> PresetOpts(string name)
    {
        var opts = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Option keys are stored without their "lights." prefix.
        foreach (var opt in ReactiveEffect.OptsFor(name)) opts[opt.Key["lights.".Length..]] = ReactiveEffect.OptValue(opt, P);
        return opts;
    }

    public PelderaPreset? CapturePreset(string name)
    {
        string? last = Settings.String(P + "last");
        if (last == null) return null;
        bool reactive = last.StartsWith("反应式:");
        string n = reactive ? last[4..] : last;
        string kind = reactive ? "reactive" : "gif";
        if (PresetResolve(kind, n) == null) return null;
        var preset = new PelderaPreset { Name = name, Created = PresetCodec.NowIso() };
        var b = preset.Base;
        b.Kind = kind; b.Effect = n;
        string? custom = CustomFxStore.DisplayName(n);
        // A custom effect is stored by its display name, with a cloned definition so the preset
        // can reinstall it.
        if (custom != null && CustomFxStore.Def(custom) is { } def) { b.Kind = "custom"; b.Effect = custom; preset.Custom = def.Clone(); }
        // Live values are used only when this effect is playing outside auto. In auto, the player
        // holds the music effect's values.
        if (Player.CurrentName == n && !InAutoMusic) { b.Speed = Player.Speed; b.Brightness = Player.Brightness; b.Saturation = Player.BaseSat; }
        else
        {
            string k = FxKey(n);
            b.Speed = UnifiedFx ? Settings.Double(P + "speed", 1) : Settings.Double(k + "speed", Settings.Double(P + "speed", 1));
            b.Brightness = UnifiedFx ? Settings.Double(P + "bright", 1) : Settings.Double(k + "bright", Settings.Double(P + "bright", 1));
            b.Saturation = UnifiedFx ? LightPlayer.Saturation : Settings.Double(k + "sat", LightPlayer.Saturation);
        }
        b.FlipH = Transform.FlipH; b.FlipV = Transform.FlipV; b.Reverse = Transform.Reverse;
        if (ReactiveEffect.CustomColorKeys.ContainsKey(n)) b.Color = ReactiveEffect.CustomHex(n);
        if (reactive && Reactives.FirstOrDefault(x => x.Name == n) is { } r && (r.Music || ReactiveEffect.DimBase(r)))
        {
            var (on, hex, lv, sat) = BaseBgCfg(n);
            b.MusicBg = new PelderaPreset.MusicBgCfg { On = on, Color = PresetCodec.NormHex(hex) ?? BgDefColor, Level = lv, Sat = sat };
        }
        if (reactive) b.Opts = PresetOpts(n);
        preset.Overlay = PresetOverlay();
        return preset;
    }

    PelderaPreset.OverlayLayer PresetOverlay()
    {
        var o = new PelderaPreset.OverlayLayer
        {
            Effect = Player.CurrentOverlay?.Name, Speed = Player.OverlaySpeed, FollowBase = Player.OvFollow,
            Brightness = Player.OverlayGain, Saturation = Player.OvSat, ColorOn = Player.OverlayColor != null,
            Color = PresetCodec.NormHex(Settings.String(P + "ovColor")) ?? "#FF3CAC",
            KeyRamp = Player.KeyRampOn, Rise = Player.KeyRise, Fall = Player.KeyFall, Exclusive = Player.OvExclusive,
        };
        if (o.Effect != null) o.Opts = PresetOpts(o.Effect);
        return o;
    }

    public string? SaveCustomAsPreset(string cn)
    {
        var def = CustomFxStore.Def(cn);
        if (def == null) return null;
        var p = CapturePreset(cn);
        if (p == null || p.Base.Kind != "custom" || p.Base.Effect != cn)
            p = new PelderaPreset { Base = new PelderaPreset.BaseLayer { Kind = "custom", Effect = cn, Saturation = LightPlayer.Saturation }, Overlay = PresetOverlay() };
        p.Created = PresetCodec.NowIso();
        p.Custom = def.Clone();
        p.Name = PresetCodec.UniqueName(cn, PresetStore.Names);
        PresetStore.Add(new[] { p });
        return p.Name;
    }

    /// <summary>套用预设；返回 null = 成功，否则是错误提示。locked = 因为试用用完没套上的那项。</summary>
    public string? ApplyPreset(PelderaPreset p, out string? locked, bool auto = false)
    {
        locked = null;
        var b = p.Base; var o = p.Overlay;
        string n = b.Effect;
        string kind = b.Kind;
        void ApplyOpts(string name, SortedDictionary<string, string> opts)
        {
            foreach (var opt in ReactiveEffect.OptsFor(name))
                if (opts.TryGetValue(opt.Key["lights.".Length..], out var val)) SetEffectOpt(opt.Key, val);
        }
        if (kind == "custom")
        {
            // The definition from the preset is installed only when no custom effect with this
            // name exists.
            if (CustomFxStore.Def(n) == null && p.Custom != null) n = CustomFxStore.Install(p.Custom);
            if (CustomFxStore.Def(n) == null) return "没有分区灯效「" + n + "」";
            kind = "reactive"; n = "我的:" + n;
        }
        string? res = PresetResolve(kind, n);
        if (res == null) return "这块键盘没有灯效「" + n + "」";
        // First cannot fail here, since PresetResolve just found the name.
        var r = res == "reactive" ? Reactives.First(x => x.Name == n) : null;
        if (r != null && Pro.Locked(r) && Pro.TrialLeft <= 0)
        {
            locked = ReactiveEffect.Family(r.Name)?.Item2 ?? r.Name;
            return "「" + n + "」是 Pro 灯效，今天的试用时间用完了";
        }
        // Base options are skipped for custom effects, because their kind was rewritten to
        // reactive above.
        if (r != null && kind == b.Kind) ApplyOpts(n, b.Opts);
        if (o.Effect != null) ApplyOpts(o.Effect, o.Opts);
        if (b.Color != null && ReactiveEffect.CustomColorKeys.ContainsKey(n)) ReactiveEffect.SetCustomColor(n, b.Color);
        var t = new Transform(b.FlipH, b.FlipV, b.Reverse);
        // Flips are dropped once the trial is used up; the rest of the preset still applies.
        if ((t.FlipH || t.FlipV || t.Reverse) && !Pro.Unlocked && Pro.TrialLeft <= 0) t = new Transform(false, false, false);
        if (t != Transform) SetTransform(t);
        if (UnifiedFx)
        {
            Player.Speed = b.Speed; Player.Brightness = b.Brightness;
            Settings.Set(P + "speed", b.Speed); Settings.Set(P + "bright", b.Brightness);
            LightPlayer.SetSaturation(b.Saturation, null);
        }
        else
        {
            // Per-effect values are stored before Play so the LoadFxLook it calls picks them up.
            string k = FxKey(n);
            Settings.Set(k + "speed", b.Speed); Settings.Set(k + "bright", b.Brightness); Settings.Set(k + "sat", b.Saturation);
        }
        if (!auto) InAutoMusic = false;
        if (r != null) Play(r); else Play(Effects.First(x => x.Name == n));
        var bg = b.MusicBg;
        if (bg != null && r != null && (r.Music || ReactiveEffect.DimBase(r)))
        {
            // Without Pro.BgOK, only a music effect gets the background, and its saturation is
            // forced to 1.
            if (Pro.BgOK) SetMusBg(bg.On, bg.Color, bg.Level, bg.Sat);
            else if (r.Music) SetMusBg(bg.On, bg.Color, bg.Level, 1);
        }
        Player.OverlaySpeed = o.Speed; Player.OverlayGain = o.Brightness;
        Player.OvFollow = o.FollowBase; Player.OvSat = o.Saturation;
        Player.KeyRampOn = o.KeyRamp; Player.KeyRise = o.Rise; Player.KeyFall = o.Fall;
        Player.OvExclusive = o.Exclusive;
        foreach (var (k, v) in new (string, double)[] { ("ovSpeed", o.Speed), ("ovGain", o.Brightness), ("ovSat", o.Saturation),
                                                        ("keyRise", o.Rise), ("keyFall", o.Fall) }) Settings.Set(P + k, v);
        foreach (var (k, v) in new (string, bool)[] { ("ovFollow", o.FollowBase), ("keyRampOn", o.KeyRamp), ("ovExclusive", o.Exclusive) })
            Settings.Set(P + k, v);
        SetOverlayColor(o.ColorOn, o.Color);
        var ov = o.Effect == null ? null : Overlays.FirstOrDefault(x => x.Name == o.Effect);
        // The overlay is dropped when the trial is over, and reported as locked unless the base
        // already was.
        if (ov != null && !Pro.Unlocked && Pro.TrialLeft <= 0) { ov = null; locked ??= "按键叠加"; }
        SetOverlay(ov);
        LookChanged?.Invoke();
        Changed?.Invoke();
        return null;
    }

    public string MenuStatus => Player.CurrentName != null && Player.Playing
        ? (Player.IdlePaused ? "暂停(让键盘休眠)" : Player.CurrentName)
        : "板载灯效";
}
