/*
 * Reads, backs up, restores and rewrites the on-board default and Fn key layers of one EVision/ATK
 * keyboard model over HidSharp, and only while the board is on on-board profile 1. Every device
 * operation runs inside Session, which holds OnboardKeymap.Held for this board's id plus a
 * per-board lock, and opens a fresh EvKMLink. Each operation first calls ReadFull to take and
 * validate a snapshot of the board. Positions then maps key-table slots to 3-byte cells through
 * the LED matrix. Save and Restore refuse to write until a factory backup exists or a backup is
 * given, and the board's LED matrix matches it. After each layer write they read the layer back to
 * check it.
 */
using System.Text.Json;
using HidSharp;

namespace DeviceBattery;

/// <summary>EVision / ATK 谱系板载键位:找 / 备份 / 还原 / 改写默认层和 Fn 层,只支持插线、板载配置 1。</summary>
sealed class EvOnboardDriver : IOnboardKeymapDriver
{
    /// <summary>
    /// Board description that supplies ids, titles, family and the key-map source.
    /// </summary>
    readonly EvKM.Board b;
    /// <summary>
    /// Slot/code pairs loaded from the board's map; an empty array makes Matches reject every
    /// device.
    /// </summary>
    public readonly (int Slot, int Code)[] Keys;

    public EvOnboardDriver(EvKM.Board board)
    {
        b = board;
        Keys = XsydKMMap.Load(board.Map);
    }

    /// <summary>写入锁:外部可按键盘 Id 给一把共用的;没给就用自己的。</summary>
    public static Func<string, object> GateFor = _ => null;
    /// <summary>官方驱动在跑就不给写。</summary>
    public static Func<List<string>> OfficialRunning = () => [];
    /// <summary>
    /// Fallback locks keyed by board id, so all drivers for the same board id share one lock even
    /// when GateFor returns null.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> ownLocks = new();
    object Gate => GateFor(b.Id) ?? ownLocks.GetOrAdd(b.Id, _ => new());

    public string[] LayerNames { get; } = ["默认层", "Fn 层"];
    public string Id => "evision-" + b.Id;
    public string Title => b.Title + "(实验)";

    /// <summary>先认 VID / PID;再认设备串名:PelderaTitles 里的直接认,否则按型号规则匹配。</summary>
    public bool Matches(int vid, int pid, string product)
    {
        if (vid != b.Vid || pid != b.Pid || Keys.Length == 0) return false;
        var name = (product ?? "").Trim();
        return b.PelderaTitles.Contains(name) || (name.Length > 0 && b.Match(EvKM.Norm(name)));
    }

    public string Note => "只支持插线;键盘要在板载配置 1";
    public bool HasDefaults => true;
    public bool EmptyWritable => true;
    public string[] PauseBoardIds => [b.Id];
    public string FactoryPath => OnboardBackups.FactoryPath(Id);

    /// <summary>
    /// Number of 3-byte cells per layer for this board family; the untouched-cell check in Save
    /// walks exactly this many.
    /// </summary>
    int Cells => EvKM.CellCount(b.Family);

    /// <summary>
    /// Order matters: OnboardKeymap.Held runs first, then the lock is taken, then the link is
    /// opened. The link is disposed before the lock is released, even when body throws.
    /// </summary>
    T Session<T>(Action<string> log, Func<EvKMLink, T> body) => OnboardKeymap.Held(PauseBoardIds, () =>
    {
        lock (Gate) using (var l = new EvKMLink(b) { Log = log }) { l.Open(); return body(l); }
    });

    /// <summary>Fn 层是不是像样:全 FF(没初始化)的格子达到一半就当垃圾。</summary>
    static bool FnSane(byte[] f)
    {
        // Counts whole 3-byte cells that are FF FF FF; trailing bytes that do not fill a cell are
        // ignored.
        int seen = 0;
        for (int s = 0; s + 2 < f.Length; s += 3) if (f[s] == 0xFF && f[s + 1] == 0xFF && f[s + 2] == 0xFF) seen++;
        // Example: a 384-byte layer has 128 cells; 63 blank cells gives 126 < 128 and passes,
        // while 64 gives 128 and fails.
        return seen * 2 < f.Length / 3;
    }

    /// <summary>读回来的主层像不像键盘表:全 0 / 全 FF,或和键位表对得上的键不到六成,就当读坏了。</summary>
    string? MainCheck(byte[] m, Dictionary<int, int> pos)
    {
        if (m.All(x => x == 0) || m.All(x => x == 0xFF)) return "主层全 0 / 全 FF,读坏了";
        // Only keys with a nonzero code take part in the match ratio.
        var assigned = Keys.Where(k => k.Code != 0).ToArray();
        // A hit needs the key's cell to hold 32, 0 and the low byte of the key's code, in that
        // order.
        int hits = assigned.Count(k => pos.TryGetValue(k.Slot, out var s) && m[s * 3] == 32 && m[s * 3 + 1] == 0 && m[s * 3 + 2] == (byte)k.Code);
        // Needs at least 60% hits: with 50 assigned keys, 30 hits pass (300 is not < 300) and 29
        // fail.
        return hits * 10 < assigned.Length * 6 ? $"主层只有 {hits} / {assigned.Length} 个键和 Peldera 键位表对得上,先不开放" : null;
    }

    EvKMBackup? ReadFull(EvKMLink l, string kind)
    {
        // A profile of 0 is reported to the user as "configuration 1", so any other value is
        // refused before anything is read.
        var prof = l.Profile();
        if (prof != 0) throw OnboardException.Refused($"键盘现在在板载配置 {prof + 1},请先按 Fn 切回配置 1");
        var rec = l.Record();
        var led = l.ReadLed();
        // SlotPositions returns null when the LED matrix cannot place the table's slots; that
        // aborts the whole read.
        var pos = EvKM.SlotPositions(led, Keys.Select(k => k.Slot).ToArray(), Cells) ??
            throw new OnboardException("读不全:0x1B 灯位矩阵和 Peldera 键位表对不上");
        // Layer 8 is the main layer read; Save and Restore write it back through layer 9.
        var main = l.ReadLayer(8);
        var mc = MainCheck(main, pos);       // 读坏了宁可报错,不存脏备份
        if (mc != null) throw new OnboardException("读不全:" + mc);
        byte[]? def = null;
        try { def = l.ReadLayer(7); } catch (OnboardException) { /* 出厂表读不回不阻碍 */ }
        byte[]? fn = null;
        try
        {
            // The Fn layer is read twice; it is kept only if both reads agree and FnSane accepts
            // it. Otherwise Fn stays null, and the Fn layer is treated as unreadable everywhere
            // else.
            var a = l.ReadLayer(38);
            var c = l.ReadLayer(38);
            if (a.SequenceEqual(c) && FnSane(a)) fn = a;
        }
        catch (OnboardException) { /* Fn 层读不回:只开放主层 */ }
        if (fn == null) l.Log("[改键·evision] Fn 层读不回 / 两遍不一致 / 不像样:只开放主层");
        // A null macro read is stored as a null field rather than failing the snapshot.
        var macros = l.ReadMacros();
        return new EvKMBackup
        {
            Kind = kind, Board = b.Id, Vid = b.Vid, Pid = b.Pid,
            Product = l.Product, Serial = l.Serial,
            Created = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture),
            Family = EvKM.FamilyName(b.Family), LayerBytes = EvKM.LayerBytes(b.Family),
            Profile = prof, Record = Convert.ToHexString(rec), LedMatrix = Convert.ToHexString(led),
            DefaultMain = def == null ? null : Convert.ToHexString(def),
            Main = Convert.ToHexString(main),
            Fn = fn == null ? null : Convert.ToHexString(fn),
            Macros = macros == null ? null : Convert.ToHexString(macros),
        };
    }

    /// <summary>
    /// Rebuilds slot positions from a backup's own LED matrix hex, with the same failure message as
    /// ReadFull.
    /// </summary>
    Dictionary<int, int> Positions(EvKMBackup x)
        => EvKM.SlotPositions(EvKMBackup.Unhex(x.LedMatrix)!, Keys.Select(k => k.Slot).ToArray(), Cells)
           ?? throw new OnboardException("读不全:0x1B 灯位矩阵和 Peldera 键位表对不上");

    EvKMBackup? Mine(EvKMBackup? x)
    {
        // A backup is accepted only if its format, board id, VID/PID and layer size all match this
        // driver. The main layer must be exactly one layer long, the Fn layer either absent or one
        // layer long, and the LED matrix exactly 128 bytes.
        if (x is { Format: "peldera-onboard-evision" } && x.Board == b.Id && x.Vid == b.Vid && x.Pid == b.Pid
            && x.LayerBytes == EvKM.LayerBytes(b.Family)
            && EvKMBackup.Unhex(x.Main)?.Length == x.LayerBytes
            && (x.Fn == null || EvKMBackup.Unhex(x.Fn)?.Length == x.LayerBytes)
            && EvKMBackup.Unhex(x.LedMatrix)?.Length == 128) return x;
        return null;
    }

    EvKMBackup Factory()
    {
        // Missing file, unreadable content or a backup for another board all end in the same
        // refusal.
        try { return Mine(EvKMBackup.Load(FactoryPath)) ?? throw new Exception(); }
        catch { throw OnboardException.Refused("还没有原厂备份,不写"); }
    }

    static void SameBoard(EvKMBackup cur, EvKMBackup refb)
    {
        // The LED matrix is compared as a hex string, so a single differing byte blocks the write.
        if (cur.LedMatrix != refb.LedMatrix) throw OnboardException.Refused("这块键盘的灯位矩阵和备份时不一样,可能不是同一块键盘,不写");
    }

    public (int Layers, bool Created) EnsureFactory(Action<string> log)
    {
        // Once the factory file exists it is never re-read or overwritten here.
        if (File.Exists(FactoryPath)) return (1, false);
        return Session(log, l =>
        {
            var a = ReadFull(l, "factory")!;
            var b2 = ReadFull(l, "factory")!;
            // Two complete reads in one session must agree before the factory backup is saved.
            if (!a.SameData(b2)) throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
            var p = a.Save(Id);
            log($"[改键·evision] 原厂备份已存:{p}(出厂表 {(a.DefaultMain == null ? "无" : "有")}、Fn 层 {(a.Fn == null ? "读不回" : "有")}、宏区 {(a.Macros?.Length ?? 0) / 2} 字节)");
            return (1, true);
        });
    }

    /// <summary>按灯位矩阵把层里每个槽的值解成显示表;层读不回时这些槽显示为 251。</summary>
    MKKey[] ToUI(byte[]? layer, Dictionary<int, int> pos)
    {
        // The display array is indexed by slot, sized to the largest slot plus one; slots without
        // a position stay Empty.
        var disp = Enumerable.Repeat(MKKey.Empty, Keys.Max(k => k.Slot) + 1).ToArray();
        foreach (var (s, pix) in pos)
            disp[s] = layer == null ? new(251, 0, 0) : EvKM.Decode(layer.AsSpan(pix * 3, 3));
        return disp;
    }

    public (string Title, MKKey[][] Keys, MKKey[][]? Defaults) ReadAll(int profile, Action<string> log)
    {
        // Only profile index 0 is served; ReadFull also checks the board's actual profile.
        if (profile != 0) throw OnboardException.Refused("只支持板载配置 1");
        return Session(log, l =>
        {
            var c = ReadFull(l, "before")!;
            var pos = Positions(c);
            var cur = ToUI(EvKMBackup.Unhex(c.Main)!, pos);
            var fn = ToUI(EvKMBackup.Unhex(c.Fn), pos);
            // Factory defaults are shown only when layer 7 could be read; the Fn column reuses the
            // current Fn view.
            MKKey[][]? fac = EvKMBackup.Unhex(c.DefaultMain) is { } d ? [ToUI(d, pos), fn] : null;
            // Falls back to the model title when the device reports an empty product string.
            return ((l.Product.Length == 0 ? b.Title : l.Product) + (c.Fn == null ? "(Fn 层读不回,只能改默认层)" : ""), new[] { cur, fn }, fac);
        });
    }

    public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][]? expected, Action<string> log)
    {
        if (profile != 0) throw OnboardException.Refused("只支持板载配置 1");
        // These checks run before the device is opened; Factory() throws when there is no valid
        // factory backup.
        if (OfficialRunning().Count > 0) throw OnboardException.Refused("官方驱动 / ATK HUB 开着,先退出再保存");
        var fac = Factory();   // 先确认有原厂备份,再动手
        return Session(log, l =>
        {
            var r = new OnboardResult();
            var c = ReadFull(l, "before")!;
            // Compares the live board with the factory backup, not with the caller's expected
            // view.
            SameBoard(c, fac);
            var pos = Positions(c);
            var plan = new List<(byte New, byte Old, byte[] Before, byte[] After, int Keys)>();
            // Layers are handled in ascending order, so the default layer (0) is planned before
            // the Fn layer (1).
            foreach (var (level, keys) in changes.OrderBy(x => x.Key))
            {
                if (keys.Count == 0) continue;
                if (level != 0 && level != 1) throw OnboardException.Refused($"层 {level} 越界");
                // An unreadable Fn layer blocks edits to it but not to the default layer.
                var cur = level == 0 ? EvKMBackup.Unhex(c.Main)! : EvKMBackup.Unhex(c.Fn) ?? throw OnboardException.Refused("Fn 层读不回,不能改");
                var buf = (byte[])cur.Clone();
                var touched = new HashSet<int>();
                foreach (var (slot, key) in keys)
                {
                    if (!pos.TryGetValue(slot, out var px)) throw OnboardException.Refused($"槽 {slot} 不在键位表里");
                    var now = EvKM.Decode(cur.AsSpan(px * 3, 3));
                    // The caller's expected grid must exactly match what the board holds now, so
                    // edits made elsewhere since the last ReadAll are refused.
                    if (expected == null || level >= expected.Length || slot >= expected[level].Length || expected[level][slot] != now)
                        throw OnboardException.Refused($"键盘里的键位和读取时不一样了(可能被官方驱动改过),请重新读取");
                    // Non-editable cells are refused, except an empty cell on the Fn layer, which
                    // may be filled.
                    if (!now.Editable) {
                        if (level != 1 || now != MKKey.Empty) throw OnboardException.Refused($"{LayerNames[level]} 槽 {slot} 是固件功能键,不改");
                    }
                    // Setting a default-layer key to Empty is refused; on the Fn layer it writes
                    // zeros.
                    var b = key == MKKey.Empty
                        ? (level == 1 ? new byte[3] : null)      // Fn 层空位写 00 00 00
                        : EvKM.Encode(key);
                    if (b == null) throw OnboardException.Refused($"{LayerNames[level]} 槽 {slot} 的新值这块键盘不支持");
                    b.CopyTo(buf, px * 3);
                    touched.Add(px);
                }
                // 没碰的格子必须原样,不相等就是内部错误
                for (int i = 0; i < Cells; i++)
                    if (!touched.Contains(i) && !cur.AsSpan(i * 3, 3).SequenceEqual(buf.AsSpan(i * 3, 3)))
                        throw OnboardException.Refused($"内部错误:第 {i} 格不该变");
                // A layer whose new bytes equal the current bytes is not planned, so no write or
                // backup happens for it.
                if (buf.SequenceEqual(cur)) continue;
                plan.Add((level == 0 ? (byte)9 : (byte)39, level == 0 ? (byte)8 : (byte)38, cur, buf, touched.Count));
            }
            // With nothing to write, no before-change backup is saved.
            if (plan.Count == 0) return r;
            // The backup is saved after all checks pass but before the first write.
            r.Backup = c.Save(Id);
            log("[改键·evision] 改动前备份:" + r.Backup);
            foreach (var (nway, rway, cur, buf, cnt) in plan)
            {
                // For ATK boards an aborted write is recorded and the next layer is still tried.
                // For other families the abort becomes an exception, and later planned layers are
                // not written.
                try { l.WriteLayer(nway, buf); }
                catch (EvKMLink.Aborted a) when (b.Family == EvKM.Family.Atk)
                {
                    // ATK:记下出错信息,把这层整层写回原表
                    r.Failures.Add(a.Message);
                    try { l.WriteLayer(nway, cur); r.RolledBack += cnt; } catch (Exception) { /* 写回失败:只留上面的出错信息 */ }
                    continue;
                }
                catch (EvKMLink.Aborted a) { throw new OnboardException(a.Message); }
                r.Written += cnt;
                // Verification reads the read-side layer id (8 or 38) and compares the whole
                // buffer.
                if (l.ReadLayer(rway).SequenceEqual(buf)) r.Verified += cnt;
                else
                {
                    r.Failures.Add((rway == 8 ? "默认层" : "Fn 层") + " 读回和写入不一致,整层写回原表");
                    bool back = false;
                    // Any exception during rollback leaves back false, which adds the second
                    // failure message.
                    try { l.WriteLayer(nway, cur); back = l.ReadLayer(rway).SequenceEqual(cur); } catch (Exception) { /* 算作没撤回成 */ }
                    if (back) r.RolledBack += cnt; else r.Failures.Add("写回原表也没核对上,请用「还原」或拔插后重试");
                }
            }
            return r;
        });
    }

    /// <summary>
    /// Restoring factory settings is the same path as restoring any backup, using the saved factory
    /// file.
    /// </summary>
    public OnboardResult RestoreFactory(Action<string> log) => Restore(Factory(), log);
    public OnboardResult Restore(string path, Action<string> log) =>
        Restore((Mine(EvKMBackup.Load(path))) ?? throw OnboardException.Refused("这不是 " + b.Title + " 的备份"), log);
    public (string Kind, int Layers)? Inspect(string path)
    {
        // Any load error is swallowed to null; the layer count reported is always 1.
        try { return Mine(EvKMBackup.Load(path)) is { } x ? (x.Kind, 1) : null; } catch { return null; }
    }

    OnboardResult Restore(EvKMBackup bk, Action<string> log)
    {
        // Unlike Save, Restore needs no factory backup; it only requires that the official driver
        // is not running.
        if (OfficialRunning().Count > 0) throw OnboardException.Refused("官方驱动 / ATK HUB 开着,先退出再还原");
        return Session(log, l =>
        {
            var r = new OnboardResult();
            var c = ReadFull(l, "before")!;
            SameBoard(c, bk);
            var pos = Positions(c);
            // A backup of the current state is saved even if nothing ends up differing.
            r.Backup = c.Save(Id);
            foreach (var (nway, rway, curS, bkS, label) in new[]
            {
                ((byte)9, (byte)8, c.Main, bk.Main, "默认层"),
                ((byte)39, (byte)38, c.Fn, bk.Fn, "Fn 层")
            })
            {
                // A backup without a Fn layer leaves the board's Fn layer untouched.
                if (bkS == null) continue;
                var cur = EvKMBackup.Unhex(curS); var tgt = EvKMBackup.Unhex(bkS);
                if (cur == null || tgt == null) { r.Failures.Add($"{label} 现在读不回,跳过"); continue; }
                var buf = (byte[])cur.Clone();
                int cnt = 0;
                foreach (var (slot, px) in pos)
                    if (!cur.AsSpan(px * 3, 3).SequenceEqual(tgt.AsSpan(px * 3, 3)))
                    {
                        // A cell is copied only when both its current and its backup value are
                        // restorable. Otherwise that slot is skipped and reported, while the rest
                        // of the layer still restores.
                        if (!EvKM.Restorable(cur.AsSpan(px * 3, 3)) || !EvKM.Restorable(tgt.AsSpan(px * 3, 3))) { r.Failures.Add($"{label} 槽 {slot} 是固件功能键,跳过"); continue; }
                        Array.Copy(tgt, px * 3, buf, px * 3, 3); cnt++;
                    }
                if (buf.SequenceEqual(cur)) continue;
                // Write failures are collected per layer and do not roll back. One layer failing
                // does not stop the other.
                try { l.WriteLayer(nway, buf); } catch (Exception e) { r.Failures.Add($"{label}:{e.Message}"); continue; }
                r.Written += cnt;
                if (l.ReadLayer(rway).SequenceEqual(buf)) r.Verified += cnt; else r.Failures.Add($"{label} 读回不一致");
            }
            return r;
        });
    }

    /// <summary>
    /// Builds one driver per board in EvKM.Boards when the class is first used.
    /// </summary>
    public static readonly EvOnboardDriver[] All = EvKM.Boards.Select(b => new EvOnboardDriver(b)).ToArray();
}
