/*
 * Describes one supported keyboard: ids, grid size, layer roles, timing and a slot table parsed
 * from Table text on first use. Names supplies layer labels, and RestoreOrder gives the order in
 * which layers are written back.
 */
using System.Text.Json;

namespace DeviceBattery;

internal sealed class QVModel
{
    public string Id, Title;
    public int Vid;
    public int[] Pids;
    public QVFlavor Flavor;
    public int Rows, Cols;
    public string[] LayerNames;
    public int[] BaseLayers;
    public int[] ColsAlt = Array.Empty<int>(), MacLayers = Array.Empty<int>();
    public Dictionary<int, int> FnLayers = new();
    public bool? NewKeycodes;
    public string Table;
    public int? FixedLayers;
    public int Advanced;
    public double SaveDelay;
    public string[] Pause;
    public int[] ReadOnlyLayers = Array.Empty<int>();
    public string[] Product = Array.Empty<string>(), ProductNot = Array.Empty<string>();
    public int? OutLen = 32;

    public bool Trust = true, Encoders = true;
    public string Note = "只支持插线", Confidence = "";

    private QVSlot[]? slots;

    /// <summary>
    /// Table holds space-separated tokens of four colon-separated integers; tokens with another
    /// count are dropped, and a non-number makes int.Parse throw. The result is cached.
    /// </summary>
    public QVSlot[] Slots => slots ??= Table.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(t => t.Split(':').Select(int.Parse).ToArray())
        .Where(a => a.Length == 4)
        .Select(a => new QVSlot(a[0], a[1], a[2], a[3]))
        .ToArray();
    public int MaxSlot => Slots.Length == 0 ? -1 : Slots.Max(s => s.Slot);
    public string DriverId => "via-" + Id;
    /// <summary>
    /// When the count differs, numbered generic names are made, at least one even for zero layers.
    /// </summary>
    public string[] Names(int layers) => layers == LayerNames.Length
        ? LayerNames : Enumerable.Range(1, Math.Max(1, layers)).Select(i => $"层 {i}").ToArray();

    public int[] RestoreOrder(int layers)
    {
        var seq = new List<int>();
        // Base layers come first, then Fn layers by ascending key, then the rest; e.g. BaseLayers
        // {0}, Fn keys {3, 1}, 4 layers gives 0, 1, 3, 2. Layers at or above the count are dropped
        // and repeats kept once.
        foreach (var l in BaseLayers.Concat(FnLayers.Keys.OrderBy(k => k)).Concat(Enumerable.Range(0, layers)))
            if (l < layers && !seq.Contains(l)) seq.Add(l);
        return seq.ToArray();
    }
}
