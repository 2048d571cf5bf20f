using System;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    internal static class NuPhyHe
    {
        public const int Vid = 0x19F5;

        /// <summary>
        /// Each model loads its own key map from MapFile when it is constructed, so the static
        /// models below read their files when NuPhyHe is first initialized.
        /// </summary>
        public sealed record Model(string Id, string Title, int[] Pids, string MapFile, int DdBytes)
        {
            public readonly (KeySlot[] Keys, int Leds, (int, int)[] Extra) Map = UnitMap.Load(MapFile);
        }

        public static readonly Model Halo65He = new("nuphy-halo65he", "NuPhy Halo65 HE · 测试",
            new[] { 0x6112, 0x6113 }, "nuphy_halo65he_map.json", 216);
        public static readonly Model Wh80 = new("nuphy-wh80", "NuPhy WH80 · 测试",
            new[] { 0xA011, 0x6139 }, "nuphy_wh80_map.json", 288);
        public static readonly Model Air60He = new("nuphy-air60he", "NuPhy Air60 HE · 有线 V120 测试",
            new[] { 0xFEE0 }, "tuner_nuphy_air60he_map.json", 186);

        public static readonly Model[] Models = new[] { Halo65He, Wh80, Air60He };
        /// <summary>
        /// One board per product ID. Leds comes from DdBytes at three bytes per LED, not from the
        /// map: 216 gives 72, 288 gives 96 and 186 gives 62.
        /// </summary>
        public static readonly Board[] Boards = Models
            .SelectMany(m => m.Pids.Select(pid => new Board
            {
                Id = Tag(m, pid),
                Title = m.Title,
                P = $"lights.{m.Id}.",
                DeviceTag = $@"VID_19F5&PID_{pid:X4}",
                Keys = m.Map.Keys,
                Leds = m.DdBytes / 3,
                MakeLink = () => FlAlphaLink.NuPhy(m, pid),
                Present = () => Present(pid)
            }))
            .ToArray();
        /// <summary>
        /// The first product ID keeps the bare model id and the others get a suffix, e.g. Wh80 on
        /// 0xA011 gives "nuphy-wh80" and on 0x6139 gives "nuphy-wh80-6139".
        /// </summary>
        public static string Tag(Model m, int pid) => pid == m.Pids[0] ? m.Id : $"{m.Id}-{pid:x4}";
        /// <summary>
        /// Suffixed Halo65He and Wh80 ids also match, but Air60He ids never do.
        /// </summary>
        public static bool Is(string id) => id.StartsWith("nuphy-halo65he") || id.StartsWith("nuphy-wh80");

        public const string Air60Hint = "有线专项测试，支持原厂固件 V120 的 61 个按键灯。先关闭 NuPhy 网页驱动并调高键盘亮度。";
        public const string Hint = "只支持插线；先关掉 NuPhy 网页驱动（drive.nuphy.io）和 NuPhyIO；先把键盘背光打开、亮度调高（灯效颜色会跟着键盘亮度变暗）；停止后约 3 秒自动回到原来的灯效";

        public static HidDevice Find(int pid)
        {
            // Air60He has its own lookup, which only accepts an interface whose input reports are
            // 65 bytes long.
            return pid == 0xFEE0
                ? HidFind.Find(Vid, pid, 0x10000, 0x41, where: d => d.GetMaxInputReportLength() == 65)
                : FlAlpha.Find(pid, Vid);
        }
        public static bool Present(int pid)
        {
            // Any exception while looking for the device counts as absent.
            try { return HidFind.Present(Vid, pid) && Find(pid) is not null; }
            catch { return false; }
        }
        public static bool Air60Version(byte[]? info) => info is { Length: >= 31 } && info[1] == 0xAA && info[2] == 0x03 && info[5] == 0x16 && info[9] == 0x20 && info[10] == 1;
        /// <summary>
        /// The map must hold exactly 61 keys, and each key's slot is three bytes at Slot*3. A 0xff
        /// key must read f0 ff 01, and any other key must start with 0x10 and decode to its code.
        /// The 62nd triple, bytes 183 to 185, must be zero.
        /// </summary>
        public static bool Air60Matrix(byte[]? km) => Air60He.Map.Keys.Length == 61 && km is { Length: >= 186 } && Air60He.Map.Keys.All(k => { int a = k.Slot * 3; return k.Code == 0xff ? km[a] == 0xf0 && km[a + 1] == 0xff && km[a + 2] == 1 : km[a] == 0x10 && FlAlpha.Code(km[a], km[a + 1], km[a + 2]) == k.Code; }) && km[183] == 0 && km[184] == 0 && km[185] == 0;
    }
}
