using System.Diagnostics;
using System.IO;

namespace DeviceBattery;

/// <summary>
/// One Agent FX script, run by an AgentScriptCore in a worker process (this program started with
/// --agent-fx-worker), so a script that hangs or runs away costs only its worker, which is killed.
/// The two sides talk over the worker's stdin and stdout; this side mirrors the core's Failed and Category.
/// A spare worker is started ahead (Prewarm) so a new script does not wait for a process to start.
/// </summary>
internal sealed class AgentScriptProcess : IDisposable
{
    const byte OpInit = 1, OpPrepare = 2, OpRun = 3;
    static readonly object Sync = new();
    static Process? spare;
    static double touched;
    /// <summary>While it answers true, the spare worker is kept however long no script has run.</summary>
    internal static Func<bool>? KeepOne;
    static readonly System.Threading.Timer Trimmer = new(_ => Trim(), null, 5000, 5000);

    Process? proc;
    BinaryWriter? send;
    BinaryReader? take;
    volatile bool bitten;
    internal bool Failed { get; private set; }
    internal int Category { get; private set; }

    static double Clock => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;

    internal AgentScriptProcess(string code, string bootstrap)
    {
        try
        {
            proc = Take() ?? Start();
            send = new BinaryWriter(proc.StandardInput.BaseStream);
            take = new BinaryReader(proc.StandardOutput.BaseStream);
            // Starting the worker and warming its interpreter are inside this first call's time.
            Call(w => { w.Write(OpInit); w.Write(code); w.Write(bootstrap); }, r => 0, 10);
        }
        catch { Lost(); }
    }

    internal bool Prepare(string input) => !Failed && Call(w => { w.Write(OpPrepare); w.Write(input); }, r => r.ReadBoolean(), 3);

    internal byte[]? Run(string input, bool setup = false, double budget = .004)
    {
        if (Failed) return null;
        return Call(w => { w.Write(OpRun); w.Write(input); w.Write(setup); w.Write(budget); }, r =>
        {
            int n = r.ReadInt32();
            return n < 0 ? null : r.ReadBytes(n);
        }, (setup ? .2 : budget) + 2);
    }

    /// <summary>
    /// Sends one request and reads its answer and the core's state. A worker that has not answered
    /// within the given seconds is killed: the script counts as too slow (3), and this object as failed.
    /// </summary>
    T? Call<T>(Action<BinaryWriter> request, Func<BinaryReader, T> answer, double seconds)
    {
        if (proc == null || send == null || take == null) { Lost(); return default; }
        var p = proc;
        using var dog = new System.Threading.Timer(_ => { bitten = true; try { p.Kill(); } catch { } }, null, (int)(seconds * 1000), Timeout.Infinite);
        try
        {
            request(send); send.Flush();
            var v = answer(take);
            Failed = take.ReadBoolean(); Category = take.ReadInt32();
            return v;
        }
        catch { Lost(); return default; }
    }

    void Lost() { Failed = true; Category = bitten ? 3 : 4; Kill(proc); proc = null; }

    public void Dispose() { Kill(proc); proc = null; }

    static void Kill(Process? p)
    {
        if (p == null) return;
        try { if (!p.HasExited) p.Kill(); } catch { }
        try { p.Dispose(); } catch { }
    }

    static Process Start()
    {
        var exe = typeof(AgentScriptProcess).Assembly.Location;
        return Process.Start(new ProcessStartInfo(exe, "--agent-fx-worker")
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
        })!;
    }

    /// <summary>The spare worker if it still runs; another spare is started behind it.</summary>
    static Process? Take()
    {
        Process? p;
        lock (Sync) { p = spare; spare = null; }
        Prewarm();
        if (p is { HasExited: false }) return p;
        Kill(p);
        return null;
    }

    /// <summary>Makes sure a spare worker is starting or running; never waits for it.</summary>
    internal static void Prewarm()
    {
        Touch();
        Task.Run(() =>
        {
            lock (Sync)
            {
                if (spare is { HasExited: false }) return;
                Kill(spare); spare = null;
                try { spare = Start(); } catch { }
            }
        });
    }

    /// <summary>A script frame was asked for: the spare stays.</summary>
    internal static void Touch() { lock (Sync) touched = Clock; }

    /// <summary>A spare that no script has needed for 30 s is let go, unless KeepOne wants it kept.</summary>
    static void Trim()
    {
        Process? idle = null;
        lock (Sync)
            if (spare != null && Clock - touched > 30 && KeepOne?.Invoke() != true) { idle = spare; spare = null; }
        Kill(idle);
    }

    /// <summary>
    /// The worker's side: one AgentScriptCore, fed requests from stdin until the parent closes it.
    /// Nothing else may write to stdout, so Console output is dropped.
    /// </summary>
    internal static void Worker()
    {
        var output = new BinaryWriter(Console.OpenStandardOutput());
        var input = new BinaryReader(Console.OpenStandardInput());
        Console.SetOut(TextWriter.Null);
        AgentScriptCore? core = null;
        try
        {
            while (true)
            {
                switch (input.ReadByte())
                {
                    case OpInit:
                        core?.Dispose();
                        core = new AgentScriptCore(input.ReadString(), input.ReadString());
                        break;
                    case OpPrepare:
                        output.Write(core!.Prepare(input.ReadString()));
                        break;
                    case OpRun:
                        var bytes = core!.Run(input.ReadString(), input.ReadBoolean(), input.ReadDouble());
                        output.Write(bytes?.Length ?? -1);
                        if (bytes != null) output.Write(bytes);
                        break;
                    default:
                        return;
                }
                output.Write(core!.Failed); output.Write(core.Category); output.Flush();
            }
        }
        catch (EndOfStreamException) { }
        finally { core?.Dispose(); }
    }
}
