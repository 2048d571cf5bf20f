namespace DeviceBattery;

/// <summary>G915 系列逐键 RGB(HID++ 2.0 feature 0x8081,走 G813Link):有线与 Lightspeed 接收器,全尺寸与 TKL,
/// 外加接收器上的 G515。</summary>
internal static class G915
{
    /// <summary>一个型号:Tkl 选 TKL 布局,G515 走接收器上认槽位的那条路。</summary>
    public sealed record Model(int Pid, string Id, string Title, bool Tkl, bool G515 = false)
    {
        public G813.Key[] UsLayout => G515 ? G515Layout : Tkl ? TklLayout : G813.Layout;
        /// <summary>JIS 按启动时读到的选择。</summary>
        public G813.Key[] Layout => LogiLayout.Jis(Id) ? G813Jis.Apply(UsLayout, false) : UsLayout;
    }

    /// <summary>TKL 布局:G813 去掉 G 键和数字区,多媒体键挪到导航区上方那条(和 Logo 一样画成细条)。</summary>
    public static readonly G813.Key[] TklLayout = BuildTkl();

    /// <summary>G515:TKL 布局,没有多媒体键。</summary>
    public static readonly G813.Key[] G515Layout = [.. TklLayout.Where(k => !k.Name.StartsWith("Media"))];

    private static G813.Key[] BuildTkl()
    {
        double nav = G813.Layout.First(k => k.Name == "PrtSc").X;
        var ks = G813.Layout
            .Where(k => !k.Name.StartsWith("Num") && !(k.Name.Length == 2 && k.Name[0] == 'G' && char.IsDigit(k.Name[1])))
            .Select(k => k.Name.StartsWith("Media") ? k with { X = nav + (k.Name[5] - '1') * 0.75, Y = 0, W = 0.75, H = 0.8 } : k)
            .ToArray();
        double minX = ks.Min(k => k.X);
        return [.. ks.Select(k => k with { X = k.X - minX })];
    }

    public static readonly Model[] Models =
    [
        new(0xC33E, "g915", "罗技 G915 · 有线", false),
        new(0xC541, "g915-rx", "罗技 G915 · Lightspeed", false),
        new(0xC343, "g915tkl", "罗技 G915 TKL · 有线", true),
        new(0xC545, "g915tkl-rx", "罗技 G915 TKL · Lightspeed", true),
        new(0xC547, "g515-rx", "罗技 G515 · Lightspeed", true, true),
    ];

    private static Board[]? boards;

    /// <summary>建一次;每块板的布局先取好,键位和链路用同一份。</summary>
    public static Board[] Boards => boards ??= [.. Models.Select(m =>
    {
        var layout = m.Layout;
        return new Board
        {
            Id = m.Id, Title = m.Title, P = "lights." + m.Id + ".",
            DeviceTag = "VID_046D&PID_" + m.Pid.ToString("X4"),
            Keys = G813.BuildKeys(layout), Leds = layout.Length,
            MakeLink = () => new G813Link(m.Pid, layout, m.G515, m.G515),
            Present = m.G515 ? G813Link.G515ReceiverPresent : () => HidFind.Present(G813.Vid, m.Pid),
        };
    })];
}
