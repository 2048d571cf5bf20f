/*
 * Runs one background thread per keyboard that turns the current effect into RGB frames and pushes
 * them through the board's IFrameLink. Play and the other controls only change fields under lk,
 * then start the thread (Ensure) or wake it (Kick). Loop reads those fields on each pass, decides
 * whether to idle, builds the frame in Compose and sends it. Sending happens under sendLk, which
 * Hold also takes, so another feature can wait out the frame in flight and then block further
 * sends. Where both locks are taken, sendLk comes first.
 */
using System.Diagnostics;

namespace DeviceBattery;

/// <summary>
/// 一块键盘的灯效播放器:后台线程按帧渲染当前灯效(反应式或动图)、按键叠加、底色、亮度 / 饱和度,
/// 经键盘的 IFrameLink 推出去。闲置暂停、闲置时钟、别处借用灯光口(Hold)、切换过渡和帧率统计也在这里。
/// </summary>
internal sealed class LightPlayer
{
    // —— 所有键盘共用、存档的开关
    public static bool Smooth { get => Settings.Bool("lights.smooth", false); set => Settings.Set("lights.smooth", value); }
    public static bool OsdOn { get => Settings.Bool("lights.osdOn", true); set => Settings.Set("lights.osdOn", value); }
    public static int OsdColor { get => Settings.Int("lights.osdColor", 0x28FF5A); set => Settings.Set("lights.osdColor", value); }
    /// <summary>共用的饱和度(0 = 灰 · 1 = 原本颜色);各灯效单独记时由 SatOverride 盖过。</summary>
    public static double Saturation { get => Settings.Double("lights.sat", 1); set => Settings.Set("lights.sat", Math.Clamp(value, 0, 1)); }
    /// <summary>共用饱和度改了;参数是改它的一方(窗口据此不回显自己的改动)。</summary>
    public static event Action<object?>? SaturationChanged;
    /// <summary>
    /// Stores the value first and then raises the event with the caller as source, so listeners
    /// already read the new value.
    /// </summary>
    public static void SetSaturation(double v, object? src) { Saturation = v; SaturationChanged?.Invoke(src); }

    public static string IdleKey(string id) => "lights." + id + ".idleMin";
    /// <summary>多少分钟没按键就停发(让键盘休眠);0 = 从不。</summary>
    public static double IdleMinutes(string id) => Settings.Double(IdleKey(id), 2);
    static string IdleClockKey(string id) => "lights." + id + ".idleClock";
    /// <summary>多少分钟没按键就显示时钟;0 = 关。</summary>
    public static int IdleClockMinutes(string id) => KeyboardClock.ValidMinutes(Settings.Double(IdleClockKey(id), 0));
    public static void SetIdleClockMinutes(string id, double minutes) => Settings.Set(IdleClockKey(id), KeyboardClock.ValidMinutes(minutes));

    public readonly Board Board;
    Transform transform;
    /// <summary>
    /// lk guards the effect, transition, link and thread fields. sendLk is held for the whole of
    /// each Send, so that Hold and Stop never interleave with a frame going out.
    /// </summary>
    readonly object lk = new(), sendLk = new();
    /// <summary>
    /// Auto-reset, so one Set releases a single wait in Loop. Every control change calls Kick so
    /// that it shows up without waiting for the frame gap.
    /// </summary>
    readonly AutoResetEvent kick = new(false);
    IFrameLink? link;
    FrameStats? stats;
    Thread? thread;
    ReactiveEffect? fx;                       // 实际在渲染的:反应式本身,或动图包成的反应式
    byte[]? trFrom; double trAt, trSecs;      // 切换过渡:旧画面、开始时刻、时长
    /// <summary>
    /// fadeAt set to NaN means no fade is running and ShownBright returns bright as it is.
    /// </summary>
    double fadeFrom, fadeAt = double.NaN;     // FadeBrightness 的起点
    byte[]? ramp; double rampAt;              // 按键叠加的起落缓动
    double osdLevel, osdUntil;
    /// <summary>
    /// Counts frames rendered but not sent while held. Hold resets it, and Unhold returns it and
    /// sets it back to zero.
    /// </summary>
    int suppressed;
    readonly BootAnim.Tracker boot = new();  // 开机 / 插上 / 唤醒动画叠在帧上
    BootAnim.Geo? geo;
    double bright = 1;

    public LightPlayer(Board b, Transform t)
    {
        Board = b; transform = t;
        // The blend mode comes from the board's own setting and defaults to max. Blend treats any
        // unknown value as max.
        OvBlend = Settings.String(b.P + "ovBlend") ?? "max";
    }

    // —— 参数(窗口 / 热键 / 同步改)
    public double Speed { get; set; } = 1;
    /// <summary>
    /// Setting Brightness directly cancels a running fade, so the next frame jumps to the new
    /// value. FadeBrightness eases to the new value instead.
    /// </summary>
    public double Brightness { get => bright; set { bright = value; fadeAt = double.NaN; } }
    public double OverlaySpeed { get; set; } = 1;
    public double OverlayGain { get; set; } = 1;
    public RGB? OverlayColor { get; set; }
    public double KeyRise { get; set; } = 0.1;
    public double KeyFall { get; set; } = 0.6;
    public bool KeyRampOn { get; set; }
    public bool OvFollow { get; set; } = true;
    public double OvSat { get; set; } = 1;
    public bool OvExclusive { get; set; }
    /// <summary>叠加的混合方式:max / add / screen。</summary>
    public string OvBlend { get; set; }
    public bool MusFollow { get; set; } = true;
    public double MusBright { get; set; } = 1;
    public double MusSat { get; set; } = 1;
    /// <summary>音乐 / 压暗类灯效的底色;自动音乐期间用 AutoBg。</summary>
    public RGB? BaseBg { get; set; }
    public RGB? AutoBg { get; set; }
    public bool AutoMusic { get; set; }
    public double? SatOverride { get; set; }
    /// <summary>
    /// A per-effect override, when set, wins over the shared saturation.
    /// </summary>
    public double BaseSat => SatOverride ?? Saturation;
    /// <summary>换灯效之前先叫一下(带新灯效名),让外观参数换成这个灯效的。</summary>
    public Action<string>? WillPlay;

    // —— 状态
    public ReactiveEffect? CurrentReactive { get; private set; }
    public GifEffect? Current { get; private set; }
    public string? CurrentName => CurrentReactive?.Name ?? Current?.Name;
    public ReactiveEffect? CurrentOverlay { get; private set; }
    public bool Playing { get; private set; }
    /// <summary>
    /// When playback stays active, Ensure starts the thread or wakes it. Otherwise Kick lets Loop
    /// notice that nothing is active and exit.
    /// </summary>
    public bool OverlayOnly { get => overlayOnly; set { overlayOnly = value; if (Active) Ensure(); else Kick(); } }
    bool overlayOnly;
    public bool Frozen { get; private set; }
    public bool IdlePaused { get; private set; }
    public bool SysSleep { get => sysSleep; set { sysSleep = value; Kick(); } }
    volatile bool sysSleep;
    public string? HeldBy { get; private set; }
    /// <summary>最后交给链路的一帧(预览也画它);还没发过时是全黑。</summary>
    public byte[] LastSent { get; private set; } = new byte[KeyMap.Slots * 3];
    /// <summary>最后一次发送成功的时刻(Now.Seconds)。</summary>
    public double LastSentAt { get; private set; }
    public byte[]? PreviewColors => Playing || OverlayOnly ? LastSent : null;

    /// <summary>
    /// Built lazily under lk. Shutdown and Wake set link back to null, so the next access builds a
    /// fresh one. If CalLink throws, nothing is stored and the exception reaches the caller;
    /// SafeLink logs it and returns null.
    /// </summary>
    IFrameLink Link { get { lock (lk) return link ??= Board.CalLink(); } }
    /// <summary>
    /// Created once, using the link's frame time, or 25 ms when no link can be built. Taking lk
    /// again inside Link works because Monitor locks are re-entrant.
    /// </summary>
    public FrameStats Stats { get { lock (lk) return stats ??= new FrameStats(Board.Id, SafeLink()?.FrameMs ?? 25); } }
    IFrameLink? SafeLink() { try { return Link; } catch (Exception e) { Log($"建链路出错\n{e}"); return null; } }
    public bool Connected { get { try { return SafeLink()?.Connected == true; } catch { return false; } } }
    public string? OfflineNote { get { try { return SafeLink()?.OfflineNote; } catch { return null; } } }
    public string? PlaybackIssue => Board.Id == "kuro-k89pro" ? KuroK89.PlaybackIssue : null;
    public bool IsDualLed => SafeLink() is IDualLedLink d && d.DualDy != null;
    /// <summary>HIVE 系(Centauri80Link)链路本体,侧灯 / 整体灯设置用。</summary>
    public Centauri80Link? HiveInner => (SafeLink() is ExtraLink x ? x.Inner : SafeLink()) as Centauri80Link;

    public string StatusLine
    {
        get
        {
            // For example, if the player is playing while idle-paused and an overlay is set, the
            // text is the pause note followed by " + " and the overlay name.
            string what = Playing ? (IdlePaused ? "暂停(让键盘休眠)" : CurrentName ?? "") : OverlayOnly ? "只放叠加" : "未播放";
            if (CurrentOverlay is { } o) what += " + " + o.Name;
            if (HeldBy != null) what += " · " + HeldBy + "占用中";
            return $"{Board.Title} · {what} · {(Connected ? "已连接" : "未连接")}";
        }
    }

    /// <summary>
    /// Loop runs only while this is true. Overlay-only mode counts only when an overlay is actually
    /// set, and Shutdown makes this false by setting disposed.
    /// </summary>
    bool Active => (Playing || (overlayOnly && CurrentOverlay != null)) && !disposed;
    volatile bool disposed;

    // —— 播放控制
    public void Play(ReactiveEffect r, double fade = 0, string? kind = null) => Start(r, null, r, fade, kind);

    public void Play(GifEffect e, Transform t, double fade)
    {
        transform = t;
        // A GIF is wrapped into a reactive runner for rendering. CurrentReactive stays null, so
        // the music and base-color rules in Compose do not apply to GIFs.
        Start(ReactiveEffect.SceneGif(e, null, Board.RenderKeys, t), e, null, fade, null);
    }

    void Start(ReactiveEffect run, GifEffect? gif, ReactiveEffect? reactive, double fade, string? kind)
    {
        // WillPlay runs before any state changes, so appearance parameters are already switched
        // when the first frame renders. When reactive is null, only the GIF overload can be the
        // caller, so gif is set.
        WillPlay?.Invoke(reactive?.Name ?? gif!.Name);
        // Chooses the crossfade length. Kind "none" gives 0, a positive fade is used as given, and
        // otherwise SwitchFade decides. For example, Reselect passes "none" and gets an instant
        // cut.
        double secs = (kind ?? SwitchFade.Kind) == "none" ? 0 : fade > 0 ? fade : SwitchFade.For(this);
        lock (lk)
        {
            // The old frame is kept only when something was already playing. Starting from a
            // stopped state therefore cuts in with no fade from black.
            trFrom = Playing && secs > 0 ? LastSent : null; trAt = Now.Seconds; trSecs = secs;
            fx = run; Current = gif; CurrentReactive = reactive;
            // Clearing disposed lets playback resume after Shutdown, and resetting farewellAt
            // cancels any pending farewell.
            Playing = true; Frozen = false; disposed = false; farewellAt = double.NaN;
        }
        Ensure();
    }

    /// <summary>停下当前灯效。keep = 把键盘交回它自己的灯效(Stopped);否则清掉(Reset)。</summary>
    public void Stop(bool keep = true)
    {
        lock (lk) { Playing = false; Frozen = false; fx = null; CurrentReactive = null; Current = null; farewellAt = double.NaN; }
        // If an overlay-only overlay keeps the player active, the thread keeps running and only
        // the effect is dropped. The link is handed back only once the thread is gone.
        if (Active) { Kick(); return; }
        Join();
        // Skipped while another feature holds the port or no link was ever built. Holding sendLk
        // means no frame is in flight during Stopped or Reset.
        try { lock (sendLk) { var l = link; if (l != null && HeldBy == null) { if (keep) l.Stopped(); else l.Reset(); } } } catch (Exception e) { Log($"停止出错\n{e}"); }
        stats?.SetMode(FrameStats.Mode.Stopped);
    }

    double farewellAt = double.NaN; byte[]? farewellFrom;
    /// <summary>在最后一帧上反着放一次开机动画、沉到黑,放完再 Stop()。</summary>
    public void StopWithFarewell()
    {
        // With nothing playing there is no frame to fade out, so this falls straight to Stop.
        // Otherwise Loop plays the farewell and calls Stop itself when it ends.
        if (!Playing) { Stop(); return; }
        farewellFrom = LastSent; farewellAt = Now.Seconds; Kick();
    }

    /// <summary>恢复播放时放一次开机动画。</summary>
    public void ShowResumed() { boot.Resumed(Board.Id); Kick(); }

    /// <summary>交还灯光口:停线程并释放链路,下次播放再建新的。</summary>
    public void Shutdown()
    {
        disposed = true;
        // disposed makes Active false, so Loop exits at its next check. Join waits at most two
        // seconds, and the link is then released under both locks.
        Join();
        lock (sendLk) lock (lk)
        {
            try { link?.Release(); } catch (Exception e) { Log($"释放出错\n{e}"); }
            link = null;
        }
    }

    /// <summary>睡眠 / 显示器恢复后:换一条新链路,按键状态清零,接着播。</summary>
    public void Wake()
    {
        // Clearing ramp restarts the key-overlay easing from the next overlay frame instead of
        // from values left over from before sleep. Release errors are ignored because the old link
        // is discarded either way.
        lock (sendLk) lock (lk) { try { link?.Release(); } catch { } link = null; ramp = null; disposed = false; }
        IdlePaused = false;
        if (Active) Ensure();
        Kick();
    }

    /// <summary>键盘上的分区反馈变了,立刻重画一帧。</summary>
    public void WakeFeedback() => Kick();

    public void SetOverlay(ReactiveEffect? r)
    {
        // The ramp is reset so the new overlay does not ease out of the old one.
        lock (lk) { CurrentOverlay = r; ramp = null; }
        if (Active) Ensure(); else Kick();
    }

    /// <summary>重新开始当前灯效(状态清零)。</summary>
    public void Reselect()
    {
        if (CurrentReactive is { } r && Playing) Play(r, 0, "none");
        else if (Current is { } g && Playing) Play(g, transform, 0);
    }

    public void Retransform(Transform t)
    {
        transform = t;
        // Only GIFs restart here. Reactive effects read the transform field on their next frame.
        if (Current is { } g && Playing) Play(g, t, 0);
    }

    /// <summary>定格 / 继续;没在播放时返回 null。</summary>
    public bool? ToggleFreeze()
    {
        if (!Playing) return null;
        // While frozen, Loop resends LastSent instead of composing a new frame.
        Frozen = !Frozen; Kick();
        return Frozen;
    }

    public void FadeBrightness(double target)
    {
        // The fade starts from the brightness currently shown. A fade interrupted halfway
        // therefore continues from where it is, with no jump.
        fadeFrom = ShownBright(Now.Seconds); bright = target; fadeAt = Now.Seconds;
        Kick();
    }

    double ShownBright(double now)
    {
        double at = fadeAt;
        if (double.IsNaN(at) || now - at >= 0.4) return bright;
        // Linear over 0.4 s. For example, with fadeFrom 0.2, bright 1 and 0.1 s elapsed: 0.2 + 0.8
        // × 0.25 = 0.4.
        return fadeFrom + (bright - fadeFrom) * Math.Clamp((now - at) / 0.4, 0, 1);
    }

    public void ShowBrightOsd() => ShowLevelOsd(Math.Clamp(Brightness, 0, 1));
    /// <summary>在键盘上亮一条 0~1 的横条(OsdColor 色)约 1.2 秒。</summary>
    public void ShowLevelOsd(double frac)
    {
        if (!OsdOn) return;
        // Compose draws the bar on every frame until osdUntil, so a repeated call just extends the
        // bar and changes its level.
        osdLevel = Math.Clamp(frac, 0, 1); osdUntil = Now.Seconds + 1.2;
        Kick();
    }

    /// <summary>在正在放的键盘上预览一次开机动画。</summary>
    public void PreviewBoot() { boot.Preview(Board.Id); Kick(); }

    /// <summary>别处(校准、改键读写……)要独占灯光口:等当前这一帧发完,之后不再发,直到 Unhold。</summary>
    public bool Hold(string who, int timeoutMs)
    {
        // TryEnter blocks until Loop finishes any Send in progress, and returns false after
        // timeoutMs. Once HeldBy is set, Loop keeps rendering and updating LastSent but counts
        // frames instead of sending them.
        if (!Monitor.TryEnter(sendLk, timeoutMs)) return false;
        try { HeldBy = who; suppressed = 0; }
        finally { Monitor.Exit(sendLk); }
        return true;
    }

    /// <summary>放手;返回占用期间被挡下的帧数。</summary>
    public int Unhold()
    {
        lock (sendLk) { HeldBy = null; }
        // Kick sends a fresh frame right away instead of waiting out the idle or frame gap.
        Kick();
        return Interlocked.Exchange(ref suppressed, 0);
    }

    /// <summary>
    /// An ObjectDisposedException from the handle is ignored, so calls after teardown do nothing.
    /// </summary>
    void Kick() { try { kick.Set(); } catch (ObjectDisposedException) { } }

    void Ensure()
    {
        lock (lk)
        {
            // There is at most one render thread. If it is still alive, it is only woken. It is a
            // background thread, so it never keeps the process alive.
            if (thread != null && thread.IsAlive) { Kick(); return; }
            thread = new Thread(Loop) { IsBackground = true, Name = "lights." + Board.Id };
            thread.Start();
        }
    }

    void Join()
    {
        Thread? t; lock (lk) t = thread;
        Kick();
        // The thread field is read under lk but joined outside it, so Loop can take lk to exit.
        // Loop calling Stop at the end of a farewell skips joining itself, and after two seconds
        // the caller moves on regardless.
        if (t != null && t != Thread.CurrentThread) t.Join(2000);
    }

    /// <summary>
    /// Exits only at the top check. On each pass it either idles, during system sleep or after
    /// IdleMinutes with no keys, or it renders and sends one frame and then waits for the next
    /// slot. Waits end early on kick or on the key-input wake handle.
    /// </summary>
    void Loop()
    {
        AudioMeter.LiveThread = true;             // 这条线程读真的采集,不读演示数据
        AgentFxRegions.Current = Board;
        Stats.SetMode(FrameStats.Mode.Run);
        while (true)
        {
            // Clearing thread in the same locked step as the check lets an Ensure that follows
            // start a new thread rather than trusting this exiting one.
            lock (lk) if (!Active) { thread = null; return; }
            double now = Now.Seconds;
            var input = KeyInput.Shared;
            var keys = Board.RenderKeys;
            IFrameLink? l = SafeLink();
            // With no link, it retries about once a second, or sooner when kicked.
            if (l == null) { kick.WaitOne(1000); continue; }
            var wake = input?.Wake(Board.Id);
            bool paced = false;
            // A link that does its own waiting returns true here, and the sleep at the bottom is
            // then skipped. A throw counts as not paced.
            try { paced = l.BeforeRender(wake ?? kick); } catch { }
            var (ps, held) = input?.Snapshot(Board.Id) ?? (new List<Press>(), new HashSet<int>());
            double since = input?.Idle(Board.Id) ?? 0;
            bool clock = KeyboardClock.Due(IdleClockMinutes(Board.Id), since, held.Count > 0);
            double idleMin = IdleMinutes(Board.Id);
            // Idle needs no held keys and no clock showing. For example, with IdleMinutes 2 and
            // 130 s since the last key, the keyboard idles.
            bool idle = !clock && idleMin > 0 && since >= idleMin * 60 && held.Count == 0;
            if (sysSleep || idle)
            {
                // Stopped is sent once when entering idle, but again on every pass during system
                // sleep.
                if (!IdlePaused || sysSleep)
                {
                    IdlePaused = idle;
                    Stats.SetMode(sysSleep ? FrameStats.Mode.Sleep : FrameStats.Mode.Idle);
                    try { lock (sendLk) if (HeldBy == null) l.Stopped(); } catch (Exception e) { Log($"闲置停发出错\n{e}"); }
                }
                if (wake != null) WaitHandle.WaitAny([kick, wake], 500); else kick.WaitOne(500);
                continue;
            }
            if (IdlePaused) { IdlePaused = false; Stats.SetMode(FrameStats.Mode.Run); }

            byte[] frame;
            if (!double.IsNaN(farewellAt))
            {
                double e = now - farewellAt;
                // The farewell ends after BootAnim.Duration or once playback stopped elsewhere.
                // Stop runs on this thread, and the next pass exits at the top check.
                if (e >= BootAnim.Duration || !Playing) { farewellAt = double.NaN; if (Playing) Stop(); continue; }
                geo ??= new BootAnim.Geo(keys);
                frame = BootAnim.Farewell(BootAnim.Style, e, geo, farewellFrom!, ShownBright(now));
            }
            else try { frame = Frozen ? LastSent : Compose(now, ps, held, keys, l, clock); }
            catch (Exception e) { Log($"渲染出错 {CurrentName}\n{e}"); frame = new byte[KeyMap.Slots * 3]; }
            if (WhiteBalance.Testing(Board.P)) frame = WhiteBalance.TestFrame(frame.Length, ShownBright(now));   // 白平衡校正预览
            // LastSent keeps the frame before white balance, because Apply is only used on the
            // copy that is sent.
            LastSent = frame;
            bool ok = false;
            lock (sendLk)
            {
                // While held, the frame is counted and dropped, and Stats shows the held mode.
                if (HeldBy != null) { Interlocked.Increment(ref suppressed); Stats.SetMode(FrameStats.Mode.Held); }
                else
                {
                    var sw = Stopwatch.StartNew();
                    // Hint tells the link whether keys are currently pressed or held.
                    try { l.Hint(held.Count > 0 || ps.Count > 0); ok = l.Send(WhiteBalance.Apply(frame, Board.P)); }
                    catch (Exception e) { Log($"发帧出错\n{e}"); }
                    Stats.SetMode(FrameStats.Mode.Run);
                    Stats.Frame(frame, ok, sw.Elapsed.TotalMilliseconds);
                    if (ok) LastSentAt = Now.Seconds;
                    boot.AfterSend(ok, Board.Id);
                }
            }
            if (paced || (ok && l.SelfPaced)) continue;
            // The gap is the larger of the link's frame time and the FPS cap, at least 200 ms
            // after a failed send, minus the time already spent. For example, with a 25 ms gap and
            // 10 ms taken, the wait is 15 ms.
            long gap = Math.Max(l.FrameMs, FpsCap.GapMs(0, SceneRules.FrameMs, FpsCap.Get(Board.P)));
            if (!ok) gap = Math.Max(gap, 200);      // 没连上时别狂试
            int left = (int)Math.Max(1, gap - (Now.Seconds - now) * 1000);
            if (wake != null) WaitHandle.WaitAny([kick, wake], left); else kick.WaitOne(left);
        }
    }

    /// <summary>
    /// Builds a frame in layers: the graded effect or the clock face, then the switch crossfade,
    /// overlay, game link, boot animation, lock LEDs and finally the level bar, so each later layer
    /// draws over the earlier ones. The shared fields are copied under lk first.
    /// </summary>
    byte[] Compose(double now, IReadOnlyList<Press> ps, ISet<int> held, KeySlot[] keys, IFrameLink l, bool clock)
    {
        ReactiveEffect? r; ReactiveEffect? ov; byte[]? from; double trStart, trLen;
        lock (lk) { r = Playing && !overlayOnly ? fx : null; ov = CurrentOverlay; from = trFrom; trStart = trAt; trLen = trSecs; }
        bool music = CurrentReactive?.Music == true;
        // Music effects with MusFollow off use their own brightness and saturation instead of the
        // player's.
        double gain = music && !MusFollow ? MusBright : ShownBright(now);
        double sat = music && !MusFollow ? MusSat : BaseSat;
        var t = transform;
        byte[] f;
        if (clock) f = KeyboardClock.Frame(DateTime.Now, keys);
        else if (r != null)
        {
            if (r.Music) AudioMeter.Shared.Touch();
            if (r.Screen) ScreenMeter.Touch();
            f = r.RenderT != null ? r.RenderT(now, Speed, keys, t) : r.Render(now, ps, held, Speed, keys);
            // The background floor applies only to music or dimmed-base effects, and uses AutoBg
            // while auto music is on.
            f = Grade(f, sat, gain, CurrentReactive is { } cr && (cr.Music || ReactiveEffect.DimBase(cr)) ? (AutoMusic ? AutoBg : BaseBg) : null, keys);
            // Dual-LED links get a second graded frame, but only when the effect can render one.
            if (l is IDualLedLink d && d.DualDy is { } dy && r.RenderDual != null)
                d.AltFrame = Grade(r.RenderDual(now, ps, held, Speed, keys, t, dy.Dy), sat, gain, null, keys);
        }
        else f = new byte[KeyMap.Slots * 3];
        // u runs from 0 to 1 over the switch. For example, 0.25 s into a 0.5 s fade gives an even
        // mix of the old and new frames.
        if (from != null && trLen > 0 && now - trStart < trLen) f = Mix(from, f, (now - trStart) / trLen);
        // 叠加只压在动图或背景类灯效上,或者「只放叠加」
        if (ov != null && !clock && (overlayOnly || (Playing && (Current != null || CurrentReactive?.Ambient == true))))
            f = Blend(f, Overlay(ov, now, ps, held, keys, gain, sat));
        if (GameLink.Live) GameLink.Apply(f, keys);      // 游戏联动盖在灯效上
        // The geometry is rebuilt whenever the key count changes, such as after a layout swap.
        if (geo == null || geo.Slots.Length != keys.Length) geo = new BootAnim.Geo(keys);
        f = boot.Mix(f, geo, ShownBright(now), (o, el, pr) => BootAnim.AgentFrame(o, el, pr, keys, t));
        if (LockLed.Enabled(Board.P, Board.Id)) f = LockLed.Apply(f, keys);
        if (now < osdUntil) f = Osd(f, keys);
        return f;
    }

    /// <summary>饱和度(按 Max 抠灰)、底色托底、亮度。</summary>
    static byte[] Grade(byte[] src, double sat, double gain, RGB? bg, KeySlot[] keys)
    {
        var o = (byte[])src.Clone();
        for (int i = 0; i + 2 < o.Length; i += 3)
        {
            double r = o[i], g = o[i + 1], b = o[i + 2], m = Math.Max(r, Math.Max(g, b));
            r = m - (m - r) * sat; g = m - (m - g) * sat; b = m - (m - b) * sat;
            o[i] = B(r * gain); o[i + 1] = B(g * gain); o[i + 2] = B(b * gain);
        }
        if (bg is { } c)
            foreach (var k in keys)
                if ((uint)k.Slot < o.Length / 3)
                {
                    int i = k.Slot * 3;
                    o[i] = Math.Max(o[i], B(c.R * 255)); o[i + 1] = Math.Max(o[i + 1], B(c.G * 255)); o[i + 2] = Math.Max(o[i + 2], B(c.B * 255));
                }
        return o;
    }

    /// <summary>
    /// A tint color replaces the hue and keeps the brightest channel as the level. With the ramp
    /// on, each byte chases its target using KeyRise or KeyFall as a time constant. For example,
    /// cur 0, want 255, rise 0.1 and dt 0.025 give 63.
    /// </summary>
    byte[] Overlay(ReactiveEffect ov, double now, IReadOnlyList<Press> ps, ISet<int> held, KeySlot[] keys, double gain, double sat)
    {
        var o = Grade(ov.Render(now, ps, held, OverlaySpeed, keys), OvFollow ? sat : OvSat, OvFollow ? gain : OverlayGain, null, keys);
        if (OverlayColor is { } c)
            for (int i = 0; i + 2 < o.Length; i += 3)
            {
                double m = Math.Max(o[i], Math.Max(o[i + 1], o[i + 2]));
                o[i] = B(c.R * m); o[i + 1] = B(c.G * m); o[i + 2] = B(c.B * m);
            }
        if (!KeyRampOn) { ramp = null; return o; }
        // 每个通道按起 / 落时间追目标值
        double dt = ramp == null ? 0 : Math.Clamp(now - rampAt, 0, 0.5); rampAt = now;
        // The first frame or a size change seeds the ramp, and dt is capped at 0.5 s so a long
        // pause does not jump the values. A clone is returned so callers cannot change the ramp.
        if (ramp == null || ramp.Length != o.Length) { ramp = (byte[])o.Clone(); return o; }
        for (int i = 0; i < o.Length; i++)
        {
            double cur = ramp[i], want = o[i], tau = want > cur ? KeyRise : KeyFall;
            ramp[i] = B(tau <= 0.001 ? want : cur + (want - cur) * Math.Min(1, dt / tau));
        }
        return (byte[])ramp.Clone();
    }

    /// <summary>
    /// In exclusive mode, an overlay pixel replaces the base only when its brightest channel is
    /// above 8. Otherwise each channel is blended. For example, screen on 128 and 128 gives 191,
    /// and add clamps at 255.
    /// </summary>
    byte[] Blend(byte[] a, byte[] o)
    {
        var f = (byte[])a.Clone();
        int n = Math.Min(f.Length, o.Length);
        for (int i = 0; i + 2 < n; i += 3)
        {
            if (OvExclusive)
            {
                if (Math.Max(o[i], Math.Max(o[i + 1], o[i + 2])) > 8) { f[i] = o[i]; f[i + 1] = o[i + 1]; f[i + 2] = o[i + 2]; }
                continue;
            }
            for (int j = i; j < i + 3; j++)
                f[j] = OvBlend switch
                {
                    "add" => B(f[j] + o[j]),
                    "screen" => B(255 - (255 - f[j]) * (255 - o[j]) / 255.0),
                    _ => Math.Max(f[j], o[j]),
                };
        }
        return f;
    }

    /// <summary>
    /// Takes its length from b. Where a is shorter, the rest of b is kept unchanged.
    /// </summary>
    static byte[] Mix(byte[] a, byte[] b, double u)
    {
        var f = (byte[])b.Clone();
        for (int i = 0; i < Math.Min(a.Length, f.Length); i++) f[i] = B(a[i] + (f[i] - a[i]) * u);
        return f;
    }

    /// <summary>
    /// Keys are sorted left to right by Cx and lit = round(count × level). For example, 80 keys at
    /// 0.5 light 40. The remaining keys are forced black, and the color is unpacked from 0xRRGGBB.
    /// </summary>
    byte[] Osd(byte[] src, KeySlot[] keys)
    {
        var f = (byte[])src.Clone();
        var row = keys.Where(k => (uint)k.Slot < f.Length / 3).OrderBy(k => k.Cx).ToArray();
        int lit = (int)Math.Round(row.Length * osdLevel);
        int c = OsdColor;
        for (int i = 0; i < row.Length; i++)
        {
            int p = row[i].Slot * 3;
            bool on = i < lit;
            f[p] = on ? (byte)(c >> 16) : (byte)0; f[p + 1] = on ? (byte)(c >> 8) : (byte)0; f[p + 2] = on ? (byte)c : (byte)0;
        }
        return f;
    }

    /// <summary>
    /// The cast truncates after clamping, so 63.75 becomes 63.
    /// </summary>
    static byte B(double v) => (byte)Math.Clamp(v, 0, 255);

    static void Log(string s)
    {
        // Appends to a log file under the local application data folder. Any failure to write is
        // ignored.
        try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [player] {s}\n"); } catch { }
    }
}
