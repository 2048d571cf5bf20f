/*
 * Drives an HID LampArray device directly, handing every frame to its feature reports. EnsureOpen
 * opens the stream lazily and reads the attributes. On ROG devices it also sends a wake-up packet
 * on a second interface, then writes the control report to take the lamps over. Send turns the
 * frame's RGB bytes into one color per lamp, paces itself against the device's minimum update
 * interval, and sends only lamps whose color changed, with a forced full frame every two seconds.
 * Every failure calls Drop and schedules a reconnect 3 seconds later, and Release hands control
 * back; all device I/O is serialized on the io lock.
 */
using System.Diagnostics;

namespace DeviceBattery;

/// <summary>
/// HID LampArray 整灯直连:Windows 动态光效栈不导出的设备走这条。协议按 HID 1.11 LampArray。
/// Peldera 退出时交还 AutonomousMode = 1。
/// </summary>
internal sealed class LampArrayLink : IFrameLink
{
    private const double KeepAliveSec = 2.0;     // 设备没有 read timeout，超时自动夺权 ⇒ 超时前必须续发一帧
    private readonly LampArrayKb.Found f;
    private HidSharp.HidStream? st;              // LampArray 控制
    private HidSharp.HidStream? aura;            // ROG 私有接口(只发唤醒,不发别的)
    private int len;
    private int auraLen;
    /// <summary>
    /// A null value forces the next Send to write every programmable lamp. After a successful send
    /// it holds the want array of that frame.
    /// </summary>
    private int[]? shown;                        // 设备上当前的颜色(条目更新用)
    private long frameAt;                        // 上一帧发出时刻(Stopwatch)
    /// <summary>
    /// Starts at 1000/30 ≈ 33.3 ms and is only ever raised by the attribute report's MinIntervalUs.
    /// For example, 50000 µs gives 50 ms.
    /// </summary>
    private double paceMs = 1000.0 / 30;        // 就绪时长(轮询节奏的下限)
    private readonly object io = new();
    private bool logged;
    private bool ctrl;                           // 已经接管过
    /// <summary>
    /// lastTry limits open attempts to one per second, and retryAt holds them off for 3 seconds
    /// after a failed takeover or send.
    /// </summary>
    private DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue;
    private DateTime lastFull = DateTime.MinValue;

    // 在线统计(每 10 秒一行,最多 3 行)
    private int statN, statLines, statPk;        // 帧数 / 行数 / 包数
    private double statMs, statMax;              // 本轮耗时合计 / 最长
    private DateTime statAt = DateTime.UtcNow;

    public LampArrayLink(LampArrayKb.Found f) { this.f = f; }
    public bool Connected => st != null;
    public string OfflineNote => "没连上动态光效设备（看灯效窗口下方提示）";
    /// <summary>恒为 10ms。</summary>
    public int FrameMs => 10;

    public bool SelfPaced => true;

    /// <summary>
    /// Every LampArray feature report passes the whitelist first. A rejection throws, so the
    /// caller's catch drops the connection the same way as a device error.
    /// </summary>
    private void Set(byte[] b)
    {
        if (!LampArrayProto.AllowedSet(f.L, b)) throw new InvalidOperationException(
            $"白名单拦下报告 0x{b?[0]:X2},不发");
        st!.SetFeature(b);
    }
    private void SetAura(byte[] cmd)
    {
        if (aura == null) return;
        // Copies the short command into a zero-filled buffer of the interface's report length, at
        // least 65 bytes.
        var r = new byte[auraLen]; Array.Copy(cmd, r, cmd.Length);
        if (!LampArrayKb.RogAllowed(r)) throw new InvalidOperationException("5D 白名单拦下一包,不发");
        aura.SetFeature(r);
    }
    /// <summary>
    /// Returns true once the device is held. Otherwise it returns false quickly while throttled or
    /// waiting out retryAt, so Send simply skips frames until a reconnect succeeds.
    /// </summary>
    private bool EnsureOpen()
    {
        if (st != null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
        lastTry = DateTime.UtcNow;
        var list = LampArrayKb.Find(f);                // 再枚举一次
        try { st = list?.Open(); }
        catch (Exception e) { if (!logged) LampArrayKb.Log("打开失败:" + e.Message); st = null; }
        if (st == null)
        {
            if (!logged) { logged = true; LampArrayKb.Log($"找不到 / 打不开 {f.Vid:X4}:{f.Pid:X4} 的 LampArray 接口"); }
            return false;
        }
        try { st.ReadTimeout = 500; st.WriteTimeout = 500; } catch { }    // 读写超时 500ms
        // The buffer length is the larger of the layout's feature length and the largest feature
        // report the device reports.
        len = Math.Max(f.L.FeatureLen, list!.GetMaxFeatureReportLength());
        // Clearing these makes the first frame after a (re)connect a full frame that is sent
        // without any pacing wait.
        shown = null; frameAt = 0;
        statN = statLines = statPk = 0; statMs = statMax = 0; statAt = DateTime.UtcNow;

        try
        {
            // 先读属性(就绪时长、灯数)
            if (LampArrayProto.AllowedGet(f.L, f.L.Attr.Id))
            {
                var buf = LampArrayProto.New(f.L.Attr, len);
                st.GetFeature(buf);
                var a = LampArrayProto.ReadAttributes(f.L, buf);
                if (a.Count != f.Lamps.Length)
                {
                    LampArrayKb.Log($"灯数变了(灯表 {f.Lamps.Length} / 现在 {a.Count}),已删缓存,重启 Peldera 重新读;这次只发前 {Math.Min(a.Count, f.Lamps.Length)} 颗");
                    LampArrayKb.DropCache(f);
                }
                // Attributes are only read when the whitelist allows that GET. Otherwise paceMs
                // keeps its previous value.
                paceMs = Math.Max(1000.0 / 30, a.MinIntervalUs / 1000.0);
            }
            if (f.Rog)
            {
                var au = LampArrayKb.AuraIface(f.Vid, f.Pid);
                try
                {
                    aura = au?.Open();
                    auraLen = Math.Max(65, au?.GetMaxFeatureReportLength() ?? 0);
                    SetAura(LampArrayKb.RogTake);           // 发这一句之后设备的行为才对上 LampArray
                }
                catch (Exception e) { LampArrayKb.Log("ROG 5D C0 03 01 没发出去:" + e.Message + "(接着试 AutonomousMode)"); try { aura?.Dispose(); } catch { } aura = null; }
            }
            // The control report is written with true and then with false. ctrl is set only after
            // both succeed, which is what lets Release hand control back later.
            Set(LampArrayProto.ControlReport(f.L, true, len));
            Set(LampArrayProto.ControlReport(f.L, false, len));
            ctrl = true;
        }
        catch (Exception e)
        {
            // Any exception here drops both handles and defers the next attempt by 3 seconds.
            LampArrayKb.Log("接管失败(AutonomousMode = 0 没写进去):" + e.Message + ",3 秒后再试");
            Drop();
            retryAt = DateTime.UtcNow.AddSeconds(3);
            return false;
        }
        // Re-enables the one-time "cannot open" log for the next outage.
        logged = false;
        var on = LampArrayKb.DynamicLightingOn();
        LampArrayKb.Log($"已接管 {f.Vid:X4}:{f.Pid:X4}(AutonomousMode = 0" + (aura != null ? ",已发 5D C0 03 01" : "")
            + $"),feature {len} 字节,节奏 {paceMs:F1}ms;Windows 动态光效 {(on == null ? "状态读不到" : on == true ? "开着(会抢)" : "关着")}");
        return true;
    }
    private void Drop()
    {
        try { st?.Dispose(); } catch { }
        try { aura?.Dispose(); } catch { }
        st = null; aura = null; shown = null; ctrl = false;
    }
    /// <summary>
    /// Accumulates per-frame figures and logs one summary once at least 10 seconds have passed. It
    /// stops after 3 lines, and the counters are reset on each reconnect.
    /// </summary>
    private void SendStats(int nPk, double ms)
    {
        if (statLines >= 3) return;
        statN++; statPk += nPk; statMs += ms; statMax = Math.Max(statMax, ms);
        var el = (DateTime.UtcNow - statAt).TotalSeconds;
        if (el < 10) return;
        LampArrayKb.Log($"10 秒统计:发了 {statN} 帧({statN / el:F1} 帧/秒),平均每帧 {1.0 * statPk / Math.Max(1, statN):F1} 包、"
            + $"{statMs / Math.Max(1, statN):F1}ms,最长 {statMax:F1}ms");
        statN = statPk = 0; statMs = statMax = 0; statAt = DateTime.UtcNow; statLines++;
    }

    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            int n = f.Lamps.Length;
            var want = new int[n];
            for (int i = 0; i < n; i++)
            {
                int s = f.LampSlot[i];                           // 这颗灯在画面里哪一格
                byte r = 0, g = 0, b = 0;
                // Slot s maps to bytes s*3..s*3+2, so s = 2 reads rgb[6..8] and needs at least 9
                // bytes. A negative or out-of-range slot yields black.
                if (s >= 0 && (s + 1) * 3 <= rgb.Length) { r = rgb[s * 3]; g = rgb[s * 3 + 1]; b = rgb[s * 3 + 2]; }
                want[i] = (r << 16) | (g << 8) | b;
            }
            if (frameAt != 0)
            {
                // If paceMs is 33.3 and 20 ms have passed, this sleeps about 13.3 ms. Gaps of 0.5
                // ms or less are not waited.
                var wait = paceMs - Compat.Elapsed(frameAt).TotalMilliseconds;
                if (wait > 0.5) Delay.Ms(wait);
            }
            frameAt = Stopwatch.GetTimestamp();

            bool full = shown == null || (DateTime.UtcNow - lastFull).TotalSeconds >= KeepAliveSec;
            var changed = new List<(int id, int r, int g, int b, int i)>();
            for (int i = 0; i < n; i++)
            {
                if (!f.Lamps[i].Programmable) continue;
                // Outside a full frame, only lamps whose packed color differs from what was last
                // sent are queued.
                if (!full && shown![i] == want[i]) continue;
                changed.Add(Lamp(i, want[i]));
            }
            // Nothing changed, so nothing is sent. frameAt has already advanced, so pacing still
            // counts this frame.
            if (changed.Count == 0) return true;
            try
            {
                long st0 = Stopwatch.GetTimestamp();
                int nPk;                                         // 这一轮发了几包
                // A uniform frame whose changes exceed max(1, PerMulti) lamps collapses into one
                // range report over 0..n-1, using lamp 0's scaled values for every lamp.
                if (f.L.Range != null && want.All(c => c == want[0]) && f.Lamps.All(l => l.Programmable)
                    && changed.Count > Math.Max(1, f.L.PerMulti))
                { var a = Lamp(0, want[0]); Set(LampArrayProto.RangeReport(f.L, 0, n - 1, a.r, a.g, a.b, a.i, len)); nPk = 1; }
                else if (f.L.PerMulti == 0) { foreach (var c in changed) Set(LampArrayProto.RangeReport(f.L, c.id, c.id, c.r, c.g, c.b, c.i, len)); nPk = changed.Count; }
                else { var rs = LampArrayProto.MultiReports(f.L, changed, len); foreach (var b in rs) Set(b); nPk = rs.Count; }
                // shown becomes the whole want array even for lamps skipped as non-programmable.
                // lastFull moves only on a full frame, which keeps the 2-second keepalive cycle.
                shown = want; if (full) lastFull = DateTime.UtcNow;
                var ms = Compat.Elapsed(st0).TotalMilliseconds;
                SendStats(nPk, ms);
                return true;
            }
            catch (Exception e)
            {
                LampArrayKb.Log("发送失败:" + e.Message + ",停发 3 秒再重连");
                Drop(); retryAt = DateTime.UtcNow.AddSeconds(3);
                return false;
            }
        }
    }
    /// <summary>
    /// Converts packed color c into the lamp's report values. Each channel is scaled by the lamp's
    /// level count and by the LogMax of the first matching field for that usage (0 if absent) in
    /// the multi report, or else in the range report.
    /// </summary>
    private (int id, int r, int g, int b, int i) Lamp(int j, int c)
    {
        var l = f.Lamps[j];
        var rep = f.L.Multi ?? f.L.Range!;
        var mr = rep.First(0x590051u)?.LogMax ?? 0;
        var mg = rep.First(0x590052u)?.LogMax ?? 0;
        var mb = rep.First(0x590053u)?.LogMax ?? 0;
        var mi = rep.First(0x590054u)?.LogMax ?? 0;
        byte pr = (byte)(c >> 16), pg = (byte)(c >> 8), pb = (byte)c;
        // For a lamp with at most one level per color channel but graded intensity, brightness is
        // carried by intensity. For example, (200, 50, 0) gives Scale(200, …) as intensity. Other
        // lamps get intensity scaled from 255.
        bool noSplit = l.RedLv <= 1 && l.GreenLv <= 1 && l.BlueLv <= 1 && l.IntensityLv >= 2;
        int intens = noSplit ? LampArrayProto.Scale(Math.Max(pr, Math.Max(pg, pb)), l.IntensityLv, mi)
                             : LampArrayProto.Scale(255, l.IntensityLv, mi);
        return (l.Id, LampArrayProto.Scale(pr, l.RedLv, mr), LampArrayProto.Scale(pg, l.GreenLv, mg),
                LampArrayProto.Scale(pb, l.BlueLv, mb), intens);
    }
    /// <summary>交还:AutonomousMode = 1,ROG 再发 5D C0 04 01 01。</summary>
    public void Release()
    {
        lock (io)
        {
            // Control is handed back only if a takeover completed. The two steps are tried and
            // logged separately, and Drop runs regardless.
            if (st != null && ctrl)
            {
                try { Set(LampArrayProto.ControlReport(f.L, true, len)); } catch (Exception e) { LampArrayKb.Log("交还(AutonomousMode = 1)失败:" + e.Message); }
                try { SetAura(LampArrayKb.RogGive); } catch (Exception e) { LampArrayKb.Log("ROG 5D C0 04 01 01 失败:" + e.Message); }
                LampArrayKb.Log("已交还设备自己的灯效");
            }
            Drop();
        }
    }
}
