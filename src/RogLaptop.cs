namespace DeviceBattery;

using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using HidSharp;
using Microsoft.Win32;

// 华硕 ROG / TUF 笔记本键盘灯(逐键 RGB 机型)。测试版。
//
//   包长 64 字节,特征报告 ID 0x5D。
//   取版本    5D 05 20 31 00 20
//   进直驱    5D BC 00
//   键帽      5D BC 00 01 01 01 <起始灯号> <数量> 00 <数量×3 个 RGB> 00...  每包 16 个
//   灯条      5D BC 00 01 04 00 00 00 00 <11 颗 × RGB> 00...
//
// 键帽 167 颗灯每包 16 个、最后一包 7 个;灯条那包 11 颗(167~177),Logo 和盖边也在这包里。
// 取设备:枚举 VID 0B05 的 HID 接口,挑特征报告长度 ≥64、报告描述符里有 usage FF31:79 的那个,按主板名认布局。

internal static class RogLaptop
{
    public const int Vid = 0x0B05;
    public static readonly int[] Pids = { 0x19B6, 0x1866, 0x1869, 0x1854, 0x18C6, 0x1A30 };
    public const uint Usage = 0xFF310079;
    public const byte Rid = 0x5D;
    public const int Len = 64;
    public const int KeyLeds = 167;
    public const int PerPacket = 16;
    public const int BarFirst = 167;
    public const int BarLeds = 11;
    public const int LogoLed = 167;
    public const int LidLeftLed = 176;
    public const int LidRightLed = 177;

    // 探测没回显时按主板名认逐键机型。
    private static readonly string[] PerKeyBoards =
    [
        "G713RW", "G713RM", "G713RS", "G713QR",
        "G513RW", "G513RM", "G513RS", "G513QR", "G513R",
        "G532", "G533Z", "G533Q",
        "G733Z", "G733Q", "G733P", "G733C",
        "G614J", "G614F", "G614P", "G615",
        "G634J", "G635L",
        "G814J", "G815L", "G834J", "G835L",
        "GX502", "GU502L", "GX550L", "GX551Q",
        "GX650P", "GX650R", "GX701",
    ];
    // 主板型号对上了但不是逐键的机型,先排除
    private static readonly string[] NotPerKeyBoards =
    [
        "G513RC", "G513I", "G713RC", "G713P", "G713I", "G713QC", "G713QE",
        "G512", "G531", "G731G", "G712", "GL5", "GL7",
    ];
    public const string Id = "rog-laptop";
    public const string HintBase = "先在 Armoury Crate 里关掉 Aura Sync / 灯光效果，或退出 Armoury Crate(它会在睡眠唤醒、插拔电源时改回灯效)；装了 G-Helper 的话关掉它的灯光模式";
    public const string UnsupportedText = "这台是 4 区 / 单色键盘灯，Peldera 只支持逐键 RGB 的机型";

    public static readonly RogLayout L17 = new("rog-laptop", "ROG 笔记本键盘 · 测试(逐键 RGB 机型)", "rog_g713_map.json", "17 寸带小键盘(G713 / G733 2022~2023,认不出机型时也用这套)", 139);
    public static readonly RogLayout L15 = new("rog-laptop-15", "ROG 笔记本键盘 · 15 寸(G513 / G533 等)· 测试", "rog_g15_map.json", "15 寸 2021~2022(G513 / G533,Zephyrus S / Duo 近似)", 139);
    public static readonly RogLayout L16 = new("rog-laptop-16", "ROG 笔记本键盘 · 16 寸 2023 起(G614 / G634 等)· 测试", "rog_g16_map.json", "16 寸 2023 起(G614 / G634 / G615 / G635)", 120);
    public static readonly RogLayout L18 = new("rog-laptop-18", "ROG 笔记本键盘 · 18 寸(G814 / G834 等)· 测试", "rog_g18_map.json", "18 寸 2023 起(G814 / G834 / G815 / G835)", 121);
    public static readonly RogLayout LG733Q = new("rog-laptop-g733q", "ROG 笔记本键盘 · SCAR 17 2021(G733Q)· 测试", "rog_g733q_map.json", "2021 SCAR 17(G733Q)", 123);
    public static readonly RogLayout[] Layouts = { L17, L15, L16, L18, LG733Q };

    public static IEnumerable<Board> Boards => Layouts.Select(l => l.Board);

    public static bool IsId(string? id) => id != null && Layouts.Any(l => l.Id == id);

    // 认机型。写出别的型号的灯位表会把灯点错,所以认不出就用 17 寸那套,不乱猜。
    public static RogLayout LayoutFor(string? board)
    {
        string b = (board ?? "").ToUpperInvariant();
        // The match needs a word boundary before G, so "FA507NV" gives no match and falls back to
        // L17.
        Match m = Regex.Match(b, @"\b(G[XU]?)(\d)(\d\d)([A-Z]*)");
        if (!m.Success) return L17;
        string type = m.Groups[1].Value;
        // G733Q is tested before the digit switch, because its digit 7 would otherwise pick L17.
        if (m.Value.StartsWith("G733Q")) return LG733Q;
        // Every GX / GU board maps to L15 whatever its digit, e.g. "GX550LXS" → L15.
        if (type != "G") return L15; // GU / GX 系列
        // The first digit after the prefix picks the size: "G614JV" → L16, "G834JY" → L18,
        // "G733PZ" → L17.
        return m.Groups[2].Value switch { "5" => L15, "6" => L16, "8" => L18, _ => L17 };
    }
    public static RogLayout Machine => machine ??= LayoutFor(BoardName());
    public static string Hint => HintBase + (Issue != null ? "。现在：" + Issue : "");

    private static RogLayout? machine;
    public static volatile string? Issue;

    // 白名单只认取版本、进直驱、键帽 / 灯条设灯包。
    public static readonly byte[] Probe = Pk(0x5D, 0x05, 0x20, 0x31, 0x00, 0x20);
    public static readonly byte[] Enter = Pk(0x5D, 0xBC, 0x00);
    private static readonly byte[] KeyHead = { 0x5D, 0xBC, 0x00, 0x01, 0x01, 0x01 };
    private static readonly byte[] BarHead = { 0x5D, 0xBC, 0x00, 0x01, 0x04, 0x00, 0x00, 0x00, 0x00 };

    public sealed record ProbeResult(bool PerKey, string Note);
    private static readonly ConcurrentDictionary<string, ProbeResult> probed = new();

    /// <summary>
    /// The rest of the 64 bytes stays zero, which Allowed requires after the body.
    /// </summary>
    private static byte[] Pk(params byte[] head) { var p = new byte[Len]; head.CopyTo(p, 0); return p; }

    public static bool Allowed(byte[] p)
    {
        if (p == null || p.Length != Len || p[0] != Rid) return false;
        if (p.AsSpan().SequenceEqual(Probe) || p.AsSpan().SequenceEqual(Enter)) return true;
        int bodyStart;
        if (p.AsSpan(0, KeyHead.Length).SequenceEqual(KeyHead))
        {
            int first = p[6], count = p[7];
            // A key packet must start on a multiple of 16 below 167 and carry exactly min(16, 167
            // - start) LEDs, e.g. start 160 needs count 7. Byte 8 must be zero.
            if (first % PerPacket != 0 || first >= KeyLeds || count != Math.Min(PerPacket, KeyLeds - first) || p[8] != 0) return false;
            bodyStart = 9 + count * 3;
        }
        else if (p.AsSpan(0, BarHead.Length).SequenceEqual(BarHead)) bodyStart = 9 + 11 * 3;
        else return false;
        // Everything after the RGB body must be zero. The body ends at 9 + 16×3 = 57 for a full
        // key packet, 9 + 7×3 = 30 for the last one and 42 for the bar packet.
        for (int i = bodyStart; i < Len; i++) if (p[i] != 0) return false;
        return true;
    }

    public static List<byte[]> Packets(byte[] hw, bool bar)
    {
        var list = new List<byte[]>();
        for (int first = 0; first < KeyLeds; first += PerPacket)
        {
            int count = Math.Min(PerPacket, KeyLeds - first);
            var p = Pk(KeyHead);
            p[6] = (byte)first; p[7] = (byte)count; p[8] = 0;
            // hw must hold at least 167×3 = 501 bytes, because each packet copies count×3 bytes
            // starting at first×3.
            Array.Copy(hw, first * 3, p, 9, count * 3);
            list.Add(p);
        }
        if (bar)
        {
            // 灯条这包装 167~177 号灯,Logo 和盖边也在里面。
            var p = Pk(BarHead);
            // 501 = 167×3 is the first bar LED and 33 = 11×3, so with the bar on, hw must hold at
            // least 534 bytes (178 LEDs).
            Array.Copy(hw, 501, p, 9, 33);
            list.Add(p);
        }
        return list;
    }

    // 探测结果记到本地日志,写不了就算了。
    private static void Log(string s)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "lights.log"), $"[{DateTime.Now:MM-dd HH:mm:ss}] [{Id}] {s}\n");
        }
        catch { }
    }

    public static void LogLine(string s) => Log(s);

    // 接口认定:特征报告够长 + 描述符里有 FF31:79 usage,再核 rid==0x5D 在册。
    private static bool IsLightIface(HidDevice d)
    {
        if (d.GetMaxFeatureReportLength() < Len) return false;
        var rd = d.GetReportDescriptor();
        return rd.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(Usage))
            && rd.FeatureReports.Any(r => r.ReportID == Rid);
    }

    public static HidDevice? Find()
    {
        foreach (int pid in Pids)
        {
            try
            {
                // The first PID in Pids order whose interface passes IsLightIface wins. An error
                // on one PID moves on to the next.
                var d = HidFind.Find(Vid, pid, null, null, null, IsLightIface);
                if (d != null) return d;
            }
            catch { }
        }
        return null;
    }

    public static string BoardName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            // A missing key yields " / ", which matches no regex or board list and so maps to L17.
            return $"{key?.GetValue("BaseBoardProduct")} / {key?.GetValue("SystemProductName")}";
        }
        catch
        {
            return "";
        }
    }

    public static ProbeResult ProbeOf(HidDevice d)
    {
        // Results are cached per device path, so Issue is set and the log written only on the
        // first probe of each path.
        if (probed.TryGetValue(d.DevicePath, out ProbeResult? r)) return r;
        r = DoProbe(d);
        probed[d.DevicePath] = r;
        // Issue stays null for per-key machines. Otherwise it holds the note that Hint appends.
        Issue = r.PerKey ? null : r.Note;
        Log($"探测 0B05:{d.ProductID:X4}:{r.Note};主板名 {BoardName()} → 灯位表 {Machine.Id}({Machine.Note})");
        return r;
    }

    private static ProbeResult DoProbe(HidDevice d)
    {
        string? hex = null;
        try
        {
            if (!d.TryOpen(out HidStream s)) return new(false, "打不开键盘灯光接口（可能被别的程序独占），Peldera 没有发任何灯光指令");
            using (s)
            {
                // The probe goes through the same whitelist as light packets, so nothing outside
                // it is ever sent.
                if (!Allowed(Probe)) return new(false, "探测包没过白名单");
                // The buffer is never shorter than 64 bytes and grows to the interface's largest
                // feature report. Only the first 64 bytes carry the probe; the rest stays zero.
                var req = new byte[Math.Max(Len, d.GetMaxFeatureReportLength())];
                Array.Copy(Probe, req, Len);
                s.SetFeature(req);
                var hw = new byte[req.Length];
                // The first byte selects which feature report GetFeature reads back.
                hw[0] = Rid;
                s.GetFeature(hw);
                hex = BitConverter.ToString(hw, 0, 20);
                // A reply counts as an answer only if bytes 1–4 echo the query (05 20 31 00).
                // Otherwise, or after an exception, the board-name lists decide.
                if (hw[1] == 0x05 && hw[2] == 0x20 && hw[3] == 0x31 && hw[4] == 0x00)
                {
                    byte type = hw[9], year = hw[10], layout = hw[12], zones = hw[13];
                    string info = $"类型 0x{type:X2} 年份 0x{year:X2} 布局 0x{layout:X2} 区域 0x{zones:X2}(Logo {((zones & 0x01) != 0 ? "有" : "无")} 灯条 {((zones & 0x02) != 0 ? "有" : "无")} 盖边 {((zones & 0x10) != 0 ? "有" : "无")} 后灯 {((zones & 0x80) != 0 ? "有" : "无")};回包 {hex})";
                    // Only backlight type 3 is per-key RGB. Types 0, 2 and 4 are known
                    // non-per-key, and anything else is refused.
                    if (type == 3) return new(true, "逐键 RGB,可以用;" + info);
                    if (type is 0 or 2 or 4) return new(false, UnsupportedText + "（" + (type == 2 ? "4 区" : "单色") + "）；" + info);
                    return new(false, $"没见过的背光类型 0x{type:X2}，先不支持；" + info);
                }
            }
        }
        catch (Exception ex)
        {
            hex = "出错:" + ex.Message;
        }
        string bn = BoardName();
        // NotPerKeyBoards is checked first because a partial name in PerKeyBoards can match a
        // non-per-key model, e.g. "G513RC" contains "G513R".
        string? hit = NotPerKeyBoards.Any(m => bn.Contains(m, StringComparison.OrdinalIgnoreCase))
            ? null
            : PerKeyBoards.FirstOrDefault(m => bn.Contains(m, StringComparison.OrdinalIgnoreCase));
        if (hit != null) return new(true, $"探测没回显({hex}),按主板名 {bn} 当逐键机型({hit})");
        return new(false, "键盘没回应背光类型查询（主板名 " + bn + "），认不出是不是逐键 RGB，Peldera 没有发任何灯光指令；回包 " + hex);
    }

    /// <summary>
    /// Returns true as soon as the device is found, even if probing throws. The probe only fills
    /// the cache, Issue and the log.
    /// </summary>
    public static bool Present() { var d = Find(); if (d == null) return false; try { ProbeOf(d); } catch { } return true; }

    public static string SelfTest()
    {
        var sb = new StringBuilder("rog-laptop 自检通过:");
        foreach (var L in Layouts)
        {
            KeySlot[] keys = L.Map.Item1;
            if (keys.Length < 70 || L.LedOf.Count(l => l >= 0) != keys.Length) throw new Exception($"{L.File} 键数不对:{keys.Length} / {L.LedOf.Count(l => l >= 0)}");
            List<int> used = L.LedOf.Where(l => l >= 0).ToList();
            if (used.Distinct().Count() != used.Count) throw new Exception($"{L.File} 灯号重复");
            if (L.HwExtra.Any(e => used.Contains(e.Item1))) throw new Exception($"{L.File} hwExtra 撞了主灯号");
            if (L.Bar.Length != 6) throw new Exception($"{L.File} 灯条不是 6 颗");
            int esc = keys.First(k => k.Code == 41).Slot, up = keys.First(k => k.Code == 82).Slot;
            if (L.LedOf[esc] != 21) throw new Exception($"{L.File} Esc 不是 21 号灯");
            if (L.LedOf[up] != L.UpLed) throw new Exception($"{L.File} ↑ 不是 {L.UpLed} 号灯");
            // 384 = 128 slots × 3 bytes, matching the slot < 128 check below.
            var canvas = new byte[384];
            canvas[esc * 3] = 255;
            canvas[up * 3 + 1] = 255;
            var hw = L.ToHw(canvas, true);
            // Esc is LED 21, so its red lands at byte 21×3 = 63.
            if (hw[63] != 255 || hw[L.UpLed * 3 + 1] != 255) throw new Exception($"{L.File} 换灯号不对");
            var pk = Packets(hw, true);
            // There are 11 key packets plus 1 bar packet. Packet 1 starts at LED 16, so byte 24 =
            // 9 + (21−16)×3 is Esc red.
            if (pk.Count != 12 || !pk.All(Allowed) || pk[1][24] != 255) throw new Exception($"{L.File} 组包不对");
            if (pk[10][6] != 160 || pk[10][7] != 7) throw new Exception("最后一包不是 160 起 7 颗");
            if (Packets(hw, false).Count != 11) throw new Exception("关灯条还发灯条包");
            // Logo / 盖边取所有键的平均色
            var seed = new byte[384];
            // Every key is set to 200/0/100, so Logo and lid edges must average to exactly that.
            for (int i = 0; i < keys.Length; i++) { seed[keys[i].Slot * 3] = 200; seed[keys[i].Slot * 3 + 2] = 100; }
            var fixed_ = L.ToHw(seed, true);
            foreach (int led in new[] { 167, 176, 177 })
                if (fixed_[led * 3] != 200 || fixed_[led * 3 + 1] != 0 || fixed_[led * 3 + 2] != 100) throw new Exception($"{L.File} {led} 号灯平均色不对");
            // With only Esc and ↑ lit, Logo red must stay near zero. The left lid (176) must get
            // at least as much red as the right (177), since Esc sits on the left.
            if (L.ToHw(seed, false)[501] != 0 || hw[501] > 10 || hw[528] < hw[531]) throw new Exception($"{L.File} Logo / 盖边取色不对(关跟随还填 / Esc 红没进左边)");
            if (L.Bar.Any(e => e.Item1 == 167 || e.Item1 is 176 or 177)) throw new Exception($"{L.File} 灯条表撞了 Logo / 盖边灯号");
            var bp = Packets(fixed_, true);
            // In the bar packet, byte 9 is LED 167 red and byte 41 = 9 + 10×3 + 2 is LED 177 blue.
            if (bp[11][9] != 200 || bp[11][41] != 100) throw new Exception($"{L.File} 灯条包里 Logo / 盖边位置不对");
            if (keys.Select(k => k.Slot).Distinct().Count() != keys.Length || keys.Any(k => k.Slot >= 128)) throw new Exception($"{L.File} 槽位不对");
            if (Boards.Count(b => b.Id == L.Id) != 1 || L.Board is { Present: null } or { MakeLink: null }) throw new Exception($"{L.Id} 板子不对");
            sb.Append($"{L.Id} {keys.Length} 键 / hwExtra {L.HwExtra.Length};");
        }
        if (!Allowed(Probe) || !Allowed(Enter)) throw new Exception("探测 / 进直驱被拦");
        foreach (var bad in new[] { Pk(0x5D, 0xB5), Pk(0x5D, 0xBD, 0x01), Pk(0x5D, 0xB3), Pk(0x5D, 0xB4), Pk(0x5D, 0xBA, 0xC5, 0xC4, 0x03), Pk(0x5D, 0xBC, 0x01), Pk(0x5D, 0xBC, 0x01, 0x01, 0x04), Pk(0x5D, 0xB9), Pk(0x5D, 0xC0, 0x03, 0x01), Pk(0x5A, 0xBC, 0x00), Pk(0x5A, 0xBA, 0xC5, 0xC4, 0x02) })
            if (Allowed(bad)) throw new Exception("白名单放过了 " + BitConverter.ToString(bad, 0, 4));
        var off = Pk(KeyHead);
        // Start 8 is not a multiple of 16.
        off[6] = 8;
        off[7] = PerPacket;
        if (Allowed(off)) throw new Exception("起始灯号不对齐也放过了");
        // 534 = 178 LEDs × 3. Byte 63 lies past the first packet's 57-byte body.
        var tail = Packets(new byte[534], false)[0];
        tail[63] = 1;
        if (Allowed(tail)) throw new Exception("包尾不是 0 也放过了");
        foreach (var (boardName, want) in new[] { ("G713RW / ROG Strix G713RW_G713RW", L17), ("ROG Strix G614JV_G614JV", L16), ("G834JY", L18), ("G815LR", L18), ("ROG Strix SCAR 15 G533ZW_G533ZW", L15), ("G513RM", L15), ("G733QS", LG733Q), ("G733PZ", L17), ("GX550LXS", L15), ("", L17), ("FA507NV / ASUS TUF Gaming A15", L17), ("G635LX", L16) })
            if (LayoutFor(boardName) != want) throw new Exception($"主板名 {boardName} 选成了 {LayoutFor(boardName).Id},应该是 {want.Id}");
        if (!IsId("rog-laptop-16") || IsId("rog-laptopx")) throw new Exception("IsId 不对");
        return sb.ToString();
    }
}
