using System.Text.Json;

namespace DeviceBattery;

// 用户自己搭的分区灯效 —— 落盘、名字前缀与库表在这里
internal static class CustomFxStore
{
    public const string Prefix = "我的:";
    public const string Group = "我的灯效";

    private static List<CustomDef> defs;
    private static bool unreadable; // customfx.json 在但读不出：不拿空表覆盖它
    private static ReactiveEffect[] merged;
    public static int Version { get; private set; }

    // 自创预设落盘在 customfx.json；格式沿用 PelderaPreset，只多一块 custom
    private static string FilePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "customfx.json");
        }
    }
    private static readonly object lk = new();

    /// <summary>从预设文件里读出分区灯效（custom 非空的那些）</summary>
    public static List<CustomDef> Defs
    {
        get
        {
            lock (lk)
            {
                // The cache is set before parsing. A missing or broken file leaves an empty list
                // that is never re-read until the process restarts; Save does not overwrite a
                // broken one.
                if (defs != null) return defs;
                defs = [];
                try
                {
                    using var doc = JsonDocument.Parse(FxRename.ReadFile(FilePath));
                    if (doc.RootElement.TryGetProperty("presets", out var arr) && arr.ValueKind == JsonValueKind.Array)
                        foreach (var el in arr.EnumerateArray())
                            if (PresetCodec.Parse(el)?.Custom is { } c) defs.Add(c);
                }
                catch (Exception e) { unreadable = e is not FileNotFoundException; }
                // Version changes on first load and on every Save, so watchers can tell when the
                // list changed.
                Version++;
                return defs;
            }
        }
    }
    private static void Save()
    {
        lock (lk)
        {
            var presets = Defs.Select(c => new PelderaPreset
            {
                Name = c.Name, Created = PresetCodec.NowIso(),
                Base = new PelderaPreset.BaseLayer { Kind = "custom", Effect = c.Name }, Custom = c,
            });
            // Save runs under lk and reads Defs, which takes lk again. That works because Monitor
            // locks are reentrant.
            try { if (!unreadable) File.WriteAllBytes(FilePath, PresetCodec.Encode(presets, PresetStore.AppVersion, true)); }
            catch { /* 写不出就下回再说，内存里照样能用 */ }
            // Clearing merged makes the next Merged call rebuild every custom effect with Make.
            Version++; merged = null;
        }
    }

    public static HashSet<string> Names => Defs.Select(d => d.Name).ToHashSet();
    public static CustomDef Def(string name) => Defs.FirstOrDefault(d => d.Name == name);

    /// <summary>存；新建（old 为空）或另存为时起个不撞名的名（重命名沿用 old，可与老名一样）</summary>
    public static string Put(CustomDef c, string old)
    {
        c = c.Clone(); // 不留制作台的活引用
        // Names is a fresh set each call, so removing old only lets a rename keep its own name.
        var taken = Names; if (old != null) taken.Remove(old);
        c.Name = PresetCodec.UniqueName(c.Name.Length == 0 ? L10n.L("我的分区灯效") : c.Name, taken);
        int i = old == null ? -1 : Defs.FindIndex(d => d.Name == old);
        // A null old, or an old name that is not stored, inserts the def at the front as a new
        // entry.
        if (i >= 0) Defs[i] = c; else Defs.Insert(0, c);
        Save();
        // 重命名时导入记录、场景引用与预设一起跟着改
        if (old != null) { CommunityForm.RenameImport("zone", old, c.Name); if (old != c.Name) SceneRules.RetargetReactive(Prefix + old, Prefix + c.Name); PresetStore.SyncCustom(old, c); }
        return c.Name;
    }
    public static void Remove(string name)
    {
        // 连同导入记录一起删
        CommunityForm.RemoveImport("zone", name); Defs.RemoveAll(d => d.Name == name); Save();    }
    /// <summary>复制成自己名下的副本；返回副本名</summary>
    public static string Duplicate(string name) { var d = Def(name)?.Clone(); if (d == null) return null; d.Name = L10n.L("{0} 副本", d.Name); return Put(d, null); }
    /// <summary>同名且内容等价则复用本机那份；不同才新起名。返回实际使用的名</summary>
    public static string Install(CustomDef c) { var e = Def(c.Name); return e != null && e.SameContent(c) ? c.Name : Put(c, null); }

    /// <summary>演示改名时，分区里按旧名引用的演示跟着改</summary>
    public static void RenameShow(string oldFx, string newFx)
    {
        if (oldFx == newFx) return;
        lock (lk)
            if (ZoneShows.Rename(Defs, oldFx, newFx) > 0) Save();
    }

    /// <summary>
    /// Returns the bare name for prefixed effects, e.g. "我的:Wave" → "Wave". Anything else, or null,
    /// gives null.
    /// </summary>
    public static string DisplayName(string effectName) =>
        effectName is not null && effectName.StartsWith(Prefix) ? effectName[Prefix.Length..] : null;

    /// <summary>分区可用的灯效：非屏幕类灯效加分区基础灯效</summary>
    public static readonly ReactiveEffect[] ZoneEffects =
        ReactiveEffect.All.Where(r => !r.Screen).Concat(ReactiveEffect.MakeZoneBasics()).ToArray();

    // 分区可用灯效的名录：内置部分只建一次，再由 AgentFxStore.Library 合进 Agent 灯效
    private static readonly Dictionary<string, ReactiveEffect> BuiltinZoneByName =
        ZoneEffects.GroupBy(r => r.Name).ToDictionary(g => g.Key, g => g.First());
    private static Dictionary<string, ReactiveEffect> ZoneByName => AgentFxStore.Library("zones", BuiltinZoneByName);

    // 分区能否用这个灯效：在名录里，或是一段演示
    public static bool ZoneKnown(string n) => n != null && (ZoneByName.ContainsKey(n) || ZoneShows.Ref(n) != null);
    public static byte[] ZoneFrame(string n, double now, KeySlot[] keys) =>
        ZoneShows.Ref(n) != null ? ShowStore.ZoneRender(n, null, now, 1, keys, new Transform(false, false, false)) :
        n != null && ZoneByName.TryGetValue(n, out var r) ? (r.Ambient ? (r.RenderT != null ? r.RenderT(now, 1, keys, new Transform(false, false, false)) : r.Render(now, [], new HashSet<int>(), 1, keys)) : r.DemoFrame(keys)) : null;

    // 分区里的灯效可否染色：按四个时间点的色相集中度判断
    static readonly Dictionary<string, bool> tintable = [];
    public static bool Tintable(string n, KeySlot[] keys)
    {
        if (ReactiveEffect.ZoneBasicNames.Contains(n)) return true;
        // The cache is keyed by name only, so the key layout from the first call decides the
        // result for that name.
        lock (tintable) if (tintable.TryGetValue(n, out var v)) return v;
        double sx = 0, sy = 0, k = 0;
        // Fixed sample times keep the answer the same on every run.
        foreach (var t in (double[])[1000.3, 1001.1, 1002.7, 1004.9])
        {
            // An unrenderable effect returns false before caching, so the test runs again on the
            // next call.
            var f = ZoneFrame(n, t, keys); if (f == null) return false;
            for (int i = 0; i + 2 < f.Length; i += 3)
            {
                var r = f[i] / 255.0; var g = f[i + 1] / 255.0; var b = f[i + 2] / 255.0;
                var mx = Math.Max(r, Math.Max(g, b)); var mn = Math.Min(r, Math.Min(g, b));
                // Dark pixels (max ≤ .15) and washed-out ones (saturation ≤ .3) carry no usable
                // hue, so they are left out of the average.
                if (mx <= .15 || (mx - mn) / mx <= .3) continue;
                // Standard RGB-to-hue sextant, scaled from 0–6 to radians. Negative values for
                // red-to-magenta are fine because cos and sin wrap.
                double h = (mx == r ? (g - b) / (mx - mn) : mx == g ? 2 + (b - r) / (mx - mn) : 4 + (r - g) / (mx - mn)) / 6 * 2 * Math.PI;
                sx += Math.Cos(h); sy += Math.Sin(h); k++;
            }
        }
        // Mean resultant length of the hues: near 1 when all hues agree, e.g. two pure-red pixels
        // give (2,0)/2 = 1.0, while one red and one green give about 0.5. No colourful pixel at
        // all (k = 0) also counts as tintable.
        bool has = k == 0 || Math.Sqrt(sx * sx + sy * sy) / k > .87;
        lock (tintable) tintable[n] = has; return has;
    }
    // 带有分区双层的自创灯效名
    static readonly HashSet<string> ownDual = [];

    public static ReactiveEffect[] Merged
    {
        get { lock (lk) { var ds = Defs; return merged ??= ReactiveEffect.All.Concat(ds.Select(Make)).ToArray(); } }
    }
    // 各板空格分段灯的稳定 ID
    static string SpaceId(int slot) => AtkRs8Air.SpaceLeds.Contains(slot) ? $"ATK_RS8_AIR_LED_{slot}"
        : Ultra63XCore.SpaceLeds.Contains(slot) ? $"TITAN_ULTRA63X_LED_{slot}" : Ex60.SpaceLeds.Contains(slot) ? $"RIZZ_EX60_LED_{slot}" : null;
    // 有归属的空格分段键带上分段 ID，其余键不带
    public static ZKey[] ZKeys(IEnumerable<KeySlot> keys) => keys.Select(k => new ZKey(k.Slot, k.Code, k.Name,
        k.Owner != null && k.Name == "Space" ? k.ZoneSegmentId ?? SpaceId(k.Slot) : null, k.Cx)).ToArray();

    public static DualFx.Style2 ZoneDualStyle(CustomDef.ZoneDual d)
    {
        var p = ReactiveEffect.DualPresets.FirstOrDefault(x => x.Name == d.Preset); if (p == null) return null;
        // TryAdd keeps the first value when a preset lists a key twice.
        var vals = new Dictionary<string, string>(); foreach (var (k, v) in ReactiveEffect.DualPresetValues(p)) vals.TryAdd(k, v);
        var style = new DualFx.Style2
        {
            Top = ReactiveEffect.DualLayerParams(0, o => vals.TryGetValue(o.Key, out var v) ? v : o.Def),
            Bot = ReactiveEffect.DualLayerParams(1, o => vals.TryGetValue(o.Key, out var v) ? v : o.Def),
        };
        // Percent to fraction: Top = 75 gives Pct = 0.75.
        style.Top.Pct = d.Top / 100.0; style.Bot.Pct = d.Bot / 100.0; return style;
    }
    public static CustomDef.ZoneDual ZoneDualDefault(string preset)
    {
        var p = ReactiveEffect.DualPresets.FirstOrDefault(x => x.Name == preset); if (p == null) return null;
        var vals = ReactiveEffect.DualPresetValues(p);
        // A missing or non-numeric percentage defaults to 100.
        int pct(int i) => int.TryParse(vals.FirstOrDefault(x => x.Item1 == ReactiveEffect.ODualL[i].Pct.Key).Item2, out int v) ? v : 100;
        return new(preset, pct(0), pct(1));
    }
    public static bool HasOwnDual(string fx)
    {
        // The ordinal prefix check keeps culture rules out of matching the prefix.
        if (fx == null || !fx.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        lock (ownDual) return ownDual.Contains(fx);
    }
    internal static void ReleaseTemporary(string name) { lock (ownDual) ownDual.Remove(name); }

    /// <summary>把分区灯效烤成一个灯效：各块按自己的灯效与键形渲染，交给 ZoneCore.Plan 合成</summary>
    public static ReactiveEffect Make(CustomDef def)
    {
        // The scope is captured when the effect is made, so later frames render inside the same
        // scope as its creation.
        var scope = CommunityTryScope.Current;
        // Plans are keyed by the identity of the keys array. An equal but new array builds a fresh
        // plan, and an entry goes away with its array.
        var plans = new System.Runtime.CompilerServices.ConditionalWeakTable<KeySlot[], Tuple<ZoneCore.Plan, KeySlot[][]>>();
        var plk = new object();
        (ZoneCore.Plan, KeySlot[][]) One(KeySlot[] keys)
        {
            lock (plk)
            {
                if (plans.TryGetValue(keys, out var cached)) return (cached.Item1, cached.Item2);
                var zk = ZKeys(keys);
                var p = new ZoneCore.Plan(def, zk, null);
                var shapes = ZoneGeo.Split(keys, p.SlotZone, def.Zones.Select(z=>z.Fit).ToArray());
                // Agent 灯效的块只取本块的键
                for (int i = 0; i < def.Zones.Count; i++) if (def.Zones[i].Effect.StartsWith("Agent:", StringComparison.Ordinal))
                        shapes[i] = keys.Where(k => p.SlotZone.Any(x => x.Item1 == k.Slot && x.Item2 == i)).ToArray();
                var ambient = shapes.Select((x, a) => x != null || (ZoneByName.TryGetValue(def.Zones[a].Effect, out var z) && !z.Ambient)).ToArray();
                // The plan is built first without a mask to get SlotZone for the shapes, then
                // rebuilt with the per-zone flags only if any flag is set.
                if (ambient.Any(x => x)) p = new ZoneCore.Plan(def, zk, ambient);
                plans.Add(keys, Tuple.Create(p, shapes)); return (p, shapes);
            }
        }
        // 旋转灭灯每块各起一份实例
        var vortexZones = def.Zones.Select(z => z.Effect == "旋转灭灯" ? ReactiveEffect.MakeVortex(false) : null).ToArray();
        var styles = def.Zones.Select(z => z.Dual != null ? ZoneDualStyle(z.Dual) : null).ToArray();
        var fxName = Prefix + def.Name;
        // ownDual is updated as a side effect of Make. HasOwnDual only sees an effect after Merged
        // or another Make call has built it.
        lock (ownDual)
            if (styles.Any(x => x != null)) ownDual.Add(fxName); else ownDual.Remove(fxName);
        KeySlot[] last = null; double lastNow = double.NaN, lastSp = double.NaN; int lastN = -1; byte[] lastFrame = null;
        var llk = new object();
        byte[] FrameAt(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] keys, Transform? t)
        {
            if (scope == null) return FrameAtCore(now, ps, held, sp, keys, t);
            return scope.With(() => FrameAtCore(now, ps, held, sp, keys, t));
        }
        byte[] FrameAtCore(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] keys, Transform? t)
        {
            var (plan, shapes) = One(keys);
            var frames = new byte[plan.Renders.Length][];
            for (int i = 0; i < plan.Renders.Length; i++)
            {
                if (!plan.Used[i]) continue; var (fxName, mul) = plan.Renders[i]; double z = sp * mul;
                // 每块用自己的键形渲染
                int z0 = Array.IndexOf(plan.ZoneFrame, i);
                var ks = z0 >= 0 && shapes[z0] != null ? shapes[z0] : keys;
                if (ZoneShows.Ref(fxName)!=null) frames[i] = ShowStore.ZoneRender(fxName, ZoneShows.ClockKey(def.Name, z0), now, z, ks, t ?? new Transform(false, false, false));
                else if (ZoneByName.TryGetValue(fxName, out var fx))
                { var vfx = vortexZones[z0]; if (vfx != null) fx = vfx; // 旋转灭灯用本块自己的实例
                    // A non-null frame from the Agent store wins over the library effect.
                    var af = AgentFxStore.Render(fx.Name, now, ps, z, ks, t.GetValueOrDefault(), null, keys); if (af != null) { frames[i] = af; continue; }
                    if (!fx.Ambient)
                    {   // 按键类灯效只收本块的按键
                        var allowed = plan.SlotZone.Where(x => x.Item2 == z0).Select(x => ks.First(k => k.Slot == x.Item1).InputSlot).ToHashSet();
                        var rc = RenderKeyGeometry.InputCentres(ks);
                        // Presses are moved to the centre of the render key for their input slot.
                        // Without one they fall back to the key centre, then to the press's own
                        // position.
                        var lp = ps.Where(p => allowed.Contains(p.Slot)).Select(p =>
                        { var q = ks.FirstOrDefault(k => k.InputSlot == p.Slot); var c = rc.TryGetValue(p.Slot, out var v) ? v : (q?.Cx ?? p.X, q?.Cy ?? p.Y);
                          return new Press { Slot = p.Slot, X = c.Item1, Y = c.Item2, T = p.T, Hue = p.Hue, Up = p.Up }; }).ToArray();
                        frames[i] = fx.Render(now, lp, held.Where(allowed.Contains).ToHashSet(), z, ks); continue;
                    }
                    frames[i] = fx.RenderT != null ? fx.RenderT(now, z, ks, t.GetValueOrDefault()) : fx.Render(now, ps, held, z, ks);
                }
            }
            // Three bytes per slot, so slots 0–127 fit. CopyZones skips anything outside this
            // buffer.
            var outp = new byte[384]; plan.Compose(frames, outp, now, sp); return outp;
        }
        // Only non-spatial zones decide whether the whole effect counts as music-driven.
        bool customMusic = def.Zones.Any(z => !z.Spatial
            && ((ZoneByName.TryGetValue(z.Effect, out var fx) && fx.Music) || ZoneShows.Ref(z.Effect) is (_, true)));
        var made = ReactiveEffect.MakeCustom(Prefix + def.Name, customMusic, (now, ps, held, sp, keys) => FrameAt(now, ps, held, sp, keys, null),
            (now, sp, keys, t) => FrameAt(now, [], new HashSet<int>(), sp, keys, t),
            def.Zones.Any(z => !z.Spatial && ((ZoneByName.TryGetValue(z.Effect, out var r) && !r.Ambient) || AgentFxStore.NeedsKeys(z.Effect))),
            // 自带双层的块：先渲整图，再按各块的双层参数重合成
            styles.Any(x => x != null) ? (now, ps, held, sp, keys, t, dy) =>
            {
                // 同一帧参数相同时复用上次的整图
                byte[] bas;
                // The cache key is the keys reference, time, speed and press count. Held keys are
                // not part of it, so a change in held keys alone reuses the last frame.
                lock (llk) bas = last == keys && lastNow == now && lastSp == sp && lastN == ps.Count ? lastFrame : null;
                if (bas == null)
                {
                    bas = FrameAt(now, ps, held, sp, keys, t);
                    lock (llk) { last = keys; lastNow = now; lastSp = sp; lastN = ps.Count; lastFrame = bas; }
                }
                var p = One(keys).Item1;
                // The time is wrapped to keep the value passed to the blend bounded.
                double tt = now % 100000;
                var outp = (byte[])bas.Clone();
                for (int i = 0; i < styles.Length; i++) { if (styles[i] == null) continue;
                    var s = LayerFrame(styles[i], tt, keys, bas, dy);
                    // zz copies i so the lambda captures this loop's zone, not the final index.
                    int zz = i; CopyZones(s, x => x == zz, p, outp); }
                // 整盘双层：只合成没有自带双层的块与块外的键
                var board = ReactiveEffect.CustomBoardDual(fxName, keys, now);
                // The board-wide dual covers only zones with no style of their own and keys
                // outside every zone (z < 0).
                if (board != null) { var s = LayerFrame(board, tt, keys, bas, dy); CopyZones(s, x => x < 0 || styles[x] == null, p, outp); }
                return outp; }
            : null);
        if (def.Overlay != null) made.ZoneOverlay = new ZoneOverlayRun(def);
        return made;
    }
    static byte[] LayerFrame(DualFx.Style2 s0, double tt, KeySlot[] keys, byte[] bas, double dy)
    {
        var st = new DualFx.Style2 { Top = s0.Top, Bot = s0.Bot, T = tt, Pk = DualFx.NeedsPK(s0) ? ReactiveEffect.CustomDualPK(keys) : s0.Pk };
        // 两份底图副本，Style2Apply 分别写入；dy 决定取哪一份
        var basA = (byte[])bas.Clone(); var basB = (byte[])bas.Clone();
        if (!DualFx.Identity(st)) DualFx.Style2Apply(st, basA, basB);
        // If the style is the identity, both copies stay equal to bas, and either choice returns
        // the plain frame.
        return dy < 0 ? basA : basB;
    }
    static void CopyZones(byte[] src, Func<int, bool> pick, ZoneCore.Plan p, byte[] outp)
    {
        foreach (var (s, z) in p.SlotZone)
            if (pick(z))
            {
                int o = s * 3;
                if (o >= 0 && o + 2 < outp.Length && o + 2 < src.Length) { outp[o] = src[o]; outp[o + 1] = src[o + 1]; outp[o + 2] = src[o + 2]; }
            }
    }
    /// <summary>
    /// Names are deduplicated with the first one kept, in order: overlays, music effects, Agent
    /// effects.
    /// </summary>
    public static ReactiveEffect[] OverlayChoices => ReactiveEffect.Overlays.Concat(ReactiveEffect.All.Where(r => r.Music)).Concat(AgentFxStore.Effects).GroupBy(r => r.Name).Select(g => g.First()).ToArray(); // 外层分区灯效
    /// <summary>按名字找叠加层灯效：叠加层、音乐灯效、Agent 灯效依次查</summary>
    public static ReactiveEffect OverlayEffect(string n) => ReactiveEffect.Overlays.FirstOrDefault(r => r.Name == n) ?? ReactiveEffect.All.FirstOrDefault(r => r.Music && r.Name == n) ?? AgentFxStore.Effects.FirstOrDefault(r => r.Name == n);

    static object OvObj(CustomDef.ZoneOverlay z) => z == null ? null : new
    {
        mode = z.Mode, effect = z.Ov.Effect, zones = z.Zones,
        @params = new { speed = z.Ov.Speed, brightness = z.Ov.Brightness, saturation = z.Ov.Saturation, followBase = z.Ov.FollowBase, colorOn = z.Ov.ColorOn, color = z.Ov.Color, keyRamp = z.Ov.KeyRamp, rise = z.Ov.Rise, fall = z.Ov.Fall, exclusive = z.Ov.Exclusive, blend = z.Ov.Blend },
    };
    public static object Catalog()
    {
        var groups = new List<object>();
        var seen = new HashSet<string>(); // 同一家族只登一份，变体收在家族条目下
        foreach (var (g, names) in new[] { ("简单灯效", ReactiveEffect.ZoneBasicNames) }
            .Concat(ReactiveEffect.AmbientGroups).Concat(ReactiveEffect.ReactiveGroups)
            .Concat([("Agent 灯效", AgentFxStore.Effects.Select(e => e.Name).ToArray())]))
        {
            var items = new List<object>();
            foreach (var n in names)
            {
                if (ReactiveEffect.Family(n) is { } fm)
                {
                    // The "fam:" prefix keeps family keys apart from plain effect names in the
                    // same set.
                    if (!seen.Add("fam:" + fm.Item2)) continue;
                    var vs = ReactiveEffect.Variants(fm.Item2).Where(v => ZoneKnown(v.Name))
                        .Select(v => new { n = v.Name, p = ReactiveEffect.Family(v.Name)?.Item3 ?? v.Name }).ToList();
                    // A family whose variants are all unusable in zones is dropped. Otherwise the
                    // listed name falls back to the first usable variant.
                    if (vs.Count > 0) items.Add(new { t = fm.Item1, n = ZoneKnown(n) ? n : vs[0].n, fam = fm.Item2, vs });
                }
                else if (ZoneKnown(n) && seen.Add(n))
                    items.Add(new { t = AgentFxStore.Get(n)?.Name ?? n, n, fam = (string)null, vs = (object)null });
            }
            // Groups with no usable entries are left out.
            if (items.Count > 0) groups.Add(new { g = g == "Agent 灯效" ? AgentFxText.Text(g) : g, rows = items });
        }
        return groups;
    }
    public static object DefObj(CustomDef d) => new
    {
        name = d.Name, rest = d.Rest, restColor = d.RestColor,
        zones = d.Zones.Select(z => new
        {
            name = z.Name, effect = z.Effect, speed = z.Speed, tint = z.Tint, fit = z.Fit, paletteMode = z.PaletteMode, paletteReverse = z.PaletteReverse,
            palette = z.Palette.Select(x => new { at = x.At, color = x.Color }),
            keys = z.Keys.Select(k => k.Text),
            dual = z.Dual == null ? null : new { preset = z.Dual.Preset, top = z.Dual.Top, bot = z.Dual.Bot },
        }),
        overlay = OvObj(d.Overlay),
    };
    /// <summary>从编辑对话框收到的 JSON 里读出 CustomDef（缺省/类型不对的字段各取默认）。名字只做清洗，撞名换名与默认名交给 Put</summary>
    public static CustomDef FromObj(JsonElement m)
    {
        var d = new CustomDef { Name = PresetCodec.CleanName(m.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : "") };
        if (m.TryGetProperty("rest", out var r0) && r0.ValueKind == JsonValueKind.String && CustomDef.Rests.Contains(r0.GetString())) d.Rest = r0.GetString();
        // An unparseable colour becomes black rather than keeping the default.
        if (m.TryGetProperty("restColor", out var rc0) && rc0.ValueKind == JsonValueKind.String) d.RestColor = PresetCodec.NormHex(rc0.GetString()) ?? "#000000";
        // zoneAt：收到的块序号 → 收下后的块序号（未知灯效的块跳过），叠加层按它对应
        var taken = new HashSet<CustomDef.KeyId>(); var zoneAt = new Dictionary<int, int>(); int zi = -1;
        if (m.TryGetProperty("zones", out var zs) && zs.ValueKind == JsonValueKind.Array)
            foreach (var e in zs.EnumerateArray().Take(8))
            {
                // zi counts every received zone, skipped ones included. With received zones 0,1,2
                // where 1 is unknown, zoneAt becomes {0→0, 2→1}, and the overlay uses that to find
                // its zones.
                zi++; var eff = e.TryGetProperty("effect", out var q) && q.ValueKind == JsonValueKind.String ? q.GetString() : null;
                if (!ZoneKnown(eff)) continue;
                var z = new CustomDef.Zone { Effect = eff, Name = PresetCodec.CleanName(e.TryGetProperty("name", out var zn) && zn.ValueKind == JsonValueKind.String ? zn.GetString() : "") };
                // Default names number by kept zones, so skipped zones leave no gap.
                if (z.Name.Length == 0) z.Name = $"第 {d.Zones.Count + 1} 块";
                if (e.TryGetProperty("speed", out var s) && s.ValueKind == JsonValueKind.Number) z.Speed = Math.Clamp(s.GetDouble(), PresetCodec.SpeedR.lo, PresetCodec.SpeedR.hi);
                // Show zones take no tint.
                if (e.TryGetProperty("tint", out var h) && h.ValueKind == JsonValueKind.String && ZoneShows.Ref(eff) == null) z.Tint = PresetCodec.NormHex(h.GetString());
                z.ReadPalette(e);
                z.Fit = ZoneCore.NormFit(e.TryGetProperty("fit", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null);
                z.Dual = CustomDef.ZoneDual.Parse(e);
                if (e.TryGetProperty("keys", out var ks) && ks.ValueKind == JsonValueKind.Array)
                    foreach (var k in ks.EnumerateArray())
                        if (CustomDef.KeyId.From(k) is { } id && taken.Add(id)) z.Keys.Add(id); // 一个键只归先到的那块
                zoneAt[zi] = d.Zones.Count;
                d.Zones.Add(z);
            }
        if (m.TryGetProperty("overlay", out var ov) && ov.ValueKind == JsonValueKind.Object)
            d.Overlay = CustomDef.ZoneOverlay.Parse(ov, zoneAt);
        return d;
    }
    public static CustomDef NewDef(KeySlot[] keys)
    {
        // 默认先用波浪·彩虹，没有就取第一个分区灯效
        string first = ZoneKnown("波浪·彩虹") ? "波浪·彩虹" : ZoneEffects.FirstOrDefault()?.Name ?? "";
        // NewDef gets the board keys. EditorDef expands segments later for the editor view.
        var d = new CustomDef { Name = PresetCodec.UniqueName(L10n.L("我的分区灯效"), Names), Rest = "dim" };
        d.Zones.Add(new CustomDef.Zone { Name = "第 1 块", Effect = first, Fit = "center" });
        ZoneCore.Assign(d, 0, ZoneCore.Quick("main", ZKeys(keys)), true);
        return d;
    }
    /// <summary>编辑器里空格按分段灯显示：块里含空格键时，换成该板的各分段键</summary>
    static CustomDef EditorDef(CustomDef d, string board, KeySlot[] editorKeys)
    {
        var shared = SpaceSegments.For(board);
        int[] extra = shared != null ? editorKeys.Where(k => k.ZoneSegmentId != null && k.Owner == shared.Primary).Select(k => k.Slot).ToArray()
            : board == "atk-rs8air" ? AtkRs8Air.SpaceLeds : board == "titan-ultra63x" ? Ultra63XCore.SpaceLeds.ToArray() : board == "ex60" ? Ex60.SpaceLeds : board == "ipi-flash75" ? Eweadn.Flash75Space : [];
        foreach (var z in d.Zones)
            if (extra.Length > 0 && z.Keys.Remove(CustomDef.KeyId.Of(44)))
                foreach (int s in extra) { var id = CustomDef.KeyId.Named(shared?.Zone(s) ?? (board == "ipi-flash75" ? Eweadn.Flash75ZoneId(s) : SpaceId(s))); if (!z.Keys.Contains(id)) z.Keys.Add(id); }
        return d;
    }
    /// <summary>编辑器首次需要的数据（供 JS 用）</summary>
    public static object EditorInit(Lights l, string name)
    {
        // editing stays null when the name is missing or unknown, and the editor starts from a new
        // def.
        var def = name != null ? Def(name)?.Clone() : null; // 改的是副本：取消不丢
        // Render keys replace board keys only for boards with split space segments.
        KeySlot[] editorKeys = SpaceSegments.For(l.Id) is { } shared ? shared.Render(l.Keys)
            : l.Id == "atk-rs8air" ? AtkRs8Air.RenderKeys(l.Keys) : l.Id == "titan-ultra63x" ? Eweadn.Ultra63XRenderKeys(l.Keys) : l.Id == "ex60" ? Ex60.RenderKeys(l.Keys) : l.Id == "ipi-flash75" ? Eweadn.Flash75RenderKeys(l.Keys) : l.Keys;
        var zk = ZKeys(editorKeys);
        return new
        {
            t = "cfxInit", editing = def != null ? name : null,
            def = DefObj(EditorDef(def ?? NewDef(l.Keys), l.Id, editorKeys)),
            keys = editorKeys.Select(k => new { s = k.Slot, n = k.Name, x = k.Rect.X, y = k.Rect.Y, w = k.Rect.Width, h = k.Rect.Height }),
            ids = zk.Select(k => new { s = k.Slot, id = ZoneCore.Id(k).Text }),
            quick = ZoneCore.QuickKinds.Select(q => new { id = q.Kind, title = q.Label, keys = ZoneCore.Quick(q.Kind, zk).Select(x => x.Text) }),
            dual = l.Player.IsDualLed,
            // 双层预设的上/下两层百分比初值
            dualPresets = ReactiveEffect.DualPresets.Select(p => { var d = ZoneDualDefault(p.Name); return new { n = p.Name, g = p.Group, top = d?.Top ?? 100, bot = d?.Bot ?? 100 }; }),
            overlays = OverlayChoices.Select(e => e.Name),
            catalog = Catalog(),
            max = 8,
            list = Defs.Select(x => x.Name),
            tintable = ZoneByName.Keys.Where(n => Tintable(n, l.Keys)).ToArray(),
            shows = ShowStore.Shows.Select(d => new { n = ShowStore.FxName(d), t = d.Name, music = d.Music, segN = d.Segs.Count, dur = Math.Round(d.Total, 1) }),
        };
    }
}
