using System.Diagnostics;
using System.Runtime.InteropServices;
using HidSharp;

namespace DeviceBattery;

/// <summary>ATK 带 RGB 灯的板子(帧式灯光报文)。设备匹配由模型的 Find 提供,这里只管打包与发送。</summary>
/// <param name="builtinExtra">为真(或模型带线序表)时按 M.Extra 填额外灯。</param>
internal sealed class Edge63Link : IFrameLink, IDualLedLink, ISpaceSegmentLink, IMultiLEDFrameLink
{
    /// <summary>
    /// CmdRsFam selects the 5-byte packet header (command, 0x01, row, column, count); any other
    /// command uses the 4-byte header starting with kBase.
    /// </summary>
    const byte CmdRsFam = 32, kBase = 29;

    HidStream stream;
    bool spaceVariant;                 // 非 edge63,或 edge63 的已验证空格 PID
    int outLen = 65;
    int replyLength = 65;
    bool logged, modeSet, warned;
    byte[] savedMode;
    byte[] prev;
    readonly bool builtinExtra;
    public byte[] PreviewLEDFrame { get; private set; }
    public SpaceSegments Space { get; set; }
    public bool RawSpace { get; set; }
    public (double Dx, double Dy)? DualDy =>
        M.Tag == "fuzzy60v2" || M.Tag == "atk-fuzzy63v2" || M.Tag == "atk-rs6v2" ? (-0.25, 0.25) : null;
    public byte[] AltFrame { get; set; }
    public bool Connected => stream != null;
    int perPacket = 41;                // 每包塞几颗灯(读过固件才会升到 112)
    int version = -1;
    readonly AtkModel M;
    public Edge63Link(bool builtinExtra = true, AtkModel model = null)
    { this.builtinExtra = builtinExtra; M = model ?? Edge63.Model; }
    DateTime lastFull = DateTime.MinValue;
    DateTime lastTry = DateTime.MinValue;
    /// <summary>发帧节奏,模型没给(≤0)时取 25 ms。</summary>
    public int FrameMs => M.FrameMs <= 0 ? 25 : M.FrameMs;

    long stAt; int stFrames; double stWrite; double stWriteMax;
    void Stat(double ms)
    {
        var now = Stopwatch.GetTimestamp(); stAt = stAt == 0 ? now : stAt;
        stFrames++; stWrite += ms; stWriteMax = Math.Max(stWriteMax, ms);
        var sec = Compat.Elapsed(stAt).TotalSeconds;
        if (sec >= 60)
        {
            Log($"60 秒 {stFrames} 帧({stFrames / sec:F1} 帧/秒,节奏 {FrameMs} ms),一帧 {(M.Leds + M.Cols - 1) / M.Cols} 包写出平均 {stWrite / Math.Max(1, stFrames):F1} ms、最慢 {stWriteMax:F0} ms");
            stAt = now; stFrames = 0; stWrite = stWriteMax = 0;
        }
    }

    void Log(string s)
    {
        try
        {
            var p = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(p);
            File.AppendAllText(Path.Combine(p, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{M.Tag}] {s}\n");
        }
        catch { }
    }
    static string Hex(byte[] b, int off, int n) => string.Join(" ", b.Skip(off).Take(n).Select(x => x.ToString("X2")));
    static string Safe(Func<string> f) { try { return f(); } catch { return "?"; } }

    /// <summary>
    /// Byte 0 stays zero as the report ID. The payload starts at byte 1 and is cut to outLen - 1
    /// bytes.
    /// </summary>
    byte[] Report(params byte[] p)
    {
        var r = new byte[outLen];
        Array.Copy(p, 0, r, 1, Math.Min(outLen - 1, p.Length));
        return r;
    }

    /// <summary>发一条查询并最多读 3 次回包,回包第 1 字节与命令相同才算数;没应答时返回 null。</summary>
    byte[] Query(params byte[] p)
    {
        try
        {
            stream.ReadTimeout = 100;
            stream.Write(Report(p));
            // The buffer is at least 65 bytes and large enough for either report length.
            var buf = new byte[Math.Max(65, Math.Max(replyLength, outLen))];
            for (int gt = 0; gt < 3; gt++)
            {
                int n;
                try { n = stream.Read(buf); }
                catch (TimeoutException) when (M.Tag == "atk-rs8air") { continue; }
                if (n > 1 && buf[1] == p[0])
                {
                    // atk-rs8air also needs at least 13 bytes, report ID 0 and byte 2 equal to the
                    // second byte of the version query (150).
                    if (M.Tag != "atk-rs8air" || (n >= 13 && buf[0] == 0 && buf[2] == 150))
                        return buf.Take(n).ToArray();
                }
            }
        }
        catch (TimeoutException) { }
        catch (Exception e) { Log("查询 " + Hex(p, 0, p.Length) + " 出错:" + e.Message); }
        return null;
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Opening is tried at most once per second, and a failed try still resets the clock.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1) return false;
        lastTry = DateTime.UtcNow;
        HidDevice dev = null;
        try { dev = M.Find(); stream = dev?.Open(); }
        catch (Exception e) { Log("打开失败:" + e.Message); stream = null; }
        if (stream == null) return false;
        spaceVariant = M.Tag != "edge63" || Edge63.VerifiedSpacePid(dev.ProductID);
        stream.WriteTimeout = 200;
        // A new handle has not had its mode switched yet, so the mode switch in Send runs again.
        prev = null;
        modeSet = false;
        try { outLen = dev.GetMaxOutputReportLength(); } catch { outLen = 65; }
        try { replyLength = dev.GetMaxInputReportLength(); } catch { replyLength = 65; }
        // The version is read only on the first open. atk-rs8air reads it again on every open.
        if (version < 0 || M.Tag == "atk-rs8air")
        {
            var ver = Query(2, 150);                  // 起手读固件版本
            // The hex digits of bytes 6 and 7 are read as a decimal number, e.g. 0x02 0x05 gives
            // "205", which is 205. A hex letter, a short reply or no reply gives 0.
            version = ver != null && ver.Length > 7 && int.TryParse($"{ver[6]:x}{ver[7]:x2}", out var v) ? v : 0;
            if (!logged) Log("版本回包:" + (ver == null ? "没有回包" : Hex(ver, 0, Math.Min(ver.Length, 24))));
        }
        // 单包灯数:固件 >= 200 后升级到更大的报文
        perPacket = M.Cmd == CmdRsFam ? (outLen - 1 - 5) / 3 : Math.Min(version >= 200 ? 112 : 41, (outLen - 1 - 4) / 3);
        if (!logged)
        {
            logged = true;
            Log($"打开灯光接口 {dev.VendorID:X4}:{dev.ProductID:X4} 「{Safe(() => dev.GetProductName())}」 " +
                $"输出 {outLen} 字节(含 ID)·输入 {Safe(() => dev.GetMaxInputReportLength().ToString())} 字节,固件 {version},每包 {perPacket} 灯");
        }
        if (perPacket < 1) { Log("报文太短,发不了灯光包"); Drop(); return false; }
        if (M.MinVersion > 0 && version < M.MinVersion)
        {
            if (!warned) { warned = true; Log($"固件 {version} 未达到当前适配要求 {M.MinVersion}(0 = 没读到),不推灯"); }
            // Resetting to -1 makes the next open read the version again.
            version = -1; // 下次打开重读
            Drop();
            return false;
        }
        return true;
    }

    void Drop()
    {
        try { stream?.Dispose(); } catch { }
        stream = null;
    }

    /// <summary>
    /// LEDs on odd rows count as gap keys, e.g. with 24 columns LED 30 is on row 1.
    /// </summary>
    bool GapKey(int led) => led / Math.Max(1, M.Cols) % 2 == 1;

    /// <summary>按固件写出一帧灯光。固件低于 200 时先读出原灯效并切一次模式。</summary>
    public bool Send(byte[] rgb)
    {
        if (!EnsureOpen()) return false;
        try
        {
            // The mode is switched once per open, and only for firmware below 200. An unread
            // version of 0 also takes this path.
            if (version < 200 && !modeSet)
            {
                var cur = Query(8, 0x41, 0x2e);       // 读当前灯效
                savedMode = cur != null && cur.Length > 9 && cur[2] == 0x41 && cur[3] == 0x2e ? cur.Skip(4).Take(6).ToArray() : null;
                if (M.MinVersion <= 0 || !warned) Log("原灯效值:" + (cur == null ? "没有回包" : Hex(cur, 0, Math.Min(cur.Length, 16))));
                // Without the six saved bytes Release could not restore the effect, so no mode
                // switch or frame is sent.
                if (M.MinVersion > 0 && savedMode?.Length != 6)
                { if (!warned) { warned = true; Log("读不到原灯效值,为了停止后能写回,不切模式、不推灯"); } Drop(); return false; }
                stream.Write(Report(7, 0x41, 0x2e, 0x00, 0x7f, 0xff, 0x00, 0xff, 0x64));
                modeSet = true;
            }

            // 帧位号 → 线序
            byte[] frame = rgb;
            if (M.Wire != null) frame = AtkModel.ToWire(rgb, M.Wire, M.Leds);

            // A short frame leaves the remaining LEDs black, and a longer one is cut to Leds * 3
            // bytes.
            var full = new byte[M.Leds * 3];
            Array.Copy(frame, full, Math.Min(frame.Length, full.Length));
            // 双雷达的取代帧也按线序重排
            var altWire = DualDy != null ? AltFrame : null;
            if (altWire != null && M.Wire != null) altWire = AtkModel.ToWire(altWire, M.Wire, M.Leds);
            if (!RawSpace && (builtinExtra || M.Wire != null))
            {
                DualLed.Fill(full, frame, M.Extra, altWire, GapKey, true);
            }
            else if (!RawSpace && altWire != null)
            {
                // 只输出双雷达本身
                var radar = M.Extra.Where(e => GapKey(e.Item1)).ToArray();
                DualLed.Fill(full, frame, radar, altWire, GapKey, false);
            }
            if (!RawSpace && Space != null)
            {
                if (spaceVariant) Space.Fill(full, rgb, AltFrame);
                else foreach (int slot in Space.Slots)
                        Array.Copy(frame, Space.Primary * 3, full, slot * 3, 3);
            }
            // The boost runs after all fills, so extra and space LEDs are boosted too, and the
            // preview shows boosted values.
            if (M.Boost) for (int i = 0; i < full.Length; i++) full[i] = AtkModel.BoostLut[full[i]];
            PreviewLEDFrame = full;
            if (M.Tag == "atk-rs8air")
            {
                if (outLen < 65) { Drop(); return false; }
                foreach (var x in AtkRs8Air.Frames(full, outLen - 1))
                    stream.Write(Report(x));
                prev = full;
                return true;
            }
            int hd = M.Cmd == CmdRsFam ? 5 : 4;                   // 报文头长度
            long frameT0 = Stopwatch.GetTimestamp();
            // The row count is the ceiling of Leds / Cols, e.g. 70 LEDs in 24 columns gives 3
            // rows.
            for (int row = 0; row < (M.Leds + M.Cols - 1) / M.Cols; row++)
            {
                var range = M.RowLens ?? Enumerable.Range(0, (M.Leds + M.Cols - 1) / M.Cols).Select(_ => M.Cols).ToArray();
                // The width is capped by RowLens, Cols and the LEDs left, e.g. the last of those 3
                // rows holds 22. A row missing from RowLens gets width 0 and is skipped.
                int rowW = Math.Min(Math.Min(row < range.Length ? range[row] : 0, M.Cols), M.Leds - row * M.Cols);
                // Rows wider than perPacket are split; c0 is the starting column of each packet.
                for (int c0 = 0; c0 < rowW;)
                {
                    int take = Math.Min(perPacket, rowW - c0);
                    int led = row * M.Cols + c0;
                    var p = new byte[hd + take * 3];
                    if (M.Cmd == CmdRsFam) { p[0] = CmdRsFam; p[1] = 0x01; p[2] = (byte)row; p[3] = (byte)c0; p[4] = (byte)take; }
                    else { p[0] = kBase; p[1] = (byte)row; p[2] = (byte)c0; p[3] = (byte)take; }
                    Array.Copy(full, led * 3, p, hd, take * 3);
                    stream.Write(Report(p));
                    c0 += take;
                }
            }
            prev = full;
            if (M.FrameMs > 0) Stat(Compat.Elapsed(frameT0).TotalMilliseconds);
            return true;
        }
        catch (Exception e)
        {
            Log("发送失败:" + e.Message);
            // Any write error drops the handle. The next Send reopens it after the one-second
            // wait.
            Drop();
            return false;
        }
    }

    /// <summary>灯光服务停止或窗口关闭时调用,让板子恢复成接管之前那个灯效。若没有 HID 流,只做清理。</summary>
    public void Release()
    {
        // The saved effect is written back only if this link switched the mode and holds the saved
        // bytes.
        if (stream != null && modeSet && savedMode != null)
        {
            try { stream.Write(Report(new byte[] { 7, 0x41, 0x2e }.Concat(savedMode).ToArray())); Log("已写回原灯效值"); }
            catch { }
        }
        modeSet = false;
        Drop();
    }
}
