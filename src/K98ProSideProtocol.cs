using HidSharp;

namespace DeviceBattery;

public static class K98ProSideProtocol
{
    public const int Count = 62, Start = 128, Leds = 190;
    public const ulong Uuid = 21990232555532UL;

    public static bool NameOk(string? name)
    {
        if (name is null || name.Any(c => c < 32 || c >= 127)) return false;
        var n = name.ToUpperInvariant().Replace(" ", "");
        return n == "GRAVASTARMERCURYK98PRO" || n == "GRAVASTARK98PRO";
    }

    public static bool ValidReply(byte[] raw, byte cmd, byte param, byte rid)
    {
        // A 63-byte read without the report id gets rid put back in front.
        var r = raw.Length == 63 ? new[] { rid }.Concat(raw).ToArray() : raw;
        // Same layout and checksum as Packets: one fragment, length at most 56, and all bytes
        // summing to 0xFF mod 256.
        return rid == 0x09 && r.Length == 64 && r[0] == rid && r[1] == cmd && r[2] == param && r[3] == 0 && r[4] == 1 && r[5] == 0 && r[6] <= 56 && (r.Sum(x => x) & 0xFF) == 0xFF;
    }

    public static bool Ready(string? name, ulong uid, byte[]? fw, byte[]? light, byte rid)
    {
        return NameOk(name) && uid == Uuid && rid == 0x09 && fw != null && fw.Length >= 2 && fw[0] == 40 && fw[1] == 0x01 && light != null && light.Length >= 21 && light[18] != 0 && light[20] == Count;
    }

    public static List<byte[]> Packets(byte[] rgb, byte rid = 0x09)
    {
        var result = new List<byte[]>();
        // Exactly 62 LEDs of 3 bytes each; anything else yields no packets.
        if (rid != 0x09 || rgb == null || rgb.Length != 186) return result;
        var data = new byte[124];
        for (int i = 0; i < Count; i++)
        {
            // RGB565, high byte first: (255, 128, 0) becomes 0xFC00.
            var c = (rgb[i * 3] >> 3 << 11) | (rgb[i * 3 + 1] >> 2 << 5) | (rgb[i * 3 + 2] >> 3);
            data[i * 2] = (byte)(c >> 8);
            data[i * 2 + 1] = (byte)c;
        }
        // The 124 bytes split into 56, 56 and 12.
        for (int frag = 0; frag < 3; frag++)
        {
            var p = new byte[64];
            var n = Math.Min(56, data.Length - frag * 56);
            p[0] = rid;
            p[1] = 14;
            p[2] = 3;
            p[4] = 3;
            p[5] = (byte)frag;
            p[6] = (byte)n;
            Array.Copy(data, frag * 56, p, 7, n);
            p[63] = (byte)(255 - (p.Take(63).Sum(x => x) & 0xFF));
            result.Add(p);
        }
        return result;
    }
}
