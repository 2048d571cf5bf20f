using HidSharp;

namespace DeviceBattery;

internal static class Edge63
{
    /// <summary>
    /// Search order is the order of Pids; the first device found wins.
    /// </summary>
    public const int Vid = 0x373B;
    public const uint Usage = 0xFF600061u;
    public const int Cols = 14;
    public const int Leds = 70;

    public static readonly int[] Pids = [4411, 4412, 4413, 4456, 4457, 4458, 4789, 4959];
    /// <summary>
    /// Loaded when the type is first used; only Item3 is passed to the model.
    /// </summary>
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("edge63_map.json");
    public static readonly AtkModel Model = new AtkModel("edge63", Cols, Leds, Find, Map.Item3, 29, null, false, 0, null, 0);

    public static HidDevice? Find()
    {
        foreach (int pid in Pids)
        {
            var d = HidFind.Find(Vid, pid, Usage, null, null, null);
            if (d != null) return d;
        }
        return null;
    }

    public static bool Present()
    {
        // Any exception during the search reports the board as absent.
        try { return Find() != null; } catch { return false; }
    }

    /// <summary>
    /// True only for 4411–4413 and 4456–4458; 4789 and 4959 are searched but excluded here.
    /// </summary>
    public static bool VerifiedSpacePid(int pid) => pid is (>= 4411 and <= 4413) or (>= 4456 and <= 4458);
}

internal static class Rs7V2
{
    public const int Cols = 15;
    public const int Leds = 90;

    public static readonly int[] Pids = [4468, 4525, 4527, 4575, 4570, 4538, 4520, 4640, 4921, 4695, 4918, 4696, 4888, 4641, 4651, 4757, 4917, 4503, 4504, 4526, 4528];
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("rs7v2_map.json");
    public static readonly AtkModel Model = new AtkModel("rs7v2", Cols, Leds, Find, Map.Item3, 29, null, false, 0, null, 20);

    public static HidDevice? Find()
    {
        foreach (int pid in Pids)
        {
            var d = HidFind.Find(0x373B, pid, 0xFF600061u, null, null, null);
            if (d != null) return d;
        }
        return null;
    }

    public static bool Present()
    {
        try { return Find() != null; } catch { return false; }
    }
}

internal static class Fuzzy60V2
{
    public const int Cols = 14;
    public const int Leds = 140;

    public static readonly int[] Pids = [4711, 4701];
    /// <summary>
    /// Ten row lengths summing to 134.
    /// </summary>
    public static readonly int[] RowLens = [14, 14, 14, 14, 13, 13, 12, 12, 14, 14];
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("fuzzy60v2_map.json");
    public static readonly AtkModel Model = new AtkModel("fuzzy60v2", Cols, Leds, Find, Map.Item3, 32, RowLens, true, 0, null, 0);

    public static HidDevice? Find()
    {
        foreach (int pid in Pids)
        {
            var d = HidFind.Find(0x373B, pid, 0xFF600061u, null, null, null);
            if (d != null) return d;
        }
        return null;
    }

    public static bool Present()
    {
        try { return Find() != null; } catch { return false; }
    }
}

internal static class Hex80
{
    public const int Cols = 17;
    public const int Leds = 102;
    public const int MinVersion = 110;

    public static readonly int[] Pids = [4470, 4471, 4688];
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("hex80_map.json");
    public static readonly AtkModel Model = new AtkModel("hex80", Cols, Leds, Find, Map.Item3, 29, null, false, MinVersion, null, 0);

    public static HidDevice? Find()
    {
        foreach (int pid in Pids)
        {
            var d = HidFind.Find(0x373B, pid, 0xFF600061u, null, null, null);
            if (d != null) return d;
        }
        return null;
    }

    public static bool Present()
    {
        try { return Find() != null; } catch { return false; }
    }
}

internal static class AtkRs6Plus
{
    public const string Id = "atk-rs6plus";
    public const string Title = "ATK RS6 Plus · 测试";
    public const int Cols = 15;
    public const int Leds = 75;
    public const int MinVersion = 100;

    public static readonly int[] Pids = [4623];
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("atk_rs6plus_map.json");
    public static readonly AtkModel Model = new AtkModel(Id, Cols, Leds, Find, Map.Item3, 29, null, false, MinVersion, null, 0);

    public static HidDevice? Find()
    {
        foreach (int pid in Pids)
        {
            var d = HidFind.Find(0x373B, pid, 0xFF600061u, null, null, null);
            if (d != null) return d;
        }
        return null;
    }

    public static bool Present()
    {
        try { return Find() != null; } catch { return false; }
    }
}

internal static class AtkRs6
{
    public const string Id = "atk-rs6";
    public const string Title = "ATK RS6 · 测试";
    public const int Cols = 15;
    public const int Leds = 75;
    public const int MinVersion = 150;

    public static readonly int[] Pids = [4537, 4252, 4253, 4254, 4450, 4451, 4452, 4584, 4585, 4586, 4587, 4536, 4566];
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("atk_rs6_map.json");
    public static readonly AtkModel Model = new AtkModel(Id, Cols, Leds, Find, Map.Item3, 29, null, false, MinVersion, null, 0);

    public static HidDevice? Find()
    {
        foreach (int pid in Pids)
        {
            var d = HidFind.Find(0x373B, pid, 0xFF600061u, null, null, null);
            if (d != null) return d;
        }
        return null;
    }

    public static bool Present()
    {
        try { return Find() != null; } catch { return false; }
    }
}
