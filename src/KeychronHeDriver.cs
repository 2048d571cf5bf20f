using HidSharp;

namespace DeviceBattery;

internal sealed class KeychronHeDriver : IHeDriver
{
    public readonly KeychronHE.Board Board;
    public readonly string Serial;
    public int Profile { get; private set; }
    public Action<string>? Trace { get; set; }
    public Action<string> Log = _ => { };
    public int WriteGapMs = 3;
    private readonly Func<byte[], byte[]?> io;
    private readonly HashSet<HEKey> keySet;

    public KeychronHE.SocdSlot[] SocdSlots { get; private set; } = [];

    public KeychronHeDriver(KeychronHE.Board board, string serial, Func<byte[], byte[]?> io)
    {
        Board = board; Serial = serial ?? ""; this.io = io;
        keySet = board.Keys.Select(k => k.Key).ToHashSet();
    }

    public HECapabilities Caps => KeychronHE.Caps;
    public IReadOnlyList<HEKeyInfo> Keys => Board.Keys;

    private byte[] Send(byte[] p, string what)
    {
        var bad = KeychronHE.Check(p, Board, keySet);
        if (bad != null) throw new HEError($"{what}:包被白名单拦下({bad}),没发");
        var r = io(p) ?? throw new HEError($"{what}:键盘没回应");
        if (!KeychronHE.ReplyOK(p, r)) throw new HEError($"{what}:回包对不上(固件没有磁轴命令?)");
        Trace?.Invoke(Convert.ToHexString(r, 0, r.Length).ToLowerInvariant());
        if (KeychronHE.WriteCmds.Contains(p[1]))
        {
            // For write commands, a nonzero byte 2 in the reply means the board refused.
            if (r[2] != 0) throw new HEError($"{what}:键盘回失败");
            if (WriteGapMs > 0) Thread.Sleep(WriteGapMs);
        }
        return r;
    }

    private byte[] ReadBlock(int off, int n)
    {
        var acc = new List<byte>();
        int cur = off;
        while (acc.Count < n)
        {
            // Reads go in chunks of at most 26 bytes, with data from reply byte 6 on; 60 bytes
            // take 26 + 26 + 8.
            int take = Math.Min(26, n - acc.Count);
            var r = Send(KeychronHE.PkGetRaw(Profile, cur, take), "读档数据 A9 12");
            acc.AddRange(r.Skip(6).Take(take));
            cur += take;
        }
        return acc.ToArray();
    }

    public HEIdentity Identify()
    {
        var v = Send(KeychronHE.PkVersion(), "读版本 A9 01");
        // Sets Profile, which every later read and write addresses.
        CurrentProfile();
        return new HEIdentity
        {
            ProtocolID = "keychron-he", Vid = Board.Vid, Pid = Board.Pid,
            Serial = Serial.Length == 0 ? "noserial" : Serial,
            Firmware = $"amc-{v[2]:x2}",
            Profile = Profile, Model = Board.Id,
        };
    }

    public int? CurrentProfile()
    {
        var r = Send(KeychronHE.PkInfo(), "读档信息 A9 10");
        // Profile size is little-endian in bytes 4–5.
        int size = r[4] | r[5] << 8;
        if (r[3] != 3 || r[6] != 20 || r[7] != 20)
            throw new HEError($"档信息不认识(档数 {r[3]} / OKMC {r[6]} / SOCD {r[7]}),不开放");
        if (size != KeychronHE.ProfileSize(Board.Rows, Board.Cols))
            throw new HEError($"档大小 {size} 和 {Board.Rows}×{Board.Cols} 矩阵对不上(固件版本不同?),不开放");
        // With 3 profiles reported, the active index must be 0–2.
        if (r[2] >= 3) throw new HEError($"当前档 {r[2]} 越界");
        return Profile = r[2];
    }

    public Dictionary<HEKey, HEKeyParams> ReadKeys(IReadOnlyList<HEKey> ks)
    {
        // A 4-byte global block comes first, then 4 bytes per matrix position.
        var raw = ReadBlock(0, 4 + 4 * Board.Rows * Board.Cols);
        var g = KeychronHE.DecodeKey(raw, 0);
        return ks.ToDictionary(k => k, k => KeychronHE.Effective(KeychronHE.DecodeKey(raw, KeychronHE.KeyOffset(Board, k)), g));
    }

    public HEKeyParams ReadKey(HEKey k)
    {
        var g = KeychronHE.DecodeKey(ReadBlock(0, 4), 0);
        return KeychronHE.Effective(KeychronHE.DecodeKey(ReadBlock(KeychronHE.KeyOffset(Board, k), 4), 0), g);
    }

    public void WriteKey(HEKey k, HEKeyParams p) => Send(KeychronHE.PkSetKey(Board, Profile, k, p), "写键 A9 14");
    public void Commit() => Send(KeychronHE.PkSave(Profile), "保存 A9 1F");

    public List<HEAdvEntry> ReadAdvanced(HEAdvKind kind)
    {
        if (kind != HEAdvKind.Socd) return [];
        // 20 slots of 3 bytes each.
        var raw = ReadBlock(KeychronHE.SocdOffset(Board), 60);
        SocdSlots = Enumerable.Range(0, 20).Select(i => KeychronHE.DecodeSocd(raw, 3 * i)).ToArray();
        var outl = new List<HEAdvEntry>();
        foreach (var e in SocdSlots)
            if (KeychronHE.ModeOfType(e.Type) is { } mode)
            {
                var k1 = new HEKey(e.R1, e.C1); var k2 = new HEKey(e.R2, e.C2);
                // Any active slot naming a key outside the key table rejects the whole read.
                if (!keySet.Contains(k1) || !keySet.Contains(k2))
                    throw new HEError($"SOCD 里有 Peldera 键位表外的键({k1.Id} / {k2.Id}),不开放");
                outl.Add(new HEAdvEntry { Kind = HEAdvKind.Socd, Keys = [k1, k2], Mode = mode });
            }
        return outl;
    }

    public void WriteAdvanced(HEAdvKind kind, IReadOnlyList<HEAdvEntry> entries)
    {
        if (kind != HEAdvKind.Socd) throw new HEError(HEName.Raw(kind) + " 这期不写");
        // The slot diff needs the board's current 20 slots, so ReadAdvanced(Socd) must run first.
        if (SocdSlots.Length != 20) throw new HEError("还没读过 SOCD 槽,不写");
        var next = KeychronHE.LayoutSocd(entries, SocdSlots) ?? throw new HEError("SOCD 槽位不够(每档 20 个,深者优先那类也占槽)");
        // Only slots that differ from the last read are sent.
        var pkts = Enumerable.Range(0, next.Length).Where(i => next[i] != SocdSlots[i]).Select(i => KeychronHE.PkSetSocd(Profile, i, next[i])).ToList();
        // Every packet is checked before any is sent, so one rejected slot aborts the whole write
        // with nothing changed on the board.
        foreach (var p in pkts) { var b = KeychronHE.Check(p, Board, keySet); if (b != null) throw new HEError("SOCD:包被白名单拦下(" + b + "),一条都没发"); }
        foreach (var p in pkts) Send(p, "写 SOCD A9 16");
        // The cached slots are replaced only after every write has gone through.
        SocdSlots = next;
    }

    public int TravelMax(HEKeyParams p) => 40;
    public bool CodeWritable(ushort c) => false;
}
