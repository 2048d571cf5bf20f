using HidSharp;

namespace DeviceBattery;

internal static class Ex60
{
    public const string Id = "ex60";
    public const int Vid = 0xAA96;
    public const int Pid = 0xAB1F;
    public const int UpgradePid = 0xBB1F;
    public const int Leds = 130;
    public const uint Usage = 0xFF60_0061;

    public const string Hint61 =
        "只支持插线；用前先关掉 MEETKB HUB 网页驱动（hub.meetkb.com）。测试版：上下灯位方向待实测，" +
        "键位不对请用校准；22 颗氛围灯 Peldera 不控制（保持原来的颜色）；板载灯效是 13 号时进不了软件控灯（不亮），换一个板载灯效再试";

    public const string ProtectionNote = "EX60 的板载改键和备份还原已暂停。软件改键可继续使用。";

    public static readonly int[] SpaceLeds = [56, 57, 58, 59, 60];
    public static readonly byte[] Allowed = [0x01, 0xF6, 0x5E, 0x5F, 0x64, 0x6A, 0x6B];

    /// <summary>
    /// Owned pieces on the space LEDs get a per-slot segment id, so each space LED stays its own
    /// segment.
    /// </summary>
    public static KeySlot[] RenderKeys(KeySlot[] keys)
        => [.. RenderKeyGeometry.Split(keys, 44, SpaceLeds).Select(k => k.Owner != null && Array.IndexOf(SpaceLeds, k.Slot) >= 0
            ? k with { ZoneSegmentId = $"RIZZ_EX60_LED_{k.Slot}" } : k)];

    // 空格的校准（含 +65 那排）合并成一个：58 → 2C。
    public static void NormalizeSpaceCalibration(System.Collections.Generic.Dictionary<int, int> slots)
    {
        // Slots 121-125 are the +65 row of space LEDs 56-60. If any of the ten is calibrated, all
        // are dropped and one entry mapping 58 to 44 stands for the whole bar.
        if (!slots.Keys.Any(slot => slot is >= 56 and <= 60 or >= 121 and <= 125)) return;
        foreach (var slot in SpaceLeds) { slots.Remove(slot); slots.Remove(slot + 65); }
        slots[58] = 44;
    }

    public sealed record Model(string Id, string Title, string P, int Pid, int Leds,
        string MapName, int AltFrom, string Hub, string Tag, string[] Note)
    { public readonly (KeySlot[], int, (int Slot, int Led)[]) Map = UnitMap.Load(MapName); }

    public static DateTime NoteUntil = DateTime.MinValue;
    public static readonly string[] Note =
    [
        "颜色亮度跟着键盘自己的亮度设置，建议调到最高",
        "键盘上调亮度会一起变亮 / 变暗"
    ];

    public static readonly Model Ex60M = new(Id, "EX60", "lights.ex60.",
        0xAB1F, 130, "ex60_map.json", 65, "骇石 HACKLITH HUB", "ex60", Note);
    public static readonly Model Locus61Pro = new("meetkb-locus61pro", "MEETKB Locus 61 Pro · 测试", "lights.meetkb-locus61pro.",
        0xAB1A, 130, "meetkb_locus61pro_map.json", 65, "MEETKB HUB", "locus61pro",
        ["颜色亮度跟着键盘自己的亮度设置，建议调到最高", "不亮的话换一个板载灯效再试（13 号灯效进不了软件控灯）"]);
    public static readonly Model[] Models = [Ex60M, Locus61Pro];
    public static readonly (KeySlot[], int, (int Slot, int Led)[]) Map = Ex60M.Map;
    public static Model? ModelOf(string id)
        => Array.Find(Models, m => m.Id == id);

    public static HidDevice? Find(Model? m = null)
    {
        var pid = (m ?? Ex60M).Pid;
        // Protected PIDs are never opened, and the default EX60 PID is one of them, so Find
        // returns null for it. Lookup errors also give null.
        if (ProtectedDevice(Vid, pid)) return null;
        try { return HidFind.Find(Vid, pid, Usage); }
        catch { return null; }
    }

    public static bool Present(Model? m = null)
    {
        var pid = (m ?? Ex60M).Pid;
        // The upgrade PID never counts as present. The EX60 PID is only checked for presence,
        // since Find refuses it.
        if (pid == UpgradePid) return false;
        if (pid == Pid) return HidFind.Present(Vid, pid);
        return Find(m) != null;
    }

    // 3 字节一颗；altFrom 起的灯取 alt，独立空格把 56-60 抄到 +65 那排
    public static byte[] LedFrame(byte[] rgb, byte[]? alt, int n, (int Slot, int Led)[] extra, int altFrom,
        bool independentSpace = false, bool raw = false)
    {
        var frame = new byte[n * 3];
        // A shorter rgb leaves the remaining LEDs black, and a longer one is cut to n LEDs.
        Array.Copy(rgb, frame, Math.Min(rgb.Length, frame.Length));
        if (raw) return frame;            // 原样送出，不套映射
        DualLed.Fill(frame, rgb, extra, alt, l => l >= altFrom, false);
        // This needs n of at least 126, because LED 60 + 65 is the last one written. Each space
        // LED comes from alt if alt covers it, else from rgb. If neither covers it, the LED keeps
        // its filled value.
        if (independentSpace)
            for (var l = 56; l <= 60; l++)
            {
                var buf = alt != null && (l + 1) * 3 <= alt.Length ? alt : rgb;
                if ((l + 1) * 3 <= buf.Length) Array.Copy(buf, l * 3, frame, (l + 65) * 3, 3);
            }
        return frame;
    }

    // 5F 自定义灯：每包 per 颗，颜色转成 HSV。
    public static List<byte[]> Packets5F(byte[] leds, int count, int per)
    {
        // Each packet carries 1 to 9 LEDs.
        if (per is < 1 or > 9 || count is < 1 or > Leds || leds.Length < count * 3)
            throw new ArgumentOutOfRangeException();
        var list = new List<byte[]>();
        for (var i = 0; i < count; i += per)
        {
            var n = Math.Min(per, count - i);
            var o = new byte[4 + 3 * n];
            // Header: 0x5F, the start LED as a big-endian 16-bit index, then the LED count.
            // Example: 130 LEDs at per 9 make 15 packets, and the last starts at 126 with 4 LEDs.
            o[0] = 0x5F; o[1] = (byte)(i >> 8); o[2] = (byte)(i & 0xff); o[3] = (byte)n;
            for (var k = 0; k < n; k++)
            {
                var l = i + k;
                Hsv(leds[l * 3], leds[l * 3 + 1], leds[l * 3 + 2], o, 4 + 3 * k);
            }
            list.Add(o);
        }
        return list;
    }

    public static void Hsv(byte r8, byte g8, byte b8, byte[] o, int at)
    {
        double r = r8, g = g8, b = b8;
        double max = Math.Max(r, Math.Max(g, b)), d = max - Math.Min(r, Math.Min(g, b));
        double h = 0;
        // The hue sector 0..6 is scaled to a byte: red gives 0, green 85 and blue 170. Grey has d
        // 0, so hue and saturation are 0 and value is the channel level.
        if (d > 0) h = max == r ? ((g - b) / d + 6) % 6 : max == g ? (b - r) / d + 2 : (r - g) / d + 4;
        o[at] = (byte)((int)Math.Round(h / 6 * 255, MidpointRounding.AwayFromZero) & 0xff);
        o[at + 1] = (byte)(max > 0 ? Math.Min(255, (int)Math.Round(d / max * 255, MidpointRounding.AwayFromZero)) : 0);
        o[at + 2] = (byte)max;
    }

    // 这两个 PID 受保护，不打开写入。
    public static bool ProtectedDevice(int vid, int pid)
        => vid == Vid && (pid == Pid || pid == UpgradePid);

    static Board MakeBoard(Model m) => new()
        {
            Id = m.Id, Title = m.Title, P = m.P, DeviceTag = $"VID_{Vid:X4}&PID_{m.Pid:X4}",
            Keys = m.Map.Item1, Leds = m.Leds,
            RenderGeometry = m.Id == Id ? RenderKeys : null,
            MakeLink = () => new Ex60Link(m),
            Present = () => Present(m)
        };

    public static readonly Board Board = MakeBoard(Ex60M);
    public static readonly Board Locus61ProBoard = MakeBoard(Locus61Pro);
}
