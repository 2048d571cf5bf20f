/*
 * Describes several keyboards so they can be found over HID. Each class holds its IDs, a Find that
 * asks HidFind for an interface by VID, PID and the shared vendor usage, optionally filtered by a
 * predicate, and a Present that turns any exception into false. Layout maps are loaded from JSON
 * files when each class is first used. Nut65 and Nut108 prefer interfaces that Nut108Srgb.Wireless
 * rejects and fall back to any match, while the FK680 accepts only an exact product name.
 */
using System.Text.Json.Nodes;

namespace DeviceBattery;

/// <summary>Halo96:按 VID/PID 和厂商自定义 HID 用途找设备。</summary>
internal static class Halo96
{
    /// <summary>
    /// Usage is also the usage value passed by the Nut65, Nut108 and FK680 lookups.
    /// </summary>
    public const int Vid = 0x19F5, Pid = 0x3302; public const uint Usage = 0xFF600061;

    public static HidSharp.HidDevice Find() => HidFind.Find(Vid, Pid, Usage);
    public static bool Present()
    { try { return Find() != null; } catch { return false; } }
    public static readonly (KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra) Map =
        UnitMap.Load("halo96v2_map.json");
}

/// <summary>Nut65:151 颗灯,带底灯条。优先找名字里不带 WIRELESS 的接口。</summary>
internal static class Nut65Srgb
{
    public const int Vid = 0x342D, Pid = 0xE51A, LedCount = 151;
    /// <summary>
    /// A wired interface wins when one exists. Otherwise any interface matching VID, PID and usage
    /// is taken.
    /// </summary>
    public static HidSharp.HidDevice Find() =>
        HidFind.Find(Vid, Pid, Halo96.Usage, null, null, d => !Nut108Srgb.Wireless(d))
        ?? HidFind.Find(Vid, Pid, Halo96.Usage);
    public static bool Present()
    { try { return Find() != null; } catch { return false; } }
    public static readonly (KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra) Map =
        UnitMap.Load("nut65_srgb_map.json");
    /// <summary>
    /// Read from the same map file as Map, so the strip and key layout stay consistent.
    /// </summary>
    public static readonly (int Start, double[] X) Strip = UnitMap.Strip("nut65_srgb_map.json");
}

/// <summary>Nut108:230 颗灯。优先找名字里不带 WIRELESS 的接口。</summary>
internal static class Nut108Srgb
{
    public const int Vid = 0x342D, Pid = 0xE554, LedCount = 230;
    /// <summary>
    /// If the product name cannot be read, the interface counts as not wireless and passes the
    /// wired-first filter.
    /// </summary>
    public static bool Wireless(HidSharp.HidDevice d)
    { try { return (d.GetProductName() ?? "").ToUpperInvariant().Contains("WIRELESS"); } catch { return false; } }
    /// <summary>
    /// The first search accepts only interfaces that Wireless rejects; the second accepts any
    /// match.
    /// </summary>
    public static HidSharp.HidDevice Find() =>
        HidFind.Find(Vid, Pid, Halo96.Usage, null, null, d => !Wireless(d))
        ?? HidFind.Find(Vid, Pid, Halo96.Usage);                      // 找不到就不按名字筛
    public static bool Present()
    { try { return Find() != null; } catch { return false; } }
    public static readonly (KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra) Map =
        UnitMap.Load("nut108_srgb_map.json");
}

/// <summary>BLOCKBOY FK680ProV2:110 颗灯,要刷 Peldera 固件才支持实时灯效。按产品名认设备。</summary>
internal static class BlockboyFK680
{
    public const string Id = "blockboy-fk680prov2";
    public const string Product = "FK680ProV2";
    public const int Vid = 0xFEED, Pid = 0x6060, LedCount = 110;
    public const string Hint = "只支持插线；需要先刷 Peldera 固件（固件和刷机说明在 Peldera 群文件，或找作者要），原厂固件不支持实时灯效；刷之前先关掉 VIA 网页";
    public const string StockHint = "这把 FK680 Pro V2 还是原厂固件，不支持实时灯效：需要先刷 Peldera 固件（固件和说明在 Peldera 群文件，或找作者要），刷之前先关掉 VIA 网页";
    /// <summary>
    /// Volatile so that a write from one thread is seen by readers on other threads without
    /// locking.
    /// </summary>
    public static volatile string Issue;
    /// <summary>
    /// The match is an exact, case-sensitive equality, so a null or differently cased name does not
    /// match.
    /// </summary>
    private static bool IsOurName(HidSharp.HidDevice d)
    { try { return d.GetProductName() == Product; } catch { return false; } }
    /// <summary>
    /// Only an exact product-name match is accepted. A failed name read counts as no match.
    /// </summary>
    public static HidSharp.HidDevice Find() => HidFind.Find(Vid, Pid, Halo96.Usage, null, null, IsOurName);
    public static bool Present()
    { try { return Find() != null; } catch { return false; } }
    public static readonly string[] StripNotes =
    {
        "底灯是键盘底下的一圈 40 颗灯（要刷 Peldera 固件）。跟随灯效：每颗取离它最近的按键颜色，灯效会往外沿延伸一圈；其他模式由 Peldera 实时生成。",
        "按键灯在上面单独开关，底灯把模式选「关」就灭。只走实时灯效、不写进键盘，停止播放后键盘回到自己的灯效。",
    };
    public static readonly (KeySlot[] Keys, int LedCount, (int FromSlot, int ToSlot)[] Extra) Map =
        UnitMap.Load("blockboy_fk680prov2_map.json");
}
