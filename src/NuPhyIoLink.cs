using HidSharp;
namespace DeviceBattery;

/// <summary>
/// 单个 NuPhy 键盘的灯光发送(测试版 NuPhyIO 用)。
/// EE 握手取 key → A1 / D1 读固件和灯数 → D5 读原灯效 → D6 切 21 号逐键灯效 → D8 每包 14 颗。
/// <para>所有真实 Lights 写入走 Send；<see cref="Release"/> 只读快照后写回原灯效，
/// 不调用 <see cref="Send"/>。</para>
/// </summary>
internal sealed class NuPhyIoLink(NuPhyIo.Model m) : IFrameLink
{
    private readonly string tag = m.Id;
    private HidStream stream;
    private bool loggedFail;
    private int rxLength;
    private byte key;
    private byte mode;
    private int leds = m.Leds;
    public string OfflineNote => blockNote
        ?? (m.MinFw == null ? null : "只支持插线（蓝牙 / 2.4G 接收器不支持）；先关掉 NuPhy 网页驱动（drive.nuphy.io）和 NuPhyIO；需要固件 1.0.5.6 或更新；开始时键盘切到逐键自定义灯效，停止后切回原来的灯效；两侧灯条不归 Peldera 控制");
    private string blockNote;
    private bool loggedBlock;
    private byte[] orig;
    private byte want0;
    private byte want4;
    private bool switched;
    private byte[] prev;
    private DateTime prevAt;
    private DateTime fullAt;
    private int acks, miss, frames;
    private bool Air => m.Pid == 0x1028;
    private DateTime lastTry = DateTime.MinValue;
    private readonly byte[] rx = new byte[65];
    private int stateLength = 17;
    private DateTime statAt = DateTime.UtcNow;
    private readonly object ioGate = new();

    public bool Connected => stream != null;
    public int FrameMs => 33;
    private string OrigKey => $"lights.{m.Id}.nuphyOrig{mode}";

    private void Log(string s)
    {
        try
        {
            var d = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            System.IO.Directory.CreateDirectory(d);
            System.IO.File.AppendAllText(System.IO.Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch { }
    }
    private static string Hex(byte[] b) => b == null ? "没回包" : string.Join(" ", b.Select(x => x.ToString("x2")));

    /// <summary>发包前把残留的旧回包读掉。</summary>
    private void Drain()
    {
        stream.ReadTimeout = 1;
        for (int i = 0; i < 64; i++)
            try { if (stream.Read(rx) <= 0) break; } catch { break; }
    }
    /// <summary>等到头字节 AA 且命令字对得上的回包;超时返回 false。</summary>
    private bool WaitReply(byte cmd, int ms)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (true)
        {
            // Rounding up keeps a leftover fraction such as 0.4 ms from becoming a zero timeout.
            int left = (int)Math.Ceiling((end - DateTime.UtcNow).TotalMilliseconds);
            if (left <= 0)
                return false;
            stream.ReadTimeout = left;
            int n;
            try
            {
                n = stream.Read(rx);
            }
            catch (TimeoutException)
            {
                return false;
            }
            // Byte 1 must be 0xAA and byte 2 must echo the command. Reports that are too short or
            // don't match are skipped until the deadline.
            if (n <= 2 || rx[1] != 0xAA || rx[2] != cmd)
                continue;
            rxLength = n;
            return true;
        }
    }
    /// <summary>发一包等回包。Air 的回包太短按没回包处理。</summary>
    private byte[] Ask(byte cmd, byte[] data, int n, int ms = 300, bool raw = false)
    {
        var pkt = NuPhyIo.Pkt(cmd, data, key, cmd == 0xD8 && m.MinFw != null ? m.KeyLeds : leds, raw)
            ?? throw new InvalidOperationException($"NuPhyIO 拦下不许发的包 {cmd:X2}");
        Drain();
        stream.Write(pkt);
        if (!WaitReply(cmd, ms))
            return null;
        // Air replies must carry the whole payload after the 9-byte header; a short report counts
        // as no reply rather than yielding truncated data.
        if (Air && rxLength < (raw ? 9 : 9 + n))
            return null;
        // Raw replies keep everything after the report ID. Other replies keep n payload bytes from
        // offset 9, each XORed with the handshake key.
        return raw ? rx.Skip(1).ToArray() : rx.Skip(9).Take(n).Select(b => (byte)(b ^ key)).ToArray();
    }
    /// <summary>打开灯光接口并握手;失败后隔一段时间再试。</summary>
    private bool EnsureOpen()
    {
        if (stream != null)
            return true;

        var dc = DateTime.UtcNow;
        // At most one open attempt per second. Fail moves lastTry 2 s into the future, so retries
        // after a failure are about 3 s apart.
        if ((dc - lastTry).TotalSeconds < 1)
            return false;

        lastTry = dc;
        try
        {
            stream = NuPhyIo.Find(m.Pid)?.Open();
            if (stream != null)
                stream.WriteTimeout = 200;
        }
        catch
        {
            stream = null;
        }

        if (stream == null)
        {
            if (!loggedFail)
            {
                loggedFail = true;
                Log("找不到 / 打不开灯光接口(usagePage 1 / usage 0)");
            }
            return false;
        }

        loggedFail = false;
        // The key is cleared before the EE handshake so every packet up to and including EE uses
        // key 0.
        key = 0;
        switched = false;
        prev = null;

        try
        {
            Log("灯光接口已连上(测试版:NuPhyIO,EE 握手 → D6 切 21 号逐键灯效 → D8 每包 14 颗)");

            var se = new byte[36];
            // Bytes 0–3 stay zero and bytes 4–35 get random values from 1 to 255, so none of them
            // is zero.
            for (int i = 4; i < 36; i++)
                se[i] = (byte)System.Random.Shared.Next(1, 256);

            var rp = Ask(0xEE, se, 0, 800, true);
            // The reply counts only when bytes 4–7 are identical; that byte becomes the key for
            // every later packet on this stream.
            if (rp == null || rp[4] != rp[5] || rp[5] != rp[6] || rp[6] != rp[7])
            {
                Log("EE 握手没成功,不发;3 秒后再试(先关掉 NuPhy 网页驱动 / NuPhyIO)");
                Fail();
                return false;
            }
            key = rp[4];

            var idt = Ask(0xA1, new byte[] { (byte)(Air ? 8 : 0x20), 0, 0, 0 }, Air ? 8 : 0x1c, 300, false);
            Log("A1 固件:" + Hex(idt));
            stateLength = Air ? NuPhyIo.AirStateLength(idt) : 17;
            if (stateLength == 0)
            {
                Log("Air75 V3 需固件 1.0.16.6 或更新；无法确认版本，不改灯效");
                Fail();
                return false;
            }

            var f1 = Air ? null : Ask(0xD1, new byte[] { 0x20, 0, 0, 0 }, 2, 300, false);

            if (m.MinFw != null)
            {
                var fv = NuPhyIo.FwVersion(idt);
                var c1 = f1 == null ? (int?)null : f1[0];
                if (fv == null || fv < m.MinFw || c1 != m.Leds)
                {
                    blockNote = "请先用 NuPhy 官方驱动（drive.nuphy.io）把固件升级到 1.0.5.6 或更新"
                        + (fv == null ? "（读不到固件版本）" : c1 == m.Leds ? "" : $"（灯数读回 {c1?.ToString() ?? "没回包"}，应为 {m.Leds}）");
                    if (!loggedBlock)
                    {
                        loggedBlock = true;
                        Log($"固件 {fv?.ToString() ?? "读不到"} / D1 {c1?.ToString() ?? "没回包"}:要 ≥ {m.MinFw} 且 D1 = {m.Leds},不切灯效、不推");
                    }

                    Fail();
                    // This overrides the 2 s from Fail. With the 1 s gate, the next attempt comes
                    // about 30 s later instead of 3 s.
                    lastTry = DateTime.UtcNow.AddSeconds(29);
                    return false;
                }

                blockNote = null;
                loggedBlock = false;
            }

            // The D1 count is trusted only within 60–160 and never exceeds the model's count. For
            // example, D1 = 90 with m.Leds = 84 gives 84.
            leds = Air ? m.Leds : f1 != null && f1[0] >= 60 && f1[0] <= 160 ? Math.Min(f1[0], (int)m.Leds) : m.Leds;
            var md = Ask(0xA0, new byte[] { 0x38, 0, 0, 0 }, 1, 300, false);
            if (Air && (md == null || md[0] > 1)) { Log("Air75 V3 模式回读无效，不改灯效"); Fail(); return false; }
            // A missing reply counts as mode 0. The mode is part of OrigKey, so each mode keeps
            // its own saved originals.
            mode = (byte)(md != null && md[0] != 0 ? 1 : 0);
            var st = Ask(0xD5, new byte[] { (byte)stateLength, 0, 0, mode }, stateLength, 300, false);
            // An all-zero record is rejected because nothing could be written back from it.
            if (st == null || st.All(b => b == 0))
            {
                Log("D5 读不到原灯效记录,不开始(没法写回)");
                Fail();
                return false;
            }
            orig = st;

            // 上次开始时就是 21 号灯效 → 退出时写回上次存好的原值,不写 21。
            var a = Settings.Int(OrigKey + "a", -1);
            var b = Settings.Int(OrigKey + "b", -1);
            // If the effect is already 21, the last run never restored it. The saved originals are
            // used, provided both exist.
            bool restore21 = st[0] == 21 && a >= 0 && b >= 0;
            if (restore21)
            {
                want0 = (byte)a;
                want4 = (byte)b;
            }
            else
            {
                want0 = st[0];
                want4 = st[4];
            }

            Log($"D1 灯数 {(f1 == null ? "没回包" : f1[0].ToString())}(按 {leds} 颗发)," +
                $"{(mode == 0 ? "Mac" : "Win")} 模式,D5 原灯效记录 {Hex(st)}," +
                $"停止时写回灯效号 {want0} / 颜色模式 {want4}" + (restore21 ? "(读到 21 号,按上次存下的原值)" : ""));
            acks = miss = frames = 0;
            statAt = DateTime.UtcNow;
            return true;
        }
        catch (Exception ex)
        {
            Log("连上后握手出错:" + ex.Message);
            Fail();
            return false;
        }
    }

    private void Fail()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        lastTry = DateTime.UtcNow.AddSeconds(2);
    }
    private void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
        switched = false;
        prev = null;
    }

    private void Write(byte at, byte v)
    {
        Ask(0xD6, new byte[] { 0x01, at, 0, mode, v }, 0, 400, false);
        System.Threading.Thread.Sleep(60);
    }
    private bool SwitchOn()
    {
        switched = true;
        // Saving 21 as the original would lock per-key mode in. On Air, the values are also saved
        // whenever the keyboard isn't already at 21 / 0.
        if (want0 != 21 || (Air && (orig[0] != 21 || orig[4] != 0)))
        {
            Settings.Set(OrigKey + "a", want0);
            Settings.Set(OrigKey + "b", want4);
        }

        int changed = 0;
        // Effect byte 0 is written before colour-mode byte 4, and Restore writes them in the
        // opposite order. Only bytes that differ are written.
        foreach (var (at, v) in new (byte, byte)[] { (0x00, 0x15), (0x04, 0x00) })
            if (orig[at] != v)
            {
                Write(at, v);
                changed++;
            }

        var back = Ask(0xD5, new byte[] { (byte)stateLength, 0, 0, mode }, stateLength, 300, false);
        Log($"切到 21 号逐键灯效(D6 写了 {changed} 个字节),回读 {Hex(back)}");
        if (Air && (back == null || back[0] != 21 || back[4] != 0 || Enumerable.Range(0, stateLength).Any(i => i is not 0 and not 4 && back[i] != orig[i])))
        {
            Restore();
            return false;   // 不装活;连接循环会再试
        }

        return true;
    }
    private void Restore()
    {
        if (!switched)
            return;

        switched = false;

        var now = Ask(0xD5, new byte[] { (byte)stateLength, 0, 0, mode }, stateLength, 300, false)
            ?? Enumerable.Repeat((byte)0xFF, stateLength).ToArray();   // 读回失败 → 必差,一定补写
        foreach (var (at, v) in new (byte, byte)[] { (0x04, want4), (0x00, want0) })
            if (now[at] != v)
                Write(at, v);

        var back = Ask(0xD5, new byte[] { (byte)stateLength, 0, 0, mode }, stateLength, 300, false);
        bool ok = back != null && back[0] == want0 && back[4] == want4 && (!Air || Enumerable.Range(0, stateLength).All(i => i is 0 or 4 || back[i] == orig[i]));
        if (ok)
        {
            // The keys are cleared only after a matching readback, so a failed restore is retried
            // on the next connect.
            Settings.Set(OrigKey + "a", null);                        // 写回一致才清,失败下次还写
            Settings.Set(OrigKey + "b", null);
        }

        Log($"写回原灯效(灯效号 {want0} / 颜色模式 {want4}),回读 {Hex(back)}," + (ok ? "一致" : "不一致,下次连上再写回"));
    }

    public bool Send(byte[] rgb)
    {
        // The lock serialises frames with Release and Reset, which share the stream and the rx
        // buffer.
        lock (ioGate)
            return SendCore(rgb);
    }

    private bool SendCore(byte[] rgb)
    {
        if (!EnsureOpen())
            return false;

        try
        {
            if (!switched && !SwitchOn())
            {
                Drop();
                return false;
            }

            int count = Math.Min(leds, m.KeyLeds);
            var target = new byte[count * 3];
            // Only whole RGB triples are copied. A short input leaves the remaining LEDs at zero,
            // and a long one is truncated.
            Array.Copy(rgb, target, Math.Min(target.Length, rgb.Length / 3 * 3));

            // Identical frames are skipped for at most 0.3 s and then sent again.
            if (prev != null && target.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - prevAt).TotalSeconds < 0.3)
                return true;                                  // 跟上一帧一样,不发
            bool full = prev == null || prev.Length != target.Length || (DateTime.UtcNow - fullAt).TotalSeconds >= 0.3;
            var old = prev;
            // Clearing prev first means an exception partway through forces a full frame next
            // time.
            prev = null;                                      // 首帧/连接/开关切换后发全帧;0.3 秒全帧兜底

            // Each packet covers 14 LEDs, 4 bytes each. With 84 LEDs that is 6 packets of 60 data
            // bytes, and data[0] = 56.
            for (int g = 0; g < count; g += 14)
            {
                int b = Math.Min(g + 14, count);
                if (full || !old.AsSpan(g * 3, (b - g) * 3).SequenceEqual(target.AsSpan(g * 3, (b - g) * 3)))
                {
                    var data = new byte[4 + (b - g) * 4];
                    data[0] = (byte)((b - g) * 4);
                    // Air adds a little-endian byte offset of g*4. For g = 70 the offset is 280,
                    // giving data[1] = 0x18 and data[2] = 0x01.
                    if (Air) { data[1] = (byte)(g * 4); data[2] = (byte)((g * 4) >> 8); data[3] = mode; }
                    for (int i = g; i < b; i++)
                    {
                        int c = 4 + (i - g) * 4;
                        data[c] = (byte)i;
                        data[c + 1] = target[i * 3];           // RGB 顺序
                        data[c + 2] = target[i * 3 + 1];
                        data[c + 3] = target[i * 3 + 2];
                    }
                    if (Ask(0xD8, data, 0, 150, false) != null)
                        acks++;
                    else
                    {
                        miss++;                               // 没等到回包只是统计,不重发;Air 直接断开
                        if (Air)
                            throw new IOException("Air75 V3 D8 没等到回包");
                    }
                }
            }

            frames++;
            prev = target;
            prevAt = DateTime.UtcNow;
            if (full)
                fullAt = prevAt;

            double s = (DateTime.UtcNow - statAt).TotalSeconds;
            if (s >= 30)
            {
                Log($"30 秒 {frames} 帧({frames / s:0.0} 帧/秒),回包 {acks} / 没等到 {miss}");
                frames = acks = miss = 0;
                statAt = DateTime.UtcNow;
            }
            return true;
        }
        catch (Exception ex)
        {
            Log("发送失败,断开重连:" + ex.Message);
            if (Air)
            {
                // Only Air writes the original effect back here. Drop clears switched, so a later
                // Release will not restore it.
                try { Restore(); } catch { }
            }

            Drop();
            return false;
        }
    }

    /// <summary>停止时写回原灯效。故意不调用 <see cref="Send"/>。</summary>
    public void Release()
    {
        lock (ioGate)
            ReleaseCore();
    }

    private void ReleaseCore()
    {
        if (stream != null)
        {
            try
            {
                Restore();
            }
            catch (Exception ex)
            {
                Log("写回原灯效出错:" + ex.Message);
            }

            Log("停止发送");
        }

        Drop();
    }
    public void Reset()
    {
        lock (ioGate)
            Drop();
    }
}
