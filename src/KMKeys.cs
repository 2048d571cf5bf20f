using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

// ════════════════════════════════════════════════════════════════
//  热调范围 · 给「+/-」设软限，让调参不会一按就飞出常用区
//
//  按下「亮度/饱和/速度 ±1」时夹在 [Lo,Hi] 限内，已在范围外则保持。
//  范围按板存键 keymap.hotRange.{板}.{kind}.{lo|hi}，未设时取 Spec 极限。
// ════════════════════════════════════════════════════════════════
internal static class HotRange
{
    /// 硬极限 + 步宽。
    public record Spec(double Lo, double Hi, double Step);
    public static readonly Dictionary<string, Spec> Specs = new()
    {
        ["bright"] = new(5, 300, 5),
        ["sat"] = new(0, 100, 5),
        ["speed"] = new(0.25, 3, 0.05),
    };

    /// 动作名 → kind；非热调 kind 返 null。
    public static string? Kind(string action) => action switch
    {
        "brightUp" or "brightDown" => "bright",
        "satUp" or "satDown" => "sat",
        "speedUp" or "speedDown" => "speed",
        _ => null,
    };

    static string K(string board, string kind, string end) => $"keymap.hotRange.{board}.{kind}.{end}";

    /// 板 × kind 的当前范围 · 缺省回 Spec 极限。
    public static (double lo, double hi) Get(string board, string kind)
    {
        // The dictionary indexer throws KeyNotFoundException for an unknown kind.
        var sp = Specs[kind];
        if (board == null) return (sp.Lo, sp.Hi);
        // Stored values are clamped into the Spec limits, so an out-of-range setting cannot widen
        // the range.
        double l = Math.Clamp(Settings.Double(K(board, kind, "lo"), sp.Lo), sp.Lo, sp.Hi);
        double h = Math.Clamp(Settings.Double(K(board, kind, "hi"), sp.Hi), sp.Lo, sp.Hi);
        // A stored lo above hi is swapped rather than rejected.
        return l <= h ? (l, h) : (h, l);
    }

    /// 当前是默认 = 未改（未存 lo/hi，或存了等同 Spec 极限）。
    public static bool IsDefault(string board, string kind)
    {
        var (lo, hi) = Get(board, kind);
        var sp = Specs[kind];
        // Exact compare works because Get returns the Spec values themselves when nothing is
        // stored.
        return lo == sp.Lo && hi == sp.Hi;
    }

    /// 设范围 · 钳回 Spec 极限 · 两端都等极限 → Reset（清自定义）。
    public static void Set(string board, string kind, double? lo, double? hi)
    {
        // Unlike Get, a null board or an unknown kind is ignored here rather than throwing.
        if (board == null || !Specs.TryGetValue(kind, out var sp)) return;
        var (l0, h0) = Get(board, kind);
        double l = Math.Clamp(lo ?? l0, sp.Lo, sp.Hi);
        double h = Math.Clamp(hi ?? h0, sp.Lo, sp.Hi);
        // The end being changed wins, so moving lo past hi drags hi up. When both are given, lo
        // wins, because after this line h < l cannot hold.
        if (lo != null && l > h) h = l;   // 调 lo 越过 hi → 抬 hi
        if (hi != null && h < l) l = h;   // 调 hi 压到 lo 以下 → 降 lo
        // When both ends equal the Spec limits, the keys are cleared instead of stored. IsDefault
        // then stays true and Step keeps using the caller's absolute limits.
        if (l == sp.Lo && h == sp.Hi) { Reset(board, kind); return; }
        Settings.Set(K(board, kind, "lo"), l);
        Settings.Set(K(board, kind, "hi"), h);
    }

    /// 复位到 Spec 极限（清存储键）。
    public static void Reset(string board, string kind)
    {
        // Keys are removed by exact match, so other boards and kinds keep their ranges.
        string lo = K(board, kind, "lo"), hi = K(board, kind, "hi");
        Settings.RemoveWhere(k => k == lo || k == hi);
    }

    /// 一次热调「±1」的结果：应到的值（已钳在 [l, h] 内 · 若当前已在范围外则位置不动、
    /// 仅判边缘给 edge） + 边缘：到下限 edge=-1、上限 edge=+1，未到边缘为 0。
    public static (double v, int edge) Step(string board, string kind, double cur, double d,
                          double absLo, double absHi, double scale, Func<double, double> round)
    {
        var (l0, h0) = Get(board, kind);
        bool isDef = IsDefault(board, kind);
        // Stored limits are in Spec units and are divided by scale to get the caller's units. With
        // no custom range, the caller's absLo/absHi apply unchanged. Example: hi stored as 200,
        // scale 100, absHi 3 → h = 2.
        double l = isDef ? absLo : Math.Max(absLo, l0 / scale);
        double h = isDef ? absHi : Math.Min(absHi, h0 / scale);
        // Tolerance for double compares, so a value a hair below the limit after rounding still
        // counts as at the limit.
        const double eps = 1e-6;
        double rdv = round(cur + d);
        if (d > 0)
        {
            // At or past the upper limit the value stays put. edge is +1 only when h is a custom
            // limit below absHi, so reaching the absolute end reports 0.
            if (cur >= h - eps) return (cur, h < absHi - eps ? 1 : 0);
            // The lower clamp bound is absLo, not l, so a value that starts below l steps up
            // normally instead of jumping to l. Example: h = 2, cur 1.98, d 0.05, round R100 →
            // 2.03 clamps to 2, edge +1.
            double v = Math.Clamp(rdv, absLo, h);
            return (v, v >= h - eps && h < absHi - eps ? 1 : 0);
        }
        // Mirrors the upward case: at or below l the value stays put, and edge is -1 only for a
        // custom lower limit above absLo.
        if (cur <= l + eps) return (cur, l > absLo + eps ? -1 : 0);
        double v2 = Math.Clamp(rdv, l, absHi);
        return (v2, v2 <= l + eps && l > absLo + eps ? -1 : 0);
    }

    /// 边缘反馈文案，展示处拼到值后。经 L10n.L。
    public static string EdgeText(int e) => e > 0
        ? " · " + L10n.L("已到上限")
        : e < 0 ? " · " + L10n.L("已到下限") : "";

    /// <summary>
    /// Snaps to 0.01 using Math.Round's default to-even midpoint rule.
    /// </summary>
    public static double R100(double v) => Math.Round(v * 100) / 100;
    /// <summary>
    /// Snaps to 0.05 steps with halves rounded away from zero: 0.125 → 2.5 → 3 → 0.15. The default
    /// to-even rule would give 0.1.
    /// </summary>
    public static double R20(double v) => Math.Round(v * 20, MidpointRounding.AwayFromZero) / 20;
}

// ════════════════════════════════════════════════════════════════
//  键图底层 · HID 用途码 + 扫描码 + 虚拟键码对照表
//
//  USB HID「键盘用途 Usage Page 0x07」：4=A … 29=Z … 44=空格 … 224–231=左右修饰键
//  （224 左Ctrl 225 左Shift 226 左Alt 227 左Win 228 右Ctrl 229 右Shift 230 右Alt 231 右Win）。
//  索引由数组建字典，同键取表中首项。
// ════════════════════════════════════════════════════════════════
internal static class KMKeys
{
    /// 左侧修饰键不能当 Fn 层键：左侧 Ctrl / Shift / Alt / Win 常与别的键组成常用组合键，
    /// 被占作层键后这些组合键就不能用了。右 Shift 同样不许，只允许右 Ctrl / 右 Alt / 右 Win。
    public const string LayerKeyRejected = "左侧的 Ctrl / Alt / Win 太常用，不能当 Fn 键，可以用右侧的";

    public static K Get(int usage) => byUsage.TryGetValue(usage, out var k) ? k : null;
    public static bool Known(int usage) => byUsage.ContainsKey(usage);
    /// 展示名：表中已登记的键用表名，其次日文键名，再不行退通用「键码 0x..」。
    public static string Name(int usage) => byUsage.TryGetValue(usage, out var k) ? k.Name
        : JisNames.TryGetValue(usage, out var jis) ? jis
        : $"键码 0x{usage:X2}";

    /// <summary>
    /// HID modifiers occupy 224–231 contiguously, the left four first and then the right four.
    /// </summary>
    public static bool IsModifier(int usage) => usage is >= 224 and <= 231;

    /// 允许的层键：非修饰键都能当；修饰键只能右 Ctrl(228) / 右 Alt(230) / 右 Win(231)。
    public static bool LayerKeyAllowed(int usage) =>
        !IsModifier(usage) || RightModLayerKeys.Contains(usage);
    /// 可当层键的右侧修饰键。
    public static readonly HashSet<int> RightModLayerKeys = [228 /* 右Ctrl */, 230 /* 右Alt */, 231 /* 右Win */];

    // 键盘钩子（vk, scan, ext）→ 用途码（0=未识别）
    public static int FromHook(int vk, int scan, bool ext)
    {
        // These keys are decided by vk before any scan lookup. PrtSc, Pause and NumLock have Scan
        // 0 in Table, so byScan has no entry for them, and the modifiers take their side from vk
        // alone.
        switch (vk)
        {
            case 0x2C: return 70; // PrtSc
            case 0x13: return 72; // Pause
            case 0x90: return 83; // NumLock
            case 0xA2: return 224; case 0xA3: return 228; // LCtrl/RCtrl
            case 0xA0: return 225; case 0xA1: return 229; // LShift/RShift
            case 0xA4: return 226; case 0xA5: return 230; // LAlt/RAlt
            case 0x5B: return 227; case 0x5C: return 231; // LWin/RWin
        }
        // 先按扫描码 + 扩展标记查，查不到再按虚拟键码查。
        if (scan is > 0 and < 256 && byScan.TryGetValue((scan, ext), out var ks)) return ks.Usage;
        // Enter and Num Enter share vk 0x0D, and byVk keeps Enter because it comes first in Table,
        // so only ext tells them apart.
        if (vk == 0x0D) return ext ? 88 /* NumpadEnter */ : 40 /* Enter */;
        return byVk.TryGetValue(vk, out var k) ? k.Usage : 0;
    }
    public static int FromRaw(int make, bool e0, bool e1 = false, int vkey = 0)
    {
        // Pause arrives as an E1 sequence, and NumLock and PrtSc have no scan in Table, so all
        // three are matched before byScan. Make 0x37 without E0 is Num * and falls through.
        if (vkey == 0x13 || e1) return 72; // Pause/Break：E1 序列
        if (vkey == 0x90 || (make == 0x45 && !e0)) return 83; // NumLock
        if (vkey == 0x2C || (make == 0x37 && e0)) return 70; // PrtSc
        return byScan.TryGetValue((make, e0), out var k) ? k.Usage : 0;
    }

    /// usage → 键名码（如 4 → "KeyA"）。
    static System.Collections.Generic.Dictionary<int, string> BuildCodes()
    {
        var d = new System.Collections.Generic.Dictionary<int, string>();
        // Usages run contiguously: A–Z at 4–29, 1–9 at 30–38, then 0 at 39.
        for (int i = 0; i < 26; i++) d[4 + i] = "Key" + (char)('A' + i);
        for (int i = 1; i <= 9; i++) d[29 + i] = "Digit" + i;
        d[39] = "Digit0";
        var nav = new[] { "Enter", "Escape", "Backspace", "Tab", "Space", "Minus", "Equal",
                          "BracketLeft", "BracketRight", "Backslash" };
        for (int i = 0; i < nav.Length; i++) d[40 + i] = nav[i];
        d[51] = "Semicolon"; d[52] = "Quote"; d[53] = "Backquote"; d[54] = "Comma"; d[55] = "Period"; d[56] = "Slash";
        d[57] = "CapsLock"; for (int i = 1; i <= 12; i++) d[57 + i] = "F" + i;
        var edit = new[] { "PrintScreen", "ScrollLock", "Pause", "Insert", "Home", "PageUp", "Delete", "End",
                           "PageDown", "ArrowRight", "ArrowLeft", "ArrowDown", "ArrowUp", "NumLock",
                           "NumpadDivide", "NumpadMultiply", "NumpadSubtract", "NumpadAdd", "NumpadEnter" };
        // The 19 names fill 70–88, ending with NumpadEnter at 88.
        for (int i = 0; i < edit.Length; i++) d[70 + i] = edit[i];
        for (int i = 1; i <= 9; i++) d[88 + i] = "Numpad" + i;
        // Usage 102 gets no entry, so Code(102) returns null.
        d[98] = "Numpad0"; d[99] = "NumpadDecimal"; d[100] = "IntlBackslash"; d[101] = "ContextMenu"; d[103] = "NumpadEqual";
        // F13–F24 land on 104–115.
        for (int i = 13; i <= 24; i++) d[91 + i] = "F" + i;
        var mods = new[] { "ControlLeft", "ShiftLeft", "AltLeft", "MetaLeft", "ControlRight", "ShiftRight", "AltRight", "MetaRight" };
        for (int i = 0; i < 8; i++) d[224 + i] = mods[i];
        return d;
    }
    static readonly System.Collections.Generic.Dictionary<int, string> codeOf = BuildCodes();
    /// <summary>
    /// ToDictionary throws on duplicate keys, so every code string from BuildCodes must stay unique
    /// or type initialization fails.
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, int> usageOfCode = codeOf.ToDictionary(kv => kv.Value, kv => kv.Key);
    public static string Code(int usage) => codeOf.TryGetValue(usage, out var s) ? s : null;
    /// <summary>
    /// A null or unknown code yields 0, the same value FromHook returns for an unrecognized key.
    /// </summary>
    public static int FromCode(string code) => code != null && usageOfCode.TryGetValue(code, out var u) ? u : 0;

    /// 表中一键：用途码 / 虚拟键码 / 扫描码 / 是否扩展 / 名称。
    public sealed record K(int Usage, int Vk, int Scan, bool Ext, string Name);

    /// 可选的键：用途码 < 112 的键与修饰键（不含 F21–F24）。
    public static IEnumerable<K> Pickable => Table.Where(k => k.Usage < 112 || k.Usage >= 224);

    /// <summary>
    /// Row order matters: every index keeps the first row for a repeated usage, vk or (scan, ext).
    /// </summary>
    public static readonly K[] Table =
    [
        // ─── 字母 / 数字 ───
        new(4,   0x41, 30, false, "A"),     new(5,   0x42, 48, false, "B"),
        new(6,   0x43, 46, false, "C"),     new(7,   0x44, 32, false, "D"),
        new(8,   0x45, 18, false, "E"),     new(9,   0x46, 33, false, "F"),
        new(10,  0x47, 34, false, "G"),     new(11,  0x48, 35, false, "H"),
        new(12,  0x49, 23, false, "I"),     new(13,  0x4A, 36, false, "J"),
        new(14,  0x4B, 37, false, "K"),     new(15,  0x4C, 38, false, "L"),
        new(16,  0x4D, 50, false, "M"),     new(17,  0x4E, 49, false, "N"),
        new(18,  0x4F, 24, false, "O"),     new(19,  0x50, 25, false, "P"),
        new(20,  0x51, 16, false, "Q"),     new(21,  0x52, 19, false, "R"),
        new(22,  0x53, 31, false, "S"),     new(23,  0x54, 20, false, "T"),
        new(24,  0x55, 22, false, "U"),     new(25,  0x56, 47, false, "V"),
        new(26,  0x57, 17, false, "W"),     new(27,  0x58, 45, false, "X"),
        new(28,  0x59, 21, false, "Y"),     new(29,  0x5A, 44, false, "Z"),
        new(30,  0x31,  2, false, "1"),     new(31,  0x32,  3, false, "2"),
        new(32,  0x33,  4, false, "3"),     new(33,  0x34,  5, false, "4"),
        new(34,  0x35,  6, false, "5"),     new(35,  0x36,  7, false, "6"),
        new(36,  0x37,  8, false, "7"),     new(37,  0x38,  9, false, "8"),
        new(38,  0x39, 10, false, "9"),     new(39,  0x30, 11, false, "0"),
        // ─── 主区 / F 键 / 编辑键 ───
        new(40,  0x0D, 28, false, "Enter"),       new(41,  0x1B,  1, false, "Esc"),
        new(42,  0x08, 14, false, "Backspace"),   new(43,  0x09, 15, false, "Tab"),
        new(44,  0x20, 57, false, "Space"),
        new(45,  0xBD, 12, false, "-"),      new(46,  0xBB, 13, false, "="),
        new(47,  0xDB, 26, false, "["),      new(48,  0xDD, 27, false, "]"),
        new(49,  0xDC, 43, false, "\\"),
        new(51,  0xBA, 39, false, ";"),      new(52,  0xDE, 40, false, "'"),
        new(53,  0xC0, 41, false, "`"),
        new(54,  0xBC, 51, false, ","),      new(55,  0xBE, 52, false, "."),
        new(56,  0xBF, 53, false, "/"),
        new(57,  0x14, 58, false, "CapsLock"),
        new(58,  0x70, 59, false, "F1"),     new(59,  0x71, 60, false, "F2"),
        new(60,  0x72, 61, false, "F3"),     new(61,  0x73, 62, false, "F4"),
        new(62,  0x74, 63, false, "F5"),     new(63,  0x75, 64, false, "F6"),
        new(64,  0x76, 65, false, "F7"),     new(65,  0x77, 66, false, "F8"),
        new(66,  0x78, 67, false, "F9"),     new(67,  0x79, 68, false, "F10"),
        new(68,  0x7A, 87, false, "F11"),    new(69,  0x7B, 88, false, "F12"),
        new(70,  0x2C,  0, false, "PrtSc"),  new(71,  0x91, 70, false, "ScrLk"),
        new(72,  0x13,  0, false, "Pause"),
        // ─── E0 编辑键组 · 扩展标记 ───
        new(73,  0x2D, 82, true, "Insert"),     new(74,  0x24, 71, true, "Home"),
        new(75,  0x21, 73, true, "PgUp"),       new(76,  0x2E, 83, true, "Delete"),
        new(77,  0x23, 79, true, "End"),        new(78,  0x22, 81, true, "PgDn"),
        new(79,  0x27, 77, true, "→"),  new(80,  0x25, 75, true, "←"),
        new(81,  0x28, 80, true, "↓"),  new(82,  0x26, 72, true, "↑"),
        // ─── Numpad ───
        new(83,  0x90,  0, false, "NumLock"),
        new(84,  0x6F, 53, true, "Num /"),      new(85,  0x6A, 55, false, "Num *"),
        new(86,  0x6D, 74, false, "Num -"),     new(87,  0x6B, 78, false, "Num +"),
        new(88,  0x0D, 28, true, "Num Enter"),  new(89,  0x61, 79, false, "Num 1"),
        new(90,  0x62, 80, false, "Num 2"),     new(91,  0x63, 81, false, "Num 3"),
        new(92,  0x64, 75, false, "Num 4"),     new(93,  0x65, 76, false, "Num 5"),
        new(94,  0x66, 77, false, "Num 6"),     new(95,  0x67, 71, false, "Num 7"),
        new(96,  0x68, 72, false, "Num 8"),     new(97,  0x69, 73, false, "Num 9"),
        new(98,  0x60, 82, false, "Num 0"),     new(99,  0x6E, 83, false, "Num ."),
        new(100, 0xE2, 86, false, "§"),
        new(101, 0x5D, 93, true, "Menu"),       new(103, 0x92, 89, false, "Num ="),
        // ─── F13–F24 ───
        new(104, 0x7C, 100, false, "F13"),  new(105, 0x7D, 101, false, "F14"),
        new(106, 0x7E, 102, false, "F15"),  new(107, 0x7F, 103, false, "F16"),
        new(108, 0x80, 104, false, "F17"),  new(109, 0x81, 105, false, "F18"),
        new(110, 0x82, 106, false, "F19"),  new(111, 0x83, 107, false, "F20"),
        new(112, 0x84, 108, false, "F21"),  new(113, 0x85, 109, false, "F22"),
        new(114, 0x86, 110, false, "F23"),  new(115, 0x87, 118, false, "F24"),
        // ─── 修饰键 ───
        new(224, 0xA2, 29, false, "左 Ctrl"),       new(225, 0xA0, 42, false, "左 Shift"),
        new(226, 0xA4, 56, false, "左 Alt"),        new(227, 0x5B, 91, true, "左 Win"),
        new(228, 0xA3, 29, true, "右 Ctrl"), new(229, 0xA1, 54, false, "右 Shift"),
        new(230, 0xA5, 56, true, "右 Alt"), new(231, 0x5C, 92, true, "右 Win"),
    ];

    // 由表建索引 · 同键取表中首项。
    static readonly Dictionary<int, K> byUsage = Table.GroupBy(k => k.Usage).ToDictionary(g => g.Key, g => g.First());
    /// <summary>
    /// For a repeated Vk the first Table row wins, so 0x0D resolves to Enter.
    /// </summary>
    static readonly Dictionary<int, K> byVk = Table.GroupBy(k => k.Vk).ToDictionary(g => g.Key, g => g.First());
    /// <summary>
    /// Rows with Scan 0 are left out, so scan 0 never resolves to a key.
    /// </summary>
    static readonly Dictionary<(int, bool), K> byScan =
    Table.Where(k => k.Scan is > 0).GroupBy(k => (k.Scan, k.Ext)).ToDictionary(g => g.Key, g => g.First());

    /// HID 国际键 / 语言键（日文布局）的显示名。
    public static readonly Dictionary<int, string> JisNames = new() {
        [0x87] = "ろ",        [0x88] = "かな",       [0x89] = "¥",
        [0x8A] = "変換",      [0x8B] = "無変換",     [0x90] = "かな(Mac)", [0x91] = "英数",
    };
}

// ════════════════════════════════════════════════════════════════
//  修饰键 · token（ctrl / shift / alt / cmd）与键码、标签之间的小工具
// ════════════════════════════════════════════════════════════════
internal static class KMMods
{
    /// <summary>
    /// This order fixes the order in which Text prints modifiers, whatever order they are passed
    /// in: {alt, ctrl} → "Ctrl+Alt+".
    /// </summary>
    public static readonly string[] All = ["ctrl", "shift", "alt", "cmd"];
    /// token → 键码
    public static int Usage(string m) => m switch
    {
        "ctrl" => 224, "shift" => 225, "alt" => 226, "cmd" => 227, _ => 0
    };
    /// 键码 → token（左右 Ctrl 统一「ctrl」）
    public static string Of(int usage) => usage switch
    {
        224 or 228 => "ctrl", 225 or 229 => "shift",
        226 or 230 => "alt", 227 or 231 => "cmd", _ => null
    };
    /// token → 键盘标签（cmd → Win）
    public static string Title(string m) => m switch
    {
        "ctrl" => "Ctrl", "shift" => "Shift", "alt" => "Alt", "cmd" => "Win", _ => m
    };
    // 修饰符的显示拼法 · 按 All 的顺序拼，不认识的 token 不拼。
    public static string Text(IEnumerable<string> ms) =>
        string.Concat(All.Where(x => ms?.Contains(x) == true).Select(x => Title(x) + "+"));
}
