/*
 * Lists the supported keyboard models. Each entry gives a USB vendor id, a set of product ids, an
 * optional test on the normalized product name, a key-map resource name and related board ids. The
 * N and Has helpers build those name tests.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace DeviceBattery;

/// <summary>HFD 协议键盘的型号表:按 USB 身份收。</summary>
internal static partial class WelnoraHfd
{
    // 规范化后整名相等。
    private static Func<string, bool> N(params string[] s)
    {
        // The names are normalized once. The returned test compares the whole given string against
        // them, so callers pass an already-normalized name, as Matches does.
        var set = s.Select(WelnoraOBHid.Norm).ToArray();
        return x => set.Contains(x);
    }
    /// <summary>
    /// A substring test: any normalized name containing the normalized fragment passes.
    /// </summary>
    private static Func<string, bool> Has(string s) { var w = WelnoraOBHid.Norm(s); return x => x.Contains(w); }

    /// <summary>
    /// These shared board-id lists are spliced into several entries' board arrays.
    /// </summary>
    private static readonly string[] Sonix800A =
        ["f98wired", "nova75", "welnora-s87pro", "welnora-s75pro", "welnora-f108pro", "welnora-l99"];
    private static readonly string[] P8006 = ["x87", "x75pro", "neo108", "langtu-t87"];

    /// <summary>
    /// Fields follow the order the driver reads them: id, title, vendor id, product ids, map name,
    /// name test and boards. Several entries share a vendor/product pair (0x0c45:0x8006 appears in
    /// four), and only their name test tells them apart. The first entry's null test matches on ids
    /// alone, and its boards expand to names such as "f87v2-2748" for each extra product id.
    /// </summary>
    public static readonly WelnoraHfdModel[] Models =
    [
        new("f87v2", "狼蛛 F87 Pro V2", 0x38a6, [0x2710, 0x2748, 0x2736, 0x2711, 0x2746, 0x2737, 0x2712, 0x2738, 0x2747],
            "f87v2_map", null, ["f87v2", .. new[] { 0x2748, 0x2736, 0x2711, 0x2746, 0x2737, 0x2712, 0x2738, 0x2747 }.Select(p => $"f87v2-{p:x4}")]),
        new("f87s", "狼蛛 F87S 8K", 0x38a6, [0x2908], "f87v2_map", Has("F87S"), ["welnora-f87s"]),
        new("nova98", "狼蛛 NOVA98", 0x38a6, [0x272b], "welnora_nova98_map", N("WELNORA NOVA98"), ["welnora-nova98"]),
        new("mini60", "狼蛛 MINI 60 HE", 0x0c45, [0x80b2, 0x80a2, 0x80a1, 0x80b1],
            "welnora_mini60_map", Has("MINI"), ["welnora-mini60", "langtu-t87", "langtu-t87-80a1"]),
        new("f99max", "狼蛛 F99 MAX", 0x0c45, [0x800a], "welnora_f99max_map", N("WELNORA F99 MAX"),
            ["welnora-f99max", "ganss-gs3075t", .. Sonix800A]),
        new("al98pro", "键设宇宙 AL98 PRO", 0x38a6, [0x272d], "yunzii_al98pro_map", Has("AL98"), ["yunzii-al98pro"]),
        new("gs3108t", "高斯 GS3108T Pro", 0x05ac, [0x024f], "ganss_gs3108t_pro_map",
            N("GS3108T-PRO"), ["ganss-gs3108t-pro", "ganss-gs3104t-pro"]),
        new("gs3104t", "高斯 GS3104T Pro", 0x05ac, [0x024f], "ganss_gs3104t_pro_map",
            N("GS3104T PRO", "GS3104T-PRO"), ["ganss-gs3104t-pro", "ganss-gs3108t-pro"]),
        new("gs3075t", "高斯 GS3075T Pro", 0x0c45, [0x800a], "ganss_gs3075t_map",
            N("GS3075T", "GS3075T PRO", "GS3075T-PRO"), ["ganss-gs3075t", "welnora-f99max", .. Sonix800A]),
        // 维咖 NUT87 / NUT75:同一 USB id,按产品名分。
        new("nut87", "维咖 NUT87", 0x0c45, [0x880c], "nut87_map", Has("NUT87"), ["nut87", "nut75"]),
        new("nut75", "维咖 NUT75", 0x0c45, [0x880c], "nut75_map", N("NUT75"), ["nut75", "nut87"]),
        new("sunny75", "imk Sunny75", 0x0c45, [0x8063], "sunny75_map", Has("SUNNY75"), ["imk-sunny75"]),
        new("dk108", "前行者 DK108", 0x0c45, [0x8801], "eweadn_dk108_map",
            N("DK108"), ["dk108"]),
        new("vega108", "维咖 VEGA108", 0x0c45, [0x8802], "vega108_map", N("VEGA108"), ["vega108"]),
        new("x87", "前行者 X87", 0x0c45, [0x8006], "x87_map", N("X87"), P8006),
        new("x75pro", "前行者 X75 Pro", 0x0c45, [0x8006], "x75pro_map", N("X75 Pro"), P8006),
        new("neo108", "首席玩家 NEO108", 0x0c45, [0x8006], "neo108_map", N("NE0108 Gaming Keyboard"), P8006),
        new("neo108iso", "首席玩家 NEO108 ISO", 0x0c45, [0x8007], "neo108iso_map",
            N("NE0108 Gaming Keyboard"), ["neo108-8007"]),
        new("neo108v2", "首席玩家 NEO108 V2", 0x0c45, [0x80c2], "neo108_map",
            N("NEO108-V2"), ["neo108v2"]),
        new("langtu-t87", "狼途 T87", 0x0c45, [0x8006, 0x8008, 0x80a1],
            "f87v2_map", x => Regex.IsMatch(x, "^(LANGTUT87|T87U[LI]TRA|NEWMINET87)USB$"),
            ["langtu-t87", "langtu-t87-8008", "langtu-t87-80a1", "welnora-mini60", .. P8006]),
    ];
}
