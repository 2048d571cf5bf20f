using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DeviceBattery;

internal static class HiveLampLayout
{
    private static void Need(bool b, string why)
    {
        if (!b) throw new InvalidDataException("Hive lamp layout: " + why);
    }

    private static ushort U16(byte[] a, int i) => (ushort)(a[i] | a[i + 1] << 8);
    private static uint U32(byte[] a, int i) => (uint)(a[i] | (a[i + 1] << 8) | (a[i + 2] << 16) | (a[i + 3] << 24));

    /// <summary>
    /// CRC-16/CCITT-FALSE, MSB first with no final XOR; an empty array yields 0xFFFF.
    /// </summary>
    public static ushort Crc(byte[] a)
    {
        int crc = 0xFFFF;
        foreach (byte b in a)
        {
            crc ^= b << 8;
            for (int bit = 0; bit < 8; bit++)
                crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
        }
        return (ushort)crc;
    }

    public static byte[] Payload(byte[] r, byte command, int length)
    {
        // Reply layout: 0x0F, the command with its top bit cleared, the payload length, three zero
        // bytes, a little-endian CRC, then the payload from offset 8. Bytes past the payload are
        // ignored.
        Need(r is { Length: >= 8 } && r[0] == 0x0F && r[1] == (command & 0x7F) && r[2] == length && r[3] == 0 && r[4] == 0 && r[5] == 0 && r.Length >= 8 + length, "reply header/length");
        byte[] p = r[8..(8 + length)];
        Need(U16(r, 6) == Crc(p), "reply CRC");
        return p;
    }

    public static Plan Read(Func<byte, byte[], byte[]> query, int[] knownKeys)
    {
        int count = U16(Payload(query(0x81, Array.Empty<byte>()), 0x81, 28), 0);
        Need(count >= 86 && count <= 512, "LED count");
        var lamps = new Lamp[count];
        for (int i = 0; i < count; i++)
        {
            byte[] p = Payload(query(0x82, new byte[] { (byte)i, (byte)(i >> 8) }), 0x82, 27);
            Need(U16(p, 0) == i, "ID mismatch/duplicate");
            // Casting to int makes each coordinate signed, and the long cast keeps Math.Abs from
            // overflowing on int.MinValue.
            int x = (int)U32(p, 2), y = (int)U32(p, 6), z = (int)U32(p, 10);
            Need(Math.Abs((long)x) <= 10_000_000 && Math.Abs((long)y) <= 10_000_000 && Math.Abs((long)z) <= 10_000_000, "coordinate range");
            lamps[i] = new Lamp(i, x, y, z, U32(p, 14), U32(p, 18), p[22], p[23], p[24], p[25], p[26]);
        }
        return Build(lamps, knownKeys);
    }

    public static Plan Build(Lamp[] lamps, int[] knownKeys)
    {
        // IDs must be exactly 0..Length-1, so they can also be used as array indices.
        Need(lamps is { Length: >= 86 and <= 512 } && lamps.Select(x => x.Id).Distinct().Count() == lamps.Length && lamps.Select(x => x.Id).OrderBy(x => x).SequenceEqual(Enumerable.Range(0, lamps.Length)), "complete unique table");
        Need(knownKeys is { Length: >= 2 } && knownKeys.Distinct().Count() == knownKeys.Length && knownKeys.All(i => i >= 0 && i < lamps.Length), "known key IDs");
        var byId = lamps.ToDictionary(x => x.Id);
        var keys = knownKeys.Select(i => byId[i]).ToArray();
        Need(keys.All(x => (x.Purpose & 1) != 0), "key purpose");
        var keySet = knownKeys.ToHashSet();
        var similar = lamps.Where(x => !keySet.Contains(x.Id) && x.Purpose == 2).ToArray();

        var writable = knownKeys.Concat(similar.Select(x => x.Id)).OrderBy(x => x).ToArray();
        var writableSet = writable.ToHashSet();
        var ignored = lamps.Where(x => !writableSet.Contains(x.Id)).Select(x => x.Id).OrderBy(x => x).ToArray();
        var chunks = new List<Chunk>();
        for (int i = 0; i < writable.Length;)
        {
            int start = writable[i], n = 1;
            // A run holds consecutive IDs only and is capped at 17; writable 0..39 gives runs
            // (0,17), (17,17), (34,6), and any gap in the IDs starts a new run.
            for (; i + n < writable.Length && n < 17 && writable[i + n] == start + n; n++) { }
            chunks.Add(new Chunk(start, n));
            i += n;
        }

        var blends = similar.Select(l =>
        {
            // Distance uses X and Y only, and equal distances go to the lower key ID. Take(2)
            // always finds two keys because at least two are required.
            var key = keys.Select(k => (k.Id, d: Math.Sqrt(Math.Pow((double)k.X - l.X, 2) + Math.Pow((double)k.Y - l.Y, 2)))).OrderBy(x => x.d).ThenBy(x => x.Id).Take(2).ToArray();
            // Inverse-distance split of the two nearest keys, summing to 1: distances 1 and 3 give
            // weights 0.75 and 0.25. A key closer than 1 unit takes the whole weight, so two zero
            // distances never divide by zero.
            return new Blend(l.Id, key[0].d < 1 ? new[] { new Weight(key[0].Id, 1) } : new[] { new Weight(key[0].Id, key[1].d / (key[0].d + key[1].d)), new Weight(key[1].Id, key[0].d / (key[0].d + key[1].d)) });
        }).ToArray();
        Plan MakePlan(Zone[] zones, bool separated) => new(lamps.Length, lamps, blends, zones, separated)
        { WritableIds = writable, IgnoredIds = ignored, Chunks = chunks.ToArray() };
        if (similar.Length == 0) return MakePlan(Array.Empty<Zone>(), false);

        double minX = keys.Min(k => k.X), maxX = keys.Max(k => k.X), minY = keys.Min(k => k.Y), maxY = keys.Max(k => k.Y), rangeX = maxX - minX, rangeY = maxY - minY;
        // The rear candidate is the 100-unit Y band holding the most extra lights, with ties going
        // to the lowest band; Y=150 rounds to band 2 and Y=-150 to band -2.
        var rear = similar.GroupBy(l => (int)Math.Round(l.Y / 100.0, MidpointRounding.AwayFromZero)).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).First().ToArray();
        var rearSet = rear.Select(l => l.Id).ToHashSet();
        var side = similar.Where(l => !rearSet.Contains(l.Id)).ToArray();
        static Segment[] Segments(Lamp[] group, bool alongY) => group.GroupBy(l => (int)Math.Round(l.Z / 100.0, MidpointRounding.AwayFromZero)).OrderBy(g => g.Key).Select(g =>
        {
            var m = alongY ? g.OrderBy(l => l.Y).ThenBy(l => l.Id) : g.OrderBy(l => l.X).ThenBy(l => l.Y).ThenBy(l => l.Id);
            var line = m.ToArray();
            double lo = alongY ? line.Min(l => l.Y) : line.Min(l => l.X), hi = alongY ? line.Max(l => l.Y) : line.Max(l => l.X);
            // Positions run from 0 to 1 along the line; a line with no spread puts every light at
            // 0.5.
            return new Segment(line.Select(l => l.Id).ToArray(), line.Select(l => hi > lo ? ((alongY ? l.Y : l.X) - lo) / (hi - lo) : 0.5).ToArray());
        }).ToArray();
        Zone ZoneOf(string id, Lamp[] y, Segment[] segs) => new(id, y.Select(l => l.Id).OrderBy(ai => ai).ToArray(), segs);
        bool rearCell = rangeX > 10_000 && rangeY > 10_000 && rear.Length >= 8 && rear.Length >= similar.Length * 0.6 && rear.Max(l => l.X) - rear.Min(l => l.X) >= rangeX * 0.7 && (rear.Average(l => l.Y) < minY - 1000 || rear.Average(l => l.Y) > maxY + 1000);
        bool rightSide = side.Length >= 4 && side.All(l => l.X < minX - 1000 || l.X > maxX + 1000);
        foreach (bool left in new[] { true, false })
        {
            // This reads (l.X < minX) == left, so the second pass takes every side light not left
            // of the keys.
            var group = side.Where(l => l.X < minX == left).ToArray();
            // Each side needs at least two lights, at most 2000 of X spread and at least half the
            // keys' Y range.
            rightSide = rightSide && group.Length >= 2 && group.Max(l => l.X) - group.Min(l => l.X) <= 2000 && group.Max(l => l.Y) - group.Min(l => l.Y) >= rangeY * .5;
        }
        Zone[] zones = rearCell && rightSide
            ? new[] { ZoneOf("rear", rear, Segments(rear, false)), ZoneOf("side", side, Segments(side.Where(l => l.X < minX).ToArray(), true).Concat(Segments(side.Where(l => l.X > maxX).ToArray(), true)).ToArray()) }
            : new[] { ZoneOf("ambient", similar, Segments(similar, false)) };
        return MakePlan(zones, rearCell && rightSide);
    }

    public static bool IsMade84U2RearPanel(Plan plan, int[] keys)
    {
        // Any mismatch in the count, key list, blend count or ignored range returns false before
        // any geometry is checked.
        if (!(plan.Count == 368 && keys.SequenceEqual(Enumerable.Range(0, 86)) && plan.Blends.Length == 252 &&
            plan.IgnoredIds.SequenceEqual(Enumerable.Range(338, 30)) && plan.IgnoredIds.All(i => plan.Lamps[i].Purpose == 0x10000)))
            return false;
        var panel = plan.Blends.Select(b => plan.Lamps[b.Id]).ToArray();
        var keyLamps = keys.Select(i => plan.Lamps[i]).ToArray();
        int width = keyLamps.Max(l => l.X) - keyLamps.Min(l => l.X);
        return width > 10_000 && panel.Max(l => l.Y) - panel.Min(l => l.Y) <= 1000 &&
            panel.Max(l => l.Y) <= keyLamps.Min(l => l.Y) - 1000 &&
            panel.Max(l => l.X) - panel.Min(l => l.X) >= 0.7 * width;
    }

    public static byte[] Apply(Plan plan, byte[] rgb)
    {
        // This checks only the key bytes the blends read.
        Need(rgb is not null && plan.Blends.All(b => b.Sources.All(s => rgb.Length > s.Key * 3 + 2)), "short key frame");
        // Key bytes are copied first and only blended lights are overwritten, so ignored lights
        // keep their input bytes or stay zero.
        var r = new byte[Math.Max(rgb.Length, plan.Count * 3)];
        Array.Copy(rgb, r, rgb.Length);
        foreach (var b in plan.Blends)
            for (int c = 0; c < 3; c++)
                r[b.Id * 3 + c] = (byte)Math.Clamp((int)Math.Round(b.Sources.Sum(s => rgb[s.Key * 3 + c] * s.Value), MidpointRounding.AwayFromZero), 0, 255);
        return r;
    }

    public sealed record Lamp(int Id, int X, int Y, int Z, uint UpdateLatency, uint Purpose, byte R, byte G, byte B, byte Flags, byte Usage);
    public sealed record Weight(int Key, double Value);
    public sealed record Blend(int Id, Weight[] Sources);
    public sealed record Segment(int[] Ids, double[] Positions);
    public sealed record Zone(string Id, int[] Ids, Segment[] Segments);
    public sealed record Chunk(int Start, int Count);
    public sealed record Plan(int Count, Lamp[] Lamps, Blend[] Blends, Zone[] Zones, bool Separated)
    {
        public int[] WritableIds { get; init; } = Array.Empty<int>();
        public int[] IgnoredIds { get; init; } = Array.Empty<int>();
        public Chunk[] Chunks { get; init; } = Array.Empty<Chunk>();
    }
}
