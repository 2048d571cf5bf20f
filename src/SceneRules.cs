using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DeviceBattery;

/// <summary>
/// 按场景自动切灯光:锁屏 / 定时规则 / 用电池三套规则各自算出该用什么灯光、亮度上限与帧率。
/// · 规则 = 时段 + 该时段的灯光与亮度上限
/// · 锁屏优先:锁着跳过定时规则(电池仍单独叠亮度 / 帧率)
/// · 游戏让位:游戏中定时规则不切灯光(锁屏与电池仍生效)
/// · 最多 4 条;满足条件但没 Pro → 不生效,状态栏给提示
/// </summary>
static class SceneRules
{
    // 设置键
    public const string KLockOn = "lights.scene.lockOn";      // 锁屏规则开关
    public const string KLockFx = "lights.scene.lockFx";     // = KeepFx 保持原灯效 / "" 关灯 / 其余 FxTarget.Encoded
    public const string KBatOn = "lights.scene.batteryOn";    // 电池规则开关
    public const string KBatFps = "lights.scene.batteryFps";
    public const string KBatBright = "lights.scene.batteryBright";
    public const string KSchedule = "lights.scene.schedule";  // JSON 的 List<Rule>
    public const string NewSince = "1.2.2";                   // 首个带定时规则的版本
    public const int MaxRules = 4;

    public const string KeepFx = "keep";                     // 保持原灯效:不指挥该时段的灯

    public sealed class Rule
    {
        [JsonPropertyName("on")] public bool On { get; set; } = true;
        [JsonPropertyName("from")] public int From { get; set; } = 23 * 60;   // 分钟(0~1439),23:00
        [JsonPropertyName("to")] public int To { get; set; } = 7 * 60;       // 7:00,跨天区间从 23:00 一路到 7:00
        [JsonPropertyName("fx")] public string Fx { get; set; } = "";        // "" 落在该时段不指定灯光,其余 FxTarget.Encoded
        [JsonPropertyName("bright")] public double Bright { get; set; } = 0.3; // 0~1;≥0.999 不叠亮度(表单只给 5 档:不叠 / 70 / 50 / 30 / 10)

        public bool Covers(int m)
        {
            // From == To is an empty span, not a whole day. The end minute is excluded. With
            // 23:00–7:00 (1380–420), 00:30 (30) is covered and 07:00 (420) is not.
            if (!On || From == To) return false;
            return From < To ? (m >= From && m < To) : (m >= From || m < To);
        }
        [JsonIgnore] public string Span => Hm(From) + "–" + Hm(To);
        public bool Same(Rule? o) => o != null && On == o.On && From == o.From && To == o.To && Fx == o.Fx && System.Math.Abs(Bright - o.Bright) < 1e-6;
    }

    /// <summary>
    /// % 24 keeps the hour printable for 1440 as 00:00. Stored values are clamped to 0–1439.
    /// </summary>
    public static string Hm(int m) => $"{(m / 60) % 24:00}:{m % 60:00}";

    public static readonly int[] FpsChoices = { 15, 20, 30 };
    /// <summary>
    /// 0 means no cap, matching EvalAndLog, where a brightness of 0.001 or less is not applied.
    /// </summary>
    public static readonly double[] BrightChoices = { 0, 0.7, 0.5, 0.3, 0.1 };   // 0 = 不叠(1.0)

    public static List<Rule> Rules
    {
        get
        {
            try
            {
                string raw = Settings.String(KSchedule);
                var list = string.IsNullOrEmpty(raw) ? null
                    : System.Text.Json.JsonSerializer.Deserialize<List<Rule>>(raw);
                if (list == null) return new List<Rule>();
                foreach (var r in list)
                {
                    // Clamping keeps hand-edited or out-of-range values usable. Malformed JSON
                    // falls through to the catch and yields an empty list.
                    r.From = Math.Clamp(r.From, 0, 1439);
                    r.To = Math.Clamp(r.To, 0, 1439);
                    r.Fx ??= "";
                    r.Bright = Math.Clamp(r.Bright, 0, 1);
                }
                // This is MaxRules; extra rules are ignored on read as well as on write.
                return list.Take(4).ToList();
            }
            catch { return new List<Rule>(); }
        }
        set
        {
            Settings.Set(KSchedule,
                System.Text.Json.JsonSerializer.Serialize((value ?? new List<Rule>()).Take(4).ToList()));
            EvalAndLog("改了定时规则");
        }
    }

    // 规则改了立刻重算一次、记一行日志;日志的"没变就不写"挡着重复刷。
    public static bool LockOn
    {
        get => Settings.Bool(KLockOn, false);
        set { Settings.Set(KLockOn, value); EvalAndLog("改了锁屏规则"); }
    }
    public static string LockFx
    {
        get => Settings.String(KLockFx) ?? "";
        set { Settings.Set(KLockFx, value ?? ""); EvalAndLog("改了锁屏规则"); }
    }

    // ---- 电池 ----
    public static bool BatteryOn
    {
        get => Settings.Bool(KBatOn, false);
        set { Settings.Set(KBatOn, value); EvalAndLog("改了电池规则"); }
    }
    public static int BatteryFps
    {
        // The value is stored as a double. Missing or non-positive values become 20, and others
        // are clamped to 5–60, so 2 reads back as 5.
        get { int v = (int)Settings.Double(KBatFps, 20); return v <= 0 ? 20 : Math.Clamp(v, 5, 60); }
        set { Settings.Set(KBatFps, value); EvalAndLog("改了电池规则"); }
    }
    public static double BatteryBright
    {
        get => Math.Clamp(Settings.Double(KBatBright, 0), 0, 1);      // 旧键没有 = 0 = 不叠
        set { Settings.Set(KBatBright, value); EvalAndLog("改了电池规则"); }
    }

    /// <summary>Pro 已解锁或试用还有剩余时,规则才生效。</summary>
    public static bool ProOK => Pro.Unlocked || Pro.TrialLeft > 0;

    public sealed class State
    {
        public bool Lock;              // 锁着屏
        public string LockFx = "";     // 锁屏时的灯光设置
        public Rule? Rule;              // 当前生效的定时规则(时段里的那条);没有为 null
        public bool RuleYield;         // 游戏中先不切定时的灯光(锁屏与电池仍生效)
        public bool Battery;           // 用电池 → 帧率 / 亮度
        public int Fps;
        public double BatBright;       // 电池亮度上限
        public bool NeedPro;           // 有规则满足条件但没 Pro
        public bool Idle => !Lock && Rule == null && !Battery;
        public bool Same(State? o) => o != null && Lock == o.Lock && LockFx == o.LockFx
            && ((Rule == null) ? o.Rule == null : Rule.Same(o.Rule)) && RuleYield == o.RuleYield
            && Battery == o.Battery && Fps == o.Fps && System.Math.Abs(BatBright - o.BatBright) < 1e-6 && NeedPro == o.NeedPro;
    }

    static readonly object lk = new();
    static string? target;            // null 表示这一刻不生效
    static string? token;
    static double bright = 1, frameMs;
    static State state = new();
    static string lastLog = "";        // 上一条已写入的描述:没变别刷盘
    static volatile bool locked;       // 会话切换事件缓存的锁屏状态
    static System.Threading.Timer? timer;

    /// <summary>场景规则算出的灯光目标(null = 没有规则指定灯光,保持用户手设的那种灯)。</summary>
    public static string? Token { get { lock (lk) return token; } }
    public static string? Target { get { lock (lk) return target; } }

    /// <summary>规则当前是否接管灯光目标:需 ProOK,且锁屏规则生效或定时规则生效且没让位给游戏。</summary>
    public static bool OwnsTarget
    {
        get
        {
            var s = Current;
            return ProOK && (s.Lock || (s.Rule != null && !s.RuleYield));
        }
    }

    /// <summary>亮度是否在生效(驱动据此多留一帧 current)。</summary>
    public static bool Shaping { get { lock (lk) return bright < 0.999; } }
    public static long FrameMs { get { lock (lk) return (long)frameMs; } }  // 0 = 不限帧

    /// <summary>把算出的彩色帧按当前亮度上限收一下后输出:
    /// 增益 k = min(1, cap / cur),上限为 0 时 k = 0;k 接近 1 时原样返回。</summary>
    public static byte[] Shape(byte[]? f, double cur)
    {
        double cap;
        lock (lk) cap = bright;
        // With no cap, the input array itself is returned, not a copy.
        if (f == null || cap >= 0.999) return f;
        // Example: cap 0.3 and cur 0.6 give k = 0.5, so a byte of 200 becomes 100. The 0.01 floor
        // on cur avoids dividing by zero. A cap of 0.001 or less blacks the frame out.
        double k = cap <= 0.001 ? 0 : Math.Min(1, cap / Math.Max(cur, 0.01));
        if (k >= 0.999) return f;    // 已经够暗了(= 原色不动)
        var o = new byte[f.Length];
        for (int i = 0; i < f.Length; i++)
            o[i] = (byte)Math.Round(f[i] * k);
        return o;
    }

    /// <summary>算好的规则结果。</summary>
    public static State Current { get { lock (lk) return state; } }

    /// <summary>现在是否锁着屏(由会话切换事件维护)。</summary>
    public static bool Locked => locked;

    /// <summary>响应式灯效改名后,把锁屏规则与定时规则里引用旧名字的灯光一并改成新名字。</summary>
    public static void RetargetReactive(string old, string nw)
    {
        string Change(string? raw)
        {
            var t = FxTarget.Decode(raw);
            // Only reactive targets whose name matches old exactly are rewritten. Everything else
            // is returned unchanged.
            return t != null && t.Kind == "reactive" && t.Name == old ? new FxTarget("reactive", nw).Encoded! : raw!;
        }
        string keep = Change(LockFx);
        // The setter is called only on a real change, because it writes settings and re-evaluates.
        if (keep != LockFx) LockFx = keep;
        var rules = Rules;
        bool dirty = false;
        foreach (var r in rules)
        {
            string nf = Change(r.Fx);
            dirty |= nf != r.Fx;
            r.Fx = nf;
        }
        // Rules returns a freshly deserialized list, so the edits above persist only when it is
        // assigned back.
        if (dirty) Rules = rules;
    }

    /// <summary>启动后调一次:挂会话事件、电源事件、Pro 状态变化,再起一个 10 秒一次的计时重算。</summary>
    public static void Start()
    {
        // Start does nothing once the timer exists.
        if (timer != null) return;
        try
        {
            Microsoft.Win32.SystemEvents.SessionSwitch += (s, e) =>
            {
                if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock) { locked = true; EvalAndLog("锁屏"); }
                else if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock) { locked = false; EvalAndLog("解锁"); }
            };
            // 挂电源切换:一插电 / 拔电,立刻按规则再来一次,不等下一次计时
            Microsoft.Win32.SystemEvents.PowerModeChanged += (s, e) =>
            {
                if (e.Mode == Microsoft.Win32.PowerModes.StatusChange) EvalAndLog("电源变化");
            };
        }
        catch { }
        // Pro 状态一变立刻重算 + 记日志,不等 10 秒一次的计时
        Pro.Changed += () => EvalAndLog("Pro 状态变化");
        // First evaluation after 1 s, then every 10 s. Exceptions are swallowed so they don't
        // escape the timer callback.
        timer = new System.Threading.Timer(_ => { try { EvalAndLog(null); } catch { } }, null, 1000, 10000);
    }

    // ---------- 对外读 ----------
    public static (bool Present, bool Using) Power
    {
        get
        {
            try
            {
                System.Windows.Forms.PowerStatus ps = System.Windows.Forms.SystemInformation.PowerStatus;
                // Present requires a battery with a known status. Using additionally requires the
                // AC line to be offline.
                bool chg = !ps.BatteryChargeStatus.HasFlag(System.Windows.Forms.BatteryChargeStatus.NoSystemBattery)
                           && ps.BatteryChargeStatus != System.Windows.Forms.BatteryChargeStatus.Unknown;
                return (chg, chg && ps.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Offline);
            }
            catch { return (false, false); }
        }
    }

    public static void EvalAndLog(string? why)
    {
        bool ok = ProOK;
        var s = new State();
        string? t = null; double cap = 1, max = 0;
        var why2 = new List<string>();
        bool gaming = GameEco.Active || GameLink.Live;   // 游戏中:定时规则让位
        var now = DateTime.Now;
        int m = now.Hour * 60 + now.Minute;
        // While locked with the lock rule on, schedule rules are not consulted at all.
        if (locked && LockOn)
        {
            s.Lock = true; s.LockFx = LockFx;
        }
        else
        {
            // When spans overlap, the first matching rule in list order wins.
            var rule = Rules.FirstOrDefault(r => r.Covers(m));
            if (rule != null) { s.Rule = rule; s.RuleYield = gaming; }
        }
        if (BatteryOn && Power.Using)
        {
            s.Battery = true;
            s.Fps = BatteryFps;
            s.BatBright = BatteryBright;
        }
        // NeedPro is set only when some rule's condition actually holds.
        if (!ok && !s.Idle) s.NeedPro = true;

        if (ok)
        {
            if (s.Lock)
            {
                if (s.LockFx == KeepFx) why2.Add("锁屏:保持原灯效");
                else if (s.LockFx == "") { max = 100; cap = 0; why2.Add("锁屏:关灯"); }
                else { t = s.LockFx; why2.Add("锁屏:" + s.LockFx); }
            }
            else if (s.Rule != null)
            {
                // 游戏中:不切灯光
                if (s.RuleYield)
                {
                    why2.Add("定时 " + s.Rule.Span + " 让位给游戏");
                }
                else
                {
                    t = string.IsNullOrEmpty(s.Rule.Fx) ? null : s.Rule.Fx;
                    bool dim = s.Rule.Bright > 0.001 && s.Rule.Bright < 0.999;
                    if (dim) cap = Math.Min(cap, s.Rule.Bright);          // 定时:只压低亮度上限,不动帧率
                    why2.Add("定时 " + s.Rule.Span + (t != null ? ":" + t : "") + (dim ? $",亮度上限 {(int)(s.Rule.Bright * 100)}%" : ""));
                }
            }
            if (s.Battery)
            {
                // Example: 20 fps gives a 50 ms frame interval. Math.Max keeps the slower of this
                // and the lock-off 100 ms.
                max = Math.Max(max, 1000.0 / Math.Max(1, s.Fps));   // 电池省电:帧间隔不少于选中帧率对应的毫秒数
                bool dim = s.BatBright > 0.001 && s.BatBright < 0.999;
                // The strictest cap wins: a rule at 0.5 on battery at 0.3 gives 0.3.
                if (dim) cap = Math.Min(cap, s.BatBright);
                why2.Add($"用电池:{s.Fps} 帧/秒" + (dim ? $",亮度上限 {(int)(s.BatBright * 100)}%" : ""));
            }
        }
        else if (s.NeedPro)
        {
            why2.Add("有规则满足条件,但 Pro 没解锁、试用也用完了,不生效");
        }

        string desc = string.Join(";", why2);
        string? logLine = null;
        bool changed;
        lock (lk)
        {
            target = t;
            // The token tells lock apart from each schedule span. It is empty when neither
            // applies, even on battery.
            token = s.Lock ? "lock" : (s.Rule != null ? $"schedule:{s.Rule.From}:{s.Rule.To}" : "");
            bright = cap;
            frameMs = max;
            // Only the description is compared, not why, so the same outcome from a new trigger is
            // not logged again.
            if (desc != lastLog)
            {
                logLine = (desc == "" ? "没有规则生效,恢复原来的灯效 / 亮度 / 帧率" : "生效:" + desc) + (why != null ? $"({why})" : "");
                lastLog = desc;
            }
            // State is replaced, and Changed raised, only when the result actually differs.
            changed = !s.Same(state);
            if (changed) state = s;
        }
        // Logging and the event run outside the lock. Handler exceptions are swallowed so they
        // cannot break the evaluation.
        if (logLine != null) KMLog.Write(logLine, "[场景]");
        if (changed) { try { Changed?.Invoke(); } catch { } }
    }

    public static event System.Action? Changed;

    // ---------- 状态栏文字(外壳"当前灯光"一行用)----------
    public static string StatusText()
    {
        var s = Current;
        if (s.Idle) return L10n.L("现在：没有规则生效");
        var parts = new List<string>();
        if (s.Lock)
        {
            string fx = s.LockFx == KeepFx ? L10n.L("锁屏中 · 保持原灯效")
                : s.LockFx == "" ? L10n.L("锁屏中 · 关灯")
                : L10n.L("锁屏中 · {0}", FxTarget.Decode(s.LockFx) is { } t ? (t.Kind == "preset" ? t.Name : L10n.FxTitle(t.Name)) : s.LockFx);
            parts.Add(fx);
        }
        if (s.Rule != null) parts.Add(s.RuleYield ? L10n.L("定时 {0} · 游戏中先不切", s.Rule.Span) : L10n.L("定时 {0} 生效中", s.Rule.Span));
        if (s.Battery) parts.Add(L10n.L("用电池 · {0} 帧/秒", s.Fps));
        string sep = L10n.Zh ? "；" : "; ";
        return L10n.L("现在：") + string.Join(sep, parts) + (s.NeedPro ? sep + L10n.L("需要 Pro 才会生效") : "");
    }
}
