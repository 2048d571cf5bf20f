namespace DeviceBattery;

static class Mad60Q
{
    public const int Vid = 0x28E9, Pid = 0x3213;
    public const int LayoutN = 283;
    public const byte Rid = 6;                   // feature report id
    public const uint Usage = 0xFF870020;        // vendor collection
    public const uint BootUsage = 0xFF870030;
    const string BlendKey = "lights.mad60q.ledBlend";

    public static void Next1201SelfTest()
    {
        // The first failed check throws, so later checks do not run.
        static void Check(bool ok, string why) { if (!ok) throw new InvalidDataException(why); }
        var old = UnitMap.Load("mad60he_map.json").Keys;
        // Slots 66..69 must carry codes 230, 101, 228, 0 in that order.
        Check(new[] { 230, 101, 228, 0 }.SequenceEqual(Enumerable.Range(66, 4)
            .Select(slot => old.Single(k => k.Slot == slot).Code)), "MAD60 HE physical bottom codes");
        Check(KeyFit.HeartShape(old).Tip == 66, "MAD60 HE heart tip must be physical RAlt66");
        SpaceSegments backSeg;
        Fgg2Model backModel;
        SpaceSegments validSeg;
        (KeySlot[] Keys, int Max)[] maps =
        [
            (Map.Keys, 57), (Mad60V2Map.Keys, 57), (TitanMap.Keys, 62),
            (Mad75SingleMap.Keys, 78), (Mad75DualMap.Keys, 78),
            (UnitMap.Load("nano68pro_arb_map.json").Keys, 33),
            (UnitMap.Load("tuner_mad68he_legacy_map.json").Keys, 69),
        ];
        // In each map, the slot equal to Max must exist exactly once (Single throws otherwise),
        // hold code 230, and be the heart tip.
        foreach (var spec in maps)
        {
            Check(spec.Keys.Single(k => k.Slot == spec.Max).Code == 230, "MAD family RAlt identity");
            Check(KeyFit.HeartShape(spec.Keys).Tip == spec.Max, "MAD family heart tip");
        }
        var nano = Fgg2Model.Nano68V2;
        Check(Nano68V2Board.DeviceTag == "VID_28E9&PID_32C4" && Nano68V2Map.Keys.Length == 68 && nano.Pid == 0x32C4 &&
              nano.LayoutN == 72 && nano.Blend.Length == 72 && nano.FullFrames && !nano.Tuned &&
              nano.Lower.Length == 0 && nano.PaceMs == 33, "NANO68 V2 identity/model");
        Check(KeyFit.HeartShape(Nano68V2Board.Keys).Tip == 62 &&
              Enumerable.Range(61, 5).Select(i => nano.Blend[i].Single().Item1)
                  .SequenceEqual(Fgg2Model.Nano68V2SpaceSlots), "NANO68 V2 heart/Space");
        backSeg = SpaceSegments.For("nano68v2");
        Check(backSeg != null && backSeg.Slots.SequenceEqual(Fgg2Model.Nano68V2SpaceSlots),
            "NANO68 V2 segment rendering");
        backModel = Fgg2Model.Nano68V2B;
        validSeg = SpaceSegments.For("nano68v2-32b7");
        Check(Nano68V2BBoard.DeviceTag == "VID_28E9&PID_32B7" && backModel.Pid == 0x32B7 &&
              backModel.LayoutN == 72 && backModel.Blend.Length == 72 && Nano68V2BBoard.P == Nano68V2Board.P &&
              validSeg != null && validSeg.Slots.SequenceEqual(Fgg2Model.Nano68V2SpaceSlots), "NANO68 V2 32B7 identity/Space");
        Check(Titan75TurboBoards.Length == 2 && Titan75TurboBoards.Select(b => b.Id).Distinct().Count() == 2, "TITAN75 two IDs");
        foreach (var pid in Fgg2Model.Titan75TurboPids)
        {
            var s = Fgg2Model.Titan75Turbo(pid);
            Check(s.LayoutN == 86 && s.Blend.Length == 86 && s.Pid == pid && !s.Tuned && s.FullFrames &&
                s.Lower.Length == 0 && s.PaceMs == 33 && s.KeepAlive == 0.2, "TITAN75 model");
            Check(Titan75TurboMap.Keys.Length == 82 && Titan75TurboMap.Max == 82 &&
                KeyFit.HeartShape(Titan75TurboBoards.First(b => b.DeviceTag.EndsWith(pid.ToString("X4"))).Keys).Tip == 76, "TITAN75 keys/heart");
            // The first PID's board id has no suffix, so the lookup has to branch on the id
            // format.
            Check(SpaceSegments.For(pid == 0x3242 ? "titan75turbo" : "titan75turbo-32c0").Slots.SequenceEqual(Fgg2Model.Titan75TurboSpaceSlots),
                "TITAN75 segment rendering");
            {
                var slots = Fgg2Model.Titan75TurboSpaceSlots;
                Check(Enumerable.Range(75, 5).Select(i => s.Blend[i].Single().Item1).SequenceEqual(slots), "TITAN75 Space sources");

                // 37 and 86 share no factor, so 100 + (i*37) % 86 is a permutation of LEDs
                // 100..185. This proves Apply follows the lamp table rather than the identity
                // order. The highest LED, 185, fits the 186-LED frame.
                var lamps = Enumerable.Range(0, 86).Select(i => Mad60QBlend.Make(100 + (i * 37) % 86, s.Blend[i])!.Value).ToArray();
                // Each slot's red value is slot + 30 (at most 157), so every LED shows which
                // source slot fed it.
                var light = new byte[128 * 3]; for (int slot = 0; slot < 128; slot++) light[slot * 3] = (byte)(slot + 30);
                var frame = new byte[186 * 3];
                Mad60QBlend.Apply(light, lamps, false, frame, false);
                Check(Enumerable.Range(0, 86).All(i => frame[lamps[i].Led * 3] == s.Blend[i].Single().Item1 + 30), "TITAN75 runtime table permutation");
                Array.Clear(light);
                // Only source slots 74 and 76 are lit. All five Space lamps must stay at zero.
                light[74 * 3] = 255; light[76 * 3] = 255;
                Mad60QBlend.Apply(light, lamps, false, frame, false);
                Check(Enumerable.Range(75, 5).All(i => frame[lamps[i].Led * 3] == 0), "TITAN75 Alt cannot bleed into Space");
            }
        }
        {
            var d = Fgg2Model.Titan75TurboDual;
            var b = Titan75TurboDualBoard;
            Check(b.Id == "titan75turbo-dual" && b.DeviceTag == "VID_28E9&PID_327F" && b.P != Titan75TurboBoards[0].P &&
                d.Pid == 0x327F && d.LayoutN == 172 && d.Blend.Length == 172 && d.Lower.Length == 172 &&
                d.Lower.Count(x => x) == 86 && !d.Tuned && d.FullFrames && d.PaceMs == 33 && d.KeepAlive == 0.2 &&
                d.Lower.Length != 0 && d.Lower.Any(x => x) && d.Lower.Any(x => !x), "TITAN75 Dual model");
            Check(Titan75TurboDualMap.Keys.Length == 82 && Titan75TurboDualMap.Max == 82 &&
                Titan75TurboDualMap.Keys.Select(k => (k.Slot, k.Code)).SequenceEqual(Titan75TurboMap.Keys.Select(k => (k.Slot, k.Code))) &&
                KeyFit.HeartShape(b.Keys).Tip == 76, "TITAN75 Dual keys = single 82");
            Check(d.Blend[0].Single().Item1 == 0 && d.Blend[14].Single().Item1 == 0 && !d.Lower[0] && d.Lower[14], "TITAN75 Dual Esc upper 0 / lower 14");
            Check(SpaceSegments.For("titan75turbo-dual").Slots.SequenceEqual(Fgg2Model.Titan75TurboSpaceSlots), "TITAN75 Dual segment rendering");
            // Exactly ten entries use a Space slot: the five upper ones first, then the five lower
            // ones, each in Space slot order.
            var backs = Enumerable.Range(0, 172).Where(n => Fgg2Model.Titan75TurboSpaceSlots.Contains(d.Blend[n].Single().Item1)).ToArray();
            Check(backs.Length == 10 && backs.Take(5).Select(n => d.Blend[n].Single().Item1)
                    .SequenceEqual(Fgg2Model.Titan75TurboSpaceSlots) &&
                backs.Skip(5).Select(n => d.Blend[n].Single().Item1)
                    .SequenceEqual(Fgg2Model.Titan75TurboSpaceSlots) &&
                backs.Take(5).All(n => !d.Lower[n]) && backs.Skip(5).All(n => d.Lower[n]),
                "TITAN75 Dual Space 5 upper + 5 lower");
            int up = 0, dn = 86;
            // Upper entries are numbered from 0 in order and lower entries from 86. For example,
            // entry 0 (Esc upper) maps to LED 0 and entry 14 (Esc lower) maps to LED 86.
            var table = Enumerable.Range(0, 172).Select(n => d.Lower[n] ? dn++ : up++).ToArray();
            Check(table.Take(16).SequenceEqual(Enumerable.Range(0, 14).Concat(new[] { 86, 87 })),
                "TITAN75 Dual table head 0..13,86,87");
            var lm = Enumerable.Range(0, 172).Select(n => Mad60QBlend.Make(table[n], d.Blend[n])!.Value).ToArray();
            var lower = Enumerable.Range(0, 172).Where(n => d.Lower[n]).Select(n => lm[n]).ToArray();
            var l1 = new byte[128 * 3]; var l2 = new byte[128 * 3];
            // Main frames write red as slot + 10 and alt frames write green as slot + 50, so the
            // check can tell which pass set each LED.
            for (int slot = 0; slot < 128; slot++) { l1[slot * 3] = (byte)(slot + 10); l2[slot * 3 + 1] = (byte)(slot + 50); }
            var out3 = new byte[516];
            // The alt pass runs second and only over lower lamps. Lower LEDs must end with red 0,
            // so that pass replaces their whole colour.
            Mad60QBlend.Apply(l1, lm, false, out3, false); Mad60QBlend.Apply(l2, lower, false, out3, false);
            Check(Enumerable.Range(0, 172).All(n => d.Lower[n]
                ? out3[table[n] * 3] == 0 && out3[table[n] * 3 + 1] == d.Blend[n].Single().Item1 + 50
                : out3[table[n] * 3] == d.Blend[n].Single().Item1 + 10 && out3[table[n] * 3 + 1] == 0),
                "TITAN75 Dual upper = main / lower = alt");
            // Adding the dual model must leave the single models at 86 LEDs with no Lower, and
            // must not add 0x327F to their PID list.
            Check(Fgg2Model.Titan75TurboPids.All(p => Fgg2Model.Titan75Turbo(p).Lower.Length == 0 && Fgg2Model.Titan75Turbo(p).LayoutN == 86) &&
                !Fgg2Model.Titan75TurboPids.Contains(0x327F), "TITAN75 single untouched");
        }
        Console.WriteLine("MAD family bottom identity/heart + TITAN75 82/86 + TITAN75 Dual 327F 172, runtime LED mapping, Space five positions: passed (no HID)");
    }

    /// <summary>
    /// These are read from Settings on every access. Blend defaults to on; full frames and linear
    /// default to off.
    /// </summary>
    public static bool BlendOn { get => Settings.Bool(BlendKey, true); set => Settings.Set(BlendKey, value); }
    public static bool FullFrames => Settings.Bool("lights.mad60q.fullFrames", false);
    public static bool Linear => Settings.Bool("lights.mad60q.linear", false);
    // 灯条模块能力应答：16 字节，以 "LT68S106" 开头
    public static bool TitanStripCapability(byte[] b) => b.Length == 16 &&
        b.AsSpan(0, 11).SequenceEqual(new byte[] { 0x4c, 0x54, 0x36, 0x38, 0x53, 0x31, 0x30, 0x36, 0x01, 0x90, 0x14 }) &&
        b[11] <= 0x01 && b.AsSpan(12, 4).SequenceEqual(new byte[] { 0x01, 0x00, 0x00, 0xa5 });

    // blend 数据缺失 → 每颗纯 [slot,1.0]
    public static ValueTuple<int, double>[][] LoadBlend(string name)
    {
        try
        {
            using var st = KeyMap.Resource(name);
            if (st == null) return Array.Empty<ValueTuple<int, double>[]>();
            var j = System.Text.Json.Nodes.JsonNode.Parse(st)!;
            // blend 混合 / entries 纯插座
            if (j["blend"] is System.Text.Json.Nodes.JsonArray blend)
                return blend.Select(e => e!.AsArray().Select(x => (x![0]!.GetValue<int>(), x[1]!.GetValue<double>())).ToArray()).ToArray();
            return j["entries"]?.AsArray().Select(n => new ValueTuple<int, double>[] { (n!.GetValue<int>(), 1.0) }).ToArray()
                ?? Array.Empty<ValueTuple<int, double>[]>();
        }
        catch { return Array.Empty<ValueTuple<int, double>[]>(); }
    }
    // 同上：可选 lower 数组，缺失退化为"同插座中点前半=上"
    public static bool[] LoadLower(string name)
    {
        try
        {
            using var st = KeyMap.Resource(name);
            // A missing resource, a parse failure or no usable key all give an empty array.
            // Nothing is thrown.
            if (st == null) return Array.Empty<bool>();
            var j = System.Text.Json.Nodes.JsonNode.Parse(st)!;
            // An explicit lower array wins over the entries fallback. Any nonzero value means
            // lower.
            if (j["lower"] is System.Text.Json.Nodes.JsonArray arr)
                return arr.Select(n => n!.GetValue<int>() != 0).ToArray();
            var e = j["entries"]?.AsArray().Select(n => n!.GetValue<int>()).ToArray();
            if (e == null) return Array.Empty<bool>();
            var tot = e.GroupBy(x => x).ToDictionary(g => g.Key, g => g.Count());
            var seen = new Dictionary<int, int>();
            // p counts earlier occurrences of the same socket. An entry is lower once p >= half
            // its total. With two occurrences, the first is upper and the second lower. A socket
            // seen once is always upper. With three, only the third is lower.
            return e.Select(x => { seen.TryGetValue(x, out int p); seen[x] = p + 1; return p >= tot[x] / 2.0; }).ToArray();
        }
        catch { return Array.Empty<bool>(); }
    }

    public static HidSharp.HidDevice? Find(int pid = Pid)
    {
        try
        {
            // Any failure while enumerating is reported as no device, so Present returns false
            // instead of throwing.
            return HidFind.Find(Vid, pid, Usage, null, null,
                // 只用不带 BootUsage 的通道
                d =>
                {
                    // If the descriptor cannot be read, the interface is skipped rather than risk
                    // the boot channel.
                    try { return !d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(BootUsage)); }
                    catch { return false; }
                });
        }
        catch { return null; }
    }

    /// <summary>
    /// This parameterless overload exists so it can be assigned directly to Board.Present.
    /// </summary>
    public static bool Present() => Find(Pid) != null;

    public static bool Present(int pid) => Find(pid) != null;

    /// <summary>
    /// These strip command ids are not in Allowed. Pkt accepts them only with titanStrip.
    /// </summary>
    const int BootDownlight48 = 0x2C, BootDownlight48Data = 0x2D, BootDownlight48Apply = 0x2E;

    // 64B 输出报文：[0]=report id，[1]=cmd，[2..3]=addr，[4]=len，[5..6]=校验和，[8..]=数据
    public static void Pkt(byte[] p, byte cmd, int addr, int len, ReadOnlySpan<byte> data, bool titanStrip = false)
    {
        // Strip boot commands are exempt from the whitelist only when titanStrip is set. Without
        // the flag, 0x2C..0x2E fall through to the Allowed check and are rejected.
        bool bootStrip = titanStrip && cmd is BootDownlight48 or BootDownlight48Data or BootDownlight48Apply;
        if (addr < 0 || addr > 0xFFFF || len < 0 || len > 56 || data.Length > len)
            throw new InvalidOperationException("包范围无效");
        if (bootStrip)
        {
            int bootLimit = cmd == BootDownlight48Data ? 128 : cmd == BootDownlight48 ? 16 : 60;
            // Written as len > limit - addr so that addr + len <= limit holds without adding.
            // Apply must carry exactly len data bytes (len > 0). The other two strip commands must
            // carry no data at all.
            if (addr > bootLimit || len > bootLimit - addr
                || (cmd == BootDownlight48Apply ? len == 0 || !(data.Length == len) : data.Length != 0))
                throw new InvalidOperationException("灯条包范围无效");
        }
        if (Array.IndexOf(Allowed, cmd) < 0 && !bootStrip) throw new InvalidOperationException($"拒绝发送 0x{cmd:X2}(不在白名单)");
        // Data starts at offset 8, so 56 bytes is the most that fits in the 64-byte buffer. A
        // buffer of any other size is rejected.
        if (data.Length > 56 || len > 56 || p.Length != 64) throw new InvalidOperationException("包太长");
        // Clearing first zeroes byte 7, the unused tail and the checksum bytes, so p[5] and p[6]
        // add nothing to the sum below.
        Array.Clear(p);
        p[0] = Rid; p[1] = cmd;
        p[2] = (byte)addr; p[3] = (byte)(addr >> 8); p[4] = (byte)len;
        data.CopyTo(p.AsSpan(8));
        int s = 0; for (int i = 1; i < 64; i++) s += p[i];       // 校验和 = p[1..63] 之和
        // The checksum is stored little-endian, like addr. The sum is at most 63 * 255 = 16065, so
        // it always fits in 16 bits. For cmd 0x12 with addr 0, len 0 and no data, p[5] = 0x12 and
        // p[6] = 0.
        p[5] = (byte)s; p[6] = (byte)(s >> 8);
    }

    // 白名单：18/33/29/30
    public static readonly byte[] Allowed = { 0x12, 0x21, 0x1D, 0x1E };

    /// <summary>
    /// Static fields initialise in textual order. The maps must stay above the Board fields that
    /// read their Keys and Max.
    /// </summary>
    public static readonly (KeySlot[] Keys, int Max, (int Slot, int Code)[] Opt) Map = UnitMap.Load("mad60q_map.json");
    public static readonly ValueTuple<int, double>[][] Blend = LoadBlend("mad60q_map.json");

    public static readonly (KeySlot[] Keys, int Max, (int Slot, int Code)[] Opt) Nano68V2Map = UnitMap.Load("nano68v2_map.json");
    public static readonly (KeySlot[] Keys, int Max, (int Slot, int Code)[] Opt) Titan75TurboMap = UnitMap.Load("titan75turbo_map.json");
    public static readonly (KeySlot[] Keys, int Max, (int Slot, int Code)[] Opt) Titan75TurboDualMap = UnitMap.Load("titan75turbodual_map.json");
    public static readonly (KeySlot[] Keys, int Max, (int Slot, int Code)[] Opt) TitanMap = UnitMap.Load("titan68_map.json");
    public static readonly (KeySlot[] Keys, int Max, (int Slot, int Code)[] Opt) TitanDualMap = UnitMap.Load("titan68dual_map.json");
    public static readonly int[] TitanDualIndices = { 0,1,2,3,4,5,6,7,8,9,10,11,12,13,14,72,73,74,75,76,77,78,79,80,81,82,83,84,85,86,15,16,17,18,19,20,21,22,23,24,25,26,27,28,29,87,88,89,90,91,92,93,94,95,96,97,98,99,100,101,30,31,32,33,34,35,36,37,38,39,40,41,42,43,102,103,104,105,106,107,108,109,110,111,112,113,114,115,44,45,46,47,48,49,50,51,52,53,54,55,56,57,116,117,118,119,120,121,122,123,124,125,126,127,128,129,58,59,60,68,69,61,70,71,62,63,64,65,66,67,130,131,132,140,141,133,142,143,134,135,136,137,138,139 };
    public static readonly (KeySlot[] Keys, int Max, (int Slot, int Code)[] Opt) Mad60V2Map = UnitMap.Load("mad60v2_map.json");
    public static readonly (KeySlot[] Keys, int Max, (int Slot, int Code)[] Opt) Mad75DualMap = UnitMap.Load("mad75dual_map.json");
    public static readonly (KeySlot[] Keys, int Max, (int Slot, int Code)[] Opt) Mad75SingleMap = UnitMap.Load("mad75single_map.json");

    public static readonly Board Board = new()
    {
        Id = "mad60q", Title = "MAD LIGHT 60 Quattro", P = "lights.mad60q.", DeviceTag = "VID_28E9&PID_3213",
        Keys = Map.Keys, Leds = Map.Max, MakeLink = () => new Mad60QLink(), Present = Present
    };
    public static readonly Board Nano68V2Board = new()
    {
        Id = "nano68v2", Title = "美加狮 NANO68 V2 · 实验", P = "lights.nano68v2.", DeviceTag = "VID_28E9&PID_32C4",
        Keys = Nano68V2Map.Keys, Leds = Nano68V2Map.Max, MakeLink = () => new Mad60QLink(Fgg2Model.Nano68V2),
        Present = () => Present(0x32C4)
    };
    public static readonly Board Nano68V2BBoard = new()
    {
        Id = "nano68v2-32b7", Title = "美加狮 NANO68 V2 · 实验", P = "lights.nano68v2.",
        DeviceTag = "VID_28E9&PID_32B7", Keys = Nano68V2Map.Keys, Leds = Nano68V2Map.Max,
        MakeLink = () => new Mad60QLink(Fgg2Model.Nano68V2B), Present = () => Present(0x32B7)
    };
    /// <summary>
    /// The first PID gets the bare id and later ones get a lowercase hex suffix. DeviceTag uses
    /// uppercase hex, and the self-test matches on that.
    /// </summary>
    public static readonly Board[] Titan75TurboBoards = Fgg2Model.Titan75TurboPids.Select((pid, i) => new Board
    {
        Id = i == 0 ? "titan75turbo" : $"titan75turbo-{pid:x4}",
        Title = "美加狮 TITAN75 Turbo · 实验", P = "lights.titan75turbo.",
        DeviceTag = $"VID_28E9&PID_{pid:X4}", Keys = Titan75TurboMap.Keys,
        Leds = Titan75TurboMap.Max,
        MakeLink = () => new Mad60QLink(Fgg2Model.Titan75Turbo(pid)), Present = () => Present(pid)
    }).ToArray();
    public static readonly Board Titan75TurboDualBoard = new()
    {
        Id = "titan75turbo-dual", Title = "美加狮 TITAN75 Turbo Dual · 测试", P = "lights.titan75turbodual.",
        DeviceTag = "VID_28E9&PID_327F", Keys = Titan75TurboDualMap.Keys, Leds = Titan75TurboDualMap.Max,
        MakeLink = () => new Mad60QLink(Fgg2Model.Titan75TurboDual),
        Present = () => Present(Fgg2Model.Titan75TurboDual.Pid)
    };
    public static readonly Board TitanBoard = new()
    {
        Id = "titan68", Title = "TITAN68 Turbo", P = "lights.titan68.", DeviceTag = "VID_28E9&PID_31D1",
        Keys = TitanMap.Keys, Leds = TitanMap.Max,
        MakeLink = () => new Mad60QLink(Fgg2Model.Titan68), Present = () => Present(Fgg2Model.Titan68.Pid)
    };
    public static readonly Board[] Mad60V2Boards = Fgg2Model.Mad60V2Pids.Select((pid, i) => new Board
    {
        Id = i == 0 ? "mad60v2" : $"mad60v2-{pid:x4}", Title = "MAD 60 V2",
        P = "lights.mad60v2.", DeviceTag = $"VID_28E9&PID_{pid:X4}", Keys = Mad60V2Map.Keys,
        Leds = Mad60V2Map.Max, MakeLink = () => new Mad60QLink(Fgg2Model.Mad60V2(pid)), Present = () => Present(pid)
    }).ToArray();
    /// <summary>
    /// Every PID here shares one settings prefix. Only 0x3257 uses the dual Titan map; the rest use
    /// TitanMap.
    /// </summary>
    public static readonly Board[] Mad68V2Boards = Fgg2Model.Mad68V2Pids.Concat(Fgg2Model.Mad68V2DualPids).Select((pid, i) => new Board
    {
        Id = i == 0 ? "mad68v2" : $"mad68v2-{pid:x4}",
        Title = pid == 0x3257 ? "TITAN68 Turbo Dual · 测试" : Fgg2Model.Mad68V2DualPids.Contains(pid) ? "MAD 68 V2 Dual · 测试" : "MAD 68 V2 · 测试",
        P = "lights.mad68v2.",
        DeviceTag = $"VID_28E9&PID_{pid:X4}", Keys = pid == 0x3257 ? TitanDualMap.Keys : TitanMap.Keys,
        Leds = pid == 0x3257 ? TitanDualMap.Max : TitanMap.Max,
        MakeLink = () => new Mad60QLink(Fgg2Model.Mad68V2(pid)), Present = () => Present(pid)
    }).ToArray();
    public static readonly Board Mad75DualBoard = new()
    {
        Id = "mad75dual", Title = "MAD 75 Dual · 测试", P = "lights.mad75dual.",
        DeviceTag = "VID_28E9&PID_3292", Keys = Mad75DualMap.Keys, Leds = Mad75DualMap.Max,
        MakeLink = () => new Mad60QLink(Fgg2Model.Mad75Dual), Present = () => Present(Fgg2Model.Mad75Dual.Pid)
    };
    public static readonly Board Mad75Dual32F3Board = new()
    {
        Id = "mad75dual-32f3", Title = "MAD 75 Dual · 测试", P = "lights.mad75dual.",
        DeviceTag = "VID_28E9&PID_32F3", Keys = Mad75DualMap.Keys, Leds = Mad75DualMap.Max,
        MakeLink = () => new Mad60QLink(Fgg2Model.Mad75DualFor(13043)),
        Present = () => Present(13043)
    };
    public static readonly Board[] Mad75SingleBoards = Fgg2Model.Mad75SinglePids.Select((pid, i) => new Board
    {
        Id = i == 0 ? "mad75" : $"mad75-{pid:x4}",
        Title = "MAD 75 · 测试", P = "lights.mad75.", DeviceTag = $"VID_28E9&PID_{pid:X4}",
        Keys = Mad75SingleMap.Keys, Leds = Mad75SingleMap.Max,
        MakeLink = () => new Mad60QLink(Fgg2Model.Mad75Single(pid)), Present = () => Present(pid)
    }).ToArray();
}
