using System.Linq;
namespace DeviceBattery;

using HidSharp;

// 梵塔 FUZZY 63 V2(4774):64 键逻辑槽 → 150 槽物理灯号(10 行 × 15 槽,RowLens 之外是空位)。
// 底排 RAlt 130 / Fn 131 / ← 132 / ↓ 133 / → 134。

internal static class AtkFuzzy63V2
{
    public const string Id = "atk-fuzzy63v2", Title = "梵塔 FUZZY 63 V2 · 测试";
    public const int Cols = 15, Leds = 150;                            // 10 行 × 15 槽:主键映射 64 键
    public const int MinVersion = 100;
    public static readonly int[] Pids = [0x12A6];
    public static readonly int[] RowLens = [14, 14, 14, 14, 13, 13, 14, 14, 15, 15];
    static readonly (KeySlot[] Keys, int Hued, (int Slot, int Code)[] Extra) Physical =
        UnitMap.Load("atk_fuzzy63v2_map.json");
    /// <summary>
    /// Logical slot = index in this sorted list, so ascending physical order fixes logical order
    /// and Logical() depends on it.
    /// </summary>
    public static readonly int[] Wire = Physical.Keys.Select(k => k.Slot).Distinct().OrderBy(s => s).ToArray();
    public static readonly (KeySlot[] Keys, int Hued, (int Slot, int Code)[] Extra) Map = (
        Physical.Keys.Select(k => k with { Slot = Logical(k.Slot) }).ToArray(), Physical.Hued, Physical.Extra);
    /// <summary>
    /// Physical space-segment lamps and the lamps beneath them. A legacy space code recorded on any
    /// of them is returned to the space key.
    /// </summary>
    static readonly HashSet<int> SpaceLamps = [123, 124, 125, 126, 127, 128, 129, 138, 139, 140, 141, 142, 143, 144];
    public static readonly AtkModel Model = new(Id, Cols, Leds, Find, Map.Extra,
        0x20, RowLens, true, MinVersion: 100, Wire, 0);

    public static HidDevice? Find() {
        foreach (var pid in Pids) {
            var d = HidFind.Find(0x373B, pid, 0xFF600061);
            if (d != null) return d;
        }
        return null;
    }
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    public static string SelfTest()
    {
        var keys = Map.Keys;
        if (keys.Length != 64 || Wire.Length != 64)
            throw new Exception($"FUZZY 63 V2 键位表应 64 键:{keys.Length} / Wire {Wire.Length}");
        if (keys.Select(k => k.Slot).Distinct().Count() != 64 || keys.Any(k => k.Slot is < 0 or >= 64))
            throw new Exception("FUZZY 63 V2 逻辑槽不是 0~63 一一对应");
        if (Wire.Distinct().Count() != 64 || Wire.Any(w => w is < 0 or >= Leds) || Wire.Max() != 134
            || Wire.Any(w => w % Cols >= RowLens[w / Cols]))
            throw new Exception("FUZZY 63 V2 Wire 表有重号 / 超出 150 槽 / 落在空位");
        int wOf(int code) => Wire[keys.Single(k => k.Code == code).Slot];
        if (wOf(41) != 0 || wOf(42) != 13 || wOf(43) != 30 || wOf(57) != 60
            || wOf(225) != 90 || wOf(82) != 102 || wOf(76) != 103 || wOf(224) != 120 || wOf(44) != 126
            || wOf(230) != 130 || Wire[keys.Single(k => k.Name == "Fn").Slot] != 131
            || wOf(80) != 132 || wOf(81) != 133 || wOf(79) != 134)
            throw new Exception("FUZZY 63 V2 Esc / Tab / Caps / LShift / ↑ / Del / LCtrl / 空格 / 底排的物理灯号不对");

        var rgb = new byte[384];                                       // 64 键各一色
        var alt = new byte[384];                                       // 下灯发 alt(每槽各不相同)
        // Bottom-lamp red is MinVersion+i (100..163), top red is i+1 (1..64), so the check can
        // tell which frame a lamp took.
        for (var i = 0; i < 64; i++) { rgb[i * 3] = (byte)(i + 1); rgb[i * 3 + 1] = 200; alt[i * 3] = (byte)(MinVersion + i); alt[i * 3 + 1] = 7; }
        var wire = ToWire(rgb);
        var wireAlt = ToWire(alt);
        if (wire.Length != 150 * 3 || wireAlt.Length != 150 * 3) throw new Exception("FUZZY 63 V2 ToWire 帧长不是 150 槽");
        for (var i = 0; i < 64; i++)
            if (wire[Wire[i] * 3] != i + 1 || wire[Wire[i] * 3 + 1] != 200)
                throw new Exception($"FUZZY 63 V2 逻辑槽 {i} 没落到物理灯号 {Wire[i]}");
        if (Enumerable.Range(0, Leds).Count(p => wire[p * 3] != 0) != 64)
            throw new Exception("FUZZY 63 V2 ToWire 多亮了别的灯号");
        // Odd rows are the under-key lamps and take the alt frame.
        DualLed.Fill(wire, wire, Map.Extra, wireAlt, p => p / Cols % 2 == 1, true);
        foreach (var (slot, aux) in Map.Extra)
        {
            var logicalAux = Logical(aux);
            var bottomActive = slot / Cols % 2 == 1;
            if (logicalAux < 0 || slot % Cols >= RowLens[slot / Cols])
                throw new Exception($"FUZZY 63 V2 extra {slot} → {aux}:主灯不是键或附属灯落在空位");
            if (wire[slot * 3] != (bottomActive ? (byte)(MinVersion + logicalAux) : (byte)(logicalAux + 1)))
                throw new Exception($"FUZZY 63 V2 附属灯 {slot} 没跟主灯 {aux}(下灯取 alt 帧)");
        }
        // Exactly the gap slots outside RowLens must stay dark; every other lamp must be lit by a
        // key or an extra.
        for (var p = 0; p < Leds; p++)
            if ((p % Cols >= RowLens[p / Cols]) != (wire[p * 3] == 0 && wire[p * 3 + 1] == 0))
                throw new Exception($"FUZZY 63 V2 灯号 {p} 应{(p % Cols >= RowLens[p / Cols] ? "黑" : "亮")}");

        var space = SpaceSegments.For(Id) ?? throw new Exception("FUZZY 63 V2 没有空格分段配置");
        int[] segs = [123, 124, 125, 126, 127, 128, 129];
        if (space.Primary != Phys2Logical(126) || !space.CanSplit(Map.Keys) || space.Slots.Length != 7
            || space.Slots.Any(s => s != space.Primary && s is < 64 or >= 128))
            throw new Exception("FUZZY 63 V2 空格分段配置不是逻辑槽(空格 58 + 借 64~69)");
        var wSpace = new byte[384];
        var wAlt = new byte[384];
        // Top segments carry blue 10..16 and bottom ones 50..56. They are expected at physical
        // 123..129 and 15 slots below (138..144).
        for (var i = 0; i < 7; i++) { wSpace[space.Slots[i] * 3 + 2] = (byte)(10 + i); wAlt[space.Slots[i] * 3 + 2] = (byte)(50 + i); }
        var wmSpace = ToWire(wSpace);
        space.Fill(wmSpace, wSpace, wAlt);
        for (var i = 0; i < 7; i++)
            if (wmSpace[segs[i] * 3 + 2] != 10 + i || wmSpace[(segs[i] + Cols) * 3 + 2] != 50 + i)
                throw new Exception($"FUZZY 63 V2 空格第 {i} 段没发到 {segs[i]} / 下灯 {segs[i] + Cols}");
        if (space.Render(Map.Keys).Count(k => k.ZoneSegmentId != null) != 7) throw new Exception("FUZZY 63 V2 空格没切成 7 段");

        var cal = new Dictionary<int, int>();
        // Seeds every valid lamp except 149 with -1, then overwrites rows 0 and 2 and slot 60 with
        // real codes. Non-key lamps must vanish in migration.
        for (var p = 0; p <= Leds - 2; p++) if (p % Cols < RowLens[p / Cols]) cal[p] = -1;
        foreach (var k in Physical.Keys) if (k.Slot <= 13 || k.Slot is >= 30 and <= 43 or 60) cal[k.Slot] = k.Code;
        MigrateCalibration(cal, null);
        if (cal.Count != 64 || cal.Keys.Any(k => k >= 64) || cal[0] != 41 || cal[13] != 42
            || cal[14] != 43 || cal[27] != 49 || cal[28] != 57 || cal[29] != -1 || cal[58] != -1 || cal[59] != -1 || cal[63] != -1)
            throw new Exception("FUZZY 63 V2 旧校准迁移后的逻辑槽不对");
        var nameMap = Calibration.ApplySlots(Id, Map.Keys, cal);
        if (nameMap.Length != 64 || !nameMap.OrderBy(k => k.Slot).Select(k => (k.Slot, k.Code))
                .SequenceEqual(Map.Keys.OrderBy(k => k.Slot).Select(k => (k.Slot, k.Code))))
            throw new Exception("FUZZY 63 V2 套上迁移后的校准丢键 / 换键");
        int Phys2Logical(int physical) => Logical(physical);

        // Lamp 15 is not a key and is dropped. 126 holds -1, so the 44 recorded on segment 124
        // goes to space slot 58, leaving 2 entries.
        var legacy = new Dictionary<int, int> { [0] = 41, [124] = 44, [126] = -1, [Cols] = 41 };
        MigrateCalibration(legacy, Leds);
        if (legacy.Count != 2 || legacy[0] != 41 || legacy[58] != 44)
            throw new Exception("FUZZY 63 V2 旧校准空格段 / 下灯没按规则迁移");
        // A leds field of 64 marks new-format data, which must pass through unchanged.
        var v2cal = new Dictionary<int, int> { [59] = 230, [63] = 79 };
        MigrateCalibration(v2cal, 64);
        if (v2cal.Count != 2 || v2cal[59] != 230 || v2cal[63] != 79)
            throw new Exception("FUZZY 63 V2 新格式校准被误迁移");
        if (Board.AtkFuzzy63V2Board.Leds != 64 || Board.AtkFuzzy63V2Board.Keys.Length != 64)
            throw new Exception("FUZZY 63 V2 校准要扫 64 个逻辑键");
        return "梵塔 FUZZY 63 V2 自检通过:64 键逻辑槽 → 物理灯号 0~134 无重号、底排 RAlt 130 / Fn 131 / ← 132 / ↓ 133 / → 134、140 颗有效灯全亮、空格 7 段、旧物理校准迁移";
    }

    /// <summary>
    /// Returns -1 for a physical lamp that is not a key.
    /// </summary>
    public static int Logical(int physical) => Array.IndexOf(Wire, physical);
    public static byte[] ToWire(byte[] rgb) => AtkModel.ToWire(rgb, Wire, Leds);
    // 旧物理录值迁移到逻辑槽;设备灯数不超过逻辑键数时已是新格式,原样保留。
    public static void MigrateCalibration(Dictionary<int, int> d, int? ledsField)
    {
        // A null leds field compares false here, so null data is migrated. Only a value up to 64
        // is kept as-is.
        if (ledsField <= Wire.Length) return;
        var migr = new Dictionary<int, int>();
        foreach (var (slot, code) in d)
        {
            var newSlot = Logical(slot);
            if (newSlot >= 0) migr[newSlot] = code;
        }
        // 空格逆算:空格分段灯上录的空格归回空格主槽
        var spacePrimarySlot = Logical(Physical.Keys.First(k => k.Code == 44).Slot);
        // The space key only gets 44 when it has no positive code of its own.
        if (!(migr.TryGetValue(spacePrimarySlot, out var cur) && cur > 0) && d.Any(kv => kv.Value == 44 && SpaceLamps.Contains(kv.Key)))
            migr[spacePrimarySlot] = 44;
        // d is rewritten in place. Entries on non-key lamps are dropped.
        d.Clear();
        foreach (var (slot, code) in migr) d[slot] = code;
    }
}
