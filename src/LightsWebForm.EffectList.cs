using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery;

/// <summary>灯光页 = WebView2 + 唯一一份 lights.html，和引擎页一样的换肤路子。</summary>
internal sealed partial class LightsWebForm : Form
{
    private string Thumb(ReactiveEffect r)
    {
        if (thumbCache.TryGetValue(Id(r), out var cached)) return cached;
        try
        {
            var show = ShowStore.DefOf(r.Name);
            cached = show != null ? ShowThumbOf(show) : Convert.ToBase64String(r.DemoFrame(L.Keys));
        }
        catch (Exception e)
        {
            Log($"缩略图出错 {r.Name}:{e.GetType().Name} {e.Message}");
            // A failed render is cached too, as a blank frame of 128 slots by three colour bytes,
            // so it is not retried until the cache entry is dropped in Groups.
            cached = Convert.ToBase64String(new byte[128 * 3]);
        }
        return thumbCache[Id(r)] = cached;
    }

    /// <summary>灯光秀的缩略图：把每一段拿到的「那一刻」画面按时间排在一起。</summary>
    private string ShowThumbOf(ShowDef d)
    {
        // The key is the whole show definition as JSON, so any edit to the show misses this cache
        // instead of hitting a stale picture.
        var key = ShowCore.ToJson(new[] { d });
        if (showThumbCache.TryGetValue(key, out var hit)) return hit;
        var ks = L.Keys;
        const int N = 6 * 64;
        // 按键的横坐标摆，而不是硬拼一排
        var pos = Enumerable.Repeat(double.NaN, 128).ToArray();
        var covered = new List<int>();
        if (ks.Length > 0)
        {
            // Key x positions are scaled to 0..1. For example, Cx from 10 to 410 puts a key at 210
            // on 0.5. Math.Max(1, …) stops a divide by zero when every key shares one x.
            double x0 = ks.Min(k => k.Cx), x1 = ks.Max(k => k.Cx);
            foreach (var k in ks)
                if ((uint)k.Slot < 128) { pos[k.Slot] = (k.Cx - x0) / Math.Max(1, x1 - x0); covered.Add(k.Slot); }
        }
        var times = new List<IReadOnlyList<byte[]>>();
        foreach (int i in ShowThumb.Pick(d.Segs.Count))
        {
            var s = d.Segs[i];
            var frames = new List<byte[]>();
            if (ShowStore.Known(s.Effect, d.Music))     // 认不得的段跳过
                foreach (double t in ShowThumb.Times(d.Dur(i)))
                {
                    byte[] f = null;
                    try { f = ReactiveEffect.WithCustomColor(s.Effect, s.Color, () => CustomFxStore.ZoneFrame(s.Effect, t, ks)); }
                    catch (Exception e) { Log("灯光秀预览图出错 " + s.Effect + "\n" + e.Message); }
                    // A null frame is still added, so each segment's list keeps one entry per
                    // sample time and Build must accept nulls.
                    frames.Add(f);
                }
            // Skipped segments still add an empty list, so the lists keep the order of the picked
            // segments.
            times.Add(frames);
        }
        // The cache is cleared before the new entry goes in, so it never holds more than 65
        // pictures.
        if (showThumbCache.Count > 64) showThumbCache.Clear();   // 攒满就从头来
        return showThumbCache[key] = Convert.ToBase64String(ShowThumb.Build(times, pos, covered, N).Item1);
    }

    /// <summary>分区灯效和灯光秀的缩略图，外加分区灯效家族的配色。</summary>
    private object CfxThumbs()
    {
        var th = new Dictionary<string, string>();
        var ch = new Dictionary<string, string[]>();
        foreach (var r in CustomFxStore.ZoneEffects)
            if (!th.ContainsKey(r.Name))
                try
                {
                    // Time 1000.8 is the fixed moment sampled for every zone thumbnail. When
                    // ZoneFrame returns null nothing is cached, so the next call tries again and
                    // the name gets no thumbnail.
                    if (!cfxThumbCache.TryGetValue(r.Name, out var t1)
                        && CustomFxStore.ZoneFrame(r.Name, 1000.8, L.Keys) is { } fr)
                        cfxThumbCache[r.Name] = t1 = Convert.ToBase64String(fr);
                    if (t1 != null) th[r.Name] = t1;
                    if (ReactiveEffect.Family(r.Name) != null) ch[r.Name] = Hues(r);
                }
                catch (Exception e) { Log("分区缩略图出错 " + r.Name + "\n" + e.Message); }
        // 灯光秀：逐个拼出缩略图
        foreach (var d in ShowStore.Shows)
            try { th[ShowStore.FxName(d)] = ShowThumbOf(d); }
            catch (Exception e) { Log("灯光秀预览图出错 " + d.Name + "\n" + e.Message); }
        return new { t = "cfxThumbs", th, hues = ch };
    }

    /// <summary>灯光秀编辑器要的缩略图、配色、Pro 锁和「新」标记，以及各节目的预览图。</summary>
    private object ShowThumbs(bool music)
    {
        var th = new Dictionary<string, string>();
        var ch = new Dictionary<string, string[]>();
        var fees = new List<string>();
        var fresh = new List<string>();
        foreach (var (name, r) in ShowStore.PickableOf(music))
            try
            {
                // This shares cfxThumbCache with CfxThumbs, keyed by effect name and sampled at
                // the same time.
                if (!cfxThumbCache.TryGetValue(name, out var t2) && CustomFxStore.ZoneFrame(name, 1000.8, L.Keys) is { } fr)
                    cfxThumbCache[name] = t2 = Convert.ToBase64String(fr);
                if (t2 != null) th[name] = t2;
                if (ReactiveEffect.Family(name) != null) ch[name] = Hues(r);
                if (Pro.Locked(r)) fees.Add(name);
                if (ReactiveEffect.IsNew(name)) fresh.Add(name);
            }
            catch (Exception e) { Log("灯光秀缩略图出错 " + name + "\n" + e.Message); }
        var prev = new Dictionary<string, string>();
        foreach (var d in ShowStore.ShowsOf(music))
            try { prev[d.Name] = ShowThumbOf(d); } catch (Exception e) { Log("灯光秀预览图出错 " + d.Name + "\n" + e.Message); }
        return new { t = "showThumbs", kind = music ? "music" : "light", th, hues = ch, pro = fees, nw = fresh, shows = prev };
    }

    /// <summary>这条灯效的配色（#RRGGBB）：单色音乐灯效和多色家族有现成的，其余的从画面里取样并缓存。</summary>
    private string[] Hues(ReactiveEffect r)
    {
        // Order matters: single-colour music effects first, then the ready-made family colours for
        // L.P, and only then a sample. Only sampled hues are cached, and Groups drops them when
        // shows or Agent effects change.
        if (ReactiveEffect.IsMusMono(r.Name)) return ReactiveEffect.MonoHexes();
        var multi = ReactiveEffect.FggMultiHexes(r.Name, L.P);
        if (multi != null) return multi;
        if (!hueCache.TryGetValue(r.Name, out var hexes))
            hueCache[r.Name] = hexes = ReactiveEffect.SampleHues(r, L.Keys).Select(c => $"#{c.R:X2}{c.G:X2}{c.B:X2}").ToArray();
        return hexes;
    }

    private static string Desc(ReactiveEffect r)
    {
        var cfx = CustomFxStore.DisplayName(r.Name);
        // The block count is 0 when no definition is found for the display name.
        if (cfx != null) return L10n.L("分区灯效 · {0} 块 · 右键可编辑 / 复制 / 删除", CustomFxStore.Def(cfx)?.Zones.Count ?? 0);
        var show = ShowStore.DefOf(r.Name);
        if (show != null)
        {
            // Other languages build the line piece by piece through L10n, while Chinese builds it
            // directly below. Keep the two texts in step. A negative TransIndex falls back to the
            // first transition.
            if (!L10n.Zh)
                return L10n.L("{0} · {1} · {2} 段 · 约 {3} 秒。", L10n.L(show.Music ? "音乐灯光秀" : "灯光秀", Array.Empty<object>()), L10n.L(ShowStore.IsBuiltin(show.Name, show.Music) ? ShowStore.Modified(show.Name, show.Music) ? "默认节目（改过）" : "默认节目" : "自建", Array.Empty<object>()), show.Segs.Count, show.Total.ToString("0")) + (show.Every is { } g2 ? L10n.L("每 {0} 秒换一段。", g2.ToString("0")) : "") + (show.Fixed ? L10n.L("段与段之间用「{0}」过渡。", L10n.L(ShowCore.TransInfo[Math.Max(0, ShowCore.TransIndex(show.TrFix))].Item2, Array.Empty<object>())) : L10n.L("段与段之间随机换一种过渡。", Array.Empty<object>())) + L10n.L("列表里这一行的 ✎ 或右键可以编辑节目", Array.Empty<object>());
            var every = show.Every is { } g3 ? $"每 {g3:0} 秒换一段，" : "";
            return $"{(show.Music ? "音乐灯光秀" : "灯光秀")} · {(ShowStore.IsBuiltin(show.Name, show.Music) ? ShowStore.Modified(show.Name, show.Music) ? "默认节目（改过）" : "默认节目" : "自建")} · {show.Segs.Count} 段 · 约 {show.Total:0} 秒。{every}段与段之间{(show.Fixed ? "用「" + ShowCore.TransInfo[Math.Max(0, ShowCore.TransIndex(show.TrFix))].Item2 + "」过渡" : "随机换一种过渡")}。列表里这一行的 ✎ 或右键可以编辑节目";
        }
        var fam = ReactiveEffect.Family(r.Name);
        if (fam is { } f)
        {
            var vars = ReactiveEffect.Variants(f.Item1).Length;
            return Taglines.All.TryGetValue(f.Item2, out var tag) ? L10n.L("{0}。共 {1} 套配色可选", L10n.L(tag, Array.Empty<object>()), vars) : L10n.L("共 {0} 套配色可选", vars);
        }
        if (r.Ambient) return Taglines.All.TryGetValue(r.Name, out var t) ? L10n.L(t, Array.Empty<object>()) : "";
        return ReactiveEffect.Blurbs.TryGetValue(r.Name, out var blurb) ? L10n.L(blurb, Array.Empty<object>()) : "";
    }

    /// <summary>一个灯效的卡片全貌。缩略图给外层缓存，Pro 锁和「新」白点则是每次重点出来的。</summary>
    private object Row(ReactiveEffect r)
    {
        var fam = ReactiveEffect.Family(r.Name);
        var src = CommunityForm.ImportSource(r.Name);
        var show = ShowStore.DefOf(r.Name);      // 卡片上认灯光秀就靠它
        var id = Id(r);
        var fav = FavKey(r);
        var title = AgentFxStore.Get(r.Name)?.Name
                    ?? fam?.Item2 ?? CustomFxStore.DisplayName(r.Name) ?? ShowStore.DisplayName(r.Name) ?? r.Name;
        var fx = AgentFxStore.Get(r.Name)?.EffectName;
        var live = AgentFxStore.Get(r.Name);
        var pal = live != null && AgentFxOptions.UsesPalette(live.Fx) ? AgentFxOptions.Palette(live.Fx) : null;
        var palettes = AgentFxStore.Get(r.Name) is { } fa && AgentFxOptions.UsesPalette(fa.Fx)
            ? FxRuntime.Table["palettes"]!.AsArray()
                .Select(p => new { id = FxRuntime.S(p, "id", ""), name = FxRuntime.S(p, "name", ""),
                                   c = p!["hexes"]!.AsArray().Select(h => h!.GetValue<string>()).ToArray() }).ToArray()
            : null;
        var editLabel = AgentFxText.Text("编辑");
        var menu = AgentFxStore.Get(r.Name) is null
            ? null
            : new[]
            {
                new[] { "edit", AgentFxText.Text("编辑…") },
                new[] { "params", L10n.L("灯效参数", Array.Empty<object>()) },
                new[] { "share", AgentFxText.Text("复制分享码") },
                new[] { "export", AgentFxText.Text("导出文件…") },
                new[] { "rename", AgentFxText.Text("重命名") },
                new[] { "delete", AgentFxText.Text("删除") },
            };
        var cfxTitle = CustomFxStore.DisplayName(r.Name);
        var showTitle = ShowStore.DisplayName(r.Name);
        var fam1 = fam?.Item1;
        var fams = fam == null ? 0 : ReactiveEffect.Variants(fam.Value.Item1).Length;
        var locked = Pro.Locked(r);
        // Agent effects use their own unseen flag instead of the shared new marker.
        var newTag = r.Name.StartsWith("Agent:", StringComparison.Ordinal) ? AgentFxStore.IsUnseen(r.Name) : ReactiveEffect.IsNew(r.Name);
        var fromCommunity = src is null ? null : L10n.L("社区 · {0}", CommunityForm.ImportAuthor(src));
        var authorName = src is null ? null : CommunityForm.ImportAuthor(src);
        // This is -1 without an import source. Otherwise it is where the author's name starts in
        // the localised line, and LastIndexOf takes the inserted copy over any earlier match.
        var authorAt = src is null ? -1 : L10n.L("来自社区 · {0}", CommunityForm.ImportAuthor(src)).LastIndexOf(CommunityForm.ImportAuthor(src), StringComparison.Ordinal);
        var authorPid = src?["authorPid"]?.GetValue<string>();
        var desc = src != null ? CommunityForm.ImportDescription(src) : (AgentFxStore.Get(r.Name)?.Summary ?? Desc(r));
        var mode = r.Ambient ? "ambient" : "reactive";
        var music = r.Music;
        var defc = ReactiveEffect.CustomColorKeys.ContainsKey(r.Name);
        var centers = r.Ambient && Centers.KeyFor(r.Name) != null;
        var thumb = Thumb(r);
        var hues = r.Ambient && fam == null ? Hues(r) : null;
        // A family's keywords are all its variant names, so a search for any variant finds the
        // card.
        var kw = fam != null ? string.Join(" ", ReactiveEffect.Variants(fam.Value.Item1).Select(v => v.Name)) : ReactiveEffect.FxKeywords(r.Name);
        int? scSegs = show == null ? null : show.Segs.Count;
        // This is rounded to one decimal, so 37.46 seconds shows as 37.5.
        double? scSec = show == null ? null : Math.Round(show.Total, 1);
        return new
        {
            id, fk = fav, title, agent = fx, agentPalette = pal, agentPalettes = palettes,
            agentEditTitle = editLabel, agentMenu = menu,
            cfx = cfxTitle, show = showTitle, fam = fam1, n = fams, locked, isNew = newTag, communityTag = fromCommunity,
            communityAuthor = authorName, communityAuthorAt = authorAt, communityPid = authorPid,
            desc, kind = mode, music, cc = defc, hasC = centers,
            th = thumb, hues, alt = kw,
            segN = scSegs, dur = scSec,
        };
    }

    /// <summary>
    /// Every variant of a family shares one "fam:" key, so favouriting one favourites the family.
    /// Groups shows whichever variant is chosen now.
    /// </summary>
    private static string FavKey(ReactiveEffect r) => ReactiveEffect.Family(r.Name) is { } f ? "fam:" + f.Item1 : r.Name;
    /// <summary>GIF 的收藏键</summary>
    private static string FavKey(GifEffect g) => "gif:" + g.Name;
    /// <summary>
    /// This reloads the store on every read. Read it once per loop.
    /// </summary>
    private static List<string> Favs => FavStore.Load();

    /// <summary>灯光页列表的全部分组。</summary>
    private object Groups()
    {
        // 社区导入的来源信息先补齐，下面的 Row(r) 才认得出
        CommunityForm.BackfillImports();
        var groups = new List<object>();
        var favs = new List<object>();
        // 被隐藏的灯效，下面各组都不列
        var hide = MonoHide();
        // 灯光秀改过了：它们的缩略图和配色按现在的样子重算
        if (showVer != ShowStore.Version)
        {
            showVer = ShowStore.Version;
            // thumbCache keys carry the "r:" prefix from Id, while hueCache keys are bare effect
            // names. This must run before the first Row below, or the show rows would reuse old
            // pictures.
            foreach (var k in thumbCache.Keys.Where(k => k.StartsWith("r:灯光秀:") || k.StartsWith("r:音乐灯光秀:")).ToList()) thumbCache.Remove(k);
            foreach (var k in hueCache.Keys.Where(k => k.StartsWith("灯光秀:") || k.StartsWith("音乐灯光秀:")).ToList()) hueCache.Remove(k);
        }
        // 灯光秀和音乐灯光秀各自单开一组
        groups.Add(new { g = "灯光秀", show = true, music = false, rows = L.Reactives.Where(x => ShowStore.DisplayName(x.Name) != null && !ShowStore.IsMusic(x.Name)).Select(Row).ToList() });
        groups.Add(new { g = "音乐灯光秀", show = true, music = true, rows = L.Reactives.Where(x => ShowStore.IsMusic(x.Name)).Select(Row).ToList() });
        // 收藏组：按收藏顺序列出，隐藏的和重复的跳过
        var seenFav = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in Favs)
        {
            // key[4..] strips the four-character "gif:" prefix, and likewise "fam:" below.
            if (key.StartsWith("gif:"))
            {
                var g = L.Effects.FirstOrDefault(x => x.Name == key[4..]);
                // The "g:" and "r:" prefixes keep a GIF and a key effect with the same name from
                // hiding each other. A key listed twice shows once, in its first position.
                if (g != null && !hide(Id(g)) && seenFav.Add("g:" + g.Name)) favs.Add(Gif(g));
                continue;
            }
            // 家族收藏的是当前选中的那一款
            var name = key.StartsWith("fam:") ? L.ChosenVariant(key[4..]) : key;
            var r = L.Reactives.FirstOrDefault(x => x.Name == name);
            if (r != null && !hide(Id(r)) && seenFav.Add("r:" + r.Name)) favs.Add(Row(r));
        }
        if (favs.Count > 0) groups.Add(new { g = "★ 收藏", fav = true, rows = favs });

        // Agent 灯效有变动，缓存全部作废
        if (agentVer != AgentFxStore.Version) { agentVer = AgentFxStore.Version; thumbCache.Clear(); hueCache.Clear(); }
        if (cfxVer != CustomFxStore.Version)
        {
            cfxVer = CustomFxStore.Version;
            // 自建分区灯效改过了，它们的缩略图按现在的样子重算
            foreach (var k in thumbCache.Keys.Where(k => k.StartsWith("r:我的:")).ToList()) thumbCache.Remove(k);
        }
        var mine = L.Reactives.Where(x => CustomFxStore.DisplayName(x.Name) != null && !hide(Id(x))).Select(Row).ToList();
        if (mine.Count > 0) groups.Add(new { g = "我的灯效", rows = mine });

        // Agent 灯效挨着「我的灯效」
        groups.Add(new { g = "Agent 灯效", agent = true,
                         gt = AgentFxText.Text("Agent 灯效"), importTitle = AgentFxText.Text("导入文件…"),
                         rows = L.Reactives.Where(x => x.Name.StartsWith("Agent:", StringComparison.Ordinal) && !hide(Id(x))).Select(Row).ToList() });

        // 氛围灯效按 ReactiveEffect.AmbientGroups 分组，按键灯效按 ReactiveGroups 分组，剩下的归「按键 · 其他」。
        foreach (var (groupName, members) in ReactiveEffect.AmbientGroups)
        {
            var groupItems = new List<object>();
            foreach (var m in members)
            {
                var fam = ReactiveEffect.Family(m);
                // An ambient family member is replaced by the variant chosen now, so the group
                // shows one card per family.
                var name = fam.HasValue ? L.ChosenVariant(fam.Value.Item1)! : m;
                var r = L.Reactives.FirstOrDefault(x => x.Ambient && x.Name == name);
                if (r != null && !hide(Id(r))) groupItems.Add(Row(r));
            }
            if (groupItems.Count > 0) groups.Add(new { g = groupName, rows = groupItems });
        }

        // This collects every effect placed in a named key group, so the "其他" group below gets
        // only what is left.
        var used = new HashSet<ReactiveEffect>();
        foreach (var (groupName, members) in ReactiveEffect.ReactiveGroups)
        {
            var items = members.Select(n => L.Reactives.FirstOrDefault(x => !x.Ambient && x.Name == n))
            .Where(x => x != null).ToList();
            foreach (var x in items) used.Add(x!);
            if (items.Count > 0) groups.Add(new { g = $"按键 · {groupName}", rows = items.Select(x => Row(x!)).ToList() });
        }
        var rest = L.Reactives.Where(x => !x.Ambient && !used.Contains(x)).ToList();
        // A local function, so the favourites loop above can call it before this line. A built-in
        // GIF's new marker is looked up by its title, not its name.
        object Gif(GifEffect g) => new { id = Id(g), fk = FavKey(g), title = g.Title, fam = (string?)null, n = 0, locked = false, kind = "gif",
                                         desc = g.IsStatic ? L10n.L("静态图片灯效", Array.Empty<object>()) : L10n.L("GIF 灯效 · {0} 帧", g.FrameCount),
                                         th = g.ThumbColors is { } tc ? Convert.ToBase64String(tc) : "", hues = (string[]?)null, alt = g.Name,
                                         isNew = g.Builtin && ReactiveEffect.IsNew(g.Title) };
        if (rest.Count > 0) groups.Add(new { g = "按键 · 其他", rows = rest.Select(Row).ToList() });
        var gifBuiltin = L.Effects.Where(x => x.Builtin && !hide(Id(x))).ToList();      // 隐藏的不列
        var gifMine = L.Effects.Where(x => !x.Builtin && !hide(Id(x))).ToList();
        if (gifBuiltin.Count > 0) groups.Add(new { g = "GIF · 内置", rows = gifBuiltin.Select(Gif).ToList() });
        if (gifMine.Count > 0) groups.Add(new { g = "GIF · 我的", rows = gifMine.Select(Gif).ToList() });
        return groups;
    }
}
