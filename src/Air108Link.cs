/*
 * Drives an Air108-protocol keyboard as a real-time frame sink. EnsureOpen opens the HID
 * interface, checks the 8F identity reply, turns the 87 reply into a restore packet and starts a
 * keeper thread. Send copies up to 378 colour bytes, draws strips and lock-key whites over them,
 * and WriteFrame splits the result into seven checksummed 64-byte packets that Put checks and
 * sends as feature reports. The keeper resends the last frame whenever 300 ms pass without a
 * write. Finish stops the keeper, writes the restore packet back and checks it with a fresh 87
 * query; state shared with the keeper is guarded by lk, and device traffic also holds Air108.Io.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceBattery;

// 酷冰 Air108 · 8F/0F 灯光协议。
// 只在 8F 握手确认型号在表里、且不在 bootloader 时才推帧。
// 帧 = 392 字节,分 7 包 × 56 字节发送;静态画面每 300ms 补发一次;退出写回 87 读回的原灯效并核对。
sealed class Air108Link : IFrameLink
{
    /// <summary>
    /// Supplies device lookup, the accepted model ids, Tag and logging; falls back to Air108.Target
    /// when the constructor gets null.
    /// </summary>
    readonly RyGen2Target t;
    /// <summary>
    /// streamed is set only by a successful Send and gates the write-back in Finish, so a link that
    /// never drew a frame leaves the board's effect untouched.
    /// </summary>
    HidStream stream; bool logged, streamed;
    /// <summary>
    /// restore is the exact 64-byte write-back packet Put lets through; prev is the last frame
    /// written and is what the keeper resends.
    /// </summary>
    byte[] orig, restore, prev;
    /// <summary>
    /// keepGen is a generation counter: a keeper thread exits once it differs from the value
    /// captured at start. keepN and frames are only reported in Release.
    /// </summary>
    int keepGen, keepN, frames;
    const double KeepMs = 300;
    /// <summary>
    /// lastTry is the earliest time of the next open attempt, pushed 1, 5 or 10 s ahead depending
    /// on how the attempt failed.
    /// </summary>
    DateTime lastTry = DateTime.MinValue, lastWrite = DateTime.MinValue;
    readonly object lk = new();
    /// <summary>
    /// Feature buffer size: at least 65, one report-ID byte plus the 64-byte packet.
    /// </summary>
    int featLen = 65;
    readonly HiResWait gap = new();
    (int caps, int num) lockLeds = (-2, -2); DateTime lockAt;
    /// <summary>Strip zones the board hands in; drawn into the frame's spare LEDs before it goes out.</summary>
    public HiveStripRender Strips;
    public Air108Link(RyGen2Target t = null) { this.t = t ?? Air108.Target; }
    public bool Connected => stream != null;
    public int FrameMs => 30;

    // 只放行格式正确的 0F 帧包和写回包,别的一律拒发
    void Put(byte[] p)
    {
        // Accepts only the shape WriteFrame builds: packet index 0–6, last flag set exactly on
        // index 6, and byte 7 matching the checksum of bytes 0–6. Anything else must equal the
        // restore packet byte for byte, or it throws before the device is touched.
        if (!(p.Length == 64 && p[0] == 0x0F && p[1] == 0x01 && p[2] <= 6 && p[3] == 0x38 && p[4] == (p[2] == 6 ? 1 : 0) && p[5] == 0 && p[6] == 0 && p[7] == Air108.Ck(p, 7)))
            if (restore == null || !p.SequenceEqual(restore)) { t.Log("拒发 " + BitConverter.ToString(p, 0, 9)); throw new InvalidOperationException("refused"); }
        var f = new byte[featLen];
        // Byte 0 stays zero as report ID; bytes past 65 stay zero when the device reports a longer
        // feature length.
        Array.Copy(p, 0, f, 1, 64);
        stream.SetFeature(f);
    }

    // 0F 帧:7 包,每包 8 字节包头 + 56 字节颜色
    void WriteFrame(byte[] col)
    {
        // Input is cut at 378 bytes; for example a 300-byte input leaves bytes 300–391 zero.
        var colour = new byte[392];                                          // 14 × 28
        Array.Copy(col, colour, Math.Min(378, col.Length));                  // 末 14 字节留空
        for (int off = 0; off < 7; off++)
        {
            var sendCt = new byte[64];
            sendCt[0] = 0x0F; sendCt[1] = 0x01; sendCt[2] = (byte)off; sendCt[3] = 0x38; sendCt[4] = (byte)(off == 6 ? 1 : 0);
            // Checksum covers only the 7 header bytes and is set before colour is copied in, so
            // colour data never changes it.
            sendCt[7] = Air108.Ck(sendCt, 7);
            Array.Copy(colour, off * 56, sendCt, 8, 56);
            Put(sendCt);
            // High-resolution 3 ms gap between packets, none after the last.
            if (off < 6) gap.Ms(3);
        }
        // lastWrite drives both Send's skip of an unchanged frame and the keeper's 300 ms resend.
        lastWrite = DateTime.UtcNow;
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        if (DateTime.UtcNow < lastTry) return false;
        lastTry = DateTime.UtcNow.AddSeconds(1);
        HidDevice ctrl = null; HidStream opened = null;
        // Any exception while finding or opening counts as not found.
        try { ctrl = t.Find(); opened = ctrl?.Open(); } catch { opened = null; }
        if (opened == null) { if (!logged) { logged = true; t.Log("找不到 / 打不开灯光接口(" + t.Hint + ")"); } return false; }
        int fLen = 65;
        try { fLen = Math.Max(65, ctrl.GetMaxFeatureReportLength()); } catch { }
        byte[] id = null, cur = null;
        // The 87 read happens only after an 8F reply arrives; holding Air108.Io keeps other users
        // of that lock from interleaving traffic.
        lock (Air108.Io) { id = Air108.Query(opened, fLen, 0x8F); if (id != null) cur = Air108.Query(opened, fLen, 0x87); }
        // Rejects a missing reply, a model id not in t.Dids, or byte 9 equal to 1; the stream is
        // closed and the next try waits 10 s.
        if (id == null || !t.Dids.Contains(Air108.DidOf(id)) || id[9] == 1)
        {
            t.Log("8F 型号不对 / 在 bootloader / 没回包,不推:" + (id != null ? BitConverter.ToString(id, 0, 12) : "无"));
            try { opened.Dispose(); } catch { }
            logged = true; lastTry = DateTime.UtcNow.AddSeconds(10);
            return false;
        }
        // Without the 87 reply there is nothing to write back, so the link refuses to connect and
        // retries after 5 s.
        if (cur == null) { t.Log("读不到原灯效(87),没法保证写回,不推"); try { opened.Dispose(); } catch { } lastTry = DateTime.UtcNow.AddSeconds(5); return false; }
        var save = cur[..8];
        var back = new byte[64];                                            // 写回包(数据起始 8 字节)
        // Restore packet: 7, then bytes 1–7 of the 87 reply, checksum of bytes 0–7 at index 8,
        // remaining bytes zero.
        back[0] = 7; Array.Copy(save, 1, back, 1, 7);
        back[8] = Air108.Ck(back, 8);
        // Publishes all connection state at once under lk so the keeper never sees a new stream
        // with an old prev.
        lock (lk) { orig = save; restore = back; featLen = fLen; stream = opened; logged = false; prev = null; frames = 0; }
        try { opened.WriteTimeout = 300; } catch { }
        t.Log($"灯光接口已连上({ctrl.VendorID:X4}:{ctrl.ProductID:X4},型号号 {Air108.DidOf(id)},固件 {id[7] | id[8] << 8},feature 长度 {fLen});原灯效 {BitConverter.ToString(save)};静态画面 {KeepMs:0}ms 补发");
        // Each connect starts a fresh keeper; the keepGen increment inside retires any earlier
        // one.
        StartKeeper();
        return true;
    }

    void StartKeeper()
    {
        int my; lock (lk) my = ++keepGen;
        new Thread(() =>
        {
            while (true)
            {
                // Wakes every 30 ms, so a static frame is resent roughly every 300–330 ms, while
                // frames arriving faster than 300 ms never trigger a resend.
                Thread.Sleep(30);
                lock (lk)
                {
                    if (keepGen != my) break;
                    if (stream == null || prev == null) continue;
                    if ((DateTime.UtcNow - lastWrite).TotalMilliseconds < KeepMs) continue;
                    // A failed resend is only logged; the stream stays open.
                    try { lock (Air108.Io) WriteFrame(prev); keepN++; } catch (Exception e) { t.Log("补发失败:" + e.Message); }
                }
            }
        }) { IsBackground = true, Name = "air108-keep" }.Start();
    }

    // Caps/NumLock 灯所在槽位,从板子的键表里查,缓存 10 秒。
    (int caps, int num) LockLeds()
    {
        // caps -2 marks not looked up yet; a lookup is reused for 10 seconds.
        if (lockLeds.caps != -2 && (DateTime.UtcNow - lockAt).TotalSeconds < 10) return lockLeds;
        int caps = 63, num = 35;                           // 机型槽位的默认值
        try
        {
            var body = Board.All.FirstOrDefault(b => b.Id == t.Tag);
            var keys = body?.CalKeys;
            // Slots come from the Board whose Id equals t.Tag; a missing board, key list or key
            // keeps the defaults 63 and 35, and an exception keeps whatever was set before it.
            if (keys != null) { caps = keys.FirstOrDefault(k => k.Code == 0x39)?.Slot ?? caps; num = keys.FirstOrDefault(k => k.Code == 0x53)?.Slot ?? num; }
        }
        catch { }
        lockLeds = (caps, num); lockAt = DateTime.UtcNow;
        return lockLeds;
    }

    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen()) return false;
        var ct = new byte[378];
        // A fresh buffer each call, so overlays never touch the caller's array and prev keeps its
        // own snapshot.
        Array.Copy(rgb, ct, Math.Min(378, rgb.Length));
        Strips?.Apply(ct, Environment.TickCount64 / 1000.0);
        if (t.Tag.StartsWith("valkyrie-"))                    // 锁定灯亮时对应键画成白色
        {
            var (caps, num) = LockLeds();
            // caps * 3 + 2 < 378 limits the slot to 0–125; Caps applies to every "valkyrie-" tag,
            // Num only to "valkyrie-vk99" tags.
            if (Rainy75.CapsOn() && caps >= 0 && caps * 3 + 2 < ct.Length) { ct[caps * 3] = ct[caps * 3 + 1] = ct[caps * 3 + 2] = 0xFF; }
            if (Rainy75.NumOn() && num >= 0 && num * 3 + 2 < ct.Length && t.Tag.StartsWith("valkyrie-vk99")) { ct[num * 3] = ct[num * 3 + 1] = ct[num * 3 + 2] = 0xFF; }
        }
        var data = ct;
        lock (lk)
        {
            // Finish may have closed the stream between EnsureOpen and taking the lock.
            if (stream == null) return false;
            // 画面没变且刚写过,不重发
            if (prev != null && new ReadOnlySpan<byte>(prev).SequenceEqual(data) && (DateTime.UtcNow - lastWrite).TotalMilliseconds < KeepMs) return true;
            // On failure the link closes itself through Finish, which also attempts the
            // write-back; a later Send reconnects through EnsureOpen. Finish re-enters lk, which
            // Monitor allows on the same thread.
            try { lock (Air108.Io) WriteFrame(data); } catch (Exception e) { t.Log("发送失败,断开重连:" + e.Message); Finish(write: true); return false; }
            prev = data; streamed = true;
            if (++frames == 1) t.Log("开始推 0F 实时帧");
            return true;
        }
    }

    void Finish(bool write)
    {
        byte[] back = null;
        lock (lk)
        {
            // Bumping keepGen stops the keeper at its next wake even when no stream is open.
            keepGen++;
            if (stream != null && write && streamed && restore != null)
            {
                try
                {
                    // Waits 180 ms before re-reading 87; the check compares bytes 1–7 of the reply
                    // with the restore packet and a mismatch is only logged.
                    lock (Air108.Io) { Put(restore); Thread.Sleep(180); back = Air108.Query(stream, featLen, 0x87); }
                    bool same = back != null && Enumerable.Range(1, 7).All(i => back[i] == restore[i]);
                    t.Log("已写回原灯效" + (same ? ",读 87 核对一致" : ",读 87 核对不一致 / 没回包"));
                }
                catch (Exception e) { t.Log("写回原灯效失败:" + e.Message); }
            }
            // Cleared so a reconnect has no frame to resend and needs a new Send before another
            // write-back.
            streamed = false; prev = null;
            try { stream?.Dispose(); } catch { }
            stream = null;
        }
    }
    public void Release()
    {
        // Counters are reported here but never reset.
        if (stream != null) t.Log($"停止发送(推了 {frames} 帧,补发 {keepN} 次)");
        Finish(write: true);
    }
}
