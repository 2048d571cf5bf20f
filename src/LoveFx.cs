/*
 * Computes a color for each key from a time T and a key descriptor P, across six looping light
 * effects. Each public effect wraps T into its own loop of 6.5 to 7.5 s and stacks timed phases,
 * using smoothstep ramps, Gaussian bands and max-combining. Shared helpers provide easing, mixing,
 * a per-slot hash for per-key variation, a heartbeat curve, and heart distance and angle. The ECG
 * path and the Gather particle list are each built once into static readonly fields, and no call
 * changes them.
 */
using static DeviceBattery.LoveFx;

namespace DeviceBattery;

/// <summary>「来世愛おう」エフェクト — キーごとの色を時刻から計算する。</summary>
internal static class LoveFx
{
    public static readonly RGB ROSE = new(1.0, .08, .32), PINK = new(1.0, .30, .62), RED = new(1.0, .03, .12);
    public static readonly RGB VIOLET = new(.62, .22, 1.0), SKY = new(.25, .55, 1.0), GOLD = new(1.0, .72, .20), WHITE = new(1.0, .92, .95);
    public static readonly RGB BLACK = RGB.Black;

    /// <summary>KX/KY: 距離計算で使う横・縦のスケール。</summary>
    public const double KX = 2.7, KY = 2.0;
    public static double Clamp01(double x) => Math.Min(1, Math.Max(0, x));
    /// <summary>
    /// Hermite smoothstep. x is mapped to 0..1 between a and b, then eased, so Sm(1.0, 1.3, 1.15) =
    /// 0.5 and values outside the range clamp to 0 or 1.
    /// </summary>
    public static double Sm(double a, double b, double x) { var t = Clamp01((x - a) / (b - a)); return t * t * (3 - 2 * t); }
    public static RGB Mix(RGB a, RGB b, double t) => RGB.Lerp(a, b, t);
    public static RGB Sc(RGB a, double k) => a.Scale(k);
    public static RGB Mx(RGB a, RGB b) => RGB.Max(a, b);
    /// <summary>加算合成。</summary>
    public static RGB Add(RGB a, RGB b, double k) => new RGB(a.R + b.R * k, a.G + b.G * k, a.B + b.B * k);

    /// <summary>決定論的ハッシュ 0..1。スロットごとの「生き物感」ゆらぎに使う。</summary>
    public static double Hash(int a, int b)
    {
        // Integer multiply and xor-shift mixing that relies on wraparound. The same (a, b) always
        // gives the same value, so per-slot jitter stays stable from frame to frame.
        int h = a * 374761393 + b * 668265263;
        int m = (h ^ (int)((uint)h >> 13)) * 1274126177;
        // Dividing the unsigned result by uint max gives 0..1 with both ends included. This is why
        // palette indexing multiplies by 2.999 rather than 3.
        return (uint)(m ^ (int)((uint)m >> 16)) / 4294967295.0;
    }
    /// <summary>鼓動の形:60msのピーク+300msの二拍目(1.1秒周期)。</summary>
    public static double Beat(double t)
    {
        // With t1 = 0.06 the first Gaussian gives 1. With t1 = 0.30 the second gives 0.7, while
        // the first has dropped to exp(-16), which is negligible.
        double t1 = ColorMath.FmodP(t, 1.1);
        return Math.Max(Math.Exp(-Math.Pow((t1 - 0.06) / 0.06, 2)),
                        0.7 * Math.Exp(-Math.Pow((t1 - 0.30) / 0.07, 2)));
    }
    /// <summary>ハートの周回角(0..1)。</summary>
    public static double Angle(double X, double Y) => (Math.Atan2(X, Y - 0.2) / (2 * Math.PI) + 1) % 1;
    /// <summary>ハートR。ox=ハート中心xのずれ,s=拡大率,ハート中心yは+0.1で固定。</summary>
    public static double R(double X, double Y, double ox = 0, double s = 1)
        => ReactiveEffect.HeartR((X - ox) / s, (Y - 0.1) / s + 0.1);

    // ── WAKE:電気的な目覚め:震える紫の光をキーごとに撒き、放つ。
    public static RGB ElectricWake(double T, P p)
    {
        // The gate opens over 80 ms, holds until 1.0 s and closes by 1.3 s. A shorter second burst
        // runs from 6.0 to 6.85 s.
        double u = ColorMath.FmodP(T, 7.0);
        double gv = Sm(0, .080, u) * (1.0 - Sm(1.0, 1.3, u));
        double gA = Sm(6.0, 6.12, u) * (1.0 - Sm(6.55, 6.85, u)); // 2度目
        double gate = Math.Max(gv, gA);
        // Band centre at 0.5 ± 0.22 along y. Its phase jumps 12 times a second, so the band moves
        // in steps instead of sliding.
        double wy = 0.5 + 0.22 * Math.Sin(p.x * 10.0 + Math.Floor(u * 12.0) * 1.7);
        double d = Math.Exp(-Math.Pow((p.y - wy) / 0.14, 2));
        // Only the positive half of a fast sine is kept, and the power of 5 sharpens it into brief
        // sparks. Each slot's hash shifts its phase.
        double leap = Math.Pow(Math.Max(0, Math.Sin(u * 28.0 + Hash(p.Slot, 81) * 6.0)), 5);
        // Keys off the band still get 20% of the gated spark. Keys on the band shift halfway
        // toward white.
        return Sc(Mix(VIOLET, WHITE, d * 0.5), gate * leap * (0.2 + 0.8 * d));
    }
    // ── CONFESS:告白:左右から寄る固有色の呼吸 / 右回りのハート輪郭→塗りつぶしと鼓動 / ハート外へ広がる鼓動の波 / 脱落した残り。
    public static RGB Confess(double T, P p)
    {
        // Phases: diagonal fronts (0 to 1.8 s), heart outline and fill (1.3 to 6.3 s), outward
        // wave (3.5 to 6.6 s), then keys inside the heart drop out.
        double u = ColorMath.FmodP(T, 7.5);
        double R0 = R(p.X, p.Y);
        RGB c = BLACK;
        if (u < 1.8) // 左右から寄る固有色の呼吸
        {
            // Both fronts travel from -0.2 to 1.7 over 1.3 s. hy mirrors hx, so the pink and
            // violet fronts come in from opposite corners.
            double kk = u / 1.3, hx = p.x + p.y * 0.6, hy = 1 - p.x + (1 - p.y) * 0.6, env = 1 - Sm(1.1, 1.8, u);
            c = Mx(Sc(PINK, Math.Exp(-Math.Pow((hx - (kk * 1.9 - 0.2)) / 0.09, 2)) * env),
                   Sc(VIOLET, Math.Exp(-Math.Pow((hy - (kk * 1.9 - 0.2)) / 0.09, 2)) * env));
        }
        if (p.HeartMember && u >= 1.3 && u < 6.3) // → ハートへ収束(6.3sで脱落)
        {
            // ① 輪郭注入(1.3→2.7s):右回りにハート縁を走る光条
            double ph = Sm(1.3, KX, u);
            // Angle is 0 straight above the point (0, 0.2) and 0.5 straight below it. da is
            // therefore 0 at the bottom and 1 at the top, and the outline climbs both sides at
            // once.
            double da = Math.Abs(Angle(p.X, p.Y) - 0.5) * 2;
            // ph reuses the constant KX as its 2.7 s end time. The bright tip rides the outline
            // edge only until 2.8 s.
            double gd = Math.Exp(-Math.Pow((da - ph) / 0.10, 2)) * (u < 2.8 ? 1 : 0); // 呼吸が残る間は先端が光る
            // The 0.05 margin lights keys just ahead of the tip. Each lit outline key stays at
            // least 55% bright.
            if (da <= ph + 0.05)
                c = Mx(c, Sc(Mix(PINK, WHITE, gd), Math.Max(0.55, gd)));
            // ② 下→上への塗りつぶし+鼓動
            double fill = Sm(KX, 3.5, u);
            // Maps Y from -1 to 1.25 onto 0 to 1, so the fill rises from bottom to top between 2.7
            // and 3.5 s.
            double fdrag = Clamp01((p.Y + 1) / 2.25);
            double beatC = u > 3.5 ? Beat(u - 3.5) : 0;
            if (fdrag <= fill) c = Mx(c, Sc(Add(Mix(RED, ROSE, fdrag * .8), PINK, beatC * 0.35), 0.72 + 0.28 * beatC));
            // Only while the fill is in motion, keys within 0.09 of the fill line flash pink.
            if (fill > 0 && fill < 1 && Math.Abs(fdrag - fill) < 0.09) c = Mx(c, PINK);
        }
        // ③ 鼓動(3.5→6.6s):ハート外へ広がる波
        if (R0 >= 1 && u >= 3.5 && u < 6.6)
        {
            double bv = ColorMath.FmodP(u - 3.5, 1.1);
            // The ring moves out 2.4 R units per 1.1 s beat. For example, bv = 0.5 places it at R0
            // = 2.2 with strength 1 - 0.5/1.05 ≈ 0.52.
            double band = Math.Exp(-Math.Pow((R0 - 1 - bv * 2.4) / 0.20, 2)) * Math.Max(0, 1 - bv / 1.05);
            c = Mx(c, Sc(PINK, band * 0.75));
        }
        if (u >= 6.3 && R0 < 1) // 脱落した残り
        {
            // This replaces the earlier color instead of max-combining with it. Each key fades
            // over 0.3 s, starting 0.1 to 0.8 s after 6.3 s depending on its hash.
            var h3 = Hash(p.Slot, 3); double f = 1 - Sm(0.1 + h3 * .7, 0.4 + h3 * .7, u - 6.3);
            double tw = 0.6 + 0.4 * Math.Sin((u - 6.3) * 30 + Hash(p.Slot, 9) * 6);
            c = Sc(Mix(RED, PINK, Hash(p.Slot, 5)), f * tw);
        }
        return c;
    }
    // ── ECG:心電図の波が左から走り、平線が残って消える。
    // 波がハート位置に達するとハートに鼓動が灯る。
    private static ((double x, double y)[] Pt, double[] Len, double Total) BuildEcg() // Lenは累積弧長(KX/KY補正)
    {
        // Builds the ECG polyline: flat runs at y = 0.09 sampled every 0.06, with two heartbeat
        // spikes in between.
        var f = new System.Collections.Generic.List<(double x, double y)>();
        void Flat(double a, double q) { for (double t = a; t < q; t += .06) f.Add((t, .09)); }
        // vs=0.37: 心電図波形の横幅
        void Spike(double x0)
        {
            (double, double)[] pts = { (0, 0), (.6, .28), (1.1, 0), (1.6, 0), (2.0, -.5), (2.5, 1.35), (3.0, -.55), (3.4, 0), (4.1, .3), (4.8, 0) };
            for (int i = 1; i < pts.Length; i++)
            {
                var a = pts[i - 1]; var b = pts[i];
                // Each of the 9 spike segments gives 8 samples, including its start but not its
                // end. x is scaled by 0.37, so a spike spans 4.8 × 0.37 = 1.776.
                for (int k = 0; k < 8; k++) { double tk = k / 8.0; f.Add((x0 + (a.Item1 + (b.Item1 - a.Item1) * tk) * .37, .09 + a.Item2 + (b.Item2 - a.Item2) * tk)); }
            }
        }
        // Each flat run starts where the previous spike ends: -3.25 + 1.776 = -1.474, and 1.45 +
        // 1.776 = 3.226.
        Flat(-6, -3.25); Spike(-3.25); Flat(-1.474, 1.45); Spike(1.45); Flat(3.226, 6);
        double[] Len = new double[f.Count]; double Tot = 0;
        // Cumulative arc length using the same KX/KY scaling as the key distance checks. Len[0]
        // stays 0.
        for (int i = 1; i < f.Count; i++) { Tot += Math.Sqrt(Math.Pow((f[i].x - f[i - 1].x) * KX, 2) + Math.Pow((f[i].y - f[i - 1].y) * KY, 2)); Len[i] = Tot; }
        return (f.ToArray(), Len, Tot);
    }
    private static readonly ((double x, double y)[] Pt, double[] Len, double Total) EcgPath = BuildEcg();
    private static double EcgAt0()
    {
        // Arc length at the first point with x ≥ 0. If no point qualifies, FindIndex returns -1
        // and index 0 is used.
        var (pts, len, _) = EcgPath; int i = Array.FindIndex(pts, q => q.x >= 0); return len[Math.Max(0, i)];
    }
    private static readonly double EcgHeartAt = EcgAt0(); // EcgPath上の x=0 の弧長(ハート創出点)
    public static RGB Ecg(double T, P p)
    {
        double u = ColorMath.FmodP(T, 6.5); double R0 = R(p.X, p.Y);
        RGB c = BLACK;
        double dmin = double.PositiveInfinity, t0 = 0;
        var (Pt, Len, Total) = EcgPath;
        // Brute-force search for the path point nearest this key. Its arc length t0 decides when
        // the wave reaches the key.
        for (int pi = 0; pi < Pt.Length; pi++)
        {
            double dd = Math.Sqrt(Math.Pow((Pt[pi].x - p.X) * KX, 2) + Math.Pow((Pt[pi].y - p.Y) * KY, 2));
            if (dd < dmin) { dmin = dd; t0 = Len[pi]; }
        }
        double L = 3.6; // 波が走り切るまでの秒数
        // The wave head runs with easing from arc length 0 to Total + 4 over 3.6 s. adv is how far
        // the head has passed this key.
        double adv = Sm(0, L, u) * (Total + 4) - t0;
        if (adv > 0 && dmin < 0.75)
        {
            double band = Math.Exp(-Math.Pow(dmin / 0.55, 2));
            // The trail decays but never drops below 28%, which leaves the flat line visible until
            // it fades out between 5.3 and 6.4 s.
            double keep = Math.Max(0.28, Math.Exp(-adv / 5.0)) * (1 - Sm(5.3, 6.4, u));
            double pulse = Math.Exp(-Math.Pow(adv / 0.8, 2));
            c = Mx(c, Sc(Mix(new RGB(1, .08, .28), WHITE, pulse * 0.8), band * Math.Max(keep, pulse)));
        }
        // Linear fraction of the 3.6 s run, taken at the arc length of the x = 0 point.
        double heartAt = L * EcgHeartAt / (Total + 4); // 波がハート位置に達する時刻
        if (u > heartAt && p.HeartMember)
        {
            // Heart keys turn on within 0.15 s and get a white flash centred on the arrival time.
            // After that they beat with the Beat curve.
            double adv24 = Sm(heartAt, heartAt + .15, u) * (1 - Sm(5.6, 6.4, u));
            double pul = Beat(u - heartAt);
            double core = Math.Exp(-Math.Pow((u - heartAt) / 0.15, 2));
            c = Mx(c, Sc(Add(Mix(RED, PINK, (1 - R0) * .5 + pul * .3), WHITE, core * 0.6), adv24 * (0.6 + 0.4 * pul)));
        }
        return c;
    }
    // ── GATHER:各キーにパーティクルが浮かぶ→パーティクルがハートキーへ飛んで再会→脱落の波 ──
    private static readonly RGB[] Pal3 = { PINK, GOLD, VIOLET };
    /// <summary>
    /// One mover per heart key. Key centre coordinates are converted into the same X/Y space that P
    /// uses.
    /// </summary>
    private static readonly Mover[] Movers = KeyMap.K99.Select(k =>
    {
        double cx = k.Cx, cy = k.Cy;
        double X = (cx - 353.0 + 0.05 * (cy - 129.0)) / 88.0;
        double Y = -(cy - 129.0) / 64.24 + 0.25;
        bool hm = KeyFit.FinalHeartCodes.Contains(k.Code) || k.Code == 230;
        if (!hm) return null;
        double th = Hash(k.Slot, 6) * 2 * Math.PI;
        // Start points lie on an ellipse of radius 3.6 by 1.6 around (0, 0.1). Start times range
        // from 1.4 to 2.8 s. The color index uses the same hash as the key's floating particle.
        return (Mover?)new Mover(1.4 + Hash(k.Slot, 4) * 1.4, Math.Cos(th) * 3.6, 0.1 + Math.Sin(th) * 1.6,
            X, Y, (Hash(k.Slot, 7) - .5) * 1.1, (Hash(k.Slot, 8) - .5) * 1.0, Pal3[(int)(Hash(k.Slot, 1) * 2.999)]);
    }).Where(m => m != null).Select(m => m!.Value).ToArray();
    private readonly record struct Mover(double St, double Sx, double Sy, double Tx, double Ty, double Bx, double By, RGB C);
    public static RGB Gather(double T, P p)
    {
        double u = ColorMath.FmodP(T, 7.5);
        double R0 = R(p.X, p.Y);
        RGB c = BLACK;
        // 浮遊パーティクル(全キー)
        var col = Pal3[(int)(Hash(p.Slot, 1) * 2.999)];
        // Up to 2.4 s, every key twinkles in its palette color. It fades in over 0.4 s and out
        // between 1.4 and 2.4 s.
        if (u < 2.4) c = Sc(col, Math.Pow(Math.Max(0, Math.Sin(u * 5 + Hash(p.Slot, 2) * 6)), 6) * (1 - Sm(1.4, 2.4, u)) * Sm(0, 0.4, u));
        // ハートキー上のパーティクルが再会
        if (p.HeartMember && u >= 1.4 && u < 5.6 && Movers.Length > 0)
        {
            // Picks the mover whose target is nearest this key. For a heart key this is normally
            // its own mover.
            var nm = Movers[0]; double bestD = double.PositiveInfinity;
            foreach (var m2 in Movers) { double d2 = Math.Sqrt(Math.Pow(m2.Tx - p.X, 2) + Math.Pow(m2.Ty - p.Y, 2)); if (d2 < bestD) { bestD = d2; nm = m2; } }
            if (u >= nm.St + 0.6)
            {
                double lit = Sm(3.4, 3.6, u);
                double core = Math.Exp(-Math.Pow((u - nm.St - 0.6) / 0.12, 2));
                // A diagonal band sweeps across the keys after 3.4 s, moving 9 scaled units per
                // second.
                double winA = u > 3.4 ? Math.Exp(-Math.Pow((p.X * KX - p.Y * KY * 0.8 + 7 - (u - 3.4) * 9) / 1.4, 2)) : 0;
                c = Mx(c, Add(Mix(Mix(nm.C, ROSE, 0.6), RED, lit * 0.7), WHITE, Math.Max(winA * 0.7, core * 0.5)));
            }
        }
        if (u >= 1.4 && u < 3.6)
        {
            foreach (var m in Movers)
            {
                // Each flight lasts 0.6 s from St, with a cubic ease-out and a sideways sine bulge
                // of (Bx, By).
                double tp = (u - m.St) / 0.6; if (tp <= 0 || tp >= 1) continue;
                double eo = 1 - Math.Pow(1 - tp, 3);
                double arc = Math.Sin(tp * Math.PI);
                double mx = m.Sx + (m.Tx - m.Sx) * eo + arc * m.Bx, my = m.Sy + (m.Ty - m.Sy) * eo + arc * m.By;
                double dm = Math.Sqrt(Math.Pow((p.X - mx) * KX, 2) + Math.Pow((p.Y - my) * KY, 2));
                if (dm < 1.1) c = Mx(c, Sc(m.C, Math.Exp(-Math.Pow(dm / 0.5, 2))));
            }
        }
        if (u >= 5.4) // 脱落
        {
            // A hue-cycling ring expands from the heart centre at 3.2 R per second, while the
            // earlier colors fade out between 5.4 and 5.8 s.
            double f = u - 5.4; double dW = Math.Exp(-Math.Pow((R0 - f * 3.2) / 0.35, 2)) * (1 - Sm(1.2, 2.0, f));
            c = Mx(Sc(c, 1 - Sm(5.4, 5.8, u)), Sc(ColorMath.Hsv(0.9 + R0 * 0.12 - f * 0.3, 0.7, 1.0), dW));
        }
        return c;
    }
    // ── PAIR:左右に分かれた2つのハートが寄って合流→ハート上を光条が回る→再び分かれる ──
    public static RGB Pair(double T, P p)
    {
        double u = ColorMath.FmodP(T, 7.5);
        // sep eases from 5 to 0 over 2.8 s, for example 5 × 0.5^2.2 ≈ 1.09 at 1.4 s. It stays 0
        // until 6.0 s, then grows back to 5 by 7.4 s.
        double sep = u < 2.8 ? 5 * Math.Pow(1 - u / 2.8, 2.2) : u >= 6.0 ? 5 * Math.Pow(Math.Min(1, (u - 6.0) / 1.4), 2.2) : 0;
        // While the hearts are far apart, each is drawn at 0.55 scale. They reach full size as sep
        // reaches 0.
        var meld = 1 - 0.45 * Sm(0, 1.6, sep);
        double L = R(p.X, p.Y, -sep, meld), Rt = R(p.X, p.Y, sep, meld);
        bool hl = L < 1, hr = Rt < 1;
        double wx = Clamp01((p.X + 1.15) / 2.3);
        var cL = Mix(PINK, VIOLET, wx);
        var endL = PINK;
        var endR = Mix(SKY, VIOLET, 0.5);
        double merged = 1 - Sm(0, 1.2, sep);
        RGB col = BLACK;
        if (hl || hr)
        {
            // Keys inside both hearts take a blend across X. After that, everything shifts toward
            // the shared gradient cL as the hearts merge.
            var sideC = hl && hr ? Mix(endL, endR, wx) : hl ? endL : endR;
            col = Mix(sideC, cL, merged);
        }
        double glow = sep > 0.3 ? Math.Min(1, (sep - 0.3) / 0.6) : 0;
        // Only outside both hearts, on a row band that narrows with meld, a fading thread of each
        // side's color trails outward.
        if (Math.Abs(p.Y - 0.1) < 0.45 * meld / 0.55 && !hl && !hr && glow > 0) // 横糸
        {
            if (p.X < -sep) col = Mx(col, Sc(endL, Math.Exp(-(-sep - p.X) * KX / 2.2) * 0.45 * glow));
            if (p.X > sep) col = Mx(col, Sc(endR, Math.Exp(-(p.X - sep) * KX / 2.2) * 0.45 * glow));
        }
        // At sep below 1, every key blends toward cL (heart members) or toward black. The blend is
        // complete at sep = 0.
        double sameLight = 1 - Sm(0.0, 1.0, sep);
        col = Mix(col, p.HeartMember ? cL : BLACK, sameLight); // 合流したハートは同じ色に落ち着く
        if (u >= 2.8 && u < 6.0 && p.HeartMember)
        {
            double R0 = R(p.X, p.Y);
            double pulse = Math.Exp(-Math.Pow((u - 2.85) / 0.25, 2));
            col = Sc(Add(col, PINK, pulse * 0.25), 0.85 + 0.15 * Math.Sin((u - 2.8) * 3.0));
            // ハート上を流れる光条 — 周回角度で対称な2本
            double ang = Angle(p.X, p.Y);
            // rad reaches 0.5 when ang equals u × 0.35 turns. rad2 trails it by half a turn, so
            // the two strands stay opposite each other.
            double rad1 = Math.Abs(ColorMath.FmodP(ang - u * 0.35, 1) - 0.5);
            double rad2 = Math.Abs(ColorMath.FmodP(ang - u * 0.35 + 0.5, 1) - 0.5);
            double strand = Math.Max(Math.Exp(-Math.Pow((0.5 - rad1) / 0.07, 2)), Math.Exp(-Math.Pow((0.5 - rad2) / 0.07, 2))) * Sm(2.9, 3.4, u) * (1 - Sm(5.7, 6.0, u));
            // Sm(0.3, 0.7, R0) keeps the strands off the heart's centre and shows them only near
            // its edge.
            col = Mx(col, Sc(Mix(cL, WHITE, 0.65), strand * Sm(0.3, 0.7, R0)));
        }
        return col;
    }
    // ── NEON:ちらつきながら点灯→ネオン色の流れ+白い駆け上がり→瞬き→ちらつき消灯 ──
    private static readonly RGB[] NEON = { new(1, .12, .55), new(.75, .2, 1), new(.15, .85, 1), new(1, .12, .55) };
    public static RGB Neon(double T, P p)
    {
        double u = ColorMath.FmodP(T, 7.0);
        if (!p.HeartMember) return BLACK;
        double gate = 1;
        // During the first 1.3 s, 16 time buckets per second decide flicker. Lit buckets ramp up,
        // each slot delayed by up to 0.25 s.
        if (u < 1.3) gate = Hash((int)(u * 16), 1) > .40 || u > 1.0 ? Sm(0, .12, u - Hash(p.Slot, 4) * .25) : .06;
        // From 6.0 to 6.55 s the keys flicker on and off, then fade linearly to 0 by 6.75 s.
        if (u > 6.0) gate = u < 6.55 ? (Hash((int)(u * 11), 2) > .45 ? 1 : .05) : Math.Max(0, 1 - (u - 6.55) / 0.20);
        // wv lies in [0, 3), so a0 + 1 ≤ 3. The last NEON entry repeats the first, which makes the
        // color flow wrap without a seam.
        double wv = ColorMath.FmodP((p.Y + 1) / 2.25 * .35 - u * .12, 1) * 3; int a0 = (int)wv; double fr = wv - a0;
        var col = Mix(NEON[a0], NEON[a0 + 1], fr * fr * (3 - 2 * fr));
        // The cosine carries the white band from bottom to top between 1.3 and 3.5 s, and back
        // down by 5.7 s.
        double wt = (1 - Math.Cos((u - 1.3) / 2.2 * Math.PI)) / 2, wy = -1 + 2.25 * wt;
        if (u > 1.3 && u < 6.0) col = Mix(col, WHITE, .45 * Math.Exp(-Math.Pow(((p.Y - wy) * 2) / .8, 2)));
        // Each 0.7 s window, about 7% of slots dim to 15% for the window's first 0.12 s.
        int ci = (int)(u / .7); bool star = u > 1.4 && u < 5.8 && Hash(p.Slot, ci) > .93 && ColorMath.FmodP(u, .7) < .12;
        return Sc(col, gate * (star ? .15 : .9 + .1 * Math.Sin(u * 9 + p.Slot)));
    }
    /// <summary>
    /// X and Y drive heart distance, angle and the ECG. The lowercase x and y are used only by
    /// ElectricWake and Confess.
    /// </summary>
    public readonly record struct P(double X, double Y, double x, double y, int Slot, bool HeartMember = true);
}
