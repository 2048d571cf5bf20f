namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    // === 热力系列：共用 HotFx 状态机 ===
    private static (double sp, HotFx.Opt o) HotOpt(int kind)
    {
        // Num clamps an option into its own Min..Max range, and On maps a toggle to 1 or 0 so it
        // can fill a numeric slot of HotFx.Opt.
        double Num(EffectOpt o) => Math.Min(o.Max, Math.Max(o.Min, OptNum(o)));
        double On(EffectOpt o) => OptOn(o) ? 1 : 0;
        // Kinds 0–3 take their speed from an option and put 1 in the first Opt field. The last
        // kind has a fixed speed of 1 and fills all three fields from options. Kind 2 puts its
        // toggle second and its number third.
        return kind switch
        {
            0 => (Num(OHotStaffSpeed), new(1, Num(OHotStaffGain), On(OHotStaffEyes))),
            1 => (Num(OHotWheelSpeed), new(1, Num(OHotWheelFire), On(OHotWheelRings))),
            2 => (Num(OHotTacSpeed), new(1, On(OHotTacCount), Num(OHotTacEvery))),
            3 => (Num(OHotGachaSpeed), new(1, Num(OHotGachaSize), On(OHotGachaReact))),
            _ => (1, new(Num(OHotWorkKeys), Num(OHotWorkScreen), On(OHotWorkFall))),
        };
    }
    private static HotLay HotLayOf(KeySlot[] L)
    {
        double sig = TrendSig(L);
        // A cached layout is reused only while both its signature and its key count still match;
        // otherwise the board is rebuilt.
        if (hotLays.TryGetValue(L, out var lay) && lay.Sig == sig && lay.N == L.Length) return lay;
        var ws = L.Select(k => (double)k.Rect.Width).OrderBy(v => v).ToArray();
        // The unit is the median key width times 1.03, never below 1, or 32 when there are no
        // keys. For example, a median width of 40 gives 41.2, so a 40-wide key becomes about 0.97
        // units.
        double unit = Math.Max(1, (ws.Length == 0 ? 32 : ws[ws.Length / 2]) * 1.03);
        var keys = L.Select(k => new HotFx.Key(k.Cx / unit, k.Cy / unit,
                                               k.Rect.Width / unit, k.Rect.Height / unit, -1)).ToArray();
        var slotIdx = new Dictionary<int, int>();
        // TryAdd keeps the first index when a slot appears more than once.
        for (int i = 0; i < L.Length; i++) slotIdx.TryAdd(L[i].Slot, i);
        lay = new HotLay { Sig = sig, N = L.Length, B = new HotFx.Board(keys), SlotIdx = slotIdx };
        hotLays.AddOrUpdate(L, lay);
        return lay;
    }
    /// <summary>风火轮的几何板：坐标取自着色盘的布局，不随按键。</summary>
    private static HotFx.Board HotGeoOf(TrendLay lay)
    {
        if (hotGeo.TryGetValue(lay, out var b)) return b;
        var ks = new HotFx.Key[lay.N];
        for (int i = 0; i < lay.N; i++) ks[i] = new(lay.K.U[i], lay.K.V[i], lay.KW[i], lay.KH[i], 0);
        b = new HotFx.Board(ks);
        hotGeo.AddOrUpdate(lay, b);
        return b;
    }
    private static byte[] HotRender(int kind, double now, IReadOnlyList<Press> ps, double sp, KeySlot[] L)
    {
        // There are 128 slots of 3 bytes each; an empty layout returns all black.
        var rgb = new byte[128 * 3];
        if (L.Length == 0) return rgb;
        var lay = HotLayOf(L);
        var B = lay.B;
        var (hsp, o) = HotOpt(kind);
        // The floor of 0.05 keeps a zero or negative speed from freezing or reversing the state.
        sp = Math.Max(0.05, sp) * hsp;
        var runs = hotRuns ??= new();
        var board = Fx3Board();
        bool live = board != null && now > 1e8;
        double sel = Fx3SelOf(board);
        string nm = HotFx.Names[kind];
        // The state restarts when there is no run yet, the layout or selection changed, time moved
        // back by more than 0.5 s, or, when not live, more than 2 s passed.
        if (!runs.TryGetValue(nm, out var R) || !ReferenceEquals(R.Lay, lay) || R.Sel != sel
            || now < R.Last - .5 || (!live && Math.Abs(now - R.Last) > 2))
        {
            // When live, LastPress starts at now or the newest press, so presses already in ps are
            // not replayed into a fresh state. Otherwise it starts one second back, so presses
            // from the last second are applied.
            double lp = live ? now : now - 1;
            if (live) foreach (var p in ps) lp = Math.Max(lp, p.T);
            R = new HotRunSt { St = new HotFx.State(HotFx.Fm(now % 1e5 * sp, 1e5)), Lay = lay,
                               Sel = sel, Last = now, LastPress = lp };
            runs[nm] = R;
        }
        // A stalled frame advances at most DiagHold when live, or 1 s otherwise.
        double dt = HotFx.Clamp(now - R.Last, 0, live ? DiagHold : 1);
        double t0 = now - dt;
        R.Last = now;
        // 按确认时刻（m.T）依次推进；同一批内的 t0 / t1 连续累加
        double t1 = 0;
        R.News.Clear();
        // Only presses newer than LastPress are taken, and they are sorted by time, so each press
        // is applied once and in order even if ps is unordered.
        foreach (var p in ps) if (p.T > R.LastPress) R.News.Add(p);
        R.News.Sort(ByT);
        foreach (var m in R.News)
        {
            // LastPress advances even for slots missing from the layout, so those presses are not
            // retried.
            R.LastPress = Math.Max(R.LastPress, m.T);
            if (!lay.SlotIdx.TryGetValue(m.Slot, out int i)) continue;
            // The state steps forward to each press, takes the press, then picks up from there.
            // With dt = 0.1 and presses at 0.03 and 0.07 into the frame, it advances 0.03, press,
            // 0.04, press, and then the final 0.03 below. All steps are scaled by sp.
            double at = HotFx.Clamp(m.T - t0, 0, dt);
            HotFx.Advance(R.St, B, kind, (at - t1) * sp, o);
            t1 = at;
            HotFx.Press(R.St, B, kind, i, o);
        }
        HotFx.Advance(R.St, B, kind, (dt - t1) * sp, o);
        var cols = HotFx.Frame(kind, R.St, B, o);
        // cols follows layout order. The uint cast skips both negative slots and slots of 128 or
        // more.
        for (int n = 0; n < L.Length && n < cols.Length; n++)
        {
            int slot = L[n].Slot;
            if ((uint)slot >= 128) continue;
            var (r, gg, b) = cols[n];
            rgb[slot * 3] = ToByte(r); rgb[slot * 3 + 1] = ToByte(gg); rgb[slot * 3 + 2] = ToByte(b);
        }
        return rgb;
    }
    private static IEnumerable<ReactiveEffect> HotAll()
    {
        for (int kind = 0; kind < 5; kind++)
        {
            // This kind is drawn from the shading layout's geometry and ignores key presses.
            if (kind == 1) // 风火轮走着色盘（TrendAmb）
                { yield return TrendAmb("风火轮", 1e6, (t, lay, U, V, _, o) =>
                    {
                        var (hsp, op) = HotOpt(1);
                        var ws = HotFx.WheelPx(t * hsp, HotGeoOf(lay), op);
                        for (int i = 0; i < o.Length; i++)
                        {
                            var (r, gg, b) = ws(U[i], V[i]);
                            o[i] = TrendFx.Clamp01(new RGB(r, gg, b));
                        }
                    }); }
            else { int c = kind; yield return new ReactiveEffect(HotFx.Names[c],
                (now, ps, held, sp, L) => HotRender(c, now, ps, sp, L)) { Ambient = true }; }
        }
    }

    // === IPI 系列：按键中心归一化后交给 IpiCore ===
    private static IpiCore.Pts IpiPts(KeySlot[] L, Transform tr)
    {
        if (L.Length == 0) return new(Array.Empty<double>(), Array.Empty<double>(), 0);
        double lx = L.Min(k => k.Cx), hx = L.Max(k => k.Cx), ty = L.Min(k => k.Cy), by = L.Max(k => k.Cy);
        // Both axes divide by the half-width so the aspect ratio is kept. For example, keys
        // spanning x 0..200 and y 0..60 map x to -1..1 and y to -0.3..0.3, and the third value is
        // 0.3. The 1e-6 floor avoids dividing by zero when all keys share one x.
        double cx = (lx + hx) / 2, cy = (ty + by) / 2, hw = Math.Max(1e-6, (hx - lx) / 2);
        double fx = tr.FlipH ? -1 : 1, fy = tr.FlipV ? -1 : 1;
        return new(L.Select(k => (k.Cx - cx) / hw * fx).ToArray(),
                   L.Select(k => (k.Cy - cy) / hw * fy).ToArray(), (by - ty) / 2 / hw);
    }
    private static byte[] IpiPack(KeySlot[] L, RGB[] o)
    {
        // Colours are placed by slot, then read back per key; keys with a negative slot render
        // black.
        var bySlot = new RGB[L.Length == 0 ? 1 : L.Max(k => k.Slot) + 1];
        for (int i = 0; i < L.Length && i < o.Length; i++) if (L[i].Slot >= 0) bySlot[L[i].Slot] = o[i];
        return Pack(L, k => k.Slot >= 0 ? bySlot[k.Slot] : RGB.Black);
    }
    private static ReactiveEffect IpiAmbFx(string name, Func<double, IpiCore.Pts, RGB[]> f)
    {
        var r = new IpiRenderer { f = f };
        return new(name, r.Render) { Ambient = true, RenderT = r.RenderT };
    }
    private static ReactiveEffect IpiMusFx(string name, Func<Music, (double, int)[], IpiCore.Pts, RGB[]> f)
    {
        var r = new IpiMusicRenderer { f = f };
        return new(name, r.Render) { Ambient = true, Music = true, RenderT = r.RenderT };
    }
    private static ReactiveEffect IpiAmb(string name, Func<double, KeySlot, double, double, RGB> f)
    {
        var r = new UvRenderer { f = f };
        return new(name, r.Render) { Ambient = true, RenderT = r.RenderT };
    }
    private static IEnumerable<ReactiveEffect> IpiAll()
    {
        yield return IpiAmbFx("侧向扫动", IpiCore.Sweep);
        yield return IpiAmbFx("硫火余烬", IpiCore.Embers);
        yield return IpiMusFx("狂欢派对", (_, b, p) => IpiCore.Party(b, p));
        yield return IpiMusFx("幻彩回廊", (m, b, p) => IpiCore.Prism(m.Bands, b, p));
        yield return IpiAmb("繁星点点", (t, k, _, _) => IpiCore.Starry(t, k.Slot));
        yield return IpiAmb("极光涟漪", (t, k, px, py) => IpiCore.AuroraRipple(t, k.Slot, px, py, RippleWidth));
    }
    private static ReactiveEffect JwAmb(string name, Func<double, KeySlot, double, double, RGB> f)
    {
        var r = new UvAltRenderer { f = f };
        return new(name, r.Render) { Ambient = true, RenderT = r.RenderT };
    }
    /// <summary>六个环境模式——不随输入</summary>
    private static IEnumerable<ReactiveEffect> JiangwanAll()
    {
        yield return JwAmb("潮起潮落", (t, _, x, y) => JiangwanCore.Tide(t, x, y));
        yield return JwAmb("移动窗格", (t, _, x, y) => JiangwanCore.Panes(t, x, y));
        yield return JwAmb("正弦曲线", (t, _, x, y) => JiangwanCore.Sine(t, x, y));
        yield return JwAmb("斑斓镶嵌", (t, k, _, _) => JiangwanCore.Mosaic(t, k.Slot));
        yield return JwAmb("百花争艳", (t, _, x, y) => JiangwanCore.Flowers(t, x, y));
        yield return JwAmb("移形换影", (t, _, x, y) => JiangwanCore.Phantom(t, x, y));
    }
    static ReactiveEffect K99Det(string name, int period, Action<long, byte[]> at)
    {
        var buf = new ThreadLocal<byte[]>(() => new byte[336]);
        double stepSec = 0.00375 * period;
        // The frame number follows the scaled time, so these animations also run backwards.
        byte[] Frame(double t, KeySlot[] L, Transform tr) { at((long)Math.Floor(t / stepSec), buf.Value); return K99Run.Emit(buf.Value, L, tr.FlipH, tr.FlipV); }
        return new ReactiveEffect(name, (now, ps, held, sp, L) => Frame(now % 100000 * sp, L, default))
            { Ambient = true, RenderT = (r, sp, L, tr) => Frame(r % 100000 * sp * (tr.Reverse ? -1 : 1), L, tr) };
    }

    static ReactiveEffect K99Sim(string name, int period, Func<K99Fx.Sim> make)
    {
        var run = new ThreadLocal<K99Run.Runner>(() => new K99Run.Runner(period, make));
        // A simulation only steps forward, so Reverse does not apply to it.
        return new ReactiveEffect(name, (now, ps, held, sp, L) => K99Run.Emit(run.Value.At(now % 100000 * sp), L, false, false))
            { Ambient = true, RenderT = (r, sp, L, tr) => K99Run.Emit(run.Value.At(r % 100000 * sp), L, tr.FlipH, tr.FlipV) };
    }

    static ReactiveEffect K99Keys(string name, int period, Func<K99Fx.Sim> make)
    {
        var run = new ThreadLocal<K99Run.KeyRunner>(() => new K99Run.KeyRunner(period, make));
        return new ReactiveEffect(name, (now, ps, held, sp, L) => K99Run.Emit(run.Value.At(now, sp, ps, held, p => K99Run.PressSlot(L, p)), L, false, false));
    }

    static IEnumerable<ReactiveEffect> K99AmbAll()
    {
        yield return K99Det("迪斯科", K99Fx.PDisco, K99Fx.DiscoAt);
        yield return K99Det("底部升降", K99Fx.PBottom, K99Fx.BottomAt);
        yield return K99Sim("往复回弹", K99Fx.PBounce, () => new K99Fx.Bounce());
        yield return K99Sim("三角回弹", K99Fx.PTri, () => new K99Fx.TriBounce());
        yield return K99Det("中心回旋", K99Fx.PSpiral, K99Fx.SpiralAt);
        yield return K99Sim("激光雨", K99Fx.PRain, () => new K99Fx.Rain());
        yield return K99Sim("光点闪烁", K99Fx.PDots, () => new K99Fx.Dots());
        yield return K99Det("星光闪烁", K99Fx.PStar, K99Fx.StarAt);
        yield return K99Sim("烟花绽放", K99Fx.PFirework, () => new K99Fx.Firework());
        yield return K99Sim("斜向流光", K99Fx.PDiag, () => new K99Fx.Diag());
    }

    static ReactiveEffect K99RippleConst() => K99Keys("常亮涟漪", K99Fx.PRipple, () => new K99Fx.RippleConst());
    static ReactiveEffect K99KeyFirework() => K99Keys("按键烟花", K99Fx.PKeyFirework, () => new K99Fx.KeyFirework());
    static ReactiveEffect K99KeyBeam() => K99Keys("按键光柱", K99Fx.PBeam, () => new K99Fx.Beam());

    // === 键盘时钟 ================

    /// <summary>时钟设计的可调项</summary>
    internal static EffectOpt[] ClockOpts => new[] { OClockStyle, OClockInterval, OClockBase, OClockSeconds };

    /// <summary>时钟设置：风格 / 间隔 / 底光 / 秒随时钟项</summary>
    internal static KeyboardClock.Settings ClockSettings()
        => new()
        {
            Style = (int)OptNum(OClockStyle),
            Interval = Math.Clamp(OptNum(OClockInterval), 2, 8),
            Base = Math.Clamp(OptNum(OClockBase) / 100, 0, CcFlashWhite),
            Seconds = OptOn(OClockSeconds),
        };

    // === 按键唤醒 ===
    private static EffectOpt OKeyGlowColor => _oKeyGlowColor ??= new("lights.keyglow.color", "光的颜色", OptKind.Color, "#5FE6FF",
        0, 1, 0.05, "", null, null, null, "颜色", null, null);
    private static EffectOpt OKeyGlowHold => _oKeyGlowHold ??= new("lights.keyglow.hold", "停手后常亮", OptKind.Range, "0.5",
        0, OrbitPeriod, DiagHold, "秒", null, null, null, "时间", null, null);
    /// <summary>按下后的亮度：hold 加上随距离推迟的时间内保持全亮，之后在 KgFade 内余弦淡出。</summary>
    private static double KeyGlowLife(double age, double dn, double hold = .5)
    {
        // dn is clamped to 0..1, so a key stays fully lit for between hold and hold + KgRetreat.
        // The cosine then falls from 1 to 0 over KgFade and is 0.5 halfway through.
        double start = hold + KgRetreat * Math.Min(1, Math.Max(0, dn));
        if (age < start) return 1;
        double f = (age - start) / KgFade;
        return f >= 1 ? 0 : .5 + .5 * Math.Cos(Math.PI * f);
    }
    private static EffectOpt OKgRainbowColors => _oKgRainbowColors ??= new("lights.keyglowRainbow.colors", "配色", OptKind.ColorList, KgRainbowDefault,
        2, 8, 0.05, "", null, null, null, "颜色",
        new (string, string)[]
        {
            ("彩虹", KgRainbowDefault),
            ("冰霓虹", "#1EE6FF,#3264FF,#8A2EFF,#F23CE0"),
            ("日落", "#FFB347,#FF5E3A,#FF2D95,#8A2EFF"),
            ("极光", AuroraDefault),
            ("樱花", "#FFD1E8,#FF7AB8,#FF3D8B"),
        }, "1.1.6");
    private static EffectOpt OKgRainbowHold => _oKgRainbowHold ??= new("lights.keyglowRainbow.lag", "停手后常亮", OptKind.Range, "1.05",
        CcHaloHold, 3.5, 0.05, "秒", null, null, null, "时间", null, "1.1.6");
    private static ReactiveEffect KeyGlow() => KeyGlowFx("打字唤醒", false);
    private static ReactiveEffect KeyGlowRainbow()
    {
        return new("彩虹唤醒", (now, ps, held, sp, L) =>
        {
            if (ps.Count == 0 || L.Length == 0) return Pack(L, _ => RGB.Black);
            // The front moves at 0.95 board widths per second times sp, with a soft edge of 7% of
            // the width.
            double x0 = L.Min(k => k.Rect.Left), W = Math.Max(1, L.Max(k => k.Rect.Right) - x0), v = .95 * W * sp, edge = .07 * W;
            double lag = Math.Min(3.5, Math.Max(CcHaloHold, OptNum(OKgRainbowHold)));
            var st = OptStops(OKgRainbowColors) ?? HsvStops(KgRainbowDefault.Split(','));   // null: the default colours
            var src = new List<(double x, double y, double te, int slot)>();
            // Future presses are ignored. A press stays active for lag + 2.2/sp seconds, so lower
            // speeds keep it longer.
            foreach (var p in ps) { double d = now - p.T; if (d >= 0 && d < lag + 2.2 / sp) src.Add((p.X, p.Y, d, p.Slot)); }
            if (src.Count == 0) return Pack(L, _ => RGB.Black);
            return Pack(L, k =>
            {
                double t = TEdge(src, k.Cx, k.Cy, edge, v);
                if (t < 0) return RGB.Black;
                RGB hue = HGrad(st, RainbowSpin * (k.Cx - x0) / W + now * RainbowDrift);
                // With dn = 0, every key holds for the same lag regardless of distance.
                return hue.Scale(KeyGlowLife(t, 0, lag));
            });
        });
    }
    /// <summary>按键唤醒：光环从按下点向外扩散，停手后常亮 hold 秒再淡出</summary>
    private static ReactiveEffect KeyGlowFx(string name, bool rainbow)
        => new(name, (now, ps, held, sp, L) =>
        {
            if (ps.Count == 0 || L.Length == 0) return Pack(L, _ => RGB.Black);
            var glow = OptColor(OKeyGlowColor);
            double hold = Math.Min(OrbitPeriod, Math.Max(0, OptNum(OKeyGlowHold)));
            double x0 = L.Min(k => k.Rect.Left), W = Math.Max(1, L.Max(k => k.Rect.Right) - x0);
            double edge = .16 * W, near = .11 * W, cx = (x0 + L.Max(k => k.Rect.Right)) / 2, cy = (L.Min(k => k.Rect.Top) + L.Max(k => k.Rect.Bottom)) / 2;
            double hw = W / 2, hh = Math.Max(1, (L.Max(k => k.Rect.Bottom) - L.Min(k => k.Rect.Top)) / 2);
            var src = new List<(double x, double y, double te, double speed, double age, int slot)>();
            foreach (var p in ps)
            {
                double age = now - p.T;
                // A press is dropped once older than hold + KgRetreat + KgFade, the longest time
                // KeyGlowLife can stay non-zero.
                if (age < 0 || age >= hold + KgRetreat + KgFade) continue;
                // The radius starts at 0.7·edge and grows by W·sp/0.7 per second. For example, at
                // sp 1 and age 0.35 it is 0.7·edge + 0.5·W.
                src.Add((p.X, p.Y, edge * .7 + W * age * sp / .7, 1, age, p.Slot));
            }
            if (src.Count == 0) return Pack(L, _ => RGB.Black);
            return Pack(L, k =>
            {
                double life = 0, nearAtt = 0, pressAtt = 0;
                foreach (var (x, y, rippleRadius, speed, age, slot) in src)
                {
                    double dist = Math.Sqrt(Math.Pow(k.Cx - x, 2) + Math.Pow(k.Cy - y, 2));
                    double tInside = Math.Min(1, Math.Max(0, (rippleRadius - dist) / edge));
                    // This is a smoothstep of the edge coverage, running from 0 to 1.
                    double a = tInside * tInside * (3 - 2 * tInside);
                    // In rainbow mode the delay uses the mean of the normalized x and y distances
                    // from the board centre; otherwise it uses distance over width.
                    life = Math.Max(life, a * KeyGlowLife(age, rainbow ? (Math.Abs(k.Cx - cx) / hw + Math.Abs(k.Cy - cy) / hh) / 2 : dist / W, hold));
                    // This is a Gaussian spot around the press point that fades linearly to zero
                    // over 0.4 s.
                    if (age < .4) nearAtt = Math.Max(nearAtt, Math.Exp(-dist * dist / (2 * near * near)) * (1 - age / .4) * a);
                    if (slot == k.Slot && age < KgPressT) pressAtt = Math.Max(pressAtt, 0.55 * (1 - age / KgPressT));
                }
                if (life <= .002) return RGB.Black;
                double fall = Math.Min(1, life * (KgBase + 0.12 * nearAtt));
                double nearWhite = Math.Min(1, Math.Max(pressAtt, KgNearWhite * nearAtt));
                // The double modulo keeps the hue in [0, 1) even when the expression goes
                // negative.
                var hue = rainbow ? ColorMath.Hsv(((.62 - RainbowSpin * (k.Cx - x0) / W + now * .04) % 1 + 1) % 1, 1, 1) : glow;
                // Each channel moves toward white by nearWhite before the whole colour is scaled.
                return new RGB(hue.R + (1 - hue.R) * nearWhite,
                               hue.G + (1 - hue.G) * nearWhite,
                               hue.B + (1 - hue.B) * nearWhite).Scale(fall);
            });
        });
    /// <summary>按各行代表键（F1 / 1 / Q / A / Z）的纵坐标把按键分成行；相距不到半个键高的行合并。</summary>
    internal static List<KeySlot[]> KeyRows(KeySlot[] L)
    {
        if (L.Length == 0) return new();
        var hs = L.Select(k => (double)k.Rect.Height).OrderBy(v => v).ToArray();
        // h is the median key height.
        double h = hs[hs.Length / 2];
        var ys = new[] { 58, 30, 20, 4, 29 }
            .Select(s => L.FirstOrDefault(k => k.Slot == s))
            .Where(k => k != null)
            .Select(k => k!.Cy)
            .ToList();
        // Walking from the end, a row is dropped when it lies within half a key height of the row
        // before it; only neighbours are compared.
        for (int i = ys.Count - 1; i > 0; i--)
            if (Math.Abs(ys[i] - ys[i - 1]) < h * .5) ys.RemoveAt(i);
        // Keys more than half a key height away from every row end up in no row.
        return ys.Select(y => L.Where(k => Math.Abs(k.Cy - y) < h * .5).ToArray()).ToList();
    }
    private static EffectOpt OLampChainSpeed => _oLcSpeed ??= new("lights.lampChain.speed", "速度", OptKind.Range, "1",
        CcHaloHold, 3, DiagHold, "倍", null, null, null, "时间", null, null);
    private static EffectOpt OLampChainDir => _oLcDir ??= new("lights.lampChain.dir", "方向", OptKind.Choice, "0",
        0, 1, 0.05, "", new[] { "正向", "反向" }, null, null, "时间", null, null);
}
