/*
 * Finds three keyboard setups over HID and describes each one as a Board. Each Find walks the
 * local HID devices for its VID/PID and returns the first that has 64-byte input and output
 * reports, report ID 9 of length 64 in both directions, and a device item carrying usage
 * 0xFF600061. Present turns Find into a bool that is false on any exception. The Hi87 classes hand
 * an HpGt06Profile to the shared HpGt06Link, and the 2.4G receiver reuses the wired model's map,
 * key ids and UUIDs.
 */
using System;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    /// <summary>HP GT06 有线键盘：按 VID/PID、产品名与厂商自定义 HID 接口(报告 ID 9、64 字节)识别。</summary>
    internal static class HpGt06
    {
        public const int Vid = 0x38A6, Pid = 0x275B; public const string Tag = "hp-gt06";
        public static HidDevice? Find()
        {
            foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
            {
                // An exception while probing one device is swallowed, so that device is skipped
                // and the search moves on to the next.
                try
                {
                    // A null product name fails the comparison and skips the device. Surrounding
                    // whitespace and letter case are ignored.
                    if (!string.Equals(d.GetProductName()?.Trim(), "HP GT06", StringComparison.OrdinalIgnoreCase)) continue;
                    // These cheap length checks run before the report descriptor is parsed.
                    if (d.GetMaxInputReportLength() != 64 || d.GetMaxOutputReportLength() != 64) continue;
                    var rd = d.GetReportDescriptor();
                    // Several HID collections can share one VID/PID, so only a collection whose
                    // usages include this value is accepted.
                    if (!rd.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF600061))) continue;
                    // Both an input and an output report with ID 9 and length 64 must exist.
                    if (!rd.InputReports.Any(r => r.ReportID == 9 && r.Length == 64) ||
                        !rd.OutputReports.Any(r => r.ReportID == 9 && r.Length == 64)) continue;
                    return d;
                }
                catch { }
            }
            // Returns null when no collection passes every check.
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }
        public static readonly (KeySlot[] Keys, int MaxSlot, (int Vk, int Slot)[] Indicators) Map = UnitMap.Load("hp_gt06_map.json");
        /// <summary>
        /// DeviceTag is formatted with X4, giving VID_38A6&amp;PID_275B. MakeLink creates a new
        /// link on each call.
        /// </summary>
        public static readonly Board Board = new Board
        {
            Id = "hp-gt06", Title = "HP GT06 · 有线测试", P = "lights.hp-gt06.", DeviceTag = $"VID_{Vid:X4}&PID_{Pid:X4}",
            Keys = Map.Keys, Leds = 107, MakeLink = () => new HpGt06Link(),
            Present = HpGt06.Present,
        };
    }

    /// <summary>莱奥伯格 Hi87 Pro（USB 有线），与 HP GT06 同协议族，复用 HpGt06Link。</summary>
    internal static class LeobogHi87
    {
        public const string Tag = "leobog-hi87pro";
        public const int Leds = 105;
        // USB 有线版的 VID:PID 组合。
        static readonly (int Vid, int Pid)[] Usb = { (0x372E, 0x10D7), (0x38A6, 0x2336) };
        /// <summary>
        /// The 2.4G receiver profile uses these same values.
        /// </summary>
        internal static readonly ulong[] Uuids = { 0x150000000022UL, 0x170000000002UL };
        public static readonly (KeySlot[] Keys, int MaxSlot, (int Vk, int Slot)[] Indicators) Map = UnitMap.Load("leobog_hi87pro_map.json");
        /// <summary>
        /// Slots are de-duplicated and sorted, so map slots 5, 3 and 5 become [3, 5].
        /// </summary>
        public static readonly int[] KeyIds = Map.Keys.Select(k => k.Slot).Distinct().OrderBy(x => x).ToArray();
        public static HidDevice? Find()
        {
            // The pairs are tried in array order, and the first matching device wins. Unlike the
            // GT06, the product name is not checked.
            foreach (var (vid, pid) in Usb)
                foreach (var d in DeviceList.Local.GetHidDevices(vid, pid))
                {
                    try
                    {
                        if (d.GetMaxInputReportLength() != 64 || d.GetMaxOutputReportLength() != 64) continue;
                        var rd = d.GetReportDescriptor();
                        if (!rd.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF600061))) continue;
                        if (!rd.InputReports.Any(r => r.ReportID == 9 && r.Length == 64) ||
                            !rd.OutputReports.Any(r => r.ReportID == 9 && r.Length == 64)) continue;
                        return d;
                    }
                    catch { }
                }
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }
        // Profile：与 HP GT06 同族，复用 line client（HpGt06Link(profile)）。
        static readonly HpGt06Profile Profile = new HpGt06Profile
        {
            Tag = Tag, Name = "Hi87 Pro", Find = Find, Uuids = Uuids, Firmware = null, KeyIds = KeyIds, Beads = false, FullColor = false,
        };
        /// <summary>
        /// DeviceTag names only the first USB pair, even though Find also accepts the second one.
        /// </summary>
        public static readonly Board Board = new Board
        {
            Id = Tag, Title = "莱奥伯格 Hi87 Pro · 测试", P = "lights.leobog-hi87pro.", DeviceTag = "VID_372E&PID_10D7",
            Keys = Map.Keys, Leds = Leds, MakeLink = () => new HpGt06Link(Profile), Present = Present,
        };
    }

    /// <summary>莱奥伯格 Hi87 Pro 的 2.4G 接收器(VID_258A&PID_02D7)；产品名须含 "Hi87"，
    /// 且 USB 有线版同时在场时不算在场。</summary>
    internal static class LeobogHi87Rx
    {
        public const string Tag = "leobog-hi87pro-24g";
        public const int Vid = 0x258A, Pid = 0x02D7;
        public static HidDevice? Find()
        {
            foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
            {
                try
                {
                    // A null name becomes "" and fails. Otherwise the name only has to contain
                    // "Hi87", in any case.
                    if ((d.GetProductName() ?? "").IndexOf("Hi87", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (d.GetMaxInputReportLength() != 64 || d.GetMaxOutputReportLength() != 64) continue;
                    var rd = d.GetReportDescriptor();
                    if (!rd.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF600061))) continue;
                    if (!rd.InputReports.Any(r => r.ReportID == 9 && r.Length == 64) ||
                        !rd.OutputReports.Any(r => r.ReportID == 9 && r.Length == 64)) continue;
                    return d;
                }
                catch { }
            }
            return null;
        }
        /// <summary>
        /// The &amp;&amp; short-circuits, so the wired board is probed only when a receiver
        /// matched. If the wired board is present, it takes precedence and the receiver counts as
        /// absent.
        /// </summary>
        public static bool Present() { try { return Find() != null && !LeobogHi87.Present(); } catch { return false; } }
        /// <summary>
        /// Unlike the wired profile, this one sets Fps to 15 and an Offline message.
        /// </summary>
        static readonly HpGt06Profile Profile = new HpGt06Profile
        {
            Tag = Tag, Name = "Hi87 Pro 2.4G", Find = Find, Uuids = LeobogHi87.Uuids, Firmware = null, KeyIds = LeobogHi87.KeyIds, Beads = false, FullColor = false,
            Fps = 15,
            Offline = "接收器没回应：键盘拨到 2.4G 档、按一下键唤醒，退出官方驱动(OemDrv、LightingService)、关掉 hia.leobog.com 网页",
        };
        /// <summary>
        /// The P value, Keys and Leds match the wired board's. Only Id, Title, DeviceTag, Present
        /// and the profile passed to the link differ.
        /// </summary>
        public static readonly Board Board = new Board
        {
            Id = Tag, Title = "莱奥伯格 Hi87 Pro · 2.4G 测试", P = "lights.leobog-hi87pro.", DeviceTag = "VID_258A&PID_02D7",
            Keys = LeobogHi87.Map.Keys, Leds = LeobogHi87.Leds, MakeLink = () => new HpGt06Link(Profile), Present = Present,
        };
    }
}
