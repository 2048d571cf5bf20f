/*
 * Assigns keyboard keys to zones and turns a zone scheme into per-slot colours for the whole
 * board. Each key gets an identity from its physical code, from a name-to-code table, or from its
 * name. Quick selections pick keys by code sets, and Assign and Toggle move keys between zones.
 * Plan captures a CustomDef once: it maps each light slot to a zone, lets zones with equal effect
 * and speed share one render stream, and then Compose fills an RGB buffer each frame from the
 * per-stream frames. Fit separately gives a scale and offset that stretch a zone's bounding box
 * over the board.
 */
namespace DeviceBattery;

using static DeviceBattery.CustomDef;

// 分区的纯逻辑：按键身份、快捷选择、区域归属、区域铺法、整屏合成。
internal static class ZoneCore
{
    public const string SolidEffect = "纯色";
    // 区块编辑器的对齐选项说明。「board」是默认（照旧整板），「center」/「stretch」改图案铺法
    public const string FitNote = "整板：和以前一样按整块键盘画；区域居中：以这块为中心，图案不变形；区域铺满：拉伸铺满这块";
    public const string DefaultFit = "board";
    public const string NewZoneFit = "center";

    // 按键 → 键身份：有物理码就用码，没有就按键名反查物理码，再没有就用名字本身。
    // 按键名反查物理码；Space 在 ANSI 是码 44
    private static readonly Dictionary<string, int> NameCodes = new() { ["Space"] = 44, ["空格"] = 44, ["Esc"] = 41, ["Enter"] = 40, ["Backspace"] = 42, ["Tab"] = 43, ["Caps"] = 57, ["CapsLock"] = 57 };
    /// <summary>
    /// Codes 1–254 are used as they are; otherwise the name is looked up in NameCodes, and a null
    /// name counts as empty. For example, Code 0 with Name "Space" gives KeyId.Of(44), and an
    /// unlisted name gives a named id.
    /// </summary>
    public static KeyId Id(ZKey k) => k.Code is > 0 and < 255 ? KeyId.Of(k.Code) : NameCodes.TryGetValue(k.Name ?? "", out int c) ? KeyId.Of(c) : KeyId.Named(k.Name ?? "");

    // 从 a 到 b 的一段连续码（含两端）
    private static IEnumerable<int> R(int a, int b) => Enumerable.Range(a, b - a + 1);

    // 每种快捷选择包含哪些按键；all 是整块
    public static readonly (string Id, string Name)[] QuickKinds =
    {
        ("fn", "功能键行"), ("num", "数字行"), ("main", "主键区"), ("arrows", "方向键"),
        ("wasd", "WASD"), ("pad", "小键盘"), ("all", "全部"),
    };

    /// <summary>
    /// "all" has no entry here because Quick handles it directly. "main" spans 4–57 but leaves out
    /// 41, which belongs to "fn", and adds modifiers 224–231 and codes 100 and 101.
    /// </summary>
    public static readonly Dictionary<string, HashSet<int>> QuickCodes = new()
    {
        ["fn"]     = new[] { 41, 70, 71, 72 }.Concat(R(58, 69)).Concat(R(104, 115)).ToHashSet(),
        ["num"]    = new[] { 53, 45, 46, 42 }.Concat(R(30, 39)).ToHashSet(),
        ["main"]   = R(4, 57).Where(c => c != 41).Concat(R(224, 231)).Concat(new[] { 100, 101 }).ToHashSet(),
        ["arrows"] = R(79, 82).ToHashSet(),
        ["wasd"]   = new HashSet<int> { 26, 4, 22, 7 },
        ["pad"]    = R(83, 99).Concat(new[] { 103, 133, 134 }).ToHashSet(),
    };

    // 快捷选择算出的那一片按键（保持它们在界面上的顺序）
    public static List<KeyId> Quick(string kind, IEnumerable<ZKey> keys)
    {
        // have drops repeated ids, so each key appears once, in input order.
        var have = new HashSet<KeyId>();
        var ids = new List<KeyId>();
        foreach (var k in keys)
        {
            KeyId id = Id(k);
            // Named ids never match a code set, and a kind other than "all" that has no entry
            // yields an empty list.
            if ((kind == "all" && true)
                || (id.Name == null && QuickCodes.TryGetValue(kind, out var set) && set.Contains(id.Hid)))
                if (have.Add(id)) ids.Add(id);
        }
        return ids;
    }

    // “怎么铺”三档：整板（和之前一样）/ 区域居中 / 区域铺满
    public static readonly (string V, string Name)[] FitModes =
    { ("board", "整板"), ("center", "区域居中"), ("stretch", "区域铺满") };
    /// <summary>
    /// Null or unknown values fall back to "board".
    /// </summary>
    public static string NormFit(string v) => v != null && FitModes.Any(m => m.V == v) ? v : DefaultFit;

    // 把这块区域的坐标映射到整板上：返回 (X 缩放, X 偏移, Y 缩放, Y 偏移)。
    // 区域为空、就是整块、或算出来和原样一样时返回 null；不到半个键距宽的方向不缩放；
    // uniform 时两个方向用同一个比例（都能算时取小的）
    public static (double Sx, double Ox, double Sy, double Oy)? Fit(IReadOnlyList<(double X, double Y)> all, IReadOnlyList<(double X, double Y)> zone, double pitch, bool uniform = false)
    {
        // A zone with at least as many points as the whole board counts as the whole board.
        if (zone.Count == 0 || zone.Count >= all.Count) return null;
        double ax0 = all.Min(p => p.X), ax1 = all.Max(p => p.X), zx0 = zone.Min(p => p.X), zx1 = zone.Max(p => p.X);
        double ay0 = all.Min(p => p.Y), ay1 = all.Max(p => p.Y), zy0 = zone.Min(p => p.Y), zy1 = zone.Max(p => p.Y);
        // Scale is board span divided by zone span. It applies only when the zone is at least half
        // a pitch wide and the board span is positive; for example, board X 0–20, zone X 5–10,
        // pitch 1 gives 4.
        static double? Scale(double f0, double f1, double z0, double z1, double r) =>
            z1 - z0 >= r * 0.5 && f1 > f0 ? (f1 - f0) / (z1 - z0) : (double?)null;
        double? fitX = Scale(ax0, ax1, zx0, zx1, pitch), fitY = Scale(ay0, ay1, zy0, zy1, pitch);
        double sx = fitX ?? 1, sy = fitY ?? 1;
        if (uniform)
        {
            // Taking the smaller ratio keeps the pattern undistorted. An axis too narrow to scale
            // borrows the other axis's ratio.
            double s = fitX.HasValue && fitY.HasValue ? Math.Min(fitX.Value, fitY.Value) : fitX ?? fitY ?? 1;
            sx = s; sy = s;
        }
        // The offset maps the zone centre onto the board centre: with the numbers above, ox = 10 −
        // 4×7.5 = −20, so 5→0 and 10→20.
        double ox = (ax0 + ax1) / 2 - sx * (zx0 + zx1) / 2;
        double oy = (ay0 + ay1) / 2 - sy * (zy0 + zy1) / 2;
        // An identity transform, within tolerance, is reported as null.
        if (Math.Abs(sx - 1) < 1e-9 && Math.Abs(ox) < 1e-6 && Math.Abs(sy - 1) < 1e-9 && Math.Abs(oy) < 1e-6) return null;
        return (sx, ox, sy, oy);
    }

    // 把一片按键加进 / 移出一块区域（一个键同一时间只在一块区域里）。
    // Add：先把这些键从别的区域拿掉，再把这块还没有的加进来
    // Remove：把这些键从这块拿掉
    public static void Assign(CustomDef def, int z, IEnumerable<KeyId> ids, bool add)
    {
        // An out-of-range zone index makes the call do nothing.
        if (z < 0 || z >= def.Zones.Count) return;
        var list = ids.Distinct().ToList();
        var set = list.ToHashSet();
        if (add)
        {
            // Taking the keys out of every other zone first keeps each added key in this zone
            // only.
            for (int i = 0; i < def.Zones.Count; i++)
                if (i != z) def.Zones[i].Keys.RemoveAll(set.Contains);
            HashSet<KeyId> have = def.Zones[z].Keys.ToHashSet();
            // Only ids not already present are appended, in their given order.
            def.Zones[z].Keys.AddRange(list.Where(id => !have.Contains(id)));
        }
        else def.Zones[z].Keys.RemoveAll(set.Contains);
    }

    // 单个按键：不在这块就加进来，在就拿掉
    public static void Toggle(CustomDef def, int z, KeyId id)
    {
        // The key is added if absent and removed if present; an invalid index does nothing.
        if (z >= 0 && z < def.Zones.Count) Assign(def, z, new[] { id }, !def.Zones[z].Keys.Contains(id));
    }

    // 一个键归哪块区域（一个键只归一块）；没有就返回-1（整板/其余键）
    public static int ZoneOf(CustomDef def, KeyId id) => def.Zones.FindIndex(z => z.Keys.Contains(id));

    // 「其余键」（不在任何区域里的键）显示成什么色（取值见 def.Rest）
    public static (byte R, byte G, byte B) RestRgb(CustomDef def) => def.Rest switch
    {
        "dim" => ((byte)22, (byte)22, (byte)26),
        "light" => ((byte)110, (byte)110, (byte)116),
        "color" => int.TryParse(def.RestColor[1..], System.Globalization.NumberStyles.HexNumber, null, out int h)
                ? ((byte)(h >> 16), (byte)(h >> 8), (byte)h) : ((byte)0, (byte)0, (byte)0),
        _ => ((byte)0, (byte)0, (byte)0),
    };

    // 整屏方案：每个灯位归哪块区域、每块用哪一路渲染（效果和速度都相同的区块共用一路，
    // own 标出的区块单独一路）、各块的染色、其余键的颜色，以及哪几路真正被用到
    public sealed class Plan
    {
        /// <summary>
        /// Each key's light slot paired with its zone index, or −1 for keys in no zone.
        /// </summary>
        public readonly (int Slot, int Zone)[] SlotZone;
        /// <summary>
        /// Zone index → index into Renders and into the frames passed to Compose.
        /// </summary>
        public readonly int[] ZoneFrame;
        public readonly (string Effect, double Speed)[] Renders;
        public readonly (double R, double G, double B)?[] Tints;
        public readonly (byte R, byte G, byte B) Rest;
        /// <summary>
        /// Per render, whether any slot actually reads its frame.
        /// </summary>
        public readonly bool[] Used;
        public readonly bool[] Solid;
        public Plan(CustomDef def, IEnumerable<ZKey> keys, bool[] own = null)
        {
            var map = new Dictionary<KeyId, int>();
            // TryAdd makes the lowest-indexed zone win if a key is listed in several zones.
            for (int i = 0; i < def.Zones.Count; i++) foreach (KeyId k in def.Zones[i].Keys) map.TryAdd(k, i);
            SlotZone = keys.Select(k => (k.Slot, map.TryGetValue(ZoneCore.Id(k), out int z) ? z : -1)).ToArray();
            var render = new List<(string E, double S, bool O)>();
            var frame = new List<int>();
            for (int i = 0; i < def.Zones.Count; i++)
            {
                CustomDef.Zone z = def.Zones[i];
                bool mine = own != null && i < own.Length && own[i];
                // A zone flagged in own always gets a new render; other zones reuse the first
                // non-own render with the same effect and speed. Example: A(wave,1), B(wave,1), C
                // own(wave,1) → ZoneFrame [0,0,1].
                int j = mine ? -1 : render.FindIndex(r => r.E == z.Effect && Math.Abs(r.S - z.Speed) < 1e-9 && !r.O);
                if (j >= 0) frame.Add(j);
                else { frame.Add(render.Count); render.Add((z.Effect, z.Speed, mine)); }
            }
            Renders = render.Select(r => (r.E, r.S)).ToArray();
            ZoneFrame = frame.ToArray();
            // The text after the first character is read as hex RGB and turned into 0–1 fractions;
            // an unparsable tint becomes null.
            Tints = def.Zones.Select(z =>
                z.Tint != null && int.TryParse(z.Tint[1..], System.Globalization.NumberStyles.HexNumber, null, out int h)
                    ? ((h >> 16 & 255) / 255.0, (h >> 8 & 255) / 255.0, (h & 255) / 255.0) : ((double, double, double)?)null).ToArray();
            Rest = ZoneCore.RestRgb(def);
            // A solid zone needs a tint and is painted straight from it, without reading a frame.
            Solid = def.Zones.Select(z => z.Effect == ZoneCore.SolidEffect && z.Tint != null).ToArray();
            // 引用灯光秀的区块不染色
            for (int i = 0; i < Tints.Length; i++) if (ZoneShows.Ref(def.Zones[i].Effect) != null) Tints[i] = null;
            Used = new bool[Renders.Length];
            // Renders feeding only solid zones, or zones with no keys, stay unused.
            foreach ((int _, int z) in SlotZone) if (z >= 0 && !Solid[z]) Used[ZoneFrame[z]] = true;
        }
        // 每一路渲染当前的帧 → 整屏颜色（每个灯位 3 字节）
        public void Compose(byte[][] frames, byte[] outp)
        {
            // Clearing first leaves slots missing from SlotZone black.
            Array.Clear(outp);
            foreach ((int slot, int z) in SlotZone)
            {
                int o = slot * 3;
                // A slot whose three bytes fall outside the buffer is skipped.
                if (o < 0 || o + 2 >= outp.Length) continue;
                if (z < 0) { (outp[o], outp[o + 1], outp[o + 2]) = Rest; continue; }
                if (Solid[z] && Tints[z] is { } t)
                {
                    outp[o] = (byte)(t.R * 255); outp[o + 1] = (byte)(t.G * 255); outp[o + 2] = (byte)(t.B * 255);
                    continue;
                }
                // Frames are indexed by render and share the slot layout of outp.
                byte[] fr = frames[ZoneFrame[z]];
                // A missing or short frame shows the rest colour.
                if (fr == null || o + 2 >= fr.Length) { (outp[o], outp[o + 1], outp[o + 2]) = Rest; continue; }
                // 有染色：取这一格的亮度，按染色重新上色
                if (Tints[z] is { } tt)
                {
                    // Brightness is the largest channel: frame (200,50,0) with tint (1,0.5,0)
                    // gives (200,100,0).
                    double m = Math.Max(fr[o], Math.Max(fr[o + 1], fr[o + 2]));
                    outp[o] = (byte)(tt.R * m); outp[o + 1] = (byte)(tt.G * m); outp[o + 2] = (byte)(tt.B * m);
                    continue;
                }
                // Untinted zones copy the frame's bytes for this slot unchanged.
                outp[o] = fr[o]; outp[o + 1] = fr[o + 1]; outp[o + 2] = fr[o + 2];
            }
        }
    }
}
