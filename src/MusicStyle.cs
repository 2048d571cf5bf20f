using System.Runtime.InteropServices;

namespace DeviceBattery;

/// <summary>音乐律动参数。Soft / Std / Strong 是三档预设。</summary>
public sealed class MusicTune
{
    public double Win;     // 窗口（越小 = 起伏越大）
    public double Own;     // 每列独立窗口混合
    public double Fall;    // 起伏回落速度
    public double RefDec;  // 参考值的衰减速度
    public double Attack = 0.7;
    public double Release = 0.08;
    public double Gamma;
    public double Con;
    public double[] Gains;   // 低 / 中 / 高 三段全局增益
    public bool NewBeat;     // 鼓点检测：真时用新检测（底鼓 + 其他重音），假时用老的低音能量检测
    public double ColWin = 18.0;
    public double ColMix;    // 每列独立鼓点波强度
    public double Wave;      // 低音鼓点波强度
    public double KickDb = 3.1, FluxK = 4.6, FluxMin = 7.9;
    public double Gap = 0.33;
    public double EaseFall = 0.32;
    public double RiseMul = 1.0, FallMul = 1.0;
    public double OldRatio = 1.45, OldFluxMin = 0.9, OldFluxK = 2.2;

    /// <summary>
    /// Band indices 0–5 take the low gain, 6–13 the mid gain and 14 and up the high gain. Unlike
    /// HzGain, there is no null check here, so Gains must already be set.
    /// </summary>
    public double BandGain(int b) => Gains[b < 6 ? 0 : b < 14 ? 1 : 2];
    /// <summary>
    /// Column indices 0–7 take the low gain, 8–18 the mid gain and 19 and up the high gain.
    /// </summary>
    public double ColGain(int k) => Gains[k < 8 ? 0 : k < 19 ? 1 : 2];

    /// <summary>任意频率（Hz）的分段增益。</summary>
    public double HzGain(double f) => Gains == null ? 1.0
        : Gains[f < 280 ? 0 : f < 3800 ? 1 : 2];

    /// <summary>
    /// MemberwiseClone would share the Gains array, so it is cloned separately. Editing the copy's
    /// gains then leaves the source untouched.
    /// </summary>
    public MusicTune Copy()
    {
        var c = (MusicTune)MemberwiseClone();
        c.Gains = (double[])Gains?.Clone();
        return c;
    }

    /// <summary>
    /// Make returns these shared instances directly for non-custom styles, so nothing may change
    /// their fields. Custom tuning works on a Copy.
    /// </summary>
    public static readonly MusicTune Soft = new()
    {
        Win = 38, Own = 0, Fall = 2.2, RefDec = 4, Gamma = 1.6, Con = 0, NewBeat = false,
        ColMix = 0, Wave = 0, EaseFall = 0.32
    };
    public static readonly MusicTune Std = new()
    {
        Win = 30, Own = 0.35, Fall = 3.35, RefDec = 5, Gamma = 1.9, Con = 0.15, NewBeat = true,
        KickDb = 3.6, FluxK = 5.2, FluxMin = 8.5, Gap = 0.28,
        ColMix = 0.5, Wave = 0.6, EaseFall = 0.26
    };
    public static readonly MusicTune Strong = new()
    {
        Win = 22, Own = 0.7, Fall = 4.5, RefDec = 6, Gamma = 2.2, Con = 0.3, NewBeat = true,
        ColMix = 1.0, Wave = 1.0, EaseFall = 0.2
    };
}

internal static class MusicStyle
{
    public const string Key = "lights.musicStyle";

    public const string CKey = "lights.musicCustom.";
    private static string cur, cbase;
    private static double[] cv;
    private static MusicTune tune;
    private static readonly object lk = new();

    public static readonly string[] Keys = { "soft", "std", "strong", "custom" };
    public static readonly (string Name, double Min, double Max)[] Params =
    {
        ("lo", 0.0, 2.0), ("mid", 0.0, 2.0), ("hi", 0.0, 2.0),
        ("amp", 0.5, 2.0), ("rise", 0.5, 2.0), ("fall", 0.5, 2.0), ("beat", 0.5, 2.0)
    };

    private static void Load()
    {
        // A non-null cur means the settings are already loaded. Every caller holds lk before
        // calling.
        if (cur != null) return;
        cur = Norm(Settings.String(Key), "soft");
        cbase = Norm(Settings.String("lights.musicCustom.base"), "soft");
        // The custom base must be a real preset; "custom" as its own base falls back to soft.
        if (cbase == "custom") cbase = "soft";
        // A missing slider setting defaults to 1.0, the 100% position. Stored values are clamped
        // to their Params range.
        cv = Params.Select(p => Math.Max(p.Min, Math.Min(p.Max, Settings.Double(CKey + p.Name, 1.0)))).ToArray();
        tune = Make();
    }
    private static string Norm(string v, string def) => Array.IndexOf(Keys, v) >= 0 ? v : def;
    public static string Current { get { lock (lk) { Load(); return cur; } } }
    public static string CustomBase { get { lock (lk) { Load(); return cbase; } } }
    /// <summary>
    /// The array is handed out as a copy so callers cannot change cv outside the lock.
    /// </summary>
    public static double[] CustomValues { get { lock (lk) { Load(); return (double[])cv.Clone(); } } }
    public static MusicTune Tune { get { lock (lk) { Load(); return tune; } } }

    public static void Set(string v) { lock (lk) { Load(); cur = Norm(v, "soft"); tune = Make(); } Settings.Set(Key, Norm(v, "soft")); }
    public static void SetCustom(string b, double[] vals)
    {
        lock (lk)
        {
            Load(); cbase = Norm(b, "soft"); if (cbase == "custom") cbase = "soft";
            // A shorter vals updates only the leading sliders, and extra entries are ignored.
            for (int i = 0; i < Params.Length && i < vals.Length; i++)
                cv[i] = Math.Max(Params[i].Min, Math.Min(Params[i].Max, vals[i]));
            tune = Make();
        }
        // The values are read back through the getters, so the saved values are the clamped ones.
        Settings.Set("lights.musicCustom.base", CustomBase);
        var vv = CustomValues;
        for (int i = 0; i < Params.Length; i++) Settings.Set(CKey + Params[i].Name, vv[i]);
    }

    private static MusicTune Preset(string s) => s switch { "std" => MusicTune.Std, "strong" => MusicTune.Strong, _ => MusicTune.Soft };

    /// <summary>该档相对柔和的折算，顺序同滑块：{ 低, 中, 高, 起伏, 上升, 回落, 鼓点 }。
    /// 用比例而不是绝对值。</summary>
    public static double[] ShowFactors(string b)
    {
        // The rise ratio inverts Make's attack formula, so it recovers r. Strong gives amp 38/22 ≈
        // 1.73 and fall 4.5/2.2 ≈ 2.05. Std gives beat 3.1/3.6 ≈ 0.86.
        var s = MusicTune.Soft; var u = Preset(b);
        return new[]
        {
            1, 1, 1, s.Win / u.Win,
            Math.Log(1 - u.Attack) / Math.Log(1 - s.Attack),
            u.Fall / s.Fall,
            s.KickDb / u.KickDb
        };
    }

    /// <summary>该档相对柔和的说明：滑块已显示的差别，以及滑块以外的差别。</summary>
    public static string BaseNote(string b)
    {
        var s = MusicTune.Soft; var u = Preset(b);
        var f = ShowFactors(b);
        // Any key other than std or strong is described as soft. Soft has NewBeat false, so it
        // takes the second branch.
        if (b != "std" && b != "strong")
            return u.NewBeat ? L10n.L("柔和：滑块 100% 就是这一档")
                             : L10n.L("{0}；{1}", L10n.L("柔和：滑块 100% 就是这一档"), L10n.L("鼓点用老检测（只看低音能量）"));
        var sl = new List<string>();   // 滑块已经显示的差别
        // Exact comparison with 1 holds because equal preset values divide to exactly 1.
        if (f[3] != 1) sl.Add(L10n.L(f[3] > 1 ? "起伏更大" : "起伏更小"));
        if (f[4] != 1) sl.Add(L10n.L(f[4] > 1 ? "上升更快" : "上升更慢"));
        if (f[5] != 1) sl.Add(L10n.L(f[5] > 1 ? "回落更快" : "回落更慢"));
        if (f[6] != 1) sl.Add(L10n.L(f[6] > 1 ? "鼓点更灵敏" : "鼓点门槛高一点"));
        var hid = new List<string>();  // 滑块没有对应项的行为
        if (u.Own != s.Own) hid.Add(L10n.L("每列 {0}% 听自己那段频率", (int)Math.Round(u.Own * 100, MidpointRounding.AwayFromZero)));
        if (u.Gamma != s.Gamma || u.Con != s.Con) hid.Add(L10n.L(u.Gamma >= s.Gamma ? "高低对比更强" : "高低对比更弱"));
        if (u.NewBeat != s.NewBeat) hid.Add(L10n.L(u.NewBeat ? "换新鼓点检测（底鼓 + 其他重音）" : "换老鼓点检测"));
        if (u.Wave != s.Wave) hid.Add(L10n.L("低音鼓点波 {0}%", (int)Math.Round(u.Wave * 100, MidpointRounding.AwayFromZero)));
        string lead = L10n.L(b == "std" ? "标准" : "强烈"), sep = L10n.Lang == "en" ? ", " : "、";
        string head = sl.Count == 0 ? L10n.L("{0}：比柔和滑块上一样", lead)
                                    : L10n.L("{0}：比柔和{1}（滑块已显示）", lead, string.Join(sep, sl));
        return hid.Count == 0 ? head : L10n.L("{0}；滑块以外还有：{1}", head, string.Join(sep, hid));
    }

    /// <summary>自定义以所选档为底，滑块 100% 时不改动对应项。</summary>
    private static MusicTune Make()
    {
        // For a non-custom style this returns the shared preset instance itself.
        if (cur != "custom") return Preset(cur);
        var t = Preset(cbase).Copy();
        double lo = cv[0], mid = cv[1], hi = cv[2], a = cv[3], r = cv[4], f = cv[5], k = cv[6];
        // Gains is replaced only when some band slider is off 100%; otherwise the preset's value
        // is kept.
        if (lo != 1 || mid != 1 || hi != 1) t.Gains = new[] { lo, mid, hi };
        // With a = 2, Win goes from 38 to 19; a smaller window gives bigger swings.
        if (a != 1) { t.Win /= a; t.ColWin /= a; }
        // With Attack 0.7 and r = 2, the new Attack is 1 − 0.3² = 0.91.
        if (r != 1) { t.Attack = 1 - Math.Pow(1 - t.Attack, r); t.RiseMul = 1 / r; }
        if (f != 1) { t.Fall *= f; t.EaseFall /= f; t.FallMul = 1 / f; }
        // At k = 1 the old-detection formulas give the defaults 1.45, 0.9 and 2.2. At k = 2 they
        // give 1.225, 0.45 and 1.6, and KickDb drops from 3.1 to 1.55.
        if (k != 1) { t.KickDb /= k; t.FluxK /= k; t.FluxMin /= k;
                      t.OldRatio = 1 + 0.45 / k; t.OldFluxMin = 0.9 / k; t.OldFluxK = 1 + 1.2 / k; }
        return t;
    }
}
