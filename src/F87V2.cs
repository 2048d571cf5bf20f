using HidSharp;

namespace DeviceBattery;

/// <summary>F87V Max 2 键盘。</summary>
internal static class F87V2
{
    public const int Vid = 0x38A6;
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("f87v2_map.json");
    public const uint Usage = 0xFF680061;
    public static readonly int[] Pids = { 0x2710, 0x2748, 0x2736, 0x2711, 0x2746, 0x2737, 0x2712, 0x2738, 0x2747 };

    public static HidDevice Find()
    {
        // PIDs are tried in array order and the first match wins.
        foreach (int pid in Pids)
        {
            var d = HidFind.Find(Vid, pid, Usage);
            if (d != null) return d;
        }
        return null;
    }

    public static bool Present()
    {
        // Any exception during enumeration counts as the keyboard being absent.
        try { return Find() != null; } catch { return false; }
    }
}
