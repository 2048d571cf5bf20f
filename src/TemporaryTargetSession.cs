using System.Linq;
using System.Text.Json;

namespace DeviceBattery;

/// <summary>
/// Holds one scoped temporary effect, an optional overlay and a preset copy. Dispose runs the
/// stored cleanup at most once.
/// </summary>
internal sealed class TemporaryTargetSession : IDisposable
{
    public string Scope;
    public ReactiveEffect Effect;
    public ReactiveEffect Overlay;
    public PelderaPreset Preset;
    private Action cleanup;

    public void Dispose()
    {
        // The field is cleared before the call, so a repeated or reentrant Dispose finds null and
        // does nothing.
        Action stop = cleanup;
        cleanup = null;
        if (stop != null) stop();
    }

    /// <summary>
    /// Returns false if the target cannot be decoded, or if any effect it refers to is missing or
    /// killed by remote config.
    /// </summary>
    public static Boolean ReferencesAvailable(String raw, ReactiveEffect[] catalog,
        List<GifEffect> gifs, List<PelderaPreset> presets)
    {
        FxTarget t = FxTarget.Decode(raw);
        if (t == null) return false;
        Boolean Available(String n)
        {
            if (RemoteConfig.EffectKilled(n)) return false;
            ShowDef show = ShowStore.DefOf(n);
            // An empty show counts as unavailable. Every segment must be known for the show's
            // music mode and not killed.
            if (show != null) return show.Segs.Count > 0 &&
                show.Segs.All(s => ShowStore.Known(s.Effect, show.Music) && !RemoteConfig.EffectKilled(s.Effect));
            String custom = CustomFxStore.DisplayName(n);
            if (custom != null)
            {
                CustomDef d = CustomFxStore.Def(custom);
                // A custom definition with no zones passes, because All is true on an empty list.
                // A null definition falls through to the catalog lookup.
                if (d != null) return d.Zones.All(z => CustomFxStore.ZoneKnown(z.Effect) && !RemoteConfig.EffectKilled(z.Effect));
            }
            return catalog.Any(r => r.Name == n);
        }
        Boolean AvailableTarget(String kind, String name)
        {
            switch (kind)
            {
                // Names go through the rename map first and then migration, in the same order
                // Prepare uses before its lookup.
                case "reactive": return Available(BeatGridFx.Migrate(FxRename.Map(name) ?? name));
                case "custom": return Available("我的:" + name);
                case "gif": return gifs.Any(g => g.Name == name && File.Exists(g.Path));
                default: return false;
            }
        }
        if (t.Kind != "preset") return AvailableTarget(t.Kind, t.Name);
        PelderaPreset preset = presets.FirstOrDefault(p => p.Name == t.Name);
        if (preset == null) return false;
        // A custom preset carrying its own definition is checked zone by zone, not by name.
        if (preset.Base.Kind == "custom" && preset.Custom is CustomDef def)
        {
            if (def.Zones.Any(z =>
                !CustomFxStore.ZoneKnown(z.Effect) || RemoteConfig.EffectKilled(z.Effect))) return false;
        }
        else if (!AvailableTarget(preset.Base.Kind, preset.Base.Effect)) return false;
        // A preset without an overlay effect counts as available.
        return preset.Overlay.Effect == null ||
            (CustomFxStore.OverlayEffect(preset.Overlay.Effect) != null && !RemoteConfig.EffectKilled(preset.Overlay.Effect));
    }

    /// <summary>
    /// Returns null whenever a reference is missing, killed, or Pro-locked with no trial left.
    /// Otherwise every produced effect is wrapped under a fresh scope.
    /// </summary>
    public static TemporaryTargetSession Prepare(String raw, ReactiveEffect[] catalog,
        List<GifEffect> gifs, String instance, List<PelderaPreset> presets, KeySlot[] keys)
    {
        if (!ReferencesAvailable(raw, catalog, gifs, presets)) return null;
        FxTarget t = FxTarget.Decode(raw);
        if (t == null) return null;
        // The Guid keeps two sessions for the same instance from sharing temporary names or script
        // state.
        String scope = "scene." + instance + "." + Guid.NewGuid();
        Action cleanup = null;
        PelderaPreset preset = null;
        String kind = t.Kind, name = t.Name;
        if (kind == "preset")
        {
            PelderaPreset source = presets.FirstOrDefault(x => x.Name == name);
            if (source == null) return null;
            using JsonDocument doc = JsonDocument.Parse(PresetCodec.Encode(new[] { source }, PresetStore.AppVersion));
            JsonElement element = doc.RootElement;
            preset = PresetCodec.Parse(element.GetProperty("presets")[0]);
            kind = preset.Base.Kind;
            name = preset.Base.Effect;
        }
        ReactiveEffect effect = null;
        if (kind == "custom" && preset?.Custom is CustomDef def)
        {
            if (def.Zones.Any(z => !CustomFxStore.ZoneKnown(z.Effect))) return null;
            CustomDef unsaved = def.Clone();
            // The scope suffix keeps the clone's name apart from a saved custom effect with the
            // same name.
            unsaved.Name += "." + scope;
            effect = CustomFxStore.Make(unsaved);
        }
        else if (kind == "reactive" || kind == "custom")
        {
            // Custom target names are stored without the "我的:" prefix that catalog names carry.
            if (kind == "custom") name = "我的:" + name;
            name = BeatGridFx.Migrate(FxRename.Map(name) ?? name);
            effect = catalog.FirstOrDefault(x => x.Name == name);
            if (CustomFxStore.DisplayName(name) is String saved)
            {
                CustomDef stored = CustomFxStore.Def(saved);
                if (stored != null)
                {
                    if (stored.Zones.Any(z => !CustomFxStore.ZoneKnown(z.Effect))) return null;
                    CustomDef unsaved = stored.Clone();
                    unsaved.Name += "." + scope;
                    effect = CustomFxStore.Make(unsaved);
                }
            }
            // An agent effect replaces whatever was found above. Its JSON is cloned per scope, and
            // the cleanup resets script state for that identity.
            AgentFxStore.Entry agent = AgentFxStore.Get(name);
            if (agent != null)
            {
                System.Text.Json.Nodes.JsonObject clone = agent.Fx.DeepClone().AsObject();
                String identity = agent.Id + "." + scope;
                clone["x-instance-id"] = identity;
                cleanup = () => AgentScripts.Reset(null, identity);
                // When no catalog effect was found, Music is false and the ambient argument is
                // false.
                effect = ReactiveEffect.MakeCustom(name, effect?.Music ?? false,
                    (n, ps, h, s, k) => AgentFxStore.Frame(clone, n, ps, s, k,
                        new Transform(preset?.Base.FlipH ?? false, preset?.Base.FlipV ?? false, preset?.Base.Reverse ?? false), null, null, null, h),
                    null, !(effect?.Ambient ?? true),
                    (n, ps, h, s, k, transform, y) => AgentFxStore.Frame(clone, n, ps, s, k, transform, null, null, y, h)
                ).Temporary(null, null, "scene", agent.Fx["uses"] is System.Text.Json.Nodes.JsonArray uses && uses.Any(u => u.ToString() == "screen"));
            }
            else if (ShowStore.DisplayName(name) != null)
            {
                ShowDef show = ShowStore.DefOf(name);
                if (show != null)
                {
                    if (show.Segs.Any(seg => !ShowStore.Known(seg.Effect, show.Music))) return null;
                    effect = ShowStore.Make(show);
                }
            }
        }
        else if (kind == "gif")
        {
            GifEffect gif = gifs.FirstOrDefault(x => x.Name == name);
            if (gif != null)
            {
                // A direct gif target has no preset, so it samples with the default transform.
                Transform transform = preset != null ? new Transform(preset.Base.FlipH, preset.Base.FlipV, preset.Base.Reverse) : default;
                List<byte[]> frames = gif.Sample(transform, keys, false);
                if (frames.Count == 0) return null;
                effect = ReactiveEffect.SceneGif(gif, frames, keys, transform);
            }
        }
        // A Pro-locked effect is allowed only while trial time remains.
        if (effect == null || RemoteConfig.EffectKilled(effect.Name) || (Pro.Locked(effect) && Pro.TrialLeft <= 0)) return null;
        ZoneOverlayRun zoneOverlay = effect.ZoneOverlay;
        if (zoneOverlay != null)
        {
            // The overlay picked inside a zone overlay must also exist and not be killed. A null
            // pick name passes.
            String pickedName = ZoneOvCore.PickOf(zoneOverlay.Conf).Name;
            if (pickedName != null && (CustomFxStore.OverlayEffect(pickedName) == null || RemoteConfig.EffectKilled(pickedName))) return null;
        }
        ReactiveEffect overlay = null;
        String overlayName = preset?.Overlay.Effect;
        if (overlayName != null)
        {
            overlay = CustomFxStore.OverlayEffect(overlayName);
            if (overlay == null || RemoteConfig.EffectKilled(overlayName) || (Pro.Locked(overlay) && Pro.TrialLeft <= 0)) return null;
            // The ".overlay" suffix matches the second reset in the cleanup below.
            overlay = overlay.Temporary(preset.Overlay.Opts, null, scope + ".overlay");
        }
        // The IDs come from the whole catalog, so the cleanup resets any agent script that may
        // have run under this scope.
        String[] agentIDs = catalog.Select(r => AgentFxStore.Get(r.Name)?.Id).Where(id => id != null).Distinct().ToArray();
        return new TemporaryTargetSession
        {
            Scope = scope,
            Effect = effect.Temporary(preset?.Base.Opts, preset?.Base.Color, scope),
            Overlay = overlay,
            Preset = preset,
            cleanup = () =>
            {
                // This is the local agent reset set above, not the field. It is null when no agent
                // effect was used.
                cleanup?.Invoke();
                foreach (String agentID in agentIDs)
                {
                    AgentScripts.Reset(null, agentID + "." + scope);
                    AgentScripts.Reset(null, agentID + "." + scope + ".overlay");
                }
                ShowStore.ReleaseTemporary(scope);
                // Only custom effects, named with the "我的:" prefix, hold a temporary registration
                // to release.
                if (effect.Name.StartsWith("我的:")) CustomFxStore.ReleaseTemporary(effect.Name);
            }
        };
    }
}
