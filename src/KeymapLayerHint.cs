/*
 * Keeps per-profile layer-key tables and the state of the layer key being held, and decides for
 * each device poll whether a hint card should show. It also holds a hint colour palette that is
 * stored in Settings. LayerDown, OtherKey and LayerUp update the held state under one lock, and
 * Active reads that state once the Hold delay has passed. Colour overrides are read into a
 * ColorSet that is replaced as a whole on every change, so readers always get one consistent
 * snapshot. Slots turns scancodes from an Entry into view columns.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DeviceBattery;

/// <summary>层键悬停提示：层键按住会过一小段延迟弹出来，显示这一层的按键。</summary>
internal sealed class KeymapLayerHint
{
    /// <summary>
    /// The Enabled property reads and writes this instance.
    /// </summary>
    public static readonly KeymapLayerHint Shared = new();

    /// <summary>可调参数。层键按住这么久才弹，点按成快捷操作时不该弹出来。</summary>
    public const double Hold = 0.4, FadeIn = 0.2, FadeOut = 0.15, Breathe = 1.2, Dim = 0.07;

    // 每个类型一把色，另带层键自己那一把（呼吸脉冲用的）。颜色都能改，改动写进 Settings，重启后仍生效。
    public static readonly (string Lbl, double R, double G, double B)[] DefaultPalette =
    [
        ("按键映射", 255, 255, 255), ("组合键", 179, 107, 255), ("媒体和音量", 56, 224, 123),
        ("宏", 255, 154, 60), ("打开 App", 61, 139, 255), ("灯效功能", 255, 95, 168),
        ("禁用", 255, 77, 77),
    ];
    public static readonly (double R, double G, double B) DefaultLayerColor = (70, 170, 255);

    // 可变。始终整个换掉，不原地改成员——读取方拿到的是还在用的同一份快照。
    // SetColor/ResetColors 负责改它，不让别人直接写。
    private static volatile ColorSet colors = LoadColors();
    /// <summary>
    /// Starts as true when Settings holds no value for the key.
    /// </summary>
    private volatile bool enabled = Settings.Bool("keymap.layerHint", true);

    private sealed record ColorSet((string Lbl, double R, double G, double B)[] Palette, (double R, double G, double B) Layer);

    /// <summary>编辑面板的色片读这些颜色（类型顺序同 <see cref="Palette"/>，层键自己那一把见 <see cref="LayerColor"/>）。</summary>
    public static (string Lbl, double R, double G, double B)[] Palette => colors.Palette;
    public static (double R, double G, double B) LayerColor => colors.Layer;

    /// <summary>色板里的第 i 种类型用的 Settings 键名，对应 i 既是 <see cref="Category"/> 也是色板下标。
    /// i 为 null 时是层键自己那一把。</summary>
    public static string ColorKey(int? i) => "keymap.layerHint.color." + (i?.ToString() ?? "layer");

    public static (double R, double G, double B)? ParseHex(string? s)
    {
        s = s?.Trim().TrimStart('#');
        // For example, "#3D8BFF" is trimmed to "3D8BFF" and parsed as 0x3D8BFF, giving (61, 139,
        // 255). Input that is not exactly six hex digits after trimming gives null.
        return s?.Length == 6 && int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var n)
            ? ((n >> 16) & 0xff, (n >> 8) & 0xff, n & 0xff) : null;
    }

    // 归一到大写 RRGGBB，存什么读什么都是一个写法。
    public static string Hex((double R, double G, double B) c)
    {
        static int B(double v) => (int)System.Math.Round(v);
        // Each channel is rounded before formatting, so 70.4 becomes 70 and is written as "46".
        return $"#{B(c.R):X2}{B(c.G):X2}{B(c.B):X2}";
    }

    /// <summary>默认色 + 已存的覆盖值。坏值当没设过。</summary>
    private static ColorSet LoadColors()
    {
        // Index i reads the override stored at colour key i. A missing or unparsable value keeps
        // the whole default entry, and the label always comes from the default.
        var pal = DefaultPalette.Select((d, i) => ParseHex(Settings.String(ColorKey(i))) is var p && p != null
            ? (d.Lbl, p.Value.R, p.Value.G, p.Value.B) : d).ToArray();
        var lc = ParseHex(Settings.String(ColorKey(null)));
        return new ColorSet(pal, lc ?? DefaultLayerColor);
    }

    public static void SetColor(int? i, string hex)
    {
        var k = ColorKey(i);
        var p = ParseHex(hex);
        Settings.Set(k, p == null ? null : Hex(p.Value));   // 坏值当恢复默认，删掉就是默认
        // The whole set is rebuilt from Settings instead of patching one entry, so the snapshot is
        // always replaced.
        colors = LoadColors();
    }

    /// <summary>全部恢复默认：色板和层键色都退掉。</summary>
    public static void ResetColors()
    {
        // The prefix also covers the ".layer" key, so the layer colour resets too.
        Settings.RemoveWhere(k => k.StartsWith("keymap.layerHint.color."));
        colors = LoadColors();
    }

    /// <summary>悬停卡面板要的色值，跟绘制用同一份。</summary>
    public static object LegendJson() =>
        new[] { new { i = (int?)null, lbl = "层键（呼吸）", hex = Hex(LayerColor) } }.Concat(
            Palette.Select((p, i) => new { i = (int?)i, lbl = p.Lbl, hex = Hex((p.R, p.G, p.B)) })).ToList();

    /// <summary>按动作类型定绘制颜色。只看 a.Type，不管它自己带没带 RGB，别的动作的颜色别漏进来。</summary>
    public static int Category(KMAction a) => a.Type switch
    {
        "key" => 0, "combo" => 1, "media" => 2, "macro" => 3, "app" => 4, "peldera" => 5, "disable" => 6, _ => 0,
    };

    // 主开关，存进 Settings，可运行时切掉。
    public static bool Enabled
    {
        get => Shared.enabled;
        // The setter updates the live flag first and then saves it.
        set { Shared.enabled = value; Settings.Set("keymap.layerHint", value); }
    }

    // 表里没有的 profile 不弹。Entry 只带层键和扫描码对，不带名字和颜色。
    private readonly object lk = new();
    /// <summary>
    /// Maps a profile string, either a VID:PID pair or "*", to its entry.
    /// </summary>
    private Dictionary<string, Entry> table = new();
    // 这张表对应的设备（VID:PID）。全局层键「*」按下时，这些设备自己出提示。
    private HashSet<string> own = new();

    public sealed record Entry(int LayerKey, (int Scancode, int Keycode)[] Codes);

    public void SetTable(Dictionary<string, Entry> t, HashSet<string> o)
    {
        // Both are swapped under the same lock, so Active never pairs a table from one call with
        // an owner set from another.
        lock (lk) { table = t; own = o; }
    }

    // seq 让迟到的延时器认出来：层键已经松开、或换过一个层键，就什么也不做。
    // heldCancel 是混用取消：按住期间只要有别的键入（本路不 grab），这一次层键视作混用，不弹。
    private int seq;
    /// <summary>
    /// Null means no layer key is held.
    /// </summary>
    private string? heldProf;
    private double heldAt;
    private bool heldCancel;

    /// <summary>
    /// Each press bumps seq, so a Show built for an earlier press carries an older number. The
    /// press also clears the cancel from the previous hold.
    /// </summary>
    public void LayerDown(string profile)
    { lock (lk) { seq++; heldProf = profile; heldAt = Now.Seconds; heldCancel = false; } }

    /// <summary>
    /// This has an effect only while a layer key is held. Once set, the cancel stays until the next
    /// LayerDown.
    /// </summary>
    public void OtherKey()
    { lock (lk) { if (heldProf != null && !heldCancel) heldCancel = true; } }

    /// <summary>
    /// Only the profile is cleared. seq and heldCancel stay as they were until the next press.
    /// </summary>
    public void LayerUp()
    { lock (lk) heldProf = null; }

    /// <summary>一次要弹的提示：序号、profile 和对应的表项。</summary>
    public sealed record Show(int Seq, string Profile, Entry Entry);

    /// <summary>轮询调用。<paramref name="early"/> 为真时不等满 <see cref="Hold"/>。</summary>
    public Show? Active(string deviceTag, bool early = false)
    {
        // This check runs before the lock is taken.
        if (!enabled || string.IsNullOrEmpty(deviceTag)) return null;
        lock (lk)
        {
            // For example, after LayerDown at 10.0 s, a poll at 10.3 s returns null unless early
            // is true. From 10.4 s on it passes, provided the profile is in the table.
            if (heldProf == null || heldCancel ||
                (!early && Now.Seconds < heldAt + Hold) || !table.TryGetValue(heldProf, out var e)) return null;
            // 「*」是全局层键：本设备自己有层键表时不走这条，跳过就好。
            var tag = deviceTag.ToUpperInvariant();
            // Matching is by prefix: profile "046d:c52b" becomes "VID_046D&PID_C52B", and the
            // device tag "vid_046d" matches it after being uppercased.
            if (heldProf == "*")
            {
                // A device whose tag prefixes any owned VID:PID gets no global hint.
                if (own.Any(vp => Tag(vp).StartsWith(tag))) return null;
            }
            else if (!Tag(heldProf!).StartsWith(tag)) return null;
            return new Show(seq, heldProf!, e);
        }
    }

    // 只认 VID:PID 这种写法，解不出就不可能等于任何 Tag，跳过就好。
    private static string Tag(string vp) =>
        vp.Split(':') is [var v, var p] ? $"VID_{v}&PID_{p}".ToUpperInvariant() : "~";

    /// <summary>扫描码对到视图逻辑列：先按扫描码匹配 code，
    /// code 是 0 或 255（未知）时再回落名字，不走这条就亮不到空格。
    /// 同一逻辑列只登一次。</summary>
    public static List<int> Slots(IEnumerable<int> codes, KeySlot[] keys)
    {
        var byCode = new Dictionary<int, List<int>>();
        foreach (var k in keys)
        {
            // Only a key named "Space" gets the fallback code 44. Other unknown keys get 0 and are
            // left out.
            var c = k.Code is 0 or 255 ? k.Name == "Space" ? 44 : 0 : k.Code;   // 0/255 是"未知"，名字兜底
            // The list for a code is created the first time that code is seen. Several keys can
            // share one code.
            if (c != 0) (byCode.TryGetValue(c, out var v) ? v : byCode[c] = []).Add(k.Slot);
        }
        var hs = new List<int>();
        var seen = new HashSet<int>();
        // Output follows the order of codes. seen stops a slot being added twice, whether the same
        // code repeats or two codes point to the same slot.
        foreach (var c in codes)
            if (byCode.TryGetValue(c, out var ss))
                foreach (var s in ss) if (seen.Add(s)) hs.Add(s);
        return hs;
    }
}
