using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceBattery;

/// Saved light and music show definitions. The builtins ship with the app and can be edited in
/// place. Editing one saves a modified copy that replaces it, and Restore puts the original back.
/// Shows turn into ReactiveEffects so every place that draws an effect draws them too.
internal static class ShowStore
{
    const string Key = "lights.shows";
    static readonly object lk = new();
    static readonly ShowDef[] builtins = ShowCore.Builtins();
    static List<ShowDef>? saved;
    public static int Version { get; private set; }
    /// The effect name of a show is its name behind the prefix of its kind.
    public const string Prefix = "灯光秀:";
    public const string Group = "灯光秀";
    public const string NewKey = "灯光秀";
    public const string MPrefix = "音乐灯光秀:";
    public const string MGroup = "音乐灯光秀";
    public const string MNewKey = "音乐灯光秀";
    public static string PrefixOf(bool music) => music ? MPrefix : Prefix;
    public static string FxName(ShowDef d) => PrefixOf(d.Music) + d.Name;

    /// Loaded once from the settings. Saved copies of built-ins that no longer ship are dropped,
    /// each copy takes its kind from its built-in and only the first copy of a built-in is kept.
    /// Names of user shows are made unique across built-in and user shows together.
    static List<ShowDef> Saved
    {
        get
        {
            lock (lk)
                if (saved == null)
                {
                    saved = ShowCore.FromJson(Settings.String(Key));
                    saved.RemoveAll(d => d.Builtin && !builtins.Any(b => b.Name == d.Name));
                    // First can't throw here, since the line above removed copies with no matching
                    // built-in.
                    foreach (var d in saved.Where(d => d.Builtin)) d.Music = builtins.First(b => b.Name == d.Name).Music;
                    // FindIndex finds the first saved built-in of a name, so any later duplicates
                    // fail the index test.
                    saved = saved.Where((d, i) => !d.Builtin || saved.FindIndex(x => x.Builtin && x.Name == d.Name) == i).ToList();
                    var taken = builtins.Select(b => b.Name).ToHashSet();
                    // taken starts with every built-in name, and each user name is added as it is
                    // settled, so later user shows can't take it.
                    foreach (var d in saved.Where(d => !d.Builtin))
                        taken.Add(d.Name = PresetCodec.UniqueName(d.Name.Length == 0 ? d.Music ? "我的音乐灯光秀" : "我的灯光秀" : d.Name, taken));
                }
            return saved;
        }
    }
    static void Save()
    {
        lock (lk)
        {
            Settings.Set(Key, ShowCore.ToJson(Saved));
            Version++;
            // Also forces With to rebuild, while the Version bump makes zone draws rebuild.
            merged = null;
        }
    }

    public static bool IsBuiltin(string name, bool music) => builtins.Any(b => b.Music == music && b.Name == name);
    /// <summary>
    /// Callers check IsBuiltin first, since FirstOrDefault gives null for a name that isn't one.
    /// </summary>
    static ShowDef BuiltinOf(string name, bool music) => builtins.FirstOrDefault(b => b.Music == music && b.Name == name)!;

    /// Light shows, then music shows.
    public static List<ShowDef> Shows => ShowsOf(false).Concat(ShowsOf(true)).ToList();

    /// Built-ins first in their order, with their saved copy where one exists, then user ones.
    public static List<ShowDef> ShowsOf(bool music)
    {
        lock (lk)
        {
            var s = Saved;
            return builtins.Where(b => b.Music == music).Select(b => s.FirstOrDefault(x => x.Builtin && x.Music == music && x.Name == b.Name) ?? b)
                .Concat(s.Where(x => !x.Builtin && x.Music == music)).ToList();
        }
    }
    public static ShowDef? Def(string? name, bool music) => name == null ? null : ShowsOf(music).FirstOrDefault(d => d.Name == name);
    /// True when a built-in has an edited copy saved.
    public static bool Modified(string name, bool music)
    { lock (lk) return Saved.Any(x => x.Builtin && x.Music == music && x.Name == name); }

    /// The name of the show an effect name points at, or null when it isn't a show at all.
    public static string? DisplayName(string? effectName) =>
        effectName == null ? null : effectName.StartsWith(Prefix) ? effectName[Prefix.Length..] :
        effectName.StartsWith(MPrefix) ? effectName[MPrefix.Length..] : null;
    public static bool IsMusic(string? effectName) => effectName != null && effectName.StartsWith(MPrefix);
    public static ShowDef? DefOf(string? effectName)
    { var n = DisplayName(effectName); return n == null ? null : Def(n, IsMusic(effectName)); }

    /// Saves a show over an existing one of the same name and kind, a built-in when the name is one,
    /// otherwise under a name made unique among all shows. Returns the name it was saved under.
    public static string Put(ShowDef d, string? old)
    {
        d = d.Clone();
        var mu = d.Music;
        var other = PickableOf(!mu);
        /// Steps whose effect only belongs to the other kind of show are dropped.
        d.Segs.RemoveAll(x => other.ContainsKey(x.Effect) && !PickableOf(mu).ContainsKey(x.Effect));
        // A show left with no steps gets one 10 s step of the default effect.
        if (d.Segs.Count == 0) d.Segs.Add(new() { Effect = DefaultFx(mu), Sec = 10 });
        lock (lk)
        {
            var list = Saved;
            if (old != null && IsBuiltin(old, mu))
            {
                /// Built-ins keep their name and are saved as an edited copy.
                d.Name = old; d.Builtin = true;
                var i = list.FindIndex(x => x.Builtin && x.Music == mu && x.Name == old);
                // Order among saved built-in copies doesn't matter, because ShowsOf finds them by
                // name.
                if (i >= 0) list[i] = d; else list.Insert(0, d);
                /// Back to the shipped version and there is nothing to keep, so the saved copy goes.
                if (BuiltinOf(old, mu).SameContent(d)) list.RemoveAll(x => x.Builtin && x.Music == mu && x.Name == old);
                Save();
                return d.Name;
            }
            d.Builtin = false;
            // Names are unique across both kinds of show, not just this one.
            var taken = Shows.Select(x => x.Name).ToHashSet();
            // Saving a user show under its own name keeps that name instead of getting a numbered
            // one.
            if (old != null && Def(old, mu) is { Builtin: false } prev) taken.Remove(old);
            d.Name = PresetCodec.UniqueName(ShowCore.Clean(d.Name).Length == 0 ? mu ? "我的音乐灯光秀" : "我的灯光秀" : ShowCore.Clean(d.Name), taken);
            // A renamed or edited user show is replaced in place. Anything else is appended.
            var j = old == null ? -1 : list.FindIndex(x => !x.Builtin && x.Music == mu && x.Name == old);
            if (j >= 0) list[j] = d; else list.Add(d);
            Save();
            return d.Name;
        }
    }
    /// Saves shows received from elsewhere. Returns the name and kind each was saved under.
    public static List<(string name, bool music)> Import(IEnumerable<ShowDef> shows)
    {
        lock (lk)
        {
            var taken = Shows.Select(x => x.Name).ToHashSet();
            var done = new List<(string, bool)>();
            // Put takes lk again inside this lock, which Monitor allows, so the whole batch lands
            // without other writers in between.
            foreach (var d in ShowCodec.Prepare(shows, taken))
                done.Add((Put(d, null), d.Music));
            return done;
        }
    }
    /// What to send: the named show, or when no name is given every user show and every edited built-in.
    public static List<ShowDef> ExportList(string? name, bool music)
    {
        lock (lk)
            return name == null
                ? Shows.Where(d => !IsBuiltin(d.Name, d.Music) || Modified(d.Name, d.Music)).Select(d => d.Clone()).ToList()
                : Def(name, music) is { } d ? [d.Clone()] : [];
    }

    /// Per show, the original index of each step kept after steps with unknown effects are dropped,
    /// so step numbers can be reported against the saved show.
    static readonly Dictionary<string, int[]> segMaps = [];
    public static bool Known(string effect, bool music) => PickableOf(music).ContainsKey(effect);
    /// <summary>
    /// Negative or unmapped indexes pass through unchanged, so -1 stays -1.
    /// </summary>
    static int MapBack(string fx, int i)
    { lock (segMaps) return i >= 0 && segMaps.TryGetValue(fx, out var m) && i < m.Length ? m[i] : i; }
    /// Puts a built-in back to the shipped show, discarding any edit.
    public static void Restore(string name, bool music)
    { lock (lk) if (Saved.RemoveAll(x => x.Builtin && x.Music == music && x.Name == name) > 0) Save(); }
    /// Removes a user show. Built-ins are put back with Restore instead since they can't be removed.
    public static void Remove(string name, bool music)
    { lock (lk) if (Saved.RemoveAll(x => !x.Builtin && x.Music == music && x.Name == name) > 0) Save(); }
    /// A new show for the kind, seeded with a couple of steps so it plays something right away.
    public static string Create(bool music = false) => music
        ? Put(new() { Name = "我的音乐灯光秀", Music = true, Segs = { new() { Effect = "频谱柱·光谱", Sec = 20 }, new() { Effect = "镜像频谱·光谱", Sec = 20 } } }, null)
        : Put(new() { Name = "我的灯光秀", Segs = { new() { Effect = "流星破晓", Sec = 10 }, new() { Effect = "星门跃迁", Sec = 10 } } }, null);
    static string DefaultFx(bool music) => music ? "频谱柱·光谱" : "流星破晓";
    static Dictionary<string, ReactiveEffect>? mpick;
    /// What a music show picks from: ambient music effects that don't capture the screen and aren't game effects.
    public static Dictionary<string, ReactiveEffect> MusicPickable { get { lock (lk) return mpick ??= ReactiveEffect.AmbientAll.Where(r => r.Ambient && r.Music && !r.Screen && !ShowCore.IsGame(r.Name)).GroupBy(r => r.Name).ToDictionary(g => g.Key, g => g.First()); } }
    public static Dictionary<string, ReactiveEffect> PickableOf(bool music) => music ? MusicPickable : Pickable;
    static Dictionary<string, ReactiveEffect>? pick;
    public static Dictionary<string, ReactiveEffect> Pickable
    {
        get
        {
            lock (lk)
            {
                if (pick != null) return pick;
                /// Ambient light effects, less screen and game effects and those grouped under
                /// 音乐律动 and 屏幕取色.
                var skip = new HashSet<string> { "音乐律动", "屏幕取色" };
                var byName = ReactiveEffect.AmbientAll.Where(r => r.Ambient && !r.Music && !r.Screen && !ShowCore.IsGame(r.Name))
                    .GroupBy(r => r.Name).ToDictionary(g => g.Key, g => g.First());
                // Names listed under the skipped groups are left out even when they pass the
                // filter above.
                var musicNames = ReactiveEffect.AmbientGroups.Where(g => skip.Contains(g.Item1)).SelectMany(g => g.Item2).ToHashSet();
                return pick = byName.Where(kv => !musicNames.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
            }
        }
    }
    /// What can go into a show, grouped like the effect groups. Each entry is the effect's name,
    /// its family label, and the family's other usable variants when there is more than one.
    public static object Catalog(bool music = false)
    {
        var out2 = new List<object>();
        var seen = new HashSet<string>();
        var pk = PickableOf(music);
        foreach (var (group, names) in ReactiveEffect.AmbientGroups)
        {
            var items = new List<object>();
            foreach (var n in names)
                if (pk.ContainsKey(n) && seen.Add(n))
                {
                    var f = ReactiveEffect.Family(n);
                    var vs = f is { } fm ? ReactiveEffect.Variants(fm.family).Where(v => pk.ContainsKey(v.Name))
                        .Select(v => { var vf = ReactiveEffect.Family(v.Name); return new { name = v.Name, label = vf?.name ?? v.Name }; }).ToArray() : null;
                    // Variants are listed only when the family has two or more usable members.
                    items.Add(new { name = n, label = f?.label ?? n, variants = vs is { Length: > 1 } ? vs : null });
                }
            if (items.Count > 0) out2.Add(new { group, items });
        }
        return out2;
    }
    /// Built-in shows listed as Pro.
    public static readonly HashSet<string> ProShows = new() { "深海潜行", "熔火之心", "赛博夜城", "静谧时光", "节日焰火", "电音风暴" };
    /// The family label and variant name of an effect that belongs to a family, otherwise the effect name.
    public static string Title(string effect) => ReactiveEffect.Family(effect) is var f && f is { } fm ? fm.label + "·" + fm.name : effect;
    /// Shows are locked unless Pro is unlocked.
    public static bool Locked(string showName, bool music) => !Pro.Unlocked;
    /// Cached so the same array comes back while neither the base list nor the saved shows change.
    static ReactiveEffect[]? merged, mergedBase;
    public static ReactiveEffect[] With(ReactiveEffect[] b)
    {
        lock (lk)
        {
            // The cache hit needs the very same base array, compared by reference.
            if (merged != null && mergedBase == b) return merged;
            mergedBase = b;
            return merged = b.Concat(Shows.Select(Make)).ToArray();
        }
    }
    /// Forgets a board's show clock and any pinned step.
    public static void Restart(string boardId)
    { lock (runs) { runs.Remove("lights." + boardId); solos.Remove("lights." + boardId); } }
    /// The seed last handed to a new run. The same show starting again within two seconds reuses it.
    static (string name, int seed, double now) lastSeed;
    static readonly Dictionary<string, ShowRun> runs = [];
    /// Per board, the show step pinned for editing, with a generation that restarts its timer.
    static readonly Dictionary<string, (string showName, int seg, int gen)> solos = [];
    static int soloGen;
    /// Pins one step of a show on a board. No show or a step out of range clears the pin and the run.
    public static void Solo(string boardId, ShowDef? d, int seg)
    {
        lock (runs)
        {
            if (d != null && seg >= 0 && seg < d.Segs.Count)
            {
                /// Maps the step to its index among the steps that play.
                var map = ShowCodec.Playable(d, e => Known(e, d.Music)).Item2;
                // IndexOf gives -1 when the step was dropped as unplayable, and that clears the
                // pin below.
                if (map != null) seg = Array.IndexOf(map, seg);
            }
            if (d == null || seg < 0 || seg >= d.Segs.Count)
            {
                // The run is dropped only when a pin existed, so clearing with nothing pinned
                // leaves a running show alone.
                if (solos.Remove("lights." + boardId)) runs.Remove("lights." + boardId);
            }
            else { solos["lights." + boardId] = (FxName(d), seg, ++soloGen); }
        }
    }
    /// Clears a board's pinned step, and its run with it.
    public static void ClearSolo(string boardId)
    { lock (runs) if (solos.Remove("lights." + boardId)) runs.Remove("lights." + boardId); }
    /// <summary>
    /// Only name and kind are compared, so an edited definition keeps its run and is rebound
    /// instead of restarted.
    /// </summary>
    static bool SameShow(ShowDef a, ShowDef b) => a.Name == b.Name && a.Music == b.Music;
    /// Where a board's running show is at, with step numbers mapped back to the saved show.
    /// Null when the effect isn't a show.
    public static object? Status(string boardId, ReactiveEffect? r)
    {
        if (DisplayName(r?.Name) is not { } name) return null;
        var music = IsMusic(r!.Name);
        lock (runs)
        {
            // A pin counts only for the show this effect names, otherwise it is -1.
            var pin = solos.TryGetValue("lights." + boardId, out var s) && s.showName == r.Name ? s.seg : -1;
            if (!runs.TryGetValue("lights." + boardId, out var run) || run.Def.Name != name || run.Def.Music != music)
                return new { name, music, segment = -1, of = MapBack(r.Name, pin) };
            var at = pin >= 0 && pin < run.Def.Segs.Count ? ShowCore.SoloAt(run.Def, pin, run.SoloT) : run.State;
            return new { name, music, segment = MapBack(r.Name, at.Pos), from = MapBack(r.Name, at.A), to = MapBack(r.Name, at.B),
                progress = Math.Round(at.P, 3), transition = at.Tr >= 0 ? ShowCore.TransInfo[at.Tr].Name : null,
                timer = Math.Round(at.TA, 1), of = MapBack(r.Name, pin) };
        }
    }
    static ShowCore.At Clock(ShowDef d, double now, double sp, string? ck = null)
    {
        /// On a lights thread each board keeps its own run, advanced by the time since its last
        /// frame. Elsewhere the position is worked out from the absolute time.
        if (Thread.CurrentThread.Name is { } tn && tn.StartsWith("lights.") && now > 1e8)
        {
            /// Zones pass a per member frame id so two members of one zone on the same board
            /// pace themselves. Without it they'd share a run and tick at the summed rate.
            var rk = ck == null ? tn : tn + "#" + ck;
            lock (runs)
            {
                // Starts a fresh run when there is none, when the show changed, after a gap of
                // more than 3 s, or when time went back more than 0.05 s. Smaller backward steps
                // are absorbed.
                if (!runs.TryGetValue(rk, out var run) || !SameShow(run.Def, d) || now - run.LastNow > 3 || now < run.LastNow - 0.05)
                {
                    var fx = FxName(d);
                    var t = Now.Seconds;
                    // lastSeed is shared by every board, so boards that start the same show within
                    // 2 s get the same seed.
                    var seed = lastSeed.name == fx && t - lastSeed.now < 2 ? lastSeed.seed : Random.Shared.Next();
                    lastSeed = (fx, seed, t);
                    runs[rk] = run = new(d, seed) { LastNow = now };
                }
                else
                {
                    /// Same show, kept in step with any change to its length or speed, so the timer
                    /// reads whatever is set right now rather than what it was set to a second ago.
                    if (!ReferenceEquals(run.Def, d)) run.Rebind(d);
                    var dt = (now - run.LastNow) * sp;
                    // While this run's current pin is active, only the pin timer moves and the
                    // show's own position stays put. A negative dt is clamped so a small backward
                    // step can't rewind it.
                    if (solos.TryGetValue(rk, out var so) && so.showName == FxName(d) && so.seg < d.Segs.Count && run.SoloGen == so.gen) run.SoloT += Math.Max(0, dt);
                    else run.Advance(dt);
                    run.LastNow = now;
                }
                /// Editing one step points the run at it. Cycling runs keep their own clock, and
                /// leaving the editor lets the show carry on from where it had got to.
                if (solos.TryGetValue(rk, out var s) && s.showName == FxName(d) && s.seg < d.Segs.Count)
                {
                    // A new pin generation restarts the pinned step's timer from 0.
                    if (run.SoloGen != s.gen) { run.SoloGen = s.gen; run.SoloT = 0; }
                    return ShowCore.SoloAt(d, s.seg, run.SoloT);
                }
                return run.State;
            }
        }
        var plan = ShowCore.MakePlan(d, new(17), -1, -1, 0);
        // The time is reduced modulo 100000 before scaling, then wrapped into the plan's length.
        // For example, a total of 60, now 125 and sp 1 give position 5.
        var pos = plan.Total <= 0 ? 0 : ColorMath.FmodP(now % 100000 * sp, plan.Total);
        return ShowCore.State(d, plan, plan, pos);
    }
    /// Draws one step's effect, or null when the effect isn't one this kind of show can use.
    static byte[]? Frame(string effect, double t, KeySlot[] L, Transform tr, bool music, string? color = null)
    {
        if (!PickableOf(music).TryGetValue(effect, out var r)) return null;
        return ReactiveEffect.WithCustomColor(effect, color, () => r.RenderT != null ? r.RenderT(t, 1, L, tr) : r.Render(t, [], new HashSet<int>(), 1, L));
    }
    public static ReactiveEffect Make(ShowDef def)
    {
        // Works on a copy with unplayable steps dropped. The index map lets MapBack report steps
        // against the saved show.
        var (d, map) = ShowCodec.Playable(def.Clone(), e => Known(e, def.Music));
        // No map means nothing was dropped, so a stale map from an older version is removed.
        lock (segMaps) if (map != null) segMaps[FxName(def)] = map; else segMaps.Remove(FxName(def));
        var draw = MakeDraw(d);
        return ReactiveEffect.MakeCustom(FxName(d), d.Music, (now, _, _, sp, L) => draw(now, sp, L, default, null), (now, sp, L, tr) => draw(now, sp, L, tr, null));
    }
    static Func<double, double, KeySlot[], Transform, string?, byte[]> MakeDraw(ShowDef d)
    {
        /// The steps each thread and zone member last drew, for telling which step is sounding.
        var lastSeg = new Dictionary<(int, string), (int a, int b)>();
        /// On a live audio thread, the step drawn through the music snapshot: the incoming step of a
        /// blend between different effects, or a step just entered, unless the last frame already
        /// had it. -1 when none.
        int SoundingSnap(ShowCore.At st, string? ck)
        {
            if (!AudioMeter.LiveThread) return -1;
            var key = (Environment.CurrentManagedThreadId, ck ?? "");
            bool had; (int a, int b) prev;
            lock (lastSeg)
            {
                had = lastSeg.TryGetValue(key, out prev);
                // At more than 64 keys the map is cleared entirely, which only means one extra
                // snapshot per key.
                if (lastSeg.Count > 64) lastSeg.Clear();
                lastSeg[key] = (st.A, st.B);
            }
            // During a blend the snapshot goes to the incoming step, unless the last frame already
            // had that step incoming or both steps use the same effect.
            if (st.B >= 0) return had && prev.b == st.B || d.Segs[st.B].Effect == d.Segs[st.A].Effect ? -1 : st.B;
            // With no blend, a step that was on either side of the last frame, or that follows a
            // step with the same effect, doesn't take the snapshot again. The uint cast makes a
            // previous -1 fail the range test.
            if (had) { if (prev.a == st.A || prev.b == st.A || (uint)prev.a < (uint)d.Segs.Count && d.Segs[prev.a].Effect == d.Segs[st.A].Effect) return -1; }
            return st.A;
        }
        return (now, sp, L, tr, ck) =>
        {
            /// Music shows run at their own pace.
            if (d.Music) sp = 1;
            var st = Clock(d, now, sp, ck);
            // 128 slots of three bytes each, 384 in all, matching the Slot < 128 test below. An
            // all-zero buffer is what a frame with nothing to draw returns.
            var buf = new byte[384];
            // A negative step index means nothing to draw, so the frame is black.
            if (st.A < 0) return buf;
            var snap = d.Music ? SoundingSnap(st, ck) : -1;
            byte[]? Key(int i, double t) => i != snap ? Frame(d.Segs[i].Effect, t, L, tr, d.Music, d.Segs[i].Color) :
                MusicSnap.With(() => Frame(d.Segs[i].Effect, t, L, tr, d.Music, d.Segs[i].Color));
            /// Light shows draw each step at its own elapsed time, music shows at the absolute time.
            var a = Key(st.A, d.Music ? now : st.TA) ?? buf;
            if (st.B < 0) return a;
            var b = Key(st.B, d.Music ? now : st.TB) ?? buf;
            /// Key positions in units of the median key height, for the transition masks.
            var hs = L.Select(k => k.Rect.Height).OrderBy(h => h).ToArray();
            // Example: heights 30, 32 and 40 give a median of 32, so u is 32.96. An empty layout
            // falls back to 32, and u is never below 1.
            var u = Math.Max(1, (hs.Length == 0 ? 32 : hs[hs.Length / 2]) * 1.03);
            double x0 = double.PositiveInfinity, x1 = double.NegativeInfinity, y0 = double.PositiveInfinity, y1 = double.NegativeInfinity;
            foreach (var k in L) { x0 = Math.Min(x0, k.Rect.Left / u); x1 = Math.Max(x1, k.Rect.Right / u); y0 = Math.Min(y0, k.Rect.Top / u); y1 = Math.Max(y1, k.Rect.Bottom / u); }
            // Width and height are at least 1, so the masks never divide by a zero-sized board.
            var geo = new ShowCore.Geo(x0, x1, y0, y1, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0), (x0 + x1) / 2);
            // Starts from step A, so slots outside the layout, or past the end of either buffer,
            // keep step A's colour.
            var outp = (byte[])a.Clone();
            foreach (var k in L)
                if ((uint)k.Slot < 128)
                {
                    var kx = k.Cx / u; var ky = k.Cy / u;
                    /// Mirrored with the board so the transition follows the transform.
                    if (tr.FlipH) kx = x0 + x1 - kx;
                    if (tr.FlipV) ky = y0 + y1 - ky;
                    var (wa, wb) = ShowCore.Trans(st.Tr, st.P, kx, ky, k.Slot, geo);
                    for (int c = 0; c < 3; c++)
                    {
                        var i = k.Slot * 3 + c;
                        if (i >= a.Length || i >= b.Length || i >= outp.Length) break;
                        var va = a[i] / 255.0; var vb = b[i] / 255.0;
                        /// Blends toward the next step by the first weight, never below the second.
                        var v = Math.Max(va + (vb - va) * wa, wb);
                        outp[i] = (byte)Math.Clamp(Math.Round(v * 255), 0, 255);
                    }
                }
            return outp;
        };
    }

    /// Zone members share one draw per show, rebuilt when the saved shows change.
    public static byte[]? ZoneRender(string effect, string ck, double now, double sp, KeySlot[] L, Transform tr)
    {
        Func<double, double, KeySlot[], Transform, string?, byte[]>? d2;
        lock (zoneDraws)
        {
            var v = Version;
            if (!zoneDraws.TryGetValue(effect, out var hit) || hit.Item1 != v)
            {
                // At more than 64 shows the cache is cleared entirely and rebuilt as used.
                if (zoneDraws.Count > 64) zoneDraws.Clear();
                var def = DefOf(effect);
                // Effects that aren't shows are cached as null, so they aren't looked up again
                // until Version changes.
                zoneDraws[effect] = (v, def == null ? null : MakeDraw(d: ShowCodec.Playable(def.Clone(), e => Known(e, def.Music)).Item1));
            }
            d2 = zoneDraws[effect].Item2;
        }
        return d2 == null ? null : d2(now, sp, L, tr, ck);
    }
    static readonly Dictionary<string, (int, Func<double, double, KeySlot[], Transform, string?, byte[]>?)> zoneDraws = [];
    public static object DefObj(ShowDef d) => new { name = d.Name, builtin = IsBuiltin(d.Name, d.Music), modified = Modified(d.Name, d.Music),
        segs = d.Segs.Select(ShowCore.SegArr), trans = d.Trans, trSec = d.TrSec, loop = d.Loop, shuffle = d.Shuffle,
        total = Math.Round(d.Total, 1), kind = d.Music ? "music" : "light", every = d.Every,
        mode = d.Fixed ? "fixed" : "random", trFix = d.TrFix };
    public static ShowDef? FromObj(JsonElement m) => ShowCore.Parse(JsonNode.Parse(m.GetRawText()));
    public static object EditorInit(string? editing, bool music)
    {
        static object shift(double d, double s, double a, double dm, double sm, double am, double sd, int st = 40, double sx = 3, double gx = 300, double ax = 20)
            => new { delay = d, speed = s, angle = a, delayMax = dm, speedMax = sm, angleMax = am, speedMin = sd, styles = st, speedMaxMin = sx, delayMaxMin = gx, angleMaxMin = ax };
        return new { mode = "showInit", editing, kind = music ? "music" : "light", shows = ShowsOf(music).Select(DefObj), @base = Catalog(music),
            titles = PickableOf(music).Keys.Where(k => ReactiveEffect.Family(k) != null).ToDictionary(k => k, Title),
            trans = ShowCore.TransInfo.Select(x => new { key = x.Item1, name = x.Item2, hint = x.Item3 }), games = ShowCore.Games,
            colors = ShowCore.ColorFx.Where(ReactiveEffect.CustomColorKeys.ContainsKey).ToDictionary(k => k, ReactiveEffect.CustomHex),
            presets = ReactiveEffect.ColorPresets.Select(x => new[] { x.Item1, x.Item2 }),
            shift = shift(3, 300, 0.5, 60, 5, 0.5, 3) };
    }
}
