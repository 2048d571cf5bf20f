namespace DeviceBattery;
/// <summary>自定义布局：把键分到各区，并把各区的效果合成为整块键盘的 RGB 帧。
/// 不在任何区的键铺休息色。</summary>
static class ZoneCore {
    /// <summary>
    /// A physical name wins over the key code. Codes count only from 1 to 254. Otherwise a few
    /// names are mapped to codes, and any other name becomes a named id.
    /// </summary>
    public static CustomDef.KeyId Id(ZKey k) {
        if (k.Physical is { } p) return CustomDef.KeyId.Named(p);
        if (k.Code is > 0 and < 255)
            return CustomDef.KeyId.Of(k.Code);
        return NameCodes.TryGetValue(k.Name ?? "", out int b) ? CustomDef.KeyId.Of(b) : CustomDef.KeyId.Named(k.Name ?? "");
    }
    public const string SolidEffect = "纯色";

    public const string FitNote = "整板：和以前一样按整块键盘画；区域居中：以这块为中心，图案不变形；区域铺满：拉伸铺满这块";
    public const string DefaultFit = "board", NewZoneFit = "center";

    static readonly Dictionary<string, int> NameCodes = new() {
        ["Space"] = 44, ["空格"] = 44, ["Esc"] = 41, ["Enter"] = 40,
        ["Backspace"] = 42, ["Tab"] = 43, ["Caps"] = 57, ["CapsLock"] = 57
    };

    public static readonly (string Kind, string Label)[] QuickKinds = {
        ("fn", "功能键行"), ("num", "数字行"), ("main", "主键区"), ("arrows", "方向键"), ("wasd", "WASD"), ("pad", "小键盘"), ("all", "全部")
    };

    public static readonly Dictionary<string, HashSet<int>> QuickCodes = new() {
        ["fn"] = new[] { 41, 70, 71, 72 }.Concat(R(58, 69)).Concat(R(104, 115)).ToHashSet(),
        ["num"] = new() { 53, 45, 46, 42, 30, 31, 32, 33, 34, 35, 36, 37, 38, 39 },
        ["main"] = R(4, 57).Where(c => c != 41).Concat(R(224, 231)).Concat(new[] { 100, 101 }).ToHashSet(),
        ["arrows"] = new() { 79, 80, 81, 82 },
        ["wasd"] = new() { 26, 4, 22, 7 },
        ["pad"] = new() { 83, 84, 85, 86, 87, 88, 89, 90, 91, 92, 93, 94, 95, 96, 97, 98, 99, 103, 133, 134 }
    };

    static IEnumerable<int> R(int a, int b) => Enumerable.Range(a, b - a + 1);

    /// <summary>快捷选键：按键码（不看物理名）落在该类码表里的键；「全部」取所有键。去重并保持原顺序。</summary>
    public static List<CustomDef.KeyId> Quick(string kind, IEnumerable<ZKey> keys) {
        var seen = new HashSet<CustomDef.KeyId>();
        var picked = new List<CustomDef.KeyId>();
        foreach (ZKey k in keys) {
            CustomDef.KeyId id = Id(k);
            ZKey bare = k;
            bare = bare with { Physical = null };
            CustomDef.KeyId code = Id(bare);
            if (kind == "all" || code.Name == null && QuickCodes.TryGetValue(kind, out var set) && set.Contains(code.Hid)) {
                if (seen.Add(id)) picked.Add(id);
            }
        }
        return picked;
    }

    /// <summary>把键加入第 z 区（同时从其他区移走），或从第 z 区移除。</summary>
    public static void Assign(CustomDef def, int z, IEnumerable<CustomDef.KeyId> ids, bool add) {
        // An out-of-range zone index is ignored, not thrown.
        if (z < 0 || z >= def.Zones.Count) return;
        List<CustomDef.KeyId> list = ids.Distinct().ToList();
        HashSet<CustomDef.KeyId> set = list.ToHashSet();
        if (add) {
            // Keys leave every other zone first, so a key sits in at most one zone after an add.
            for (int i = 0; i < def.Zones.Count; i++)
                if (i != z) def.Zones[i].Keys.RemoveAll(set.Contains);
            HashSet<CustomDef.KeyId> have = def.Zones[z].Keys.ToHashSet();
            def.Zones[z].Keys.AddRange(list.Where(x => !have.Contains(x)));
            return;
        }
        def.Zones[z].Keys.RemoveAll(set.Contains);
    }

    public static void Toggle(CustomDef def, int z, CustomDef.KeyId id) {
        if (z >= 0 && z < def.Zones.Count)
            Assign(def, z, new[] { id }, !def.Zones[z].Keys.Contains(id));
    }

    /// <summary>
    /// Returns -1 when the key is in no zone.
    /// </summary>
    public static int ZoneOf(CustomDef def, CustomDef.KeyId id) => def.Zones.FindIndex(z => z.Keys.Contains(id));

    /// <summary>不在任何区的键所铺的休息色。</summary>
    public static (byte, byte, byte) RestRgb(CustomDef def) => def.Rest switch {
        "dim" => (22, 22, 26),
        "light" => (110, 110, 116),
        "color" => int.TryParse(def.RestColor.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out int hc)
            ? ((byte)(hc >> 16), (byte)(hc >> 8), (byte)hc) : ((byte)0, (byte)0, (byte)0),
        _ => (0, 0, 0)
    };

    public static readonly (string V, string Label)[] FitModes = {
        ("board", "整板"), ("center", "区域居中"), ("stretch", "区域铺满")
    };

    /// <summary>
    /// Null or unknown values fall back to the whole-board mode.
    /// </summary>
    public static string NormFit(string? v) => FitModes.Any(m => m.V == v) ? v! : DefaultFit;

    /// <summary>把区域内键的坐标映射到整块键盘的范围。返回 (X缩放, X平移, Y缩放, Y平移)；无需变换时为 null。</summary>
    public static (double S, double DX, double SY, double DY)? Fit(
        IReadOnlyList<(double X, double Y)> all, IReadOnlyList<(double X, double Y)> zone, double pitch, bool uniform = false) {
        // An empty zone, or one with as many points as the board, needs no mapping.
        if (zone.Count == 0 || zone.Count >= all.Count) return null;
        double aX0 = all.Min(p => p.X), aX1 = all.Max(p => p.X), zX0 = zone.Min(p => p.X), zX1 = zone.Max(p => p.X);
        double aY0 = all.Min(p => p.Y), aY1 = all.Max(p => p.Y), zY0 = zone.Min(p => p.Y), zY1 = zone.Max(p => p.Y);
        // An axis is scaled only if the zone spans at least half a pitch and the board span is
        // positive. Otherwise it keeps scale 1 but is still centred. With board X from 0 to 20,
        // zone X from 5 to 10 and pitch 1: S = 4 and DX = 10 - 4 * 7.5 = -20, so 5 maps to 0 and
        // 10 maps to 20.
        double? Scale(double f0, double f1, double z0, double z1, double r)
            => z1 - z0 >= r * 0.5 && f1 > f0 ? (f1 - f0) / (z1 - z0) : null;
        double? sx = Scale(aX0, aX1, zX0, zX1, pitch), sy = Scale(aY0, aY1, zY0, zY1, pitch);
        double s = sx ?? 1, sy2 = sy ?? 1;
        // In uniform mode the smaller scale is used on both axes, so the pattern is not distorted.
        if (uniform) { s = sx is { } a ? sy is { } b ? Math.Min(a, b) : a : sy ?? 1; sy2 = s; }
        double dx = (aX0 + aX1) / 2 - s * (zX0 + zX1) / 2, dy = (aY0 + aY1) / 2 - sy2 * (zY0 + zY1) / 2;
        // A near-identity result returns null, so callers can skip the transform.
        return Math.Abs(s - 1) < 1e-9 && Math.Abs(dx) < 1e-6 && Math.Abs(sy2 - 1) < 1e-9 && Math.Abs(dy) < 1e-6
            ? null : (s, dx, sy2, dy);
    }

    /// <summary>一套布局的合成计划：每个键所在的区、每区取哪一路渲染（同效果同速度的区共用一路，
    /// <c>own</c> 标记的区单独渲染）、单色/调色板/左右流淌。</summary>
    public sealed class Plan {
        public readonly (int Slot, int Zone)[] SlotZone;
        public readonly int[] ZoneFrame;
        public readonly (string Effect, double Speed)[] Renders;
        public readonly (double R, double G, double B)?[] Tints;
        public readonly (byte, byte, byte) Rest;
        public readonly bool[] Used;
        public readonly bool[] Solid;
        public readonly List<ZonePalette.Stop>[] Palettes;
        readonly double[] positions;
        readonly double[] flowRates;
        readonly bool[] spatial;

        public Plan(CustomDef def, IEnumerable<ZKey> keys, bool[]? own = null) {
            var map = new Dictionary<CustomDef.KeyId, int>();
            for (int z = 0; z < def.Zones.Count; z++)
                foreach (CustomDef.KeyId id in def.Zones[z].Keys)
                    map.TryAdd(id, z);
            ZKey[] geometry = keys.ToArray();
            SlotZone = geometry.Select(k => {
                int slot = k.Slot;
                // Match by physical name first, then by code alone.
                if (map.TryGetValue(Id(k), out int z)) return (slot, z);
                ZKey bare = k;
                bare = bare with { Physical = null };
                return (slot, map.TryGetValue(Id(bare), out int b) ? b : -1);
            }).ToArray();
            spatial = def.Zones.Select(z => z.Spatial).ToArray();
            // The sign sets the flow direction. The rate is 0.2 of the zone speed per unit of
            // time.
            flowRates = def.Zones.Select(z => z.PaletteMode == "flow" ? z.Speed * (z.PaletteReverse ? 0.2 : -0.2) : 0).ToArray();
            positions = new double[SlotZone.Length];
            var spatialGroups = Enumerable.Range(0, geometry.Length)
                .Where(i => SlotZone[i].Zone >= 0 && spatial[SlotZone[i].Zone])
                .GroupBy(i => SlotZone[i].Zone);
            foreach (var group in spatialGroups) {
                double min = group.Min(i => geometry[i].X);
                double max = group.Max(i => geometry[i].X);
                foreach (int i in group)
                    positions[i] = max > min ? (geometry[i].X - min) / (max - min) : 0.5;
            }

            var renders = new List<(string Effect, double Speed, bool Own)>();
            var frames = new List<int>();
            for (int m = 0; m < def.Zones.Count; m++) {
                CustomDef.Zone zone = def.Zones[m];
                bool mine = own != null && m < own.Length && own[m];
                // Zones with the same effect and speed share one render. A zone marked in own
                // always gets a render of its own, and no other zone joins it.
                int at = mine ? -1 : renders.FindIndex(r => r.Effect == zone.Effect && Math.Abs(r.Speed - zone.Speed) < 1e-9 && !r.Own);
                if (at >= 0) {
                    frames.Add(at);
                } else {
                    frames.Add(renders.Count);
                    renders.Add((zone.Effect, zone.Speed, mine));
                }
            }
            Renders = renders.Select(r => (r.Effect, r.Speed)).ToArray();
            ZoneFrame = frames.ToArray();
            Tints = def.Zones.Select(z => z.Tint != null
                && int.TryParse(z.Tint.AsSpan(1), System.Globalization.NumberStyles.HexNumber, null, out int c)
                    ? ((c >> 16 & 255) / 255.0, (c >> 8 & 255) / 255.0, (c & 255) / 255.0)
                    : ((double R, double G, double B)?)null).ToArray();
            Rest = RestRgb(def);
            Palettes = def.Zones.Select(z => z.Palette.ToList()).ToArray();
            Solid = def.Zones.Select(z => z.Effect == SolidEffect && z.Tint != null && z.Palette.Count < 2).ToArray();
            // When ZoneShows.Ref returns a value for the effect, the tint is dropped and the frame
            // is used without tint.
            for (int q = 0; q < Tints.Length; q++)
                if (ZoneShows.Ref(def.Zones[q].Effect).HasValue)
                    Tints[q] = null;
            Used = new bool[Renders.Length];
            // Only renders read by a keyed zone are marked. Solid and spatial zones never read a
            // frame.
            foreach (var (_, zone) in SlotZone)
                if (zone >= 0 && !Solid[zone] && !spatial[zone])
                    Used[ZoneFrame[zone]] = true;
        }

        /// <summary>把各路渲染帧按区合成到 <paramref name="outp"/>（每键 3 字节 RGB）。</summary>
        public void Compose(byte[][] frames, byte[] outp, double now = 0, double speed = 1) {
            // Keys missing from the slot list stay black.
            Array.Clear(outp);
            for (int i = 0; i < SlotZone.Length; i++) {
                var (slot, zone) = SlotZone[i];
                int o = slot * 3;
                // Slots whose 3 bytes would not fit are skipped.
                if (o < 0 || o + 2 >= outp.Length) continue;
                if (zone < 0) {
                    (outp[o], outp[o + 1], outp[o + 2]) = Rest;
                    continue;
                }
                if (spatial[zone]) {
                    double t = positions[i];
                    if (flowRates[zone] != 0) {
                        // C# % keeps the sign, so a negative remainder is shifted up by 2. This
                        // folds into a 0→1→0 ping-pong: p = 1.5 gives t = 0.5.
                        double p = (t + now * speed * flowRates[zone]) % 2;
                        t = 1 - Math.Abs((p < 0 ? p + 2 : p) - 1);
                    }
                    var (r, g, b) = ZonePalette.Sample(Palettes[zone], t);
                    outp[o] = ZonePalette.Channel(r);
                    outp[o + 1] = ZonePalette.Channel(g);
                    outp[o + 2] = ZonePalette.Channel(b);
                    continue;
                }
                if (Solid[zone] && Tints[zone] is { } solid) {
                    outp[o] = (byte)(solid.R * 255);
                    outp[o + 1] = (byte)(solid.G * 255);
                    outp[o + 2] = (byte)(solid.B * 255);
                    continue;
                }
                byte[] f = frames[ZoneFrame[zone]];
                if (f == null || o + 2 >= f.Length) {
                    (outp[o], outp[o + 1], outp[o + 2]) = Rest;
                } else if (Palettes[zone].Count >= 2) {
                    (outp[o], outp[o + 1], outp[o + 2]) = ZonePalette.Map(Palettes[zone], f[o], f[o + 1], f[o + 2]);
                } else if (Tints[zone] is { } tint) {
                    // The tint is scaled by the brightest channel. Tint (1, 0.5, 0) on pixel (40,
                    // 200, 10) gives (200, 100, 0).
                    double peak = Math.Max(f[o], Math.Max(f[o + 1], f[o + 2]));
                    outp[o] = (byte)(tint.R * peak);
                    outp[o + 1] = (byte)(tint.G * peak);
                    outp[o + 2] = (byte)(tint.B * peak);
                } else {
                    outp[o] = f[o];
                    outp[o + 1] = f[o + 1];
                    outp[o + 2] = f[o + 2];
                }
            }
        }
    }
}
