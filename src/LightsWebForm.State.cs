using System.Reflection;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery;

sealed partial class LightsWebForm : Form {
    object Devs() {
        // Once built, the device object is returned as-is from the devs field.
        if (devs != null) return devs;
        var on = Online();
        var list = auraOnly ? new List<object>()
            : Lights.All.Where(o => o == L || (on != null && on.Contains(o)))
                        .Select(o => (object)new { id = o.Id, title = o.Title, me = o == L }).ToList();
        return devs = new { kbs = list, aura = false, none = on != null && on.Count == 0 };
    }
    static string[] MsgAll(string[] a) {
        // Null input gives null output.
        return a?.Select(L10n.Msg).ToArray();
    }

    /// <summary>测到的推灯速度仅诊断用，默认不打扰。</summary>
    object FpsUi(LightPlayer p) {
        double now = Now.Seconds;
        // Returns null more often than every 0.45 s, when FPS display is off, or when nothing is
        // playing or overlaid.
        if (now - fpsAt < 0.45 || !FrameStats.ShowFps || (!p.Playing && !p.OverlayOnly)) return null;
        fpsAt = now;
        // 预算看抗抖后的档位，不看设置里存的原始值——否则"实际 59fps → 45fps"的误伤会写进预算线。
        return p.Stats.Ui(fpsPanel, FpsCap.Shown(FpsCap.Get(L.P), SceneRules.FrameMs, p.Stats.Rate.Item2), FpsCap.Get(L.P));
    }

    object StaticState(LightPlayer p, ReactiveEffect r, string cur) {
        double now = Now.Seconds;
        string key = cur + "|" + p.CurrentOverlay?.Name + "|" + p.Playing + "|"
                     + p.OverlayOnly + "|" + p.Connected;
        // Within 0.5 s an unchanged key returns null, and the page keeps its last static state.
        // Any incoming message sets stDirty, which forces a rebuild.
        if (!stDirty && key == stKey && now - stAt < 0.5) return null;
        stDirty = false; stKey = key; stAt = now;
        // The first matching condition wins. The blocked-foreground note carries a third element,
        // "blockedFg", as a tag for the page.
        string[] note = L.Id == "ex60" && p.OfflineNote != null
            ? [L10n.L(p.OfflineNote)]
            : p.PlaybackIssue != null ? [(L10n.L("待校准，普通灯效未接管")), (L10n.L("{0}。请在更多中校准全部灯位，保存后重启。", L10n.Msg(p.PlaybackIssue)))]
            : p.Playing && KeyInput.BlockedFgHint is { } blocked ? [(L10n.L("收不到游戏里的按键")),
                  (L10n.L("{0} 以管理员身份运行，按键灯效需要以管理员身份运行 Peldera：右键托盘图标，勾选「以管理员身份运行（游戏里也响应按键）」。", blocked.Length > 0 ? blocked : (L10n.L("前台程序")))), "blockedFg"]
            : MsgAll(L.Id == "blockboy-fk680prov2" && BlockboyFK680.Issue is { } fkIssue ? ["需要先刷 Peldera 固件", fkIssue]
            : p.Playing && L.Id == "ikbc-108s" && Ikbc108.Issue is { } ikIssue
                  ? [ikIssue == "ikbc 108S:正在自动切到「音乐律动」…" ? "正在切到「音乐律动」" : "键盘不在「音乐律动」灯效", ikIssue]
            : L.Id == "kuro-k89pro" ? ["K89 Pro 实验接入 · 实测灯位", "默认 15fps；未识别灯位保持熄灭"]
            : p.Playing && !p.OverlayOnly && (L.Id is "royuan" or "dk67pro")
                  ? RoyuanMono.Note
            : p.Playing && !p.OverlayOnly && Ex60.ModelOf(L.Id) is { } model && DateTime.UtcNow < Ex60.NoteUntil
                  ? model.Note
            : p.Playing && L.Id == "qinglongjt-24g" && Keychron.ReceiverUnconfirmed
                  ? Keychron.ReceiverHint
            : p.Playing && L.Id == "qinglongjt-24g" && DateTime.UtcNow < Keychron.NoteUntil && Keychron.ReceiverName is { } receiver
                  ? ["配对键盘：" + receiver, Keychron.Note[0]]
            : p.Playing && !p.OverlayOnly && Keychron.Models.Any(m => m.Tag == L.Id) && DateTime.UtcNow < Keychron.NoteUntil
                  ? Keychron.Note
            : p.Playing && !p.OverlayOnly && L.Id == Eweadn.NoteBoard && DateTime.UtcNow < Eweadn.NoteUntil
                  ? Eweadn.Note
            : p.Playing && !p.OverlayOnly && L.Id.StartsWith("smart875via") && DateTime.UtcNow < Smart875Via.NoteUntil
                  ? Smart875Via.Note
            : null);
        bool cal = L.Board.Calibratable;
        var ver = typeof(ReactiveEffect).Assembly.GetName().Version?.ToString(3);
        var opts = r != null ? ReactiveEffect.OptsState(r.Name, L.P, p.IsDualLed)
                 : p.IsDualLed && p.CurrentName is { } dn ? ReactiveEffect.OptsState(dn, L.P, true) : null;
        // -1 means not dual-LED or nothing current.
        int scope = p.IsDualLed && p.CurrentName is { } sn ? ReactiveEffect.DualScopeOf(L.P, sn) : -1;
        bool dualNative = p.IsDualLed && p.CurrentName is { } nn && DualFx.NativeNames.Contains(nn);
        object dual = p.IsDualLed && p.CurrentName is { } cn
            ? ReactiveEffect.DualState(L.P, cn) : null;
        string paletteOff = r != null ? ReactiveEffect.PaletteOffNote(r.Name, L.P) : null;
        object ovOpts = p.CurrentOverlay != null ? ReactiveEffect.OptsState(p.CurrentOverlay.Name, L.P, p.IsDualLed) : null;
        string ovOff = p.Connected ? null : (L10n.Msg(p.OfflineNote));
        string colorCustom = r != null && ReactiveEffect.CustomColorKeys.ContainsKey(r.Name)
                             ? ReactiveEffect.CustomHex(r.Name) : null;
        // audioMode is "proc" on build 20348 or later when app capture is active and no output
        // device is chosen, "gate" on older builds, and otherwise "all".
        var payload = new {
            kbNote = note, canCal = cal, ver, opts, dualScope = scope, dualNative, dual,
            palOff = paletteOff, ovOpts, offNote = ovOff, cc = colorCustom,
            presets = ReactiveEffect.ColorPresets.Select(x => new[] { x.Item1, x.Item2 }),
            last = L.LastName, pro = ProState(), canSync = CanSync(), autoSync = Lights.AutoSyncSaved,
            canvas = DeviceCanvas.Ui(),
            audioMode = AudioMeter.SelectedDevice.Length == 0 && AppAudio.Active.Length != 0
                ? (Environment.OSVersion.Version.Build >= 20348 ? "proc" : "gate") : "all",
            mono = L.Board.Mono, devs = Devs(), mouse = MouseLight.Ui(),
        };
        // If the serialized payload equals the last one sent, null is returned; a "ready" message
        // clears stLastJson to force a full send.
        var json = JsonSerializer.Serialize(payload, Json);
        if (json == stLastJson) return null;
        stLastJson = json;
        return payload;
    }

    /// <summary>测试闪亮的探针状态——只在效果真变化时（且一直在亮）探针工具才开工。</summary>
    object TfState(ReactiveEffect r, GifEffect g, bool playing) {
        // 键含效果名，但**不**把逻辑键的数量（L.Keys.Length）揉进去——那项是时变量，
        // SendState 每次都新建这个键，会让下面的「未变就原样发」判据永远不命中。
        string k = !playing ? "" : r != null ? "r:" + r.Name
                 : g != null ? "g:" + g.Name : "";
        // The same object is returned while the effect is unchanged. A new effect clears it first,
        // so a stale probe result is never sent for the new effect.
        if (k == tfKey) return tfObj;
        tfKey = k;
        tfObj = null;
        // 倒放只对「会动」的效果有意义——静态效果反正一个颜色从头亮到尾，倒着和正着一模一样。
        if (r == null && g != null && playing) {
            tfObj = TfSupport.Pack(new(null, null, g.IsStatic
                ? (L10n.L("这个灯效是静态的，倒放没有效果")) : null));
        } else if (r != null && playing) {
            // The key array is read here on the UI thread, before the task starts, so the probe
            // uses the keys as they were when it was started.
            var keys = L.Keys;
            Task.Run(() => {
                var n = TfSupport.Probe(r, keys);
                // The probe runs off the UI thread, so its result is kept only if the effect key
                // is still the one it was started for; a late result for an earlier effect is
                // dropped. Until it lands, the method returns null.
                UiSafe.Post(this, () => { if (tfKey == k) tfObj = TfSupport.Pack(n); });
            });
        }
        return tfObj;
    }

    int FavCount() {
        double now = Now.Seconds;
        string k = Settings.String("lights.favorites");
        // The count is redone when the favorites setting changes, or at most every 0.5 s.
        if (k != favCountKey || now - favCountAt >= 0.5) {
            favCountAt = now; favCountKey = k; favCount = L.RotationFavorites().Length;
        }
        return favCount;
    }
    void AccountChanged() {
        UiSafe.Post(this, SendAccount);
    }
    void SendAccount() {
        if (ready) Post(new { t = "account", email = Account.SignedInEmail,
                              name = Account.ProfileName, avatar = Account.ProfileAvatar });
    }

    void SendState() {
        if (!ready || !Visible) return;                     // 藏在托盘里时别替人干活、别吃电
        if (WindowState == FormWindowState.Minimized) return;
        // 游戏模式下窗口没有焦点时，只每 5 次发一次状态
        if (GameEco.Active && !ContainsFocus && ++ecoTick % 5 != 0) return;
        var p = L.Player;
        var r = p.CurrentReactive; var g = p.Current;
        // The old value is read before the assignment stores the new one. SendSettings therefore
        // runs only when availability flips, not on every tick.
        if (L.Id == "hero68he" && shownHeroAirBox != (shownHeroAirBox = Hero68AirAmbient.Available))
            SendSettings();
        if (Made84StripSettings.Is(L.Board)) {
            var zones = L.Board.Strips; var edges = p.HiveInner?.Made84PreviewEdges;
            // These are reference comparisons, so only a new zone array or edge object triggers a
            // layout push.
            if (shownMade84Zones != zones || shownMade84Edges != edges) {
                shownMade84Zones = zones; shownMade84Edges = edges;
                Post(new { t = "made84Layout", edges });
                SendSettings();
            }
        }
        var cur = r != null ? Id(r) : g != null ? Id(g) : null;
        // PrepareUI runs before ScreenMeter.Problem is read for the note below.
        if (p.Playing && r?.Screen == true) ScreenMeter.PrepareUI();
        string note = null; bool hintIsDiag = false; double now;
        if (L.InAutoMusic && !p.IdlePaused) {
            note = L10n.L("♪ 放歌自动切换中 · 停歌 {0} 秒后切回「{1}」", L.AutoMusicBack.ToString("0"), (L10n.FxTitle(L.AutoDailyName)));
            quietSince = null;
        } else if (p.Playing && r?.Screen == true) {
            note = L10n.Msg(ScreenMeter.Problem) ?? (p.IdlePaused ? (L10n.L("▣ 键盘闲置，已暂停")) : (L10n.L("▣ 正在跟随主显示器画面")));
            hintIsDiag = ScreenMeter.Problem != null;
        } else if (p.Playing && r?.Music == true) {
            if (p.IdlePaused) {
                note = (L10n.L("♪ 键盘闲置，已暂停")); quietSince = null;
            } else if (AudioMeter.Shared.Hearing) {
                note = (L10n.L("♪ 正在跟随电脑播放的声音")); quietSince = null;
            } else if ((now = Now.Seconds, quietSince ??= now) is var _ && (now - quietSince) < 3) {
                note = (L10n.L("♪ 正在聆听电脑播放的声音…"));
            } else {
                note = (L10n.L("♪ 没有检测到声音，放首歌试试")); hintIsDiag = true;
            }
        } else quietSince = null;
        string idleApps = (L.InAutoMusic || r?.Music == true) && !p.IdlePaused
            ? AudioMeter.Shared.ProcIdleApps : null;
        // A silent selected app overrides every note set above and marks it as a warning.
        if (idleApps != null) { note = (L10n.L("♪ 勾选的软件（{0}）没在出声，音乐律动暂时没有声音输入", idleApps)); hintIsDiag = true; }
        bool cvOn = cvLive || DeviceCanvas.Engaged;
        if (cvOn && cvGeoSent != DeviceCanvas.GeoVersion) {
            cvGeoSent = DeviceCanvas.GeoVersion; Post(DeviceCanvas.Geo());
        } else if (!cvOn && cvGeoSent >= 0 && cvGeoSent != DeviceCanvas.GeoVersion) {
            cvGeoSent = DeviceCanvas.GeoVersion; Post(DeviceCanvas.Geo());
        }
        Post(new {
            t = "state", cur, fam = r != null ? ReactiveEffect.Family(r.Name)?.Item1 : null, playing = p.Playing,
            ovOnly = p.OverlayOnly, baseMusic = L.BaseBgShown, ov = p.CurrentOverlay != null ? Id(p.CurrentOverlay) : null,
            ovBase = p.Playing && (g != null && r == null
                || r?.Ambient == true && !ReactiveEffect.NoBaseOverlay(r.Name)),
            c = Convert.ToBase64String(PreviewFrame(p.Playing || p.OverlayOnly ? p.PreviewColors : null)),
            center = CenterState(L.Id, r, p.Playing, L.Keys),
            screen = r?.Screen ?? false, idle = p.IdlePaused, frozen = p.Frozen, conn = p.Connected,
            hint = note, warn = hintIsDiag, procIdle = idleApps != null,
            tf = TfState(r, g, p.Playing),
            favRotate = new { on = L.FavRotateEnabled, interval = L.FavRotateInterval, order = L.FavRotateOrder,
                              transition = L.FavRotateTransition, count = FavCount() },
            auto = new { on = L.AutoMusic, active = L.InAutoMusic,
                         just = L.InAutoMusic && Now.Seconds - L.AutoSwitchedAt < 5,
                         fx = L.AutoFxEffect is { } afx ? Id(afx) : null,
                         combo = L.AutoComboName, back = L.AutoMusicBack,
                         daily = L.AutoDailyName, ok = Pro.Unlocked || Pro.TrialLeft > 0 },
            game = GameLink.Ui(),
            st = StaticState(p, r, cur),
            show = p.Playing ? ShowStore.Status(L.Id, r) : null,
            fps = FpsUi(p),
            cvf = cvOn ? DeviceCanvas.Frames() : null,
        });
    }
    static object CenterState(string board, ReactiveEffect r,
                              bool playing, KeySlot[] keys) {
        bool pro = Pro.Unlocked || Pro.TrialLeft > 0;
        // This sets the Pro gates for MusicEase and Centers on every state push, even when no
        // center is returned.
        MusicEase.Allowed = pro;
        Centers.Allowed = pro;
        var key = playing && r?.Ambient == true ? Centers.KeyFor(r.Name) : null;
        if (key == null) return null;
        var (x, y) = Centers.Get(key, board, MusGeo.Of(keys));
        return new { k = key, x, y, moved = Centers.IsMoved(key, board), canDrag = pro };
    }

    static void ShowChanged(bool music = false, string oldName = null, string newName = null) {
        // A rename needs both names and they must differ. A null newName marks a deletion, which
        // skips the retargeting and setting rewrites but still reaches the replay loop below.
        if (oldName != null && newName != null && oldName != newName)
            SceneRules.RetargetReactive(
                (music ? "音乐灯光秀:" : "灯光秀:") + oldName,
                (music ? "音乐灯光秀:" : "灯光秀:") + newName);
        if (oldName != null && newName != null && oldName != newName) {
            CustomFxStore.RenameShow(ShowStore.PrefixOf(music) + oldName,
                ShowStore.PrefixOf(music) + newName);
            CfxChanged();
        }
        if (music && oldName != null && newName != null && oldName != newName)
            foreach (var k in Settings.KeysWhere(k => k.StartsWith("lights.", StringComparison.Ordinal)
                                                    && k.EndsWith(".autoMusicFx", StringComparison.Ordinal)))
                if (Settings.String(k) == "音乐灯光秀:" + oldName)
                    Settings.Set(k, "音乐灯光秀:" + newName);
        // 正在播的协调成员：改名 / 删除都立刻反映
        foreach (var o in Lights.All) {
            string cur = o.Player.CurrentReactive?.Name;
            if (!o.Player.Playing || ShowStore.DisplayName(cur) is not { } disp) continue;
            // A playing renamed show restarts under its new name. If no effect by that name
            // exists, for example after deletion, it falls back to "环绕·光谱" if that effect is
            // present.
            if (oldName != null && disp == oldName && ShowStore.IsMusic(cur) == music && newName != oldName) {
                // 改了名
                if (newName != null
                    && o.Reactives.FirstOrDefault(x => x.Name == ShowStore.PrefixOf(music) + newName) is { } renamed) {
                    o.Play(renamed);
                } else if (o.Reactives.FirstOrDefault(x => x.Name == "环绕·光谱") is { } band) {
                    o.Play(band);
                }
            } else if (o.Reactives.FirstOrDefault(x => x.Name == cur)
                       is { } live && !ReferenceEquals(live, o.Player.CurrentReactive)) o.Player.Play(live, 0, "fade");
        }
        // 打开中的灯光秀卡片都刷新一下
        foreach (var f in Application.OpenForms.OfType<LightsWebForm>()) f.SendGroups();
    }

    /// <summary>
    /// With no names, only the replay and card-refresh loops do anything.
    /// </summary>
    internal static void ShowsImported() => ShowChanged();

    void ShowMsg(string msg, bool warn = false, object imported = null)
        => Post(new { t = "showMsg", msg, warn, imported });

    ReactiveEffect ShowFx(string name, bool music)
        => name != null ? L.Reactives.FirstOrDefault(x => x.Name == ShowStore.PrefixOf(music) + name) : null;

    static bool ShowKind(JsonElement m)
        => m.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String && k.GetString() == "music";

    static void CfxChanged() {
        // 在跑的自定义灯效改了（名字/算法/参数）：同名在跑的立刻重建为新版本
        foreach (var o in Lights.All)
            if (o.Player.Playing && CustomFxStore.DisplayName(o.Player.CurrentReactive?.Name) != null
                && o.Reactives.FirstOrDefault(x => x.Name == o.Player.CurrentReactive.Name)
                   is { } live)
                o.Player.Play(live, 0, "fade");
        foreach (var f in Application.OpenForms.OfType<LightsWebForm>()) f.SendGroups();
    }

    void OnMessage(JsonElement m) {
        // A message without "t" throws here.
        string t = m.GetProperty("t").GetString();
        stDirty = true;                           // 外来改动 → 强制重推状态，并放开抑制
        // 连上的那一刻清缓存 → 推一次完整状态；reload 过的页面因此瞬间亮对
        if (t == "ready") stLastJson = null;
        // Solo is cleared before any handler runs, including handlers that consume the message.
        if (t is "play" or "resume" or "presetApply" or "stop") ShowStore.ClearSolo(L.Id);
        // The first handler that returns true consumes the message. The auto-sync switch below
        // only runs for messages that reach HandleMessage.
        if (RcMessage(m, t))  return;
        if (SceneMessage(m, t))  return;
        if (DeviceSettingsMessage(m, t))  return;
        if (OnbMessage(m, t))  return;
        HandleMessage(m, t);
        switch (t) {
            // 自动模式的固定中间层跟随实际动效状态；滑块和设置只改参数，
            // 以免初始化/禁用时反过来偷开动效。
            case "play": case "presetApply": case "showPlay": L.AutoSyncEffect(); break;
            // Resume passes true, unlike play.
            case "resume":  L.AutoSyncEffect(true); break;
            case "stop":   L.AutoSyncStop(); break;
            case "flip": case "ovExclusive": case "centerReset": case "ovFollow":
            case "resetAll": case "bright": case "ovGain": case "musSat":
            case "autoBg": case "center": case "speed": case "ovSat": case "musBg":
            case "saturation": case "ovSpeed":
            case "ovBlend": case "keyRise": case "keyFall": case "ovColor":
            case "overlay": case "musFollow": case "musBright":
            case "keyRampOn": L.AutoSyncParams(); break;
        }
    }

    /// 换到并点亮一个灯效，和页面点播放走同一条消息；名字不对就什么都不做。
    internal bool PlayFromHost(string effectName) {
        if (!L.Reactives.Any(r => r.Name == effectName)) return false;
        // A real play message is built so a host request takes exactly the same path as a click on
        // the page, auto-sync included.
        using var doc = JsonDocument.Parse(JsonSerializer.Serialize(new { t = "play", id = "r:" + effectName }));
        OnMessage(doc.RootElement);
        return true;
    }
}
