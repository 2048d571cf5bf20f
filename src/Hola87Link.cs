/*
 * Pushes RGB frames one way to a HID lighting interface. Send opens the stream on demand through
 * EnsureOpen, splits each 324-byte colour buffer into six 64-byte F0–F5 packets, and passes every
 * packet through the Hola87.Allowed check in Put before writing it. After connecting, the start
 * packet goes out first; a background keeper thread then resends the last frame whenever 200 ms
 * pass without a write. Stream, frame and keeper state are all shared under lk, and Close bumps
 * keepGen and drops the stream so the next Send reconnects.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace DeviceBattery;

/// <summary>
/// hola 87 是纯单向灯(无回包)。
/// 协议:vendor 页 64 字节 output。
/// 开始: 页眉 + 09 | 色帧: 页眉 + F{i} + 54 字节 RGB,每个 F0~F5 分区各推一帧
/// 静态画面每 200ms 补发上一帧。
/// </summary>
internal sealed class Hola87Link : IFrameLink
{
    private readonly object lk = new();
    private readonly int pid;
    private readonly string tag;
    private HidSharp.HidStream stream;
    private DateTime lastTry = DateTime.MinValue;
    private long frameAt;
    private bool logged;
    private byte[] prev;
    private DateTime lastWrite = DateTime.MinValue;
    /// <summary>
    /// Generation counter: each keeper thread keeps the value it started with and exits once Close
    /// or a newer StartKeeper changes it.
    /// </summary>
    private int keepGen;
    private int keepN;
    private int frames;
    const double KeepMs = 200;
    public Hola87Link(int pid, string tag) { this.pid = pid; this.tag = tag; }
    public bool Connected => stream != null; public int FrameMs=>33;
    void Log(string s) { try { var d = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Peldera"); System.IO.Directory.CreateDirectory(d); System.IO.File.AppendAllText(System.IO.Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n"); } catch { } }
    void Put(byte[] p)
    {
        if (!Hola87.Allowed(p)) { Log("白名单拦下 " + string.Join(" ", p.Take(6).Select(b => b.ToString("X2")))); throw new InvalidOperationException("不在白名单"); }
        // The buffer is 65 bytes: byte 0 stays 0 as the report ID slot HidSharp expects first, and
        // the 64-byte packet follows.
        var r = new byte[65]; Array.Copy(p, 0, r, 1, 64); stream.Write(r);
    }
    /// <summary>一整帧 = 6 个 64 字节 output:F0~F5 各 54 字节</summary>
    void WriteFrame(byte[] col) { for (int i = 0; i < 6; i++) { var p = new byte[64]; Array.Copy(Hola87.Head, p, 4); p[4] = (byte)(0xF0 + i); Array.Copy(col, i * 54, p, 5, 54); Put(p); } lastWrite = DateTime.UtcNow; }
    bool EnsureOpen()
    {
        lock (lk) if (stream != null) return true;
        // Open attempts are throttled to one per second; calls in between return false without
        // touching the device.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false; lastTry = DateTime.UtcNow;
        HidSharp.HidStream s = null; try { s = Hola87.Find(pid)?.Open(); } catch { s = null; }
        // logged keeps the not-found line to a single entry until a successful connect clears it.
        if (s == null)
        { if (!logged) { logged = true; Log("找不到 / 打不开灯光接口(vendor 页 64 字节 output,要插线)"); } return false; }
        try { s.WriteTimeout = 300; } catch { }
        lock (lk)
        {
            stream = s;
            try
            {
                // 开始灯效:连上先发
                var p = new byte[64]; Array.Copy(Hola87.Head, p, 4); p[4] = 0x09; Put(p);
            }
            catch (Exception e) { Log("发 AA 55 CC 33 09 失败:" + e.Message); try { s.Dispose(); } catch { } stream = null; logged = true; return false; }
            // With prev cleared, the keeper has nothing to resend until the first new frame
            // arrives.
            logged = false; prev = null; frames = 0; keepN = 0;
        }
        Thread.Sleep(20); // 释放锁再 sleep,别卡 Send 推帧
        Log($"灯光接口已连上(1A2C:{pid:X4}),已发 AA 55 CC 33 09;静态画面 {KeepMs:0}ms 补发");
        StartKeeper(); return true;
    }
    void StartKeeper()
    {
        int my; lock (lk) my = ++keepGen;
        new Thread(() =>
        {
            while (true) { Thread.Sleep(30); lock (lk) { if (keepGen != my) break; if (stream == null || prev == null || (DateTime.UtcNow - lastWrite).TotalMilliseconds < KeepMs) continue; try { WriteFrame(prev); keepN++; } catch (Exception e) { Log("补发失败:" + e.Message); } } }
        })
        { IsBackground = true, Name = "hola87-keep" }.Start();
    }
    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen()) return false;
        var col = new byte[324]; Array.Copy(rgb, col, Math.Min(324, rgb.Length));
        lock (lk)
        {
            if (stream == null) return false;
            // An unchanged frame within 200 ms of the last write is skipped but still counts as
            // success; once 200 ms pass, the keeper resends it anyway.
            if (prev != null && prev.AsSpan().SequenceEqual(col) && (DateTime.UtcNow - lastWrite).TotalMilliseconds < KeepMs) return true;
            // Spaces writes at least 33 ms apart: a frameAt of 0 yields 1e9, so the first frame
            // never waits; with 20 ms elapsed, Delay.Ms gets 13.
            double el = frameAt == 0 ? 1e9 : Compat.Elapsed(frameAt).TotalMilliseconds;
            if (el < 33) Delay.Ms(33 - el);
            frameAt = Stopwatch.GetTimestamp();
            // A failed write closes the link; the next Send reopens it, subject to the one-second
            // throttle.
            try { WriteFrame(col); } catch (Exception e) { Log("发送失败,断开重连:" + e.Message); Close(); return false; }
            prev = col; if (++frames == 1) Log("开始推 F0~F5 实时帧");
            return true;
        }
    }
    void Close()
    {
        lock (lk)
        {
            keepGen++;
            // 不发任何“灭灯/停止”包——hola 87 的结束标识会把灯效停成死色
            if (stream != null) Log($"停止发送(推了 {frames} 帧,补发 {keepN} 次),键盘自己回原灯效");
            try { stream?.Dispose(); } catch { }
            stream = null; prev = null;
        }
    }
    public void Release() => Close();
}
