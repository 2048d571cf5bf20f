/*
 * Selects one model's lighting interface among devices sharing its vendor and product ids with two
 * sibling classes, accepting a device only when its product name contains the model fragment.
 * Verdicts are cached per device path under a lock, and the key map is loaded once when the class
 * is initialised. Present converts any lookup error to false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    /// Hero84 HE:明文 RGB 协议(同族 Hero 68/99),灯光通道是厂商 usage 上的 OUT report。
    internal static class Hero84
    {
        public const int Vid = 0x372E;
        public const int Pid = 0x103E;
        public const string Tag = "hero84he";
        public static readonly (KeySlot[] Keys, int RgbRows, (int Row, int Spare)[] Phantoms) Map =
            UnitMap.Load("hero84he_map.json");

        // 产品名 → 是不是 Hero 84。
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
                    // A failed read is not cached, so a later lookup tries the name again.
                    return false;   // 读不到产品名 = 不是
                }
                // Spaces are removed and the name upper-cased before the substring test, so
                // spacing and case don't matter. A null name becomes empty and is rejected.
                return names[d.DevicePath] = (n ?? "").Replace(" ", "").ToUpperInvariant().Contains("HERO84");
            }
        }

        public static HidDevice Find() => HidFind.Find(Vid, Pid, 0xFF600061, 64, where: NameOk);
        public static bool Present() { try { return Find() is not null; } catch { return false; } }

        static readonly Dictionary<string, bool> names = new();
    }
}
