/*
 * Drives the 108S lighting interface like the one-way link, with F0–F5 frames, whitelist checks in
 * Put, a 200 ms keeper thread and 33 ms pacing, but also reads the board's lighting mode with a 0E
 * request. EnsureOpen reads the mode right after opening. If it is neither 0xAA nor unreadable,
 * AutoMusic sends the 07 AA packet once and rereads it. Send rereads the mode every two seconds.
 * Each read updates the shared Ikbc108.Issue text, and Close clears it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace DeviceBattery;

internal sealed class Ikbc108Link : IFrameLink
{
    const string tag = Ikbc108.Tag;
    const double KeepMs = 200, ModeEverySec = 2;
    readonly object lk = new();
    HidSharp.HidStream stream;
    DateTime lastTry = DateTime.MinValue, lastWrite = DateTime.MinValue, modeAt = DateTime.MinValue;
    long frameAt;
    bool logged;
    byte[] prev;
    int keepGen, keepN, frames;
    bool autoTried; // 这次打开只自动切一次
    int? lastMode = -1; // 上一次读到的值(-1=从没读过),变了才写一行日志

    public bool Connected => stream != null;
    public int FrameMs => 33;

    void Log(string s) { try { var d = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Peldera"); System.IO.Directory.CreateDirectory(d); System.IO.File.AppendAllText(System.IO.Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n"); } catch { } }

    void Put(byte[] p)
    {
        if (!Ikbc108.Allowed(p)) { Log("白名单拦下 " + string.Join(" ", p.Take(6).Select(b => b.ToString("X2")))); throw new InvalidOperationException("不在白名单"); }
        // Byte 0 of the 65-byte buffer stays 0 as the report ID slot; the 64-byte packet follows
        // it.
        var r = new byte[65]; Array.Copy(p, 0, r, 1, 64); stream.Write(r);
    }

    /// <summary>一整帧 = 6 个 64 字节 output 报告(F0~F5)</summary>
    void WriteFrame(byte[] col)
    {
        for (int i = 0; i < 6; i++)
        {
            var p = new byte[64]; Array.Copy(Hola87.Head, p, 4);
            p[4] = (byte)(0xF0 + i);
            // Example: i = 2 copies col[108..161] into p[5..58] with p[4] = 0xF2; bytes 59..63
            // stay 0, which Ikbc108.Allowed requires for F0–F5 packets.
            Array.Copy(col, i * 54, p, 5, 54);
            Put(p);
        }
        lastWrite = DateTime.UtcNow;
    }

    /// <summary>读灯光模式 0E,回包 [14] 是当前灯效(AA = 音乐律动);250ms 内没读到返回 null</summary>
    int? ReadMode()
    {
        var o = new byte[64]; Array.Copy(Hola87.Head, o, 4); o[4] = 0x0E;
        try { Put(o); } catch { return null; }
        // Reads in 50 ms slices until 250 ms pass; a slice timeout just retries, while any other
        // read error or a failed 0E write gives null.
        var until = DateTime.UtcNow.AddMilliseconds(250);
        var b = new byte[65];
        try { stream.ReadTimeout = 50; } catch { }
        while (DateTime.UtcNow < until)
        {
            int n; try { n = stream.Read(b, 0, b.Length); } catch (TimeoutException) { continue; } catch { return null; }
            // Example: a 65-byte read starting 00 AA gives o2 = 1, so the mode comes from b[15];
            // without the prefix it comes from b[14].
            int o2 = n > 0 && b[0] == 0 && n >= 16 && b[1] == 0xAA ? 1 : 0; // 可能带报告号前缀 00
            // Replies that are too short or lack AA 55 CC 33 0E at the offset are skipped, and
            // reading continues until the deadline.
            if (n < o2 + 15 || b[o2] != 0xAA || b[o2 + 1] != 0x55 || b[o2 + 2] != 0xCC || b[o2 + 3] != 0x33 || b[o2 + 4] != 0x0E) continue;
            return b[o2 + 14];
        }
        return null;
    }

    /// <summary>读一次灯光模式,变了才写一行日志,返回这次读到的值(null = 0E 没读到)</summary>
    int? CheckMode()
    {
        modeAt = DateTime.UtcNow;
        var m = ReadMode();
        // lastMode starts at -1, so the first read after each open is always logged, even when it
        // is null.
        if (m != lastMode)
        {
            Log("键盘灯效 " + (m is int v
                ? (v == 0xAA ? "音乐律动(能控灯)" : $"0x{v:X2}(不是音乐律动,推的帧不会显示)")
                : "0E 没回包"));
            lastMode = m;
        }
        // Issue is cleared when the mode is 0xAA or unreadable and set to ModeHint otherwise; this
        // overwrites SwitchingHint set by AutoMusic.
        Ikbc108.Issue = m is null or 0xAA ? null : Ikbc108.ModeHint;
        return m;
    }

    /// <summary>读到 0xAA 或没读到就不动;读到别的灯效就自动发一次 07 AA 切到音乐律动,1 秒后再读确认;切不过去就提示去官方驱动切</summary>
    void AutoMusic(int? m)
    {
        // Only the first non-AA reading per open attempts a switch; autoTried is reset only in
        // EnsureOpen.
        if (m is null or 0xAA || autoTried) return;
        autoTried = true;
        // Ikbc108.LastAuto is static, so the AutoEverySec spacing holds across every link instance
        // and across reconnects.
        var ago = (DateTime.UtcNow - Ikbc108.LastAuto).TotalSeconds;
        if (ago < Ikbc108.AutoEverySec)
        {
            Log($"键盘灯效 0x{m:X2},{ago:0} 秒前刚自动切过(10 分钟内最多 1 次),这次不发 07,请用户去官方驱动切");
            Ikbc108.Issue = Ikbc108.ModeHint;
            return;
        }
        Ikbc108.Issue = Ikbc108.SwitchingHint;
        Ikbc108.LastAuto = DateTime.UtcNow;
        try { Put(Ikbc108.Music07); } catch (Exception e) { Log("发 07 AA(切音乐律动)失败:" + e.Message); Ikbc108.Issue = Ikbc108.ModeHint; return; }
        Log($"键盘灯效 0x{m:X2},已发一次 07 AA(同官方网页驱动切「音乐律动」),等 1 秒确认");
        // The wait and the reread run while EnsureOpen holds lk, so the keeper thread and other
        // Send callers block for about a second.
        Thread.Sleep(1050);
        var now = CheckMode();
        if (now == 0xAA) { Log("已自动切到音乐律动(0E[14] = AA);停止后键盘自己回原灯效"); return; }
        Log("切换后 0E 仍不是 AA(" + (now is int v ? $"0x{v:X2}" : "没回包") + "),不再自动发,提示用户去官方驱动切");
        Ikbc108.Issue = Ikbc108.ModeHint;
    }

    bool EnsureOpen()
    {
        lock (lk) if (stream != null) return true;
        // Open attempts are throttled to one per second; calls in between return false.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        HidSharp.HidStream s = null;
        try { s = Ikbc108.Find()?.Open(); } catch { s = null; }
        if (s == null)
        {
            if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(FF02 / 2,产品名 ikbc USB / 108S-USB,要插线)"); }
            return false;
        }
        try { s.WriteTimeout = 300; } catch { }
        lock (lk)
        {
            // Per-connection reset: lastMode = -1 forces a fresh mode log line, and autoTried =
            // false allows one new switch attempt.
            stream = s; logged = false; prev = null; frames = 0; keepN = 0; lastMode = -1; autoTried = false;
            // 不发 09;不在音乐律动就先切 07 AA
            AutoMusic(CheckMode());
        }
        Log($"灯光接口已连上(1A2C:{Ikbc108.Pid:X4}),不发 09,不在音乐律动时自动发一次 07 AA;静态画面 {KeepMs:0}ms 补发,每 {ModeEverySec:0} 秒读一次 0E");
        StartKeeper();
        return true;
    }

    /// <summary>键盘侧补发上一帧(满 200ms),和官方一样不判重</summary>
    void StartKeeper()
    {
        int my; lock (lk) my = ++keepGen;
        new Thread(() =>
        {
            while (true)
            {
                Thread.Sleep(30);
                lock (lk)
                {
                    // Exits once Close or a newer StartKeeper has changed keepGen.
                    if (keepGen != my) break;
                    if (stream == null || prev == null || (DateTime.UtcNow - lastWrite).TotalMilliseconds < KeepMs) continue;
                    try { WriteFrame(prev); keepN++; } catch (Exception e) { Log("补发失败:" + e.Message); }
                }
            }
        })
        { IsBackground = true, Name = "ikbc108-keep" }.Start();
    }

    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen()) return false;
        var col = new byte[324]; Array.Copy(rgb, col, Math.Min(324, rgb.Length));
        lock (lk)
        {
            if (stream == null) return false;
            // The mode read runs before the duplicate check, so it happens even while the frame is
            // unchanged; it only updates Issue and never retries the switch.
            if ((DateTime.UtcNow - modeAt).TotalSeconds >= ModeEverySec) CheckMode(); // 每 2 秒读一次 0E
            if (prev != null && prev.AsSpan().SequenceEqual(col) && (DateTime.UtcNow - lastWrite).TotalMilliseconds < KeepMs) return true;
            double el = frameAt == 0 ? 1e9 : Compat.Elapsed(frameAt).TotalMilliseconds;
            // Example: with 20 ms since the last frame, Delay.Ms gets 13; frameAt of 0 yields 1e9,
            // so the first frame never waits.
            if (el < 33) Delay.Ms(33 - el);
            frameAt = Stopwatch.GetTimestamp();
            // A failed write closes the link; the next Send reopens it after the one-second
            // throttle, rereading the mode.
            try { WriteFrame(col); } catch (Exception e) { Log("发送失败,断开重连:" + e.Message); Close(); return false; }
            prev = col; if (++frames == 1) Log("开始推 F0~F5 实时帧");
            return true;
        }
    }

    void Close()
    {
        lock (lk)
        {
            keepGen++; // 让补发线程退出;键盘自己会回到原来的灯效
            if (stream != null) Log($"停止发送(推了 {frames} 帧,补发 {keepN} 次)");
            try { stream?.Dispose(); } catch { }
            // Clearing Issue removes the mode hint from the status text while disconnected.
            stream = null; prev = null; Ikbc108.Issue = null;
        }
    }
    public void Release() => Close();
}
