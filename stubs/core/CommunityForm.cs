// Stand-in (stubs/core): the community window and the community server it talks to are not in the
// first commit. Only the members the rest of the program calls are here: the entry gate, which fails
// closed because no server answers, and the local record of items imported from the community
// (kind, name, id, author, authorPid, desc) kept in Settings so renames and removals follow them.
using System.Text.Json.Nodes;

namespace DeviceBattery;

internal static class CommunityForm
{
    const string Key = "community.imports";
    static readonly object lk = new();
    static string? serverMode;

    /// <summary>The community entry: remote config allows it and the server said "open" (no server here: closed).</summary>
    public static bool FeatureOn => CommunityGateCore.Visible(false, RemoteConfig.Community, serverMode ?? "closed");

    /// <summary>Re-reads the server state when due; with no community server the state stays unknown.</summary>
    public static void GateRefresh(bool force) { if (!RemoteConfig.Community) serverMode = null; }

    static JsonArray Load()
    {
        try { return JsonNode.Parse(Settings.String(Key) ?? "[]") as JsonArray ?? new JsonArray(); }
        catch { return new JsonArray(); }
    }

    static bool Is(JsonNode? n, string kind, string name, string? id) =>
        n?["kind"]?.GetValue<string>() == kind && n["name"]?.GetValue<string>() == name
        && (id == null || n["id"] == null || n["id"]!.GetValue<string>() == id);

    /// <summary>Where an effect of this name was imported from; null for the user's own effects.</summary>
    public static JsonObject? ImportSource(string name)
    {
        lock (lk) return Load().OfType<JsonObject>().FirstOrDefault(o => o["name"]?.GetValue<string>() == name)?.DeepClone() as JsonObject;
    }
    public static string ImportAuthor(JsonObject src) => src["author"]?.GetValue<string>() ?? "";
    public static string ImportDescription(JsonObject src) => src["desc"]?.GetValue<string>() ?? "";

    /// <summary>Fills in missing author / description from the server: no server here, nothing to fill.</summary>
    public static void BackfillImports() { }

    public static void RenameImport(string kind, string oldName, string newName, string? id = null)
    {
        if (oldName == newName) return;
        lock (lk)
        {
            var l = Load();
            if (l.FirstOrDefault(n => Is(n, kind, oldName, id)) is not JsonObject o) return;
            o["name"] = newName;
            Settings.Set(Key, l.ToJsonString());
        }
    }

    public static void RemoveImport(string kind, string name, string? id = null)
    {
        lock (lk)
        {
            var l = Load();
            var gone = l.Where(n => Is(n, kind, name, id)).ToList();
            if (gone.Count == 0) return;
            foreach (var n in gone) l.Remove(n);
            Settings.Set(Key, l.ToJsonString());
        }
    }
}
