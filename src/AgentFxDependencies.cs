using System.Text;
using System.Text.Json.Nodes;

namespace DeviceBattery;

/// <summary>
/// Embeds the custom effects a shared file refers to, and installs them on import.
/// </summary>
internal static class AgentFxDependencies
{
    const string IdPrefix = "Agent:";
    const string FieldName = "agentEffects";
    const int MaxDependencies = 64;

    /// <summary>
    /// A reference is a whole string of "Agent:" plus a parseable GUID, matched without regard to
    /// case. Existing agentEffects bags are skipped, so embedded copies don't count as references.
    /// </summary>
    static HashSet<string> References(JsonNode value)
    {
        HashSet<string> refs = new(StringComparer.OrdinalIgnoreCase);
        Walk(value);
        return refs;
        void Walk(JsonNode n)
        {
            if (n is JsonValue text && text.TryGetValue<string>(out string s) && s.StartsWith(IdPrefix, StringComparison.Ordinal) && Guid.TryParse(s[IdPrefix.Length..], out _)) refs.Add(s);
            else if (n is JsonObject o) foreach ((string key, JsonNode child) in o) { if (key != "agentEffects") Walk(child!); }
            else if (n is JsonArray a) foreach (JsonNode? child in a) Walk(child!);
        }
    }

    internal static byte[] Embed(byte[] file)
    {
        if (JsonNode.Parse(file) is not JsonObject root) return file;
        JsonObject deps = new();
        // Sorted ids keep the output deterministic. Ids with no stored entry are dropped.
        foreach (string id in References(root).Order())
        {
            AgentFxStore.Entry? entry = AgentFxStore.Get(id);
            if (entry != null) deps[entry.Id] = entry.Fx.DeepClone();
        }
        // With nothing to embed, the input bytes come back untouched.
        if (deps.Count == 0) return file;
        root[FieldName] = deps;
        return Encoding.UTF8.GetBytes(root.ToJsonString());
    }

    internal static byte[] Install(byte[] file)
    {
        // Files over 2,000,000 bytes are rejected before parsing.
        if (file.Length > 2000000) throw new FormatException("Invalid FX dependencies");
        if (JsonNode.Parse(file) is not JsonObject root) return file;
        bool preset = FxRuntime.S(root, "format", "") == "peldera-preset" && root["presets"] is JsonArray;
        bool show = FxRuntime.S(root, "peldera", "") == "lightshow" && root["shows"] is JsonArray;
        if (!preset && !show) return file;
        HashSet<string> refs = References(root);
        Dictionary<string, JsonObject> deps = new();
        // Bags are merged from any depth. A later duplicate id replaces an earlier one, and a
        // non-object entry fails the import.
        void Collect(JsonNode node)
        {
            if (node is not JsonObject obj)
            {
                if (node is JsonArray arr) foreach (JsonNode? child in arr) Collect(child!);
                return;
            }
            if (obj[FieldName] is JsonObject bag)
                foreach ((string key, JsonNode? child) in bag)
                    deps[key] = child as JsonObject ?? throw new FormatException("Invalid FX dependency");
            foreach ((string key, JsonNode child) in obj) if (key != FieldName) Collect(child);
        }
        Collect(root);
        // The cap counts every embedded entry, including ones later dropped as unreferenced.
        if (deps.Count > MaxDependencies) throw new FormatException("Too many FX dependencies");
        Dictionary<string, JsonObject> valid = new();
        foreach (KeyValuePair<string, JsonObject> pair in deps)
        {
            string id = pair.Key;
            JsonObject fx = pair.Value;
            // Unreferenced entries are ignored without validation.
            if (!refs.Contains(IdPrefix + id)) continue;
            // A length of 36 requires the hyphenated "D" GUID form.
            if (id.Length != 36 || !Guid.TryParse(id, out _)) throw new FormatException("Invalid FX id");
            // Everything is validated before anything is saved, so one bad dependency aborts the
            // import with no effects stored.
            FxRuntime.Validation validation = AgentFxStore.Validate(ShareCore.Canonical(fx));
            if (!validation.Ok) throw new FormatException("Invalid FX dependency");
            valid[id] = validation.Fx;
        }
        Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, JsonObject> pair in valid.OrderBy(p => p.Key))
        {
            string id = pair.Key;
            JsonObject fx = pair.Value;
            string effect = IdPrefix + id;
            AgentFxStore.Entry? current = AgentFxStore.Get(effect);
            // Identical content reuses the local effect. Different content is saved under a new
            // GUID so the local one isn't overwritten. An absent effect keeps its own id.
            if (current is { } && ShareCore.Canonical(current.Fx) == ShareCore.Canonical(fx))
            {
                map[effect] = current.EffectName;
                continue;
            }
            AgentFxStore.Entry entry = AgentFxStore.Save(fx, current is null ? id : Guid.NewGuid().ToString("D"));
            map[effect] = entry.EffectName;
        }
        // Rewrites whole string values (not object keys) to installed effect names and strips
        // agentEffects bags at every level.
        JsonNode remap(JsonNode n)
        {
            if (n is JsonValue text && text.TryGetValue<string>(out string s) && map.TryGetValue(s, out string? rewritten)) return JsonValue.Create(rewritten)!;
            if (n is JsonObject o)
            {
                JsonObject clean = new();
                foreach ((string key, JsonNode child) in o) if (key != FieldName) clean[key] = remap(child!);
                return clean;
            }
            if (n is JsonArray a) return new JsonArray(a.Select(remap).ToArray());
            return n?.DeepClone()!;
        }
        return Encoding.UTF8.GetBytes(remap(root).ToJsonString());
    }
}
