using HidSharp;

namespace DeviceBattery;

/// <summary>
/// Alienware AW510K 机械键盘（04F2:1830，灯光接口 FF00/1）。
/// 逐键 RGB：init（output）→ ready（feature）→ commit（output）→ count（feature），
/// 然后每个 output 包写 4 颗键的颜色块，包号从 1 起。
/// 停止时不发复位包，键盘停在最后一帧，拔插 USB 回到原灯效。
/// </summary>
internal static class AW510K
{
    public const int Vid = 0x04F2, Pid = 0x1830;
    public const string Id = "alienware-aw510k";
    public const string Hint = "只支持插线；用前先退出 Alienware Command Center（AWCC）。停止后键盘停在最后一帧，拔插 USB 回到原灯效";

    /// <summary>满 64 字节命令包：按 (位置, 值) 填，其余为 0。</summary>
    private static byte[] Pk(params (int i, byte v)[] a)
    {
        var b = new byte[64];
        foreach (var (i, v) in a) b[i] = v;
        return b;
    }

    /// <summary>颜色块前的 feature 包：0E NN 00 01，NN 是本帧要写的键数。</summary>
    public static byte[] Count(int n) =>
        Pk((0, 0x0E), (1, (byte)n), (2, 0x00), (3, 0x01));

    /// <summary>找灯光接口：FF00/1，65 字节输出 + 65 字节 feature。</summary>
    public static HidDevice? Find()
    {
        try
        {
            // Usage page FF00 and usage 1 are packed as page << 16 | usage.
            return HidFind.Find(
                Vid, Pid,
                (uint)0xFF00 << 16 | 1,
                null, null,
                d => d.GetMaxOutputReportLength() >= 65 && d.GetMaxFeatureReportLength() >= 65);
        }
        catch { return null; }
    }

    public static bool Present() => Find() != null;

    /// <summary>写出去的每一包都要过白名单；固定包和符合格式的 count / 颜色包之外一律拦下。</summary>
    public static bool Allowed(bool feat, byte[] p, (int stage, int block) st)
    {
        if (p is null || p.Length != 64) return false;
        if (feat)
        {
            if (p.AsSpan().SequenceEqual(Ready.AsSpan())) return true;
            // A count must name between 1 and Leds.Length keys. A count of 0 is refused, so every
            // frame carries at least one key.
            return p[0] == 0x0E && p[1] >= 1 && p[1] <= Leds.Length && p[2] == 0 && p[3] == 1 &&
                   p.Skip(4).All(v => v == 0);
        }
        if (p.AsSpan().SequenceEqual(Init.AsSpan()) || p.AsSpan().SequenceEqual(Commit.AsSpan()))
            return true;
        if (p[0] != 0x0E || p[1] != 0x01 || p[2] != 0x00) return false;
        // This is the number of packets the last count allows, rounded up: (106 + 3) / 4 = 27.
        int nBlk = (st.stage + 3) / 4;
        // Colour packets pass only after a count packet has set stage, and only as the next number
        // in sequence. The block must be the previous number plus one and no higher than the
        // packet count the last count allows. With 106 keys that means packets 1 to 27, each once
        // and in order.
        if (st.stage <= 0 || p[3] != st.block + 1 || p[3] > nBlk) return false;
        foreach (var i in Blk)
        {
            // LED id 0 marks a padding block, and its colour bytes must stay zero, as checked
            // below.
            bool unused = p[i] == 0;
            if (!unused && !Leds.Contains(p[i])) return false;
            // Every block must carry the same fixed bytes that Write builds: 81 00 A5 00 0A before
            // the colour, four zeros after it, then 01, and zero at offset 14.
            if (p[i + 1] != 0x81 || p[i + 2] != 0 || p[i + 3] != 0xA5 || p[i + 4] != 0 || p[i + 5] != 0x0A ||
                p[i + 13] != 1) return false;
            for (int j = 9; j < 13; j++) if (p[i + j] != 0) return false;
            if (unused && (p[i + 6] | p[i + 7] | p[i + 8]) != 0) return false;
            if (p[i + 14] != 0) return false;
        }

        return true;
    }

    /// <summary>按槽位排的灯号。</summary>
    public static readonly byte[] Leds =
    {
        0xB0, 0x98, 0x90, 0x88, 0x80, 0x70, 0x68, 0x60, 0x58, 0x50, 0x48, 0x40, 0x38, 0x30, 0x28, 0x20,
        0x18,
        0xB1, 0xA1, 0x99, 0x91, 0x89, 0x81, 0x79, 0x71, 0x69, 0x61, 0x59, 0x51, 0x49, 0x39, 0x31, 0x29,
        0x21, 0x19, 0x11, 0x09, 0x01,
        0xB2, 0xA2, 0x9A, 0x92, 0x8A, 0x82, 0x7A, 0x72, 0x6A, 0x62, 0x5A, 0x52, 0x4A, 0x42, 0x32, 0x2A,
        0x22, 0x1A, 0x12, 0x0A,
        0xB3, 0xA3, 0x9B, 0x93, 0x8B, 0x83, 0x7B, 0x73, 0x6B, 0x63, 0x5B, 0x53, 0x43, 0x1B, 0x13, 0x0B,
        0x03,
        0xB4, 0xA4, 0x9C, 0x94, 0x8C, 0x84, 0x7C, 0x74, 0x6C, 0x64, 0x5C, 0x4C, 0x2C, 0x1C, 0x14,
        0x0C,
        0xB5, 0xAD, 0xA5, 0x85, 0x65, 0x5D, 0x55, 0x4D, 0x35, 0x2D, 0x25, 0x1D, 0x0D, 0x05, 0x07,
    };

    // 颜色包里四个颜色块的起始偏移。
    public static readonly int[] Blk = { 4, 19, 34, 49 };

    public static readonly byte[] Init = Pk(
        (0, 0x0E), (1, 0x01), (3, 0x01), (4, 0xAD), (5, 0x80), (6, 0x10), (7, 0xA5),
        (9, 0x0A), (17, 0x01));

    public static readonly byte[] Commit = Pk(
        (0, 0x05), (1, 0x01), (9, 0x10), (10, 0x0A), (11, 0x01), (12, 0x02), (13, 0x01));

    public static readonly byte[] Ready = Pk((0, 0x05), (1, 0x01), (2, 0x51));

    public static readonly (KeySlot[] keys, int stage, (int stage, int block)[] var) Map = UnitMap.Load("alienware_aw510k_map.json");

    /// <summary>
    /// This must stay after Leds and Map, which it reads during static initialisation.
    /// </summary>
    public static readonly Board Board = new()
    {
        Id = Id,
        Title = "外星人 AW510K",
        P = "lights.alienware-aw510k.",
        DeviceTag = $"VID_04F2&PID_{Pid:X4}",
        Keys = Map.keys,
        Leds = Leds.Length,
        MakeLink = () => new AW510KLink(),
        Present = Present,
    };
}

/// <summary>
/// 传输层：只写变化的键，每包 4 颗；变化停下 2 秒后补一次全量。
/// </summary>
internal sealed class AW510KLink : IFrameLink
{
    private readonly object io = new();
    private readonly HiResWait wait = new();
    private HidStream? stream;
    private (int stage, int block) st;
    private byte[]? shown;
    private DateTime lastFull = DateTime.MinValue;
    private bool diffSinceFull;       // 差分写过，停 2 秒后补一次全量
    private DateTime lastChange = DateTime.UtcNow;
    private bool logged;
    private DateTime lastTry = DateTime.MinValue;
    private DateTime retryAt = DateTime.MinValue;   // 发送失败后再连的等待

    public bool Connected => stream is not null;
    public int FrameMs => 25;                       // 约 40 帧/秒

    private DateTime statAt = DateTime.UtcNow;
    private int statN, statKeys, statLines;

    private static void Log(string s)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [{AW510K.Id}] {s}\n");
        }
        catch { }
    }

    // 写一包，两条路都过白名单兜底。
    private void Tx(bool feat, byte[] p)
    {
        if (!AW510K.Allowed(feat, p, st))
            throw new Exception("白名单拦下一包,不发 " + BitConverter.ToString(p, 0, 6));
        // Tracking is updated before the write so that the next packet is judged against it. Count
        // sets (n, 0), while ready, init and commit reset it to (0, 0). Init also starts with 0E
        // and has 01 at byte 3, so it must be excluded here or it would set block to 1.
        if (feat)
            st = p[0] == 0x0E ? (p[1], 0) : (0, 0);
        else if (p[0] == 0x0E && !p.AsSpan().SequenceEqual(AW510K.Init.AsSpan()))
            st.block = p[3];
        else st = (0, 0);   // init / commit 复位追踪
        var buf = new byte[65];
        Array.Copy(p, 0, buf, 1, 64);    // 报告号 0 + 64 字节正文
        if (feat) stream!.SetFeature(buf);
        else stream!.Write(buf);
    }

    private bool EnsureOpen()
    {
        if (stream is not null) return true;
        // Open attempts are limited to one per second, and none are made before retryAt after a
        // send failure.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1.0) return false;
        if (DateTime.UtcNow < retryAt) return false;   // 发送失败后停发 3 秒
        lastTry = DateTime.UtcNow;
        HidDevice? d = null;
        try { d = AW510K.Find(); stream = d?.Open(); }
        catch { stream = null; }
        if (stream is null)
        {
            // This is logged once per disconnected spell; a successful open clears the flag.
            if (!logged)
            {
                logged = true;
                Log("找不到 / 打不开灯光接口(04F2:1830 FF00/1,65 字节 output + feature;先退出 AWCC)");
            }
            return false;
        }
        try { stream.WriteTimeout = 1000; } catch { }
        // A fresh connection clears shown, so the next Send writes every key.
        logged = false; shown = null; st = (0, 0);
        statN = statKeys = statLines = 0; statAt = DateTime.UtcNow;
        var name = "";
        try { name = d!.GetProductName(); } catch { }
        Log($"灯光接口已连上(04F2:1830,产品名 {name},{d!.DevicePath}),只发变化的键");
        return true;
    }

    private void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        shown = null;
        st = (0, 0);
    }

    // 一帧：init → ready → commit → count，再按 4 颗一包写颜色块，不足 4 颗的块补空。
    private void Write(List<(int slot, byte r, byte g, byte b)> keys)
    {
        int n = keys.Count;
        // The whitelist depends on this order. Init, ready and commit clear tracking and the count
        // sets it, so colour packets sent in any other order are refused.
        Tx(false, AW510K.Init); wait.Ms(2);
        Tx(true, AW510K.Ready); wait.Ms(10);
        Tx(false, AW510K.Commit); wait.Ms(20);
        Tx(true, AW510K.Count(n)); wait.Ms(10);
        // Packets are numbered from 1 to match the whitelist's block + 1 rule. 106 keys make 27
        // packets, and the last one has two real blocks and two padding blocks with LED 0 and no
        // colour.
        int pos = 0, no = 1;
        while (pos < n)
        {
            var p = new byte[64];
            p[0] = 0x0E; p[1] = 0x01; p[2] = 0x00; p[3] = (byte)no;
            for (int k = 0; k < 4; k++)
            {
                byte led = 0, r = 0, g = 0, b = 0;
                if (pos + k < n)
                {
                    var key = keys[pos + k];
                    led = AW510K.Leds[key.slot];
                    r = key.r; g = key.g; b = key.b;
                }
                new byte[] { led, 0x81, 0x00, 0xA5, 0x00, 0x0A, r, g, b, 0, 0, 0, 0, 0x01 }.CopyTo(p, AW510K.Blk[k]);
            }
            Tx(false, p);
            pos += 4;
            no++;
        }
    }

    public bool Send(byte[] rgb)
    {
        lock (io)
        {
            if (!EnsureOpen()) return false;
            int stage = AW510K.Leds.Length;
            // The frame is always 3 bytes per LED. Shorter input is padded with black and longer
            // input is cut.
            byte[] frame = new byte[stage * 3];
            Array.Copy(rgb, frame, Math.Min(frame.Length, rgb.Length));
            var now = DateTime.UtcNow;

            bool full = shown is null;
            if (shown is not null && frame.SequenceEqual(shown))
            {
                if (!diffSinceFull) return true;
                // A full refresh waits until both the last change and the last full write are more
                // than 2 s old. If changes stop at 10.0 s, the first unchanged frame after 12.0 s
                // is written in full.
                if ((now - lastChange).TotalSeconds <= 2.0 ||
                    (now - lastFull).TotalSeconds <= 2.0)
                    return true;
                full = true;   // 差分后停 2 秒补一次全量
            }
            else if (shown is not null) lastChange = now;

            var keys = new List<(int slot, byte r, byte g, byte b)>(stage);
            for (int i = 0; i < stage; i++)
                if (full || frame[i * 3] != shown![i * 3] || frame[i * 3 + 1] != shown![i * 3 + 1] ||
                    frame[i * 3 + 2] != shown![i * 3 + 2])
                    keys.Add((i, frame[i * 3], frame[i * 3 + 1], frame[i * 3 + 2]));

            // A failed write drops the stream and clears shown, and shown is updated only after
            // success, so the next connection repaints every key; reconnecting waits 3 s.
            try { Write(keys); }
            catch (Exception ex) { Log("发送失败:" + ex.Message + ",停发 3 秒再重连"); Drop(); retryAt = DateTime.UtcNow.AddSeconds(3); return false; }
            shown = frame;
            if (full) { lastFull = now; diffSinceFull = false; }
            else diffSinceFull = true;
            // Only three 10-second statistics lines are logged per connection, and counting stops
            // after that.
            if (statLines < 3)
            {
                statN++; statKeys += keys.Count;
                double s = (DateTime.UtcNow - statAt).TotalSeconds;
                if (s >= 10)
                {
                    Log($"10 秒统计:发了 {statN} 帧({statN / s:F1} 帧/秒),平均每帧 {statKeys / Math.Max(1, statN)} 颗");
                    statN = 0; statKeys = 0; statAt = DateTime.UtcNow; statLines++;
                }
            }
            return true;
        }
    }

    public void Release() { lock (io) Drop(); }
}
