/*
 * Smooths each frame's audio data per thread before drawing, so values ease toward new readings
 * instead of jumping. State lives in thread-static fields and is rebuilt after a gap over 0.5 s or
 * a change in history count. MusicSnap gives each With call its own nonzero generation id on the
 * current thread and restores the previous id afterwards, so nested calls work.
 */
using System.Runtime.CompilerServices;

namespace DeviceBattery;

internal static class MusicSnap
{
    [ThreadStatic] public static int Gen;
    private static int next;
    public static T With<T>(Func<T> body)
    {
        var before = Gen;
        Gen = Interlocked.Increment(ref next);
        // Zero is skipped in case the shared counter wraps to it.
        if (Gen == 0) Gen = Interlocked.Increment(ref next);
        try { return body(); } finally { Gen = before; }
    }
}

internal static class MusicEase
{
    public static double Strength { get => Settings.Double("lights.musicEase"); set => Settings.Set("lights.musicEase", value); }
    /// <summary>
    /// -1 means not read yet. Apply loads it on first use, and Reload refreshes it, capped at 1.
    /// </summary>
    private static double strength = -1;
    public static void Reload() => strength = Math.Min(1, Strength);
    /// <summary>本拍音频的平滑状态 每个线程自己一份</summary>
    [ThreadStatic] private static St? st;
    private sealed class St
    {
        public double T;
        public double[] B = null!, Pk = null!;
        public double[][] H = null!, FH = null!;
        public double L, Bass, Tr;
        public int FN;
    }
    public static volatile bool Allowed = true;
    public static Music Apply(Music m, double now)
    {
        if (!Allowed) return m;
        if (!AudioMeter.LiveThread) return m;
        if (strength < 0) strength = Math.Min(1, Strength);
        var s = strength;
        // Near-zero strength turns smoothing off and drops the state, so turning it back on starts
        // fresh.
        if (s < 0.01) { st = null; return m; }
        if (st == null || now - st.T > 0.5 || st.H.Length != m.Hist.Length)
            st = new St { T = now, B = (double[])m.Bands.Clone(), Pk = (double[])m.Peaks.Clone(),
                          H = m.Hist.Select(h => (double[])h.Clone()).ToArray(),
                          FH = m.Hist.Select(h => (double[])h.Clone()).ToArray(), FN = m.HistN,
                          L = m.Level, Bass = m.Bass, Tr = m.Treble };
        // Time is clamped to 0..0.1 s, so a 0.3 s stall counts as 0.1 s.
        var dt = Math.Min(0.1, Math.Max(0, now - st.T));
        var riseTau = 0.07 * s * m.Tune.RiseMul;
        var fallTau = m.Tune.EaseFall * s;
        // Exponential approach with a separate rise and fall time. At dt 0.016 s and tau 0.07 s,
        // it covers about 20% of the gap.
        double step(double cur, double to) => cur + (to - cur) * (1 - Math.Exp(-dt / (to > cur ? riseTau : fallTau)));
        // Repeating the same timestamp skips the update and returns the previous smoothed values.
        if (dt > 0)
        {
            for (int i = 0; i < Math.Min(st.B.Length, m.Bands.Length); i++) st.B[i] = step(st.B[i], m.Bands[i]);
            for (int i = 0; i < Math.Min(st.Pk.Length, m.Peaks.Length); i++) st.Pk[i] = step(st.Pk[i], m.Peaks[i]);
            for (int k = 0; k < st.H.Length; k++) for (int i = 0; i < Math.Min(st.H[k].Length, m.Hist[k].Length); i++) st.H[k][i] = step(st.H[k][i], m.Hist[k][i]);
            // 历史轴的本意是“把这一拍钉下来每帧往后挪一格” 两边会写到同一单位之前间距已经对得上的时候吃掉的就是正常推进
            var push = m.HistN - st.FN;
            // A backwards step or a jump of a full history length or more reseeds the history from
            // the raw data instead of shifting it.
            if (push < 0 || push >= st.FH.Length || st.FH.Length != m.Hist.Length) st.FH = m.Hist.Select(h => (double[])h.Clone()).ToArray();
            else for (int k = 0; k < push; k++)
                     st.FH = new[] { (double[])st.B.Clone() }.Concat(st.FH.Take(st.FH.Length - 1)).ToArray();
            st.FN = m.HistN;
            for (int k = 0; k < st.FH.Length; k++) for (int i = 0; i < Math.Min(st.FH[k].Length, m.Hist[k].Length); i++) st.FH[k][i] = step(st.FH[k][i], m.Hist[k][i]);
            st.L = step(st.L, m.Level); st.Bass = step(st.Bass, m.Bass); st.Tr = step(st.Tr, m.Treble); st.T = now;
        }
        // At strength 1 beat ages are scaled by 2/3, so beats fade more slowly.
        var slow = 1 / (1 + 0.5 * s);
        var o = m.Clone();
        // Clones keep callers from changing the stored state.
        o.Bands = (double[])st.B.Clone(); o.Peaks = (double[])st.Pk.Clone();
        o.Hist = st.H.Select(h => (double[])h.Clone()).ToArray();
        o.FlowHist = st.FH.Select(h => (double[])h.Clone()).ToArray();
        o.Level = st.L; o.Bass = st.Bass; o.Treble = st.Tr;
        o.BeatAge = m.BeatAge * slow;
        o.Beats = m.Beats.Select(b => (b.Age * slow, b.HistPos, b.Amp)).ToArray();
        return o;
    }
}
