/*
 * Builds and reads the receiver's two packet formats, each a 64-byte report with ID 9. Framed
 * requests split a whitelisted wired command into checksummed 14-byte pieces whose headers carry a
 * 3-bit sync, which Parse, Ack and KeyOf decode the same way. Realtime packets carry 13-byte
 * chunks of one of three color encodings that Encode chooses per frame.
 */
namespace DeviceBattery;

static class HpGt06RxProtocol
{
    public const int Vid = 0x258A, Pid = 0x02D7, FrameData = 14, RtData = 13, MaxRtPackets = 24;
    static byte Sum(IEnumerable<byte> b) { int s = 0; foreach (var x in b) s = (s + x) & 0xFF; return (byte)s; }
    static byte[] Report(IReadOnlyList<byte> body)
    {
        var r = new byte[64];
        r[0] = 9;
        for (int i = 0; i < body.Count; i++) r[i + 1] = body[i];
        return r;
    }

    /// <summary>
    /// Only 0x82 with parameter 1, 2, 0x0E or 0x0F, or 0xA1 with parameter 0, may be framed;
    /// anything else, or a malformed report, returns null.
    /// </summary>
    public static List<byte[]>? Frames(byte[] wired, ref int sync)
    {
        if (wired == null || wired.Length != 64 || wired[0] != 9 ||
            (wired[1] != 0x82 || wired[2] != 1 && wired[2] != 2 && wired[2] != FrameData && wired[2] != 0x0F) &&
            (wired[1] != 0xA1 || wired[2] != 0)) return null;
        return Pieces(wired, ref sync);
    }

    /// <summary>
    /// The framing itself, for any 64-byte wired report: callers check what may go out.
    /// </summary>
    public static List<byte[]> Pieces(byte[] wired, ref int sync)
    {
        // A 64-byte command gives 5 pieces, four of 14 bytes and one of 8; current is 1-based and
        // sync advances per piece, so from 6 the pieces carry 7, 0, 1, 2, 3.
        int total = (wired.Length + FrameData - 1) / FrameData; var direct = new List<byte[]>();
        for (int current = 0; current < total; current++)
        {
            var chunk = wired.Skip(current * FrameData).Take(FrameData).ToArray(); sync = (sync + 1) & 7;
            // The header's low 7 bits hold total, current and length; their top bits carry sync
            // bits 2, 1 and 0.
            var b = new List<byte> { 0x66, (byte)((total & 0x7F) | ((sync & 4) << 5)), (byte)(((current + 1) & 0x7F) | ((sync & 2) << 6)), (byte)((chunk.Length & 0x7F) | ((sync & 1) << 7)) };
            b.AddRange(chunk); b.Add(Sum(b));
            direct.Add(Report(b));
        }
        return direct;
    }
    public static int Key(int total, int current, int sync) => (sync << 16) | (total << 8) | current;
    public static int KeyOf(byte[] r) => Key(r[2] & 0x7F, r[3] & 0x7F,
        ((r[2] >> 7) << 2) | ((r[3] >> 7) << 1) | (r[4] >> 7));
    static byte[] Body(byte[] bytes, int n) =>
        n == 64 && bytes[0] == 9 ? bytes.Skip(1).Take(63).ToArray() : bytes.Take(n).ToArray();
    public sealed record RxFrame(int Total, int Current, int Sync, byte[] Data, bool IsAck);
    public static RxFrame? Parse(byte[] bytes, int n)
    {
        if (bytes == null || n > bytes.Length) return null;
        var v = Body(bytes, n);
        if (v.Length < 5 || v[0] != 0x66) return null;
        int len = v[3] & 0x7F, total = v[1] & 0x7F, current = v[2] & 0x7F;
        int sync = ((v[1] >> 7) << 2) | ((v[2] >> 7) << 1) | (v[3] >> 7);
        // The checksum covers marker, header and data; a zero length marks an ack, which skips the
        // total/current range checks.
        if (4 + len >= v.Length || len > FrameData || v[4 + len] != Sum(v.Take(4 + len))) return null;
        if (len == 0) return new(total, current, sync, Array.Empty<byte>(), true);
        if (total < 1 || current < 1 || current > total) return null;
        return new(total, current, sync, v.Skip(4).Take(len).ToArray(), false);
    }
    public static byte[]? Ack(byte[] bytes, int n)
    {
        var v = Body(bytes, n); if (v.Length < 4 || v[0] != 0x66) return null;
        // Echoes the received header with length zero but its sync bit kept, plus a fresh
        // checksum.
        var body = new List<byte> { v[0], v[1], v[2], (byte)(v[3] & 0x80) }; body.Add(Sum(body)); return Report(body);
    }

    public static List<byte[]>? Realtime(byte type, byte[]? data, int beadCount = 0)
    {
        if (data == null) return null;
        // Type 1 is accepted only if HpGt06Protocol.Pack and ValidGroups accept it; type 2 is one
        // RGB triple; type 3 is two bytes for each of at least 104 beads.
        if (type == 1)
        {
            try { HpGt06Protocol.Pack(8, 1, data); }
            catch (ArgumentException) { return null; }
            if (!HpGt06Protocol.ValidGroups(data, null)) return null;
        }
        else if (type == 2)
        {
            if (data.Length != 3) return null;
        }
        else if (type == 3)
        {
            if (beadCount < 104 || data.Length != beadCount * 2) return null;
        }
        else return null;
        // Empty data still gives one packet; more than 24 are refused, so type 3 holds at most 156
        // beads (24 × 13 = 312 bytes).
        int total = Math.Max(1, (data.Length + RtData - 1) / RtData);
        if (total > MaxRtPackets) return null; var direct = new List<byte[]>();
        for (int current = 0; current < total; current++)
        {
            var chunk = data.Skip(current * RtData).Take(RtData).ToArray();
            // Unlike framed pieces, current is 0-based, and the checksum makes all 20 header,
            // data, padding and checksum bytes sum to 255 modulo 256.
            var b = new List<byte> { 0x09, 0x08, (byte)total, (byte)current, (byte)((type << 4) | (chunk.Length & 0x0F)) };
            b.AddRange(chunk); while (b.Count < 19) b.Add(0);
            b.Add((byte)(255 - b.Sum(x => x) % 256));
            var pkt = new byte[64]; b.CopyTo(pkt, 0); direct.Add(pkt);
        }
        return direct;
    }

    public static byte[]? BeadColors(byte[]? rgb, byte[][]? beads)
    {
        if (rgb == null || rgb.Length < 321 || !HpGt06Protocol.BeadTableOK(beads)) return null;
        var pairs = new List<(byte Slot, int Color)>();
        // Skips LED 0. Each LED's RGB565 color goes to every bead slot it owns; slots are then
        // sorted by their low 3 bits, then by the rest, and emitted big-endian.
        for (int led = 1; led < 107; led++)
        {
            int color = HpGt06Protocol.Rgb565(rgb[led * 3], rgb[led * 3 + 1], rgb[led * 3 + 2]);
            foreach (byte slot in beads![led]) pairs.Add((slot, color));
        }
        var ordered = pairs.OrderBy(x => x.Slot & 7).ThenBy(x => x.Slot >> 3);
        return ordered.SelectMany(x => new[] { (byte)(x.Color >> 8), (byte)x.Color }).ToArray();
    }

    public static List<byte[]>? Encode(byte[]? f, bool fullBoard, byte[][]? beads)
        => Encode(f, fullBoard, beads, new HpGt06Protocol.Memory());

    /// <summary>
    /// A bead table wins; otherwise a full board with a uniform frame sends LED 1's color as type
    /// 2, and everything else goes as type 1 groups built with memory.
    /// </summary>
    public static List<byte[]>? Encode(byte[]? f, bool fullBoard, byte[][]? beads, HpGt06Protocol.Memory memory)
    {
        if (f == null || f.Length < 321) return null;
        if (beads != null)
        {
            var bead = BeadColors(f, beads);
            return bead == null ? null : Realtime(3, bead, beads.Sum(b => b.Length));
        }
        if (fullBoard && HpGt06Protocol.Uniform(f, null)) return Realtime(2, new[] { f[3], f[4], f[5] });
        return Realtime(1, HpGt06Protocol.FrameData(f, memory, null));
    }
}
