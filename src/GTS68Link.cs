/*
 * Drives one model's light port over a HID stream. Send opens the device lazily and sends 6A once
 * to take external control. It then sends only the 5F packets that changed since the previous
 * frame, waiting for each echo. Release sends 6B to hand control back and is also hooked to
 * process exit. Both run under the io lock, and an exception while sending closes the stream
 * through Drop, so a later Send reopens it and sends 6A again.
 */
using HidSharp;
namespace DeviceBattery;

/// <summary>
/// GTS68 的灯光口:一个 5F 包是 9 颗灯的 HSV,每个包各自等回显。
/// 首帧前发 6A 进入外部控制,停止时发 6B 恢复原灯效。
/// </summary>
sealed class GTS68Link : IFrameLink, IDualLedLink
{
    const double MinGapMs = 33.333333333333336, FullEverySec = 3;  // 帧间距下限;每 3 秒整帧重发一次
    public (double Dx, double Dy)? DualDy => (0.25, -0.25);
    public byte[] AltFrame { get; set; }
    readonly int pid;
    readonly string tag;
    HidStream stream;
    readonly object io = new();
    /// <summary>
    /// logged limits the open-failure message to once per run of failures; started records that 6A
    /// went out on the current stream.
    /// </summary>
    bool logged, started;
    DateTime lastTry = DateTime.MinValue, lastFull = DateTime.MinValue;
    int timeouts, statN, statPk; double statMs, statMax; DateTime statAt = DateTime.UtcNow;
    List<byte[]> prev = new();   // 上一帧已发的包,用于去重

    DateTime lastSend = DateTime.MinValue;

    public GTS68Link(int pid, string tag)
    {
        this.pid = pid;
        this.tag = tag;
        // The exit hook hands control back even if Release is never called; any exception there is
        // swallowed.
        AppDomain.CurrentDomain.ProcessExit += delegate { try { Release(); } catch { } };
    }

    public bool Connected => stream != null;
    public int FrameMs => 33;

    void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }

    /// <summary>发一个包,等命令头相同的回显。不在白名单的包直接拦下。</summary>
    bool Req(byte[] p, int waitMs = 60)
    {
        if (!GTS68.Allowed(p)) { Log("拦下不在白名单的包 " + string.Join(" ", p.Take(4).Select(b => b.ToString("X2")))); throw new InvalidOperationException("不在白名单"); }
        var buf = new byte[33];
        var o = new byte[33]; Array.Copy(p, 0, o, 1, 32);   // HID 报告 ID = 0
        stream.Write(o);
        DateTime deadline = DateTime.UtcNow.AddMilliseconds(waitMs);
        while (DateTime.UtcNow < deadline)
        {
            // Each read waits only for what remains of waitMs, at least 1 ms; a timeout ends the
            // wait with false.
            stream.ReadTimeout = Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds);
            int n; try { n = stream.Read(buf); } catch (TimeoutException) { break; }
            int off = n == 33 ? 1 : 0;   // 带/不带报告 ID 前缀
            // A reply counts only when its first four bytes match, so a 5F echo must carry the
            // same start and count; other reports are skipped.
            if (n - off >= 4 && buf[off] == p[0] && buf[off + 1] == p[1] && buf[off + 2] == p[2] && buf[off + 3] == p[3]) return true;
        }
        return false;
    }

    void Drop() { try { stream?.Dispose(); } catch { } stream = null; started = false; prev = new(); }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 2) return false;   // 两秒最多试一次
        lastTry = DateTime.UtcNow;
        try { var d = GTS68.Find(pid); stream = d?.Open(); } catch { stream = null; }
        if (stream == null)
        {
            if (!logged) { logged = true; Log($"找不到 / 打不开灯光接口(36F9:{pid:X4} 0xFF60 / 0x61,要插线)"); }
            return false;
        }
        stream.WriteTimeout = 200;
        // A fresh stream starts outside external control with no previous frame, so the next Send
        // sends 6A and a full frame.
        logged = false; started = false; prev = new(); timeouts = 0; statN = 0; statMs = 0; statAt = DateTime.UtcNow;
        return true;
    }


    /// <summary>
    /// 一帧 = 16 个 5F 包,每包等回显。与上一帧字节相同的包不再发;每 3 秒或包数变化时整帧重发。
    /// 每 10 秒记一次统计。
    /// </summary>
    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            try
            {
                if (!started)
                {
                    var on = new byte[32]; on[0] = 0x6A;   // SW_MODE ON
                    if (!Req(on, 300)) Log("6A(进入外部控制)没收到回显,照样往下发");
                    started = true;
                    prev = new List<byte[]>();
                    Log("已进入外部控制模式(6A);5F HSV 每包 9 颗 × 16 包,每包等回显;停止发 6B 恢复");
                }
                // Calls closer together than MinGapMs return true without sending anything; 6A is
                // still sent before this check.
                if ((DateTime.UtcNow - lastSend).TotalMilliseconds < MinGapMs) return true;
                lastSend = DateTime.UtcNow;
                var list = GTS68.Packets(rgb, AltFrame);
                // prev is empty after open, Drop or Release, so the count differs and the whole
                // frame is sent; this also keeps prev[i] in range.
                bool full = (DateTime.UtcNow - lastFull).TotalSeconds > FullEverySec || prev.Count != list.Count;
                var t0 = DateTime.UtcNow;     // 整帧计时
                for (int i = 0; i < list.Count; i++)
                    if (full || !list[i].AsSpan().SequenceEqual(prev[i]))
                    {
                        statPk++;
                        if (!Req(list[i]))
                        {
                            timeouts++;
                            // A missing echo doesn't fail the frame; it is logged on the first
                            // miss and every 200th after that.
                            if (timeouts == 1 || timeouts % 200 == 0) Log($"5F 没收到回显(累计 {timeouts} 次)");
                        }
                    }
                prev = list;
                if (full) lastFull = DateTime.UtcNow;
                var ms = (DateTime.UtcNow - t0).TotalMilliseconds;
                statN++; statMs += ms; statMax = Math.Max(statMax, ms);
                if ((DateTime.UtcNow - statAt).TotalSeconds >= 10)
                {
                    Log($"10 秒统计:{statN} 帧 {statPk} 包,每帧发送平均 {statMs / Math.Max(1, statN):F1}ms、最长 {statMax:F1}ms,没回显累计 {timeouts} 次");
                    statN = 0; statMs = 0; statMax = 0; statPk = 0; statAt = DateTime.UtcNow;
                }
                return true;
            }
            catch (Exception e) { Log("发送失败:" + e.Message); Drop(); return false; }
        }
    }

    /// <summary>停止:进过 6A 才发 6B,恢复原灯效。</summary>
    public void Release()
    {
        lock (io)
        {
            // No 6B is sent without a prior 6A, so a device never switched to external control is
            // left as it was.
            if (!started || stream == null) return;
            try { var off = new byte[32]; off[0] = 0x6B; Req(off, 300); Log("已发 6B,恢复原灯效"); }
            catch (Exception e) { Log("6B 失败:" + e.Message); Drop(); }
            // Clearing started makes a second Release do nothing, and the next Send takes control
            // again; the stream stays open.
            started = false; prev = new();
        }
    }
}
