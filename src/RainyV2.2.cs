/*
 * Finds the keyboard's raw HID interface, packs 82 RGB lights into a 256-byte real-time frame, and
 * sends it through a paced link. Send holds the lock, opens the stream lazily in EnsureOpen,
 * builds the frame with Frame, skips or resends unchanged frames as keep-alives, and writes
 * through Write. Write re-checks each buffer with Allowed and puts a zero report ID in front. A
 * background reader shares the stream field with Send and counts replies until that field no
 * longer points at its own stream.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// WOBKEY 雨75 V2 · 测试 · 有线实时灯帧。
/// 输出报告 257 字节:HidSharp 第一字节是 Report ID,所以发之前前缀一个 0,后跟 256 字节帧。
/// </summary>
static class RainyV2
{
    /// <summary>
    /// FrameLen is 7 header bytes + 82 × 2 color bytes + 2 checksum bytes + 1 tail byte = 174.
    /// CapsA and CapsB are light indices whose RGB bytes start at 135 and 138.
    /// </summary>
    public const int Vid = 0x36b0, Pid = 0x3075, Len = 256, FrameLen = 174, Leds = 82, CapsA = 45, CapsB = 46;
    public const uint Usage = 0xFF600061;
    public const string Tag = "wobkey-rainy75v2";
    public const string Hint = "插线用（2.4G 接收器请用「雨75 V2 · 2.4G · 测试」）；先关掉 WOBHub 网页驱动（wobwxe.com 所有标签页）；旋钮 / 屏幕 / 矩阵灯不控制；灯位不对请用校准";
    static readonly byte[] Head = { 0xbe, 0xe3, 0xae, 0x3f, 0xa4, 0, 0 };

    /// <summary>
    /// A descriptor that throws counts as no match, so one unreadable interface is skipped instead
    /// of ending the scan.
    /// </summary>
    static bool HasUsage(HidDevice d)
    {
        try { return d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(Usage)); }
        catch { return false; }
    }

    /// <summary>按 VID/PID + usage 0xFF600061 找唯一的 raw 接口;报告长度须为 257 且产品名含 RAINY。</summary>
    public static HidDevice Find()
    {
        try
        {
            var list = DeviceList.Local.GetHidDevices(Vid, Pid).Where(HasUsage).ToList();
            // Zero matches or several matches both give null, so no interface is picked when the
            // choice is unclear.
            if (list.Count != 1) return null;
            var d = list[0];
            string name; try { name = (d.GetProductName() ?? "").ToUpperInvariant(); } catch { name = ""; }
            // 257 is one report ID byte plus the 256-byte frame.
            return d.GetMaxOutputReportLength() == 257 && d.GetMaxInputReportLength() == 257 && name.Contains("RAINY") ? d : null;
        }
        catch { return null; }
    }

    public static bool Present() => Find() != null;

    /// <summary>
    /// The byte sum is masked to 16 bits; over the 171 bytes Frame passes, the largest sum is 171 ×
    /// 255 = 43605.
    /// </summary>
    static int Sum16(byte[] p, int n)
    {
        int s = 0;
        for (int i = 0; i < n; i++) s += p[i];
        return s & 0xFFFF;
    }

    /// <summary>把 82 灯的 RGB888 打成实时帧:[头 7 字节][82 × 2 字节 RGB565 小端色码][sum16 小端][ED],
    /// 共 174 字节,其余补零到 256。绿色 6 位的最低位仅在绿 ≥ 252 时置 1。</summary>
    public static byte[] Frame(byte[] rgb)
    {
        var pay = new byte[Leds * 3];
        // A shorter rgb array leaves the remaining lights black. Extra bytes beyond 246 are
        // ignored.
        Array.Copy(rgb, pay, Math.Min(pay.Length, rgb.Length));
        if (pay[138] == 0 && pay[139] == 0 && pay[140] == 0)
            Array.Copy(pay, 135, pay, 138, 3); // 灯 46(CapsB)全黑时沿用灯 45(CapsA)的颜色
        var buf = new byte[Len];
        Array.Copy(Head, buf, Head.Length);
        for (int i = 0; i < Leds; i++)
        {
            // Rounds 8-bit channels to 5 bits: 200 gives (204 >> 3) = 25, and 255 gives 32, which
            // is clamped to 31.
            int r = Math.Min(31, (pay[i * 3] + 4) >> 3), g = Math.Min(31, (pay[i * 3 + 1] + 4) >> 3), b = Math.Min(31, (pay[i * 3 + 2] + 4) >> 3);
            // Green takes 6 bits. For white, r = 31, green = (31 << 1) | 1 = 63 and b = 31, giving
            // 0xFFFF, which is stored low byte first.
            int code5 = (r << 11) | (((g << 1) | ((g > 0 && pay[i * 3 + 1] >= 252) ? 1 : 0)) << 5) | b;
            buf[7 + 2 * i] = (byte)(code5 & 0xff);
            buf[8 + 2 * i] = (byte)(code5 >> 8);
        }
        // The checksum covers the header and all color bytes (indices 0..170). Allowed recomputes
        // it the same way, so every buffer built here passes that check.
        int s = Sum16(buf, 171);
        buf[171] = (byte)(s & 0xff); buf[172] = (byte)(s >> 8); buf[173] = 0xed;
        return buf;
    }

    /// <summary>白名单守卫:只放行长度 256、头 7 字节一致、校验和与 ED 尾正确、174 字节之后全零的实时帧;
    /// 其它一律拦下。</summary>
    public static bool Allowed(byte[] p)
    {
        if (p == null || p.Length != Len) return false;
        for (int i = 0; i < Head.Length; i++) if (p[i] != Head[i]) return false;
        var s = Sum16(p, 171);
        if (p[171] != (s & 0xff) || p[172] != (s >> 8) || p[173] != 0xed) return false;
        // Bytes after the 174-byte frame must match the zero padding that Frame leaves.
        for (int i = FrameLen; i < Len; i++) if (p[i] != 0) return false;
        return true;
    }

    /// <summary>
    /// The map is loaded when the type is initialized. Only its key slots are used below.
    /// </summary>
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("wobkey_rainy75v2_map.json");

    public static readonly Board Board = new Board
    {
        Id = Tag,
        Title = "WOBKEY 雨75 V2 · 测试",
        P = "lights.wobkey-rainy75v2.", DeviceTag = "VID_36B0&PID_3075",
        Keys = Map.Item1,
        Leds = 82,
        MakeLink = () => new RainyV2Link(),
        Present = Present,
    };
}

/// <summary>雨75 V2 实时灯帧链路:每帧 1 包,按 PaceMs 自节流(约 30 帧/秒);
/// 画面不变时每 0.5 秒补发一帧保活;后台线程统计设备回包。</summary>
sealed partial class RainyV2Link : IFrameLink
{
    const string Tag = "wobkey-rainy75v2";
    const double PaceMs = 1000.0 / 30.0;
    const double KeepAliveSec = 0.5;
    HidStream stream;
    DateTime lastTry = DateTime.MinValue, retryAt = DateTime.MinValue;
    long frameAt;                                // 上个载荷发出的时刻(节流用)
    bool logged;
    byte[] prev;                                 // 上个发过的载荷 — 画面不变时定时低频保活,别无谓每帧都发
    DateTime lastSent = DateTime.MinValue;
    int acks, naks, other;                       // 设备回包统计(读线程)
    string firstNak;
    DateTime statAt = DateTime.UtcNow;
    int statN, statKeep, statLines;              // 诊断统计:发送次数 / 画面不变的保活包数 / 已打印行数(最多 3 行)
    readonly object lk = new();

    /// <summary>
    /// Connected is true only while a stream is open; Drop clears it.
    /// </summary>
    public bool Connected => stream != null;
    public int FrameMs => 10;                    // Send 自行按 PaceMs 节流,这里只决定调用频率
    public bool SelfPaced => true;               // Send 自带节流

    static void Log(string s)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n");
        }
        catch { }
    }

    /// <summary>只发白名单帧,其它一律拦下。</summary>
    void Write(byte[] p)
    {
        if (!RainyV2.Allowed(p)) throw new InvalidOperationException("白名单拦下一包:" + Hex(p, 8));
        var b = new byte[257];
        // Index 0 stays zero as the report ID, so the frame fills bytes 1..256.
        Array.Copy(p, 0, b, 1, 256);
        stream.Write(b);
    }

    /// <summary>读线程:统计设备回包。回包 BE E3 05 00 ED = ACK;BE E3 05 非 0 ED = 拒绝;其余记为别的回包。</summary>
    void Reader(HidStream s)
    {
        var b = new byte[257];
        while (true)
        {
            int n;
            // Read throws TimeoutException every 500 ms. The thread then checks whether its stream
            // was replaced and exits if so; any other exception also ends it.
            try { n = s.Read(b); }
            catch (TimeoutException) { if (stream != s) break; continue; }
            catch { break; }
            if (stream != s) return;
            // b[0] is the report ID. A reply matches when it reads BE E3 05, then a status byte,
            // then ED.
            if (n >= 6 && b[0] == 0 && b[1] == 0xBE && b[2] == 0xE3 && b[3] == 0x05 && b[5] == 0xED)
            {
                // The counters are changed with Interlocked because Send reads and resets them on
                // another thread.
                if (b[4] == 0) Interlocked.Increment(ref acks);
                else { Interlocked.Increment(ref naks); if (firstNak == null) firstNak = Hex(b.AsSpan(1), 6); }
            }
            else Interlocked.Increment(ref other);
        }
    }

    bool EnsureOpen()
    {
        if (stream != null) return true;
        // Allows at most one open attempt per second, and none before retryAt, which a failed send
        // sets 3 seconds ahead.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1 || DateTime.UtcNow < retryAt) return false;
        lastTry = DateTime.UtcNow;
        HidDevice d = null;
        try { d = RainyV2.Find(); stream = d?.Open(); }
        catch (Exception e) { Log("打开失败:" + e.Message); stream = null; }
        if (stream == null) return false;
        stream.WriteTimeout = 200;
        stream.ReadTimeout = 500;    // 读线程按这个周期醒来一次,检查连接是否已换
        // Resetting prev makes the first frame after a reconnect always be sent, and the
        // statistics start from zero.
        prev = null; frameAt = 0L; acks = naks = other = 0; firstNak = null; statN = statKeep = statLines = 0; statAt = DateTime.UtcNow;
        // The reader gets its own stream reference so it can compare it with the field and notice
        // a replacement.
        var rs = stream; new Thread(() => Reader(rs)) { IsBackground = true, Name = "rainy75v2-ack" }.Start();
        if (!logged)
        {
            logged = true;
            string nm; try { nm = d.GetProductName(); } catch { nm = "?"; }
            Log("已连上「" + nm + "」:每帧 1 包 BE E3 3F 实时帧(174 字节补到 256)、30fps,画面没变 0.5 秒补一帧,停发即回原灯效");
        }
        return true;
    }

    void Drop()
    {
        // The field is cleared before disposal so the reader sees that the stream has changed.
        var s = stream; stream = null; prev = null;
        try { s?.Dispose(); } catch { }
    }

    public bool Send(byte[] rgb)
    {
        lock (lk)
        {
            if (!EnsureOpen()) return false;
            try
            {
                // 每帧只发一包;距上一包不足 PaceMs 时先等够再发。
                if (frameAt != 0)
                {
                    // Waits for whatever is left of the 33.3 ms since the previous frame; gaps
                    // under 0.5 ms are not waited out.
                    var need = PaceMs - Compat.Elapsed(frameAt).TotalMilliseconds;
                    if (need > 0.5) Delay.Ms(need);
                }
                // The timestamp is taken before the unchanged-frame check, so skipped frames also
                // count toward pacing.
                frameAt = Stopwatch.GetTimestamp();
                var buf = RainyV2.Frame(rgb);
                bool same = prev != null && buf.AsSpan().SequenceEqual(prev);   // span 相等按位全等
                // 画面不变时只按 KeepAliveSec 补发保活帧。
                if (same && (DateTime.UtcNow - lastSent).TotalSeconds < KeepAliveSec) return true;
                // An unchanged frame reaches this line only when at least 0.5 s has passed since
                // the last write.
                if (same) statKeep++;
                Write(buf); prev = buf; lastSent = DateTime.UtcNow;
                // Logs at most three 10-second summaries per connection, because EnsureOpen resets
                // statLines.
                if (statLines < 3)
                {
                    statN++;
                    var sec = (DateTime.UtcNow - statAt).TotalSeconds;
                    if (sec >= 10)
                    {
                        Log($"10 秒统计:{statN} 帧({statN / sec:F1} 帧/秒,其中保活补帧 {statKeep}),ACK {acks}、拒绝 {naks}{(firstNak != null ? "(首个 " + firstNak + ")" : "")}、别的回包 {other}");
                        statN = statKeep = 0; acks = naks = other = 0; statAt = DateTime.UtcNow; statLines++;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Log("发送失败:" + e.Message);
                // Any write failure closes the stream and blocks reopening for 3 seconds.
                Drop(); retryAt = DateTime.UtcNow.AddSeconds(3);
                return false;
            }
        }
    }

    /// <summary>
    /// Takes the same lock as Send, so the stream cannot be dropped in the middle of a send.
    /// </summary>
    public void Release() { lock (lk) Drop(); }
}
