using System.Collections.Concurrent;
using System.Linq;
using HidSharp;
using HidSharp.Reports;

namespace DeviceBattery;

internal static class KT68
{
    public const int Vid = 0x05AC;
    public const int Pid = 0x024F;
    public const uint Usage = 0xFF130001u;

    /// <summary>
    /// A failed name read yields "", so every name test on that device is false.
    /// </summary>
    private static string Product(HidDevice d) { try { return (d.GetProductName() ?? "").ToUpperInvariant(); } catch { return ""; } }
    public static bool IsAK650(HidDevice d)    => Product(d).Contains("AK650");

    public static HidDevice? FindSonix(System.Func<HidDevice, bool>? pick = null)
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
            try
            {
                // A null pick accepts every product on this VID/PID.
                if (pick != null && !pick(d)) continue;
                // Only an interface whose descriptor carries the vendor usage is returned, and the
                // first match wins.
                if (d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(Usage))) return d;
            }
            catch { /* probe next interface / product */ }
        return null;
    }

    // Other boards sharing this VID/PID are excluded by product name so they aren't taken for a KT68.
    public static HidDevice? Find() =>
        FindSonix(d => !IsAK650(d) && !Zh980Sonix.IsDevice(d) && !VK99V1.IsDevice(d) && !Valkyrie75.IsName(d)
                    && !GanssGs3108.IsName(d) && !GanssGs3104.IsName(d) && !GanssGs3075.IsName(d)
                    && !PD100M.IsName(d) && !JdRs2.IsName(d));

    /// <summary>
    /// A new board on 05AC:024F needs its name test added to Find's exclusions, or KT68 will claim
    /// that board too.
    /// </summary>
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    /// <summary>
    /// Ignores product names, so this is true for any board sharing 05AC:024F, not only a KT68.
    /// </summary>
    public static bool AnySonixPresent() { try { return FindSonix() != null; } catch { return false; } }

    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] FnTriple) Map = UnitMap.Load("kt68_map.json");
}

// AK650 — same 05AC:024F as the KT68, picked by product name.
internal static class AK650
{
    public static HidDevice? Find() => KT68.FindSonix(KT68.IsAK650);
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] FnTriple) Map = UnitMap.Load("ak650_map.json");
}

// 旋派 PD100M — VID/PID shared with KT68, so the product name is what discriminates.
internal static class PD100M
{
    public const string Id = "xuanpai-pd100m";
    public const string Product = "PD100M";

    // IsName matches the name as a prefix (used to keep it out of the KT68 scan);
    // IsDevice requires the exact name.
    private static string Name(HidDevice d) { try { return (d.GetProductName() ?? "").Trim(); } catch { return ""; } }
    /// <summary>
    /// Prefix match, so a name like "PD100M Pro" is kept out of the KT68 scan while IsDevice
    /// rejects it, and neither Find returns it.
    /// </summary>
    public static bool IsName(HidDevice d)   => Name(d).StartsWith(Product, System.StringComparison.OrdinalIgnoreCase);
    public static bool IsDevice(HidDevice d) => string.Equals(Name(d), Product, System.StringComparison.OrdinalIgnoreCase);

    public static HidDevice? Find() => KT68.FindSonix(IsDevice);
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] FnTriple) Map = UnitMap.Load("pd100m_map.json");
}

// JamesDonkey RS2(R) — same Sonix 05AC:024F as the KT68, product "RS2(R)".
internal static class JdRs2
{
    public const string Id = "jamesdonkey-rs2r";
    public const string Product = "RS2(R)";

    private static string Name(HidDevice d) { try { return (d.GetProductName() ?? "").Trim(); } catch { return ""; } }
    /// <summary>
    /// Same prefix/exact split as PD100M; a failed name read gives "" and fails both tests.
    /// </summary>
    public static bool IsName(HidDevice d)   => Name(d).StartsWith(Product, System.StringComparison.OrdinalIgnoreCase);
    public static bool IsDevice(HidDevice d) => string.Equals(Name(d), Product, System.StringComparison.OrdinalIgnoreCase);

    public static HidDevice? Find() => KT68.FindSonix(IsDevice);
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] FnTriple) Map = UnitMap.Load("jamesdonkey_rs2r_map.json");
}
