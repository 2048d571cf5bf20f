using System.Text.Json.Serialization;

namespace DeviceBattery;

/// <summary>
/// 一个键要做的事(存在 keymap.json 里、页面也这样收发)。Type:key / combo / media / macro / app / disable / peldera。
/// 宏只记 MacroId,内容在宏库(KMConfig.Macros);老配置里宏的步骤直接写在动作里(Steps / Repeat / Interval),
/// 启动时挪进宏库(KMConfig.MigrateInlineMacros)。
/// </summary>
internal sealed class KMAction
{
    public string Type { get; set; } = "key";
    public int? Usage { get; set; }                 // key / combo:HID 用途码
    public List<string>? Mods { get; set; }         // combo:ctrl / shift / alt / cmd
    public string? Media { get; set; }              // media:KMMedia.List 的 id
    public string? Action { get; set; }             // peldera:KMPeldera.List 的 id
    public string? MacroId { get; set; }            // macro:宏库里的 id
    public List<KMStep>? Steps { get; set; }        // macro:解析后(或老配置)的步骤
    public KMRepeat? Repeat { get; set; }
    public int? Interval { get; set; }              // macro:每步间隔(毫秒)
    public string? Path { get; set; }               // app:要打开的程序或文件
    /// <summary>解析宏时填上的宏名(不存)。</summary>
    [JsonIgnore] public string? MacroName { get; set; }

    string? title;
    /// <summary>页面存下的标题;没有就按动作现拼一个。</summary>
    public string Title
    {
        get => title ?? Type switch
        {
            "key" => Usage is int u ? KMKeys.Name(u) : "按键",
            "combo" => KMMods.Text(Mods ?? new()) + (Usage is int c ? KMKeys.Name(c) : ""),
            "media" => KMMedia.Title(Media ?? ""),
            "macro" => MacroName is { } n ? "宏「" + n + "」" : "宏",
            "app" => "打开 " + System.IO.Path.GetFileNameWithoutExtension(Path ?? ""),
            "disable" => "禁用",
            "peldera" => KMPeldera.Title(Action ?? ""),
            _ => Type,
        };
        set => title = value;
    }

    public KMAction Copy() => (KMAction)MemberwiseClone();
}

/// <summary>宏的一步:普通键记一次按下(回放成按下 + 松开);修饰键按下、松开分开记(Edge = down / up)。</summary>
internal sealed class KMStep
{
    [JsonPropertyName("usage")] public int Usage { get; set; }
    [JsonPropertyName("edge")] [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Edge { get; set; }
}

/// <summary>宏的重复方式:count 放 Times 遍;hold 按住一直放、松开停;toggle 按一下开始、再按一下停。</summary>
internal sealed class KMRepeat
{
    public string? Mode { get; set; }
    public int? Times { get; set; }

    public static string ModeOf(KMRepeat? r) => r?.Mode is "hold" or "toggle" ? r.Mode : "count";
    public static int TimesOf(KMRepeat? r) => r?.Times ?? 1;
}
