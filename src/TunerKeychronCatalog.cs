using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace DeviceBattery;

/// <summary>
/// Experimental bundled Keychron definitions. Each model requires the
/// device's LED matrix, and every listed key must resolve through that matrix.
/// </summary>
internal static class TunerKeychronCatalog {
    /// <summary>
    /// Every model in Models takes this as its firmware hint, so editing it changes the hint for
    /// the whole catalog.
    /// </summary>
    public const string Hint =
        "实验适配，仅 USB 有线 RGB 主键；未映射的附加灯不参与灯效。"
        + "需要支持 Launcher 逐键 RGB 的固件。请先关闭 Launcher/原厂软件。"
        + "灯位和停止恢复待实机验证；旧固件握手不通过时不会推色。";

    /// <summary>
    /// Returns true only when the reported matrix and LED count agree with the bundled map for
    /// every key. Matrix cells that no key uses are ignored, so a 6x16 table (96 cells) can back an
    /// 84-key map.
    /// </summary>
    public static bool MatrixMatches(KeychronModel m,
                                     IReadOnlyList<int[]> table, int leds) {
        // Shape checks run before any indexing. The reported LED count must equal the model's. The
        // matrix must be 1-8 rows by 1-24 columns and match the model's size exactly, with no null
        // or ragged rows. The map needs at least 30 keys and no more than leds, since each key
        // needs its own LED.
        if (leds != m.Leds || m.MatrixRows < 1 || m.MatrixRows > 8
            || m.MatrixCols < 1 || m.MatrixCols > 24
            || table == null || table.Count != m.MatrixRows
            || table.Any(r => r == null || r.Length != m.MatrixCols)
            || m.Layout.Length < 30 || m.Layout.Length > leds) return false;
        // Records the LED each key resolves to, so a second key on the same LED is caught.
        var lit = new HashSet<int>();
        foreach (var key in m.Layout) {
            // Checks the map's row and col against the model size before indexing table, so a bad
            // map entry returns false instead of throwing.
            if (key.Row < 0 || key.Row >= m.MatrixRows
                || key.Col < 0 || key.Col >= m.MatrixCols) return false;
            // The table is indexed by row, then column, and the cell holds the LED index for that
            // position.
            int led = table[key.Row][key.Col];
            // Each key must land on a distinct LED in 0..leds-1 that equals its led in the map. A
            // cell that is negative, out of range, different from the map or already taken by an
            // earlier key rejects the whole model rather than skipping that key.
            if (led < 0 || led >= leds || led != key.Led || !lit.Add(led)) return false;
        }
        // SetEquals compares the LEDs reached through the device matrix with the led values
        // written in the map, treating both as sets. A map that repeats an led value has fewer
        // distinct values than lit, so it fails. The count test is already guaranteed by the Add
        // check in the loop.
        return lit.Count == m.Layout.Length && lit.SetEquals(
            m.Layout.Select(k => k.Led));
    }

    static KeychronKey[] Layout(string stem) {
        // A missing resource throws instead of yielding an empty layout. Layout runs while the
        // Models array is being built, so one missing or malformed map stops the whole array from
        // being created.
        using var s = KeyMap.Resource(stem + ".json") ?? throw new
            InvalidDataException("Missing Keychron map " + stem);
        using var doc = JsonDocument.Parse(s);
        // ToArray runs while doc is still alive. JsonElement values are invalid once the document
        // is disposed, so a lazy sequence returned from here would fail when read. A missing
        // property or a non-numeric value throws.
        return doc.RootElement.GetProperty("keys").EnumerateArray().Select(k =>
            new KeychronKey(k.GetProperty("name").GetString()!,
                k.GetProperty("code").GetInt32(),
                k.GetProperty("row").GetInt32(), k.GetProperty("col").GetInt32(),
                k.GetProperty("led").GetInt32(), k.GetProperty("x").GetDouble(),
                k.GetProperty("y").GetDouble(), k.GetProperty("w").GetDouble(),
                k.GetProperty("h").GetDouble())).ToArray();
    }

    /// <summary>
    /// Every model is built with RequireMatrix set and the shared Hint as FwHint. MatrixRows and
    /// MatrixCols are assigned after construction through the initializer.
    /// </summary>
    static KeychronModel M(string id, string name, int pid, int leds, string family,
                           int rows, int cols, string map) => new(id, name, pid,
        leds, family, true, Layout(map)) {
        MatrixRows = rows, MatrixCols = cols, RequireMatrix = true, FwHint = Hint };

    /// <summary>
    /// Each id ends in the USB product id in hex, and pid holds the same value in decimal, e.g.
    /// 0x0530 = 1328. Leds is the count the device must report, and in each ANSI/ISO pair here the
    /// ISO model has one more LED. Rows must stay within 8 and cols within 24 to pass
    /// MatrixMatches, and leds can't exceed rows × cols.
    /// </summary>
    public static readonly KeychronModel[] Models = [
        M("keychron-tuner-0530", "Keychron C3 PRO 8K ANSI · 有线测试", 1328, 99, "Keychron C3 Pro 8K", 6, 24, "tuner_keychron_0530_map"),
        M("keychron-tuner-0531", "Keychron C3 PRO 8K ISO · 有线测试", 1329, 100, "Keychron C3 Pro 8K", 6, 24, "tuner_keychron_0531_map"),
        M("keychron-tuner-0ea0", "Keychron K10 HE ANSI · 有线测试", 3744, 104, "Keychron K10 HE", 6, 21, "tuner_keychron_0ea0_map"),
        M("keychron-tuner-0ea1", "Keychron K10 HE ISO · 有线测试", 3745, 105, "Keychron K10 HE", 6, 21, "tuner_keychron_0ea1_map"),
        M("keychron-tuner-0aa0", "Keychron K10 MAX ANSI · 有线测试", 2720, 108, "Keychron K10 Max", 6, 20, "tuner_keychron_0aa0_map"),
        M("keychron-tuner-0a00", "Keychron K17 MAX ANSI 旋钮 · 有线测试", 2560, 103, "Keychron K17 Max", 6, 20, "tuner_keychron_0a00_map"),
        M("keychron-tuner-0a01", "Keychron K17 MAX ISO 旋钮 · 有线测试", 2561, 104, "Keychron K17 Max", 6, 20, "tuner_keychron_0a01_map"),
        M("keychron-tuner-0a10", "Keychron K1 MAX ANSI · 有线测试", 2576, 87, "Keychron K1 Max", 6, 17, "tuner_keychron_0a10_map"),
        M("keychron-tuner-0a11", "Keychron K1 MAX ISO · 有线测试", 2577, 88, "Keychron K1 Max", 6, 17, "tuner_keychron_0a11_map"),
        M("keychron-tuner-0e20", "Keychron K2 HE ANSI · 有线测试", 3616, 84, "Keychron K2 HE", 6, 16, "tuner_keychron_0e20_map"),
        M("keychron-tuner-0e21", "Keychron K2 HE ISO · 有线测试", 3617, 85, "Keychron K2 HE", 6, 16, "tuner_keychron_0e21_map"),
        M("keychron-tuner-0a20", "Keychron K2 MAX ANSI · 有线测试", 2592, 84, "Keychron K2 Max", 6, 16, "tuner_keychron_0a20_map"),
        M("keychron-tuner-0a21", "Keychron K2 MAX ISO · 有线测试", 2593, 85, "Keychron K2 Max", 6, 16, "tuner_keychron_0a21_map"),
        M("keychron-tuner-0d20", "Keychron K2 VERSION 3 ANSI · 有线测试", 3360, 84, "Keychron K2 Version 3", 6, 16, "tuner_keychron_0d20_map"),
        M("keychron-tuner-0d21", "Keychron K2 VERSION 3 ISO · 有线测试", 3361, 85, "Keychron K2 Version 3", 6, 16, "tuner_keychron_0d21_map"),
        M("keychron-tuner-0d30", "Keychron K3 VERSION 3 ANSI · 有线测试", 3376, 84, "Keychron K3 Version 3", 6, 16, "tuner_keychron_0d30_map"),
        M("keychron-tuner-0d31", "Keychron K3 VERSION 3 ISO · 有线测试", 3377, 85, "Keychron K3 Version 3", 6, 16, "tuner_keychron_0d31_map"),
        M("keychron-tuner-0e40", "Keychron K4 HE ANSI · 有线测试", 3648, 100, "Keychron K4 HE", 6, 19, "tuner_keychron_0e40_map"),
        M("keychron-tuner-0e41", "Keychron K4 HE ISO · 有线测试", 3649, 101, "Keychron K4 HE", 6, 19, "tuner_keychron_0e41_map"),
        M("keychron-tuner-0a50", "Keychron K5 MAX ANSI · 有线测试", 2640, 108, "Keychron K5 Max", 6, 21, "tuner_keychron_0a50_map"),
        M("keychron-tuner-0a51", "Keychron K5 MAX ISO · 有线测试", 2641, 109, "Keychron K5 Max", 6, 21, "tuner_keychron_0a51_map"),
        M("keychron-tuner-0e80", "Keychron K8 HE ANSI · 有线测试", 3712, 87, "Keychron K8 HE", 6, 16, "tuner_keychron_0e80_map"),
        M("keychron-tuner-0e81", "Keychron K8 HE ISO · 有线测试", 3713, 88, "Keychron K8 HE", 6, 16, "tuner_keychron_0e81_map"),
        M("keychron-tuner-0a80", "Keychron K8 MAX ANSI · 有线测试", 2688, 87, "Keychron K8 Max", 6, 17, "tuner_keychron_0a80_map"),
        M("keychron-tuner-0280", "Keychron K8 PRO ANSI · 有线测试", 640, 87, "Keychron K8 Pro", 6, 17, "tuner_keychron_0280_map"),
        M("keychron-tuner-01a1", "Keychron Q10 ANSI 旋钮 · 有线测试", 417, 88, "Keychron Q10", 6, 16, "tuner_keychron_01a1_map"),
        M("keychron-tuner-01a3", "Keychron Q10 ISO 旋钮 · 有线测试", 419, 89, "Keychron Q10", 6, 16, "tuner_keychron_01a3_map"),
        M("keychron-tuner-01d1", "Keychron Q12 ANSI 旋钮 · 有线测试", 465, 102, "Keychron Q12", 6, 18, "tuner_keychron_01d1_map"),
        M("keychron-tuner-01d3", "Keychron Q12 ISO 旋钮 · 有线测试", 467, 103, "Keychron Q12", 6, 18, "tuner_keychron_01d3_map"),
        M("keychron-tuner-08c3", "Keychron Q12 MAX ANSI 旋钮 · 有线测试", 2243, 102, "Keychron Q12 Max", 6, 19, "tuner_keychron_08c3_map"),
        M("keychron-tuner-08c4", "Keychron Q12 MAX ISO 旋钮 · 有线测试", 2244, 103, "Keychron Q12 Max", 6, 19, "tuner_keychron_08c4_map"),
        M("keychron-tuner-0b10", "Keychron Q1 HE ANSI 旋钮 · 有线测试", 2832, 81, "Keychron Q1 HE", 6, 15, "tuner_keychron_0b10_map"),
        M("keychron-tuner-0b11", "Keychron Q1 HE ISO 旋钮 · 有线测试", 2833, 82, "Keychron Q1 HE", 6, 15, "tuner_keychron_0b11_map"),
        M("keychron-tuner-0106", "Keychron Q1V2 ANSI · 有线测试", 262, 82, "Keychron Q1", 6, 24, "tuner_keychron_0106_map"),
        M("keychron-tuner-0107", "Keychron Q1V2 ANSI 旋钮 · 有线测试", 263, 81, "Keychron Q1", 6, 24, "tuner_keychron_0107_map"),
        M("keychron-tuner-0108", "Keychron Q1V2 ISO · 有线测试", 264, 83, "Keychron Q1", 6, 24, "tuner_keychron_0108_map"),
        M("keychron-tuner-0109", "Keychron Q1V2 ISO 旋钮 · 有线测试", 265, 82, "Keychron Q1", 6, 24, "tuner_keychron_0109_map"),
        M("keychron-tuner-0110", "Keychron Q2 ANSI · 有线测试", 272, 67, "Keychron Q2", 5, 24, "tuner_keychron_0110_map"),
        M("keychron-tuner-0111", "Keychron Q2 ANSI 旋钮 · 有线测试", 273, 66, "Keychron Q2", 5, 24, "tuner_keychron_0111_map"),
        M("keychron-tuner-0112", "Keychron Q2 ISO · 有线测试", 274, 68, "Keychron Q2", 5, 24, "tuner_keychron_0112_map"),
        M("keychron-tuner-0113", "Keychron Q2 ISO 旋钮 · 有线测试", 275, 67, "Keychron Q2", 5, 24, "tuner_keychron_0113_map"),
        M("keychron-tuner-0820", "Keychron Q2 MAX ANSI 旋钮 · 有线测试", 2080, 66, "Keychron Q2 Max", 5, 15, "tuner_keychron_0820_map"),
        M("keychron-tuner-0821", "Keychron Q2 MAX ISO 旋钮 · 有线测试", 2081, 67, "Keychron Q2 Max", 5, 15, "tuner_keychron_0821_map"),
        M("keychron-tuner-0120", "Keychron Q3 ANSI · 有线测试", 288, 87, "Keychron Q3", 6, 24, "tuner_keychron_0120_map"),
        M("keychron-tuner-0121", "Keychron Q3 ANSI 旋钮 · 有线测试", 289, 87, "Keychron Q3", 6, 24, "tuner_keychron_0121_map"),
        M("keychron-tuner-0122", "Keychron Q3 ISO · 有线测试", 290, 88, "Keychron Q3", 6, 24, "tuner_keychron_0122_map"),
        M("keychron-tuner-0123", "Keychron Q3 ISO 旋钮 · 有线测试", 291, 88, "Keychron Q3", 6, 24, "tuner_keychron_0123_map"),
        M("keychron-tuner-0b30", "Keychron Q3 HE ANSI 旋钮 · 有线测试", 2864, 87, "Keychron Q3 HE", 6, 16, "tuner_keychron_0b30_map"),
        M("keychron-tuner-0b31", "Keychron Q3 HE ISO 旋钮 · 有线测试", 2865, 88, "Keychron Q3 HE", 6, 16, "tuner_keychron_0b31_map"),
        M("keychron-tuner-0830", "Keychron Q3 MAX ANSI 旋钮 · 有线测试", 2096, 87, "Keychron Q3 Max", 6, 17, "tuner_keychron_0830_map"),
        M("keychron-tuner-0831", "Keychron Q3 MAX ISO 旋钮 · 有线测试", 2097, 88, "Keychron Q3 Max", 6, 17, "tuner_keychron_0831_map"),
        M("keychron-tuner-0140", "Keychron Q4 ANSI · 有线测试", 320, 61, "Keychron Q4", 5, 24, "tuner_keychron_0140_map"),
        M("keychron-tuner-0142", "Keychron Q4 ISO · 有线测试", 322, 62, "Keychron Q4", 5, 24, "tuner_keychron_0142_map"),
        M("keychron-tuner-0150", "Keychron Q5 ANSI · 有线测试", 336, 100, "Keychron Q5", 6, 24, "tuner_keychron_0150_map"),
        M("keychron-tuner-0151", "Keychron Q5 ANSI 旋钮 · 有线测试", 337, 97, "Keychron Q5", 6, 24, "tuner_keychron_0151_map"),
        M("keychron-tuner-0152", "Keychron Q5 ISO · 有线测试", 338, 101, "Keychron Q5", 6, 24, "tuner_keychron_0152_map"),
        M("keychron-tuner-0153", "Keychron Q5 ISO 旋钮 · 有线测试", 339, 98, "Keychron Q5", 6, 24, "tuner_keychron_0153_map"),
        M("keychron-tuner-0b50", "Keychron Q5 HE ANSI 旋钮 · 有线测试", 2896, 101, "Keychron Q5 HE", 6, 19, "tuner_keychron_0b50_map"),
        M("keychron-tuner-0b51", "Keychron Q5 HE ISO 旋钮 · 有线测试", 2897, 102, "Keychron Q5 HE", 6, 19, "tuner_keychron_0b51_map"),
        M("keychron-tuner-0850", "Keychron Q5 MAX ANSI 旋钮 · 有线测试", 2128, 101, "Keychron Q5 Max", 6, 19, "tuner_keychron_0850_map"),
        M("keychron-tuner-0851", "Keychron Q5 MAX ISO 旋钮 · 有线测试", 2129, 102, "Keychron Q5 Max", 6, 19, "tuner_keychron_0851_map"),
        M("keychron-tuner-0161", "Keychron Q6 ANSI 旋钮 · 有线测试", 353, 108, "Keychron Q6", 6, 20, "tuner_keychron_0161_map"),
        M("keychron-tuner-0163", "Keychron Q6 ISO 旋钮 · 有线测试", 355, 109, "Keychron Q6", 6, 20, "tuner_keychron_0163_map"),
        M("keychron-tuner-01b1", "Keychron Q65 ANSI 旋钮 · 有线测试", 433, 72, "Keychron Q65", 5, 16, "tuner_keychron_01b1_map"),
        M("keychron-tuner-0b60", "Keychron Q6 HE ANSI 旋钮 · 有线测试", 2912, 108, "Keychron Q6 HE", 6, 21, "tuner_keychron_0b60_map"),
        M("keychron-tuner-0b61", "Keychron Q6 HE ISO 旋钮 · 有线测试", 2913, 109, "Keychron Q6 HE", 6, 21, "tuner_keychron_0b61_map"),
        M("keychron-tuner-0860", "Keychron Q6 MAX ANSI 旋钮 · 有线测试", 2144, 108, "Keychron Q6 Max", 6, 20, "tuner_keychron_0860_map"),
        M("keychron-tuner-0861", "Keychron Q6 MAX ISO 旋钮 · 有线测试", 2145, 109, "Keychron Q6 Max", 6, 20, "tuner_keychron_0861_map"),
        M("keychron-tuner-0880", "Keychron Q8 MAX ANSI 旋钮 · 有线测试", 2176, 68, "Keychron Q8 Max", 5, 15, "tuner_keychron_0880_map"),
        M("keychron-tuner-0310", "Keychron V1 ANSI · 有线测试", 784, 82, "Keychron V1", 6, 16, "tuner_keychron_0310_map"),
        M("keychron-tuner-0311", "Keychron V1 ANSI 旋钮 · 有线测试", 785, 82, "Keychron V1", 6, 16, "tuner_keychron_0311_map"),
        M("keychron-tuner-0312", "Keychron V1 ISO · 有线测试", 786, 83, "Keychron V1", 6, 16, "tuner_keychron_0312_map"),
        M("keychron-tuner-0313", "Keychron V1 ISO 旋钮 · 有线测试", 787, 83, "Keychron V1", 6, 16, "tuner_keychron_0313_map"),
        M("keychron-tuner-0913", "Keychron V1 MAX ANSI 旋钮 · 有线测试", 2323, 81, "Keychron V1 Max", 6, 16, "tuner_keychron_0913_map"),
        M("keychron-tuner-0914", "Keychron V1 MAX ISO 旋钮 · 有线测试", 2324, 82, "Keychron V1 Max", 6, 16, "tuner_keychron_0914_map"),
        M("keychron-tuner-0320", "Keychron V2 ANSI · 有线测试", 800, 67, "Keychron V2", 5, 15, "tuner_keychron_0320_map"),
        M("keychron-tuner-0321", "Keychron V2 ANSI 旋钮 · 有线测试", 801, 67, "Keychron V2", 5, 15, "tuner_keychron_0321_map"),
        M("keychron-tuner-0323", "Keychron V2 ISO 旋钮 · 有线测试", 803, 68, "Keychron V2", 5, 15, "tuner_keychron_0323_map"),
        M("keychron-tuner-0330", "Keychron V3 ANSI · 有线测试", 816, 87, "Keychron V3", 6, 16, "tuner_keychron_0330_map"),
        M("keychron-tuner-0331", "Keychron V3 ANSI 旋钮 · 有线测试", 817, 87, "Keychron V3", 6, 16, "tuner_keychron_0331_map"),
        M("keychron-tuner-0332", "Keychron V3 ISO · 有线测试", 818, 88, "Keychron V3", 6, 16, "tuner_keychron_0332_map"),
        M("keychron-tuner-0333", "Keychron V3 ISO 旋钮 · 有线测试", 819, 88, "Keychron V3", 6, 16, "tuner_keychron_0333_map"),
        M("keychron-tuner-0933", "Keychron V3 MAX ANSI 旋钮 · 有线测试", 2355, 87, "Keychron V3 Max", 6, 17, "tuner_keychron_0933_map"),
        M("keychron-tuner-0934", "Keychron V3 MAX ISO 旋钮 · 有线测试", 2356, 88, "Keychron V3 Max", 6, 17, "tuner_keychron_0934_map"),
        M("keychron-tuner-0340", "Keychron V4 ANSI · 有线测试", 832, 61, "Keychron V4", 5, 14, "tuner_keychron_0340_map"),
        M("keychron-tuner-0342", "Keychron V4 ISO · 有线测试", 834, 62, "Keychron V4", 5, 14, "tuner_keychron_0342_map"),
        M("keychron-tuner-0350", "Keychron V5 ANSI · 有线测试", 848, 100, "Keychron V5", 6, 18, "tuner_keychron_0350_map"),
        M("keychron-tuner-0351", "Keychron V5 ANSI 旋钮 · 有线测试", 849, 98, "Keychron V5", 6, 18, "tuner_keychron_0351_map"),
        M("keychron-tuner-0352", "Keychron V5 ISO · 有线测试", 850, 101, "Keychron V5", 6, 18, "tuner_keychron_0352_map"),
        M("keychron-tuner-0353", "Keychron V5 ISO 旋钮 · 有线测试", 851, 99, "Keychron V5", 6, 18, "tuner_keychron_0353_map"),
        M("keychron-tuner-0950", "Keychron V5 MAX ANSI 旋钮 · 有线测试", 2384, 97, "Keychron V5 Max", 6, 19, "tuner_keychron_0950_map"),
        M("keychron-tuner-0951", "Keychron V5 MAX ISO 旋钮 · 有线测试", 2385, 98, "Keychron V5 Max", 6, 19, "tuner_keychron_0951_map"),
        M("keychron-tuner-0360", "Keychron V6 ANSI · 有线测试", 864, 108, "Keychron V6", 6, 20, "tuner_keychron_0360_map"),
        M("keychron-tuner-0361", "Keychron V6 ANSI 旋钮 · 有线测试", 865, 108, "Keychron V6", 6, 20, "tuner_keychron_0361_map"),
        M("keychron-tuner-0362", "Keychron V6 ISO · 有线测试", 866, 109, "Keychron V6", 6, 20, "tuner_keychron_0362_map"),
        M("keychron-tuner-0363", "Keychron V6 ISO 旋钮 · 有线测试", 867, 109, "Keychron V6", 6, 20, "tuner_keychron_0363_map"),
        M("keychron-tuner-0960", "Keychron V6 MAX ANSI 旋钮 · 有线测试", 2400, 108, "Keychron V6 Max", 6, 21, "tuner_keychron_0960_map"),
        M("keychron-tuner-0961", "Keychron V6 MAX ISO 旋钮 · 有线测试", 2401, 109, "Keychron V6 Max", 6, 21, "tuner_keychron_0961_map")];
}
