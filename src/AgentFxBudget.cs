using System.Diagnostics;

namespace DeviceBattery;

/// <summary>
/// Caches each effect's last output and drops it to 15 fps once its renders run slow.
/// </summary>
internal static class AgentFxBudget
{
    private sealed class State
    {
        internal double Last = double.NegativeInfinity;
        internal double Interval;
        internal int Over;
        internal FxRuntime.Output Output;
    }

    private static readonly object Sync = new object();
    private static readonly Dictionary<string, State> States = new Dictionary<string, State>();

    internal static FxRuntime.Output Render(System.Text.Json.Nodes.JsonObject fx, FxRuntime.Layout layout, double now, System.Text.Json.Nodes.JsonObject inputs, System.Text.Json.Nodes.JsonObject opts)
    {
        // The key includes the thread, effect name, ledDy and every key's code and position, so
        // each layout keeps its own throttle.
        string key = (Thread.CurrentThread.Name ?? "main") + "|" + FxRuntime.S(fx["meta"], "name", "") + "|led:" + FxRuntime.N(opts, "ledDy", 0) + "|" + string.Join(",", layout.Keys.Select(k => $"{k.Code}:{k.X}:{k.Y}"));
        double stopwatch = Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

        State state;
        lock (Sync)
        {
            if (!States.TryGetValue(key, out state))
            {
                state = new State();
                States[key] = state;
            }
        }

        // Last starts at negative infinity and Interval at 0, so every call renders until the
        // effect is throttled.
        if (stopwatch - state.Last < state.Interval && state.Output != null)
        {
            return state.Output;
        }

        FxRuntime.Output output = FxRuntime.RenderDevice(fx, layout, now, inputs, opts);
        double elapsed = (Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency) - stopwatch;
        state.Last = stopwatch;
        state.Output = output;
        // The budget is 1/250 s, i.e. 4 ms. Over rises on slow frames and falls on fast ones.
        // Reaching exactly 3 sets a 1/15 s interval (about 67 ms) and raises the notice.
        if (elapsed > (1.0 / 250.0))
        {
            if (++state.Over == 3)
            {
                state.Interval = 1.0 / 15.0;
                AgentScripts.OnNotice?.Invoke("灯效已自动降帧");
            }
        }
        else
        {
            // The count never drops below zero.
            state.Over = Math.Max(0, state.Over - 1);
        }

        return output;
    }
}
