using System;
using System.Linq;
using HidSharp;

namespace DeviceBattery
{
    /// <summary>
    /// Matches the board by product name, vendor usage and report sizes, so other interfaces
    /// sharing this VID/PID are skipped.
    /// </summary>
    internal static class WelnoraF87S
    {
        public const int Vid = 0x38A6, Pid = 0x2908;

        public static HidDevice Find()
        {
            foreach (var d in DeviceList.Local.GetHidDevices(Vid, Pid))
            {
                // Any exception while querying a device skips that device instead of ending the
                // search.
                try
                {
                    // A null product name counts as empty, so that device is skipped. The match
                    // ignores case.
                    if (!(d.GetProductName() ?? "").ToUpperInvariant().Contains("F87S")) continue;
                    var items = d.GetReportDescriptor().DeviceItems;
                    if (!items.Any(i => i.Usages.GetAllValues().Contains(0xFF680061)))     continue;
                    // Both report lengths must be exactly 65, or the device is skipped.
                    if (d.GetMaxOutputReportLength() != 65 || d.GetMaxInputReportLength() != 65) continue;
                    return d;
                }
                catch { }
            }
            return null;  // not plugged in
        }

        /// <summary>
        /// Any exception during the search reports the board as absent.
        /// </summary>
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly Board Board = new Board
        {
            Id = "welnora-f87s", Title = "F87S 8K · 测试", P = "lights.welnora-f87s.",
            DeviceTag = "VID_38A6&PID_2908", Keys = F87V2.Map.Item1, Leds = 112,
            MakeLink = () => new F87V2Link("welnora-f87s", Find),
            Present = Present
        };
    }

    internal static class Nova98
    {
        public const int Vid = 0x38A6, Pid = 0x273B, StripCount = 52, StripBase = 128;
        public const string Product = "WELNORA NOVA98";
        public static readonly (KeySlot[] Keys, int Leds, (int S, int T)[]) Map
            = UnitMap.Load("welnora_nova98_map.json");

        /// <summary>
        /// Scales each RGB triple in place so its brightest channel nears 255, with the gain capped
        /// at 1.5. For example, (100,50,0) becomes (150,75,0), and (200,100,50) becomes
        /// (255,128,64). Black triples and trailing bytes past a multiple of 3 are left alone.
        /// </summary>
        public static void CompensateBrightness(byte[] colors)
        {
            for (int i = 0; i + 2 < colors.Length; i += 3)
            {
                int m = Math.Max(colors[i], Math.Max(colors[i + 1], colors[i + 2]));
                if (m == 0) continue;
                double g = Math.Min(1.5, 255.0 / m);
                for (int c = 0; c < 3; c++) colors[i + c] = (byte)Math.Min(255, Math.Floor(colors[i + c] * g + 0.5));
            }
        }

        /// <summary>
        /// True only for these two PID and release pairs. A query failure counts as false.
        /// </summary>
        public static bool StripFw(HidDevice d)
        {
            try { return (d.ProductID == Pid && d.ReleaseNumberBcd == 0x4C30) || (d.ProductID == 0x275D && d.ReleaseNumberBcd == 0x4C01); }
            catch { return false; }
        }

        /// <summary>
        /// While the board is present, its answer is written to settings, but only when it changes.
        /// While absent, the last stored answer is returned, defaulting to false.
        /// </summary>
        public static bool StripFwSeen()
        {
            HidDevice d = null; try { d = Find(); } catch { }
            if (d != null) { bool v = StripFw(d); if (Settings.Bool("lights.welnora-nova98.stripFwSeen", false) != v) Settings.Set("lights.welnora-nova98.stripFwSeen", v); return v; }
            return Settings.Bool("lights.welnora-nova98.stripFwSeen", false);
        }

        // Strip color is the mean of the lit keys; with stripTest on, red/green/blue markers are drawn instead
        public static byte[] StripColors(byte[] keys)
        {
            var o = new byte[StripCount * 3];
            if (Settings.Int("lights.welnora-nova98.stripTest", 0) == 1)
            {   // red..strip 0; green..strip 25; blue..strip 51; each exactly that color
                foreach (var (i, r, g, b) in new[] { (0, 255, 0, 0), (StripCount / 2 - 1, 0, 255, 0), (StripCount - 1, 0, 0, 255) })
                { o[i * 3] = (byte)r; o[i * 3 + 1] = (byte)g; o[i * 3 + 2] = (byte)b; }
                return o;
            }
            // Unlit keys are left out so they don't darken the mean. For example, (255,0,0),
            // (0,0,0) and (0,255,0) give n=2 and (127,127,0), using integer division.
            long r3 = 0, g3 = 0, b3 = 0; int n = 0;
            for (int i = 0; i + 2 < keys.Length; i += 3)
                if (keys[i] + keys[i + 1] + keys[i + 2] != 0) { r3 += keys[i]; g3 += keys[i + 1]; b3 += keys[i + 2]; n++; }
            // With no lit key, every strip LED stays black.
            if (n == 0) return o;
            for (int i = 0; i < StripCount; i++) { o[i * 3] = (byte)(r3 / n); o[i * 3 + 1] = (byte)(g3 / n); o[i * 3 + 2] = (byte)(b3 / n); }
            return o;
        }

        public static HidDevice Find()
        {
            // Both product IDs are tried, Pid first.
            foreach (var d in new[] { Pid, 0x275D }.SelectMany(p => DeviceList.Local.GetHidDevices(Vid, p)))
            {
                try
                {
                    if (!HidName.Same(d.GetProductName(), Product)) continue;
                    if (!d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF680061))) continue;
                    if (d.GetMaxOutputReportLength() != 65 || d.GetMaxInputReportLength() != 65) continue;
                    return d;
                }
                catch { }
            }
            return null;
        }
        public static bool Present() { try { return Find() != null; } catch { return false; } }

        public static readonly Board Board = new Board
        {
            Id = "welnora-nova98", Title = "NOVA98 · 测试", P = "lights.welnora-nova98.",
            DeviceTag = "VID_38A6&PID_273B", Keys = Map.Keys, Leds = 112,
            MakeLink = () => new F87V2Link("welnora-nova98", Find),
            Present = Present
        };
    }
}
