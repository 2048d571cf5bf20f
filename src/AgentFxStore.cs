using System.Text;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DeviceBattery;

/// <summary>应用内置 Agent 灯效。库版本进入所有灯效候选缓存，现有动态灯效调度原样翻新。</summary>
internal static class AgentFxStore
{
    internal const string Prefix = "Agent:";
    internal const string Group = "Agent 灯效";
    internal const string NewSince = "1.2.7";
    internal const bool PlaybackRequiresPro = true;
    internal const bool ScriptsEnabled = true;

    internal static readonly object Sync = new();
    private static readonly HashSet<string> Deleting = new(StringComparer.OrdinalIgnoreCase);
    private static List<Entry> entries;
    private static ReactiveEffect[] effects = [];
    private static int version;
    private static readonly Dictionary<string, (int V, Dictionary<string, ReactiveEffect> M)> Libraries = [];
    private static (int V, ReactiveEffect[] B, ReactiveEffect[] R)? mergedCache;
    internal const string PreviewId = "00000000-0000-4000-8000-00000000a9e1";
    private static Entry preview;
    private const string UnseenKey = "agentfx.unseen";
    /// <summary>库版本每次保存/删除/重载都会递增；由 Library 缓存消费。</summary>
    internal static int Version => version;

    static AgentFxStore()
    {
        AgentScripts.HasScripts = () => List.Any(e => FxRuntime.S(e.Fx, "kind", "") == "script");
        PresetCodec.ExportAgentEffects = AgentFxDependencies.Embed;
        PresetCodec.ImportAgentEffects = AgentFxDependencies.Install;
        ShowCodec.ExportAgentEffects = AgentFxDependencies.Embed;
        ShowCodec.ImportAgentEffects = AgentFxDependencies.Install;
    }

    internal static Dictionary<string, ReactiveEffect> Library(string key, Dictionary<string, ReactiveEffect> basis,
        bool? music = null)
    {
        // Clear the session while building the base map, so the recursive call uses the shared
        // cache. Session agents are laid over a copy afterwards and never enter the cache. The
        // finally block restores the session even if the build throws.
        var session = CommunityTryScope.Current;
        if (session != null)
        {
            CommunityTryScope.Current = null;
            Dictionary<string, ReactiveEffect> merged;
            try { merged = new(Library(key, basis, music)); }
            finally { CommunityTryScope.Current = session; }
            foreach (var entry in session.Agents.Values)
            {
                var r = Effect(entry);
                if (music == null || r.Music == music.Value) merged[r.Name] = r;
            }
            return merged;
        }
        lock (Sync)
        {
            if (entries == null) Reload();
            // A hit checks only the version, not basis or music. A given key must therefore always
            // come with the same basis and filter.
            if (Libraries.TryGetValue(key, out var cached) && cached.V == version) return cached.M;
            var m = new Dictionary<string, ReactiveEffect>(basis);
            // Agent effects override basis entries that have the same name.
            foreach (var r in effects) if (music == null || r.Music == music.Value) m[r.Name] = r;
            Libraries[key] = (version, m);
            return m;
        }
    }

    internal static string DirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldera", "fx");

    internal static FxRuntime.Validation Validate(string text)
    {
        // The limit counts UTF-8 bytes, not characters.
        if (Encoding.UTF8.GetByteCount(text) > 65536)
            return new(null, [new FxRuntime.Issue("", "too_big", "JSON exceeds 65536 UTF-8 bytes")], []);
        try
        {
            // If parsing fails here, the FX validator below reports the error.
            if (JsonNode.Parse(text)?["kind"]?.ToString() == "script") return AgentScriptDocument.Validate(text);
        }
        catch { }
        try
        {
            var r = FxRuntime.Validate(text);
            // x-palette is copied onto the validated document only when it is a string naming a
            // known palette id.
            if (r.Ok && JsonNode.Parse(text)?["x-palette"] is JsonValue pn && pn.TryGetValue<string>(out var pal)
                && FxRuntime.Table["palettes"].AsArray().Any(p => FxRuntime.S(p, "id", "") == pal))
                r.Fx["x-palette"] = pal;
            return r;
        }
        catch
        {
            return new(null, [new FxRuntime.Issue("", "type", "Invalid field type; expected Peldera FX v0 JSON")], []);
        }
    }

    internal static bool IsAgentDocument(string text)
    {
        // Raw JSON with peldera "fx" is checked first. Any other text is tried as a share code.
        try { if (JsonNode.Parse(text) is JsonObject o) return FxRuntime.S(o, "peldera", "") == "fx"; } catch { }
        try
        {
            return ShareCore.Find(text) != null && ShareCore.Decode(text).Kind == "fx";
        }
        catch { return false; }
    }

    internal static string Decoded(string text)
    {
        // Text that is not a share code is returned unchanged. A share code must carry kind "fx".
        if (ShareCore.Find(text) == null) return text;
        var payload = ShareCore.Decode(text);
        if (payload.Kind != "fx") throw new Exception(AgentFxText.Text("这不是 Agent 灯效分享码"));
        return ShareCore.Canonical(payload.Data);
    }

    /// <summary>
    /// Returns a copy, so callers can enumerate it without holding the lock.
    /// </summary>
    internal static Entry[] List { get { lock (Sync) { if (entries == null) Reload(); return [.. entries]; } } }

    internal static ReactiveEffect[] Effects { get { lock (Sync) { if (entries == null) Reload(); return effects; } } }

    /// <summary>内置 + Agent，结果按输入对象缓存；编辑器在它们之间切换才换列表。</summary>
    internal static ReactiveEffect[] Merged(ReactiveEffect[] baseFx)
    {
        lock (Sync)
        {
            if (entries == null) Reload();
            // Reused only for the same array reference and version.
            if (mergedCache is { } c && c.V == version && c.B == baseFx) return c.R;
            var merged = baseFx.Concat(effects).ToArray();
            mergedCache = (version, baseFx, merged);
            return merged;
        }
    }

    internal static void SetPreview(JsonObject fx)
    {
        lock (Sync) preview = fx == null ? null : new Entry(PreviewId, fx);
    }

    internal static ReactiveEffect PreviewEffect { get { lock (Sync) return preview == null ? null : Effect(preview); } }

    internal static Entry Get(string name)
    {
        var session = CommunityTryScope.Current;
        if (name != null && session != null && session.Agents.TryGetValue(name, out var transient)) return transient;
        // The preview is matched before stored entries; its EffectName is Prefix + PreviewId.
        lock (Sync) if (preview != null && string.Equals(preview.EffectName, name, StringComparison.OrdinalIgnoreCase)) return preview;
        // Entries being removed are hidden, so renders during removal take the fallback.
        lock (Sync) return List.FirstOrDefault(e =>
            !Deleting.Contains(e.Id) &&
            string.Equals(e.EffectName, name, StringComparison.OrdinalIgnoreCase));
    }

    private static void Rebuild()
    {
        // Incrementing version invalidates both the Library and Merged caches.
        effects = [.. entries.Select(Effect)];
        version++;
    }

    internal static void Reload()
    {
        lock (Sync)
        {
            entries = [];
            if (Directory.Exists(DirectoryPath)) foreach (var path in Directory.GetFiles(DirectoryPath, "*.json"))
                    try
                    {
                        // Only GUID-named files within the 65536-byte limit are read. Unreadable
                        // or invalid files are skipped silently.
                        if (!Guid.TryParse(Path.GetFileNameWithoutExtension(path), out _) ||
                            new FileInfo(path).Length > 65536L) continue;
                        FxRuntime.Validation r = Validate(File.ReadAllText(path));
                        if (r.Ok) entries.Add(new(Path.GetFileNameWithoutExtension(path), r.Fx));
                    }
                    catch { }
            Rebuild();
        }
    }

    internal static Entry Save(JsonObject fx, string id = null)
    {
        bool create = id == null;
        // Validated from canonical text. The validated document, not the caller's object, is what
        // gets written and cached.
        FxRuntime.Validation r = Validate(ShareCore.Canonical(fx));
        if (!r.Ok) throw new Exception(Errors(r));
        lock (Sync)
        {
            if (entries == null) Reload();
            id ??= Guid.NewGuid().ToString("D");
            if (!Guid.TryParse(id, out _)) throw new Exception("Invalid id");
            Directory.CreateDirectory(DirectoryPath);
            var path = Path.Combine(DirectoryPath, id + ".json");
            // Written to a temporary file and moved over the target, so the GUID-named file is
            // replaced whole or not at all.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, ShareCore.Canonical(r.Fx), new UTF8Encoding(false));
            File.Move(tmp, path, true);
            var entry = new Entry(id, r.Fx);
            var oldEntry = entries.FirstOrDefault(x => x.Id == id);
            // The import record is renamed only when an existing id is overwritten.
            if (oldEntry != null) CommunityForm.RenameImport("agentfx", oldEntry.Name, entry.Name, id);
            entries.RemoveAll(x => x.Id == id);
            entries.Add(entry);
            Rebuild();
            // Only newly created ids are marked unseen; overwrites are not.
            if (create) MarkNew(id);
            return entry;
        }
    }

    internal static void Remove(Entry e)
    {
        // Marked before teardown so Get stops returning the entry while lights and scripts are
        // reset outside the lock.
        lock (Sync) Deleting.Add(e.Id);
        try
        {
            Lights.PrepareAgentRemoval(e.EffectName);
            AgentScripts.Reset(null, e.Id);
            lock (Sync)
            {
                File.Delete(Path.Combine(DirectoryPath, e.Id + ".json"));
                entries.RemoveAll(x => x.Id == e.Id);
                Rebuild();
            }
            CommunityForm.RemoveImport("agentfx", e.Name, e.Id);
            MarkSeen(e.EffectName);
        }
        finally { lock (Sync) Deleting.Remove(e.Id); }
    }

    private static List<string> UnseenIds =>
        (Settings.String(UnseenKey) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();

    internal static bool IsUnseen(string name) =>
        name.StartsWith(Prefix, StringComparison.Ordinal) && UnseenIds.Contains(name[Prefix.Length..]);

    internal static void MarkNew(string id)
    {
        var ids = UnseenIds;
        if (ids.Contains(id)) return;
        ids.Add(id);
        // Keeps the newest 200 ids; older ones drop off.
        Settings.Set(UnseenKey, string.Join(",", ids.TakeLast(200)));
    }

    internal static bool MarkSeen(string name)
    {
        if (!name.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        var ids = UnseenIds;
        // Settings are written only when the id was actually tracked.
        if (!ids.Remove(name[Prefix.Length..])) return false;
        Settings.Set(UnseenKey, string.Join(",", ids));
        return true;
    }

    internal static bool NeedsKeys(string name)
    {
        var uses = Get(name)?.Fx["uses"] as JsonArray ?? [];
        return uses.Any(x => x!.ToString() == "keys");
    }

    internal static string Summary(JsonObject fx)
    {
        var desc = FxRuntime.S(fx?["meta"], "description", "").Trim();
        var author = FxRuntime.S(fx?["meta"], "author", "");
        return desc.Length > 0 ? desc + (author.Length > 0 ? " · " + author : "")
            : (author.Length > 0 ? author : AgentFxText.Text("作者未署名")) + " · " +
              (FxRuntime.S(fx, "kind", "") == "script" ? AgentFxText.Text("脚本") : "JSON");
    }

    internal static string Errors(FxRuntime.Validation r) => string.Join("\n", r.Errors.Select(e =>
        (e.Path.Length == 0 ? "/" : e.Path) + " [" + e.Code + "] " +
        AgentFxErrors.Detail(e.Message)));

    /// <summary>JSON 灯效无人工依赖；脚本传递已登记依赖。</summary>
    internal static string Share(Entry e)
    {
        var fx = (JsonObject)e.Fx.DeepClone();
        // Non-script documents are shared without "uses". The clone leaves the stored entry
        // unchanged.
        if (FxRuntime.S(fx, "kind", "") != "script") fx.Remove("uses");
        return ShareCore.Encode(new ShareCore.Payload { Kind = "fx", Name = e.Name, Data = fx });
    }

    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<KeySlot[], FxRuntime.Layout> Layouts = new();

    /// <summary>
    /// Cached per array instance, so changing the contents of the same array never recomputes the
    /// layout.
    /// </summary>
    internal static FxRuntime.Layout Layout(KeySlot[] keys) => Layouts.GetValue(keys, ks =>
    {
        // Scales pixel geometry to key units. pitch is the median horizontal centre distance to
        // the nearest key in the same row, meaning centres within 0.3 median heights vertically.
        // Example: median height 50 and median distance 54 give pitch 54 and gap 4, so a 50-wide
        // key becomes (50+4)/54 = 1 unit wide.
        var hMed = ks.Select(k => (double)k.Rect.Height).Order().ToArray();
        var medH = hMed.Length == 0 ? 1 : hMed[hMed.Length / 2];
        var gaps = ks.Select(a =>
        {
            var near = ks.Where(b => b.Slot != a.Slot && Math.Abs(a.Cy - b.Cy) < medH * 0.3);
            return near.Select(b => (double)Math.Abs(a.Cx - b.Cx)).Where(d => d > 0)
                .DefaultIfEmpty(double.PositiveInfinity).Min();
        }).Where(double.IsFinite).Order().ToArray();
        // A median height of 3 or less is treated as already in units (pitch 1, gap 0). With no
        // same-row neighbours the pitch falls back to height + 2. The floor of 1 keeps the
        // divisions bounded.
        double pitch = medH <= 3 ? 1 : Math.Max(1, gaps.Length == 0 ? medH + 2 : gaps[gaps.Length / 2]);
        double gap = medH <= 3 ? 0 : pitch - medH;
        var heart = KeyFit.HeartShape(ks).Item1;
        return new FxRuntime.Layout([.. ks.Select(k => new FxRuntime.Key(k.Name, k.Code,
            k.Cx / pitch, k.Cy / pitch, (k.Rect.Width + gap) / pitch, (k.Rect.Height + gap) / pitch,
            k.Rect.Height / pitch, heart.Contains(k.Slot)))], []);
    });

    internal static byte[] Frame(JsonObject fx, double now, IReadOnlyList<Press> ps, double speed, KeySlot[] keys, Transform t,
        Board device = null, KeySlot[] referenceKeys = null, double? ledDy = null,
        ISet<int> held = null, double? boot = null)
    {
        // The current regions are the default device only when no reference keys are given.
        device ??= referenceKeys == null ? AgentFxRegions.Current : null;
        var layout = AgentFxDevice.Layout(keys, device, referenceKeys);
        var uses = fx["uses"] as JsonArray ?? [];
        bool music = uses.Any(x => x!.ToString() == "music"), keyInput = uses.Any(x => x!.ToString() == "keys");
        var inputs = new JsonObject();
        if (music)
        {
            var m = MusicEase.Apply(AudioMeter.Shared.Read(now), now);
            inputs["music"] = new JsonObject
            {
                ["bands"] = new JsonArray([.. m.Bands.Select(x => (JsonNode)JsonValue.Create(x))]),
                ["level"] = m.Level,
                ["bass"] = m.Bass,
                ["treble"] = m.Treble,
                ["beatAge"] = m.BeatAge,
                ["beatHit"] = m.BeatHit
            };
        }
        if (keyInput && AgentFxPrivacy.AllowsKeys)
        {
            // Several keys sharing an input slot all map to the first such key's index.
            var bySlot = keys.Select((k, i) => (k, i)).GroupBy(x => x.k.InputSlot).ToDictionary(g => g.Key, g => g.First().i);
            // Only presses from the last 2 seconds are kept, and future-dated ones are dropped.
            // The last 32 are taken before filtering unknown slots, so fewer than 32 may remain.
            inputs["presses"] = new JsonArray([.. ps.Where(p => now - p.T >= 0 && now - p.T <= 2).TakeLast(32)
                .Where(p => bySlot.ContainsKey(p.Slot)).Select(p => (JsonNode)new JsonObject
                {
                    ["key"] = bySlot[p.Slot],
                    ["index"] = bySlot[p.Slot],
                    ["name"] = layout.Keys[bySlot[p.Slot]].Name,
                    ["x"] = layout.Keys[bySlot[p.Slot]].X,
                    ["y"] = layout.Keys[bySlot[p.Slot]].Y,
                    ["t"] = p.T,
                    ["up"] = p.Up
                })]);
            inputs["held"] = new JsonArray([.. (held ?? new HashSet<int>()).Where(bySlot.ContainsKey).Select(sl => bySlot[sl]).Distinct().Order()
                .Select(i => (JsonNode)JsonValue.Create(i))]);
        }
        AgentFxInputs.Common(uses, inputs);
        var options = new JsonObject
        {
            ["speed"] = speed,
            ["flipH"] = t.FlipH,
            ["flipV"] = t.FlipV,
            ["reverse"] = t.Reverse,
            ["palette"] = AgentFxOptions.Palette(fx)
        };
        if (ledDy is { } offset) options["ledDy"] = offset;
        if (boot is { } period) options["boot"] = period;
        var output = FxRuntime.S(fx, "kind", "") == "script"
            ? new FxRuntime.Output(AgentScripts.Frame(fx, layout, now, inputs, options), [])
            : AgentFxBudget.Render(fx, layout, now, inputs, options);
        // Each zone gets its own script frame with no presses, no ledDy and a zone descriptor. It
        // works on deep copies so the key frame's inputs stay unchanged.
        if (FxRuntime.S(fx, "kind", "") == "script") foreach (var zone in layout.Zones)
            {
                var zin = (JsonObject)inputs.DeepClone(); zin["presses"] = new JsonArray();
                var zoptions = (JsonObject)options.DeepClone(); zoptions.Remove("ledDy");
                zoptions["zone"] = new JsonObject { ["id"] = zone.Id, ["kind"] = zone.Kind };
                output.Zones[zone.Id] = AgentScripts.Frame(fx, new(zone.Points, layout.Zones), now, zin, zoptions);
            }
        if (device != null) AgentFxDevice.Store(device.P, output.Zones);
        // 384 bytes hold RGB for slots 0 to 127. Keys with negative or out-of-range slots, or
        // beyond the renderer's output, are left black.
        var bytes = new byte[384];
        for (int i = 0; i < keys.Length; i++)
        {
            int s = keys[i].Slot;
            if (s >= 0 && s * 3 + 2 < bytes.Length && i * 3 + 2 < output.Keys.Length)
                Array.Copy(output.Keys, i * 3, bytes, s * 3, 3);
        }
        if (device != null && output.Zones.TryGetValue("extra", out var extra)) AgentFxDevice.Extras(bytes, device, extra);
        return bytes;
    }

    internal static byte[] Render(string name, double now, IReadOnlyList<Press> ps, double speed, KeySlot[] keys, Transform t,
        Board device = null, KeySlot[] referenceKeys = null, double? ledDy = null, ISet<int> held = null)
    {
        if (!name.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        lock (Sync)
        {
            var entry = Get(name);
            // Falls back to the built-in spectrum effect when the entry is missing, or when a
            // lights thread runs without Pro.BgOK.
            if (entry == null || (Thread.CurrentThread.Name?.StartsWith("lights.", StringComparison.Ordinal) == true &&
                !Pro.BgOK)) return ReactiveEffect.AmbientAll.First(r => r.Name == "环绕·光谱").RenderT(now, speed, keys, t);
            // Cloned so the instance id never touches the stored document. The scene suffix gives
            // each scene its own id for the same effect.
            var doc = (JsonObject)entry.Fx.DeepClone();
            doc["x-instance-id"] = ShowStore.SceneScope is { } scene ? entry.Id + "." + scene : entry.Id;
            return Frame(doc, now, ps, speed, keys, t, device, referenceKeys, ledDy, held);
        }
    }

    internal static ReactiveEffect Effect(Entry e)
    {
        var uses = e.Fx["uses"] as JsonArray ?? [];
        bool music = uses.Any(x => x!.ToString() == "music"), keys = uses.Any(x => x!.ToString() == "keys");
        return ReactiveEffect.MakeCustom(e.EffectName, music,
            (now, ps, held, sp, ks) => Render(e.EffectName, now, ps, sp, ks, default, held: held) ?? new byte[384],
            keys ? null : (now, sp, ks, t) => Render(e.EffectName, now, [], sp, ks, t) ?? new byte[384],
            keys, (now, ps, held, sp, ks, t, dy) => Render(e.EffectName, now, ps, sp, ks, t, ledDy: dy, held: held) ?? new byte[384]);
    }

    internal sealed record Entry(string Id, JsonObject Fx)
    {
        internal string Name => FxRuntime.S(Fx["meta"], "name", "");
        internal string Author => FxRuntime.S(Fx["meta"], "author", "");
        internal string Summary => AgentFxStore.Summary(Fx);
        internal string EffectName => Prefix + Id;
    }
}
