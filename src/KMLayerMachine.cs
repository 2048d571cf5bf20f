/*
 * Turns layer-key and ordinary key events into lists of Out results for the caller to perform. Out
 * can tell the caller to post the original key, flush a held key, press or release an action, or
 * pass the event through. A key mapped in the current profile's layer is held in pending. If it is
 * released first, its action is tapped. If Tick finds it held about 0.19 s, its action is pressed
 * and stored in decided until the release. An unmapped key cancels the layer: a modifier layer key
 * is pressed as a plain modifier, otherwise the layer key is tapped first. State persists across
 * calls until LayerUp, ForceRelease or Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery
{
    /// <summary>
    /// Fn/Globe 层的判定,完全不碰钩子和键盘,只吃"按下/松开"事件、吐"要做的动作"。
    /// 这样测试可以不接键盘就把每一个分支喂一遍。
    /// </summary>
    internal sealed class KMLayerMachine
    {
        public const double Hold = 0.2;
        /// <summary>
        /// A layer key released within 0.3 s of its press counts as a lone tap, and its original
        /// key is sent again.
        /// </summary>
        public const double TapTerm = 0.3;

        public sealed class Layer
        {
            public string Profile;
            public int Orig;
            public double At;
            public bool Used;
            public bool Cancelled;
            public bool HeldMod;      // 层键本身是修饰键,被当普通修饰键用了
        }

        /// <summary>挂住、还没定下来的层内键 → 按下的时刻。</summary>
        private readonly Dictionary<int, double> pending = new Dictionary<int, double>();
        /// <summary>
        /// Usage → action claimed by a hold; a null value marks a key that was let through, so its
        /// repeats and release also pass.
        /// </summary>
        private readonly Dictionary<int, KMAction> decided = new Dictionary<int, KMAction>();
        /// <summary>
        /// Profile → usage → action; a profile with no entry behaves as an empty layer, so every
        /// key cancels it.
        /// </summary>
        public Dictionary<string, Dictionary<int, KMAction>> Fn = new Dictionary<string, Dictionary<int, KMAction>>();
        public Layer Current { get; private set; }
        public bool HasPending => pending.Count > 0;
        public System.Action<string> Log;

        public void Reset() { Current = null; pending.Clear(); decided.Clear(); }
        private static List<Out> L(params Out[] o) => new List<Out>(o);
        private List<Out> TapOriginal(Layer l) => L(new Post(l.Orig, true), new Post(l.Orig, false));

        private List<Out> FlushPending()
        {
            // Flushes run in press order: with pending {A: 1.05, B: 1.02}, the output is Flush B,
            // then Flush A.
            var r = pending.OrderBy(p => p.Value).Select(p => (Out)new Flush(p.Key)).ToList();
            foreach (int u in pending.Keys) decided[u] = null;     // 被挂起的键没等到长按也不是 Fn 键了 → 放行
            pending.Clear();
            return r;
        }

        public List<Out> LayerDown(string profile, int orig, double now = 0)
        {
            var r = new List<Out>();
            if (Current != null)
            {
                // 另一个层键已经按着时,不理这一次。
                if (Current.Orig != orig || Current.Profile != profile) return r;
                // A second press of the same layer key means its release was lost, so the old
                // layer is closed out before the new one starts.
                r = ForceRelease("层键又按下了一次(上次的松开没收到)");
            }
            Current = new Layer { Profile = profile, Orig = orig, At = now };
            Log?.Invoke("层键按下 " + KMKeys.Name(orig));
            return r;
        }

        /// <summary>
        /// 收掉当前的 Fn 层,按松开层键一样的账本做:声明过的动作弹回去,挂住的键平 flush。
        /// 返回值交给 KMInput 和 Up(true) 走同一条发送路径。
        /// </summary>
        public List<Out> ForceRelease(string why)
        {
            var l = Current;
            var r = new List<Out>();
            // When there is nothing to undo, it returns an empty list and writes no log.
            if (l == null && pending.Count == 0 && !decided.Values.Any(a => a != null)) return r;
            // 层键被当修饰键用过的,补上它的松开。
            if (l != null && l.HeldMod) r.Add(new Post(l.Orig, false));
            // 已经声明过的动作按松开弹回去。
            foreach (var kv in decided.ToList()) if (kv.Value != null)
            {
                r.Add(new Act(kv.Value, false, l?.Profile ?? "", kv.Key));
                decided.Remove(kv.Key);
            }
            r.AddRange(FlushPending());
            Current = null;
            Log?.Invoke("层键状态纠正:" + why + (l != null ? "," + KMKeys.Name(l.Orig) + " 的 Fn 层收掉" : ",Fn 层动作收尾"));
            return r;
        }

        public List<Out> LayerUp(double now = 0)
        {
            var l = Current;
            if (l == null) return new List<Out>();
            var r = new List<Out>();
            // 没有 now 的调用一律按单独点一下算。
            bool wasTap = now <= 0 || l.At <= 0 || now - l.At <= TapTerm;
            if (l.HeldMod)
                r.Add(new Post(l.Orig, false));
            else if (pending.Count > 0)
            {
                // The original key is tapped before the flushes, so the output keeps the order in
                // which the keys were typed.
                if (!l.Used && !l.Cancelled) r.AddRange(TapOriginal(l));
                r.AddRange(FlushPending());
            }
            else if (!l.Used && !l.Cancelled && wasTap)
                r.AddRange(TapOriginal(l));
            Current = null;
            Log?.Invoke("层键松开 " + KMKeys.Name(l.Orig) + ":" + (l.Used ? "用了层" : l.HeldMod ? "当修饰键用了" : l.Cancelled ? "打字(已补发)" : wasTap ? "单独点一下,补发原键" : "按住后什么都没按就松开,不补发原键"));
            return r;
        }

        public List<Out> Key(int u, bool down, bool rep, double now)
        {
            // 已有定论的键又来了一次新按下 → 上次的松开丢了,先把旧的作废再按新的一次处理。
            List<Out> stale = null;
            if (down && !rep && decided.TryGetValue(u, out var s))
            {
                decided.Remove(u);
                if (s != null) stale = L(new Act(s, false, Current?.Profile ?? "", u));
                Log?.Invoke($"层键状态纠正:{KMKeys.Name(u)} 上次的松开没收到,旧的{(s != null ? "「" + s.Title + "」" : "放行")}作废");
            }
            if (stale != null)
            {
                // The recursion cannot loop, because the decided entry was removed, so the second
                // pass treats this as a new press.
                stale.AddRange(Key(u, down, rep, now));
                return stale;
            }
            if (decided.TryGetValue(u, out var d))
            {
                if (d != null)
                {
                    // 按键和组合键的动作跟着键盘连发重复。
                    if (down) return d.Type is "key" or "combo" ? L(new Act(d, true, Current?.Profile ?? "", u)) : new List<Out>();
                    decided.Remove(u);
                    return L(new Act(d, false, Current?.Profile ?? "", u));
                }
                if (!down) decided.Remove(u);                              // 不是 Fn 键,原键放行
                return L(new Pass());
            }
            // 没挂起的键连发,放行。
            if (down & rep && !pending.ContainsKey(u)) return L(new Pass());

            // Modifiers always pass and never cancel the layer, so combinations like Shift plus a
            // layer key still reach the map.
            if (Current is not Layer l || KMKeys.IsModifier(u)) return L(new Pass());
            if (l.Cancelled) return L(new Pass());
            var t = Fn.TryGetValue(l.Profile, out var m) ? m : new Dictionary<int, KMAction>();

            if (down)
            {
                // 挂起中的键的连发不再挂一次。
                if (pending.ContainsKey(u)) return new List<Out>();
                if (t.ContainsKey(u)) { pending[u] = now; Log?.Invoke("Fn 层 " + KMKeys.Name(u) + ":挂起,等松开或按住 200ms"); return new List<Out>(); }
                // Once the layer has fired an action, unmapped keys pass through without
                // cancelling it.
                if (l.Used) { Log?.Invoke("Fn 层 " + KMKeys.Name(u) + ":层里没设置,按普通键放行"); return L(new Pass()); }
                // 层内没有这个键:层键是修饰键就当修饰键用,否则当打字,先补发层键。
                List<Out> r; string how;
                // Cancelled is also set here, so later keys pass through and Tick stops promoting
                // pending keys.
                if (KMKeys.IsModifier(l.Orig)) { l.HeldMod = true; l.Cancelled = true; r = L(new Post(l.Orig, true)); r.AddRange(FlushPending()); r.Add(new Pass()); how = KMKeys.Name(l.Orig) + " 当普通修饰键用"; }
                else { r = TapOriginal(l); l.Cancelled = true; r.AddRange(FlushPending()); r.Add(new Pass()); how = "当打字,先补发 " + KMKeys.Name(l.Orig); }
                Log?.Invoke("Fn 层 " + KMKeys.Name(u) + ":层里没设置 → " + how);
                return r;
            }

            // A release that beats the hold fires the action as a press and release pair; a
            // release of a key that was never pending simply passes.
            if (pending.Remove(u) && t.TryGetValue(u, out var a)) { l.Used = true; Log?.Invoke("Fn 层 " + KMKeys.Name(u) + ":按下又松开 → " + a.Title); return L(new Act(a, true, l.Profile, u), new Act(a, false, l.Profile, u)); }
            return L(new Pass());
        }

        public List<Out> Tick(double now)
        {
            var l = Current;
            var r = new List<Out>();
            if (l == null || l.Cancelled) return r;
            foreach (var p in pending.ToList())
            {
                // A key pending since 1.00 becomes a hold at the first Tick with now ≥ 1.19; an
                // unmapped pending key stays pending.
                if (now - p.Value < 0.19) continue;
                if (Fn.TryGetValue(l.Profile, out var t) && t.TryGetValue(p.Key, out var a))
                {
                    pending.Remove(p.Key);
                    decided[p.Key] = a;
                    l.Used = true;
                    Log?.Invoke("Fn 层 " + KMKeys.Name(p.Key) + ":按住 200ms → " + a.Title);
                    r.Add(new Act(a, true, l.Profile, p.Key));
                }
            }
            return r;
        }

        public abstract record Out;
        /// <summary>按下或松开原键。</summary>
        public sealed record Post(int Usage, bool Down) : Out;
        /// <summary>
        /// Carries only the usage of a pending key that was not claimed by the layer.
        /// </summary>
        public sealed record Flush(int Usage) : Out;
        /// <summary>Src = 动作来自哪一个键。</summary>
        public sealed record Act(KMAction A, bool Down, string Profile, int Src) : Out;
        public sealed record Pass() : Out;
    }
}
