/*
 * Describes a family of keyboards that share one vendor ID and a vendor-defined HID report
 * protocol, and checks outgoing reports against a strict whitelist. Boards builds a Board for each
 * supported PID. The two PIDs of the main model get different ids but share one settings prefix
 * and key map, while the two other models each load their own map. Each Board's Present check
 * calls Find, which locates the vendor-page interface, and MakeLink creates a Hola87Link for the
 * PID and id. Allowed accepts only a 64-byte report with the fixed header and one of a few command
 * bytes.
 */
using HidSharp;

namespace DeviceBattery;

// HOLA87 及同协议键盘（联想 GK10-80、狼途 T98）：走厂商 HID 通道，
// 只放行 Allowed 白名单内的报文。
internal static class Hola87
{
    public const int Vid = 0x1A2C;
    // 新、旧两代 PID；旧款使用单独的设备 id。
    public static readonly int[] Pids = { 0xA021, 0xAFFF };
    public const string Tag = "ausdom-hola87", Hint = "只支持插线（有线档），2.4G 接收器不支持；用前先退出阿斯盾驱动";
    public static readonly byte[] Head = { 0xAA, 0x55, 0xCC, 0x33 };

    public static readonly (KeySlot[] Keys, int Leds, (int F, int S)[] Mask) Map = UnitMap.Load("ausdom_hola87_map.json");

    /// <summary>
    /// The check is true when any usage in the report descriptor has a usage page of 0xFF00 or
    /// above, which is the HID vendor-defined range. A descriptor that cannot be read counts as
    /// false.
    /// </summary>
    static bool VendorPage(HidDevice d)
    {
        try { return d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Any(u => (u >> 16) >= 0xFF00)); }
        catch { return false; }
    }

    public static HidDevice? Find(int pid)
    {
        // The search first looks for the interface with the exact usage value 0xFF020002, then
        // falls back to any interface VendorPage accepts. Any exception yields null, which the
        // Board reports as not present.
        try
        {
            // 先按用途精确匹配，找不到再回退到任一厂商页接口。
            return HidFind.Find(Vid, pid, 0xFF020002, 65, 0, null)
                ?? HidFind.Find(Vid, pid, null, 65, 0, VendorPage);
        }
        catch { return null; }
    }

    // 只允许以 AA 55 CC 33 开头的 64 字节报文：命令 09 之后全为 0，
    // 命令 F0–F5 则第 59 字节起全为 0。除此之外全部拒绝。
    public static bool Allowed(byte[] p)
    {
        if (p.Length != 64) return false;
        for (int i = 0; i < 4; i++) if (p[i] != Head[i]) return false;
        // The end index marks where the required zero padding starts. For example, command 0xF2
        // may carry payload in bytes 5 to 58, while command 0x09 allows only the command byte, and
        // any other command gives -1 and is rejected.
        int end = p[4] == 0x09 ? 5 : (p[4] is >= 0xF0 and <= 0xF5 ? 59 : -1);
        if (end < 0) return false;
        for (int i = end; i < 64; i++) if (p[i] != 0) return false;
        return true;
    }

    // ---- 联想 GK10-80 ----
    public const int Gk10Pid = 0xA062;
    public const string Gk10Tag = "lenovo-gk10-80", Gk10Hint = "只支持插线（有线档），2.4G 接收器不支持；用前先退出联想极光（Lenovo Aurora）软件";
    public static readonly (KeySlot[] Keys, int Leds, (int F, int S)[] Mask) Gk10Map = UnitMap.Load("lenovo_gk10_80_map.json");

    // ---- 狼途 T98 ----
    public const int T98Pid = 0xA047;
    public const string T98Tag = "langtu-t98", T98Hint = "只支持插线（拨到有线档），2.4G 接收器 / 蓝牙不支持；用前先退出狼途驱动（含网页驱动）；灯位不对请用校准";
    public static readonly (KeySlot[] Keys, int Leds, (int F, int S)[] Mask) T98Map = UnitMap.Load("langtu_t98_map.json");

    public static readonly Board[] Boards = Pids.Select(pid =>
    {
        // Only 0xA021 uses Tag, while every other entry in Pids gets the separate older id.
        string id = pid == 0xA021 ? Tag : "ausdom-hola87-old";
        return new Board { Id = id, Title = "HOLA87 三模", P = "lights.ausdom-hola87.", DeviceTag = $"VID_1A2C&PID_{pid:X4}", Keys = Map.Keys, Leds = Map.Leds, MakeLink = () => new Hola87Link(pid, id), Present = () => Find(pid) != null };
    })
        .Append(new Board { Id = Gk10Tag, Title = "联想 GK10-80 · 测试", P = "lights.lenovo-gk10-80.", DeviceTag = $"VID_1A2C&PID_{Gk10Pid:X4}", Keys = Gk10Map.Keys, Leds = Gk10Map.Leds, MakeLink = () => new Hola87Link(Gk10Pid, Gk10Tag), Present = () => Find(Gk10Pid) != null })
        .Append(new Board { Id = T98Tag, Title = "狼途 T98 · 测试", P = "lights.langtu-t98.", DeviceTag = $"VID_1A2C&PID_{T98Pid:X4}", Keys = T98Map.Keys, Leds = T98Map.Leds, MakeLink = () => new Hola87Link(T98Pid, T98Tag), Present = () => Find(T98Pid) != null })
        .ToArray();
}
