using System.Linq;

namespace DeviceBattery;

/// <summary>
/// Lists the wired experimental models and turns each one into a Board entry that the rest of the
/// lighting code consumes.
/// </summary>
static class TunerLogiCatalog {
    /// <summary>
    /// This user-facing text promises ANSI main-block keys only. Layouts that add macro, logo or
    /// non-ANSI keys should come with a matching change here.
    /// </summary>
    public const string Hint = "实验适配，仅 USB 有线主键 RGB；先退出 G HUB/LGS。只提供 ANSI 主键模板；宏键、Logo、媒体指示灯、ISO/JIS 未适配。灯位待实机；停止回白光，重新连接回到键盘自己的灯效。";

    /// <summary>
    /// In each entry the two codes after the name are the same HID keyboard usage, except Fn, which
    /// has 0 first and 231 second. The next two numbers are a grid position: column 1 to 17 and row
    /// 1 to 6. The last two are always 1 here. This layout has no numeric keypad and holds 87 keys.
    /// Adding or removing a key changes the Leds count of every board built from it.
    /// </summary>
    static readonly G813.Key[] g410Layout = [
        new("Esc", 41, 41, 1, 1, 1, 1), new("F1", 58, 58, 2, 1, 1, 1), new("F2", 59, 59, 3, 1, 1, 1), new("F3", 60, 60, 4, 1, 1, 1), new("F4", 61, 61, 5, 1, 1, 1),
        new("F5", 62, 62, 6, 1, 1, 1), new("F6", 63, 63, 7, 1, 1, 1), new("F7", 64, 64, 8, 1, 1, 1), new("F8", 65, 65, 9, 1, 1, 1),
        new("F9", 66, 66, 10, 1, 1, 1), new("F10", 67, 67, 11, 1, 1, 1), new("F11", 68, 68, 12, 1, 1, 1), new("F12", 69, 69, 13, 1, 1, 1),
        new("Print Screen", 70, 70, 15, 1, 1, 1), new("Scroll Lock", 71, 71, 16, 1, 1, 1), new("Pause Break", 72, 72, 17, 1, 1, 1),
        new("`", 53, 53, 1, 2, 1, 1), new("1", 30, 30, 2, 2, 1, 1), new("2", 31, 31, 3, 2, 1, 1), new("3", 32, 32, 4, 2, 1, 1), new("4", 33, 33, 5, 2, 1, 1),
        new("5", 34, 34, 6, 2, 1, 1), new("6", 35, 35, 7, 2, 1, 1), new("7", 36, 36, 8, 2, 1, 1), new("8", 37, 37, 9, 2, 1, 1),
        new("9", 38, 38, 10, 2, 1, 1), new("0", 39, 39, 11, 2, 1, 1), new("-_", 45, 45, 12, 2, 1, 1), new("=+", 46, 46, 13, 2, 1, 1), new("Backspace", 42, 42, 14, 2, 1, 1),
        new("Insert", 73, 73, 15, 2, 1, 1), new("Home", 74, 74, 16, 2, 1, 1), new("Page Up", 75, 75, 17, 2, 1, 1),
        new("Tab", 43, 43, 1, 3, 1, 1), new("Q", 20, 20, 2, 3, 1, 1), new("W", 26, 26, 3, 3, 1, 1), new("E", 8, 8, 4, 3, 1, 1), new("R", 21, 21, 5, 3, 1, 1),
        new("T", 23, 23, 6, 3, 1, 1), new("Y", 28, 28, 7, 3, 1, 1), new("U", 24, 24, 8, 3, 1, 1), new("I", 12, 12, 9, 3, 1, 1), new("O", 18, 18, 10, 3, 1, 1),
        new("P", 19, 19, 11, 3, 1, 1), new("[", 47, 47, 12, 3, 1, 1), new("]", 48, 48, 13, 3, 1, 1), new("\\", 49, 49, 14, 3, 1, 1),
        new("Del", 76, 76, 15, 3, 1, 1), new("End", 77, 77, 16, 3, 1, 1), new("Page Down", 78, 78, 17, 3, 1, 1),
        new("CapsLock", 57, 57, 1, 4, 1, 1), new("A", 4, 4, 2, 4, 1, 1), new("S", 22, 22, 3, 4, 1, 1), new("D", 7, 7, 4, 4, 1, 1), new("F", 9, 9, 5, 4, 1, 1),
        new("G", 10, 10, 6, 4, 1, 1), new("H", 11, 11, 7, 4, 1, 1), new("J", 13, 13, 8, 4, 1, 1), new("K", 14, 14, 9, 4, 1, 1), new("L", 15, 15, 10, 4, 1, 1),
        new(";", 51, 51, 11, 4, 1, 1), new("'", 52, 52, 12, 4, 1, 1), new("Enter", 40, 40, 14, 4, 1, 1),
        new("Left Shift", 225, 225, 1, 5, 1, 1), new("Z", 29, 29, 2, 5, 1, 1), new("X", 27, 27, 3, 5, 1, 1), new("C", 6, 6, 4, 5, 1, 1), new("V", 25, 25, 5, 5, 1, 1),
        new("B", 5, 5, 6, 5, 1, 1), new("N", 17, 17, 7, 5, 1, 1), new("M", 16, 16, 8, 5, 1, 1), new(",", 54, 54, 9, 5, 1, 1), new(".", 55, 55, 10, 5, 1, 1),
        new("/", 56, 56, 11, 5, 1, 1), new("Right Shift", 229, 229, 14, 5, 1, 1), new("Up Arrow", 82, 82, 16, 5, 1, 1),
        new("Left Ctrl", 224, 224, 1, 6, 1, 1), new("Left Win", 227, 227, 2, 6, 1, 1), new("Left Alt", 226, 226, 3, 6, 1, 1),
        new("Space", 44, 44, 7, 6, 1, 1), new("Right Alt", 230, 230, 11, 6, 1, 1), new("Fn", 0, 231, 12, 6, 1, 1),
        new("Menu", 101, 101, 13, 6, 1, 1), new("Right Ctrl", 228, 228, 14, 6, 1, 1), new("Left Arrow", 80, 80, 15, 6, 1, 1), new("Down Arrow", 81, 81, 16, 6, 1, 1), new("Right Arrow", 79, 79, 17, 6, 1, 1),
    ];
    /// <summary>
    /// This is the G410 set plus 17 keypad keys in columns 18 to 21, for 104 entries. The two G810
    /// PIDs share this one array.
    /// </summary>
    static readonly G813.Key[] g810Layout = [
        new("Esc", 41, 41, 1, 1, 1, 1), new("F1", 58, 58, 2, 1, 1, 1), new("F2", 59, 59, 3, 1, 1, 1), new("F3", 60, 60, 4, 1, 1, 1), new("F4", 61, 61, 5, 1, 1, 1),
        new("F5", 62, 62, 6, 1, 1, 1), new("F6", 63, 63, 7, 1, 1, 1), new("F7", 64, 64, 8, 1, 1, 1), new("F8", 65, 65, 9, 1, 1, 1),
        new("F9", 66, 66, 10, 1, 1, 1), new("F10", 67, 67, 11, 1, 1, 1), new("F11", 68, 68, 12, 1, 1, 1), new("F12", 69, 69, 13, 1, 1, 1),
        new("Print Screen", 70, 70, 15, 1, 1, 1), new("Scroll Lock", 71, 71, 16, 1, 1, 1), new("Pause Break", 72, 72, 17, 1, 1, 1),
        new("`", 53, 53, 1, 2, 1, 1), new("1", 30, 30, 2, 2, 1, 1), new("2", 31, 31, 3, 2, 1, 1), new("3", 32, 32, 4, 2, 1, 1), new("4", 33, 33, 5, 2, 1, 1),
        new("5", 34, 34, 6, 2, 1, 1), new("6", 35, 35, 7, 2, 1, 1), new("7", 36, 36, 8, 2, 1, 1), new("8", 37, 37, 9, 2, 1, 1),
        new("9", 38, 38, 10, 2, 1, 1), new("0", 39, 39, 11, 2, 1, 1), new("-_", 45, 45, 12, 2, 1, 1), new("=+", 46, 46, 13, 2, 1, 1), new("Backspace", 42, 42, 14, 2, 1, 1),
        new("Insert", 73, 73, 15, 2, 1, 1), new("Home", 74, 74, 16, 2, 1, 1), new("Page Up", 75, 75, 17, 2, 1, 1),
        new("NumLock", 83, 83, 18, 2, 1, 1), new("Num /", 84, 84, 19, 2, 1, 1), new("Num *", 85, 85, 20, 2, 1, 1), new("Num -", 86, 86, 21, 2, 1, 1),
        new("Tab", 43, 43, 1, 3, 1, 1), new("Q", 20, 20, 2, 3, 1, 1), new("W", 26, 26, 3, 3, 1, 1), new("E", 8, 8, 4, 3, 1, 1), new("R", 21, 21, 5, 3, 1, 1),
        new("T", 23, 23, 6, 3, 1, 1), new("Y", 28, 28, 7, 3, 1, 1), new("U", 24, 24, 8, 3, 1, 1), new("I", 12, 12, 9, 3, 1, 1), new("O", 18, 18, 10, 3, 1, 1),
        new("P", 19, 19, 11, 3, 1, 1), new("[", 47, 47, 12, 3, 1, 1), new("]", 48, 48, 13, 3, 1, 1), new("\\", 49, 49, 14, 3, 1, 1),
        new("Del", 76, 76, 15, 3, 1, 1), new("End", 77, 77, 16, 3, 1, 1), new("Page Down", 78, 78, 17, 3, 1, 1),
        new("Num 7", 95, 95, 18, 3, 1, 1), new("Num 8", 96, 96, 19, 3, 1, 1), new("Num 9", 97, 97, 20, 3, 1, 1), new("Num +", 87, 87, 21, 3, 1, 1),
        new("CapsLock", 57, 57, 1, 4, 1, 1), new("A", 4, 4, 2, 4, 1, 1), new("S", 22, 22, 3, 4, 1, 1), new("D", 7, 7, 4, 4, 1, 1), new("F", 9, 9, 5, 4, 1, 1),
        new("G", 10, 10, 6, 4, 1, 1), new("H", 11, 11, 7, 4, 1, 1), new("J", 13, 13, 8, 4, 1, 1), new("K", 14, 14, 9, 4, 1, 1), new("L", 15, 15, 10, 4, 1, 1),
        new(";", 51, 51, 11, 4, 1, 1), new("'", 52, 52, 12, 4, 1, 1), new("Enter", 40, 40, 14, 4, 1, 1),
        new("Num 4", 92, 92, 18, 4, 1, 1), new("Num 5", 93, 93, 19, 4, 1, 1), new("Num 6", 94, 94, 20, 4, 1, 1),
        new("Left Shift", 225, 225, 1, 5, 1, 1), new("Z", 29, 29, 2, 5, 1, 1), new("X", 27, 27, 3, 5, 1, 1), new("C", 6, 6, 4, 5, 1, 1), new("V", 25, 25, 5, 5, 1, 1),
        new("B", 5, 5, 6, 5, 1, 1), new("N", 17, 17, 7, 5, 1, 1), new("M", 16, 16, 8, 5, 1, 1), new(",", 54, 54, 9, 5, 1, 1), new(".", 55, 55, 10, 5, 1, 1),
        new("/", 56, 56, 11, 5, 1, 1), new("Right Shift", 229, 229, 14, 5, 1, 1), new("Up Arrow", 82, 82, 16, 5, 1, 1),
        new("Num 1", 89, 89, 18, 5, 1, 1), new("Num 2", 90, 90, 19, 5, 1, 1), new("Num 3", 91, 91, 20, 5, 1, 1), new("Num Enter", 88, 88, 21, 5, 1, 1),
        new("Left Ctrl", 224, 224, 1, 6, 1, 1), new("Left Win", 227, 227, 2, 6, 1, 1), new("Left Alt", 226, 226, 3, 6, 1, 1),
        new("Space", 44, 44, 7, 6, 1, 1), new("Right Alt", 230, 230, 11, 6, 1, 1), new("Fn", 0, 231, 12, 6, 1, 1),
        new("Menu", 101, 101, 13, 6, 1, 1), new("Right Ctrl", 228, 228, 14, 6, 1, 1), new("Left Arrow", 80, 80, 15, 6, 1, 1), new("Down Arrow", 81, 81, 16, 6, 1, 1), new("Right Arrow", 79, 79, 17, 6, 1, 1),
        new("Num 0", 98, 98, 18, 6, 1, 1), new("Num .", 99, 99, 19, 6, 1, 1),
    ];
    /// <summary>
    /// This holds the same keys and positions as the G810 array, but as a separate array. Editing
    /// one does not change the other.
    /// </summary>
    static readonly G813.Key[] g910Layout = [
        new("Esc", 41, 41, 1, 1, 1, 1), new("F1", 58, 58, 2, 1, 1, 1), new("F2", 59, 59, 3, 1, 1, 1), new("F3", 60, 60, 4, 1, 1, 1), new("F4", 61, 61, 5, 1, 1, 1),
        new("F5", 62, 62, 6, 1, 1, 1), new("F6", 63, 63, 7, 1, 1, 1), new("F7", 64, 64, 8, 1, 1, 1), new("F8", 65, 65, 9, 1, 1, 1),
        new("F9", 66, 66, 10, 1, 1, 1), new("F10", 67, 67, 11, 1, 1, 1), new("F11", 68, 68, 12, 1, 1, 1), new("F12", 69, 69, 13, 1, 1, 1),
        new("Print Screen", 70, 70, 15, 1, 1, 1), new("Scroll Lock", 71, 71, 16, 1, 1, 1), new("Pause Break", 72, 72, 17, 1, 1, 1),
        new("`", 53, 53, 1, 2, 1, 1), new("1", 30, 30, 2, 2, 1, 1), new("2", 31, 31, 3, 2, 1, 1), new("3", 32, 32, 4, 2, 1, 1), new("4", 33, 33, 5, 2, 1, 1),
        new("5", 34, 34, 6, 2, 1, 1), new("6", 35, 35, 7, 2, 1, 1), new("7", 36, 36, 8, 2, 1, 1), new("8", 37, 37, 9, 2, 1, 1),
        new("9", 38, 38, 10, 2, 1, 1), new("0", 39, 39, 11, 2, 1, 1), new("-_", 45, 45, 12, 2, 1, 1), new("=+", 46, 46, 13, 2, 1, 1), new("Backspace", 42, 42, 14, 2, 1, 1),
        new("Insert", 73, 73, 15, 2, 1, 1), new("Home", 74, 74, 16, 2, 1, 1), new("Page Up", 75, 75, 17, 2, 1, 1),
        new("NumLock", 83, 83, 18, 2, 1, 1), new("Num /", 84, 84, 19, 2, 1, 1), new("Num *", 85, 85, 20, 2, 1, 1), new("Num -", 86, 86, 21, 2, 1, 1),
        new("Tab", 43, 43, 1, 3, 1, 1), new("Q", 20, 20, 2, 3, 1, 1), new("W", 26, 26, 3, 3, 1, 1), new("E", 8, 8, 4, 3, 1, 1), new("R", 21, 21, 5, 3, 1, 1),
        new("T", 23, 23, 6, 3, 1, 1), new("Y", 28, 28, 7, 3, 1, 1), new("U", 24, 24, 8, 3, 1, 1), new("I", 12, 12, 9, 3, 1, 1), new("O", 18, 18, 10, 3, 1, 1),
        new("P", 19, 19, 11, 3, 1, 1), new("[", 47, 47, 12, 3, 1, 1), new("]", 48, 48, 13, 3, 1, 1), new("\\", 49, 49, 14, 3, 1, 1),
        new("Del", 76, 76, 15, 3, 1, 1), new("End", 77, 77, 16, 3, 1, 1), new("Page Down", 78, 78, 17, 3, 1, 1),
        new("Num 7", 95, 95, 18, 3, 1, 1), new("Num 8", 96, 96, 19, 3, 1, 1), new("Num 9", 97, 97, 20, 3, 1, 1), new("Num +", 87, 87, 21, 3, 1, 1),
        new("CapsLock", 57, 57, 1, 4, 1, 1), new("A", 4, 4, 2, 4, 1, 1), new("S", 22, 22, 3, 4, 1, 1), new("D", 7, 7, 4, 4, 1, 1), new("F", 9, 9, 5, 4, 1, 1),
        new("G", 10, 10, 6, 4, 1, 1), new("H", 11, 11, 7, 4, 1, 1), new("J", 13, 13, 8, 4, 1, 1), new("K", 14, 14, 9, 4, 1, 1), new("L", 15, 15, 10, 4, 1, 1),
        new(";", 51, 51, 11, 4, 1, 1), new("'", 52, 52, 12, 4, 1, 1), new("Enter", 40, 40, 14, 4, 1, 1),
        new("Num 4", 92, 92, 18, 4, 1, 1), new("Num 5", 93, 93, 19, 4, 1, 1), new("Num 6", 94, 94, 20, 4, 1, 1),
        new("Left Shift", 225, 225, 1, 5, 1, 1), new("Z", 29, 29, 2, 5, 1, 1), new("X", 27, 27, 3, 5, 1, 1), new("C", 6, 6, 4, 5, 1, 1), new("V", 25, 25, 5, 5, 1, 1),
        new("B", 5, 5, 6, 5, 1, 1), new("N", 17, 17, 7, 5, 1, 1), new("M", 16, 16, 8, 5, 1, 1), new(",", 54, 54, 9, 5, 1, 1), new(".", 55, 55, 10, 5, 1, 1),
        new("/", 56, 56, 11, 5, 1, 1), new("Right Shift", 229, 229, 14, 5, 1, 1), new("Up Arrow", 82, 82, 16, 5, 1, 1),
        new("Num 1", 89, 89, 18, 5, 1, 1), new("Num 2", 90, 90, 19, 5, 1, 1), new("Num 3", 91, 91, 20, 5, 1, 1), new("Num Enter", 88, 88, 21, 5, 1, 1),
        new("Left Ctrl", 224, 224, 1, 6, 1, 1), new("Left Win", 227, 227, 2, 6, 1, 1), new("Left Alt", 226, 226, 3, 6, 1, 1),
        new("Space", 44, 44, 7, 6, 1, 1), new("Right Alt", 230, 230, 11, 6, 1, 1), new("Fn", 0, 231, 12, 6, 1, 1),
        new("Menu", 101, 101, 13, 6, 1, 1), new("Right Ctrl", 228, 228, 14, 6, 1, 1), new("Left Arrow", 80, 80, 15, 6, 1, 1), new("Down Arrow", 81, 81, 16, 6, 1, 1), new("Right Arrow", 79, 79, 17, 6, 1, 1),
        new("Num 0", 98, 98, 18, 6, 1, 1), new("Num .", 99, 99, 19, 6, 1, 1),
    ];
    /// <summary>
    /// Two PIDs can share a title, map and layout, as the G810 and G910 pairs do. They differ only
    /// in Pid and Id. G410 and G810 entries use 0x0C, 61 and 93, while G910 entries use 0x0F, 59
    /// and 91; in both sets ApplyOp is WriteOp plus 32.
    /// </summary>
    public static readonly Model[] Models = [
        new(0xC330, "logi-tuner-c330", "罗技 G410 · 有线实验（ANSI主键）", "tuner_logi_g410_map", 0x0C, 61, 93, g410Layout),
        new(0xC331, "logi-tuner-c331", "罗技 G810 · 有线实验（ANSI主键）", "tuner_logi_g810_map", 0x0C, 61, 93, g810Layout),
        new(0xC337, "logi-tuner-c337", "罗技 G810 · 有线实验（ANSI主键）", "tuner_logi_g810_map", 0x0C, 61, 93, g810Layout),
        new(0xC335, "logi-tuner-c335", "罗技 G910 · 有线实验（ANSI主键）", "tuner_logi_g910_map", 0x0F, 59, 91, g910Layout),
        new(0xC32B, "logi-tuner-c32b", "罗技 G910 · 有线实验（ANSI主键）", "tuner_logi_g910_map", 0x0F, 59, 91, g910Layout),
    ];
    /// <summary>
    /// Builds one Board per Model when the class is first used, so this array always lines up with
    /// Models by index. Each Id becomes a settings prefix such as "lights.logi-tuner-c330.", so Ids
    /// must stay unique. Pid is formatted as four uppercase hex digits, so 0xC32B gives
    /// "VID_046D&amp;PID_C32B". The key map comes from the Map name plus ".json", and only Item1 of
    /// the loaded result is used. Leds follows the layout length: 87 for G410 entries and 104 for
    /// G810 and G910 entries.
    /// </summary>
    public static readonly Board[] Boards = Models.Select(m => new Board {
        Id = m.Id, Title = m.Title, P = "lights." + m.Id + ".", DeviceTag = $"VID_046D&PID_{m.Pid:X4}",
        Keys = CMK87.Load(m.Map + ".json").Item1, Leds = m.Layout.Length,
        Present = () => G610.Find(m.Pid, 0xFF430604u) is not null && G610.Find(m.Pid, 0xFF430602u) is not null,
        MakeLink = () => new G8080Link(m.Pid, m.Id, m.Layout, m.Feature, m.WriteOp, m.ApplyOp),
    }).ToArray();

    /// <summary>
    /// Layout may be the same array instance across several models. Record equality compares it by
    /// reference, not by its contents.
    /// </summary>
    public sealed record Model(int Pid, string Id, string Title, string Map, byte Feature, byte WriteOp, byte ApplyOp, G813.Key[] Layout);
}
