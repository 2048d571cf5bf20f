using HidSharp;

namespace DeviceBattery;

/// <summary>DK108 键盘。</summary>
internal static class DK108
{
    public const int Vid = 0x0C45, Pid = 0x8801;
    public const string Product = "DK108";
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("eweadn_dk108_map.json");

    public static HidDevice Find()
    {
        var devs = DeviceList.Local.GetHidDevices(Vid, Pid);
        foreach (var d in devs)
        {
            try
            {
                if (!HidName.Same(d.GetProductName(), Product)) continue;
                if (!d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(0xFF680061u))) continue;
                // Only the interface with 65-byte output and input reports is accepted.
                if (d.GetMaxOutputReportLength() != 65 || d.GetMaxInputReportLength() != 65) continue;
                return d;
            }
            catch { }
        }
        return null;
    }

    public static bool Present()
    {
        try { return Find() != null; } catch { return false; }
    }

    /// <summary>右上角那几颗灯的模式（设置项）。</summary>
    public static int TopRightMode => Settings.Int("lights.dk108.topRightMode", 0);

    /// <summary>当前模式下跳过正常下发的灯珠。</summary>
    public static HashSet<int> SkipSlots() => TopRightMode switch
    {
        2 => new HashSet<int>(MediaSlots),
        3 => new HashSet<int>(PrintSlots),
        4 => new HashSet<int>(MediaSlots.Concat(PrintSlots)),
        _ => new HashSet<int>()
    };

    /// <summary>模式 0 / 5 时把介质灯珠的颜色镜像到备用灯珠上（模式 5 顺序反过来）。</summary>
    public static void FillTwins(byte[] col)
    {
        // Only modes 0 and 5 copy colours; every other mode leaves the twin slots as they are.
        int mode = TopRightMode;
        switch (mode)
        {
            case 0: case 5:
                // In mode 5, slot 118 goes to 13, 117 to 14 and 116 to 15.
                for (int i = 0; i < 3; i++)
                    WriteTwin(col, i, mode == 5 ? MediaSlots[2 - i] : MediaSlots[i]);
                break;
        }
        void WriteTwin(byte[] c, int color, int from)
        {
            int twin = MediaTwins[color];
            // col holds 3 bytes per slot. If either slot's triple would run past the buffer, the
            // copy is skipped.
            if ((Math.Max(from, twin) + 1) * 3 > c.Length) return;
            for (int k = 0; k < 3; k++) c[twin * 3 + k] = c[from * 3 + k];
        }
    }

    /// <summary>
    /// SkipSlots drops these in mode 2, PrintSlots in mode 3 and both in mode 4.
    /// </summary>
    public static readonly int[] MediaSlots = { 116, 117, 118 };
    public static readonly int[] PrintSlots = { 99, 100, 102 };
    public static readonly int[] MediaTwins = { 13, 14, 15 };
}
