/*
 * Is the JSON shape of an onboard keymap backup for this board, with explicitly named properties
 * declared in alphabetical order. TryLoad reads one through OnboardBackups.Load and validates
 * model, config, kind and layer sizes before returning it. SameData compares only the config
 * number and the layer bytes, ignoring time, names and firmware.
 */
using System.Text.Json.Serialization;

namespace DeviceBattery;

/// <summary>
/// 雨75 V2 板载键位的备份(和 Mac 端同一个格式):当前板载配置号、6 层各 84 键 × 2 字节、固件版本。
/// 字段按字母序写出。读进来时型号、配置号(0–3)、层数(1–6)、每层字节数都得对,否则不当成备份。
/// </summary>
internal sealed class RainyKMBackup
{
    /// <summary>
    /// 84 keys × 2 bytes; RainyKM.Check and TryLoad both measure layers against it.
    /// </summary>
    public const int LayerBytes = 168;

    [JsonPropertyName("config")] public int? Config { get; set; }
    [JsonPropertyName("created")] public DateTime Created { get; set; }
    [JsonPropertyName("device")] public string? Device { get; set; }
    [JsonPropertyName("firmware")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public byte[]? Firmware { get; set; }
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("layers")] public byte[][] Layers { get; set; } = Array.Empty<byte[]>();
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("profile")] public string? Profile { get; set; }

    /// <summary>配置号和每层内容都一样。</summary>
    public bool SameData(RainyKMBackup o)
        => Config == o.Config && Layers.Length == o.Layers.Length && Layers.Zip(o.Layers, (a, b) => a.AsSpan().SequenceEqual(b)).All(x => x);

    /// <summary>读一个备份文件;没有、读不了、不是雨75 V2 的都是 null。</summary>
    public static RainyKMBackup? TryLoad(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var b = OnboardBackups.Load<RainyKMBackup>(path);
            // A null Config also fails the pattern, so a backup must name a config from 0 to 3; a
            // null layer turns into a mismatch through ?. rather than throwing.
            if (b == null || b.Model != RainyKMDriver.ModelTag || b.Config is not (>= 0 and <= 3) || string.IsNullOrEmpty(b.Kind)
                || b.Layers.Length is < 1 or > 6 || b.Layers.Any(l => l?.Length != LayerBytes)) return null;
            return b;
        }
        catch { return null; }
    }
}
