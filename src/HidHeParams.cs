using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows.Forms;

namespace DeviceBattery;

internal sealed class HeTarget
{
    public string Id, Title, Family;
    public bool Experimental;
    public HEKeyInfo[] Keys;
    public Func<IHeLink> MakeLink;
    public Func<string, Func<byte[], byte[]>, IHeDriver> MakeDriver;
    public Func<HEKeyParams, string> KeyNote = _ => null;

    public static HeTarget Z60(Z60HE.Board b) => new()
    {
        Id = b.Id, Title = b.Title, Family = "z60", Experimental = true,
        Keys = b.Keys,
        MakeLink = () => new Z60HeLink(b),
        MakeDriver = (serial, io) =>
            new Z60HeDriver(b, serial, io) { Log = HeParams.Log },
        KeyNote = p => Z60HE.SwitchName(p.Opaque is { Length: > 0 } o ? o[0] : 0xFF),
    };

    public static HeTarget Keychron(KeychronHE.Board b, KeychronModel m) => new()
    {
        Id = b.Id, Title = b.Title, Family = "keychron-he", Experimental = true,
        Keys = b.Keys,
        MakeLink = () => new KeychronHeLink(b, m),
        MakeDriver = (serial, io) =>
            new KeychronHeDriver(b, serial, io) { Log = HeParams.Log },
    };
}

/// Per-keyboard enablement of the magnetic-switch parameter window.
internal static class HeParams
{
    /// Whether per-key magnetic-switch parameters (actuation point, rapid trigger)
    /// need Pro.
    public static readonly bool RequirePro;

    /// Resolve a lights id to a wired target. Config can disable a board even
    /// when this build knows its data.
    public static HeTarget BoardFor(string lightsId)
    {
        // The config gate is checked before any board lookup.
        if (!HEGate.Allowed(lightsId)) return null;
        Z60HE.Board z60 = lightsId is "ex60" ? Z60HE.Ex60
                        : lightsId == Ex60.Locus61Pro.Id ? Z60HE.Locus61Pro : null;
        if (z60 != null) return HeTarget.Z60(z60);

        if (KeychronHE.HasModel(lightsId)
            && Keychron.Models.FirstOrDefault(m => m.Tag == lightsId) is { } m)
        {
            var board = KeychronHE.MakeBoard(lightsId,
                m.Layout.Select(k => (k.Name, k.Row, k.Col, k.X, k.Y, k.W, k.H)));
            if (board is not null) return HeTarget.Keychron(board, m);
        }
        return null;
    }

    public static bool Supported(string lightsId)
        => HEGate.Allowed(lightsId) && (KeychronHE.HasModel(lightsId) || lightsId == "ex60"
                                      || lightsId == Ex60.Locus61Pro.Id);

    public static void Log(string s)
    {
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peldera");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "he-params.log"),
                $"[{DateTime.Now:MM-dd HH:mm:ss}] {s}\n");
        }
        catch { }
    }
}

/// The page's half. Owns the session, talks JSON with the page, and
/// keeps the Lights alive (and its playback thread gated) for as long as the
/// window is open. Every session call happens on one background thread.
internal sealed class HeParamsHost
{
    /// The target for this keyboard, or null if it can't be opened right now.
    public static HeTarget Gate(Lights l, IWin32Window owner)
    {
        var board = l == null ? null : HeParams.BoardFor(l.Id);
        if (board == null) return null;
        // The checks run in order: remote block, Pro, WebUI, then experimental confirmation. The
        // first one that fails returns null.
        if (RemoteConfig.FeatureNote("he_params_write") is string blocked)
        {
            MessageBox.Show(owner, blocked, L10n.L("按键手感", new object[0]), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        if (HeParams.RequirePro && !Pro.Unlocked)
        {
            MessageBox.Show(owner,
                L10n.L("按键手感是 Pro 功能", new object[0]) + "\n"
                + L10n.L("解锁 Pro 后可以调磁轴触发点、快速触发和高级键。", new object[0]),
                L10n.L("按键手感", new object[0]), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        if (!Compat.WebUiSupported)
        {
            MessageBox.Show(owner, L10n.L("按键手感窗口需要 Windows 10 或 11。", new object[0]),
                L10n.L("按键手感", new object[0]), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }
        // Confirmation is remembered per board id for the life of the process. Cancel records
        // nothing.
        if (board.Experimental && !confirmed.Contains(board.Id))
        {
            if (MessageBox.Show(owner,
                    L10n.L("这块键盘的磁轴参数写入还没有在实机上验证过。Peldera 会先读两遍并存好原厂备份,只在点「保存到键盘」时写入,写完读回核对,不一致会自动改回去;随时可以「恢复原厂」。校准请用原厂驱动。要继续吗?", new object[0]),
                    L10n.L("按键手感(实验)", new object[0]), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                return null;
            confirmed.Add(board.Id);
        }
        return board;
    }
    private static readonly HashSet<string> confirmed = new();

    public readonly Lights L;
    private readonly HeTarget board;
    private readonly Control ui;
    private readonly Action<object> post;
    private bool ready, closing;
    /// True while a save or restore is writing.
    public bool Saving => phase == "saving";

    /// True while the window holds edits the keyboard doesn't have — live or not.
    public bool Dirty => session is { Dirty: true };

    /// The window is going away.
    public bool Closing => closing;
    private readonly BlockingCollection<Action> jobs = new();
    private readonly Thread worker;
    private HESession session;
    private IHeLink link;
    private List<Lights> held = new();
    private string phase = "loading", message = "", note = "";

    /// Incremented on every keys or preset message. The queue is a FIFO, so the
    /// last increment is the last of those that will run — checking it is how
    /// an outgoing write finds out it's outgoing.
    private int liveGen;

    /// The newest seq that has produced a state push. Every push carries it.
    private int seqDone;

    public HeParamsHost(Lights l, HeTarget target, Control ui, Action<object> post)
    {
        L = l; board = target; this.ui = ui; this.post = post;
        worker = new Thread(() =>
        {
            // A failing job is logged and the loop continues, so one exception doesn't stop the
            // worker.
            foreach (var job in jobs.GetConsumingEnumerable())
                try { job(); }
                catch (Exception ex) { HeParams.Log("后台出错:" + ex); }
        }) { IsBackground = true, Name = "he-params " + l.Id };
        worker.Start();
    }

    /// <summary>
    /// After CompleteAdding, new jobs are dropped.
    /// </summary>
    private void Job(Action a) { if (!jobs.IsAddingCompleted) jobs.Add(a); }

    /// From the page. Parsing is cheap, so it happens here; the work happens
    /// behind everything already queued, so nothing overtakes a save.
    public void OnMessage(JsonElement m)
    {
        string t = m.TryGetProperty("t", out var tv) ? tv.GetString() : "";
        // A missing or non-numeric seq counts as 0. Since seqDone only grows, such pushes carry
        // the last real seq.
        int seq = m.TryGetProperty("seq", out var sv) && sv.ValueKind == JsonValueKind.Number
            ? sv.GetInt32() : 0;
        // Blocked writes are still queued, so their reply keeps its place in seq order behind
        // earlier work.
        if (t is "keys" or "preset" or "adv" or "save" or "restore"
            && RemoteConfig.FeatureNote("he_params_write") is string blocked)
        {
            Job(() => { message = blocked; UiPostState(seq); });
            return;
        }
        switch (t)
        {
            case "ready":
                ready = true;
                // The first ready opens the keyboard. Any later ready (a page reload, for example)
                // only re-pushes the current state.
                Job(() => { if (session == null && phase == "loading") Start(); else UiPostState(0); });
                break;
            case "retry":
                Job(() =>
                {
                    // Retry is ignored while a session is open.
                    if (session != null) return;
                    phase = "loading"; message = ""; UiPostState(0); Start();
                });
                break;
            case "keys":
            {
                var ids = m.GetProperty("ids").EnumerateArray().Select(x => x.GetString()).ToList();
                // Clone lets the element outlive the JSON document it came from, which the queued
                // job needs because it runs later.
                var patch = m.GetProperty("patch").Clone();
                // The counter is bumped here, on the caller's thread, before the job is queued.
                // The job then compares its captured value, so only the newest keys or preset job
                // in the FIFO calls Live. Earlier ones still apply their edits to Working.
                int gen = ++liveGen;
                Job(() => Run(() =>
                {
                    ApplyPatch(ids, patch);
                    // Dragging fires dozens of times a second; only the newest moves the keys.
                    if (gen == Volatile.Read(ref liveGen)) Live();
                }, seq));
                break;
            }
            case "preset":
            {
                var ids = m.GetProperty("ids").EnumerateArray().Select(x => x.GetString()).ToList();
                string name = m.GetProperty("name").GetString();
                int gen = ++liveGen;
                Job(() => Run(() =>
                {
                    ApplyPreset(ids, name);
                    if (gen == Volatile.Read(ref liveGen)) Live();
                }, seq));
                break;
            }
            case "adv":
            {
                var kind = HEName.Kind(m.GetProperty("kind").GetString());
                var arr = m.GetProperty("entries").Clone();
                // An unknown kind queues nothing, so no state is pushed for that seq.
                if (kind is not HEAdvKind k) break;
                Job(() => Run(() => session.Working.Replace(k, ParseEntries(k, arr)), seq));
                break;
            }
            case "save":    Job(() => Run(() => { var r = session.Save(); note = SaveNote(r); }, seq, true)); break;
            case "restore": Job(() => Run(() => { session.RestoreFactory(); note = L10n.L("已恢复原厂设置,读回核对一致。", new object[0]); }, seq, true)); break;
            case "discard": Job(() => Run(() => { session.Discard(); note = L10n.L("已放弃改动。", new object[0]); }, seq)); break;
            case "folder":
                try { Directory.CreateDirectory(HEBackupStore.DefaultDir);
                    Process.Start(new ProcessStartInfo("explorer.exe", "\"" + HEBackupStore.DefaultDir + "\"") { UseShellExecute = true }); }
                catch { }
                break;
        }
    }

    /// <summary>
    /// "Nothing to write" is shown only when no keys, no commit and no advanced kinds were written.
    /// </summary>
    private static string SaveNote(HESession.SaveResult r)
        => r.KeysWritten == 0 && !r.Committed && r.AdvancedKinds.Count == 0
            ? L10n.L("没有改动,不用写。", new object[0])
            : L10n.L("已保存到键盘,读回核对一致。", new object[0]);

    // ---- device ----

    private void Start()
    {
        if (closing || session != null) return;
        try
        {
            // The online list plus any playing Lights on the same keyboard, without duplicates,
            // with L always included.
            var sisters = (Lights.OnlineCache ?? new())
                .Where(x => x.Board.SameKeyboard(L.Board)).ToList();
            foreach (var x in Lights.All)
                if (x.Player.Playing && x.Board.SameKeyboard(L.Board) && !sisters.Contains(x))
                    sisters.Add(x);
            if (!sisters.Contains(L)) sisters.Insert(0, L);

            if (CalibForm.Running.Contains(L.Id))
                throw new HEError(L10n.L("这块键盘正在校准灯位,先关掉校准窗口再打开按键手感", new object[0]));
            if (board.Family == "z60" && Ex60Diag.running)
                throw new HEError(L10n.L("EX60 诊断正在读键盘,等它结束再打开", new object[0]));

            var busy = sisters.FirstOrDefault(x => x.Player.HeldBy != null);
            if (busy != null)
                throw new HEError(L10n.L("这块键盘正被别的功能占用({0}),先关掉它再打开按键手感", new object[] { busy.Player.HeldBy.Trim() }));

            bool hadThread = true;
            // &= always evaluates Hold, so every sister is held even after one fails to confirm.
            foreach (var x in sisters) hadThread &= x.Player.Hold("按键手感 ", 1500);
            held = sisters;
            HeParams.Log(L.Id + " 挂起推灯 " + string.Join("、", sisters.Select(x => x.Id))
                        + (hadThread ? "" : "(有播放线程 1.5 秒没确认,它的帧会被挡下)"));
            Thread.Sleep(150);        // let frames already past the gate finish

            link = board.MakeLink();
            link.Open();
            var opened = new HESession(board.MakeDriver(link.Serial, link.Send))
            { Log = s => HeParams.Log(L.Id + " " + s) };
            opened.Load(new HEBackupStore(HEBackupStore.DefaultDir));
            // Assigned only after Load succeeds. A failed open leaves session null, which is what
            // lets "retry" start again.
            session = opened;

            phase = "ready"; message = "";
            note = opened.BackupCreated
                ? L10n.L("已读取并存好原厂备份(以后都用它恢复原厂)。", new object[0])
                : L10n.L("已读取。原厂备份是第一次打开时存的那份。", new object[0]);
        }
        catch (Exception ex)
        {
            HeParams.Log(L.Id + " 打开失败:" + ex.Message);
            phase = "error"; message = ex.Message;
            // Frees the link and unholds any Lights held so far, so a failed open leaves playback
            // running.
            ReleaseDevice();
        }
        UiPostState(0);
    }

    private void ReleaseDevice()
    {
        // Dispose errors are ignored so the Lights are always released.
        try { link?.Dispose(); } catch { }
        link = null; session = null;
        if (held.Count > 0)
        {
            // Unhold reports suppressed frames per Lights, and they are summed for the log.
            int suppressed = held.Sum(x => x.Player.Unhold());
            HeParams.Log(L.Id + " 放开推灯" + (suppressed > 0 ? $",挂起期间挡下 {suppressed} 帧" : ""));
        }
        held = new();
    }

    private void Run(Action a, int seq, bool saving = false)
    {
        // Once Shutdown has set closing, jobs still in the queue run but return here. Edits and
        // saves that haven't started yet are skipped.
        if (closing) return;                     // a window that's gone has nothing to push to
        // Still pushes a state so the page gets an answer carrying this seq.
        if (session == null) { UiPostState(seq); return; }   // no keyboard, nothing to do, and no lie about it
        if (saving) { phase = "saving"; UiPostState(seq); }   // show it first — the write itself blocks the worker
        try      { a(); message = ""; }
        catch (Exception ex) { message = ex.Message; note = ""; HeParams.Log(L.Id + " 出错:" + ex.Message); }
        finally  { if (phase == "saving") phase = "ready"; }
        UiPostState(seq);
    }

    private void Live()
    {
        // The note is cleared only when something was actually written live.
        if (session.FlushLive(null) > 0) note = "";
    }

    // ---- model edits (these run on the worker, like everything else) ----

    private void ApplyPatch(List<string> ids, JsonElement patch)
    {
        foreach (var id in ids)
        {
            // Edits go to the clone, which replaces the entry only after clamping and dead-band
            // fixes. Ids missing from the board are skipped.
            var p = session.Working.Key(id)?.Clone();
            if (p is null)              // not on this board — ignore
                continue;

            int maxTravel = session.Driver.TravelMax(p);
            foreach (var prop in patch.EnumerateObject())
            {
                // rt can only be switched on when the caps report rapid trigger.
                if (prop.Name == "rt") { p.Rt = prop.Value.GetBoolean() && session.Caps.HasRT; continue; }
                if (HEName.Field(prop.Name) is not { } f) continue;
                if (!session.Caps.Fields.Contains(f)) continue;
                var r = session.Caps.Range(f);
                // The upper bound is the smaller of the field's max and this key's travel, but
                // never below Min, so Math.Clamp never gets max < min. Example: range 1..40 with
                // travel 35 clamps to 1..35. With travel 0 every value becomes 1.
                p.Set(f, Math.Clamp(prop.Value.GetInt32(), r.Min, Math.Max(r.Min, Math.Min(r.Max, maxTravel))));
            }

            // A dead band can't swallow the whole press — nothing to work with.
            if (p.TopDz >= p.Apc) p.TopDz = Math.Max(0, p.Apc - 1);
            // Keeps Apc + BottomDz within travel. Example: travel 40, Apc 38, BottomDz 5 gives
            // BottomDz 2.
            if (p.Apc > maxTravel - p.BottomDz) p.BottomDz = Math.Max(0, maxTravel - p.Apc);

            session.Working.Keys[id] = p;
        }
    }

    private void ApplyPreset(List<string> ids, string name)
    {
        var preset = name switch
        {
            "game" => HEPreset.Game,
            "typing" => HEPreset.Typing,
            _ => HEPreset.Factory,
        };
        foreach (var id in ids)
        {
            var p = session.Working.Key(id);
            if (p == null) continue;
            // Presets are applied against this key's factory backup entry and its travel.
            session.Working.Keys[id] = HEPresets.Apply(
                preset, p, session.Caps, session.Driver.TravelMax(p), session.Backup.Snapshot.Key(id));
        }
    }

    /// Entries are lists of key ids; the model wants HEKey values.
    private static List<HEAdvEntry> ParseEntries(HEAdvKind k, JsonElement arr) => arr.EnumerateArray().Select(e =>
    {
        var ent = new HEAdvEntry { Kind = k };
        var keys = e.GetProperty("keys");
        // Unparsable ids become (255, 255), so the entry keeps its key count.
        ent.Keys = keys.EnumerateArray().Select(x => HEKey.Parse(x.GetString()) ?? new HEKey(255, 255)).ToArray();
        ent.Mode   = e.TryGetProperty("mode", out var md) ? md.GetInt32() : 0;
        ent.Codes  = UShortArray(e, "codes");
        ent.TimeMs = e.TryGetProperty("timeMs", out var tm) ? tm.GetInt32() : 0;
        ent.Masks  = UShortArray(e, "masks");
        ent.Tail   = UShortArray(e, "tail");
        return ent;
    }).ToList();

    internal static ushort[] UShortArray(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray().Select(x => (ushort)Math.Clamp(x.GetInt32(), 0, 0xFFFF)).ToArray()
            : Array.Empty<ushort>();

    // ---- page state ----

    // Posts must be marshalled onto the UI thread.
    private void UiPostState(int seq)
    {
        if (seq > seqDone) seqDone = seq;
        object st = BuildState();
        // The state is built on the worker. ready and closing are checked again on the UI thread
        // when the post runs.
        UiSafe.Post(ui, () => { if (ready && !closing) post(st); });
    }

    private object BuildState()
    {
        var s = session;
        // With no session, caps come from the family's defaults so the page can still draw the
        // board.
        var caps = s?.Caps ?? (board.Family == "keychron-he" ? KeychronHE.Caps : Z60HE.Caps);
        string probs = null;
        // A failing Validate leaves invalid null.
        try { if (s != null) probs = s.Validate(s.Working); } catch { }

        return new
        {
            t = "state", lights = L.Id, phase, msg = message, note, seq = seqDone,
            title = L10n.Device(board.Title) + (board.Experimental ? " " + L10n.L("(实验)", new object[0]) : ""),
            board = board.Keys.Select(k => new { id = k.Key.Id, row = k.Key.Row, n = k.Name, x = k.X, y = k.Y, w = k.W, h = k.H }),
            caps = new { scale = caps.Scale, decimals = caps.Decimals, hasRT = caps.HasRT, fields = caps.Fields.Select(HEName.Raw),
                         storage = caps.Storage == HEStorage.RamThenCommit ? "ram" : "flash",
                         ranges = caps.Ranges.ToDictionary(kv => kv.Key, kv => new[] { kv.Value.Min, kv.Value.Max }),
                         adv = caps.Advanced.ToDictionary(
                             a => HEName.Raw(a.Kind),
                             a => new { max = a.MaxEntries, keys = a.KeysPerEntry,
                                        codes = a.CodesPerEntry, modes = a.Modes, time = a.TimeRange }) },
            working = Snap(s?.Working), saved = Snap(s?.Saved), factory = Snap(s?.Backup?.Snapshot),
            dirty = s?.Dirty ?? false, liveDirty = s?.LiveDirty ?? false, invalid = probs,
            backupDir = HEBackupStore.DefaultDir, backupCreated = s?.BackupCreated ?? false,
            backupAt = s?.Backup?.Created, firmware = s?.Identity?.Firmware, profile = s?.Identity?.Profile,
        };

        object Snap(HESnapshot x) => x is null ? null : new
        {
            keys = x.Keys.ToDictionary(kv => kv.Key, kv => new
            {
                rt = kv.Value.Rt, apc = kv.Value.Apc, rtPress = kv.Value.RtPress,
                rtRelease = kv.Value.RtRelease, topDz = kv.Value.TopDz, bottomDz = kv.Value.BottomDz,
                sw = kv.Value.Opaque is { Length: > 0 } o ? (int)o[0] : -1,
                travel = s.Driver.TravelMax(kv.Value),
            }),
            adv = x.Advanced.Select(e => new
            {
                kind = HEName.Raw(e.Kind), keys = e.Keys.Select(k => k.Id), mode = e.Mode,
                codes = e.Codes, timeMs = e.TimeMs, masks = e.Masks, tail = e.Tail,
            }),
        };
    }

    public void Shutdown(Action done)
    {
        if (closing) return;
        // Set before queuing, so repeated calls return early and queued edits are skipped.
        closing = true;
        Job(() =>
        {
            try { session?.Close(); } catch { }
            ReleaseDevice();
            // CompleteAdding runs on the UI thread after close and release. It ends the worker's
            // loop.
            UiSafe.Post(ui, () => { jobs.CompleteAdding(); done?.Invoke(); });
        });
    }

}
