using System.Diagnostics;
using HidSharp;

namespace DeviceBattery;

/// <summary>按键灯 + 机身光带。按键灯走 LampArray 的 feature 报告,机身光带(有的话)走另一条 0xFF69 接口。</summary>
/// <remarks>
/// 一帧两包间隔取 max(33.3ms, 设备报的最短更新间隔)。
/// 接管写 AutonomousMode = 0,交还写 AutonomousMode = 1。
/// </remarks>
internal sealed class LampArrayLink : IFrameLink, ISpaceSegmentLink
{
    public SpaceSegments? Space { get; set; }
    public bool RawSpace {get;set;}
    bool splitSpace;

    private readonly object io = new();
    private readonly LampArrayKb.Found f;
    private HidStream? st;
    private HidStream? aura;       // 这块设备机身光带的 0xFF69 接口(只有 ROG 设备才有)
    private int len;       // 这把键盘一包的字节数(按设备报的最大 feature 长度)
    private int auraLen;   // 0xFF69 那条接口的 feature 包长度(至少 65)
    private double paceMs = 1000.0 / 30;
    private int[]? shown;  // 上一帧发出去的颜色(24 位整数),没变的灯这一帧不发
    private DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue, lastFull = DateTime.MinValue;  // 上次尝试打开、下次允许重试、上次整帧发送的时刻
    private const double KeepAliveSec = 2;  // 隔这么多秒整帧重发一次
    private bool logged, ctrl, dumped;
    private long frameAt;
    private int statN, statLines, statPk;
    private double statMs, statMax;
    private DateTime statAt = DateTime.UtcNow;

    public LampArrayLink(LampArrayKb.Found f) => this.f = f;

    public bool Connected => st != null;
    public string OfflineNote => "没连上动态光效设备（看灯效窗口下方提示）";
    public int FrameMs => 10;
    public bool SelfPaced => true;

    /// <summary>只发白名单放行的包,别的一概不过(见 LampArrayProto.AllowedSet)。</summary>
    void Set(byte[] b)
    {
        if (!LampArrayProto.AllowedSet(f.L, b)) throw new InvalidOperationException($"白名单拦下报告 0x{(b == null ? (byte?)null : b[0]):X2},不发");
        st!.SetFeature(b);
    }

    /// <summary>往 0xFF69 那条接口发一包 ROG 自定义动画指令(机身光带)。包长成它自己的 feature 长度。</summary>
    void SetAura(byte[] cmd)
    {
        if (aura == null) return;
        var b = new byte[auraLen];
        // cmd must not be longer than auraLen, or the copy throws.
        Array.Copy(cmd, b, cmd.Length);
        if (!LampArrayKb.RogAllowed(b)) throw new InvalidOperationException("5D 白名单拦下一包,不发");
        aura.SetFeature(b);
    }

    bool EnsureOpen()
    {
        if (st != null) return true;
        // 每秒最多试一次,失败后退避到 retryAt,别挡住主循环。
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
        lastTry = DateTime.UtcNow;
        var d = LampArrayKb.Find(f);
        try { st = d?.Open(); } catch (Exception e) { if (!logged) LampArrayKb.Log("打开失败:" + e.Message); st = null; }
        if (st == null) { if (!logged) { logged = true; LampArrayKb.Log($"找不到 / 打不开 {f.Vid:X4}:{f.Pid:X4} 的 LampArray 接口"); } return false; }
        // 有读写超时:设备要是没搭理就让这行断掉,而不是把程序停在那儿。
        try { st.ReadTimeout = 500; st.WriteTimeout = 500; } catch { }
        // The packet length is the larger of the layout's length and the device's maximum, so
        // every report built below uses this size.
        len = Math.Max(f.L.FeatureLen, d!.GetMaxFeatureReportLength());
        // Clearing shown makes the first frame after a (re)open a full one.
        shown = null; frameAt = 0; statN = statLines = statPk = 0; statMs = statMax = 0; statAt = DateTime.UtcNow;
        try
        {
            // 读一次属性报告:实际灯数和最短更新间隔。
            if (LampArrayProto.AllowedGet(f.L, f.L.Attr.Id))
            {
                var att = LampArrayProto.New(f.L.Attr, len); st.GetFeature(att);
                LampArrayProto.Attributes a = LampArrayProto.ReadAttributes(f.L, LampArrayProto.FixId(att, f.L.Attr.Id));
                if (a.Count != f.Lamps.Length) { LampArrayKb.Log($"灯数变了(灯表 {f.Lamps.Length} / 现在 {a.Count}),已删缓存,重启 Peldera 重新读;这次只发前 {Math.Min(a.Count, f.Lamps.Length)} 颗"); LampArrayKb.DropCache(f); }
                // Never faster than 30 fps: a reported 20000 µs gives 20 ms, so 33.3 ms is kept;
                // 50000 µs gives 50 ms.
                paceMs = Math.Max(1000.0 / 30, a.MinIntervalUs / 1000.0);
                // 空格键对应多段时,逐颗查询空格灯,全对上才按段分开点亮;有一颗不对就整体回退。
                splitSpace = false;
                if (Space != null || RawSpace)
                    if (f.Space.Item2 is { Length: > 1 } && a.Count == f.Lamps.Length && a.Kind == (int)LampArrayProto.Spec.Single)
                    {
                        splitSpace = true;
                        foreach (var l in f.Lamps.Where(l => l.Code == (int)Col.Space))
                        {
                            Set(LampArrayProto.Request(f.L, l.Id, len));
                            var resp = LampArrayProto.New(f.L.Resp, len); st.GetFeature(resp);
                            // One mismatched space lamp turns the split off and stops querying the
                            // rest.
                            if (LampArrayProto.ReadLamp(f.L, LampArrayProto.FixId(resp, f.L.Resp.Id)) != l) { splitSpace = false; break; }
                        }
                    }
            }
            if (f.Rog)
            {
                // 这把还有机身光带(5D 协议,0xFF69 接口):先发一包切到自定义模式,失败就只靠 AutonomousMode。
                var san = LampArrayKb.AuraIface(f.Vid, f.Pid);
                try
                {
                    aura = san?.Open();
                    // The length is never below 65; SetAura zero-pads each command to this length.
                    auraLen = Math.Max(65, san?.GetMaxFeatureReportLength() ?? 0);
                    SetAura(LampArrayKb.RogTake);
                }
                catch (Exception e) { LampArrayKb.Log("ROG 5D C0 03 01 没发出去:" + e.Message + "(接着试 AutonomousMode)"); try { aura?.Dispose(); } catch { } aura = null; }
            }
            // 先写 AutonomousMode = 1,再写 0 由主机接管,两包都过白名单(AllowedSet)
            Set(LampArrayProto.ControlReport(f.L, true, len));
            Set(LampArrayProto.ControlReport(f.L, false, len));
            // Release hands control back only when this flag shows the takeover completed.
            ctrl = true;
        }
        catch (Exception e) { LampArrayKb.Log("接管失败(AutonomousMode = 0 没写进去):" + e.Message + ",3 秒后再试"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
        // Reset so the next open failure is logged again.
        logged = false;
        LampArrayKb.Log($"已接管 {f.Vid:X4}:{f.Pid:X4}(AutonomousMode = 0" + (aura != null ? ",已发 5D C0 03 01" : "") + $"),feature {len} 字节,节奏 {paceMs:F1}ms;Windows 动态光效 " + (LampArrayKb.DynamicLightingOn() is { } on ? (on ? "开着(会抢)" : "关着") : "状态读不到"));
        var l0 = f.Lamps.Length > 0 ? f.Lamps[0] : null;
        LampArrayKb.Log("布局:" + f.L.Describe() + $";多灯包颜色字段 R{f.L.Multi?.All(0x00590051u).Length ?? 0}/G{f.L.Multi?.All(0x00590052u).Length ?? 0}/B{f.L.Multi?.All(0x00590053u).Length ?? 0}/I{f.L.Multi?.All(0x00590054u).Length ?? 0};" +
                        "可编程 " + f.Lamps.Count(x => x.Programmable) + "/" + f.Lamps.Length + $" 颗;灯 0 级数 R{l0?.RedLv}/G{l0?.GreenLv}/B{l0?.BlueLv}/I{l0?.IntensityLv}");
        dumped = false;
        return true;
    }
    void Drop() { try { st?.Dispose(); } catch { } try { aura?.Dispose(); } catch { } st = null; aura = null; shown = null; ctrl = false; }

    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            // The io lock keeps Send and Release from interleaving reports on the same streams.
            if (!EnsureOpen()) return false;
            // 这一帧每颗灯要亮什么颜色
            int n = f.Lamps.Length;
            var col = new int[n];
            for (int k = 0; k < n; k++)
            {
                var l = f.Lamps[k];
                // When the space key has several segments but splitSpace is off, every space lamp
                // reads the single slot f.Space.Item1, so the whole bar shows one colour.
                int idx = splitSpace || f.Space.Item2 is not { Length: > 1 } || l.Code != (int)Col.Space ? f.LampSlot[k] : f.Space.Item1;
                byte r = 0, g = 0, b = 0;
                // A negative slot or one past the end of rgb leaves the lamp black rather than
                // throwing.
                if (idx >= 0 && (idx + 1) * 3 <= rgb.Length) { r = rgb[idx * 3]; g = rgb[idx * 3 + 1]; b = rgb[idx * 3 + 2]; }
                // Packs as 0xRRGGBB, e.g. r=0x12, g=0x34, b=0x56 gives 0x123456; shown holds the
                // same packing for the change comparison.
                col[k] = (r << 16) | (g << 8) | b;
            }
            // 距上一帧不足间隔就先等上。
            if (frameAt != 0) { var wait = paceMs - Compat.Elapsed(frameAt).TotalMilliseconds; if (wait > 0.5) Delay.Ms(wait); }
            frameAt = Stopwatch.GetTimestamp();
            bool full = shown == null || (DateTime.UtcNow - lastFull).TotalSeconds >= KeepAliveSec;
            // 只发变了的灯;隔一阵子整帧重发
            var pkgs = LampArrayProto.FrameReports(f.L, f.Lamps, col, shown, full, len);
            // Skipped on the first frame after opening (shown is null), because the takeover has
            // just written AutonomousMode = 0.
            if (full && shown != null) pkgs.Insert(0, LampArrayProto.ControlReport(f.L, false, len));  // 整帧时顺带重申一次 AutonomousMode = 0
            // frameAt is already advanced here, so an empty frame still counts towards pacing.
            if (pkgs.Count == 0) return true;   // 没灯变了,连包都不发
            try
            {
                long t0 = Stopwatch.GetTimestamp();
                foreach (var p in pkgs) Set(p);
                if (!dumped) { dumped = true; LampArrayKb.Log($"第一帧 {pkgs.Count} 包,第 1 包:{BitConverter.ToString(pkgs[0], 0, Math.Min(32, pkgs[0].Length)).Replace('-', ' ')}"); }
                var pk = pkgs.Count;
                // shown and lastFull change only after every packet went out; on failure Drop
                // clears shown, so the next connection starts with a full frame.
                shown = col; if (full) lastFull = DateTime.UtcNow;
                var spent = Compat.Elapsed(t0).TotalMilliseconds;
                // 前 3 个 10 秒各记一次统计。
                if (statLines < 3) { statN++; statPk += pk; statMs += spent; statMax = Math.Max(statMax, spent);
                    var sec = (DateTime.UtcNow - statAt).TotalSeconds;
                    if (sec >= 10) { LampArrayKb.Log($"10 秒统计:发了 {statN} 帧({statN / sec:F1} 帧/秒),平均每帧 {(double)statPk / Math.Max(1, statN):F1} 包、{statMs / Math.Max(1, statN):F1}ms,最长 {statMax:F1}ms"); statN = statPk = 0; statMs = statMax = 0; statAt = DateTime.UtcNow; statLines++; }
                }
                return true;
            }
            catch (Exception e) { LampArrayKb.Log("发送失败:" + e.Message + ",停发 3 秒再重连"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
        }
    }

    /// <summary>交还设备自己的灯(LampArray AutonomousMode = 1),再把 5D 光带交还键盘自己的灯效。</summary>
    public void Release()
    {
        lock (io)
        {
            // Handback is attempted only when connected and in control; Drop runs in every case.
            if (st != null && ctrl)
            {
                try { Set(LampArrayProto.ControlReport(f.L, true, len)); }
                catch (Exception e) { LampArrayKb.Log("交还(AutonomousMode = 1)失败:" + e.Message); }
                try { SetAura(LampArrayKb.RogGive); }
                catch (Exception e) { LampArrayKb.Log("ROG 5D C0 04 01 01 失败:" + e.Message); }
                LampArrayKb.Log("已交还设备自己的灯效");
            }
            Drop();
        }
    }
}
