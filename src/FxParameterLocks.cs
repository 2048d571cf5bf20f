using System;

namespace DeviceBattery;

// Per-parameter page locks. Replaces the old whole-page lights.fxUnified toggle:
// each wireless-tab param is locked independently, so a page can pin bright on while
// playback follows device bright and other device settings. Migrated once from the
// legacy whole-page flag so existing users see no behavior change.
// Pure over injected store accessors — no DeviceSettings/probe dependency.
internal sealed class FxParameterLocks
{
    /// <summary>
    /// Migrate seeds only the names listed here, and only until its two done-flags are set.
    /// </summary>
    internal static readonly string[] Parameters = { "bright", "speed", "sat", "other" };

    private readonly Func<string, bool> hasKey;
    private readonly Func<string, bool, bool> readFlag;
    private readonly Action<string, bool> writeFlag;
    private readonly object gate = new();

    public FxParameterLocks(Func<string, bool> has, Func<string, bool, bool> read, Action<string, bool> write)
    {
        hasKey = has;
        readFlag = read;
        writeFlag = write;
    }

    // One-time: seed fxLock.* from the old whole-page lights.fxUnified, so a user who
    // had that page locked keeps every locked param on after upgrade. Idempotent
    // (migration flag); never runs again once fxLocksMigrated is set.
    private void Migrate()
    {
        // Only absent keys are written, so a per-param lock the user already set survives the
        // seeding.
        if (!readFlag("lights.fxLocksMigrated", false))
        {
            bool was = readFlag("lights.fxUnified", false);
            foreach (string p in Parameters)
                if (!hasKey("lights.fxLock." + p)) writeFlag("lights.fxLock." + p, was);
            writeFlag("lights.fxLocksMigrated", true);
        }
        // Must run after the first stage: it copies each zone-less lock into the "keys" zone, the
        // default zone of Locked and Set.
        if (!readFlag("lights.fxLockZonesMigrated", false))
        {
            foreach (string p in Parameters)
                if (!hasKey("lights.fxLock.keys." + p)) writeFlag("lights.fxLock.keys." + p, readFlag("lights.fxLock." + p, false));
            writeFlag("lights.fxLockZonesMigrated", true);
        }
    }

    /// <summary>
    /// Migrate runs under the gate before every read or write, so two threads cannot both see a
    /// flag unset and seed twice. Zones other than "keys" are never seeded and read false until
    /// Set.
    /// </summary>
    internal bool Locked(string p, string zone = "keys") { lock (gate) { Migrate(); return readFlag("lights.fxLock." + zone + "." + p, false); } }

    internal void Set(string p, bool on, string zone = "keys") { lock (gate) { Migrate(); writeFlag("lights.fxLock." + zone + "." + p, on); } }
}
