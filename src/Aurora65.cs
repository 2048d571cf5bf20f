/*
 * Identifies one keyboard model among devices that share its vendor and product ids by checking
 * each candidate's product name, and loads the model's key map from a JSON file. Find passes the
 * name check to HidFind.Find as a filter. A per-path cache means each device's product name is
 * read only once, unless the read fails. Rid takes the output report id for the lighting interface
 * from the device's report descriptor.
 */
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    /// Aurora 65:明文 RGB 协议,灯光接口是厂商 usage 上的 OUT report;与同 pid 的键盘靠产品名区分。
    internal static class Aurora65
    {
        public const int Vid = 0x372E;
        public const int Pid = 0x105C;
        public static readonly (KeySlot[] Keys, int RgbRows, (int Row, int Spare)[] Phantoms) Map =
            UnitMap.Load("aurora65_map.json");

        // 产品名 → 是不是这个型号(型号名单唯一源 K98Proto)。
        static bool NameOk(HidDevice d)
        {
            // The lock makes concurrent lookups share one cache without racing on the dictionary.
            lock (names)
            {
                if (names.TryGetValue(d.DevicePath, out var v))
                {
                    return v;
                }
                string n;
                try
                {
                    n = d.GetProductName();
                }
                catch
                {
                    // This result is not cached, so the name is read again on the next lookup.
                    return true;   // 读不到产品名:别因读不到把键盘筛掉
                }
                // The assignment stores and returns the verdict in one step, so later calls for
                // the same path skip the product-name read.
                return names[d.DevicePath] = K98Proto.Aurora65Name(n);
            }
        }

        public static HidDevice Find() => HidFind.Find(Vid, Pid, 0xFF600061, 64, where: NameOk);
        /// <summary>
        /// Any exception from enumeration or the name check makes Present report false instead of
        /// throwing.
        /// </summary>
        public static bool Present() { try { return Find() is not null; } catch { return false; } }

        // 产品名判型的缓存:键 DevicePath
        static readonly Dictionary<string, bool> names = new();

        /// 灯光接口的 OUT report id:描述符里非 0 的 OUT id 恰好一个时取它,否则 null
        public static byte? Rid(HidDevice d)
        {
            try
            {
                // Example: output reports with ids 0, 5, 5 reduce to [5] and give 5. Ids 5 and 6,
                // or only id 0, give null.
                var o = d.GetReportDescriptor().OutputReports
                    .Select(r => (int)r.ReportID).Where(i => i != 0).Distinct().ToArray();
                return o.Length == 1 ? (byte)o[0] : null;
            }
            catch
            {
                // A descriptor that can't be read or parsed also gives null.
                return null;
            }
        }
    }
}
