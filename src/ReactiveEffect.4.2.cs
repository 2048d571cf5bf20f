/*
 * Resolves, caches, validates and stores the tunable options of each lighting background, then
 * uses them to color several effects. Every read goes through a store key built from the option
 * key and a prefix. Separate caches hold the text, color, number and color-stop forms of each key.
 * SetOpt is the single write path: it normalizes the value, resets those caches and persists it.
 * The rest covers HSV stop gradients, ECG heart and wave key mapping, palette-family lookup for
 * previews, the extra ambient backgrounds, and the FGG effects, whose grids and simulations are
 * cached per layout geometry under locks.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    /// <summary>
    /// ScreenNames is checked first, so a name also present in EffectOpts gets ScreenOpts. A null
    /// or unknown name gets an empty array.
    /// </summary>
    public static EffectOpt[] OptsFor(string name) => name != null && ScreenNames.Contains(name) ? ScreenOpts :
        name != null && EffectOpts.TryGetValue(name, out var o) ? o : [];  // 多数背景没有可调参数

    /// <summary>
    /// Drops the first seven characters (the length of "lights.") whatever they are, then prepends
    /// p, else OptPrefix, else "lights.". With p "kb2.", "lights.speed" becomes "kb2.speed".
    /// </summary>
    private static string StoreKey(string key, string p)  // 存储键:把 "lights." 前缀换成当前前缀
    { var pre = p ?? OptPrefix ?? "lights."; var tail = key["lights.".Length..]; return pre + tail; }

    /// <summary>
    /// The first read of a store key caches the setting, or Def when none is stored. Later reads
    /// return the cached string until SetOpt replaces it.
    /// </summary>
    public static string OptValue(EffectOpt o, string p = null) => optStr.GetOrAdd(StoreKey(o.Key, p), _ => Settings.String(StoreKey(o.Key, p)) ?? o.Def);

    /// <summary>
    /// OptColor and OptNum pass a null prefix, so they follow OptPrefix at call time. A stored
    /// value that fails to parse falls back to the default color, and that result is cached.
    /// </summary>
    private static RGB OptColor(EffectOpt o) => optRgb.GetOrAdd(StoreKey(o.Key, null), _ => { try { return ColorMath.Hex(OptValue(o)); } catch { return ColorMath.Hex(o.Def); } });
    /// <summary>
    /// An unparsable value is cached as 0. OptOn then reads it as off, since only values above 0.5
    /// count as on.
    /// </summary>
    private static double OptNum(EffectOpt o) => optNum.GetOrAdd(StoreKey(o.Key, null), _ => double.TryParse(OptValue(o), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0);
    private static bool OptOn(EffectOpt o) => OptNum(o) > 0.5;

    /// 色列表规范化成 "#RRGGBB,...",最多保留 Max 项;任一项解析失败或项数不足 Min 就返回 null。
    public static string NormColorList(string raw, EffectOpt o)
    {
        // Every entry is trimmed and converted back to uppercase #RRGGBB. A single bad entry
        // rejects the whole list.
        var parts = raw.Split(',');
        List<string> hex = [];
        foreach (var s in parts)
            try { var c = ColorMath.Hex(s.Trim()); hex.Add($"#{(int)Math.Round(c.R * 255):X2}{(int)Math.Round(c.G * 255):X2}{(int)Math.Round(c.B * 255):X2}"); }
            catch { return null; }
        // Min is tested against all parsed entries before the list is cut to Max. With Min 2 and
        // Max 3, four valid entries keep the first three.
        return hex.Count >= (int)o.Min ? string.Join(",", hex.Take((int)o.Max)) : null;
    }

    /// 用户色列表转成 HSV 停靠点;
    /// 出错或取默认就返回 null,让调用方退回内置调色板。
    private static (double pos, double sat, double val)[] OptStops(EffectOpt o) => optStops.GetOrAdd(StoreKey(o.Key, null), _ =>
    {
        var raw = OptValue(o);
        // The default value and an invalid list both cache an empty array. The `is { Length: > 0
        // }` test below turns that into null for callers.
        if (string.Equals(raw, o.Def, StringComparison.OrdinalIgnoreCase) || NormColorList(raw, o) is not { } v) return [];
        (double pos, double sat, double val)[] st = v.Split(',')
                       .Select(s => { var c = RGB.FromColor(Color.FromArgb(int.Parse(s.TrimStart('#'), NumberStyles.HexNumber))); ColorMath.Rgb2Hsv(c, out var h, out var sa, out var va); return (h, sa, va); }).ToArray();
        // 饱和度近 0 的停靠点(黑、白、灰)没有可信的色相:沿用最近一个有色停靠点的色相,
        // 否则渐变会在这一段从 0 号色相(红)绕过来。
        int[] lit = [.. Enumerable.Range(0, st.Length).Where(i => st[i].sat >= .001)];
        // The first tuple field holds the hue from Rgb2Hsv. A grey stop takes the hue of the
        // nearest saturated stop, and ties go to the lower index because OrderBy is stable. For
        // red, white, blue, white takes red's hue. With no saturated stop, hues stay unchanged.
        for (int i = 0; i < st.Length; i++) if (st[i].sat < .001 && lit.Length > 0) st[i].pos = st[lit.OrderBy(j => Math.Abs(j - i)).First()].pos;
        return st;
    }) is { Length: > 0 } b ? b : null;
    /// 按 HSV 停靠点做线性渐变,色相走最短的一边。
    public static RGB LineGrad((double pos, double sat, double val)[] st, double u)
    {
        // Needs at least two stops. For three stops and u = 0.75, f = 1.5, i = 1 and w = 0.5. At u
        // = 1, i is capped at n−2, so w = 1 lands exactly on the last stop.
        var f = Math.Clamp(u, 0, 1) * (st.Length - 1);
        int i = Math.Min(st.Length - 2, (int)f);
        double w = f - i;
        var (h0, s0, v0) = st[i]; var (h1, s1, v1) = st[i + 1];
        // The difference is shifted by half a turn, wrapped and shifted back. Going from hue 0.9
        // to 0.1 therefore steps +0.2 instead of −0.8.
        double dh = ColorMath.FmodP(h1 - h0 + .5, 1) - .5;
        return ColorMath.Hsv(h0 + dh * w, s0 + (s1 - s0) * w, v0 + (v1 - v0) * w);
    }

    /// <summary>
    /// AuroraOverride, when set, takes precedence over the stored aurora colors.
    /// </summary>
    private static (double pos, double sat, double val)[] AuroraStops() => AuroraOverride ?? OptStops(OAuroraColors);

    /// <summary>
    /// Takes the first option with this key across all effects. An unknown key or a null value is
    /// ignored. Each kind is normalized, and any value that fails validation returns without
    /// storing anything.
    /// </summary>
    public static void SetOpt(string key, string v, string prefix)
    {
        var o = EffectOpts.Values.SelectMany(x => x).FirstOrDefault(x => x.Key == key);
        if (o == null || v == null) return;
        var inv = CultureInfo.InvariantCulture;
        switch (o.Kind)
        {
            case OptKind.Color: try { var c = ColorMath.Hex(v); v = $"#{(int)Math.Round(c.R * 255):X2}{(int)Math.Round(c.G * 255):X2}{(int)Math.Round(c.B * 255):X2}"; } catch { return; } break;
            // Numbers are parsed invariantly and clamped to Min..Max. Toggles store "1" only for
            // "1" or "true", and everything else becomes "0". A choice must index into Choices.
            case OptKind.Range: if (!double.TryParse(v, NumberStyles.Float, inv, out var d)) return; v = Math.Clamp(d, o.Min, o.Max).ToString(inv); break;
            case OptKind.Toggle: v = v is "1" or "true" ? "1" : "0"; break;
            case OptKind.Choice: if (!int.TryParse(v, out var n) || n < 0 || n >= (o.Choices?.Length ?? 0)) return; v = n.ToString(); break;
            case OptKind.ColorList: if (NormColorList(v, o) is not { } cl) return; v = cl; break;
            // Newlines become spaces and the text is cut to Max runes, so surrogate pairs are
            // never split.
            case OptKind.Text: v = new string(v.Replace('\n', ' ').EnumerateRunes().Take((int)o.Max).SelectMany(r => r.ToString()).ToArray()); break;
        }
        var key2 = StoreKey(key, prefix);
        // The text cache gets the normalized value, and the derived caches are dropped so
        // OptColor, OptNum and OptStops rebuild from it on the next read.
        optStr[key2] = v; optRgb.TryRemove(key2, out _); optNum.TryRemove(key2, out _); optStops.TryRemove(key2, out _);
        Settings.Set(key2, v);
    }

    /// 把一个前缀下的全部参数复制到另一个前缀下。
    public static void CopyOpts(string from, string to)
    {
        // Each distinct key is copied once, using its first definition. Values pass through SetOpt
        // again and are re-normalized under the target prefix.
        foreach (var o in EffectOpts.Values.SelectMany(x => x).GroupBy(x => x.Key).Select(g => g.First()))
            SetOpt(o.Key, OptValue(o, from), to);
    }

    /// <summary>
    /// Builds one anonymous record per option for serialization. The When condition flattens to
    /// [key, value], group gets a default label, and val is read under the given prefix.
    /// </summary>
    public static object OptsState(string name, string prefix) =>
        OptsFor(name).Select(o => new { key = o.Key, label = o.Label, kind = o.Kind.ToString().ToLowerInvariant(), val = OptValue(o, prefix), min = o.Min, max = o.Max, step = o.Step, unit = o.Unit, choices = o.Choices, hints = o.Hints, when = o.When is { } w ? new[] { w.Key, w.Value } : null, group = o.Group ?? "参数", def = o.Def, presets = o.Presets?.Select(p => new[] { p.Label, p.Value }).ToArray(), since = o.Since }).ToArray();

    /// 这些背景不需要取色器 --它们有自己的颜色选项。
    public static bool OwnsColor(string name) => OptsFor(name).Any(o => o.Kind == OptKind.Color);

    /// 钻石类效果的主色,按"配色"选项:跟随按键色相 / 随机 / 七色 / 固定色。
    private static RGB DiamondColor(Press p, double dm, double shift, int slot = 0) => OptValue(ODiaMode) switch
    {
        "1" => ColorMath.Hsv(ColorMath.FmodP(Hash01(p.T, slot + .37) + shift, 1), 1, 1),
        "2" => ColorMath.Hsv(ColorMath.FmodP((int)Math.Round(p.Hue * 12) % 7 / 7.0 + shift, 1), 1, 1),
        "3" => OptColor(ODiaColor),
        _ => ColorMath.Hsv(p.Hue + dm / 2000 + shift, 1, 1),
    };

    /// 呼吸:0..1,起止都归零的余弦起伏。
    private static double Breath(double t, double hz) => .5 - .5 * Math.Cos(Tau * hz * t);

    /// 波形颜色:开了逐周期换色就每个周期推进一次色相,否则用固定色。
    private static RGB EcgWaveColor(double cycle) =>
        OptOn(OEcgWaveHue) ? ColorMath.Hsv(ColorMath.FmodP(Math.Floor(cycle) * .618, 1), 1, 1) : OptColor(OEcgWave);

    /// <summary>
    /// With breathing off, a pulse lifts brightness from 0.55 by KgFade times its level. With it
    /// on, the brighter of breath and pulse drives both the optional shift to the second color and
    /// the scale.
    /// </summary>
    private static RGB EcgHeartAt(double t, double? hit)
    {
        var h = OptColor(OEcgHeart);
        if (!OptOn(OEcgHeartBr)) return hit is { } l ? h.Scale(.55 + KgFade * l) : h;
        double l2 = Math.Max(Breath(t, OptNum(OEcgHeartHz)), hit ?? 0);  // 脉冲能量抬亮心形
        return (OptOn(OEcgHeartSh) ? RGB.Lerp(h, OptColor(OEcgHeart2), l2) : h).Scale(CcFlashWhite + .7 * l2);
    }

    /// <summary>
    /// Heart keys are the base set plus added codes minus dropped codes. Key 87 joins the wave only
    /// when EcgPlus passes, other keys use EcgIdx or EcgSide, and unmatched keys stay black.
    /// </summary>
    private static ReactiveEffect Ecg(string name, Func<double, RGB> heart, Func<double, int, RGB> wave) => Amb(name, (t, k, _, _) =>
        (EcgHeart.Contains(KeyFit.HeartCode(k)) || KeyFit.HeartAdded(KeyFit.HeartCode(k))) && !KeyFit.HeartDropped(KeyFit.HeartCode(k)) ? heart(t)
        : k.Code == 87 ? EcgPlus(k, out var ip) ? wave(t, ip) : RGB.Black
        : EcgIdx.TryGetValue(k.Code, out var i) || EcgSide(k, out i) ? wave(t, i) : RGB.Black);

    /// 87 号键只在参考点落在它纵向中段(上下各留 4)时接入波形。
    private static bool EcgPlus(KeySlot k, out int i)
    {
        // The out index is assigned before any check, so callers always get the slot of key 87.
        // Key edges go through the current fit's linear map before being compared with reference
        // point 40.
        i = EcgIdx[87];
        if (!K99Pos.TryGetValue(40, out var z)) return false;
        var f = KeyFit.Current; double t = k.Rect.Top * f.Ay + f.By, b = k.Rect.Bottom * f.Ay + f.By;
        return z.Y > t + 4 && z.Y < b - 4;
    }

    /// 75 号键与参考点纵向相差不到 12 时接入波形,占用 92 号键的位置。
    private static bool EcgSide(KeySlot k, out int i)
    {
        i = EcgIdx[92];
        // Only key 75 qualifies, and it borrows the wave index of key 92.
        if (k.Code != 75 || !K99Pos.TryGetValue(40, out var z)) return false;
        var f = KeyFit.Current;
        return Math.Abs(k.Cy * f.Ay + f.By - z.Y) < 12;
    }

    /// <summary>
    /// Maps the cycle phase onto the path from −1.5 to Length+1.5, so the pulse enters and leaves
    /// past both ends. With Length 20 and phase 0.5 the position is 10.
    /// </summary>
    private static double EcgRun(double t) => ColorMath.FmodP(t * OptNum(OEcgWaveHz), 1) * (EcgPath.Length + 3) - 1.5;
    private static double EcgHit(double t)
    {
        // Zero until the run passes position 11, where the hit equals 1. After that it decays
        // exponentially at rate RainbowEmit.
        double f = EcgRun(t) - 11;
        return f >= 0 ? Math.Exp(-f * RainbowEmit) : 0;
    }

    /// 固定色系:族名、子项前缀、族名本身对应的子项名、代表色。
    public static (string Fam, string Prefix, string Suffix, string[] Hex)[] PalFams => palFams ??= [
        ("烈焰之眼·原版", "烈焰之眼·原版·", "烈焰", ["#FFE673", "#FFB81F", "#FF8508", "#FF5700", "#B31A00"]),
        ("烈焰之眼", "烈焰之眼·", "烈焰", ["#FFE673", "#FFB81F", "#FF8508", "#FF5700", "#B31A00"]),
        ("放射频谱", "放射频谱·", "原版", ["#00C7FF", "#FF14B8"]),
    ];
    /// 解析背景名属于哪个色系族:先查 PalFams,再按"·"前的名字查 Families;都不是就返回 null。
    public static (string Fam, string Edition, string Suffix)? Family(string name)
    {
        // PalFams is checked first. The bare family name maps to its solo suffix, a prefixed name
        // maps to the text after the prefix, and the edition equals the family.
        foreach (var (fam, stem, solo, _) in PalFams)
            if (name == fam || name.StartsWith(stem, StringComparison.Ordinal))
                return (fam, fam, name == fam ? solo : name[stem.Length..]);
        // Other names split at the first '·'. The stem must match a Families entry, which supplies
        // the edition.
        var i = name.IndexOf('·');
        if (i < 0) return null;
        var stem2 = name[..i];
        foreach (var (fam, edition) in Families)
            if (fam == stem2) return (stem2, edition, name[(i + 1)..]);
        return null;
    }

    public static ReactiveEffect[] Variants(string prefix) => VariantMap.TryGetValue(prefix, out var v) ? v : [];

    /// 效果的 16 个代表色,用于预览:固定色系直接给代表色,主题和调色板按停靠点取色,
    /// 其余按实际渲染结果采样。
    public static Color[] SampleHues(ReactiveEffect r, KeySlot[] ks)
    {
        // 固定色系:直接用它的代表色。
        if (r.Name is not null && PalFams.FirstOrDefault(f => f.Fam == r.Name).Hex is { } named)
            return [.. named.Select(h => ColorMath.Hex(h).ToColor())];
        // Fallback order: fixed color family, FGG theme, fire palette, stop palette, and finally
        // sampled rendering.
        var fam = Family(r.Name);
        if (fam is not null && FggThemeStops(fam.Value.Suffix) is { } ths)
            return [.. ths.Select(c => c.ToColor())];
        // The fire ramp is sampled from 0.35 to 1.0 across the 16 colors, skipping its darkest
        // part.
        if (fam?.Fam == "烈焰" &&
            Array.FindIndex(TrendFx.FirePals, p => p.name == fam.Value.Suffix) is var fpi && fpi >= 0)
            return [.. Enumerable.Range(0, 16).Select(i => TrendFx.Ramp(TrendFx.FirePals[fpi].cols, .35 + .65 * i / 15.0).ToColor())];
        // 柔光频谱·原版不在调色板里,用 SOFT_REF 的停靠点。
        int pi = fam is null ? -1 : Array.FindIndex(Palettes, p => p.name == fam.Value.Suffix);
        bool softRef = fam is { Fam: "柔光频谱", Suffix: "原版" };
        if (pi >= 0 || softRef)   // 直接按调色板自己的停靠点插值
        {
            var st = HsvStops(softRef ? SOFT_REF : Palettes[pi].stops);
            // The rainbow palette uses evenly spaced hues i/16. Other palettes interpolate their
            // stops. Channels are clamped to 0..1 before scaling to 0..255.
            return [.. Enumerable.Range(0, 16).Select(i => { var c = !softRef && Palettes[pi].name == "彩虹" ? ColorMath.Hsv(i / 16.0, 1, 1) : HGrad(st, i / 16.0); return Color.FromArgb((int)(Math.Clamp(c.R, 0, 1) * 255), (int)(Math.Clamp(c.G, 0, 1) * 255), (int)(Math.Clamp(c.B, 0, 1) * 255)); })];
        }
        // 其余在一个周期里渲染 16 次,取第一个键的颜色;环绕族的周期是 2.95 秒。
        double period = fam?.Fam == "环绕" ? 2.95 : LakeHold;
        var k = ks[0];
        // ks must not be empty. Each frame holds three bytes per slot, so key k's color sits at
        // Slot*3.
        return [.. Enumerable.Range(0, 16).Select(i => { var f = r.Render(1000 + period * i / 16.0, [], [], 1, ks); return Color.FromArgb(f[k.Slot * 3], f[k.Slot * 3 + 1], f[k.Slot * 3 + 2]); })];
    }

    // ---------- 附加背景:生命游戏 / 沙漏 / 超空间跃迁 / 融球 / 滚动文字 / 音乐水洼 ----------

    private static EffectOpt[] ExtraTextOpts => [OTextStr, OTextMode, OTextColor];
    private static RGB[,] TextFrame(double t)
    {
        // Returns the previous grid when t is unchanged. Text columns are rebuilt only when the
        // string changes, and an unparsable mode becomes 0.
        if (textFrame.Item2 is { } c && textFrame.Item1 == t) return c;
        var str = OptValue(OTextStr);
        if (textCols.cols is null || textCols.str != str) textCols = (str, ExtraCore.Columns(str));
        int mode = int.TryParse(OptValue(OTextMode), out var m) ? m : 0;
        var g = ExtraCore.Text(t, textCols.cols, mode, OptColor(OTextColor));
        textFrame = (t, g); return g;
    }

    private static IEnumerable<ReactiveEffect> ExtraAll()
    {
        yield return Amb("生命游戏", (t, k, _, _) => FcGrid.At(life.Value.Frame(t), k));
        yield return Amb("沙漏", (t, k, _, _) => FcGrid.At(hourglass.Value.Frame(t), k));
        yield return Amb("超空间跃迁", (t, _, x, y) => ExtraCore.Hyper(t, x, y));
        yield return Amb("融球", (t, _, x, y) => ExtraCore.Meta(t, x, y));
        yield return Amb("滚动文字", (t, k, _, _) => FcGrid.At(TextFrame(t), k));
        yield return Mus("音乐水洼", (m, t, nx, ny, _) => ExtraCore.Puddles(m.Beats, m.Treble, m.Level, t, nx, ny, KeyFit.Current.Spread));
    }
    // ---------- 音乐主题 / 等离子闪电 / 霓虹极光 ----------

    /// 按布局与翻转缓存格子,同一几何只建一次。
    private static FggCore.Grid FggGrid(KeySlot[] L, Transform tr)
    {
        // The signature covers count, first and last rects and flip flags. The lock guards only
        // lookup and store, not the build.
        string sig = $"{L.Length}-{(L.Length == 0 ? default : L[0].Rect)}-{(L.Length == 0 ? default : L[^1].Rect)}-{tr.FlipH}-{tr.FlipV}";
        lock (fggGrids) if (fggGrids.TryGetValue(sig, out var g)) return g;
        KeyFit.Use(L);
        // 翻转按布局整体做:镜像几何上全部格子一起翻,而不是只转渲染那一头。
        double sx = L.Length == 0 ? 0 : L.Min(k => k.Cx) + L.Max(k => k.Cx), sy = L.Length == 0 ? 0 : L.Min(k => k.Cy) + L.Max(k => k.Cy);
        var ng = FggCore.MakeGrid([.. L.Select(k => { int hc = KeyFit.HeartCode(k); return (tr.FlipH ? sx - k.Cx : k.Cx, tr.FlipV ? sy - k.Cy : k.Cy, k.Rect.Width, k.Rect.Height, k.Code, (FggCore.HeartCodes.Contains(hc) || KeyFit.HeartAdded(hc)) && !KeyFit.HeartDropped(hc)); })], sig);
        lock (fggGrids) fggGrids[sig] = ng;
        return ng;
    }

    /// 每个效果按格子保留一份模拟;几何一变就随新格子重建。
    private static ReactiveEffect FggEffect(string name, bool music, Func<FggCore.Grid, FggCore.Sim> make)
    {
        byte[] Frame(double t, double dt, KeySlot[] L, Transform tr)
        {
            var g = FggGrid(L, tr);
            var key = Tuple.Create(g, name);
            FggCore.Sim s;
            lock (fggSims)
            {   // 同名换了格子就清掉旧的那份,这张表才不会越积越多
                // Sims are keyed by grid and name. Entries with the same name on an older grid are
                // dropped before the lookup.
                var gone = fggSims.Keys.Where(k => k.Item2 == name && k.Item1 != g).ToArray();
                foreach (var k in gone) fggSims.Remove(k);
                if (!fggSims.TryGetValue(key, out s)) fggSims[key] = s = make(g);
            }
            return s.Frame(t, dt);
        }
        // The plain render path passes dt 0 and a default Transform. RenderT receives the real dt
        // and transform.
        return new(name, (t, _, _, _, L) => Frame(t, 0, L, new Transform()))
        {
            Ambient = true, Music = music,
            RenderT = Frame,
        };
    }

    private static IEnumerable<ReactiveEffect> FggAll()
    {
        foreach (var (nm, pal) in FggCore.Themes)
            for (int mi = 0; mi < FggCore.Modes.Length; mi++)
            {
                // The for variable is copied into a local. The lambda runs later, and capturing mi
                // directly would see its final value.
                int mode = mi; var cols = pal;
                yield return FggEffect(FggCore.Modes[mi] + "·" + nm, true, g => new FggCore.MusicSim(g, mode, cols));
            }
        yield return FggEffect("等离子闪电", true, g => new FggCore.PlasmaSim(g));
        yield return FggEffect("霓虹极光", false, g => new FggCore.AuroraSim(g));
    }

    /// FGG 主题的 16 级取色;不是 FGG 主题就返回 null。
    private static RGB[] FggThemeStops(string palette)
    {
        // Samples i/15, so the 16 colors include both ends of the theme.
        foreach (var th in FggCore.Themes)
            if (th.name == palette) return [.. Enumerable.Range(0, 16).Select(i => FggCore.ThemeColor(th.cols, i / 15.0))];
        return null;
    }
}
