using System.Linq;
namespace DeviceBattery;

sealed class Z60HeDriver : IHeDriver
{
    public readonly Z60HE.Board Board;
    public readonly string Serial;
    readonly Func<byte[], byte[]> io;
    readonly HashSet<HEKey> keySet;
    public Action<string>? Trace { get; set; }
    public Action<string> Log = _ => {};
    public int WriteGapMs = 4;

    public Z60HeDriver(Z60HE.Board board, string serial, Func<byte[], byte[]> io)
    {
        Board = board; Serial = serial ?? ""; this.io = io;
        // The whitelist check accepts only keys in this board's key list.
        keySet = board.Keys.Select(k => k.Key).ToHashSet();
    }

    public HECapabilities Caps => Z60HE.Caps;
    public IReadOnlyList<HEKeyInfo> Keys => Board.Keys;

    byte[] Send(byte[] p, string what)
    {
        // The whitelist check runs before any I/O, so a rejected packet never reaches the
        // keyboard.
        var reason = Z60HE.Check(p, keySet);
        if (reason != null) throw new HEError($"{what}:包被白名单拦下({reason}),没发");
        var r = io(p) ?? throw new HEError($"{what}:键盘没回应");
        // A reply shorter than 32 bytes or not echoing the command byte counts as a failed
        // exchange, so a stale or foreign reply is never parsed.
        if (r.Length < 32 || r[0] != p[0]) throw new HEError($"{what}:回包对不上");
        Trace?.Invoke(Convert.ToHexString(r, 0, r.Length).ToLowerInvariant());
        // Only write commands are followed by the WriteGapMs pause. Reads go back to back, and
        // zero or less disables the pause.
        if (Z60HE.WriteCmds.Contains(p[0]) && WriteGapMs > 0) Thread.Sleep(WriteGapMs);
        return r;
    }

    public HEIdentity Identify()
    {
        var r = Send(Z60HE.PkSimple(0x01), "读版本 01");
        var prof = CurrentProfile();
        return new HEIdentity
        {
            ProtocolID = "z60", Vid = Board.Vid, Pid = Board.Pid,
            Serial = Serial.Length == 0 ? "noserial" : Serial, Firmware = Z60HE.Version(r), Profile = prof, Model = Board.Id,
        };
    }

    public int? CurrentProfile()
    {
        var r = Send(Z60HE.PkSimple(0x39), "读板载配置 39");
        // Only profile numbers 0 to 2 are accepted.
        if (r[1] >= 3) throw new HEError($"板载配置号 {r[1]} 越界");
        return r[1];
    }

    public HEKeyParams ReadKey(HEKey k)
        => Z60HE.ParseKey(Send(Z60HE.PkGetKey(k), "读键 1A"), k)
           ?? throw new HEError($"键 {k.Id} 回包对不上");

    public void WriteKey(HEKey k, HEKeyParams p)
        => Send(Z60HE.PkSetKey(k, p), "写键 19");

    public void Commit()
        => Send(Z60HE.PkSave(), "保存 41 00");

    public List<HEAdvEntry> ReadAdvanced(HEAdvKind kind)
    {
        var name = HEName.Raw(kind);
        var n = Z60HE.ParseNum(Send(Z60HE.PkGetNum(kind), $"读{name}个数"), kind)
                ?? throw new HEError($"{name} 个数越界");
        var list = new List<HEAdvEntry>();
        for (int i = 0; i < n; i++)
            list.Add(Z60HE.ParseEntry(Send(Z60HE.PkGetData(kind, i), $"读{name}第{i}组"), kind, i, keySet)
                     ?? throw new HEError($"{name} 第 {i} 组回包对不上 / 键不存在"));
        return list;
    }

    /// <summary>Checks every packet before sending any, because one rejected key aborts the whole group.</summary>
    public void WriteAdvanced(HEAdvKind kind, IReadOnlyList<HEAdvEntry> entries)
    {
        var name = HEName.Raw(kind);
        // More than 20 groups are refused before any packet is built.
        if (entries.Count > 20) throw new HEError($"{name} 超过 {20} 组");
        var packets = Z60HE.WriteSequence(kind, entries);
        foreach (var p in packets)
        {
            var r = Z60HE.Check(p, keySet);
            if (r != null) throw new HEError($"{name}:包被白名单拦下({r}),一条都没发");
        }
        foreach (var p in packets) Send(p, $"写{name}");
    }

    public int TravelMax(HEKeyParams p)
        => Z60HE.Travel(p.Opaque is { Length: > 0 } ? p.Opaque[0] : 255);

    public bool CodeWritable(ushort c) => Z60HE.CodeWritable(c);
}
