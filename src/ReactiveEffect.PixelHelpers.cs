using Jint;

namespace DeviceBattery;

public sealed partial class ReactiveEffect {
    //本体 RainbowWipe 绘制像素那条：T 已算好，省去固定公式里那段绕路
    static RGB RowWipe(double nx, double ny, double T, int mode) {
        double row = RowY(ny);
        double ft = ColorMath.FmodP(T, 1);
        double fl = Math.Floor(T);
        double s = mode switch { 2 or 4 or 5 => (ft - row * 0.07) / 0.55, 3 or 6 or 7 => ft / 0.85, _ => ft * 6.6 - row * 1.1 };
        // Modes 1, 3, 6 and 7 run odd rows in reverse, snake style.
        double divPh = mode is 1 or 3 or 6 or 7 && (int)row % 2 == 1 ? 1 - nx : nx;
        // Smoothstep applies only inside 0..1. Outside it s stays linear, so the front keeps
        // moving. d ≥ 0 means the front has passed this key.
        double d = (s is < 0 or > 1 ? s : s * s * (3 - 2 * s)) * 1.3 - KgPressT - divPh;
        double spread = mode is 4 or 6 ? 0.17 : mode is 5 or 7 ? CcFade : 0.025;
        double divShift = mode is 5 or 7 ? 0.55 * divPh : 0;
        var a = ColorMath.Hsv(fl * 0.29 + row * spread + divShift, 1, 1);
        var n = ColorMath.Hsv((fl - 1) * 0.29 + row * spread + divShift, 1, 1);
        var r = d >= 0 ? RGB.Lerp(a.Scale(KgBase), new RGB(1, 1, 1), Math.Exp(-d * 9) * 0.55)
                       : n.Scale(0.85 - 0.4 * Math.Exp(-d * d * 40));
        // This draws a thin white line at the front: exp(−500d²) × 0.95 is 0.95 at d = 0 and about
        // 0.27 at d = 0.05.
        return Mx(r, new RGB(1, 1, 1).Scale(Math.Exp(-d * d * 500) * 0.95));
    }

    //本体心形符号距离场（带内非正）
    static bool InHeart(double X, double Y) {
        double a = X * X + Y * Y - 1;
        return a * a * a - X * X * Y * Y * Y <= 0;
    }

    //心形缩放半径：二分求该点恰落在心形边界上的缩放比例
    public static double HeartR(double X, double Y) {
        // Bisection on the scale m. The origin is inside the heart, so a large m always tests
        // inside and the boundary lies in 0..12. Sixteen halvings leave a step of 12/65536, about
        // 0.0002. Points farther out than scale 12 come back near 12.
        double lo = 0, hi = 12;
        for (int it = 0; it < 16; it++) {
            double m = (lo + hi) / 2;
            if (InHeart(X / m, Y / m)) hi = m; else lo = m;
        }
        return (lo + hi) / 2;
    }

    //该键换算位置确实跑偏（K99）者→K99原标
    internal static bool K99Aligned(int code) => code is >= 4 and <= 56 || code is >= 224 and <= 231;

    //该键在心形中的半径；被剔除的键返回 9
    static double HeartK(KeySlot k) {
        int hc = KeyFit.HeartCode(k);
        if (hc != 0 && KeyFit.HeartDropped(hc)) return 9;
        if (hc != 0 && KeyFit.HeartAdded(hc) && HeartXY(k) is { } p) return HeartR(p.X, p.Y);
        if (hc != 0 && K99Aligned(hc) && K99Pos.TryGetValue(hc, out var K))
            return HeartR((K.X - 353f + 0.05 * (K.Y - 129f)) / 88, -(K.Y - 129f) / 64.24 + 0.25);
        return HeartAt(k.Cx / KeyMap.Canvas.Width, k.Cy / KeyMap.Canvas.Height, 353, 129, 88);
    }

    //按键坐标→心形坐标：对齐 K99 的键用原标，其余按当前拟合换算；被剔除的键返回 null
    internal static (double X, double Y)? HeartXY(KeySlot k) {
        int hc = KeyFit.HeartCode(k);
        if (hc != 0 && KeyFit.HeartDropped(hc)) return null;
        double px, py;
        if (hc != 0 && K99Aligned(hc) && K99Pos.TryGetValue(hc, out var K)) {
            px = K.X; py = K.Y;
        } else {
            var fit = KeyFit.Current;
            px = k.Cx / KeyMap.Canvas.Width * KeyMap.Canvas.Width * fit.Ax + fit.Bx;
            py = k.Cy / KeyMap.Canvas.Height * KeyMap.Canvas.Height * fit.Ay + fit.By;
        }
        var h = (px - 353 + 0.05 * (py - 129)) / 88;
        // 64.24 is 88 × 0.73, the same vertical unit HeartAt uses with u = 88, plus a 0.05 shear
        // on x. Both paths therefore land in one heart space.
        var v = -(py - 129) / 64.24 + 0.25;
        if (hc != 0 && KeyFit.HeartAdded(hc)) {
            double len = HeartR(h, v);
            // Added keys outside radius RainbowSpin are pulled in along their own direction onto
            // that radius.
            if (len > RainbowSpin) return (h * RainbowSpin / len, v * RainbowSpin / len);
        }
        return (h, v);
    }

    static double HeartAt(double x, double y, double cx, double cy, double u) {
        var fit = KeyFit.Current;
        double px = x * KeyMap.Canvas.Width * fit.Ax + fit.Bx, py = y * KeyMap.Canvas.Height * fit.Ay + fit.By;
        return HeartR((px - cx + 0.05 * (py - cy)) / u, -(py - cy) / (u * 0.73) + 0.25);
    }

    //固定节拍的鼓点尖峰（周期 1.15 秒）
    static double Beat(double t) {
        double w = ColorMath.FmodP(t, 1.15);
        return Math.Max(Math.Exp(-Math.Pow((w - 0.08) / 0.05, 2)), 0.7 * Math.Exp(-Math.Pow((w - CcFlashWhite) / CcFade, 2)));
    }

    //斜向流动条带：返回相位与羽化权重；样式 1 时叠加流线微扰
    static (double Cp, double Fw) FlowBand(double t, double x, double y) {
        double b = t * DiagHold - x * 0.31 + y * DiagHold;
        double wv = OptNum(OFlowMode) == 1
            ? 0.028 * Math.Sin(y * 9 + x * 4 + t * 0.7) + 0.016 * Math.Sin(x * 13 - y * 6 - t * 0.5)
              + (ColorMath.Hash((int)(x * 1000), (int)(y * 1000)) - 0.5) * 0.016 : 0;
        double q = ColorMath.FmodP((b + wv - 0.1) * 2, 1);
        double mn = Math.Min(q, 1 - q);
        double v = Math.Max(0, Math.Min(1, mn / 0.32));
        // The weight is 0 at band edges and 1 once 0.32 from either edge, smoothstepped in
        // between.
        return (b, v * v * (3 - 2 * v));
    }

    // ===== 音乐可视化：读本机播放的音频声峰 =====
    //音乐条顶行序号（随当前几何变化）
    static double MusTop => MusGeo.Current.Rows - 1;

    //音乐类效果共用外壳
    static ReactiveEffect Mus(string name, MusFn f)
    {
        var run = new MusRun { f = f };
        return new(name, run.RenderKeys) { Ambient = true, Music = true, RenderT = run.Render };
    }

    static double C01(double v) => Math.Max(0, Math.Min(1, v));

    //柔光音乐条：频段能量决定亮到第几行，越过顶端渐白
    static RGB SoftBar((double, double, double)[] st, Music m, double t, double nx, double ny, KeySlot k) {
        double fn = C01(nx);
        double beat = Math.Min(ComboGap, SoftSpecs.Band(m, t, fn));
        double raw = MusRow(ny);                                //像素条名次：底→顶
        // With 6 rows (MusTop 5) and beat 0.5, row raw 5 gets c = 3 and row raw 0 gets c = −2,
        // staying dark. Whitening starts past c = 1 and is full at c = 4.
        double c = beat * (MusTop + 1) - (MusTop - raw);
        double d = C01(c / 1.35);
        double u = d * d * (3 - 2 * d);
        return RGB.Lerp(HGrad(st, fn * RainbowSpin + t * CcMinStart), new RGB(1, 1, 1), KgNearWhite * C01((c - 1) / 3)).Scale(SoftFade.Value(t, k, u));
    }

    static int ReleaseOrdinal(Version v) {
        for (int i = 0; i < Released.Length; i++) if (Released[i] >= v) return i;
        var last = Released[^1];
        // Past the last listed release, a version on the same major.minor counts one step per
        // build: with last 1.4.2, v 1.4.5 gives Length−1+3. Any other version counts 1+Build.
        // Released must be non-empty and ascending.
        return Released.Length - 1 + (v.Major == last.Major && v.Minor == last.Minor ? v.Build - last.Build : 1 + v.Build);
    }

    //见过某版本的 NEW：版本与当前之间的发布版本不足 3 段才算新
    public static bool IsNewVersion(string since) {
        var am = typeof(ReactiveEffect).Assembly.GetName().Version;
        if (am == null || !Version.TryParse(since, out var sv)) return false;
        var av = new Version(am.Major, am.Minor, am.Build);
        // Versions at or above the running one always count as new. The revision part is dropped
        // before comparing.
        if (sv >= av) return true;
        return ReleaseOrdinal(av) - ReleaseOrdinal(sv) < 3;
    }

    //特效是否标 NEW：本名、家族名或灯光秀类别在 NewEffects 中
    public static bool IsNew(string name) {
        if (NewEffects.Contains(name)) return true;
        if (Family(name) is { } fam && NewEffects.Contains(fam.Item1)) return true;
        // Show effects are decided here by their category alone.
        if (ShowStore.DisplayName(name) != null) return NewEffects.Contains(ShowStore.IsMusic(name) ? "音乐灯光秀" : "灯光秀");
        return false;
    }

    static double MusRow(double ny) => Rd(ny * MusTop);

    static (double, double) MusCenter(string key) {
        var g = MusGeo.Current;
        return g.FromK99(Centers.Get(key, null, g));
    }

    static RGB NeonRing(double u) { double w = ColorMath.FmodP(u, NEON_RING.Length); int i = (int)w % NEON_RING.Length; double f = w - Math.Floor(w); var s = f * f * (3 - 2 * f); return RGB.Lerp(NEON_RING[i], NEON_RING[(i + 1) % NEON_RING.Length], s); }

    //条位置→霓虹色：按分区取色环，分区边界处平滑过渡
    static RGB NeonColor(double x, double t) {
        // An x beyond the last boundary uses the last zone.
        int k = Array.FindIndex(NEON_ZONES, e => x < e); if (k < 0) k = NEON_ZONES.Length - 1;
        double f = t / 6;
        double pr = k == 0 ? 0 : NEON_ZONES[k - 1];
        double cw = C01((x - pr) / (NEON_ZONES[k] - pr));
        var cur = NeonRing(k + f + 0.4 * cw);
        if (k + 1 >= NEON_ZONES.Length) return cur;
        // The next zone's colour fades in over a width of 0.03 centred on the boundary.
        double zw = C01((x - (NEON_ZONES[k] - 0.015)) / 0.03);
        var nxt = NeonRing(k + 1 + f);
        return RGB.Lerp(cur, nxt, zw);
    }

    //声峰高度 h 对该行的点亮程度（0..1）
    static double BarLit(double h, double ny) { double n = MusGeo.Current.Rows, r = MusRow(ny); return C01((h - (n - 1 - r) / n) * n); }
    /// <summary>
    /// True when the peak sits at most one row past the bar's top row.
    /// </summary>
    static bool PeakNear(double pk, double h) => PeakRow(pk) >= PeakRow(h) - 1;
    /// <summary>
    /// The Min keeps p = 1 on row 0 instead of −1.
    /// </summary>
    static double PeakRow(double p) { double n = MusGeo.Current.Rows; return n - 1 - Math.Min(n - 1, Math.Floor(p * n)); }

    /// <summary>
    /// i is capped at Length−2, so v = 1 blends fully into the last entry. The table needs at least
    /// two entries.
    /// </summary>
    static RGB Fire(double v) { double w = C01(v) * (FIRE.Length - 1); int i = Math.Min(FIRE.Length - 2, (int)w); return RGB.Lerp(FIRE[i], FIRE[i + 1], w - i); }

    /// <summary>
    /// Same capping as Fire.
    /// </summary>
    static RGB Heat(double v) { double w = C01(v) * (HEAT.Length - 1); int i = Math.Min(HEAT.Length - 2, (int)w); return RGB.Lerp(HEAT[i], HEAT[i + 1], w - i); }

    //环形扫色：按 LoopPos 相位分段上色，段首带白光
    static RGB LoopWipe((double, double, double)[] st, double nx, double ny, double T, double heads, double lag) {
        double segs = st.Length;
        double rr = Math.Max(Math.Abs((nx - 0.38) * 4) - 1.5, Math.Abs(ny - 0.5));
        double lv = (T - LoopPos(nx, ny)) * heads - rr * lag, fl = Math.Floor(lv), fr = lv - fl;
        var body = RGB.Lerp(HGrad(st, (fl - 1) / segs), HGrad(st, fl / segs), Smooth(0, 0.08 * heads, fr));
        double head = Smooth(1 - 0.04 * heads, 1, fr);
        double pim = Math.Max(Math.Exp(-fr / (0.05 * heads)), head) * 0.5;
        double ol = 1 - 0.25 * Smooth(KgRetreat, 1, fr) * (1 - head);
        return RGB.Lerp(body.Scale(0.92 * ol), new RGB(1, 1, 1), pim);
    }

    //按键类别（按 HID 码分组）
    static int KeyKind(KeySlot k) => k.Code switch {
        >= 4 and <= 29 or >= 45 and <= 56 => 0,
        >= 30 and <= 39 => 1,                                   //1-0
        41 or >= 58 and <= 69 => 2,                             //Esc、F1-F12
        >= 79 and <= 82 => 4,                                   //方向键
        >= 73 and <= 78 => 5,
        >= 83 and <= 99 => 6,                                   //小键盘
        0 or 44 => 7,
        _ => 3,
    };

    static double SineW(double t, double x, double y, out double ph) {
        double cx = (x - 0.5) * 2.7, cy = y - 0.5;
        ph = Math.Atan2(cy, cx) / Tau + Math.Sqrt(cx * cx + cy * cy) * 0.35 - t * 0.35;
        return 0.5 + 0.5 * Math.Sin(Tau * ph);
    }
    static RGB Nailong(double t, KeySlot k, double x, double y, bool look = false) {
        //光强映射走真实键坐标
        var fit = KeyFit.Current;
        if (K99Pos.TryGetValue(k.Code, out var P)) { x = P.X / 655; y = P.Y / 240; }
        else { x = (x * 655 * fit.Ax + fit.Bx) / 655; y = (y * 240 * fit.Ay + fit.By) / 240; }
        // Wraps into 0..6 for negative t as well.
        double cyc = ((t % 6) + 6) % 6;
        double Ease(double a, double w) { double u = Math.Clamp((cyc - a) / (w - a), 0, 1); return u * u * (3 - 2 * u); }
        double ddx = look ? -0.045 * Ease(1.0, 1.3) + 0.09 * Ease(2.3, 2.7) - 0.045 * Ease(3.8, 4.1) : 0;
        double ddy = look ? -0.07 * Ease(3.8, 4.1) + 0.07 * Ease(4.8, 5.1) : 0;
        double s2 = look ? 0.33 : 0.28, so = look ? 0.18 : 0.16;
        double glow = Math.Max(0, 1 - Math.Abs(cyc - 5.5) / 0.12);
        // The vertical squash peaks near cyc 5.5. The 0.02 floor keeps dy finite.
        double sh = Math.Max(0.02, 1 - glow);
        var c = new RGB(1, 0.62, 0);
        foreach (var S in new[] { 135.5 / 655, 358.5 / 655 }) {
            // 2.729… is 655/240, putting x in the same units as y.
            double dx = (x - S) * 2.7291666666666665;
            double dy = (y - 0.5145833333333333) / sh;
            double fin = Math.Clamp(0.5 + (s2 - Math.Sqrt(dx * dx + dy * dy)) / 0.05, 0, 1);
            if (fin <= 0) continue;
            double ex = dx - ddx * 2.7, ey = dy - ddy / sh;
            double ei = Math.Clamp(0.5 + (so - Math.Sqrt(ex * ex + ey * ey)) / 0.05, 0, 1);
            var eyeC = new RGB(0, 1 * (1 - ei), 0.05 * (1 - ei));
            c = new RGB(c.R * (1 - fin) + eyeC.R * fin, c.G * (1 - fin) + eyeC.G * fin, c.B * (1 - fin) + eyeC.B * fin);
        }
        return c;
    }
    static double SineStep(double w, double ph) {
        if (Math.Cos(Tau * ph) > 0) return Math.Pow(Math.Clamp((w - CcMinStart) / RainbowEmit, 0, 1), 1.6);
        double lambda = Math.Clamp((w - 0.35) / CcFlashWhite, 0, 1);
        return lambda * lambda * (3 - 2 * lambda);
    }

    // ===== 自定义颜色 =====
    public static T WithCustomColor<T>(string n, string hex, Func<T> body) {
        if (hex == null || n == null || !CustomColorKeys.ContainsKey(n)) return body();
        // An unparsable hex runs the body with no override.
        RGB c; try { c = ColorMath.Hex(hex); } catch { return body(); }
        var on = ccOvName; var oc = ccOv; ccOvName = n; ccOv = c;
        // The previous override is restored in finally, so nested calls and throwing bodies leave
        // the outer colour in place.
        try { return body(); } finally { ccOvName = on; ccOv = oc; }
    }

    public static RGB CustomColor(string n) => ccOvName != null && ccOvName == n ? ccOv : ccCache.GetOrAdd(n, ReadCustomColor);

    public static string CustomHex(string n) {
        var c = CustomColor(n); return $"#{(int)Math.Round(c.R * 255):X2}{(int)Math.Round(c.G * 255):X2}{(int)Math.Round(c.B * 255):X2}";
    }

    public static void SetCustomColor(string n, string hex) {
        if (!CustomColorKeys.ContainsKey(n)) return;
        // Hex throws before the cache write, so bad input changes nothing. The saved value is read
        // back through CustomColor.
        try { ccCache[n] = ColorMath.Hex(hex); Settings.Set(CustomColorKeys[n].Item1, CustomHex(n)); } catch { }
    }

    /// <summary>
    /// Stored as a percentage, so 150 becomes 1.5.
    /// </summary>
    static double RippleWidth => Math.Clamp(OptNum(ORippleWidth) / 100, 0.5, 3);
    static double SpotRadius => Math.Clamp(OptNum(OSpotRadius) / 100, 0.5, 3);

    //心形声波圈：当前节拍与最近 6 个节拍各扩出一圈，取最亮
    static double MusHeartWaves(Music m, double r) {
        // A ring starts at radius 1, grows 2.6 per unit of age, fades linearly, and is gone from
        // age 1.1.
        double One(double a) => a is < 0 or >= 1.1 ? 0 : Math.Exp(-Math.Pow((r - 1 - a * 2.6) / 0.22, 2)) * (1 - a / 1.1);
        double b = One(m.BeatAge);
        for (int bi = 0; bi < Math.Min(6, m.Beats.Length); bi++) b = Math.Max(b, One(m.Beats[bi].Item1));
        return b;
    }

    //配色选择：序号在预设范围内取预设，否则用自定义色
    static RGB[] HeartPick(EffectOpt o, RGB[][] sets, params EffectOpt[] custom) {
        int i = (int)OptNum(o);
        // Any index outside the presets, negative ones included, takes the custom colours.
        return i < 0 || i >= sets.Length ? [.. custom.Select(OptColor)] : sets[i];
    }

    //灰色提示：单色模式下配色不生效
    public static string PaletteOffNote(string name, string prefix) =>
        OptsFor(name).Any(o => o.Key == OLakeCMode.Key) && OptValue(OLakeCMode, prefix) == "1"
            ? "单色：配色不生效，颜色去「参数」改" : null;
}
