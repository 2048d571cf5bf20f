using System;
using System.Linq;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;

namespace DeviceBattery
{
    internal static class JdRs2
    {
        public const string Id = "jamesdonkey-rs2r";
        public const string Product = "RS2(R)";

        private static string Name(HidDevice d)
        {
            // A missing name, or one whose read throws, counts as unnamed, so that device is never
            // matched.
            try { return (d.GetProductName() ?? "").Trim(); } catch { return ""; }
        }

        /// <summary>
        /// Prefix match, so names with extra text after "RS2(R)" also pass. Find uses the exact
        /// match in IsDevice instead.
        /// </summary>
        public static bool IsName(HidDevice d) => Name(d).StartsWith(Product, StringComparison.OrdinalIgnoreCase);
        public static bool IsDevice(HidDevice d) => string.Equals(Name(d), Product, StringComparison.OrdinalIgnoreCase);

        public static HidDevice Find() => KT68.FindSonix(IsDevice);
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        /// <summary>
        /// The layout is loaded once for the type from the bundled file named here.
        /// </summary>
        public static readonly (KeySlot[], int, (int,int)[]) Map = UnitMap.Load("jamesdonkey_rs2r_map.json");
    }

    internal static class RxStormRX870
    {
        public const string Id = "rxstorm-rx870";
        public const string Product = "RX870 Gaming Keyboard";

        private static string Name(HidDevice d)
        {
            try { return (d.GetProductName() ?? "").Trim(); } catch { return ""; }
        }

        /// <summary>
        /// Looser than IsDevice: any name starting with "RX870" passes here, while Find requires
        /// the full product name.
        /// </summary>
        public static bool IsName(HidDevice d) => Name(d).StartsWith("RX870", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Takes a plain string, possibly null, so a name already in hand can be checked without a
        /// device.
        /// </summary>
        public static bool IsProduct(string n) => string.Equals((n ?? "").Trim(), Product, StringComparison.OrdinalIgnoreCase);
        public static bool IsDevice(HidDevice d) => IsProduct(Name(d));

        public static HidDevice Find() => KT68.FindSonix(IsDevice);
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly (KeySlot[], int, (int,int)[]) Map = UnitMap.Load("rx_storm_rx870_map.json");
    }

    internal static class AK980
    {
        public const int Vid = 0x0c45, Pid = 0x8006;
        public const string Product = "AK980";

        public static HidDevice Find()
        {
            // Only devices with this vendor and product ID are scanned, and other models below
            // share the same pair. The product name and the 0xFF130001 usage therefore decide the
            // match, and that usage picks out the one interface of the keyboard that declares it.
            // If reading a candidate's name or report descriptor throws, that candidate is skipped
            // and the scan continues.
            foreach (var c in DeviceList.Local.GetHidDevices(Vid, Pid)) {
                try {
                    if (HidName.Same(c.GetProductName(), Product) &&
                        c.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u)))
                        return c;
                } catch { }
            }
            return null;
        }

        /// <summary>
        /// Any exception during enumeration is reported as not present rather than passed to the
        /// caller.
        /// </summary>
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly (KeySlot[], int, (int,int)[]) Map = UnitMap.Load("ajazz_ak980_map.json");
    }

    internal static class LangtuLT104
    {
        public const int Vid = 0x0c45, Pid = 0x8009;
        public const string Product = "LT104";

        public static HidDevice Find()
        {
            foreach (var c in DeviceList.Local.GetHidDevices(Vid, Pid)) {
                try {
                    if (HidName.Same(c.GetProductName(), Product) &&
                        c.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u)))
                        return c;
                } catch { }
            }
            return null;
        }

        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly (KeySlot[], int, (int,int)[]) Map = UnitMap.Load("langtu_lt104_map.json");
    }

    internal static class AjazzMK87
    {
        public const string Id = "ajazz-mk87";
        /// <summary>
        /// Same IDs as LangtuLT104 and MagFlash80, so only the product name tells these three
        /// apart.
        /// </summary>
        public const int Vid = 0x0c45, Pid = 0x8009;
        public const string Product = "AJAZZ KEYBOARD";

        public static HidDevice Find()
        {
            foreach (var c in DeviceList.Local.GetHidDevices(Vid, Pid)) {
                try {
                    if (HidName.Same(c.GetProductName(), Product) &&
                        c.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u)))
                        return c;
                } catch { }
            }
            return null;
        }

        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly (KeySlot[], int, (int,int)[]) Map = UnitMap.Load("ajazz_mk87_map.json");
    }

    internal static class MagFlash80
    {
        public const string Id = "magpower-flash80";
        public const int Vid = 0x0c45, Pid = 0x8009;
        public const string Product = "Flash 80";

        public static HidDevice Find()
        {
            foreach (var c in DeviceList.Local.GetHidDevices(Vid, Pid)) {
                try {
                    if (HidName.Same(c.GetProductName(), Product) &&
                        c.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u)))
                        return c;
                } catch { }
            }
            return null;
        }

        public static bool Present() { try { return Find() != null; } catch { return false; } }

        /// <summary>
        /// Reuses the AjazzMK87 layout file rather than a file of its own.
        /// </summary>
        public static readonly (KeySlot[], int, (int,int)[]) Map = UnitMap.Load("ajazz_mk87_map.json");
    }

    internal static class LangtuT88Sonix
    {
        public const string Id = "langtu-t88";
        /// <summary>
        /// Shares its IDs with AK980 and VterGalaxy100, so the product name decides.
        /// </summary>
        public const int Vid = 0x0c45, Pid = 0x8006;
        public const string Product = "T88-USB";

        public static HidDevice Find()
        {
            foreach (var c in DeviceList.Local.GetHidDevices(Vid, Pid)) {
                try {
                    if (HidName.Same(c.GetProductName(), Product) &&
                        c.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u)))
                        return c;
                } catch { }
            }
            return null;
        }

        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly (KeySlot[], int, (int,int)[]) Map = UnitMap.Load("langtu_t88_sonix_map.json");
    }

    internal static class VterGalaxy100
    {
        public const string Id = "vter-galaxy100";
        public const int Vid = 0x0c45, Pid = 0x8006;
        /// <summary>
        /// A device with either name counts as this model.
        /// </summary>
        public static readonly string[] Products = { "galaxy100", "galaxy100 RGB" };

        public static bool IsName(HidDevice d)
        {
            try {
                var n = d.GetProductName();
                return Products.Any(p => HidName.Same(n, p));
            } catch { return false; }
        }

        public static HidDevice Find()
        {
            foreach (var c in DeviceList.Local.GetHidDevices(Vid, Pid)) {
                try {
                    if (IsName(c) && c.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u)))
                        return c;
                } catch { }
            }
            return null;
        }

        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly (KeySlot[], int, (int,int)[]) Map = UnitMap.Load("vter_galaxy100_map.json");
    }

    internal static class VK99V1
    {
        public const string Id = "valkyrie-vk99v1";
        public const string Product = "Valkyrie-99";

        public static bool IsDevice(HidDevice d)
        {
            try {
                // All whitespace is removed before an exact compare, so "Valkyrie - 99" matches
                // but "Valkyrie-99 Pro" does not.
                var n = string.Concat((d.GetProductName() ?? "").Where(c => !char.IsWhiteSpace(c)));
                return n.Equals(Product, StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }

        public static HidDevice Find() => KT68.FindSonix(IsDevice);
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly (KeySlot[], int, (int,int)[]) Map = UnitMap.Load("valkyrie_vk99v1_map.json");
    }

    internal static class Valkyrie75
    {
        public const string Id = "valkyrie-vk75v1";
        public const string Product = "Valkyrie 75";

        public static bool IsName(HidDevice d)
        {
            try {
                // After whitespace is stripped, this is a substring test, so names with text
                // before or after "Valkyrie 75" also match.
                var n = string.Concat((d.GetProductName() ?? "").Where(c => !char.IsWhiteSpace(c)));
                return n.Contains("VALKYRIE75", StringComparison.OrdinalIgnoreCase);
            } catch { return false; }
        }

        public static HidDevice Find() => KT68.FindSonix(IsName);
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly (KeySlot[], int, (int,int)[]) Map = UnitMap.Load("valkyrie75_map.json");
    }
}
