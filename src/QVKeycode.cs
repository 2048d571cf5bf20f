/*
 * Converts between 16-bit stored keycodes and MKKey values. ToMK sorts every value into a key,
 * media key or special category, with range tables that depend on newCodes. FromMK maps back only
 * empty, modifier/basic and media keys. Writable accepts a value only if it is below 8192 and
 * survives ToMK then FromMK unchanged, using new codes.
 */
namespace DeviceBattery;

internal static class QVKeycode
{
    /// <summary>
    /// Accepts 0x04..0xA4 and the modifier usages 224..231.
    /// </summary>
    public static bool Basic(byte u) => u is >= 0x04 and <= 0xA4 or >= 224 and not > 231;

    public static MKKey Special(byte cat) => new MKKey(250, cat, 0);

    public static MKKey ToMK(ushort v, bool newCodes = true)
    {
        if (v == 0) return MKKey.Disabled;
        if (v == 1) return MKKey.Empty;
        byte hi = (byte)(v >> 8), lo = (byte)v;
        if (v < 8192)
        {
            byte hi5 = (byte)(hi & 0x1f);
            // Bits 8–11 are modifier flags, and bit 12 moves them into the high nibble; e.g.
            // 0x1204 gives hi5 0x12, group 0x20, lo 0x04, so MKKey(16, 0x20, 4).
            byte group = (hi5 & 16) != 0 ? (byte)((hi5 & 15) << 4) : (byte)(hi5 & 15);
            if (Basic(lo))
                return lo >= 0xe0 ? new MKKey(16, (byte)(group | (1 << (lo - 0xe0))), 0)
                                  : new MKKey(16, group, lo);
            if (hi == 0 && Media.TryGetValue(lo, out var mk)) return MKKey.Media(mk);
            if (hi == 0 && lo is >= 0xa5 and <= 0xa7) return Special(21);
            if (hi == 0 && (newCodes ? lo >= 205 && lo <= 223 : lo >= 240)) return Special(0);
            return Special(255);
        }
        if (newCodes)
        {
            if (v is >= 16384 and <= 21247) return new MKKey(240, 0, 0);
            if (v is >= 30464 and <= 30591) return new MKKey(112, (byte)(v - 30464), 0);
            if (v is >= 30720 and <= 30975) return Special(49);
            if (v is >= 31744 and <= 31747) return Special(56);
            if (v <= 16383 || v is >= 22272 and <= 22527 || v is >= 32261 and <= 32280) return Special(34);
            return Special(255);
        }
        if (v is >= 16384 and <= 22015 || v is >= 22528 and <= 23039) return new MKKey(240, 0, 0);
        if (v is >= 23552 and <= 23583) return Special(56);
        if (v is >= 24576 and <= 32767) return Special(34);
        return Special(255);
    }

    public static ushort? FromMK(MKKey k) => k.Type switch
    {
        0 => k == MKKey.Empty ? 1 : null,
        16 => Mod(k.Code1, k.Code2),
        48 => MediaBack.TryGetValue(k.Code1 | (k.Code2 << 8), out var b) ? b : null,
        _ => null,
    };

    /// <summary>
    /// Inverse of the ToMK modifier encoding; flags in both nibbles of left cannot fit in one
    /// value, so null is returned.
    /// </summary>
    static ushort? Mod(byte left, byte right)
    {
        if (left == 0 && right == 0) return 0;
        int l = left & 15, r = left >> 4;
        if (l != 0 && r != 0) return null;
        int group = r != 0 ? 16 : 0;
        int bits = l | r;
        if (right == 0)
        {
            // With no base key, the lowest set flag becomes the keycode itself: left 0x03 gives
            // keep 0, basic 0xE0, rest 2, so 0x02E0.
            int keep = Enumerable.Range(0, 4).FirstOrDefault(i => (bits & (1 << i)) != 0, -1);
            if (keep < 0) return null;
            int basic = 0xe0 + keep + (r != 0 ? 4 : 0);
            int rest = bits & ~(1 << keep);
            return rest == 0 ? (ushort)basic : (ushort)(((group | rest) << 8) | basic);
        }
        // Example: left 0x20, right 0x04 gives r 2, group 16, result 0x1204, matching the ToMK
        // example.
        return Basic(right) ? (bits == 0 ? right : (ushort)(((group | bits) << 8) | right)) : null;
    }

    public static bool Writable(ushort v) => v < 8192 && FromMK(ToMK(v)) == v;

    public static readonly Dictionary<byte, int> Media = new() {
        [168] = 226, [169] = 233, [170] = 234, [171] = 181, [172] = 182, [173] = 183,
        [174] = 205, [189] = 111, [190] = 112, [177] = 394, [178] = 402, [180] = 545,
    };
    /// <summary>
    /// ToDictionary throws on duplicate values, so Media values must stay distinct.
    /// </summary>
    public static readonly Dictionary<int, byte> MediaBack = Media.ToDictionary(kv => kv.Value, kv => kv.Key);
}
