using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
namespace DeviceBattery;

/// <summary>灯光秀：一段连续播放的灯光演出。内置 + 用户可编辑。</summary>
internal static class ShowStore {
    public const string Prefix = "灯光秀:", Group = "灯光秀", NewKey = "灯光秀";
    public const string MPrefix = "音乐灯光秀:", MGroup = "音乐灯光秀", MNewKey = "音乐灯光秀";
    const string Key = "lights.shows";
    static readonly object lk = new();
    static readonly ShowDef[] builtins = ShowCore.Builtins();
    static readonly Dictionary<string, int[]> segMaps = new(); //解析后有段被剔除时，播放位置→原段下标
    public static string PrefixOf(bool music) => music ? MPrefix : Prefix;
    public static string FxName(ShowDef d) => PrefixOf(d.Music) + d.Name;
    public static int Version { get; private set; } //每次保存递增
    static List<ShowDef>? saved;
    static List<ShowDef> Saved { get {
        lock (lk) {
            if (saved != null) return saved;
            saved = ShowCore.FromJson(Settings.String(Key));
            // Drop saved copies of built-ins that no longer exist, then force each copy's mode to
            // match its built-in, because the mode stored in settings is not relied on.
            saved.RemoveAll(d => d.Builtin && !builtins.Any(b => b.Name == d.Name));
            foreach (var d in saved.Where(d => d.Builtin)) d.Music = builtins.First(b => b.Name == d.Name).Music;
            // Keeps only the first saved copy for each built-in name; later duplicates are
            // dropped.
            saved = saved.Where((d, i) => !d.Builtin || saved.FindIndex(x => x.Builtin && x.Name == d.Name) == i).ToList();
            var taken = builtins.Select(b => b.Name).ToHashSet(); //自建彼此互异，也不与内置撞名
            // User shows get unique names that never clash with a built-in or with each other. An
            // empty name falls back to the default name for its mode.
            foreach (var d in saved.Where(d => !d.Builtin)) { d.Name = PresetCodec.UniqueName(d.Name.Length == 0 ? (d.Music ? "我的音乐灯光秀" : "我的灯光秀") : d.Name, taken); taken.Add(d.Name); }
            return saved;
        }
    } }
    /// <summary>
    /// Bumping Version invalidates the zone draw cache. Clearing merged makes With rebuild the show
    /// effects on its next call.
    /// </summary>
    static void Save() { lock (lk) { Settings.Set(Key, ShowCore.ToJson(Saved)); Version++; merged = null; } }
    static ReactiveEffect[]? mergedBase, merged;
    static Dictionary<string, ReactiveEffect>? pick, mpick;
    static (string? Fx, int Seed, double At) lastSeed;
    static int soloGen;
    [ThreadStatic] internal static string? SceneScope;

    public static bool IsBuiltin(string name, bool music) => builtins.Any(b => b.Music == music && b.Name == name);
    static ShowDef? BuiltinOf(string name, bool music) => builtins.FirstOrDefault(b => b.Music == music && b.Name == name);
    public static List<ShowDef> Shows => ShowsOf(false).Concat(ShowsOf(true)).ToList();
    /// <summary>该模式全部秀：先内置（有修改副本就用副本），再自建。</summary>
    public static List<ShowDef> ShowsOf(bool music) { lock (lk) {
        var s = Saved;
        // A modified copy takes the place of its built-in, so the order of the built-ins stays the
        // same whether or not they have been edited.
        return builtins.Where(b => b.Music == music).Select(b => s.FirstOrDefault(x => x.Builtin && x.Music == music && x.Name == b.Name) ?? b)
            .Concat(s.Where(x => !x.Builtin && x.Music == music)).ToList();
    } }
    public static ShowDef? Def(string? name, bool music) => name == null ? null : ShowsOf(music).FirstOrDefault(d => d.Name == name);
    public static bool Modified(string name, bool music) { lock (lk) return Saved.Any(x => x.Builtin && x.Music == music && x.Name == name); } //该秀的内置经典当前有被改过的副本
    public static string? DisplayName(string? effectName) => effectName switch {
        not null when effectName.StartsWith(Prefix) => effectName[Prefix.Length..],
        not null when effectName.StartsWith(MPrefix) => effectName[MPrefix.Length..],
        _ => null };

    public static bool IsMusic(string? effectName) => effectName != null && effectName.StartsWith(MPrefix);
    /// <summary>从灯效名解析回灯光秀定义；不是灯光秀 → null。</summary>
    public static ShowDef? DefOf(string? effectName) { var n = DisplayName(effectName); return n == null ? null : Def(n, IsMusic(effectName)); }
    /// <summary>保存灯光秀。内置名 → 只改该名那条的内容并带上 Builtin 标记，名称不变；其它按自建保存。</summary>
    public static string Put(ShowDef d, string? old) { d = d.Clone(); var mu = d.Music; //另一模式的段落灯效在此模式不存在，保存时剔除
        // Only segments whose effect exists solely in the other mode's library are removed.
        // Effects unknown to both libraries are kept.
        foreach (var x in d.Segs.Where(x => ShowStore.PickableOf(!mu).ContainsKey(x.Effect) && !ShowStore.PickableOf(mu).ContainsKey(x.Effect)).ToList()) d.Segs.Remove(x);
        // A show is never stored empty: it gets one 10-second segment with the mode's default
        // effect.
        if (d.Segs.Count == 0) d.Segs.Add(new ShowSeg { Effect = DefaultFx(mu), Sec = 10 });
        lock (lk) { var list = Saved;
        // Saving under a built-in name always keeps that name and overwrites the existing copy. If
        // there is no copy yet, the new one goes to the front.
        if (old != null && IsBuiltin(old, mu)) { d.Name = old; d.Builtin = true; var i = list.FindIndex(x => x.Builtin && x.Music == mu && x.Name == old); if (i >= 0) list[i] = d; else list.Insert(0, d);
            // If the edit matches the original again, the copy is deleted, so Modified reports
            // false.
            if (BuiltinOf(old, mu)!.SameContent(d)) list.RemoveAll(x => x.Builtin && x.Music == mu && x.Name == old); //恢复成“没改过的内置”就丢掉副本
            Save(); return d.Name; }
        d.Builtin = false;
        //自建：供改名（须与其它秀错开）
        var others = Shows.Select(x => x.Name).ToHashSet();
        // A user show being renamed may keep its own current name.
        if (old != null && Def(old, mu) is { Builtin: false }) others.Remove(old);
        d.Name = PresetCodec.UniqueName(ShowCore.Clean(d.Name).Length == 0 ? (mu ? "我的音乐灯光秀" : "我的灯光秀") : ShowCore.Clean(d.Name), others);
        var idx = old is null ? -1 : list.FindIndex(x => !x.Builtin && x.Music == mu && x.Name == old); if (idx >= 0) list[idx] = d; else list.Add(d); Save();
        // Only a rename or re-save passes old, and the import record follows the final, possibly
        // de-duplicated name.
        if (old != null) CommunityForm.RenameImport("show", old, d.Name); return d.Name; } }
    /// <summary>导入分享来的灯光秀预设：经 ShowCodec.Prepare 调整后再保存。返回“实际落为”的 (名字, 音乐模式) 列表。</summary>
    public static List<(string Name, bool Music)> Import(IEnumerable<ShowDef> shows) { lock (lk) { var taken = Shows.Select(x => x.Name).ToHashSet();
        // Put is called with no old name, so every imported show is stored as user-made with a
        // unique name, even if it is named like a built-in.
        var added = new List<(string, bool)>(); foreach (var d in ShowCodec.Prepare(shows, taken)) added.Add((Put(d, null), d.Music)); return added; } }
    /// <summary>导出清单。name==null → 两种模式下全部秀（含已修改的内置）；否则只这一个。</summary>
    public static List<ShowDef> ExportList(string? name, bool music) { lock (lk) {
        // Built-ins identical to their original are left out of a full export.
        return name == null ? ShowsOf(false).Concat(ShowsOf(true)).Where(d => !IsBuiltin(d.Name, d.Music) || Modified(d.Name, d.Music)).Select(d => d.Clone()).ToList() //与经典完全一致的内置不必占名额
            : Def(name, music) is { } d ? new() { d.Clone() } : new(); } }
    /// <summary>该灯效当前在不在库里：音乐秀按音乐灯效库判断，其余按常规灯效库。</summary>
    public static bool Known(string effect, bool music) => PickableOf(music).ContainsKey(effect);
    /// <summary>有段被剔除的秀 → 播放下标换回原段下标；不在映射里就原样。</summary>
    static int MapBack(string fx, int i) { lock (segMaps) return segMaps.TryGetValue(fx, out var m) && i >= 0 && i < m.Length ? m[i] : i; }
    public static void Restore(string name, bool music) { lock (lk) { var list = Saved; if (list.RemoveAll(x => x.Builtin && x.Music == music && x.Name == name) > 0) Save(); } }
    public static void Remove(string name, bool music) { CommunityForm.RemoveImport("show", name); lock (lk) { var list = Saved; if (list.RemoveAll(x => !x.Builtin && x.Music == music && x.Name == name) > 0) Save(); } }

    public static string Create(bool music = false) => music
        ? Put(new ShowDef { Name = "我的音乐灯光秀", Music = true, Segs = { new() { Effect = "频谱柱·光谱", Sec = 20 }, new() { Effect = "镜像频谱·光谱", Sec = 20 } } }, null)
        : Put(new ShowDef { Name = "我的灯光秀", Segs = { new() { Effect = "流星破晓", Sec = 10 }, new() { Effect = "星门跃迁", Sec = 10 } } }, null);
    static string DefaultFx(bool music) => music ? "频谱柱·光谱" : "流星破晓";

    /// <summary>音乐秀可选：音乐灯效（不含屏幕与游戏类）。</summary>
    public static Dictionary<string, ReactiveEffect> MusicPickable { get { lock (lk) { if (mpick != null) return mpick;
        // Only the first effect with a given name is kept.
        var p = ReactiveEffect.AmbientAll.Where(r => r.Ambient && r.Music && !r.Screen && !ShowCore.IsGame(r.Name)).GroupBy(r => r.Name).ToDictionary(g => g.Key, g => g.First());
        // For each name in BeatGridFx.Gone, every 节拍箭阵· variant gets an extra key with that name
        // and the same suffix, pointing to the same effect.
        foreach (var k in BeatGridFx.Gone) foreach (var kv in p.Where(kv => kv.Key.StartsWith("节拍箭阵·")).ToList())
            p[k + kv.Key["节拍箭阵".Length..]] = kv.Value;
        return mpick = p; } } }
    public static Dictionary<string, ReactiveEffect> PickableOf(bool music) => AgentFxStore.Library(music ? "music-show" : "show", music ? MusicPickable : Pickable, music);
    public static Dictionary<string, ReactiveEffect> Pickable { get { lock (lk) { if (pick != null) return pick;
        var skip = new HashSet<string> { "音乐律动", "屏幕取色" };
        var all = ReactiveEffect.AmbientAll.Where(r => r.Ambient && !r.Music && !r.Screen && !ShowCore.IsGame(r.Name)).GroupBy(r => r.Name).ToDictionary(g => g.Key, g => g.First());
        // Everything listed under the 音乐律动 and 屏幕取色 groups is removed from the plain library.
        var musicNames = ReactiveEffect.AmbientGroups.Where(g => skip.Contains(g.Item1)).SelectMany(g => g.Item2).ToHashSet();
        return pick = all.Where(kv => !musicNames.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value); } } }
    public static object Catalog(bool music = false) {
        var o = new List<object>(); var shown = new HashSet<string>(); var pk = PickableOf(music);
        // Agent effects are appended as a last group. The shown set makes sure an effect listed in
        // several groups appears only once.
        foreach (var (group, names) in ReactiveEffect.AmbientGroups.Concat(new[] { ("Agent 灯效", AgentFxStore.Effects.Where(e => e.Music == music).Select(e => e.Name).ToArray()) })) {
            var rows = new List<object>();
            foreach (var n in names) if (pk.ContainsKey(n) && shown.Add(n)) {
                var f = ReactiveEffect.Family(n);
                // The variant list is sent only when more than one variant is pickable.
                var vs = f is { } fam ? ReactiveEffect.Variants(fam.Item1).Where(v => pk.ContainsKey(v.Name)).Select(v => new { n = v.Name, p = ReactiveEffect.Family(v.Name)?.Item3 ?? v.Name }).ToArray() : null;
                rows.Add(new { n, t = f is { } x ? x.Item2 : AgentFxStore.Get(n)?.Name ?? n, vs = vs != null && vs.Length > 1 ? vs : null }); }
            if (rows.Count > 0) o.Add(new { g = group == "Agent 灯效" ? AgentFxText.Text(group) : group, rows }); }
        return o; }
    public static string Title(string effect) => AgentFxStore.Get(effect)?.Name
        ?? (ReactiveEffect.Family(effect) is { } f ? f.Item2 + "·" + f.Item3 : effect);
    public static bool Locked(string? showName, bool music) => !Pro.Unlocked;
    /// <summary>
    /// The merged array is reused only while the same base array instance is passed in and no Save
    /// has happened.
    /// </summary>
    public static ReactiveEffect[] With(ReactiveEffect[] b) { lock (lk) { if (merged != null && mergedBase == b) return merged; mergedBase = b; return merged = b.Concat(Shows.Select(Make)).ToArray(); } }

    public static readonly HashSet<string> ProShows = new() { "深海潜行", "熔火之心", "赛博夜城", "静谧时光", "节日焰火", "电音风暴" };
    static readonly Dictionary<string, ShowRun> runs = new();
    static readonly Dictionary<string, (string Fx, int Seg, int Gen)> solos = new();
    static readonly Dictionary<string, (int Ver, Func<double, double, KeySlot[], Transform, string?, byte[]>? Draw)> zoneDraws = new();
    /// <summary>预览/重播用：清掉该进程灯光秀的会话时钟，立刻从第 1 段起播。</summary>
    public static void Restart(string boardId) { lock (runs) { runs.Remove("lights." + boardId); solos.Remove("lights." + boardId); } }
    /// <summary>预览/试播：锁定播放第 seg 段（越界 = 退出试播）；锁定只在本次会话内有效，不写回存档。</summary>
    public static void Solo(string boardId, ShowDef? d, int seg) { lock (runs) {
        // Converts the original segment index to its playable index. A segment that was dropped
        // gives -1, which is then treated as leaving preview.
        if (d != null && seg >= 0 && seg < d.Segs.Count) { var m = ShowCodec.Playable(d, e => Known(e, d.Music)).Item2; if (m != null) seg = Array.IndexOf(m, seg); }
        // Leaving preview also drops the session, so normal playback restarts from the first
        // segment.
        if (d == null || seg < 0 || seg >= d.Segs.Count) { if (solos.Remove("lights." + boardId)) runs.Remove("lights." + boardId); return; }
        // A fresh generation makes Clock restart the preview time, even when the same segment is
        // chosen again.
        solos["lights." + boardId] = (FxName(d), seg, ++soloGen); } }
    /// <summary>清掉该进程灯光秀的试播。</summary>
    public static void ClearSolo(string boardId) { lock (runs) { if (solos.Remove("lights." + boardId)) runs.Remove("lights." + boardId); } }
    static bool SameShow(ShowDef a, ShowDef b) => a.Name == b.Name && a.Music == b.Music;
    /// <summary>设备当前播放的灯光秀状态；不是灯光秀 → null。</summary>
    public static object? Status(string boardId, ReactiveEffect? r) {
        var name = DisplayName(r?.Name); if (name == null) return null;
        var music = IsMusic(r!.Name);
        lock (runs) {
            var solo = solos.TryGetValue("lights." + boardId, out var s) && s.Fx == r.Name ? s.Seg : -1;
            if (!runs.TryGetValue("lights." + boardId, out var run) || run.Def.Name != name || run.Def.Music != music)
                return new { name, music, pos = -1, solo = MapBack(r.Name, solo) };
            var at = solo >= 0 && solo < run.Def.Segs.Count ? ShowCore.SoloAt(run.Def, solo, run.SoloT) : run.State;
            // The editor works in original segment indices, so every playable index is mapped
            // back.
            return new { name, music, pos = MapBack(r.Name, at.Pos), a = MapBack(r.Name, at.A), b = MapBack(r.Name, at.B), p = Math.Round(at.P, 3),
                tr = at.Tr >= 0 ? ShowCore.TransInfo[at.Tr].Item2 : null, t = Math.Round(at.TA, 1), solo = MapBack(r.Name, solo) };
        } }
    internal static void ReleaseTemporary(string scope) { lock (runs) {
        // Session keys end in "#scope" or "#scope.overlay" (see Clock), so both kinds are
        // released.
        foreach (var k in runs.Keys.Where(k => k.EndsWith("#" + scope) || k.EndsWith("#" + scope + ".overlay")).ToArray()) runs.Remove(k); } }
    /// <summary>灯光秀时钟：灯光线程上按线程名（+区域/场景）各走一条会话；其余场合按固定随机种子的循环。</summary>
    static ShowCore.At Clock(ShowDef d, double now, double sp, string? ck = null) {
        var th = Thread.CurrentThread.Name;
        if (th != null && th.StartsWith("lights.") && now > 1e8) {
            var key = ck == null ? th : th + "#" + ck;
            if (SceneScope != null) key += "#" + SceneScope;
            lock (runs) {
                // A new session starts when there is none, when the show changes, after a gap of
                // more than 3 s, or when the clock steps back by more than 0.05 s.
                if (!runs.TryGetValue(key, out var run) || !SameShow(run.Def, d) || now - run.LastNow > 3 || now < run.LastNow - 0.05) {
                    var wall = Now.Seconds;
                    var seed = lastSeed.Fx == FxName(d) && wall - lastSeed.At < 2 ? lastSeed.Seed : Random.Shared.Next(); //同一秀两秒内新开的会话共用种子，多设备同步
                    lastSeed = (FxName(d), seed, wall);
                    runs[key] = run = new ShowRun(d, seed) { LastNow = now };
                } else {
                    // The same show but a different object means the show was edited; the session
                    // rebinds and keeps its position.
                    if (!ReferenceEquals(run.Def, d)) run.Rebind(d);
                    var dt = (now - run.LastNow) * sp;
                    // While previewing, only the preview time advances and the show clock is
                    // frozen. Time counts only after this session has adopted the current preview
                    // generation.
                    if (solos.TryGetValue(key, out var s) && s.Fx == FxName(d) && s.Seg < d.Segs.Count && run.SoloGen == s.Gen) run.SoloT += Math.Max(0, dt);
                    else run.Advance(dt);
                    run.LastNow = now;
                }
                if (solos.TryGetValue(key, out var so) && so.Fx == FxName(d) && so.Seg < d.Segs.Count) {
                    if (run.SoloGen != so.Gen) { run.SoloGen = so.Gen; run.SoloT = 0; }
                    return ShowCore.SoloAt(d, so.Seg, run.SoloT); }
                return run.State;
            } }
        // The fixed seed 17 gives every caller the same order, so these renders agree without any
        // shared state.
        var plan = ShowCore.MakePlan(d, new Random(17), -1, -1, 0);
        // Example: with a 30 s plan, sp = 1 and now = 100045, the time before folding is 45 and
        // the position is 15.
        var pos = plan.Total > 0 ? ColorMath.FmodP(now % 100000 * sp, plan.Total) : 0;
        return ShowCore.State(d, plan, plan, pos); }
    static byte[]? Frame(string effect, double t, KeySlot[] L, Transform tr, bool music, string? color = null, double speed = 1) {
        // An effect missing from the library yields null, and the caller draws blank in its place.
        if (!PickableOf(music).TryGetValue(effect, out var e)) return null;
        // Music effects always run at speed 1; plain effects use the segment speed after
        // ClampSpeed.
        return ReactiveEffect.WithCustomColor<byte[]>(effect, color, () => e.RenderT == null
            ? e.Render(t, Array.Empty<Press>(), new HashSet<int>(), music ? 1 : ShowCore.ClampSpeed(speed), L)
            : e.RenderT(t, music ? 1 : ShowCore.ClampSpeed(speed), L, tr)); }
    public static ReactiveEffect Make(ShowDef def) {
        var (c, map) = ShowCodec.Playable(def.Clone(), e => Known(e, def.Music));
        // The map is stored only when segments were dropped, and a stale one is removed.
        lock (segMaps) { if (map != null) segMaps[FxName(def)] = map; else segMaps.Remove(FxName(def)); }
        var draw = MakeDraw(c);
        var scope = CommunityTryScope.Current;
        var inner = draw;
        // The scope current at creation is captured, so later renders from any thread run inside
        // it.
        if (scope != null) draw = (now, sp, L, tr, ck) => scope.With(() => inner(now, sp, L, tr, ck));
        return ReactiveEffect.MakeCustom(FxName(c), c.Music, (now, _, _, sp, L) => draw(now, sp, L, default, null), (now, sp, L, tr) => draw(now, sp, L, tr, null), false, null); }
    internal static Func<double, double, KeySlot[], Transform, string?, byte[]> MakeDraw(ShowDef d) {
        var lastSeg = new Dictionary<(int, string), (int A, int B)>();
        //音乐秀切到另一灯效的那段才用快照起播；同线程同区域已见过的段不再重复
        int SnapSeg(ShowCore.At at, string? ck) {
            if (!AudioMeter.LiveThread) return -1;
            var key = (Environment.CurrentManagedThreadId, ck ?? "");
            bool had; (int A, int B) last;
            // The per-thread and per-zone memory is wiped once it holds more than 64 entries.
            lock (lastSeg) { had = lastSeg.TryGetValue(key, out last); if (lastSeg.Count > 64) lastSeg.Clear(); lastSeg[key] = (at.A, at.B); }
            // During a transition, the incoming segment is snapshotted only when it is new here
            // and uses a different effect than the outgoing one.
            if (at.B >= 0) return (had && last.B == at.B) || d.Segs[at.B].Effect == d.Segs[at.A].Effect ? -1 : at.B;
            // With no transition, no snapshot is taken if this segment was just seen, or if it
            // uses the same effect as the last one.
            if (had && (last.A == at.A || last.B == at.A || (last.A >= 0 && last.A < d.Segs.Count && d.Segs[last.A].Effect == d.Segs[at.A].Effect))) return -1;
            return at.A; }
        return (now, sp, L, tr, ck) => {
            if (d.Music) sp = 1;
            var at = Clock(d, now, sp, ck);
            // The 384-byte blank frame is returned before the first segment and also replaces any
            // segment that renders null.
            var blank = new byte[384];
            if (at.A < 0) return blank;
            var snap = d.Music ? SnapSeg(at, ck) : -1;
            byte[]? Render(int i, double t) => Frame(d.Segs[i].Effect, t, L, tr, d.Music, d.Segs[i].Color, d.Segs[i].Speed);
            byte[]? Seg(int i, double t) => i != snap ? Render(i, t) : MusicSnap.With(() => Render(i, t));
            // Music segments render against absolute time; plain segments use time inside their
            // segment.
            var a = Seg(at.A, d.Music ? now : at.TA) ?? blank;
            if (at.B < 0) return a;
            var b = Seg(at.B, d.Music ? now : at.TB) ?? blank;
            return ShowFrameBlend.Blend(a, b, L, tr, at.Tr, at.P); }; }
    public static byte[]? ZoneRender(string effect, string ck, double now, double sp, KeySlot[] L, Transform tr) {
        var scope = CommunityTryScope.Current;
        // Shows from the current try scope take precedence over the library.
        if (scope != null && scope.Shows.TryGetValue(effect, out var fn)) return fn(now, sp, L, tr, ck);
        Func<double, double, KeySlot[], Transform, string?, byte[]>? draw;
        lock (zoneDraws) {
            var ver = Version;
            if (!zoneDraws.TryGetValue(effect, out var hit) || hit.Ver != ver) {
                // Entries are rebuilt after any Save, and the cache is wiped once it grows beyond
                // 64 entries.
                if (zoneDraws.Count > 64) zoneDraws.Clear();
                var def = DefOf(effect);
                // A null draw is cached as well, so an unknown name is not looked up again until
                // the next Save.
                zoneDraws[effect] = hit = (ver, def == null ? null : MakeDraw(ShowCodec.Playable(def.Clone(), e => Known(e, def.Music)).Item1));
            }
            draw = hit.Draw; }
        return draw?.Invoke(now, sp, L, tr, ck); }
    public static object DefObj(ShowDef d) => new {
        name = d.Name, builtin = IsBuiltin(d.Name, d.Music), modified = Modified(d.Name, d.Music), segs = d.Segs.Select(ShowCore.SegArr), trans = d.Trans, tr = d.TrSec,
        loop = d.Loop, shuffle = d.Shuffle, total = Math.Round(d.Total, 1), kind = d.Music ? "music" : "light", every = d.Every, trMode = d.Fixed ? "fixed" : "random", trFixed = d.TrFix };
    public static ShowDef FromObj(System.Text.Json.JsonElement m) => ShowCore.Parse(JsonNode.Parse(m.GetRawText())!);

/// <summary>编辑器初始化数据：全部秀、可选灯效目录、过渡、配色与数值上限。</summary>
    public static object EditorInit(string? editing, bool music) => new {
        t = "showInit", editing, kind = music ? "music" : "light", list = ShowsOf(music).Select(DefObj),
        catalog = Catalog(music), titles = PickableOf(music).Keys.Where(k => ReactiveEffect.Family(k) != null).ToDictionary(k => k, Title),
        trans = ShowCore.TransInfo.Select((x, k) => new { id = x.Item1, name = x.Item2, desc = x.Item3, isNew = k >= 8 && ReactiveEffect.IsNewVersion("1.2.2") }),
        games = ShowCore.Games,
        cc = ShowCore.ColorFx.Where(ReactiveEffect.CustomColorKeys.ContainsKey).ToDictionary(k => k, ReactiveEffect.CustomHex),
        ccPresets = ReactiveEffect.ColorPresets.Select(x => new[] { x.Item1, x.Item2 }),
        lim = new { min = 3.0, max = 300.0, step = 0.5, bigFrom = 60.0, bigStep = 5.0, trMin = 0.5, trMax = 3.0, segs = 40, evMin = 3.0, evMax = 300.0, evDef = 20.0 } };
}
