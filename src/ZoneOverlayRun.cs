namespace DeviceBattery;

/// <summary>
/// The running end of a zone overlay -- see ZoneOvCore for the store. The overlay's effect is resolved
/// once per run, and its keys are cut to the chosen zones by a mask computed per slot list.</summary>
internal sealed class ZoneOverlayRun
{
    private static int next;                                                        // one serial per run

    public readonly int Serial;
    public readonly CustomDef.ZoneOverlay Conf;
    private readonly CustomDef def;
    private ReactiveEffect? effect;
    private bool resolved;
    public readonly RGB? Color;

    public ZoneOverlayRun(CustomDef D)
    {
        // Cloned so later edits to the definition do not reach a running overlay.
        def = D.Clone();
        Conf = def.Overlay ?? new CustomDef.ZoneOverlay();
        // Interlocked keeps serials unique when runs start on several threads, and the first is 1.
        Serial = Interlocked.Increment(ref next);
        Color = Conf.Ov.ColorOn && PresetCodec.NormHex(Conf.Ov.Color) is { } H ? new(Convert.ToInt32(H[1..3], 16) / 255.0, Convert.ToInt32(H[3..5], 16) / 255.0, Convert.ToInt32(H[5..7], 16) / 255.0) : null;
    }

    /// <summary>The animated mode, or null when there is none or its name is blocked. Resolved once
    /// and kept.</summary>
    public ReactiveEffect? Effect
    {
        get
        {
            lock (lk)
            {
                if (resolved) return effect;
                // Set before resolving, so a null result (no mode, blocked or not found) is kept
                // too and never retried.
                resolved = true;
                var M = ZoneOvCore.PickOf(Conf).Name;
                return effect = M is null || RemoteConfig.EffectKilled(M) ? null : CustomFxStore.OverlayEffect(M);
            }
        }
    }

    private readonly object lk = new();
    /// <summary>
    /// Keyed by array identity: a new array with equal contents recomputes, and an entry goes once
    /// its array is collected. The box lets a null mask be cached like any other.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<KeySlot[], System.Runtime.CompilerServices.StrongBox<bool[]>> masks = new();

    /// <summary>The zone-scoped mask over this host's slots, computed once per slot list; null when
    /// the definition has no zones or there are no keys.</summary>
    public bool[]? Mask(KeySlot[]? keys)
    {
        if (Conf.Zones is null || keys is null) return null;
        lock (lk)
        {
            if (masks.TryGetValue(keys, out var B)) return B.Value;
            // At least 128 slots, otherwise highest slot plus one, so slots up to 200 give 201.
            var M = ZoneOvCore.Mask(def, CustomFxStore.ZKeys(keys), Math.Max(128, keys.Length == 0 ? 0 : keys.Max(k => k.Slot) + 1));
            masks.AddOrUpdate(keys, new System.Runtime.CompilerServices.StrongBox<bool[]>(M));
            return M;
        }
    }
}
