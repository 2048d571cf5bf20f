using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DeviceBattery
{
    public sealed partial class ReactiveEffect
    {
        private sealed partial class Dfx2MusicRenderer
        {
            internal byte[] Frame(double now, KeySlot[] L, Transform tr, double? dy)
            {
                // An empty layout gets an all-black frame of the same 384-byte size the packers
                // produce.
                if (L.Length == 0)
                    return new byte[384];
                Music c = MusicEase.Apply(AudioMeter.Shared.Read(now), now);
                DualFx2.Aud a = new DualFx2.Aud
                {
                    Level = c.Level,
                    Bass = c.Bass,
                    Treble = c.Treble,
                    Bands = c.Bands.Length == 18 ? c.Bands : new double[18],
                    Beats = c.Beats.Take(4).Select(b => (b.Item1, b.Item3)).ToArray()
                };
                // Mid is set after the initializer because it reads the normalized Bands.
                a.Mid = DualFx2.Mean(a.Bands, 6, 12);
                DualFx.Geo g = DualGeo(L);
                DualFx2.Opt o = Dfx2Opt(ODfx2Mus[kd], false, ODfx2MusGlow[kd]);
                double t = now % 100000d;
                o.Tune = original ? DualFx2.TuneOrig : DualFx2.TuneNew;
                // A value for dy selects the two-zone path. Without it each key is rendered on the
                // single-zone path.
                return DualPack(L, i => dy.HasValue
                    ? DualFx2.Mus(kd, t, a, g, i, dy.Value, o, tr.FlipH, tr.FlipV)
                    : DualFx2.MusSingle(kd, t, a, g, i, o, tr.FlipH, tr.FlipV));
            }

            /// <summary>
            /// Presses, the held set and speed are ignored here, because music alone drives this
            /// frame.
            /// </summary>
            internal byte[] Render(double now, IReadOnlyList<Press> a, ISet<int> b, double c, KeySlot[] L)
            {
                return Frame(now, L, default(Transform), null);
            }

            internal byte[] RenderT(double now, double a, KeySlot[] L, Transform tr)
            {
                return Frame(now, L, tr, null);
            }

            internal byte[] RenderDual(double now, IReadOnlyList<Press> a, ISet<int> b, double c, KeySlot[] L, Transform tr, double dy)
            {
                return Frame(now, L, tr, dy);
            }
        }

        private sealed class HeartBurst
        {
            public IReadOnlyList<Press> ps;
            public double now;
            public double sp;

            internal RGB ColorAt(KeySlot k)
            {
                RGB a = RGB.Black;
                foreach (Press c in ps)
                {
                    // Age is scaled by speed, so a higher sp ages each burst faster and it drops
                    // out sooner.
                    double d = (now - c.T) * sp;
                    if (d > ComboGap)
                        continue;
                    // The heart scale grows from 30 at the press by 70 per scaled time unit, e.g.
                    // d = 0.5 gives e = 65.
                    double e = 30d + d * 70d;
                    double f = (k.Cx - c.X) / e;
                    // y is negated so that screen-down becomes curve-down. The 0.25 offset moves
                    // the heart relative to the press point.
                    double g = -(k.Cy - c.Y) / e + 0.25;
                    // This is the implicit heart curve (x²+y²−1)³ − x²y³, which is negative inside
                    // the heart and positive outside.
                    double h = Math.Pow(f * f + g * g - 1d, 3d) - f * f * g * g * g;
                    // Inside the curve the heart is full brightness. From h = 0 to 0.05 it fades
                    // linearly over a thin rim (h = 0.025 gives 0.5). The whole heart then fades
                    // to zero as d reaches ComboGap.
                    if (h < 0.05)
                    {
                        RGB tint = new RGB(1d, KgPressT, KgFade);
                        a = Mx(a, tint.Scale((h < 0d ? 1d : 1d - h / 0.05) * (1d - d / ComboGap)));
                    }
                }
                return a;
            }
        }

        private sealed class ComboState
        {
            public KeySlot[] L;
            public List<KeySlot[]> allRows;
            public bool crit;
            public RGB col;
            public double since;
            public double fade;
            public int n;
            public Dictionary<int, double> lv;
            public double edge;
            public double x0;
            public double x1;
            public double y0;
            public double y1;
            public double pitch;
            public IReadOnlyList<Press> ps;
            public double now;
            public double life;
            public double ringAmp;

            internal int[] SlotsFor(int[] codes, int row)
            {
                // For each code the first matching key wins. Duplicate codes give duplicate slots.
                KeySlot[] a = codes
                    .Select(c => L.FirstOrDefault(k => k.Code == c))
                    .Where(k => k != null)
                    .ToArray();
                // The named codes are used only when every one of them exists in the layout.
                // Otherwise the code falls back to the whole row, sorted left to right, skipping
                // the leftmost key and taking at most ten.
                if (a.Length == codes.Length)
                    return a.Select(k => k.Slot).ToArray();
                // A row index beyond the known rows yields no slots rather than throwing.
                if (row >= allRows.Count)
                    return Array.Empty<int>();
                return allRows[row].OrderBy(k => k.Cx).Skip(1).Take(10).Select(k => k.Slot).ToArray();
            }

            internal RGB ColorAt(KeySlot k)
            {
                RGB a = RGB.Black;
                if (crit)
                    a = col.Scale(0.55 * Math.Exp(-since * 8d));
                if (fade > 0d && n > 0)
                {
                    if (lv.TryGetValue(k.Slot, out double b))
                        a = Mx(a, col.Scale(b));
                    if (edge > 0d && Math.Min(Math.Min(k.Cx - x0, x1 - k.Cx), Math.Min(k.Cy - y0, y1 - k.Cy)) < pitch * 0.5)
                        a = Mx(a, col.Scale(edge));
                    foreach (Press d in ps)
                    {
                        double e = now - d.T;
                        if (e > life)
                            continue;
                        // This is a ring expanding at 520 per time unit with a Gaussian profile. A
                        // key 26.5 off the ring front gets about exp(−1) ≈ 0.37. The ring fades
                        // linearly to zero at life.
                        double f = Math.Exp(-Math.Pow(Dist(k, d) - e * 520d, 2d) / 700d) * (1d - e / life);
                        a = Mx(a, col.Scale(f * ringAmp));
                    }
                }
                // The white press flash runs even when the combo has faded. It matches InputSlot,
                // not Slot, and decays as exp(−6·age), e.g. 0.5 s gives about 0.05.
                foreach (Press g in ps)
                {
                    if (g.Slot == k.InputSlot)
                        a = Mx(a, new RGB(1d, 1d, 1d).Scale(Math.Exp(-(now - g.T) * 6d)));
                }
                return a;
            }
        }

        private sealed class GridLookup
        {
            public KeySlot[] L;
            public RGB[,] g;

            internal int CodeOfSlot(int slot)
            {
                foreach (KeySlot c in L)
                {
                    if (c.Slot == slot)
                        return c.Code == 0 && c.Name == "Space" ? 44 : c.Code;
                }
                return 0;
            }

            internal RGB ColorAt(KeySlot k)
            {
                return FcGrid.At(g, k);
            }
        }

        private sealed class Dfx2KeyRenderer
        {
            public int kd;

            internal byte[] Frame(double now, IReadOnlyList<Press> ps, double sp, KeySlot[] L, double? dy)
            {
                if (L.Length == 0)
                    return new byte[384];
                DualFx.Geo b = DualGeo(L);
                DualFx2.Opt c = Dfx2Opt(ODfx2Key[kd], kd == 0, null);
                // The factory runs only when Dfx2Idx has no map for this layout array. If a slot
                // appears twice, TryAdd keeps its first position.
                Dictionary<int, int> idx = Dfx2Idx.GetValue(L, k =>
                {
                    Dictionary<int, int> a = new Dictionary<int, int>();
                    for (int f = 0; f < k.Length; f++)
                        a.TryAdd(k[f].Slot, f);
                    return a;
                });
                (double, int)[] d = ps
                    .Where(p => p.T <= now)
                    .OrderBy(p => p.T)
                    .Where(p => idx.ContainsKey(p.Slot))
                    .Select(p => (p.T, idx[p.Slot]))
                    .ToArray();
                DualFx.C[] cs = dy.HasValue
                    ? DualFx2.Key(kd, b, d, now, sp, dy.Value, c)
                    : DualFx2.KeySingle(kd, b, d, now, sp, c);
                // cs is indexed by layout position, matching the index DualPack passes in.
                return DualPack(L, i => cs[i]);
            }

            internal byte[] Render(double now, IReadOnlyList<Press> ps, ISet<int> a, double sp, KeySlot[] L)
            {
                return Frame(now, ps, sp, L, null);
            }

            internal byte[] RenderDual(double now, IReadOnlyList<Press> ps, ISet<int> a, double sp, KeySlot[] L, Transform b, double dy)
            {
                return Frame(now, ps, sp, L, dy);
            }
        }

        private sealed class LitFilter
        {
            public (double, double, double)[] a;

            internal bool IsLit(int i)
            {
                // A key counts as lit when its second component is at least 0.001.
                return a[i].Item2 >= 0.001;
            }
        }

        private sealed class DistanceFrom
        {
            public int i;

            internal int Distance(int c)
            {
                return Math.Abs(c - i);
            }
        }

        private sealed class SceneScoped
        {
            public IReadOnlyDictionary<string, string> opts;
            public string scope;
            public ReactiveEffect effect;
            public string color;

            internal T Run<T>(Func<T> f)
            {
                // The scene options and scope are swapped in for the duration of f. The finally
                // block restores the previous values even if rendering throws, and nested calls
                // unwind in reverse order.
                IReadOnlyDictionary<string, string> savedOptions = SceneOptions;
                string savedScope = ShowStore.SceneScope;
                SceneOptions = opts;
                ShowStore.SceneScope = scope;
                try
                {
                    return WithCustomColor(effect.Name, color, f);
                }
                finally
                {
                    SceneOptions = savedOptions;
                    ShowStore.SceneScope = savedScope;
                }
            }

            internal byte[] Render(double n, IReadOnlyList<Press> p, ISet<int> h, double s, KeySlot[] k)
            {
                return Run(() => effect.Render(n, p, h, s, k));
            }

            internal byte[] RenderT(double n, double s, KeySlot[] k, Transform t)
            {
                return Run(() => effect.RenderT(n, s, k, t));
            }

            internal byte[] RenderDual(double n, IReadOnlyList<Press> p, ISet<int> h, double s, KeySlot[] k, Transform t, double y)
            {
                return Run(() => effect.RenderDual(n, p, h, s, k, t, y));
            }
        }

        private sealed class FggRenderer
        {
            public string name;
            public bool music;
            public Func<FggCore.Geo, FggCore.Sim> make;

            internal byte[] RenderT(double now, double sp, KeySlot[] L, Transform tr)
            {
                FggCore.Geo b = FggGeo(L, tr);
                // Music effects ignore the speed setting by always running at 1.
                RGB[] c = FggCore.Frame(name, AudioMeter.LiveThread, now, music ? 1d : sp, b,
                    () => FggCore.InFrom(MusicEase.Apply(AudioMeter.Shared.Read(now), now)),
                    FggCore.DemoIn, make);
                // The lookup table is sized to the highest slot plus one. Keys with negative slots
                // are never stored and render black.
                int d = 0;
                foreach (KeySlot g in L)
                    d = Math.Max(d, g.Slot);
                RGB?[] bySlot = new RGB?[d + 1];
                // Copying stops at the shorter of the layout and the colour array. If two keys
                // share a slot, the later one wins.
                for (int h = 0; h < L.Length && h < c.Length; h++)
                {
                    if (L[h].Slot >= 0)
                        bySlot[L[h].Slot] = c[h];
                }
                // A slot that received no colour is packed as black.
                return Pack(L, k => k.Slot >= 0 && bySlot[k.Slot] is RGB v ? v : RGB.Black);
            }

            internal byte[] Render(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
            {
                return RenderT(now, sp, L, default(Transform));
            }
        }

        private sealed class Fx3KeyMapper
        {
            public double unit;

            internal Fx3.KeyIn ToKeyIn(KeySlot k)
            {
                // Rectangle values are divided by unit, so the effect works in key units, not
                // canvas pixels.
                return new Fx3.KeyIn(k.Code, k.Name, k.Rect.X / unit, k.Rect.Y / unit, k.Rect.Width / unit, k.Rect.Height / unit);
            }
        }

        private sealed class LoveRenderer
        {
            public Func<double, LoveFx.P, RGB> f;
            public string name;

            internal byte[] RenderT(double now, double sp, KeySlot[] L, Transform tr)
            {
                // Time wraps every 100000 and is scaled by speed. Reverse negates it, so the
                // effect runs the same path backwards.
                double t = now % 100000d * sp * (tr.Reverse ? -1 : 1);
                (HashSet<int>, int) shape = KeyFit.HeartShape(L);
                return Pack(L, k =>
                {
                    double u = k.Cx / KeyMap.Canvas.Width;
                    double v = k.Cy / KeyMap.Canvas.Height;
                    if (tr.FlipH)
                        u = 1d - u;
                    if (tr.FlipV)
                        v = 1d - v;
                    // Keys with no heart coordinates are placed at (99, 99), far outside the
                    // heart, so the shape term never reaches them.
                    var (hx, hy) = HeartXY(k) ?? (99d, 99d);
                    // The slot that HeartShape returns second is pinned to (0, -0.9), whatever its
                    // own coordinates.
                    if (k.Slot == shape.Item2)
                    {
                        hx = 0d;
                        hy = -0.9;
                    }
                    // A vertical flip mirrors hy around CcHaloHold rather than zero. The heart
                    // part of the key's position follows the flips, and so do u and v.
                    RGB e = f(t, new LoveFx.P(tr.FlipH ? -hx : hx, tr.FlipV ? CcHaloHold - hy : hy, u, v, k.Slot, shape.Item1.Contains(k.Slot)));
                    // This effect layers ElectricWake on top using the unflipped heart
                    // coordinates, and it always passes in-shape as true.
                    if (name == "霓虹之心")
                        e = LoveFx.Mx(e, LoveFx.ElectricWake(t, new LoveFx.P(hx, hy, u, v, k.Slot, true)));
                    return new RGB(LoveFx.Clamp01(e.R), LoveFx.Clamp01(e.G), LoveFx.Clamp01(e.B));
                });
            }

            internal byte[] Render(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
            {
                return RenderT(now, sp, L, default(Transform));
            }
        }

        private sealed class Dfx3AmbientRenderer
        {
            public int kd;

            internal byte[] Frame(double now, double sp, KeySlot[] L, Transform tr, double? dy)
            {
                if (L.Length == 0)
                    return new byte[384];
                DualFx.Geo g = DualGeo(L);
                DualFx3.Opt o = Dfx3Opt(ODfx3Amb[kd], null);
                double t = now % 100000d * sp * (tr.Reverse ? -1 : 1);
                return DualPack(L, i => dy.HasValue
                    ? DualFx3.Amb(kd, t, g, i, dy.Value, o, tr.FlipH, tr.FlipV)
                    : DualFx3.AmbSingle(kd, t, g, i, o, tr.FlipH, tr.FlipV));
            }

            internal byte[] Render(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
            {
                return Frame(now, sp, L, default(Transform), null);
            }

            internal byte[] RenderT(double now, double sp, KeySlot[] L, Transform tr)
            {
                return Frame(now, sp, L, tr, null);
            }

            internal byte[] RenderDual(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L, Transform tr, double dy)
            {
                return Frame(now, sp, L, tr, dy);
            }
        }

        private sealed class HotKeyMapper
        {
            public double unit;

            internal HotFx.Key ToKey(KeySlot k)
            {
                // A Space key with code 0 is passed on as code 44. Position and size are expressed
                // in multiples of unit.
                return new HotFx.Key(k.Cx / unit, k.Cy / unit, k.Rect.Width / unit, k.Rect.Height / unit, k.Code == 0 && k.Name == "Space" ? 44 : k.Code);
            }
        }

        private sealed class Dfx3MusicRenderer
        {
            public bool original;
            public int kd;

            internal byte[] Frame(double now, KeySlot[] L, Transform tr, double? dy)
            {
                if (L.Length == 0)
                    return new byte[384];
                Music c = MusicEase.Apply(AudioMeter.Shared.Read(now), now);
                DualFx2.Aud a = new DualFx2.Aud
                {
                    Level = c.Level,
                    Bass = c.Bass,
                    Treble = c.Treble,
                    Bands = c.Bands.Length == 18 ? c.Bands : new double[18],
                    Beats = c.Beats.Take(4).Select(b => (b.Item1, b.Item3)).ToArray()
                };
                a.Mid = DualFx2.Mean(a.Bands, 6, 12);
                DualFx.Geo g = DualGeo(L);
                DualFx3.Opt o = Dfx3Opt(ODfx3Mus[kd], ODfx3MusGlow[kd]);
                double t = now % 100000d;
                o.Tune = original ? DualFx3.TuneOrig : DualFx3.TuneNew;
                // Only kind 1 eases the bands through persistent state, which is created on the
                // first frame and carried across frames. The other kinds use the raw bands.
                double[] bs = kd == 1
                    ? DualFx3.Ease(dfx3MusState ??= new DualFx3.MusState(), a, t, o.Tune)
                    : a.Bands;
                return DualPack(L, i => dy.HasValue
                    ? DualFx3.Mus(kd, t, a, bs, g, i, dy.Value, o, tr.FlipH, tr.FlipV)
                    : DualFx3.MusSingle(kd, t, a, bs, g, i, o, tr.FlipH, tr.FlipV));
            }

            internal byte[] Render(double now, IReadOnlyList<Press> a, ISet<int> b, double c, KeySlot[] L)
            {
                return Frame(now, L, default(Transform), null);
            }

            internal byte[] RenderT(double now, double a, KeySlot[] L, Transform tr)
            {
                return Frame(now, L, tr, null);
            }

            internal byte[] RenderDual(double now, IReadOnlyList<Press> a, ISet<int> b, double c, KeySlot[] L, Transform tr, double dy)
            {
                return Frame(now, L, tr, dy);
            }
        }

        private sealed class IpiRenderer
        {
            public Func<double, IpiCore.Pts, RGB[]> f;

            internal byte[] RenderT(double now, double sp, KeySlot[] L, Transform tr)
            {
                return IpiPack(L, f(now % 100000d * sp, IpiPts(L, tr)));
            }

            internal byte[] Render(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
            {
                return RenderT(now, sp, L, default(Transform));
            }
        }

        private sealed class IpiMusicRenderer
        {
            public Func<Music, (double, int)[], IpiCore.Pts, RGB[]> f;

            internal byte[] RenderT(double now, double sp, KeySlot[] L, Transform tr)
            {
                // This reads the meter without MusicEase and takes beats as (Item1, Item2), unlike
                // the eased Dfx paths. Speed has no effect.
                Music a = AudioMeter.Shared.Read(now);
                return IpiPack(L, f(a, a.Beats.Select(b => (b.Item1, b.Item2)).ToArray(), IpiPts(L, tr)));
            }

            internal byte[] Render(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
            {
                return RenderT(now, sp, L, default(Transform));
            }
        }

        private sealed class UvRenderer
        {
            public Func<double, KeySlot, double, double, RGB> f;

            internal byte[] RenderT(double now, double sp, KeySlot[] L, Transform tr)
            {
                double t = now % 100000d * sp * (tr.Reverse ? -1 : 1);
                return Pack(L, k =>
                {
                    double u = k.Cx / KeyMap.Canvas.Width;
                    double v = k.Cy / KeyMap.Canvas.Height;
                    if (tr.FlipH)
                        u = 1d - u;
                    if (tr.FlipV)
                        v = 1d - v;
                    return f(t, k, u, v);
                });
            }

            internal byte[] Render(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
            {
                return RenderT(now, sp, L, default(Transform));
            }
        }

        private sealed class UvAltRenderer
        {
            public Func<double, KeySlot, double, double, RGB> f;

            internal byte[] RenderT(double now, double sp, KeySlot[] L, Transform tr)
            {
                double t = now % 100000d * sp * (tr.Reverse ? -1 : 1);
                return Pack(L, k =>
                {
                    double u = k.Cx / KeyMap.Canvas.Width;
                    double v = k.Cy / KeyMap.Canvas.Height;
                    if (tr.FlipH)
                        u = 1d - u;
                    if (tr.FlipV)
                        v = 1d - v;
                    return f(t, k, u, v);
                });
            }

            internal byte[] Render(double now, IReadOnlyList<Press> a, ISet<int> b, double sp, KeySlot[] L)
            {
                return RenderT(now, sp, L, default(Transform));
            }
        }

        private static IEnumerable<ReactiveEffect> EcgTrioAll()
        {
            // This is registered as ambient, with the plain, transformed and two-zone render paths
            // all wired.
            yield return new ReactiveEffect("三色心电图", EcgTrioRender)
            {
                Ambient = true,
                RenderT = EcgTrioFrame,
                RenderDual = EcgTrioDual
            };
        }
    }
}
