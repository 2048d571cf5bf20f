using System.Drawing;
using HidSharp;
using HidSharp.Reports;
using HidSharp.Reports.Input;
using HidSharp.Reports.Units;

namespace DeviceBattery;

/// <summary>Keychron键盘（Q6 Ultra等）经VIA逐键下发颜色。</summary>
static class Keychron
{
    /// <summary>
    /// Every layout here uses rows 0-5.
    /// </summary>
    public const int Vid = 0x3434, Rows = 6;
    public const uint Usage = 0xFF600061;           // VIA vendor page
    public const byte PerKeyEffect = 23;            // 逐键色
    public const byte DarkBelow = 24;               // 有单键亮度固件：亮度小于等于此数接近熄灭
    public const byte MixedEffect = 24;             // 有单键亮度固件：大亮度键共用
    public const byte BlackEffect = 19;             // 原版固件：亮/暗两档，仅暗键熄灭
    public const byte OffBelow = 8;                 // 亮度小于等于此数算熄灭
    public const string K15Hint = "K15 Max 出厂老固件(v1.0.0 VIA 版)没有逐键 RGB:先用 Keychron Launcher(launcher.keychron.com)升级到最新固件,升级完关掉 Launcher 网页、用 USB 线连接再试";
    public const string QingLong4Hint = "青龙 4.0 三模版老固件可能没有逐键 RGB:先在 SKN Launcher(launcher.skn.net.cn)升到最新固件,升级完关掉网页、用 USB 线连接再试";
    /// <summary>
    /// These are volatile so a thread reading them sees the latest write without a lock.
    /// </summary>
    public static volatile bool ReceiverUnconfirmed;    // 收到无线接收器，但配对键盘没给出明确型号
    public static volatile string? ReceiverName;

    /// <summary>Q6 Ultra ANSI 布局。</summary>
    static KeychronKey[] BuildQ6()
    {
        var v = new List<KeychronKey>();
        // Helper arguments: n is the label and code the key usage code, with 0 for keys that have
        // none such as Fn and the macro keys. r and c are row and column, and led is the light's
        // index. x and y are the top-left position in key units, where 1 is a standard key, and w
        // and h are the size.
        void K(string n, int code, int r, int c, int led, double x, double y,
               double w = 1, double h = 1) => v.Add(new KeychronKey(n, code, r, c, led, x, y, w, h));

        // 灯位编号 0-107。
        double y0 = 0;
        K("Esc", 41, 0, 0, 0, 0, y0); // Esc
        // Each group of four F keys starts a quarter key after the previous group ends: F1 at
        // 1.25, F5 at 5.5, F9 at 9.75.
        for (int i = 0; i < 4; i++) K($"F{i + 1}", 58 + i, 0, 1 + i, 1 + i, 1.25 + i, y0);    // F1-F4
        for (int i = 0; i < 4; i++) K($"F{i + 5}", 62 + i, 0, 5 + i, 5 + i, 5.5 + i, y0);     // F5-F8
        for (int i = 0; i < 4; i++) K($"F{i + 9}", 66 + i, 0, 9 + i, 9 + i, 9.75 + i, y0);    // F9-F12
        K("PrtSc", 70, 0, 14, 13, 15.25, y0);
        K("Copilot", 0, 0, 15, 14, 16.25, y0);
        K("灯光", 0, 0, 16, 15, 17.25, y0);
        K("F13", 104, 0, 17, 16, 18.5, y0);
        K("F14", 105, 0, 18, 17, 19.5, y0);
        K("F15", 106, 0, 19, 18, 20.5, y0);
        K("F16", 107, 3, 16, 19, 21.5, y0);
        double y1 = 1.25;
        K("` ~", 53, 1, 0, 20, 0, y1);
        string[] nums = { "1 !", "2 @", "3 #", "4 $", "5 %", "6 ^", "7 &", "8 *", "9 (", "0 )" };
        for (int i = 0; i < nums.Length; i++) K(nums[i], 30 + i, 1, 1 + i, 21 + i, 1 + i, y1);
        K("- _", 45, 1, 11, 31, 11, y1);
        K("= +", 46, 1, 12, 32, 12, y1);
        K("Backspace", 42, 1, 13, 33, 13, y1, 2);
        K("Insert", 73, 1, 14, 34, 15.25, y1);
        K("Home", 74, 1, 15, 35, 16.25, y1);
        K("PgUp", 75, 1, 16, 36, 17.25, y1);
        K("Num Lock", 83, 1, 17, 37, 18.5, y1);
        K("Num /", 84, 1, 18, 38, 19.5, y1);
        K("Num *", 85, 1, 19, 39, 20.5, y1);
        K("Num -", 86, 3, 15, 40, 21.5, y1);
        double y2 = 2.25;
        K("Tab", 43, 2, 0, 41, 0, y2, 1.5);
        (string lbl, int code)[] q = { ("Q", 20), ("W", 26), ("E", 8), ("R", 21), ("T", 23),
                                       ("Y", 28), ("U", 24), ("I", 12), ("O", 18), ("P", 19) };
        for (int i = 0; i < q.Length; i++) K(q[i].lbl, q[i].code, 2, 1 + i, 42 + i, 1.5 + i, y2);
        K("[ {", 47, 2, 11, 52, 11.5, y2);
        K("] }", 48, 2, 12, 53, 12.5, y2);
        K("\\ |", 49, 2, 13, 54, 13.5, y2, 1.5);
        K("Delete", 76, 2, 14, 55, 15.25, y2);
        K("End", 77, 2, 15, 56, 16.25, y2);
        K("PgDn", 78, 2, 16, 57, 17.25, y2);
        K("Num 7", 95, 2, 17, 58, 18.5, y2);
        K("Num 8", 96, 2, 18, 59, 19.5, y2);
        K("Num 9", 97, 2, 19, 60, 20.5, y2);
        // Num + is two rows tall and takes LED 77, out of list order. List order never matters,
        // since each key carries its own LED index.
        K("Num +", 87, 3, 14, 77, 21.5, y2, 1, 2);
        double y3 = 3.25;
        K("Caps", 57, 3, 0, 61, 0, y3, 1.75);
        (string lbl, int code)[] a = { ("A", 4), ("S", 22), ("D", 7), ("F", 9), ("G", 10),
                                       ("H", 11), ("J", 13), ("K", 14), ("L", 15), ("; :", 51), ("' \"", 52) };
        for (int i = 0; i < a.Length; i++) K(a[i].lbl, a[i].code, 3, 1 + i, 62 + i, 1.75 + i, y3);
        K("Enter", 40, 3, 12, 73, 12.75, y3, 2.25);
        K("Num 4", 92, 3, 17, 74, 18.5, y3);
        K("Num 5", 93, 3, 18, 75, 19.5, y3);
        K("Num 6", 94, 3, 19, 76, 20.5, y3);
        double y4 = 4.25;
        K("Shift", 225, 4, 0, 78, 0, y4, 2.25);
        (string lbl, int code)[] z = { ("Z", 29), ("X", 27), ("C", 6), ("V", 25), ("B", 5),
                                       ("N", 17), ("M", 16), (", <", 54), (". >", 55), ("/ ?", 56) };
        for (int i = 0; i < z.Length; i++) K(z[i].lbl, z[i].code, 4, 2 + i, 79 + i, 2.25 + i, y4);
        K("Shift", 229, 4, 12, 89, 12.25, y4, 2.75);
        K("↑", 82, 4, 15, 90, 16.25, y4);
        K("Num 1", 89, 4, 17, 91, 18.5, y4);
        K("Num 2", 90, 4, 18, 92, 19.5, y4);
        K("Num 3", 91, 4, 19, 93, 20.5, y4);
        K("Num Enter", 88, 5, 19, 107, 21.5, y4, 1, 2);

        double y5 = 5.25;
        K("Ctrl", 224, 5, 0, 94, 0, y5, 1.25);
        K("Win", 227, 5, 1, 95, 1.25, y5, 1.25);
        K("Alt", 226, 5, 2, 96, 2.5, y5, 1.25);
        K("Space", 44, 5, 6, 97, 3.75, y5, 6.25);
        K("Alt", 230, 5, 10, 98, 10, y5, 1.25);
        K("Win", 231, 5, 11, 99, 11.25, y5, 1.25);
        K("Fn", 0, 5, 12, 100, 12.5, y5, 1.25);
        K("Ctrl", 228, 5, 13, 101, 13.75, y5, 1.25);
        K("←", 80, 5, 14, 102, 15.25, y5);
        K("↓", 81, 5, 15, 103, 16.25, y5);
        K("→", 79, 5, 16, 104, 17.25, y5);
        K("Num 0", 98, 5, 17, 105, 18.5, y5, 2);
        K("Num .", 99, 5, 18, 106, 20.5, y5);

        return v.ToArray();
    }

    /// <summary>Z5 Ultra ANSI 布局。</summary>
    static KeychronKey[] BuildZ5()
    {
        var v = new List<KeychronKey>();
        void K(string n, int code, int r, int c, int led, double x, double y,
               double w = 1, double h = 1) => v.Add(new KeychronKey(n, code, r, c, led, x, y, w, h));

        K("Esc", 41, 0, 0, 0, 0, 0);                                       // Esc
        // i / 4 is integer division, so each group of four gets an extra half-key gap. F4 (i = 3)
        // sits at 5, F5 (i = 4) at 6.5, and F12 (i = 11) at 14.
        for (int i = 0; i < 12; i++) K($"F{i + 1}", 58 + i, 0, 1 + i, 1 + i, i + 2 + i / 4 * 0.5, 0);
        K("Del", 76, 0, 13, 13, 15.25, 0);
        K("PrtSc", 70, 0, 15, 14, 16.5, 0);
        K("ScrLk", 71, 0, 16, 15, 17.5, 0);
        K("Pause", 72, 0, 17, 16, 18.5, 0);
        double y1 = 1.25;
        K("`", 53, 1, 0, 17, 0, y1);
        K("1", 30, 1, 1, 18, 1, y1);
        K("2", 31, 1, 2, 19, 2, y1);
        K("3", 32, 1, 3, 20, 3, y1);
        K("4", 33, 1, 4, 21, 4, y1);
        K("5", 34, 1, 5, 22, 5, y1);
        K("6", 35, 1, 6, 23, 6, y1);
        K("7", 36, 1, 7, 24, 7, y1);
        K("8", 37, 1, 8, 25, 8, y1);
        K("9", 38, 1, 9, 26, 9, y1);
        K("0", 39, 1, 10, 27, 10, y1);
        K("-", 45, 1, 11, 28, 11, y1);
        K("=", 46, 1, 12, 29, 12, y1);
        K("Backspace", 42, 1, 13, 30, 13, y1, 2);
        K("PgUp", 75, 1, 14, 31, 15.25, y1);
        K("NumLock", 83, 1, 15, 32, 16.5, y1);
        K("Num /", 84, 1, 16, 33, 17.5, y1);
        K("Num *", 85, 1, 17, 34, 18.5, y1);
        K("Num -", 86, 1, 18, 35, 19.5, y1);
        double y2 = 2.25;
        K("Tab", 43, 2, 0, 36, 0, y2, 1.5);
        K("Q", 20, 2, 1, 37, 1.5, y2);
        K("W", 26, 2, 2, 38, 2.5, y2);
        K("E", 8, 2, 3, 39, 3.5, y2);
        K("R", 21, 2, 4, 40, 4.5, y2);
        K("T", 23, 2, 5, 41, 5.5, y2);
        K("Y", 28, 2, 6, 42, 6.5, y2);
        K("U", 24, 2, 7, 43, 7.5, y2);
        K("I", 12, 2, 8, 44, 8.5, y2);
        K("O", 18, 2, 9, 45, 9.5, y2);
        K("P", 19, 2, 10, 46, 10.5, y2);
        K("[", 47, 2, 11, 47, 11.5, y2);
        K("]", 48, 2, 12, 48, 12.5, y2);
        K("\\", 49, 2, 13, 49, 13.5, y2, 1.5);
        K("PgDn", 78, 2, 14, 50, 15.25, y2);
        K("Num 7", 95, 2, 15, 51, 16.5, y2);
        K("Num 8", 96, 2, 16, 52, 17.5, y2);
        K("Num 9", 97, 2, 17, 53, 18.5, y2);
        double y3 = 3.25;
        K("Caps", 57, 3, 0, 55, 0, y3, 1.75);
        K("A", 4, 3, 1, 56, 1.75, y3);
        K("S", 22, 3, 2, 57, 2.75, y3);
        K("D", 7, 3, 3, 58, 3.75, y3);
        K("F", 9, 3, 4, 59, 4.75, y3);
        K("G", 10, 3, 5, 60, 5.75, y3);
        K("H", 11, 3, 6, 61, 6.75, y3);
        K("J", 13, 3, 7, 62, 7.75, y3);
        K("K", 14, 3, 8, 63, 8.75, y3);
        K("L", 15, 3, 9, 64, 9.75, y3);
        K(";", 51, 3, 10, 65, 10.75, y3);
        K("'", 52, 3, 11, 66, 11.75, y3);
        K("Enter", 40, 3, 12, 67, 12.75, y3, 2.25);
        K("Home", 74, 3, 13, 68, 15.25, y3);
        K("Num 4", 92, 3, 15, 69, 16.5, y3);
        K("Num 5", 93, 3, 16, 70, 17.5, y3);
        K("Num 6", 94, 3, 17, 71, 18.5, y3);
        // This key is listed with row 3 but placed on row 2, two rows tall. Its LED 54 falls
        // between Num 9 at 53 and Caps at 55.
        K("Num +", 87, 2, 18, 54, 19.5, y2, 1, 2);
        double y4 = 4.25;
        K("LShift", 225, 4, 0, 72, 0, y4, 2.25);
        K("Z", 29, 4, 2, 73, 2.25, y4);
        K("X", 27, 4, 3, 74, 3.25, y4);
        K("C", 6, 4, 4, 75, 4.25, y4);
        K("V", 25, 4, 5, 76, 5.25, y4);
        K("B", 5, 4, 6, 77, 6.25, y4);
        K("N", 17, 4, 7, 78, 7.25, y4);
        K("M", 16, 4, 8, 79, 8.25, y4);
        K(",", 54, 4, 9, 80, 9.25, y4);
        K(".", 55, 4, 10, 81, 10.25, y4);
        K("/", 56, 4, 11, 82, 11.25, y4);
        K("RShift", 229, 4, 12, 83, 12.25, y4, 1.75);
        // The arrow cluster sits a quarter key below its row.
        K("Up", 82, 4, 13, 84, 14.25, y4 + 0.25);
        K("Num 1", 89, 4, 15, 85, 16.5, y4);
        K("Num 2", 90, 4, 16, 86, 17.5, y4);
        K("Num 3", 91, 4, 17, 87, 18.5, y4);
        double y5 = 5.25;
        K("LCtrl", 224, 5, 0, 89, 0, y5, 1.25);
        K("LWin", 227, 5, 1, 90, 1.25, y5, 1.25);
        K("LAlt", 226, 5, 2, 91, 2.5, y5, 1.25);
        K("Space", 44, 5, 6, 92, 3.75, y5, 6.25);
        K("RAlt", 230, 5, 9, 93, 10, y5);
        K("Fn", 0, 5, 10, 94, 11, y5);
        K("RCtrl", 228, 5, 11, 95, 12, y5);
        K("Left", 80, 5, 12, 96, 13.25, y5 + 0.25);
        K("Down", 81, 5, 13, 97, 14.25, y5 + 0.25);
        K("Right", 79, 5, 14, 98, 15.25, y5 + 0.25);
        K("Num 0", 98, 5, 16, 99, 16.5, y5, 2);
        K("Num .", 99, 5, 17, 100, 18.5, y5);
        // Likewise on row 4, with LED 88 between Num 3 at 87 and LCtrl at 89.
        K("Num Enter", 88, 4, 18, 88, 19.5, y4, 1, 2);
        return v.ToArray();
    }

    /// <summary>Keychron K15 Max ANSI：左侧一列 M1-M5 宏键。</summary>
    static KeychronKey[] BuildK15Ansi()
    {
        var v = new List<KeychronKey>();
        void K(string n, int code, int r, int c, int led, double x, double y,
               double w = 1, double h = 1) => v.Add(new KeychronKey(n, code, r, c, led, x, y, w, h));

        K("Esc", 41, 0, 1, 0, 1.50, 0);
        K("F1", 58, 0, 2, 1, 2.75, 0); K("F2", 59, 0, 3, 2, 3.75, 0); K("F3", 60, 0, 4, 3, 4.75, 0); K("F4", 61, 0, 5, 4, 5.75, 0);
        K("F5", 62, 0, 6, 5, 7.00, 0); K("F6", 63, 0, 7, 6, 8.00, 0); K("F7", 64, 0, 8, 7, 9.75, 0); K("F8", 65, 0, 9, 8, 10.75, 0);
        K("F9", 66, 0, 10, 9, 12.00, 0); K("F10", 67, 0, 11, 10, 13.00, 0); K("F11", 68, 0, 12, 11, 14.00, 0); K("F12", 69, 0, 13, 12, 15.00, 0);
        K("Insert", 73, 0, 14, 13, 16.50, 0); K("Delete", 76, 0, 15, 14, 18.00, 0);
        K("M1", 0, 1, 0, 15, 0.50, 1.25);
        K("`", 53, 1, 1, 16, 2.00, 1.25); K("1", 30, 1, 2, 17, 3.00, 1.25); K("2", 31, 1, 3, 18, 4.00, 1.25); K("3", 32, 1, 4, 19, 5.00, 1.25); K("4", 33, 1, 5, 20, 6.00, 1.25); K("5", 34, 1, 6, 21, 7.00, 1.25); K("6", 35, 1, 7, 22, 8.00, 1.25);
        K("7", 36, 1, 8, 23, 9.50, 1.25); K("8", 37, 1, 9, 24, 10.50, 1.25); K("9", 38, 1, 10, 25, 11.50, 1.25); K("0", 39, 1, 11, 26, 12.50, 1.25); K("-", 45, 1, 12, 27, 13.50, 1.25); K("=", 46, 1, 13, 28, 14.50, 1.25); K("Backspace", 42, 1, 14, 29, 15.50, 1.25, 2);
        K("PgUp", 75, 1, 15, 30, 18.00, 1.25);
        K("M2", 0, 2, 0, 31, 0.25, 2.25);
        K("Tab", 43, 2, 1, 32, 1.75, 2.25, 1.5);
        K("Q", 20, 2, 2, 33, 3.25, 2.25); K("W", 26, 2, 3, 34, 4.25, 2.25); K("E", 8, 2, 4, 35, 5.25, 2.25); K("R", 21, 2, 5, 36, 6.25, 2.25); K("T", 23, 2, 6, 37, 7.25, 2.25);
        K("Y", 28, 2, 7, 38, 9.25, 2.25); K("U", 24, 2, 8, 39, 10.25, 2.25); K("I", 12, 2, 9, 40, 11.25, 2.25); K("O", 18, 2, 10, 41, 12.25, 2.25); K("P", 19, 2, 11, 42, 13.25, 2.25);
        K("[", 47, 2, 12, 43, 14.25, 2.25); K("]", 48, 2, 13, 44, 15.25, 2.25); K("\\", 49, 2, 14, 45, 16.25, 2.25, 1.5);
        K("PgDn", 78, 2, 15, 46, 18.00, 2.25);
        K("M3", 0, 3, 0, 47, 0.25, 3.25);
        K("Caps", 57, 3, 1, 48, 1.50, 3.25, 1.75);
        K("A", 4, 3, 2, 49, 3.25, 3.25); K("S", 22, 3, 3, 50, 4.25, 3.25); K("D", 7, 3, 4, 51, 5.25, 3.25); K("F", 9, 3, 5, 52, 6.25, 3.25);
        K("G", 10, 3, 7, 53, 7.25, 3.25);
        K("H", 11, 3, 8, 54, 9.50, 3.25); K("J", 13, 3, 9, 55, 10.50, 3.25); K("K", 14, 3, 10, 56, 11.50, 3.25); K("L", 15, 3, 11, 57, 12.50, 3.25);
        K(";", 51, 3, 12, 58, 13.50, 3.25); K("'", 52, 3, 13, 59, 14.50, 3.25); K("Enter", 40, 3, 14, 60, 15.50, 3.25, 2.25);
        K("Home", 74, 3, 15, 61, 18.25, 3.25);
        K("M4", 0, 4, 0, 62, 0.00, 4.25);
        K("LShift", 225, 4, 1, 63, 1.25, 4.25, 2.25); K("Z", 29, 4, 3, 64, 3.50, 4.25); K("X", 27, 4, 4, 65, 4.50, 4.25); K("C", 6, 4, 5, 66, 5.50, 4.25); K("V", 25, 4, 6, 67, 6.50, 4.25);
        // The two B keys share code 5 but have their own LEDs, 68 and 69, so only the LED index
        // tells them apart. The same goes for the two space halves.
        K("B", 5, 4, 7, 68, 7.50, 4.25); K("B 右", 5, 4, 8, 69, 9.00, 4.25); K("N", 17, 4, 9, 70, 10.00, 4.25); K("M", 16, 4, 10, 71, 11.00, 4.25);
        K(",", 54, 4, 11, 72, 12.00, 4.25); K(".", 55, 4, 12, 73, 13.00, 4.25); K("/", 56, 4, 13, 74, 14.00, 4.25); K("RShift", 229, 4, 14, 75, 15.00, 4.25, 1.75);
        K("Up", 82, 4, 15, 76, 17.25, 4.25);
        K("M5", 0, 5, 0, 77, 0.00, 5.25);
        K("LCtrl", 224, 5, 1, 78, 1.25, 5.25, 1.25); K("LWin", 227, 5, 2, 79, 2.50, 5.25, 1.25); K("LAlt", 226, 5, 3, 80, 4.25, 5.25, 1.25);
        K("Space 左", 44, 5, 5, 81, 5.50, 5.25, 2.25); K("Fn", 0, 5, 7, 82, 7.75, 5.25);
        K("Space 右", 44, 5, 9, 83, 9.25, 5.25, 2.75);
        K("RAlt", 230, 5, 10, 84, 12.00, 5.25); K("RCtrl", 228, 5, 11, 85, 13.00, 5.25);
        K("Left", 80, 5, 13, 86, 16.25, 5.25); K("Down", 81, 5, 14, 87, 17.25, 5.25); K("Right", 79, 5, 15, 88, 18.25, 5.25);
        return v.ToArray();
    }

    /// <summary>Keychron K15 Max ISO：竖 Enter、# 键，左 Shift 旁多一颗 ISO \。</summary>
    static KeychronKey[] BuildK15Iso()
    {
        var v = new List<KeychronKey>();
        void K(string n, int code, int r, int c, int led, double x, double y,
               double w = 1, double h = 1) => v.Add(new KeychronKey(n, code, r, c, led, x, y, w, h));

        K("Esc", 41, 0, 1, 0, 1.50, 0);
        K("F1", 58, 0, 2, 1, 2.75, 0); K("F2", 59, 0, 3, 2, 3.75, 0); K("F3", 60, 0, 4, 3, 4.75, 0); K("F4", 61, 0, 5, 4, 5.75, 0);
        K("F5", 62, 0, 6, 5, 7.00, 0); K("F6", 63, 0, 7, 6, 8.00, 0); K("F7", 64, 0, 8, 7, 9.75, 0); K("F8", 65, 0, 9, 8, 10.75, 0);
        K("F9", 66, 0, 10, 9, 12.00, 0); K("F10", 67, 0, 11, 10, 13.00, 0); K("F11", 68, 0, 12, 11, 14.00, 0); K("F12", 69, 0, 13, 12, 15.00, 0);
        K("Insert", 73, 0, 14, 13, 16.50, 0); K("Delete", 76, 0, 15, 14, 18.00, 0);
        K("M1", 0, 1, 0, 15, 0.50, 1.25);
        K("`", 53, 1, 1, 16, 2.00, 1.25); K("1", 30, 1, 2, 17, 3.00, 1.25); K("2", 31, 1, 3, 18, 4.00, 1.25); K("3", 32, 1, 4, 19, 5.00, 1.25); K("4", 33, 1, 5, 20, 6.00, 1.25); K("5", 34, 1, 6, 21, 7.00, 1.25); K("6", 35, 1, 7, 22, 8.00, 1.25);
        K("7", 36, 1, 8, 23, 9.50, 1.25); K("8", 37, 1, 9, 24, 10.50, 1.25); K("9", 38, 1, 10, 25, 11.50, 1.25); K("0", 39, 1, 11, 26, 12.50, 1.25); K("-", 45, 1, 12, 27, 13.50, 1.25); K("=", 46, 1, 13, 28, 14.50, 1.25); K("Backspace", 42, 1, 14, 29, 15.50, 1.25, 2);
        K("PgUp", 75, 1, 15, 30, 18.00, 1.25);
        K("M2", 0, 2, 0, 31, 0.25, 2.25);
        K("Tab", 43, 2, 1, 32, 1.75, 2.25, 1.5);
        K("Q", 20, 2, 2, 33, 3.25, 2.25); K("W", 26, 2, 3, 34, 4.25, 2.25); K("E", 8, 2, 4, 35, 5.25, 2.25); K("R", 21, 2, 5, 36, 6.25, 2.25); K("T", 23, 2, 6, 37, 7.25, 2.25);
        K("Y", 28, 2, 7, 38, 9.25, 2.25); K("U", 24, 2, 8, 39, 10.25, 2.25); K("I", 12, 2, 9, 40, 11.25, 2.25); K("O", 18, 2, 10, 41, 12.25, 2.25); K("P", 19, 2, 11, 42, 13.25, 2.25);
        // On ISO, Enter moves to row 2 at two rows tall and takes the LED that the ANSI backslash
        // had.
        K("[", 47, 2, 12, 43, 14.25, 2.25); K("]", 48, 2, 13, 44, 15.25, 2.25); K("Enter", 40, 2, 14, 45, 16.50, 2.25, 1.25, 2);
        K("PgDn", 78, 2, 15, 46, 18.00, 2.25);
        K("M3", 0, 3, 0, 47, 0.25, 3.25);
        K("Caps", 57, 3, 1, 48, 1.50, 3.25, 1.75);
        K("A", 4, 3, 2, 49, 3.25, 3.25); K("S", 22, 3, 3, 50, 4.25, 3.25); K("D", 7, 3, 4, 51, 5.25, 3.25); K("F", 9, 3, 5, 52, 6.25, 3.25);
        K("G", 10, 3, 7, 53, 7.25, 3.25);
        K("H", 11, 3, 8, 54, 9.50, 3.25); K("J", 13, 3, 9, 55, 10.50, 3.25); K("K", 14, 3, 10, 56, 11.50, 3.25); K("L", 15, 3, 11, 57, 12.50, 3.25);
        K(";", 51, 3, 12, 58, 13.50, 3.25); K("'", 52, 3, 13, 59, 14.50, 3.25); K("#", 50, 3, 14, 60, 15.50, 3.25);
        K("Home", 74, 3, 15, 61, 18.25, 3.25);
        K("M4", 0, 4, 0, 62, 0.00, 4.25);
        K("LShift", 225, 4, 1, 63, 1.25, 4.25, 1.25);
        // With this extra key after the shortened LShift, every later LED is one higher than on
        // ANSI: Z goes from 64 to 65 and Right from 88 to 89, for 90 LEDs in total.
        K("ISO \\", 100, 4, 2, 64, 2.50, 4.25);
        K("Z", 29, 4, 3, 65, 3.50, 4.25); K("X", 27, 4, 4, 66, 4.50, 4.25); K("C", 6, 4, 5, 67, 5.50, 4.25); K("V", 25, 4, 6, 68, 6.50, 4.25);
        K("B", 5, 4, 7, 69, 7.50, 4.25); K("B 右", 5, 4, 8, 70, 9.00, 4.25); K("N", 17, 4, 9, 71, 10.00, 4.25); K("M", 16, 4, 10, 72, 11.00, 4.25);
        K(",", 54, 4, 11, 73, 12.00, 4.25); K(".", 55, 4, 12, 74, 13.00, 4.25); K("/", 56, 4, 13, 75, 14.00, 4.25); K("RShift", 229, 4, 14, 76, 15.00, 4.25, 1.75);
        K("Up", 82, 4, 15, 77, 17.25, 4.25);
        K("M5", 0, 5, 0, 78, 0.00, 5.25);
        K("LCtrl", 224, 5, 1, 79, 1.25, 5.25, 1.25); K("LWin", 227, 5, 2, 80, 2.50, 5.25, 1.25); K("LAlt", 226, 5, 3, 81, 4.25, 5.25, 1.25);
        K("Space 左", 44, 5, 5, 82, 5.50, 5.25, 2.25); K("Fn", 0, 5, 7, 83, 7.75, 5.25);
        K("Space 右", 44, 5, 9, 84, 9.25, 5.25, 2.75);
        K("RAlt", 230, 5, 10, 85, 12.00, 5.25); K("RCtrl", 228, 5, 11, 86, 13.00, 5.25);
        K("Left", 80, 5, 13, 87, 16.25, 5.25); K("Down", 81, 5, 14, 88, 17.25, 5.25); K("Right", 79, 5, 15, 89, 18.25, 5.25);
        return v.ToArray();
    }

    /// <summary>青龙·惊碳 ANSI 布局：灯位编号 0-98。</summary>
    static KeychronKey[] BuildQingLongJT()
    {
        var v = new List<KeychronKey>();
        void K(string n, int code, int r, int c, int led, double x, double y,
               double w = 1, double h = 1) => v.Add(new KeychronKey(n, code, r, c, led, x, y, w, h));

        K("Esc", 41, 0, 0, 0, 0, 0);
        for (int i = 0; i < 12; i++) K($"F{i + 1}", 58 + i, 0, 1 + i, 1 + i, i + 2 + i / 4 * 0.5, 0);
        K("Del", 76, 0, 13, 13, 15.25, 0);
        K("Home", 74, 0, 15, 14, 16.5, 0);
        K("End", 77, 0, 16, 15, 17.5, 0);
        double y1 = 1.25;
        K("`", 53, 1, 0, 16, 0, y1);
        K("1", 30, 1, 1, 17, 1, y1);
        K("2", 31, 1, 2, 18, 2, y1);
        K("3", 32, 1, 3, 19, 3, y1);
        K("4", 33, 1, 4, 20, 4, y1);
        K("5", 34, 1, 5, 21, 5, y1);
        K("6", 35, 1, 6, 22, 6, y1);
        K("7", 36, 1, 7, 23, 7, y1);
        K("8", 37, 1, 8, 24, 8, y1);
        K("9", 38, 1, 9, 25, 9, y1);
        K("0", 39, 1, 10, 26, 10, y1);
        K("-", 45, 1, 11, 27, 11, y1);
        K("=", 46, 1, 12, 28, 12, y1);
        K("Backspace", 42, 1, 13, 29, 13, y1, 2);
        K("PgUp", 75, 1, 14, 30, 15.25, y1);
        K("NumLock", 83, 1, 15, 31, 16.5, y1);
        K("Num /", 84, 1, 16, 32, 17.5, y1);
        K("Num *", 85, 1, 17, 33, 18.5, y1);
        K("Num -", 86, 1, 18, 34, 19.5, y1);
        double y2 = 2.25;
        K("Tab", 43, 2, 0, 35, 0, y2, 1.5);
        K("Q", 20, 2, 1, 36, 1.5, y2);
        K("W", 26, 2, 2, 37, 2.5, y2);
        K("E", 8, 2, 3, 38, 3.5, y2);
        K("R", 21, 2, 4, 39, 4.5, y2);
        K("T", 23, 2, 5, 40, 5.5, y2);
        K("Y", 28, 2, 6, 41, 6.5, y2);
        K("U", 24, 2, 7, 42, 7.5, y2);
        K("I", 12, 2, 8, 43, 8.5, y2);
        K("O", 18, 2, 9, 44, 9.5, y2);
        K("P", 19, 2, 10, 45, 10.5, y2);
        K("[", 47, 2, 11, 46, 11.5, y2);
        K("]", 48, 2, 12, 47, 12.5, y2);
        K("\\", 49, 2, 13, 48, 13.5, y2, 1.5);
        K("PgDn", 78, 2, 14, 49, 15.25, y2);
        K("Num 7", 95, 2, 15, 50, 16.5, y2);
        K("Num 8", 96, 2, 16, 51, 17.5, y2);
        K("Num 9", 97, 2, 17, 52, 18.5, y2);
        K("Num +", 87, 2, 18, 53, 19.5, y2, 1, 2);
        double y3 = 3.25;
        K("Caps", 57, 3, 0, 54, 0, y3, 1.75);
        K("A", 4, 3, 1, 55, 1.75, y3);
        K("S", 22, 3, 2, 56, 2.75, y3);
        K("D", 7, 3, 3, 57, 3.75, y3);
        K("F", 9, 3, 4, 58, 4.75, y3);
        K("G", 10, 3, 5, 59, 5.75, y3);
        K("H", 11, 3, 6, 60, 6.75, y3);
        K("J", 13, 3, 7, 61, 7.75, y3);
        K("K", 14, 3, 8, 62, 8.75, y3);
        K("L", 15, 3, 9, 63, 9.75, y3);
        K(";", 51, 3, 10, 64, 10.75, y3);
        K("'", 52, 3, 11, 65, 11.75, y3);
        K("Enter", 40, 3, 13, 66, 12.75, y3, 2.25);
        K("Num 4", 92, 3, 15, 67, 16.5, y3);
        K("Num 5", 93, 3, 16, 68, 17.5, y3);
        K("Num 6", 94, 3, 17, 69, 18.5, y3);
        double y4 = 4.25;
        K("LShift", 225, 4, 0, 70, 0, y4, 2.25);
        K("Z", 29, 4, 2, 71, 2.25, y4);
        K("X", 27, 4, 3, 72, 3.25, y4);
        K("C", 6, 4, 4, 73, 4.25, y4);
        K("V", 25, 4, 5, 74, 5.25, y4);
        K("B", 5, 4, 6, 75, 6.25, y4);
        K("N", 17, 4, 7, 76, 7.25, y4);
        K("M", 16, 4, 8, 77, 8.25, y4);
        K(",", 54, 4, 9, 78, 9.25, y4);
        K(".", 55, 4, 10, 79, 10.25, y4);
        K("/", 56, 4, 11, 80, 11.25, y4);
        K("RShift", 229, 4, 13, 81, 12.25, y4, 1.75);
        K("Up", 82, 4, 14, 82, 14.25, y4);
        K("Num 1", 89, 4, 15, 83, 16.5, y4);
        K("Num 2", 90, 4, 16, 84, 17.5, y4);
        K("Num 3", 91, 4, 17, 85, 18.5, y4);
        K("Num Enter", 88, 4, 18, 86, 19.5, y4, 1, 2);
        double y5 = 5.25;
        K("LCtrl", 224, 5, 0, 87, 0, y5, 1.25);
        K("LWin", 227, 5, 1, 88, 1.25, y5, 1.25);
        K("LAlt", 226, 5, 2, 89, 2.5, y5, 1.25);
        K("Space", 44, 5, 6, 90, 3.75, y5, 6.25);
        K("RAlt", 230, 5, 9, 91, 10, y5);
        K("Fn", 0, 5, 10, 92, 11, y5);
        K("RCtrl", 228, 5, 11, 93, 12, y5);
        K("Left", 80, 5, 12, 94, 13.25, y5);
        K("Down", 81, 5, 13, 95, 14.25, y5);
        K("Right", 79, 5, 14, 96, 15.25, y5);
        K("Num 0", 98, 5, 16, 97, 16.5, y5, 2);
        K("Num .", 99, 5, 17, 98, 18.5, y5);
        return v.ToArray();
    }

    // Keychron K2 Pro ANSI：84 键，灯位编号 0-83。
    static KeychronKey[] BuildK2Ansi()
    {
        var v = new List<KeychronKey>();
        void K(string n, int code, int r, int c, int led, double x, double y,
               double w = 1, double h = 1) => v.Add(new KeychronKey(n, code, r, c, led, x, y, w, h));

        K("Esc", 41, 0, 0, 0, 0, 0);
        // Positions here are whole key units with no gaps between groups, so F1-F12 sit at x 1-12.
        for (int i = 0; i < 12; i++) K($"F{i + 1}", 58 + i, 0, 1 + i, 1 + i, 1 + i, 0);
        K("PrtSc", 70, 0, 13, 13, 13, 0);
        K("Delete", 76, 0, 14, 14, 14, 0);
        K("灯光", 0, 0, 15, 15, 15, 0);
        K("` ~", 53, 1, 0, 16, 0, 1);
        string[] nums = { "1 !", "2 @", "3 #", "4 $", "5 %", "6 ^", "7 &", "8 *", "9 (", "0 )" };
        for (int i = 0; i < nums.Length; i++) K(nums[i], 30 + i, 1, 1 + i, 17 + i, 1 + i, 1);
        K("- _", 45, 1, 11, 27, 11, 1);
        K("= +", 46, 1, 12, 28, 12, 1);
        K("Backspace", 42, 1, 13, 29, 13, 1, 2);
        K("PgUp", 75, 1, 15, 30, 15, 1);
        K("Tab", 43, 2, 0, 31, 0, 2, 1.5);
        (string lbl, int code)[] q = { ("Q", 20), ("W", 26), ("E", 8), ("R", 21), ("T", 23),
                                       ("Y", 28), ("U", 24), ("I", 12), ("O", 18), ("P", 19) };
        for (int i = 0; i < q.Length; i++) K(q[i].lbl, q[i].code, 2, 1 + i, 32 + i, 1.5 + i, 2);
        K("[ {", 47, 2, 11, 42, 11.5, 2);
        K("] }", 48, 2, 12, 43, 12.5, 2);
        K("\\ |", 49, 2, 13, 44, 13.5, 2, 1.5);
        K("PgDn", 78, 2, 15, 45, 15, 2);
        K("Caps", 57, 3, 0, 46, 0, 3, 1.75);
        (string lbl, int code)[] a = { ("A", 4), ("S", 22), ("D", 7), ("F", 9), ("G", 10),
                                       ("H", 11), ("J", 13), ("K", 14), ("L", 15),
                                       ("; :", 51), ("' \"", 52) };
        for (int i = 0; i < a.Length; i++) K(a[i].lbl, a[i].code, 3, 1 + i, 47 + i, 1.75 + i, 3);
        K("Enter", 40, 3, 13, 58, 12.75, 3, 2.25);
        K("Home", 74, 3, 15, 59, 15, 3);
        K("Shift", 225, 4, 0, 60, 0, 4, 2.25);
        (string lbl, int code)[] z = { ("Z", 29), ("X", 27), ("C", 6), ("V", 25), ("B", 5),
                                       ("N", 17), ("M", 16), (", <", 54), (". >", 55), ("/ ?", 56) };
        for (int i = 0; i < z.Length; i++) K(z[i].lbl, z[i].code, 4, 2 + i, 61 + i, 2.25 + i, 4);
        K("Shift", 229, 4, 13, 71, 12.25, 4, 1.75);
        K("↑", 82, 4, 14, 72, 14, 4);
        K("End", 77, 4, 15, 73, 15, 4);
        K("Ctrl", 224, 5, 0, 74, 0, 5, 1.25);
        K("Win", 227, 5, 1, 75, 1.25, 5, 1.25);
        K("Alt", 226, 5, 2, 76, 2.5, 5, 1.25);
        K("Space", 44, 5, 6, 77, 3.75, 5, 6.25);
        K("Alt", 230, 5, 10, 78, 10, 5);
        K("Fn", 0, 5, 11, 79, 11, 5);
        K("Ctrl", 228, 5, 12, 80, 12, 5);
        K("←", 80, 5, 13, 81, 13, 5);
        K("↓", 81, 5, 14, 82, 14, 5);
        K("→", 79, 5, 15, 83, 15, 5);
        return v.ToArray();
    }

    /// <summary>产品名包含 like 中任一段（以 | 分隔）即算匹配。</summary>
    public static bool NameOk(string? name, string like)
        => like.Split('|').Any(x => (name ?? "").Contains(x, StringComparison.OrdinalIgnoreCase));

    /// <summary>找能逐键点灯的 VIA raw HID 接口。</summary>
    public static HidDevice? Find(KeychronModel m)
    {
        // If enumeration itself fails, the result is null, the same as when no device is found.
        try
        {
            // A Pid of 0 is a wildcard, so every product ID under the vendor ID is tried.
            foreach (var d in DeviceList.Local.GetHidDevices(m.Vid, m.Pid == 0 ? null : m.Pid))
            {
                // A device whose queries throw is skipped, and the scan moves on to the next one.
                try
                {
                    string n = d.GetProductName() ?? "";
                    // Listed PIDs are dropped before any descriptor is read.
                    if (m.SkipPids.Contains(d.ProductID)) continue;
                    // RequireMatrix型号要求 33 字节的输入/输出报告。
                    if (m.RequireMatrix)
                    {
                        ReportDescriptor rd = d.GetReportDescriptor();
                        // An interface passes only if both maximum lengths are 33 and it has an
                        // input and an output report with ID 0 and length 33. Other interfaces of
                        // the same device fail here.
                        if (d.GetMaxInputReportLength() != 33 || d.GetMaxOutputReportLength() != 33
                            || !rd.InputReports.Any(r => r.ReportID == 0 && r.Length == 33)
                            || !rd.OutputReports.Any(r => r.ReportID == 0 && r.Length == 33)) continue;
                    }
                    if (m.StrictDynamic)
                    {
                        // HidSharp's maximum lengths include the report ID byte, so 33 means a
                        // 32-byte payload, and Interface receives the payload sizes.
                        if (!KeychronDynamic.Interface(d.VendorID, n,
                            d.GetMaxInputReportLength() - 1, d.GetMaxOutputReportLength() - 1)) continue;
                        ReportDescriptor rd = d.GetReportDescriptor();
                        if (!rd.InputReports.Any(r => r.ReportID == 0 && r.Length == 33)
                            || !rd.OutputReports.Any(r => r.ReportID == 0 && r.Length == 33)
                            || d.GetMaxInputReportLength() != 33 || d.GetMaxOutputReportLength() != 33) continue;
                    }
                    if (!NameOk(n, m.NameLike)) continue;
                    // 名称同样匹配的其他型号若 PID 精确对上，或本型号要让位而对方不让位，则让给对方。
                    if (Models.Any(o => o.Tag != m.Tag && NameOk(n, o.NameLike)
                        && (o.Pid != 0 ? o.Pid == d.ProductID : o.YieldTo == null && m.YieldTo != null))) continue;
                    // The name and sizes can fit several interfaces of one device, but only one
                    // whose descriptor carries Usage is returned.
                    if (!d.GetReportDescriptor().DeviceItems.Any(i => i.Usages.GetAllValues().Contains(Usage))) continue;
                    return d;
                }
                catch { }
            }
        }
        catch { }
        return null;
    }

    /// <summary>键盘在，且没有让位给在线的有线型号。</summary>
    public static bool Present(KeychronModel m) => !WiredPresent(m) && Find(m) != null;

    /// <summary>让位目标（YieldTo 与 YieldAlso）中任一型号在线。</summary>
    public static bool WiredPresent(KeychronModel m) => m.YieldTo != null
        && new[] { m.YieldTo }.Concat(m.YieldAlso).Any(t => Models.FirstOrDefault(o => o.Tag == t) is { } p && Find(p) != null);

    /// <summary>
    /// Scales the model's layout into the bounding box of the shared on-screen keyboard, whatever
    /// shape the layout has.
    /// </summary>
    public static KeySlot[] Keys(KeychronModel m)
    {
        // Aggregate and Max throw on empty input, so an empty shared keyboard or an empty layout
        // yields no slots.
        if (KeyMap.K99.Length == 0 || m.Layout.Length == 0) return Array.Empty<KeySlot>();
        var dr = KeyMap.K99.Select(k => k.Rect).Aggregate(RectangleF.Union);
        // Extent is in key units. For the Q6 that is 22.5 columns (Num + at 21.5, width 1) by 6.25
        // rows.
        double cols = m.Layout.Max(k => k.X + k.W), rows = m.Layout.Max(k => k.Y + k.H);
        // For the K2, cols is 16. With a box 800 wide, sx is 50, so a key at x 1 of width 1 starts
        // 52 in and is 46 wide. The 0.08 gap is split evenly between both sides so neighbours
        // never touch.
        double sx = dr.Width / cols, sy = dr.Height / rows, gap = 0.08;
        return m.Layout.Select(k =>
            new KeySlot(k.Led, k.Name, k.Code, new RectangleF(
                (float)(dr.X + (k.X + gap / 2) * sx), (float)(dr.Y + (k.Y + gap / 2) * sy),
                (float)((k.W - gap) * sx), (float)((k.H - gap) * sy)), null))
                    .ToArray();
    }

    public static readonly byte[] DarkHsv = { 170, 255, 255 };              // 不亮的键统一用这个蓝色

    /// <summary>RGB 转 VIA 的 HSV；太暗的颜色改用 DarkHsv。</summary>
    public static void Hsv(byte r8, byte g8, byte b8, byte[] o, int at)
    {
        // If the brightest channel is below 24, the colour is not converted and DarkHsv is written
        // instead. So (23,23,23) and black both come out as DarkHsv, never as zero brightness.
        if (Math.Max(r8, Math.Max(g8, b8)) < 24) { Array.Copy(DarkHsv, 0, o, at, 3); return; }
        HsvRaw(r8, g8, b8, o, at);
    }

    /// <summary>
    /// Hue and saturation are written on a 0-255 scale, and value is the brightest channel
    /// unchanged.
    /// </summary>
    public static void HsvRaw(byte r8, byte g8, byte b8, byte[] o, int at)
    {
        byte hi = Math.Max(r8, Math.Max(g8, b8));
        // Black returns all zeros here before d / mx could divide by zero. Hsv never reaches this
        // for black, because of the 24 cut-off.
        if (hi == 0) { o[at] = o[at + 1] = o[at + 2] = 0; return; }
        double r = r8, g = g8, b = b8, mx = hi, d = mx - Math.Min(r, Math.Min(g, b)), h = 0;
        if (d > 0)
            h = hi == r8 ? ((g - b) / d % 6) : hi == g8 ? ((b - r) / d + 2) : ((r - g) / d + 4);
        // Hue is in sixths and scaled to 0-255. Blue (0,0,255) gives h = 4, so 4/6*255+0.5 rounds
        // to 170, the DarkHsv hue. Magenta (255,0,255) gives h = -1, because C# % keeps the sign.
        // Then (-1/6 % 1 + 1) % 1 = 0.833, which becomes 213. The +1 and second % 1 fold a
        // negative hue into [0, 1).
        o[at] = (byte)((int)((h / 6 % 1 + 1) % 1 * 255 + 0.5) & 255);
        // Saturation is the channel spread over the brightest channel. For example, (200,100,100)
        // gives 100/200*255+0.5, which rounds to 128.
        o[at + 1] = (byte)Math.Min(255, (int)(d / mx * 255 + 0.5));
        o[at + 2] = hi;
    }

    /// <summary>把型号包装成 Board。</summary>
    public static Board MakeBoard(KeychronModel m)
    {
        var keys = Keys(m);
        // SettingsTag lets a receiver entry store under the same settings prefix as its wired
        // board. Leds takes the larger of the entry's count and LedMax.
        return new Board
        {
            Id = m.Tag, Title = m.Title, P = "lights." + (m.SettingsTag ?? m.Tag) + ".",
            DeviceTag = m.Pid == 0 ? $"VID_{m.Vid:X4}" : $"VID_{m.Vid:X4}&PID_{m.Pid:X4}",
            Keys = keys, Leds = Math.Max(m.Leds, m.LedMax),
            MakeLink = () => new KeychronLink(m),
            Present = () => Present(m),
            InputProduct = m.Pid == 0 ? n => NameOk(n, m.NameLike) : null,
        };
    }

    /// <summary>全部启用型号的 Board。</summary>
    public static IEnumerable<Board> Boards => Models.Where(m => m.Enabled).Select(MakeBoard);

    /// <summary>
    /// Static fields initialise in textual order, so Q6Ansi must stay above Z6Seed and every layout
    /// array above Models. Moved below them, they would still be null when read.
    /// </summary>
    public static readonly KeychronKey[] Q6Ansi = BuildQ6();
    /// <summary>
    /// Reuses the Q6 layout with two top-row keys renamed, then appends twelve media keys in a grid
    /// four wide at LEDs 108-119. For example, i = 5 gives "Media 6" with code 173 and LED 113, at
    /// x 19.5, y 7.5.
    /// </summary>
    public static readonly KeychronKey[] Z6Seed = Q6Ansi
        .Select(k => k.Name == "Copilot" ? k with { Name = "Scroll Lock", Code = 71 } :
            k.Name == "灯光" ? k with { Name = "Pause", Code = 72 } : k)
        .Concat(Enumerable.Range(0, 12).Select(i => new KeychronKey("Media " + (i + 1), 168 + i, 0, 0,
            108 + i, 18.5 + (i % 4), 6.5 + (i / 4))))
        .ToArray();
    public static readonly KeychronKey[] Z5Ansi = BuildZ5();

    public static readonly KeychronKey[] K15Ansi = BuildK15Ansi(), K15Iso = BuildK15Iso();
    public static readonly KeychronKey[] QingLongJT = BuildQingLongJT();
    public static readonly KeychronKey[] K2Ansi = BuildK2Ansi();

    /// <summary>
    /// Tags must stay unique, because lookups by Tag take the first match and the yield rule tells
    /// entries apart by Tag. Entries with PID 0 are recognised by name alone.
    /// </summary>
    public static readonly KeychronModel[] Models = Enumerable.Concat(new[]
    {
        new KeychronModel("z6ultra", "Keychron Z6 Ultra · 有线测试", 0x0000, 128, "Keychron Z6 Ultra 8K", true, Z6Seed)
        { StrictDynamic = true },
        new KeychronModel("q6ultra", "Q6 Ultra", 0x1260, 108, "Q6 Ultra", true, Q6Ansi),
        new KeychronModel("z5ultra", "Z5 Ultra", 0x0000, 101, "Z5", true, Z5Ansi)
        { LedMin = 95, LedMax = 106, ByCode = true },
        new KeychronModel("z5ultra-24g", "Z5 Ultra · 2.4G", 0x0000, 101, "Ultra-Link", true, Z5Ansi)
        { LedMin = 95, LedMax = 107, ByCode = true, SettingsTag = "z5ultra", YieldTo = "z5ultra",
          SkipPids = new[] { 0xD030 } },
        new KeychronModel("k15max", "Keychron K15 Max · 测试", 0x0AF0, 89, "K15 Max", true, K15Ansi)
        { FwHint = K15Hint },
        new KeychronModel("k15max-iso", "Keychron K15 Max ISO · 测试", 0x0AF1, 90, "K15 Max", true, K15Iso)
        { FwHint = K15Hint },
        new KeychronModel("qinglongjt", "SKN 青龙·惊碳(有线)", 0x1329, 99, "QingLong JT", true, QingLongJT)
        { Vid = 0x362D },
        new KeychronModel("qinglongjt-24g", "Ultra-Link 8K · 2.4G 接收器", 0x0000, 99, "Ultra-Link|Ultra link", true, QingLongJT)
        { Vid = 0x362D, SettingsTag = "qinglongjt", YieldTo = "qinglongjt",
          SkipPids = new[] { 0xD030, 0xD027, 0xD014, 0xD015 },
          YieldAlso = new[] { "qinglong4-8k", "qinglong4-ultra", "qinglong4" }
        },
        new KeychronModel("qinglong4-8k", "SKN 青龙 4.0 8K · 测试", 0x1322, 99, "QingLong", true, QingLongJT)
        { Vid = 0x362D },
        new KeychronModel("qinglong4-ultra", "SKN 青龙 4.0 Ultra · 测试", 0x132B, 99, "QingLong", true, QingLongJT)
        { Vid = 0x362D },
        new KeychronModel("qinglong4", "SKN 青龙 4.0 · 测试", 0x1313, 99, "QingLong", true, QingLongJT)
        { Vid = 0x362D, FwHint = QingLong4Hint },
        new KeychronModel("lemokey-lk7m96", "Lemokey LK7 M96 · 测试", 0x0800, 99, "LK7", true, QingLongJT)
        { Vid = 0x362D },
        new KeychronModel("k2pro", "Keychron K2 Pro · 测试", 0x0220, 84, "K2 Pro", true, K2Ansi),
    }, TunerKeychronCatalog.Models).ToArray();
    public static readonly string[] ReceiverHint = { "已找到 Ultra-Link 接收器，配对键盘尚未确认",
        "唤醒键盘并切到 2.4G。只有读到受支持的配对型号后才会启动灯效。" };
    public static DateTime NoteUntil = DateTime.MinValue;
    public static readonly string[] NotePerKey = { "已认出 Peldera 逐键亮度版固件", "每颗灯的明暗都能单独控制，暗的键会真正熄灭" };
    public static readonly string[] NoteLegacy = { "这把键盘的单键不能熄灭，暗的地方会显示成深蓝",
        "整体亮度跟着键盘自己的亮度设置（Fn 调）" };
    public static readonly string[] NoteBlack = { "这把键盘没有单键亮度：暗的键熄灭，亮的键共用一个亮度",
        "按到熄灭的键时附近会短暂闪一下" };
    /// <summary>
    /// Replaced at run time by one of the note arrays and starts as the legacy text.
    /// </summary>
    public static string[] Note = NoteLegacy;                           // 决定设置窗口的说明文字
}
