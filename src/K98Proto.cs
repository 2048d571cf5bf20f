namespace DeviceBattery;

public static class K98Proto
{
    public enum Rt { Cap, Rhythm, CapEmpty, No }
    public const ulong Aurora65Uuid = 18691697672208;
    public const int IpiMaxPackets = 4;
    static readonly Dictionary<byte, byte[]> OkCmds = new()
    {
        [0x82] = [0x01, 0x02, 0x0F, 0x09],
        [0x84] = [0x01],
        [0x08] = [0x01, 0x02],
    };

    /// <summary>
    /// Only these cmd/param pairs are allowed. Packets returns an empty list for any other pair.
    /// </summary>
    public static bool Ok(byte cmd, byte param) => OkCmds.TryGetValue(cmd, out var ps) && Array.IndexOf(ps, param) >= 0;

    // IPI 报文序列。
    public static List<byte[]> Packets(byte rid, byte cmd, byte param, IReadOnlyList<byte> data)
    {
        var pkts = new List<byte[]>();
        if (!Ok(cmd, param)) return pkts;
        // Ceiling of Count/56, with at least one fragment, so empty data still gives one packet.
        // 120 bytes gives fragments of 56, 56 and 8.
        int total = Math.Max((data.Count + 55) / 56, 1);
        for (int frag = 0; frag < total; frag++)
        {
            int o = Math.Min(frag * 56, data.Count), n = Math.Min(56, data.Count - o);
            var p = new byte[64];
            p[0] = rid; p[1] = cmd; p[2] = param;
            p[4] = (byte)total;
            p[5] = (byte)frag;
            p[6] = (byte)n;
            for (int i = 0; i < n; i++) p[7 + i] = data[o + i];
            // rid equals p[0], so all 64 bytes sum to 255 mod 256. A sum of 0x1234 gives p[63] =
            // 255 - 0x34 = 0xCB.
            int sum = rid;
            for (int i = 1; i <= 62; i++) sum += p[i];
            p[63] = (byte)(255 - sum % 256);
            pkts.Add(p);
        }
        return pkts;
    }

    public static (int rem, byte[] payload)? Reply(byte[] r, int count, byte cmd, byte param, byte rid)
    {
        // Tries the buffer with the report id at r[0] first, then without it. Only single-fragment
        // replies (total 1, fragment 0) are accepted.
        foreach (var b in new[] { 1, 0 })
        {
            if (count < b + 62 || (b == 1 && r[0] != rid) || r[b] != cmd || r[b + 1] != param || r[b + 3] != 1 || r[b + 4] != 0)
                continue;
            return (r[b + 5], r.Skip(b + 6).Take(56).ToArray());
        }
        return null;
    }

    /// <summary>
    /// Null stays null. A length byte of 0 yields the whole payload; otherwise only its first rem
    /// bytes are kept.
    /// </summary>
    public static byte[]? Body((int rem, byte[] payload)? r) => r?.rem <= 0 ? r.Value.payload : r?.payload.Take(Math.Min(r.Value.rem, 56)).ToArray();

    public static ulong? Uuid((int rem, byte[] payload)? r)
    {
        var b = Body(r);
        if (b is null || b.Length < 6) return null;
        ulong u = 0;
        for (int i = 0; i < 6; i++) u = u << 8 | b[i];
        return u;
    }

    // 装不进 4 包就逐档合并相邻键、降低颜色精度，最后兜底用最粗量化。
    public static List<byte>? IpiData(IReadOnlyList<(byte i, byte r, byte g, byte b)> keys)
    {
        // Levels go from finest to coarsest, and the first one that fits in 4 packets wins.
        foreach (var (n, sh) in new (int, int)[] { (1, 0), (1, 1), (1, 2), (2, 0), (2, 2), (3, 0), (3, 3), (4, 3), (6, 4) })
            if (PackAligned(QuantGroups(Merge(keys, n), sh), 4) is { } d) return d;
        // With sh 7 each channel is 0 or 255, so at most 8 colours remain.
        return PackAligned(QuantGroups(keys, 7), 99) ?? new List<byte>();
    }
    public static IReadOnlyList<(byte idx, byte r, byte g, byte b)> Merge(IReadOnlyList<(byte i, byte r, byte g, byte b)> keys, int n)
    {
        if (n <= 1) return keys;
        var s = keys.OrderBy(k => k.i).ToList();
        var outp = new List<(byte, byte, byte, byte)>(s.Count);
        // Each run of n keys in index order shares its truncated average colour but keeps its own
        // indices. The last run may be shorter.
        for (int i = 0; i < s.Count; i += n)
        {
            var grp = s.Skip(i).Take(n).ToList();
            byte r = (byte)(grp.Sum(k => k.r) / grp.Count), g = (byte)(grp.Sum(k => k.g) / grp.Count), b = (byte)(grp.Sum(k => k.b) / grp.Count);
            foreach (var k in grp) outp.Add((k.i, r, g, b));
        }
        return outp;
    }
    public static List<(byte, byte, byte, List<byte>)> QuantGroups(IReadOnlyList<(byte i, byte r, byte g, byte b)> keys, int sh)
    {
        var got = new List<(byte, byte, byte, List<byte>)>();
        // Q maps back to 0..255. With sh 2, mx is 63, and 200 becomes 50 * 255 / 63 = 202.
        int mx = (1 << 8 - sh) - 1;
        byte Q(byte v) => (byte)((v >> sh) * 255 / mx);
        foreach (var (i, r, g, b) in keys)
        {
            byte qr = Q(r), qg = Q(g), qb = Q(b);
            int gi = got.FindIndex(o => o.Item1 == qr && o.Item2 == qg && o.Item3 == qb);
            if (gi >= 0) got[gi].Item4.Add(i); else got.Add((qr, qg, qb, new() { i }));
        }
        return got;
    }
    // 每组按最多 52 个索引拆块（4 字节头 + 索引），每 56 字节对齐补齐
    public static List<byte>? PackAligned(List<(byte, byte, byte, List<byte>)> groups, int max)
    {
        var outp = new List<byte>();
        var cur = new List<byte>();
        int last = 0;
        void Flush()
        {
            if (cur.Count == 0) return;
            int pad = 56 - cur.Count;
            if (pad > 0)
            {
                // Padding repeats the last index and adds to that chunk's count, so every block is
                // exactly one 56-byte packet. A 60-index group gives a full block and an 8-index
                // block padded to count 52.
                cur[last + 3] += (byte)pad;
                byte t = cur[^1];
                for (int i = 0; i < pad; i++) cur.Add(t);
            }
            outp.AddRange(cur);
            cur.Clear();
        }
        foreach (var (r, g, b, c) in groups)
        {
            for (int i = 0; i < c.Count; i += 52)
            {
                var chunk = c.Skip(i).Take(52).ToList();
                if (cur.Count + 4 + chunk.Count > 56) Flush();
                last = cur.Count;
                cur.Add(r); cur.Add(g); cur.Add(b); cur.Add((byte)chunk.Count);
                cur.AddRange(chunk);
            }
        }
        Flush();
        // Null means more than max blocks. No groups gives an empty list.
        return outp.Count / 56 > max ? null : outp;
    }

    public static Rt Decide((int rem, byte[] payload)? cr, (int rem, byte[] payload)? lr, out string? why)
    {
        why = null;
        byte[]? cb = Body(cr), lb = Body(lr);
        int? cap = cb?.Length > 9 ? cb[9] : null;
        int? rhy = lb?.Length > 17 ? lb[17] : null;
        // Capability bit 0 is checked before the rhythm byte, so it wins.
        if (cap != null && (cap & 1) != 0) return Rt.Cap;
        if (rhy >= 1) return Rt.Rhythm;
        if (cr?.rem == 0 && cr.Value.payload.All(x => x == 0)) return Rt.CapEmpty;
        why = cr != null || lr != null ? $"固件说不支持实时灯光(82 0F data[9] = {cap?.ToString() ?? "-"},82 09 data[17] = {rhy?.ToString() ?? "-"})" : "82 0F / 82 09 都没回包(官方驱动开着?)";
        return Rt.No;
    }

    /// <summary>
    /// Only spaces are stripped here, so a dash prevents a match.
    /// </summary>
    public static bool Hero68Name(string n) => (n ?? "").Replace(" ", "").ToUpperInvariant().Contains("HERO68") && !Hero68XsName(n) && !Hero68MiniName(n);
    public static bool Hero68MiniName(string n) => new string((n ?? "").ToUpperInvariant().Where(c => !char.IsWhiteSpace(c) && c != '-' && c != '_').ToArray()) == "HERO68MINI";
    public static bool Hero68XsName(string n) => new string((n ?? "").ToUpperInvariant().Where(c => c is not (' ' or '-' or '_')).ToArray()).Contains("HERO68XS");
    /// <summary>
    /// An empty or null name is accepted.
    /// </summary>
    public static bool Aurora65Name(string n) { var s = (n ?? "").Replace(" ", "").ToUpperInvariant(); return s.Length == 0 || s.Contains("AURORA65"); }
}
