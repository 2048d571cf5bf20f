using System.Globalization;

namespace DeviceBattery;

// ── 可交互特效(视觉):晃灯链、爱心造型、音乐单色、自然物、宠物 ──
public sealed partial class ReactiveEffect
{
    /// <summary>晃灯链:圈数。</summary>
    private static EffectOpt OLampChainLaps => _oLcLaps ??= new("lights.lampChain.laps", "圈数", OptKind.Range, "2", 1, 4, 1,
    "圈", Group: "彩虹");

    private static EffectOpt OLampChainCMode => _oLcCMode ??= new("lights.lampChain.cmode", "颜色模式", OptKind.Choice, "0", 0, 1, 0.05,
        "", ["彩虹", "自定义多色"], Hints: ["彩虹七色顺着灯珠走线流动", "在你挑的几种颜色之间按顺序渐变，首尾相接"], Group: "颜色");

    private static EffectOpt OLampChainColors => _oLcColors ??= new("lights.lampChain.colors", "颜色顺序", OptKind.ColorList,
        "#FF2D6F,#FFB020,#22E6A8,#2F7BFF,#B04DFF", 2, 8, 0.05, "",
        When: ("lights.lampChain.cmode", "1"), Group: "颜色",
        Presets: [("默认", "#FF2D6F,#FFB020,#22E6A8,#2F7BFF,#B04DFF"),
                  ("冰霓虹", "#1EE6FF,#3264FF,#8A2EFF,#F23CE0")]);

    private static EffectOpt[] LampChainOpts => [OLampChainSpeed, OLampChainDir, OLampChainLaps, OLampChainCMode, OLampChainColors];

    /// <summary>从当前 config 读出晃灯选项;数值夹在区间内,读不到时用默认值。</summary>
    private static LampChainFx.Opt LampChainOpt()
    {
        // Out-of-range values are clamped to Min..Max. NaN or infinity falls back to the option's
        // default text.
        double Num(EffectOpt o) { double v = OptNum(o); return double.IsFinite(v) ? Math.Min(o.Max, Math.Max(o.Min, v)) : double.Parse(o.Def, CultureInfo.InvariantCulture); }
        // Adding 0.5 before Floor rounds half up, so 2.6 laps become 3.
        var op = new LampChainFx.Opt { speed = Num(OLampChainSpeed), laps = Math.Floor(Num(OLampChainLaps) + 0.5), reverse = OptValue(OLampChainDir) == "1" };
        // If the colour list fails to parse, the built-in five-colour default is used.
        if (OptValue(OLampChainCMode) == "1") op.colors = LampChainFx.ParseColors(OptValue(OLampChainColors)) ?? LampChainFx.ParseColors("#FF2D6F,#FFB020,#22E6A8,#2F7BFF,#B04DFF");
        return op;
    }

    /// <summary>晃灯链:常亮特效;RenderT 带变换,RenderDual 另带 dy。</summary>
    private static IEnumerable<ReactiveEffect> LampChainAll()
    {
        // The plain render passes no transform (default) and no dy.
        yield return new("灯珠彩虹", (now, _, _, sp, L) => LampChainFrame(now, sp, L, default, null))
        { Ambient = true, RenderT = (now, sp, L, tr) => LampChainFrame(now, sp, L, tr, null),
          RenderDual = (now, _, _, sp, L, tr, dy) => LampChainFrame(now, sp, L, tr, dy) };
    }

    // ── 爱心造型:给特效「爱心」用的 ──
    /// <summary>爱心造型的键布局:按键场缓存,签名不变则复用。</summary>
    private static LoveShow.Key[] LoveShowKeys(KeySlot[] L)
    {
        double Sig = TrendSig(L);
        // The cache is keyed by the array instance, and the signature check catches a changed
        // layout in the same array.
        if (loveShowLays.TryGetValue(L, out var hit) && hit.Sig == Sig) return hit.K;
        var spans = L.Select(k => (double)k.Rect.Height).OrderBy(v => v).ToArray();
        // For example, spans 30, 32, 40 give the median 32, so u is 32 × 1.03 = 32.96.
        double u = Math.Max(1, (spans.Length == 0 ? 32 : spans[spans.Length / 2]) * 1.03);   // 取中位数 × 1.03(无键时按 32),至少 1
        var K = L.Select(k => new LoveShow.Key(k.Code, k.Name, k.Rect.Left / u, k.Rect.Top / u, k.Rect.Width / u, k.Rect.Height / u)).ToArray();
        loveShowLays.AddOrUpdate(L, new LoveShowLay { Sig = Sig, K = K });
        return K;
    }

    // ── 音乐单色:把音乐特效的颜色换成用户挑的单色 ──

    /// <summary>单色 hex(用户配色,运行时 config 读 #RRGGBB)。</summary>
    public static EffectOpt OMusMono => oMusMono
        ??= new("lights.musmono.color", "单色", OptKind.Color, "#00D8FF", 0, 1, 0.05, "", null, null, null, "颜色", null, "1.2.2");

    /// <summary>单色展示名 → 对应的音乐特效名。</summary>
    public static Dictionary<string, string> MusMonoBase => musMonoBase ??= BuildMusMonoBase();

    private static Dictionary<string, string> BuildMusMonoBase()
    {
        var d = new Dictionary<string, string>();
        foreach (var n in MusicGroupNames())
        {
            string? p = MonoPrefix(n);
            // TryAdd keeps the first music name seen for each family. Later members of the same
            // family are ignored.
            if (p != null) d.TryAdd(p + "·自定义单色", n);
        }
        return d;
    }

    /// <summary>音乐特效名 → 所属族名(先查 PalFams,再取「·」前的部分;都没有则 null)。</summary>
    private static string? MonoPrefix(string n)
    {
        // PalFams is checked before the "·" split, so a listed family takes precedence. A name
        // with no "·" and no family match has no mono version.
        foreach (var f in PalFams) if (n == f.Item1 || n.StartsWith(f.Item2, StringComparison.Ordinal)) return f.Item1;
        int i = n.IndexOf('·'); return i < 0 ? null : n[..i];
    }

    /// <summary>
    /// This guards against a null name, because ContainsKey throws on a null key.
    /// </summary>
    public static bool IsMusMono(string name) => name != null && MusMonoBase.ContainsKey(name);

    /// <summary>用户单色归一到最大通道为 1,连同原最大值返回;近黑时返回 (0,0,0) 与 0。</summary>
    private static (RGB c1, double mag) MonoColor()
    {
        var v = OptColor(OMusMono);
        double L2 = Math.Max(v.R, Math.Max(v.G, v.B));
        // For example, a user colour of (0.5, 0.25, 0) becomes cn (1, 0.5, 0) with mag 0.5.
        return L2 < 1e-6 ? (new(0, 0, 0), 0) : (new(v.R / L2, v.G / L2, v.B / L2), L2);
    }

    /// <summary>按 sin(2πh) 调色:正半周向白提亮(最多 35%),负半周变暗(最多 40%)。</summary>
    private static RGB MonoTone(RGB cn, double h)
    {
        // At h 0.25, s is 1, so each channel moves 35% toward white. At h 0.75, s is -1, so each
        // channel is scaled by 0.6.
        double s = Math.Sin(Tau * h);
        return s >= 0
            ? new(cn.R + (1 - cn.R) * 0.35 * s, cn.G + (1 - cn.G) * 0.35 * s, cn.B + (1 - cn.B) * 0.35 * s)
            : new(cn.R * (1 + 0.4 * s), cn.G * (1 + 0.4 * s), cn.B * (1 + 0.4 * s));
    }

    /// <summary>单色的三枚色样(hex):KgRetreat 处的色调、原色、1/4 处的色调。</summary>
    public static string[] MonoHexes()
    {
        var (cn, cm) = MonoColor();
        string Hx(RGB m) => $"#{(int)Rd(Math.Min(1, m.R * cm) * 255):X2}{(int)Rd(Math.Min(1, m.G * cm) * 255):X2}{(int)Rd(Math.Min(1, m.B * cm) * 255):X2}";
        return [Hx(MonoTone(cn, KgRetreat)), Hx(cn), Hx(MonoTone(cn, 0.25))];
    }

    /// <summary>逐像素换成单色:保留原色的色相与饱和度,色调取 MonoTone,亮度 = 原最大通道 × 单色强度。</summary>
    public static byte[] Monoize(byte[] f)
    {
        var (cn, mag) = MonoColor();
        var o = (byte[])f.Clone();
        // i + 2 < Length stops before a trailing partial triple. Those bytes and black pixels keep
        // their values from the clone.
        for (int i = 0; i + 2 < o.Length; i += 3)
        {
            double rr = f[i], gg = f[i + 1], bb = f[i + 2];
            double mx = Math.Max(rr, Math.Max(gg, bb));
            if (mx <= 0) continue;   // 黑色保持不变
            double mn = Math.Min(rr, Math.Min(gg, bb)), delta = mx - mn;
            // s is min/max, the pixel's share of white. The final t*(1-s)+s keeps that whiteness
            // while t supplies the tint.
            double s = mn / mx, h = 0;
            // The hue ends up in [0,1). For example, (255,128,0) gives (128/255)/6 ≈ 0.084.
            if (delta > 0) { h = mx == rr ? (gg - bb) / delta : mx == gg ? 2 + (bb - rr) / delta : 4 + (rr - gg) / delta; h /= 6; if (h < 0) h++; }
            var t = MonoTone(cn, h);
            // For example, with mx 255 and mag 0.5 the brightest channel comes out near 128.
            double scale = mx * mag;
            o[i]     = (byte)Math.Clamp(Rd((t.R * (1 - s) + s) * scale), 0, 255);
            o[i + 1] = (byte)Math.Clamp(Rd((t.G * (1 - s) + s) * scale), 0, 255);
            o[i + 2] = (byte)Math.Clamp(Rd((t.B * (1 - s) + s) * scale), 0, 255);
        }
        return o;
    }

    /// <summary>音乐特效表加工:「·熔岩」款的输出过 LavaFilter,再按 MusMonoBase 为每族追加一条单色版。</summary>
    private static ReactiveEffect[] WithMusicMono(ReactiveEffect[] all)
    {
        var list = all.Select(b =>
        {
            if (!b.Music || !b.Name.EndsWith("·熔岩", StringComparison.Ordinal)) return b;
            // The original delegates are copied into locals first, so the new wrappers call the
            // old renderers and never themselves.
            var br = b.Render;
            var rt = b.RenderT;
            var rd = b.RenderDual;
            return new ReactiveEffect(b.Name, (now, ps, held, sp, L) => DimBlue(br(now, ps, held, sp, L)))
            {
                Ambient = b.Ambient, Music = b.Music,
                RenderT = rt == null ? null : (now, sp, L, t) => DimBlue(rt(now, sp, L, t)),
                RenderDual = rd == null ? null : (now, ps, held, sp, L, t, dy) => DimBlue(rd(now, ps, held, sp, L, t, dy))
            };
        }).ToList();
        // Sorting by key with ordinal comparison makes the appended mono entries come out in the
        // same order on every run, whatever order the dictionary holds them in.
        foreach (var (label, bn) in MusMonoBase.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            // Mono versions wrap the entries from the untouched input array, not from list. A
            // family whose base entry is a "·熔岩" variant gets Monoize on its raw output, without
            // LavaFilter.
            var src = all.FirstOrDefault(e => e.Name == bn);
            // No mono entry is added when the base effect is missing from the table.
            if (src == null) continue;
            var br = src.Render;
            var rt = src.RenderT;
            var rd = src.RenderDual;
            list.Add(new ReactiveEffect(label, (now, ps, held, sp, L) => Monoize(br(now, ps, held, sp, L)))
            {
                Ambient = src.Ambient, Music = src.Music,
                RenderT = rt == null ? null : (now, sp, L, t) => Monoize(rt(now, sp, L, t)),
                RenderDual = rd == null ? null : (now, ps, held, sp, L, t, dy) => Monoize(rd(now, ps, held, sp, L, t, dy))
            });
        }
        return list.ToArray();
    }

    // ── 自然物系列(野性) ──
    private static EffectOpt ONatSnowSpeed => _oNatSnowSpeed ??= new("lights.nature.snow.speed",
    "速度", OptKind.Range, "1", CcFlashWhite, 2, DiagHold, "倍", Group: "时间");

    /// <summary>雪量:倍数。</summary>
    private static EffectOpt ONatSnowDens => _oNatSnowDens ??= new("lights.nature.snow.dens",
    "雪量", OptKind.Range, "1", CcFlashWhite, 2, DiagHold, "倍", Group: "雪花");

    /// <summary>积雪:开关。</summary>
    private static EffectOpt ONatSnowPile => _oNatSnowPile ??= new("lights.nature.snow.pile", "积雪", OptKind.Toggle, "1", 0, 1, 0.05, "", Group: "雪花");

    /// <summary>细雨·速度:倍数。</summary>
    private static EffectOpt ONatRainSpeed => _oNatRainSpeed ??= new("lights.nature.rain.speed",
    "速度", OptKind.Range, "1", CcFlashWhite, 2, DiagHold, "倍", Group: "时间");

    /// <summary>细雨·雨量:倍数(密度)。</summary>
    private static EffectOpt ONatRainDens => _oNatRainDens ??= new("lights.nature.rain.dens",
    "雨量", OptKind.Range, "1", CcFlashWhite, 2, DiagHold, "倍", Group: "雨");

    /// <summary>细雨·远处闪电:开关。</summary>
    private static EffectOpt ONatRainBolt => _oNatRainBolt ??= new("lights.nature.rain.bolt", "远处闪电", OptKind.Toggle, "1", 0, 1, 0.05, "", Group: "雨");

    /// <summary>森林·速度:倍数。</summary>
    private static EffectOpt ONatForestSpeed => _oNatForestSpeed ??= new("lights.nature.forest.speed",
    "速度", OptKind.Range, "1", CcFlashWhite, 2, DiagHold, "倍", Group: "时间");

    /// <summary>森林·萤火虫:数量倍率。</summary>
    private static EffectOpt ONatForestFly => _oNatForestFly ??= new("lights.nature.forest.fly",
    "萤火虫数量", OptKind.Range, "1", CcFlashWhite, 2, DiagHold, "倍", Group: "林间");

    /// <summary>森林·斜阳光斑:开关。</summary>
    private static EffectOpt ONatForestSun => _oNatForestSun ??= new("lights.nature.forest.sun", "斜阳光斑", OptKind.Toggle, "1", 0, 1, 0.05, "", Group: "林间");

    /// <summary>蓝色海浪·速度:倍数。</summary>
    private static EffectOpt ONatOceanSpeed => _oNatOceanSpeed ??= new("lights.nature.ocean.speed",
    "速度", OptKind.Range, "1", CcFlashWhite, 2, DiagHold, "倍", Group: "时间");

    /// <summary>蓝色海浪·白沫:倍率(上限 1.5)。</summary>
    private static EffectOpt ONatOceanFoam => _oNatOceanFoam ??= new("lights.nature.ocean.foam",
    "白沫", OptKind.Range, "1", 0, 1.5, DiagHold, "倍", Group: "海浪");

    /// <summary>绿色代码雨·速度:倍数。</summary>
    private static EffectOpt ONatCodeSpeed => _oNatCodeSpeed ??= new("lights.nature.code.speed",
    "速度", OptKind.Range, "1", CcFlashWhite, 2, DiagHold, "倍", Group: "时间");

    /// <summary>绿色代码雨·密度。</summary>
    private static EffectOpt ONatCodeDens => _oNatCodeDens ??= new("lights.nature.code.dens",
    "密度", OptKind.Range, "1", CcFlashWhite, 2, DiagHold, "倍", Group: "代码雨");

    /// <summary>绿色代码雨·拖尾:倍率(区间 0.5‥2)。</summary>
    private static EffectOpt ONatCodeTrail => _oNatCodeTrail ??= new("lights.nature.code.trail",
    "拖尾长度", OptKind.Range, "1", 0.5, 2, DiagHold, "倍", Group: "代码雨");

    /// <summary>自然物系列:夜雪、细雨、森林、海浪、代码雨;时间乘速度倍率,其余参数逐帧读 Opt。</summary>
    private static IEnumerable<ReactiveEffect> NatureAll()
    {
        yield return TrendAmb("夜雪", 1e6, NatureFrame((t, g) => NatureFx.Snow(t * ClampOptD(ONatSnowSpeed), g,
            ClampOptD(ONatSnowDens), OptOn(ONatSnowPile))));

        yield return TrendAmb("细雨", 1e6, NatureFrame((t, g) => NatureFx.Rain(t * ClampOptD(ONatRainSpeed), g,
            ClampOptD(ONatRainDens), OptOn(ONatRainBolt))));

        yield return TrendAmb("森林", 1e6, NatureFrame((t, g) => NatureFx.Forest(t * ClampOptD(ONatForestSpeed), g,
            ClampOptD(ONatForestFly), OptOn(ONatForestSun))));

        yield return TrendAmb("蓝色海浪", 1e6, NatureFrame((t, g) => NatureFx.Ocean(t * ClampOptD(ONatOceanSpeed), g, ClampOptD(ONatOceanFoam))));

        yield return TrendAmb("绿色代码雨", 1e6, NatureFrame((t, g) => NatureFx.Code(t * ClampOptD(ONatCodeSpeed), g,
            ClampOptD(ONatCodeDens), ClampOptD(ONatCodeTrail))));
    }

    // ── 宠物系列 ──
    /// <summary>宠物配色:每只宠物一份,选项来自 PetFx.SkinNames。</summary>
    private static EffectOpt[] OPetSkin => _oPetSkin ??= [.. PetFx.Ids.Select((id, i) => new EffectOpt(
        "lights.pet." + id + ".skin", "配色", OptKind.Choice, "0", 0, 1, 0.05,
        "", PetFx.SkinNames[i], Group: "外观"))];

    /// <summary>宠物背景:0 柔光 / 1 全黑。</summary>
    private static EffectOpt[] OPetBg => _oPetBg ??= [.. PetFx.Ids.Select(id => new EffectOpt(
        "lights.pet." + id + ".bg", "背景", OptKind.Choice, "0", 0, 1, 0.05,
        "", ["柔光", "全黑"], Hints: ["带一点氛围底色和小场景（雪地、荷叶、星星…）", "只亮小动物，其余全黑"], Group: "外观"))];

    /// <summary>宠物按键互动:开关。</summary>
    private static EffectOpt[] OPetReact => _oPetReact ??= [.. PetFx.Ids.Select(id => new EffectOpt(
        "lights.pet." + id + ".react", "按键互动", OptKind.Toggle, "1", 0, 1, 0.05, "", Group: "互动"))];

    /// <summary>每只宠物的名字与它的三个 Opt(配色、背景、按键互动)。</summary>
    private static IEnumerable<(string Name, EffectOpt[] Opts)> PetOpts()
    {
        // OPetSkin, OPetBg and OPetReact are built from PetFx.Ids but indexed over PetFx.Names, so
        // both must have the same length.
        for (int i = 0; i < PetFx.Names.Length; i++)
            yield return (PetFx.Names[i], [OPetSkin[i], OPetBg[i], OPetReact[i]]);
    }

    /// <summary>宠物的布局几何:键场相同就取同一份,tick 不必再收一份恒定的键列。</summary>
    private static PetFx.Geo PetGeo(KeySlot[] L)
    {
        double sig = TrendSig(L);   // 键或其顺序变了就重新计算
        PetFx.Geo g;
        lock (petLock)
        {
            // The lock only covers dictionary access. Two threads may compute the same geometry at
            // once, and since both key it by the same sig, either result can be stored.
            if (petGeos.TryGetValue(sig, out var hit)) return hit;
        }
        // 计算放在锁外
        g = PetFx.GeoOf([.. L.Select(k => new PetFx.Key(k.Code, k.Rect.Left, k.Rect.Top, k.Rect.Right, k.Rect.Bottom))]);
        lock (petLock)
        {
            // Once more than 16 layouts are stored, the whole cache is dropped rather than
            // evicting single entries.
            if (petGeos.Count > 16) petGeos.Clear();
            petGeos[sig] = g;
        }
        return g;
    }

    /// <summary>宠物系列:每只宠物一条常亮特效,按键作为互动输入。</summary>
    private static IEnumerable<ReactiveEffect> PetAll()
    {
        for (int kind = 0; kind < PetFx.Names.Length; kind++)
        {
            // C# shares one for-loop variable across all iterations, so each closure needs its own
            // copy. Without it, every pet would render with the final value of kind.
            int kd = kind;
            yield return new(PetFx.Names[kd], (now, ps, _, sp, L) =>
            {
                // An empty key set returns a black frame before any geometry is computed.
                if (L.Length == 0) return Pack(L, _ => new RGB(0, 0, 0));
                var g = PetGeo(L);   // 几何按键场缓存
                var opt = new PetFx.Opt
                {
                    Skin = (int)OptNum(OPetSkin[kd]), Bg = (int)OptNum(OPetBg[kd]),
                    React = OptOn(OPetReact[kd])
                };
                var pk = PetFx.PokeOf([.. ps.Select(p => p.X)], [.. ps.Select(p => p.T)], now, g);
                // Time wraps every 100000, and speed is floored at 0.05, so a zero or negative
                // speed still animates forward.
                var at = PetFx.Frame(kd, (now % 100000) * Math.Max(0.05, sp), g, opt, pk);
                KeyFit.Use(L);
                var f = new byte[128 * 3];   // 128 槽 × RGB
                for (int k = 0; k < L.Length; k++)
                {
                    // The uint cast also rejects negative slots, so only slots 0..127 are written
                    // into the 384-byte frame.
                    int s = L[k].Slot; if ((uint)s >= 128) continue;
                    // g.U and g.V are indexed by k. This relies on the geometry having been built
                    // from this same key order.
                    var (r, gg, b) = at(g.U[k], g.V[k]);
                    f[s*3] = (byte)Math.Clamp(r * 255, 0, 255);
                    f[s*3+1] = (byte)Math.Clamp(gg * 255, 0, 255);
                    f[s*3+2] = (byte)Math.Clamp(b * 255, 0, 255);
                }
                return f;
            }) { Ambient = true };
        }
    }
}
