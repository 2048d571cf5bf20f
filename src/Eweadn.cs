using HidSharp;

namespace DeviceBattery;

/// 亿微（EWEADN）系键盘：型号表、设备查找、命令安全门与底灯提示
internal static class Eweadn
{
    public const int Vid = 0x1CA6;
    public const int LowBright = 80;

    /// 全部型号。默认 VID 0x1CA6；Direct=直连（按 VID/PID + 产品名找）
    public static readonly Model[] Models =
    [
        new(0x1C2B, "dk68",   "DK68 Star", "dk68_map.json", Name: null),
        new(0x5E01, "dk63",   "DK63", "dk63_map.json", Name: null),
        new(0x1C4D, "dk63v2", "DK63 V2", "dk63v2_map.json", Name: null),
        new(0x1C49, "dk63v2d", "DK63 V2", "dk63v2_map.json", Name: null),
        new(0x3009, "su66", "SU66 MAX", "su66_map.json", Direct: true, Name: "SU66"),
        new(0x1C04, "smart875he", "SMART875 HE", "smart875he_map.json", Direct: true, Name: "SMART875"),
        new(0x0529, "mg75max", "MG75 MAX", "mg75max_map.json", Direct: true, Name: "MG75"),
        new(0x4405, "meta60", "META60", "meta60_map.json", Direct: true, Name: "META60"),
        new(0x300D, "ae64max", "AE64 MAX", "ae64max_map.json", Direct: true, Name: "AE64", KeyRead: false, Deco: true),
        new(0x300A, "ae64pro", "AE64 Pro", "ae64pro_map.json", Direct: true, Name: "AE64", KeyRead: false, Deco: true),
        new(0x1E04, "chase80rtpro", "Chase80 RT Pro", "chase80rtpro_map.json", Direct: true),
        new(0x300B, "ae61pro", "AE61 Pro", "ae61pro_map.json", Direct: true, Name: "AE61", KeyRead: false),
        // ---- 测试型号 ----
        new(10500, "galaxy600", "GALAXY 600 · 测试", "galaxy600_map.json",
            Direct: true, Name: "GALAXY", Vid: 14502),
        new(10029, "welnora-ag63", "狼蛛 AG63 · 测试", "welnora_ag63_map.json",
            Direct: true, Name: "AG63", Vid: 14502),
        new(10028, "welnora-ag63pro", "狼蛛 AG63 PRO · 测试", "welnora_ag63_map.json",
            Direct: true, Name: "AG63", Vid: 14502),
        new(10032, "welnora-box63", "狼蛛 BOX 63 · 测试", "welnora_ag63_map.json",
            Direct: true, Name: "BOX", Vid: 14502),
        new(10033, "welnora-box63-2731", "狼蛛 BOX 63 · 测试", "welnora_ag63_map.json",
            Direct: true, Name: "BOX", Vid: 14502),
        new(10087, "welnora-box63max", "狼蛛 BOX 63 MAX · 测试", "welnora_ag63_map.json",
            Direct: true, Name: "BOX", Vid: 14502),
        new(0x1305, "battleye-r2", "怒喵 Battleye R2 · 测试", "battleye_r2_map.json",
            Direct: true, Name: null, KeyRead: false, Deco: false),
        new(0x1504, "mk60", "墨刃 MK60", "mk60_map.json",
            Direct: true, Name: "MK60", KeyRead: false),
        new(0x6A05, "nexus61aura", "YODALL Nexus 61 Aura · 测试", "nexus61aura_map.json",
            Direct: true, Name: null, KeyRead: false, Deco: true),
        // ↓ 同 MK60 协议和按键图
        new(0x1B10, "babao60", "八宝60 HE · 测试", "mk60_map.json",
            Direct: true, Name: "BABAO60", KeyRead: false),
        new(0x1B0A, "babao60t", "八宝60 HE · 测试", "mk60_map.json",
            Direct: true, Name: "BABAO60", KeyRead: false),
        new(30164, "babao80", "八宝80 HE · 测试", "babao80_map.json",
            Direct: true, Name: null, KeyRead: false, Vid: 14005),
        new(30162, "babao80t", "八宝80 HE · 测试", "babao80_map.json",
            Direct: true, Name: null, KeyRead: false, Vid: 14005),
    ];

    public sealed record Model(int Pid, string Id, string Title, string Map,
        bool Direct = false, string? Name = null, bool KeyRead = true, bool Deco = false,
        int Vid = 0x1CA6);

    // 底灯提示
    public static volatile string NoteBoard = "";
    public static DateTime NoteUntil = DateTime.MinValue;
    public static string[] Note = ["", ""];

    public static void SetNote(string id, int bright, string[]? hint = null)
    {
        // Low brightness takes priority, so a passed hint is ignored while brightness is under 80.
        if (bright < LowBright)
        {
            Note =
            [
                $"键盘自己的亮度只有 {bright}%，灯效会跟着变暗",
                "用 Fn + 亮度键把键盘亮度调到最高",
            ];
            // The note shows for 15 seconds from now, in UTC.
            NoteBoard = id; NoteUntil = DateTime.UtcNow.AddSeconds(15.0);
        }
        else if (hint != null)
        {
            Note = hint;
            NoteBoard = id; NoteUntil = DateTime.UtcNow.AddSeconds(15.0);
        }
        else if (NoteBoard == id) NoteUntil = DateTime.MinValue; // 条件消失立刻撤
    }

    /// 灯开着但被键盘设置拦住时给出提示，否则 null
    public static string[]? LampHint(int dual, byte open, bool decoOff)
    {
        // open：1=下灯位 / 2=上灯位；只开一层时另一层点不亮
        if (dual == 1 && (open == 1 || open == 2))
            return new[] { $"键盘只开了{(open == 1 ? "下" : "上")}灯位，另一层灯 Peldera 点不亮",
                           "在官方驱动里把上灯位、下灯位开关都打开" };
        // Only one hint is returned. The layer hint wins over the deco hint.
        if (decoOff)
            return new[] { "键盘的底灯是关着的，底灯不会跟 Peldera 变", "在官方驱动里把底灯（背面灯）打开" };
        return null;
    }

    /// 直连型号按型号 VID + 产品名找；其余先找 0xFFB00001，找不到回退 0xFF800001
    public static HidDevice? Find(int pid)
    {
        Model? m = ModelOf(pid);
        // Only Direct models use their own Vid and filter by name. The others always search with
        // 0x1CA6.
        if (m?.Direct == true)
            return HidFind.Find(m.Vid, pid, 0xFFB00001, null, null,
                                 d => NameOk(d, m.Name));
        HidDevice? hit = HidFind.Find(Vid, pid, 0xFFB00001);
        // 回退：另一接口
        hit ??= HidFind.Find(Vid, pid, 0xFF800001);
        return hit;
    }

    /// <summary>
    /// Cached by device path for the life of the process.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> names = new();
    private static bool NameOk(HidDevice d, string? want)
    {
        if (want == null) return true;
        if (!names.TryGetValue(d.DevicePath, out string? n))
        {
            // A read failure returns true without caching, so the name is read again next time.
            try { n = (d.GetProductName() ?? "").Replace(" ", "").ToUpperInvariant(); }
            catch { return true; }
            names[d.DevicePath] = n; // 空串也缓存：读不到名的不反复读
        }
        // A device with no product name passes any required name.
        return n.Length == 0 || n.Contains(want);
    }

    /// 能找到设备即视为在场；查找出错按不在场处理
    public static bool Present(int pid)
    {
        try { return Find(pid) != null; } catch { return false; }
    }

    /// 放行的读请求；比较时两边都按至少 64 字节零填充
    public static readonly byte[][] NexusReads =
        [new byte[] { 0x0A, 0x01, 0x01, 0x05 },
         new byte[] { 0x0A, 0x01, 0x01, 0x03 },
         new byte[] { 0x0A, 0x01, 0x01, 0x06, 0x01, 0x05, 0x00 }];

    /// 安全门（纯函数）：只放行已知的命令包，其余全部拦掉
    public static bool Safe(byte[] p, byte[] baseCfg)
    {
        // An empty packet is always rejected.
        if (p.Length == 0) return false;
        // Reads past the end return 0, so a short packet is checked as if zero-padded. A packet of
        // only { 0x03, 0x01 } passes as c2 = c3 = 0.
        byte b(int i) => i < p.Length ? p[i] : (byte)0; // 越界按 0 读
        byte c0 = b(0), c1 = b(1), c2 = b(2), c3 = b(3);
        switch (c0)
        {
            case 0x01: return (c1 == 0x01 || c1 == 0x02 || c1 == 0x03) && c2 == 0x00;
            case 0x02: return (c1 is 0x08 or 0x0A or 0x0B) && c2 == 0x00 && c3 == 0x00;
            case 0x03: return c1 == 0x01 && c2 == 0x00 && c3 < 0x06;
            // Compares at least 64 bytes. { 0x0A, 0x01, 0x01, 0x05 } matches only if bytes 4 to 63
            // are all zero, and a longer packet must be zero to its end.
            case 0x0A: return NexusReads.Any(q => Enumerable.Range(0, Math.Max(64, p.Length))
                                   .All(i => b(i) == (i < q.Length ? q[i] : 0)));      // 已知的读请求
            case 0x05:
                if (c1 == 0x01) return c2 <= 0x05 && c3 == 0x00; // 模式
                if (c1 == 0x05) return c2 <= 0x05 && c3 < 0x09; // 每模式颜色
                if (c1 == 0x03 || c1 == 0x04) return c2 == 0x00 && c3 < 0x09;         // 整板亮度 / 整板颜色
                if (c1 != 0x02) return false;
                if (c2 != 0x00 || c3 != 0x00) return false;
                if (b(5) == 0x14 && b(4) is >= 0x01 and <= 0x03) return true;          // 灯光分区开
                // Any other 0x05 0x02 write must copy bytes 4 to 9 from the baseline exactly and
                // be zero from byte 10 on. With no baseline, or one under 10 bytes, it is
                // rejected.
                return baseCfg != null && baseCfg.Length >= 10 // 字节 4-9 须与基线一致，其余为 0
                       && Enumerable.Range(4, 6).All(i => b(i) == baseCfg[i])
                           && Enumerable.Range(10, Math.Max(0, p.Length - 10)).All(i => p[i] == 0x00);
            default: return false;
        }
    }

    /// 状态回读校验：合法时取前 10 字节，否则 null
    public static byte[]? Sane(byte[]? r) =>
        r is { Length: >= 10 } && r[0] == 0x05 && r[1] == 0x01 && r[2] == 0x00 && r[3] == 0x00
        && r[4] <= 0x03 && r[5] <= 48 ? r[..10] : null;

    /// 把型号做成 Board。
    public static Board MakeBoard(Model m)
    {
        (KeySlot[] keys, _, (int, int)[] segments) = UnitMap.Load(m.Map);
        if (m.Id is "su66" or "ae64max" or "ae64pro") // 这几款去掉心形键位 16
            KeyFit.DropHeart(keys, new[] { 16 });
        // DeviceTag is upper-case hex, for example VID_1CA6&PID_1C2B for dk68.
        return new Board
        {
            Id = m.Id, Title = m.Title, P = "lights." + m.Id + ".",
            DeviceTag = $"VID_{m.Vid:X4}&PID_{m.Pid:X4}",
            Keys = keys, Leds = 0x7E,
            MakeLink = () => new EweadnLink(m.Pid, keys, segments, m.Id),
            Present = () => Present(m.Pid),
        };
    }

    /// <summary>
    /// Lookup is by PID only, and the first entry wins. A new model that reuses a PID under another
    /// VID would be shadowed.
    /// </summary>
    public static Model? ModelOf(int pid) => Models.FirstOrDefault(m => m.Pid == pid);

    // 底纹区解码：r[0]=2、r[1]=8，r[3]=区数（最多 6），每区 4 字节（区号 1-5、宽、高）
    public static List<(int a, int f, int h)> DecoAreas(byte[] r)
    {
        var list = new List<(int a, int f, int h)>();
        if (r == null || r.Length < 8 || r[0] != 2 || r[1] != 8) return list;
        for (int i = 0; i < Math.Min((int)r[3], 6); i++)
        {
            int o = 4 + i * 4;
            // Stops when the 4-byte record would run past the buffer, even if r[3] claims more
            // areas.
            if (o + 3 >= r.Length) break;
            int a = r[o], f = r[o + 2], h = r[o + 3];
            // A later record that repeats an area number is skipped, so the first one wins. Sizes
            // above 135 cells are dropped.
            if (a >= 1 && a <= 5 && f > 0 && h > 0 && f * h <= 135 && !list.Any(z => z.a == a))
                list.Add((a, f, h));
        }
        return list;
    }

    // 把键位（21 列一行）均分成 rows×cols 格，每格取落在格内的键位；空格取离格心最近的一个
    public static int[][] DecoSample(KeySlot[] keys, int rows, int cols)
    {
        // Only slots 21 to 125 are used, which is rows 1 to 5 of the 21-column grid. Duplicates
        // are removed.
        int[] ss = keys.Select(k => k.Slot).Where(s => s >= 21 && s < 126).Distinct().OrderBy(s => s).ToArray();
        // With no usable slots, every cell gets an empty array.
        if (ss.Length == 0)
            return Enumerable.Range(0, rows * cols).Select(_ => Array.Empty<int>()).ToArray();
        double r0 = ss.Min(s => s / 21), r1 = ss.Max(s => s / 21) + 1;
        double c0 = ss.Min(s => s % 21), c1 = ss.Max(s => s % 21) + 1;
        return Enumerable.Range(0, rows * cols).Select(n =>
        {
            double row = n / cols, col = n % cols;
            // Example: slots in rows 1 to 5 give r0 = 1 and r1 = 6. With rows = 2, row 0 covers
            // [1, 3.5) and row 1 covers [3.5, 6).
            double rl = r0 + row * (r1 - r0) / rows, rh = r0 + (row + 1.0) * (r1 - r0) / rows;
            double cl = c0 + col * (c1 - c0) / cols, ch = c0 + (col + 1.0) * (c1 - c0) / cols;
            int[] hit = ss.Where(s =>
            {
                double sr = s / 21, sc = s % 21;
                // Each slot is treated as the unit cell [row, row+1) × [col, col+1). It counts as
                // a hit when that cell overlaps the grid cell, so one slot can land in several
                // cells.
                return sr + 1.0 > rl && sr < rh && sc + 1.0 > cl && sc < ch;
            }).ToArray();
            if (hit.Length != 0) return hit;
            double mr = (rl + rh) / 2.0, mc = (cl + ch) / 2.0;
            return new[]
            {
                ss.OrderBy(s =>
                {
                    // Measures from the slot's centre (+0.5). Ties go to the lowest slot, because
                    // ss is sorted and OrderBy is stable.
                    double dr = s / 21 + 0.5 - mr, dc = s % 21 + 0.5 - mc;
                    return dr * dr + dc * dc;
                }).First()
            };
        }).ToArray();
    }

    // ===== 设置页、校准和画面要问的几项 =====

    /// <summary>直连型号:厂商 HUB / 网页驱动也会写这把键盘,可以选择让给它。</summary>
    public static bool HubYieldable(string id) => Models.Any(m => m.Id == id && m.Direct);

    /// <summary>「厂商驱动在写时让出来」开关,默认开。</summary>
    public static bool AutoYield(string prefix) => Settings.Bool(prefix + "hubYield", true);

    public static string? HubHint(string id)
        => HubYieldable(id) ? "先关掉厂商驱动 / HUB 和网页驱动;它们也在写键盘时,Peldera 会先让出来,安静一阵再接管" : null;

    /// <summary>有上、下两路氛围灯开关的型号(现有型号都没有)。</summary>
    public static readonly HashSet<string> DualLampIds = [];

    /// <summary>校准时按键码表跳过的没灯槽位(按板;现有型号都没有)。</summary>
    public static readonly Dictionary<string, HashSet<int>> CalibBlank = [];

    /// <summary>IPI Flash75 空格下的分段灯(型号表里还没有这块板)。</summary>
    public static readonly int[] Flash75Space = [];
    public static string Flash75ZoneId(int slot) => $"IPI_FLASH75_LED_{slot}";
    public static KeySlot[] Flash75RenderKeys(KeySlot[] keys) => [.. RenderKeyGeometry.Split(keys, 44, Flash75Space)];
    public static KeySlot[] Ultra63XRenderKeys(KeySlot[] keys) => [.. RenderKeyGeometry.Split(keys, 44, Ultra63XCore.SpaceLeds.ToArray())];
}
