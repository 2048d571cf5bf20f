using HidSharp;
namespace DeviceBattery;

// imk60（惑LITE-VIA-QMK，暗紫色）:在 VIA usage 上用 SignalRGB 协议驱灯。
// 只支持有线:键位按 VIA 布局写死、零识别。
// VIA/Vial 的驱动会占住同一个 usage,要求先关掉它们。
static class Imk60
{
    public const string Id = "imk60";
    public const string Product = "imk60";   // 有线下的 product string
    public const int Vid = 4135, Pid = 1831, LedCount = 90;  // 固件 RGB_MATRIX_LED_COUNT
    public const string Hint = "只支持插线；先关掉 Vial / 网页驱动";
    static bool IsOurName(HidDevice d) { try { return d.GetProductName() == Product; } catch { return false; } }
    /// <summary>
    /// A device with these IDs is accepted only if its product string equals Product.
    /// </summary>
    public static HidDevice? Find() => HidFind.Find(Vid, Pid, 0xFF600061u, null, null, IsOurName);
    /// <summary>
    /// Any exception while searching counts as absent.
    /// </summary>
    public static bool Present() { try { return Find() is not null; } catch { return false; } }
    public static readonly byte[] VialId = { 0x06, 0x00, 0x00, 0x00, 0xE9, 0xBA, 0xB7, 0x02, 0x91, 0x48, 0x6B, 0x1E };
    public static readonly (KeySlot[] Keys, int ledCount, (int dst, int src)[] Follow) Map =
        UnitMap.Load("imk60_map.json");
}
