using HidSharp;

namespace DeviceBattery;

/// <summary>
/// X98 Pro over the 8K wireless receiver (20-byte reports, report id 9). A 64-byte GT06 packet
/// (report id included, HpGt06Protocol layout) travels as 5 pieces: 09 66 | total | index | length
/// (each with one sync bit on top) | up to 14 bytes | sum; a piece of length 0 is the ACK. 100 keys
/// (ids 1–100) take 08 01 group colours; with a complete bead table read by A1 (CAL id 0xE00 = LED
/// 105 first) the 101 beads take 08 04 RGB565 groups.
/// </summary>
internal static class X98RxProtocol
{
    public const int Len = 20, Piece = 14, CalId = 0xE00, CalLed = 105;
    public const ulong Uuid = 0x1400_0000_0003;
    public static readonly int[] KeyIds = [.. Enumerable.Range(1, 100)];

    static IEnumerable<byte[]> Split(byte[] packet, ref int sync)
    {
        int total = (packet.Length + Piece - 1) / Piece;
        var list = new List<byte[]>();
        for (int i = 0; i < total; i++)
        {
            sync = (sync + 1) & 7;
            var chunk = packet.Skip(i * Piece).Take(Piece).ToArray();
            var p = new byte[Len];
            p[0] = 9; p[1] = 0x66;
            p[2] = (byte)(total | ((sync & 4) << 5));
            p[3] = (byte)((i + 1) | ((sync & 2) << 6));
            p[4] = (byte)(chunk.Length | ((sync & 1) << 7));
            Array.Copy(chunk, 0, p, 5, chunk.Length);
            p[5 + chunk.Length] = (byte)(p.Skip(1).Take(4 + chunk.Length).Sum(x => x) & 0xFF);
            list.Add(p);
        }
        return list;
    }

    static List<byte[]> Frames(IEnumerable<byte[]> packets, ref int sync)
    {
        var frames = new List<byte[]>();
        foreach (var p in packets) frames.AddRange(Split(p, ref sync));
        return frames;
    }

    /// <summary>Read-only 82 query (param 1 = UUID).</summary>
    public static List<byte[]> Query(byte param, ref int sync) => Frames(HpGt06Protocol.Pack(0x82, param, Array.Empty<byte>()), ref sync);

    /// <summary>UUID of the reply to 82 01: exact X98 receiver, or (strict false) any 0x14 family UUID.</summary>
    public static bool Identity(byte[]? uuid, bool strict)
    {
        if (uuid is not { Length: 6 }) return false;
        ulong v = uuid.Aggregate(0UL, (u, b) => (u << 8) | b);
        return strict ? v == Uuid : v >> 40 == Uuid >> 40;
    }

    /// <summary>A1 00 for 1–10 distinct key ids, or the CAL id alone.</summary>
    public static List<byte[]> QueryBeads(int[] ids, ref int sync)
    {
        bool ok = ids.SequenceEqual([CalId]) || ids.Length is >= 1 and <= 10 && ids.All(KeyIds.Contains) && ids.Distinct().Count() == ids.Length;
        if (!ok) throw new ArgumentException("X98 A1 id list");
        return Frames(HpGt06Protocol.EncodeValidatedPacket(0xA1, 0, ids.SelectMany(i => new[] { (byte)(i >> 8), (byte)i }).ToArray()), ref sync);
    }

    /// <summary>
    /// Bead table by LED (0–105): CAL first, then the keys ten at a time. Null when any read is
    /// missing, a key or CAL has no bead, or a bead stands twice.
    /// </summary>
    public static byte[][]? ReadCompleteBeads(Func<int[], Dictionary<int, byte[]>?> read)
    {
        var table = Enumerable.Range(0, CalLed + 1).Select(_ => Array.Empty<byte>()).ToArray();
        var cal = read([CalId]);
        if (cal == null || !cal.TryGetValue(CalId, out var cb) || cb.Length == 0) return null;
        table[CalLed] = cb;
        for (int i = 0; i < KeyIds.Length; i += 10)
        {
            var ids = KeyIds.Skip(i).Take(10).ToArray();
            var map = read(ids);
            if (map == null) return null;
            foreach (var id in ids) { if (!map.TryGetValue(id, out var b) || b.Length == 0) return null; table[id] = b; }
        }
        var all = table.SelectMany(b => b).ToArray();
        return all.Distinct().Count() == all.Length ? table : null;
    }

    /// <summary>08 01: the 100 keys as [R][G][B][count][ids] groups.</summary>
    public static List<byte[]> Colors(byte[] rgb, HpGt06Protocol.Memory memory, ref int sync)
        => Frames(HpGt06Protocol.Pack(0x08, 1, HpGt06Protocol.FrameData(rgb, memory, KeyIds)), ref sync);

    /// <summary>08 04: the key groups turned into [RGB565 hi][lo][count][beads] records, CAL (LED 105) joined by colour.</summary>
    public static List<byte[]> BeadColors(byte[] rgb, byte[][] beads, HpGt06Protocol.Memory memory, ref int sync)
    {
        var groups = new List<(int Color, List<byte> Beads)>();
        var data = HpGt06Protocol.FrameData(rgb, memory, KeyIds);
        for (int i = 0; i + 4 <= data.Length;)
        {
            int c = HpGt06Protocol.Rgb565(data[i], data[i + 1], data[i + 2]), n = data[i + 3];
            var g = groups.FirstOrDefault(x => x.Color == c);
            if (g.Beads == null) groups.Add(g = (c, new List<byte>()));
            for (int k = 0; k < n; k++) g.Beads.AddRange(beads[data[i + 4 + k]]);
            i += 4 + n;
        }
        int cal = HpGt06Protocol.Rgb565(rgb[CalLed * 3], rgb[CalLed * 3 + 1], rgb[CalLed * 3 + 2]);
        var cg = groups.FirstOrDefault(x => x.Color == cal);
        if (cg.Beads == null) groups.Add(cg = (cal, new List<byte>()));
        cg.Beads.AddRange(beads[CalLed]);
        var body = groups.SelectMany(g => new[] { (byte)(g.Color >> 8), (byte)g.Color, (byte)g.Beads.Count }.Concat(g.Beads)).ToArray();
        if (body.Length > 0xFF) throw new ArgumentException("X98 08 04 payload budget");
        return Frames(HpGt06Protocol.EncodeValidatedPacket(0x08, 4, body), ref sync);
    }

    public static HpGt06RxProtocol.RxFrame? Parse(byte[] b, int n)
        => b != null && n >= 6 && n <= b.Length && b[0] == 9 ? HpGt06RxProtocol.Parse(b.Skip(1).Take(n - 1).ToArray(), n - 1) : null;

    /// <summary>ACK for a received data piece: its header with length 0 (sync bit kept).</summary>
    public static byte[]? Ack(byte[] b, int n)
        => Parse(b, n) is { IsAck: false } ? HpGt06RxProtocol.Ack(b.Skip(1).Take(n - 1).ToArray(), n - 1)?.Take(Len).ToArray() : null;

    /// <summary>Key of a written piece, as the ACK for it carries it.</summary>
    public static int Key(byte[] f) => HpGt06RxProtocol.KeyOf(f);

    /// <summary>Joins pieces 1..total of one packet in order; a piece out of order starts over.</summary>
    public sealed class ReplyAssembly
    {
        readonly List<byte> data = new();
        int total, next = 1;

        public byte[]? Add(HpGt06RxProtocol.RxFrame f)
        {
            if (f.IsAck) return null;
            if (f.Current == 1) { data.Clear(); total = f.Total; next = 1; }
            else if (f.Current == next - 1 && f.Total == total) return null;   // a repeat of the last piece
            if (f.Current != next || f.Total != total) { data.Clear(); next = 1; return null; }
            data.AddRange(f.Data); next++;
            if (f.Current < total) return null;
            var r = data.ToArray(); data.Clear(); next = 1;
            return r;
        }
    }
}

/// <summary>X98 Pro 2.4G receiver (372E:106C "8K Wireless Receiver").</summary>
internal static class X98Rx
{
    public const int Vid = 0x372E, Pid = 0x106C;
    public const string Tag = "eweadn-x98pro-24g";
    static string? last;

    /// <summary>Report id 9 of exactly len bytes both ways.</summary>
    public static bool DescriptorOK(HidDevice d, int len)
    {
        var rd = d.GetReportDescriptor();
        return rd.InputReports.Any(r => r.ReportID == 9 && r.Length == len) && rd.OutputReports.Any(r => r.ReportID == 9 && r.Length == len);
    }

    static IEnumerable<HidDevice> Candidates(int len) => DeviceList.Local.GetHidDevices(Vid, Pid)
        .Where(d => { try { return (d.GetProductName() ?? "").Replace(" ", "").Equals("8KWIRELESSRECEIVER", StringComparison.OrdinalIgnoreCase) && DescriptorOK(d, len); } catch { return false; } });

    /// <summary>The receiver's 20-byte interface; without refresh the last one found is kept while it is there.</summary>
    public static HidDevice? Find(bool refresh)
    {
        try
        {
            var all = Candidates(Len).ToArray();
            var d = (!refresh ? all.FirstOrDefault(x => x.DevicePath == last) : null) ?? all.FirstOrDefault();
            last = d?.DevicePath;
            return d;
        }
        catch { return null; }
    }

    const int Len = X98RxProtocol.Len;

    /// <summary>The cable takes priority over the receiver.</summary>
    public static bool WiredPresent() { try { return EweadnX98.Find() != null; } catch { return false; } }

    public static readonly Board NativeBoard = new()
    {
        Id = Tag, Title = "X98 Pro · 2.4G 测试", P = "lights." + Tag + ".", DeviceTag = $"VID_{Vid:X4}&PID_{Pid:X4}",
        Keys = EweadnX98.Keys, Leds = 106, MakeLink = () => new X98NativeLink(),
        Present = () => !WiredPresent() && Find(false) != null,
    };

    /// <summary>Receivers on older firmware: their protocol is not in the first commit (stubs/core, AbsentDevice).</summary>
    public static readonly Board LegacyBoard = AbsentDevice.Board(Tag + "-legacy", "X98 Pro · 2.4G(旧接收器固件)");
}
