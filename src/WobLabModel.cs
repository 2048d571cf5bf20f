namespace DeviceBattery;

/// <summary>
/// One WOB lab keyboard: its RAM regions (address, length) for per-LED colours, the per-LED
/// solid-colour flags, the light switch and the effect config, and the key map. Reads lists them
/// in the order WobLabLink.Start backs them up; Writes is what the link may change.
/// </summary>
internal sealed class WobLabModel
{
    public string Tag { get; }
    public string Title { get; }
    public int Pid { get; }
    public int Leds { get; }
    public (uint, int) Rgb { get; }
    public (uint, int) Solid { get; }
    public (uint, int) Enable { get; }
    public (uint, int) Config { get; }
    public (uint, int)[] Reads => [Rgb, Solid, Enable, Config];
    public (uint, int)[] Writes => [Rgb, Solid, Enable];
    readonly Lazy<(KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra)> layout;
    public (KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra) Layout => layout.Value;

    public WobLabModel(string tag, string title, int pid, int leds, string map,
        (uint, int) rgb, (uint, int) solid, (uint, int) enable, (uint, int) config)
    {
        Tag = tag; Title = title; Pid = pid; Leds = leds;
        Rgb = rgb; Solid = solid; Enable = enable; Config = config;
        layout = new(() => UnitMap.Load(map));
    }
}
