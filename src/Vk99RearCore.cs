namespace DeviceBattery;

internal static class Vk99RearCore
{
    public const int Count = 59;
    public const int MainBytes = 378;
    /// <summary>
    /// 378 + 59 × 3 = 555 bytes: the main block followed by the rear strip.
    /// </summary>
    public const int TotalBytes = MainBytes + Count * 3;
    public static readonly byte[] Signature = { 0x4C, 0x4D, 0x52, 0x33, 0x01, 0x3B, 0xA5, 0x5A };

    public static bool Supported(byte[]? r) => r != null && r.Length >= 24
        && r[0] == 0x8F && r[1] == 0x9D && r[2] == 0x0F && r[3] == 0x00
        && r[4] == 0x00 && r[9] != 0x01 && r.AsSpan(16, 8).SequenceEqual(Signature);

    /// <summary>
    /// 0xFF minus the low byte of the sum of bytes 0–6. Header 0F 53 00 36 00 4C 33 sums to 0x117,
    /// giving 0xE8.
    /// </summary>
    public static byte Checksum(byte[] p) => (byte)(0xFF - (p.Take(7).Sum(x => x) & 0xFF));

    public static byte[] Compose(byte[] rgb, bool rear)
    {
        var col = new byte[rear ? TotalBytes : MainBytes];
        Array.Copy(rgb, col, Math.Min(MainBytes, rgb.Length));
        if (!rear) return col;
        for (int i = 0; i < Count; i++)
        {
            // Rear light i copies main light min(17, i×18/59). Light 30 takes light 9, and light
            // 58 takes light 17.
            int source = Math.Min(17, i * 18 / Count) * 3;
            Array.Copy(col, source, col, MainBytes + i * 3, 3);
        }
        return col;
    }

    public static byte[][] Packets(byte[] col)
    {
        if (col.Length != TotalBytes) return Array.Empty<byte[]>();
        var list = new List<byte[]>();
        // Only the rear strip is packed, 18 lights per packet. Starts are 0, 18, 36, 54, and the
        // last packet carries 5 lights with p[4] = 1.
        for (int start = 0; start < Count; start += 18)
        {
            int count = Math.Min(18, Count - start);
            var p = new byte[64];
            p[0] = 0x0F; p[1] = 0x53; p[2] = (byte)start; p[3] = (byte)(count * 3);
            p[4] = (byte)(start + count == Count ? 1 : 0); p[5] = 0x4C; p[6] = 0x33;
            p[7] = Checksum(p);
            Array.Copy(col, MainBytes + start * 3, p, 8, count * 3);
            list.Add(p);
        }
        return list.ToArray();
    }

    public static byte[] ReleasePacket(bool rearOnly = false)
    {
        var p = new byte[64];
        p[0] = 0x0F; p[1] = 0x54; p[2] = (byte)(rearOnly ? 1 : 0); p[5] = 0x4C; p[6] = 0x33;
        p[7] = Checksum(p);
        return p;
    }

    public static bool Allowed(byte[] p)
    {
        if (p.Length != 64 || p[0] != 0x0F || p[5] != 0x4C || p[6] != 0x33 || p[7] != Checksum(p)) return false;
        if (p[1] == 0x54) return p.SequenceEqual(ReleasePacket()) || p.SequenceEqual(ReleasePacket(true));
        // Accepts exactly the starts Packets produces (0x12 = 18). Bytes after the colours must be
        // zero.
        if (p[1] != 0x53 || p[2] is not (0x00 or 0x12 or 0x24 or 0x36)) return false;
        int start = p[2], count = Math.Min(18, Count - start);
        return p[3] == count * 3 && p[4] == (start + count == Count ? 1 : 0)
            && p.Skip(8 + count * 3).All(x => x == 0);
    }
}
