/*
 * Builds and checks the 64-byte AA-framed packets used to read and write a keyboard's onboard key
 * table over HID, then runs them. The table holds 128 four-byte slots (512 bytes) and is moved in
 * 56-byte chunks. For each chunk the session sends one frame and waits for a 0x55 reply that
 * echoes the command and address, then gathers the reply's data bytes in address order. Slots are
 * sorted into kinds, decoded into MKKey values and encoded back, and an all-zero cell means the
 * factory default. The driver plugs the session into the shared backup, validate and write flow,
 * and adds its own device matching and a sanity check on the main layer it reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using HidSharp;

namespace DeviceBattery;

internal static partial class WelnoraHfd
{
    /// <summary>
    /// Packet accepts only the read commands (info, keys, Fn keys and the two default tables) and
    /// the two write commands.
    /// </summary>
    public const byte CmdInfo = 0x10, GetKey = 0x12, GetFn = 0x16, GetDefFn = 0x1c, GetDefKey = 0x1f,
        SetKey = 0x22, SetFn = 0x26;
    /// <summary>
    /// Table is Slots × 4 bytes (128 × 4 = 512). Per is the most payload bytes one packet carries,
    /// and Len is the packet size.
    /// </summary>
    public const int Table = 512, Slots = 128, Per = 56, Len = 64;

    /// <summary>
    /// Packet sorts commands with these sets: write commands must carry exactly n data bytes, and
    /// read commands must carry none.
    /// </summary>
    private static readonly HashSet<byte> Reads = new() { CmdInfo, GetKey, GetFn, GetDefFn, GetDefKey };
    private static readonly HashSet<byte> Writes = new() { SetKey, SetFn };

    /// <summary>
    /// Any command in this set is refused by Packet, even if it is also in Reads or Writes.
    /// </summary>
    public static readonly HashSet<byte> Forbidden = new()
        { 0x0f, 0x4f, 0x21, 0x23, 0x24, 0x25, 0x2a, 0x2b, 0x2d, 0x30, 0x31, 0x34, 0x36, 0x40, 0x41,
          0x42, 0x50, 0x51, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69, 0x6a, 0x80, 0x81, 0x82, 0x83, 0x84,
          0x85, 0x86, 0x01, 0x02, 0x15 };

    /// <summary>拼一包。data 为 null 读;长度不对、越界、读带数据、写长度不符一律 null。</summary>
    public static byte[]? Packet(byte cmd, int n, int addr, bool last, byte[]? data = null)
    {
        if (Forbidden.Contains(cmd) || (!Reads.Contains(cmd) && !Writes.Contains(cmd))) return null;
        // Addresses must fall on chunk boundaries (multiples of 56), so address 10 is refused.
        if (n < 1 || n > Per || addr < 0 || addr % Per != 0) return null;
        // The info command is allowed only at address 0 with no data, and it skips the
        // table-length check.
        if (cmd == CmdInfo) { if (addr != 0 || data != null) return null; }
        else if (addr + n > Table) return null;
        if (Writes.Contains(cmd)) { if (data == null || data.Length != n) return null; }
        else if (data != null) return null;
        var b = new byte[Len];
        // The address is stored little-endian in bytes 3–4. For example, address 504 gives 248 and
        // 1. Bytes 5 and 7 stay zero.
        b[0] = 0xaa; b[1] = cmd; b[2] = (byte)n; b[3] = (byte)(addr & 0xff); b[4] = (byte)(addr >> 8);
        // Byte 6 marks the final chunk of a transfer.
        b[6] = (byte)(last ? 1 : 0);
        // The payload starts at byte 8. Since n is at most 56, it ends by byte 63.
        if (data != null) Array.Copy(data, 0, b, 8, data.Length);
        return b;
    }

    /// <summary>
    /// Byte 2 (the count) is not compared, so only the marker, the command and the address have to
    /// match.
    /// </summary>
    public static bool IsReply(byte[] r, byte cmd, int addr) =>
        r.Length >= 8 && r[0] == 0x55 && r[1] == cmd && r[3] == (byte)(addr & 0xff) && r[4] == (byte)(addr >> 8);

    /// <summary>总长拆成 56 字节一包:(地址, 本包字节数, 是否最后一包)。</summary>
    public static List<(int Addr, int N, bool Last)> Chunks(int total = Table)
    {
        var r = new List<(int, int, bool)>();
        // With total 512 this gives addresses 0, 56, …, 504. That is ten chunks: nine of 56 bytes
        // and a last one of 8 bytes, flagged Last because 504 + 56 ≥ 512. A total of 0 gives an
        // empty list.
        for (var a = 0; a < total; a += Per)
            r.Add((a, Math.Min(Per, total - a), a + Per >= total));
        return r;
    }

    public enum Kind { Deflt, Key, Media, Special }

    /// <summary>4 字节槽的类型:全 0 是出厂默认;首字节 2 是键码;首字节 3 是媒体键用法码。</summary>
    public static Kind KindOf(byte[] r) =>
        r.Length != 4 ? Kind.Special
        : r.All(x => x == 0) ? Kind.Deflt
        : (r[0] == 2 && r[1] == 0 && r[3] == 0) ? Kind.Key
        : (r[0] == 3 && r[3] == 0 && (r[1] != 0 || r[2] != 0)) ? Kind.Media
        : Kind.Special;

    /// <summary>槽的显式内容解码成 MKKey;Special 走共享解码;没有显式内容返回 null。</summary>
    public static MKKey? ExplicitMK(byte[] r) => KindOf(r) switch
    {
        Kind.Key => r[2] == 0 ? MKKey.Disabled : MKKey.Key(r[2]),
        Kind.Media => MKKey.Media(r[2] << 8 | r[1]),
        Kind.Special => WelnoraMK.Special(r),
        _ => null,
    };

    /// <summary>逻辑键编码回 4 字节;编不出来返回 null(跳格)。</summary>
    public static byte[]? FromMK(MKKey k)
    {
        if (k.Type == 0x10)
        {
            // With no Code1, Code2 goes straight into byte 2 as the keycode. Disabled encodes as
            // [2,0,0,0].
            if (k.Code1 == 0) return [0x02, 0x00, k.Code2, 0x00];
            // With only Code1 set, ModUsage turns it into a single keycode. For example,
            // MKKey(0x10,0x10,0) becomes [2,0,0xE4,0]. When both codes are nonzero, as in
            // Key(4,1), the key cannot be stored and falls through to null.
            if (k.Code2 == 0 && WelnoraMK.ModUsage(k.Code1) is { } m) return [2, 0, (byte)m, 0];
        }
        else if (k.Type == 0x30)
        {
            // The usage is split low byte first. For example, 402 = 0x192 gives [3,0x92,0x01,0]. A
            // zero usage cannot be encoded.
            var m = k.Code2 << 8 | k.Code1;
            if (m != 0) return [0x03, (byte)(m & 0xff), (byte)(m >> 8), 0x00];
        }
        // A null result tells the caller the key has no four-byte form.
        return null;
    }

    /// <summary>自检。</summary>
    public static List<string> SelfTest()
    {
        // Pad widens an expected 8-byte header (plus payload) to a full 64-byte packet so it can
        // be compared with Packet's output.
        byte[] Pad(byte[] g) { var b = new byte[Len]; Array.Copy(g, b, g.Length); return b; }
        bool E(byte[]? x, byte[] y) => x is not null && x.AsSpan().SequenceEqual(y);
        // Each failed check adds its label, so an empty list means every check passed.
        var bad = new List<string>();
        if (!E(Packet(GetKey, Per, 0, false), Pad([0xaa, 0x12, Per, 0, 0, 0, 0, 0]))) bad.Add("HFD 读主层首包");
        if (!E(Packet(GetFn, 8, 504, true), Pad([0xaa, 0x16, 8, 248, 1, 0, 1, 0]))) bad.Add("HFD 读 Fn 层末包");
        var pay = Enumerable.Range(1, Per).Select(x => (byte)x).ToArray();
        if (!E(Packet(SetKey, Per, Per, false, pay), Pad([0xaa, 0x22, Per, Per, 0, 0, 0, 0, .. pay])))
            bad.Add("HFD 写主层第二包");
        if (Packet(CmdInfo, Per, 0, true) == null) bad.Add("HFD 0x10 被拦");
        // 0x99 is in no set, so it checks that unknown commands are refused as well as forbidden
        // ones.
        foreach (var c in new byte[] { 0x0f, 0x4f, 0x25, 0x23, 0x21, 0x15, 0x01, 0x02, 0x80, 0x99 })
            if (Packet(c, 8, 0, true) != null || Packet(c, 8, 0, true, new byte[8]) != null)
                bad.Add($"HFD 0x{c:X2} 没拦");
        if (Packet(SetKey, 8, 504, true, [1, 2, 3]) != null) bad.Add("HFD 写长度不符没拦");
        if (Packet(GetKey, 8, 504, true, new byte[8]) != null) bad.Add("HFD 读带数据没拦");
        if (Packet(GetKey, Per, 504, true) != null || Packet(GetKey, 57, 0, true) != null ||
            Packet(GetKey, 8, 10, true) != null) bad.Add("HFD 越界没拦");
        var c512 = Chunks();
        if (c512.Count != 10 || c512[^1] != (504, 8, true) || c512.Take(9).Any(x => x.Last))
            bad.Add("HFD 分包");
        if (!IsReply([0x55, GetKey, Per, Per, 0, 0, 0, 0], GetKey, Per) ||
            IsReply([0x55, GetKey, Per, 0, 0, 0, 0, 0], GetKey, Per))
            bad.Add("HFD 回包匹配");
        if (ExplicitMK([2, 0, 4, 0]) != MKKey.Key(4) || ExplicitMK([3, 0xe9, 0, 0]) != MKKey.Media(233) ||
            ExplicitMK([0, 0, 0, 0]) is not null || ExplicitMK([0x0d, 0, 0, 1])?.Editable is not false)
            bad.Add("HFD 解码");
        if (!E(FromMK(MKKey.Key(4)), [2, 0, 4, 0]) || !E(FromMK(MKKey.Media(402)), [3, 146, 1, 0]) ||
            FromMK(MKKey.Key(4, 1)) != null || !E(FromMK(new MKKey(0x10, 0x10, 0)), [2, 0, 0xe4, 0]) ||
            !E(FromMK(MKKey.Disabled), [2, 0, 0, 0]))
            bad.Add("HFD 编码");
        return bad;
    }
}

internal sealed class WelnoraHfdSession : IWelnoraOBSession
{
    /// <summary>
    /// Each slot is 4 bytes, which matches the Cell(…, 4) slicing used below.
    /// </summary>
    public int Width => 4;
    public int SlotCount => WelnoraHfd.Slots;
    public string DeviceName { get; }
    public string Serial { get; }
    public int Vid { get; }
    public int Pid { get; }

    private readonly WelnoraOBPort port;
    private readonly WelnoraOBMap map;
    private readonly Action<string> log;
    /// <summary>
    /// Layers whose default-table read has failed. For these layers, ReadDefaults returns null
    /// without contacting the device again for the rest of the session.
    /// </summary>
    private readonly HashSet<int> noDefaults = [];

    public WelnoraHfdSession(WelnoraHfdModel m, WelnoraOBMap map, Action<string> log)
    {
        HidDevice? dev = null;
        // Product ids are tried in the model's order, and the first device found is used.
        foreach (var pid in m.Pids)
        {
            dev = WelnoraOBHid.Find(m.Vid, pid, 0xFF680061u, 65, null, m.Name);
            if (dev != null) break;
        }
        if (dev == null) throw OnboardException.NoDevice(m.Title + "(插线,FF68 设置接口)");
        port = new WelnoraOBPort(dev);
        this.map = map;
        this.log = log;
        // Falls back to the model title when the device reports a blank name.
        DeviceName = OnboardHid.Name(dev).Trim() is { Length: > 0 } n ? n : m.Title;
        Serial = WelnoraOBHid.Serial(dev);
        // Pid comes from the device actually opened, which may not be the first id listed.
        Vid = m.Vid; Pid = dev.ProductID;
        log($"[改键] 打开 {DeviceName}(HFD AA 帧)");
    }

    public void Dispose() => port.Dispose();

    private byte[] Xfer(byte cmd, int total, byte[]? data = null, double timeout = 0.5, int tries = 4)
    {
        var outp = new List<byte>();
        // The info command is always a single 56-byte read at address 0, whatever total is.
        var parts = cmd == WelnoraHfd.CmdInfo ? new List<(int, int, bool)> { (0, WelnoraHfd.Per, true) } : WelnoraHfd.Chunks(total);
        foreach (var (addr, n, last) in parts)
        {
            // Write data is sliced at each chunk's address, so data must be at least total bytes
            // long.
            var seg = data == null ? null : data.AsSpan(addr, n).ToArray();
            var req = WelnoraHfd.Packet(cmd, n, addr, last, seg);
            if (req == null) throw OnboardException.Refused($"0x{cmd:X2} 组包被拦");
            // The 65-byte output report leaves byte 0 as zero and carries the packet in bytes
            // 1–64. Replies have their first byte stripped the same way before matching.
            var f = new byte[65];
            Array.Copy(req, 0, f, 1, 64);
            byte[]? r = null;
            // Makes up to `tries` attempts, each waiting up to `timeout`. A reply counts only if
            // it echoes this command and this chunk's address, so replies meant for other chunks
            // are ignored.
            for (var i = 0; i < tries && r == null; i++)
                r = port.Ask(f, timeout, x => x.Length > 1 && WelnoraHfd.IsReply(x[1..], cmd, addr));
            if (r == null) throw OnboardException.Timeout($"0x{cmd:X2} 地址 {addr}");
            r = r[1..];
            // Only reads collect data, so a write returns an empty array.
            if (data == null)
            {
                if (r.Length < 8 + n) throw OnboardException.Timeout($"0x{cmd:X2} 回包太短");
                // Bytes 8 to 8+n of each reply are appended in chunk order, so a 512-byte read
                // returns the table in address order.
                outp.AddRange(r.AsSpan(8, n).ToArray());
            }
        }
        return [.. outp];
    }

    public byte[]? Info() => Xfer(WelnoraHfd.CmdInfo, WelnoraHfd.Per, timeout: 0.5, tries: 4);

    /// <summary>
    /// These are the same two layers the driver passes to its base class.
    /// </summary>
    public List<WelnoraOBLayerDef> Layers() =>
        [new WelnoraOBLayerDef(0, "主层"), new WelnoraOBLayerDef(1, "Fn 层", false, 0)];

    public byte[] ReadLayer(int code)
    {
        if (code is not (0 or 1)) throw OnboardException.Refused("层号越界");
        return Xfer(code == 0 ? WelnoraHfd.GetKey : WelnoraHfd.GetFn, WelnoraHfd.Table, timeout: 0.5, tries: 4);
    }

    public byte[]? ReadDefaults(int code)
    {
        if (code is not (0 or 1) || noDefaults.Contains(code)) return null;
        try
        {
            // Uses a longer timeout and fewer attempts than ordinary reads.
            return Xfer(code == 0 ? WelnoraHfd.GetDefKey : WelnoraHfd.GetDefFn, WelnoraHfd.Table, timeout: 1, tries: 2);
        }
        catch (Exception e)
        {
            // The failure is remembered and logged, and null is returned instead of throwing.
            noDefaults.Add(code);
            log($"[改键] HFD {(code == 0 ? "主层" : "Fn 层")}出厂默认表读不到({e.Message})");
            return null;
        }
    }

    public List<WelnoraOBBlob> Extras(Action<string> log) => [];

    public void WriteLayer(int code, byte[] old, byte[] neu, List<int> slots, Action<string> log)
    {
        if (code is not (0 or 1) || old.Length != WelnoraHfd.Table || neu.Length != WelnoraHfd.Table)
            throw OnboardException.Refused("整表必须 512 字节");
        // The whole table is written, so every slot not listed must be byte-identical in old and
        // new.
        for (var i = 0; i < WelnoraHfd.Slots; i++)
            if (!slots.Contains(i) && !WelnoraOB.Eq(WelnoraOB.Cell(old, i, 4), WelnoraOB.Cell(neu, i, 4)))
                throw OnboardException.Refused($"键 {i} 不在改动里却不同,不写");
        // A listed slot is refused if either its old or new cell is Special, so special entries
        // are never overwritten or created.
        foreach (var s in slots)
            if (!RawEditable(WelnoraOB.Cell(neu, s, 4)) || !RawEditable(WelnoraOB.Cell(old, s, 4)))
                throw OnboardException.Refused($"键 {s} 是特殊键,不写");
        log($"[改键] HFD 写{(code == 0 ? "主层" : "Fn 层")}整表,改 {slots.Count} 格:{string.Join(",", slots)}");
        // Sends all ten chunks even when only one slot changed.
        Xfer(code == 0 ? WelnoraHfd.SetKey : WelnoraHfd.SetFn, WelnoraHfd.Table, data: neu, timeout: .5, tries: 4);
        WelnoraOB.Sleep(0.1);
    }

    public MKKey ToMK(byte[] raw, int slot, int layer, byte[]? defaultRaw)
    {
        // Precedence is the explicit cell, then the default table's cell, then (main layer only)
        // the key-map code. An all-zero cell with none of these becomes Empty.
        if (WelnoraHfd.ExplicitMK(raw) is { } k) return k;
        if (defaultRaw != null && WelnoraHfd.ExplicitMK(defaultRaw) is { } d) return d;
        if (layer == 0 && map?.Codes.TryGetValue(slot, out var code) == true && code > 0)
            return MKKey.Key(code);
        return MKKey.Empty;
    }

    public byte[]? FromMK(MKKey k, int slot, int layer, byte[]? defaultRaw)
    {
        // When the key equals the slot's default, an all-zero cell is written so the slot returns
        // to its factory default instead of holding an explicit copy.
        if (defaultRaw != null && WelnoraHfd.ExplicitMK(defaultRaw) is { } d && d == k) return new byte[4];
        // Without a default table, the main layer's key-map code serves as the default.
        if (defaultRaw == null && layer == 0 && map?.Codes.TryGetValue(slot, out var code) == true &&
            code > 0 && MKKey.Key(code) == k)
            return new byte[4];
        return WelnoraHfd.FromMK(k);
    }

    public bool RawEditable(byte[] raw) =>
        WelnoraHfd.KindOf(raw) is WelnoraHfd.Kind.Deflt or WelnoraHfd.Kind.Key or WelnoraHfd.Kind.Media;
}

/// <summary>
/// HFD 协议键盘:复用 WelnoraOBDriver 的备份/校验/写入流程,只是整表读取/写入/解码换成本类的做法。
/// 只支持插线;主层 + Fn 层;组合键不支持。
/// </summary>
internal sealed class WelnoraHfdDriver : WelnoraOBDriver, IOnboardKeymapDriver
{
    private readonly WelnoraHfdModel m;

    public bool SupportsCombo => false;

    public WelnoraHfdDriver(WelnoraHfdModel m) : base(
        "welnora-hfd-" + m.Id, m.Title + "(实验)", "hfd", "只支持插线;主层 + Fn 层;组合键不支持(这套固件单键没有修饰位)",
        m.Boards, true, [new WelnoraOBLayerDef(0, "主层"), new WelnoraOBLayerDef(1, "Fn 层", false, 0)])
        => this.m = m;

    public override bool Matches(int vid, int pid, string product)
    {
        // Both vendor id and product id must match. A model with no name test then matches on ids
        // alone.
        if (vid != m.Vid || !m.Pids.Contains(pid)) return false;
        if (m.Name == null) return true;
        var n = WelnoraOBHid.Norm(product);
        // If the product string normalizes to empty, the names of attached devices with this
        // vid/pid on the same interface are tested instead, and the model matches if any of them
        // passes.
        return n.Length > 0 ? m.Name(n) : WelnoraOBHid.Names(vid, pid, 0xFF680061u).Any(m.Name);
    }

    protected override WelnoraOBMap? KeyMap() => WelnoraOBMap.Load(m.Map);
    protected override IWelnoraOBSession MakeSession(Action<string> log) => new WelnoraHfdSession(m, KeyMap()!, log);

    protected override void Validate(WelnoraOBBackup b, IWelnoraOBSession s)
    {
        // When the backup holds a default table for layer code 0, the base validation is used.
        // Otherwise the main layer is checked below.
        if (b.Defaults?.Any(x => x.Code == 0) == true) { base.Validate(b, s); return; }
        var map = KeyMap() ?? throw OnboardException.Refused("没找到这块键盘的键位表");
        var l0 = b.Layer(0) ?? throw OnboardException.Refused("没有读到主层");
        // 按键类型解码不开的格子多了,说明读出来不是这个情形的表:不开放。
        var bad = map.Slots.Count(i => WelnoraHfd.KindOf(WelnoraOB.Cell(l0, i, 4)) == WelnoraHfd.Kind.Special &&
                                       l0[i * 4] is 0 or (>= 0x10 and < 0x80));
        // A "bad" cell is one that is Special and whose first byte is 0 or 0x10–0x7F. The limit
        // uses integer division: with 87 slots it is 8, so 9 bad cells refuse.
        if (bad > map.Slots.Length / 10) throw OnboardException.Refused($"主层读出来像乱码({bad} 格类型不认得),先不开放");
    }
}
