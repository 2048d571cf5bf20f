using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace DeviceBattery;

// A palette is an ordered list of colour stops placed between 0 and 1, with at least two and at
// most sixteen stops.
internal static class ZonePalette {
    public const int MaxStops = 16;

    // Any malformed entry rejects the whole palette and yields an empty list.
    public static List<Stop> Parse(JsonElement v) {
        if (v.ValueKind != JsonValueKind.Array) return new List<Stop>();
        int count = v.GetArrayLength();
        // The stop count is checked before the loop, so arrays of the wrong size are rejected
        // without reading any entry.
        if (count < 2 || count > MaxStops) return new List<Stop>();
        var stops = new List<Stop>();
        foreach (JsonElement item in v.EnumerateArray()) {
            if (item.ValueKind != JsonValueKind.Object
                || !item.TryGetProperty("at", out JsonElement atEl) || atEl.ValueKind != JsonValueKind.Number
                || !atEl.TryGetDouble(out double at) || !double.IsFinite(at) || at < 0d || at > 1d
                || !item.TryGetProperty("color", out JsonElement colorEl) || colorEl.ValueKind != JsonValueKind.String)
                return new List<Stop>();
            string color = colorEl.GetString();
            if (color?.Length != 7 || color[0] != '#' || !color.Skip(1).All(Uri.IsHexDigit))
                return new List<Stop>();
            // Upper-casing makes palettes that differ only in hex case give the same Summary.
            stops.Add(new Stop(at, color.ToUpperInvariant()));
        }
        // OrderBy is stable, so stops at the same position keep their input order. Sample then
        // jumps straight to the later one.
        return stops.OrderBy(s => s.At).ToList();
    }

    // Exact bit pattern of each position, with -0 folded into 0.
    public static string Summary(IEnumerable<Stop> stops) {
        // Parse accepts -0 because it compares equal to 0 in the range check, so without the fold
        // two palettes that look the same could give different summaries.
        return string.Join(",", stops.Select(stop =>
            BitConverter.DoubleToInt64Bits(stop.At == 0d ? 0d : stop.At).ToString("x16", CultureInfo.InvariantCulture) + ":" + stop.Color));
    }

    public static void Write(Utf8JsonWriter w, List<Stop> stops) {
        // A rejected or empty palette writes no "palette" property at all.
        if (stops.Count < 2) return;
        w.WriteStartArray("palette");
        foreach (Stop stop in stops) {
            w.WriteStartObject();
            w.WriteNumber("at", stop.At);
            w.WriteString("color", stop.Color);
            w.WriteEndObject();
        }
        w.WriteEndArray();
    }

    public static byte Channel(double v) {
        // Inputs outside 0 to 1 are clamped, so 1.2 gives 255 and -0.1 gives 0.
        return (byte)Math.Clamp(Math.Round(v * 255d, MidpointRounding.AwayFromZero), 0d, 255d);
    }

    // Linear blend between the two stops around the position; clamps to the end stops outside them.
    public static (double, double, double) Sample(IReadOnlyList<Stop> stops, double at) {
        // Stops must be sorted ascending and non-empty. The loop stops at the first stop strictly
        // above the position, so hi.At is always greater than lo.At and t never divides by zero.
        int next = 0;
        while (next < stops.Count && stops[next].At <= at) next++;
        // Below the first stop, or at or above the last one, the end colour is used unchanged.
        if (next == 0) return stops[0].Rgb;
        if (next == stops.Count) return stops[stops.Count - 1].Rgb;
        Stop lo = stops[next - 1];
        Stop hi = stops[next];
        double t = (at - lo.At) / (hi.At - lo.At);
        var (r0, g0, b0) = lo.Rgb;
        var (r1, g1, b1) = hi.Rgb;
        return (r0 + (r1 - r0) * t, g0 + (g1 - g0) * t, b0 + (b1 - b0) * t);
    }

    // Picks the palette colour at the input colour's hue and scales it to the input's brightness.
    public static (byte, byte, byte) Map(IReadOnlyList<Stop> stops, byte r, byte g, byte b) {
        double max = Math.Max(r, Math.Max(g, b));
        double min = Math.Min(r, Math.Min(g, b));
        double delta = max - min;
        // Black stays black. Greys have a delta of zero, so they take the palette colour at 0,
        // scaled by their brightness.
        if (max == 0d) return (0, 0, 0);
        double hue = delta == 0d ? 0d : max == r ? (g - b) / delta : max == g ? 2d + (b - r) / delta : 4d + (r - g) / delta;
        // The red branch gives -1 to 1, so adding 1 before the modulo folds negative hues into 0
        // to 1. For example, magenta (255,0,255) gives -1, and -1/6 + 1 = 0.833.
        hue = (hue / 6d + 1d) % 1d;
        var (sr, sg, sb) = Sample(stops, hue);
        // Palette channels are 0 to 1 and max is 0 to 255, so the product is already a byte value.
        // For example, a sample of (1, 0.5, 0) with max 128 gives (128, 64, 0).
        byte Scale(double v) => (byte)Math.Clamp(Math.Round(v * max, MidpointRounding.AwayFromZero), 0d, 255d);
        return (Scale(sr), Scale(sg), Scale(sb));
    }

    public sealed record Stop {
        public double At { get; }
        public string Color { get; }
        internal (double R, double G, double B) Rgb { get; }

        public Stop(double at, string color) {
            At = at;
            Color = color;
            // Color must be '#' plus six hex digits, or Convert throws. Parse checks this before
            // it builds a stop.
            int value = Convert.ToInt32(color.Substring(1), 16);
            // For example, "#FF8000" becomes (1, 0.502, 0).
            Rgb = (((value >> 16) & 255) / 255d, ((value >> 8) & 255) / 255d, (value & 255) / 255d);
        }
    }
}
internal enum BatteryFamily { Hidpp, G515Link, Mchose, WelnoraF98, HfdAA37, RainyBB, RyF7, HfdAA10, Xyui0E, Bytech87, AsusOmni, AsusMouse, Razer, Steel }

internal static class ChromaRz {
    public const int Ok                 = 0;
    public const int Transport          = -1;
    public const int NotSupported       = 50;
    public const int InvalidParam       = 87;
    public const int DeviceNotConnected = 1167;
    public const int ResourceDisabled   = 4309;
}
internal enum DSKind { Toggle, Choice, Number }
internal enum HEPreset { Game, Typing, Factory }
internal enum HEStorage { RamThenCommit, FlashEveryWrite }
internal interface IAge80Port {
    bool Open();
    byte[] Xfer(byte[] p, int waitMs);
    void Close();
}
internal interface IDSBackend {
    DSCapability[] Capabilities { get; }
    DSSnapshot Read();
    void Write(string id, int value);
}
internal interface IFrameGapLink {
    double MaxFrameGap { get; }
}
internal interface IHeLink : IDisposable {
    string Serial { get; }
    void Open();
    byte[] Send(byte[] p);
}
internal interface ISpaceSegmentLink {
    SpaceSegments Space { get; set; }
    bool RawSpace { get; set; }
}
internal interface IZ60Link : IDisposable {
    Action<string> Log { get; set; }
    string Serial { get; }

    void Open();
    byte[] Transact(byte[] p, Func<byte[], bool> match, string what);
    void Pump(int ms);
}
internal enum VkRxOpen { Ok, NoReply, WrongDid, Boot, No87 }
