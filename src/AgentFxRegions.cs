using System.Text.Json.Nodes;

namespace DeviceBattery;

internal static class AgentFxRegions
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, Board> Boards = new();

    [ThreadStatic] internal static Board? Current;
    [ThreadStatic] internal static double? CurrentBrightness;

    /// <summary>
    /// A later board with the same P replaces the earlier one.
    /// </summary>
    internal static void Register(Board board) { lock (Sync) Boards[board.P] = board; }

    /// <summary>
    /// A per-thread override wins over the global brightness for the prefix.
    /// </summary>
    internal static double Brightness(string prefix) =>
        CurrentBrightness ?? HiveStrip.GlobalBright(prefix);

    internal static byte[]? Render(
        string name,
        string prefix,
        HiveZone zone,
        double now,
        Transform transform)
    {
        if (!name.StartsWith("Agent:", StringComparison.Ordinal))
            return null;
        // Sync is taken inside AgentFxStore.Sync here; keep that order wherever both are held.
        lock (AgentFxStore.Sync)
        {
            AgentFxStore.Entry? entry = AgentFxStore.Get(name);
            // Known agent names that cannot render give an all-black frame of 3 bytes per LED;
            // null is only for non-agent names.
            if (entry == null || !Pro.BgOK)
                return new byte[zone.Leds.Length * 3];

            Board? board;
            lock (Sync) Boards.TryGetValue(prefix, out board);
            if (board == null)
                return new byte[zone.Leds.Length * 3];

            FxRuntime.Layout layout = AgentFxDevice.Layout(board.RenderKeys, board);
            // "ambientStrip" falls back to the "side" zone.
            FxRuntime.Zone? target = layout.Zones.FirstOrDefault(z =>
                z.Id == zone.Id && z.Points.Length == zone.Leds.Length);
            if (target == null && zone.Id == "ambientStrip")
                target = layout.Zones.FirstOrDefault(z =>
                    z.Id == "side" && z.Points.Length == zone.Leds.Length);
            if (target == null)
            {
                FxRuntime.Key[] all = layout.Keys;
                double x0 = all.Length == 0 ? 0 : all.Min(k => k.X);
                double y0 = all.Length == 0 ? 0 : all.Min(k => k.Y);
                // Width and height are at least 1, so an empty or single-row layout still has a
                // nonzero perimeter.
                double w = Math.Max(1, (all.Length == 0 ? 1 : all.Max(k => k.X)) - x0);
                double h = Math.Max(1, (all.Length == 0 ? 1 : all.Max(k => k.Y)) - y0);
                double perimeter = 2 * (w + h);
                // Target the requested zone even when the layout lacks dedicated banks.
                FxRuntime.Key[] points = Enumerable.Range(0, zone.Leds.Length).Select(i =>
                {
                    // Position along the outline as a fraction times the perimeter, clamped to [0,
                    // perimeter]. LoopPos wins; otherwise LEDs are spread evenly, e.g. 5 LEDs put
                    // LED 2 at 0.5 of the way round.
                    double p = Math.Clamp((i < zone.LoopPos.Length
                            ? zone.LoopPos[i]
                            : i / (double)Math.Max(1, zone.Leds.Length - 1)) * perimeter, 0, perimeter);
                    double x, y;
                    // Walks bottom edge left to right, right edge upward, top edge right to left,
                    // left edge downward. E.g. w=10, h=4, p=12 gives x0+10, y0+2.
                    if (p <= w) { x = x0 + p; y = y0 + h; }
                    else if (p <= w + h) { x = x0 + w; y = y0 + h - (p - w); }
                    else if (p <= 2 * w + h) { x = x0 + w - (p - w - h); y = y0; }
                    else { x = x0; y = y0 + p - 2 * w - h; }
                    return new FxRuntime.Key("", 0, x, y, 0.1, 0.1);
                }).ToArray();
                target = new FxRuntime.Zone(zone.Id, zone.Id == "logo" ? "logo" : "strip", points);
            }

            // Clone the immutable shared node so x-instance-id never mutates catalog output.
            JsonObject fx = entry.Fx.DeepClone().AsObject();
            fx["x-instance-id"] = entry.Id;
            var focused = new FxRuntime.Layout(target.Points, new[] { target });
            var music = new JsonObject();
            JsonArray usesArray = fx["uses"] as JsonArray ?? new JsonArray();
            if (usesArray.Any(x => x?.ToString() == "music"))
            {
                Music m = MusicEase.Apply(AudioMeter.Shared.Read(Now.Seconds), Now.Seconds);
                music["music"] = new JsonObject
                {
                    ["bands"] = new JsonArray(m.Bands.Select(v => (JsonNode)JsonValue.Create(v)!).ToArray()),
                    ["level"] = m.Level,
                    ["bass"] = m.Bass,
                    ["treble"] = m.Treble,
                    ["beatAge"] = m.BeatAge,
                    ["beatHit"] = m.BeatHit
                };
            }
            JsonArray usesForInputs = fx["uses"] as JsonArray ?? new JsonArray();
            AgentFxInputs.Common(usesForInputs, music);
            var controls = new JsonObject
            {
                ["speed"] = 1,
                ["flipH"] = transform.FlipH,
                ["flipV"] = transform.FlipV,
                ["reverse"] = transform.Reverse,
                ["palette"] = AgentFxOptions.Palette(fx),
                ["zone"] = new JsonObject { ["id"] = target.Id, ["kind"] = target.Kind }
            };
            return FxRuntime.S(fx, "kind", "") == "script"
                ? AgentScripts.Frame(fx, focused, now, music, controls)
                : AgentFxBudget.Render(fx, focused, now, music, controls).Keys;
        }
    }
}
