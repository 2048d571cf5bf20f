/*
 * Implements the onboard keymap driver for one keyboard model. Every device operation runs through
 * Session, which holds the boards in PauseBoardIds and opens a link. ReadFull then reads the
 * current profile in full, and ToMK turns it into one MKKey array per layer. EnsureFactory stores
 * a factory dump only after two identical reads. Save and RestoreFrom both follow the same order:
 * profile check, PrepareWrite, a before-backup, the writes, a read-back pass, and SaveProfile only
 * when something was written. Backups are matched by model id and by slot and source order, so a
 * dump from another model or layout is refused.
 */
using System.Diagnostics.CodeAnalysis;
namespace DeviceBattery;

/// 华硕板载键盘的改键驱动。
///
/// 只改键盘当前的板载配置,所以进会话先读设备信息里的配置个数和当前序号:
/// 当前序号不是备份里的配置 → 拒绝写。切换板载配置会写 flash,Peldera 绝不替用户切。
internal sealed class AsusOnboardDriver : IOnboardKeymapDriver
{
    private readonly AsusOnboard.Model m;

    public AsusOnboardDriver(AsusOnboard.Model m) => this.m = m;

    public string Id => m.Id;
    public string Title => m.Title;
    public bool Matches(int vid, int pid, string product) => vid == 0x0B05 && pid == m.Pid;
    public string Note => "只支持插线;只改键盘当前的板载配置;板载只能放普通键 / 7 个媒体键 / 禁用,组合键和宏不行;先退出 Armoury Crate、关掉 Gear Link 网页";
    public bool HasDefaults => false;
    public bool SupportsCombo => false;
    public string[] LayerNames => AsusOnboard.LayerNames;
    /// <summary>
    /// One model id also pauses a second board id, so both are held for the whole session.
    /// </summary>
    public string[] PauseBoardIds => m.Id == "asus-azoth" ? [m.BoardId, "asus-azoth-omni"] : [m.BoardId];
    public string FactoryPath => OnboardBackups.FactoryPath(Id);
    /// <summary>
    /// The table width is the highest key Pos plus one, so slots index arrays directly; Max throws
    /// when Keys is empty.
    /// </summary>
    private int MaxSlot => m.Keys.Max(k => k.Pos) + 1;

    /// <summary>
    /// The using disposes the link whether body returns or throws, and body's result is passed back
    /// through Held.
    /// </summary>
    private T Session<T>(Action<string> log, Func<AsusOnboardLink, T> body) =>
        OnboardKeymap.Held(PauseBoardIds, () =>
        {
            using var l = new AsusOnboardLink(m) { Log = log };
            l.Open();
            return body(l);
        });

    /// 读整个当前的板载配置:设备信息 + 全部槽位的源键值和触发类型。
    private AsusOnboardBackup ReadFull(AsusOnboardLink l, string kind)
    {
        var info = l.Info();
        // The count must lie in 1..10 and the index must not exceed the count; otherwise the read
        // stops before any key is requested.
        int profiles = info[8], profile = info[9];
        if (profiles < 1 || profiles > 10 || profile > profiles)
            throw OnboardException.Refused($"设备信息里的板载配置个数 / 当前配置不对({profiles} / {profile}),先不开放");
        var layers = new List<AsusLayerDump>();
        // Each layer walks m.Keys in the same order with up to two requests per key, so repeated
        // dumps list slots identically, which SameData and CheckProfile rely on.
        for (int li = 0; li < AsusOnboard.LayerNames.Length; li++)
        {
            var slots = new List<int>();
            var srcs = new List<int>();
            var tgts = new List<int>();
            var trgs = new List<int>();
            foreach (var (slot, hid) in m.Keys)
            {
                // A key with no position or no source for this layer aborts the whole read rather
                // than leaving a gap.
                if (!AsusOnboard.HidToPos.TryGetValue(hid, out var pos) || AsusOnboard.Source(li, pos) is not int src)
                    throw OnboardException.Refused($"槽 {slot} 没有位置号");
                slots.Add(slot);
                srcs.Add(src);
                tgts.Add(l.ReadTarget(src));
                trgs.Add(l.ReadTrigger(src));
            }
            layers.Add(new AsusLayerDump { Name = AsusOnboard.LayerNames[li], Slots = [.. slots], Sources = [.. srcs], Targets = [.. tgts], Triggers = [.. trgs] });
        }
        // Created is taken now in UTC; SameData ignores it, so two reads of an unchanged keyboard
        // compare equal.
        return new AsusOnboardBackup
        {
            Kind = kind, Model = m.Id, Pid = m.Pid, Created = DateTime.UtcNow, Info = info,
            Profile = profile, Profiles = profiles, Layers = [.. layers],
        };
    }

    /// 源号 0x9F00 以上是 0x9F00 + 位置号:换算回位置号。
    private static int Pos(int src) => src >= 0x9F00 ? src - 0x9F00 : src;

    /// <summary>
    /// Builds one array of MaxSlot entries per layer, indexed by slot; slots at or beyond the width
    /// are dropped, and slots absent from the dump keep the default value.
    /// </summary>
    private MKKey[][] ToMK(AsusOnboardBackup b)
    {
        int max = MaxSlot;
        return b.Layers.Select((d, li) =>
        {
            var a = new MKKey[max];
            for (int i = 0; i < d.Slots.Length; i++)
                if (d.Slots[i] < max) a[d.Slots[i]] = AsusOnboard.Decode(li, Pos(d.Sources[i]), d.Targets[i], d.Triggers[i]);
            return a;
        }).ToArray();
    }

    /// <summary>
    /// Any read or parse error, or a file failing Valid, yields null, so callers treat a broken
    /// file like a missing one.
    /// </summary>
    private AsusOnboardBackup? Load(string p)
    {
        try
        {
            var b = OnboardBackups.Load<AsusOnboardBackup>(p);
            return b?.Valid == true ? b : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// A stored factory file only counts if its model id is this model's.
    /// </summary>
    private AsusOnboardBackup? Factory()
    {
        var b = Load(FactoryPath);
        return b != null && b.Model == m.Id ? b : null;
    }

    /// <summary>
    /// When a usable factory backup already exists, this returns (1, false) without opening the
    /// device.
    /// </summary>
    public (int Layers, bool Created) EnsureFactory(Action<string> log)
    {
        if (Factory() != null) return (1, false);
        return Session(log, l =>
        {
            var a = ReadFull(l, "factory");
            // Two full reads must match entry for entry; a mismatch is taken as an unstable read,
            // and nothing is saved.
            var b = ReadFull(l, "factory");
            if (!a.SameData(b)) throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
            var mk = ToMK(a);
            // The message calls Type 16 keys ordinary keys; fewer than 60% of them on the main
            // layer is refused. Example: with 100 keys, n = 59 gives 590 < 600 and is refused,
            // while n = 60 passes.
            int n = m.Keys.Count(k => mk[0][k.Pos].Type == 16);
            if (n * 10 < m.Keys.Length * 6) throw OnboardException.Refused($"主层读出来只有 {n} / {m.Keys.Length} 个普通键,不像完整的键表,先不开放");
            var f = OnboardBackups.SaveFactory(Id, a);
            log($"[改键] 原厂备份已存:{f}(板载配置 {a.Profile + 1} / {a.Profiles},主层 + Fn 层;只备份当前配置,切配置会写 flash,不切)");
            return (1, true);
        });
    }

    public (string Title, MKKey[][] Keys, MKKey[][]? Defaults) ReadAll(int profile, Action<string> log)
    {
        // Only 0 is accepted; the index actually shown comes from the device info, not from this
        // argument.
        if (profile != 0) throw OnboardException.Refused("只支持键盘当前的板载配置");
        return Session<(string, MKKey[][], MKKey[][]?)>(log, l =>
        {
            var b = ReadFull(l, "read");
            // Defaults is always null, in line with HasDefaults being false.
            return ($"{m.Title} · 板载配置 {b.Profile + 1}", ToMK(b), null);
        });
    }

    /// 写键盘之前的统一准备:
    ///   - 有软件控灯模式的型号:停在软件控灯模式就先发 74 00 退出,退不出就不写。
    ///   - 其他型号:LightsGate 给出不能写的理由时拒绝写。
    private void PrepareWrite(AsusOnboardLink l)
    {
        if (m.SwMode)
        {
            if (l.SwMode() != 0)
            {
                l.SwOff();
                if (l.SwMode() != 0)
                    throw OnboardException.Refused("键盘退不出软件控灯模式(27 还是 1),先停 Peldera 灯光、关 Gear Link / Armoury Crate 再试");
            }
        }
        else if (AsusOnboard.LightsGate(m.BoardId) is string why)
        {
            throw OnboardException.Refused(why);
        }
    }

    /// 只改这一个板载配置:键盘现在用的配置必须是备份里的那个,否则说清后果拒绝。
    private static void CheckProfile(AsusOnboardBackup cur, AsusOnboardBackup want)
    {
        if (cur.Profile != want.Profile)
            throw OnboardException.Refused($"键盘现在是板载配置 {cur.Profile + 1},备份是配置 {want.Profile + 1};只改这个配置(切配置会写 flash,Peldera 不切),请先在键盘上切到配置 {want.Profile + 1}");
        // Slot and source lists must match layer by layer and in order; targets and triggers may
        // differ, because those are what gets written.
        if (cur.Layers.Length != want.Layers.Length
            || !cur.Layers.Zip(want.Layers).All(x => x.First.Slots.SequenceEqual(x.Second.Slots) && x.First.Sources.SequenceEqual(x.Second.Sources)))
            throw OnboardException.Refused("备份的键表和这块键盘对不上,不写");
    }

    /// <summary>
    /// expected is the table the caller read earlier. Every changed slot must still equal it on the
    /// keyboard, or the whole save is refused before anything is written.
    /// </summary>
    public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][]? expected, Action<string> log)
    {
        if (profile != 0) throw OnboardException.Refused("只支持键盘当前的板载配置");
        var want = Factory() ?? throw OnboardException.Refused("还没有原厂备份,不写");
        return Session(log, l =>
        {
            var r = new OnboardResult();
            var cur = ReadFull(l, "before");
            CheckProfile(cur, want);
            var table = ToMK(cur);
            foreach (var (li, d) in changes)
            {
                // A null expected refuses any non-empty change set. An empty one goes on to
                // PrepareWrite and a before-backup, but writes nothing and skips SaveProfile.
                if (li < 0 || li >= table.Length || expected == null || li >= expected.Length)
                    throw OnboardException.Refused($"层 {li + 1} 不存在");
                foreach (int slot in d.Keys)
                    if (slot < 0 || slot >= table[li].Length || slot >= expected[li].Length || table[li][slot] != expected[li][slot])
                        throw OnboardException.Refused("键盘里的键位和读取时不一样了(可能被 Gear Link / Armoury Crate 改过),请重新读取");
            }

            // Lighting is touched only after every check has passed, so a refused save leaves the
            // lighting mode alone.
            PrepareWrite(l);

            // The before-backup is written before the first key write and keeps the read's Created
            // time.
            r.Backup = OnboardBackups.SaveBefore(Id, cur, cur.Created);
            log("[改键] 改动前备份:" + r.Backup);
            var ok = new List<(int src, int old, int exp)>();
            foreach (var (li, d) in changes.OrderBy(x => x.Key))
            {
                var L = cur.Layers[li];
                foreach (var (slot, want2) in d.OrderBy(x => x.Key))
                {
                    // A slot that already holds the wanted key is skipped, with no write and no
                    // failure entry.
                    if (table[li][slot] == want2) continue;
                    // i indexes this layer's parallel arrays; cur comes from ReadFull, so its slot
                    // order is m.Keys order.
                    int i = Array.IndexOf(L.Slots, slot);
                    if (i < 0) { r.Failures.Add($"{L.Name} 槽 {slot} 不在键表里"); continue; }
                    if (!table[li][slot].Editable) { r.Failures.Add($"{L.Name} 槽 {slot} 是特殊键(Fn / 固件功能 / 高级键),不改"); continue; }
                    if (AsusOnboard.Encode(want2) is not int code) { r.Failures.Add($"{L.Name} 槽 {slot}:板载只能放普通键 / 7 个媒体键 / 禁用,组合键和其他媒体键不支持"); continue; }
                    try
                    {
                        l.WriteKey(L.Sources[i], code);
                        r.Written++;
                        // ok keeps the source, the previous target and the written code for the
                        // read-back pass.
                        ok.Add((L.Sources[i], L.Targets[i], code));
                    }
                    catch (Exception e) { r.Failures.Add($"{L.Name} 槽 {slot}:{e.Message}"); }
                }
            }
            // Verification runs only after all writes. A failed read counts as -1, and a mismatch
            // triggers one attempt to write the old target back, counted in RolledBack only if it
            // then reads back correctly.
            foreach (var (src, old, exp) in ok)
            {
                int got;
                try { got = l.ReadTarget(src); } catch { got = -1; }
                if (got == exp) { r.Verified++; continue; }
                r.Failures.Add($"源键 0x{src:X4} 读回 {got},应为 {exp}");
                try { l.WriteKey(src, old); if (l.ReadTarget(src) == old) r.RolledBack++; } catch { }
            }
            // The flash save runs once, if at least one write succeeded, even when some read-backs
            // failed.
            if (r.Written > 0) l.SaveProfile();
            return r;
        });
    }

    /// <summary>
    /// CheckProfile proves that slot and source order match, so index i in b and in cur refers to
    /// the same key.
    /// </summary>
    private OnboardResult RestoreFrom(AsusOnboardBackup b, Action<string> log)
    {
        if (b.Model != m.Id || b.Pid != m.Pid) throw OnboardException.Refused("这不是 " + m.Title + " 的备份");
        return Session(log, l =>
        {
            var r = new OnboardResult();
            var cur = ReadFull(l, "before");
            CheckProfile(cur, b);
            PrepareWrite(l);
            r.Backup = OnboardBackups.SaveBefore(Id, cur, cur.Created);
            var written = new List<(int src, int tgt, string label)>();
            for (int li = 0; li < b.Layers.Length; li++)
            {
                var L = b.Layers[li];
                var now = cur.Layers[li];
                for (int i = 0; i < L.Slots.Length; i++)
                {
                    if (now.Targets[i] == L.Targets[i]) continue;
                    int pos = Pos(L.Sources[i]);
                    string label = $"{L.Name} 槽 {L.Slots[i]}";
                    var was = AsusOnboard.Decode(li, pos, now.Targets[i], now.Triggers[i]);
                    var want = AsusOnboard.Decode(li, pos, L.Targets[i], L.Triggers[i]);
                    // The slot is skipped and reported when the current or the backup key decodes
                    // as not editable, or when the backup target is not in WritableTargets.
                    if (!was.Editable || !want.Editable || !AsusOnboard.WritableTargets.Contains(L.Targets[i]))
                    {
                        r.Failures.Add(label + " 是特殊键,跳过(可用 Gear Link 恢复)");
                        continue;
                    }
                    try
                    {
                        l.WriteKey(L.Sources[i], L.Targets[i]);
                        r.Written++;
                        written.Add((L.Sources[i], L.Targets[i], label));
                    }
                    catch (Exception e) { r.Failures.Add(label + ":" + e.Message); }
                }
            }
            // Unlike Save, a mismatched read-back is only reported here; nothing is rolled back.
            foreach (var (src, tgt, label) in written)
            {
                bool ok;
                try { ok = l.ReadTarget(src) == tgt; } catch { ok = false; }
                if (ok) r.Verified++; else r.Failures.Add(label + " 读回不一致");
            }
            if (r.Written > 0) l.SaveProfile();
            return r;
        });
    }

    public OnboardResult RestoreFactory(Action<string> log) => RestoreFrom(Factory() ?? throw OnboardException.Refused("还没有原厂备份"), log);
    /// <summary>
    /// An unreadable or invalid file is refused with the same wrong-model message as a backup from
    /// another model.
    /// </summary>
    public OnboardResult Restore(string path, Action<string> log) => RestoreFrom(Load(path) ?? throw OnboardException.Refused("这不是 " + m.Title + " 的备份"), log);
    /// <summary>
    /// Returns null for an unreadable or invalid file, or one from another model; the layer count
    /// is reported as 1 whatever the dump holds.
    /// </summary>
    public (string Kind, int Layers)? Inspect(string path) { var b = Load(path); return b == null || b.Model != m.Id ? null : (b.Kind ?? "", 1); }
}
