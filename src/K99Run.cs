/*
 * Maps effect frames from the reference K99 key layout onto other key layouts, and advances effect
 * simulations to a given time. For each key array, Of caches a Maps record in a
 * ConditionalWeakTable, so that record lives as long as the array. Map, PressSlot and Emit fill
 * the record lazily for each mirror combination. Runner steps a K99Fx.Sim up to the step for a
 * given time. KeyRunner also feeds the simulation key down/up events in time order. Both rebuild
 * the simulation when time goes backwards or jumps more than MaxGap steps.
 */
namespace DeviceBattery;

using System.Runtime.CompilerServices;

/// <summary>K99 原生速度曲线：每帧按挂钟步进。</summary>
internal static class K99Run
{
    /// <summary>
    /// Number of steps a rebuilt simulation runs before it is shown.
    /// </summary>
    public const int Warm = 300;
    /// <summary>
    /// Largest forward jump, in steps, that is simulated step by step; anything larger triggers a
    /// rebuild.
    /// </summary>
    public const int MaxGap = 4000;
    private sealed class Maps
    {
        /// <summary>
        /// Source slot to K99 slot, with -1 where a slot is unmapped.
        /// </summary>
        public int[] BySlot;
        public bool? IsK99;
        /// <summary>
        /// Bounding box of the key centres, used to normalize positions in Nearest.
        /// </summary>
        public double X0, Y0, W, H;
        /// <summary>
        /// Indexed by fh | fv&lt;&lt;1: 0 is no mirror, 1 horizontal, 2 vertical, 3 both.
        /// </summary>
        public readonly Dictionary<int, int>[] V = new Dictionary<int, int>[4];
        public readonly int[][] Pairs = new int[4][];
    }
    private static readonly ConditionalWeakTable<KeySlot[], Maps> maps = new();
    /// <summary>
    /// The unsigned cast keeps only slots 0..111 and also drops negative slots.
    /// </summary>
    private static readonly KeySlot[] Ref = KeyMap.K99.Where(k => (uint)k.Slot < 112).ToArray();
    private static Maps Of(KeySlot[] L)
    {
        lock (maps)
        {
            if (maps.TryGetValue(L, out var m)) return m;
            m = new Maps();
            var k99 = KeyMap.K99.ToDictionary(k => k.Slot, k => k.Rect);
            // True only when every key has the same slot and rect as a K99 key; an empty list
            // never qualifies.
            m.IsK99 = L.Length > 0 && L.All(k => k99.TryGetValue(k.Slot, out var r) && r == k.Rect);
            // An empty list, or one whose centres share a single row or column, falls back to the
            // whole canvas, which avoids dividing by a zero width or height.
            if (L.Length > 0 && L.Max(k => k.Cx) > L.Min(k => k.Cx) && L.Max(k => k.Cy) > L.Min(k => k.Cy))
            { m.X0 = L.Min(k => k.Cx); m.Y0 = L.Min(k => k.Cy); m.W = L.Max(k => k.Cx) - m.X0; m.H = L.Max(k => k.Cy) - m.Y0; }
            else { m.X0 = m.Y0 = 0; m.W = KeyMap.Canvas.Width; m.H = KeyMap.Canvas.Height; }
            maps.Add(L, m);
            return m;
        }
    }
    private static int Nearest(Maps m, double cx, double cy, bool fh, bool fv)
    {
        // Normalizes to 0..1 within the source box, mirrors, then scales into KeyMap.KeyBox.
        // Example: a key on the box's left edge with fh set gets u = 1, the right edge of KeyBox.
        double u = (cx - m.X0) / m.W, v = (cy - m.Y0) / m.H;
        if (fh) u = 1 - u; if (fv) v = 1 - v;
        var box = KeyMap.KeyBox;
        double x = box.X + u * box.Width, y = box.Y + v * box.Height;
        // Linear scan by squared distance; on a tie the earlier reference key wins.
        int best = 0; double bd = double.MaxValue;
        foreach (var r in Ref)
        {
            double d = (r.Cx - x) * (r.Cx - x) + (r.Cy - y) * (r.Cy - y);
            if (d < bd) { bd = d; best = r.Slot; }
        }
        return best;
    }
    /// <summary>用户 source 槽 → K99 槽。</summary>
    public static Dictionary<int, int> Map(KeySlot[] L, bool fh = false, bool fv = false)
    {
        var m = Of(L); int k = (fh ? 1 : 0) | (fv ? 2 : 0);
        lock (m)
        {
            if (m.V[k] != null) return m.V[k];
            var d = new Dictionary<int, int>();
            // Identity mapping is used only for the unmirrored view of a true K99 list. If a
            // source slot appears twice, the later key's result wins.
            foreach (var s in L) d[s.Slot] = k == 0 && m.IsK99 == true ? s.Slot : Nearest(m, s.Cx, s.Cy, fh, fv);
            return m.V[k] = d;
        }
    }
    /// <summary>注入用的单次查表。</summary>
    public static int PressSlot(KeySlot[] L, Press p)
    {
        var m = Of(L); int[] by;
        // Built once under the lock. Map takes the same lock again, which Monitor allows for the
        // thread that holds it.
        lock (m) if ((by = m.BySlot) == null)
        {
            var d = Map(L);
            by = new int[Math.Max(128, L.Length == 0 ? 0 : L.Max(k => k.Slot) + 1)];
            Array.Fill(by, -1);
            foreach (var (a, b) in d) if (a >= 0) by[a] = b;
            m.BySlot = by;
        }
        // Press slots that are out of range or unmapped fall back to the K99 key nearest the press
        // position.
        if ((uint)p.Slot >= by.Length || by[p.Slot] < 0) return Nearest(m, p.X, p.Y, false, false);
        return by[p.Slot];
    }
    /// <summary>按映射从 K99 帧取色，写到用户图像槽。fh 水平镜像；fv 垂直镜像。</summary>
    public static byte[] Emit(byte[] f, KeySlot[] L, bool fh = false, bool fv = false)
    {
        var m = Of(L); int k = (fh ? 1 : 0) | (fv ? 2 : 0);
        int[] p; lock (m) p = m.Pairs[k];
        if (p == null)
        {
            var d = Map(L, fh, fv); var pairs = new List<int>(L.Length * 2);
            // Pairs are flat (dst, src) byte offsets of RGB triples. Slots of 128 or more are
            // dropped because the output holds 128 triples.
            foreach (var s in L) if ((uint)s.Slot < 128) { pairs.Add(s.Slot * 3); pairs.Add(d[s.Slot] * 3); }
            // If two callers build at once, both compute identical pairs and the later store wins.
            p = pairs.ToArray(); lock (m) m.Pairs[k] = p;
        }
        // 384 = 128 * 3 bytes; slots with no pair stay black.
        var o = new byte[384];
        for (int i = 0; i < p.Length; i += 2) { int dst = p[i], src = p[i + 1]; o[dst] = f[src]; o[dst + 1] = f[src + 1]; o[dst + 2] = f[src + 2]; }
        return o;
    }
    /// <summary>取灯色（各通道 +0.25 后归一）。</summary>
    public static RGB Color(byte[] f, int s) => new((f[s * 3] + 0.25) / 255, (f[s * 3 + 1] + 0.25) / 255, (f[s * 3 + 2] + 0.25) / 255);

    /// <summary>按时间推进效果模拟；时间回退或跳得太远时重建并暖机。</summary>
    public sealed class Runner(int period, Func<K99Fx.Sim> make)
    {
        /// <summary>
        /// Step length scales with period; period 8 gives 0.03 s per step.
        /// </summary>
        private readonly double stepSec = 0.00375 * period;
        private K99Fx.Sim sim; private long step;
        public byte[] At(double t)
        {
            long want = (long)Math.Floor(t / stepSec);
            if (sim == null || want < step || want - step > MaxGap)
            { sim = make(); for (int k = 0; k < Warm; k++) sim.Step(); step = want; }
            while (step < want) { step++; sim.Step(); }
            return sim.Out;
        }
    }

    /// <summary>真实按键轨迹驱动的效果模拟。</summary>
    public sealed class KeyRunner(int period, Func<K99Fx.Sim> make)
    {
        private readonly double stepSec = 0.00375 * period;
        private K99Fx.Sim sim; private long step; private int frameN;
        private readonly HashSet<(int s, double f, bool up)> seen = [];
        private readonly Dictionary<(int s, double f), (int k, int p)> downs = [];
        private readonly List<(double at, int k, bool down)> pending = [];
        private readonly List<(double at, int k, bool down)> fresh = [];
        private readonly HashSet<(int s, double f)> live = [];
        private readonly List<(int s, double f)> gone = [];
        public byte[] At(double now, double sp, IReadOnlyList<Press> ps, ISet<int> held, Func<Press, int> toK99)
        {
            // Effect time is wall time scaled by sp; press and release times are scaled the same
            // way.
            double f = now * sp;
            long want = (long)Math.Floor(f / stepSec);
            if (sim == null || want < step || want - step > MaxGap)
            { sim = make(); seen.Clear(); downs.Clear(); pending.Clear(); step = want - Warm; }
            fresh.Clear();
            for (int i = 0; i < ps.Count; i++)
            {
                var p = ps[i];
                // ps is re-sent every frame, so seen keys each down and up by (slot, time, isUp)
                // to queue each one once.
                if (seen.Add((p.Slot, p.T, false)))
                {
                    // Stores the K99 slot of a still-held press so its release goes to that same
                    // slot.
                    int k = toK99(p); fresh.Add((p.T * sp, k, true)); if (p.Up == null) downs[(p.Slot, p.T)] = (k, p.Slot); }
                if (p.Up is { } g && seen.Add((p.Slot, p.T, true)))
                { int k = downs.TryGetValue((p.Slot, p.T), out var d) ? d.k : toK99(p); downs.Remove((p.Slot, p.T)); fresh.Add((g * sp, k, false)); }
            }
            bool lost = false;
            // A stored down whose physical slot is no longer held means its release was missed.
            foreach (var d in downs.Values) if (!held.Contains(d.p)) { lost = true; break; }
            if (lost)
            {
                live.Clear();
                for (int i = 0; i < ps.Count; i++) live.Add((ps[i].Slot, ps[i].T));
                gone.Clear();
                // Synthesizes a release at the current effect time for each such down whose press
                // record has left ps.
                foreach (var (g, d) in downs) if (!live.Contains(g) && !held.Contains(d.p)) gone.Add(g);
                foreach (var g in gone) { fresh.Add((f, downs[g].k, false)); downs.Remove(g); }
            }
            // Pruning compares the unscaled press time with now, dropping entries older than 10 s.
            if (++frameN % 64 == 0 || seen.Count > 4096) seen.RemoveWhere(x => x.f < now - 10);
            if (fresh.Count > 0)
            {
                // At equal times, downs sort before ups so that a zero-length press still reaches
                // the simulation.
                var all = pending.Concat(fresh).OrderBy(e => e.at).ThenBy(e => e.down ? 0 : 1).ToList();
                pending.Clear(); pending.AddRange(all);
            }
            int q = 0;
            while (step < want)
            {
                long next = step + 1; double at = next * stepSec;
                while (q < pending.Count && pending[q].at <= at) sim.Key(pending[q].k, pending[q++].down);
                step = next; sim.Step();
            }
            // Only applied events are removed; later ones stay pending for the next frame.
            if (q > 0) pending.RemoveRange(0, q);
            return sim.Out;
        }
    }
}
