using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// 一次打开键盘的全部状态: 设备身份, 备份, 已保存的值, 编辑中的值, 已经
/// 实时写进设备的那份. 保存失败时把已经写下去的退回来.
internal sealed class HESession {
    public readonly IHeDriver Driver;
    public HEIdentity Identity { get; private set; }
    public HEBackup Backup { get; private set; }
    public bool BackupCreated { get; private set; }
    /// 已保存的那份, 保存成功前不动
    public HESnapshot Saved { get; private set; }
    /// 编辑中的值
    public HESnapshot Working;
    /// 实时写之后已经送进设备的那份. 关掉页面没保存时用它判断要不要退回
    public HESnapshot Device { get; private set; }
    public HECapabilities Caps => Driver.Caps;
    /// <summary>
    /// This set is rebuilt on every access.
    /// </summary>
    public HashSet<HEKey> KeySet => Driver.Keys.Select(k => k.Key).ToHashSet();
    public Action<string> Log = _ => { };
    List<string> rawReads = new();

    public HESession(IHeDriver driver) => Driver = driver;

    /// 整组件快照: 所有键 + 支持的高级键
    public HESnapshot ReadAll() {
        var snap = new HESnapshot();
        var byKey = Driver.ReadKeys(Driver.Keys.Select(k => k.Key).ToList());
        // A key that is absent from the result or read as null both abort the whole read.
        foreach (var k in Driver.Keys) snap.Keys[k.Key.Id] = byKey.TryGetValue(k.Key, out var v)
            ? v ?? throw new HEError("键 " + k.Name + " 没读到") : throw new HEError("键 " + k.Name + " 没读到");
        foreach (var cap in Caps.Advanced) snap.Replace(cap.Kind, Driver.ReadAdvanced(cap.Kind));
        return snap;
    }

    /// 键盘上切换了板载配置就不再写
    void CheckProfile() {
        if (!Caps.ProfileScoped) return;
        int? now = Driver.CurrentProfile();
        if (now != Identity.Profile)
            throw new HEError($"键盘上切换了板载配置({Identity.Profile?.ToString() ?? "?"} → {now?.ToString() ?? "?"}),不写,请重新打开");
    }

    /// 连读两遍确认值一致, 随后落备份.
    /// 连续两遍必须一样, 不然键盘在两遍之间被改过(原厂驱动同时在用), 备份会收进一份不存在的状态
    public void Load(HEBackupStore store) {
        Identity = Driver.Identify();
        // Without a profile number, CheckProfile would compare against null and never notice a
        // switch.
        if (Caps.ProfileScoped && Identity.Profile == null) throw new HEError("读不出当前板载配置号");
        rawReads = new();
        // Only the first pass is traced, and those lines go into the backup.
        Driver.Trace = s => rawReads.Add(s);
        HESnapshot a;
        try { a = ReadAll(); } finally { Driver.Trace = null; }
        CheckProfile();
        var b = ReadAll();
        CheckProfile();
        if (!a.Equals(b)) {
            var diff = a.Keys.Keys.Where(id => !HEKeyParams.Same(a.Key(id), b.Key(id))).OrderBy(x => x, StringComparer.Ordinal).Take(5);
            throw new HEError($"两遍读到的不一样(键 {string.Join(" ", diff)} {(HEAdvEntry.ListEq(a.Advanced, b.Advanced) ? "" : "/ 高级键")}),可能有别的程序在同时改,不开放");
        }
        if (a.Keys.Count != Driver.Keys.Count) throw new HEError($"只读到 {a.Keys.Count}/{Driver.Keys.Count} 颗键,不开放");
        (Backup, BackupCreated) = store.Ensure(Identity, Caps, a, rawReads);
        Saved = a.Clone();
        Device = a.Clone();
        Working = a.Clone();
        Log($"读取完成:{a.Keys.Count} 键,高级键 {a.Advanced.Count} 组,备份{(BackupCreated ? "新建" : "已有")}");
    }

    /// <summary>
    /// Compares the whole snapshot, advanced entries included.
    /// </summary>
    public bool Dirty => !Working.Equals(Saved);

    /// 实时写进设备的键和已保存的不一致.
    /// 这时候关掉页面要把设备上的值退回已保存的
    public bool LiveDirty => !HESnapshot.KeysEq(Device.Keys, Saved.Keys);

    /// 写前校验. 和已保存的或备份里的值一样的键不再查范围
    public string Validate(HESnapshot s) {
        foreach (var k in Driver.Keys) {
            var p = s.Key(k.Key.Id);
            if (p == null) return "键 " + k.Name + " 没有数据";
            // A key still equal to its saved or backup value skips the range check. Values the
            // device already held never block a save.
            if (p.Equals(Saved?.Key(k.Key.Id)) || p.Equals(Backup?.Snapshot?.Key(k.Key.Id))) continue;
            if (HECheck.Key(p, Caps, Driver.TravelMax(p)) is { } why) return k.Name + ":" + why;
        }
        return HECheck.Advanced(s.Advanced, Caps, KeySet, c => CodeOK(c));
    }

    /// 键值能写: 驱动允许的, 或者已保存的、备份里的高级键用过的
    bool CodeOK(ushort c) {
        // Codes already used by saved or backup advanced entries stay accepted even when the
        // driver would refuse them.
        if (Driver.CodeWritable(c) || Saved.Advanced.Any(e => e.Codes.Contains(c))) return true;
        return Backup?.Snapshot.Advanced.Any(e => e.Codes.Contains(c)) == true;
    }

    /// 把编辑中的键实时写进设备, 和设备上一样的跳过. 返回写了几颗
    public int FlushLive(ISet<HEKey> only = null) {
        // Live writes only apply to onboard storage. Otherwise nothing is written and the result
        // is 0.
        if (Caps.Storage != HEStorage.RamThenCommit) return 0;
        int n = 0;
        foreach (var k in Driver.Keys) {
            if (only != null && !only.Contains(k.Key)) continue;
            var p = Working.Key(k.Key.Id);
            if (p == null || p.Equals(Device.Key(k.Key.Id))) continue;
            if (HECheck.Key(p, Caps, Driver.TravelMax(p)) is { } why) throw new HEError(k.Name + ":" + why);
            // The profile is checked once, before the first actual write.
            if (n == 0) CheckProfile();
            Driver.WriteKey(k.Key, p);
            // Device is updated per key, so if a later key throws, Device still matches what
            // reached the keyboard.
            Device.Keys[k.Key.Id] = p.Clone();
            n++;
        }
        return n;
    }

    /// 把没保存的改动退回, 实时写过的也退回来, 让设备上的设置和已保存的一样
    public void Discard() {
        Working = Saved.Clone();
        // Working is reset first, even when nothing needs writing back.
        if (Caps.Storage != HEStorage.RamThenCommit || !LiveDirty) return;
        CheckProfile();
        foreach (var k in Driver.Keys) {
            var p = Saved.Key(k.Key.Id);
            if (p == null || p.Equals(Device.Key(k.Key.Id))) continue;
            Driver.WriteKey(k.Key, p);
            Device.Keys[k.Key.Id] = p.Clone();
        }
        Log("已放弃没保存的改动(内存写回)");
    }

    /// 先校验, 写完读回校验, 对不上就把保存前的设置写回去
    public SaveResult Save() {
        if (Validate(Working) is { } why) throw new HEError(why);
        CheckProfile();
        // The fresh read is compared with Device, not Saved, so keys written live do not count as
        // outside changes.
        var cur = ReadAll();
        if (!cur.Equals(Device)) {
            // 键盘里的设置和 Peldera 读到的不一样(原厂驱动改过), 不拿旧值盖掉别的程序的改动
            var diff = cur.Keys.Keys.Where(id => !HEKeyParams.Same(cur.Key(id), Device.Key(id))).OrderBy(x => x, StringComparer.Ordinal).Take(5).ToList();
            throw new HEError("键盘里的设置和 Peldera 读到的不一样了(" + (diff.Count == 0 ? "高级键" : "键 " + string.Join(" ", diff)) + "),可能原厂驱动改过。没写,请重新读取");
        }
        var before = Saved.Clone();
        var target = Working.Clone();
        var r = new SaveResult();
        try {
            Write(target, cur, r);
            var back = ReadAll();
            // The read-back must match the whole target, advanced entries included.
            if (!back.Equals(target)) {
                var diff = back.Keys.Keys.Where(id => !HEKeyParams.Same(back.Key(id), target.Key(id))).OrderBy(x => x, StringComparer.Ordinal).Take(5).ToList();
                throw new HEError("写完读回来对不上(" + (diff.Count == 0 ? "高级键" : "键 " + string.Join(" ", diff)) + ")");
            }
        } catch (Exception ex) {
            Log($"保存失败,回滚到保存前:" + ex.Message);
            var back = new SaveResult();
            HESnapshot c;
            // The rollback diffs against a fresh read, falling back to the pre-save read if that
            // fails.
            try { c = ReadAll(); } catch { c = cur; }
            // Device and Saved move to before only if the rollback write succeeds. Working keeps
            // the attempted edits either way.
            try { Write(before, c, back); Device = before.Clone(); Saved = before.Clone(); }
            catch (Exception rb) { Log("回滚也失败:" + rb.Message); }
            // Always throws, even after a successful rollback.
            throw new HEError("保存没成功,已尽量恢复成保存前的设置:" + ex.Message);
        }
        Saved = target.Clone();
        Device = target.Clone();
        Log($"保存完成:写 {r.KeysWritten} 键{(r.Committed ? " + 保存" : "")},高级键 [{string.Join(", ", r.AdvancedKinds.Select(HEName.Raw))}]");
        return r;
    }

    void Write(HESnapshot target, HESnapshot cur, SaveResult r) {
        CheckProfile();
        // 板载存储的高级键有改动时, 等高级键写完再统一保存
        var taken = Caps.Advanced.Any(a => a.Writable && a.Storage == HEStorage.RamThenCommit
                                        && !HEAdvEntry.ListEq(target.Entries(a.Kind), cur.Entries(a.Kind)));
        foreach (var k in Driver.Keys) {
            var p = target.Key(k.Key.Id);
            if (p == null || p.Equals(cur.Key(k.Key.Id))) continue;
            Driver.WriteKey(k.Key, p);
            r.KeysWritten++;
        }
        // Commits even with no keys written this call when target keys differ from Saved. Keys
        // written live by FlushLive are on the device but not yet committed.
        if (Caps.Storage == HEStorage.RamThenCommit
            && (r.KeysWritten > 0 || !HESnapshot.KeysEq(target.Keys, Saved.Keys))
            && !taken) { Driver.Commit(); r.Committed = true; }
        foreach (var cap in Caps.Advanced.Where(a => a.Writable)) {
            var want = target.Entries(cap.Kind);
            if (HEAdvEntry.ListEq(want, cur.Entries(cap.Kind))) continue;
            // The profile is rechecked before each advanced kind.
            CheckProfile();
            Driver.WriteAdvanced(cap.Kind, want);
            r.AdvancedKinds.Add(cap.Kind);
        }
        if (taken) { CheckProfile(); Driver.Commit(); r.Committed = true; }
    }

    /// 从备份恢复出厂: 把备份快照当作编辑值, 走一遍保存
    public SaveResult RestoreFactory() {
        // On failure, Working stays as the backup snapshot.
        Working = Backup.Snapshot.Clone();
        return Save();
    }

    /// 离开页面: 丢掉没保存的编辑, 实时写过的退回来
    public void Close() {
        // Errors are logged and swallowed, so closing never throws.
        try { Discard(); }
        catch { Log("关闭时写回内存失败"); }
    }

    public sealed class SaveResult {
        public int KeysWritten;
        public bool Committed;
        public List<HEAdvKind> AdvancedKinds = new();
    }
}
