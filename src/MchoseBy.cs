/*
 * Builds, filters and parses the 520-byte feature reports used to read a model code and to read or
 * write one of three 126-cell key layers, and converts each 4-byte cell to and from MKKey. The
 * packet builders define the shapes that Allowed accepts, and the link layer calls Allowed before
 * every send, so only the exact query and read packets and well-formed write packets pass. Replies
 * go through LayerData or PsdOf, which accept them with or without a leading report ID. Check vets
 * a default layer against a key table, and SelfTest exercises all of this plus the model table and
 * backup JSON, returning failure messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Utility;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeviceBattery;

internal static class MchoseBy
{
    public const int LayerCount = 3;
    public const int Cells = 126;
    /// <summary>
    /// 126 cells of 4 bytes each give the 504 data bytes of one layer.
    /// </summary>
    public const int DataLen = 504;
    /// <summary>
    /// 8 header bytes, 504 data bytes, 6 zero bytes and a 2-byte tail add up to 520.
    /// </summary>
    public const int ReportLen = 520;

    /// <summary>
    /// Fixed five bytes that follow the command and layer in read and write packets and are echoed
    /// at the same offsets in read replies; LayerData rejects replies where they differ.
    /// </summary>
    static readonly byte[] Head = { 0, 1, 0, 248, 1 };

    static byte[] Pad(params byte[] p)
    {
        // Zero-filled 520-byte report with p copied to the front; callers here pass 8 bytes, and a
        // p longer than 520 would make Array.Copy throw.
        var a = new byte[ReportLen];
        Array.Copy(p, a, p.Length);
        return a;
    }

    // ===== 组包 =====

    /// <summary>读型号(82),PSD 在回包 8..13。</summary>
    public static byte[] ModelQuery(byte rid) =>
        Pad(rid, 0x82, 0x01, 0x00, 0x01, 0x00, 0x06, 0x00);

    /// <summary>读一层:83、层号、固定头,其余补零</summary>
    public static byte[]? ReadPacket(byte rid, int layer) =>
        layer is >= 0 and < LayerCount ? Pad([rid, 0x83, (byte)layer, .. Head]) : null;

    /// <summary>写一层:03、层号、固定头、504 字节层数据,尾巴是 6 个 00 再接 5A A5。</summary>
    public static byte[]? WritePacket(byte rid, int layer, byte[] data) =>
        layer is >= 0 and < LayerCount && data != null && data.Length == DataLen
            ? [rid, 0x03, (byte)layer, .. Head, .. data, 0, 0, 0, 0, 0, 0, 0x5A, 0xA5]
            : null;

    /// <summary>只放行 82 读型号、83 读层、03 写层,长度 520、RID 对,其他一律不发</summary>
    public static bool Allowed(byte[] p, byte rid)
    {
        // A null packet, a wrong length or a wrong report ID fails before the command byte is
        // examined.
        if (p == null || p.Length != ReportLen || p[0] != rid) return false;
        switch (p[1])
        {
            case 0x82:
                // Query and read packets must match the builders byte for byte, so any nonzero
                // byte after the header is refused.
                return p.AsSpan().SequenceEqual(ModelQuery(rid));
            case 0x83:
                // p[2] is tested first, so ReadPacket cannot return null here; a 0x83 packet for
                // layer 3 or higher is refused.
                return p[2] < LayerCount && p.AsSpan().SequenceEqual(ReadPacket(rid, p[2]));
            case 0x03:
                // Write packets carry arbitrary layer data at 8..511, so only the layer, header,
                // the six zero bytes at 512..517 and the 5A A5 tail are checked.
                return p[2] < LayerCount
                    && p.AsSpan(3, 5).SequenceEqual(Head)
                    && p.Skip(512).Take(6).All(b => b == 0)
                    && p[518] == 0x5A && p[519] == 0xA5;
            default:
                return false;
        }
    }

    // ===== 解析回包 =====

    /// <summary>从 83 回包里取 504 字节的层数据。回显里的层号要对,对不上说明读的不是这层。</summary>
    public static byte[]? LayerData(byte[] r, byte rid, int layer)
    {
        // i is 0 when the reply starts with the report ID and -1 when it does not, shifting every
        // offset left by one; without the prefix, 0x83 sits at index 0 and the data starts at
        // index 7.
        var i = r.Length > 0 && r[0] == rid ? 0 : -1;
        // Needs 512 bytes with the prefix or 511 without, plus the read command echo and the
        // requested layer; a reply for another layer yields null so ReadLayer tries again.
        if (r.Length < 8 + i + DataLen || r[1 + i] != 0x83 || r[2 + i] != layer)
            return null;
        // The echoed header must match too; SelfTest corrupts one of its bytes and expects
        // rejection.
        if (!r.AsSpan(3 + i, 5).SequenceEqual(Head)) return null;
        return r.AsSpan(8 + i, DataLen).ToArray();
    }

    /// <summary>82 回包里的 PSD,6 字节。</summary>
    public static byte[]? PsdOf(byte[] r, byte rid)
    {
        var i = r.Length > 0 && r[0] == rid ? 0 : -1;
        // Same prefix handling as LayerData; the six model bytes follow the 8-byte echo, so 09 82
        // 01 00 01 00 06 00 0A 00 00 00 00 01 gives 0A 00 00 00 00 01.
        if (r.Length < 8 + i + 6 || r[1 + i] != 0x82) return null;
        return r.AsSpan(8 + i, 6).ToArray();
    }

    // ===== 格子 =====

    public static byte[] Cell(byte[] d, int i) => d.AsSpan(4 * i, 4).ToArray();

    public static MKKey ToMK(byte[] c)
    {
        // Malformed or unrecognised cells become Unmapped instead of throwing.
        if (c == null || c.Length != 4) return OnboardMchoseMore.Unmapped;
        switch (c[0])
        {
            case 0x00:
                if (c[1] == 0 && c[2] == 0 && c[3] == 0) return MKKey.Empty;
                // Modifier cells come in two layouts, [0, mods, 0, HID] and [0, mods, HID, 0], and
                // both decode to type 16 with mods first, so 00 01 06 00 equals 00 01 00 06; a
                // cell with bytes 2 and 3 both set becomes type 250, which SelfTest expects to be
                // non-editable.
                if (c[2] == 0) return new MKKey(16, c[1], c[3]);
                if (c[3] == 0) return new MKKey(16, c[1], c[2]);
                return new MKKey(250, 0, 0);
            // Consumer cells store the usage big-endian in bytes 2..3, so 02 00 01 92 decodes to
            // Media(402); byte 1 must be zero and the usage nonzero.
            case 0x02:
                return c[1] == 0 && (c[2] != 0 || c[3] != 0)
                    ? MKKey.Media((c[2] << 8) | c[3])
                    : OnboardMchoseMore.Unmapped;
            // Check treats a 0x0D first byte as the Fn cell; byte 1 is kept under type 240.
            case 0x0D:
                return new MKKey(240, c[1], 0);
            // Only byte 3 survives under type 112; FromMK has no branch for this type, so such
            // cells cannot be re-encoded.
            case 0x03:
                return new MKKey(112, c[3], 0);
            default:
                return OnboardMchoseMore.Unmapped;
        }
    }

    /// <summary>Peldera 普通格：00 Mod 00 HID；消费者格：02 00 USB 值高 USB 值低</summary>
    public static byte[]? FromMK(MKKey k)
    {
        // Always writes the [0, mods, 0, HID] layout; a key with both codes zero gives null rather
        // than an empty cell.
        if (k.Type == 0x10) return k.Code1 != 0 || k.Code2 != 0 ? [0x00, k.Code1, 0x00, k.Code2] : null;
        if (k.Type == 0x30)
        {
            // Code1 is read as the low byte and Code2 as the high byte, but the cell stores the
            // value big-endian, so 402 (Code1 0x92, Code2 0x01) becomes 02 00 01 92.
            var v = (ushort)(k.Code1 | (k.Code2 << 8));
            return v != 0 ? [0x02, 0x00, (byte)(v >> 8), (byte)(v & 0xFF)] : null;
        }
        // Any other type gives null, so it cannot be written to a cell.
        return null;
    }

    /// <summary>
    /// A cell may be replaced only when all four bytes are zero or its decoded key reports
    /// Editable.
    /// </summary>
    public static bool Overwritable(byte[] c) => c.All(b => b == 0) || ToMK(c).Editable;

    /// <summary>默认层核对:键表对上不到 90%、Esc 格或 Fn 格不对就拒,返回原因;都对返回 null。</summary>
    public static string? Check(byte[] d, (int Slot, int Key, string? Label)[] keys, int slots)
    {
        // Rejects anything but a full 504-byte layer before any cell is indexed.
        if (d == null || d.Length != DataLen) return "默认层长度不对";
        var ok = 0;
        var n = 0;
        foreach (var k in keys)
        {
            // Only HID keys whose slot fits this model's slot count are scored.
            if (!OnboardMchoseMore.IsHID(k.Key) || k.Slot >= slots) continue;
            n++;
            // HID modifiers 224..231 occupy one bit of the modifier byte, so 225 is expected as
            // [0, 2, 0, 0]; other keys are expected as plain codes with no modifier.
            var m = k.Key is >= 224 and <= 231
                ? new MKKey(0x10, (byte)(1 << (k.Key - 224)), 0)
                : MKKey.Key(k.Key, 0);
            if (ToMK(Cell(d, k.Slot)) == m) ok++;
        }
        // At least 90% must match, and an empty scored set fails; 9 of 10 passes, but 8 of 9
        // (0.89) is rejected.
        if (n == 0 || (double)ok / n < 0.9)
            return $"默认层只对上 Peldera 键表 {ok}/{n} 个键(要 ≥ 90%),键号对不准";
        // With no Esc entry, FirstOrDefault yields a default tuple with Key 0, so the test is
        // skipped; otherwise the Esc cell must be exactly 00 00 00 29.
        var esc = keys.FirstOrDefault(k => k.Key == 41);
        if (esc.Key == 41 && !Cell(d, esc.Slot).SequenceEqual(new byte[] { 0, 0, 0, 41 }))
            return "Esc 格不是 Esc";
        // Picks the first key numbered 0 or 255 whose label starts with FN; none found leaves
        // Label null and skips the test.
        var fn = keys.FirstOrDefault(k => k.Key is 0 or 255 && (k.Label ?? "").ToUpperInvariant().StartsWith("FN"));
        // Only the first byte is compared, and an Fn slot beyond the slot count is not checked.
        if (fn.Label != null && fn.Slot < slots && d[4 * fn.Slot] != 0x0D)
            return "Fn 格不是 Fn";
        return null;
    }

    // ===== 自检 =====

    public static List<string> SelfTest()
    {
        // Shows at most 12 bytes so failure messages stay short.
        string Hex(byte[]? a) => a == null ? "null" : string.Join(" ", a.Take(12).Select(x => x.ToString("X2")));
        // Gets one message per failed check; an empty list means every check passed.
        var f = new List<string>();
        var p = ReadPacket(6, 1);
        if (p == null || !p.Take(8).SequenceEqual(new byte[] { 6, 0x83, 1, 0, 1, 0, 0xF8, 1 })
            || p.Length != ReportLen || p.Skip(8).Any(b => b != 0)) f.Add($"读层包 {Hex(p)}");
        var data = new byte[DataLen];
        // Marker bytes at the first and last data positions confirm that data lands at 8..511,
        // with data[503] ending up at w[511].
        data[3] = 41; data[503] = 7;
        var w = WritePacket(9, 0, data);
        // The remaining checks need a write packet, so the test stops here.
        if (w == null) return f.Append("写层包组不出").ToList();
        if (w.Length != ReportLen
            || !w.Take(12).SequenceEqual(new byte[] { 9, 3, 0, 0, 1, 0, 0xF8, 1, 0, 0, 0, 41 })
            || w[511] != 7 || w[518] != 0x5A || w[519] != 0xA5
            || w.Skip(512).Take(6).Any(b => b != 0)) f.Add($"写层包 {Hex(w)}");
        if (!ModelQuery(9).Take(8).SequenceEqual(new byte[] { 9, 0x82, 1, 0, 1, 0, 6, 0 })) f.Add("读型号包");
        if (!Allowed(w, 9) || !Allowed(p, 6) || !Allowed(ModelQuery(6), 6)) f.Add("合法包被拒");
        if (Allowed(w, 6)) f.Add("RID 不对没拦");
        // M returns a copy with one byte changed, so each negative case starts from a valid
        // packet.
        byte[] M(byte[] src, int bz, byte v) { var a = (byte[])src.Clone(); a[bz] = v; return a; }
        // Each foreign command byte placed in an otherwise valid write packet must be refused.
        foreach (byte cmd in new byte[] { 0x04, 0x05, 0x06, 0x08, 0x10, 0x11, 0x12, 0x84, 0x55 })
        { var x = (byte[])w.Clone(); x[1] = cmd; if (Allowed(x, 9)) f.Add($"命令 {cmd:X2} 没拦"); }
        if (Allowed(M(w, 2, 3), 9)) f.Add("层 3 没拦");
        if (Allowed(M(w, 519, 0), 9)) f.Add("尾巴不对没拦");
        if (Allowed(M(w, 515, 1), 9)) f.Add("尾巴前面不是 0 没拦");
        if (Allowed(w.Take(519).ToArray(), 9) || Allowed(w.Append((byte)0).ToArray(), 9)) f.Add("长度不对没拦");
        if (Allowed(M(p, 30, 1), 6)) f.Add("读层包带数据没拦");
        if (ReadPacket(6, 3) != null || WritePacket(6, 0, new byte[1]) != null) f.Add("越界 / 长度不对还组出了包");
        // 读层回包带 RID 前缀(83 在 [1]),去掉前缀也要能解析
        var resp = new byte[] { 6, 0x83, 2, 0, 1, 0, 0xF8, 1 }.Concat(data).Concat(new byte[8]).ToArray();
        if (LayerData(resp, 6, 2) is not { } r1 || !r1.SequenceEqual(data)
            || LayerData(resp.Skip(1).ToArray(), 6, 2) is not { } r2 || !r2.SequenceEqual(data))
            f.Add("读层回包解析");
        // A wrong layer number and a corrupted header echo must both be rejected.
        if (LayerData(resp, 6, 1) != null || LayerData(M(resp, 6, 0), 6, 2) != null)
            f.Add("层号 / 回显不对的回包被认了");
        var psr = PsdOf(new byte[] { 9, 0x82, 1, 0, 1, 0, 6, 0, 0x0A, 0, 0, 0, 0, 0x01 }, 9);
        if (psr == null || !psr.SequenceEqual(new byte[] { 0x0A, 0, 0, 0, 0, 1 })) f.Add("psd 解析");
        // Each cell must decode to the expected key and encode back to the same four bytes.
        foreach (var (h, e) in new (byte[], MKKey)[]
        {
            (new byte[] { 0, 0, 0, 4 }, MKKey.Key(4, 0)), (new byte[] { 0, 2, 0, 0 }, new MKKey(16, 2, 0)),
            (new byte[] { 0, 8, 0, 0x2b }, MKKey.Key(43, 8)), (new byte[] { 2, 0, 0, 0xE2 }, MKKey.Media(226)),
            (new byte[] { 2, 0, 1, 0x92 }, MKKey.Media(402)),
        })
            if (ToMK(h) != e || FromMK(e) is not { } b || !b.SequenceEqual(h)) f.Add($"编码 {Hex(h)}");
        if (ToMK(new byte[] { 0, 1, 6, 0 }) != MKKey.Key(6, 1)) f.Add("[0,位,HID,0] 写法没认");
        if (ToMK([0, 0, 0, 0]) != MKKey.Empty
            || new[] { new byte[]{13, 0, 0, 0}, new byte[]{3, 4, 1, 2}, new byte[]{8, 255, 0, 0}, new byte[]{7, 0, 0, 4}, new byte[]{1, 1, 1, 0}, new byte[]{0, 1, 6, 9} }
                .Any(c => ToMK(c).Editable))
            f.Add("特殊键被当成可改");
        if (FromMK(MKKey.Disabled) != null || FromMK(new MKKey(240, 0, 0)) != null || FromMK(MKKey.Media(0)) != null)
            f.Add("禁用 / Fn 能编码了");
        if (!Overwritable(new byte[4]) || !Overwritable(new byte[] { 2, 0, 0, 0xE9 })
            || Overwritable(new byte[] { 13, 0, 0, 0 }) || Overwritable(new byte[] { 8, 3, 1, 0 })
            || Overwritable(new byte[] { 3, 4, 1, 0 }))
            f.Add("Overwritable");
        // Esc at slot 0, Caps at 3, Shift (225) at 4 and an FN label at 59; good is built to match
        // this table.
        var keys = new (int, int, string)[] { (0, 41, "Esc"), (3, 57, "Caps"), (4, 225, "Shift"), (59, 0, "FN1") };
        var good = new byte[DataLen];
        good[0 * 4 + 3] = 41; good[3 * 4 + 3] = 57; good[4 * 4 + 1] = 2; Array.Copy(new byte[] { 13, 0, 0, 0 }, 0, good, 59 * 4, 4);
        var msg = Check(good, keys, 113);
        if (msg != null) f.Add($"默认层核对误报:{msg}");
        if (Check(M(good, 59 * 4, 0), keys, 113) == null) f.Add("Fn 不对没拦");
        if (Check(M(good, 3 * 4 + 3, 4), keys, 113) == null) f.Add("对上率不够没拦");
        // Model table rules: unique ids, a resolvable key map, slots within the 504 data bytes,
        // report ID 6 or 9, two listed devices excluded, and models sharing VID/PID must carry a
        // model number or PSD.
        if (Models.Select(m => m.Id).Distinct().Count() != Models.Length) f.Add("型号 id 重复");
        foreach (var m in Models)
        {
            if (OnboardMchoseMore.PelderaKeys(m.Map).Length == 0) f.Add($"{m.Id} 找不到键表 {m.Map}");
            if (m.Slots * 4 > DataLen || (m.Rid != 6 && m.Rid != 9)) f.Add($"{m.Id} 槽数 / RID");
            if (m.Pid == 0x201A || m.Model == 372) f.Add($"{m.Id}:G87 V2 1K / GX87 一代不该登记");
            // 同 PID 的两个型号必须能分开
            if (m.Model == null && m.Psd == null && Models.Any(o => o.Id != m.Id && o.Vid == m.Vid && o.Pid == m.Pid))
                f.Add($"{m.Id}:共用 PID 却不认型号");
        }
        // 没注入型号 / PSD 时不认共用 PID 和 G87 V2 1K;注入后只认对应的那个
        var drv = Models.Select(m => new MchoseByDriver(m)).ToArray();
        // Shared-PID entries and the excluded PID must not match here, even with a product name,
        // while the 0x41E4/0x2201 entry, unique to its VID/PID, must.
        if (drv.Any(x => x.Matches(0x258A, 268, "") || x.Matches(0x258A, 441, "MCHOSE Z75") || x.Matches(0x3837, 0x201A, "")))
            f.Add("没注入型号时共用 PID / G87 V2 1K 被认了");
        if (!drv.Any(x => x.Id == "mchose-g87v1" && x.Matches(0x41E4, 0x2201, "")))
            f.Add("G87 一代没认");
        // The static ByModel and G5Psd hooks are swapped for fakes and restored in finally, so the
        // originals come back even if a check throws.
        var prevM = OnboardMchoseMore.ByModel;
        var prevP = OnboardMchoseMore.G5Psd;
        try
        {
            // Model 455 on 0x258A/268 must select only mchose-kx75, PSD ending 03 on PID 441 only
            // mchose-g98pro, and model 267, listed by no entry, nothing.
            OnboardMchoseMore.ByModel = (v, p) => v == 0x258A && p == 268 ? 455 : null;
            OnboardMchoseMore.G5Psd = (_, _) => new byte[] { 0x0A, 0, 0, 0, 0, 3 };
            var byModel = drv.Where(x => x.Matches(0x258A, 268, "")).Select(x => x.Id).ToArray();
            var byPsd = drv.Where(x => x.Matches(0x258A, 441, "")).Select(x => x.Id).ToArray();
            OnboardMchoseMore.ByModel = (_, _) => 267;
            var other = drv.Where(x => x.Matches(0x258A, 268, "")).ToArray();
            if (!byModel.SequenceEqual(new[] { "mchose-kx75" }) || !byPsd.SequenceEqual(new[] { "mchose-g98pro" })
                || other.Length != 0)
                f.Add($"按型号匹配:{string.Join(",", byModel)} {string.Join(",", byPsd)} {other.Length}");
        }
        finally
        {
            OnboardMchoseMore.ByModel = prevM;
            OnboardMchoseMore.G5Psd = prevP;
        }
        // Backup round trip: serialize, read back and compare, require psd as a JSON array rather
        // than a string, and make sure the other backup type rejects it.
        var c0 = data;
        var q = new MchoseByBackup
        {
            Kind = "factory", Model = "mchose-z75", Device = "x", Serial = "",
            Created = new DateTime(2027, 1, 15, 8, 0, 0, DateTimeKind.Utc),
            Psd = new byte[] { 0x0A, 0, 0, 0, 0, 1 }, Layers = new[] { c0, c0, c0 },
        };
        var js = JsonSerializer.Serialize(q, OnboardBackups.Json);
        var back = JsonSerializer.Deserialize<MchoseByBackup>(js, OnboardBackups.Json)!;
        if (!back.Valid || !back.SameData(q) || !js.Contains("\"psd\": [")) f.Add("备份来回不一致");
        if (JsonSerializer.Deserialize<MchoseCzBackup>(js, OnboardBackups.Json)!.Valid) f.Add("BY 备份被 CZ 认了");
        return f;
    }

    /// <summary>
    /// One name per layer index 0..2.
    /// </summary>
    public static readonly string[] LayerNames = { "默认层", "Fn 层", "Fn2 层" };

    /// <summary>
    /// Positional order: id, title, VID, PID, report ID, exact-520 flag, model number, PSD, slot
    /// count, key map name, then a string list. Three entries share 0x258A/268 and differ by model
    /// number; two share 0x258A/441 and differ by PSD.
    /// </summary>
    public static readonly MchoseByModel[] Models =
    {
        new("mchose-k99v2", "K99 V2", 0x258A, 268, 6, false, 479, null, 113, "k99v2_map", ["k99v2"]),
        new("mchose-g98v1", "G98 一代", 0x258A, 268, 6, false, 306, null, 113, "k99v2_map", ["mchose-g98"]),
        new("mchose-kx75", "KX75", 0x258A, 268, 6, false, 455, null, 96, "kx75_map", ["kx75"]),
        new("mchose-g87v1", "G87 一代", 0x41E4, 0x2201, 6, false, null, null, 102, "g87v1_map", ["g87v1"]),
        new("mchose-g75v2k1", "G75 V2 1K", 0x3837, 0x3016, 6, false, 821, null, 96, "mchose_g75v2_1k_map", ["mchose-g75v2k1"]),
        new("mchose-z75", "Z75", 0x258A, 441, 9, true, null, [0x0A, 0, 0, 0, 0, 1], 96, "z75_map", ["mchose-z75"]),
        new("mchose-g98pro", "G98 Pro", 0x258A, 441, 9, true, null, [0x0A, 0, 0, 0, 0, 3], 113, "g98pro_map", ["mchose-g98pro"]),
    };
}
