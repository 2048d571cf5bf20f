// Stand-in (stubs/core): the community window and the community server it talks to are not in the
// first commit. Only the members the rest of the program calls are here: the entry gate, which fails
// closed because no server answers, and the local record of items imported from the community
// (kind, name, id, author, description) kept in Settings so renames and removals follow them.
using System.Text.Json;

namespace DeviceBattery;

internal static class CommunityForm
{
    public sealed record Import(string Kind, string Name, string? Id, string Author, string Description);

    const string Key = "community.imports";
    static readonly object lk = new();

    /// <summary>The community entry: remote config allows it and the server said "open" (no server here: closed).</summary>
    public static bool FeatureOn => CommunityGateCore.Visible(false, RemoteConfig.Community, serverMode ?? "closed");
    static string? serverMode;

    /// <summary>Re-reads the server state when due; with no community server the state stays unknown.</summary>
    public static void GateRefresh(bool force) { if (!RemoteConfig.Community) serverMode = null; }

    static List<Import> Load()
    {
        try { return JsonSerializer.Deserialize<List<Import>>(Settings.String(Key) ?? "[]") ?? []; }
        catch { return []; }
    }
    static void Save(List<Import> l) => Settings.Set(Key, JsonSerializer.Serialize(l));

    /// <summary>Where an effect of this name was imported from; null for the user's own effects.</summary>
    public static Import? ImportSource(string name) { lock (lk) return Load().FirstOrDefault(i => i.Name == name); }
    public static string ImportAuthor(Import src) => src.Author;
    public static string ImportDescription(Import src) => src.Description;

    /// <summary>Fills in missing author / description from the server: no server here, nothing to fill.</summary>
    public static void BackfillImports() { }

    public static void RenameImport(string kind, string oldName, string newName, string? id = null)
    {
        lock (lk)
        {
            var l = Load();
            int i = l.FindIndex(x => x.Kind == kind && x.Name == oldName && (id == null || x.Id == null || x.Id == id));
            if (i < 0 || oldName == newName) return;
            l[i] = l[i] with { Name = newName };
            Save(l);
        }
    }

    public static void RemoveImport(string kind, string name, string? id = null)
    {
        lock (lk)
        {
            var l = Load();
            if (l.RemoveAll(x => x.Kind == kind && x.Name == name && (id == null || x.Id == null || x.Id == id)) > 0) Save(l);
        }
    }
}
