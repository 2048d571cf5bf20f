/*
 * Builds per-key colour frames for a keyboard lighting effect. ComboCounter reads the press
 * history to get a combo count and draws it as dot-matrix digits on the key rows, with shake,
 * expanding halo rings and white press flashes. HeartCell and CrossCell work out one key's colour
 * from recent presses or sources. The ambient, music, grid and Welnora adapters wrap a per-key or
 * per-index function in a RenderFn closure that ignores the press list and held set and passes a
 * default Transform. Each frame ends by handing L and a colour function or array to Pack or
 * TrendPack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    // 用户自定义颜色：读不到时退回白色.
    static RGB CustomColor(string key)
    {
        // Any exception from the dictionary lookup, the settings read or the hex parse gives
        // white, for example a key that is missing from CustomColorKeys.
        try
        {
            // If the stored setting is null, the entry's Def value is parsed instead.
            return ColorMath.Hex(Settings.String(CustomColorKeys[key].Key) ?? CustomColorKeys[key].Def);
        }
        catch
        {
            return new RGB(1, 1, 1);
        }
    }

    // =================== combo counter ===================
    // 连击数以点阵数字画在键盘底部几排上，数字随连击数变色、抖动.
    static byte[] ComboCounter(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        var (n, last) = Combo(ps);
        double since = now - last;
        // Full strength while the last press is within ComboGap, then a linear fall to 0 over
        // RainbowSpin; at since = ComboGap + RainbowSpin/2 fade is 0.5.
        double fade = since < ComboGap ? 1 : Math.Max(0, 1 - (since - ComboGap) / RainbowSpin);
        if (n <= 0) fade = 0;
        // Colour tiers by count: under 10, saturation grows with n (n = 5 gives 0.35); then fixed
        // hues for 10–29 and 30–59; from 60 the hue wobbles with time.
        RGB col = n < 10 ? ColorMath.Hsv(0.5, n / 10.0 * 0.7, 1)
                : n < 30 ? ColorMath.Hsv(0.13, RainbowEmit, 1)
                : n < 60 ? ColorMath.Hsv(0.03, 1, 1)
                : ColorMath.Hsv(0.94 + CcFade * Math.Sin(now * 14), 1, 1);
        // kick is 1 at the last press and decays quickly: at since = 0.1 it is about 0.41.
        double kick = Math.Exp(-since * 9);
        double bright = Math.Min(1, 0.7 + n / 50.0 * CcFlashWhite) * (KgRetreat + 0.25 * kick) * fade;
        // The shake hash is seeded by the floored tick, so the offset jumps 24 times a second
        // instead of changing smoothly.
        double tick = Math.Floor(now * 24);
        double shakeAmp = (n < 5 ? 1 : Math.Min(24, 2 + n * KgFade)) * (CcMinSpeed + CcHaloMin * kick) * fade;
        double shake = (Hash01(tick, 1) - 0.5) * 2 * shakeAmp;
        // The count is capped at 999, so Draw never gets more than three digits.
        string text = Math.Min(n, 999).ToString();

        var rows = KeyRows(L);
        // The taller font needs at least five key rows; R is the glyph height, and rowsL keeps the
        // last R rows from KeyRows.
        int[][] font = rows.Count >= 5 ? Digits : Digits4;
        int R = font[0].Length;
        var rowsL = rows.Skip(Math.Max(0, rows.Count - R)).ToList();
        double[] widths = L.Select(k => k.Rect.Width).OrderBy(v => v).ToArray();
        // One dot column is 1.05 times the key width one third of the way up the sorted widths;
        // with no keys it falls back to 30.
        double pitch = widths.Length != 0 ? widths[widths.Length / 3] * 1.05 : 30;
        double dx = Math.Clamp(shake * pitch / 32, -pitch * CcFlashWhite, pitch * CcFlashWhite);
        KeySlot? left = L.FirstOrDefault(k => k.Code == 10);
        KeySlot? right = L.FirstOrDefault(k => k.Code == EcgAt);
        KeySlot? tailKey = L.FirstOrDefault(k => k.Code == 96);
        // The midpoint of the keys with code 10 and EcgAt when both exist, otherwise the mean key
        // centre, otherwise 0; the clamped shake is then added.
        double center = (left != null && right != null ? (left.Cx + right.Cx) / 2 : L.Length != 0 ? L.Average(k => k.Cx) : 0) + dx;
        double tail = tailKey == null ? double.NaN : tailKey.Cx;

        // Takes the key in row r nearest to px and accepts it if it is within pitch*KgRetreat or
        // if px lies inside its rect; a missing row or a NaN px (no tail key) gives null.
        KeySlot? At(int r, double px)
        {
            if (r >= rowsL.Count || double.IsNaN(px)) return null;
            KeySlot b = rowsL[r].MinBy(q => Math.Abs(q.Cx - px))!;
            if (!(Math.Abs(b.Cx - px) < pitch * KgRetreat))
            {
                if (!(px >= b.Rect.Left) || !(px <= b.Rect.Right)) return null;
            }
            return b;
        }

        var lit = new HashSet<int>();

        void Draw(string t, double mid, int gap)
        {
            // Each glyph is 3 dots plus gap, with no gap after the last; two digits with gap 2 are
            // 8 dots wide, so x0 = mid − 4*pitch.
            double x0 = mid - (t.Length * (3 + gap) - gap) * pitch / 2;
            for (int r = 0; r < R; r++)
                for (int c = 0; c < t.Length; c++)
                    for (int d = 0; d < 3; d++)
                    {
                        // Each font row is a 3-bit mask with bit 2 as the leftmost dot; the
                        // character minus '0' indexes the glyph.
                        if (((font[t[c] - '0'][r] >> (2 - d)) & 1) != 1) continue;
                        KeySlot? key = At(r, x0 + (c * (3 + gap) + d + 0.5) * pitch);
                        if (key != null) lit.Add(key.Slot);
                    }
        }

        if (fade > 0 && n > 0)
        {
            // 第三位数字能否单独放在尾键那一列上
            bool fits = !double.IsNaN(tail);
            // The last digit fits at the tail only if, in every glyph row, its three dot positions
            // hit three distinct keys, each within half a pitch.
            for (int q = 0; q < R && fits; q++)
            {
                var seen = new HashSet<int>();
                for (int s = 0; s < 3; s++)
                {
                    double px = tail + (s - 1) * pitch;
                    KeySlot? t = At(q, px);
                    if (t == null || Math.Abs(t.Cx - px) > pitch * 0.5 || !seen.Add(t.Slot))
                    {
                        fits = false;
                        break;
                    }
                }
            }
            // One or two digits are centred with gap 2. For three digits, the first two stay
            // centred and the third goes alone at the tail when it fits; otherwise all three are
            // drawn with gap 1.
            if (text.Length < 3)
                Draw(text, center, 2);
            else if (fits)
            {
                Draw(text.Substring(0, 2), center, 2);
                Draw(text.Substring(2), tail, 0);
            }
            else
                Draw(text, center, 1);
        }

        // Every multiple of ten from 10 flashes the whole board for CcFlashWhite seconds after the
        // last press.
        bool crit = n >= 10 && n % 10 == 0 && since < CcFlashWhite;

        RGB Color(KeySlot k)
        {
            RGB a = RGB.Black;
            if (crit) a = col.Scale(0.55 * Math.Exp(-since * 8));
            if (fade > 0 && n > 0)
            {
                if (lit.Contains(k.Slot)) a = Mx(a, col.Scale(bright));
                foreach (Press p in ps)
                {
                    double d = now - p.T;
                    if (d > CcMinSpeed) continue;
                    // A Gaussian ring spreads from each press at 520 units per second and fades
                    // linearly to zero at CcMinSpeed; at age 0.1 its peak is at distance 52.
                    double ring = Math.Exp(-Math.Pow(Dist(k, p) - d * 520, 2) / 700) * (1 - d / CcMinSpeed);
                    a = Mx(a, col.Scale(ring * CcHaloHold * fade));
                }
            }
            foreach (Press p in ps)
            {
                // The pressed key flashes white, falling as exp(−6·age), even when the counter has
                // faded out.
                if (p.Slot == k.Slot) a = Mx(a, new RGB(1, 1, 1).Scale(Math.Exp(-(now - p.T) * 6)));
            }
            return a;
        }

        return Pack(L, Color);
    }

    // =================== heart burst ===================
    // 每次按键从按下处扩散出一个心形.
    static RGB HeartCell(KeySlot k, IReadOnlyList<Press> ps, double now, double sp)
    {
        RGB a = RGB.Black;
        foreach (Press p in ps)
        {
            // Age is scaled by sp; presses older than ComboGap in that scaled time are skipped.
            double d = (now - p.T) * sp;
            if (d > ComboGap) continue;
            double size = 30 + d * 70;
            double x = (k.Cx - p.X) / size;
            // y is negated so the heart points down on screen, and 0.25 shifts it to sit around
            // the press; size grows from 30 by 70 per scaled second.
            double y = -(k.Cy - p.Y) / size + 0.25;
            // The heart curve (x²+y²−1)³ − x²y³ is negative inside; values from 0 up to 0.05 form
            // a soft edge that fades linearly.
            double h = Math.Pow(x * x + y * y - 1, 3) - x * x * y * y * y;
            if (h < 0.05)
                a = Mx(a, new RGB(1, KgPressT, KgFade).Scale((h < 0 ? 1 : 1 - h / 0.05) * (1 - d / ComboGap)));
        }
        return a;
    }

    // =================== cross curtain ===================
    static RGB CrossCell(KeySlot k, List<(double X, double Y, double Age)> src, double U, double len, double? ledDy, int half, RGB c)
    {
        double level = 0, white = 0;
        foreach (var e in src)
        {
            double dx = Math.Abs(k.Cx - e.X) / U;
            double dy = Math.Abs(k.Cy - e.Y) / U;
            // Distances are in units of U: row rounds dy to the nearest step, while col needs dx ≥
            // 0.55 to reach step 1 (dx = 0.5 still gives col 0).
            int row = (int)Math.Floor(dy + 0.5);
            int col = (int)Math.Floor(dx + 1 - 0.55);
            double v = 0;
            if (row == 0 || col == 0)
            {
                // Keys on the source's row or column form the cross. Their hold shortens by 0.014
                // per unit along the arm but never drops below CcMinStart, and a white flash
                // covers the first 12% of len.
                double along = row == 0 && col == 0 ? 0 : row == 0 ? dx : dy;
                v = CrossCurtainLife(e.Age, Math.Max(CcMinStart, CcCoreHold - 0.014 * along) * len, CcFade * len);
                if (e.Age < 0.12 * len)
                    white = Math.Max(white, CcFlashWhite * (1 - e.Age / (0.12 * len)));
            }
            else
            {
                bool below = k.Cy > e.Y;
                // When ledDy is given, the row arm lights only on one vertical side, chosen by its
                // sign; without it both sides get half gain.
                double lean = ledDy is double o ? ((below && o < 0) || (!below && o > 0) ? 1 : 0) : 0.5;
                var arms = new (int Step, double Off)[] { (row, dx), (col, dy) };
                for (int q = 0; q < 2; q++)
                {
                    var (step, off) = arms[q];
                    // Steps beyond half are dark.
                    if (step > half) continue;
                    double gain = Math.Max(CcHaloMin, 1 - CcHaloTaper * step * off) * (step == 1 ? 1 : 0.7) * (q == 0 ? lean : 1);
                    double hold = Math.Max(CcMinStart, CcHaloHold * (step == 1 ? 1 : RainbowSpin) - 0.014 * step * off);
                    v = Math.Max(v, gain * CrossCurtainLife(e.Age, hold * len, 0.12 * len));
                }
            }
            if (v > level) level = v;
        }
        // Faint keys return black; otherwise c is blended toward white by the flash, then scaled
        // by the strongest source.
        if (level <= 0.002) return new RGB(0, 0, 0);
        return new RGB(c.R + (1 - c.R) * white, c.G + (1 - c.G) * white, c.B + (1 - c.B) * white).Scale(level);
    }

    // =================== layout helpers ===================
    static KeySlot? KeyByCode(KeySlot[] L, int code) => L.FirstOrDefault(k => k.Code == code);

    /// <summary>
    /// Keeps the keys whose centre lies within half of h from y.
    /// </summary>
    static KeySlot[] RowAt(KeySlot[] L, double h, double y) => L.Where(k => Math.Abs(k.Cy - y) < h * 0.5).ToArray();

    // =================== ambient / music adapters ===================
    static byte[] AmbientFrame(AmbFn f, double now, double sp, KeySlot[] L, Transform tr)
    {
        // Time wraps every 100000 before the speed scale and optional reversal.
        double t = now % 100000 * sp * (tr.Reverse ? -1 : 1);
        return Pack(L, k =>
        {
            // Key centres are scaled to 0..1 of the canvas, and each flip mirrors one axis.
            double x = k.Cx / KeyMap.Canvas.Width;
            double y = k.Cy / KeyMap.Canvas.Height;
            if (tr.FlipH) x = 1 - x;
            if (tr.FlipV) y = 1 - y;
            return f(t, k, x, y);
        });
    }

    /// <summary>
    /// The default Transform means no flip or reverse in these closures.
    /// </summary>
    static RenderFn AmbientRender(AmbFn f) => (now, ps, held, sp, L) => AmbientFrame(f, now, sp, L, default);

    static byte[] MusicFrame(MusFn f, double now, double sp, KeySlot[] L, Transform tr)
    {
        Music m = MusicEase.Apply(AudioMeter.Shared.Read(now), now);
        double t = now % 100000;
        // Coordinates are scaled to the MusGeo box of L rather than the canvas; Use is called
        // before Pack runs the per-key function. Time is not scaled by sp.
        MusGeo g = MusGeo.Of(L);
        MusGeo.Use(g);
        return Pack(L, k =>
        {
            double x = (k.Cx - g.X0) / g.W;
            double y = (k.Cy - g.Y0) / g.H;
            if (tr.FlipH) x = 1 - x;
            if (tr.FlipV) y = 1 - y;
            return f(m, t, x, y, k);
        });
    }

    static RenderFn MusicRender(MusFn f) => (now, ps, held, sp, L) => MusicFrame(f, now, sp, L, default);

    // =================== grid simulations ===================
    static byte[] FggFrame(string name, bool music, Func<FggCore.Grid, FggCore.Sim> make, double now, double sp, KeySlot[] L, Transform tr)
    {
        FggCore.Grid grid = FggGrid(L, tr);
        // Music grids run at speed 1 and read audio lazily through the delegate. Cells map to keys
        // by index in L, and keys beyond the cell count stay black.
        RGB[] cells = FggCore.Frame(name, now, music ? 1 : sp, grid, () => AudioMeter.Shared.Read(now).Raw, make);
        var bySlot = new Dictionary<int, RGB>();
        for (int i = 0; i < L.Length && i < cells.Length; i++)
            bySlot[L[i].Slot] = cells[i];
        return Pack(L, k => bySlot.TryGetValue(k.Slot, out var c) ? c : RGB.Black);
    }

    static RenderFn FggRender(string name, bool music, Func<FggCore.Grid, FggCore.Sim> make) =>
        (now, ps, held, sp, L) => FggFrame(name, music, make, now, sp, L, default);

    static byte[] WelnoraFrame(int id, (double, double, double)[] st, double now, double sp, KeySlot[] L, Transform tr)
    {
        double t = TransFx.Fm(now % 100000, 120);
        Music m = MusicEase.Apply(AudioMeter.Shared.Read(now), now);
        // Music level and pulse are mixed, clamped to 0..1, and passed to WelnoraEnvStep.
        double level = WelnoraMusFx.Clamp(KgRetreat * m.Level + CcFlashWhite * m.Pulse(2.2), 0, 1);
        var (env, peak) = WelnoraEnvStep(now, level);
        TrendLay lay = TrendLayOf(L);
        TrendFx.G g = lay.K.g;
        // Flips select precomputed flipped coordinate arrays from the layout instead of mirroring
        // each value.
        double[] u = tr.FlipH ? lay.UF : lay.K.U;
        double[] v = tr.FlipV ? lay.VF : lay.K.V;
        HashSet<int>? heart = null;
        double hx = g.cx, hy = g.cy;
        // Only effect 4 uses the heart: the key set is cached per L, and its centre is the mean
        // coordinate of the member keys, keeping the grid centre if there are none.
        if (id == 4)
        {
            heart = welnoraHearts.GetValue(L, k => KeyFit.HeartShape(k).Item1);
            double sx = 0, sy = 0, cnt = 0;
            for (int i = 0; i < L.Length; i++)
            {
                if (!heart.Contains(L[i].Slot)) continue;
                sx += u[i];
                sy += v[i];
                cnt++;
            }
            if (cnt > 0)
            {
                hx = sx / cnt;
                hy = sy / cnt;
            }
        }
        var input = new WelnoraMusFx.In { e = env, p = peak, k = m.Pulse(2.2), hx = hx, hy = hy };
        var outp = new RGB[L.Length];
        for (int i = 0; i < L.Length; i++)
        {
            RGB c = WelnoraMusFx.Px(id, t, u[i], v[i], heart != null && heart.Contains(L[i].Slot), in g, in input, st);
            // Each channel is clamped to 0..1 before TrendPack.
            outp[i] = new RGB(WelnoraMusFx.Clamp(c.R, 0, 1), WelnoraMusFx.Clamp(c.G, 0, 1), WelnoraMusFx.Clamp(c.B, 0, 1));
        }
        return TrendPack(L, outp);
    }

    static RenderFn WelnoraRender(int id, (double, double, double)[] st) =>
        (now, ps, held, sp, L) => WelnoraFrame(id, st, now, sp, L, default);
}
