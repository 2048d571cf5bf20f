using System.Text.Json;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    // === 上下灯位的定义与默认值 ===
    static DualLayerOpts MkDualLayer(string l, string color)
    {
        // Keys come out as, for example, "lights.dual.top.src". DualPresetValues takes the part
        // after the last dot.
        string p = "lights.dual." + l + ".", b = "上下灯位";
        return new DualLayerOpts(new(p + "src", "颜色来源", OptKind.Choice, "0", 0, 1, 0.05, "", DualSrcNames, null, DualSrcHints, b),
            new(p + "pct", "亮度", OptKind.Range, "100", 0, 100, 1, "%", null, null, null, b),
            new(p + "color", "固定色", OptKind.Color, color, 0, 1, 0.05, "", null, null, null, b),
            // 0 固定颜色(不跟灯效)/1 常亮底光/2 色调(保留灯效变化)
            new(p + "lum", "明暗", OptKind.Choice, "0", 0, 1, 0.05, "", new[] { "固定颜色(不跟灯效)", "常亮底光", "色调(保留灯效变化)" }, null, null, b),
            new(p + "mix", "颜色强度", OptKind.Range, "100", 0, 100, 1, "%", null, null, null, b),
            new(p + "hue", "偏色角度", OptKind.Range, "40", -180, 180, 1, "°", null, null, null, b),
            new(p + "sat", "饱和度", OptKind.Range, "100", 0, 150, 1, "%", null, null, null, b),
            new(p + "dir", "彩虹方向", OptKind.Choice, "0", 0, 1, 0.05, "", new[] { "横向", "竖向", "斜向", "从中间往外" }, null, null, b),
            new(p + "flow", "流动速度", OptKind.Range, "0", 0, 100, 1, "%", null, null, null, b),
            new(p + "colors", "色组", OptKind.ColorList, DualGroupDef, 2, 12, 0.05, "", null, null, null, b),
            new(p + "order", "分配方式", OptKind.Choice, "0", 0, 1, 0.05, "", new[] { "顺序", "随机", "渐变" }, null, null, b),
            new(p + "rotate", "轮换间隔", OptKind.Range, "0", 0, 30, 1, "秒", null, null, null, b),
            new(p + "offset", "错位", OptKind.Range, "0", 0, 100, 1, "%", null, null, null, b),
            new(p + "keep", "色彩变化", OptKind.Range, "40", 0, 100, 1, "%", null, null, null, b));
    }
    /// <summary>
    /// Index 0 is the top layer and 1 is the bottom. DualPresetValues and DualPresetPctKeys depend
    /// on this order.
    /// </summary>
    public static DualLayerOpts[] ODualL => _oDualL ??= new[] { MkDualLayer("top", "#5FD7FF"), MkDualLayer("bot", "#8A5CFF") };
    static EffectOpt ODualV2 => _oDualV2 ??= new("lights.dual.v2", "", OptKind.Toggle, "0", 0, 1, 0.05, "", null, null, null, "上下灯位");
    static EffectOpt ODualOn => _oDualOn ??= new("lights.dual.on", "上下灯位", OptKind.Toggle, "1", 0, 1, 0.05, "", null, null, null, "上下灯位");
    public static EffectOpt ODualPreset => _oDualPreset ??= new("lights.dual.preset", "", OptKind.Text, "", 0, 40, 0.05, "", null, null, null, "上下灯位");
    public static EffectOpt ODualOvTint => _oDualOvTint ??= new("lights.dual.ovTint", "叠加层也换色", OptKind.Toggle, "0", 0, 1, 0.05, "", null, null, null, "上下灯位");
    static EffectOpt ODualV3 => _oDualV3 ??= new("lights.dual.v3", "", OptKind.Toggle, "0", 0, 1, 0.05, "", null, null, null, "上下灯位");
    /// <summary>
    /// v2, v3, scope and own are left out on purpose, so DualState never sends them and DualDefault
    /// returns "" for them.
    /// </summary>
    static EffectOpt[] DualStyleOpts => ODualL[0].All.Concat(ODualL[1].All).Append(ODualOn).Append(ODualPreset)
        .Append(ODualOvTint).ToArray();

    // 配色预设里色调那一侧的配置:c=颜色,pct=亮度,keep=色彩变化。
    public static Dictionary<string, string> DualTintVals(string c, int pct, int keep = 40) => new()
    {
        ["src"] = "2", ["color"] = c, ["pct"] = pct.ToString(), ["lum"] = "2", ["keep"] = keep.ToString(),
    };

    // 一套配色 = 上层一个选项 + 底层一个选项 + 看到的效果。键是各灯位自己的后缀(src/color/pct)。
    public static DualPreset[] DualPresets => _dualPresets ??= BuildDualPresets(true);

    // tint 为 false 时不出"灯效邻色"和双色调那几套,"一色配白"的底层也不走色调
    public static DualPreset[] BuildDualPresets(bool tint)
    {
        var tails = new[] { "fx" };
        var list = new System.Collections.Generic.List<DualPreset>
        {
            new("灯效原样", "用灯效色",   BaseSrcVals(100), BaseSrcVals(100), tails, tails),
            new("灯效深浅", "用灯效色",   BaseSrcVals(100), BaseSrcVals(45),  tails, new[] { "fxdim" }),
        };
        // Without tint, "灯效邻色" and every DualTintPairs preset are left out. Only the groups built
        // in both branches can be migrated.
        if (tint)
        {
            list.Add(new("灯效邻色", "用灯效色", BaseSrcVals(100),
                new Dictionary<string, string>
                {
                    ["src"] = "3",
                    ["hue"] = "40",
                    ["pct"] = "85",
                }, tails, new[] { "fxhue" }));
            foreach (var (name, a, b) in DualTintPairs)
                list.Add(new(name, "双色调", DualTintVals(a, 100), DualTintVals(b, 85), new[] { a }, new[] { b }));
        }
        // With tint, the white bottom is a 60% tint. Without it, it falls back to TintVals at 45%,
        // and those values are what an old setting has to match.
        foreach (var (n, c, w) in new (string n, string c, string w)[] {
            ("珊瑚 + 暖白", "#FF6B5A", "#FFE4C4"),
            ("青 + 冷白",   "#2FD4C8", "#E2EEFF"),
            ("薰衣草 + 暖白","#9A7BFF","#FFEBD6") })
            list.Add(new(n, "一色配白", TintVals(c, 100, 0, tint), tint ? DualTintVals(w, 60) : TintVals(w, 45, 1, tint), new[] { c }, new[] { w }));
        foreach (var (n, b, a) in new (string n, string b, string a)[] {
            ("琥珀",     "#FFB547", "#D9641C"),
            ("冰川蓝",   "#7CC8FF", "#1E4FB0"),
            ("玫瑰",     "#FF7AA2", "#9A1F50") })
            list.Add(new(n, "同色深浅", TintVals(b, 100, 0, tint), TintVals(a, 55, 0, tint), new[] { b }, new[] { a }));
        foreach (var (n, a, b) in new (string n, string a, string b)[] {
            ("珊瑚 → 桃",  "#FF6F61", "#FFB38A"),
            ("薄荷 → 青",  "#5FF2C0", "#1FB5D9"),
            ("丁香 → 长春花","#C29CFF","#6F86FF") })
            list.Add(new(n, "相近两色", TintVals(a, 100, 0, tint), TintVals(b, 80, 0, tint), new[] { a }, new[] { b }));
        foreach (var (n, a, b) in new (string n, string a, string b)[] {
            ("雾蓝 + 奶油",  "#8FB0D8", "#F2DDB4"),
            ("墨绿 + 金",    "#3E9A78", "#E3B458"),
            ("灰粉 + 燕麦",  "#E29BA8", "#E8D5B5") })
            list.Add(new(n, "柔和两色", TintVals(a, 95, 0, tint), TintVals(b, 72, 0, tint), new[] { a }, new[] { b }));

        // 整板渐变:整板铺成某配色的平滑渐变(src5/order2),下层铺同一组、错开一点并暗一些
        foreach (var (n, cs) in new (string n, string[] cs)[] {
            ("极光",     new[] { "#3EE6C1", "#3AA0FF", "#7B6BFF" }),
            ("晚霞",     new[] { "#FFC36B", "#FF7A59", "#E0457B" }),
            ("深海",     new[] { "#2EE6E6", "#2D7BFF", "#3B3FD9" }) })
        {
            var j = string.Join(",", cs);
            // The bottom preview rotates the colours by one: A,B,C becomes B,C,A.
            list.Add(new(
                n, "整板渐变",
                new Dictionary<string, string> { ["src"] = "5", ["colors"] = j, ["order"] = "2", ["pct"] = "100" },
                new Dictionary<string, string> { ["src"] = "5", ["colors"] = j, ["order"] = "2", ["offset"] = "18", ["pct"] = "70" },
                cs, cs.Skip(1).Append(cs[0]).ToArray()));
        }

        // 下层放一盏淡底光:上层照灯效,下层只垫一抹底(亮度 34%)
        foreach (var (n, c) in new (string n, string c)[] {
            ("暖橙底光",   "#FF9F43"),
            ("深蓝底光",   "#2F5BFF"),
            ("紫色底光",   "#6A4CFF") })
            list.Add(new(n, "下层淡底光", BaseSrcVals(100), TintVals(c, 34, 1, tint), tails, new[] { c }));

        // 彩色:上层照灯效,下层铺反向彩虹或随机轮换的糖果色组
        var mR = new[] { "#FF3B3B", "#FFC940", "#3DFF7A", "#19F0FF", "#3D7BFF", "#B05CFF" };
        var mG = new[] { "#FF8AD8", "#8AE8FF", "#FFE38A", "#B48AFF", "#8AFFB5" };
        list.Add(new("反向彩虹", "彩色", BaseSrcVals(100),
            new Dictionary<string, string>
            {
                ["src"] = "4",
                ["dir"] = "0",
                ["flow"] = "40",
                ["pct"] = "90",
            }, tails, Enumerable.Reverse(mR).ToArray()));
        list.Add(new("随机糖果", "彩色", BaseSrcVals(100),
            new Dictionary<string, string>
            {
                ["src"] = "5",
                ["colors"] = string.Join(",", mG),
                ["order"] = "1",
                ["rotate"] = "8",
                ["pct"] = "90",
            }, tails, mG));
        return list.ToArray();
    }

    // 某项上下灯位选项的定义默认值(找不到给空串)。
    public static string DualDefault(string k)
        => DualStyleOpts.FirstOrDefault(o => o.Key == k)?.Def ?? "";

    // 两侧都照灯效(src 0/3)或走色调(src 2 且 lum 2),且至少一侧是色调 = 双色调。
    public static bool DualPresetIsTint(DualPreset p)
    {
        bool TintLit(Dictionary<string, string> m)
        {
            var s = m.GetValueOrDefault("src", "0");
            return s == "0" || s == "3" || (s == "2" && m.GetValueOrDefault("lum") == "2");
        }
        // "灯效原样" has src 0 on both sides and no src 2, so it is not a dual tint.
        return TintLit(p.Top) && TintLit(p.Bot)
            && (p.Top.GetValueOrDefault("src") == "2" || p.Bot.GetValueOrDefault("src") == "2");
    }

    // 一侧的色源会不会顶掉灯效的颜色:src 2(色调除外)、4、5 顶掉;src 1 看另一侧
    public static bool DualSrcReplaces(int src, int other, int lum = 0, int otherLum = 0)
        => (src == 2 && lum != 2) || src == 4 || src == 5 || (src == 1 && DualSrcReplaces(other, 0, otherLum));

    public static (bool TopPart, bool BotPart) DualPresetReplaces(DualPreset p)
    {
        // Missing or non-numeric values count as 0, which means following the effect colour and a
        // fixed brightness mode.
        int I(Dictionary<string, string> m, string k) => int.TryParse(m.GetValueOrDefault(k, "0"), out var v) ? v : 0;
        var ts = I(p.Top, "src"); var bs = I(p.Bot, "src");
        var tl = I(p.Top, "lum"); var bl = I(p.Bot, "lum");
        // Each side gets the other side as its src 1 fallback. If both sides are src 1, the result
        // is false, because the recursion passes 0 as the other source.
        return (DualSrcReplaces(ts, bs, tl, bl), DualSrcReplaces(bs, ts, bl, tl));
    }

    public static string DualPresetTag(DualPreset p)
    {
        // 有一侧常亮底光 = 底光;两侧都不顶掉灯效色时看有没有色调;否则按哪侧顶掉定
        if (p.Bot.GetValueOrDefault("lum") == "1" || p.Top.GetValueOrDefault("lum") == "1") return "底光";
        var (t, bvt) = DualPresetReplaces(p);
        if (!t && !bvt)
            return p.Top.GetValueOrDefault("lum") == "2" || p.Bot.GetValueOrDefault("lum") == "2"
                ? "双色调" : "用灯效色";
        if (t && bvt) return "换颜色";
        return bvt ? "换下灯色" : "换上灯色";
    }

    // 两层的亮度键
    static HashSet<string> DualPresetPctKeys => new() { ODualL[0].Pct.Key, ODualL[1].Pct.Key };
    // 当前值对得上哪套预设:先看记下的预设名,再按顺序逐套比对;ignorePct 时最后再忽略亮度比一遍
    public static int? DualPresetPick(Func<string, string> get, bool ignorePct)
    {
        var id = get(ODualPreset.Key) ?? "";
        var match = new DualPresetMatch { get = get, pctKeys = DualPresetPctKeys, id = id };
        bool Mine(int i, bool loose) => match.Matches(i, loose);
        if (id.Length > 0)
        {
            int i = System.Array.FindIndex(DualPresets, x => x.Name == id);
            // A stored name wins even when it only matches with brightness ignored. Without a
            // stored name, an exact match anywhere beats a brightness-ignoring match on an earlier
            // preset.
            if (i >= 0 && Mine(i, ignorePct)) return i; // 记下的预设名优先
        }
        // When two presets match the same values, the earlier one wins.
        for (int i = 0; i < DualPresets.Length; i++)
            if (Mine(i, false)) return i;
        if (ignorePct) // 再忽略亮度比一遍
            for (int i = 0; i < DualPresets.Length; i++)
                if (Mine(i, true)) return i;
        return null;
    }

    // 旧版(无色彩变化)预设迁到新版:当前值跟旧版某套完全对得上,就换成新版同名那套。
    // 每个前缀只做一次,做完记下 v3。
    public static void DualMigrateTint(string prefix)
    {
        // The in-memory set lets each prefix run this at most once per process, and a null prefix
        // counts as the empty one. The lock only guards that set; the settings reads and writes
        // below run outside it.
        lock (dualMigrated) if (!dualV3Done.Add(prefix ?? "")) return;
        if (OptValue(ODualV3, prefix) == "1") return;
        var olds = BuildDualPresets(tint: false);
        foreach (var op in olds)
        {
            if (op.Group is "用灯效色" or "下层淡底光" or "整板渐变" or "彩色") continue; // 这几组新旧版一样,不用迁
            // Every key of both layers must equal the old preset exactly, including the definition
            // defaults for keys the preset leaves out. One changed value keeps the user's settings
            // as they are.
            if (!DualPresetValues(op).All(e => new DualOptLookup { prefix = prefix }.Value(e.Key) == e.Val)) continue;
            var np = DualPresets.FirstOrDefault(x => x.Name == op.Name);
            if (np == null) continue;
            foreach (var e in DualPresetValues(np)) SetOpt(e.Key, e.Val, prefix);
            SetOpt(ODualPreset.Key, np.Name, prefix);
            // Only the first matching old preset is applied, in list order.
            break;
        }
        // The v3 flag is written even when no old preset matched, so settings that match nothing
        // are never compared again.
        SetOpt(ODualV3.Key, "1", prefix);
    }

    // 某套预设展开成上下两层每一项的键值;预设没写的项取定义默认值。
    public static (string Key, string Val)[] DualPresetValues(DualPreset p)
    {
        var vs = new List<(string Key, string Val)>();
        for (int i = 0; i < 2; i++)
        {
            var set = i == 0 ? p.Top : p.Bot;
            foreach (var o in ODualL[i].All)
            {
                // 同名项(各灯位共有)按键的最后一段取:lights.dual.top.src → src
                var suf = o.Key[(o.Key.LastIndexOf('.') + 1)..];
                // Keys the preset leaves out take the definition default. For example, the "灯效邻色"
                // bottom sets only src, hue and pct, so keep expands to 40.
                vs.Add((o.Key, set.TryGetValue(suf, out var v) ? v : o.Def));
            }
        }
        return vs.ToArray();
    }

    // 给前端界面用:当前这套上下灯位的各项值、作用范围、预设表(带标签)及各项默认值。
    public static object DualState(string boardP, string fx)
    {
        // Building this state can run both migrations, and they may write settings.
        var p = DualPrefix(boardP, fx);
        return new
        {
            v = DualStyleOpts.ToDictionary(o => o.Key, o => OptValue(o, p)),
            scope = DualScopeOf(boardP, fx),
            presets = DualPresets.Select(x => new {
                name = x.Name, group = x.Group,
                vals = DualPresetValues(x).ToDictionary(e => e.Key, e => e.Val),
                // 两层各自显示用的色块
                top = x.PrevTop, bot = x.PrevBot,
                tag = DualPresetTag(x),
                tint = DualPresetIsTint(x),
            }).ToArray(),
            featured = DualFeatured,
            groups = DualPresetGroups,
            defs = DualStyleOpts.ToDictionary(o => o.Key, o => o.Def),
        };
    }

    // === 作用范围:所有键盘通用 / 仅这块键盘;另可给某个灯效单独设一套 ===
    static EffectOpt ODualScope => _oDualScope ??= new("lights.dual.scope", "作用范围", OptKind.Choice, "1", 0, 1, 0.05, "",
        new[] { "所有键盘通用", "仅这块键盘" }, null, null, "上下灯位");
    static EffectOpt ODualOwn => _oDualOwn ??= new("lights.dual.own", "单独设置", OptKind.Toggle, "0", 0, 1, 0.05, "", null, null, null, "上下灯位");

    // 某个灯效单独那一套的键前缀
    static string DualFxPrefix(string boardP, string fx) => (boardP ?? "lights.") + "dualfx." + fx + ".";

    // 有灯效名且这个灯效勾了"单独设置"优先,否则按作用范围;具体取舍由 DualFx.ScopeRule 定
    public static int DualScopeOf(string boardP, string fx)
        => DualFx.ScopeRule(!string.IsNullOrEmpty(fx) && OptValue(ODualOwn, DualFxPrefix(boardP, fx)) == "1",
            OptValue(ODualScope, boardP) != "0" ? 1 : 0);

    // 读这个灯效的该看哪一套:global 整套 / main 这块键盘的共享 / fx 这灯效自己的那一份
    public static string DualPrefix(string boardP, string fx)
    {
        // Any value other than 0 or 2 reads the board's own prefix.
        var pre = DualScopeOf(boardP, fx) switch
        {
            0 => DualGlobalPrefix,
            2 => DualFxPrefix(boardP, fx),
            _ => boardP,
        };
        // These run on every read. After the first call for a prefix, the tint migration returns
        // at once.
        DualMigrateV2(pre); // 旧版设置第一次被读时迁一遍
        DualMigrateTint(pre); // 旧版配色预设迁到新版(每个前缀只做一次)
        return pre;
    }

    // 前端改某个灯效的上下灯位时:内置灯效还没单独设置的,先切到它自己的那一套,再返回要写的前缀。
    public static string DualEditPrefix(string boardP, string fx)
    {
        // Only built-in effects are switched. The scope is changed before DualPrefix is called, so
        // the returned prefix reflects the new scope.
        if (!string.IsNullOrEmpty(fx) && DualFx.NativeNames.Contains(fx) && DualScopeOf(boardP, fx) != 2)
            SetDualScope(boardP, fx, 2);
        return DualPrefix(boardP, fx);
    }

    // 上下灯位那组键(作用范围和单独设置两项除外)
    public static bool IsDualKey(string k)
        => k != null && k.StartsWith("lights.dual.") && k != ODualScope.Key && k != ODualOwn.Key;

    /// <summary>
    /// The cached parsed forms are dropped on every write, so the next read parses the new string
    /// again.
    /// </summary>
    static void RawSet(string sk, string v) { if (v == null) optStr.TryRemove(sk, out _); else optStr[sk] = v; optRgb.TryRemove(sk, out _); optNum.TryRemove(sk, out _); optStops.TryRemove(sk, out _); Settings.Set(sk, v); }
}
