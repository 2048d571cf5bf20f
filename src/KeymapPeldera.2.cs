/*
 * Runs one keymap lighting action. Perform picks which Lights board to act on, Do applies the
 * action to that board's player and settings and builds the HUD card, and then Perform shows the
 * card and raises Changed. The board is chosen in this order: the board named by the key's
 * profile, then one whose lights window has focus, then one whose window is visible, then one that
 * is playing, then any board at all. Every candidate must also pass HereLight. Many actions change
 * state and then call an AutoSync method on the board so that saved automation follows the change.
 * The cycling actions all share the same wrap-around index formula.
 */
namespace DeviceBattery;

/// <summary>
/// 按键映射里的灯效功能：先找到要动的那块键盘，再执行动作并弹出提示。
/// </summary>
internal static class KeymapPeldera
{
    /// <summary>
    /// Raised with the board that was acted on, after its HUD is shown. It is not raised when no
    /// board is found.
    /// </summary>
    public static event Action<Lights>? Changed;

    public static void Perform(string action, string? profile)
    {
        // The using scope spans the whole method, so the measurement covers board lookup, the
        // action and showing the HUD.
        using var perf = KMPerf.Measure("Peldera 功能 " + action);
        // 候选范围：最近在用的键盘（RecentPresent / LastPresent），都没有就看是否插着
        var recent = TrayApp.Instance?.RecentPresent ?? TrayApp.Instance?.LastPresent;
        // When a recent list exists, membership in it decides. Otherwise the board is probed, and
        // an exception from that probe counts as absent so one failing board does not abort the
        // search.
        bool HereLight(Lights l)
        {
            if (recent is not null) return recent.Contains(l);
            try { return l.Board.Present(); } catch { return false; }
        }
        Lights? l = null;
        // 功能键摆在哪块键盘上，就动哪块的灯
        if (profile is not null && profile != "*")
        {
            // The profile's part before the first '@' becomes a device tag, with ':' replaced. For
            // example, "1234:ABCD@x" becomes "VID_1234&PID_ABCD".
            string tag = "VID_" + profile.Split('@')[0].Replace(":", "&PID_");
            // Takes the first matching board that is also here. If none matches, l stays null and
            // the fallback chain below runs.
            l = Lights.All.Where(l => l.Board.TagMatches(tag)).FirstOrDefault(HereLight);
        }
        // This is computed before the fallback, so it records whether the profile match succeeded.
        // It is used only in the log line.
        string sub = l is not null ? "按键所在的键盘" : "当前在用的键盘";
        // The pattern "is var" always matches. It just binds the open window list once for the
        // first two queries, which match a board when the window title ends with the board's
        // Title.
        l ??= System.Windows.Forms.Application.OpenForms.OfType<LightsWebForm>().ToList() is var forms
            ? Lights.All.Where(l => forms.Any(f => f.ContainsFocus && f.Text.EndsWith(l.Title))).FirstOrDefault(HereLight)
            ?? Lights.All.Where(l => forms.Any(f => f.Visible && f.Text.EndsWith(l.Title))).FirstOrDefault(HereLight)
            ?? Lights.All.Where(l => l.Player.Playing).FirstOrDefault(HereLight)
            ?? Lights.All.FirstOrDefault(HereLight)
            : null;
        if (l is null)
        {
            // When no board is found, only this card is shown. Nothing is logged and Changed is
            // not raised.
            KeymapHud.Show(new KMHudInfo("Peldera", IcKb, "没有连着的灯效键盘"));
            return;
        }
        KeymapEngine.Log($"Peldera 功能 {action} → {l.Title}({sub})");
        // Do does the work and returns the card, so the HUD always reflects the action's outcome.
        KeymapHud.Show(Do(l, action));
        Changed?.Invoke(l);
    }

    // ---- pro 门槛：试用中 / 已解锁
    static bool ProOk => Pro.Unlocked || Pro.TrialLeft > 0;

    // ---- Segoe MDL2 Assets（系统自带，不用塞字体文件）
    const string IcStar = "\uE735", IcClock = "\uE81C", IcSun = "\uE706", IcSat = "\uE790", IcSpeed = "\uEC4A";
    const string IcPause = "\uE769", IcPlay = "\uE768", IcLayers = "\uE81E", IcMusic = "\uE8D6", IcLock = "\uE72E";
    const string IcKb = "\uE765", IcHelp = "\uE897", IcStop = "\uE71A";

    // ---- 具体动作
    static KMHudInfo Do(Lights l, string id)
    {
        var player = l.Player;
        string name = l.Title;
        // Note builds a text card titled with the board name. Track builds a level card whose
        // fraction should lie in 0..1, titled as label plus board.
        KMHudInfo Note(string ic, string big, string? small = null) => new(name, ic, big, small);
        KMHudInfo Track(string t, double frac, string vt, string ic) => new(t + " · " + name, frac, vt, ic, null);

        // Each case returns its own card. An id no case handles falls through to the card at the
        // end.
        switch (id)
        {
            // ---- 收藏：按的哪块键盘，就在哪块放
            case "nextFavorite":
            case "prevFavorite":
            {
                int dir = id == "nextFavorite" ? 1 : -1;
                var items = new List<(string title, Action play, bool on)>();
                // Favorites are one '|'-separated setting shared by all boards. "gif:" entries
                // name local GIF effects, "fam:" entries name a family resolved through this
                // board's chosen variant, and other entries are reactive names. Entries this board
                // lacks are skipped.
                var arr = (Settings.String("lights.favorites") ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries);
                foreach (string v in arr)
                {
                    if (v.StartsWith("gif:"))
                    {
                        var g = l.Effects.FirstOrDefault(x => x.Name == v[4..]);
                        if (g is not null)
                            items.Add((g.Title, () => l.Play(g), player.Playing && player.CurrentReactive is null && player.Current == g));
                        continue;
                    }
                    string n = v.StartsWith("fam:") ? l.ChosenVariant(v[4..]) : v;
                    var r = l.Reactives.FirstOrDefault(x => x.Name == n);
                    // A Pro-locked reactive without Pro access is left out, so cycling never lands
                    // on something that cannot play.
                    if (r is null || (Pro.Locked(r) && !ProOk)) continue;
                    var fam = ReactiveEffect.Family(r.Name);
                    // A favorite counts as current if the playing reactive is the same object or
                    // shares its family base. This lets a different variant of a favorited family
                    // still mark its slot.
                    bool on = player.Playing && player.CurrentReactive is not null &&
                              (ReferenceEquals(player.CurrentReactive, r) || (fam is not null &&
                              ReactiveEffect.Family(player.CurrentReactive.Name)?.Base == fam.Value.Base));
                    items.Add((fam?.Label ?? r.Name, () => l.Play(r), on));
                }
                if (items.Count == 0) return Note(IcStar, "还没有收藏的灯效", "在灯效列表里点 ☆ 收藏");
                int cur = items.FindIndex(x => x.on);
                // The wrap formula keeps the index in range for both directions. With 3 items, cur
                // 0 and dir -1: (-1 % 3 + 3) % 3 = 2, whereas the plain C# remainder would give
                // -1. When nothing is current, next starts at 0 and prev starts at the last item.
                int i = cur >= 0 ? ((cur + dir) % items.Count + items.Count) % items.Count : (dir > 0 ? 0 : items.Count - 1);
                items[i].play();
                // Positions are shown 1-based.
                return new KMHudInfo($"收藏 {i + 1} / {items.Count} · {name}", IcStar, items[i].title);
            }

            // ---- 放音乐自动切换：这块键盘自己的开关
            case "toggleMusic":
            {
                if (!ProOk) return Note(IcLock, "放音乐自动切换需要 Pro");
                // The auto-music flag belongs to this board only. AutoSyncMusic runs after the
                // flip so it sees the new value.
                l.AutoMusic = !l.AutoMusic;
                l.AutoSyncMusic();
                return Note(IcMusic, l.AutoMusic ? "放音乐自动切换 · 开" : "放音乐自动切换 · 关", "放音乐时自动切到律动灯效");
            }

            // ---- 随机 / 下一个 / 上一个灯效（所有灯效 + 本地 GIF）
            case "randomEffect":
            case "nextEffect":
            case "prevEffect":
            {
                var items = new List<(string title, Action play, bool on)>();
                var seenF = new HashSet<string>();
                foreach (var r in l.Reactives)
                {
                    // Reactives are deduplicated by family base, and a reactive without a family
                    // keys on its own name. The first member of each family takes the family's
                    // position in the list.
                    string fam = ReactiveEffect.Family(r.Name)?.Base ?? r.Name;
                    if (!seenF.Add(fam)) continue;  // 同款只占一个位置
                    var f = ReactiveEffect.Family(r.Name);
                    // The slot plays the board's chosen variant of the family. If that variant is
                    // not in the list, the reactive found here is used instead.
                    var r0 = f is not null ? l.Reactives.FirstOrDefault(x => x.Name == l.ChosenVariant(f.Value.Base)) ?? r : r;
                    if (Pro.Locked(r0) && !ProOk) continue;  // 只有 Pro 能用的不进池，免得随机到白忙
                    bool on = player.Playing && player.CurrentReactive is not null &&
                              (ReferenceEquals(player.CurrentReactive, r0) || (f is not null &&
                              ReactiveEffect.Family(player.CurrentReactive.Name)?.Base == f.Value.Base));
                    items.Add((f?.Label ?? r0.Name, () => l.Play(r0), on));
                }
                // 本地 GIF 也进循环池（不受 Pro 限制）
                foreach (var g in l.Effects)
                    items.Add((g.Title, () => l.Play(g), player.Playing && player.CurrentReactive is null && player.Current == g));
                if (items.Count == 0) return Note(IcHelp, "没有可放的灯效");

                int i;
                // The random pick can land on the effect that is already playing.
                if (id == "randomEffect") i = Random.Shared.Next(items.Count);
                else
                {
                    int cur = items.FindIndex(x => x.on);
                    int dir = id == "nextEffect" ? 1 : -1;
                    i = cur >= 0 ? ((cur + dir) % items.Count + items.Count) % items.Count : (dir > 0 ? 0 : items.Count - 1);
                }
                items[i].play();
                // This runs after play so the sync sees the new effect.
                l.AutoSyncEffect();   // 改了灯效，时间表跟着对齐
                return new KMHudInfo($"{(id == "randomEffect" ? "随机" : "灯效")} {i + 1} / {items.Count} · {name}", IcPlay, items[i].title);
            }
            case "brightUp":
            // Rounding to two decimals removes floating drift from repeated ±0.05 steps, so 0.95 +
            // 0.05 lands exactly on 1.0. The clamp keeps brightness within 0.05..2.
            case "brightDown":
            {
                // 0.05~2，每格 5%
                l.SetBright(Math.Clamp(Math.Round((player.Brightness + (id == "brightUp" ? 0.05 : -0.05)) * 100) / 100, 0.05, 2));
                l.AutoSyncParams();
                player.ShowBrightOsd();
                // Brightness tops out at 2, so the bar shows half its range. For example, 1.0
                // shows as a half bar labelled "100%".
                return Track("亮度", player.Brightness / 2, $"{Math.Round(player.Brightness * 100)}%", IcSun);
            }
            case "satUp":
            case "satDown":
            {
                // Saturation steps by 0.05 within 0..1, with the same two-decimal rounding. The
                // OSD reads BaseSat after SetBaseSat has stored it.
                double s = Math.Clamp(Math.Round((player.BaseSat + (id == "satUp" ? 0.05 : -0.05)) * 100) / 100, 0, 1);
                l.SetBaseSat(s); l.AutoSyncParams(); player.ShowLevelOsd(player.BaseSat);
                return Track("饱和度", player.BaseSat, $"{Math.Round(player.BaseSat * 100)}%", IcSat);
            }
            case "speedUp":
            case "speedDown":
            {
                // Speed changes need a playing effect. Otherwise nothing is touched.
                if (!player.Playing) return Note(IcSpeed, "灯效没在播放");
                // 音乐反应的速度没有意义
                if (player.CurrentReactive?.Music == true) return Note(IcSpeed, "这个灯效没有速度", "音乐律动跟着声音走");
                // Speed steps by 0.1 within 0.25..3. The value is written to the player first,
                // then stored through SetSpeed.
                player.Speed = Math.Clamp(Math.Round((player.Speed + (id == "speedUp" ? 0.1 : -0.1)) * 100) / 100, 0.25, 3);
                l.SetSpeed(player.Speed);
                l.AutoSyncParams();
                // This maps 0.25..3 onto 0..1. For example, 1.0 gives 0.75 / 2.75 ≈ 0.27.
                player.ShowLevelOsd((player.Speed - 0.25) / 2.75);
                // The "0.##" format drops trailing zeros, so 1.5 shows as "1.5×".
                return Track("速度", (player.Speed - 0.25) / 2.75, $"{player.Speed:0.##}×", IcSpeed);
            }
            case "togglePause":
            {
                // The value is captured before Stop or Resume, so the card describes the action
                // actually taken.
                bool wasPlaying = player.Playing;
                if (wasPlaying) { l.Stop(); l.AutoSyncStop(); } else
                {
                    // Resume needs a previously played effect name. Without one, nothing changes.
                    if (l.LastName is null) return Note(IcPlay, "还没有放过灯效");
                    l.Resume();
                    l.AutoSyncEffect();   // 放起来了，时间表跟着对齐
                }
                return Note(wasPlaying ? IcStop : IcPlay, wasPlaying ? "已停止灯效" : "已继续灯效", wasPlaying ? "键盘回到自带灯效" : l.LastName);
            }
            case "toggleFreeze":
            {
                // A null result is reported as not playing, true as frozen, and false as resumed.
                bool? frozen = player.ToggleFreeze();
                if (frozen is null) return Note(IcPause, "灯效没在播放");
                return Note(frozen == true ? IcPause : IcPlay, frozen == true ? "已暂停" : "继续", frozen == true ? "画面定格,再按一次接着播" : player.CurrentName);
            }

            // ---- 按键叠加（水波 / 涟漪）
            case "toggleOverlay":
            {
                var cur = player.CurrentOverlay;
                if (cur is not null)
                {
                    // The current overlay's name is saved per board (the key is prefixed with l.P)
                    // before it is cleared, so the next toggle restores it. Turning overlays off
                    // needs no Pro.
                    Settings.Set(l.P + "kmLastOverlay", cur.Name);
                    l.SetOverlay(null);
                    l.AutoSyncParams();
                    return Note(IcLayers, "已关闭叠加", null);
                }
                if (!ProOk) return Note(IcLock, "按键叠加需要 Pro");
                string? last = Settings.String(l.P + "kmLastOverlay");
                // If the remembered overlay is gone or was never saved, the first overlay is used.
                var o = l.Overlays.FirstOrDefault(x => x.Name == last) ?? l.Overlays.FirstOrDefault();
                if (o is null) return Note(IcLayers, "没有可用的叠加效果");
                l.SetOverlay(o);
                l.AutoSyncParams();
                return Note(IcLayers, "已打开叠加", o.Name);
            }
            case "nextOverlay":
            case "prevOverlay":
            {
                if (!ProOk) return Note(IcLock, "按键叠加需要 Pro");
                var ovs = l.Overlays;
                if (ovs.Length == 0) return Note(IcLayers, "没有可用的叠加效果");
                int dir = id == "nextOverlay" ? 1 : -1;
                var curOv = player.CurrentOverlay;
                // The current overlay is found by name. If it is missing, next starts at 0 and
                // prev starts at the last overlay.
                int cur = curOv is not null ? Array.FindIndex(ovs, x => x.Name == curOv.Name) : -1;
                int i = cur >= 0 ? ((cur + dir) % ovs.Length + ovs.Length) % ovs.Length : (dir > 0 ? 0 : ovs.Length - 1);
                l.SetOverlay(ovs[i]);
                l.AutoSyncParams();
                return new KMHudInfo($"叠加 {i + 1} / {ovs.Length} · {name}", IcLayers, ovs[i].Name);
            }
            case "toggleOverlayOnly":
            {
                // Turning overlay-only off is always allowed. Only turning it on requires Pro.
                if (!ProOk && !player.OverlayOnly) return Note(IcLock, "按键叠加需要 Pro");
                player.OverlayOnly = !player.OverlayOnly;
                // When overlay-only is enabled with no overlay set, the first overlay is applied
                // so there is something to show.
                if (player.OverlayOnly && player.CurrentOverlay is null && l.Overlays.Length > 0) l.SetOverlay(l.Overlays[0]);
                return Note(IcLayers, player.OverlayOnly ? "只看叠加 · 开" : "只看叠加 · 关", player.OverlayOnly ? player.CurrentOverlay?.Name : null);
            }
            case "toggleFavorite":
            {
                if (!player.Playing) return Note(IcStar, "灯效没在播放");
                // The key uses the same formats that nextFavorite reads: "fam:<base>" for a family
                // reactive, the bare name for other reactives, and "gif:<name>" for a GIF.
                string? key = player.CurrentReactive is { } cc ? ReactiveEffect.Family(cc.Name) is { } ff ? $"fam:{ff.Base}" : cc.Name : player.Current is { } gg ? $"gif:{gg.Name}" : null;
                if (key is null) return Note(IcStar, "这个灯效不能收藏");
                var arr = (Settings.String("lights.favorites") ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).ToList();
                // Remove reports whether the key was present, which turns add and remove into one
                // toggle. Only the first occurrence is removed.
                bool was = arr.Remove(key);
                if (!was) arr.Add(key);
                Settings.Set("lights.favorites", string.Join("|", arr));
                // Open lights windows are told to refresh their groups so the favorite marks
                // update.
                foreach (var f in System.Windows.Forms.Application.OpenForms.OfType<LightsWebForm>()) f.SendGroups();
                return Note(IcStar, was ? "已取消收藏" : "已收藏", player.CurrentName);
            }

            // ---- 灭灯：亮度降到 0，再按一次亮回来
            case "toggleLightsOff":
            {
                // Anything above 0.001 counts as lit. The brightness is saved before fading to 0
                // so it can be restored later.
                if (player.Brightness > 0.001)
                {
                    Settings.Set(l.P + "kmLitBright", player.Brightness);
                    player.FadeBrightness(0);
                    return Note(IcSun, "已灭灯", "再按一次亮回来");
                }
                // Restores the saved lit brightness. If none was saved, it uses the board's
                // "bright" setting, else 1, and never less than 0.05.
                double b = Math.Max(0.05, Settings.Double(l.P + "kmLitBright", Settings.Double(l.P + "bright", 1)));
                player.FadeBrightness(b);
                return Note(IcSun, "已亮灯", $"亮度 {Math.Round(player.Brightness * 100)}%");
            }

            // ---- 轴灯 / 灯箱 / 灯带 开关
            case "toggleKeyLeds":
            {
                // 这块键盘没有分区灯光 → 提示
                if (l.Board.Strips.Length == 0) return Note(IcHelp, "这块键盘没有分区灯光");
                // ToggleKeys returns the new state for this board's prefix.
                bool on = HiveStrip.ToggleKeys(l.P);
                return Note(IcSun, on ? "轴灯 已开" : "轴灯 已关", on ? null : "灯箱 / 灯带照常，再按一次亮回来");
            }
            case "toggleRearLeds":
            case "toggleSideLeds":
            {
                // ZoneOf turns the action id into a zone id. The board must have a strip with that
                // id.
                string zid = KMPeldera.ZoneOf[id];
                string what = id == "toggleRearLeds" ? "灯箱" : "灯带";
                if (!l.Board.Strips.Any(z => z.Id == zid)) return Note(IcHelp, $"这块键盘没有{what}");
                string mode = HiveStrip.ToggleZone(l.P, zid);
                // The mode "off" means the zone is now off. Any other mode is named through
                // ModeTitle.
                return Note(IcSun, mode == "off" ? $"{what} 已关" : $"{what} 已开", mode == "off" ? "再按一次亮回来" : HiveStrip.ModeTitle(mode));
            }

            // ---- 切配色（prev/next 方向）
            case "nextPalette":
            case "prevPalette":
            {
                // 自定义色的灯效：在预设颜色里轮换
                if (player.Playing && player.CurrentReactive is { } cc && ReactiveEffect.CustomColorKeys.ContainsKey(cc.Name))
                {
                    // Custom-colour effects cycle through the presets. The current preset is
                    // matched by hex, ignoring case, and an unmatched hex starts at the first
                    // preset for next or the last for prev.
                    var pre = ReactiveEffect.ColorPresets;
                    int d = id == "nextPalette" ? 1 : -1;
                    int cur = Array.FindIndex(pre, x => string.Equals(x.hex, ReactiveEffect.CustomHex(cc.Name), StringComparison.OrdinalIgnoreCase));
                    int ni = cur >= 0 ? ((cur + d) % pre.Length + pre.Length) % pre.Length : (d > 0 ? 0 : pre.Length - 1);
                    ReactiveEffect.SetCustomColor(cc.Name, pre[ni].hex);
                    l.AutoSyncParams();
                    return new KMHudInfo($"配色 {ni + 1} / {pre.Length} · {name}", IcSat, pre[ni].name, cc.Name);
                }
                // 其余：在同族能用的变种里轮换；族名当副标题
                if (!player.Playing || player.CurrentReactive is not { } r || ReactiveEffect.Family(r.Name) is not { } fam)
                    return Note(IcSat, "这个灯效没有配色可换");
                // Candidates are ambient reactives of the same family that are usable with the
                // current Pro state. At least two are needed for a switch to mean anything.
                var same = l.Reactives.Where(x => x.Ambient && ReactiveEffect.Family(x.Name)?.Base == fam.Base && (ProOk || !Pro.Locked(x))).ToList();
                if (same.Count < 2) return Note(IcSat, "这个灯效没有配色可换");
                int dir = id == "nextPalette" ? 1 : -1;
                int ci = same.FindIndex(x => x.Name == r.Name);
                // If the current variant is not among the candidates, both directions go to index
                // 0.
                int ni2 = ci >= 0 ? ((ci + dir) % same.Count + same.Count) % same.Count : 0;
                l.Play(same[ni2]);
                l.AutoSyncEffect();
                // The title prefers the family tuple's Item3 and falls back to the reactive's
                // name. The family label becomes the subtitle.
                return new KMHudInfo($"配色 {ni2 + 1} / {same.Count} · {name}", IcSat, ReactiveEffect.Family(same[ni2].Name)?.Item3 ?? same[ni2].Name, fam.Label);
            }

            // ---- 图像变换（loop/transform）
            case "toggleFlipH":
            case "toggleFlipV":
            case "toggleReverse":
            case "nextTransform":
            case "clearTransform":
            {
                // Transform values are changed only through with-copies, so l.Transform stays as
                // it is until SetTransform.
                var t = l.Transform;
                switch (id)
                {
                    case "toggleFlipH": t = t with { FlipH = !t.FlipH }; break;
                    case "toggleFlipV": t = t with { FlipV = !t.FlipV }; break;
                    case "toggleReverse": t = t with { Reverse = !t.Reverse }; break;
                    case "nextTransform":
                        // This is a fixed cycle of five combinations, found by value equality. A
                        // combination outside the list, such as FlipH with Reverse, gives IndexOf
                        // -1, and -1 + 1 resets the cycle to 0, which is all off.
                        var modes = new[] { new Transform(false, false, false), new Transform(true, false, false), new Transform(false, true, false), new Transform(true, true, false), new Transform(false, false, true) };
                        t = modes[(Array.IndexOf(modes, l.Transform) + 1) % modes.Length];
                        break;
                    // Only clearTransform reaches this default, and it turns everything off.
                    default: t = new Transform(false, false, false); break;
                }
                // The Pro check runs on the result, so switching everything off works without Pro.
                // It also runs before SetTransform, so a refused change alters nothing.
                if ((t.FlipH || t.FlipV || t.Reverse) && !ProOk) return Note(IcLock, "翻转 / 倒放需要 Pro");
                l.SetTransform(t);
                l.AutoSyncParams();
                // Lists the active parts for the nextTransform and clearTransform messages.
                var on = new[] { t.FlipH ? "水平翻转" : null, t.FlipV ? "垂直翻转" : null, t.Reverse ? "倒放" : null }.Where(x => x is not null).ToList();
                return id switch
                {
                    "toggleFlipH" => Note(IcPlay, "水平翻转 · " + (t.FlipH ? "开" : "关")),
                    "toggleFlipV" => Note(IcPlay, "垂直翻转 · " + (t.FlipV ? "开" : "关")),
                    "toggleReverse" => Note(IcPlay, "倒放 · " + (t.Reverse ? "开" : "关")),
                    _ => Note(IcPlay, on.Count == 0 ? "变换已关闭" : "变换:" + string.Join(" + ", on)),
                };
            }

            // ---- 游戏联动
            case "toggleGame":
                // Game link is a single global switch, not a per-board one.
                GameLink.On = !GameLink.On;
                return Note(IcKb, GameLink.On ? "游戏联动 · 开" : "游戏联动 · 关");

            // ---- 打开这块键盘的灯效窗口
            case "openLights":
                TrayApp.Instance?.OpenBoard(l.Id);
                return Note(IcKb, "打开灯效窗口");
        }
        // An id that no case handles gets a card showing the id itself.
        return Note("", id);
    }
}
