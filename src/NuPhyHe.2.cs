/*
 * Describes the NuPhy HE boards driven through FlAlphaLink: each Model carries its product IDs,
 * key map file and 0xDD frame size, and Boards expands every model and PID into one Board entry.
 */
using HidSharp;

namespace DeviceBattery
{
    internal static class NuPhyHe
    {
        public const int Vid = 0x19F5;
        public const string Hint = "只支持插线；先关掉 NuPhy 网页驱动（drive.nuphy.io）和 NuPhyIO；先把键盘背光打开、亮度调高（灯效颜色会跟着键盘亮度变暗）；停止后约 3 秒自动回到原来的灯效";

        public sealed record Model(string Id, string Title, int[] Pids, string MapFile, int DdBytes)
        {
            /// <summary>
            /// Loaded once per Model instance, when it is constructed.
            /// </summary>
            public readonly (KeySlot[] Keys, int Leds, (int Key, int Led)[] Extras) Map = UnitMap.Load(MapFile);
        }

        public static readonly Model Halo65He = new("nuphy-halo65he", "NuPhy Halo65 HE · 测试", [0x6112, 0x6113], "nuphy_halo65he_map.json", 216);

        public static readonly Model Wh80 = new("nuphy-wh80", "NuPhy WH80 · 测试", [0xA011, 0x6139], "nuphy_wh80_map.json", 288);

        /// <summary>
        /// The first PID gets the bare id and others a hex suffix, e.g. Wh80 with 0x6139 becomes
        /// nuphy-wh80-6139.
        /// </summary>
        public static string Tag(Model m, int pid) => pid == m.Pids[0] ? m.Id : $"{m.Id}-{pid:x4}";
        public static HidDevice Find(int pid) => FlAlpha.Find(pid, Vid);
        public static bool Present(int pid) { try { return HidFind.Present(Vid, pid) && Find(pid) != null; } catch { return false; } }
        public static bool Is(string id) => id.StartsWith("nuphy-halo65he") || id.StartsWith("nuphy-wh80");
        public static readonly Model[] Models = [Halo65He, Wh80];
        /// <summary>
        /// Declared after Models because static initializers run in order; Leds is DdBytes / 3,
        /// giving 72 for Halo65 HE and 96 for WH80.
        /// </summary>
        public static readonly Board[] Boards = Models.SelectMany(m => m.Pids.Select(pid => new Board
        {
            Id = Tag(m, pid), Title = m.Title, P = "lights." + m.Id + ".",
            DeviceTag = $@"VID_19F5&PID_{pid:X4}", Keys = m.Map.Keys, Leds = m.DdBytes / 3,
            MakeLink = () => FlAlphaLink.NuPhy(m, pid), Present = () => Present(pid),
        })).ToArray();
    }
}
