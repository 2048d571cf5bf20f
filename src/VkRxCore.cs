namespace DeviceBattery;

/// <summary>核心只走这三个口:Set 发一包 64 字节,Get 取一包读回,Sleep 按毫秒等。</summary>
internal sealed record VkRxIO(Func<byte[], bool> Set, Func<byte[]> Get, Action<double> Sleep);

/// <summary>握手、查询、推帧和一次性还原;发送前的检查全在 Ok 里,调用方没法绕过去。</summary>
internal sealed class VkRxCore
{
    // 只支持这两个 DID。
    public static readonly Dictionary<int, string> Dids = new() {
        [0x0F9D] = "VK 99 Max V2",     // 3997
        [0x0F63] = "VK 99 V2",        // 3907
    };

    private readonly VkRxIO io;
    private readonly Action<string> log;
    private bool restoring, restoreUsed;

    public VkRxCore(VkRxIO io, Action<string>? log = null)
    { this.io = io; this.log = log ?? (_ => { }); }

    public bool Streaming;
    public bool OkRt { get; private set; }
    public int? Did { get; private set; }
    public int? Fw { get; private set; }
    public byte[]? Orig { get; private set; }
    public byte[]? Restore { get; private set; }
    public int Refused { get; private set; }
    public byte[]? LastStatus { get; private set; }

    /// <summary>
    /// Checksum is 0xFF minus the low byte of the sum of the first n bytes. For 8F followed by six
    /// zeros the sum is 0x8F, so B7 = 0x70. With n = 0 it gives 0xFF.
    /// </summary>
    public static byte Ck(byte[] p, int n)
    {
        int s = 0;
        for (int i = 0; i < n; i++) s += p[i];
        return (byte)(0xFF - (s & 0xFF));
    }

    public static string Hex(byte[]? p, int n)
        => p is null ? "无" : BitConverter.ToString(p, 0, Math.Min(n, p.Length)).Replace('-', ' ').ToLowerInvariant();

    /// <summary>流帧:0F 01 [序号 0-6] 38 [末帧为 01] 00 00 [校验],后面 56 字节颜色数据。</summary>
    public static bool IsFrame(byte[] p)
        => p.Length == 64 && p[0] == 0x0F && p[1] == 0x01 && p[2] <= 6 && p[3] == 0x38
           && p[4] == (p[2] == 6 ? 1 : 0) && p[5] == 0 && p[6] == 0 && p[7] == Ck(p, 7);

    /// <summary>帧格式 + 流模式状态 + 逐字预期命令全在这里。</summary>
    public bool Ok(byte[] p)
    {
        if (p is null || p.Length != 64) return false;
        byte a = p[0];
        bool z(int x, int y)
        { for (int i = x; i < y; i++) if (p[i] != 0) return false; return true; }
        bool ck = p[7] == Ck(p, 7);
        // This is checked before the Streaming guard, so colour frames are the only packets that
        // pass while streaming. They also pass only after Open succeeded.
        if (a == 0x0F) return OkRt && Streaming && IsFrame(p);
        // While streaming, even F7 and the restore packet are refused. RestoreOnce clears
        // Streaming before it sends anything.
        if (Streaming) return false;                          // 推流时别的什么都不许
        if (a == 0xF7 || a == 0xFC) return z(1, 64);
        if (a == 0xF6) return p[1] == 0x0A && z(2, 64);
        // A query packet is the command byte, zeros, the checksum of B0..B6 at B7, and zeros after
        // it.
        if (a == 0x8F || a == 0x87) return z(1, 7) && ck && z(8, 64);
        // The restore packet passes only inside RestoreOnce's window, at most once, and only when
        // it equals the saved Restore byte for byte.
        if (a == 0x07) return restoring && !restoreUsed && Restore is not null
                              && ((ReadOnlySpan<byte>)p).SequenceEqual(Restore);
        return false;
    }

    /// <summary>唯一发送口。乱拼失败 false,状态不变。</summary>
    public bool Put(byte[] a, int n = -1)
    {
        var b = new byte[64];
        // Shorter input is zero-padded to 64 bytes and longer input is cut. A negative n leaves
        // whatever checksum the caller already placed.
        Array.Copy(a, b, Math.Min(64, a.Length));
        if (n >= 0) b[n] = Ck(b, n);
        // A refused packet never reaches io and is only counted and logged.
        if (!Ok(b)) { Refused++; log($"拒发 {Hex(b, 9)}"); return false; }
        return io.Set(b);
    }

    /// <summary>取读回马上复制,后面的 Put 会把 in report 缓冲覆掉。</summary>
    private byte[]? Rd()
    { var r = io.Get(); if (r is null) return null; var o = new byte[64]; Array.Copy(r, o, Math.Min(64, r.Length)); return o; }

    // ---- 启动五步,两条读回都记进日志 ----
    public bool Handshake(string tag)
    {
        var keep = new List<string>();
        if (!Put(new byte[] { 0xF7 }, -1)) { log($"握手({tag})F7 发不出去"); return false; }
        io.Sleep(20);
        if (!Put(new byte[] { 0xF7 }, -1)) { log($"握手({tag})F7 发不出去"); return false; }
        io.Sleep(14);
        // A null read keeps the previous LastStatus and shows as "无" in the log.
        var rp = Rd(); if (rp is not null) LastStatus = rp;
        keep.Add(Hex(rp, 12));                 // 第一条读回
        io.Sleep(124);
        if (!Put(new byte[] { 0xF7 }, -1)) { log($"握手({tag})F7 发不出去"); return false; }
        io.Sleep(14);
        var rp2 = Rd(); if (rp2 is not null) LastStatus = rp2;
        keep.Add(Hex(rp2, 12));
        io.Sleep(16);
        if (!Put(new byte[] { 0xF6, 0x0A }, -1)) { log($"握手({tag})F6 0A 发不出去"); return false; }
        io.Sleep(32);
        log($"握手({tag}):{string.Join(" / ", keep)}");
        return true;
    }

    private byte[]? F7()
    {
        io.Sleep(10);
        if (!Put(new byte[] { 0xF7 }, -1)) return null;
        io.Sleep(10);
        var rp = Rd(); if (rp is not null) LastStatus = rp;
        return rp;
    }

    /// <summary>最多五轮,每轮等 100 ms 再发 F7 取状态。B0 为 01:等 10 ms,发 FC,等 10 ms,收掉那一包;
    /// B5 为 01:等 10 ms,发 F6 0A,再等 10 ms,true。</summary>
    public bool CanSend()
    {
        for (int a = 0; a < 5; a++)
        {
            io.Sleep(100);
            var v = F7();
            if (v is null) continue;
            if (v[0] == 0x01)
            {
                // The result of this FC is not checked. The pending reply is drained and polling
                // goes on.
                io.Sleep(10); Put(new byte[] { 0xFC }, -1); io.Sleep(10); Rd();
            }
            else if (v[5] == 0x01)
            {
                io.Sleep(10);
                if (!Put(new byte[] { 0xF6, 0x0A }, -1)) return false;
                io.Sleep(10);
                return true;
            }
        }
        return false;
    }

    /// <summary>最多三轮;回包里命令字节在 B0 或 B1,按它的位置对齐后返回 64 字节。
    /// 只接受 0x8F 或 0x87,别的命令不发。</summary>
    public byte[]? Query(byte cmd)
    {
        if (cmd != 0x8F && cmd != 0x87) return null;
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (attempt > 0) io.Sleep(500);
            if (!CanSend()) continue;
            if (!Put(new byte[] { cmd }, 7)) continue;
            bool ready = false;
            for (int i = 0; i < 5 && !ready; i++)
            {
                io.Sleep(100);
                var v = F7();
                // B0 = 01 means the reply is waiting to be fetched with FC.
                ready = v is not null && v[0] == 0x01;
            }
            if (!ready) continue;
            io.Sleep(10);
            if (!Put(new byte[] { 0xFC }, -1)) continue;
            io.Sleep(10);
            var raw = Rd();
            if (raw is null) continue;
            // The reply may be shifted by one byte. If raw[1] == cmd, 63 bytes are copied and B63
            // stays zero.
            int off = raw[0] == cmd ? 0 : (raw[1] == cmd ? 1 : -1);
            if (off < 0) continue;
            var o = new byte[64];
            Array.Copy(raw, off, o, 0, 64 - off);
            return o;
        }
        return null;
    }

    /// <summary>DID/FW 从 8F 回包读;不支持的 DID 或处于 boot 时不再往下走。
    /// 成功时保存 87 回包原字节和还原包,OkRt 置 true。</summary>
    public VkRxOpen Open()
    {
        // Everything is reset first, so any early return leaves OkRt false and no restore packet.
        OkRt = false; Streaming = false; restoring = false; restoreUsed = false;
        Orig = null; Restore = null; Did = null; Fw = null;
        if (!Handshake("start")) return VkRxOpen.NoReply;
        var m = Query(0x8F);
        if (m is null) return VkRxOpen.NoReply;
        // The DID is little-endian in B1..B4, so 9D 0F 00 00 gives 0x0F9D. FW is B7..B8.
        int did = m[1] | m[2] << 8 | m[3] << 16 | m[4] << 24;
        Did = did;
        Fw = m[7] | m[8] << 8;
        if (!Dids.ContainsKey(did)) return VkRxOpen.WrongDid;
        if (m[9] == 1) return VkRxOpen.Boot;
        var o8 = Query(0x87);
        if (o8 is null) return VkRxOpen.No87;
        // Only B1..B7 of the 87 reply go into the restore packet. Its checksum covers B0..B7 and
        // sits at B8.
        var snap = o8[..8];
        var back = new byte[64];
        back[0] = 0x07;
        Array.Copy(snap, 1, back, 1, 7);
        back[8] = Ck(back, 8);
        Orig = snap;
        Restore = back;
        OkRt = true;
        return VkRxOpen.Ok;
    }

    /// <summary>逐颗 378 字节,七步 56,B4=[6]。不收尾,收不收尾归主机管。</summary>
    public bool Frame(byte[] col)
    {
        // 392 = 7 × 56. The last frame carries 378 − 336 = 42 colour bytes plus 14 zeros.
        var c = new byte[392];
        Array.Copy(col, c, Math.Min(378, col.Length));
        for (int s = 0; s < 7; s++)
        {
            var p = new byte[64];
            p[0] = 0x0F; p[1] = 0x01; p[2] = (byte)s; p[3] = 0x38; p[4] = (byte)(s == 6 ? 1 : 0);
            Array.Copy(c, s * 56, p, 8, 56);
            p[7] = Ck(p, 7);
            // Sending stops at the first refused frame, and earlier frames of this set have
            // already gone out.
            if (!Put(p, -1)) return false;
            if (s < 6) io.Sleep(3);
        }
        return true;
    }

    /// <summary>必须用 Open 保存的原字节,只还原一次。</summary>
    public (bool sent, bool ok) RestoreOnce()
    {
        if (!OkRt || restoreUsed || Restore is null) return (false, false);
        var p = Restore;
        // This must come first, or Ok refuses both the handshake and the restore packet.
        Streaming = false;
        Handshake("end");
        // restoreUsed is set here too, so a device that never became ready gets no second attempt.
        if (!CanSend()) { restoreUsed = true; return (false, false); }
        restoring = true;
        bool sent = Put(p, -1);
        restoring = false;
        restoreUsed = true;
        if (!sent) return (false, false);
        io.Sleep(180);
        var back = Query(0x87);
        // (true, false) means the packet was sent but the read-back of B1..B7 did not match or
        // failed.
        bool match = back is not null && Enumerable.Range(1, 7).All(i => back[i] == p[i]);
        return (true, match);
    }
}
