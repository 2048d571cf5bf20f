using System.Runtime.CompilerServices;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    // ====== Raindrop：内部环境 / 时间 / 雨量 / 倾斜 + 颜色 ======
    static EffectOpt ORaindropSlant => _oRaindropSlant ??= new("lights.raindrop.slant", "倾斜", OptKind.Range, "0.35", -1.0, 1.0, 0.05, "", null, null, null, "雨");
    static EffectOpt ORaindropSpeed => _oRaindropSpeed ??= new("lights.raindrop.speed", "速度", OptKind.Range, "1", 0.3, 2.0, 0.1, "倍", null, null, null, "时间");
    static EffectOpt ORaindropDens => _oRaindropDens ??= new("lights.raindrop.dens", "密度", OptKind.Range, "1", 0.3, 2.0, 0.1, "倍", null, null, null, "雨");
    static EffectOpt ORaindropSize => _oRaindropSize ??= new("lights.raindrop.size", "雨点大小", OptKind.Range, "1", 0.6, 1.5, 0.1, "倍", null, null, null, "雨");
    static EffectOpt[] ORaindropCModes => _oRaindropCModes ??= FxCModeOpts("lights.raindrop", "#64FF64", "#7A5CFF");
    /// <summary>
    /// Index 0 is the mode choice and index 1 the colour, following the order FxCModeOpts uses.
    /// </summary>
    static EffectOpt ORaindropCMode => _oRaindropCMode ??= ORaindropCModes[0];
    static EffectOpt ORaindropColor => _oRaindropColor ??= ORaindropCModes[1];

    static EffectOpt[] RaindropOpts => [ORaindropSpeed, ORaindropDens, ORaindropSize, ORaindropSlant, .. ORaindropCModes];

    static IEnumerable<ReactiveEffect> RaindropAll()
    {
        // Both variants read the same option keys, so a setting changed for one also applies to
        // the other.
        foreach (var (name, tune) in new (string Name, RaindropFx.Tune Tune)[] { ("大雨点", RaindropFx.TuneNew), ("大雨点·原版", RaindropFx.TuneOrig) })
            yield return TrendAmb(name, 1e6, (t, lay, U, V, _, o) =>
            {
                var b = lay.K.g;
                var c = OptColor(ORaindropColor);
                var opt = new RaindropFx.Opt
                {
                    dens = ClampOptB(ORaindropDens), size = ClampOptB(ORaindropSize), slant = ClampOptB(ORaindropSlant),
                    mono = OptNum(ORaindropCMode) != 1, col = (c.R, c.G, c.B), cm = FxCModeOf(ORaindropCModes), tune = tune,
                };
                var px = RaindropFx.Px(t * ClampOptB(ORaindropSpeed), new RaindropFx.Geo(b.x0, b.x1, b.y0, b.y1, b.W, b.H), opt);
                for (int k = 0; k < o.Length; k++) { var (r, g, x) = px(U[k], V[k]); o[k] = TrendFx.Clamp01(new RGB(r, g, x)); }
            });
    }

    // ====== Rainfall：速度 / 时间 / 密度 / 拖尾长度 + 颜色（逐雨滴随机色） ======
    static EffectOpt ORainfallSpeed => _oRainfallSpeed ??= new("lights.rainfall.speed", "速度", OptKind.Range, "1", 0.3, 2.5, 0.1, "倍", null, null, null, "时间");
    static EffectOpt ORainfallDens => _oRainfallDens ??= new("lights.rainfall.dens", "密度", OptKind.Range, "1", 0.4, 2.0, 0.1, "倍", null, null, null, "雨");
    static EffectOpt ORainfallTrail => _oRainfallTrail ??= new("lights.rainfall.trail", "拖尾长度", OptKind.Range, "1", 0.5, 2.0, 0.1, "倍", null, null, null, "雨");
    static EffectOpt[] ORainfallCModes => _oRainfallCModes ??= RainfallCModes();
    static EffectOpt[] RainfallCModes()
    {
        var a = FxCModeOpts("lights.rainfall", "#38C8FF", "#FF5C9E");
        // Cloned so that changing entry 1 does not change the shared FxCMode.Hints used by every
        // other effect's cmode option.
        var hints = (string[])FxCMode.Hints.Clone();
        hints[1] = "每颗雨滴各取一种精选的霓虹色";
        // Makes mode 1 (rainbow) the default here, so each drop gets its own colour unless the
        // user changes it.
        a[0] = a[0] with
        {
            Def = "1",
            Hints = hints,
        };
        return a;
    }
    static EffectOpt[] RainfallOpts => [ORainfallSpeed, ORainfallDens, ORainfallTrail, .. ORainfallCModes];

    static IEnumerable<ReactiveEffect> RainfallAll()
    {
        yield return TrendAmb("落雨", 1e6, (t, lay, U, V, _, o) =>
        {
            var b = lay.K.g;
            var c = OptColor(ORainfallCModes[1]);
            var opt = new RainfallFx.Opt
            {
                dens = ClampOptC(ORainfallDens), trail = ClampOptC(ORainfallTrail),
                mono = OptNum(ORainfallCModes[0]) != 1, col = (c.R, c.G, c.B), cm = FxCModeOf(ORainfallCModes),
            };
            var px = RainfallFx.Px(t * ClampOptC(ORainfallSpeed), new RainfallFx.Geo(b.x0, b.x1, b.y0, b.y1, b.W, b.H), opt);
            for (int k = 0; k < o.Length; k++) { var (r, g, x) = px(U[k], V[k]); o[k] = TrendFx.Clamp01(new RGB(r, g, x)); }
        });

        yield return TrendAmb("雨幕", 1e6, (t, lay, U, V, _, o) =>
        {
            var b = lay.K.g;
            // 默认逐道随机、整体色调变化（彩虹型）；单色柔和选项取 cmode[1] 的颜色
            var c = OptColor(ORainCurtainCModes[1]);
            var opt = new RainCurtainFx.Opt
            {
                dens = ClampOptC(ORainCurtainDens), trail = ClampOptC(ORainCurtainTrail),
                mono = OptNum(ORainCurtainCModes[0]) != 1, col = (c.R, c.G, c.B), cm = FxCModeOf(ORainCurtainCModes),
            };
            var px = RainCurtainFx.Px(t * ClampOptC(ORainCurtainSpeed), new RainfallFx.Geo(b.x0, b.x1, b.y0, b.y1, b.W, b.H), opt);
            for (int k = 0; k < o.Length; k++) { var (r, g, x) = px(U[k], V[k]); o[k] = TrendFx.Clamp01(new RGB(r, g, x)); }
        });
    }

    // ====== RainCurtain：速度 / 时间 / 密度 / 拖尾长度 + 颜色（逐道随机色） ======
    static EffectOpt ORainCurtainSpeed => _oRainCurtainSpeed ??= new("lights.raincurtain.speed", "速度", OptKind.Range, "1", 0.3, 2.5, 0.1, "倍", null, null, null, "时间");
    static EffectOpt ORainCurtainDens => _oRainCurtainDens ??= new("lights.raincurtain.dens", "密度", OptKind.Range, "1", 0.4, 2.0, 0.1, "倍", null, null, null, "雨");
    static EffectOpt ORainCurtainTrail => _oRainCurtainTrail ??= new("lights.raincurtain.trail", "拖尾长度", OptKind.Range, "1", 0.3, 2.0, 0.1, "倍", null, null, null, "雨");
    static EffectOpt[] ORainCurtainCModes => _oRainCurtainCModes ??= RainCurtainCModes();
    static EffectOpt[] RainCurtainCModes()
    {
        var a = FxCModeOpts("lights.raincurtain", "#C77DFF", "#5CE1FF");
        var hints = (string[])FxCMode.Hints.Clone();
        hints[1] = "每道雨各取一种柔和的颜色，整体色调慢慢变";
        a[0] = a[0] with
        {
            Def = "1",
            Hints = hints,
        };
        return a;
    }
    static EffectOpt[] RainCurtainOpts => [ORainCurtainSpeed, ORainCurtainDens, ORainCurtainTrail, .. ORainCurtainCModes];

    // ====== 颜色模式（各动态/静态效果的「颜色」下拉，同键共享）======
    // 0=颜色 1=彩虹 2=色调 3=双色 4=色组。

    /// 一套「颜色 / 模式 / 第二色 / 色调 / 色组」下拉；color 为颜色模式下的默认色。
    static EffectOpt[] FxCModeOpts(string key, string color, string color2) =>
    [
        new EffectOpt(key + ".cmode", "颜色模式", OptKind.Choice, "0", 0, 1, 0.05, "", FxCMode.Names, null, FxCMode.Hints, "颜色"),
        new EffectOpt(key + ".color", "颜色", OptKind.Color, color, 0, 1, 0.05, "", null, (key + ".cmode", "0|3"), null, "颜色"),
        new EffectOpt(key + ".color2", "第二色", OptKind.Color, color2, 0, 1, 0.05, "", null, (key + ".cmode", "3"), null, "颜色"),
        new EffectOpt(key + ".tone", "色调", OptKind.Choice, "0", 0, 1, 0.05, "", FxCMode.Tones, (key + ".cmode", "2"), null, "颜色"),
        new EffectOpt(key + ".pal", "色组", OptKind.Choice, "0", 0, 1, 0.05, "", FxCMode.Pals, (key + ".cmode", "4"), null, "颜色"),
    ];

    /// 由选项值构造 Cfg。
    static FxCMode.Cfg FxCModeOf(EffectOpt[] o)
    {
        // Clamps a stored choice to 0..n-1, and a NaN or infinite value becomes 0. With n = 5, 7.9
        // gives 4 and -2 gives 0.
        int Idx(EffectOpt f, int n) { var x = OptNum(f); return double.IsFinite(x) ? Math.Min(n - 1, Math.Max(0, (int)x)) : 0; }
        var c = new FxCMode.Cfg();
        // Reads o by position, so o must keep the layout FxCModeOpts builds: cmode, color, color2,
        // tone, pal.
        int m = Idx(o[0], FxCMode.Names.Length);
        // Modes 0 and 1 return the default Cfg. Those two cases are handled by the caller's
        // mono/col fields, where mono is true for every mode except 1.
        if (m < 2) return c;                              // 颜色：默认着色
        c.mode = m;
        if (m == 2) c.tone = Idx(o[3], FxCMode.Tones.Length);
        if (m == 3) { var q = OptColor(o[2]); c.b = (q.R, q.G, q.B); }
        if (m == 4)
        {
            var name = FxCMode.Pals[Idx(o[4], FxCMode.Pals.Length)];
            // The ?? [] turns a null Hexes into an empty colour group rather than failing later in
            // Select.
            var hx = Array.Find(Palettes, x => x.Name == name).Colors ?? [];
            c.pal = hx.Select(h => { var q = ColorMath.Hex(h); return (q.R, q.G, q.B); }).ToArray();
        }
        return c;
    }

    // ====== Rainy：各自速度 + 方向 + 颜色 ======
    static EffectOpt[] ORainySpeed => _oRainySpeed ??= RainyFx.Ids.Select(id => new EffectOpt("lights.rainy." + id + ".speed", "速度", OptKind.Range, "1", 0.3, 2.0, 0.1, "倍", null, null, null, "时间")).ToArray();
    static EffectOpt[] ORainyDir => _oRainyDir ??= RainyFx.Ids.Select(id => new EffectOpt("lights.rainy." + id + ".dir", "方向", OptKind.Choice, "0", 0, 1, 0.05, "", ["正向", "反向"], null, null, "时间")).ToArray();
    /// 颜色模式 + 颜色..色组。
    static EffectOpt[][] ORainyCModes => _oRainyCModes ??= RainyFx.Ids.Select(id => FxCModeOpts("lights.rainy." + id, "#009CFF", "#FF2E9E")).ToArray();
    static EffectOpt[] ORainyCMode => _oRainyCMode ??= ORainyCModes.Select(a => a[0]).ToArray();
    static EffectOpt[] ORainyColor => _oRainyColor ??= ORainyCModes.Select(a => a[1]).ToArray();

    // ====== 雨：控件从 RainyFx 表生成，取参直接 Px ======
    static IEnumerable<(string Name, EffectOpt[] Opts)> RainyOpts()
    {
        for (int i = 0; i < RainyFx.Names.Length; i++)
        {
            var l = new List<EffectOpt> { ORainySpeed[i] };
            // The control list is speed first, then direction, then the colour set. Each of the
            // last two appears only if the table enables it.
            if (RainyFx.HasDir[i]) l.Add(ORainyDir[i]);
            if (RainyFx.HasColor[i]) l.AddRange(ORainyCModes[i]);
            yield return (RainyFx.Names[i], l.ToArray());
        }
    }

    /// 速度（夹在范围内）+ 视效选项。
    static (double v, RainyFx.Opt opt) RainyOpt(int k)
    {
        var o = ORainySpeed[k];
        var opt = new RainyFx.Opt();
        // Choice 1 ("反向") gives -1. This value multiplies time in Px, so the animation runs
        // backwards.
        if (RainyFx.HasDir[k]) opt.dir = OptNum(ORainyDir[k]) == 1 ? -1 : 1;
        if (RainyFx.HasColor[k])
        {
            opt.mono = OptNum(ORainyCMode[k]) != 1;
            var c = OptColor(ORainyColor[k]);
            opt.col = (c.R, c.G, c.B);
            opt.cm = FxCModeOf(ORainyCModes[k]);
        }
        // Speed is clamped to the option's own range, so a stored 5 becomes 2.0.
        return (Math.Min(o.Max, Math.Max(o.Min, OptNum(o))), opt);
    }

    /// 雨的画布几何，附中心点。
    static RainyFx.Geo RainyGeo(TrendFx.G g) => new(g.x0, g.x1, g.y0, g.y1, g.W, g.H, g.cx, (g.y0 + g.y1) / 2);

    static IEnumerable<ReactiveEffect> RainyAll()
    {
        // Kinds 0..6 are time-driven. Kind 7 is the key-press effect added after the loop, so
        // RainyFx.Names and the option arrays need at least 8 entries.
        for (int kind = 0; kind < 7; kind++)
        {
            // The for loop has a single kind variable, and every lambda captures it. Without this
            // copy, all seven effects would read its final value, 7.
            int kd = kind;
            yield return TrendAmb(RainyFx.Names[kd], 1e6, (t, lay, U, V, _, o) =>
            {
                var (v, b) = RainyOpt(kd);
                var px = RainyFx.Px(kd, t * v * b.dir, RainyGeo(lay.K.g), b);
                for (int k = 0; k < o.Length; k++) { var (r, g, x) = px(U[k], V[k], (long)lay.K.I[k]); o[k] = TrendFx.Clamp01(new RGB(r, g, x)); }
            });
        }
        yield return new ReactiveEffect(RainyFx.Names[7], RainyReact) { Ambient = true };
    }

    static byte[] RainyReact(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        var o = new RGB[L.Length];
        // Returns early so an empty layout never reaches TrendLayOf.
        if (L.Length == 0) return TrendPack(L, o);
        var lay = TrendLayOf(L);
        var geo = RainyGeo(lay.K.g);
        var (v0, opt) = RainyOpt(7);
        // Speed has a floor of 0.05, so the divide on the next line never uses zero. With sp = 0,
        // v becomes 0.05 * v0.
        double v = Math.Max(0.05, sp) * v0;
        // Higher speed shortens the time a released key stays lit.
        double hold = ComboGap / v;
        // Phase restarts every 100000 units of now, which keeps the double small. The pattern
        // jumps once at each restart.
        double phase = now % 100000 * v;
        var up = new Dictionary<int, double>();
        foreach (var h in ps)
        {
            // Keys still held stay at full strength. Released presses fade from their release
            // time, or from their press time if they have no release.
            double u = held.Contains(h.Slot) ? 1.0 : RainyFx.ReactAmt(now - (h.Up ?? h.T), hold);
            // A key pressed several times keeps only its strongest amount. Amounts of 0 or less
            // are never stored.
            if (u <= (up.TryGetValue(h.Slot, out var cur) ? cur : 0)) continue;
            up[h.Slot] = u;
        }
        // Held keys are forced to 1 even if ps has no press for them.
        foreach (int k in held) up[k] = 1.0;
        for (int i = 0; i < L.Length; i++)
        {
            double u = up.TryGetValue(L[i].Slot, out double y) ? y : 0;
            var (r, g, b) = RainyFx.React(lay.K.U[i], u, phase, geo, opt);
            o[i] = new RGB(RainyFx.Clamp(r, 0, 1), RainyFx.Clamp(g, 0, 1), RainyFx.Clamp(b, 0, 1));
        }
        return TrendPack(L, o);
    }

    static Dictionary<int, RefCore.Cell> RefCells(KeySlot[] L)
    {
        // The lookup happens under the lock, but the build does not. Two threads can both build
        // for the same L, and the later AddOrUpdate replaces the earlier result.
        lock (refCells) if (refCells.TryGetValue(L, out var c)) return c;
        var fit = KeyFit.For(L);
        var built = RefCore.Cells(L, fit.Ax, fit.Bx, fit.Ay, fit.By);
        lock (refCells) refCells.AddOrUpdate(L, built);
        return built;
    }

    /// <summary>
    /// The same per-key function drives both the press render and RenderT, so both paths light keys
    /// the same way.
    /// </summary>
    static ReactiveEffect RefAmb(string name, Func<double, KeySlot, RefCore.Cell, RGB> f) =>
        new(name, (t, _, _, _, L) =>
        {
            var cell = RefCells(L);
            var o = new RGB[L.Length];
            for (int i = 0; i < L.Length; i++) o[i] = f(t, L[i], cell[L[i].Slot]);
            return TrendPack(L, o);
        })
        {
            Ambient = true,
            RenderT = (t, _, L, _) =>
            {
                var cell = RefCells(L);
                var o = new RGB[L.Length];
                for (int i = 0; i < L.Length; i++) o[i] = f(t, L[i], cell[L[i].Slot]);
                return TrendPack(L, o);
            },
        };

    /// <summary>
    /// Takes 4 evenly spaced entries at index i*len/4. Six hexes give indices 0,1,3,4; two hexes
    /// give 0,0,1,1. At least one hex is required.
    /// </summary>
    static RGB[] Four(string[] hexes) => Enumerable.Range(0, 4)
        .Select(i => ColorMath.Hex(hexes[i * hexes.Length / 4])).ToArray();

    static IEnumerable<ReactiveEffect> RefAll()
    {
        // 四色流纹：原版 / 柔和 + 各色组
        yield return RefAmb("四色流纹·原版", (t, _, c) => RefCore.Stripes(RefCore.StripeRef, t, c.C, c.R, true, 0.6863));
        yield return RefAmb("四色流纹·柔和", (t, _, c) => RefCore.Stripes(RefCore.StripeRef, t, c.C, c.R, false, 1.0));
        foreach (var (n, hx) in Palettes)
        {
            var cs = Four(hx);
            yield return RefAmb("四色流纹·" + n, (t, _, c) => RefCore.Stripes(cs, t, c.C, c.R, false, 1.0));
        }
        // 四色流纹：RefCore 的色组
        foreach (var (n, hx) in RefCore.StripeSets)
        {
            var cs = hx.Select(ColorMath.Hex).ToArray();
            yield return RefAmb("四色流纹·" + n, (t, _, c) => RefCore.Stripes(cs, t, c.C, c.R, false, 1.0));
        }
        // 日落光带
        yield return RefAmb("日落光带·原版", (t, _, c) => RefCore.Sunset(t, c.C, c.R, 0.6863));
        yield return RefAmb("日落光带·平滑", (t, _, c) => RefCore.Sunset(t, c.C, c.R, 1.0));
        // 火焰跳动
        foreach (var (n, st) in RefCore.FireSets)
            yield return RefAmb("火焰跳动·" + n, (t, k, c) => RefCore.Fire(st, t, c.Nx, c.Ny, k.Slot));
    }

    public bool Screen { get; private init; }

    public static string[] ScreenNames => ["屏幕跟随", "屏幕色带", "区域主色", "莫奈配色"];
}
