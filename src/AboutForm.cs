using System.Drawing;
using System.Windows.Forms;

namespace DeviceBattery;

/// <summary>
/// 「关于 Peldera」：图标、名称、版本号、标语、简介、链接和署名，同一时间只开一个窗口。
/// 链接：官网 · 检查更新 · B 站主页；日文界面没有 B 站主页，简介也不带末尾那句。
/// 屏幕放不下时，简介区改成内嵌滚动，窗口收进工作区（见 FitScreen）。
/// </summary>
internal sealed class AboutForm : Form
{
    /// <summary>
    /// Width of the single column and the wrap limit for every label and for the link row, in
    /// 96-DPI units.
    /// </summary>
    const int W = 332;

    static AboutForm? open;
    public static void ShowOnce()
    {
        // Closing a modeless form disposes it, so a disposed instance is replaced with a new
        // window.
        if (open == null || open.IsDisposed) open = new AboutForm();
        open.Show(); open.Activate();
    }

    readonly Label intro;
    readonly Panel introBox;
    readonly TableLayoutPanel root;

    AboutForm()
    {
        Text = L10n.L("关于 Peldera");
        Icon = Program.AppIcon;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
        // Sizes in this file are written for 96 DPI and scaled to the form's actual DPI.
        AutoScaleDimensions = new SizeF(96f, 96f);
        Font = L10n.UiFont(9f);
        // 高度随内容长；屏幕放不下时由 FitScreen 收。
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = Padding.Empty;
        BackColor = Theme.Dark ? Color.FromArgb(24, 25, 31) : Color.White;
        ForeColor = Theme.Dark ? Color.FromArgb(241, 242, 246) : Color.FromArgb(28, 28, 32);
        var sub = Theme.Dark ? Color.FromArgb(139, 143, 163) : Color.FromArgb(110, 112, 125);
        // 版本号可能带 + 后缀，只显示前面的部分。
        var ver = Application.ProductVersion.Split('+')[0];

        // 单列、固定宽度，各行水平居中。
        root = new TableLayoutPanel {
            ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty, Padding = new Padding(24, 26, 24, 16),
            BackColor = Color.Transparent };
        // The absolute column keeps the layout W wide, and the centered rows are aligned inside
        // it.
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, W));

        // 标题
        var pic = new PictureBox {
            Image = new Icon(Program.AppIcon, 128, 128).ToBitmap(),
            SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(84, 84) };
        var name = L("Peldera", 18, FontStyle.Bold, ForeColor);
        // 测试版标签：只有产物里嵌了测试版标记时才显示。
        var betaBadge = UpdateCore.EmbeddedBetaTag is { } bt ? $" · {L10n.L("测试版 {0}", bt)}" : "";
        var version = L(L10n.L("版本 {0}", ver + L10n.L("") + betaBadge), 9f, FontStyle.Regular, sub);

        // 正文
        var tag = L(L10n.L("键盘的光，由你定义。"), 10f, FontStyle.Regular, ForeColor);
        // 日文界面不带末尾那句。
        var intros = L10n.L("Peldera 由独立开发者 Aki 设计开发。起初只是想让自己的键盘亮得好看一点，后来慢慢做成了现在的样子：实时灯效、音乐律动、电量显示和音箱歌词屏。")
            + (L10n.Lang == "ja"
                ? ""
                : "\n" + L10n.L("有问题、想适配新设备，欢迎来 B 站找我。"));
        intro = L(intros, 9.0f, FontStyle.Regular, sub);
        introBox = new Panel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
        intro.Location = Point.Empty; intro.Margin = Padding.Empty;
        introBox.Controls.Add(intro);

        // 链接排：横排、放不下就换行。
        var chips = new Chips { links = new FlowLayoutPanel {
            FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, MaximumSize = new Size(W, 0),
            BackColor = Color.Transparent, Padding = Padding.Empty } };
        AddLink(L10n.L("官网"), SiteLinks.Home, ref chips);
        AddLink(L10n.L("检查更新"), null, ref chips);
        if (L10n.Lang != "ja")
            AddLink(L10n.L("B 站主页"), "https://space.bilibili.com/10000001", ref chips);
        var copyright = L("© 2026 Aki", 8.5f, FontStyle.Regular, sub);

        Row(pic, 8);
        Row(name, 2);
        Row(version, 12);
        Row(tag, 8);
        Row(introBox, 12);
        Row(chips.links, 12);
        Row(copyright, 0);
        Controls.Add(root);
        Theme.Apply(this);
        // 窗口成型后量一次；DPI 变了再量。
        Load += (_, _) => FitScreen();
        // Deferred so the measurement runs after the form has rescaled to the new DPI.
        this.DpiChanged += (_, _) => BeginInvoke(FitScreen);
    }

    /// <summary>量一次全文高度；窗口比工作区高时，简介区改成内嵌滚动，窗口收进工作区。</summary>
    void FitScreen()
    {
        if (IsDisposed) return;
        var colW = root.GetColumnWidths();
        // Uses the real column width after scaling, or the intro box width when column widths
        // aren't available yet.
        var guide = colW?.Length > 0 ? colW[0] : introBox.Width;
        // 先按全文量，不带滚动。
        introBox.AutoScroll = false;
        introBox.AutoSize = true;
        intro.MaximumSize = new Size(guide, 0);
        PerformLayout();

        var work = Screen.FromControl(this).WorkingArea;

        var overflow = Height - work.Height;
        if (overflow > 0)
        {
            // Shrinks the intro box by the overflow but keeps at least three text lines. For
            // example, a box of 200, an overflow of 150 and a line height of 16 give max(48, 50) =
            // 50. Because of that floor, the window can still be taller than the work area.
            var gap = Math.Max(intro.Font.Height * 3, introBox.Height - overflow);
            introBox.AutoSize = false;
            introBox.AutoScroll = true;
            // Narrower by the scrollbar width so wrapped text doesn't sit under the vertical
            // scrollbar.
            intro.MaximumSize = new Size(guide - SystemInformation.VerticalScrollBarWidth, 0);
            introBox.Size = new Size(guide, gap);
            PerformLayout();
        }
        // Moves the window up so it ends at the bottom of the work area, but never above the work
        // area's top, so the title bar stays on screen.
        if (Bottom > work.Bottom) Top = Math.Max(work.Top, work.Bottom - Height);
    }
    void Row(Control c, int bottom)           // 行全宽居中、下边距 bottom
    {
        c.Margin = new Padding(0, 0, 0, bottom); c.Anchor = AnchorStyles.Top;
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // Each call appends one row, so the order of the Row calls above is the display order.
        root.Controls.Add(c, 0, root.RowStyles.Count - 1);
    }
    /// <summary>
    /// A height of 0 in MaximumSize means no limit, so text wraps at W and grows downward.
    /// </summary>
    internal static Label L(string t, float size, FontStyle st, Color c) =>
        new() { Text = t, Font = L10n.UiFont(size, st), ForeColor = c,
                AutoSize = true, MaximumSize = new Size(W, 0), TextAlign = ContentAlignment.TopCenter,
                BackColor = Color.Transparent };

    struct Chips { public FlowLayoutPanel links; }

    // url 为 null 时是「检查更新」，否则用默认浏览器打开。
    void AddLink(string t, string? url, ref Chips a)
    {
        var l = new LinkLabel{Text = t, AutoSize = true, LinkColor = Color.FromArgb(79, 160, 255), ActiveLinkColor = Color.FromArgb(79, 184, 255), LinkBehavior = LinkBehavior.HoverUnderline, Margin = new Padding(10, 2, 10, 2), BackColor = Color.Transparent};
        // UseShellExecute is needed for a URL to open in the default browser. A failed launch is
        // ignored.
        l.LinkClicked += (_, _) => { if (url == null) TrayApp.Instance?.CheckUpdateInteractive(this); else try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url){UseShellExecute=true});}catch{} };
        a.links.Controls.Add(l);
    }
}
