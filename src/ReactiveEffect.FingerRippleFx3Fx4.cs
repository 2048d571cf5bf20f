using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

public sealed partial class ReactiveEffect
{
    private static Fx3Lay Fx3LayOf(KeySlot[] L)
    {
        var sig = TrendSig(L);
        // The cache is keyed by the array instance and is reused only while the signature and
        // length still match.
        if (fx3Lays.TryGetValue(L, out var ly) && ly.Sig == sig && ly.N == L.Length) return ly;
        var xs = L.Select(k => k.Cx).OrderBy(k => k).ToArray();
        // The unit is the median key x times 1.03, and at least 1. With no keys it falls back
        // to 32. Example: median 100 gives unit 103, so a key at x 206 maps to 2.0.
        double unit = Math.Max(1, (xs.Length == 0 ? 32 : xs[xs.Length / 2]) * 1.03);
        var keys = L.Select(k => ToKeyIn(k, unit)).ToArray();
        var lay = new Fx3Lay { Sig = sig, N = L.Length, G = new Fx3.Geo(keys), SlotIdx = new Dictionary<int, int>() };
        // When a slot repeats, TryAdd keeps its first index.
        for (int i = 0; i < L.Length; i++) lay.SlotIdx.TryAdd(L[i].Slot, i);
        fx3Lays.AddOrUpdate(L, lay);
        return lay;
    }
    public static void FggMultiSeed(string from, string to, string prefix)
    {
        if (FggMultiOf(to) is not { } opts || from == null) return;
        // Both names must belong to the same family.
        if (Family(from) is not { } ff || Family(to) is not { } tf || ff.Item1 != tf.Item1) return;
        // Seeds only when nothing is stored yet under this key and prefix, so user choices are
        // never overwritten.
        if (Settings.String(StoreKey(opts.Item1.Key, prefix)) != null) return;
        var theme = FggCore.Themes.FirstOrDefault(t => t.Item1 == ff.Item3);
        if (theme.Item2 != null) SetOpt(opts.Item1.Key, FggCore.ThemeHexes(theme.Item2), prefix);
    }

    static RGB[]? FggThemeStops(string palette)
    {
        foreach (var th in FggCore.Themes)
        {
            if (th.Item1 == palette)
                return Enumerable.Range(0, 16).Select(i => FggCore.ThemeColor(th.Item2, i / 15.0)).ToArray();
        }
        return null;
    }

    static EffectOpt OFripPal => _oFripPal ??= new EffectOpt(
        "lights.fripple.pal", "配色", OptKind.Choice, "0", 0, 1, 0.05, "",
        new[] { "彩虹轮转", "单色" }.Concat(FripPals).ToArray(),
        null,
        new[] { "颜色在彩虹上一直转，连按也接着转", "一直用「颜色」里选的颜色" }
            .Concat(FripPals.Select(_ => "颜色按这套配色一直轮转")).ToArray(),
        "颜色", null, null);

    /// <summary>
    /// Paired with palette value "1", the single-colour choice.
    /// </summary>
    static EffectOpt OFripColor => _oFripColor ??= new EffectOpt(
        "lights.fripple.color", "颜色", OptKind.Color, "#3DE0FF", 0, 1, 0.05, "",
        null, ("lights.fripple.pal", "1"), null, "颜色", null, null);

    static EffectOpt OFripReach => _oFripReach ??= new EffectOpt(
        "lights.fripple.reach", "漫开范围", OptKind.Range, "24", 2, 24, 1, "键",
        null, null, null, "效果", null, null);

    static EffectOpt OFripWhite => _oFripWhite ??= new EffectOpt(
        "lights.fripple.white", "指尖白光", OptKind.Toggle, "1", 0, 1, 0.05, "",
        null, null, new[] { "按着的那颗键偏白一些，松手回到彩色" }, "效果", null, null);

    static EffectOpt OFripFade => _oFripFade ??= new EffectOpt(
        "lights.fripple.fade", "松手余晖", OptKind.Range, "0.8", 0.2, 2, 0.1, "秒",
        null, null, null, "效果", null, null);

    static IEnumerable<(string, EffectOpt[])> FripOpts() => new[]
    {
        ("指尖涟漪", new[] { ORippleWidth, OFripPal, OFripColor, OFripReach, OFripWhite, OFripFade }),
    };

    static FingerRippleCore.Opts FripOptions()
    {
        var o = new FingerRippleCore.Opts { Width = RippleWidth };
        int pal = (int)OptNum(OFripPal);
        if (pal == 1)
        {
            var c = OptColor(OFripColor);
            o.Mode = 1;
            o.Solid = (c.R, c.G, c.B);
        }
        else if (pal >= 2 && pal - 2 < FripPals.Length)
        {
            var stops = fripStops.GetOrAdd(FripPals[pal - 2], n =>
            {
                var hexes = Array.Find(Palettes, x => x.Item1 == n).Item2;
                // Null is cached as well, so a missing palette or one with fewer than two colours
                // stays on the default mode without a retry.
                if (hexes == null || hexes.Length < 2) return null!;
                return hexes.Select(h =>
                {
                    var c = ColorMath.Hex(h);
                    return (c.R, c.G, c.B);
                }).ToArray();
            });
            if (stops != null)
            {
                o.Mode = 2;
                o.Stops = stops;
            }
        }
        // Rounded and clamped to the same 2..24 range the option offers.
        o.Reach = (int)Math.Clamp(Math.Round(OptNum(OFripReach)), 2, 24);
        // Anything other than "0" counts as on.
        o.White = OptValue(OFripWhite, null) != "0";
        o.Fade = Math.Clamp(OptNum(OFripFade), 0.2, 2);
        return o;
    }

    static List<FingerRippleCore.Tap> FripTaps(double now, IReadOnlyList<Press> ps, ISet<int> held, KeySlot[] L)
    {
        var taps = new List<FingerRippleCore.Tap>(ps.Count + 2);
        foreach (var p in ps)
            taps.Add(new FingerRippleCore.Tap(p.X, p.Y, p.T, p.Up));
        if (held != null)
        {
            foreach (int slot in held)
            {
                bool pressed = false;
                foreach (var p in ps)
                {
                    if (p.Slot == slot && p.Up == null) { pressed = true; break; }
                }
                if (pressed) continue;
                foreach (var k in L)
                {
                    if (k.Slot == slot)
                    {
                        // A held key with no open press gets a tap at its key centre dated 10 s
                        // ago, so it draws as a long-settled press; held slots not in the layout
                        // draw nothing.
                        taps.Add(new FingerRippleCore.Tap(k.Cx, k.Cy, now - 10, null));
                        break;
                    }
                }
            }
        }
        return taps;
    }

    static ReactiveEffect FingerRipple() => new ReactiveEffect("指尖涟漪", (now, ps, held, sp, L) =>
    {
        // 128 slots × 3 bytes RGB = 384; slots not drawn stay black.
        var frame = new byte[384];
        var taps = FripTaps(now, ps, held, L);
        if (taps.Count == 0) return frame;
        // Must run before Current is read so the spread matches this layout.
        KeyFit.Use(L);
        double spread = KeyFit.Current.Spread;
        var opts = FripOptions();
        var pos = new double[L.Length * 2];
        for (int i = 0; i < L.Length; i++)
        {
            pos[2 * i] = L[i].Cx;
            pos[2 * i + 1] = L[i].Cy;
        }
        var rgb = FingerRippleCore.Render(pos, taps, now, sp, spread, opts);
        for (int i = 0; i < L.Length; i++)
        {
            int slot = L[i].Slot;
            // The unsigned cast rejects negative slots as well as slots of 128 and up.
            if ((uint)slot < 128)
            {
                frame[slot * 3] = FingerRippleCore.Byte(rgb[i].Item1);
                frame[slot * 3 + 1] = FingerRippleCore.Byte(rgb[i].Item2);
                frame[slot * 3 + 2] = FingerRippleCore.Byte(rgb[i].Item3);
            }
        }
        return frame;
    });

    public static void Fx3Selected(string boardId)
    {
        // A new selection time makes the next render start a fresh run.
        if (boardId != null) fx3Sel[boardId] = Now.Seconds;
    }

    static double Fx3SelOf(string? boardId)
    {
        if (boardId == null || !fx3Sel.TryGetValue(boardId, out double t)) return 0;
        return t;
    }

    static string? Fx3Board()
    {
        string? n = System.Threading.Thread.CurrentThread.Name;
        if (n == null || !n.StartsWith("lights.")) return null;
        // Thread names look like "lights.<board>"; 7 is the length of "lights.".
        return n.Substring(7);
    }

    static byte[] Fx3Render(string name, string cat, Func<Fx3.Fx> make, double now, IReadOnlyList<Press> ps, double sp, KeySlot[] L)
    {
        var lay = Fx3LayOf(L);
        var runs = fx3Runs ??= new Dictionary<string, Fx3Run>();
        string? board = Fx3Board();
        double sel = board != null && fx3Sel.TryGetValue(board, out double s) ? s : 0;
        // A run restarts when the layout object changes, the board was reselected, the clock went
        // back more than 1 s, or more than a day (86400 s) passed since the last frame.
        if (!runs.TryGetValue(name, out var run) || !ReferenceEquals(run.Lay, lay) || run.Sel != sel
            || now < run.Last - 1 || now - run.Last > 86400)
        {
            var fx = make();
            fx.Wall = now;
            fx.Init(lay.G, Environment.TickCount * 31 + name.GetHashCode());
            double last = double.NegativeInfinity;
            // Starting LastPress at the newest press already listed keeps a fresh run from
            // replaying old presses.
            foreach (var p in ps) last = Math.Max(last, p.T);
            run = new Fx3Run { Fx = fx, Lay = lay, Sel = sel, Last = now, Born = Now.Seconds, LastPress = last, Buf = new RGB[L.Length] };
            runs[name] = run;
        }
        var g = run.Fx;
        // Utility effects may step up to 1 s per frame, the others 0.1 s; only visual and key
        // effects scale with speed, and a negative speed stops them.
        double dt = Math.Clamp(now - run.Last, 0, cat == "util" ? 1 : 0.1);
        run.Last = now;
        if (cat is "vis" or "key") dt *= Math.Max(0, sp);
        g.Wall = now;
        if (g.Interactive && ps.Count > 0)
        {
            run.News.Clear();
            foreach (var p in ps)
                if (p.T > run.LastPress) run.News.Add(p);
            if (run.News.Count > 0)
            {
                // Presses are fed in time order so the effect sees them as they happened.
                run.News.Sort(ByT);
                foreach (var p in run.News)
                {
                    run.LastPress = Math.Max(run.LastPress, p.T);
                    if (lay.SlotIdx.TryGetValue(p.Slot, out int idx))
                        g.HumanPress(lay.G.Keys[idx], p.T);
                }
            }
        }
        // System load and calendar are sampled only on a named lights thread.
        bool live = board != null;
        switch (g)
        {
            case Fx3.Pomo pomo:
                // Elapsed comes from wall time since the run was created, so speed does not change
                // it.
                pomo.Elapsed = Now.Seconds - run.Born;
                break;
            case Fx3.DayProg day:
                day.Hours = Fx3Hours();
                break;
            case Fx3.Sky sky:
                sky.Hours = Fx3Hours();
                break;
            case Fx3.Load load:
                if (live)
                {
                    Fx3Sys.Touch();
                    double cpu = Fx3Sys.Cpu, mem = Fx3Sys.Mem;
                    if (!double.IsNaN(cpu)) load.CpuTarget = cpu;
                    if (!double.IsNaN(mem)) load.MemTarget = mem;
                }
                break;
            case Fx3.Meet meet:
                if (live)
                {
                    Fx3Cal.Touch();
                    meet.NoData = Fx3Cal.NoData;
                    meet.Until = Fx3Cal.NextStart - Now.Seconds;
                }
                break;
        }
        g.Step(dt);
        g.Frame(run.Buf);
        var frame = new byte[384];
        // Buf was sized from the layout when the run began, so both lengths bound the loop.
        for (int i = 0; i < L.Length && i < run.Buf.Length; i++)
        {
            int slot = L[i].Slot;
            if ((uint)slot < 128)
            {
                var c = run.Buf[i];
                // Channels are 0..1; the cast truncates, so 0.5 gives 127.
                frame[slot * 3] = (byte)Math.Clamp(c.R * 255, 0, 255);
                frame[slot * 3 + 1] = (byte)Math.Clamp(c.G * 255, 0, 255);
                frame[slot * 3 + 2] = (byte)Math.Clamp(c.B * 255, 0, 255);
            }
        }
        return frame;
    }

    static double Fx3Hours()
    {
        var t = DateTime.Now;
        // Fractional local hour, for example 14:30:00 gives 14.5.
        return t.Hour + t.Minute / 60.0 + t.Second / 3600.0 + t.Millisecond / 3.6e6;
    }

    static IEnumerable<ReactiveEffect> Fx3Make(bool ambient)
    {
        foreach (var (name, _, cat, make) in Fx3.All)
        {
            // Utility and visual effects are ambient; key and game effects react to presses.
            bool amb = cat is "util" or "vis";
            if (amb != ambient) continue;
            yield return new ReactiveEffect(name, (now, ps, held, sp, L) => Fx3Render(name, cat, make, now, ps, sp, L)) { Ambient = amb };
        }
    }

    static IEnumerable<ReactiveEffect> Fx3AmbAll() => Fx3Make(true);

    static IEnumerable<ReactiveEffect> Fx3KeyAll() => Fx3Make(false);

    static bool Fx3NoOverlay(string n) =>
        Array.Exists(Fx3.All, d => d.Item1 == n && d.Item3 is "game" or "key");

    public static bool Fx3Game(string n) =>
        n != null && Array.Exists(Fx3.All, d => d.Item1 == n && d.Item3 == "game");

    static byte[] Fx4Render(string name, Func<Fx4.Fx> make, double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
    {
        var lay = Fx3LayOf(L);
        var runs = fx4Runs ??= new Dictionary<string, Fx4Run>();
        double sel = Fx3SelOf(Fx3Board());
        if (!runs.TryGetValue(name, out var run) || !ReferenceEquals(run.Lay, lay) || run.Sel != sel
            || now < run.Last - 1 || now - run.Last > 86400)
        {
            var fx = make();
            fx.Wall = now;
            fx.Init(lay.G, Environment.TickCount * 31 + name.GetHashCode());
            double last = double.NegativeInfinity;
            foreach (var p in ps) last = Math.Max(last, p.T);
            run = new Fx4Run { Fx = fx, Lay = lay, Sel = sel, Last = now, LastPress = last, Buf = new RGB[L.Length] };
            runs[name] = run;
        }
        var g = run.Fx;
        // Unlike Fx3Render, every effect here uses the 0.1 s cap and the speed factor.
        double dt = Math.Clamp(now - run.Last, 0, 0.1) * Math.Max(0, sp);
        run.Last = now;
        g.Wall = now;
        Fx4Params(g);
        run.Evs.Clear();
        foreach (var p in ps)
            if (p.T > run.LastPress) run.Evs.Add((p.T, false, p.Slot));
        if (g.WantsRelease && run.Down.Count > 0)
        {
            run.Gone.Clear();
            foreach (var (slot, t) in run.Down)
            {
                Press? press = null;
                foreach (var p in ps)
                {
                    // Finds the press that opened this down by exact slot and time match, since
                    // Down keeps the press time it was recorded with.
                    if (p.Slot == slot && p.T == t) { press = p; break; }
                }
                double? up = press?.Up;
                if (up is double u)
                    run.Evs.Add((u, true, slot));
                else if (held == null || !held.Contains(slot))
                    run.Evs.Add((now, true, slot));
            }
        }
        if (run.Evs.Count > 0)
        {
            // Sorts by time, and on equal times puts a release before a press, so a key released
            // and pressed again at the same instant ends up down.
            run.Evs.Sort((a, b) => a.Item1 != b.Item1 ? a.Item1.CompareTo(b.Item1) : b.Item2.CompareTo(a.Item2));
            foreach (var (t, up, slot) in run.Evs)
            {
                bool known = lay.SlotIdx.TryGetValue(slot, out int idx);
                if (up)
                {
                    if (run.Down.Remove(slot) && known)
                        g.Release(lay.G.Keys[idx]);
                }
                else
                {
                    // Raised even for slots outside the layout, so those presses are not queued
                    // again next frame.
                    run.LastPress = Math.Max(run.LastPress, t);
                    if (known)
                    {
                        if (g.WantsRelease)
                        {
                            // A fresh press on a key already down first releases it, so the effect
                            // never sees two presses without a release between them.
                            if (run.Down.Remove(slot)) g.Release(lay.G.Keys[idx]);
                            run.Down[slot] = t;
                        }
                        g.HumanPress(lay.G.Keys[idx], t);
                    }
                }
            }
        }
        g.Step(dt);
        g.Frame(run.Buf);
        var frame = new byte[384];
        for (int i = 0; i < L.Length && i < run.Buf.Length; i++)
        {
            int slot = L[i].Slot;
            if ((uint)slot < 128)
            {
                var c = run.Buf[i];
                frame[slot * 3] = (byte)Math.Clamp(c.R * 255, 0, 255);
                frame[slot * 3 + 1] = (byte)Math.Clamp(c.G * 255, 0, 255);
                frame[slot * 3 + 2] = (byte)Math.Clamp(c.B * 255, 0, 255);
            }
        }
        return frame;
    }

    static EffectOpt OIceColor => _oIceColor ??= new EffectOpt(
        "lights.ice.color", "冰的颜色", OptKind.Color, "#4DADFF", 0, 1, 0.05, "",
        null, null, null, "颜色", null, null);

    static EffectOpt OIceLen => _oIceLen ??= new EffectOpt(
        "lights.ice.len", "裂纹长度", OptKind.Range, "1", 0.5, 2, 0.05, "倍",
        null, null, null, "效果", null, null);

    static EffectOpt OIceMelt => _oIceMelt ??= new EffectOpt(
        "lights.ice.melt", "停留时间", OptKind.Range, "1.5", 0.5, 3, 0.1, "秒",
        null, null, null, "时间", null, null);

    static EffectOpt OSonarColor => _oSonarColor ??= new EffectOpt(
        "lights.sonar.color", "环的颜色", OptKind.Color, "#33F2D1", 0, 1, 0.05, "",
        null, null, null, "颜色", null, null);

    static EffectOpt OSonarBounce => _oSonarBounce ??= new EffectOpt(
        "lights.sonar.bounce", "反弹次数", OptKind.Range, "3", 0, 5, 1, "次",
        null, null, null, "效果", null, null);

    static EffectOpt ODominoMode => _oDominoMode ??= new EffectOpt(
        "lights.domino.cmode", "配色", OptKind.Choice, "0", 0, 1, 0.05, "",
        Fx4ModeChoices, null,
        new[] { "象牙白闪一下，变成薄荷绿，留一点玉色余光", "一直用你选的颜色" },
        "颜色", null, null);

    static EffectOpt ODominoColor => _oDominoColor ??= new EffectOpt(
        "lights.domino.color", "选颜色", OptKind.Color, "#4DFFA8", 0, 1, 0.05, "",
        null, ("lights.domino.cmode", "1"), null, "颜色", null, null);

    static EffectOpt ODominoRows => _oDominoRows ??= new EffectOpt(
        "lights.domino.rows", "范围", OptKind.Choice, "0", 0, 1, 0.05, "",
        new[] { "只这一行", "上下各一行" }, null,
        new[] { "只倒按下的这一行", "上下两行也从最近的那颗开始跟着倒" },
        "效果", null, null);

    static EffectOpt OChargePal => _oChargePal ??= new EffectOpt(
        "lights.charge.pal", "配色", OptKind.Choice, "0", 0, 1, 0.05, "",
        new[] { "单色" }.Concat(ChargePals).ToArray(),
        null,
        new[] { "一直用「颜色」里选的颜色" }
            .Concat(ChargePals.Select(_ => "按哪颗键就用它所在位置的颜色，从左到右走一遍配色")).ToArray(),
        "颜色", null, "1.2.2");
}
