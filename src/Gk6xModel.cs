namespace DeviceBattery;

// GK6x-family keyboard model: identity, key layout and the LED indices to send.
internal sealed class Gk6xModel
{
    public string Tag, Name, Title;                  // game keys + fallback name + settings/status prefix
    public uint OkModel, OkFw;                       // known-good identity
    public uint? PendingModel;                       // pairing id when variant-verified but capture-less
    public (KeySlot[] Map, int Reserved, (int Slot, int Element)[] Extra) Map;
    public int[] Leds;                               // fullFrames send set (covers extras)
    public int[] SendChunks;                         // cached: Leds never changes per model
    public volatile string? Issue;                   // last breach reason; cleared on reconnect

    public Gk6xModel(string tag, string name, string title, uint okModel, uint okFw, uint? pendingModel, string mapRes)
    {
        Tag = tag; Name = name; Title = title; OkModel = okModel; OkFw = okFw; PendingModel = pendingModel;
        Map = UnitMap.Load(mapRes);
        // Send set: distinct sorted slots from the key map and extras, limited to 0–131. Negative
        // (unmapped) slots drop out.
        Leds = Map.Map.Select(k => k.Slot)
            .Concat(Map.Extra.Select(e => e.Slot))
            .Where(l => l >= 0 && l < 132)
            .Distinct().OrderBy(x => x).ToArray();
        // Computed once because Leds is fixed after construction.
        SendChunks = Gk6xProto.Chunks(Leds);
    }

    /// <summary>
    /// Read from settings on every access, so a toggle applies without rebuilding the model. It
    /// defaults to false.
    /// </summary>
    public bool FullFrames => Settings.Bool($"lights.{Tag}.fullFrames", false);
    /// <summary>
    /// Judges the device against this model's known-good identity and pairing id.
    /// </summary>
    public Gk6xProto.Verdict Judge(uint? model, uint? fw) => Gk6xProto.Judge(model, fw, OkModel, OkFw, PendingModel);
}
