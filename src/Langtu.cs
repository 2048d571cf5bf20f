using System;
using System.Collections.Concurrent;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

// 浪图 LT104 — Sonix 0C45:8009, matched by exact product name on the vendor collection.
internal static class LangtuLT104
{
    public const int Vid = 0x0C45;
    public const int Pid = 0x8009;
    public const string Product = "LT104";
    public static HidDevice? Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
            try
            {
                // Same rule as AK980: a trimmed, case-insensitive exact name plus the vendor
                // usage; a null name skips the device.
                if (d.GetProductName() is { } p && p.Trim().Equals(Product, StringComparison.OrdinalIgnoreCase)
                    && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u))) return d;
            }
            catch { /* probe next interface / product */ }
        return null;
    }
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] FnTriple) Map = UnitMap.Load("langtu_lt104_map.json");
}

// Valkyrie VK99 V1 — same Sonix 05AC:024F family as the KT68; matched by product name with whitespace removed.
internal static class VK99V1
{
    public const string Id = "valkyrie-vk99v1";
    public const string Product = "Valkyrie-99";
    public static bool IsDevice(HidDevice d)
    {
        // Only whitespace is removed, so "Valkyrie -99" matches but "Valkyrie 99" does not,
        // because the hyphen is required.
        try { return string.Concat((d.GetProductName() ?? "").Where(c => !char.IsWhiteSpace(c))).Equals(Product, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
    public static HidDevice? Find() => KT68.FindSonix(IsDevice);
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] FnTriple) Map = UnitMap.Load("valkyrie_vk99v1_map.json");
}

// Valkyrie 75 — same Sonix 05AC:024F family; matched when the product name without whitespace contains VALKYRIE75.
internal static class Valkyrie75
{
    public const string Id = "valkyrie-vk75v1";
    public const string Product = "Valkyrie 75";
    public static bool IsName(HidDevice d)
    {
        // Contains rather than equals, so suffixed names such as "Valkyrie 75 Pro" also match.
        // KT68's exclusion uses this same test, so those names are kept out of the KT68 scan.
        try { return string.Concat((d.GetProductName() ?? "").Where(c => !char.IsWhiteSpace(c))).Contains("VALKYRIE75", StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }
    public static HidDevice? Find() => KT68.FindSonix(IsName);
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] FnTriple) Map = UnitMap.Load("valkyrie75_map.json");
}
