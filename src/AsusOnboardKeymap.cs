/*
 * Defines the JSON backup format for one onboard profile and the HID link that reads and writes
 * it. A backup holds the device info plus, for each layer, parallel arrays of slot, source, target
 * and trigger. AsusOnboardLink opens the device. Req drains stale input, writes a 65-byte report
 * with a zero first byte, and waits for a reply echoing the command's first two bytes, trying up
 * to three times. The write commands send once and wait without failing if no echo comes. Every
 * packet must pass AsusOnboard.Allowed before it is sent.
 */
using System.Text.Json.Serialization;
using HidSharp;
namespace DeviceBattery;

/// 华硕板载改键的备份文件:原厂 dump、改动前备份、登录时恢复的记录都是这一个格式。
internal sealed class AsusOnboardBackup
{
    [JsonPropertyName("format")] public string Format { get; set; } = "peldera-asus-onboard";
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("kind")] public string? Kind { get; set; }
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("pid")] public int Pid { get; set; }
    [JsonPropertyName("created")] public DateTime Created { get; set; }
    /// 设备信息命令的完整回包:板载配置个数、当前配置序号……
    [JsonPropertyName("info")] public byte[]? Info { get; set; }
    /// 当前板载配置序号(0 开始)。改键只改这一个配置,切配置会写 flash,Peldera 不切。
    [JsonPropertyName("profile")] public int Profile { get; set; }
    [JsonPropertyName("profiles")] public int Profiles { get; set; }
    [JsonPropertyName("layers")] public AsusLayerDump[]? Layers { get; set; }

    /// <summary>
    /// All four arrays of every layer must exist and have the same length, because ToMK and the
    /// restore loops index them in step.
    /// </summary>
    public bool Valid => Format == "peldera-asus-onboard" && Kind != null && Model != null
        && Info != null && Layers != null
        && Layers.All(l => l?.Slots != null && l.Sources != null && l.Targets != null && l.Triggers != null
                           && l.Slots.Length == l.Sources.Length && l.Sources.Length == l.Targets.Length
                           && l.Targets.Length == l.Triggers.Length);

    /// 两份备份是不是同一内容(留痕和时间不算)。
    public bool SameData(AsusOnboardBackup o) => Model == o.Model && Pid == o.Pid && Profile == o.Profile
        && Layers.Length == o.Layers.Length && Layers.Zip(o.Layers).All(x => x.First.Same(x.Second));
}

internal sealed class AsusLayerDump
{
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("slots")] public int[]? Slots { get; set; }
    [JsonPropertyName("sources")] public int[]? Sources { get; set; }
    [JsonPropertyName("targets")] public int[]? Targets { get; set; }
    [JsonPropertyName("triggers")] public int[]? Triggers { get; set; }

    /// <summary>
    /// Compares the name and all four arrays element by element in order, so two reads match only
    /// if they list slots in the same order.
    /// </summary>
    public bool Same(AsusLayerDump? o) => o != null && Name == o.Name
        && Slots.SequenceEqual(o.Slots)
        && Sources.SequenceEqual(o.Sources)
        && Targets.SequenceEqual(o.Targets)
        && Triggers.SequenceEqual(o.Triggers);
}

/// 和键盘的底层通信:打开 HID、发 65 字节、等回包。50 ms 读超时。只发白名单里的命令。
internal sealed class AsusOnboardLink : IDisposable
{
    private readonly AsusOnboard.Model m;
    /// <summary>
    /// s is null before Open and after Dispose; Req checks for that before sending.
    /// </summary>
    private HidStream? s;
    /// <summary>
    /// Sized in Open to at least 65 bytes, or to the device's input report length if that is
    /// larger.
    /// </summary>
    private byte[]? rbuf;
    public Action<string> Log = _ => { };

    public AsusOnboardLink(AsusOnboard.Model m) => this.m = m;

    public static HidDevice? Find(AsusOnboard.Model m)
    {
        try
        {
            // Any exception during the search becomes null, which Open reports as no device.
            return OnboardHid.Find(0x0B05, m.Pid, 0xFF000001u, null, d => d.GetMaxOutputReportLength() >= 65);
        }
        catch { return null; }
    }

    public void Open()
    {
        var dev = Find(m) ?? throw OnboardException.NoDevice(m.Title + "(只支持插线)");
        try { s = dev.Open(); } catch { throw OnboardException.OpenFailed(); }
        // Reads time out after 50 ms so Wait can poll against its own deadline; writes get 500 ms.
        s.ReadTimeout = 50;
        s.WriteTimeout = 500;
        rbuf = new byte[Math.Max(65, dev.GetMaxInputReportLength())];
        Log("[改键] 打开 " + m.Title);
    }

    public void Dispose()
    {
        try { s?.Dispose(); } catch { }
        s = null;
    }

    private void Write(byte[] p)
    {
        if (!AsusOnboard.Allowed(p)) throw OnboardException.Refused("命令不在白名单");
        var r = new byte[65];
        // Byte 0 stays zero, and the packet's first 64 bytes follow it.
        Array.Copy(p, 0, r, 1, 64);
        try { s!.Write(r); }
        catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
    }

    /// 把上一条命令还没读走的回包读掉。
    private void Drain()
    {
        try
        {
            // Reads with a 1 ms timeout until a read returns nothing or throws, then restores the
            // 50 ms timeout.
            s!.ReadTimeout = 1;
            while (s.Read(rbuf!) > 0) { }
        }
        catch { }
        finally { s!.ReadTimeout = 50; }
    }

    /// 等和请求对得上的回包;其他回包丢掉。
    private byte[]? Wait(byte c, byte sub, int ms)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (DateTime.UtcNow < end)
        {
            int n;
            try { n = s!.Read(rbuf!); }
            catch (TimeoutException) { continue; }
            catch (Exception e) { throw OnboardException.SendFailed(e.Message); }
            // Replies shorter than 9 bytes are ignored. The first byte read is dropped, so p[0]
            // and p[1] are compared with the command bytes.
            if (n < 9) continue;
            var p = rbuf!.AsSpan(1, n - 1).ToArray();
            if (p[0] == c && p[1] == sub) return p;
        }
        return null;
    }

    private byte[] Req(byte[] p, string what)
    {
        if (s == null) throw OnboardException.NoDevice(m.Title);
        if (p == null || !AsusOnboard.Allowed(p)) throw OnboardException.Refused($"{what}:命令不在白名单");
        // Up to three attempts are made, each waiting 500 ms; after a match there is a 5 ms pause
        // before returning.
        for (int i = 0; i < 3; i++)
        {
            Drain();
            Write(p);
            var r = Wait(p[0], p[1], 500);
            if (r != null) { Thread.Sleep(5); return r; }
        }
        throw OnboardException.Timeout(what);
    }

    /// <summary>
    /// Two bytes, low byte first; for example 0x9F05 gives 0x05, 0x9F. Bits above 16 are dropped.
    /// </summary>
    private static byte[] LoHi(int v) => [(byte)(v & 255), (byte)((v >> 8) & 255)];

    /// 12 00:设备信息,含板载配置个数、当前配置序号。
    public byte[] Info()
    {
        var r = Req(AsusOnboard.Packet(18, 0, 0, null), "读设备信息");
        if (r.Length < 14) throw OnboardException.Timeout("设备信息回包太短");
        return r;
    }

    /// 25 0D:当前板载配置里,源号 src 现在是什么键。
    public int ReadTarget(int src)
    {
        var r = Req(AsusOnboard.Packet(37, 13, 0, LoHi(src)), $"读键 0x{src:X4}");
        // The target is little-endian in reply bytes 4 and 5; for example 0x1E, 0x00 gives 30.
        return r[4] | (r[5] << 8);
    }

    /// 25 <触发类型命令>:当前板载配置里,源号 src 的按键类型。型号没有这条命令时返回 -1。
    public int ReadTrigger(int src)
    {
        if (m.Trigger is not byte sub) return -1;
        var r = Req(AsusOnboard.Packet(37, sub, 0, LoHi(src)), $"读触发类型 0x{src:X4}");
        // Unlike ReadTarget, the value is taken from reply bytes 2 and 3.
        return r[2] | (r[3] << 8);
    }

    /// 27 00:软件控灯标志,非 0 表示键盘停在软件控灯模式。
    public int SwMode()
    {
        var r = Req(AsusOnboard.Packet(39, 0, 0, null), "读软件控灯标志");
        return r[4];
    }

    /// 发 74 00 退出软件控灯模式。
    public void SwOff()
    {
        var p = AsusOnboard.Packet(0x74, 0, 0, new byte[1]) ?? throw OnboardException.Refused("74 00 组包失败");
        Log("[改键] 键盘还在软件控灯模式,发 74 00 退出");
        Drain();
        Write(p);
        // The reply is awaited but not checked; PrepareWrite reads SwMode again to decide whether
        // to go on.
        Wait(0x74, 0, 300);
        Thread.Sleep(200);
    }

    /// 51 20:把源号 src 改成目标键 tgt。
    public void WriteKey(int src, int tgt)
    {
        var p = AsusOnboard.Packet(0x51, 0x20, src, LoHi(tgt))
                ?? throw OnboardException.Refused($"写 0x{src:X4} → {tgt} 不在白名单");
        Log($"[改键] 51 20 源 0x{src:X4} → 目标 {tgt}");
        Drain();
        Write(p);
        // The Wait result is ignored, so a missing reply does not fail the write; Save and
        // RestoreFrom catch problems by reading the key back.
        Wait(0x51, 0x20, 300);
        Thread.Sleep(5);
    }

    /// 50 55:把当前板载配置保存到 flash。
    /// 持久化的是键盘当前的配置,所以一定先确认当前配置 = 要改的那个。
    public void SaveProfile()
    {
        var p = AsusOnboard.Packet(0x50, 0x55, 0, null) ?? throw OnboardException.Refused("50 55 组包失败");
        Log("[改键] 50 55 存当前板载配置");
        Drain();
        Write(p);
        // Waits up to 1.5 s for the echo, then pauses 300 ms before anything else is sent.
        Wait(0x50, 0x55, 1500);
        Thread.Sleep(300);
    }
}
