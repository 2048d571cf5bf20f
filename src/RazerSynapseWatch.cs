namespace DeviceBattery;

/// <summary>Watches the Synapse / Chroma SDK processes and whether the SDK endpoint is listening.  Polling runs while the watch is touched and stops by itself once it has been idle for <see cref="IdleStopMs"/>.</summary>
sealed class RazerSynapseWatch(Func<RazerSynapseWatch.Snap> probe)
{
    public readonly record struct Snap(bool Listening, string Procs);

    /// <summary>Names in <see cref="Names"/> that belong to the desktop application (as opposed to a service).</summary>
    public static readonly string[] AppNames = ["RazerAppEngine", "Razer Synapse 3", "Razer Synapse"];

    /// <summary>All Synapse / Chroma process names that are watched.</summary>
    public static readonly string[] Names = [.. AppNames,
        "Razer Synapse Service", "Razer Synapse Service Process",
        "RzSDKServer",
        "RzSDKService",
        "RzChromaStreamServer",
        "RzChromaSDKService",
    ];

    /// <summary>
    /// Filters to watched names, drops case-insensitive duplicates and sorts, so the same set of
    /// processes always gives the same string and Snap equality ignores listing order, e.g.
    /// ["RzSDKServer","explorer","rzsdkserver"] gives "RzSDKServer".
    /// </summary>
    public static string Join(IEnumerable<string> procs) =>
        string.Join("|", procs.Where(p => Names.Contains(p, StringComparer.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(p => p, StringComparer.OrdinalIgnoreCase));

    public int PollMs = 1000, IdleStopMs = 10000;

    public int Generation { get; private set; }
    /// <summary>Latest observed state.</summary>
    public Snap Last { get; private set; }
    public bool SdkListening => Last.Listening;
    public bool AppAppeared { get; private set; }
    public Action<string>? Log;

    readonly object gate = new();
    System.Threading.Timer? timer;
    long lastTouch;
    bool inited;

    /// <summary>Arms polling; it ends itself after <see cref="IdleStopMs"/> without a touch, and the next touch re-arms it.</summary>
    public void Touch()
    {
        lock (gate)
        {
            lastTouch = Environment.TickCount64;
            // Already polling: only the idle deadline moves.
            if (timer is not null) return;
            // Runs synchronously first so a fresh baseline exists before the first timer tick.
            Tick();
            // Exceptions are swallowed here because this runs on a pool thread.
            timer = new System.Threading.Timer(_ => { try { Tick(); } catch { } }, null, PollMs, PollMs);
        }
    }

    public bool Tick()
    {
        // Null Procs, as in a default Snap, counts as no app running.
        bool App(string p) => (p ?? "").Split('|').Any(n => AppNames.Contains(n, StringComparer.OrdinalIgnoreCase));
        lock (gate)
        {
            // Idle too long: stop polling; the next Touch starts over from a fresh baseline.
            if (timer is not null && Environment.TickCount64 - lastTouch > IdleStopMs)
            {
                timer.Dispose();
                timer = null;
                inited = false;
                return false;
            }
            Snap c;
            // A failing probe skips this tick and keeps the previous state.
            try { c = probe(); } catch { return false; }
            if (inited && c == Last) return false;
            var wasInited = inited;
            var old = Last;
            Last = c;
            inited = true;
            // The first observation after (re)arming only records the baseline, so Generation does
            // not move and no change is logged.
            if (!wasInited) return false;
            AppAppeared = !App(old.Procs) && App(c.Procs);
            Generation++;
            // The handler runs while gate is held.
            try { Log?.Invoke($"Synapse / Chroma 变化:SDK 端口 {(old.Listening ? "在听" : "没听")}→{(c.Listening ? "在听" : "没听")},进程 [{old.Procs}]→[{c.Procs}]"); } catch { }
            return true;
        }
    }
}
