namespace DeviceBattery;

using HidSharp;

public static class Crush80PelderaProtocol
{
    /// <summary>
    /// The frame holds 92 LEDs at three bytes each.
    /// </summary>
    public const int Leds = 92, Bytes = 276;
    /// <summary>
    /// Accepts 1 to 64 printable ASCII characters. After trimming spaces, names such as "Crush 80",
    /// "crush-80" or "telink crush80" match.
    /// </summary>
    public static bool ModelName(string? name) => name is { Length: > 0 and <= 64 }
        && name.All(c => c is >= ' ' and <= '~')
        && System.Text.RegularExpressions.Regex.IsMatch(name.Trim(' '),
            "^(?:(?:rdr|telink) +)?crush *-? *80$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    /// <summary>
    /// The packet is zero-padded to 32 bytes, and longer input throws.
    /// </summary>
    public static byte[] Packet(params byte[] v)
    {
        if (v.Length > 32) throw new ArgumentException();
        var q = new byte[32]; Array.Copy(v, q, v.Length); return q;
    }
    public static byte[] Query() => Packet(0x08, 0x7F);
    public static byte[] Mode(bool enabled) => Packet(0x07, 0x7F, 0x01, 0x00, (byte)(enabled ? 1 : 0));
    public static byte[] GetMode() => Packet(0x08, 0x7F, 0x01);
    public static byte[] GetOEM(int id)
    {
        if (id is not (1 or 2)) throw new ArgumentException();
        return Packet(0x08, 0x03, (byte)id);
    }
    public static byte[] SetOEM(int id, int value)
    {
        if (!(id == 1 && value is >= 0 and <= 9 || id == 2 && value is >= 0 and <= 18)) throw new ArgumentException();
        return Packet(0x07, 0x03, (byte)id, (byte)value);
    }
    public static byte[] ReadChunk(int start, int count)
    {
        if (start < 0 || count is < 1 or > 8 || start + count > Leds) throw new ArgumentException();
        return Packet(0x08, 0x7F, 0x02, 0x00, (byte)start, (byte)count);
    }
    public static byte[][] Frame(byte seq, byte[] rgb)
    {
        if (rgb.Length != Bytes) throw new ArgumentException();
        var packets = new List<byte[]>();
        // Each packet holds 27 payload bytes after a 5-byte header. 276 bytes give 11 packets,
        // indices 0 to 10, with the last carrying 6 bytes, then one commit packet with the same
        // seq.
        for (int start = 0, index = 0; start < Bytes; start += 27, index++)
        {
            var p = Packet(0x07, 0x7F, 0x03, seq, (byte)index);
            int count = Math.Min(27, Bytes - start);
            Array.Copy(rgb, start, p, 5, count);
            packets.Add(p);
        }
        packets.Add(Packet(0x07, 0x7F, 0x04, 0x00, seq));
        return [.. packets];
    }
    public static bool Capabilities(byte[] r)
    {
        if (r.Length != 32) return false;
        byte[] h = [8, 0x7F, 0, 0, (byte)'P', (byte)'K', (byte)'R', (byte)'G', 2, 92, 8];
        for (int i = 0; i < h.Length; i++) if (r[i] != h[i]) return false;
        // Byte 11 may be 0 or 1, bytes 12 and 13 are fixed, and the remaining bytes must be zero.
        if (r[11] is not (0 or 1) || r[12] != 9 || r[13] != 11) return false;
        for (int i = 14; i < 32; i++) if (r[i] != 0) return false;
        return true;
    }
    public static bool Ack(byte[] r, byte[] q)
    {
        if (r.Length != 32 || q.Length != 32) return false;
        // A reply must echo the first three query bytes. Only the capability query, SetOEM, Mode
        // and the frame commit are recognised, and any other pair fails.
        for (int i = 0; i < 3; i++) if (r[i] != q[i]) return false;
        if (q[0] == 8 && q[1] == 0x7F && q[2] == 0) return Capabilities(r);
        if (q[1] == 3) return q[0] == 0x07 && r[3] == q[3];
        if (q[1] != 0x7F || r[3] != 0) return false;
        if (q[0] == 0x07 && (q[2] == 1 || q[2] == 4)) return r[4] == q[4];
        return false;
    }
}
