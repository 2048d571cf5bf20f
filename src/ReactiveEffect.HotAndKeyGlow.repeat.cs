using System.Threading;

namespace DeviceBattery;

// Another generation of the classic (K99) animations, on a ClassicFx class that stands nowhere.
// K99Det, K99Sim and K99Keys in ReactiveEffect.HotAndKeyGlow.cs run the same effects on K99Fx and K99Run.
public sealed partial class ReactiveEffect
{
    // === 经典款与 K99 动画（ClassicFx）===============
    private static ReactiveEffect ClassicAmb(ClassicFx.Amb fx)
        => new(ClassicFx.AmbNames[(int)fx], (now, _, held, sp, L) =>
        {
            var rgb = new byte[64 * 3];
            switch (fx)
            {
                case ClassicFx.Amb.Dazzle: ClassicFx.Dazzle(now, RippleCycle, rgb); break;
                case ClassicFx.Amb.Diagonal: ClassicFx.Diagonal(now, OrbitPeriod, VioletBlue, rgb); break;
                case ClassicFx.Amb.Channels: ClassicFx.Channels(now, OrbitPeriod, null, rgb); break;
                case ClassicFx.Amb.Wings: ClassicFx.Wings(now, VioletBlue, ButterflyPeriod, rgb); break;
                case ClassicFx.Amb.Jellyfish: ClassicFx.Jellyfish(now, RippleCycle, rgb); break;
                case ClassicFx.Amb.Neon: ClassicFx.Neon(now, null, null, (int[])null!, (int[])null!, rgb); break;
                case ClassicFx.Amb.Clouds: ClassicFx.Clouds(now, RippleCycle, rgb); break;
                // For a non-negative time and speed, the phase falls in [-3, 3).
                case ClassicFx.Amb.Galaxy: { double phase = now % SpectrumArk * sp % 6 - 3; ClassicFx.Galaxy(RippleCycle, null, (int[])null!, phase, rgb); break; }
            }
            return rgb;
        })
    { Ambient = true,
        RenderT = (now, sp, L, tr) => Fit(L, k =>
        {
            var (px, py) = Tx(k, tr);
            return fx switch
            {
                ClassicFx.Amb.Dazzle => ClassicFx.Dazzle(now, RippleCycle, px, py),
                ClassicFx.Amb.Diagonal => ClassicFx.Diagonal(now, OrbitPeriod, VioletBlue, px, py),
                ClassicFx.Amb.Channels => ClassicFx.Channels(now, OrbitPeriod, null, px, py),
                ClassicFx.Amb.Wings => ClassicFx.Wings(now, VioletBlue, ButterflyPeriod, px, py),
                ClassicFx.Amb.Jellyfish => ClassicFx.Jellyfish(now, RippleCycle, px, py),
                ClassicFx.Amb.Neon => ClassicFx.Neon(now, null, null, null, null, px, py),
                ClassicFx.Amb.Clouds => ClassicFx.Clouds(now, RippleCycle, px, py),
                _ => ClassicFx.Galaxy(RippleCycle, null, null, now % SpectrumArk * sp % 6 - 3, px, py),
            };
        })
    };
    private static ReactiveEffect ClassicKey(ClassicFx.Key fx)
    {
        // 状态按几何分开保存——几何变了就换一份新状态
        var states = new ThreadLocal<Dictionary<ClassicFx.Geo, ClassicFx.KeyState>>(() => new());
        var evBuf = new ThreadLocal<List<ClassicFx.KeyEv>>(() => new());
        return new(ClassicFx.KeyNames[(int)fx], (now, ps, held, sp, L) =>
        {
            var geo = ClassicFx.GeoOf(L);
            var byGeo = states.Value!;
            if (!byGeo.TryGetValue(geo, out var st)) byGeo[geo] = st = new(fx);
            // The buffer is cleared and refilled every frame rather than reallocated.
            var evs = evBuf.Value!; evs.Clear();
            foreach (var p in ps) evs.Add(new(p.Slot, p.X, p.Y, p.T, p.Up));
            var rgb = new byte[128 * 3];
            st.RippleWidth = RippleWidth;
            st.Frame(now, evs, held, sp, geo, rgb);
            return rgb;
        });
    }
    private static IEnumerable<ReactiveEffect> K99AmbAll()
    {
        foreach (var a in Enum.GetValues<ClassicFx.Amb>()) yield return ClassicAmb(a);
    }
    private static ReactiveEffect K99RippleConst() => ClassicKey(ClassicFx.Key.Ripple);
    private static ReactiveEffect K99KeyFirework() => ClassicKey(ClassicFx.Key.Burst);
    private static ReactiveEffect K99KeyBeam() => ClassicKey(ClassicFx.Key.Beam);
    // Its closure class, from ReactiveEffect.RendererClosures.cs:
        private sealed class ClassicAmbientRenderer
        {
            public ClassicFx.Amb fx;

            internal byte[] RenderT(double now, double sp, KeySlot[] L, Transform tr)
            {
                double a = now % 100000d * sp;
                // Only reversible effects honour Reverse. The others take the absolute time, so
                // they always run forward even if the scaled time is negative.
                if (ClassicFx.Reversible(fx))
                {
                    if (tr.Reverse)
                        a = -a;
                }
                else
                {
                    a = Math.Abs(a);
                }
                // A fresh 384-byte buffer is filled in place by Ambient for each frame.
                byte[] b = new byte[384];
                ClassicFx.Ambient(fx, a, ClassicFx.GeoOf(L), tr.FlipH, tr.FlipV, b);
                return b;
            }

            internal byte[] Render(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
            {
                return RenderT(now, sp, L, default(Transform));
            }
        }
    // Other forms of IpiAmbFx, IpiMusFx, IpiAmb and JwAmb (ReactiveEffect.HotAndKeyGlow.cs), on Demos, Fit and Tx, which stand nowhere;
    // the closure classes IpiRenderer, IpiMusicRenderer, UvRenderer and UvAltRenderer render them.
    private static ReactiveEffect IpiAmbFx(string name, Func<double, IpiCore.Pts, RGB[]> f)
        => new(name, (now, _, _, _, L) => IpiPack(L, f(now, IpiPts(L, default(Transform))))) { Ambient = true,
            RenderT = (now, sp, L, tr) => IpiPack(L, f(now, IpiPts(L, tr))) };
    private static ReactiveEffect IpiMusFx(string name, Func<Music, (double, int)[], IpiCore.Pts, RGB[]> f)
        => new(name, (now, _, _, _, L) => IpiPack(L, f(Demos.Music(now), Demos.Bands(now), IpiPts(L, default(Transform))))) { Ambient = true, Music = true,
            RenderT = (now, sp, L, tr) => IpiPack(L, f(Demos.Music(now), Demos.Bands(now), IpiPts(L, tr))) };
    private static ReactiveEffect IpiAmb(string name, Func<double, KeySlot, double, double, RGB> f)
        => new(name, (now, _, _, _, L) => Fit(L, k => f(now, k, k.Cx, k.Cy))) { Ambient = true,
            RenderT = (now, sp, L, tr) => Fit(L, k => { var (px, py) = Tx(k, tr); return f(now, k, px, py); }) };
    private static ReactiveEffect JwAmb(string name, Func<double, KeySlot, double, double, RGB> f)
        => new(name, (now, _, _, _, L) => Fit(L, k => f(now, k, k.Cx, k.Cy))) { Ambient = true,
            RenderT = (now, sp, L, tr) => Fit(L, k => { var (px, py) = Tx(k, tr); return f(now, k, px, py); }) };
}
