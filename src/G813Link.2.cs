/*
 * Streams per-key colours to the keyboard in 20-byte HID reports. Send only stores the newest
 * frame and wakes a dedicated sender thread, which runs Push or DoRelease; Release hands its
 * request to that same thread and waits for it. Push opens the device on demand, switches it into
 * host control and sends only changed keys, grouped by colour. A reader thread, started with each
 * new stream, publishes the latest reply for Req and counts the acknowledgements and errors that
 * Fire uses to cap packets in flight.
 */
using System;
using System.Linq;
using System.Threading;
using System.Runtime.Versioning;
using System.Collections.Concurrent;
using HidSharp;

namespace DeviceBattery;

/// <summary>G813 无线键盘(046D:C33F)的 HID Feature 协议联动：Lightsync per-key RGB</summary>
internal sealed class G813Link : IFrameLink
{
    HidStream? stream;
    DateTime lastTry = DateTime.MinValue;
    /// <summary>
    /// These are the indices the device returns for ids 0x8081 and 0x8100. pk addresses every
    /// colour packet and ob the control-mode request; 0 means the lookup failed.
    /// </summary>
    byte pk, ob;
    bool host;
    byte[] prev = Array.Empty<byte>();
    double lastFull;
    int sent, acked, errs;
    byte[]? reply;
    readonly System.Threading.AutoResetEvent ackEv = new(false);
    readonly System.Threading.ManualResetEventSlim replyEv = new(false); // Set 后留住信号，避免请求线程错过
    System.Threading.Thread? reader;
    readonly object q = new();
    readonly System.Threading.AutoResetEvent wake = new(false);
    readonly System.Threading.AutoResetEvent released = new(false);
    byte[]? pending;
    bool wantRelease;
    System.Threading.Thread? sender;

    public bool Connected => stream != null;

    static HidDevice? FindDevice()
        => HidFind.Find(G813.Vid, G813.Pid, null, 20, null, null);

    /// <summary>把灯光控制交还给键盘板载模式</summary>
    public static void RestoreOnboard()
    {
        try
        {
            using var s = FindDevice()?.Open();
            if (s == null) return;
            s.ReadTimeout = 300; s.WriteTimeout = 300;
            // This is the same lookup as Feature(0x8100): the payload is the id's high and low
            // byte, and a reply with byte 2 equal to 0 carries the index in byte 4.
            s.Write(Packet(0, 0, new byte[] { 0x81, 0 }));
            var buf = new byte[20];
            var dl = DateTime.UtcNow.AddMilliseconds(400);
            byte idx = 0;
            while (DateTime.UtcNow < dl)
                if (s.Read(buf) >= 5 && buf[0] == 0x11 && buf[2] == 0) { idx = buf[4]; break; }
            // Writes the same fn 1 value 1 request as DoRelease, but on a separately opened
            // stream, so no instance is needed. If no index arrived, nothing is written.
            if (idx != 0) s.Write(Packet(idx, 1, new byte[] { 1 }));
        }
        catch { }
    }

    static byte[] Packet(byte idx, int fn, byte[] p)
    {
        var r = new byte[20]; r[0] = 0x11; r[1] = 255; r[2] = idx;
        // The function number goes in the high nibble above 0x0A, so fn 6 gives 0x6A. The payload
        // is cut to 16 bytes, which fn 6 (3 colour bytes + 13 zones) and fn 1 (4 keys × 4 bytes)
        // fill exactly.
        r[3] = (byte)((fn << 4) | 0x0A);
        Array.Copy(p, 0, r, 4, Math.Min(p.Length, 16));
        return r;
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Failed opens are retried at most once per second, so a missing keyboard does not cost a
        // device search on every frame.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        try { stream = FindDevice()?.Open(); } catch { stream = null; }
        if (stream == null) return false;
        stream.WriteTimeout = 200;
        stream.ReadTimeout = -1; // 后台线程阻塞读，不用超时轮询
        var s = stream;
        // The reader must run before Feature, because Req waits for replies that only the reader
        // delivers. It keeps its own reference to the stream and exits once a read throws anything
        // other than a timeout, for example after Drop disposes the stream.
        reader = new System.Threading.Thread(() => ReadLoop(s)) { IsBackground = true, Name = "g813.read" };
        reader.Start();
        pk = Feature(0x8081);
        ob = Feature(0x8100);
        if (pk == 0 || ob == 0) { Drop(); return false; }
        host = false; prev = Array.Empty<byte>();
        return true;
    }

    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null; host = false;
    }

    /// <summary>后台读线程：持续接收输入/应答报文，并用 ackEv 通知请求线程</summary>
    void ReadLoop(HidStream s)
    {
        var buf = new byte[64];
        while (true)
        {
            int n;
            try { n = s.Read(buf); }
            catch (TimeoutException) { continue; }
            catch { break; }
            if (n < 4 || (buf[0] != 0x11 && buf[0] != 0x10)) continue;
            var m = buf.Take(n).ToArray();
            reply = m; replyEv.Set();
            // 0xFF in byte 2 marks an error reply. Replies carrying pk count as acknowledgements
            // of colour packets, and every accepted report signals ackEv.
            if (m[2] == 0xFF) Interlocked.Increment(ref errs);
            else if (m[2] == pk) Interlocked.Increment(ref acked);
            ackEv.Set();
        }
    }

    byte[]? Req(byte idx, int fn, params byte[] p)
    {
        try
        {
            replyEv.Reset(); reply = null;
            stream!.Write(Packet(idx, fn, p));
            var dl = DateTime.UtcNow.AddMilliseconds(300);
            while (DateTime.UtcNow < dl)
                if (replyEv.Wait(50))
                {
                    var r = reply; replyEv.Reset();
                    // Replies for other indices, such as colour-packet acknowledgements, are
                    // skipped. An error reply is returned, and Feature turns it into 0. No match
                    // within 300 ms yields null.
                    if (r != null && r.Length >= 5 && (r[2] == idx || r[2] == 0xFF)) return r;
                }
        }
        catch { Drop(); }
        return null;
    }

    byte Feature(ushort id)
    {
        var r = Req(0, 0, (byte)(id >> 8), (byte)id);
        return r != null && r[2] == 0 ? r[4] : (byte)0;
    }

    bool Fire(int fn, byte[] p)
    {
        var dl = DateTime.UtcNow.AddMilliseconds(30);
        while (sent - Volatile.Read(ref acked) - Volatile.Read(ref errs) >= 16 && DateTime.UtcNow < dl)
            ackEv.WaitOne(5);
        // If the window is still full after 30 ms, the outstanding count is forgiven: with sent 20
        // and errs 1, acked becomes 19 and sending continues.
        if (sent - acked - errs >= 16) acked = sent - errs;
        try { stream!.Write(Packet(pk, fn, p)); sent++; return true; }
        catch { Drop(); return false; }
    }

    /// <summary>只投递最新一帧，由 AboveNormal 优先级的发送线程写入 HID。</summary>
    public bool Send(byte[] rgb)
    {
        if (sender == null) { sender = new(SenderLoop) { IsBackground = true, Name = "g813.send", Priority = System.Threading.ThreadPriority.AboveNormal }; sender.Start(); }
        // Overwriting pending drops any frame the sender has not yet picked up, so a busy sender
        // skips stale frames.
        lock (q) { pending = rgb; }
        wake.Set();
        return true;
    }

    public void Release()
    {
        if (sender == null) return;
        lock (q) { wantRelease = true; pending = null; }
        wake.Set();
        released.WaitOne(500); // 恢复键盘的 HID 报文必须真发出去，否则外设会残留静态色
    }

    void SenderLoop()
    {
        while (true)
        {
            wake.WaitOne(1000);
            GameEco.Apply(System.Threading.ThreadPriority.AboveNormal);
            byte[]? rgb; bool release;
            lock (q) { rgb = pending; release = wantRelease; pending = null; wantRelease = false; }
            // 单帧异常不能让发送线程无声死亡：否则后续所有 RGB 都会以为已投递
            try
            {
                if (release) { DoRelease(); released.Set(); continue; }
                if (rgb != null) Push(rgb);
            }
            catch (Exception ex)
            {
                if (release) released.Set();
                CrashGuard.Report("G813 发送线程出错(接着跑)", ex, false);
                System.Threading.Thread.Sleep(200);
            }
        }
    }

    void DoRelease()
    {
        if (!host || stream == null) return;
        Req(ob, 1, (byte)1); host = false; prev = Array.Empty<byte>();
    }

    void Push(byte[] rgb)
    {
        if (!EnsureOpen()) return;
        if (!host)
        {
            // Entering host control clears the diff baseline and the flow-control counters, so the
            // next frame is sent in full.
            if (Req(ob, 1, (byte)2) == null) { Drop(); return; }
            host = true; prev = Array.Empty<byte>(); sent = 0; acked = 0; errs = 0;
        }
        var now = Now.Seconds;
        // Besides a length change, a full resend happens when Now.Seconds has advanced by more
        // than 1.0 since the last one.
        bool refresh = prev.Length != rgb.Length || now - lastFull > 1.0;
        if (refresh) lastFull = now;
        if (prev.Length != rgb.Length) prev = new byte[rgb.Length];
        // 变化量小于 6 的键不重发（整帧刷新时除外）；变化的键按颜色分组
        var changed = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<byte>>();
        for (int i = 0; i < G813.Layout.Length && (i + 1) * 3 <= rgb.Length; i++)
        {
            int o = i * 3;
            int d = Math.Max(Math.Abs(rgb[o] - prev[o]), Math.Max(Math.Abs(rgb[o + 1] - prev[o + 1]), Math.Abs(rgb[o + 2] - prev[o + 2])));
            // d is the largest channel change; for example, prev (10,10,10) to (14,12,10) gives 4,
            // so the key is skipped. prev is updated only for keys that are sent, so slow drift
            // goes out once it reaches 6.
            if (!refresh && d < 6) continue;
            prev[o] = rgb[o]; prev[o + 1] = rgb[o + 1]; prev[o + 2] = rgb[o + 2];
            int key = (rgb[o] << 16) | (rgb[o + 1] << 8) | rgb[o + 2];
            if (!changed.TryGetValue(key, out var l)) changed[key] = l = new System.Collections.Generic.List<byte>();
            l.Add(G813.Layout[i].Zone);
        }
        if (changed.Count == 0) return;
        var ms = new System.Collections.Generic.List<byte>();
        foreach (var (key, codes) in changed)
        {
            var (r, g, b) = ((byte)(key >> 16), (byte)(key >> 8), (byte)key);
            if (codes.Count >= 4) // 同色键 4 个以上走 fn6 批量，每包 13 键；其余走 fn1 逐键，每包 4 键
            {
                // For example, 30 keys of one colour go out as fn 6 packets of 13, 13 and 4 zones.
                for (int s = 0; s < codes.Count; s += 13)
                    if (!Fire(6, new byte[] { r, g, b }.Concat(codes.Skip(s).Take(13)).ToArray())) return;
            }
            else
                foreach (var c in codes) { ms.Add(c); ms.Add(r); ms.Add(g); ms.Add(b); }
        }
        for (int j = 0; j < ms.Count; j += 16)
            if (!Fire(1, ms.Skip(j).Take(16).ToArray())) return;
        // An update whose colour packets all went out ends with an empty fn 7 packet.
        Fire(7, Array.Empty<byte>());
    }
}
