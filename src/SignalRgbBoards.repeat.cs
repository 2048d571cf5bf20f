using System.Text.Json.Nodes;
namespace DeviceBattery;


/// <summary>SignalRGB 协议的逐键灯通道:37 开自定义模式,36 发一段灯色,38 退出。</summary>
internal sealed class SignalRgbLink : IFrameLink
{
    private readonly Func<HidSharp.HidDevice> find;
    private readonly KeySlot[] keys;
    private readonly int ledCount;
    private readonly string tag;   // 日志与设置键用
    private bool loggedCap;        // 总功率上限的日志,只记一次
    private HidSharp.HidStream stream;
    private bool active, logged;
    private byte[] prev;
    private readonly bool strict;                  // strict:固件必须自报 1.0 才发,原厂固件不发
    private readonly Func<HidSharp.HidDevice, bool> slow;  // 连上了是不是走很慢的通道(2.4G 接收器)
    private bool isSlow;
    private readonly bool side;                    // side:侧边灯按附近按键取色(侧边灯不在键图上)
    private readonly int StripStart;               // 侧边灯第一个槽位
    private readonly int stripGroups;              // 键区横向分几段,决定每颗侧边灯取色的宽度
    private readonly double[] stripX;              // 侧边灯每颗的 X (0-1)
    private int[][] stripSrc;                      // 桶化结果: 每颗侧边灯 -> 它 X 范围内的主槽
    private readonly (int Led, int Slot)[] follow; // 不在键图上的灯跟着某个键槽的颜色
    private readonly Action<bool> onCheck;         // strict 时固件检查的结果
    private int[][] StripSrc()
    {
        // Built once and cached. keys, stripX and stripGroups are readonly, so the cache stays
        // valid.
        if (stripSrc != null) return stripSrc;
        int n = ledCount - StripStart;
        if (n <= 0 || keys.Length == 0) return stripSrc = Array.Empty<int[]>();
        var xs = keys.Select(k => (k.Slot, x: k.Rect.X + k.Rect.Width / 2f)).ToArray();
        // w is the bucket width. For example, centres spanning 0 to 1050 with 21 groups give w =
        // 50, so each strip LED averages keys within ±25 of its X.
        float lo = xs.Min(t => t.x), hi = xs.Max(t => t.x), w = Math.Max(1f, (hi - lo) / Math.Max(1, stripGroups));
        return stripSrc = Enumerable.Range(0, n).Select(j =>
        {
            // Without stripX, LEDs spread evenly from lo to hi. With n = 1, t is 0.
            float t = stripX != null && j < stripX.Length ? (float)stripX[j] : (float)j / Math.Max(1, n - 1);
            var x = lo + (hi - lo) * t;
            var src = xs.Where(p => Math.Abs(p.x - x) <= w / 2).Select(p => p.Slot).ToArray();
            // This fallback keeps every bucket non-empty, so the averaging below never divides by
            // zero.
            return src.Length == 0 ? new[] { xs.OrderBy(p => Math.Abs(p.x - x)).First().Slot } : src;  // 两侧没有按键的灯,用最近的那颗
        }).ToArray();
    }
    // 补帧线程和 Send 共用这把锁,不会串帧。
    private readonly object io = new();
    private DateTime lastTry = DateTime.MinValue;
    private DateTime lastFull = DateTime.MinValue;
    private DateTime rejectedAt = DateTime.MinValue;
    private DateTime lastFrame = DateTime.MinValue;            // 2.4G 限速用:上一帧发出的时刻

    public SignalRgbLink(Func<HidSharp.HidDevice> find, KeySlot[] keys, int ledCount, string tag, bool strict = false,
        Func<HidSharp.HidDevice, bool> slow = null, bool side = false, int stripStart = 115, int stripGroups = 21,
        double[] stripX = null, (int Led, int Slot)[] follow = null, Action<bool> onCheck = null)
    {
        this.find = find; this.keys = keys; this.ledCount = ledCount; this.tag = tag;
        this.strict = strict; this.slow = slow; this.side = side;
        StripStart = stripStart; this.stripGroups = stripGroups; this.stripX = stripX;
        // Drops follow entries with an out-of-range LED or a negative slot. The slot's upper bound
        // is checked when copying.
        this.follow = (follow ?? Array.Empty<(int, int)>())
            .Where(f => f.Led >= 0 && f.Led < ledCount && f.Slot >= 0).ToArray();
        this.onCheck = onCheck;
    }

    public bool Connected => stream != null;
    private static byte[] Report(params byte[] p)            // 报文前面补一个 Report ID 0
    {
        // Byte 0 is report ID 0. Payloads over 32 bytes are truncated.
        var b = new byte[33]; Array.Copy(p, 0, b, 1, Math.Min(32, p.Length)); return b;
    }
    /// <summary>连上了;第一次连上记一行固件协议版本(排查"昨天亮今天不亮"用)。</summary>
    private bool EnsureOpen()
    {
        if (stream != null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;     // 一秒最多试一次
        if ((DateTime.UtcNow - rejectedAt).TotalSeconds < 30) return false; // 认出原厂固件后 30 秒内不再试
        lastTry = DateTime.UtcNow;
        try { stream = find()?.Open(); } catch { stream = null; }
        if (stream == null) return false;
        // A new connection resets active and prev, so the next Render re-sends 37 and a full
        // frame.
        stream.WriteTimeout = 200; stream.ReadTimeout = 250; active = false; prev = null;
        isSlow = slow != null && slow(stream.Device);
        if (isSlow) Log("走 2.4G 接收器:每秒最多 10 帧");
        // The strict check runs before the version log. On rejection the link drops and backs off
        // for 30 seconds.
        if (strict && !IsOurs()) { Log("不是 Peldera 的 SignalRGB 固件(原厂固件),不发颜色"); rejectedAt = DateTime.UtcNow; Drop(); onCheck?.Invoke(false); return false; }
        if (strict) onCheck?.Invoke(true);
        if (!logged)
        {
            logged = true;
            try
            {
                stream.Write(Report(34));
                var b = new byte[33];
                int n = stream.Read(b);
                Log(n >= 5 && b[1] == 34 ? $"SignalRGB 协议 {b[2]}.{b[3]}.{b[4]}" : "键盘没有回应 SignalRGB 版本查询,固件可能不支持实时灯效");
            }
            catch { Log("键盘没有回应 SignalRGB 版本查询,固件可能不支持实时灯效"); }
        }
        stream.ReadTimeout = 1;
        return true;
    }
    private void Drop() { try { stream?.Dispose(); } catch { } stream = null; active = false; }
    /// <summary>发一条查询,等 cmd 开头的回报 (最多 250ms)。</summary>
    private byte[] Ask(byte cmd)
    {
        stream.Write(Report(cmd));
        var end = DateTime.UtcNow.AddMilliseconds(250);
        var b = new byte[Math.Max(33, stream.Device.GetMaxInputReportLength())];
        while (DateTime.UtcNow < end)
        {
            stream.ReadTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
            int n; try { n = stream.Read(b); } catch (TimeoutException) { break; }
            // A read of 33 or more bytes carries a leading report ID, which is skipped. The result
            // starts with cmd, so ver[1..3] hold the version digits.
            int off = n >= 33 ? 1 : 0;                                      // 先导 Report ID
            // Replies to other commands are ignored until the 250 ms deadline.
            if (n - off >= 2 && b[off] == cmd) return b.Skip(off).Take(32).ToArray();
        }
        return null;
    }
    /// <summary>这把键盘是不是装了 Peldera 的 SignalRGB 固件:要固件自报 1.0(34 01 00)
    /// 且灯数一致。原厂固件不认这些命令,查询没人回应 → 不认。</summary>
    private bool IsOurs()
    {
        try
        {
            var ver = Ask(34);
            if (ver == null || ver[1] != 1 || ver[2] != 0) return false;   // 没回应 / 不是自报 1.0
            var info = Ask(39);                                            // 固件报的灯数要和键图一致
            Log($"SignalRGB 协议 {ver[1]}.{ver[2]}.{ver[3]},固件报告灯数 {(info == null ? "?" : info[1].ToString())}");
            // info[1] is a single byte, so it only matches when ledCount fits in one byte.
            return info != null && info[1] == ledCount;
        }
        catch { return false; }
    }
    private void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }
    // lastRgb = 最后一次上传的逐键色(补帧线程重发用);lastSendAt = 最后一次发出去的时刻。
    private byte[] lastRgb;
    private DateTime lastSendAt = DateTime.MinValue;

    /// <summary>侧边灯的渲染状态。设了就起一个后台线程:动画模式下没有新帧时也每 30ms 左右补一帧,
    /// 键盘不敲的时候气氛灯也能动。</summary>
    public HiveStripRender Strips { get => strips; set
        {
            strips = value;                                          // 必须在线程启动前赋值:后台线程读它
            if (value == null) return;
            // The loop never ends. IsBackground lets the process exit anyway.
            new Thread(() => { while (true)
            {
                Thread.Sleep(30);
                lock (io)
                {
                    var s = strips;
                    // Resends only in animated mode while custom mode is on. The 45 ms gap avoids
                    // doubling up with fresh frames.
                    if (s == null || !s.Animated || !active || stream == null || lastRgb == null
                        || (DateTime.UtcNow - lastSendAt).TotalMilliseconds < 45) continue;   // 45ms 内刚发过就空这一拍
                    lastSendAt = DateTime.UtcNow;
                    Render(lastRgb);
                }
            } }) { IsBackground = true, Name = tag + " 底灯补帧" }.Start();
        } }
    private HiveStripRender strips;
    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            // This keeps the caller's array, not a copy, so later changes to it show up in
            // resends.
            if (Strips != null) { lastRgb = rgb; lastSendAt = DateTime.UtcNow; }     // 记下最后一帧,补帧线程用
            return Render(rgb);
        }
    }
    private bool Render(byte[] rgb)
    {
        try
        {
            if (!active) { stream.Write(Report(37)); active = true; }    // 开自定义灯效模式
            if (isSlow)                                           // 2.4G 接收器:限到每秒最多 10 帧
            {
                // Frames skipped inside 100 ms still report success.
                if ((DateTime.UtcNow - lastFrame).TotalMilliseconds < 100) return true;
                lastFrame = DateTime.UtcNow;
            }
            // By default it sends up to the highest mapped slot. The side strip is added only on
            // the fast link.
            int n = Math.Min(ledCount, keys.Max(k => k.Slot) + 1);
            if (side && !isSlow) n = ledCount;                  // side:侧边灯也一起发
            if (follow.Length > 0) n = Math.Max(n, Math.Min(ledCount, follow.Max(f => f.Led) + 1));
            var pix = new byte[n * 3];
            int cnt = 0;
            foreach (var k in keys)
                if ((k.Slot + 1) * 3 <= rgb.Length && (k.Slot + 1) * 3 <= pix.Length)
                {
                    Array.Copy(rgb, k.Slot * 3, pix, k.Slot * 3, 3);
                    cnt++;
                }
            foreach (var f in follow)                            // 跟随灯取它所跟键槽的颜色
                if ((f.Slot + 1) * 3 <= rgb.Length && (f.Led + 1) * 3 <= pix.Length)
                    Array.Copy(rgb, f.Slot * 3, pix, f.Led * 3, 3);
            // Order matters: follow colours are copied first, then the strip render, then averaged
            // side colours overwrite the strip positions.
            strips?.Apply(pix, Now.Seconds);                     // 侧边灯色 (不是键)
            if (side && !isSlow && cnt > 0)
            {
                var src = StripSrc();
                for (int j = 0; j < src.Length && (StripStart + j + 1) * 3 <= pix.Length; j++)
                    if (src[j].Length > 0)
                    {
                        int sr = 0, sg = 0, sb = 0;
                        foreach (var s in src[j])                // 这颗侧边灯 X 范围内的所有键取平均
                            if ((s + 1) * 3 <= rgb.Length)
                            { sr += rgb[s * 3]; sg += rgb[s * 3 + 1]; sb += rgb[s * 3 + 2]; }
                        // It divides by the full bucket size, so out-of-range source slots count
                        // as black.
                        int o = (StripStart + j) * 3; pix[o] = (byte)(sr / src[j].Length); pix[o + 1] = (byte)(sg / src[j].Length); pix[o + 2] = (byte)(sb / src[j].Length);
                    }
                StripBright.Apply(pix, StripStart, n, "lights." + tag + ".");   // 侧边灯亮度按设置调
            }
            // 总功率上限:整帧亮度总和超过 cap × 255×3 × 灯数就等比例压暗 — 亮度下降,颜色不变。
            if (tag == "nut108")
            {
                double cap = Settings.Double("lights.nut108.powerCap", 0.35);
                long lum = 0; foreach (var b in pix) lum += b;
                // For example, with cap 0.35 and n = 230, limit = 0.35 × 765 × 230 = 61582.5. An
                // all-white frame (175950) scales by 0.35, so each 255 becomes 89.
                double limit = cap * 255.0 * 3 * n;              // 侧边灯也算进来
                // A cap of 1 or more turns the limit off.
                if (cap < 1 && lum > limit)
                {
                    double scale = limit / lum;
                    // The cast truncates, so the scaled sum never exceeds the limit.
                    for (int b = 0; b < pix.Length; b++) pix[b] = (byte)(pix[b] * scale);
                    if (!loggedCap) { loggedCap = true; Log($"总功率上限 {cap:0.00}:整帧超了就等比例压暗(防电流音),这次压到 {scale * 100:0}%"); }
                }
            }
            // A full frame goes out at least once a second and whenever the frame length changes,
            // so chunks lost earlier are eventually rewritten.
            bool full = prev == null || prev.Length != pix.Length || (DateTime.UtcNow - lastFull).TotalSeconds > 1;   // 每秒至少整帧重发一次
            if (full) lastFull = DateTime.UtcNow;
            // 9 LEDs × 3 bytes plus a 3-byte header is 30 bytes, which fits the 32-byte payload.
            const int N = 9;                                     // 每条报文最多 9 颗灯
            for (int i = 0; i < n; i += N)
            {
                int c = Math.Min(N, n - i);
                // Unchanged chunks are skipped on delta frames.
                if (!full && prev.AsSpan(i * 3, c * 3).SequenceEqual(pix.AsSpan(i * 3, c * 3))) continue;
                var arr = new byte[3 + c * 3]; arr[0] = 36; arr[1] = (byte)i; arr[2] = (byte)c;
                Array.Copy(pix, i * 3, arr, 3, c * 3);
                stream.Write(Report(arr));
                if (isSlow) Thread.Sleep(6);                     // 2.4G:报文之间稍等一下
            }
            prev = pix;
            return true;
        }
        catch { Drop(); return false; }
    }
    public void Release()
    {
        lock (io)
        {
            // No-op unless custom mode was entered on an open stream.
            if (!active || stream == null) return;
            try { stream.Write(Report(38)); } catch { Drop(); }  // 退出自定义灯效模式
            active = false;
        }
    }
}

/// <summary>IMK60:90 颗灯,只接插线,按产品名认设备。</summary>
internal static class Imk60
{
    public const string Id = "imk60";
    public const string Product = "imk60";
    public const int Vid = 0x1027, Pid = 0x0727, LedCount = 90;
    public const string Hint = "只支持插线；先关掉 Vial / 网页驱动";
    private static bool IsOurName(HidSharp.HidDevice d)
    { try { return d.GetProductName() == Product; } catch { return false; } }
    public static HidSharp.HidDevice Find() => HidFind.Find(Vid, Pid, Halo96.Usage, null, null, IsOurName);
    public static bool Present()
    { try { return Find() != null; } catch { return false; } }
    public static readonly byte[] VialId = { 6, 0, 0, 0, 233, 186, 183, 2, 145, 72, 107, 30 };
    public static readonly (KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra) Map =
        UnitMap.Load("imk60_map.json");
}
