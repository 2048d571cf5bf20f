using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// QMK / VIA 型号表：one model is just data, one function reads it.
/// 加新型号:往 All 里加一行。
/// </summary>
static class QVModels
{
    // ── build ──
    private static readonly string[] WinMac = { "Win 默认层", "Win Fn 层", "Mac 默认层", "Mac Fn 层" };
    /// <summary>
    /// Mac layers come first; models using this order have Mac layers 0 and 1 and base layers 2
    /// then 0.
    /// </summary>
    private static readonly string[] MacWin = { "Mac 默认层", "Mac Fn 层", "Win 默认层", "Win Fn 层" };
    /// <summary>
    /// Each PID array here feeds both Pids and PerPid, which keeps the pause ids in step with the
    /// PID list.
    /// </summary>
    private static readonly int[] MadPids = { 0x1054, 0x11C2, 0x1202, 0x1055, 0x1056, 0x105D, 0x1121, 0x1122 };
    private static readonly int[] Rs6Pids = { 0x11B9, 0x109C, 0x109D, 0x109E, 0x1162, 0x1163, 0x1164, 0x11E8, 0x11E9, 0x11EA, 0x11EB, 0x11B8, 0x11D6 };
    private static readonly int[] Rs6AirPids = { 0x1209, 0x11D0, 0x125B, 0x125C };
    private static readonly int[] Rs8AirPids = { 0x12A0, 0x12A1, 0x1351 };
    private static readonly int[] NanoPids = { 0x10A3, 0x10C5 };
    public static readonly string[] MacWin5 = { "Mac 默认层", "Win 默认层", "Mac Fn 层", "Win Fn 层", "功能层" };

    // ── Keychron 目录 ──
    public static readonly QVModel[] KeychronCatalog =
    {
        Kc(0x0530, "Keychron C3 PRO 8K ANSI", "Keychron C3 Pro 8K", 6, 17),
        Kc(0x0531, "Keychron C3 PRO 8K ISO", "Keychron C3 Pro 8K", 6, 17),
        Kc(0x0EA0, "Keychron K10 HE ANSI", "Keychron K10 HE", 6, 21),
        Kc(0x0EA1, "Keychron K10 HE ISO", "Keychron K10 HE", 6, 21),
        Kc(0x0AA0, "Keychron K10 MAX ANSI", "Keychron K10 Max", 6, 20),
        Kc(0x0A00, "Keychron K17 MAX ANSI 旋钮", "Keychron K17 Max", 6, 20),
        Kc(0x0A01, "Keychron K17 MAX ISO 旋钮", "Keychron K17 Max", 6, 20),
        Kc(0x0A10, "Keychron K1 MAX ANSI", "Keychron K1 Max", 6, 17),
        Kc(0x0A11, "Keychron K1 MAX ISO", "Keychron K1 Max", 6, 17),
        Kc(0x0E20, "Keychron K2 HE ANSI", "Keychron K2 HE", 6, 16),
        Kc(0x0E21, "Keychron K2 HE ISO", "Keychron K2 HE", 6, 16),
        Kc(0x0A20, "Keychron K2 MAX ANSI", "Keychron K2 Max", 6, 16),
        Kc(0x0A21, "Keychron K2 MAX ISO", "Keychron K2 Max", 6, 16),
        Kc(0x0D20, "Keychron K2 VERSION 3 ANSI", "Keychron K2 Version 3", 6, 16),
        Kc(0x0D21, "Keychron K2 VERSION 3 ISO", "Keychron K2 Version 3", 6, 16),
        Kc(0x0D30, "Keychron K3 VERSION 3 ANSI", "Keychron K3 Version 3", 6, 16),
        Kc(0x0D31, "Keychron K3 VERSION 3 ISO", "Keychron K3 Version 3", 6, 16),
        Kc(0x0E40, "Keychron K4 HE ANSI", "Keychron K4 HE", 6, 19),
        Kc(0x0E41, "Keychron K4 HE ISO", "Keychron K4 HE", 6, 19),
        Kc(0x0A50, "Keychron K5 MAX ANSI", "Keychron K5 Max", 6, 21),
        Kc(0x0A51, "Keychron K5 MAX ISO", "Keychron K5 Max", 6, 21),
        Kc(0x0E80, "Keychron K8 HE ANSI", "Keychron K8 HE", 6, 16),
        Kc(0x0E81, "Keychron K8 HE ISO", "Keychron K8 HE", 6, 16),
        Kc(0x0A80, "Keychron K8 MAX ANSI", "Keychron K8 Max", 6, 17),
        Kc(0x0280, "Keychron K8 PRO ANSI", "Keychron K8 Pro", 6, 17),
        Kc(0x01A1, "Keychron Q10 ANSI 旋钮", "Keychron Q10", 6, 16),
        Kc(0x01A3, "Keychron Q10 ISO 旋钮", "Keychron Q10", 6, 16),
        Kc(0x01D1, "Keychron Q12 ANSI 旋钮", "Keychron Q12", 6, 18),
        Kc(0x01D3, "Keychron Q12 ISO 旋钮", "Keychron Q12", 6, 18),
        Kc(0x08C3, "Keychron Q12 MAX ANSI 旋钮", "Keychron Q12 Max", 6, 19),
        Kc(0x08C4, "Keychron Q12 MAX ISO 旋钮", "Keychron Q12 Max", 6, 19),
        Kc(0x0B10, "Keychron Q1 HE ANSI 旋钮", "Keychron Q1 HE", 6, 15),
        Kc(0x0B11, "Keychron Q1 HE ISO 旋钮", "Keychron Q1 HE", 6, 15),
        Kc(0x0106, "Keychron Q1V2 ANSI", "Keychron Q1", 6, 16),
        Kc(0x0107, "Keychron Q1V2 ANSI 旋钮", "Keychron Q1", 6, 16),
        Kc(0x0108, "Keychron Q1V2 ISO", "Keychron Q1", 6, 16),
        Kc(0x0109, "Keychron Q1V2 ISO 旋钮", "Keychron Q1", 6, 16),
        Kc(0x0110, "Keychron Q2 ANSI", "Keychron Q2", 5, 15, true),
        Kc(0x0111, "Keychron Q2 ANSI 旋钮", "Keychron Q2", 5, 15, true),
        Kc(0x0112, "Keychron Q2 ISO", "Keychron Q2", 5, 15, true),
        Kc(0x0113, "Keychron Q2 ISO 旋钮", "Keychron Q2", 5, 15, true),
        Kc(0x0820, "Keychron Q2 MAX ANSI 旋钮", "Keychron Q2 Max", 5, 15, true),
        Kc(0x0821, "Keychron Q2 MAX ISO 旋钮", "Keychron Q2 Max", 5, 15, true),
        Kc(0x0120, "Keychron Q3 ANSI", "Keychron Q3", 6, 16),
        Kc(0x0121, "Keychron Q3 ANSI 旋钮", "Keychron Q3", 6, 16),
        Kc(0x0122, "Keychron Q3 ISO", "Keychron Q3", 6, 16),
        Kc(0x0123, "Keychron Q3 ISO 旋钮", "Keychron Q3", 6, 16),
        Kc(0x0B30, "Keychron Q3 HE ANSI 旋钮", "Keychron Q3 HE", 6, 16),
        Kc(0x0B31, "Keychron Q3 HE ISO 旋钮", "Keychron Q3 HE", 6, 16),
        Kc(0x0830, "Keychron Q3 MAX ANSI 旋钮", "Keychron Q3 Max", 6, 17),
        Kc(0x0831, "Keychron Q3 MAX ISO 旋钮", "Keychron Q3 Max", 6, 17),
        Kc(0x0140, "Keychron Q4 ANSI", "Keychron Q4", 5, 14, true),
        Kc(0x0142, "Keychron Q4 ISO", "Keychron Q4", 5, 14, true),
        Kc(0x0150, "Keychron Q5 ANSI", "Keychron Q5", 6, 18),
        Kc(0x0151, "Keychron Q5 ANSI 旋钮", "Keychron Q5", 6, 18),
        Kc(0x0152, "Keychron Q5 ISO", "Keychron Q5", 6, 18),
        Kc(0x0153, "Keychron Q5 ISO 旋钮", "Keychron Q5", 6, 18),
        Kc(0x0B50, "Keychron Q5 HE ANSI 旋钮", "Keychron Q5 HE", 6, 19),
        Kc(0x0B51, "Keychron Q5 HE ISO 旋钮", "Keychron Q5 HE", 6, 19),
        Kc(0x0850, "Keychron Q5 MAX ANSI 旋钮", "Keychron Q5 Max", 6, 19),
        Kc(0x0851, "Keychron Q5 MAX ISO 旋钮", "Keychron Q5 Max", 6, 19),
        Kc(0x0161, "Keychron Q6 ANSI 旋钮", "Keychron Q6", 6, 20),
        Kc(0x0163, "Keychron Q6 ISO 旋钮", "Keychron Q6", 6, 20),
        Kc(0x01B1, "Keychron Q65 ANSI 旋钮", "Keychron Q65", 5, 16, true),
        Kc(0x0B60, "Keychron Q6 HE ANSI 旋钮", "Keychron Q6 HE", 6, 21),
        Kc(0x0B61, "Keychron Q6 HE ISO 旋钮", "Keychron Q6 HE", 6, 21),
        Kc(0x0860, "Keychron Q6 MAX ANSI 旋钮", "Keychron Q6 Max", 6, 20),
        Kc(0x0861, "Keychron Q6 MAX ISO 旋钮", "Keychron Q6 Max", 6, 20),
        Kc(0x0880, "Keychron Q8 MAX ANSI 旋钮", "Keychron Q8 Max", 5, 15, true, new[] { 16 }),
        Kc(0x0310, "Keychron V1 ANSI", "Keychron V1", 6, 16),
        Kc(0x0311, "Keychron V1 ANSI 旋钮", "Keychron V1", 6, 16),
        Kc(0x0312, "Keychron V1 ISO", "Keychron V1", 6, 16),
        Kc(0x0313, "Keychron V1 ISO 旋钮", "Keychron V1", 6, 16),
        Kc(0x0913, "Keychron V1 MAX ANSI 旋钮", "Keychron V1 Max", 6, 16),
        Kc(0x0914, "Keychron V1 MAX ISO 旋钮", "Keychron V1 Max", 6, 16),
        Kc(0x0320, "Keychron V2 ANSI", "Keychron V2", 5, 15, true),
        Kc(0x0321, "Keychron V2 ANSI 旋钮", "Keychron V2", 5, 15, true),
        Kc(0x0323, "Keychron V2 ISO 旋钮", "Keychron V2", 5, 15, true),
        Kc(0x0330, "Keychron V3 ANSI", "Keychron V3", 6, 16),
        Kc(0x0331, "Keychron V3 ANSI 旋钮", "Keychron V3", 6, 16),
        Kc(0x0332, "Keychron V3 ISO", "Keychron V3", 6, 16),
        Kc(0x0333, "Keychron V3 ISO 旋钮", "Keychron V3", 6, 16),
        Kc(0x0933, "Keychron V3 MAX ANSI 旋钮", "Keychron V3 Max", 6, 17),
        Kc(0x0934, "Keychron V3 MAX ISO 旋钮", "Keychron V3 Max", 6, 17),
        Kc(0x0340, "Keychron V4 ANSI", "Keychron V4", 5, 14, true),
        Kc(0x0342, "Keychron V4 ISO", "Keychron V4", 5, 14, true),
        Kc(0x0350, "Keychron V5 ANSI", "Keychron V5", 6, 18),
        Kc(0x0351, "Keychron V5 ANSI 旋钮", "Keychron V5", 6, 18),
        Kc(0x0352, "Keychron V5 ISO", "Keychron V5", 6, 18),
        Kc(0x0353, "Keychron V5 ISO 旋钮", "Keychron V5", 6, 18),
        Kc(0x0950, "Keychron V5 MAX ANSI 旋钮", "Keychron V5 Max", 6, 19),
        Kc(0x0951, "Keychron V5 MAX ISO 旋钮", "Keychron V5 Max", 6, 19),
        Kc(0x0360, "Keychron V6 ANSI", "Keychron V6", 6, 20),
        Kc(0x0361, "Keychron V6 ANSI 旋钮", "Keychron V6", 6, 20),
        Kc(0x0362, "Keychron V6 ISO", "Keychron V6", 6, 20),
        Kc(0x0363, "Keychron V6 ISO 旋钮", "Keychron V6", 6, 20),
        Kc(0x0960, "Keychron V6 MAX ANSI 旋钮", "Keychron V6 Max", 6, 21),
        Kc(0x0961, "Keychron V6 MAX ISO 旋钮", "Keychron V6 Max", 6, 21),
    };

    /// <summary>
    /// Field initializers run in textual order, so KeychronCatalog, WinMac, MacWin and the PID
    /// arrays must stay above this field. If KeychronCatalog were declared below it, Concat would
    /// receive null and type initialization would throw. The self-test reads All[0] and All[2] by
    /// index, so NUT108 and FK680 must keep those positions.
    /// </summary>
    public static readonly QVModel[] All = new QVModel[]
    {
        new()
        {
            // NUT108 must stay first, because the self-test reads it as All[0].
            Id = "nut108", Title = "维咖 NUT108", Vid = 0x342D, Pids = new[] { 0xE554 }, Flavor = QVFlavor.Qmk,
            Rows = 7, Cols = 21,
            LayerNames = WinMac.Append("系统层(只读)").ToArray(), MacLayers = new[] { 2, 3 }, FnLayers = Fn13,
            BaseLayers = new[] { 0, 2 }, ReadOnlyLayers = new[] { 4 },
            ProductNot = new[] { "WIRELESS" }, Table = QVTables.T["nut108"],
            Pause = new[] { "nut108" },
            Confidence = "90%:标准 VIA v12,矩阵来自我们固件 keyboard.json",
        },
        new()
        {
            Id = "nut65", Title = "维咖 NUT65", Vid = 0x342D, Pids = new[] { 0xE51A }, Flavor = QVFlavor.Qmk,
            Rows = 6, Cols = 15,
            LayerNames = WinMac.Append("系统层(只读)").ToArray(), MacLayers = new[] { 2, 3 }, FnLayers = Fn13,
            BaseLayers = new[] { 0, 2 }, ReadOnlyLayers = new[] { 4 },
            ProductNot = new[] { "WIRELESS" }, Table = QVTables.T["nut65"],
            Pause = new[] { "nut65" },
            Confidence = "85%:同 NUT108,固件没上过真机",
        },
        new()
        {
            Id = "fk680prov2", Title = "方块男孩 FK680 Pro V2", Vid = 0xFEED, Pids = new[] { 0x6060 }, Flavor = QVFlavor.Qmk,
            Rows = 5, Cols = 15,
            LayerNames = new[] { "默认层", "Fn 层", "层 3(只读)", "层 4" },
            FnLayers = new() { [1] = 0 },
            BaseLayers = new[] { 0 }, ReadOnlyLayers = new[] { 2 },
            Product = new[] { "FK680ProV2" }, Table = QVTables.T["fk680"],
            Pause = new[] { "blockboy-fk680prov2" },
            Confidence = "Peldera 固件 85% / 原厂固件 60%(VIA 9 老键码,只改普通键;特殊键名字可能不准)",
        },
        new()
        {
            Id = "halo96v2", Title = "NuPhy Halo96 V2", Vid = 0x19F5, Pids = new[] { 0x3302 }, Flavor = QVFlavor.Qmk,
            Rows = 6, Cols = 21,
            LayerNames = MacWin.Concat(new[] { "功能层", "层 6", "层 7", "层 8" }).ToArray(),
            MacLayers = new[] { 0, 1 }, FnLayers = Fn13, BaseLayers = new[] { 2, 0 },
            Table = QVTables.T["halo96"],
            Pause = new[] { "halo96" },
            Confidence = "75%:第三方 SRGB 固件,层数以 0x11 为准",
        },
        new()
        {
            Id = "q6ultra", Title = "Keychron Q6 Ultra", Vid = 0x3434, Pids = new[] { 0x1260 }, Flavor = QVFlavor.Keychron,
            Rows = 6, Cols = 20,
            LayerNames = MacWin, MacLayers = new[] { 0, 1 }, FnLayers = Fn13, BaseLayers = new[] { 2, 0 },
            Product = new[] { "Q6 Ultra" }, Table = QVTables.T["q6ultra"],
            SaveDelay = 2,
            Pause = new[] { "q6ultra" },
            Confidence = "80%:ZMK launcher 照搬 VIA,矩阵 6×20 来自 ZMK overlay",
        },
        new()
        {
            Id = "z5ultra", Title = "渴创 Z5 Ultra", Vid = 0x3434, Pids = new[] { 0x042E }, Flavor = QVFlavor.Keychron,
            Rows = 6, Cols = 19, ColsAlt = new[] { 20, 21 },
            LayerNames = MacWin, MacLayers = new[] { 0, 1 }, FnLayers = Fn13, BaseLayers = new[] { 2, 0 },
            Product = new[] { "Z5" }, ProductNot = new[] { "Link" }, Table = QVTables.T["z5ultra"],
            Trust = false,
            SaveDelay = 2,
            Pause = new[] { "z5ultra", "z5ultra-24g" },
            Confidence = "70%:源码没公开,键位借 Q5 Max,列数连上时用 04 单读挑,按键码对位",
        },
        new()
        {
            Id = "k15max", Title = "Keychron K15 Max", Vid = 0x3434, Pids = new[] { 0x0AF0 }, Flavor = QVFlavor.Keychron,
            Rows = 6, Cols = 16,
            LayerNames = MacWin, MacLayers = new[] { 0, 1 }, FnLayers = Fn13, BaseLayers = new[] { 2, 0 },
            Product = new[] { "K15 Max" }, Table = QVTables.T["k15max"],
            Pause = new[] { "k15max" },
            Confidence = "80%:QMK keychron 分支,via_json 6×16",
        },
        new()
        {
            Id = "k15max-iso", Title = "Keychron K15 Max ISO", Vid = 0x3434, Pids = new[] { 0x0AF1 }, Flavor = QVFlavor.Keychron,
            Rows = 6, Cols = 16,
            LayerNames = MacWin, MacLayers = new[] { 0, 1 }, FnLayers = Fn13, BaseLayers = new[] { 2, 0 },
            Product = new[] { "K15 Max" }, Table = QVTables.T["k15max-iso"],
            Pause = new[] { "k15max-iso" },
            Confidence = "80%:同 K15 Max",
        },
        new()
        {
            Id = "qinglongjt", Title = "SKN 青龙·惊碳", Vid = 0x362D, Pids = new[] { 0x1329 }, Flavor = QVFlavor.Keychron,
            Rows = 6, Cols = 19, ColsAlt = new[] { 20 },
            LayerNames = MacWin, MacLayers = new[] { 0, 1 }, FnLayers = Fn13, BaseLayers = new[] { 2, 0 },
            Product = new[] { "QingLong JT" }, Table = QVTables.T["qinglongjt"],
            SaveDelay = 2,
            Pause = new[] { "qinglongjt", "qinglongjt-24g" },
            Confidence = "70%:Keychron Ultra 方案,矩阵按固件 A8 06 灯号表 6×19,04 单读核对列数",
        },
        Atk("edge63", "ATK Edge 63HE", 5, 14, new[] { 0x113B, 0x113C, 0x113D, 0x1168, 0x1169, 0x116A, 0x12B5, 0x135F }, QVTables.T["edge63"]),
        Atk("rs7v2", "ATK RS7 V2", 6, 15, new[] { 0x1174, 0x11AD, 0x11AF, 0x11DF, 0x11DA, 0x11BA, 0x11A8, 0x1220, 0x1339, 0x1257, 0x1336,
            0x1258, 0x1318, 0x1221, 0x122B, 0x1295, 0x1335, 0x1197, 0x1198, 0x11AE, 0x11B0 }, QVTables.T["rs7v2"]),
        Atk("fuzzy60v2", "ATK FUZZY 60 V2", 5, 14, new[] { 0x1267, 0x125D }, QVTables.T["fuzzy60v2"]),
        Atk("hex80", "ATK x QK Hex80", 6, 17, new[] { 0x1176, 0x1177, 0x1250 }, QVTables.T["hex80"]),
        Atk("atk-rs6plus", "ATK RS6 Plus", 5, 15, new[] { 0x120F }, QVTables.T["rs6plus"]),
        Atk("atk-fuzzy63v2", "梵塔 FUZZY 63 V2", 5, 15, new[] { 0x12A6 }, QVTables.T["fuzzy63v2"]),
        Atk("atk-rs6v2", "ATK RS6 V2", 5, 16, new[] { 0x1330 }, QVTables.T["rs6v2"]),
        Atk("atk-rs6", "ATK RS6", 5, 15, Rs6Pids, QVTables.T["rs6plus"]),
        Atk("atk-rs6air", "ATK RS6 Air", 5, 15, Rs6AirPids, QVTables.T["rs6plus"]),
        Atk("atk-rs8air", "ATK RS8 Air", 6, 17, Rs8AirPids, QVTables.T["rs8air"]),
        new()
        {
            Id = "mad60he", Title = "美加狮 MAD 60 HE", Vid = 0x373B, Pids = MadPids, Flavor = QVFlavor.Duckbread,
            Rows = 5, Cols = 14,
            LayerNames = WinMac, MacLayers = new[] { 2, 3 }, FnLayers = Fn13, BaseLayers = new[] { 0, 2 },
            Product = new[] { "MAD60" }, NewKeycodes = true, Table = QVTables.T["mad60he"],
            Trust = false, FixedLayers = 4, Advanced = 16, Encoders = false,
            Pause = PerPid("mad60he", MadPids, false),
            Note = "只支持插线;用前关掉 FGG HUB 网页",
            Confidence = "85%:有官方 HUB 抓包 + OpenMAD 同控制器实机",
        },
        new()
        {
            Id = "atk-rs7v1", Title = "ATK RS7 一代", Vid = 0x373B, Pids = new[] { 0x1044 }, Flavor = QVFlavor.Duckbread,
            Rows = 6, Cols = 16,
            LayerNames = WinMac, MacLayers = new[] { 2, 3 }, FnLayers = Fn13, BaseLayers = new[] { 0, 2 },
            NewKeycodes = true, Table = QVTables.T["rs7v1"],
            Trust = false, FixedLayers = 4, Advanced = 16, Encoders = false,
            Pause = new[] { "atk-rs7v1" },
            Note = "只支持插线;用前关掉 ATK HUB 网页",
            Confidence = "75%:6×16 来自 ATK HUB 配置,没实物",
        },
        new()
        {
            Id = "nano68-ll", Title = "美加狮 NANO68", Vid = 0x373B, Pids = NanoPids, Flavor = QVFlavor.Duckbread,
            Rows = 5, Cols = 15,
            LayerNames = WinMac, MacLayers = new[] { 2, 3 }, FnLayers = Fn13, BaseLayers = new[] { 0, 2 },
            Product = new[] { "NANO68" }, NewKeycodes = true, Table = QVTables.T["nano68ll"],
            Trust = false, FixedLayers = 4, Advanced = 16, Encoders = false,
            Pause = PerPid("nano68-ll", NanoPids, false),
            Note = "只支持插线;用前关掉 FGG HUB 网页",
            Confidence = "70%:5×15 来自老 FGG HUB 配置,键位借 MAD 68 HE 老款,没实物",
        },
    }.Concat(KeychronCatalog).ToArray();

    /// <summary>
    /// This is a property, not a field, so each model gets its own dictionary and it can be used
    /// regardless of initializer order. It maps layer 1 to 0 and layer 3 to 2. The self-test
    /// requires both sides to be below LayerNames.Length.
    /// </summary>
    private static Dictionary<int, int> Fn13 => new() { [1] = 0, [3] = 2 };

    /// <summary>
    /// 每个 PID 一个挂起 id;firstPlain 时首个 PID 直接用 tag 本身。
    /// </summary>
    private static string[] PerPid(string tag, int[] pids, bool firstPlain) =>
        new[] { tag }.Concat(pids.Select((p, i) => i == 0 && firstPlain ? tag : $"{tag}-{p:x4}")).Distinct().ToArray();

    /// <summary>
    /// Every ATK model shares VID 0x373B, the Bityuan dialect, Win-first layers, four fixed layers
    /// and 20 advanced entries. The first PID reuses the bare id as its pause id: "atk-rs8air" with
    /// 0x12A0, 0x12A1 and 0x1351 gives "atk-rs8air", "atk-rs8air-12a1" and "atk-rs8air-1351".
    /// </summary>
    private static QVModel Atk(string id, string title,
        int rows, int cols, int[] pids, string table) =>
        new()
        {
            Id = id, Title = title, Vid = 0x373B, Pids = pids, Flavor = QVFlavor.Bityuan,
            Rows = rows, Cols = cols,
            LayerNames = WinMac, MacLayers = new[] { 2, 3 }, FnLayers = Fn13,
            BaseLayers = new[] { 0, 2 }, OutLen = null, NewKeycodes = true, Table = table,
            Trust = false,
            FixedLayers = 4,  // 固件层数就是 4
            Advanced = 20,

            Encoders = false, // 没有旋钮
            Pause = PerPid(id, pids, true),
            Note = "只支持插线;只改当前板载档,用前关掉 ATK HUB 网页",
            Confidence = "协议 85% / 整体 70%:ATK HUB 3.2.28 / 3.2.33 静态,没有任何 BITYUAN 改键抓包或实测",
        };

    /// <summary>
    /// The id is the PID as four lowercase hex digits, so 0x0880 becomes "keychron-tuner-0880". The
    /// table lookup and the pause id use the same string, and the self-test rebuilds it the same
    /// way. Setting five switches to MacWin5, with Mac layers 0 and 2, Fn 2→0 and 3→1, and base
    /// layers 1 then 0. Only a null colsAlt gives the 75% text; an empty array still gives the 65%
    /// one.
    /// </summary>
    private static QVModel Kc(int pid, string title, string product, int rows, int cols, bool five = false, int[] colsAlt = null)
    {
        var id = $"keychron-tuner-{pid:x4}";
        return new QVModel
        {
            Id = id, Title = title, Vid = 0x3434, Pids = new[] { pid },
            Flavor = QVFlavor.Keychron,
            Rows = rows, Cols = cols, ColsAlt = colsAlt ?? Array.Empty<int>(),
            LayerNames = five ? MacWin5 : MacWin,
            MacLayers = five ? new[] { 0, 2 } : new[] { 0, 1 },
            FnLayers = five ? new() { [2] = 0, [3] = 1 } : Fn13,
            BaseLayers = five ? new[] { 1, 0 } : new[] { 2, 0 },
            Product = new[] { product }, Table = QVTables.T[id],
            Pause = new[] { id },
            Confidence = colsAlt == null ? "75%:Keychron 官方 QMK 2025q3 源码矩阵 / 层序,没实物" : "65%:固件 matrix_pins 和 VIA json 列数不一致,连上时用 04 单读挑",
        };
    }

    // ── 方法 ──

    private static string Norm(string s) => (s ?? "").Replace(" ", "").ToUpperInvariant();

    /// <summary>
    /// Exclusions are checked first, so a ProductNot hit rejects the name even when Product
    /// matches. Both sides drop spaces and upper-case, so "NANO 68" matches "NANO68", and "NUT108
    /// 2.4G WIRELESS" is refused because it contains "WIRELESS". An empty Product list accepts any
    /// name that no exclusion hits.
    /// </summary>
    public static bool ProductOK(QVModel m, string name)
    {
        var n = Norm(name);
        if (m.ProductNot.Any(x => n.Contains(Norm(x)))) return false;
        return m.Product.Length == 0 || m.Product.Any(x => n.Contains(Norm(x)));
    }

    // ── 离线自测 ──
    public static List<string> SelfTest()
    {
        // These bounds decide which test packets pass. 4 layers × 5 rows × 14 cols × 2 bytes =
        // 560, so 0x12 at offset 0x0214 = 532 with 28 bytes ends exactly at 560 and passes, while
        // offset 0x0224 = 548 does not. With a macro size of 100, 0x0E at 72 + 28 = 100 passes and
        // at 80 it does not. 0x04 with layer 4, row 5 or col 14 is one past each limit.
        var ctx = new QVCtx { Layers = 4, Rows = 5, Cols = 14, MacroSize = 100, Advanced = 16 };
        var d = new List<string>();

        byte[] B(int[] fg) => fg.Select(x => (byte)x).ToArray();
        bool Allowed(byte[] b, QVFlavor f = QVFlavor.Qmk) =>
            QmkVia.Check(QmkVia.Pkt(b), f, ctx) == null;

        // 该放行的应该放行,该拦的应该拦,少一个都不行
        foreach (var b in new[] { B(new[]{1}), B(new[]{17}), B(new[]{12}), B(new[]{13}),
            B(new[]{18,0,0,28}), B(new[]{18,2,20,28}), B(new[]{4,3,4,13}),
            B(new[]{5,0,0,0,0,4}), B(new[]{5,1,2,3,8,6}), B(new[]{5,0,0,0,0,168}),
            B(new[]{5,0,0,0,0,1}), B(new[]{5,0,0,0,0,0}), B(new[]{14,0,72,28}), B(new[]{20,3,3,0}) })
            if (!Allowed(b)) d.Add("该放行的被拦:" + QmkVia.Hex(b, 8));
        // Each packet here must be refused under both Qmk and Bityuan. A command that only Bityuan
        // accepts, such as 0x1E or 02 96 23, cannot be listed here.
        foreach (var b in new[] { B(new[]{6}), B(new[]{10}), B(new[]{11}), B(new[]{16}), B(new[]{19,0,0,28}),
            B(new[]{21,0,0,1,0,4}),
            B(new[]{15,0,0,1,0}),
            B(new[]{3,2,0}), B(new[]{7,3,1,0}), B(new[]{8,3,1}), B(new[]{9}), B(new[]{34}), B(new[]{36,0,1,255,0,0}), B(new[]{38}), B(new[]{160}),
            B(new[]{168,6,0,255,255,255}),
            B(new[]{171}),
            B(new[]{254,0}),
            B(new[]{29,0,0,1,1,1,1}), B(new[]{32,1,0,0,1}),
            B(new[]{18,0,0,29}), B(new[]{18,2,36,28}), B(new[]{14,0,80,28}), B(new[]{4,4,0,0}), B(new[]{4,0,5,0}), B(new[]{4,0,0,14}),
            B(new[]{5,0,0,0,124,0}), B(new[]{5,0,0,0,124,3}), B(new[]{5,0,0,0,82,33}),
            B(new[]{5,0,0,0,32,4}), B(new[]{5,0,0,0,0,205}), B(new[]{5,0,0,0,0,165}),
            B(new[]{5,0,0,0,1,224}), B(new[]{5,4,0,0,0,4}), B(new[]{2,3,0}), B(new[]{2,150,21}),
            B(new[]{2,150,19}), B(new[]{153}) })
            if (Allowed(b) || Allowed(b, QVFlavor.Bityuan)) d.Add("该拦的放行了:" + QmkVia.Hex(b, 8));
        if (!Allowed(B(new[]{2,150,35}), QVFlavor.Bityuan) || Allowed(B(new[]{2,150,35}), QVFlavor.Duckbread))
            d.Add("02 96 23 只给 BITYUAN");
        // With ctx.Advanced = 16, index bytes 15/15 pass, while 16/16 and the unequal 3/4 must be
        // refused.
        if (!Allowed(B(new[]{2,150,32,0,0,1,15,0,15}), QVFlavor.Duckbread) || Allowed(B(new[]{2,150,32,0,0,1,16,0,16}), QVFlavor.Duckbread)
         || Allowed(B(new[]{2,150,32,0,0,1,3,0,4}), QVFlavor.Duckbread)) d.Add("02 96 20 序号检查");
        if (!Allowed(B(new[]{30,0,0,28}), QVFlavor.Bityuan) || Allowed(B(new[]{30,0,0,28}), QVFlavor.Qmk))
            d.Add("1E 只给 BITYUAN");
        // 0x14 passes for Qmk in the first list but must be refused for Bityuan.
        if (Allowed(B(new[]{20,0,0,1}), QVFlavor.Bityuan)) d.Add("ATK 不该读旋钮");

        // 结构性拦截
        if (QmkVia.Check(new byte[31], QVFlavor.Qmk, ctx) == null
         || QmkVia.Check(QmkVia.Pkt(B(new[]{1, 0,0,0,0,0,0,0,1})), QVFlavor.Qmk, ctx) == null) d.Add("包长 / 尾巴没查");
        // With default flavor and context the layer count is unknown, and a 0x12 read must then be
        // refused.
        if (QmkVia.Check(QmkVia.Pkt(B(new[] { 18, 0, 0, 1 })), default, default) == null) d.Add("层数没读出来就放行了 12");

        // 键位回包
        var good = QmkVia.Pkt(B(new[]{ 18, 0, 28, 28 }));
        // Matches has three outcomes. Ok means the matching reply, even with data after the
        // header. No means the same command at another offset. Unhandled means a command it does
        // not track, such as 0xFF.
        if (QmkVia.Matches(QmkVia.Pkt(B(new[]{18, 0, 28, 28, 0, 41})), good) != QmkVia.Match.Ok) d.Add("12 回包");
        if (QmkVia.Matches(QmkVia.Pkt(B(new[]{18, 0, 56, 28})), good) != QmkVia.Match.No) d.Add("12 偏移不同当成回包");
        if (QmkVia.Matches(QmkVia.Pkt(B(new[]{255, 0, 28, 28})), good) != QmkVia.Match.Unhandled) d.Add("FF 不认");
        var q05 = QmkVia.Pkt(B(new[]{5, 1, 2, 3, 0, 27}));
        // A 05 reply must echo every request byte; 27 against 28 in the last byte gives No.
        if (QmkVia.Matches(q05, q05) != QmkVia.Match.Ok ||
            QmkVia.Matches(QmkVia.Pkt(B(new[]{5, 1, 2, 3, 0, 28})), q05) != QmkVia.Match.No) d.Add("05 回显");

        // 高级键回包
        var mad = QmkVia.Pkt(B(new[]{2, 150, 32, 0, 0, 1, 0, 0, 0}));
        var dg = QmkVia.Pkt(B(new[]{2, 150, 32, 0, 0, 1, 0, 2, 0, 0, 100, 0, 1, 2, 1, 2, 3}));
        // An unsolicited 02 96 14 report must give No, so it is not taken as the reply to a
        // pending 02 96 20.
        if (QmkVia.Matches(dg, mad) != QmkVia.Match.Ok ||
            QmkVia.Matches(QmkVia.Pkt(B(new[]{2, 150, 20, 1})), mad) != QmkVia.Match.No)
            d.Add("高级键回包 / 主动上报 02 96 14 没丢");

        // ── QVKeycode ──
        // 每个必须和 ToMK 互逆:否则写回去的键码不是原格式
        foreach (var (code, mk) in new[]
        {
            ((ushort)0x0000, MKKey.Disabled), ((ushort)0x0001, MKKey.Empty),
            ((ushort)0x0004, MKKey.Key(4, 0)), ((ushort)0x0029, MKKey.Key(41, 0)),
            ((ushort)0x00E0, new MKKey(0x10, 1, 0)), ((ushort)0x00E7, new MKKey(0x10, 0x80, 0)),
            ((ushort)0x0806, MKKey.Key(6, 8)), ((ushort)0x0329, MKKey.Key(41, 3)),
            ((ushort)0x1104, MKKey.Key(4, 16)), ((ushort)0x1A06, MKKey.Key(6, 160)),
            ((ushort)0x02E0, new MKKey(0x10, 3, 0)),
            ((ushort)0x00A8, MKKey.Media(0xE2)), ((ushort)0x00AE, MKKey.Media(0xCD)),
            ((ushort)0x00AD, MKKey.Media(0xB7)), ((ushort)0x00BD, MKKey.Media(0x6F)),
        })
        { if (QVKeycode.ToMK(code, true) != mk) d.Add($"ToMK {code:X4} = {QVKeycode.ToMK(code, true)}");
          // ToMK and FromMK must invert each other, and every code here must be writable.
          int? r = QVKeycode.FromMK(mk); if (r != code) d.Add($"FromMK → {code:X4} 错"); if (!QVKeycode.Writable(code)) d.Add($"{code:X4} 应可写"); }
        foreach (ushort bad in new ushort[] { 0x7C00, 0x7C01, 0x7C03, 0x5221, 0x5223, 0x2004, 0x4104,
                                    0x7700, 0x7800, 0x7E05, 0x00CD, 0x00A5, 0x01E0, 0x00C2, 0x0100, 0x8000 })
            if (QVKeycode.Writable(bad)) d.Add($"{bad:X4} 不该可写");
        // The second argument selects the keycode numbering. Under true, 0x7C00 maps to
        // Special(0x38); under false, 0x5C00 maps to the same value.
        if (QVKeycode.ToMK(0x5221, true).Type != 0xF0 || QVKeycode.ToMK(0x7703, true) != new MKKey(0x70, 3, 0) ||
            QVKeycode.ToMK(0x7C00, true) != QVKeycode.Special(0x38)) d.Add("特殊键分类");
        if (QVKeycode.ToMK(0x5100, false).Type != 0xF0 || QVKeycode.ToMK(0x5C00, false) != QVKeycode.Special(0x38) ||
            QVKeycode.ToMK(0x00F0, false) != QVKeycode.Special(0)) d.Add("老键码分类");
        if (QVKeycode.FromMK(new MKKey(0x10, 0x11, 0x04)) != null ||
            QVKeycode.FromMK(MKKey.Media(0x123)) != null || QVKeycode.FromMK(new MKKey(0xF0, 0, 0)) != null) d.Add("左右手混用 / 非 Peldera 媒体 / Fn 应为 null");

        // 型号注册表自洽
        var drv = new HashSet<string>(); var pid = new HashSet<string>();
        foreach (var m in All)
        {
            if (!drv.Add(m.DriverId)) d.Add("driver id 重复 " + m.DriverId);
            // A VID:PID pair may be registered only once across All, Keychron catalogue included.
            foreach (var p in m.Pids) if (!pid.Add($"{m.Vid:X4}:{p:X4}")) d.Add($"{m.Vid:X4}:{p:X4} 重复登记");
            var ss = m.Slots;
            // Each model needs at least 50 slots, with no slot number repeated.
            if (ss.Length < 50 || ss.Select(x => x.Slot).Distinct().Count() != ss.Length)
                d.Add($"{m.Id} 槽号表不对({ss.Length})");
            // Only Trust models need unique positions. Using Row*100+Col as the key assumes fewer
            // than 100 columns.
            if (m.Trust && ss.Select(x => x.Row * 100 + x.Col).Distinct().Count() != ss.Length) d.Add($"{m.Id} 矩阵位置重复");
            // Slots must fit the narrowest of Cols and ColsAlt. Z5 Ultra, with 19, 20 and 21,
            // keeps every slot below column 19.
            int minC = new[] { m.Cols }.Concat(m.ColsAlt).Min();
            if (ss.Any(x => x.Row >= m.Rows || x.Col >= minC)) d.Add($"{m.Id} 槽号表超出矩阵");
            if (m.BaseLayers.Length == 0 || m.LayerNames.Length < 4) d.Add($"{m.Id} 层表");
            foreach (var kv in m.FnLayers)
                if (kv.Key >= m.LayerNames.Length || kv.Value >= m.LayerNames.Length)
                    d.Add($"{m.Id} FnLayers 越界");

            // The synthetic keymap is laid out layer by layer, then row, then column, two bytes
            // per key, high byte first. With R = 6 and C = 20, layer 2 row 1 col 3 sits at
            // ((2×6+1)×20+3)×2 = 526. Only base layers are filled; every other cell stays zero.
            int L = m.LayerNames.Length, R = m.Rows, C = m.Cols;
            var frame = new byte[L * R * C * 2];
            // The first slot at a matrix position wins, so untrusted tables that share positions
            // do not overwrite each other.
            var seen = new HashSet<int>();
            foreach (var s in ss)
                if (seen.Add(s.Row * C + s.Col))
                    foreach (var l in m.BaseLayers.Where(l => l < L))
                    { ushort code = s.Code > 0 ? (ushort)s.Code : (ushort)0x5221;
                        int o = ((l * R + s.Row) * C + s.Col) * 2;
                        frame[o] = (byte)(code >> 8); frame[o + 1] = (byte)code; }
            // At least 95% of the slots with a nonzero keycode must be resolved; Fn slots are not
            // counted.
            var (cells, hit, expect) = QVMap.Resolve(m, frame, L, R, C);
            int logical = ss.Count(s => s.Code > 0);
            if (hit < 0.95 * logical) d.Add($"{m.Id} 合成键表只对上 {hit} / {logical}");

            // This complete factory backup must pass Incomplete. Defaults and Profile are filled
            // only for Bityuan models, and there is one 32-byte advanced entry per m.Advanced. The
            // fixed timestamp keeps the result repeatable.
            var syn = new QVBackup { Kind = "factory", Driver = m.DriverId, Model = m.Title, Device = "t", Vid = m.Vid, Pid = m.Pids[0],
                                         Created = DateTimeOffset.FromUnixTimeSeconds(1800000000).UtcDateTime, ViaVersion = 12, NewKeycodes = true,
                                         Layers = L, Rows = R, Cols = C, Keymap = frame, Defaults = m.Flavor == QVFlavor.Bityuan ? frame : null,
                                         MacroCount = 16, Macros = new byte[2], Profile = m.Flavor == QVFlavor.Bityuan ? 0 : null,
                                         Advanced = m.Advanced > 0 ? Enumerable.Range(0, m.Advanced).Select(_ => new byte[32]).ToArray() : null,
                                         Slots = cells };
            var why = QVLogic.Incomplete(m, syn);
            if (why != null) d.Add($"{m.Id} 合成备份判不完整:{why}");
            var ui = QVLogic.UI(m, syn);
            // UI must return one array per layer, each indexed by slot number from 0 to MaxSlot.
            if (ui.Length != L || ui.Any(a => a.Length != m.MaxSlot + 1)) d.Add($"{m.Id} 界面数组尺寸");
            var esc = ss.FirstOrDefault(x => x.Code == 41);
            if (esc.Code == 41 && ui[m.BaseLayers[0]][esc.Slot] != MKKey.Key(41, 0)) d.Add($"{m.Id} Esc 没显示成 Esc");

            // For trusted models, the same keymap presented as one column wider must be reported
            // incomplete. Copying into the wider buffer shifts every row after the first.
            if (m.Trust)
            {
                var big = new byte[L * R * (C + 1) * 2];
                Array.Copy(frame, big, Math.Min(frame.Length, big.Length));
                var bi = new QVBackup { Kind = syn.Kind, Driver = syn.Driver, Layers = L, Rows = R, Cols = C + 1,
                                         Keymap = big, Defaults = syn.Defaults, MacroCount = 16, Macros = syn.Macros,
                                         Profile = syn.Profile, Advanced = syn.Advanced, Slots = cells, NewKeycodes = true };
                if (QVLogic.Incomplete(m, bi) == null) d.Add($"{m.Id} 列数错了没拦");
            }
        }

        // Edge 63 HE:整体下移一行,按键码找回位置
        var edge = All.First(x => x.Id == "edge63");
        // This uses four layers, moves every key down one row with the last row wrapping to 0, and
        // writes only the low byte on layers 0 and 2. Integer division rounds the 90% threshold
        // down: 61 keys need 54.
        int rr = 4, r2 = edge.Rows, c2 = edge.Cols;
        var fr = new byte[rr * r2 * c2 * 2];
        foreach (var s in edge.Slots.Where(x => x.Code > 0))
        { int row = (s.Row + 1) % r2;
          foreach (var l in new[] { 0, 2 }) { int o = ((l * r2 + row) * c2 + s.Col) * 2; fr[o + 1] = (byte)s.Code; } }
        var (cs, ch, cn) = QVMap.Resolve(edge, fr, rr, r2, c2);
        if (ch < cn * 9 / 10) d.Add($"edge63 换行后按键码找回只有 {ch} / {cn}");
        // Keycode 4 is A, since ToMK maps 0x0004 to Key(4, 0). Its resolved cell must be on the
        // shifted row.
        var ca = edge.Slots.First(x => x.Code == 4);
        var got = cs.FirstOrDefault(c => c.Slot == ca.Slot);
        if (got == null || got.Row != (ca.Row + 1) % r2) d.Add("edge63 A 键没找到新位置");

        // 高级键解析
        var hb = new QVBackup { Layers = 4, Rows = 5, Cols = 14,
                                 Advanced = new[]{ dg,
                     QmkVia.Pkt(B(new[]{2,150,32,0,0,1, 1, 0,255,0, 150,1, 0,255,255,255,255})) } };
        // These two entries must yield exactly cells 29 and 31.
        if (!hb.ProtectedCells.SetEquals(new[] { 29, 31 }) || !hb.AdvancedOK)
            d.Add("高级键表解析:" + string.Join(",", hb.ProtectedCells));
        // Changing only byte 7 of the second entry to 2 must make AdvancedOK false.
        hb.Advanced[1][7] = 2;
        if (hb.AdvancedOK) d.Add("越界的高级键条目没判出来");

        // Base layers come first (2, then 0), then the rest in ascending order. With 5 layers
        // against 8 names, generic names are expected.
        var nu = All.First(x => x.Id == "halo96v2");
        if (!nu.RestoreOrder(8).SequenceEqual(new[] { 2, 0, 1, 3, 4, 5, 6, 7 })) d.Add("Halo96 还原顺序 " + string.Join(",", nu.RestoreOrder(8)));
        if (!nu.Names(5).SequenceEqual(new[] { "层 1", "层 2", "层 3", "层 4", "层 5" }) ||
            !nu.Names(8).SequenceEqual(nu.LayerNames)) d.Add("层数对不上时的层名");

        // 产品名：NUT108 接收器不能当自己名义上的设备
        if (!ProductOK(All[0], "NUT108") || ProductOK(All[0], "NUT108 2.4G WIRELESS")) d.Add("NUT108 接收器没排除");
        if (!ProductOK(All[2], "FK680ProV2") || ProductOK(All[2], "FK680Pro")) d.Add("FK680 产品名");

        // Keychron 目录
        var kcs = All.Where(m => m.Id.StartsWith("keychron-tuner-")).ToArray();
        // Both counts must equal 98, so adding or removing a catalogue row means updating this
        // number.
        if (kcs.Length != 98 || KeychronCatalog.Length != 98) d.Add($"Keychron 目录条数 {kcs.Length}");
        foreach (var m in kcs)
        {
            if (m.Vid != 0x3434 || m.Pids.Length != 1 || m.Id != $"keychron-tuner-{m.Pids[0]:x4}"
                || !m.Pause.SequenceEqual(new[] { m.Id }) || m.Flavor != QVFlavor.Keychron)
                d.Add($"{m.Id} 基本字段");
            // Each Keychron entry must keep its highest slot below 128, with 5 or 6 rows and 14 to
            // 21 columns.
            if (m.MaxSlot >= 128 || m.Rows < 5 || m.Rows > 6 || m.Cols < 14 || m.Cols > 21)
                d.Add($"{m.Id} 灯号 / 矩阵尺寸不像 Keychron");
            if (!m.Slots.Any(x => x.Code == 0)) d.Add($"{m.Id} 没有 Fn 键(键码 0)");
            // Five-layer entries restore 1, 0, 2, 3, 4; four-layer entries restore 2, 0, 1, 3.
            if (m.LayerNames.Length == 5
                ? !m.RestoreOrder(5).SequenceEqual(new[] { 1, 0, 2, 3, 4 }) || !m.Names(5).SequenceEqual(MacWin5) ||
                  !m.MacLayers.SequenceEqual(new[] { 0, 2 })
                : !m.RestoreOrder(4).SequenceEqual(new[] { 2, 0, 1, 3 }) || !m.Names(4).SequenceEqual(MacWin))
                d.Add($"{m.Id} 层序");
        }
        var q8 = All.FirstOrDefault(x => x.Id == "keychron-tuner-0880");
        if (q8 != null && (!q8.ColsAlt.SequenceEqual(new[] { 16 }) || q8.Cols != 15)) d.Add("Q8 Max 列数候选");
        var q2 = All.FirstOrDefault(x => x.Id == "keychron-tuner-0110");
        if (q2 != null && !q2.LayerNames.SequenceEqual(MacWin5)) d.Add("Q2 应是 5 层");

        {
            // Each tuple is id, PID count, rows, cols. The PID counts must match the shared
            // arrays.
            foreach (var (id, pr, pc, ct) in new[] { ("atk-rs6", 13, 5, 15), ("atk-rs6air", 4, 5, 15), ("atk-rs8air", 3, 6, 17), ("nano68-ll", 2, 5, 15) })
            { var m = All.FirstOrDefault(x => x.Id == id);
              if (m == null) d.Add($"{id} 没注册");
              else { if (m.Pids.Length != pr || m.Rows != pc || m.Cols != ct || m.FixedLayers != 4 || m.Encoders || m.Trust) d.Add($"{id} 型号表");
                     // Pause ids must contain the bare id and the id with the second PID appended,
                     // for example "atk-rs6-109c". PerPid always prepends the bare tag, so
                     // nano68-ll has it even with firstPlain false.
                     if (!m.Pause.Contains(id) || m.Pids.Length > 1 && !m.Pause.Contains(id + "-" + m.Pids[1].ToString("x4")))
                         d.Add($"{id} 挂起 id"); } }
            var nano = All.FirstOrDefault(x => x.Id == "nano68-ll");
            if (nano != null && (nano.Flavor != QVFlavor.Duckbread || nano.Advanced != 16 || !ProductOK(nano, "NANO 68") || ProductOK(nano, "MAD68 HE"))) d.Add("NANO68 LL 方案 / 产品名");
            var rs8 = All.FirstOrDefault(x => x.Id == "atk-rs8air");
            if (rs8 != null && (rs8.Flavor != QVFlavor.Bityuan || !rs8.Pause.Contains("atk-rs8air-1351") || rs8.Slots.Length != 87))
                d.Add("RS8 Air 表");
        }
        // An empty list means every check passed; each entry names one failure.
        return d;
    }
}
