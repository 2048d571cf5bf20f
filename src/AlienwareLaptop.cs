using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 外星人 / 戴尔 G 系列笔记本逐键键盘（VID 0D62，HID 报告号 0xCC）。
/// 只给带键位表的机型写；颜色包 0x8C 02 00 每包 15 颗灯，灯号在线上 +1，写出去的包都过白名单。
/// 停止后键盘停在最后一帧。
/// </summary>
internal static class AlienwareLaptop
{
    public const int Vid = 0x0D62;
    public const int Len = 64;
    public const int PerPacket = 15;
    public const uint Usage = 0xFF89_00CC;  // 用途页 FF89 / 用途 00CC
    public const byte Rid = 0xCC;
    public const string Hint = "测试版：只支持外星人 / 戴尔 G 系列逐键 RGB 键盘的机型（4 区款不支持）；先在 AWCC（Alienware Command Center）灯光里把效果设成静态并关掉游戏 / 主题联动，还在抢就退出 AWCC；灯过一会儿自己熄灭、按一下键又亮，是 BIOS 的键盘背光超时（开机按 F2 →「Keyboard」→「Keyboard Backlight Timeout on AC / on Battery」，默认 1 分钟，改成「Never」或最长）；AWCC 的低 / 中 / 高是亮度，不管超时；灯带 / Logo / 电源键不归 Peldera；停止后键盘停在最后一帧，重开 AWCC 或重启恢复";

    /// <summary>
    /// This matches the ids built in Make.
    /// </summary>
    public static bool Is(string? id) => id?.StartsWith("aw-darfon-") == true;

    /// <summary>型号：PID → 键位表 → 按槽位排的灯号。</summary>
    private static Model? Make((int pid, string name) k)
    {
        string map = $"alienware_darfon_{k.pid:x4}.json";
        var loaded = UnitMap.Load(map);
        var keys = loaded.Item1;
        // A PID without a loaded key map yields no model, so it gets no board.
        if (keys.Length == 0) return null;
        // The array spans up to the highest slot, and slots the map leaves out keep LED id 0.
        var leds = new byte[keys.Max(x => x.Slot) + 1];
        try
        {
            using var s = KeyMap.Resource(map);
            // Any failure while reading LED ids from the map drops the whole model.
            foreach (var n in JsonNode.Parse(s)!["keys"]!.AsArray()) leds[n!["slot"]!.GetValue<int>()] = (byte)n["led"]!.GetValue<int>();
        }
        catch { return null; }
        var m = new Model
        {
            Pid = k.pid,
            Name = k.name,
            Id = $"aw-darfon-{k.pid:x4}",
            Map = loaded,
            Leds = leds,
            Wire = leds.Select(l => (byte)(l + 1)).ToHashSet(),
        };
        m.Board = new Board
        {
            Id = m.Id,
            Title = k.name + " 笔记本键盘 · 测试",
            P = "lights." + m.Id + ".",
            DeviceTag = $"VID_0D62&PID_{k.pid:X4}",
            Keys = keys,
            Leds = leds.Length,
            MakeLink = () => new AlienwareLaptopLink(m),
            Present = () => Find(k.pid) != null,
        };
        return m;
    }

    /// <summary>64 字节包，字节 0 是报告号 0xCC，后面接参数，其余补 0。</summary>
    private static byte[] Pk(params byte[] a) { var r = new byte[Len]; r[0] = Rid; a.CopyTo(r, 1); return r; }

    public static List<byte[]> ColorPackets(Model m, byte[] rgb)
    {
        var jc = m.Leds.Length;
        var ps = new List<byte[]>();
        // There is one packet per 15 slots. 100 LEDs would give 7 packets, and the last would have
        // 10 filled entries and 5 empty ones.
        for (int p = 0; p < jc; p += PerPacket)
        {
            var b = Pk(0x8C, 0x02, 0x00);
            for (int i = 0; i < PerPacket && p + i < jc; i++)
            {
                int slot = p + i;
                // Entry i starts at 4 + 4i, because byte 0 is the report ID and bytes 1 to 3 are
                // the 8C 02 00 header. 15 entries fill bytes 4 to 63.
                int o = 3 + 1 + i * 4;
                // LED ids go out plus one so that 0 stays free to mark an empty entry. Without
                // this, LED 0 would read as padding and its colour would fail the whitelist.
                b[o] = (byte)(m.Leds[slot] + 1);
                // Slots beyond the rgb data still get their LED id but stay black.
                if ((slot + 1) * 3 <= rgb.Length)
                {
                    b[o + 1] = rgb[slot * 3];
                    b[o + 2] = rgb[slot * 3 + 1];
                    b[o + 3] = rgb[slot * 3 + 2];
                }
            }
            ps.Add(b);
        }
        return ps;
    }

    /// <summary>写必经过白名单：3 个固定包，或 0x8C 0x02 0x00 颜色包里每个灯号都在表内；空槽必须不带颜色，至少要有一颗灯。</summary>
    public static bool Allowed(Model m, byte[] p)
    {
        if (p == null || p.Length != Len || p[0] != Rid) return false;
        if (p.AsSpan().SequenceEqual(Status) ||
            p.AsSpan().SequenceEqual(PerKeyMode) ||
            p.AsSpan().SequenceEqual(Loop)) return true;
        if (p[1] != 0x8C || p[2] != 0x02 || p[3] != 0x00) return false;
        int n = 0;
        for (int i = 0; i < PerPacket; i++)
        {
            int o = 4 + i * 4;
            // Empty entries must be all zero, and filled entries must hold one of this model's LED
            // ids in wire form.
            if (p[o] == 0) { if ((p[o + 1] | p[o + 2] | p[o + 3]) != 0) return false; continue; }
            if (!m.Wire.Contains(p[o])) return false;
            n++;
        }
        // A packet with no filled entry is refused.
        return n > 0;
    }

    private static void Log(string s)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] [aw-darfon] {s}\n");
        }
        catch { }
    }

    /// <summary>给外部写一行到同一份灯光日志。</summary>
    public static void LogLine(string s)
    {
        Log(s);
    }

    /// <summary>按 PID 找灯光接口：用途 FF89/00CC，feature 至少 64 字节。</summary>
    public static HidDevice? Find(int pid)
    {
        try { return HidFind.Find(Vid, pid, Usage, null, null, d => d.GetMaxFeatureReportLength() >= Len); }
        catch { return null; }
    }

    /// <summary>自检：每个机型的键位表、颜色包和白名单。</summary>
    public static string SelfTest()
    {
        // Every known PID must have loaded, which also guarantees that Models[0] below exists.
        if (Models.Length != Known.Length)
            throw new Exception($"键位表没全读到:{Models.Length} / {Known.Length}");
        int n = 0;
        foreach (var m in Models)
        {
            if (m.Map.Item1.Length < 80 || m.Leds.Length > 128)
                throw new Exception($"{m.Id} 键数不对:{m.Map.Item1.Length}");
            if (m.Map.Item1.Select(k => k.Slot).Distinct().Count() != m.Map.Item1.Length)
                throw new Exception(m.Id + " 槽位重复");
            var esc = m.Map.Item1.FirstOrDefault(k => k.Code == 0x29)
                      ?? throw new Exception(m.Id + " 没有 Esc");
            // 384 bytes is 3 per LED for the 128-LED ceiling checked above, so every slot is
            // covered.
            var rgb = new byte[384]; rgb[esc.Slot * 3] = 200;
            var ps = ColorPackets(m, rgb);
            if (ps.Count != (m.Leds.Length + PerPacket - 1) / PerPacket)
                throw new Exception(m.Id + " 包数不对");
            bool hit = false;
            foreach (var p in ps)
            {
                if (!Allowed(m, p))
                    throw new Exception(m.Id + " 白名单拦了正常颜色包");
                for (int i = 0; i < PerPacket; i++)
                    if (p[4 + i * 4] == m.Leds[esc.Slot] + 1 && p[5 + i * 4] == 200) hit = true;
            }
            if (!hit) throw new Exception(m.Id + " Esc 颜色没写进它的灯号");
            n += ps.Count;
            var p0 = (byte[])ps[0].Clone();
            p0[4] = 255;
            // 255 works as a probe only when it is not a real wire id.
            if (!m.Wire.Contains(255) && Allowed(m, p0))
                throw new Exception(m.Id + " 表外灯号放过了");
        }

        var m10AC = Models[0];
        // Other command packets with the same report ID must all be refused.
        foreach (var q in new[] { Pk(0x94), Pk(0x80, 0x02, 0x07, 0, 0, 1, 1, 1), Pk(0x83, 0x38, 0x9C, Len), Pk(0x8B, 0x01, 0xFF), Pk(0x79), Pk(0x93, 1) })
            if (Allowed(m10AC, q)) throw new Exception($"不该发的 {q[1]:X2} 放过了");
        // 末块按槽位数补位号，带颜色的补位槽就是写到不存在的灯号。
        var last = ColorPackets(m10AC, new byte[384]).Last();
        // This is the number of entries used in the last packet, from 1 to 15. For 100 LEDs it is
        // 99 % 15 + 1 = 10, so entry 10 is the first padding entry and offset 4 + 40 + 1 is its
        // red byte.
        int tail = (m10AC.Leds.Length - 1) % PerPacket + 1;
        if (tail < PerPacket)
        {
            var bad = (byte[])last.Clone(); bad[4 + tail * 4 + 1] = 9;
            if (Allowed(m10AC, bad)) throw new Exception("补位块带颜色也放过了");
        }
        // 93 / 80 / 8C 13 三个固定包必须放行。
        if (!Allowed(m10AC, Status) || !Allowed(m10AC, PerKeyMode) || !Allowed(m10AC, Loop))
            throw new Exception("93 / 80 / 8C 13 被拦");
        return $"aw-darfon 自检通过:{Models.Length} 个型号({string.Join(" / ", Models.Select(m => $"{m.Pid:X4}:{m.Leds.Length}"))}),颜色包共 {n} 个都过白名单";
    }

    /// <summary>带键位表的机型：PID 和显示名。</summary>
    private static readonly (int pid, string name)[] Known =
    {
        (0x0A1C, "外星人 m15 R3 / R4"),
        (0x1A1C, "外星人 Area-51m R2 / m17 R3 / R4"),
        (0x2A1C, "外星人 Area-51m R1"),
        (0xCABC, "外星人 x15 / x17"),
        (0xDABC, "外星人 m17 R5 / m15 R7"),
        (0xD2B0, "外星人 m16 R1"),
        (0xD2B1, "外星人 m16 R2"),
        (0xAAB0, "外星人 m18"),
        (0xBAB0, "外星人 m18 R1"),
        (0xAAB1, "外星人 m18 R2"),
        (0xCCBC, "戴尔 G16 7630"),
    };

    /// <summary>
    /// Models without a map are skipped. Models must stay after Known, and Boards after Models,
    /// because static initialisers run in textual order.
    /// </summary>
    public static readonly Model[] Models = Known.Select(Make).Where(m => m != null).ToArray()!;

    /// <summary>测试机型清单，引擎枚举时带出来。</summary>
    public static readonly Board[] Boards = Models.Select(m => m.Board).ToArray();

    public static readonly byte[] Status = Pk(0x93);
    public static readonly byte[] PerKeyMode = Pk(0x80, 1, 254, 0, 0, 1, 1, 1);
    public static readonly byte[] Loop = Pk(0x8C, 0x13);

    /// <summary>一个机型：键位表、按槽位排的灯号和线上灯号集合。</summary>
    public sealed class Model
    {
        public int Pid;
        public string Name = "";
        public string Id = "";
        public (KeySlot[], int, (int, int)[]) Map;
        public byte[] Leds = Array.Empty<byte>();
        public HashSet<byte> Wire = new();
        public Board Board = null!;
    }
}
