namespace DeviceBattery;

// ENDORFY VV2 私有 HID 通用核心。
// 帧格式: byte0=0x04 + 3..63 的累加校验 (byte1=lo,byte2=hi)。
internal static class EvV2Core {
    public const byte Caps = 3, Dyn = 18, End = 19;
    public const int Chunk = 56, MaxBytes = 765;
    public static byte[]? Req(byte cmd, int len = 0, int off = 0, byte[]? data = null) {
        // A null payload counts as empty. Shapes that are not allowed return null instead of
        // throwing.
        data ??= Array.Empty<byte>();
        if ((cmd != Caps || len != 7 || off != 0 || data.Length != 0) &&
            (cmd != Dyn || len < 1 || len > Chunk || data.Length != len || off < 0 || off + len > MaxBytes) &&
            (cmd != End || len != 0 || off != 0 || data.Length != 0)) return null;
        var p = new byte[64]; p[0] = 4; p[3] = cmd; p[4] = (byte)len;
        p[5] = (byte)(off & 0xFF); p[6] = (byte)(off >> 8);
        data.CopyTo(p, 8);
        int s = 0; for (int i = 3; i < 64; i++) s += p[i];
        p[1] = (byte)s; p[2] = (byte)(s >> 8);
        return p;
    }
    // 只放行能由 Req 原样重建的包。
    public static bool Allowed(byte[]? p) {
        if (p == null || p.Length != 64 || p[0] != 4 || p[7] != 0) return false;
        int len = p[4], off = p[5] | p[6] << 8;
        // Rebuilding the packet and comparing it byte for byte also rejects bad checksums and any
        // nonzero padding after the data.
        var data = p[3] == Dyn ? p.Skip(8).Take(Math.Min(len, Chunk)).ToArray() : null;
        var req = Req(p[3], len, off, data);
        return req != null && req.SequenceEqual(p);
    }
    // 回显 byte3/5/6 须一致；byte1/2 是回包自己的校验、byte4 不检，byte7=0
    public static bool IsAck(byte[] p, byte[] r, int n) => n >= 8 && r[0] == 4 &&
        r[3] == p[3] && r[5] == p[5] && r[6] == p[6] && r[7] == 0;
    // 回包 byte8/9 为 0xAA55 时 byte13 即矩阵尺寸。
    public static int MapSize(byte[]? r) => r is { Length: >= 14 } && r[8] == 0xAA && r[9] == 0x55 ? r[13] : 0;
    // 以存储 index 顺序拉直发送（存储 index = RGB byte offset/3）。
    public static List<byte[]> Frame(byte[] rgb, int size, int slots = 128) {
        var list = new List<byte[]>();
        // An out-of-range size produces no packets at all.
        if (size < 1 || size > 255) return list;
        var pixels = new byte[size * 3];
        // Bytes are copied in storage order, up to slots*3 bytes. Example: size 128 with a
        // 312-byte rgb copies 312 bytes and leaves 72 zero.
        Array.Copy(rgb, pixels, Math.Min(pixels.Length, Math.Min(rgb.Length, slots * 3)));
        for (int off = 0; off < pixels.Length; off += Chunk) {
            var chunk = pixels.Skip(off).Take(Chunk).ToArray();
            list.Add(Req(Dyn, chunk.Length, off, chunk)!);
        }
        return list;
    }
}
