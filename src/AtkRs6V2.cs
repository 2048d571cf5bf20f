namespace DeviceBattery;

using HidSharp;

// ATK RS6 V2(4912):10 行 × 16 槽 = 物理 160 槽。
internal static class AtkRs6V2
{
    public const string Id = "atk-rs6v2", Title = "ATK RS6 V2 · 测试";
    public const int Cols = 16, Leds = 160;                            // 10 行 × 16 槽
    public static readonly int[] Pids = [0x1330];
    public static readonly int[] RowLens = [15, 15, 15, 15, 14, 14, 14, 14, 16, 16];
    public static readonly (KeySlot[] Keys, int Hued, (int Slot, int Code)[] Extra) Map =
        UnitMap.Load("atk_rs6v2_map.json");
    /// <summary>
    /// Logical slot i lights physical lamp Wire[i]. There are 68 keys on rows 0, 2, 4, 6 and 8,
    /// with a stride of 32, which is two rows of 16. Odd rows get no key colour, and row 8 skips
    /// its gaps.
    /// </summary>
    public static readonly int[] Wire =
    [
        0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14,
        32, 33, 34, 35, 36, 37, 38, 39, 40, 41, 42, 43, 44, 45, 46,
        64, 65, 66, 67, 68, 69, 70, 71, 72, 73, 74, 75, 76, 77,
        96, 97, 98, 99, 100, 101, 102, 103, 104, 105, 106, 107, 108, 109,
        128, 129, 130, 134, 138, 139, 140, 141, 142, 143,
    ];
    public static readonly AtkModel Model = new(Id, Cols, Leds, Find, Map.Extra,
        0x20, RowLens, true, 0, Wire, 0);
    public static HidDevice? Find() {
        foreach (var pid in Pids) {
            var d = HidFind.Find(0x373B, pid, 0xFF600061);
            if (d != null) return d;
        }
        return null;
    }
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    public static byte[] ToWire(byte[] rgb) => AtkModel.ToWire(rgb, Wire, Leds);
}
