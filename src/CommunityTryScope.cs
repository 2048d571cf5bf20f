using System.Text.Json.Nodes;

namespace DeviceBattery;

/// <summary>社区效果包的依赖与演出:构造时校验 agentEffects 并编译 shows,With 期间作为当前作用域。</summary>
sealed class CommunityTryScope
{
    /// <summary>
    /// The scope is per thread. With restores the previous scope even when body throws, so scopes
    /// nest.
    /// </summary>
    [ThreadStatic] internal static CommunityTryScope? Current;

    internal T With<T>(Func<T> body)
    {
        var prev = Current;
        Current = this;
        try { return body(); }
        finally { Current = prev; }
    }

    internal readonly Dictionary<string, AgentFxStore.Entry> Agents = new(StringComparer.OrdinalIgnoreCase);
    internal readonly Dictionary<string, Func<double, double, KeySlot[], Transform, string, byte[]>> Shows = new();

    /// <summary>
    /// agentEffects are gathered at any depth except inside another agentEffects. A non-GUID id, an
    /// invalid effect, or any entry once 64 are held, even a repeated id, throws and rejects the
    /// whole pack. Ids differing only in case overwrite each other.
    /// </summary>
    internal CommunityTryScope(JsonObject root)
    {
        void Collect(JsonNode? n)
        {
            if (n is JsonObject o)
            {
                if (o["agentEffects"] is JsonObject deps)
                    foreach (var (id, fx) in deps)
                    {
                        if (!Guid.TryParse(id, out _) || Agents.Count >= 64)
                            throw new FormatException("Invalid dependencies");
                        var v = AgentFxStore.Validate(fx.ToJsonString());
                        if (!v.Ok)
                            throw new FormatException("Invalid dependency");
                        Agents["Agent:" + id] = new AgentFxStore.Entry(id, v.Fx);
                    }
                foreach (var (key, child) in o)
                    if (key != "agentEffects") Collect(child);
            }
            else if (n is JsonArray a)
            {
                foreach (var child in a) Collect(child);
            }
        }

        Collect(root);
        // Shows are built after every dependency is collected, with this scope as Current. A show
        // whose name repeats replaces the earlier one.
        With(() =>
        {
            if (root["shows"] is JsonObject s && s["shows"] is JsonArray list)
                foreach (var node in list)
                {
                    var d = ShowCore.Parse(node);
                    if (d != null)
                        Shows[ShowStore.FxName(d)] = ShowStore.MakeDraw(ShowCodec.Playable(d.Clone(), e => ShowStore.Known(e, d.Music)).Item1);
                }
            return true;
        });
    }
}
