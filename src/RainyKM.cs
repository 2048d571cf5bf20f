/*
 * Converts raw layers of this board's keymap, 84 little-endian 16-bit codes each, into MKKey slots
 * and back. Code reads one entry, ToMK and FromMK translate to and from the key model, and Check
 * rejects a main layer that does not look like a keymap. SlotKey maps each slot to the key with
 * the same index.
 */
namespace DeviceBattery;

/// <summary>
/// 雨75 V2 板载键位的码表:每层 84 键,每键 2 字节(小端)。0 是空,1–255 是 HID 键码(普通键),
/// 更大的是固件功能(不能写)。槽位就是键的序号。
/// </summary>
internal static class RainyKM
{
    public const int KeyCount = 84;
    public static readonly string[] Names = ["默认层", "Fn 层", "层 3", "层 4", "层 5", "层 6"];
    public static string Nm(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : $"层 {layer + 1}";

    /// <summary>槽 → 键的序号。</summary>
    public static readonly Dictionary<int, int> SlotKey = Enumerable.Range(0, KeyCount).ToDictionary(i => i, i => i);

    /// <summary>
    /// Little-endian: bytes 0x04 then 0x01 give 0x0104 = 260, which is above 0xFF and so not
    /// writable.
    /// </summary>
    public static int Code(byte[] layer, int pos) => layer[pos * 2] | layer[pos * 2 + 1] << 8;

    /// <summary>能写、能还原的值:空和普通键。</summary>
    public static bool Writable(int code) => code is >= 0 and <= 0xFF;

    /// <summary>固件保留位:这块板没有不许改的位。</summary>
    public static bool Reserved(int layer, int pos) => false;

    /// <summary>
    /// A non-writable code keeps its low and high bytes in the unknown key; e.g. 260 becomes
    /// (Unknown, 0x04, 0x01).
    /// </summary>
    public static MKKey ToMK(int code, int layer, int pos)
        => code == 0 ? MKKey.Empty : Writable(code) ? MKKey.Key(code) : new MKKey(MKKey.Unknown, (byte)code, (byte)(code >> 8));

    /// <summary>按键 → 码;组合键、禁用和别的都没有对应的码(null)。</summary>
    public static int? FromMK(MKKey k)
        => k == MKKey.Empty ? 0 : k.Type == MKKey.Keyboard && k.Code1 == 0 && k.Code2 != 0 ? k.Code2 : null;

    /// <summary>一层 → 按槽排的按键。</summary>
    public static MKKey[] ToSlots(byte[] layer, int index)
        => Enumerable.Range(0, KeyCount).Select(p => ToMK(Code(layer, p), index, p)).ToArray();

    /// <summary>主层像不像键表:长度对、普通键占一半以上。不像就给原因。</summary>
    public static string? Check(byte[] layer)
    {
        if (layer.Length != RainyKMBackup.LayerBytes) return $"主层 {layer.Length} 字节,应为 {RainyKMBackup.LayerBytes}";
        // Codes 4..0xE7 count as ordinary keys. With 84 keys at least 42 are needed: 41 gives 82 <
        // 84 and fails.
        int keys = Enumerable.Range(0, KeyCount).Count(p => Code(layer, p) is >= 4 and <= 0xE7);
        return keys * 2 < KeyCount ? $"主层只有 {keys} 个普通键,不像完整的键表" : null;
    }
}
