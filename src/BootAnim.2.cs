/*
 * Plays a one-off startup light effect lasting Duration seconds on top of the steady colour stream
 * whenever a link comes up after a launch, wake or replug. Geo turns key rectangles into
 * normalised positions, distances and angles, so the effects never name a key index. Each link's
 * Tracker has AfterSend called after every send, and that call decides when to start an animation.
 * Mix then hands each outgoing frame to Render, which draws one of seven styles and crossfades
 * back to the steady colours over the last 0.6 seconds. The wake counter is static and shared by
 * all trackers under lk.
 */
namespace DeviceBattery;

/// <summary>
/// 开机动画:上线推流时播一段一次性效果(2.5 秒)再接稳态颜色。
/// 特效是叠在稳态颜色流上的后处理,最后 0.6 秒渐回稳态。
///
/// 统一坐标:每颗灯归一化到按键布局的外接盒(x,y ∈ 0~1,中心 0.5,算距离时 x 先乘长宽比),
/// 特效不写死 index。t 是本轮动画内经过的秒数,值域 0~Duration。
/// </summary>
internal static class BootAnim
{
    /// <summary>
    /// Seconds since start; Mix stops the run once t reaches this, and Render's crossfade ends
    /// exactly here.
    /// </summary>
    public const double Duration = 2.5;
    public const double Fade     = 0.6;   // 默认特效主体渐亮的起点
    public const bool   Visible  = false;

    /// <summary>
    /// Written by NoteWake and read by every Tracker through WakeState, always under lk.
    /// </summary>
    static int   wakeSeq;
    static double wakeAt;
    static readonly object lk = new();

    public static bool Enabled
    {
        get => false;
        // Persists the choice under lights.bootAnim and logs the new state.
        set { Settings.Set("lights.bootAnim", value); KMLog.Write("开机动画 → " + (value ? "开" : "关"), "[开机动画]"); }
    }
    public static int Style
    {
        // A stored value outside the style list is clamped, so 99 becomes 6 and -1 becomes 0.
        get => Math.Clamp(Settings.Int("lights.bootAnimStyle", 0), 0, Styles.Length - 1);
        set => Settings.Set("lights.bootAnimStyle", value);
    }
    public static bool OnPlug
    {
        get => Settings.Bool("lights.bootAnimOnPlug", true);
        set => Settings.Set("lights.bootAnimOnPlug", value);
    }
    public static bool OnLaunch
    {
        get => Settings.Bool("lights.bootAnimOnLaunch", true);
        set => Settings.Set("lights.bootAnimOnLaunch", value);
    }
    public static bool OnWake
    {
        get => Settings.Bool("lights.bootAnimOnWake", true);
        set => Settings.Set("lights.bootAnimOnWake", value);
    }
    static string Name(Reason r) => r == Reason.Plug ? "插上" : r == Reason.Launch ? "启动" : "唤醒";
    /// <summary>
    /// Needs both the master switch and the switch for the specific reason.
    /// </summary>
    static bool Allowed(Reason r) =>
        Enabled && (r == Reason.Plug ? OnPlug : r == Reason.Launch ? OnLaunch : OnWake);

    // 系统唤醒时调用:记一次序号和时间
    public static void NoteWake() { lock (lk) { wakeSeq++; wakeAt = Now.Seconds; } }
    /// <summary>
    /// Age carries the wake timestamp rather than an age, so callers compute now - Age to get
    /// seconds since the wake.
    /// </summary>
    static (int Seq, double Age) WakeState { get { lock (lk) return (wakeSeq, wakeAt); } }

    // 按键布局几何:按外接盒归一化的中心、距离和角度
    public sealed class Geo
    {
        public readonly int[]    Slots;        // 发送槽位
        public readonly double[] X, Y;         // 归一化中心
        public readonly double[] R, Ang;       // 到中心的距离(归一化到 0~1) / 角度(-π~π)
        /// <summary>
        /// Builds parallel arrays indexed like keys. For a layout 300 wide and 100 tall, ratio is
        /// 3, so a key centred at the right edge gets ax = 1.5 and ay = 0 before R is rescaled.
        /// </summary>
        public Geo(KeySlot[] keys)
        {
            int n = keys.Length;
            (Slots, X, Y, R, Ang) = (new int[n], new double[n], new double[n], new double[n], new double[n]);
            // An empty layout leaves all arrays empty, and Render then draws nothing.
            if (n == 0) return;
            float l = keys.Min(k => k.Rect.Left), t = keys.Min(k => k.Rect.Top);
            float rt = keys.Max(k => k.Rect.Right), b = keys.Max(k => k.Rect.Bottom);
            // The floor of 1 keeps a zero-width or zero-height layout from dividing by zero.
            double w = Math.Max(1, rt - l), h = Math.Max(1, b - t);
            double ratio = w / h;
            // The tiny floor stops a single-key layout, whose only R is 0, from dividing by zero.
            double rmax = 0.001;
            for (int i = 0; i < n; i++)
            {
                var k = keys[i];
                double nx = (k.Rect.Left + k.Rect.Width / 2 - l) / w;
                double ny = (k.Rect.Top + k.Rect.Height / 2 - t) / h;
                double ax = (nx - 0.5) * ratio, ay = ny - 0.5;
                Slots[i] = k.Slot; X[i] = nx; Y[i] = ny;
                R[i] = Math.Sqrt(ax * ax + ay * ay); Ang[i] = Math.Atan2(ay, ax);
                if (R[i] > rmax) rmax = R[i];
            }
            // After this pass the farthest key has R = 1 and all others fall between 0 and 1.
            for (int i = 0; i < n; i++) R[i] /= rmax;
        }
    }

    // 每条链路一个:判断何时开播,并把动画叠到要发的帧上(不改传入的原帧)
    public sealed class Tracker
    {
        readonly object lk = new();
        /// <summary>
        /// Starts far in the past so the first trigger passes the 10-second spacing check.
        /// </summary>
        double lastAt = -1e9;
        /// <summary>
        /// Seeded with the current wake count, so wakes noted before this tracker existed do not
        /// trigger it.
        /// </summary>
        int wakeSeen = WakeState.Seq;
        bool running;
        double start;
        int style;
        bool prevUp, everUp, quiet;
        /// <summary>
        /// A value of 0 means the link is not down; otherwise it holds the time of the first down
        /// report.
        /// </summary>
        double downSince;

        public bool Running { get { lock (lk) return running; } }
        public void Cancel() { lock (lk) running = false; }

        // 预览按钮使用的特效
        public void Preview(string id)
        {
            int s = Style;
            // Skips Allowed and the 10-second gap, but setting lastAt still makes any automatic
            // trigger wait 10 seconds.
            lock (lk) { running = true; start = Now.Seconds; style = s; lastAt = start; }
            KMLog.Write(id + " 开机动画:" + Styles[s] + "(原因:预览)", "[开机动画]");
        }
        // 关灯效/切源前调用:下一次恢复推流不当成插上重新播放
        public void Quiet() { lock (lk) { quiet = true; prevUp = false; downSince = 0; } }

        /// <summary>
        /// Returns the caller's frame unchanged whenever no animation applies. Otherwise it returns
        /// a new buffer from Render.
        /// </summary>
        public byte[] Mix(byte[] f, Geo geo, double br)
        {
            bool on; double start; int st;
            // Copies the state under the lock, then renders outside it, so AfterSend is not
            // blocked during drawing.
            lock (lk) { on = running; start = this.start; st = style; }
            if (!on) return f;
            if (!Enabled) { lock (lk) running = false; return f; }
            double t = Now.Seconds - start;
            if (t >= Duration) { lock (lk) running = false; return f; }
            // Clamping to 0 covers a clock reading that lands before start.
            return Render(st, Math.Max(0, t), geo, f, br);
        }

        // 每次发送后调用:依次判断唤醒、启动、插上;两次动画至少隔 10 秒
        public void AfterSend(bool up, string id)
        {
            double now = Now.Seconds;
            Reason? why = null;
            int st = 0;
            lock (lk)
            {
                // Only the first down report sets downSince, so the outage length is measured from
                // the moment the link first went down.
                if (!up) { if (downSince == 0) downSince = now; quiet = false; prevUp = false; return; }
                var w = WakeState;
                // A wake counts only if it is under 30 seconds old; stale wakes are marked as seen
                // and ignored.
                if (w.Seq != wakeSeen) { wakeSeen = w.Seq; if (now - w.Age < 30) why = Reason.Wake; }
                if (why == null && !prevUp && !quiet)
                {
                    // Launch applies to the first up within 60 seconds of process start. Plug
                    // needs an outage of at least 1 second that does not fall within 30 seconds of
                    // a wake. For example, down at 100 s and up at 101.5 s gives Plug.
                    if (!everUp && now - LaunchAt < 60) why = Reason.Launch;
                    else if (downSince > 0 && now - downSince >= 1 && now - w.Age >= 30) why = Reason.Plug;
                }
                // Link state is updated even when no animation will start, so a blocked trigger is
                // not retried on the next send.
                everUp = true; prevUp = true; quiet = false; downSince = 0;
                // A reason can still be dropped by its switch or by the 10-second minimum since
                // the last start.
                if (why == null || !Allowed(why.Value) || now - lastAt < 10) return;
                st = Style;
                running = true; start = now; style = st; lastAt = now;
            }
            KMLog.Write($"{id} 开机动画:{Styles[st]}(原因:{Name(why.Value)})", "[开机动画]");
        }
    }

    public enum Reason { Plug, Launch, Wake }
    public static readonly string[] Styles = { "光波扫过", "中心绽放", "星辰点亮", "双翼合拢", "雷达扫描", "水位上升", "心跳脉冲" };
    /// <summary>
    /// Static initialisation reads the clock once, giving the process start time that the Launch
    /// check uses.
    /// </summary>
    public static readonly double LaunchAt = Now.Seconds;   // 本进程起点,静态构造里读一次

    // 各特效算出 0~1 的三通道分量,乘亮度后与稳态颜色按 smoothstep(1.9~2.5 秒)交叉渐变
    static double Smooth(double a, double b, double v) { double x = Math.Clamp((v - a) / (b - a), 0, 1); return x * x * (3 - 2 * x); }
    /// <summary>
    /// Works on a copy of user. The result per channel is effect × 255 × (1 − wild) × brightness +
    /// user × wild. At t = 2.2, wild is 0.5, so an effect value of 1 at full brightness gives 127.5
    /// plus half the user byte. Before 1.9 seconds the user colour does not contribute at all.
    /// </summary>
    public static byte[] Render(int style, double t, Geo g, byte[] user, double br)
    {
        var f = (byte[])user.Clone();
        double wild = Smooth(1.9, Duration, t), vis = Math.Clamp(br, 0, 1);
        double k = (1 - wild) * vis;
        for (int q = 0; q < g.Slots.Length; q++)
        {
            int p = g.Slots[q] * 3;
            // Each slot's RGB starts at byte slot × 3; slots whose triple would fall outside the
            // frame are skipped.
            if (p < 0 || p + 2 >= f.Length) continue;
            double r, gb, bl;
            // Styles 2 and up go to Extra, and any value above 5 falls into its default case.
            if (style >= 2) { (r, gb, bl) = Extra(style, t, g, q); }
            else if (style == 1)
            {
                // 中心绽放:环形波前从中心向外扩,内侧带一圈偏色,开头中心一闪白
                double R = 1.3 * (1 - Math.Pow(1 - Math.Min(1, t / 1.7), 2)); double dr = g.R[q] - R;
                // The ring radius eases out to 1.3 by t = 1.7; for example, t = 0.85 gives 0.975.
                // back is a Gaussian band of width 0.13 around the ring, and the hue turns with
                // angle and time.
                double back = Math.Exp(-(dr / 0.13) * (dr / 0.13)); double hue = g.Ang[q] / (2 * Math.PI) + t * 0.35;
                var A = ColorMath.Hsv(hue, 1, 1);
                // Only keys inside the ring (dr < 0) get the trailing second colour.
                double ch = dr < 0 ? (0.5 + 0.4 * Math.Exp(dr / 0.3)) * Smooth(0, 0.12, -dr) : 0;
                var Bc = ColorMath.Hsv(hue + 0.15 - dr * 0.3, 1, 1);
                // White amount: the cubed ring band plus a centre flash that fades out over the
                // first 0.35 seconds.
                double a = Math.Min(1, Math.Pow(back, 3) * 0.55 + Math.Max(0, 1 - t / 0.35) * Math.Exp(-(g.R[q] / 0.18) * (g.R[q] / 0.18)));
                r = A.R * back + Bc.R * ch; gb = A.G * back + Bc.G * ch; bl = A.B * back + Bc.B * ch;
                // Pushes each channel toward 1 by a, which whitens the colour without changing its
                // hue.
                r += (1 - r) * a; gb += (1 - gb) * a; bl += (1 - bl) * a;
            }
            else
            {
                // 光波扫过:白色波前从左向右扫,身后留下沿 X 渐变的色相
                double x = g.X[q] + (g.Y[q] - 0.5) * 0.12; double e = 0.5 - 0.5 * Math.Cos(Math.PI * Math.Min(1, t / 1.75));
                // The front runs from -0.2 to 1.25, so it starts before and ends past every key,
                // slant included.
                double front = -0.2 + 1.45 * e - x;
                // The band is sharper (0.045) on the side the front has not reached yet and softer
                // (0.08) behind it.
                double wave = front < 0 ? Math.Exp(-(front / 0.045) * (front / 0.045)) : Math.Exp(-(front / 0.08) * (front / 0.08));
                double ahead = Smooth(0, 0.2, front);
                var Cc = ColorMath.Hsv(x * 0.85 - t * 0.3, 1, 1);
                r = Cc.R * ahead * (1 - wave) + wave; gb = Cc.G * ahead * (1 - wave) + wave; bl = Cc.B * ahead * (1 - wave) + wave;
            }
            // Each channel is capped at 1 before scaling, and the sum is capped at 255 before the
            // byte cast.
            f[p]     = (byte)Math.Min(255, Math.Round(Math.Min(1, r )  * 255 * k + user[p]     * wild));
            f[p + 1] = (byte)Math.Min(255, Math.Round(Math.Min(1, gb)  * 255 * k + user[p + 1] * wild));
            f[p + 2] = (byte)Math.Min(255, Math.Round(Math.Min(1, bl)  * 255 * k + user[p + 2] * wild));
        }
        return f;
    }

    /// <summary>
    /// Returns the fractional part, so the result is in [0, 1) and depends only on s.
    /// </summary>
    static double Hash(int s) { double v = Math.Sin(s * 12.9898 + 4.1) * 43758.5453; return v - Math.Floor(v); }
    /// <summary>
    /// Cosine ease that maps any input to 0–1, clamping outside [0, 1].
    /// </summary>
    static double Ease(double v) => 0.5 - 0.5 * Math.Cos(Math.PI * Math.Clamp(v, 0, 1));
    static (double, double, double) H(double h) { var c = ColorMath.Hsv(h, 1, 1); return (c.R, c.G, c.B); }
    /// <summary>
    /// Moves each channel toward white by w, with w clamped to 0–1.
    /// </summary>
    static (double, double, double) MixW((double, double, double) c, double w) { w = Math.Clamp(w, 0, 1); return (c.Item1 + (1 - c.Item1) * w, c.Item2 + (1 - c.Item2) * w, c.Item3 + (1 - c.Item3) * w); }
    static (double, double, double) Sc((double, double, double) c, double k) => (c.Item1 * k, c.Item2 * k, c.Item3 * k);

    static (double, double, double) Extra(int style, double t, Geo g, int i)
    {
        double x = g.X[i], y = g.Y[i], rr = g.R[i];
        // A white ring that starts at t0, grows 1.6 units per second and fades out linearly over
        // 1.1 seconds.
        double Ring(double t0) { if (t <= t0) return 0; double rv = rr - (t - t0) * 1.6; return Math.Exp(-(rv / 0.11) * (rv / 0.11)) * Math.Max(0, 1 - (t - t0) / 1.1); }
        switch (style)
        {
            case 2: // 星辰点亮:每颗按伪随机延迟亮起,先闪白再带微闪
                // Each key waits up to 1.4 seconds, a delay fixed by its slot. It flashes white
                // with a 0.12-second decay while its colour ramps in over 0.15 seconds.
                double de = Hash(g.Slots[i]) * 1.4; if (t < de) return (0, 0, 0);
                double lt = t - de; double a = Math.Exp(-lt / 0.12);
                double tw = 0.8 + 0.2 * Math.Sin(t * 9 + Hash(g.Slots[i] + 7) * 6.28);
                return MixW(Sc(H(x * 0.8 + y * 0.2 + t * 0.15), tw * Smooth(0, 0.15, lt)), a);
            case 3: // 双翼合拢:从两侧向中线推进,合拢后从中心放出一圈白环
                double reach = 0.55 * Ease(t / 1.0);
                // edge is at most 0.5, so reach, which stops at 0.55, carries both fronts past the
                // centre line.
                double edge = Math.Min(x, 1 - x); double rel = reach - edge;
                double front = rel < 0 ? Math.Exp(-(rel / 0.04) * (rel / 0.04)) : Math.Exp(-(rel / 0.07) * (rel / 0.07));
                var trail = Sc(H(edge * 1.4 + t * 0.3), Smooth(0, 0.12, rel) * (1 - front));
                // The closing ring starts at 0.95 seconds and grows 1.3 units per second.
                double ring = 0; if (t > 0.95) { double rv = rr - (t - 0.95) * 1.3; ring = Math.Exp(-(rv / 0.1) * (rv / 0.1)) * Math.Max(0, 1 - (t - 0.95) / 1.1); }
                return MixW(trail, front + ring);
            case 4: // 雷达扫描:从正上方顺时针扫一圈,扫过处按角度上色,扫描线偏白
                // The 1.02 factor takes the sweep slightly past a full turn by 1.8 seconds, so
                // keys at the very end of the turn are reached.
                double sweep = 2 * Math.PI * Ease(t / 1.8) * 1.02;
                // Adding π/2 puts the top of the layout at 0 because y grows downward; the angle
                // is then wrapped into [0, 2π).
                double ang = g.Ang[i] + Math.PI / 2; ang -= 2 * Math.PI * Math.Floor(ang / (2 * Math.PI));
                if (ang > sweep) return (0, 0, 0);
                double other = sweep - ang; double fr = Math.Exp(-(other / 0.18) * (other / 0.18));
                double trail0 = 0.75 + 0.25 * Math.Exp(-other / 1.5);
                return MixW(Sc(H(ang / (2 * Math.PI) + t * 0.2), trail0), fr * 0.85);
            case 5: // 水位上升:带浅正弦波的液面从下往上涨,液面一线偏白
                // lvl > 0 means the key is under the surface. The surface rises to 1.12 over 1.6
                // seconds and wobbles by ±0.05.
                double lvl = 1.12 * Ease(t / 1.6) + 0.05 * Math.Sin(x * 13 - t * 7) - (1 - y);
                if (lvl <= -0.06) return (0, 0, 0);
                double held = Math.Exp(-(lvl / 0.05) * (lvl / 0.05));
                return MixW(Sc(H(0.5 + (1 - y) * 0.35 + x * 0.1 + t * 0.08), Smooth(-0.02, 0.08, lvl)), held * 0.8);
            default: // 心跳脉冲:中心两次白环外扩,底色渐亮
                double wb = Ring(0.05) + 0.85 * Ring(0.42);
                // Base colour fades in from Fade (0.6 s) to 1.4 s and is slightly brighter near
                // the centre.
                double glow = Smooth(Fade, 1.4, t) * (0.8 + 0.2 * Smooth(0, 1, 1.2 - rr));
                return MixW(Sc(H(0.98 - rr * 0.14 - x * 0.04), Math.Min(1, glow + wb)), wb * 0.45 + Math.Max(0, 1 - t / 0.25) * Math.Exp(-(rr / 0.15) * (rr / 0.15)));
        }
    }
}
