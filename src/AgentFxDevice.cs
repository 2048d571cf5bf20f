using System.Drawing;

namespace DeviceBattery;

/// <summary>
/// Builds effect layouts for a board and holds the latest zone colors per prefix.
/// </summary>
internal static class AgentFxDevice
{
    static readonly object Sync = new object();
    static readonly Dictionary<string, (double At, Dictionary<string, byte[]> Zones, double Brightness)> Frames = new Dictionary<string, (double At, Dictionary<string, byte[]> Zones, double Brightness)>();

    internal static FxRuntime.Layout Layout(KeySlot[] keys, Board? board, KeySlot[]? referenceKeys = null)
    {
        FxRuntime.Layout layout = AgentFxStore.Layout(keys);
        if (referenceKeys != null)
        {
            FxRuntime.Key[] normalized = AgentFxStore.Layout(referenceKeys).Keys;
            // When a slot repeats, the first key wins. This relies on AgentFxStore.Layout
            // returning one key per input, in order.
            Dictionary<int, FxRuntime.Key> bySlot = referenceKeys.Select((k, i) => new { Slot = k.Slot, Key = normalized[i] })
                .GroupBy(p => p.Slot).ToDictionary(g => g.Key, g => g.First().Key);
            layout = new FxRuntime.Layout(layout.Keys.Select((p, i) => bySlot.GetValueOrDefault(keys[i].Slot, p)).ToArray(), layout.Zones);
        }
        if (board == null) return layout;
        FxRuntime.Key[] all = AgentFxStore.Layout(board.RenderKeys).Keys;
        // An empty board gives a unit box at the origin. Width and height are floored at 1 below.
        double x0 = all.Length == 0 ? 0 : all.Min(k => k.X - k.W / 2);
        double x1 = all.Length == 0 ? 1 : all.Max(k => k.X + k.W / 2);
        double y0 = all.Length == 0 ? 0 : all.Min(k => k.Y - k.H / 2);
        double y1 = all.Length == 0 ? 1 : all.Max(k => k.Y + k.H / 2);
        double w = Math.Max(1, x1 - x0), h = Math.Max(1, y1 - y0), perimeter = 2 * (w + h);
        Dictionary<int, FxRuntime.Key> physical = board.RenderKeys.Select((k, i) => new { k.Slot, Key = all[i] }).GroupBy(p => p.Slot).ToDictionary(g => g.Key, g => g.First().Key);
        // Any zone whose id contains "logo" is of kind logo. Only the exact id "logo" takes
        // physical key positions.
        List<FxRuntime.Zone> zones = KmZones.CardZones(board).Select(z => new FxRuntime.Zone(z.Id, z.Id.Contains("logo", StringComparison.OrdinalIgnoreCase) ? "logo" : "strip", z.Leds.Select((led, i) =>
        {
            if (z.Id == "logo" && physical.TryGetValue(led, out FxRuntime.Key physicalKey)) return physicalKey;
            // LoopPos is a 0–1 fraction of the perimeter. Without it, LEDs are spread evenly as
            // i/(n-1). For w=10 and h=4 the perimeter is 28, and 0.5 gives distance 14, which is
            // the corner (x1, y0).
            double distance = Math.Clamp((i < z.LoopPos.Length ? z.LoopPos[i] : (double)i / Math.Max(1, z.Leds.Length - 1)) * perimeter, 0, perimeter);
            double x, y;
            // The path runs along y1 from x0 to x1, then along x1 toward y0, then back along y0,
            // then along x0.
            if (distance <= w) { x = x0 + distance; y = y1; }
            else if (distance <= w + h) { x = x1; y = y1 - (distance - w); }
            else if (distance <= 2 * w + h) { x = x1 - (distance - w - h); y = y0; }
            else { x = x0; y = y0 + (distance - 2 * w - h); }
            return new FxRuntime.Key("", 0, x, y, .1, .1, null, null);
        }).ToArray())).ToList();
        KeySlot[] extras = board.RenderKeys.Where(k => k.Owner.HasValue && k.Code == 0).ToArray();
        if (extras.Length > 0) zones.Add(new FxRuntime.Zone("extra", "extra", extras.Where(k => physical.ContainsKey(k.Slot)).Select(k => physical[k.Slot]).ToArray()));
        SideBar? side = board.Side;
        // A card zone already named "side" takes precedence.
        if (side != null && !zones.Any(z => z.Id == "side"))
        {
            SideBar tuned = side.Tuned();
            // Pitch is pixel Cx over layout X for the first key not near zero X, defaulting to 1.
            // It converts side bar points into layout units.
            double pitch = board.RenderKeys.Select((k, i) => new { k, i }).Where(p => Math.Abs(all[p.i].X) > .01)
                .Select(p => p.k.Cx / all[p.i].X).FirstOrDefault(1);
            zones.Add(new FxRuntime.Zone("side", "strip", Enumerable.Range(0, tuned.Count).Select(i =>
            {
                PointF p = tuned.Point(i);
                return new FxRuntime.Key("", 0, p.X / pitch, p.Y / pitch, .1, .1, null, null);
            }).ToArray()));
        }
        return new FxRuntime.Layout(layout.Keys, zones.ToArray());
    }

    internal static void Clear(string prefix) { lock (Sync) Frames.Remove(prefix); }
    internal static void Store(string prefix, Dictionary<string, byte[]> zones) { lock (Sync) Frames[prefix] = (Now.Seconds, zones, AgentFxRegions.Brightness(prefix)); }

    internal static void Extras(byte[] frame, Board board, byte[] colors)
    {
        KeySlot[] extras = board.RenderKeys.Where(k => k.Owner.HasValue && k.Code == 0).ToArray();
        // Colors need 3 bytes per extra key, in RenderKeys order. Otherwise the frame is left
        // unchanged.
        if (colors.Length != extras.Length * 3) return;
        for (int i = 0; i < extras.Length; i++)
        {
            int slot = extras[i].Slot;
            if (slot >= 0 && slot * 3 + 2 < frame.Length) Array.Copy(colors, i * 3, frame, slot * 3, 3);
        }
    }

    internal static byte[]? Colors(string prefix, string zone, int count)
    {
        lock (Sync)
        {
            // Frames older than 0.15 s, or with a different LED count, give null, and Apply then
            // leaves the frame as it is.
            if (!Frames.TryGetValue(prefix, out var frame) || Now.Seconds - frame.At >= .15 || !frame.Zones.TryGetValue(zone, out byte[]? colors) || colors.Length != count * 3) return null;
            // For example, 200 at brightness 1.5 is 300, which clamps to 255.
            double bright = Math.Clamp(frame.Brightness, 0, 2.0);
            return colors.Select(b => (byte)Math.Clamp((int)Math.Round(b * bright), 0, 255)).ToArray();
        }
    }

    internal static void Apply(byte[] frame, string prefix, HiveZone zone)
    {
        byte[]? colors = Colors(prefix, zone.Id, zone.Leds.Length);
        if (colors == null) return;
        for (int i = 0; i < zone.Leds.Length; i++)
        {
            int led = zone.Leds[i];
            if (led >= 0 && led * 3 + 2 < frame.Length) Array.Copy(colors, i * 3, frame, led * 3, 3);
        }
    }
}
