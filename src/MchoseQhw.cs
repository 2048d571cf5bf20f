/*
 * Lists the one known QHW-family model, the wired K87 V3, and runs a self-test that collects
 * failure messages, giving an empty list when every check passes. The test covers the model table
 * and key maps, refusal of listed commands by QhwKeymap.Packet, driver matching, and a JSON round
 * trip of MchoseQhwBackup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>
/// 迈从 QHW 这一组:已经知道规格的型号,和一份自检。
/// </summary>
static class MchoseQhw
{
    /// 已经知道规格的型号。
    public static readonly MchoseQhwModel[] Models =
    [
        new("mchose-k87v3", "K87 V3", 0x3837, 0x2023, null, "mchose_k87v3_map", ["mchose-k87v3", "mchose-k87v3rx"]),
    ];

    /// <summary>自检:型号表、键表、命令拦截、匹配、备份来回。</summary>
    public static List<string> SelfTest()
    {
        var f = new List<string>();
        foreach (var m in Models)
        {
            // G98 V3, by PID 0x2025 or id, must not appear in this table.
            if (m.Pid == 0x2025 || m.Id == "g98v3")
                f.Add(m.Id + ":G98 V3 不归这组");
            var keys = OnboardMchoseMore.PelderaKeys(m.Map);
            if (keys.Length == 0)
                f.Add(m.Id + ":找不到键表 " + m.Map);
            // 6 rows × 18 columns gives valid slots 0 to 107.
            if (keys.Any(k => k.Slot < 0 || k.Slot >= 108))
                f.Add(m.Id + ":槽号超出 6 × 18");
        }
        // 这些命令必须拦住
        foreach (var cmd in new[] { 0x30C, 0x304, 0x306, 0x906, 0x90B, 0x90C, 0x9F5, 0x22 })
            if (QhwKeymap.Packet(cmd, 1, [], 32) != null)
                f.Add($"命令 {cmd} 没拦");
        // These commands must still build a packet with a one-byte payload; null means refused.
        foreach (var cmd in new[] { 0x900, 0x202, 0x308 })
            if (QhwKeymap.Packet(cmd, 1, new byte[1], 32) == null)
                f.Add($"命令 {cmd} 被拦");
        var drivers = Models.Select(m => new MchoseQhwDriver(m)).ToArray();
        // 插线的 K87 V3 要认得,G98 V3 和 K87 V3 2.4G 不能认
        if (!drivers.Any(d => d.Matches(0x3837, 0x2023, "")) ||
            drivers.Any(d => d.Matches(0x3837, 0x2025, "MCHOSE G98 V3 (8K)") ||
                             d.Matches(0x3837, 0x1015, "MCHOSE K87 V3 2.4G")))
            f.Add("匹配");
        // 备份来回一致,G98 的备份类不认这份
        var g4 = new MchoseQhwBackup { Kind = "factory", Model = "mchose-k87v3", Device = "x", Serial = "",
            Created = new DateTime(2027, 1, 15, 8, 0, 0, DateTimeKind.Utc),
            Base = [0x00, 0x00, 0x00, 0x00, 0x01],
            Layers = [[[[17, 4, 0], [35, 1, 2, 3, 4, 5, 6, 7]]]] };
        // The round trip uses the shared backup JSON options, and the result must be valid and
        // hold the same data.
        var re = System.Text.Json.JsonSerializer.Serialize(g4, OnboardBackups.Json);
        var back = System.Text.Json.JsonSerializer.Deserialize<MchoseQhwBackup>(re, OnboardBackups.Json);
        if (!back.Valid || !back.SameData(g4))
            f.Add("备份来回不一致");
        // The same JSON must fail QhwBackup's Valid check.
        if (System.Text.Json.JsonSerializer.Deserialize<QhwBackup>(re, OnboardBackups.Json).Valid)
            f.Add("G98 的备份类认得这份");
        return f;
    }
}
