/*
 * Builds and checks 520-byte HID feature reports for a keyboard board whose key table stores each
 * key in four bytes, and uses them to read and write that board's layers. The static class builds
 * packets and rejects any command outside the model, read and write set. It also strips the header
 * from replies and maps a layer code to its Win/Mac and Fn meaning, and SelfTest checks these byte
 * layouts and the 32-bit key codec. The session opens the HID interface and reads the model number
 * once. It retries each transaction under the shared feature lock, and probes which layers hold
 * real data before it allows whole-layer writes. The driver matches devices by vendor and product
 * ID, picks a key map from the model number, and saves that number to a file so the board is known
 * before the keyboard is plugged in.
 */
using System.Text.Json;
using HidSharp;

namespace DeviceBattery;

/// <summary>BYTech K916 板型:芯片 4 字节一键,Feature 520 字节包,命令 130/131/3。</summary>
internal sealed record WelnoraK916Model(int[] Model, string Title, string Map, string Board);

internal static class WelnoraK916
{
    /// <summary>
    /// Report ID. It is byte 0 of every outgoing packet, and replies may start with it or omit it.
    /// </summary>
    public const byte Rid = 6;
    public const byte CmdModel = 130;
    public const byte CmdRead = 131;
    public const byte CmdWrite = 3;
    /// <summary>
    /// Total packet length including the report ID byte.
    /// </summary>
    public const int Size = 520;

    public const int Slots = 126;
    /// <summary>
    /// 126 slots × 4 bytes = 504 table bytes.
    /// </summary>
    public const int TableBytes = 504;

    // 这些命令一律不发
    public static readonly HashSet<byte> Forbidden = new HashSet<byte>
    {
        17, 0x04, 0x05, 0x06, 0x0A, 0x0B, 0x0C, 0x0D, 0x12, 0x08, 0x10, 0x85, 0x92,
    };

    /// <summary>
    /// Codes 0 to 7: bit 2 selects Mac and the low two bits give the Fn index (see LayerDef).
    /// </summary>
    public static readonly int[] LayerCodes = { 0, 1, 2, 3, 4, 5, 6, 7 };

    /// <summary>
    /// Returns null rather than throwing when the command is forbidden or unknown, the layer is
    /// outside 0 to 7, or a table is present or missing where it shouldn't be; callers turn null
    /// into a refusal. Example: Packet(131, 5) gives 06 83 05 00 01 00 F8 01 followed by zeros.
    /// </summary>
    public static byte[]? Packet(byte cmd, int L = 0, byte[]? table = null)
    {
        // Checked before the command switch, so adding 130, 131 or 3 to Forbidden would block it
        // too.
        if (Forbidden.Contains(cmd)) return null;
        var p = new byte[Size];
        p[0] = Rid;
        if (cmd == 130)
        {
            if (table != null) return null;
            // The model request carries no layer, so L is ignored here.
            new byte[] { 130, 1, 0, 1, 0, 6 }.CopyTo(p, 1);
        }
        else if (cmd == 131 || cmd == 3)
        {
            if (L < 0 || L > 7) return null;
            new byte[] { cmd, (byte)L, 0, 1, 0, 0xF8, 0x01 }.CopyTo(p, 1);
            if (cmd == 3)
            {
                if (table == null || table.Length != TableBytes) return null;
                // The table fills bytes 8 to 511; bytes 512 to 517 stay zero.
                table.CopyTo(p, 8);
                // The two trailer bytes are set only on write packets.
                p[518] = 0x5A;
                p[519] = 0xA5;
            }
            else if (table != null) return null; // 读命令带数据一律拦下
        }
        else return null;
        return p;
    }

    /// <summary>回包里 cmd 在 r[off...]:有 cmd 位先对,校验 L。</summary>
    public static byte[]? Body(byte[]? r, byte cmd, int? L)
    {
        if (r == null) return null;
        // A leading 6 is taken as the report ID and skipped; otherwise the reply is read from byte
        // 0.
        var off = r.Length > 0 && r[0] == Rid ? 1 : 0;
        if (r.Length < off + 7 || r[off] != cmd) return null;
        // The layer is compared only when one is given, and model replies pass null.
        if (L.HasValue && r[off + 1] != L.Value) return null;
        // The slice starts at the command byte, so the layer is at index 1 and the key table
        // starts at index 7. A 12-byte reply with the ID gives 11 bytes.
        return r[off..];
    }

    /// <summary>
    /// Example for L=5: os=1 gives Mac, idx=1 gives "Mac Fn1 层", and FnOf is 5 &amp; ~3 = 4, the
    /// Mac main layer. Main layers have FnOf null.
    /// </summary>
    public static WelnoraOBLayerDef LayerDef(int L)
    {
        var os = L >> 2;
        var idx = L & 3;
        return new WelnoraOBLayerDef(L, (os == 0 ? "Win " : "Mac ") + (idx == 0 ? "主层" : $"Fn{idx} 层"), os == 1,
            idx == 0 ? null : L & ~3);
    }

    /// <summary>
    /// Returns the labels of the checks that failed, so an empty list means every check passed.
    /// </summary>
    public static List<string> SelfTest()
    {
        var bad = new List<string>();
        Func<byte[]?, byte[], bool> eq = (a, b) => a != null && a.AsSpan().SequenceEqual(b);

        var pk = Packet(131, 5);
        if (pk == null || pk.Length != Size || !eq(pk[..8], new byte[] { 6, 131, 5, 0, 1, 0, 0xF8, 1 }) || pk[8..].Any(x => x != 0)) bad.Add("K916 读包");
        // The table counts 0 to 255 and then wraps, so a shifted or truncated copy would be
        // caught.
        var tbl = Enumerable.Range(0, TableBytes).Select(x => (byte)(x & 255)).ToArray();
        var wr = Packet(3, 0, tbl);
        if (wr == null || !eq(wr[..8], new byte[] { 6, 3, 0, 0, 1, 0, 0xF8, 1 }) || !eq(wr[8..512], tbl) || wr[518] != 0x5A || wr[519] != 0xA5 || wr[512..518].Any(x => x != 0)) bad.Add("K916 写包(尾 5A A5)");
        if (Packet(3, 0, new byte[2]) != null || Packet(3, 0, null) != null) bad.Add("K916 写长度没拦");
        if (Packet(131, 8) != null || Packet(131, -1) != null || Packet(131, 0, tbl) != null) bad.Add("K916 读越界 / 带数据没拦");
        // 0 and 255 are not in Forbidden, so this also confirms that unknown commands are
        // rejected.
        foreach (byte c in new byte[] { 0x11, 4, 5, 6, 10, 12, 0x12, 8, 0x85, 0, 255 })
            if (Packet(c, 0) != null || Packet(c, 0, tbl) != null) bad.Add($"K916 0x{c:X2} 没拦");

        var mp = Packet(130, 0);
        if (!eq(mp?[..8], new byte[] { 6, 130, 1, 0, 1, 0, 6, 0 })) bad.Add("K916 型号包");
        // Checks four cases: a reply with the report ID yields 11 bytes, a reply without the ID is
        // still accepted, a wrong layer is rejected and a wrong command is rejected.
        if (Body(new byte[] { 6, 131, 1, 0, 1, 0, 0xF8, 1, 0, 0, 0, 41 }, 131, 1)?.Length != 11 || Body(new byte[] { 131, 1, 0, 1, 0, 0xF8, 1 }, 131, 1) == null
            || Body(new byte[] { 6, 131, 2, 0, 1, 0, 0xF8, 1 }, 131, 1) != null || Body(new byte[] { 6, 8, 1, 0, 1, 0, 0, 0 }, 131, 1) != null) bad.Add("K916 回包判断");
        if (LayerDef(5).Name != "Mac Fn1 层" || LayerDef(5).FnOf != 4 || !LayerDef(5).Mac || LayerDef(0).Name != "Win 主层") bad.Add("K916 层名");

        // === 32 位编码 ===
        if (WelnoraU32.ToMK(new byte[] { 0, 0, 0, 41 }) != MKKey.Key(41, 0)
            || WelnoraU32.ToMK(new byte[] { 0, 1, 6, 0 }) != MKKey.Key(6, 1)
            || WelnoraU32.ToMK(new byte[] { 0, 1, 0, 41 }) != MKKey.Key(41, 1)
            || WelnoraU32.ToMK(new byte[] { 2, 0, 0, 226 }) != MKKey.Media(226)
            || WelnoraU32.ToMK(new byte[4]) != MKKey.Disabled
            || WelnoraU32.ToMK(new byte[] { 0x0D, 0x00, 0x00, 0x00 }).Editable || WelnoraU32.ToMK(new byte[4] { 255, 255, 255, 255 }).Editable) bad.Add("32 位解码");
        // 编码反解:普通键复原、媒体键复原、全 0 禁用、特殊键不编
        if (!eq(WelnoraU32.FromMK(MKKey.Key(4, 0)), new byte[] { 0, 0, 0, 4 })
            || !eq(WelnoraU32.FromMK(MKKey.Key(6, 1)), new byte[] { 0, 1, 6, 0 })
            || !eq(WelnoraU32.FromMK(MKKey.Media(402)), new byte[] { 2, 0, 1, 146 })
            || !eq(WelnoraU32.FromMK(MKKey.Disabled), new byte[4])
            || !eq(WelnoraU32.FromMK(new MKKey(16, 8, 0)), new byte[] { 0, 8, 0, 0 })
            || WelnoraU32.FromMK(WelnoraMK.Special(new byte[] { 13, 0, 0, 0 })) != null) bad.Add("32 位编码");
        if (WelnoraU32.Editable(new byte[] { 13, 0, 0, 0 }) || WelnoraU32.Editable(new byte[] { 3, 1, 1, 0 }) || WelnoraU32.Editable(new byte[] { 32, 0, 0, 1 })
            || !WelnoraU32.Editable(new byte[] { 2, 0, 0, 233 })) bad.Add("32 位特殊键判断");

        return bad;
    }
}

internal sealed class WelnoraK916Session : IWelnoraOBSession
{
    /// <summary>
    /// Each key slot is 4 raw bytes.
    /// </summary>
    public int Width => 4;
    public int SlotCount => WelnoraK916.Slots;

    public string DeviceName { get; }
    public string Serial { get; }
    public int Vid { get; }
    public int Pid { get; }
    public int? Model { get; }

    private readonly WelnoraOBPort port;
    private readonly Action<string> log;
    private List<WelnoraOBLayerDef>? probed;

    public WelnoraK916Session(int vid, int pid, string? product, string title, Action<string> log)
    {
        // 先找 FF00 的 Feature 520 接口,没有就不限用途页再找一遍
        var d = WelnoraOBHid.Find(vid, pid, 0xff000001u, null, 0x207, product == null ? null : (x => x == WelnoraOBHid.Norm(product)))
            ?? WelnoraOBHid.Find(vid, pid, null, null, 0x207, product == null ? null : (x => x == WelnoraOBHid.Norm(product)))
            ?? throw OnboardException.NoDevice(title + "(插线,FF00 Feature 520 接口)");
        port = new WelnoraOBPort(d);
        this.log = log;
        Vid = vid;
        Pid = pid;
        Serial = WelnoraOBHid.Serial(d);
        // Falls back to the caller's title when the HID product name is blank.
        DeviceName = OnboardHid.Name(d).Trim() is var x && x.Length > 0 ? x : title;
        // 认板型:读一遍型号 0x82(失败就算未知,不影响读键位)
        try
        {
            // Model is big-endian from body bytes 11 and 12, so 0x01 0x0B gives 267. Any failure
            // leaves Model null.
            var r = Transact(WelnoraK916.Packet(WelnoraK916.CmdModel)!, WelnoraK916.CmdModel, null);
            if (r.Length >= 13) Model = (r[11] << 8) | r[12];
        }
        catch { }
        log($"[改键] 打开 {DeviceName}(BYTech K916){(Model is int m ? $",型号 0x{m:X4}" : ",型号没读到")}");
    }

    public void Dispose() => port.Dispose();

    /// <summary>
    /// Makes up to 4 attempts. Each one sends, waits 30 ms and reads back; a reply with the wrong
    /// command or layer counts as not ready and is retried after 80 ms. The lock is held across all
    /// attempts, so no other feature traffic can fall between a set and its get. After 4 misses it
    /// throws a timeout that names the command and the layer, or -1 when there is none.
    /// </summary>
    byte[] Transact(byte[] p, byte cmd, int? L)
    {
        lock (WelnoraOB.FeatureLock)
            for (int a = 0; a < 4; a++)
            {
                if (a > 0) WelnoraOB.Sleep(0.08);
                port.SetFeature(p);
                WelnoraOB.Sleep(0.03);
                var att = port.GetFeature(WelnoraK916.Rid, WelnoraK916.Size);
                var r = WelnoraK916.Body(att, cmd, L);
                if (r != null) return r;
            }
        throw OnboardException.Timeout($"0x{cmd:X2} 层 {L ?? -1}");
    }

    public byte[]? Info()
    {
        // Failure gives an empty array, not null.
        try { return Transact(WelnoraK916.Packet(WelnoraK916.CmdModel)!, WelnoraK916.CmdModel, null).Take(24).ToArray(); }
        catch { return Array.Empty<byte>(); }
    }

    /// <summary>
    /// The result is cached only after a full probe, so a refusal leaves probed null and the next
    /// call probes again. Each layer is read twice and the reads must match. Layer 0 must be
    /// readable and not blank, or the whole probe is refused. Other layers are skipped when
    /// unreadable or when all 0x00 or all 0xFF.
    /// </summary>
    public List<WelnoraOBLayerDef> Layers()
    {
        if (probed != null) return probed;
        var list = new List<WelnoraOBLayerDef>();
        foreach (var code in WelnoraK916.LayerCodes)
        {
            byte[] a, b;
            try
            {
                a = ReadLayer(code);
                b = ReadLayer(code);
            }
            catch
            {
                if (code == 0) throw OnboardException.Refused("Win 主层读不回,先不开放写进键盘");
                continue;
            }
            // A mismatch on any layer, not only layer 0, refuses the whole probe.
            if (!WelnoraOB.Eq(a, b)) throw OnboardException.Refused($"层 {code} 两遍读出来不一样,读得不稳定,先不开放");
            if (a.All(x => x == 255) || a.All(x => x == 0))
            {
                if (code == 0) throw OnboardException.Refused("Win 主层是空的,不像完整的键表");
                continue;
            }
            list.Add(WelnoraK916.LayerDef(code));
        }
        log($"[改键] K916 探到 {list.Count} 层:{string.Join(" / ", list.Select(x => x.Name))}");
        return probed = list;
    }

    public byte[] ReadLayer(int code)
    {
        var p = WelnoraK916.Packet(WelnoraK916.CmdRead, code) ?? throw OnboardException.Refused("层号越界");
        var r = Transact(p, WelnoraK916.CmdRead, code);
        if (r.Length < 7 + WelnoraK916.TableBytes) throw OnboardException.Timeout($"层 {code} 回包太短({r.Length})");
        // Body index 7 is packet byte 8 when the report ID is present, matching where Packet puts
        // the table.
        return r[7..(7 + WelnoraK916.TableBytes)];
    }

    /// <summary>
    /// This board offers no factory defaults table.
    /// </summary>
    public byte[]? ReadDefaults(int code) => null;

    public List<WelnoraOBBlob> Extras(Action<string> log) => new();

    /// <summary>
    /// Layers() must have found this code first. Both tables must be 504 bytes, every slot not
    /// listed must be unchanged, and each listed slot must be editable both before and after. Only
    /// then is the whole layer sent.
    /// </summary>
    public void WriteLayer(int code, byte[] old, byte[] neu, List<int> slots, Action<string> log)
    {
        if (probed == null || !probed.Any(x => x.Code == code))
            throw OnboardException.Refused($"层 {code} 没探到,不写");
        if (old.Length != WelnoraK916.TableBytes || neu.Length != WelnoraK916.TableBytes)
            throw OnboardException.Refused("整层必须 504 字节");
        for (int i = 0; i < WelnoraK916.Slots; i++)
            if (!slots.Contains(i) && !WelnoraOB.Eq(WelnoraOB.Cell(old, i, 4), WelnoraOB.Cell(neu, i, 4)))
                throw OnboardException.Refused($"键 {i} 不在改动里却不同,不写");
        foreach (var s in slots)
            if (!WelnoraU32.Editable(WelnoraOB.Cell(neu, s, 4)) || !WelnoraU32.Editable(WelnoraOB.Cell(old, s, 4)))
                throw OnboardException.Refused($"键 {s} 是特殊键,不写");

        var p = WelnoraK916.Packet(WelnoraK916.CmdWrite, code, neu) ?? throw OnboardException.Refused("组包被拦");
        log($"[改键] K916 写层 {code} 整层,改 {slots.Count} 格:{string.Join(",", slots)}");
        // Sent once with no GetFeature afterwards, so the write is not confirmed by a reply; the
        // 150 ms pause follows outside the lock.
        lock (WelnoraOB.FeatureLock) port.SetFeature(p);
        WelnoraOB.Sleep(0.15);
    }

    /// <summary>
    /// Slot, layer and defaults are unused; decoding depends only on the 4 raw bytes.
    /// </summary>
    public MKKey ToMK(byte[] raw, int slot, int layer, byte[] defaultRaw) => WelnoraU32.ToMK(raw);
    public byte[]? FromMK(MKKey k, int slot, int layer, byte[] defaultRaw) => WelnoraU32.FromMK(k);
    public bool RawEditable(byte[] raw) => WelnoraU32.Editable(raw);
}

internal sealed class WelnoraK916Driver : WelnoraOBDriver
{
    /// <summary>
    /// Each entry maps one or more device model numbers to a title, key-map name and board id.
    /// Lookup takes the first entry that contains the number.
    /// </summary>
    public static readonly WelnoraK916Model[] Models =
    {
        new(new[]{267}, "狼蛛 F87 Pro 一代", "f87pro_map", "f87pro"),
        new(new[]{442}, "狼蛛 F108", "welnora_f108_map", "welnora-f108"),
        new(new[]{344}, "狼蛛 F99 Pro", "welnora_f99pro_map", "welnora-f99pro"),
        new(new[]{205,225,401,92}, "狼蛛 F75 一代", "welnora_f75_map", "welnora-f75"),
        new(new[]{164}, "狼蛛 F99", "welnora_f99_map", "welnora-f99"),
        new(new[]{289,290}, "莱奥伯格 Hi98C Pro", "leobog_hi98_map", "leobog-hi98"),
        new(new[]{202,319}, "莱奥伯格 Hi8", "leobog_hi8_map", "leobog-hi8"),
        new(new[]{162,155,163}, "莱奥伯格 Hi75", "leobog_hi75_map", "leobog-hi75"),
        new(new[]{434}, "三巨 SG75", "sg75_map", "sg75"),
        new(new[]{530}, "凌豹 K98", "lingbao_k98_map", "lingbao-k98"),
        new(new[]{794}, "阿斯盾 H75", "ausdom_h75_map", "ausdom-h75"),
        new(new[]{812}, "阿斯盾 H87+", "ausdom_h87plus_map", "ausdom-h87plus"),
        new(new[]{463}, "火星之钥 SCC100", "mxrskey_scc100_map", "mxrskey-scc100"),
        new(new[]{886}, "英菲克 K87 Pro", "f87pro_map", "inphic-k87pro"),
        new(new[]{388}, "GEEKZB Story65 R3", "geekzb_story65_map", "geekzb-story65"),
        new(new[]{827}, "惠普 GT75", "hp_gt75_map", "hp-gt75"),
    };

    /// <summary>
    /// Board ids of every model plus three extra ones, passed as the base constructor's pause list.
    /// </summary>
    static readonly string[] Shared = Models.Select(x => x.Board)
        .Concat(new[] { "k99v2", "mchose-g98", "kx75" }).ToArray();

    /// <summary>认出来的型号号存到 .&lt;id&gt;-model,下次没插键盘也能先认出板型</summary>
    static string ModelFile(string id) => Path.Combine(OnboardBackups.Dir, "." + id + "-model");

    /// <summary>
    /// Generic driver with no fixed model; the board is chosen from the model number once a session
    /// opens.
    /// </summary>
    public static readonly WelnoraK916Driver K916 = new WelnoraK916Driver("welnora-k916",
        "狼蛛 F87 Pro 一代 / F108 / F99 Pro / F75 / F99、莱奥伯格 Hi8 / Hi98C Pro / Hi75 等 BYTech K916 键盘(实验)",
        F87V1.Vid, F87V1.Pid, null, null, Shared,
        "只支持插线;读的时候先认型号;只改当前板载配置;层数按键盘实际读出");

    /// <summary>
    /// Fixed model with an empty number list, so Lookup never returns it and no model read is
    /// required.
    /// </summary>
    public static readonly WelnoraK916Driver I98 = new WelnoraK916Driver("kzzi-i98", "珂芝 i98(实验)", KzziI98.Vid, KzziI98.Pid, "Kzzi-i98",
        new WelnoraK916Model(Array.Empty<int>(), "珂芝 i98", "kzzi_i98_map", "kzzi-i98"), new[] { "kzzi-i98" },
        "只支持插线;写入中别拔线(520 字节包传一半断电可能卡死);只改当前板载配置");

    private WelnoraK916Driver(string id, string title, int vid, int pid, string? product, WelnoraK916Model? fixd, IEnumerable<string> pause, string note)
        : base(id, title, "k916", note, pause, false, new[] { 0, 1, 2, 4, 5, 6 }.Select(WelnoraK916.LayerDef).ToList())
    {
        this.vid = vid;
        this.pid = pid;
        this.product = product;
        this.fixd = fixd;
        if (fixd == null)
        {
            try
            {
                // Restores the last recognised model. A missing file, unreadable content or any
                // exception leaves it unknown. A stored number absent from Models sets
                // currentModel but leaves current null.
                if (File.Exists(ModelFile(id)) && int.TryParse(File.ReadAllText(ModelFile(id)), out var m))
                {
                    currentModel = m;
                    current = Lookup(m);
                }
            }
            catch { }
        }
    }

    readonly int vid, pid;
    readonly string? product;
    readonly WelnoraK916Model? fixd;
    WelnoraK916Model? current;
    int? currentModel;

    static WelnoraK916Model? Lookup(int m) => Models.FirstOrDefault(x => x.Model.Contains(m));

    /// <summary>
    /// Example: model 267 gives "010b".
    /// </summary>
    protected override string ModelTag => fixd != null ? Id : (currentModel is int m ? m.ToString("x4") : "unknown");

    public override bool Matches(int v, int p, string prod)
    {
        if (v != vid || p != pid) return false;
        // A fixed model accepts the device when the driver has no product name, the device reports
        // a blank name, or the normalized names are equal.
        if (fixd != null)
            return product == null || WelnoraOBHid.Norm(prod).Length == 0 || WelnoraOBHid.Norm(prod) == WelnoraOBHid.Norm(product);
        // When a model hint exists, only numbers listed in Models match.
        if (WelnoraOB.ModelHint(v, p) is int m) return Lookup(m) != null;
        return true; // 通用型号:插着就让界面接下来读型号去认
    }

    /// <summary>
    /// Null until a generic driver has recognised its model.
    /// </summary>
    protected override WelnoraOBMap? KeyMap() => (fixd ?? current) is WelnoraK916Model mm ? WelnoraOBMap.Load(mm.Map) : null;

    protected override IWelnoraOBSession MakeSession(Action<string> log)
    {
        var s = new WelnoraK916Session(vid, pid, product, Title, log);
        if (fixd == null)
        {
            // The session is disposed before throwing so the HID port is released.
            if (s.Model is not int m) { s.Dispose(); throw OnboardException.Refused("读不到型号号(官方驱动开着?),先不开放"); }
            var known = Lookup(m);
            if (known == null) { s.Dispose(); throw OnboardException.Refused($"型号 0x{m:X4} 的键位还没核对过(迈从 K99 V2 / G98 / KX75 / GX87 由迈从那组驱动管),先不开放"); }
            current = known;
            currentModel = m;
            // A failed save is ignored and only loses early recognition next time.
            try { File.WriteAllText(ModelFile(Id), m.ToString()); } catch { }
            log("[改键] 认出 " + known.Title);
        }
        return s;
    }

    // 界面显型号名,认不出型号时退回设备名
    protected override string DisplayName(IWelnoraOBSession s) => (fixd is WelnoraK916Model mm ? mm.Title : current?.Title) ?? s.DeviceName;
}
