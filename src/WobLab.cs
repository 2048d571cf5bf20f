using HidSharp;
using HidSharp.Reports;
namespace DeviceBattery;
/// 接口:36B0:<PID>,FF60 / 0x61,单报告 1024 字节
/// 写:BE 03 <总长 LE> <地址 LE 4 字节> <数据长> <数据...> <CRC16 LE> ED
/// 读:BE 04 0B 00 <地址 LE 4 字节> <要读的长> ED
/// CRC16 从 0xFFFF 起,逐位右移,多项式 0xA001,低位先出
internal static class WobLab
{
    /// <summary>
    /// 1025 elsewhere is this 1024-byte report plus the leading report ID byte.
    /// </summary>
    public const int Vid = 0x36B0, Len = 1024;
    public const uint Usage = 0xFF600061;
    public const string Hint = "只支持插线；先关掉 WOB 网页驱动（wobwxe.com 所有标签页）；停止后会把原来的灯光写回去；灯位不对请用校准";
    public static readonly WobLabModel Rainy75Rt = new(
        "wobkey-rainy75rt", "WOBKEY 雨75 RT · 测试", 0x352F, 85, "wobkey_rainy75rt_map.json",
        (2148010528, 255), (2148010783, 85), (2148010880, 1), (2148010872, 5));
    public static readonly WobLabModel J75Rt = new(
        "wobkey-j75rt", "J75 RT · 测试", 0x3530, 85, "wobkey_rainy75rt_map.json",
        (2148010528, 255), (2148010783, 85), (2148010880, 1), (2148010872, 5));
    public static readonly WobLabModel Zen65Rt = new(
        "wobkey-zen65rt", "WOBKEY Zen65 RT · 测试", 0x343F, 71, "wobkey_zen65rt_map.json",
        (2148010528, 213), (2148010783, 71), (2148010880, 1), (2148010872, 5));
    public static readonly WobLabModel[] Models = [Rainy75Rt, J75Rt, Zen65Rt];
    public static int Crc(byte[] p, int off, int n)
    {
        int c = 0xFFFF;
        for (int i = 0; i < n; i++)
        {
            c ^= p[off + i];
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? (c >> 1) ^ 0xA001 : c >> 1;
        }
        return c;
    }
    /// <summary>
    /// Total length l is little-endian at bytes 2..3, but data length n is written high byte first
    /// at bytes 8..9. Data or the read terminator starts at byte 10.
    /// </summary>
    static byte[] Head(byte cmd, int l, uint a, int n)
    {
        var p = new byte[Len];
        byte[] h = [0xBE, cmd, (byte)(l & 0xFF), (byte)(l >> 8), (byte)(a & 0xFF), (byte)((a >> 8) & 0xFF), (byte)((a >> 16) & 0xFF), (byte)(a >> 24), (byte)(n >> 8), (byte)(n & 0xFF)];
        Array.Copy(h, p, h.Length);
        return p;
    }
    public static byte[] ReadPkt(uint a, int n)
    {
        // A read request is 10 header bytes plus ED, so 11 bytes and no CRC. n is the number of
        // bytes asked for.
        var p = Head(0x04, 11, a, n);
        p[10] = 0xED;
        return p;
    }
    public static byte[] WritePkt(uint a, byte[] d)
    {
        int n = d.Length;
        // Total = 10 header + n data + 2 CRC + ED. For 255 bytes that is 268 = 0x10C, so p[2]=12,
        // p[3]=1 and ED lands at 267, as SelfTest checks.
        var p = Head(0x03, 13 + n, a, n);
        Array.Copy(d, 0, p, 10, n);
        // The CRC covers the header and data, never the CRC bytes or ED.
        int c = Crc(p, 0, n + 10);
        p[n + 10] = (byte)(c & 0xFF);
        p[n + 11] = (byte)(c >> 8);
        p[n + 12] = 0xED;
        return p;
    }
    /// <summary>白名单:读 = 11 字节、写 = 13 + 实际数据长、≤ 1024。对不上就不发。</summary>
    public static bool Allowed(byte[] p, WobLabModel m)
    {
        // Only full 1024-byte reports starting with BE pass.
        if (p is not { Length: Len } || p[0] != 0xBE) return false;
        int l = p[2] | p[3] << 8, n = p[8] << 8 | p[9];
        uint a = (uint)(p[4] | p[5] << 8 | p[6] << 16 | p[7] << 24);
        if (p[1] == 0x04)
        {
            if (l != 11 || p[10] != 0xED || !m.Reads.Any(s => s.Item1 == a && s.Item2 == n)) return false;
        }
        else if (p[1] == 0x03)
        {
            // The address and length must match a whitelist entry before the CRC check. That keeps
            // n+12 within the whitelisted sizes, so indexing stays in range.
            if (!m.Writes.Any(s => s.Item1 == a && s.Item2 == n) || l != 13 + n) return false;
            int c = Crc(p, 0, n + 10);
            if (p[n + 10] != (byte)(c & 0xFF) || p[n + 11] != (byte)(c >> 8) || p[n + 12] != 0xED) return false;
        }
        else return false;
        // Every byte after the declared length must be zero, so nothing extra rides past the
        // terminator.
        for (int i = l; i < Len; i++) if (p[i] != 0) return false;
        return true;
    }
    /// <summary>读回来的数据:BE 04 <rl> <地址 4> <内容>… CRC ED。对不上返回 null。</summary>
    public static byte[] ParseRead(byte[] r, int n)
    {
        if (r == null || r.Length < 13 || r[0] != 0xBE || r[1] != 0x04) return null;
        int rl = r[2] | r[3] << 8;
        // The rl > r.Length check keeps the ED and CRC lookups inside the buffer.
        if (rl < 13 || rl > r.Length || r[rl - 1] != 0xED) return null;
        // The reply is 13 + n bytes long, with the CRC over the first rl-3 bytes. For n=5: rl=18,
        // CRC at 15..16, ED at 17.
        if (Crc(r, 0, rl - 3) != (r[rl - 3] | r[rl - 2] << 8) || rl - 13 != n) return null;
        return r.Skip(10).Take(n).ToArray();
    }
    static bool HasUsage(HidDevice d)
    {
        // If a descriptor can't be parsed, the device is treated as not having the lighting usage.
        try { return d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(Usage)); }
        catch { return false; }
    }
    /// <summary>当前模型的灯光口(36B0:<see cref="WobLabModel.Pid"/>,FF60/0x61,单报告 1024 字节)</summary>
    public static HidDevice Find(WobLabModel m)
    {
        // Only the interface with 1025-byte input and output reports is accepted. Zen65 RT must
        // also carry the product name "Zen65 RT".
        try { return DeviceList.Local.GetHidDevices(Vid, m.Pid).Where(HasUsage)
            .FirstOrDefault(d => d.GetMaxOutputReportLength() == 1025 && d.GetMaxInputReportLength() == 1025
                && (m != Zen65Rt || string.Equals(d.GetProductName()?.Trim(), "Zen65 RT", StringComparison.OrdinalIgnoreCase))); }
        catch { return null; }
    }
    static Board MakeBoard(WobLabModel m) => new Board
    {
        Id = m.Tag,
        Title = m.Title,
        P = "lights." + m.Tag + ".",
        DeviceTag = $"VID_36B0&PID_{m.Pid:X4}",
        Keys = m.Layout.Item1,
        Leds = m.Leds,
        MakeLink = () => new WobLabLink(m),
        Present = () => Find(m) != null
    };
    public static readonly (KeySlot[] k, int n, (int, int)[] e) Map = Rainy75Rt.Layout;
    public static readonly Board Rainy75RtBoard = MakeBoard(Rainy75Rt);
    public static readonly Board J75RtBoard = MakeBoard(J75Rt);
    public static readonly Board Zen65RtBoard = MakeBoard(Zen65Rt);
    public static string SelfTest()
    {
        var z = Zen65Rt.Layout;
        // Zen65 RT: the 67 keys and the 4 extra slots must cover slots 0..70 exactly once. A
        // 213-byte RGB write must pass and a 255-byte one must fail.
        if (z.Item1.Length != 67 || z.Item2 != 71 || z.Item3.Length != 4 || z.Item3.Any(e => e.Item2 != 65)
            || !z.Item1.Select(x => x.Slot).Concat(z.Item3.Select(e => e.Item1)).OrderBy(i => i).SequenceEqual(Enumerable.Range(0, 71))
            || !Allowed(WritePkt(Zen65Rt.Rgb.Item1, new byte[213]), Zen65Rt) || Allowed(WritePkt(Zen65Rt.Rgb.Item1, new byte[255]), Zen65Rt))
            throw new Exception("Zen65 RT 灯号或写包长度不对");
        var k = Map.k;
        if (k.Length != 81 || Map.n != 85 || S(14) != "Esc" || S(0) != "Home" || S(1) != "Delete" || S(30) != "PgUp"
            || S(44) != "Tab" || S(59) != "↑" || S(72) != "Ctrl" || S(77) != "Space" || S(84) != "→" || Map.e.Length != 4
            || Map.e.Any(e => e.Item2 != 77)) throw new Exception("雨75 RT 键位表不对");
        string S(int s) => k.FirstOrDefault(x => x.Slot == s)?.Name;
        var cmd = WritePkt(Rainy75Rt.Rgb.Item1, Enumerable.Range(0, 0xFF).Select(i => (byte)i).ToArray());
        // Flipping one data byte breaks the CRC, so the whitelist must reject it.
        var tampered = (byte[])cmd.Clone(); tampered[20] ^= 1;
        var other = WritePkt(2148008260, new byte[255]);
        var bad = new byte[Len];
        bad[0] = 0xBE; bad[1] = 2; bad[2] = 5; bad[4] = 0xED;
        if (!Allowed(cmd, Rainy75Rt) || Allowed(tampered, Rainy75Rt)
            || Allowed(other, Rainy75Rt) || Allowed(bad, Rainy75Rt)
            || !Allowed(ReadPkt(2148010872, 5), Rainy75Rt) || Allowed(ReadPkt(2147942400, 5), Rainy75Rt)
            || !Allowed(WritePkt(Rainy75Rt.Enable.Item1, [1]), J75Rt)
            || cmd[2] != 12 || cmd[3] != 1 || cmd[267] != 237) throw new Exception("雨75 RT 白名单不对");
        var q = new byte[Len];
        // A hand-built 5-byte read reply. The second ParseRead runs after a data byte is flipped
        // and must return null.
        byte[] body = [0xBE, 0x04, 18, 0, 120, 11, 8, 128, 0, 5, 1, 2, 3, 4, 5];
        Array.Copy(body, q, body.Length);
        int c = Crc(q, 0, 15); q[15] = (byte)(c & 0xFF); q[16] = (byte)(c >> 8); q[17] = 0xED;
        var d = ParseRead(q, 5);
        q[12] ^= 1;
        if (d == null || !d.SequenceEqual(new byte[] { 1, 2, 3, 4, 5 }) || ParseRead(q, 5) != null)
            throw new Exception("雨75 RT 回包解析不对");
        return "WOBKEY 雨75 RT / J75 RT 自检通过:81 键 / 85 灯(Esc 14、Home 0、空格 77 + 4 颗)、写包 268 字节过白名单、改字节 / 别的地址 / BE 02 拒、回包 CRC 对";
    }
}
sealed class WobLabLink : IFrameLink, ISpaceSegmentLink
{
    readonly WobLabModel m;
    readonly object lk = new();
    readonly byte[] rbuf = new byte[1025];
    HidStream stream;
    bool on, logged, loggedFail;
    byte[] bakRgb, bakSolid, bakEnable, prev;
    DateTime prevAt = DateTime.MinValue;
    int acks, noAck, frames;
    DateTime lastTry = DateTime.MinValue, failUntil = DateTime.MinValue;
    public SpaceSegments Space { get; set; }
    public bool RawSpace { get; set; }
    public bool Connected => stream != null;
    public int FrameMs => 33;
    public WobLabLink(WobLabModel m) { this.m = m; }
    void Log(string s)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{m.Tag}] {s}\n");
        }
        catch { }
    }
    static string Hex(byte[] b, int n) => b == null ? "没有回包" : string.Join(" ", b.Take(n).Select(x => x.ToString("X2")));
    void Write(byte[] p)
    {
        if (!WobLab.Allowed(p, m)) throw new InvalidOperationException("白名单拦下一包:" + Hex(p, 10));
        var raw = new byte[1025];
        // Byte 0 stays 0 as the report ID. The 1024-byte packet follows it.
        Array.Copy(p, 0, raw, 1, 1024);
        stream.Write(raw);
    }
    /// <summary>发一包,等应答。等不到或对不上就是 null。</summary>
    byte[] Xfer(byte[] p, int ms, Func<byte[], bool> hit)
    {
        Write(p);
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end)
        {
            int len;
            // The timeout is the time left until the deadline, at least 1 ms. A timeout ends the
            // wait with null.
            try { stream.ReadTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds); len = stream.Read(rbuf); }
            catch (TimeoutException) { break; }
            // Replies shorter than 6 bytes are skipped. Replies that fail hit are discarded and
            // waiting continues.
            if (len < 6) continue;
            var b = rbuf.Skip(1).Take(len - 1).ToArray();
            if (hit(b)) return b;
        }
        return null;
    }
    /// <summary>
    /// rbuf is shared, so every caller goes through lk.
    /// </summary>
    byte[] ReadRam((uint, int) s) => WobLab.ParseRead(Xfer(WobLab.ReadPkt(s.Item1, s.Item2), 300, r => r[0] == 0xBE && r[1] == 0x04), s.Item2);
    /// <summary>
    /// A length mismatch sends nothing. The ack expected is BE 03 05 00 ED.
    /// </summary>
    bool SetRam((uint, int) s, byte[] d) => d.Length == s.Item2
        && Xfer(WobLab.WritePkt(s.Item1, d), 150, r => r[0] == 0xBE && r[1] == 0x03 && r[2] == 5 && r[3] == 0 && r[4] == 0xED) != null;
    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Opening is retried at most once a second, and not during the 10 s back-off set by Fail.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < failUntil) return false;
        lastTry = DateTime.UtcNow;
        HidDevice dev = null;
        try { dev = WobLab.Find(m); stream = dev?.Open(); }
        catch (Exception e) { Log("打开失败:" + e.Message); stream = null; }
        if (stream == null)
        {
            if (!loggedFail) Log($"找不到 / 打不开灯光接口(36B0:{m.Pid:X4} FF60 / 0x61 × 1024,要插线,先关掉 WOB 网页驱动)");
            loggedFail = true;
            return false;
        }
        stream.WriteTimeout = 300;
        // A fresh stream clears on, so Start takes over again; backups from before a drop are kept.
        on = false;
        prev = null;
        loggedFail = false;
        if (!logged)
        {
            logged = true;
            string nm; try { nm = dev.GetProductName(); } catch { nm = "?"; }
            Log($"打开灯光接口 36B0:{m.Pid:X4}「{nm}」(1024 字节,Wob Lab 内存协议)");
        }
        return true;
    }
    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        on = false;
        prev = null;
    }
    bool Fail(string s) { Log(s); failUntil = DateTime.UtcNow.AddSeconds(10); Drop(); return false; }
    bool Start()
    {
        var bak = new List<byte[]>();
        foreach (var s in m.Reads)
        {
            // Each region is read twice and must match, so a changing value is never stored as the
            // backup.
            var a = ReadRam(s); var b = ReadRam(s);
            if (a == null || b == null || !a.SequenceEqual(b)) return Fail($"读 0x{s.Item1:X8} × {s.Item2} 两遍没回包 / 不一致,不开始(10 秒后再试)");
            bak.Add(a);
        }
        // The backups are taken by position, so m.Reads must list RGB, solid, enable, then the
        // config region. bak[3] is only logged.
        if (bakRgb == null) { bakRgb = bak[0]; bakSolid = bak[1]; bakEnable = bak[2]; }
        Log($"备份好:开关 {bak[2][0]}、静态色 {bak[1].Count(v => v == 1)} / {m.Leds} 颗、灯效配置 {Hex(bak[3], 5)}");
        if (!SetRam(m.Enable, [1]) || !SetRam(m.Solid, Enumerable.Repeat((byte)1, m.Solid.Item2).ToArray()))
        {
            // Takeover failed: solid then enable are restored, best effort.
            SetRam(m.Solid, bakSolid);
            SetRam(m.Enable, bakEnable);
            return Fail("接管未获应答，已尝试恢复原灯效");
        }
        on = true; acks = 0; noAck = 0; frames = 0;
        return true;
    }
    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            if (!EnsureOpen()) return false;
            try
            {
                if (!on && !Start()) return false;
                var d = new byte[m.Rgb.Item2];
                // Input shorter than the RGB region leaves the remaining LEDs at 0.
                Array.Copy(rgb, d, Math.Min(rgb.Length, d.Length));
                if (!RawSpace) DualLed.Fill(d, rgb, m.Layout.Item3, null, _ => false, true);
                Space?.Fill(d, rgb, null);
                // An unchanged frame is skipped, but it is still re-sent at least once a second.
                if (prev != null && prev.SequenceEqual(d) && (DateTime.UtcNow - prevAt).TotalSeconds < 1) return true;
                if (SetRam(m.Rgb, d)) { acks++; prev = d; }
                else { noAck++; prev = null; }
                prevAt = DateTime.UtcNow;
                frames++;
                // 1800 frames at 33 ms is roughly once a minute.
                if (frames == 1 || frames % 1800 == 0) Log($"已发 {frames} 帧,ACK {acks},没回 ACK {noAck}");
                return true;
            }
            catch (Exception e) { Log("发送失败:" + e.Message); Drop(); return false; }
        }
    }
    public void Release()
    {
        lock (lk)
        {
            if (stream != null && on && bakRgb != null)
            {
                try
                {
                    // Colours, then solid, then enable are written back. The read-back only feeds
                    // the log.
                    int ok = (SetRam(m.Rgb, bakRgb) ? 1 : 0) + (SetRam(m.Solid, bakSolid) ? 1 : 0) + (SetRam(m.Enable, bakEnable) ? 1 : 0);
                    bool eq = ReadRam(m.Rgb) is { } b && b.SequenceEqual(bakRgb)
                        && ReadRam(m.Solid) is { } s && s.SequenceEqual(bakSolid)
                        && ReadRam(m.Enable) is { } e && e.SequenceEqual(bakEnable);
                    Log($"已写回原灯光(回 ACK {ok} / 3,读回{(eq ? "一致" : "不一致")}),共 {frames} 帧,没回 ACK {noAck}");
                }
                catch (Exception e) { Log("恢复失败:" + e.Message); }
            }
            // The stream is dropped even if restoring failed.
            Drop();
            bakRgb = bakSolid = bakEnable = null;
        }
    }
}
