using System;
using System.Collections.Generic;
using System.Linq;
namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    sealed partial class aft
    {
        internal byte[] lom(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
        {
            var (n, last) = Combo(ps); double since = now - last;
            // The fade is full while the last press is within ComboGap. After that it drops
            // linearly to 0 over RainbowSpin. With no combo it is forced to 0.
            double fade = since < ComboGap ? 1 : Math.Max(0, 1 - (since - ComboGap) / RainbowSpin); if (n <= 0) fade = 0;
            var col = n < 10 ? ColorMath.Hsv(0.5, n / 10.0 * 0.7, 1) : n < 30 ? ColorMath.Hsv(0.13, RainbowEmit, 1)
                : n < 60 ? ColorMath.Hsv(OrbitLead, 1, 1)
                : ColorMath.Hsv(0.94 + CcFade * Math.Sin(now * 14), 1, 1);
            double decay = Math.Exp(-since * 9), lvl = Math.Min(1, 0.7 + n / 50.0 * CcFlashWhite) * (KgRetreat + 0.25 * decay) * fade;
            bool crit = n >= 10 && n % 10 == 0 && since < CcFlashWhite;
            var allRows = KeyRows(L);
            int[] Mma(int[] codes, int row) => new ComboState { L = L, allRows = allRows }.SlotsFor(codes, row);
            int rowOff = allRows.Count >= 5 ? 1 : 0;
            var lv = new Dictionary<int, double>();
            if (fade > 0 && n > 0)
            {
                int[] row1 = Mma(new[] { 30, 31, 32, 33, 34, 35, 36, 37, 38, 39 }, rowOff);
                int[] colL = Mma(new[] { 20, 26, 8, 21, 23, 28, 24, 12, 18, 19 }, rowOff + 1);
                // Every row key first gets a dim base, so the lit keys below overwrite it.
                foreach (int i in row1) lv[i] = 0.07 * fade;
                // The number of lit row keys is n mod 10, and the last one gets full lvl. On a
                // critical multiple of ten the whole row lights. For example, n = 23 lights 3 row
                // keys and 2 column keys. n = 30 just after the press lights the full row and 3
                // column keys, the last at lvl.
                int k = crit ? row1.Length : Math.Min(n % 10, row1.Length);
                for (int i = 0; i < k; i++) lv[row1[i]] = i == k - 1 ? lvl : lvl * 0.7;
                int m = Math.Min(n / 10, colL.Length);
                for (int i = 0; i < m; i++) lv[colL[i]] = crit && i == m - 1 ? lvl : lvl * CcMinSpeed;
            }
            double[] ks = L.OrderBy(k => k.Rect.Width).Select(k => (double)k.Rect.Width).ToArray();
            // The pitch is the width a third of the way up the sorted widths, so a few wide keys
            // do not inflate it. An empty layout falls back to 30.
            double pitch = ks.Length == 0 ? 30 : ks[ks.Length / 3] * 1.05;
            // An empty layout gets zero bounds, because Min and Max throw on an empty sequence.
            double x0 = L.Length == 0 ? 0 : L.Min(k => k.Cx), x1 = L.Length == 0 ? 0 : L.Max(k => k.Cx);
            double y0 = L.Length == 0 ? 0 : L.Min(k => k.Cy), y1 = L.Length == 0 ? 0 : L.Max(k => k.Cy);
            // The edge glow is zero below 20 presses and ramps up to full at 60. It also pulses
            // with sin(now·7).
            double edge = n >= 20 ? Math.Min(1, (n - 20) / 40.0) * CcFlashWhite * (0.5 + 0.5 * Math.Sin(now * 7)) * fade : 0;
            double gk = Math.Min(1, n / 40.0), life = CcMinSpeed + CcFlashWhite * gk, ringAmp = (CcHaloHold + KgPressT * gk) * fade;
            // The key level and edge glow give br. White is scaled by br and the grid colour by 1
            // − br, so lit keys cover the pattern. Keys with no input slot get only the edge glow.
            return Pack(L, k => { double br = Math.Max(k.InputSlot >= 0 && lv.TryGetValue(k.InputSlot, out double v) ? v : 0, EdgeAt(pitch, x0, y0, x1, y1, edge, k)); return Sum(new RGB(1, 1, 1).Scale(Math.Min(1, br)), col.Scale((ringAmp * Math.Exp(-(ColorMath.FmodP(k.Cx - x0, pitch) + ColorMath.FmodP(k.Cy - y0, pitch)) / (pitch * 0.6) * life))).Scale(1 - Math.Min(1, br))); });
        }

        internal double lor(KeySlot k) { return k.Rect.Width; }
        internal double los(double v) { return v; }
        internal double lot(KeySlot k) { return k.Cx; }
        internal double lou(KeySlot k) { return k.Cx; }
        internal double lov(KeySlot k) { return k.Cy; }
        internal double lox(KeySlot k) { return k.Cy; }

        internal GalagaSim loy() { return new GalagaSim(true); }

        internal byte[] loz(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
        {
            var c = OptColor(OBeatHeart); var rc = OptColor(OBeatRippleColor);
            bool ripple = OptOn(OBeatRipple);
            // The start value of 99 means that with no presses the beat is essentially zero and
            // the ripple is off. Presses with negative age are ignored.
            double ageNow = 99;
            foreach (var p in ps) { double age = (now - p.T) * sp; if (age >= 0 && age < ageNow) ageNow = age; }
            bool full = ripple && OptOn(OBeatFull);
            // A HeartK value of 9 is left out of the reach and gets no ring. Values below 1 are
            // lit with the heart colour instead.
            double reach = full? Math.Max(1, (L.Select(HeartK).Where(v => v != 9).DefaultIfEmpty(1)).Max()) + KgRetreat : 1;
            // Each press maps to a phase from 0 to 1 over 1.6 s divided by speed, with sp floored
            // at 0.4. Only phases inside [0, 1) make rings.
            double[] phases = full? ps.Select(p => (now - p.T) * Math.Max(0.4, sp) / 1.6).Where(v => v >= 0 && v < 1).ToArray() : Array.Empty<double>();
            // This gives a double beat: a peak at age 0 and a 0.65 peak at 0.24 s. For example,
            // age 0 gives lv = 1, and age 0.24 gives about 0.28 + 0.72·0.65 ≈ 0.75.
            double bv = Math.Max(Math.Exp(-Math.Pow(ageNow / 0.07, 2)), 0.65 * Math.Exp(-Math.Pow((ageNow - 0.24) / 0.08, 2)));
            double lv = 0.28 + 0.72 * bv;
            return Pack(L, k =>
            {
                double v2 = HeartK(k);
                if (v2 < 1) return c.Scale(lv);
                if (full)
                {
                    double ic = 0;
                    // Each ring moves from 1 out to reach as its phase goes from 0 to 1, and it
                    // loses half its brightness along the way.
                    if (v2 != 9) foreach (double ph in phases) { double dd = v2 - (1 + ph * (reach - 1)); if (Math.Abs(dd) < KgRetreat) ic = Math.Max(ic, 0.7 * Math.Exp(-Math.Pow(dd / 0.22, 2)) * (1 - 0.5 * ph)); }
                    return rc.Scale(ic);
                }
                // Without full mode there is one ripple. It travels 2.6 units per second from the
                // newest press and is gone after 1.1 s.
                double inten = ripple && ageNow < 1.1 ? 0.7 * Math.Exp(-Math.Pow((v2 - 1 - ageNow * 2.6) / 0.22, 2)) * (1 - ageNow / 1.1) : 0;
                return rc.Scale(inten);
            });
        }

        internal byte[] lpc(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
        {
            var s1 = ReactiveEffect.galagaPlay.Value; double sel = Fx3SelOf(Fx3Board());
            int Mmi(int slot) => SlotCode(L, slot);
            // A new board selection restarts the game. LastPress is set to the newest press so
            // that existing presses are not replayed as input.
            if (sel != galagaSel) { galagaSel = sel; ReactiveEffect.galagaPlay.Value = s1 = new GalagaSim(true); foreach (var w in ps) s1.LastPress = Math.Max(s1.LastPress, w.T); }
            int l = 0, e = 0;
            // Only presses newer than LastPress count, and they are taken in time order. Keys
            // mapping to 79 add to l, 80 subtracts from l, and 44 counts into e.
            foreach (var p in ps.OrderBy(p => p.T)) if (p.T > s1.LastPress) { s1.LastPress = p.T; var rl = Mmi(p.Slot); if (rl == 79) l++; else if (rl == 44) e++; else if (rl == 80) l--; }
            var hl = held.Select(Mmi).ToHashSet();
            // The held direction is +1 for 79 and −1 for 80. Holding both cancels out.
            s1.Input(l, (hl.Contains(79) ? 1 : 0) - (hl.Contains(80) ? 1 : 0), e, hl.Contains(44));

            var g = s1.Frame(now);
            return Pack(L, k =>
            {
                var ci = Mmi(k.Slot);
                // The keys used for control stay dark so they are not drawn as game cells.
                if (ci == 79 || ci == 44 || ci == 80) return RGB.Black;
                if (k.InputSlot < 0) return RGB.Black;
                return FcGrid.At(g, k);
            });
        }

        internal byte[] lpe(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
        {
            var pick = HolePick();
            var ring = OptColor(OHoleRing);
            var geo = HoleGeometry(L, OptPrefix); double hx = geo.Cx, hy = geo.Cy, R = geo.R;
            // The time is wrapped to keep the angle argument bounded.
            double w = 2.4 * sp, t = now % 10000;
            var polar = HoleRingPolar(L, OptPrefix, hx, hy);
            // Faster speed gives a shorter flight. The Max keeps a very small sp from stretching
            // the flight without limit.
            double fly = 0.38 / Math.Max(CcFlashWhite, sp);
            // A press stays a body for 0.12 s of key flash, plus the flight, plus 3.5 s of orbit.
            // Its colour comes from a hash of its time and slot, so it stays the same from frame
            // to frame.
            var bodies = ps.Where(p => now - p.T < 0.12 + fly + 3.5)
                .Select(p => { double ph = Hash01(p.T, p.Slot); return (p, col: pick(ph), ic: Math.Atan2(p.Y - hy, p.X - hx), pr: Hypot(p.X - hx, p.Y - hy), tp: p.T + 0.12 + fly); }).ToList();
            return Pack(L, k =>
            {
                double dx = k.Cx - hx, dy = k.Cy - hy;
                double rk = Hypot(dx, dy), ik = Math.Atan2(dy, dx);
                double rb = polar != null ? HoleRadius(polar, ik) : R;
                // Keys inside 0.62 of the local radius form the hole and always stay black.
                if (rk < rb * 0.62) return RGB.Black;
                bool relevant = polar != null && BattleyeHoleMute.Contains(k.Code);
                // Keys in BattleyeHoleMute get no ring glow when polar data exists.
                double grid = relevant? 0.0 : Math.Exp(-Math.Pow((rk - rb) / (rb * 0.24), 2));
                double idle = 0.5 + 0.5 * Math.Cos(2 * (ik - w * t));
                double coreLum = grid * (0.4 + CcMinSpeed * idle) + (rk > rb && !relevant? 0.12 * Math.Exp(-(rk - rb) / 60) : 0);
                double er = 0, eg = 0, eb = 0, max = 0;
                foreach (var (p, pc, ic, pr, tp) in bodies)
                {
                    double dn = now - p.T;
                    if (dn < 0.12)
                    {
                        if (p.Slot == k.InputSlot) { er = Math.Max(er, pc.R); eg = Math.Max(eg, pc.G); eb = Math.Max(eb, pc.B); max = Math.Max(max, 1); }
                        continue;
                    }
                    double bright;
                    // During the flight u runs from 0 to 1. The radius shrinks by u² while the
                    // angle advances 1.3 rad, so the body spirals in. For example, u = 0.5 gives
                    // 0.75·pr and ic + 0.325. A second, dimmer copy trails behind by KgPressT in
                    // u.
                    if (now < tp)
                    {
                        double u = (dn - 0.12) / fly, u2 = u * u;
                        double cr = pr * (1 - u2), th = ic + 1.3 * u2;
                        double dist = hx + cr * Math.Cos(th), dsy = hy + cr * Math.Sin(th);
                        bright = Math.Exp(-(Math.Pow(k.Cx - dist, 2) + Math.Pow(k.Cy - dsy, 2)) / 650);
                        double us = Math.Max(0, u - KgPressT), u2s = us * us;
                        double crb = pr * (1 - u2s), thb = ic + 1.3 * u2s;
                        var bx = hx + crb * Math.Cos(thb); var by = hy + crb * Math.Sin(thb);
                        bright = Math.Max(bright, KgFade * Math.Exp(-(Math.Pow(k.Cx - bx, 2) + Math.Pow(k.Cy - by, 2)) / 500));
                        er = Math.Max(er, pc.R * bright); eg = Math.Max(eg, pc.G * bright); eb = Math.Max(eb, pc.B * bright); max = Math.Max(max, bright);
                    }
                    else
                    {
                        // After arrival the body orbits along the ring from ic + 1.3, where the
                        // flight ended. Its angular spread widens with age and it fades over about
                        // 2.2 s, plus a quick e^(-7t) flash. Bodies here add together, while in
                        // flight they take the maximum.
                        double tq = now - tp, td = ic + 1.3 + w * tq, vr = KgNearWhite + tq * 0.5;
                        double intn = grid * Math.Exp(-Math.Pow(WrapAngle(ik - td), 2) / vr) * Math.Exp(-tq / 2.2) * 1.3
                                    + grid * Math.Exp(-tq * 7) * CcMinSpeed;
                        er += pc.R * intn; eg += pc.G * intn; eb += pc.B * intn; max += intn;
                    }
                }
                // Bodies dim the ring underneath them by at most 85%, so the ring never fully
                // disappears.
                double keep = 1.0 - Math.Min(0.85, max);
                return new RGB(Math.Min(1, ring.R * coreLum * keep + er), Math.Min(1, ring.G * coreLum * keep + eg), Math.Min(1, ring.B * coreLum * keep + eb));
            });
        }

        internal string lpf((string, string[]) p) { return "猫爪偷键·" + p.Item1; }

        internal bool lpg(ReactiveEffect r)
        {
            // This returns true only when the effect name is not in this list and neither
            // NoOverlay check claims it.
            return !new[] { "余辉(白色 + 彩虹底)", "反向余辉", "星光 + 余辉", "彩虹涟漪 + 流动底", "打字速度", "染色", "彩虹染色", "暗涟漪", "黑洞", "常亮涟漪" }.Contains(r.Name)
                && !Fx3NoOverlay(r.Name) && !Fx4NoOverlay(r.Name);
        }

        internal RGB lph(double t, KeySlot k, double x, double y)
        {
            double c = 0.5 + 0.55 * Math.Sin(t * 1.5);
            return ColorMath.Hsv(0.5 + 0.08 * Math.Sin(t * CcFlashWhite), RainbowSpin, 1).Scale(Math.Exp(-Math.Pow((x - c) / 0.07, 2)));
        }

        internal RGB lpi(double t, KeySlot k, double x, double y)
        {
            double c = 0.5 + 0.5 * Math.Sin(x * 4 - t * ComboGap);
            return new RGB(c, KgPressT * c + RainbowEmit * (1 - c), KgRetreat * c + (1 - c));
        }

        internal RGB lpj(double t, KeySlot k, double x, double y)
        {
            int col = (int)(x * 22);
            // Each of 22 columns falls at its own hashed speed and offset. The exponent is 9 on
            // one side of the head and 40 on the other, giving a soft tail and a sharp front.
            double d = ColorMath.FmodP(t * (KgFade + ColorMath.Hash(col, 1) * 0.4) + ColorMath.Hash(col, 2) * 5, 1.6) - CcHaloHold - y;
            double v = d >= 0 ? Math.Exp(-d * 9) : Math.Exp(d * 40);
            return new RGB(0.25 * v, 0.55 * v, v);
        }

        internal RGB lpk(double t, KeySlot k, double x, double y)
        {
            double ph = t * (CcMinSpeed + ColorMath.Hash(k.Slot, 5) * ComboGap) + ColorMath.Hash(k.Slot, 6) * 40;
            // The 14th power turns the sine into short, sparse flashes.
            double tw = Math.Pow(Math.Max(0, Math.Sin(ph)), 14);
            double dens = OptNum(OStarDens);
            bool two = OptNum(OStarMode) == 1;
            // The cycle index changes every twinkle period. With density below 1 or in two-colour
            // mode, a different hashed subset of keys and colours is picked each cycle.
            long cyc = dens < 0.999 || two ? (long)Math.Floor(ph / Tau) : 0;
            if (dens < 0.999 && ColorMath.Hash(k.Slot * 7919L + cyc, 9) >= dens) tw = 0;
            RGB c = two ? OptColor(ColorMath.Hash(k.Slot * 7919L + cyc, 10) < CcFlashWhite ? OStarAlt : OStarMain) : ColorMath.Hsv(ColorMath.Hash(k.Slot, 7), 0.55, 1);
            return new RGB(c.R * tw, c.G * tw, c.B * tw);
        }

        internal RGB lpl(double t, KeySlot k, double x, double y)
        {
            double c = t / (2.6 + ColorMath.Hash(k.Slot, 81) * 2.4) + ColorMath.Hash(k.Slot, 82) * 9;
            // Each key draws a new hue every whole cycle. Its cycle lasts from 2.6 to 5.0 s.
            double n = Math.Floor(c);
            return ColorMath.Hsv(ColorMath.Hash(k.Slot * 31 + (int)n, 83), CcCoreHold, 1).Scale(0.12 + KgBase * Math.Pow(Math.Sin((c - n) * Math.PI), 0.7));
        }

        internal RGB lpm(double t, KeySlot k, double x, double y)
        {
            double b = 0.5 + 0.5 * Math.Sin(x * 5.5 + t * CcMinSpeed + Math.Sin(y * 3 + t * 0.4) * 2.2);
            double c = 0.5 + 0.5 * Math.Sin(x * OrbitPeriod - t * 0.25);
            var stops = AuroraStops();
            return (stops != null ? LineGrad(stops, c) : ColorMath.Hsv(0.33 + CcCoreHold * c, 0.85, 1)).Scale(0.08 + 0.92 * Math.Pow(b, 1.8));
        }

        internal RGB lpn(double t, KeySlot k, double x, double y)
        {
            return ColorMath.Hsv((Math.Sin(x * 9 + t) + Math.Sin(y * 7 - t * 1.3) + Math.Sin((x + y) * 6 + t * 0.7) + Math.Sin(Hypot(x - 0.5, y - 0.5) * 12 - t * 1.1)) / 8 + 0.5 + t * 0.04, 1, 1);
        }

        internal RGB lpo(double t, KeySlot k, double x, double y)
        {
            double b = 0.5 + 0.5 * Math.Sin(x * 8 - t * 1.6 + Math.Sin(y * 4 + t) * 1.5);
            return ColorMath.Hsv(0.52 + DiagHold * b, RainbowEmit, CcHaloHold + RainbowSpin * b);
        }

        internal RGB lpp(double t, KeySlot k, double x, double y)
        {
            double b = 0.5 + 0.25 * Math.Sin(x * 19 + t * 5.5 + Math.Sin(t * 2.7 + x * 7) * 2) + 0.25 * Math.Sin(x * 11 - t * 4.1 + y * 5);
            double c = Math.Pow(y, 1.4) * (KgFade + KgRetreat * b);
            return new RGB(Math.Min(1, c * 1.8), Math.Pow(Math.Min(1, Math.Max(0, c * 1.6 - 0.35)), 2), Math.Min(1, Math.Max(0, c * 2.2 - 1.5)));
        }

        internal RGB lpq(double t, KeySlot k, double x, double y)
        {
            double ph = ColorMath.FmodP(t / 1.15, 1);
            // There are two beats per 1.15 s cycle, at 0.08 and 0.27 of the phase.
            double v = Math.Min(1, Math.Exp(-Math.Pow(ph - 0.08, 2) / 0.0018) + 0.65 * Math.Exp(-Math.Pow(ph - 0.27, 2) / 0.0018));
            return new RGB(v * (1 - Hypot(x - 0.5, (y - 0.5) * 0.4) * RainbowEmit), 0, v * 0.08);
        }

        internal RGB lpr(double t, KeySlot k, double x, double y)
        {
            // There are six rows, each with its own hashed speed, offset and hue.
            int row = (int)(y * 6);
            double d = ColorMath.FmodP(t * (0.35 + ColorMath.Hash(row, 8) * CcFlashWhite) + ColorMath.Hash(row, 9) * 9, 2.2) - CcFlashWhite - x;
            double v = d >= 0 ? Math.Exp(-d * 7) : Math.Exp(d * 60);
            return ColorMath.Hsv(ColorMath.Hash(row, 10), 0.4, 1).Scale(v);
        }

        internal RGB lps(double t, KeySlot k, double x, double y)
        {
            int col = (int)(x * 22);
            double d = ColorMath.FmodP(t * (0.5 + ColorMath.Hash(col, 11) * 0.5) + ColorMath.Hash(col, 12) * 6, 1.6) - CcHaloHold - y;
            double v = d >= 0 ? Math.Exp(-d * 6) : Math.Exp(d * 40);
            return ColorMath.Hsv(col / 22.0 + t * 0.05, 1, 1).Scale(v);
        }

        internal RGB lpt(double t, KeySlot k, double x, double y)
        {
            double r = Hypot(x - 0.5, (y - 0.5) * 0.37);
            return ColorMath.Hsv(r * RainbowSpin - t * DiagHold, RainbowEmit, 1).Scale(Math.Pow(0.5 + 0.5 * Math.Sin(r * 16 - t * 3), 3));
        }

        internal RGB lpu(double t, KeySlot k, double x, double y)
        {
            bool even = ((int)(x * 20) + (int)(y * 6)) % 2 == 0;
            double ph = ColorMath.FmodP(t / RainbowEmit, 2);
            // Over the 2-unit phase, even cells light during the first half and odd cells during
            // the second. The hue steps every 1.8 s.
            double v = even ? Math.Max(0, Math.Sin(ph * Math.PI / 2 * 2)) : Math.Max(0, -Math.Sin(ph * Math.PI / 2 * 2));
            return ColorMath.Hsv(Math.Floor(t / 1.8) * 0.13 + (even ? 0 : 0.5), RainbowEmit, 1).Scale(RainbowEmit * v);
        }

        internal RGB lpv(double t, KeySlot k, double x, double y)
        {
            double v = 0.55 + 0.25 * Math.Sin(t * (7 + ColorMath.Hash(k.Slot, 13) * 5) + ColorMath.Hash(k.Slot, 14) * 20) + CcHaloHold * Math.Sin(t * (17 + ColorMath.Hash(k.Slot, 15) * 9));
            return new RGB(v, v * CcCoreHold, v * 0.08);
        }

        internal RGB lpw(double t, KeySlot k, double x, double y)
        {
            double p = ColorMath.FmodP(y * RainbowEmit + x * KgPressT - t * 0.05, 1) * 4;
            int i = (int)p;
            // p lies in [0, 4). The next index is clamped to 4, so SUNSET needs five entries.
            return RGB.Lerp(SUNSET[i], SUNSET[Math.Min(i + 1, 4)], p - i);
        }

        internal RGB lpx(double t, KeySlot k, double x, double y)
        {
            double scan = Math.Exp(-Math.Pow((y - ColorMath.FmodP(t * 0.35, 1.3) + KgPressT) / 0.07, 2));
            RGB c = x + CcHaloHold * Math.Sin(y * 5 + t) < 0.5 ? new RGB(0.5, 0, 0.35) : new RGB(0, CcFlashWhite, KgFade);
            return new RGB(Math.Min(1, c.R + scan * CcFlashWhite), Math.Min(1, c.G + scan), Math.Min(1, c.B + scan));
        }

        internal RGB lpy(double t, KeySlot k, double x, double y)
        {
            double v = 0;
            for (int i = 0; i < 8; i++)
            {
                double cx = 0.5 + KgFade * Math.Sin(t * (0.21 + ColorMath.Hash(i, 16) * CcHaloHold) + ColorMath.Hash(i, 17) * 9);
                double cy = 0.5 + KgFade * Math.Sin(t * (0.33 + ColorMath.Hash(i, 18) * CcHaloHold) + ColorMath.Hash(i, 19) * 9);
                double glow = 0.4 + CcMinSpeed * Math.Pow(Math.Max(0, Math.Sin(t * (RainbowSpin + ColorMath.Hash(i, 20)) + ColorMath.Hash(i, 21) * 9)), 2);
                v = Math.Max(v, Math.Exp(-(Math.Pow(x - cx, 2) + Math.Pow((y - cy) * 0.37, 2)) / 0.0025) * glow);
            }
            return new RGB(v * KgRetreat, v, v * DiagHold);
        }

        internal RGB lpz(double t, KeySlot k, double x, double y)
        {
            double ax = Math.Abs(x - 0.5) * 2;
            double ay = Math.Abs(y - 0.5) * 0.74;
            double s = Math.Sin(ax * 9 + t) + Math.Sin(ay * 11 - t * ComboGap) + Math.Sin((ax + ay) * 7 + t * CcMinSpeed);
            return ColorMath.Hsv(s / 6 + t * 0.05, 1, 0.35 + 0.65 * (0.5 + 0.5 * Math.Sin(s * 2)));
        }

        internal RGB lqa(double t, KeySlot k, double x, double y)
        {
            double sweep = Math.Exp(-ColorMath.FmodP(Math.Atan2((y - 0.5) * 0.37, x - 0.5) / Tau - t * 0.35, 1) * 7);
            double rings = Math.Exp(-Math.Pow(ColorMath.FmodP(Hypot(x - 0.5, (y - 0.5) * 0.37) * 6, 1) - 0.5, 2) / 0.004) * 0.12;
            return new RGB(0, Math.Min(1, sweep + rings), Math.Min(1, sweep * 0.35));
        }

        internal RGB lqb(double t, KeySlot k, double x, double y)
        {
            double cyc = Math.Floor(t * OrbitPeriod + ColorMath.Hash(k.Slot, 25) * 97);
            double ph = ColorMath.FmodP(t * OrbitPeriod + ColorMath.Hash(k.Slot, 25) * 97, 1);
            // A key fires in a cycle only when its hash for that cycle falls below KgNearWhite.
            // The following hash picks its hue.
            if (!(ColorMath.Hash(k.Slot, (long)cyc) < KgNearWhite)) return new RGB(0, 0, 0);
            return ColorMath.Hsv(ColorMath.Hash(k.Slot, (long)cyc + 1), 1, 1).Scale(Math.Exp(-ph * 4));
        }

        internal RGB lqc(double t, KeySlot k, double x, double y)
        {
            double w1 = Math.Sin(Hypot(x - 0.25, (y - 0.5) * 0.37) * 40 - t * 3);
            double w2 = Math.Sin(Hypot(x - KgRetreat, (y - 0.5) * 0.37) * 40 - t * 3);
            double v = Math.Pow((w1 + w2 + 2) / 4, 2);
            return new RGB(v * CcHaloHold, v * CcMinSpeed, KgPressT + v * 0.85);
        }

        internal RGB lqd(double t, KeySlot k, double x, double y)
        {
            double sum = 0;
            for (int i = 0; i < 5; i++)
            {
                double cx = 0.5 + CcCoreHold * Math.Sin(t * (KgPressT + ColorMath.Hash(i, 26) * KgPressT) + ColorMath.Hash(i, 27) * 9);
                double cy = 0.5 + KgFade * Math.Sin(t * (CcHaloHold + ColorMath.Hash(i, 28) * KgPressT) + ColorMath.Hash(i, 29) * 9);
                // The 0.002 keeps the denominator above zero at a blob centre, where each term
                // reaches 6.
                sum += 0.012 / (Math.Pow(x - cx, 2) + Math.Pow((y - cy) * 0.37, 2) + 0.002);
            }
            double v = Math.Min(1, sum / 5);
            return new RGB(0.25 + KgRetreat * v, Math.Pow(v, 2) * 0.55, Math.Pow(v, 5) * CcHaloHold);
        }

        internal RGB lqe(double t, KeySlot k, double x, double y)
        {
            double wave = 0.5 + 0.5 * Math.Sin(x * 4 + y * 3 - t * 0.5);
            double sparkle = Math.Pow(Math.Max(0, Math.Sin(t * (1 + ColorMath.Hash(k.Slot, 30) * 1.5) + ColorMath.Hash(k.Slot, 31) * 30)), 20);
            return new RGB(Math.Min(1, 0.05 + DiagHold * wave + sparkle), Math.Min(1, 0.25 + 0.25 * wave + sparkle), Math.Min(1, 0.55 + 0.35 * wave + sparkle));
        }

        internal RGB lqf(double t, KeySlot k, double x, double y)
        {
            double c = t / 2.4 - x * 0.35;
            return NEON3[(int)ColorMath.FmodP(Math.Floor(c), 3)].Scale(Math.Pow(Math.Sin(ColorMath.FmodP(c, 1) * Math.PI), 2));
        }

        internal RGB lqg(double t, KeySlot k, double x, double y)
        {
            double dx = x - 0.5;
            double dy = (y - 0.5) * 0.37;
            double r = Hypot(dx, dy);
            double arm = Math.Pow(0.5 + 0.5 * Math.Sin(3 * Math.Atan2(dy, dx) + r * 30 - t * 2), 4);
            return ColorMath.Hsv(r * 1.5 - t * 0.08, RainbowEmit, 1).Scale(0.95 * arm);
        }

        internal RGB lqh(double t, KeySlot k, double x, double y)
        {
            double p = ColorMath.FmodP((x + y * 0.4) * 5 - t * CcMinSpeed, 1);
            double mix = 0.5 + (p < 0.5 ? 0.5 : -0.5) * Smooth(0, CcFade, Math.Min(Math.Min(p, 1 - p), Math.Abs(p - 0.5)));
            // The band number moves up once p passes KgRetreat, so the colour changes partway
            // through a stripe.
            double band = Math.Floor((x + y * 0.4) * 5 - t * CcMinSpeed) + (p > KgRetreat ? 1 : 0);
            return RGB.Lerp(new RGB(0.95, 0.95, 0.95), ColorMath.Hsv(band * KgPressT, KgRetreat, 1), mix);
        }

        internal RGB lqi(double nx, double ny, double T)
        {
            double a = ColorMath.FmodP(RowScan(nx, ny) + T, 1);
            return new RGB(a, 1 - a, 0.31);
        }
    }
}
