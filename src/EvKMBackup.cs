using System.Text.Json.Serialization;

namespace DeviceBattery;

/// <summary>
/// Board backup v1: the active profile, the profile record, the main and Fn layers, the LED
/// matrix, the factory main layer, the V3/V4 bases and the raw macro area, all as hex strings.
/// Kind "factory" is saved once and verified by reading it back; other kinds are saved as
/// timestamped "before" backups.
/// </summary>
sealed class EvKMBackup {
    [JsonPropertyName("format")] public string Format { get; set; } = "peldera-onboard-evision";
    [JsonPropertyName("version")] public int Version { get; set; } = 1;
    [JsonPropertyName("board")] public string Board { get; set; } = null!;
    [JsonPropertyName("kind")] public string Kind { get; set; } = null!;                    // before | factory
    [JsonPropertyName("pid")] public int Pid { get; set; }
    [JsonPropertyName("vid")] public int Vid { get; set; }
    [JsonPropertyName("product")] public string Product { get; set; } = null!;
    [JsonPropertyName("serial")] public string Serial { get; set; } = null!;
    [JsonPropertyName("created")] public string Created { get; set; } = null!;
    [JsonPropertyName("profile")] public int Profile { get; set; }                          // active preset only
    [JsonPropertyName("family")] public string? Family { get; set; }
    [JsonPropertyName("layerBytes")] public int LayerBytes { get; set; }                     // actual wire layer length observed
    [JsonPropertyName("record")] public string? Record { get; set; }
    [JsonPropertyName("main")] public string Main { get; set; } = null!;
    [JsonPropertyName("fn")] public string? Fn { get; set; }                               // null when this board's Fn layer is unreadable on the wire
    [JsonPropertyName("ledMatrix")] public string? LedMatrix { get; set; }
    [JsonPropertyName("defaultMain")] public string DefaultMain { get; set; } = null!;
    [JsonPropertyName("baseV3")] public string? BaseV3 { get; set; }
    [JsonPropertyName("baseV4")] public string? BaseV4 { get; set; }
    [JsonPropertyName("macros")] public string? Macros { get; set; }                        // hex
    [JsonPropertyName("note")] public string Note { get; set; } =
        "宏只备份不写;Fn 层 nil = 这块键盘 Fn 层读不回,只开放主层";

    /// <summary>Compares the data fields, used to verify a backup after it was saved.</summary>
    public bool SameData(EvKMBackup o) =>
        Profile == o.Profile && LedMatrix == o.LedMatrix && DefaultMain == o.DefaultMain
        && Main == o.Main && Fn == o.Fn && Macros == o.Macros;
    public static EvKMBackup? Load(string path) => OnboardBackups.Load<EvKMBackup>(path);
    public static byte[]? Unhex(string? s) {
        if (s is null) return null;
        try { return Convert.FromHexString(s); } catch { return null; }
    }
    public string Save(string id) {
        // The factory file is reloaded and compared at once. A failed load or any difference
        // throws, so no path is returned for an unverified factory file.
        if (Kind == "factory") {
            var path = OnboardBackups.SaveFactory(id, this);
            EvKMBackup? back = null;
            // A load exception counts as a mismatch.
            try { back = Load(path); } catch { }
            if (back is null || !back.SameData(this)) throw new OnboardException("读不全:原厂备份文件写完读回不一致(或已有别的原厂备份)");
            return path;
        }
        // Before backups are keyed by the current local time.
        return OnboardBackups.SaveBefore(id, this, DateTime.Now);
    }
}
