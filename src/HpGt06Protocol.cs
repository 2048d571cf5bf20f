using System.Linq;
using System.Collections.Generic;
using static System.Math;
using static System.Buffer;
using static System.Array;

namespace DeviceBattery;

/// <summary>HP GT06: per-key color over HID report 9. Builds checksummed 64-byte command packets,
/// parses replies, checks device identity and groups key colors into payloads of at most 255 bytes.</summary>
internal static class HpGt06Protocol
{
    /// <summary>
    /// Report id written into byte 0 of every outgoing packet. A 63-byte reply omits it but still
    /// counts it in its checksum.
    /// </summary>
    public const byte Rid = 9;
    public const ulong Uuid = 0x1500_0000_0005;
    /// <summary>
    /// Slots 0-106: keys are 1-104 and 105/106 are the ExtraSlots. RGB buffers must cover at least
    /// slots 0-104, which is 315 bytes.
    /// </summary>
    public const int SlotCount = 107;
    /// <summary>
    /// Exact data length required in a 0x82 parameter 15 reply.
    /// </summary>
    public const int BeadChunk = 10;
    /// <summary>Colors whose channels are all at most this value count as black.</summary>
    public const int NearBlack = 4;
    public const int KmeansRounds = 3;
    public const int Relocations = 6;
    /// <summary>Extra distance a key may keep to its previously assigned group.</summary>
    public const int StickySlack = 48;
    /// <summary>
    /// An A1 id list outside 1-104 must equal these ids in exactly this order.
    /// </summary>
    public static readonly (int Section, int Id)[] ExtraSlots = { (105, 0xe00), (106, 0x900) };

    /// <summary>
    /// Splits data into 56-byte sections, one 64-byte packet each:
    /// [Rid][cmd][param][0][sections][index][count][data...][checksum]. Empty data still yields one
    /// packet with count 0. 255 bytes give 5 packets, and the last carries 31.
    /// </summary>
    public static List<byte[]> Pack(byte cmd, byte param, IReadOnlyList<byte> data)
    {
        // Only these command/parameter pairs may be sent. Anything else throws before a packet is
        // built.
        if (!((cmd == 0x82 && (param == 1 || param == 2 || param == 14 || param == 15))
            || (cmd == 0x08 && (param == 1 || param == 2 || param == 4))
            || (cmd == 0xa1 && param == 0)))
            throw new System.ArgumentException("GT06 command not allowed");
        if (cmd == 0x08 && param == 2 && data.Count != 3) throw new System.ArgumentException("GT06 full color is exactly RGB3");
        if (data.Count > 0xff) throw new System.ArgumentException("GT06 dynamic payload exceeds official 255B budget");
        if (cmd == 0xa1)
        {
            // A1 carries 1-10 big-endian 16-bit ids at two bytes each, with no id repeated.
            if (data.Count < 2 || data.Count > 20 || data.Count % 2 != 0) throw new System.ArgumentException("GT06 A1 id list");
            var ids = new List<int>(); for (int i = 0; i < data.Count; i += 2) ids.Add(data[i] << 8 | data[i + 1]);
            bool ranged = ids.All(id => id >= 1 && id <= 104);
            bool extra = ids.SequenceEqual(ExtraSlots.Select(e => e.Id));
            if (!(ranged || extra) || ids.Distinct().Count() != ids.Count) throw new System.ArgumentException("GT06 A1 id");
        }
        if (cmd == 0x08 && param == 4)
        {
            // 08 04: bead records [idH][idL][count][beads...], every bead once.
            var seen = new HashSet<byte>(); int i = 0;
            if (data.Count == 0) throw new System.ArgumentException("GT06 08 04 empty");
            while (i < data.Count)
            {
                if (i + 3 > data.Count) throw new System.ArgumentException("GT06 08 04 header");
                int count = data[i + 2]; i += 3;
                if (count <= 0 || i + count > data.Count) throw new System.ArgumentException("GT06 08 04 group");
                for (int k = 0; k < count; k++) if (!seen.Add(data[i + k])) throw new System.ArgumentException("GT06 08 04 duplicate bead");
                i += count;
            }
            // Counts distinct beads only, so at least 104 different beads must appear across the
            // records.
            if (seen.Count < 104) throw new System.ArgumentException("GT06 08 04 must carry the whole bead table");
        }
        return EncodeValidatedPacket(cmd, param, data);
    }

    /// <summary>
    /// Splits data into 56-byte sections, one checksummed 64-byte packet each, for any command:
    /// [Rid][cmd][param][0][sections][index][count][data...][checksum]. Pack adds the GT06 whitelist
    /// on top; this keeps only the 255-byte budget.
    /// </summary>
    public static List<byte[]> EncodeValidatedPacket(byte cmd, byte param, IReadOnlyList<byte> data)
    {
        if (data.Count > 0xff) throw new System.ArgumentException("GT06 dynamic payload exceeds official 255B budget");
        // Ceiling of length/56 with at least one section: 57 bytes give sections of 56 and 1.
        int sections = System.Math.Max(1, (data.Count + 55) / 56);
        var packets = new List<byte[]>();
        for (int s = 0; s < sections; s++)
        {
            int offset = s * 56, count = System.Math.Min(56, data.Count - offset);
            // Byte 3 stays 0; ReadReply expects 0 in that position.
            var p = new byte[64]; p[0] = Rid; p[1] = cmd; p[2] = param; p[4] = (byte)sections;
            p[5] = (byte)s; p[6] = (byte)count;
            for (int i = 0; i < count; i++) p[7 + i] = data[offset + i];
            // Makes all 64 bytes sum to 0xff modulo 256, the rule ReadReply checks.
            p[63] = (byte)(0xff - (p.Take(63).Sum(b => b) & 0xff));
            packets.Add(p);
        }
        return packets;
    }

    /// <summary>Accepts 64-byte replies (with report id 9) and 63-byte replies (without it),
    /// validates checksum and header and returns the data slice, otherwise null.</summary>
    public static byte[] ReadReply(byte[] packet, int length, byte cmd, byte param)
    {
        // Any length other than 63 or 64 is rejected.
        int offset = length == 64 ? 1 : (length == 63 ? 0 : -1);
        if (offset < 0 || packet == null || packet.Length < length || (offset == 1 && packet[0] != Rid)) return null;
        // Checksum is the sum of this HID report, counting the report id for 63-byte replies.
        int sum = offset == 1 ? 0 : 9;
        for (int i = 0; i < length; i++) sum += packet[i];
        if ((sum & 0xff) != 0xff) return null;
        // Fixed header: command, parameter, reply marker, section count 1, section 0.
        if (packet[offset] != cmd || packet[offset + 1] != param || packet[offset + 2] != 0 || packet[offset + 3] != 1 || packet[offset + 4] != 0 || packet[offset + 5] > 56) return null;
        // The length byte was capped at 56 above, so the slice stays inside a 63- or 64-byte
        // report.
        return packet.Skip(offset + 6).Take(packet[offset + 5]).ToArray();
    }
    /// <summary>Reads a 0x82 reply and checks the data length expected for the parameter.</summary>
    public static byte[] Reply(byte[] packet, int length, byte param)
    {
        var data = ReadReply(packet, length, 0x82, param);
        if (data == null) return null;
        // Other parameters pass with any data length.
        if ((param == 1 && data.Length != 6) || (param == 2 && data.Length != 2) || (param == 15 && data.Length != BeadChunk)) return null;
        return data;
    }

    /// <summary>Checks grouped color data [R][G][B][count][ids...]: every id 1-104 (or every given id) exactly once.</summary>
    public static bool ValidGroups(byte[] data, int[] ids = null)
    {
        // 255 bytes is the same payload limit Pack enforces.
        if (data == null || data.Length == 0 || data.Length > 255) return false;
        var seen = new HashSet<byte>(); int i = 0;
        if (ids != null && (ids.Length == 0 || ids.Any(x => x < 1 || x > 104))) return false;
        var wanted = ids == null ? null : new HashSet<int>(ids);
        while (i < data.Length)
        {
            if (i + 4 > data.Length) return false;
            int count = data[i + 3]; i += 4;
            if (count <= 0 || i + count > data.Length) return false;
            for (int k = 0; k < count; k++)
            {
                byte id = data[i + k];
                // Rejects ids outside 1-104, outside the wanted set, or already seen in an earlier
                // record.
                if (id < 1 || id > 104 || (wanted != null && !wanted.Contains(id)) || !seen.Add(id)) return false;
            }
            i += count;
        }
        // Every wanted id (by default all 104) must be covered. A missing id fails even when the
        // records are well formed.
        return seen.Count == (wanted?.Count ?? 104);
    }

    /// <summary>Parses bead records [idH][idL][count][beads...]; returns null unless each requested id occurs exactly once.</summary>
    public static Dictionary<int, byte[]> BeadRecords(byte[] body, System.Collections.Generic.IReadOnlyCollection<int> ids)
    {
        if (body == null || body.Length < 4) return null; var map = new Dictionary<int, byte[]>(); int i = 0;
        while (i < body.Length)
        {
            if (i + 3 > body.Length) return null; int id = body[i] << 8 | body[i + 1], count = body[i + 2]; i += 3;
            // A repeated id or a count running past the end rejects the whole body. A count of 0
            // is accepted.
            if (i + count > body.Length || map.ContainsKey(id)) return null; map[id] = body.Skip(i).Take(count).ToArray(); i += count;
        }
        // Ids outside the requested set also fail, because the map must match that set exactly.
        return map.Count == ids.Count && ids.All(map.ContainsKey) ? map : null;
    }

    /// <summary>
    /// Table shape rules: 107 slots, slot 0 empty, slot 70 exactly three beads, and every key 1-104
    /// at least one bead. Extra slots may hold at most four beads. At most 150 beads in total, and
    /// no bead may appear twice.
    /// </summary>
    public static bool BeadTableOK(byte[][] beads)
    {
        if (beads == null || beads.Length != SlotCount || beads[0] == null || beads[0].Length != 0 || beads[70]?.Length != 3) return false;
        for (int i = 1; i <= 104; i++) if (beads[i] == null || beads[i].Length == 0) return false;
        foreach (var e in ExtraSlots) if (beads[e.Section] == null || beads[e.Section].Length > 4) return false;
        var all = beads.SelectMany(b => b).ToArray(); return all.Length <= 150 && all.Distinct().Count() == all.Length;
    }

    /// <summary>RGB565 packing and its expansion back to 8 bits per channel.</summary>
    public static int Rgb565(int r, int g, int b) => (r >> 3 << 11) | (g >> 2 << 5) | (b >> 3);
    /// <summary>
    /// Repeats the top bits into the freed low bits so full scale stays full: 5-bit 31 gives 248|7
    /// = 255, and 6-bit 63 gives 252|3 = 255. The is-patterns only bind names.
    /// </summary>
    public static (int R, int G, int B) Expand565(int v) => (((v >> 11) & 31) is int a ? a << 3 | a >> 2 : 0, ((v >> 5) & 63) is int b ? b << 2 | b >> 4 : 0, (v & 31) is int c ? c << 3 | c >> 2 : 0);

    public static bool Identity(byte[] uuid, byte[] fw, byte[] cap)
        => Identity(uuid, fw, cap, new[] { Uuid }, 0x1027);

    /// <summary>Identity check: 6-byte UUID in the known list, little-endian firmware matching when given,
    /// and bit 0 of the last capability byte set.</summary>
    public static bool Identity(byte[] uuid, byte[] fw, byte[] cap, System.Collections.Generic.IReadOnlyCollection<ulong> uuids, int? firmware)
    {
        if (uuid?.Length != 6 || fw?.Length != 2 || cap?.Length != 10) return false;
        // UUID bytes are read big-endian, so the last byte is least significant.
        ulong value = 0; foreach (byte b in uuid) value = value << 8 | b;
        // Firmware is little-endian: bytes 27 10 give 0x1027.
        if (uuids.Contains(value) && (firmware == null || (fw[0] | fw[1] << 8) == firmware) && (cap[9] & 1) != 0)
            return true;
        return false;
    }
    /// <summary>True when all active key slots (default 1-104) carry the same RGB triplet.</summary>
    public static bool Uniform(byte[] rgb, int[] ids = null)
    {
        // 315 bytes covers slots 0-104 at 3 bytes each.
        if (rgb == null || rgb.Length < 315) return false;
        var active = ids ?? Enumerable.Range(1, 104).ToArray();
        if (active.Length == 0) return false;
        foreach (int id in active)
        {
            if (id < 1 || id > 104) return false;
            for (int k = 0; k < 3; k++) if (rgb[id * 3 + k] != rgb[active[0] * 3 + k]) return false;
        }
        return true;
    }

    private sealed class ColorGroup
    {
        public int Key, R, G, B;
        public List<byte> Ids = new();
    }

    public sealed class Memory
    {
        public List<int[]> Centers = new();
        public Dictionary<byte, int> Assign = new();
    }

    /// <summary>
    /// Squared RGB distance. The maximum, 3·255², fits an int.
    /// </summary>
    private static int Dist(ColorGroup c, int[] m) { int dr = c.R - m[0], dg = c.G - m[1], db = c.B - m[2]; return dr * dr + dg * dg + db * db; }
    /// <summary>
    /// Rounded mean with halves rounding up: a sum of 5 over 2 gives (10+2)/4 = 3.
    /// </summary>
    private static int[] Mean(int[] sum, int n) => new[] { (2 * sum[0] + n) / (2 * n), (2 * sum[1] + n) / (2 * n), (2 * sum[2] + n) / (2 * n) };

    /// <summary>Groups key colors: near-black keys form one black group; when all unique colors fit into the
    /// limit each color keeps its own group, otherwise the colors are clustered by weighted k-means,
    /// starting from the remembered centers.</summary>
    private static List<ColorGroup> Groups(IEnumerable<(byte Id, int R, int G, int B)> entries, int limit, Memory memory)
    {
        var raw = new Dictionary<int, ColorGroup>();
        foreach (var (id, rr, rg, rb) in entries)
        {
            // Keys with every channel at or below NearBlack snap to pure black, so they share one
            // group.
            bool dark = System.Math.Max(rr, System.Math.Max(rg, rb)) <= NearBlack;
            int R = dark ? 0 : rr, G = dark ? 0 : rg, B = dark ? 0 : rb, key = R << 16 | G << 8 | B;
            if (!raw.TryGetValue(key, out var c)) raw[key] = c = new ColorGroup { Key = key, R = R, G = G, B = B };
            c.Ids.Add(id);
        }
        // Sorting by packed key puts black (key 0) first when present and makes the output
        // independent of input order.
        var all = raw.Values.OrderBy(c => c.Key).ToList(); foreach (var c in all) c.Ids.Sort();
        var black = all[0].Key == 0 ? all[0] : null;
        var colors = black == null ? all : all.Skip(1).ToList();
        // The count includes black. When everything fits, groups are the exact colors and memory
        // indexes the non-black colors.
        if (all.Count <= limit)
        {
            memory.Centers = colors.Select(c => new[] { c.R, c.G, c.B }).ToList();
            memory.Assign = new Dictionary<byte, int>();
            for (int i = 0; i < colors.Count; i++) foreach (byte id in colors[i].Ids) memory.Assign[id] = i;
            return all;
        }
        // Reserves one group for black when present.
        int k = black == null ? limit : limit - 1;
        var centers = memory.Centers.Take(k).Select(m => (int[])m.Clone()).ToList();
        (int Slot, int Error) Nearest(ColorGroup c) { int n = 0, d = int.MaxValue; for (int i = 0; i < centers.Count; i++) { int v = Dist(c, centers[i]); if (v < d) { d = v; n = i; } } return (n, d); }
        // Picks the color farthest from its nearest center; ties go to more ids, then the lower
        // key. With no centers every distance is 0, so the most used color seeds first.
        int Farthest()
        { int best = -1, bd = -1; for (int i = 0; i < colors.Count; i++) { var c = colors[i]; int d = centers.Count == 0 ? 0 : Nearest(c).Error; if (d > bd || (d == bd && (c.Ids.Count > colors[best].Ids.Count || (c.Ids.Count == colors[best].Ids.Count && c.Key < colors[best].Key)))) { best = i; bd = d; } } return best; }
        int[] Rgb(ColorGroup c) => new[] { c.R, c.G, c.B };

        // One weighted k-means round; centers left without colors move to the farthest color.
        void KmeansRound()
        {
            var sum = new int[k][];
            for (int i = 0; i < k; i++) sum[i] = new int[3];
            var count = new int[k];
            foreach (var c in colors)
            {
                int n = Nearest(c).Slot, w = c.Ids.Count;
                count[n] += w; sum[n][0] += c.R * w; sum[n][1] += c.G * w; sum[n][2] += c.B * w;
            }
            for (int i = 0; i < k; i++) if (count[i] > 0) centers[i] = Mean(sum[i], count[i]);
            // Runs after the means are updated, so "farthest" is measured against the new centers.
            for (int i = 0; i < k; i++) if (count[i] == 0) centers[i] = Rgb(colors[Farthest()]);
        }
        while (centers.Count < k) centers.Add(Rgb(colors[Farthest()]));
        // Relocation: the center whose removal costs least moves to the color with the largest weighted
        // error, as long as that error exceeds the cost; each move is followed by one k-means round.
        for (int pass = 0; pass < Relocations; pass++)
        {
            int candidate = -1; int bestRemoval = -1;
            var tempOwner = new int[k];
            var tempError = new int[k];
            for (int i = 0; i < colors.Count; i++)
            {
                var c = colors[i];
                int first = int.MaxValue, second = int.MaxValue, owner = 0;
                for (int j = 0; j < k; j++) { int d = Dist(c, centers[j]); if (d < first) { second = first; first = d; owner = j; } else if (d < second) second = d; }
                // tempError − tempOwner is the cost of removing a center: its colors' weighted
                // error to the second-nearest center minus their error now.
                int w = c.Ids.Count; tempOwner[owner] += first * w; tempError[owner] += second * w;
                if (first * w > bestRemoval) { bestRemoval = first * w; candidate = i; }
            }
            int weakest = 0, gain = int.MaxValue;
            for (int i = 0; i < k; i++) { int g = tempError[i] - tempOwner[i]; if (g < gain) { gain = g; weakest = i; } }
            // Stops once moving a center would not lower the total error.
            if (candidate < 0 || bestRemoval <= gain) break;
            centers[weakest] = Rgb(colors[candidate]); KmeansRound();
        }
        for (int i = 0; i < KmeansRounds; i++) KmeansRound();
        var groups = new List<byte>[k]; var sums = new int[k][]; var counts = new int[k];
        for (int i = 0; i < k; i++) { groups[i] = new List<byte>(); sums[i] = new int[3]; }
        var assign = new Dictionary<byte, int>();
        foreach (var c in colors)
        {
            var (n, error) = Nearest(c);
            foreach (byte id in c.Ids)
            {
                int index = n;
                // Sticky groups: an id keeps its previous group while that center is not much farther
                // than the nearest one, otherwise it moves to the nearest one.
                if (memory.Assign.TryGetValue(id, out int remembered) && remembered < k && Dist(c, centers[remembered]) <= error + error / 2 + StickySlack) index = remembered;
                groups[index].Add(id); counts[index]++; assign[id] = index;
                // The final color is an unweighted mean over member ids, so sticky ids pull it
                // toward their own color.
                sums[index][0] += c.R; sums[index][1] += c.G; sums[index][2] += c.B;
            }
        }
        var frame = new List<ColorGroup>();
        if (black != null) frame.Add(new ColorGroup { R = 0, G = 0, B = 0, Ids = black.Ids });
        // Empty groups are dropped, so the frame can hold fewer than k groups plus black.
        for (int i = 0; i < k; i++) if (counts[i] > 0)
        {
            centers[i] = Mean(sums[i], counts[i]); groups[i].Sort();
            frame.Add(new ColorGroup { R = centers[i][0], G = centers[i][1], B = centers[i][2], Ids = groups[i] });
        }
        // Indexes exclude the black group, matching the exact-color branch.
        memory.Centers = centers; memory.Assign = assign;
        return frame;
    }

    /// <summary>Slot RGB for ids 1-104 (or the given ids) grouped into [R][G][B][count][ids...] records
    /// that fit the 255-byte payload; maxGroups optionally caps the group count (at least 2).</summary>
    public static byte[] FrameData(byte[] rgb) => FrameData(rgb, new Memory(), null);
    public static byte[] FrameData(byte[] rgb, Memory memory, int[] ids = null, int? maxGroups = null)
    {
        if (rgb == null || rgb.Length < 315) throw new System.ArgumentException("GT06 frame needs slots 0..104");
        var active = ids ?? Enumerable.Range(1, 104).ToArray();
        if (active.Length == 0 || active.Any(x => x < 1 || x > 104) || active.Distinct().Count() != active.Length) throw new System.ArgumentException("GT06 key id list");
        // Each group costs a 4-byte header and each id one byte, so 4g + n ≤ 255. For example, 104
        // keys allow 37 groups (252 bytes).
        int cap = System.Math.Min(active.Length, (255 - active.Length) / 4);
        // A caller cap below 2 is raised to 2.
        if (maxGroups is int max) cap = System.Math.Min(cap, System.Math.Max(2, max));
        var frame = Groups(active.Select(id => (id: (byte)id, R: (int)rgb[id * 3],
            G: (int)rgb[id * 3 + 1], B: (int)rgb[id * 3 + 2])), cap, memory);
        var data = new List<byte>();
        foreach (var group in frame)
        {
            data.Add((byte)group.R); data.Add((byte)group.G); data.Add((byte)group.B);
            data.Add((byte)group.Ids.Count); data.AddRange(group.Ids);
        }
        if (data.Count > 0xff) throw new System.ArgumentException("GT06 SDK payload budget");
        return data.ToArray();
    }
    /// <summary>Bead frame for 08 04: slot colors (1-106) reduced to RGB565, grouped per bead and written as
    /// [cH][cL][count][beads...] records within 255 bytes.</summary>
    public static byte[] BeadFrameData(byte[] rgb, byte[][] beads) => BeadFrameData(rgb, beads, new Memory());
    public static byte[] BeadFrameData(byte[] rgb, byte[][] beads, Memory memory)
    {
        // Slots beyond the buffer read as 0, so slots 105 and 106 are black when rgb holds only
        // 315 bytes.
        byte At(int i) => i < rgb.Length ? rgb[i] : (byte)0;
        if (rgb == null || rgb.Length < 315 || !BeadTableOK(beads)) throw new System.ArgumentException("GT06 bead frame");
        // Bead LEDs carry their keycap slot's color.
        var entries = new List<(byte id, int R, int G, int B)>();
        for (int s = 1; s < SlotCount; s++)
        {
            // Quantizing to RGB565 first merges keys that differ only below 565 precision.
            var (r, g, b) = Expand565(Rgb565(At(s * 3), At(s * 3 + 1), At(s * 3 + 2)));
            foreach (byte id in beads[s]) entries.Add((id, r, g, b));
        }
        int beadCount = entries.Count;
        // Headers are 3 bytes here. For example, 150 beads give min(150, 35) = 35 groups, and 105
        // + 150 = 255 bytes.
        int cap = System.Math.Min(beadCount, (255 - beadCount) / 3); // headers + bead ids fit 255
        var frame = Groups(entries, cap, memory);
        var data = new List<byte>();
        foreach (var group in frame)
        {
            int c = Rgb565(group.R, group.G, group.B);
            // The color goes high byte first.
            data.Add((byte)(c >> 8)); data.Add((byte)c);
            data.Add((byte)group.Ids.Count); data.AddRange(group.Ids);
        }
        if (data.Count > 0xff) throw new System.ArgumentException("GT06 08 04 payload budget");
        return data.ToArray();
    }
}
