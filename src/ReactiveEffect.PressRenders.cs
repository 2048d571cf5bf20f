using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    static RGB UnlitKey(KeySlot k) => new RGB(0d, 0d, 0d);

    static RGB UnlitFallback(KeySlot k) => new RGB(0d, 0d, 0d);

    static double KeyHeight(KeySlot k) => k.Rect.Height;

    static double Identity(double h) => h;

    static RGB ReadCustomColor(string key)
    {
        // Any failure in the lookup or the hex parse yields white.
        try
        {
            var entry = CustomColorKeys[key];
            return ColorMath.Hex(Settings.String(entry.Item1) ?? entry.Item2);
        }
        catch
        {
            return new RGB(1d, 1d, 1d);
        }
    }

    static string PaletteNameOf((string, string[]) p) => p.Item1;

    static string FlowPaletteName((string, string[]) p) => p.Item1;

    static IEnumerable<string> RippleVariantNames((string, string[]) p) =>
        new[] { "湖面涟漪·" + p.Item1, "节拍涟漪·" + p.Item1 };

    static bool IsNotRippleWidth(EffectOpt o) => o.Key != ORippleWidth.Key;

    static byte[] RenderPressGlow(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                if (p.Slot != k.InputSlot) continue;
                // A held key (no Up time) stays at full brightness. After release it decays by
                // e^(-2.2·sp·t); at sp 1, 0.5 s after release, that is e^-1.1 ≈ 0.33.
                double fade = p.Up.HasValue ? Math.Exp(-(now - p.Up.Value) * 2.2 * sp) : 1d;
                acc = Mx(acc, ColorMath.Hsv(p.Hue, 1d, 1d).Scale(fade));
            }
            return acc;
        });

    static byte[] RenderRainbowWhiteKeys(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        double t = now * KgPressT * sp;
        return Pack(L, k =>
        {
            RGB acc = ColorMath.Hsv(k.Cx / KeyMap.Canvas.Width * 0.7 - t, 1d, 1d).Scale(0.22);
            foreach (Press p in ps)
            {
                if (p.Slot != k.InputSlot) continue;
                double fade = p.Up.HasValue ? Math.Exp(-(now - p.Up.Value) * 3d * sp) : 1d;
                acc = Mx(acc, new RGB(fade, fade, fade));
            }
            return acc;
        });
    }

    static byte[] RenderRipple(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                // Age is scaled by sp, so sp 2 makes the ring expand and fade twice as fast.
                double age = (now - p.T) * sp;
                // Matches the point where the linear fade reaches zero, so skipped presses would
                // contribute nothing anyway.
                if (age > 1.4) continue;
                double dist = Dist(k, p);
                double radius = age * 420d;
                double width = KeyFit.Current.Spread * RippleWidth;
                // Gaussian ring centred on radius, which grows 420 units per scaled second. Inside
                // the ring the denominator is four times larger, so the trailing side fades twice
                // as wide as the leading edge. With width 1 and a 30-unit offset, that gives e^-1
                // ≈ 0.37 outside and e^-0.25 ≈ 0.78 inside. The last factor fades the ring
                // linearly to zero at age 1.4.
                double v = Math.Exp(-Math.Pow(dist - radius, 2d) / (900d * width * width * (dist < radius ? 4 : 1))) * Math.Max(0d, 1d - age / 1.4);
                acc = MixKeep(acc, ColorMath.Hsv(p.Hue, RainbowEmit, 1d).Scale(v));
            }
            return acc;
        });

    static byte[] RenderMonoRipple(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        RGB col = CustomColor("单色涟漪");
        return Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > 1.4) continue;
                double dist = Dist(k, p);
                double radius = age * 420d;
                double width = KeyFit.Current.Spread * RippleWidth;
                double v = Math.Exp(-Math.Pow(dist - radius, 2d) / (900d * width * width * (dist < radius ? 4 : 1))) * Math.Max(0d, 1d - age / 1.4);
                acc = Mx(acc, col.Scale(v));
            }
            return acc;
        });
    }

    static byte[] RenderSplash(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > ComboGap) continue;
                double v = Math.Exp(-Dist(k, p) / (75d * KeyFit.Current.Spread * RippleWidth)) * Math.Exp(-age * 3d);
                acc = MixKeep(acc, ColorMath.Hsv(p.Hue, 0.85, 1d).Scale(v));
            }
            return acc;
        });

    static byte[] RenderCross(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > RainbowEmit) continue;
                double dx = Math.Abs(k.Cx - p.X);
                double dy = Math.Abs(k.Cy - p.Y);
                double halfW = Math.Max(20f, k.Rect.Width / 2f);
                double halfH = Math.Max(18f, k.Rect.Height / 2f);
                // A key is lit if it shares either the column band or the row band. The minimum
                // half-sizes of 20 and 18 keep narrow keys inside the arms.
                if (dx < halfW || dy < halfH)
                {
                    // Falloff is measured along whichever arm contains the key.
                    double along = dx < halfW ? dy : dx;
                    double v = Math.Exp(-age * 4d) * Math.Max(KgPressT, 1d - along / 700d);
                    acc = Mx(acc, ColorMath.Hsv(p.Hue, RainbowSpin, 1d).Scale(v));
                }
            }
            return acc;
        });

    static byte[] RenderRowWave(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                // Only keys whose centre lies within 18 units vertically of the press count as its
                // row.
                if (age > 1.3 || Math.Abs(k.Cy - p.Y) >= 18d) continue;
                double dx = Math.Abs(k.Cx - p.X);
                double front = age * 650d;
                // Wavefront travels 650 units per scaled second. Keys 50 units off the front get
                // e^-1 of its brightness.
                double wave = Math.Exp(-Math.Pow(dx - front, 2d) / 2500d) * Math.Exp(-age * 2.2);
                // The pressed key's column gets an extra flash. The sum with the wave is capped at
                // 1.
                double origin = dx < 20d ? Math.Exp(-age * 5d) : 0d;
                acc = Mx(acc, ColorMath.Hsv(p.Hue, 0.7, 1d).Scale(Math.Min(1d, wave + origin)));
            }
            return acc;
        });

    static byte[] RenderFlame(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            double heat = 0d;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > 1.6) continue;
                double dx = k.Cx - p.X;
                // The heat centre drifts toward smaller Y by 110 units per scaled second while it
                // decays.
                double dy = k.Cy - (p.Y - age * 110d);
                heat = Math.Max(heat, Math.Exp(-(dx * dx + dy * dy * CcMinSpeed) / 3200d) * Math.Exp(-age * 1.6));
            }
            if (heat < CcMinStart) return new RGB(0d, 0d, 0d);
            // Heat lights red first, green only above about 0.22 (0.35 / 1.6), and blue only above
            // about 0.64 (1.4 / 2.2). For heat 0.5 this gives r 0.9, g 0.45² ≈ 0.20 and b 0.
            double g = Math.Min(1d, Math.Max(0d, heat * 1.6 - 0.35));
            double b = Math.Min(1d, Math.Max(0d, heat * 2.2 - 1.4));
            return new RGB(Math.Min(1d, heat * 1.8), g * g, b);
        });

    static byte[] RenderStarlight(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            double rate = 0.7 + k.Slot % 5 * CcFlashWhite;
            double phase = k.Slot * 1.7;
            // Clipping the negative half of the sine and raising it to the 8th power gives short,
            // sharp twinkles instead of a smooth pulse. Per-slot rate (slot % 5) and phase (slot ×
            // 1.7) keep keys out of step.
            double twinkle = Math.Pow(Math.Max(0d, Math.Sin(now * rate * sp + phase)), 8d);
            RGB acc = new RGB(0.5 * twinkle, 0.5 * twinkle, CcMinSpeed * twinkle);
            foreach (Press p in ps)
            {
                if (p.Slot != k.InputSlot) continue;
                double fade = p.Up.HasValue ? Math.Exp(-(now - p.Up.Value) * OrbitPeriod * sp) : 1d;
                acc = Mx(acc, new RGB(fade, fade, fade));
            }
            return acc;
        });

    static byte[] RenderRainbowRipple(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        double t = now * 0.08 * sp;
        return Pack(L, k =>
        {
            double x = k.Cx / KeyMap.Canvas.Width;
            double y = k.Cy / KeyMap.Canvas.Height;
            RGB acc = ColorMath.Hsv(x * 0.5 + y * CcHaloHold - t, 1d, 1d).Scale(KgNearWhite);
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > ComboGap) continue;
                double width = KeyFit.Current.Spread * RippleWidth;
                double v = Math.Exp(-Math.Pow(Dist(k, p) - age * 400d, 2d) / (700d * width * width)) * Math.Max(0d, 1d - age / ComboGap);
                acc = Mx(acc, new RGB(v, v, v));
            }
            return acc;
        });
    }

    static byte[] RenderSpark(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > RainbowSpin) continue;
                // Same exponential falloff as the splash but over a 30-unit scale. It is boosted
                // by 1.4 and capped at 1.
                double v = Math.Exp(-Dist(k, p) / (30d * KeyFit.Current.Spread * RippleWidth)) * Math.Exp(-age * 4d);
                acc = MixKeep(acc, ColorMath.Hsv(p.Hue, 0.85, 1d).Scale(Math.Min(1d, v * 1.4)));
            }
            return acc;
        });

    static byte[] RenderHalo(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        IReadOnlyList<Press> hp = HaloPresses(ps);
        return Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in hp)
            {
                double age = (now - p.T) * sp;
                if (age > ComboGap) continue;
                acc = MixKeep(acc, ColorMath.Hsv(p.Hue, RainbowEmit, 1d).Scale(Math.Min(1d, Halo(k, p, age) * 1.3)));
            }
            return acc;
        });
    }

    static byte[] RenderHaloRandom(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        IReadOnlyList<Press> hp = HaloPresses(ps);
        return Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in hp)
            {
                double age = (now - p.T) * sp;
                if (age > ComboGap) continue;
                // Hue comes from the slot and the press time in milliseconds. Each key in the halo
                // gets its own hue, and it stays the same across frames of one press.
                double hue = ColorMath.Hash(k.Slot, (long)(p.T * 1000d));
                acc = MixKeep(acc, ColorMath.Hsv(hue, RainbowEmit, 1d).Scale(Math.Min(1d, Halo(k, p, age) * 1.3)));
            }
            return acc;
        });
    }

    static byte[] RenderTrail(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        // Keeps only the last ten presses. Math.Max keeps the skip count at zero when fewer than
        // ten exist.
        List<Press> recent = ps.Skip(Math.Max(0, ps.Count - 10)).ToList();
        return Pack(L, k =>
        {
            RGB acc = RGB.Black;
            for (int i = 0; i < recent.Count; i++)
            {
                Press p = recent[i];
                if (p.Slot != k.Slot) continue;
                // Rank 0 is the newest press. Each older one loses 0.1 brightness, so the oldest
                // of ten sits at 0.1 before the time decay is applied.
                double rank = recent.Count - 1 - i;
                double v = Math.Max(0d, 1d - rank / 10d) * Math.Exp(-(now - p.T) * 0.35 * sp);
                acc = Mx(acc, ColorMath.Hsv(p.Hue, 1d, 1d).Scale(v));
            }
            return acc;
        });
    }
}
