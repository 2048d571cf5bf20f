namespace DeviceBattery;

/// <summary>COOL98 的 64 字节命令包:构造、放行检查、整帧拆包与原灯效回写包。</summary>
static class DareuProto
{
    public const int Len = 64, Rows = 6, Cols = 18, Leds = 108;
    public const byte Target = 0;

    /// <summary>
    /// The layout is 0, size, class, command, profile, a zero byte, then data from byte 6. Data
    /// past byte 63 is dropped.
    /// </summary>
    public static byte[] Pkt(byte cls, byte cmd, byte size, byte prof = 0, params byte[] data)
    {
        var p = new byte[Len];
        p[0] = 0;
        p[1] = size;
        p[2] = cls;
        p[3] = cmd;
        p[4] = prof;
        for (int i = 0; i < data.Length && 6 + i < Len; i++) p[6 + i] = data[i];
        return p;
    }

    /// <summary>只放行整行写色包、与已读回的原灯效完全一致的回写包,以及白名单里的只读查询。</summary>
    public static bool Allowed(byte[] p, byte region, byte[] restore, int rows = Rows, int cols = Cols)
    {
        if (p == null || p.Length != Len || p[0] != 0) return false;
        byte cls = p[2], cmd = p[3];
        if (cls == 3 && cmd == 4)
        {
            // A row write carries region, flag, row, first and last column, then 3 bytes per key
            // from byte 11. 16 keys give size 54, and bytes 59 to 63 must be zero.
            int first = p[9], last = p[10], n = last - first + 1;
            if (p[4] != 0 || p[5] != 0 || region == 0 || p[6] != region
                || p[7] != 1 && p[7] != 0x81
                || p[8] >= rows || last >= cols || first > last || n > 16 || p[1] != 6 + 3 * n)
                return false;
            for (int i = 11 + 3 * n; i < Len; i++)
                if (p[i] != 0) return false;
            return true;
        }
        if (cls == 3 && cmd == 2)
            return restore != null && p.AsSpan().SequenceEqual(restore);
        if (!Reads.TryGetValue(cls, out var cmds) || Array.IndexOf(cmds, cmd) < 0 || p[5] != 0) return false;
        // Read queries may use bytes 6 and 7; the rest must be zero.
        for (int i = 8; i < Len; i++)
            if (p[i] != 0) return false;
        return true;
    }

    /// <summary>按行、每包最多 16 键拆 RGB 帧;最后一包标 0x81 表示帧结束。</summary>
    public static List<byte[]> Frame(byte[] rgb, byte region, int rows = Rows, int cols = Cols)
    {
        var list = new List<byte[]>();
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c += 16)
            {
                // 18 columns split into 16 and 2 keys, so a 6 × 18 frame takes 12 packets.
                int n = Math.Min(16, cols - c);
                var p = Pkt(3, 4, (byte)(6 + 3 * n), 0, region, 1, (byte)r, (byte)c, (byte)(c + n - 1));
                for (int k = 0; k < n; k++)
                {
                    int o = (r * cols + c + k) * 3;
                    // Keys past the end of rgb stay zero.
                    if (rgb != null && rgb.Length >= o + 3)
                    {
                        p[11 + k * 3] = rgb[o];
                        p[12 + k * 3] = rgb[o + 1];
                        p[13 + k * 3] = rgb[o + 2];
                    }
                }
                list.Add(p);
            }
        }
        // Needs at least one row and column; an empty list makes list[^1] throw.
        list[^1][7] = 0x81;
        return list;
    }

    public static byte[] Strip(byte[] a)
    {
        // A 65-byte buffer carries a leading report byte. Other buffers lose byte 0 only when its
        // low nibble is 0.
        if (a.Length == 65) return a[1..];
        if (a.Length == 0 || (a[0] & 0x0F) != 0) return a;
        return a[1..];
    }

    /// <summary>由读回的原灯效(3/0x82)拼出写回包;对不上就返回 null。</summary>
    public static byte[]? RestorePacket(byte[] r, byte region, byte prof)
    {
        if (r == null || r.Length < 11 || (r[0] & 0x0F) != 2 || r[2] != 3 || r[3] != 0x82 || r[6] != region) return null;
        int n = r[10];
        // 17 entries is the most that fits: a payload of 5 + 51 = 56 bytes starting at offset 6
        // ends at 62.
        if (n > 17 || r.Length < 11 + 3 * n || r[1] < 5 + 3 * n) return null;
        return Pkt(3, 2, (byte)(5 + 3 * n), prof, r[6..(11 + 3 * n)]);
    }

    public static string Hex(byte[]? b, int n) =>
        b != null ? string.Join(" ", b.Take(n).Select(x => x.ToString("X2"))) : "没回包";

    static readonly Dictionary<byte, byte[]> Reads = new()
    {
        [0] = new byte[] { 0x80, 0x82 },
        [3] = new byte[] { 0x80, 0x81, 0x82, 0x83 },
        [5] = new byte[] { 0x83 },
    };
}
