namespace DeviceBattery;

/// <summary>
/// Resolved capture profile. <see cref="ById"/> maps a "VID:PID" to its profile (the "*" entry applies to any matched device).
/// </summary>
internal sealed class KMPlan
{
    public sealed class Prof
    {
        public string Id; public int Layer;
        public System.Collections.Generic.Dictionary<int, KMAction> Base = new();
    }
    public bool NeedDevice;
    public string OnlyKeyboard;
    public readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, KMAction>> Fn = new();
    public readonly System.Collections.Generic.Dictionary<string, Prof> ById = new();
    /// <summary>True when at least one profile is resolved.</summary>
    public bool Any
    {
        get
        {
            return ById.Count > 0;
        }
    }

    public System.Collections.Generic.List<string> ConnectedProfiled = [];
    /// <summary>The one resolved profile for a device: none for a device in <see cref="Hard"/>, else exact device profile first, then "*" (IF=*).</summary>
    public Prof For(string vp)
    {
        // Hard is checked first, so a listed device gets no profile even when ById or "*" has one.
        if (vp != null && Hard.Contains(vp))
            return null;
        // Unlike Hard, ById compares keys case-sensitively, so keys must be upper-case to match
        // Vp.
        if (vp != null && ById.TryGetValue(vp, out var p))
            return p;
        // A null vp skips both checks above and still gets the "*" profile.
        return !ById.TryGetValue("*", out var star) ? null : star;
    }
    public System.Collections.Generic.HashSet<string> Hard = new(System.StringComparer.OrdinalIgnoreCase);
}
