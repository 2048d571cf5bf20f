using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;
using HidSharp.Reports;
namespace DeviceBattery
{
    internal static class Neon75Extreme
    {
        public static readonly (KeySlot[] keys, int leds, (int r, int c)[] geo) Map = UnitMap.Load("neon75_extreme_sl_map.json");
        private static readonly object discovery = new();
        /// <summary>
        /// Success stays cached per path until it disappears; failures are retried after 15
        /// seconds.
        /// </summary>
        private static readonly Dictionary<string, (bool port, DateTime until)> identities = new(StringComparer.OrdinalIgnoreCase);
        public static Board Board = new()
        {
            Id = "vgn-neon75-extreme-sl", Title = "VGN 霓虹75 超竞 · 单模测试", P = "lights.vgn-neon75-extreme-sl.",
            DeviceTag = "VID_1CA6&PID_0105", Keys = Map.keys, Leds = 126, MakeLink = () => new Neon75ExtremeLink(), Present = Present, InputProduct = Named,
            FeedbackDevice = Find
        };
        public static bool Named(string? name) => name == "VGN Neon75 Extreme Wired Keyboard";
        private static bool IsPort(HidDevice d)
        {
            // Only the vendor interface with 65-byte reports and report ID 0 qualifies.
            if (!Named(d.GetProductName()) || d.GetMaxInputReportLength() != 65 || d.GetMaxOutputReportLength() != 65) return false;
            var descriptor = d.GetReportDescriptor();
            bool ok = descriptor.DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xffb00001u)) &&
                      descriptor.InputReports.Any(r => r.ReportID == 0) &&
                      descriptor.OutputReports.Any(r => r.ReportID == 0);
            return ok;
        }
        public static HidDevice? Find()
        {
            // A tripped fault gate hides the keyboard from discovery.
            if (Neon75ExtremeFaultGate.Shared.Blocked) return null;
            lock (discovery)
            {
                var devices = DeviceList.Local.GetHidDevices(0x1ca6, 0x0105).ToArray();
                // Forget paths no longer enumerated so a replugged keyboard is probed again.
                foreach (var stale in identities.Keys.Where(p => !devices.Any(d => string.Equals(d.DevicePath, p, StringComparison.OrdinalIgnoreCase))).ToArray()) identities.Remove(stale);
                foreach (var d in devices)
                    try
                    {
                        if (!IsPort(d)) continue;
                        var key = d.DevicePath;
                        if (!identities.TryGetValue(key, out var cached) || cached.until <= DateTime.UtcNow)
                        {
                            // Identification runs under the discovery lock, at most once per path
                            // until a failed result expires.
                            bool ok = Neon75ExtremeLink.Identify(d);
                            identities[key] = (ok, ok ? DateTime.MaxValue : DateTime.UtcNow.AddSeconds(15));
                        }
                        // The first identified interface is returned; a device that throws while
                        // probed is only skipped.
                        if (identities[key].port) return d;
                    }
                    catch { }
            }
            return null;
        }
        public static bool Present() => Find() != null;
    }
}
