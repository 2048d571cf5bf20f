using System;
using HidSharp;

namespace DeviceBattery;

/// <summary>句柄失败只在本适配器内清理；失败后停发，等 Release 后再重试。</summary>
sealed class MsiGk600Link : IFrameLink
{
    private readonly object gate = new();
    private HidStream? stream;
    private bool failed;
    private DateTime retry;
    private DateTime sent;
    /// <summary>
    /// 34 ms is about 29 frames per second; 100 ms while typing yield is active.
    /// </summary>
    public int FrameMs => TypingYieldWindow.Active(MsiGk600.Id) ? 100 : 34;
    public bool TypingYieldUsesActivity => true;
    public bool Connected => stream != null && !failed;

    public bool Send(byte[] rgb)
    {
        lock (gate)
        {
            // A failure latches until Release, with no reopen in between.
            if (failed) return false;
            try
            {
                if (stream == null)
                {
                    // Reopen attempts are limited to one per second.
                    if (DateTime.UtcNow < retry) return false;
                    retry = DateTime.UtcNow.AddSeconds(1);
                    var d = MsiGk600.Find();
                    if (d == null) return false;
                    // 1 s timeouts make a stalled device throw instead of holding the lock.
                    stream = d.Open(); stream.WriteTimeout = 1000; stream.ReadTimeout = 1000;
                }
                var pause = FrameMs - (DateTime.UtcNow - sent).TotalMilliseconds;
                if (pause > 0) Delay.Ms(pause);
                // The stamp is taken before the transfer, so pacing counts from each frame's
                // start.
                sent = DateTime.UtcNow;
                if (MsiGk600Protocol.Send(rgb, Put, Get, ms => Delay.Ms(ms))) return true;
            }
            catch (Exception e)
            {
                KMLog.Write($"GK600 收发失败 0x{e.HResult:X8}", "[" + MsiGk600.Id + "]");
            }
            // Reached on a false protocol result as well as on an exception.
            failed = true;
            Drop();
            KMLog.Write("帧或状态失败，已停发；请停止播放并重新插线后重试", "[" + MsiGk600.Id + "]");
            return false;
        }
    }

    private void Put(byte[] body)
    {
        var p = new byte[65];
        body.CopyTo(p, 1);
        stream!.SetFeature(p);
    }

    private byte[] Get()
    {
        var p = new byte[65];
        stream!.GetFeature(p);
        return p[1..];
    }

    private void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
    }

    public void Release()
    {
        lock (gate)
        {
            Drop();
            failed = false;
        }
    }
}
