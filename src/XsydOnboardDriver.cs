/*
 * Reads, backs up, edits and restores the onboard key layers of one keyboard model, running every
 * device operation inside Session. A factory backup must exist before Save or RestoreFactory will
 * write. EnsureFactory creates that backup only after two identical reads and a passing map check.
 * Save and Restore both refuse when the keyboard's current system or configuration differs from
 * the backup they compare against. Writes go slot by slot and collect failures, then the touched
 * layers are reread to verify the result.
 */
using System.Globalization;
using HidSharp;
using static DeviceBattery.XsydKM;

namespace DeviceBattery;

/// <summary>
/// 用 xsyd 协议的键盘的板载改键。
///
/// <para>只改键盘当前系统(Win / Mac)和当前板载配置,而且要和原厂备份时的那一套一致;
/// 键位表(Keys)只收协议里认得的槽。</para>
/// </summary>
internal sealed class XsydOnboardDriver(XsydKM.Model model) : IOnboardKeymapDriver
{
    private readonly XsydKM.Model m = model;
    /// <summary>
    /// Only slots for which Rc returns non-null are kept. Save and Restore treat the Ui values of
    /// this table as the only slots they may write.
    /// </summary>
    public readonly (int Ui, int Code)[] Keys =
        XsydKMMap.Load(model.Map).Where(k => Rc(k.slot) != null).ToArray();
    public string Id => "xsyd-" + m.Id;
    public string Title => m.Title + "(实验)";
    /// <summary>
    /// A model matches only on an exact vid/pid pair whose vid is not in NeverVids; the product
    /// string is ignored.
    /// </summary>
    public bool Matches(int vid, int pid, string product) => vid == m.Vid && pid == m.Pid && !NeverVids.Contains(vid);
    public string Note => "只支持插线;只改键盘当前系统(Win / Mac)和当前板载配置";
    public bool HasDefaults => true;
    public bool EmptyWritable => true;
    public string[] LayerNames => XsydKM.LayerNames;
    public string[] PauseBoardIds => [m.Id];
    public string FactoryPath => OnboardBackups.FactoryPath(Id);

    /// <summary>
    /// Keeps the board paused for the whole body and disposes the link whether the body returns or
    /// throws. Results and exceptions from body pass straight through.
    /// </summary>
    private T Session<T>(Action<string> log, Func<XsydKMLink, T> body) =>
        OnboardKeymap.Held(PauseBoardIds, () => { using var l = new XsydKMLink(m) { Log = log }; l.Open(); return body(l); });

    /// <summary>整台的快照:设备信息、系统 / 配置 / 配置数、四层映射 + 两套系统的出厂表(读得到的话)、宏。</summary>
    private XsydKMBackup ReadFull(XsydKMLink l, string kind)
    {
        var info = l.Q(Make(0x01, 2), "读设备信息");
        // The system byte must be 0 or 1. The config count may be at most 4 and the current config
        // must be below it, with a count of 0 treated as 1: count 0 with config 0 passes, but
        // count 2 with config 2 fails.
        int sys = l.Byte3("读当前系统", 2, 4, 1), cur = l.Byte3("读当前配置", 2, 3, 1), count = l.Byte3("读配置数", 2, 3, 0);
        if (sys > 1) throw new OnboardException($"读不全:当前系统字节 {sys} 不认识");
        if (count > 4 || cur >= Math.Max(count, 1)) throw new OnboardException($"读不全:配置号 {cur} / 配置数 {count} 不像样");
        var layers = Enumerable.Range(0, 4).Select(l.ReadLayer).ToArray();
        int[][]? defaults;
        // Eight factory tables are read: system 0 layers 0–3, then system 1 layers 0–3. A single
        // failing read drops the whole set to null rather than keeping part of it.
        try { defaults = [.. from sy in new[] { 0, 1 } from ly in Enumerable.Range(0, 4) select l.ReadDefaultLayer(sy, ly)]; }
        catch (OnboardException) { defaults = null; }
        // mac may be null, which leaves MacroSpace and Macros unset in the snapshot.
        var mac = l.ReadMacros();
        return new XsydKMBackup
        {
            Kind = kind, Board = m.Id, Vid = m.Vid, Pid = m.Pid, Product = l.Product, Serial = l.Serial, Created = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            Info = Convert.ToHexString(info.Take(64).ToArray()), System = sys, Config = cur, ConfigCount = count, Layers = layers, Defaults = defaults,
            MacroSpace = mac?.space, Macros = mac?.macros,
        };
    }

    /// <summary>读出来的 0 层和键位表对得上没有 —— 表或协议错位时整个改键都不开放。
    /// 只比键位表里、原厂也不是空的槽。</summary>
    public string? MapCheck(int[] layer0)
    {
        // Slots whose table code is 0 are left out of both the key count and the comparison.
        var keys = Keys.Where(k => k.Code != 0).ToArray();
        if (keys.Length < 20) return "键位表 " + m.Map + " 键太少";
        if (layer0.All(v => v == 0) || layer0.All(v => v == 0xFFFF)) return "第 0 层全空 / 全 FF";
        int hit = keys.Count(k => layer0[k.Ui] == k.Code);
        // At least 60% must match. With 50 keys, 30 hits gives 300 >= 300 and passes, while 29
        // hits gives 290 and fails.
        return hit * 10 >= keys.Length * 6 ? null : $"第 0 层只有 {hit} / {keys.Length} 个键和 Peldera 键位表对得上,可能键位表不对,先不开放";
    }

    public (int Layers, bool Created) EnsureFactory(Action<string> log)
    {
        // An existing file counts as done without being reloaded or checked; Factory() validates
        // it later.
        if (File.Exists(FactoryPath)) return (1, false);
        return Session(log, l =>
        {
            var a = ReadFull(l, "factory");
            // The second read guards against unstable reads. The backup is saved only when both
            // snapshots hold the same data and layer 0 passes MapCheck.
            var b = ReadFull(l, "factory");
            if (!a.SameData(b)) throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
            if (MapCheck(a.Layers[0]) is { } reason) throw new OnboardException("读不全:" + reason);
            string file = a.Save(Id);
            log($"[改键·xsyd] 原厂备份已存:{file}({(a.System == 0 ? "WIN" : "MAC")} 系统、配置 {a.Config + 1}/{Math.Max(a.ConfigCount, 1)}、出厂表 {(a.Defaults == null ? "无" : "有")}、宏 {(a.Macros == null ? "读不到" : a.Macros.Count + " 个")})");
            return (1, true);
        });
    }

    /// <summary>读当前系统 + 当前配置的 4 层,以及这套系统的出厂表(读得到的话)。</summary>
    public (string Title, MKKey[][] Keys, MKKey[][]? Defaults) ReadAll(int profile, Action<string> log)
    {
        // Only profile 0 is served, meaning whatever configuration is active on the keyboard.
        if (profile != 0) throw OnboardException.Refused("只能读键盘当前的板载配置");
        return Session(log, l =>
        {
            int sys = l.Byte3("读当前系统", 2, 4, 1), cur = l.Byte3("读当前配置", 2, 3, 1);
            if (sys > 1) throw new OnboardException($"读不全:当前系统字节 {sys} 不认识");
            var layers = Enumerable.Range(0, 4).Select(l.ReadLayer).ToArray();
            if (MapCheck(layers[0]) is { } reason) throw new OnboardException("读不全:" + reason);
            MKKey[][]? defs;
            // Only the active system's factory tables are read here and decoded per layer; any
            // failure leaves the defaults null.
            try { defs = Enumerable.Range(0, 4).Select(ly => l.ReadDefaultLayer(sys, ly).Select(Decode).ToArray()).ToArray(); }
            catch (OnboardException) { defs = null; }
            // Falls back to the model title when the device reports an empty product string.
            string name = l.Product.Length == 0 ? m.Title : l.Product;
            return (name + $"({(sys == 0 ? "WIN" : "MAC")} 系统 · 配置 {cur + 1})",
                    layers.Select(x => x.Select(Decode).ToArray()).ToArray(), defs);
        });
    }

    /// <summary>拿回原厂备份(损坏的当没有处理)。</summary>
    private XsydKMBackup Factory()
    {
        // Any load problem, including a backup that Mine rejects, surfaces as the same refusal.
        try { return Mine(XsydKMBackup.Load(FactoryPath)) ?? throw new Exception(); }
        catch { throw OnboardException.Refused("还没有原厂备份,不写"); }
    }

    /// <summary>
    /// Accepts a backup only if its format tag, board id, vid and pid match this model and it holds
    /// exactly 4 layers of 126 slots each. Restore's slot loop relies on that shape.
    /// </summary>
    private XsydKMBackup? Mine(XsydKMBackup? b) =>
        b == null || b.Format != "peldera-onboard-xsyd" || b.Board != m.Id || b.Vid != m.Vid || b.Pid != m.Pid
            || b.Layers?.Length != 4 || b.Layers.Any(x => x is not { Length: 126 })
        ? null : b;

    public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][]? expected, Action<string> log)
    {
        if (profile != 0) throw OnboardException.Refused("只能改键盘当前的板载配置");
        if (OfficialRunning().Count > 0) throw OnboardException.Refused("官方驱动开着,先退出再保存");
        var fac = Factory();
        return Session(log, l =>
        {
            var result = new OnboardResult();
            // A fresh full snapshot serves both as the baseline for the checks below and as the
            // pre-change backup.
            var dev = ReadFull(l, "before");
            if (dev.System != fac.System || dev.Config != fac.Config)
                throw OnboardException.Refused($"键盘现在是 {(dev.System == 0 ? "WIN" : "MAC")} 系统 / 配置 {dev.Config + 1},原厂备份是在 {(fac.System == 0 ? "WIN" : "MAC")} 系统 / 配置 {fac.Config + 1} 下做的,先切回去(第一期只改备份过的那一套)");
            var reach = Keys.Select(k => k.Ui).ToHashSet();
            var steps = new List<(int L, int Slot, int From, int To)>();
            // Changes are checked in layer-then-slot order, and every change is validated before
            // any write, so one bad entry refuses the whole save.
            foreach (var (ly, bi) in changes.OrderBy(x => x.Key))
            {
                if (ly < 0 || ly >= 4) throw OnboardException.Refused($"层 {ly} 越界");
                foreach (var (slot, k) in bi.OrderBy(x => x.Key))
                {
                    if (!reach.Contains(slot)) throw OnboardException.Refused($"槽 {slot} 不在键位表里");
                    int cur = dev.Layers[ly][slot];
                    // The caller's expected grid must still match what the keyboard holds now. A
                    // null grid or an index outside it also refuses.
                    if (expected == null || ly >= expected.Length || slot >= expected[ly].Length || expected[ly][slot] != Decode(cur))
                        throw OnboardException.Refused("键盘里的键位和读取时不一样了(可能被官方驱动改过),请重新读取");
                    if (!Writable(cur, ly)) throw OnboardException.Refused($"{LayerNames[ly]} 槽 {slot} 是特殊键,不改");
                    // Clearing a key writes 1 on layers 1–3. On layer 0, an empty key is refused,
                    // and so is any key Encode cannot express.
                    int nv = (k != MKKey.Empty ? Encode(k) : ly > 0 ? 1 : null) ?? throw OnboardException.Refused($"{LayerNames[ly]} 槽 {slot} 的新值这块键盘不支持");
                    if (nv != cur) steps.Add((ly, slot, cur, nv));
                }
            }
            // With nothing to change, no backup is written and the result stays empty.
            if (steps.Count == 0) return result;
            result.Backup = dev.Save(Id); log("[改键·xsyd] 改动前备份:" + result.Backup);
            foreach (var s in steps)
            {
                // A failed write is recorded and the loop continues with the remaining steps.
                try { l.WriteKey(s.L, s.Slot, s.To); result.Written++; }
                catch (OnboardException e) { result.Failures.Add($"{LayerNames[s.L]} 槽 {s.Slot}:{e.Message}"); }
            }
            // Each touched layer is reread once, after all writes have finished.
            var after = steps.Select(p => p.L).Distinct().ToDictionary(x => x, l.ReadLayer);
            foreach (var s in steps)
            {
                int g = after[s.L][s.Slot];
                if (g == s.To) { result.Verified++; continue; }
                result.Failures.Add($"{LayerNames[s.L]} 槽 {s.Slot} 读回 {g:X4},应为 {s.To:X4}");
                // Rollback is tried only when the slot holds neither the new nor the old value and
                // both values are writable. A failure of the rollback itself is ignored.
                if (g != s.From && Writable(g, s.L) && Writable(s.From, s.L))
                    try { l.WriteKey(s.L, s.Slot, s.From); result.RolledBack++; } catch (OnboardException) { }
            }
            return result;
        });
    }

    public OnboardResult RestoreFactory(Action<string> log) => Restore(Factory(), log);
    /// <summary>
    /// A file that fails Mine is refused; exceptions thrown by Load itself propagate.
    /// </summary>
    public OnboardResult Restore(string path, Action<string> log) => Restore(Mine(XsydKMBackup.Load(path)) ?? throw OnboardException.Refused("这不是 " + m.Title + " 的备份"), log);

    public (string Kind, int Layers)? Inspect(string path)
    {
        // Any error or rejected backup yields null. A valid backup reports its kind and a layer
        // count of 1.
        try { var b = Mine(XsydKMBackup.Load(path)); return b == null ? null : (b.Kind, 1); } catch { return null; }
    }

    private OnboardResult Restore(XsydKMBackup b, Action<string> log)
    {
        if (OfficialRunning().Count > 0) throw OnboardException.Refused("官方驱动开着,先退出再还原");
        return Session(log, l =>
        {
            var result = new OnboardResult();
            var dev = ReadFull(l, "before");
            if (dev.System != b.System || dev.Config != b.Config)
                throw OnboardException.Refused("键盘当前系统 / 配置和备份时不一样,先切回去再还原");
            // Unlike Save, this writes the pre-restore backup even when no slot ends up differing.
            result.Backup = dev.Save(Id);
            var reach = Keys.Select(k => k.Ui).ToHashSet();
            // Layers run from 3 down to 0, and only slots that differ from the backup are written.
            // Slots outside the key table, or holding a special key on either side, are skipped
            // and recorded as failures.
            for (int ly = 3; ly >= 0; ly--)
            {
                var slots = new List<int>();
                for (int s = 0; s < 126; s++)
                {
                    int cur = dev.Layers[ly][s], want = b.Layers[ly][s];
                    if (cur == want) continue;
                    if (!reach.Contains(s)) { result.Failures.Add($"{LayerNames[ly]} 格 {s} 不在键位表里,跳过"); continue; }
                    // 特殊键不碰
                    if (!Writable(cur, ly) || !Writable(want, ly)) { result.Failures.Add($"{LayerNames[ly]} 槽 {s} 是特殊键({cur:X4} → {want:X4}),跳过"); continue; }
                    try { l.WriteKey(ly, s, want); result.Written++; slots.Add(s); } catch (OnboardException e) { result.Failures.Add($"{LayerNames[ly]} 槽 {s}:{e.Message}"); }
                }
                if (slots.Count > 0)
                {
                    // One reread per layer verifies only the slots whose write succeeded.
                    var g = l.ReadLayer(ly);
                    foreach (int s in slots) if (g[s] == b.Layers[ly][s]) result.Verified++; else result.Failures.Add($"{LayerNames[ly]} 槽 {s} 读回不一致");
                }
            }
            return result;
        });
    }

    /// <summary>
    /// Builds one driver per entry in Models.
    /// </summary>
    public static readonly XsydOnboardDriver[] All = Models.Select(x => new XsydOnboardDriver(x)).ToArray();

    /// <summary>
    /// Returns an empty list by default, so the running-driver checks pass unless this delegate is
    /// replaced.
    /// </summary>
    public static Func<List<string>> OfficialRunning = () => [];
}
