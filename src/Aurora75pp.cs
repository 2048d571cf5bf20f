/*
 * Picks the lighting interface of one model among devices with this vendor and product id. A
 * device is accepted only when its product name, with spaces removed and upper-cased, contains the
 * model string. Verdicts are cached per device path under a lock, so a device's name is read at
 * most once unless the read fails. Present turns any lookup error into false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    /// Aurora 75 PP:灯光接口在厂商 usage 上,按产品名筛。
    internal static class Aurora75pp
    {
        public const int Vid = 0x372E;
        public const int Pid = 0x10E0;
        public const string Tag = "aurora75pp";
        public static readonly (KeySlot[] Keys, int RgbRows, (int Row, int Spare)[] Phantoms) Map =
            UnitMap.Load("aurora75pp_map.json");

        // 产品名 → 是不是 Aurora 75;读不到产品名 = 不是。
        static bool NameOk(HidDevice d)
        {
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
                    // A failed read rejects the device without caching, so the next lookup tries
                    // it again.
                    return false;
                }
                // Spacing and letter case in the product name don't matter. A null name becomes an
                // empty string and is rejected.
                return names[d.DevicePath] = (n ?? "").Replace(" ", "").ToUpperInvariant().Contains("AURORA75");
            }
        }
        public static HidDevice Find() => HidFind.Find(Vid, Pid, 0xFF600061, 64, where: NameOk);
        public static bool Present() { try { return Find() is not null; } catch { return false; } }

        static readonly Dictionary<string, bool> names = new();
    }
}
