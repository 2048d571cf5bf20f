using System.Collections.Concurrent;
using HidSharp;
namespace DeviceBattery;

/// <summary>
/// 实时灯光控制:经固件里的 SignalRGB 协议把每颗灯的颜色推给键盘(开始 37,释放 38,颜色段 36)。
/// 只发变化的段,整帧每秒刷一遍兜住丢包;经 2.4G 接收器时降速。
/// </summary>
sealed class SignalRgbLink : IFrameLink, ISpaceSegmentLink
{
    private readonly Func<HidDevice?> find;
    private readonly KeySlot[] keys;
    private readonly int ledCount;
    private readonly string tag;
    private HidStream? stream;
    private bool active, logged, loggedCap;
    byte[]? prev;
    private readonly bool strict;
    private readonly Func<HidDevice, bool>? slow;      // 经 2.4G 接收器转发的设备:发帧必须降速,否则射频链路溢出
    private bool isSlow;
    private readonly bool side;
    private readonly int StripStart;
    private readonly int stripGroups;
    private readonly double[]? stripX;
    private int[][]? stripSrc;
    private readonly (int dst, int src)[] follow;
    private readonly Action<bool>? onCheck;
    int[][] StripSrc()
    {
        if (stripSrc is not null) return stripSrc;
        int n = ledCount - StripStart;
        // The result is cached. It is empty when there are no strip LEDs or no keys.
        if (n <= 0 || keys.Length == 0) return stripSrc = Array.Empty<int[]>();
        var xs = keys.Select(k => (k.Slot, x: k.Rect.X + k.Rect.Width / 2f)).ToArray();
        // w is one group's width along x. For example, lo 0, hi 420 and 21 groups give w 20, so a
        // strip LED gathers keys within ±10.
        float lo = xs.Min(t => t.x), hi = xs.Max(t => t.x), w = Math.Max(1, (hi - lo) / Math.Max(1, stripGroups));
        return stripSrc = Enumerable.Range(0, n).Select(j =>
        {
            // stripX gives each strip LED a 0..1 position; without it LEDs are spread evenly, and
            // a single LED sits at 0.
            float c = stripX is not null && j < stripX.Length ? (float)stripX[j] : (float)j / Math.Max(1, n - 1);
            float x = lo + (hi - lo) * c;
            int[] d = xs.Where(t => Math.Abs(t.x - x) <= w / 2).Select(t => t.Slot).ToArray();
            // If no key centre falls inside the window, the nearest key is used.
            return d.Length == 0 ? new[] { xs.OrderBy(t => Math.Abs(t.x - x)).First().Slot } : d;
        }).ToArray();
    }
    private byte[]? lastRgb;
    private HiveStripRender? strips;
    private DateTime lastTry = DateTime.MinValue;  // 接收器没插/端点不通时,别每次循环都爬找
    private DateTime lastFull = DateTime.MinValue;  // 差量只挑变的发，整帧要稀稀地刷一遍兜住丢包
    private DateTime rejectedAt = DateTime.MinValue; // Peldera 固件验证失败后暂停重试，避免每次循环都逐步读取固件
    DateTime lastFrame = DateTime.MinValue;
    DateTime lastSendAt = DateTime.MinValue;
    readonly object io = new();       // 底灯补帧线程要跟喂帧的串行
    public void Release()
    {
        lock (io)
        {
            if (!active || stream is null) return;
            // If the release command fails, the stream is dropped; active is cleared either way.
            try { stream.Write(Report(38)); }
            catch { Drop(); }
            active = false;
        }
    }
    public SpaceSegments? Space { get; set; }
    public bool RawSpace { get; set; }
    public HiveStripRender? Strips
    {
        get => strips;
        set
        {
            strips = value;
            if (value is null) return;
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(30);                       // 跑马灯补帧频率，和键盘灯效无关
                    // 跟 Send 共用锁:两边都在换 prev/lastRgb,不锁会把整帧冲掉
                    lock (io)
                    {
                        var r = strips;
                        if (r is not { Animated: true } || !active || stream is null
                            || lastRgb is null || (DateTime.UtcNow - lastSendAt).TotalMilliseconds < 45) continue;
                        lastSendAt = DateTime.UtcNow;
                        Render(lastRgb);
                    }
                }
            }) { IsBackground = true, Name = tag + " 底灯补帧" }.Start();
        }
    }
    public SignalRgbLink(Func<HidDevice?> find, KeySlot[] keys, int ledCount, string tag,
        bool strict = false, Func<HidDevice, bool>? slow = null, bool side = false,
        int stripStart = 115, int stripGroups = 21, double[]? stripX = null,
        (int dst, int src)[]? follow = null, Action<bool>? onCheck = null)
    { this.find = find; this.keys = keys; this.ledCount = ledCount; this.tag = tag;
      this.strict = strict; this.slow = slow; this.side = side;
      StripStart = stripStart; this.stripGroups = stripGroups; this.stripX = stripX;
      // Only the source's lower bound is checked here. Its upper bound is checked against the
      // buffer in Render.
      this.follow = (follow ?? Array.Empty<(int, int)>())
            .Where(f => f.dst >= 0 && f.dst < ledCount && f.src >= 0).ToArray();
      this.onCheck = onCheck; }
    public bool Connected => stream is not null;
    bool firmwareUnconfirmed;         // 接口连上但固件没应答 SignalRGB
    public string? OfflineNote => tag == "nut108"
        ? (!firmwareUnconfirmed ? "NUT108 灯光接口没连上：有线请拨 USB 档并接数据线；2.4G 请插接收器并唤醒键盘；需先刷 Peldera 固件"
            : "NUT108 未通过 Peldera 固件验证：原厂固件不能实时控灯；已刷固件请唤醒键盘、关闭 VIA / SignalRGB 后重试。有线使用请拨 USB 档并接数据线")
        : null;

    public static bool OnReceiver(string tag) => onReceiver.TryGetValue(tag, out var r) && r;

    static readonly ConcurrentDictionary<string, bool> onReceiver = new();

    bool verified;         // 有没有成功确认过协议:2.4G 下频繁掉线重连,没回应不一定是配套软件
    bool loggedNap;
    bool space5;           // 固件报告空格连续五灯可独立寻址

    /// <summary>
    /// The reply must echo command 41, report byte 3 at least 1, and set bit 0 of byte 4.
    /// </summary>
    internal static bool HasSpace5(byte[]? r) =>
        r is not null && r.Length >= 5 && r[0] == 41 && r[1] == 76 && r[2] == 78 && r[3] >= 1 && (r[4] & 1) != 0;

    static byte[] Report(params byte[] p)
    {
        // Byte 0 stays as report ID zero. Payloads longer than 32 bytes are cut.
        var a = new byte[33];
        Array.Copy(p, 0, a, 1, Math.Min(32, p.Length));
        return a;
    }

    bool EnsureOpen()
    {
        if (stream is not null) return true;
        // Opens are tried at most once a second, and not at all for 30 s after the firmware was
        // rejected.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || (DateTime.UtcNow - rejectedAt).TotalSeconds < 30) return false;
        lastTry = DateTime.UtcNow;
        try { stream = find()?.Open(); }
        catch { stream = null; }
        if (stream is null) return false;
        stream.WriteTimeout = 200;
        stream.ReadTimeout = 250;
        active = false;
        prev = null;
        space5 = false;
        isSlow = slow is not null && slow(stream.Device);
        // Shared by tag, so other code can ask OnReceiver without holding this link.
        onReceiver[tag] = isSlow;
        if (isSlow && !loggedNap) Log("走 2.4G 接收器:每秒最多 10 帧");
        if (strict && !IsOurs())
        {
            if (isSlow && verified)
            {
                if (!loggedNap)
                {
                    loggedNap = true;
                    Log("2.4G 下键盘没回应(多半在睡眠 / 刚醒还在重连),3 秒后再问,不当原厂固件");
                }
                // Backdating by 27 s means the 30 s rejection back-off in EnsureOpen lets a new
                // attempt through 3 s later, and onCheck is not told of a failure.
                rejectedAt = DateTime.UtcNow.AddSeconds(-27);
                Drop();
                return false;
            }
            firmwareUnconfirmed = true;
            Log("未通过 Peldera SignalRGB 固件验证(原厂固件 / 未回应 / 灯数不符),不发颜色");
            rejectedAt = DateTime.UtcNow;
            Drop();
            onCheck?.Invoke(false);
            return false;
        }
        if (strict)
        {
            firmwareUnconfirmed = false;
            if (loggedNap) Log("键盘又有回应了,接着推");
            verified = true;
            loggedNap = false;
            onCheck?.Invoke(true);
        }
        // The version query is logged once per instance.
        if (!logged)
        {
            logged = true;
            try
            {
                stream.Write(Report(34));
                var c = new byte[33];
                int d = stream.Read(c);
                Log(d >= 5 && c[1] == 34 ? $"SignalRGB 协议 {c[2]}.{c[3]}.{c[4]}" : "键盘没有回应 SignalRGB 版本查询,固件可能不支持实时灯效");
            }
            catch { Log("键盘没有回应 SignalRGB 版本查询,固件可能不支持实时灯效"); }
        }
        // Queried on every open, because Drop clears space5.
        if (tag == "nut108")
        {
            try { space5 = HasSpace5(Ask(41)); }
            catch { space5 = false; }
            Log("空格五灯独立: " + (space5 ? "固件支持" : "旧固件，保持镜像"));
        }
        stream.ReadTimeout = 1;
        return true;
    }

    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        active = false;
        space5 = false;
    }

    byte[]? Ask(byte cmd)
    {
        stream!.Write(Report(cmd));
        var until = DateTime.UtcNow.AddMilliseconds(250);
        // The buffer is at least 33 bytes, whatever the device reports.
        var buf = new byte[Math.Max(33, stream.Device.GetMaxInputReportLength())];
        while (DateTime.UtcNow < until)
        {
            // Each read waits only for what is left of the 250 ms window, and never less than 1
            // ms.
            stream.ReadTimeout = Math.Max(1, (int)(until - DateTime.UtcNow).TotalMilliseconds);
            int n;
            try { n = stream.Read(buf); }
            catch (TimeoutException) { break; }
            // A read of 33 or more bytes starts with the report ID, so it is skipped. Replies
            // whose first byte is not the command are discarded.
            int off = n >= 33 ? 1 : 0;
            if (n - off >= 2 && buf[off] == cmd)
                return buf.Skip(off).Take(Math.Min(32, n - off)).ToArray();
        }
        return null;
    }

    bool IsOurs()
    {
        try
        {
            var v = Ask(34);
            // Only protocol 1.0.x is accepted, and the firmware's LED count must equal ledCount
            // exactly.
            if (v is null || v[1] != 1 || v[2] != 0) return false;
            var n = Ask(39);
            Log($"SignalRGB 协议 {v[1]}.{v[2]}.{v[3]},固件报告灯数 {(n is null ? "?" : n[1].ToString())}");
            return n is not null && n[1] == ledCount;
        }
        catch { return false; }
    }

    void Log(string s)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }

    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            if (strips is not null)
            {
                lastRgb = rgb;
                lastSendAt = DateTime.UtcNow;
            }
            return Render(rgb);
        }
    }

    bool Render(byte[] rgb)
    {
        try
        {
            if (!active)
            {
                // The start command goes once per opened stream. Drop and EnsureOpen clear active,
                // so a reconnect sends it again.
                stream!.Write(Report(37));
                active = true;
            }
            if (isSlow)
            {
                // On a receiver, frames arriving within 100 ms of the last one are dropped but
                // still reported as sent.
                if ((DateTime.UtcNow - lastFrame).TotalMilliseconds < 100) return true;
                lastFrame = DateTime.UtcNow;
            }
            // Frame length reaches the highest key slot. Side strips widen it to ledCount only off
            // the receiver, and follow targets can widen it further.
            int n = Math.Min(ledCount, keys.Max(k => k.Slot) + 1);
            if (side && !isSlow) n = ledCount;
            if (follow.Length != 0) n = Math.Max(n, Math.Min(ledCount, follow.Max(f => f.dst) + 1));
            var frame = new byte[n * 3];
            int lit = 0;
            foreach (var k in keys)
            {
                if ((k.Slot + 1) * 3 > rgb.Length || (k.Slot + 1) * 3 > frame.Length) continue;
                Array.Copy(rgb, k.Slot * 3, frame, k.Slot * 3, 3);
                lit++;
            }
            // On nut108 without five-LED space support the profile is null, so every follow pair
            // is applied. Otherwise pairs the profile calls legacy mirrors are skipped.
            var profile = tag == "nut108" && !space5
                ? null
                : Space ?? (tag == "nut108" ? SpaceSegments.For(tag) : null);
            foreach (var (dst, src) in follow.Where(f => !(profile?.LegacyMirror(f.dst, f.src) ?? false)))
            {
                if ((src + 1) * 3 <= rgb.Length && (dst + 1) * 3 <= frame.Length)
                    Array.Copy(rgb, src * 3, frame, dst * 3, 3);
            }
            // Copies the raw buffer over everything written so far, and the profile fill below is
            // then skipped.
            if (RawSpace) Array.Copy(rgb, frame, Math.Min(rgb.Length, frame.Length));
            strips?.Apply(frame, Now.Seconds, 1);
            if (side && !isSlow && lit > 0)
            {
                var groups = StripSrc();
                for (int u = 0; u < groups.Length && (StripStart + u + 1) * 3 <= frame.Length; u++)
                {
                    if (groups[u].Length == 0) continue;
                    int r = 0, g = 0, b = 0;
                    foreach (int s in groups[u])
                    {
                        if ((s + 1) * 3 > rgb.Length) continue;
                        r += rgb[s * 3];
                        g += rgb[s * 3 + 1];
                        b += rgb[s * 3 + 2];
                    }
                    int o = (StripStart + u) * 3;
                    // The divisor counts slots skipped as out of range, e.g. three slots with red
                    // 255, 0, 0 give 85.
                    frame[o] = (byte)(r / groups[u].Length);
                    frame[o + 1] = (byte)(g / groups[u].Length);
                    frame[o + 2] = (byte)(b / groups[u].Length);
                }
                StripBright.Apply(frame, StripStart, n, "lights." + tag + ".");
            }
            if (!RawSpace) profile?.Fill(frame, rgb, null);
            // When ambient control is native, strip LEDs and zone LEDs are neither sent nor
            // counted toward the power cap.
            var excluded = AmbientControl.Native("lights." + tag + ".")
                ? (side ? Enumerable.Range(StripStart, ledCount - StripStart) : Enumerable.Empty<int>())
                    .Concat(strips?.Zones.SelectMany(z => z.Leds) ?? Enumerable.Empty<int>()).ToHashSet()
                : new HashSet<int>();
            double? cap = tag == "nut108" ? Settings.Double("lights.nut108.powerCap", 0.35)
                : tag == "nut65" ? Nut65Power.Cap
                : null;
            if (cap is double j)
            {
                int len = Math.Min(frame.Length, n * 3);
                long sum = 0;
                for (int i = 0; i < len; i++)
                    if (!excluded.Contains(i / 3)) sum += frame[i];
                // The budget is j × 765 (full white) per counted LED. For example, 0.35 × 765 ×
                // 100 = 26775; a sum of 40000 scales every byte to about 67%, including bytes of
                // excluded LEDs.
                double max = j * 765 * Enumerable.Range(0, n).Count(id => !excluded.Contains(id));
                if (j < 1 && sum > max)
                {
                    double scale = max / sum;
                    for (int i = 0; i < len; i++) frame[i] = (byte)(frame[i] * scale);
                    if (!loggedCap)
                    {
                        loggedCap = true;
                        Log($"总功率上限 {j:0.00}:整帧超了就等比例压暗({(tag == "nut65" ? "防供电不够掉线" : "防电流音")}),这次压到 {scale * 100:0}%");
                    }
                }
            }
            // A full frame is sent when there is no previous frame, the length changed, or more
            // than 1 s has passed. Otherwise unchanged segments are skipped.
            bool full = prev is null || prev.Length != frame.Length || (DateTime.UtcNow - lastFull).TotalSeconds > 1;
            if (full) lastFull = DateTime.UtcNow;
            // Each segment holds at most 9 LEDs: 3 header bytes plus 9 × 3 colour bytes make 30,
            // which fits the 32-byte payload that Report keeps.
            foreach (var (start, count) in AmbientControl.Ranges(0, n, excluded, 9))
            {
                if (!full && frame.AsSpan(start * 3, count * 3).SequenceEqual(prev!.AsSpan(start * 3, count * 3))) continue;
                var p = new byte[3 + count * 3];
                p[0] = 36;
                p[1] = (byte)start;
                p[2] = (byte)count;
                Array.Copy(frame, start * 3, p, 3, count * 3);
                stream!.Write(Report(p));
                // On a receiver, 6 ms pass between segments.
                if (isSlow) Thread.Sleep(6);
            }
            prev = frame;
            return true;
        }
        catch
        {
            Drop();
            return false;
        }
    }
}
