/*
 * Packet logic for a 132-slot LED strip. Frame builds a 528-byte RGBA frame, and Plan picks the
 * 56-byte chunks whose bytes differ from what was last acknowledged. ChunkPacket wraps each chunk
 * in a 64-byte 1A 01 packet through Pkt, and Allowed re-checks any packet before it is sent. Judge
 * and U32 read identity words from a reply and sort the device into ok, pending or unknown.
 */
namespace DeviceBattery;

/// <summary>
/// GK6X 灯带帧场景的纯协议逻辑:CRC、包、规划、校验。
/// 没有硬件、没有文件 IO。
/// </summary>
internal static class Gk6xProto
{
    public const int Len = 64;
    public const int LedSlots = 132;
    public const int FrameBytes = LedSlots * 4;
    public const int Chunk = 56;
    /// <summary>
    /// Ceiling division; the last chunk holds 528 − 9·56 = 24 bytes.
    /// </summary>
    public static int ChunkCount => (FrameBytes + Chunk - 1) / Chunk;      // 10

    // 身份码(小端读 4 字节)
    public const uint OkModel = 0x2726_0103;   // 可发灯效的机型
    public const uint OkFw    = 0x8422_3310;   // 可发灯效的固件版本
    public const uint PendingModel = 0x2726_0108;  // 待驱
    public const uint PendingFw    = 0x8422_3311;
    public const uint Gk87Model = 0x2726_0109;
    public const uint Gk87Fw    = 0x8422_2510;

    /// <summary>
    /// CRC-16(init 0xFFFF、poly 0x1021、高位优先)。
    /// </summary>
    public static ushort Crc(ReadOnlySpan<byte> a)
    {
        // Empty input returns 0xFFFF; the masks keep c within 16 bits after every shift.
        int c = 0xFFFF;
        foreach (var v in a)
        {
            c ^= v << 8;
            for (int i = 0; i < 8; i++)
                c = (c & 0x8000) != 0 ? ((c << 1) ^ 0x1021) & 0xFFFF : (c << 1) & 0xFFFF;
        }
        return (ushort)c;
    }

    /// <summary>
    /// 64 字节定长包:cmd、sub;有数据时写偏移、长度与至多 56 字节载荷;第 6、7 字节是 CRC(小端)。
    /// </summary>
    public static byte[] Pkt(byte cmd, byte sub, int off = 0, ReadOnlySpan<byte> data = default)
    {
        var b = new byte[Len];
        b[0] = cmd; b[1] = sub;
        if (data.Length > 0)
        {
            // Layout: offset little-endian in bytes 2–3, byte 4 left zero, length in byte 5,
            // payload from byte 8; at most 56 data bytes are copied.
            b[2] = (byte)(off & 0xFF);
            b[3] = (byte)((off >> 8) & 0xFF);
            b[5] = (byte)Math.Min(0xFF, data.Length);
            data[..Math.Min(data.Length, Chunk)].CopyTo(b.AsSpan(8));
        }
        // The CRC is taken over all 64 bytes while bytes 6 and 7 are still zero, which is why
        // Allowed clears them on a copy before comparing.
        var c = Crc(b);
        b[6] = (byte)(c & 0xFF);
        b[7] = (byte)(c >> 8);
        return b;
    }

    /// <summary>发送白名单:定长 + CRC + 命令/子命令在册 + 其余字节为 0。</summary>
    public static bool Allowed(byte[] p)
    {
        bool Zero(int from, int to)
        {
            for (int k = from; k < to; k++) if (p[k] != 0) return false;
            return true;
        }

        if (p == null || p.Length != Len) return false;
        // Working on a clone leaves the caller's CRC bytes intact.
        var z = (byte[])p.Clone(); z[6] = 0; z[7] = 0;
        var c = Crc(z);
        if (p[6] != (byte)(c & 0xFF) || p[7] != (byte)(c >> 8)) return false;

        switch (p[0])
        {
            case 1:  // 01 01 / 01 02 / 01 08 / 01 09:定长包
                return (p[1] is 1 or 2 or 8 or 9) && Zero(2, 6) && Zero(8, Len);
            case 12: // 0C 00:定长包
                return p[1] == 0 && Zero(2, 6) && Zero(8, Len);
            case 11: // 0B 01 / 0B 05:定长包
                return (p[1] is 1 or 5) && Zero(2, 6) && Zero(8, Len);
            case 26: // 1A 02 收尾:定长包;1A 01 单块:偏移按块对齐,每灯位 alpha=100
            {
                if (p[1] == 2) return Zero(2, 6) && Zero(8, Len);
                if (p[1] != 1) return false;
                int off = p[2] | (p[3] << 8);
                int n = p[5];
                // Offset must be 0, 56, …, 504, and n must equal that chunk's length, so offset
                // 504 requires n = 24.
                if (p[4] != 0 || off % Chunk != 0 || off > (ChunkCount - 1) * Chunk ||
                    n != Math.Min(Chunk, FrameBytes - off))
                    return false;
                // Every fourth payload byte is one slot's alpha and must be 100, as Frame writes
                // it.
                for (int i = 0; i < n; i += 4) if (p[8 + i + 3] != 100) return false;
                return Zero(8 + n, Len);
            }
            default:
                return false;
        }
    }

    /// <summary>灯位去重后算块号(4 字节/灯位,一块 14 个灯位),升序。</summary>
    public static int[] Chunks(IEnumerable<int> leds)
        => leds.Where(l => l >= 0 && l < LedSlots).Select(l => l * 4 / Chunk).Distinct().OrderBy(x => x).ToArray();

    /// <summary>
    /// 灯带 132 个 RGBA 灯位帧:先按 extra 把源灯的色复制到目标灯,再填 leds 里的灯位,alpha 恒 100。
    /// </summary>
    public static byte[] Frame(byte[] rgbIn, int[] leds, (int, int)[] extra)
    {
        // Shorter input leaves the remaining slots black; longer input is cut at 132 slots.
        var rgb = new byte[LedSlots * 3];
        Array.Copy(rgbIn, rgb, Math.Min(rgbIn.Length, rgb.Length));
        // Pairs are applied in order on the working buffer, so a later pair can read a colour an
        // earlier pair copied.
        foreach (var (dst, src) in extra)
            if (dst >= 0 && dst < LedSlots && src >= 0 && src < LedSlots)
            {
                rgb[dst * 3] = rgb[src * 3]; rgb[dst * 3 + 1] = rgb[src * 3 + 1]; rgb[dst * 3 + 2] = rgb[src * 3 + 2];
            }
        var f = new byte[FrameBytes];
        // Every slot gets alpha 100, but only slots listed in leds get a colour; the others stay
        // black even if extra copied into them.
        for (int n = 0; n < LedSlots; n++) f[n * 4 + 3] = 100;
        foreach (var n in leds)
            if (n >= 0 && n < LedSlots)
            {
                f[n * 4] = rgb[n * 3]; f[n * 4 + 1] = rgb[n * 3 + 1]; f[n * 4 + 2] = rgb[n * 3 + 2];
            }
        return f;
    }

    /// <summary>第 k 块的包载范围(start, length):56,最后一块截到帧尾。</summary>
    public static (int Start, int Len) ChunkRange(int k)
        => (k * Chunk, Math.Min(Chunk, FrameBytes - k * Chunk));

    /// <summary>第 k 块的 1A 01 包,载的是这一段帧字节。</summary>
    public static byte[] ChunkPacket(byte[] f, int k)
    {
        // For k = 9 this gives (504, 24), the frame tail.
        var (s, len) = ChunkRange(k);
        return Pkt(0x1A, 1, s, f.AsSpan(s, len));
    }

    /// <summary>
    /// 下发规划:full、没有确认记录或内容与已确认内容不同的块才放进去。
    /// </summary>
    public static int[] Plan(byte[] f, byte[][] acked, bool full, int[] chunks)
        => chunks.Where(k => full || k >= acked.Length || acked[k] == null || !f.AsSpan(ChunkRange(k).Start, ChunkRange(k).Len).SequenceEqual(acked[k])).ToArray();

    public enum Verdict { Ok, Pending, Unknown }

    public static Verdict Judge(uint? model, uint? fw)
        => Judge(model, fw, OkModel, OkFw, PendingModel);
    public static Verdict Judge(uint? model, uint? fw, uint okModel, uint okFw, uint? pendingModel)
    {
        // Ok needs both words to match and Pending only the model; a null word compares unequal
        // and falls through to Unknown.
        if (model == okModel && fw == okFw) return Verdict.Ok;
        if (pendingModel is uint p && model == p) return Verdict.Pending;
        return Verdict.Unknown;
    }

    /// <summary>小端读 r[o0 + o] 起的 4 字节;越界返回 null。</summary>
    public static uint? U32(byte[] r, int o0, int o)
        => r == null || o0 < 0 || r.Length < o0 + o + 4 ? null
           : (uint?)(r[o0 + o] | (r[o0 + o + 1] << 8) | (r[o0 + o + 2] << 16) | (r[o0 + o + 3] << 24));
}
