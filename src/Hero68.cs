/*
 * Selects the lighting interface of one model that shares its vendor and product ids with two
 * sibling classes, telling them apart only by product name through K98Proto.Hero68Name. Find
 * passes the cached name check to HidFind.Find, and the key map is loaded once when the class is
 * initialised.
 */
using System.Collections.Generic;
using HidSharp;

namespace DeviceBattery
{
    /// Hero68 HE:明文 RGB 协议(同族 Hero 84 HE / Hero 99 HE),灯光通道是厂商 usage 上的 OUT report。
    internal static class Hero68
    {
        public const int Vid = 0x372E;
        public const int Pid = 0x103E;
        public const string Tag = "hero68he";
        public static readonly (KeySlot[] Keys, int RgbRows, (int Row, int Spare)[] Phantoms) Map =
            UnitMap.Load("hero68he_map.json");

        // 产品名 → 是不是 Hero 68。
        static bool NameOk(HidDevice d)
        {
            // The lock guards the shared per-path cache against concurrent lookups.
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
                    // A failed read is not cached, so a later lookup reads the name again.
                    return false;   // 读不到产品名 = 不是
                }
                // The verdict is stored per DevicePath and returned in the same expression.
                return names[d.DevicePath] = K98Proto.Hero68Name(n);
            }
        }

        public static HidDevice Find() => HidFind.Find(Vid, Pid, 0xFF600061, 64, where: NameOk);
        public static bool Present() { try { return Find() is not null; } catch { return false; } }

        static readonly Dictionary<string, bool> names = new();
    }
}
