using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceBattery;

/// <summary>
/// Zone overlays referencing a shows library entry inside a shared file. A shows effect is named
/// "灯光秀:&lt;name&gt;" (or "音乐灯光秀:&lt;name&gt;" for music), so an overlay needs no new field: the
/// string resolves wherever the library entry lives.
///
/// Embed() puts the referenced entries under a "shows" member of the file, written by ShowCodec.
/// Install() is the other half: import each embedded show into the local library, remap the overlays'
/// effect strings to the names that actually landed, and note every reference that resolves nowhere.
///
/// Pure data-in/data-out: the caller owns files, the library and the dialogs.</summary>
internal static class ZoneShows
{
    public const string Prefix = "灯光秀:", MPrefix = "音乐灯光秀:";

    /// <summary>The registry key / overlay effect string a library entry answers to.</summary>
    public static string FxName(string name, bool music) => (music ? MPrefix : Prefix) + name;

    /// <summary>A "shows" effect string -> (name, music), or null for every other effect.</summary>
    public static (string Name, bool Music)? Ref(string? effect)
    {
        if (effect is null) return null;
        // An effect that is only the prefix, with no name after it, is not a shows reference and
        // yields null.
        if (effect.StartsWith(MPrefix) && effect.Length > MPrefix.Length) return (effect[MPrefix.Length..], true);
        if (effect.StartsWith(Prefix) && effect.Length > Prefix.Length) return (effect[Prefix.Length..], false);
        return null;
    }

    /// <summary>The registry key one clock on one named row gets -- built from the definition's name
    /// and the zone index.</summary>
    public static string ClockKey(string defName, int zone) => "cfx:" + defName + "#" + zone;

    /// <summary>Point every zone using <paramref name="oldFx"/> at <paramref name="newFx"/>. Returns how
    /// many zones changed.</summary>
    public static int Rename(IEnumerable<CustomDef> defs, string oldFx, string newFx)
    {
        var n = 0;
        foreach (var d in defs)
            foreach (var z in d.Zones)
                if (z.Effect == oldFx) { z.Effect = newFx; n++; }
        return n;
    }

    /// <summary>The library entries an export of these definitions would carry with it (one per effect
    /// string) -- exactly what Embed() would write.</summary>
    public static List<ShowDef> Used(IEnumerable<CustomDef> defs, Func<string, bool, ShowDef?> lookup)
    {
        var List = new List<ShowDef>();
        var got = new HashSet<string>();
        foreach (var d in defs)
            foreach (var z in d.Zones)
            {
                // Dedupes by effect string, so a plain and a music show with one name are both
                // carried. A reference the lookup cannot resolve is still marked seen and is not
                // asked again.
                if (Ref(z.Effect) is not (var name, var music) || !got.Add(z.Effect)) continue;
                // Cloned, so the caller can encode or edit the list without touching library
                // entries.
                if (lookup(name, music) is { } sh) List.Add(sh.Clone());
            }
        return List;
    }

    /// <summary>Return the file's bytes with the library entries its overlays reference folded in as a
    /// "shows" member (or the bytes unchanged when there is nothing to carry or the file is not a JSON
    /// object). <paramref name="lookup"/> answers "what does library entry (name, music) hold right
    /// now" -- null for a reference that does not resolve, which is then skipped.</summary>
    public static byte[] Embed(byte[] file, IEnumerable<CustomDef> defs, Func<string, bool, ShowDef?> lookup)
    {
        var List = Used(defs, lookup);
        // With nothing to carry, the very same array comes back, neither parsed nor re-serialized.
        if (List.Count == 0) return file;
        // Non-ASCII names are written unescaped.
        var Root = JsonNode.Parse(file) as JsonObject;
        if (Root is null) return file;
        // Replaces any "shows" member the file already had.
        Root["shows"] = JsonNode.Parse(ShowCodec.Encode(List));
        return System.Text.Encoding.UTF8.GetBytes(Root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
    }

    /// <summary>An entry's content with its name and builtin flag cleared, for comparing bodies.</summary>
    private static string Body(ShowDef d) { var c = d.Clone(); c.Name = ""; c.Builtin = false; return ShowCore.ToJson(new[] { c }); }

    /// <summary>Fold an opened file's embedded library into the local one and remap its overlays onto the
    /// landed names.
    ///
    /// Each embedded entry that some zone references is matched against the local library by body,
    /// preferring a local entry of the same name; a match maps the reference onto that entry. The rest
    /// go to <paramref name="install"/> in one call, which returns the (name, music) each one landed on.
    /// A shows reference that is neither remapped nor present locally appends one line to
    /// <paramref name="notes"/>. Returns how many entries were handed to the installer.</summary>
    public static int Install(byte[] file, IList<CustomDef> defs, IEnumerable<ShowDef> local,
        Func<List<ShowDef>, List<(string Name, bool Music)>> install, List<string> notes)
    {
        var Got = new List<ShowDef>();
        try { if (JsonNode.Parse(file) is JsonObject r && r["shows"] is JsonObject s) Got = ShowCodec.Decode(s.ToJsonString()).Item1; }      // malformed -> nothing embedded
        catch { }
        var List = local.ToList();

        // effect -> the landed effect string
        var Re = new Dictionary<string, string>();
        var Todo = new List<ShowDef>();
        foreach (var g in Got)
        {
            var Fx = FxName(g.Name, g.Music);
            // Each effect string is decided once: the first embedded entry for it wins. Entries no
            // zone points at are neither matched nor installed.
            if (Re.ContainsKey(Fx) || Todo.Any(t => FxName(t.Name, t.Music) == Fx) || !defs.Any(c => c.Zones.Any(z => z.Effect == Fx))) continue;
            var B = Body(g);
            // Same name and body is tried first, so an identical local copy keeps its name.
            // Otherwise any local entry of the same kind with an equal body takes the reference,
            // under whatever name it has.
            var Exact = List.FirstOrDefault(x => x.Music == g.Music && x.Name == g.Name && Body(x) == B)
                ?? List.FirstOrDefault(x => x.Music == g.Music && Body(x) == B);
            if (Exact is not null) Re[Fx] = FxName(Exact.Name, Exact.Music); else Todo.Add(g);
        }
        if (Todo.Count > 0)
        {
            var Token = install(Todo);
            for (var i = 0; i < Todo.Count && i < Token.Count; i++)
            {
                var g = Todo[i];
                Re[FxName(g.Name, g.Music)] = FxName(Token[i].Name, Token[i].Music);
            }
        }

        // One lookup per zone, so a landed name that is itself a key in Re is not remapped a
        // second time.
        foreach (var d in defs)
            foreach (var z in d.Zones)
            {
                // List is the local library from before installing. A reference absent from both
                // Re and List notes one line per zone, so repeated references to one missing show
                // repeat the line.
                if (Ref(z.Effect) is not (var name, var music)) continue;
                if (Re.TryGetValue(z.Effect, out var Fx)) z.Effect = Fx;
                else if (!List.Any(x => x.Music == music && x.Name == name))    // already resolved locally -> nothing to note
                    notes.Add($"「{d.Name}」：没有{(music ? "音乐灯光秀" : "灯光秀")}「{name}」，这一块显示底色（编辑器里写「缺少」）");
            }
        // Counts entries handed to the installer, not how many it reported back.
        return Todo.Count;
    }
}
