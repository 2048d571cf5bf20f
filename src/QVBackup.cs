/*
 * Holds one keyboard configuration snapshot as JSON under fixed property names: grid size, a flat
 * keymap, optional defaults, encoder, macro and advanced data, and the resolved slot cells. Valid
 * checks the format tag and required fields after a load. SameData compares only payload fields
 * and skips identity fields such as driver, device, serial, vid/pid, creation time and
 * NewKeycodes. Value, ProtectedCells and AdvancedOK all read the same row-major grid, indexing
 * cells as row * Cols + col.
 */
using System.Text.Json.Serialization;

namespace DeviceBattery;

internal sealed class QVBackup
{
    [JsonPropertyName("format")] public string Format { get; set; } = "peldera-qmkvia-1";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("driver")] public string Driver { get; set; } = "";
    [JsonPropertyName("device")] public string Device { get; set; } = "";
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    [JsonPropertyName("serial")] public string Serial { get; set; } = "";
    [JsonPropertyName("vid")] public int Vid { get; set; }
    [JsonPropertyName("pid")] public int Pid { get; set; }
    [JsonPropertyName("created")] public DateTime Created { get; set; }
    [JsonPropertyName("viaVersion")] public int ViaVersion { get; set; }
    [JsonPropertyName("layers")] public int Layers { get; set; }
    [JsonPropertyName("rows")] public int Rows { get; set; }
    [JsonPropertyName("cols")] public int Cols { get; set; }
    /// <summary>
    /// Layers × Rows × Cols entries of two bytes each, high byte first; Value and QVMap.Resolve
    /// index it the same way.
    /// </summary>
    [JsonPropertyName("keymap")] public byte[] Keymap { get; set; }
    /// <summary>
    /// Null optional fields are left out of written JSON.
    /// </summary>
    [JsonPropertyName("defaults")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public byte[]? Defaults { get; set; }
    [JsonPropertyName("encoderIds")] public int EncoderIds { get; set; }
    [JsonPropertyName("encoders")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public byte[]? Encoders { get; set; }
    [JsonPropertyName("advanced")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public byte[][]? Advanced { get; set; }
    [JsonPropertyName("macroCount")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? MacroCount { get; set; }
    [JsonPropertyName("macros")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public byte[]? Macros { get; set; }
    [JsonPropertyName("profile")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Profile { get; set; }
    [JsonPropertyName("newKeycodes")] public bool NewKeycodes { get; set; }
    [JsonPropertyName("slots")] public QVCell[] Slots { get; set; } = Array.Empty<QVCell>();

    /// <summary>
    /// A deserialized backup can lack keymap or slots despite the non-nullable declarations, so
    /// both are tested here.
    /// </summary>
    [JsonIgnore]
    public bool Valid => Format == "peldera-qmkvia-1" && Keymap is not null && Slots is not null
        && Layers > 0 && Rows > 0 && Cols > 0 && !string.IsNullOrEmpty(Driver);

    public bool SameData(QVBackup o) =>
        ViaVersion == o.ViaVersion && Layers == o.Layers && Rows == o.Rows && Cols == o.Cols &&
        OnboardCmp.Bytes(Keymap, o.Keymap) && OnboardCmp.Bytes(Defaults, o.Defaults) &&
        EncoderIds == o.EncoderIds && OnboardCmp.Bytes(Encoders, o.Encoders) &&
        MacroCount == o.MacroCount && OnboardCmp.Bytes(Macros, o.Macros) && Profile == o.Profile &&
        OnboardCmp.Same(Advanced, o.Advanced, OnboardCmp.Bytes) &&
        OnboardCmp.Same(Slots, o.Slots, (a, b) => a.Same(b));

    public ushort Value(int layer, int row, int col, bool defaults = false)
    {
        var map = defaults ? Defaults ?? Array.Empty<byte>() : Keymap;
        // Example with Rows 6 and Cols 15: layer 1, row 2, col 3 gives ((1*6+2)*15+3)*2 = 246, so
        // bytes 246 and 247 are read.
        int at = ((layer * Rows + row) * Cols + col) * 2;
        // A map too short for the cell, including missing defaults, yields 0 instead of throwing.
        if (at + 1 >= map.Length) return 0;
        return (ushort)((map[at] << 8) | map[at + 1]);
    }

    [JsonIgnore]
    public HashSet<int> ProtectedCells
    {
        get
        {
            var s = new HashSet<int>();
            // Only records of at least 17 bytes with byte 7 in 1..6 count; bytes 13/14 and 15/16
            // are each read as a row/col pair, and pairs outside the grid are dropped.
            foreach (var r in Advanced ?? Array.Empty<byte[]>())
                if (r.Length >= 17 && r[7] >= 1 && r[7] <= 6)
                    foreach (var (rr, cc) in new[] { (r[13], r[14]), (r[15], r[16]) })
                        if (rr < Rows && cc < Cols) s.Add(rr * Cols + cc);
            return s;
        }
    }

    /// <summary>
    /// A null or empty Advanced passes; a record whose byte 7 is in 1..6 must have its first
    /// row/col pair inside the grid, and its second pair is not checked here.
    /// </summary>
    [JsonIgnore]
    public bool AdvancedOK => (Advanced ?? Array.Empty<byte[]>()).All(r =>
        r.Length >= 17 && (r[7] < 1 || r[7] > 6
           || (r[13] < Rows && r[14] < Cols)));

    public static QVBackup? Load(string path) => OnboardBackups.Load<QVBackup>(path);
}
