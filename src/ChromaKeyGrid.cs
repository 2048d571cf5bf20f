using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceBattery;

/// <summary>
/// Maps canvas slots onto the 6 × 22 Chroma grid. Cells are encoded as row &lt;&lt; 8 | column; for
/// example, Enter 782 = 0x030E is row 3, column 14.
/// </summary>
internal static class ChromaKeyGrid
    {
        public const int Rows   = 6;
        public const int Cols   = 22;
        /// <summary>
        /// 20 = 0x0014, which is row 0, column 20.
        /// </summary>
        public const int Logo   = 20;
        public const int Eur1   = 781;         // 102 键主布局多出来那颗 #
        public const int Eur2   = 1026;        // 102 键主布局多出来那颗 <

        public const int Enter  = 782;
        public const int LShift = 1025;
        public const int Space  = 1287;
        public const int Fn     = 1292;

        // HID 键码 → RZKEY 网格(行<<8 | 列)
        static readonly Dictionary<int, int> ByCode = new Dictionary<int, int>
        {
            [0x0004] = 0x0302, [0x0005] = 0x0407, [0x0006] = 0x0405, [0x0007] = 0x0304, [0x0008] = 0x0204, [0x0009] = 0x0305, [0x000A] = 0x0306, [0x000B] = 0x0307, [0x000C] = 0x0209, [0x000D] = 0x0308, [0x000E] = 0x0309, [0x000F] = 0x030A,
            [0x0010] = 0x0409, [0x0011] = 0x0408, [0x0012] = 0x020A, [0x0013] = 0x020B, [0x0014] = 0x0202, [0x0015] = 0x0205, [0x0016] = 0x0303, [0x0017] = 0x0206, [0x0018] = 0x0208, [0x0019] = 0x0406, [0x001A] = 0x0203, [0x001B] = 0x0404, [0x001C] = 0x0207, [0x001D] = 0x0403,
            [0x001E] = 0x0102, [0x001F] = 0x0103, [0x0020] = 0x0104, [0x0021] = 0x0105, [0x0022] = 0x0106, [0x0023] = 0x0107, [0x0024] = 0x0108, [0x0025] = 0x0109, [0x0026] = 0x010A, [0x0027] = 0x010B,
            [0x0028] = 0x030E, [0x0029] = 0x0001, [0x002A] = 0x010E, [0x002B] = 0x0201, [0x002C] = 0x0507, [0x002D] = 0x010C, [0x002E] = 0x010D, [0x002F] = 0x020C, [0x0030] = 0x020D, [0x0031] = 0x020E, [0x0032] = 0x030D, [0x0033] = 0x030B, [0x0034] = 0x030C, [0x0035] = 0x0101,
            [0x0036] = 0x040A, [0x0037] = 0x040B, [0x0038] = 0x040C, [0x0039] = 0x0301, [0x003A] = 0x0003, [0x003B] = 0x0004, [0x003C] = 0x0005, [0x003D] = 0x0006, [0x003E] = 0x0007, [0x003F] = 0x0008, [0x0040] = 0x0009, [0x0041] = 0x000A, [0x0042] = 0x000B, [0x0043] = 0x000C,
            [0x0044] = 0x000D, [0x0045] = 0x000E, [0x0046] = 0x000F, [0x0047] = 0x0010, [0x0048] = 0x0011, [0x0049] = 0x010F, [0x004A] = 0x0110, [0x004B] = 0x0111, [0x004C] = 0x020F, [0x004D] = 0x0210, [0x004E] = 0x0211, [0x004F] = 0x0511, [0x0050] = 0x050F, [0x0051] = 0x0510,
            [0x0052] = 0x0410, [0x0053] = 0x0112, [0x0054] = 0x0113, [0x0055] = 0x0114, [0x0056] = 0x0115, [0x0057] = 0x0215, [0x0058] = 0x0415, [0x0059] = 0x0412, [0x005A] = 0x0413, [0x005B] = 0x0414, [0x005C] = 0x0312, [0x005D] = 0x0313, [0x005E] = 0x0314, [0x005F] = 0x0212,
            [0x0060] = 0x0213, [0x0061] = 0x0214, [0x0062] = 0x0513, [0x0063] = 0x0514, [0x0064] = 0x0402, [0x0065] = 0x050D, [0x00E0] = 0x0501, [0x00E1] = 0x0401, [0x00E2] = 0x0503, [0x00E3] = 0x0502, [0x00E4] = 0x050E, [0x00E5] = 0x040E, [0x00E6] = 0x050B,
        };

        // 没有键码时按名字认:Fn、M1-M5、Logo
        public static int RzKey(int code, string? name)
        {
            // A code of zero or below skips the table and goes straight to name matching.
            if (code > 0 && ByCode.TryGetValue(code, out var rz)) return rz;
            string n = (name ?? "").Trim();
            if (n.Equals("Fn", System.StringComparison.OrdinalIgnoreCase) || n.Equals("Right Fn", System.StringComparison.OrdinalIgnoreCase)) return Fn;
            // M1–M5 land in column 0 of rows 1–5. For example, "M3" gives 3 << 8 = 768.
            if (n.Length == 2 && (n[0] == 'M' || n[0] == 'm') && n[1] >= '1' && n[1] <= '5') return (n[1] - '0') << 8;
            if (n.Equals("Logo", System.StringComparison.OrdinalIgnoreCase) || n.Equals("RazerLogo", System.StringComparison.OrdinalIgnoreCase)) return Logo;
            return -1;
        }

        // (幕布下标, RZKEY 网格)对列表。多个键落同一格时只留第一个;# / < / Logo 缺了就借 Enter / LShift / Space 的下标
        public static (int slot, int rz)[] Build(IEnumerable<(int display, int code, string name)> keys)
        {
            var map = new List<(int slot, int rz)>();
            var seen = new HashSet<int>();
            // Linear scan: the first entry using that cell wins.
            int SlotOf(int rz)
            {
                foreach (var (s, r) in map) if (r == rz) return s;
                return -1;
            }

            foreach (var (disp, code, name) in keys)
            {
                int rz = RzKey(code, name);
                // Drops unknown keys, negative slots and cells outside 6 × 22 (column 22 and up).
                if (rz < 0 || disp < 0 || (rz >> 8) >= Rows || (rz & 0xFF) >= Cols) continue;
                if (seen.Add(rz)) map.Add((disp, rz));
            }
            // Each extra cell copies the colour of its anchor's slot. It is skipped if the cell is
            // already mapped or the anchor is missing.
            foreach (var (eur, anchor) in new[] { (Eur1, Enter), (Eur2, LShift), (Logo, Space) })
            {
                if (seen.Contains(eur)) continue;
                int s = SlotOf(anchor);
                if (s < 0) continue;
                map.Add((s, eur));
                seen.Add(eur);
            }
            return map.ToArray();
        }

        // 幕布下标的 RGB → 0x00BBGGRR;越界给 0
        public static int Bgr(byte[] rgb, int slot)
            => (slot + 1) * 3 > rgb.Length ? 0
             : rgb[slot * 3] | (rgb[slot * 3 + 1] << 8) | (rgb[slot * 3 + 2] << 16);

        // 网格 JSON。keyMode 时发 CHROMA_CUSTOM_KEY:有映射的键写 0x01000000 | 颜色
        public static string Json(byte[] rgb, (int slot, int rz)[] map, bool keyMode)
        {
            // Cells with no mapping stay 0.
            var c = new int[Rows, Cols];
            foreach (var (slot, rz) in map)
                c[rz >> 8, rz & 0xFF] = Bgr(rgb, slot);

            // Only a capacity hint; the builder grows if needed.
            var sb = new StringBuilder(keyMode ? 2400 : 1200);
            void Grid(bool key)
            {
                sb.Append('[');
                for (int r = 0; r < Rows; r++)
                {
                    if (r > 0) sb.Append(',');
                    sb.Append('[');
                    for (int x = 0; x < Cols; x++)
                    {
                        if (x > 0) sb.Append(',');
                        sb.Append(key ? 0 : c[r, x]);
                    }
                    sb.Append(']');
                }
                sb.Append(']');
            }

            if (!keyMode)
            {
                sb.Append("{\"effect\":\"CHROMA_CUSTOM\",\"param\":");
                Grid(false);
                sb.Append('}');
                return sb.ToString();
            }
            var k = new int[Rows, Cols];
            // Mapped cells get bit 24 plus the colour, for example 0x0000FF becomes 0x010000FF.
            // Unmapped cells stay 0.
            foreach (var (_, rz) in map) k[rz >> 8, rz & 0xFF] = 0x01000000 | c[rz >> 8, rz & 0xFF];
            // The "color" grid carries the same colours that CUSTOM mode would send.
            sb.Append("{\"effect\":\"CHROMA_CUSTOM_KEY\",\"param\":{\"color\":"); Grid(false); sb.Append(",\"key\":[");
            for (int r = 0; r < Rows; r++)
            {
                if (r > 0) sb.Append(',');
                sb.Append('[');
                for (int x = 0; x < Cols; x++) { if (x > 0) sb.Append(','); sb.Append(k[r, x]); }
                sb.Append(']');
            }
            sb.Append("]}}");
            return sb.ToString();
        }
    }
