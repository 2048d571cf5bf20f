using System;
using System.Linq;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>Peldera 功能:按动作名改灯效。</summary>
static class KeymapPeldera
{
    const string IcStar = "\uE735", IcClock = "\uE81C", IcSun = "\uE706", IcSat = "\uE790", IcSpeed = "\uEC4A", IcPause = "\uE769", IcPlay = "\uE768", IcLayers = "\uE81E", IcMusic = "\uE8D6", IcLock = "\uE72E", IcKb = "\uE765", IcHelp = "\uE897", IcStop = "\uE71A", IcLink = "\uE71B";

    // 这几个功能按住会重复触发(亮度 / 速度 / 饱和度调节)
    public static readonly System.Collections.Generic.HashSet<string> Repeatable = new() { "brightUp", "brightDown", "satUp", "satDown", "speedUp", "speedDown" };

    public static event System.Action<Lights> Changed;   // 刚改完,通知订阅者刷新

    public static void Perform(string action, string profile)
    {
        using var perf = KMPerf.Measure("Peldera 功能 " + action);
        // With a list at hand, presence is a lookup in it. Only without one is each board asked
        // directly.
        var recent = TrayApp.Instance?.RecentPresent ?? TrayApp.Instance?.LastPresent;  // 已有的在线列表:别再 HID 枚举
        bool alive(Lights l)   // 没有缓存时直接读(不顺手刷缓存)
        {
            if (recent != null) return recent.Contains(l);
            try { return l.Board.Present(); } catch { return false; }
        }

        Lights target = null;   // 按键绑了键盘就对着那块改
        if (profile != null && profile != "*")   // "*" 是全局绑定
        {
            // A profile such as "1234:5678@x" becomes "VID_1234&PID_5678". Everything from the
            // first @ on is dropped, so the tag carries only vendor and product.
            var tag = "VID_" + profile.Split('@')[0].Replace(":", "&PID_");  // Board.Tag 的形式是 VID_1234&PID_5678&MI_0n
            target = Lights.All.Where(l => l.Board.TagMatches(tag)).FirstOrDefault(alive);
        }
        string origin = target != null ? "按键所在的键盘" : "当前在用的键盘";

        if (target == null)   // 没绑或那块没插着:优先对着「当前在用的键盘」(有灯效窗口时是焦点 / 显示中的那块,否则是放着灯效的那块)
        {
            var forms = Application.OpenForms.OfType<LightsWebForm>().ToList();
            // Boards are tried in this order: the one whose window has focus, then one whose
            // window is visible, then one that is playing, then any board that is present. Windows
            // are matched by their title ending in the board title.
            target = Lights.All.Where(l => forms.Any(f => f.ContainsFocus && f.Text.EndsWith(l.Title))).FirstOrDefault(alive)
                  ?? Lights.All.Where(l => forms.Any(f => f.Visible && f.Text.EndsWith(l.Title))).FirstOrDefault(alive)
                  ?? Lights.All.Where(l => l.Player.Playing).FirstOrDefault(alive)
                  ?? Lights.All.FirstOrDefault(alive);
        }
        // When no board is present, only a notice is shown and Changed is not raised.
        if (target == null) { KeymapHud.Show(new KMHudInfo("Peldera", IcKb, L10n.L("没有连着的灯效键盘"))); return; }
        KeymapEngine.Log($"Peldera 功能 {action} → {target.Title}({origin})");
        KeymapHud.Show(Do(target, action));
        // This is raised after every action that found a board, including ones that only showed a
        // notice.
        Changed?.Invoke(target);
    }

    static bool ProOk => Pro.Unlocked || Pro.TrialLeft > 0;

    /// <summary>分区的功能:走 HiveStrip,改当前控制对象的那几个分区;这个动作不归分区管时返回 null。</summary>
    static KMHudInfo Zone(Lights l, string id, string name)
    {
        var target = KmZones.Target(l.Board);
        if (!ZoneMath.Routes(id, target)) return null;
        var zs = KmZones.TargetGroups(l.Board).FirstOrDefault(g => g.Target == target).Zones;
        // With no zones for the target, the keyboard-wide handling takes over.
        if (zs == null || zs.Length == 0) return null;
        string p = l.P, label = L10n.L(KmZones.TargetTitle(target));
        // Only the first zone is read. Its value is the base for each step, and its mode and
        // effect decide which branch applies to all zones.
        var c = HiveStrip.Get(p, zs[0]);   // 只作参考:当前值 + 这个灯效能不能用
        // Zone checks use Pro.Unlocked alone, while ProOk also counts trial time.
        bool pro = Pro.Unlocked;

        KMHudInfo set(string what, double frac, string vt, string ic)
        { l.Player.ShowLevelOsd(frac); return new KMHudInfo($"{label} {L10n.L(what)} · {name}", frac, vt, ic); }
        // Each zone's own config is read and only the field set by f is replaced, so zones keep
        // their other differences. The new value comes from the first zone, so after one press
        // every zone holds the same value for that field.
        void apply(System.Func<HiveStrip.Cfg, HiveStrip.Cfg> f) { foreach (var z in zs) HiveStrip.Set(p, z, f(HiveStrip.Get(p, z))); }
        KMHudInfo none(string ic, string big, string small = null) => new(name, ic, big, small);

        switch (id)
        {
            case "brightUp": case "brightDown":
            {
                var (v, edge) = HotRange.Step(l.Board.Id, "bright", c.Bright, id == "brightUp" ? 0.05 : -0.05, 0, 1, 100, HotRange.R20);
                apply(x => { x.Bright = v; return x; });
                return set("亮度", v, $"{System.Math.Round(v * 100)}%" + HotRange.EdgeText(edge), IcSun);
            }
            case "satUp": case "satDown":
            {
                if (!pro) return none(IcLock, L10n.L("分区亮度 / 饱和度需要 Pro"), label);
                var (v, edge) = HotRange.Step(l.Board.Id, "sat", c.Sat, id == "satUp" ? 0.05 : -0.05, 0, 1, 100, HotRange.R20);
                apply(x => { x.Sat = v; return x; });
                return set("饱和度", v, $"{System.Math.Round(v * 100)}%" + HotRange.EdgeText(edge), IcSat);
            }
            case "speedUp": case "speedDown":   // 分区的速度看 ZoneMath.SpeedKind:有的模式用 Speed,分区灯效用 FxSpeed,别的没有速度
            {
                double dir = id == "speedUp" ? 0.10 : -0.10;
                switch (ZoneMath.SpeedKind(c.Mode))
                {
                    // Speed runs from 0.25 to 3, so (v - 0.25) / 2.75 maps it to 0..1 for the bar.
                    // For example, 1× fills about 0.27 of it.
                    case "speed": { var (v, edge) = HotRange.Step(l.Board.Id, "speed", c.Speed, dir, 0.25, 3, 1, HotRange.R20); apply(x => { x.Speed = v; return x; }); return set("速度", (v - .25) / 2.75, $"{v:0.##}×" + HotRange.EdgeText(edge), IcSpeed); }
                    case "fxSpeed":
                        if (HiveStrip.FxLocked(c.Fx)) return none(IcLock, L10n.L("分区灯效需要 Pro"), label);
                        { var (v, edge) = HotRange.Step(l.Board.Id, "speed", c.FxSpeed, dir, 0.25, 3, 1, HotRange.R20); apply(x => { x.FxSpeed = v; return x; }); return set("速度", (v - .25) / 2.75, $"{v:0.##}×" + HotRange.EdgeText(edge), IcSpeed); }
                }
                return none(IcSpeed, L10n.L("这个灯效没有速度"), label + " · " + L10n.L(HiveStrip.ModeTitle(c.Mode)));
            }
            case "toggleLightsOff": case "togglePause":
            {
                // off is worked out once, before anything is toggled. True means at least one zone
                // is lit and this press turns the lit ones off. The notice and Feedback use this
                // value, not a fresh read.
                bool off = zs.Any(z => HiveStrip.Get(p, z).Mode != "off");
                for (int i = 0; i < zs.Length; i++) if ((HiveStrip.Get(p, zs[i]).Mode != "off") == off) HiveStrip.ToggleZone(p, zs[i]);   // 按这几个分区之和:有一个亮着就全灭,否则全亮
                KmZones.Feedback(l.Board, !off, zs.ToArray());  l.Player.WakeFeedback();
                return none(IcSun, L10n.L(off ? "{0} 已关" : "{0} 已开", label), off ? L10n.L("再按一次亮回来") : L10n.L(HiveStrip.ModeTitle(HiveStrip.Get(p, zs[0]).Mode)));
            }
            case "nextFavorite": case "prevFavorite":
            case "randomEffect":
            {
                bool rnd = id == "randomEffect";
                var pool = new System.Collections.Generic.List<string>();
                if (rnd)
                    pool = KmZones.FxList.Where(n => !HiveStrip.FxLocked(n)).ToList();
                else
                    foreach (var k in FavStore.Load())
                    {
                        if (k.StartsWith("gif:")) continue;
                        string n = k;
                        if (k.StartsWith("fam:"))   // 存的是「灯效家族」:换成这一行装着的那款,不能用就取家族里第一款能用的
                        {
                            var fam = k[4..]; var chosen = Settings.String(p + "palette." + fam);
                            // The remembered variant is used only if it still belongs to this
                            // family, exists and is usable. Otherwise the first usable one in the
                            // family is taken, or null, which the check below skips.
                            n = chosen != null && KmZones.FamKey(chosen) == fam && HiveStrip.FxLib.ContainsKey(chosen) && !HiveStrip.FxLocked(chosen) ? chosen : KmZones.FxList.FirstOrDefault(x => KmZones.FamKey(x) == fam && !HiveStrip.FxLocked(x));
                        }
                        if (n != null && HiveStrip.FxLib.ContainsKey(n) && !HiveStrip.FxLocked(n) && !pool.Contains(n)) pool.Add(n);
                    }
                if (pool.Count == 0) return none(IcStar, L10n.L("收藏里没有{0}能用的灯效", label));
                string cur = c.Mode == "fx" ? HiveStrip.FxName(c.Fx) : "";
                string n1 = rnd ? pool[System.Random.Shared.Next(pool.Count)] : ZoneMath.CycleFx(pool, cur, id == "nextFavorite" ? 1 : -1, KmZones.FamKey);
                apply(x => { x.Mode = "fx"; x.Fx = n1; return x; });
                return none(IcStar, label + " " + L10n.L(rnd ? "随机 {0} / {1} · {2}" : "收藏 {0} / {1} · {2}", pool.IndexOf(n1) + 1, pool.Count, L10n.FxTitle(n1)));
            }
            case "toggleFavorite":
            {
                if (c.Mode != "fx") return none(IcStar, L10n.L("这个灯效不能收藏"), label);
                // This uses the same key form as the keyboard-wide favourite toggle, so a family
                // saved here matches the one saved there.
                string cur = HiveStrip.FxName(c.Fx); var k = (KmZones.FamKey(cur) is string fam ? "fam:" + fam : null) ?? cur;
                var favs = FavStore.Load();
                bool removed = favs.RemoveAll(x => x == k) > 0; if (!removed) favs.Add(k);
                FavStore.Save(favs); foreach (var f in Application.OpenForms.OfType<LightsWebForm>()) f.SendGroups();
                return none(IcStar, L10n.L(removed ? "已取消收藏" : "已收藏"), label + " · " + L10n.FxTitle(cur));
            }
            // 以下只作用于轴灯,分区只给提示
            case "nextOverlay": case "prevOverlay": case "toggleOverlay": case "toggleOverlayOnly":
                // While the target routes these ids, they stop here with a notice, so the
                // keyboard-wide versions are not reached.
                return none(IcLayers, L10n.L("叠加只作用于轴灯"), label);
            case "toggleGame":
                return none(IcKb, L10n.L("游戏联动只作用于轴灯"), label);
            case "toggleMusic":
                return none(IcMusic, L10n.L("音乐自动切换只作用于轴灯"), label);
            case "toggleFreeze":
                return none(IcPause, L10n.L("分区暂不支持暂停定格"), label);
            case "nextEffect": case "prevEffect":   // 上 / 下一个灯效:在能用的分区灯效里循环
            {
                int dir = id == "nextEffect" ? 1 : -1;
                if (!KmZones.FxList.Any(x => !HiveStrip.FxLocked(x)))   // 一个能用的灯效都没有:在模式之间切
                {
                    string next = ZoneMath.CycleMode(c.Mode, dir, false);
                    apply(x => { x.Mode = next; return x; });
                    return none(IcPlay, label + " · " + L10n.L(HiveStrip.ModeTitle(next)));
                }
                var list = KmZones.FxList.Where(x => !HiveStrip.FxLocked(x)).ToList();
                // Outside fx mode, the zone's stored effect is switched on without stepping, so
                // the first press shows the effect it already had. A null from CycleFx keeps the
                // current effect as well.
                var curFx = HiveStrip.FxName(c.Fx); string n = c.Mode == "fx" ? (ZoneMath.CycleFx(list, curFx, dir, KmZones.FamKey) ?? curFx) : curFx;
                apply(x => { x.Mode = "fx"; x.Fx = n; return x; });
                // Matching is by family, so any variant counts as its family's place. With no
                // match, the count is left out of the notice.
                int hit = list.FindIndex(x => (KmZones.FamKey(x) ?? x) == (KmZones.FamKey(n) ?? n));
                return new KMHudInfo($"{label} {L10n.L("灯效")}{(hit >= 0 ? $" {hit + 1} / {list.Count}" : "")} · {name}", IcPlay, L10n.FxTitle(n), null);
            }
            case "nextPalette": case "prevPalette":   // 换配色:纯色类模式在预设颜色里换,分区灯效在同家族的款式里换
                if (c.Mode is "solid" or "breathe" or "chase" or "meteor" or "wave" or "music")
                {
                    var list = ReactiveEffect.ColorPresets.Select(x => x.hex).ToList();
                    string n = ZoneMath.Ring(list, HiveStrip.HexOf(c.R, c.G, c.B), id == "nextPalette" ? 1 : -1);
                    var rgb = HiveStrip.RgbOf(n); apply(x => { x.R = rgb.r; x.G = rgb.g; x.B = rgb.b; x.Rainbow = false; return x; });
                    return none(IcSat, label + " · " + L10n.L(ReactiveEffect.ColorPresets.First(x => x.hex == n).name));
                }
                if (c.Mode != "fx") return none(IcSat, L10n.L("这个灯效没有配色可换"), label + " · " + L10n.L(HiveStrip.ModeTitle(c.Mode)));
                if (HiveStrip.FxLocked(c.Fx)) return none(IcLock, L10n.L("分区灯效需要 Pro"), label);
                {
                    var curFx = HiveStrip.FxName(c.Fx); var fam = ReactiveEffect.Family(curFx);
                    if (fam == null) return none(IcSat, L10n.L("这个灯效没有配色可换"), label + " · " + L10n.FxTitle(curFx));
                    var list = ReactiveEffect.Variants(fam.Value.key).Select(x => x.Name).Where(x => HiveStrip.FxLib.ContainsKey(x) && (pro || !HiveStrip.FxLocked(x))).ToList();
                    // At least two usable variants are needed. Otherwise nothing is written and
                    // only the notice is shown.
                    var n = list.Count > 1 ? ZoneMath.Ring(list, curFx, id == "nextPalette" ? 1 : -1) : null; if (n == null) return none(IcSat, L10n.L("这个灯效没有配色可换"), label + " · " + L10n.FxTitle(curFx));
                    apply(x => { x.Fx = n; return x; });
                    string name2 = label + " " + L10n.L("配色 {0} / {1} · {2}", list.IndexOf(n) + 1, list.Count, name), icon2 = IcSat;
                    var fam2 = ReactiveEffect.Family(n); string first2 = fam2 == null ? L10n.FxTitle(n) : L10n.Dotted(fam2.Value.var);
                    return new KMHudInfo(name2, icon2, first2, L10n.L(fam.Value.family));
                }
            case "toggleFlipH": case "toggleFlipV": case "clearTransform": case "toggleReverse": case "nextTransform":   // 反向 / 翻转:分区只有 Cfg.Reverse,这几个动作都当反向开关
            {
                if (!ZoneMath.RevOk(c.Mode)) return none(IcHelp, L10n.L("这个模式不能反向"), label + " · " + L10n.L(HiveStrip.ModeTitle(c.Mode)));
                if (c.Mode == "fx" && HiveStrip.FxLocked(c.Fx)) return none(IcLock, L10n.L("分区灯效需要 Pro"), label);
                // clearTransform always turns reverse off. The other ids flip the first zone's
                // value and write it to every zone.
                bool on = id != "clearTransform" && !c.Reverse;
                apply(x => { x.Reverse = on; return x; });
                return none(IcPlay, label + " · " + L10n.L("反向") + " · " + L10n.L(on ? "开" : "关"), L10n.L(HiveStrip.ModeTitle(c.Mode)));
            }
            default: return null;
        }
    }

    static KMHudInfo Do(Lights l, string id)
    {
        var p = l.Player; string name = L10n.Device(l.Title);
        KMHudInfo none(string ic, string big, string small = null) => new(name, ic, L10n.L(big), L10n.L(small));
        // Zone goes first. It returns null when the current control target does not take this
        // action or has no zones, and only then does the keyboard-wide switch below run. An id
        // handled in both places therefore acts on the zones whenever the target routes it.
        var z = Zone(l, id, name); if (z != null) return z;
        switch (id)
        {
            case "toggleFreeze":
            { var on = p.ToggleFreeze(); return on == null ? none(IcPause, "灯效没在播放") : none(on.Value ? IcPause : IcPlay, on.Value ? "已暂停" : "继续", on.Value ? "画面定格,再按一次接着播" : L10n.FxTitle(p.CurrentName)); }
            case "randomEffect": case "nextEffect": case "prevEffect":  // 随机 / 上一个 / 下一个灯效:同一家族的几款只占一个
            {
                var list = new System.Collections.Generic.List<(string title, System.Action run, bool cur)>();
                var seen = new System.Collections.Generic.HashSet<string>();
                foreach (var r in l.Reactives)
                {
                    var fam = ReactiveEffect.Family(r.Name);
                    var key = fam?.key ?? r.Name;
                    if (!seen.Add(key)) continue;   // 同一家族的几款只抽一个
                    // A family stands for the variant this board has chosen. If that variant is
                    // not among the reactives, the first one met in the family is used.
                    var rr = fam == null ? r : l.Reactives.FirstOrDefault(x => x.Name == l.ChosenVariant(fam.Value.key)) ?? r;
                    if (Pro.Locked(rr) && !ProOk) continue;
                    // An entry is current when any variant of its family is playing, not only the
                    // listed one, so stepping moves off the family instead of landing on it again.
                    list.Add((fam != null ? L10n.L(fam.Value.family) : L10n.FxTitle(rr.Name), new System.Action(() => l.Play(rr)), p.Playing && p.CurrentReactive != null && (ReferenceEquals(p.CurrentReactive, rr) || (fam != null && ReactiveEffect.Family(p.CurrentReactive.Name)?.key == fam.Value.key))));
                }
                // Animated effects follow the reactive ones and count as current only when no
                // reactive is playing.
                foreach (var g in l.Effects) list.Add((g.Title, new System.Action(() => l.Play(g)), p.Playing && p.CurrentReactive == null && p.Current == g));
                if (list.Count == 0) return none(IcHelp, "没有可放的灯效");
                int dir = id == "nextEffect" ? 1 : -1, at = list.FindIndex(x => x.cur);
                // C# % keeps the sign of the left side, so the count is added back before the
                // second %. With 5 entries, at 0 and dir -1 gives (-1 % 5 + 5) % 5 = 4, the last
                // one. When nothing in the list is current, next starts at the first entry and
                // previous at the last.
                int n = id == "randomEffect" ? System.Random.Shared.Next(list.Count) : at >= 0 ? ((at + dir) % list.Count + list.Count) % list.Count : dir > 0 ? 0 : list.Count - 1;
                list[n].run();
                l.AutoSyncEffect(false);
                return new KMHudInfo(L10n.L(id == "randomEffect" ? "随机 {0} / {1} · {2}" : "灯效 {0} / {1} · {2}", n + 1, list.Count, name), IcPlay, list[n].title);
            }
            case "togglePause":
            {
                var wasPlaying = p.Playing;
                // With nothing played before, there is nothing to resume, so only a notice is
                // shown.
                if (wasPlaying) { l.Stop(feedback: true); l.AutoSyncStop(); } else if (l.LastName != null) { l.Resume(feedback: true); l.AutoSyncEffect(true); } else return none(IcPlay, "还没有放过灯效");
                return none(wasPlaying ? IcStop : IcPlay, wasPlaying ? "已停止灯效" : "已继续灯效", wasPlaying ? "键盘回到自带灯效" : L10n.FxTitle(l.LastName));
            }
            case "nextFavorite": case "prevFavorite":   // 在收藏列表里上/下一个,循环
            {
                int dir = id == "nextFavorite" ? 1 : -1;
                var list = new System.Collections.Generic.List<(string key, string title, System.Action run, string why)>();   // why 非空:这一行这次放不了,跳过
                // The "g:" and "r:" prefixes keep an animated effect and a reactive of the same
                // name apart, and they match the form of curKey below.
                var have = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);   // 同一款只占一行
                foreach (var k in FavStore.Load())   // 收藏里的“gif:名称”是动图灯效
                {
                    if (k.StartsWith("gif:"))
                    {
                        var g = l.Effects.FirstOrDefault(x => x.Name == k[4..]);
                        if (g != null && have.Add("g:" + g.Name)) list.Add(("g:" + g.Name, g.Title, () => l.Play(g), null));
                        continue;
                    }
                    string n = k.StartsWith("fam:") ? l.ChosenVariant(k[4..]) : k;   // “fam:家族”换成这个家族选中的那款
                    if (n != null)
                    {
                        var r = l.Reactives.FirstOrDefault(x => x.Name == n);
                        if (r != null && have.Add("r:" + r.Name)) { var fam = ReactiveEffect.Family(r.Name); list.Add(("r:" + r.Name, fam != null ? L10n.L(fam.Value.family) : L10n.FxTitle(r.Name), () => l.Play(r), Pro.Locked(r) && !ProOk ? "要 Pro" : null)); }
                    }
                }
                if (list.Count == 0) return none(IcStar, "还没有收藏的灯效", "在灯效列表里点 ☆ 收藏");
                string curKey = !p.Playing ? null : p.CurrentReactive != null ? "r:" + p.CurrentReactive.Name : p.Current != null ? "g:" + p.Current.Name : null;   // 正在放的
                int n0 = curKey == null ? -1 : list.FindIndex(x => x.key == curKey);
                var skipped = new System.Collections.Generic.List<string>();
                // Locked rows stay in the list so the counts and positions match the favourites,
                // but the step passes over them. Null means no row could play.
                int? i = FavNav.Step(list.Count, n0 < 0 ? null : n0, dir, j => { if (list[j].why == null) return true; skipped.Add(list[j].title + "(" + list[j].why + ")"); return false; });   // 跳过的原因写进日志
                if (skipped.Count > 0) KMLog.Write(l.Title + " 跳过 " + string.Join("、", skipped), "[收藏切换]");
                if (i == null) return none(IcStar, "没有可放的灯效");
                list[i.Value].run();
                KMLog.Write($"{l.Title} {(dir > 0 ? "下一个" : "上一个")} {(n0 < 0 ? "不在收藏里" : $"{n0 + 1}")} → {i.Value + 1}/{list.Count}「{list[i.Value].title}」", "[收藏切换]");
                return new KMHudInfo(L10n.L("收藏 {0} / {1} · {2}", i.Value + 1, list.Count, name), IcStar, list[i.Value].title);
            }
            case "brightUp": case "brightDown":
            {
                var (v, edge) = HotRange.Step(l.Board.Id, "bright", p.Brightness, id == "brightUp" ? 0.05 : -0.05, 0.05, 2, 100, HotRange.R100);
                l.SetBright(v); l.AutoSyncParams(); p.ShowBrightOsd();
                // Brightness goes up to 2, so the bar is Brightness / 2, and 100% fills half of
                // it.
                return new KMHudInfo(L10n.L("亮度") + " · " + name, p.Brightness / 2, $"{System.Math.Round(p.Brightness * 100)}%" + HotRange.EdgeText(edge), IcSun);
            }
            case "satUp": case "satDown":
            {
                var (v, edge) = HotRange.Step(l.Board.Id, "sat", p.BaseSat, id == "satUp" ? 0.05 : -0.05, 0, 1, 100, HotRange.R100);
                l.SetBaseSat(v, null); l.AutoSyncParams(); p.ShowLevelOsd(p.BaseSat);
                return new KMHudInfo(L10n.L("饱和度") + " · " + name, p.BaseSat, $"{System.Math.Round(p.BaseSat * 100)}%" + HotRange.EdgeText(edge), IcSat);
            }
            case "speedUp": case "speedDown":
            {
                if (!p.Playing) return none(IcSpeed, "灯效没在播放");
                if (p.CurrentReactive?.Music == true) return none(IcSpeed, "这个灯效没有速度", "音乐律动跟着声音走");
                var (v, edge) = HotRange.Step(l.Board.Id, "speed", p.Speed, id == "speedUp" ? 0.1 : -0.1, 0.25, 3, 1, HotRange.R100);
                p.Speed = v; l.SetSpeed(p.Speed); l.AutoSyncParams(); p.ShowLevelOsd((p.Speed - .25) / 2.75);
                return new KMHudInfo(L10n.L("速度") + " · " + name, (p.Speed - .25) / 2.75, $"{p.Speed:0.##}×" + HotRange.EdgeText(edge), IcSpeed);
            }
            case "toggleFavorite":
            {
                if (!p.Playing) return none(IcStar, "灯效没在播放");
                // Keys take the forms the favourite stepping reads: "fam:" plus the family key,
                // "gif:" plus the animated effect name, or the plain reactive name. Because a
                // family is saved by its key, toggling from any of its variants adds or removes
                // the same entry.
                string key = p.CurrentReactive is { } rr ? (ReactiveEffect.Family(rr.Name) is { } fam ? "fam:" + fam.key : rr.Name) : p.Current != null ? "gif:" + p.Current.Name : null;
                if (key == null) return none(IcStar, "这个灯效不能收藏");
                var favs = FavStore.Load();
                bool removed = favs.RemoveAll(x => x == key) > 0;
                if (!removed) favs.Add(key);
                FavStore.Save(favs);
                foreach (var f in Application.OpenForms.OfType<LightsWebForm>()) f.SendGroups();   // 开着的灯效窗口刷新收藏态
                return none(IcStar, removed ? "已取消收藏" : "已收藏", L10n.FxTitle(p.CurrentName));
            }
            case "toggleLightsOff":
                // The level is saved before fading out so the next press can bring it back, and
                // anything at or under 0.001 counts as dark.
                if (p.Brightness > 0.001) { Settings.Set(l.P + "kmLitBright", p.Brightness); p.FadeBrightness(0); return none(IcSun, "已灭灯", "再按一次亮回来"); }
                // On restore the saved level comes first, then the "bright" setting, then 1. It is
                // never below 0.05, so this press always lights the board.
                p.FadeBrightness(System.Math.Max(0.05, Settings.Double(l.P + "kmLitBright", Settings.Double(l.P + "bright", 1))));
                return none(IcSun, "已亮灯", L10n.L("亮度 {0}%", System.Math.Round(p.Brightness * 100)));
            case "toggleKeyLeds":   // 轴灯开关,灯箱 / 灯带照常
            {
                var cap = KmZones.Caps(l.Board);
                if (!cap.Strip && !cap.Logo) return none(IcHelp, "这块键盘没有分区灯光");
                bool now = HiveStrip.ToggleKeys(l.P);
                KmZones.Feedback(l.Board, now, new[] { "keys" });  l.Player.WakeFeedback();
                return none(IcSun, now ? "轴灯 已开" : "轴灯 已关", now ? null : cap.Strip ? "灯箱 / 灯带照常，再按一次亮回来" : "再按一次亮回来");
            }
            case "toggleLogoLeds":
            {
                var cap = KmZones.Caps(l.Board);
                if (!cap.Logo) return none(IcHelp, L10n.L("这块键盘没有{0}", L10n.L("Logo 灯")));
                bool now = KmZones.ToggleLogo(l.Board);
                var logo = KmZones.LogoZone(l.Board);
                KmZones.Feedback(l.Board, now, logo != null ? new[] { logo.Id } : System.Array.Empty<string>());  l.Player.WakeFeedback();
                return none(IcSun, L10n.L(now ? "{0} 已开" : "{0} 已关", L10n.L("Logo 灯")), now ? null : "再按一次亮回来");
            }
            case "cycleZoneTarget":   // 换下一个控制对象,之后的分区功能都对着它
            {
                var cur = KmZones.CycleTarget(l.Board);
                if (cur == null) return none(IcHelp, "这块键盘没有灯箱");
                l.Player.WakeFeedback();
                string next = ZoneMath.NextTarget(cur, KmZones.TargetGroups(l.Board).Select(g => g.Target).ToList());
                return new KMHudInfo(name, IcLayers, L10n.L("控制：{0}", L10n.L(KmZones.TargetTitle(cur))), L10n.L("再按一次切到{0}", L10n.L(KmZones.TargetTitle(next))));
            }
            case "linkZones":   // 三区联动:轴灯 / 灯箱 / 灯带一起跟着灯光开关 / 模式
            {
                var now = KmZones.ToggleLink(l.Board); if (now == null) return none(IcHelp, "这块键盘没有灯箱");
                KmZones.Feedback(l.Board, now.Value, KmZones.AllParts(l.Board), true);  l.Player.WakeFeedback();
                return new KMHudInfo(name, IcLink, L10n.L(now == true ? "三区联动 · 开" : "三区联动 · 关"), L10n.L(now == true ? "灯箱 / 灯带跟随轴灯，控制对象回到轴灯" : "灯箱 / 灯带回到各自原来的设置"));
            }
            case "toggleSideLeds": case "toggleRearLeds":   // 灯带一起开关;灯箱(以及只认 toggleRearLeds 的键盘上的灯带键)按分区开关,没有灯箱时个别键盘回落到 ambient
            {
                // Boards listed under toggleRearLeds in BoardOnly take the per-zone path below for
                // toggleSideLeds as well.
                if (id == "toggleSideLeds" && !(KMPeldera.BoardOnly.TryGetValue("toggleRearLeds", out var only) && only.Contains(l.Board.Id)))
                {
                    var cap = KmZones.Caps(l.Board);
                    if (!cap.Strip) return none(IcHelp, "这块键盘没有灯带");
                    bool on = KmZones.ToggleStrips(l.Board);
                    KmZones.Feedback(l.Board, on, KmZones.StripParts(l.Board));  l.Player.WakeFeedback();
                    return none(IcSun, L10n.L(on ? "{0} 已开" : "{0} 已关", L10n.L("灯带")), on ? null : "再按一次亮回来");
                }
                var strips = l.Board.Strips;
                var hit = strips.FirstOrDefault(z => z.Id == KMPeldera.ZoneOf[id]);
                // Only the one board named here falls back to its ambient zone, and the notice
                // then uses that zone's own name.
                if (hit == null && id == "toggleRearLeds" && l.Board.Id == "brabenor-made84v2") hit = strips.FirstOrDefault(z => z.Id == "ambient");
                if (hit == null) return none(IcHelp, id == "toggleRearLeds" ? "这块键盘没有灯箱" : "这块键盘没有灯带");
                string what = hit.Id == "ambient" ? hit.Name : id == "toggleRearLeds" ? "灯箱" : "灯带";
                var mode = HiveStrip.ToggleZone(l.P, hit.Id);
                KmZones.Feedback(l.Board, mode != "off", new[] { hit.Id });  l.Player.WakeFeedback();
                return none(IcSun, L10n.L(mode == "off" ? "{0} 已关" : "{0} 已开", L10n.L(what)), mode == "off" ? "再按一次亮回来" : L10n.L(HiveStrip.ModeTitle(mode)));
            }
            // 换配色:可自定颜色的灯效换预设颜色,否则在同家族的几款之间换
            case "nextPalette": case "prevPalette":
            {
                int dir = id == "nextPalette" ? 1 : -1;
                if (p.Playing && p.CurrentReactive is { } cc && ReactiveEffect.CustomColorKeys.ContainsKey(cc.Name))
                {
                    var presets = ReactiveEffect.ColorPresets;
                    int hit = System.Array.FindIndex(presets, x => string.Equals(x.hex, ReactiveEffect.CustomHex(cc.Name), System.StringComparison.OrdinalIgnoreCase));
                    // The custom colour is matched to a preset ignoring case. A colour that is not
                    // a preset steps to the first preset or the last.
                    int n = hit >= 0 ? ((hit + dir) % presets.Length + presets.Length) % presets.Length : (dir > 0 ? 0 : presets.Length - 1);
                    ReactiveEffect.SetCustomColor(cc.Name, presets[n].hex); l.AutoSyncParams();
                    return new KMHudInfo(L10n.L("配色 {0} / {1} · {2}", n + 1, presets.Length, name), IcSat, L10n.L(presets[n].name), L10n.FxTitle(cc.Name));
                }
                if (p.Playing)
                {
                    var cur = p.CurrentReactive;
                    if (cur != null && ReactiveEffect.Family(cur.Name) is { } fam)   // 正在放的灯效有家族:在家族的几款之间换
                    {
                        var items = l.Reactives.Where(x => x.Ambient && ReactiveEffect.Family(x.Name)?.key == fam.key && (ProOk || !Pro.Locked(x))).ToList();
                        // Stepping within a family needs at least two usable ambient variants.
                        // With fewer, the notice below reports that there is no palette to change.
                        if (items.Count >= 2)
                        {
                            int hit = items.FindIndex(x => x.Name == cur.Name);
                            // If the playing variant is not in the list, both directions go to the
                            // first one.
                            int n = hit >= 0 ? ((hit + dir) % items.Count + items.Count) % items.Count : 0;
                            l.Play(items[n]); l.AutoSyncEffect(false);
                            var fam3 = ReactiveEffect.Family(items[n].Name);
                            return new KMHudInfo(L10n.L("配色 {0} / {1} · {2}", n + 1, items.Count, name), IcSat, fam3 == null ? L10n.FxTitle(items[n].Name) : L10n.Dotted(fam3.Value.var), L10n.L(fam.family));
                        }
                    }
                }
                return none(IcSat, "这个灯效没有配色可换");
            }
            case "toggleFlipH": case "toggleFlipV": case "toggleReverse": case "clearTransform": case "nextTransform":   // 反向 / 翻转 / 变换:走 Lights.Transform
                var t = l.Transform;
                switch (id) { case "toggleFlipH": t = t with { FlipH = !t.FlipH }; break; case "toggleFlipV": t = t with { FlipV = !t.FlipV }; break; case "toggleReverse": t = t with { Reverse = !t.Reverse }; break; case "nextTransform":   // 正常 → 水平 → 垂直 → 两个 → 倒放
                        var order = new[] { new Transform(false, false, false), new Transform(true, false, false), new Transform(false, true, false), new Transform(true, true, false), new Transform(false, false, true) };
                        // If the current transform is not one of the five, IndexOf gives -1 and
                        // the step lands on the first, plain one.
                        t = order[(System.Array.IndexOf(order, l.Transform) + 1) % order.Length]; break;
                    default: t = new Transform(false, false, false); break; }
                // The Pro check runs on the result, so turning every flag off, including
                // clearTransform, needs no Pro.
                if ((t.FlipH || t.FlipV || t.Reverse) && !ProOk) return none(IcLock, "翻转 / 倒放需要 Pro");
                l.SetTransform(t); l.AutoSyncParams();
                var bits = new[] { t.FlipH ? "水平翻转" : null, t.FlipV ? "垂直翻转" : null, t.Reverse ? "倒放" : null }.Where(x => x != null).Select(x => L10n.L(x)).ToList();
                return id == "toggleFlipH" ? none(IcPlay, "水平翻转 · " + (t.FlipH ? "开" : "关")) : id == "toggleFlipV" ? none(IcPlay, "垂直翻转 · " + (t.FlipV ? "开" : "关")) : id == "toggleReverse" ? none(IcPlay, "倒放 · " + (t.Reverse ? "开" : "关")) : none(IcPlay, bits.Count > 0 ? L10n.L("变换:{0}", string.Join(" + ", bits)) : "变换已关闭");
            case "nextOverlay": case "prevOverlay":
            {
                if (!ProOk) return none(IcLock, "按键叠加需要 Pro");
                var layers = l.Overlays;
                if (layers.Length == 0) return none(IcLayers, "没有可用的叠加效果");
                int dir = id == "nextOverlay" ? 1 : -1;
                var cur = p.CurrentOverlay;
                int n0 = cur == null ? -1 : System.Array.FindIndex(layers, o => o.Name == cur.Name);
                int n = n0 < 0 ? (dir > 0 ? 0 : layers.Length - 1) : ((n0 + dir) % layers.Length + layers.Length) % layers.Length;
                l.SetOverlay(layers[n]); l.AutoSyncParams();
                return new KMHudInfo(L10n.L("叠加 {0} / {1} · {2}", n + 1, layers.Length, name), IcLayers, L10n.FxTitle(layers[n].Name));
            }
            case "toggleOverlay":
            {
                // Closing needs no Pro. The name is kept so that opening again brings back the
                // same overlay when it still exists.
                if (p.CurrentOverlay != null) { Settings.Set(l.P + "kmLastOverlay", p.CurrentOverlay.Name); l.SetOverlay(null); l.AutoSyncParams(); return none(IcLayers, "已关闭叠加"); }
                if (!ProOk) return none(IcLock, "按键叠加需要 Pro");
                var last = Settings.String(l.P + "kmLastOverlay");
                var ov = l.Overlays.FirstOrDefault(o => o.Name == last) ?? l.Overlays.FirstOrDefault();
                if (ov == null) return none(IcLayers, "没有可用的叠加效果");
                l.SetOverlay(ov); l.AutoSyncParams(); return none(IcLayers, "已打开叠加", L10n.FxTitle(ov.Name));
            }
            case "toggleOverlayOnly":
            {
                // Switching overlay-only off is always allowed. Only switching it on needs Pro.
                if (!ProOk && !p.OverlayOnly) return none(IcLock, "按键叠加需要 Pro");
                p.OverlayOnly = !p.OverlayOnly;
                if (p.OverlayOnly && p.CurrentOverlay == null && l.Overlays.Length > 0) l.SetOverlay(l.Overlays[0]);
                return none(IcLayers, "只看叠加 · " + (p.OverlayOnly ? "开" : "关"), p.OverlayOnly ? L10n.FxTitle(p.CurrentOverlay?.Name) : null);
            }
            case "toggleGame":
                GameLink.On = !GameLink.On;
                return none(IcKb, "游戏联动 · " + (GameLink.On ? "开" : "关"));
            case "toggleMusic":   // 放音乐自动切换要 Pro
                if (!ProOk) return none(IcLock, "放音乐自动切换需要 Pro");
                l.AutoMusic = !l.AutoMusic; l.AutoSyncMusic();
                return none(IcMusic, "放音乐自动切换 · " + (l.AutoMusic ? "开" : "关"), "放音乐时自动切到律动灯效");
            case "openLights":
                TrayApp.Instance?.OpenBoard(l.Id);
                return none(IcKb, "打开灯效窗口");
            // An unknown id is shown as the notice text, as it stands.
            default: return none(IcHelp, id);
        }
    }
}
