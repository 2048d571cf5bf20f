namespace DeviceBattery;

using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;

// 开机动画(v1.2)：和键盘灯效没关系
//
// 四个时机会放一次(可以分开选)：
// · 插上键盘(没在充电→在充电，进程一直在 ⇒ OnPlug)
// · 启动软件(进程刚起来 ⇒ OnLaunch)
// · 唤醒(挂起/休眠恢复 ⇒ OnWake)
// · 恢复使用(刚回桌面 ⇒ OnResume)
//
// 只叠在键盘画面上，不开第二个窗口：2.5 秒放完就把灯效还给键盘。
// 一关掉就立刻让位，不留后遗症。
internal static class BootAnim
{
    /// <summary>
    /// Resume has no Reason. It goes through Tracker.Resumed.
    /// </summary>
    public enum Reason { Plug, Launch, Wake }

    public const double Duration = 2.5;   // 整个动画时长(秒)
    /// <summary>
    /// Also serves as the start time of the heartbeat glow.
    /// </summary>
    public const double Fade = 0.6;       // 最后这段把灯效还给底下的键盘

    // true — 画在键盘画面上。
    public const bool Visible = true;
    public static readonly string[] Styles = { "光波扫过", "中心绽放", "星辰点亮", "双翼合拢", "雷达扫描", "水位上升", "心跳脉冲" };

    public static bool Enabled { get => Settings.Bool("lights.bootAnim"); set { Settings.Set("lights.bootAnim", value); KMLog.Write("开机动画 → " + (value ? "开" : "关"), "[开机动画]"); } }
    // Agent 里的灯效可以**当开机动画播一次**：Settings 里存它的编号。
    // script 灯效的时长由 BootAgentCore 从代码里定，其余的用内置时长。
    public const string AgentKey = "lights.bootAnimAgent";   // 值 + 选项页函数共用的设置键名
    /// <summary>
    /// Every change starts a new probe of the chosen effect.
    /// </summary>
    public static string AgentId { get => Settings.String(AgentKey) ?? ""; set { Settings.Set(AgentKey, value ?? ""); KMLog.Write("Agent 灯效 → " + (string.IsNullOrEmpty(value) ? "不用" : value), "[开机动画]"); PrewarmAgent("设置"); } }  // 没选就用上面那个
    /// <summary>
    /// Clamped so a stored out-of-range index still selects a real style, keeping Styles[sty] in
    /// bounds.
    /// </summary>
    public static int Style { get => Math.Clamp(Settings.Int("lights.bootAnimStyle"), 0, Styles.Length - 1); set => Settings.Set("lights.bootAnimStyle", value); }
    public static bool OnPlug { get => Settings.Bool("lights.bootAnimOnPlug", true); set => Settings.Set("lights.bootAnimOnPlug", value); }
    public static bool OnLaunch { get => Settings.Bool("lights.bootAnimOnLaunch", true); set => Settings.Set("lights.bootAnimOnLaunch", value); }
    public static bool OnWake { get => Settings.Bool("lights.bootAnimOnWake", true); set => Settings.Set("lights.bootAnimOnWake", value); }
    public static bool OnResume { get => Settings.Bool("lights.bootAnimOnResume", true); set => Settings.Set("lights.bootAnimOnResume", value); }
    public static bool OnStop { get => Settings.Bool("lights.bootAnimOnStop", false); set => Settings.Set("lights.bootAnimOnStop", value); }  // 默认关
    // 锁屏/挂起/睡眠两处共用：动画开着 + 这项开着 + 没开游戏优化 + 系统动画没关。
    // 系统动画设置读一次作参数交给 BootStopCore。
    public static bool StopResumeOK(bool stop)
    {
        // "reduce" forces off and "full" forces on. Any other value follows the system setting.
        var ambient = WinLook.Motion switch { "reduce" => false, "full" => true, _ => WinLook.SystemAnimations };
        return BootStopCore.Allowed(Enabled, stop ? OnStop : OnResume, ambient, GameEco.Active);
    }

    // ── 收尾画面：反着放回去 + 尾巴往黑里沉
    //    每帧 ×尾巴增益(BootStopCore.TailGain)
    public static byte[] Farewell(int style, double e, BootAnim.Geo g, byte[] user, double br)
    {
        var f = BootAnim.Render(style, BootStopCore.ReverseT(e, BootAnim.Duration), g, user, br);
        var m = BootStopCore.TailGain(e, BootAnim.Duration);
        // Gains of 1 or more leave the frame unchanged.
        if (m < 1.0) for (int k = 0; k < f.Length; k++) f[k] = (byte)Math.Round(f[k] * m);
        return f;
    }

    // ── Agent 灯效当开机动画 ────────────────────────────
    public sealed record AgentPick(JsonObject Fx, string Name, double Duration, bool Script);
    public static bool AgentLocked => !Pro.BgOK;             // 自定义灯效是 Pro 功能(选项页打个锁)

    // Agent 里选的那条(Id 为空 / 选了「内置开机动画」/ 那条没了 ⇒ 用内置的样式)
    public static AgentPick? Agent()
    {
        var want = AgentId; if (want.Length == 0) return null;
        var pick = BootAgentCore.Chosen(want, AgentFxStore.List.Select(e => e.Id));
        if (pick is null) return null;
        var ent = AgentFxStore.Get("Agent:" + pick); if (ent is null) return null;
        // Cloned so the added instance id never alters the stored entry.
        var fx = ent.Fx.DeepClone().AsObject();
        fx["x-instance-id"] = ent.Id + "~boot";                 // 开机动画和正常播放各有独立的跨帧状态
        var script = FxRuntime.S(fx, "kind") == "script";
        // Only script effects get a length derived from their code. If that yields nothing usable,
        // BootAgentCore falls back to Duration.
        return new(fx, ent.Name, script ? BootAgentCore.Duration(FxRuntime.S(fx, "code"), Duration) : Duration, script);
    }

    // Agent 灯效这一帧的键色(已按键位映射过)。进度一并交给灯效。
    public static byte[] AgentFrame(JsonObject fx, double t, double progress, KeySlot[] keys, Transform tr)
        => AgentFxStore.Frame(fx, t, Array.Empty<Press>(), 1.0, keys, tr, null, keys, null, null, progress);

    // ── 预热：开机那一刻别卡在脚本冷启动上 ───────────────
    //    Agent 灯效是 script 的话,第一次播要等解释器冷启动。
    //    所以先在后台试跑:跑得通 ⇒ 解释器留着,等真开机动画来拿;
    //    没跑通 ⇒ 记一笔日志,开机时改播内置样式。
    //    非脚本灯效没有「试」这一步。
    static volatile bool keepWarm;             // Enabled && 选了 script 时才开 ⇒ KeepOne 才留着那个解释器
    static int probing;
    public static void PrewarmAgent(string why)
    {
        // The predicate is installed once, but it reads keepWarm and Enabled on every call.
        // Turning the animation off therefore releases the kept interpreter.
        AgentScriptProcess.KeepOne ??= () => keepWarm && Enabled;
        // Only one probe thread runs at a time. A call made while probing returns at once without
        // probing, and the finally block reopens the gate.
        if (Interlocked.Exchange(ref probing, 1) == 1) return;
        new Thread(() =>
        {
            try
            {
                // keepWarm is updated before the early returns, so a disabled animation or a
                // non-script pick clears it.
                var p = Enabled ? Agent() : null; keepWarm = p is { Script: true };
                if (p is null) return;
                if (!p.Script) { KMLog.Write($"Agent 灯效「{p.Name}」可以当开机动画(非脚本,不用预热;{why})", "[开机动画]"); return; }
                AgentScriptProcess.Prewarm();
                // A fixed layout of 24 keys in two rows of 12, so the script can run without a
                // real keyboard.
                var rt = new FxRuntime.Layout(Enumerable.Range(0, 24).Select(i => new FxRuntime.Key("K", i + 4, i % 12, i / 12)).ToArray(), Array.Empty<FxRuntime.Zone>());
                var sw = Stopwatch.StartNew();
                int st = 0;
                while (st == 0 && sw.Elapsed.TotalSeconds < 8)
                {
                    AgentScripts.Frame(p.Fx, rt, sw.Elapsed.TotalSeconds, new JsonObject(), new JsonObject { ["boot"] = 0.0 });
                    st = AgentScripts.StateHere(p.Fx);
                    if (st == 0) Thread.Sleep(30);   // 脚本还没跑出结果:等,最多 8 秒
                }
                // st > 0 means ready, st < 0 means error, and 0 means the 8 s ran out.
                var msg = st > 0 ? $"Agent 灯效「{p.Name}」预热好了({sw.ElapsedMilliseconds} ms,时长 {p.Duration:0.#} 秒;{why})"
                                 : $"Agent 灯效「{p.Name}」试跑{(st < 0 ? "出错" : "超时")},开机时会改播内置样式({why})";
                KMLog.Write(msg, "[开机动画]");
            }
            catch { }                                  // 后台试跑:绝不带累主程序
            finally { Volatile.Write(ref probing, 0); }
        })
        { IsBackground = true, Name = "bootprobe", Priority = ThreadPriority.BelowNormal }.Start();
    }

    static readonly object lk = new();   // 唤醒状态在主线程和发送线程(AfterSend)上都读写
    public static readonly double LaunchAt = Now.Seconds;    // 程序刚起来那一刻

    static string Name(Reason r) => r == Reason.Plug ? "插上" : r == Reason.Launch ? "启动" : "唤醒";
    static bool Allowed(Reason r) => Enabled && (r == Reason.Plug ? OnPlug : r == Reason.Launch ? OnLaunch : OnWake);

    // ── 唤醒瞬间 ────────────────────────────────
    // 挂起/休眠恢复之后键盘往往会重新上线一遍。
    // 记下唤醒时刻,AfterSend 在 30 秒内看到键盘上线就算唤醒。
    static int wakeSeq;
    static double wakeAt;
    public static void NoteWake() { lock (lk) { wakeSeq++; wakeAt = Now.Seconds; } }   // 主线程;AfterSend 从发送线程读
    static (int seq, double at) WakeState { get { lock (lk) return (wakeSeq, wakeAt); } }

    // ── 几何：每个键位在键盘上的位置(0..1)和到中心的距离 ────────────
    public sealed class Geo
    {
        public readonly int[] Slots;
        public readonly double[] X, Y;       // 0..1(左..右 / 上..下)
        public readonly double[] R;          // 到中心距离,归一化到最远那颗 = 1
        public readonly double[] Ang;        // 极角(雷达扫描用)
        public Geo(KeySlot[] keys)
        {
            // Arrays are sized first, so an empty key list yields empty arrays and Render draws
            // nothing.
            int n = keys.Length; Slots = new int[n]; X = new double[n]; Y = new double[n]; R = new double[n]; Ang = new double[n];
            if (n == 0) return;
            float minX = keys.Min(k => k.Rect.Left), minY = keys.Min(k => k.Rect.Top);
            float maxX = keys.Max(k => k.Rect.Right), maxY = keys.Max(k => k.Rect.Bottom);
            // At least 1, so keys that all share one point do not divide by zero.
            double bw = Math.Max(1, maxX - minX), bh = Math.Max(1, maxY - minY);
            // For example, with a 300×100 layout aspect = 3, so horizontal offsets count three
            // times as far.
            double aspect = bw / bh;             // 宽高比乘进距离里 ⇒ 从中心绽开整体长成椭圆
            // The floor keeps the division below finite when every key sits at the centre.
            double mx = 1e-3;
            for (int i = 0; i < n; i++)
            {
                var k = keys[i];
                double x = (k.Rect.Left + k.Rect.Width / 2f - minX) / bw;   // 按键的中心点算
                double y = (k.Rect.Top + k.Rect.Height / 2f - minY) / bh;
                double dx = (x - 0.5) * aspect, dy = y - 0.5;
                Slots[i] = k.Slot; X[i] = x; Y[i] = y;
                R[i] = Math.Sqrt(dx * dx + dy * dy); Ang[i] = Math.Atan2(dy, dx);
                mx = Math.Max(mx, R[i]);
            }
            // After this, the farthest key has R = 1.
            for (int i = 0; i < n; i++) R[i] /= mx;
        }
    }

    // ── 渲染：t 秒时的 RGB(全键盘,含 Fn 侧) ──────────────────────
    static double Smooth(double a, double b, double v) { double x = Math.Clamp((v - a) / (b - a), 0, 1); return x * x * (3 - 2 * x); }

    public static byte[] Render(int style, double t, Geo g, byte[] user, double br)
    {
        // Slots absent from the Geo keep the user colours unchanged.
        var img = (byte[])user.Clone();
        // fadeIn rises from 0 to 1 over the last Fade seconds (1.9→2.5 s). At 2.2 s it is 0.5, so
        // the effect is scaled by 0.5·br and the user colour by 0.5.
        double fadeIn = Smooth(Duration - Fade, Duration, t), amt = Math.Clamp(br, 0, 1), kb = (1 - fadeIn) * amt;
        for (int i = 0; i < g.Slots.Length; i++)
        {
            // Slots whose RGB triple falls outside the buffer are skipped.
            int o = g.Slots[i] * 3; if (o < 0 || o + 2 >= img.Length) continue;
            double r, gg, b;
            if (style >= 2) { (r, gg, b) = Extra(style, t, g, i); }
            else if (style == 1)
            {   // 中心绽放：光环从中心向外扩散，环后留一点彩色余光
                // The radius reaches 1.3 at t = 2.5·0.68 = 1.7 s. Since the farthest key has R =
                // 1, the ring fully leaves the keyboard.
                double R = 2 * 0.65 * (1 - Math.Pow(1 - Math.Min(1, t / (Duration * 0.68)), 2));   // 快速出去,慢慢停在 1.3 处
                double d = g.R[i] - R, ring = Math.Exp(-(d / 0.13) * (d / 0.13));    // 环形宽窄
                double ang = g.Ang[i] / (2 * Math.PI) + t * 0.35;
                var hue = ColorMath.Hsv(ang, 1, 1); var trail = d < 0 ? (0.5 + 0.4 * Math.Exp(d / 0.30)) * Smooth(0, 0.12, -d) : 0;   // 余光只给环内侧
                var hue2 = ColorMath.Hsv(ang + 0.15 - d * 0.30, 1, 1);   // 余光的颜色随离环的距离再转一点
                var spark = Math.Min(1, Math.Pow(ring, 3) * 0.55 + Math.Max(0, 1 - t / 0.35) * Math.Exp(-(g.R[i] / 0.18) * (g.R[i] / 0.18)));   // 起爆火花:瞬间闪一下再沉下去
                r = hue.R * ring + hue2.R * trail; gg = hue.G * ring + hue2.G * trail; b = hue.B * ring + hue2.B * trail;
                r += (1 - r) * spark; gg += (1 - gg) * spark; b += (1 - b) * spark;
            }
            else
            {   // 光波扫过：一道白色光锋从左往右扫一遍，身后留下彩带
                // Lower rows sit slightly later on the sweep (up to ±0.06), which tilts the wave
                // front.
                double ky = g.X[i] + (g.Y[i] - 0.5) * 0.12;
                double prog = 0.5 - 0.5 * Math.Cos(Math.PI * Math.Min(1, t / (Duration * 0.7)));   // ease：两头慢、中间快
                // At prog = 1 the front is at 1.25, past the right edge plus the tilt. Before the
                // sweep starts it sits at -0.2, off the left edge.
                double z = -0.2 + 1.45 * prog - ky;
                // The edge ahead of the front is narrower (0.045) than the one behind it (0.08).
                double line = z < 0 ? Math.Exp(-(z / 0.045) * (z / 0.045)) : Math.Exp(-(z / 0.08) * (z / 0.08));
                double bodyV = Smooth(0, 0.2, z);
                var col = ColorMath.Hsv(ky * 0.85 - t * 0.3, 1, 1);
                r = col.R * bodyV * (1 - line) + line; gg = col.G * bodyV * (1 - line) + line; b = col.B * bodyV * (1 - line) + line;
            }
            img[o] = (byte)Math.Min(255, Math.Round(Math.Min(1, r) * 255 * kb + user[o] * fadeIn));
            img[o + 1] = (byte)Math.Min(255, Math.Round(Math.Min(1, gg) * 255 * kb + user[o + 1] * fadeIn));
            img[o + 2] = (byte)Math.Min(255, Math.Round(Math.Min(1, b) * 255 * kb + user[o + 2] * fadeIn));
        }
        return img;
    }

    // ── 新样式(v1.1：每帧实时算，不是预烤动画) ────────────────────

    // 确定性散列
    static double Hash(int s) { double h = Math.Sin(s * 12.9898 + 4.1) * 43758.5453; return h - Math.Floor(h); }
    // 余弦 ease：s 曲线
    static double Ease(double v) => 0.5 - 0.5 * Math.Cos(Math.PI * Math.Clamp(v, 0, 1));

    static (double r, double g, double b) H(double h) { var c = ColorMath.Hsv(h, 1, 1); return (c.R, c.G, c.B); }
    // 在 c 里往白色混 w 成分(c + (1-c)*w)
    static (double r, double g, double b) MixW((double r, double g, double b) c, double w) { w = Math.Clamp(w, 0, 1); return (c.r + (1 - c.r) * w, c.g + (1 - c.g) * w, c.b + (1 - c.b) * w); }
    static (double r, double g, double b) Sc((double r, double g, double b) c, double k) => (c.r * k, c.g * k, c.b * k);

    static (double r, double g, double b) Extra(int style, double t, Geo g, int i)
    {
        double x = g.X[i], y = g.Y[i], rr = g.R[i];

        // 公共：t0 时刻从中心扩出去的一圈光环
        double Ring(double t0) { if (t <= t0) return 0; double d = rr - (t - t0) * 1.6; return Math.Exp(-(d / 0.11) * (d / 0.11)) * Math.Max(0, 1 - (t - t0) / 1.1); }
        switch (style)
        {
            case 2: // 星辰点亮：散落颗粒逐一亮起
                {
                    // Hash lies in [0,1), so stars light between 0 and 1.4 s. It depends only on
                    // the slot, so each star lights at the same time on every frame.
                    double at = Hash(g.Slots[i]) * 1.4;       // 每颗星的点亮时刻(交错出现)
                    if (t < at) return (0, 0, 0);
                    double dt = t - at, trail = Math.Exp(-dt / 0.12);                                    // 点亮瞬间的白闪
                    double glitter = 0.8 + 0.2 * Math.Sin(t * 9 + Hash(g.Slots[i] + 7) * 6.28);          // 闪烁
                    var col = H(x * 0.8 + y * 0.2 + t * 0.15);                                           // 色相随位置流转
                    return MixW(Sc(col, glitter * Smooth(0, 0.15, dt)), trail);
                }
            case 3: // 双翼合拢：光锋从两边向中线合拢 + 收尾脉冲
                {
                    // The front travels at most 0.55, past the centre line at half = 0.5, and
                    // arrives there by 1 s.
                    double g2 = 0.55 * Ease(t / 1.0);                        // 光锋走过的距离
                    double half = Math.Min(x, 1 - x);                       // 离边缘的距离(0=边缘,0.5=中线)
                    double tp = g2 - half;                                  // 光锋已经越过这颗键多远
                    double bright = tp < 0 ? Math.Exp(-(tp / 0.04) * (tp / 0.04)) : Math.Exp(-(tp / 0.07) * (tp / 0.07));
                    var col = H(half * 1.4 + t * 0.3); double inside = Smooth(0, 0.12, tp);       // 光锋扫过的地方亮起彩色
                    // 收尾脉冲：从中心扩出一圈
                    double pulse = 0; if (t > 0.95) { double d = rr - (t - 0.95) * 1.3; pulse = Math.Exp(-(d / 0.1) * (d / 0.1)) * Math.Max(0, 1 - (t - 0.95) / 1.1); }
                    return MixW(Sc(col, inside * (1 - bright)), bright + pulse);
                }
            case 4: // 雷达扫描
                {
                    // The sweep completes at 2.5 − 0.7 = 1.8 s. The ×1.02 makes sure keys at the
                    // very end of the circle are reached.
                    double sweep = 2 * Math.PI * Ease(t / (Duration - 0.7)) * 1.02;         // 已扫过的角度
                    // Y grows downward, so straight up is Atan2 = −π/2. Adding π/2 puts that at 0,
                    // and the result is wrapped into [0, 2π).
                    double da = g.Ang[i] + Math.PI / 2; da -= 2 * Math.PI * Math.Floor(da / (2 * Math.PI));   // 这颗键从正上方起算的角度
                    if (da > sweep) return (0, 0, 0);
                    double lag = sweep - da; double trail = Math.Exp(-(lag / 0.18) * (lag / 0.18));  // 扫描线
                    double persist = 0.75 + 0.25 * Math.Exp(-lag / 1.5);                              // 扫过后余辉
                    var col = H(da / (2 * Math.PI) + t * 0.2);
                    return MixW(Sc(col, persist), trail * 0.85);
                }
            case 5: // 水位上升：从底部涨上去
                {
                    // The level reaches 1.12 at 1.6 s. The bottom row (y = 1) is wet first, and
                    // the ripple adds ±0.05.
                    double water = 1.12 * Ease(t / (Duration - 0.9)) + 0.05 * Math.Sin(x * 13 - t * 7) - (1 - y);   // 用 ease 涨
                    if (water <= -0.06) return (0, 0, 0);
                    double body = Math.Exp(-(water / 0.05) * (water / 0.05));   // 水面一道白边
                    var col = H(0.5 + (1 - y) * 0.35 + x * 0.1 + t * 0.08);
                    return MixW(Sc(col, Smooth(-0.02, 0.08, water)), body * 0.8);
                }
            default: // 心跳脉冲：两圈光环从中心扩出，键盘随后整体亮起
                {
                    // The rings start at 0.05 s and 0.42 s. Each spreads at 1.6 per second and
                    // fades out over 1.1 s.
                    double flash = Ring(0.05) + 0.85 * Ring(0.42);
                    // This uses the Fade constant as a start time, so the glow builds from 0.6 s
                    // to 1.4 s and moves whenever Fade changes.
                    double glow = Smooth(Fade, 1.4, t) * (0.8 + 0.2 * Smooth(0, 1, 1.2 - rr));
                    var col = H(0.98 - rr * 0.14 - x * 0.04);
                    return MixW(Sc(col, Math.Min(1, glow + flash)), flash * 0.45 + Math.Max(0, 1 - t / 0.25) * Math.Exp(-(rr / 0.15) * (rr / 0.15)));
                }
        }
    }

    // 负责「什么时候放」：在固件发送那层之上判断，不入侵键盘代码。
    // 放一次跑 2.5 秒；半路设置关了 / 被 Cancel ⇒ 立刻停，把画面交给下一帧。
    public sealed class Tracker
    {
        readonly object lk = new();
        bool running;
        double start;
        int style;
        int mode;                      // 0 = 内置样式, 1 = 等 Agent 灯效出帧, 2 = 播 Agent 灯效
        AgentPick? agent;
        double waitLimit = 0.3;
        /// <summary>
        /// Far in the past, so the first trigger always passes the 10 s check.
        /// </summary>
        double lastAt = -1e9;
        bool prevUp;
        bool everUp;
        bool quiet;
        double downSince;
        /// <summary>
        /// Starts at the current count, so wakes noted before this tracker existed never trigger
        /// it.
        /// </summary>
        int wakeSeen = BootAnim.WakeState.seq;

        public bool Running { get { lock (lk) return running; } }

        // 光效切换时清掉(不然用户光效正播着,动画会把它的下一帧冲掉)
        public void Cancel() { lock (lk) running = false; }

        // 手动预览(选项页按钮),不看设备状态
        public void Preview(string id) { int sty = BootAnim.Style; lock (lk) { running = true; start = Now.Seconds; style = sty; lastAt = start; mode = 0; agent = null; } KMLog.Write(id + " 开机动画:" + BootAnim.Styles[sty] + "(原因:预览)", "[开机动画]"); Arm(id, 3.0); }   // 预览多等一会:给 3 秒

        // 恢复使用：由调用方判断时机，不看插拔状态
        public void Resumed(string id) { int sty = BootAnim.Style; double now = Now.Seconds; lock (lk) { running = true; start = now; style = sty; lastAt = now; mode = 0; agent = null; } KMLog.Write(id + " 开机动画:" + BootAnim.Styles[sty] + "(原因:恢复)", "[开机动画]"); Arm(id, 0.3); }   // 只等 0.3 秒

        // 如果挑了 Agent 灯效,先进「等出帧」这一段(mode=1),最多等 limit 秒,出不来就落回内置样式。
        void Arm(string id, double limit = 0.3)
        {
            if (BootAnim.AgentId.Length == 0) return;
            var pick = BootAnim.AgentLocked ? null : BootAnim.Agent();
            if (pick is null) { KMLog.Write(id + " 开机动画:Agent 灯效" + (BootAnim.AgentLocked ? "要 Pro" : "已删除或不可用") + ",播内置样式", "[开机动画]"); return; }
            // If Cancel ran since the play began, the Agent wait is not armed.
            lock (lk) { if (!running) return; mode = 1; agent = pick; waitLimit = limit; }
            KMLog.Write($"{id} 开机动画:Agent 灯效「{pick.Name}」(时长 {pick.Duration:0.#} 秒)", "[开机动画]");
        }

        // 等出帧时键盘先全黑
        static byte[] Dark(byte[] f, Geo g)
        {
            var img = (byte[])f.Clone();
            foreach (int s in g.Slots) { int o = s * 3; if (o >= 0 && o + 2 < img.Length) img[o] = img[o + 1] = img[o + 2] = 0; }
            return img;
        }

        static byte[] Compose(byte[] fx, byte[] user, Geo g, double br, double k)
        {
            var img = (byte[])user.Clone();
            foreach (int s in g.Slots)
            {
                int o = s * 3; if (o < 0 || o + 2 >= img.Length || o + 2 >= fx.Length) continue;
                for (int c = 0; c < 3; c++) img[o + c] = BootAgentCore.Mix(fx[o + c], user[o + c], br, k);
            }
            return img;
        }

        // 下一次上线不算插上
        public void Quiet() { lock (lk) { quiet = true; prevUp = false; downSince = 0; } }

        // 把动画叠到这一帧上;没在放就原样返回
        public byte[] Mix(byte[] f, Geo geo, double br, Func<JsonObject, double, double, byte[]>? agentFrame = null)
        {
            bool run; double t0, limit; int sty, md; AgentPick? pick;
            // Values are copied under the lock so that rendering happens outside it.
            lock (lk) { run = running; t0 = start; sty = style; md = mode; pick = agent; limit = waitLimit; }
            if (!run) return f;
            if (!BootAnim.Enabled) { lock (lk) running = false; return f; }
            double el = Now.Seconds - t0;
            // Without a frame callback, or without a pick, the built-in style is used.
            if (md != 0 && (pick is null || agentFrame is null)) md = 0;

            if (md == 1)
            {
                byte[]? probe = null;
                // Probes at t=0 with progress 0. A throw counts as no frame.
                try { probe = agentFrame!(pick!.Fx, 0, 0); } catch { }
                // A non-script effect is ready as soon as the probe returns a frame.
                int st = !pick!.Script ? 1 : AgentScripts.StateHere(pick.Fx);
                var step = BootAgentCore.Decide(st > 0 && probe != null, st < 0 || probe == null, el, limit);
                if (step == BootAgentCore.Step.Wait) return Dark(f, geo);
                double now = Now.Seconds;
                lock (lk)
                {
                    // A changed start means Preview, Resumed or AfterSend restarted the animation
                    // after the snapshot was taken. That newer run owns the state, so this frame
                    // leaves it untouched.
                    if (!running || start != t0) return f;
                    // Resetting the clock gives the Agent effect, or the fallback built-in style,
                    // its full length counted from now rather than from the trigger.
                    start = now;
                    md = mode = step == BootAgentCore.Step.Agent ? 2 : 0;
                }
                KMLog.Write(md == 2 ? $"开机动画:Agent 灯效「{pick.Name}」{el * 1000:0} ms 出帧,开始播"
                                    : $"开机动画:Agent 灯效「{pick.Name}」{el * 1000:0} ms 没{(st < 0 ? "跑通(出错)" : "准备好")},改播内置样式 {BootAnim.Styles[sty]}", "[开机动画]");
                t0 = now; el = 0;
            }

            if (md == 2)
            {
                if (el >= pick!.Duration) { lock (lk) running = false; return f; }
                byte[]? frame = null;
                try { frame = agentFrame!(pick.Fx, el, BootAgentCore.Progress(el, pick.Duration)); } catch { }
                // A negative script state means the script failed. The code then falls back to the
                // built-in style, which restarts from time 0.
                if (frame != null && (!pick.Script || AgentScripts.StateHere(pick.Fx) >= 0))
                    return Compose(frame, f, geo, br, BootAgentCore.FadeK(el, pick.Duration, Fade));
                double now = Now.Seconds;
                lock (lk)
                {
                    if (!running || start != t0) return f;
                    start = now; mode = 0;
                }
                KMLog.Write($"开机动画:Agent 灯效「{pick.Name}」播到 {el:0.0} 秒出错 / 超时,改播内置样式 {BootAnim.Styles[sty]}", "[开机动画]");
                el = 0;
            }

            if (el >= Duration) { lock (lk) running = false; return f; }
            // A negative elapsed time is drawn as time 0.
            return BootAnim.Render(sty, Math.Max(0, el), geo, f, br);
        }

        // 每次发送后由发送线程调用:up = 设备在线。判断这次上线算不算插上 / 启动 / 唤醒。
        public void AfterSend(bool up, string id)
        {
            double now = Now.Seconds;
            Reason? why = null;
            int sty = 0;
            lock (lk)
            {
                // Any down report clears quiet. Quiet() therefore only suppresses an up that
                // arrives with no down in between. downSince keeps the first moment of a
                // continuous outage.
                if (!up) { if (downSince == 0) downSince = now; quiet = false; prevUp = false; return; }
                var (seq, at) = BootAnim.WakeState;
                // Each NoteWake is counted once, through its sequence number. It only becomes Wake
                // if the device comes up within 30 s of it.
                if (seq != wakeSeen) { wakeSeen = seq; if (now - at < 30) why = Reason.Wake; }
                // Only a down→up edge qualifies. Launch needs the first up ever, within 60 s of
                // start. Plug needs an outage of at least 1 s and no wake in the last 30 s.
                if (why is null && !prevUp && !quiet)
                {
                    if (!everUp && now - LaunchAt < 60) why = Reason.Launch;
                    else if (downSince > 0 && now - downSince >= 1 && now - at >= 30) why = Reason.Plug;
                }
                // State advances even when the reason is disallowed or throttled, so the same edge
                // is never replayed later.
                everUp = true; prevUp = true; quiet = false; downSince = 0;
                // lastAt is also set by Preview and Resumed, so those block an automatic play for
                // 10 s too.
                if (why is null || !BootAnim.Allowed(why.Value) || now - lastAt < 10) return;   // 10 秒内不重复放
                sty = BootAnim.Style;
                running = true; start = now; style = sty; lastAt = now; mode = 0; agent = null;
            }
            KMLog.Write($"{id} 开机动画:{BootAnim.Styles[sty]}(原因:{BootAnim.Name(why.Value)})", "[开机动画]");
            Arm(id, 0.3);
        }
    }
}
