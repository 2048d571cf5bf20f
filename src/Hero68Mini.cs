using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery
{
    static class Hero68Mini
    {
        /// <summary>
        /// Same string as Board.Id.
        /// </summary>
        public const string Tag = "hero68mini";

        public static bool NameOk(string n) => K98Proto.Hero68MiniName(n);

        // PID 103E(14126:4158),按产品名过滤
        public static HidDevice Find() => HidFind.Find(0x372E, 0x103E, 0xFF600061u, 64,
            null, d => { try { return NameOk(d.GetProductName()); } catch { return false; } });

        /// <summary>
        /// Find's name filter already catches GetProductName failures; this catch covers
        /// enumeration itself.
        /// </summary>
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        /// <summary>
        /// Reuses Hero68.Map.Keys with 104 LEDs. Tag is passed both to WithCal and to the link, so
        /// both use "hero68mini".
        /// </summary>
        public static readonly Board Board = new Board
        {
            Id = "hero68mini", Title = "HERO 68 MINI · 测试", P = "lights.hero68mini.",
            DeviceTag = "VID_372E&PID_103E",
            Keys = Hero68.Map.Keys, Leds = 104,
            MakeLink = () => new K98ProLink(K98ProLink.WithCal(Tag, Hero68.Map.Keys), Tag),
            Present = Present,
        };
    }
}
