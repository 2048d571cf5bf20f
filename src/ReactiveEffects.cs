using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DeviceBattery;

/// <summary>特效静态定义:渲染函数 + 选项(键位表无关)。实时与预览共用同一份,保证所见即所得。</summary>
public sealed partial class ReactiveEffect {
    public ReactiveEffect(string name, RenderFn render) { Name = name; Render = render; }
    public string Name { get; }

    static IEnumerable<ReactiveEffect> DualRainbowAll() {
        yield return new ReactiveEffect("对流彩虹", (now, _, _, sp, L) => DualRainbowFrame(now, sp, L, default, null))
        {
            Ambient = true,
            RenderT = (now, sp, L, tr) => DualRainbowFrame(now, sp, L, tr, null),
            RenderDual = (now, _, _, sp, L, tr, dy) => DualRainbowFrame(now, sp, L, tr, dy)
        };
    }

    /// <summary>
    /// The four excluded names are tested first, so they are never wrapped even though they contain
    /// "LOVE" or "爱心".
    /// </summary>
    static bool Ex60KeyedName(string name) => name is not ("敲出爱心" or "心之涟漪" or "丘比特之箭" or "打字 LOVE")
        && (name.Contains("LOVE") || name.Contains("文字") || name.Contains("爱心") || name.Contains("心电")
            || name.StartsWith("万键穿心")
            || new[] { "心动告白", "心愿汇聚", "双心相印", "霓虹之心", "红心", "粉心", "渐变爱心" }.Contains(name));

    /// <summary>EX60 的 56–60 五个灯位合成一颗按键来画,画完把 58 号灯位的颜色复制给这五个灯位。只有精确识别成功才包装帧。</summary>
    static byte[] Ex60KeyedFrame(KeySlot[] L, Func<KeySlot[], byte[]> draw, bool artwork = true) {
        if (!artwork) return draw(L);
        var seg = L.Where(k => k.ZoneSegmentId?.StartsWith("RIZZ_EX60_LED_", StringComparison.Ordinal) == true).ToArray();
        // Merge only when there are exactly five segment keys, their slots are 56..60, and slot 58
        // has code 44. Any other layout is drawn unchanged.
        if (seg.Length != 5 || !seg.Select(k => k.Slot).OrderBy(s => s).SequenceEqual(Enumerable.Range(56, 5))
            || !seg.Any(k => k.Slot == 58 && k.Code == 44)) return draw(L);
        double sig = TrendSig(L); Ex60KeyedLayout ready;
        // The merged layout is cached per layout array and rebuilt whenever TrendSig of that array
        // changes.
        if (!ex60KeyedLayouts.TryGetValue(L, out ready!) || ready.Sig != sig)
        { var box = seg.Select(k => k.Rect).Aggregate(RectangleF.Union); var cap = new KeySlot(58, seg.First(k => k.Slot == 58).Name, 44, box) { ZoneSegmentId = "RIZZ_EX60_LED_58" }; ready = new(){ Sig = sig, Keys = L.Where(k => k.ZoneSegmentId?.StartsWith("RIZZ_EX60_LED_", StringComparison.Ordinal) != true).Append(cap).ToArray() }; ex60KeyedLayouts.AddOrUpdate(L, ready); }
        KeySlot[] render = ready.Keys; byte[] frame = draw(render);
        // Slots 56–60 read from bytes slot*3, so the frame must reach 61*3 = 183 bytes before slot
        // 60 can be written. Each slot gets slot 58's RGB.
        if (frame.Length >= 61*3) foreach (var s in Enumerable.Range(56, 5)) Array.Copy(frame, 58*3, frame, s*3, 3);
        return frame;
    }
    /// <summary>
    /// Only "三色心电图" can turn the merge off, and only while its wrapped phase is below 6.7. Speed is
    /// clamped to 0.5–2, and a reversed transform negates the phase.
    /// </summary>
    static bool Ex60KeyedArtwork(string name, double now, double sp, Transform tr) => name != "三色心电图" || EcgTrio.Wrap(now % 100000 * sp * Math.Min(2, Math.Max(.5, OptNum(OEcgTrioSpeed))) * (tr.Reverse ? -1 : 1)) >= 6.7;
    /// <summary>
    /// Names that don't match return the same instance. Render uses the default transform for the
    /// phase test.
    /// </summary>
    static ReactiveEffect Ex60KeyedEffect(ReactiveEffect b) => !Ex60KeyedName(b.Name) ? b : new(b.Name, (now, ps, held, sp, L) => Ex60KeyedFrame(L, keys => b.Render(now, ps, held, sp, keys), Ex60KeyedArtwork(b.Name, now, sp, default)))
    {
        // The wrapper is a new instance, so these init-only flags must be copied or the effect
        // would lose its ambient, music or screen role.
        Ambient = b.Ambient, Music = b.Music, Screen = b.Screen,
        RenderT = b.RenderT == null ? null : (now, sp, L, tr) => Ex60KeyedFrame(L, keys => b.RenderT(now, sp, keys, tr), Ex60KeyedArtwork(b.Name, now, sp, tr)),
        RenderDual = b.RenderDual == null ? null : (now, ps, held, sp, L, tr, dy) => Ex60KeyedFrame(L, keys => b.RenderDual(now, ps, held, sp, keys, tr, dy), Ex60KeyedArtwork(b.Name, now, sp, tr))
    };
    static EffectOpt OEcgTrioSpeed => _oEcgTrioSpeed ??= new("lights.ecgtrio.speed", "速度", OptKind.Range, "1", 0.5, 2, .1, "倍", Group: "时间");
    static EffectOpt OEcgTrioLove => _oEcgTrioLove ??= new("lights.ecgtrio.love", "LOVE 字色", OptKind.Choice, "0", 0, 1, .05, "", new[] { "粉青交替(原版)", "全青", "全粉" }, default, new[] { "原视频每颗字键上灯粉、下灯青;上下双灯的键盘(GTS68 / EX60 / FUZZY 60 V2 / MAD 68 V2 Dual / MAD 75 Dual / MAD LIGHT 60 Quattro)照原样分色,一键一灯的字全部粉红", "字全部青色", "字全部粉红" }, "颜色");
    static EffectOpt OEcgTrioBright => _oEcgTrioBright ??= new("lights.ecgtrio.bright", "亮度", OptKind.Range, "1", CcHaloHold, 1, .05, "", Group: "颜色");

    public bool Premul => PremulNames.Contains(Name);
    public bool Ambient { get; private init; }
    public bool Music { get; private init; }
    public RenderFn Render { get; }
    public Func<double, double, KeySlot[], Transform, byte[]>? RenderT { get; private init; }
    public DualFn? RenderDual { get; init; }

    /// <summary>静态预览帧:给设置页的键盘预览用。动态特效取几颗键刚按过的一帧,
    /// 让设置页能示意「按键亮哪儿」。</summary>
    public byte[] DemoFrame(KeySlot[] ks) {
        // An empty layout yields 384 zero bytes.
        if (ks.Length == 0) return new byte[384];
        double now = 12;
        // Picks keys at 1/3, 1/2 and 3/4 of the array. Very short layouts may pick the same key
        // more than once.
        var dk = new[] { ks[ks.Length / 3], ks[ks.Length / 2], ks[ks.Length * 3 / 4] };
        // Presses land 0.30, 0.65 and 1.00 s before now.
        var ps = dk.Select((k, i) => new Press { X = k.Cx, Y = k.Cy, T = now - 0.30 - i * 0.35 }).ToList();
        var held = new HashSet<int> { dk[0].Slot }; // 第一颗还按着
        // 非背景类先用空输入渲染一帧预热
        if (!Ambient) Render(0, Array.Empty<Press>(), new HashSet<int>(), 1, ks);
        byte[] frame = Render(now, ps, held, 1, ks);
        double score = Mir(frame);
        if (score < 18) {
            // 太暗就每隔 1/12 秒往后再取几帧(全黑时多取),留最亮的一帧
            int FINE = 24, COARSE = 72;
            // Samples 24 frames (2 s) ahead, or 72 (6 s) when the first frame is fully black. Only
            // a strictly brighter frame replaces the kept one.
            for (int i = 1, n = score == 0 ? COARSE : FINE; i <= n; i++) {
                byte[] c = Render(now + i / 12.0, ps, held, 1, ks); double s = Mir(c);
                if (s > score) { frame = c; score = s; }
            }
        }
        return frame;
    }

    static byte[] Pack(KeySlot[] L, Func<KeySlot, RGB> f) => KeyMap.Pack(L, f);
    static double Dist(KeySlot k, Press p) => Math.Sqrt(Math.Pow(k.Cx - p.X, 2) + Math.Pow(k.Cy - p.Y, 2));
    static double Hypot(double a, double b) => Math.Sqrt(a * a + b * b);
    static RGB Mx(RGB a, RGB b) => RGB.Max(a, b);
    /// <summary>
    /// Brightness-weighted blend. Each input's weight is its max channel to the 4th power, e.g. 1
    /// and 0.5 give p = 0.0625/1.0625 ≈ 0.06.
    /// </summary>
    static RGB MixKeep(RGB a, RGB b) {
        double am = Math.Max(a.R,Math.Max(a.G,a.B)), bm = Math.Max(b.R,Math.Max(b.G,b.B));
        // A black input returns the other one unchanged, which also avoids dividing by a zero max.
        if (bm<=1e-9) return a; if (am<=1e-9) return b;
        double ac = (am-Math.Min(a.R,Math.Min(a.G,a.B)))/am, bc = (bm-Math.Min(b.R,Math.Min(b.G,b.B)))/bm;
        double wa = Math.Pow(am,4), wb = Math.Pow(bm,4), p = wb/(wa+wb), level = Math.Max(am,bm);
        double hr = a.R/am*(1-p)+b.R/bm*p, hg = a.G/am*(1-p)+b.G/bm*p, hb = a.B/am*(1-p)+b.B/bm*p;
        double hm = Math.Max(hr,Math.Max(hg,hb)), hc = (hm-Math.Min(hr,Math.Min(hg,hb)))/hm, chroma = Math.Max(ac,bc);
        // If the blended hue comes out grey (e.g. opposite hues cancel), return grey at full level
        // when both were grey, or else the brighter input.
        if (hc<1e-6) return chroma<1e-6 ? new(level,level,level) : (am>=bm ? a : b);
        // Rescale the blended hue so its chroma equals the larger input chroma and its max channel
        // equals the larger brightness.
        double k = chroma/hc; return new((hm-(hm-hr)*k)/hm*level,(hm-(hm-hg)*k)/hm*level,(hm-(hm-hb)*k)/hm*level);
    }

    static double Rd(double x) => Math.Round(x, MidpointRounding.AwayFromZero);

    /// <summary>特效的底色是否偏暗:不按任何键,在 K99 布局上取 24 个时间样本渲染,
    /// 暗像素(最亮通道低于 20)占比超过 5% 即算偏暗;音乐特效一律算偏暗。结果按名字缓存。</summary>
    public static bool DimBase(ReactiveEffect? r) {
        if (r == null) return false;
        if (r.Music) return true;
        KeySlot[]? ks = KeyMap.K99;
        // 缓存读写上锁,可能有多个线程同时调用
        lock (dimLock) { if (dimCache.TryGetValue(r.Name, out var cached)) return cached; }
        int dark = 0, total = 0; var noPresses = Array.Empty<Press>(); var noHeld = new HashSet<int>();
        for (int sample = 0; sample < 24; sample++) {
            byte[] f = r.Render(1000 + sample * 0.5, noPresses, noHeld, 1, ks);
            // Slots outside the frame are skipped and excluded from the total.
            foreach (var k in ks) if (k.Slot * 3 + 2 < f.Length && k.Slot >= 0) { total++; if (Math.Max(f[k.Slot * 3], Math.Max(f[k.Slot * 3 + 1], f[k.Slot * 3 + 2])) < 20) dark++; }
        }
        // If no key was counted, the effect is not dim.
        bool keyBased = total > 0 && (double)dark / total > .05;
        lock (dimLock) { dimCache[r.Name] = keyBased; }
        return keyBased;
    }

    static double Halo(KeySlot k, Press p, double age) { // 涟漪用的环形亮带
        double d = Dist(k, p), s = KeyFit.Current.Spread;
        // The ring peaks at distance 38·Spread with width 12·Spread·RippleWidth. It fades as
        // e^(−3·age), about 0.05 after 1 s.
        return Math.Exp(-Math.Pow((d - 38.0 * s) / (12.0 * s * RippleWidth), 2)) * Math.Exp(-age * 3);
    }
    static IReadOnlyList<Press> HaloPresses(IReadOnlyList<Press> ps) => OptOn(OHaloLast) ? (ps.Count > 0 ? new[] { ps.MaxBy(p => p.T) } : Array.Empty<Press>()) : ps;
    static double MaxT(IReadOnlyList<Press> ps) => ps.Count == 0 ? 0 : ps.Max(p => p.T);
    static double Hash01(double a, double b) { uint h = (uint)((long)(a * 1000) * 374761393L + (long)(b * 1000) * 668265263L); h = (h ^ h >> 13) * 1274126177u; return (h ^ h >> 16) / 4294967295.0; }
    /// <summary>打字连击:相邻按键按下间隔在 ComboGap 以内算「一串」。预览只从按键列表推算;
    /// 实时线程按线程记住当前这一串,间隔超过 ComboGap 就重新从 1 计。</summary>
    static (int Value, double TStart) Combo(IReadOnlyList<Press> ps) {
        var arr = ps.OrderBy(p => p.T).ToList();
        if (!AudioMeter.LiveThread) {
            if (arr.Count == 0) return (0, 0);
            // Counts back from the newest press while each gap is under ComboGap. For example,
            // with ComboGap 0.3, T = 0, 0.1, 0.2 gives 3.
            int n = 1; for (int i = arr.Count - 1; i > 0 && arr[i].T - arr[i - 1].T < ComboGap; i--) n++;
            return (n, arr[^1].T);
        }
        var c = comboSt.Value;
        // Only presses newer than LastT advance the run, so the same list passed again is not
        // counted twice.
        foreach (var p in arr) if (p.T > c.LastT + 1e-6) { c.N = p.T - c.LastT > ComboGap ? 1 : c.N + 1; c.LastT = p.T; }
        return (c.N, c.LastT);
    }
    static EffectOpt OHolePal => _oHolePal ??= new("lights.hole.pal", "配色", OptKind.Choice, "0", 0, 1, .05, "", new[] { "随机彩虹", MonoPalette }.Concat(HolePals).ToArray(), default, new[] { "每按一下随机一种颜色", "都用「颜色」里选的颜色" }.Concat(HolePals.Select(_ => "每按一下从这套配色里随机取一种颜色")).ToArray(), "颜色");
    static EffectOpt OHoleColor => _oHoleColor ??= new("lights.hole.color", "颜色", OptKind.Color, "#3DE0FF", 0, 1, .05, "", null, ("lights.hole.pal", "1"), null, "颜色");
    static EffectOpt OHoleRing => _oHoleRing ??= new("lights.hole.ring", "黑洞颜色", OptKind.Color, "#FFFFFF", Group: "颜色");
    static Func<double, RGB> HolePick() {
        int pal = (int)OptNum(OHolePal);
        if (pal == 1) { var one = OptColor(OHoleColor); return _ => one; }
        // An index past HolePals, or a palette with fewer than two colours, falls back to the HSV
        // rainbow.
        if (pal >= 2 && pal - 2 < HolePals.Length) {
            var cols = Array.Find(Palettes, x => x.Item1 == HolePals[pal - 2]).Item2;
            // h is spread across the palette and blended toward the next colour, wrapping last to
            // first. With 4 colours, h = 0.9 gives i = 3 and a 60% blend toward colour 0.
            if (cols != null && cols.Length >= 2) { var hx = cols.Select(ColorMath.Hex).ToArray(); return h => { double t = h * hx.Length; int i = Math.Min(hx.Length - 1, (int)t); double a = t - i; var c0 = hx[i]; var c1 = hx[(i + 1) % hx.Length]; return new(c0.R + (c1.R - c0.R) * a, c0.G + (c1.G - c0.G) * a, c0.B + (c1.B - c0.B) * a); }; }
        }
        return h => ColorMath.Hsv(h, .95, 1);
    }
    /// <summary>返回黑洞环各键相对 (cx, cy) 的极坐标,按角度排序。返回 null 表示该键盘没有可用的环,由上层回退。</summary>
    public static (double Theta, double Radius)[]? HoleRingPolar(KeySlot[] keys, string prefix, double cx, double cy) {
        if (prefix != "lights.battleye-r2.") return null; // 只有已校准的键位布局才有环
        var p = BattleyeHoleRing.Select(c => keys.FirstOrDefault(k => k.Code == c)).Where(k => k != default)
            .Select(k => (Math.Atan2(k.Cy - cy, k.Cx - cx), Hypot(k.Cx - cx, k.Cy - cy))).ToArray();
        // Fewer than three ring keys found, or a zero or non-finite radius, yields null.
        if (p.Length < 3 || p.Any(x => !double.IsFinite(x.Item2) || x.Item2 <= 0)) return null;
        return p.OrderBy(x => x.Item1).ToArray();
    }
    /// <summary>按角度在相邻两颗环键之间线性插值出半径:环本就非圆,不用外接圆。</summary>
    public static double HoleRadius((double Theta, double Radius)[] polar, double th) {
        // polar must be non-empty, since the fallback reads polar[0].
        int n = polar.Length;
        for (int i = 0; i < n; i++) {
            var a = polar[i]; var b = polar[(i + 1) % n];
            // The last segment closes the ring by lifting the first angle one turn.
            double t0 = a.Theta, t1 = i == n - 1 ? b.Theta + Tau : b.Theta;
            // Atan2 angles lie in (−π, π]. Angles before the first key are lifted one turn so they
            // land in the closing segment.
            double t = th < t0 ? th + Tau : th;
            if (t < t0 || t > t1) continue;
            double u = t1 > t0 ? (t - t0) / (t1 - t0) : 0;
            return a.Radius + (b.Radius - a.Radius) * u;
        }
        return polar[0].Radius;
    }

    /// <summary>黑洞的圆心与半径:已校准布局取环键的平均位置和到中心的平均距离;
    /// 否则用键区边框中心、高度 ×CcCoreHold 回退。</summary>
    public static (double Cx, double Cy, double R) HoleGeometry(KeySlot[] keys, string prefix) {
        var kb = KeyMap.KeyBox;
        var bounds = ((double)kb.X + kb.Width / 2f, (double)kb.Y + kb.Height / 2f, kb.Height * CcCoreHold);
        if (prefix != "lights.battleye-r2.")
            return bounds;
        var pts = BattleyeHoleRing
            .Select(c => keys.FirstOrDefault(k => k.Code == c))
            .Where(k => k != default).Select(k => (k.Cx, k.Cy)).ToArray();
        if (pts.Length < 3) return bounds;
        var cx = pts.Average(p => p.Item1);
        var cy = pts.Average(p => p.Item2);
        // The radius is the mean distance of the ring keys to their centroid.
        var r = pts.Average(p => Hypot(p.Item1 - cx, p.Item2 - cy));
        if (!double.IsFinite(cx) || !double.IsFinite(cy) || !double.IsFinite(r) || r <= 0) return bounds;
        return (cx, cy, r);
    }

    static MotionTune MotionTuneOrig => new(0.28, false);
    static MotionTune MotionTuneNew => new(0.6, true);

    static ReactiveEffect MakeStack(string name, MotionTune tune) => Gif(name, 1, (nx, _, T) => {
        // One round is 19 steps of StackPer seconds, e.g. 19 × 0.28 = 5.32 s. The hue moves 0.27
        // per round.
        double per = tune.StackPer, step = Math.Floor(T / per), round = Math.Floor(step / 19);
        double frac = ColorMath.FmodP(T / per, 1);
        int filled = (int)ColorMath.FmodP(step, 19), col = (int)Rd(nx * 17);
        RGB color = ColorMath.Hsv(round * 0.27, 1, 1);
        if (col < filled) return color;
        // The falling block slides from column 17 down to the filled edge during one step.
        double pos = 17 - (17 - filled) * frac;
        RGB c = tune.SoftEdges
            ? (filled < 18 ? color.Scale(Math.Max(0, 1 - Math.Abs(col - pos))) : new RGB(0, 0, 0))
            : (filled < 18 && col == (int)Rd(pos) ? color : new RGB(0, 0, 0));
        // During a round's first step, the previous round's colour fades out instead of cutting to
        // black.
        if (filled == 0) c = Mx(c, ColorMath.Hsv((round - 1) * 0.27, 1, 1).Scale(1 - frac));
        return c;
    });

    static ReactiveEffect MakeFauxSpectrum(string name, MotionTune tune) => Amb(name, (t, _, x, y) => {
        int band = (int)(x * 20);
        // Each of the 20 bands has its own speeds and phase. level stays within 0.25–0.95.
        double level = 0.25 + 0.4 * (0.5 + 0.5 * Math.Sin(t * (3 + ColorMath.Hash(band, 22) * 4) + ColorMath.Hash(band, 23) * 9))
            + 0.3 * (0.5 + 0.5 * Math.Sin(t * (7 + ColorMath.Hash(band, 24) * 5)));
        if (tune.SoftEdges) return ColorMath.Hsv(0.33 - (1 - y) * 0.33, 1, 1).Scale(Smooth(-0.08, 0.08, level - (1 - y)));
        // 1 − y is the height, lit below level. The hue runs from green at y = 1 to red at y = 0.
        return 1 - y < level ? ColorMath.Hsv(0.33 - (1 - y) * 0.33, 1, 1) : new RGB(0, 0, 0);
    });

    static ReactiveEffect MakeCodeRain(string name, MotionTune tune) => Amb(name, (t, _, x, y) => {
        int col = (int)(x * 22);
        // Each of the 22 columns cycles its drop over 1.8 units, offset by −0.3. head is the
        // distance behind the drop's front.
        double head = ColorMath.FmodP(t * (0.5 + ColorMath.Hash(col, 3) * 0.6) + ColorMath.Hash(col, 4) * 7, 1.8) - 0.3 - y;
        if (tune.SoftEdges) {
            double tail = Math.Exp(-Math.Max(0, head) * 5);
            return RGB.Lerp(new RGB(0, tail, tail * 0.15), new RGB(0.75, 1, 0.75), 1 - Smooth(0.04, 0.12, head)).Scale(Smooth(-0.07, 0.03, head));
        }
        if (head < 0) return new RGB(0, 0, 0);
        double fade = Math.Exp(-head * 5);
        return head < 0.08 ? new RGB(0.75, 1, 0.75) : new RGB(0, fade, fade * 0.15);
    });
}
