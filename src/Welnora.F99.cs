namespace DeviceBattery
{
    // ==============================================================
    // WELNORA F99（VID_258A&PID_010C,126 灯）
    // 与 F75 同走引擎 F87V1Link;型号读不到时按 DevGate 归属认。
    // 键表 welnora_f99_map.json。
    // ==============================================================
    static class WelnoraF99
    {
        /// <summary>
        /// Exactly 164. A null model is false here, so Find's DevGate branch handles that case.
        /// </summary>
        public static bool IsF99(int? model) => model == 164;

        public static HidSharp.HidDevice Find()
        {
            var d = F87V1.Find();
            if (d == null) return null;
            var m = F87V1.Model(d);
            // Accepts model 164, or an unreadable model only when DevGate assigns this path to
            // "welnora-f99". A null DevicePath is looked up as "".
            if (!(IsF99(m) || (m == null && DevGate.Owner(d.DevicePath ?? "") == "welnora-f99"))) return null;
            return d;
        }

        public static readonly KeySlot[] Keys = CMK87.Load("welnora_f99_map.json").Keys;

        /// <summary>
        /// Passes periodMs 3.0, where F75 and K1 leave F87V1Link's default.
        /// </summary>
        public static readonly Board Board = new Board
        {
            Id = "welnora-f99", Title = "F99", P = "lights.welnora-f99.",
            DeviceTag = "VID_258A&PID_010C", Keys = Keys, Leds = 126,
            MakeLink = () => new F87V1Link(Find, Keys, "welnora-f99",
                periodMs: 3.0),
            Present = () => Find() != null,
        };
    }
}
