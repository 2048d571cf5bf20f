/*
 * Finds the AK980 among local HID interfaces by VID/PID, trimmed product name and a vendor usage
 * in the report descriptor, and holds its key map loaded from JSON.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

// AK980 — Sonix 0C45:8006, matched by exact product name on the vendor collection.
internal static class AK980
{
    public const int Vid = 0x0C45;
    public const int Pid = 0x8006;
    public const string Product = "AK980";
    public static HidDevice? Find()
    {
        foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
            try
            {
                // Both the name and the descriptor must match; an exception from either read skips
                // that interface rather than ending the scan.
                if (d.GetProductName() is { } p && p.Trim().Equals(Product, StringComparison.OrdinalIgnoreCase)
                    && d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF130001u))) return d;
            }
            catch { /* probe next interface / product */ }
        return null;
    }
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    public static readonly (KeySlot[] Keys, int Leds, (int, int)[] FnTriple) Map = UnitMap.Load("ajazz_ak980_map.json");
}
