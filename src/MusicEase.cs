namespace DeviceBattery;


// 音乐驱动的视觉统一克制强度（lights.musicEase，0=原样 1=最克制）。
// 作用在聚合快照上、统一作用于所有依赖音乐的特效：
//   频带、峰值、历史与电平按时间常数平滑追随，强度越大越慢。
//   拍判定本身不动，只把拍龄按强度缩放。
internal static class MusicEase {
    public static double Strength {
        get => Settings.Double("lights.musicEase", 0);
        set => Settings.Set("lights.musicEase", value);
    }
    static double strength = -1;
    public static volatile bool Allowed = true;

    // 绘制线程启动时各读一次；预览拖滑块改 Strength 后 UI 调一次。
    public static void Reload() => strength = Math.Min(1, Strength);

    // 输出值按指数向音乐值追赶（涨用 rise、落用 fall 作时间常数）；
    // 间隔超过 0.5 秒或历史行数变化时从当前快照重建。
    sealed class St { public double T; public double[] B = null!, Pk = null!; public double[][] H = null!, FH = null!; public double L, Bass, Tr; public int FN; }
    [ThreadStatic] static St? st;

    public static Music Apply(Music m, double now) {
        if (!Allowed || !AudioMeter.LiveThread) return m;
        // A value of -1 means not loaded yet, so the first Apply loads it even if Reload was never
        // called.
        if (strength < 0) strength = Math.Min(1, Strength);
        var s = strength;
        // Dropping the state means that turning easing back on starts from the current snapshot,
        // not from old values.
        if (s < .01) { st = null; return m; }
        if (st == null || now - st.T > .5 || st.H.Length != m.Hist.Length)
            st = new St { T = now, B = (double[])m.Bands.Clone(), Pk = (double[])m.Peaks.Clone(), H = m.Hist.Select(h => (double[])h.Clone()).ToArray(), FH = m.Hist.Select(h => (double[])h.Clone()).ToArray(),
                          FN = m.HistN, L = m.Level, Bass = m.Bass, Tr = m.Treble };
        // dt is clamped to 0..0.1 s. For example, with s=1, RiseMul=1 and dt=.034, rise is .07 and
        // a rising value covers 1-e^(-.486) ≈ 39% of the gap.
        var dt = Math.Min(.1, Math.Max(0, now - st.T));
        var rise = .07 * s * m.Tune.RiseMul;
        var fall = m.Tune.EaseFall * s;
        double pdp(double cur, double to) => cur + (to - cur) * (1 - Math.Exp(-dt / (to > cur ? rise : fall)));
        if (dt > 0) {
            for (int i = 0; i < Math.Min(st.B.Length, m.Bands.Length); i++) st.B[i] = pdp(st.B[i], m.Bands[i]);
            for (int i = 0; i < Math.Min(st.Pk.Length, m.Peaks.Length); i++) st.Pk[i] = pdp(st.Pk[i], m.Peaks[i]);
            for (int i = 0; i < st.H.Length; i++)
                for (int j = 0; j < Math.Min(st.H[i].Length, m.Hist[i].Length); j++) st.H[i][j] = pdp(st.H[i][j], m.Hist[i][j]);
            // 流水历史：新增列数异常时重建，否则把本帧平滑后的 Bands 逐列推入最前；再逐分量追赶
            var dn = m.HistN - st.FN;
            // If the history shrank, or a whole history's worth of new columns arrived, there is
            // nothing to shift, so it is rebuilt.
            if (dn < 0 || dn >= st.FH.Length || st.FH.Length != m.Hist.Length)
                st.FH = m.Hist.Select(h => (double[])h.Clone()).ToArray();
            else for (int k = 0; k < dn; k++) st.FH = new double[][] { (double[])st.B.Clone() }.Concat(st.FH.Take(st.FH.Length - 1)).ToArray();
            st.FN = m.HistN;
            for (int i = 0; i < st.FH.Length; i++)
                for (int j = 0; j < Math.Min(st.FH[i].Length, m.Hist[i].Length); j++) st.FH[i][j] = pdp(st.FH[i][j], m.Hist[i][j]);
            st.L = pdp(st.L, m.Level); st.Bass = pdp(st.Bass, m.Bass); st.Tr = pdp(st.Tr, m.Treble);
            st.T = now;
        }
        // Example: s=1 gives slow=.667, so a beat 0.3 s old reads as 0.2 s and its decay looks
        // longer.
        var slow = 1 / (1 + .5 * s);
        // The result is a copy, and the state arrays are cloned into it. Callers can change it
        // without touching m or the next frame's state.
        var c = m.Clone();
        c.Bands = (double[])st.B.Clone(); c.Peaks = (double[])st.Pk.Clone();
        c.Hist = st.H.Select(h => (double[])h.Clone()).ToArray();
        c.FlowHist = st.FH.Select(h => (double[])h.Clone()).ToArray();    // 流水频面：同一份克制基线
        c.Level = st.L; c.Bass = st.Bass; c.Treble = st.Tr;
        c.BeatAge = m.BeatAge * slow; c.KickAge = m.KickAge * slow;
        c.Beats = m.Beats.Select(b => (b.T * slow, b.B, b.P)).ToArray();
        return c;
    }

}
