using HidSharp;

namespace DeviceBattery;

// 罗技 G813(插线)的板载配置里,G1~G5 是宏键。
//
// 扇区地址:0 = 目录;1..配置数 = 用户配置扇区;256 起是 ROM 出厂扇区,只读。
// 扇区里从第 32 字节起每个键 4 字节,G1~G5 是前 5 个。

internal sealed class G813OnboardDriver : IOnboardKeymapDriver
{
    public string Id => "g813";
    public string Title => "罗技 G813(实验)";
    public bool Matches(int vid, int pid, string product) => vid == G813Onboard.Vid && pid == G813Onboard.Pid;
    public string[] PauseBoardIds { get; } = { "g813" };
    public string Note => "只支持插线;只有 G1~G5 能改(3 个板载配置各一套);写完按一下 M 键切到别的配置再切回来才生效;先退出 G HUB";
    public bool HasDefaults => false;
    public string[] LayerNames => G813Onboard.LayerNames;
    public string FactoryPath => OnboardBackups.FactoryPath(Id);

    /// <summary>
    /// Each call opens its own link under the hold on PauseBoardIds and disposes it before the hold
    /// ends, so no device handle survives between operations.
    /// </summary>
    T Session<T>(Action<string> log, Func<G813OnboardLink, T> body) =>
        OnboardKeymap.Held(PauseBoardIds, () =>
        {
            using var l = new G813OnboardLink { Log = log };
            l.Open();
            return body(l);
        });

    static G813OnboardBackup ReadFull(G813OnboardLink l, string kind)
    {
        var (desc, raw) = l.ReadDesc();
        int mode = l.Mode(), cur = l.Current();
        var dir = l.ReadSector(0);
        var refs = G813Onboard.DirSectors(dir, desc.Count);
        var sectors = new List<int>(); var fromRom = new List<bool>(); var profiles = new List<byte[]>();
        for (int i = 0; i < desc.Count; i++)
        {
            if (refs[i] is int a && a >= 1 && a <= desc.Count)
            {
                var s = l.ReadSector(a);
                if (G813Onboard.CrcOK(s)) { sectors.Add(a); fromRom.Add(false); profiles.Add(s); continue; }
                l.Log($"[改键] 配置 {i + 1} 扇区 0x{a:X4} CRC 不对,键盘会用 ROM 出厂配置");
            }
            // Profiles past Oob all share the first ROM sector. With Oob = 1, profile 3 reads
            // sector 257.
            int rom = 256 + (i + 1 > desc.Oob ? 1 : i + 1);
            sectors.Add(rom); fromRom.Add(true); profiles.Add(l.ReadSector(rom));
        }
        // At least one ROM sector is read even when Oob is 0.
        var rs = Enumerable.Range(1, Math.Max(1, desc.Oob)).Select(i => l.ReadSector(256 + i)).ToArray();
        return new G813OnboardBackup
        {
            Kind = kind, Created = DateTime.UtcNow, Desc = raw, Mode = mode, Current = cur,
            Dir = dir, DirValid = G813Onboard.CrcOK(dir), Sectors = sectors.ToArray(),
            FromRom = fromRom.ToArray(), Profiles = profiles.ToArray(), Rom = rs,
        };
    }

    static MKKey[][] ToMK(byte[] sector)
    {
        var keys = new MKKey[128];
        // Only slots 0..4 are decoded. The other 123 stay default(MKKey), which equals Empty.
        for (int i = 0; i < 5; i++) keys[i] = G813Onboard.Decode(G813Onboard.Button(sector, i));
        return new[] { keys };
    }

    static G813OnboardBackup? Load(string p)
    {
        // A load error or a backup that is not Valid both come back as null, so callers treat it
        // the same as having no backup.
        try { var o = OnboardBackups.Load<G813OnboardBackup>(p); return o?.Valid == true ? o : null; }
        catch { return null; }
    }

    G813OnboardBackup? Factory() => Load(FactoryPath);

    public (int Layers, bool Created) EnsureFactory(Action<string> log)
    {
        // An existing factory backup is never overwritten or refreshed.
        if (Factory() is { } old) return (old.Profiles.Length, false);
        return Session(log, l =>
        {
            var a = ReadFull(l, "factory");
            // The full read is taken twice, and nothing is saved unless both reads match.
            if (!a.SameData(ReadFull(l, "factory"))) throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
            var p = OnboardBackups.SaveFactory(Id, a);
            log($"[改键] G813 原厂备份已存:{p}({a.Profiles.Length} 个板载配置"
                + (a.FromRom.Any(x => x) ? ",其中有配置还在用 ROM 出厂配置" : "") + $",ROM {a.Rom.Length} 份)");
            return (a.Profiles.Length, true);
        });
    }

    public (string Title, MKKey[][] Keys, MKKey[][]? Defaults) ReadAll(int profile, Action<string> log) => Session(log, l =>
    {
        var b = ReadFull(l, "read");
        if (profile < 0 || profile >= b.Profiles.Length) throw OnboardException.Refused($"板载配置 {profile + 1} 不存在");
        return ($"罗技 G813 · M{profile + 1}" + (b.FromRom[profile] ? "(ROM 出厂配置,只读)" : ""),
            ToMK(b.Profiles[profile]), (MKKey[][]?)null);
    });

    // ---- 写入 ----

    // 写之前确认键盘在板载模式、要写的是用户配置扇区
    static int Prepare(G813OnboardLink l, G813OnboardBackup b, int p)
    {
        // Only Mode 1 passes. Any other mode is refused before write access is granted.
        if (b.Mode != 1)
            throw OnboardException.Refused("键盘现在是电脑控制模式(Peldera 灯光或 G HUB 在控制),先停 Peldera 灯光、退出 G HUB 再写");
        if (p < 0 || p >= b.Profiles.Length) throw OnboardException.Refused($"板载配置 {p + 1} 不存在");
        // A profile is writable only if the directory CRC is valid and the profile has its own
        // user sector in 1..profile count. No new sector is ever allocated.
        if (!b.DirValid || b.FromRom[p] || b.Sectors[p] < 1 || b.Sectors[p] > b.Profiles.Length)
            throw OnboardException.Refused($"板载配置 M{p + 1} 还在用 ROM 出厂配置(键盘里没有用户配置扇区),Peldera 不新建扇区;先用 G HUB 把板载配置存一次");
        // Write access covers only user sectors from this read, never ROM sectors.
        l.AllowWrite(b.Sectors.Where((s, i) => !b.FromRom[i]));
        return b.Sectors[p];
    }

    static void Commit(G813OnboardLink l, int sector, byte[] old, byte[] nw, OnboardResult res, int changed)
    {
        // This check runs against the pre-write image before anything is sent to the device.
        if (!G813Onboard.OnlyGKeysChanged(old, nw)) throw OnboardException.Refused("扇区里 G1~G5 以外的字节变了,不写");
        try { l.WriteSector(sector, nw); }
        catch (Exception e)
        {
            res.Failures.Add("写扇区失败:" + e.Message);
            // RolledBack only counts after the read-back matches. Errors during rollback are
            // swallowed, so the write error stays the reported one.
            try { l.WriteSector(sector, old); if (l.ReadSector(sector).SequenceEqual(old)) res.RolledBack++; } catch { }
            return;
        }
        // Written, Verified and RolledBack count keys, not sectors.
        res.Written += changed;
        if (l.ReadSector(sector).SequenceEqual(nw)) res.Verified += changed;
        else
        {
            res.Failures.Add($"扇区 0x{sector:X4} 读回不一致");
            try { l.WriteSector(sector, old); if (l.ReadSector(sector).SequenceEqual(old)) res.RolledBack += changed; } catch { }
        }
    }

    // 只改这个键的 4 字节,其余字节保持原样
    static byte[] Put(byte[] s, int i, byte[] v)
    {
        // Key i occupies bytes 32+4i..35+4i, so G3 (i = 2) is bytes 40..43. The clone leaves the
        // caller's array untouched.
        var b = (byte[])s.Clone(); Array.Copy(v, 0, b, 32 + 4 * i, 4); return b;
    }

    public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][] expected, Action<string> log)
    {
        // This check runs before the device is opened.
        if (Factory() is null) throw OnboardException.Refused("还没有原厂备份,不写");
        return Session(log, l =>
        {
            var res = new OnboardResult();
            var b = ReadFull(l, "before");
            int sector = Prepare(l, b, profile);
            var old = b.Profiles[profile];
            var before = ToMK(old)[0];
            // Only layer 0 is applied. Other layers are reported, not written.
            if (changes.Keys.Any(k => k != 0)) res.Failures.Add("G813 只有一层,别的层忽略");
            changes.TryGetValue(0, out var todo); todo ??= new();
            // Any requested slot that no longer matches the earlier read refuses the whole save
            // before a backup or write happens.
            foreach (var k in todo.Keys)
                if (k < 0 || k >= before.Length || expected is null || expected.Length == 0 || k >= expected[0].Length || expected[0][k] != before[k])
                    throw OnboardException.Refused("键盘里的键位和读取时不一样了(可能被 G HUB 改过),请重新读取");

            // nw starts as the same array as old, but Put always clones, so old stays the rollback
            // image.
            var nw = old; int changed = 0;
            foreach (var (slot, want) in todo.OrderBy(x => x.Key))
            {
                if (before[slot] == want) continue;
                if (slot >= 5) { res.Failures.Add($"槽 {slot} 不是 G1~G5,G813 只能改 G 键"); continue; }
                if (!before[slot].Editable) { res.Failures.Add($"G{slot + 1} 现在是宏 / 特殊功能,不改"); continue; }
                var bytes = G813Onboard.Encode(want);
                if (bytes is null) { res.Failures.Add($"G{slot + 1}:这个值板载放不了"); continue; }
                nw = Put(nw, slot, bytes); changed++;
            }
            // With nothing changed, no backup is made and nothing is written.
            if (changed == 0) return res;
            // The CRC is recomputed once, after all key edits.
            nw = G813Onboard.WithCrc(nw);

            // The pre-change backup is saved before the write, so a failed write still leaves it
            // on disk.
            res.Backup = OnboardBackups.SaveBefore(Id, b, b.Created);
            log("[改键] 改动前备份:" + res.Backup);
            Commit(l, sector, old, nw, res, changed);
            log("[改键] 写完要按一下 M 键切到别的配置再切回来(或拔插)才生效");
            return res;
        });
    }

    OnboardResult RestoreFrom(G813OnboardBackup b, Action<string> log) => Session(log, l =>
    {
        var res = new OnboardResult();
        var now = ReadFull(l, "before");
        // A backup is only applied if its descriptor bytes and profile count match this keyboard.
        if (!OnboardCmp.Bytes(now.Desc, b.Desc) || now.Profiles.Length != b.Profiles.Length)
            throw OnboardException.Refused("备份的板载配置格式和这块键盘对不上,不还原");
        if (now.Mode != 1)
            throw OnboardException.Refused("键盘现在是电脑控制模式(Peldera 灯光或 G HUB 在控制),先停 Peldera 灯光、退出 G HUB 再还原");
        res.Backup = OnboardBackups.SaveBefore(Id, now, now.Created);
        for (int p = 0; p < now.Profiles.Length; p++)
        {
            // ROM-backed profiles are never written. They are reported only when their content
            // differs from the backup.
            if (!now.DirValid || now.FromRom[p])
            {
                if (!now.Profiles[p].SequenceEqual(b.Profiles[p])) res.Failures.Add($"M{p + 1} 现在用的是 ROM 出厂配置,不用还原");
                continue;
            }
            int sector = Prepare(l, now, p);
            var old = now.Profiles[p]; var nw = old; int n = 0;
            for (int i = 0; i < 5; i++)
            {
                var cur = G813Onboard.Button(old, i);
                var want = G813Onboard.Button(b.Profiles[p], i);
                if (cur.SequenceEqual(want)) continue;
                // A key is skipped if either the current or the backed-up value is a macro or
                // special function.
                if (!G813Onboard.Decode(cur).Editable || !G813Onboard.Decode(want).Editable)
                { res.Failures.Add($"M{p + 1} G{i + 1} 是宏 / 特殊功能,跳过(可用 G HUB 恢复)"); continue; }
                nw = Put(nw, i, want); n++;
            }
            if (n > 0) Commit(l, sector, old, G813Onboard.WithCrc(nw), res, n);
        }
        return res;
    });

    public OnboardResult RestoreFactory(Action<string> log) => RestoreFrom(Factory() ?? throw OnboardException.Refused("还没有原厂备份"), log);
    public OnboardResult Restore(string path, Action<string> log) => RestoreFrom(Load(path) ?? throw OnboardException.Refused("这不是罗技 G813 的备份"), log);
    public (string Kind, int Layers)? Inspect(string path) => Load(path) is { } b ? (b.Kind, b.Profiles.Length) : null;
}
