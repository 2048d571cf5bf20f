/*
 * Reads and writes the three flip and reverse flags as settings named by the given prefix plus a
 * fixed suffix.
 */
namespace DeviceBattery;

public readonly record struct Transform(bool FlipH, bool FlipV, bool Reverse)
{
    public static Transform Saved(string p) => new(Settings.Bool(p + "flipH"), Settings.Bool(p + "flipV"), Settings.Bool(p + "reverse"));
    public void Save(string p) { Settings.Set(p + "flipH", FlipH); Settings.Set(p + "flipV", FlipV); Settings.Set(p + "reverse", Reverse); }
}
