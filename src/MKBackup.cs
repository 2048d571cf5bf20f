/*
 * Two JSON backup records. MKBackup holds the key layers of one profile. MKFullBackup holds the
 * raw cmd 3, 4 and 12 bytes plus user and default keys for every profile, and it loads and saves
 * through OnboardBackups under one fixed id. Load refuses files that fail Valid. Factory turns
 * every failure into null. SameData compares all stored data byte by byte and key by key.
 */
using System.Text.Json.Serialization;

namespace DeviceBattery;

/// <summary>备份文件:完整的一份板载键位(4 层 × 128 键 × 3 字节)。</summary>
internal sealed class MKBackup
{
    [JsonPropertyName("created")]
    public DateTime Created { get; set; }
    [JsonPropertyName("device")]
    public string? Device { get; set; }
    [JsonPropertyName("layers")]
    public MKKey[][]? Layers { get; set; }
    [JsonPropertyName("profile")]
    public int? Profile { get; set; }
    /// <summary>
    /// Valid checks only that the fields are present. It does not check how many layers or keys
    /// they hold.
    /// </summary>
    public bool Valid => Device != null && Layers != null && Profile != null;
}
/* ----------------------------------------------------------------
   整套备份(cmd 3 / 4 / 12 的原始数据 + 用户键位 + 默认键位)。
   文件是 JSON,字节原样存。
   ---------------------------------------------------------------- */
internal sealed class MKFullBackup
{
    /// <summary>
    /// The same id names both the factory file and the automatic before-change copies.
    /// </summary>
    const string Id = "k99v3";
    [JsonPropertyName("kind")]
    public string? Kind { get; set; }
    [JsonPropertyName("created")]
    public DateTime Created { get; set; }
    [JsonPropertyName("device")]
    public string? Device { get; set; }
    [JsonPropertyName("info")]
    public byte[]? Info { get; set; }
    [JsonPropertyName("base")]
    public byte[]? Base { get; set; }
    [JsonPropertyName("macros")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public byte[]? Macros { get; set; }
    [JsonPropertyName("user")]
    public MKKey[][][]? User { get; set; }
    [JsonPropertyName("defaults")]
    public MKKey[][][]? Defaults { get; set; }
    public bool Valid => Kind != null && Device != null && Info != null && Base != null && User != null && Defaults != null;

    public static string FactoryPath => OnboardBackups.FactoryPath(Id);
    /// <summary>
    /// A read error, a parse error or an invalid file all give null, so a damaged factory file
    /// looks the same as a missing one.
    /// </summary>
    public static MKFullBackup? Factory() { try { var f = OnboardBackups.Load<MKFullBackup>(FactoryPath); return f?.Valid == true ? f : null; } catch { return null; } }
    public static MKFullBackup Load(string path)
    {
        var f = OnboardBackups.Load<MKFullBackup>(path) ?? throw new FormatException("不是 K99 V3 的整套备份");
        if (!f.Valid) throw new FormatException("不是 K99 V3 的整套备份");
        return f;
    }

    /// <summary>
    /// Compares profile, then layer, then key, using OnboardCmp.Same at each level and MKKey
    /// equality at the innermost level.
    /// </summary>
    static bool L3(MKKey[][][] a, MKKey[][][] b) => OnboardCmp.Same(a, b, (x, y) => OnboardCmp.Same(x, y,
        (p, q) => OnboardCmp.Same(p, q, (k, j) => k == j)));
    /// <summary>
    /// The null-forgiving User and Defaults assume both sides passed Valid. Macros may be null on
    /// either side.
    /// </summary>
    public bool SameData(MKFullBackup o) => OnboardCmp.Bytes(Info, o.Info) && OnboardCmp.Bytes(Base, o.Base)
        && L3(User!, o.User!) && L3(Defaults!, o.Defaults!) && OnboardCmp.Bytes(Macros, o.Macros);

    /// <summary>kind 为 factory 的存成出厂备份,其余存成自动留底。</summary>
    public string Save() => Kind == "factory" ? OnboardBackups.SaveFactory(Id, this) : OnboardBackups.SaveBefore(Id, this, Created);
}
