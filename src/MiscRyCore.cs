/*
 * Talks to one board through 64-byte feature reports, or through an injected Transport, to probe
 * it, read base layers, Fn layers and macros for backup, and write single cells of the base layer.
 * Every packet passes RyProto.Gate against the current profile before it leaves, so call order
 * matters: Probe learns the reply offset and current profile, and ReadLayer must find an Fn cell
 * before ReadExtra will run. Write re-reads the current profile and refuses any other. Reads are
 * stitched from 64-byte pages and checked for echoed, shifted or unknown content before they are
 * accepted.
 */
namespace DeviceBattery;

/// <summary>
/// 荣源 / 国泰尊匠的写键核心:只写当前板载配置的基础层。
/// </summary>
internal sealed class MiscRyCore : IMiscCore
{
    public readonly MiscBoardInfo Board;
    public readonly RyModel Model;
    public Action<string> Log { get; set; } = _ => { };
    /// <summary>
    /// Set only by Open when no Transport is injected; Xfer throws NoDevice while it is null.
    /// </summary>
    private MiscHid? hid;
    /// <summary>可注入的收发(自检用):fn(64 字节写包) → 回包。有注入时不碰真键盘。</summary>
    public Func<byte[], byte[]?>? Transport;
    /// <summary>回包偏移(有的回包前面垫 1 字节)。</summary>
    private int o;
    /// <summary>
    /// -1 until Probe reads the current profile; Gate compares write packets against it, so no
    /// write can pass before Probe.
    /// </summary>
    private int current = -1;
    /// <summary>
    /// Set once ReadLayer sees a cell equal to [0x0A,1,0,0]; ReadExtra refuses until then.
    /// </summary>
    private bool fnSeen;
    /// <summary>
    /// Time of the last write send, used to keep sends 400 ms apart.
    /// </summary>
    private DateTime lastWrite = DateTime.MinValue;

    /// <summary>
    /// The Models indexer throws KeyNotFoundException if no table exists for the board's Id.
    /// </summary>
    public MiscRyCore(MiscBoardInfo b) { Board = b; Model = MiscRy.Models[b.Id]; }

    public void Open()
    {
        if (Transport != null) return;
        var h = new MiscHid(Board) { Log = Log };
        h.Open();
        hid = h;
    }

    public void Dispose() { hid?.Dispose(); hid = null; }

    public int SettleMs => 500;

    // ── 收发 ──────────────────────────────────────────────
    /// <summary>发一条写包(已过门)→ 收回包。有注入就不碰真键盘。</summary>
    private byte[]? Xfer(byte[] p)
    {
        // Gate runs here on every packet with the profile learned from the device, so no send path
        // can skip it.
        if (!RyProto.Gate(p, Model.Profiles, current, Model.Editable))
            throw OnboardException.Refused($"荣源包 {(p is { Length: > 0 } ? p[0] : 0):X2} 不在白名单 / 形状不对,没发");
        if (Transport != null) return Transport(p);
        if (hid == null) throw OnboardException.NoDevice(Board.Title);
        // Sends the packet, pumps 30 ms, then reads back 64 bytes.
        hid.SetFeature(p, 0);
        MiscHid.Pump(30);
        return hid.GetFeature(64, 0);
    }

    private byte[] Page(byte[] p, string what)
    {
        var r = Xfer(p);
        // A reply must hold 64 bytes after the offset o found by ReadInfo; with o = 1 that means
        // at least 65.
        if (r is not { Length: >= 1 } || r.Length < o + RyProto.Len)
            throw OnboardException.Refused($"{what} 回包太短({(r?.Length ?? 0)} 字节)");
        // Drops the pad byte so callers always index from the command byte.
        return r.Skip(o).Take(RyProto.Len).ToArray();
    }

    private byte[] ReadInfo()
    {
        // Up to three tries; Offset finds 0x8F at byte 0 or byte 1, and that position becomes o
        // for every later Page.
        for (int i = 0; i < 3; i++)
        {
            var r = Xfer(RyProto.Info());
            if (RyProto.Offset(r) is { } off)
            {                                                   // 收不到 8F 回包就重发
                o = off;
                return r!.Skip(o).Take(RyProto.Len).ToArray();
            }
            // Only a real device gets the 35 ms wait between tries.
            if (Transport == null) MiscHid.Pump(35);
        }
        throw OnboardException.Timeout("8F 读型号");
    }

    private int ReadCurrent()
    {
        // Byte 0 must echo 0x84 and byte 1 is the profile, which must be below the model's count;
        // with three profiles a reported 3 is refused.
        var r = Page(RyProto.Profile()!, "84 读当前配置");
        if (r[0] != 0x84) throw OnboardException.Refused($"84 回包对不上({r[0]:X2})");
        if (r[1] >= Model.Profiles)
            throw OnboardException.Refused($"当前配置号 {r[1]} 超出 {Model.Profiles} 个");
        return r[1];
    }

    /// <summary>
    /// Concatenates n pages built by make(i); a null packet from make means an out-of-range page
    /// and is refused.
    /// </summary>
    private byte[] Pages(int n, string what, Func<int, byte[]?> make)
    {
        // 先读一页 8F 当隔板(键盘不认这条读命令时会回它),和上一页一样的非零整页也不采纳
        var inf = Page(RyProto.Info()!, "8F 隔板");
        if (inf[0] != 0x8F) throw OnboardException.Refused("8F 隔板回包对不上");
        // This local list shadows the offset field; Page still reads the field.
        var o = new List<byte>();
        byte[]? prev = null;
        for (int i = 0; i < n; i++)
        {
            var p = make(i) ?? throw OnboardException.Refused($"{what} 第 {i + 1} 页组包越界");
            var r = Page(p, what);
            if (r.SequenceEqual(inf)) throw OnboardException.Refused($"{what} 第 {i + 1} 页回的是 8F(键盘不认这条读命令)");
            // Only nonzero repeats are suspect, since empty Fn or macro pages repeat as all zeros.
            if (prev != null && r.SequenceEqual(prev) && r.Any(x => x != 0))
                throw OnboardException.Refused($"{what} 第 {i + 1} 页和上一页一样(疑似回的是上一条)");
            prev = r;
            o.AddRange(r);
        }
        return [.. o];
    }

    /// <summary>
    /// Splits into 4-byte cells; a 512-byte layer gives 128.
    /// </summary>
    private static byte[][] Chunk(byte[] raw)
        => [.. Enumerable.Range(0, raw.Length / 4).Select(i => raw.Skip(i * 4).Take(4).ToArray())];

    private static void CheckTypes(byte[][] cells, string what)
    {
        // 每格的类型字节都要认识,否则当读回的数据错位
        for (int i = 0; i < cells.Length; i++)
            if (!RyProto.KnownTypes.Contains(cells[i][0]))
                throw OnboardException.Refused($"{what} 键 {i} 类型 {cells[i][0]:X2} 不认识(读回的数据可能错位)");
    }

    // ── ICore ─────────────────────────────────────────────
    public MiscProbe Probe()
    {
        var inf = ReadInfo();
        // DID is little-endian in reply bytes 1–2, firmware in bytes 7–8; e.g. bytes 0x10, 0x10
        // give 4112.
        var did = inf[1] | (inf[2] << 8);
        if (did != Model.Did) throw OnboardException.Refused($"型号号 {did} 不是 {Board.Title}({Model.Did}),不开放");
        // Byte 9 equal to 1 stops everything, before the current profile is read.
        if (inf[9] == 1) throw OnboardException.Refused("键盘在 bootloader 里,什么都不发");
        current = ReadCurrent();
        var fw = inf[7] | (inf[8] << 8);
        Log($"[写进键盘] {Board.Title} 型号号 {did} 固件 {fw:X4} 当前配置 {current + 1}/{Model.Profiles} 回包偏移 {o}");
        return new()
        {
            Firmware = fw.ToString("X4"), Serial = hid?.Serial ?? "",
            Profiles = Model.Profiles, CurrentProfile = current,
            LayerNames = ["基础层"], Slots = Model.Slots,
            Info = [inf[1], inf[2], inf[7], inf[8]],
        };
    }

    public byte[][] ReadLayer(int profile, int layer)
    {
        if (layer != 0 || profile < 0 || profile >= Model.Profiles)
            throw OnboardException.Refused($"配置 {profile + 1} 层 {layer + 1} 不存在");
        var what = $"配置 {profile + 1} 基础层";
        // Eight 8A pages of 64 bytes make 512 bytes, chunked into 128 cells.
        var cells = Chunk(Pages(RyProto.Pages, what, pg => RyProto.ReadKeys(profile, pg, Model.Profiles)));
        if (cells.Length != RyProto.Cells) throw OnboardException.Refused($"{what} 格数不对");
        CheckTypes(cells, what);
        // 当前配置要抽查:多数格应该和出厂键位对上,整页错位时不开放
        if (cells.Any(c => c.SequenceEqual((byte[])[0x0A, 0x01, 0x00, 0x00]))) fnSeen = true;
        if (profile == current)
        {
            // Reference cells are all table entries except the Fn cell.
            var refs = Model.Entries.Where(e => e.Item3[0] != 0x0A).ToArray();
            var ok = refs.Count(e => cells[e.Item2].SequenceEqual(e.Item3));
            // At least 60% must match: ok × 10 >= refs × 6. With 107 references, 64 matches give
            // 640 < 642 and refuse; 65 pass.
            if (ok * 10 < refs.Length * 6)
                throw OnboardException.Refused($"{what} 只有 {ok}/{refs.Length} 个键和出厂键位对得上(疑似整页错位),不开放");
        }
        return cells;
    }

    /// <summary>
    /// No factory defaults are read from this board; every profile and layer gets null.
    /// </summary>
    public byte[][]? ReadDefaults(int profile, int layer) => null;

    public Dictionary<string, byte[]> ReadExtra()
    {
        // ReadLayer must have run first; the Fn cell is the evidence that reads are aligned.
        if (!fnSeen) throw OnboardException.Refused("哪个配置的基础层里都没找到 Fn 键,读回的数据可能不对,不开放");
        var ex = new Dictionary<string, byte[]>();
        // Two Fn layers (OS 0 and 1) per profile; a failing layer is logged and left out instead
        // of failing the whole backup.
        for (int p = 0; p < Model.Profiles; p++)
            for (int os = 0; os <= 1; os++)
            {
                var tag = $"fn-{(os == 0 ? "win" : "mac")}-p{p}";
                try
                {
                    var pp = p; var oo = os;
                    var raw = Pages(RyProto.Pages, $"Fn 层 {tag}", pg => RyProto.ReadFn(oo, pp, pg, Model.Profiles));
                    CheckTypes(Chunk(raw), $"Fn 层 {tag}");
                    ex[tag] = raw;
                }
                catch (Exception e) { Log($"[写进键盘] {tag} 没进备份:{e.Message}"); }
            }
        try
        {
            var m = new List<byte>();
            // 50 macros of four pages, 12800 bytes; the catch wraps the whole loop, so one failed
            // page drops every macro.
            for (int i = 0; i < RyProto.MacroCount; i++)
                m.AddRange(Pages(RyProto.MacroPages, $"宏 {i}", pg => RyProto.ReadMacro(i, pg)));
            ex["macros"] = [.. m];
        }
        catch (Exception e) { Log($"[写进键盘] 宏没进备份:{e.Message}"); }
        return ex;
    }

    public void Write(int profile, int layer, Dictionary<int, byte[]> cells, byte[][] cur)
    {
        if (layer != 0) throw OnboardException.Refused("这期只写基础层");
        // Re-read each time, so a profile switch made on the keyboard since Probe is caught before
        // any packet is built.
        current = ReadCurrent();
        if (profile != current)
            throw OnboardException.Refused($"只写当前板载配置(现在是配置 {current + 1});要改配置 {profile + 1} 先在键盘上用 Fn 组合键切过去");
        var packets = new List<byte[]>();
        // All packets are built and checked in cell order before the first send, so one rejected
        // cell means nothing is written.
        foreach (var (m, v) in cells.OrderBy(k => k.Key))
        {
            // The cell's current content from cur must itself be a plain or media value; cells
            // holding Fn or other special types are never overwritten.
            if (m >= cur.Length || !RyProto.ValidValue(cur[m]))
                throw OnboardException.Refused($"键 {m} 原值是特殊键,不写");
            packets.Add(RyProto.WriteKey(profile, current, m, v, Model.Editable, Model.Profiles)
                ?? throw OnboardException.Refused($"键 {m} 不能写(不在键位表 / 是 Fn / 值不允许)"));
        }
        foreach (var p in packets)
        {
            if (Transport == null)
            {                                                   // 每发一条写留 >= 400ms
                // Waits out whatever remains of 400 ms since the previous write; the first write
                // doesn't wait because lastWrite starts at MinValue.
                int wait = 400 - (int)(DateTime.UtcNow - lastWrite).TotalMilliseconds;
                if (wait > 0) MiscHid.Pump(wait);
            }
            // The reply is ignored; Xfer gates the packet again against the freshly read current
            // profile.
            Xfer(p);
            lastWrite = DateTime.UtcNow;
            if (Transport == null) MiscHid.Pump(100);            // 写后停 100ms
        }
    }

    /// <summary>
    /// Both conversions defer to RyProto, so the core and the self-test share one codec.
    /// </summary>
    public MKKey ToMK(byte[] raw) => RyProto.ToMK(raw);
    public byte[]? FromMK(MKKey k, byte[]? old) => RyProto.FromMK(k, old);
}
