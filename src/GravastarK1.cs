namespace DeviceBattery
{
    // 重力星球 Mercury K1 (VID_258A&PID_010C):F87 帧 + gravastar_k1_map.json,126 LED。
    static class GravastarK1
    {
        public static bool IsK1(int m) => m == 436;

        /// <summary>
        /// A null model becomes -1, which IsK1 rejects, so an unreadable model never matches.
        /// </summary>
        public static HidSharp.HidDevice Find() { var d = F87V1.Find(); return d != null && IsK1(F87V1.Model(d) ?? -1) ? d : null; }

        /// <summary>
        /// Exceptions from enumeration or the model read count as absent instead of reaching the
        /// caller.
        /// </summary>
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly (KeySlot[] Keys, int Count, (int, int)[] Macros) Map = UnitMap.Load("gravastar_k1_map.json");

        /// <summary>
        /// Shares the 010C device with F75, F99 and BY0031; only the model number tells them apart.
        /// </summary>
        public static readonly Board Board = new Board
        {
            Id = "gravastar-k1", Title = "重力星球 Mercury K1 · 测试", P = "lights.gravastar-k1.",
            DeviceTag = "VID_258A&PID_010C",
            Keys = Map.Keys, Leds = 126,
            MakeLink = () => new F87V1Link(Find, Map.Keys, "gravastar-k1"),
            Present = Present,
        };
    }
}
