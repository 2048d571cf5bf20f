/*
 * Holds the connection constants, key map and side-strip zones for one model and finds its
 * lighting interface by vendor, product id, usage value and length alone, with no product-name
 * check. Packets forwards to K98Proto.Packets, using report id 9 unless another id is given.
 */
using System.Collections.Generic;
using HidSharp;

namespace DeviceBattery
{
    /// K98 Pro 灯光接口(report ID 9;明文协议)
    internal static class K98Pro
    {
        public const int Vid = 0x372E, Pid = 0x10E5;
        public const byte ReportId = 9;

        public static readonly (KeySlot[] Keys, int RgbRows, (int Row, int Spare)[] Phantoms) Map =
            UnitMap.Load("k98pro_map.json");

        /// <summary>侧灯条的分区(灯号接在按键之后),从灯条表载入;没有表时为空。</summary>
        public static readonly HiveZone[] SideZones = HiveStrip.Load("k98pro_extra.json").Zones;

        public static HidDevice Find() => HidFind.Find(Vid, Pid, 0xFF600061, 64);
        /// <summary>
        /// Any lookup error makes Present report false.
        /// </summary>
        public static bool Present() { try { return Find() is not null; } catch { return false; } }

        public static List<byte[]> Packets(byte cmd, byte param, List<byte> data, byte rid = ReportId) =>
            K98Proto.Packets(rid, cmd, param, data);
    }
}
