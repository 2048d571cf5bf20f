/*
 * Holds hand-built key tables for several boards and a model table that ties each table to a USB
 * vendor and product ID, an LED count and product-name filters. Each table entry records a key's
 * name, HID usage code, matrix row and column, LED index, and position and size in key units. Find
 * searches the local HID devices for a model's raw interface. Present adds the rule that one model
 * gives way to another, and MakeBoard turns a model into a Board with scaled key rectangles and
 * lambdas that open a link or recheck presence. Hsv and HsvRaw pack 8-bit RGB into the 0-255 hue,
 * saturation and value bytes written into an output buffer.
 */
using System.Drawing;
using System.Linq;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;

namespace DeviceBattery;

/// <summary> Keyboards driven with the Keychron per-key RGB protocol (vendor usage page FF60, usage 61):
/// key layouts per model, the model table, device lookup and the HSV conversion of key colors. </summary>
internal static class Keychron
{
    public const int Vid = 0x3434;
    /// <summary>
    /// Every layout table places its keys in matrix rows 0 to 5, which is six rows.
    /// </summary>
    public const int Rows = 6;
    /// <summary>
    /// HID extended usage: the vendor page FF60 sits in the high 16 bits and usage 61 in the low
    /// 16. Find compares it against each top-level item's usages.
    /// </summary>
    public const uint Usage = 0xff600061;

    /// <summary>单色键效果(24-35)的黑色取值:key_config 16=0 等于灭,真灭键更省电。[白]档仍用 0</summary>
    public const byte PerKeyEffect = 23;
    /// <summary>整体柔光行的基准色:靠近黑的请求改用深海蓝</summary>
    public const byte DarkBelow = 24;
    /// <summary>
    /// Holds the same value, 24, as DarkBelow, but it is a separate constant, so changing one
    /// leaves the other alone.
    /// </summary>
    public const byte MixedEffect = 24;
    /// <summary>白黑整体效果</summary>
    public const byte BlackEffect = 19;
    public const byte OffBelow = 8;

    /// <summary>K15 Max 老 VIA 固件没有逐键 RGB 时给用户的提示</summary>
    public const string K15Hint = "K15 Max 出厂老固件(v1.0.0 VIA 版)没有逐键 RGB:先用 Keychron Launcher(launcher.keychron.com)升级到最新固件,升级完关掉 Launcher 网页、用 USB 线连接再试";

    /// <summary> Q6 Ultra keyboard LED index per (row, col) — from the Launcher's layout.json keycodes mapped
    /// through the Launcher's own keyboard matrix; used as a code fallback when the name lookup misses. </summary>
    private static KeychronKey[] BuildQ6()
    {
        // Rows are added top to bottom. The r and c arguments are the matrix position, while x, y,
        // w and h are the drawn position and size. A key's matrix row can differ from the row it
        // is drawn in.
        List<KeychronKey> ks = [];
        // Y is the drawn top of the row being built. After the function row it jumps by 1.25,
        // leaving a quarter-unit gap, and then steps by 1 per row.
        double Y = 0;
        // Local helper that appends one key to ks. Width and height default to one key unit.
        void K(string n, int code, int r, int c, int led, double x, double y, double w = 1, double h = 1) => ks.Add(new(n, code, r, c, led, x, y, w, h));
        K("Esc", 0x29, 0, 0, 0, 0, Y);
        // Function keys come in blocks of four, each block offset half a unit. For example, i = 2
        // gives F3 with code 0x3c, column 3, LED 3 and x 3.25.
        for (var i = 0; i < 4; i++) K($"F{i + 1}", 0x3a + i, 0, 1 + i, 1 + i, 1.25 + i, Y);
        for (var i = 0; i < 4; i++) K($"F{i + 5}", 0x3e + i, 0, 5 + i, 5 + i, 5.5 + i, Y);
        for (var i = 0; i < 4; i++) K($"F{i + 9}", 0x42 + i, 0, 9 + i, 9 + i, 9.75 + i, Y);
        // Matrix column 13 is never used in this row, so the column jumps to 14 while the LED
        // index continues at 13. LED indices stay consecutive even where matrix columns do not.
        K("PrtSc", 0x46, 0, 14, 13, 15.25, Y);
        // Code 0 marks a key with no HID usage, so it can only be matched by name or LED, never by
        // code.
        K("Copilot", 0, 0, 15, 14, 16.25, Y);
        K("灯光", 0, 0, 16, 15, 17.25, Y);
        K("F13", 0x68, 0, 17, 16, 18.5, Y);
        K("F14", 0x69, 0, 18, 17, 19.5, Y);
        K("F15", 0x6A, 0, 19, 18, 20.5, Y);
        // Drawn at the end of the top row but wired at matrix row 3, column 16.
        K("F16", 0x6B, 3, 16, 19, 21.5, Y);
        Y = 1.25;
        K("` ~", 0x35, 1, 0, 20, 0, Y);
        string[] numrow = ["1 !", "2 @", "3 #", "4 $", "5 %", "6 ^", "7 &", "8 *", "9 (", "0 )"];
        // The digit usages run 0x1e for "1" through 0x27 for "0", so the loop index maps straight
        // onto them. LEDs run 21 to 30 here.
        for (var i = 0; i < numrow.Length; i++) K(numrow[i], 0x1e + i, 1, 1 + i, 21 + i, 1 + i, Y);
        K("- _", 0x2d, 1, 11, 31, 11, Y);
        K("= +", 0x2e, 1, 12, 32, 12, Y);
        K("Backspace", 0x2a, 1, 13, 33, 13, Y, 2);
        K("Insert", 0x49, 1, 14, 34, 15.25, Y);
        K("Home", 0x4a, 1, 15, 35, 16.25, Y);
        K("PgUp", 0x4b, 1, 16, 36, 17.25, Y);
        K("Num Lock", 0x53, 1, 17, 37, 18.5, Y);
        K("Num /", 0x54, 1, 18, 38, 19.5, Y);
        K("Num *", 0x55, 1, 19, 39, 20.5, Y);
        // Drawn in the number row but wired at matrix row 3.
        K("Num -", 0x56, 3, 15, 40, 21.5, Y);
        Y = 2.25;
        K("Tab", 0x2b, 2, 0, 41, 0, Y, 1.5);
        (string, int)[] qrow = [("Q", 0x14), ("W", 0x1a), ("E", 0x08), ("R", 0x15), ("T", 0x17), ("Y", 0x1c), ("U", 0x18), ("I", 0x0c), ("O", 0x12), ("P", 0x13)];
        for (var i = 0; i < qrow.Length; i++) K(qrow[i].Item1, qrow[i].Item2, 2, 1 + i, 42 + i, 1.5 + i, Y);
        K("[ {", 0x2f, 2, 11, 52, 11.5, Y);
        K("] }", 0x30, 2, 12, 53, 12.5, Y);
        K("\\ |", 0x31, 2, 13, 54, 13.5, Y, 1.5);
        K("Delete", 0x4c, 2, 14, 55, 15.25, Y);
        K("End", 0x4d, 2, 15, 56, 16.25, Y);
        K("PgDn", 0x4e, 2, 16, 57, 17.25, Y);
        K("Num 7", 0x5f, 2, 17, 58, 18.5, Y);
        K("Num 8", 0x60, 2, 18, 59, 19.5, Y);
        K("Num 9", 0x61, 2, 19, 60, 20.5, Y);
        // Two units tall. Its LED index, 77, falls between the row-3 keys (61-76) and the row-4
        // keys (78-93), not in drawing order.
        K("Num +", 0x57, 3, 14, 77, 21.5, Y, 1, 2);
        Y = 3.25;
        K("Caps", 0x39, 3, 0, 61, 0, Y, 1.75);
        (string, int)[] arow = [("A", 0x04), ("S", 0x16), ("D", 0x07), ("F", 0x09), ("G", 0x0a), ("H", 0x0b), ("J", 0x0d), ("K", 0x0e), ("L", 0x0f), ("; :", 0x33), ("' \"", 0x34)];
        for (var i = 0; i < arow.Length; i++) K(arow[i].Item1, arow[i].Item2, 3, 1 + i, 62 + i, 1.75 + i, Y);
        K("Enter", 0x28, 3, 12, 73, 12.75, Y, 2.25);
        K("Num 4", 0x5c, 3, 17, 74, 18.5, Y);
        K("Num 5", 0x5d, 3, 18, 75, 19.5, Y);
        K("Num 6", 0x5e, 3, 19, 76, 20.5, Y);
        Y = 4.25;
        K("Shift", 0xe1, 4, 0, 78, 0, Y, 2.25);
        (string, int)[] zrow = [("Z", 0x1d), ("X", 0x1b), ("C", 0x06), ("V", 0x19), ("B", 0x05), ("N", 0x11), ("M", 0x10), (", <", 0x36), (". >", 0x37), ("/ ?", 0x38)];
        // The bottom-row letters start at matrix column 2, leaving column 1 empty. LEDs run 79 to
        // 88.
        for (var i = 0; i < zrow.Length; i++) K(zrow[i].Item1, zrow[i].Item2, 4, 2 + i, 79 + i, 2.25 + i, Y);
        K("Shift", 0xe5, 4, 12, 89, 12.25, Y, 2.75);
        K("↑", 0x52, 4, 15, 90, 16.25, Y);
        K("Num 1", 0x59, 4, 17, 91, 18.5, Y);
        K("Num 2", 0x5a, 4, 18, 92, 19.5, Y);
        K("Num 3", 0x5b, 4, 19, 93, 20.5, Y);
        // LED 107 is the highest index in this table. Indices 0 to 107 give the 108 LEDs listed
        // for this layout in Models.
        K("Num Enter", 0x58, 5, 19, 107, 21.5, Y, 1, 2);
        Y = 5.25;
        K("Ctrl", 0xe0, 5, 0, 94, 0, Y, 1.25);
        K("Win", 0xe3, 5, 1, 95, 1.25, Y, 1.25);
        K("Alt", 0xe2, 5, 2, 96, 2.5, Y, 1.25);
        K("Space", 0x2c, 5, 6, 97, 3.75, Y, 6.25);
        K("Alt", 0xe6, 5, 10, 98, 10, Y, 1.25);
        K("Win", 0xe7, 5, 11, 99, 11.25, Y, 1.25);
        K("Fn", 0, 5, 12, 100, 12.5, Y, 1.25);
        K("Ctrl", 0xe4, 5, 13, 101, 13.75, Y, 1.25);
        K("←", 0x50, 5, 14, 102, 15.25, Y);
        K("↓", 0x51, 5, 15, 103, 16.25, Y);
        K("→", 0x4f, 5, 16, 104, 17.25, Y);
        K("Num 0", 0x62, 5, 17, 105, 18.5, Y, 2);
        K("Num .", 0x63, 5, 18, 106, 20.5, Y);
        // Copies the list into an array. Keys and the model entries read the layout only through
        // this array.
        return [.. ks];
    }

    /// <summary> Z5 Ultra keyboard LED index per (row, col), with key positions in key units. </summary>
    private static KeychronKey[] BuildZ5()
    {
        List<KeychronKey> ks = [];
        // Same helper as in BuildQ6. Here every y is written out as a literal instead of kept in a
        // running variable.
        void K(string n, int code, int r, int c, int led, double x, double y, double w = 1, double h = 1) => ks.Add(new(n, code, r, c, led, x, y, w, h));
        K("Esc", 0x29, 0, 0, 0, 0, 0);
        K("F1", 0x3a, 0, 1, 1, 2, 0);
        K("F2", 0x3b, 0, 2, 2, 3, 0);
        K("F3", 0x3c, 0, 3, 3, 4, 0);
        K("F4", 0x3d, 0, 4, 4, 5, 0);
        K("F5", 0x3e, 0, 5, 5, 6.5, 0);
        K("F6", 0x3f, 0, 6, 6, 7.5, 0);
        K("F7", 0x40, 0, 7, 7, 8.5, 0);
        K("F8", 0x41, 0, 8, 8, 9.5, 0);
        K("F9", 0x42, 0, 9, 9, 11, 0);
        K("F10", 0x43, 0, 10, 10, 12, 0);
        K("F11", 0x44, 0, 11, 11, 13, 0);
        K("F12", 0x45, 0, 12, 12, 14, 0);
        K("Del", 0x4c, 0, 13, 13, 15.25, 0);
        // Matrix column 14 is skipped, so the column jumps to 15 while the LED stays at 14.
        K("PrtSc", 0x46, 0, 15, 14, 16.5, 0);
        K("ScrLk", 0x47, 0, 16, 15, 17.5, 0);
        K("Pause", 0x48, 0, 17, 16, 18.5, 0);
        K("`", 0x35, 1, 0, 17, 0, 1.25);
        K("1", 0x1e, 1, 1, 18, 1, 1.25);
        K("2", 0x1f, 1, 2, 19, 2, 1.25);
        K("3", 0x20, 1, 3, 20, 3, 1.25);
        K("4", 0x21, 1, 4, 21, 4, 1.25);
        K("5", 0x22, 1, 5, 22, 5, 1.25);
        K("6", 0x23, 1, 6, 23, 6, 1.25);
        K("7", 0x24, 1, 7, 24, 7, 1.25);
        K("8", 0x25, 1, 8, 25, 8, 1.25);
        K("9", 0x26, 1, 9, 26, 9, 1.25);
        K("0", 0x27, 1, 10, 27, 10, 1.25);
        K("-", 0x2d, 1, 11, 28, 11, 1.25);
        K("=", 0x2e, 1, 12, 29, 12, 1.25);
        K("Backspace", 0x2a, 1, 13, 30, 13, 1.25, 2);
        K("PgUp", 0x4b, 1, 14, 31, 15.25, 1.25);
        K("NumLock", 0x53, 1, 15, 32, 16.5, 1.25);
        K("Num /", 0x54, 1, 16, 33, 17.5, 1.25);
        K("Num *", 0x55, 1, 17, 34, 18.5, 1.25);
        K("Num -", 0x56, 1, 18, 35, 19.5, 1.25);
        K("Tab", 0x2b, 2, 0, 36, 0, 2.25, 1.5);
        K("Q", 0x14, 2, 1, 37, 1.5, 2.25);
        K("W", 0x1a, 2, 2, 38, 2.5, 2.25);
        K("E", 0x08, 2, 3, 39, 3.5, 2.25);
        K("R", 0x15, 2, 4, 40, 4.5, 2.25);
        K("T", 0x17, 2, 5, 41, 5.5, 2.25);
        K("Y", 0x1c, 2, 6, 42, 6.5, 2.25);
        K("U", 0x18, 2, 7, 43, 7.5, 2.25);
        K("I", 0x0c, 2, 8, 44, 8.5, 2.25);
        K("O", 0x12, 2, 9, 45, 9.5, 2.25);
        K("P", 0x13, 2, 10, 46, 10.5, 2.25);
        K("[", 0x2f, 2, 11, 47, 11.5, 2.25);
        K("]", 0x30, 2, 12, 48, 12.5, 2.25);
        K("\\", 0x31, 2, 13, 49, 13.5, 2.25, 1.5);
        K("PgDn", 0x4e, 2, 14, 50, 15.25, 2.25);
        K("Num 7", 0x5f, 2, 15, 51, 16.5, 2.25);
        K("Num 8", 0x60, 2, 16, 52, 17.5, 2.25);
        K("Num 9", 0x61, 2, 17, 53, 18.5, 2.25);
        K("Caps", 0x39, 3, 0, 55, 0, 3.25, 1.75);
        K("A", 0x04, 3, 1, 56, 1.75, 3.25);
        K("S", 0x16, 3, 2, 57, 2.75, 3.25);
        K("D", 0x07, 3, 3, 58, 3.75, 3.25);
        K("F", 0x09, 3, 4, 59, 4.75, 3.25);
        K("G", 0x0a, 3, 5, 60, 5.75, 3.25);
        K("H", 0x0b, 3, 6, 61, 6.75, 3.25);
        K("J", 0x0d, 3, 7, 62, 7.75, 3.25);
        K("K", 0x0e, 3, 8, 63, 8.75, 3.25);
        K("L", 0x0f, 3, 9, 64, 9.75, 3.25);
        K(";", 0x33, 3, 10, 65, 10.75, 3.25);
        K("'", 0x34, 3, 11, 66, 11.75, 3.25);
        K("Enter", 0x28, 3, 12, 67, 12.75, 3.25, 2.25);
        K("Home", 0x4a, 3, 13, 68, 15.25, 3.25);
        K("Num 4", 0x5c, 3, 15, 69, 16.5, 3.25);
        K("Num 5", 0x5d, 3, 16, 70, 17.5, 3.25);
        K("Num 6", 0x5e, 3, 17, 71, 18.5, 3.25);
        // Listed after row 3 but carries LED 54, which sits between Num 9 (53) and Caps (55). It
        // spans rows 2 and 3 from matrix row 2.
        K("Num +", 0x57, 2, 18, 54, 19.5, 2.25, 1, 2);
        K("LShift", 0xe1, 4, 0, 72, 0, 4.25, 2.25);
        K("Z", 0x1d, 4, 2, 73, 2.25, 4.25);
        K("X", 0x1b, 4, 3, 74, 3.25, 4.25);
        K("C", 0x06, 4, 4, 75, 4.25, 4.25);
        K("V", 0x19, 4, 5, 76, 5.25, 4.25);
        K("B", 0x05, 4, 6, 77, 6.25, 4.25);
        K("N", 0x11, 4, 7, 78, 7.25, 4.25);
        K("M", 0x10, 4, 8, 79, 8.25, 4.25);
        K(",", 0x36, 4, 9, 80, 9.25, 4.25);
        K(".", 0x37, 4, 10, 81, 10.25, 4.25);
        K("/", 0x38, 4, 11, 82, 11.25, 4.25);
        K("RShift", 0xe5, 4, 12, 83, 12.25, 4.25, 1.75);
        // The arrow cluster is drawn a quarter unit lower (y 4.5 and 5.5) than the rows around it.
        K("Up", 0x52, 4, 13, 84, 14.25, 4.5);
        K("Num 1", 0x59, 4, 15, 85, 16.5, 4.25);
        K("Num 2", 0x5a, 4, 16, 86, 17.5, 4.25);
        K("Num 3", 0x5b, 4, 17, 87, 18.5, 4.25);
        K("LCtrl", 0xe0, 5, 0, 89, 0, 5.25, 1.25);
        K("LWin", 0xe3, 5, 1, 90, 1.25, 5.25, 1.25);
        K("LAlt", 0xe2, 5, 2, 91, 2.5, 5.25, 1.25);
        K("Space", 0x2c, 5, 6, 92, 3.75, 5.25, 6.25);
        K("RAlt", 0xe6, 5, 9, 93, 10, 5.25);
        K("Fn", 0, 5, 10, 94, 11, 5.25);
        K("RCtrl", 0xe4, 5, 11, 95, 12, 5.25);
        K("Left", 0x50, 5, 12, 96, 13.25, 5.5);
        K("Down", 0x51, 5, 13, 97, 14.25, 5.5);
        K("Right", 0x4f, 5, 14, 98, 15.25, 5.5);
        K("Num 0", 0x62, 5, 16, 99, 16.5, 5.25, 2);
        K("Num .", 0x63, 5, 17, 100, 18.5, 5.25);
        // LED 88 sits between Num 3 (87) and LCtrl (89). Across the table the LEDs run 0 to 100,
        // matching the 101 LEDs in the model entry.
        K("Num Enter", 0x58, 4, 18, 88, 19.5, 4.25, 1, 2);
        return [.. ks];
    }

    /// <summary> K15 Max ANSI keyboard LED index per (row, col), including the macro column M1-M5 and the
    /// split space bar and B key. </summary>
    private static KeychronKey[] BuildK15Ansi()
    {
        List<KeychronKey> ks = [];
        // Same helper. In this table the macro keys take matrix column 0 in rows 1 to 5, so the
        // main keys start at column 1.
        void K(string n, int code, int r, int c, int led, double x, double y, double w = 1, double h = 1) => ks.Add(new(n, code, r, c, led, x, y, w, h));
        K("Esc", 0x29, 0, 1, 0, 1.5, 0);
        K("F1", 0x3a, 0, 2, 1, 2.75, 0);
        K("F2", 0x3b, 0, 3, 2, 3.75, 0);
        K("F3", 0x3c, 0, 4, 3, 4.75, 0);
        K("F4", 0x3d, 0, 5, 4, 5.75, 0);
        K("F5", 0x3e, 0, 6, 5, 7, 0);
        K("F6", 0x3f, 0, 7, 6, 8, 0);
        K("F7", 0x40, 0, 8, 7, 9.75, 0);
        K("F8", 0x41, 0, 9, 8, 10.75, 0);
        K("F9", 0x42, 0, 10, 9, 12, 0);
        K("F10", 0x43, 0, 11, 10, 13, 0);
        K("F11", 0x44, 0, 12, 11, 14, 0);
        K("F12", 0x45, 0, 13, 12, 15, 0);
        K("Insert", 0x49, 0, 14, 13, 16.5, 0);
        K("Delete", 0x4c, 0, 15, 14, 18, 0);
        K("M1", 0, 1, 0, 15, 0.5, 1.25);
        K("`", 0x35, 1, 1, 16, 2, 1.25);
        K("1", 0x1e, 1, 2, 17, 3, 1.25);
        K("2", 0x1f, 1, 3, 18, 4, 1.25);
        K("3", 0x20, 1, 4, 19, 5, 1.25);
        K("4", 0x21, 1, 5, 20, 6, 1.25);
        K("5", 0x22, 1, 6, 21, 7, 1.25);
        K("6", 0x23, 1, 7, 22, 8, 1.25);
        K("7", 0x24, 1, 8, 23, 9.5, 1.25);
        K("8", 0x25, 1, 9, 24, 10.5, 1.25);
        K("9", 0x26, 1, 10, 25, 11.5, 1.25);
        K("0", 0x27, 1, 11, 26, 12.5, 1.25);
        K("-", 0x2d, 1, 12, 27, 13.5, 1.25);
        K("=", 0x2e, 1, 13, 28, 14.5, 1.25);
        K("Backspace", 0x2a, 1, 14, 29, 15.5, 1.25, 2);
        K("PgUp", 0x4b, 1, 15, 30, 18, 1.25);
        K("M2", 0, 2, 0, 31, 0.25, 2.25);
        K("Tab", 0x2b, 2, 1, 32, 1.75, 2.25, 1.5);
        K("Q", 0x14, 2, 2, 33, 3.25, 2.25);
        K("W", 0x1a, 2, 3, 34, 4.25, 2.25);
        K("E", 0x08, 2, 4, 35, 5.25, 2.25);
        K("R", 0x15, 2, 5, 36, 6.25, 2.25);
        K("T", 0x17, 2, 6, 37, 7.25, 2.25);
        K("Y", 0x1c, 2, 7, 38, 9.25, 2.25);
        K("U", 0x18, 2, 8, 39, 10.25, 2.25);
        K("I", 0x0c, 2, 9, 40, 11.25, 2.25);
        K("O", 0x12, 2, 10, 41, 12.25, 2.25);
        K("P", 0x13, 2, 11, 42, 13.25, 2.25);
        K("[", 0x2f, 2, 12, 43, 14.25, 2.25);
        K("]", 0x30, 2, 13, 44, 15.25, 2.25);
        K("\\", 0x31, 2, 14, 45, 16.25, 2.25, 1.5);
        K("PgDn", 0x4e, 2, 15, 46, 18, 2.25);
        K("M3", 0, 3, 0, 47, 0.25, 3.25);
        K("Caps", 0x39, 3, 1, 48, 1.5, 3.25, 1.75);
        K("A", 0x04, 3, 2, 49, 3.25, 3.25);
        K("S", 0x16, 3, 3, 50, 4.25, 3.25);
        K("D", 0x07, 3, 4, 51, 5.25, 3.25);
        K("F", 0x09, 3, 5, 52, 6.25, 3.25);
        // Matrix column 6 is unused in this row, so G is at column 7 while its LED (53) follows F
        // (52) directly.
        K("G", 0x0a, 3, 7, 53, 7.25, 3.25);
        K("H", 0x0b, 3, 8, 54, 9.5, 3.25);
        K("J", 0x0d, 3, 9, 55, 10.5, 3.25);
        K("K", 0x0e, 3, 10, 56, 11.5, 3.25);
        K("L", 0x0f, 3, 11, 57, 12.5, 3.25);
        K(";", 0x33, 3, 12, 58, 13.5, 3.25);
        K("'", 0x34, 3, 13, 59, 14.5, 3.25);
        K("Enter", 0x28, 3, 14, 60, 15.5, 3.25, 2.25);
        K("Home", 0x4a, 3, 15, 61, 18.25, 3.25);
        K("M4", 0, 4, 0, 62, 0, 4.25);
        K("LShift", 0xe1, 4, 1, 63, 1.25, 4.25, 2.25);
        K("Z", 0x1d, 4, 3, 64, 3.5, 4.25);
        K("X", 0x1b, 4, 4, 65, 4.5, 4.25);
        K("C", 0x06, 4, 5, 66, 5.5, 4.25);
        K("V", 0x19, 4, 6, 67, 6.5, 4.25);
        K("B", 0x05, 4, 7, 68, 7.5, 4.25);
        // The split B has two LEDs that both carry usage 0x05, so code alone cannot tell the
        // halves apart. Only the LED index or name does.
        K("B 右", 0x05, 4, 8, 69, 9, 4.25);
        K("N", 0x11, 4, 9, 70, 10, 4.25);
        K("M", 0x10, 4, 10, 71, 11, 4.25);
        K(",", 0x36, 4, 11, 72, 12, 4.25);
        K(".", 0x37, 4, 12, 73, 13, 4.25);
        K("/", 0x38, 4, 13, 74, 14, 4.25);
        K("RShift", 0xe5, 4, 14, 75, 15, 4.25, 1.75);
        K("Up", 0x52, 4, 15, 76, 17.25, 4.25);
        K("M5", 0, 5, 0, 77, 0, 5.25);
        K("LCtrl", 0xe0, 5, 1, 78, 1.25, 5.25, 1.25);
        K("LWin", 0xe3, 5, 2, 79, 2.5, 5.25, 1.25);
        K("LAlt", 0xe2, 5, 3, 80, 4.25, 5.25, 1.25);
        // The two space halves both carry usage 0x2c, with Fn between them at LED 82.
        K("Space 左", 0x2c, 5, 5, 81, 5.5, 5.25, 2.25);
        K("Fn", 0, 5, 7, 82, 7.75, 5.25);
        K("Space 右", 0x2c, 5, 9, 83, 9.25, 5.25, 2.75);
        K("RAlt", 0xe6, 5, 10, 84, 12, 5.25);
        K("RCtrl", 0xe4, 5, 11, 85, 13, 5.25);
        K("Left", 0x50, 5, 13, 86, 16.25, 5.25);
        K("Down", 0x51, 5, 14, 87, 17.25, 5.25);
        // LEDs run 0 to 88, matching the 89 LEDs in the model entry.
        K("Right", 0x4f, 5, 15, 88, 18.25, 5.25);
        return [.. ks];
    }

    /// <summary> K15 Max ISO: the ISO key (code 0x64) takes its own LED, so every LED after it shifts
    /// by one against the ANSI board. </summary>
    private static KeychronKey[] BuildK15Iso()
    {
        List<KeychronKey> ks = [];
        // Same helper. Up to the ISO key this table matches BuildK15Ansi, apart from the Enter,
        // "#" and left Shift entries.
        void K(string n, int code, int r, int c, int led, double x, double y, double w = 1, double h = 1) => ks.Add(new(n, code, r, c, led, x, y, w, h));
        K("Esc", 0x29, 0, 1, 0, 1.5, 0);
        K("F1", 0x3a, 0, 2, 1, 2.75, 0);
        K("F2", 0x3b, 0, 3, 2, 3.75, 0);
        K("F3", 0x3c, 0, 4, 3, 4.75, 0);
        K("F4", 0x3d, 0, 5, 4, 5.75, 0);
        K("F5", 0x3e, 0, 6, 5, 7, 0);
        K("F6", 0x3f, 0, 7, 6, 8, 0);
        K("F7", 0x40, 0, 8, 7, 9.75, 0);
        K("F8", 0x41, 0, 9, 8, 10.75, 0);
        K("F9", 0x42, 0, 10, 9, 12, 0);
        K("F10", 0x43, 0, 11, 10, 13, 0);
        K("F11", 0x44, 0, 12, 11, 14, 0);
        K("F12", 0x45, 0, 13, 12, 15, 0);
        K("Insert", 0x49, 0, 14, 13, 16.5, 0);
        K("Delete", 0x4c, 0, 15, 14, 18, 0);
        K("M1", 0, 1, 0, 15, 0.5, 1.25);
        K("`", 0x35, 1, 1, 16, 2, 1.25);
        K("1", 0x1e, 1, 2, 17, 3, 1.25);
        K("2", 0x1f, 1, 3, 18, 4, 1.25);
        K("3", 0x20, 1, 4, 19, 5, 1.25);
        K("4", 0x21, 1, 5, 20, 6, 1.25);
        K("5", 0x22, 1, 6, 21, 7, 1.25);
        K("6", 0x23, 1, 7, 22, 8, 1.25);
        K("7", 0x24, 1, 8, 23, 9.5, 1.25);
        K("8", 0x25, 1, 9, 24, 10.5, 1.25);
        K("9", 0x26, 1, 10, 25, 11.5, 1.25);
        K("0", 0x27, 1, 11, 26, 12.5, 1.25);
        K("-", 0x2d, 1, 12, 27, 13.5, 1.25);
        K("=", 0x2e, 1, 13, 28, 14.5, 1.25);
        K("Backspace", 0x2a, 1, 14, 29, 15.5, 1.25, 2);
        K("PgUp", 0x4b, 1, 15, 30, 18, 1.25);
        K("M2", 0, 2, 0, 31, 0.25, 2.25);
        K("Tab", 0x2b, 2, 1, 32, 1.75, 2.25, 1.5);
        K("Q", 0x14, 2, 2, 33, 3.25, 2.25);
        K("W", 0x1a, 2, 3, 34, 4.25, 2.25);
        K("E", 0x08, 2, 4, 35, 5.25, 2.25);
        K("R", 0x15, 2, 5, 36, 6.25, 2.25);
        K("T", 0x17, 2, 6, 37, 7.25, 2.25);
        K("Y", 0x1c, 2, 7, 38, 9.25, 2.25);
        K("U", 0x18, 2, 8, 39, 10.25, 2.25);
        K("I", 0x0c, 2, 9, 40, 11.25, 2.25);
        K("O", 0x12, 2, 10, 41, 12.25, 2.25);
        K("P", 0x13, 2, 11, 42, 13.25, 2.25);
        K("[", 0x2f, 2, 12, 43, 14.25, 2.25);
        K("]", 0x30, 2, 13, 44, 15.25, 2.25);
        // ISO Enter is 1.25 wide and two rows tall. It takes LED 45, which the ANSI table gives to
        // the backslash key.
        K("Enter", 0x28, 2, 14, 45, 16.5, 2.25, 1.25, 2);
        K("PgDn", 0x4e, 2, 15, 46, 18, 2.25);
        K("M3", 0, 3, 0, 47, 0.25, 3.25);
        K("Caps", 0x39, 3, 1, 48, 1.5, 3.25, 1.75);
        K("A", 0x04, 3, 2, 49, 3.25, 3.25);
        K("S", 0x16, 3, 3, 50, 4.25, 3.25);
        K("D", 0x07, 3, 4, 51, 5.25, 3.25);
        K("F", 0x09, 3, 5, 52, 6.25, 3.25);
        K("G", 0x0a, 3, 7, 53, 7.25, 3.25);
        K("H", 0x0b, 3, 8, 54, 9.5, 3.25);
        K("J", 0x0d, 3, 9, 55, 10.5, 3.25);
        K("K", 0x0e, 3, 10, 56, 11.5, 3.25);
        K("L", 0x0f, 3, 11, 57, 12.5, 3.25);
        K(";", 0x33, 3, 12, 58, 13.5, 3.25);
        K("'", 0x34, 3, 13, 59, 14.5, 3.25);
        // The "#" key (usage 0x32) takes LED 60 and the spot where the ANSI table has Enter.
        K("#", 0x32, 3, 14, 60, 15.5, 3.25);
        K("Home", 0x4a, 3, 15, 61, 18.25, 3.25);
        K("M4", 0, 4, 0, 62, 0, 4.25);
        // Left Shift is 1.25 wide here against 2.25 on ANSI, to make room for the ISO key.
        K("LShift", 0xe1, 4, 1, 63, 1.25, 4.25, 1.25);
        K("ISO \\", 0x64, 4, 2, 64, 2.5, 4.25);
        K("Z", 0x1d, 4, 3, 65, 3.5, 4.25);
        K("X", 0x1b, 4, 4, 66, 4.5, 4.25);
        K("C", 0x06, 4, 5, 67, 5.5, 4.25);
        K("V", 0x19, 4, 6, 68, 6.5, 4.25);
        K("B", 0x05, 4, 7, 69, 7.5, 4.25);
        K("B 右", 0x05, 4, 8, 70, 9, 4.25);
        K("N", 0x11, 4, 9, 71, 10, 4.25);
        K("M", 0x10, 4, 10, 72, 11, 4.25);
        K(",", 0x36, 4, 11, 73, 12, 4.25);
        K(".", 0x37, 4, 12, 74, 13, 4.25);
        K("/", 0x38, 4, 13, 75, 14, 4.25);
        K("RShift", 0xe5, 4, 14, 76, 15, 4.25, 1.75);
        K("Up", 0x52, 4, 15, 77, 17.25, 4.25);
        K("M5", 0, 5, 0, 78, 0, 5.25);
        K("LCtrl", 0xe0, 5, 1, 79, 1.25, 5.25, 1.25);
        K("LWin", 0xe3, 5, 2, 80, 2.5, 5.25, 1.25);
        K("LAlt", 0xe2, 5, 3, 81, 4.25, 5.25, 1.25);
        K("Space 左", 0x2c, 5, 5, 82, 5.5, 5.25, 2.25);
        K("Fn", 0, 5, 7, 83, 7.75, 5.25);
        K("Space 右", 0x2c, 5, 9, 84, 9.25, 5.25, 2.75);
        K("RAlt", 0xe6, 5, 10, 85, 12, 5.25);
        K("RCtrl", 0xe4, 5, 11, 86, 13, 5.25);
        K("Left", 0x50, 5, 13, 87, 16.25, 5.25);
        K("Down", 0x51, 5, 14, 88, 17.25, 5.25);
        // LEDs run 0 to 89, one more than ANSI, matching the 90 LEDs in the model entry.
        K("Right", 0x4f, 5, 15, 89, 18.25, 5.25);
        return [.. ks];
    }

    /// <summary> 青龙·惊碳 JT keyboard LED index per (row, col), with key positions in key units. </summary>
    private static KeychronKey[] BuildQingLongJT()
    {
        List<KeychronKey> ks = [];
        // Same helper. This table has a full-size layout with its own matrix gaps.
        void K(string n, int code, int r, int c, int led, double x, double y, double w = 1, double h = 1) => ks.Add(new(n, code, r, c, led, x, y, w, h));
        K("Esc", 0x29, 0, 0, 0, 0, 0);
        K("F1", 0x3a, 0, 1, 1, 2, 0);
        K("F2", 0x3b, 0, 2, 2, 3, 0);
        K("F3", 0x3c, 0, 3, 3, 4, 0);
        K("F4", 0x3d, 0, 4, 4, 5, 0);
        K("F5", 0x3e, 0, 5, 5, 6.5, 0);
        K("F6", 0x3f, 0, 6, 6, 7.5, 0);
        K("F7", 0x40, 0, 7, 7, 8.5, 0);
        K("F8", 0x41, 0, 8, 8, 9.5, 0);
        K("F9", 0x42, 0, 9, 9, 11, 0);
        K("F10", 0x43, 0, 10, 10, 12, 0);
        K("F11", 0x44, 0, 11, 11, 13, 0);
        K("F12", 0x45, 0, 12, 12, 14, 0);
        K("Del", 0x4c, 0, 13, 13, 15.25, 0);
        K("Home", 0x4a, 0, 15, 14, 16.5, 0);
        K("End", 0x4d, 0, 16, 15, 17.5, 0);
        K("`", 0x35, 1, 0, 16, 0, 1.25);
        K("1", 0x1e, 1, 1, 17, 1, 1.25);
        K("2", 0x1f, 1, 2, 18, 2, 1.25);
        K("3", 0x20, 1, 3, 19, 3, 1.25);
        K("4", 0x21, 1, 4, 20, 4, 1.25);
        K("5", 0x22, 1, 5, 21, 5, 1.25);
        K("6", 0x23, 1, 6, 22, 6, 1.25);
        K("7", 0x24, 1, 7, 23, 7, 1.25);
        K("8", 0x25, 1, 8, 24, 8, 1.25);
        K("9", 0x26, 1, 9, 25, 9, 1.25);
        K("0", 0x27, 1, 10, 26, 10, 1.25);
        K("-", 0x2d, 1, 11, 27, 11, 1.25);
        K("=", 0x2e, 1, 12, 28, 12, 1.25);
        K("Backspace", 0x2a, 1, 13, 29, 13, 1.25, 2);
        K("PgUp", 0x4b, 1, 14, 30, 15.25, 1.25);
        K("NumLock", 0x53, 1, 15, 31, 16.5, 1.25);
        K("Num /", 0x54, 1, 16, 32, 17.5, 1.25);
        K("Num *", 0x55, 1, 17, 33, 18.5, 1.25);
        K("Num -", 0x56, 1, 18, 34, 19.5, 1.25);
        K("Tab", 0x2b, 2, 0, 35, 0, 2.25, 1.5);
        K("Q", 0x14, 2, 1, 36, 1.5, 2.25);
        K("W", 0x1a, 2, 2, 37, 2.5, 2.25);
        K("E", 0x08, 2, 3, 38, 3.5, 2.25);
        K("R", 0x15, 2, 4, 39, 4.5, 2.25);
        K("T", 0x17, 2, 5, 40, 5.5, 2.25);
        K("Y", 0x1c, 2, 6, 41, 6.5, 2.25);
        K("U", 0x18, 2, 7, 42, 7.5, 2.25);
        K("I", 0x0c, 2, 8, 43, 8.5, 2.25);
        K("O", 0x12, 2, 9, 44, 9.5, 2.25);
        K("P", 0x13, 2, 10, 45, 10.5, 2.25);
        K("[", 0x2f, 2, 11, 46, 11.5, 2.25);
        K("]", 0x30, 2, 12, 47, 12.5, 2.25);
        K("\\", 0x31, 2, 13, 48, 13.5, 2.25, 1.5);
        K("PgDn", 0x4e, 2, 14, 49, 15.25, 2.25);
        K("Num 7", 0x5f, 2, 15, 50, 16.5, 2.25);
        K("Num 8", 0x60, 2, 16, 51, 17.5, 2.25);
        K("Num 9", 0x61, 2, 17, 52, 18.5, 2.25);
        K("Num +", 0x57, 2, 18, 53, 19.5, 2.25, 1, 2);
        K("Caps", 0x39, 3, 0, 54, 0, 3.25, 1.75);
        K("A", 0x04, 3, 1, 55, 1.75, 3.25);
        K("S", 0x16, 3, 2, 56, 2.75, 3.25);
        K("D", 0x07, 3, 3, 57, 3.75, 3.25);
        K("F", 0x09, 3, 4, 58, 4.75, 3.25);
        K("G", 0x0a, 3, 5, 59, 5.75, 3.25);
        K("H", 0x0b, 3, 6, 60, 6.75, 3.25);
        K("J", 0x0d, 3, 7, 61, 7.75, 3.25);
        K("K", 0x0e, 3, 8, 62, 8.75, 3.25);
        K("L", 0x0f, 3, 9, 63, 9.75, 3.25);
        K(";", 0x33, 3, 10, 64, 10.75, 3.25);
        K("'", 0x34, 3, 11, 65, 11.75, 3.25);
        // Matrix column 12 is empty in row 3, so Enter is at column 13. The same happens with
        // RShift in row 4.
        K("Enter", 0x28, 3, 13, 66, 12.75, 3.25, 2.25);
        K("Num 4", 0x5c, 3, 15, 67, 16.5, 3.25);
        K("Num 5", 0x5d, 3, 16, 68, 17.5, 3.25);
        K("Num 6", 0x5e, 3, 17, 69, 18.5, 3.25);
        K("LShift", 0xe1, 4, 0, 70, 0, 4.25, 2.25);
        K("Z", 0x1d, 4, 2, 71, 2.25, 4.25);
        K("X", 0x1b, 4, 3, 72, 3.25, 4.25);
        K("C", 0x06, 4, 4, 73, 4.25, 4.25);
        K("V", 0x19, 4, 5, 74, 5.25, 4.25);
        K("B", 0x05, 4, 6, 75, 6.25, 4.25);
        K("N", 0x11, 4, 7, 76, 7.25, 4.25);
        K("M", 0x10, 4, 8, 77, 8.25, 4.25);
        K(",", 0x36, 4, 9, 78, 9.25, 4.25);
        K(".", 0x37, 4, 10, 79, 10.25, 4.25);
        K("/", 0x38, 4, 11, 80, 11.25, 4.25);
        K("RShift", 0xe5, 4, 13, 81, 12.25, 4.25, 1.75);
        K("Up", 0x52, 4, 14, 82, 14.25, 4.25);
        K("Num 1", 0x59, 4, 15, 83, 16.5, 4.25);
        K("Num 2", 0x5a, 4, 16, 84, 17.5, 4.25);
        K("Num 3", 0x5b, 4, 17, 85, 18.5, 4.25);
        K("Num Enter", 0x58, 4, 18, 86, 19.5, 4.25, 1, 2);
        K("LCtrl", 0xe0, 5, 0, 87, 0, 5.25, 1.25);
        K("LWin", 0xe3, 5, 1, 88, 1.25, 5.25, 1.25);
        K("LAlt", 0xe2, 5, 2, 89, 2.5, 5.25, 1.25);
        K("Space", 0x2c, 5, 6, 90, 3.75, 5.25, 6.25);
        K("RAlt", 0xe6, 5, 9, 91, 10, 5.25);
        K("Fn", 0, 5, 10, 92, 11, 5.25);
        K("RCtrl", 0xe4, 5, 11, 93, 12, 5.25);
        K("Left", 0x50, 5, 12, 94, 13.25, 5.25);
        K("Down", 0x51, 5, 13, 95, 14.25, 5.25);
        K("Right", 0x4f, 5, 14, 96, 15.25, 5.25);
        K("Num 0", 0x62, 5, 16, 97, 16.5, 5.25, 2);
        // LEDs run 0 to 98, matching the 99 LEDs in both model entries that use this table.
        K("Num .", 0x63, 5, 17, 98, 18.5, 5.25);
        return [.. ks];
    }

    /// <summary>
    /// True when the name contains any '|'-separated piece of like, ignoring case. A null name
    /// counts as empty. For example, "Ultra-Link|Ultra link" matches a name containing "ULTRA
    /// LINK". An empty piece, such as one left by a trailing '|', matches every name.
    /// </summary>
    public static bool NameOk(string? name, string like) =>
        like.Split('|').Any(x => (name ?? "").Contains(x, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the first matching HID device, or null. A model Pid of 0 passes null to
    /// GetHidDevices, so every product ID under the vendor is considered.
    /// </summary>
    public static HidDevice? Find(KeychronModel m)
    {
        // The outer catch covers failure while enumerating devices. In that case the search gives
        // up and returns null.
        try
        {
            // The inner try is per device, so a device that throws while its name or descriptor is
            // read is skipped and the loop moves on.
            foreach (var d in DeviceList.Local.GetHidDevices(m.Vid, m.Pid != 0 ? m.Pid : null))
                try
                {
                    var name = d.GetProductName() ?? "";
                    // Checks run cheapest first: the product-ID skip list, then the name filter,
                    // before the report descriptor is read.
                    if (m.SkipPids.Contains(d.ProductID) || !NameOk(name, m.NameLike)) continue;
                    // a device whose name also fits another model stands aside when that model claims it
                    if (Models.Any(o => o.Tag != m.Tag && NameOk(name, o.NameLike) &&
                        (o.Pid != 0 ? o.Pid == d.ProductID : o.YieldTo == null && m.YieldTo != null))) continue;
                    // Keeps only a device whose top-level items include Usage. This takes the raw
                    // vendor interface and skips the board's other interfaces with the same IDs.
                    if (!d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(Usage))) continue;
                    return d;
                }
                catch { }
        }
        catch { }
        return null;
    }

    /// <summary> Is this model's board connected now? A model that yields to another one stands aside
    /// while that one is found. </summary>
    public static bool Present(KeychronModel m)
    {
        // Example: the 2.4G entry whose YieldTo is "qinglongjt" reports absent whenever the wired
        // entry's device is found, even when the dongle is plugged in too.
        if (m.YieldTo != null)
        {
            var o = Models.FirstOrDefault(x => x.Tag == m.YieldTo);
            // A YieldTo tag that matches no model leaves o null, and the check then falls through
            // to the model's own search.
            if (o != null && Find(o) != null) return false;
        }
        // Each call enumerates HID devices once, or twice when the model yields.
        return Find(m) != null;
    }

    /// <summary>
    /// Maps a model's layout into the area covered by KeyMap.K99, returning one KeySlot per key in
    /// layout order.
    /// </summary>
    public static KeySlot[] Keys(KeychronModel m)
    {
        // Both Aggregate and Max throw on an empty sequence, so an empty K99 or layout returns no
        // keys before reaching them.
        if (KeyMap.K99.Length == 0 || m.Layout.Length == 0) return [];
        // The union of all K99 rectangles is the target area that the layout is stretched to fill.
        var r = KeyMap.K99.Select(k => k.Rect).Aggregate(RectangleF.Union);
        // Layout extent in key units. For the BuildQ6 table this is 22.5 wide (Num - at 21.5 plus
        // width 1) and 6.25 tall (Num Enter at 4.25 plus height 2).
        var w = m.Layout.Max(k => k.X + k.W);
        var h = m.Layout.Max(k => k.Y + k.H);
        // x and y are scaled separately, so the layout fills the target area even if that changes
        // the key proportions.
        double sx = r.Width / w, sy = r.Height / h;
        // Each key is inset by half the gap on its left and top and shrunk by the full gap. A key
        // at x 1 with width 1 therefore starts at r.X + 1.04 sx and is 0.92 sx wide, leaving 0.08
        // between neighbours.
        const double gap = 0.08; // key gap, in key units
        return m.Layout.Select(k => new KeySlot(k.Led, k.Name, k.Code, new(
            (float)(r.X + (k.X + gap / 2) * sx), (float)(r.Y + (k.Y + gap / 2) * sy),
            (float)((k.W - gap) * sx), (float)((k.H - gap) * sy)))).ToArray();
    }

    /// <summary>
    /// Hsv copies these three bytes into the caller's buffer instead of handing the array out.
    /// </summary>
    public static readonly byte[] DarkHsv = [0xaa, 0xff, 0xff]; // hue 170, full saturation and value: blue

    /// <summary> 8-bit RGB → (hue 0-255, sat 0-255, value); colors darker than DarkBelow become DarkHsv. </summary>
    public static void Hsv(byte r8, byte g8, byte b8, byte[] o, int at)
    {
        // Only the brightest channel is tested. (10, 20, 5) has a maximum of 20, below 24, so it
        // writes 170, 255, 255. (24, 0, 0) goes on to HsvRaw.
        if (Math.Max(r8, Math.Max(g8, b8)) < DarkBelow) { Array.Copy(DarkHsv, 0, o, at, 3); return; }
        HsvRaw(r8, g8, b8, o, at);
    }
    /// <summary> 直接换算,不做暗色替换(纯黑 = 0,0,0) </summary>
    public static void HsvRaw(byte r8, byte g8, byte b8, byte[] o, int at)
    {
        // Writes three bytes at o[at..at+2]. The caller's buffer must have room for them.
        var max = Math.Max(r8, Math.Max(g8, b8));
        // Black returns all zeros before the saturation step, which would otherwise divide delta
        // by a value of 0.
        if (max == 0) { o[at] = o[at + 1] = o[at + 2] = 0; return; }
        // delta is max minus min. It is 0 for any grey, which leaves hue 0 and saturation 0.
        double r = r8, g = g8, b = b8, v = max, delta = v - Math.Min(r, Math.Min(g, b));
        double h = 0;
        if (delta > 0)
            h = max == r8 ? ((g - b) / delta) % 6 : max == g8 ? (b - r) / delta + 2 : (r - g) / delta + 4;
        // C#'s % keeps the sign, so +1 and a second % 1 fold negative hues into [0, 1). Magenta
        // (255, 0, 255) gives h = -1, then -0.1667, then 0.8333, and 0.8333 × 255 + 0.5 = 213.
        o[at] = (byte)((int)((((h / 6 % 1) + 1) % 1) * 255 + 0.5) & 0xff);
        // Saturation rounds to nearest. (128, 64, 64) gives 64 / 128 × 255 + 0.5 = 128.
        o[at + 1] = (byte)Math.Min(255, (int)(delta / v * 255 + 0.5));
        // Value is the largest channel unchanged, so brightness stays on the same 0-255 scale as
        // the input.
        o[at + 2] = max;
    }

    /// <summary>
    /// Builds a new Board on every call, recomputing the key rectangles.
    /// </summary>
    public static Board MakeBoard(KeychronModel m)
    {
        var keys = Keys(m);
        // The settings prefix uses SettingsTag when it is set, so "z5ultra-24g" reads and writes
        // "lights.z5ultra.". The device tag drops the PID part when Pid is 0. Vid 0x362D with Pid
        // 0x1329 gives "VID_362D&PID_1329".
        return new()
        {
            Id = m.Tag, Title = m.Title,
            P = "lights." + (m.SettingsTag ?? m.Tag) + ".",
            DeviceTag = m.Pid == 0 ? $"VID_{m.Vid:X4}" : $"VID_{m.Vid:X4}&PID_{m.Pid:X4}",
            Keys = keys, Leds = Math.Max(m.Leds, m.LedMax), MakeLink = () => new KeychronLink(m),
            Present = () => Present(m)
        };
    }

    /// <summary>
    /// A lazy query: each enumeration keeps only enabled models, in table order, and builds fresh
    /// Board objects.
    /// </summary>
    public static IEnumerable<Board> Boards => Models.Where(m => m.Enabled).Select(MakeBoard);

    /// <summary>
    /// Static initializers run in source order. These layout arrays must stay above Models, or the
    /// model entries would receive null layouts.
    /// </summary>
    public static readonly KeychronKey[] Q6Ansi = BuildQ6();
    public static readonly KeychronKey[] Z5Ansi = BuildZ5();
    public static readonly KeychronKey[] K15Ansi = BuildK15Ansi();
    public static readonly KeychronKey[] K15Iso = BuildK15Iso();
    public static readonly KeychronKey[] QingLongJT = BuildQingLongJT();

    /// <summary>
    /// Find checks each entry against all the others, disabled ones included. The 2.4G entries
    /// share a layout and settings prefix with their wired counterparts, give way to them through
    /// YieldTo, and skip the product IDs listed in SkipPids.
    /// </summary>
    public static readonly KeychronModel[] Models =
    [
        new("q6ultra", "Q6 Ultra", 0x1260, 108, "Q6 Ultra", true, Q6Ansi),
        new("z5ultra", "Z5 Ultra", 0, 101, "Z5", true, Z5Ansi)
        { LedMin = 95, LedMax = 106, ByCode = true },
        new("z5ultra-24g", "Z5 Ultra · 2.4G", 0, 101, "Ultra-Link", true, Z5Ansi)
        { LedMin = 95, LedMax = 106, ByCode = true, SettingsTag = "z5ultra", YieldTo = "z5ultra", SkipPids = [0xd030] },
        new("k15max", "Keychron K15 Max · 测试", 0x0af0, 89, "K15 Max", true, K15Ansi)
        { FwHint = K15Hint },
        new("k15max-iso", "Keychron K15 Max ISO · 测试", 0x0af1, 90, "K15 Max", true, K15Iso)
        { FwHint = K15Hint },
        new("qinglongjt", "SKN 青龙·惊碳(有线)", 0x1329, 99, "QingLong JT", true, QingLongJT) { Vid = 0x362d },
        // 2.4G dongle: 设置沿用有线的 lights.qinglongjt.*,有线板在时让给它
        new("qinglongjt-24g", "SKN 青龙·惊碳 · 2.4G · 测试", 0, 99, "Ultra-Link|Ultra link", true, QingLongJT)
        { Vid = 0x362d, SettingsTag = "qinglongjt", YieldTo = "qinglongjt", SkipPids = [0xd030, 0xd027, 0xd014, 0xd015] },
    ];
    /// <summary>
    /// Starts at DateTime.MinValue, which is earlier than any real clock time.
    /// </summary>
    public static DateTime NoteUntil = DateTime.MinValue;
    /// <summary>
    /// Each note is two display lines. Note points at one of these three arrays.
    /// </summary>
    public static readonly string[] NotePerKey = ["已认出 Peldera 逐键亮度版固件", "每颗灯的明暗都能单独控制，暗的键会真正熄灭"];
    public static readonly string[] NoteLegacy = ["这把键盘的单键不能熄灭，暗的地方会显示成深蓝", "整体亮度跟着键盘自己的亮度设置（Fn 调）"];
    public static readonly string[] NoteBlack = ["这把键盘没有单键亮度：暗的键熄灭，亮的键共用一个亮度", "按到熄灭的键时附近会短暂闪一下"];
    /// <summary>
    /// A plain mutable static field that starts as NoteLegacy. Any code can point it at another
    /// array.
    /// </summary>
    public static string[] Note = NoteLegacy;
}
