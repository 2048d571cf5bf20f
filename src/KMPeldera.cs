using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceBattery;

/// <summary>KM_Peldera(键盘管家的灯控精灵)的静态数据:动作清单 + 灯区能力表 + 推荐绑定。加一个动作、一块灯区,只改这一个文件。</summary>
static class KMPeldera
{
    /// <summary>动作清单(顺序就是设置窗口「灯控精灵」下拉里的顺序,分组):id、窗口里显示的名字、按键 chip 上那行字、分组(灯效切换 / 调节 / 变换 / 叠加 · 音乐 / 其他)。</summary>
    public static readonly (string Id, string Title, string Icon, string Group)[] List = new[]
    {
        ("nextFavorite",   "下一个收藏灯效",                       "★▶",  "灯效切换"),
        ("prevFavorite",   "上一个收藏灯效",                       "◀★",  "灯效切换"),
        ("nextEffect",     "下一个灯效",                           "灯▶",  "灯效切换"),
        ("prevEffect",     "上一个灯效",                           "◀灯",  "灯效切换"),
        ("randomEffect",   "随机灯效",                             "🔀",  "灯效切换"),
        ("togglePause",    "停止 / 继续灯效",                      "⏹",   "灯效切换"),
        ("toggleFreeze",   "暂停 / 继续(画面定格)",                "⏸",   "灯效切换"),
        ("toggleFavorite", "收藏 / 取消收藏当前灯效",              "☆",   "灯效切换"),

        ("brightUp",         "亮度 +",                             "☀+",   "调节"),
        ("brightDown",       "亮度 −",                             "☀−",   "调节"),
        ("toggleLightsOff",  "灭灯 / 亮灯",                        "灭灯", "调节"),
        ("satUp",            "饱和度 +",                           "◐+",   "调节"),
        ("satDown",          "饱和度 −",                           "◐−",   "调节"),
        ("speedUp",          "速度 +",                             "速+",  "调节"),
        ("speedDown",        "速度 −",                             "速−",  "调节"),
        ("nextPalette",      "下一套配色",                         "配色▶", "调节"),
        ("prevPalette",      "上一套配色",                         "◀配色", "调节"),
        ("toggleKeyLeds",    "轴灯 灭 / 亮",                       "轴灯", "调节"),
        ("toggleRearLeds",    "灯箱 灭 / 亮",                       "灯箱", "调节"),
        ("toggleSideLeds",    "灯带 灭 / 亮",                       "灯带", "调节"),
        ("toggleLogoLeds",    "Logo 灯 灭 / 亮",                    "Logo", "调节"),
        ("cycleZoneTarget",  "切换控制对象",                       "对象", "调节"),
        ("linkZones",        "三区联动",                               "联动", "调节"),

        ("toggleFlipH",      "水平翻转 开 / 关",                   "⇆",   "变换"),
        ("toggleFlipV",      "垂直翻转 开 / 关",                   "⇅",   "变换"),
        ("toggleReverse",    "倒放 开 / 关",                       "倒放", "变换"),
        ("nextTransform",    "变换:下一个",                        "变换", "变换"),
        ("clearTransform",   "关闭变换",                           "原样", "变换"),

        ("toggleOverlay",      "叠加开关",                       "叠加",  "叠加 · 音乐"),
        ("nextOverlay",        "下一个叠加",                     "叠加▶", "叠加 · 音乐"),
        ("prevOverlay",        "上一个叠加",                     "◀叠加", "叠加 · 音乐"),
        ("toggleOverlayOnly",  "只看叠加 开 / 关",               "只叠加","叠加 · 音乐"),
        ("toggleMusic",        "放音乐自动切换 开 / 关",         "♪",     "叠加 · 音乐"),

        ("toggleGame",        "游戏联动 开 / 关",                   "🎮",   "其他"),
        ("openLights",        "打开灯效窗口",                       "窗口", "其他"),
    };

    /// <summary>动作说明(可选):键是 List 里的 id,值是这按下去是什么效果的一两句说明。</summary>
    public static readonly Dictionary<string, string> Descs = new()
    {
        ["cycleZoneTarget"] = "每按一次在 轴灯 → 灯箱 → 灯带 之间切换（键盘没有的跳过），亮度、饱和度、速度、上一个 / 下一个灯效、配色、倒放 / 翻转这几个快捷键改的就是选中的那一块（灯效在分区自己的灯效里换）；「灭灯 / 亮灯」始终关 / 开全部灯。重启 Peldera 回到轴灯。",
        ["linkZones"]       = "灯箱、灯带都改成跟随轴灯，三块一起显示同一个灯效，控制对象回到轴灯；再按一次，灯箱 / 灯带回到各自原来的设置。",
    };

    /// <summary>动作限定板型:只有当前板型在表内时 ListFor 才列出这个动作;板型不明(null)时不列。</summary>
    public static readonly Dictionary<string, string[]> BoardOnly = new()
    {
        ["toggleRearLeds"] = new[]{ "made68v2", "brabenor-made84v2" },
    };

    /// <summary>动作 → 它控制的灯区(rear = 灯箱,side = 灯带)。</summary>
    public static readonly Dictionary<string, string> ZoneOf = new()
    {
        ["toggleRearLeds"] = "rear", ["toggleSideLeds"] = "side",
    };

    /// <summary>依赖灯区能力的动作:ListFor 只在设备有对应灯区时才列出(见 ZoneAvailable)。</summary>
    public static readonly HashSet<string> ZoneActs = new()
    {
        "toggleKeyLeds", "toggleSideLeds", "toggleLogoLeds", "cycleZoneTarget", "linkZones",
    };

    /// <summary>按键盘型号查设备有哪些灯区;返回 null 表示没有数据,这时依赖灯区的动作全部列出。</summary>
    public static Func<string, ZoneCaps?>? Caps;

    /// <summary>按板型筛动作清单(设置窗口「灯控精灵」下拉用):BoardOnly 里的只在板型在表内时保留,ZoneActs 里的只在设备有那块灯时保留,其余照旧。</summary>
    public static IEnumerable<(string Id, string Title, string Icon, string Group)> ListFor(string? board)
    {
        // An unknown board never reaches Caps, and an unset Caps gives null too. Either way c
        // stays null, so every ZoneActs entry is kept, while BoardOnly entries are dropped for a
        // null board.
        ZoneCaps? c = board == null ? null : Caps?.Invoke(board);
        // The BoardOnly test wins over the zone test. An id found there is judged only by board
        // membership, and its ZoneOf entry is not consulted here. Where selects in place, so the
        // dropdown keeps List's order and groups.
        return List.Where(m => BoardOnly.TryGetValue(m.Id, out var bs) ? board != null && bs.Contains(board)
                                                                       : !ZoneActs.Contains(m.Id) || ZoneAvailable(m.Id, c));
    }

    /// <summary>设置窗口「推荐一套新手按键」的预设绑定:键码 + 动作 id。</summary>
    public static readonly (int Mod, string Id)[] Recommended = new[]
    {
        (80, "prevFavorite"), (79, "nextFavorite"), (82, "brightUp"), (81, "brightDown"),
        (54, "prevEffect"),   (55, "nextEffect"),   (21, "randomEffect"), (9, "toggleFavorite"),
        (19, "togglePause"),  (44, "toggleFreeze"),
        (47, "satDown"),      (48, "satUp"),
        (45, "speedDown"),    (46, "speedUp"),
        (6, "prevPalette"),   (25, "nextPalette"),
        (18, "toggleLightsOff"),
        (11, "toggleFlipH"),   (13, "toggleFlipV"), (14, "toggleReverse"),
        (23, "nextTransform"), (39, "clearTransform"),
        (51, "prevOverlay"),   (52, "nextOverlay"),  (28, "toggleOverlay"),  (15, "toggleOverlayOnly"), (16, "toggleMusic"),
        (10, "toggleGame"),   (40, "openLights"),
    };

    /// <summary>设备有没有这几块灯:灯带、Logo、灯箱。</summary>
    public readonly record struct ZoneCaps(bool Strip, bool Logo, bool Box = false);
    /// <summary>
    /// The HasValue test comes first, so c.Value is only read when caps exist. Unknown caps mean
    /// "list everything". toggleKeyLeds is listed only when some other zone exists, since switching
    /// key LEDs alone makes no sense without one. For example, ZoneCaps(false, false) hides it, but
    /// ZoneCaps(true, false) keeps it. Box defaults to false, so caps built from two arguments
    /// always hide cycleZoneTarget and linkZones. Ids not named in the switch count as available.
    /// </summary>
    public static bool ZoneAvailable(string id, ZoneCaps? c) => !c.HasValue || id switch
    {
        "toggleKeyLeds"   => c.Value.Strip || c.Value.Logo || c.Value.Box,
        "toggleSideLeds"   => c.Value.Strip,
        "toggleLogoLeds"  => c.Value.Logo,
        "cycleZoneTarget" or "linkZones" => c.Value.Box,
        _ => true,
    };

    /// <summary>id → 动作名;清单里没有的原样返回 id。</summary>
    public static string Title(string id) => List.FirstOrDefault(x => x.Id == id).Title ?? id;
}
