using HidSharp;

namespace DeviceBattery;

/// <summary>EX60 的 LED 发送链路。切到自定义灯效(6A)→ 5F 写灯 → 写回原灯色 → 恢复原灯效(6B)。</summary>
internal sealed class Ex60Link : IFrameLink, IDualLedLink, ISpaceSegmentLink, IMultiLEDFrameLink
{
    private readonly Ex60.Model m;
    private readonly Ex60Lighting guarded;
    public Ex60Link(Ex60.Model m = null) : this(m, Ex60Exclusive.Open) { guarded?.WatchDevices(); }
    private HidStream stream;
    private int outLen = 33, per = 9;                     // 最大输出报告长度(含 ID 一字节)·每包放几个灯
    private List<(int, byte[])> saved;                    // 原自定义色:每段 3 字节 N 个
    private bool music, logged;
    private byte[] prevLeds;                              // 上一次发出的灯帧
    private DateTime prevAt;                              // 上一次发是什么时候(0.3 秒内同一帧就跳过)
    public bool TypingYieldUsesActivity => guarded != null;
    private DateTime lastTry = DateTime.MinValue, failUntil = DateTime.MinValue;
    private readonly object lk = new();
    public byte[] PreviewLEDFrame { get; private set; }
    public SpaceSegments Space { get; set; }
    public bool RawSpace { get; set; }
    public (double, double)? DualDy => (-0.25, 0.25);
    public byte[] AltFrame { get; set; }
    public bool RawAll { get; set; }

    internal Ex60Link(Ex60.Model m, Func<Stream> open)
    {
        this.m = m ?? Ex60.Ex60M;
        if (this.m.Pid == Ex60.Pid && this.m.Id == "ex60")
            guarded = new Ex60Lighting(open, null, null, null);
    }
    private bool PreviewOnly => Ex60.ProtectedDevice(Ex60.Vid, m.Pid);
    public bool Connected => guarded?.Connected ?? stream != null;
    public string OfflineNote => guarded == null ? null : guarded.Note ??
        $"EX60 灯效独占灯光接口。请先结束原厂校准，保存自定义灯色并关闭驱动；停止播放后可重新打开原厂驱动。";
    public int FrameMs => guarded?.FrameMs ?? 30;

    public bool SelfPaced => guarded != null && !TypingYieldWindow.Active("ex60");

    internal static void LogStatic(string s)
    {
        try { var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [ex60] {s}\n"); } catch { }
    }
    private void Log(string s)
    {
        try { var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir); File.AppendAllText(Path.Combine(dir, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [{m.Tag}] {s}\n"); } catch { }
    }
    private static string Hex(byte[] b, int off, int n) => string.Join(" ", b.Skip(off).Take(n).Select(x => x.ToString("X2")));
    private static string Safe(Func<string> f) { try { return f(); } catch { return "?"; } }
    private void Write(params byte[] p)
    {
        if (PreviewOnly)
            throw new InvalidOperationException(
                "EX60 的板载改键和备份还原已暂停。软件改键可继续使用。");
        if (p.Length == 0 || Array.IndexOf(Ex60.Allowed, p[0]) < 0) throw new InvalidOperationException(
            $"拒绝发送 0x{(p.Length == 0 ? 0 : p[0]):X2}(不在白名单)");
        // Byte 0 stays zero as the report ID, and any payload beyond outLen - 1 bytes is cut off.
        var buf = new byte[outLen]; Array.Copy(p, 0, buf, 1, Math.Min(outLen - 1, p.Length));
        stream.Write(buf);
    }
    // 发查询、收第一个『开头和 p 相同』的输入报告。读失败返回 null(这个请求没回包)
    private byte[] Query(byte[] p, int match = 1)
    {
        try
        {
            Write(p);
            var buf = new byte[Math.Max(65, outLen)];
            // Each read waits up to 100 ms, and timeouts keep looping until the 300 ms window
            // ends.
            var until = DateTime.UtcNow.AddMilliseconds(300);
            stream.ReadTimeout = 100;
            while (DateTime.UtcNow < until)
            {
                int n;
                try { n = stream.Read(buf); } catch (TimeoutException) { continue; }
                // buf[0] is the report ID, so the echo is compared from buf[1]. A reply must be
                // longer than the matched bytes.
                if (n > match && Enumerable.Range(0, match).All(i => buf[1 + i] == p[i]))
                    return buf.Take(n).ToArray();
            }
        }
        catch (Exception e) { Log("查询 " + Hex(p, 0, p.Length) + " 出错:" + e.Message); Drop(); }
        return null;
    }

    private bool EnsureOpen()
    {
        if (PreviewOnly) return false;
        if (stream != null) return true;
        // Opening is retried at most once per second.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        HidDevice dev = null;
        try { dev = Ex60.Find(m); stream = dev?.Open(); }
        catch (Exception e) { Log("打开失败:" + e.Message); stream = null; }
        if (stream == null) return false;
        stream.WriteTimeout = 200;
        music = false;
        try { outLen = dev.GetMaxOutputReportLength(); } catch { outLen = 33; }
        // Example: a 33-byte report gives (33 - 1 - 4) / 3 = 9 LEDs per packet, and a 17-byte one
        // gives 4. The result is clamped to between 1 and 9.
        per = Math.Max(1, Math.Min(9, (outLen - 1 - 4) / 3));    // 5F 包:头 5 + 每灯 3
        if (!logged)
        {
            logged = true;                                                  // 版本/硬件信息查一次就够
            var ver = Query(new byte[] { 0x01 });
            var hw = Query(new byte[] { 0xF6 }, 1);
            Log($"打开灯光接口 {dev.VendorID:X4}:{dev.ProductID:X4} 「{Safe(dev.GetProductName)}」 " +
                $"输出 {outLen} 字节(含 ID)·输入 {Safe(() => dev.GetMaxInputReportLength().ToString())} 字节,每包 {per} 灯;" +
                $"版本 {(ver == null ? "没有回包" : Hex(ver, 0, Math.Min(ver.Length, 16)))} / 硬件 {(hw == null ? "没有回包" : Hex(hw, 0, Math.Min(hw.Length, 24)))}");
        }
        return stream != null;   // 查询出错时已关掉
    }
    private void Drop()
    {
        try { ((Stream)stream)?.Dispose(); } catch { }
        // Clearing music makes the next Send switch the effect again. saved is kept for Release,
        // which clears it.
        stream = null; music = false; prevLeds = null;
    }
    // 先读原自定义色(读不全就 10 秒内不再试),再 6A 切到自定义灯效
    private bool Start()
    {
        if (DateTime.UtcNow < failUntil) return false;
        if (saved != null) { Write(0x6A); music = true; return true; }   // 原色已存过，不再重读
        var got = new List<(int, byte[])>();
        for (int s = 0; s < m.Leds; s += per)
        {
            var n = Math.Min(per, m.Leds - s);
            var r = Query(new byte[] { 0x5E, (byte)(s >> 8), (byte)(s & 0xFF), (byte)n }, 3);
            // A reply starts with the report ID and then echoes the command and the two offset
            // bytes. Byte 4 must repeat the count, followed by 3 bytes per LED.
            if (r == null || r.Length < 5 + 3 * n || r[4] != n)
            {
                Log($"读原自定义色失败 @{s}({(r == null ? "没有回包" : Hex(r, 0, Math.Min(r.Length, 8)))}),不开始灯效(没法写回原色)");
                failUntil = DateTime.UtcNow.AddSeconds(10);
                return false;
            }
            got.Add((s, r.Skip(5).Take(3 * n).ToArray()));
        }
        // Colours are stored before 6A is sent, so Release can write them back. Any incomplete
        // read returns before the effect is switched.
        saved = got;
        Log("已存下原自定义色(首包 " + Hex(got[0].Item2, 0, 27) + ")");
        Write(0x6A);
        music = true;
        Ex60.NoteUntil = DateTime.UtcNow.AddSeconds(8);
        Log($"已切到自定义灯效(6A);若板载当前是 13 号灯效,固件不切,会不亮");
        return true;
    }

    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            // This path hands the frame on without the local stream, space fill or duplicate
            // check.
            if (guarded != null)
            {
                var frame = Ex60.LedFrame(rgb, AltFrame, m.Leds, m.Map.Item3, m.AltFrom,
                    true, RawAll || RawSpace);
                PreviewLEDFrame = frame;
                return guarded.Send(frame);
            }
            if (!EnsureOpen()) return false;
            // Any failure drops the stream, so the next Send reopens it and switches the effect
            // again; the colours saved before the first switch are kept for Release.
            try
            {
                if (saved == null || !music) { if (!Start()) return false; prevLeds = null; }
                bool allowAlt = m.Id == "ex60";
                var leds = Ex60.LedFrame(rgb, AltFrame, m.Leds, m.Map.Item3, m.AltFrom, allowAlt, RawAll || RawSpace);
                if (!RawAll && !RawSpace)
                    Space?.Fill(leds, rgb, AltFrame);
                PreviewLEDFrame = leds;
                // Identical frames are skipped only within 0.3 s of the last send. A frame equal
                // to one sent 0.2 s ago is dropped, but at 0.4 s it goes out again.
                if (prevLeds != null && leds.AsSpan().SequenceEqual(prevLeds))
                    if ((DateTime.UtcNow - prevAt).TotalSeconds < 0.3) return true;   // 挡掉紧挨着的同帧
                // This is cleared before writing, so a frame that fails partway is never treated
                // as already sent and skipped next time.
                prevLeds = null;
                foreach (var p in Ex60.Packets5F(leds, m.Leds, per)) Write(p);
                prevLeds = leds; prevAt = DateTime.UtcNow;
                return true;
            }
            catch (Exception e) { Log("发送失败:" + e.Message); Drop(); return false; }
        }
    }

    public void Release()
    {
        lock (lk)
        {
            if (guarded != null) { guarded.Release(); return; }
            if (PreviewOnly) { Drop(); saved = null; return; }
            Ex60.NoteUntil = DateTime.MinValue;
            if (stream != null)
            {
                // Colours are written back before 6B restores the original effect.
                if (saved != null)
                    try
                    {
                        foreach (var (s, v) in saved)
                            Write(new[] { (byte)0x5F, (byte)(s >> 8), (byte)s, (byte)(v.Length / 3) }.Concat(v).ToArray());
                        Log("已写回原自定义色");
                    }
                    catch (Exception e) { Log("写回原自定义色失败:" + e.Message); }
                if (music) try { Write(0x6B); Log("已切回原灯效(6B)"); } catch (Exception e) { Log("6B 失败:" + e.Message); }
            }
            Drop(); saved = null;
        }
    }
}
