/*
 * Builds the parts of ReactiveEffect's catalogue that the static constructor registers: ambient
 * adapters that wrap an AmbFn, thin forwards into the shared aft instance, and the bodies of the
 * press-driven effects. Every press effect takes the recent presses, the time, the speed sp and
 * the key slots. It returns Pack(L, perKey), where the per-key function sums or maxes what each
 * press contributes to that key. Age is (now − press time) × sp, so sp scales both motion and
 * fading, and presses older than an effect's lifetime are skipped. Effects with memory keep it in
 * an FxMemory under its Lock and use NewPresses so each press is consumed once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// The names the static constructor registers for the first part of the catalogue: the ambient
/// adapters, the effects whose bodies stand in the lambda class aft (ReactiveEffect.Lambdas.cs), and the
/// press-driven effects of the 点亮余辉 / 波纹扩散 / 线条射线 / 粒子特效 groups.
/// </summary>
public sealed partial class ReactiveEffect
{
    /// <summary>
    /// One shared aft instance backs every forwarding method below.
    /// </summary>
    static readonly aft Lambdas = new();

    /// <summary>氛围灯效：AmbFn 按画布归一化坐标取色。</summary>
    static ReactiveEffect Amb(string name, AmbFn f)
    {
        var run = new AmbCanvasRun { f = f };
        // The run object holds f, and both the press-style RenderKeys and the time-only Render
        // come from that same instance.
        return new ReactiveEffect(name, run.RenderKeys) { Ambient = true, RenderT = run.Render };
    }

    /// <summary>氛围灯效：AmbFn 按键中心的外接框归一化取色（边框类）。</summary>
    static ReactiveEffect AmbBox(string name, AmbFn f)
    {
        var run = new AmbBoxRun { f = f };
        // Same wiring as Amb, but through AmbBoxRun, so f sees coordinates normalised to the
        // key-centre bounding box instead of the canvas.
        return new ReactiveEffect(name, run.RenderKeys) { Ambient = true, RenderT = run.Render };
    }

    /// <summary>
    /// One effect per entry of DualFx2.KeyNames; each has its own renderer holding its index kd.
    /// </summary>
    static IEnumerable<ReactiveEffect> DualKeyAll() => Enumerable.Range(0, DualFx2.KeyNames.Length).Select(kd =>
    {
        var r = new Dfx2KeyRenderer { kd = kd };
        return new ReactiveEffect(DualFx2.KeyNames[kd], r.Render) { RenderDual = r.RenderDual };
    });

    static ComboSt NewComboState() => new();
    /// <summary>
    /// Both ignore presses and held keys; the plain form passes a default Transform, and the dual
    /// form passes the caller's transform and dy.
    /// </summary>
    static byte[] EcgTrioRender(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) => EcgTrioFrame(now, sp, L, default);
    static byte[] EcgTrioDual(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L, Transform tr, double dy) => EcgTrioFrame(now, sp, L, tr, dy);
    static GalagaSim NewGalagaPlay() => Lambdas.loy();
    static string CatPawStoryName((string, string[]) p) => Lambdas.lpf(p);
    static bool IsOverlay(ReactiveEffect r) => Lambdas.lpg(r);

    /// <summary>
    /// These forward to the aft members as they stand, with the same arguments.
    /// </summary>
    static byte[] RenderCombo(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) => Lambdas.lom(now, ps, held, sp, L);
    static byte[] RenderHeartBeat(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) => Lambdas.loz(now, ps, held, sp, L);
    static byte[] RenderGalagaPlay(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) => Lambdas.lpc(now, ps, held, sp, L);
    static byte[] RenderHole(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) => Lambdas.lpe(now, ps, held, sp, L);

    static RGB AmbScanBand(double t, KeySlot k, double x, double y) => Lambdas.lph(t, k, x, y);
    static RGB AmbNeonGradient(double t, KeySlot k, double x, double y) => Lambdas.lpi(t, k, x, y);
    static RGB AmbRaindrops(double t, KeySlot k, double x, double y) => Lambdas.lpj(t, k, x, y);
    static RGB AmbStarfield(double t, KeySlot k, double x, double y) => Lambdas.lpk(t, k, x, y);
    static RGB AmbMacaronStars(double t, KeySlot k, double x, double y) => Lambdas.lpl(t, k, x, y);
    static RGB AmbAurora(double t, KeySlot k, double x, double y) => Lambdas.lpm(t, k, x, y);
    static RGB AmbPlasma(double t, KeySlot k, double x, double y) => Lambdas.lpn(t, k, x, y);
    static RGB AmbOcean(double t, KeySlot k, double x, double y) => Lambdas.lpo(t, k, x, y);
    static RGB AmbFire(double t, KeySlot k, double x, double y) => Lambdas.lpp(t, k, x, y);
    static RGB AmbHeartbeat(double t, KeySlot k, double x, double y) => Lambdas.lpq(t, k, x, y);
    static RGB AmbMeteor(double t, KeySlot k, double x, double y) => Lambdas.lpr(t, k, x, y);
    static RGB AmbRainbowRain(double t, KeySlot k, double x, double y) => Lambdas.lps(t, k, x, y);
    static RGB AmbCenterPulse(double t, KeySlot k, double x, double y) => Lambdas.lpt(t, k, x, y);
    static RGB AmbChecker(double t, KeySlot k, double x, double y) => Lambdas.lpu(t, k, x, y);
    static RGB AmbCandle(double t, KeySlot k, double x, double y) => Lambdas.lpv(t, k, x, y);
    static RGB AmbSunset(double t, KeySlot k, double x, double y) => Lambdas.lpw(t, k, x, y);
    static RGB AmbCyberpunk(double t, KeySlot k, double x, double y) => Lambdas.lpx(t, k, x, y);
    static RGB AmbFireflies(double t, KeySlot k, double x, double y) => Lambdas.lpy(t, k, x, y);
    static RGB AmbKaleidoscope(double t, KeySlot k, double x, double y) => Lambdas.lpz(t, k, x, y);
    static RGB AmbRadar(double t, KeySlot k, double x, double y) => Lambdas.lqa(t, k, x, y);
    static RGB AmbColorSparks(double t, KeySlot k, double x, double y) => Lambdas.lqb(t, k, x, y);
    static RGB AmbWaterInterference(double t, KeySlot k, double x, double y) => Lambdas.lqc(t, k, x, y);
    static RGB AmbLava(double t, KeySlot k, double x, double y) => Lambdas.lqd(t, k, x, y);
    static RGB AmbIce(double t, KeySlot k, double x, double y) => Lambdas.lqe(t, k, x, y);
    static RGB AmbNeonBreath(double t, KeySlot k, double x, double y) => Lambdas.lqf(t, k, x, y);
    static RGB AmbWhirl(double t, KeySlot k, double x, double y) => Lambdas.lqg(t, k, x, y);
    static RGB AmbCandyStripes(double t, KeySlot k, double x, double y) => Lambdas.lqh(t, k, x, y);
    static RGB GifRowFlow(double nx, double ny, double T) => Lambdas.lqi(nx, ny, T);

    static int SlotCode(KeySlot[] L, int slot)
    {
        foreach (KeySlot k in L)
        {
            if (k.Slot != slot) continue;
            // A code-0 key named "Space" reports 44. Only the first slot match counts, and 0 means
            // the slot was not found.
            if (k.Code != 0 || k.Name != "Space") return k.Code;
            return 44;
        }
        return 0;
    }

    /// <summary>
    /// Rectangle values are divided by unit, so a key 57 wide at a unit of 57 becomes width 1.
    /// </summary>
    static Fx3.KeyIn ToKeyIn(KeySlot k, double unit) =>
        new Fx3.KeyIn(k.Code, k.Name, k.Rect.X / unit, k.Rect.Y / unit, k.Rect.Width / unit, k.Rect.Height / unit);

    /// <summary>The key lies on the outer ring of the key bounds: it gets the edge glow.</summary>
    static double EdgeAt(double pitch, double x0, double y0, double x1, double y1, double edge, KeySlot k) =>
        edge > 0 && Math.Min(Math.Min(k.Cx - x0, x1 - k.Cx), Math.Min(k.Cy - y0, y1 - k.Cy)) < pitch * 0.5 ? edge : 0;

    // —— press-driven effects ——

    /// <summary>Fading level of a press: full while held, then e^(-rate·sp·t) after release.</summary>
    static double HeldFade(Press p, double now, double sp, double rate) => p.Up.HasValue ? Math.Exp(-(now - p.Up.Value) * rate * sp) : 1d;

    /// <summary>
    /// A Gaussian in distance around the radius: 1 on the ring, e^-1 ≈ 0.37 one width away, and
    /// e^-4 ≈ 0.018 two widths away.
    /// </summary>
    static double Ring(double dist, double radius, double width) => Math.Exp(-Math.Pow(dist - radius, 2d) / (width * width));

    /// <summary>
    /// The HeartBurst object carries the presses, time and speed for its per-key ColorAt.
    /// </summary>
    static byte[] RenderHeart(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, new HeartBurst { ps = ps, now = now, sp = sp }.ColorAt);

    static byte[] RenderInverseAfterglow(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            // 全板彩虹常亮；按下的键熄灭，松手后慢慢亮回
            double dark = 0;
            // A key takes the strongest darkening of its presses. While held it is fully dark; 0.5
            // s after release at sp 1 the darkening is e^(-1.1) ≈ 0.33, so the key is back to
            // about 67%.
            foreach (Press p in ps) if (p.Slot == k.InputSlot) dark = Math.Max(dark, HeldFade(p, now, sp, 2.2));
            // Hue covers 0.7 of the colour wheel across the canvas width and drifts by 0.05 of a
            // turn per second.
            return ColorMath.Hsv(k.Cx / KeyMap.Canvas.Width * 0.7 - now * 0.05 * sp, 1d, 1d).Scale(1 - dark);
        });

    static byte[] RenderRainbowShockwave(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > 2.2) continue;
                double dist = Dist(k, p), radius = age * 650d;
                // The ring crosses the whole board; its hue runs along the radius, so it is a rainbow band.
                double v = Ring(dist, radius, 55d * KeyFit.Current.Spread * RippleWidth) * (1d - age / 2.2);
                acc = MixKeep(acc, ColorMath.Hsv(p.Hue + dist / 900d - age * 0.3, 1d, 1d).Scale(v));
            }
            return acc;
        });

    static byte[] RenderDrop(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                // Only keys in the press's column count: within half the key width, and at least
                // 20 units, of the press X.
                if (age > 1.6 || Math.Abs(k.Cx - p.X) > Math.Max(20f, k.Rect.Width / 2f)) continue;
                // The drop falls down this column, accelerating, and leaves a short trail above it.
                double y = p.Y + 160d * age + 260d * age * age, d = y - k.Cy;
                // Keys the head has passed (d ≥ 0) keep a tail decaying over 45 units, while keys
                // ahead fall off over 12. At age 0.5 the head has moved 160·0.5 + 260·0.25 = 145
                // units.
                double v = d >= 0 ? Math.Exp(-d / 45d) : Math.Exp(d / 12d);
                acc = Mx(acc, ColorMath.Hsv(p.Hue, 0.75, 1d).Scale(v * (1d - age / 1.6)));
            }
            return acc;
        });

    static byte[] RenderTypingSpeed(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        // Presses in the last two seconds, weighted by recency: about 6 keys a second is full heat.
        double rate = ps.Where(p => now - p.T < 2 && now >= p.T).Sum(p => 1 - (now - p.T) / 2) / 6d;
        // Example: presses 0, 0.5 and 1 s old weigh 1 + 0.75 + 0.5 = 2.25, a rate of 0.375, giving
        // hue 0.62·0.625 ≈ 0.39 and value 0.15 + 0.85·0.375 ≈ 0.47; now ≥ p.T leaves out presses
        // stamped in the future.
        double heat = Math.Min(1d, rate);
        RGB c = ColorMath.Hsv(0.62 - 0.62 * heat, 0.9, 0.15 + 0.85 * heat);
        return Pack(L, k =>
        {
            RGB acc = c;
            // Pressed keys flash white over the heat colour, fading at rate 4 after release.
            foreach (Press p in ps) if (p.Slot == k.InputSlot) acc = Mx(acc, new RGB(1d, 1d, 1d).Scale(HeldFade(p, now, sp, 4d)));
            return acc;
        });
    }

    static byte[] RenderFirework(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > 1.5) continue;
                double dist = Dist(k, p), fade = 1d - age / 1.5;
                // A bright ring bursts out; eight sparks fly on hashed angles and fall a little.
                double v = Ring(dist, age * 260d, 30d) * fade;
                for (int s = 0; s < 8; s++)
                {
                    // Each spark sits in its own eighth of the circle with a hashed offset; its
                    // speed is 180 plus 140 times a hash, and the 90·age² term pulls it downward.
                    double a = Tau * (s + Hash01(p.T, s)) / 8, r = age * (180d + 140d * Hash01(s, p.T));
                    double sx = p.X + r * Math.Cos(a), sy = p.Y + r * Math.Sin(a) + 90d * age * age;
                    v = Math.Max(v, Math.Exp(-(Math.Pow(k.Cx - sx, 2) + Math.Pow(k.Cy - sy, 2)) / 500d) * fade);
                }
                acc = Mx(acc, ColorMath.Hsv(p.Hue + 0.08 * Hash01(p.T, k.Slot), 0.7, 1d).Scale(v));
            }
            return acc;
        });

    static byte[] RenderColumn(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > RainbowEmit || Math.Abs(k.Cx - p.X) >= Math.Max(20f, k.Rect.Width / 2f)) continue;
                // Brightness is e^(-4·age), e.g. about 0.37 at 0.25 s.
                acc = Mx(acc, ColorMath.Hsv(p.Hue, RainbowSpin, 1d).Scale(Math.Exp(-age * 4d)));
            }
            return acc;
        });

    static byte[] RenderDoubleRing(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            // Ring width scales with KeyFit.Current.Spread and RippleWidth, so both rings widen
            // together.
            double width = 30d * KeyFit.Current.Spread * RippleWidth;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > 1.6) continue;
                double dist = Dist(k, p);
                // The second ring follows 0.25 s behind the first, a little dimmer.
                double v = Ring(dist, age * 420d, width) * Math.Max(0d, 1d - age / 1.4)
                         + (age > 0.25 ? 0.7 * Ring(dist, (age - 0.25) * 420d, width) * Math.Max(0d, 1d - (age - 0.25) / 1.35) : 0d);
                // The two rings can add up to more than 1, so v is clamped before scaling.
                acc = MixKeep(acc, ColorMath.Hsv(p.Hue, RainbowEmit, 1d).Scale(Math.Min(1d, v)));
            }
            return acc;
        });

    static byte[] RenderSpotlight(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                // A held press stays at full light. At rate 3 after release it drops below 0.01
                // after ln(100)/3 ≈ 1.54 s at sp 1 and is then skipped.
                double fade = HeldFade(p, now, sp, 3d);
                if (fade < 0.01) continue;
                // Gaussian fall-off: 70 units × Spread away, the light is e^-1 ≈ 0.37.
                double v = Math.Exp(-Math.Pow(Dist(k, p) / (70d * KeyFit.Current.Spread), 2d)) * fade;
                acc = Mx(acc, new RGB(1d, 0.92, 0.75).Scale(v));
            }
            return acc;
        });

    static byte[] RenderPixelBurst(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp, dist = Dist(k, p);
                if (age > 1d || dist > 150d * KeyFit.Current.Spread) continue;
                // Each key near the press pops once, at a hashed moment, in its own colour.
                double h = Hash01(p.T, k.Slot), pop = age - dist / 600d - 0.25 * h;
                // Keys whose hash is above 0.6 never pop, so only some nearby keys light. pop is
                // the time since that key's moment: a key 300 away with a hash of 0.4 pops at age
                // 0.5 + 0.1 = 0.6.
                if (pop < 0 || h > 0.6) continue;
                acc = Mx(acc, ColorMath.Hsv(Hash01(k.Slot, p.T), 1d, 1d).Scale(Math.Exp(-pop * 6d)));
            }
            return acc;
        });

    static byte[] RenderCometSweep(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                // Only keys within 18 units vertically of the press, that is, its row.
                if (age > 1.2 || Math.Abs(k.Cy - p.Y) >= 18d) continue;
                // The head runs right along the row; the tail fades behind it.
                double d = p.X + age * 800d - k.Cx;
                // d < −20 means the key is more than 20 units ahead of the head; keys more than 20
                // left of the press are never lit.
                if (d < -20d || k.Cx < p.X - 20d) continue;
                // Keys just ahead of the head (0 > d ≥ −20) are at full; behind it the tail fades
                // over 120 units, and saturation rises along the tail, so the head is whitest.
                double v = d < 0 ? 1d : Math.Exp(-d / 120d);
                acc = Mx(acc, ColorMath.Hsv(p.Hue, 0.6 * Math.Min(1d, d / 120d + 0.2), 1d).Scale(v * (1d - age / 1.2)));
            }
            return acc;
        });

    static byte[] RenderLightning(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        // Row height is the canvas height divided by KeyFit.Rows, counting at least one row.
        double rowH = KeyMap.Canvas.Height / Math.Max(1d, KeyFit.Rows);
        return Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > 0.6) continue;
                // The bolt strikes upward, or downward from the number row and F row (the top two rows).
                bool down = p.Y < rowH * 2;
                double dy = down ? k.Cy - p.Y : p.Y - k.Cy;
                // Keys more than half a row against the strike direction are skipped.
                if (dy < -rowH / 2) continue;
                // A zigzag: each row down the path shifts the bolt by a hashed amount.
                int step = (int)Math.Round(dy / rowH);
                double x = p.X;
                // The hash is seeded by press time and row step, so the same zigzag is drawn in
                // every frame of this press.
                for (int s = 1; s <= step; s++) x += (Hash01(p.T, s) - 0.5) * 90d;
                // Flicker swings between 0.3 and 1.0.
                double flicker = 0.65 + 0.35 * Math.Sin(now * 60d + p.T);
                double v = Math.Exp(-Math.Pow(k.Cx - x, 2) / 500d) * flicker * (1d - age / 0.6);
                acc = Mx(acc, new RGB(0.75, 0.85, 1d).Scale(v));
            }
            return acc;
        });
    }

    static byte[] RenderSnowfall(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            double v = 0;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > 3d) continue;
                // Five flakes drift down slowly with a sway, each from a hashed spot around the press.
                for (int s = 0; s < 5; s++)
                {
                    double fx = p.X + (Hash01(p.T, s) - 0.5) * 160d + 18d * Math.Sin(age * 2.5 + s);
                    // Flakes start 20 above the press and sink 45 units a second times (0.7 + 0.6
                    // × a hash), so each falls at its own speed.
                    double fy = p.Y - 20d + 45d * age * (0.7 + 0.6 * Hash01(s, p.T));
                    v = Math.Max(v, Math.Exp(-(Math.Pow(k.Cx - fx, 2) + Math.Pow(k.Cy - fy, 2)) / 250d) * (1d - age / 3d));
                }
            }
            // The strongest flake level is tinted blue-white with weights 0.85, 0.92 and 1.
            return new RGB(0.85 * v, 0.92 * v, v);
        });

    /// <summary>New presses since mem.Seen, in time order; mem.Seen moves to the newest.</summary>
    static List<Press> NewPresses(FxMemory mem, IReadOnlyList<Press> ps)
    {
        // Uses strictly greater than Seen, so a press at exactly Seen is not returned again; Seen
        // is unchanged when nothing is new.
        var fresh = ps.Where(p => p.T > mem.Seen).OrderBy(p => p.T).ToList();
        if (fresh.Count > 0) mem.Seen = fresh[fresh.Count - 1].T;
        return fresh;
    }

    static byte[] RenderHeatmap(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        Dictionary<int, double> heat;
        // The lock keeps concurrent renders from cooling or counting twice. The heat is copied so
        // the per-key function reads a snapshot outside the lock.
        lock (heatMem.Lock)
        {
            // Heat cools by e^(-0.12·dt); each press adds 0.12 to its key.
            double cool = Math.Exp(-Math.Max(0d, now - heatMem.Last) * 0.12 * sp);
            heatMem.Last = now;
            foreach (int s in heatMem.Heat.Keys.ToList()) heatMem.Heat[s] *= cool;
            // Each press adds 0.12, capped at 1. Example: 5 quick presses give 0.6, and 10 s later
            // at sp 1 that has cooled to 0.6·e^(-1.2) ≈ 0.18.
            foreach (Press p in NewPresses(heatMem, ps)) heatMem.Heat[p.Slot] = Math.Min(1d, heatMem.Heat.GetValueOrDefault(p.Slot) + 0.12);
            heat = new Dictionary<int, double>(heatMem.Heat);
        }
        return Pack(L, k =>
        {
            double h = heat.GetValueOrDefault(k.InputSlot);
            // Cold blue through green and yellow to red.
            return h < 0.01 ? RGB.Black : ColorMath.Hsv(0.66 * (1 - h), 1d, 0.25 + 0.75 * Math.Min(1d, h * 2));
        });
    }

    static byte[] RenderPaint(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        List<(double R, double C, double Age, double Life)> blobs;
        lock (paintMem.Lock)
        {
            // A blob keeps its press point (R, C), its press time and its hue; it lasts 8 s.
            foreach (Press p in NewPresses(paintMem, ps)) paintMem.Blobs.Add((p.X, p.Y, p.T, p.Hue));
            // Blobs older than 8 s (times sp) are dropped, and fade below runs from 1 to 0 over
            // that life.
            paintMem.Blobs.RemoveAll(b => (now - b.Age) * sp > 8d);
            blobs = paintMem.Blobs.ToList();
        }
        return Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (var (x, y, t, hue) in blobs)
            {
                double fade = 1d - (now - t) * sp / 8d;
                // The spot reaches e^-1 at 60 units when Spread is 1, since 3600 = 60².
                double v = Math.Exp(-(Math.Pow(k.Cx - x, 2) + Math.Pow(k.Cy - y, 2)) / (3600d * KeyFit.Current.Spread));
                acc = Mx(acc, ColorMath.Hsv(hue, 0.9, 1d).Scale(v * Math.Max(0d, fade)));
            }
            return acc;
        });
    }

    /// <summary>
    /// The flood memory: Base is the hue under the spreading colour, BaseT the hue spreading now and
    /// Last the time of the press it spreads from (0 before the first press).
    /// </summary>
    static (double? under, double? over, Press? from) FloodState(FxMemory mem, IReadOnlyList<Press> ps)
    {
        lock (mem.Lock)
        {
            foreach (Press p in NewPresses(mem, ps))
            {
                // Before the first press Last is 0, so the first press sets only BaseT and leaves
                // Base null; each later press moves the previous spreading hue underneath. Several
                // new presses in one frame collapse to the last one.
                if (mem.Last > 0) mem.Base = mem.BaseT;
                mem.BaseT = p.Hue; mem.Last = p.T;
            }
            // from is looked up in the current press list; once that press has left the list it is
            // null and the whole board shows the new hue.
            return (mem.Base, mem.Last > 0 ? mem.BaseT : null, ps.FirstOrDefault(p => p.T == mem.Last));
        }
    }

    static byte[] RenderFlood(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        var (under, over, from) = FloodState(floodMem, ps);
        return Pack(L, k =>
        {
            // Before any press the board is black.
            if (over is not double hue) return RGB.Black;
            RGB baseC = under is double u ? ColorMath.Hsv(u, 1d, 1d) : RGB.Black;
            if (from == null) return ColorMath.Hsv(hue, 1d, 1d);
            // The new colour spreads 500 units a second from the press with a soft front.
            double front = (now - from.T) * sp * 500d - Dist(k, from);
            // front/60 + 0.5 is clamped to 0..1: keys 30 units inside the front are fully new and
            // those 30 outside keep the old hue. At 0.5 s the front is 250 units out.
            return RGB.Lerp(baseC, ColorMath.Hsv(hue, 1d, 1d), Math.Min(1d, Math.Max(0d, front / 60d + 0.5)));
        });
    }

    static byte[] RenderRainbowFlood(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        var (under, over, from) = FloodState(rainbowFloodMem, ps);
        return Pack(L, k =>
        {
            if (over is not double hue) return RGB.Black;
            RGB baseC = under is double u ? ColorMath.Hsv(u, 1d, 1d) : RGB.Black;
            if (from == null) return ColorMath.Hsv(hue, 1d, 1d);
            double age = (now - from.T) * sp, dist = Dist(k, from);
            // A rainbow spreads out from the press; over two seconds its hues close in on one colour.
            double spread = Math.Max(0d, 1d - age / 2d);
            double front = age * 450d - dist;
            return RGB.Lerp(baseC, ColorMath.Hsv(hue + spread * dist / 500d, 1d, 1d), Math.Min(1d, Math.Max(0d, front / 60d + 0.5)));
        });
    }

    static byte[] RenderDarkRipple(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            double dark = 0;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > 1.4) continue;
                dark = Math.Max(dark, Ring(Dist(k, p), age * 420d, 35d * KeyFit.Current.Spread * RippleWidth) * (1d - age / 1.4));
            }
            // The dark ring cuts into a drifting rainbow base and moves outward at 420 units a
            // second.
            return ColorMath.Hsv(k.Cx / KeyMap.Canvas.Width * 0.7 - now * 0.08 * sp, 1d, 1d).Scale(1d - dark);
        });

    static byte[] RenderLink(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        var order = ps.OrderBy(p => p.T).ToList();
        var links = new List<(Press a, Press b)>();
        // Each press younger than 1 s (times sp) is linked to the press just before it, even if
        // that one is older; only consecutive pairs are joined.
        for (int i = 1; i < order.Count; i++) if ((now - order[i].T) * sp < 1d) links.Add((order[i - 1], order[i]));
        return Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (var (a, b) in links)
            {
                double age = (now - b.T) * sp, dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
                // u is the key's place along the segment a→b; a light pulse runs from a to b in 0.4 s.
                double u = len2 < 1 ? 1 : Math.Max(0, Math.Min(1, ((k.Cx - a.X) * dx + (k.Cy - a.Y) * dy) / len2));
                double off = Hypot(k.Cx - (a.X + u * dx), k.Cy - (a.Y + u * dy));
                // The pulse peaks at u = age/0.4, e.g. halfway along at 0.2 s; the second term
                // leaves a 0.25 glow along the segment that fades out by age 1. A segment shorter
                // than 1 unit uses u = 1.
                double v = Math.Exp(-off * off / 400d) * Math.Exp(-Math.Pow(u - age / 0.4, 2) / 0.03) + Math.Exp(-off * off / 400d) * 0.25 * (1 - age);
                // Hue blends from a's hue to b's along the segment.
                acc = Mx(acc, ColorMath.Hsv(a.Hue + (b.Hue - a.Hue) * u, 0.8, 1d).Scale(Math.Min(1d, v)));
            }
            return acc;
        });
    }

    /// <summary>
    /// Vertical distance is weighted by 1.6, so the ring is a squashed diamond: a key 100 to the
    /// right and one 62.5 below are both at distance 100.
    /// </summary>
    static double DiamondDist(KeySlot k, Press p) => Math.Abs(k.Cx - p.X) + Math.Abs(k.Cy - p.Y) * 1.6;

    static byte[] RenderDiamond(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > 1.4) continue;
                double v = Ring(DiamondDist(k, p), age * 420d, 30d * KeyFit.Current.Spread * RippleWidth) * (1d - age / 1.4);
                acc = MixKeep(acc, ColorMath.Hsv(p.Hue, RainbowEmit, 1d).Scale(v));
            }
            return acc;
        });

    static byte[] RenderDiamondFour(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age0 = (now - p.T) * sp;
                if (age0 > 2.2) continue;
                // Four diamonds, one every 0.22 s.
                for (int r = 0; r < 4; r++)
                {
                    // Ring r starts r·0.22 s late; at age0 1.0 the fourth ring is 0.34 s old, with
                    // a radius of about 143.
                    double age = age0 - r * 0.22;
                    if (age < 0 || age > 1.4) continue;
                    double v = Ring(DiamondDist(k, p), age * 420d, 28d * KeyFit.Current.Spread * RippleWidth) * (1d - age / 1.4);
                    acc = MixKeep(acc, ColorMath.Hsv(p.Hue + r * 0.06, RainbowEmit, 1d).Scale(v));
                }
            }
            return acc;
        });

    static byte[] RenderDualImpact(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > 1.2) continue;
                // A full-height band leaves the press column to both sides.
                double v = Ring(Math.Abs(k.Cx - p.X), age * 600d, 30d) * (1d - age / 1.2);
                acc = Mx(acc, ColorMath.Hsv(p.Hue, 0.8, 1d).Scale(v));
            }
            return acc;
        });

    static byte[] RenderBubbles(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > 2.5) continue;
                // Three bubbles rise at their own speed and sway side to side.
                for (int s = 0; s < 3; s++)
                {
                    double bx = p.X + (Hash01(p.T, s) - 0.5) * 60d + 20d * Math.Sin(age * 4 + s * 2);
                    double by = p.Y - age * (90d + 60d * Hash01(s, p.T));
                    // The three bubbles have radii 14, 20 and 26; brightness peaks at half the
                    // radius from the centre, which gives a soft ring.
                    double d = Hypot(k.Cx - bx, k.Cy - by), r = 14d + 6d * s;
                    double v = Math.Exp(-Math.Pow(d - r * 0.5, 2) / (r * r)) * (1d - age / 2.5);
                    acc = Mx(acc, ColorMath.Hsv(0.5 + 0.1 * s + 0.05 * p.Hue, 0.6, 1d).Scale(v));
                }
            }
            return acc;
        });

    static byte[] RenderPetals(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) =>
        Pack(L, k =>
        {
            RGB acc = RGB.Black;
            foreach (Press p in ps)
            {
                double age = (now - p.T) * sp;
                if (age > 1.8) continue;
                double dx = k.Cx - p.X, dy = k.Cy - p.Y, r = Hypot(dx, dy), th = Math.Atan2(dy, dx);
                // Five petals open over 0.5 s; the petal edge is |cos(2.5θ)| of the bloom size.
                double size = 110d * KeyFit.Current.Spread * Math.Min(1d, age / 0.5), edge = size * Math.Abs(Math.Cos(2.5 * th + p.T));
                // Keys within 12 units of the press are the gold centre at full. Inside a petal
                // brightness grows from 0.5 toward 1 at its edge, and outside it decays over 12
                // units; where the cosine is 0 the edge is 0, which leaves gaps between the
                // petals.
                double v = r < 12d ? 1d : r <= edge ? 0.5 + 0.5 * r / Math.Max(1d, edge) : Math.Exp(-(r - edge) / 12d);
                RGB c = r < 12d ? new RGB(1d, 0.85, 0.3) : ColorMath.Hsv(0.92 + 0.06 * Hash01(p.T, 1), 0.55, 1d);
                acc = Mx(acc, c.Scale(v * (1d - age / 1.8)));
            }
            return acc;
        });

    /// <summary>Mean byte value of a frame: how bright it looks, 0 when all black.</summary>
    static double Mir(byte[] frame) => frame.Length == 0 ? 0 : frame.Average(b => (double)b);

    /// <summary>
    /// Adds the channels without clamping, so sums above 1 pass on.
    /// </summary>
    static RGB Sum(RGB a, RGB b) => new(a.R + b.R, a.G + b.G, a.B + b.B);

    /// <summary>The beat sweep of 节拍扫光: the band DiagSweep draws at nx for this beat.</summary>
    static double BeatSweep(double age, int n, double nx)
    {
        // DiagSweep takes its x through the alp struct by reference.
        var a = new alp { nx = nx };
        return DiagSweep(age, n, ref a);
    }

    struct alp { public double nx; }

    struct aht { public bool tint; }

    /// <summary>简单灯效（ZoneBasicNames：静态色带 · 柔和呼吸 · 简洁闪烁 · 单向扫光），mode 是名字的序号。</summary>
    sealed class ahr
    {
        public int mode;

        /// <summary>
        /// The press-style entry ignores presses and held keys and renders with a default
        /// Transform.
        /// </summary>
        internal byte[] mhc(double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L) => mhb(now, sp, L, default);

        internal byte[] mhb(double now, double sp, KeySlot[] L, Transform tr)
        {
            // now is wrapped below 100000 before scaling by sp, and Reverse negates t so the
            // motion runs backwards.
            double t = now % 100000 * sp * (tr.Reverse ? -1 : 1);
            return Pack(L, k =>
            {
                double x = k.Cx / KeyMap.Canvas.Width;
                if (tr.FlipH) x = 1 - x;
                RGB band = ColorMath.Hsv(x * 0.8, 1d, 1d);
                // Mode 2 blinks: 0.6 of every 1.2 period at full and the rest at 0.05. Any mode
                // past 2 is a Gaussian band that sweeps across the board once every 2.5 s.
                return mode switch
                {
                    0 => band,
                    1 => band.Scale(0.1 + 0.9 * BreathLevel(t / 4)),
                    2 => band.Scale(ColorMath.FmodP(t, 1.2) < 0.6 ? 1 : 0.05),
                    _ => band.Scale(Math.Exp(-Math.Pow(ColorMath.FmodP(t / 2.5 - x, 1) * 5, 2))),
                };
            });
        }
    }

    /// <summary>彩虹唤醒的色带随时间漂移的速度（每秒色环的份数），与打字唤醒的彩虹一致。</summary>
    const double RainbowDrift = 0.04;

    /// <summary>
    /// 彩虹唤醒：光从每个按下点以 v 向外扩散（软边 edge）；返回扫到这颗键后经过的时间，取最近一次，
    /// 还没扫到时为 -1。
    /// </summary>
    static double TEdge(List<(double x, double y, double te, int slot)> src, double x, double y, double edge, double v)
    {
        double best = -1;
        foreach (var (px, py, te, _) in src)
        {
            // t is the time since the front reached this key: te minus the travel time over the
            // distance beyond edge. Example: te 1, distance 150, edge 50 and v 200 give 1 − 0.5 =
            // 0.5; the smallest non-negative t, the latest arrival, wins.
            double t = te - Math.Max(0, Hypot(x - px, y - py) - edge) / v;
            if (t >= 0 && (best < 0 || t < best)) best = t;
        }
        return best;
    }

    /// <summary>固定色一侧的取值（src 2）；tint 时 lum 0 的一侧改走双色调（见 ColorSrcVals）。</summary>
    static Dictionary<string, string> TintVals(string c, int pct, int lum, bool tint)
    {
        // ColorSrcVals takes the tint flag through the aht struct by reference.
        var a = new aht { tint = tint };
        return ColorSrcVals(c, pct, lum, ref a);
    }

    /// <summary>TransAmb 的一张灯效：名字、循环周期、逐键取色函数、是否叠爱心光晕。</summary>
    private sealed partial class TransClip
    {
        public string name;
        public double period;
        public Func<double, TransFx.K, TransFx.G, RGB> f;
        public bool heart;
    }
}
