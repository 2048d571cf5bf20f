using Jint;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DeviceBattery;

internal sealed class AgentScriptCore : IDisposable
{
    private readonly Engine engine;
    private readonly Jint.Native.JsValue runner;
    private readonly Jint.Constraints.OperationDeadlineConstraint deadline = new();
    private double setupRemaining = .2;
    /// <summary>
    /// Warms Jint once per process with a fixed script on an 18×6 grid of 108 keys. Any failure is
    /// ignored.
    /// </summary>
    static AgentScriptCore()
    {
        string? debugBootstrap = Environment.GetEnvironmentVariable("PELDERA_FX_BOOTSTRAP");
        using var stream = typeof(AgentScriptCore).Assembly.GetManifestResourceStream("fx.script-sandbox.js");
        string? bootstrap = stream is not null ? new StreamReader(stream).ReadToEnd() : debugBootstrap is not null ? File.ReadAllText(debugBootstrap) : null;
        if (bootstrap is not null) try
        {
            using var warm = new Engine();
            var warmRunner = warm.Evaluate(bootstrap.Replace("__PELDERA_SOURCE__", JsonSerializer.Serialize("function render(c,o){for(var i=0;i<c.keys.length;i++)o.set(i,.1,.2,.3);}"))); var warmInvoke = warm.Invoke(warmRunner);
            string warmTopology = JsonSerializer.Serialize(new { t = 0, keys = Enumerable.Range(0, 108).Select(i => new { x = i % 18, y = i / 18, name = "K", w = 1, h = 1 }) });
            for (int i = 0; i < 8; i++) warm.Invoke(warmInvoke, warmTopology, false);
        }
        catch { }
    }
    internal bool Failed { get; private set; }
    internal int Category { get; private set; }
    internal AgentScriptCore(string code, string bootstrap)
    {
        long setupStarted = 0;
        Options? options = null;
        engine = new Engine(o => { options = o; o.Interop.Enabled = false; o.Interop.AllowGetType = false; o.Interop.AllowSystemReflection = false;
            o.TimeoutInterval(TimeSpan.FromSeconds(3)).MaxStatements(2000000).LimitMemory(32L << 20).LimitRecursion(64).Constraint(deadline); });
        try
        {
            var stream = engine.Evaluate(bootstrap.Replace("__PELDERA_SOURCE__", JsonSerializer.Serialize(code))); options?.DisableStringCompilation();
            setupStarted = Stopwatch.GetTimestamp(); deadline.Begin(TimeSpan.FromMilliseconds(200));
            runner = engine.Invoke(stream);
        }
        catch (TimeoutException) { Failed = true; Category = 3; }
        catch (Jint.Runtime.StatementsCountOverflowException) { Failed = true; Category = 3; }
        catch { Failed = true; Category = 4; }
        finally { deadline.End(); }
        // Setup time left over for the first Run(setup: true): 0.2 s minus what the runner setup
        // took, e.g. 0.15 s spent leaves 0.05 s. If setup threw before its timestamp was taken,
        // this is 0.
        setupRemaining = setupStarted == 0 ? 0 : Math.Max(0, .2 - Stopwatch.GetElapsedTime(setupStarted).TotalSeconds);
    }
    /// <summary>
    /// True only when the runner returns "[]".
    /// </summary>
    internal bool Prepare(string input)
    { if (Failed) return false; try { deadline.Begin(TimeSpan.FromSeconds(1)); var v = engine.Invoke(runner, input, 2); return v.IsString() && v.AsString() == "[]"; } catch (Jint.Runtime.MemoryLimitExceededException) { Category = 3; Failed = true; return false; } catch { return false; } finally { deadline.End(); } }
    internal byte[]? Run(string input, bool setup = false, double budget = .004)
    {
        if (Failed) return null;
        Category = 0;
        double allowed = setup ? setupRemaining : budget;
        if (allowed <= 0) { Failed = true; Category = 3; return null; }
        try
        {
            // Floor of 0.1 ms so the deadline is never zero.
            deadline.Begin(TimeSpan.FromSeconds(Math.Max(.0001, allowed)));
            long started = Stopwatch.GetTimestamp(); var value = engine.Invoke(runner, input, setup);
            // A call that finishes past its allowance still counts as a timeout, even if the
            // deadline did not throw.
            if (Stopwatch.GetElapsedTime(started).TotalSeconds > allowed) { Category = 3; return null; }
            if (!value.IsString()) { Category = 1; return null; }
            string text = value.AsString(); if (text.Length > 262_144) { Category = 1; return null; }
            using var document = JsonDocument.Parse(text);
            // An object result carries the script's own error category. A missing or non-integer
            // "error" throws and is reported as 1.
            if (document.RootElement.ValueKind == JsonValueKind.Object) { Category = document.RootElement.GetProperty("error").GetInt32(); return null; }
            if (document.RootElement.ValueKind != JsonValueKind.Array || document.RootElement.GetArrayLength() > 65536) { Category = 1; return null; }
            // GetByte throws on values outside 0–255 or non-integers, which is reported as bad
            // output (1).
            return document.RootElement.EnumerateArray().Select(x => x.GetByte()).ToArray();
        }
        catch (TimeoutException) { Category = 3; return null; }
        catch (Jint.Runtime.StatementsCountOverflowException) { Category = 3; return null; }
        catch (Jint.Runtime.MemoryLimitExceededException) { Category = 3; Failed = true; return null; }
        catch { Category = 1; return null; }
        finally { deadline.End(); }
    }
    public void Dispose() => engine.Dispose();
}
