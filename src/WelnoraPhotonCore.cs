/*
 * Reads and writes the keymap stored on photonLink keyboards over a HID port. The session
 * constructor opens the device and runs Handshake, which takes the row and column counts from the
 * SYNC reply and builds cellOf, the map from slot number to key cell that every later read and
 * write goes through. Each request passes through Ask, which stamps a rolling session byte, checks
 * the packet against the version's allow-list and retries up to three times. Layers probes and
 * caches the layers that exist, and WriteLayer refuses any layer missing from that cache, so
 * Layers must run before WriteLayer.
 */
using HidSharp;
using static DeviceBattery.WelnoraOB;
namespace DeviceBattery;

internal sealed class WelnoraPhotonSession : IWelnoraOBSession
{
    private readonly WelnoraOBPort port;
    private readonly PhotonVer ver;
    private readonly Action<string> log;
    /// <summary>
    /// The session byte stays in 1..254; Ask advances it before every attempt so that each retry
    /// carries a new value.
    /// </summary>
    private byte sid = (byte)Random.Shared.Next(1, 255);
    private byte[] syncRaw = [];
    private readonly Dictionary<int, (int R, int C)> cellOf = [];
    private int rows, cols;

    public int Width => 2;
    public int SlotCount { get; private set; }
    public string DeviceName { get; }
    public string Serial { get; }
    public int Vid { get; }
    public int Pid { get; }

    /// <summary>
    /// If the handshake throws, the port is disposed before the exception is rethrown, so a failed
    /// open does not keep the device handle.
    /// </summary>
    public WelnoraPhotonSession(WelnoraPhotonModel m, Action<string> log)
    {
        var dev = WelnoraOBHid.Find(m.Vid, m.Pid, 0xFF000001u, 65, null, m.Name)
                  ?? throw OnboardException.NoDevice(m.Title + "(插线,FF00 设置接口)");
        port = new WelnoraOBPort(dev);
        ver = m.Ver; Vid = m.Vid; Pid = m.Pid;
        Serial = WelnoraOBHid.Serial(dev);
        this.log = log;
        // Falls back to the model title when the HID product name is empty after trimming.
        DeviceName = OnboardHid.Name(dev).Trim() is { Length: > 0 } n ? n : m.Title;
        try { Handshake(); }
        catch { port.Dispose(); throw; }
        log($"[改键] 打开 {DeviceName}(photonLink {(ver == PhotonVer.V121 ? "1.2.1" : "1.5.6")},{rows} 行 × {cols} 列)");
    }

    public void Dispose() => port.Dispose();

    /// <summary>
    /// Works on a copy so that the caller's packet keeps its original first byte. The packet must
    /// be at least 64 bytes long, because the call copies 64 bytes into a 65-byte frame whose byte
    /// 0 stays zero. Replies come back with that leading byte removed.
    /// </summary>
    private byte[] Ask(byte[] p0, double timeout = 0.8)
    {
        var p = (byte[])p0.Clone();
        for (var i = 0; i < 3; i++)
        {
            // For example, a session byte of 254 wraps to 254 % 254 + 1 = 1, and 253 becomes 254.
            sid = (byte)(sid % 254 + 1);
            p[0] = sid;
            if (!Allowed(p)) throw OnboardException.Refused("photon 白名单拦下 " + Hex(p, 10));
            var frame = new byte[65];
            Array.Copy(p, 0, frame, 1, 64);
            var r = port.Ask(frame, timeout, x => x.Length > 1 && WelnoraPhoton.IsReply(ver, x[1..], p));
            if (r != null) return r[1..];
        }
        throw OnboardException.Timeout("photon " + Hex(p0.Skip(1), 3));
    }

    private bool Allowed(byte[] p) => WelnoraPhoton.Allowed(ver, p);

    private void Handshake()
    {
        var si = Ask(WelnoraPhoton.Sync(ver, 1));
        syncRaw = [.. si.Take(64)];
        // The SYNC reply keeps the row and column counts at different offsets depending on the
        // protocol version.
        var (ri, ci) = ver != PhotonVer.V121 ? (49, 50) : (56, 57);
        // Rows are accepted only in 1..16 and columns only in 1..32, and the length check makes
        // sure both offsets exist in the reply.
        if (si.Length <= ci || si[ri] == 0 || si[ri] > 16 || si[ci] == 0 || si[ci] > 32)
            throw OnboardException.Refused("SYNC 读不出行列数(" + Hex(si, 60) + "),先不开放");
        rows = si[ri]; cols = si[ci];
        if (ver == PhotonVer.V121)
        {
            // 键表固定 17 列。
            if (cols > 17) throw OnboardException.Refused($"列数 {cols} 超过键表的 17 列");
            // Slot = row × 17 + column; for example, row 2, column 3 becomes slot 37. Slots past
            // the real column count in a row have no cell and stay zero in ReadLayer.
            for (var r = 0; r < rows; r++) for (var c = 0; c < cols; c++) cellOf[r * 17 + c] = (r, c);
            SlotCount = rows * 17;
            return;
        }
        // 一行一行读灯掩码,和实测表比对后再定槽号。
        var masks = new byte[rows][];
        for (var r = 0; r < rows; r++)
        {
            var rm = Ask(WelnoraPhoton.Mask(1, r));
            if (rm.Length < 5 + cols) throw OnboardException.Timeout($"第 {r} 行灯掩码");
            // Each row reply carries one mask byte per column, starting at offset 5.
            masks[r] = rm[5..(5 + cols)];
        }
        if (masks.Length != WelnoraPhoton.Win60Masks.Length || !masks.Zip(WelnoraPhoton.Win60Masks).All(x => Eq(x.First, x.Second)))
            throw OnboardException.Refused("灯掩码和 Peldera 实测表不一样,槽号会错位,先不开放");
        // Slot numbers follow the order of the cells that CellsFromMasks returns for the table
        // that matched.
        var cells = WelnoraPhoton.CellsFromMasks(masks);
        for (var i = 0; i < cells.Count; i++) cellOf[i] = cells[i];
        SlotCount = cellOf.Count;
    }

    public byte[] Info() => syncRaw;

    /// <summary>
    /// Caches the result of Layers and acts as the gate for WriteLayer.
    /// </summary>
    private List<WelnoraOBLayerDef>? probed;

    public List<WelnoraOBLayerDef> Layers()
    {
        if (probed != null) return probed;
        var r = new List<WelnoraOBLayerDef>();
        for (var code = 0; code <= 3; code++)
        {
            byte[] a, b;
            // Each layer is read twice and the two reads must match, so an unstable read is
            // refused instead of being trusted.
            try { a = ReadLayer(code); b = ReadLayer(code); }
            catch
            {
                // 主层读不回来就不敢往下写了;Fn 层读不到算了。
                if (code == 0) throw OnboardException.Refused("主层读不回,先不开放写进键盘");
                continue;
            }
            if (!Eq(a, b)) throw OnboardException.Refused($"层 {code} 两遍读出来不一样,读得不稳定,先不开放");
            if (a.All(x => x == 0))
            {
                if (code == 0) throw OnboardException.Refused("主层是空的");
                continue;
            }
            r.Add(new WelnoraOBLayerDef(code, code == 0 ? "主层" : $"Fn{code} 层", false, code == 0 ? null : 0));
        }
        log($"[改键] photonLink 探到 {r.Count} 层");
        return probed = r;
    }

    public byte[] ReadLayer(int code)
    {
        // Each slot takes two bytes, high byte first, laid out in slot order.
        var slots = new byte[SlotCount * 2];
        var row = new ushort[rows][];
        for (var r = 0; r < rows; r++)
        {
            var p = WelnoraPhoton.Row(ver, 1, code, r) ?? throw OnboardException.Refused("层 / 行越界");
            var x = Ask(p);
            if (x.Length < 5 + 2 * cols) throw OnboardException.Timeout($"层 {code} 第 {r} 行回包太短");
            // Column c uses reply bytes 5 + 2c (high) and 6 + 2c (low); for example, 0x00 and 0x04
            // give 0x0004.
            row[r] = Enumerable.Range(0, cols).Select(c => (ushort)((x[5 + 2 * c] << 8) | x[6 + 2 * c])).ToArray();
        }
        foreach (var (s, cell) in cellOf)
        {
            var v = row[cell.R][cell.C];
            slots[s * 2] = (byte)(v >> 8);
            slots[s * 2 + 1] = (byte)(v & 0xFF);
        }
        return slots;
    }

    /// <summary>
    /// This protocol provides no default layer and no extra blobs.
    /// </summary>
    public byte[]? ReadDefaults(int code) => null;
    public List<WelnoraOBBlob> Extras(Action<string> log) => [];

    public void WriteLayer(int code, byte[] old, byte[] neu, List<int> slots, Action<string> log)
    {
        if (probed?.Any(x => x.Code == code) != true)
            throw OnboardException.Refused($"层 {code} 没探到,不写");
        // Checks run inside the loop, so a refusal at one slot happens after the earlier slots in
        // the list have already been written.
        foreach (var s in slots)
        {
            (int R, int C) cell;
            if (!cellOf.TryGetValue(s, out cell)) throw OnboardException.Refused($"槽 {s} 没有行列,不写");
            var o = (ushort)((old[s * 2] << 8) | old[s * 2 + 1]);
            var n = (ushort)((neu[s * 2] << 8) | neu[s * 2 + 1]);
            // Both the old and the new code must be editable, so a special key is neither
            // overwritten nor written in.
            if (!WelnoraPhoton.Editable(o) || !WelnoraPhoton.Editable(n)) throw OnboardException.Refused($"槽 {s} 是特殊键,不写");
            var p = WelnoraPhoton.Write(ver, 1, code, cell.R, cell.C, n) ?? throw OnboardException.Refused("组包被拦");
            log($"[改键] photon 写层 {code} 行 {cell.R} 列 {cell.C}:{o:X4} → {n:X4}");
            // Writes get a timeout of 1 instead of the default 0.8.
            Ask(p, 1);
        }
    }

    /// <summary>
    /// A slot's raw value is exactly two bytes, big-endian; any other length maps to an empty key.
    /// </summary>
    public MKKey ToMK(byte[] raw, int slot, int layer, byte[] defaultRaw) => raw.Length != 2 ? MKKey.Empty : WelnoraPhoton.ToMK((ushort)((raw[0] << 8) | raw[1]));
    public byte[]? FromMK(MKKey k, int slot, int layer, byte[] defaultRaw) => WelnoraPhoton.FromMK(k) is { } v ? [(byte)(v >> 8), (byte)(v & 0xFF)] : null;
    public bool RawEditable(byte[] raw) => raw.Length == 2 && WelnoraPhoton.Editable((ushort)((raw[0] << 8) | raw[1]));
}

internal sealed class WelnoraPhotonDriver : WelnoraOBDriver, IOnboardKeymapDriver
{
    private readonly WelnoraPhotonModel m;
    public bool SupportsCombo => false;
    /// <summary>
    /// Declares layers 0 to 3, the same range that the session's Layers probes.
    /// </summary>
    public WelnoraPhotonDriver(WelnoraPhotonModel m) : base("photon-" + m.Id, m.Title + "(实验)", "photon",
        "只支持插线;只改当前板载配置;组合键 / 禁用暂不支持",
        m.Boards,
        false, [.. Enumerable.Range(0, 4).Select(i => new WelnoraOBLayerDef(i, i == 0 ? "主层" : $"Fn{i} 层", false, i == 0 ? null : 0))]) => this.m = m;

    public override bool Matches(int vid, int pid, string product) =>
        vid == m.Vid && pid == m.Pid && (m.Name == null || m.Name(WelnoraOBHid.Norm(product)));

    protected override WelnoraOBMap KeyMap() => WelnoraOBMap.Load(m.Map);
    protected override IWelnoraOBSession MakeSession(Action<string> log) => new WelnoraPhotonSession(m, log);
}
