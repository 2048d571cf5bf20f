using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceBattery;

/// <summary>Process-wide settings store (%AppData%\Peldera\settings.json).</summary>
///
/// Writes are coalesced: mutations mark the store dirty and a 400 ms timer
/// flushes once. The file is replaced via temp+move, so a crash mid-write
/// cannot leave it torn.
internal static class Settings
{
    private static readonly string Dir =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Peldera");
    private static readonly string OldDir =
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DeviceBattery");
    private static readonly string FilePath = Path.Combine(Dir, "settings.json");
    static void Migrate()
    {
        try
        {
            var old = Path.Combine(OldDir, "settings.json");
            // Migration runs only when the new file is missing and the old one exists, so an
            // existing new file is never overwritten by legacy data.
            if (File.Exists(FilePath) || !File.Exists(old))
            {
                return;
            }
            Directory.CreateDirectory(Dir);
            // Copying to a temp name first, then moving, means FilePath never exists half-copied;
            // a partial copy would block every later migration through the check above.
            File.Copy(old, FilePath + ".tmp", overwrite: true);
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
            // The legacy folder is deleted only when the copied file parses as a JSON object;
            // otherwise it stays, so the getter can still fall back to it.
            if (JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject)
            {
                try
                {
                    Directory.Delete(OldDir, recursive: true);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }
    private static readonly object Lock = new();
    private static readonly object writeLock = new();
    private static readonly JsonSerializerOptions indented = new() { WriteIndented = true };
    private static JsonObject data;

    private static JsonObject Data
    {
        get
        {
            if (data != null)
            {
                return data;
            }

            // Data does no locking of its own; every caller below reaches it while holding Lock.
            Migrate();
            try { data = JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject; } catch { }
            if (data == null)
            {
                // Fallback to the legacy settings file if the migration did
                // not complete.
                try
                {
                    data = JsonNode.Parse(File.ReadAllText(Path.Combine(OldDir, "settings.json")))
                        as JsonObject;
                }
                catch { }
            }
            // The exit hook is installed on first load even when no file could be read, so later
            // mutations are still flushed at exit.
            HookFlush();
            if (data == null)
            {
                data = new JsonObject();
            }
            // Persist once if the key migration actually changed anything.
            var dropped = FxRename.Migrate(data);
            // Saves only when the key migration reports more than zero changes, so a plain load
            // never rewrites the file.
            if (dropped > 0) Save();
            return data;
        }
    }

    // --- coalesced, debounced persistence
    private static System.Threading.Timer saveTimer;
    private static bool dirty, exiting, hooked;
    private static long gen, written;   // writer-side exactness (max-gen dedup)

    /// <summary>Mark the store dirty and rearm the 400 ms flush timer. At exit,
    /// flush SYNCHRONOUSLY — a "change then close within 400 ms" would otherwise
    /// lose the last value. Callers hold Lock (re-entrant, so the inner
    /// Lock in Flush is fine).</summary>
    private static void Save()
    {
        dirty = true;
        if (exiting)
        {
            Flush();          // process going down: write the CURRENT state now
            return;
        }
        (saveTimer ??= new System.Threading.Timer(_ => Flush(), null,
            System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite))
            .Change(400, System.Threading.Timeout.Infinite);
    }

    /// <summary>Write if dirty. Holds Lock only to snapshot the JSON text
    /// (Data is mutated under Lock); the file write itself happens under a
    /// separate write lock.</summary>
    public static void Flush()            // public: forced at shutdown/suspend
    {
        string text;
        long mine;
        lock (Lock)
        {
            if (!dirty || data == null)
            {
                return;
            }
            dirty = false;
            text = data.ToJsonString(indented);
            // Each snapshot gets a larger number than every earlier one, so writers can tell which
            // text is newest.
            mine = ++gen;
        }
        // File write is OUTSIDE Lock
        lock (writeLock)
        {
            // Two flushes can reach here in either order; without this check an older snapshot
            // could overwrite a newer file.
            if (mine <= written)
            {
                return;                              // a newer serialization has already won the disk
            }
            try
            {
                Directory.CreateDirectory(Dir);
                string t = FilePath + ".tmp";
                File.WriteAllText(t, text);
                File.Move(t, FilePath, overwrite: true);   // MoveFileEx overwrites: replaces atomically
                written = mine;
            }
            catch
            {
                // Best-effort: re-arm so the next mutation retries.
                lock (Lock) { dirty = true; }
            }
        }
    }

    /// <summary>Remove the persisted licence/activation keys. If the removal
    /// cannot be confirmed on disk, the previous values are restored and
    /// false is returned.
    /// </summary>
    public static bool ClearLocalLicense()
    {
        string[] keys = ["peldera.license", "peldera.activation", "peldera.activation.checked"];
        Dictionary<string, JsonNode> old;
        lock (Lock)
        {
            // Deep copies are kept because the live nodes are detached by Remove; a null entry
            // records that the key was absent.
            old = keys.ToDictionary(
                k => k,
                k => Data[k] is { } n
                    ? JsonNode.Parse(n.ToJsonString())
                    : null);
            foreach (var k in keys)
            {
                Data.Remove(k);
            }

            Save();
        }

        // Flushes at once instead of waiting for the timer, so the file can be read back straight
        // after.
        Flush();
        // The persisted document must be committed before this method reports
        // success.
        try
        {
            // Success needs the file on disk to parse and to lack all three keys; a failed write
            // or an unreadable file takes the restore path.
            if (JsonNode.Parse(File.ReadAllText(FilePath)) is JsonObject persisted &&
                keys.All(k => !persisted.ContainsKey(k)))
            {
                return true;
            }
        }
        catch
        {
        }

        lock (Lock)
        {
            foreach (var pair in old)
            {
                // Keys that were absent before are removed again, so the restore does not add JSON
                // nulls.
                if (pair.Value == null)
                {
                    Data.Remove(pair.Key);
                }
                else
                {
                    Data[pair.Key] = pair.Value;
                }
            }

            Save();
        }

        Flush();
        return false;
    }

    /// <summary>Force-flush now: the process may be about to die.</summary>
    private static void ExitFlush()
    {
        lock (Lock)
        {
            exiting = true;   // later Save() calls write synchronously
        }
        Flush();
    }

    // Safety net for exits that never run FormClosed — the last unwritten
    // mutation must not be lost.
    private static void HookFlush()
    {
        if (hooked)
        {
            return;
        }
        hooked = true;
        try { AppDomain.CurrentDomain.ProcessExit += (_, _) => ExitFlush(); } catch { }
        // NOTE: deliberately no Console.CancelKeyPress hook — setting
        // e.Cancel=true would keep the process ALIVE.
    }

    // Process-wide exit flushes (application exit / session end / suspend),
    // duplicates guarded.
    private static bool appHooked;

    public static void HookAppEvents()
    {
        if (appHooked)
        {
            return;
        }
        appHooked = true;
        try { System.Windows.Forms.Application.ApplicationExit += (_, _) => Flush(); } catch { }
        // Session end uses ExitFlush so later saves also write synchronously while the session
        // shuts down.
        try { Microsoft.Win32.SystemEvents.SessionEnding += (_, _) => ExitFlush(); } catch { }
        try
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged += (_, e) =>
            {
                if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
                {
                    Flush();      // flush on suspend too
                }
            };
        }
        catch { }
    }
    public static bool HasAny
    {
        get { lock (Lock) return Data.Count > 0; }
    }

    // ---- typed accessors used across the app ----
    public static double Double(string k, double def = 0)
    {
        lock (Lock)
        {
            // A missing key, a JSON null or a value of another type all return def; the int, bool
            // and string readers behave the same way.
            return Data[k] is JsonValue v && v.TryGetValue<double>(out var x) ? x : def;
        }
    }

    public static bool Bool(string k, bool def = false)
    {
        lock (Lock)
        {
            return Data[k] is JsonValue v && v.TryGetValue<bool>(out var x) ? x : def;
        }
    }

    public static int Int(string k, int def = 0)
    {
        lock (Lock)
        {
            return Data[k] is JsonValue v && v.TryGetValue<int>(out var x) ? x : def;
        }
    }

    public static string String(string k)
    {
        lock (Lock)
        {
            return Data[k] is JsonValue v && v.TryGetValue<string>(out var x) ? x : null;
        }
    }

    // --- raw JSON access
    // Snapshot/RawText COPY the live nodes while holding the lock; Merge replaces
    // live entries while holding it and flushes.

    public static void Set(string k, double v)
    {
        lock (Lock)
        {
            Data[k] = v;
            Save();
        }
    }

    public static void Set(string k, bool v)
    {
        lock (Lock)
        {
            Data[k] = v;
            Save();
        }
    }

    public static void Set(string k, int v)
    {
        lock (Lock)
        {
            Data[k] = v;
            Save();
        }
    }

    public static void Set(string k, string v)
    {
        lock (Lock)
        {
            if (v == null)
            {
                Data.Remove(k);   // explicit absence, no empty-string residue
            }
            else
            {
                Data[k] = v;
            }

            Save();
        }
    }

    public static bool Has(string k)
    {
        lock (Lock)
        {
            return Data.ContainsKey(k);
        }
    }

    /// <summary>Remove every key matching the given predicate.
    /// Enumerate-then-remove under Lock.</summary>
    public static void RemoveWhere(System.Func<string, bool> f)
    {
        lock (Lock)
        {
            var dead = Data.Select(x => x.Key).Where(f).ToList();
            foreach (var k in dead)
            {
                Data.Remove(k);
            }

            if (dead.Count > 0)
            {
                Save();
            }
        }
    }

    /// <summary>Value-aware variant of RemoveWhere (f receives the CURRENT node).
    /// Returns the number of removed keys.</summary>
    public static int RemoveWhere(System.Func<string, System.Text.Json.Nodes.JsonNode, bool> f)
    {
        lock (Lock)
        {
            var dead = Data.Where(x => f(x.Key, x.Value)).Select(x => x.Key).ToList();
            foreach (var k in dead)
            {
                Data.Remove(k);
            }

            if (dead.Count > 0)
            {
                Save();
            }

            return dead.Count;
        }
    }

    public static JsonObject Snapshot()
    {
        lock (Lock)
        {
            // Returns a deep copy, so callers can change it without touching the store or taking
            // Lock.
            return JsonNode.Parse(Data.ToJsonString()) as JsonObject ?? new JsonObject();
        }
    }

    public static JsonNode Raw(string k)
    {
        lock (Lock)
        {
            return Data[k] is { } n ? JsonNode.Parse(n.ToJsonString()) : null;
        }
    }

    /// <summary>Raw per-key JSON text, or null if the key is absent.</summary>
    public static string RawText(string k)
    {
        lock (Lock)
        {
            return Data[k]?.ToJsonString();
        }
    }

    /// <summary>Restore/set one key from JSON text, then save. null is treated
    /// as absent; invalid JSON leaves the store unchanged.</summary>
    public static void SetRawText(string k, string json)
    {
        System.Text.Json.Nodes.JsonNode n = null;
        if (json != null)
        {
            // Invalid JSON returns before Lock is taken, so the store is left untouched and no
            // save is queued.
            try { n = JsonNode.Parse(json); } catch { return; }
        }
        lock (Lock)
        {
            // The text "null" also parses to a null node, so it removes the key as well.
            if (n == null)
            {
                Data.Remove(k);
            }
            else
            {
                Data[k] = n;
            }

            Save();
        }
    }

    public static System.Collections.Generic.List<string> KeysWhere(System.Func<string, bool> f)
    {
        lock (Lock)
        {
            return Data.Select(x => x.Key).Where(f).ToList();
        }
    }

    /// <summary>Replace the supplied top-level keys with deep copies, then persist.</summary>
    public static void Merge(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, JsonNode>> kv)
    {
        lock (Lock)
        {
            foreach (var (k, n) in kv)
            {
                // Unlike SetRawText, a null node here keeps the key with a JSON null value rather
                // than removing it.
                Data[k] = n == null ? null : JsonNode.Parse(n.ToJsonString());
            }

            Save();
        }
        // Merge writes to disk before it returns, instead of waiting for the 400 ms timer.
        Flush();
    }
}
