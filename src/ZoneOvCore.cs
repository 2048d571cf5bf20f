namespace DeviceBattery;

/// <summary>
/// Zone-scoped overlays: an overlay rule is written in zone space and addresses a segment of the
/// engaged host's effect. This file is the pure half: no hardware, nothing a test cannot call.</summary>
internal static class ZoneOvCore
{
    public readonly record struct Pick(bool Own, string? Name);

    /// <summary>Not owned when there is no overlay; otherwise owned, with the overlay's effect as the
    /// name unless the mode is "none".</summary>
    public static Pick PickOf(CustomDef.ZoneOverlay? Z) => Z is null ? new(false, null) : new(true, Z.Mode == "none" ? null : Z.Ov.Effect);

    /// <summary>Slots whose zone the overlay rule covers.
    /// null = this definition has no rule.</summary>
    public static bool[]? Mask(CustomDef Def, IEnumerable<ZKey> Keys, int Slots)
    {
        // No rule gives null. A rule with an empty zone list gives an all-false mask, so every key
        // is cut.
        if (Def.Overlay?.Zones is not { } Owned) return null;
        var Set = new HashSet<int>(Owned);
        // A negative slot count gives an empty mask.
        var Out = new bool[Math.Max(0, Slots)];
        foreach (var (Slot, Zone) in new ZoneCore.Plan(Def, Keys, null).SlotZone)
            if (Zone >= 0 && Set.Contains(Zone) && Slot >= 0 && Slot < Out.Length) Out[Slot] = true;
        return Out;
    }

    /// <summary>Cut the overlay down to its own keys: every key outside the mask is blanked.</summary>
    public static void Clip(byte[] O, bool[] M)
    {
        // Three bytes per key, and a trailing partial triple is left as is. Keys past the mask's
        // end count as not owned, so 12 bytes with a 2-entry mask blank keys 2 and 3.
        for (var i = 0; i < O.Length / 3; i++)
            if (i >= M.Length || !M[i]) { var q = i * 3; O[q] = O[q + 1] = O[q + 2] = 0; }
    }

    /// <summary>Copy the keys the overlay does not own back from the picture underneath.</summary>
    public static void Restore(byte[] F, byte[] Pre, bool[] M)
    {
        // Runs only as far as the shorter buffer, with the same past-the-mask rule as Clip.
        for (var i = 0; i < Math.Min(F.Length, Pre.Length) / 3; i++)
            if (i >= M.Length || !M[i]) { var q = i * 3; F[q] = Pre[q]; F[q + 1] = Pre[q + 1]; F[q + 2] = Pre[q + 2]; }
    }

    /// <summary>Tracks which run is wanted and since when.</summary>
    public sealed class Swap
    {
        public double Since { get; private set; } = double.NegativeInfinity;
        public int? Id { get; private set; }

        /// <summary>Records a change of the wanted run at <paramref name="now"/>; false when it is
        /// unchanged.</summary>
        public bool Step(int? id, double now)
        {
            // Repeating the current id keeps Since, so Since marks when the wanted run last
            // changed.
            if (id == Id) return false;
            Id = id;
            Since = now;
            return true;
        }
    }
}
