using System.Collections.Concurrent;
using System.Globalization;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    public static void SetDualScope(string boardP, string fx, int scope)
    {
        // Scope must be 0..2, and scope 2 needs a non-empty fx.
        if (scope < 0 || scope > 2 || scope == 2 && string.IsNullOrEmpty(fx)) return;
        string oldP = DualPrefix(boardP, fx);
        var snap = DualStyleOpts.Select(o => (o, OptValue(o, oldP))).ToArray();
        // Leaving the per-effect scope deletes every per-effect value and its done markers, so
        // returning to scope 2 starts from stored defaults and migrates again.
        if (DualScopeOf(boardP, fx) == 2 && scope != 2) // 专属挪到共用:清掉旧的专属值
        {
            string sfx = DualFxPrefix(boardP, fx);
            foreach (var o in DualStyleOpts.Concat(DualLegacyOpts).Append(ODualV2).Append(ODualV3).Append(ODualOwn)) RawSet(StoreKey(o.Key, sfx), null);
            lock (dualMigrated) { dualV2Done.Remove(sfx); dualV3Done.Remove(sfx); } // 再挪回专属时要重新迁移
        }
        if (scope == 2) RawSet(StoreKey(ODualOwn.Key, DualFxPrefix(boardP, fx)), "1");
        else RawSet(StoreKey(ODualScope.Key, boardP), scope == 0 ? "0" : "1");
        string np = DualPrefix(boardP, fx);
        // The snapshot was read under the old prefix before the scope flags changed, so copying it
        // keeps the visible style unchanged. Marking V2 and V3 done stops a later migration from
        // overwriting the copied values.
        if (np != oldP)
        {
            foreach (var (o, v) in snap) SetOpt(o.Key, v, np);
            SetOpt(ODualV2.Key, "1", np);
            SetOpt(ODualV3.Key, "1", np);
        }
    }
    public static bool DualAnimating(string boardP, string fx) =>
        DualStyleApplies(boardP, fx) && DualFx.Animated2(DualParams2(DualPrefix(boardP, fx), null, 0));

    public static void DualMigrateV2(string prefix)
    {
        string pfx = prefix ?? "";
        // The prefix is marked done before any check, so even an early return below counts as
        // migrated for the rest of the process.
        lock (dualMigrated) { if (!dualV2Done.Add(pfx)) return; }
        if (OptValue(ODualV2, prefix) == "1") return;
        // If any new-style option is already stored, the legacy values are ignored and only the V2
        // flag is written.
        if (DualStyleOpts.Any(o => Settings.String(StoreKey(o.Key, prefix)) != null))
        {
            SetOpt(ODualV2.Key, "1", prefix);
            return;
        }
        // The dim migration must run first, so DualLegacyParams sees the percentage value instead
        // of its default.
        DualMigrate(prefix);
        var prm = DualLegacyParams(o => OptValue(o, prefix));
        var S = DualFx.Migrate(prm);
        for (int L = 0; L < 2; L++)
            foreach (var (key, str) in DualLayerStrings(L, L == 0 ? S.Top : S.Bot))
                SetOpt(key, str, prefix);
        SetOpt(ODualV2.Key, "1", prefix);
    }

    public static (string, string)[] DualLayerStrings(int i, DualFx.Layer L)
    {
        // For example, 0.25 becomes "25", and 0.5 as a color channel gives 127.5, which rounds to
        // 128 and prints as "80".
        string Pc(double x) => ((int)Math.Round(x * 100, MidpointRounding.AwayFromZero)).ToString(Inv);
        string Hx(DualFx.C c) =>
            $"#{(int)Math.Round(c.R * 255, MidpointRounding.AwayFromZero):X2}"
            + $"{(int)Math.Round(c.G * 255, MidpointRounding.AwayFromZero):X2}"
            + $"{(int)Math.Round(c.B * 255, MidpointRounding.AwayFromZero):X2}";
        // Whole values print without a decimal, so 3.0 becomes "3" and 2.5 stays "2.5".
        string Num(double x) => x == Math.Round(x) ? ((long)x).ToString(Inv) : x.ToString(Inv);
        var o = ODualL[i];
        var xs = new List<(string, string)>
        {
            (o.Src.Key, L.Src.ToString()),
            (o.Pct.Key, Pc(L.Pct)),
            (o.Lum.Key, L.Lum.ToString()),
            (o.Mix.Key, Pc(L.Mix)),
            (o.Hue.Key, Num(L.Hue)), (o.Sat.Key, Pc(L.Sat)),
            (o.Dir.Key, L.Dir.ToString()), (o.Flow.Key, Num(L.Flow)),
            (o.Order.Key, L.Order.ToString()), (o.Rotate.Key, Num(L.Rotate)),
            (o.Offset.Key, Num(L.Offset))
        };
        // Keep is written only for Lum 2, Color only for Src 2, and Colors only when non-empty.
        // Omitted keys keep whatever is already stored.
        if (L.Lum == 2) xs.Add((o.Keep.Key, Pc(L.Keep)));     // Keep 只在 Luminosity 有意义
        if (L.Src == 2) xs.Add((o.Color.Key, Hx(L.Color)));   // 纯色
        if (L.Colors.Length > 0) xs.Add((o.Colors.Key, string.Join(",", L.Colors.Select(Hx))));
        return xs.ToArray();
    }

    // 旧版扁平参数(DualLegacyOpts 那一摞)。
    public static DualFx.StyleP DualLegacyParams(Func<EffectOpt, string> get)
    {
        // An unparsable stored value falls back to the option default, then to 0. Int falls back
        // straight to 0.
        double Num(EffectOpt o) => double.TryParse(get(o), NumberStyles.Float, Inv, out double v)
            ? v : double.TryParse(o.Def, NumberStyles.Float, Inv, out double d) ? d : 0;
        int Int(EffectOpt o) => int.TryParse(get(o), out int v) ? v : 0;
        return new DualFx.StyleP
        {
            Mode = Int(ODualMode),
            Top = Num(ODualTop) / 100,
            Dim = Num(ODualDimPct) / 100,  // 0 合法(不压暗)
            Bot = Num(ODualBot) / 100,
            Hue = Num(ODualHue),
            Sat = Num(ODualSat) / 100,
            Mix = Num(ODualMix) / 100,
            Color = DualFx.Hex(get(ODualColor)),
            Swap = get(ODualSwap) == "1",
            Target = Int(ODualTarget),
            TopFix = get(ODualTopFix) == "1",
            TopColor = DualFx.Hex(get(ODualTopColor)),
            Src = Int(ODualSrc),
            Dir = Int(ODualDir), Flow = Num(ODualFlow), Order = Int(ODualOrder),
            Rotate = Num(ODualRotate),
            Colors = (get(ODualColors) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                                         .Select(DualFx.Hex).ToArray(),
            Pk = Array.Empty<DualFx.PK>()
        };
    }

    public static DualFx.Layer DualLayerParams(int i, Func<EffectOpt, string> get)
    {
        double Num(EffectOpt o) => double.TryParse(get(o), NumberStyles.Float, Inv, out double v)
            ? v : double.TryParse(o.Def, NumberStyles.Float, Inv, out double d) ? d : 0;
        int Int(EffectOpt o) => int.TryParse(get(o), out int v) ? v : 0;
        var o = ODualL[i];
        // Src is clamped to 0..6, and only the fields that source uses are read. The rest stay at
        // their defaults.
        var L = new DualFx.Layer { Src = Math.Clamp(Int(o.Src), 0, 6), Pct = Num(o.Pct) / 100 };
        switch (L.Src)
        {
            case 2:
                L.Color = DualFx.Hex(get(o.Color));
                // Any Lum value other than "1" or "2" counts as 0.
                L.Lum = get(o.Lum) == "1" ? 1 : get(o.Lum) == "2" ? 2 : 0;
                L.Mix = Num(o.Mix) / 100; L.Keep = Num(o.Keep) / 100;
                break;
            case 3: L.Hue = Num(o.Hue); L.Sat = Num(o.Sat) / 100; break;
            case 4: L.Dir = Int(o.Dir); L.Flow = Num(o.Flow); L.Mix = Num(o.Mix) / 100; break;
            case 5:
                L.Colors = (get(o.Colors) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(DualFx.Hex).ToArray();
                L.Order = Int(o.Order); L.Rotate = Num(o.Rotate); L.Offset = Num(o.Offset);
                L.Mix = Num(o.Mix) / 100; break;
        }
        return L;
    }

    // 两个图层的参数。
    static DualFx.Style2 DualParams2(string prefix, KeySlot[] keys, double now)
    {
        if (OptValue(ODualOn, prefix) == "0") return new DualFx.Style2(); // 默认式:光从特效来
        var S = new DualFx.Style2
        {
            Top = DualLayerParams(0, o => OptValue(o, prefix)),
            Bot = DualLayerParams(1, o => OptValue(o, prefix)),
            T = now % 100000,
        };
        if (DualFx.NeedsPK(S)) S.Pk = PkOf(keys);  // 没用到位置源就不算它的地形图
        return S;
    }

    /// <summary>
    /// 旧版只存了 lights.dual.dim(0..1),首次读取时按它补上百分比的压暗值。
    /// 每个前缀本进程只迁一次。
    /// </summary>
    public static void DualMigrate(string prefix)
    {
        string pfx = prefix ?? "";
        lock (dualMigrated) { if (!dualMigrated.Add(pfx)) return; }
        if (Settings.String(StoreKey(ODualDimPct.Key, prefix)) != null) return;
        var old = Settings.String(StoreKey("lights.dual.dim", prefix));  // 旧独有项,只这一处
        // The old 0..1 value is clamped first, so 0.4 becomes "40" and 1.5 becomes "100". An
        // existing percentage is never overwritten.
        if (old != null && double.TryParse(old, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
            SetOpt(ODualDimPct.Key, Math.Round(Math.Clamp(d, 0, 1) * 100).ToString(CultureInfo.InvariantCulture), prefix);
    }

    static HashSet<string> DualOnlyKeys => _dualOnlyKeys ??= new[] { OLoveTop, OLoveBottom, OLoveTopOn, OLoveBottomOn }.Concat(ODualAmbA).Concat(ODualAmbB).Select(o => o.Key).ToHashSet();
    static HashSet<string> SingleOnlyKeys => _singleOnlyKeys ??= new HashSet<string> { OLoveColor.Key };

    static IEnumerable<(string, EffectOpt[])> DualFxOpts()
    {
        yield return ("打字 LOVE", new[] { OLoveMode, OLoveHold, OLoveFade, OLoveGlow, OLoveBase, OLoveGloss, OLoveColor, OLoveTop, OLoveBottom, OLoveTopOn, OLoveBottomOn });
        yield return (DualStyleKey, DualStyleOpts.Append(ODualV2).Append(ODualV3).ToArray());
        yield return ("__上下灯位·旧版", DualLegacyOpts);
        for (int i = 0; i < DualFx.AmbNames.Length; i++) yield return (DualFx.AmbNames[i], new[] { ODualAmbA[i], ODualAmbB[i] });
    }

    /// <summary>
    /// Dual mode hides the single-only options, and single mode hides the dual-only ones.
    /// </summary>
    public static EffectOpt[] UiOpts(string name, bool dual) =>
        OptsFor(name).Where(o => dual ? !SingleOnlyKeys.Contains(o.Key) : !DualOnlyKeys.Contains(o.Key)).ToArray();

    static DualFx.PK[] PkOf(KeySlot[] L)
    {
        if (L == null) return Array.Empty<DualFx.PK>();
        // The cache matches on array reference. An equal array with a different reference
        // recomputes, and the geometry is built outside the lock, so concurrent callers may both
        // compute it and the last one wins.
        lock (dualLock) if (L == pkKeys) return pkCache;
        var pk = DualFx.PkGeo(L.Select(k => new DualFx.Key(k.Slot, k.Code, k.Name, k.Rect.Left, k.Rect.Top, k.Rect.Width, k.Rect.Height)).ToArray());
        lock (dualLock) { pkKeys = L; pkCache = pk; }
        return pk;
    }

    /// <summary>
    /// Effects without a dual style of their own, including a null fx, always take the style. Only
    /// native or own-dual effects follow the scope rule.
    /// </summary>
    public static bool DualStyleApplies(string boardP, string fx) =>
        fx != null && (DualFx.NativeNames.Contains(fx) || CustomFxStore.HasOwnDual(fx))
            ? DualFx.StyleRule(true, DualScopeOf(boardP, fx))
            : true;

    public static (byte[] lo, byte[] up)? DualStyleShip(byte[] main, byte[] alt, bool mainTop,
                                                       string boardP, KeySlot[] keys = null, string fx = null,
                                                       double[] ovCover = null) // 画面覆盖色的覆盖度
    {
        if (!DualStyleApplies(boardP, fx)) return null;
        DualMigrate(boardP);
        string prefix = DualPrefix(boardP, fx);
        var S = DualParams2(prefix, keys, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0);
        // Null means the caller keeps its own frames unchanged.
        if (DualFx.Identity(S)) return null; // 默认式什么也不做
        // Both outputs are clones, because main and alt are read again as the untouched originals
        // by KeepLove and KeepOverlay. A null alt makes both layers start from main.
        var lo = (byte[])main.Clone(); var up = (byte[])(alt ?? main).Clone();
        if (mainTop) DualFx.Style2Apply(S, lo, up); else DualFx.Style2Apply(S, up, lo);
        if (fx == "打字 LOVE" && keys is { Length: > 0 }) // 打字 LOVE 的光不被样式盖掉
            DualFx.KeepLove(DualGeo(keys), S.Top.Src == 6 || S.Bot.Src == 6 ? 4 : 0, main, alt ?? main, lo, up);
        // An ODualOvTint value of "1" leaves overlay-covered keys styled. Otherwise they are
        // blended back toward the originals.
        if (ovCover != null && OptValue(ODualOvTint, prefix) != "1") KeepOverlay(ovCover, main, alt ?? main, lo, up);
        return (lo, up);
    }

    // 还原画面覆盖:被覆盖的键按覆盖度拉回两张表的原始值
    public static void KeepOverlay(double[] cov, byte[] m0, byte[] a0, byte[] o, byte[] a)
    {
        // The loop stops at the shortest of the four tables. Entry i of cov covers bytes i*3 to
        // i*3+2.
        int n = Math.Min(Math.Min(m0.Length, a0.Length), Math.Min(o.Length, a.Length));
        for (int i = 0; i < cov.Length && i * 3 + 2 < n; i++)
        {
            double c = Math.Clamp(cov[i], 0, 1);
            if (c <= 0) continue; // 没被覆盖的键不动
            for (int k = 0; k < 3; k++)
            { int p = i * 3 + k; o[p] = DualFx.Rb(o[p] * (1 - c) + m0[p] * c); a[p] = DualFx.Rb(a[p] * (1 - c) + a0[p] * c); }
        }
    }

    // 地形图按键集缓存
    static DualFx.Geo DualGeo(KeySlot[] L)
    {
        double sig = TrendSig(L);
        lock (dualLock) if (dualGeos.TryGetValue(sig, out var g)) return g;
        var ng = DualFx.GeoOf(L.Select(k => new DualFx.Key(k.Slot, k.Code, k.Name, k.Rect.Left, k.Rect.Top, k.Rect.Width, k.Rect.Height)).ToArray());
        // The cache is wiped once it holds more than 16 signatures, rather than evicting single
        // entries.
        lock (dualLock) { if (dualGeos.Count > 16) dualGeos.Clear(); dualGeos[sig] = ng; }
        return ng;
    }

    // 按槽位打包成 128 键×RGB 的原始表
    static byte[] DualPack(KeySlot[] L, Func<int, DualFx.C> f)
    {
        KeyFit.Use(L);
        var raw = new byte[384];
        for (int i = 0; i < L.Length; i++)
        {
            int s = L[i].Slot;
            // The unsigned cast also skips negative slots. Slots no key fills stay 0, and a
            // repeated slot keeps the last key's color.
            if ((uint)s >= 128) continue;
            // f is indexed by key position, not by slot.
            var c = f(i);
            raw[s * 3] = (byte)DualFx.Byte(c.R); raw[s * 3 + 1] = (byte)DualFx.Byte(c.G); raw[s * 3 + 2] = (byte)DualFx.Byte(c.B);
        }
        return raw;
    }
    static DualFx.C ToC(RGB c) => new(c.R, c.G, c.B);

    /// <summary>
    /// 双层灯位的环境特效,每种一个。
    /// </summary>
    static IEnumerable<ReactiveEffect> DualAmbAll()
    {
        for (int kind = 0; kind < DualFx.AmbNames.Length; kind++)
        {
            var run = new DualAmbRun { kd = kind };
            yield return new ReactiveEffect(DualFx.AmbNames[kind], run.RenderKeys) { Ambient = true, RenderT = run.Render, RenderDual = run.RenderWithDy };
        }
    }

    static DualFx.LoveOpt LoveOptNow() => new()
    {
        Mode = (int)OptNum(OLoveMode), Hold = OptNum(OLoveHold), Fade = OptNum(OLoveFade),
        Base = OptOn(OLoveGlow) ? OptNum(OLoveBase) : 0,
        Gloss = OptOn(OLoveGloss),
        Top = ToC(OptColor(OLoveTop)), Bottom = ToC(OptColor(OLoveBottom)), Single = ToC(OptColor(OLoveColor)),
        TopOn = OptOn(OLoveTopOn), BottomOn = OptOn(OLoveBottomOn)
    };

    static ReactiveEffect LoveType() =>
        new("打字 LOVE", (now, ps, _, sp, L) => DualLoveFrame(now, ps, sp, L, 0))
        {
            // 按所在层派相位
            RenderDual = (now, ps, _, sp, L, _, dy) => DualLoveFrame(now, ps, sp, L, dy < 0 ? -1 : 1)
        };

    static EffectOpt ODualRbSpeed => _oRbSpeed ??= new EffectOpt("lights.dualRainbow.speed", "速度", OptKind.Range, "1",
        CcHaloHold, 3.0, DiagHold, "倍", null, default, null, "时间");

    static EffectOpt ODualRbDir => _oRbDir ??= new EffectOpt("lights.dualRainbow.dir", "方向", OptKind.Choice, "0", 0, 1, 0.05, "",
        ["上左下右", "上右下左", "同向向左", "同向向右"],
        null,
        ["上灯往左流、下灯往右流", "上灯往右流、下灯往左流", "上下两层一起往左流", "上下两层一起往右流"], "时间");

    static EffectOpt ODualRbSpan => _oRbSpan ??= new EffectOpt("lights.dualRainbow.span", "彩虹数量", OptKind.Range, "1",
        0.5, 3.0, DiagHold, "道", null, default, null, "彩虹");

    /// <summary>上下两层的色相差(0..180°)</summary>
    static EffectOpt ODualRbOffset => _oRbOffset ??= new EffectOpt("lights.dualRainbow.offset", "上下色差", OptKind.Range, "0",
        0, 180, 5, "°", null, default, null, "彩虹");

    static EffectOpt ODualRbTilt => _oRbTilt ??= new EffectOpt("lights.dualRainbow.tilt", "倾斜", OptKind.Range, "0", -45, 45, 5, "°", null, default, null, "彩虹");
    static EffectOpt ODualRbCMode => _oRbCMode ??= new EffectOpt("lights.dualRainbow.cmode", "色彩", OptKind.Choice, "0", 0, 1, 0.05, "", ["彩虹", "色组"], null, ["完整七彩色环", "在你挑的几种颜色之间循环渐变，首尾相接"], "颜色");
    static EffectOpt ODualRbColors => _oRbColors ??= new EffectOpt("lights.dualRainbow.colors", "颜色顺序", OptKind.ColorList,
        "#FF2E88,#FF9A3C,#3CF2C8,#3C7BFF,#A23CFF", 2, 8, 0.05, "",
        null, ("lights.dualRainbow.cmode", "1"), null, "颜色",
        new[] { ("默认", "#FF2E88,#FF9A3C,#3CF2C8,#3C7BFF,#A23CFF"), ("冰霓虹", "#1EE6FF,#3264FF,#8A2EFF,#F23CE0") }
            .Concat(DualPresets.Select(p => {
                // A preset supplies the first of its top and bottom previews that has at least 3
                // entries. Presets with neither are dropped.
                var colors = new[] { p.PrevTop, p.PrevBot }.FirstOrDefault(c => c.Length >= 3 && !c.Contains("fx"));
                return colors == null ? (null, null) : (p.Name, string.Join(",", colors));  // fx 是动效,不当颜色组
            }).Where(x => x.Item1 != null))
            .ToArray());
    static EffectOpt[] DualRainbowOpts => [ODualRbSpeed, ODualRbDir, ODualRbSpan, ODualRbOffset, ODualRbTilt, ODualRbCMode, ODualRbColors];

    /// <summary>搜索特效时用的关键词</summary>
    public static string FxKeywords(string name) => name == "对流彩虹" ? "彩虹 对流 双色 双灯位 rainbow counterflow dual" : null;

    static DualRainbow.Opt DualRainbowOpt()
    {
        double Num(EffectOpt o)
        {
            double v = OptNum(o);
            // Finite values are clamped to the option's range, and non-finite ones fall back to
            // its default.
            return double.IsFinite(v) ? Math.Min(o.Max, Math.Max(o.Min, v)) : double.Parse(o.Def, CultureInfo.InvariantCulture);
        }
        var O = new DualRainbow.Opt { Speed = Num(ODualRbSpeed), Span = Num(ODualRbSpan),
                        Dir = Math.Min(3, Math.Max(0, (int)OptNum(ODualRbDir))),
                        Offset = Num(ODualRbOffset), Tilt = Num(ODualRbTilt) };
        // Colors stays null in rainbow mode. In group mode an unparsable list falls back to the
        // default list.
        if (OptValue(ODualRbCMode) == "1")
            O.Colors = DualRainbow.ParseColors(OptValue(ODualRbColors)) ?? DualRainbow.ParseColors(ODualRbColors.Def); // Colors 非空=色组模式
        return O;
    }
}
