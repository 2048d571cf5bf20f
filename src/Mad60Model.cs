namespace DeviceBattery;

/// <summary>
/// One FGG-family keyboard model: identity, USB product ids, LED grid geometry, key map and hub hint.
/// </summary>
internal sealed record Mad60Model(string Id, string Title, string P, int[] Pids, int Rows, int Cols,
    string MapFile, string NameKey, bool PerPid, string Hub, string Hint)
{
    public (KeySlot[] keys, int leds, (int, int)[] pcAliases) Map { get; } = UnitMap.Load(MapFile);

    /// <summary>
    /// Per-pid models give each product id its own board id, such as "mad60he-1054"; others share
    /// Id.
    /// </summary>
    public string Tag(int pid) => PerPid ? $"{Id}-{pid:x4}" : Id;
}
