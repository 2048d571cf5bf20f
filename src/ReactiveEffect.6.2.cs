/*
 * Builds option descriptors, parameter wiring and render entry points for several families of
 * reactive keyboard lighting effects in the partial ReactiveEffect class. Option descriptors are
 * created lazily and read back through clamping helpers. Fx4Params copies those values onto Fx4
 * effect instances, and HotOpt packs them into a speed multiplier plus a HotFx.Opt. HotRender
 * keeps a run state per effect name, replays new key presses in time order against a cached layout
 * measured in key units, and fills a 128-slot RGB byte buffer. Layout results are cached per key
 * array (hotLays), per trend layout (hotGeo) or per string signature (ipiStages).
 */
namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    /// <summary>
    /// Lazily built once through ??=. It is a range from 0.5 to 2 in steps of 0.05, with a default
    /// of "1".
    /// </summary>
    private static EffectOpt OWarpTwist => _oWarpTwist ??= new("lights.warp.twist", "扭曲强度", OptKind.Range, "1", .5, 2, .05, "倍", null, null, null, "效果");

    // 手风琴分组：键入特效类 → (分组名, 参数)
    private static IEnumerable<(string, EffectOpt[])> Fx4Opts()
    {
        // Each tuple pairs an accordion group title with the options shown in it. The order of the
        // yields sets the order of the groups.
        yield return ("冰裂纹", [OIceColor, OIceLen, OIceMelt]);
        yield return ("声纳", [OSonarColor, OSonarBounce]);
        yield return ("多米诺", [ODominoMode, ODominoColor, ODominoRows]);
        yield return ("蓄力爆发", [OChargeColor, OChargeHold, OChargeSize]);
        yield return ("水花", [OSplashColor, OSplashDrops]);
        yield return ("点燃", [OIgniteColors, OIgniteGen]);
        yield return ("果冻", [OJellyMode, OJellyColor, OJellyRadius, OJellyBounces]);
        yield return ("色环", [ORingColors, ORingTurns]);
        yield return ("爆米花", [OPopMode, OPopColor, OPopGen]);
        yield return ("时空扭曲", [OWarpColors, OWarpBg, OWarpTwist]);
    }

    // 键入类的单色项（跟随基础"触发色"时 null）
    private static RGB? Fx4Col(EffectOpt o) => !string.Equals(OptValue(o), o.Def, StringComparison.OrdinalIgnoreCase) ? OptColor(o) : null;
    // 多米诺：模式非 1 → 彩虹
    private static RGB? Fx4ModeCol(EffectOpt mode, EffectOpt col) => OptValue(mode) == "1" ? OptColor(col) : null;
    // 数值项缺席夹紧（列表型另走 NormColorList）
    private static double Fx4Num(EffectOpt o) => Math.Clamp(OptNum(o), o.Min, o.Max);
    // 渐变列表项 →（值=默认）null 沿用调色板，否则解析后的颜色数组
    private static RGB[]? Fx4List(EffectOpt o)
    {
        var v = OptValue(o);
        // Returning null here means the effect keeps its own palette.
        if (string.Equals(v, o.Def, StringComparison.OrdinalIgnoreCase)) return null;
        // Parsed arrays are cached in fx4Lists, keyed by the raw value string alone. If
        // NormColorList rejects the string, null is cached and returned.
        return fx4Lists.GetOrAdd(v, static (s, o) =>
        {
            var n = NormColorList(s, o);
            return n == null ? null : [.. n.Split(',').Select(ColorMath.Hex)];
        }, o);
    }
    // 按类型装配 Fx 实例参数
    private static void Fx4Params(Fx4.Fx f)
    {
        // An instance whose type has no case below is left unchanged. Integer counts go through
        // Math.Round, which rounds halves to even by default, so 2.5 becomes 2.
        switch (f)
        {
            case Fx4.Ice ic: ic.Col = Fx4Col(OIceColor); ic.Len = Fx4Num(OIceLen); ic.Melt = Fx4Num(OIceMelt); break;
            case Fx4.Sonar sn: sn.Col = Fx4Col(OSonarColor); sn.Bounce = (int)Math.Round(Fx4Num(OSonarBounce)); break;
            // Rows is 1 only when the option is exactly "1". Any other value gives 0.
            case Fx4.Domino dm: dm.Col = Fx4ModeCol(ODominoMode, ODominoColor); dm.Rows = OptValue(ODominoRows) == "1" ? 1 : 0; break;
            case Fx4.Charge cg: cg.Col = Fx4Col(OChargeColor); cg.MaxHold = Fx4Num(OChargeHold); cg.Size = Fx4Num(OChargeSize); break;
            case Fx4.Splash sp: sp.Col = Fx4Col(OSplashColor); sp.Drops = (int)Math.Round(Fx4Num(OSplashDrops)); break;
            case Fx4.Ignite ig: ig.Cols = Fx4List(OIgniteColors); ig.Gen = (int)Math.Round(Fx4Num(OIgniteGen)); break;
            case Fx4.Wobble wb: wb.Col = Fx4ModeCol(OJellyMode, OJellyColor); wb.Radius = Fx4Num(OJellyRadius); wb.Bounces = Math.Round(Fx4Num(OJellyBounces)); break;
            case Fx4.RingArc ra: ra.Cols = Fx4List(ORingColors); ra.Turns = Fx4Num(ORingTurns); break;
            case Fx4.Popcorn pc: pc.Col = Fx4ModeCol(OPopMode, OPopColor); pc.Gen = (int)Math.Round(Fx4Num(OPopGen)); break;
            case Fx4.Warp wp: wp.Cols = Fx4List(OWarpColors); wp.Bg = Fx4Num(OWarpBg); wp.Twist = Fx4Num(OWarpTwist); break;
        }
    }
    private static IEnumerable<ReactiveEffect> Fx4All()
    {
        // Each Fx4.All entry becomes one effect. The name and factory are captured, and every
        // frame is forwarded to Fx4Render.
        foreach (var (name, _, make) in Fx4.All)
            yield return new ReactiveEffect(name, (now, ps, held, sp, L) => Fx4Render(name, make, now, ps, held, sp, L));
    }
    // 时空扭曲自带基色场：基础弹痕运行中跳过
    private static bool Fx4NoOverlay(string n) => n is "时空扭曲";

    public static bool NoBaseOverlay(string n) => n is "一触即发";

    private static RGB CalvatecBar(
    (double, double, double)[] st,
    DeviceBattery.Music m,
    double t,
    double nx,
    double ny,
    DeviceBattery.KeySlot k)
    {
        // Example with MusTop 5, g 0.5 and row 3: q = 0.5*6 - (5-3) = 1. So q measures how far the
        // band level reaches past this row.
        var energy = C01(nx);
        var g = Math.Min(ComboGap, CalvatecSpec.Band(m, t, energy));
        var row = MusRow(ny);
        var q = g * (MusTop + 1) - (MusTop - row);
        var pw = C01(q / 1.35);
        // Smoothstep of pw, which eases the fill. pw 0.5 gives 0.25*2 = 0.5, and pw 0.25 gives
        // 0.0625*2.5 ≈ 0.156.
        var fill = pw * pw * (3 - 2 * pw);
        // Once q goes past 1, the gradient hue is pushed toward white over the next 3 units of q,
        // capped by KgNearWhite. The fill then scales the result through CalvatecFade.
        return RGB.Lerp(
            HGrad(st, energy * RainbowSpin + t * CcMinStart),
            new RGB(1, 1, 1),
            KgNearWhite * C01((q - 1) / 3)
        ).Scale(CalvatecFade.Value(t, k, fill));
    }

    private static IEnumerable<ReactiveEffect> CalvatecAll()
    {
        // Because this is an iterator, HsvStops runs only when enumeration starts. The sequence
        // yields no effects.
        HsvStops(SOFT_REF);
        yield break;
    }

    private static IEnumerable<ReactiveEffect> LoveAll()
    {
        yield return LoveAmb("心动告白", LoveFx.Confess);
        yield return LoveAmb("心电告白", LoveFx.Ecg);
        yield return LoveAmb("心愿汇聚", LoveFx.Gather);
        yield return LoveAmb("双心相印", LoveFx.Pair);
        yield return LoveAmb("霓虹之心", LoveFx.Neon);
    }

    private static EffectOpt OHotStaffSpeed => _oHotStaffSpeed ??= new("lights.hot.staff.speed", "速度", OptKind.Range, "1", CcFlashWhite, 2, .1, "倍", null, null, null, "时间");
    private static EffectOpt OHotStaffGain => _oHotStaffGain ??= new("lights.hot.staff.gain", "金光强度", OptKind.Range, "1", CcHaloMin, 1.5, .1, "倍", null, null, null, "金光");
    private static EffectOpt OHotStaffEyes => _oHotStaffEyes ??= new("lights.hot.staff.eyes", "火眼", OptKind.Toggle, "1", 0, 1, .05, "", null, null, null, "金光");
    private static EffectOpt OHotWheelSpeed => _oHotWheelSpeed ??= new("lights.hot.wheel.speed", "速度", OptKind.Range, "1", CcFlashWhite, 2, .1, "倍", null, null, null, "时间");
    private static EffectOpt OHotWheelFire => _oHotWheelFire ??= new("lights.hot.wheel.fire", "火势", OptKind.Range, "1", CcHaloMin, 1.6, .1, "倍", null, null, null, "火焰");
    private static EffectOpt OHotWheelRings => _oHotWheelRings ??= new("lights.hot.wheel.rings", "两侧火焰圈", OptKind.Toggle, "1", 0, 1, .05, "", null, null, null, "火焰");
    private static EffectOpt OHotTacSpeed => _oHotTacSpeed ??= new("lights.hot.tac.speed", "速度", OptKind.Range, "1", CcFlashWhite, 2, .1, "倍", null, null, null, "时间");
    private static EffectOpt OHotTacCount => _oHotTacCount ??= new("lights.hot.tac.count", "撤离倒计时", OptKind.Toggle, "1", 0, 1, .05, "", null, null, null, "撤离");
    /// <summary>
    /// The ("lights.hot.tac.count", "1") pair ties this interval to the countdown toggle being on.
    /// </summary>
    private static EffectOpt OHotTacEvery => _oHotTacEvery ??= new("lights.hot.tac.every", "倒计时间隔", OptKind.Range, "45", 20, 120, 5, "秒", null, ("lights.hot.tac.count", "1"), null, "撤离");
    private static EffectOpt OHotGachaSpeed => _oHotGachaSpeed ??= new("lights.hot.gacha.speed", "速度", OptKind.Range, "1", CcFlashWhite, 2, .1, "倍", null, null, null, "时间");
    private static EffectOpt OHotGachaSize => _oHotGachaSize ??= new("lights.hot.gacha.size", "光团大小", OptKind.Range, "1", CcMinSpeed, 1.6, .1, "倍", null, null, null, "光团");
    private static EffectOpt OHotGachaReact => _oHotGachaReact ??= new("lights.hot.gacha.react", "相遇白闪", OptKind.Toggle, "1", 0, 1, .05, "", null, null, null, "光团");
    private static EffectOpt OHotWorkKeys => _oHotWorkKeys ??= new("lights.hot.work.keys", "满格要按几下", OptKind.Range, "200", 50, 600, 10, "下", null, null, null, "进度条");
    private static EffectOpt OHotWorkFall => _oHotWorkFall ??= new("lights.hot.work.fall", "停手慢慢回落", OptKind.Toggle, "1", 0, 1, .05, "", null, null, null, "进度条");
    private static EffectOpt OHotWorkScreen => _oHotWorkScreen ??= new("lights.hot.work.screen", "屏幕冷光亮度", OptKind.Range, "1", 0, 2, .1, "倍", null, null, null, "屏幕");

    // 缺席键 → 默认值；开关项回 0/1
    private static (double sp, HotFx.Opt o) HotOpt(int kind)
    {
        // Clamps to the descriptor's Min..Max in the same way as Fx4Num.
        double Num(EffectOpt o) => Math.Min(o.Max, Math.Max(o.Min, OptNum(o)));
        double On(EffectOpt o) => OptOn(o) ? 1.0 : 0.0;
        switch (kind)
        {
            case 0: return (Num(OHotStaffSpeed), new HotFx.Opt(1, Num(OHotStaffGain), On(OHotStaffEyes)));
            case 1: return (Num(OHotWheelSpeed), new HotFx.Opt(1, Num(OHotWheelFire), On(OHotWheelRings)));
            // For this kind the toggle is the second Opt field and the interval the third, which
            // is the reverse of the other kinds.
            case 2: return (Num(OHotTacSpeed), new HotFx.Opt(1, On(OHotTacCount), Num(OHotTacEvery)));
            case 3: return (Num(OHotGachaSpeed), new HotFx.Opt(1, Num(OHotGachaSize), On(OHotGachaReact)));
            // The default branch covers kind 4 and any other value. Its speed is fixed at 1, and
            // its first Opt field carries the key count instead of 1.
            default: return (1, new HotFx.Opt(Num(OHotWorkKeys), Num(OHotWorkScreen), On(OHotWorkFall)));
        }
    }

    private static HotLay HotLayOf(KeySlot[] L)
    {
        var sig = TrendSig(L);
        // A cached layout is reused only if both the TrendSig signature and the key count still
        // match.
        if (hotLays.TryGetValue(L, out var c) && c.Sig == sig && c.N == L.Length) return c;
        var widths = L.Select(k => k.Rect.Width).OrderBy(v => v).ToArray();
        // The unit is 1.03 times the median key width, and never below 1. With widths 40, 40 and
        // 60, the median is 40 and the unit is 41.2, so a centre at 82.4 maps to 2. An empty array
        // falls back to a width of 32.
        var unit = Math.Max(1, (widths.Length == 0 ? 32 : widths[widths.Length / 2]) * 1.03);
        var keys = L.Select(k => new HotFx.Key(k.Cx / unit, k.Cy / unit, k.Rect.Width / unit, k.Rect.Height / unit, k.Code)).ToArray();
        var c2 = new HotLay { Sig = sig, N = L.Length, B = new HotFx.Board(keys), SlotIdx = [] };
        // TryAdd keeps the first index when two keys share a slot.
        for (var j = 0; j < L.Length; j++) c2.SlotIdx.TryAdd(L[j].Slot, j);
        hotLays.AddOrUpdate(L, c2);
        return c2;
    }
    private static HotFx.Board HotGeoOf(TrendLay lay)
    {
        // The result is cached per TrendLay object with no signature check, so a given lay keeps
        // its first board. Key codes are set to 0.
        if (hotGeo.TryGetValue(lay, out var b)) return b;
        var ks = new HotFx.Key[lay.N];
        for (var j = 0; j < lay.N; j++) ks[j] = new HotFx.Key(lay.K.U[j], lay.K.V[j], lay.KW[j], lay.KH[j], 0);
        b = new HotFx.Board(ks);
        hotGeo.AddOrUpdate(lay, b);
        return b;
    }

    private static byte[] HotRender(int kind, double now, IReadOnlyList<Press> ps, double sp, KeySlot[] L)
    {
        // 128 slots × 3 bytes (R, G, B). An empty key array returns the buffer all zeros.
        var b3 = new byte[384];
        if (L.Length == 0) return b3;
        var lay = HotLayOf(L);
        var B = lay.B;
        var (wsp, o) = HotOpt(kind);
        var tr = Math.Max(.05, sp) * wsp;
        var runs = hotRuns ??= [];
        var b = Fx3Board();
        // now > 1e8 separates absolute clock time with a board present (live) from other time
        // sources.
        var live = b != null && now > 1e8;
        var sel = Fx3SelOf(b);
        var name = HotFx.Names[kind];
        if (!runs.TryGetValue(name, out var r) || r.Lay != lay || r.Sel != sel || now < r.Last - .5
            || (!live && Math.Abs(now - r.Last) > 2))
        {   // 换布局/切键盘/时间回退或长停顿时重置
            // When live, presses at or before now are marked as already seen, so they are not
            // replayed into the fresh state. Otherwise presses from the last second still count.
            var lp = live ? now : now - 1;
            if (live) foreach (var p in ps) lp = Math.Max(lp, p.T);
            r = new HotRunSt { St = new HotFx.State(HotFx.Fm(now % 100000 * tr, 100000)), Lay = lay, Sel = sel, Last = now, LastPress = lp };
            runs[name] = r;
        }
        // The step is capped at 0.1 s when live and 1 s otherwise. Right after a reset it is 0,
        // because Last equals now.
        var dt = HotFx.Clamp(now - r.Last, 0, live ? .1 : 1);
        var t0 = now - dt;
        r.Last = now;
        // 新到的击键（T 在上次之后）按时间顺序插入推进
        var dt2 = 0.0;
        r.News.Clear();
        // Only presses newer than LastPress are handled, so each press is applied once across
        // frames.
        foreach (var p in ps) if (p.T > r.LastPress) r.News.Add(p);
        r.News.Sort(ByT);
        foreach (var pr in r.News)
        {
            r.LastPress = Math.Max(r.LastPress, pr.T);
            // Presses on slots missing from the layout still advance LastPress, but have no effect
            // on the state.
            if (!lay.SlotIdx.TryGetValue(pr.Slot, out var j)) continue;
            var td = HotFx.Clamp(pr.T - t0, 0, dt);
            // The simulation is advanced piecewise up to each press's offset in the frame. For
            // example, with dt 0.1 and presses at 0.03 and 0.08, it runs 0.03, press, 0.05, press,
            // then 0.02 after the loop. Every step is scaled by tr.
            HotFx.Advance(r.St, B, kind, (td - dt2) * tr, o);
            dt2 = td;
            HotFx.Press(r.St, B, kind, j, o);
        }
        HotFx.Advance(r.St, B, kind, (dt - dt2) * tr, o);
        var rgb = HotFx.Frame(kind, r.St, B, o);
        for (var j = 0; j < L.Length && j < rgb.Length; j++)
        {
            // Slots outside 0..127 would index past the 384-byte buffer, so they are skipped.
            var sl = L[j].Slot; if (sl < 0 || sl >= 128) continue;
            var (rr, gg, bb) = rgb[j];
            b3[sl * 3] = cve(rr); b3[sl * 3 + 1] = cve(gg); b3[sl * 3 + 2] = cve(bb);
        }
        return b3;
    }

    private static IEnumerable<ReactiveEffect> HotAll()
    {
        for (var k2 = 0; k2 < 5; k2++)
        {
            if (k2 == 1)
            {   // 风火轮：走逐键帧渲染
                // The wheel reads HotOpt on every frame, so option changes apply at once. It
                // ignores presses and computes each key's colour from its U,V position.
                yield return TrendAmb("风火轮", 1e6, (t, lay, U, V, _, o) =>
                {
                    var (wsp, opt) = HotOpt(1);
                    var f = HotFx.WheelPx(t * wsp, HotGeoOf(lay), opt);
                    for (var j = 0; j < o.Length; j++)
                    {
                        var (r, g, b) = f(U[j], V[j]);
                        o[j] = TrendFx.Clamp01(new RGB(r, g, b));
                    }
                });
                continue;
            }
            // The copy is needed because a for-loop variable is shared across iterations. Without
            // it, every lambda would see the final value, 5.
            var kd = k2;
            yield return new ReactiveEffect(HotFx.Names[kd], (now, ps, held, sp, L) => HotRender(kd, now, ps, sp, L)) { Ambient = true };
        }
    }

    // 舞台缓存：按键数、首末键位置与翻转方向区分
    private static IpiCore.Stage IpiStage(KeySlot[] L, Transform tr)
    {
        // Two layouts with the same key count, the same first and last key rectangles and the same
        // flips share one stage.
        var key = $"{L.Length}-{(L.Length == 0 ? default : L[0].Rect)}-{(L.Length == 0 ? default : L[^1].Rect)}-{tr.FlipH}-{tr.FlipV}";
        lock (ipiStages)
            if (ipiStages.TryGetValue(key, out var hit)) return hit;
        // sx is the sum of the smallest and largest Cx, so sx - Cx mirrors about the centre. With
        // Cx from 10 to 110, sx is 120 and 30 maps to 90.
        var sx = L.Length != 0 ? L.Min(k => k.Cx) + L.Max(k => k.Cx) : 0;
        var sy = L.Length != 0 ? L.Min(k => k.Cy) + L.Max(k => k.Cy) : 0;
        var st = IpiCore.MakeStage(L.Select(k => (tr.FlipH ? sx - k.Cx : k.Cx, tr.FlipV ? sy - k.Cy : k.Cy, (double)k.Rect.Width, (double)k.Rect.Height, k.Code)).ToArray(), key);
        // The lock is released while the stage is built, so two threads can both build it. The
        // later write replaces the earlier one.
        lock (ipiStages) ipiStages[key] = st;
        return st;
    }
}
