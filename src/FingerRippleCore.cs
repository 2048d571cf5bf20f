namespace DeviceBattery;

/// <summary>Pure finger-ripple render math.</summary>
public static class FingerRippleCore
{
    public const double Cycle = 1.5, Pitch = 32, Lag = 0.08, FarKeep = 0.55, Attack = 0.12, MinHold = 0.22;
    public const double WhiteMax = 0.45, WhiteOut = 0.25, MinSpeed = 0.25;

    public readonly record struct Tap(double X, double Y, double T, double? Up);

    public sealed class Opts
    {
        public int Mode;
        public (double R, double G, double B) Solid = (0.24, 0.88, 1);
        public (double, double, double)[] Stops = [];
        public double Width = 1;
        public int Reach = 24;
        public bool White = true;
        public double Fade = 0.8;
    }

    static double Clamp01(double x, double a = 0, double b = 1) => Math.Min(b, Math.Max(a, x));
    static double Smooth(double a, double b, double x) { var c = Clamp01((x - a) / (b - a)); return c * c * (3 - 2 * c); }
    static double Fract(double x) => x - Math.Floor(x);

    public static (double R, double G, double B) Hsv(double h, double s, double v)
    {
        // Min keeps the sector at 5 or below even if Fract rounds up to 1.
        var x = Fract(h) * 6; var i = Math.Min(5, (int)x); var f = x - i;
        var p = v * (1 - s); var q = v * (1 - s * f); var t = v * (1 - s * (1 - f));
        return i switch { 0 => (v, t, p), 1 => (q, v, p), 2 => (p, v, t), 3 => (p, q, v), 4 => (t, p, v), _ => (v, p, q) };
    }

    public static (double R, double G, double B) Ramp((double, double, double)[] st, double u)
    {
        if (st.Length == 0) return (1, 1, 1);
        // Stops sit evenly around a loop, and the last one blends back into the first. With 4
        // stops and u = 0.9, x is 3.6, which is 60% of the way from stop 3 to stop 0.
        double a = st.Length, x = Fract(u) * a; int i = Math.Min(st.Length - 1, (int)x); double f = x - i;
        var (ar, ag, ab) = st[i]; var (br, bg, bb) = st[(i + 1) % st.Length];
        return (ar + (br - ar) * f, ag + (bg - ag) * f, ab + (bb - ab) * f);
    }

    public static (double R, double G, double B)[] Render(double[] xy, IReadOnlyList<Tap> taps, double now, double sp, double spread, Opts o)
    {
        // xy holds interleaved x,y pairs, one pair per LED. Speed is floored at MinSpeed so a zero
        // or negative speed can never freeze or reverse the animation.
        int n = xy.Length / 2; var sp2 = Math.Max(MinSpeed, sp); double pitch = Pitch * spread;
        // Reach is held to 2..24 pitches. At spread 1 the pitch is 32, so the widest reach is 768.
        double reach = Math.Max(2, Math.Min(24, o.Reach)) * pitch;
        // The floor keeps the fade span positive, so Smooth never divides by a zero range.
        double keep = Math.Max(0.05, o.Fade);
        // `turns` is the cycle clock in comet turns; it drives the rainbow hue.
        double turns = now * sp2 / Cycle;
        double wake = Math.Clamp(o.Width, 0.5, 3);
        double cometRadius = 0.5 * pitch;
        double wakeRadius = 0.65 * wake;
        var f = new (double, double, double)[n];
        // With no taps every LED stays black.
        if (taps.Count == 0) return f;

        for (int k = 0; k < n; k++)
        {
            double kx = xy[2 * k], ky = xy[2 * k + 1];
            double us = 0, vs = 0, ws = 0, bwsum = 0, keepK = 1;
            for (int i = 0; i < taps.Count; i++)
            {
                var tap = taps[i];
                double dx = kx - tap.X, dy = ky - tap.Y, d2 = dx * dx + dy * dy;
                double d = Math.Sqrt(d2);
                // Past reach plus one pitch the envelope is already zero, so the tap is skipped
                // without further work.
                if (d > reach + pitch) continue;
                // Full strength at the tap, easing to FarKeep (0.55) at reach, then down to zero
                // over one more pitch.
                double env = (1 - (1 - FarKeep) * Smooth(0, reach, d)) * (1 - Smooth(reach, reach + pitch, d));
                double age = (now - tap.T) * sp2;
                // A tap stamped later than now contributes nothing yet.
                if (age < 0) continue;
                // The ripple arrives Lag age units later per pitch of distance. A key three
                // pitches away lights 0.24 later.
                double travel = Lag * d / pitch;
                // While a tap is held, upAge is infinite, so liveAge stays negative and the light
                // never fades. A release is treated as lasting at least MinHold.
                double upAge = tap.Up is { } up ? Math.Max(MinHold, (up - tap.T) * sp2) : double.PositiveInfinity;
                double liveAge = age - upAge - travel;
                if (liveAge >= keep) continue;
                // Fades in over Attack after the ripple arrives, and fades out over keep after the
                // release has reached this key.
                double l = Smooth(travel, travel + Attack, age) * (liveAge <= 0 ? 1 : 1 - Smooth(0, keep, liveAge)) * env;
                if (l <= 0) continue;
                double qq = (age - travel - Attack) / 0.64;
                // e is the signed offset from the nearest comet pass, which repeats every 0.64 age
                // units. It spans -4..4.
                double e = (qq - Math.Floor(qq + 0.5)) * 8;
                double comet = Math.Exp(-0.5 * Math.Pow(e / wakeRadius, 2));
                double halo = Math.Exp(-d2 / (cometRadius * cometRadius));
                // Away from both the comet and the halo, light is cut by up to 78%.
                l *= 1 - 0.78 * (1 - comet) * (1 - halo);
                // Weights are squared so that brighter taps dominate the blended hue.
                double w = l * l;
                double ph = 2 * Math.PI * (turns - travel / Cycle);
                // Hues are averaged as vectors around the circle, so 0.95 and 0.05 blend to 0
                // rather than to 0.5.
                us += w; ws += w * Math.Cos(ph); vs += w * Math.Sin(ph);
                // tot = 1 - Π(1 - l) adds taps without ever exceeding 1. For example, two taps at
                // 0.5 give 0.75.
                keepK *= 1 - l;
                if (o.White) { double whiteKeep = liveAge <= 0 ? 1 : 1 - Smooth(0, WhiteOut, liveAge); bwsum += w * WhiteMax * halo * whiteKeep; }
            }
            if (us <= 0) continue;
            double tot = 1 - keepK;
            double u = Fract(Math.Atan2(vs, ws) / (2 * Math.PI));
            double bw = bwsum / us;
            var ink = o.Mode switch { 1 => o.Solid, 2 => Ramp(o.Stops, u), _ => Hsv(1 - u, 1, 1) };
            // The colour is pushed toward white by bw before being scaled by the combined
            // strength.
            f[k] = ((ink.R + (1 - ink.R) * bw) * tot, (ink.G + (1 - ink.G) * bw) * tot, (ink.B + (1 - ink.B) * bw) * tot);
        }
        return f;
    }

    /// <summary>
    /// Values outside 0..1 are clamped, and the fraction is truncated.
    /// </summary>
    public static byte Byte(double v) => (byte)Math.Clamp(v * 255, 0, 255);
}
