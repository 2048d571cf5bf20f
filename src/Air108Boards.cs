namespace DeviceBattery;

using HidSharp;

/// <summary>Air108：FFFF/02 私有报文，checksum = 0xFF - (字节和 &amp; 0xFF)。</summary>
internal static class Air108
{
    public const int Vid = 0x38A9, Pid = 0x0017;
    /// <summary>
    /// The second VID/PID pair is searched as well, and both must pass Fit.
    /// </summary>
    public const int MacVid = 0x05AC, MacPid = 0x024F;
    public const int Did = 0x1010;                        // Air108 B 版型号号

    /// <summary>
    /// Every probe across these boards takes this lock, so only one feature-report exchange runs at
    /// a time.
    /// </summary>
    public static readonly object Io = new();
    /// <summary>
    /// Results are cached per device path. A found ID is kept for good, while a failed probe is
    /// retried only after 10 s.
    /// </summary>
    private static readonly Dictionary<string, (int? Did, DateTime T)> seen = new();
    private static readonly HashSet<string> logged = new();// 只记第一次判定
    /// <summary>
    /// The checksum is 0xFF minus the low byte of the sum. For a single byte 0x8F it is 0x70.
    /// </summary>
    public static byte Ck(byte[] p, int n) { int s = 0; for (int i = 0; i < n; i++) s += p[i]; return (byte)(0xFF - s % 256); }
    public static void Log(string s)
    {
        try { var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Tag}] {s}\n"); } catch { }
    }

    public static readonly (KeySlot[] slots, int cols, (int src, int dst)[] mirror) Map = UnitMap.Load("fl_air108b_map.json");
    public const string Tag = "fl-air108";

    private static bool Fit(HidDevice d)
    {
        // Only the interface with 65-byte or longer feature reports and the FFFF/0002 usage is
        // accepted.
        try { return d.GetMaxFeatureReportLength() >= 65 && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFFFF0002u)); }
        catch { return false; }
    }

    private static IEnumerable<HidDevice> Candidates()
    {
        // An enumeration error yields an empty list instead of ending the search.
        IEnumerable<HidDevice> Of(int v, int p) { try { return DeviceList.Local.GetHidDevices(v, p).ToArray(); } catch { return Array.Empty<HidDevice>(); } }
        return Of(Vid, Pid).Concat(Of(MacVid, MacPid)).Where(Fit);
    }

    /// <summary>发 8F / 87 读一个报文，拿得到回显就返回，静默不回就空。</summary>
    public static byte[]? Query(HidStream s, int featLen, byte cmd)
    {
        if (cmd != 0x8F && cmd != 0x87) throw new InvalidOperationException("Air108 只许读 8F / 87");
        var buf = new byte[featLen];
        // Byte 0 is the report ID. The command sits at byte 1, and bytes 1..7 are summed into the
        // checksum at byte 8.
        buf[1] = cmd; buf[8] = Ck(buf.AsSpan(1, 7).ToArray(), 7);
        // At most 5 tries with 30 ms and 35 ms waits, roughly 325 ms of sleeping before giving up
        // with null.
        for (int attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                s.SetFeature(buf);
                System.Threading.Thread.Sleep(30);
                var r = new byte[featLen];
                s.GetFeature(r);
                // The echo may start at offset 1 or 2. The returned 64 bytes begin with the
                // command byte, which DidOf relies on.
                for (int off = 1; off <= 2; off++)
                    if (r[off] == cmd && r.Length >= off + 64) return r.AsSpan(off, 64).ToArray();
            }
            catch { }
            System.Threading.Thread.Sleep(35);
        }
        return null;
    }

    /// <summary>回包的型号号：应答字节 1..2，小端。</summary>
    public static int DidOf(byte[] r) => r[1] | r[2] << 8;

    public static int? Probe(HidDevice d)
    {
        lock (Io)
        {
            if (seen.TryGetValue(d.DevicePath, out var c) && (c.Did != null || (DateTime.UtcNow - c.T).TotalSeconds < 10)) return c.Did;
            int? did = null;
            try
            {
                // At least 65 bytes is used even if the device reports a shorter feature report.
                int fl = Math.Max(65, d.GetMaxFeatureReportLength());
                using var s = d.Open();
                var r = Query(s, fl, 0x8F);
                if (r != null) did = DidOf(r);
            }
            catch { }
            seen[d.DevicePath] = (did, DateTime.UtcNow);
            // A path is logged on its first probe and on every probe that returns an ID.
            if (logged.Add(d.DevicePath) || did != null)
                Log($"{d.VendorID:X4}:{d.ProductID:X4} FFFF/2 读 8F:" + (did is int v ? $"型号号 {v}" + (v == Did ? "(Air108 B 版)" : "(不是 Air108 B 版,不接)") : "没回包"));
            return did;
        }
    }

    /// <summary>按型号号认 Air108。</summary>
    public static HidDevice? Find()
    {
        // The first candidate whose ID equals Did wins, and others with a different ID are passed
        // over.
        foreach (var d in Candidates()) if (Probe(d) == Did) return d;
        return null;
    }
    public static bool Present() { try { return Find() != null; } catch { return false; } }

    public static readonly RyGen2Target Target = new(Tag, new HashSet<int> { Did }, Find, "要插线,用前先完全退出腹灵驱动");

    public static Board Board = new Board { Id = Tag, Title = "Air108", P = "lights.fl-air108.", DeviceTag = "VID_38A9&PID_0017",
            Keys = Map.slots, Leds = 126, MakeLink = () => new Air108Link(null), Present = Present };
}

/// <summary>VK99 V2 同 Air108 B 协议：键盘区(126) + 后置灯条(59)，灯条要装匹配版 Peldera 固件。</summary>
internal static class VK99V2
{
    public const int Vid = 0x374A;
    private static readonly int[] Pids = { 0xA277, 0xA280 };
    public const string Tag = "valkyrie-vk99v2";
    public static readonly (KeySlot[] slots, int cols, (int src, int dst)[] mirror) Map = UnitMap.Load("vk99v2_map.json");
    /// <summary>
    /// Either model number is accepted as this board.
    /// </summary>
    private static readonly HashSet<int> Dids = new() { 0x0F43, 0x0F9D };
    private static readonly Dictionary<string, (int? Did, DateTime T)> seen = new();

    private static bool Fit(HidDevice d)
    {
        try { return d.GetMaxFeatureReportLength() >= 65 && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFFFF0002u)); }
        catch { return false; }
    }
    private static IEnumerable<HidDevice> Candidates()
    {
        IEnumerable<HidDevice> Of(int p) { try { return DeviceList.Local.GetHidDevices(Vid, p).ToArray(); } catch { return Array.Empty<HidDevice>(); } }
        return Pids.SelectMany(Of).Where(Fit);
    }
    private static int? Probe(HidDevice d)
    {
        lock (Air108.Io)
        {
            // This board has its own cache but shares the Air108 lock.
            if (seen.TryGetValue(d.DevicePath, out var c) && (c.Did != null || (DateTime.UtcNow - c.T).TotalSeconds < 10)) return c.Did;
            int? did = null;
            try
            {
                int fl = Math.Max(65, d.GetMaxFeatureReportLength());
                using var s = d.Open();
                var r = Air108.Query(s, fl, 0x8F);
                if (r != null) did = Air108.DidOf(r);
            }
            catch { }
            seen[d.DevicePath] = (did, DateTime.UtcNow);
            Target.Log($"{d.VendorID:X4}:{d.ProductID:X4} FFFF/2 读 8F:" + (did is int v ? $"型号号 {v}" + (Dids.Contains(v) ? "" : "(不认识,不接)") : "没回包"));
            return did;
        }
    }
    public static HidDevice? Find()
    {
        foreach (var d in Candidates()) if (Probe(d) is int v && Dids.Contains(v)) return d;
        return null;
    }
    public static bool Present() { try { return Find() != null; } catch { return false; } }

    public static readonly RyGen2Target Target = new(Tag, Dids, Find, "有线连接；后置灯条实时控制需要匹配的 Peldera r3 固件") { RearRGB = true };

    /// <summary>
    /// The strip LEDs are 126..184, right after the 126 key LEDs, giving 185 in total. Positions
    /// spread evenly over 0..1, so i=29 sits at 0.5.
    /// </summary>
    public static readonly HiveZone[] RearZones = { new() { Id = "rear", Name = "后置灯条（Peldera 固件）",
        Leds = Enumerable.Range(126, 59).ToArray(),
        LocalPos = Enumerable.Range(0, 59).Select(i => (double)i / 58).ToArray(),
        LoopPos = Enumerable.Range(0, 59).Select(i => (double)i / 58).ToArray(),
        Segs = new[] { Enumerable.Range(126, 59).ToArray() } } };

    public static Board Board = new Board { Id = Tag, Title = "VK99 V2", P = "lights.valkyrie-vk99v2.", DeviceTag = "VID_374A",
            Keys = Map.slots, Leds = 185, Strips = RearZones, Pids = new[] { 0xA277, 0xA280 }, MakeLink = () => new Air108Link(Target), Present = Present };
}

/// <summary>RY Gen2 变体：同 Air108 B 协议，只 VID/PID/型号/布局不同。</summary>
internal sealed class VkRyGen2
{
    public const string VkHint = "要插线,用前先完全退出 Valkyrie 驱动和 vkhub 网页;Peldera 推灯时键盘自带的指示灯不工作(固件限制,官方驱动也一样),大写 / 数字锁定改看 Caps / NumLock 键帽灯变白";
    public readonly int Vid;
    private readonly int pid;
    private readonly int did;
    public readonly string Tag;
    public readonly (KeySlot[] slots, int cols, (int src, int dst)[] mirror) Map;
    public readonly RyGen2Target Target;
    public readonly Board Board;

    /// <summary>
    /// Each instance holds its own IDs, map, cache and board. vid defaults to 0x374A and mirror
    /// defaults to empty.
    /// </summary>
    public VkRyGen2(int pid, int did, string tag, string title, string map, int vid = 0x374A, string hint = VkHint, (int, int)[]? mirror = null)
    {
        Vid = vid; this.pid = pid; this.did = did; Tag = tag;
        Map = UnitMap.Load(map);
        Target = new RyGen2Target(tag, new HashSet<int> { did }, Find, hint) { Mirror = mirror ?? Array.Empty<(int, int)>() };
        Board = new Board
        {
            Id = tag, Title = title, P = $"lights.{tag}.", DeviceTag = $"VID_{Vid:X4}&PID_{pid:X4}",
            Keys = Map.slots, Leds = 126, MakeLink = () => new Air108Link(Target), Present = Present
        };
    }

    /// <summary>
    /// Each variant caches its own probes, so variants do not reuse each other's results.
    /// </summary>
    private readonly Dictionary<string, (int? Did, DateTime T)> seen = new();

    private static bool Fit(HidDevice d)
    {
        try { return d.GetMaxFeatureReportLength() >= 65 && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFFFF0002u)); }
        catch { return false; }
    }

    private IEnumerable<HidDevice> Candidates()
    {
        // ToArray runs inside the try so enumeration errors are caught, and Fit guards its own
        // errors.
        try { return DeviceList.Local.GetHidDevices(Vid, pid).ToArray().Where(Fit); } catch { return Array.Empty<HidDevice>(); }
    }

    private int? Probe(HidDevice d)
    {
        lock (Air108.Io)
        {
            if (seen.TryGetValue(d.DevicePath, out var c) && (c.Did != null || (DateTime.UtcNow - c.T).TotalSeconds < 10)) return c.Did;
            int? did = null;
            try { int fl = Math.Max(65, d.GetMaxFeatureReportLength()); using var s = d.Open(); var r = Air108.Query(s, fl, 0x8F); if (r != null) did = Air108.DidOf(r); } catch { }
            seen[d.DevicePath] = (did, DateTime.UtcNow);
            Target.Log($"{d.VendorID:X4}:{d.ProductID:X4} FFFF/2 读 8F:" + (did is int v ? $"型号号 {v}" + (v == this.did ? "" : "(不认识,不接)") : "没回包"));
            return did;
        }
    }
    public HidDevice? Find() { foreach (var d in Candidates()) if (Probe(d) is int v && v == did) return d; return null; }
    public bool Present() { try { return Find() != null; } catch { return false; } }
}

internal static class VK87V2
{
    /// <summary>
    /// Each field loads its map and builds its board when this class is first used.
    /// </summary>
    public static readonly VkRyGen2 Std = new(0xA267, 0x0CCC, "valkyrie-vk87v2", "VK87 V2", "vk87v2_map.json");
    public static readonly VkRyGen2 Max = new(0xA270, 0x0DFD, "valkyrie-vk87maxv2", "VK87 Max V2", "vk87maxv2_map.json");
}

internal static class VK75
{
    public static readonly VkRyGen2 Max = new(0xA250, 0x0CAF, "valkyrie-vk75max", "瓦尔基里 VK75 Max · 测试", "vk75max_map.json");
    public static readonly VkRyGen2 Std = new(0xA283, 0x1008, "valkyrie-vk75", "瓦尔基里 VK75 · 测试", "vk75_map.json");
}

internal static class IlovbeeB75Pro
{
    /// <summary>
    /// This board uses VID 0x3151 and passes two mirror pairs to its target.
    /// </summary>
    public static readonly VkRyGen2 Pro = new(0x504C, 0x0ED2, "ilovbee-b75pro", "iLovbee B75 Pro · 测试", "ilovbee_b75pro_map.json", 0x3151,
        "要插线(拨到有线档),用前先完全退出 iLovbee Hub 驱动和 drive.ilovbee.com 网页;2.4G 接收器 / 蓝牙不支持", new[] { (76, 77), (36, 35) });
}
