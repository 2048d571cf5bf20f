using System.Drawing;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    /// <summary>效果的预览色样（16 个）：优先取固定色表／自定义多色／家族配色，否则按时间采样渲染结果。</summary>
    public static Color[] SampleHues(ReactiveEffect r, KeySlot[] ks)
    {
        var fam = Family(r.Name);
        static Color[] Hexes(IEnumerable<string> hs) => hs.Select(h => ColorMath.Hex(h).ToColor()).ToArray();
        // The checks run in order and the first match wins, so fixed tables and custom colours
        // take precedence over family palettes.
        if (r.Name == "恶魔之眼·原版") return Hexes(new[] { "#990429", "#FF1406", "#FF9C2E" });
        if (FggMultiHexes(r.Name) is { } b) return Hexes(b);
        if (IsMusMono(r.Name)) return Hexes(MonoHexes());
        if (fam is { } story && PalFams.Any(f => f.Item1 == story.Item1) && r.Name != story.Item1
            && TrendFx.StoryPalettes.FirstOrDefault(p => p.Item1 == story.Item3).Item2 is { } a)
            return Hexes(a);
        foreach (var l in PalFams)
            if (l.Item1 == r.Name) return Hexes(l.Item4);
        if (fam is { } ft && FggThemeStops(ft.Item3) is { } d) return d.Select(c => c.ToColor()).ToArray();
        if (fam is { Item1: "烈焰" } ff)
        {
            int fpi = Array.FindIndex(TrendFx.FirePals, p => p.Item1 == ff.Item3);
            if (fpi >= 0)
                return Enumerable.Range(0, 16).Select(i => TrendFx.Ramp(TrendFx.FirePals[fpi].Item2, 0.35 + 0.65 * i / 15d).ToColor()).ToArray();
        }
        int pi = fam is { } fp ? Array.FindIndex(Palettes, p => p.Item1 == fp.Item3) : -1;
        bool softRef = fam is { Item1: "柔光频谱", Item3: "原版" };
        if (pi >= 0 || softRef)
        {
            var st = HsvStops(softRef ? SOFT_REF : Palettes[pi].Item2);
            return Enumerable.Range(0, 16).Select(i =>
            {
                // The hue is i/16, which never reaches 1, so the first and last swatches are not
                // the same red.
                var v = !softRef && Palettes[pi].Item1 == "彩虹" ? ColorMath.Hsv(i / 16d, 1, 1) : HGrad(st, i / 16d);
                // Components are clamped to 0..1 before scaling, and the int cast truncates.
                return Color.FromArgb((int)(Math.Clamp(v.R, 0, 1) * 255), (int)(Math.Clamp(v.G, 0, 1) * 255), (int)(Math.Clamp(v.B, 0, 1) * 255));
            }).ToArray();
        }
        double period = fam?.Item1 == "环绕" ? 2.95 : LakeHold;
        // With no keys, return 16 grey swatches.
        if (ks == null || ks.Length == 0) return Enumerable.Repeat(Color.Gray, 16).ToArray();
        var k = ks[0];
        int sn = Math.Min(12, ks.Length);
        // Take up to 12 slots spread evenly from first to last. For example, 100 keys give indices
        // 0, 9, 18 … 99.
        int[] spread = sn <= 1
            ? ks.Select(x => x.Slot).ToArray()
            : Enumerable.Range(0, sn).Select(j => ks[j * (ks.Length - 1) / (sn - 1)].Slot).ToArray();
        return Enumerable.Range(0, 16).Select(i =>
        {
            // Sixteen samples cover one period from t=1000 with no presses or held keys. For
            // example, a period of 2.95 gives steps of about 0.184.
            var w = r.Render(1000 + period * i / 16d, new List<Press>(), new HashSet<int>(), 1, ks);
            // Each slot takes three bytes, so slot*3+2 must lie inside the buffer.
            if (w == null || k.Slot < 0 || k.Slot * 3 + 2 >= w.Length) return Color.Gray;
            int y = k.Slot;
            // When the first key reads below 21, retry on the spread slots, then on every slot.
            if (SlotPeak(w, y) < 21)
            {
                y = BrightestSlot(w, spread, k.Slot);
                if (SlotPeak(w, y) < 21) y = BrightestSlot(w, ks.Select(x => x.Slot), y);
            }
            return Color.FromArgb(w[y * 3], w[y * 3 + 1], w[y * 3 + 2]);
        }).ToArray();
    }

    private static string[] MusicGroupNames() => new[]
    {
        "频谱柱·光谱", "节拍闪光·光谱", "经典均衡器", "镜像频谱·光谱", "霓光频谱", "霓光频谱(流彩)", "柔光频谱·原版", "声浪·光谱", "频谱瀑布",
        "律动环绕·光谱", "冲击波·光谱", "节拍星火·光谱", "能量核心·光谱", "底部能量核心·光谱", "音量呼吸·彩虹", "律动爱心", "频谱彩光·光谱",
        "双向频谱·光谱", "频谱圆环·光谱", "底部频谱圆环·光谱", "节拍涟漪·光谱", "低音上涌", "节拍扫光·光谱", "律动星空", "节拍棋盘·光谱", "律动火焰",
        "波形跳动·霓虹青", "中央律动·霓虹青", "行音柱·霓虹青", "音波扩散·霓虹青", "万键穿心·霓虹青", "S线律动·霓虹青", "等离子闪电", "狂欢派对",
        "幻彩回廊", "音乐水洼", "音乐水洼·原版", "烈焰之眼", "烈焰之眼·原版", "放射频谱", "随曲起舞·彩虹", "双心共舞·彩虹", "尘埃光漩·彩虹",
        "蛰伏火山·彩虹", "光矢穿心·彩虹", "萤火轨迹·彩虹", "光茧共振·彩虹", "音叉振空·彩虹", "曲率遗轨·彩虹", "行波律动·彩虹", "曲率频阶·彩虹",
        "节拍箭阵·霓虹",
    };

    public static int ListedCount => ListedCountDetail().Item4;

    /// <summary>列出的效果数：(氛围, 响应式, 氛围全部, 合计)。同一家族的变体只算一个。</summary>
    public static (int, int, int, int) ListedCountDetail()
    {
        var amb = AmbientAll.Select(e => e.Name).ToHashSet();
        var rea = Reactive.Where(e => !e.Ambient).Select(e => e.Name).ToHashSet();
        var seenA = new HashSet<string>();
        foreach (var n in AmbientGroups.SelectMany(g => g.Item2))
        {
            if (Family(n) is { } fam)
            {
                // A family counts once, and only if it has variants. The "fam:" prefix keeps it
                // apart from plain effect names.
                if (Variants(fam.Item1).Length != 0) seenA.Add("fam:" + fam.Item1);
            }
            else if (amb.Contains(n)) seenA.Add(n);
        }
        var seenR = new HashSet<string>();
        foreach (var n in ReactiveGroups.SelectMany(g => g.Item2))
            if (rea.Contains(n)) seenR.Add(n);
        // Reactive effects that appear in no group are still counted.
        int loose = rea.Count(n => !seenR.Contains(n));
        int gifs = new[] { "mhub-jntm" }.Count(n => !FxRename.WithdrawnGif(n));
        // The total uses the grouped ambient count, not amb.Count.
        return (seenA.Count + gifs, seenR.Count + loose, amb.Count + gifs, seenA.Count + seenR.Count + loose + gifs);
    }

    /// <summary>以临时选项（及颜色）包装本效果，返回一个新的效果实例。</summary>
    internal ReactiveEffect Temporary(IReadOnlyDictionary<string, string>? opts = null, string? color = null, string scope = "scene", bool? screen = null)
    {
        // The scene options, scope and colour are swapped in around each render and restored after it.
        var run = new SceneScoped { opts = opts ?? new Dictionary<string, string>(), scope = scope, effect = this, color = color };
        return new ReactiveEffect(Name, run.Render)
        {
            Ambient = Ambient, Music = Music, Screen = screen ?? Screen, ZoneOverlay = ZoneOverlay,
            RenderT = RenderT == null ? null : run.RenderT,
            RenderDual = RenderDual == null ? null : run.RenderDual,
        };
    }

    internal static System.IDisposable? BeginSceneOptions(IReadOnlyDictionary<string, string>? opts, string? scope)
        => scope == null ? null : new SceneOptionsScope(opts, scope);

    /// <summary>动图播放：帧样本按键盘布局与变换缓存，两者任一变化就重新取样。</summary>
    internal static ReactiveEffect SceneGif(GifEffect e, List<byte[]>? initial,
        KeySlot[] keys, Transform transform)
    {
        var frames = initial; var layout = keys;
        Transform? sampled = transform;
        double elapsed = 0, last = 0; bool first = true;
        return new ReactiveEffect(e.Name, (_, _, _, _, _) => Array.Empty<byte>()) { Ambient = true, RenderT = (n, s, k, t) =>
        {
            // Resample whenever the key array or the transform differs from the last one used. If
            // a new sample comes back empty, the old frames are kept, and the timing restarts
            // either way.
            if (frames == null || layout != k || sampled != t)
            {
                var fs = e.Sample(t, k, false); if (fs.Count > 0) frames = fs;
                layout = k; sampled = t; elapsed = 0; first = true;
            }
            if (frames == null || frames.Count == 0) return new byte[384];
            // Each step is clamped to 0..0.1 and scaled by speed, so a stall or a clock going
            // backwards cannot jump frames. The first call after a reset adds nothing.
            if (!first) elapsed += Math.Clamp(n - last, 0, 0.1) * s;
            last = n; first = false;
            var sum = e.Delays.Sum();
            // A zero delay total keeps playback on frame 0.
            var rem = sum > 0 ? elapsed % sum : 0;
            int i = 0;
            // Walk the delays to find the frame that the remainder falls in, never past the last
            // frame. A reversed transform reads the delays from the end. For example, delays
            // 100,100,100 with a remainder of 250 land on frame 2 with 50 left over.
            while (i < frames.Count - 1 && i < e.Delays.Length
                && rem >= e.Delays[t.Reverse ? e.Delays.Length - 1 - i : i])
            { rem -= e.Delays[t.Reverse ? e.Delays.Length - 1 - i : i]; i++; }
            // Clone so that blending never writes into the cached frame.
            var cur = (byte[])frames[i].Clone();
            if (LightPlayer.Smooth && frames.Count > 1 && !e.IsStatic)
            {
                double d = e.Delays[t.Reverse ? e.Delays.Length - 1 - i : i];
                // f is the fraction of the current frame's delay already elapsed. Blending goes
                // toward the next frame, and after the last frame it wraps to frame 0.
                double f = d > 0 ? Math.Clamp(rem / d, 0, 1) : 0;
                if (f > 0.01)
                {
                    var nx = frames[(i + 1) % frames.Count];
                    for (int p = 0; p < Math.Min(cur.Length, nx.Length); p++) cur[p] = (byte)(cur[p] * (1 - f) + nx[p] * f);
                }
            }

            return cur;
        } };
    }

    private static IEnumerable<ReactiveEffect> ExtraAll()
    {
        yield return Amb("生命游戏", (t, k, _, _) => FcGrid.At(life.Value.Frame(t), k));
        yield return Amb("沙漏", (t, k, _, _) => FcGrid.At(hourglass.Value.Frame(t), k));
        yield return Amb("超空间跃迁", (t, _, x, y) => ExtraCore.Hyper(t, x, y));
        yield return Amb("融球", (t, _, x, y) => ExtraCore.Meta(t, x, y));
        yield return Amb("滚动文字", (t, k, _, _) => FcGrid.At(TextFrame(t), k));
        yield return Mus("音乐水洼", (m, t, x, y, _) => ExtraCore.Puddles(m.Beats, m.Treble, m.Level, t, x, y, KeyFit.Current.Spread));
        yield return Mus("音乐水洼·原版", (m, t, x, y, _) => ExtraCore.Puddles(m.Beats, m.Treble, m.Level, t, x, y, KeyFit.Current.Spread));
    }

    private static EffectOpt[] ExtraTextOpts => new[] { OTextStr, OTextMode, OTextColor };

    private static RGB[,] TextFrame(double t)
    {
        // Only the last frame is cached, and it is reused only for an identical t.
        if (textFrame.Item2 != null && textFrame.Item1 == t) return textFrame.Item2;
        var s = OptValue(OTextStr);
        // Columns are rebuilt only when the text changes.
        if (textCols.Item2 == null || textCols.Item1 != s) textCols = (s, ExtraCore.Columns(s));
        // A non-numeric mode falls back to 0.
        var im = ExtraCore.Text(t, textCols.Item2, int.TryParse(OptValue(OTextMode), out var m) ? m : 0, OptColor(OTextColor));
        textFrame = (t, im); return im;
    }

    private static FggCore.Geo FggGeo(KeySlot[] L, Transform tr)
    {
        // Layouts with the same count, first and last rect, and flips share one cache entry.
        var key = $"{L.Length}-{(L.Length == 0 ? default : L[0].Rect)}-{(L.Length == 0 ? default : L[^1].Rect)}-{tr.FlipH}-{tr.FlipV}";
        // The geometry is built outside the lock, so two threads may both build it and the last
        // write wins.
        lock (fggGeos) if (fggGeos.TryGetValue(key, out var g0)) return g0;
        KeyFit.Use(L);
        // sx is min+max, so sx - Cx mirrors about the centre. For example, with min 10 and max 90,
        // Cx 20 becomes 80.
        double sx = L.Length > 0 ? L.Min(k => k.Cx) + L.Max(k => k.Cx) : 0, sy = L.Length > 0 ? L.Min(k => k.Cy) + L.Max(k => k.Cy) : 0;
        var g = FggCore.MakeGeo(L.Select(k =>
        {
            int hc = KeyFit.HeartCode(k);
            return (tr.FlipH ? sx - k.Cx : k.Cx, tr.FlipV ? sy - k.Cy : k.Cy, (double)k.Rect.Height, k.Code,
                (KeyFit.FinalHeartCodes.Contains(hc) || hc == 230 || KeyFit.HeartAdded(hc)) && !KeyFit.HeartDropped(hc));
        }).ToArray(), key);
        // The cache is capped by clearing it completely once it holds more than 64 entries.
        lock (fggGeos) { if (fggGeos.Count > 64) fggGeos.Clear(); fggGeos[key] = g; }
        return g;
    }

    private static ReactiveEffect FggEffect(string name, bool music, Func<FggCore.Geo, FggCore.Sim> make)
    {
        var r = new FggRenderer { name = name, music = music, make = make };
        return new(name, r.Render) { Ambient = true, Music = music, RenderT = r.RenderT };
    }

    private static IEnumerable<ReactiveEffect> FggAll()
    {
        foreach (var (tn, cs) in FggCore.Themes)
            for (int mi = 0; mi < FggCore.Modes.Length; mi++)
            { int mode = mi; var c = cs;
                yield return FggEffect($"{FggCore.Modes[mi]}·{tn}", true, g => new FggCore.MusicSim(g, mode, c, null)); }
        for (int mi = 0; mi < FggCore.Modes.Length; mi++)
        { int mode = mi;
            yield return FggEffect($"{FggCore.Modes[mi]}·自定义多色", true,
                g => { var (co, oo) = FggMultiOpts(mode);
                    // The colour and order options are passed as a delegate rather than read here.
                    return new FggCore.MusicSim(g, mode, FggCore.Themes[0].Item2, () => (OptValue(co), (int)OptNum(oo))); }); }
        yield return FggEffect("等离子闪电", true, g => new FggCore.PlasmaSim(g));
        yield return FggEffect("霓虹极光", false, g => new FggCore.AuroraSim(g));
    }

    /// <summary>各模式「自定义多色」的颜色列表与分配方式两项设置（首次使用时建立）。</summary>
    public static (EffectOpt, EffectOpt) FggMultiOpts(int mi)
        => (fggMultiOpts ??= BuildFggMultiOpts())[mi];

    private static (EffectOpt, EffectOpt)[] BuildFggMultiOpts()
    {
        (string, string)[] presets = FggCore.Themes.Select(t => (t.Item1, FggCore.ThemeHexes(t.Item2)))
            .Concat(DualPresets.Select(p => new[] { p.PrevTop, p.PrevBot }.FirstOrDefault(c => c.Length >= 3 && !c.Contains("fx")) is { } a
                    ? (p.Name, string.Join(",", a))
                    : (null!, null!))
                .Where(x => x.Item1 != null)).ToArray();
        // This array is indexed by mode number in FggMultiOpts, so the entry order follows
        // FggCore.Modes.
        return new[] { "wave", "center", "rowbar", "ripple", "heart", "sline" }.Select(k =>
        {
            string hex = FggCore.ThemeHexes(FggCore.Themes[0].Item2);
            return (new EffectOpt($"lights.fggmulti.{k}.colors", "多色", OptKind.ColorList, hex, 2, 8, 0.05, "",
                        null, null, null, "颜色", presets, "1.2.7"),
                    new EffectOpt($"lights.fggmulti.{k}.order", "分配方式", OptKind.Choice, "0", 0, 1, 0.05, "",
                        new[] { "渐变", "顺序", "随机" }, null,
                        new[] { "颜色从左到右平滑过渡", "从左到右等分成几段，每段一种颜色", "每列随机挑一种颜色，每个鼓点重新洗一次" },
                        "颜色", null, "1.2.7"));
        }).ToArray();
    }

    /// <summary>
    /// The +1 also removes the "·" separator, so "X·自定义多色" yields "X".
    /// </summary>
    public static bool IsFggMulti(string name)
        => name != null && name.EndsWith("·自定义多色", StringComparison.Ordinal)
            && Array.IndexOf(FggCore.Modes, name[..^("自定义多色".Length + 1)]) >= 0;

    public static (EffectOpt Colors, EffectOpt Order)? FggMultiOf(string name)
        => IsFggMulti(name) ? FggMultiOpts(Array.IndexOf(FggCore.Modes, name[..^("自定义多色".Length + 1)])) : null;

    public static string[]? FggMultiHexes(string name, string? prefix = null)
        => FggMultiOf(name) is (var co, _) ? (NormColorList(OptValue(co, prefix), co) ?? co.Def).Split(',') : null;
}
