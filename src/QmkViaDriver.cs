/*
 * Adapts one QVModel to the onboard keymap driver interface, running every board operation inside
 * Session. Session holds the paused board ids, opens a fresh QVLink and passes it to the body. The
 * factory snapshot is taken once, saved to disk, and later loaded lazily and cached under a lock.
 * ReadAll, Save and the restores each take a new "before" snapshot and check it against the
 * factory or backup data. Save and the restores then save that snapshot as a backup and write
 * through QVFlow.Apply.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeviceBattery;

internal sealed class QmkViaDriver : IOnboardKeymapDriver
{
    public readonly QVModel M;
    /// <summary>
    /// Stays null until the file is loaded and is reset after a new factory save; gate guards every
    /// access.
    /// </summary>
    private QVBackup? cached;
    private readonly object gate = new();

    public QmkViaDriver(QVModel m) { M = m; }

    public string Id => M.DriverId;
    public string Title => M.Title + "(实验)";
    public bool Matches(int vid, int pid, string? product) => vid == M.Vid && M.Pids.Contains(pid);
    public string? Note => M.Note;
    public bool HasDefaults => M.Flavor == QVFlavor.Bityuan;

    private QVBackup? Factory()
    {
        lock (gate)
        {
            // A load failure leaves cached null, so later calls try the file again.
            if (cached == null && File.Exists(FactoryPath))
                try { cached = QVBackup.Load(FactoryPath); } catch { cached = null; }
            return cached;
        }
    }
    /// <summary>
    /// The layer count comes from the factory backup when there is one, otherwise from the length
    /// of the model's name list.
    /// </summary>
    public string[] LayerNames => M.Names(Factory()?.Layers ?? M.LayerNames.Length);
    public string[] PauseBoardIds => M.Pause;

    public string FactoryPath => OnboardBackups.FactoryPath(Id);

    /// <summary>
    /// Each call opens and disposes its own link; log falls back to a no-op, so the link's Log is
    /// never null.
    /// </summary>
    private T Session<T>(Action<string>? log, Func<QVLink, T> body) => OnboardKeymap.Held(PauseBoardIds, () =>
    {
        using var l = new QVLink(M) { Log = log ?? (_ => { }) };
        l.Open();
        return body(l);
    });

    // ---------- 原厂快照:只存一次,之后只用,不重读 ----------
    public (int Layers, bool Created) EnsureFactory(Action<string>? log)
    {
        // An existing backup returns at once without touching the board; both paths report 1.
        if (Factory() != null) return (1, false);
        return Session(log, l =>
        {
            var s = QVFlow.Snapshot(l, "factory", null);
            var s2 = QVFlow.Snapshot(l, "factory", null);
            // Two snapshots must agree by SameData before anything is saved, so an unstable read
            // never becomes the factory copy.
            if (!s.SameData(s2)) throw OnboardException.Refused("两遍读出来的内容不一样,读得不稳定,先不开放写进键盘");
            var bad = QVLogic.Incomplete(M, s);
            if (bad != null) throw OnboardException.Refused(bad);
            var w = OnboardBackups.SaveFactory(Id, s);
            // Clearing the cache makes the next Factory call load the file just written.
            lock (gate) cached = null;
            l.Log($"[改键] 原厂备份已存:{w}({s.Layers} 层 {s.Rows}×{s.Cols}、旋钮 {s.EncoderIds}、宏 {s.Macros?.Length ?? 0} 字节)");
            return (1, true);
        });
    }

    // ---------- 读 ----------
    public (string Title, MKKey[][] Keys, MKKey[][]? Defaults) ReadAll(int profile, Action<string>? log)
    {
        if (profile != 0) throw OnboardException.Refused("只有一个配置");
        var fac = Factory();
        return Session(log, l =>
        {
            // When a factory backup exists, its slots are reused, so the slot-to-matrix mapping is
            // not resolved again.
            var now = QVFlow.Snapshot(l, "before", fac?.Slots);
            if (fac != null) QVLogic.Check(fac, now);
            var bad = QVLogic.Incomplete(M, now);
            if (bad != null) throw OnboardException.Refused(bad);
            // The defaults view exists only when the snapshot read defaults, which Snapshot does
            // only for Bityuan boards.
            return (l.Product, QVLogic.UI(M, now, false), now.Defaults == null ? null : QVLogic.UI(M, now, true));
        });
    }

    // ---------- 写:只写真正改过的格,不猜 ----------
    public OnboardResult Save(int profile, Dictionary<int, Dictionary<int, MKKey>> changes, MKKey[][] expected, Action<string>? log)
    {
        // Writing needs the factory backup, because its slots map UI slots to matrix cells.
        var fac = Factory() ?? throw OnboardException.Refused("还没有原厂备份,不写");
        return Session(log, l =>
        {
            var res = new OnboardResult();
            var before = QVFlow.Snapshot(l, "before", fac.Slots);
            QVLogic.Check(fac, before);
            // The current state is saved to disk before any write, so the caller can restore it.
            res.Backup = OnboardBackups.SaveBefore(Id, before, before.Created);
            var oldUi = QVLogic.UI(M, before, false);
            var addr = fac.Slots.ToDictionary(c => c.Slot);
            var writes = new List<(int Layer, int Row, int Col, ushort Was, ushort Now)>();
            // Changes are walked in layer order, then slot order, so writes go in a fixed order.
            foreach (var (la, dict) in changes.OrderBy(kv => kv.Key))
                foreach (var (slot, key) in dict.OrderBy(kv => kv.Key))
                {
                    if (la >= before.Layers || !addr.TryGetValue(slot, out var c)) { res.Failures.Add($"层 {la + 1} 槽 {slot}:没有矩阵位置,不写"); continue; }
                    // expected is the UI the caller last saw; any mismatch with the board's
                    // current UI refuses the whole save, and since writes happen only after this
                    // loop, nothing is written.
                    if (expected == null || la >= expected.Length || expected[la] == null || slot >= expected[la].Length || expected[la][slot] != oldUi[la][slot])
                        throw OnboardException.Refused("键盘里的键位和读取时不一样了(可能被 VIA / 官方驱动改过),请重新读取");
                    ushort was = before.Value(la, c.Row, c.Col);
                    if (!oldUi[la][slot].Editable || !QVKeycode.Writable(was)) { res.Failures.Add($"层 {la + 1} 槽 {slot} 是特殊键,不改"); continue; }
                    if (QVKeycode.FromMK(key) is not { } k || !QVKeycode.Writable(k)) { res.Failures.Add($"层 {la + 1} 槽 {slot}:这个键值写不进这把键盘"); continue; }
                    if (k != was) writes.Add((la, c.Row, c.Col, was, k));
                }
            // For Bityuan boards the profile is checked again just before writing; a switch since
            // the snapshot refuses.
            if (M.Flavor == QVFlavor.Bityuan && l.Profile() != before.Profile) throw OnboardException.Refused("板载档刚被切换了,不写");
            QVFlow.Apply(l, before, writes, res);
            return res;
        });
    }

    // ---------- 还原 ----------
    public OnboardResult RestoreFactory(Action<string>? log) => RestoreFull(Factory() ?? throw OnboardException.Refused("还没有原厂备份"), log);

    public OnboardResult Restore(string path, Action<string>? log)
    {
        QVBackup? b;
        try { b = QVBackup.Load(path); } catch { b = null; }
        if (b == null || !b.Valid || b.Driver != Id) throw OnboardException.Refused("这不是 " + M.Title + " 的备份");
        return RestoreFull(b, log);
    }

    private OnboardResult RestoreFull(QVBackup b, Action<string>? log) => Session(log, l =>
    {
        var res = new OnboardResult();
        // Factory slots take precedence over the backup's own.
        var before = QVFlow.Snapshot(l, "before", Factory()?.Slots ?? b.Slots);
        QVLogic.Check(b, before);
        if (b.Keymap.Length != before.Keymap.Length) throw OnboardException.Refused("备份键表长度不对");
        res.Backup = OnboardBackups.SaveBefore(Id, before, before.Created);
        // Protected cells from both snapshots are merged; indices are row*Cols+col, so one entry
        // guards that cell on every layer.
        var guard = before.ProtectedCells;
        guard.UnionWith(b.ProtectedCells);
        var writes = new List<(int Layer, int Row, int Col, ushort Was, ushort Now)>();
        // Layers are visited in the model's restore order, and writes keep that order.
        foreach (var la in M.RestoreOrder(before.Layers))
            for (int r = 0; r < before.Rows; r++)
                for (int c = 0; c < before.Cols; c++)
                {
                    var was = before.Value(la, r, c);
                    var now = b.Value(la, r, c);
                    if (was == now) continue;
                    // A cell is written only if both values are writable and its position is
                    // unguarded; otherwise it is reported as skipped.
                    if (QVKeycode.Writable(was) && QVKeycode.Writable(now) && !guard.Contains(r * before.Cols + c))
                        writes.Add((la, r, c, was, now));
                    else res.Failures.Add($"层 {la + 1} ({r},{c}) 是特殊键({was:X4} → {now:X4}),跳过(可用 VIA / 官方驱动恢复)");
                }
        // Encoders and macros are only compared; a difference is reported, never written.
        if (!OnboardCmp.Bytes(before.Encoders, b.Encoders)) res.Failures.Add("旋钮设置和备份不一样(Peldera 不改旋钮,没还原)");
        if (!OnboardCmp.Bytes(before.Macros, b.Macros)) res.Failures.Add("宏和备份不一样(Peldera 不写宏,没还原)");
        QVFlow.Apply(l, before, writes, res);
        return res;
    });

    public (string Kind, int Layers)? Inspect(string path)
    {
        // A load error, an invalid backup or another driver's backup gives null.
        try { var b = QVBackup.Load(path); return b.Valid && b.Driver == Id ? (b.Kind, 1) : null; } catch { return null; }
    }

    /// <summary>
    /// One driver instance per entry in QVModels.All.
    /// </summary>
    public static readonly IOnboardKeymapDriver[] All = QVModels.All.Select(m => (IOnboardKeymapDriver)new QmkViaDriver(m)).ToArray();
}
