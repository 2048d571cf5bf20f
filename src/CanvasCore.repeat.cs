using System.Drawing;
using System.Text.Json.Serialization;
namespace DeviceBattery;


/// <summary>Mutable UI state for one device on the canvas. Positions are
/// canvas units (see <see cref="CanvasCore"/>.U).</summary>
public sealed class CanvasItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("x")] public double X { get; set; }
    [JsonPropertyName("y")] public double Y { get; set; }
    /// <summary>Rotation in degrees, measured from the natural orientation.</summary>
    [JsonPropertyName("r")] public double R { get; set; }
    /// <summary>Multiplicative scale on top of the physical size.</summary>
    [JsonPropertyName("s")] public double S { get; set; } = 1;
    [JsonPropertyName("hidden"), System.ComponentModel.DefaultValue(false)]
    public bool Hidden { get; set; }

    /// <summary>
    /// A shallow copy suffices because every member is a value type or an immutable string.
    /// </summary>
    public CanvasItem Clone() => (CanvasItem)MemberwiseClone();
}

/// <summary>One canvas configuration, named by the set of device ids it
/// belongs to.</summary>
public sealed class CanvasLayout
{
    [JsonPropertyName("items")] public List<CanvasItem> Items { get; set; } = new();
    [JsonPropertyName("w")] public double W { get; set; }
    [JsonPropertyName("h")] public double H { get; set; }

    public CanvasItem? Find(string id)
    {
        foreach (CanvasItem i in Items)
            if (i.Id == id) return i;
        return null;
    }
}

/// <summary>On-disk store: the connection sets and the last one used.</summary>
public sealed class CanvasStore
{
    [JsonPropertyName("sets")]
    public Dictionary<string, CanvasLayout> Sets { get; set; }
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Last is always written, even when it is null.
    /// </summary>
    [JsonPropertyName("last"), JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? Last { get; set; }
}
