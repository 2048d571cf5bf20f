/*
 * Renders per-key lighting frames for two effect families (Fx3 and Fx4) and declares the lazily
 * built option definitions for the Fx4 effects. Each render call keeps a run object per effect
 * name across frames. The run is rebuilt when the layout, the board's selection time or the clock
 * changes too much. The call then turns elapsed time into a clamped step, feeds in presses (and,
 * for Fx4, releases) newer than those already seen, steps the effect and packs its colors into 384
 * bytes, three per slot for slots 0 to 127. Fx3Make wraps each Fx3.All entry as a ReactiveEffect
 * whose callback calls Fx3Render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace DeviceBattery
{
    public sealed partial class ReactiveEffect
    {
        // 当前选中的板子（主窗口每次高亮发一句）。
        public static void Fx3Selected(string boardId) { if (boardId != null) fx3Sel[boardId] = Now.Seconds; }
        /// <summary>
        /// Returns 0 for a null board or one never selected, the same value Fx3Render uses off a
        /// lights thread.
        /// </summary>
        static double Fx3SelOf(string boardId) => boardId != null && fx3Sel.TryGetValue(boardId, out double t) ? t : 0;
        // 绘制线程 = "lights." + 板子 Id。
        static string Fx3Board() { string n = Thread.CurrentThread.Name; return n != null && n.StartsWith("lights.") ? n[7..] : null; }
        /// <summary>
        /// Produces one frame for the named Fx3 effect, with state carried between calls in
        /// fx3Runs.
        /// </summary>
        static byte[] Fx3Render(string name, string cat,
                                Func<Fx3.Fx> make, double now, IReadOnlyList<Press> ps, double sp, KeySlot[] L)
        {
            // Layout identity matters: the rebuild check below compares this object by reference.
            var lay = Fx3LayOf(L);
            fx3Runs ??= new();
            string cur = Fx3Board();
            double sel = cur != null && fx3Sel.TryGetValue(cur, out double s1) ? s1 : 0;
            // Rebuilds when there is no run yet, the layout object changed, the board was selected
            // again, the clock moved back more than 1 s, or more than 86400 s passed since the
            // last frame.
            if (!fx3Runs.TryGetValue(name, out var run) || !ReferenceEquals(run.Lay, lay)
                || run.Sel != sel || now < run.Last - 1 || now - run.Last > 86400)
            {
                var fx = make();
                // The seed mixes the tick count with the name hash, so each rebuild starts from a
                // different random state.
                fx.Wall = now; fx.Init(lay.G, Environment.TickCount * 31 + name.GetHashCode());
                // Presses already in the list at rebuild time are marked as seen so they are not
                // replayed; with no presses this stays negative infinity and any later press
                // counts.
                double newest = double.NegativeInfinity;
                foreach (var p in ps) newest = Math.Max(newest, p.T);
                run = new Fx3Run { Fx = fx, Lay = lay, Sel = sel, Last = now, Born = Now.Seconds,
                                   LastPress = newest, Buf = new RGB[L.Length] };
                fx3Runs[name] = run;
            }
            var f = run.Fx;
            // A backwards clock gives 0. The cap is 1 s for util and 0.1 s otherwise; for example
            // a 0.35 s gap in a vis effect becomes 0.1, and speed 2 then makes it 0.2.
            double dt = Math.Clamp(now - run.Last, 0, cat == "util" ? 1.0 : 0.1);
            run.Last = now;
            // Only vis and key effects follow the speed; a negative speed freezes them.
            if (cat == "vis" || cat == "key") dt *= Math.Max(0, sp);
            f.Wall = now;
            if (f.Interactive && ps.Count > 0)
            {
                run.News.Clear();
                // Only presses strictly newer than LastPress count, so one with an equal timestamp
                // is skipped.
                foreach (var p in ps) if (p.T > run.LastPress) run.News.Add(p);
                if (run.News.Count > 0)
                {
                    // Sorted with ByT before replay so LastPress and HumanPress advance in that
                    // order.
                    run.News.Sort(ByT);
                    // A press on a slot missing from the layout still advances LastPress but never
                    // reaches the effect.
                    foreach (var p in run.News) { run.LastPress = Math.Max(run.LastPress, p.T); if (lay.SlotIdx.TryGetValue(p.Slot, out var ki)) f.HumanPress(lay.G.Keys[ki], p.T); }
                }
            }
            // Elapsed counts from Born, so a rebuild restarts it from zero.
            if (f is Fx3.Pomo pomo) pomo.Elapsed = Now.Seconds - run.Born;
            else if (f is Fx3.DayProg daypr) daypr.Hours = Fx3Hours();
            else if (f is Fx3.Sky skyc) skyc.Hours = Fx3Hours();
            else if (f is Fx3.Load load && cur != null)
            {
                // Load and Meet are fed only on a lights thread, where cur is set.
                Fx3Sys.Touch();
                double c = Fx3Sys.Cpu, m = Fx3Sys.Mem;
                // A NaN reading leaves the previous target in place.
                if (!double.IsNaN(c)) load.CpuTarget = c;
                if (!double.IsNaN(m)) load.MemTarget = m;
            }
            else if (f is Fx3.Meet meet && cur != null)
            {
                Fx3Cal.Touch();
                meet.NoData = Fx3Cal.NoData;
                // Seconds from now until NextStart.
                meet.Until = Fx3Cal.NextStart - Now.Seconds;
            }
            // Step advances state by dt, then Frame writes one color per layout key into Buf.
            f.Step(dt); f.Frame(run.Buf);
            // 128 slots times 3 bytes; slots without a key stay black.
            var rgb = new byte[384];
            for (int i = 0; i < L.Length && i < run.Buf.Length; i++)
            {
                // The unsigned cast rejects negative slots as well as those of 128 and up.
                int sl = L[i].Slot; if ((uint)sl >= 128) continue;
                var c = run.Buf[i];
                // Channels in 0..1 scale to 0..255 and the cast truncates, so 0.5 becomes 127.5
                // and then 127.
                rgb[sl * 3]     = (byte)Math.Clamp(c.R * 255, 0, 255);
                rgb[sl * 3 + 1] = (byte)Math.Clamp(c.G * 255, 0, 255);
                rgb[sl * 3 + 2] = (byte)Math.Clamp(c.B * 255, 0, 255);
            }
            return rgb;
        }
        // 本地时间换算成小时数（含分、秒、毫秒的小数部分）。
        static double Fx3Hours() { var t = DateTime.Now; return t.Hour + t.Minute / 60.0 + t.Second / 3600.0 + t.Millisecond / 3600000.0; }

        /// <summary>
        /// Ambient takes util and vis; the key side takes every other category, game included.
        /// </summary>
        static IEnumerable<ReactiveEffect> Fx3Make(bool ambient) // true=常驻底色 false=按键特效
        {
            foreach (var (name, _, cat, make) in Fx3.All)
                if ((cat == "util" || cat == "vis") == ambient)
                {
                    string nm = name, ct = cat; Func<Fx3.Fx> mk = make;
                    // The held set is dropped here; Fx3 effects see presses only.
                    yield return new ReactiveEffect(name, (now, ps, held, sp, L) => Fx3Render(nm, ct, mk, now, ps, sp, L)) { Ambient = ambient };
                }
        }

        static IEnumerable<ReactiveEffect> Fx3AmbAll() => Fx3Make(true);
        static IEnumerable<ReactiveEffect> Fx3KeyAll() => Fx3Make(false);

        /// <summary>
        /// True for game and key effects, false for unknown names.
        /// </summary>
        static bool Fx3NoOverlay(string n) => Array.Exists(Fx3.All, d => d.Name == n && (d.Cat == "game" || d.Cat == "key"));
        public static bool Fx3Game(string n) => n != null && Array.Exists(Fx3.All, d => d.Name == n && d.Cat == "game");

        /// <summary>
        /// Works like Fx3Render but also feeds key releases. Its dt cap is always 0.1 s scaled by
        /// speed, and its runs have no Born time.
        /// </summary>
        static byte[] Fx4Render(string name, Func<Fx4.Fx> make, double now, IReadOnlyList<Press> ps, ISet<int> held, double sp, KeySlot[] L)
        {
            var lay = Fx3LayOf(L);
            fx4Runs ??= new();
            // Off a lights thread this is 0.
            double sel = Fx3SelOf(Fx3Board());
            if (!fx4Runs.TryGetValue(name, out var run) || !ReferenceEquals(run.Lay, lay)
                || run.Sel != sel || now < run.Last - 1 || now - run.Last > 86400)
            {
                var fx = make();
                fx.Wall = now; fx.Init(lay.G, Environment.TickCount * 31 + name.GetHashCode());
                double newest = double.NegativeInfinity;
                foreach (var p in ps) newest = Math.Max(newest, p.T);
                run = new Fx4Run { Fx = fx, Lay = lay, Sel = sel, Last = now, LastPress = newest, Buf = new RGB[L.Length] };
                fx4Runs[name] = run;
            }
            var f = run.Fx;
            double dt = Math.Clamp(now - run.Last, 0, 0.1) * Math.Max(0, sp);
            run.Last = now;
            f.Wall = now;
            // Runs on every frame before events are fed in.
            Fx4Params(f);
            run.Evs.Clear();
            // Press events are tagged false, releases true.
            foreach (var p in ps) if (p.T > run.LastPress) run.Evs.Add((p.T, false, p.Slot));
            // 松开：有抬起时间就用它，没有且已不在按住集合里就记成现在松开
            if (f.WantsRelease && run.Down.Count > 0)
            {
                run.Gone.Clear();
                // For each slot marked down, the press that began at the recorded time is found.
                // If that press has an Up time, the release is queued at it. Otherwise the release
                // is queued at now if the slot is no longer held or held is null. A key still held
                // with no Up time gets no event.
                foreach (var (slot, t0) in run.Down)
                {
                    Press hit = null;
                    foreach (var p in ps) if (p.Slot == slot && p.T == t0) { hit = p; break; }
                    double? upAt = hit == null ? null : hit.Up;
                    if (upAt.HasValue) run.Evs.Add((upAt.Value, true, slot));
                    else if (held == null || !held.Contains(slot)) run.Evs.Add((now, true, slot));
                }
            }
            if (run.Evs.Count > 0)
            {
                // 按时间排；同一时刻先松后按
                run.Evs.Sort((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : y.Item2.CompareTo(x.Item2));
                foreach (var (t, rel, slot) in run.Evs)
                {
                    bool known = lay.SlotIdx.TryGetValue(slot, out int ki);
                    if (rel)
                    {
                        // Remove returns false for a slot not marked down, which drops duplicate
                        // releases.
                        if (run.Down.Remove(slot) && known) f.Release(lay.G.Keys[ki]);
                    }
                    else
                    {
                        // LastPress advances even for slots the layout lacks.
                        run.LastPress = Math.Max(run.LastPress, t);
                        if (known)
                        {
                            if (f.WantsRelease)
                            {
                                // A press on a slot still marked down first releases the old hold,
                                // so the effect never sees two downs for one key without a release
                                // between them.
                                if (run.Down.Remove(slot)) f.Release(lay.G.Keys[ki]);
                                // Down is only filled for effects that want releases, so the
                                // release pass above never runs for the others.
                                run.Down[slot] = t;
                            }
                            // Every known press reaches the effect, whether or not it wants
                            // releases.
                            f.HumanPress(lay.G.Keys[ki], t);
                        }
                    }
                }
            }
            f.Step(dt); f.Frame(run.Buf);
            var rgb = new byte[384];
            for (int i = 0; i < L.Length && i < run.Buf.Length; i++)
            {
                // Same packing as Fx3Render: 384 bytes, slots 0 to 127.
                int sl = L[i].Slot; if ((uint)sl >= 128) continue;
                var c = run.Buf[i];
                rgb[sl * 3]     = (byte)Math.Clamp(c.R * 255, 0, 255);
                rgb[sl * 3 + 1] = (byte)Math.Clamp(c.G * 255, 0, 255);
                rgb[sl * 3 + 2] = (byte)Math.Clamp(c.B * 255, 0, 255);
            }
            return rgb;
        }

        // 第四批特效的可调选项
        static EffectOpt OIceColor => _oIceColor ??= new EffectOpt("lights.ice.color", "冰的颜色", OptKind.Color, "#4DADFF", 0, 1, 0.05, "", null, null, null, "颜色", null, null);
        /// <summary>
        /// Each option is built on first access and then cached in its backing field.
        /// </summary>
        static EffectOpt OIceLen => _oIceLen ??= new EffectOpt("lights.ice.len", "裂纹长度", OptKind.Range, "1", 0.5, 2, 0.05, "倍", null, null, null, "效果", null, null);
        static EffectOpt OIceMelt => _oIceMelt ??= new EffectOpt("lights.ice.melt", "停留时间", OptKind.Range, "1.5", 0.5, 3, 0.1, "秒", null, null, null, "时间", null, null);
        static EffectOpt OSonarColor => _oSonarColor ??= new EffectOpt("lights.sonar.color", "环的颜色", OptKind.Color, "#33F2D1", 0, 1, 0.05, "", null, null, null, "颜色", null, null);
        static EffectOpt OSonarBounce => _oSonarBounce ??= new EffectOpt("lights.sonar.bounce", "反弹次数", OptKind.Range, "3", 0, 5, 1, "次", null, null, null, "效果", null, null);
        /// <summary>
        /// Mode "0" is the built-in scheme and "1" uses the chosen color, matching the two
        /// descriptions.
        /// </summary>
        static EffectOpt ODominoMode => _oDominoMode ??= new EffectOpt("lights.domino.cmode", "配色", OptKind.Choice, "0", 0, 1, 0.05, "", Fx4ModeChoices, null,
            new[] { "象牙白闪一下，变成薄荷绿，留一点玉色余光", "一直用你选的颜色" }, "颜色", null, null);
        /// <summary>
        /// The tuple names ODominoMode's key with the value "1", tying this color to the second
        /// mode.
        /// </summary>
        static EffectOpt ODominoColor => _oDominoColor ??= new EffectOpt("lights.domino.color", "选颜色", OptKind.Color, "#4DFFA8", 0, 1, 0.05, "", null, ("lights.domino.cmode", "1"), null, "颜色", null, null);
        static EffectOpt ODominoRows => _oDominoRows ??= new EffectOpt("lights.domino.rows", "范围", OptKind.Choice, "0", 0, 1, 0.05, "", new[] { "只这一行", "上下各一行" }, null,
            new[] { "只倒按下的这一行", "上下两行也从最近的那颗开始跟着倒" }, "效果", null, null);
        static EffectOpt OChargeColor => _oChargeColor ??= new EffectOpt("lights.charge.color", "颜色", OptKind.Color, "#1F57FF", 0, 1, 0.05, "", null, null, null, "颜色", null, null);
        static EffectOpt OChargeHold => _oChargeHold ??= new EffectOpt("lights.charge.maxHold", "最长蓄力", OptKind.Range, "2.2", 0.5, 3, 0.1, "秒", null, null, null, "时间", null, null);
        static EffectOpt OChargeSize => _oChargeSize ??= new EffectOpt("lights.charge.size", "爆炸大小", OptKind.Range, "1", 0.5, 2, 0.05, "倍", null, null, null, "效果", null, null);
        static EffectOpt OSplashColor => _oSplashColor ??= new EffectOpt("lights.splash.color", "水的颜色", OptKind.Color, "#24C7FF", 0, 1, 0.05, "", null, null, null, "颜色", null, null);
        static EffectOpt OSplashDrops => _oSplashDrops ??= new EffectOpt("lights.splash.drops", "水珠数", OptKind.Range, "4", 1, 6, 1, "颗", null, null, null, "效果", null, null);
        /// <summary>
        /// Both numeric bounds are 3, and every preset lists three colors.
        /// </summary>
        static EffectOpt OIgniteColors => _oIgniteColors ??= new EffectOpt("lights.ignite.colors", "火焰配色", OptKind.Palette, Fx4IgniteDefault, 3, 3, 0.05, "", null, null, null, "颜色",
            new[] { ("原版", Fx4IgniteDefault), ("蓝火", "#C8F0FF,#2D7DFF,#0B1A6B"), ("绿火", "#E6FF9A,#3BE85A,#0A4A12") }, null);
        static EffectOpt OIgniteGen => _oIgniteGen ??= new EffectOpt("lights.ignite.gen", "蔓延代数", OptKind.Range, "3", 1, 5, 1, "代", null, null, null, "效果", null, null);
        static EffectOpt OJellyMode => _oJellyMode ??= new EffectOpt("lights.jelly.cmode", "配色", OptKind.Choice, "0", 0, 1, 0.05, "", Fx4ModeChoices, null,
            new[] { "草莓粉和葡萄紫之间来回", "一直用你选的颜色，亮暗起伏照旧" }, "颜色", null, null);
        static EffectOpt OJellyColor => _oJellyColor ??= new EffectOpt("lights.jelly.color", "选颜色", OptKind.Color, "#FF4785", 0, 1, 0.05, "", null, ("lights.jelly.cmode", "1"), null, "颜色", null, null);
        static EffectOpt OJellyRadius => _oJellyRadius ??= new EffectOpt("lights.jelly.radius", "范围", OptKind.Range, "1", 0.5, 2, 0.05, "倍", null, null, null, "效果", null, null);
        static EffectOpt OJellyBounces => _oJellyBounces ??= new EffectOpt("lights.jelly.bounces", "弹跳次数", OptKind.Range, "4", 1, 5, 1, "次", null, null, null, "效果", null, null);
        /// <summary>
        /// Here the bounds are 2 and 8, and the presets hold four or five colors.
        /// </summary>
        static EffectOpt ORingColors => _oRingColors ??= new EffectOpt("lights.ringarc.colors", "配色", OptKind.Palette, Fx4RingDefault, 2, 8, 0.05, "", null, null, null, "颜色",
            new[] { ("原版", Fx4RingDefault), ("彩虹", "#FF3030,#FFB000,#30E060,#20B0FF,#A040FF"), ("日落", "#FFB347,#FF5E3A,#FF2D95,#8A2EFF"), ("极光", AuroraDefault) }, null);
        static EffectOpt ORingTurns => _oRingTurns ??= new EffectOpt("lights.ringarc.turns", "圈数", OptKind.Range, "1.5", 0.5, 3, 0.1, "圈", null, null, null, "效果", null, null);
        static EffectOpt OPopMode => _oPopMode ??= new EffectOpt("lights.popcorn.cmode", "配色", OptKind.Choice, "0", 0, 1, 0.05, "", Fx4ModeChoices, null,
            new[] { "每一代从奶白往焦糖色走一点", "用你选的颜色，每一代深一点" }, "颜色", null, null);
        static EffectOpt OPopColor => _oPopColor ??= new EffectOpt("lights.popcorn.color", "选颜色", OptKind.Color, "#FFCC57", 0, 1, 0.05, "", null, ("lights.popcorn.cmode", "1"), null, "颜色", null, null);
        static EffectOpt OPopGen => _oPopGen ??= new EffectOpt("lights.popcorn.gen", "链式代数", OptKind.Range, "3", 1, 5, 1, "代", null, null, null, "效果", null, null);
        static EffectOpt OWarpColors => _oWarpColors ??= new EffectOpt("lights.warp.colors", "底纹配色", OptKind.Palette, Fx4WarpDefault, 3, 3, 0.05, "", null, null, null, "颜色",
            new[] { ("原版", Fx4WarpDefault), ("深海", "#04163A,#0A5C7A,#7FD8FF"), ("暮光", "#2A0A3A,#5A1E4A,#FF9AD0"), ("森林", "#06200F,#1E4A2A,#9CFFB0") }, null);
        /// <summary>
        /// Default 0.33 within 0 to 1, in steps of 0.01.
        /// </summary>
        static EffectOpt OWarpBg => _oWarpBg ??= new EffectOpt("lights.warp.bg", "底纹亮度", OptKind.Range, "0.33", 0, 1, 0.01, "", null, null, null, "效果", null, null);
    }
}
