using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeviceBattery;

/// <summary>
/// A trusted wall clock: once calibrated, server time advanced by the
/// monotonic tick count; before that, an estimate that keeps a high-water
/// mark in secure storage.
/// </summary>
static class TrustedClock
{
    private static readonly object gate = new();
    private static (double Base, double Mono)? server;
    private static (double High, double Mono, string Boot)? state;
    private static bool loaded;
    private static double savedHw;
    /// <summary>
    /// A new value per process lets ProToken tell state from this run apart from restored state.
    /// </summary>
    private static readonly string boot = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Seconds since boot, unaffected by changes to the wall clock.
    /// </summary>
    internal static double Mono => Environment.TickCount64 / 1000.0;

    private static void Load()
    {
        if (loaded) return;
        loaded = true;
        var legacy = 0.0;
        // The larger of the encrypted value and the settings copy wins. Mono -1 and an empty boot
        // mark it as coming from an earlier run.
        if (AccountSecure.Read("clock").TryGetValue("hw", out var hw) && hw.TryGetDouble(out var d)) legacy = d;
        legacy = Math.Max(legacy, Settings.Double("peldera.clock.hw", 0));
        if (double.IsFinite(legacy) && legacy > 0)
        {
            state = (legacy, -1, "");
            savedHw = legacy;
        }
    }

    public static double Now()
    {
        lock (gate)
        {
            Load();
            var rawWall = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
            var mono = Mono;
            var now = server is { } s
                ? s.Base + Math.Max(0, mono - s.Mono)
                : ProToken.TrustedNow(rawWall, mono, boot, state?.High, state?.Mono, state?.Boot, 600);
            state = (now, mono, boot);
            // Saves only after drifting 300 s from the last stored mark, which limits disk writes.
            if (Math.Abs(now - savedHw) >= 300) Persist();
            return now;
        }
    }

    /// <summary>
    /// Pins the clock to a server-supplied UTC time in seconds.
    /// </summary>
    public static void Calibrate(double seconds)
    {
        // Ignores NaN, infinity and anything before 1.6e9 seconds.
        if (!double.IsFinite(seconds) || seconds < 1.6e9) return;
        lock (gate)
        {
            Load();
            var mono = Mono;
            server = (seconds, mono);
            state = (seconds, mono, boot);
            Persist();
        }
    }

    /// <summary>
    /// Takes an observed time as the new estimate; while uncalibrated, a time
    /// not past the high-water mark is ignored.
    /// </summary>
    public static void Observe(double t)
    {
        if (!double.IsFinite(t) || t < 1.6e9) return;
        lock (gate)
        {
            Load();
            // Until calibrated, observations can only move the clock forward.
            if (server is null && t <= (state?.High ?? 0)) return;
            state = (t, Mono, boot);
            Persist();
        }
    }

    private static void Persist()
    {
        if (state is not { High: var high }) return;
        savedHw = high;
        AccountSecure.Save("clock", new { hw = high });
        try { Settings.Set("peldera.clock.hw", high); } catch { }
    }
}

static class AccountTrial
{
    private static readonly object gate = new();
    private static Dictionary<string, JsonElement> record = AccountSecure.Read("trial");

    private static string Day
    {
        get => record.TryGetValue("day", out var v) ? v.GetString() ?? "" : "";
    }

    /// <summary>
    /// Takes milliseconds; the clock works in seconds.
    /// </summary>
    public static void Calibrate(double ms) => TrustedClock.Calibrate(ms / 1000.0);

    public static string Today
    {
        get
        {
            lock (gate)
            {
                var t = DateTimeOffset.FromUnixTimeMilliseconds((long)(TrustedClock.Now() * 1000)).LocalDateTime;
                // yyyy-MM-dd strings sort by date, so the ordinal maximum is the latest day seen.
                // Setting the clock back never returns an earlier day, and empty values never win.
                var day = new[]
                {
                    t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    Day,
                    Settings.String("peldera.trial.maxDay") ?? "",
                    Settings.String("peldera.trial.day") ?? ""
                }.Max(StringComparer.Ordinal)!;
                // A new day resets usage to 0.
                if (day != Day)
                {
                    // Round-tripped through JSON so the record has the same shape as one read from
                    // disk.
                    record = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(new { day, used = 0.0 }))!;
                    AccountSecure.Save("trial", record);
                }
                if (Settings.String("peldera.trial.maxDay") != day) Settings.Set("peldera.trial.maxDay", day);
                return day;
            }
        }
    }

    public static double Used(string day)
    {
        lock (gate)
        {
            if (day != Day) return 0;
            // A missing, corrupt or negative count is treated as the full 900. Any valid count is
            // capped at 900.
            return record.TryGetValue("used", out var v) && v.TryGetDouble(out var used) && double.IsFinite(used) && used >= 0
                ? Math.Min(900, used)
                : 900;
        }
    }

    public static void Save(string day, double used)
    {
        lock (gate)
        {
            // Usage for a day never decreases. Saving 100 over a stored 300 keeps 300.
            used = Math.Max(Used(day), used);
            record = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(new { day, used }))!;
            AccountSecure.Save("trial", record);
        }
    }
}
