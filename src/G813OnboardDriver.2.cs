/*
 * Implements onboard key remapping for one keyboard model. Every public operation runs inside
 * Session, which pauses the listed lighting boards and holds an open link for the duration.
 * ReadFull takes a snapshot of the directory sector, each profile sector (or its ROM fallback) and
 * the ROM sectors, and reading, saving and restoring all work from that snapshot. Writes need a
 * factory backup on disk first. They then pass through Prepare, which checks the mode and unlocks
 * the user sectors, and end in Commit, which writes one whole sector, reads it back and writes the
 * old bytes back if the write fails or does not match.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HidSharp;

namespace DeviceBattery;

/// <summary>
/// 罗技 G813 的板载键位。
/// - 扇区 0 是目录,记着每个板载配置用的扇区号;没启用或 CRC 不对的配置,键盘用 ROM 里的出厂配置(0x100 起)。
/// - 配置扇区里每个键位 4 字节,从 32+4i 开始;只有 G1~G5 能改。
/// </summary>
internal sealed class G813OnboardDriver : IOnboardKeymapDriver
{
    public string Id => "g813";
    public string Title => "罗技 G813(实验)";
    public bool Matches(int vid, int pid, string product) => vid == 0x046D && pid == 0xC33F;
    public string Note => "只支持插线;只有 G1~G5 能改(3 个板载配置各一套);写完按一下 M 键切到别的配置再切回来才生效;先退出 G HUB";
    public bool HasDefaults => false;
    public string[] LayerNames => G813Onboard.LayerNames;
    public string FactoryPath => OnboardBackups.FactoryPath(Id);
    public string[] PauseBoardIds { get; } = { "g813" };

    /// <summary>
    /// Returns null both when loading throws and when the loaded backup reports Valid false, so
    /// callers treat a damaged file the same as a missing one.
    /// </summary>
    private static G813OnboardBackup? Load(string p)
    { try { var v = OnboardBackups.Load<G813OnboardBackup>(p); return v is { Valid: true } ? v : null; } catch { return null; } }
    private G813OnboardBackup? Factory() => Load(FactoryPath);

    /// <summary>
    /// The link is opened inside the held block and disposed when the lambda ends, so lighting
    /// stays paused for all device traffic and resumes only after the link is closed.
    /// </summary>
    private T Session<T>(Action<string> log, Func<G813OnboardLink, T> body)
        => OnboardKeymap.Held(PauseBoardIds, () => { using var l = new G813OnboardLink { Log = log }; l.Open(); return body(l); });

    /// <summary>读整块:目录、当前配置、当前模式、所有板载配置(扇区没启用的读 ROM 里的出厂配置)。</summary>
    private static G813OnboardBackup ReadFull(G813OnboardLink l, string kind)
    {
        var (desc, rawDesc) = l.ReadDesc();
        int mode = l.Mode(), cur = l.Current();
        var dir = l.ReadSector(0);
        // DirSectors gives one nullable sector number per profile. The loop accepts it only within
        // 1..desc.Count, so with 3 profiles an entry of 0 or 4 sends that profile to the ROM path.
        var ds = G813Onboard.DirSectors(dir, desc.Count);
        var secs = new List<int>(); var fromRom = new List<bool>(); var prof = new List<byte[]>();
        for (int i = 0; i < desc.Count; i++)
        {
            if (ds[i] is int s && s >= 1 && s <= desc.Count)
            {
                var b = l.ReadSector(s);
                if (G813Onboard.CrcOK(b)) { secs.Add(s); fromRom.Add(false); prof.Add(b); continue; }
                l.Log($"[改键] 配置 {i + 1} 扇区 0x{s:X4} CRC 不对,键盘会用 ROM 出厂配置");
            }
            // 扇区没启用或 CRC 不对:读 ROM 里的出厂配置
            int rom = 0x100 + (i + 1 > desc.Oob ? 1 : i + 1);
            // The ROM index is 0x100+(i+1) while i+1 ≤ desc.Oob, otherwise 0x101. For example,
            // with Oob = 2 and three profiles, profiles 1 and 2 read 0x101 and 0x102, and profile
            // 3 reads 0x101.
            secs.Add(rom); fromRom.Add(true); prof.Add(l.ReadSector(rom));
        }
        // Even when Oob is below 1, sector 0x101 is still read, so Rom always has at least one
        // entry.
        var rts = desc.Oob < 1 ? new[] { l.ReadSector(0x100 + 1) }
                               : Enumerable.Range(1, desc.Oob).Select(i => l.ReadSector(0x100 + i)).ToArray();
        // Sectors, FromRom and Profiles are parallel arrays indexed by profile. DirValid keeps the
        // directory CRC result for Prepare and RestoreFrom.
        return new G813OnboardBackup { Kind = kind, Created = DateTime.UtcNow, Desc = rawDesc, Mode = mode, Current = cur,
            Dir = dir, DirValid = G813Onboard.CrcOK(dir), Sectors = secs.ToArray(), FromRom = fromRom.ToArray(),
            Profiles = prof.ToArray(), Rom = rts };
    }

    private static MKKey[][] ToMK(byte[] sector)
    {
        // The row has 128 slots, but only slots 0–4 are decoded. The rest stay MKKey.Empty, which
        // is what Save compares any higher slot against.
        var row = new MKKey[128];
        for (int i = 0; i < 5; i++) row[i] = G813Onboard.Decode(G813Onboard.Button(sector, i));
        return new[] { row };
    }

    /// <summary>
    /// Works on a copy, so the snapshot sector stays intact as the rollback source. For example,
    /// button i = 2 lands at bytes 40–43.
    /// </summary>
    private static byte[] Put(byte[] s, int i, byte[] v) { var c = (byte[])s.Clone(); Array.Copy(v, 0, c, 32 + 4 * i, 4); return c; }

    /// <summary>只写 G1~G5 的键位那几个字节,扇区里其他字节原样写回去,写完读回来对比。</summary>
    private static void Commit(G813OnboardLink l, int sector, byte[] old, byte[] nw, OnboardResult res, int changed)
    {
        // The refusal is thrown before anything is sent, so the device is untouched.
        if (!G813Onboard.OnlyGKeysChanged(old, nw)) throw OnboardException.Refused("扇区里 G1~G5 以外的字节变了,不写");
        try { l.WriteSector(sector, nw); }
        catch (Exception e)
        {
            res.Failures.Add("写扇区失败:" + e.Message);
            // When the write throws, the old bytes are written back and RolledBack rises by one
            // only if they read back exactly. Errors during this rollback are swallowed, so the
            // reported failure is the original one.
            try { l.WriteSector(sector, old); if (l.ReadSector(sector).SequenceEqual(old)) res.RolledBack++; } catch { }
            return;
        }
        // Written and Verified count changed keys, not sectors.
        res.Written += changed;
        if (l.ReadSector(sector).SequenceEqual(nw)) { res.Verified += changed; return; }
        res.Failures.Add($"扇区 0x{sector:X4} 读回不一致");
        // On a read-back mismatch the old sector is rewritten, and RolledBack grows by the
        // changed-key count only if that rewrite reads back exactly.
        try { l.WriteSector(sector, old); if (l.ReadSector(sector).SequenceEqual(old)) res.RolledBack += changed; } catch { }
    }

    public (int, bool) EnsureFactory(Action<string> log)
    {
        // An existing valid backup returns at once without opening the device. Created = false
        // tells the caller nothing new was saved.
        if (Factory() is G813OnboardBackup fb) return (fb.Profiles.Length, false);
        return Session(log, l =>
        {
            var f = ReadFull(l, "factory");
            var f2 = ReadFull(l, "factory");
            // Two full reads must match before the snapshot is stored as the factory reference.
            if (!f.SameData(f2)) throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
            string p = OnboardBackups.SaveFactory(Id, f);
            log($"[改键] G813 原厂备份已存:{p}({f.Profiles.Length} 个板载配置" + (f.FromRom.Contains(true) ? ",其中有配置还在用 ROM 出厂配置" : "") + $",ROM {f.Rom.Length} 份)");
            return (f.Profiles.Length, true);
        });
    }

    public (string, MKKey[][], MKKey[][]?) ReadAll(int profile, Action<string> log)
        => Session(log, l =>
        {
            var f = ReadFull(l, "read");
            if (profile < 0 || profile >= f.Profiles.Length) throw OnboardException.Refused($"板载配置 {profile + 1} 不存在");
            // Defaults is always null, in line with HasDefaults being false.
            return ($"罗技 G813 · M{profile + 1}" + (f.FromRom[profile] ? "(ROM 出厂配置,只读)" : ""), ToMK(f.Profiles[profile]), null);
        });

    /// <summary>动手之前要确认的:板载模式、这个配置有用户配置扇区;再把有用户配置的扇区都放开写。</summary>
    private static int Prepare(G813OnboardLink l, G813OnboardBackup b, int p)
    {
        // Any mode other than 1 is refused before the profile index is even checked.
        if (b.Mode != 1) throw OnboardException.Refused("键盘现在是电脑控制模式(Peldera 灯光或 G HUB 在控制),先停 Peldera 灯光、退出 G HUB 再写");
        if (p < 0 || p >= b.Profiles.Length) throw OnboardException.Refused($"板载配置 {p + 1} 不存在");
        // 没有用户配置扇区的配置(还在用 ROM 出厂配置):Peldera 不新建扇区。
        if (!b.DirValid || b.FromRom[p] || b.Sectors[p] < 1 || b.Sectors[p] > b.Profiles.Length)
            throw OnboardException.Refused($"板载配置 M{p + 1} 还在用 ROM 出厂配置(键盘里没有用户配置扇区),Peldera 不新建扇区;先用 G HUB 把板载配置存一次");
        // Every non-ROM profile's sector is unlocked, not only the target one. RestoreFrom calls
        // this once per profile, passing the same set each time.
        l.AllowWrite(Enumerable.Range(0, b.Profiles.Length).Where(i => !b.FromRom[i]).Select(i => b.Sectors[i]));
        return b.Sectors[p];
    }

    public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][]? expected, Action<string> log)
    {
        if (Factory() is null) throw OnboardException.Refused("还没有原厂备份,不写");
        return Session(log, l =>
        {
            var r = new OnboardResult();
            var b = ReadFull(l, "before");
            int sec = Prepare(l, b, profile);
            var old = b.Profiles[profile];
            var now = ToMK(old)[0];

            // Changes for other layers only add a failure note; layer 0 is still saved.
            if (changes.Keys.Any(k => k != 0)) r.Failures.Add("G813 只有一层,别的层忽略");
            var ch = changes.TryGetValue(0, out var m) ? m : new Dictionary<int, MKKey>();
            // Each requested slot must still equal the matching entry in expected[0]. A null or
            // empty expected therefore refuses any non-empty change set.
            foreach (var k in ch.Keys)
                if (k < 0 || k >= now.Length || expected == null || expected.Length == 0 || k >= expected[0].Length || expected[0][k] != now[k])
                    throw OnboardException.Refused("键盘里的键位和读取时不一样了(可能被 G HUB 改过),请重新读取");

            var nsec = old;
            int n = 0;
            foreach (var (slot, key) in ch.OrderBy(x => x.Key))
            {
                // Keys equal to the current value are skipped silently. Other rejected slots add a
                // note and do not abort the rest.
                if (now[slot] == key) continue;
                if (slot >= 5) { r.Failures.Add($"槽 {slot} 不是 G1~G5,G813 只能改 G 键"); continue; }
                if (!now[slot].Editable) { r.Failures.Add($"G{slot + 1} 现在是宏 / 特殊功能,不改"); continue; }
                var by = G813Onboard.Encode(key);
                if (by is null) { r.Failures.Add($"G{slot + 1}:这个值板载放不了"); continue; }
                nsec = Put(nsec, slot, by); n++;
            }
            // When no slot changed, the method returns before any backup file is written or sector
            // is sent.
            if (n == 0) return r;
            // The CRC is recomputed once, after all edits, because every edited byte changes it.
            nsec = G813Onboard.WithCrc(nsec);

            // The pre-change snapshot is on disk before Commit, so it exists even if the write
            // fails.
            r.Backup = OnboardBackups.SaveBefore(Id, b, b.Created);
            log($"[改键] 改动前备份:{r.Backup}");
            Commit(l, sec, old, nsec, r, n);
            log("[改键] 写完要按一下 M 键切到别的配置再切回来(或拔插)才生效");
            return r;
        });
    }

    private OnboardResult RestoreFrom(G813OnboardBackup b, Action<string> log) => Session(log, l =>
    {
        var r = new OnboardResult();
        var f = ReadFull(l, "before");
        // Comparing the raw descriptor bytes and the profile count rejects backups taken from a
        // different layout before anything is saved or written.
        if (!OnboardCmp.Bytes(f.Desc, b.Desc) || f.Profiles.Length != b.Profiles.Length) throw OnboardException.Refused("备份的板载配置格式和这块键盘对不上,不还原");
        if (f.Mode != 1) throw OnboardException.Refused("键盘现在是电脑控制模式(Peldera 灯光或 G HUB 在控制),先停 Peldera 灯光、退出 G HUB 再还原");
        r.Backup = OnboardBackups.SaveBefore(Id, f, f.Created);
        for (int p = 0; p < f.Profiles.Length; p++)
        {
            // ROM-backed profiles are never written. When the directory CRC is bad, every profile
            // takes this path.
            if (!f.DirValid || f.FromRom[p])
            {
                if (!f.Profiles[p].SequenceEqual(b.Profiles[p])) r.Failures.Add($"M{p + 1} 现在用的是 ROM 出厂配置,不用还原");
                continue;
            }
            // The returned sector is ignored; f.Sectors[p] is used directly in Commit.
            Prepare(l, f, p);
            var old = f.Profiles[p];
            var nsec = old;
            int n = 0;
            for (int i = 0; i < 5; i++)
            {
                var cur = G813Onboard.Button(old, i);
                var want = G813Onboard.Button(b.Profiles[p], i);
                // Raw 4-byte entries are compared, so any byte difference counts as a change.
                if (cur.SequenceEqual(want)) continue;
                // Both sides must decode as editable, so a restore neither writes nor overwrites a
                // macro or special entry.
                if (!G813Onboard.Decode(cur).Editable || !G813Onboard.Decode(want).Editable)
                { r.Failures.Add($"M{p + 1} G{i + 1} 是宏 / 特殊功能,跳过(可用 G HUB 恢复)"); continue; }
                nsec = Put(nsec, i, want); n++;
            }
            if (n > 0) Commit(l, f.Sectors[p], old, G813Onboard.WithCrc(nsec), r, n);
        }
        return r;
    });

    public OnboardResult RestoreFactory(Action<string> log) => RestoreFrom(Factory() ?? throw OnboardException.Refused("还没有原厂备份"), log);
    public OnboardResult Restore(string path, Action<string> log) => RestoreFrom(Load(path) ?? throw OnboardException.Refused("这不是罗技 G813 的备份"), log);

    /// <summary>
    /// Returns null for an unreadable or invalid file; otherwise returns its kind and profile
    /// count.
    /// </summary>
    public (string, int)? Inspect(string path) { var b = Load(path); return b is null ? null : (b.Kind, b.Profiles.Length); }
}
