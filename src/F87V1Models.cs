using HidSharp;

namespace DeviceBattery;

// F87V1Link 同族(和 F87 Pro 同一接口,按读回的型号 ID 分)的型号。型号 ID 第一次提交里只有新盟 X75 的 0x25;
// 其余几款的 ID 不在代码里,它们的 IsXxx 认不出任何型号,板子就不会显示为在线。

/// <summary>英菲克 K87(与 F87 Pro 共用坐标图)。</summary>
internal static class InphicK87
{
    public static bool IsK87(int? m) => false;
    public static bool Present() { var d = F87V1.Find(); return d != null && IsK87(F87V1.Model(d)); }
    public static readonly KeySlot[] Keys = CMK87.Load("f87pro_map.json").Item1;
}

/// <summary>迈从 X75 一代。</summary>
internal static class MchoseX75V1
{
    public static bool IsX75V1(int? m) => false;
    public static bool Present() { var d = F87V1.Find(); return d != null && IsX75V1(F87V1.Model(d)); }
    public static readonly KeySlot[] Keys = CMK87.Load("mchose_x75_map.json").Item1;
}

/// <summary>迈从 X75 V2。</summary>
internal static class MchoseX75V2
{
    public static bool IsX75V2(int? m) => false;
    public static bool Present() { var d = F87V1.Find(); return d != null && IsX75V2(F87V1.Model(d)); }
    public static readonly KeySlot[] Keys = CMK87.Load("mchose_x75v2_map.json").Item1;
}

/// <summary>新盟 X75 RGB / 三模 RGB(0x25)。</summary>
internal static class XinmengX75
{
    public static bool IsX75(int? m) => m == 0x25;
    public static bool Present() { var d = F87V1.Find(); return d != null && IsX75(F87V1.Model(d)); }
    public static readonly KeySlot[] Keys = CMK87.Load("xinmeng_x75_map.json").Item1;
}

/// <summary>惠普 GT98。</summary>
internal static class HpGt98
{
    public static bool IsGT98(int? m) => false;
    public static bool Present() { var d = F87V1.Find(); return d != null && IsGT98(F87V1.Model(d)); }
    public static readonly KeySlot[] Keys = CMK87.Load("hp_gt98_map.json").Item1;
}

/// <summary>惠普 GT87。</summary>
internal static class HpGt87
{
    public static bool IsGT87(int? m) => false;
    public static bool Present() { var d = F87V1.Find(); return d != null && IsGT87(F87V1.Model(d)); }
    public static readonly KeySlot[] Keys = CMK87.Load("hp_gt87_map.json").Item1;
}

/// <summary>迈从 K99 一代(F87 Pro 同族接口,用 K99 V2 的坐标图)。</summary>
internal static class K99V1
{
    public static bool IsK99V1(int? m) => false;
    public static HidDevice? Find() { var d = F87V1.Find(); return d != null && IsK99V1(F87V1.Model(d)) ? d : null; }
    public static bool Present() { try { return Find() != null; } catch { return false; } }
}

/// <summary>狼蛛 F3261。</summary>
internal static class WelnoraF3261
{
    public static bool IsF3261(int? m) => false;
    public static HidDevice? Find() { var d = F87V1.Find(); return d != null && IsF3261(F87V1.Model(d)) ? d : null; }
    public static bool Present() { try { return Find() != null; } catch { return false; } }
    public static readonly KeySlot[] Keys = CMK87.Load("welnora_f3261_map.json").Item1;
}
