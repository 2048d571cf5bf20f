using System.Diagnostics;
using HidSharp;

namespace DeviceBattery;

/// 通过 HID feature report 直控 ITE 8291 的白名单灯光连接。
internal sealed class Ite8291Link : IFrameLink
{
    public double AnimationTime { get; set; }
    /// <summary>
    /// 1000/30 ms is about 33.3 ms per frame, so the pace tops out near 30 frames per second.
    /// </summary>
    const double PaceMs = 1000.0/30.0;
    readonly object io = new();
    HidStream? stream;
    int featBuf, outBuf;                        // feature / output 报告长度(含 report ID)
    Ite8291.TxState st;
    byte[]? shown;                              // 已写进控制器的画面;相同画面 1 秒内不重发
    DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue, lastSent = DateTime.MinValue, modeSent = DateTime.MinValue;
    DateTime failLogAt = DateTime.MinValue;     // 失败日志 10 秒内只记第一条,其余换成计数
    HidStream? lb;                              // 侧边灯带 / Logo(048D:7001 / 7000 / 6010)
    int lbPid, lbBuf;
    (byte r, byte g, byte b)? lbShown;
    bool lbLogged;
    int? lbZone;                                // A2 查询回包里的分区字节
    bool logoOn;                                // 这台盒子有没有 Logo 区
    (byte r, byte g, byte b)? logoShown;        // Logo 的最后一帧
    DateTime lbTry = DateTime.MinValue, lbRetryAt = DateTime.MinValue, lbSent = DateTime.MinValue;
    double lbBackoff = 1;

    static void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [ite8291-600b] {s}\n");
        }
        catch { }
    }

    void LbTx(byte[] p)
    {
        // A blocked packet throws like a failed write, so SendLb drops the handle and backs off,
        // and LbQuery counts it as a failed try.
        if (!Ite8291.LbAllowed(lbPid, p)) throw new InvalidOperationException("灯带白名单拦下一包,不发 " + BitConverter.ToString(p, 0, Math.Min(8, p?.Length ?? 0)));
        // The packet goes in after the report ID byte, so it may be at most lbBuf - 1 bytes long
        // or Array.Copy throws.
        var b = new byte[lbBuf];                // report ID 填 0
        Array.Copy(p, 0, b, 1, p.Length);
        lb!.SetFeature(b);
    }

    bool EnsureLb()
    {
        if (lb != null) return true;
        // Reconnects are tried at most once every FailLogSec (10 s), and not before the
        // write-failure backoff runs out.
        if ((DateTime.UtcNow - lbTry).TotalSeconds < FailLogSec || DateTime.UtcNow < lbRetryAt) return false;
        lbTry = DateTime.UtcNow;
        var (d, pid) = Ite8291.FindLightbar();
        if (d == null) { if (!lbLogged) { lbLogged = true; Log("没找到灯带 / Logo 设备(048D:7001 / 7000 / 6010,Usage Page FF03),只控键盘"); } return false; }
        try { lb = d.Open(); }
        catch (Exception e)
        {
            if (!lbLogged) { lbLogged = true; Log($"灯带 048D:{pid:X4} 打不开:{e.Message}(先退出机械革命控制中心)"); }
            lb = null; return false;
        }
        try { lb.WriteTimeout = 300; } catch { }
        // At least 9 bytes, so an 8-byte packet plus the report ID fits even if the device reports
        // a shorter length.
        lbPid = pid; lbBuf = Math.Max(9, d.GetMaxFeatureReportLength());
        // Clearing the last-shown colours makes the first frame after a connect go out even if the
        // colour has not changed.
        lbShown = null; lbLogged = false; logoShown = null;
        string prod = "";
        try { prod = d.GetProductName() ?? ""; } catch { }
        int outLen = 0;
        try { outLen = d.GetMaxOutputReportLength(); } catch { }
        string ver;
        if (LbQuery(Ite8291.LbVerQ, 128, out var vr)) ver = $"{vr[2]:X}.{vr[3]:X}.{vr[4]:X}.{vr[5]:X}";
        else ver = "读不到";
        // The zone byte is reply byte 2, or null when all three tries fail. zr can still hold the
        // last reply that did not match, and the dump shows it.
        lbZone = LbQuery(Ite8291.LbZoneQ, 162, out var zr) ? zr[2] : null;
        string dump = zr != null ? BitConverter.ToString(zr, 0, Math.Min(9, zr.Length)) : "无回包";
        // This is decided once per connection. A Logo write failure turns it off until the
        // lightbar reconnects.
        logoOn = Ite8291.LogoWanted(pid, lbZone);
        string zone = lbZone is int m ? Ite8291.LbZoneNames(m) : "读不到";
        string logoPart = !logoOn
            ? (Ite8291.LbLogo(pid, 0, 0, 0) == null ? $"{pid:X4} 没有分区,不发" : "A2 说没有 Logo 区,不发")
            : (lbZone != null ? "发 08 23(A2 说有 Logo)" : "试发 08 23(A2 读不到,按 uwcc 机械革命 7001 = hinge,logo 猜)");
        Ite8291.LbInfo = $"048D:{pid:X4} 产品名 {prod} 固件 {ver} 分区 A2={lbZone?.ToString() ?? "?"}({zone},回包 {dump}) " +
                         $"feature {lbBuf} / output {outLen} 字节;灯带 = 08 {Ite8291.LbMono(pid, 0, 0, 0).Item2[1]:X2} 整条单色(协议没有逐颗写法,不能左右流动);Logo:{logoPart}";
        Log($"灯带 / Logo 已连上(实验):{Ite8291.LbInfo};{d.DevicePath};只发 14 调色板 + 08 单色常亮(save = 0)");
        return true;
    }

    /// <summary>
    /// True only when the reply is longer than 5 bytes and byte 1 echoes the query. The 20 ms
    /// pauses mean a failed query costs at least 60 ms.
    /// </summary>
    bool LbQuery(byte[] q, byte echo, out byte[] r)     // 发查询 + 拉回包,至多试 3 次
    {
        r = null!;
        for (int t = 0; t < 3; t++)
        {
            try
            {
                LbTx(q);
                var b = new byte[lbBuf]; lb!.GetFeature(b); r = b;
                if (b.Length > 5 && b[1] == echo) return true;
            }
            catch { }
            System.Threading.Thread.Sleep(20);
        }
        return false;
    }

    void SendLb(byte[] rgb)
    {
        if (!SideBar.Follow("lights.ite8291-600b.")) { if (lb != null) DropLb(); return; }
        if (!EnsureLb()) return;
        (byte r, byte g, byte b) c = Ite8291.LightbarColor(rgb, Ite8291.LightbarMode, Ite8291.LightbarHex, Ite8291.LightbarBrightness, MasterBrightness, AnimationTime, Ite8291.LightbarSpeed);
        // An unchanged colour is skipped. Other non-black changes go out at most every 100 ms,
        // while black is exempt so switching off is immediate.
        if (lbShown == c || (!(c.r == 0 && c.g == 0 && c.b == 0) && (DateTime.UtcNow - lbSent).TotalMilliseconds < 100)) return;
        try
        {
            var (cmd, data) = Ite8291.LbMono(lbPid, c.r, c.g, c.b);
            LbTx(cmd); LbTx(data);
            if (lbShown == null) Log($"灯带第一帧已发(048D:{lbPid:X4} 颜色 {c.r:X2}{c.g:X2}{c.b:X2});如果灯带没变色 / 闪,请把 lights.log 和诊断信息发给作者");
            // Any successful write resets the backoff to 1 s.
            lbShown = c; lbSent = DateTime.UtcNow; lbBackoff = 1;
        }
        catch (Exception e)
        {
            Log($"灯带写失败:{e.Message},{lbBackoff:F0} 秒后重连(键盘照常)");
            // The backoff doubles after each failure: 1, 2, 4, 8, 16, then 30 s at most.
            DropLb(); lbRetryAt = DateTime.UtcNow.AddSeconds(lbBackoff); lbBackoff = Math.Min(30, lbBackoff * 2); return;
        }
        // Logo:只在第一帧 / 颜色变了的时候发。
        if (logoOn && logoShown != c)
        {
            try
            {
                // A null result throws here and lands in the catch below, which turns the Logo
                // off.
                var (cmd, data) = Ite8291.LbLogo(lbPid, c.r, c.g, c.b)!.Value;
                LbTx(cmd); LbTx(data);
                if (logoShown == null) Log($"Logo 第一帧已发(048D:{lbPid:X4} 14 03 01 + 08 23,颜色 {c.r:X2}{c.g:X2}{c.b:X2});Logo 还是不亮请在测试页回答,并发 lights.log + 诊断信息");
                logoShown = c;
            }
            catch (Exception e)
            {
                // Logo 失败不带累灯带;这次连接里不再重试。
                logoOn = false; Log("Logo 写失败:" + e.Message + ",这次不再发 Logo(灯带单色照旧,重连灯带后再试)");
                Ite8291.LbInfo += ";Logo 写失败已停:" + e.Message;
            }
        }
    }

    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        // The whitelist state follows the packet order of one stream, so a new stream starts from
        // default. Clearing shown forces the next frame to be written.
        stream = null; shown = null; st = default;
    }

    void DropLb()
    {
        try { lb?.Dispose(); } catch { }
        lb = null; lbShown = null; logoShown = null;
    }

    void Tx(bool feat, byte[] p)
    {
        if (!Ite8291.Allowed(feat, p, st)) throw new InvalidOperationException("白名单拦下一包,不发 " + BitConverter.ToString(p, 0, Math.Min(8, p?.Length ?? 0)));
        var b = new byte[feat ? featBuf : outBuf]; Array.Copy(p, 0, b, 1, p.Length);   // report ID 填 0
        const int n = 3;                                                                       // 出错立刻重发,至多 3 次
        // There are up to n attempts. The filter lets the last failure propagate, and the state
        // only moves on after a write succeeds.
        for (int t = 1; ; t++) try
        {
            if (feat) stream!.SetFeature(b); else stream!.Write(b);
            st = Ite8291.After(feat, p, st);
            return;
        }
        catch when (t < n) { Thread.Yield(); }
    }

    void Init()
    {
        // Order: prepare, then a blank 64-byte output report, then user mode. The timestamp keeps
        // WriteFrame from resending the mode for a second.
        Tx(true, Ite8291.Prepare);
        Tx(false, new byte[64]);
        Tx(true, Ite8291.UserMode(50));             // 亮度 50
        modeSent = DateTime.UtcNow;
    }

    void WriteFrame(byte[] frame, bool mode)
    {
        Tx(true, Ite8291.FrameHead);
        // The frame must be at least 512 bytes.
        for (int g = 0; g < 8; g++) Tx(false, frame.AsSpan(g * 64, 64).ToArray()); // 8 组 × 64 字节 = 128 颗 × 4 字节
        if (mode) { Tx(true, Ite8291.UserMode(50)); modeSent = DateTime.UtcNow; }  // 逐键模式探活报文:每秒重发一次,防控制器掉出 user mode
    }

    bool EnsureOpen() => Open(false);
    bool Open(bool force)
    {
        if (stream != null) return true;
        if (!force)
        {
            // Unforced opens happen at most once a second and never during backoff. The forced
            // reopen after a failed send skips both checks.
            if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
            if (DateTime.UtcNow < retryAt) return false;
        }
        lastTry = DateTime.UtcNow;
        HidDevice? d = null;
        try
        {
            d = Ite8291.Find();
            stream = d?.Open();
        }
        catch (Exception e) { if (!logged) Log("打开失败:" + e.Message); stream = null; }
        if (stream == null)
        {
            // logged keeps this to one entry until a connect succeeds.
            if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(048D:600B / 600A / 6006 / 6004 / CE00,Usage Page FF03,要 9 字节 feature + 65 字节 output)"); }
            Failed(); return false;
        }
        try { stream.WriteTimeout = 500; } catch { }
        featBuf = Math.Max(9, d!.GetMaxFeatureReportLength());
        outBuf = Math.Max(65, d!.GetMaxOutputReportLength());
        // frameAt = 0 means the first frame after a connect is not paced.
        st = default; shown = null; frameAt = 0; statN = 0; statLines = 0; statMs = statMax = 0; statAt = DateTime.UtcNow;
        try { Init(); }
        catch (Exception e) { LogFail($"进入逐键模式失败:{e.Message}(第 {fails + 1} 次连续失败,{(fails + 1 >= N ? $"{FastSec:F0} 秒" : "1 秒")}后再试)"); Drop(); Failed(); return false; }
        logged = false;
        string prod = ""; try { prod = d!.GetProductName() ?? ""; } catch { }
        var msg = $"灯光接口已连上(048D:{d.ProductID:X4},产品名 {prod},feature {featBuf} / output {outBuf} 字节,{d.DevicePath}),已进逐键模式(亮度 0x{50:X2},save = 0)";
        // Only the first connect is logged directly. Reconnects go through the LogFail throttle.
        if (!everOpened) { everOpened = true; Log(msg); }
        else LogFail("重连成功:" + msg);
        return true;
    }

    /// 连续失败 N 次后退避 SlowSec 秒。
    void Failed() { if (++fails >= N) retryAt = DateTime.UtcNow.AddSeconds(SlowSec); }

    long frameAt;                               // 上一帧开始发送的时刻(Stopwatch)
    bool logged, everOpened;
    int fails, failMuted;           // 连续失败次数 / 被压下没记的失败日志条数
    const int N = 3;
    const double FastSec = 3, SlowSec = 3;      // 每次发送失败立刻补发当前帧;连续 N 次后退避 SlowSec
    const double FailLogSec = 10;
    const int TxTries = 3;                      // 见 Tx
    DateTime statAt = DateTime.UtcNow;          // 10 秒统计:真实到达控制器的帧速 / 发送耗时
    int statN, statLines;
    double statMs, statMax;

    void LogFail(string s)
    {
        // Failures within 10 s of the last logged one are only counted, and the count is appended
        // to the next logged line.
        if ((DateTime.UtcNow - failLogAt).TotalSeconds < FailLogSec) { failMuted++; return; }
        Log(s + (failMuted > 0 ? $"(前 {FailLogSec:F0} 秒还有 {failMuted} 条同类没记)" : ""));
        failLogAt = DateTime.UtcNow; failMuted = 0;
    }

    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            var f = new byte[512];                  // 8 组 × 64 字节:128 颗,每颗 4 字节(首字节 0 + RGB)
            // At most 128 keys. Extra or trailing bytes are ignored, and keys with no input stay
            // black.
            int n = Math.Min(128, rgb.Length / 3);
            for (int i = 0; i < n; i++) { f[i*4+1] = rgb[i*3]; f[i*4+2] = rgb[i*3+1]; f[i*4+3] = rgb[i*3+2]; }
            // 节拍:距离上一帧不足 PaceMs 就先等。上一帧包括发送本身的耗时,所以外层线程睡多久都不会多出帧来。
            if (frameAt != 0) { var w = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds; if (w > 0.5) Delay.Ms(w); }
            frameAt = Stopwatch.GetTimestamp();
            // An identical frame within 1 s is not rewritten, but the lightbar still updates so
            // its animations keep running.
            if (shown != null && f.AsSpan().SequenceEqual(shown) && (DateTime.UtcNow - lastSent).TotalSeconds < 1) { SendLb(rgb); return true; }
            var mode = (DateTime.UtcNow - modeSent).TotalSeconds >= 1;
            var at = Stopwatch.GetTimestamp();
            try { WriteFrame(f, mode); }
            catch (Exception e)
            {
                LogFail($"发送失败(每包已重试 {TxTries} 次):{e.Message},关接口 100ms 后重连并补发当前帧");
                Drop(); Delay.Ms(100);
                // No mode packet in the resend, because the reopen's Init just sent one.
                if (!Open(true)) return false;                  // Open() 自己打标志;再标退避没意义
                try { WriteFrame(f, false); }
                catch (Exception e2) { LogFail($"重连后补发当前帧失败:{e2.Message}(第 {fails + 1} 次连续失败)"); Drop(); Failed(); return false; }
            }
            // When the first write failed, this includes the reconnect and the resend.
            var ms = Compat.Elapsed(at).TotalMilliseconds;
            fails = 0; retryAt = DateTime.MinValue;
            shown = f; lastSent = DateTime.UtcNow;
            SendLb(rgb);
            // At most 3 stat lines per connection. Example: 300 frames in a 10 s window logs 30.0
            // frames per second.
            if (statLines < 3) { statN++; statMs += ms; statMax = Math.Max(statMax, ms); var s = (DateTime.UtcNow - statAt).TotalSeconds; if (s >= FailLogSec) { Log($"10 秒统计:发了 {statN} 帧({statN/s:F1} 帧/秒),每帧发送平均 {statMs/Math.Max(1,statN):F1}ms / 最长 {statMax:F1}ms"); statN = 0; statMs = statMax = 0; statAt = DateTime.UtcNow; statLines++; } }
            return true;
        }
    }

    public double MasterBrightness { get; set; } = 1;  // 主界面总亮度(0..1)

    public bool Connected => stream != null;
    public int FrameMs => 10;                   // 帧头 + 8 组 output 约 10 个 USB 包
    public bool SelfPaced => true;              // Send() 内部自己按 PaceMs 控节拍

    /// <summary>
    /// The lock keeps a Send from running while the streams close. Clearing the backoff lets the
    /// next Send reopen after the 1 s gate.
    /// </summary>
    public void Release() { lock (io) { Drop(); DropLb(); fails = 0; retryAt = DateTime.MinValue; } }
}
