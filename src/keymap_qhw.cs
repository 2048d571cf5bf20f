/*
 * Reads and rewrites the onboard key layout of the QHW keyboard family over a vendor HID
 * collection. MchoseQhwLink owns the open stream and does numbered request/reply exchanges, and
 * the driver opens it only inside Session, which runs under OnboardKeymap.Held for the model's
 * boards. Writes require a factory backup, made from two identical full reads. Each save or
 * restore first stores a fresh 'before' backup, then writes cells one at a time and reads the
 * layer back to verify them. MchoseQhwBackup is the JSON form of a full read and compares two
 * reads byte for byte.
 */
using System.Text.Json.Serialization;
using HidSharp;

namespace DeviceBattery;

// 迈从 QHW 族改键:控制口 0xFF80 / 1,每层 108 格,按 6 行 x 18 格分批读,每批最多 7 格。
internal sealed class MchoseQhwLink : IDisposable
{
    private readonly MchoseQhwModel m;
    private HidStream s;
    private byte[] rbuf;
    /// <summary>
    /// Incremented before every packet, retries included, so a reply can be matched to the latest
    /// request. It wraps from 255 to 0.
    /// </summary>
    private byte seq;
    /// <summary>
    /// Packet length handed to QhwKeymap.Packet. Open sets it to the device's maximum output report
    /// length, but never below 32.
    /// </summary>
    private int size = 32;
    public string Serial { get; private set; } = "";
    public string Product { get; private set; } = "";
    public Action<string> Log = _ => { };

    public MchoseQhwLink(MchoseQhwModel model) { m = model; }

    public static HidDevice FindDevice(MchoseQhwModel m)
        => OnboardHid.Find(m.Vid, m.Pid, 0xFF800001u, null,
            d => m.ProductLike == null || OnboardHid.Name(d).Contains(m.ProductLike, StringComparison.OrdinalIgnoreCase));

    public void Open()
    {
        var dev = FindDevice(m) ?? throw OnboardException.NoDevice(m.Title + "(只支持插线)");
        try { s = dev.Open(); } catch { throw OnboardException.OpenFailed(); }
        // The short read timeout lets Transact poll repeatedly inside its own 800 ms window
        // instead of blocking on one read.
        s.ReadTimeout = 50;
        s.WriteTimeout = 500;
        int outLen = 32;
        // If the length cannot be queried, 32 is kept. A reported 65 stays 65, and a reported 20
        // is raised to 32.
        try { outLen = dev.GetMaxOutputReportLength(); } catch { }
        size = outLen >= 32 ? outLen : 32;
        // The buffer is at least 65 bytes even when the device reports a smaller input report.
        rbuf = new byte[Math.Max(65, dev.GetMaxInputReportLength())];
        Product = OnboardHid.Name(dev);
        try { Serial = dev.GetSerialNumber() ?? ""; } catch { }
        Log($"[改键] 打开 {m.Title} 控制口 0xFF80 / 1(Output 报告 {outLen} 字节,按 {size} 发)");
    }

    public void Dispose()
    {
        try { s?.Dispose(); } catch { }
        s = null;
    }

    /// <summary>
    /// Makes up to three attempts, each sending a fresh packet and then polling reads for 800 ms. A
    /// read timeout just keeps polling, and a report that ReplyData returns null for is ignored, so
    /// stray reports don't end the wait. A failed write or any other read error aborts at once.
    /// Only after three silent windows, about 2.4 s in total, does it throw Timeout.
    /// </summary>
    private byte[] Transact(int cmd, byte[] data)
    {
        if (s == null) throw OnboardException.NoDevice(m.Title);
        for (int tries = 0; tries < 3; tries++)
        {
            seq++;
            var pkt = QhwKeymap.Packet(cmd, seq, data, size) ?? throw OnboardException.Refused($"命令 {cmd} 不在白名单");
            try { s.Write(pkt); }
            catch (Exception ex) { throw OnboardException.SendFailed(ex.Message); }
            var until = DateTime.UtcNow.AddMilliseconds(800);
            while (DateTime.UtcNow < until)
            {
                int n;
                try { n = s.Read(rbuf); }
                catch (TimeoutException) { continue; }
                catch (Exception ex) { throw OnboardException.SendFailed(ex.Message); }
                if (n > 0)
                {
                    var reply = QhwKeymap.ReplyData(rbuf.AsSpan(0, n).ToArray(), cmd, seq);
                    if (reply != null) return reply;
                }
            }
        }
        throw OnboardException.Timeout($"cmd {cmd}");
    }

    public (int, byte[]) BaseInfo()
    {
        var r = Transact(QhwKeymap.CmdBase, Array.Empty<byte>());
        // Byte 4 of the reply is the profile count: more than 4 is refused and 0 is treated as 1.
        // The whole reply is returned so that backups keep it.
        if (r.Length <= 4) throw OnboardException.Refused("2304 应答太短,读不出板载配置个数");
        if (r[4] > 4) throw OnboardException.Refused($"2304 说有 {r[4]} 个板载配置,超出 4,不认");
        return (Math.Max(1, (int)r[4]), r);
    }

    /// <summary>
    /// Each 18-cell row is requested in chunks of at most 7 cells: 7, 7, then 4. KeyLen sizes each
    /// cell from its first byte, and decoding stops at an unknown type or a cell that overruns the
    /// reply. col advances only by the cells decoded: if 5 of 7 decode at col 0, the next request
    /// starts at col 5. Three empty replies in a row at one position throw, so every cell of a
    /// returned layer is filled.
    /// </summary>
    public byte[][] ReadLayer(int profile, int layer)
    {
        byte li = QhwKeymap.LayerIndex(profile, layer);
        var cells = new byte[108][];
        for (int row = 0; row < 6; row++)
        {
            int col = 0, empty = 0;
            while (col < 18)
            {
                int want = Math.Min(7, 18 - col);
                var r = Transact(QhwKeymap.CmdRead, new byte[] { li, QhwKeymap.Rc(row * 18 + col), (byte)want });
                int at = 0, got = 0;
                while (at < r.Length && got < want)
                {
                    var len = QhwKeymap.KeyLen(r[at]);
                    if (len == null || at + len.Value > r.Length) break;
                    cells[row * 18 + col + got] = r.AsSpan(at, len.Value).ToArray();
                    at += len.Value;
                    got++;
                }
                if (got == 0)
                {
                    if (++empty >= 3) throw OnboardException.Timeout($"配置 {profile + 1} 层 {layer + 1} 第 {row} 行第 {col} 格切不开");
                }
                else { empty = 0; col += got; }
            }
        }
        return cells;
    }

    public void WriteCell(int profile, int layer, int slot, byte[] old, byte[] nw)
    {
        if (profile is < 0 or >= 4 || layer is < 0 or >= 4 || slot is < 0 or >= 108) throw OnboardException.Refused("越界");
        // Both the current value and the new value must be 3-byte cells of a Writable type, so
        // special multi-byte keys are never overwritten or created.
        if (nw == null || nw.Length != 3 || !QhwKeymap.Writable.Contains(nw[0])) throw OnboardException.Refused($"格 {slot} 的新值不是可写类型");
        if (old == null || old.Length != 3 || !QhwKeymap.Writable.Contains(old[0])) throw OnboardException.Refused($"格 {slot} 现在是特殊键,不写");
        Log($"[改键] {m.Title} 写 配置 {profile + 1} 层 {layer + 1} 格 {slot}:[{string.Join<byte>(", ", old)}] → [{string.Join<byte>(", ", nw)}]");
        // The payload is the layer index, the cell position, the constant 7 and then the three new
        // bytes. A reply whose first byte isn't 0 counts as a refusal.
        var r = Transact(QhwKeymap.CmdWrite, new byte[] { QhwKeymap.LayerIndex(profile, layer), QhwKeymap.Rc(slot), 7 }.Concat(nw).ToArray());
        if (r.Length == 0 || r[0] != 0) throw OnboardException.Refused("键盘回了错误码 " + (r.Length != 0 ? r[0].ToString() : "空"));
    }
}

internal sealed class MchoseQhwBackup
{
    [JsonPropertyName("kind")] public string Kind { get; set; }
    [JsonPropertyName("model")] public string Model { get; set; }
    [JsonPropertyName("device")] public string Device { get; set; }
    [JsonPropertyName("serial")] public string Serial { get; set; } = "";
    [JsonPropertyName("created")] public DateTime Created { get; set; }
    [JsonPropertyName("base")] public byte[] Base { get; set; }
    [JsonPropertyName("layers")] public byte[][][][] Layers { get; set; } // [配置][层][格][字节]
    public bool Valid => Kind != null && Model != null && Device != null && Base != null && Layers != null;
    /// <summary>
    /// True only when the base reply and every profile, layer and cell match byte for byte. Used to
    /// check that two successive reads agree.
    /// </summary>
    public bool SameData(MchoseQhwBackup o) => OnboardCmp.Bytes(Base, o.Base)
        && OnboardCmp.Same(Layers, o.Layers, (a, b) => OnboardCmp.Same(a, b, (x, y) => OnboardCmp.Same(x, y, OnboardCmp.Bytes)));

    public static MchoseQhwBackup Load(string path)
    {
        var b = OnboardBackups.Load<MchoseQhwBackup>(path);
        // A null from the loader and a backup missing required fields both end as FormatException,
        // which Factory and Inspect turn into null.
        if (b?.Valid != true) throw new FormatException("不是迈从 qhw 组的备份");
        return b;
    }
}

internal sealed class MchoseQhwDriver : IOnboardKeymapDriver
{
    public readonly MchoseQhwModel Model;
    public MchoseQhwDriver(MchoseQhwModel m) { Model = m; }

    public string Id => Model.Id;
    public string Title => "迈从 " + Model.Title + "(实验)";
    public bool Matches(int vid, int pid, string product) => vid == Model.Vid && pid == Model.Pid;
    public string Note => "只支持插线;4 层 = Win 默认 / Win Fn / Mac 默认 / Mac Fn";
    public bool HasDefaults => false;
    public string[] LayerNames => MchoseCz.LayerNames;
    public string[] PauseBoardIds => Model.Boards;
    public string FactoryPath => OnboardBackups.FactoryPath(Id);
    /// <summary>
    /// Cell positions that hold real keys in this model's map. It is recomputed on every access, so
    /// Save copies it once.
    /// </summary>
    private HashSet<int> SlotSet => OnboardMchoseMore.PelderaKeys(Model.Map).Select(k => k.Item1).ToHashSet();

    private MchoseQhwBackup Factory()
    {
        // Any load failure, or a backup saved under another model id, counts as having no factory
        // backup.
        try { var b = MchoseQhwBackup.Load(FactoryPath); return b.Model == Id ? b : null; } catch { return null; }
    }
    /// <summary>
    /// Every device conversation goes through here: the link is opened under the boards hold and
    /// disposed when body returns or throws.
    /// </summary>
    private T Session<T>(Action<string> log, Func<MchoseQhwLink, T> body)
        => OnboardKeymap.Held(Model.Boards, () =>
        {
            using var l = new MchoseQhwLink(Model) { Log = log };
            l.Open();
            return body(l);
        });

    private MchoseQhwBackup ReadFull(MchoseQhwLink l, string kind)
    {
        var (n, info) = l.BaseInfo();
        // Reads all four layers of each reported profile. For example, 3 profiles mean 12 layer
        // reads of 108 cells each.
        var layers = Enumerable.Range(0, n).Select(p => Enumerable.Range(0, 4).Select(x => l.ReadLayer(p, x)).ToArray()).ToArray();
        return new MchoseQhwBackup { Kind = kind, Model = Id,
            Device = l.Product.Length > 0 ? l.Product : Model.Title, Serial = l.Serial,
            Created = DateTime.UtcNow, Base = info, Layers = layers };
    }

    public (int Layers, bool Created) EnsureFactory(Action<string> log)
    {
        var old = Factory();
        // An existing factory backup is never replaced; only its profile count is reported.
        if (old != null) return (old.Layers.Length, false);
        return Session(log, l =>
        {
            var a = ReadFull(l, "factory");
            var b = ReadFull(l, "factory");
            // Two identical reads guard against unstable transfers. Requiring at least 50 cells of
            // type 0x11 or 0x12 in the first layer of the first profile rejects a read that
            // decoded mostly into other cell types.
            if (!a.SameData(b)) throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
            if (a.Layers[0][0].Count(x => x[0] is 0x11 or 0x12) < 50) throw OnboardException.Refused("读出来的键位不像完整的键表,先不开放写进键盘");
            var p = OnboardBackups.SaveFactory(Id, a);
            log($"[改键] {Model.Title} 原厂备份已存:{p}({a.Layers.Length} 个板载配置)");
            return (a.Layers.Length, true);
        });
    }

    /// <summary>
    /// Returns the four layers of one profile as MKKey values, with null as the third element,
    /// since HasDefaults is false.
    /// </summary>
    public (string, MKKey[][], MKKey[][]) ReadAll(int profile, Action<string> log)
        => Session(log, l => (Model.Title,
            Enumerable.Range(0, 4).Select(x => l.ReadLayer(profile, x).Select(QhwKeymap.ToMK).ToArray()).ToArray(), (MKKey[][])null));

    public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes,
        MKKey[][] expected, Action<string> log)
    {
        // Writing is refused until a factory backup exists, so a known state is always available
        // to restore.
        if (Factory() == null) throw OnboardException.Refused("还没有原厂备份,不写");
        var slots = SlotSet;
        return Session(log, l =>
        {
            var res = new OnboardResult();
            var now = ReadFull(l, "before");
            if (profile >= now.Layers.Length) throw OnboardException.Refused($"板载配置 {profile + 1} 不存在");
            // The full pre-write read is stored as a 'before' backup before any cell changes.
            res.Backup = OnboardBackups.SaveBefore(Id, now, now.Created);
            var cur = now.Layers[profile];
            var writes = new List<(int layer, int slot, byte[] nv)>();
            // Changes are checked in layer and then slot order. Non-key slots and unsupported
            // values are reported and skipped. Any cell that differs from what the caller last
            // read aborts the whole save before a single write. Values equal to the current cell
            // are dropped.
            foreach (var (layer, at) in changes.OrderBy(x => x.Key))
            {
                if (layer is < 0 or >= 4) throw OnboardException.Refused($"层 {layer} 越界");
                foreach (var (slot, v) in at.OrderBy(x => x.Key))
                {
                    if (!slots.Contains(slot) || slot >= 108) { res.Failures.Add($"层 {layer + 1} 格 {slot}:不是键,不写"); continue; }
                    if (layer >= expected.Length || slot >= expected[layer].Length || QhwKeymap.ToMK(cur[layer][slot]) != expected[layer][slot])
                        throw OnboardException.Refused("键盘里的键位和读取时不一样了(可能被 M HUB 改过),请重新读取");
                    var nw = QhwKeymap.FromMK(v);
                    if (nw == null) { res.Failures.Add($"层 {layer + 1} 格 {slot}:不支持的值"); continue; }
                    if (nw.SequenceEqual(cur[layer][slot])) continue;
                    writes.Add((layer, slot, nw));
                }
            }
            // A failed write is recorded and the remaining writes still go ahead.
            foreach (var (layer, slot, nw) in writes)
                try { l.WriteCell(profile, layer, slot, cur[layer][slot], nw); res.Written++; }
                catch (Exception e) { res.Failures.Add($"层 {layer + 1} 格 {slot}:{e.Message}"); }
            // Each touched layer is read back once. A mismatched cell is written back to its
            // pre-save value unless the readback already shows that value, and a failed rollback
            // is only left uncounted.
            foreach (var layer in writes.Select(p => p.layer).Distinct().OrderBy(x => x))
            {
                var back = l.ReadLayer(profile, layer);
                foreach (var (_, slot, nw) in writes.Where(p => p.layer == layer))
                {
                    if (back[slot].SequenceEqual(nw)) { res.Verified++; continue; }
                    res.Failures.Add($"层 {layer + 1} 格 {slot} 读回不一致");
                    if (!back[slot].SequenceEqual(cur[layer][slot]))
                        try { l.WriteCell(profile, layer, slot, back[slot], cur[layer][slot]); res.RolledBack++; }
                        catch { }
                }
            }
            return res;
        });
    }

    /// <summary>
    /// Refuses a backup from another model, or one whose profile count differs from the keyboard's.
    /// Only differing cells are written, for at most four layers per profile and up to the shorter
    /// cell array. Special cells are skipped with a note, and each layer that got writes is read
    /// back to count verified cells. Unlike Save, nothing is rolled back.
    /// </summary>
    private OnboardResult RestoreFull(MchoseQhwBackup b, Action<string> log)
    {
        if (b.Model != Id) throw OnboardException.Refused("这不是 " + Model.Title + " 的备份");
        return Session(log, l =>
        {
            var res = new OnboardResult();
            var now = ReadFull(l, "before");
            if (now.Layers.Length != b.Layers.Length) throw OnboardException.Refused($"键盘现在有 {now.Layers.Length} 个板载配置,备份里是 {b.Layers.Length} 个,对不上,不还原");
            res.Backup = OnboardBackups.SaveBefore(Id, now, now.Created);
            for (int p = 0; p < b.Layers.Length; p++)
                for (int x = 0; x < b.Layers[p].Length && x < 4; x++)
                {
                    var want = b.Layers[p][x]; var cur = now.Layers[p][x];
                    var done = new List<int>();
                    for (int s = 0; s < Math.Min(cur.Length, want.Length); s++)
                    {
                        if (cur[s].SequenceEqual(want[s])) continue;
                        if (cur[s].Length != 3 || want[s].Length != 3 || !QhwKeymap.Writable.Contains(cur[s][0]) || !QhwKeymap.Writable.Contains(want[s][0]))
                        { res.Failures.Add($"配置 {p + 1} 层 {x + 1} 格 {s} 是特殊键,跳过(可用 M HUB 恢复)"); continue; }
                        try { l.WriteCell(p, x, s, cur[s], want[s]); res.Written++; done.Add(s); }
                        catch (Exception e) { res.Failures.Add($"配置 {p + 1} 层 {x + 1} 格 {s}:{e.Message}"); }
                    }
                    if (done.Count == 0) continue;
                    var back = l.ReadLayer(p, x);
                    foreach (var s in done)
                        if (back[s].SequenceEqual(want[s])) res.Verified++;
                        else res.Failures.Add($"配置 {p + 1} 层 {x + 1} 格 {s} 读回不一致");
                }
            return res;
        });
    }
    public OnboardResult RestoreFactory(Action<string> log) => RestoreFull(Factory() ?? throw OnboardException.Refused("还没有原厂备份"), log);
    public OnboardResult Restore(string path, Action<string> log) => RestoreFull(MchoseQhwBackup.Load(path), log);
    /// <summary>
    /// Returns the kind and profile count of a readable backup of this model, otherwise null,
    /// without touching the device.
    /// </summary>
    public (string Kind, int Layers)? Inspect(string path)
    {
        try { var b = MchoseQhwBackup.Load(path); return b.Model != Id ? null : (b.Kind, b.Layers.Length); }
        catch { return null; }
    }
}
