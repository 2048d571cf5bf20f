/*
 * Carries out the K99 V3 keymap operations against the keyboard. Each one runs inside Held, so the
 * listed official drivers stay paused, and each opens its own link that is disposed at the end.
 * Save first requires a factory backup, then saves a full "before" backup and checks that the keys
 * to change still hold the values the caller read. It then writes only the differing keys,
 * re-reads each changed layer and tries to write back the original value for any mismatch. Both
 * restore paths compare the current layer with the backup, write only keys that are writable on
 * both sides, and verify by re-reading.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>迈从 K99 V3 改键的流程(原子性在这里):「先读原厂 → 改动前读一次 → 写 → 读回核对 → 不对就写回去」。</summary>
internal static class MchoseKeymapFlow {
    /// <summary>读出整份备份:信息区、每个板载配置的 4 层键位和默认层,再加宏区(读不到就留空)。</summary>
    public static MKFullBackup ReadFull(MchoseKeymapLink l, string kind) {
        // The info region is 56 bytes read from area 3. ProfileInfo's first item is the profile
        // count, and its third item is stored as Base.
        var info = l.ReadRaw(3, 0, 56); var prof = l.ProfileInfo();
        var base0 = prof.Item3;
        var u = new List<MKKey[][]>(); var d = new List<MKKey[][]>();
        for (int p = 0; p < prof.Item1; p++) {
            // Every profile contributes 4 user layers (false) and 4 default layers (true).
            u.Add(Enumerable.Range(0, 4).Select(x => l.ReadLayer(p, x, false)).ToArray());
            d.Add(Enumerable.Range(0, 4).Select(x => l.ReadLayer(p, x, true)).ToArray());
        }
        byte[] macros = null;
        // A failed macro read leaves Macros null, and the backup is still returned.
        try { macros = l.ReadRaw(0x0C, 0, 4096); } catch { }
        return new MKFullBackup { Kind = kind, Device = l.Name, Created = DateTime.UtcNow,
            Info = info, Base = base0, User = u.ToArray(), Defaults = d.ToArray(), Macros = macros };
    }
    /// <summary>没图就第一次建一份原厂备份(只读,不写键盘);有了就直接用。</summary>
    public static (MKFullBackup b, bool created) EnsureFactory(Action<string> log) {
        // An existing factory backup is returned without opening the keyboard, and created is
        // false.
        var have = MKFullBackup.Factory(); if (have != null) return (have, false);
        return Held(() => {
            using var l = Open(log);
            // Reads the whole device twice and compares the two results with SameData. Any
            // difference is taken as unstable reading, and nothing is saved.
            var a = ReadFull(l, "factory"); var b = ReadFull(l, "factory");
            if (!a.SameData(b)) throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
            var face = a.User.FirstOrDefault()?.FirstOrDefault();
            // Sanity check on profile 1, layer 1: it must hold at least 50 keys of Type 16, the
            // type OnboardMchoseMore reads as HID usages. Otherwise the backup is refused and not
            // saved.
            if (face == null || face.Count(k => k.Type == 16) < 50)
                throw OnboardException.Refused("读出来的键位不像完整的键表,先不开放写进键盘");
            var path = a.Save();
            log($"[改键] 原厂备份已存:{path}({a.User.Length} 个板载配置、宏区 {a.Macros?.Length ?? 0} 字节)");
            return (a, true);
        });
    }

    /// <summary>读写键盘期间暂停的官方驱动。</summary>
    private static readonly string[] Pause = ["k99", "k99wired"];
    private static T Held<T>(Func<T> body) => OnboardKeymap.Held<T>(Pause, body);

    /// <summary>
    /// The caller owns the returned link, and every flow here disposes it with using.
    /// </summary>
    private static MchoseKeymapLink Open(Action<string> log) { var l = new MchoseKeymapLink { Log = log }; l.Open(); return l; }

    public static (string device, MKKey[][] layers, MKKey[][] defaults) ReadAll(int profile, Action<string> log) => Held(() => {
        using var l = Open(log);
        // Returns the device name with the profile's 4 user layers and its 4 default layers.
        var a = Enumerable.Range(0, 4).Select(x => l.ReadLayer(profile, x, false)).ToArray();
        var b = Enumerable.Range(0, 4).Select(x => l.ReadLayer(profile, x, true)).ToArray();
        return (l.Name, a, b);
    });

    public static OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][] expected, Action<string> log) => Held(() => {
        var r = new OnboardResult();
        // Refuses before opening the keyboard, so no save can happen without a factory backup on
        // disk.
        if (MKFullBackup.Factory() == null) throw OnboardException.Refused("还没有原厂备份,不写");
        using var l = Open(log);
        var fb = ReadFull(l, "before"); if (profile >= fb.User.Length) throw OnboardException.Refused($"板载配置 {profile + 1} 不存在");
        var cur = fb.User[profile];
        // The pre-change backup is written to disk before any key is written, and its path is
        // reported in the result.
        r.Backup = fb.Save(); log("[改键] 改动前备份:" + r.Backup);
        // Conflict check: every key the caller wants to change must still equal what the caller
        // read. One difference aborts the save before any write.
        foreach (var (layer, ks) in changes) foreach (var o in ks.Keys) if (cur[layer][o] != expected[layer][o])
            throw OnboardException.Refused("键盘里的键位和读取时不一样了(可能被官方驱动改过),请重新读取");
        // Writes go in layer order, then slot order. Keys already at their target are skipped. A
        // failed write is recorded and the loop continues.
        foreach (var (layer, ks) in changes.OrderBy(x => x.Key))
        foreach (var (o, v) in ks.OrderBy(x => x.Key)) if (cur[layer][o] != v) {
            var old = cur[layer][o];
            try { l.WriteKey(profile, layer, o, old, v); r.Written++; }
            catch (Exception e) { r.Failures.Add($"层 {layer + 1} 键 {o}:{e.Message}"); }
        }
        // Each changed layer is re-read once, and keys that read back as requested count as
        // Verified.
        foreach (var (layer, ks) in changes) {
            var got = l.ReadLayer(profile, layer, false);
            foreach (var (o, v) in ks) if (got[o] == v) r.Verified++; else {
                r.Failures.Add($"层 {layer + 1} 键 {o} 读回不一致");
                // Rolls back only when the key moved away from its original value and both values
                // are writable. Example: original A, requested B, read back C leads to writing A
                // over C. If A reads back, nothing is written. Rollback errors are ignored.
                if (got[o] != cur[layer][o] && MchoseKeymap.Writable(got[o]) && MchoseKeymap.Writable(cur[layer][o]))
                    try { l.WriteKey(profile, layer, o, got[o], cur[layer][o]); r.RolledBack++; } catch { }
            }
        }
        return r;
    });

    public static int? CurrentProfile(Action<string> log) => Held(() => { using var l = Open(log); return l.CurrentProfile(); });
    /// <summary>
    /// Returns 0 only to satisfy Held's Func&lt;T&gt;.
    /// </summary>
    public static void SwitchProfile(int p, Action<string> log) => Held(() => { using var l = Open(log); l.SwitchProfile(p); return 0; });

    /// <summary>还原整份备份。写进去以后再读一遍核对,对不上就报出来。
    /// onlyFirmware 只还原板载的功能类键。</summary>
    public static OnboardResult RestoreFull(MKFullBackup b, Action<string> log, bool onlyFirmware = false) => Held(() => {
        var r = new OnboardResult();
        using var l = Open(log);
        var n = l.ProfileInfo().Item1;
        // Refuses when the keyboard's profile count differs from the backup's.
        if (n != b.User.Length) throw OnboardException.Refused($"键盘现在有 {n} 个板载配置,备份里是 {b.User.Length} 个,对不上,不还原");
        // Saves a "before" backup of the current state before any write.
        r.Backup = ReadFull(l, "before").Save();
        // Handles at most 4 layers per profile, even if the backup holds more.
        for (int p = 0; p < b.User.Length; p++) for (int x = 0; x < b.User[p].Length && x < 4; x++) {
            var want = b.User[p][x]; var cur = l.ReadLayer(p, x, false);
            var keys = new List<int>();
            // Compares only up to the shorter of the two layers. With onlyFirmware, only keys
            // whose backup value is an editable Fn key are considered.
            for (int o = 0; o < Math.Min(cur.Length, want.Length); o++) if (cur[o] != want[o] && (!onlyFirmware || MchoseFn.Editable(want[o]))) {
                // A key that is not writable on either side is recorded as skipped and not counted
                // as Written.
                if (!(MchoseKeymap.Writable(cur[o]) && MchoseKeymap.Writable(want[o]))) { r.Failures.Add($"配置 {p + 1} 层 {x + 1} 键 {o} 是特殊键,跳过(可用 M HUB 恢复)"); continue; }
                try { l.WriteKey(p, x, o, cur[o], want[o]); r.Written++; keys.Add(o); } catch (Exception e) { r.Failures.Add($"配置 {p + 1} 层 {x + 1} 键 {o}:{e.Message}"); }
            }
            // Re-reads a layer only when at least one write to it succeeded.
            if (keys.Count > 0) {
                var got = l.ReadLayer(p, x, false);
                foreach (var o in keys) if (got[o] == want[o]) r.Verified++; else r.Failures.Add($"配置 {p + 1} 层 {x + 1} 键 {o} 读回不一致");
            }
        }
        return r;
    });

    public static OnboardResult Restore(MKBackup b, Action<string> log) => Held(() => {
        var r = new OnboardResult();
        using var l = Open(log);
        // Older backups with no profile recorded are restored into profile 0.
        int profile = b.Profile ?? 0;
        for (int layer = 0; layer < b.Layers.Length && layer < 4; layer++) {
            var want = b.Layers[layer]; var cur = l.ReadLayer(profile, layer, false);
            var keys = new List<int>();
            for (int o = 0; o < Math.Min(cur.Length, want.Length); o++) if (cur[o] != want[o]) {
                if (!(MchoseKeymap.Writable(cur[o]) && MchoseKeymap.Writable(want[o]))) { r.Failures.Add($"层 {layer + 1} 键 {o} 是特殊键,跳过"); continue; }
                try { l.WriteKey(profile, layer, o, cur[o], want[o]); r.Written++; keys.Add(o); } catch (Exception e) { r.Failures.Add($"层 {layer + 1} 键 {o}:{e.Message}"); }
            }
            if (keys.Count > 0) {
                var got = l.ReadLayer(profile, layer, false);
                foreach (var o in keys) if (got[o] == want[o]) r.Verified++; else r.Failures.Add($"层 {layer + 1} 键 {o} 读回不一致");
            }
        }
        return r;
    });
}
