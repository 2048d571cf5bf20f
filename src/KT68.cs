using System;
using System.Linq;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery
{
    // ==============================================================
    // KT68(VID_05AC&PID_024F,SONiX):同 VID/PID 下多个机型,按产品名分流。
    // ==============================================================
    static class KT68
    {
        public const int Vid = 0x05AC;
        public const int Pid = 0x024F;     // 多机型共用,靠产品名区分
        public const uint Usage = 0xFF130001;

        /// <summary>
        /// The name is upper-cased, and is "" on a throw or null. The Contains tests below are
        /// therefore case-insensitive, and an unreadable name matches none of them.
        /// </summary>
        static string Product(HidDevice d) { try { return (d.GetProductName() ?? "").ToUpperInvariant(); } catch { return ""; } }
        public static bool IsAK650(HidDevice d) => Product(d).Contains("AK650");
        /// <summary>
        /// pick runs before the descriptor parse. A null pick accepts every name, and the first
        /// device declaring Usage wins.
        /// </summary>
        public static HidDevice FindSonix(Func<HidDevice, bool> pick = null)
        {
            foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
                try { if ((pick == null || pick(d)) && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(Usage))) return d; } catch { }
            return null;
        }
        /// <summary>
        /// KT68 is the fallback for this VID/PID. A device is taken only if no other model's test
        /// claims it, so any new model on 05AC:024F needs its exclusion added here.
        /// </summary>
        public static HidDevice Find() => FindSonix(d => !KeyverseInfi100.Reserved(Product(d)) && !TunerExact.ReservedSonix(Product(d)) && !AjazzAk870Pro.ReservedProduct(Product(d)) && !SknQinglong3.ReservedProduct(Product(d)) && !IsAK650(d) && !Zh980Sonix.IsDevice(d) && !VK99V1.IsDevice(d) && !Valkyrie75.IsName(d) && !GanssGs3108.IsName(d) && !GanssGs3104.IsName(d) && !GanssGs3075.IsName(d) && !EpomakerGlow75.IsName(d) && !PD100M.IsName(d) && !JdRs2.IsName(d) && !RxStormRX870.IsName(d) && !GanssES101T.IsDevice(d));
        public static bool Present() { try { return Find() != null; } catch { return false; } }
        /// <summary>
        /// This skips every exclusion. It is true whenever any device on this VID/PID declares
        /// Usage, whichever model that is.
        /// </summary>
        public static bool AnySonixPresent() { try { return FindSonix(null) != null; } catch { return false; } }

        public static readonly (KeySlot[] Keys, int Count, (int, int)[] Macros) Map = UnitMap.Load("kt68_map.json");
    }

    // ES101T:产品名精确匹配,SONiX 接口的 Input/Output/Feature 报告均为 65 字节
    static class GanssES101T
    {
        public const string Id = "ganss-es101t";
        public const string Product = "ES101T";
        public static readonly (KeySlot[] Keys, int Count, (int, int)[] Macros) Map = UnitMap.Load("ganss_es101t_map.json");
        /// <summary>
        /// Ordinal comparison, so case and surrounding spaces must match exactly; a null name is
        /// false.
        /// </summary>
        public static bool IsProduct(string n) => string.Equals(n, Product, StringComparison.Ordinal);
        public static bool IsDevice(HidDevice d) { try { return IsProduct(d.GetProductName()); } catch { return false; } }
        public static HidDevice Find()
        {
            return KT68.FindSonix(d =>
            {
                try
                {
                    var rd = d.GetReportDescriptor();
                    // Both the device-wide maximum lengths and one item declaring the vendor usage
                    // with input, output and feature reports of ID 0 and length 65 must hold.
                    return IsDevice(d) && d.GetMaxInputReportLength() == 65 && d.GetMaxOutputReportLength() == 65 && d.GetMaxFeatureReportLength() == 65
                        && rd.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(KT68.Usage) && i.Reports.Any(r => r.ReportType == ReportType.Input && r.ReportID == 0 && r.Length == 65)
                            && i.Reports.Any(r => r.ReportType == ReportType.Output && r.ReportID == 0 && r.Length == 65) && i.Reports.Any(r => r.ReportType == ReportType.Feature && r.ReportID == 0 && r.Length == 65));
                }
                catch { return false; }
            });
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }
    }

    // AK650:同 SONiX 接口,产品名含 AK650 即认;键位 ak650_map.json。
    static class AK650
    {
        public static readonly (KeySlot[] Keys, int Count, (int, int)[] Macros) Map = UnitMap.Load("ak650_map.json");
        /// <summary>
        /// IsAK650 is a substring test, so any name containing AK650 counts.
        /// </summary>
        public static HidDevice Find() { return KT68.FindSonix(KT68.IsAK650); }
        public static bool Present() { try { return Find() != null; } catch { return false; } }
    }

    // 玄派 PD100M:同 SONiX 接口,产品名精确匹配;键位 pd100m_map.json。
    static class PD100M
    {
        public const string Id = "xuanpai-pd100m";
        public const string Product = "PD100M";
        public static readonly (KeySlot[] Keys, int Count, (int, int)[] Macros) Map = UnitMap.Load("pd100m_map.json");
        static string Name(HidDevice d) { try { return (d.GetProductName() ?? "").Trim(); } catch { return ""; } }
        /// <summary>
        /// IsName is a prefix test, used by KT68 to exclude; IsDevice needs the whole trimmed name.
        /// For example "PD100M Pro" is kept out of KT68 but is not found by PD100M.Find.
        /// </summary>
        public static bool IsName(HidDevice d) => Name(d).StartsWith(Product, StringComparison.OrdinalIgnoreCase);
        public static bool IsDevice(HidDevice d) => string.Equals(Name(d), Product, StringComparison.OrdinalIgnoreCase);
        public static HidDevice Find() => KT68.FindSonix(IsDevice);
        public static bool Present() { try { return Find() != null; } catch { return false; } }
    }
}
