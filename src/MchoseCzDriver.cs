/*
 * Remaps keys on 8020-series keyboards by translating between a Peldera key table's slots and the
 * device's own key numbers, and keeps raw backups so changes can be undone. When no factory backup
 * exists, EnsureFactory reads the whole keyboard twice. It requires both reads to agree and at
 * least 90% of the table to be found in the factory layer, then saves the factory backup. ReadAll,
 * Save and RestoreFactory refuse until that backup exists. ReadAll and Save work in slot order
 * through the index stored there, while restores write by device key number. Each device access
 * runs through Session, and writes in Save and RestoreFull are checked by reading back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeviceBattery;

/// <summary>通用驱动要的一个设备型号。</summary>
internal sealed record MchoseByModel(
    string Id, string Title, int Vid, int Pid, byte Rid, bool Exact520, int? Model,
    byte[] Psd, int Slots, string Map, string[] Boards);

/// <summary>一把键盘一份原样备份。</summary>
internal sealed class MchoseCzBackup
{
    [JsonPropertyName("kind")] public string Kind { get; set; } = null!;            // factory / before
    [JsonPropertyName("model")] public string Model { get; set; } = null!;          // driver id
    [JsonPropertyName("device")] public string Device { get; set; } = null!;        // 产品名
    [JsonPropertyName("serial")] public string Serial { get; set; } = "";
    /// <summary>
    /// Set from DateTime.UtcNow in ReadFull.
    /// </summary>
    [JsonPropertyName("created")] public DateTime Created { get; set; }

    /// <summary>56 字节配置区原样。</summary>
    [JsonPropertyName("info")] public byte[] Info { get; set; } = null!;
    /// <summary>读板载配置数时拿到的原始字节。</summary>
    [JsonPropertyName("base")] public byte[] Base { get; set; } = null!;

    /// <summary>每个板载配置 4 层的键码。</summary>
    [JsonPropertyName("userLayers")] public MKKey[][][] UserLayers { get; set; } = null!;
    /// <summary>每个板载配置 4 个恢复层(Win 默认 / Win Fn / Mac 默认 / Mac Fn)上的出厂键码。</summary>
    [JsonPropertyName("defaultLayers")] public MKKey[][][] DefaultLayers { get; set; } = null!;

    /// <summary>宏区原样字节。只备份、不还原。</summary>
    [JsonPropertyName("macros")][JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public byte[]? Macros { get; set; }

    /// <summary>"槽号 → 设备键号"对应表,按槽号排序。</summary>
    [JsonPropertyName("keyIndex")] public int[][] KeyIndex { get; set; } = null!;

    /// <summary>出厂表对上键表的比例。</summary>
    [JsonPropertyName("hitRate")] public double HitRate { get; set; }

    /// <summary>
    /// Checks only that the required members are present, not their contents; Serial, Macros and
    /// HitRate are not required.
    /// </summary>
    public bool Valid => Kind != null && Model != null && Device != null && Info != null && Base != null && UserLayers != null && DefaultLayers != null && KeyIndex != null;

    /// <summary>读回验证用:两份读数必须逐项一致才算可信。</summary>
    public bool SameData(MchoseCzBackup o)
    {
        static bool Eq(byte[]? a, byte[]? b) => OnboardCmp.Bytes(a, b);
        // Compares profile, layer and key levels element by element using MKKey equality.
        static bool L3(MKKey[][][] a, MKKey[][][] b) => OnboardCmp.Same(a, b, (x, y) => OnboardCmp.Same(x, y, (p, q) => OnboardCmp.Same(p, q, (k, j) => k == j)));
        // KeyIndex, HitRate, Created and the identity fields are left out, so two reads taken
        // moments apart can still compare equal.
        return Eq(Info, o.Info) && Eq(Base, o.Base) && L3(UserLayers, o.UserLayers) && L3(DefaultLayers, o.DefaultLayers)
               && Eq(Macros, o.Macros);
    }

    /// <summary>
    /// Builds the slot → device-key lookup; pairs without exactly two numbers are skipped, and for
    /// a repeated slot the first pair wins through TryAdd.
    /// </summary>
    public Dictionary<int, int> Index()
    {
        var d = new Dictionary<int, int>();
        foreach (var kv in KeyIndex) if (kv.Length == 2) d.TryAdd(kv[0], kv[1]);
        return d;
    }

    /// <summary>
    /// Throws FormatException when the file loads as nothing or lacks a required member, so callers
    /// can treat any exception as "not this kind of backup".
    /// </summary>
    public static MchoseCzBackup Load(string path)
    {
        var b = OnboardBackups.Load<MchoseCzBackup>(path);
        if (b is not { Valid: true }) throw new FormatException("不是迈从 CZ 组的备份");
        return b;
    }
}

/// <summary>
/// 迈从 CZ 组通用改键驱动。先按出厂表把 Peldera 键表的槽对到设备键号,对不上的键不写。
/// 原厂备份(板载 4 层 + 4 层恢复层 + 宏区)出错也能从备份恢复。
/// </summary>
internal sealed class MchoseCzDriver(MchoseCzModel m) : IOnboardKeymapDriver
{
    public readonly MchoseCzModel Model = m;
    public string Id => Model.Id;
    public string Title => "迈从 " + Model.Title + "(实验)";

    /// <summary>
    /// Wired models match on VID and PID alone. Receivers share one PID, so their product name must
    /// also contain RxLike ignoring case, with null treated as empty; a name containing "g87 v2"
    /// selects only the G87 V2 receiver.
    /// </summary>
    public bool Matches(int vid, int pid, string product)
        => vid == Model.Vid && pid == Model.Pid && (Model.RxLike == null || (product ?? "").Contains(Model.RxLike, StringComparison.OrdinalIgnoreCase));

    public string Note => Model.RxLike != null
        ? "接收器;线也插着时请用有线"
        : "按出厂表自动对键号,对不上的键不让改;4 层 = Win 默认 / Win Fn / Mac 默认 / Mac Fn";

    public bool HasDefaults => true;
    public string[] LayerNames => MchoseCz.LayerNames;
    /// <summary>
    /// Board ids handed to OnboardKeymap.Held in Session.
    /// </summary>
    public string[] PauseBoardIds => Model.Boards;
    public string FactoryPath => OnboardBackups.FactoryPath(Id);

    /// <summary>这台型号认的键(槽号/性质/名称)。</summary>
    private (int Slot, int Kind, string Name)[] Keys => OnboardMchoseMore.PelderaKeys(Model.Map);

    /// <summary>读回来的层数组长度:至少 128,键表最大槽号 + 1 更大时用后者。</summary>
    private int SlotCount => Math.Max(128, Keys.DefaultIfEmpty((Slot: 0, Kind: 0, Name: "")).Max(k => k.Slot) + 1);

    /// <summary>
    /// Returns null instead of throwing when the factory file is missing, unreadable, invalid or
    /// saved under another model id, leaving each caller to choose how to refuse.
    /// </summary>
    private MchoseCzBackup? Factory()
    {
        try { var b = MchoseCzBackup.Load(FactoryPath); return b.Model == Id ? b : null; } catch { return null; }
    }

    /// <summary>
    /// Opens a fresh link per operation inside OnboardKeymap.Held for this model's boards; the
    /// using disposes it whether body returns or throws.
    /// </summary>
    private T Session<T>(Action<string>? log, Func<MchoseCzLink, T> body)
        => OnboardKeymap.Held(Model.Boards, () => { using var l = new MchoseCzLink(Model) { Log = log }; l.Open(); return body(l); });

    // ---- 操作 ----

    private MchoseCzBackup ReadFull(MchoseCzLink l, string kind)
    {
        // Command 3 reads the 56-byte config block kept as Info.
        var info = l.ReadRaw(3, 56);
        // n, the number of onboard profiles, sizes both layer arrays; b is the raw reply kept as
        // Base.
        var (n, b) = l.ProfileCount();
        var user = new MKKey[n][][];
        var def = new MKKey[n][][];
        for (var p = 0; p < n; p++)
        {
            // Layers 0 to 3 of each profile: the user values (false) first, then the restore
            // layers (true).
            user[p] = Enumerable.Range(0, 4).Select(x => l.ReadLayer(p, x, false)).ToArray();
            def[p] = Enumerable.Range(0, 4).Select(x => l.ReadLayer(p, x, true)).ToArray();
        }
        byte[]? macros = null;
        // The macro area is optional: any read failure leaves Macros null, so it is left out of
        // the JSON.
        try { macros = l.ReadRaw(12, Model.MacroBytes); } catch { }
        // The index comes only from profile 0's Win default restore layer. hit/total becomes
        // HitRate, so 95 of 100 table keys found gives 0.95; an empty table gives 0 instead of
        // dividing by zero.
        var (idx, hit, total) = OnboardMchoseMore.BuildIndex(def[0][0], Keys);
        return new MchoseCzBackup
        {
            Kind = kind, Model = Id, Device = l.Product.Length > 0 ? l.Product : Model.Title, Serial = l.Serial,
            Created = DateTime.UtcNow, Info = info, Base = b, UserLayers = user, DefaultLayers = def, Macros = macros,
            KeyIndex = idx.OrderBy(x => x.Key).Select(x => new[] { x.Key, x.Value }).ToArray(),
            HitRate = total == 0 ? 0 : (double)hit / total,
        };
    }

    private static void CheckIndex(MchoseCzBackup b)
    {
        // Below 90% the slot mapping is refused, for stored and fresh backups alike; a HitRate of
        // 0.87 shows as 87%.
        if (b.HitRate < 0.9) throw OnboardException.Refused(
            $"出厂表只对上 Peldera 键表 {b.HitRate*100:0}% 的键(要 ≥ 90%),键号对不准,不开放写进键盘");
    }

    /// <summary>
    /// Returns the profile count and whether a new factory backup was written by this call.
    /// </summary>
    public (int, bool) EnsureFactory(Action<string>? log)
    {
        if (Keys.Length == 0) throw OnboardException.Refused("没有 " + Model.Map + " 键表");
        var f = Factory();
        // An existing factory backup is reused without opening the device, but it still has to
        // pass the hit-rate check.
        if (f != null) { CheckIndex(f); return (f.UserLayers.Length, false); }
        return Session(log, l =>
        {
            var b = ReadFull(l, "factory");
            // 读两遍确认稳定再落盘
            var b2 = ReadFull(l, "factory");
            if (!b.SameData(b2)) throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
            CheckIndex(b);
            // 出厂里应该有大量键位,几乎为空说明没读对
            var keys = b.UserLayers[0][0].Count(k => k.Type == MKType.Keys);
            if (keys < 50) throw OnboardException.Refused("读出来的键位不像完整的键表,先不开放写进键盘");
            // Saving only happens after all checks pass, so a bad read leaves no factory file and
            // the next call reads the keyboard again.
            var p = OnboardBackups.SaveFactory(Id, b);
            log?.Invoke($"[改键] {Model.Title} 原厂备份已存:{p}({b.UserLayers.Length} 个板载配置、键号对上 {b.HitRate*100:0}%、宏区 {b.Macros?.Length ?? 0} 字节)");
            return (b.UserLayers.Length, true);
        });
    }

    /// <summary>
    /// Returns the model title plus one profile's four user layers and four restore layers, each
    /// reshaped into slot order; slots missing from the index come back as unmapped entries.
    /// </summary>
    public (string, MKKey[][], MKKey[][]) ReadAll(int profile, Action<string>? log)
    {
        var fac = Factory() ?? throw OnboardException.Refused("还没有原厂备份");
        CheckIndex(fac);
        var idx = fac.Index();
        // At least 128; a table whose largest slot is 140 gives 141.
        var n = SlotCount;
        return Session(log, l =>
        {
            var layers = Enumerable.Range(0, 4).Select(x => OnboardMchoseMore.ToSlots(l.ReadLayer(profile, x, false), idx, n)).ToArray();
            var defs = Enumerable.Range(0, 4).Select(x => OnboardMchoseMore.ToSlots(l.ReadLayer(profile, x, true), idx, n)).ToArray();
            return (Model.Title, layers, defs);
        });
    }

    /// <summary>
    /// changes maps layer → slot → new key. expected holds the layers in slot order as the caller
    /// last read them, so edits made on the device since then can be detected.
    /// </summary>
    public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][] expected, Action<string>? log)
    {
        var fac = Factory() ?? throw OnboardException.Refused("还没有原厂备份,不写");
        CheckIndex(fac);
        var idx = fac.Index();
        return Session(log, l =>
        {
            var r = new OnboardResult();
            // A fresh full read is saved as a before-backup ahead of any write; its user layers
            // are the baseline for comparisons and rollbacks.
            var before = ReadFull(l, "before");
            if (profile >= before.UserLayers.Length) throw OnboardException.Refused($"板载配置 {profile + 1} 不存在");
            r.Backup = OnboardBackups.SaveBefore(Id, before, before.Created); log?.Invoke("[改键] 改动前备份:" + r.Backup);
            var L = before.UserLayers[profile];
            var jobs = new List<(int Layer, int Slot, int Dev, MKKey To)>();
            // Runs in layer-then-slot order, and all checks finish before any write. A bad layer
            // or a baseline mismatch refuses the whole save with nothing written, while unmapped
            // or special keys are only skipped and listed.
            foreach (var (layer, sets) in changes.OrderBy(x => x.Key))
            {
                if (layer is < 0 or >= 4) throw OnboardException.Refused($"层 {layer} 越界");
                foreach (var (slot, to) in sets.OrderBy(x => x.Key))
                {
                    if (!idx.TryGetValue(slot, out var dev)) { r.Failures.Add($"层 {layer + 1} 槽 {slot}:没对上设备键号,不写"); continue; }
                    // Compares the device value at the mapped key number with the caller's value
                    // at the slot; a layer or slot beyond expected counts as a mismatch.
                    if (layer >= expected.Length || slot >= expected[layer].Length || L[layer][dev] != expected[layer][slot])
                        throw OnboardException.Refused("键盘里的键位和读取时不一样了(可能被 M HUB 改过),请重新读取");
                    if (!to.Editable || !L[layer][dev].Editable) { r.Failures.Add($"层 {layer + 1} 槽 {slot}:特殊键 / 不支持的值,不写"); continue; }
                    // Unchanged values are not queued, so they count as neither written nor
                    // verified.
                    if (L[layer][dev] != to) jobs.Add((layer, slot, dev, to));
                }
            }
            // A failed write is recorded and the remaining jobs still run.
            foreach (var (layer, slot, dev, to) in jobs)
                try { l.WriteKey(profile, layer, dev, L[layer][dev], to); r.Written++; }
                catch (Exception e) { r.Failures.Add($"层 {layer + 1} 槽 {slot}:{e.Message}"); }

            // Each touched layer is read back once, and every queued job is checked, including
            // ones whose write threw.
            foreach (var layer in jobs.Select(x => x.Layer).Distinct().OrderBy(x => x))
            {
                var back = l.ReadLayer(profile, layer, false);
                foreach (var j in jobs.Where(x => x.Layer == layer))
                {
                    if (back[j.Dev] == j.To) r.Verified++;
                    else
                    {
                        r.Failures.Add($"层 {layer + 1} 槽 {j.Slot} 读回不一致");
                        // On mismatch the key is set back to its baseline value, unless it already
                        // holds that value or holds a non-editable one; rollback errors are
                        // ignored and the failure stays listed.
                        var want = L[layer][j.Dev];
                        if (back[j.Dev] != want && back[j.Dev].Editable)
                            try { l.WriteKey(profile, layer, j.Dev, back[j.Dev], want); r.RolledBack++; } catch { }
                    }
                }
            }
            return r;
        });
    }

    private OnboardResult RestoreFull(MchoseCzBackup b, Action<string>? log)
    {
        // A backup of another model id is refused before the device is opened.
        if (b.Model != Id) throw OnboardException.Refused("这不是 " + Model.Title + " 的备份");
        return Session(log, l =>
        {
            var r = new OnboardResult();
            var (n, _) = l.ProfileCount();
            // Profile counts must agree, because the backup is applied profile by profile.
            if (n != b.UserLayers.Length) throw OnboardException.Refused($"键盘现在有 {n} 个板载配置,备份里是 {b.UserLayers.Length} 个,对不上,不还原");
            // The current state is saved first, so the restore itself can be undone with Restore.
            var cur = ReadFull(l, "before");
            r.Backup = OnboardBackups.SaveBefore(Id, cur, cur.Created);
            for (var p = 0; p < b.UserLayers.Length; p++)
            for (var layer = 0; layer < b.UserLayers[p].Length && layer < 4; layer++)
            {
                var want = b.UserLayers[p][layer]; var now = cur.UserLayers[p][layer];
                // A layer whose stored length differs from the current read is skipped whole,
                // since device key numbers would not line up.
                if (want.Length != now.Length) { r.Failures.Add($"配置 {p + 1} 层 {layer + 1} 备份长度不对,跳过"); continue; }
                var done = new List<int>();
                for (var slot = 0; slot < now.Length; slot++)
                {
                    if (now[slot] == want[slot]) continue;
                    if (!now[slot].Editable || !want[slot].Editable)
                    { r.Failures.Add($"配置 {p + 1} 层 {layer + 1} 键 {slot} 是特殊键,跳过(可用 M HUB 恢复)"); continue; }
                    // Restore writes by device key number directly, because backup layers are
                    // stored in device order and not by Peldera slot. Only user layers are restored.
                    // Default layers and macros are left as they are.
                    try { l.WriteKey(p, layer, slot, now[slot], want[slot]); r.Written++; done.Add(slot); }
                    catch (Exception e) { r.Failures.Add($"配置 {p + 1} 层 {layer + 1} 键 {slot}:{e.Message}"); }
                }
                // Only layers with successful writes are read back, and only those keys are
                // checked; restore does no rollback.
                if (done.Count > 0)
                {
                    var back = l.ReadLayer(p, layer, false);
                    foreach (var slot in done) if (back[slot] == want[slot]) r.Verified++; else r.Failures.Add($"配置 {p + 1} 层 {layer + 1} 键 {slot} 读回不一致");
                }
            }
            return r;
        });
    }

    /// <summary>
    /// RestoreFactory needs the saved factory backup, while Restore accepts any backup file of this
    /// model id.
    /// </summary>
    public OnboardResult RestoreFactory(Action<string>? log) => RestoreFull(Factory() ?? throw OnboardException.Refused("还没有原厂备份"), log);
    public OnboardResult Restore(string path, Action<string>? log) => RestoreFull(MchoseCzBackup.Load(path), log);

    /// <summary>只检查备份文件能不能读、属不属于这台型号(用来判断是不是备份)。</summary>
    public (string, int)? Inspect(string path)
    {
        // Returns null on any load failure or a backup for another model; otherwise returns the
        // kind and profile count.
        try { var b = MchoseCzBackup.Load(path); return b.Model == Id ? (b.Kind, b.UserLayers.Length) : null; }
        catch { return null; }
    }
}
