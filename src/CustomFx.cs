/*
 * Stores user-built zoned lighting effects in one JSON file and compiles each into a
 * ReactiveEffect. Defs loads the file once under a lock. Put, Remove, Duplicate, Install and
 * RenameShow change that in-memory list and then call Save, which writes the file back, bumps
 * Version and drops the Merged cache so the next read recompiles built-ins plus customs. Make
 * builds a zone plan for each key layout on demand, renders each used zone through a show or a
 * named ambient effect, and composes the results into one frame. The remaining helpers feed the
 * picker window and validate what it submits, and ZoneGeo rescales each zone's keys to give it its
 * own view.
 */
using System.Drawing; using System.Text; using System.Text.Json; using System.Text.RegularExpressions;
namespace DeviceBattery;
/// <summary>分区灯效持久层——单文件 customfx.json，同 presets 的外壳格式。
/// 数据形状与预设共用 CustomDef，故预设内嵌的分区灯效与这里的一模一样。
/// 运行时把自定义的分区灯效编译成 ReactiveEffect，合进 Merged 即与内置灯效无异。</summary>
internal static class CustomFxStore {
    /// <summary>
    /// Guards defs, unreadable and merged; Defs, Save, RenameShow and Merged all take it, and it is
    /// re-entrant, so Save may read Defs inside it.
    /// </summary>
    private static readonly object lk = new();
    /// <summary>
    /// Null until the first Defs read; afterwards the same list instance is returned and edited in
    /// place.
    /// </summary>
    private static List<CustomDef>? defs;
    /// <summary>
    /// Only Defs sets this, and Defs loads only once, so after a failed parse Save skips writing
    /// for the rest of the process.
    /// </summary>
    private static bool unreadable; // customfx.json 在但读不出：不拿空表覆盖它
    /// <summary>
    /// Built-ins plus compiled customs; Save resets it to null so Merged rebuilds lazily.
    /// </summary>
    private static ReactiveEffect[]? merged;
    /// <summary>
    /// Increments on the first load and on every Save, so callers can compare it to spot changes.
    /// </summary>
    public static int Version { get; private set; }
    /// <summary>可用作分区的环境灯效（排除屏幕类）。</summary>
    public static readonly ReactiveEffect[] ZoneEffects = ReactiveEffect.AmbientAll.Where(r => r.Ambient && !r.Screen).ToArray();
    /// <summary>名称→分区灯效；同名只取首个。</summary>
    private static readonly Dictionary<string, ReactiveEffect> ZoneByName = ZoneEffects.GroupBy(r => r.Name).ToDictionary(g => g.Key, g => g.First());
    /// <summary>灯效能否染色的缓存，键为灯效名。</summary>
    private static readonly Dictionary<string, bool> tintable = new();

    /// <summary>
    /// The folder is created on every access, so reads and writes need no separate existence check.
    /// </summary>
    private static string FilePath { get {
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
        Directory.CreateDirectory(d); return Path.Combine(d, "customfx.json");
    }}
    /// <summary>加载文件。缺失或损坏则等同空库（不写）。</summary>
    public static List<CustomDef> Defs { get { lock(lk) {
        if (defs != null) return defs;
        // Assigned before parsing, so a failed read still leaves a cached empty list and later
        // calls never retry.
        defs = [];
        try {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(FilePath));
            // Entries that fail to parse or carry no Custom part are dropped without error.
            if (doc.RootElement.TryGetProperty("presets", out var a) && a.ValueKind == JsonValueKind.Array)
                foreach (var el in a.EnumerateArray()) if (PresetCodec.Parse(el)?.Custom is CustomDef d) defs.Add(d);
        } catch (Exception e) { unreadable = e is not FileNotFoundException; } // 缺失/损坏都已是空库
        Version++; return defs;
    }}}
    /// <summary>持久化并刷新合并缓存。</summary>
    static void Save() { lock(lk) {
        // 每条灯效包成一个 kind=custom 的预设写出
        var ps = Defs.Select(c => new PelderaPreset { Name = c.Name, Created = PresetCodec.NowIso(), Base = new() { Kind = "custom", Effect = c.Name }, Custom = c }).ToArray();
        try { if (!unreadable) File.WriteAllBytes(FilePath, PresetCodec.Encode(ps, PresetStore.AppVersion, true)); } catch { } // 磁盘失败也只影响下次启动——进程内已更新
        // Clearing merged makes the next Merged access recompile every custom def.
        Version++; merged = null; }}

    // ===== CRUD（以名字为主键）=====
    public static HashSet<string> Names => Defs.Select(d => d.Name).ToHashSet();
    /// <summary>
    /// Name is the primary key; the first match wins.
    /// </summary>
    public static CustomDef? Def(string name) => Defs.FirstOrDefault(d => d.Name == name);
    /// <summary>新建/更新（按 <paramref name="old"/> 定位要替掉的那条）；名字自动去重；改名则经 PresetStore 同步到引用它的预设。</summary>
    public static string Put(CustomDef c, string? old) {
        // Cloned so later edits to the caller's object don't reach the stored entry.
        c = c.Clone();
        // The old name is removed from the taken set so saving "A" unchanged keeps "A" instead of
        // getting a deduplicated variant.
        var used = Names; if (old != null) used.Remove(old);
        c.Name = PresetCodec.UniqueName(c.Name.Length == 0 ? "我的分区灯效" : c.Name, used);
        int i = old == null ? -1 : Defs.FindIndex(d => d.Name == old);
        // An update keeps its list position; a new entry, or an old name that isn't found, is
        // inserted at the front.
        if (i >= 0) defs![i] = c; else defs!.Insert(0, c);
        // SyncCustom runs for every update, even when the name didn't change.
        Save(); if (old != null) PresetStore.SyncCustom(old, c);
        return c.Name;
    }
    public static void Remove(string name) { Defs.RemoveAll(d => d.Name == name); Save(); }
    public static string? Duplicate(string name) {
        // Returns null for an unknown name; the appended suffix may still be deduplicated again by
        // Put.
        if (Def(name)?.Clone() is not CustomDef c) return null;
        c.Name += " 副本"; return Put(c, null);
    }
    /// <summary>安装外来灯效：库里没有同名的或内容不同就另起一条，否则沿用已有的。
    /// 返回落库名，调用方据它装配方案。</summary>
    public static string Install(CustomDef c) {
        var local = Def(c.Name);
        // Same name with different content goes through Put with no old name, so it lands under a
        // new deduplicated name and never overwrites the local one.
        return local == null || !local.SameContent(c) ? Put(c, null) : c.Name;
    }
    /// <summary>展示改名后同步各分区的引用；锁内改写并保存。</summary>
    public static void RenameShow(string oldFx, string newFx) { if (oldFx != newFx) lock(lk) { if (ZoneShows.Rename(Defs, oldFx, newFx) > 0) Save(); } }
    /// <summary>效果名 → 库内显示名（"我的:"+名称）。非自建返回 null。</summary>
    public static string? DisplayName(string? effectName) => effectName != null && effectName.StartsWith(Prefix) ? effectName[Prefix.Length..] : null;
    /// <summary>
    /// Make prepends this to the def name and DisplayName strips it off again.
    /// </summary>
    public const string Prefix = "\u6211\u7684:"; // 我的:
    public const string Group = "\u6211\u7684\u706F\u6548"; // 我的灯效
    public static ZKey[] ZKeys(IEnumerable<KeySlot> ks) => [.. ks.Select(k => new ZKey(k.Slot, k.Code, k.Name))];
    /// <summary>单 def → ReactiveEffect。计划按键布局缓存（键取键数与首尾 slot/首键 code）。</summary>
    public static ReactiveEffect Make(CustomDef def) {
        // This cache lives inside one compiled effect, so rebuilding Merged discards it.
        Dictionary<string, (ZoneCore.Plan, KeySlot[][])> plans = []; object plk = new(); // 计划缓存 + 各分区视图
        (ZoneCore.Plan, KeySlot[][]) Plan(KeySlot[] keys) {
            // Layouts match on count, first and last slot, and first code only; e.g. 3 keys in
            // slots 5..9 with first code 30 give "3:5:9:30", and no keys give "0:-1:-1:0".
            string key = $"{keys.Length}:{(keys.Length > 0 ? keys[0].Slot : -1)}:{(keys.Length > 0 ? keys[^1].Slot : -1)}:{(keys.Length > 0 ? keys[0].Code : 0)}";
            lock (plk) {
                if (plans.TryGetValue(key, out var e)) return e;
                var zk = ZKeys(keys);
                var plan = new ZoneCore.Plan(def, zk, null);
                var views = ZoneGeo.Split(keys, plan.SlotZone, def.Zones.Select(z => z.Fit).ToArray());
                // When any zone got its own view, the plan is rebuilt and told which zones have
                // one.
                if (views.Any(v => v != null)) plan = new ZoneCore.Plan(def, zk, views.Select(v => v != null).ToArray());
                return plans[key] = (plan, views);
            }
        }
        // 逐分区渲染后合成一帧；有自己视图的分区只在视图键上渲染
        byte[] Render(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] keys, Transform? t) {
            var (plan, views) = Plan(keys);
            var frames = new byte[plan.Renders.Length][];
            for (int r = 0; r < plan.Renders.Length; r++) {
                // Unused renders leave a null entry in frames for Compose.
                if (!plan.Used[r]) continue;
                // Global speed times the zone's own factor.
                double s = sp * plan.Renders[r].Item2;
                // Finds the first zone that uses render r; -1 means none, so the full key list is
                // used.
                int zi = Array.IndexOf(plan.ZoneFrame, r);
                KeySlot[] ks = zi >= 0 && views[zi] != null ? views[zi] : keys;
                string zn = plan.Renders[r].Item1;
                // A show reference wins over an ambient name, and a null transform becomes an
                // all-false Transform.
                if (ZoneShows.Ref(zn).HasValue) frames[r] = ShowStore.ZoneRender(zn, ZoneShows.ClockKey(def.Name, zi), now, s, ks, t ?? new Transform(false, false, false));
                else if (ZoneByName.TryGetValue(zn, out var rz)) frames[r] = rz.RenderT == null ? rz.Render(now, ps, held, s, ks) : rz.RenderT(now, s, ks, t ?? new Transform(false, false, false));
            }
            var frame = new byte[384];
            plan.Compose(frames, frame);
            return frame;
        }
        // The effect counts as music-driven if any zone uses a music ambient effect or a show
        // whose reference flags music.
        bool music = def.Zones.Any(z => ZoneByName.TryGetValue(z.Effect, out var r) && r.Music || ZoneShows.Ref(z.Effect) is (_, true));
        // The press-driven delegate passes no transform, and the transform-driven one passes no
        // presses and no held keys.
        return ReactiveEffect.MakeCustom(Prefix + def.Name, music,
            (now, ps, held, sp, keys) => Render(now, ps, held, sp, keys, null),
            (now, sp, keys, t) => Render(now, Array.Empty<Press>(), new HashSet<int>(), sp, keys, t));
    }
    /// <summary>内置灯效 + 自建分区灯效（缓存，Save 时失效）。</summary>
    public static ReactiveEffect[] Merged { get { lock (lk) { var defs = Defs; return merged ??= ReactiveEffect.All.Concat(defs.Select(Make)).ToArray(); } } }
    /// <summary>选择窗目录：按环境灯效分组；族只列 ZoneKnown 的变体，默认选中当前项或首个可用变体。</summary>
    public static object Catalog() { var g = new List<object>(); var seen = new HashSet<string>();
        // The "fam:" key lists each hue family once even when several members occur; plain effects
        // are deduplicated by name, and groups that end up empty are left out.
        foreach (var (name, es) in ReactiveEffect.AmbientGroups) {
            var items = new List<object>();
            foreach (var x in es) {
                var f = ReactiveEffect.Family(x);
                // A family's default is the current effect if it can be a zone, otherwise the
                // first zone-capable variant.
                if (f != null) { if (seen.Add("fam:" + f.Value.Hue)) { var vs = ReactiveEffect.Variants(f.Value.Hue).Where(v => ZoneKnown(v.Name)).Select(v => new { n = v.Name, t = ReactiveEffect.Family(v.Name)?.Tail ?? v.Name }).ToList(); if (vs.Count > 0) items.Add(new { label = f.Value.HueName, n = ZoneKnown(x) ? x : vs[0].n, fam = f.Value.Hue, vs }); } }
                else if (ZoneKnown(x) && seen.Add(x)) items.Add(new { label = x, n = x, fam = (string?)null, vs = (object?)null });
            } if (items.Count > 0) g.Add(new { name, items }); } return g; }

    // ---- 灯效选择窗的取数与分区求值 ----
    public static object DefObj(CustomDef d) => new { name = d.Name, rest = d.Rest, restColor = d.RestColor, zones = d.Zones.Select(z => new { name = z.Name, effect = z.Effect, speed = z.Speed, tint = z.Tint, fit = z.Fit, keys = z.Keys.Select(k => k.Text) }) };
    /// <summary>编辑器提交的 JSON（与 DefObj 同形）→ CustomDef。</summary>
    public static CustomDef FromObj(JsonElement m) {
        // The name is cleaned, rest is kept only if listed in Rests, and a bad colour falls back
        // to black.
        var d = new CustomDef { Name = PresetCodec.CleanName(m.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() : "") };
        if (m.TryGetProperty("rest", out var r) && r.ValueKind == JsonValueKind.String && CustomDef.Rests.Contains(r.GetString()!)) d.Rest = r.GetString()!;
        if (m.TryGetProperty("restColor", out var rc) && rc.ValueKind == JsonValueKind.String) d.RestColor = PresetCodec.NormHex(rc.GetString()) ?? "#000000";
        // Shared across zones, so a key listed twice stays only in the first zone.
        var seen = new HashSet<CustomDef.KeyId>();
        if (m.TryGetProperty("zones", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var zj in a.EnumerateArray().Take(8)) {
                // Only the first 8 entries are read before unknown effects are skipped, so fewer
                // than 8 zones may result.
                string? e = zj.TryGetProperty("effect", out var x) && x.ValueKind == JsonValueKind.String ? x.GetString() : null;
                if (!ZoneKnown(e)) continue;
                var z = new CustomDef.Zone { Effect = e!, Name = PresetCodec.CleanName(zj.TryGetProperty("name", out var zn) && zn.ValueKind == JsonValueKind.String ? zn.GetString() : "") };
                // The number uses zones already accepted, so skipped entries leave no gaps.
                if (z.Name.Length == 0) z.Name = $"第 {d.Zones.Count + 1} 块";
                if (zj.TryGetProperty("speed", out var s) && s.ValueKind == JsonValueKind.Number) z.Speed = Math.Clamp(s.GetDouble(), PresetCodec.SpeedR.Lo, PresetCodec.SpeedR.Hi);
                if (zj.TryGetProperty("tint", out var t) && t.ValueKind == JsonValueKind.String && !ZoneShows.Ref(e!).HasValue) z.Tint = PresetCodec.NormHex(t.GetString()); // 展示不染色
                // Fit is normalized even when it is missing.
                z.Fit = ZoneCore.NormFit(zj.TryGetProperty("fit", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null);
                if (zj.TryGetProperty("keys", out var ks) && ks.ValueKind == JsonValueKind.Array)
                    foreach (var kj in ks.EnumerateArray()) if (CustomDef.KeyId.From(kj) is CustomDef.KeyId k && seen.Add(k)) z.Keys.Add(k);
                d.Zones.Add(z);
            }
        return d;
    }
    /// <summary>灯效选择窗初态（name 为已有灯效时载入它，否则给新建默认）。</summary>
    public static object EditorInit(Lights l, string? name) {
        // Cloned so editor changes don't touch the stored def; the name is echoed only when it was
        // found.
        var f = name != null ? Def(name)?.Clone() : null;
        var zk = ZKeys(l.Keys);
        // The tintable list is computed against the current board's keys.
        return new {
            type = "cfxInit",
            name = f != null ? name : null, def = DefObj(f ?? NewDef(l.Keys)),
            ids = l.Keys.Select(k => new { slot = k.Slot, id = ZoneCore.Id(new ZKey(k.Slot, k.Code, k.Name)).Text }), // 各键 slot → 分区键 id
            quick = ZoneCore.QuickKinds.Select(kd => new { kind = kd.kind, label = kd.label, keys = ZoneCore.Quick(kd.kind, zk).Select(k => k.Text) }),
            catalog = Catalog(), maxZones = 8, names = Defs.Select(x => x.Name), tintable = ZoneByName.Keys.Where(n => Tintable(n, l.Keys)).ToArray(),
            shows = ShowStore.Shows.Select(x => new { fx = ShowStore.FxName(x), name = x.Name, music = x.Music, segs = x.Segs.Count, total = Math.Round(x.Total, 1) }) };
    }
    /// <summary>可作分区的灯效：分区环境灯效或展示引用。</summary>
    public static bool ZoneKnown(string? n) => n != null && (ZoneByName.ContainsKey(n) || ZoneShows.Ref(n) != null);
    /// <summary>
    /// Previews run at speed 1 with no presses; an unknown name yields null.
    /// </summary>
    public static byte[]? ZoneFrame(string n, double now, KeySlot[] keys) { // 选择窗分区色块预览
        if (ZoneShows.Ref(n) == null) {
            if (n == null || !ZoneByName.TryGetValue(n, out var r)) return null;
            return r.RenderT == null ? r.Render(now, Array.Empty<Press>(), new HashSet<int>(), 1d, keys) : r.RenderT(now, 1d, keys, new Transform(false, false, false));
        } return ShowStore.ZoneRender(n, null, now, 1d, keys, new Transform(false, false, false));
    }
    /// <summary>灯效能否染色：无色/单色可染，多彩不可（结果缓存）。</summary>
    public static bool Tintable(string n, KeySlot[] keys) {
        // Cached by name alone, so the first key layout asked about decides the result.
        lock (tintable) if (tintable.TryGetValue(n, out var c)) return c;
        double X = 0, Y = 0, N = 0; // 取几个时刻求色相圆均值
        foreach (double t in new[] { 1000.3, 1001.1, 1002.7, 1004.9 }) {
            // A missing frame returns false without caching it.
            if (ZoneFrame(n, t, keys) is not { } f) return false;
            for (int i = 0; i + 2 < f.Length; i += 3) {
                double r = f[i] / 255d, g = f[i + 1] / 255d, b = f[i + 2] / 255d, mx = Math.Max(r, Math.Max(g, b)), mn = Math.Min(r, Math.Min(g, b));
                // Dark pixels (max at most 0.15) and greyish ones (saturation at most 0.3) cast no
                // hue vote.
                if (mx <= 0.15 || (mx - mn) / mx <= 0.3) continue;
                // Sextant hue scaled to radians: pure red (1,0,0) gives 0, pure green gives 2π/3.
                double h = (mx == r ? (g - b) / (mx - mn) : mx == g ? 2 + (b - r) / (mx - mn) : 4 + (r - g) / (mx - mn)) / 6 * 2 * Math.PI;
                X += Math.Cos(h); Y += Math.Sin(h); N++;
            }
        }
        // Mean resultant length of the hue unit vectors: equal red and cyan cancel to 0, so the
        // effect is not tintable; all red gives 1. No votes (N = 0) counts as tintable.
        bool ok = N == 0 || Math.Sqrt(X * X + Y * Y) / N > 0.87; // 色相分散时趋近零，单色为 1
        lock (tintable) tintable[n] = ok;
        return ok;
    }
    /// <summary>新建默认定义：单个分区覆盖主键区。</summary>
    public static CustomDef NewDef(KeySlot[] keys) {
        string pick = ZoneKnown("波浪·彩虹") ? "波浪·彩虹" : ZoneEffects.FirstOrDefault()?.Name ?? ""; // 默认彩虹波浪，不可用时取首个分区灯效
        var c = new CustomDef { Name = PresetCodec.UniqueName("我的分区灯效", Names), Rest = "dim" };
        c.Zones.Add(new() { Name = "第 1 块", Effect = pick, Fit = "center" });
        // Assigns the "main" quick key set to zone 0.
        ZoneCore.Assign(c, 0, ZoneCore.Quick("main", ZKeys(keys)), true); // 只初始布局；展示由 fit 实时出
        return c;
    }
}
/// <summary>分区几何适配：把各分区的键集合按 fit 方式在全键包络盒里缩放摆开，
/// 得到各分区自己的键视图；fit 为 board 的分区不切视图。</summary>
internal static class ZoneGeo {
    /// <summary>按分区键集 + 适配方式切出每分区视图（全局灯序子集）。</summary>
    public static KeySlot[][] Split(KeySlot[] keys, (int S, int Z)[] slotZone, string[] fits) {
        int m = fits.Length;
        var views = new KeySlot[m][];
        // Returns all-null views when there are no keys or slotZone isn't index-aligned with keys.
        if (keys.Length == 0 || slotZone.Length != keys.Length) return views;
        var box = keys.Select(k => (k.Cx, k.Cy)).ToArray(); // 全键中心点
        // Median key height: sorted heights [1,1,1,2] pick index 2, giving 1.
        var rowYs = keys.Select(k => k.Rect.Height).OrderBy(v => v).ToArray(); double rowH = rowYs[rowYs.Length / 2];
        for (int z = 0; z < m; z++) { if (fits[z] == "board") continue; // board 由展示自己铺满全键
            // slotZone[i] pairs with keys[i] by index.
            var kk = Enumerable.Range(0, keys.Length).Where(i => slotZone[i].Z == z).Select(i => keys[i]).ToArray();
            // A null fit leaves this zone without a view.
            if (ZoneCore.Fit(box, kk.Select(k => (k.Cx, k.Cy)).ToArray(), rowH, fits[z] == "center") is not { } nf) continue;
            // Each rect keeps its scaled size and is recentred at the mapped centre: Cx=10, Sx=2,
            // Tx=1 and width 4 give centre 21, width 8, left 17.
            views[z] = kk.Select(k => k with { Rect = new RectangleF((float)(k.Cx * nf.Sx + nf.Tx - k.Rect.Width * nf.Sx / 2), (float)(k.Cy * nf.Sy + nf.Ty - k.Rect.Height * nf.Sy / 2), (float)(k.Rect.Width * nf.Sx), (float)(k.Rect.Height * nf.Sy)) }).ToArray();
            KeyFit.Alias(views[z], keys);
        } return views;
    }
}
