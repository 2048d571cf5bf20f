using HidSharp;

namespace DeviceBattery;

/// <summary>狼蛛 HERO 68 XS:和 Hero68 同一 USB id,按产品名(K98Proto.Hero68XsName)分。</summary>
internal static class Hero68xs
{
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("hero68xs_map.json");
    public static HidDevice? Find() => HidFind.Find(Hero68.Vid, Hero68.Pid, 0xFF600061, 64,
        where: d => { try { return K98Proto.Hero68XsName(d.GetProductName()); } catch { return false; } });
    public static bool Present() { try { return Find() is not null; } catch { return false; } }
}

/// <summary>达尔优 COOL68 V2 有线 260D:0255,和 Hero 同族的明文 RGB 协议。</summary>
internal static class DareuCool68v2
{
    public const int Vid = 0x260D, Pid = 0x0255;
    public static readonly (KeySlot[], int, (int, int)[]) Map = UnitMap.Load("dareu_cool68v2_map.json");
    public static HidDevice? Find() => HidFind.Find(Vid, Pid, 0xFF600061, 64);
    public static bool Present() { try { return Find() is not null; } catch { return false; } }
}
