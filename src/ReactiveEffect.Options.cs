using System.Collections.Concurrent;
using System.Drawing;
using System.Globalization;
using System.Text.Json;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    /// <summary>
    /// Swaps the 7-character "lights." head of the key for the prefix. With prefix "dual.",
    /// "lights.speed" becomes "dual.speed". Entries stop being cached after 8192 but are still
    /// computed.
    /// </summary>
    private static string StoreKey(string key, string p)
    {
        p ??= OptPrefix ?? "lights.";
        if (storeKeys.TryGetValue((key, p), out string sk)) return sk;
        sk = p + key["lights.".Length..];
        if (storeKeys.Count < 8192) storeKeys[(key, p)] = sk;
        return sk;
    }
    /// <summary>选项当前取值（字符串形式）。</summary>
    public static string OptValue(EffectOpt o, string p = null) =>
        (p is null || p == OptPrefix) && SceneOptions?.TryGetValue(o.Key[7..], out string v) == true
            ? v : optStr.TryGetValue(StoreKey(o.Key, p), out string s) ? s : LoadStr(StoreKey(o.Key, p), o);
    /// <summary>颜色选项的取值。</summary>
    private static RGB OptColor(EffectOpt o)
    {
        if (SceneOptions?.TryGetValue(o.Key[7..], out string v) == true)
            try { return ColorMath.Hex(v); } catch { return ColorMath.Hex(o.Def); }
        return optRgb.TryGetValue(StoreKey(o.Key, null), out RGB r) ? r : LoadRgb(StoreKey(o.Key, null), o);
    }
    /// <summary>数值选项的取值。</summary>
    private static double OptNum(EffectOpt o)
    {
        if (SceneOptions?.TryGetValue(o.Key[7..], out string v) == true)
            return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0;
        return optNum.TryGetValue(StoreKey(o.Key, null), out double d2) ? d2 : LoadNum(StoreKey(o.Key, null), o);
    }
    private static string LoadStr(string k, EffectOpt o) => optStr.GetOrAdd(k, _ => Settings.String(k) ?? o.Def);
    private static RGB LoadRgb(string k, EffectOpt o) => optRgb.GetOrAdd(k, _ =>
    { try { return ColorMath.Hex(OptValue(o)); } catch { return ColorMath.Hex(o.Def); } });
    private static double LoadNum(string k, EffectOpt o) => optNum.GetOrAdd(k, _ => double.TryParse(OptValue(o), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : 0);
    /// <summary>
    /// A stored "1" is on and "0" is off.
    /// </summary>
    private static bool OptOn(EffectOpt o) => OptNum(o) > 0.5;
    /// <summary>归一化颜色列表 "#H,#H,..." ，任一项非法→null。</summary>
    public static string NormColorList(string raw, EffectOpt o)
    {
        var n = new List<string>();
        foreach (string h in raw.Split(','))
        {
            try { RGB c = ColorMath.Hex(h.Trim()); n.Add($"#{(int)Math.Round(c.R*255):X2}{(int)Math.Round(c.G*255):X2}{(int)Math.Round(c.B*255):X2}"); }
            catch { return null; }
        }
        // Any bad entry, or fewer than Min entries, rejects the whole list. Entries past Max are
        // dropped.
        return n.Count < (int)o.Min ? null : string.Join(",", n.Take((int)o.Max));
    }
    private static (double, double, double)[] OptStops(EffectOpt o)
    {
        if (SceneOptions?.TryGetValue(o.Key[7..], out string v) == true)
        {
            string raw = NormColorList(v, o);
            // A value equal to the default means no custom gradient.
            if (raw == null || v.Equals(o.Def, StringComparison.OrdinalIgnoreCase)) return null;
            (double, double, double)[] st = [.. raw.Split(',').Select(h => ColorMath.ToHsv(ColorMath.Hex(h)))];
            // Near-grey stops (saturation < 0.001) borrow the hue of the nearest coloured stop,
            // the lower index on a tie. If every stop is grey, the hues stay as they are.
            int[] chroma = [.. Enumerable.Range(0, st.Length).Where(i => st[i].Item2 >= 0.001)];
            for (int i = 0; i < st.Length; i++)
                if (st[i].Item2 < 0.001 && chroma.Length != 0)
                    st[i].Item1 = st[chroma.OrderBy(c => Math.Abs(c - i)).First()].Item1;
            return st;
        }
        // An empty array marks "no custom stops" in the cache and is turned into null below. Scene
        // overrides skip the cache.
        var stops = optStops.GetOrAdd(StoreKey(o.Key, null), _ =>
        {
            string v = OptValue(o);
            if (string.Equals(v, o.Def, StringComparison.OrdinalIgnoreCase) || NormColorList(v, o) is not { } raw) return [];
            (double, double, double)[] st = [.. raw.Split(',').Select(h => ColorMath.ToHsv(ColorMath.Hex(h)))];
            int[] chroma = [.. Enumerable.Range(0, st.Length).Where(i => st[i].Item2 >= 0.001)];
            for (int i = 0; i < st.Length; i++)
                if (st[i].Item2 < 0.001 && chroma.Length != 0)
                    st[i].Item1 = st[chroma.OrderBy(c => Math.Abs(c - i)).First()].Item1;
            return st;
        });
        return stops.Length == 0 ? null : stops;
    }
    /// <summary>沿色列表（HSV，按 0→1 均分）取渐变色。</summary>
    public static RGB LineGrad((double, double, double)[] st, double u)
    {
        // Stops are spread evenly over 0→1 and u is clamped. Capping i at Length-2 makes u=1 land
        // at g=1 of the last segment, so at least two stops are required. With 3 stops and u=0.75,
        // f=1.5, i=1 and g=0.5.
        double f = Math.Clamp(u, 0, 1) * (st.Length - 1);
        int i = Math.Min(st.Length - 2, (int)f);
        double g = f - i;
        var a = st[i];
        var c = st[i + 1];
        // A grey or black end takes the other end's hue, so fading to grey never sweeps through
        // unrelated hues.
        if (a.Item2 < 1e-6 || a.Item3 < 1e-6) a.Item1 = c.Item1;
        if (c.Item2 < 1e-6 || c.Item3 < 1e-6) c.Item1 = a.Item1;
        // Hue takes the short way round, with hd in [-0.5, 0.5). From 0.9 to 0.1, hd=+0.2, so the
        // hue passes through 1.0 instead of going back via 0.5.
        double hd = ColorMath.FmodP(c.Item1 - a.Item1 + .5, 1) - .5;
        return ColorMath.Hsv(a.Item1 + hd * g, a.Item2 + (c.Item2 - a.Item2) * g, a.Item3 + (c.Item3 - a.Item3) * g);
    }
    private static (double, double, double)[] AuroraStops() => AuroraOverride ?? OptStops(OAuroraColors);
    /// <summary>外部改选项后写回：写库+清缓存。</summary>
    public static void SetOpt(string key, string v, string prefix)
    {
        EffectOpt o = EffectOpts.Values.SelectMany(x => x).FirstOrDefault(x => x.Key == key);
        // Unknown keys, null values and any value failing its kind's check are dropped without
        // writing.
        if (o is null || v is null) return;
        switch (o.Kind)
        {
            case OptKind.Color:
                try { RGB c = ColorMath.Hex(v); v = $"#{(int)Math.Round(c.R*255):X2}{(int)Math.Round(c.G*255):X2}{(int)Math.Round(c.B*255):X2}"; }
                catch { return; }
                break;
            case OptKind.Range:
                if (!double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return;
                d = Math.Clamp(d, o.Min, o.Max);
                // Whole-number steps snap to a grid from Min. With Min 1 and Step 5, 9 becomes 11.
                if (o.Step >= 1 && o.Step == Math.Round(o.Step)) d = Math.Clamp(o.Min + Math.Round((d - o.Min) / o.Step) * o.Step, o.Min, o.Max);
                v = d.ToString(CultureInfo.InvariantCulture);
                break;
            // Anything other than "1" or "true" stores "0".
            case OptKind.Toggle: v = v is "1" or "true" ? "1" : "0"; break;
            case OptKind.Choice:
                if (!int.TryParse(v, out int ci) || ci < 0 || ci >= (o.Choices?.Length ?? 0)) return;
                v = ci.ToString(); break;
            case OptKind.ColorList:
                v = NormColorList(v, o); if (v == null) return; break;
            case OptKind.Text:
                // Cut by Unicode scalar values, so surrogate pairs are never split.
                v = new string(v.Replace('\n', ' ').EnumerateRunes().Take((int)o.Max)
                    .SelectMany(r => r.ToString()).ToArray()); break;
        }
        string sk = StoreKey(key, prefix);
        // The string cache holds the normalised value. The typed caches are dropped so the next
        // read reparses it.
        optStr[sk] = v; optRgb.TryRemove(sk, out _); optNum.TryRemove(sk, out _); optStops.TryRemove(sk, out _);
        Settings.Set(sk, v);
    }
    /// <summary>外部旁路写了库（导入/同步），下次取即见最新。</summary>
    public static void ReloadOpt(string storeKey)
    {
        optStr.TryRemove(storeKey, out _); optRgb.TryRemove(storeKey, out _); optNum.TryRemove(storeKey, out _); optStops.TryRemove(storeKey, out _);
    }
    /// <summary>自定义色求值缓存失效。</summary>
    public static void ReloadCustomColor(string n) => ccCache.TryRemove(n, out _);
    /// <summary>把全部参数从一个前缀复制到另一个前缀。</summary>
    public static void CopyOpts(string from, string to)
    {
        // Options shared by several effects are copied once. When `from` is the active prefix,
        // scene overrides are what gets copied.
        foreach (var o in EffectOpts.Values.SelectMany(x => x).GroupBy(x => x.Key).Select(g => g.First()))
            SetOpt(o.Key, OptValue(o, from), to);
    }
    /// <summary>配色选项各项的色组预览。</summary>
    private static string[][] PalPreview(EffectOpt o)
    {
        if (o.Kind != OptKind.Choice || o.Label is not ("配色" or "色组") || o.Choices is null) return null;
        return [.. o.Choices.Select(c =>
        {
            string[] cs = Array.Find(Palettes, x => x.Item1 == c).Item2;
            // Choices missing from Palettes get no preview unless they are rainbow or spectrum,
            // which share RainbowPrev.
            if (cs is null && (!c.Contains("彩虹") && c != "光谱")) return null;
            return cs ?? RainbowPrev;
        })];
    }
    public static object OptsState(string name, string prefix, bool dual = false)
    {
        // Migration runs before reading, so the dual prefix already holds values.
        if (dual) DualMigrate(prefix);
        return OptsStateRaw(name, prefix, dual);
    }
    private static object OptsStateRaw(string name, string prefix, bool dual)
    {
        string dp = dual ? DualPrefix(prefix, name) : prefix;
        return UiOpts(name, dual).Select(o => new
        {
            k = o.Key, label = o.Label, kind = o.Kind.ToString().ToLowerInvariant(),
            v = OptValue(o, IsDualKey(o.Key) ? dp : prefix),
            min = o.Min, max = o.Max, step = o.Step, unit = o.Unit, choices = o.Choices, hints = o.Hints,
            when = o.When is { } w ? new[] { w.Item1, w.Item2 } : null, group = o.Group ?? "参数", def = o.Def, prev = PalPreview(o), presets = o.Presets?.Select(p => new[] { p.Item1, p.Item2 }).ToArray(), since = o.Since
        }).ToArray();
    }
    public static bool OwnsColor(string name) => OptsFor(name).Any(o => o.Kind == OptKind.Color);
    /// <summary>甜甜圈2 配色：(模式编号, 指定色)；模式 3 时取指定色。</summary>
    private static (string, RGB) DiamondMode()
    {
        string m = OptValue(ODiaMode);
        // The white is a filler. Only mode "3" uses the colour.
        return (m, m == "3" ? OptColor(ODiaColor) : new RGB(1, 1, 1));
    }
    private static RGB DiamondColor((string, RGB) md, Press p, double dm, double shift, int slot = 0) => md.Item1 switch
    {
        "1" => ColorMath.Hsv(ColorMath.FmodP(Hash01(p.T, slot + .37) + shift, 1), 1, 1),
        "2" => ColorMath.Hsv(ColorMath.FmodP(((int)Math.Round(p.Hue * 12) % 7) / 7.0 + shift, 1), 1, 1),
        "3" => md.Item2,
        _ => ColorMath.Hsv(p.Hue + dm / 2000 + shift, 1, 1)
    };
    /// <summary>
    /// 0 at t=0, peaking at 1 after half a period. At hz=0.5 the peak is at t=1.
    /// </summary>
    private static double Breath(double t, double hz) => .5 - .5 * Math.Cos(Tau * hz * t);
    private static RGB EcgWaveColor(double cycle)
    {
        if (!OptOn(OEcgWaveHue)) return OptColor(OEcgWave);
        // Constant within one cycle. Stepping by 0.618 keeps consecutive cycles' hues far apart.
        return ColorMath.Hsv(ColorMath.FmodP(Math.Floor(cycle) * 0.618, 1), 1, 1);
    }
    /// <summary>心形基色：呼吸关=静态；开=与偏移色按余弦呼吸层叠混色（关偏移≡整体闪烁）。</summary>
    private static RGB EcgHeartAt(double t, double? hit)
    {
        RGB main = OptColor(OEcgHeart);
        if (!OptOn(OEcgHeartBr)) return hit is { } h ? main.Scale(.55 + KgFade * h) : main;
        // Taking the max means a hit can only brighten the heart, never dim it below the breath.
        double b = Math.Max(Breath(t, OptNum(OEcgHeartHz)), hit ?? 0);
        return (OptOn(OEcgHeartSh) ? RGB.Lerp(main, OptColor(OEcgHeart2), b) : main).Scale(CcFlashWhite + .7 * b);
    }
    /// <summary>心形键取心色，路线键按路线序号取波色，其余键熄灭。</summary>
    private static ReactiveEffect Ecg(string name, Func<double, RGB> heart, Func<double, int, RGB> wave) =>
        Amb(name, new((t, k, _, _) =>
        {
            // This reads (not in the heart and not added) or dropped. Such keys fall through to
            // the route.
            if (!EcgHeart.Contains(KeyFit.HeartCode(k)) && !KeyFit.HeartAdded(KeyFit.HeartCode(k)) || KeyFit.HeartDropped(KeyFit.HeartCode(k)))
            {
                // Key 87 has its own test. Other keys use their route index, then the side rule.
                // Keys off the route stay dark.
                if (!(k.Code == 87 ? EcgPlus(k, out int j) : EcgIdx.TryGetValue(k.Code, out j) || EcgSide(k, out j)))
                    return RGB.Black;
                return wave(t, j);
            }
            return heart(t);
        }));
    /// <summary>87 号键：仅当 40 号点落在该键上下边界之内时计入路线。</summary>
    private static bool EcgPlus(KeySlot k, out int i)
    {
        i = EcgIdx[87];
        if (!K99Pos.TryGetValue(40, out PointF p)) return false;
        var kf = KeyFit.Current;
        double t = k.Rect.Top * kf.Ay + kf.By, b = k.Rect.Bottom * kf.Ay + kf.By;
        // The point must sit 4 px inside the key's top and bottom after KeyFit scaling.
        return p.Y > t + 4 && p.Y < b - 4;
    }
    /// <summary>75 号键与 40 号点同高时，按 92 号的路线序号计入。</summary>
    private static bool EcgSide(KeySlot k, out int i)
    {
        i = EcgIdx[92];
        if (k.Code != 75 || !K99Pos.TryGetValue(40, out PointF p)) return false;
        var kf = KeyFit.Current;
        return Math.Abs(k.Cy * kf.Ay + kf.By - p.Y) < 12;
    }
    /// <summary>
    /// Each period runs the pulse from -1.5 to Length+1.5, so it enters and leaves off the path.
    /// With a path of 20, that is -1.5 to 21.5.
    /// </summary>
    private static double EcgRun(double t) => ColorMath.FmodP(t * OptNum(OEcgWaveHz), 1) * (EcgPath.Length + 3) - 1.5;
    private static double EcgHit(double t)
    {
        double d = EcgRun(t) - 11;
        // Zero until the run passes index 11, then it decays exponentially at rate RainbowEmit.
        return d >= 0 ? Math.Exp(-d * RainbowEmit) : 0;
    }

    /// <summary>带配色皮肤的效果族：（名字, 前缀, 配色名, 色组）。</summary>
    public static (string, string, string, string[])[] PalFams => palFams ??= [
        ("烈焰之眼·原版", "烈焰之眼·原版·", "烈焰", ["#FFE673", "#FFB81F", "#FF8508", "#FF5700", "#B31A00"]),
        ("烈焰之眼", "烈焰之眼·", "烈焰", ["#FFE673", "#FFB81F", "#FF8508", "#FF5700", "#B31A00"]),
        ("恶魔之眼", "恶魔之眼·", "铜金", ["#661024", "#F59945", "#C7DBFF"]),
        ("极光丝缎", "极光丝缎·", "青紫", ["#03182B", "#20A463", "#9F62EC"]),
        ("星云折跃", "星云折跃·", "星河蓝", ["#21225F", "#5873CE", "#FFCCA0"]),
        ("珊瑚潮汐", "珊瑚潮汐·", "珊瑚海", ["#195B8F", "#ED8791", "#FFE2C6"]),
        ("机械翻牌", "机械翻牌·", "琥珀胶片", ["#17243F", "#EFC99B", "#669EBD", "#FFEED6"]),
        ("猫爪偷键", "猫爪偷键·", "琥珀胶片", ["#17243F", "#EFC99B", "#669EBD", "#FFEED6"]),
        ("放射频谱", "放射频谱·", "原版", ["#00C7FF", "#FF14B8"]),
        ("频谱双层", "频谱双层·", "新版", ["#1B2B6B", "#46B7FF", "#FFFFFF"]),
        ("星火冲击", "星火冲击·", "新版", ["#0B1640", "#3E6BFF", "#FFD27A"]),
        ("分频流光", "分频流光·", "新版", ["#0F7A6E", "#36D6C4", "#8A5CFF"]),
        ("鼓点上涌", "鼓点上涌·", "新版", ["#2A0F5C", "#7A3CFF", "#FF5FA2"]),
        ("双层心跳", "双层心跳·", "新版", ["#3A0612", "#E0244A", "#FF9AAE"]),
        ("倒影频谱", "倒影频谱·", "新版", ["#0A1C3D", "#2E86FF", "#7FE8FF"]),
        ("音乐水洼", "音乐水洼·", "新版", ["#0A0F2A", "#FF5FA2", "#36D6C4", "#FFD27A"]),
        ("大雨点", "大雨点·", "新版", ["#06202A", "#1FB8C9", "#9FF2FF"]),
        ("堆叠", "堆叠·", "新版", ["#FF4D4D", "#FFD24D", "#4DD2FF"]),
        ("伪频谱", "伪频谱·", "新版", ["#16205C", "#3E9BFF", "#FF5FD0"]),
        ("代码雨", "代码雨·", "新版", ["#021A07", "#16C24A", "#B8FFC8"]),
    ];
    /// <summary>名字解析：(族名, 族键, 配色名)；不属任何族时为 null。</summary>
    public static (string family, string key, string var)? Family(string name)
    {
        // First match wins. "烈焰之眼·原版" is listed ahead of "烈焰之眼" because it also starts with that
        // entry's "烈焰之眼·" prefix and would otherwise resolve to palette "原版". Here the family key
        // is the family name itself.
        foreach (var e in PalFams)
            if (name == e.Item1 || name.StartsWith(e.Item2, StringComparison.Ordinal))
                return (e.Item1, e.Item1, name == e.Item1 ? e.Item3 : name[e.Item2.Length..]);
        int dot = name.IndexOf('·');
        if (dot < 0) return null;
        string head = name[..dot];
        foreach (var f in Families)
            if (f.Item1 == head) return (head, f.Item2, name[(dot + 1)..]);
        return null;
    }
    /// <summary>
    /// The colours a family variant's palette turns through: its family's own colours for the family's
    /// default variant, else the named palette its suffix picks; null when the name has no palette.
    /// </summary>
    public static string[]? Rotator(string name)
    {
        if (Family(name) is not { } f) return null;
        foreach (var e in PalFams)
            if (e.Item1 == f.family && e.Item3 == f.var) return e.Item4;
        return Palettes.FirstOrDefault(p => p.Name == f.var).Colors;
    }
    /// <summary>Swatch colours shown for a variant; empty when it has no palette.</summary>
    public static string[] ColorSwatches(string name) => Rotator(name) ?? [];
    /// <summary>某效果的配色变体；无则为空。</summary>
    public static ReactiveEffect[] Variants(string prefix) =>
        VariantMap.TryGetValue(prefix, out var v) ? v : [];
    /// <summary>
    /// All screen names share ScreenOpts. Null or unknown names get an empty list.
    /// </summary>
    public static EffectOpt[] OptsFor(string name) => name is not null && ScreenNames.Contains(name) ? ScreenOpts : name is not null && EffectOpts.TryGetValue(name, out var o) ? o : [];
}
