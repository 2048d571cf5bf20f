using System.Diagnostics;

namespace DeviceBattery;

internal sealed class Moon75Link : IFrameLink
{
    Moon75IO? io;
    long frameAt;
    bool started, loggedFail, quitting, missed;
    byte[]? prev;
    int stFrames, stRetry, stRebuild, stLines;
    public bool Connected => io != null;
    public int FrameMs => 33;
    readonly object lk = new();
    DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue, lastSent = DateTime.MinValue;
    readonly Moon75Trace trace = new();
    DateTime stAt = DateTime.UtcNow;
    readonly HiResWait wait = new();

    /// <summary>
    /// Even on process exit the user's settings still get a write-back attempt.
    /// </summary>
    public Moon75Link() => AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Quit(); } catch { } };
    static void Log(string s) => Moon75.Log(s);

    void Drop()
    {
        trace.Finish();
        io?.Dispose(); io = null; started = false; prev = null;
    }

    bool EnsureOpen()
    {
        if (io != null) return true;
        // At most one open attempt per second, and none before retryAt (30 s after a bad backup, 3
        // s after a send failure).
        if (quitting || (DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
        lastTry = DateTime.UtcNow;
        var t = Moon75IO.Open();
        if (t == null)
        {
            if (!loggedFail) { loggedFail = true; Log("找不到 / 打不开灯光接口(36B0:2018 FF60 / 0x61,要插线,先关掉 MR HUB 网页驱动)"); }
            return false;
        }
        io = t; started = false; prev = null; missed = false; loggedFail = false;

        byte[]? b; bool keep;
        // Lights pushed over an earlier connection are still unrestored. The backup taken before
        // them is kept so the right settings go back.
        lock (Moon75.StateLk) { b = Moon75.Backup; keep = Moon75.Dirty && b != null; }
        if (keep) { Log($"灯光接口已连上;上次推的灯还没写回,沿用之前的备份(灯效 {b![2]}),不重读"); return true; }

        var b1 = Moon75.ReadFunc(t);
        var b2 = Moon75.ReadFunc(t);
        // Both reads must agree and look sane. Otherwise there is no backup and no frames are
        // pushed, since nothing could be restored.
        if (b1 == null || b2 == null || !b1.AsSpan().SequenceEqual(b2) || !Moon75.Sane(b1))
        {
            var why = b1 == null || b2 == null ? "读不到" : !b1.AsSpan().SequenceEqual(b2) ? "两遍不一致" : "看着不对(" + Moon75.Hex(b1, 8) + ")";
            Log($"功能信息{why},不推灯(没有备份就没法照官方写回原灯效),30 秒后再试");
            lock (Moon75.StateLk) Moon75.Backup = null;
            Drop(); retryAt = DateTime.UtcNow.AddSeconds(30);
            return false;
        }
        lock (Moon75.StateLk) { Moon75.Backup = b1; }
        Log($"灯光接口已连上:已备份功能信息 128 字节(两遍一致,灯效 {b1[2]}、亮度 {b1[3]}:{Moon75.Hex(b1, 16)} …);每帧 2E 4 包(0~81 三块 + Home 130 一包),30fps,停止时写回");
        return true;
    }

    // 写一块 2E:回包 55 算成功,0F 直接算失败,没回包或别的状态就重发,最多 6 次。
    void W(int off, byte[] data)
    {
        for (var T = 0; T < 6; T++)
        {
            var p = Moon75.Pkt(0x2E, off, data.Length, data);
            // The trace records how many stale echoes Q skipped for this packet.
            byte[] r; var before = io!.IgnoredEchoes;
            // Only 20 ms per try, so a lost reply is retried within one 33 ms frame rather than
            // waited for.
            try { r = io.Q(p, null, 20); }
            catch { trace.Packet(p, Array.Empty<byte>(), io!.IgnoredEchoes - before); throw; }
            trace.Packet(p, r, io!.IgnoredEchoes - before);
            var st = r.Length > 7 ? r[7] : (byte)0;
            if (st == 0x55) return;
            if (r.Length != 0 && st == 0x0F) throw new RealtimeFail($"off {off} 回包状态 0F(失败)");
            if (stRetry < 30) Log($"off {off} {(r.Length == 0 ? "20ms 没回包" : "回包状态 " + st.ToString("X2"))},重发(第 {T + 1} 次)");
            stRetry++;
            // A missing reply retries after 2 ms; an unexpected status waits 50 ms.
            if (r.Length == 0) Delay.Ms(2); else Thread.Sleep(50);
        }
        throw new RealtimeFail($"off {off} 重发 6 次都不行");
    }

    sealed class RealtimeFail(string m) : Exception(m);

    // 一帧:键灯按 56 字节一块从 off 0 写起,最后写 Home(off 260)。
    void WriteFrame(byte[] k, byte[] h)
    {
        // The 164 key bytes go out as 56 + 56 + 52 at offsets 0, 56 and 112, then Home at 260:
        // four packets per frame.
        for (var t = 0; t < k.Length; t += 56) W(t, k[t..Math.Min(k.Length, t + 56)]);
        W(0x104, h);
    }

    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            if (quitting || !EnsureOpen()) return false;
            try
            {
                if (!started) { var r = io!.Q(Moon75.Pkt(0x10), null); started = true; if (r.Length == 0) Log("开始同步(10)没回应"); }
                else if ((DateTime.UtcNow - lastSent).TotalMilliseconds > 250) { io!.Q(Moon75.Pkt(0x10), null); Log($"隔了 {(int)(DateTime.UtcNow - lastSent).TotalMilliseconds} ms,补发 10"); }
                var x = Moon75.Encode(rgb);
                var f = new byte[x.kb.Length + x.hb.Length];
                x.kb.CopyTo(f, 0); x.hb.CopyTo(f, x.kb.Length);
                // An identical frame is skipped only if the last one got through and was sent
                // under 150 ms ago, so a still picture keeps being refreshed.
                if (!missed && prev != null && f.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSent).TotalSeconds < 0.15) return true;
                // Frames are spaced at least 33 ms apart, about 30 per second.
                if (frameAt != 0) { var e = Compat.Elapsed(frameAt).TotalMilliseconds; if (e < 33) wait.Ms(33 - e); }
                frameAt = Stopwatch.GetTimestamp();
                // Dirty is set before writing, so even a partly written frame is restored at stop.
                lock (Moon75.StateLk) { Moon75.Dirty = true; }

                trace.Frame(rgb);
                missed = false;
                try { WriteFrame(x.kb, x.hb); }
                catch (RealtimeFail e)
                {
                    stRebuild++;
                    Log(e.Message + ",重开会话(10)整帧重写");
                    // After reopening the session the whole frame is rewritten once; a second
                    // failure gives up this frame only.
                    io!.Q(Moon75.Pkt(0x10), null);
                    try { WriteFrame(x.kb, x.hb); }
                    catch (RealtimeFail e2) { Log("重开后还是写不进:" + e2.Message + ",这帧放弃"); missed = true; }
                }
                // A missed frame clears prev so the next frame is never skipped as a duplicate.
                prev = missed ? null : f; lastSent = DateTime.UtcNow;
                stFrames++;
                // At most five statistics lines, one per 60 s.
                if (stLines < 5 && (DateTime.UtcNow - stAt).TotalSeconds >= 60)
                {
                    Log($"60 秒 {stFrames} 帧,重发 {stRetry} 次,重开会话 {stRebuild} 次");
                    stFrames = stRetry = stRebuild = 0; stAt = DateTime.UtcNow; stLines++;
                }
                trace.FrameResult(!missed);
                return !missed;
            }
            catch (Exception e)
            {
                trace.FrameResult(false);
                trace.Finish();
                Log("发送失败:" + e.Message + ",3 秒后重连");
                // Dirty and Backup are left untouched, so the reconnect reuses the backup.
                Drop(); retryAt = DateTime.UtcNow.AddSeconds(3);
                return false;
            }
        }
    }

    void Finish(string why)
    {
        trace.Finish();
        bool d; lock (Moon75.StateLk) { d = Moon75.Dirty; }
        if (d)
        {
            // With no open stream, a temporary one is opened just for the write-back.
            if (io != null) Moon75.Restore(io, why);
            else if (Moon75IO.Open() is { } t) { using (t) Moon75.Restore(t, why); }
            else Log(why + ":键盘不在,没法写回;插回后下次停止时写回");
        }
        Drop();
    }

    public void Release() { lock (lk) Finish("停止发送"); }
    public void Stopped() { lock (lk) Finish("停止灯效"); }
    /// <summary>
    /// Drops without writing back. Dirty stays set, so the next connection keeps the backup.
    /// </summary>
    public void Reset() { lock (lk) Drop(); } // 下一帧重连

    void Quit()
    {
        lock (lk)
        {
            // Set before Finish so no later Send reopens the device.
            quitting = true;
            Finish("退出 Peldera");
        }
    }
}
