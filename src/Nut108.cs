namespace DeviceBattery;

/// <summary>
/// NUT108 机械键盘灯光接口。
/// </summary>
static class Nut108
{
    public const int Vid = 0x342D, Pid = 0xE554;
    public static HidSharp.HidDevice Find() => HidFind.Find(Vid, Pid, 4284481633u);
    public static bool Present() { try { return Find() != null; } catch { return false; } }

    /// <summary>
    /// Static initialisers run in text order, so Map must stay above Board, which reads Map.Slots.
    /// </summary>
    public static readonly (KeySlot[] Slots, int Canvas, (int L, int R)[] Twins) Map = UnitMap.Load("nut108_map.json");

    public static Board Board = new()
    {
        Id = "nut108",
        Title = "NUT108",
        P = "lights.nut108.",
        DeviceTag = $"VID_{Vid:X4}&PID_{Pid:X4}",
        Keys = Map.Slots,
        Leds = 147,
        MakeLink = () => new Nut108Link(),
        Present = Present,
    };
}
