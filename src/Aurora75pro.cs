/*
 * Shares its vendor and product ids with another model's class, so it claims a device only when
 * the product name, space-stripped and upper-cased, equals the expected string exactly rather than
 * merely containing it. The string overload does the comparison. The device overload reads the
 * name, caches the verdict per path and serves as the HidFind filter.
 */
using System;
using System.Collections.Generic;
using HidSharp;

namespace DeviceBattery
{
    /// Aurora 75 Pro:与同 pid 的键盘靠产品名区分(只认 "AURORA75PRO")。
    internal static class Aurora75pro
    {
        public const int Vid = 0x372E;
        public const int Pid = 0x105C;
        public const string Tag = "aurora75pro";
        public const ulong Uuid = 0x110000000040UL;

        // 产品名去掉空格后必须正好是 AURORA75PRO;拿不到产品名 = 绝不认领。
        public static bool NameOk(string? n) =>
            (n ?? "").Replace(" ", "").ToUpperInvariant() == "AURORA75PRO";

        static bool NameOk(HidDevice d)
        {
            lock (names)
            {
                if (names.TryGetValue(d.DevicePath, out var v))
                {
                    return v;
                }
                string? n = null;
                try
                {
                    n = d.GetProductName();
                }
                catch
                {
                    // Read failures reject the device without caching, so it is reconsidered on
                    // the next lookup.
                    return false;
                }
                // Caching by DevicePath means a device that reappears under the same path keeps
                // its earlier verdict.
                return names[d.DevicePath] = NameOk(n);
            }
        }
        public static HidDevice Find() => HidFind.Find(Vid, Pid, 0xFF600061, 64, where: NameOk);
        public static bool Present() { try { return Find() is not null; } catch { return false; } }

        static readonly Dictionary<string, bool> names = new();
    }
}
