/*
 * Per-key shading helpers for the effect class: each takes normalized key coordinates and a time
 * value and returns an RGB, alongside version "new" checks and custom-color storage. Lake,
 * row-wipe, loop-wipe, neon, fire and face effects share the smoothstep ease s*s*(3-2s) and
 * ColorMath's positive modulo and HSV helpers. Heart effects turn a key position into
 * heart-normalized coordinates (HeartXY, HeartK), then HeartR bisects the scale at which that
 * point meets the heart curve. Custom colors are read through ccCache, and WithCustomColor
 * overrides one name only while its callback runs.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;

namespace DeviceBattery
{
    public sealed partial class ReactiveEffect
    {
        /// <summary>
        /// Depth from LakeLight is raised to the 2.2 power for brightness, with LakeP0 as a floor
        /// except in style 5; w whitens the deepest parts, e.g. dep=1 gives an 8% blend toward
        /// white, dep=0.5 only 1%.
        /// </summary>
        static RGB LakeColor(System.ValueTuple<double, double, double>[] st, double nx, double ny, double t, int style, RGB? mono)
        {
            // 6/7 = 桌面灯光：另走 LakeLitColor；5 不设底亮度
            if (style == 6 || style == 7) return LakeLitColor(st, nx, ny, t, style, mono);
            double dep = LakeLight(nx, ny, t, style);
            double br = Math.Pow(style == 5 ? dep : LakeP0 + (1 - LakeP0) * dep, 2.2);
            double w = 0.08 * dep * dep * dep;
            if (mono is RGB mc) return new RGB((mc.R * (1 - w) + w) * br, (mc.G * (1 - w) + w) * br, (mc.B * (1 - w) + w) * br);
            // Palette position: each stop is held for the first 82% of a LakeHold period and eased
            // to the next stop in the last 18%, then wrapped into [0,n); e.g. n=4, u=2.5 gives a
            // fraction of 0.5, so Smooth is 0 and sp=2, exactly stop 2.
            double u = t / LakeHold, k = Math.Floor(u), n = st.Length, sp = ColorMath.FmodP((k + Smooth(0.82, 1, u - k)) / n, 1) * n;
            int i = (int)sp % st.Length;
            double q = sp - Math.Floor(sp);
            var a = st[i]; var b = st[(i + 1) % st.Length];
            // Shortest hue step, in [-0.5,0.5): a=0.9, b=0.1 gives FmodP(-0.3,1)-0.5=0.2, so the
            // hue moves forward across 1.0 instead of back by 0.8.
            double dh = ColorMath.FmodP(b.Item1 - a.Item1 + 0.5, 1) - 0.5;
            var c = ColorMath.Hsv(a.Item1 + dh * q, a.Item2 + (b.Item2 - a.Item2) * q, a.Item3 + (b.Item3 - a.Item3) * q);
            return new RGB((c.R * (1 - w) + w) * br, (c.G * (1 - w) + w) * br, (c.B * (1 - w) + w) * br);
        }
        /// <summary>
        /// Flips the vertical coordinate when the wave-direction option is 1.
        /// </summary>
        static double VwY(double ny) => OptNum(OVWaveDir) == 1 ? 1 - ny : ny;
        /// <summary>
        /// Clamped smoothstep: 0 for x&lt;=a, 1 for x&gt;=b.
        /// </summary>
        static double Smooth(double a, double b, double x)
        {
            double s = Math.Min(1, Math.Max(0, (x - a) / (b - a))); return s * s * (3 - 2 * s);
        }
        static RGB RowWipe(double nx, double ny, double T, int mode)
        {
            // The integer part of T counts sweeps and picks the hue; the fraction f is progress
            // within the current sweep.
            double hi = RowY(ny), f = ColorMath.FmodP(T, 1), T0 = Math.Floor(T);
            // 冰海：奇偶行各自满速扫（错一步=80ms，光不交叉）；隔线：第 1 行自左起一气呵成+10°（80ms），其余相继一步=0.85/9
            double u = mode == 2 || mode == 4 || mode == 5 ? (f - hi * 0.07) / 0.55 : mode == 3 || mode == 6 || mode == 7 ? f / 0.85 : f * 6.6 - hi * 1.1;
            // Smoothstep is applied only inside [0,1]; outside it u stays linear, so the front
            // keeps moving before and after the sweep.
            double d = u < 0 || u > 1 ? u : u * u * (3 - 2 * u);
            double nxr = (mode == 1 || mode == 3 || mode == 6 || mode == 7) && (int)hi % 2 == 1 ? 1 - nx : nx; // 冰海/隔线：奇偶行反向
            double dR = d * 1.3 - KgPressT - nxr, w0 = mode == 4 || mode == 6 ? 0.17 : mode == 5 || mode == 7 ? CcFade : 0.025;
            var brd = ColorMath.Hsv(T0 * 0.29 + hi * w0 + (mode == 5 || mode == 7 ? 0.55 * nxr : 0), 1, 1);
            // a is this sweep's hue and b the previous sweep's (T0-1), so keys the front has not
            // reached still show the old color.
            var a = brd; var b = ColorMath.Hsv((T0 - 1) * 0.29 + hi * w0 + (mode == 5 || mode == 7 ? 0.55 * nxr : 0), 1, 1);
            // Keys behind the front (dR>=0) take the new color scaled by KgBase, flashing toward
            // white with exp(-9dR); keys ahead keep the old color, dimmed near the front; Mx
            // combines either with a narrow white line exp(-500dR²).
            return Mx(dR >= 0 ? RGB.Lerp(a.Scale(KgBase), new RGB(1, 1, 1), Math.Exp(-dR * 9) * 0.55) : b.Scale(0.85 - CcHaloMin * Math.Exp(-dR * dR * 40)), new RGB(1, 1, 1).Scale(Math.Exp(-dR * dR * 500) * 0.95));
        }
        /// <summary>
        /// Inside test for the curve (x²+y²-1)³ - x²y³ = 0; points on the curve count as inside.
        /// </summary>
        static bool InHeart(double X, double Y) { double a = X * X + Y * Y - 1; return a * a * a - X * X * Y * Y * Y <= 0; }
        /// <summary>
        /// Bisects m in [0,12] for 16 steps, about 0.0002 precision, for the scale at which
        /// (X/m,Y/m) enters the heart; the curve is scale-invariant, so doubling a point doubles
        /// its result, and points outside even at 12 return about 12.
        /// </summary>
        public static double HeartR(double X, double Y)
        { double lo = 0, hi = 12; for (int i = 0; i < 16; i++) { double m = (lo + hi) / 2; if (InHeart(X / m, Y / m)) hi = m; else lo = m; } return (lo + hi) / 2; }
        internal static bool K99Aligned(int code) => code >= 4 && code <= 56 || code >= 224 && code <= 231;
        /// <summary>
        /// Priority: dropped keys get 9, far outside any heart; added keys use HeartXY's pulled-in
        /// position; K99-aligned keys use measured centres; all others go through HeartAt with the
        /// same centre, unit and 0.73 vertical factor (88*0.73 = 64.24, the divisor in HeartXY).
        /// </summary>
        static double HeartK(KeySlot k)
        {
            int code = KeyFit.HeartCode(k);
            if (code != 0 && KeyFit.HeartDropped(code)) return 9;             // 链透空、过渡区清空
            if (code != 0 && KeyFit.HeartAdded(code) && HeartXY(k) is (double xh, double yh)) return HeartR(xh, yh);
            if (code != 0 && K99Aligned(code) && K99Pos.TryGetValue(code, out var pt))
                return HeartR((pt.X - 353 + 0.05 * (pt.Y - 129)) / 88, -(pt.Y - 129) / (88 * 0.73) + 0.25);   // K99 实测键心（非键域重算）
            return HeartAt(k.Cx / KeyMap.Canvas.Width, k.Cy / KeyMap.Canvas.Height, 353, 129, 88);              // 其余键：画布坐标经 KeyFit 标定
        }
        // 设备键坐标 (X,Y) → 爱心归一坐标；链透空键返回 null
        internal static (double X, double Y)? HeartXY(KeySlot k)
        {
            int code = KeyFit.HeartCode(k);
            if (code != 0 && KeyFit.HeartDropped(code)) return null;
            double sx, sy;
            // For the fallback, multiplying and then dividing by the canvas size cancels out, so
            // it reduces to k.Cx*f.Ax+f.Bx and k.Cy*f.Ay+f.By.
            if (code != 0 && K99Aligned(code) && K99Pos.TryGetValue(code, out var pt)) { sx = pt.X; sy = pt.Y; }                               // K99 实测键心优先
            else { var f = KeyFit.Current; sx = k.Cx / KeyMap.Canvas.Width * KeyMap.Canvas.Width * f.Ax + f.Bx; sy = k.Cy / KeyMap.Canvas.Height * KeyMap.Canvas.Height * f.Ay + f.By; }
            double xh = (sx - 353d + 0.05 * (sy - 129d)) / 88d, yh = -(sy - 129d) / 64.24d + 0.25;
            // 新增键位于整心外侧——按 R=RainbowSpin 内收，闭合整心形状
            if (code != 0 && KeyFit.HeartAdded(code))
            { double r = HeartR(xh, yh); if (r > RainbowSpin) return (xh * RainbowSpin / r, yh * RainbowSpin / r); }                 // 外侧键并入整心
            return (xh, yh);
        }
        /// <summary>
        /// Same mapping as HeartXY's fallback, with the centre and unit passed in and a fraction of
        /// the canvas as input.
        /// </summary>
        static double HeartAt(double x, double y, double cx, double cy, double u) { var f = KeyFit.Current; double nx = x * KeyMap.Canvas.Width * f.Ax + f.Bx, ny = y * KeyMap.Canvas.Height * f.Ay + f.By; return HeartR((nx - cx + 0.05 * (ny - cy)) / u, -(ny - cy) / (u * 0.73) + 0.25); }
        // 爱心火心跳：y=max(e^{-((t-0.08)/0.050)^2}, 0.7·e^{-((t-0.30)/0.06)^2})，周期 1.15
        static double Beat(double t) { double p = ColorMath.FmodP(t, 1.15); return Math.Max(Math.Exp(-Math.Pow((p - 0.08) / 0.050, 2)), 0.7 * Math.Exp(-Math.Pow((p - 0.30) / 0.06, 2))); }
        /// <summary>
        /// dr is a diagonal phase moving with time; option 1 of the flow mode adds sine ripples and
        /// per-position hash noise.
        /// </summary>
        static (double dr, double mod) FlowBand(double t, double x, double y)
        {
            double dr = t * 0.1 - x * 0.31 + y * 0.1;
            // 规律流动：原波束；混沌流动：叠 0.028sin(y*9+x*4+0.7t)+0.016sin(x*13-y*6-t*0.5)+(hash-.5)*0.016
            double m5 = OptNum(OFlowMode) == 1
                ? 0.028 * Math.Sin(y * 9 + x * 4 + 0.7 * t) + 0.016 * Math.Sin(x * 13 - y * 6 - t * 0.5) + (ColorMath.Hash((int)(x * 1000), (int)(y * 1000)) - 0.5) * 0.016 : 0;
            // dst is the distance of 2*(dr+m5-0.1) to the nearest integer, in [0,0.5]; mod is 0 at
            // band centres and reaches 1 at dst>=0.32, e.g. dst=0.16 gives g=0.5 and mod=0.5.
            double f = ColorMath.FmodP((dr + m5 - 0.1) * 2, 1), dst = Math.Min(f, 1 - f), g = Math.Max(0, Math.Min(1, dst / 0.32)), mod = g * g * (3 - 2 * g);
            return (dr, mod);
        }
        // ——————————————————— 效果音乐 ———————————————————
        static ReactiveEffect Mus(string name, MusFn f) => new ReactiveEffect(name, (k, nx, ny, lit, m, frame) => f(k, nx, ny, lit, m)) { Ambient = true, Music = true, RenderT = (nx, ny, ks, tr) => RenderMusic(f, nx, ny, ks, tr) };
        static double C01(double v) => Math.Max(0, Math.Min(1, v));
        static RGB SoftBar(System.ValueTuple<double, double, double>[] st, Music m, double t, double nx, double ny, KeySlot k)
        {
            double px = C01(nx);
            double h = Math.Min(ComboGap, SoftSpecs.Band(m, t, px));
            // dy is how far the bar top, in rows, lies past this key's row; e.g. MusTop=5, h=0.5,
            // curRow=3 gives 3-2=1 and lit≈0.83.
            double curRow = MusRow(ny), dy = h * (MusTop + 1) - (MusTop - curRow);
            double s = C01(dy / 1.35), lit = s * s * (3 - 2 * s);
            // Color runs along a gradient drifting with time and turns toward white only where dy
            // exceeds 1, fully by dy=4.
            var c = RGB.Lerp(HGrad(st, px * RainbowSpin + t * CcMinStart), new RGB(1, 1, 1), KgNearWhite * C01((dy - 1) / 3.0));
            return c.Scale(SoftFade.Value(t, k, lit));
        }
        /// <summary>
        /// Returns the index of the first Released entry at or above v, so Released must be
        /// ascending; beyond the last entry, the same major.minor adds the build difference (last
        /// 1.4.2, v 1.4.5 → Length-1+3), otherwise 1+build.
        /// </summary>
        static int ReleaseOrdinal(Version v)
        { for (int i = 0; i < Released.Length; i++) if (Released[i] >= v) return i; var last = Released[^1]; return Released.Length - 1 + (v.Major == last.Major && v.Minor == last.Minor ? v.Build - last.Build : 1 + v.Build); }
        public static bool IsNewVersion(string since)
        {
            // False when the assembly has no version or since is unparsable; only major, minor and
            // build are compared.
            if (typeof(ReactiveEffect).Assembly.GetName().Version is not Version mine || !Version.TryParse(since, out var since2)) return false;
            var cur = new Version(mine.Major, mine.Minor, mine.Build);
            if (since2 >= cur) return true;
            return ReleaseOrdinal(cur) - ReleaseOrdinal(since2) < 3;
        }
        /// <summary>
        /// New if the name itself, its family's base name, or the show category it belongs to is
        /// listed.
        /// </summary>
        public static bool IsNew(string name) => NewEffects.Contains(name)
            || (Family(name) is (string n1, _, _) && NewEffects.Contains(n1))
            || (ShowStore.DisplayName(name) is not null && NewEffects.Contains(ShowStore.IsMusic(name) ? "音乐灯光秀" : "灯光秀"));
        /// <summary>
        /// Smoothsteps between consecutive ring colors; the last fades back into the first.
        /// </summary>
        static RGB NeonRing(double u) // 三角形格子圆环循环取 9 色（rgb.js.md d 段）
        { double r = ColorMath.FmodP(u, NEON_RING.Length); int i = (int)r % NEON_RING.Length; double f = r - Math.Floor(r), s = f * f * (3 - 2 * f); return RGB.Lerp(NEON_RING[i], NEON_RING[(i + 1) % NEON_RING.Length], s); }
        /// <summary>
        /// The zone is the first boundary above x, and the last zone is used past all boundaries;
        /// in the 0.015 before each inner boundary the color blends toward the next zone's starting
        /// color.
        /// </summary>
        static RGB NeonColor(double x, double t) // 左→右 5 区，壁间宽 3% smoothstep 过渡，区内流转 c=NEON_RING(i+t/6+0.4a)
        { int z = System.Array.FindIndex(NEON_ZONES, e => x < e); if (z < 0) z = NEON_ZONES.Length - 1; double lo = z == 0 ? 0 : NEON_ZONES[z - 1], a = C01((x - lo) / (NEON_ZONES[z] - lo)); var c = NeonRing(z + t / 6 + CcHaloMin * a); if (z + 1 >= NEON_ZONES.Length) return c; double w = C01((x - (NEON_ZONES[z] - 0.015)) / 0.03); return RGB.Lerp(c, NeonRing(z + 1 + t / 6), w); }
        /// <summary>
        /// Fraction lit for this row: with m=6 and h=0.5, rows 3 to 5 get 1 and rows 0 to 2 get 0.
        /// </summary>
        static double BarLit(double h, double ny) { double m = MusGeo.Current.Rows, row = MusRow(ny); return C01((h - (m - 1 - row) / m) * m); }
        static bool PeakNear(double pk, double h) => PeakRow(pk) >= PeakRow(h) - 1; // 峰值行以上 1 行留底，不抢低音节奏
        /// <summary>
        /// Converts a level in [0,1] to a row index m-1-floor(p*m), clamped so p=1 maps to row 0
        /// and not -1.
        /// </summary>
        static double PeakRow(double p) { double m = MusGeo.Current.Rows; return m - 1 - Math.Min(m - 1, Math.Floor(p * m)); }
        static double MusRow(double ny) => Rd(ny * MusTop); // 从下往上行序
        static double MusTop => MusGeo.Current.Rows - 1;
        static (double, double) MusCenter(string key) { var g = MusGeo.Current; return g.FromK99(Centers.Get(key, null, g)); } // 设备编码 → 归一坐标
        /// <summary>
        /// Piecewise-linear lookup; the index is capped so v=1 lands at the end of the last
        /// segment; e.g. 5 entries and v=0.6 give s=2.4, blending entries 2 and 3 by 0.4.
        /// </summary>
        static RGB Fire(double v) { double s = C01(v) * (FIRE.Length - 1); int i = Math.Min(FIRE.Length - 2, (int)s); return RGB.Lerp(FIRE[i], FIRE[i + 1], s - i); }
        static RGB Heat(double v) { double s = C01(v) * (HEAT.Length - 1); int i = Math.Min(HEAT.Length - 2, (int)s); return RGB.Lerp(HEAT[i], HEAT[i + 1], s - i); }
        static RGB LoopWipe(System.ValueTuple<double, double, double>[] st, double nx, double ny, double T, double heads, double lag)
        {
            // y is a box-shaped distance from the centre, wider horizontally; l is this key's
            // sweep progress, delayed by LoopPos and by y*lag, with k the sweep index and f its
            // fraction.
            double n = st.Length, y = Math.Max(Math.Abs((nx - 0.38) * 4) - 1.5, Math.Abs(ny - 0.5)), l = (T - LoopPos(nx, ny)) * heads - y * lag, k = Math.Floor(l), f = l - k;
            // The background crossfades from the previous palette stop to the current one within
            // the first 0.08*heads of each step, while the white head decays from 0.5.
            var bg = RGB.Lerp(HGrad(st, (k - 1) / n), HGrad(st, k / n), Smooth(0, 0.08 * heads, f)); double head = Math.Exp(-f / (0.05 * heads)) * 0.5;
            double ret = 1 - 0.25 * Smooth(KgRetreat, 1, f); return RGB.Lerp(bg.Scale(0.92 * ret), new RGB(1, 1, 1), head);
        }
        /// <summary>
        /// Ranges are tested in order and the first match wins; code 0 falls into class 7.
        /// </summary>
        static int KeyKind(KeySlot k) => k.Code is >= 4 and <= 29 or >= 45 and <= 56 ? 0 : k.Code is >= 30 and <= 39 ? 1 : k.Code is 41 or >= 58 and <= 69 ? 2 : k.Code is >= 79 and <= 82 ? 4 : k.Code is >= 73 and <= 78 ? 5 : k.Code is >= 83 and <= 99 ? 6 : k.Code is 0 or 44 ? 7 : 3; // 0字母/符号 1数字 2Esc/功能 4方向 5编辑区 6小键盘 7空格/无 3其余
        static double SineW(double t, double x, double y, out double ph) { double dx = (x - .5) * 2.7, dy = y - 0.5; ph = Math.Atan2(dy, dx) / Tau + Math.Sqrt(dx * dx + dy * dy) * 0.35 - t * .35; return 0.5 + 0.5 * Math.Sin(Tau * ph); } // s=0.5+0.5sin 2π(螺旋+0.35r-t·0.35)
        // 奶龙脸：橙底 + 双眼（绿眼、黑瞳），6 秒一轮；look 时眼珠转动，5.5 秒处眨眼
        static RGB Nailong(double t, KeySlot k, double x, double y, bool look = false)
        {
            var fit = KeyFit.Current;
            if (K99Pos.TryGetValue(k.Code, out var pt)) { x = pt.X / 655d; y = pt.Y / 240d; }
            else { x = (x * 655d * fit.Ax + fit.Bx) / 655d; y = (y * 240d * fit.Ay + fit.By) / 240d; }
            double cyc = (t % 6 + 6) % 6;
            double Ease(double a, double b) { double s = Math.Clamp((cyc - a) / (b - a), 0, 1); return s * s * (3 - 2 * s); }
            double lookX = look ? -0.045 * Ease(1, 1.3) + CcHaloTaper * Ease(2.3, 2.7) - 0.045 * Ease(3.8, 4.1) : 0;
            double lookY = look ? -0.07 * Ease(3.8, 4.1) + 0.07 * Ease(4.8, 5.1) : 0;
            double eyeR = look ? 0.33 : 0.28, pupilR = look ? KgNearWhite : KgSoftEdge;
            // Blink is a triangle 0.12 s wide around 5.5 s; open is divided into sy and py, so its
            // floor CcMinStart sets how flat the eyes get.
            double blink = Math.Max(0, 1 - Math.Abs(cyc - 5.5) / 0.12), open = Math.Max(CcMinStart, 1 - blink);
            var col = new RGB(1, 0.62, 0);
            foreach (double ex in new[] { 0.20687022900763358, 0.5473282442748092 })
            {
                double sx = (x - ex) * 2.7291666666666665, sy = (y - 0.5145833333333333) / open;
                // Anti-aliased disc edge 0.05 wide; keys outside both eyes keep the orange base.
                double led = Math.Clamp(0.5 + (eyeR - Math.Sqrt(sx * sx + sy * sy)) / 0.05, 0, 1);
                if (led <= 0) continue;
                double px = sx - lookX * 2.7, py = sy - lookY / open;
                double pupil = Math.Clamp(0.5 + (pupilR - Math.Sqrt(px * px + py * py)) / 0.05, 0, 1);
                var eye = new RGB(0, 1 - pupil, 0.05 * (1 - pupil));
                col = new RGB(col.R * (1 - led) + eye.R * led, col.G * (1 - led) + eye.G * led, col.B * (1 - led) + eye.B * led);
            }
            return col;
        }
        /// <summary>
        /// On the rising half of the wave (cos&gt;0) a power curve is used, otherwise a smoothstep
        /// from 0.35.
        /// </summary>
        static double SineStep(double w, double ph)
        {
            if (Math.Cos(Tau * ph) > 0) return Math.Pow(Math.Clamp((w - CcMinStart) / RainbowEmit, 0, 1), 1.6);
            double s = Math.Clamp((w - 0.35) / CcFlashWhite, 0, 1); return s * s * (3 - 2 * s);
        }
        /// <summary>
        /// Only known custom-color names with parseable hex are overridden; the finally block
        /// restores the previous override, so nested calls unwind correctly.
        /// </summary>
        public static T WithCustomColor<T>(string n, string hex, Func<T> body)
        {
            if (hex is null || n is null || !CustomColorKeys.ContainsKey(n)) return body();
            RGB c; try { c = ColorMath.Hex(hex); } catch { return body(); }
            var prevName = ccOvName; var prev = ccOv; ccOvName = n; ccOv = c;
            try { return body(); } finally { ccOvName = prevName; ccOv = prev; }
        }
        /// <summary>
        /// An active override wins; otherwise the setting is parsed once and cached, falling back
        /// to white when metadata is missing or parsing fails.
        /// </summary>
        public static RGB CustomColor(string n) => ccOvName != null && ccOvName == n ? ccOv : ccCache.GetOrAdd(n, _ =>
        {
            if (CustomColorKeys.TryGetValue(_, out var meta))
                try { return ColorMath.Hex(Settings.Get(meta.Item1, meta.Item2)); } catch { }
            return new RGB(1, 1, 1);
        });
        public static string CustomHex(string n)
        { var c = CustomColor(n); return $"#{(int)Math.Round(c.R * 255):X2}{(int)Math.Round(c.G * 255):X2}{(int)Math.Round(c.B * 255):X2}"; }
        public static void SetCustomColor(string n, string hex)
        {
            if (!CustomColorKeys.ContainsKey(n)) return;
            // If Hex throws, neither the cache nor the setting changes; on success the stored
            // value is the normalized hex.
            try { ccCache[n] = ColorMath.Hex(hex); Settings.Set(CustomColorKeys[n].Item1, CustomHex(n)); } catch { }
        }
        static RGB[] HeartPick(EffectOpt o, RGB[][] sets, params EffectOpt[] custom)
        { int i = (int)OptNum(o); return i < 0 || i >= sets.Length ? custom.Select(OptColor).ToArray() : sets[i]; }
        public static string PaletteOffNote(string name, string prefix)
            => OptsFor(name).Any(o => o.Key == OLakeCMode.Key) && OptValue(OLakeCMode, prefix) == "1" ? "单色：配色不生效，颜色去「参数」改" : null;
    }
}
