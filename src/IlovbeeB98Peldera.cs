using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    // B98 Peldera 固件：VID_342D&PID_E494，按产品名与报告长度核验接口。
    internal static class IlovbeeB98Peldera
    {
        public const string Id = "ilovbee-b98-peldera";
        public const string Product = "B98";
        public const int Vid = 0x342D, Pid = 0xE494, LedCount = 114;

        public static HidSharp.HidDevice Find() => HidFind.Find(Vid, Pid, 0xFF600061u, null, null,
            // 只认产品名 B98 且输入/输出报告长度均为 33 的接口。
            d => d.GetProductName() == Product
                && d.GetMaxInputReportLength() == 33 && d.GetMaxOutputReportLength() == 33);

        /// <summary>
        /// Any exception while enumerating counts as absent, so Present never throws.
        /// </summary>
        public static bool Present()
        { try { return Find() != null; } catch { return false; } }

        /// <summary>
        /// Loaded once when the type is first used. The same key slots feed both the Board and its
        /// link.
        /// </summary>
        static readonly (KeySlot[] Keys, int Leds, (int Slot, int Led)[] Stream) Map = UnitMap.Load("ilovbee_b98_peldera_map.json");
        public static readonly Board Board = new Board
        {
            Id = Id, Title = "ilovbee B98 · Lumo固件", P = "lights.ilovbee-b98-peldera.", DeviceTag = "VID_342D&PID_E494",
            Keys = Map.Keys, Leds = 104,
            MakeLink = () => new SignalRgbLink(Find, Map.Keys, LedCount, Id, true, null,
                true, 104, 1,
                Enumerable.Repeat(0.5, 10).ToArray(), null, null),
            Present = Present,
        };
    }
}
