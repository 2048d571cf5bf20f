using System.Drawing;

namespace DeviceBattery;

/// <summary>A layout key. Rect: cell coords (1u = 1.0). Code: Linux keycode (ESC=1, A=30, F1=59, 1=2).</summary>
public sealed record KeySlot(int Slot, string Name, int Code, RectangleF Rect, int? Owner = null)
{
    public string ZoneSegmentId { get; init; }

    // The report slot the key takes its colour from — own slot for normal keys,
    // the owner's slot otherwise.
    public int InputSlot => Owner ?? Slot;

    // Centre helpers
    public double Cx =>  Rect.X + (Rect.Width / 2);

    /// <summary>
    /// For a key at X=1 with width 2, Cx is 2.0.
    /// </summary>
    public double Cy => Rect.Y + (Rect.Height / 2);
}

/// <summary>Optional in-memory viewing transform layered above each profile's
/// immutable authored geometry. Reverse is the small-ROG "reverse fill" mode: it
/// keeps the colour assignment in rectangular key coordinates but mirrors where
/// that colour is painted.</summary>
public readonly record struct Transform(bool FlipH, bool FlipV, bool Reverse)
{
    public static Transform Saved(string p)
    {
        // The prefix is joined straight onto each name, so "kb." reads "kb.flipH".
        return new Transform(Settings.Bool(p + "flipH", false), Settings.Bool(p + "flipV", false), Settings.Bool(p + "reverse", false));
    }

    public void Save(string p)
    {
        // Each Set queues its own save, but the 400 ms timer combines all three into one write.
        Settings.Set(p + "flipH", FlipH);
        Settings.Set(p + "flipV", FlipV);
        Settings.Set(p + "reverse", Reverse);
    }
}
