using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;

namespace DeviceBattery;

// ---------------- 灯光秀：多段灯效 + 过渡 ----------------
internal sealed class ShowSeg
{
    /// <summary>
    /// Tr is the transition into the next segment.
    /// </summary>
    public string Effect = "", Tr, Color;     // Tr：进下一段的过渡
    public double Sec = 10, Speed = 1;
    public ShowSeg Clone() => new() { Effect = Effect, Sec = Sec, Tr = Tr, Color = Color, Speed = Speed };
}

internal sealed class ShowDef
{
    public string Name = "";
    public bool Builtin;
    public List<ShowSeg> Segs = new();
    /// <summary>
    /// By default every transition in TransInfo is allowed.
    /// </summary>
    public List<string> Trans = ShowCore.TransInfo.Select(t => t.Item1).ToList();
    public double TrSec = 1.6;
    public bool Loop = true;
    public string TrFix = "fade";
    public bool Shuffle;
    public bool Music;
    // 定长段：Every = 每段计划时长（null = 用各段自己的 sec）
    public double? Every;
    public bool Fixed;
    /// <summary>
    /// Every overrides each segment's own Sec. For example, Every = 5 with three segments gives a
    /// Total of 15.
    /// </summary>
    public double Dur(int i) => Every ?? Segs[i].Sec;
    public double Total => Enumerable.Range(0, Segs.Count).Sum(Dur);
    // 规划所依赖的字段
    public string PlanSig
        => string.Join(",", Segs.Select(s => s.Sec.ToString("0.###") + ":" + s.Tr)) + "|"
         + string.Join(",", Trans) + "|" + TrSec.ToString("0.###")
         + "|" + Loop + Shuffle + "|"
         + (Every == null ? null : Every.Value.ToString("0.###")) + "|" + Fixed + TrFix;
    /// <summary>
    /// Compares the JSON serializations of the two shows. A null argument is never equal.
    /// </summary>
    public bool SameContent(ShowDef o) => o != null && ShowCore.ToJson(new[] { this }) == ShowCore.ToJson(new[] { o });
    /// <summary>
    /// Segments and Trans are copied, so edits to the clone never reach the original.
    /// </summary>
    public ShowDef Clone() => new()
    {
        Name = Name, Builtin = Builtin, Segs = Segs.Select(s => s.Clone()).ToList(),
        Trans = [.. Trans], TrSec = TrSec, Loop = Loop, Shuffle = Shuffle, Music = Music, Every = Every,
        Fixed = Fixed, TrFix = TrFix, };
}
