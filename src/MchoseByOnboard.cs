/*
 * Backs up, reads and rewrites the three onboard key layers of BY / G5 keyboards over a wired
 * link. Every device operation runs through Session, which holds the model's boards and opens one
 * MchoseByLink. ReadFull checks the psd identity block against the model, then fetches all three
 * layers of 504 bytes each. Save refuses until a factory backup exists, and EnsureFactory stores
 * one only from two identical reads whose layer 0 passes the key table check. Save and RestoreFull
 * each store a before-backup, then write whole layers and read them back to verify.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DeviceBattery;

/// <summary>一个型号。Map 是键表名(找不到就拦)。</summary>
sealed record MchoseQhwModel(string Id, string Title, int Vid, int Pid, string ProductLike,
    string Map, string[] Boards);

/// <summary>
/// 迈从 BY / G5 的备份:psd 和 3 层,每层 126 格,每格 4 字节。
/// </summary>
sealed class MchoseByBackup
{
    [JsonPropertyName("kind")]
    public string Kind { get; set; }

    [JsonPropertyName("model")]
    public string Model { get; set; }

    [JsonPropertyName("device")]
    public string Device { get; set; }

    [JsonPropertyName("serial")]
    public string Serial { get; set; } = "";

    [JsonPropertyName("created")]
    public DateTime Created { get; set; }

    [JsonPropertyName("psd")]
    public byte[] Psd { get; set; }

    [JsonPropertyName("layers")]
    public byte[][] Layers { get; set; }

    /// <summary>
    /// A backup is valid only with kind, model, device and psd present and exactly three layers of
    /// 126 × 4 = 504 bytes each; serial and creation time are not checked.
    /// </summary>
    public bool Valid =>
        Kind != null && Model != null && Device != null && Psd != null && Layers is { Length: 3 } &&
        Layers.All(l => l is { Length: 126 * 4 });

    /// <summary>
    /// Compares only psd and layer bytes, so two reads of the same keyboard match even though their
    /// creation times differ; EnsureFactory relies on this.
    /// </summary>
    public bool SameData(MchoseByBackup o) =>
        OnboardCmp.Bytes(Psd, o.Psd) && OnboardCmp.Same(Layers, o.Layers, OnboardCmp.Bytes);

    public static MchoseByBackup Load(string path)
    {
        var b = OnboardBackups.Load<MchoseByBackup>(path);
        if (b?.Valid != true)
            throw new FormatException("不是迈从 BY / G5 的备份");
        return b;
    }
}

/// <summary>
/// 迈从 BY / G5 的改键驱动。只支持插线,整层读写 3 层;Fn / 灯光 / 宏键不碰。
/// 写之前先核对读取时的键位,写后回读,对不上就写回原来的整层。
/// </summary>
sealed class MchoseByDriver(MchoseByModel m) : IOnboardKeymapDriver
{
    public readonly MchoseByModel Model = m;

    public string Id => Model.Id;

    public string Title => "迈从 " + Model.Title + "(实验)";

    /// <summary>
    /// VID / PID 对上以后,有型号号就比型号号,有 psd 就比 psd,都没有就认。
    /// </summary>
    public bool Matches(int vid, int pid, string product)
    {
        if (vid != Model.Vid || pid != Model.Pid)
            return false;
        // The model number is compared first. Only when the model has no number is the full psd
        // compared, and with neither, any board with this VID / PID is accepted.
        if (Model.Model is { } want)
            return OnboardMchoseMore.ByModel(vid, pid) == want;
        if (Model.Psd is { } want1)
        {
            var p = OnboardMchoseMore.G5Psd(vid, pid);
            return p is not null && p.SequenceEqual(Model.Psd);
        }
        return true;
    }

    public string? Note =>
        "只支持插线;整层写,Fn / 灯光 / 宏键不碰;3 层 = 默认 / Fn / Fn2";

    public bool HasDefaults => false;

    public bool EmptyWritable => true;

    public string[] LayerNames => MchoseBy.LayerNames;

    public string[] PauseBoardIds => Model.Boards;

    public string FactoryPath => OnboardBackups.FactoryPath(Id);

    (int Pos, int, string)[] Keys => OnboardMchoseMore.PelderaKeys(Model.Map);

    /// <summary>
    /// 键表里有、又在槽位范围内的位置才算键。
    /// </summary>
    HashSet<int> SlotSet => [.. Keys.Select(k => k.Pos).Where(s => s < Model.Slots)];

    /// <summary>
    /// 原厂备份;没有、坏了或不是这个型号的都当没有。
    /// </summary>
    MchoseByBackup? Factory()
    {
        try
        {
            var b = MchoseByBackup.Load(FactoryPath);
            return b.Model == Id ? b : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>占着键盘开一条连接做事。</summary>
    T Session<T>(Action<string> log, Func<MchoseByLink, T> body) =>
        OnboardKeymap.Held(Model.Boards, () =>
        {
            // The link is disposed when body returns or throws, while the boards are still held.
            using var l = new MchoseByLink(Model);
            l.Log = log;
            l.Open();
            return body(l);
        });


    MchoseByBackup ReadFull(MchoseByLink l, string kind)
    {
        byte[] psd;
        if (Model.Model is { } pid)
        {
            psd = l.Psd();
            // Bytes 4 and 5 form a big-endian model number: psd[4] = 0x12 and psd[5] = 0x34 give
            // 0x1234. It must equal the model's number, or the read is refused before any layer is
            // touched.
            if ((psd[4] << 8 | psd[5]) != pid)
                throw OnboardException.Refused($"键盘型号是 0x{psd[4]:X2}{psd[5]:X2},不是 {Model.Title}");
        }
        else if (Model.Psd is { } want)
        {
            psd = l.Psd();
            if (!psd.SequenceEqual(want))
                throw OnboardException.Refused("键盘型号(psd " + string.Join(" ", psd.Select(x => x.ToString("X2"))) +
                                               ")不是 " + Model.Title);
        }
        else
        {
            // 没有型号可比:psd 读不出来也照读
            try
            {
                psd = l.Psd();
            }
            catch
            {
                psd = [];
            }
        }
        // Layers are read in order 0, 1, 2, each as the raw block that is later compared and
        // written back whole.
        var layers = Enumerable.Range(0, 3).Select(l.ReadLayer).ToArray();
        // Device falls back to the model title when the link reports an empty product name;
        // Created is UTC and is handed to SaveBefore.
        return new()
        {
            Kind = kind, Model = Id, Device = l.Product.Length > 0 ? l.Product : Model.Title, Serial = l.Serial,
            Created = DateTime.UtcNow, Psd = psd, Layers = layers,
        };
    }

    /// <summary>把一层换成键位,不是键的格子记成没映射。</summary>
    MKKey[] View(byte[] d)
    {
        // The view covers at least 126 cells and grows to the highest key-table position. With an
        // empty table, DefaultIfEmpty(0) gives 0 + 1 = 1, so n stays 126.
        var n = Math.Max(126, Keys.Select(k => k.Pos).DefaultIfEmpty(0).Max() + 1);
        var set = SlotSet;
        return [.. Enumerable.Range(0, n).Select(i => set.Contains(i) ? MchoseBy.ToMK(MchoseBy.Cell(d, i)) : OnboardMchoseMore.Unmapped)];
    }

    /// <summary>没有原厂备份就读两遍,一致且键表核对过才存。</summary>
    public (int, bool) EnsureFactory(Action<string> log)
    {
        // Without a key table no slot counts as a key, so refuse before touching the device.
        if (Keys.Length == 0)
            throw OnboardException.Refused("没有 " + Model.Map + " 键表");
        // The first number is always 1; the flag tells whether a new factory backup was saved in
        // this call.
        if (Factory() != null)
            return (1, false);
        return Session(log, l =>
        {
            var a = ReadFull(l, "factory");
            var b = ReadFull(l, "factory");
            // Two full reads must agree byte for byte. Otherwise no factory backup is stored, and
            // Save stays refused.
            if (!a.SameData(b))
                throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
            // Only the default layer is checked against the key table and slot count; a non-null
            // result is the reason text.
            var bad = MchoseBy.Check(a.Layers[0], Keys, Model.Slots);
            if (bad != null)
                throw OnboardException.Refused(bad + ",先不开放写进键盘");
            var path = OnboardBackups.SaveFactory(Id, a);
            log($"[改键] {Model.Title} 原厂备份已存:{path}(3 层;宏读不回,没备份,也从不写宏)");
            return (1, true);
        });
    }

    public (string, MKKey[][], MKKey[][]?) ReadAll(int profile, Action<string> log)
    {
        // Only profile 0 exists; the third element is null because there are no separate defaults.
        if (profile != 0)
            throw OnboardException.Refused("这块键盘没有板载配置");
        return Session(log, l =>
            (Model.Title, Enumerable.Range(0, 3).Select(x => View(l.ReadLayer(x))).ToArray(), (MKKey[][]?)null));
    }

    /// <summary>
    /// 改键:先备份当前内容,核对读取时的键位,整层写入后回读;回读不一致就写回原来的整层。
    /// </summary>
    public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes,
        MKKey[][] expected, Action<string> log)
    {
        if (profile != 0)
            throw OnboardException.Refused("这块键盘没有板载配置");
        if (Factory() is null)
            throw OnboardException.Refused("还没有原厂备份,不写");
        var slots = SlotSet;
        return Session(log, l =>
        {
            var r = new OnboardResult();
            // The before-backup is saved before any change is computed, so it exists even if the
            // expected-key check below refuses.
            var now = ReadFull(l, "before");
            r.Backup = OnboardBackups.SaveBefore(Id, now, now.Created);
            log($"[改键] 改动前备份:{r.Backup}");
            // 先算出全部写入值、再写
            var writes = new SortedDictionary<int, byte[]>();
            var keys = new Dictionary<int, int>();
            foreach (var (prof, at) in changes.OrderBy(x => x.Key))
            {
                if (prof is < 0 or >= 3) throw OnboardException.Refused($"层 {prof} 越界");
                // Changes go into a copy of the freshly read layer, so cells not in changes are
                // written back with their current values.
                var d = (byte[])now.Layers[prof].Clone();
                foreach (var (pos, key) in at.OrderBy(x => x.Key))
                {
                    // Positions outside the key table or past the slot count are reported and
                    // skipped, not refused.
                    if (!slots.Contains(pos)) { r.Failures.Add($"层 {prof + 1} 槽 {pos}:不是键,不写"); continue; }
                    var o = MchoseBy.Cell(d, pos);
                    // Every changed cell must still show the key the caller saw when reading; a
                    // layer or slot missing from expected also refuses.
                    if (prof >= expected.Length || pos >= expected[prof].Length || MchoseBy.ToMK(o) != expected[prof][pos])
                        throw OnboardException.Refused("键盘里的键位和读取时不一样了(可能被 M HUB 改过),请重新读取");
                    // Empty becomes four zero bytes on layers 1 and 2 but null on layer 0, so the
                    // default layer cannot be cleared. Any other key goes through FromMK; a null
                    // there, or a non-overwritable current cell, is reported and skipped.
                    var val = key == MKKey.Empty ? prof > 0 ? [0, 0, 0, 0] : null : MchoseBy.FromMK(key);
                    if (val is null || !MchoseBy.Overwritable(o)) { r.Failures.Add($"层 {prof + 1} 槽 {pos}:特殊键 / 不支持的值(默认层不能写成空),不写"); continue; }
                    if (MchoseBy.ToMK(o) == key) continue;
                    Array.Copy(val, 0, d, 4 * pos, 4);
                    // Counts changed cells per layer; these counts feed Written, Verified and
                    // RolledBack.
                    keys[prof] = keys.GetValueOrDefault(prof) + 1;
                }
                // Only layers whose bytes actually changed are written; a layer whose edits were
                // all skipped is left alone.
                if (!d.AsSpan().SequenceEqual(now.Layers[prof])) writes[prof] = d;
            }
            // 写 + 回读核对,单层失败不影响其他层
            foreach (var (prof, d) in writes)
            {
                try
                {
                    // A failed write is recorded and the loop moves on; that layer adds to no
                    // counter.
                    l.WriteLayer(prof, d);
                }
                catch (Exception e)
                {
                    r.Failures.Add($"层 {prof + 1}:{e.Message}");
                    continue;
                }
                r.Written += keys[prof];
                // Verification compares the whole layer, not just the changed cells.
                if (l.ReadLayer(prof).AsSpan().SequenceEqual(d)) r.Verified += keys[prof];
                else
                {
                    r.Failures.Add($"层 {prof + 1} 读回和写的不一样,写回原来的整层");
                    bool ok = false;
                    try
                    {
                        // Rollback writes the layer as read at the start of Save and reads it
                        // back; any exception leaves ok false.
                        l.WriteLayer(prof, now.Layers[prof]);
                        ok = l.ReadLayer(prof).AsSpan().SequenceEqual(now.Layers[prof]);
                    }
                    catch { }
                    if (ok) r.RolledBack += keys[prof];
                    else r.Failures.Add($"层 {prof + 1} 写回原值也没对上,请用「还原原厂配置」");
                }
            }
            return r;
        });
    }

    /// <summary>
    /// 按备份还原:从最后一层往前,只改能写的格子;特殊键和空位跳过。某层回读不一致就停下。
    /// </summary>
    OnboardResult RestoreFull(MchoseByBackup b, Action<string> log)
    {
        if (b.Model != Id)
            throw OnboardException.Refused("这不是 " + Model.Title + " 的备份");
        return Session(log, l =>
        {
            var r = new OnboardResult();
            var now = ReadFull(l, "before");
            r.Backup = OnboardBackups.SaveBefore(Id, now, now.Created);
            // Layers go from 2 down to 0, so on an early return the default layer is the one left
            // untouched.
            for (var layer = 2; layer >= 0; layer--)
            {
                var d = (byte[])now.Layers[layer].Clone();
                var n = 0;
                for (var slot = 0; slot < 126; slot++)
                {
                    var cur = MchoseBy.Cell(d, slot);
                    var want = MchoseBy.Cell(b.Layers[layer], slot);
                    if (cur.SequenceEqual(want)) continue;
                    // A differing cell is copied only if it is within the slot count and both the
                    // current and the backed-up value are overwritable.
                    if (slot >= Model.Slots || !MchoseBy.Overwritable(cur) || !MchoseBy.Overwritable(want))
                    {
                        r.Failures.Add($"层 {layer + 1} 格 {slot} 是特殊键 / 空位,跳过(可用 M HUB 恢复)");
                        continue;
                    }
                    Array.Copy(want, 0, d, 4 * slot, 4);
                    n++;
                }
                if (n == 0) continue;
                // A write exception here is not caught and ends the whole restore.
                l.WriteLayer(layer, d);
                r.Written += n;
                // A readback mismatch stops before lower layers; cells already written count in
                // Written but not in Verified.
                if (!l.ReadLayer(layer).AsSpan().SequenceEqual(d))
                {
                    r.Failures.Add($"层 {layer + 1} 读回不一致,停在这层");
                    return r;
                }
                r.Verified += n;
            }
            return r;
        });
    }

    public OnboardResult RestoreFactory(Action<string> log) =>
        RestoreFull(Factory() ?? throw OnboardException.Refused("还没有原厂备份"), log);

    public OnboardResult Restore(string path, Action<string> log) =>
        RestoreFull(MchoseByBackup.Load(path), log);

    /// <summary>
    /// Gives the backup's kind and 1 for a loadable backup of this model; gives null otherwise,
    /// including on a load failure.
    /// </summary>
    public (string, int)? Inspect(string path)
    {
        try
        {
            var b = MchoseByBackup.Load(path);
            return b.Model == Id ? (b.Kind, 1) : null;
        }
        catch
        {
            return null;
        }
    }
}
