using System.IO;
using System.Threading;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 一块 Akko HE 板的设置通道。两条物理路：
///  - 骇石 Z60 HE：走独占打开的 EX60 设置接口，打不开时报清楚原因让用户重试。
///  - MEETKB Locus 61 Pro：共享模式打开原厂接口，不独占。
/// </summary>
internal sealed class Z60HeLink : IHeLink
{
    public string Serial { get; private set; } = "";
    public const int TimeoutMs = 500;
    private readonly Z60HE.Board board;
    private readonly HashSet<HEKey> keys;
    private Stream? exclusive;          // Z60 HE：独占流
    private HidStream? shared;          // EX60：原厂共享句柄
    private int outLen = 33;            // EX60 发送缓冲长度（报文 ID + 32）

    public Z60HeLink(Z60HE.Board board)
    {
        this.board = board;
        keys = board.Keys.Select(k => k.Key).ToHashSet();
    }

    public void Open()
    {
        // The serial is read before opening, so it stays set even when opening fails.
        Serial = ReadSerial(board.Vid, board.Pid);
        // Only the board with product ID 43807 takes the exclusive stream. Every other board goes
        // through the shared interface.
        if (board.Pid == 43807)
        {
            try { exclusive = Ex60Exclusive.Open(); }
            catch (IOException e)
            {
                HeParams.Log("EX60 独占接口打不开:" + e.Message);
                throw new HEError("打不开 EX60 的设置接口:请插好线,关掉骇石 HUB 网页和其他灯控程序后点「重试」");
            }
        }
        else
        {
            var dev = Ex60.Find(Ex60.Locus61Pro)
                ?? throw new HEError("没找到 MEETKB Locus 61 Pro 的设置接口(请插线,并关掉 MEETKB HUB 网页驱动)");
            try { shared = dev.Open(); }
            catch (Exception e) { throw new HEError("打不开键盘的设置接口(原厂网页驱动开着?):" + e.Message); }
            // If the device cannot report its output length, 33 (report ID plus 32) is kept.
            try { outLen = Math.Max(33, dev.GetMaxOutputReportLength()); } catch { }
            shared.WriteTimeout = 300;
            // The short read timeout lets the loop in Send recheck its deadline about every 50 ms.
            shared.ReadTimeout = 50;
        }
    }

    private static string ReadSerial(int vid, int pid)
    {
        // Returns the first non-blank serial among matching devices. Any enumeration or read error
        // yields "".
        try { foreach (var d in DeviceList.Local.GetHidDevices(vid, pid))
        { try { var s = d.GetSerialNumber(); if (!string.IsNullOrWhiteSpace(s)) return s.Trim(); } catch { } } }
        catch { }
        return "";
    }

    private static bool Matches(byte[] p, byte[] r)
    {
        // A reply must be at least 32 bytes and echo the command byte. Command 26 must also echo
        // bytes 1 and 2, and AdvCmd read commands must echo byte 1.
        if (r.Length < 32 || r[0] != p[0]) return false;
        if (p[0] == 26) return r[1] == p[1] && r[2] == p[2];
        return !Z60HE.AdvCmd.Values.Any(c => c.Get == p[0]) || r[1] == p[1];   // EX60 读命令回显一致
    }

    public byte[]? Send(byte[] p)
    {
        // A rejected packet throws instead of returning null, so callers can tell a block from a
        // missing reply.
        var bad = Z60HE.Check(p, keys);
        if (bad != null) throw new HEError("包被白名单拦下(" + bad + "),没发");
        var outbuf = new byte[Math.Max(33, outLen)];
        // Byte 0 stays 0 as the report ID. A payload longer than the buffer minus one throws here,
        // outside the try.
        p.CopyTo(outbuf, 1);
        // One 500 ms budget covers the write and all reads. Non-matching replies are skipped until
        // it runs out.
        var deadline = DateTime.UtcNow.AddMilliseconds(TimeoutMs);
        try
        {
            if (exclusive != null)  // 骇石 Z60 HE：独占流的异步收发
            {
                using (var cws = new CancellationTokenSource(300))
                {
                    // This path always sends exactly 33 bytes, whatever outLen is.
                    exclusive.WriteAsync(outbuf.AsMemory(0, 33), cws.Token).AsTask().GetAwaiter().GetResult();
                }
                var rbuf = new byte[33];
                while (true)
                {
                    var remain = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
                    if (remain <= 0) return null;
                    int n;
                    using (var crs = new CancellationTokenSource(remain))
                    {
                        try { n = exclusive.ReadAsync(rbuf.AsMemory(), crs.Token).AsTask().GetAwaiter().GetResult(); }
                        catch (OperationCanceledException) { return null; }
                    }
                    if (n == 33 && rbuf[0] == 0)           // 读回前面补了一个 0x00
                    {
                        var r = rbuf[1..33];
                        if (Matches(p, r)) return r;
                    }
                }
            }
            if (shared == null) return null;               // EX60：共享原厂接口
            shared.Write(outbuf);
            var buf = new byte[Math.Max(65, outLen)];
            while (DateTime.UtcNow < deadline)
            {
                int n;
                try { n = shared.Read(buf); } catch (TimeoutException) { continue; }
                if (n < 33) continue;
                // Some reads carry the report ID and some do not. A nonzero first byte is taken as
                // data.
                byte[] reply = buf[0] != 0x00 ? buf[0..32] : buf[1..33];
                if (Matches(p, reply)) return reply;
            }
            return null;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
        {
            HeParams.Log(board.Id + " 收发出错:" + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Can be called more than once. Afterwards Send returns null without writing.
    /// </summary>
    public void Dispose()
    {
        try { exclusive?.Dispose(); } catch { }
        try { shared?.Dispose(); } catch { }
        exclusive = null; shared = null;
    }
}
