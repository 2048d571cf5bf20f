/*
 * Provides the shared flow for reading, backing up, editing and restoring a keyboard's onboard
 * keymap, while subclasses supply the device session, the key map and model matching. Every device
 * operation runs inside OnboardKeymap.Held with PauseBoardIds and uses a session that is disposed
 * when the work ends. EnsureFactory must succeed before Save will write, because Save requires the
 * factory backup file on disk. Save and RestoreBackup both store a "before" backup first, write
 * only cells that differ and are raw-editable, then read the layer back to verify. The defs field
 * is shared state: EnsureFactory and ReadAll refresh it, and LayerNames reads from it.
 */
using System.Text.Json;

namespace DeviceBattery;

/// <summary>WELNORA 键盘板载键位(OB)驱动的共用骨架,各款键盘只提供会话和键位表。</summary>
internal abstract class WelnoraOBDriver : IOnboardKeymapDriver
{
    public string Id { get; }
    public string Title { get; }
    public string Scheme { get; }
    public string Note { get; }
    /// <summary>读/写前要暂停的设备 id。</summary>
    public string[] PauseBoardIds { get; }
    public string[] LayerNames => defs.Select(d => d.Name).ToArray();
    public bool HasDefaults { get; }

    /// <summary>
    /// Starts as the constructor's default layers and is replaced with the layers the device
    /// reports whenever EnsureFactory or ReadAll runs.
    /// </summary>
    List<WelnoraOBLayerDef> defs;
    protected WelnoraOBDriver(string id, string title, string scheme, string note, IEnumerable<string> pause, bool hasDefaults, List<WelnoraOBLayerDef> defaultLayers)
    {
        Id = id;
        Title = title;
        Scheme = scheme;
        Note = note;
        // Distinct keeps each board id only once in the pause list.
        PauseBoardIds = pause.Distinct().ToArray();
        HasDefaults = hasDefaults;
        defs = defaultLayers;
    }

    public string FactoryPath => OnboardBackups.FactoryPath(FactoryId);

    // ---------- 骨架:流程只写一遍,各款通过钩子差异化 ----------

    /// <summary>识别本款键盘。</summary>
    public abstract bool Matches(int vid, int pid, string product);

    /// <summary>连上设备,开一个会话。</summary>
    protected abstract IWelnoraOBSession MakeSession(Action<string> log);

    /// <summary>本款键盘的键位表。</summary>
    protected abstract WelnoraOBMap KeyMap();

    /// <summary>主层能对上的键至少要占能核对的键的这个比例。</summary>
    protected virtual double MinMatch => 0.8;

    protected virtual string ModelTag => Id;
    /// <summary>
    /// Equals Id when ModelTag is not overridden; with Id "A" and tag "B" it becomes "A-B", so each
    /// model variant gets its own factory backup file.
    /// </summary>
    string FactoryId => ModelTag == Id ? Id : Id + "-" + ModelTag;

    /// <summary>
    /// Returns null both when no file exists and when loading throws, so EnsureFactory treats an
    /// unreadable backup the same as a missing one and creates a new one.
    /// </summary>
    WelnoraOBBackup? Factory()
    {
        try { return File.Exists(FactoryPath) ? OnboardBackups.Load<WelnoraOBBackup>(FactoryPath) : null; }
        catch { return null; }
    }

    /// <summary>读一遍:板载信息 + 每层(必要时含 default 层)。</summary>
    protected WelnoraOBBackup ReadFull(IWelnoraOBSession s, string kind, Action<string> log)
    {
        byte[] info = s.Info();
        var defs = s.Layers();
        if (defs.Count == 0) throw OnboardException.Refused("读不出层数,先不开放写进键盘");
        var layers = new List<WelnoraOBLayerRec>();
        var defaults = new List<WelnoraOBLayerRec>();
        foreach (var d in defs)
        {
            byte[] data = s.ReadLayer(d.Code);
            // A layer must be exactly Width × SlotCount bytes; for example, width 4 with 100 slots
            // requires 400 bytes, and any other length refuses the read.
            int exp = s.Width * s.SlotCount;
            if (data.Length != exp) throw OnboardException.Refused($"{d.Name} 读回 {data.Length} 字节,应为 {exp}");
            layers.Add(new WelnoraOBLayerRec { Code = d.Code, Name = d.Name, Data = data });
            if (HasDefaults)
            {
                var def = s.ReadDefaults(d.Code);
                // A defaults block is kept only if it matches the layer length; if none are kept,
                // Defaults becomes null rather than an empty list.
                if (def != null && def.Length == data.Length) defaults.Add(new WelnoraOBLayerRec { Code = d.Code, Name = d.Name, Data = def });
            }
        }
        return new WelnoraOBBackup
        {
            Scheme = Scheme, Kind = kind, Driver = Id, Model = ModelTag,
            Device = s.DeviceName, Vid = s.Vid, Pid = s.Pid, Serial = s.Serial,
            Created = new DateTime(DateTime.UtcNow.Ticks / 10_000_000 * 10_000_000, DateTimeKind.Utc),
            Width = s.Width, SlotCount = s.SlotCount,
            Info = info, Layers = layers, Defaults = defaults.Count == 0 ? null : defaults, Extras = s.Extras(log),
        };
    }

    static byte[] Cell(byte[] d, int i, int w) => WelnoraOB.Cell(d, i, w);

    /// <summary>读回来的主层键码对照键位表自检:能核对的键太少、或对上的比例低于 MinMatch,
    /// 就当型号 / 键表不对,拒绝读和写。</summary>
    protected virtual void Validate(WelnoraOBBackup b, IWelnoraOBSession s)
    {
        var map = KeyMap();
        if (map == null) throw OnboardException.Refused("没找到这块键盘的键位表");
        var layer = b.Layers.FirstOrDefault() ?? throw OnboardException.Refused("没有读到主层");
        var def = b.Defaults?.FirstOrDefault(x => x.Code == layer.Code)?.Data;
        // The lambda passed to MatchRatio returns a usage per slot: null for an empty key, -1 for
        // a non-keyboard action or an unmapped modifier, Code2 for a normal key, or the modifier's
        // usage when Code2 is 0.
        var (ok, denom) = map.MatchRatio(slot =>
        {
            var k = s.ToMK(Cell(layer.Data, slot, b.Width), slot, layer.Code, def == null ? null : Cell(def, slot, b.Width));
            if (k.Type == KeyType.None) return null;
            if (k.Type != KeyType.Keyboard) return -1;
            return k.Code2 == 0 ? WelnoraMK.ModUsage(k.Code1) ?? -1 : k.Code2;
        });
        if (denom < 10) throw OnboardException.Refused($"主层能核对的键太少({denom} 个),不像完整的键表,先不开放");
        // For example, with denom 50 and MinMatch 0.8, ok must be at least 40, so 39 matches
        // refuse. Any denom below 10 refuses before this check runs.
        if (ok < denom * MinMatch) throw OnboardException.Refused($"主层读出来的键码和 Peldera 键位表只对上 {ok}/{denom},可能型号 / 键表不对(或改过很多键),先不开放写进键盘");
    }

    T WithSession<T>(Action<string> log, Func<IWelnoraOBSession, T> body)
    {
        // The using declaration disposes the session after body returns or throws.
        using var s = MakeSession(log);
        return body(s);
    }

    // ---------- IOnboardKeymapDriver ----------

    public (int Layers, bool Created) EnsureFactory(Action<string> log) => OnboardKeymap.Held(PauseBoardIds, () => WithSession(log, s =>
    {
        var layers = s.Layers();
        defs = layers;
        var existing = Factory();
        if (existing != null)
        {
            // An existing backup is compared only by the order of its layer codes; its cell data
            // is not read again.
            if (!existing.Layers.Select(x => x.Code).SequenceEqual(layers.Select(x => x.Code)))
                throw OnboardException.Refused("键盘现在的层和原厂备份里的不一样,先不开放(备份:" + Path.GetFileName(FactoryPath) + ")");
            return (1, false);
        }
        // Two full reads must be identical before anything is saved, and Validate then runs on the
        // first read. A factory backup is written only when both checks pass.
        var a = ReadFull(s, "factory", log); var c = ReadFull(s, "factory", log);
        if (!a.SameData(c)) throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
        Validate(a, s);
        var path = OnboardBackups.SaveFactory(FactoryId, a);
        log($"[改键] 原厂备份已存:{path}({a.Layers.Count} 层)");
        return (1, true);
    }));

    public (string Title, MKKey[][] Keys, MKKey[][] Defaults) ReadAll(int profile, Action<string> log)
    {
        // Only profile 0, the current onboard configuration, is handled.
        if (profile != 0) throw OnboardException.Refused("只支持当前板载配置");
        return OnboardKeymap.Held(PauseBoardIds, () => WithSession(log, s =>
        {
            var b = ReadFull(s, "read", log);
            defs = s.Layers();
            var layers = b.Layers.Select(l =>
            {
                var def = b.Defaults?.FirstOrDefault(x => x.Code == l.Code)?.Data;
                return Enumerable.Range(0, b.SlotCount).Select(i => s.ToMK(Cell(l.Data, i, b.Width), i, l.Code, def == null ? null : Cell(def, i, b.Width))).ToArray();
            }).ToArray();
            // The defaults grid passes a zero-filled cell of Width bytes as the layer data,
            // together with that slot's defaults cell. When HasDefaults is false, the grid is
            // null.
            var zero = new byte[b.Width];
            var defaults = HasDefaults
                ? b.Layers.Select(l =>
                {
                    var def = b.Defaults?.FirstOrDefault(x => x.Code == l.Code)?.Data;
                    return Enumerable.Range(0, b.SlotCount).Select(i => s.ToMK(zero, i, l.Code, def == null ? null : Cell(def, i, b.Width))).ToArray();
                }).ToArray()
                : null;
            return (DisplayName(s), layers, defaults);
        }));
    }

    /// <summary>识别出来的型号名,默认是设备名。</summary>
    protected virtual string DisplayName(IWelnoraOBSession s) => s.DeviceName;

    /// <summary>
    /// Clones bas and copies w bytes per listed slot from src into the clone; with w 4, slot 3
    /// copies bytes 12–15. bas itself is not changed.
    /// </summary>
    static byte[] Replaced(byte[] bas, byte[] src, IEnumerable<int> slots, int w)
    {
        var o = (byte[])bas.Clone();
        foreach (int i in slots) Array.Copy(src, i * w, o, i * w, w);
        return o;
    }

    public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][] expected, Action<string> log)
    {
        if (profile != 0) throw OnboardException.Refused("只支持当前板载配置");
        // Writing requires a factory backup on disk, which EnsureFactory creates.
        if (!File.Exists(FactoryPath)) throw OnboardException.Refused("还没有原厂备份,不写");
        var map = KeyMap();
        return OnboardKeymap.Held(PauseBoardIds, () => WithSession(log, s =>
        {
            var r = new OnboardResult();
            var before = ReadFull(s, "before", log);
            // The pre-change state is saved before any write, so a failed save can be restored
            // from r.Backup.
            r.Backup = OnboardBackups.SaveBefore(Id, before, before.Created);
            log("[改键] 改动前备份:" + r.Backup);
            int w = before.Width;
            // Outer keys are indexes into before.Layers and inner keys are slot numbers; both are
            // processed in ascending order.
            foreach (var (li, ay) in changes.OrderBy(x => x.Key))
            {
                if (li < 0 || li >= before.Layers.Count) throw OnboardException.Refused($"层 {li + 1} 不存在");
                var l = before.Layers[li];
                var def = before.Defaults?.FirstOrDefault(x => x.Code == l.Code)?.Data;
                var neu = (byte[])l.Data.Clone();
                var slots = new List<int>();
                foreach (var (o, v) in ay.OrderBy(x => x.Key))
                {
                    if (o < 0 || o >= before.SlotCount || map == null || !map.Slots.Contains(o)) { r.Failures.Add($"{l.Name} 键 {o}:不在键位表里,不写"); continue; }
                    var cell = Cell(l.Data, o, w);
                    var cdef = def == null ? null : Cell(def, o, w);
                    var cur = s.ToMK(cell, o, l.Code, cdef);
                    // If a key no longer matches the caller's snapshot, the whole save throws;
                    // layers already written earlier in this loop stay written.
                    if (li >= expected.Length || o >= expected[li].Length || cur != expected[li][o])
                        throw OnboardException.Refused("键盘里的键位和读取时不一样了(可能被官方驱动改过),请重新读取");
                    if (cur == v) continue;
                    if (!s.RawEditable(cell)) { r.Failures.Add($"{l.Name} 键 {o}:现在是特殊键(Fn / 宏 / 高级键),不覆盖"); continue; }
                    var raw = s.FromMK(v, o, l.Code, cdef);
                    if (raw == null || raw.Length != w || !s.RawEditable(raw)) { r.Failures.Add($"{l.Name} 键 {o}:这块键盘不支持这个动作"); continue; }
                    // A change whose encoded bytes equal the current cell is dropped, so no write
                    // happens for it.
                    if (WelnoraOB.Eq(raw, cell)) continue;
                    Array.Copy(raw, 0, neu, o * w, w);
                    slots.Add(o);
                }
                if (slots.Count == 0) continue;
                // Written is counted only if WriteLayer does not throw, but the layer is still
                // read back and checked afterwards.
                try { s.WriteLayer(l.Code, l.Data, neu, slots, log); r.Written += slots.Count; }
                catch (Exception ee) { r.Failures.Add(l.Name + ":" + ee.Message); }
                var back = s.ReadLayer(l.Code);
                var bad = slots.Where(i => !WelnoraOB.Eq(Cell(back, i, w), Cell(neu, i, w))).ToList();
                // bad lists written slots that did not read back as intended, and disturb lists
                // unlisted slots whose bytes changed from the original.
                var disturb = Enumerable.Range(0, before.SlotCount).Where(i => !slots.Contains(i) && !WelnoraOB.Eq(Cell(back, i, w), Cell(l.Data, i, w))).ToList();
                r.Verified += slots.Count - bad.Count;
                foreach (int i in bad) r.Failures.Add($"{l.Name} 键 {i} 读回不一致");
                foreach (int i in disturb) r.Failures.Add($"{l.Name} 键 {i} 没改却变了");
                if (bad.Count > 0 || disturb.Count > 0)
                {
                    // Rollback only touches slots whose read-back and original cells are both
                    // raw-editable. It writes the original bytes over the read-back layer; a
                    // failing rollback is ignored and is not counted in RolledBack.
                    var orig = bad.Concat(disturb).Distinct().OrderBy(x => x).Where(i => s.RawEditable(Cell(back, i, w)) && s.RawEditable(Cell(l.Data, i, w))).ToList();
                    if (orig.Count > 0)
                    {
                        try { s.WriteLayer(l.Code, back, Replaced(back, l.Data, orig, w), orig, log); r.RolledBack += orig.Count; }
                        catch { }
                    }
                }
            }
            return r;
        }));
    }

    OnboardResult RestoreBackup(WelnoraOBBackup? b, Action<string> log)
    {
        // Foreign backups are refused before the boards are paused.
        if (b == null || b.Scheme != Scheme || b.Driver != Id) throw OnboardException.Refused("这不是 " + Title + " 的备份");
        return OnboardKeymap.Held(PauseBoardIds, () => WithSession(log, s =>
        {
            // Model, cell format and the presence of every backed-up layer are all checked before
            // any write, so a mismatch leaves the keyboard untouched.
            if (b.Model != ModelTag) throw OnboardException.Refused($"备份是型号 {b.Model} 的,现在插的是 {ModelTag},不还原");
            if (b.Width != s.Width || b.SlotCount != s.SlotCount) throw OnboardException.Refused("备份的键表格式和这块键盘对不上");
            var layers = s.Layers();
            foreach (var l in b.Layers) if (!layers.Any(x => x.Code == l.Code)) throw OnboardException.Refused("键盘现在没有备份里的「" + l.Name + "」,不还原");
            var r = new OnboardResult();
            var before = ReadFull(s, "before", log);
            r.Backup = OnboardBackups.SaveBefore(Id, before, before.Created);
            int w = b.Width;
            foreach (var l in b.Layers)
            {
                var cur = s.ReadLayer(l.Code);
                var diff = new List<int>();
                for (int i = 0; i < b.SlotCount; i++)
                {
                    var a = Cell(cur, i, w); var c = Cell(l.Data, i, w);
                    if (WelnoraOB.Eq(a, c)) continue;
                    // A backup cell whose bytes are all 255 is never written back.
                    if (Enumerable.All(c, x => x == 255)) continue;
                    if (!s.RawEditable(a) || !s.RawEditable(c)) { r.Failures.Add($"{l.Name} 键 {i} 是特殊键,跳过(可用官方驱动恢复)"); continue; }
                    diff.Add(i);
                }
                if (diff.Count == 0) continue;
                // If a write throws, that layer's verification is skipped and the next layer
                // proceeds.
                try { s.WriteLayer(l.Code, cur, Replaced(cur, l.Data, diff, w), diff, log); r.Written += diff.Count; }
                catch (Exception ex) { r.Failures.Add(l.Name + ":" + ex.Message); continue; }
                var g = s.ReadLayer(l.Code);
                foreach (int i in diff) if (WelnoraOB.Eq(Cell(g, i, w), Cell(l.Data, i, w))) r.Verified++; else r.Failures.Add($"{l.Name} 键 {i} 读回不一致");
            }
            return r;
        }));
    }

    public OnboardResult RestoreFactory(Action<string> log) => RestoreBackup(Factory() ?? throw OnboardException.Refused("还没有原厂备份"), log);
    public OnboardResult Restore(string path, Action<string> log)
    {
        WelnoraOBBackup? b;
        // Any load error is reported as the file not being this driver's backup.
        try { b = OnboardBackups.Load<WelnoraOBBackup>(path); }
        catch { throw OnboardException.Refused("这不是 " + Title + " 的备份"); }
        return RestoreBackup(b, log);
    }

    /// <summary>
    /// Returns null for unreadable files or backups from another scheme or driver; the layer count
    /// reported is always 1.
    /// </summary>
    public (string Kind, int Layers)? Inspect(string path) { try { var b = OnboardBackups.Load<WelnoraOBBackup>(path); return b == null || b.Scheme != Scheme || b.Driver != Id ? null : (b.Kind, 1); } catch { return null; } }
}
