/*
 * Picks one model's lighting interface among devices sharing its vendor and product ids with two
 * sibling classes. A device qualifies when its normalised product name contains the model
 * fragment. The string overload does the normalising test, while the device overload reads the
 * name, caches the verdict per path under a lock and serves as the HidFind filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    /// Hero99 HE:明文 RGB 协议(同族 68/84),灯光通道是厂商 usage 上的 OUT report。
    internal static class Hero99
    {
        public const int Vid = 0x372E;
        public const int Pid = 0x103E;
        public const string Tag = "hero99he";
        public static readonly (KeySlot[] Keys, int RgbRows, (int Row, int Spare)[] Phantoms) Map =
            UnitMap.Load("hero99he_map.json");

        // 产品名去掉空格、'-'、'_' 后含 HERO99 即是。
        public static bool NameOk(string n) => new string(
            (n ?? "").ToUpperInvariant().Where(c => c is not (' ' or '-' or '_')).ToArray()
            ).Contains("HERO99");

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
                    // A failed read is not cached, so the device is reconsidered on the next
                    // lookup.
                    return false;   // 读不到产品名 = 不是
                }
                return names[d.DevicePath] = NameOk(n);
            }
        }

        public static HidDevice Find() => HidFind.Find(Vid, Pid, 0xFF600061, 64, where: NameOk);
        public static bool Present() { try { return Find() is not null; } catch { return false; } }

        static readonly Dictionary<string, bool> names = new();
    }
}
