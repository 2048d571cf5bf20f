using System.Text.Json;
using System.Text.Json.Serialization;

namespace DeviceBattery;

/// <summary>
/// 改键配置(keymap.json):总开关、每块键盘一套方案、宏库。导出的文件还记着原先长在哪块键盘上(Model / ModelId)。
/// </summary>
internal sealed class KMConfig
{
    /// <summary>存文件、和页面收发都用这套写法:小驼峰、空值不写。</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = true,
    };

    public bool Enabled { get; set; } = true;
    public bool ClearOnQuit { get; set; }
    public List<KMProfile> Profiles { get; set; } = new();
    public List<KMMacroDef>? Macros { get; set; }
    /// <summary>导出时的键盘名和 id(导入到别的键盘时问一句)。</summary>
    public string? Model { get; set; }
    public string? ModelId { get; set; }

    public static KMConfig Parse(string json)
    {
        var c = JsonSerializer.Deserialize<KMConfig>(json, Json) ?? new KMConfig();
        c.Profiles ??= new();
        c.Profiles.RemoveAll(p => p is null);
        foreach (var p in c.Profiles) { p.Base ??= new(); p.Fn ??= new(); }
        return c;
    }

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public KMConfig Clone() => Parse(ToJson());

    public KMMacroDef? Macro(string? id) => id == null ? null : Macros?.FirstOrDefault(m => m.Id == id);

    /// <summary>宏动作换成宏库里的内容;宏已经删了就是 null。别的动作原样。</summary>
    public KMAction? Resolve(KMAction a)
    {
        if (a.Type != "macro" || a.MacroId == null) return a;
        if (Macro(a.MacroId) is not { } m) return null;
        var r = a.Copy();
        r.Steps = m.Steps; r.Repeat = m.Repeat; r.Interval = m.Interval; r.MacroName = m.Name;
        return r;
    }

    /// <summary>老配置写在动作里的宏挪进宏库,动作改记 MacroId。返回挪了几个。</summary>
    public int MigrateInlineMacros()
    {
        int n = 0;
        foreach (var p in Profiles)
            foreach (var a in p.Base.Values.Concat(p.Fn.Values).Concat((p.Knobs ?? new()).Select(k => k.Action)))
            {
                if (a is not { Type: "macro", MacroId: null, Steps: { Count: > 0 } }) continue;
                var m = new KMMacroDef { Id = KMMacroDef.NewId(), Name = a.Title, Steps = a.Steps, Repeat = a.Repeat, Interval = a.Interval };
                (Macros ??= new()).Add(m);
                a.MacroId = m.Id; a.Steps = null; a.Repeat = null; a.Interval = null;
                n++;
            }
        return n;
    }

    /// <summary>删宏:宏库里去掉,绑着它的键和旋钮格也去掉。</summary>
    public void DeleteMacro(string id)
    {
        Macros?.RemoveAll(m => m.Id == id);
        foreach (var p in Profiles)
        {
            foreach (var t in new[] { p.Base, p.Fn })
                foreach (var k in t.Where(kv => kv.Value.Type == "macro" && kv.Value.MacroId == id).Select(kv => kv.Key).ToList())
                    t.Remove(k);
            foreach (var k in (p.Knobs ?? new()).Where(k => k.Action is { Type: "macro" } a && a.MacroId == id).ToList())
            { k.Action = null; KMKnobs.Set(p, k); }
        }
    }

    /// <summary>导入一套方案时把它用到的宏从文件带进宏库(同 id 的已经有了就不动)。</summary>
    public void BringMacros(KMProfile p, KMConfig from)
    {
        var ids = p.Base.Values.Concat(p.Fn.Values).Concat((p.Knobs ?? new()).Select(k => k.Action))
            .Where(a => a is { Type: "macro", MacroId: not null }).Select(a => a!.MacroId!).Distinct();
        foreach (var id in ids)
            if (Macro(id) == null && from.Macro(id) is { } m) (Macros ??= new()).Add(m);
    }
}

/// <summary>一块键盘的改键方案。Id 是「VID:PID」(大写),「*」是所有键盘;键是 HID 用途码的字符串。</summary>
internal sealed class KMProfile
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public int? VendorId { get; set; }
    public int? ProductId { get; set; }
    public string? LocationId { get; set; }
    /// <summary>Fn 层键;null 按键盘定(见 KeymapEngine.LayerKey),0 不要 Fn 层。</summary>
    public int? LayerKey { get; set; }
    public Dictionary<string, KMAction> Base { get; set; } = new();
    public Dictionary<string, KMAction> Fn { get; set; } = new();
    public List<KMKnob>? Knobs { get; set; }

    [JsonIgnore] public bool KeymapEmpty => Base.Count == 0 && Fn.Count == 0;
    /// <summary>什么都没设的空壳(不存)。</summary>
    [JsonIgnore] public bool IsBlank => KeymapEmpty && (Knobs == null || Knobs.Count == 0);
}

/// <summary>宏库里的一个宏。HardSlot:写进键盘时分到的修饰键组合槽位(见 KMHardMacro)。</summary>
internal sealed class KMMacroDef
{
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public List<KMStep> Steps { get; set; } = new();
    public KMRepeat? Repeat { get; set; }
    public int? Interval { get; set; }
    public int? HardSlot { get; set; }

    public static string NewId() => "m" + Guid.NewGuid().ToString("N").Substring(0, 10);
}
