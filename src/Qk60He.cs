/*
 * Finds and lists Qwertykeys QK60 HE boards; each link is FlAlphaLink wrapped in ExtraLink with
 * the map's extra key-to-LED pairs.
 */
using HidSharp;

namespace DeviceBattery
{
    // Qwertykeys QK60 HE:和 FL Alpha 同一套写法。
    // 主 PID 以外只按键盘的 USB 产品名 "QK60HE" 认。
    internal static class Qk60He
    {
        public const int Vid = 0x19F5;
        public static string Tag(int pid) => pid == 0xFB8A ? "qk60he" : $"qk60he-{pid:x4}";

        /// <summary>
        /// The main PID 0xFB8A is accepted as is; other PIDs need the product name QK60HE, ignoring
        /// spaces and case, and a failed name read rejects the device.
        /// </summary>
        static bool NameOk(int pid, HidDevice d)
        {
            if (pid == 0xFB8A) return true;
            try { return (d.GetProductName() ?? "").Replace(" ", "").Equals("QK60HE", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        /// <summary>
        /// Two lookups with different criteria, both filtered by NameOk; the second runs only when
        /// the first finds nothing.
        /// </summary>
        public static HidDevice Find(int pid)
            => HidFind.Find(Vid, pid, 0x10000u, null, null, d => NameOk(pid, d))
               ?? HidFind.Find(Vid, pid, null, 65, null, d => NameOk(pid, d));   // 兜底
        public static bool Present(int pid)
        {
            try { return HidFind.Present(Vid, pid) && Find(pid) != null; }
            catch { return false; }
        }

        public static readonly int[] Pids = [0xFB8A, 0x2011];
        public static readonly (KeySlot[] Keys, int Leds, (int Key, int Led)[] Extras) Map = UnitMap.Load("qk60he_map.json");

        /// <summary>
        /// Leds is fixed at 128 for every PID, and all PIDs share one settings prefix.
        /// </summary>
        public static readonly Board[] Boards = Pids.Select(pid => new Board
        {
            Id = Tag(pid), Title = "Qwertykeys QK60 HE · 测试", P = "lights.qk60he.",
            DeviceTag = $@"VID_19F5&PID_{pid:X4}", Keys = Map.Keys, Leds = 128,
            MakeLink = () => new ExtraLink(FlAlphaLink.Qk60(pid), Map.Extras),
            Present = () => Present(pid),
        }).ToArray();
    }
}
