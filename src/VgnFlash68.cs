/*
 * Lists VGN Flash68 and Flash68+ boards and finds their HID interface; links come from
 * FlAlphaLink.Flash68, which turns probing off and waits up to 100 ms per reply.
 */
using HidSharp;

namespace DeviceBattery
{
    // VGN Flash68 / Flash68+:跟 FL Alpha 同一套写法,DD 只发改了的(差量)。
    internal static class VgnFlash68
    {
        public const int Vid = 0x391D;
        /// <summary>
        /// Frame size in bytes, sent as four 0xDD packets: three of 56 bytes and one of 51.
        /// </summary>
        public const int DdBytes = 219;

        public static HidDevice Find(int pid) => HidFind.Find(Vid, pid, 0x10000u, 65, null, null);
        public static bool Present(int pid)
        {
            try { return HidFind.Present(Vid, pid) && Find(pid) != null; }
            catch { return false; }
        }

        public static readonly int[] Pids = [0x2007, 0x2011, 0x2009];
        public static readonly (KeySlot[] Keys, int Leds, (int Key, int Led)[] Extras) Map = UnitMap.Load("vgn_flash68_map.json");

        public static readonly Board[] Boards = Pids.Select(pid => new Board
        {
            Id = pid == 0x2007 ? "vgn-flash68" : $"vgn-flash68-{pid:x4}",
            Title = pid == 0x2009 ? "VGN Flash68+" : "VGN Flash68", P = pid == 0x2009 ? "lights.vgn-flash68plus." : "lights.vgn-flash68.",
            DeviceTag = $@"VID_391D&PID_{pid:X4}", Keys = Map.Keys, Leds = Map.Leds,
            MakeLink = () => new ExtraLink(FlAlphaLink.Flash68(pid), Map.Extras),
            Present = () => Present(pid),
        }).ToArray();
    }
}
