/*
 * Lists each supported keyboard as a model record: USB vendor and product IDs, key map name,
 * optional product-name test, optional fixed report ID, optional expected uuid and its board list.
 * The driver and session read these fields to match a device and open it.
 */
using System.Buffers.Binary;
namespace DeviceBattery;

/// <summary>一把 BYTech v3 键盘的型号数据。</summary>
internal sealed record WelnoraByv3Model(string Id, string Title, int Vid, int Pid, string Map, Func<string, bool>? Name = null, byte? FixedRid = null, ulong? Uuid = null, string[] Boards = null!);

internal static partial class WelnoraByv3
{
    /// <summary>
    /// Where entries share a PID, the HERO boards are told apart only by the Name test. aurora65
    /// also accepts an empty name, so its Uuid check is what keeps a 75 PRO from opening as it.
    /// </summary>
    public static readonly WelnoraByv3Model[] Models =
    [
        new("k98pro", "重力星球 K98 Pro", 0x372E, 0x10E5, "k98pro_map", FixedRid: 9, Boards: ["k98pro"]),
        // 极光65 跟极光75 PRO 同一个 PID 0x105C,靠名字和 uuid 分
        new("aurora65", "IPI 极光65", 0x372E, 0x105C, "aurora65_map", Name: x => x.Length == 0 || x.Contains("AURORA65"), Uuid: 0x110000000010, Boards: ["aurora65", "aurora75pro"]),
        new("aurora75pro", "IPI 极光75 PRO", 0x372E, 0x105C, "aurora75pp_map", Name: x => x == "AURORA75PRO", Uuid: 0x110000000040, Boards: ["aurora75pro", "aurora65"]),
        new("aurora75pp", "IPI 极光75 PRO+", 0x372E, 0x10E0, "aurora75pp_map", Name: x => x.Contains("AURORA75"), Boards: ["aurora75pp"]),
        new("hero68he", "狼蛛 HERO 68 HE", 0x372E, 0x103E, "hero68he_map", Name: x => x.Contains("HERO68"), Boards: ["hero68he", "hero84he"]),
        new("hero84he", "狼蛛 HERO 84 HE", 0x372E, 0x103E, "hero84he_map", Name: x => x.Contains("HERO84"), Boards: ["hero84he", "hero68he"]),
        new("hero99he", "狼蛛 HERO 99 HE", 0x372E, 0x103E, "hero99he_map", Name: x => x.Contains("HERO99"), Boards: ["hero99he", "hero84he", "hero68he"]),
    ];
}
