using System.Text.Json;
using System.Text.Json.Nodes;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 雷蛇 HID 协议。
/// 帧 90 字节：[1]=tid [5]=size [6]=class [7]=cmd，[8..87] 参数，crc=data[2..87] 异或放在 data[88]，data[89]=0。
/// </summary>
internal static class RazerKb
{
    internal const int Vid = 0x1532;
    internal const string Id = "razer-v3pro-tkl";
    internal const string Hint = "只支持插线；Windows 先退出 Razer Synapse（托盘和 Razer 开头的后台服务都要停）。灯位不对的话请用校准";

    internal const string BwV4ProHint = "只支持插线，2.4G 接收器和蓝牙不支持；Windows 必须先彻底退出 Razer Synapse（托盘里退出，再把 Razer 开头的后台服务都停掉），然后拔插一次 USB 线。停止后键盘停在最后一帧，拔插 USB 回原灯效。灯位不对的话请用校准";
    /// <summary>
    /// Falls back to Hint when the id is unknown or the model has no HintText.
    /// </summary>
    internal static string HintFor(string id) => Models.FirstOrDefault(m => m.Id == id)?.HintText ?? Hint;

    internal const byte BlLed = 5;

    private static int FeatLen(HidDevice d)
    {
        try { return d.GetMaxFeatureReportLength(); } catch { return 0; }
    }

    private static bool HasUsage(HidDevice d, uint usage)
    {
        try { return d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(usage)); }
        catch { return false; }
    }

    internal static HidDevice? Find(Model m)
    {
        try
        {
            // Only interfaces whose feature report can hold at least 91 bytes are candidates,
            // since a frame is 90 bytes.
            var own = DeviceList.Local.GetHidDevices(Vid, m.Pid).Where(d => FeatLen(d) >= 91).ToList();

            // Strict models must match both the mi_ interface and the usage. If no interface
            // matches both, the result is null rather than a looser match.
            bool strict = m.RequireIdentity || m.MouseMat || m.Pid is 0x021E or 0x022B or 0x0244;
            if (strict)
                return own.FirstOrDefault(d => (d.DevicePath ?? "").Contains($"mi_{m.Iface:D2}", StringComparison.OrdinalIgnoreCase) && HasUsage(d, m.Usage));

            // A candidate that DevGate reports busy for its path wins over the ranking below.
            var busy = own.FirstOrDefault(d => DevGate.Busy(d.DevicePath));
            if (busy is not null) return busy;

            var onIface = own.Where(d => (d.DevicePath ?? "").Contains($"mi_{m.Iface:D2}", StringComparison.OrdinalIgnoreCase)).ToList();
            // Fallback order is the right interface with the usage, then the right interface, then
            // the usage anywhere, then any candidate.
            return onIface.FirstOrDefault(d => HasUsage(d, m.Usage))
                ?? onIface.FirstOrDefault()
                ?? own.FirstOrDefault(d => HasUsage(d, m.Usage))
                ?? own.FirstOrDefault();
        }
        catch { return null; }
    }

    internal static byte[] BrightGet(byte tid) => Packet(tid, 0x0F, 0x84, 3, 1, 5);

    internal static byte[] BrightSet(byte tid, byte v) => Packet(tid, 0x0F, 0x04, 3, 0, 5, v);

    /// <summary>
    /// Bytes 0, 2 to 4 and 89 stay zero, as Allowed requires. Arguments past 80 bytes are dropped,
    /// and the checksum is written last so it covers every field.
    /// </summary>
    internal static byte[] Packet(byte tid, byte cls, byte cmd, byte size, params byte[] args)
    {
        var p = new byte[90];
        p[1] = tid; p[5] = size; p[6] = cls; p[7] = cmd;
        Array.Copy(args, 0, p, 8, Math.Min(80, args.Length));
        p[88] = Crc(p);
        return p;
    }

    /// <summary>
    /// XOR of bytes 2 to 87, so the tid at byte 1 is not covered. For BrightGet the fields 3, 0x0F,
    /// 0x84, 1, 5 give 0x8C whatever the tid.
    /// </summary>
    private static byte Crc(byte[] p) { byte x = 0; for (int i = 2; i < 88; i++) x ^= p[i]; return x; }

    /// <summary>
    /// Whitelist for every outgoing packet. Anything no rule matches returns false.
    /// </summary>
    internal static bool Allowed(byte[] p, Model m)
    {
        // Every parameter byte from offset 8+n up to 87 must be zero. n is capped at 80 so reads
        // stay inside the parameter area.
        bool ZeroFrom(int n)
        {
            for (int i = 8 + Math.Min(n, 80); i < 88; i++) if (p[i] != 0) return false;
            return true;
        }

        if (m.MouseMat && (p.Length != 90 || !m.TidOrder.Contains(p[1]) || p[6] != 0x0F || (p[7] != 0x02 && p[7] != 0x03 && p[7] != 0x82) || p[9] != 0))
            return false;
        // An identity-checked model whose tid list holds 159 keeps 159 on the fixed-tid rules
        // below, not the 128..159 rolling rules.
        bool dki = m.RequireIdentity && p.Length == 90 && p[1] == 159 && m.TidOrder.Contains((byte)159);
        if (!dki && p.Length == 90 && p[1] >= 128 && p[1] <= 159)
            return AllowedRoll(p, m);
        // Rolling-only models never pass with a tid outside 128..159.
        if (m.RollTid)
            return false;

        int R = m.Rows, C = m.Cols;
        // Apart from the 159 case, only tids 63 and 31 pass. && binds before ||, so the tid test
        // is one term.
        if (p.Length != 90 || p[0] != 0 || p[1] != 63 && p[1] != 31 && !dki || p[2] != 0 || p[3] != 0 || p[4] != 0 ||
            p[89] != 0 || p[88] != Crc(p)) return false;
        int size = p[5]; byte cls = p[6], cmd = p[7];
        if (cls == 0 && cmd == 0x82) return size == 22 && ZeroFrom(0);
        if (cls == 0 && cmd == 0x81) return size == 2 && ZeroFrom(0);
        if (cls == 0x0F && cmd == 0x82) return size == 12 && p[8] == 1 && p[9] == m.EffectLed && ZeroFrom(2);
        if (cls == 0x0F && cmd == 0x84) return size == 3 && p[8] == 1 && p[9] == 5 && ZeroFrom(2);
        // 以下 class 15
        if (cls != 0x0F || p[8] != 0) return false;
        if (cmd == 0x04) return size == 3 && p[9] == 5 && ZeroFrom(3);
        if (cmd == 0x03) // 送一行
        {
            // Row packets declare a fixed size of 71 (5 + 22*3) whatever the chunk width, except
            // 0x0C04, which declares 5 + Cols*3 (62 for 19 columns). Bytes past the colors
            // actually carried must be zero: for columns 0..21, ZeroFrom(71) checks bytes 79 to
            // 87.
            int n = m.Pid == 0x0C04 ? 5 + C * 3 : 71;
            return size == n && p[9] == 0 && p[10] < R && p[11] <= p[12] && p[12] < C && ZeroFrom(5 + (p[12] - p[11] + 1) * 3);
        }
        // p[10] selects an FxSizes entry, and the declared size must be one listed for it. Ids
        // missing from the table are refused.
        if (cmd == 0x02) return (p[9] == 0 || p[9] == 5) && FxSizes.TryGetValue(p[10], out var fss) && fss.Contains((byte)size) && ZeroFrom(size);
        return false;
    }

    /// <summary>
    /// Rules for tids 128..159. Only models with RollTid or AutoRoll get here.
    /// </summary>
    internal static bool AllowedRoll(byte[] p, Model m)
    {
        bool ZeroFrom(int n)
        {
            for (int i = 8 + Math.Min(n, 80); i < 88; i++) if (p[i] != 0) return false;
            return true;
        }

        if (!(m.RollTid || m.AutoRoll) || p.Length != 90 || p[0] != 0 || p[1] is < 128 or > 159 ||
            p[2] != 0 || p[3] != 0 || p[4] != 0 || p[89] != 0 || p[88] != Crc(p)) return false;
        int size = p[5]; byte cls = p[6], cmd = p[7];
        if (cls == 0 && cmd == 0x82) return size == 22 && ZeroFrom(0);
        if (cls == 0 && cmd == 0x81) return size == 2 && ZeroFrom(0);
        if (cls == 0x0F && cmd == 0x84) return size == 3 && p[8] == 1 && p[9] == 5 && ZeroFrom(2);
        if (cls != 0x0F || p[8] != 0) return false;
        if (cmd == 0x04) return size == 3 && p[9] == 5 && ZeroFrom(3);
        if (cmd == 0x03) // 送一行
        {
            if (p[9] != 0 || p[10] >= m.Rows || p[11] > p[12] || p[12] >= m.Cols) return false;
            // Unlike the fixed-tid rules, the declared size is exact: a full 22-column row is 5 +
            // 66 = 71, an 18-column row 59.
            int n = 5 + (p[12] - p[11] + 1) * 3;
            return size == n && ZeroFrom(n);
        }
        if (cmd == 0x02)
            return p[9] == 0 && p[10] == 8 && (size == 6 || size == 12) && ZeroFrom(size);
        return false;
    }

    internal static List<byte[]> Frame(Model md, byte tid, byte[] rgb, (int Led, int Slot)[] extra, bool roll,
        (int Led, int Slot)[]? leds = null)
    {
        int R = md.Rows, C = md.Cols, N = md.MaxLeds;
        // Missing input is black and extra input is ignored.
        var d = new byte[R * C * 3]; Array.Copy(rgb, d, Math.Min(d.Length, rgb.Length));
        if (leds != null)
        {
            // Each entry copies rgb color Led into frame position Slot. Out-of-range entries are
            // skipped, and a source beyond rgb gives black.
            foreach (var seg in leds) { int s = seg.Slot, x = seg.Led; if (s >= 0 && s < N && (s + 1) * 3 <= d.Length && x >= 0 && (x + 1) * 3 <= d.Length) for (int i = 0; i < 3; i++) d[s * 3 + i] = (x + 1) * 3 <= rgb.Length ? rgb[x * 3 + i] : (byte)0; }
            // Positions that were a source but no entry's target are cleared, so a moved color
            // doesn't show twice. The pair (5, 9) alone puts color 5 at 9 and blacks 5.
            foreach (var (s, _) in leds) if (s >= 0 && (s + 1) * 3 <= d.Length && leds.All(x => x.Slot != s)) { d[s * 3] = 0; d[s * 3 + 1] = 0; d[s * 3 + 2] = 0; }
        }
        // Runs after the remap, so a still-black position k borrows position t's color while lit
        // positions are left alone.
        foreach (var (k, t) in extra) if (k < N && t < N && d[k * 3] == 0 && d[k * 3 + 1] == 0 && d[k * 3 + 2] == 0) { d[k * 3] = d[t * 3]; d[k * 3 + 1] = d[t * 3 + 1]; d[k * 3 + 2] = d[t * 3 + 2]; }
        var f = new List<byte[]>();
        // Rolling mode sends each row whole in one packet from column 0 and declares its exact
        // size, as AllowedRoll requires.
        if (roll)
        {
            for (int r = 0; r < R; r++)
            {
                var n = new byte[5 + C * 3];
                n[2] = (byte)r; n[4] = (byte)(C - 1);
                Array.Copy(d, r * C * 3, n, 5, C * 3);
                f.Add(Packet(tid, 0x0F, 0x03, (byte)(5 + C * 3), n));
            }
            f.Add(Packet(tid, 0x0F, 0x02, 6, 0, 0, 8, 0, 1));
            return f;
        }
        // Otherwise rows go in chunks of at most 22 columns. 23 columns give 0..21 and 22..22,
        // each declared with the fixed size Allowed expects.
        for (int r = 0; r < R; r++)
            for (int c0 = 0; c0 < C; c0 += 22)
            {
                int c1 = Math.Min(c0 + 22, C) - 1;
                var n = new byte[5 + (c1 - c0 + 1) * 3];
                n[2] = (byte)r; n[3] = (byte)c0; n[4] = (byte)c1;
                Array.Copy(d, (r * C + c0) * 3, n, 5, (c1 - c0 + 1) * 3);
                // RowTid and ApplyTid override the passed tid when set.
                f.Add(Packet(md.RowTid ?? tid, 0x0F, 0x03, (byte)(md.Pid == 0x0C04 ? 5 + C * 3 : 71), n));
            }
        f.Add(Packet(md.ApplyTid ?? tid, 0x0F, 0x02, 12, 0, 0, 8));
        return f;
    }

    /// <summary>
    /// Rebuilds a set-effect packet from a stored 0x82 reply, or returns null when anything doesn't
    /// fit.
    /// </summary>
    internal static byte[]? RestorePacket(Model m, byte tid, byte[] e)
    {
        if (e is not { Length: >= 90 } || e[0] != 2 || e[6] != 0x0F || e[7] != 0x82
            || (e[8] != 0 && e[8] != 1) || e[9] != m.EffectLed) return null;
        // Only 0x0C04 also checks the tid and checksum.
        if (m.Pid == 0x0C04 && (e[1] != tid || e[88] != Crc(e))) return null;
        byte sc = e[10];
        // Effect 8 and ids missing from FxSizes are never restored.
        if (sc == 8 || !FxSizes.TryGetValue(sc, out var fs)) return null;
        // Keeps the stored size if listed, else the only listed size, else gives up. Effect 0
        // stored as 7 becomes 6, and effect 2 stored as 7 is refused.
        byte size = fs.Contains(e[5]) ? e[5] : fs.Length == 1 ? fs[0] : (byte)0;
        if (size == 0) return null;
        var f = new byte[size];
        // f[0] stays 0, so byte 8 of the packet is 0 and e[9] onward land at byte 9.
        Array.Copy(e, 9, f, 1, size - 1);
        var pkt = Packet(tid, 0x0F, 0x02, size, f);
        // The rebuilt packet must still pass the whitelist.
        return Allowed(pkt, m) ? pkt : null;
    }

    /// <summary>
    /// Throws on the first failing model and otherwise returns a summary line.
    /// </summary>
    internal static string SelfTest()
    {
        var notes = new List<string>();
        foreach (var md in Models)
        {
            var keysL = CMK87.Load(md.Map).Item1;
            var leds = LoadLeds(md.Map);
            if (keysL.Length == 0)
                throw new Exception(md.Id + " 灯表 " + md.Map + " 读不到");
            // Slots must lie in 0..127 because the sample buffer below holds 128 colors.
            if (keysL.Any(k => k.Slot < 0 || k.Slot >= 128))
                throw new Exception($"{md.Id} 有键槽位 ≥ 128:" + string.Join(" ", keysL.Where(k => k.Slot >= 128).Select(k => k.Name + k.Slot)));
            if (keysL.Select(k => k.Slot).Distinct().Count() != keysL.Length)
                throw new Exception(md.Id + " 槽位重复");
            // Where each key ends up after the remap. These positions must be distinct and inside
            // both MaxLeds and Rows*Cols.
            var posOf = keysL.ToDictionary(k => k.Slot, k => leds.Any(x => x.Led == k.Slot) ? leds.First(x => x.Led == k.Slot).Slot : k.Slot);
            if (posOf.Values.Distinct().Count() != posOf.Count || posOf.Values.Any(l => l >= md.MaxLeds || l >= md.Rows * md.Cols))
                throw new Exception(md.Id + " 换号后灯号重复 / 越界");
            var sample = new byte[128 * 3];
            // Red is slot+1 (1..128), so every key gets its own color and none is black.
            foreach (var k in keysL) { sample[k.Slot * 3] = (byte)(k.Slot + 1); sample[k.Slot * 3 + 1] = 90; sample[k.Slot * 3 + 2] = 165; }
            foreach (var roll in new[] { false, true })
            {
                // Each model is tested only in the modes it can run: rolling for RollTid or
                // AutoRoll, fixed unless RollTid.
                if (roll && !(md.RollTid || md.AutoRoll)) continue;
                if (!roll && md.RollTid) continue;
                byte tid = roll ? (byte)128 : md.TidOrder[0];
                var pkts = Frame(md, tid, sample, Array.Empty<(int, int)>(), roll, leds.Length is not 0 ? leds : null);
                var shown = new byte[md.Rows * md.Cols * 3];
                foreach (var p in pkts)
                {
                    if (!Allowed(p, md)) throw new Exception($"{md.Id} {(roll ? "轮转" : "固定 tid")} 有包过不了白名单:{p[6]:X2} {p[7]:X2}");
                    // Rebuilds the shown image from row packets: row at byte 10, columns at 11 and
                    // 12, colors from 13.
                    if (p[6] == 0x0F && p[7] == 0x03) { int row = p[10], c0 = p[11], c1 = p[12]; Array.Copy(p, 13, shown, (row * md.Cols + c0) * 3, (c1 - c0 + 1) * 3); }
                }
                int sentRows = pkts.Where(p => p[6] == 0x0F && p[7] == 0x03).Select(p => p[10]).Distinct().Count();
                if (sentRows != md.Rows) throw new Exception($"{md.Id} 只发了 {sentRows} / {md.Rows} 行");
                foreach (var k in keysL)
                { int pos = posOf[k.Slot]; if (shown[pos * 3] != k.Slot + 1 || shown[pos * 3 + 1] != 90 || shown[pos * 3 + 2] != 165) throw new Exception($"{md.Id} {k.Name}(槽 {k.Slot} → 灯 {pos})颜色没发到"); }
                // Every Led in the remap list must end black.
                foreach (var (led, _) in leds) { if (shown[led * 3] != 0 || shown[led * 3 + 1] != 0 || shown[led * 3 + 2] != 0) throw new Exception($"{md.Id} 空槽 {led} 没清黑"); }
            }
            if (leds.Length > 0) notes.Add($"{md.Pid:X4} 换号 {leds.Length} 颗(最大灯号 {leds.Max(x => x.Slot)})");
        }

        const int V4TKL = 0x02D7;
        var v4tkl = Models.First(x => x.Pid == V4TKL);
        var bw = CMK87.Load(v4tkl.Map).Item1.ToDictionary(k => k.Name, k => k.Slot);
        // These values are the model's defaults plus its SrgbFwRoll entry, so changing any of them
        // fails here.
        if (!v4tkl.AutoRoll || v4tkl.RollTid || v4tkl.TidOrder[0] != 31 || v4tkl.Iface != 3 || v4tkl.Usage != 0xC0001)
            throw new Exception("razer-bw-v4tkl tid / 接口不对");
        // Slot = row*22 + column. Esc 2 is row 0 column 2, Right 127 is row 5 column 17, and
        // M1..M6 sit in column 0 of rows 5..0 (M1 = 110, M6 = 0).
        if (bw["Esc"] != 2 || bw["RShift"] != 101 || bw["Right"] != 127
            || Enumerable.Range(1, 6).Any(i => bw[$"M{i}"] != (6 - i) * 22))
            throw new Exception("razer-bw-v4tkl 灯表列号不对");
        if (!Boards.First(b => b.Id == v4tkl.Id).TagMatches("VID_1532&PID_02D7"))
            throw new Exception("razer-bw-v4tkl DeviceTag 对不上,LampArray 不会让");
        notes.Add($"{V4TKL:X4} {bw.Count} 键 AutoRoll");

        return $"雷蛇自检通过:{Models.Length} 个型号;" + string.Join(",", notes);
    }

    internal static Board Board => Boards[0];

    /// <summary>
    /// Entries come back as (slot, led), with led defaulting to slot. Identical pairs and slots
    /// outside 0..127 are dropped. A missing resource or bad JSON gives an empty list, meaning no
    /// remap.
    /// </summary>
    internal static (int Led, int Slot)[] LoadLeds(string resource)
    {
        try
        {
            using var s = KeyMap.Resource(resource);
            if (s is null) return Array.Empty<(int, int)>();
            return JsonNode.Parse(s)!["keys"]!.AsArray().Select(n => (n!["slot"]!.GetValue<int>(), n["led"]?.GetValue<int>() ?? n["slot"]!.GetValue<int>()))
                .Where(x => x.Item1 != x.Item2 && x.Item1 is >= 0 and < 128).ToArray();
        }
        catch { return Array.Empty<(int, int)>(); }
    }

    static Board MakeBoard(Model m)
    {
        var map = CMK87.Load(m.Map);
        var leds = LoadLeds(m.Map);
        // The key map and remap list are loaded once here and shared by every link this board
        // creates. Present searches devices on every call.
        return new Board
        {
            Id = m.Id,
            Title = m.Title,
            P = "lights." + m.Id + ".",
            DeviceTag = $"VID_1532&PID_{m.Pid:X4}",
            Keys = map.Item1,
            Leds = m.MaxLeds,
            MakeLink = () => new RazerKbLink(m, map.Item2, leds, map.Item1),
            Present = () => Find(m) is not null,
        };
    }

    /// <summary>
    /// Listed models get AutoRoll unless they need identity checks or use RollTid.
    /// </summary>
    internal static readonly HashSet<int> SrgbFwRoll = new()
    {
        0x02EA, 0x02A7, 0x0292, 0x0295, 0x02A6, 0x02CF, 0x02D0, 0x02E5, 0x02B1, 0x0258,
        0x0A24, 0x024E, 0x02B0, 0x0257, 0x026C, 0x026B, 0x0293, 0x028D, 0x02A5, 0x02D7,
    };

    /// <summary>
    /// Omitted arguments default to tids 31 then 63, interface 3 and usage 0xC0001. A true after
    /// the usage sets RollTid, and those entries list only tid 128.
    /// </summary>
    internal static readonly Model[] Models = new Model[]
    {
        new(0x02A7, "razer-v3pro-tkl", "雷蛇猎魂光蛛 V3 Pro TKL", 6, 22, 128, "razer_v3pro_tkl_map.json"),
        new(0x0241, "razer-bw-2019", "雷蛇 黑寡妇蜘蛛 2019 · 有线测试", 6, 22, 131, "tuner_razer_bw_0241_map.json", new byte[] { 63, 31 }, 2, 0x10002, RowTid: 63, ApplyTid: 63),
        new(0x025A, "razer-bw-v3pro-wired", "雷蛇 黑寡妇蜘蛛 V3 Pro · 有线测试", 6, 22, 130, "tuner_razer_bw_025a_map.json", new byte[] { 63, 31 }, 2, 0x10002, RowTid: 31, ApplyTid: 63),
        new(0x021E, "razer-ornata-chroma", "雷蛇 Ornata Chroma · 有线测试", 6, 22, 131, "tuner_razer_ornata_021e_map.json", new byte[] { 63 }, 2, 0x10002, RowTid: 63, ApplyTid: 63),
        new(0x0244, "razer-tartarus-pro", "雷蛇 Tartarus Pro · 有线测试", 1, 21, 21, "tuner_razer_tartarus_0244_map.json", new byte[] { 31 }, 2, 0x10002, RowTid: 31, ApplyTid: 31),
        new(0x022B, "razer-tartarus-v2", "雷蛇 Tartarus V2 · 有线测试", 4, 6, 24, "tuner_razer_tartarus_022b_map.json", new byte[] { 31 }, 2, 0x10002, RowTid: 31, ApplyTid: 31),
        new(0x0C04, "razer-firefly-v2", "雷蛇 烈焰神虫 V2 鼠标垫 · 测试", 1, 19, 19, "razer_firefly_v2_map.json", new byte[] { 63, 31 }, 0, 0x10002, HintText: "有线鼠标垫，使用 19 个周边灯区；退出前尝试恢复可读的原灯效。"),
        new(0x0C08, "razer-firefly-v2-pro", "雷蛇 烈焰神虫 V2 专业版 鼠标垫", 1, 17, 17, "razer_firefly_v2_pro_map.json", new byte[] { 63 }, 0, 0x10002, HintText: "有线鼠标垫，使用 17 个协议灯位；退出前尝试恢复可读的原灯效。"),
        new(0x0292, "razer-dsv2pro", "雷蛇噬魂金蝎 V2 Pro · 测试", 6, 22, 132, "razer_dsv2pro_map.json", new byte[] { 63, 31 }, 3),
        new(0x0295, "razer-dsv2", "雷蛇噬魂金蝎 V2 · 测试", 6, 22, 132, "razer_dsv2pro_map.json", new byte[] { 63, 31 }, 3),
        new(0x0298, "razer-dsv2pro-tkl", "雷蛇噬魂金蝎 V2 Pro TKL · 测试", 6, 17, 102, "razer_dsv2pro_tkl_map.json", new byte[] { 63, 31 }, 3),
        new(0x02A6, "razer-v3pro", "雷蛇猎魂光蛛 V3 Pro · 测试", 6, 22, 132, "razer_huntsman_v3pro_map.json"),
        new(0x02CF, "razer-v3pro-8k", "雷蛇猎魂光蛛 V3 Pro 8KHz · 测试", 6, 22, 132, "razer_huntsman_v3pro_map.json"),
        new(0x02EA, "razer-v3he-tkl", "雷蛇猎魂磁蛛 V3 HE TKL 8KHz · 测试", 6, 22, 128, "razer_v3pro_tkl_map.json"),
        new(0x02D0, "razer-v3pro-tkl-8k", "雷蛇猎魂光蛛 V3 Pro TKL 8KHz · 测试", 6, 22, 128, "razer_v3pro_tkl_map.json"),
        new(0x02E5, "razer-v3pro-tkl-8k-b", "雷蛇猎魂光蛛 V3 Pro TKL 8KHz · 测试", 6, 22, 128, "razer_v3pro_tkl_map.json"),
        new(0x02B1, "razer-v3x-tkl", "雷蛇猎魂光蛛 V3 X TKL · 测试", 6, 18, 108, "razer_v3x_tkl_map.json", null, 2, 0x10002),
        new(0x0258, "razer-bw-v3mini", "雷蛇黑寡妇蜘蛛 V3 Mini · 测试", 5, 16, 80, "razer_bw_v3mini_map.json"),
        new(0x0A24, "razer-bw-v3tkl", "雷蛇黑寡妇蜘蛛 V3 TKL · 测试", 6, 18, 108, "razer_bw_v3tkl_map.json", null, 2, 0x10002),
        new(0x024E, "razer-bw-v3", "雷蛇黑寡妇蜘蛛 V3 · 测试", 6, 22, 132, "razer_bw_v3_map.json"),
        new(0x02B0, "razer-v3pro-mini", "雷蛇猎魂光蛛 V3 Pro Mini · 测试", 5, 15, 75, "razer_huntsman_v3pro_mini_map.json"),
        new(0x0257, "razer-huntsman-mini", "雷蛇猎魂光蛛 Mini · 测试", 5, 15, 75, "razer_huntsman_mini_map.json", new byte[] { 63, 31 }, 2, 0x10002),
        new(0x026C, "razer-huntsman-v2", "雷蛇猎魂光蛛 V2 · 测试", 6, 22, 132, "razer_huntsman_v2_map.json"),
        new(0x026B, "razer-huntsman-v2-tkl", "雷蛇猎魂光蛛 V2 TKL · 测试", 6, 17, 102, "razer_dsv2pro_tkl_map.json"),
        new(0x02B3, "razer-bw-v4pro75", "雷蛇 黑寡妇蜘蛛 V4 Pro 75% · 测试", 6, 18, 108, "razer_bw_v4pro_map.json", new byte[] { 128 }, 3, 0xC0001, true, BwV4ProHint),
        new(0x0287, "razer-bw-v4", "雷蛇 黑寡妇蜘蛛 V4 · 测试", 7, 23, 161, "razer_bw_v4_map.json", new byte[] { 128 }, 3, 0xC0001, true, BwV4ProHint),
        new(0x028D, "razer-bw-v4pro", "雷蛇 黑寡妇蜘蛛 V4 Pro · 测试", 8, 23, 184, "razer_bw_v4pro_full_map.json", HintText: BwV4ProHint),
        new(0x02A5, "razer-bw-v4-75", "雷蛇 黑寡妇蜘蛛 V4 75% · 测试", 7, 18, 126, "razer_bw_v4_75_map.json", HintText: BwV4ProHint),
        new(0x0293, "razer-bw-v4x", "雷蛇 黑寡妇蜘蛛 V4 X · 测试", 6, 22, 132, "razer_bw_v4x_map.json", null, 2, 0x10002),
        new(0x02D7, "razer-bw-v4tkl", "雷蛇 黑寡妇蜘蛛 V4 TKL · 测试", 6, 22, 128, "razer_bw_v4tkl_map.json", HintText: BwV4ProHint),
        new(0x022C, "razer-cynosa-pro", "雷蛇 萨诺狼蛛幻彩专业版 Cynosa Chroma Pro · 测试", 7, 25, 175, "razer_cynosa_pro_map.json", new byte[] { 63 }, 2, 0x10002),
    }.Concat(TunerRazerCatalog.Models).ToArray();

    /// <summary>
    /// Declared sizes accepted for each effect id at byte 10.
    /// </summary>
    private static readonly Dictionary<byte, byte[]> FxSizes = new()
    {
        [0] = new byte[] { 6 }, [1] = new byte[] { 9 }, [2] = new byte[] { 6, 9, 12 },
        [3] = new byte[] { 6 }, [4] = new byte[] { 6 }, [5] = new byte[] { 9 },
        [7] = new byte[] { 6, 9, 12 }, [8] = new byte[] { 6, 12 }, [10] = new byte[] { 6 },
    };

    /// <param name="HintText">型号相关提示（插线、是否停服务等）；null 则用 Hint.</param>
    internal sealed record Model(int Pid, string Id, string Title, int Rows, int Cols, int MaxLeds,
        string Map, byte[]? Tids = null, int Iface = 3, uint Usage = 0xC0001, bool RollTid = false, string? HintText = null, byte? RowTid = null, byte? ApplyTid = null)
    {
        public int Pid { get; init; } = Pid;
        public string Id { get; init; } = Id;
        public string Title { get; init; } = Title;
        public int Rows { get; init; } = Rows;
        public int Cols { get; init; } = Cols;
        public int MaxLeds { get; init; } = MaxLeds;
        public string Map { get; init; } = Map;
        public byte[]? Tids { get; init; } = Tids;
        public int Iface { get; init; } = Iface;
        public uint Usage { get; init; } = Usage;
        public bool RollTid { get; init; } = RollTid;
        public string? HintText { get; init; } = HintText;
        public byte? RowTid { get; init; } = RowTid;
        public byte? ApplyTid { get; init; } = ApplyTid;
        public bool RequireIdentity => Pid is 0x023E or 0x02C9 or 0x02D2 or 0x02D4 ||
            TunerRazerCatalog.Receivers.Contains(Pid);
        public bool FireflyPro => Pid == 0x0C08;
        public bool MouseMat => Pid is 0x0C04 or 0x0C08;
        /// <summary>
        /// Byte 9 of 0x82 packets and of stored effects must equal this.
        /// </summary>
        public byte EffectLed => MouseMat || Pid is 0x022B or 0x0244 ? (byte)0 : (byte)5;
        /// <summary>
        /// Ordered list. SelfTest uses the first entry for fixed-tid frames.
        /// </summary>
        public byte[] TidOrder => Tids ?? new byte[] { 31, 63 };
        /// <summary>
        /// Identity-checked and RollTid models never roll automatically.
        /// </summary>
        public bool AutoRoll => !RequireIdentity && !RollTid &&
            (RazerKb.SrgbFwRoll.Contains(Pid) || TunerRazerCatalog.AutoRoll(Pid));
        public (byte Maj, byte Min) FwMin => Pid != 0x0A24 ? ((byte)1, (byte)5) : ((byte)1, (byte)3);
        public bool RollIfNoFw => Pid is 0x028D or 0x02A5;
    }

    /// <summary>
    /// Must stay below Models, because static initializers run in textual order and placed earlier
    /// it would read Models as null.
    /// </summary>
    internal static readonly Board[] Boards = Models.Select(MakeBoard).ToArray();
}
