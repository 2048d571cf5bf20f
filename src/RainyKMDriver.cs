/*
 * Reads, backs up, writes and restores the onboard keymap of one keyboard model through
 * RainyKMLink. Every device operation runs inside Session, which wraps the work in Held with this
 * model's pause ids, opens a link and disposes it afterwards. ReadFull takes a six-layer snapshot
 * guarded by a config check before and after, and EnsureFactory, Save and RestoreFull all start
 * from such a snapshot. Save and RestoreFull refuse when the keyboard is on a different onboard
 * config than the reference backup, build a plan of changed keys, store a before-backup, then
 * write inside WriteSession and tally results in an OnboardResult.
 */
using System.Text.Json;

namespace DeviceBattery;

/// <summary>WOBKEY Rainy 75 V2 的板载键位读取、备份、写入和还原(实验)。
/// 一切只作用于键盘当前的板载配置。</summary>
internal sealed class RainyKMDriver : IOnboardKeymapDriver
{
    /// <summary>
    /// Shared instance; BackupSelfTest calls Inspect, LayerNames and Matches through it.
    /// </summary>
    public static readonly RainyKMDriver Instance = new();
    public const string ModelTag = "wobkey-rainy75v2";
    public string Id => ModelTag;
    public string[] PauseBoardIds { get; } = ["wobkey-rainy75v2"];
    private static readonly string[] Pause = ["wobkey-rainy75v2"];
    public string Title => "WOBKEY 雨75 V2(实验)";
    /// <summary>
    /// Matching uses only the vendor and product id and ignores the product string, so the
    /// self-test passes an empty one.
    /// </summary>
    public bool Matches(int vid, int pid, string product) => vid == RainyKMLink.Vid && pid == RainyKMLink.Pid;
    public string Note => "只支持插线,只改键盘当前的板载配置;先关掉 WOBHub 网页驱动";
    /// <summary>
    /// No defaults are offered, which is why ReadAll returns null for Defaults.
    /// </summary>
    public bool HasDefaults => false;
    public bool EmptyWritable => true;
    /// <summary>
    /// The layer count comes from the factory backup when one loads, otherwise 6, clamped to 1..6;
    /// a backup with 6 layers yields the first 6 names, and no backup also yields 6.
    /// </summary>
    public string[] LayerNames => RainyKM.Names.Take(Math.Clamp(
        RainyKMBackup.TryLoad(FactoryPath)?.Layers.Length ?? 6, 1, 6)).ToArray();
    public string FactoryPath => OnboardBackups.FactoryPath(Id);

    /// <summary>
    /// All device work is funnelled through OnboardKeymap.Held with this driver's pause ids.
    /// </summary>
    private static T Held<T>(Func<T> body) => OnboardKeymap.Held<T>(Pause, body);

    /// <summary>打开 → 做活 → 关掉。</summary>
    private static T Session<T>(Action<string>? log, Func<RainyKMLink, T> body) => Held(() =>
    {
        // The using disposes the link whether body returns or throws, so a refused operation still
        // closes the device.
        using var l = new RainyKMLink { Log = log };
        l.Open();
        return body(l);
    });

    /// <summary>读完整备份(整个键位板,6 层)。读不齐就不给用。读前读后板载配置
    /// 必须一致,否则读到的不是同一份键表。</summary>
    private static RainyKMBackup ReadFull(RainyKMLink l, string kind)
    {
        // Config is sampled before and after the probe, because a change in between would mean the
        // layers could mix two configs.
        var cfg = l.CurrentConfig();
        var ls = l.ProbeLayers();
        // Anything other than exactly 6 layers is refused, so every snapshot taken here has 6
        // layers.
        if (ls.Count != 6) throw OnboardException.Refused($"只读到 {ls.Count} 层键位(官方驱动是 6 层),读不全,先不开放写进键盘");
        if (l.CurrentConfig() != cfg) throw OnboardException.Refused("读的时候键盘切了板载配置,请别按切配置键,重新读取");
        return new RainyKMBackup
        {
            Model = ModelTag, Created = DateTime.UtcNow, Kind = kind, Device = l.Name,
            Firmware = l.Version(), Profile = "current", Config = cfg, Layers = ls.ToArray(),
        };
    }

    /// <summary>写/还原之前确认键盘还在同一套板载配置。</summary>
    internal static void SameConfig(RainyKMBackup now, RainyKMBackup b, string what)
    {
        // Config is zero-based internally and messages add 1, so Config 0 is shown to the user as
        // config 1.
        if (now.Config != b.Config)
            throw OnboardException.Refused($"键盘现在在板载配置 {now.Config + 1},{what}是在板载配置 {b.Config + 1} 下做的,请先在键盘上切回配置 {b.Config + 1} 再来");
    }

    /// <summary>校验用的原厂备份:压根不知道原厂长什么样就写,和覆盖原厂是一回事。</summary>
    private RainyKMBackup Factory() => RainyKMBackup.TryLoad(FactoryPath)
        ?? throw OnboardException.Refused("还没有原厂备份,不写");

    /// <summary>
    /// Returns (1, true) only after a fresh factory backup has been read, checked, saved and read
    /// back. An existing backup short-circuits to (1, false) without touching the device. The 1 is
    /// the single onboard config this driver handles.
    /// </summary>
    public (int Layers, bool Created) EnsureFactory(Action<string> log)
    {
        if (RainyKMBackup.TryLoad(FactoryPath) != null) return (1, false);  // 已有备份就不重取
        return Session(log, l =>
        {
            var b = ReadFull(l, "factory");
            // A second full read must match the first; differing reads are treated as an unstable
            // link, and nothing is saved.
            var b2 = ReadFull(l, "factory");
            if (!b.SameData(b2)) throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
            // Only the first layer goes through RainyKM.Check, and a non-null reason refuses the
            // backup.
            var why = RainyKM.Check(b.Layers[0]);
            if (why != null) throw OnboardException.Refused($"{why},先不开放写进键盘");
            var path = OnboardBackups.SaveFactory(Id, b);
            // 已有备份时写入被拒
            // ——不能声称写过了,否则「有没有原厂备份」就是错的
            var back = RainyKMBackup.TryLoad(path);
            // Reading the file back catches both a failed save and a different file that was
            // already in place, either of which would make later factory checks compare against
            // the wrong data.
            if (back == null || !back.SameData(b))
                throw OnboardException.Refused("原厂备份写完读回不一致(或已有别的原厂备份)");
            log($"[改键] 雨75 V2 原厂备份已存:{path}(板载配置 {b.Config + 1},{b.Layers.Length} 层)");
            return (1, true);
        });
    }

    /// <summary>
    /// Only profile 0, meaning the keyboard's current config, is accepted. The probed layer count
    /// must equal LayerNames.Length, so the listed layer names and the returned slot arrays have
    /// the same size.
    /// </summary>
    public (string Title, MKKey[][] Keys, MKKey[][]? Defaults) ReadAll(int profile, Action<string> log)
    {
        if (profile != 0) throw OnboardException.Refused("只能读键盘当前的板载配置");
        var want = LayerNames.Length;
        return Session<(string, MKKey[][], MKKey[][]?)>(log, l =>
        {
            var cfg = l.CurrentConfig();
            var ls = l.ProbeLayers();
            if (ls.Count != want) throw OnboardException.Refused($"这次读到 {ls.Count} 层,和原厂备份的 {want} 层对不上");
            // Each raw layer is converted to slot form together with its index, because ToSlots
            // takes the layer number.
            return ($"{l.Name} · 板载配置 {cfg + 1}",
                    ls.Select((x, i) => RainyKM.ToSlots(x, i)).ToArray(), null);
        });
    }

    /// <summary>
    /// Reads the keyboard fresh and checks it against the factory backup's config and the caller's
    /// expected table. It stores a before-backup and writes only keys that actually change.
    /// Unmapped, unsupported or reserved slots go into Failures, while a mismatch with expected
    /// aborts the whole save before any write.
    /// </summary>
    public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][] expected, Action<string> log)
    {
        if (profile != 0) throw OnboardException.Refused("只能改键盘当前的板载配置");
        // The factory backup is loaded before the session opens, so a missing backup is refused
        // without touching the device.
        var fac = Factory();
        return Session(log, l =>
        {
            var res = new OnboardResult();
            var before = ReadFull(l, "before");
            SameConfig(before, fac, "原厂备份");  // 键盘切了配置就拒写,不把另一套表覆盖上去
            // The before-backup is saved ahead of any write, so it exists even if writing later
            // fails.
            res.Backup = OnboardBackups.SaveBefore(Id, before, before.Created);
            var plan = new List<(int layer, int slot, int pos, int oldCode, int newCode)>();
            // Layers and slots are visited in ascending key order, which fixes both the write
            // order and the order of Failures entries.
            foreach (var (layer, ch) in changes.OrderBy(x => x.Key))
            {
                if (layer < 0 || layer >= before.Layers.Length) throw OnboardException.Refused($"层 {layer + 1} 越界");
                foreach (var (slot, key) in ch.OrderBy(x => x.Key))
                {
                    // Slot numbers are UI positions; SlotKey maps them to key positions, and
                    // unmapped slots are reported and skipped.
                    if (!RainyKM.SlotKey.TryGetValue(slot, out var pos)) { res.Failures.Add($"{RainyKM.Nm(layer)} 槽 {slot} 不是键位,跳过"); continue; }
                    var oldCode = RainyKM.Code(before.Layers[layer], pos);
                    // 回读和读取时的期望表不一致(比如被 WOBHub 改过)就拒写
                    if (layer >= expected.Length || slot >= expected[layer].Length || RainyKM.ToMK(oldCode, layer, pos) != expected[layer][slot])
                        throw OnboardException.Refused("键盘里的键位和读取时不一样了(可能被 WOBHub 改过),请重新读取");
                    // FromMK returns null for values this keyboard cannot store; those are
                    // reported, not written.
                    var newCode = RainyKM.FromMK(key);
                    if (newCode == null) { res.Failures.Add($"{RainyKM.Nm(layer)} 槽 {slot}:雨75 V2 不支持这个值(没有组合键 / 禁用,可改成「空」)"); continue; }
                    // Unchanged codes are dropped silently, so they count neither as written nor
                    // as failures.
                    if (newCode == oldCode) continue;
                    // Reserved positions, and positions whose current code is not writable, are
                    // reported rather than planned.
                    if (RainyKM.Reserved(layer, pos) || !RainyKM.Writable(oldCode)) res.Failures.Add($"{RainyKM.Nm(layer)} 槽 {slot} 是固件保留位 / 特殊键,不改");
                    else plan.Add((layer, slot, pos, oldCode, newCode.Value));
                }
            }
            // With nothing planned, no write session is opened, and the result holds only the
            // backup and the failures.
            if (plan.Count == 0) return res;
            string firstDiag = null!;
            l.WriteSession(() =>
            {
                // Exceptions are caught per key, so one failing key does not stop the rest of the
                // plan.
                foreach (var p in plan)
                {
                    try
                    {
                        // Each key is re-read right before writing, and if it changed since the
                        // before-read it is skipped instead of overwritten.
                        var cur = l.ReadKey(p.layer, p.pos, out var curHdr);
                        if (cur != p.oldCode)
                        {
                            res.Failures.Add($"{RainyKM.Nm(p.layer)} 槽 {p.slot} 写前读到 {cur},和读取时的 {p.oldCode} 不一样,跳过");
                            continue;
                        }
                        // Written counts each attempt and Verified only a matching read-back, so
                        // Written minus Verified is the number of unconfirmed keys.
                        l.WriteKey(p.layer, p.pos, p.newCode);
                        res.Written++;
                        var now = l.ReadKey(p.layer, p.pos, out var afterHdr);
                        // Only the first written key sets the diagnostic. It records LastWrite
                        // plus the first 12 header bytes of the reads before and after, as
                        // two-digit hex, with a missing header shown as empty.
                        firstDiag ??= $"{RainyKM.Nm(p.layer)} 键 {p.pos}:{l.LastWrite};写前读回 {string.Join(" ", (curHdr ?? Array.Empty<byte>()).Take(12).Select(x => x.ToString("X2")))};写后读回 {string.Join(" ", (afterHdr ?? Array.Empty<byte>()).Take(12).Select(x => x.ToString("X2")))}";
                        if (now == p.newCode) { res.Verified++; continue; }
                        res.Failures.Add($"{RainyKM.Nm(p.layer)} 槽 {p.slot} 读回是 {now},不是 {p.newCode}");
                        // 写错了就当场改回去
                        if (now != p.oldCode && RainyKM.Writable(now))
                        {
                            // Rollback is tried only when the read-back is neither the new nor the
                            // old code and is writable. A failing rollback is swallowed so the
                            // loop continues.
                            try { l.WriteKey(p.layer, p.pos, p.oldCode); res.RolledBack++; }
                            catch { }
                        }
                    }
                    catch (Exception e) { res.Failures.Add($"{RainyKM.Nm(p.layer)} 槽 {p.slot}:{e.Message}"); }
                }
                return true;
            });
            // 写了却一个都没读回成功:把第一个键的原始包记进日志,便于诊断
            if (res.Written > 0 && res.Verified == 0)
                log($"[改键] ⚠ 雨75 V2 写了 {res.Written} 个键全部读回没变,第一个键原始包:{firstDiag}");
            return res;
        });
    }

    /// <summary>
    /// Restores the stored factory backup; when there is none, Factory() refuses before any device
    /// access.
    /// </summary>
    public OnboardResult RestoreFactory(Action<string> log) => RestoreFull(Factory(), log);

    public OnboardResult Restore(string path, Action<string> log)
    {
        // A null from TryLoad, for an unreadable or foreign file, is reported as not a backup of
        // this model.
        var b = RainyKMBackup.TryLoad(path) ?? throw OnboardException.Refused("这不是雨75 V2 的备份");
        return RestoreFull(b, log);
    }

    /// <summary>
    /// Any loadable backup is reported with count 1, matching the single config that EnsureFactory
    /// reports.
    /// </summary>
    public (string Kind, int Layers)? Inspect(string path)
    {
        var b = RainyKMBackup.TryLoad(path);
        return b == null ? null : (b.Kind, 1);  // 唯一的配置就是 1
    }

    /// <summary>
    /// Restores every difference between the backup and a fresh read of the current config. Config
    /// and layer count must match, a before-backup is stored, and keys are then written layer by
    /// layer without an expected-table check.
    /// </summary>
    private OnboardResult RestoreFull(RainyKMBackup b, Action<string> log) => Session(log, l =>
    {
        var res = new OnboardResult();
        var before = ReadFull(l, "before");
        // 还原同 Save:配置不对就拒写,不把另一套的键表恢复到这个配置
        SameConfig(before, b, "这个备份");
        // 层数对不上就不还原
        if (before.Layers.Length != b.Layers.Length)
            throw OnboardException.Refused($"键盘现在有 {before.Layers.Length} 层,备份里是 {b.Layers.Length} 层,对不上,不还原");
        res.Backup = OnboardBackups.SaveBefore(Id, before, before.Created);
        var plan = new List<(int layer, int key, int newCode)>();
        // Each layer is compared over key positions 0 to 83, and keys that are equal in both are
        // left out of the plan.
        for (var layer = 0; layer < b.Layers.Length; layer++)
            for (var k = 0; k < 84; k++)
            {
                var cur = RainyKM.Code(before.Layers[layer], k);
                var target = RainyKM.Code(b.Layers[layer], k);
                if (cur == target) continue;
                // 同 Save:键盘/备份里是保留位 / 特殊键就动不了
                if (RainyKM.Reserved(layer, k) || !RainyKM.Writable(cur) || !RainyKM.Writable(target))
                    res.Failures.Add($"{RainyKM.Nm(layer)} 键 {k} 是固件保留位 / 特殊键,跳过(可用 WOBHub 恢复)");
                else plan.Add((layer, k, target));
            }
        if (plan.Count == 0) return res;
        l.WriteSession(() =>
        {
            // Layers are processed in ascending order, each with its own group of writes followed
            // by one read-back.
            foreach (var layer in plan.Select(p => p.layer).Distinct().OrderBy(x => x))
            {
                // 同一层的键写完后整层读回核对
                var ok = new List<(int k, int newCode)>();
                foreach (var p in plan.Where(p => p.layer == layer))
                {
                    try
                    {
                        // A key is added to ok only when WriteKey does not throw, so only those
                        // keys are checked in the read-back.
                        l.WriteKey(layer, p.key, p.newCode);
                        res.Written++;
                        ok.Add((p.key, p.newCode));
                    }
                    catch (Exception e) { res.Failures.Add($"{RainyKM.Nm(layer)} 键 {p.key}:{e.Message}"); }
                }
                // A layer where every write threw is not read back.
                if (ok.Count == 0) continue;
                try
                {
                    // One ReadLayer per layer verifies all written keys of that layer, rather than
                    // one read per key as in Save.
                    var now = l.ReadLayer(layer);
                    foreach (var (k, code) in ok)
                        if (RainyKM.Code(now, k) == code) res.Verified++;
                        else res.Failures.Add($"{RainyKM.Nm(layer)} 键 {k} 读回不一致");
                }
                catch (Exception e) { res.Failures.Add(RainyKM.Nm(layer) + " 读回失败:" + e.Message); }
            }
            return true;
        });
        return res;
    });

    /// <summary>
    /// Runs the backup-format checks in a fresh temporary directory set through DirOverride and
    /// returns the failure messages, so an empty list means every check passed. The vendor/product
    /// match table runs after the directory is restored.
    /// </summary>
    public static List<string> BackupSelfTest()
    {
        var errs = new List<string>();
        // The previous override is kept so that finally can restore it even when a check throws.
        var oldDir = OnboardBackups.DirOverride;
        var tmp = Path.Combine(Path.GetTempPath(), "peldera-rainy-test-" + Guid.NewGuid().ToString("N"));
        OnboardBackups.DirOverride = tmp;
        try
        {
            // 用 Mac 端写的备份格式读:字段名、字节个数、层数两端都得认
            var oneLayer = string.Join(", ", Enumerable.Repeat("41", 168));
            // The sample has 6 layers of 168 bytes, all 41, and 41 decimal is 0x29, which is the
            // value the check on byte 167 of layer index 5 expects.
            var sample = $$"""
            {
              "config" : 1,
              "created" : "2026-11-14T03:22:11Z",
              "device" : "雨75 V2 · 有线",
              "firmware" : [ 190, 29, 8, 1, 2, 3, 0, 237 ],
              "kind" : "factory",
              "layers" : [ {{string.Join(", ", Enumerable.Repeat($"[ {oneLayer} ]", 6))}} ],
              "model" : "wobkey-rainy75v2",
              "profile" : "current"
            }
            """;
            var p1 = Path.Combine(OnboardBackups.Dir, "mac-rainy.json");
            File.WriteAllText(p1, sample);
            var b = RainyKMBackup.TryLoad(p1);
            // Created must parse as a UTC time, and firmware must keep its 8 bytes.
            if (b == null || b.Config != 1 || b.Layers.Length != 6 || b.Layers[5][167] != 0x29
                || b.Firmware?.Length != 8 || b.Created != new DateTime(2026, 11, 14, 3, 22, 11, DateTimeKind.Utc))
                errs.Add("读 Mac 备份不对");
            // Inspect must return kind factory with count 1, and the other driver's Inspect must
            // reject the same file.
            if (Instance.Inspect(p1) is not (var kind, 1) || kind != "factory")
                errs.Add("自己的备份不认");
            if (QhwKeymapDriver.G98V3.Inspect(p1) != null) errs.Add("雨75 备份被 G98 认了");
            if (b != null)
            {
                // 写出去的 JSON 字段格式要和 Mac 一样(config 在 created 之前)
                var outJson = JsonSerializer.Serialize(b, OnboardBackups.Json);
                // The serialized output must contain config with value 1 and place it before
                // created.
                if (!outJson.Contains("\"config\": 1") || outJson.IndexOf("\"config\"") > outJson.IndexOf("\"created\""))
                    errs.Add("config 字段格式 / 顺序不对");
                // 配置号不同:写入/还原被拒
                var now1 = RainyKMBackup.TryLoad(p1)!;
                now1.Config = 0;
                // SameData must notice a config difference, and SameConfig must throw for
                // different configs but not for equal ones.
                if (now1.SameData(b)) errs.Add("配置号不同算成一样");
                try { SameConfig(now1, b, "x"); errs.Add("配置号不同没拒"); }
                catch (OnboardException) { }
                try { SameConfig(b, b, "x"); }
                catch (OnboardException) { errs.Add("配置号相同被拒"); }
                // 越界的配置号不当成备份
                var uncfg = Path.Combine(OnboardBackups.Dir, "cfg.json");
                // A config value of 4 is out of range, so TryLoad is expected to reject the file
                // and Inspect to return null.
                File.WriteAllText(uncfg, sample.Replace("\"config\" : 1", "\"config\" : 4"));
                if (Instance.Inspect(uncfg) != null) errs.Add("配置号越界的备份被认了");
                var missc = Path.Combine(OnboardBackups.Dir, "nocfg.json");
                // Removing the config line, including its comma and newline, must also make the
                // file unloadable.
                File.WriteAllText(missc, sample.Replace("\"config\" : 1,\n", ""));
                if (Instance.Inspect(missc) != null) errs.Add("没配置号的备份被认了");
                // Field spelling and the created-before-layers order are checked; the output is
                // then loaded back and compared by SameData and Created.
                if (!outJson.Contains("\"created\": \"2026-11-14T03:22:11Z\"")
                    || !outJson.Contains("\"model\": \"wobkey-rainy75v2\"") || outJson.IndexOf("\"created\"") > outJson.IndexOf("\"layers\""))
                    errs.Add("备份 JSON 格式和 Mac 不一样");
                var p2 = Path.Combine(OnboardBackups.Dir, "re.json");
                File.WriteAllText(p2, outJson);
                var back = RainyKMBackup.TryLoad(p2);
                if (back == null || !back.SameData(b) || back.Created != b.Created)
                    errs.Add("备份来回不一致");
                b.Firmware = null;  // 没读到就不写,不留空字段
                if (JsonSerializer.Serialize(b, OnboardBackups.Json).Contains("firmware"))
                    errs.Add("firmware 为空还写了");
            }
            // 不能互相吃备份:G98 的文件不能被认成雨75 的
            var g98 = Path.Combine(OnboardBackups.Dir, "g98.json");
            // A file in the other driver's backup shape must not be accepted here.
            File.WriteAllText(g98, "{ \"base\" : [ 0 ], \"cells\" : [ [ [ [ 17, 4, 0 ] ] ] ], \"created\" : \"2026-11-14T08:00:00Z\", \"device\" : \"G98 V3 · 有线\", \"kind\" : \"factory\" }");
            if (Instance.Inspect(g98) != null) errs.Add("G98 备份被认了");
            // 字节数不对的备份不当成备份
            var bad = Path.Combine(OnboardBackups.Dir, "short.json");
            // Replacing every layer with two bytes checks that a wrong byte count is rejected.
            File.WriteAllText(bad, sample.Replace($"[ {oneLayer} ]", "[ 1, 2 ]"));
            if (Instance.Inspect(bad) != null) errs.Add("缺字节的备份被认了");
            // 层名按层数给
            if (!Instance.LayerNames.SequenceEqual(RainyKM.Names)) errs.Add("层名 " + string.Join(",", Instance.LayerNames));
        }
        catch (Exception e) { errs.Add("备份自检:" + e.Message); }
        finally
        {
            // The override is restored before the directory is deleted, so later code sees the
            // normal backup directory; delete errors are ignored.
            OnboardBackups.DirOverride = oldDir;
            try { Directory.Delete(tmp, true); } catch { }
        }
        // Only the first vendor/product pair should match; the others differ in the product id or
        // in both ids.
        foreach (var (vid, pid, ok) in new[] { (14000, 12405, true), (14000, 12401, false), (0x320F, 0x5055, false), (14000, 12409, false) })
            if (Instance.Matches(vid, pid, "") != ok) errs.Add($"{vid:X4}:{pid:X4} 匹配结果不对");
        return errs;
    }
}
