namespace DeviceBattery;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using HidSharp;
using DateTime = System.DateTime;

/// <summary>Lighting channel of a Hive-protocol keyboard over HID.
/// Each frame is written in packets of up to 17 LEDs (0F 86). The start packets 0F 85 01 and
/// 0F 83 07 are sent before the first frame. A static picture is resent as a keep-alive.
/// The merged ambient-light switch is read and written with 07 85 / 07 86.</summary>
internal sealed class Centauri80Link : IFrameLink, ISpaceSegmentLink
{
    private readonly string tag;
    private readonly Func<HidDevice> find;
    private readonly int leds;
    private readonly (int, int)[] extra;
    private readonly bool start;
    private int total;
    private (int, (int, double)[])[] blend;
    public HiveStripRender Strips;
    private byte[] basef;
    private byte[] work;
    private const double PaceMs = 30d;
    private const double KeyGapMs = 15d;
    private long slotAt;
    private bool slotted;
    private bool keyWoke;
    private int stKeyWake;
    private HidStream stream;
    private bool logged;
    private bool started;
    private byte[] prev;
    private long frameAt;
    private int gapLogs;
    private long callAt;
    private int hiveOverallProfile;
    private const int KeepMs = 90;
    private long lastWrite;
    private int keepN;
    private int stripN;
    private int keepLogs;
    private volatile int keepGen;
    private bool? ambientNative;
    private const int HandbackMs = 500;
    private long handbackUntil;
    private static bool probed;
    private Action<byte[], double> followProject;
    private double projectionGain;
    private HiveLampLayout.Chunk[] made84Chunks;
    private bool actualLayoutReady;
    private bool made84AmbientRequested;
    private volatile Made84SideLights made84Side;
    public volatile int[][] Made84PreviewEdges;
    public volatile byte[] Made84PreviewFrame;
    private int sendFails;
    private int sentFrames;
    private int stN;
    private int stLines;
    private int stPk;
    private int stKeep0;
    private double stSum;
    private double stMax;
    private double stGap;
    private double stGapMax;
    private double stWait;
    private double stLock;
    private long stAt;

    private DateTime lastTry = DateTime.MinValue;
    private DateTime lastSent = DateTime.MinValue;
    private DateTime lastFull = DateTime.MinValue;
    private readonly HiResWait wait = new HiResWait();
    /// <summary>
    /// Last read switch value per profile 0..3, with -1 meaning unknown.
    /// </summary>
    private readonly int[] overallActual = { -1, -1, -1, -1 };
    private readonly object io = new object();
    private byte[] unscaledProjection = Array.Empty<byte>();

    private static readonly HashSet<string> OverallTags = new HashSet<string> { "brabenor-made84v2", "made68v2" };
    /// <summary>
    /// Static, so the 200 automatic switch-off writes are shared by every link in the process.
    /// </summary>
    private static int overallBudget = 200;

    public SpaceSegments Space { get; set; }

    public bool RawSpace { get; set; }

    /// <summary>
    /// Ceiling division of lamps into 17-lamp packets. The default 136 lamps make (136 + 16) / 17 =
    /// 8 packets, so the link is not multi; 137 or more make 9. Multi links pace themselves and
    /// report a 10 ms frame time.
    /// </summary>
    private bool multi => (made84Chunks?.Length ?? (total + 16) / 17) > 8;

    public Centauri80Link()
        : this("centauri80", Centauri80.Find, Centauri80.Map.Item2, Centauri80.Map.Item3, true, Centauri80.SendLeds, Centauri80.Blend)
    {
    }

    public Centauri80Link(string tag, Func<HidDevice> find, int leds, (int, int)[] extra, bool start, int total = 136, (int, (int, double)[])[] blend = null)
    {
        this.tag = tag;
        this.find = find;
        this.leds = leds;
        this.extra = extra;
        this.start = start;
        this.total = total;
        this.blend = blend ?? Array.Empty<(int, (int, double)[])>();
    }

    public bool Connected => stream != null;

    public int FrameMs => multi ? 10 : 25;

    public bool SelfPaced => multi;

    public bool BeforeRender(WaitHandle wake)
    {
        // Only multi links get a slot. It is at least 15 ms after the previous one, and the rest
        // of the 30 ms can be cut short by the wake handle.
        if (!multi)
            return false;
        if (slotAt != 0)
        {
            double since = Compat.Elapsed(slotAt).TotalMilliseconds;
            if (since < KeyGapMs)
            {
                wait.Ms(KeyGapMs - since);
                since = Compat.Elapsed(slotAt).TotalMilliseconds;
            }
            keyWoke = since < PaceMs && wait.Ms(PaceMs - since, wake);
            if (keyWoke)
                stKeyWake++;
        }
        slotAt = Stopwatch.GetTimestamp();
        // Tells the next Send that pacing already happened, so it waits only 12 ms against the
        // previous frame.
        slotted = true;
        return true;
    }

    private void Log(string s)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{tag}] {s}\n");
        }
        catch
        {
        }
    }

    /// <summary>
    /// CRC-16 with polynomial 0x1021 and initial value 0xFFFF, no final XOR. It covers only the
    /// payload, never the header bytes.
    /// </summary>
    private static ushort Crc(ReadOnlySpan<byte> data)
    {
        int crc = 0xFFFF;
        foreach (byte value in data)
        {
            crc ^= value << 8;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
        }
        return (ushort)crc;
    }

    private static byte[] Pkt(byte cls, byte cmd, byte[] pl)
    {
        // Byte 0 is the HID report ID (0). The class goes at 1, the command at 2 and the payload
        // length at 3. Byte 5 holds the profile/config number and the CRC sits low byte first at
        // 7..8. The payload starts at 9, so it can be at most 56 bytes.
        byte[] packet = new byte[65];
        packet[1] = cls;
        packet[2] = cmd;
        packet[3] = (byte)pl.Length;
        ushort crc = Crc(pl);
        packet[7] = (byte)crc;
        packet[8] = (byte)(crc >> 8);
        Array.Copy(pl, 0, packet, 9, pl.Length);
        return packet;
    }

    private static byte[] Pkt(byte cls, byte cmd, byte[] pl, byte cfg)
    {
        byte[] packet = Pkt(cls, cmd, pl);
        packet[5] = cfg;
        return packet;
    }

    private void Drop()
    {
        // Bumping the generation stops the keeper thread after its current pass. It happens before
        // taking the lock because the keeper may be holding it.
        keepGen++;
        lock (io)
        {
            if (stream != null)
            {
                try
                {
                    // Side lights are cleared and the switch restored while the stream is still
                    // open. Both need to write to it.
                    if (!AmbientControl.Native("lights." + tag + "."))
                        made84Side?.Stop(WritePart);
                }
                catch (Exception e)
                {
                    Log("侧灯停止试亮时清灯失败:" + e.Message);
                }
                made84Side = null;
                try
                {
                    OverallRestore();
                }
                catch (Exception e)
                {
                    Log("写回 Hive 合并控制氛围灯出错:" + e.Message);
                }
            }
            try
            {
                stream?.Dispose();
            }
            catch
            {
            }
            stream = null;
            ambientNative = null;
            started = false;
            handbackUntil = 0;
            if (tag == "brabenor-made84v2" && made84AmbientRequested)
            {
                Made84PreviewEdges = null;
                Made84PreviewFrame = null;
                BrabenorMade84V2.Board.Strips = Array.Empty<HiveZone>();
            }
        }
    }

    private static byte[] OverallPayload(byte[] raw, byte cmd, byte profile = 0)
    {
        if (raw == null || raw.Length < 8)
            return null;
        int at = raw[0] == 0 ? 1 : 0;
        // Replies may arrive with or without the leading report ID. Their header sits one byte
        // earlier than in Pkt, with the profile at +4 and the CRC at +6..7. The reply command has
        // its top bit cleared, so 0x85 is answered as 0x05.
        if (raw.Length < at + 8 || raw[at] != 7 || raw[at + 1] != (cmd & 0x7F) || raw[at + 4] != profile)
            return null;
        int body = at + 8;
        int length = raw[at + 2];
        if (body + length > raw.Length)
            return null;
        byte[] payload = raw.AsSpan(body, length).ToArray();
        ushort crc = Crc(payload);
        if (raw[at + 6] != (byte)crc || raw[at + 7] != (byte)(crc >> 8))
            return null;
        // A switch read must carry exactly one byte that is 0 or 1. Anything else is rejected, and
        // ReadOverall then retries or gives up.
        if (cmd == 0x85 && (length != 1 || payload[0] > 1))
            return null;
        return payload;
    }

    private byte[] AskOverall(byte cmd, byte[] payload, int ms, byte profile = 0)
    {
        try
        {
            stream.Write(Pkt(7, cmd, payload, profile));
            byte[] buffer = new byte[Math.Max(65, stream.Device.GetMaxInputReportLength())];
            Stopwatch clock = Stopwatch.StartNew();
            // Unrelated input reports, such as keepalive echoes, are skipped until a matching
            // reply arrives or the time budget is spent. Each read waits only for the time left,
            // never less than 1 ms.
            while (clock.ElapsedMilliseconds < ms)
            {
                stream.ReadTimeout = Math.Max(1, ms - (int)clock.ElapsedMilliseconds);
                int read = stream.Read(buffer);
                // A zero-length read ends the wait early. IO and timeout errors also just yield
                // null.
                if (read <= 0)
                    return null;
                byte[] reply = OverallPayload(buffer.AsSpan(0, read).ToArray(), cmd, profile);
                if (reply != null)
                    return reply;
            }
        }
        catch (IOException)
        {
        }
        catch (TimeoutException)
        {
        }
        return null;
    }

    private string OverallKey => "lights." + tag + ".hiveOverallWas";

    private int OverallWas
    {
        get
        {
            int value = Settings.Int(OverallKey, 0);
            // Only 1..255 counts as a saved value. Anything else, including a missing key, reads
            // as 0, meaning nothing to restore.
            return value <= 0 || value >= 256 ? 0 : value;
        }
        set
        {
            if (value > 0)
            {
                Settings.Set(OverallKey, value);
                return;
            }
            // Zero or less deletes the key instead of storing 0.
            Settings.Set(OverallKey, null);
        }
    }

    private int? ReadOverall(byte profile = 0)
    {
        // Two tries of 80 ms each. The per-profile cache is set to -1 when both fail, so
        // HiveOverallActual reports unknown.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            byte[] reply = AskOverall(0x85, Array.Empty<byte>(), 80, profile);
            if (reply != null)
            {
                overallActual[profile] = reply[0];
                return reply[0];
            }
        }
        overallActual[profile] = -1;
        return null;
    }

    private int? SetOverall(byte value, byte profile = 0)
    {
        // The write's own reply is not checked. The read-back after 20 ms is the only
        // confirmation, and its value is returned.
        AskOverall(0x86, new[] { value }, 300, profile);
        Delay.Ms(20d);
        return ReadOverall(profile);
    }

    public bool HiveOverallSupported => OverallTags.Contains(tag);

    public int HiveOverallProfile => hiveOverallProfile;

    private string OverallModeKey(int profile)
    {
        return "lights." + tag + ".hiveOverallMode" + (profile == 0 ? "" : "." + profile);
    }

    private string OverallMode(int profile)
    {
        return Settings.String(OverallModeKey(profile)) ?? "auto";
    }

    public string HiveOverallMode => OverallMode(hiveOverallProfile);

    public bool? HiveOverallActual =>
        overallActual[hiveOverallProfile] >= 0 ? overallActual[hiveOverallProfile] == 1 : null;

    public string HiveOverallNote { get; private set; }

    public void SelectHiveOverallProfile(int profile)
    {
        if (profile >= 0 && profile <= 3)
            hiveOverallProfile = profile;
    }

    public void ReadHiveOverall(int profile = 0)
    {
        if (profile < 0 || profile > 3)
            return;
        lock (io)
        {
            if (!HiveOverallSupported)
                return;
            if (!EnsureOpen())
            {
                HiveOverallNote = "请用 USB 连接键盘后读取 Hive 设置。";
                return;
            }
            int? value = ReadOverall((byte)profile);
            overallActual[profile] = value ?? -1;
            HiveOverallNote = value.HasValue ? "已读取所选 Hive 配置的开关。" : "未读到 Hive 开关的有效回应，请关闭原厂驱动后重试。";
        }
    }

    public void SetHiveOverallMode(string mode, int profile = 0)
    {
        if (profile < 0 || profile > 3 || !(mode == "auto" || mode == "on" || mode == "off") || !HiveOverallSupported)
            return;
        lock (io)
        {
            if (mode == "auto")
            {
                Settings.Set(OverallModeKey(profile), mode);
                // Clearing the cached state makes the next WriteFrame re-run OverallFix or
                // OverallRestore for profile 0.
                if (profile == 0)
                    ambientNative = null;
                HiveOverallNote = profile == 0 ? "已恢复 Peldera 播放时的自动调整。" : "此配置保留原厂设置，Peldera 不自动修改。";
                return;
            }
            if (!EnsureOpen())
            {
                HiveOverallNote = "请用 USB 连接键盘后设置 Hive 开关。";
                return;
            }
            // If the current value cannot be read, the chosen mode is not saved either.
            int? was = ReadOverall((byte)profile);
            if (!was.HasValue)
            {
                overallActual[profile] = -1;
                HiveOverallNote = "未读到 Hive 开关的有效回应，未写入设置。";
                return;
            }
            Settings.Set(OverallModeKey(profile), mode);
            // An explicit on/off choice drops any pending automatic restore, so stopping will not
            // undo the user's setting.
            if (profile == 0)
                OverallWas = 0;
            int want = mode == "on" ? 1 : 0;
            int? now = was == want ? ReadOverall((byte)profile) : SetOverall((byte)want, (byte)profile);
            overallActual[profile] = now ?? -1;
            HiveOverallNote = now == want ? "已写入并读回确认所选 Hive 配置的开关。" : "Hive 开关读回未确认，请重新读取检查。";
            if (profile == 0)
                ambientNative = null;
        }
    }

    private void OverallFix()
    {
        // The switch is only touched when the board's own ambient effect is not wanted.
        if (!OverallTags.Contains(tag) || AmbientControl.Native("lights." + tag + "."))
            return;
        int? current = ReadOverall(0);
        if (!current.HasValue)
        {
            Log("Hive 合并控制氛围灯：未收到配置 0 的有效 07 05 回包，已跳过设置写入");
            return;
        }
        overallActual[0] = current.Value;
        string mode = OverallMode(0);
        if (mode == "on" || mode == "off")
        {
            int want = mode == "on" ? 1 : 0;
            if (current != want)
                overallActual[0] = SetOverall((byte)want, 0) ?? -1;
            return;
        }
        // In auto mode only a switch that is on gets turned off. An already-off switch is left
        // alone and nothing is recorded.
        if (current != 1)
            return;
        if (overallBudget <= 0)
        {
            Log("Hive 合并控制氛围灯已达本次运行写入上限");
            return;
        }
        overallBudget--;
        // The old value is saved before the write, so OverallRestore can still act if the off
        // write is never confirmed.
        OverallWas = current.Value;
        if (SetOverall(0, 0) == 0)
        {
            Log("Hive 合并控制氛围灯已关闭，07 05 复读确认；停止时恢复原值");
            return;
        }
        Log("Hive 合并控制氛围灯关闭未确认，已保留原值供停止时核对");
    }

    private void OverallRestore()
    {
        // Acts only on a recorded 1. An unreadable switch keeps the record for a later attempt.
        if (!OverallTags.Contains(tag) || OverallWas != 1)
            return;
        int? current = ReadOverall(0);
        if (!current.HasValue)
        {
            Log("未读到 Hive 合并控制氛围灯的当前值，保留恢复记录");
            return;
        }
        if (current == 1 || SetOverall(1, 0) == 1)
        {
            OverallWas = 0;
            Log("已通过 07 05 确认 Hive 合并控制氛围灯恢复原值 1");
            return;
        }
        Log("Hive 合并控制氛围灯恢复尚未确认，保留恢复记录");
    }

    private void StartKeeper()
    {
        // Each open starts a new keeper tagged with the current generation. An older keeper sees
        // the mismatch and exits.
        int my = ++keepGen;
        new Thread(() =>
        {
            while (keepGen == my)
            {
                // With a 30 ms poll and a 90 ms idle limit, a static picture is resent roughly
                // every 90 to 120 ms.
                Thread.Sleep(30);
                lock (io)
                {
                    // Nothing is sent before the start packets on boards that need them, or before
                    // a first frame exists.
                    if (stream == null || prev == null || (!started && start))
                        continue;
                    HiveStripRender strips = Strips;
                    // Animated strips are re-rendered from basef, the last frame before strips
                    // were applied, at most every 45 ms. This keeps the strips moving while Send
                    // is idle.
                    if (strips != null && strips.Animated && basef != null && Compat.Elapsed(lastWrite).TotalMilliseconds >= 45d)
                    {
                        try
                        {
                            Array.Copy(basef, work, basef.Length);
                            strips.Apply(work, Now.Seconds, 1d);
                            WriteFrame(work);
                            // work is reused on the next pass, so prev gets its own copy.
                            prev = (byte[])work.Clone();
                            stripN++;
                        }
                        catch (Exception e)
                        {
                            Log("灯条补帧失败:" + e.Message);
                        }
                        continue;
                    }
                    if (Compat.Elapsed(lastWrite).TotalMilliseconds < KeepMs)
                        continue;
                    try
                    {
                        WriteFrame(prev);
                        keepN++;
                        if (keepLogs < 3 && keepN % 100 == 1)
                        {
                            keepLogs++;
                            Log($"静态画面保活:离上次发超过 {KeepMs}ms,整帧补发上一帧(第 {keepN} 次)");
                        }
                    }
                    catch (Exception e)
                    {
                        Log("保活补发失败:" + e.Message);
                    }
                }
            }
        }) { IsBackground = true, Name = tag + "-keepalive" }.Start();
    }

    private void WritePart(int startId, int count, byte[] colors, int offset)
    {
        // A chunk must lie inside both the lamp range and the color buffer. 17 lamps give 5 + 51 =
        // 56 payload bytes, the most one 65-byte packet holds.
        if (startId < 0 || count < 1 || count > 17 || startId + count > total || offset < 0 || offset + count * 3 > colors.Length)
            throw new IOException("Invalid Hive frame chunk");
        byte[] payload = new byte[5 + count * 3];
        // The high byte of the start ID goes into both byte 0 and byte 4, the low byte into byte
        // 3, and byte 2 stays zero.
        payload[0] = payload[4] = (byte)(startId >> 8);
        payload[1] = (byte)count;
        payload[3] = (byte)startId;
        Array.Copy(colors, offset, payload, 5, count * 3);
        stream.Write(Pkt(0x0F, 0x86, payload));
        // Only non-multi links put a short gap between packets. Multi links send back to back and
        // rely on frame pacing instead.
        if (!multi)
            Delay.Ms(0.5);
    }

    private bool HandbackPending()
    {
        long now = Environment.TickCount64;
        // This applies only to this board, while running with the board's ambient handed back.
        // Sending stops for 500 ms and the start packets are resent afterwards. During the pause
        // both Send and the keeper send nothing.
        if (tag == "brabenor-viva63" && start && started && ambientNative == false && Strips != null && AmbientControl.Native("lights." + tag + "."))
        {
            started = false;
            ambientNative = null;
            handbackUntil = now + HandbackMs;
            Log($"灯箱交还原厂:停发 {HandbackMs}ms 让键盘退回板载灯效,再重发开始包,之后只发键灯");
        }
        return now < handbackUntil;
    }

    private int WriteFrame(byte[] col)
    {
        bool native = Strips != null && AmbientControl.Native("lights." + tag + ".");
        if (ambientNative != native)
        {
            // A change of ambient ownership either restores the merged switch or turns it off.
            // This board waits for a confirmed lamp layout first.
            if (native)
                OverallRestore();
            else if (tag != "brabenor-made84v2" || actualLayoutReady)
                OverallFix();
            ambientNative = native;
        }
        int packets = 0;
        if (native)
        {
            // With the board's own ambient effect active, blend targets and strip lamps are left
            // out of every packet so they are not overwritten.
            HashSet<int> skip = blend.Select(b => b.Item1).Concat(Strips.Zones.SelectMany(z => z.Leds)).ToHashSet();
            IEnumerable<(int, int)> spans = made84Chunks?.Select(c => (c.Start, c.Count)) ?? new[] { (0, total) };
            foreach (var (first, count) in spans)
            {
                foreach (var (at, n) in AmbientControl.Ranges(first, count, skip, 17))
                {
                    WritePart(at, n, col, at * 3);
                    packets++;
                }
            }
            if (Made84PreviewEdges != null)
                Made84PreviewFrame = (byte[])col.Clone();
            lastWrite = Stopwatch.GetTimestamp();
            return packets;
        }
        if (made84Chunks != null)
        {
            foreach (HiveLampLayout.Chunk chunk in made84Chunks)
            {
                WritePart(chunk.Start, chunk.Count, col, chunk.Start * 3);
                packets++;
            }
            if (made84Side != null)
                packets += made84Side.Send(col, Environment.TickCount64, WritePart);
        }
        else
        {
            for (int p = 0; p < total; p += 17)
            {
                WritePart(p, Math.Min(17, total - p), col, p * 3);
                packets++;
            }
        }
        // work is overwritten by the keeper, so the preview gets a copy. Other frames are fresh
        // arrays per Send and are shared as they are.
        if (Made84PreviewEdges != null)
            Made84PreviewFrame = col == work ? (byte[])col.Clone() : col;
        lastWrite = Stopwatch.GetTimestamp();
        return packets;
    }

    private string ReadReply()
    {
        try
        {
            byte[] buffer = new byte[Math.Max(65, stream.Device.GetMaxInputReportLength())];
            stream.ReadTimeout = 30;
            int read = stream.Read(buffer);
            return read > 0 ? string.Join(" ", buffer.Take(Math.Min(read, 16)).Select(x => x.ToString("X2"))) : "(空)";
        }
        catch (TimeoutException)
        {
            return "(30ms 没回包)";
        }
        catch (Exception e)
        {
            return "(读回包出错:" + e.Message + ")";
        }
    }

    private void Probe()
    {
        StringBuilder text = new StringBuilder("灯表只读探测(11-23):");
        text.Append($"0F 81 回 {ProbeReply(0x0F, 0x81, Array.Empty<byte>())};0F 84 回 {ProbeReply(0x0F, 0x84, Array.Empty<byte>())};07 85 回 {ProbeReply(7, 0x85, Array.Empty<byte>())}");
        foreach (int id in new[] { 0, 1, 85, 86, 87, 150, 274, 275, 306, 322, 323 })
            text.Append($";0F 82 [{id}] 回 {ProbeReply(0x0F, 0x82, new[] { (byte)id, (byte)(id >> 8) })}");
        text.Append($";01 93(配置信息)回 {ProbeReply(1, 0x93, Array.Empty<byte>())}");
        for (byte profile = 1; profile <= 3; profile++)
            text.Append($";07 85 配置号 {profile} 回 {ProbeReply(7, 0x85, Array.Empty<byte>(), profile)}");
        Log(text.ToString());
    }

    public static byte[] Compose(byte[] rgb, int leds, int total, (int, int)[] extra, (int, (int, double)[])[] blend)
    {
        byte[] col = new byte[total * 3];
        ComposeInto(rgb, leds, total, extra, blend, col);
        return col;
    }

    private static void ComposeInto(byte[] rgb, int leds, int total, (int, int)[] extra, (int, (int, double)[])[] blend, byte[] col)
    {
        // Lamps with no source stay black.
        Array.Clear(col, 0, col.Length);
        Array.Copy(rgb, col, Math.Min(Math.Min(leds, total) * 3, rgb.Length));
        foreach (var (target, source) in extra)
        {
            // An extra lamp copies its source only while it is still black, so a key color at the
            // same slot takes precedence.
            if (target < total && (source + 1) * 3 <= rgb.Length && col[target * 3] == 0 && col[target * 3 + 1] == 0 && col[target * 3 + 2] == 0)
                Array.Copy(rgb, source * 3, col, target * 3, 3);
        }
        foreach (var (target, sources) in blend)
        {
            if (target >= total)
                continue;
            // Blend targets that are key lamps already lit are kept. Targets beyond the keys are
            // always overwritten, including values set by extra.
            if (target < leds && (col[target * 3] | col[target * 3 + 1] | col[target * 3 + 2]) != 0)
                continue;
            int best = -1;
            int bestMax = -1;
            int bestChroma = -1;
            // Weights only exclude sources with weight 0 or less. The brightest source wins by its
            // largest channel, and ties go to the higher chroma. For example, (10,200,10) beats
            // (200,200,200), because both peak at 200 but the chromas are 190 and 0.
            foreach (var (source, weight) in sources)
            {
                if (source < 0 || source >= Math.Min(leds, total) || weight <= 0d)
                    continue;
                int r = col[source * 3];
                int g = col[source * 3 + 1];
                int b = col[source * 3 + 2];
                int max = Math.Max(r, Math.Max(g, b));
                int chroma = max - Math.Min(r, Math.Min(g, b));
                if (max > bestMax || (max == bestMax && chroma > bestChroma))
                {
                    best = source;
                    bestMax = max;
                    bestChroma = chroma;
                }
            }
            if (best >= 0)
                Array.Copy(col, best * 3, col, target * 3, 3);
        }
    }

    private void ProjectFollow(byte[] raw, double gain)
    {
        // The buffer is reused across frames and reallocated only when the lamp count changes
        // after a layout load.
        if (unscaledProjection.Length != total * 3)
            unscaledProjection = new byte[total * 3];
        // Without a requested ambient, this board uses no extra mapping.
        ComposeInto(raw, leds, total, RawSpace || (tag == "brabenor-made84v2" && !made84AmbientRequested) ? Array.Empty<(int, int)>() : extra, blend, unscaledProjection);
        if (RawSpace)
            Array.Copy(raw, unscaledProjection, Math.Min(raw.Length, unscaledProjection.Length));
        else
            Space?.Fill(unscaledProjection, raw, null);
        projectionGain = gain;
    }

    private byte[] ComposeFrame(byte[] rgb)
    {
        byte[] frame = Compose(rgb, leds, total, RawSpace || (tag == "brabenor-made84v2" && !made84AmbientRequested) ? Array.Empty<(int, int)>() : extra, blend);
        if (RawSpace)
            Array.Copy(rgb, frame, Math.Min(rgb.Length, frame.Length));
        else
            Space?.Fill(frame, rgb, null);
        return frame;
    }

    private byte[] QueryLampTable(byte cmd, byte[] payload, long began)
    {
        return HiveLampReadRecovery.Read(
            cmd,
            payload,
            () => Compat.Elapsed(began).TotalMilliseconds,
            (c, data) => stream.Write(Pkt(0x0F, c, data)),
            waitMs =>
            {
                byte[] buffer = new byte[Math.Max(65, stream.Device.GetMaxInputReportLength())];
                stream.ReadTimeout = waitMs;
                int read = stream.Read(buffer);
                return read <= 0 ? Array.Empty<byte>() : buffer.Take(read).ToArray();
            },
            message => Log(message));
    }

    private static HiveZone[] ActualZones(HiveLampLayout.Plan plan, int[] knownKeys)
    {
        // A segment counts as left when its mean X is below the mean X of the known keys. No known
        // keys makes Average throw, which the layout loader catches.
        double midX = knownKeys.Select(id => plan.Lamps[id].X).Average();
        return plan.Zones.Select(z =>
        {
            Dictionary<int, double> local = new Dictionary<int, double>();
            Dictionary<int, double> loop = new Dictionary<int, double>();
            foreach (HiveLampLayout.Segment segment in z.Segments)
            {
                bool left = segment.Ids.Average(id => plan.Lamps[id].X) < midX;
                for (int i = 0; i < segment.Ids.Length; i++)
                {
                    double pos = segment.Positions[i];
                    // Side positions put the left strip in 0..0.5 reversed and the right in
                    // 0.5..1. Other zones keep their own position.
                    local[segment.Ids[i]] = z.Id == "side" ? (left ? 0.5 * (1d - pos) : 0.5 + 0.5 * pos) : pos;
                    // The loop runs from the left strip end at 0 to its start at 0.2, along the
                    // rear from 0.2 to 0.8, then the right strip from 0.8 to 1. A rear lamp at 0.5
                    // lands at 0.5.
                    loop[segment.Ids[i]] = z.Id == "rear" ? 0.2 + 0.6 * pos : z.Id == "side" ? (left ? 0.2 * (1d - pos) : 0.8 + 0.2 * pos) : pos;
                }
            }
            return new HiveZone
            {
                Id = z.Id,
                Name = z.Id == "rear" ? "灯箱（后）" : z.Id == "side" ? "两侧灯带" : "灯箱与侧灯（联动）",
                Leds = z.Ids,
                LocalPos = z.Ids.Select(id => local[id]).ToArray(),
                LoopPos = z.Ids.Select(id => loop[id]).ToArray(),
                Segs = z.Segments.Select(s => s.Ids).ToArray(),
            };
        }).ToArray();
    }

    public bool CanTestMade84Side => made84Side != null;

    public bool Made84SideFollow => made84Side?.Follow ?? false;

    public void TestMade84Side()
    {
        lock (io)
        {
            made84Side?.StartTest(Environment.TickCount64);
        }
    }

    public void FollowMade84Side(bool enabled)
    {
        lock (io)
        {
            if (made84Side == null)
                return;
            made84Side.Follow = enabled;
            Settings.Set("lights.brabenor-made84v2.ultraSideFollow", enabled);
        }
    }

    private void LoadMade84Layout(Func<byte, byte[], byte[]> query, bool exactU2 = false)
    {
        if (tag != "brabenor-made84v2")
            return;
        // Everything falls back to key-only first, so any failure below leaves a working key
        // layout.
        total = leds;
        blend = Array.Empty<(int, (int, double)[])>();
        actualLayoutReady = false;
        made84Chunks = null;
        made84Side = null;
        // Strips is nulled right after, so this flag remembers that ambient was wanted across
        // reloads.
        made84AmbientRequested |= Strips != null;
        Strips = null;
        Made84PreviewEdges = null;
        Made84PreviewFrame = null;
        if (!made84AmbientRequested)
            return;
        HiveStrip.SetMade84RearOnly(false);
        BrabenorMade84V2.Board.Strips = Array.Empty<HiveZone>();
        int expected = 0;
        int returned = 0;
        string stage = "reading";
        try
        {
            int[] known = BrabenorMade84V2.Map.Item1.Select(k => k.Slot).Concat(extra.Select(e => e.Item1)).Distinct().OrderBy(i => i).ToArray();
            HiveLampLayout.Plan plan = HiveLampLayout.Read((cmd, data) =>
            {
                byte[] reply = query(cmd, data);
                if (cmd == 0x81)
                {
                    byte[] body = HiveLampLayout.Payload(reply, cmd, 28);
                    // The lamp count is little-endian in the first two payload bytes of the 0x81
                    // reply.
                    expected = body[0] | body[1] << 8;
                }
                else if (cmd == 0x82)
                {
                    returned++;
                }
                return reply;
            }, known);
            stage = "geometry";
            if (plan.Blends.Length == 0)
                throw new InvalidDataException("真实灯表没有已确认的氛围灯");
            stage = "zones";
            HiveZone[] zones = ActualZones(plan, known);
            if (plan.Chunks.Length == 0)
                throw new InvalidDataException("真实可写灯表没有可发送分段");
            (int, (int, double)[])[] blends = plan.Blends.Select(b => (b.Id, b.Sources.Select(s => (s.Key, s.Value)).ToArray())).ToArray();
            bool rearPanel = exactU2 && HiveLampLayout.IsMade84U2RearPanel(plan, known);
            if (rearPanel)
            {
                made84Side = Made84SideLights.Create(plan, known, Settings.Bool("lights.brabenor-made84v2.ultraSideFollow", false));
                zones.Single(z => z.Id == "ambient").Name = "灯箱（后）";
            }
            HiveStrip.SetMade84RearOnly(rearPanel);
            HiveStripRender render = new HiveStripRender(zones, "lights." + tag + ".") { KeyLeds = leds };
            // The new layout is assigned only after every check above has passed.
            total = plan.Count;
            blend = blends;
            Strips = render;
            made84Chunks = plan.Chunks;
            actualLayoutReady = true;
            BrabenorMade84V2.Board.Strips = zones;
            if (rearPanel)
            {
                Made84PreviewEdges = new[]
                {
                    Array.Empty<int>(),
                    plan.Blends.OrderBy(b => plan.Lamps[b.Id].X).ThenBy(b => plan.Lamps[b.Id].Z).Select(b => b.Id).ToArray(),
                    Array.Empty<int>(),
                };
            }
            else if (plan.Separated)
            {
                Made84PreviewEdges = Centauri80.BuildPreviewEdges(zones);
            }
            if (rearPanel)
            {
                Log("灯带待定位（灯号:坐标μm/RGB级数/标志） " + string.Join(" ", plan.IgnoredIds.Select(id =>
                {
                    HiveLampLayout.Lamp lamp = plan.Lamps[id];
                    return $"{id}:{lamp.X},{lamp.Y},{lamp.Z}/{lamp.R},{lamp.G},{lamp.B}/{lamp.Flags:X2}";
                })));
            }
            string ignored = string.Join(",", plan.IgnoredIds.Take(12).Select(id => $"{id}:0x{plan.Lamps[id].Purpose:X}"));
            string split = plan.Separated
                ? $"灯箱{zones.Single(z => z.Id == "rear").Leds.Length}颗、两侧{zones.Single(z => z.Id == "side").Leds.Length}颗"
                : $"已确认氛围灯{zones.Single(z => z.Id == "ambient").Leds.Length}颗统一联动，不猜灯箱/侧灯边界";
            if (rearPanel)
                split = "已确认后灯箱252颗，侧灯编号待实测";
            Log($"真实灯表已完整确认:{plan.Count} 颗元数据、仅推{plan.WritableIds.Length}颗已知可写灯、每帧{plan.Chunks.Length}包；{split}；忽略未知用途{plan.IgnoredIds.Length}颗（{ignored}{(plan.IgnoredIds.Length > 12 ? ",…" : "")}），不向这些灯发送黑色；保留分区开关");
        }
        catch (Exception e)
        {
            // A count of 86..512 that came back in full means all lamps were read and only
            // validation failed. Otherwise the read itself is reported as incomplete.
            string why = stage == "geometry" ? "灯表完整，但灯箱/侧灯几何分区不明确"
                : stage == "zones" ? "灯表完整，但区域生成未通过"
                : expected >= 86 && expected <= 512 && returned == expected ? "灯表已全部返回，但用途/坐标校验未通过"
                : "灯表读取未完成";
            Log($"MADE84 {why}（{returned}/{expected}）：本次保留按键灯，不使用旧323颗推测灯条；{e.Message}");
        }
    }

    private bool EnsureOpen()
    {
        if (stream != null)
            return true;
        // An open is tried at most once a second, and the failure is logged once until an open
        // succeeds.
        if ((DateTime.UtcNow - lastTry).TotalSeconds < 1d)
            return false;
        lastTry = DateTime.UtcNow;
        try
        {
            stream = find()?.Open();
        }
        catch
        {
            stream = null;
        }
        if (stream == null)
        {
            if (!logged)
            {
                logged = true;
                Log("找不到 / 打不开灯光接口(要用有线连接)");
            }
            return false;
        }
        stream.WriteTimeout = 200;
        // A fresh connection must not resend or compare against a frame from an earlier stream.
        prev = null;
        logged = false;
        started = false;
        frameAt = 0;
        sentFrames = 0;
        stLines = 0;
        StatReset();
        string product = "";
        try
        {
            product = stream.Device.GetProductName();
        }
        catch
        {
        }
        if (tag == "brabenor-made84v2")
        {
            long began = Stopwatch.GetTimestamp();
            // The layout is read before the keeper starts, so keeper writes cannot mix with the
            // table replies.
            LoadMade84Layout(
                (cmd, data) => QueryLampTable(cmd, data, began),
                stream.Device.VendorID == 0x3854 && stream.Device.ProductID == 0x0411 && string.Equals(product?.Trim(), "MADE84U2 FW", StringComparison.OrdinalIgnoreCase));
        }
        // Layout loading can change total, so the packet count logged below is taken after it.
        StartKeeper();
        string pacing = multi
            ? $",一帧 {made84Chunks?.Length ?? (total + 16) / 17} 包,包间不等、只发变化的包、{PaceMs:0}ms 一帧(高精度计时器{(wait.HighRes ? "" : "不可用,改忙等")})"
            : "";
        Log($"灯光接口已连上(PID {stream.Device.ProductID:X4} 产品名 \"{product}\"){(start ? ",第一帧前发开始包 0F 85 01、0F 83 07" : "")},静态画面 {KeepMs}ms 保活{pacing}");
        return true;
    }

    public bool Send(byte[] rgb)
    {
        long called = Stopwatch.GetTimestamp();
        bool wasSlotted = slotted;
        slotted = false;
        // Without a slot, Send paces its own calls at 30 ms.
        if (multi && !wasSlotted)
        {
            if (callAt != 0)
            {
                double since = Compat.Elapsed(callAt).TotalMilliseconds;
                if (since < PaceMs)
                    wait.Ms(PaceMs - since);
            }
            callAt = Stopwatch.GetTimestamp();
        }
        if (!EnsureOpen())
            return false;
        try
        {
            byte[] frame = ComposeFrame(rgb);
            HiveStripRender strips = Strips;
            if (strips != null)
            {
                lock (io)
                {
                    string prefix = "lights." + tag + ".";
                    followProject ??= ProjectFollow;
                    bool follow = StripSource.Use(prefix, rgb, followProject);
                    strips.SetFollow(follow ? unscaledProjection : Array.Empty<byte>(), projectionGain);
                    // basef keeps the frame before strips are drawn, for the keeper's re-render.
                    if (basef == null || basef.Length != frame.Length)
                    {
                        basef = new byte[frame.Length];
                        work = new byte[frame.Length];
                    }
                    Array.Copy(frame, basef, frame.Length);
                    strips.Apply(frame, Now.Seconds, 1d);
                }
            }
            // An unchanged frame is skipped while the keeper is still within its resend interval.
            if (prev != null && frame.AsSpan().SequenceEqual(prev) && (DateTime.UtcNow - lastSent).TotalMilliseconds < KeepMs)
                return true;
            if (multi && frameAt != 0)
            {
                double since = Compat.Elapsed(frameAt).TotalMilliseconds;
                double pace = wasSlotted ? 12d : PaceMs;
                if (since < pace)
                    wait.Ms(pace - since);
            }
            long now = Stopwatch.GetTimestamp();
            double gap = frameAt == 0 ? 0d : (now - frameAt) * 1000d / Stopwatch.Frequency;
            frameAt = now;
            double idle = lastWrite != 0 ? Compat.Elapsed(lastWrite).TotalMilliseconds : 0d;
            if (idle > 150d && gapLogs < 10)
            {
                gapLogs++;
                Log($"两帧间隔 {idle:0} ms(超过 150 ms,键盘可能退回自带灯效闪一下)");
            }
            long lockAt = Stopwatch.GetTimestamp();
            int packets;
            lock (io)
            {
                stLock = Math.Max(stLock, Compat.Elapsed(lockAt).TotalMilliseconds);
                if (stream == null)
                    return false;
                if (HandbackPending())
                    return true;
                // The start packets go before the first frame of each connection or after a
                // handback. Each reply gets a 30 ms read only for logging.
                if (start && !started)
                {
                    stream.Write(Pkt(0x0F, 0x85, new byte[] { 1 }));
                    string startReply = ReadReply();
                    Delay.Ms(2d);
                    stream.Write(Pkt(0x0F, 0x83, new byte[] { 7 }));
                    string modeReply = ReadReply();
                    Delay.Ms(2d);
                    started = true;
                    prev = null;
                    Log($"已发开始包(0F 85 01 回 {startReply};0F 83 07 回 {modeReply})");
                    // Static, so the read-only probe runs once per process.
                    if (tag == "brabenor-made84v2" && !probed)
                    {
                        probed = true;
                        Probe();
                    }
                }
                packets = WriteFrame(frame);
                prev = frame;
                lastSent = DateTime.UtcNow;
                lastFull = lastSent;
                sentFrames++;
            }
            Stat(Compat.Elapsed(now).TotalMilliseconds, gap, (now - called) * 1000d / Stopwatch.Frequency, packets);
            return true;
        }
        catch (Exception e)
        {
            // The hint is added only to the first three failures that happen within the first five
            // frames.
            string hint = sentFrames < 5 && ++sendFails <= 3
                ? "。提示:先关掉蜜氪 Hive 网页驱动(浏览器里的 hive.brabenor.com 标签页)和 BrabeNor 客户端,它们会占着 / 抢灯光接口"
                : "";
            Log("发送失败:" + e.Message + hint);
            Drop();
            return false;
        }
    }

    private void StatReset()
    {
        stN = stPk = stKeyWake = 0;
        stSum = stMax = stGap = stGapMax = stWait = stLock = 0d;
        // This is the baseline for counting keepalive and strip resends within the window.
        stKeep0 = keepN + stripN;
        stAt = Stopwatch.GetTimestamp();
    }

    private void Stat(double ms, double gap, double waited, int packets)
    {
        // Each connection logs at most 33 windows, and counting stops once the limit is reached.
        if (stLines >= 33)
            return;
        stN++;
        stSum += ms;
        stMax = Math.Max(stMax, ms);
        stGap += gap;
        stGapMax = Math.Max(stGapMax, gap);
        stWait += waited;
        stPk += packets;
        double secs = Compat.Elapsed(stAt).TotalSeconds;
        if (secs < 10d)
            return;
        bool rough = stN / secs < 25d || stGapMax > 80d;
        // The first three 10-second windows are always logged. Later windows are logged only when
        // rough (under 25 fps or a gap over 80 ms) yet still above 5 fps.
        if (stLines < 3 || (rough && stN / secs > 5d))
        {
            Log($"10 秒统计{(stLines >= 3 ? "(不顺)" : "")}:发了 {stN} 帧({stN / secs:0.0} 帧/秒),每帧发送平均 {stSum / stN:0.0}ms、最长 {stMax:0.0}ms;帧间隔平均 {stGap / stN:0.0}ms、最长 {stGapMax:0.0}ms;"
                + $"卡节奏平均等 {stWait / stN:0.0}ms;平均每帧 {(double)stPk / stN:0.0} 包;保活 / 灯条补帧 {keepN + stripN - stKeep0} 次;等锁最长 {stLock:0.0}ms;按键提前发 {stKeyWake} 次"
                + GameEco.Tail);
            stLines++;
        }
        StatReset();
    }

    public void Release()
    {
        if (stream != null)
            Log("停止发送");
        Drop();
    }

    private string ProbeReply(byte cls, byte cmd, byte[] pl, byte cfg = 0)
    {
        try
        {
            stream.Write(Pkt(cls, cmd, pl, cfg));
            byte[] buffer = new byte[Math.Max(65, stream.Device.GetMaxInputReportLength())];
            stream.ReadTimeout = 30;
            int read = stream.Read(buffer);
            if (read <= 0)
                return "(空)";
            int length = read;
            // Trailing zeros are trimmed, but at least 9 bytes are kept, covering the header and
            // CRC.
            while (length > 1 && buffer[length - 1] == 0)
                length--;
            return string.Join(" ", buffer.Take(Math.Max(length, 9)).Select(x => x.ToString("X2")));
        }
        catch (TimeoutException)
        {
            return "(30ms 没回包)";
        }
        catch (Exception e)
        {
            return "(出错:" + e.Message + ")";
        }
    }
}
