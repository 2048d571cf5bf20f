/*
 * Data model for a show: an ordered list of segments, each with an effect, a duration, an optional
 * transition and palette, plus show-wide transition, looping and fixed-interval settings.
 */
namespace DeviceBattery;

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

/// <summary>节目 = 一串段,每段「效果 + 时长 + 衔接方式」。</summary>
internal sealed class ShowSeg {
    public string Effect = "";
    public double Sec = 10;
    public string? Tr;      // null = 沿用节目默认衔接
    public string? Color;   // 段内配色,null = 沿用整套
    public ShowSeg Clone() => new() { Effect = Effect, Sec = Sec, Tr = Tr, Color = Color };
}

internal sealed class ShowDef {
    public string Name = "";
    public bool Builtin;
    public List<ShowSeg> Segs = [];
    /// <summary>
    /// By default every transition id in ShowCore.TransInfo is enabled.
    /// </summary>
    public List<string> Trans = ShowCore.TransInfo.Select(t => t.Id).ToList();
    public double TrSec = 1.6;
    public bool Loop = true;
    public bool Shuffle;
    /// <summary>随音乐换色。</summary>
    public bool Music;
    public string TrFix = "fade";
    /// <summary>每段固定秒数:非 null 时覆盖各段时长,总长 = 段数 × 间隔。</summary>
    public double? Every;
    public bool Fixed;
    public bool SameContent(ShowDef? o) => o != null && ShowCore.ToJson([this]) == ShowCore.ToJson([o]);  // 拿 JSON 当相等比较(Segs 是 List,引用相等判错)

    /// <summary>
    /// Segments and the transition list are copied, so editing the clone leaves the original's
    /// lists untouched.
    /// </summary>
    public ShowDef Clone() => new() {
        Name = Name, Builtin = Builtin, Segs = [.. Segs.Select(s => s.Clone())], Trans = [.. Trans], TrSec = TrSec, Loop = Loop,
        Shuffle = Shuffle, Music = Music, Every = Every, Fixed = Fixed, TrFix = TrFix
    };

    /// <summary>
    /// Every, when set, replaces each segment's Sec; for example, 4 segments with Every = 5 give a
    /// Total of 20 regardless of Sec.
    /// </summary>
    public double Dur(int i) => Every ?? Segs[i].Sec;
    public double Total => Enumerable.Range(0, Segs.Count).Sum(Dur);
    /// <summary>节目图纸的签名:段时长与衔接、衔接表、衔接时长、循环/随机、固定间隔与衔接设定;不含名称、效果与配色。</summary>
    public string PlanSig => string.Join(",", Segs.Select(s => s.Sec.ToString("0.###") + ":" + s.Tr))
        + "|" + string.Join(",", Trans) + "|" + TrSec.ToString("0.###")
        + "|" + Loop + Shuffle + "|" + Every?.ToString("0.###") + "|" + Fixed + TrFix;
}
