using System;

namespace DeviceBattery;

/// <summary>65 字节 feature 报文骨架；Order 为 83 个主键的引擎键序。</summary>
static class MsiGk600Protocol
{
    public static byte[] Control(bool start)
    {
        var r = new byte[64];
        r[0] = 4; r[1] = start ? (byte)0x20 : (byte)0x02;
        if (start) r[8] = 8;
        return r;
    }

    /// <summary>
    /// Each entry is a key index into the colour buffer; the highest, 121, reads bytes 363..365.
    /// </summary>
    public static readonly int[] Order = [1,2,3,4,5,6,7,8,9,10,11,12,13,19,20,21,
        22,23,24,25,26,27,28,29,30,31,103,116,117,37,38,39,40,41,42,43,44,45,46,47,
        48,49,67,119,120,55,56,57,58,59,60,61,62,63,64,65,66,85,118,121,73,74,75,76,
        77,78,79,80,81,82,83,84,101,91,92,93,94,95,96,98,99,100,102];

    /// <summary>
    /// 512 bytes is 8 chunks of 64. Each key takes 4 bytes (index, R, G, B), so 83 keys fill 332
    /// and the rest stay zero.
    /// </summary>
    public static byte[] Frame(byte[] rgb)
    {
        var r = new byte[512];
        for (var i = 0; i < Order.Length; i++)
        {
            var k = Order[i];
            r[i * 4] = (byte)k;
            if (rgb.Length >= (k + 1) * 3) Array.Copy(rgb, k * 3, r, i * 4 + 1, 3);
        }
        return r;
    }

    public static bool Acknowledged(byte[]? body) => body != null && body.Length == 64 && body[3] == 1;

    public static bool Send(byte[] rgb, Action<byte[]> put, Func<byte[]> get, Action<int> pause)
    {
        if (rgb == null || rgb.Length < 384) return false;
        // Chunks go out only after the start command is acknowledged. The chunks themselves are
        // not checked.
        put(Control(true)); pause(5); if (!Acknowledged(get())) return false;
        var f = Frame(rgb);
        for (var i = 0; i < 8; i++) { put(f.AsSpan(i * 64, 64).ToArray()); pause(2); }
        put(Control(false)); pause(5);
        return Acknowledged(get());
    }
}
